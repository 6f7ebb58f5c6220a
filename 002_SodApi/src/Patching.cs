using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Common;

namespace SodApi
{
    /// <summary>Optional policy for a <c>[HarmonyPatch]</c> class (attribute on the class).</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class SodPatchOptionsAttribute : Attribute
    {
        public PatchOptions Options { get; }
        public SodPatchOptionsAttribute(PatchOptions options) { Options = options; }
    }

    /// <summary>The detailed result of one patch or hook attempt — never a bare exception.</summary>
    public sealed class PatchResult
    {
        /// <summary>Constructed only by the patcher.</summary>
        internal PatchResult() { }

        public ModContext Mod { get; internal set; }
        public Type PatchClass { get; internal set; }
        public MethodBase Target { get; internal set; }
        /// <summary>
        /// Defaults to Applied, so every failure path must set Outcome explicitly or the result
        /// reads as a success.
        /// </summary>
        public PatchOutcome Outcome { get; internal set; } = PatchOutcome.Applied;
        public MethodBase ConflictsWith { get; internal set; }
        /// <summary>Who holds the already-patched copy, when one exists.</summary>
        public string ConflictOwner { get; internal set; }
        public string Detail { get; internal set; }
        /// <summary>True when the patch was applied and will run.</summary>
        public bool Ok => Outcome == PatchOutcome.Applied;
        public override string ToString()
        {
            // Direct Method and hook results carry no patch class, so the label falls back to the
            // target's name.
            var cls = PatchClass != null ? PatchClass.Name : NativeBodies.Name(Target);
            var tgt = Target != null ? NativeBodies.Name(Target) : "?";
            return Outcome == PatchOutcome.Applied
                ? $"[{Mod?.Name}] {cls}: patched {tgt}"
                : $"[{Mod?.Name}] {cls}: NOT applied ({Outcome}) {Detail}";
        }
    }

    /// <summary>The outcome of checking whether a method is safe to patch.</summary>
    public readonly struct PatchCheck
    {
        /// <summary>
        /// Applied here means "may be patched", so a passing check and a successful patch share one
        /// value.
        /// </summary>
        public readonly PatchOutcome Outcome;
        public readonly string Detail;
        public readonly MethodBase ConflictsWith;
        public PatchCheck(PatchOutcome outcome, string detail, MethodBase conflictsWith = null)
        {
            Outcome = outcome;
            Detail = detail;
            ConflictsWith = conflictsWith;
        }
        /// <summary>True when the method may be patched.</summary>
        public bool Ok => Outcome == PatchOutcome.Applied;
    }

    /// <summary>
    /// Per-mod patch front-end: fault-is-absence patching that reports what it could
    /// and couldn't apply, plus live <c>[SodHook]</c> registration/teardown.
    /// </summary>
    public sealed class ModPatcher
    {
        private readonly ModContext _mod;
        private readonly List<PatchResult> _results = new List<PatchResult>();
        private readonly List<MethodBase> _patched = new List<MethodBase>();
        private readonly List<HookHandle> _hooks = new List<HookHandle>();

        internal ModPatcher(ModContext mod) { _mod = mod; }

        /// <summary>Every patch/hook outcome this mod has produced, successes and failures.</summary>
        public IReadOnlyList<PatchResult> Results { get { lock (_results) return _results.ToArray(); } }

        /// <summary>Patch every compatible <c>[HarmonyPatch]</c> class and register every
        /// <c>[SodHook]</c> in the given assembly. Defaults to this mod's own assembly.</summary>
        public IReadOnlyList<PatchResult> All(Assembly assembly = null)
        {
            // A mod with no assembly of its own gets an empty list rather than a failure.
            assembly ??= _mod.Assembly;
            var results = new List<PatchResult>();
            if (assembly == null) return results;
            Type[] types;
            // On a partial load, the types that did load are still scanned; the null entries are
            // the ones that failed.
            try { types = SafeReflection.Types(assembly); }
            catch (ReflectionTypeLoadException rtle)
            { types = rtle.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types)
            {
                if (!t.IsClass) continue;
                bool hasHarmony;
                // Reading attributes can throw for types that reference missing game types; such a
                // class is treated as having no patch.
                try { hasHarmony = t.GetCustomAttributes(typeof(HarmonyPatch), inherit: false).Length > 0; }
                catch { hasHarmony = false; }
                // A class may carry both Harmony patches and hooks; each kind is processed and
                // reported on its own.
                if (hasHarmony) results.AddRange(ClassAll(t));
                if (HasSodHooks(t)) results.AddRange(Hooks(t));
            }
            return results;
        }

