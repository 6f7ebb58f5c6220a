namespace SodApi;

/// <summary>A mod's crafting entry point, scoped to its own namespace.
/// <code>
/// var tonic = crafting.Recipe("tonic", "Tonic", r =>
/// {
///     r.Needs(Mint, 1);                  // consumes one of YOUR items
///     r.Needs("Registry_Pill", 1);       // or one the game already ships
///     r.Makes(Tonic, 1);                 // outputs
///     r.At("Recipe_Kiln");               // optional station requirement
///     r.Time(4);                         // game-time seconds
///     r.Requires(check, reason);         // capability gate — can't craft if false
/// });
/// </code>
/// </summary>
public sealed class ModCrafting
{
    private readonly ModContext _mod;
    internal ModCrafting(ModContext mod) => _mod = mod;

    /// <summary>Register (or update) a crafting recipe. <c>id</c> is this mod's own name; it's
    /// namespaced automatically. <c>name</c> is the localised label the crafting window shows.
    /// <paramref name="configure"/> builds the recipe. Framework-owned after registration.</summary>
    public ModRecipe Recipe(string id, LocalizedText name, Action<RecipeBuilder> configure)
    {
        // A blank or whitespace-only id is rejected before trimming; the trimmed id is what gets
        // namespaced.
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A recipe id is required.", nameof(id));   // validate at the entry point
        if (configure == null) throw new ArgumentNullException(nameof(configure));
        // A null name falls back to a label built from the untrimmed id.
        return CraftEngine.Declare(_mod, id.Trim(), name ?? new LocalizedText(id), configure);
    }

    /// <summary>Look up one of this mod's recipes by the same <c>id</c> you declared it with.</summary>
    public ModRecipe Get(string id)
        => string.IsNullOrWhiteSpace(id) ? null : CraftEngine.Find(_mod.Id + "/" + id.Trim());
}

/// <summary>
/// One registered crafting recipe. The framework checks and performs crafts from this one
/// definition; <see cref="CanCraft"/> and <see cref="Craft"/> apply that same rule from code.
/// </summary>
public sealed class ModRecipe
{
    internal ModRecipe(ModContext mod, string id, LocalizedText name)
    { Mod = mod; Id = id; Name = name; }

    /// <summary>The mod whose recipe declaration this is.</summary>
    public ModContext Mod { get; }
    /// <summary>This mod's id for the recipe.</summary>
    public string Id { get; }
    /// <summary>The namespaced key the framework indexes it by.</summary>
    public string Key => Mod.Id + "/" + Id;
    /// <summary>
    /// Filled by Needs. Label is null for string presets and the item's name for ModItem inputs.
    /// </summary>
    internal readonly List<(string Preset, LocalizedText Name, int Count)> Inputs = new();
    internal readonly List<(string Ref, ModItem Item, int Count)> Outputs = new();
    /// <summary>The localised recipe label the crafting window shows.</summary>
    public LocalizedText Name { get; }
    /// <summary>
    /// Station presets compare case-insensitively, so "Recipe_Kiln" and "recipe_kiln" collapse to
    /// one entry.
    /// </summary>
    internal readonly HashSet<string> Stations = new(StringComparer.OrdinalIgnoreCase);
    internal bool Anywhere;
    /// <summary>
    /// A recipe keeps 3 seconds unless Time is called.
    /// </summary>
    internal double Seconds = 3;
    /// <summary>Game-time seconds the recipe takes.</summary>
    public double Time => Seconds;
    internal readonly List<(Func<PlayerRef, bool> Check, LocalizedText Reason)> Requirements = new();
    internal Action<CraftArgs> Done;
    /// <summary>
    /// Each recipe owns its own event with no activate hook, so it never becomes unavailable.
    /// </summary>
    internal readonly SodEvent<CraftArgs> CraftedEvent = new("Crafting.Crafted");

    /// <summary>True iff everything this recipe needs is available; otherwise
    /// <paramref name="missing"/> names what is missing.</summary>
    public bool CanCraft(out string missing) => CraftEngine.Check(this, out missing);
    /// <summary>Performs the craft; true when done.</summary>
    public bool Craft() => CraftEngine.Make(this, false);

