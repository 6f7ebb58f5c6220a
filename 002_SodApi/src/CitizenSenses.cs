using System;
using System.Collections.Generic;
using UnityEngine;
using GApi = global::GameplayControls;

namespace SodApi
{
    /// <summary>
    /// What citizens see, through the game's own seeing: line of sight, vision cone, range,
    /// light level, stealth and hiding, their suspicion meters, their chase and their reaction.
    /// A reader only, it changes nothing. Every reading is main thread only.
    /// The host reads the game itself and sends which citizens are aware of which players
    /// down to the guests twice a second, when it changes; a guest answers from that cache.
    /// A siting of a player is raised once, on the host and on the guests as it reaches them.
    /// </summary>
    internal static class CitizenSenses
    {
        private const double AwareInterval = 0.5;
        private static double _nextAware;

        /// <summary>
        /// Keyed by Key(citizen, player). The value holds the focus, 0 to 1, and the chase flag.
        /// </summary>
        private static readonly Dictionary<long, (float focus, bool chase)> _aware = new();
        private static readonly Dictionary<int, CitizenReaction> _reaction = new();
        private static readonly Dictionary<int, ushort> _chasing = new();
        /// <summary>
        /// The last list the host sent. A new list goes out only when it differs from this.
        /// </summary>
        private static int[] _lastAware = Array.Empty<int>();
        private static readonly List<(int spotter, ushort player)> _pending = new();

        internal static readonly SodEvent<PlayerSpottedArgs> SpottedEvent =
            new SodEvent<PlayerSpottedArgs>("Players.Spotted", SpotHook.AcquireForEvent, SpotHook.ReleaseForEvent);

        // the citizen's humanID above, the player id in the low 16 bits
        private static long Key(int citizen, ushort player) => (long)citizen << 16 | player;
       
        /// <summary>
        /// Clearing _lastAware means the next non-empty host list is sent even if it matches the
        /// one before the reset.
        /// </summary>
        internal static void Reset()
        {
            _aware.Clear();
            _reaction.Clear();
            _chasing.Clear();
            _lastAware = Array.Empty<int>();
            _pending.Clear();
        }

        // the game's own seeing values, 0 outside a world

        internal static float SightRange
        {
            get { var c = GApi.Instance; return c != null ? c.citizenSightRange : 0f; }
        }

        internal static float Fov
        {
            get { var c = GApi.Instance; return c != null ? c.citizenFOV : 0f; }
        }

        
        
        /*}=======================================================================
        * Whether the observer looks at all: alive, awake, seeing others and not knocked out
        *======================================================================= 
        */
      
        private static bool Looks(Human obs)
        {
            if (obs == null || obs.isDead || obs.isAsleep || !obs.seesOthers) return false;
            NewAIController ai = obs.ai;
            // A citizen without an AI counts as not knocked out.
            return ai == null || !ai.ko;
        }
        
        
        
       
        /*}=======================================================================
        * Whether A sees B
        *======================================================================= 
        */

