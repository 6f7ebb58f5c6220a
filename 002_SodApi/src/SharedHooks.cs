using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;

namespace SodApi;

/// <summary>
/// Method events delivered over shared Harmony patches.
/// </summary>
/// <remarks>
/// Every mod listening to the same method shares one patch of that method, claimed through
/// <see cref="NativeBodies"/>. A method whose body is already claimed elsewhere is refused.
/// 
/// Every patched body runs one of a few fixed stubs:
/// 
/// - <b>pre hooks</b> get the shared <c>Prefix</c>, which dispatches before the body and
///   may skip it;
/// - <b>void bodies</b> get <c>Postfix</c>, which dispatches its handlers after the body
///   has run;
/// - <b>value bodies</b> get <c>PostfixResult</c> or <c>PostfixResultRef</c>, which
///   additionally expose the result, the latter writing back what a handler changed
///   (<see cref="ResultMode"/>).
/// 
/// The original method travels as <c>__originalMethod</c> and selects the slot whose
/// listeners are dispatched.
/// </remarks>
internal static class SharedHooks
{
    /// <summary>
    /// The four stub methods are resolved once by EnsureMethods; a null _prefix means none has been
    /// resolved yet.
    /// </summary>
    private static MethodInfo? _prefix;
    private static MethodInfo? _postfixVoid;
    private static MethodInfo? _postfixResultRef;
    private static MethodInfo? _postfixResult;
    /// <summary>
    /// Keyed by the exact method listened to. A slot stays here after its last listener leaves, so
    /// TryGet still finds it and its Enabled flag survives.
    /// </summary>
    private static readonly ConcurrentDictionary<MethodBase, Slot> _slots = new();
    private static readonly object _lock = new();
    /// <summary>
    /// Below zero until the first probe. After that it is 0, 1 or 2 and never changes, so
    /// installing and removing a postfix always name the same stub.
    /// </summary>
    private static int _resultMode = -1;

    internal static IEnumerable<Slot> Slots => _slots.Values;

    /// <summary>Registers a listener, installing the patch it needs the first time that method is heard.</summary>
    /// <remarks>
    /// A method that cannot be patched does not throw: the returned handle reports the
    /// outcome and why, and is not installed.
    /// </remarks>
    internal static HookHandle Add(MethodBase target, ModContext mod, string name, Action<HookArgs> callback, bool before = true)
    {
        HookHandle handle = new() { Target = target };
        if (callback is null) throw new ArgumentNullException(nameof(callback));
        // A null mod is registered under ModRegistry.Unknown rather than rejected.
        mod ??= ModRegistry.Unknown;

        if (target is null)
        {
            handle.Outcome = PatchOutcome.TargetMissing;
            handle.Detail = (name ?? "method") + ": method not found on this game build";
            return handle;
        }
        // A deactivated mod gets no new patch.
        if (mod.IsDisabled)
        {
            handle.Outcome = PatchOutcome.Skipped;
            handle.Detail = mod.DisabledReason;
            return handle;
        }

        lock (_lock)
        {
            // Created once per target under the lock. Constructors are not MethodInfo, so
            // ReturnsValue is false and they get the void postfix.
            Slot slot = _slots.GetOrAdd(target, t => new Slot
            {
                Target = t,
                Params = t.GetParameters(),
                ReturnsValue = t is MethodInfo mi && mi.ReturnType != typeof(void),
            });
            // On refusal the handle already carries the outcome and reason, and no listener is
            // added.
            if (!Install(slot, before, handle)) return handle;

            Sub sub = new() { Callback = callback, Site = new GuardSite(mod, (before ? "Before " : "After ") + (name ?? NativeBodies.Name(target))) };
            // Copy-on-write: dispatch reads these arrays without the lock, so a stub mid-dispatch
            // keeps iterating the old array while this swaps in a new one.
            if (before) slot.Before = Append(slot.Before, sub); else slot.After = Append(slot.After, sub);

            handle.Slot = slot;
            handle.Sub = sub;
            handle.IsInstalled = true;
            handle.Outcome = PatchOutcome.Applied;
        }
        // SodApi's own hooks are not owned by any mod.
        if (!mod.IsSodApi) mod.Own(handle);
        return handle;
    }

