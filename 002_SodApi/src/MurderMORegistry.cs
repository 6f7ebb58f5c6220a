/*
 * Holds the killer styles that mods declare and puts them into the game's data. Declare checks the
 * id, builds a prefixed preset name, runs the mod's builder and stores the sealed result. It also
 * records the DDS messages the style needs and starts a tick. On the main thread, once the game
 * has its own killer styles, that tick (Pump) copies a base style for each pending declaration.
 * Fill lays the declared settings over the copy, and AddToGame puts it in the Toolbox's MurderMO
 * table. Each style records the native pointer of the Toolbox it went into, so a new Toolbox makes
 * every style go in again. One lock guards the shared lists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime;
using Il2CppSvJ = Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace SodApi;

/// <summary>
/// The killer styles mods declared. Each is a copy of one of the game's own killer
/// styles under a new preset name, with the mod's settings laid over it.
/// </summary>
internal static partial class MurderMORegistry
{
    /// <summary>
    /// Every preset name this registry builds starts with this prefix; IsModStyle uses the same
    /// test to tell mod styles from the game's own.
    /// </summary>
    internal const string Prefix = "sodapi.";
    const string BlocksTable = "dds.blocks";

    /// <summary>
    /// Styles in declaration order; RegisterPending and CheckWeaponsSold walk them in this order.
    /// </summary>
    static readonly List<ModMurderMO> _list = new();
    /// <summary>
    /// Keyed by full preset name, ignoring case, so two declarations that clean to the same name
    /// count as one style.
    /// </summary>
    static readonly Dictionary<string, ModMurderMO> _byName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _list, _byName, _dds and _pumpAdded; game objects are touched outside it.
    /// </summary>
    static readonly object _lock = new();
    /// <summary>
    /// Each entry is a DDS message id with its block ids. Pump replays the whole list into every
    /// new Toolbox, because a fresh Toolbox starts without them.
    /// </summary>
    static readonly List<(string msgId, List<string> blocks)> _dds = new();
    /// <summary>
    /// Native pointer of the Toolbox last seen by Pump; a change means the game built a new one.
    /// </summary>
    static nint _box;
    static int _nextDds;

    /// <summary>
    /// Returns a copy made under the lock, so callers can iterate while other threads declare.
    /// </summary>
    internal static IReadOnlyList<ModMurderMO> All { get { lock (_lock) return _list.ToArray(); } }

    internal static ModMurderMO Find(string presetName)
    {
        if (string.IsNullOrEmpty(presetName)) return null;
        // Null or empty names return null before the lock; lookups ignore case.
        lock (_lock) return _byName.TryGetValue(presetName, out var m) ? m : null;
    }

    /// <summary>
    /// Returns null for a null mod or empty id instead of building a name for the unknown mod.
    /// </summary>
    internal static ModMurderMO Find(ModContext mod, string id)
        => mod != null && !string.IsNullOrEmpty(id) ? Find(PresetNameOf(mod, id)) : null;

    /// <summary>
    /// A null mod or null mod id becomes "unknown". Example: mod id "My Mod!" and id "Knife" give
    /// "sodapi.my_mod_.knife".
    /// </summary>
    internal static string PresetNameOf(ModContext mod, string id)
        => Prefix + Clean(mod?.Id ?? "unknown") + "." + Clean(id);

    /// <summary>
    /// Trims, lowercases, and maps every character outside a-z, 0-9, '.', '-', '_' to '_'. Example:
    /// " Ab C!" becomes "ab_c_". A null argument throws here, so callers pass a non-null string.
    /// </summary>
    static string Clean(string s)
    {
        var sb = new StringBuilder(s.Length);
        var t = s.Trim().ToLowerInvariant();
        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            sb.Append((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '_' ? c : '_');
        }
        return sb.ToString();
    }

    /// <summary>Stable id for a message or its block in the game's DDS tables.</summary>
    internal static string DdsId(string key)
    {
        // 64-bit FNV-1a over the UTF-16 chars. Unlike string.GetHashCode, it gives the same id in
        // every run, which saved DDS references need. A null key hashes like the empty string.
        ulong h = 14695981039346656037UL;
        foreach (var ch in key ?? "") { h ^= ch; h *= 1099511628211UL; }
        // The hash is always printed as 16 lowercase hex digits, so every id has the same length.
        return "sodapi-mo-" + h.ToString("x16");
    }

    // ---- declaration ----

    internal static ModMurderMO Declare(ModContext mod, string id, Action<MurderMOBuilder> configure)
    {
        // A null mod is filed under the registry's unknown mod rather than rejected.
        mod ??= ModRegistry.Unknown;
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("A killer style needs an id.", nameof(id));
        // char.IsLetterOrDigit also accepts non-ASCII letters; Clean later turns those into '_',
        // so the cleaned preset name, not the raw id, decides what counts as a duplicate.
        foreach (var ch in id)
            if (!(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '.'))
                throw new ArgumentException($"Killer style id '{id}': use letters, digits, '-', '_' and '.' only (saved murders store the style under this id).", nameof(id));
        if (configure == null) throw new ArgumentNullException(nameof(configure));

        var name = PresetNameOf(mod, id);
        // First duplicate check, before configure runs, so a repeated declaration never runs the
        // builder and gets a warning.
        lock (_lock)
            if (_byName.TryGetValue(name, out var dup))
            {
                mod.Log.Warning($"Killer style '{id}' is declared twice; the first declaration is kept and the second one is ignored.");
                return dup;
            }

        var m = new ModMurderMO(mod, id, name);
        // The builder runs outside the lock; Sealed is set afterwards to mark the style as fully
        // configured.
        configure(new MurderMOBuilder(m));
        m.Sealed = true;

        lock (_lock)
        {
            // A style that loses this race returns the winner silently; its builder has already
            // run, but it is never stored or queued.
            if (_byName.TryGetValue(name, out var won)) return won; // declared concurrently: exactly one wins
            _list.Add(m);
            _byName[name] = m;
        }

        // Message blocks the builder asked for, so the monikers and the graffiti readout
        // are real game text from the start.
        if (m.MonikerList != null)
        {
            var ids = new List<string>();
            for (int i = 0; i < m.MonikerList.Length; i++)
            {
                // Block ids are the moniker message id plus "-index", e.g. "…-0", "…-1". PutDds
                // later creates game blocks with these same ids.
                var blockId = m.MonikerMessageId + "-" + i;
                // A null moniker entry still gets an empty text, so block indexes stay aligned
                // with MonikerList positions.
                TextRegistry.Add(mod, BlocksTable, blockId, m.MonikerList[i] ?? new LocalizedText("", Array.Empty<(string, string)>()));
                ids.Add(blockId);
            }
            lock (_lock) _dds.Add((m.MonikerMessageId, ids));
        }
        if (m.GraffitiList != null)
        {
            for (int i = 0; i < m.GraffitiList.Count; i++)
            {
                // The message id depends on the preset name and the index i; FillGraffiti rebuilds
                // it with the same i, so both loops must keep the GraffitiList order.
                var msgId = GraffitiMessageId(m, i);
                TextRegistry.Add(mod, BlocksTable, msgId + "-0", m.GraffitiList[i].Text);
                lock (_lock) _dds.Add((msgId, new List<string> { msgId + "-0" }));
            }
        }

        // Only mods other than the API itself get the style added to their per-mod collection.
        if (!mod.IsSodApi)
            mod.Facet<ModMurderMOs>(_ => new ModMurderMOs()).Add(m);

        MurderDirector.OnDeclared(m);

        // Marks work for the tick; EnsurePump registers the tick only on the first declaration.
        _pending = true;
        EnsurePump();
        return m;
    }

    internal static string GraffitiMessageId(ModMurderMO m, int i) => DdsId(m.PresetName + "#graffiti" + i);

    /// <summary>Switches a style off in place.</summary>
    internal static void Retire(ModMurderMO m)
    {
        // Disposed makes RegisterPending and IsLive skip the style. The preset stays in the game's
        // table and is only disabled.
        m.Disposed = true;
        try
        {
            // Game objects are changed only on the main thread; from other threads the change is
            // posted there. Any exception from either path is swallowed.
            if (MainThreadQueue.IsMain && m.GamePreset != null) m.GamePreset.disabled = true;
            else MainThreadQueue.Post(Kit.Self, () => { try { if (m.GamePreset != null) m.GamePreset.disabled = true; } catch { } });
        }
        catch { }
    }

    // ---- the battery ----

    static bool _pumpAdded;
    static void EnsurePump()
    {
        // The flag is set under the lock, so concurrent first declarations add the tick only once.
        lock (_lock) { if (_pumpAdded) return; _pumpAdded = true; }
        Ticks.AddKit("Crimes.Styles", () => Pump(), 43);
    }

    /// <summary>
    /// Volatile because Declare sets it from any thread while Pump reads and clears it on the main
    /// thread.
    /// </summary>
    static volatile bool _pending;
    /// <summary>
    /// Frame of the first attempt in the current waiting spell; -1 means no attempt has started
    /// yet.
    /// </summary>
    static int _firstTry = -1;
    /// <summary>
    /// Example: if the first attempt is at frame 1000, styles still waiting for items are forced in
    /// from frame 1600 on.
    /// </summary>
    const int WaitForItemsFrames = 600;

    /// <summary>
    /// The kit tick. A new Toolbox needs every style again; pending styles go in once the game
    /// has its own killer styles, waiting up to WaitForItemsFrames for custom items they use.
    /// </summary>
    static void Pump()
    {
        // Off the main thread, or before a Toolbox exists, the tick does nothing and tries again
        // next time.
        if (!MainThreadQueue.IsMain) return;
        var tb = Toolbox.Instance;
        if (tb is null) return;
        // A new Toolbox has none of the styles, so the wait timer restarts and everything is
        // pending again.
        if (tb.Pointer != _box) { _box = tb.Pointer; _pending = true; _firstTry = -1; }
        // Nothing happens until the game has loaded its own killer styles, since every copy needs
        // a base.
        if (!_pending || PresetIndex.All<MurderMO>().Count == 0) return;
        // The messages the declarations asked for; PutDds skips what the tables already hold.
        lock (_lock) foreach (var (msgId, blocks) in _dds) PutDds(tb, msgId, blocks);
        // The timer starts at the first attempt, not at declaration, so the 600-frame wait counts
        // from the point where registering can actually begin.
        if (_firstTry < 0) _firstTry = KitRunner.Frame;
        RegisterPending(tb, KitRunner.Frame - _firstTry >= WaitForItemsFrames);
        // Resetting once nothing is pending gives a later declaration a full wait of its own.
        if (!_pending) _firstTry = -1;
    }

    /// <summary>Whether the style is registered in the Toolbox that is live now.</summary>
    internal static bool IsLive(ModMurderMO m)
    {
        var tb = Toolbox.Instance;
        // A style registered in an earlier Toolbox is not live until Pump adds it to the current
        // one.
        return m != null && !m.Disposed && tb is not null && m.RegisteredIn == tb.Pointer;
    }

    static void RegisterPending(Toolbox tb, bool stopWaiting)
    {
        bool waiting = false; int done = 0;
        foreach (var m in All)
        {
            // RegisteredIn equal to the live pointer also covers styles that failed earlier, so
            // failures are not retried in the same Toolbox.
            if (m.Disposed || m.RegisteredIn == tb.Pointer) continue;
            // Items the style uses that are still being built are waited for until
            // stopWaiting is set; then the style goes in with what is ready.
            if (!stopWaiting && WaitsForItems(m)) { waiting = true; continue; }
            try { if (Register(tb, m)) done++; }
            catch (Exception ex)
            {
                // Marked as handled even on failure, so the error is logged once per Toolbox
                // instead of every tick.
                m.RegisteredIn = tb.Pointer;
                m.Mod.Log.Error($"Killer style '{m.Id}' could not be added to the game: {Guard.Unwrap(ex).Message}");
            }
        }
        // Only styles skipped for unbuilt items keep the tick busy; everything else is finished
        // for this Toolbox.
        _pending = waiting;
        // Only styles added as new copies count; styles reusing an existing preset return false
        // from Register.
        if (done > 0) Kit.Log?.LogInfo($"Crimes: {done} killer style(s) added to the game.");
    }

    /// <summary>True while an item this style uses has yet to be built by the item batteries.</summary>
    static bool WaitsForItems(ModMurderMO m)
    {
        // Plain game-preset references have no Item, so only custom items can make a style wait.
        foreach (var r in ItemRefs(m))
            if (r.Item != null && !r.Item.IsRegistered) return true;
        return false;
    }

    /// <summary>Every item a style refers to, for the waiting check.</summary>
    static IEnumerable<ModMurderMO.ItemRef> ItemRefs(ModMurderMO m)
    {
        if (m.WeaponList != null) foreach (var w in m.WeaponList) yield return w.What;
        if (m.CardList != null) foreach (var c in m.CardList) yield return c.What;
        // LeadList is read without a null check, unlike the other lists.
        foreach (var l in m.LeadList) yield return l.What;
        if (m.TauntList != null) foreach (var t in m.TauntList) yield return t;
    }

    /// <summary>Copies a base style's preset, overrides the mod's fields, and puts it in the game's data.</summary>
    static bool Register(Toolbox tb, ModMurderMO m)
    {
        // A preset with this name that is not a stand-in is already in the game: use it.
        var existing = PresetIndex.Get<MurderMO>(m.PresetName);
        if (existing is not null && !MurderGuard.IsStandIn(existing))
        {
            m.GamePreset = existing;
            m.RegisteredIn = tb.Pointer;
            return false;
        }

        var basePreset = BaseFor(m);
        // No usable base is a permanent failure for this Toolbox. The style is marked registered
        // so it is not tried again, and an error is logged.
        if (basePreset is null)
        {
            m.RegisteredIn = tb.Pointer;
            m.Mod.Log.Error($"Killer style '{m.Id}': " +
                (m.BaseName != null ? $"the game has no killer style named '{m.BaseName}' (Like). Sod.Content.MurderMOs.GameNames lists the valid names."
                                    : "the game has no killer style to copy.") +
                " The style is not added.");
            return false;
        }

        // The copy starts with all of the base preset's settings; Fill then overwrites only what
        // the mod declared.
        var p = UnityEngine.Object.Instantiate(basePreset);
        p.name = m.PresetName;
        p.presetName = m.PresetName;
        // DontUnloadUnusedAsset keeps Unity's unused-asset cleanup from unloading the runtime
        // copy, which no scene references.
        p.hideFlags = HideFlags.DontUnloadUnusedAsset;
        p.disabled = false;
        p.notes = "SOD API killer style of " + m.Mod.Id;
        Fill(p, m);

        if (existing is not null) MurderGuard.Replace(existing, p);
        // Throwing here lands in RegisterPending's catch, which logs the error and marks the style
        // as handled.
        if (!AddToGame(tb, p, existing is not null))
            throw new InvalidOperationException("the game's preset table refused it");

        m.BaseGamePreset = basePreset;
        m.GamePreset = p;
        m.RegisteredIn = tb.Pointer;
        // When the mod gave no Like name, the chosen default base is logged so the author can see
        // which game style was copied.
        if (m.BaseName == null)
            Kit.Log?.LogInfo($"Crimes: killer style '{m.PresetName}' is based on the game style '{basePreset.name}'.");
        return true;
    }

    /// <summary>The game preset a style copies: the one it is Like, else a vanilla one (never a mod's).</summary>
    internal static MurderMO BaseFor(ModMurderMO m)
    {
        if (m != null && m.BaseName != null)
        {
            var named = PresetIndex.Get<MurderMO>(m.BaseName);
            // A Like name that points to another mod's style is rejected like an unknown name, so
            // copies are always made from game styles.
            return named is not null && !IsModStyle(named) ? named : null;
        }
        return DefaultBase();
    }

    /// <summary>An ordinary (non-mod, enabled) killer style the game itself has, by name.</summary>
    internal static MurderMO DefaultBase()
    {
        MurderMO pick = null; string pickName = null;
        foreach (var mo in PresetIndex.All<MurderMO>())
        {
            if (mo is null || IsModStyle(mo)) continue;
            string name;
            try
            {
                // Disabled styles and styles without a plain murder case type are passed over.
                // Reading the native fields can throw, and such entries are skipped.
                if (mo.disabled || !WorksWith(mo, MurderCaseKind.Murder)) continue;
                name = mo.name;
            }
            catch { continue; }
            // The enabled murder-compatible style whose name sorts first by ordinal order wins.
            // Example: of "Bravo" and "Alpha", "Alpha" is picked; uppercase sorts before
            // lowercase.
            if (pickName == null || string.CompareOrdinal(name, pickName) < 0) { pick = mo; pickName = name; }
        }
        return pick;
    }

    internal static bool IsModStyle(MurderMO mo)
    {
        // A name that throws on read is treated as a game style.
        try { return mo.name != null && mo.name.StartsWith(Prefix, StringComparison.Ordinal); }
        catch { return false; }
    }

    internal static bool WorksWith(MurderMO mo, MurderCaseKind kind)
    {
        // A null compatibleWith list means the style fits no case kind.
        var list = mo.compatibleWith;
        if (list == null) return false;
        for (int i = 0; i < list.Count; i++)
        {
            var p = list[i];
            // The game's case type and MurderCaseKind are matched by their integer values.
            if (p is not null && (int)p.caseType == (int)kind) return true;
        }
        return false;
    }

    /// <summary>
    /// Makes the preset a game table entry: the game's ProcessLoadedScriptableObject is
    /// asked first, then the table dictionary is set directly when the preset is still
    /// missing (or always when replacing). Returns true when the preset is findable as
    /// the very object that was passed in.
    /// </summary>
    static bool AddToGame(Toolbox tb, MurderMO p, bool replace)
    {
        var table = Table(tb);
        // The game's own registration runs only for new names. If it throws, a warning is logged
        // and the direct write below still adds the preset.
        if (!replace && (table == null || !table.ContainsKey(p.name)))
        {
            try { tb.ProcessLoadedScriptableObject(p); }
            catch (Exception ex) { Kit.Log?.LogWarning($"Crimes: game registration of '{p.name}' failed ({Guard.Unwrap(ex).Message}); adding it directly."); }
        }

        // The table is fetched again because the game call may have created it.
        if (table == null) table = Table(tb);
        if (table == null) return false;
        // On replace the entry is always overwritten; otherwise it is set only if the game call
        // did not add one.
        if (replace || !table.ContainsKey(p.name)) table[p.name] = p;
        // Pointer equality confirms that the table holds this exact copy and not another object
        // under the same name.
        return table.TryGetValue(p.name, out var stored) && stored is not null && stored.Pointer == p.Pointer;
    }

    /// <summary>The game's MurderMO table inside Toolbox.resourcesCache, made when it is missing and create is set.</summary>
    internal static Il2CppSvJ.Dictionary<string, ScriptableObject> Table(Toolbox tb, bool create = true)
    {
        var cache = tb != null ? tb.resourcesCache : null;
        if (cache == null) return null;
        foreach (var kv in cache)
            if (kv.Key != null && kv.Key.FullName == "MurderMO") return kv.Value;
        if (!create) return null;
        var dict = new Il2CppSvJ.Dictionary<string, ScriptableObject>();
        // With create set, a missing table is made and stored under the MurderMO type key.
        cache[Il2CppType.Of<MurderMO>()] = dict;
        return dict;
    }

    // ---- filling the preset ----

    static void Fail(ModMurderMO m, string what)
        => m.Mod.Log.Once("mo-fill:" + m.PresetName + what, $"Killer style '{m.Id}': {what}", BepInEx.Logging.LogLevel.Warning);

    static void Fill(MurderMO p, ModMurderMO m)
    {
        // Each block below runs only for what the mod set; anything unset keeps the base style's
        // value.
        if (m.DifficultyValue is int d) p.baseDifficulty = d;

        if (m.CaseKinds != null)
        {
            var kinds = new Il2CppSvJ.List<MurderPreset>();
            foreach (var murderCase in PresetIndex.All<MurderPreset>())
            {
                if (murderCase is null) continue;
                // A preset whose caseType cannot be read is left out.
                try { if (m.CaseKinds.Contains((MurderCaseKind)murderCase.caseType)) kinds.Add(murderCase); } catch { }
            }
            // If no case type matches, the base style's compatible cases stay, so the copy still
            // works with some case.
            if (kinds.Count == 0) Fail(m, "no game murder preset matches the case types given to Cases(); the base style's case types are kept.");
            else p.compatibleWith = kinds;
        }

        if (m.KillerTouched)
        {
            // Setting anything about the killer replaces all of the base's killer rules. The
            // company list is emptied and HEXACO scoring turned off, so only the mod's rules
            // apply.
            p.murdererTraitModifiers = Rules(m, m.KillerTraits);
            p.murdererJobModifiers = Jobs(m, m.KillerJobs);
            p.murdererCompanyModifiers = new Il2CppSvJ.List<MurderMO.CompanyModifier>();
            p.useHexaco = false;
            // Without a declared class range the range check is off; the stored range fields keep
            // the base's numbers but go unused.
            p.useMurdererSocialClassRange = m.KillerClass.HasValue;
            if (m.KillerClass.HasValue)
            {
                p.murdererClassRange = new Vector2(m.KillerClass.Value.min, m.KillerClass.Value.max);
                p.murdererClassRangeBoost = m.KillerClass.Value.boost;
            }
        }
        if (m.VictimTouched)
        {
            // The victim side works the same way: declared traits and jobs replace the base's
            // lists, and company modifiers are cleared.
            p.victimTraitModifiers = Rules(m, m.VictimTraits);
            p.victimJobModifiers = Jobs(m, m.VictimJobs);
            p.victimCompanyModifiers = new Il2CppSvJ.List<MurderMO.CompanyModifier>();
            p.useVictimSocialClassRange = m.VictimClass.HasValue;
            if (m.VictimClass.HasValue)
            {
                p.victimClassRange = new Vector2(m.VictimClass.Value.min, m.VictimClass.Value.max);
                p.victimClassRangeBoost = m.VictimClass.Value.boost;
            }
        }
        if (m.AcquaintedBoost is float a) p.acquaintedSuitabilityBoost = a;
        if (m.AttractedBoost is float at) p.attractedToSuitabilityBoost = at;
        if (m.LikeBoost is float l) p.likeSuitabilityBoost = l;
        if (m.ColleagueBoost is float c) p.sameWorkplaceBoost = c;
        if (m.TenantBoost is float tn) p.murdererIsTenantBoost = tn;

        if (m.PlacesValue != MurderPlaces.None)
        {
            var pl = m.PlacesValue;
            // Once any place is given, every allow flag is rewritten from the set. Example:
            // Home|Work gives allowHome and allowWork true and the other four false.
            p.allowAnywhere = (pl & MurderPlaces.Anywhere) != 0;
            p.allowHome = (pl & MurderPlaces.Home) != 0;
            p.allowWork = (pl & MurderPlaces.Work) != 0;
            p.allowPublic = (pl & MurderPlaces.Public) != 0;
            p.allowStreets = (pl & MurderPlaces.Streets) != 0;
            p.allowDen = (pl & MurderPlaces.Den) != 0;
        }

        if (m.WeaponList != null) FillWeapons(p, m);
        // NeverDrop can only turn dropping off; without it the base's setting stays.
        if (m.NeverDrop) p.blockDroppingWeapons = true;

        if (m.CardList != null)
        {
            var cards = new Il2CppSvJ.List<MurderMO.CallingCardPick>();
            foreach (var card in m.CardList)
            {
                var preset = Resolve(m, card.What, "calling card");
                if (preset is null) continue;
                // Each card gets a random score range of 0 to 1 and no trait modifiers, so no
                // trait changes how often it is picked.
                cards.Add(new MurderMO.CallingCardPick
                {
                    item = preset,
                    origin = card.When == CallingCardDrop.Carried ? MurderMO.CallingCardOrigin.CarriedByKiller : MurderMO.CallingCardOrigin.FromContent,
                    randomScoreRange = new Vector2(0f, 1f),
                    traitModifiers = new Il2CppSvJ.List<MurderPreset.MurdererModifierRule>()
                });
            }
            // The pool is replaced even when no card resolves; the style then has an empty
            // calling-card pool rather than the base's cards.
            p.callingCardPool = cards;
        }

        if (m.GraffitiList != null) FillGraffiti(p, m);

        if (m.MonikerList != null)
        {
            // Points the preset at the moniker message that Declare registered under
            // MonikerMessageId.
            p.monkierDDSMessageList = m.MonikerMessageId; // the game's field name, typo and all
            // Adds the moniker message to the live Toolbox's tables at once; PutDds skips entries
            // that are already there.
            lock (_lock)
                foreach (var blockIds in _dds)
                    if (blockIds.msgId == m.MonikerMessageId) PutDds(Toolbox.Instance, blockIds.msgId, blockIds.blocks);
        }

        // One lead item per lead spec, each under a free item tag from the game's range (A..Z).
        if (m.LeadList.Count > 0) FillLeads(p, m);

        if (m.TauntList != null)
        {
            var taunts = new Il2CppSvJ.List<InteractablePreset>();
            foreach (var t in m.TauntList)
            {
                var preset = Resolve(m, t, "player taunt");
                if (preset is not null) taunts.Add(preset);
            }
            // As with cards, taunts that do not resolve leave an empty list, replacing the base's
            // taunts.
            p.playerTaunts = taunts;
        }
    }

    static Il2CppSvJ.List<MurderPreset.MurdererModifierRule> Rules(ModMurderMO m, List<ModMurderMO.TraitRule> rules)
    {
        var list = new Il2CppSvJ.List<MurderPreset.MurdererModifierRule>();
        foreach (var r in rules)
        {
            // Names are trimmed before lookup; blank or unknown names produce a warning, and the
            // rule is dropped.
            var trait = string.IsNullOrWhiteSpace(r.Trait) ? null : PresetIndex.Get<CharacterTrait>(r.Trait.Trim());
            if (trait is null) { Fail(m, $"the game has no character trait named '{r.Trait}'; the rule is skipped. Sod.Presets.Names<CharacterTrait>() lists them."); continue; }
            // Each rule wraps exactly one trait, so several traits need several rules.
            list.Add(new MurderPreset.MurdererModifierRule
            {
                rule = r.Rule,
                traitList = new Il2CppSvJ.List<CharacterTrait> { trait },
                mustPassForApplication = r.Required,
                scoreModifier = r.Score
            });
        }
        return list;
    }

    static Il2CppSvJ.List<MurderMO.JobModifier> Jobs(ModMurderMO m, List<(string job, int boost)> jobs)
    {
        var list = new Il2CppSvJ.List<MurderMO.JobModifier>();
        foreach (var j in jobs)
        {
            var occ = string.IsNullOrWhiteSpace(j.job) ? null : PresetIndex.Get<OccupationPreset>(j.job.Trim());
            if (occ is null) { Fail(m, $"the game has no occupation named '{j.job}'; the rule is skipped. Sod.Presets.Names<OccupationPreset>() lists them."); continue; }
            // Each job rule likewise holds a single occupation with its boost.
            list.Add(new MurderMO.JobModifier { jobs = new Il2CppSvJ.List<OccupationPreset> { occ }, jobBoost = j.boost });
        }
        return list;
    }

    /// <summary>The game item preset an item reference names (mod items included), or null.</summary>
    internal static InteractablePreset Resolve(ModMurderMO m, ModMurderMO.ItemRef r, string what)
    {
        if (r == null) return null;
        if (r.Item != null)
        {
            // A custom item resolves to its game preset only after the item has been registered;
            // otherwise it is skipped with a warning.
            if (r.Item.IsRegistered) return r.Item.Preset;
            Fail(m, $"the custom item '{r.Item.Id}' used as {what} is not part of the game (see the log for why); it is skipped.");
            return null;
        }
        // A reference without a custom item is looked up as a game item preset by name.
        var p = PresetIndex.Interactable(r.Preset);
        if (p is null) Fail(m, $"the game has no item preset named '{r.Preset}' ({what}); it is skipped.");
        return p;
    }

    /// <summary>
    /// Weapons are read from MurderWeaponsPool objects (murderWeaponPool of each pick).
    /// The style gets one pool of its own holding the style's weapons, in place of the
    /// base style's pools.
    /// </summary>
    static void FillWeapons(MurderMO p, ModMurderMO m)
    {
        // The pool is a new runtime asset, kept from unloading like the style copy itself.
        var pool = ScriptableObject.CreateInstance<MurderWeaponsPool>();
        pool.name = m.PresetName + ".weapons";
        pool.presetName = pool.name;
        pool.hideFlags = HideFlags.DontUnloadUnusedAsset;
        pool.murderWeaponPool = new Il2CppSvJ.List<MurderWeaponsPool.MurderWeaponPick>();
        foreach (var w in m.WeaponList)
        {
            var preset = Resolve(m, w.What, "weapon");
            if (preset is null) continue;
            // Presets without weapon data are rejected here, so every pick in the pool has weapon
            // data.
            if (preset.weapon is null) { Fail(m, $"'{w.What.Label}' has no weapon data (base a custom weapon on a game weapon); it is skipped."); continue; }
            pool.murderWeaponPool.Add(new MurderWeaponsPool.MurderWeaponPick
            {
                weapon = preset,
                chanceOfDroppingAtScene = w.Drop,
                randomScoreRange = new Vector2(0f, 1f),
                traitModifiers = new Il2CppSvJ.List<MurderPreset.MurdererModifierRule>()
            });
        }
        // If no weapon survives, the base's pools are kept so the killer still has weapons.
        if (pool.murderWeaponPool.Count == 0)
        {
            Fail(m, "none of the weapons given to Weapon() could be used; the base style's weapons are kept.");
            return;
        }
        var list = new Il2CppSvJ.List<MurderWeaponsPool>();
        list.Add(pool);
        p.weaponsPool = list;
    }

    /// <summary>A graffiti entry of a game style that has a preset and no art image: the template for text graffiti.</summary>
    static MurderMO.Graffiti _template;
    internal static MurderMO.Graffiti GraffitiTemplate()
    {
        // The first match is cached for later calls; a null result is not cached, so the search
        // runs again next time.
        if (_template != null) return _template;
        foreach (var mo in PresetIndex.All<MurderMO>())
        {
            if (mo is null || IsModStyle(mo)) continue;
            var list = mo.graffiti;
            if (list == null) continue;
            for (int i = 0; i < list.Count; i++)
            {
                var g = list[i];
                // Only entries with a preset and no art image qualify, so the template is text
                // graffiti and not a picture.
                if (g != null && g.preset is not null && g.artImage is null) return _template = g;
            }
        }
        return null;
    }

    static void FillGraffiti(MurderMO p, ModMurderMO m)
    {
        var list = new Il2CppSvJ.List<MurderMO.Graffiti>();
        // An empty GraffitiList still replaces the base's graffiti with an empty list, which
        // removes all graffiti.
        if (m.GraffitiList.Count > 0)
        {
            // Text graffiti takes the preset of a game style's text graffiti and carries the
            // style's message, with the spec's colour and size or else the template's.
            var template = GraffitiTemplate();
            // Without a template, graffiti is skipped with a warning and the style ends up with no
            // graffiti.
            if (template == null)
                Fail(m, "no game style paints text graffiti on this build, so there is no paint to copy; Graffiti() is skipped.");
            else for (int i = 0; i < m.GraffitiList.Count; i++)
            {
                var g = m.GraffitiList[i];
                list.Add(new MurderMO.Graffiti
                {
                    preset = template.preset,
                    pos = g.Spot == GraffitiSpot.Street ? MurderMO.Graffiti.GraffitiPosition.Street : MurderMO.Graffiti.GraffitiPosition.Home,
                    artImage = null,
                    ddsMessageTextList = GraffitiMessageId(m, i),
                    color = g.Color ?? template.color,
                    size = g.Size ?? template.size
                });
            }
        }
        p.graffiti = list;
    }

    /// <summary>The style's leads: the base style's own lead items plus one new item per lead spec.</summary>
    static void FillLeads(MurderMO p, ModMurderMO m)
    {
        var leads = new Il2CppSvJ.List<MurderPreset.MurderLeadItem>();

        // The base style's lead items are kept; their tags and those of every game lead
        // are known here so a new item never collides with one of them.
        var used = new HashSet<int>();
        // Base leads are copied first, so the style keeps them and its new leads come after.
        if (p.MOleads != null)
            for (int i = 0; i < p.MOleads.Count; i++)
            {
                var x = p.MOleads[i];
                if (x != null) { leads.Add(x); used.Add((int)x.itemTag); }
            }
        // Tags from the leads of every game murder case are also marked as used, not only this
        // style's.
        foreach (var mo in PresetIndex.All<MurderPreset>())
        {
            var list = mo is not null ? mo.leads : null;
            if (list != null) for (int i = 0; i < list.Count; i++) if (list[i] != null) used.Add((int)list[i].itemTag);
        }

        // Free tags are searched from 25 downward. Example: with 25 and 24 used, the first new
        // lead takes 23, the next 22.
        int tag = 25;
        for (int i = 0; i < m.LeadList.Count; i++)
        {
            var spec = m.LeadList[i];
            var preset = Resolve(m, spec.What, "lead");
            // A spec whose item does not resolve is skipped before taking a tag, so it uses none.
            if (preset is null) continue;
            while (tag >= 0 && used.Contains(tag)) tag--;
            // Tag 0 is the last one tried; after that, the remaining specs are dropped and the
            // warning is logged once.
            if (tag < 0) { Fail(m, "the game has no free lead tag left (A..Z); the remaining leads are skipped."); break; }
            used.Add(tag);

            leads.Add(new MurderPreset.MurderLeadItem
            {
                name = m.PresetName + ".lead" + i,
                compatibleWithAllMotives = true,
                spawnOnPhase = (MurderController.MurderState)spec.Phase,
                tryToSpawnWithEachNewMurder = true,
                belongsTo = (MurderPreset.LeadCitizen)spec.Owner,
                chance = spec.Chance,
                useTraits = false,
                useIf = false,
                useOrGroup = false,
                itemTag = (JobPreset.JobTag)tag,
                spawnItem = preset,
                vmailThread = "",
                writer = (MurderPreset.LeadCitizen)spec.Writer,
                receiver = (MurderPreset.LeadCitizen)spec.Receiver,
                where = (MurderPreset.LeadSpawnWhere)spec.Where,
                security = 3,
                priority = 1,
                ownershipRule = InteractablePreset.OwnedPlacementRule.FromContent
            });
        }
        // The new list holds the base leads plus the new ones and replaces the copy's lead list.
        p.MOleads = leads;
    }

    /// <summary>One DDS message with its text blocks, added to the game's message tables.</summary>
    internal static void PutDds(Toolbox tb, string msgId, List<string> blockIds)
    {
        // Nothing is added before the Toolbox or its DDS tables exist; Pump calls this again each
        // tick while styles are pending.
        if (tb == null) return;
        var blocks = tb.allDDSBlocks;
        var messages = tb.allDDSMessages;
        if (blocks == null || messages == null) return;

        // Each block gets only an id, a name and an empty replacement list; its text is added
        // separately under the same id by Declare through TextRegistry.
        foreach (var blockId in blockIds)
            if (!blocks.ContainsKey(blockId))
            {
                var bs = new DDSSaveClasses.DDSBlockSave();
                bs.id = blockId;
                bs.name = blockId;
                if (bs.replacements == null) bs.replacements = new Il2CppSvJ.List<DDSSaveClasses.DDSReplacement>();
                blocks[blockId] = bs;
            }

        // An existing message is left as it is, including its block list, so calling this
        // repeatedly for the same id changes nothing.
        if (messages.ContainsKey(msgId)) return;
        var ms = new DDSSaveClasses.DDSMessageSave();
        ms.id = msgId;
        ms.name = msgId;
        if (ms.blocks == null) ms.blocks = new Il2CppSvJ.List<DDSSaveClasses.DDSBlockCondition>();
        foreach (var blockId in blockIds)
        {
            var cond = new DDSSaveClasses.DDSBlockCondition();
            cond.blockID = blockId;
            // Every block condition is set to always display, so the message shows all of its
            // blocks in order.
            cond.alwaysDisplay = true;
            ms.blocks.Add(cond);
        }
        messages[msgId] = ms;
    }

    internal static List<string> GameNames()
    {
        var names = new List<string>();
        // Presets are read only on the main thread; elsewhere the list is empty.
        if (!MainThreadQueue.IsMain) return names;
        foreach (var mo in PresetIndex.All<MurderMO>())
            if (mo is not null && !IsModStyle(mo) && !MurderGuard.IsStandIn(mo))
                try { names.Add(mo.name); } catch { }
        // Sorted by ordinal order, giving a stable order for listing.
        names.Sort(StringComparer.Ordinal);
        return names;
    }

    /// <summary>A killer with a custom weapon needs that weapon sold somewhere, or the game cannot pick it.</summary>
    internal static void CheckWeaponsSold()
    {
        foreach (var m in All)
        {
            // Only styles that declared weapons and are in the current Toolbox are checked.
            if (m.WeaponList == null || !IsLive(m)) continue;
            try
            {
                var pools = m.GamePreset.weaponsPool;
                bool any = false, sold = false;
                // The loops stop at the first weapon any shop sells.
                for (int p = 0; pools != null && p < pools.Count && !sold; p++)
                {
                    var list = pools[p]?.murderWeaponPool;
                    for (int w = 0; list != null && w < list.Count && !sold; w++)
                    {
                        var weapon = list[w]?.weapon;
                        if (weapon is not null) { any = true; if (Sold(weapon)) sold = true; }
                    }
                }
                // The warning needs at least one weapon to be present; a style whose pools hold no
                // weapons gets no warning.
                if (any && !sold)
                    m.Mod.Log.Once("mo-unsold:" + m.PresetName,
                        $"Killer style '{m.Id}': no shop in this city sells any of its weapons, so the game cannot arm its killer (it picks a weapon by what shops sell). Sell a custom weapon with ItemBuilder.SoldAt, or add a weapon the city sells.",
                        BepInEx.Logging.LogLevel.Warning);
            }
            catch { }
        }
    }

    static bool Sold(InteractablePreset w)
    {
        var city = CityData.Instance;
        var dir = city != null ? city.companyDirectory : null;
        if (dir == null) return false;
        for (int i = 0; i < dir.Count; i++)
        {
            var c = dir[i];
            var prices = c is not null ? c.prices : null;
            // A weapon counts as sold when any company in the city directory has a price entry for
            // that exact preset.
            if (prices != null && prices.ContainsKey(w)) return true;
        }
        return false;
    }
}
