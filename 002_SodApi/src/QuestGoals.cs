using System;

namespace SodApi;

/// <summary>
/// What the player must achieve to advance a quest stage. Some goals are
/// decided by the host (timing, custom checks, manual reports, restraining),
/// the rest are checked for the local player.
/// </summary>
public sealed class QuestGoal
{
    internal QuestGoalKind KindValue;
    /// <summary>
    /// A holds the goal's place, item or citizen. B is set only by Deliver and Tail, where it holds
    /// the destination place.
    /// </summary>
    internal string A;
    internal string B;
    internal GameSpan Span;
    /// <summary>
    /// Non-positive radii fall back to the defaults: StayNear uses 20 and Tail uses 30. It stays 0
    /// for kinds that ignore it.
    /// </summary>
    internal float Distance;
    /// <summary>
    /// Use and UseIn clamp negative durations to 0. For example, -5 becomes 0.
    /// </summary>
    internal double Seconds;
    internal LocalizedText Label;
    internal LocalizedText ReplyText;
    internal LocalizedText TextValue;
    internal LocalizedText OptionText;
    /// <summary>
    /// Factories taking params arrays replace a null array with an empty one, so these can be
    /// iterated without null checks.
    /// </summary>
    internal string[] Presets = Array.Empty<string>();
    internal QuestQuestion[] Questions = Array.Empty<QuestQuestion>();
    internal ObjectiveGoal Raw;
    internal Func<QuestContext, bool> HostCheck;
    internal Func<QuestRun, bool> LocalCheck;
    internal QuestCompletion Rule;
    internal bool IllegalAction;
    internal bool WrongFails;
    internal bool Used;
    internal ModDialog Dialog;
    internal ModAction ActionValue;
    internal ObjectiveDef Objective;
    /// <summary>
    /// Manual and WithKey store a blank key as "" rather than null, so a cleared key compares equal
    /// to an unset one.
    /// </summary>
    internal string KeyValue = "";

