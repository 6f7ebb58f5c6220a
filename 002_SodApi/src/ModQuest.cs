using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi
{
    /// <summary>
    /// A declared quest. <see cref="QuestBuilder"/> is how a mod describes one; once
    /// <see cref="QuestContent.Quest"/> returns, this is the object a mod holds on to.
    /// </summary>
    public sealed class ModQuest
    {
        /// <summary>
        /// Key joins mod id and quest id with '/', so mod "mymod" and id "lost_parcel" give
        /// "mymod/lost_parcel". Event names are built from it, e.g. "Quest
        /// mymod/lost_parcel.Offered".
        /// </summary>
        internal ModQuest(ModContext mod, string id, LocalizedText title)
        {
            Mod = mod; Id = id; Key = mod.Id + "/" + id;
            // A null title falls back to a text made from the local id.
            Title = title ?? new LocalizedText(id);
            string p = "Quest " + Key + ".";
            OfferedEvent = new SodEvent<QuestEventArgs>(p + "Offered");
            AcceptedEvent = new SodEvent<QuestEventArgs>(p + "Accepted");
            DeclinedEvent = new SodEvent<QuestEventArgs>(p + "Declined");
            StageStartedEvent = new SodEvent<QuestEventArgs>(p + "StageStarted");
            StageCompletedEvent = new SodEvent<QuestEventArgs>(p + "StageCompleted");
            GoalCompletedEvent = new SodEvent<QuestEventArgs>(p + "GoalCompleted");
            CompletedEvent = new SodEvent<QuestEventArgs>(p + "Completed");
            FailedEvent = new SodEvent<QuestEventArgs>(p + "Failed");
            AbandonedEvent = new SodEvent<QuestEventArgs>(p + "Abandoned");
        }

        /// <summary>Local name, e.g. <c>"lost_parcel"</c>.</summary>
        public string Id { get; }
        /// <summary>Global name: <c>mod/quest</c>. What <see cref="QuestContent.Find"/> takes.</summary>
        public string Key { get; }
        public ModContext Mod { get; }
        public LocalizedText Title { get; }
        public LocalizedText Summary => SummaryValue;
        public QuestLevel Level => LevelValue;
        public QuestRepeat Repeat => RepeatValue;
        public int MaxActive => MaxActiveValue;
        /// <summary>Stage ids, in declaration order.</summary>
        public IReadOnlyList<string> Stages
        {
            // Builds a fresh list on every read, so callers cannot change StageList through it.
            get { var r = new List<string>(); foreach (var s in StageList) r.Add(s.Id); return r; }
        }
        /// <summary>Role names, in declaration order.</summary>
        public IReadOnlyList<string> Roles
        {
            get { var r = new List<string>(); foreach (var x in RoleList) r.Add(x.Name); return r; }
        }
        /// <summary>True once <see cref="Remove"/> has been called.</summary>
        public bool IsRemoved { get; internal set; }
        /// <summary>How often this quest has been completed, as recorded by its key.</summary>
        public int TimesCompleted => QuestEngine.StatsOf(Key).C;
        /// <summary>In-game moment of the last completion, or null if never completed.</summary>
        public GameDate? LastCompleted
        {
            // Only a positive L counts as a recorded completion; zero or below reads as null.
            get { var s = QuestEngine.StatsOf(Key); return s.L > 0 ? GameDate.FromAbsoluteMinute(s.L) : (GameDate?)null; }
        }
        /// <summary>Runs of this quest that are still open.</summary>
        public IReadOnlyList<QuestRun> Runs => QuestEngine.Runs(r => r.QuestKey == Key && !r.IsEnded);

        // ---- events ----
        public SodEvent<QuestEventArgs> Offered { get => OfferedEvent; set { } }
        /// <summary>
        /// These setters, like Offered's above, discard whatever is assigned. The event objects
        /// made in the constructor stay for the quest's whole lifetime.
        /// </summary>
        public SodEvent<QuestEventArgs> Accepted { get => AcceptedEvent; set { } }
        public SodEvent<QuestEventArgs> Declined { get => DeclinedEvent; set { } }
        public SodEvent<QuestEventArgs> StageStarted { get => StageStartedEvent; set { } }
        public SodEvent<QuestEventArgs> StageCompleted { get => StageCompletedEvent; set { } }
        public SodEvent<QuestEventArgs> GoalCompleted { get => GoalCompletedEvent; set { } }
        public SodEvent<QuestEventArgs> Completed { get => CompletedEvent; set { } }
        public SodEvent<QuestEventArgs> Failed { get => FailedEvent; set { } }
        public SodEvent<QuestEventArgs> Abandoned { get => AbandonedEvent; set { } }

        /// <summary>
        /// Starts the quest right now, without anyone asking. Returns the run,
        /// or null if the quest is not available. <see cref="CanStart"/> says why.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public QuestRun? Start(PlayerRef acceptor = default)
            => QuestEngine.RequestStart(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), this,
                acceptor.IsValid ? acceptor : PlayerRef.Local, false, CitizenRef.None);

        /// <summary>Plays the offer for this quest. The player decides.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Offer(PlayerRef player = default)
            => QuestEngine.RequestOffer(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), this,
                player.IsValid ? player : PlayerRef.Local, CitizenRef.None, null);

        /// <summary>Whether this quest could currently be given. No side effects.</summary>
        public bool CanStart(out string reason, PlayerRef player = default)
        {
            // A default player means the local player. A null reason means available; any other
            // value is the reason it is not.
            reason = QuestEngine.Availability(this, player.IsValid ? player : PlayerRef.Local, CitizenRef.None, null);
            return reason == null;
        }

        /// <summary>
        /// Takes the quest out of the game and disposes what it owns. Idempotent.
        /// </summary>
        public void Remove()
        {
            if (IsRemoved) return;
            // The flag is set before anything else, so a Remove re-entered from the engine or a
            // Dispose returns at once.
            IsRemoved = true;
            // The engine is told while the quest's owned objects are still alive.
            QuestEngine.OnQuestRemoved(this);
            // A throwing Dispose is swallowed so the rest are still disposed.
            foreach (var d in Owned) { try { d.Dispose(); } catch { } }
            Owned.Clear();
            // Leaves the registry last. The registry only drops the key if it still maps to this
            // object.
            QuestRegistry.Remove(this);
        }

        // ---- engine, internal ----

        internal LocalizedText? SummaryValue;
        internal QuestLevel LevelValue = QuestLevel.Normal;
        internal QuestRepeat RepeatValue;
        internal GameSpan CooldownValue;
        /// <summary>
        /// At least 1; the builder clamps lower counts.
        /// </summary>
        internal int MaxActiveValue = 1;
        /// <summary>
        /// NaN means no hour window was set.
        /// </summary>
        internal float HourFrom = float.NaN, HourTo = float.NaN;
        internal bool TrackerOn = true;
        internal bool Personal;
        internal readonly List<string> RequiresList = new List<string>();
        internal readonly List<Func<QuestOfferInfo, bool>> WhenList = new List<Func<QuestOfferInfo, bool>>();
        internal readonly List<OfferDef> OfferList = new List<OfferDef>();
        internal readonly List<RoleDef> RoleList = new List<RoleDef>();
        internal readonly List<StageDef> StageList = new List<StageDef>();
        internal readonly List<QuestFail> FailList = new List<QuestFail>();
        internal readonly RewardDef RewardValue = new RewardDef();
        internal Action<QuestContext>? AcceptedHook, CompletedHook, FailedHook, AbandonedHook;
        internal readonly List<IDisposable> Owned = new List<IDisposable>();
        internal readonly SodEvent<QuestEventArgs> OfferedEvent, AcceptedEvent, DeclinedEvent,
            StageStartedEvent, StageCompletedEvent, GoalCompletedEvent, CompletedEvent, FailedEvent, AbandonedEvent;

        /// <summary>
        /// Stage ids match exactly (ordinal), unlike role names below.
        /// </summary>
        internal StageDef? StageById(string? id)
        {
            if (id == null) return null;
            foreach (var s in StageList) if (s.Id == id) return s;
            return null;
        }

        internal RoleDef? RoleByName(string? name)
        {
            if (name == null) return null;
            // Role names match ignoring case, the same rule AddRole uses to reject duplicates.
            foreach (var r in RoleList) if (string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)) return r;
            return null;
        }

        public override string ToString() => "ModQuest(" + Key + ")";
    }
}
