/*
 * Exposes the mod-facing API as static classes nested under Sod, grouped by area: map, modes,
 * networking, news, outfits, phone, property, random numbers, rules, saves and screen effects.
 * Almost every member is a one-line pass-through to an engine or service class, so the work and
 * state live there, not here. Members that belong to one mod find that mod by passing the calling
 * assembly to ModRegistry.ForAssembly. Event properties hand out one shared SodEvent instance
 * each. Reflect is the one class that does its own work: it looks up members by name and caches
 * those lookups in two thread-safe dictionaries.
 */
using System;
using System.Linq;

namespace SodApi
{
    public static partial class Sod
    {
        public static partial class Map
        {
            /// <summary>
            /// The setter has an empty body, so assigning does nothing and every read returns the
            /// same MapEngine.AnyClicked instance. The other event properties in this file follow
            /// the same pattern.
            /// </summary>
            public static SodEvent<MapMarkerArgs> MarkerClicked
            {
                get => MapEngine.AnyClicked;
                set { }
            }

            /// <summary>
            /// Each of these returns the bool that MapEngine gives back for the request, so callers
            /// can tell whether the map acted on it.
            /// </summary>
            public static bool Open() => MapEngine.Open();
            public static bool Close() => MapEngine.Close();
            public static bool Focus(AddressRef address) => MapEngine.Focus(address);
            public static bool Focus(UnityEngine.Vector3 position) => MapEngine.Focus(position);
            public static bool PlotRoute(AddressRef address) => MapEngine.PlotRoute(address);
            public static bool PlotRoute(StreetRef street) => MapEngine.PlotRoute(street);
            public static bool PlotRoute(UnityEngine.Vector3 position) => MapEngine.PlotRoute(position);
            public static void ClearRoute() => MapEngine.ClearRoute();
            /// <summary>
            /// A route counts as present exactly when MapEngine.Route() returns a non-null value.
            /// </summary>
            public static bool HasRoute => MapEngine.Route() is not null;
            public static AddressRef RouteDestination => MapEngine.RouteDestination();
            public static string RouteText => MapEngine.RouteText();

            public static SodEvent<MapRouteArgs> RouteChanged
            {
                get => MapEngine.RouteEvent;
                set { }
            }

            /// <summary>
            /// When no level is given, the address is revealed at MapKnowledge.Layout.
            /// </summary>
            public static bool Reveal(AddressRef address, MapKnowledge level = MapKnowledge.Layout) => MapEngine.Reveal(address, level);
            public static MapKnowledge KnowledgeOf(AddressRef address) => MapEngine.Knowledge(address);
            public static MapKnowledge KnowledgeOf(RoomRef room) => MapEngine.Knowledge(room);
            /// <summary>
            /// Any knowledge level other than MapKnowledge.Unknown counts as discovered, whether
            /// that is Layout or some other level.
            /// </summary>
            public static bool IsDiscovered(AddressRef address) => MapEngine.Knowledge(address) != MapKnowledge.Unknown;
            public static System.Collections.Generic.IReadOnlyList<AddressRef> Discovered => MapEngine.Discovered();
        }

        public static class Modes
        {
            /// <summary>
            /// Lists the known modes, looks one up by key, and reports the mode that
            /// ModesEngine.Running holds right now.
            /// </summary>
            public static System.Collections.Generic.IReadOnlyList<ModMode> All => ModesEngine.AllModes();
            public static ModMode Find(string key) => ModesEngine.Find(key);
            public static ModMode Current => ModesEngine.Running;
        }

        public static class Net
        {
            /// <summary>
            /// Networking counts as available whenever a provider is set on NetService. This check
            /// says nothing about whether a session is connected or synced.
            /// </summary>
            public static bool IsAvailable => NetService.Provider is not null;
            public static string TransportName => NetService.TransportName;
            public static bool IsLoopback => NetService.IsLoopback;
            public static bool IsSynced => NetService.IsSynced;
            public static System.Collections.Generic.IReadOnlyList<NetPeerInfo> Peers => Handshake.PeerInfos();
            public static NetPeerInfo Local => Handshake.LocalInfo();
            /// <summary>
            /// Looks up a peer by the player's Id. HasMod then asks that peer record about the mod.
            /// </summary>
            public static NetPeerInfo Peer(PlayerRef player) => Handshake.PeerInfo(player.Id);
            public static bool HasMod(PlayerRef player, string modId) => Peer(player).HasMod(modId);
            public static System.Collections.Generic.IReadOnlyList<string> Mismatches => Handshake.Mismatches;
            /// <summary>
            /// Joins the mismatch lines with newlines. When there are no mismatches the result is
            /// an empty string.
            /// </summary>
            public static string MismatchText => string.Join("\n", Handshake.Mismatches);
            public static System.Collections.Generic.IReadOnlyList<ModNetStats> Stats => NetStats.All;
            public static string LocalPlayerKey => Handshake.PlayerKey;

