/*
 * Turns a code held on an object into a string by trying, in order, a digits collection read by
 * index, parameterless GetDigitsString or GetCode methods, then code, passcode or value members
 * holding an int or string; "" means nothing matched.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace NewLife {
internal static class Codes {
    public static string Read(object owner, string member) {
        object code = Native.Get(owner, member);
        if (code == null) {
            return "";
        }
        object digits = Native.Get(code, "digits");
        if (digits != null) {
            try {
                Type dt = digits.GetType();
                // Count and the indexer are found by reflection; with no Count property the loop
                // runs zero times.
                int count = Convert.ToInt32(dt.GetProperty("Count")?.GetValue(digits) ?? 0);
                MethodInfo item = dt.GetMethod("get_Item");
                StringBuilder s = new StringBuilder();
                for (int i = 0; i < count && item != null; i++) {
                    // Digits 1, 2, 3 append as "123".
                    s.Append(item.Invoke(digits, new object[] { i }));
                }
                // An empty result falls through to the method attempts.
                if (s.Length > 0) {
                    return s.ToString();
                }
            } catch {
            }
        }
        foreach (string name in new[] { "GetDigitsString", "GetCode" }) {
            // Any exception moves on to the next name.
            try {
                MethodInfo m = code.GetType().GetMethod(name, Type.EmptyTypes);
                object r = m?.Invoke(code, null);
                if (r != null) {
                    return r.ToString();
                }
            } catch {
            }
        }
        foreach (string name in new[] { "code", "passcode", "value" }) {
            object v = Native.Get(code, name);
            if (v != null) {
                if (v is int || v is string) {
                    return v.ToString();
                }
            }
        }
        return "";
    }
}
}
