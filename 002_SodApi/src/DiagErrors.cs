using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace SodApi;

/// <summary>
/// Every exception we hear about, mod or not, grouped into sites per mod so the
/// reader can find the culprit by its own name. Any thread may report here; new sites,
/// notices and raise args are queued and handed out a few at a time by <see cref="Pump"/>.
///
/// <para>The kinds are told apart because they need different actions: a Unity error
/// (nothing caught it), a <see cref="ErrorKind.ModCallback"/> (the kit's guard caught it,
/// the mod is to blame), and a <see cref="ErrorKind.WrappedPatch"/> (HarmonyX caught it
/// inside a patch).</para>
/// </summary>
internal static class DiagErrors
{
    /// <summary>
    /// New sites past this count are not stored, only tallied in _overflow; repeats of sites
    /// already stored keep counting.
    /// </summary>
    internal const int MaxSites = 500;
    /// <summary>
    /// After this many unforced notices, one closing line is logged and later new sites go
    /// unlogged. Storm notices are forced and still appear.
    /// </summary>
    const int MaxNotices = 60;

    static readonly object _lock = new();
    static readonly List<ErrorSite> _sites = new();
    static readonly Dictionary<string, ErrorSite> _byKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps the raw message key to its site, so an exact repeat skips parsing in Hit. It holds at
    /// most 4096 entries.
    /// </summary>
    static readonly Dictionary<string, ErrorSite> _byRaw = new(StringComparer.Ordinal);
    static readonly Dictionary<GuardSite, FailureInfo> _failures = new();
    static readonly ConcurrentDictionary<string, int> _loggedBySource = new(StringComparer.Ordinal);
    static readonly ConcurrentQueue<(LogLevel Level, string Text)> _notices = new();
    static readonly ConcurrentQueue<ErrorSiteArgs> _raise = new();
    static readonly ConcurrentQueue<(ErrorSite Site, DiagParsedError P)> _fresh = new();

    static int _overflow, _nextId, _noticeCount;
    /// <summary>
    /// _rateStart and _lastRateNotice hold Stopwatch ticks, not DateTime values.
    /// </summary>
    static long _occurrences, _rateStart, _lastRateNotice;
    static int _rateCount;

    sealed class FailureInfo
    {
        internal string FirstStack;
        internal DateTime FirstSeen, LastSeen;
        internal ErrorSite Site;
    }

    internal static long Occurrences => Interlocked.Read(ref _occurrences);
    internal static int Overflow => _overflow;

    /// <summary>
    /// A retired guard site hands its failure record to the mod's "(finished)" site of the same
    /// name, so the record stays with the hookup that ended instead of being lost.
    /// </summary>
    static void OnGuardRetired(GuardSite site)
    {
        if (site is null) return;
        FailureInfo moved;
        lock (_lock)
        {
            // The record is taken out under the lock, and the mod's sites are searched after the
            // lock is released. If no "(finished)" site exists, the record is not kept anywhere.
            if (!_failures.TryGetValue(site, out moved)) return;
            _failures.Remove(site);
        }
        var name = site.Name + " (finished)";
        foreach (var earlier in site.Mod.Sites)
            if (earlier.Name == name)
            {
                // An existing record on the finished site is never overwritten, so its earlier
                // first stack and times survive.
                lock (_lock) if (!_failures.ContainsKey(earlier)) _failures[earlier] = moved;
                return;
            }
    }

    internal static void Start()
    {
        Guard.Failed += OnGuardFailed;
        Guard.Tripped += OnGuardTripped;
        Guard.Retired += OnGuardRetired;
    }