    /// <summary>
    /// Clean turns blank or whitespace-only arguments into null, so "  " and "" are stored the same
    /// as no argument. ToString relies on B being null when there is no second target.
    /// </summary>
    private QuestGoal(QuestGoalKind kind, string a = null, string b = null)
    {
        KindValue = kind;
        A = Clean(a);
        B = Clean(b);
    }
    private static string Clean(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    public QuestGoalKind Kind => KindValue;
    public string Key => KeyValue;
    /// <summary>Reach this place.</summary>
    public static QuestGoal GoTo(string place) => new(QuestGoalKind.GoTo, place);

    /// <summary>Reach an objective target authored elsewhere.</summary>
    public static QuestGoal Reach(ObjectiveGoal target) => new(QuestGoalKind.Reach) { Raw = target };

    /// <summary>Leave this place.</summary>
    public static QuestGoal Leave(string place) => new(QuestGoalKind.Leave, place);

    /// <summary>Take this item into your hand.</summary>
    public static QuestGoal PickUp(string item) => new(QuestGoalKind.PickUp, item);

    /// <summary>Carry the item into this place.</summary>
    public static QuestGoal Deliver(string item, string to) => new(QuestGoalKind.Deliver, item, to);

    /// <summary>Examine the item up close.</summary>
    public static QuestGoal Inspect(string item) => new(QuestGoalKind.Inspect, item);

    /// <summary>Speak to this citizen.</summary>
    public static QuestGoal TalkTo(string citizen) => new(QuestGoalKind.TalkTo, citizen);

    /// <summary>Choose this line with the citizen, optionally with the citizen's reply.</summary>
    public static QuestGoal Ask(string citizen, LocalizedText option, LocalizedText reply = null)
    { var g = new QuestGoal(QuestGoalKind.Ask, citizen); g.OptionText = option; g.ReplyText = reply; return g; }

    /// <summary>Discover a role or a piece of evidence.</summary>
    public static QuestGoal Discover(string roleOrEvidenceId) => new(QuestGoalKind.Discover, roleOrEvidenceId);

    /// <summary>Remain in a place.</summary>
    public static QuestGoal Stay(string place, GameSpan duration)
        => new(QuestGoalKind.Stay, place) { Span = duration };

    /// <summary>Remain near a place, within a radius, for a while.</summary>
    public static QuestGoal StayNear(string place, GameSpan duration, float radius = 20f)
        => new(QuestGoalKind.StayNear, place) { Span = duration, Distance = radius > 0f ? radius : 20f };

    /// <summary>Remain in a place unseen.</summary>
    public static QuestGoal StayUnseen(string place, GameSpan duration)
        => new(QuestGoalKind.StayUnseen, place) { Span = duration };

    /// <summary>Stay within distance of a moving citizen until they reach the place.</summary>
    public static QuestGoal Tail(string citizen, string to, float maxDistance = 30f)
        => new(QuestGoalKind.Tail, citizen, to) { Distance = maxDistance > 0f ? maxDistance : 30f };

    /// <summary>Interact with an item, shown with the given label, taking the given seconds.</summary>
    public static QuestGoal Use(string item, LocalizedText label, double seconds = 0)
        => new(QuestGoalKind.Use, item) { Label = label, Seconds = Math.Max(0, seconds) };

    /// <summary>Interact with an item of one of these presets in the target place.</summary>
    public static QuestGoal UseIn(string place, LocalizedText label, double seconds, params string[] presets)
        => new(QuestGoalKind.UseIn, place) { Label = label, Seconds = Math.Max(0, seconds), Presets = presets ?? Array.Empty<string>() };

    /// <summary>Answer these questions in a conversation with the citizen.</summary>
    public static QuestGoal Answer(string citizen, params QuestQuestion[] questions)
        => new(QuestGoalKind.Answer, citizen) { Questions = questions ?? Array.Empty<QuestQuestion>() };

    /// <summary>Answer these questions without a set citizen.</summary>
    public static QuestGoal Answer(params QuestQuestion[] questions)
        => new(QuestGoalKind.Answer) { Questions = questions ?? Array.Empty<QuestQuestion>() };

    /// <summary>Restrain this citizen.</summary>
    public static QuestGoal Restrain(string citizen) => new(QuestGoalKind.Restrain, citizen);

    /// <summary>Wait.</summary>
    public static QuestGoal Wait(GameSpan duration) => new(QuestGoalKind.Wait) { Span = duration };

    /// <summary>A host-side check.</summary>
    public static QuestGoal When(Func<QuestContext, bool> check) => new(QuestGoalKind.Custom) { HostCheck = check };

    /// <summary>A check on the local player only.</summary>
    public static QuestGoal WhenLocal(Func<QuestRun, bool> check) => new(QuestGoalKind.CustomLocal) { LocalCheck = check };

    /// <summary>Completed when reported by the quest's own code under this key.</summary>
    public static QuestGoal Manual(string key) => new(QuestGoalKind.Manual) { KeyValue = Clean(key) ?? "" };

    /// <summary>The completion rule of this goal.</summary>
    public QuestGoal By(QuestCompletion rule) { Rule = rule; return this; }

    /// <summary>The goal's own displayed text.</summary>
    public QuestGoal Text(LocalizedText text) { TextValue = text; return this; }

    /// <summary>An explicit step key. Blank clears it.</summary>
    public QuestGoal WithKey(string key) { KeyValue = Clean(key) ?? ""; return this; }

    /// <summary>Mark this goal as an illegal action.</summary>
    public QuestGoal Illegal(bool illegal = true) { IllegalAction = illegal; return this; }

    /// <summary>Fail the quest when a wrong answer is given.</summary>
    public QuestGoal FailOnWrong(bool fail = true) { WrongFails = fail; return this; }

    /// <summary>The displayed text of the goal's dialog option.</summary>
    public QuestGoal Option(LocalizedText text) { OptionText = text; return this; }

    /// <summary>
    /// Restrain, Wait, Custom and Manual goals are decided by the host. Every other kind, including
    /// CustomLocal, is checked for the local player. A new kind counts as local unless it is added
    /// to this list.
    /// </summary>
    internal bool IsLocal => KindValue is not (QuestGoalKind.Restrain or QuestGoalKind.Wait
        or QuestGoalKind.Custom or QuestGoalKind.Manual);

    public override string ToString() => $"{KindValue} {A}{(B != null ? " -> " + B : "")}";
}

/// <summary>
/// When a quest fails, and what happens then.
/// </summary>
public sealed class QuestFail
{
    internal enum FailKind : byte { Dead, KnockedOut, ItemLost, Spotted, SpottedBy, NoticedBy, PlayerKo, TooFar, Custom }

    internal FailKind Kind;
    internal string Role;
    /// <summary>
    /// TooFar replaces non-positive inputs with 60 metres and 30 seconds. For example, TooFar("x",
    /// 0, -1) yields 60 and 30.
    /// </summary>
    internal float Distance;
    internal double Seconds;
    internal Func<QuestContext, bool> Check;
    internal LocalizedText ReasonText;
    /// <summary>
    /// RetryStage and ThenStage never both take effect. Retry clears ThenStage, Then clears
    /// RetryStage, so the last call wins. Then with a blank stage clears both, which leaves the
    /// failure ending the quest.
    /// </summary>
    internal bool RetryStage;
    internal string ThenStage;

    private QuestFail(FailKind kind, string role = null)
    {
        Kind = kind;
        // Kinds without a citizen or item, such as Spotted and PlayerKnockedOut, keep Role as
        // null.
        Role = string.IsNullOrWhiteSpace(role) ? null : role.Trim();
    }

