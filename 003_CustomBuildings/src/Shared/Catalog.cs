namespace CustomBuildings.Shared;

/// <summary><c>Export/catalog.json</c>: what the game has, for the editor.</summary>
public class Catalog
{
    public string GameVersion { get; set; } = "";
    public List<string> Floors { get; set; } = new();
    public List<CatalogBuilding> Buildings { get; set; } = new();
    public List<string> AddressPresets { get; set; } = new();
    public List<string> DoorPairPresets { get; set; } = new();
    public List<string> LayoutConfigurations { get; set; } = new();
    public List<string> RoomConfigurations { get; set; } = new();
    public List<string> RoomTypePresets { get; set; } = new();
    /// <summary>Wall preset id → its name.</summary>
    public Dictionary<string, string> WallPresetNames { get; set; } = new();
    /// <summary>Room type (configuration) → the kind of room it goes into.</summary>
    public Dictionary<string, string> RoomConfigKinds { get; set; } = new();
    /// <summary>Address type (layout) → its kinds of room.</summary>
    public Dictionary<string, List<string>> LayoutRooms { get; set; } = new();
    public List<CatalogPlace> Places { get; set; } = new();
    public List<CatalogFurniture> Furniture { get; set; } = new();
}

public class CatalogBuilding
{
    public string PresetName { get; set; } = "";
    public int FloorCount { get; set; }
    public string Zone { get; set; } = "";
    public bool NonEnterable { get; set; }
    public bool Boundary { get; set; }
    public bool Custom { get; set; }
    public string Stairwell { get; set; } = "";
    public bool StairwellHasLift { get; set; }
    public string LargeStairwell { get; set; } = "";
    public bool LargeStairwellHasLift { get; set; }
    public List<FloorLayoutDef> FloorLayouts { get; set; } = new();
    public List<FloorLayoutDef> BasementLayouts { get; set; } = new();
}

/// <summary>How many floors use one setting, and the floor plans it picks from.</summary>
public class FloorLayoutDef
{
    public int Floors { get; set; }
    public List<string> Blueprints { get; set; } = new();
}

public class CatalogPlace
{
    public string Name { get; set; } = "";
    public int MinFloor { get; set; }
    public int MaxFloor { get; set; }
    public string Company { get; set; } = "";
    /// <summary>One of the mod's own places.</summary>
    public bool Custom { get; set; }
    /// <summary>Added by another mod.</summary>
    public bool FromMod { get; set; }
    public List<CatalogPlaceRoom> Rooms { get; set; } = new();
    public List<string> Fits { get; set; } = new();
    public List<string> OnlyIn { get; set; } = new();
}

public class CatalogPlaceRoom
{
    public string Kind { get; set; } = "";
    public string Room { get; set; } = "";
}

public class CatalogFurniture
{
    public string Name { get; set; } = "";
    public bool FromMod { get; set; }
    public string Group { get; set; } = "";
    public List<string> Classes { get; set; } = new();
    /// <summary>Width and depth in cells, at least 1.</summary>
    public int W { get; set; }
    public int D { get; set; }
    public bool Wall { get; set; }
    public bool Ceiling { get; set; }
    public bool Tall { get; set; }
}

/// <summary><c>model.json</c> beside an exported model.</summary>
public class ModelInfo
{
    public string Preset { get; set; } = "";
    public string GameVersion { get; set; } = "";
    public int ExportFormat { get; set; }
    public List<ModelPart> Parts { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    /// <summary>Bounds in the file's frame (x, y, z).</summary>
    public float[] Min { get; set; } = new float[3];
    public float[] Max { get; set; } = new float[3];
}

public class ModelPart
{
    public string Name { get; set; } = "";
    public int Vertices { get; set; }
    public int Triangles { get; set; }
}
