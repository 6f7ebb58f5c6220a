namespace NewLife;

/// <summary>A player gunshot server-stamped, for replay to others.</summary>
public sealed record ShotMsg(
    int CitizenId, float Frac,
    float Px, float Py, float Pz, float Dx, float Dy, float Dz);
