using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using SodApi.Net;
using SodApi.Net.Abstractions;

namespace SodApi;

public static partial class Sod
{
    /// <summary>
    /// Murder planning: a mod arms a plan for the next murder and
    /// follows the murder's life cycle through events.
    /// </summary>
    public static class Murders
    {
        /// <summary>
        /// Arm the next murder with a plan built by
        /// <paramref name="configure"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MurderPlanResult Plan(Action<MurderPlanBuilder> configure) =>
            MurderDirector.Plan(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), configure);

        /// <summary>
        /// Withdraw the plan held by this mod. False when there is nothing
        /// of ours to cancel.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CancelPlan() => MurderDirector.CancelPlan(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()));

        /// <summary>
        /// Hold this mod's armed plan for <paramref name="pause"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Delay(GameSpan pause) => MurderDirector.Delay(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), pause);

        /// <summary>The current cycle's plan.</summary>
        public static MurderPlanInfo Current => MurderDirector.Current();

        /// <summary>
        /// The <see cref="ModMurderMO"/> for a murder, or null when none.
        /// </summary>
        public static ModMurderMO? StyleOf(int murderId) => MurderDirector.StyleOf(murderId);

        /// <summary>
        /// Each event property below returns the shared instance held by MurderEvents. The empty
        /// setter discards any assignment, so every subscriber reaches the same event whichever mod
        /// assigned to it.
        /// </summary>
        public static SodEvent<MurderPickedArgs> VictimPicked { get => MurderEvents.VictimPicked; set { } }

        public static SodEvent<MurderPickedArgs> MurdererPicked { get => MurderEvents.MurdererPicked; set { } }

        public static SodEvent<MurderedArgs> Murdered { get => MurderEvents.Murdered; set { } }

        public static SodEvent<BodyDiscoveredArgs> BodyDiscovered { get => MurderEvents.BodyDiscovered; set { } }

        public static SodEvent<MurderStateChangedArgs> MurderStateChanged { get => MurderEvents.MurderStateChanged; set { } }
    }
}