            /// <summary>
            /// Both Net events are created here with a name and two null arguments. The Save events
            /// below pass SaveService.RequestHooks as the second argument instead.
            /// </summary>
            internal static readonly SodEvent<NetManifestArgs> ManifestReceivedEvent =
                new SodEvent<NetManifestArgs>("Net.ManifestReceived", null, null);

            internal static readonly SodEvent<PlayerSessionArgs> SyncedEvent =
                new SodEvent<PlayerSessionArgs>("Net.Synced", null, null);

            public static SodEvent<NetManifestArgs> ManifestReceived
            {
                get => ManifestReceivedEvent;
                set { }
            }

            public static SodEvent<PlayerSessionArgs> Synced
            {
                get => SyncedEvent;
                set { }
            }

            /// <summary>
            /// NoInlining keeps this method as its own stack frame. Without it, the JIT could
            /// inline it into the caller, and GetCallingAssembly would then report the caller's
            /// caller instead of the mod that called WhenSynced.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static void WhenSynced(System.Action action)
            {
                // A null action is ignored. Otherwise the action is queued with NetService under
                // the ModContext that belongs to the calling assembly.
                if (action != null) NetService.WhenSynced(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), action);
            }
        }

        public static class News
        {
            public static System.Collections.Generic.IReadOnlyList<NewsStory> Today => NewsEngine.Today();
            /// <summary>
            /// Passing null to NewsEngine.Stories is how the archive is requested, as opposed to
            /// Today.
            /// </summary>
            public static System.Collections.Generic.IReadOnlyList<NewsStory> Archive => NewsEngine.Stories(null);

            public static SodEvent<NewsArgs> Published
            {
                get => NewsEngine.PublishedEvent;
                set { }
            }
            /// <summary>
            /// Reports NewsEngine.PatchOk, so callers can skip news features when that flag is
            /// false.
            /// </summary>
            public static bool IsAvailable => NewsEngine.PatchOk;
        }

        public static class Outfits
        {
            public static System.Collections.Generic.IReadOnlyList<ClothesInfo> All => OutfitEngine.All();

            /// <summary>
            /// Builds a new ClothesInfo wrapper from the preset on every call, or returns null when
            /// OutfitEngine has no preset with that name.
            /// </summary>
            public static ClothesInfo Find(string name)
            {
                var c = OutfitEngine.Preset(name);
                return c is null ? null : new ClothesInfo(c);
            }

            public static System.Collections.Generic.IReadOnlyList<string> Uniforms => OutfitEngine.Uniforms();
            public static System.Collections.Generic.IReadOnlyList<ClothesInfo> UniformOf(string occupation) => OutfitEngine.UniformOf(occupation);
            /// <summary>
            /// True only when the call comes from the main thread and the outfit data has loaded. A
            /// call from a worker thread gets false even after loading has finished.
            /// </summary>
            public static bool IsAvailable => MainThreadQueue.IsMain && OutfitEngine.Loaded;
        }

        /// <summary>
        /// Reflection helpers that look members up by name, with cached member and parameter lookups.
        /// </summary>
        public static class Reflect
        {
            /// <summary>
            /// The full set of binding flags: instance and static, public and non-public. It
            /// matches every member kind these lookups search.
            /// </summary>
            private const System.Reflection.BindingFlags All =
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