        // whether a direction lies inside the vision cone around the eye's forward.
        private static bool InFov(Vector3 eyeForward, float dx, float dy, float dz, float fov)
        {
            // A target within 1 mm of the eye counts as inside the cone. A zero-length forward
            // sees nothing.
            float len = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (len < 1e-3f) return true;
            float flen = (float)Math.Sqrt(eyeForward.x * eyeForward.x + eyeForward.y * eyeForward.y + eyeForward.z * eyeForward.z);
            if (flen < 1e-3f) return false;
            float dot = dx * eyeForward.x + dy * eyeForward.y + dz * eyeForward.z;
            // Compares against the cosine of half the cone: a 90 degree fov needs a cosine of at
            // least cos 45 ≈ 0.707.
            return dot / (len * flen) >= (float)Math.Cos(fov * 0.5f * Math.PI / 180.0);
        }
        
        
        // the game's own sight check, with its vision cone and raycast.
        internal static bool CanSee(Human obs, Human target, bool updateVisibility = true)
        {
            // Compares native pointers, since two wrappers can stand for one game object.
            if (obs == null || target == null || IntPtr.Equals(obs.Pointer,target.Pointer) || !Looks(obs)) return false;
            if (!target.isSeenByOthers || target.inAirVent) return false;

            Player player = Player.Instance;
            bool targetIsPlayer = target.isPlayer;

            if (targetIsPlayer && player != null && player.playerKOInProgress) return false;
            NewAIController targetAi = target.ai;

            if (targetAi != null && targetAi.restrained) return false;
            // Only a player can be seen while hiding, and only by a citizen already in the
            // player's spottedWhileHiding list.
            if (target.isHiding) { if (!targetIsPlayer || !SpottedWhileHiding(player, obs)) return false; }

            GApi gc = GApi.Instance;
            Transform eye = obs.lookAtThisTransform;
            if (gc == null || eye == null) return false;

            Vector3 obsPos = obs.transform.position, tgtPos = target.transform.position;
            // the target's stealth distance is its own sneaking reach.
            float dx = tgtPos.x - obsPos.x, dy = tgtPos.y - obsPos.y, dz = tgtPos.z - obsPos.z;
            float dist = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Refreshes stealthDistance before it is read. WhoCanSee does this once for all
            // citizens and passes false.
            if (updateVisibility) target.UpdateOverallVisibility();
            // With a sight range of 20 and a stealth distance of 8, the limit is 8.
            float limit = Math.Min(gc.citizenSightRange, target.stealthDistance);

            // past the limit only a citizen in the same room still counts.
            if (dist > limit && !SameRoom(obs, target)) return false;
        
            Vector3 eyePos = eye.position;
            // The cone is measured from the eye, while the distance above is measured from the
            // body.
            if (!InFov(eye.forward, tgtPos.x - eyePos.x, tgtPos.y - eyePos.y, tgtPos.z - eyePos.z, gc.citizenFOV)) return false;

            // Closer than the minimum detection range, the target is seen without a raycast.
            if (dist < gc.minimumStealthDetectionRange) return true;
            RaycastHit hit = default;
            // Reaches 3 past the target so the ray does not stop short of it.
            return obs.ActorRaycastCheck(target, dist + 3f, ref hit, false);
        }
        
        /*}=======================================================================
        * Whether a citizen sees a point in the world
        *======================================================================= 
        */ 
        
        internal static bool CanSeePoint(Human obs, Vector3 point)
        {
            // Unlike CanSee, there is no stealth and no same-room exception here, only range,
            // light, cone and a raycast.
            if (!Looks(obs)) return false;
            GApi gc = GApi.Instance;
            Transform eye = obs.lookAtThisTransform;
            Toolbox tb = Toolbox.Instance;
            if (gc == null || eye == null || tb == null) return false;

            Vector3 eyePos = eye.position;
            float dx = point.x - eyePos.x, dy = point.y - eyePos.y, dz = point.z - eyePos.z;
            float dist = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);

            // brightness of the room at the point, not the eye.
            float limit = gc.citizenSightRange;
            NewNode atNode = WorldOps.NodeAt(point);
            NewRoom atRoom = atNode != null ? atNode.room : null;
            // In a room with its main light off, the range is halved with secondary light and cut
            // to a tenth without. A range of 20 becomes 10 or 2.
            if (atRoom != null && !atRoom.mainLightStatus) limit *= atRoom.GetSecondaryLightStatus() ? 0.5f : 0.1f;
            if (dist > limit) return false;
            // the game's vision cone, exactly.
            if (!InFov(eye.forward, dx, dy, dz, gc.citizenFOV)) return false;

            // Under 5 cm no ray is cast, which also keeps dist out of the divisions below.
            if (dist < 0.05f) return true;
            Vector3 dir = new Vector3(dx / dist, dy / dist, dz / dist);
            RaycastHit hit;
            if (!UnityEngine.Physics.Raycast(new Ray(eyePos, dir), out hit, dist, tb.aiSightingLayerMask))
                return true;
            // A hit within 0.3 of the point counts as seen, so the surface the point lies on does
            // not block it.
            return hit.distance >= dist - 0.3f;
        }
        
