using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Attributes;


namespace SodApi;

/// <summary>
/// The state is cast from the stored D.S, and IsEnded treats every value from Completed on,
/// Offered aside, as ended, so order matters.
/// </summary>
public enum QuestState { Available, Active, Completed, Failed, Suspended, Abandoned, Offered, Declined }

/// <summary>
/// A live quest, as other mods and the UI see it: who took it, where it is, what was found.
/// </summary>
public sealed class QuestRun
{
    internal QuestRun(RunDto d, ModQuest def) { D = d; Def = def; }
    internal RunDto D;

    /// <summary>
    /// Written to Jump in place of a stage id by QuestContext.Complete and Fail.
    /// </summary>
    public const string CompleteStage = "$complete";
    public const string FailStage = "$fail";

    internal Dictionary<string, int> LastCounts;
    internal double OfferedAt;
    internal double CaseSince;
    internal double NextItemScan;
    internal bool CaseSeen;
    internal bool Dirty;
    internal bool ObjectivesPending;
    internal string Jump;
    internal PopupHandle Briefing;
    internal bool BriefingAnswered;
    internal bool CaseTried;
    internal double AnswerRetryAt;
    internal Dictionary<string, int> Fixed;
    /// <summary>
    /// Each entry holds the order, R.D.N when it was given, and untilStageEnds, as added by
    /// QuestContext.Order.
    /// </summary>
    internal readonly List<(CitizenOrder, int, bool)> Orders = new List<(CitizenOrder, int, bool)>();
    internal readonly List<EvDto> Pending = new List<EvDto>();
    internal readonly Dictionary<ushort, Dictionary<string, int>> Counts = new Dictionary<ushort, Dictionary<string, int>>();
    internal readonly Dictionary<string, double> ClaimAt = new Dictionary<string, double>(StringComparer.Ordinal);
    internal readonly Dictionary<int, long> StaySince = new Dictionary<int, long>();
    internal readonly Dictionary<string, double> FarSince = new Dictionary<string, double>(StringComparer.Ordinal);
    internal double LostSince = -1d;
    internal int StaySeq = -1;
    internal int AnswerShownSeq = -1;
    internal float[] Prog = Array.Empty<float>();
    internal string[] Det = Array.Empty<string>();
    internal int ProgSeq = -1;

    /// <summary>This run's id.</summary>
    public string Id => D.I;

    internal ModQuest Def;            // null if this mod isn't installed

    /// <summary>The definition for this run's quest, or null if its mod isn't installed.</summary>
    public ModQuest Quest => Def;
    /// <summary>The stable key "modid/localid".</summary>
    public string QuestKey => D.Q;
    /// <summary>The owning mod's id (the part before the slash in <see cref="QuestKey"/>).</summary>
    public string ModId
    {
        // Only a slash after the first character splits: "mymod/heist" gives "mymod"; a key with
        // no slash is returned whole.
        get { int i = D.Q.IndexOf('/'); return i > 0 ? D.Q.Substring(0, i) : D.Q; }
    }
    /// <summary>The definition's title, or the quest key while its mod isn't installed
    /// (see <see cref="IsDormant"/>).</summary>
    public string Title => Def != null ? Def.Title.Resolve() : D.Q;

    public QuestState State => (QuestState)D.S;
    public bool IsActive => State == QuestState.Active;
    public bool IsEnded => State >= QuestState.Completed && State != QuestState.Offered;
    /// <summary>True for a saved quest whose mod isn't installed.</summary>
    public bool IsDormant => Def == null;

    // ── Where it is right now ──

    /// <summary>Id of the stage the quest is currently at.</summary>
    public string Stage => D.G ?? "";

    /// <summary>The current stage's 1-based position among the authored stages (0 if none).</summary>
    public int StageNumber => Def?.StageById(D.G) is var s && s != null ? s.Index + 1 : 0;
    /// <summary>The current stage's description with {tokens} resolved, in the active language.</summary>
    public string StageText => Def?.StageById(D.G)?.Text is { } t ? Format(t) : "";

    public PlayerRef Acceptor => new(D.A);

    /// <summary>Who was offered this quest.</summary>
    public PlayerRef OfferedTo => new(D.O);
    public PlayerRef Finisher => new(D.F);