    /// <summary>One line of log output from any appender. Lines that match none of the known error
    /// shapes are only counted per source.</summary>
    internal static void FromLog(string source, string data)
    {
        if (data is null) return;
        const StringComparison ord = StringComparison.Ordinal;

        // A patched method that threw. The il2cpp native trampoline cannot carry a managed exception
        // to its caller, so the crash arrives as text: "During invoking native->managed trampoline",
        // then the exception's own ToString. The "Exception: " line is taken as the headline.
        if (source == "Il2CppInterop" && data.StartsWith("During invoking native->managed trampoline", ord))
        {
            // Only the first 1024 characters form the key, so two messages that differ only after
            // that count as one site.
            var key = "T|" + DiagParsedError.Cap(data, 1024);
            if (Hit(key)) return;
            var p = new DiagParsedError();
            var lines = data.Split('\n');
            var head = lines.FirstOrDefault(l => l.StartsWith("Exception: ", ord));
            // The 11 skipped characters are the "Exception: " prefix.
            p.SetHeadline(head is null ? DiagBlame.FirstLine(data) : head[11..], "Exception");
            p.AddFrames(lines, requireAt: true);
            p.Finish();
            Record(ErrorKind.PatchedMethod, p, null, key, DiagParsedError.Cap(data, 6000));
            return;
        }

        // HarmonyX re-threw a patch's exception wrapped in another one. Its own two lines name the
        // patch, which is the whole point of reading it at all.
        if (source == "HarmonyX" && data.IndexOf("Error while running", ord) >= 0)
        {
            var key = "H|" + DiagParsedError.Cap(data, 1024);
            if (Hit(key)) return;
            var p = new DiagParsedError();
            // The separator ". Error: " is 9 characters long. A match at index 0 is treated as no
            // match.
            var split = data.IndexOf(". Error: ", ord);
            var desc = split > 0 ? data[..split] : DiagBlame.FirstLine(data);
            var rest = split > 0 ? data[(split + 9)..] : data;
            p.SetHeadline(DiagBlame.FirstLine(rest), "Exception");
            var type = PatchTypeOf(desc);
            if (type is not null) p.Consider(type + ".Patch", DiagBlame.OfFrame(type + ".Patch"));
            p.AddFrames(rest.Split('\n'), requireAt: true);
            p.Finish();
            Record(ErrorKind.WrappedPatch, p, null, key, DiagParsedError.Cap(data, 6000));
            return;
        }

        // A plugin that failed to load at all. The bracket names the module that could not load.
        if (source == "BepInEx" && data.StartsWith("Error loading [", ord))
        {
            var key = "L|" + DiagParsedError.Cap(data, 1024);
            if (Hit(key)) return;
            var p = new DiagParsedError();
            var close = data.IndexOf(']');
            // "Error loading [" is 15 characters, so close > 15 needs a non-empty bracket. For
            // example, "Error loading [MyMod 1.0.0]: ..." gives what = "MyMod 1.0.0" and module =
            // "MyMod".
            var what = close > 15 ? data.Substring(15, close - 15) : "?";
            var sp = what.LastIndexOf(' ');
            var module = sp > 0 ? what[..sp] : what;
            // This skips the "]" and the character after it, then trims any leftover ": ". When
            // fewer than two characters follow the bracket, the whole text is used.
            var tail = close > 0 && close + 2 < data.Length ? data[(close + 2)..].TrimStart(':', ' ') : data;
            p.SetHeadline(DiagBlame.FirstLine(tail), "LoadError");
            p.AddFrames(tail.Split('\n'), requireAt: true);
            p.Mod = new DiagModTag(module, "", false);
            p.Finish();
            Record(ErrorKind.PluginLoad, p, null, key, DiagParsedError.Cap(data, 6000));
            return;
        }

        // Unity logged it itself, outside any Harmony patch.
        if (source == "Unity")
        {
            var key = "U|" + DiagParsedError.Cap(data, 1024);
            if (Hit(key)) return;
            var p = new DiagParsedError();
            p.SetHeadline(DiagBlame.FirstLine(data), "LogError");
            p.Finish();
            Record(p.Type.EndsWith("Exception", ord) ? ErrorKind.UnityException : ErrorKind.UnityError, p, null, key,
                   DiagParsedError.Cap(data, 6000));
            return;
        }

        // Sources that are null are counted under "?".
        _loggedBySource.AddOrUpdate(source ?? "?", 1, (_, n) => n + 1);
    }

    /// <summary>
    /// A Unity Error or Exception with the stack Unity handed over. A message already seen only
    /// raises the count of its site.
    /// </summary>
    internal static void FromUnity(string condition, string stack, LogType type)
    {
        condition ??= "";
        stack ??= "";
        // Condition and stack are each capped at 512 characters. The key shares the "U|" prefix
        // with FromLog's Unity branch but has a different shape, so the two paths rarely hit each
        // other's raw keys.
        var key = "U|" + DiagParsedError.Cap(condition, 512) + "|" + DiagParsedError.Cap(stack, 512);
        if (Hit(key)) return;
        var p = new DiagParsedError();
        p.SetHeadline(DiagBlame.FirstLine(condition), type == LogType.Exception ? "Exception" : "LogError");
        p.AddFrames(stack.Split('\n'), false);
        // The native trace on the same message names every method of the game it crossed.
        if (condition.IndexOf("--- BEGIN IL2CPP STACK TRACE ---", System.StringComparison.Ordinal) >= 0)
            p.AddFrames(condition.Split('\n'), requireAt: true);
        p.Finish();
        Record(type == LogType.Exception ? ErrorKind.UnityException : ErrorKind.UnityError, p, null, key,
               DiagParsedError.Cap(condition + (stack.Length > 0 ? "\n" + stack : ""), 6000));
    }

