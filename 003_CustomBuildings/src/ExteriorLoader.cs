using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace CustomBuildings;

/// <summary>
/// The looks of the mod's exteriors, after the [Exterior] settings: their textures shrunk to
/// ExteriorTextureMaxSize, their "_Exterior" materials made matt (ExteriorShine) with their glow
/// scaled (ExteriorGlow), glass from the game's own buildings, and the game's window lights
/// worked out only with ExteriorWindowLights on.
/// </summary>
[HarmonyPatch]
internal static class ExteriorLoader
{
    private static Material? _glass;
    private static float _glassLooked = -100f;
    /// <summary>Each material's own glow, kept the first time it is made matt, so the setting scales it and not the last result.</summary>
    private static readonly Dictionary<IntPtr, Color> Glow = new();

    /// <summary>
    /// The game's window glass: the material of a renderer named "Glass" in one of the game's own
    /// buildings in the scene. Looked for at most every 10 seconds until found; null till then.
    /// </summary>
    internal static Material? GlassMaterial()
    {
        if (_glass != null && !_glass.WasCollected) return _glass;
        if (Time.realtimeSinceStartup - _glassLooked < 10f) return null;
        _glassLooked = Time.realtimeSinceStartup;
        foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<NewBuilding>()))
        {
            var b = o?.TryCast<NewBuilding>();
            if (b?.preset == null || ContentLoader.IsOurBuilding(b.preset.presetName)) continue;
            foreach (var r in b.GetComponentsInChildren<MeshRenderer>(true))
                if (r != null && r.gameObject.name == "Glass" && r.sharedMaterial != null) return _glass = r.sharedMaterial;
        }
        return null;
    }

    /// <summary>Smoothness from ExteriorShine (0 = matt), no metal, and the material's own glow times ExteriorGlow.</summary>
    internal static void MakeMatt(Material m)
    {
        if (m == null) return;
        float shine = Mathf.Clamp01(Plugin.ExteriorShine?.Value ?? 0f);
        float glow = Mathf.Max(0f, Plugin.ExteriorGlow?.Value ?? 0f);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", shine);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
        foreach (var prop in new[] { "_EmissiveColor", "_EmissionColor" })
        {
            if (!m.HasProperty(prop)) continue;
            if (!Glow.TryGetValue(m.Pointer, out var own)) Glow[m.Pointer] = own = m.GetColor(prop);
            m.SetColor(prop, own * glow);
            break;
        }
    }

    /// <summary>How <paramref name="to"/> casts and takes shadows and light, as <paramref name="from"/> does.</summary>
    internal static void CopyRendererSettings(Renderer from, Renderer to)
    {
        to.shadowCastingMode = from.shadowCastingMode;
        to.receiveShadows = from.receiveShadows;
        to.lightProbeUsage = from.lightProbeUsage;
        to.reflectionProbeUsage = from.reflectionProbeUsage;
        to.renderingLayerMask = from.renderingLayerMask;
    }

    /// <summary>
    /// A texture of the mod's own from a .png or .jpg file, halved until it is at most
    /// ExteriorTextureMaxSize wide (0 = never); null when the file is missing or unreadable.
    /// </summary>
    internal static Texture2D? LoadTexture(string path, string id)
    {
        if (!File.Exists(path)) { Plugin.L.LogWarning($"[{id}] texture {path} is missing"); return null; }
        var tex = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(path) };
        if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path))) { Plugin.L.LogWarning($"[{id}] {path} isn't a picture the game can read"); return null; }
        int max = Plugin.ExteriorTextureMaxSize?.Value ?? 0;
        if (max > 0 && (tex.width > max || tex.height > max))
        {
            var small = ModelExporter.Readable(tex, max);
            small.name = tex.name;
            UnityEngine.Object.Destroy(tex);
            tex = small;
        }
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return tex;
    }

    /// <summary>With ExteriorWindowLights off the game doesn't work out the windows of our buildings (they then don't light up).</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(NewBuilding), nameof(NewBuilding.SetupEmissionTexture))]
    private static bool WindowLights(NewBuilding __instance) =>
        Plugin.ExteriorWindowLights == null || Plugin.ExteriorWindowLights.Value
        || __instance?.preset == null || !ContentLoader.IsOurBuilding(__instance.preset.presetName);
}

/// <summary>
/// The exterior materials made matt, so a change of ExteriorShine or ExteriorGlow is applied to
/// them again at once.
/// </summary>
internal static class MattKeeper
{
    private static readonly Dictionary<IntPtr, Material> Kept = new();
    private static bool _hooked;

    internal static void Track(Material m)
    {
        if (m == null) return;
        Kept[m.Pointer] = m;
        if (_hooked) return;
        _hooked = true;
        if (Plugin.ExteriorShine != null) Plugin.ExteriorShine.SettingChanged += (_, _) => Again();
        if (Plugin.ExteriorGlow != null) Plugin.ExteriorGlow.SettingChanged += (_, _) => Again();
    }

    private static void Again()
    {
        foreach (var kv in Kept.ToList())
            if (kv.Value == null || kv.Value.WasCollected) Kept.Remove(kv.Key);
            else ExteriorLoader.MakeMatt(kv.Value);
    }
}