        /// <summary>Patch one <c>[HarmonyPatch]</c> class; faults are local and reported.</summary>
        public PatchResult Class(Type patchClass)
            => ClassAll(patchClass).FirstOrDefault()
               ?? Record(new PatchResult { PatchClass = patchClass, Outcome = PatchOutcome.TargetMissing,
                    Detail = "no target method found" });

        /// <summary>Generic sugar for <see cref="Class(System.Type)"/>.</summary>
        public PatchResult Class<TPatch>() => Class(typeof(TPatch));

        /// <summary>
        /// Patch one method directly — for targets computed at runtime. Verifies the method
        /// exists and is safe to patch before handing it to Harmony; when it isn't (generic,
        /// shared-code, or missing), nothing is patched and the reason is reported.
        /// </summary>
        public PatchResult Method(MethodBase target, HarmonyMethod prefix = null, HarmonyMethod postfix = null,
                                  HarmonyMethod finalizer = null, HarmonyMethod transpiler = null,
                                  PatchOptions options = PatchOptions.None)
        {
            var r = new PatchResult { Target = target };
            // The disabled check comes first, so a disabled mod reports Skipped even for a null
            // target.
            if (_mod.IsDisabled) { r.Outcome = PatchOutcome.Skipped; r.Detail = _mod.DisabledReason; return Record(r); }
            if (target == null) { r.Outcome = PatchOutcome.TargetMissing; r.Detail = "target is null"; return Record(r); }
            // On success Preflight holds a native-body claim; every later path must either keep it
            // in _patched or release it.
            if (!Preflight(target, options, r)) return Record(r);
            try
            {
                _mod.Harmony.Patch(target, prefix: prefix, postfix: postfix,
                                   transpiler: transpiler, finalizer: finalizer);
                // Each entry stands for one claim, which Unpatch or UnpatchAll releases later.
                lock (_patched) _patched.Add(target);
                r.Outcome = PatchOutcome.Applied;
            }
            catch (Exception e)
            {
                // Harmony doesn't keep a record of a patch it rejected — release our claim.
                NativeBodies.Release(target);
                r.Outcome = PatchOutcome.Threw; r.Detail = PatchTargets.Describe(e);
            }
            return Record(r);
        }

        /// <summary>Run <paramref name="callback"/> before <paramref name="target"/>. When the hook
        /// cannot be installed the handle is inert and the failure is recorded once.</summary>
        public HookHandle Before(MethodBase target, Action<HookArgs> callback, string name = null)
            => Reported(target, callback, name, before: true);
        /// <summary>Run <paramref name="callback"/> after <paramref name="target"/>; same
        /// contract as <see cref="Before(MethodBase, Action{HookArgs}, string)"/>.</summary>
        public HookHandle After(MethodBase target, Action<HookArgs> callback, string name = null)
            => Reported(target, callback, name, before: false);

        /// <summary>Reflection sugar: hook a named method on a type.</summary>
        public HookHandle Before(Type type, string method, Action<HookArgs> callback, params string[] withParams)
            => Before(Sod.Reflect.Method(type, method, withParams), callback, type?.Name + "." + method);
        /// <summary>Overload of <c>After</c> taking the target type plus method name as two separate arguments.</summary>
        public HookHandle After(Type type, string method, Action<HookArgs> callback, params string[] withParams)
            => After(Sod.Reflect.Method(type, method, withParams), callback, type?.Name + "." + method);

