/*
 * Holds one build's data as public fields, with vectors kept as three-float arrays. A copies a
 * vector into an array, and V3 and Vec convert back with a fallback for bad arrays. Copy makes an
 * independent duplicate, and Valid checks kinds, lengths and coordinate ranges.
 */
using System;
using UnityEngine;

namespace SodApi;

internal sealed class BuildRecord
{
    public byte K; // BuildKind
    public string Src = "";
    public string Mod = "";
    public int Room;
    public float[] P, R, S; // position, euler angles, scale
    public string T = "";
    public string L = "";
    public byte C;  // BuildCollider
    public int N;
    public int V;
    public ushort O;

    internal static float[] A(Vector3 v) => new[] { v.x, v.y, v.z };
    internal static Vector3 V3(float[] a) => Vec(a, Vector3.zero);
    /// <summary>
    /// A null array or one of the wrong length returns the fallback; for example, {1, 2} gives the
    /// fallback.
    /// </summary>
    internal static Vector3 Vec(float[] a, Vector3 fallback) =>
        (a == null || a.Length != 3) ? fallback : new Vector3(a[0], a[1], a[2]);
    /// <summary>
    /// Arrays are cloned so that editing the copy's vectors leaves the original unchanged. Strings
    /// are shared because they are immutable.
    /// </summary>
    internal BuildRecord Copy() => new()
    {
        K = K, Src = Src, Mod = Mod, T = T, L = L, Room = Room, C = C, N = N, V = V, O = O,
        P = P != null ? (float[])P.Clone() : null,
        R = R != null ? (float[])R.Clone() : null,
        S = S != null ? (float[])S.Clone() : null
    };
    internal bool Valid()
    {
        static bool Ok(float[] a)
        {
            if (a == null) return true;
            if (a.Length != 3) return false;
            // A null array passes, while each present component must be finite and at most 100000
            // in magnitude.
            foreach (var f in a) if (float.IsNaN(f) || float.IsInfinity(f) || Math.Abs(f) > 100000) return false;
            return true;
        }
        // K must be 1 to 4, Mod must be non-empty, and Src must be at most 260 characters. A null
        // T or L counts as length 0.
        if (K < 1 || K > 4 || string.IsNullOrEmpty(Mod) || Src == null || Src.Length > 260) return false;
        if ((T?.Length ?? 0) > 128 || (L?.Length ?? 0) > 260) return false;
        return Ok(P) && Ok(R) && Ok(S);
    }
}
