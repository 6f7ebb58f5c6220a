using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace SodApi
{
    /// <summary>
    /// Marks a method as a hook on a game method. Discovered by <see cref="Hooks.PatchAttributes"/>
    /// and patched through <see cref="SafePatch"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class SodHookAttribute : Attribute
    {
        /// <summary>The declaring type of the hooked method.</summary>
        public Type Type { get; }
        public string Method { get; }
        public HookKind Kind { get; }

        /// <summary>Parameter type full names to disambiguate overloads.</summary>
        public string[] WithParams { get; set; }

        /// <summary>
        /// Hooks run after the original unless another kind is given.
        /// </summary>
        public SodHookAttribute(Type type, string method, HookKind kind = HookKind.After)
        {
            Type = type;
            Method = method;
            Kind = kind;
        }

        internal System.Reflection.MethodBase Resolve()
        {
            // Without WithParams an empty list is passed, not null.
            return Sod.Reflect.Method(Type, Method, WithParams ?? System.Array.Empty<string>());
        }
    }

    /// <summary>
    /// What a hook callback is handed for one hooked call: the method, the receiver, the arguments,
    /// the result and a per-call bag of values.
    /// </summary>
    public sealed class HookArgs
    {
        internal object[] ArgsArray;
        internal ParameterInfo[] Params;
        internal Dictionary<string, object> Bag;
        internal bool Skip;
        internal bool ResultAvailable;
        internal bool ResultWritable;
        internal object ResultValue;
        internal bool ResultChanged;

        /// <summary>The game member that was called. Read it from here rather than guessing which one of
        /// a hook's candidates fired: several candidates can share one native code.</summary>
        public System.Reflection.MethodBase Method { get; internal set; }

        /// <summary>The receiver, or null for a static method. See <see cref="Il2CppCast"/>.</summary>
        public object Instance { get; internal set; }

        /// <summary>True before the original runs, false after.</summary>
        public bool IsBefore { get; internal set; }

        /// <summary>True when the callback is running on the main thread.</summary>
        public bool IsMainThread { get; internal set; }

        /// <summary>True after the original has run, so the result a post-hook reads is the game's.</summary>
        public bool RanOriginal { get; internal set; } = true;

        internal HookArgs() { }

        /// <summary>This instance as its real IL2CPP type, or null for a static method, a null
        /// receiver, or a genuinely different type.
        ///
        /// <code>hook.InstanceAs&lt;Advert&gt;().EnableSkipButtonAfter = 0;</code></summary>
        public T InstanceAs<T>() where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        {
            // Null when the receiver is null or is not an IL2CPP object; TryCast also gives null
            // when the types do not match.
            return Instance is Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase o ? o.TryCast<T>() : (T)null;
        }

        /// <summary>Number of arguments the call was handed.</summary>
        public int ArgCount
        {
            get { return ArgsArray?.Length ?? 0; }
        }

        /// <summary>True when the call being hooked has a parameter with this name. Parameter names
        /// depend on the game's metadata, so check first rather than relying on a name.</summary>
        public bool Has(string name)
        {
            return IndexOf(name) >= 0;
        }

        /// <summary>Positional argument, or null when the index is out of range.</summary>
        public object this[int index]
        {
            get
            {
                // Out-of-range reads give null instead of throwing, so a wrong index looks like a
                // null argument.
                return ArgsArray != null && index >= 0 && index < ArgsArray.Length ? ArgsArray[index] : (object)null;
            }
            set
            {
                // Out-of-range writes are dropped without any signal.
                if (ArgsArray != null && index >= 0 && index < ArgsArray.Length)
                {
                    ArgsArray[index] = value;
                }
            }
        }

        /// <summary>
        /// A named argument (null when this method has no such parameter). Mods should test
        /// <see cref="Has"/> before relying on the name.
        /// </summary>
        public object this[string name]
        {
            get
            {
                int i = IndexOf(name);
                // Relies on ArgsArray having at least as many entries as Params, since IndexOf
                // checks only Params.
                return i < 0 ? null : ArgsArray[i];
            }
            set
            {
                int i = IndexOf(name);
                if (i >= 0)
                {
                    ArgsArray[i] = value;
                }
            }
        }

        /// <summary>
        /// A named argument as <typeparamref name="T"/>, or <paramref name="fallback"/> when the
        /// method has no such parameter or it does not fit. Converts between boxed primitives, so a
        /// <c>long</c> argument can be read as <c>int</c>.
        /// </summary>
        public T Get<T>(string name, T fallback = default(T))
        {
            int i = IndexOf(name);
            return i < 0 ? fallback : Convert<T>(ArgsArray[i], fallback);
        }

        /// <summary>Positional form of <see cref="Get{T}(string, T)"/>.</summary>
        public T Get<T>(int index, T fallback = default(T))
        {
            return ArgsArray == null || index < 0 || index >= ArgsArray.Length
                ? fallback
                : Convert<T>(ArgsArray[index], fallback);
        }

        /// <summary>Sets a named argument; false when the method has no such parameter.</summary>
        public bool Set(string name, object value)
        {
            int i = IndexOf(name);
            if (i < 0) return false;
            ArgsArray[i] = value;
            return true;
        }

        /// <summary>
        /// The original's result. Setting it is ignored, with a warning logged once, when the hook
        /// cannot change the result.
        /// </summary>
        public object Result
        {
            get
            {
                return ResultValue;
            }

            set
            {
                // The value is dropped and ResultChanged stays false; the warning is logged once
                // per target name.
                if (!ResultWritable)
                {
                    string target = NativeBodies.Name(Method);
                    Kit.Self?.Log.Once("hook-result:" + target, "Result of " + target + " cannot be changed from a shared hook; use a Harmony postfix.", BepInEx.Logging.LogLevel.Warning);
                    return;
                }

                ResultValue = value;
                // ResultChanged is set even when the new value equals the old one.
                ResultChanged = true;
            }
        }

        /// <summary>True when <see cref="Result"/> carries anything.</summary>
        public bool HasResult
        {
            get { return ResultAvailable; }
        }

        /// <summary>
        /// <see cref="Result"/> as <typeparamref name="T"/>, or <paramref name="fallback"/> when the
        /// result is <c>null</c>, there is no result, or it does not fit.
        /// </summary>
        public T ResultAs<T>(T fallback = default(T))
        {
            // Checks availability first, so a leftover ResultValue is ignored when no result
            // exists.
            return ResultAvailable ? Convert<T>(ResultValue, fallback) : fallback;
        }

        /// <summary>
        /// Skip the original on this call. A no-op after the original has run.
        /// </summary>
        public void SkipOriginal()
        {
            // A request made after the original has run is ignored, not queued for a later call.
            if (IsBefore) Skip = true;
        }

        /// <summary>
        /// Carries a value from this hook into a later one on the same call.
        /// </summary>
        public void Remember(string key, object value)
        {
            (Bag ?? (Bag = new Dictionary<string, object>()))[key] = value;
        }

        /// <summary>
        /// A value <see cref="Remember"/>-ed on this call, or <paramref name="fallback"/> when an
        /// earlier hook did not record that key. Converting between boxed primitives is allowed, so a
        /// 0/1 int can be read back as <c>bool</c>.
        /// </summary>
        public T Recall<T>(string key, T fallback = default(T))
        {
            return Bag == null || !Bag.TryGetValue(key, out object v) ? fallback : Convert<T>(v, fallback);
        }

        private int IndexOf(string name)
        {
            // A null name or a method with no parameter info matches nothing.
            if (Params == null || name == null) return -1;

            // Exact first, then the same name in other casing.
            for (int i = 0; i < Params.Length; i++)
            {
                // An exact match wins, so with parameters "count" and "Count", asking for "Count"
                // gives the second one.
                if (string.Equals(Params[i].Name, name, StringComparison.Ordinal)) return i;
            }
            for (int i = 0; i < Params.Length; i++)
            {
                if (string.Equals(Params[i].Name, name, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        internal static T Convert<T>(object v, T fallback)
        {
            // A null argument always gives the fallback, even when T is a nullable or reference
            // type.
            if (v == null) return fallback;
            if (v is T t) return t;
            try
            {
                // An IL2CPP wrapper is cast to the requested IL2CPP type.
                if (v is Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase wrapper
                    && typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase).IsAssignableFrom(typeof(T)))
                {
                    // A failed IL2CPP cast gives the fallback, not null.
                    return Il2CppCast.To(wrapper, typeof(T)) is T hit ? hit : fallback;
                }
                // A nullable target converts through its underlying type, so a boxed long 5 read
                // as int? gives 5.
                Type targetType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (targetType.IsEnum)
                {
                    // Enum.ToObject takes integral values; a string or other type throws and ends
                    // in the fallback.
                    return (T)Enum.ToObject(targetType, v);
                }

                if (v is IConvertible)
                {
                    // Overflow, such as a long of 5000000000 read as int, throws and is caught,
                    // giving the fallback.
                    return (T)System.Convert.ChangeType(v, targetType);
                }
            }
            catch { }
            return fallback;
        }
    }

    /// <summary>Handle for an installed hook.</summary>
    public sealed class HookHandle : System.IDisposable
    {
        internal SharedHooks.Slot Slot;
        internal SharedHooks.Sub Sub;
        internal System.Reflection.MethodBase ConflictsWith;
        internal string ConflictOwner;

        internal HookHandle() { }

        /// <summary>Whether the hook's callback is active; false once <see cref="Dispose"/> has run.</summary>
        public bool Enabled
        {
            // A disposed or never-installed handle reads as disabled.
            get { return Sub != null && Sub.Enabled; }
            // Enabling after Dispose does nothing, because the sub has already been cleared.
            set { if (Sub != null) Sub.Enabled = value; }
        }

        /// <summary>The method that was patched.</summary>
        public System.Reflection.MethodBase Target { get; internal set; }

        /// <summary>
        /// False when nothing was attached and the call was left exactly as the game wrote it. Check
        /// <see cref="Outcome"/> and <see cref="Detail"/> for the reason; a handle that is not installed
        /// is still safe to keep and <see cref="Dispose"/>.
        /// </summary>
        public bool IsInstalled { get; internal set; }

        public PatchOutcome Outcome { get; internal set; }

        public string Detail { get; internal set; }

        /// <summary>
        /// Removes what this handle registered - only its sub, when it shares a native body.
        ///
        /// A handle that was never installed has nothing to give back.
        /// </summary>
        public void Dispose()
        {
            // The fields are cleared before removal, so a second Dispose finds nothing and does
            // nothing.
            SharedHooks.Slot slot = Slot;
            SharedHooks.Sub sub = Sub;
            Slot = null;
            Sub = null;
            IsInstalled = false;
            if (slot != null && sub != null)
            {
                // Only this handle's sub is removed; other hooks sharing the slot stay attached.
                SharedHooks.Remove(slot, sub);
                sub.Site.Retire();
            }
        }
    }
}
