using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;

namespace SodApi
{
    /// <summary>
    /// The pre-flight checks and the patch library. A hook that cannot work is refused with a reason
    /// instead of corrupting the game.
    /// </summary>
    public static class SafePatch
    {
        /// <summary>
        /// Every result this session, for diagnostics. A list guarded by a lock, because patches may be
        /// added while the report is being read.
        /// </summary>
        private static readonly List<PatchResult> _all = new();

        internal static void Add(PatchResult r)
        {
            lock (_all)
            {
                _all.Add(r);
            }
        }
        public static IReadOnlyList<PatchResult> Report
        {
            get
            {
                lock (_all)
                {
                    // Copies under the lock so the caller can enumerate the snapshot while other
                    // threads keep adding results.
                    return _all.ToArray();
                }
            }
        }

        /// <summary>
        /// Decide whether <paramref name="target"/> can be detoured, without detouring anything.
        /// </summary>
        public static PatchCheck Check(MethodBase target, PatchOptions options = PatchOptions.None)
        {
            // A null target is refused up front, so the later checks can assume a real method.
            if (target == null) return new PatchCheck(PatchOutcome.TargetMissing, "target is null", null);

            // The by-ref and shared-body checks only apply to an IL2CPP target.
            bool il2 = NativeBodies.IsIl2Cpp(target);

            // Refuse a target that takes a managed type by ref: the IL2CPP trampoline would hand back
            // default instead of the caller's value.
            if (il2 && (options & PatchOptions.AllowByRef) == 0)
            {
                // Only the first offending parameter is reported; the check stops there.
                foreach (ParameterInfo p in target.GetParameters())
                {
                    Type t = p.ParameterType;
                    if (!t.IsByRef)
                        continue;
                    Type inner = t.GetElementType();
                    // Only a by-ref to a reference type is refused; a by-ref to a value type,
                    // including a generic parameter bound to one, passes.
                    if (inner.IsValueType) // out FromJson<T>, TryParse(..., out int) - native pointers, fine
                        continue;
                    return new PatchCheck(PatchOutcome.ByRefArgument, "parameter '" + p.Name + "' is ref/out " + inner.Name + "; the IL2CPP trampoline would return default. Hook a caller instead.", null);
                }
            }

            // Refuse an async stub: its real body runs in a compiler-generated state machine, so a patch
            // on the stub fires at the first await or never.
            if ((options & PatchOptions.AllowAsyncStub) == 0 && IsAsyncStub(target))
                return new PatchCheck(PatchOutcome.AsyncStubRefused, NativeBodies.Name(target) + " is an async stub that IL2CPP may inline, so a patch fires at the first await or never. Hook a caller, or keep the returned Task and poll it.", null);

            // The alias check runs only for IL2CPP targets, while the folding check below runs for
            // every target.
            if (il2)
            {
                int alias = NativeBodies.SharedBodyAliases(target);
                // Any count above zero refuses the target, even if the other methods are harmless
                // empty bodies.
                if (alias > 0)
                    return new PatchCheck(PatchOutcome.SharedBody, "IL2CPP folded its body with " + alias + " other method(s) (e.g. empty virtuals); a detour would hook all of them. Hook a caller instead.", null);
            }

            // A shared body found here is returned with the check, so a caller can name the other
            // method and its patcher.
            MethodBase shared = NativeBodies.FoldedWith(target, out string patchedBy);
            if (shared != null)
                return new PatchCheck(PatchOutcome.SharedBody, "shares its native code with " + NativeBodies.Name(shared) + (patchedBy != null ? " (patched by " + patchedBy + ")" : ""), shared);

            // Applied here only means every check passed; nothing has been detoured.
            return new PatchCheck(PatchOutcome.Applied, null, null);
        }

        /// <summary>
        /// The native entry point of <paramref name="method"/>, or 0.
        /// </summary>
        public static nint NativeAddress(MethodBase method)
        {
            return NativeBodies.Address(method);
        }

