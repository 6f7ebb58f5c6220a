using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using SodApi.Net;
using SodApi.Net.Abstractions;

namespace SodApi;

public static partial class Sod
{
    /// <summary>
    /// Diagnostics: captured log lines, error ledgers, bug reports, mod
    /// costs and desync digests.
    /// </summary>
    public static class Diagnostics
    {
        /// <summary>Fires once per captured Unity log line.</summary>
        public static SodEvent<UnityLogArgs> UnityLog { get => UnityLogEvent; set { } }

        /// <summary>Fires when a bug report file has been written.</summary>
        public static SodEvent<BugReportArgs> ReportSaved { get => ReportSavedEvent; set { } }

        /// <summary>Fires when an engine-error site is recorded.</summary>
        public static SodEvent<ErrorSiteArgs> ErrorRecorded { get => ErrorRecordedEvent; set { } }

        /// <summary>Fires when a peer's digest reply arrives (multiplayer only).</summary>
        public static SodEvent<PeerDigestArgs> PeerDigest { get => PeerDigestEvent; set { } }

        /// <summary>
        /// Write a bug report on demand. Returns the file path ("" if the
        /// disk write failed). Raises Diagnostics.ReportSaved.
        /// </summary>
        public static string SaveBugReport(string? reason = null)
        {
            // An empty path means the disk write failed. In that case no event is raised.
            string path = DiagReport.Save(reason);
            if (path.Length > 0)
            {
                // A null or whitespace reason is recorded as "manual". Any other reason is
                // trimmed.
                var args = new BugReportArgs { Path = path, Reason = string.IsNullOrWhiteSpace(reason) ? "manual" : reason.Trim() }
                    .Stamp(Origin.Local, PlayerRef.Local, true);
                // Handlers always run on the main thread. Off-thread callers get the path back
                // before the event fires.
                if (MainThreadQueue.IsMain)
                    ReportSavedEvent.Raise(args);
                else
                    MainThreadQueue.Post(Kit.Self, () => ReportSavedEvent.Raise(args));
            }
            return path;
        }

        /// <summary>Where saved reports land.</summary>
        public static string ReportsFolder => DiagReport.Folder;

        /// <summary>Open the reports folder in the system file manager. False if that failed.</summary>
        public static bool OpenReportsFolder()
        {
            try
            {
                // The folder is created first so the file manager has something to open before any
                // report exists.
                Directory.CreateDirectory(DiagReport.Folder);
                // UseShellExecute must be true to open a folder path. Its default in .NET 6 is
                // false, and Process.Start would then try to run the folder as a program.
                Process.Start(new ProcessStartInfo { FileName = DiagReport.Folder, UseShellExecute = true });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The most recent captured log lines.
        /// </summary>
        public static string RecentLog(int lines = 200) => DiagLog.Recent(Math.Max(0, lines));

        /// <summary>This run's log file; "" when there is none.</summary>
        public static string SessionLogPath => DiagLog.SessionPath ?? "";

        /// <summary>The previous run's log file; "" when there is none.</summary>
        public static string PreviousSessionLogPath => DiagLog.PreviousSessionPath ?? "";

        /// <summary>True when the previous run appears to have crashed.</summary>
        public static bool PreviousSessionCrashed => DiagLog.PreviousCrashed;

        /// <summary>True once the Unity log hook is live, so Unity stack traces are captured.</summary>
        public static bool CapturesUnityStackTraces => DiagLog.UnityHookLive;

        /// <summary>Every distinct engine-error site. Best-effort snapshot.</summary>
        public static IReadOnlyList<ErrorSite> Errors
            => DiagErrors.All(null);

        /// <summary>The subset of <see cref="Errors"/> that are NREs.</summary>
        public static IReadOnlyList<ErrorSite> NreSites
            => DiagErrors.All(s => s.IsNre);

        /// <summary>Distinct managed exceptions seen this session.</summary>
        public static IReadOnlyList<ModFailure> Failures
            => DiagErrors.Failures(null);

        /// <summary>
        /// Which mod to blame for one exception; "Game" when no mod can be
        /// named.
        /// </summary>
        public static ErrorBlame Blame(Exception ex)
        {
            // A null exception is blamed on "Game" with empty details and no mod, the same result
            // as a parse failure.
            if (ex == null) return new ErrorBlame("Game", "", "", "", false);
            try
            {
                DiagParsedError p = DiagBlame.FromException(ex);
                // Prefers the frame inside the blamed mod and falls back to the first stack frame.
                // With no frames at all, that fallback is null.
                return new ErrorBlame(
                    p.Mod?.Name ?? "Game",
                    p.Mod?.Guid,
                    p.ModFrame ?? p.Frames.FirstOrDefault(),
                    p.Patched,
                    p.Mod != null);
            }
            catch { return new ErrorBlame("Game", "", "", "", false); }
        }

        /// <summary>A report of the current Harmony patches.</summary>
        public static string PatchReport() => DiagPatches.Report();

        /// <summary>Conflicting patches currently detected.</summary>
        public static IReadOnlyList<PatchConflict> PatchConflicts => DiagPatches.Conflicts();

        /// <summary>
        /// Every co-loaded mod's measured cost.
        /// </summary>
        public static IReadOnlyList<ModCost> ModCosts => DiagCosts.All();

        /// <summary>
        /// One mod's cost; null when there is none.
        /// </summary>
        public static ModCost? CostOf(ModContext mod) => DiagCosts.Of(mod);

        /// <summary>Smoothed whole-game frames per second.</summary>
        public static double Fps => DiagCosts.Fps;

        /// <summary>Smoothed whole-game frame time in ms.</summary>
        public static double FrameMs => DiagCosts.FrameMs;

        /// <summary>The worst recent frame time in ms.</summary>
        public static double WorstFrameMs => DiagCosts.WorstRecentMs;

        /// <summary>This side's digest for desync hunting. Optional
        /// <paramref name="tag"/> labels the snapshot.</summary>
        public static string Digest(string? tag = null) => DiagDigest.Build(tag);

        /// <summary>Add a digest section (e.g. your mod's world state). Return the token to drop it.</summary>
        public static Subscription AddSection(ModContext mod, string name, Action<DigestWriter> write)
            => DiagDigest.Add(mod, name, write);

        /// <summary>Overload for the calling assembly's registered mod.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Subscription AddSection(string name, Action<DigestWriter> write)
            => DiagDigest.Add(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), name, write);

        /// <summary>Line-diff two digests.</summary>
        public static IReadOnlyList<string> CompareDigests(string a, string b) => DiagDigest.Compare(a, b, "A", "B");

        /// <summary>Multiplayer: ask every connected peer for a digest tagged <paramref name="tag"/>. Returns the number of peers asked.</summary>
        public static int CompareWithPeers(string? tag = null)
        {
            // Off the main thread the request is queued, and the count returned is an estimate:
            // players minus the local one, floored at zero. For example, 4 players give 3, and 0
            // players give 0.
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => DiagDigest.RequestPeers(tag)); return Math.Max(0, SessionState.PlayerIds.Count - 1); }
            return DiagDigest.RequestPeers(tag);
        }

