/*
 * Builds and caches the hand-made action and goal presets that carry orders. Goal turns the
 * options into an integer key, reuses a cached goal if it is still alive, and otherwise builds one
 * with BuildGoal around an action from Action, which is cached in its own two-slot array chosen
 * only by the locked-door flag. IsOurs lets other code pick out these goals by comparing native
 * pointers against the goal cache. Both caches are static and shared by every order, and each
 * preset is filled out field by field with empty lists and zeroed chances.
 */
using UnityEngine;

namespace SodApi;

/// <summary>
/// Builds the scriptable templates that order goals are made of. Actions and goals
/// are ScriptableObjects that never register with the game's databases, so they are
/// built here once and shared by every order.
/// </summary>
internal static class OrderPresets
{
    /// <summary>Goal priority for an order.</summary>
    internal static float PriorityValue(CitizenOrderPriority p) => p switch
    {
        CitizenOrderPriority.Urgent => 11.5f,   // floor 11, above the default's 10.5
        CitizenOrderPriority.Low => 5f,
        _ => 10.5f,                             // Normal
    };

    // Goals are interned by (priority, trespass, keys), so an order that re-paths
    // often does not allocate a fresh goal per attempt. An entry that died with its
    // world gets rebuilt on demand.
    private static readonly Dictionary<int, AIGoalPreset> _goals = new();
    /// <summary>
    /// Slot 0 holds the ordinary action, slot 1 the one that ignores locked doors; Action indexes
    /// it the same way.
    /// </summary>
    private static readonly AIActionPreset[] _actions = new AIActionPreset[2];

    /// <summary>The goal that carries every order. It is a starting goal in nobody's
    /// roster.</summary>
    internal static AIGoalPreset Goal(CitizenOrderOptions o)
    {
        // The two flags take the low two bits and the priority's byte value the rest, so no two
        // combinations collide; a priority with byte value 2, trespass allowed and no keys gives
        // 2*4+2+0 = 10.
        int key = ((byte)o.Priority) * 4 + (o.AllowTrespass ? 2 : 0) + (o.IgnoreLockedDoors ? 1 : 0);
        if (_goals.TryGetValue(key, out var g) && g.IsAlive()) return g;
        // Goals that differ only in priority or trespass share one action, since the action is
        // picked by the locked-door flag alone.
        g = BuildGoal(o, Action(o.IgnoreLockedDoors));
        // Overwrites any dead entry, so the cache holds at most one goal per key.
        _goals[key] = g;
        return g;
    }

    /// <summary>Whether a preset is one this layer built -- listeners must not see them.</summary>
    internal static bool IsOurs(AIGoalPreset p)
    {
        if (p == null) return false;
        // Matching by native Pointer means any managed wrapper around the same native preset is
        // recognised.
        IntPtr ptr = p.Pointer;
        foreach (var kv in _goals)
            if (kv.Value != null && kv.Value.Pointer == ptr) return true;
        return false;
    }

