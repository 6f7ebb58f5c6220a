using System.Collections.Generic;

namespace SodApi
{
    /// <summary>
    /// One goal's state as shown to the player: done, progress and the detail line.
    /// </summary>
    public sealed class QuestGoalStatus
    {
        /// <summary>The goal's key; empty for an unnamed goal (reachable by index).</summary>
        public string Key { get; internal set; } = "";

        /// <summary>The player-facing sentence with roles by their names.</summary>
        public string Text { get; internal set; } = "";
        public string Detail { get; internal set; } = "";

        internal QuestGoalStatus() { }

        public int Index { get; internal set; }
        public QuestGoalKind Kind { get; internal set; }
        public bool IsDone { get; internal set; }

        /// <summary>Who did the final step, when known.</summary>
        public PlayerRef CompletedBy { get; internal set; }
        /// <summary>
        /// The tracker shows a goal that is not done but met by this player as "[~]".
        /// </summary>
        public bool MetByMe { get; internal set; }
        public float Progress { get; internal set; }

        /// <summary>
        /// Uses the same "[x]" and "[ ]" markers as the tracker.
        /// </summary>
        public override string ToString() => (IsDone ? "[x]" : "[ ]") + " " + Text;
    }

    /// <summary>Data of a quest lifecycle event.</summary>
    public sealed class QuestEventArgs : SodEventArgs
    {
        internal QuestEventArgs() { }

        public string QuestKey { get; internal set; } = "";
        public ModQuest Quest { get; internal set; }
        public QuestRun Run { get; internal set; }
        public string Stage { get; internal set; } = "";

        /// <summary>The goal the event is about (the completed or failed step); -1 when none.</summary>
        public int Goal { get; internal set; } = -1;
        /// <summary>
        /// Another name for the base class's By.
        /// </summary>
        public PlayerRef Player => By;

        /// <summary>A stable outcome code: "deadline", "f|stage|index", "c|stage|index"...</summary>
        public string Reason { get; internal set; } = "";

        public override string ToString() => $"{QuestKey} {Run?.Id} {Stage} {Reason} by {By}, {Origin}";
    }

    /// <summary>What a quest offer is made of: the quest, the player, the giver and when.</summary>
    public sealed class QuestOfferInfo
    {
        internal QuestOfferInfo() { }

        public ModQuest Quest { get; internal set; }
        public PlayerRef Player { get; internal set; }
        public CitizenRef Giver { get; internal set; }
        public GameDate Now { get; internal set; }
        public int TimesCompleted { get; internal set; }
    }

    internal sealed class RoleDto
    {
        public byte K { get; set; }
        public int I { get; set; }
        public byte P { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public string S { get; set; }
    }

    internal sealed class GoalDto
    {
        public bool D { get; set; }
        public ushort B { get; set; }
        public List<ushort> M { get; set; }
        public string O { get; set; }
        public List<List<int>> Q { get; set; }
        public List<int> C { get; set; }
    }

    internal sealed class SpawnDto
    {
        public string R { get; set; }
        public int I { get; set; }
        public int N { get; set; }
        public bool St { get; set; }
    }

    internal sealed class UnlockDto
    {
        public string K { get; set; }
        public int H { get; set; }
    }
}
