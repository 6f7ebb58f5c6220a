/*
 * NewsEngine stores mod-published newspaper stories and a ticker script in the "news" save slot,
 * and shows them in the game. A Harmony postfix on the newspaper's UpdateText(bool) is installed
 * once, either when the main menu is ready or on the first refresh. Publish, SetTicker and Remove
 * change the slot only on the authority once the world is ready. Each change fires the slot's
 * Changed event, which calls Refresh; Refresh reruns UpdateText so the postfix writes the live
 * stories onto the page again. A computer app lists every stored story, newest first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace SodApi;

/// <summary>
/// The in-game newspaper as a channel for mods. A postfix on the game's own
/// <see cref="NewspaperController"/>.UpdateText(bool) puts the newest live story of each slot on the
/// page for the days it runs, and sends the ticker script (or else the main headline) to the news
/// ticker. Stories are kept in the save; <see cref="PatchOk"/> tells whether the hook landed.
/// </summary>
internal static class NewsEngine
{
    internal sealed class StoryDto
    {
        public int I { get; set; }
        public string M { get; set; } = "";
        public Dictionary<string, string> H { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> B { get; set; } = new Dictionary<string, string>();
        public int S { get; set; }
        public long D { get; set; }
        public int N { get; set; } = 1;
        public bool F { get; set; }
    }

    /// <summary>
    /// The whole saved paper. L holds stories oldest first, because Publish appends and trims from
    /// the front. T is the ticker script and Td the day it was set. Next is the next story id.
    /// </summary>
    internal sealed class PaperDto
    {
        public List<StoryDto> L { get; set; } = new List<StoryDto>();
        public Dictionary<string, string>? T { get; set; }
        public long Td { get; set; } = -1; // the ticker's day
        public int Next { get; set; } = 1;
    }

    /// <summary>
    /// The story list is capped at 60 entries, dropping the oldest first. Each language string is
    /// cut to 2000 characters by Cap.
    /// </summary>
    private const int MaxStories = 60;
    private const int MaxText = 2000;

    /// <summary>
    /// Assigned in Init; the readers guard with ?. so they return nothing before then.
    /// </summary>
    private static SaveSlot<PaperDto> _slot = null!;
    internal static bool PatchOk;
    /// <summary>
    /// Set before the patch attempt, so a failed patch is never retried; only PatchOk says whether
    /// it worked.
    /// </summary>
    private static bool _patched;
    /// <summary>
    /// The last text sent to the ticker, so the same text is not pushed again; it is cleared on
    /// world unload so the next world sends it afresh.
    /// </summary>
    private static string? _lastTicker;

    internal static readonly SodEvent<NewsArgs> PublishedEvent = new SodEvent<NewsArgs>("News.Published");

    private static LocalizedText T(string en, string ru) => new LocalizedText(en, ("Russian", ru));

    /// <summary>
    /// Wires the slot and game events. The archive app appears only while at least one story is
    /// stored.
    /// </summary>
    internal static void Init()
    {
        _slot = Kit.Self.Save.Slot<PaperDto>("news", () => new PaperDto(), 1);
        _slot.Changed.Subscribe(Kit.Self, _ => Refresh());
        Sod.Game.MainMenuReady.Once(Kit.Self, _ => EnsurePatch());
        Sod.Game.WorldReady.Subscribe(Kit.Self, _ =>
        {
            var p = _slot.Value;
            // A fresh world only refreshes the page if the save holds stories or a ticker script.
            if (p != null && (p.L.Count > 0 || p.T != null)) Refresh();
        });
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => _lastTicker = null);
        Sod.Content.ComputerApp(Kit.Self, "news", T("Herald archive", "Архив газеты"), b =>
            b.Where(_ => (_slot?.Value?.L?.Count ?? 0) > 0).IconLike("VMail").OnOpen(Archive));
    }

    private static void EnsurePatch()
    {
        if (_patched) return;
        _patched = true;
        try
        {
            // Matches exactly the public instance UpdateText taking one bool.
            var target = typeof(NewspaperController).GetMethod("UpdateText", BindingFlags.Instance | BindingFlags.Public,
                null, new[] { typeof(bool) }, null);
            var postfix = typeof(NewsEngine).GetMethod(nameof(UpdateTextPostfix), BindingFlags.Static | BindingFlags.NonPublic);
            var r = Kit.Self.Patch.Method(target, null, new HarmonyMethod(postfix), null, null, PatchOptions.None);
            PatchOk = r.Ok;
            if (!r.Ok)
                Kit.Log?.LogWarning($"News: the newspaper can't be changed on this game build ({r.Outcome} {r.Detail}).");
        }
        catch (Exception e)
        {
            Kit.Log?.LogWarning("News: " + Guard.Unwrap(e).Message);
        }
    }

    /// <summary>
    /// The "" key holds the default text: the resolved string for dynamic text, fixed at publish
    /// time, or else the English text. Static text also adds each translation under its language
    /// key. Null gives an empty dictionary, which Pick turns into "".
    /// </summary>
    internal static Dictionary<string, string> Pack(LocalizedText? t)
    {
        var d = new Dictionary<string, string>();
        if (t == null) return d;
        d[""] = Cap(t.IsDynamic ? t.Resolve() : t.English);
        if (!t.IsDynamic)
            foreach (var kv in t.Translations)
                d[kv.Key] = Cap(kv.Value);
        return d;
    }

    private static string Cap(string? s)
    {
        if (s == null) return "";
        return s.Length <= MaxText ? s : s.Substring(0, MaxText);
    }

    /// <summary>
    /// Looks up an exact language key first, then a case-insensitive match (current language
    /// "russian" finds key "Russian"), then the "" default, and finally returns "".
    /// </summary>
    internal static string Pick(Dictionary<string, string>? d)
    {
        if (d == null) return "";
        if (d.TryGetValue(LocalizedText.CurrentLanguage, out var v)) return v ?? "";
        foreach (var kv in d)
            if (string.Equals(kv.Key, LocalizedText.CurrentLanguage, StringComparison.OrdinalIgnoreCase))
                return kv.Value ?? "";
        return d.TryGetValue("", out v) ? v ?? "" : "";
    }

    /// <summary>Put a story in the paper for <paramref name="days"/> days (1 to 30). Host only.</summary>
    internal static NewsStory? Publish(ModContext mod, LocalizedText headline, LocalizedText? body, NewsSlot slot, int days, bool force)
    {
        // The null check comes before the authority check, so a bad call throws on clients too.
        if (headline == null) throw new ArgumentNullException(nameof(headline));
        if (!Sod.Session.IsAuthority)
        {
            mod.Log.Once("news-client", "News: only the host publishes stories (run it with Run.Authority).", LogLevel.Warning);
            return null;
        }

        if (!GameState.WorldReady)
        {
            mod.Log.Once("news-notready", "News: stories can be published once the world is ready.", LogLevel.Warning);
            return null;
        }

        // d is filled inside the update callback and read after it.
        StoryDto? d = null;
        _slot.Update(p =>
            {
                // Ids come from Next++, so they start at 1 and rise. days is clamped to 1..30: 0
                // becomes 1 and 45 becomes 30.
                d = new StoryDto
                {
                    I = p.Next++,
                    M = mod.Id,
                    H = Pack(headline),
                    B = Pack(body),
                    S = (int)slot,
                    D = Sod.Time.Now.DayIndex,
                    N = Math.Clamp(days, 1, 30),
                    F = force
                };
                p.L.Add(d);
                // With 61 stories, index 0 (the oldest) is removed.
                if (p.L.Count > MaxStories) p.L.RemoveRange(0, p.L.Count - MaxStories);
                return p;
            });
        var s = new NewsStory(d!);
        var e = new NewsArgs { Story = s }.Stamp(Origin.Local, PlayerRef.Local, true)!;
        PublishedEvent.Raise(e);
        return s;
    }

    /// <summary>The ticker's whole script for the next day; null clears it. Host only.</summary>
    internal static bool SetTicker(ModContext mod, LocalizedText? text)
    {
        // The script is used by Apply only while the current DayIndex equals the Td recorded here.
        if (!Sod.Session.IsAuthority || !GameState.WorldReady) return false;
        _slot.Update(p =>
            {
                p.T = text == null ? null : Pack(text);
                p.Td = Sod.Time.Now.DayIndex;
                return p;
            });
        return true;
    }

    /// <summary>Drop a story by id. Host only.</summary>
    internal static bool Remove(int id)
    {
        if (!Sod.Session.IsAuthority || !GameState.WorldReady) return false;
        var hit = false;
        _slot.Update(p =>
            {
                // hit is true if at least one story had the id.
                hit = p.L.RemoveAll(x => x.I == id) > 0;
                return p;
            });
        return hit;
    }

    /// <summary>
    /// Walks the list backwards, so results come newest first. A null modId returns every mod's
    /// stories, and null entries are skipped.
    /// </summary>
    internal static List<NewsStory> Stories(string? modId)
    {
        var l = new List<NewsStory>();
        var ls = _slot?.Value?.L;
        if (ls == null) return l;
        for (var i = ls.Count - 1; i >= 0; i--)
        {
            var d = ls[i];
            if (d != null && (modId == null || d.M == modId))
                l.Add(new NewsStory(d));
        }

        return l;
    }

    /// <summary>
    /// Keeps the stories whose IsActive is true, still newest first.
    /// </summary>
    internal static List<NewsStory> Today()
    {
        var l = new List<NewsStory>();
        foreach (var s in Stories(null))
            if (s.IsActive) l.Add(s);
        return l;
    }

    /// <summary>
    /// A story shows only while its mod is registered, not disabled and not switched off for the
    /// session. Stories of other mods stay saved but are hidden.
    /// </summary>
    private static bool Live(StoryDto d)
    {
        var m = ModRegistry.Find(d.M);
        return m != null && !m.IsDisabled && !m.IsSessionOff;
    }

    /// <summary>
    /// Calls UpdateText(true) so the game rebuilds the page and the postfix applies the stories
    /// again. Errors are swallowed.
    /// </summary>
    private static void Refresh()
    {
        if (!GameState.WorldReady) return;
        EnsurePatch();
        if (!PatchOk) return;
        try
        {
            NewspaperController.Instance?.UpdateText(true);
        }
		catch
		{
		}
	}

	// Runs after the game's own UpdateText(bool) and overwrites the slots that have a live story.
	private static void UpdateTextPostfix(NewspaperController __instance)
	{
		// A failure here must never escape into the game's UpdateText.
		try
		{
			Apply(__instance);
		}
		catch (Exception e)
		{
			// Logged once per key, so a failure repeating on every update does not flood the log.
			Kit.Self.Log.Once("news-apply", "News: the paper could not be changed: " + Guard.Unwrap(e).Message, LogLevel.Warning);
		}
	}

    private static void Apply(NewspaperController nc)
    {
        var p = _slot?.Value;
        if (nc == null || p == null) return;
        var day = Sod.Time.Now.DayIndex;
        var today = new StoryDto[4]; // see NewsSlot: 0 main, 1 article2, 2 small, 3 ad
        bool itsMurder;
        try
        {
            // A murderID above -1 means the current edition covers a murder.
            itsMurder = nc.currentState != null && nc.currentState.murderID > -1;
        }
		catch
		{
		    itsMurder = false; // the read is cosmetic (slot 0 displacement)
		}
		// Goes newest to oldest and skips stories outside their run [D, D+N): with D=10 and N=3
		// the story runs on days 10, 11 and 12.
		for (var i = p.L.Count - 1; i >= 0; i--)
        {
            var d = p.L[i];
            if (d == null || day < d.D || day >= d.D + d.N || !Live(d)) continue;
            // Saved slot values outside 0..3 are clamped into the main or ad slot.
            var sl = Math.Clamp(d.S, 0, 3);
            // On a murder edition, an unforced main story moves to the second article.
            if (sl == (int)NewsSlot.MainHeadline && itsMurder && !d.F) sl = (int)NewsSlot.Headline;
            today[sl] ??= d; // the newest live story for the slot wins
        }

        // Only slots with a story are overwritten; the others keep the game's own text.
        if (today[0] != null)
            Fill(nc.mainArticleHeadline, new[] { nc.mainArticleColumn1, nc.mainArticleColumn2, nc.mainArticleColumn3 }, today[0]!);
        if (today[1] != null)
            Fill(nc.article2Headline, new[] { nc.article2Column1, nc.article2Column2, nc.article2Column3 }, today[1]!);
        if (today[2] != null)
            Fill(nc.article3Headline, new[] { nc.article3Column1, nc.article3Column2 }, today[2]!);
        if (today[3] != null && nc.ad1Text != null)
        {
            var b = Pick(today[3]!.B);
            // Shows the headline alone, or the headline, a line break and the body when the body
            // is not empty.
            nc.ad1Text.text = (b.Length > 0) ? Pick(today[3]!.H) + "\n" + b : Pick(today[3]!.H);
        }

        // The ticker uses a script set today, else today's main headline, else null, in which case
        // nothing is sent.
        var tk = (p.T != null && p.Td == day) ? Pick(p.T!)
            : today[0] != null ? Pick(today[0]!.H) : null;
        if (!string.IsNullOrEmpty(tk) && tk != _lastTicker)
        {
            _lastTicker = tk;
            try
            {
                TextToImageController.Instance?.UpdateNewsTickerHeadline(tk);
            }
			catch
			{
			} // the current text wins; we don't fight it
		}
	}

    /// <summary>
    /// Spread the story over the slot's columns by dicing at spaces, so every font wraps cleanly.
    /// </summary>
    private static void Fill(TextMeshProUGUI? headline, TextMeshProUGUI[] columns, StoryDto d)
    {
        // The body is split at spaces into words, and per is ceil(words/columns): 10 words in 3
        // columns gives per 4, so the columns get 4, 4 and 2 words. A null column is skipped but
        // still uses up its share of words.
        if (headline != null) headline.text = Pick(d.H);
        var words = Pick(d.B).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var per = (int)Math.Ceiling((double)words.Length / columns.Length);
        for (var c = 0; c < columns.Length; c++)
        {
            if (columns[c] == null) continue;
            var s = new System.Text.StringBuilder();
            for (var w = c * per; w < Math.Min(words.Length, (c + 1) * per); w++)
                s.Append(w > c * per ? " " : "").Append(words[w]);
            columns[c].text = s.ToString();
        }
    }

    // ------------------------------------------------------------------------------------ the archive

    private static void Archive(ComputerScreen s)
    {
        var w = s.Window(T("Herald archive", "Архив газеты"), true).Content;
        var all = Stories(null);
        if (all.Count == 0)
        {
            w.Text(T("No stories yet.", "Статей пока нет."), 0f, 0.4f, 1f, 0.2f, 8f);
            return;
        }

        // The story list fills the left 38% of the window and the detail panel the right 60%.
        var list = w.List(0f, 0f, 0.38f, 1f, 0.09f, 8f);
        PcPanel detail = w.Panel(0.4f, 0f, 0.6f, 1f);
        // Clears and rebuilds the detail panel. The day is shown plus one, so DayIndex 0 reads
        // "Day 1".
        void Detail(NewsStory st)
        {
            detail.Clear();
            detail.Label(st.Headline, 0.03f, 0.84f, 0.94f, 0.14f, 11f, TextAlignmentOptions.MidlineLeft);
            detail.Label(new LocalizedText(() => string.Format(T("Day {0}", "День {0}").Resolve(), st.Day + 1)),
                0.03f, 0.78f, 0.94f, 0.06f, 7f, TextAlignmentOptions.MidlineLeft);
            detail.Text(st.Body, 0.03f, 0.02f, 0.94f, 0.74f, 8f);
        }

        foreach (var st in all)
            list.Add(st.Headline, () => Detail(st));
        // Newest first; the first entry opens already loaded.
        Detail(all[0]);
    }
}

/// <summary>
/// Registers the news engine as a kit module with order 59; its Init just calls NewsEngine.Init.
/// </summary>
internal sealed class NewsKitModule : IKitModule
{
    public int Order => 59;

    public void Init() => NewsEngine.Init();
}
