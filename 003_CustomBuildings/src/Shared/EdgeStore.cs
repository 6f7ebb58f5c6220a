using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CustomBuildings.Shared;

/// <summary>
/// The edge pieces on disk: &lt;mod folder&gt;/Edge/&lt;Id&gt;/piece.json, with its files next
/// to it, each folder self-contained.
/// </summary>
public static class EdgeStore
{
    public const string DirName = "Edge";
    public const string PieceFile = "piece.json";

    public static string Root(string modDir) => Path.Combine(modDir, DirName);

    public static List<(EdgePieceDef Def, string Folder)> LoadPieces(string edgeRoot, Action<string>? error = null)
    {
        var result = new List<(EdgePieceDef, string)>();
        if (!Directory.Exists(edgeRoot)) return result;
        // Ordinal order, so pieces load in the same order whatever the OS or culture returns.
        foreach (var dir in Directory.GetDirectories(edgeRoot).OrderBy(d => d, StringComparer.Ordinal))
        {
            var file = Path.Combine(dir, PieceFile);
            // Folders without piece.json are skipped without an error.
            if (!File.Exists(file)) continue;
            try
            {
                var def = JsonSerializer.Deserialize<EdgePieceDef>(
                    File.ReadAllText(file, Encoding.UTF8).TrimStart('\uFEFF'), Json.Options);
                // A piece without an Id can't be given a folder or a name, so it is reported and
                // left out.
                if (def == null || string.IsNullOrWhiteSpace(def.Id)) { error?.Invoke(file + ": missing Id, skipped."); continue; }
                result.Add((def, dir));
            }
            catch (Exception e) { error?.Invoke(file + ": " + e.Message); }
        }
        return result;
    }

    /// <summary>The piece folder under the root (not created).</summary>
    public static string PieceDir(string edgeRoot, string id) => Path.Combine(edgeRoot, Safe(id));

    public static void SavePiece(string edgeRoot, EdgePieceDef def)
    {
        var dir = PieceDir(edgeRoot, def.Id);
        Directory.CreateDirectory(dir);
        // Written as UTF-8 without a BOM.
        File.WriteAllText(Path.Combine(dir, PieceFile), JsonSerializer.Serialize(def, Json.Options), new UTF8Encoding(false));
    }

    public static void DeletePiece(string edgeRoot, string id)
    {
        var dir = PieceDir(edgeRoot, id);
        // A missing folder is a no-op; the recursive delete also removes the model and exterior
        // files.
        if (Directory.Exists(dir))
            Directory.Delete(dir, recursive: true);
    }

    #region Old layouts
    /// <summary>Brings old layouts up to date: deletes the old <c>piers.json</c> files (under Buildings or Edge)
    /// and moves buildings with an Edge section to Edge. Returns what was done.</summary>
    public static List<string> Migrate(string modDir)
    {
        var changes = new List<string>();
        var buildings = Path.Combine(modDir, "Buildings");
        var edgeRoot = Root(modDir);

        // One try for the whole run: a failure stops the remaining folders, keeps what was already
        // moved, and is returned as a change line instead of thrown.
        try
        {
            // 1) Anything left over from the old system: delete it.
            foreach (var path in new[] { Path.Combine(buildings, "piers.json"), Path.Combine(edgeRoot, "piers.json") })
                if (File.Exists(path))
                {
                    File.Delete(path);
                    changes.Add("removed the old piers (" + path + ")");
                }

            // 2) Old edge layout: a building with an Edge section becomes its own edge piece.
            if (!Directory.Exists(buildings)) return changes;
            foreach (var dir in Directory.GetDirectories(buildings))
            {
                var buildingJson = Path.Combine(dir, "building.json");
                if (!File.Exists(buildingJson)) continue;
                // Old building.json files are read leniently, with comments and trailing commas
                // allowed.
                using var doc = JsonDocument.Parse(File.ReadAllText(buildingJson, Encoding.UTF8).TrimStart('\uFEFF'),
                    new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                var root = doc.RootElement;
                if (!TryGet(root, "Edge", out var edge) || edge.ValueKind != JsonValueKind.Object) continue;

                // Fields missing from the Edge section keep EdgePieceDef's defaults; the
                // building's own Id, DisplayName and Overrides then win over them.
                var def = JsonSerializer.Deserialize<EdgePieceDef>(edge.GetRawText(), Json.Options) ?? new EdgePieceDef();
                if (TryGet(root, "Id", out var id)) def.Id = id.GetString();
                if (TryGet(root, "DisplayName", out var name) && name.ValueKind == JsonValueKind.String) def.DisplayName = name.GetString();
                if (TryGet(root, "Overrides", out var overrides) && overrides.ValueKind == JsonValueKind.Object)
                {
                    if (TryGet(overrides, "Minimum", out var mn) && mn.ValueKind == JsonValueKind.Number) def.Minimum = mn.GetInt32();
                    if (TryGet(overrides, "HardLimit", out var mx) && mx.ValueKind == JsonValueKind.Number) def.HardLimit = mx.GetInt32();
                }
                // Every value has been copied out by now, so the document is released before the
                // files are moved.
                doc.Dispose();

                // The target folder already exists, so the building is left untouched rather than
                // overwriting that piece; running Migrate again repeats nothing.
                if (Directory.Exists(PieceDir(edgeRoot, def.Id))) continue; // already moved

                // Order matters: SavePiece creates the piece folder that Directory.Move needs as
                // the parent of the destination, and the old folder is deleted only after both
                // steps succeed.
                SavePiece(edgeRoot, def);
                var exteriorIn = Path.Combine(dir, "exterior");
                if (Directory.Exists(exteriorIn))
                    Directory.Move(exteriorIn, Path.Combine(PieceDir(edgeRoot, def.Id), "exterior"));
                Directory.Delete(dir, recursive: true);
                changes.Add("moved " + def.Id + " → Edge");
            }
        }
        catch (Exception e) { changes.Add("(moving old edge files failed: " + e.Message + ")"); }

        return changes;
    }

    private static bool TryGet(JsonElement e, string name, out JsonElement value)
    {
        // Names match case-insensitively ("id" finds Id), and the first match wins.
        foreach (var p in e.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) { value = p.Value; return true; }
        value = default;
        return false;
    }
    #endregion

    private static string Safe(string id)
    {
        var sb = new StringBuilder();
        // Characters not allowed in file names become '_', e.g. "a/b" gives "a_b"; a null or empty
        // Id, or one of only dots and spaces, gives "_".
        foreach (var c in id ?? "")
            sb.Append(Path.GetInvalidFileNameChars().Contains(c) ? '_' : c);
        var s = sb.ToString();
        return s.Trim('.', ' ').Length == 0 ? "_" : s;
    }

    /// <summary>All the folder's files (for the plugin's import record and cache key).</summary>
    public static IEnumerable<string> HashFiles(string edgeRoot) =>
        Directory.Exists(edgeRoot) ? Directory.GetFiles(edgeRoot, "*", SearchOption.AllDirectories) : Array.Empty<string>();
}
