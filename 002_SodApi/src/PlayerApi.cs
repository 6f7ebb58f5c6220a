namespace SodApi;

/// <summary>One of the mods' illegal statuses on the player.</summary>
public sealed class IllegalModifier
{
    internal IllegalModifier(string modId, string key, LocalizedText text, IllegalKind kind, long untilMinute)
    {
        // Null ids and keys become empty strings.
        ModId = modId ?? "";
        Key = key ?? "";
        Text = text ?? new LocalizedText(Key);
        Kind = kind;
        // A negative minute means untimed and becomes null.
        Until = untilMinute < 0 ? null : GameDate.FromAbsoluteMinute(untilMinute);
    }

    public string ModId { get; }
    public string Key { get; }
    public LocalizedText Text { get; }
    public IllegalKind Kind { get; }
    public GameDate? Until { get; }
    public bool IsTimed => Until != null;
    /// <summary>
    /// Null when untimed. Once the deadline has passed it stays at zero and never goes negative.
    /// </summary>
    public GameSpan? Remaining => Until is { } u ? u - Sod.Time.Now is { } left && left > GameSpan.Zero ? left : GameSpan.Zero : null;

    public override string ToString() => $"{ModId}/{Key} ({Kind}{(Until is { } u ? ", until " + u.ToString("f") : "")})";
}

/// <summary>
/// A change to the player's illegal modifiers. <see cref="WasIllegal"/> and
/// <see cref="IsIllegal"/> bracket the vanilla state change it made — read the latter for the
/// state the player is in now.
/// </summary>
public sealed class IllegalModifierArgs : SodEventArgs
{
    internal IllegalModifierArgs() { }

    /// <summary>Always the local player.</summary>
    public PlayerRef Player { get; internal set; }
    public IllegalModifier Modifier { get; internal set; } = null!;
    public IllegalModifierChange Change { get; internal set; }
    public bool WasIllegal { get; internal set; }
    public bool IsIllegal { get; internal set; }
    /// <summary>True when this change flipped <see cref="IsIllegal"/>.</summary>
    public bool Flipped => WasIllegal != IsIllegal;
}
