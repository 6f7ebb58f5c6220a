using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace SodApi;

/// <summary>Casts, identity checks and collection conversions for Il2Cpp objects.</summary>
public static class Il2CppExtensions
{
    /// <summary>The object as T, or its component of type T on the same game object; null if it is neither.</summary>
    public static T As<T>(this Il2CppObjectBase obj) where T : Il2CppObjectBase
    {
        // A null receiver returns null before any interop call is made.
        if (obj == null) return null;
        try
        {
            // TryCast gives null when the native object is not a T, so a failed cast falls through
            // to the component lookup instead of throwing.
            var cast = obj.TryCast<T>();
            if (cast != null) return cast;
            // Only when T is itself a Component type is a sibling component searched for; any
            // other T cannot live on a game object.
            if (obj is Component component && typeof(Component).IsAssignableFrom(typeof(T)))
            {
                // GetComponent takes an Il2Cpp type, hence Il2CppType.Of rather than typeof.
                var found = component.gameObject.GetComponent(Il2CppType.Of<T>());
                return found is null ? null : found.TryCast<T>();
            }
        }
        catch { }
        // Any interop exception above ends here too, so a failure reads the same as "not a T".
        return null;
    }

    /// <summary>Whether the object can be used as T (see As).</summary>
    public static bool Is<T>(this Il2CppObjectBase obj) where T : Il2CppObjectBase => obj.As<T>() != null;

    /// <summary>Whether a Unity object is there and not destroyed; false for null, a destroyed one or a failed read.</summary>
    public static bool IsAlive(this UnityEngine.Object obj)
    {
        // Unity's == reads a destroyed object as null; the pointer check catches a collected wrapper.
        try { return obj != null && obj.Pointer != IntPtr.Zero; }
        catch { return false; }
    }

    /// <summary>The native pointer, or zero for null.</summary>
    public static nint Ptr(this Il2CppObjectBase obj) => obj != null ? obj.Pointer : IntPtr.Zero;

    /// <summary>Whether both wrappers point at the same native object (two nulls count as the same).</summary>
    public static bool SameAs(this Il2CppObjectBase a, Il2CppObjectBase b)
    {
        // A reference comparison: true only when both are null, false when exactly one is.
        if (a == null || b == null) return (object)a == b;
        return a.Pointer == b.Pointer;
    }

    /// <summary>Walks the list; stops early if it shrinks while being walked.</summary>
    public static IEnumerable<T> Enumerate<T>(this Il2CppSystem.Collections.Generic.List<T> list)
    {
        if (list == null) yield break;
        // Count is read once, so items appended during the walk are not visited. The second check
        // stops early if the list shrinks: with 5 items shrinking to 3 after two yields, the walk
        // ends at index 3.
        for (int count = list.Count, k = 0; k < count && k < list.Count; k++)
            yield return list[k];
    }

    /// <summary>A managed copy of the list; empty for null.</summary>
    public static List<T> ToManaged<T>(this Il2CppSystem.Collections.Generic.List<T> list)
    {
        var result = new List<T>(list != null ? list.Count : 0);
        if (list == null) return result;
        for (var k = 0; k < list.Count; k++) result.Add(list[k]);
        return result;
    }

    /// <summary>An Il2Cpp list holding the items; empty for null.</summary>
    public static Il2CppSystem.Collections.Generic.List<T> ToIl2Cpp<T>(this IEnumerable<T> items)
    {
        var result = new Il2CppSystem.Collections.Generic.List<T>();
        if (items == null) return result;
        foreach (var item in items) result.Add(item);
        return result;
    }

    /// <summary>A managed copy of the dictionary; empty for null.</summary>
    public static Dictionary<TKey, TValue> ToManaged<TKey, TValue>(this Il2CppSystem.Collections.Generic.Dictionary<TKey, TValue> dict)
    {
        var result = new Dictionary<TKey, TValue>();
        if (dict == null) return result;
        var e = dict.GetEnumerator();
        while (e.MoveNext())
        {
            var pair = e.Current;
            // Indexer assignment rather than Add, so two entries whose keys compare equal on the
            // managed side overwrite instead of throwing.
            result[pair.Key] = pair.Value;
        }
        return result;
    }

    /// <summary>Walks the dictionary's values; nothing for null.</summary>
    public static IEnumerable<TValue> EnumerateValues<TKey, TValue>(this Il2CppSystem.Collections.Generic.Dictionary<TKey, TValue> dict)
    {
        if (dict == null) yield break;
        var e = dict.GetEnumerator();
        while (e.MoveNext()) yield return e.Current.Value;
    }

    /// <summary>A managed copy of the set; empty for null.</summary>
    public static HashSet<T> ToManaged<T>(this Il2CppSystem.Collections.Generic.HashSet<T> set)
    {
        var result = new HashSet<T>();
        if (set == null) return result;
        var e = set.GetEnumerator();
        while (e.MoveNext()) result.Add(e.Current);
        return result;
    }
}

/// <summary>Compares Il2Cpp wrappers by the native object they point at.</summary>
public sealed class Il2CppRefComparer<T> : IEqualityComparer<T> where T : Il2CppObjectBase
{
    /// <summary>
    /// The constructor is internal, so callers share this single stateless instance.
    /// </summary>
    public static readonly Il2CppRefComparer<T> Instance = new();

    internal Il2CppRefComparer() { }

    public bool Equals(T a, T b) => Il2CppExtensions.SameAs(a, b);

    /// <summary>
    /// The hash comes from the pointer, matching SameAs: wrappers for the same native object hash
    /// alike, and null hashes to 0.
    /// </summary>
    public int GetHashCode(T obj) => obj != null ? obj.Pointer.GetHashCode() : 0;
}
