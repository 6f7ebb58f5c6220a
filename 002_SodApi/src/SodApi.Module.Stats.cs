using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SodApi;

#region Per-mod facade

/// <summary>Deals in player stats: anything between a number and a hidden meter — from a hunger bar
/// to a meter visible to no one.</summary>
public sealed class ModStats
{
    private readonly ModContext _mod;

    internal ModStats(ModContext mod) => _mod = mod;

    /// <summary>Declare a stat. The builder is the whole configuration; omit it for a plain meter
    /// that starts at zero.
    /// <code>
    /// var fear = Stats.Stat("fear", new LocalizedText("Fear"), s => s
    ///     .Range(0, 100)
    ///     .PerHour(-3f)                   // it settles by itself
    ///     .Hud(Color.red)                 // a bar on the HUD
    ///     .Text(v => v >= 60 ? "PANIC" : null)
    ///     .Threshold(60f, notice: new LocalizedText("PANIC!"), rising: _ => { }));
    /// </code></summary>
    public ModStat Stat(string id, LocalizedText name, Action<StatBuilder>? configure = null)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("A stat id is required.", nameof(id));

        // The id is trimmed here and in Get, so padding does not create a second stat. A null name
        // shows the id.
        return StatsEngine.Declare(_mod, id.Trim(), name ?? new LocalizedText(id), configure);
    }

    /// <summary>A stat by its id; null when there is no such one.</summary>
    public ModStat? Get(string id)
        => string.IsNullOrWhiteSpace(id) ? null : StatsEngine.Find(_mod.Id + "/" + id.Trim());
}

#endregion

#region Stat

/// <summary>One mark on a stat's scale — a value that something happens at: an optional notice and
/// callbacks for crossing it upwards and downwards.</summary>
public sealed class StatThreshold
{
    internal StatThreshold(float value, LocalizedText? text, Action<StatArgs>? up, Action<StatArgs>? down)
    {
        Value = value;
        Text = text;
        Up = up;
        Down = down;
    }

    /// <summary>The value the mark is at.</summary>
    public float Value { get; }

    /// <summary>What the player is told when it is crossed, if anything.</summary>
    public LocalizedText? Text { get; }

    internal Action<StatArgs>? Up { get; }
    internal Action<StatArgs>? Down { get; }
}

/// <summary>
/// One stat: a number that belongs to one save and one player — from a hunger bar the player sees to a
/// meter no one is shown — with the numbers it stays between (<see cref="StatBuilder.Range"/>), where it
/// goes alone (<see cref="StatBuilder.PerHour(float)"/>) and what is written where it lands
/// (<see cref="StatBuilder.Text"/>).
/// </summary>
public sealed class ModStat
{
    // Written while declaring, read afterwards.
    internal float MinValue, StartValue, Rate;
    /// <summary>
    /// The function overload of PerHour sets RateFn and the number overload sets Rate; both fields
    /// are kept.
    /// </summary>
    internal Func<PlayerRef, float>? RateFn;
    internal bool HudOn;
    internal Color HudColor = new(1f, 0.64f, 0.72f, 1f);
    /// <summary>
    /// Negative infinity means the bar shows at every value.
    /// </summary>
    internal float HudFrom = float.NegativeInfinity;
    internal Func<float, string>? Format;
    /// <summary>
    /// With MinValue and StartValue both at 0, a stat declared without Range or Start runs from 0
    /// to 100 and begins at 0.
    /// </summary>
    internal float MaxValue = 100f;
    /// <summary>
    /// StatBuilder.Threshold keeps this list ascending.
    /// </summary>
    internal readonly List<StatThreshold> ThresholdList = new();
    internal readonly SodEvent<StatArgs> ChangedEvent = new("Stats.Changed");
    internal readonly SodEvent<StatArgs> CrossedEvent = new("Stats.Crossed");

    internal ModStat(ModContext mod, string id, LocalizedText name)
    {
        Mod = mod;
        Id = id;
        Name = name;
    }

    /// <summary>The mod that owns the stat.</summary>
    public ModContext Mod { get; }

    /// <summary>The local identifier.</summary>
    public string Id { get; }

    /// <summary>"owner/Id", what a save keeps it under.</summary>
    public string Key => Mod.Id + "/" + Id;

    /// <summary>The stat's name.</summary>
    public LocalizedText Name { get; }

    /// <summary>The lowest the stat can be.</summary>
    public float Min => MinValue;

    /// <summary>The highest the stat can be.</summary>
    public float Max => MaxValue;

    /// <summary>Where a player it has not been written for stands with it.</summary>
    public float Start => StartValue;

    /// <summary>The stat's thresholds, ascending.</summary>
    public IReadOnlyList<StatThreshold> Thresholds => ThresholdList;

