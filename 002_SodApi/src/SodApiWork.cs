using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using Microsoft.Win32.SafeHandles;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SodApi;

/// <summary>
/// A job, declared in a few lines. Its tasks reuse the quest system: each task is a
/// bite-size quest the boss gives the worker, with pay for finishing it. The worker keeps
/// the job across contracted shifts, earning rank and collecting strikes.
/// </summary>
public sealed class ModJob
{
    internal ModJob(ModContext mod, string id, LocalizedText title)
    {
        Mod = mod;
        Id = id;
        Title = title;
    }

    public ModContext Mod { get; }
    public string Id { get; }
    /// <summary>
    /// Joins the mod id and the job id with a slash. For example, mod "m" with job "j" gives "m/j".
    /// </summary>
    public string Key => Mod.Id + "/" + Id;
    public LocalizedText Title { get; }
    internal LocalizedText DescriptionValue;
    public LocalizedText Description => DescriptionValue;
    internal float FromHour = 9f;
    internal float ToHour = 17f;
    public float ShiftFrom => FromHour;
    public float ShiftTo => ToHour;
    internal int PayValue = 20;
    public int PayPerHour => PayValue;
    internal int MaxStrikesValue = 3;
    internal GameSpan GraceValue = GameSpan.FromMinutes(30);
    internal GameSpan GapValue = GameSpan.FromMinutes(10);
    internal JobHiring HiringValue = JobHiring.Everywhere;
    public IReadOnlyList<JobRank> Ranks => RankList;
    /// <summary>
    /// A new list is built on every read. It is a snapshot of the task ids in the order they were
    /// added.
    /// </summary>
    public IReadOnlyList<string> Tasks
    {
        get
        {
            List<string> list = new();
            foreach (JobTaskDef t in TaskList) list.Add(t.Id);
            return list;
        }
    }
    public JobHiring Hiring => HiringValue;
    /// <summary>
    /// A default or invalid PlayerRef stands for the local player. The same rule applies in Hire,
    /// Quit and Of.
    /// </summary>
    public IReadOnlyList<AddressRef> Workplaces(PlayerRef player = default, int max = 10)
        => WorkEngine.Workplaces(this, player.IsValid ? player : PlayerRef.Local, max);
    /// <summary>
    /// NoInlining keeps this method as its own stack frame, so Assembly.GetCallingAssembly reports
    /// the mod that called Hire. If the method were inlined, the request could be attributed to the
    /// wrong assembly.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Hire(PlayerRef player = default, AddressRef workplace = default)
        => WorkEngine.Request(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), "hire", player.IsValid ? player : PlayerRef.Local, Key, workplace.Id);
    /// <summary>
    /// NoInlining is needed for the same reason as in Hire: the caller's assembly decides which mod
    /// the quit request is recorded against.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Quit(PlayerRef player = default)
        => WorkEngine.Request(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), "quit", player.IsValid ? player : PlayerRef.Local, Key, 0);
    public WorkInfo? Of(PlayerRef player = default)
    {
        WorkInfo? info = WorkEngine.Info(player.IsValid ? player : PlayerRef.Local);
        // Returns null both when the player has no job and when the player works a different job.
        // The comparison is by reference to this ModJob instance.
        return info != null && ReferenceEquals(info.Job, this) ? info : null;
    }
    public IReadOnlyList<WorkInfo> Workers => WorkEngine.Workers(this);

    internal readonly List<JobTaskDef> TaskList = new();
    internal readonly List<JobRank> RankList = new();
    internal readonly List<Func<QuestPlaceCandidate, bool>> PlaceFilters = new();
    internal readonly HashSet<GameWeekday> DayList = new();
    internal readonly List<(Func<PlayerRef, bool>, LocalizedText)> Requirements = new();
    internal int QuotaTasks;
    internal int QuotaBonus;
    internal bool Business = true;
    internal float OvertimeMul = 1f;
    internal GameSpan OvertimeMax = GameSpan.FromMinutes(0);
    internal float LatePenaltyValue = 0.10f;
    internal float SpeedBonusValue = 0.25f;
    internal LocalizedText? DialogValue;
    internal LocalizedText? HireReplyValue;
    internal readonly List<string> ToolList = new();
    internal bool PayslipOn = true;
    internal bool StaffOn = true;
    internal GameSpan BreakValue = GameSpan.FromMinutes(20);
    internal int BreaksPerShift = 1;

    /// <summary>
    /// The setter throws away whatever is assigned, so the property always returns the same
    /// HiredEvent instance. It exists only so that compound assignment such as += compiles, because
    /// that needs a get and a set.
    /// </summary>
    public SodEvent<WorkArgs> Hired { get => HiredEvent; set { } }
    public SodEvent<WorkArgs> Left { get => LeftEvent; set { } }
    public SodEvent<WorkArgs> ShiftStarted { get => ShiftStartedEvent; set { } }
    public SodEvent<WorkArgs> ShiftEnded { get => ShiftEndedEvent; set { } }
    public SodEvent<WorkArgs> TaskCompleted { get => TaskCompletedEvent; set { } }
    public SodEvent<WorkArgs> TaskFailed { get => TaskFailedEvent; set { } }
    public SodEvent<WorkArgs> Promoted { get => PromotedEvent; set { } }

    internal readonly SodEvent<WorkArgs> HiredEvent = new("Work.Hired");
    internal readonly SodEvent<WorkArgs> LeftEvent = new("Work.Left");
    internal readonly SodEvent<WorkArgs> ShiftStartedEvent = new("Work.ShiftStarted");
    internal readonly SodEvent<WorkArgs> ShiftEndedEvent = new("Work.ShiftEnded");
    internal readonly SodEvent<WorkArgs> TaskCompletedEvent = new("Work.TaskCompleted");
    internal readonly SodEvent<WorkArgs> TaskFailedEvent = new("Work.TaskFailed");
    internal readonly SodEvent<WorkArgs> PromotedEvent = new("Work.Promoted");
    public override string ToString() => "ModJob(" + Key + ")";
}

