using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CustomBuildings.Shared;
using UnityEngine;

namespace CustomBuildings;

/// <summary>
/// The models of the mod's own pieces (edge pieces, props, street pieces): reads a model.obj and its
/// model.mtl as the exports write them (X mirrored, faces wound for that mirror) back into the game's
/// frame, and builds meshes and materials from them.
/// </summary>
internal static class EdgeModel
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The faces of one material, or of the collision-only objects.</summary>
    internal sealed class Part
    {
        public string Material = "";
        /// <summary>From an object, group or material whose name starts with "collision": it collides but isn't drawn.</summary>
        public bool CollisionOnly;
        public readonly List<Vector3> V = new(), N = new();
        public readonly List<Vector2> Uv = new();
        public readonly List<int> Tris = new();
    }

    /// <summary>One material of the .mtl file: its colour and its colour texture (relative to the model's folder).</summary>
    internal sealed class Mtl
    {
        public Color Kd = Color.white;
        public string? MapKd;
    }

    /// <summary>
    /// The parts of an OBJ file, one per material (collision faces apart). Polygons are cut into
    /// fans of triangles, negative indices count back from the end, and each part has its own
    /// vertices (one per distinct v/vt/vn corner). With <see cref="EdgeModelInfo.SwapYZ"/> Y and Z
    /// swap; positions are multiplied by <see cref="EdgeModelInfo.Scale"/>.
    /// </summary>
    internal static List<Part> ReadObj(string path, EdgeModelInfo info)
    {
        var pos = new List<Vector3>();
        var nrm = new List<Vector3>();
        var uvs = new List<Vector2>();
        var parts = new Dictionary<(string, bool), Part>();
        var corners = new Dictionary<(Part, int, int, int), int>();
        string material = "default";
        bool collision = false;
        float scale = info?.Scale is > 0f ? info.Scale : 1f;
        bool swap = info?.SwapYZ == true;

        // The exports mirror X; a swap of Y and Z mirrors once more, and two mirrors keep the winding.
        Vector3 Frame(float x, float y, float z) => swap ? new Vector3(-x, z, y) : new Vector3(-x, y, z);

        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var t = line.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            switch (t[0])
            {
                case "v": pos.Add(Frame(Num(t, 1), Num(t, 2), Num(t, 3)) * scale); break;
                case "vn": nrm.Add(Frame(Num(t, 1), Num(t, 2), Num(t, 3))); break;
                case "vt": uvs.Add(new Vector2(Num(t, 1), Num(t, 2))); break;
                case "usemtl": material = line.Substring(6).Trim(); break;
                case "o":
                case "g": collision = line.Substring(1).Trim().StartsWith("collision", StringComparison.OrdinalIgnoreCase); break;
                case "f":
                    bool solidOnly = collision || material.StartsWith("collision", StringComparison.OrdinalIgnoreCase);
                    if (!parts.TryGetValue((material, solidOnly), out var part))
                        parts[(material, solidOnly)] = part = new Part { Material = material, CollisionOnly = solidOnly };
                    var face = new List<int>();
                    for (int i = 1; i < t.Length; i++)
                    {
                        var ix = t[i].Split('/');
                        int v = Index(ix, 0, pos.Count), vt = Index(ix, 1, uvs.Count), vn = Index(ix, 2, nrm.Count);
                        if (v < 0 || v >= pos.Count) throw new InvalidDataException($"{Path.GetFileName(path)}: face '{line}' names a vertex that isn't there");
                        if (!corners.TryGetValue((part, v, vt, vn), out int at))
                        {
                            corners[(part, v, vt, vn)] = at = part.V.Count;
                            part.V.Add(pos[v]);
                            part.Uv.Add(vt >= 0 && vt < uvs.Count ? uvs[vt] : Vector2.zero);
                            part.N.Add(vn >= 0 && vn < nrm.Count ? nrm[vn] : Vector3.zero);
                        }
                        face.Add(at);
                    }
                    // A fan from the first corner; without a swap the mirror of X turns the winding, so b and c trade places.
                    for (int i = 1; i + 1 < face.Count; i++)
                        part.Tris.AddRange(swap ? new[] { face[0], face[i], face[i + 1] } : new[] { face[0], face[i + 1], face[i] });
                    break;
            }
        }
        // Normals only when every corner had one; otherwise the mesh works them out.
        foreach (var p in parts.Values) if (p.N.Any(n => n == Vector3.zero)) p.N.Clear();
        return parts.Values.Where(p => p.Tris.Count > 0).ToList();
    }

    /// <summary>A 0-based index from an OBJ index (1-based, or negative from the end); -1 when absent.</summary>
    private static int Index(string[] ix, int slot, int count)
    {
        if (slot >= ix.Length || ix[slot].Length == 0) return -1;
        int i = int.Parse(ix[slot], Inv);
        return i < 0 ? count + i : i - 1;
    }

    private static float Num(string[] t, int i) => i < t.Length ? float.Parse(t[i], NumberStyles.Float, Inv) : 0f;

    /// <summary>The materials of an .mtl file by name; none when the file is missing.</summary>
    internal static Dictionary<string, Mtl> ReadMtl(string path)
    {
        var result = new Dictionary<string, Mtl>(StringComparer.Ordinal);
        if (!File.Exists(path)) return result;
        Mtl? cur = null;
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            var t = line.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length < 2 || line[0] == '#') continue;
            if (t[0] == "newmtl") result[line.Substring(6).Trim()] = cur = new Mtl();
            else if (cur == null) continue;
            else if (t[0] == "Kd") cur.Kd = new Color(Num(t, 1), Num(t, 2), Num(t, 3), 1f);
            else if (t[0] == "map_Kd") cur.MapKd = t[t.Length - 1];
        }
        return result;
    }

    /// <summary>A mesh of the part; its normals are worked out when the file had none.</summary>
    internal static Mesh BuildMesh(Part p, string name)
    {
        var mesh = new Mesh { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
        if (p.V.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.vertices = p.V.ToArray();
        if (p.Uv.Count == p.V.Count) mesh.uv = p.Uv.ToArray();
        mesh.triangles = p.Tris.ToArray();
        if (p.N.Count == p.V.Count) mesh.normals = p.N.ToArray();
        else mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// A child of <paramref name="parent"/> on the layer of the game's renderer <paramref name="src"/>
    /// (else <paramref name="layer"/>) with the mesh: drawn with <paramref name="mat"/> and the game's
    /// renderer settings when visible, colliding when solid.
    /// </summary>
    internal static GameObject AddPart(Transform parent, string name, Mesh mesh, bool visible, bool solid, Renderer? src, Material? mat, int layer)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.layer = src != null ? src.gameObject.layer : layer;
        if (visible)
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            if (mat != null) r.sharedMaterial = mat;
            if (src != null) ExteriorLoader.CopyRendererSettings(src, r);
        }
        if (solid) go.AddComponent<MeshCollider>().sharedMesh = mesh;
        return go;
    }

    /// <summary>
    /// A copy of the game's material <paramref name="src"/> (its shader and settings) with the colour
    /// and texture of the .mtl material <paramref name="name"/>; null without a game material.
    /// </summary>
    internal static Material? MakeMaterial(Material? src, Dictionary<string, Mtl> mats, string name, string dir, string id)
    {
        if (src == null) return null;
        var m = new Material(src) { name = $"{id}_{name}", hideFlags = HideFlags.DontUnloadUnusedAsset };
        mats.TryGetValue(name, out var mtl);
        foreach (var prop in new[] { "_BaseColor", "_Color" })
            if (m.HasProperty(prop)) m.SetColor(prop, mtl?.Kd ?? Color.white);
        var tex = mtl?.MapKd != null ? ExteriorLoader.LoadTexture(Path.Combine(dir, mtl.MapKd), id) : null;
        if (tex != null)
            foreach (var prop in new[] { "_BaseColorMap", "_MainTex", "_BaseMap" })
                if (m.HasProperty(prop)) m.SetTexture(prop, tex);
        return m;
    }
}