    /// <summary>The stat of a player — the local one unless told otherwise.</summary>
    public float Get(PlayerRef player = default)
        => StatsEngine.Values.Get(player.IsValid ? player : PlayerRef.Local, Key, StartValue);

    /// <summary>Where the stat of a player stands, 0 at the bottom of its range and 1 at the top.</summary>
    public float Fraction(PlayerRef player = default)
        => MaxValue > MinValue ? (Get(player) - MinValue) / (MaxValue - MinValue) : 0f;

    /// <summary>Set the stat of a player to a value (held on its range). Returns whether it took — a
    /// client sends it to the host.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Set(float value, PlayerRef player = default)
        => StatsEngine.Values.Change(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()),
            player.IsValid ? player : PlayerRef.Local, Key, value, false, StartValue);

    /// <summary>Change the stat of a player by a delta (saturating at its range). Returns whether it took.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Add(float delta, PlayerRef player = default)
        => StatsEngine.Values.Change(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()),
            player.IsValid ? player : PlayerRef.Local, Key, delta, true, StartValue);

    /// <summary>Raised when anything moves the stat. Args: <see cref="StatArgs"/>.</summary>
    public SodEvent<StatArgs> Changed { get => ChangedEvent; set { } }

    /// <summary>Raised when the value moves across a threshold. Args: <see cref="StatArgs"/>,
    /// whose <see cref="StatArgs.Threshold"/> is the mark and whose <see cref="StatArgs.Rising"/> the direction.</summary>
    public SodEvent<StatArgs> Crossed { get => CrossedEvent; set { } }

    /// <inheritdoc />
    public override string ToString() => "ModStat(" + Key + ")";
}

/// <summary>A change of a stat.</summary>
public sealed class StatArgs : SodEventArgs
{
    internal StatArgs() { }

    /// <summary>The stat that moved.</summary>
    public ModStat Stat { get; internal set; } = null!;

    /// <summary>The player whose copy it is.</summary>
    public PlayerRef Player { get; internal set; }

    /// <summary>The value before.</summary>
    public float Old { get; internal set; }

    /// <summary>The value now.</summary>
    public float Value { get; internal set; }

    /// <summary>The mark that was crossed, when this change crossed one.</summary>
    public StatThreshold? Threshold { get; internal set; }

    /// <summary>True when the value rose through <see cref="Threshold"/>.</summary>
    public bool Rising { get; internal set; }
}

/// <summary>Declares a stat.</summary>
public sealed class StatBuilder
{
    private readonly ModStat _s;

    internal StatBuilder(ModStat s) => _s = s;

    /// <summary>The range the stat is held between. Zero is a fine bottom.</summary>
    public StatBuilder Range(float min, float max) { _s.MinValue = Math.Min(min, max); _s.MaxValue = Math.Max(min, max); return this; }

    /// <summary>Where a player stands to begin with.</summary>
    public StatBuilder Start(float value) { _s.StartValue = value; return this; }

    /// <summary>How it moves on its own, per hour — negative for a stat that drains, as hunger does.</summary>
    public StatBuilder PerHour(float delta) { _s.Rate = delta; return this; }

    /// <summary>Per hour as a function of the player — when the drain is someone else's rule.</summary>
    public StatBuilder PerHour(Func<PlayerRef, float> delta) { _s.RateFn = delta; return this; }

    /// <summary>Show the stat on the HUD as a bar, in the given colour, from the given value on.</summary>
    public StatBuilder Hud(Color? color = null, float showFrom = float.NegativeInfinity)
    {
        _s.HudOn = true;
        // Calling Hud again replaces showFrom. Leaving showFrom out resets it to negative
        // infinity, so the bar shows across the whole range.
        _s.HudFrom = showFrom;
        // Without a colour, the earlier colour, or the default, is kept.
        if (color.HasValue) _s.HudColor = color.Value;

        return this;
    }

    /// <summary>What to show for the stat's value. Anything it does not write is shown as a number.</summary>
    public StatBuilder Text(Func<float, string> format) { _s.Format = format; return this; }

    /// <summary>A mark on the scale — what happens when the value comes to it, rising or falling.
    /// The notice is what the player is told.</summary>
    public StatBuilder Threshold(float value, LocalizedText? notice = null,
        Action<StatArgs>? rising = null, Action<StatArgs>? falling = null)
    {
        var t = new StatThreshold(value, notice, rising, falling);
        _s.ThresholdList.Add(t);
        // The list is re-sorted on every add, so Thresholds stays ascending whatever order the
        // marks were declared in. Marks with equal values both stay; nothing is merged.
        _s.ThresholdList.Sort((a, b) => a.Value.CompareTo(b.Value));

        return this;
    }
}

#endregion
