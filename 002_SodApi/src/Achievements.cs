/*
 * Declares per-mod achievements and tracks each player's progress toward them. ModAchievements
 * creates and looks them up through AchievementsEngine under the key "modId/id". A ModAchievement
 * holds its goal, reward, hidden flag and unlock handler, and reads progress for a player from
 * AchievementsEngine.Values under that key; it counts as unlocked once progress reaches the goal.
 * Add, Unlock and Reset resolve the calling mod from the calling assembly before writing.
 * AchievementBuilder sets these fields fluently, and Count wires events to Add.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SA = SodApi.Net.Abstractions;

namespace SodApi;

public sealed class ModAchievements
{
    private readonly ModContext _mod;
    internal ModAchievements(ModContext mod) { _mod = mod; }

    public ModAchievement Achievement(string id, LocalizedText title, LocalizedText description = null, Action<AchievementBuilder> configure = null)
    {
        // The id is trimmed before it is declared, so " a " and "a" name the same achievement. A
        // null title falls back to a LocalizedText made from the id and an empty pair array.
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("An achievement id is required.", nameof(id));
        return AchievementsEngine.Declare(_mod, id.Trim(), title ?? new LocalizedText(id, Array.Empty<(string, string)>()), description, configure);
    }

    public ModAchievement Get(string id)
    {
        // Builds the same key as ModAchievement.Key; for mod "foo", Get(" bar ") looks up
        // "foo/bar". A null or blank id returns null without asking the engine.
        return string.IsNullOrWhiteSpace(id) ? null : AchievementsEngine.Find(_mod.Id + "/" + id.Trim());
    }
}

/// <summary>The object <see cref="ModAchievements.Achievement"/> gives back.</summary>
public sealed class ModAchievement
{
    /// <summary>
    /// Holds the subscriptions that Count creates.
    /// </summary>
    internal readonly List<IDisposable> Subs = new List<IDisposable>();
    internal readonly SodEvent<AchievementArgs> UnlockedEvent = new SodEvent<AchievementArgs>("Achievements.Unlocked", null, null);
    internal readonly SodEvent<AchievementArgs> ProgressEvent = new SodEvent<AchievementArgs>("Achievements.Progress", null, null);
    /// <summary>
    /// Defaults to 1, so an achievement configured without Goal unlocks as soon as its progress
    /// reaches 1.
    /// </summary>
    internal int GoalValue = 1;
    internal int RewardMoney;
    internal bool IsHidden;
    internal Action<AchievementArgs> UnlockFn;

    internal ModAchievement(ModContext mod, string id, LocalizedText title, LocalizedText description)
    {
        Mod = mod; Id = id; Title = title; Description = description;
    }

    public ModContext Mod { get; }
    public string Id { get; }
    public string Key => Mod.Id + "/" + Id;
    public LocalizedText Title { get; }
    public LocalizedText Description { get; }
    public int Goal => GoalValue;
    public int Reward => RewardMoney;
    public bool Hidden => IsHidden;

    /// <summary>Progress for <paramref name="player"/>, default the local one.</summary>
    public int ProgressOf(PlayerRef player = default)
    {
        // A default or invalid player falls back to PlayerRef.Local. The stored float is rounded
        // half to even, so 2.5 reads as 2 and 3.5 reads as 4.
        return (int)Math.Round(AchievementsEngine.Values.Get(player.IsValid ? player : PlayerRef.Local, Key, 0f));
    }

    /// <summary>
    /// With goal 5, progress 5 counts as unlocked and 4 does not.
    /// </summary>
    public bool IsUnlocked(PlayerRef player = default) => ProgressOf(player) >= GoalValue;

    /// <summary>Adds to the progress.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Add(int amount = 1, PlayerRef player = default)
    {
        // NoInlining keeps this frame intact so that GetCallingAssembly reports the caller's
        // assembly, which is then mapped to that caller's mod.
        return Add(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), amount, player);
    }

    /// <summary>Adds to the progress on behalf of <paramref name="mod"/>.</summary>
    internal bool Add(ModContext mod, int amount, PlayerRef player)
    {
        // Zero or negative amounts, and already unlocked achievements, return false without
        // writing. A single Add can still overshoot the goal: with goal 3 and progress 2, Add(5)
        // passes 5.
        if (amount <= 0 || IsUnlocked(player)) return false;
        return AchievementsEngine.Values.Change(mod, player.IsValid ? player : PlayerRef.Local, Key, amount, true, 0f);
    }

    /// <summary>Completes it now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Unlock(PlayerRef player = default)
    {
        if (IsUnlocked(player)) return false;
        var mod = ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly());
        // Unlike Add, this passes GoalValue with the flag false.
        return AchievementsEngine.Values.Change(mod, player.IsValid ? player : PlayerRef.Local, Key, GoalValue, false, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Reset(PlayerRef player = default)
    {
        // There is no unlocked check here, so Reset writes 0 whatever the current progress is.
        var mod = ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly());
        return AchievementsEngine.Values.Change(mod, player.IsValid ? player : PlayerRef.Local, Key, 0f, false, 0f);
    }

    /// <summary>Unlocked.</summary>
    public SodEvent<AchievementArgs> Unlocked { get => UnlockedEvent; set { } }
    /// <summary>Progress changed.</summary>
    public SodEvent<AchievementArgs> Progress { get => ProgressEvent; set { } }

    public override string ToString() => "ModAchievement(" + Key + ")";
}

public sealed class AchievementArgs : SodEventArgs
{
    internal AchievementArgs() { }
    public ModAchievement Achievement { get; internal set; }
    public PlayerRef Player { get; internal set; }
    /// <summary>The value after the change.</summary>
    public int Value { get; internal set; }
}

public sealed class AchievementBuilder
{
    private readonly ModAchievement _a;
    internal AchievementBuilder(ModAchievement a) { _a = a; }

    /// <summary>
    /// Each builder method writes straight into the achievement and returns this, so calls can be
    /// chained.
    /// </summary>
    public AchievementBuilder Goal(int amount)
    {
        // Goal(0) and Goal(-3) both become 1.
        _a.GoalValue = Math.Max(1, amount);
        return this;
    }

    public AchievementBuilder Reward(int crows)
    {
        // Reward(-10) becomes 0.
        _a.RewardMoney = Math.Max(0, crows);
        return this;
    }

    public AchievementBuilder Hidden()
    {
        _a.IsHidden = true;
        return this;
    }

    public AchievementBuilder OnUnlocked(Action<AchievementArgs> handler)
    {
        // Only one handler is kept; a later call replaces the earlier one.
        _a.UnlockFn = handler;
        return this;
    }

    /// <summary>Adds <paramref name="amount"/> for the player <paramref name="who"/> picks each time <paramref name="ev"/> fires and <paramref name="when"/> allows it.</summary>
    public AchievementBuilder Count<T>(SodEvent<T> ev, Func<T, PlayerRef> who, Func<T, bool> when = null, int amount = 1)
    {
        // A null event or selector leaves the builder unchanged, and no error is raised.
        if (ev == null || who == null) return this;
        var achievement = _a;
        _a.Subs.Add(ev.Subscribe(achievement.Mod, e =>
        {
            // These flags are checked each time the event fires, not at subscription time.
            if (achievement.Mod.IsDisabled || achievement.Mod.IsSessionOff) return;
            if (when != null && !when(e)) return;
            var player = who(e);
            // Uses the internal overload with the achievement's own mod, because the calling
            // assembly inside an event callback would not identify that mod. Invalid players are
            // skipped.
            if (player.IsValid) achievement.Add(achievement.Mod, amount, player);
        }, Run.Always));
        return this;
    }
}