        // the citizens who can see this target: the cheap gates first, then the sight check for each citizen who passed them.
        internal static List<CitizenRef> WhoCanSee(Human target, float maxDistance)
        {
            List<CitizenRef> seen = new List<CitizenRef>();
            GApi gc = GApi.Instance;
            if (target == null || gc == null) return seen;
            target.UpdateOverallVisibility();
            float limit = Math.Min(gc.citizenSightRange, maxDistance);
            Vector3 t = target.transform.position;
            float tx = t.x, ty = t.y, tz = t.z;

            // Squared distances avoid a square root for each citizen.
            float range2 = limit * limit;
            IReadOnlyList<Citizen> population = WorldCache.Citizens;
            for (int i = 0; i < population.Count; i++)
            {
                Citizen o = population[i];
                if (o == null || o.isDead) continue;
                Vector3 ocp = o.transform.position;
                float ox = ocp.x - tx, oy = ocp.y - ty, oz = ocp.z - tz;
                float dist2 = ox * ox + oy * oy + oz * oz;

                // past the sight range, a citizen in the same room still counts up to the reach asked for and 40 m.
                if (dist2 > range2 && (dist2 > maxDistance * maxDistance || dist2 > 1600f || !SameRoom(o, target))) continue;

                // CanSee still applies its own range, cone and raycast to each citizen that passes
                // the gates above.
                if (CanSee(o, target, updateVisibility: false)) seen.Add(o.Ref());
            }
            return seen;
        }

        private static bool SameRoom(Actor a, Actor b)
        {
            NewRoom ra = a.currentRoom, rb = b.currentRoom;
            return ra != null && rb != null && IntPtr.Equals(ra.Pointer, rb.Pointer);
        }

        private static bool SpottedWhileHiding(Player p, Human obs)
        {
            Il2CppSystem.Collections.Generic.List<Actor> list = p != null ? p.spottedWhileHiding : null;
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
            {
                Actor a = list[i];
                if (a != null && IntPtr.Equals(a.Pointer, obs.Pointer)) return true;
            }
            return false;
        }

       
        /*}=======================================================================
        * Detection meters: how far a citizen's suspicion of a target has come, 0 to 1
        *=======================================================================
        */

        internal static float Focus(Human obs, Human target)
        {
            // seesIllegal maps each actor to a suspicion level. It is searched by pointer, and the
            // level is clamped to 0 to 1.
            Il2CppSystem.Collections.Generic.Dictionary<Actor, float> dict = obs != null && target != null ? obs.seesIllegal : null;
            if (dict == null || dict.Count == 0) return 0f;
            IntPtr key = target.Pointer;
            var e = dict.GetEnumerator();
            while (e.MoveNext())
            {
                Il2CppSystem.Collections.Generic.KeyValuePair<Actor, float> kv = e.Current;
                if (kv.Key != null && IntPtr.Equals(kv.Key.Pointer, key)) return Mathf.Clamp01(kv.Value);
            }
            return 0f;
        }

        // does the game's own chase name this target
        
        internal static bool Chases(Human obs, Human target)
        {
            NewAIController ai = obs != null ? obs.ai : null;
            Actor persued = ai != null ? ai.persuitTarget : null;
            return persued != null && target != null && IntPtr.Equals(persued.Pointer, target.Pointer);
        }
        
        // the citizen's current reaction state, None when it has no AI or the state is out of range
        
        internal static CitizenReaction ReactionOf(Human h)
        {
            NewAIController ai = h != null ? h.ai : null;
            if (ai == null) return CitizenReaction.None;
            int s = (int)ai.reactionState;
            // Values 0 to 4 map straight onto CitizenReaction. These fit the three reaction bits
            // sent to guests.
            return s >= 0 && s <= 4 ? (CitizenReaction)s : CitizenReaction.None;
        }

        // the citizen behind an actor, None when the actor is not one

        internal static CitizenRef CitizenOf(Actor a)
        {
            if (a == null) return CitizenRef.None;
            // Gives null for an actor that is not a Human.
            Human h = a.TryCast<Human>();
            return h != null ? CitizenRef.From(h) : CitizenRef.None;
        }

        
        /*}=======================================================================
        * A guest's cache of what the host reported
        *=======================================================================
        * What the guest asks about citizen C and player P is key = (C << 16) | P.
        */
        
        // the host's focus of this citizen on this player, zero when nothing was reported.
        internal static float CachedFocus(int citizen, ushort player)
        {
            (float focus, bool chase) pa;
            return _aware.TryGetValue(Key(citizen, player), out pa) ? pa.focus : 0f;
        }

        // The chase is kept per citizen, because what is asked about is which player a citizen is chasing, not which players they are aware of.
        internal static bool CachedChase(int citizen, ushort player)
        {
            ushort target;
            return _chasing.TryGetValue(citizen, out target) && target == player;
        }

