/*
 * Lets a mod declare quests and then look them up. The two Quest overloads pass the owning mod,
 * id, title and stage-graph callback to QuestRegistry.Declare. The nested Quests class reads back
 * the registry, the runs held by QuestEngine and the quest tracker flag. Both overloads and Find
 * are marked NoInlining so that Assembly.GetCallingAssembly sees the mod's own assembly rather
 * than a method it was inlined into. Quest notifications are nine static SodEvent instances, from
 * offer through completion, failure or abandonment.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi;

public static partial class Sod
{
    public static partial class Content
    {
        /// <summary>Declare a quest -- author the stage graph.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModQuest Quest(string id, LocalizedText title, Action<QuestBuilder> configure)
            => QuestRegistry.Declare(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id, title, configure);

        /// <summary>Explicit-ModContext overload -- declares under the given mod's context instead
        /// of the calling assembly's; a null mod falls back to the calling assembly.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModQuest Quest(ModContext mod, string id, LocalizedText title, Action<QuestBuilder> configure)
            => QuestRegistry.Declare(mod ?? ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id, title,
                configure);

        /// <summary>Declared quests, their runs and their events.</summary>
        public static class Quests
        {
            /// <summary>
            /// Each event is created once with a name and null for both constructor callbacks. The
            /// sync-disk and dialog events fill those slots with hooks such as
            /// SyncDiskTracker.EnsureActive and DialogHooks.AcquireEvent/ReleaseEvent, so these
            /// quest events get no such hooks.
            /// </summary>
            internal static readonly SodEvent<QuestEventArgs> OfferedEvent = new("Quests.Offered", null, null);
            internal static readonly SodEvent<QuestEventArgs> AcceptedEvent = new("Quests.Accepted", null, null);
            internal static readonly SodEvent<QuestEventArgs> DeclinedEvent = new("Quests.Declined", null, null);
            internal static readonly SodEvent<QuestEventArgs> StageStartedEvent = new("Quests.StageStarted", null, null);
            internal static readonly SodEvent<QuestEventArgs> StageCompletedEvent = new("Quests.StageCompleted", null, null);
            internal static readonly SodEvent<QuestEventArgs> GoalCompletedEvent = new("Quests.GoalCompleted", null, null);
            internal static readonly SodEvent<QuestEventArgs> CompletedEvent = new("Quests.Completed", null, null);
            internal static readonly SodEvent<QuestEventArgs> FailedEvent = new("Quests.Failed", null, null);
            internal static readonly SodEvent<QuestEventArgs> AbandonedEvent = new("Quests.Abandoned", null, null);

            /// <summary>Every declared quest across mods.</summary>
            public static IReadOnlyList<ModQuest> All => QuestRegistry.All;

            /// <summary>Runs that have not ended.</summary>
            public static IReadOnlyList<QuestRun> Active => QuestEngine.Runs(r => !r.IsEnded);

            /// <summary>Runs that have ended.</summary>
            public static IReadOnlyList<QuestRun> Ended => QuestEngine.Runs(r => r.IsEnded);

            /// <summary>Find a quest by key or id, the calling assembly's mod first.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static ModQuest Find(string keyOrId)
                => QuestRegistry.Resolve(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), keyOrId);

            /// <summary>The run with <paramref name="runId"/>.</summary>
            public static QuestRun FindRun(string runId) => QuestEngine.FindRun(runId);

            /// <summary>Whether the quest tracker is shown.</summary>
            public static bool TrackerVisible
            {
                // Reads and writes QuestTracker.Enabled directly and keeps no copy here, so the
                // getter reflects changes made anywhere else.
                get => QuestTracker.Enabled;
                set => QuestTracker.Enabled = value;
            }

            /// <summary>
            /// The empty setter only lets += and -= compile on the property. Whatever is assigned
            /// back is dropped, so the static field is never replaced.
            /// </summary>
            public static SodEvent<QuestEventArgs> Offered { get => OfferedEvent; set { } }

            public static SodEvent<QuestEventArgs> Accepted { get => AcceptedEvent; set { } }

            public static SodEvent<QuestEventArgs> Declined { get => DeclinedEvent; set { } }

            /// <summary>
            /// StageStarted and StageCompleted use the same QuestEventArgs type as the quest-level
            /// events, so a handler attached to several of them cannot tell which one fired from
            /// the argument type alone.
            /// </summary>
            public static SodEvent<QuestEventArgs> StageStarted { get => StageStartedEvent; set { } }

            public static SodEvent<QuestEventArgs> StageCompleted { get => StageCompletedEvent; set { } }

            public static SodEvent<QuestEventArgs> GoalCompleted { get => GoalCompletedEvent; set { } }

            public static SodEvent<QuestEventArgs> Completed { get => CompletedEvent; set { } }

            public static SodEvent<QuestEventArgs> Failed { get => FailedEvent; set { } }

            public static SodEvent<QuestEventArgs> Abandoned { get => AbandonedEvent; set { } }
        }
    }
}
