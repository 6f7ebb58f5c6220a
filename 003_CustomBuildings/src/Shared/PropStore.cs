using System.Text;
using System.Text.Json;

namespace CustomBuildings.Shared;

/// <summary>One prop of the mod's own, as written in its <c>prop.json</c>.</summary>
public class PropDef {
    public bool Only { get; set; }
    public int Format { get; set; } = 1;
    public string Id { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string BasedOn { get; set; } = "";
    public int Copies { get; set; } = 1;
    public EdgeModelInfo Model { get; set; } = new EdgeModelInfo();
    public string Notes { get; set; } = "";
}

/// <summary>The mod's own props: <c>Props/&lt;Id&gt;/prop.json</c>, one folder per prop.</summary>
public static class PropStore {

    public const string DirName = "Props";
    public const string PropFile = "prop.json";

    public static string Root(string modDir) => Path.Combine(modDir, DirName);
    /// <summary>
    /// Folder names follow the same Safe rule as the street pieces.
    /// </summary>
    public static string PropDir(string root, string id) => Path.Combine(root, StreetStore.Safe(id));

    /// <summary>Reads the mod's props, each folder one prop. Props that fail to read or have no Id or BasedOn are skipped and reported.</summary>
    public static List<(PropDef Def, string Folder)> Load(string root, Action<string>? error = null) {
        var ready = new List<(PropDef, string)>();
        if (!Directory.Exists(root)) return ready;
        // Ordinal order keeps the list the same on every file system.
        foreach (string dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal)) {
            string file = Path.Combine(dir, PropFile);
            if (!File.Exists(file)) continue;
            try {
                PropDef? def = JsonSerializer.Deserialize<PropDef>(File.ReadAllText(file, Encoding.UTF8).TrimStart('\uFEFF'), Json.Options);
                // Unlike street pieces, a prop also needs BasedOn. There is no check of its value
                // here.
                if (def == null || string.IsNullOrWhiteSpace(def.Id) || string.IsNullOrWhiteSpace(def.BasedOn)) { error?.Invoke(file + ": missing Id or BasedOn, skipped."); continue; }
                // "Model": null in the file would leave this null, so it is replaced.
                def.Model ??= new EdgeModelInfo();
                ready.Add((def, dir));
            } catch (Exception ex) { error?.Invoke(file + ": " + ex.Message); }
        }
        return ready;
    }

    public static void Save(string root, PropDef def) {
        string dir = PropDir(root, def.Id);
        Directory.CreateDirectory(dir);
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(Path.Combine(dir, PropFile), JsonSerializer.Serialize(def, Json.Options), new UTF8Encoding(false));
    }
    public static void Delete(string root, string id) {
        string dir = PropDir(root, id);
        // Removes the whole folder, including any other files in it.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>All files under the props' folder, for the mod folder's hash.</summary>
    public static IEnumerable<string> HashFiles(string root)
        => Directory.Exists(root)
            ? Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            : Array.Empty<string>();
}
