/*
 * Builds a picture of every Harmony patch in the process and which mods own it, for bug reports,
 * conflict warnings and the crash banner. Analyze walks Harmony's patched methods and turns each
 * patch into a PatchRow through Add and PartyOf. It then expands the shared dispatcher into its
 * subscribers, sorts the rows by name and runs FindConflicts. Report and Conflicts each run a
 * fresh Analyze. PartiesByName keeps a frame-name-to-mods map built from Analyze for up to ten
 * seconds under _lock, and SuspectsFor reads that map to name the mods behind a crash's frames.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace SodApi
{
    internal static partial class DiagPatches
    {
        /// <summary>
        /// Party name given to patches declared on HookDispatch; wherever it appears, it is
        /// replaced by the hook's subscribers when mods are counted.
        /// </summary>
        internal const string SharedParty = "SOD API shared hook";

        /// <summary>
        /// The cached map from PartiesByName and the Stopwatch timestamp it was built at; both are
        /// read and written only inside the lock on _lock.
        /// </summary>
        private static Dictionary<string, List<string>> _byName;
        private static long _byNameAt;
        private static readonly object _lock = new object();

        // ---- description --------------------------------------------------

        internal static string Describe(MethodBase m)
        {
            if (m == null) return "?";
            string ps;
            try
            {
                // Appends the short names of the parameter types after the frame name, so
                // parameters of int and string give "(Int32, String)"; if reading the parameters
                // throws, the list becomes "?".
                ps = string.Join(", ",
                    m.GetParameters().Select(p => p.ParameterType.Name));
            }
            catch { ps = "?"; }
            return DiagBlame.FrameName(m) + "(" + ps + ")";
        }

        // ---- the snapshot -------------------------------------------------

        internal sealed class PatchRow
        {
            internal string Kind;
            internal string Party;       // mod name, or SharedParty
            internal string Owner;
            internal int Priority;
            /// <summary>
            /// Copied from Harmony's wrapTryCatch flag; Report marks it as "wrapped".
            /// </summary>
            internal bool WrapSafe;
            /// <summary>
            /// True only for a prefix whose patch method returns bool, the form Harmony lets skip
            /// the original.
            /// </summary>
            internal bool CanSkip;
            internal string PatchMethod;
        }

        internal sealed class MethodRow
        {
            internal MethodBase Method;
            internal string Name;
            /// <summary>
            /// Comes from SafePatch.NativeAddress; Report prints it only when it is nonzero.
            /// </summary>
            internal nint Address;
            internal readonly List<PatchRow> Patches = new List<PatchRow>();

            // The set of distinct parties with something on this method.
            internal readonly List<string> Parties = new List<string>();

            // The shared hook subscribers, if the party list shows SharedParty.
            internal readonly List<string> HookSubscribers = new List<string>();
        }

        internal sealed class Analysis
        {
            internal readonly List<MethodRow> Methods = new List<MethodRow>();
            internal readonly List<PatchConflict> Conflicts = new List<PatchConflict>();
        }

        internal static Analysis Analyze()
        {
            Analysis a = new Analysis();

            List<MethodBase> all;
            // If Harmony cannot list the patched methods, the analysis is empty rather than
            // failing.
            try { all = Harmony.GetAllPatchedMethods().ToList(); }
            catch { all = new List<MethodBase>(); }

            foreach (MethodBase m in all)
            {
                if (m == null) continue;

                Patches p;
                // A method whose patch info throws or is null is left out of the analysis.
                try { p = Harmony.GetPatchInfo(m); }
                catch { continue; }
                if (p == null) continue;

                MethodRow row = new MethodRow { Method = m, Name = Describe(m) };

                // All five kinds share one try, so an exception in one kind stops the later kinds
                // for this method, while the rows already added remain.
                try
                {
                    Add(row, "prefix", p.Prefixes);
                    Add(row, "postfix", p.Postfixes);
                    Add(row, "transpiler", p.Transpilers);
                    Add(row, "finalizer", p.Finalizers);
                    Add(row, "ilmanipulator", p.ILManipulators);
                }
                catch { }

                // Methods that end up with no patch rows are dropped.
                if (row.Patches.Count == 0) continue;

                row.Address = SafePatch.NativeAddress(m);

                // Is the shared dispatcher on this method, and who for?
                if (row.Patches.Any(x => x.Party == SharedParty)
                    && SharedHooks.TryGet(m, out SharedHooks.Slot slot))
                {
                    // Before subscribers come first, then After; null links are skipped and each
                    // mod name is kept once, in first-seen order.
                    foreach (SharedHooks.Sub s in slot.Before.Concat(slot.After))
                    {
                        string n = s?.Site?.Mod?.Name;
                        if (n != null && !row.HookSubscribers.Contains(n))
                            row.HookSubscribers.Add(n);
                    }
                }

                a.Methods.Add(row);
            }

            // Ordinal sort by the Describe output gives a stable order for Report, and
            // FindConflicts runs after it so the conflicts follow the same order.
            a.Methods.Sort((x, y) => string.CompareOrdinal(x.Name, y.Name));
            FindConflicts(a);
            return a;
        }

        /// <summary>
        /// Every method two or more mods have something on is a Shared conflict (the shared
        /// dispatcher counts as each of its subscribers). On such a method a prefix that can skip
        /// the original is reported as Skipping, and transpilers of two or more mods as Transpiled.
        /// </summary>
        private static void FindConflicts(Analysis a)
        {
            foreach (MethodRow r in a.Methods)
            {
                // Example: parties [A, SharedParty] with subscribers [B, A] give mods [A, B],
                // which makes a Shared conflict. A SharedParty with no known subscribers adds
                // nobody, and a "?" party counts like a mod name.
                List<string> mods = new List<string>();
                foreach (string p in r.Parties)
                    foreach (string m in p == SharedParty ? r.HookSubscribers : new List<string> { p })
                        if (!mods.Contains(m)) mods.Add(m);
                if (mods.Count < 2) continue;
                a.Conflicts.Add(new PatchConflict { Kind = PatchConflictKind.Shared, Method = r.Name, Mods = mods, Detail = string.Join(", ", mods) + " all patch it" });
                // Skipping and Transpiled are only checked after the Shared test passes, so one
                // mod alone never produces them; skip ignores the dispatcher's own prefix, while
                // rewrite counts every transpiler party.
                List<string> skip = r.Patches.Where(x => x.CanSkip && x.Party != SharedParty).Select(x => x.Party).Distinct().ToList();
                if (skip.Count > 0)
                    a.Conflicts.Add(new PatchConflict { Kind = PatchConflictKind.Skipping, Method = r.Name, Mods = mods, Detail = string.Join(", ", skip) + " can skip the original, and with it what the others expect to run" });
                List<string> rewrite = r.Patches.Where(x => x.Kind == "transpiler").Select(x => x.Party).Distinct().ToList();
                if (rewrite.Count > 1)
                    a.Conflicts.Add(new PatchConflict { Kind = PatchConflictKind.Transpiled, Method = r.Name, Mods = mods, Detail = string.Join(", ", rewrite) + " each rewrite its code" });
            }
        }

        /// <summary>The patch listing for bug reports: the conflicts, then every patched method with its patches.</summary>
        internal static string Report()
        {
            Analysis a = Analyze();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The first line gives the method and conflict counts, followed by one indented line
            // per conflict from PatchConflict.ToString.
            sb.Append("Patched methods: ").Append(a.Methods.Count).Append(", conflicts: ").Append(a.Conflicts.Count).AppendLine();
            foreach (PatchConflict c in a.Conflicts) sb.Append("  ").AppendLine(c.ToString());
            foreach (MethodRow r in a.Methods)
            {
                sb.AppendLine().Append(r.Name);
                // The address is written as lowercase hex with a 0x prefix.
                if (r.Address != 0) sb.Append(" @0x").Append(((long)r.Address).ToString("x"));
                sb.AppendLine();
                foreach (PatchRow p in r.Patches)
                    sb.Append("  ").Append(p.Kind).Append(' ').Append(p.Party).Append(" [").Append(p.Owner).Append("] priority ").Append(p.Priority)
                      .Append(p.CanSkip ? ", can skip" : "").Append(p.WrapSafe ? ", wrapped" : "").Append(": ").AppendLine(p.PatchMethod);
                if (r.HookSubscribers.Count > 0) sb.Append("  shared hook for: ").AppendLine(string.Join(", ", r.HookSubscribers));
            }
            return sb.ToString();
        }

        private static void Add(MethodRow row, string kind, IEnumerable<Patch> patches)
        {
            if (patches == null) return;

            foreach (Patch p in patches)
            {
                if (p == null) continue;

                MethodInfo pm = null;
                // If reading PatchMethod throws, pm stays null, which makes CanSkip false and
                // PatchMethod "?".
                try { pm = p.PatchMethod; } catch { }

                string party = PartyOf(p, pm);

                row.Patches.Add(new PatchRow
                {
                    Kind = kind,
                    Party = party,
                    Owner = p.owner ?? "",
                    Priority = p.priority,
                    WrapSafe = p.wrapTryCatch,
                    CanSkip = kind == "prefix" && pm != null && pm.ReturnType == typeof(bool),
                    PatchMethod = pm != null ? DiagBlame.FrameName(pm) : "?"
                });

                // Parties holds each party once, in the order its first patch was seen across the
                // kinds added so far.
                if (!row.Parties.Contains(party)) row.Parties.Add(party);
            }
        }

        // Who owns a patch. The dispatcher's own patch belongs to "SOD API
        // shared hook" even though its declaring type lives in SodApi, which
        // is why this cannot simply be the assembly's name.
        private static string PartyOf(Patch p, MethodInfo pm)
        {
            // Checked in order: the dispatcher type, then a mod tag for the patch method's
            // assembly, then Harmony's owner id, and "?" when none of these applies.
            Type owner = pm?.DeclaringType;

            if (owner == typeof(HookDispatch)) return SharedParty;

            DiagModTag t = DiagBlame.OfAssembly(owner?.Assembly);
            if (t != null) return t.Name;

            if (!string.IsNullOrEmpty(p.owner)) return p.owner;
            return "?";
        }

        // ---- "several mods patched the same method" -----------------------

        private static Dictionary<string, List<string>> PartiesByName()
        {
            lock (_lock)
            {
                // The cached map is reused while it is younger than ten seconds, measured in
                // Stopwatch ticks; Analyze runs inside the lock, so concurrent callers wait for
                // one rebuild.
                long now = Stopwatch.GetTimestamp();
                if (_byName != null
                    && now - _byNameAt < 10L * Stopwatch.Frequency)
                    return _byName;

                // Keyed on the frame name, which is what the crash banner looks up.
                Dictionary<string, List<string>> d = new Dictionary<string, List<string>>(
                    StringComparer.Ordinal);

                foreach (MethodRow r in Analyze().Methods)
                {
                    // Methods with equal FrameName share one entry and their parties merge; an
                    // entry is created even if it ends up empty.
                    string key = DiagBlame.FrameName(r.Method);

                    if (!d.TryGetValue(key, out List<string> ps))
                        d[key] = ps = new List<string>();

                    foreach (string party in r.Parties)
                    {
                        // The dispatcher stands for whoever it dispatches to.
                        if (party == SharedParty)
                        {
                            foreach (string s in r.HookSubscribers)
                                if (!ps.Contains(s)) ps.Add(s);
                            continue;
                        }

                        if (!ps.Contains(party)) ps.Add(party);
                    }
                }

                _byName = d;
                _byNameAt = now;
                return d;
            }
        }

        // The mods with something on the methods this exception says were
        // involved, or "". Here for the crash banner.
        internal static string SuspectsFor(DiagParsedError p)
        {
            if (p == null) return "";

            List<string> frames = new List<string>();
            if (p.Patched != null) frames.Add(p.Patched);
            // The patched method named by the error comes first, then at most the first eight
            // stack frames.
            frames.AddRange(p.Frames.Take(8));

            if (frames.Count == 0) return "";

            Dictionary<string, List<string>> where = PartiesByName();

            List<string> who = new List<string>();
            // Mods are collected in first-seen order across the frames and kept once each; frames
            // with no patched method add nothing, and "" comes back when none match.
            foreach (string f in frames)
            {
                if (!where.TryGetValue(f, out List<string> ps)) continue;
                foreach (string q in ps)
                    if (!who.Contains(q)) who.Add(q);
            }

            return string.Join(", ", who);
        }

        // The conflicts found by a fresh analysis.
        internal static List<PatchConflict> Conflicts()
        {
            // Unlike PartiesByName, this is not cached; each call repeats the full Harmony walk.
            return Analyze().Conflicts;
        }
    }
}
