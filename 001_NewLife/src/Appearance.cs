using System.Reflection;

namespace NewLife;

/// <summary>
/// Appearance copying.
///
///   Human.gender and Human.birthGender are copied along with the descriptors;
///   the outfit controller (on each Human) exposes an `outfits` list and a
///   `currentOutfit`. CopyTo moves the citizen's `currentOutfit` reference across and calls
///   `SetCurrentOutfit(<that outfit>)`, which re-applies it.
/// </summary>
internal static class Appearance
{
    private static readonly string[] HumanMembers = { "descriptors", "gender", "birthGender", "genderScale" };
    private static readonly string[] OutfitMembers = { "outfits", "currentOutfit" };
    private static readonly string[] RefreshMethods = { "SetCurrentOutfit", "LoadCurrentOutfit" };

    /// <summary>
    /// Each entry puts back one change CopyTo made. Restore runs them newest first, and Forget
    /// drops them without running any.
    /// </summary>
    private static readonly System.Collections.Generic.List<System.Action> _undo = new();

    private const string OutfitControllerMember = "outfitController";
    /// <summary>
    /// These bound the height ratio, so the camera is never scaled below 0.85 or above 1.15.
    /// </summary>
    private const float MinScale = 0.85f, MaxScale = 1.15f;
    /// <summary>
    /// This is the divisor when the player's own height reads as 0. For example, a 140 cm citizen
    /// gives 140 / 175 = 0.8, which is clamped to 0.85.
    /// </summary>
    private const float DefaultHeightCm = 175f;

    /// <summary>
    /// Stop tracking recorded changes (Restore) without undoing anything.
    /// </summary>
    public static void Forget() => _undo.Clear();

    /// <summary>Copies appearance-related fields/properties from one human/controller onto another.</summary>
    public static string CopyTo(Human from, Player to)
    {
        var parts = new System.Collections.Generic.List<string>();

        // Restore the player first, so we always copy from the original and nothing accumulates.
        Restore(to);

        // Heights are read after Restore, so the player's figure is their own and not one copied
        // earlier. theirH comes from the player and theirH2 from the citizen; either is 0 when
        // unreadable.
        float theirH = SafeHeight(to);
        float theirH2 = SafeHeight(from);

        float baseH = 0f;
        try { baseH = to.GetPlayerHeightNormal(); } catch { }
        // Falls back to originalPlayerHeight when GetPlayerHeightNormal throws or gives zero or
        // less.
        if (baseH <= 0)
        {
            try { baseH = to.originalPlayerHeight; } catch { }
        }

        // Copy visual-affecting Human members as-is.
        foreach (var name in HumanMembers)
            parts.Add(CopyMember(from, to, name));

        // Height: take the source ratio and scale the player -- never any absolute length.
        if (theirH2 > 0 && baseH > 0)
        {
            // Example: a 190 cm citizen and a 175 cm player give 190 / 175 ≈ 1.09, so the camera
            // height becomes baseH × 1.09.
            float s = System.Math.Clamp(theirH2 / (theirH > 0 ? theirH : DefaultHeightCm), MinScale, MaxScale);
            try
            {
                to.SetPlayerHeight(baseH * s, true);
                // The undo is recorded only after the set succeeds, and it returns to baseH, the
                // height read before scaling.
                _undo.Add(() => to.SetPlayerHeight(baseH, true));
                parts.Add(Lang.F($"height {theirH2:0} cm (you {theirH:0} cm) → camera x{s:0.00}"));
            }
            catch (System.Exception ex) { parts.Add(Lang.T("SetPlayerHeight failed: ") + ex.Message); }
        }
        else parts.Add(Lang.F($"height: skipped (theirs {theirH2} cm, game height {baseH})"));

        object theirOutfitController = Native.Get(from, OutfitControllerMember);
        object playerOutfitController = Native.Get(to, OutfitControllerMember);
        if (playerOutfitController == null)
            parts.Add(Lang.T("outfit: no player body in first person (not shown)"));
        else if (theirOutfitController == null)
            parts.Add(Lang.T("outfit: citizen has none"));
        else
        {
            // Refresh runs only after both members are copied, so the re-applied outfit is the
            // copied currentOutfit.
            foreach (var name in OutfitMembers)
                parts.Add(CopyMember(theirOutfitController, playerOutfitController, name));
            parts.Add(Refresh(playerOutfitController));
        }

        return string.Join("; ", parts);
    }

    /// <summary>Undo every change CopyTo made, in reverse order.</summary>
    public static string Restore(Player player)
    {
        // Nothing is refreshed on this early return.
        if (_undo.Count == 0) return Lang.T("nothing to restore");

        int n = 0;
        // Undoing newest first leaves each member at its earliest recorded value. A failing entry
        // is skipped and not counted, and the list is cleared anyway, so it is never retried.
        for (int i = _undo.Count - 1; i >= 0; i--)
        {
            try { _undo[i](); n++; } catch { }
        }
        _undo.Clear();

        // The outfit is re-applied so the restored currentOutfit shows.
        object oc = Native.Get(player, OutfitControllerMember);
        return Lang.F($"{n} changes undone") + (oc != null ? "; " + Refresh(oc) : "");
    }