            /// Finds a method by name. withParams picks the overload whose parameter names match, e.g.
            /// Method(t, "TrySetValue", "isOn", "showAnimation").
            public static System.Reflection.MethodInfo Method(System.Type type, string name, params string[] withParams)
            {
                // A null type or null name gives null rather than an exception.
                if (type == null || name == null) return null;
                // Starts with methods declared on the type itself. The base-type walk below runs
                // only when none of them has the requested name, so an overload on the type hides
                // any same-named overloads further up.
                var cands = HarmonyLib.AccessTools.GetDeclaredMethods(type).Where(m => m.Name == name).ToList();
                // Inherited members live on a base Il2Cpp wrapper; keep walking until one is found.
                for (var t = type.BaseType; t != null && cands.Count == 0; t = t.BaseType)
                    cands = HarmonyLib.AccessTools.GetDeclaredMethods(t).Where(m => m.Name == name).ToList();
                // Returning null here lets callers chain a fallback with ??, as the name-based
                // Invoke methods do.
                if (cands.Count == 0) return null;

                // Every requested name must appear among the method's parameters, compared without
                // case. Among the overloads that match, the one with the fewest parameters wins.
                // For example, asking for "isOn" when overloads (isOn) and (isOn, showAnimation)
                // exist picks the first.
                if (withParams != null && withParams.Length > 0)
                {
                    var exact = cands.Where(m =>
                    {
                        var ps = m.GetParameters();
                        // If no overload has all the names, the result is null. In that case it
                        // does not fall back to the overload with the most parameters.
                        return withParams.All(w => ps.Any(p => string.Equals(p.Name, w, System.StringComparison.OrdinalIgnoreCase)));
                    }).OrderBy(m => m.GetParameters().Length).FirstOrDefault();
                    return exact != null ? exact : null;
                }
                // With no parameter names given, the overload with the most parameters is chosen.
                // Among overloads of equal length, the first in declaration order wins, because
                // OrderByDescending keeps ties in their original order.
                return cands.OrderByDescending(m => m.GetParameters().Length).First();
            }

            /// Plain type-array overload. Searches the whole hierarchy.
            public static System.Reflection.MethodInfo Method(System.Type type, string name, System.Type[] parameterTypes) =>
                type == null ? null : HarmonyLib.AccessTools.Method(type, name, parameterTypes);

            /// <summary>
            /// Unlike Method, this searches only methods declared on the type itself, with no
            /// base-type walk. It returns the first one, in declaration order, whose name matches
            /// and whose parameters satisfy the predicate.
            /// </summary>
            public static System.Reflection.MethodInfo MethodWhere(System.Type type, string name,
                System.Func<System.Reflection.ParameterInfo[], bool> match) =>
                type == null ? null : HarmonyLib.AccessTools.GetDeclaredMethods(type)
                    .FirstOrDefault(m => m.Name == name && match(m.GetParameters()));

            /// <summary>
            /// The constructor's parameter types must equal the given types exactly and in order. A
            /// subtype does not match a base-type parameter.
            /// </summary>
            public static System.Reflection.ConstructorInfo Constructor(System.Type type, params System.Type[] parameterTypes)
            {
                if (type == null) return null;
                // Passing null or no types selects the parameterless constructor. Public and
                // non-public instance constructors are both searched.
                return type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    .FirstOrDefault(c => c.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameterTypes ?? System.Type.EmptyTypes));
            }

            /// Invokes by name. named is an object (anonymous) or an IDictionary<string,object>.
            /// Parameters not matched take their default - a typo yields default, not an exception.
            public static object Invoke(object instance, System.Reflection.MethodInfo method, object named = null)
            {
                // Parameters are resolved by name, not by position, so the order of properties in
                // the anonymous object or dictionary does not matter.
                if (method == null) throw new System.ArgumentNullException(nameof(method));
                var ps = ParamsOf(method);
                var map = ToDictionary(named);
                var args = new object[ps.Length];
                for (var i = 0; i < ps.Length; i++)
                {
                    var p = ps[i];
                    // A supplied value goes through Coerce. For example, { count = "3" } sent to
                    // an int parameter is converted to 3 with the invariant culture.
                    if (map.TryGetValue(p.Name, out var v)) args[i] = Coerce(v, p.ParameterType);
                    else if (p.HasDefaultValue) args[i] = p.DefaultValue;
                    else args[i] = p.ParameterType.IsValueType ? System.Activator.CreateInstance(p.ParameterType) : null;
                }
                // Parameters marked out or ref are filled from the same named map; Coerce unwraps
                // their by-reference type to the element type first.
                return method.Invoke(instance, args);
            }

            /// Invokes with positional arguments in the method's order. When there are fewer than
            /// parameters, a parameter the next argument does not fit takes its default.
            public static object Invoke(object instance, System.Reflection.MethodInfo method, object arg, params object[] more)
            {
                // A call with only one value after the method binds to the named overload above,
                // because C# prefers an overload in its normal form over one that needs params
                // expansion. This overload therefore runs only when at least two values follow the
                // method.
                var given = new[] { arg }.Concat(more).ToArray();
                var ps = ParamsOf(method);
                // When there are at least as many values as parameters, they are passed through
                // unchanged and unconverted.
                if (given.Length >= ps.Length) return method.Invoke(instance, given);
                var args = new object[ps.Length];
                for (int i = 0, k = 0; i < ps.Length; i++)
                {
                    var t = ps[i].ParameterType;
                    // A value fills a parameter only if it fits that parameter's type; otherwise
                    // the parameter takes its default and the same value is tried against the next
                    // parameter. For example, with (int a, string b = "x", bool c) and the values
                    // 5, true: 5 fills a, true skips b, which becomes "x", and then fills c. A
                    // null value fits only a parameter that is not a value type.
                    if (k < given.Length && (given[k] == null ? !t.IsValueType : t.IsInstanceOfType(given[k]))) args[i] = given[k++];
                    else args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : t.IsValueType ? System.Activator.CreateInstance(t) : null;
                }
                return method.Invoke(instance, args);
            }