/// <summary>One worker's state in a job.</summary>
public sealed class WorkInfo
{
    internal WorkInfo() { }
    public ModJob Job { get; internal set; } = null!;
    public PlayerRef Player { get; internal set; }
    public AddressRef Workplace { get; internal set; }
    public int Rank { get; internal set; }
    /// <summary>
    /// Gives null when Rank is past the end of the ladder. That includes every rank when the job
    /// declares no ranks.
    /// </summary>
    public LocalizedText? RankName => Job == null || Rank >= Job.RankList.Count ? null : Job.RankList[Rank].Name;
    public int Xp { get; internal set; }
    public int Strikes { get; internal set; }
    public int Earned { get; internal set; }
    public bool OnShift { get; internal set; }
    public GameDate ShiftStart { get; internal set; }
    public int ShiftTaskPay { get; internal set; }
    public int ShiftTasks { get; internal set; }
    public QuestRun? Task { get; internal set; }
    public string? TaskId { get; internal set; }
    public bool OnBreak { get; internal set; }
    public int BreaksLeft { get; internal set; }
    public int ShiftsWorked { get; internal set; }
    public int TasksDone { get; internal set; }
    public int BestShift { get; internal set; }
    public bool Late { get; internal set; }
    public override string ToString() => $"{Job?.Key} at {Workplace} ({Player})";
}

public sealed class WorkArgs : SodEventArgs
{
    internal WorkArgs() { }
    public ModJob Job { get; internal set; } = null!;
    public PlayerRef Player { get; internal set; }
    public AddressRef Workplace { get; internal set; }
    public string? Task { get; internal set; }
    public int Pay { get; internal set; }
    public int Rank { get; internal set; }
    public bool Fired { get; internal set; }
}

/// <summary>The job's fluent entry point: start here, then chain.</summary>
public sealed class JobBuilder
{
    internal readonly ModJob J;
    internal JobBuilder(ModJob job) { J = job; }

    /// <summary>How the job reads to the player.</summary>
    public JobBuilder Description(LocalizedText text)
    {
        J.DescriptionValue = text;
        return this;
    }

    /// <summary>Narrow the placement with a filter over candidate places.</summary>
    public JobBuilder At(Func<QuestPlaceCandidate, bool>? filter)
    {
        // Filters build up across calls to At, AtCompanies and AtAddressTypes. A null filter is
        // ignored.
        if (filter != null) J.PlaceFilters.Add(filter);
        return this;
    }

