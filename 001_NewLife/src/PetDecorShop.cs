using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace NewLife;

// The buy list. When the page shows the shop tab with decoration ticked, the pet items that
// match the search text and are not listed yet are put at the front of the page's list of
// furniture (allRequired) after each UpdateListDisplay.
[HarmonyPatch(typeof(FurnishingsController), "UpdateListDisplay")]
internal static class PetDecorPageLog
{
    /// <summary>
    /// Holds PetDecorEntryLog.Total from the Prefix, so the Postfix can count the entries made
    /// during this one update.
    /// </summary>
    private static int _entriesBefore;

    // Adds the pet items (ticked name filter, not there yet) to the list. Returns how many it did.
    private static int AddPetItems(FurnishingsController page)
    {
        try
        {
            if (PetDecor.Presets.Count == 0) { _why = "no presets"; return 0; }
            if (page.tabState.ToString() != "inShop") { _why = "not the shop"; return 0; }
            if (!Native.Items(Native.Get(page, "displayClasses")).Any(x => x.ToString() == "decoration"))
            { _why = "decoration not ticked"; return 0; }
            // A missing search field or non-string text gives an empty filter, and an empty filter
            // lets every preset through.
            string filter = (Native.Get(Native.Get(page, "searchInputField"), "text") as string ?? "").Trim();
            object list = Native.Get(page, "allRequired");
            if (list == null) { _why = "no list"; return 0; }
            Type t = list.GetType();
            MethodInfo insert = t.GetMethods().FirstOrDefault(m => m.Name == "Insert" && m.GetParameters().Length == 2);
            MethodInfo contains = t.GetMethods().FirstOrDefault(m => m.Name == "Contains" && m.GetParameters().Length == 1);
            if (insert == null) { _why = "no Insert on " + t.Name; return 0; }
            _why = $"{PetDecor.Presets.Count} presets, list {t.Name}";
            int added = 0, passed = 0;
            foreach (FurniturePreset pr in PetDecor.Presets)
            {
                if (pr == null) continue;
                // A preset passes if the search text is found, ignoring case, in either its
                // internal name or its display name.
                if (filter.Length > 0 && pr.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0
                      && PetDecor.DisplayName(pr.name).IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                // Repeated updates skip items already listed. Without a Contains method there is
                // no such check.
                if (contains != null && (bool)contains.Invoke(list, new object[] { pr })) continue;
                // Inserts at positions 0, 1, 2… so the pet items stay in preset order at the
                // front, ahead of the game's own items.
                insert.Invoke(list, new object[] { passed++, pr });
                added++;
            }
            return added;
        }
        catch (Exception e) { Plugin.LogInfo("Pets: Decor shop: " + e.Message); return 0; }
    }

    /// <summary>
    /// Runs before the game builds its entries, so the difference taken in the Postfix counts only
    /// this update's entries.
    /// </summary>
    [HarmonyPrefix] private static void Prefix() { _entriesBefore = PetDecorEntryLog.Total; }

    [HarmonyPostfix]
    private static void Postfix(FurnishingsController __instance)
    {
        int added = AddPetItems(__instance);
        int entries = PetDecorEntryLog.Total - _entriesBefore;
        try
        {
            // The picture of the page, at most every three seconds and only when it changed:
            // what is in its list, the page's room and type, the pet items added and the
            // entries made during the update.
            if (Time.realtimeSinceStartup - _last < 3f) return;
            _last = Time.realtimeSinceStartup;
            System.Collections.Generic.List<string> all = new System.Collections.Generic.List<string>();
            foreach (object e in Native.Items(Native.Get(__instance, "allRequired")))
            {
                string name = Native.Get(e, "name") as string
                    ?? Native.Get(Native.Get(e, "furniture"), "name") as string
                    ?? e.GetType().Name;
                all.Add(name);
            }
            var classes = Native.Items(Native.Get(__instance, "displayClasses")).Select(x => x.ToString());
            NewRoom room = __instance.room;
            string roomInfo = room == null ? "-"
                : room.name + ", type " + (Native.Get(Native.Get(room, "roomType"), "name") ?? Native.Get(Native.Get(room, "preset"), "name"));
            int petCount = all.Count(PetDecor.IsPetFurniture);
            Last = $"page {__instance.tabState}, classes [{string.Join(",", classes)}], room {roomInfo}, " +
                $"listed {all.Count} (pet items {petCount}, '{PetDecor.Source}' {(all.Contains(PetDecor.Source) ? "listed" : "not listed")}), " +
                $"shown {Native.Items(Native.Get(__instance, "spawnedEntries")).Count()}";
            Last += $", pet items added by NewLife {added} ({_why}), entries made during the update {entries}";
            // Logs only when the summary differs from the last one, so an unchanged page is never
            // logged twice.
            bool changed = Last != _lastLogged;
            _lastLogged = Last;
            if (changed)
                Plugin.LogInfo("Pets: Decor page – " + Last);
        }
        catch (Exception e) { Plugin.LogInfo("Pets: Decor page log: " + e.Message); }
    }

    /// <summary>
    /// Starts at -10 so the first update is already more than three seconds past it and gets
    /// logged.
    /// </summary>
    private static float _last = -10f;
    private static string _why = "";
    private static string _lastLogged = "";
    internal static string Last = "";
}

// The entry maker (SetupFurniture): counts the entries made, notes the first names seen in a
// burst, and puts the display name on the entries for mod furniture.
[HarmonyPatch(typeof(DecorElementController), "SetupFurniture")]
internal static class PetDecorEntryLog
{
    internal static int Shown, ShownPets, Total;
    private static float _last;