            /// Invokes the first overload whose parameters include these names.
            public static object Invoke(object instance, string name, object named = null)
            {
                // The lookup needs the runtime type of the instance, so a null instance is
                // rejected up front. InvokeStatic takes an explicit type for calls that have no
                // instance.
                if (instance == null) throw new System.ArgumentNullException(nameof(instance));
                var keys = ToDictionary(named).Keys.ToArray();
                // The keys of the named object pick the overload. If no overload has all those
                // names, the name-only lookup takes the overload with the most parameters, and
                // unmatched parameters get defaults.
                var m = Method(instance.GetType(), name, keys) ?? Method(instance.GetType(), name);
                if (m == null) throw new System.MissingMethodException(instance.GetType().Name, name);
                return Invoke(instance, m, named);
            }

            public static object InvokeStatic(System.Type type, string name, object named = null)
            {
                // A null type gives a null method from both lookups, so the call ends in
                // MissingMethodException, which carries a null type name.
                var keys = ToDictionary(named).Keys.ToArray();
                var m = Method(type, name, keys) ?? Method(type, name);
                if (m == null) throw new System.MissingMethodException(type?.Name, name);
                return Invoke(null, m, named);
            }

            /// Property or field, whichever the type declares.
            public static T Get<T>(object instance, string name, T fallback = default) =>
                instance == null ? fallback : GetOn(instance.GetType(), instance, name, fallback);

            /// <summary>
            /// Passing a null instance to GetOn makes PropertyInfo.GetValue and FieldInfo.GetValue
            /// read the static member.
            /// </summary>
            public static T GetStatic<T>(System.Type type, string name, T fallback = default) =>
                GetOn(type, null, name, fallback);

            /// <summary>
            /// Returns false for a null instance, a member that cannot be found, a property with no
            /// setter, a readonly field, or any exception raised while setting.
            /// </summary>
            public static bool Set(object instance, string name, object value) =>
                instance == null ? false : SetOn(instance.GetType(), instance, name, value);

            public static bool SetStatic(System.Type type, string name, object value) =>
                SetOn(type, null, name, value);

            /// <summary>
            /// Counts properties and fields anywhere in the hierarchy, but not methods. The answer
            /// is cached through Member, including a negative one.
            /// </summary>
            public static bool Has(System.Type type, string name) => Member(type, name) != null;

            /// <summary>
            /// Pulls one named argument out of a Harmony prefix's raw object[], coerced to T.
            /// Harmony passes the original's parameters positionally; this looks the parameter up by NAME,
            /// which is what makes a mod's patch survive the game adding or reordering a parameter.
            /// <code>
            /// [HarmonyPrefix]
            /// static void Prefix(object[] __args, MethodBase __originalMethod)
            /// {
            ///     var self   = Sod.Reflect.Arg&lt;Player&gt;(__args, __originalMethod, "__instance");
            ///     var amount = Sod.Reflect.Arg&lt;float&gt; (__args, __originalMethod, "amount");
            /// }
            /// </code>
            /// </summary>
            public static T Arg<T>(object[] args, System.Reflection.MethodBase original, string name, T fallback = default)
            {
                // Harmony's __args array holds the original method's parameters in order, so the
                // position of the named parameter in ParamsOf(original) is the index read from
                // args.
                if (args == null || original == null) return fallback;
                var ps = ParamsOf(original);
                // The loop stops at whichever is shorter, the parameter list or the array, so a
                // short args array never causes an out-of-range read.
                for (var i = 0; i < ps.Length && i < args.Length; i++)
                {
                    // Names are compared without case, and the first matching parameter wins.
                    if (!string.Equals(ps[i].Name, name, System.StringComparison.OrdinalIgnoreCase)) continue;
                 return HookArgs.Convert(args[i], fallback);
                }
                return fallback;
            }
            /// <summary>
            /// Resolves the member through the cached Member lookup. That lookup runs before the
            /// try, so only reading the value and converting it are covered by the catch.
            /// </summary>
            private static T GetOn<T>(System.Type type, object instance, string name, T fallback)
            {
                var m = Member(type, name);
                try
                {
                    // Member returns only properties or fields, so the discard arm yields null
                    // only when nothing was found.
                    object v = m switch
                    {
                        System.Reflection.PropertyInfo p => p.GetValue(instance),
                        System.Reflection.FieldInfo f => f.GetValue(instance),
                        _ => null,
                    };
                    // A missing member returns the fallback without converting anything. A found
                    // member's value, even a null one, goes to HookArgs.Convert together with the
                    // fallback.
                    return m == null ? fallback : HookArgs.Convert(v, fallback);
                }
                catch { return fallback; }
            }

