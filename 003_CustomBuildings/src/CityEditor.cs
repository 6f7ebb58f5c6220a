using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CustomBuildings;

// The city editor: switches the game's city editor on once the game is there, then on Ctrl+Shift:
// E opens the editor panels, S / A / B turn the street picked in Street Edit into a street / an
// alley / a backstreet, and with verbose logging R writes a report of the editor's objects.
[HarmonyPatch(typeof(SessionData), nameof(SessionData.Update))]
static class CityEditor
{
    /// <summary>
    /// Each flag latches once. If the game later turns enableCityEditor off again, this postfix
    /// does not switch it back on, and the start report is never written twice.
    /// </summary>
    static bool _switched, _reported;
    static int _frames;

    static void Postfix()
    {
        try
        {
            // With the setting off or absent, nothing below runs, including the hotkeys.
            if (Plugin.CityEditorEnable is null || !Plugin.CityEditorEnable.Value)
                return;

            if (!_switched && Game.Instance != null)
            {
                var was = Game.Instance.enableCityEditor;
                Game.Instance.enableCityEditor = true;
                _switched = true;
                Plugin.Verbose($"[city editor] Game.enableCityEditor was {was}, now on.");
            }

            var log = Plugin.VerboseLogging != null && Plugin.VerboseLogging.Value;
            // _frames only counts calls made while logging is on and the report is pending. It
            // becomes 121 on the 121st such call, which is when the start report is written.
            if (log && !_reported && ++_frames > 120) { _reported = true; Report("start"); }

            var ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            var shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Either Ctrl and either Shift will do, but both must be held or no key below is read.
            if (!ctrl || !shift)
                return;

            // GetKeyDown is true only in the frame the key goes down, so holding it does not
            // repeat. Several letters pressed in one frame all act, in this order.
            if (log && Input.GetKeyDown(KeyCode.R)) Report("Ctrl+Shift+R");
            if (Input.GetKeyDown(KeyCode.E)) Open();
            if (Input.GetKeyDown(KeyCode.S)) SetStreetKind("street");
            if (Input.GetKeyDown(KeyCode.A)) SetStreetKind("alley");
            if (Input.GetKeyDown(KeyCode.B)) SetStreetKind("backstreet");
        }
        catch (Exception ex) { Plugin.L.LogWarning($"[city editor] {ex.GetType().Name}: {ex.Message}"); }
    }

    // Ctrl+Shift+S / A / B: the Street Edit tool's street, as a street / an alley / a backstreet. In
    // the city editor a street added with the street tool comes out with everything off (not an alley,
    // not a backstreet, no barrier, surfaces and decorations that don't fit), so this turns one into
    // the kind you meant and redecorates it. The game's own SetAsAlley / SetAsBackstreet only switch
    // the "don't allow" flag on, so the two that mean "off" get set here directly.
    static void SetStreetKind(string kind)
    {
        // Only a Street Edit that is active and enabled counts. If there is none, edit is null and
        // so is street.
        var edit = All<CityEditorStreetEdit>().FirstOrDefault(e => e.isActiveAndEnabled);
        var street = edit?.currentlySelectedStreet;
        if (street == null)
        {
            // kind[0] upper-cased is the key that was pressed: "alley" gives A, "backstreet" gives
            // B, "street" gives S.
            Plugin.L.LogInfo($"[city editor] Ctrl+Shift+{char.ToUpper(kind[0])}: open Street Edit in the city editor and pick a street first.");
            return;
        }
        // Only while editing: leave it alone once a game outside the city editor has started.
        var session = SessionData.Instance;
        // With no session at all, the change still goes ahead.
        if (session != null && session.startedGame && !session.isCityEdit)
            return;

        // Alley is tested first, so a street with both flags on reads as "alley".
        var was = street.isAlley ? "alley" : street.isBackstreet ? "backstreet" : "street";
        switch (kind)
        {
            case "alley":      street.SetAsAlley(); break;
            case "backstreet": street.SetAsBackstreet(); break;
            default:           street.SetAsStreet(); break;   // plain street: both off
        }
        // These are written after the SetAs call, so these two values are what the street keeps,
        // whatever the call left them as.
        street.isAlley = kind == "alley";
        street.isBackstreet = kind == "backstreet";

        // If redecorating fails, it is logged, and the list refresh and the summary line still
        // run.
        try { street.Redecorate(); }
        catch (Exception ex) { Plugin.L.LogWarning($"[city editor] redecorating {street.name} failed: {ex.Message}"); }

        // So the change shows: refill the street list and pick the street again.
        try { edit.RepopulateStreetList(); edit.SetSelectedStreet(street); }
        catch { }

        // This reads the flags back from the street, so the log shows what actually stuck.
        Plugin.L.LogInfo($"[city editor] {street.name}: {was} → {kind} (alley {street.isAlley}, backstreet {street.isBackstreet}).");
    }

