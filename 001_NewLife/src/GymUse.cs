namespace NewLife;

/// <summary>A player's gym use, told to each other player near the place.</summary>
public sealed record GymUse(string Data);
