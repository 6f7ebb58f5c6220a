/*
 * Each frame after SessionData.Update, and only while the CityEditorEnable setting is on, this
 * turns Game.enableCityEditor on once, logs a one-time report of the city editor's objects about
 * 120 frames later, and on Ctrl+Shift+R or Ctrl+Shift+E writes that report again or activates the
 * editor panels and controllers. The static fields carry state from one frame to the next. Report
 * and Open find objects through All, which also returns inactive objects. Parts and Path format
 * what they find into a single log message.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CustomBuildings;

[HarmonyPatch(typeof(SessionData), nameof(SessionData.Update))]
static class CityEditorProbe
{
    /// <summary>
    /// Each flag makes its step happen only once per process: the editor switch-on and the start
    /// report.
    /// </summary>
    static bool _switched, _reported;
    /// <summary>
    /// This counts only frames where the setting is on. Once _reported is true, the &amp;&amp;
    /// short-circuits and the count stops, so the report fires on the 121st such frame.
    /// </summary>
    static int _frames;

    static void Postfix()
    {
        try
        {
            // A null setting returns early just like a false one, so nothing runs and the frame
            // count does not advance until it is bound and true.
            if (Plugin.CityEditorEnable is null || !Plugin.CityEditorEnable.Value)
                return;

            // While Game.Instance is null, _switched stays false, so the switch is tried again on
            // the next frame.
            if (!_switched && Game.Instance != null)
            {
                var was = Game.Instance.enableCityEditor;
                Game.Instance.enableCityEditor = true;
                _switched = true;
                Plugin.L.LogInfo($"[city editor] Game.enableCityEditor was {was}, now on.");
            }

            // A moment in, say what the editor objects look like.
            if (!_reported && ++_frames > 120)
            {
                _reported = true;
                Report("start");
            }

            var ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            var shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (!ctrl || !shift)
                return;

            // GetKeyDown is true only on the frame the key goes down, so holding the keys does not
            // repeat the action. R and E can both fire in the same frame.
            if (Input.GetKeyDown(KeyCode.R)) Report("Ctrl+Shift+R");
            if (Input.GetKeyDown(KeyCode.E)) Open();
        }
        catch (Exception ex) { Plugin.L.LogWarning($"[city editor] {ex.GetType().Name}: {ex.Message}"); }
    }

    // What's here: the editor's panels and their controllers, wherever.
    static void Report(string when)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"[city editor] report ({when}):");
        // Each line has its own try, so one failing lookup is logged in place and the rest of the
        // report still gets written. When an instance is null, ?. leaves that value blank.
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
                // The property is looked up by name through reflection. If it is missing, presets
                // stays null and the count is reported as 0.
                var presets = typeof(CityEditorBuildingEdit).GetProperty("buildingPresets")?.GetValue(bev);
                var list = new System.Collections.Generic.List<string>();
                if (presets != null)
                {
                    // A missing Count counts as 0. Item is the indexer, and each entry that is not
                    // a UnityEngine.Object is listed as "?".
                    int n = (int)(presets.GetType().GetProperty("Count")?.GetValue(presets) ?? 0);
                    var item = presets.GetType().GetProperty("Item");
                    for (int i = 0; i < n && item != null; i++)
                        list.Add(((item.GetValue(presets, new object[] { i }) as UnityEngine.Object)?.name) ?? "?");
                }
                // A preset counts as ours when its name is a key in ContentLoader.Buildings.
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
            // This refuses to run when a game was started outside the city editor. With no
            // session, it goes ahead.
            if (session != null && session.startedGame && !session.isCityEdit)
            {
                Plugin.L.LogInfo("[city editor] Ctrl+Shift+E: not in a city you're playing in. Open it in the main menu, then generate a new city.");
                return;
            }
            // Panels, wherever they sit: switch on their own object and every parent, up to the root.
            foreach (var panel in All<PrototypeDebugPanel>())
            {
                // An object is active in the hierarchy only if every parent is active, so the walk
                // from the panel up to the root switches on each inactive level.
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
                // This is called on every controller, including ones that were already active.
                ctl.SetCityEditor(true);
                sb.AppendLine($"  SetCityEditor(true) on {Path(ctl.transform)}: mode {ctl.currentMode}, data generated {ctl.dataGenerated}");
            }
        }
        catch (Exception ex) { sb.AppendLine($"  failed: {ex}"); }
        Plugin.L.LogInfo(sb.ToString().TrimEnd());
    }

    /// <summary>
    /// This writes one line per object of T, or "not found" if there are none. Prefabs and assets
    /// have no valid scene, so they are labelled "prefab/asset".
    /// </summary>
    static void Parts<T>(System.Text.StringBuilder sb) where T : Component
    {
        var all = All<T>();
        if (all.Length == 0) { sb.AppendLine($"  {typeof(T).Name}: not found"); return; }
        foreach (var c in all)
        {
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

    /// <summary>
    /// This prepends each parent's name, so a panel under Editor under Canvas gives
    /// "Canvas/Editor/Panel".
    /// </summary>
    static string Path(Transform t)
    {
        string p = t.name;
        for (var x = t.parent; x != null; x = x.parent) p = x.name + "/" + p;
        return p;
    }
}
