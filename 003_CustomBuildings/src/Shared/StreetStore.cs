using System.Text;
using System.Text.Json;

namespace CustomBuildings.Shared;

/// <summary>
/// The custom street pieces in the mod's folder: <c>Streets/&lt;Id&gt;/piece.json</c>, one folder per piece.
/// (What the file is made of: <see cref="StreetPieceDef"/>.)
/// </summary>
public static class StreetStore {

    public const string DirName = "Streets";
    public const string PieceFile = "piece.json";

    public const string ExportDir = "streets";

    public static string Root(string modDir) => Path.Combine(modDir, DirName);
    public static string PieceDir(string root, string id) => Path.Combine(root, Safe(id));

    /// <summary>Reads the mod's custom pieces, each folder one piece. Pieces that fail to read, have no Id or an unknown section are skipped and reported.</summary>
    public static List<(StreetPieceDef Def, string Folder)> LoadPieces(string root, Action<string>? error = null) {
        var ready = new List<(StreetPieceDef, string)>();
        if (!Directory.Exists(root)) return ready;
        // Folders are read in ordinal name order, so the list order does not depend on the file
        // system.
        foreach (string dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal)) {
            string file = Path.Combine(dir, PieceFile);
            if (!File.Exists(file)) continue;
            try {
                // A leading byte-order mark left in the text is removed before parsing.
                StreetPieceDef? def = JsonSerializer.Deserialize<StreetPieceDef>(File.ReadAllText(file, Encoding.UTF8).TrimStart('\uFEFF'), Json.Options);
                if (def == null || string.IsNullOrWhiteSpace(def.Id)) { error?.Invoke(file + ": missing Id, skipped."); continue; }
                if (!StreetSections.All.Contains(def.Section)) { error?.Invoke(file + ": unknown Section '" + def.Section + "', skipped."); continue; }
                // "Model": null in the file would leave this null, so it is replaced.
                def.Model ??= new EdgeModelInfo();
                ready.Add((def, dir));
            } catch (Exception ex) { error?.Invoke(file + ": " + ex.Message); }
        }
        return ready;
    }

    public static void SavePiece(string root, StreetPieceDef def) {
        // The folder comes from Safe(Id), so ids that become the same safe name share one folder.
        string dir = PieceDir(root, def.Id);
        Directory.CreateDirectory(dir);
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(Path.Combine(dir, PieceFile), JsonSerializer.Serialize(def, Json.Options), new UTF8Encoding(false));
    }

    public static void DeletePiece(string root, string id) {
        string dir = PieceDir(root, id);
        // Removes the whole folder, including any other files in it.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>All files under the street pieces' folder, for the mod folder's hash.</summary>
    public static IEnumerable<string> HashFiles(string root)
        => Directory.Exists(root)
            ? Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            : Array.Empty<string>();

    /// <summary>
    /// Each invalid file-name character becomes '_'. The result is trimmed, so "a/b" becomes "a_b",
    /// and an id that is blank, or only dots, after this becomes "piece".
    /// </summary>
    public static string Safe(string id) {
        char[] bad = Path.GetInvalidFileNameChars();
        string s = new((id ?? "").Select(c => bad.Contains(c) ? '_' : c).ToArray());
        return s.Trim().Trim('.', ' ').Length == 0 ? "piece" : s.Trim();
    }
}
