/*
 * Reads and writes Il2Cpp object members by name through reflection, looking for a property first
 * and then a field of the same name. Failures come back as null, false or an empty sequence
 * instead of exceptions, so callers check the results. Items walks any list-like object that
 * exposes a count and an int indexer.
 */
using System.Collections;
using System.Reflection;

namespace NewLife;

/// <summary>
/// Reflection shim for accessing Il2Cpp objects.
/// Provides basic get/set logic for properties and fields, and also gives
/// an IEnumerable for just enumerating Il2Cpp lists.
/// </summary>
internal static class Native
{
    /// <summary>
    /// Covers instance members only, both public and non-public, so static members are never found.
    /// </summary>
    public const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    public static bool Has(object obj, string name)
    {
        var t = obj?.GetType();
        return t != null && (t.GetProperty(name, Flags) != null || t.GetField(name, Flags) != null);
    }

    public static object Get(object obj, string name)
    {
        if (obj == null) return null;
        try
        {
            var t = obj.GetType();
            var p = t.GetProperty(name, Flags);
            if (p != null && p.CanRead) return p.GetValue(obj);
            var f = t.GetField(name, Flags);
            return f?.GetValue(obj);
        }
        catch { return null; }
    }

    public static bool Set(object obj, string name, object value)
    {
        if (obj == null) return false;
        try
        {
            var t = obj.GetType();
            var p = t.GetProperty(name, Flags);
            // A property without a setter falls through to a field of the same name, and returns
            // false if there is none.
            if (p != null && p.CanWrite) { p.SetValue(obj, value); return true; }
            var f = t.GetField(name, Flags);
            if (f != null) { f.SetValue(obj, value); return true; }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Enumerates an Il2Cpp list in place, without converting it to a managed List&lt;T&gt;.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<object> Items(object list)
    {
        if (list == null) yield break;
        var t = list.GetType();
        // The object needs Count or Length plus get_Item(int); otherwise the sequence is empty.
        var count = t.GetProperty("Count") ?? t.GetProperty("Length");
        var item = t.GetMethod("get_Item", new[] { typeof(int) });
        if (count == null || item == null) yield break;

        int n;
        try { n = Convert.ToInt32(count.GetValue(list)); }
        catch { yield break; }

        for (int i = 0; i < n; i++)
        {
            object o = null;
            // Items that throw or are null are skipped, so fewer than n objects can be yielded.
            try { o = item.Invoke(list, new object[] { i }); } catch { }
            if (o != null) yield return o;
        }
    }

    public static bool TryFloat(object obj, string name, out float value)
    {
        value = 0;
        var v = Get(obj, name);
        if (v == null) return false;
        // Converts any IConvertible value, so an int 175 gives 175f; a non-numeric value returns
        // false and leaves 0.
        try { value = Convert.ToSingle(v); return true; }
        catch { return false; }
    }
}