    private static AIActionPreset Action(bool ignoreKeys)
    {
        int i = ignoreKeys ? 1 : 0;
        var a = _actions[i];
        if (a.IsAlive()) return a;

        a = ScriptableObject.CreateInstance<AIActionPreset>();
        // Keeps Unity's unused-asset sweep from unloading a preset that no scene object
        // references.
        a.hideFlags = HideFlags.DontUnloadUnusedAsset;
        a.name = ignoreKeys ? "SodApi.OrderHold.Keys" : "SodApi.OrderHold";
        a.presetName = a.name;
        // Every collection field gets an empty list rather than null, so game code that walks
        // these lists finds nothing to do.
        a.unavailableWhenItemsSelected = new Il2CppSystem.Collections.Generic.List<FirstPersonItem>();
        a.availableWhenItemsSelected = new Il2CppSystem.Collections.Generic.List<FirstPersonItem>();
        a.searchRoomType = new Il2CppSystem.Collections.Generic.List<RoomTypePreset>();
        a.forcedActive = new Il2CppSystem.Collections.Generic.List<InteractablePreset>();
        a.forcedActionsOnArrival = new Il2CppSystem.Collections.Generic.List<AIActionPreset.AutomaticAction>();
        a.forcedActionsOnComplete = new Il2CppSystem.Collections.Generic.List<AIActionPreset.AutomaticAction>();
        a.switchStatesOnEnd = new Il2CppSystem.Collections.Generic.List<InteractablePreset.SwitchState>();
        a.checkActionAgainstState = new Il2CppSystem.Collections.Generic.List<AIActionPreset.CheckActionAgainstState>();
        a.lightingBehaviour = new Il2CppSystem.Collections.Generic.List<RoomConfiguration.AILightingBehaviour>();
        a.onTriggerBark = new Il2CppSystem.Collections.Generic.List<SpeechController.Bark>();
        a.whileJourneyBark = new Il2CppSystem.Collections.Generic.List<SpeechController.Bark>();
        a.onArrivalBark = new Il2CppSystem.Collections.Generic.List<SpeechController.Bark>();
        a.whileArrivedBark = new Il2CppSystem.Collections.Generic.List<SpeechController.Bark>();
        a.onCompleteBark = new Il2CppSystem.Collections.Generic.List<SpeechController.Bark>();
        // The destination is supplied per order, never resolved by the picker.
        a.actionLocation = AIActionPreset.ActionLocation.ThisLocation;
        a.confirmActionLocation = false;
        // If the supplied location cannot be used, the action aborts instead of searching
        // elsewhere.
        a.onUnableToFindLocation = AIActionPreset.ActionFinding.Abort;
        a.searchSetting = AIActionPreset.FindSetting.Any;
        a.onUsePointBusy = AIActionPreset.ActionBusy.Wait;
        a.findOverrideWithHome = false;
        a.completableAction = false;
        a.minutesTakenRange = new UnityEngine.Vector2(0f, 0f);
        a.repeatOnComplete = false;
        a.enableImmediateCompletionWhenFarAway = false;
        a.facing = AIActionPreset.ActionFacingDirection.NoChange;
        a.lookAround = false;
        a.useCombatPose = AIActionPreset.CombatPose.Disabled;
        a.throwObjectsAtTarget = false;
        a.executeThisOnComplete = false;
        a.forceRun = false;
        a.ignoreLockedDoors = ignoreKeys;
        a.doorsAllowed = true;
        // The game's path callback checks `action.deactivateAllowed` on every action
        // that completes; a hand-built action that leaves it unset would fail there.
        a.deactivateAllowed = true;
        a.repeatDelayOnActionFail = 0f;
        a.repeatDelayOnActionSuccess = 0f;
        // All bark chances are zero, matching the empty bark lists above.
        a.chanceOfOnTrigger = 0f;
        a.chanceOfWhileJourney = 0f;
        a.chanceOfOnArrival = 0f;
        a.chanceOfWhileArrived = 0f;
        a.chanceOfOnComplete = 0f;

        // Stored so later calls with the same flag reuse this instance until it dies.
        _actions[i] = a;
        return a;
    }

