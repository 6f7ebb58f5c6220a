using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using CustomBuildings.Shared;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace CustomBuildings;

// Props of your own: each one is a copy of an existing FurniturePreset with its own model, added next to (or instead of) the
// furniture it is based on in the game's furniture lists.
internal static class PropModels
{
    private static readonly List<(PropDef Def, string Dir)> Defs = new();
    private static readonly Dictionary<string, FurniturePreset> Made = new(StringComparer.Ordinal);
    private static GameObject _holder;   // the inactive parent our prefab copies live under

    internal static void ReadFiles()
    {
        // Clearing first makes a second read replace the list instead of adding to it.
        Defs.Clear();
        Defs.AddRange(PropStore.Load(PropStore.Root(Plugin.ModDir), e => Plugin.L.LogError($"[props] {e}")));
        if (Defs.Count > 0)
            Plugin.L.LogInfo($"[props] read {Defs.Count} prop(s) of your own: {string.Join(", ", Defs.Select(d => $"{d.Def.Id} ({d.Def.BasedOn}{(d.Def.Enabled ? "" : ", off")})"))}");
    }

    /// <summary>
    /// Matches a prop id exactly and with case, even when the prop is turned off.
    /// </summary>
    internal static bool IsOurs(string name) => name != null && Defs.Any(d => d.Def.Id == name);

