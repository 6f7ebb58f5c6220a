/*
 * Two static classes place built objects in rooms. ModelCache checks a mod-relative source with
 * Exists and IsContained, then Instantiate calls Load. Load caches a template per mod id and
 * source: either a prefab from an AssetBundle, or one merged mesh with HDRP/Lit materials built
 * from .glb bytes read from disk or from an embedded resource. Instantiate copies that template
 * under the room's contents and positions it through Apply. NativeFurniture lazily indexes the
 * game's furniture presets by name and finds, places and deletes furniture at path nodes; its
 * lookups return nothing off the main thread.
 */
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SodApi.Net;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SodApi;

// Player-built models: .glb files or AssetBundle prefabs instantiated into a room's contents, with
// HDRP/Lit materials and an optional box or mesh collider.
internal static class ModelCache
{
    /// <summary>
    /// One cached load result: Prefab for a bundle source, Mesh and Materials for a .glb, or Error
    /// with the message. A failure is cached too, so a broken source is not read again until Clear.
    /// </summary>
    private sealed class Template
    {
        public Mesh Mesh;
        public Material[] Materials;
        public GameObject Prefab;
        public string Error;
    }

    /// <summary>
    /// Keyed by mod id, a bar, then the source, compared case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, Template> _templates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the resolved disk path. Clear does not touch this map, so a loaded bundle is reused
    /// across clears.
    /// </summary>
    private static readonly Dictionary<string, AssetBundle> _bundles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Destroys the mesh and materials each .glb template owns, then empties the cache so the next
    /// Load rebuilds. Bundle prefabs are left alone.
    /// </summary>
    internal static void Clear()
    {
        foreach (Template t in _templates.Values)
        {
            // Each destroy is wrapped, so one failing object does not stop the rest.
            try { if (t.Mesh != null) Object.Destroy(t.Mesh); } catch { }
            if (t.Materials != null)
                foreach (Material m in t.Materials)
                    try { if (m != null) Object.Destroy(m); } catch { }
        }
        _templates.Clear();
    }

    // Where a src points on disk: relative to the mod folder, or an absolute path as it stands.
    internal static string Resolve(ModContext mod, string path)
    {
        // A null mod or an empty path gives null, which every caller treats as not found.
        if (mod == null || string.IsNullOrEmpty(path)) return null;
        // A null PluginDir becomes "", leaving the relative path as it is. An invalid path makes
        // Path throw, and that also gives null.
        try { return Path.IsPathRooted(path) ? path : Path.Combine(mod.PluginDir ?? "", path); }
        catch { return null; }
    }

