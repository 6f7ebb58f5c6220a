/*
 * Keeps a registry of recipes keyed by mod and recipe id, ignoring case, and registers one "craft"
 * interaction the first time a recipe is declared. The interaction filters recipes by the targeted
 * table. Picking a recipe from the popup calls Make, which checks carried items and requirements,
 * then either finishes at once or holds input and schedules Finish after the recipe's seconds.
 * Finish checks again, deletes carried inputs, gives outputs, and reports through a notification,
 * the recipe's Done callback and its crafted event. The _busy flag is read by both the action's
 * visibility test and Make, so only one timed craft runs at a time.
 */
namespace SodApi;

using System.Text;

/// <summary>
/// Declarative kit recipes: <c>inputs → outputs</c>, optionally limited to certain fixed tables, with an
/// optional timed craft. Each recipe is offered through a single "Craft" entry in the
/// interaction menu (priority −8), shown only when a recipe is available there.
/// </summary>
internal static class CraftEngine
{
    /// <summary>
    /// Keys are "modId/recipeId", compared ignoring case, and every access takes a lock on the
    /// dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, ModRecipe> _recipes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// _action records that the craft action has been installed; _busy is true from the start of a
    /// timed craft until its scheduled callback runs.
    /// </summary>
    private static bool _action, _busy;

    private static LocalizedText T(string en, string ru) =>
        new(en, ("Russian", ru));

    /// <summary>First declaration of id wins; idempotent across reloads and replication.</summary>
    internal static ModRecipe Declare(ModContext mod, string id, LocalizedText name,
        Action<RecipeBuilder> configure)
    {
        // Example: mod "tools" declaring "axe" gets the key "tools/axe", which is the form Find
        // expects.
        var key = mod.Id + "/" + id;
        lock (_recipes)
        {
            // An existing recipe is returned unchanged, and configure is not run again.
            if (_recipes.TryGetValue(key, out var existing)) return existing;
        }
        var recipe = new ModRecipe(mod, id, name);
        // The builder runs outside the lock, so configure can call back into this class without
        // blocking.
        configure(new RecipeBuilder(recipe));
        if (recipe.Outputs.Count == 0) mod.Log.Warning("Recipe '" + id + "' makes nothing.");
        lock (_recipes) _recipes[key] = recipe;
        // The action is installed once, by whichever recipe is declared first.
        if (!_action)
        {
            _action = true;
            Install();
        }
        return recipe;
    }

    internal static ModRecipe Find(string key)
    {
        if (key == null) return null;
        lock (_recipes)
            return _recipes.TryGetValue(key, out var recipe) ? recipe : null;
    }

    internal static List<ModRecipe> All()
    {
        // Returns a copy, so callers can iterate it without holding the lock.
        lock (_recipes) return new List<ModRecipe>(_recipes.Values);
    }

    /// <summary>
    /// A recipe counts only while its mod is neither disabled nor switched off for the session.
    /// </summary>
    private static bool Live(ModRecipe r) => !r.Mod.IsDisabled && !r.Mod.IsSessionOff;

    /// <summary>Live recipes available at this fixed-table kind; those made Anywhere at any.</summary>
    internal static List<ModRecipe> AtStation(string preset, bool furniture = true)
    {
        var list = new List<ModRecipe>();
        foreach (var r in All())
            if (Live(r) && (r.Anywhere || (r.Stations.Count == 0 ? furniture : r.Stations.Contains(preset ?? ""))))
                list.Add(r);
        return list;
    }

    private static void Install()
    {
        // When and OnExecute each rebuild the list, so the menu shows what is available at the
        // moment it opens.
        Sod.Content.Action(Kit.Self, "craft", T("Craft", "Мастерить"))
            .Targets(ActionTargets.Furniture | ActionTargets.Other)
            .When((ActionTarget t) => !_busy && AtStation(t.PresetName, t.Kind == ActionTargets.Furniture).Count > 0)
            .Priority(-8)
            .OnExecute(ctx => Menu(AtStation(ctx.PresetName, ctx.Kind == ActionTargets.Furniture)));
    }

