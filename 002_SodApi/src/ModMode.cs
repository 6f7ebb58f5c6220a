/*
 * Represents one game mode declared by a mod. Its configuration sits in internal fields that
 * ModeBuilder fills. Its live state (phase, round, time left, scores, teams) is read from
 * ModesEngine, and only while this instance is the engine's running mode. Control and scoring
 * calls identify the calling mod by its assembly and pass it to the engine, and they return false
 * when the mode isn't running.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi {
    public sealed class ModMode {
        /// <summary>
        /// Defaults from the initializers are one round of 300 seconds, an 8 second break, a 3
        /// second countdown and one player minimum.
        /// </summary>
        internal int WinScore;
        internal bool ClientScore;
        internal LocalizedText Tag;
        internal Action<ModeArgs> StartFn;
        internal Action<ModeArgs> RoundStartFn;
        internal Action<ModeArgs> RoundEndFn;
        internal Action<ModeArgs> EndFn;
        internal readonly List<ModeTeam> TeamList = new();
        internal int RoundCount = 1;
        internal int MinPlayerCount = 1;
        internal float RoundLen = 300f;
        internal float BreakLen = 8f;
        internal float CountdownLen = 3f;
        internal bool Board = true;
        internal bool TeamTags = true;

        internal readonly SodEvent<ModeArgs> StartedEvent = new("Modes.Started", null, null);
        internal readonly SodEvent<ModeArgs> RoundStartedEvent = new("Modes.RoundStarted", null, null);
        internal readonly SodEvent<ModeArgs> RoundEndedEvent = new("Modes.RoundEnded", null, null);
        internal readonly SodEvent<ModeArgs> EndedEvent = new("Modes.Ended", null, null);
        internal readonly SodEvent<ModeArgs> ScoreChangedEvent = new("Modes.ScoreChanged", null, null);

        /// <summary>
        /// Internal, so mods get modes through ModModes.Mode instead of constructing them.
        /// </summary>
        internal ModMode(ModContext mod, string id, LocalizedText name) {
            Mod = mod;
            Id = id;
            Name = name;
        }

        public ModContext Mod { get; }

        public string Id { get; }

        /// <summary>
        /// For example, mod "arena" and mode "duel" give "arena/duel", and ModModes.Get builds the
        /// same string to find a mode.
        /// </summary>
        public string Key => Mod.Id + "/" + Id;

        public LocalizedText Name { get; }

        public IReadOnlyList<ModeTeam> Teams => TeamList;

        public int Rounds => RoundCount;

        public int ScoreToWin => WinScore;

        /// <summary>
        /// Compares identity with the engine's single running mode, so the state properties below
        /// report Off, 0 or 0f for every other mode.
        /// </summary>
        public bool IsRunning => ReferenceEquals(ModesEngine.Running, this);

        public ModePhase Phase => IsRunning ? ModesEngine.Phase : ModePhase.Off;

        public int Round => IsRunning ? ModesEngine.RoundNow : 0;

        public float SecondsLeft => IsRunning ? ModesEngine.Left() : 0f;

        /// <summary>
        /// NoInlining keeps this method as its own stack frame, so GetCallingAssembly returns the
        /// mod that called it and not this library.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Start() {
            return ModesEngine.HostStart(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Stop() {
            // IsRunning is checked first, so a mode that isn't running returns false without
            // looking up the caller.
            return IsRunning && ModesEngine.HostStop(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool EndRound() {
            return IsRunning && ModesEngine.HostEndRound(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Finish() {
            return IsRunning && ModesEngine.HostFinish(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()));
        }

        public int Score(PlayerRef player = default) {
            if (!IsRunning)
                return 0;
            // An invalid player falls back to the local player, and AddScore and TeamOf do the
            // same.
            return ModesEngine.ScoreOf(player.IsValid ? player : PlayerRef.Local);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AddScore(int points, PlayerRef player = default) {
            if (!IsRunning)
                return false;
            return ModesEngine.Score(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()),
                player.IsValid ? player : PlayerRef.Local, points);
        }

        public ModeTeam TeamOf(PlayerRef player = default) {
            if (!IsRunning)
                return null;
            return ModesEngine.TeamOf(player.IsValid ? player : PlayerRef.Local);
        }

        public bool SetTeam(PlayerRef player, ModeTeam team) {
            // The team must be one of this mode's own instances, and the engine receives only its
            // index. ModeTeam doesn't override Equals, so Contains compares references.
            return IsRunning && team != null && TeamList.Contains(team) && ModesEngine.HostSetTeam(player, team.Index);
        }

        public int TeamScore(ModeTeam team) {
            if (!IsRunning || team == null)
                return 0;
            return ModesEngine.TeamScoreOf(team.Index);
        }

        public IReadOnlyList<(PlayerRef, int)> Leaderboard() {
            if (!IsRunning)
                return Array.Empty<(PlayerRef, int)>();
            return ModesEngine.Board();
        }

        public SodEvent<ModeArgs> Started {
            get => StartedEvent;
            // Assigning to this property has no effect, because the getter always returns the
            // event created with the mode. The other event properties behave the same way.
            set { }
        }

        public SodEvent<ModeArgs> RoundStarted {
            get => RoundStartedEvent;
            set { }
        }

        public SodEvent<ModeArgs> RoundEnded {
            get => RoundEndedEvent;
            set { }
        }

        public SodEvent<ModeArgs> Ended {
            get => EndedEvent;
            set { }
        }

        public SodEvent<ModeArgs> ScoreChanged {
            get => ScoreChangedEvent;
            set { }
        }

        public override string ToString() {
            return "ModMode(" + Key + ")";
        }
    }
}