    private static AIGoalPreset BuildGoal(CitizenOrderOptions o, AIActionPreset action)
    {
        var g = ScriptableObject.CreateInstance<AIGoalPreset>();
        g.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // Normal with trespass allowed and keys gives "SodApi.Order.Normal.Keys"; Low without
        // trespass or keys gives "SodApi.Order.Low.NoTrespass".
        g.name = $"SodApi.Order.{o.Priority}{(o.AllowTrespass ? "" : ".NoTrespass")}{(o.IgnoreLockedDoors ? ".Keys" : "")}";
        g.presetName = g.name;
        g.startingGoal = false;
        g.appliedToTheseJobs = new Il2CppSystem.Collections.Generic.List<OccupationPreset>();
        g.onlyIfFeaturesItemsAtHome = new Il2CppSystem.Collections.Generic.List<InteractablePreset>();
        g.goalModifiers = new Il2CppSystem.Collections.Generic.List<AIGoalPreset.GoalModifierRule>();
        g.ifGoalsPresent = new Il2CppSystem.Collections.Generic.List<AIGoalPreset>();
        g.uninteruptableByCategories = new Il2CppSystem.Collections.Generic.List<AIGoalPreset.GoalCategory>();
        g.potterActions = new Il2CppSystem.Collections.Generic.List<AIActionPreset>();
        g.lightingBehaviour = new Il2CppSystem.Collections.Generic.List<RoomConfiguration.AILightingBehaviour>();
        g.onTriggerBark = new Il2CppSystem.Collections.Generic.List<SpeechController.Bark>();
        // These presets are not in the game's databases, so the goal is kept out of saves.
        g.disableSave = true;
        g.category = AIGoalPreset.GoalCategory.Expedient;
        // The base priority is the whole part; the min/max range carries the exact value.
        float priority = PriorityValue(o.Priority);
        // Normal's 10.5 becomes base 10 with range (10.5, 10.5); Urgent's 11.5 becomes 11; Low's 5
        // stays 5 with range (5, 5).
        g.basePriority = (int)Math.Floor(priority);
        // No random variance, so the exact value from PriorityValue is what the citizen weighs.
        g.randomVariance = 0;
        g.minMaxPriority = new UnityEngine.Vector2(priority, priority);
        g.dontUpdateGoalPriorityWhileActive = false;
        g.forcePriorityUpdateOnCreation = true;
        g.rainFactor = AIGoalPreset.RainFactor.NoChange;
        g.useTiming = false;
        g.cancelIfLate = false;
        g.cancelAfterTime = false;
        g.completable = false;
        g.loopingActions = false;
        // Left interruptible, so another goal can still set the citizen aside while the order
        // stays alive.
        g.interuptable = true;
        g.unteruptableByFollowingCategories = false;
        g.useInteruptionThreshold = false;
        g.repeatDelayOnBusy = 0f;
        g.repeatDelayOnInterupt = 0f;
        g.repeatDelayOnFinishActions = 0f;
        g.allowEnforcersEverywhere = true;
        g.locationOption = AIGoalPreset.LocationOption.AnyLandValid;
        g.roomOption = AIGoalPreset.RoomOption.Any;
        g.furnitureOption = AIGoalPreset.FurnitureOption.Any;
        g.actionFoundRoomBecomesPassedRoom = false;
        g.passedGamelocationIsImportant = false;
        g.actionSource = AIGoalPreset.GoalActionSource.Default;

        // One setup with condition Always and chance 1, so the goal always starts with exactly the
        // one shared action.
        var setup = new AIGoalPreset.GoalActionSetup();
        setup.actions = new Il2CppSystem.Collections.Generic.List<AIActionPreset>();
        setup.actions.Add(action);
        setup.condition = AIGoalPreset.ActionCondition.Always;
        setup.chance = 1f;
        setup.traitModifiers = new Il2CppSystem.Collections.Generic.List<AIGoalPreset.GoalModifierRule>();
        setup.statusModifiers = new Il2CppSystem.Collections.Generic.List<AIGoalPreset.StatusModifierRule>();
        g.actionsSetup = new Il2CppSystem.Collections.Generic.List<AIGoalPreset.GoalActionSetup>();
        g.actionsSetup.Add(setup);

        g.raiseAlarm = false;
        // Trespass comes from the options and is part of the cache key, so each setting gets its
        // own goal.
        g.allowTrespass = o.AllowTrespass;
        g.disableActionInsertions = false;
        g.trashConsumablesOnActivate = false;
        g.disableThrowing = false;
        g.diabledMugging = true;
        // No idle pottering while an order runs.
        g.allowPottering = false;
        g.overrideLightingBehaviour = false;
        g.doorRule = AIActionPreset.DoorRule.NoChange;
        g.chanceOfOnTrigger = 0f;
        return g;
    }
}