            /// <summary>
            /// Properties are checked before fields. That order matches Member, which returns a
            /// property when a type level declares both a property and a field with the same name.
            /// </summary>
            private static bool SetOn(System.Type type, object instance, string name, object value)
            {
                var m = Member(type, name);
                try
                {
                    switch (m)
                    {
                        // A property without a setter falls through to return false. The value is
                        // coerced to the property's type before it is assigned.
                        case System.Reflection.PropertyInfo p when p.CanWrite:
                            p.SetValue(instance, Coerce(value, p.PropertyType)); return true;
                        // Readonly fields are refused here. Any exception from conversion or
                        // assignment is turned into false by the catch below.
                        case System.Reflection.FieldInfo f when !f.IsInitOnly:
                            f.SetValue(instance, Coerce(value, f.FieldType)); return true;
                    }
                    return false;
                }
                catch { return false; }
            }
            /// <summary>
            /// Cache keyed by (type, name). It stores the property or field that Member resolved,
            /// and also stores null, so a failed lookup is not repeated.
            /// </summary>
            private static readonly System.Collections.Concurrent.ConcurrentDictionary<(System.Type, string), System.Reflection.MemberInfo> _members
                = new System.Collections.Concurrent.ConcurrentDictionary<(System.Type, string), System.Reflection.MemberInfo>();

            /// <summary>
            /// Caches each method's parameter array, so repeated Invoke and Arg calls on a hot
            /// Harmony path skip GetParameters.
            /// </summary>
            private static readonly System.Collections.Concurrent.ConcurrentDictionary<System.Reflection.MethodBase, System.Reflection.ParameterInfo[]> _params
                = new System.Collections.Concurrent.ConcurrentDictionary<System.Reflection.MethodBase, System.Reflection.ParameterInfo[]>();

            /// <summary>
            /// Being internal lets other code in the assembly share this same cache.
            /// </summary>
            internal static System.Reflection.ParameterInfo[] ParamsOf(System.Reflection.MethodBase m) =>
                _params.GetOrAdd(m, x => x.GetParameters());

