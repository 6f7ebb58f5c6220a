/*
 * A street piece's piece.json is deserialized into this class; the property initializers supply
 * the values for keys the file leaves out.
 */
namespace CustomBuildings.Shared;

/// <summary>One custom street piece, as written in its <c>piece.json</c>.</summary>
public class StreetPieceDef {
    public bool Only { get; set; }
    public int PictureTurn { get; set; }
    public bool PictureMirror { get; set; }
    public int Format { get; set; } = 1;
    public string Id { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Loading skips the piece when Section is not one of StreetSections.All.
    /// </summary>
    public string Section { get; set; } = "streetLong";
    public int Copies { get; set; } = 1;
    public string StartedFrom { get; set; } = "";
    public EdgeModelInfo Model { get; set; } = new EdgeModelInfo();
    public string Notes { get; set; } = "";
}