    static void OnGuardFailed(GuardSite site, Exception ex)
    {
        try
        {
            // The whole handler is inside a catch-all, so reporting never throws back into the
            // guard.
            if (site is null) return;
            // First and last time this guard site failed, kept for the per-mod failure list.
            var now = DateTime.Now;
            lock (_lock)
            {
                // FirstStack and FirstSeen are set once per guard site, and LastSeen on every
                // failure. This runs before Hit, so repeats still move LastSeen.
                if (!_failures.TryGetValue(site, out var info))
                    _failures[site] = info = new FailureInfo { FirstStack = DiagParsedError.Cap(ex?.ToString() ?? "", 6000), FirstSeen = now };
                info.LastSeen = now;
            }

            // Failures in the error event's own handlers are kept on the site but not recorded as errors.
            if (site.Name == Sod.Diagnostics.ErrorRecordedEvent.Name) return;

            // One site per thrower per kind per spot, so a callback that throws every frame costs one entry.
            var sig = $"G|{site.Mod.Id}|{site.Name}|{ex?.GetType().FullName}|{DiagBlame.FirstLine(ex?.StackTrace ?? "")}";
            if (Hit(sig)) return;

            var p = DiagBlame.FromException(ex);
            // Outside a patch and frameless, the thrower is still in the row.
            p.Mod = new DiagModTag(site.Mod.Name, site.Mod.Id, site.Mod.IsSodApi);
            if (p.ModFrame is null && p.Frames.Count > 0) p.ModFrame = p.Frames[0];
            var created = Record(ErrorKind.ModCallback, p, site.Name, sig,
                                 DiagParsedError.Cap(ex?.ToString() ?? "", 6000));
            // This links the record to the site Record returned, whether new or existing. A null
            // return from overflow leaves it unlinked, so a later failure can still link it.
            lock (_lock) if (created is not null && _failures.TryGetValue(site, out var f) && f.Site is null) f.Site = created;
        }
        catch { }
    }

    /// <summary>
    /// The guard has heard enough and disabled the hookup. The site is marked disabled and
    /// raised again so the page can say so.
    /// </summary>
    static void OnGuardTripped(GuardSite site)
    {
        try
        {
            ErrorSite e = null;
            lock (_lock) if (_failures.TryGetValue(site, out var f)) e = f.Site;
            // Without a linked site, a throwaway site with Id 0 is built only for this event and
            // never added to _sites.
            e ??= new ErrorSite
            {
                Id = 0, Kind = ErrorKind.ModCallback, Mod = site.Mod.Name, ModId = site.Mod.Id,
                Callback = site.Name, Count = site.Failures, Message = site.LastError?.Message ?? "",
            };
            // Set under the lock because All and Copy read sites under it.
            lock (_lock) e.Disabled = true;
            Queue(new ErrorSiteArgs { Site = Clone(e), IsNew = false, Tripped = true });
        }
        catch { }
    }

    /// <summary>
    /// On a raw-key repeat this counts the occurrence and feeds the storm check. A false return
    /// tells the caller to parse and call Record.
    /// </summary>
    static bool Hit(string raw)
    {
        lock (_lock)
        {
            if (!_byRaw.TryGetValue(raw, out var s)) return false;
            s.Count++;
            s.LastSeen = DateTime.Now;
            _occurrences++;
        }
        Rate();
        return true;
    }