        // The two together: a chase is how full awareness reads.
        internal static bool CachedAware(int citizen, ushort player) =>
            _aware.ContainsKey(Key(citizen, player)) || CachedChase(citizen, player);

        // Reaction is per citizen, not per player, so a citizen who is seeing nobody reads None here as it does on the host.
        internal static CitizenReaction CachedReaction(int citizen) =>
            _reaction.TryGetValue(citizen, out var r) ? r : CitizenReaction.None;

        // Who a citizen is chasing, from the cache
        internal static CitizenRef CachedChaseTarget(int citizen) =>
            _chasing.TryGetValue(citizen, out var target) ? CitizenRef.Of(new PlayerRef(target)) : CitizenRef.None;

        // The citizens the cache holds as aware of this player, each at most once, awareness and chase pooled together.
        internal static List<CitizenRef> CachedAwareOf(ushort player)
        {
            // A citizen both aware and chasing appears once, because the set only admits each id
            // one time.
            var list = new List<CitizenRef>();
            var seen = new HashSet<int>();
            foreach (var kv in _aware)
                if ((ushort)(kv.Key & 0xFFFF) == player && seen.Add((int)(kv.Key >> 16)))
                    list.Add(CitizenRef.FromRaw((int)(kv.Key >> 16)));
            foreach (var kv in _chasing)
                if (kv.Value == player && seen.Add(kv.Key))
                    list.Add(CitizenRef.FromRaw(kv.Key));
            return list;
        }

        // A guest applying what the host reported, four ints a row:
        // citizen, player, focus in percent, flags (bit 0 chase, bits 1-3 reaction).
        
        internal static void ApplyAware(int[] l)
        {
            // Each report replaces the whole cache, and a null report just clears it.
            _aware.Clear();
            _reaction.Clear();
            _chasing.Clear();
            if (l == null) return;
            // A trailing row shorter than four ints is ignored.
            for (int i = 0; i + 3 < l.Length; i += 4)
            {
                int c = l[i];
                // Drops rows whose citizen is 0 or below, or whose player is outside 1 to 65535.
                if (c <= 0 || l[i + 1] <= 0 || l[i + 1] > 65535) continue;
                ushort p = (ushort)l[i + 1];
                int flags = l[i + 3];
                // Percent to a fraction: 45 becomes 0.45. Anything above 100 clamps to 1.
                _aware[Key(c, p)] = (Mathf.Clamp01(l[i + 2] / 100f), (flags & 1) != 0);
                if ((flags & 1) != 0) _chasing[c] = p;
                int r = flags >> 1 & 7;
                // Only reactions 1 to 4 are stored. Any other value leaves no entry, which reads
                // as None.
                if (r > 0 && r <= 4) _reaction[c] = (CitizenReaction)r;
            }
        }

		
		/*}=======================================================================
         * Awareness cycle on the host
         * Reads which citizens are aware of or chasing which players and sends it when it changes.
         *======================================================================= 
         */
		