    /// <summary>
    /// Callers treat 0 as unknown height: a null human, null descriptors or any exception all give
    /// 0.
    /// </summary>
    private static float SafeHeight(Human h) { try { return h?.descriptors?.heightCM ?? 0f; } catch { return 0f; } }

    /// <summary>Records the previous value before writing it, so Restore can put it back.</summary>
    private static string CopyMember(object from, object to, string name)
    {
        if (!Native.Has(to, name)) return Lang.F($"{name}: not found");

        object v = Native.Get(from, name);
        object original = Native.Get(to, name);
        // No undo is recorded for a failed write, so Restore only touches members that were
        // actually changed.
        if (!Native.Set(to, name, v)) return Lang.F($"{name}: not writable");
        _undo.Add(() => Native.Set(to, name, original));
        return Lang.F($"{name}: copied");
    }

    /// <summary>
    /// Asks the outfit controller to re-apply its current outfit.
    /// </summary>
    private static string Refresh(object outfitController)
    {
        var type = outfitController.GetType();
        foreach (var name in RefreshMethods)
        {
            // Only the first overload with that name is used. The first method found decides the
            // result, and later names are not tried even if it throws.
            var m = type.GetMethods(Native.Flags).FirstOrDefault(m => m.Name == name);
            if (m == null) continue;
            try
            {
                var ps = m.GetParameters();
                var args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                {
                    // Reuse the controller's current outfit object whenever its type lines up,
                    // and otherwise fall back to a default value.
                    if (i == 0)
                    {
                        var current = Native.Get(outfitController, "currentOutfit");
                        // The type check keeps Invoke from getting an argument it would reject.
                        if (current != null && ps[0].ParameterType.IsInstanceOfType(current))
                        {
                            args[i] = current; continue;
                        }
                    }
                    // Without a default, value types get a zeroed instance and reference types get
                    // null.
                    if (ps[i].HasDefaultValue) args[i] = ps[i].DefaultValue;
                    else args[i] = ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
                }
                m.Invoke(outfitController, args);
                return Lang.F($"refreshed via {name}");
            }
            catch (System.Exception ex) { return Lang.F($"{name} failed: {ex.InnerException?.Message ?? ex.Message}"); }
        }
        return Lang.T("no refresh method found");
    }

    /// <summary>
    /// Lists appearance-related members on the humans, and every member of the outfit controller,
    /// descriptors and passcode, so the names used above can be checked after a game update.
    /// </summary>
    public static string Dump(Human npc, Human player)
    {
        // Names are matched by lowercase substring, so both spellings of colour are listed.
        var keys = new[] { "outfit", "descriptor", "gender", "hair", "skin", "face", "model", "mesh", "height", "build", "eye", "cloth", "colour", "color", "material", "body", "glasses", "beard" };
        var sb = new System.Text.StringBuilder();

        void List(string title, System.Type type, bool all)
        {
            if (type == null) { sb.AppendLine($"== {title}: <none>"); return; }
            sb.AppendLine($"== {title}: {type.FullName}");
            foreach (var m in type.GetMembers(Native.Flags).OrderBy(m => m.Name))
            {
                if (m.MemberType != MemberTypes.Property && m.MemberType != MemberTypes.Method && m.MemberType != MemberTypes.Field) continue;
                // Accessor methods and NativeFieldInfoPtr members are skipped so each property
                // shows once.
                if (m.Name.StartsWith("get_") || m.Name.StartsWith("set_") || m.Name.StartsWith("NativeFieldInfoPtr")) continue;
                var low = m.Name.ToLowerInvariant();
                if (!all && !keys.Any(k => low.Contains(k))) continue;
                sb.AppendLine($"  {m.MemberType,-8} {Describe(m)}");
            }
        }

        List("Human (player)", player?.GetType(), false);
        List("Human (citizen)", npc?.GetType(), false);
        // Without a citizen, these three are read from the player instead.
        List(OutfitControllerMember, Native.Get(npc ?? player, OutfitControllerMember)?.GetType(), true);
        List("descriptors", Native.Get(npc ?? player, "descriptors")?.GetType(), true);
        List("passcode", Native.Get(npc ?? player, "passcode")?.GetType(), true);
        return sb.ToString();
    }

    private static string Describe(MemberInfo m) => m switch
    {
        PropertyInfo p => $"{p.PropertyType.Name} {p.Name}",
        FieldInfo f => $"{f.FieldType.Name} {f.Name}",
        MethodInfo me => $"{me.ReturnType.Name} {me.Name}({string.Join(", ", me.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name))})",
        _ => m.Name,
    };
}
