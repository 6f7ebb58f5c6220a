/*
 * Resolves presets by name and lists them, caching derived views per requested type. Every entry
 * point first goes through the Box getter, which detects a replaced Toolbox and wipes all caches.
 * InteractablePreset queries bypass resourcesCache and use objectPresetDictionary plus a
 * case-insensitive alias map. Other types go through InnerFor (the bucket for exactly T) and
 * DictsFor (that bucket plus compatible ones), and Get and All layer name lookup and snapshots on
 * top.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

/* Main-thread inspection index over Toolbox's preset data. objectPresetDictionary holds every
   InteractablePreset keyed by preset name; resourcesCache holds every other preset class in a
   Dictionary<Il2CppSystem.Type, Dictionary<string, ScriptableObject>> with one bucket per
   concrete type, so a query for a base type also folds in every bucket whose entries cast to
   the requested type. The cached projections are rebuilt only when a count changes. Every entry
   point touches engine dictionaries and must only run on the main thread. */
namespace SodApi
{
    internal static partial class PresetIndex
    {
        /// <summary>
        /// Case-insensitive name map for the interactable fallback lookup; it is null until first
        /// needed and again after a Toolbox change.
        /// </summary>
        private static Dictionary<string, InteractablePreset> _interactables;
        /// <summary>
        /// Native pointer of the Toolbox the caches were filled from. It starts at zero, so the
        /// first live Toolbox triggers a reset of the still-empty caches.
        /// </summary>
        private static nint _box;

        /// <summary>
        /// The live Toolbox, or null. A new Toolbox (another native pointer) drops every cached
        /// projection, since they point into the old one's tables.
        /// </summary>
        private static Toolbox Box
        {
            get
            {
                Toolbox tb = Toolbox.Instance;
                if (tb == null) return null;
                if (tb.Pointer != _box)
                {
                    _box = tb.Pointer;
                    _interactables = null;
                    _interactableCount = -1;
                    // All caches are cleared together. The count goes back to -1, which never
                    // equals a real Count, so the next Interactable fallback rebuilds.
                    _byType.Clear(); _all.Clear(); _missAt.Clear(); _dicts.Clear(); _derived.Clear();
                }
                return tb;
            }
        }