        /// <summary>Register every <c>[SodHook]</c>-attributed method in a type, and report each one.</summary>
        public IReadOnlyList<PatchResult> Hooks(Type type)
        {
            var results = new List<PatchResult>();
            foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attr = m.GetCustomAttribute<SodHookAttribute>();
                if (attr == null) continue;

                var r = new PatchResult { PatchClass = type };
                try
                {
                    // Resolving inside the try means a throwing attribute is reported as Threw for
                    // this one method only.
                    var target = attr.Resolve();
                    r.Target = target;
                    // The disabled check follows Resolve so the Skipped report still names its
                    // target.
                    if (_mod.IsDisabled)
                    {
                        r.Outcome = PatchOutcome.Skipped; r.Detail = _mod.DisabledReason;
                        results.Add(Record(r));
                        // Continue skips the shared Record below, so each hook method is recorded
                        // exactly once.
                        continue;
                    }
                    if (target == null)
                    {
                        r.Outcome = PatchOutcome.TargetMissing;
                        r.Detail = attr.Type?.Name + "." + attr.Method + " not found";
                        results.Add(Record(r));
                        continue;
                    }
                    // This throws unless the method is static and takes a single HookArgs; the
                    // catch reports it as Threw.
                    var cb = (Action<HookArgs>)Delegate.CreateDelegate(typeof(Action<HookArgs>), m);
                    var handle = AddHook(target, cb, m.Name, attr.Kind == HookKind.Before);
                    // A handle that was not installed carries its own refusal outcome and conflict
                    // details.
                    r.Outcome = handle.IsInstalled ? PatchOutcome.Applied : handle.Outcome;
                    r.Detail = handle.Detail;
                    r.ConflictsWith = handle.ConflictsWith;
                    r.ConflictOwner = handle.ConflictOwner;
                }
                catch (Exception e)
                { r.Outcome = PatchOutcome.Threw; r.Detail = Guard.Unwrap(e).Message; }

                results.Add(Record(r));
            }
            return results;
        }

        /// <summary>Remove this mod's patches from one method it owns — the symmetric
        /// partner to <see cref="UnpatchAll"/>, for a patch the mod undoes explicitly.</summary>
        public void Unpatch(MethodBase target)
        {
            if (target == null) return;
            int removed;
            // Count every matching entry, since each one is a separate claim; two Method calls on
            // one target need two releases.
            lock (_patched) removed = _patched.RemoveAll(x => NativeBodies.Same(x, target));
            // Unpatching by this mod's Harmony id removes only its own patches, of every kind.
            try { _mod.Harmony.Unpatch(target, HarmonyLib.HarmonyPatchType.All, _mod.Harmony.Id); }
            catch { /* already gone */ }
            for (int i = 0; i < removed; i++) NativeBodies.Release(target);
        }

        /// <summary>Undo every patch and hook this mod registered (disable/shutdown path).</summary>
        public void UnpatchAll()
        {
            // Snapshot and clear under the lock, then unpatch outside it.
            MethodBase[] targets; lock (_patched) { targets = _patched.ToArray(); _patched.Clear(); }
            foreach (var t in targets)
            {
                try { _mod.Harmony.Unpatch(t, HarmonyLib.HarmonyPatchType.All, _mod.Harmony.Id); }
                catch { /* already gone */ }
                // Released once per entry, matching the one claim each entry holds.
                NativeBodies.Release(t);
            }
            HookHandle[] hooks; lock (_hooks) { hooks = _hooks.ToArray(); _hooks.Clear(); }
            // Hooks are torn down after Harmony patches; only installed handles were kept, so
            // inert ones are never disposed.
            foreach (var h in hooks) h.Dispose();
        }

        private HookHandle AddHook(MethodBase target, Action<HookArgs> cb, string name, bool before)
        {
            var h = SharedHooks.Add(target, _mod, name, cb, before);
            // Inert handles are not kept, so teardown never touches a hook that was never placed.
            if (h.IsInstalled)
                lock (_hooks) _hooks.Add(h);
            return h;
        }