    internal static void Register(string from)
    {
        if (Defs.Count == 0) return;
        var tb = Toolbox.Instance;
        if (tb?.allFurniture == null || tb.allFurniture.Count == 0 || tb.furnitureRoomTypeRef == null) return;   // too early
        try
        {
            // The holder is inactive so that the prefab copies under it stay inactive too, and it
            // survives scene loads so the copies outlive the scene they were made in.
            if (_holder == null) { _holder = new GameObject("CustomBuildings_Props"); _holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_holder); _holder.hideFlags = HideFlags.HideAndDontSave; }
            var made = 0;
            foreach (var (def, dir) in Defs)
            {
                if (!def.Enabled) continue;
                FurniturePreset basis = null;
                // The basis is the first furniture whose name matches exactly.
                foreach (var f in tb.allFurniture) if (f != null && f.name == def.BasedOn) { basis = f; break; }
                if (basis == null) { Plugin.L.LogWarning($"[props] {def.Id}: no furniture '{def.BasedOn}' in the game"); continue; }

                // A preset is rebuilt only when it was never made or its Il2Cpp object is gone, so
                // calling Register again reuses the copies already made instead of making new
                // ones.
                if (!Made.TryGetValue(def.Id, out var mine) || mine == null || mine.WasCollected)
                {
                    mine = Build(def, dir, basis);
                    if (mine == null) continue;
                    Made[def.Id] = mine;
                    made++;
                }
                AddToLists(tb, basis, mine, def);

                // put the copy in the game's preset cache if it isn't there yet
                try
                {
                    // Only a preset that the cache lacks or holds as null is processed; a failure
                    // here is swallowed so the other props still get their cache entry.
                    if (!tb.LoadDataFromResources<FurniturePreset>(mine.name, out var cached) || cached == null) tb.ProcessLoadedScriptableObject(mine);
                }
                catch { }
            }
            if (made > 0) Plugin.L.LogInfo($"[props] ({from}) made {made} prop(s) of your own.");
        }
        catch (Exception e) { Plugin.L.LogError($"[props] ({from}) failed: {e}"); }
    }

    private static FurniturePreset Build(PropDef def, string dir, FurniturePreset basis)
    {
        var m = def.Model ?? new EdgeModelInfo();
        var blenderDir = Path.Combine(dir, EdgeModelInfo.Folder);
        var obj = Path.Combine(blenderDir, m.Obj ?? "model.obj");
        if (!File.Exists(obj)) { Plugin.L.LogWarning($"[props] {def.Id}: its model {obj} is missing"); return null; }
        if (basis.prefab == null) { Plugin.L.LogWarning($"[props] {def.Id}: {basis.name} has no model to copy"); return null; }

        var parts = EdgeModel.ReadObj(obj, m);
        if (parts.Count == 0) { Plugin.L.LogWarning($"[props] {def.Id}: its model has no faces"); return null; }
        var materials = EdgeModel.ReadMtl(Path.Combine(blenderDir, m.Mtl ?? "model.mtl"));

        // Its own prefab: a copy of the basis prefab with its renderers and solid colliders off, and our model as a child whose
        // scale cancels the prefab's, so the model measures in game units
        var prefab = UnityEngine.Object.Instantiate(basis.prefab, _holder.transform, false);
        prefab.name = "CB_" + def.Id;
        // The first renderer with a material supplies the material, layer and renderer settings
        // that our parts copy.
        var srcRenderer = prefab.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r != null && r.sharedMaterial != null);
        var srcMaterial = srcRenderer?.sharedMaterial;
        var layer = srcRenderer != null ? srcRenderer.gameObject.layer : prefab.layer;
        foreach (var c in prefab.GetComponentsInChildren<LODGroup>(true)) c.enabled = false;                // a copied LODGroup would show its high detail model too
        foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        // Trigger colliders stay on; only solid ones are turned off, because our parts bring their
        // own.
        foreach (var c in prefab.GetComponentsInChildren<Collider>(true)) if (!c.isTrigger) c.enabled = false;
        var s = prefab.transform.localScale;
        // A zero scale axis would make 1/s infinite below; such a prefab is treated as unscaled.
        if (Mathf.Abs(s.x) < 1e-6f || Mathf.Abs(s.y) < 1e-6f || Mathf.Abs(s.z) < 1e-6f) s = Vector3.one;
        var cancel = new GameObject("CB_Model"); cancel.transform.SetParent(prefab.transform, false);
        // E.g. a prefab scaled (2, 2, 0.5) gets a child scaled (0.5, 0.5, 2), so a model 1 unit
        // tall stays 1 unit tall in the game.
        cancel.transform.localScale = new Vector3(1f / s.x, 1f / s.y, 1f / s.z); cancel.layer = layer;
        var materialForName = new Dictionary<string, Material>();
        var anySolid = parts.Any(q => q.CollisionOnly);
        Mesh firstMesh = null; var triangles = 0;
        foreach (var part in parts)
        {
            var go = new GameObject(part.CollisionOnly ? "Collision" : part.Material);
            go.transform.SetParent(cancel.transform, false); go.layer = layer;
            var mesh = EdgeModel.BuildMesh(part, "CB_" + def.Id + "_" + part.Material);
            triangles += part.Tris.Count / 3;
            if (!part.CollisionOnly)
            {
                // Collision-only meshes never go into the mesh reference, only visible ones.
                firstMesh ??= mesh;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var rend = go.AddComponent<MeshRenderer>();
                // Parts with the same material name share one material; a null result leaves the
                // renderer's default.
                if (!materialForName.TryGetValue(part.Material, out var mat))
                    materialForName[part.Material] = mat = EdgeModel.MakeMaterial(srcMaterial, materials, part.Material, blenderDir, def.Id);
                if (mat != null) rend.sharedMaterial = mat;
                if (srcRenderer != null) ExteriorLoader.CopyRendererSettings(srcRenderer, rend);
            }
            if (part.CollisionOnly || !anySolid)    // with collision-only parts only they collide, otherwise every part does; a part that fails to bake just doesn't collide
                try { go.AddComponent<MeshCollider>().sharedMesh = mesh; }
                catch (Exception e) { Plugin.Verbose($"[props] {def.Id}: collider: {e.Message}"); }
        }

        // The preset itself: a copy of the basis preset with our prefab, name and presetName
        var mine = UnityEngine.Object.Instantiate(basis);
        mine.name = def.Id;
        mine.presetName = def.Id;
        mine.prefab = prefab;
        // The copy isn't referenced by any scene, so this flag keeps an unload of unused assets
        // from dropping it.
        mine.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // the first visible mesh goes into the game's mesh-to-furniture reference
        try { if (firstMesh != null && Toolbox.Instance.furnitureMeshReference != null && !Toolbox.Instance.furnitureMeshReference.ContainsKey(firstMesh)) Toolbox.Instance.furnitureMeshReference.Add(firstMesh, mine); } catch { }
        Plugin.L.LogInfo($"[props] {def.Id}: made from {basis.name} ({parts.Count} part(s), {triangles} triangles), ×{Math.Max(1, def.Copies)}{(def.Only ? ", instead of it" : "")}.");
        return mine;
    }

    // Where it may appear: in the furniture master list; in each style's list that holds its basis, next to it or instead of it;
    // and in each room type's set that holds its basis.
    private static void AddToLists(Toolbox tb, FurniturePreset basis, FurniturePreset mine, PropDef def)
    {
        if (!tb.allFurniture.Contains(mine)) tb.allFurniture.Add(mine);
        // Copies of zero or below still count as one entry.
        var n = Math.Max(1, def.Copies);
        if (tb.furnitureDesignStyleRef != null)
            foreach (var kv in tb.furnitureDesignStyleRef)
            {
                var list = kv.Value;
                // Skipping lists that already hold our copy keeps repeated Register calls from
                // adding it again.
                if (list == null || !list.Contains(basis) || list.Contains(mine)) continue;
                for (var i = 0; i < n; i++) list.Add(mine);     // once per copy
                // Every entry of the basis goes, not just the first.
                if (def.Only) while (list.Contains(basis)) list.Remove(basis);
            }
        if (tb.furnitureRoomTypeRef != null)                    // by room type
            foreach (var kv in tb.furnitureRoomTypeRef)
            {
                var hs = kv.Value;
                if (hs == null || !hs.Contains(basis) || hs.Contains(mine)) continue;
                hs.Add(mine);                                    // a HashSet: a copy wouldn't be in it more than once
                if (def.Only) hs.Remove(basis);
            }
    }
}

