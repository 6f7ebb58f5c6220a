using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace CustomBuildings.Shared;

/// <summary>Reads the places of the mod folder: every *.json file in its Places folder holds a <see cref="PlacesFile"/>.</summary>
public static class PlacesStore
{
    public const string DirName = "Places";
    /// <summary>The file the editor writes (the loader reads every *.json in the folder).</summary>
    public const string EditorFile = "places.json";

    public static string Root(string modDir) => Path.Combine(modDir, DirName);

    /// <summary>Every places file in the folder, with its file name. Files that fail are reported and skipped.</summary>
    public static List<(PlacesFile File, string Path)> LoadAll(string modDir, Action<string>? error = null)
    {
        var result = new List<(PlacesFile, string)>();
        var dir = Root(modDir);
        if (!Directory.Exists(dir)) return result;
        // Only *.json directly in Places, in ordinal order, so files load in the same order on
        // every machine.
        foreach (var path in Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            try
            {
                var file = JsonSerializer.Deserialize<PlacesFile>(File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF'), Json.Options);
                // A file holding just JSON null is skipped without an error.
                if (file != null) result.Add((file, path));
            }
            catch (Exception e) { error?.Invoke(Path.GetFileName(path) + ": " + e.Message); }
        }
        return result;
    }

    /// <summary>All the folder's files (for the plugin's import record and cache key).</summary>
    public static IEnumerable<string> HashFiles(string modDir)
    {
        var dir = Root(modDir);
        // The same top-level *.json set that LoadAll reads, in the order the OS returns.
        return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.json") : Enumerable.Empty<string>();
    }
}
