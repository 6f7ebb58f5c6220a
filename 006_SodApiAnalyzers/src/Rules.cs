using Microsoft.CodeAnalysis;

namespace SodApi.Analyzers {
    /// <summary>Descriptors of the SOD API analyzer rules.</summary>
    public static class Rules {
        /// <summary>Base address of this analyzer's rule documentation.</summary>
        public const string HelpBase = "https://sodapi.example/docs/en/guides/analyzers.md#";

        /// <summary>The plugin calls SOD API but does not depend on <c>SodApiInfo.Guid</c>, so BepInEx may load it before SOD API.</summary>
        public const string MissingDependencyId = "SOD0001";

        /// <summary>C# cast or type test on an IL2CPP object; the real object kind is only known at run time.</summary>
        public const string InteropCastId = "SOD0002";

        /// <summary>Game or Unity object used on a worker thread; Unity may only be touched on the main thread.</summary>
        public const string OffMainThreadId = "SOD0003";

        /// <summary>Game object stored in save data or sent over the network, but those payloads only work for plain values.</summary>
        public const string GameObjectPayloadId = "SOD0004";

        /// <summary>Subscription or tick created inside a repeating callback, so a new one is added every time it runs.</summary>
        public const string SubscribeInTickId = "SOD0005";

        /// <summary>Patch target that is unsafe on IL2CPP: reference-type ref/out parameter or async method.</summary>
        public const string UnsafePatchTargetId = "SOD0006";

        /// <summary>Random generator seeded from the clock, which repeats and differs on every co-op machine.</summary>
        public const string ClockSeedId = "SOD0007";

        /// <summary>
        /// All descriptors share the Warning severity, are on by default and link to HelpBase
        /// followed by the lower-cased id. For example, "SOD0005" gets the anchor "sod0005".
        /// </summary>
        private static DiagnosticDescriptor Make(string id, string title, string message, string category,
            string description) {
            // The placeholders in each message must match, in count and order, the arguments
            // passed when the rule is reported. SubscribeInTick, for example, takes three: what is
            // added, the tick name and the kind of thing added.
            return new DiagnosticDescriptor(id, title, message, category, DiagnosticSeverity.Warning,
                isEnabledByDefault: true, description: description, helpLinkUri: HelpBase + id.ToLowerInvariant());
        }

        /// <summary>Descriptor for <see cref="MissingDependencyId"/>.</summary>
        public static readonly DiagnosticDescriptor MissingDependency = Make(
            MissingDependencyId,
            "SOD API plugin without [BepInDependency(SodApiInfo.Guid)]",
            "Plugin '{0}' uses SOD API but has no [BepInDependency(SodApiInfo.Guid)]; BepInEx may load it before SOD API",
            "SodApi.Usage",
            "Without the dependency BepInEx can load the plugin before SOD API, and every SOD API call in OnLoad then fails.");

        /// <summary>Descriptor for <see cref="InteropCastId"/>.</summary>
        public static readonly DiagnosticDescriptor InteropCast = Make(
            InteropCastId,
            "C# cast or type test on an IL2CPP object",
            "{0} from '{1}' to '{2}' checks the C# wrapper, not the real IL2CPP object, and fails for objects handed out under a base type; use {3}",
            "SodApi.IL2CPP",
            "An interop wrapper's C# type is the type the value was declared with. 'as' returns null, 'is' is false "
            + "and a cast throws even when the native object really is of the target type.");

        /// <summary>Descriptor for <see cref="OffMainThreadId"/>.</summary>
        public static readonly DiagnosticDescriptor OffMainThread = Make(
            OffMainThreadId,
            "Unity or game object used on a worker thread",
            "'{0}' is {1} used inside {2}, which runs on a worker thread; {3}",
            "SodApi.Threading",
            "Unity and game objects may only be touched on the main thread. Copy plain values on the main thread, "
            + "compute on the worker, apply the result with Sod.MainThread.Post.");

        /// <summary>Descriptor for <see cref="GameObjectPayloadId"/>.</summary>
        public static readonly DiagnosticDescriptor GameObjectPayload = Make(
            GameObjectPayloadId,
            "Game object stored in save data or sent over the network",
            "{0} holds '{1}'{2}, a game object; SOD API refuses to save or send game objects: store {3} instead",
            "SodApi.Coop",
            "Game objects live only on this machine while the world is loaded. Save slots and network payloads throw "
            + "NotSupportedException for them at run time.");

        /// <summary>Descriptor for <see cref="SubscribeInTickId"/>.</summary>
        public static readonly DiagnosticDescriptor SubscribeInTick = Make(
            SubscribeInTickId,
            "Subscription or tick created inside a repeating callback",
            "{0} inside the '{1}' callback adds a new {2} every time it runs; register it once (in OnLoad or behind a "
            + "stored handle)",
            "SodApi.Usage",
            "Code in Mod.Ticks.Update/LateUpdate/Every and Sod.Time.Every runs again and again. A subscription or "
            + "tick created there piles up: handlers run many times and memory grows.");

        /// <summary>Descriptor for <see cref="UnsafePatchTargetId"/>.</summary>
        public static readonly DiagnosticDescriptor UnsafePatchTarget = Make(
            UnsafePatchTargetId,
            "Patch target that is unsafe on IL2CPP",
            "Patching '{0}' is unsafe on IL2CPP: {1}; patch a caller of it instead",
            "SodApi.IL2CPP",
            "A Harmony detour on a method with a ref/out parameter of a reference type makes the IL2CPP trampoline "
            + "return default values, and an async method is only a stub whose real body lives in its state machine.");

        /// <summary>Descriptor for <see cref="ClockSeedId"/>.</summary>
        public static readonly DiagnosticDescriptor ClockSeed = Make(
            ClockSeedId,
            "Random generator seeded from the clock",
            "{0} is seeded from the clock ('{1}'): generators made close together repeat each other and every co-op "
            + "machine rolls differently; use Sod.Random (Create(), Create(seed), Shared(key) or Mod.Random)",
            "SodApi.Coop",
            "A clock seed has few distinct values, repeats for generators created in the same tick and is different "
            + "on every machine. Sod.Random gives entropy, fixed, co-op-shared or saved streams.");
    }
}