    public GameDate StartedAt => GameDate.FromAbsoluteMinute(D.T);
    public GameDate StageStartedAt => GameDate.FromAbsoluteMinute(D.E);
    /// <summary>
    /// D.D of zero or less means the quest has no deadline.
    /// </summary>
    public GameDate? Deadline => D.D > 0 ? GameDate.FromAbsoluteMinute(D.D) : null;
    public GameSpan? TimeLeft
    {
        get
        {
            if (D.D <= 0) return null;
            var d = GameDate.FromAbsoluteMinute(D.D) - Sod.Time.Now;
            // Once the deadline has passed this reads zero, never negative.
            return d.IsNegative ? GameSpan.Zero : d;
        }
    }

    /// <summary>The name of the case linked to this run, or "" if none.</summary>
    public string CaseName => D.C ?? "";
    /// <summary>
    /// Looked up again on every read.
    /// </summary>
    public Case Case => !string.IsNullOrEmpty(D.C) ? CasesImpl.Find(D.C) : null;

    /// <summary>How this quest has ended.</summary>
    public string EndReason => QuestText.Reason(this, D.R);

    /// <summary>How many times this quest has been retried.</summary>
    public int Retries => D.Rt;

    // ── Roles (snapshotted; valid for the run's lifetime) ──

    public CitizenRef Citizen(string role)
        => D.L.TryGetValue(Norm(role), out var r) && r.K == 1 ? CitizenRef.FromRaw(r.I) : default;

    /// <summary>
    /// The kind and position come from the snapshot taken at resolution and do not follow later
    /// world changes.
    /// </summary>
    public QuestPlace Place(string role)
        => D.L.TryGetValue(Norm(role), out var r) && r.K == 2
            ? new QuestPlace((QuestPlaceKind)r.P, r.I, new Vector3(r.X, r.Y, r.Z))
            : default;

    /// <summary>The item planted under an item role.</summary>
    public InteractableRef Item(string role) => QuestWorld.LocalItem(this, Norm(role));

    /// <summary>The item preset name behind an item role; "" if the role doesn't exist or isn't an item.</summary>
    public string ItemPreset(string role)
        => D.L.TryGetValue(Norm(role), out var r) && r.K == 3 ? r.S ?? "" : "";

    /// <summary>The role's citizen's given name, or its item preset's display name.</summary>
    public string RoleName(string role) => QuestText.RoleName(this, Norm(role));

    /// <summary>The goal ticklist for the current stage.</summary>
    public IReadOnlyList<QuestGoalStatus> Goals => QuestLocal.GoalStatuses(this);

    // ── Per-quest variables ──

    /// <summary>Read a value stored for this quest (fallback if it wasn't stored).</summary>
    public T Get<T>(string key, T fallback = default)
    {
        // A null or missing key, or stored JSON that does not deserialize as T, yields fallback.
        if (key == null || !D.V.TryGetValue(key, out var json)) return fallback;
        try { return System.Text.Json.JsonSerializer.Deserialize<T>(json)!; } catch { return fallback; }
    }

    // ── Text ──

    /// <summary>This quest's text in the active language, with its {tokens} resolved.</summary>
    public string Format(LocalizedText text) => QuestText.Format(this, text?.Resolve() ?? "");

    // ── Control ──
    // the calling assembly identifies the mod.

    /// <summary>Give up on this quest before it ends on its own.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Abandon() => QuestEngine.Control(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), this, "abandon", null);

    /// <summary>
    /// NoInlining keeps this frame on the stack, so GetCallingAssembly sees the mod's code rather
    /// than whoever calls it.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool GoTo(string stage) => QuestEngine.Control(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), this, "goto", stage);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Complete() => QuestEngine.Control(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), this, "complete", null);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Fail(string reason = null) => QuestEngine.Control(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), this, "fail", reason);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool CompleteGoal(string keyOrIndex) => QuestEngine.Control(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), this, "goal", keyOrIndex);

    /// <summary>Role keys are trimmed; null reads as empty.</summary>
    internal static string Norm(string role) => role?.Trim() ?? "";

    /// <summary>
    /// The stage appears only while active, e.g. "r1 (Active, intro)".
    /// </summary>
    public override string ToString() => $"{Id} ({State}{(IsActive ? ", " + Stage : "")})";
}

/// <summary>
/// What an authored check gets: the run, its roles and the world operations it may use.
/// </summary>
public sealed class QuestContext
{
    internal QuestContext(QuestRun run, PlayerRef player) { R = run; Player = player; }
    internal readonly QuestRun R;

    public QuestRun Run => R;
    public ModQuest Quest => R.Def;
    /// <summary>
    /// A dormant run has no definition; ModRegistry.Unknown keeps Log and Try usable.
    /// </summary>
    public ModContext Mod => R.Def?.Mod ?? ModRegistry.Unknown;
    public string Stage => R.Stage;
    public PlayerRef Acceptor => R.Acceptor;

