/*
 * Keeps each mod's side-job settings in a save slot keyed by mod id and pushes their merged result
 * into the game's side-job controller. Clients send their edits to the host, which checks, clamps
 * and stores them; on the authority, Change stores directly. Apply runs on world ready, on slot
 * changes and on mod changes. It combines all active mods' settings, sets the global and
 * per-preset switches on top of the remembered game values, and publishes count overrides that a
 * Harmony postfix on the preset frequency method reads. World unload restores the presets' own
 * flags and clears the remembered values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using SodApi.Net.Abstractions;
using UnityEngine;

namespace SodApi;

/// <summary>
/// Side jobs: which kinds appear in the game, and how many of each.
/// The game asks each job preset for its frequency (JobPreset.GetFrequencyForSocialCreditLevel).
/// Mods change that count per job kind through a postfix on that method.
///
/// Removing a kind switches its preset off. The game's own toggle is remembered and combined with it.
/// </summary>
internal static class JobsEngine
{
    /// <summary>
    /// One mod's settings: Off stops all jobs, Disabled lists preset names to switch off, and
    /// Counts replaces a preset's frequency by name.
    /// </summary>
    public sealed class Dto
    {
        public bool Off { get; set; }
        public List<string> Disabled { get; set; } = new();
        public Dictionary<string, int> Counts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    const string Channel = "sodapi.jobs";

    static SaveSlot<Dictionary<string, Dto>>? _slot;
    /// <summary>
    /// The controller's enableJobs as found at the first Apply of a world; _gotOrigEnabled guards
    /// the capture and is reset on unload.
    /// </summary>
    static bool _origEnabled;
    static bool _gotOrigEnabled;
    /// <summary>
    /// Each touched preset's own disabled flag, captured once per world so that later Apply calls
    /// combine with it and not with their own earlier result.
    /// </summary>
    static readonly Dictionary<string, bool> _origDisabled = new(StringComparer.OrdinalIgnoreCase);
    static readonly List<JobPreset> _touched = new();
    /// <summary>
    /// Merged count overrides read by the postfix; Apply swaps in a new dictionary rather than
    /// editing this one.
    /// </summary>
    static Dictionary<string, int> _counts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Temporary offset added to a preset's frequency, present only while Create runs its creation
    /// pass.
    /// </summary>
    static readonly Dictionary<string, int> _extra = new(StringComparer.OrdinalIgnoreCase); // per type, for Create
    /// <summary>
    /// Set before the patch attempt, so a failed patch is not retried.
    /// </summary>
    static bool _patched;

    internal static void Init()
    {
        _slot = Kit.Self.Save.Slot<Dictionary<string, Dto>>("jobs", () => new Dictionary<string, Dto>());
        // Slot changes before the world is ready are not applied; the world-ready handler picks
        // them up then.
        _slot.Changed.Subscribe(Kit.Self, _ => { if (GameState.WorldReady) Apply(); });
        Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ => Apply());
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ =>
        {
            // Put back each preset's own flag, then forget the remembered originals so the next
            // world captures its own.
            foreach (var p in _touched)
                try { if (_origDisabled.TryGetValue(p.name, out var o)) p.disabled = o; } catch { }
            _touched.Clear();
            _origDisabled.Clear();
            _gotOrigEnabled = false;
        });
        Sod.Session.ModsChangedEvent.Subscribe(Kit.Self, _ => { if (GameState.WorldReady) Apply(); });

        KitChannels.On(Channel, OnReceive, Kit.Self);
        NetService.AllowClientRelay(Channel);
    }

    internal static Dto Own(ModContext mod)
    {
        var all = _slot?.Value;
        // An unknown mod or a missing slot yields a fresh empty Dto that is not stored.
        return (mod != null && all != null && all.TryGetValue(mod.Id, out var d)) ? d : new Dto();
    }

    internal static void Change(ModContext mod, Action<Dto> change)
    {
        if (mod == null || mod.IsSessionOff) return;
        // Off the main thread, the call is reposted to run there.
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(mod, () => Change(mod, change)); return; }

        // The JSON round trip gives a deep copy, so the callback cannot alter the stored Dto
        // before Store replaces it.
        var copy = JsonSerializer.Deserialize<Dto>(JsonSerializer.Serialize(Own(mod)))!;
        change(copy);
        if (Sod.Session.IsAuthority) Store(mod.Id, copy);
        else
        {
            // Non-authority peers send [modId, settings] to the host; send failures are dropped
            // silently.
            try { KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(new object[] { mod.Id, copy }), Target.Host); } catch { }
        }
    }

    static void Store(string modId, Dto d)
    {
        _slot!.Update(map =>
        {
            // An entry with nothing set is removed, so the save keeps no empty entries.
            if (!d.Off && d.Disabled.Count == 0 && d.Counts.Count == 0) map.Remove(modId);
            else map[modId] = d;
            return map;
        });
    }

    /// <summary>
    /// Per-player message window: its start time and the count received in it.
    /// </summary>
    static readonly Dictionary<ushort, (double start, int count)> _rate = new();

    static void OnReceive(PlayerRef from, byte[] data)
    {
        // Only the host handles this, and never for its own messages; payloads over 16 KiB are
        // ignored.
        if (data == null || data.Length > 16 * 1024 || from.IsLocal || !Sod.Session.IsHost) return;
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => OnReceive(from, data)); return; }

        double now = Ticks.Now;
        // Within five seconds of a window's start, 20 messages are accepted (the first sets count
        // 1, the 21st is dropped); after that a new window starts.
        if (_rate.TryGetValue(from.Id, out var r) && now - r.start < 5.0)
        {
            if (r.count >= 20) return;
            _rate[from.Id] = (r.start, r.count + 1);
        }
        else _rate[from.Id] = (now, 1);

        try
        {
            using var doc = JsonDocument.Parse(data);
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() != 2) return;
            var modId = doc.RootElement[0].GetString();
            // The mod id must name a registered mod.
            if (ModRegistry.Find(modId) == null) return;
            var d = JsonSerializer.Deserialize<Dto>(doc.RootElement[1].GetRawText());
            if (d == null) return;
            // Rejects lists over 100 entries and any null name.
            if (d.Disabled.Count > 100 || d.Counts.Count > 100 || d.Disabled.Contains(null!)) return;
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Negative counts are dropped and the rest capped at 50, so a peer sending 80 stores
            // 50.
            foreach (var kv in d.Counts) if (kv.Value >= 0) counts[kv.Key] = Math.Min(kv.Value, 50);
            d.Counts = counts;
            Store(modId!, d);
        }
        catch { }
    }

    // ----- reading the game -----

    /// <summary>The kinds of job this game has (the preset names), for a selection list.</summary>
    internal static IReadOnlyList<string> TypeNames()
    {
        try
        {
            var jc = SideJobController.Instance;
            if (jc == null) return Array.Empty<string>();
            var list = new List<string>();
            foreach (var t in jc.jobTracking)
                if (t?.preset != null) list.Add(t.preset.name);
            return list;
        }
        catch { return Array.Empty<string>(); }
    }

    static JobPreset? PresetOf(string type)
    {
        try
        {
            foreach (var t in SideJobController.Instance.jobTracking)
                if (t?.preset != null && string.Equals(t.preset.name, type, StringComparison.OrdinalIgnoreCase)) return t.preset;
        }
        catch { }
        return null;
    }

    /// <summary>The jobs that are out now.</summary>
    internal static IReadOnlyList<SideJobInfo> ActiveJobs()
    {
        var list = new List<SideJobInfo>();
        try
        {
            foreach (var t in SideJobController.Instance.jobTracking)
                if (t != null)
                    foreach (var j in t.activeJobs)
                        if (j != null) list.Add(new SideJobInfo(j));
        }
        catch { }
        return list;
    }

    internal static SideJobInfo? Find(int id)
    {
        try
        {
            return SideJobController.Instance.allJobsDictionary.TryGetValue(id, out var j) && j != null ? new SideJobInfo(j) : null;
        }
        catch { return null; }
    }

    // ----- applying -----

    /// <summary>
    /// Apply the current state: switch off disabled kinds, and arm a postfix that adjusts the counts.
    /// Main thread.
    /// </summary>
    internal static void Apply()
    {
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, Apply); return; }
        var jc = SideJobController.Instance;
        if (jc == null) return;

        // Merge rule: Off from any mod stops jobs, disabled names are unioned, and for a kind
        // counted by several mods the last one enumerated wins. Mods that are off for the session
        // or disabled contribute nothing.
        bool off = false;
        var disabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var all = _slot?.Value;
        if (all != null)
            foreach (var kv in all)
            {
                var mod = ModRegistry.Find(kv.Key);
                if (mod == null || mod.IsSessionOff || mod.IsDisabled) continue;
                off |= kv.Value.Off;
                foreach (var d in kv.Value.Disabled) disabled.Add(d);
                foreach (var c in kv.Value.Counts) counts[c.Key] = c.Value;
            }

        try
        {
            if (!_gotOrigEnabled) { _origEnabled = jc.enableJobs; _gotOrigEnabled = true; }
            // Jobs stay on only if the game had them on and no mod asked for Off.
            jc.enableJobs = _origEnabled && !off;
        }
        catch { }

        try
        {
            foreach (var t in jc.jobTracking)
            {
                var p = t?.preset;
                if (p == null) continue;
                if (!_origDisabled.ContainsKey(p.name)) { _origDisabled[p.name] = p.disabled; _touched.Add(p); }
                // A mod can add to the game's own disabled flag but cannot turn on a preset the
                // game had off.
                p.disabled = _origDisabled[p.name] || disabled.Contains(p.name);
            }
        }
        catch { }

        _counts = counts;
        // The patch is installed the first time any override exists.
        if (counts.Count > 0 || _extra.Count > 0) EnsurePatch();
    }

    static void EnsurePatch()
    {
        if (_patched) return;
        _patched = true;
        var m = Sod.Reflect.Method(typeof(JobPreset), "GetFrequencyForSocialCreditLevel");
        var post = typeof(FrequencyPatch).GetMethod(nameof(FrequencyPatch.Postfix), BindingFlags.NonPublic | BindingFlags.Static);
        var r = Kit.Self.Patch.Method(m, null, new global::HarmonyLib.HarmonyMethod(post!));
        if (!r.Ok) Kit.Log?.LogWarning($"Jobs: job counts cannot be changed on this game build ({r.Outcome} {r.Detail}).");
    }

    internal static class FrequencyPatch
    {
        internal static void Postfix(JobPreset __instance, ref int __result)
        {
            // Fast path when neither mods nor Create have anything to change.
            if (_counts.Count == 0 && _extra.Count == 0) return;
            try { __result = Frequency(__instance, __result); } catch { }
        }
    }

    internal static int Frequency(JobPreset p, int game)
    {
        string name;
        try { name = p.name; } catch { return game; }
        // A count replaces the game's value and the Create offset is added on top: game 3, count
        // 5, offset 1 gives 6.
        int c = _counts.TryGetValue(name, out var v) ? v : game;
        if (_extra.TryGetValue(name, out var e)) c += e;
        return c;
    }

    // ----- creating / paying / ending -----

    /// <summary>
    /// Create one job of this kind. The game runs its own matching pass with the frequency as just
    /// computed, which can create nothing. Main thread, host.
    /// Returns the new job, or null.
    /// </summary>
    internal static SideJobInfo? Create(string type)
    {
        // Only the authority, on the main thread, with a loaded world; otherwise null.
        if (!MainThreadQueue.IsMain || !Sod.Session.IsAuthority || !GameState.WorldReady) return null;
        var preset = PresetOf(type);
        var jc = SideJobController.Instance;
        if (preset == null || jc == null) return null;

        SideJobController.JobTracking? track = null;
        foreach (var t in jc.jobTracking)
            if (t?.preset != null && t.preset.Pointer == preset.Pointer) { track = t; break; }
        if (track == null) return null;

        var before = new HashSet<int>();
        // Job ids present before the pass, used afterwards to spot the new one.
        foreach (var j in track.activeJobs) if (j != null) before.Add(j.jobID);

        bool wasOn = jc.enableJobs, wasOff = preset.disabled;
        EnsurePatch();
        _extra.Remove(preset.name);
        int base0;
        // With the offset cleared, this reads the frequency the postfix gives, including any mod
        // count; if it throws, the current job count is used.
        try { base0 = preset.GetFrequencyForSocialCreditLevel(); } catch { base0 = track.activeJobs.Count; }
        // The offset lifts the frequency to one more than the jobs now out: 2 active with base 2
        // gives offset 1, frequency 3.
        _extra[preset.name] = track.activeJobs.Count + 1 - base0;

        try
        {
            // Both switches are forced on for the pass and, with the offset removed, put back in
            // finally even if the pass throws.
            jc.enableJobs = true;
            preset.disabled = false;
            jc.JobCreationCheck();
        }
        catch (Exception ex)
        {
            Kit.Self.Log.Once("jobs-create", "Jobs: creating a job failed: " + Guard.Unwrap(ex).Message);
        }
        finally
        {
            _extra.Remove(preset.name);
            jc.enableJobs = wasOn;
            preset.disabled = wasOff;
        }

        // The first job whose id was not seen before is returned; none means the pass created
        // nothing.
        foreach (var j in track.activeJobs)
            if (j != null && !before.Contains(j.jobID)) return new SideJobInfo(j);
        return null;
    }

    /// <summary>Scale a job's reward over its questions so the total is <paramref name="crows"/>.</summary>
    internal static bool SetReward(SideJobInfo info, int crows)
    {
        if (!MainThreadQueue.IsMain || !Sod.Session.IsAuthority) return false;
        try
        {
            var jobData = info.Native;
            // The case's questions are used when it has any, otherwise the job's own.
            var questions = jobData.thisCase != null && jobData.thisCase.resolveQuestions != null && jobData.thisCase.resolveQuestions.Count > 0
                ? jobData.thisCase.resolveQuestions
                : jobData.resolveQuestions;
            crows = Math.Max(0, crows);
            int sum = 0;
            foreach (var q in questions) if (q != null) sum += q.reward;
            // With no questions the total goes straight onto the job, and the job is not passed to
            // CoopWorld.
            if (questions.Count == 0) { jobData.reward = crows; return true; }
            int left = crows, n = 0;
            for (int i = 0; i < questions.Count; i++)
            {
                var q = questions[i];
                if (q == null) continue;
                n++;
                // Each question gets its share of the old total, rounded, and the last gets
                // whatever is left, so rewards 1, 1, 1 with crows 10 become 3, 3, 4. With an old
                // sum of zero the split is even.
                int r = sum > 0 ? Mathf.RoundToInt(crows * (q.reward / (float)sum)) : crows / questions.Count;
                if (i == questions.Count - 1) r = left;
                // Clamping to what is left keeps rounding from overshooting the total.
                r = Math.Max(0, Math.Min(r, left));
                q.reward = r;
                left -= r;
            }
            jobData.reward = crows;
            CoopWorld.Job(jobData.jobID);
            return true;
        }
        catch { return false; }
    }

    internal static bool End(SideJobInfo info)
    {
        if (!MainThreadQueue.IsMain || !Sod.Session.IsAuthority) return false;
        try
        {
            // The id is read before End so it can still be passed on afterwards.
            int id = info.Id;
            info.Native.End();
            CoopWorld.Job(id);
            return true;
        }
        catch { return false; }
    }
}