            /// <summary>
            /// A null type or null name gives null and adds nothing to the cache.
            /// </summary>
            private static System.Reflection.MemberInfo Member(System.Type type, string name)
            {
                if (type == null || name == null) return null;
                // The factory lambda is static, so it captures nothing and reads the type and name
                // only from the key tuple.
                return _members.GetOrAdd((type, name), static key =>
                {
                    // Walks from the type up through each base type. At each level it looks only
                    // at members declared there, so the nearest declaration wins.
                    for (var t = key.Item1; t != null; t = t.BaseType)
                    {
                        // At each level a property is looked for before a field. The name must
                        // match exactly, because no IgnoreCase flag is set.
                        var f = (System.Reflection.MemberInfo)t.GetProperty(key.Item2, System.Reflection.BindingFlags.Instance
                            | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                        if (f != null) return f;
                        var g = t.GetField(key.Item2, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static
                            | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                        if (g != null) return g;
                    }
                    return null;
                });
            }

            /// <summary>
            /// The dictionary ignores case. If two keys differ only in case, the later one
            /// overwrites the earlier.
            /// </summary>
            private static System.Collections.Generic.Dictionary<string, object> ToDictionary(object named)
            {
                var d = new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);
                if (named == null) return d;
                // The generic dictionary is checked first. The non-generic IDictionary below uses
                // ToString() on each key.
                if (named is System.Collections.Generic.IDictionary<string, object> id)
                {
                    foreach (var kv in id) d[kv.Key] = kv.Value;
                    return d;
                }
                if (named is System.Collections.IDictionary ni)
                {
                    foreach (System.Collections.DictionaryEntry kv in ni) d[kv.Key.ToString()] = kv.Value;
                    return d;
                }
                // Any other object, typically an anonymous object, is read through its public
                // instance properties. Property names become keys and property values become
                // values. A plain value such as an int has no such properties, so it yields an
                // empty map.
                foreach (var p in named.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                    d[p.Name] = p.GetValue(named);
                return d;
            }

            /// <summary>
            /// Converts a value toward the target type as far as it can. If every conversion step
            /// fails, it returns the value unchanged instead of throwing.
            /// </summary>
            internal static object Coerce(object v, System.Type target)
            {
                // ref and out parameter types are by-reference types, so they are replaced by
                // their element type before any checks.
                if (target.IsByRef) target = target.GetElementType();
                // Null becomes the default value for a value type, for example 0 for int. For a
                // Nullable<T> target the result is null.
                if (v == null) return target.IsValueType ? System.Activator.CreateInstance(target) : null;
                if (target.IsInstanceOfType(v)) return v;
                // For Nullable<int>, conversion targets int, and the boxed int is then accepted by
                // the nullable parameter.
                var u = System.Nullable.GetUnderlyingType(target) ?? target;
                try
                {
                    // Strings are parsed as enum names without case, so "open" matches Open.
                    // Numbers go through Enum.ToObject.
                    if (u.IsEnum)
                    {
                        if (v is string s) return System.Enum.Parse(u, s, true);
                        return System.Enum.ToObject(u, v);
                    }
                    // Conversion uses the invariant culture, so "1.5" becomes 1.5f on any system
                    // locale. Converting 2.7 to int rounds it to 3.
                    if (v is System.IConvertible && typeof(System.IConvertible).IsAssignableFrom(u))
                        return System.Convert.ChangeType(v, u, System.Globalization.CultureInfo.InvariantCulture);
                    // When both the value and the target type are Il2Cpp object wrappers,
                    // Il2CppCast.To handles the cast.
                    if (v is Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase il2 && typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase).IsAssignableFrom(u))
                        return Il2CppCast.To(il2, u);
                }
                catch { }
                // Reached when no rule applied or when a conversion threw. The value is returned
                // as given.
                return v;
            }
        }

        /// <summary>
        /// Read-only views of phone state. IsAvailable reports PhoneEngine.PatchOk.
        /// </summary>
        public static class Phone
        {
            public static bool HasIncoming => PhoneEngine.HasIncoming;
            public static int NearestNumber => PhoneEngine.NearestNumber();
            public static bool IsAvailable => PhoneEngine.PatchOk;
        }

        public static class Property
        {
            /// <summary>
            /// Listings, owners and owned addresses all come from PropertyEngine. The per-address
            /// record from Dto supplies the L, N and O values used below.
            /// </summary>
            public static System.Collections.Generic.IReadOnlyList<ModListing> All => PropertyEngine.All();
            public static ModListing Find(string key) => PropertyEngine.Find(key);
            /// <summary>
            /// With no record for the address, the null-conditional passes null to
            /// PropertyEngine.Find.
            /// </summary>
            public static ModListing ListingOf(AddressRef address) => PropertyEngine.Find(PropertyEngine.Dto(address)?.L);
            public static PlayerRef OwnerOf(AddressRef address) => PropertyEngine.Owner(address, null);
            /// <summary>
            /// Returns an empty string rather than null when the address has no record or the
            /// record has no name.
            /// </summary>
            public static string OwnerName(AddressRef address) => PropertyEngine.Dto(address)?.N ?? "";
            /// <summary>
            /// A default PlayerRef is not valid, so the local player is used. The record's O is
            /// compared with the key from WorkEngine.KeyOf. When there is no record, the left side
            /// is null and the result is false unless KeyOf also gives null.
            /// </summary>
            public static bool Owns(AddressRef address, PlayerRef player = default) =>
                PropertyEngine.Dto(address)?.O == WorkEngine.KeyOf(player.IsValid ? player : PlayerRef.Local);
            /// <summary>
            /// Omitting the player, or passing one that is not valid, lists the addresses owned by
            /// the local player.
            /// </summary>
            public static System.Collections.Generic.IReadOnlyList<AddressRef> OwnedBy(PlayerRef player = default) =>
                PropertyEngine.OwnedBy(player.IsValid ? player : PlayerRef.Local, null);
        }

