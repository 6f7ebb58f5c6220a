using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace SodApi;

public static partial class Sod
{
    /// <summary>
    /// The multiplayer roster, plus presence queries. A player handle carries a
    /// <see cref="PlayerRef"/> rather than the live <c>Human</c>.
    /// </summary>
    public static partial class Players
    {
        /// <summary>A long action was cancelled.</summary>
        public static SodEvent<LongActionArgs> LongActionCancelled
        {
            // The getter always returns the one shared event, and any value assigned here is
            // discarded. A setter is what lets compound assignment such as += be written on a
            // property.
            get => LongActions.CancelledEvent;
            set { }
        }

        /// <summary>A player's illegal-status modifiers changed.</summary>
        public static SodEvent<IllegalModifierArgs> IllegalModifierChanged
        {
            // The setter discards its value, as with LongActionCancelled.
            get => IllegalStatusEngine.ChangedEvent;
            set { }
        }

        /// <summary>Every connected player, as a fresh snapshot.</summary>
        public static IReadOnlyList<PlayerInfo> All
        {
            get
            {
                // The ids are read once, so the array length and its entries come from the same
                // roster. Each call builds a new array, and callers may keep it.
                IReadOnlyList<ushort> ids = SessionState.PlayerIds;
                var list = new PlayerInfo[ids.Count];
                for (int i = 0; i < list.Length; i++)
                    list[i] = new PlayerInfo(new PlayerRef(ids[i]));
                return list;
            }
        }

        /// <summary>Identity of the local player.</summary>
        public static PlayerInfo Local => new(PlayerRef.Local);

        /// <summary>Number of connected players.</summary>
        public static int Count => SessionState.PlayerIds.Count;

        /// <summary>A handle for <paramref name="player"/> -- default (invalid) when not a connected
        /// slot.</summary>
        public static PlayerInfo Get(PlayerRef player) => player.IsConnected ? new PlayerInfo(player) : default;

        /// <summary>The player behind <paramref name="human"/>; default when the session knows no
        /// player for it.</summary>
        public static PlayerInfo Of(Human human)
        {
            PlayerRef player = Session.PlayerOf(human);
            return player.IsValid ? new PlayerInfo(player) : default;
        }

        /// <summary>
        /// The player nearest <paramref name="position"/>, or default if there is none.
        /// <paramref name="includeLocal"/> folds in the local player.
        /// </summary>
        public static PlayerInfo Nearest(UnityEngine.Vector3 position, bool includeLocal = true)
        {
            PlayerInfo best;
            best = default;
            // Starting at float.MaxValue means an empty roster, or a roster where every distance
            // is NaN, returns default. NaN never compares less, so such players are skipped.
            float bestD = float.MaxValue;
            foreach (PlayerInfo p in All)
            {
                if (!includeLocal && p.IsLocal) continue;
                float d = p.DistanceTo(position);
                // The comparison is strict, so on a tie the player earlier in All wins.
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }

        /// <summary>Every player standing in <paramref name="room"/>. Empty off the main thread.</summary>
        public static IReadOnlyList<PlayerInfo> In(RoomRef room) => Where(Kind.Room, room.Native);

        /// <summary>Every player whose body is at <paramref name="address"/>.</summary>
        public static IReadOnlyList<PlayerInfo> In(AddressRef address) => Where(Kind.Location, address.Native);

        /// <summary>Every player whose body is in <paramref name="building"/>.</summary>
        public static IReadOnlyList<PlayerInfo> In(BuildingRef building) => Where(Kind.Building, building.Native);

        /// <summary>Count of players standing in <paramref name="room"/>.</summary>
        public static int CountIn(RoomRef room) => In(room).Count;

        /// <summary>Count of players whose body is at <paramref name="address"/>.</summary>
        public static int CountIn(AddressRef address) => In(address).Count;

        /// <summary>Count of players whose body is in <paramref name="building"/>.</summary>
        public static int CountIn(BuildingRef building) => In(building).Count;

        /// <summary>True when any player is standing in <paramref name="room"/>.</summary>
        public static bool AnyIn(RoomRef room) => CountIn(room) > 0;

        private static IReadOnlyList<PlayerInfo> Where(Kind kind, Il2CppObjectBase place)
        {
            var result = new List<PlayerInfo>();
            // A null place, or a call from off the main thread, yields an empty list without
            // touching any player.
            if (place is null || !MainThreadQueue.IsMain) return result;
            try
            {
                // Places are matched by native pointer identity, so only the same underlying
                // object counts.
                IntPtr want = place.Pointer;
                foreach (PlayerInfo p in All)
                {
                    Human body = p.Native;
                    // Players with no body are skipped and never match.
                    if (body == null) continue;
                    // The default arm covers Kind.Building.
                    IntPtr here = kind switch
                    {
                        Kind.Room => PlayersImpl.RoomPtr(body),
                        Kind.Location => PlayersImpl.LocationPtr(body),
                        _ => PlayersImpl.BuildingPtr(body)
                    };
                    if (here == want) result.Add(p);
                }
            }
            catch (Exception ex) { WorldGuard.Fail(ex, false, "Sod.Players.In"); }
            // If a read throws, the failure goes to WorldGuard and the players matched so far are
            // still returned.
            return result;
        }

        private enum Kind : byte { Room, Location, Building }
    }
}
