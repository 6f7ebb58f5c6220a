/*
 * Builds one bug-report zip on demand from existing log and config files plus several generated
 * text entries, with one lock letting only one build run at a time. Save wraps SaveCore so that
 * any failure is logged and becomes an empty return value. SaveCore captures the environment and
 * picks an unused timestamped name. It flushes the logs, collects source paths with size caps,
 * generates the texts, and writes everything to a .tmp file that is renamed when complete. It then
 * optionally copies the zip to the desktop and prunes old reports. BuildText assembles report.txt
 * from independent sections through Sec, and every entry passes through Redact before it is
 * compressed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace SodApi;

// One zip a tester can attach when reporting a problem.
//
// What goes in:
//   - the session log and the previous session's log
//   - LogOutput.log, ErrorLog.log and Player.log as they were written
//   - the BepInEx and core configs, and every mod config when that is switched on
//   - a text report: game and runtime, session, mods, errors, callback failures,
//     per-mod cost, events and patch conflicts
//   - the patch report, the recent log and, with a world loaded, the digest
//   - a listing of the most recent crash dumps
//
// Windows user names in paths are replaced in the text before it is written.
internal static class DiagReport
{
    // Guards the whole build. Two triggers can arrive together, and with no lock
    // both builds would write the same timestamped zip at once.
    private static readonly object _saveLock = new();

    /// <summary>
    /// Falls back to a SodApi folder under the BepInEx root when Kit.DataDir is null. It is
    /// recomputed on every read.
    /// </summary>
    internal static string Folder => Path.Combine(Kit.DataDir ?? Path.Combine(Paths.BepInExRootPath, "SodApi"), "reports");

    /// <summary>
    /// 1,048,576 bytes, so a cap of 16 * MB is 16,777,216 bytes.
    /// </summary>
    private const long MB = 1024 * 1024;
    /// <summary>
    /// Invariant formatting keeps stamps and numbers identical on every locale. This is what lets
    /// Prune sort report names ordinally by time.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Returns the path of the zip it wrote, or an empty string if it could not.
    internal static string Save(string reason)
    {
        // The lock covers all the file work. A second caller waits, and then gets a _2 name
        // because the first zip now exists.
        lock (_saveLock)
        {
            // Any exception is logged and turned into the empty-string result, so callers never
            // see a throw.
            try { return SaveCore(reason); }
            catch (Exception e) { Kit.Log?.LogError($"[Diagnostics] bug report could not be written: {Guard.Unwrap(e)}"); return ""; }
        }
    }

    private static string SaveCore(string reason)
    {
        // Times the whole build for the final log message.
        var timer = Stopwatch.StartNew();
        // Runs before ConsoleLogPath and the other DiagEnv values are read below.
        DiagEnv.Capture();

        // A null or blank reason becomes "manual"; anything else is trimmed.
        reason = string.IsNullOrWhiteSpace(reason) ? "manual" : reason.Trim();
        // Logged before the flush below, so the marker can reach the session log that is copied
        // into the zip.
        DiagLog.Marker("bug report: " + reason);

        Directory.CreateDirectory(Folder);
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", Inv);
        var path = Path.Combine(Folder, $"SodApi-report_{stamp}.zip");
        // Two reports in the same second become ..._stamp.zip, then ..._stamp_2.zip, then _3, and
        // so on.
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(Folder, $"SodApi-report_{stamp}_{n}.zip");

        // Both flushes push buffered lines to disk before the files are read, so the copies
        // include the latest lines.
        DiagLog.Flush();
        FlushBepInEx();

        // Each tuple is the zip entry name, the source path and the byte cap. Files are only read
        // in the zip loop further down.
        var files = new List<(string entry, string path, long cap)>();
        AddIfExists(files, "sodapi/session.log", DiagLog.SessionPath, 16 * MB);
        AddIfExists(files, "sodapi/previous_session.log", DiagLog.PreviousSessionPath, 8 * MB);
        AddIfExists(files, "bepinex/LogOutput.log", FindLogOutput(), 32 * MB);
        var errLog = Path.Combine(Paths.BepInExRootPath, "ErrorLog.log");
        // ErrorLog.log is added only when non-empty; SizeOf gives 0 for a missing or unreadable
        // file.
        if (SizeOf(errLog) > 0) files.Add(("bepinex/ErrorLog.log", errLog, 4 * MB));

        if (!string.IsNullOrEmpty(DiagEnv.ConsoleLogPath))
        {
            // Player-prev.log is looked for beside the current console log. A path with no
            // directory part yields "", so the name is combined as a relative path.
            var dir = Path.GetDirectoryName(DiagEnv.ConsoleLogPath) ?? "";
            AddIfExists(files, "unity/Player.log", DiagEnv.ConsoleLogPath, 16 * MB);
            AddIfExists(files, "unity/Player-prev.log", Path.Combine(dir, "Player-prev.log"), 16 * MB);
        }

        AddIfExists(files, "config/BepInEx.cfg", Path.Combine(Paths.ConfigPath, "BepInEx.cfg"), 1 * MB);
        string? corePath = null;
        // A failing config lookup just leaves corePath null.
        try { corePath = Kit.Plugin?.Config?.ConfigFilePath; } catch { }
        // When corePath is null or missing, AddIfExists skips the entry, so the fallback name is
        // never written.
        AddIfExists(files, "config/" + Path.GetFileName(corePath ?? "sodapi.core.cfg"), corePath, 1 * MB);

        if (DiagConfig.IncludeModConfigs?.Value == true)
        {
            try
            {
                // Every *.cfg in the config folder is added unless its path is already listed
                // (compared ignoring case), so BepInEx.cfg and the core config are not duplicated.
                foreach (var cfg in Directory.GetFiles(Paths.ConfigPath, "*.cfg"))
                    if (!files.Any(f => string.Equals(f.path, cfg, StringComparison.OrdinalIgnoreCase)))
                        files.Add(("config/" + Path.GetFileName(cfg), cfg, 1 * MB));
            }
            catch { }
        }

        var small = new List<(string entry, string text)>();
        string? digest = null;
        // The digest is built only on the main thread with a world ready. If it throws, the
        // failure text becomes the digest, so digest.txt is still written.
        if (MainThreadQueue.IsMain && GameState.WorldReady)
        {
            try { digest = DiagDigest.Build("bug-report"); }
            catch (Exception e) { digest = "digest failed: " + e.Message; }
        }

        // hasDigest lets the file list in report.txt mention digest.txt.
        small.Add(("report.txt", BuildText(reason, files, digest != null)));
        small.Add(("patches.txt", DiagPatches.Report()));
        small.Add(("sodapi/recent.log", DiagLog.Recent(int.MaxValue)));
        if (digest != null) small.Add(("digest.txt", digest));
        small.Add(("crashes.txt", CrashListing()));

        // The zip is written under a .tmp name and renamed only after the archive and stream are
        // disposed, so the final name appears only for a complete file. A .tmp left by an
        // interrupted build is removed by the next Prune.
        var tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            // Generated texts go first, then the copied files. Each one is redacted.
            foreach (var (entry, text) in small) AddEntry(zip, entry, Redact(text));
            foreach (var (entry, p, cap) in files)
            {
                string text;
                // An unreadable file becomes a short placeholder entry instead of aborting the
                // whole report.
                try { text = ReadShared(p, cap); }
                catch (Exception e) { text = $"(could not read {Path.GetFileName(p)}: {e.Message})"; }
                AddEntry(zip, entry, Redact(text));
            }
        }
        // File.Move does not overwrite. The name was chosen unused above, and the lock keeps other
        // builds in this process from taking it.
        File.Move(tmp, path);

        if (DiagConfig.CopyToDesktop?.Value == true)
        {
            try
            {
                // An existing desktop copy with the same name is overwritten. Any failure here is
                // ignored and does not affect the saved report.
                var desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (!string.IsNullOrEmpty(desk) && Directory.Exists(desk))
                    File.Copy(path, Path.Combine(desk, Path.GetFileName(path)), true);
            }
            catch { }
        }

        // Pruning runs after the rename, so the new zip counts among the reports that are kept.
        Prune();

        // Integer division, so a 1,500-byte zip reports 1 KB.
        var kb = SizeOf(path) / 1024;
        Kit.Log?.LogMessage($"[Diagnostics] Bug report saved: {path} ({kb} KB, {timer.ElapsedMilliseconds} ms). Attach this file when you report a problem.");
        return path;
    }

    /// <summary>
    /// Skips null or empty paths and files that do not exist at this moment.
    /// </summary>
    private static void AddIfExists(List<(string, string, long)> files, string entry, string? path, long cap)
    {
        if (!string.IsNullOrEmpty(path) && File.Exists(path)) files.Add((entry, path, cap));
    }

    /// <summary>
    /// Returns 0 for a missing file or on any error, so callers can treat 0 as "nothing to
    /// include".
    /// </summary>
    private static long SizeOf(string path)
    {
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; } catch { return 0; }
    }

    private static void AddEntry(ZipArchive zip, string name, string text)
    {
        // Each entry is UTF-8 without a BOM, and null text becomes an empty entry.
        using var s = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        using var w = new StreamWriter(s, new UTF8Encoding(false));
        w.Write(text ?? "");
    }

    // Keep the tail if the file has grown past the cap. The tail is where the
    // error is.
    private static string ReadShared(string path, long cap)
    {
        // The share flags let the file stay open for writing or deletion by its owner, which log
        // files still in use need.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        long len = fs.Length;
        string note = "";
        // Example: a 40 MB file with a 32 MB cap seeks to 8 MB, and the note reads "file is 40 MB;
        // only the last 32 MB are included".
        if (len > cap)
        {
            fs.Seek(len - cap, SeekOrigin.Begin);
            note = $"(file is {len / MB} MB; only the last {cap / MB} MB are included)\n";
        }
        // The reader starts at the current position, so only the tail is decoded.
        using var r = new StreamReader(fs, Encoding.UTF8, true);
        return note + r.ReadToEnd();
    }

    private static void FlushBepInEx()
    {
        try
        {
            // ToList snapshots the listener collection so it can change during the loop. Only disk
            // listeners are flushed.
            foreach (var l in Logger.Listeners.ToList())
                if (l is DiskLogListener dl) dl.LogWriter?.Flush();
        }
        catch { }
    }

    // The newest LogOutput*.log that mentions this session's id, otherwise the newest one.
    private static string? FindLogOutput()
    {
        try
        {
            var dir = new DirectoryInfo(Paths.BepInExRootPath);
            // Candidates are ordered newest first by last write time, so the first match is the
            // newest matching file.
            var all = dir.GetFiles("LogOutput*.log").OrderByDescending(f => f.LastWriteTimeUtc).ToList();
            if (all.Count == 0) return null;

            foreach (var f in all)
            {
                try
                {
                    using var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                    // The head is at most 4 MB, so the int cast cannot overflow. The check uses
                    // `got` because one Read may return fewer bytes.
                    var head = new byte[(int)Math.Min(fs.Length, 4 * MB)];
                    int got = fs.Read(head, 0, head.Length);
                    if (Encoding.UTF8.GetString(head, 0, got).IndexOf(DiagLog.SessionId, StringComparison.Ordinal) >= 0)
                        return f.FullName;
                }
                catch { }
            }
            // When no file mentions the session id, the newest file is used.
            return all[0].FullName;
        }
        catch { return null; }
    }

    private static void Prune()
    {
        try
        {
            var dir = new DirectoryInfo(Folder);
            // Names sort newest first because the stamp is yyyyMMdd_HHmmss; a _2 suffix sorts
            // above its base name because '_' is above '.'. The 30 newest reports are kept and the
            // rest are deleted.
            foreach (var old in dir.GetFiles("SodApi-report_*.zip").OrderByDescending(f => f.Name, StringComparer.Ordinal).Skip(30))
                try { old.Delete(); } catch { }
            // Removes leftover .tmp files from interrupted builds. The current build's .tmp has
            // already been renamed by this point.
            foreach (var stray in dir.GetFiles("*.zip.tmp"))
                try { stray.Delete(); } catch { }
        }
        catch { }
    }

    // -- redaction ------------------------------------------------------

    // Replaces the Windows user name where it appears as a path segment, with
    // backslashes, with forward slashes, and with the doubled backslashes of
    // JSON string literals, ignoring case.
    internal static string Redact(string? s)
    {
        // Null becomes "" and empty stays empty.
        if (string.IsNullOrEmpty(s)) return s ?? "";
        string user;
        try { user = Environment.UserName; } catch { return s; }
        // User names shorter than two characters are left alone.
        if (string.IsNullOrEmpty(user) || user.Length < 2) return s;

        // A name is replaced only between separators on both sides. For example,
        // C:\Users\name\AppData becomes C:\Users\<user>\AppData, but a path ending in \Users\name
        // with no trailing separator is unchanged.
        s = s.Replace("\\Users\\" + user + "\\", "\\Users\\<user>\\", StringComparison.OrdinalIgnoreCase);
        s = s.Replace("/Users/" + user + "/", "/Users/<user>/", StringComparison.OrdinalIgnoreCase);
        s = s.Replace("\\\\Users\\\\" + user + "\\\\", "\\\\Users\\\\<user>\\\\", StringComparison.OrdinalIgnoreCase);
        return s;
    }

    private static string CrashListing()
    {
        var sb = new StringBuilder();
        try
        {
            // Lists the ten newest .dmp files for the game in the user's CrashDumps folder, with
            // whole-MB sizes.
            var localLow = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps");
            sb.AppendLine("Windows crash dumps (" + localLow + "):");
            if (Directory.Exists(localLow))
            {
                var dmps = new DirectoryInfo(localLow).GetFiles("Shadows of Doubt*.dmp")
                    .OrderByDescending(f => f.LastWriteTime).Take(10).ToList();
                if (dmps.Count == 0) sb.AppendLine("  none");
                foreach (var d in dmps) sb.AppendLine($"  {d.Name}  {d.Length / MB} MB  {d.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", Inv)}");
            }
            else sb.AppendLine("  folder missing");
        }
        catch (Exception e) { sb.AppendLine("  " + e.Message); }

        // Each block has its own try, so a failure in one listing still leaves the other.
        try
        {
            var unity = Path.Combine(Path.GetTempPath(), "ColePowered Games", "Shadows of Doubt", "Crashes");
            sb.AppendLine("Unity crash folder (" + unity + "):");
            if (Directory.Exists(unity))
            {
                // Lists both files and folders, newest ten by last write time.
                var items = new DirectoryInfo(unity).GetFileSystemInfos().OrderByDescending(f => f.LastWriteTime).Take(10).ToList();
                if (items.Count == 0) sb.AppendLine("  empty");
                foreach (var d in items) sb.AppendLine($"  {d.Name}  {d.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", Inv)}");
            }
            else sb.AppendLine("  folder missing");
        }
        catch (Exception e) { sb.AppendLine("  " + e.Message); }

        // Reports the flag DiagLog keeps about how the previous session ended.
        sb.AppendLine($"Previous SOD API session ended {(DiagLog.PreviousCrashed ? "WITHOUT a clean exit (crash, kill, or an exit path SOD API could not observe)" : "cleanly or unknown")}.");
        return sb.ToString();
    }

    /// <summary>
    /// Writes a section header, then the body. If the body throws, a failure line is appended and
    /// the remaining sections still run.
    /// </summary>
    private static void Sec(StringBuilder sb, string title, Action<StringBuilder> body)
    {
        sb.Append("\n== ").Append(title).Append(" ==\n");
        try { body(sb); }
        catch (Exception e) { sb.Append("  (section failed: ").Append(Guard.Unwrap(e).Message).Append(")\n"); }
    }

    /// <summary>
    /// Three decimals in invariant culture, so 0.5 becomes "0.500".
    /// </summary>
    private static string Ms(double v) => v.ToString("0.000", Inv);

    private static string BuildText(string reason, List<(string entry, string path, long cap)> files, bool hasDigest)
    {
        var sb = new StringBuilder(64 * 1024);
        var now = DateTime.Now;

        sb.Append("SOD API bug report\n");
        sb.Append("Reason: ").Append(reason).Append('\n');
        // Local time and UTC are both given so timestamps can be matched across machines.
        sb.Append("Time: ").Append(now.ToString("yyyy-MM-dd HH:mm:ss", Inv)).Append(" (UTC ").Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", Inv)).Append(")\n");
        // Uptime is cut to whole seconds, so 3725.9 s prints as 01:02:05.
        sb.Append("SOD API: ").Append(Kit.BuildId).Append(" (API ").Append(Kit.ApiVersion.ToString()).Append(") by ").Append(Kit.FrameworkAuthor)
          .Append(", session ").Append(DiagLog.SessionId).Append(", uptime ").Append(TimeSpan.FromSeconds((int)Kit.Clock.Elapsed.TotalSeconds))
          .Append(", frame ").Append(KitRunner.Frame).Append('\n');
        sb.Append("Previous session: ").Append(DiagLog.PreviousCrashed ? "did NOT exit cleanly" : "clean or unknown").Append('\n');

        Sec(sb, "Game and runtime", s =>
        {
            string game = GameState.Build;
            string desc = "?";
            bool? printDebug = null, devMode = null, alwaysErr = null;
            int? logLevel = null;
            // Game.Instance is read only on the main thread. Off it, the description and flags
            // stay "?".
            if (MainThreadQueue.IsMain)
            {
                try
                {
                    var g = Game.Instance;
                    if (g != null)
                    {
                        desc = g.buildDescription;
                        printDebug = g.printDebug; devMode = g.devMode; alwaysErr = g.alwaysPrintErrors; logLevel = g.debugPrintLevel;
                    }
                }
                catch { }
            }
            s.Append($"  Game build: {game} ({desc}), Application.version {DiagEnv.AppVersion}, Unity {DiagEnv.UnityVersion}, buildGUID {DiagEnv.BuildGuid}\n");
            try
            {
                var fi = new FileInfo(Path.Combine(Paths.GameRootPath, "GameAssembly.dll"));
                if (fi.Exists) s.Append($"  GameAssembly.dll: {fi.Length} bytes, {fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm", Inv)} (42.03a = 71226368 bytes)\n");
            }
            catch { }
            string? harmony = "?";
            // Each version lookup is guarded on its own, and any value it cannot read prints as
            // "?".
            try { Harmony.VersionInfo(out var hv); harmony = hv?.ToString() ?? "?"; } catch { }
            string il2cpp = "?";
            try { il2cpp = typeof(Il2CppInterop.Runtime.IL2CPP).Assembly.GetName().Version?.ToString() ?? "?"; } catch { }
            string bepin = "?";
            try { bepin = Paths.BepInExVersion?.ToString() ?? "?"; } catch { }
            s.Append($"  BepInEx {bepin}, HarmonyX {harmony}, Il2CppInterop {il2cpp}, .NET {Environment.Version}, {(Environment.Is64BitProcess ? "x64" : "x86")}\n");
            s.Append($"  OS: {DiagEnv.Os}\n  CPU: {DiagEnv.Cpu} ({DiagEnv.CpuCount} threads), RAM {DiagEnv.RamMb} MB\n  GPU: {DiagEnv.Gpu}, VRAM {DiagEnv.VramMb} MB\n");
            s.Append($"  Game log flags: printDebug={Fmt(printDebug)} debugPrintLevel={Fmt(logLevel)} devMode={Fmt(devMode)} alwaysPrintErrors={Fmt(alwaysErr)}\n");
            s.Append($"  SOD API: DevMode={KitConfig.IsDev} LoopbackCoop={KitConfig.Loopback?.Value ?? false}; Unity log hook installed={DiagLog.UnityHookInstalled} delivering={DiagLog.UnityHookLive}\n");
            s.Append($"  Game folder: {Paths.GameRootPath}\n");
        });

        Sec(sb, "Session", s =>
        {
            s.Append($"  Phase {GameState.Phase}, world ready {GameState.WorldReady}\n");
            s.Append($"  Co-op role {SessionState.Role}, transport {SessionState.Transport ?? "none"}, local player #{SessionState.LocalId}\n");
            s.Append("  Players: ").Append(string.Join(", ", SessionState.PlayerIds.Select(id => $"#{id} {SessionState.NameOf(id)}"))).Append('\n');
            // The save file and game time are read only on the main thread.
            if (MainThreadQueue.IsMain)
            {
                try { var c = RestartSafeController.Instance; var fi = (c != null) ? c.saveStateFileInfo : null; s.Append($"  Save file: {(fi != null ? fi.Name : "none")}\n"); } catch { }
                try { var d = SessionData.Instance; if (d != null) s.Append($"  Game time {d.gameTime.ToString("0.000", Inv)}, startedGame={d.startedGame}, play={d.play}\n"); } catch { }
            }
            s.Append($"  Frames: {DiagCosts.Fps.ToString("0.0", Inv)} fps (last second), avg {DiagCosts.AvgRecentMs.ToString("0.0", Inv)} ms, worst in-game frame {DiagCosts.SessionWorstMs.ToString("0.0", Inv)} ms, in-game hitches >100 ms: {DiagCosts.Hitches}\n");
        });

        // The sites list is taken once and shared by the Mods, Errors and NRE sections, so their
        // counts agree.
        var sites = DiagErrors.All();
        Sec(sb, "Mods", s => WriteMods(s, sites));
        // The cap note in the title appears only when Overflow is above zero.
        Sec(sb, $"Errors ({sites.Count} sites, {DiagErrors.Occurrences} occurrences" + (DiagErrors.Overflow > 0 ? $", {DiagErrors.Overflow} more beyond the {500}-site cap" : "") + ")", s => WriteErrors(s, sites));
        Sec(sb, "NullReferenceException sites", s => WriteNre(s, sites));
        Sec(sb, "SOD API callback failures (per mod)", s =>
        {
            var fails = DiagErrors.Failures();
            if (fails.Count == 0) { s.Append("  none\n"); return; }
            foreach (var f in fails)
            {
                s.Append($"  {f.Mod?.Name} / '{f.Site}': {f.Count} failure(s) in {f.Calls} call(s){(f.Disabled ? ", SWITCHED OFF" : "")}; last: {f.LastMessage}\n");
                int n = 0;
                foreach (var line in (f.FirstStack ?? "").Split('\n'))
                {
                    if (line.Trim().Length == 0) continue;
                    s.Append("      ").Append(line.TrimEnd('\r')).Append('\n');
                    // The first stack is cut to 20 non-blank lines, followed by "...".
                    if (++n >= 20) { s.Append("      ...\n"); break; }
                }
            }
        });
        Sec(sb, "Error/Fatal lines logged by source", s =>
        {
            var by = DiagErrors.LoggedBySource;
            if (by.Count == 0) { s.Append("  none\n"); return; }
            // Sources are listed by logged count, highest first.
            foreach (var kv in by.OrderByDescending(k => k.Value)) s.Append($"  {kv.Key}: {kv.Value}\n");
        });
        Sec(sb, "Per-mod cost (SOD API callbacks)", s =>
        {
            foreach (var m in DiagCosts.All())
            {
                s.Append($"  {m.Mod?.Name}: avg {Ms(m.AverageMs)} ms/frame, last second {Ms(m.RecentMs)}, worst frame {Ms(m.WorstFrameMs)} ms");
                if (m.WorstFrameMs > 0) s.Append($" ({m.WorstAt.ToString("HH:mm:ss", Inv)}, {m.WorstPhase})");
                s.Append($", total {m.TotalMs.ToString("0.0", Inv)} ms main thread / {m.AllThreadsMs.ToString("0.0", Inv)} ms all threads, {m.Calls} calls, {m.Failures} failures\n");
                // Shows the first five sites in the order DiagCosts returns them.
                foreach (var site in m.Sites.Take(5))
                    s.Append($"      {site.Name}: {site.Calls} calls, {site.TotalMs.ToString("0.0", Inv)} ms{(site.Failures > 0 ? $", {site.Failures} failures" : "")}{(site.Disabled ? ", off" : "")}\n");
            }
        });
        Sec(sb, "SOD API events", s => { foreach (var line in EventTable()) s.Append("  ").Append(line).Append('\n'); });
        Sec(sb, "Patch conflicts (full list in patches.txt)", s =>
        {
            var c = DiagPatches.Conflicts();
            if (c.Count == 0) { s.Append("  none\n"); return; }
            foreach (var x in c) s.Append($"  [{x.Kind}] {x.Method}: {x.Detail}\n");
            // This count is reported only when at least one conflict exists, because the early
            // return above comes first.
            var refused = SafePatch.Report.Where(r => !r.Ok).ToList();
            if (refused.Count > 0) s.Append($"  {refused.Count} SOD API patch attempt(s) were refused or failed (see patches.txt)\n");
        });
        Sec(sb, "Files in this report", s =>
        {
            s.Append("  report.txt, patches.txt, sodapi/recent.log, crashes.txt").Append(hasDigest ? ", digest.txt" : "").Append('\n');
            // Maps each zip entry to its source path. The paths are redacted later along with the
            // rest of report.txt.
            foreach (var (entry, p, _) in files) s.Append($"  {entry}  <- {p}\n");
            s.Append("  Windows user names in paths are replaced with <user>.\n");
        });

        return sb.ToString();
    }

    /// <summary>
    /// Null prints as "?".
    /// </summary>
    private static string Fmt<T>(T? v) where T : struct => v.HasValue ? v.Value.ToString() : "?";

    /// <summary>
    /// Strips the game root, ignoring case, and then leading separators. For example, root D:\Game
    /// and path D:\Game\BepInEx\plugins\a.dll give BepInEx\plugins\a.dll. Any other path is
    /// returned unchanged.
    /// </summary>
    private static string Relative(string? path)
    {
        if (string.IsNullOrEmpty(path)) return "?";
        try
        {
            var root = Paths.GameRootPath;
            if (path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return path.Substring(root.Length).TrimStart('\\', '/');
        }
        catch { }
        return path;
    }

    private static void WriteMods(StringBuilder s, List<ErrorSite> sites)
    {
        var loaded = new List<PluginInfo>();
        // If the chainloader or its plugins cannot be read, the list stays empty and the section
        // still prints.
        try { loaded = IL2CPPChainloader.Instance?.Plugins?.Values.Where(p => p != null).ToList() ?? loaded; } catch { }

        s.Append($"  {loaded.Count} BepInEx plugin(s) loaded, {ModRegistry.All.Count} use SodApi\n");
        foreach (var p in loaded.OrderBy(p => p.Metadata?.Name, StringComparer.OrdinalIgnoreCase))
        {
            var guid = p.Metadata?.GUID ?? "?";
            var ctx = ModRegistry.Find(guid);
            string hash = "?";
            try
            {
                var fi = new FileInfo(p.Location);
                hash = fi.Exists ? $"{Relative(p.Location)} ({fi.Length / 1024} KB, {fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm", Inv)})" : Relative(p.Location);
            }
            catch { }
            // Errors are credited to a plugin when a site's mod id matches its GUID or its mod
            // name matches the plugin name.
            int errs = sites.Where(x => x.ModId == guid || x.Mod == p.Metadata?.Name).Sum(x => x.Count);
            s.Append($"  {p.Metadata?.Name} {p.Metadata?.Version} [{guid}]  {hash}");
            if (ctx != null) s.Append("  SOD API");
            if (ctx != null && ctx.IsDisabled) s.Append($"  DISABLED: {ctx.DisabledReason}");
            if (ctx != null && ctx.IsSessionOff) s.Append("  OFF FOR THIS SESSION (host's choice)");
            if (errs > 0) s.Append($"  errors: {errs}");
            s.Append('\n');
        }
        // Lists registry entries that have no BepInEx plugin and are not SodApi itself.
        foreach (var ctx in ModRegistry.All.Where(c => c.Plugin == null && !c.IsSodApi))
            s.Append($"  (library) {ctx.Name} {ctx.Version} [{ctx.Id}]  {Relative(ctx.Assembly?.Location)}\n");

        try
        {
            var bad = IL2CPPChainloader.Instance?.DependencyErrors;
            if (bad != null && bad.Count > 0)
            {
                s.Append("  Dependency errors:\n");
                foreach (var d in bad) s.Append("    ").Append(d).Append('\n');
            }
        }
        catch { }
    }

    private static void WriteErrors(StringBuilder s, List<ErrorSite> sites)
    {
        // Prints a per-mod summary by total occurrences, then each site by count, with its sample
        // cut to 14 non-blank lines.
        if (sites.Count == 0) { s.Append("  none\n"); return; }

        s.Append("  By mod:\n");
        foreach (var g in sites.GroupBy(x => x.Mod).OrderByDescending(g => g.Sum(x => x.Count)))
            s.Append($"    {g.Key}: {g.Count()} site(s), {g.Sum(x => x.Count)} occurrence(s)\n");

        foreach (var x in sites.OrderByDescending(x => x.Count))
        {
            s.Append($"  #{x.Id} [{x.Kind}] x{x.Count}  {(x.IsFromMod ? "mod: " : "in: ")}{x.Mod}  {x.Message}\n");
            if (x.Site.Length > 0) s.Append("      at ").Append(x.Site).Append('\n');
            if (x.Callback.Length > 0) s.Append("      SOD API callback: ").Append(x.Callback).Append('\n');
            if (x.PatchedMethod.Length > 0) s.Append("      inside patched method: ").Append(x.PatchedMethod).Append('\n');
            if (x.Suspects.Length > 0) s.Append("      mods patching methods on this stack: ").Append(x.Suspects).Append('\n');
            if (x.Disabled) s.Append("      the callback was switched off after repeated failures\n");
            s.Append($"      first {x.FirstSeen.ToString("HH:mm:ss", Inv)} (frame {x.FirstFrame}), last {x.LastSeen.ToString("HH:mm:ss", Inv)}{(x.IsNre ? ", NullReference" : "")}\n");
            int n = 0;
            foreach (var line in x.Sample.Split('\n'))
            {
                if (line.Trim().Length == 0) continue;
                s.Append("        ").Append(line.TrimEnd('\r')).Append('\n');
                if (++n >= 14) { s.Append("        ...\n"); break; }
            }
        }
    }

    private static void WriteNre(StringBuilder s, List<ErrorSite> sites)
    {
        // Falls back to the message when a site has no location text.
        var nre = sites.Where(x => x.IsNre).OrderByDescending(x => x.Count).ToList();
        if (nre.Count == 0) { s.Append("  none\n"); return; }
        foreach (var x in nre)
            s.Append($"  #{x.Id} x{x.Count}  {x.Mod}  {(x.Site.Length > 0 ? x.Site : x.Message)}\n");
    }

    // One line per SodEvent<T> static field in this assembly: its name, its
    // subscriber count and, when it is not available, the reason.
    internal static List<string> EventTable()
    {
        var rows = new List<string>();
        // Reference equality keeps one row per event instance, even when several fields point to
        // the same event.
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        Type[] types;
        try { types = SafeReflection.Types(typeof(Kit).Assembly); }
        catch (ReflectionTypeLoadException e) { types = e.Types; }
        catch { types = Array.Empty<Type>(); }

        foreach (var t in types)
        {
            // Open generic types are skipped because their static fields cannot be read.
            if (t == null || t.ContainsGenericParameters) continue;
            FieldInfo[] fields;
            try { fields = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly); }
            catch { continue; }

            foreach (var f in fields)
            {
                var ft = f.FieldType;
                if (!ft.IsGenericType || ft.GetGenericTypeDefinition() != typeof(SodEvent<>)) continue;
                object? ev;
                try { ev = f.GetValue(null); } catch { continue; }
                if (ev == null || !seen.Add(ev)) continue;

                var et = ev.GetType();
                // The properties are read by reflection because T differs per field. Missing
                // properties default to the field name, 0 subscribers, and available.
                string name = et.GetProperty("Name")?.GetValue(ev) as string ?? f.Name;
                int subs = (int)(et.GetProperty("SubscriberCount")?.GetValue(ev) ?? 0);
                bool avail = (bool)(et.GetProperty("IsAvailable")?.GetValue(ev) ?? true);
                string? reason = et.GetProperty("UnavailableReason")?.GetValue(ev) as string;
                rows.Add($"{name}: {subs} subscriber(s){(avail ? "" : " UNAVAILABLE: " + reason)}");
            }
        }
        // Ordinal sorting gives the same order on every run and locale.
        rows.Sort(StringComparer.Ordinal);
        return rows;
    }
}