    [HarmonyPostfix]
    private static void Postfix(DecorElementController __instance, FurniturePreset newFurniture)
    {
        try
        {
            // A gap of more than two seconds starts a new burst, which clears Shown, ShownPets and
            // Seen. Total is never reset.
            if (Time.realtimeSinceStartup - _last > 2f) { Shown = 0; ShownPets = 0; Seen.Clear(); }
            _last = Time.realtimeSinceStartup;
            Shown++;
            Total++;
            string fn = newFurniture != null ? newFurniture.name : "null";
            // Keeps at most 40 names per burst.
            if (Seen.Count < 40) Seen.Add(fn);
            if (PetDecor.IsModFurniture(fn))
            {
                ShownPets++;
                // This has its own catch, so a failure to set the name does not undo the counts
                // above.
                try { Native.Set(Native.Get(__instance, "nameText"), "text", PetDecor.DisplayName(fn)); }
                catch { }
            }
        }
        catch { }
    }

    internal static readonly System.Collections.Generic.List<string> Seen = new System.Collections.Generic.List<string>();
}

// The names on the pet items, wherever the game reads them: Strings.Get with a mod
// furniture key gives back that item's display name.
[HarmonyPatch]
internal static class PetDecorNames
{
    private static System.Collections.Generic.List<MethodBase> Targets()
    {
        var ms = new System.Collections.Generic.List<MethodBase>();
        // The Strings type is looked up by name in Assembly-CSharp at runtime. If it is absent,
        // nothing is patched.
        Type strings = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp")?.GetType("Strings");
        if (strings == null) return ms;
        foreach (MethodInfo m in strings.GetMethods(BindingFlags.Public | BindingFlags.Static))
            if (m.Name == "Get" && m.ReturnType == typeof(string) && !m.IsGenericMethod)
            {
                ParameterInfo[] ps = m.GetParameters();
                // Only overloads whose first two parameters are strings are patched, because the
                // Postfix reads the key from the second argument.
                if (ps.Length >= 2 && ps[0].ParameterType == typeof(string) && ps[1].ParameterType == typeof(string))
                    ms.Add(m);
            }
        return ms;
    }

    /// <summary>
    /// Returning false makes Harmony skip this patch class entirely.
    /// </summary>
    private static bool Prepare()
    {
        bool ok = Targets().Count > 0;
        if (!ok) Plugin.LogInfo("Pets: Strings.Get not found – Decor search can't find pet items");
        return ok;
    }

    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods() => Targets();

    private static void Postfix(ref string __result, object[] __args)
    {
        try
        {
            if (__args == null || __args.Length < 2) return;
            string key = __args[1] as string;
            if (key != null && PetDecor.IsModFurniture(key))
                __result = PetDecor.DisplayName(key);
        }
        catch { }
    }
}
