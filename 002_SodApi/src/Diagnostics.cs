/*
 * Holds the public records that crash diagnostics hands out: error sites, per-mod handler
 * failures, cost figures, patch conflicts, blame results and event arguments. ModDiagnostics is a
 * per-mod front over the static DiagErrors, DiagCosts and DiagDigest stores. DiagModule starts
 * each diagnostic subsystem in its own guarded step, reports patch conflicts once plugins have
 * loaded, and runs five guarded parts every tick. DialogTarget answers questions about the citizen
 * a conversation is with, each one falling back to a default on a missing citizen or a throw.
 * DialogContext queues the conversation's steps in call order until it is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SodApi;

// Crash diagnostics: complete logging, attribution, and the conflict report.
public sealed class ErrorSite {
    public string ExceptionType { get; internal set; } = "";
    public string Message { get; internal set; } = "";
    public string Site { get; internal set; } = "";
    public string Callback { get; internal set; } = "";
    public string Mod { get; internal set; } = "";
    public string ModId { get; internal set; } = "";
    public string ModFrame { get; internal set; } = "";
    public string PatchedMethod { get; internal set; } = "";
    public string Suspects { get; internal set; } = "";
    public string Sample { get; internal set; } = "";
    internal ErrorSite() { }
    public int Id { get; internal set; }
    public ErrorKind Kind { get; internal set; }
    public bool IsFromMod { get; internal set; }
    public int Count { get; internal set; }
    public DateTime FirstSeen { get; internal set; }
    public DateTime LastSeen { get; internal set; }
    public int FirstFrame { get; internal set; }
    public bool IsNre { get; internal set; }
    public bool Disabled { get; internal set; }
    /// <summary>
    /// A shallow copy is enough because every member is a string or a value type, so the copy is a
    /// snapshot that later count or time updates on the original do not change.
    /// </summary>
    internal ErrorSite Copy() => (ErrorSite)MemberwiseClone();
    /// <summary>
    /// Example: Id 3, Count 5, Mod "X", Message "boom", Site "Foo.Bar" gives "#3 &lt;Kind&gt; x5
    /// [X] boom at Foo.Bar". The " at " part is dropped when Site is empty.
    /// </summary>
    public override string ToString() =>
        $"#{Id} {Kind} x{Count} [{Mod}] {Message}" + (Site.Length > 0 ? " at " + Site : "");
}

public sealed class ModFailure {
    public string Site { get; internal set; } = "";
    public string LastMessage { get; internal set; } = "";
    public string FirstStack { get; internal set; } = "";
    internal ModFailure() { }
    public ModContext? Mod { get; internal set; }
    public int Count { get; internal set; }
    public int Calls { get; internal set; }
    public bool Disabled { get; internal set; }
    public Exception? LastError { get; internal set; }
    public DateTime FirstSeen { get; internal set; }
    public DateTime LastSeen { get; internal set; }
    /// <summary>
    /// Example: 3 faults in 40 calls while disabled reads "Name 'Site': 3/40 failed (off): msg". A
    /// null Mod leaves the name blank.
    /// </summary>
    public override string ToString() =>
        $"{Mod?.Name} '{Site}': {Count}/{Calls} failed{(Disabled ? " (off)" : "")}: {LastMessage}";
}

public sealed class SiteCost {
    public string Name { get; internal set; } = "";
    internal SiteCost() { }
    public int Calls { get; internal set; }
    public double TotalMs { get; internal set; }
    public int Failures { get; internal set; }
    public bool Disabled { get; internal set; }
}

public sealed class ModCost {
    public IReadOnlyList<SiteCost> Sites { get; internal set; } = Array.Empty<SiteCost>();
    internal ModCost() { }
    public ModContext? Mod { get; internal set; }
    public string Name => Mod?.Name ?? "";
    public double LastFrameMs { get; internal set; }
    public double AverageMs { get; internal set; }
    public double RecentMs { get; internal set; }
    public double WorstFrameMs { get; internal set; }
    public DateTime WorstAt { get; internal set; }
    public GamePhase WorstPhase { get; internal set; }
    public double TotalMs { get; internal set; }
    public double AllThreadsMs { get; internal set; }
    public long Calls { get; internal set; }
    public int Failures { get; internal set; }
    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark on any system locale. Example: AverageMs
    /// 0.12345 shows as "0.123".
    /// </summary>
    public override string ToString() =>
        $"{Name}: avg {AverageMs.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} ms/frame, " +
        $"worst {WorstFrameMs.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} ms, {Calls} calls";
}

public sealed class PatchConflict {
    public string Method { get; internal set; } = "";
    public IReadOnlyList<string> Mods { get; internal set; } = Array.Empty<string>();
    public string Detail { get; internal set; } = "";
    internal PatchConflict() { }
    public PatchConflictKind Kind { get; internal set; }
    public override string ToString() => $"[{Kind}] {Method}: {Detail}";
}

public readonly struct ErrorBlame
{
    public readonly string Mod;
    public readonly string ModId;
    public readonly string Frame;
    public readonly string PatchedMethod;
    public readonly bool IsFromMod;
    internal ErrorBlame(string mod, string modId, string frame, string patched, bool fromMod)
    {
        // Null arguments become defaults, and a missing mod name reads "Game".
        Mod = mod ?? "Game"; ModId = modId ?? ""; Frame = frame ?? ""; PatchedMethod = patched ?? ""; IsFromMod = fromMod;
    }
    /// <summary>
    /// Blame that is not from a mod reads "game code". It still names the patched method when one
    /// is known, so game code running inside a method that some mod patched is noted.
    /// </summary>
    public override string ToString() =>
        !IsFromMod ? "game code" + (PatchedMethod.Length > 0 ? " (inside patched " + PatchedMethod + ")" : "")
                   : Mod + " at " + Frame;
}

public sealed class UnityLogArgs : SodEventArgs
{
    internal UnityLogArgs() { }
    public string Condition { get; internal set; } = "";
    public string StackTrace { get; internal set; } = "";
    public LogType Type { get; internal set; }
    /// <summary>
    /// Only Error and Exception count as errors. Warning, Assert and Log entries do not.
    /// </summary>
    public bool IsError => Type == LogType.Error || Type == LogType.Exception;
}

public sealed class BugReportArgs : SodEventArgs
{
    internal BugReportArgs() { }
    public string Path { get; internal set; } = "";
    public string Reason { get; internal set; } = "";
}

public sealed class ErrorSiteArgs : SodEventArgs
{
    internal ErrorSiteArgs() { }
    public ErrorSite? Site { get; internal set; }
    public bool IsNew { get; internal set; }
    public bool Tripped { get; internal set; }
}

public sealed class PeerDigestArgs : SodEventArgs
{
    internal PeerDigestArgs() { }
    public string Tag { get; internal set; } = "";
    public string Digest { get; internal set; } = "";
    public string LocalDigest { get; internal set; } = "";
    public IReadOnlyList<string> Differences { get; internal set; } = Array.Empty<string>();
    public PlayerRef Player { get; internal set; }
    /// <summary>
    /// Matches depends only on the Differences list, never on comparing the Digest strings.
    /// </summary>
    public bool Matches => Differences.Count == 0;
}

// Per-mod view onto our attribution and accounting. Carries no state of its
// own: every query is a view over DiagErrors and DiagCosts.
public sealed class ModDiagnostics
{
    /// <summary>
    /// The only state this class holds. Every query passes it to the static stores, so results are
    /// always current.
    /// </summary>
    readonly ModContext _mod;
    internal ModDiagnostics(ModContext mod) => _mod = mod;

    /// <summary>What this mod costs per frame.</summary>
    public ModCost Cost => DiagCosts.Of(_mod);

    /// <summary>Exceptions attributed to this mod.</summary>
    public IReadOnlyList<ErrorSite> Errors => DiagErrors.ForMod(_mod);

    /// <summary>Handler faults this mod made, per site.</summary>
    public IReadOnlyList<ModFailure> Failures => DiagErrors.Failures(_mod);

    /// <summary>
    /// Adds a section to the bug-report digest for this mod.
    /// </summary>
    public Subscription AddDigestSection(string name, Action<DigestWriter> write) => DiagDigest.Add(_mod, name, write);

    /// <summary>
    /// Writes the bug-report bundle now, with this mod's name in the reason.
    /// </summary>
    public string? SaveBugReport(string? reason = null) =>
        Sod.Diagnostics.SaveBugReport(_mod.Name + (string.IsNullOrWhiteSpace(reason) ? "" : ": " + reason));
}

// Every step we start is guarded: a failing part is logged and the rest
// still starts.
sealed class DiagModule : IKitModule
{
    /// <summary>
    /// Sizes the once-only warning flags. Tick uses slots 0 to 4, so any part added there needs an
    /// index below 8.
    /// </summary>
    const int Slots = 8;
    /// <summary>
    /// Static and never reset, so each tick part logs its failure at most once per process.
    /// </summary>
    static readonly bool[] _warned = new bool[Slots];
    public int Order => -1000;

    public void Init()
    {
        Step("config", () => DiagConfig.Bind(Kit.Plugin?.Config));
        Step("log capture", DiagLog.Start);
        Step("error table", DiagErrors.Start);
        Step("costs", DiagCosts.Start);
        Step("digest channels", DiagDigest.Start);
        Step("environment", DiagEnv.Capture);
        // The tick is registered under the same -1000 value as this module's Order.
        Step("tick", () => Ticks.AddKit("Diagnostics", Tick, -1000));
        Step("chainloader", () =>
        {
            // When no chainloader instance exists, the plugins-loaded conflict report never runs.
            var loader = BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance;
            if (loader != null) loader.Finished += OnPluginsLoaded;
        });
        Step("lifecycle", () =>
        {
            // Each time a world becomes ready, a marker is logged and game debug logging is
            // applied again if it is enabled, so the setting holds across world loads.
            Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ =>
            {
                DiagLog.Marker("world ready");
                if (Sod.Diagnostics.GameDebugLog) Sod.Diagnostics.ApplyGameDebug();
            }, Run.Always);
            Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => DiagLog.Marker("world unloaded"), Run.Always);
        });
        // DiagLog.Stop is deferred to shutdown rather than called here.
        Step("shutdown", () => Kit.OnShutdown(DiagLog.Stop));
        DiagOverlay.Visible = DiagConfig.OverlayOnLaunch?.Value ?? false;
        Kit.Log?.LogInfo($"[Diagnostics] session {DiagLog.SessionId}: log capture on, bug report key {DiagConfig.ReportCombo}, log file {DiagLog.SessionPath}");
    }

    /// <summary>
    /// A throw is unwrapped with Guard.Unwrap before logging, and it never stops the later steps in
    /// Init.
    /// </summary>
    static void Step(string what, Action a)
    {
        try { a(); }
        catch (Exception ex) { Kit.Log?.LogWarning($"[Diagnostics] {what} failed to start: {Guard.Unwrap(ex).Message}"); }
    }

    /// <summary>
    /// Conflicts of kind Shared are only counted, and every other kind is logged as a warning.
    /// Example: 5 conflicts with 2 non-Shared logs "3 method(s) patched by several mods" and two
    /// warnings. The empty catch keeps any failure from leaving the Finished handler.
    /// </summary>
    static void OnPluginsLoaded()
    {
        try
        {
            DiagBlame.Prewarm();
            var conflicts = DiagPatches.Conflicts();
            int hard = conflicts.Count(c => c.Kind != PatchConflictKind.Shared);
            string traces = DiagLog.UnityHookLive ? "Unity stack traces captured" : "Unity stack traces NOT captured";
            Kit.Log?.LogInfo($"[Diagnostics] plugins loaded; {traces}; {conflicts.Count - hard} method(s) patched by several mods.");
            foreach (var c in conflicts.Where(c => c.Kind != PatchConflictKind.Shared))
                Kit.Log?.LogWarning($"[Diagnostics] patch problem [{c.Kind}] {c.Method}: {c.Detail}");
        }
        catch { }
    }

    /// <summary>
    /// Each part has its own guard, so one throwing part does not skip the parts after it.
    /// </summary>
    static void Tick()
    {
        // A throwing part is reported once and retried next tick.
        Part(0, "costs", DiagCosts.Tick);
        Part(1, "environment", DiagEnv.Capture);
        Part(2, "hotkeys", Keys);
        Part(3, "notices", DiagErrors.Pump);
        Part(4, "overlay", DiagOverlay.Tick);
    }

    /// <summary>
    /// After a slot's first failure, its later failures are silent, but the action is still called
    /// on every tick.
    /// </summary>
    static void Part(int slot, string what, Action a)
    {
        try { a(); }
        catch (Exception ex)
        {
            if (_warned[slot]) return;
            _warned[slot] = true;
            Kit.Log?.LogWarning($"[Diagnostics] {what} tick failed (reported once): {Guard.Unwrap(ex).Message}");
        }
    }

    /// <summary>
    /// A combo is only polled when it is set. The overlay combo flips visibility on each press.
    /// </summary>
    static void Keys()
    {
        if (DiagConfig.ReportCombo.IsSet && DiagConfig.ReportCombo.Down())
            Sod.Diagnostics.SaveBugReport("hotkey");
        if (DiagConfig.OverlayCombo.IsSet && DiagConfig.OverlayCombo.Down())
            DiagOverlay.Visible = !DiagOverlay.Visible;
    }
}

// What a conversation runs against.
public class DialogTarget
{
    /// <summary>
    /// May be null. Every reader below checks it before use.
    /// </summary>
    internal Citizen? Cit;
    internal bool Phone;
    internal ModDialog? Opt;
    // The wrapper's source is the same Citizen on every read, so the wrap is
    // done once.
    CitizenRef? _ref;

    internal DialogTarget() { }

    public ModDialog? Dialog => Opt;
    /// <summary>
    /// Wrapped on first read and cached in _ref.
    /// </summary>
    public CitizenRef Citizen => _ref ??= CitizenRef.From(Cit);
    public Citizen? Native => Cit;
    public PlayerRef Player => PlayerRef.Local;
    public bool IsPhone => Phone;

    /// <summary>
    /// These readers catch any exception from the native citizen and return false, an empty string
    /// or 0 instead of throwing.
    /// </summary>
    public bool IsAtWork { get { try { return Cit != null && Cit!.isAtWork; } catch { return false; } } }
    public bool IsAtHome { get { try { return Cit != null && Cit!.isHome; } catch { return false; } } }
    public bool IsRestrained { get { try { var ai = Cit != null ? Cit.ai : null; return ai != null && ai.restrained; } catch { return false; } } }
    public string Job { get { try { var j = Cit != null ? Cit.job?.preset : null; return j != null ? j.name ?? "" : ""; } catch { return ""; } } }
    /// <summary>
    /// Unlike the readers above, these are not wrapped in try. They return default only when Cit is
    /// null.
    /// </summary>
    public CompanyRef Employer => Cit != null ? Cit.Employer() : default;
    public AddressRef Workplace => Cit != null ? Cit.Workplace() : default;
    public AddressRef Home => Cit != null ? Cit.Home() : default;
    public AddressRef Location => Cit != null ? Cit!.CurrentAddress() : default;
    public RoomRef Room => Cit != null ? Cit.CurrentRoom() : default;
    /// <summary>
    /// Reads SessionData's decimalClock and returns 0 when there is no session instance.
    /// </summary>
    public float Hour { get { try { var d = SessionData.Instance; return d != null ? d.decimalClock : 0f; } catch { return 0f; } } }

    // Whether the citizen's photo is tied to their name in the evidence.
    public bool NameKnown
    {
        get
        {
            try
            {
                // False when there is no evidence entry, no tied keys, or the name key is not tied
                // to the photo key.
                var ev = Cit != null ? Cit.evidenceEntry : null;
                if (ev == null) return false;
                var keys = ev.GetTiedKeys(Evidence.DataKey.photo);
                return keys != null && keys.Contains(Evidence.DataKey.name);
            }
            catch { return false; }
        }
    }

    // Null until the first meeting.
    public float? Like => Acquaintance()?.like;
    /// <summary>
    /// Like and Known each search for the acquaintance again on every read.
    /// </summary>
    public float? Known => Acquaintance()?.known;

    /// <summary>
    /// Returns null when there is no citizen, no local player, no existing acquaintance, or on any
    /// exception.
    /// </summary>
    Acquaintance? Acquaintance()
    {
        try
        {
            var player = global::Player.Instance;
            if (Cit == null || player == null) return null;
            return Cit.FindAcquaintanceExists(player, out var acquaintance) ? acquaintance : null;
        }
        catch { return null; }
    }
}

public sealed class DialogContext : DialogTarget
{
    /// <summary>
    /// Steps run in the order they were added.
    /// </summary>
    internal readonly List<DialogStep> Steps = new();
    internal bool EndRequested;
    /// <summary>
    /// Once set, Add drops new steps. End does not set it.
    /// </summary>
    internal bool Closed;

    internal DialogContext() { }

    public int Cost { get; internal set; }
    /// <summary>
    /// Only Fail sets this, and nothing here clears it.
    /// </summary>
    public bool IsFailed { get; private set; }
    public bool IsEnding => EndRequested;

    public DialogContext Say(LocalizedText text, bool shout = false)
        => Add(new DialogStep { Kind = DialogStepKind.Player, Text = text, Shout = shout });
    public DialogContext Reply(LocalizedText text, bool shout = false)
        => Add(new DialogStep { Kind = DialogStepKind.Citizen, Text = text, Shout = shout });
    /// <summary>
    /// Negative durations are clamped to zero, so Wait(-2) queues a 0-second wait.
    /// </summary>
    public DialogContext Wait(double seconds)
        => Add(new DialogStep { Kind = DialogStepKind.Wait, Seconds = Math.Max(0, seconds) });
    /// <summary>
    /// A null action adds no step and returns the same context.
    /// </summary>
    public DialogContext Then(Action action)
        => action == null ? this : Add(new DialogStep { Kind = DialogStepKind.Action, Action = action });

    /// <summary>
    /// Only raises a flag. Steps added after End are still queued until Closed is set.
    /// </summary>
    public DialogContext End() { EndRequested = true; return this; }
    public DialogContext Fail() { IsFailed = true; return this; }

    /// <summary>
    /// A null option is ignored. Cit is passed as it stands and may be null.
    /// </summary>
    public DialogContext Offer(ModDialog option)
    {
        if (option != null) DialogRuntime.AddOffer(option, Cit);
        return this;
    }

    /// <summary>
    /// Unlock and Lock pass the cached Citizen wrapper, and a null option is a no-op.
    /// </summary>
    public DialogContext Unlock(ModDialog option) { option?.Unlock(Citizen); return this; }
    public DialogContext Lock(ModDialog option) { option?.Lock(Citizen); return this; }

    // A step added after the script finished is ignored, with one warning.
    DialogContext Add(DialogStep step)
    {
        // Log.Once is keyed by the option key, so each option warns once. With no Opt the step is
        // still dropped, but nothing is logged.
        if (Closed)
        {
            Opt?.Mod.Log.Once("dialog-closed:" + Opt.Key,
                "Dialog '" + Opt.Id + "': a step was added after the conversation script finished; it is ignored.",
                BepInEx.Logging.LogLevel.Warning);
            return this;
        }
        Steps.Add(step);
        return this;
    }
}

/// <summary>
/// Each kind uses only some of the fields: Text and Shout for Player and Citizen lines, Seconds for
/// Wait, and Action for Action.
/// </summary>
sealed class DialogStep
{
    public DialogStepKind Kind;
    public LocalizedText Text;
    public bool Shout;
    public double Seconds;
    public Action? Action;
}

public sealed class DialogOptionChosenArgs : SodEventArgs
{
    internal DialogOptionChosenArgs() { }
    public CitizenRef Citizen { get; internal set; }
    public string? Option { get; internal set; }
    public ModDialog? Dialog { get; internal set; }
    /// <summary>
    /// True exactly when the chosen option maps to a ModDialog.
    /// </summary>
    public bool IsCustom => Dialog != null;
    public bool IsPhone { get; internal set; }
    public int Cost { get; internal set; }
    public bool Succeeded { get; internal set; }
}
