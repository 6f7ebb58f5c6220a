namespace SodApi;

/// <summary>Raised as the game clock moves forward.</summary>
public sealed class TimeTickArgs : SodEventArgs
{
    /// <summary>
    /// The constructor and setters are internal, so only this assembly creates and fills these args
    /// and handlers only read them.
    /// </summary>
    internal TimeTickArgs() { }
    /// <summary>Previous observed time.</summary>
    public GameDate Previous { get; internal set; }
    /// <summary>Current observed time.</summary>
    public GameDate Current { get; internal set; }
    public int Elapsed { get; internal set; }
    public bool IsCatchUp { get; internal set; }
}

/// <summary>Fired when the clock moves without the ordinary running of time.</summary>
public sealed class TimeJumpArgs : SodEventArgs
{
    /// <summary>
    /// As with TimeTickArgs, only this assembly creates and fills these args.
    /// </summary>
    internal TimeJumpArgs() { }
    public GameDate From { get; internal set; }
    public GameDate To { get; internal set; }
    public GameSpan Delta { get; internal set; }
    public bool IsBackwards { get; internal set; }
    /// <summary>True when the jump marks the start of a world.</summary>
    public bool IsWorldStart { get; internal set; }
}

/// <summary>Fired when the game's pause state changes. It is raised for the change itself, not for each frame spent paused.</summary>
public sealed class PauseArgs : SodEventArgs
{
    /// <summary>
    /// Only this assembly creates and fills these args.
    /// </summary>
    internal PauseArgs() { }
    /// <summary>Pause state.</summary>
    public bool IsPaused { get; internal set; }
    /// <summary>The game time of the change.</summary>
    public GameDate At { get; internal set; }
}

/// <summary>Fired when the game's time-of-day speed setting changes. It is raised for the change itself, not for each frame that already uses it.</summary>
public sealed class SpeedChangedArgs : SodEventArgs
{
    /// <summary>
    /// Only this assembly creates and fills these args.
    /// </summary>
    internal SpeedChangedArgs() { }
    /// <summary>Previous speed.</summary>
    public GameSpeed Previous { get; internal set; }
    public GameSpeed Current { get; internal set; }
    /// <summary>The previous speed multiplier.</summary>
    public float PreviousMultiplier { get; internal set; }
    public float Multiplier { get; internal set; }
}