    /// <summary>Unregisters a listener, removing the patch once nobody is left listening.</summary>
    internal static void Remove(Slot slot, Sub sub)
    {
        lock (_lock)
        {
            slot.Before = Without(slot.Before, sub);
            slot.After = Without(slot.After, sub);
            // Each side is unpatched only when its own list is empty. A pre hook removed while
            // post listeners remain leaves the postfix in place.
            if (slot.Before.Length == 0 && slot.PrefixInstalled)
                Uninstall(slot, _prefix, s => s.PrefixInstalled = false);
            if (slot.After.Length == 0 && slot.PostfixInstalled)
                Uninstall(slot, PostfixMethod(slot), s => s.PostfixInstalled = false);
            // The body claim is released only after both sides are gone, because either side alone
            // still needs it.
            if (!slot.PrefixInstalled && !slot.PostfixInstalled && slot.Claimed)
            {
                NativeBodies.Release(slot.Target);
                slot.Claimed = false;
            }
        }
    }

    /// <summary>Pauses or resumes every listener of a method. Its patches stay installed.</summary>
    internal static void SetEnabled(MethodBase target, bool enabled)
    {
        if (target is not null && _slots.TryGetValue(target, out Slot? slot)) slot.Enabled = enabled;
    }

    /// <summary>Installs the dispatcher this listener needs, or reports why it cannot.</summary>
    /// <remarks>
    /// Runs with the lock held. The body is checked and claimed the first time; a body
    /// that fails the check or is claimed by another owner is reported on the handle.
    /// </remarks>
    private static bool Install(Slot slot, bool before, HookHandle h)
    {
        // This side is already patched, so the caller only needs to append its listener.
        if (before ? slot.PrefixInstalled : slot.PostfixInstalled) return true;

        // The claim is taken once per slot. Adding the other side later reuses it without checking
        // again.
        if (!slot.Claimed)
        {
            PatchCheck check = SafePatch.Check(slot.Target, PatchOptions.None);
            if (!check.Ok)
            {
                h.Outcome = check.Outcome;
                h.Detail = check.Detail;
                h.ConflictsWith = check.ConflictsWith;
                h.ConflictOwner = check.ConflictsWith is not null ? NativeBodies.OwnerOf(check.ConflictsWith) : null;
                return false;
            }

            // Failing here means a different method already claimed the same native body.
            if (!NativeBodies.TryClaim(slot.Target, "SOD API shared hooks", out MethodBase? other, out string? owner))
            {
                h.Outcome = PatchOutcome.FoldedAlias;
                h.Detail = $"shares its native code with {NativeBodies.Name(other!)} (patched by {owner})";
                h.ConflictsWith = other;
                h.ConflictOwner = owner;
                return false;
            }
            slot.Claimed = true;
        }

        // The stubs must be resolved before the first patch, or _prefix would be null.
        EnsureMethods();
        try
        {
            if (before) { Kit.Harmony.Patch(slot.Target, prefix: new HarmonyMethod(_prefix)); slot.PrefixInstalled = true; }
            else        { Kit.Harmony.Patch(slot.Target, postfix: new HarmonyMethod(PostfixMethod(slot))); slot.PostfixInstalled = true; }
            return true;
        }
        catch (Exception ex)
        {
            h.Outcome = PatchOutcome.Threw;
            h.Detail = Guard.Unwrap(ex).Message;
            // If the other side is still installed, the claim stays, since that patch still runs
            // on this body.
            if (!slot.PrefixInstalled && !slot.PostfixInstalled)
            {
                NativeBodies.Release(slot.Target);
                slot.Claimed = false;
            }
            return false;
        }
    }

    private static void Uninstall(Slot slot, MethodInfo? patch, Action<Slot> mark)
    {
        try { Kit.Harmony.Unpatch(slot.Target, patch); }
        catch (Exception ex) { Kit.Log?.LogWarning($"Unpatch {NativeBodies.Name(slot.Target)} failed: {Guard.Unwrap(ex).Message}"); }
        // The slot is marked uninstalled even when Unpatch threw, so a later Install patches again
        // instead of assuming the old patch is live.
        mark(slot);
    }

    private static MethodInfo? PostfixMethod(Slot slot)
    {
        // Without a return value there is no result to pass, so ResultMode is ignored.
        if (!slot.ReturnsValue) return _postfixVoid;
        return ResultMode switch
        {
            2 => _postfixResultRef,
            1 => _postfixResult,
            _ => _postfixVoid,
        };
    }

    private static void EnsureMethods()
    {
        if (_prefix is not null) return;
        Type t = typeof(HookDispatch);
        _prefix = AccessTools.Method(t, nameof(HookDispatch.Prefix));
        _postfixVoid = AccessTools.Method(t, nameof(HookDispatch.Postfix));
        _postfixResult = AccessTools.Method(t, nameof(HookDispatch.PostfixResult));
        _postfixResultRef = AccessTools.Method(t, nameof(HookDispatch.PostfixResultRef));
    }