        /// <summary>
        /// Returns a fresh list on each call, with null and empty keys dropped and case-insensitive
        /// ordering. A missing Toolbox or dictionary gives an empty list rather than null.
        /// </summary>
        internal static System.Collections.Generic.List<string> InteractableNames()
        {
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            Toolbox box = Box;
            Il2CppSystem.Collections.Generic.Dictionary<string, InteractablePreset> dictionary = !(box != null) ? null : box.objectPresetDictionary;
            if (dictionary == null)
            {
                return names;
            }
            Il2CppSystem.Collections.Generic.Dictionary<string, InteractablePreset>.Enumerator iterator = dictionary.GetEnumerator();
            while (iterator.MoveNext())
            {
                Il2CppSystem.Collections.Generic.KeyValuePair<string, InteractablePreset> entry = iterator.Current;
                if (!string.IsNullOrEmpty(entry.Key))
                {
                    names.Add(entry.Key);
                }
            }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        internal static InteractablePreset Interactable(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            Toolbox box = Box;
            Il2CppSystem.Collections.Generic.Dictionary<string, InteractablePreset> dictionary = !(box != null) ? null : box.objectPresetDictionary;
            if (dictionary == null)
            {
                return null;
            }
            InteractablePreset found;
            // The exact, case-sensitive key is tried first, so a direct hit never builds or
            // touches the alias map.
            if (dictionary.TryGetValue(name, out found) && found is not null)
            {
                return found;
            }
            // The alias map is built on the first miss and rebuilt whenever the dictionary's Count
            // differs from the one it was built at.
            if (_interactables == null || _interactableCount != dictionary.Count)
            {
                Dictionary<string, InteractablePreset> built = new Dictionary<string, InteractablePreset>(StringComparer.OrdinalIgnoreCase);
                Il2CppSystem.Collections.Generic.Dictionary<string, InteractablePreset>.Enumerator iterator = dictionary.GetEnumerator();
                while (iterator.MoveNext())
                {
                    Il2CppSystem.Collections.Generic.KeyValuePair<string, InteractablePreset> entry = iterator.Current;
                    if (entry.Value is null)
                    {
                        continue;
                    }
                    // A key already present is never overwritten, so on a clash the entry
                    // enumerated first wins; keys "Lamp" and "LAMP" both map to whichever preset
                    // was met first.
                    if (entry.Key != null && !built.ContainsKey(entry.Key))
                    {
                        built[entry.Key] = entry.Value;
                    }
                    string presetName;
                    // presetName is read inside try, so a failing read on one preset skips only
                    // that alias instead of aborting the whole rebuild.
                    try
                    {
                        presetName = entry.Value.presetName;
                    }
                    catch
                    {
                        presetName = null;
                    }
                    // Each preset can also be reached by its presetName when that differs from its
                    // dictionary key.
                    if (!string.IsNullOrEmpty(presetName) && !built.ContainsKey(presetName))
                    {
                        built[presetName] = entry.Value;
                    }
                }
                _interactables = built;
                _interactableCount = dictionary.Count;
            }
            // Only this fallback trims the name: " Lamp " misses the exact lookup above and then
            // matches a "Lamp" or "lamp" alias here.
            return _interactables.TryGetValue(name.Trim(), out found) ? found : null;
        }

        internal static IReadOnlyList<InteractablePreset> Interactables()
        {
            Toolbox box = Box;
            Il2CppSystem.Collections.Generic.Dictionary<string, InteractablePreset> dictionary = !(box != null) ? null : box.objectPresetDictionary;
            if (dictionary == null)
            {
                return Array.Empty<InteractablePreset>();
            }
            (int count, object snapshot) cached;
            // While Count matches the stamp stored in _all, callers get the same read-only
            // instance back.
            if (_all.TryGetValue(typeof(InteractablePreset), out cached) && cached.count == dictionary.Count)
            {
                return (IReadOnlyList<InteractablePreset>)cached.snapshot;
            }
            List<InteractablePreset> building = new List<InteractablePreset>(dictionary.Count);
            Il2CppSystem.Collections.Generic.Dictionary<string, InteractablePreset>.Enumerator iterator = dictionary.GetEnumerator();
            while (iterator.MoveNext())
            {
                Il2CppSystem.Collections.Generic.KeyValuePair<string, InteractablePreset> entry = iterator.Current;
                // Null presets are skipped, so the snapshot can be shorter than the Count it is
                // stamped with.
                if (entry.Value is not null)
                {
                    building.Add(entry.Value);
                }
            }
            // AsReadOnly wraps the list rather than copying it; the list is never modified after
            // it is cached.
            System.Collections.ObjectModel.ReadOnlyCollection<InteractablePreset> snapshotList = building.AsReadOnly();
            _all[typeof(InteractablePreset)] = (dictionary.Count, snapshotList);
            return snapshotList;
        }

        internal static T Get<T>(string name) where T : ScriptableObject
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // InteractablePreset lives in objectPresetDictionary rather than resourcesCache, so it
            // goes to the dedicated lookup.
            if (typeof(T) == typeof(InteractablePreset))
            {
                return (T)(ScriptableObject)Interactable(name);
            }
            List<Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>> dictionaries = DictsFor<T>();
            if (dictionaries == null)
            {
                return null;
            }
            // First pass: exact key lookups across buckets in DictsFor order, starting with the
            // bucket for exactly T. TryCast rejects an entry of an incompatible type stored under
            // the same name.
            for (int i = 0; i < dictionaries.Count; i++)
            {
                ScriptableObject held;
                if (!dictionaries[i].TryGetValue(name, out held))
                {
                    continue;
                }
                if (held is null)
                {
                    continue;
                }
                T matched = held.TryCast<T>();
                if (matched != null)
                {
                    return matched;
                }
            }
            // Second pass, reached only when no exact key matched: a linear case-insensitive scan
            // of every bucket that returns the first entry which also casts to T.
            for (int i = 0; i < dictionaries.Count; i++)
            {
                Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>.Enumerator iterator = dictionaries[i].GetEnumerator();
                while (iterator.MoveNext())
                {
                    Il2CppSystem.Collections.Generic.KeyValuePair<string, ScriptableObject> entry = iterator.Current;
                    if (entry.Value is not null && string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase))
                    {
                        T matched = entry.Value.TryCast<T>();
                        if (matched != null)
                        {
                            return matched;
                        }
                    }
                }
            }
            return null;
        }