    // What's here: the editor's panels and their controllers, wherever.
    static void Report(string when)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"[city editor] report ({when}):");
        try { sb.AppendLine($"  Game.enableCityEditor = {Game.Instance?.enableCityEditor}, devMode = {Game.Instance?.devMode}"); }
        catch (Exception ex) { sb.AppendLine("  Game: " + ex.Message); }
        try { sb.AppendLine($"  SessionData.isCityEdit = {SessionData.Instance?.isCityEdit}"); }
        catch (Exception ex) { sb.AppendLine("  SessionData: " + ex.Message); }
        try { if (CityConstructor.Instance != null) sb.AppendLine($"  CityConstructor.IsUsingCityEditor() = {CityConstructor.Instance.IsUsingCityEditor()}"); }
        catch (Exception ex) { sb.AppendLine("  CityConstructor: " + ex.Message); }
        Parts<PrototypeDebugPanel>(sb);
        Parts<CityEditorController>(sb);
        Parts<CityEditorBuildingEdit>(sb);
        Parts<CityEditorStreetEdit>(sb);
        Parts<CityEditorInputController>(sb);
        Parts<CityEditorStreetsEditListElement>(sb);
        foreach (var bev in All<CityEditorBuildingEdit>())
        {
            try
            {
                // Found by reflection. If the property is not there, the list stays empty and the
                // count reads 0.
                var presets = typeof(CityEditorBuildingEdit).GetProperty("buildingPresets")?.GetValue(bev);
                var list = new System.Collections.Generic.List<string>();
                if (presets != null)
                {
                    // With no Count the loop runs zero times, and with no Item indexer it never
                    // reads.
                    int n = (int)(presets.GetType().GetProperty("Count")?.GetValue(presets) ?? 0);
                    var item = presets.GetType().GetProperty("Item");
                    for (int i = 0; i < n && item != null; i++)
                        list.Add(((item.GetValue(presets, new object[] { i }) as UnityEngine.Object)?.name) ?? "?");
                }
                // A preset is "ours" when its object name is a key of ContentLoader.Buildings.
                // Entries that are not Objects show as "?".
                var ours = list.Where(n => ContentLoader.Buildings.ContainsKey(n)).ToList();
                sb.AppendLine($"  building types in the editor's list: {list.Count} (ours: {(ours.Count == 0 ? "none" : string.Join(", ", ours))})");
            }
            catch (Exception ex) { sb.AppendLine("  building list: " + ex.Message); }
        }
        Plugin.L.LogInfo(sb.ToString().TrimEnd());
    }

    // Ctrl+Shift+E: switch everything on.
    static void Open()
    {
        var sb = new System.Text.StringBuilder("[city editor] Ctrl+Shift+E, opening:\n");
        try
        {
            // Only for editing: not in a game that has started outside the city editor.
            var session = SessionData.Instance;
            // This returns before the log below, so only this message is written.
            if (session != null && session.startedGame && !session.isCityEdit)
            {
                Plugin.L.LogInfo("[city editor] Ctrl+Shift+E: not in a city you're playing in. Open it in the main menu, then generate a new city.");
                return;
            }
            // Panels, wherever they sit: switch on their own object and every parent, up to the root.
            foreach (var panel in All<PrototypeDebugPanel>())
            {
                // This tests activeSelf on the panel and each ancestor, so every switched-off
                // level is turned on. Checking only the panel would leave it hidden under an
                // inactive parent.
                for (var t = panel.transform; t != null; t = t.parent)
                    if (!t.gameObject.activeSelf)
                    {
                        t.gameObject.SetActive(true);
                        sb.AppendLine($"  switched on {Path(t)}");
                    }
                panel.enabled = true;
            }
            // The controllers: switch on their object, then SetCityEditor(true), and note their mode
            // and whether data was generated.
            foreach (var ctl in All<CityEditorController>())
            {
                if (!ctl.gameObject.activeSelf)
                {
                    ctl.gameObject.SetActive(true);
                    sb.AppendLine($"  switched on {Path(ctl.transform)}");
                }
                // This is called on every controller, including ones whose object was already
                // active.
                ctl.SetCityEditor(true);
                sb.AppendLine($"  SetCityEditor(true) on {Path(ctl.transform)}: mode {ctl.currentMode}, data generated {ctl.dataGenerated}");
            }
        }
        catch (Exception ex) { sb.AppendLine($"  failed: {ex}"); }
        Plugin.L.LogInfo(sb.ToString().TrimEnd());
    }

    static void Parts<T>(System.Text.StringBuilder sb) where T : Component
    {
        var all = All<T>();
        // An empty result gives one "not found" line for the type.
        if (all.Length == 0) { sb.AppendLine($"  {typeof(T).Name}: not found"); return; }
        foreach (var c in all)
        {
            // An object outside any loaded scene has no valid scene and is listed as prefab/asset.
            bool inScene = c.gameObject.scene.IsValid();
            sb.AppendLine($"  {typeof(T).Name}: {Path(c.transform)} " +
                          $"({(inScene ? "in scene " + c.gameObject.scene.name : "prefab/asset")}, " +
                          $"{(c.gameObject.activeInHierarchy ? "active" : "inactive")}" +
                          $"{(c is Behaviour b && !b.enabled ? ", disabled" : "")})");
        }
    }

    // Everything of the type, live or not (Resources reaches inactive objects, Find doesn't).
    static T[] All<T>() where T : UnityEngine.Object =>
        Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<T>())
            .Select(o => o is null ? null : o.TryCast<T>())
            .Where(t => t != null).ToArray();

    static string Path(Transform t)
    {
        string p = t.name;
        // The path is built from the root down, e.g. "Canvas/Panel/Button" for Button under Panel
        // under Canvas.
        for (var x = t.parent; x != null; x = x.parent) p = x.name + "/" + p;
        return p;
    }
}