        private static void HostAware(double now)
        {
            if (now < _nextAware) return;
            // The next time is set before the checks below, so the host checks at most every 0.5 s
            // even in single player.
            _nextAware = now + AwareInterval;
            // With fewer than two players, nothing is built or sent.
            if (SessionState.PlayerIds.Count < 2 || !GameState.WorldReady) return;

            // each player's human by pointer, to its player id.
            var ids = new Dictionary<IntPtr, ushort>();
            // Players whose human is missing are left out, so citizens' levels for them are
            // skipped.
            foreach (ushort p in SessionState.PlayerIds)
            {
                Human h = SessionState.HumanOf(p);
                if (h != null) ids[h.Pointer] = p;
            }

            var extra = new List<int>();
            IReadOnlyList<Citizen> population = WorldCache.Citizens;
            for (int i = 0; i < population.Count; i++)
            {
                Citizen o = population[i];
                if (o == null || o.isDead) continue;
                NewAIController ai = o.ai;
                Actor persued = ai != null ? ai.persuitTarget : null;
                var levels = o.seesIllegal;
                bool saw = levels != null && levels.Count > 0;
                if (!saw && persued == null) continue;
                ushort chased = 0;
                // chased stays 0 when the pursuit target is not a player's human. 0 then means no
                // chase.
                if (persued != null) ids.TryGetValue(persued.Pointer, out chased);
                int reaction = (int)ReactionOf(o);
                bool hasAware = false;
                if (saw)
                {
                    var e = levels.GetEnumerator();
                    while (e.MoveNext())
                    {
                        var kv = e.Current;
                        if (kv.Key == null || !ids.TryGetValue(kv.Key.Pointer, out ushort p)) continue;
                        // The chase bit goes only on the row for the chased player.
                        bool chase = p == chased;
                        hasAware |= chase;
                        extra.Add(o.humanID);
                        extra.Add(p);
                        // Rounds to the nearest 5 percent, with 5 as the floor so a listed entry
                        // never reads 0. For example, 0.43 gives 8.6, rounded to 9, times 5 is 45.
                        // 0.01 gives 0, raised to 1, which is 5.
                        extra.Add(Math.Max(1, (int)Math.Round(Mathf.Clamp01(kv.Value) * 20f)) * 5);
                        // Bit 0 is the chase and bits 1 to 3 hold the reaction, 0 to 4.
                        extra.Add((chase ? 1 : 0) | reaction << 1);
                    }
                }
                // A chase with no level for that player still gets a row, with focus 0, so the
                // guest learns of the chase.
                if (chased != 0 && !hasAware)
                {
                    extra.Add(o.humanID);
                    extra.Add(chased);
                    extra.Add(0);
                    extra.Add(1 | reaction << 1);
                }
            }

            int[] reply = extra.ToArray();
            // Rows follow the order of the population list, so a reordering alone counts as a
            // change and is sent.
            if (Same(reply, _lastAware)) return;
            _lastAware = reply;
            CitizenSync.SendAware(reply);
        }

        private static bool Same(int[] a, int[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // A siting to be raised later, in Poll, once per spotter and player.
        internal static void QueueSpot(int spotter, ushort player)
        {
            // Duplicates are dropped only until the next flush. After that, the same pair can be
            // queued again.
            foreach (var (s, p) in _pending) if (s == spotter && p == player) return;
            _pending.Add((spotter, player));
        }

        private static void FlushSpots()
        {
            if (_pending.Count == 0) return;
            (int spotter, ushort player)[] batch = _pending.ToArray();
            // Clearing before raising sends spots queued by handlers to the next Poll instead of
            // this loop.
            _pending.Clear();
            // Outside a world, queued spots are dropped, not kept.
            if (!GameState.WorldReady) return;
            foreach (var (spotter, player) in batch)
            {
                CitizenRef s = CitizenRef.FromRaw(spotter);
                Human sh = s.Native;
                PlayerRef pl = new PlayerRef(player);
                Human ph = pl.Native;
                // A spot whose spotter or player no longer resolves is skipped.
                if (sh == null || ph == null) continue;
                var args = new PlayerSpottedArgs
                {
                    Player = pl,
                    Spotter = s,
                    Escalation = sh.escalationLevel,
                    IsIllegal = ph.illegalStatus,
                    IsTrespassing = ph.isTrespassing,
                    Position = ph.transform.position,
                    Room = RoomRef.From(sh.currentRoom),
                }.Stamp(Origin.Local, pl, true);
                // Only the host forwards to guests. The spot is raised here either way.
                if (Sod.Session.IsHost) CitizenSync.SendSpotted(args);
                SpottedEvent.Raise(args);
            }
        }

        // A siting the host reported, raised here.
        internal static void RaiseRemoteSpotted(CitizenRef spotter, PlayerRef player, int escalation, bool illegal, bool trespass, Vector3 pos, RoomRef room)
        {
            if (!player.IsValid || !spotter.IsValid) return;
            var args = new PlayerSpottedArgs
            {
                Player = player,
                Spotter = spotter,
                Escalation = escalation,
                IsIllegal = illegal,
                IsTrespassing = trespass,
                Position = pos,
                Room = room,
            }.Stamp(Origin.Remote, player, false);
            SpottedEvent.Raise(args);
        }

        internal static void Poll(double now)
        {
            // Spots are flushed on every poll. Awareness runs on the host only and is throttled
            // inside HostAware.
            FlushSpots();
            if (Sod.Session.IsHost) HostAware(now);
        }
    }
}
