using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SodApi;

public static partial class Sod
{
    /// <summary>Numeric editing of serialized fields on game presets, and lookup of preset
    /// assets.</summary>
    public static class Presets
    {
        /// <summary>Every game preset type the editor knows.</summary>
        public static IReadOnlyList<string> Types => PresetEdits.TypeNames();

        /// <summary>Preset names of a type right now.</summary>
        public static IReadOnlyList<string> NamesOf(string type) => PresetEdits.NamesOf(type);

        /// <summary>Editable fields of a type.</summary>
        public static IReadOnlyList<PresetField> Fields(string type) => PresetEdits.FieldsOf(type);

        /// <summary>Write a field on the given scope. Returns false if the edit was not
        /// applied.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Set(string type, string preset, string field, object value, TuningScope scope = TuningScope.Session) =>
            PresetEdits.Set(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), type, preset, field, value, scope);

        /// <summary>Typed write: <c>Sod.Presets.Set&lt;InteractablePreset&gt;(name, field, value)</c>
        /// (<c>type</c> is <c>typeof(T).Name</c>).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Set<T>(string preset, string field, object value, TuningScope scope = TuningScope.Session)
            where T : ScriptableObject =>
            PresetEdits.Set(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), typeof(T).Name, preset, field, value, scope);

        /// <summary>Multiply a numeric field by the factor.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Scale(string type, string preset, string field, float factor, TuningScope scope = TuningScope.Session) =>
            PresetEdits.Scale(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), type, preset, field, factor, scope);

        /// <summary>Drop this mod's edit of a field on a scope.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Reset(string type, string preset, string field, TuningScope scope = TuningScope.Session) =>
            PresetEdits.Write(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), PresetEdits.Key(type, preset, field), null, scope);

        /// <summary>Drop all of this mod's edits.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ResetAll() => PresetEdits.ResetAll(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()));

        /// <summary>Current effective value, or null if it does not resolve.</summary>
        public static object? GetValue(string type, string preset, string field) => PresetEdits.Read(type, preset, field);

        /// <summary>
        /// Every catch below goes through here, so failures reach WorldGuard.Fail with a source
        /// tag. CallerMemberName fills member with the caller's name, e.g. "Sod.Presets.Get" from
        /// Get&lt;T&gt; and "Sod.Presets.Interactables" from that property's getter. Whatever
        /// WorldGuard.Fail returns is what the public member returns.
        /// </summary>
        private static T? FailDefault<T>(Exception ex, T? fallback, [System.Runtime.CompilerServices.CallerMemberName] string member = "") =>
            WorldGuard.Fail<T?>(ex, fallback, "Sod.Presets." + member);

        /// <summary>Find a loaded preset asset by name; null if none is loaded or the lookup
        /// fails.</summary>
        public static T? Get<T>(string name) where T : ScriptableObject
        {
            // No exception from the index escapes. The result then comes from FailDefault with
            // null as the fallback.
            try { return PresetIndex.Get<T>(name); }
            catch (Exception ex) { return FailDefault<T?>(ex, null); }
        }

        /// <summary>True if a preset asset with this name currently exists (<see cref="Get{T}"/> non-null).</summary>
        public static bool TryGet<T>(string name, out T? preset) where T : ScriptableObject
        {
            // The out value is always assigned, null when the asset is missing, and the return
            // value mirrors it.
            preset = Get<T>(name);
            return preset != null;
        }

        /// <summary>True if a preset asset with this name currently exists.</summary>
        public static bool Exists<T>(string name) where T : ScriptableObject => Get<T>(name) != null;

        /// <summary>Every loaded preset asset of this type; empty if the lookup fails.</summary>
        public static IReadOnlyList<T> All<T>() where T : ScriptableObject
        {
            // Array.Empty supplies a shared empty list as the fallback, so this path allocates
            // nothing.
            try { return PresetIndex.All<T>(); }
            catch (Exception ex) { return FailDefault<IReadOnlyList<T>>(ex, Array.Empty<T>()); }
        }

        /// <summary>Asset names of every loaded preset of this type.</summary>
        public static IReadOnlyList<string> Names<T>() where T : ScriptableObject
        {
            try { return PresetIndex.Names<T>(); }
            catch (Exception ex) { return FailDefault<IReadOnlyList<string>>(ex, Array.Empty<string>()); }
        }

        /// <summary>The loaded <c>InteractablePreset</c> asset with this name; null when it
        /// is not loaded or the lookup fails.</summary>
        public static InteractablePreset? Interactable(string name)
        {
            // This follows the same pattern as Get<T>, but through the index's interactable
            // lookup.
            try { return PresetIndex.Interactable(name); }
            catch (Exception ex) { return FailDefault<InteractablePreset?>(ex, null); }
        }

        /// <summary>True if an interactable preset asset with this name is loaded right now.</summary>
        public static bool Exists(string interactableName) => Interactable(interactableName) != null;

        /// <summary>Every interactable preset asset currently loaded.</summary>
        public static IReadOnlyList<InteractablePreset> Interactables
        {
            get { try { return PresetIndex.Interactables(); } catch (Exception ex) { return FailDefault<IReadOnlyList<InteractablePreset>>(ex, Array.Empty<InteractablePreset>()); } }
        }
    }
}
