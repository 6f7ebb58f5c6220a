using System;
using System.Collections.Generic;

namespace SodApi;

public static partial class Sod
{
    /// <summary>Cross-mod services: call other mods' functions by (mod id, name) without
    /// compile-time references.</summary>
    public static class Services
    {
        /// <summary>True if the mod is loaded AND exposes the service.</summary>
        public static bool Has(string modId, string name) => ServiceHub.Find(modId, name) != null;

        /// <summary>Call a service and convert its result to 'T'; false on failure.</summary>
        public static bool TryCall<T>(string modId, string name, out T? result, params object?[]? args)
        {
            // The out value must be set first. When ServiceHub.Call fails, the && skips Assign and
            // result stays default.
            result = default;
            // Assign runs only after the call landed, so a landed call whose reply does not fit T
            // still returns false.
            return ServiceHub.Call(modId, name, args, typeof(T), out object? raw) && Assign(raw, out result);
        }

        /// <summary>Call a service; returns <paramref name="fallback"/> if it is absent, the
        /// call did not land or the result does not fit <typeparamref name="T"/>.</summary>
        public static T? Call<T>(string modId, string name, T? fallback, params object?[]? args) =>
            TryCall(modId, name, out T? r, args) ? r! : fallback;

        /// <summary>Call without a result: true if the call landed, false if the service is
        /// absent or the arguments did not match.</summary>
        public static bool Invoke(string modId, string name, params object?[]? args) =>
            ServiceHub.Call(modId, name, args, null, out _);

        /// <summary>Discoverable function names (optionally narrowed to one mod).</summary>
        public static IReadOnlyList<string> Functions(string? modId = null) => ServiceHub.Names(modId);

        // A null result is a valid answer only for a reference T.
        private static bool Assign<T>(object? r, out T? result)
        {
            if (r is T ok) { result = ok; return true; }
            if (ServiceHub.Convert(r, typeof(T), out object? w)) { result = (T)w!; return true; }
            result = default;
            // A null reply passes only for a reference T. For value types, Nullable<T> included,
            // null would read as default (0 for int), so it counts as failure.
            return r == null && !typeof(T).IsValueType;
        }
    }
}