        /// <summary>
        /// Register a hook and report it. A handle that could not be installed becomes one
        /// of this mod's own results, logged once per key.
        /// </summary>
        private HookHandle Reported(MethodBase target, Action<HookArgs> cb, string name, bool before)
        {
            var h = AddHook(target, cb, name, before);
            if (!h.IsInstalled)
            {
                var label = name ?? NativeBodies.Name(target);
                var r = new PatchResult { Target = h.Target, Outcome = h.Outcome, Detail = h.Detail,
                                          ConflictsWith = h.ConflictsWith, ConflictOwner = h.ConflictOwner };
                // With neither a target nor a detail, the lookup itself found nothing.
                if (r.Target == null && r.Detail == null) r.Detail = label + ": method not found on this game build";
                // The key holds direction, label and outcome, so a repeated identical refusal logs
                // once, while a different outcome logs again.
                Record(r, onceKey: $"hook-refused:{(before ? "before" : "after")}:{label}:{r.Outcome}");
            }
            return h;
        }

        /// <summary>Patch every target one class declares, recording what actually applied and why anything did not.</summary>
        private IEnumerable<PatchResult> ClassAll(Type patchClass)
        {
            var results = new List<PatchResult>();
            if (_mod.IsDisabled)
            {
                results.Add(Record(new PatchResult { PatchClass = patchClass, Outcome = PatchOutcome.Skipped,
                    Detail = _mod.DisabledReason }));
                return results;
            }

            // Only the class-level attribute is read here; without it no options apply.
            var options = patchClass.GetCustomAttribute<SodPatchOptionsAttribute>()?.Options ?? PatchOptions.None;

            bool? prepared;
            try { prepared = PatchTargets.Prepare(patchClass, _mod.Harmony); }
            catch (Exception e)
            { results.Add(Record(new PatchResult { PatchClass = patchClass, Outcome = PatchOutcome.Threw,
                Detail = "Prepare() threw: " + PatchTargets.Describe(e) })); return results; }
            // Only an explicit false skips the class; a null result proceeds to patching.
            if (prepared == false)
            { results.Add(Record(new PatchResult { PatchClass = patchClass, Outcome = PatchOutcome.Skipped,
                Detail = "Prepare() returned false; nothing was patched" })); return results; }

            PatchClassProcessor proc;
            try { proc = _mod.Harmony.CreateClassProcessor(patchClass); }
            catch (Exception e)
            { results.Add(Record(new PatchResult { PatchClass = patchClass, Outcome = PatchOutcome.Threw,
                Detail = PatchTargets.Describe(e) })); return results; }

            List<MethodBase> targets;
            // A target that cannot be resolved is reported as missing, not as a throw.
            try { targets = PatchTargets.Resolve(proc, patchClass); }
            catch (Exception e)
            { results.Add(Record(new PatchResult { PatchClass = patchClass, Outcome = PatchOutcome.TargetMissing,
                Detail = PatchTargets.Describe(e) })); return results; }
            if (targets.Count == 0)
            { results.Add(Record(new PatchResult { PatchClass = patchClass, Outcome = PatchOutcome.TargetMissing,
                Detail = "no target method found on this game build" })); return results; }

            // Vet every target first, so a native-body conflict withholds the patch class entirely
            // instead of half-patching it.
            var approved = new List<MethodBase>();
            foreach (var t in targets)
            {
                var r = new PatchResult { PatchClass = patchClass, Target = t };
                if (!Preflight(t, options, r))
                {
                    // Only approved targets hold claims; the failing target's Preflight took none,
                    // so it is not released.
                    foreach (var a in approved) NativeBodies.Release(a);
                    results.Add(Record(r));
                    return results;
                }
                approved.Add(t);
            }

            // Per-target outcomes are read off Harmony's own patch info: a target counts as
            // applied only when this mod's patch count on it grew.
            var before = targets.Select(OwnPatchCount).ToArray();
            // Patch may throw midway after some targets already took their patches, so the
            // per-target check below still runs.
            Exception fault = null;
            try { proc.Patch(); }
            catch (Exception e) { fault = e; }

            PatchResult shared = null;
            for (int i = 0; i < targets.Count; i++)
            {
                var t = targets[i];
                // For example, one own patch before and two after means this class applied here.
                if (OwnPatchCount(t) > before[i])
                {
                    lock (_patched) _patched.Add(t);
                    results.Add(Record(new PatchResult { PatchClass = patchClass, Target = t,
                        Outcome = PatchOutcome.Applied }));
                    continue;
                }
                // Not applied: hand the claim back and say why rather than reporting it merged.
                NativeBodies.Release(t);
                if (fault != null)
                {
                    // A single fault yields one Threw result, on the first unapplied target; the
                    // rest only release their claims.
                    if (shared == null) results.Add(shared = Record(new PatchResult { PatchClass = patchClass, Target = t,
                        Outcome = PatchOutcome.Threw, Detail = PatchTargets.Describe(fault) }));
                }
                else results.Add(Record(new PatchResult { PatchClass = patchClass, Target = t,
                        Outcome = PatchOutcome.Skipped, Detail =
                        "Harmony added no patch to this target (Prepare(original) returned false, " +
                        "or this class already patches it)" }));
            }
            return results;
        }

