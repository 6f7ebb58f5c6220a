using HarmonyLib;
using UnityEngine;

namespace CustomBuildings;

/// <summary>
/// Keeps a balcony border showing while you stand in the building.
///
/// After one of our buildings has set up its model, a child named "Ledges" found under
/// buildingModelBase or buildingModelsActual is moved out of the model and under the building
/// itself. Whenever the game changes which model is displayed, that part and its colliders are
/// switched back on, so it stays visible from inside too. Buildings without such a part behave
/// exactly as before.
/// </summary>
[HarmonyPatch]
internal static class LedgeKeeper
{
    internal const string Part = "Ledges";

    /// <summary>The part moved out of each building's model, by the building's instance id.</summary>
    private static readonly Dictionary<int, GameObject> Moved = new();

    [HarmonyPostfix]
    [HarmonyPatch(typeof(NewBuilding), nameof(NewBuilding.SetupModel))]
    private static void AfterModel(NewBuilding __instance) => Take(__instance);

    /// <summary>Keep the moved part showing whichever model is displayed.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(NewBuilding), nameof(NewBuilding.SetDisplayBuildingModel))]
    private static void AfterDisplay(NewBuilding __instance) => Show(__instance);

    /// <summary>The inside/outside switch goes through this after a model exists.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(NewBuilding), nameof(NewBuilding.SelectivelyHideModels))]
    private static void AfterHide(NewBuilding __instance) => Show(__instance);

    private static bool Ours(NewBuilding b) => b != null && b.preset != null && ContentLoader.IsOurBuilding(b.preset.presetName);

    private static void Take(NewBuilding b)
    {
        try
        {
            if (!Ours(b)) return;

            int id = b.GetInstanceID();
            // On a second setup the old part sits under the building, not the model, so it is
            // destroyed to avoid two copies.
            if (Moved.TryGetValue(id, out var old) && old != null && !old.WasCollected) UnityEngine.Object.Destroy(old);
            Moved.Remove(id);

            Transform? found = null;
            void Look(GameObject? go)
            {
                // The first match wins, searching buildingModelBase before buildingModelsActual.
                if (found != null || go == null) return;
                foreach (var t in go.GetComponentsInChildren<Transform>(true))
                    if (t != null && t.name == Part) { found = t; return; }
            }
            Look(b.buildingModelBase);
            if (b.buildingModelsActual != null) foreach (var go in b.buildingModelsActual) Look(go);
            if (found == null) return;

            found.SetParent(b.transform, true); // world position kept
            found.gameObject.SetActive(true);
            Moved[id] = found.gameObject;
            Show(b);
            Plugin.Verbose($"{b.preset.presetName}: balconies in the border kept showing while you're inside");
        }
        catch (Exception e) { Plugin.Verbose($"ledges: {e.Message}"); }
    }

    private static void Show(NewBuilding b)
    {
        try
        {
            // Entries are never removed; a part destroyed since it was moved is caught by
            // WasCollected.
            if (!Ours(b) || !Moved.TryGetValue(b.GetInstanceID(), out var go) || go == null || go.WasCollected) return;
            // The kept part is ours now, not the building's model: show it and its colliders
            // whichever half is being displayed.
            if (!go.activeSelf) go.SetActive(true);
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) if (r != null) r.enabled = true;
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) if (c != null) c.enabled = true;
        }
        catch (Exception e) { Plugin.Verbose($"ledges: {e.Message}"); }
    }
}