    /// <summary>How value results reach post hooks on this runtime; probed once.</summary>
    /// <remarks>
    /// 2: one <c>ref</c> result argument (readable and writable)
    /// 1: by-value result (readable; changes are ignored)
    /// 0: a void postfix (results are unknown)
    /// </remarks>
    internal static int ResultMode
    {
        get
        {
            if (_resultMode >= 0) return _resultMode;
            EnsureMethods();
            // The ref stub is tried first. For example, if it is rejected but the by-value one is
            // accepted, the mode is 1.
            _resultMode = Probe(_postfixResultRef!) ? 2 : (Probe(_postfixResult!) ? 1 : 0);
            Kit.Log?.LogInfo($"Shared hooks: return values {(_resultMode == 2 ? "readable and writable" : _resultMode == 1 ? "readable" : "unavailable")}.");
            return _resultMode;
        }
    }

    private static bool Probe(MethodInfo postfix)
    {
        // A separate Harmony id, so UnpatchSelf removes only these probe patches.
        Harmony h = new("sodapi.core.probe");
        MethodInfo? pi = AccessTools.Method(typeof(HookDispatch), nameof(HookDispatch.ProbeInt));
        MethodInfo? ps = AccessTools.Method(typeof(HookDispatch), nameof(HookDispatch.ProbeString));
        try
        {
            // The stub must be accepted for both an int and a string result. Either rejection
            // counts as failure for that mode.
            h.Patch(pi, postfix: new HarmonyMethod(postfix));
            h.Patch(ps, postfix: new HarmonyMethod(postfix));
            return true;
        }
        catch { return false; }
        finally { try { h.UnpatchSelf(); } catch { } }
    }

    /// <summary>Runs each enabled listener through its guard site.</summary>
    internal static void Dispatch(Sub[] subs, HookArgs args)
    {
        for (int i = 0; i < subs.Length; i++)
        {
            Sub s = subs[i];
            // Pausing a single listener only skips its call here. Slot.Enabled is checked earlier,
            // in the stubs.
            if (s.Enabled) s.Site.Invoke(s.Callback, args);
        }
    }

    /// <summary>Looks up the slot for a body, falling back to any registered method that shares it.</summary>
    internal static bool TryGet(MethodBase m, out Slot? slot)
    {
        // __originalMethod may be a different method that shares a registered native body. Exact
        // keys are tried first, then a linear scan of every slot.
        if (m is not null && _slots.TryGetValue(m, out slot)) return true;
        slot = null;
        if (m is null) return false;
        foreach (KeyValuePair<MethodBase, Slot> kv in _slots)
        {
            if (NativeBodies.Same(kv.Key, m)) { slot = kv.Value; return true; }
        }
        return false;
    }

    private static Sub[] Append(Sub[] a, Sub s) { Sub[] r = new Sub[a.Length + 1]; Array.Copy(a, r, a.Length); r[a.Length] = s; return r; }

    private static Sub[] Without(Sub[] a, Sub s)
    {
        int i = Array.IndexOf(a, s);
        // If the listener is absent, the same array comes back unchanged, so removing twice has no
        // effect.
        if (i < 0) return a;
        Sub[] r = new Sub[a.Length - 1];
        Array.Copy(a, 0, r, 0, i);
        Array.Copy(a, i + 1, r, i, a.Length - i - 1);
        return r;
    }

    internal sealed class Sub { public Action<HookArgs>? Callback; public GuardSite? Site; public bool Enabled = true; }

    internal sealed class Slot
    {
        public MethodBase? Target;
        public ParameterInfo[]? Params;
        public bool ReturnsValue;
        public bool PrefixInstalled, PostfixInstalled, Claimed;
        public Sub[] Before = Array.Empty<Sub>();
        public Sub[] After = Array.Empty<Sub>();
        public bool Enabled = true;
    }
}

