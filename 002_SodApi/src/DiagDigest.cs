using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Core.Logging.Interpolation;
using SodApi.Net.Abstractions;
using UnityEngine;
using Object = Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;

namespace SodApi
{
    /// <summary>
    /// A cheap fingerprint of the game's deterministic state. Two copies of the game that are meant to agree (server and client) produce
    /// the same digest; the first line that differs points at the system that diverged.
    /// <para>Built by re-reading objects at the moment it is requested, one line per section.</para>
    /// <para>Any mod can add a section. Each line is
    /// <c>section \t name \t item-count \t hash-hex \t note</c>.
    /// A writer that throws does not sink the digest — its line says so.</para>
    /// </summary>
    internal static class DiagDigest
    {
        /// <summary>One registered section, owned by a mod.</summary>
        private sealed class Entry
        {
            internal ModContext Mod;
            internal string Name;
            internal Action<DigestWriter> Write;
        }

        private static readonly List<Entry> _sections = new List<Entry>();
        private static readonly object _lock = new object();
        /// <summary>Pending compare requests, newest last. Bounded so a burst of requests cannot grow memory without limit.</summary>
        private static readonly Dictionary<string, string> _pendingLocal = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly List<string> _pendingOrder = new List<string>();
        /// <summary>Last request time per sender — a peer spamming requests must not make us hash the world in a loop.</summary>
        private static readonly Dictionary<ushort, double> _lastRequest = new Dictionary<ushort, double>();
        /// <summary>(tag, peer) pairs already reported, so one reply flood cannot produce many identical warnings.</summary>
        private static readonly HashSet<(string, ushort)> _answered = new HashSet<(string, ushort)>();

        internal const string RequestChannel = "sodapi.diagnostics.digest.request";
        internal const string ReplyChannel = "sodapi.diagnostics.digest.reply";

        private const int MaxTag = 64;                 //--bounds the reply; a longer tag is truncated, never an error
        private const int MaxReply = 512 * 1024;       //--the largest reply we accept

        internal static void Start()
        {
            KitChannels.On(RequestChannel, OnRequest, Kit.Self);
            KitChannels.On(ReplyChannel, OnReply, Kit.Self);
        }

        /// <summary>
        /// Registers a section writer for a mod. The returned subscription removes it again.
        /// </summary>
        internal static Subscription Add(ModContext mod, string name, Action<DigestWriter> write)
        {
            // A null writer throws before anything is registered.
            if (write == null) throw new ArgumentNullException(nameof(write));
            //--A missing mod context resolves to the Unknown sentinel.
            if (mod == null) mod = ModRegistry.Unknown;
            // A blank name becomes "section"; the name is cleaned before it is compared with
            // existing entries.
            name = Clean(string.IsNullOrWhiteSpace(name) ? "section" : name.Trim());
            var e = new Entry { Mod = mod, Name = name, Write = write };
            lock (_lock)
            {
                //--Re-adding the same mod+name replaces the writer — a hot reload must not stack two sections that
                //--would make every digest carry the same state twice.
                _sections.RemoveAll(x => ReferenceEquals(x.Mod, mod) && x.Name == name);
                _sections.Add(e);
            }
            Subscription sub = new Subscription(delegate
            {
                // Removes this exact entry only, so disposing an old subscription never removes
                // the entry that replaced it.
                lock (_lock) { _sections.Remove(e); }
            });
            //--A section owned by a mod goes away with the mod.
            if (!mod.IsSodApi) mod.Own(sub);
            return sub;
        }

        /// <summary>Replaces tabs and line breaks with spaces so a value cannot break the line format.</summary>
        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            char[] a = s.ToCharArray();
            // Only tab, LF and CR are replaced, so the length never changes.
            for (int i = 0; i < a.Length; i++) if (a[i] == '\t' || a[i] == '\n' || a[i] == '\r') a[i] = ' ';
            return new string(a);
        }