// A save can name a room type that the game's preset cache doesn't carry, e.g. one added by a mod. Before the load, a missing
// type is looked up among the loaded objects and put in the cache through Toolbox.ProcessLoadedScriptableObject; when it can't be
// found, a warning is logged once.
internal static class SaveLookupGuard
{
    private static readonly HashSet<string> Reported = new(StringComparer.Ordinal), Missing = new(StringComparer.Ordinal);

    // the save's preset name and whether the game's cache has it: nothing to do for a cached one, a warning for an unknown one,
    // and registration for a loaded one that isn't cached
    internal static void Check<T>(object saveData, string what, Func<Toolbox, string, bool> inCache) where T : ScriptableObject
    {
        try
        {
            if (saveData == null) return;
            // A save object without a string "preset" property gives null here and is handled like
            // an empty name.
            var name = saveData.GetType().GetProperty("preset")?.GetValue(saveData) as string;
            var tb = Toolbox.Instance;
            if (tb == null) return;
            if (string.IsNullOrEmpty(name))
            {
                // Only a room with no type name is reported, and only once per kind.
                if (typeof(T) == typeof(RoomConfiguration) && Reported.Add(what + ":<empty>")) Plugin.L.LogWarning($"[load] the save has a {what} with no type name; loading this city will probably fail.");
                return;
            }
            // A name that was found missing once is never looked up again, so each later room with
            // it skips the search over all loaded objects.
            if (Missing.Contains(what + ":" + name) || inCache(tb, name)) return;
            // look through all loaded objects of the type for one with the save's name
            T found = default;
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<T>()))
            {
                var x = o == null ? null : o.TryCast<T>();
                if (x != null && x.name == name) { found = x; break; }
            }
            if (found != null)
            {
                tb.ProcessLoadedScriptableObject(found);
                var ok = inCache(tb, name);
                if (!ok) Missing.Add(what + ":" + name);   // don't retry every city
                if (Reported.Add(what + ":" + name)) Plugin.L.LogInfo($"[load] {what} '{name}' (added by a mod) wasn't in the game's preset cache; put it in{(ok ? "" : " – but the game still can't find it")}.");
            }
            else if (Missing.Add(what + ":" + name)) Plugin.L.LogWarning($"[load] the save has a {what} '{name}' that the game can't find (made by another mod that isn't installed, or that doesn't register it with the game). Loading this city will probably fail; that mod has to put it in Toolbox's preset cache (Toolbox.ProcessLoadedScriptableObject).");
        }
        catch (Exception e) { Plugin.Verbose($"[load] {what} check: {e.GetType().Name}: {e.Message}"); }
    }

    // whether the game's preset cache has the room type; on an exception the check passes and the game's own handling stands
    internal static bool HasRoom(Toolbox tb, string name)
    {
        try { return tb.LoadDataFromResources<RoomConfiguration>(name, out var p) && p != null; }
        catch { return true; }
    }
}

// Checks the room type named by the save's room data before the game loads the room.
[HarmonyLib.HarmonyPatch(typeof(NewRoom), "Load")]
internal static class RoomLoadGuard
{
    private static void Prefix(object[] __args)
    {
        // The first argument is taken as the room's save data.
        if (__args != null && __args.Length > 0) SaveLookupGuard.Check<RoomConfiguration>(__args[0], "room type", SaveLookupGuard.HasRoom);
    }
}
