using System.Text;
using System.Text.Json;

namespace CustomBuildings.Shared;

/// <summary>One change in the <c>props.json</c> file: a tune of an official prop cluster (with <see cref="BasedOn"/>) or a prop cluster of the mod's own.</summary>
public class StreetPropChange {
    /// <summary>
    /// A change with BasedOn set tunes an official cluster. Otherwise it is one of the mod's own.
    /// </summary>
    public string? BasedOn { get; set; }
    public bool? Off { get; set; }
    public float? Chance { get; set; }
    public int? MaxPerStreet { get; set; }
    public List<string>? Where { get; set; }
    public List<string>? OnlyDistricts { get; set; }
    public List<string>? NotDistricts { get; set; }
    public Dictionary<int, string>? Pieces { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Never null after reading with its default. Missing in the file gives "".
    /// </summary>
    public string Cluster { get; set; } = "";
}

/// <summary>The <c>props.json</c> file: the mod's tunes of official props and its own props.</summary>
public class StreetPropsFile {
    public int Format { get; set; } = 1;
    public List<StreetPropChange> Tune { get; set; } = new();
    public List<StreetPropChange> Own { get; set; } = new();
}

/// <summary>Reads and writes <c>props.json</c> and the exported props catalog.</summary>
public static class StreetPropsStore {

    public const string FileName = "props.json";
    public const string CatalogFile = "streetprops.json";

    /// <summary>The places a street prop may stand.</summary>
    public static readonly string[] Places = { "Street", "Backstreet", "Alley", "StreetFrontage", "Yard", "Rooftop", "Park", "Path", "FathomsYard" };

    /// <summary>
    /// props.json lives inside the Streets folder, so StreetStore.HashFiles includes it in the
    /// hash.
    /// </summary>
    public static string PathOf(string modDir) => Path.Combine(StreetStore.Root(modDir), FileName);

    /// <summary>Reads <c>props.json</c>; an empty file's content when it is missing or fails to read.</summary>
    public static StreetPropsFile Load(string modDir, Action<string>? error = null) {
        string file = PathOf(modDir);
        if (!File.Exists(file)) return new StreetPropsFile();
        try {
            // A file holding only null gives a new empty file's content.
            var loaded = JsonSerializer.Deserialize<StreetPropsFile>(File.ReadAllText(file, Encoding.UTF8).TrimStart('\uFEFF'), Json.Options) ?? new StreetPropsFile();
            // Explicit null lists are replaced, so callers always get both lists.
            loaded.Tune ??= new(); loaded.Own ??= new();
            return loaded;
        } catch (Exception ex) { error?.Invoke(file + ": " + ex.Message); }
        // After a failed read this is empty, and saving it writes over the unreadable file.
        return new StreetPropsFile();
    }

    public static void Save(string modDir, StreetPropsFile file) {
        // The Streets folder is created first because WriteAllText does not create folders.
        Directory.CreateDirectory(StreetStore.Root(modDir));
        File.WriteAllText(PathOf(modDir), JsonSerializer.Serialize(file, Json.Options), new UTF8Encoding(false));
    }

    /// <summary>Reads the exported catalog; null when it is missing or fails to read.</summary>
    public static StreetPropsCatalog? LoadCatalog(string exportDir) {
        string file = Path.Combine(exportDir, CatalogFile);
        if (!File.Exists(file)) return null;
        // Any failure gives null with no report, unlike Load.
        try { return JsonSerializer.Deserialize<StreetPropsCatalog>(File.ReadAllText(file, Encoding.UTF8).TrimStart('\uFEFF'), Json.Options); }
        catch { return null; }
    }
}

/// <summary>The exported catalog <c>streetprops.json</c>: the game's prop clusters, the classes and the districts.</summary>
public class StreetPropsCatalog {
    public string? GameVersion { get; set; }
    public List<Cluster> Clusters { get; set; } = new();
    public Dictionary<string, List<string>> Classes { get; set; } = new();
    public List<string> Districts { get; set; } = new();

    public class Filter {
        public string? Name { get; set; }
        public List<string> RoomClasses { get; set; } = new();
    }

    public class Cluster {
        public string? Name { get; set; }
        public bool Disabled { get; set; }
        public float Chance { get; set; }
        public int? MaxPerRoom { get; set; }
        public bool CoastalOnly { get; set; }
        public List<string>? OnlyInDistricts { get; set; }
        public List<string>? NotInDistricts { get; set; }
        public int MinimumRoomSize { get; set; }
        public List<StreetPropsCatalog.Filter> RoomFilters { get; set; } = new();
        public List<StreetPropsCatalog.Piece> Pieces { get; set; } = new();
    }

    public class Piece {
        public string? Class { get; set; }
        public string? Facing { get; set; }
        public float Chance { get; set; }
        public bool Important { get; set; }
    }
}
