/*
 * Tracks per-player integer progress toward declared goals and reacts the first time a value
 * reaches its goal. Declare stores each achievement under "modId/id" and, on the first new
 * declaration, registers a computer app. Init must run to wire the PlayerValues store: default 0,
 * a 0-to-goal range per key, and every change routed to OnChanged. OnChanged raises progress on
 * each change and, on crossing, notifies, pays the reward, runs the unlock callback and raises the
 * unlock event. App reads the same map to draw a list and detail panel.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace SodApi;

/// <summary>
/// Achievements — declared counters or flags with an optional reward.
///
/// <para>Progress is a per-player value.  When it crosses the goal,
/// <c>Unlocked</c> fires, the money is granted, and the Hud announces it.</para>
///
/// <para>All state lives in the PlayerValues store.</para>
/// </summary>
internal static class AchievementsEngine
{
    /// <summary>
    /// Per-player progress for every achievement, addressed by the same "modId/id" key used in the
    /// map below.
    /// </summary>
    internal static readonly PlayerValues Values = new("achievements", "sodapi.achievements");

    /// <summary>
    /// Keys compare case-insensitively, so "Mod/Foo" and "mod/foo" name one achievement; every
    /// access takes a lock on the map itself.
    /// </summary>
    private static readonly Dictionary<string, ModAchievement> _all = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set once the computer app has been registered, so only the first new declaration registers
    /// it.
    /// </summary>
    private static bool _app;

    private static LocalizedText T(string en, string ru)
        => new(en, ("Russian", ru));

    internal static void Init()
    {
        // An unknown key yields null; a known one yields 0 to its goal, so a goal of 10 gives (0,
        // 10).
        Values.Range = k =>
        {
            var a = Find(k);
            return a == null ? null : ((float)0, (float)a.GoalValue);
        };
        Values.Default = _ => 0;
        Values.Changed = OnChanged;
        Values.Init();
    }

    // ——— declaration ———

    internal static ModAchievement Declare(ModContext mod, string id, LocalizedText title,
        LocalizedText description, Action<AchievementBuilder> configure)
    {
        var key = mod.Id + "/" + id;
        // A repeated declaration returns the existing instance and skips configure entirely.
        lock (_all) { if (_all.TryGetValue(key, out var prev)) return prev; }
        var a = new ModAchievement(mod, id, title, description);
        // Configure runs before the achievement is published, so lookups never see it half-built.
        configure?.Invoke(new AchievementBuilder(a));
        lock (_all) _all[key] = a;
        if (!_app)
        {
            _app = true;
            Sod.Content.ComputerApp(Kit.Self, "achievements", T("Achievements", "\u0414\u043e\u0441\u0442\u0438\u0436\u0435\u043d\u0438\u044f"),
                b => b.IconLike("VMail").OnOpen(App));
        }
        return a;
    }

    // ——— lookup ———

    internal static ModAchievement Find(string key)
    {
        if (key == null) return null;
        lock (_all) return _all.TryGetValue(key, out var a) ? a : null;
    }

    internal static List<ModAchievement> All()
    {
        lock (_all) return new List<ModAchievement>(_all.Values);
    }

    // ——— change detection ———

    /// <summary>
    /// Raises progress on every change; once the goal is crossed, announces the unlock,
    /// grants the reward and raises the unlock.
    /// </summary>
    private static void OnChanged(string key, PlayerRef p, float oldF, float nowF)
    {
        var a = Find(key);
        if (a == null || a.Mod.IsDisabled || a.Mod.IsSessionOff) return;

        // Progress is stored as float but judged as rounded integers, so 9.6 counts as 10.
        var oldI = (int)Math.Round(oldF);
        var nowI = (int)Math.Round(nowF);

        var args = new AchievementArgs { Achievement = a, Player = p, Value = nowI }
            .Stamp(Origin.Local, p, true);
        a.ProgressEvent.Raise(args);

        // With goal 10: old 9 and now 10 unlocks; old 10 and now 12 stops here. A value reset
        // below the goal can cross again later.
        if (oldI >= a.GoalValue) return;               // already unlocked
        if (nowI < a.GoalValue) return;                // not there yet

        // The threshold has been crossed.
        var target = p.IsLocal || !Sod.Session.IsMultiplayer ? Audience.Local : Audience.Player(p);
        // Local players, and everyone in single-player, see the notice locally; in multiplayer a
        // remote player gets it sent to them. The text is built lazily, so it resolves in the
        // language current at display time.
        Sod.Hud.Notify(new LocalizedText(() => string.Format(T("Achievement: {0}", "\u0414\u043e\u0441\u0442\u0438\u0436\u0435\u043d\u0438\u0435: {0}").Resolve(), a.Title.Resolve())),
            NotifyStyle.Good, target);

        // Reward — one lump sum.
        if (a.RewardMoney > 0)
            try { new PlayerInfo(p.IsValid ? p : PlayerRef.Local).GiveMoney(a.RewardMoney, true); } catch { }

        // The mod's callback runs through its Site wrapper, labelled with the achievement id.
        if (a.UnlockFn != null)
            a.Mod.Site($"Achievement {a.Id} unlocked").Invoke(() => a.UnlockFn(args));

        // Raised last, after the notice, reward and callback.
        a.UnlockedEvent.Raise(args);
    }

    // ——— the PC screen ———

    private static void App(ComputerScreen s)
    {
        var win = s.Window(T("Achievements", "\u0414\u043e\u0441\u0442\u0438\u0436\u0435\u043d\u0438\u044f"), true);
        var sc = win.Content;

        // Uses the same disabled and session-off filter as OnChanged, so hidden mods neither count
        // nor list.
        var all = All().FindAll(a => !a.Mod.IsDisabled && !a.Mod.IsSessionOff);
        var got = 0;
        foreach (var a in all) if (a.IsUnlocked()) got++;

        // The unlocked count is taken when the screen opens and is not refreshed while it stays
        // open.
        sc.Label(new LocalizedText(() => string.Format(T("Unlocked {0} of {1}", "\u041f\u043e\u043b\u0443\u0447\u0435\u043d\u043e {0} \u0438\u0437 {1}").Resolve(), got, all.Count)),
            0, 0.92f, 1f, 0.08f, size: 8f, align: TextAlignmentOptions.MidlineLeft);

        // With nothing declared only the count label appears and no list or panel is built.
        if (all.Count == 0) return;

        // The list takes the left 42% and the detail panel the right 56%.
        var list = sc.List(0, 0, 0.42f, 0.9f, 0.09f, 8f);
        var detail = sc.Panel(0.44f, 0, 0.56f, 0.9f);

        void Detail(ModAchievement a)
        {
            detail.Clear();
            var unlocked = a.IsUnlocked();
            var desc = new StringBuilder();
            // A hidden, still-locked achievement shows "???" and no description.
            desc.Append("<b>").Append(unlocked || !a.Hidden ? a.Title.Resolve() : "???").Append("</b>\n\n");
            if (unlocked || !a.Hidden) desc.Append(a.Description?.Resolve() ?? "").Append("\n\n");
            desc.Append(unlocked
                ? T("Unlocked", "\u041f\u043e\u043b\u0443\u0447\u0435\u043d\u043e").Resolve()
                : string.Format(T("Progress: {0} / {1}", "\u041f\u0440\u043e\u0433\u0440\u0435\u0441\u0441: {0} / {1}").Resolve(),
                    a.ProgressOf(), a.Goal));
            if (a.Reward > 0) desc.Append('\n').Append(string.Format(
                T("Reward: {0} cr", "\u041d\u0430\u0433\u0440\u0430\u0434\u0430: {0} \u043a\u0440.").Resolve(), a.Reward));
            detail.Text(desc.ToString(), 0.03f, 0.30f, 0.94f, 0.68f, size: 8f);
        }

        foreach (var a in all)
            list.Add(new LocalizedText(() => (a.IsUnlocked() ? "\u2713 " : "\u00b7 ")
                + (a.IsUnlocked() || !a.Hidden ? a.Title.Resolve() : "???")),
                () => Detail(a));
        // Opens with the first achievement's details already shown.
        Detail(all[0]);
    }
}
