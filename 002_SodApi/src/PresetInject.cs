using System;
using System.Reflection;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using UnityEngine;

namespace SodApi;


// ---------------------------------------------------------------------------------------------------------------
// Preset registration. The Toolbox holds one Il2Cpp dictionary per concrete preset type, cached by exact runtime
// type, so a preset entered only into a base type's cache is never found. Presets already present in their
// cache are not replaced.
// ---------------------------------------------------------------------------------------------------------------
internal static class PresetInject
{
	/// <summary>Registers a preset with the game, then places it in the exact-type cache and in the list.</summary>
	internal static void Add<T>(Toolbox tb, T p, Il2CppSystem.Collections.Generic.List<T> list) where T : ScriptableObject
	{
		// A failed game registration is only logged; the preset is still put into the cache and
		// list below.
		try { tb.ProcessLoadedScriptableObject(p); }
		catch (Exception e) { Kit.Log?.LogWarning($"Presets: game registration of '{p.name}' failed ({Guard.Unwrap(e).Message}); adding it directly."); }

		var table = Table<T>(tb);
		// An entry with the same name is kept, not replaced.
		if (table is not null && !table.ContainsKey(p.name)) table[p.name] = p;
		// Duplicates in the list are found by native pointer, not by name.
		for (int i = 0; i < list.Count; i++) if (list[i] is not null && list[i].Pointer == p.Pointer) return;
		list.Add(p);
	}

	private static Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject> Table<T>(Toolbox tb) where T : ScriptableObject
	{
		var top = tb.resourcesCache; if (top is null) return null;
		var key = Il2CppType.Of<T>();
		// Types are compared by full name; when no cache exists for the type, an empty one is
		// created and stored.
		foreach (var pair in top)
			if (pair.Key != null && pair.Key.FullName == key.FullName) return pair.Value;
		var fresh = new Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>();
		top[key] = fresh;
		return fresh;
	}

	internal static int Hash(string s)
	{
		// 32-bit FNV-1a. Null hashes the same as "". The top bit is cleared, so the result is
		// never negative.
		uint h = 2166136261;
		string t = s ?? "";
		for (int i = 0; i < t.Length; i++) { h ^= t[i]; h *= 16777619; }
		return (int)(h & 0x7FFFFFFF);
	}
}