    /// <summary>The player who caused this check to run.</summary>
    public PlayerRef Player { get; }
    public GameDate Now => Sod.Time.Now;

    // ── Roles ──

    public CitizenRef Citizen(string role) => R.Citizen(role);
    public QuestPlace Place(string role) => R.Place(role);
    public InteractableRef Item(string role) => R.Item(role);
    /// <summary>The role's citizen's given name, or its item preset's display name.</summary>
    public string RoleName(string role) => R.RoleName(role);

    // ── Variables ──

    /// <summary>This quest's own text in the active language, with its {tokens} resolved.</summary>
    public string Format(LocalizedText text) => R.Format(text);

    /// <summary>Read a per-quest value (fallback if it wasn't stored).</summary>
    public T Get<T>(string key, T fallback = default) => R.Get<T>(key, fallback);

    /// <summary>Store a per-quest value.</summary>
    public void Set<T>(string key, T value)
    {
        // a blank key is ignored
        if (string.IsNullOrEmpty(key)) return;
        // Values are kept as JSON text. Dirty is set only when serialization succeeds; on failure
        // the old value stays.
        try { R.D.V[key] = System.Text.Json.JsonSerializer.Serialize(value); R.Dirty = true; }
        catch (Exception ex) { Mod.Log.Warning($"Quest {R.Id}: variable '{key}' could not be stored: {ex.Message}"); }
    }

    // ── Committing ──

    /// <summary>Move to another stage at the end of this check.</summary>
    public void GoTo(string stage) => R.Jump = stage;

    /// <summary>End as a success at the end of this check.</summary>
    public void Complete() => R.Jump = QuestRun.CompleteStage;

    /// <summary>End as a failure at the end of this check; a blank reason is stored as "custom".</summary>
    public void Fail(string reason = null) { R.Jump = QuestRun.FailStage; R.D.R = string.IsNullOrEmpty(reason) ? "custom" : "!" + reason; }

    /// <summary>Award a goal by its key (or 0-based index as text) while this check runs.</summary>
    public bool CompleteGoal(string keyOrIndex) => QuestEngine.HostCompleteGoal(R, keyOrIndex, Player);

    // ── World ops ──

    /// <summary>Plant an item for this quest.</summary>
    public InteractableRef Spawn(ModItem item, string place, bool untilStageEnds = false)
        => QuestWorld.CtxSpawn(this, item, null, place, untilStageEnds);
    public InteractableRef Spawn(string presetName, string place, bool untilStageEnds = false)
        => QuestWorld.CtxSpawn(this, null, presetName, place, untilStageEnds);

    /// <summary>Give an item to a player (default: the acceptor).</summary>
    public void Give(ModItem item, PlayerRef player = default)
        => QuestEngine.SendGive(R, item?.PresetName, player.IsValid ? player : R.Acceptor);

    public void Give(string presetName, PlayerRef player = default)
        => QuestEngine.SendGive(R, presetName, player.IsValid ? player : R.Acceptor);

    /// <summary>
    /// Give one of the quest's citizens an order built by the callback; the order is tracked
    /// on the run together with the current stage.
    /// </summary>
    public CitizenOrder Order(string citizen, Func<CitizenRef, CitizenOrder> order, bool untilStageEnds = false)
    {
        var c = R.Citizen(citizen);
        // An unknown citizen role or a null callback gives null, and nothing is tracked.
        if (!c.IsValid || order == null) return null;
        CitizenOrder o = null;
        // A callback that throws is caught here, leaving o null, so no order is recorded.
        Mod.Try("Quest " + R.Id + " order", () => o = order(c));
        if (o != null) R.Orders.Add((o, R.D.N, untilStageEnds));
        return o;
    }

    /// <summary>Unlock a dialog option with one of the quest's citizens.</summary>
    public void Unlock(ModDialog option, string citizen)
    {
        var c = R.Citizen(citizen);
        if (option == null || !c.IsValid) return;
        // The unlock is applied now and also recorded in the run with the option key and the
        // citizen id.
        option.Unlock(c);
        R.D.U.Add(new UnlockDto { K = option.Key, H = c.Id });
        R.Dirty = true;
    }

    // ── Feedback ──

    public void Notify(LocalizedText text, NotifyStyle style = NotifyStyle.Info)
    {
        // A null text sends nothing.
        if (text == null) return;
        HudService.Send(Mod, HudService.Kind.Notify, Format(text), style);
    }
    public ModLog Log => Mod.Log;
}
