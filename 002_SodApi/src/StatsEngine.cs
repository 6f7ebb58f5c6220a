using System;
using System.Collections.Generic;
using UnityEngine;

namespace SodApi;

/// <summary>
/// Per-player tracked stats: a registry of declared stats, change/threshold events, and a periodic
/// drift that moves every value by its rate per elapsed in-game hour at the host.
/// </summary>
internal static class StatsEngine
{
    internal static readonly PlayerValues Values = new("stats", "sodapi.stats");
    private static readonly Dictionary<string, ModStat> _stats = new(StringComparer.OrdinalIgnoreCase);
    private static bool _hud;

    internal static void Init()
    {
        // Undeclared keys get no clamp range and start at 0.
        Values.Range = key => Find(key) is { } s ? (s.MinValue, s.MaxValue) : null;
        Values.Default = key => Find(key)?.StartValue ?? 0f;
        Values.Changed = OnChanged;
        // A Set or Add drifts first, so skipped hours land on the old value. Drift's own changes
        // come back here with its anchor already moved, and find nothing owed.
        Values.Before = Drift;
        // Must stay after the four assignments because Init reads them.
        Values.Init();                                                                 // last: reads every source above
        Kit.Self.Ticks.Every(2.0, "Stats drift", Drift);
        // Re-anchor the drift clock once the world goes away.
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => { _lastMinute = -1; });
    }

    internal static ModStat Declare(ModContext mod, string id, LocalizedText name, Action<StatBuilder>? configure)
    {
        // Keys are "mod id/stat id", so "a" and "hp" give "a/hp". The dictionary compares them
        // case-insensitively.
        var key = mod.Id + "/" + id;
        lock (_stats)
            if (_stats.TryGetValue(key, out var existing)) return existing;             // first declaration wins
        // configure runs outside the lock, so a mod's builder callback never runs while _stats is
        // locked.
        var s = new ModStat(mod, id, name);
        configure?.Invoke(new StatBuilder(s));
        // Clamped after configure, so the builder may set start, min and max in any order.
        s.StartValue = Math.Clamp(s.StartValue, s.MinValue, s.MaxValue);
        lock (_stats) _stats[key] = s;
        // The first HUD stat schedules the build for the main menu. Later ones rebuild, and
        // Rebuild does nothing until the panel exists.
        if (s.HudOn && !_hud)
        {
            _hud = true;
            Sod.Game.MainMenuReady.Once(Kit.Self, _ => StatsHud.Build());
        }
        else if (s.HudOn)
        {
            StatsHud.Rebuild();                                                        // re-lay the bars
        }
        return s;
    }

    internal static ModStat? Find(string? key)
    {
        if (key == null) return null;
        lock (_stats) return _stats.TryGetValue(key, out var s) ? s : null;
    }

    internal static List<ModStat> AllStats() { lock (_stats) return new List<ModStat>(_stats.Values); }

    private static bool Live(ModStat? s) => s != null && !s.Mod.IsDisabled && !s.Mod.IsSessionOff;

    /// <summary>Raw-value observer: raises the stat's <c>.Changed</c> and the crossings of its
    /// registered thresholds. Threshold callbacks are dispatched through the declaring mod here;
    /// host side effects (notify) stay inline.</summary>
    private static void OnChanged(string key, PlayerRef p, float old, float now)
    {
        var s = Find(key);
        if (!Live(s)) return;
        s!.ChangedEvent.Raise(new StatArgs { Stat = s, Player = p, Old = old, Value = now }.Stamp(Origin.Local, p, true));
        foreach (var t in s.ThresholdList)
        {
            // With threshold 50: going from 49 to 50 is rising, 50 to 49 is falling, and 50 to 60
            // crosses nothing.
            var rising = old < t.Value && now >= t.Value;
            var falling = old >= t.Value && now < t.Value;
            if (!(rising || falling)) continue;
            // Every observer is stamped as an incoming change: the host already applied the value,
            // so running the stat's declared consequences again in a callback would double-apply.
            var ev = new StatArgs { Stat = s, Player = p, Old = old, Value = now, Threshold = t, Rising = rising }.Stamp(Origin.Local, p, true);
            if (rising && t.Text != null)
                Sod.Hud.Notify(t.Text, NotifyStyle.Info, p.IsLocal || !Sod.Session.IsMultiplayer ? Audience.Local : Audience.Player(p));
            var fn = rising ? t.Up : t.Down;
            if (fn != null) s.Mod.Site("Stat " + s.Id + " threshold").Invoke(() => fn(ev));
            s.CrossedEvent.Raise(ev);
        }
    }

    private static long _lastMinute = -1;

    private static void Drift()
    {
        if (!GameState.WorldReady || !Sod.Session.IsAuthority) return;   // host drifts every value
        long now = Sod.Time.Now.AbsoluteMinute;
        // A backwards jump means the load restored the whole session clock rather than just
        // playing time passing: re-anchor so a 48-hour drift doesn't chew through the bars, and
        // let the provider's Restore keep the persisted values.
        if (_lastMinute < 0 || now < _lastMinute) { _lastMinute = now; return; }
        // The anchor moves before any stat is touched. A rate callback that fails still uses up
        // these minutes.
        long minutes = now - _lastMinute;
        if (minutes <= 0) return;
        _lastMinute = now;
        // Example: a rate of 3 per hour over 90 minutes adds 3 * 90 / 60 = 4.5.
        if (minutes > TimeCalendar.MinutesPerDay) minutes = TimeCalendar.MinutesPerDay;   // at most one in-game day per drift
        foreach (var s in AllStats())
        {
            if (!Live(s)) continue;
            if (s.Rate == 0f && s.RateFn == null) continue;
            foreach (var p in Players())
            {
                var rate = s.Rate;
                // When RateFn fails, TryInvoke returns false and this player is skipped for this
                // drift.
                if (s.RateFn == null || s.Mod.Site("Stat " + s.Id + " rate").TryInvoke(() => s.RateFn(p), out rate))
                    if (rate != 0f) Values.Change(Kit.Self, p, s.Key, rate * minutes / 60f, add: true, fallback: s.StartValue);
            }
        }
    }

    internal static IEnumerable<PlayerRef> Players()
    {
        // Single player drifts only the local player.
        if (!Sod.Session.IsMultiplayer) { yield return PlayerRef.Local; yield break; }
        foreach (var p in Sod.Session.Players) yield return p;
    }
}
