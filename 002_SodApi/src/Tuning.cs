using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi;

public static partial class Sod
{
    /// <summary>Discovery and editing of the game's tunable values.</summary>
    public static class Tuning
    {
        /// <summary>Every editable field.</summary>
        public static IReadOnlyList<TuningField> Fields => TuningEngine.AllFields();

        /// <summary>Find a field by name.</summary>
        public static TuningField? Field(string name) => TuningEngine.Find(name);

        /// <summary>Write a float value.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Set(string field, float value, TuningScope scope = TuningScope.Session) =>
            TuningEngine.Set(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), field, value, 'f', scope);

        /// <summary>Write an int value.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Set(string field, int value, TuningScope scope = TuningScope.Session) =>
            TuningEngine.Set(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), field, value, 'i', scope);

        /// <summary>Write a bool value.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Set(string field, bool value, TuningScope scope = TuningScope.Session) =>
            TuningEngine.Set(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), field, value ? 1 : 0, 'b', scope);

        /// <summary>Multiply a numeric field's value by <paramref name="factor"/>.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Scale(string field, float factor, TuningScope scope = TuningScope.Session) =>
            TuningEngine.Scale(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), field, factor, scope);

        /// <summary>Drop this mod's edit of a field on one scope.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Reset(string field, TuningScope scope = TuningScope.Session) =>
            TuningEngine.Reset(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), field, scope);

        /// <summary>Drop all of this mod's edits.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ResetAll() => TuningEngine.ResetAll(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()));

        /// <summary>Current effective numeric value, or NaN for an unknown field. Bools
        /// return 1/0.</summary>
        public static float Get(string field)
        {
            // For an unknown field the read is skipped and v stays null.
            TuningField? f = TuningEngine.Find(field);
            object? v = f != null ? TuningEngine.Read(f) : null;
            // Only float, int and bool map to a number. Any other type, or null, gives NaN. Ints
            // above 16,777,216 (2^24) lose precision as float. Because NaN > 0.5f is false,
            // GetBool reads false for unknown fields, while a true bool reads as 1 > 0.5.
            return v is float fl ? fl : v is int iv ? iv : v is bool bv ? (bv ? 1f : 0f) : float.NaN;
        }

        /// <summary>Current effective boolean value (false for unknown).</summary>
        public static bool GetBool(string field) => Get(field) > 0.5f;

        /// <summary>This mod's own edit of a field, or null if it has none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float? Mine(string field, TuningScope scope = TuningScope.Session) =>
            TuningEngine.Mine(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), field, scope);
    }
}