        /// <summary>
        /// A long seed goes straight to Rng. A string seed is first hashed by RngHash, so equal
        /// strings give equal sequences. The parameterless overload seeds from
        /// RngHash.EntropyState.
        /// </summary>
        public static class Random
        {
            public static Rng Create(long seed) => new Rng(seed);
            public static Rng Create(string seed) => RngHash.FromHash(RngHash.Of(seed));
            public static Rng Create() => new Rng(RngHash.EntropyState());

            /// <summary>
            /// NoInlining keeps GetCallingAssembly pointing at the mod that called Shared, so each
            /// mod gets a stream tied to its own ModContext for a given key and index.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static Rng Shared(string key, long index = 0) =>
                RandomCity.Shared(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), key, index);

            /// <summary>
            /// A null mod falls back to Kit.Self instead of throwing.
            /// </summary>
            public static Rng Shared(ModContext mod, string key, long index = 0) =>
                RandomCity.Shared(mod ?? Kit.Self, key, index);

            /// <summary>
            /// Only whether the city seed exists matters here, so TryCity's out value is discarded.
            /// </summary>
            public static bool HasCitySeed => RandomCity.TryCity(out _);
        }

        /// <summary>
        /// Each registration is tied to the calling mod through GetCallingAssembly, with NoInlining
        /// for the reason given at WhenSynced. Each returns the IDisposable from RulesEngine.
        /// </summary>
        public static class Rules
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static System.IDisposable Damage(System.Func<DamageInfo, float> handler) =>
                RulesEngine.AddDamage(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), handler);

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static System.IDisposable Trespass(System.Func<TrespassInfo, bool?> handler) =>
                RulesEngine.AddTrespass(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), handler);

            /// <summary>
            /// The trespass availability flags report RulesEngine state, so callers can check them
            /// before registering trespass handlers.
            /// </summary>
            public static bool TrespassAvailable => RulesEngine.TrespassOk;

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static System.IDisposable CitizenTrespass(System.Func<TrespassInfo, bool?> handler) =>
                RulesEngine.AddCitizenTrespass(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), handler);

            public static bool CitizenTrespassAvailable => RulesEngine.CitizenTrespassOk;
        }

        public static class Save
        {
            /// <summary>
            /// All six Save events are built the same way: a name plus SaveService.RequestHooks as
            /// the second constructor argument.
            /// </summary>
            internal static readonly SodEvent<SaveArgs> BeforeSaveEvent =
                new SodEvent<SaveArgs>("Save.BeforeSave", SaveService.RequestHooks, null);

            internal static readonly SodEvent<SavedArgs> AfterSaveEvent =
                new SodEvent<SavedArgs>("Save.AfterSave", SaveService.RequestHooks, null);

            internal static readonly SodEvent<LoadArgs> BeforeLoadEvent =
                new SodEvent<LoadArgs>("Save.BeforeLoad", SaveService.RequestHooks, null);

            internal static readonly SodEvent<LoadArgs> AfterLoadEvent =
                new SodEvent<LoadArgs>("Save.AfterLoad", SaveService.RequestHooks, null);

            internal static readonly SodEvent<NewGameArgs> NewGameEvent =
                new SodEvent<NewGameArgs>("Save.NewGame", SaveService.RequestHooks, null);

            internal static readonly SodEvent<SaveDeletedArgs> DeletedEvent =
                new SodEvent<SaveDeletedArgs>("Save.Deleted", SaveService.RequestHooks, null);

            /// <summary>
            /// These properties are read-only pass-throughs to SaveService. They keep no state of
            /// their own.
            /// </summary>
            public static string CurrentPath => SaveService.CurrentPath;
            public static string CurrentName => SaveService.CurrentName;
            public static bool IsCoopCopy => SaveService.IsCoopCopy;
            public static string HostSaveName => SaveService.HostSaveName;
            public static string Directory => SaveService.SaveDir;
            public static bool IsSaving => SaveService.IsSaving;

            public static SodEvent<SaveArgs> BeforeSave
            {
                get => BeforeSaveEvent;
                set { }
            }

            public static SodEvent<SavedArgs> AfterSave
            {
                get => AfterSaveEvent;
                set { }
            }

            public static SodEvent<LoadArgs> BeforeLoad
            {
                get => BeforeLoadEvent;
                set { }
            }

            public static SodEvent<LoadArgs> AfterLoad
            {
                get => AfterLoadEvent;
                set { }
            }

            public static SodEvent<NewGameArgs> NewGame
            {
                get => NewGameEvent;
                set { }
            }

            public static SodEvent<SaveDeletedArgs> Deleted
            {
                get => DeletedEvent;
                set { }
            }
        }

        public static partial class Screen
        {
            /// <summary>
            /// Turns the calling assembly into its ModContext. Each public method below computes
            /// GetCallingAssembly itself, with NoInlining for the reason given at WhenSynced.
            /// </summary>
            private static ModContext Caller(System.Reflection.Assembly asm) => ModRegistry.ForAssembly(asm);

            /// <summary>
            /// ScreenEngine.Add takes the owner, kind, strength, color and three timings. Blackout
            /// shows the timing order as fade-out, hold, fade-in. A fade-out passes -1 as the hold
            /// and 1 second as the last timing.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static ScreenEffect FadeOut(float seconds = 1f) =>
                ScreenEngine.Add(Caller(System.Reflection.Assembly.GetCallingAssembly()), ScreenEffect.Type.Fade, 0f, default, seconds, -1f, 1f);

            /// <summary>
            /// Instead of adding a new effect, this stops the calling mod's Fade effects over the
            /// given seconds.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static void FadeIn(float seconds = 1f) =>
                ScreenEngine.StopKind(Caller(System.Reflection.Assembly.GetCallingAssembly()), ScreenEffect.Type.Fade, seconds);

            /// <summary>
            /// A negative hold is clamped to zero. For example, Blackout(0.5f, -2f, 1f) fades out
            /// over 0.5 s, holds for 0 s and fades in over 1 s.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static ScreenEffect Blackout(float fadeOut = 1f, float hold = 1f, float fadeIn = 1f) =>
                ScreenEngine.Add(Caller(System.Reflection.Assembly.GetCallingAssembly()), ScreenEffect.Type.Fade, 0f, default, fadeOut, Math.Max(hold, 0f), fadeIn);

            /// <summary>
            /// A flash rises in 0.03 s, has no hold, and fades out over the given seconds at full
            /// strength in the given color.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static ScreenEffect Flash(UnityEngine.Color color, float seconds = 0.4f) =>
                ScreenEngine.Add(Caller(System.Reflection.Assembly.GetCallingAssembly()), ScreenEffect.Type.Tint, 1f, color, 0.03f, 0f, seconds);

            /// <summary>
            /// The hold comes from ScreenEngine.HoldOf(seconds), and the same fade time is used on
            /// both sides.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static ScreenEffect Tint(UnityEngine.Color color, float seconds = 0f, float fade = 0.3f) =>
                ScreenEngine.Add(Caller(System.Reflection.Assembly.GetCallingAssembly()), ScreenEffect.Type.Tint, 1f, color, fade, ScreenEngine.HoldOf(seconds), fade);

            /// <summary>
            /// A positive duration gives a zero hold and ends over that many seconds. A zero or
            /// negative duration passes a -1 hold and a 0.3 s last timing instead.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static ScreenEffect Shake(float strength = 1f, float seconds = 0.5f) =>
                seconds > 0f ? ScreenEngine.Add(Caller(System.Reflection.Assembly.GetCallingAssembly()), ScreenEffect.Type.Shake, strength, default, 0f, 0f, seconds)
                             : ScreenEngine.Add(Caller(System.Reflection.Assembly.GetCallingAssembly()), ScreenEffect.Type.Shake, strength, default, 0f, -1f, 0.3f);

            /// <summary>
            /// Degrees that are not finite become 70, and every value is clamped to 10–140. For
            /// example, 200 becomes 140, and NaN becomes 70.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static ScreenEffect Fov(float degrees, float seconds = 0f, float fade = 0.4f) =>
                ScreenEngine.Add(Caller(System.Reflection.Assembly.GetCallingAssembly()), ScreenEffect.Type.Fov,
                    System.Math.Clamp(float.IsFinite(degrees) ? degrees : 70f, 10f, 140f), default, fade, ScreenEngine.HoldOf(seconds), fade);

            /// <summary>
            /// Wobble and Headache share the same timing shape as Tint: the fade time before and
            /// after a hold from ScreenEngine.HoldOf.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static ScreenEffect Wobble(float strength = 0.5f, float seconds = 0f, float fade = 1f) =>
                ScreenEngine.Add(Caller(System.Reflection.Assembly.GetCallingAssembly()), ScreenEffect.Type.Wobble, strength, default, fade, ScreenEngine.HoldOf(seconds), fade);

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static ScreenEffect Headache(float strength = 0.5f, float seconds = 0f, float fade = 1f) =>
                ScreenEngine.Add(Caller(System.Reflection.Assembly.GetCallingAssembly()), ScreenEffect.Type.Headache, strength, default, fade, ScreenEngine.HoldOf(seconds), fade);
        }
    }
}
