using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace NewLife;

/// <summary>
/// The mod's own 3-D models: pets and their homes, pet furniture, props and markers. A model is a
/// plain Wavefront .obj file (its named parts as "o" or "g" groups, sizes in metres, standing on
/// y = 0) with an optional .png of the same name for its colours: shipped inside the plugin as
/// resources named "*.pets.models.&lt;name&gt;.obj", or as loose files in pets/models next to it
/// (loose files win). A model with no file is built as a plain grey box of the asked size.
/// </summary>
internal static class PetModels
{
    /// <summary>One loaded model: its parts, its overall box and its material.</summary>
    internal sealed class Model
    {
        public string Name = "";
        public readonly List<Part> Parts = new();
        public Bounds Bounds;
        public Vector3 Size => Bounds.size;
        public Material Material;
        public Part Find(string part) => Parts.FirstOrDefault(p => string.Equals(p.Name, part, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A named part of a model, in model units.</summary>
    internal sealed class Part
    {
        public string Name = "";
        public Mesh Mesh;
        public Bounds Bounds;
    }

    /// <summary>Loaded models by name; a name with no file is cached as null and not read again.</summary>
    private static readonly Dictionary<string, Model> _models = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Sprite> _icons = new(StringComparer.OrdinalIgnoreCase);
    private static Model _box;
    private static int _built, _boxes;
    private static string _error = "";

    /// <summary>One line for the diagnostics dump.</summary>
    internal static string Info =>
        $"  models: {_models.Count(kv => kv.Value != null)} loaded, {_models.Count(kv => kv.Value == null)} missing ({string.Join(", ", _models.Where(kv => kv.Value == null).Select(kv => kv.Key))}), {_built} built, {_boxes} as boxes{(_error.Length > 0 ? " – " + _error : "")}\n";

    /// <summary>The model loaded from its file, or null when there is none.</summary>
    internal static Model Get(string model)
    {
        if (string.IsNullOrEmpty(model)) return null;
        if (_models.TryGetValue(model, out var m)) return m;
        try
        {
            var obj = Bytes(model + ".obj");
            if (obj != null) m = Parse(model, System.Text.Encoding.UTF8.GetString(obj));
            if (m != null)
            {
                var png = Bytes(model + ".png");
                m.Material = MakeMaterial(model, png != null ? PngTexture(png, model) : null);
            }
        }
        catch (Exception e) { _error = model + ": " + e.Message; m = null; }
        _models[model] = m;
        return m;
    }

    /// <summary>The scale that makes the model's largest side <paramref name="size"/> metres long.</summary>
    internal static float ScaleFor(string model, float size)
    {
        var s = (Get(model) ?? Box()).Size;
        return size / Mathf.Max(0.001f, Mathf.Max(s.x, Mathf.Max(s.y, s.z)));
    }

    /// <summary>
    /// Builds the model under <paramref name="parent"/> (or at the scene root), its largest side
    /// <paramref name="size"/> metres, one child per part. A placeable piece gets a box collider,
    /// so the game can place it and the player can click it. Null if building fails.
    /// </summary>
    internal static GameObject Build(string model, float size, Transform parent, string name, bool placeable = false)
    {
        var m = Get(model);
        if (m == null) { m = Box(); _boxes++; }
        try
        {
            var root = new GameObject(name ?? model);
            if (parent != null) { root.transform.SetParent(parent, false); root.layer = LayerOf(parent); }
            root.transform.localScale = Vector3.one * ScaleFor(model, size);
            foreach (var p in m.Parts)
            {
                var go = new GameObject(p.Name);
                go.transform.SetParent(root.transform, false);
                go.layer = root.layer;
                go.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = m.Material;
            }
            if (placeable)
            {
                var box = root.AddComponent<BoxCollider>();
                box.center = m.Bounds.center;
                box.size = m.Size;
            }
            _built++;
            return root;
        }
        catch (Exception e) { _error = model + ": " + e.Message; return null; }
    }

    /// <summary>The model's picture (its .png) as a sprite, for shop and decor icons; null without one.</summary>
    internal static Sprite Icon(string model)
    {
        if (string.IsNullOrEmpty(model)) return null;
        if (_icons.TryGetValue(model, out var s)) return s;
        try
        {
            var png = Bytes(model + ".png");
            if (png != null)
            {
                var t = PngTexture(png, model);
                s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
                s.name = model;
            }
        }
        catch (Exception e) { _error = model + " icon: " + e.Message; s = null; }
        _icons[model] = s;
        return s;
    }

    /// <summary>The layer new objects take under a parent: the parent's own.</summary>
    internal static int LayerOf(Transform parent) => parent != null ? parent.gameObject.layer : 0;

    /// <summary>
    /// Lights an object like the surface under a point: its renderers take that surface's layer
    /// and light layers. False when nothing with a renderer lies within 3 m below.
    /// </summary>
    internal static bool MatchUnder(GameObject g, Vector3 at)
    {
        if (g == null) return false;
        try
        {
            if (!Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out var hit, 3f, -1, QueryTriggerInteraction.Ignore)) return false;
            var like = hit.collider.GetComponentInParent<Renderer>() ?? hit.collider.GetComponentInChildren<Renderer>();
            if (like == null) return false;
            LightAs(g, like);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Lights an object like the first renderer of the place it stands in.</summary>
    internal static void MatchPlace(GameObject g, Transform place)
    {
        try
        {
            var like = place != null ? place.GetComponentInChildren<Renderer>() : null;
            if (g != null && like != null) LightAs(g, like);
        }
        catch { }
    }

    /// <summary>A texture read from png bytes.</summary>
    internal static Texture2D PngTexture(byte[] data, string name)
    {
        var t = new Texture2D(2, 2) { name = "NewLife " + name };
        ImageConversion.LoadImage(t, data);
        return t;
    }

    private static void LightAs(GameObject g, Renderer like)
    {
        foreach (var r in g.GetComponentsInChildren<Renderer>(true))
        {
            r.gameObject.layer = like.gameObject.layer;
            r.renderingLayerMask = like.renderingLayerMask;
        }
    }

    /// <summary>A loose file in pets/models next to the plugin, else the shipped resource; null if neither.</summary>
    private static byte[] Bytes(string file)
    {
        var asm = typeof(PetModels).Assembly;
        var loose = Path.Combine(Path.GetDirectoryName(asm.Location) ?? ".", "pets", "models", file);
        if (File.Exists(loose)) return File.ReadAllBytes(loose);
        var res = asm.GetManifestResourceNames().FirstOrDefault(r => r.EndsWith(".pets.models." + file, StringComparison.OrdinalIgnoreCase));
        if (res == null) return null;
        using var s = asm.GetManifestResourceStream(res);
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Reads v, vt, f, o and g lines; faces are fanned into triangles and each group becomes a part.
    /// Faces before the first group go to a part named after the model.
    /// </summary>
    private static Model Parse(string name, string text)
    {
        var m = new Model { Name = name };
        var v = new List<Vector3>();
        var vt = new List<Vector2>();
        string part = name;
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        void Close()
        {
            if (tris.Count == 0) return;
            var mesh = new Mesh { name = name + "/" + part };
            mesh.vertices = verts.ToArray();
            if (uvs.Count == verts.Count) mesh.uv = uvs.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            m.Parts.Add(new Part { Name = part, Mesh = mesh, Bounds = mesh.bounds });
            verts.Clear(); uvs.Clear(); tris.Clear();
        }
        float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        foreach (var raw in text.Split('\n'))
        {
            var w = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            switch (w[0])
            {
                case "v": v.Add(new Vector3(F(w[1]), F(w[2]), F(w[3]))); break;
                case "vt": vt.Add(new Vector2(F(w[1]), F(w[2]))); break;
                case "o":
                case "g": Close(); part = w.Length > 1 ? w[1] : name; break;
                case "f":
                    int first = verts.Count;
                    for (int i = 1; i < w.Length; i++)
                    {
                        // An index is 1-based, or negative counting back from the last one read.
                        var ix = w[i].Split('/');
                        int vi = int.Parse(ix[0], CultureInfo.InvariantCulture);
                        verts.Add(v[vi < 0 ? v.Count + vi : vi - 1]);
                        if (ix.Length > 1 && ix[1].Length > 0)
                        {
                            int ti = int.Parse(ix[1], CultureInfo.InvariantCulture);
                            uvs.Add(vt[ti < 0 ? vt.Count + ti : ti - 1]);
                        }
                        if (i >= 3) { tris.Add(first); tris.Add(first + i - 2); tris.Add(first + i - 1); }
                    }
                    break;
            }
        }
        Close();
        if (m.Parts.Count == 0) return null;
        m.Bounds = m.Parts[0].Bounds;
        foreach (var p in m.Parts) m.Bounds.Encapsulate(p.Bounds);
        return m;
    }

    /// <summary>The stand-in for a model without a file: a grey unit box standing on y = 0.</summary>
    private static Model Box()
    {
        if (_box != null) return _box;
        var mesh = new Mesh { name = "NewLife box" };
        var c = new Vector3[8];
        for (int i = 0; i < 8; i++) c[i] = new Vector3((i & 1) - 0.5f, (i >> 1) & 1, ((i >> 2) & 1) - 0.5f);
        mesh.vertices = c;
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        _box = new Model { Name = "box", Bounds = mesh.bounds, Material = MakeMaterial("box", null) };
        _box.Parts.Add(new Part { Name = "box", Mesh = mesh, Bounds = mesh.bounds });
        return _box;
    }

    /// <summary>A lit material with the texture as its colour map; plain grey without one.</summary>
    private static Material MakeMaterial(string name, Texture2D tex)
    {
        var sh = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
        var mat = new Material(sh) { name = "NewLife " + name };
        if (tex != null) { mat.SetTexture("_BaseColorMap", tex); mat.SetTexture("_MainTex", tex); }
        else foreach (var prop in new[] { "_BaseColor", "_Color" }) mat.SetColor(prop, new Color(0.6f, 0.6f, 0.6f));
        return mat;
    }
}
