using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using BepInEx.Logging;

namespace SodApi;

// Mod data cannot go into the game's own save file, so each save keeps a sidecar folder right beside it:
//
//     <save>.sod
//     <save>_sodapi\
//         slots.json     mod data, as JSON, under the "entries" key, with a little about the save it belongs to
//         mods\          (only when there were mod files to keep) each mod's files, copied as they were
//
// A folder is always replaced as a whole, so a half-written sidecar is never left in place. A sidecar whose save is
// gone is re-attached to the save if that save was renamed, and moved to the data folder's orphans folder otherwise.
internal static class Sidecar
{
    internal const string Suffix = "_sodapi";
    internal const string SlotsFile = "slots.json";
    internal const string ModsFolder = "mods";
    internal const int Format = 1;
    private const int KeepOrphans = 20;

    /// <summary>
    /// Every method here that touches sidecar folders takes this lock, so reads, writes, deletes
    /// and the start-up sweep never interleave.
    /// </summary>
    internal static readonly object IoLock = new();

    // ---- reading and writing ----

    internal static string FolderFor(string savePath)
        => string.IsNullOrEmpty(savePath)
            ? null
            : Path.Combine(Path.GetDirectoryName(savePath) ?? "", Path.GetFileNameWithoutExtension(savePath) + Suffix);

    // A folder with none of our files at all reads as an empty sidecar, the same as no folder at all.
    internal static SidecarData Read(string folder, string dataRoot)
    {
        if (folder == null) return null;
        lock (IoLock)
        {
            if (!Directory.Exists(folder)) return null;
            // HasRaw is worked out before slots.json is looked at, so a sidecar holding only mods\
            // still reports its raw files.
            var data = new SidecarData { HasRaw = Directory.Exists(Path.Combine(folder, ModsFolder)) };
            var file = Path.Combine(folder, SlotsFile);
            if (!File.Exists(file)) return data;
            try
            {
                Parse(File.ReadAllBytes(file), data);
            }
            catch (Exception e)
            {
                // Whatever Parse filled in before failing is dropped, so mods never see half of a
                // damaged file.
                data.Json.Clear();
                data.Text.Clear();
                var copy = Quarantine(file, dataRoot);
                Kit.Self?.Log.Error($"SOD API data of this save is damaged ({file}): {Guard.Unwrap(e).Message}. "
                    + "Mods start from their defaults" + (copy != null ? $"; a copy of the damaged file is at {copy}." : "."));
            }
            return data;
        }
    }

    // Copies the mods' raw files into a staging folder, from which the sidecar's mods\ folder is taken once the
    // sidecar is written. Files named .sod* or lying under a folder whose name ends in ']' are skipped.
    // Null when there is nothing to stage.
    internal static string StageRaw(string folder, string rawRoot)
    {
        if (folder == null || rawRoot == null || !Directory.Exists(rawRoot)) return null;
        // A raw folder with no files anywhere stages nothing, and the lock is not taken.
        if (!Directory.EnumerateFiles(rawRoot, "*", SearchOption.AllDirectories).Any()) return null;
        lock (IoLock)
        {
            // The "<folder>.tmp-<stamp>" name is the pattern that Delete and Sweep clear away, so
            // a staging folder left by a crash does not linger.
            var staged = folder + ".tmp-" + Stamp();
            try
            {
                var skipped = CopyTree(rawRoot, Path.Combine(staged, ModsFolder), gameSafe: true);
                if (skipped > 0)
                    Kit.Self?.Log.Once("sidecar-skip", $"{skipped} mod file(s) were not stored with the save: "
                        + "names ending in .sod* or folders ending in ']' would confuse the game.", LogLevel.Warning);
                // When every file was skipped, CopyTree created no folders, so there is nothing to
                // hand on.
                return Directory.Exists(staged) ? staged : null;
            }
            catch
            {
                // A partly copied staging folder is removed before the error goes up.
                TryDeleteTree(staged);
                throw;
            }
        }
    }

    // A staged folder that was never handed to the writer goes.
    internal static void Discard(string staged)
    {
        if (staged == null) return;
        lock (IoLock) TryDeleteTree(staged);
    }