        internal static IReadOnlyList<T> All<T>() where T : ScriptableObject
        {
            if (typeof(T) == typeof(InteractablePreset))
            {
                return (IReadOnlyList<T>)Interactables();
            }
            List<Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>> dictionaries = DictsFor<T>();
            if (dictionaries == null)
            {
                return Array.Empty<T>();
            }
            // The summed Count of all buckets acts as the change stamp for the cached list.
            int capacity = 0;
            for (int i = 0; i < dictionaries.Count; i++)
            {
                capacity += dictionaries[i].Count;
            }
            (object source, int capacity, object snapshot) cached;
            // The reference test works because DictsFor returns its cached list object unchanged
            // until resourcesCache's Count changes. A rebuilt list, or a different total, forces a
            // new snapshot.
            if (_derived.TryGetValue(typeof(T), out cached) && cached.source == dictionaries && cached.capacity == capacity)
            {
                return (IReadOnlyList<T>)cached.snapshot;
            }
            List<T> building = new List<T>(capacity);
            for (int i = 0; i < dictionaries.Count; i++)
            {
                Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>.Enumerator iterator = dictionaries[i].GetEnumerator();
                while (iterator.MoveNext())
                {
                    Il2CppSystem.Collections.Generic.KeyValuePair<string, ScriptableObject> entry = iterator.Current;
                    // DictsFor admits a bucket by sampling one entry, so entries in that bucket
                    // that fail the cast are left out here.
                    T matched = entry.Value is not null ? entry.Value.TryCast<T>() : null;
                    if (matched != null)
                    {
                        building.Add(matched);
                    }
                }
            }
            System.Collections.ObjectModel.ReadOnlyCollection<T> snapshotList = building.AsReadOnly();
            _derived[typeof(T)] = (dictionaries, capacity, snapshotList);
            return snapshotList;
        }

        private static List<Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>> DictsFor<T>() where T : ScriptableObject
        {
            Toolbox box = Box;
            Il2CppSystem.Collections.Generic.Dictionary<Il2CppSystem.Type, Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>> cache = !(box != null) ? null : box.resourcesCache;
            if (cache == null)
            {
                return null;
            }
            // Cache validity depends on the number of type buckets, not on the entries inside
            // them.
            int count = cache.Count;
            (int count, List<Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>> dicts) cached;
            if (_dicts.TryGetValue(typeof(T), out cached) && cached.count == count)
            {
                return cached.dicts;
            }
            // The exact bucket for T goes first, so Get prefers it when a name appears in several
            // buckets.
            Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject> inner = InnerFor<T>();
            List<Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>> dicts = new List<Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>>();
            if (inner != null)
            {
                dicts.Add(inner);
            }
            Il2CppSystem.Collections.Generic.Dictionary<Il2CppSystem.Type, Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>>.Enumerator outer = cache.GetEnumerator();
            while (outer.MoveNext())
            {
                Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject> bucket = outer.Current.Value;
                if (bucket == null)
                {
                    continue;
                }
                // Skipping by native pointer keeps the exact bucket from being added twice.
                if (inner != null && bucket.Pointer == inner.Pointer)
                {
                    continue;
                }
                // A bucket is judged only by its first non-null entry. When T is a base type, a
                // subclass's bucket whose entries cast to T is included, and an empty bucket is
                // never included.
                ScriptableObject sample = null;
                Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>.Enumerator sampleIter = bucket.GetEnumerator();
                while (sampleIter.MoveNext())
                {
                    Il2CppSystem.Collections.Generic.KeyValuePair<string, ScriptableObject> entry = sampleIter.Current;
                    if (entry.Value != null)
                    {
                        sample = entry.Value;
                        break;
                    }
                }
                if (sample != null && sample.TryCast<T>() != null)
                {
                    dicts.Add(bucket);
                }
            }
            // An empty list is cached too, so a type with no buckets is not rescanned until the
            // outer Count changes.
            _dicts[typeof(T)] = (count, dicts);
            return dicts;
        }

