using System.Collections.Generic;
using UnityEngine;

namespace SodApi;

/// <summary>Model data for a glTF writer: parts, materials and images.</summary>
internal sealed class GlbModel
{
    internal int Vertices;
    internal readonly List<GlbPart> Parts = new();
    internal readonly List<GlbMaterial> Materials = new();
    internal readonly List<byte[]> Images = new();
}

/// <summary>
/// Flattened arrays: Pos, Nrm and Col hold 3, 3 and 4 floats per vertex, Uv holds 2. Idx indexes
/// vertices.
/// </summary>
internal sealed class GlbPart
{
    internal float[] Pos, Nrm, Uv;   // flat xyz / xyz / uv
    internal float[] Col;            // flat rgba per vertex
    internal int[] Idx;
    /// <summary>
    /// Index into GlbModel.Materials.
    /// </summary>
    internal int Material = -1;      // -1 = no material
}

internal sealed class GlbMaterial
{
    internal string Name = "";
    internal bool DoubleSided;
    internal float[] BaseColor = { 1, 1, 1, 1 };
    /// <summary>
    /// Indices into GlbModel.Images, with -1 meaning none.
    /// </summary>
    internal int BaseTex = -1, NormalTex = -1, MrTex = -1, EmissiveTex = -1, OcclusionTex = -1;
    internal float Metallic = 1, Roughness = 1, NormalScale = 1;
    internal float[] Emissive = new float[3];
    internal string Alpha = "OPAQUE";   // OPAQUE | MASK | BLEND
    /// <summary>
    /// Under glTF, only used when Alpha is MASK.
    /// </summary>
    internal float Cutoff = 0.5f;
}