    /// <summary>Carried preset → count.</summary>
    private static Dictionary<string, int> Have()
    {
        var have = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in Sod.Player.Inventory)
        {
            var preset = item.Item.PresetName;
            if (string.IsNullOrEmpty(preset)) continue;
            // Counts one per inventory entry; stack sizes are not read.
            have[preset] = have.TryGetValue(preset, out var n) ? n + 1 : 1;
        }
        return have;
    }

    private static string Label(string preset, LocalizedText name) => name?.Resolve() ?? preset;

    /// <summary>Missing inputs as "Name ×n, …"; null when craftable.</summary>
    internal static bool Check(ModRecipe r, out string missing)
    {
        var have = Have();
        var sb = new StringBuilder();
        foreach (var (preset, name, count) in r.Inputs)
        {
            // Example: a recipe needs 3, the player carries 1, so " ×2" is appended for that
            // input.
            var n = have.TryGetValue(preset, out var c) ? c : 0;
            if (n < count)
                sb.Append(sb.Length > 0 ? ", " : "").Append(Label(preset, name)).Append(" ×").Append(count - n);
        }
        foreach (var (check, hint) in r.Requirements)
        {
            // If TryInvoke fails or the check returns false, the requirement's hint, or "?", joins
            // the missing list.
            if (!r.Mod.Site("Recipe " + r.Id + " requirement").TryInvoke(() => check(PlayerRef.Local), out var met) || !met)
                sb.Append(sb.Length > 0 ? ", " : "").Append(hint?.Resolve() ?? "?");
        }
        missing = sb.Length > 0 ? sb.ToString() : null;
        return missing == null;
    }

    private static void Menu(List<ModRecipe> list)
    {
        if (list.Count == 0) return;
        // Only the first eight recipes are offered, and Close is added as the last option.
        if (list.Count > 8) list = list.GetRange(0, 8);
        var options = new LocalizedText[list.Count + 1];
        for (var i = 0; i < list.Count; i++)
        {
            var r = list[i];
            // Each label is built when resolved, so the ✗ mark reflects the inventory at that
            // moment.
            options[i] = new LocalizedText(() =>
            {
                var sb = new StringBuilder(r.Name.Resolve()).Append(" (");
                for (var j = 0; j < r.Inputs.Count; j++)
                    sb.Append(j > 0 ? ", " : "").Append(Label(r.Inputs[j].Preset, r.Inputs[j].Name))
                        .Append(" ×").Append(r.Inputs[j].Count);
                sb.Append(')');
                return Check(r, out _) ? sb.ToString() : "✗ " + sb;
            });
        }
        options[list.Count] = T("Close", "Закрыть");
        Sod.Hud.Popup(T("Craft", "Мастерить"), T("What do you want to make?", "Что сделать?"), options, i =>
        {
            // Choosing Close, or any index outside the recipe range, does nothing.
            if (i >= 0 && i < list.Count) Make(list[i], timed: true);
        });
    }

    /// <summary>Consume inputs, give outputs; runs at completion. Script-callable.</summary>
    internal static bool Make(ModRecipe r, bool timed)
    {
        // Refuses while the world isn't ready, during another timed craft, or when the recipe's
        // mod is off.
        if (!GameState.WorldReady || _busy || !Live(r)) return false;
        if (!Check(r, out var missing))
        {
            Sod.Hud.Notify(new LocalizedText(() => string.Format(T("Missing: {0}", "Не хватает: {0}").Resolve(), missing)), NotifyStyle.Warning);
            return false;
        }
        // Untimed calls and recipes with zero or negative seconds finish immediately and return
        // Finish's result. A timed start returns true before anything is consumed.
        if (!timed || r.Seconds <= 0) return Finish(r);

        _busy = true;
        // Input stays held for the whole craft and is released in the callback before Finish runs.
        IDisposable hold = InputCapture.Acquire("crafting");
        Sod.Hud.Notify(new LocalizedText(() => string.Format(T("Making {0}…", "Делаю: {0}…").Resolve(), r.Name.Resolve())));
        Kit.Self.Ticks.After(r.Seconds, () =>
        {
            // Errors from releasing the hold are swallowed, so _busy is still cleared.
            try { hold?.Dispose(); } catch { }
            _busy = false;
            Finish(r);
        }, "Crafting");
        return true;
    }

    private static bool Finish(ModRecipe r)
    {
        // Re-validate: the player may have dropped items while crafting.
        if (!Check(r, out var missing))
        {
            Sod.Hud.Notify(new LocalizedText(() => string.Format(T("Missing: {0}", "Не хватает: {0}").Resolve(), missing)), NotifyStyle.Warning);
            return false;
        }

        // Consume: delete matching carried items (one per unit required).
        foreach (var (preset, _, count) in r.Inputs)
        {
            var need = count;
            foreach (var item in Sod.Player.Inventory)
            {
                // Stops once enough matching entries are removed; a delete that throws does not
                // reduce need.
                if (need <= 0) break;
                if (string.Equals(item.Item.PresetName, preset, StringComparison.OrdinalIgnoreCase))
                {
                    try { item.Native?.SafeDelete(true); need--; } catch { }
                }
            }
        }

        // Produce: mod items through their own Give, plain presets through the game.
        var made = new List<InteractableRef>();
        foreach (var (preset, item, count) in r.Outputs)
        {
            for (var i = 0; i < count; i++)
            {
                if (item != null)
                {
                    // A successful mod-item gift adds a default entry, so Made counts it without
                    // holding a reference.
                    if (item.Give(PlayerRef.Local)) made.Add(default);
                }
                else
                {
                    var made2 = Sod.Player.GiveItem(preset);
                    if (made2.IsValid) made.Add(made2);
                }
            }
        }
        Sod.Hud.Notify(new LocalizedText(() => string.Format(T("Made: {0}", "Готово: {0}").Resolve(), r.Name.Resolve())), NotifyStyle.Success);

        // Done receives these args first, then the crafted event is raised with the same args.
        var args = new CraftArgs { Recipe = r, Made = made }.Stamp(Origin.Local, PlayerRef.Local, true);
        if (r.Done != null) r.Mod.Site("Recipe " + r.Id + " crafted").Invoke(() => r.Done(args));
        r.CraftedEvent.Raise(args);
        return true;
    }
}