    // A relative src must stay inside the mod folder - a player's build cannot reach beyond it. An AssetBundle pair checks its bundle file.
    internal static bool IsContained(ModContext mod, string src)
    {
        // For a bundle source only the bundle file is a path; the prefab name is not checked.
        string whole = ModelSource.IsBundle(src, out string bundlePath, out _) ? bundlePath : src;
        // A rooted path is refused outright, as is a mod with no folder.
        if (mod == null || string.IsNullOrEmpty(whole) || string.IsNullOrEmpty(mod.PluginDir) || Path.IsPathRooted(whole))
            return false;
        try
        {
            // The trailing separator keeps a sibling folder with the same prefix out. With root
            // C:\Mods\A\, "..\AB\x.glb" resolves to C:\Mods\AB\x.glb, which does not start with
            // the root.
            string root = Path.GetFullPath(mod.PluginDir).TrimEnd('\\', '/')
                          + Path.DirectorySeparatorChar;
            // GetFullPath collapses ".." segments before the prefix test, so climbing out through
            // them is caught.
            string full = Path.GetFullPath(Path.Combine(root, whole));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Tries the file on disk first, then the mod assembly's manifest resources. Null means neither
    /// was found, or reading failed.
    /// </summary>
    private static byte[] ReadBytes(ModContext mod, string path)
    {
        string disk = Resolve(mod, path);
        if (disk != null && File.Exists(disk)) return File.ReadAllBytes(disk);
        // Embedded resource fallback: a resource whose name ends with the path, / and \ as . .
        try
        {
            Assembly asm = mod?.Assembly;
            if (asm == null) return null;
            // "models/chair.glb" becomes "models.chair.glb". The first resource whose name ends
            // with it wins, in the order the assembly lists them.
            string want = path.Replace('\\', '.').Replace('/', '.');
            foreach (string name in asm.GetManifestResourceNames())
                if (name.EndsWith(want, StringComparison.OrdinalIgnoreCase))
                {
                    using Stream s = asm.GetManifestResourceStream(name);
                    // A resource that yields no stream is skipped and the search goes on.
                    if (s == null) continue;
                    using MemoryStream ms = new();
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// A check that loads nothing. For a bundle it only tests that the bundle file exists; a
    /// missing prefab name surfaces later, as Load's error.
    /// </summary>
    internal static bool Exists(ModContext mod, string src, out string error)
    {
        error = null;
        if (mod == null) { error = "unknown mod"; return false; }
        bool isBundle = ModelSource.IsBundle(src, out string bundlePath, out _);
        if (isBundle)
        {
            string diskBundle = Resolve(mod, bundlePath);
            if (diskBundle == null || !File.Exists(diskBundle))
            { error = "there is no AssetBundle file '" + bundlePath + "' next to the mod"; return false; }
            return true;
        }
        // Any source that is not a bundle must end in .glb.
        if (string.IsNullOrEmpty(src) || !src.EndsWith(".glb", StringComparison.OrdinalIgnoreCase))
        { error = "a model is a .glb file (or an AssetBundle prefab)"; return false; }
        string p = Resolve(mod, src);
        if (p != null && File.Exists(p)) return true;
        // Reads the whole embedded resource just to learn that it exists.
        if (ReadBytes(mod, src) != null) return true;
        error = "the file was not found (" + p + ")";
        return false;
    }

    /// <summary>
    /// The mod id in the key keeps two mods with the same relative source apart.
    /// </summary>
    private static Template Load(ModContext mod, string src)
    {
        string key = mod?.Id + "|" + src;
        if (_templates.TryGetValue(key, out Template t)) return t;
        t = new();
        try
        {
            if (ModelSource.IsBundle(src, out string bundlePath, out string prefabName))
                t.Prefab = LoadBundlePrefab(mod, bundlePath, prefabName);
            else
            {
                byte[] bytes = ReadBytes(mod, src);
                if (bytes == null) throw new FileNotFoundException("the file was not found");
                BuildGlb(GlbReader.Read(bytes), t);
            }
        }
        catch (Exception inner) { t.Error = Guard.Unwrap(inner).Message; }
        // Stored whether it succeeded or failed, so failures are not retried on every Instantiate.
        _templates[key] = t;
        return t;
    }

    private static GameObject LoadBundlePrefab(ModContext mod, string bundle, string prefab)
    {
        string path = Resolve(mod, bundle);
        if (path == null || !File.Exists(path)) throw new FileNotFoundException("the AssetBundle file was not found");
        // A cached entry that Unity reports as null (unloaded) is loaded again.
        if (!_bundles.TryGetValue(path, out AssetBundle ab) || ab == null)
        {
            ab = AssetBundle.LoadFromFile(path);
            if (ab == null) throw new InvalidDataException("the AssetBundle could not be loaded (it must be built with the game's Unity version)");
            _bundles[path] = ab;
        }
        // The type passes through Il2CppInterop, and the result is cast back with TryCast. Both a
        // missing asset and a non-GameObject asset end as the same error.
        Object raw = ab.LoadAsset(prefab, Il2CppInterop.Runtime.Il2CppType.Of<GameObject>());
        GameObject go = raw != null ? raw.TryCast<GameObject>() : null;
        if (go == null) throw new InvalidDataException("the AssetBundle has no prefab named '" + prefab + "'");
        return go;
    }

    /// <summary>
    /// Records with a nonzero O must pass IsContained; with O zero, an absolute source path is
    /// allowed. Without a room, or with no contents parent, the object goes to the scene root.
    /// </summary>
    internal static GameObject Instantiate(ModContext mod, BuildRecord r, out string error)
    {
        error = null;
        if (mod == null) { error = "its mod is not installed"; return null; }
        if (r.O != 0 && !IsContained(mod, r.Src))
        { error = "a player's model must be a file inside the mod's folder"; return null; }
        Template t = Load(mod, r.Src);
        if (t.Error != null) { error = t.Error; return null; }

        NewRoom room = Lookup.RoomById(r.Room);
        Transform parent = room != null && room.contentsParent != null ? room.contentsParent.transform : null;
        GameObject go;
        if (t.Prefab != null)
        {
            go = parent != null ? Object.Instantiate(t.Prefab, parent) : Object.Instantiate(t.Prefab);
            // When the low seven bits of r.C are zero, a fitted box is added only if the prefab
            // brings no collider of its own.
            if ((r.C & 0x7F) == 0 && go.GetComponentInChildren<Collider>() == null) AddBox(go);
        }
        else
        {
            // A .glb instance shares the template's mesh and materials rather than copying them.
            // Every instance of one source draws from the same objects.
            go = new GameObject("SodApi.Build " + Path.GetFileNameWithoutExtension(r.Src));
            if (parent != null) go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = t.Mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = t.Materials;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            // Only the low seven bits choose the collider. Values other than Box or Mesh add none.
            switch ((BuildCollider)(r.C & 0x7F))
            {
                case BuildCollider.Box:
                    AddBox(go);
                    break;
                case BuildCollider.Mesh:
                    go.AddComponent<MeshCollider>().sharedMesh = t.Mesh;
                    break;
            }
        }
        // Set after creation because Object.Instantiate names a copy with a "(Clone)" suffix.
        go.name = "SodApi.Build " + Path.GetFileNameWithoutExtension(r.Src);
        // Runs after parenting. Position and rotation are world values, while scale stays local to
        // the parent.
        Apply(go, r);
        try
        {
            // A failure here is swallowed; the object is still returned.
            if (room != null) Toolbox.Instance.SetLightLayer(go, room.building, room.IsOutside());
        }
        catch { }
        return go;
    }

    /// <summary>
    /// Also used on its own to move an object already placed. Scale comes from r.S, with
    /// Vector3.one passed to BuildRecord.Vec as the default.
    /// </summary>
    internal static void Apply(GameObject go, BuildRecord r)
    {
        if (go == null) return;
        Transform t = go.transform;
        t.position = BuildRecord.V3(r.P);
        t.rotation = Quaternion.Euler(BuildRecord.V3(r.R));
        t.localScale = BuildRecord.Vec(r.S, Vector3.one);
    }

    // A box collider around every mesh under the object, in the object's local frame, at least 2 cm on each side.
    private static void AddBox(GameObject go)
    {
        Il2CppArrayBase<Renderer> rs = go.GetComponentsInChildren<Renderer>();
        // An object with no renderers gets no collider.
        if (rs == null || rs.Length == 0) return;
        // Maps world space into go's local space, so the box fits go's own rotation and scale.
        Matrix4x4 toLocal = go.transform.worldToLocalMatrix;
        bool any = false;
        Bounds b = default;
        foreach (Renderer r in rs)
        {
            MeshFilter mf = r.GetComponent<MeshFilter>();
            Mesh m = mf != null ? mf.sharedMesh : null;
            // Renderers with no MeshFilter or no mesh add nothing.
            if (m == null) continue;
            Bounds mb = m.bounds;
            // Takes a child's mesh-space point into go's local space.
            Matrix4x4 toChild = toLocal * r.transform.localToWorldMatrix;
            // Each bit of ix picks a sign per axis. ix = 5 (binary 101) gives the corner at +x,
            // -y, +z of the extents.
            for (int ix = 0; ix < 8; ix++)
            {
                Vector3 corner = mb.center + Vector3.Scale(mb.extents,
                    new(((ix & 1) == 0 ? -1f : 1f), ((ix & 2) == 0 ? -1f : 1f), ((ix & 4) == 0 ? -1f : 1f)));
                Vector3 local = toChild.MultiplyPoint3x4(corner);
                // The first corner seeds a zero-size box, so the origin of default(Bounds) is
                // never swept in.
                if (!any) { b = new(local, Vector3.zero); any = true; }
                else b.Encapsulate(local);
            }
        }
        if (!any) return;
        BoxCollider bc = go.AddComponent<BoxCollider>();
        bc.center = b.center;
        // A flat mesh still gets thickness: size (1, 0, 1) becomes (1, 0.02, 1).
        bc.size = Vector3.Max(b.size, new(0.02f, 0.02f, 0.02f));
    }

    private static void BuildGlb(GlbModel g, Template t)
    {
        // Merge the parts into one vertex / index buffer, one submesh per material
        int total = 0;
        // Pos holds three floats per vertex, so 300 floats are 100 vertices.
        foreach (GlbPart p in g.Parts) total += p.Pos.Length / 3;
        var pos = new Vector3[total];
        var nrm = new Vector3[total];
        var uv = new Vector2[total];
        var col = new Color[total];
        // Normals are kept only if every part has them, because hasNrm starts true and is ANDed.
        // UVs and colours are kept if any part has them; parts lacking them get zero UVs and
        // white.
        bool hasNrm = true, hasUv = false, hasCol = false;
        // Sorted, so submesh order follows material index, with -1 first.
        var groups = new SortedDictionary<int, List<int>>();
        int at = 0;
        foreach (GlbPart part in g.Parts)
        {
            int n = part.Pos.Length / 3;
            for (int i = 0; i < n; i++)
            {
                pos[at + i] = new(part.Pos[i * 3], part.Pos[i * 3 + 1], part.Pos[i * 3 + 2]);
                if (part.Nrm != null) nrm[at + i] = new(part.Nrm[i * 3], part.Nrm[i * 3 + 1], part.Nrm[i * 3 + 2]);
                if (part.Uv != null) uv[at + i] = new(part.Uv[i * 2], part.Uv[i * 2 + 1]);
                col[at + i] = part.Col != null
                    ? new Color(part.Col[i * 4], part.Col[i * 4 + 1], part.Col[i * 4 + 2], part.Col[i * 4 + 3])
                    : Color.white;
            }
            hasNrm &= part.Nrm != null;
            hasUv |= part.Uv != null;
            hasCol |= part.Col != null;
            // A missing or out-of-range material index becomes -1, which later takes a default
            // GlbMaterial.
            int key = part.Material >= 0 && part.Material < g.Materials.Count ? part.Material : -1;
            if (!groups.TryGetValue(key, out List<int> idx)) groups[key] = idx = new();
            // Indices shift by the vertices already merged. With a first part of 100 vertices, the
            // second part's index 0 becomes 100.
            foreach (int i in part.Idx) idx.Add(i + at);
            at += n;
        }
        Mesh mesh = new()
        {
            name = "SodApi.Build.glb",
            indexFormat = total > 65000
                ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16
        };
        mesh.vertices = pos;
        if (hasNrm) mesh.normals = nrm;
        if (hasUv) mesh.uv = uv;
        if (hasCol) mesh.colors = col;
        mesh.subMeshCount = groups.Count;
        var texCache = new Dictionary<int, Texture2D>();
        Material[] mats = new Material[groups.Count];
        int sub = 0;
        bool needTangents = false;
        foreach (KeyValuePair<int, List<int>> kv in groups)
        {
            mesh.SetTriangles(kv.Value.ToArray(), sub, true);
            GlbMaterial gm = kv.Key >= 0 ? g.Materials[kv.Key] : new GlbMaterial();
            // needTangents turns true once any material has a normal map.
            mats[sub] = MakeMaterial(g, gm, texCache, ref needTangents);
            sub++;
        }
        // Runs after the triangles are set, which the calculation needs.
        if (!hasNrm) mesh.RecalculateNormals();
        // Tangents need UVs, so without them none are computed, even when a normal map exists.
        if (needTangents && hasUv) mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        // false keeps the mesh readable on the CPU, which a MeshCollider built from it needs.
        mesh.UploadMeshData(false);
        t.Mesh = mesh;
        t.Materials = mats;
    }

    private static Shader _lit;

    /// <summary>
    /// If HDRP/Lit is not found by name, takes the shader of the first furniture prefab material it
    /// finds. A null result is not cached, so the search runs again on the next call.
    /// </summary>
    private static Shader Lit()
    {
        if (_lit != null) return _lit;
        _lit = Shader.Find("HDRP/Lit");
        if (_lit == null)
            try
            {
                Il2CppSystem.Collections.Generic.List<FurniturePreset>.Enumerator en =
                    Toolbox.Instance.allFurniture.GetEnumerator();
                while (en.MoveNext())
                {
                    FurniturePreset pr = en.Current;
                    MeshRenderer mr = pr != null && pr.prefab != null ? pr.prefab.GetComponentInChildren<MeshRenderer>() : null;
                    Material m = mr != null ? mr.sharedMaterial : null;
                    if (m != null && m.shader != null) { _lit = m.shader; break; }
                }
            }
            catch { }
        return _lit;
    }

    /// <summary>
    /// One texture per image and colour space, cached for a single model build. A failed decode is
    /// cached as null, so it is not tried again.
    /// </summary>
    private static Texture2D Tex(GlbModel g, int image, bool linear, Dictionary<int, Texture2D> cache)
    {
        if (image < 0 || image >= g.Images.Count || g.Images[image] == null) return null;
        // Image 3 in sRGB is key 6 and linear is key 7, so one image used as both colour and data
        // gives two textures.
        int key = image * 2 + (linear ? 1 : 0);
        if (cache.TryGetValue(key, out Texture2D t)) return t;
        // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image.
        t = new(2, 2, TextureFormat.RGBA32, true, linear);
        if (!ImageConversion.LoadImage(t, g.Images[image], false))
        {
            Object.Destroy(t);
            t = null;
        }
        else
        {
            t.wrapMode = TextureWrapMode.Repeat;
            t.anisoLevel = 4;
            // Builds mipmaps and keeps the pixels readable, which MaskMap's GetPixels32 relies on.
            t.Apply(true, false);
        }
        cache[key] = t;
        return t;
    }

    // glTF metallic-roughness material -> HDRP/Lit.
    private static Material MakeMaterial(GlbModel g, GlbMaterial gm, Dictionary<int, Texture2D> cache, ref bool needTangents)
    {
        // Sets both the HDRP names and _Color/_MainTex, so a fallback shader from Lit still picks
        // up colour and texture.
        Material m = new(Lit()) { name = "SodApi.Build " + gm.Name };
        // BaseColor is read as four floats, RGBA.
        float[] c = gm.BaseColor;
        m.SetColor("_BaseColor", new Color(c[0], c[1], c[2], c[3]));
        m.SetColor("_Color", new Color(c[0], c[1], c[2], c[3]));
        Texture2D tex = Tex(g, gm.BaseTex, false, cache);
        if (tex != null)
        {
            m.SetTexture("_BaseColorMap", tex);
            m.SetTexture("_MainTex", tex);
        }
        // Normal data is loaded linear, not sRGB.
        Texture2D normal = Tex(g, gm.NormalTex, true, cache);
        if (normal != null)
        {
            m.SetTexture("_NormalMap", normal);
            m.SetFloat("_NormalScale", gm.NormalScale);
            m.EnableKeyword("_NORMALMAP");
            m.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
            needTangents = true;
        }
        Texture2D mask = MaskMap(g, gm, cache);
        if (mask != null)
        {
            m.SetTexture("_MaskMap", mask);
            m.EnableKeyword("_MASKMAP");
            // Full 0 to 1 remaps, so the mask channels are used exactly as written.
            m.SetFloat("_MetallicRemapMin", 0f); m.SetFloat("_MetallicRemapMax", 1f);
            m.SetFloat("_SmoothnessRemapMin", 0f); m.SetFloat("_SmoothnessRemapMax", 1f);
            m.SetFloat("_AORemapMin", 0f); m.SetFloat("_AORemapMax", 1f);
        }
        else
        {
            // With no mask, scalar factors are used: roughness 0.3 gives smoothness 0.7.
            m.SetFloat("_Metallic", Mathf.Clamp01(gm.Metallic));
            m.SetFloat("_Smoothness", Mathf.Clamp01(1f - gm.Roughness));
        }
        float[] e = gm.Emissive;
        Texture2D emit = Tex(g, gm.EmissiveTex, false, cache);
        if (e[0] + e[1] + e[2] > 0f || emit != null)
        {
            // An emissive texture with a black factor uses white, so the texture still shows. With
            // boost 6, a factor of (1, 0.5, 0) becomes (6, 3, 0) in HDR, while the LDR colour
            // stays unscaled.
            Color ec = (emit != null && e[0] + e[1] + e[2] <= 0f) ? Color.white : new(e[0], e[1], e[2]);
            const float boost = 6f;
            m.SetColor("_EmissiveColor", ec * boost);
            m.SetColor("_EmissiveColorLDR", ec);
            if (emit != null) { m.SetTexture("_EmissiveColorMap", emit); m.EnableKeyword("_EMISSIVE_COLOR_MAP"); }
        }
        if (gm.Alpha == "MASK" || gm.Alpha == "BLEND")
        {
            m.SetFloat("_AlphaCutoffEnable", 1f);
            // MASK uses the glTF cutoff. BLEND is drawn as a cutout at 0.1 rather than as
            // transparency.
            m.SetFloat("_AlphaCutoff", gm.Alpha == "MASK" ? gm.Cutoff : 0.1f);
            m.EnableKeyword("_ALPHATEST_ON");
        }
        if (gm.DoubleSided)
        {
            m.SetFloat("_DoubleSidedEnable", 1f);
            m.SetFloat("_CullMode", 0f); // Off
            m.SetFloat("_CullModeForward", 0f);
            m.EnableKeyword("_DOUBLESIDED_ON");
        }
        return m;
    }

    // HDRP Mask Map (R metallic, G AO, B detail mask, A smoothness) from the glTF metallic-roughness and occlusion maps.
    private static Texture2D MaskMap(GlbModel g, GlbMaterial gm, Dictionary<int, Texture2D> cache)
    {
        // With neither a metallic-roughness nor an occlusion texture, the scalar factors in
        // MakeMaterial apply instead.
        if (gm.MrTex < 0 && gm.OcclusionTex < 0) return null;
        Texture2D mr = Tex(g, gm.MrTex, true, cache);
        // glTF often packs occlusion into the same image; sharing the texture avoids decoding it
        // twice.
        Texture2D ao = gm.OcclusionTex == gm.MrTex ? mr : Tex(g, gm.OcclusionTex, true, cache);
        // The mask takes the size of the metallic-roughness texture, or of the occlusion texture
        // when that is missing.
        Texture2D geom = mr ?? ao;
        if (geom == null) return null;
        int w = geom.width, h = geom.height;
        Il2CppStructArray<Color32> mp = mr != null ? mr.GetPixels32() : null;
        // An occlusion map of a different size is ignored, and occlusion stays at 255.
        Il2CppStructArray<Color32> ap = ao != null && ao.width == w && ao.height == h ? ao.GetPixels32() : null;
        Color32[] pix = new Color32[w * h];
        float k = Mathf.Clamp01(gm.Metallic);
        float rg = Mathf.Clamp01(gm.Roughness);
        for (int i = 0; i < pix.Length; i++)
        {
            // glTF keeps metallic in blue and roughness in green, scaled by the factors. B = 128
            // with Metallic 1 gives R = 128; G = 51 with Roughness 1 gives rough 0.2, so A = 204.
            float metal = mp != null ? mp[i].b / 255f * k : k;
            float rough = mp != null ? mp[i].g / 255f * rg : rg;
            // Occlusion is read from the red channel.
            byte occ = ap != null ? ap[i].r : (byte)255;
            pix[i] = new((byte)(metal * 255f), occ, 0, (byte)((1f - rough) * 255f));
        }
        // Created linear, since the mask holds data, not colour.
        Texture2D t = new(w, h, TextureFormat.RGBA32, true, true);
        t.SetPixels32(pix);
        t.wrapMode = TextureWrapMode.Repeat;
        t.Apply(true, false);
        return t;
    }
}

// Native furniture: presets by name and the pieces placed in rooms.
internal static class NativeFurniture
{
    /// <summary>
    /// Null until indexed. When two presets share a name, the first one is kept.
    /// </summary>
    private static Dictionary<string, FurniturePreset> _byName;
    private static List<string> _names;

    /// <summary>
    /// Drops the index so the next lookup rebuilds it from Toolbox.
    /// </summary>
    internal static void Reset() { _byName = null; _names = null; }

    private static void Index()
    {
        if (_byName != null) return;
        Il2CppSystem.Collections.Generic.List<FurniturePreset> all = Toolbox.Instance != null ? Toolbox.Instance.allFurniture : null;
        if (all == null) return; // not loaded yet - retry on a later call instead of caching an empty index
        var byName = new Dictionary<string, FurniturePreset>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        Il2CppSystem.Collections.Generic.List<FurniturePreset>.Enumerator en = all.GetEnumerator();
        while (en.MoveNext())
        {
            FurniturePreset p = en.Current;
            if (p == null) continue;
            string n = p.name;
            if (string.IsNullOrEmpty(n) || byName.ContainsKey(n)) continue;
            byName[n] = p;
            names.Add(n);
        }
        names.Sort(StringComparer.OrdinalIgnoreCase);
        _byName = byName;
        _names = names;
    }

    internal static FurniturePreset Preset(string name)
    {
        // Off the main thread this returns null, the same as not found.
        if (string.IsNullOrEmpty(name) || !MainThreadQueue.IsMain) return null;
        Index();
        return _byName != null && _byName.TryGetValue(name, out FurniturePreset p) ? p : null;
    }

    /// <summary>
    /// Names come sorted case-insensitively. Before the furniture list exists, or off the main
    /// thread, the list is empty.
    /// </summary>
    internal static IReadOnlyList<string> PresetNames() { if (!MainThreadQueue.IsMain) return Array.Empty<string>(); Index(); return (IReadOnlyList<string>)_names ?? Array.Empty<string>(); }

    /// <summary>
    /// Copies the room's furniture into a managed list and leaves out null entries.
    /// </summary>
    internal static IReadOnlyList<FurnitureLocation> InRoom(NewRoom room)
    {
        var list = new List<FurnitureLocation>();
        if (room == null || !MainThreadQueue.IsMain) return list;
        Il2CppSystem.Collections.Generic.List<FurnitureLocation> fs = room.individualFurniture;
        if (fs == null) return list;
        for (int i = 0; i < fs.Count; i++)
        {
            FurnitureLocation f = fs[i];
            if (f != null) list.Add(f);
        }
        return list;
    }

    internal static FurnitureLocation Find(int roomId, int furnId, string preset)
    {
        if (furnId <= 0) return null;
        // With no room id, the room is taken from the furniture id: 120034 / 10000 gives room 12.
        NewRoom room = Lookup.RoomById(roomId > 0 ? roomId : furnId / 10000);
        if (room == null) return null;
        Il2CppSystem.Collections.Generic.List<FurnitureLocation> fs = room.individualFurniture;
        if (fs == null) return null;
        for (int i = 0; i < fs.Count; i++)
        {
            FurnitureLocation f = fs[i];
            if (f == null || f.id != furnId) continue;
            // A null preset skips the name check.
            if (preset != null && (f.furniture == null
                                   || !string.Equals(f.furniture.name, preset, StringComparison.OrdinalIgnoreCase)))
                continue; // id belongs to a different preset - refuse rather than hit the wrong object
            return f;
        }
        return null;
    }

    internal static NewNode Node(Vector3Int c)
    {
        Il2CppSystem.Collections.Generic.Dictionary<Vector3, NewNode> map = PathFinder.Instance != null ? PathFinder.Instance.nodeMap : null;
        // The node map is keyed by a Vector3 built from the integer cell coordinates.
        return map != null && map.TryGetValue(new(c.x, c.y, c.z), out NewNode n) ? n : null;
    }

    internal static int Angle(float yaw)
    {
        // Rounds to a quarter turn and wraps. Yaw 134 gives 90, yaw 400 gives 0, and yaw -100
        // gives -90, which the next line turns into 270.
        int a = (Mathf.RoundToInt(yaw / 90f) * 90) % 360;
        return a >= 0 ? a : a + 360;
    }

    // Preset materials and grub follow the first variation.
    private static Toolbox.MaterialKey MaterialKey(FurniturePreset preset, NewRoom room)
    {
        // Any failure, or a preset with no variations, gives a default key.
        try
        {
            Il2CppSystem.Collections.Generic.List<MaterialGroupPreset.MaterialVariation> vars = preset.variations;
            MaterialsController mc = MaterialsController.Instance;
            if (vars != null && vars.Count > 0 && mc != null)
                return mc.GenerateMaterialKey(vars[0], room.colourScheme, room,
                    preset.inheritGrubFromDecor, null);
        }
        catch { }
        return new();
    }

    /// <summary>
    /// Places a furniture preset at a world point: anchored on the node there (the one node it
    /// occupies), turned to the nearest quarter turn, in that node's room with the room's
    /// material key, then spawned. Unless forced, a spot that is not walkable or already holds
    /// furniture is refused. Null, with the reason, when nothing was placed.
    /// </summary>
    internal static FurnitureLocation Place(FurniturePreset preset, Vector3 pos, float yaw, bool force, out string why)
    {
        why = "";
        NewNode node = WorldOps.NodeAt(pos);
        NewRoom room = node != null ? node.room : null;
        if (room == null) { why = "there is no room at that position"; return null; }
        // force skips only the walkable and occupied checks; a spot with no room is refused either
        // way.
        if (!force && (!WorldOps.Usable(node) || (node.individualFurniture != null && node.individualFurniture.Count > 0)))
        { why = "the spot is not free"; return null; }
        var classes = new Il2CppSystem.Collections.Generic.List<FurnitureClass>();
        // The constructor takes Il2Cpp lists, so the preset's classes are copied into one.
        foreach (FurnitureClass c in preset.classes) classes.Add(c);
        var nodes = new Il2CppSystem.Collections.Generic.List<NewNode>();
        // The single node is both the anchor and the only covered node.
        nodes.Add(node);
        var loc = new FurnitureLocation(classes, Angle(yaw), node, nodes, false, Vector2.zero, 0, Vector3.one, true, Vector3.zero);
        loc.furniture = preset;
        loc.matKey = MaterialKey(preset, room);
        // The room may hand back its own location for the piece; the one built here stands otherwise.
        FurnitureLocation added = room.AddFurnitureCustom(loc) ?? loc;
        // Spawns only if the returned location has no object yet.
        if (added.spawnedObject == null) added.SpawnObject(true);
        room.decorEdit = true;
        return added;
    }

    internal static void Delete(FurnitureLocation f)
    {
        if (f == null) return;
        // The room is read before the delete call.
        NewRoom room = f.anchorNode?.room;
        f.Delete(true, FurnitureClusterLocation.RemoveInteractablesOption.ConsiderStability);
        if (room != null) room.decorEdit = true;
    }

    /// <summary>
    /// Gives the zero vector for a null location or one without an anchor node; otherwise the
    /// anchor node's position plus the offset.
    /// </summary>
    internal static Vector3 PositionOf(FurnitureLocation f)
        => f == null || f.anchorNode == null ? Vector3.zero
            : f.anchorNode.position + f.offset;
}
