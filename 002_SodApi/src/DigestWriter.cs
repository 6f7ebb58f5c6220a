using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace SodApi;

/// <summary>
/// A running FNV-64 digest built from plain arithmetic: one xor and one multiply per byte.
/// Integers are hashed as little-endian two's complement bytes. Each string is closed by a
/// zero pair, and null is hashed as an FF FE pair. A float is scaled by 10^decimals and
/// rounded to the nearest tick (halves to even). Non-finite floats are hashed as long.MinValue,
/// and values too large to scale are hashed as their raw bits. Items are counted and hashed in
/// the order they are added, so add collections in a defined order (for example with AddSorted).
/// </summary>
public sealed class DigestWriter
{
    /// <summary>
    /// A new writer starts at the offset basis. Hash never folds in Items, and Item() adds no
    /// bytes.
    /// </summary>
    internal ulong Value = 14695981039346656037ul; // FNV-64 offset
    private const ulong Offset = 14695981039346656037ul, Prime = 1099511628211ul;

    /// <summary>How many items have been added (and hashed).</summary>
    public int Items { get; private set; }

    /// <summary>Free text to go with the digest in a report; null by default.</summary>
    public string Note { get; set; }

    /// <summary>Lower-case 16-digit hex of the digest so far (no item count folded in).</summary>
    public string Hash => Value.ToString("x16", CultureInfo.InvariantCulture);

    private static readonly double[] Pow10 = { 1, 10, 100, 1000, 10000, 100000, 1000000 };

    /// <summary>
    /// One FNV-1a step: xor first, then multiply. The ulong product wraps modulo 2^64 under
    /// unchecked arithmetic.
    /// </summary>
    private void B(byte b) => Value = (Value ^ b) * Prime;

    /// <summary>Any 32-bit int, as-is.</summary>
    public DigestWriter Add(int v)
    {
        uint u = (uint)v;
        // The low byte goes first, so 1 hashes as 01 00 00 00 and -1 as FF FF FF FF.
        B((byte)u); B((byte)(u >> 8)); B((byte)(u >> 16)); B((byte)(u >> 24));
        return this;
    }

    /// <summary>Any 64-bit long, as-is.</summary>
    public DigestWriter Add(long v)
    {
        ulong u = (ulong)v;
        for (int i = 0; i < 8; i++) B((byte)(u >> (8 * i)));
        return this;
    }

    /// <summary>0 or 1.</summary>
    public DigestWriter Add(bool v) { B((byte)(v ? 1 : 0)); return this; }

    /// <summary>UTF-16 units little-endian, then a zero pair; a null string is FF FE.</summary>
    public DigestWriter Add(string v)
    {
        if (v == null) { B(0xFF); B(0xFE); return this; }
        // 'A' hashes as 41 00. The closing 00 00 keeps "ab"+"c" apart from "a"+"bc", and the FF FE
        // for null keeps it apart from "".
        foreach (char c in v) { B((byte)c); B((byte)(c >> 8)); }
        B(0); B(0);
        return this;
    }

    /// <summary>Scaled to a fixed-decimal tick (10^decimals ticks per unit), then as an int64.</summary>
    public DigestWriter Add(double v, int decimals = 2)
    {
        // NaN, +Infinity and -Infinity all hash to the same value.
        if (double.IsNaN(v) || double.IsInfinity(v)) return Add(long.MinValue);
        // Decimals are clamped to 0..6. With 1 decimal, 1.25 scales to 12.5 and rounds to even,
        // giving 12.
        double scaled = v * Pow10[Math.Max(0, Math.Min(6, decimals))];
        // A bound of 2^62 keeps the cast to long in range. Beyond it, the unscaled bits of v are
        // hashed.
        if (scaled > 4.611686018427388e18 || scaled < -4.611686018427388e18) return Add(BitConverter.DoubleToInt64Bits(v));
        return Add((long)Math.Round(scaled));
    }

    /// <summary>float through the double path, same ticks.</summary>
    public DigestWriter Add(float v, int decimals = 2) => Add((double)v, decimals);

    /// <summary>x, y, z each as a scaled float (2 decimals by default).</summary>
    public DigestWriter Add(Vector3 v, int decimals = 2) { float x = v.x, y = v.y, z = v.z; Add(x, decimals); Add(y, decimals); return Add(z, decimals); }

    /// <summary>Add an item without hashing an id or key of its own.</summary>
    public DigestWriter Item() { Items++; return this; }
    /// <summary>Add an item and hash its id.</summary>
    public DigestWriter Item(int id) { Items++; return Add(id); }
    /// <summary>Add an item and hash its key.</summary>
    public DigestWriter Item(string key) { Items++; return Add(key); }

    /// <summary>Hash collection ids in ascending order (collections whose order is not guaranteed).</summary>
    public DigestWriter AddSorted(IEnumerable<int> ids)
    {
        // Null hashes the same as an empty collection: nothing at all.
        if (ids == null) return this;
        // The list is sorted as a copy, so the caller's collection stays unchanged. Duplicates are
        // kept, and each one counts as an item.
        var l = ids.ToList(); l.Sort();
        foreach (var id in l) Item(id);
        return this;
    }

    /// <summary>Hash collection keys in ordinal order (ids you read out of collections in no defined order).</summary>
    public DigestWriter AddSorted(IEnumerable<string> keys)
    {
        if (keys == null) return this;
        // Ordinal order does not depend on culture. Null keys sort first and hash as FF FE.
        var l = keys.ToList(); l.Sort(StringComparer.Ordinal);
        foreach (var k in l) Item(k);
        return this;
    }
}