    static ErrorSite Record(ErrorKind kind, DiagParsedError p, string callback, string raw, string sample)
    {
        // ModFrame first, because the first frame our retrace pass keeps is sometimes already one of
        // the game's own.
        var deepest = p.ModFrame ?? p.Frames.FirstOrDefault() ?? p.Patched ?? p.Message;
        // The key names who it hangs on, not which mod is watching: game code has the game on both sides.
        var key = Collapse($"{(int)kind}|{p.Mod?.Guid}|{p.Mod?.Name}|{callback}|{p.Type}|{deepest}");
        ErrorSite site;
        var fresh = false;
        var now = DateTime.Now;
        lock (_lock)
        {
            _occurrences++;
            if (_byKey.TryGetValue(key, out site)) { site.Count++; site.LastSeen = now; }
            else if (_sites.Count >= MaxSites) { _overflow++; site = null; }
            else
            {
                site = new ErrorSite
                {
                    Id = ++_nextId, Kind = kind, ExceptionType = p.Type ?? "Error", Message = p.Message ?? "",
                    Site = p.SiteText(), Callback = callback ?? "",
                    Mod = p.Mod?.Name ?? (kind is ErrorKind.UnityError or ErrorKind.UnityException or ErrorKind.PatchedMethod ? "Game" : "Unknown"),
                    ModId = p.Mod?.Guid ?? "", IsFromMod = p.Mod != null, ModFrame = p.ModFrame ?? "", PatchedMethod = p.Patched ?? "",
                    Count = 1, FirstSeen = now, LastSeen = now, FirstFrame = KitRunner.Frame, Sample = sample ?? "",
                };
                site.IsNre = site.ExceptionType.IndexOf("NullReference", StringComparison.Ordinal) >= 0
                          || site.Message.IndexOf("NullReferenceException", StringComparison.Ordinal) >= 0;
                _sites.Add(site); _byKey[key] = site; fresh = true;
            }
            // Existing sites are mapped too, so the next identical raw text takes Hit's fast path.
            // Past 4096 entries repeats are parsed again but still grouped by key.
            if (site != null && raw != null && _byRaw.Count < 4096) _byRaw[raw] = site;
        }
        Rate();
        // Queued after the lock is released. Announce runs later from Pump.
        if (fresh) _fresh.Enqueue((site, p));
        return site;
    }

    // A new site: find whose patches sit on the method that threw, log it and raise it.
    static void Announce(ErrorSite site, DiagParsedError p)
    {
        // A failure while finding suspects leaves the list empty instead of losing the
        // announcement.
        var suspects = ""; try { suspects = DiagPatches.SuspectsFor(p) ?? ""; } catch { }
        lock (_lock) site.Suspects = suspects;
        // ModCallback sites are raised to listeners but not logged here.
        if (site.Kind != ErrorKind.ModCallback)
            Notice(LogLevel.Warning, $"[Diagnostics] error #{site.Id} ({site.Kind}) {(site.IsFromMod ? "caused by " + site.Mod : "in " + site.Mod)}: {site.Message}"
                   + (site.Site.Length > 0 ? " | at " + site.Site : "")
                   + (site.PatchedMethod.Length > 0 ? " | inside patched " + site.PatchedMethod : "")
                   + (site.Suspects.Length > 0 ? " | patched there by: " + site.Suspects : ""), force: false);
        ErrorSite copy; lock (_lock) copy = site.Copy();
        Queue(new ErrorSiteArgs { Site = copy, IsNew = true, Tripped = false });
    }

    static void Rate()
    {
        var now = Stopwatch.GetTimestamp(); var storm = 0;
        lock (_lock)
        {
            // A window closes at the first call more than one second after it began, so it can
            // span longer than a second. For example, 25 calls followed by one 1.2 s later report
            // a storm of 25.
            if (now - _rateStart > Stopwatch.Frequency)
            {
                // At most one storm notice per ten seconds.
                if (_rateCount >= 20 && now - _lastRateNotice > 10 * Stopwatch.Frequency) { storm = _rateCount; _lastRateNotice = now; }
                _rateStart = now; _rateCount = 0;
            }
            _rateCount++;
        }
        if (storm > 0)
        {
            // Called after the lock is released, so Notice never runs under it.
            var top = TopRecent();
            Notice(LogLevel.Warning, $"[Diagnostics] {storm} errors in one second" + (top is null ? "" : $"; most frequent: #{top.Id} {top.Mod}: {top.Message}"), force: true);
        }
    }

    static ErrorSite TopRecent()
    {
        lock (_lock)
        {
            ErrorSite best = null; var cutoff = DateTime.Now.AddSeconds(-2);
            // Only sites seen in the last two seconds qualify, but they are ranked by their
            // lifetime Count.
            foreach (var s in _sites) if (s.LastSeen >= cutoff && (best is null || s.Count > best.Count)) best = s;
            return best;
        }
    }

    static string Collapse(string s)
    {
        var o = new StringBuilder(s.Length); var was = false;
        foreach (var c in s) { if (c is >= '0' and <= '9') { if (!was) o.Append('#'); was = true; } else { was = false; o.Append(c); } }
        return o.ToString();
    }

    // "HarmonyX 2.14: SomeMod.Patches.X::M" to "SomeMod.Patches.X"; null when it does not look like one.
    static string PatchTypeOf(string patchDesc)
    {
        var c = patchDesc.IndexOf("::", StringComparison.Ordinal);
        if (c <= 0) return null;
        var part = patchDesc[..c];
        var sp = part.LastIndexOf(' ');
        // Nested-type '+' and '/' become '.' so the name matches frame text in DiagBlame.OfFrame.
        return (sp >= 0 ? part[(sp + 1)..] : part).Replace('/', '.').Replace('+', '.');
    }

