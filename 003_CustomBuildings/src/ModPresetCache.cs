/*
 * Copies the ScriptableObjects already loaded in memory into the Toolbox's per-type resources
 * cache, keyed by object name, and logs how many were added for each type. The Harmony patches
 * below hook game startup, string loading and city floor parsing to run registration, naming and
 * export steps. Floors are registered before floor data is parsed; afterwards a flag is set,
 * everything is registered again, and an export runs.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CustomBuildings;

internal static class ModPresetCache
{
	internal static void FillAll(string from)
	{
		Toolbox instance = Toolbox.Instance;
		if (instance == null)
		{
			return;
		}
		try
		{
			Il2CppSystem.Collections.Generic.Dictionary<Il2CppSystem.Type, Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>> resourcesCache = instance.resourcesCache;
			if (resourcesCache == null)
			{
				return;
			}
			List<string> summary = new List<string>();
			int total = 0;
			// Only the inner per-type dictionaries are changed during this walk; the outer
			// dictionary is only read.
			Il2CppSystem.Collections.Generic.Dictionary<Il2CppSystem.Type, Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>>.Enumerator enumerator = resourcesCache.GetEnumerator();
			while (enumerator.MoveNext())
			{
				Il2CppSystem.Collections.Generic.KeyValuePair<Il2CppSystem.Type, Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject>> keyValuePair = enumerator.Current;
				Il2CppSystem.Type key = keyValuePair.Key;
				Il2CppSystem.Collections.Generic.Dictionary<string, ScriptableObject> value = keyValuePair.Value;
				if (key != null && value != null)
				{
					List<string> added = new List<string>();
					try
					{
						// Finds every loaded object of the key type, not only those in the scene.
						foreach (Object obj in Resources.FindObjectsOfTypeAll(key))
						{
							if (obj == null)
							{
								continue;
							}
							string name = obj.name;
							// Skips unnamed objects, "(Clone)" instances and names already cached,
							// so existing entries are never overwritten and Add never meets a
							// duplicate key.
							if (string.IsNullOrEmpty(name) || name.EndsWith("(Clone)", StringComparison.Ordinal) || value.ContainsKey(name))
							{
								continue;
							}
							// TryCast gives null when the object isn't a ScriptableObject, and
							// such objects are skipped.
							ScriptableObject preset = obj.TryCast<ScriptableObject>();
							if (preset != null)
							{
								value.Add(name, preset);
								added.Add(name);
							}
						}
					}
					catch (Exception ex)
					{
						// A failure only ends this type's scan; names added before it still count
						// in the summary.
						Plugin.Verbose("[" + from + "] preset cache, " + key.Name + ": " + ex.Message);
					}
					if (added.Count != 0)
					{
						total += added.Count;
						// Shows at most eight names: with 10 added, the first 8 are listed,
						// followed by ", …".
						summary.Add($"{key.Name} ×{added.Count} ({string.Join(", ", added.Take(8))}{((added.Count > 8) ? ", …" : "")})");
					}
				}
			}
			if (total > 0)
			{
				Plugin.L.LogInfo($"[{from}] put {total} preset(s) made by mods into the game's preset cache, so saved cities can find them: {string.Join("; ", summary)}");
			}
		}
		catch (Exception ex)
		{
			Plugin.L.LogWarning("[" + from + "] couldn't fill the game's preset cache: " + ex.GetType().Name + ": " + ex.Message);
		}
	}
}

[HarmonyPatch(typeof(Toolbox), "Start")]
internal static class ToolboxStartPatch
{
	private static void Postfix()
	{
		ContentLoader.RegisterAll("Toolbox.Start");
	}
}

[HarmonyPatch(typeof(Strings), "LoadTextFiles")]
internal static class StringsLoadPatch
{
	private static void Postfix()
	{
		BuildingNames.Apply("Strings.LoadTextFiles");
	}
}

[HarmonyPatch(typeof(CityData), "ParseFloorData")]
internal static class ParseFloorDataPatch
{
	private static void Prefix()
	{
		ContentLoader.RegisterFloors("ParseFloorData (before)");
	}

	private static void Postfix()
	{
		// The flag is set before RegisterAll runs, so that call already sees floor data as parsed.
		ContentLoader.FloorDataParsed = true;
		ContentLoader.RegisterAll("ParseFloorData (after)");
		Exporter.ExportOnce();
	}
}
