namespace NewLife;

/// <summary>
/// The per-citizen skills, hobby records and cooldowns.
/// </summary>
public sealed class HobbyState
{
    /// <summary>Casts with the rod, ever.</summary>
    public int BaitCasts { get; set; }
    /// <summary>Fishing skill, 0–100.</summary>
    public int FishingSkill { get; set; }
    /// <summary>Fish caught, ever.</summary>
    public int Catches { get; set; }
    /// <summary>The biggest catch, in kg.</summary>
    public float BiggestKg { get; set; }
    /// <summary>The name of the biggest catch.</summary>
    public string BiggestName { get; set; } = "";
    /// <summary>The species caught so far — the "new species" test.</summary>
    public List<string> Species { get; set; } = new();
    /// <summary>
    /// Starts at -1, a value no day count from zero can hold, so a fresh record never equals a real
    /// day stamp.
    /// </summary>
    public long PassDay { get; set; } = -1;

    /// <summary>Fitness, 0–100.</summary>
    public int Fitness { get; set; }
    /// <summary>Lifts at the gym, ever.</summary>
    public int Workouts { get; set; }
    /// <summary>Strength, 0–100.</summary>
    public int Strength { get; set; }
    /// <summary>Stamina, 0–100.</summary>
    public int Stamina { get; set; }
    /// <summary>The last hour a lift was stepped, in hours.</summary>
    public long LastWorkoutHour { get; set; } = -1;
    /// <summary>The milestone of <see cref="Workouts"/> reached, so only new ones count.</summary>
    public int FitnessMilestone { get; set; }

    /// <summary>Music skill, 0–100.</summary>
    public int MusicSkill { get; set; }
    /// <summary>The last hour a set was stepped through.</summary>
    public long LastSetHour { get; set; } = -1;
    /// <summary>Stealth, 0–100.</summary>
    public int Stealth { get; set; }

    /// <summary>Lockpicking, 0–100.</summary>
    public int Lockpicking { get; set; }

    /// <summary>Sets played, ever.</summary>
    public int Sets { get; set; }
    /// <summary>Tips left in the hat, ever.</summary>
    public int Tips { get; set; }
    /// <summary>The day each crafting bench was last used, by the blueprint it ran.</summary>
    public Dictionary<string, long> TrainedDay { get; set; } = new();

    /// <summary>The hour each crafting bench was last used, by the blueprint.</summary>
    public Dictionary<string, long> TrainedHour { get; set; } = new();

    /// <summary>
    /// Starts at -1 like PassDay, so a new record holds no real day until one is written.
    /// </summary>
    public long FadeDay { get; set; } = -1;
}