    /// <summary>Only offices of these company presets (names of SO_CompanyPreset).</summary>
    public JobBuilder AtCompanies(params string[] companyPresets)
    {
        // A null array gives an empty set, and the filter then rejects every place. Names are
        // matched ignoring case.
        HashSet<string> set = new(companyPresets ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        return At(c =>
        {
            // Reading native game objects can throw. Any failure counts as "not this company", so
            // that one bad candidate does not abort the search.
            try { CompanyPreset? preset = c.Native?.company?.preset; return preset != null && set.Contains(preset.name); }
            catch { return false; }
        });
    }

    /// <summary>Only addresses of these types (names of SO_AddressPreset, e.g. AP_Office).</summary>
    public JobBuilder AtAddressTypes(params string[] addressPresets)
    {
        // A null array gives an empty set, and the filter then rejects every place. Names are
        // matched ignoring case.
        HashSet<string> set = new(addressPresets ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        return At(c =>
        {
            try { AddressPreset? preset = c.Native?.addressPreset; return preset != null && set.Contains(preset.name); }
            catch { return false; }
        });
    }

    /// <summary>Work at any address, not just a business.</summary>
    public JobBuilder AnyAddress()
    {
        J.Business = false;
        return this;
    }

    /// <summary>The contracted hours, clamped to 0-24.</summary>
    public JobBuilder Shift(float from, float to)
    {
        // Each end is clamped on its own. A start later than the end, such as Shift(22, 6), is
        // kept as given.
        J.FromHour = Math.Clamp(from, 0, 24);
        J.ToHour = Math.Clamp(to, 0, 24);
        return this;
    }

    public JobBuilder Days(params GameWeekday[] days)
    {
        // Days replaces the earlier set instead of adding to it. Calling it with no days, or with
        // null, leaves the set empty.
        J.DayList.Clear();
        if (days != null) foreach (GameWeekday day in days) J.DayList.Add(day);
        return this;
    }

    public JobBuilder PayPerHour(int crows)
    {
        // Negative pay becomes 0.
        J.PayValue = Math.Max(0, crows);
        return this;
    }

    /// <summary>A rung of the career ladder; payMultiplier scales the pay at this rank.</summary>
    public JobBuilder Rank(LocalizedText name, int xp, float payMultiplier = 1f)
    {
        // Ranks are kept in call order and are not sorted by xp. The list index is the number
        // stored in WorkInfo.Rank.
        J.RankList.Add(new JobRank(name, Math.Max(0, xp), Math.Max(0f, payMultiplier)));
        return this;
    }

    /// <summary>How many strikes a worker may collect.</summary>
    public JobBuilder MaxStrikes(int count)
    {
        // 0 is allowed. Negative counts become 0.
        J.MaxStrikesValue = Math.Max(0, count);
        return this;
    }

    /// <summary>How long after the contracted start the worker counts as late.</summary>
    public JobBuilder LateAfter(GameSpan grace)
    {
        // The span is stored exactly as given, with no range check.
        J.GraceValue = grace;
        return this;
    }

    /// <summary>Time between finishing one task and being handed the next.</summary>
    public JobBuilder BetweenTasks(GameSpan gap)
    {
        // The span is stored exactly as given, with no range check.
        J.GapValue = gap;
        return this;
    }

    /// <summary>Where a worker signs on (Everywhere by default).</summary>
    public JobBuilder Hiring(JobHiring how)
    {
        J.HiringValue = how;
        return this;
    }

    /// <summary>The worker's ask at the NPC and what the NPC says back.</summary>
    public JobBuilder Dialog(LocalizedText ask, LocalizedText? reply = null)
    {
        J.DialogValue = ask;
        // Passing no reply clears any reply set by an earlier Dialog call.
        J.HireReplyValue = reply;
        return this;
    }

    /// <summary>Conditions a worker must meet, each with the reason given when it fails.</summary>
    public JobBuilder Requires(Func<PlayerRef, bool> check, LocalizedText reason)
    {
        // A null check is dropped silently, and its reason goes with it.
        if (check != null) J.Requirements.Add((check, reason));
        return this;
    }

    /// <summary>A task the boss gives, built as a quest.</summary>
    public JobBuilder Task(string id, LocalizedText title, Action<JobTaskBuilder>? configure)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A task id is required.", nameof(id));
        // The id is trimmed and a null title falls back to the id. Duplicate ids are not rejected.
        JobTaskDef def = new(J, id.Trim(), title ?? new LocalizedText(id));
        // configure runs before the task is added, so a task whose configure throws is never added
        // to the job.
        if (configure != null) configure(new JobTaskBuilder(def));
        J.TaskList.Add(def);
        return this;
    }

    /// <summary>A quota: a shift with at least this many tasks banked earns the bonus.</summary>
    public JobBuilder Quota(int tasks, int bonus)
    {
        // Negative values become 0.
        J.QuotaTasks = Math.Max(0, tasks);
        J.QuotaBonus = Math.Max(0, bonus);
        return this;
    }

    /// <summary>Pay for time past the contracted end, at a multiple of the base rate, up to
    /// a cap.</summary>
    public JobBuilder Overtime(float multiplier, GameSpan max)
    {
        // Negative multipliers become 0, and there is no upper bound. The cap is stored exactly as
        // given.
        J.OvertimeMul = Math.Max(0, multiplier);
        J.OvertimeMax = max;
        return this;
    }

    /// <summary>The late penalty as a fraction (0 to 1).</summary>
    public JobBuilder LatePenalty(float fraction)
    {
        // Out-of-range values are clamped, so 1.5 becomes 1 and -0.2 becomes 0.
        J.LatePenaltyValue = Math.Clamp(fraction, 0f, 1f);
        return this;
    }

    /// <summary>How much a fast finish pushes a task's pay up.</summary>
    public JobBuilder SpeedBonus(float fraction)
    {
        // There is no upper bound; only negative values are raised to 0.
        J.SpeedBonusValue = Math.Max(0f, fraction);
        return this;
    }

    /// <summary>Presets the worker is given for the job.</summary>
    public JobBuilder Tools(params string[] presets)
    {
        // Blank names are skipped and the rest are trimmed. Calls add to the list, and duplicates
        // are kept.
        if (presets != null) foreach (string usage in presets) if (!string.IsNullOrWhiteSpace(usage)) J.ToolList.Add(usage.Trim());
        return this;
    }

    /// <summary>Whether the worker gets a payslip (default on).</summary>
    public JobBuilder Payslip(bool send = true)
    {
        J.PayslipOn = send;
        return this;
    }

    /// <summary>Whether the worker has staff access (default on).</summary>
    public JobBuilder StaffAccess(bool on = true)
    {
        J.StaffOn = on;
        return this;
    }

    /// <summary>Breaks per shift and their length. 0 turns breaks off.</summary>
    public JobBuilder Breaks(int perShift, GameSpan length)
    {
        // A negative count becomes 0. The length is stored even when breaks are off.
        J.BreaksPerShift = Math.Max(0, perShift);
        J.BreakValue = length;
        return this;
    }

    /// <summary>Apply a reusable piece of configuration.</summary>
    public JobBuilder Apply(Action<JobBuilder>? piece)
    {
        // A null piece is allowed and does nothing.
        piece?.Invoke(this);
        return this;
    }
}

/// <summary>One piece of a job: a quest the boss gives the worker.</summary>
internal sealed class JobTaskDef
{
    internal readonly ModJob Job;
    internal readonly string Id;
    internal readonly LocalizedText Title;
    internal int FromRank;
    internal int Weight = 1;
    internal int Pay = 10;
    internal int Xp = 5;
    internal GameSpan? Limit;
    internal LocalizedText? Summary;
    internal WorkPcTask? Pc;
    internal int PcRounds;
    internal Action<ComputerScreen, Action>? PcCustom;
    internal bool Report;
    internal LocalizedText? ReportLine;
    internal readonly List<Action<QuestBuilder>> Build = new();
    internal ModQuest? Quest;
    internal JobTaskDef(ModJob job, string id, LocalizedText title) { Job = job; Id = id; Title = title; }
}

/// <summary>A task's weighting, pay, and what the quest inside it is built from.</summary>
public sealed class JobTaskBuilder
{
    internal readonly JobTaskDef T;
    internal JobTaskBuilder(JobTaskDef t) { T = t; }
    /// <summary>How often this task comes up relative to the job's other tasks.</summary>
    public JobTaskBuilder Weight(int weight) { T.Weight = Math.Max(1, weight); return this; }
    /// <summary>Pay for finishing the task.</summary>
    public JobTaskBuilder Pay(int crows) { T.Pay = Math.Max(0, crows); return this; }
    public JobTaskBuilder Xp(int xp) { T.Xp = Math.Max(0, xp); return this; }
    /// <summary>
    /// Negative ranks become 0, which is the first rung.
    /// </summary>
    public JobTaskBuilder FromRank(int rank) { T.FromRank = Math.Max(0, rank); return this; }
    /// <summary>The deadline the boss sets for the task.</summary>
    public JobTaskBuilder TimeLimit(GameSpan limit) { T.Limit = limit; return this; }
    public JobTaskBuilder Text(LocalizedText summary) { T.Summary = summary; return this; }
    /// <summary>Configures the quest the task is built from.</summary>
    public JobTaskBuilder Quest(Action<QuestBuilder> configure) { if (configure != null) T.Build.Add(configure); return this; }

    /// <summary>Report the task to the boss, with an optional line.</summary>
    public JobTaskBuilder ReportToBoss(LocalizedText? line = null)
    {
        T.Report = true;
        T.ReportLine = line;
        return this;
    }

    /// <summary>Apply a reusable piece of configuration.</summary>
    public JobTaskBuilder Apply(Action<JobTaskBuilder>? piece)
    {
        // A null piece is allowed and does nothing.
        piece?.Invoke(this);
        return this;
    }
}