        /// <summary>
        /// Unlike InteractableNames, this keeps empty keys and does not sort. For other types it
        /// lists only the exact bucket for T, not the compatible buckets that All and Get search.
        /// </summary>
        internal static IReadOnlyList<string> Names<T>() where T : ScriptableObject
        {
            List<string> names = new List<string>();
            if (typeof(T) == typeof(InteractablePreset))
            {
                Il2CppSystem.Collections.Generic.Dictionary<string, InteractablePreset> dictionary = (Box)?.objectPresetDictionary;
                if (dictionary != null)
                {
                    Il2CppSystem.Collections.Generic.Dictionary<string, InteractablePreset>.Enumerator iterator = dictionary.GetEnumerator();
                    while (iterator.MoveNext())
                    {
                        Il2CppSystem.Collections.Generic.KeyValuePair<string, InteractablePreset> entry = iterator.Current;
                        if (entry.Key != null)
                        {
                            names.Add(entry.Key);
                        }
                    }
                }
                return names;
            }
            Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject> dict = InnerFor<T>();
            if (dict != null)
            {
                Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>.Enumerator iterator = dict.GetEnumerator();
                while (iterator.MoveNext())
                {
                    Il2CppSystem.Collections.Generic.KeyValuePair<string, ScriptableObject> entry = iterator.Current;
                    if (entry.Key != null)
                    {
                        names.Add(entry.Key);
                    }
                }
            }
            return names;
        }

        private static Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject> InnerFor<T>() where T : ScriptableObject
        {
            Toolbox box = Box;
            Il2CppSystem.Collections.Generic.Dictionary<Il2CppSystem.Type, Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>> cache = !(box != null) ? null : box.resourcesCache;
            if (cache == null)
            {
                return null;
            }
            Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject> hit;
            // A found bucket is cached without a count stamp and reused until Box sees a new
            // Toolbox.
            if (_byType.TryGetValue(typeof(T), out hit) && hit != null)
            {
                return hit;
            }
            int count = cache.Count;
            int lastMissAt;
            // A miss is remembered together with the outer Count at that moment, so the search
            // runs again only after buckets are added or removed.
            if (_missAt.TryGetValue(typeof(T), out lastMissAt) && lastMissAt == count)
            {
                return null;
            }
            Il2CppSystem.Type keyType;
            // If Il2CppType.Of throws, null is returned without recording a miss, so the next call
            // tries again.
            try
            {
                keyType = Il2CppType.Of<T>();
            }
            catch
            {
                return null;
            }
            if (keyType == null)
            {
                return null;
            }
            // When the Type key itself does not match, buckets are matched by FullName instead,
            // and the first key with the same full name wins.
            if (!cache.TryGetValue(keyType, out hit) || hit == null)
            {
                hit = null;
                string fullName = keyType.FullName;
                Il2CppSystem.Collections.Generic.Dictionary<Il2CppSystem.Type, Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>>.Enumerator iterator = cache.GetEnumerator();
                while (iterator.MoveNext())
                {
                    Il2CppSystem.Collections.Generic.KeyValuePair<Il2CppSystem.Type, Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>> entry = iterator.Current;
                    if (entry.Key != null && entry.Key.FullName == fullName)
                    {
                        hit = entry.Value;
                        break;
                    }
                }
            }
            if (hit != null)
            {
                _byType[typeof(T)] = hit;
            }
            else
            {
                _missAt[typeof(T)] = count;
            }
            return hit;
        }

        /// <summary>
        /// -1 means no alias map has been built against the current dictionary.
        /// </summary>
        private static int _interactableCount = -1;
        /// <summary>
        /// Exact-type bucket per requested managed type, filled by InnerFor.
        /// </summary>
        private static readonly Dictionary<Type, Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>> _byType = new Dictionary<Type, Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>>();
        /// <summary>
        /// Count-stamped snapshots; in this code only Interactables writes here, under
        /// typeof(InteractablePreset).
        /// </summary>
        private static readonly Dictionary<Type, (int count, object snapshot)> _all = new Dictionary<Type, (int, object)>();
        /// <summary>
        /// Outer resourcesCache Count at the last failed InnerFor search, per type.
        /// </summary>
        private static readonly Dictionary<Type, int> _missAt = new Dictionary<Type, int>();
        /// <summary>
        /// Per-type bucket lists from DictsFor, stamped with the outer Count.
        /// </summary>
        private static readonly Dictionary<Type, (int count, List<Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>> dicts)> _dicts = new Dictionary<Type, (int, List<Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>>)>();
        /// <summary>
        /// Per-type All snapshots, stamped with the bucket list they were built from and that
        /// list's summed Count.
        /// </summary>
        private static readonly Dictionary<Type, (object source, int capacity, object snapshot)> _derived = new Dictionary<Type, (object, int, object)>();
    }
}
