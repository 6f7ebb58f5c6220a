/*
 * Answers who this side is in a play session, who the players are and which mods and rules are
 * enabled, mostly by reading SessionState, SessionMods, ExecScope and PlayerControl. Session
 * events are static SodEvent fields returned by properties whose setters ignore assignment.
 * Players are PlayerRef values built from ushort ids, and PlayerOf maps a Human back to its id by
 * comparing native pointers on the main thread. The boards and rewards rules are stored as the
 * text "own" or "shared" and exposed as ShareMode.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using SodApi.Net.Abstractions;

namespace SodApi;

public static partial class Sod
{
    public static class Session
    {
        /// <summary>
        /// Rule keys behind the Boards and Rewards properties.
        /// </summary>
        internal const string BoardsKey = "boards";
        internal const string RewardsKey = "rewards";

        internal static readonly SodEvent<GameEventArgs> HostDataArrivedEvent = new("Session.HostDataArrived");
        internal static readonly SodEvent<SessionChangedArgs> ChangedEvent = new("Session.Changed");
        internal static readonly SodEvent<PlayerSessionArgs> PlayerJoinedEvent = new("Session.PlayerJoined");
        internal static readonly SodEvent<PlayerSessionArgs> PlayerReadyEvent = new("Session.PlayerReady");
        internal static readonly SodEvent<PlayerSessionArgs> PlayerLeftEvent = new("Session.PlayerLeft");
        /// <summary>
        /// Only this session event is created with ReachesInactiveMods set to true.
        /// </summary>
        internal static readonly SodEvent<SessionModsChangedArgs> ModsChangedEvent =
            new("Session.ModsChanged")
        {
            ReachesInactiveMods = true,
        };
        internal static readonly SodEvent<SessionRuleChangedArgs> RuleChangedEvent =
            new("Session.RuleChanged");
        /// <summary>
        /// True once the host's <b>world data</b> is available locally: the
        /// world is ready and this side is the authority or has received the
        /// host's snapshot.
        /// </summary>
        public static bool HostDataReady => GameState.WorldReady && (IsAuthority || SaveService.HostSnapshotIn);

        public static SodEvent<GameEventArgs> HostDataArrived { get => HostDataArrivedEvent; set { } }

        public static SessionRole Role => SessionState.Role;

        public static bool IsOffline => SessionState.Role == SessionRole.Offline;

        public static bool IsHost => SessionState.Role == SessionRole.Host;

        public static bool CanReplicateWorld => CoopWorld.Available;

        public static bool IsClient => SessionState.Role == SessionRole.Client;

        /// <summary>
        /// Host and client both count as multiplayer; only Offline is excluded.
        /// </summary>
        public static bool IsMultiplayer => SessionState.Role != SessionRole.Offline;

        /// <summary>
        /// True for whoever IS the simulation: a host, or offline - the
        /// complement of <see cref="IsClient"/>.
        /// </summary>
        public static bool IsAuthority => SessionState.Role != SessionRole.Client;

        public static string? Transport => SessionState.Transport;

        public static PlayerRef LocalPlayer => PlayerRef.Local;

        public static PlayerRef Host => PlayerRef.Host;

        public static IReadOnlyList<PlayerRef> Players
        {
            get
            {
                // A fresh array is built on each read, so later changes to the id list do not
                // reach a copy already returned.
                IReadOnlyList<ushort> ids = SessionState.PlayerIds;
                var refs = new PlayerRef[ids.Count];
                for (int i = 0; i < refs.Length; i++) refs[i] = new PlayerRef(ids[i]);
                return refs;
            }
        }

        public static int PlayerCount => SessionState.PlayerIds.Count;

        public static PlayerRef PlayerOf(Human human)
        {
            // A null human, or any call off the main thread, gives PlayerRef.None without touching
            // game objects.
            if (human == null || !MainThreadQueue.IsMain) return PlayerRef.None;
            IntPtr ptr;
            // If reading the native pointer throws, the human is treated as no player.
            try { ptr = human.Pointer; }
            catch { return PlayerRef.None; }
            // Linear scan of the session's ids, matching on the native pointer rather than the
            // managed wrapper, so two wrappers of one object still match.
            foreach (ushort id in SessionState.PlayerIds)
            {
                Human h = SessionState.HumanOf(id);
                if (h != null && h.Pointer == ptr) return new PlayerRef(id);
            }
            return PlayerRef.None;
        }

        /// <summary>
        /// Same rules as PlayerOf, so it is false off the main thread even for a real player.
        /// </summary>
        public static bool IsPlayer(Human human) => PlayerOf(human).IsValid;

        public static bool InMirrorContext => ExecScope.InMirror;

        public static IDisposable WriteAnyway(string reason) => ExecScope.Bypass(reason);
        public static IReadOnlyCollection<string> EnabledMods => SessionMods.Enabled;

        public static SodEvent<SessionChangedArgs> Changed { get => ChangedEvent; set { } }

        public static SodEvent<PlayerSessionArgs> PlayerJoined { get => PlayerJoinedEvent; set { } }

        public static SodEvent<PlayerSessionArgs> PlayerReady { get => PlayerReadyEvent; set { } }

        public static SodEvent<PlayerSessionArgs> PlayerLeft { get => PlayerLeftEvent; set { } }

        public static bool Supports => SessionMods.Supports;

        /// <summary>
        /// Checks the context's own IsActive flag and gives false for null; the string overload
        /// asks SessionMods instead.
        /// </summary>
        public static bool IsEnabled(ModContext mod) => mod is not null && mod.IsActive;

        public static bool IsEnabled(string modId) => SessionMods.IsEnabled(modId);

        public static bool SetRule(string key, string value) => SessionMods.SetRule(key, value);

        public static string? GetRule(string key) => SessionMods.GetRule(key);

        /// <summary>
        /// The profile-sync rules a pack most often wants, as
        /// typed properties.
        /// </summary>
        public static ShareMode Boards
        {
            // Any stored value other than "own", compared case-insensitively, reads as Shared,
            // including a rule that was never set.
            get => ParseShare(GetRule(BoardsKey));
            set => SetRule(BoardsKey, ShareText(value));
        }

        public static ShareMode Rewards
        {
            get => ParseShare(GetRule(RewardsKey));
            set => SetRule(RewardsKey, ShareText(value));
        }

        public static SodEvent<SessionModsChangedArgs> ModsChanged { get => ModsChangedEvent; set { } }

        public static SodEvent<SessionRuleChangedArgs> RuleChanged { get => RuleChangedEvent; set { } }

        /// <summary>
        /// For example "OWN" gives Own, while null, "" or "shared" give Shared.
        /// </summary>
        static ShareMode ParseShare(string? v) =>
            string.Equals(v, "own", StringComparison.OrdinalIgnoreCase) ? ShareMode.Own : ShareMode.Shared;
        static string ShareText(ShareMode m) => m == ShareMode.Own ? "own" : "shared";

        /// <summary>
        /// Host only: the <b>public room tag text</b>.
        /// Returns false when not hosting.
        /// </summary>
        public static bool SetRoomTag(string text) =>
            IsHost && PlayerControl.Call(p => p.SetRoomTag(text));

        /// <summary>
        /// SetRoomTag and this flag both go through PlayerControl; with no provider registered this
        /// is false.
        /// </summary>
        public static bool HasPlayerFeatures => PlayerControl.Provider is not null;

        /// <summary>
        /// This event is held by PlayerControl rather than declared among this class's fields.
        /// </summary>
        public static SodEvent<GameEventArgs> BoardGroupsChanged { get => PlayerControl.BoardGroupsEvent; set { } }
    }
}