        internal static string Build(string tag)
        {
            tag = Clean(string.IsNullOrWhiteSpace(tag) ? "digest" : tag.Trim());
            var sw = Stopwatch.StartNew();
            StringBuilder sb = new StringBuilder(2048);
            sb.Append("# SOD API digest [").Append(tag).Append("] ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
              .Append(" role=").Append(SessionState.Role).Append(" player=").Append(SessionState.LocalId)
              .Append(" game=").Append(GameState.Build).Append(" phase=").Append(GameState.Phase).Append('\n');
            //--Reading game objects off the main thread is unsafe; the digest refuses rather than risk a torn read.
            if (!MainThreadQueue.IsMain) { sb.Append("# refused: digests read game objects and must be made on the main thread\n"); return sb.ToString(); }

            var rows = new List<string>();
            //--The running total folds every section in execution order.
            var total = new DigestWriter();
            // Without a world only the world row is written; mod sections still run.
            if (GameState.WorldReady)
            {
                Section(rows, total, "time", TimeSection);
                Section(rows, total, "citizens", CitizensSection);
                Section(rows, total, "rooms", RoomsSection);
                Section(rows, total, "interactables", InteractablesSection);
                Section(rows, total, "evidence", EvidenceSection);
                Section(rows, total, "facts", FactsSection);
                Section(rows, total, "cases", CasesSection);
            }
            else rows.Add("section\tworld\t0\t-\tnot loaded");

            //--Mod sections, in registration order — a throwing one is reported, never fatal to the rest.
            Entry[] mods;
            // The list is snapshotted so writers run outside the lock, and a writer that adds or
            // removes a section cannot change the list while it is being enumerated.
            lock (_lock) { mods = _sections.ToArray(); }
            foreach (var e in mods)
            {
                var w = new DigestWriter();
                // The mod id keeps sections of the same name from different mods apart.
                string id = "mod:" + e.Mod.Id + "/" + e.Name;
                // A failed writer adds nothing to the total; its row still differs in Compare
                // because its count and hash read "-" and "error".
                if (e.Mod.Site("Digest " + e.Name).Invoke(e.Write, w)) Emit(rows, total, id, w);
                else rows.Add("section\t" + id + "\t-\terror\tsection writer failed (see log)");
            }

            // Parse reads only lines that start with "section\t", so this total line and the "#"
            // lines never take part in Compare.
            sb.Append("total\t").Append(total.Hash).Append('\n');
            foreach (var r in rows) sb.Append(r).Append('\n');
            sb.Append("# took ").Append(sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)).Append(" ms\n");
            return sb.ToString();
        }

        private static void Section(List<string> rows, DigestWriter total, string name, Action<DigestWriter> write)
        {
            var w = new DigestWriter();
            try { write(w); Emit(rows, total, name, w); }
            //--One section failing must not sink the digest — a tester needs the sections that did work.
            catch (Exception e) { rows.Add("section\t" + name + "\t-\terror\t" + Clean(Guard.Unwrap(e).Message)); }
        }

        private static void Emit(List<string> rows, DigestWriter total, string name, DigestWriter w)
        {
            // The total is order-dependent: swapping two Section calls, or two mod registrations,
            // changes the total even when every row is identical.
            total.Add(name).Add((long)w.Value).Add(w.Items);
            rows.Add("section\t" + name + "\t" + w.Items + "\t" + w.Hash + "\t" + Clean(w.Note));
        }

        private static void TimeSection(DigestWriter w)
        {
            var sd = SessionData.Instance;
            if (sd == null) { w.Note = "no SessionData"; return; }
            //--Quantized so floating drift below one step does not read as divergence.
            float gt = sd.gameTime;
            // One step is 1/60 of a gameTime unit: gameTime 1.2345 gives 74.07, floored to 74, so
            // 1.2340 and 1.2345 hash alike.
            w.Item().Add((long)Math.Floor(gt * 60d));
            w.Note = "gameTime=" + gt.ToString("0.000", CultureInfo.InvariantCulture);
        }

        private static void CitizensSection(DigestWriter w)
        {
            var c = CityData.Instance;
            Il2CppSystem.Collections.Generic.List<Citizen> dir = c != null ? c.citizenDirectory : null;
            if (dir == null) { w.Note = "no citizen directory"; return; }
            //--Players are excluded, matched by object identity: their state is driven by input, not by the world.
            var skip = new HashSet<IntPtr>();
            foreach (var pr in Sod.Session.Players) { Human ph = pr.Native; if (ph != null) skip.Add(((Object)ph).Pointer); }
            var rows = new List<(int, bool)>(dir.Count);
            int players = 0;
            for (int i = 0, n = dir.Count; i < n; i++)
            {
                Citizen cz = dir[i];
                if (cz == null) continue;
                // Skipped players are counted for the note but add nothing to the hash.
                if (skip.Contains(((Object)cz).Pointer)) { players++; continue; }
                rows.Add((((Human)cz).humanID, ((Actor)cz).isDead));
            }
            //--Ordered by id, not directory index.
            rows.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            int dead = 0;
            foreach (var (id, d) in rows) { w.Item(id).Add(d); if (d) dead++; }
            w.Note = "dead=" + dead + (players > 0 ? " players-skipped=" + players : "");
        }

        private static void RoomsSection(DigestWriter w)
        {
            var c = CityData.Instance;
            Il2CppSystem.Collections.Generic.List<NewRoom> dir = c != null ? c.roomDirectory : null;
            if (dir == null) { w.Note = "no room directory"; return; }
            var ids = new List<int>(dir.Count);
            // Null entries are skipped and not counted as items.
            for (int i = 0, n = dir.Count; i < n; i++) { var r = dir[i]; if (r != null) ids.Add(r.roomID); }
            //--Ordered by room id, so the directory order does not matter.
            w.AddSorted(ids);
        }

