using System.Collections.Generic;

namespace CustomBuildings.Shared;

/// <summary>Options for an edge piece's model folder. Kept while off so the
/// settings survive untick and retick.</summary>
public class EdgeModelInfo
{
    /// <summary>The folder inside the piece's folder that holds the model files.</summary>
    public const string Folder = "model";

    /// <summary>Editors mostly export Z as height; turn on if your model lies on its front (tall wall, tiny footprint).</summary>
    public bool SwapYZ { get; set; }

    /// <summary>Untick to leave out the game's own wall and use only yours.</summary>
    public bool KeepGameWall { get; set; }

    /// <summary>The model file in the folder.</summary>
    public string Obj { get; set; } = "model.obj";

    /// <summary>The material file in the folder.</summary>
    public string Mtl { get; set; } = "model.mtl";

    /// <summary>How big yours is next to the game's.</summary>
    public float Scale { get; set; } = 1f;

    /// <summary>What the last check of the model found.</summary>
    public List<string> CheckReport { get; set; } = new();

    public EdgeModelInfo Clone()
    {
        // MemberwiseClone would leave both objects on one CheckReport list, so the copy gets its
        // own list.
        var copy = (EdgeModelInfo)MemberwiseClone();
        // The ?? covers a null list, such as one read from JSON, and gives the copy an empty list
        // instead.
        copy.CheckReport = new List<string>(CheckReport ?? new List<string>());
        return copy;
    }
}