    /// <summary>Raised when the recipe has been crafted.
    /// Filter <c>Run.Authority</c> when only the machine's own craft should count.</summary>
    public SodEvent<CraftArgs> Crafted { get => CraftedEvent; set { } }   // setter ignored: the recipe's event can't be replaced
    public override string ToString() => "ModRecipe(" + Key + ")";
}

/// <inheritdoc cref="ModRecipe.Crafted"/>
public sealed class CraftArgs : SodEventArgs
{
    /// <summary>
    /// Only the framework creates these args.
    /// </summary>
    internal CraftArgs() { }
    /// <summary>Which recipe the craft produced.</summary>
    public ModRecipe Recipe { get; internal set; }
    /// <summary>The produced instances.</summary>
    public IReadOnlyList<InteractableRef> Made { get; internal set; }
}

/// <summary>Builds a <see cref="ModRecipe"/>: ingredients in, products out, an optional
/// station, work time, and capability gates.</summary>
public sealed class RecipeBuilder
{
    /// <summary>
    /// Every builder method returns this for chaining and skips null or blank arguments instead of
    /// throwing. Counts below 1 become 1, so Needs(x, 0) still needs one item.
    /// </summary>
    private readonly ModRecipe _r;
    /// <summary>
    /// Time clamps its value: Time(200) stores 120 and Time(-1) stores 0.
    /// </summary>
    internal RecipeBuilder(ModRecipe r) => _r = r;

    /// <summary>Requires carried items of one preset (a mod's own or one the game already ships).</summary>
    public RecipeBuilder Needs(string preset, int count = 1)
    { if (!string.IsNullOrWhiteSpace(preset)) _r.Inputs.Add((preset.Trim(), null, Math.Max(1, count))); return this; }
    /// <summary>Requires carried items of a mod's own registered <paramref name="item"/>.</summary>
    public RecipeBuilder Needs(ModItem item, int count = 1)
    { if (item != null) _r.Inputs.Add((item.PresetName, item.Name, Math.Max(1, count))); return this; }

    /// <summary>Produces items of one preset as the recipe's outputs.</summary>
    public RecipeBuilder Makes(string preset, int count = 1)
    { if (!string.IsNullOrWhiteSpace(preset)) _r.Outputs.Add((preset.Trim(), null, Math.Max(1, count))); return this; }
    /// <summary>Produces a mod's own registered <paramref name="item"/>.</summary>
    public RecipeBuilder Makes(ModItem item, int count = 1)
    { if (item != null) _r.Outputs.Add((item.PresetName, item, Math.Max(1, count))); return this; }

    /// <summary>Restricts the craft to being made AT one of these station presets.</summary>
    public RecipeBuilder At(params string[] stationPresets)
    { if (stationPresets != null) foreach (var s in stationPresets) if (!string.IsNullOrWhiteSpace(s)) _r.Stations.Add(s.Trim()); return this; }
    /// <summary>Lets the recipe be made anywhere, not just at a station.</summary>
    public RecipeBuilder Anywhere() { _r.Anywhere = true; return this; }

    /// <summary>Sets how many game-time seconds the craft takes (clamped 0-120).</summary>
    public RecipeBuilder Time(double seconds) { _r.Seconds = Math.Clamp(seconds, 0, 120); return this; }
    /// <summary>Adds a capability gate: the recipe is unavailable unless
    /// <paramref name="check"/> passes for the would-be crafter.</summary>
    public RecipeBuilder Requires(Func<PlayerRef, bool> check, LocalizedText reason)
    { if (check != null) _r.Requirements.Add((check, reason)); return this; }
    /// <summary>Adds <paramref name="handler"/> to the recipe's crafted callback.</summary>
    /// <param name="handler">Receives the crafted args on each successful craft.</param>
    public RecipeBuilder OnCrafted(Action<CraftArgs> handler) { _r.Done += handler; return this; }
}