        private static void InteractablesSection(DigestWriter w)
        {
            var c = CityData.Instance;
            Il2CppSystem.Collections.Generic.List<Interactable> dir = c != null ? c.interactableDirectory : null;
            if (dir == null) { w.Note = "no interactable directory"; return; }
            var ids = new List<int>(dir.Count);
            for (int i = 0, n = dir.Count; i < n; i++) { var it = dir[i]; if (it != null) ids.Add(it.id); }
            //--Ordered by id, so the directory order does not matter.
            w.AddSorted(ids);
        }

        private static void EvidenceSection(DigestWriter w)
        {
            GameplayController g = GameplayController.Instance;
            Il2CppSystem.Collections.Generic.Dictionary<string, Evidence> dict = g != null ? g.evidenceDictionary : null;
            if (dict == null) { w.Note = "no evidence dictionary"; return; }
            //--Sorted: the dictionary's enumeration order is not part of the state.
            var keys = new List<string>(dict.Count);
            var kenum = dict.GetEnumerator();
            // Only the keys are hashed; evidence values do not take part.
            while (kenum.MoveNext()) { var kv = kenum.Current; keys.Add(kv.Key); }
            w.AddSorted(keys);
        }

        private static void FactsSection(DigestWriter w)
        {
            GameplayController g = GameplayController.Instance;
            Il2CppSystem.Collections.Generic.List<Fact> dict = g != null ? g.factList : null;
            if (dict == null) { w.Note = "no fact list"; return; }
            //--Sorted: the list's order is not part of the state.
            var rows = new List<string>(dict.Count);
            int found = 0;
            for (int i = 0, n = dict.Count; i < n; i++)
            {
                var f = dict[i]; if (f == null) continue;
                var p = f.preset; bool b = f.isFound;
                if (b) found++;
                // A missing preset becomes "?", so the fact still counts; two facts with the same
                // preset and flag give identical rows.
                rows.Add((p != null ? p.name : "?") + (b ? "|1" : "|0"));
            }
            w.AddSorted(rows);
            w.Note = "found=" + found;
        }

        private static void CasesSection(DigestWriter w)
        {
            var cp = CasePanelController.Instance;
            Il2CppSystem.Collections.Generic.List<Case> dict = cp != null ? cp.activeCases : null;
            if (dict == null) { w.Note = "no case list"; return; }
            //--Ordered by case id; each case's id and status go into the hash, its position in the list does not.
            var rows = new List<(int, int)>(dict.Count);
            for (int i = 0, n = dict.Count; i < n; i++)
            {
                var c = dict[i]; if (c == null) continue;
                // The status goes in as its integer value.
                rows.Add((c.id, (int)c.caseStatus));
            }
            rows.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            foreach (var (id, st) in rows) w.Item(id).Add(st);
        }

