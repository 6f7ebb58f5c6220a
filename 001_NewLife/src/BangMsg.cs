namespace NewLife;

/// <summary>An offline citizen's local gunshot, replayed for the watchers within earshot.</summary>
public sealed record BangMsg(float X, float Y, float Z, string Gun);