    // Writes (or replaces) a sidecar; when there is no data left to keep, the folder is removed instead.
    // The folder is replaced as a whole, so the game's enumeration never sees a half sidecar and nothing stale lingers.
    internal static bool Write(string folder, SidecarData d, string staged, out string error)
    {
        error = null;
        lock (IoLock)
        {
            var hasRaw = staged != null && Directory.Exists(Path.Combine(staged, ModsFolder));
            // Nothing left to keep: the staged folder and the old sidecar both go, so an emptied
            // save leaves no folder behind.
            if (d.Json.Count == 0 && d.Text.Count == 0 && !hasRaw)
            {
                TryDeleteTree(staged);
                try { DeleteTree(folder); return true; }
                catch (Exception e) { error = e.Message; return false; }
            }
            var parent = Path.GetDirectoryName(folder);
            var name = Path.GetFileName(folder);
            var stamp = Stamp();
            // With raw files, the staged folder becomes the new sidecar itself, with slots.json
            // written into it. Without them, a fresh tmp folder is made.
            var tmp = hasRaw ? staged : Path.Combine(parent, name + ".tmp-" + stamp);
            // A staged folder without mods\ has nothing in it worth keeping.
            if (!hasRaw) TryDeleteTree(staged);
            string displaced = null;
            try
            {
                Directory.CreateDirectory(tmp);
                File.WriteAllBytes(Path.Combine(tmp, SlotsFile), Serialize(d));
                if (Directory.Exists(folder))
                {
                    // The old sidecar is moved aside, not deleted, so it can be put back if the
                    // final move fails. Sweep also restores it if the game stops between the two
                    // moves.
                    displaced = Path.Combine(parent, name + ".old-" + stamp);
                    Directory.Move(folder, displaced);
                }
                try { Directory.Move(tmp, folder); }
                catch
                {
                    // It is put back only if the sidecar name is still free, so a folder that did
                    // arrive is never overwritten.
                    if (displaced != null && !Directory.Exists(folder)) { Directory.Move(displaced, folder); displaced = null; }
                    throw;
                }
                // The old copy goes only once the new folder is in place.
                if (displaced != null) TryDeleteTree(displaced);
                return true;
            }
            catch (Exception e)
            {
                error = Guard.Unwrap(e).Message;
                // On failure this also removes the staged folder, because tmp is that folder when
                // there were raw files.
                TryDeleteTree(tmp);
                return false;
            }
        }
    }

    // Removes a save's sidecar along with any leftovers of writes cut short.
    internal static void Delete(string folder)
    {
        if (folder == null) return;
        lock (IoLock)
        {
            TryDeleteTree(folder);
            try
            {
                var parent = Path.GetDirectoryName(folder);
                var name = Path.GetFileName(folder);
                if (Directory.Exists(parent))
                    foreach (var leftover in Directory.GetDirectories(parent, name + ".*"))
                    {
                        var leftName = Path.GetFileName(leftover);
                        // Only the names Write and StageRaw create are removed; other folders
                        // sharing the prefix are left alone.
                        if (leftName.StartsWith(name + ".tmp-", StringComparison.OrdinalIgnoreCase)
                            || leftName.StartsWith(name + ".old-", StringComparison.OrdinalIgnoreCase))
                            TryDeleteTree(leftover);
                    }
            }
            catch
            {
                // a leftover that cannot be removed is clutter, not harm
            }
        }
    }