        /// <summary>
        /// Parses one digest into its section rows, keyed by section name: (item count, hash, note).
        /// </summary>
        private static Dictionary<string, (string, string, string)> Parse(string digest)
        {
            var r = new Dictionary<string, (string, string, string)>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(digest)) return r;
            foreach (string ln in digest.Split('\n', StringSplitOptions.None))
            {
                string row = ln.TrimEnd('\r');
                if (!row.StartsWith("section\t", StringComparison.Ordinal)) continue;
                string[] c = row.Split('\t', StringSplitOptions.None);
                // A row with fewer than four columns is dropped; if a section name repeats, the
                // later row wins.
                if (c.Length >= 4) r[c[1]] = (c[2], c[3], c.Length > 4 ? c[4] : "");
            }
            return r;
        }

        /// <summary>
        /// Shows where two digests differ — by section, not as a single hash. Each line names the system that diverged.
        /// </summary>
        internal static List<string> Compare(string a, string b, string nameA = "A", string nameB = "B")
        {
            var A = Parse(a); var B = Parse(b); var diff = new List<string>();
            // The union of both key sets, sorted ordinally, so the output order does not depend on
            // the order of rows in either digest.
            foreach (var k in A.Keys.Concat(B.Keys).Distinct().OrderBy(k => k, StringComparer.Ordinal))
            {
                bool inA = A.TryGetValue(k, out var x);
                bool inB = B.TryGetValue(k, out var y);
                if (!inA) { diff.Add(k + ": only on " + nameB); continue; }
                if (!inB) { diff.Add(k + ": only on " + nameA); continue; }
                // Only item count and hash decide a difference; a note alone, such as gameTime to
                // three decimals, never makes one.
                if (x.Item2 != y.Item2 || x.Item1 != y.Item1)
                {
                    string m = k + ": " + nameA + " " + x.Item1 + " items #" + x.Item2 + ", " + nameB + " " + y.Item1 + " items #" + y.Item2;
                    // Notes are added only when they differ and at least one is non-empty.
                    if (x.Item3 != y.Item3 && (x.Item3.Length > 0 || y.Item3.Length > 0)) m += " (" + nameA + ": " + x.Item3 + "; " + nameB + ": " + y.Item3 + ")";
                    diff.Add(m);
                }
            }
            return diff;
        }

        internal static int RequestPeers(string tag)
        {
            //--An untagged request gets a time-based tag.
            if (string.IsNullOrWhiteSpace(tag))
                tag = "peers-" + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture);
            tag = Clean(tag.Trim());
            // The tag is truncated after Clean and to the same MaxTag a peer applies, so the tag a
            // peer echoes back matches the pending key.
            if (tag.Length > MaxTag) tag = tag.Substring(0, MaxTag);
            string mine = Build(tag);
            lock (_lock)
            {
                _pendingLocal[tag] = mine;
                //--A reused tag starts a fresh answer window; dedup only protects against reply storms within one window.
                _answered.RemoveWhere(x => x.Item1 == tag);
                // Remove then Add moves a reused tag to the newest position.
                _pendingOrder.Remove(tag); _pendingOrder.Add(tag);
                //--Bounded: every tag leaves a pending entry, so a high-rate test loop could otherwise grow this without limit.
                while (_pendingOrder.Count > 8)
                {
                    string old = _pendingOrder[0];
                    _pendingLocal.Remove(old);
                    _answered.RemoveWhere(x => x.Item1 == old);
                    _pendingOrder.RemoveAt(0);
                }
            }
            int peers = Math.Max(0, SessionState.PlayerIds.Count - 1);
            KitChannels.Send(RequestChannel, Encoding.UTF8.GetBytes(tag), Target.Others, 0, true);
            // A missing Loopback setting counts as off. The request is sent even when there are no
            // peers.
            if (peers == 0 && KitConfig.Loopback?.Value != true)
                Kit.Log?.LogInfo($"[Diagnostics] digest '{tag}': no other players in the session to compare with.");
            return peers;
        }

        /// <summary>Answers a peer's request with our digest, built on our main thread.</summary>
        private static void OnRequest(PlayerRef from, byte[] payload)
        {
            if (from.IsLocal) return;
            double now = Ticks.Now;
            lock (_lock)
            {
                //--At most one request per sender every two seconds.
                if (_lastRequest.TryGetValue(from.Id, out var prev) && now - prev < 2.0) return;
                _lastRequest[from.Id] = now;
            }
            // The peer's tag is not cleaned here; it is only truncated.
            string tag = payload != null ? Encoding.UTF8.GetString(payload) : "digest";
            if (tag.Length > MaxTag) tag = tag.Substring(0, MaxTag);   //--bounded: a peer's tag is echoed back, so an unbounded one is an amplifier
            string d = Build(tag);
            //--The tag goes with the digest, so the requester can pair this reply with the comparison that asked.
            KitChannels.Send(ReplyChannel, Encoding.UTF8.GetBytes(tag + "\n" + d), Target.Player, from.Id, true);
        }

        private static void OnReply(PlayerRef from, byte[] payload)
        {
            //--An oversized reply is refused before any parse.
            if (from.IsLocal || payload == null || payload.Length > MaxReply) return;
            string text = Encoding.UTF8.GetString(payload);
            int nl = text.IndexOf('\n');
            // Our own tags went through Clean, so they hold no newline and the first newline ends
            // the tag; a payload with no tag before it falls back to "digest".
            string tag = nl > 0 ? text.Substring(0, nl) : "digest";
            string theirs = nl > 0 ? text.Substring(nl + 1) : text;
            string mine;
            lock (_lock)
            {
                // Only the eight newest tags are held, so a reply to an evicted tag is dropped
                // here.
                if (!_pendingLocal.TryGetValue(tag, out mine)) return;      //--not a comparison we asked for
                // HashSet.Add returns false for a pair already present.
                if (!_answered.Add((tag, from.Id))) return;                 //--one answer per peer per tag
            }
            // The comparison runs outside the lock; mine is an immutable string.
            var diff = Compare(mine, theirs, "here", from.Name);
            if (diff.Count == 0)
                Kit.Log?.LogInfo($"[Diagnostics] digest '{tag}': identical with {from}.");
            else
                Kit.Log?.LogWarning($"[Diagnostics] digest '{tag}' differs from {from} in {diff.Count} section(s):\n  " + string.Join("\n  ", diff));
            var a = new PeerDigestArgs { Player = from, Tag = tag, Digest = theirs, LocalDigest = mine, Differences = diff }.Stamp(Origin.Local, from, true);
            Sod.Diagnostics.PeerDigestEvent.Raise(a);
        }
    }
}