/// <summary>
/// The Harmony patch bodies that forward a patched method's calls to the listeners
/// registered in <see cref="SharedHooks"/>.
/// </summary>
internal static class HookDispatch
{
    /// <summary>Pre hook dispatch; returns <see langword="false"/> when a handler skips the original.</summary>
    internal static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod, ref HookArgs __state)
    {
        if (!SharedHooks.TryGet(__originalMethod, out SharedHooks.Slot? slot) || !slot!.Enabled
            || slot.Before.Length == 0) return true;
        // __state hands this same HookArgs to the postfix, so post handlers see what pre handlers
        // set, including Skip.
        HookArgs args = __state = New(slot, __instance, __args, before: true);
        SharedHooks.Dispatch(slot.Before, args);
        args.IsBefore = false;
        return !args.Skip; // skip : deny the original method's execution
    }

    /// <summary>Void post dispatch.</summary>
    internal static void Postfix(object __instance, object[] __args, MethodBase __originalMethod, HookArgs? __state, bool __runOriginal)
    {
        if (!SharedHooks.TryGet(__originalMethod, out SharedHooks.Slot? slot) || !slot!.Enabled || slot.After.Length == 0) return;
        // __state is null when no prefix ran for this call, for example when there are no pre
        // listeners, so a fresh HookArgs is built.
        HookArgs args = __state ?? New(slot, __instance, __args, before: false);
        args.IsBefore = false;
        // This is false when a pre handler skipped the original.
        args.RanOriginal = __runOriginal;
        SharedHooks.Dispatch(slot.After, args);
    }

    /// <summary>Value postfix published by value: readable, but a handler cannot change the result.</summary>
    internal static void PostfixResult(object? __instance, object[] __args, MethodBase __originalMethod, HookArgs? __state, bool __runOriginal, object? __result)
    {
        if (!SharedHooks.TryGet(__originalMethod, out SharedHooks.Slot? slot) || !slot!.Enabled || slot.After.Length == 0) return;
        HookArgs args = __state ?? New(slot, __instance, __args, before: false);
        args.IsBefore = false;
        args.RanOriginal = __runOriginal;
        args.ResultAvailable = true;
        args.ResultValue = __result;
        SharedHooks.Dispatch(slot.After, args);
    }

    /// <summary>Value postfix taking the result by reference: a handler's change is written back.</summary>
    internal static void PostfixResultRef(object? __instance, object[] __args, MethodBase __originalMethod, HookArgs? __state, bool __runOriginal, ref object? __result)
    {
        if (!SharedHooks.TryGet(__originalMethod, out SharedHooks.Slot? slot) || !slot!.Enabled || slot.After.Length == 0) return;
        HookArgs args = __state ?? New(slot, __instance, __args, before: false);
        args.IsBefore = false;
        args.RanOriginal = __runOriginal;
        args.ResultAvailable = true;
        args.ResultWritable = true;
        args.ResultValue = __result;
        SharedHooks.Dispatch(slot.After, args);
        // The result is written back only if a handler marked it changed. Otherwise the original
        // result is left untouched.
        if (args.ResultChanged) __result = args.ResultValue;
    }

    private static HookArgs New(SharedHooks.Slot slot, object? instance, object[] args, bool before) => new()
    {
        Method = slot.Target,
        Params = slot.Params,
        Instance = instance,
        ArgsArray = args,
        IsBefore = before,
        IsMainThread = MainThreadQueue.IsMain,
    };

    // Probe targets for ResultMode only.
    internal static int ProbeInt() => Environment.TickCount;
    /// <summary>
    /// Only the int and string return types matter for the probe.
    /// </summary>
    internal static string ProbeString() => Environment.MachineName;
}

/// <summary>
/// Calls <see cref="Il2CppObjectBase.TryCast{T}"/> for a type known only at runtime,
/// through a delegate compiled once per type.
/// </summary>
internal static class Il2CppCast
{
    /// <summary>
    /// The open generic TryCast, closed per target type in Build.
    /// </summary>
    private static readonly MethodInfo _tryCast = typeof(Il2CppObjectBase).GetMethod("TryCast")!;
    private static readonly ConcurrentDictionary<Type, Func<Il2CppObjectBase, object?>> _casts = new();

    /// <summary>
    /// <c>o.TryCast&lt;<paramref name="target"/>&gt;()</c>, boxed; <see langword="null"/>
    /// when <paramref name="o"/> is <see langword="null"/>.
    /// </summary>
    internal static object? To(Il2CppObjectBase? o, Type target)
        => o is null ? null : _casts.GetOrAdd(target, Build)(o);

    /// <summary>
    /// ConcurrentDictionary may call this more than once for a type under contention, but only one
    /// delegate is kept.
    /// </summary>
    private static Func<Il2CppObjectBase, object?> Build(Type t)
    {
        MethodInfo m = _tryCast.MakeGenericMethod(t);
        try
        {
            ParameterExpression p = Expression.Parameter(typeof(Il2CppObjectBase), "o");
            // Converting to object lets a single delegate type serve every target type.
            return Expression.Lambda<Func<Il2CppObjectBase, object?>>(Expression.Convert(Expression.Call(p, m), typeof(object)), p).Compile();
        }
        catch
        {
            // Falls back to reflection when the expression cannot be compiled.
            return o => m.Invoke(o, null);
        }
    }
}