        /// <summary>How many of this mod's own Harmony patches a method still carries; the
        /// baseline the before/after comparison in <see cref="ClassAll"/> relies on.</summary>
        private int OwnPatchCount(MethodBase m)
        {
            try
            {
                // A method Harmony has never patched has no patch info and counts as zero.
                var p = Harmony.GetPatchInfo(m);
                if (p == null) return 0;
                var id = _mod.Harmony.Id;
                // Only entries owned by this mod's id count: an own prefix and postfix plus
                // another owner's prefix give 2.
                return p.Prefixes.Count(x => x.owner == id) + p.Postfixes.Count(x => x.owner == id)
                     + p.Transpilers.Count(x => x.owner == id) + p.Finalizers.Count(x => x.owner == id)
                     + p.ILManipulators.Count(x => x.owner == id);
            }
            catch { return 0; }
        }

        /// <summary>Claim the method's native body for this mod, or explain why not.</summary>
        private bool Preflight(MethodBase target, PatchOptions options, PatchResult r)
        {
            // The general check runs before claiming, so a refused method never holds a claim.
            var c = SafePatch.Check(target, options);
            if (c.Outcome != PatchOutcome.Applied)
            {
                r.Outcome = c.Outcome;
                r.Detail = c.Detail;
                r.ConflictsWith = c.ConflictsWith;
                // The owner comes from the claim table and stays null when the conflicting method
                // is unclaimed.
                r.ConflictOwner = c.ConflictsWith != null ? NativeBodies.OwnerOf(c.ConflictsWith) : null;
                return false;
            }
            // Folded methods share compiled code with a method another mod may already have
            // patched: patching this one would be a silent no-op.
            if (!NativeBodies.TryClaim(target, _mod.Name, out var conflict, out var by))
            {
                r.Outcome = PatchOutcome.FoldedAlias;
                r.ConflictsWith = conflict;
                r.ConflictOwner = by;
                r.Detail = $"{NativeBodies.Name(target)} shares its native code with " +
                    $"{NativeBodies.Name(conflict)} (patched by {by})";
                return false;
            }
            return true;
        }

        private PatchResult Record(PatchResult r, string onceKey = null)
        {
            // Every result is stamped with this mod here, whichever path produced it.
            r.Mod = _mod;
            // Locked because Results copies the list under the same lock.
            lock (_results) _results.Add(r);

            SafePatch.Add(r);
            // Successes log at Debug; failures log at Warning, deduplicated when a key is given.
            if (r.Ok) _mod.Log.Debug(r.ToString());
            else if (onceKey != null) _mod.Log.Once(onceKey, r.ToString(), LogLevel.Warning);
            else _mod.Log.Warning(r.ToString());
            return r;
        }

        private static bool HasSodHooks(Type t)
        {
            // Reading methods can throw for types with unloadable signatures; such a type is
            // treated as having no hooks.
            try { return t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                          .Any(m => m.IsDefined(typeof(SodHookAttribute), false)); }
            catch { return false; }
        }
    }
}