        /// <summary>The overlay's visibility; settable.</summary>
        public static bool OverlayVisible { get => DiagOverlay.Visible; set { if (!MainThreadQueue.IsMain) MainThreadQueue.Post(Kit.Self, () => DiagOverlay.Visible = value); else DiagOverlay.Visible = value; } }

        /// <summary>The game's built-in debug print (Game.printDebug, level 2). Toggle-off restores
        /// the recorded values.</summary>
        public static bool GameDebugLog { get => _gameDebug; set { _gameDebug = value; if (MainThreadQueue.IsMain) ApplyGameDebug(); else MainThreadQueue.Post(Kit.Self, ApplyGameDebug); } }
        /// <summary>
        /// Holds the requested toggle state. The setter records it before applying, so a deferred
        /// apply reads the latest value.
        /// </summary>
        static bool _gameDebug;
        /// <summary>
        /// The game's own debug settings from before the first enable. Null while the override is
        /// off.
        /// </summary>
        static (bool PrintDebug, int Level, bool AlwaysErrors)? _gameDebugSaved;
        internal static void ApplyGameDebug()
        {
            // Touches Game.Instance fields - main thread (queued by the toggle setter).
            try
            {
                var g = global::Game.Instance;
                // With no game instance nothing changes. The requested state stays in _gameDebug
                // for a later ApplyGameDebug call.
                if (g == null) return;
                if (_gameDebug)
                {
                    // Captured only on the first enable. Enabling again while already on must not
                    // overwrite the originals with the forced values.
                    _gameDebugSaved ??= (g.printDebug, g.debugPrintLevel, g.alwaysPrintErrors);
                    g.printDebug = true; g.debugPrintLevel = 2; g.alwaysPrintErrors = true;
                }
                else if (_gameDebugSaved is { } s)
                {
                    // Restores the captured values and clears them, so the next enable captures
                    // fresh originals.
                    g.printDebug = s.PrintDebug; g.debugPrintLevel = s.Level; g.alwaysPrintErrors = s.AlwaysErrors;
                    _gameDebugSaved = null;
                }
            }
            catch (Exception ex) { Kit.Log?.LogWarning($"[Diagnostics] game debug log toggle failed: {Guard.Unwrap(ex).Message}"); }
        }

        internal static readonly SodEvent<UnityLogArgs> UnityLogEvent = new("Diagnostics.UnityLog");
        internal static readonly SodEvent<BugReportArgs> ReportSavedEvent = new("Diagnostics.ReportSaved");
        internal static readonly SodEvent<ErrorSiteArgs> ErrorRecordedEvent = new("Diagnostics.ErrorRecorded");
        internal static readonly SodEvent<PeerDigestArgs> PeerDigestEvent = new("Diagnostics.PeerDigest");
    }
}