    static void Notice(LogLevel level, string text, bool force = false)
    {
        // Forced notices increment the counter too, so storm notices use up the budget of ordinary
        // ones.
        var n = Interlocked.Increment(ref _noticeCount);
        if (!force && n > MaxNotices)
        {
            // Only the one call that reaches exactly MaxNotices + 1 enqueues this line.
            if (n == MaxNotices + 1) _notices.Enqueue((LogLevel.Warning, "[Diagnostics] further new error sites are not logged; they are in the bug report (Sod.Diagnostics.Errors)."));
            return;
        }
        _notices.Enqueue((level, text));
    }

    /// <summary>
    /// Once 256 args are waiting, further ones are dropped.
    /// </summary>
    static void Queue(ErrorSiteArgs a) { if (_raise.Count < 256) _raise.Enqueue(a); }

    internal static void Pump()
    {
        // Each call handles at most 8 announcements, 8 notices and 16 raises, so a burst is spread
        // over several calls.
        for (var i = 0; i < 8 && _fresh.TryDequeue(out var f); i++) { try { Announce(f.Site, f.P); } catch { } }
        for (var i = 0; i < 8 && _notices.TryDequeue(out var n); i++) { try { Kit.Log?.Log(n.Level, n.Text); } catch { } }
        for (var i = 0; i < 16 && _raise.TryDequeue(out var a); i++)
        {
            // Args dequeued while nobody subscribes are discarded.
            if (Sod.Diagnostics.ErrorRecordedEvent.HasSubscribers) { a.Stamp(Origin.Local, PlayerRef.Local, true); Sod.Diagnostics.ErrorRecordedEvent.Raise(a); }
        }
    }

    static ErrorSite Clone(ErrorSite s) => s?.Copy();

    /// <summary>
    /// Every site, optionally filtered. Copied under the lock so a thrower can keep counting while
    /// the caller reads.
    /// </summary>
    internal static List<ErrorSite> All(Func<ErrorSite, bool> filter = null)
    {
        lock (_lock)
        {
            var o = new List<ErrorSite>(_sites.Count);
            foreach (var s in _sites) if (filter is null || filter(s)) o.Add(s.Copy());
            return o;
        }
    }

    internal static void Totals(out long all, out long nre)
    {
        all = 0; nre = 0;
        // Sites never stored because of MaxSites add nothing to these totals.
        lock (_lock) foreach (var s in _sites) { all += s.Count; if (s.IsNre) nre += s.Count; }
    }

    internal static List<ErrorSite> ForMod(ModContext mod)
    {
        if (mod is null) return new List<ErrorSite>();
        // A site with an id matches by id, ignoring case; any site also matches by exact mod name.
        return All(s => (s.ModId.Length > 0 && string.Equals(s.ModId, mod.Id, StringComparison.OrdinalIgnoreCase))
                        || string.Equals(s.Mod, mod.Name, StringComparison.Ordinal));
    }

    /// <summary>Messages per source across the whole session that matched no known error shape.</summary>
    internal static IReadOnlyDictionary<string, int> LoggedBySource => new Dictionary<string, int>(_loggedBySource);

    /// <summary>
    /// Who the callback failures belong to and what they say, most failures first, so the page can
    /// put each mod's own failures in its own folder.
    ///
    /// <para><paramref name="only"/> limits the list to one mod.</para>
    /// </summary>
    internal static List<ModFailure> Failures(ModContext only = null)
    {
        var list = new List<ModFailure>();
        var mods = only is null ? ModRegistry.All.ToList() : new List<ModContext> { only };
        // Mods no longer registered can still have failures on record.
        if (only is null) lock (_lock) foreach (var gs in _failures.Keys) if (gs.Mod is not null && !mods.Contains(gs.Mod)) mods.Add(gs.Mod);
        foreach (var mod in mods) foreach (var s in mod.Sites)
        {
            if (s.Failures <= 0) continue;
            FailureInfo fi; lock (_lock) _failures.TryGetValue(s, out fi);
            var last = s.LastError;
            var f = new ModFailure
            {
                Mod = mod, Site = s.Name, Count = s.Failures, Calls = s.Calls, Disabled = s.Disabled,
                LastError = last, LastMessage = last is null ? "" : last.GetType().Name + ": " + last.Message,
                FirstStack = fi?.FirstStack ?? last?.ToString() ?? "",
                FirstSeen = fi?.FirstSeen ?? default, LastSeen = fi?.LastSeen ?? default,
            };
            list.Add(f);
        }
        // Sorted by failure count, most first.
        list.Sort((a, b) => b.Count.CompareTo(a.Count));
        return list;
    }
}