    // Once at start: finish (or drop) writes cut short by the game stopping mid way.
    internal static void Sweep(string saveDir, string dataRoot)
    {
        lock (IoLock)
        {
        if (saveDir == null || !Directory.Exists(saveDir)) return;
        foreach (var dir in Directory.GetDirectories(saveDir))
        {
            var name = Path.GetFileName(dir);
            try
            {
                // A ".old-" folder means a write stopped between its two moves. If the sidecar
                // name is empty, the old folder is restored; otherwise the new one landed and the
                // old copy goes. "old > 0" requires a save name before the suffix.
                var old = name.IndexOf("_sodapi.old-", StringComparison.OrdinalIgnoreCase);
                if (old > 0)
                {
                    // Example: "case1_sodapi.old-<stamp>" is cut back to "case1_sodapi".
                    var fellow = Path.Combine(saveDir, name[..(old + Suffix.Length)]);
                    if (!Directory.Exists(fellow)) Directory.Move(dir, fellow);
                    else DeleteTree(dir);
                    continue;
                }
                // A ".tmp-" folder was never a complete sidecar, so it is dropped.
                if (name.IndexOf("_sodapi.tmp-", StringComparison.OrdinalIgnoreCase) > 0) DeleteTree(dir);
            }
            catch (Exception e)
            {
                Kit.Self?.Log.Debug("Sidecar sweep: " + name + ": " + e.Message);
            }
        }
        // This runs as a second pass, so folders restored above are checked against their saves
        // too.
        foreach (var dir in Directory.GetDirectories(saveDir))
        {
            var name = Path.GetFileName(dir);
            if (!name.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase)) continue;
            var baseName = name[..^Suffix.Length];
            // Folders whose base name starts with COOP_ are never re-attached, emptied or moved
            // here.
            if (baseName.StartsWith("COOP_", StringComparison.OrdinalIgnoreCase) || SaveExists(saveDir, baseName)) continue;
            // The save this folder belonged to is gone: an empty folder goes, one that matches exactly one renamed save
            // follows it, and any other is moved to the orphans folder.
            try
            {
                if (!Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Any()) { DeleteTree(dir); continue; }
                if (TryReattach(saveDir, dir, name)) continue;
                MoveToOrphans(dir, name, dataRoot);
            }
            catch (Exception e)
            {
                Kit.Self?.Log.Warning("Sidecar sweep: could not tidy " + dir + ": " + e.Message);
            }
        }
        }
    }

    /// <summary>
    /// A save counts as present if either its .sod or its .sodb file exists.
    /// </summary>
    internal static bool SaveExists(string dir, string baseName)
        => File.Exists(Path.Combine(dir, baseName + ".sod"))
           || File.Exists(Path.Combine(dir, baseName + ".sodb"));

    internal static bool IsSaveFile(string path)
    {
        var ext = Path.GetExtension(path);
        return string.Equals(ext, ".sod", StringComparison.OrdinalIgnoreCase)
               || string.Equals(ext, ".sodb", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryReattach(string saveDir, string dir, string name)
    {
        var d = new SidecarData();
        var file = Path.Combine(dir, SlotsFile);
        if (!File.Exists(file)) return false;
        try { Parse(File.ReadAllBytes(file), d); } catch { return false; }
        if (d.SaveLength < 0) return false; // nothing recorded to match by
        var candidates = new List<string>();
        foreach (var f in Directory.GetFiles(saveDir))
        {
            // Saves that already have a sidecar are never candidates, so re-attaching cannot
            // replace another save's data.
            if (!IsSaveFile(f) || Directory.Exists(FolderFor(f))) continue;
            var info = new FileInfo(f);
            if (info.Length != d.SaveLength) continue;
            // The save must match the recorded length exactly and the recorded write time to
            // within two seconds.
            if (Math.Abs((info.LastWriteTimeUtc - d.SaveModifiedUtc).TotalSeconds) > 2) continue;
            candidates.Add(f);
        }
        // No match, or more than one, leaves the folder to go to the orphans folder; a guess could
        // attach data to the wrong save.
        if (candidates.Count != 1) return false;
        var target = FolderFor(candidates[0]);
        Directory.Move(dir, target);
        Kit.Self?.Log.Info($"SOD API data '{name}' re-attached to the renamed save '{Path.GetFileName(candidates[0])}'.");
        return true;
    }

    private static void MoveToOrphans(string dir, string name, string dataRoot)
    {
        // Without a data folder, the orphan stays where it is.
        if (dataRoot == null) return;
        var orphans = Path.Combine(dataRoot, "SodApi", "orphans");
        Directory.CreateDirectory(orphans);
        // The stamp keeps the same orphan name, moved more than once, from colliding.
        var target = Path.Combine(orphans, name + "-" + Stamp());
        Directory.Move(dir, target);
        Kit.Self?.Log.Info($"SOD API data '{name}' has no save any more; moved to {target}.");
        try
        {
            // Only the 20 newest orphans, by creation time, are kept. A failure here never undoes
            // the move.
            var kept = new DirectoryInfo(orphans).GetDirectories().OrderByDescending(x => x.CreationTimeUtc).ToList();
            for (var i = KeepOrphans; i < kept.Count; i++) TryDeleteTree(kept[i].FullName);
        }
        catch { }
    }

    private static string Quarantine(string file, string dataRoot)
    {
        if (dataRoot == null) return null;
        try
        {
            var dir = Path.Combine(dataRoot, "SodApi", "damaged");
            Directory.CreateDirectory(dir);
            // The copy is named after the sidecar folder, e.g. "case1_sodapi-<stamp>.json". A null
            // result only leaves the copy out of the log message.
            var copy = Path.Combine(dir, Path.GetFileName(Path.GetDirectoryName(file)) + "-" + Stamp() + ".json");
            File.Copy(file, copy, true);
            return copy;
        }
        catch { return null; }
    }

    // ---- the data file in and out ----

    private static void Parse(byte[] bytes, SidecarData d)
    {
        // Comments and trailing commas are accepted, so a hand-edited file still loads.
        using var doc = JsonDocument.Parse(bytes, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new FormatException("the file is not a JSON object");
        // A missing format reads as 0.
        d.Format = root.TryGetProperty("format", out var f) && f.TryGetInt32(out var fo) ? fo : 0;
        // a newer format is still read as far as this version understands it, with a single warning
        if (d.Format > Format) Kit.Self?.Log.Once("sidecar-format",
            $"A save's SOD API data was written by a newer SOD API (format {d.Format}); reading what this version understands.",
            LogLevel.Warning);
        if (root.TryGetProperty("game", out var g) && g.ValueKind == JsonValueKind.String) d.Game = g.GetString();
        if (root.TryGetProperty("save", out var s) && s.ValueKind == JsonValueKind.Object)
        {
            if (s.TryGetProperty("file", out var sf) && sf.ValueKind == JsonValueKind.String) d.SaveFile = sf.GetString();
            if (s.TryGetProperty("length", out var sl) && sl.TryGetInt64(out var len)) d.SaveLength = len;
            // TryGetDateTime is only valid on a string element, hence the kind check first.
            if (s.TryGetProperty("modifiedUtc", out var sm) && sm.ValueKind == JsonValueKind.String && sm.TryGetDateTime(out var t))
                d.SaveModifiedUtc = t.ToUniversalTime();
        }
        if (root.TryGetProperty("coop", out var cp) && cp.ValueKind == JsonValueKind.Object)
        {
            d.Coop = true;
            if (cp.TryGetProperty("hostSave", out var hs) && hs.ValueKind == JsonValueKind.String) d.HostSave = hs.GetString();
        }
        if (root.TryGetProperty("entries", out var entries) && entries.ValueKind == JsonValueKind.Object)
            foreach (var p in entries.EnumerateObject())
                d.Json[p.Name] = p.Value.GetRawText();
        if (root.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.Object)
            foreach (var p in text.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String) d.Text[p.Name] = p.Value.GetString();
    }

    private static byte[] Serialize(SidecarData d)
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteNumber("format", Format);
            w.WriteString("sodapi", "0.8.0");
            w.WriteString("game", d.Game ?? "?");
            w.WriteString("savedAt", DateTime.UtcNow.ToString("o"));
            // The save block is what TryReattach matches by, so a sidecar written without it can
            // only go to the orphans folder.
            if (d.SaveFile != null)
            {
                w.WriteStartObject("save");
                w.WriteString("file", d.SaveFile);
                w.WriteNumber("length", d.SaveLength);
                w.WriteString("modifiedUtc", d.SaveModifiedUtc.ToString("o"));
                w.WriteEndObject();
            }
            if (d.Coop)
            {
                w.WriteStartObject("coop");
                w.WriteString("hostSave", d.HostSave);
                w.WriteEndObject();
            }
            // Text entries read earlier are carried over, and invalid JSON from mods is added to
            // them.
            var junk = new Dictionary<string, string>(d.Text, StringComparer.Ordinal);
            w.WriteStartObject("entries");
            // Ordinal key order makes the same data produce the same file.
            foreach (var kv in d.Json.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                JsonDocument doc;
                try { doc = JsonDocument.Parse(kv.Value); }
                catch { junk[kv.Key] = kv.Value; continue; } // a mod handed us something that is not JSON: keep it as text under its own key
                // The value is re-emitted rather than copied, so it is known to be valid JSON and
                // matches the file's indentation.
                using (doc) { w.WritePropertyName(kv.Key); doc.RootElement.WriteTo(w); }
            }
            w.WriteEndObject();
            // The "text" object is written only when it has something in it.
            if (junk.Count > 0)
            {
                w.WriteStartObject("text");
                foreach (var kv in junk.OrderBy(k => k.Key, StringComparer.Ordinal)) w.WriteString(kv.Key, kv.Value);
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }
        return stream.ToArray();
    }

    // ---- file copying with the game's own restrictions, inside and out ----

    internal static int CopyTree(string src, string dst, bool gameSafe)
    {
        var skipped = 0;
        if (!Directory.Exists(src)) return 0;
        foreach (var file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(src, file);
            // Skipped files are counted, not copied. Paths below the source are kept, and existing
            // targets are overwritten.
            if (gameSafe && !IsGameSafe(relative)) { skipped++; continue; }
            var target = Path.Combine(dst, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
        return skipped;
    }

    private static bool IsGameSafe(string relative)
    {
        // The StartsWith test covers .sod, .sodb and any other ".sod" extension.
        if (Path.GetExtension(relative).StartsWith(".sod", StringComparison.OrdinalIgnoreCase)) return false; // would look like a save to the game
        var dir = Path.GetDirectoryName(relative);
        // Only folder names are checked for a trailing ']'; a file's own name is not.
        if (string.IsNullOrEmpty(dir)) return true;
        foreach (var part in dir.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }))
            if (part.EndsWith("]", StringComparison.Ordinal)) return false;
        return true;
    }

    // Read-only files anywhere are what stops plain delete calls, so clear the attribute first.
    internal static void DeleteTree(string path)
    {
        // A null or missing path does nothing.
        if (path == null || !Directory.Exists(path)) return;
        foreach (var f in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
            try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
        Directory.Delete(path, recursive: true);
    }

    internal static void TryDeleteTree(string path)
    {
        try { DeleteTree(path); }
        catch (Exception e) { Kit.Self?.Log.Debug("Could not delete " + path + ": " + e.Message); }
    }

    /// <summary>
    /// UTC to the millisecond, so names stamped by different calls sort by time. Two calls in the
    /// same millisecond give the same stamp.
    /// </summary>
    private static string Stamp() => DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
}