    /// <summary>The citizen is dead.</summary>
    public static QuestFail CitizenDead(string citizen) => new(FailKind.Dead, citizen);

    /// <summary>The citizen is knocked out.</summary>
    public static QuestFail CitizenKnockedOut(string citizen) => new(FailKind.KnockedOut, citizen);

    /// <summary>The item is gone.</summary>
    public static QuestFail ItemLost(string item) => new(FailKind.ItemLost, item);

    /// <summary>The player has been observed by anyone.</summary>
    public static QuestFail Spotted() => new(FailKind.Spotted);

    /// <summary>The player has been observed by this citizen.</summary>
    public static QuestFail SpottedBy(string citizen) => new(FailKind.SpottedBy, citizen);

    /// <summary>The player was noticed by this citizen.</summary>
    public static QuestFail NoticedBy(string citizen) => new(FailKind.NoticedBy, citizen);

    /// <summary>The player is knocked out.</summary>
    public static QuestFail PlayerKnockedOut() => new(FailKind.PlayerKo);

    /// <summary>The citizen got more than <paramref name="distance"/> metres from
    /// the player for <paramref name="seconds"/>.</summary>
    public static QuestFail TooFar(string citizen, float distance = 60f, double seconds = 30)
        => new(FailKind.TooFar, citizen) { Distance = distance > 0 ? distance : 60f, Seconds = seconds > 0 ? seconds : 30 };

    /// <summary>A host-side check, with an optional reason.</summary>
    public static QuestFail When(Func<QuestContext, bool> check, LocalizedText reason = null)
        => new(FailKind.Custom) { Check = check, ReasonText = reason };

    /// <summary>On failure, retry the current stage instead of ending the quest.</summary>
    public QuestFail Retry() { RetryStage = true; ThenStage = null; return this; }

    /// <summary>On failure, jump to that stage.</summary>
    public QuestFail Then(string stage) { ThenStage = string.IsNullOrWhiteSpace(stage) ? null : stage.Trim(); RetryStage = false; return this; }

    /// <summary>The reason line shown with the failure.</summary>
    public QuestFail Reason(LocalizedText reason) { ReasonText = reason; return this; }

    /// <summary>
    /// Only the player being knocked out and the citizen straying too far are judged for the local
    /// player. All other failure kinds are host-side checks.
    /// </summary>
    internal bool IsLocal => Kind is FailKind.PlayerKo or FailKind.TooFar;

    /// <summary>
    /// With no Role this prints the kind followed by a trailing space.
    /// </summary>
    public override string ToString() => $"{Kind} {Role}";
}

/// <summary>
/// One question of an interrogation: who (a citizen role), where (a place), or
/// a <see cref="Choice"/> with its own options, one of them correct.
/// </summary>
public sealed class QuestQuestion
{
    internal enum QuestionKind : byte { Who, Where, Choice }
    internal QuestionKind Kind;
    internal LocalizedText TextValue;
    /// <summary>
    /// Where stores its place here too. The value is trimmed but, unlike the goal and failure
    /// classes, a blank string is kept as it is.
    /// </summary>
    internal string Role;
    /// <summary>
    /// Who and Where clamp this to 1–3, so 0 becomes 1 and 5 becomes 3. With the correct answer
    /// that gives 2 to 4 answers, the same range Choice allows.
    /// </summary>
    internal int Decoys;
    /// <summary>
    /// Used only by Choice. It is always a valid index into Options.
    /// </summary>
    internal int Correct;
    internal LocalizedText[] Options = Array.Empty<LocalizedText>();

    private QuestQuestion() { }

    /// <summary>A question answered by a citizen.</summary>
    public static QuestQuestion Who(LocalizedText question, string citizen, int decoys = 3)
        => new() { Kind = QuestionKind.Who, TextValue = question, Role = citizen?.Trim(),
            Decoys = Math.Clamp(decoys, 1, 3) };

    /// <summary>A question answered by a place.</summary>
    public static QuestQuestion Where(LocalizedText question, string place, int decoys = 3)
        => new() { Kind = QuestionKind.Where, TextValue = question, Role = place?.Trim(),
            Decoys = Math.Clamp(decoys, 1, 3) };

    /// <summary>A question with its own options and the index of the correct one.</summary>
    public static QuestQuestion Choice(LocalizedText question, int correct, params LocalizedText[] options)
    {
        // Two to four options are required. With three options, for example, correct must be 0, 1
        // or 2.
        if (options == null || options.Length < 2 || options.Length > 4)
            throw new ArgumentException("A choice question needs 2 to 4 options.", nameof(options));
        if (correct < 0 || correct >= options.Length)
            throw new ArgumentOutOfRangeException(nameof(correct));
        return new() { Kind = QuestionKind.Choice, TextValue = question, Correct = correct, Options = options };
    }
}