        /// <summary>
        /// Every patcher currently attached to <paramref name="method"/>, in order. Lets a mod see who
        /// else is in the native body before deciding to attach its own.
        /// </summary>
        public static IReadOnlyList<string> Owners(MethodBase method)
        {
            try
            {
                // An unpatched method yields no patch info, and any Harmony exception also gives
                // an empty list, so callers never see null.
                return Harmony.GetPatchInfo(method)?.Owners?.ToList() ?? new List<string>();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Nested types are found by visibility alone; the static and instance flags add nothing
        /// for them.
        /// </summary>
        private const BindingFlags Nested = BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// State machine fields are instance members, so static ones are not searched.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// True when <paramref name="method"/> is an <c>async</c> stub whose real body lives in a
        /// compiler-generated state machine.
        ///
        /// Two facts from the compiler: the method carries <c>AsyncStateMachineAttribute</c>, or it is
        /// not an iterator and its declaring type nests a state machine named for it
        /// (<c>&lt;Name&gt;d__N</c> or <c>_Name_d__N</c>) that is not an iterator machine.
        /// </summary>
        public static bool IsAsyncStub(MethodBase method)
        {
            try
            {
                if (method == null) return false;
                // The async attribute is checked before the iterator one, so a method carrying
                // both counts as async.
                if (method.IsDefined(typeof(AsyncStateMachineAttribute), false)) return true;
                // An iterator's nested machine would match by name, so an explicit iterator
                // attribute ends the search early.
                if (method.IsDefined(typeof(IteratorStateMachineAttribute), false)) return false;

                Type t = method.DeclaringType;
                if (t == null) return false;
                // The name scan only runs when neither attribute is present on the method.
                foreach (Type nested in t.GetNestedTypes(Nested))
                    if (IsStateMachineOf(nested, method.Name) && !IsIterator(nested))
                        return true;
            }
            catch { }
            // Any reflection failure counts as not async, so the check lets the target through
            // rather than throwing.
            return false;
        }

        /// <summary>
        /// The <c>MoveNext</c> that actually executes the body of a compiler-generated method, or null.
        ///
        /// The state machine named by the method's <c>StateMachineAttribute</c> when there is one;
        /// otherwise the first nested state machine named for the method that is not an iterator,
        /// else the first iterator one.
        /// </summary>
        public static MethodInfo StateMachineMoveNext(MethodBase method)
        {
            try
            {
                if (method == null) return null;

                // The attribute is the contract when the compiler wrote it.
                if (method.GetCustomAttribute<StateMachineAttribute>(false)?.StateMachineType is { } declared)
                    return AccessTools.Method(declared, nameof(IEnumerator.MoveNext));

                Type t = method.DeclaringType;
                if (t == null) return null;

                // A non-iterator machine wins at once; the first iterator machine is only kept as
                // a fallback if none is found.
                Type sm = null;
                foreach (Type nested in t.GetNestedTypes(Nested))
                    if (IsStateMachineOf(nested, method.Name))
                    {
                        if (!IsIterator(nested))
                        {
                            sm = nested;
                            break;
                        }
                        if (sm == null) sm = nested;
                    }
                return sm != null ? AccessTools.Method(sm, nameof(IEnumerator.MoveNext)) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// True for a nested type a compiler generated to carry <paramref name="method"/>'s state
        /// machine: Roslyn names it <c>&lt;Method&gt;d__N</c>, the older scheme <c>_Method_d__N</c>.
        /// </summary>
        private static bool IsStateMachineOf(Type nested, string method)
        {
            string n = nested.Name;
            // The closing delimiter after the name keeps a method "Load" from matching
            // "<LoadAll>d__3".
            return n.StartsWith("<" + method + ">d__", StringComparison.Ordinal)
                || n.StartsWith("_" + method + "_d__", StringComparison.Ordinal);
        }

        /// <summary>
        /// An iterator state machine: it keeps a current value and has no async method builder.
        /// </summary>
        private static bool IsIterator(Type sm)
        {
            // An async iterator keeps a current value and also has a builder, so it is not treated
            // as a plain iterator.
            return (HasMember(sm, "<>2__current") || HasMember(sm, "__2__current"))
                && !HasMember(sm, "<>t__builder") && !HasMember(sm, "__t__builder");
        }

        private static bool HasMember(Type t, string name)
        {
            // Checks properties as well as fields, for machines that expose these members as
            // properties.
            return t.GetField(name, Members) != null || t.GetProperty(name, Members) != null;
        }

        /// <summary>
        /// The methods a patch class asks to be detoured, in Harmony's order: <c>TargetMethod</c>, then
        /// <c>TargetMethods</c>, then the annotations merged from the class.
        /// </summary>
        internal static List<MethodBase> TargetsOf(Type patchClass)
        {
            var found = new List<MethodBase>();

            // TargetMethod: used as written.
            MethodInfo m = patchClass.GetMethod("TargetMethod", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // Once a TargetMethod returning a method type exists, its answer is final, even when
            // empty; TargetMethods and the annotations are never consulted.
            if (m != null && typeof(MethodBase).IsAssignableFrom(m.ReturnType))
            {
                // A TargetMethod that takes parameters is not invoked and yields no target.
                MethodBase one = m.GetParameters().Length == 0 ? m.Invoke(null, null) as MethodBase : null;
                if (one != null) found.Add(one);
                return found;
            }

            // TargetMethods.
            m = patchClass.GetMethod("TargetMethods", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // A TargetMethods with parameters, or one that returns null, falls through to the
            // annotations instead.
            if (m != null && m.GetParameters().Length == 0 && m.Invoke(null, null) is IEnumerable e)
            {
                // Items that are not methods are dropped silently, and duplicates are kept.
                foreach (object x in e)
                    if (x is MethodBase many) found.Add(many);
                return found;
            }

            // The annotations, as Harmony merges them.
            HarmonyMethod merged = patchClass.GetMergedFromType();
            // Without a declaring type the annotations name nothing, so the list stays empty.
            if (merged?.declaringType == null) return found;

            MethodBase resolved = null;
            switch (merged.methodType)
            {
                case MethodType.Constructor:
                    // With no argument types, the first declared instance constructor is chosen,
                    // which is arbitrary when there are several.
                    resolved = merged.argumentTypes != null
                        ? AccessTools.Constructor(merged.declaringType, merged.argumentTypes)
                        : AccessTools.GetDeclaredConstructors(merged.declaringType).FirstOrDefault(c => !c.IsStatic);
                    break;

                case MethodType.StaticConstructor:
                    resolved = AccessTools.GetDeclaredConstructors(merged.declaringType).FirstOrDefault(c => c.IsStatic);
                    break;

                case MethodType.Getter:
                    resolved = AccessTools.PropertyGetter(merged.declaringType, merged.methodName);
                    break;

                case MethodType.Setter:
                    resolved = AccessTools.PropertySetter(merged.declaringType, merged.methodName);
                    break;

                default:
                    // Every other method type, including Enumerator, resolves the named method
                    // itself rather than its state machine.
                    if (merged.methodName != null)
                        resolved = merged.argumentTypes != null
                            ? AccessTools.Method(merged.declaringType, merged.methodName, merged.argumentTypes, null)
                            : AccessTools.Method(merged.declaringType, merged.methodName, null, null);
                    break;
            }

            if (resolved != null) found.Add(resolved);
            return found;
        }
    }

    /// <summary>
    /// <see cref="PatchClassProcessor"/>'s own answer about one patch class, read through its private
    /// members; <see cref="SafePatch.TargetsOf"/> when those cannot be reached.
    /// </summary>
    internal static class PatchTargets
    {
        private const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private const BindingFlags Stat = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        internal static List<MethodBase> Resolve(PatchClassProcessor proc, Type patchClass)
        {
            // If any of the four internals cannot be reached, the whole answer comes from the
            // annotation reader instead.
            if (_bulk == null || _patchMethods == null || _info == null || _original == null)
                return SafePatch.TargetsOf(patchClass); // a managed build, or one this Harmony predates

            var got = new List<MethodBase>();

            // Bulk methods first; if there are any, they are the answer.
            IList bulk;
            // Rethrowing the inner exception surfaces the processor's own error rather than the
            // reflection wrapper.
            try { bulk = _bulk.Invoke(proc, null) as IList; }
            catch (TargetInvocationException tie) { throw tie.InnerException ?? tie; }

            // A non-empty bulk list replaces the per-method targets entirely.
            if (bulk != null && bulk.Count > 0)
            {
                foreach (object o in bulk) Add(got, o as MethodBase);
                return got;
            }

            if (_patchMethods.GetValue(proc) is not IEnumerable patchMethods) return got;

            foreach (object o in patchMethods)
            {
                if (_info.GetValue(o) is not HarmonyMethod hm) continue;

                MethodBase m;
                try { m = _original.Invoke(null, new object[] { hm }) as MethodBase; }
                catch (TargetInvocationException tie) { throw tie.InnerException ?? tie; }

                // A single unresolved patch method throws for the whole class rather than being
                // skipped.
                if (m == null) throw new MissingMethodException(Missing(hm));
                Add(got, m);
            }
            return got;
        }

        /// <summary>
        /// These static lookups are initialized before Resolve can first run, regardless of where
        /// they are declared.
        /// </summary>
        private static readonly MethodInfo _bulk = typeof(PatchClassProcessor).GetMethod("GetBulkMethods", Inst);
        private static readonly FieldInfo _patchMethods = typeof(PatchClassProcessor).GetField("patchMethods", Inst);

        // AttributePatch and PatchTools are internal to HarmonyX, so they are reached by reflection.
        private static readonly FieldInfo _info = typeof(Harmony).Assembly.GetType("HarmonyLib.AttributePatch")?.GetField("info", Inst);
        private static readonly MethodInfo _original = typeof(Harmony).Assembly.GetType("HarmonyLib.PatchTools")?.GetMethod("GetOriginalMethod", Stat);

        /// <summary>
        /// Runs the patch class's prepare method: one marked <c>[HarmonyPrepare]</c>, else a static
        /// <c>bool Prepare(...)</c>. A <c>Harmony</c> parameter gets the instance, a target parameter
        /// gets null. Null when there is no such method or its parameters are not of those kinds.
        /// </summary>
        internal static bool? Prepare(Type patchClass, Harmony harmony)
        {
            MethodInfo prepare = patchClass.GetMethods(Stat).FirstOrDefault(x => x.IsDefined(typeof(HarmonyPrepare), false))
                              ?? patchClass.GetMethod("Prepare", Stat);

            // A prepare method that does not return bool is not run, and null is returned.
            if (prepare == null || prepare.ReturnType != typeof(bool)) return null;

            ParameterInfo[] ps = prepare.GetParameters();
            object[] args = new object[ps.Length];

            for (int i = 0; i < ps.Length; i++)
            {
                Type t = ps[i].ParameterType;

                // Any other parameter type stops the call, so a prepare method is never invoked
                // with guessed values.
                if (t == typeof(Harmony)) args[i] = harmony;
                else if (typeof(MethodBase).IsAssignableFrom(t)) args[i] = null;
                else return null; // not a shape this version reads - do not call it with nulls
            }

            try { return (bool)prepare.Invoke(null, args); }
            catch (TargetInvocationException tie) { throw tie.InnerException ?? tie; }
        }

        /// <summary>
        /// One line for a failure: the first line of the top message, followed by the innermost cause
        /// when there is one.
        /// </summary>
        internal static string Describe(Exception ex)
        {
            Exception top = Guard.Unwrap(ex);
            Exception deep = top;
            // Walks the whole chain, so for wrapper, then cause A, then cause B, the line ends
            // with B's message.
            while (deep.InnerException != null)
                deep = Guard.Unwrap(deep.InnerException);
            // Only the first line of the top message is kept; Trim also drops a trailing carriage
            // return.
            return deep != top
                ? top.Message.Split('\n')[0].Trim() + ": " + deep.Message
                : top.Message;
        }

        private static void Add(List<MethodBase> list, MethodBase m)
        {
            // Keeps the list free of entries that Same treats as one method, so a folded target is
            // not listed twice.
            if (m != null && !list.Any(x => NativeBodies.Same(x, m))) list.Add(m);
        }

        private static string Missing(HarmonyMethod hm)
        {
            string what = (hm.declaringType?.Name ?? "?") + "." + (hm.methodName ?? "?");
            // An Enumerator target gets its own hint, because Harmony's iterator lookup is what
            // failed.
            if (hm.methodType == MethodType.Enumerator)
                return "MethodType.Enumerator: Harmony could not find the iterator of " + what
                     + "; for an IL2CPP method return SafePatch.StateMachineMoveNext(method) from TargetMethod() instead";
            return hm.declaringType == null
                ? "patch method " + (hm.method?.Name ?? "?") + " names no target"
                : what + " not found on this game build (patch method " + (hm.method?.Name ?? "?") + ")";
        }
    }
}
