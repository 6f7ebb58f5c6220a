/*
 * Builds and caches the game-side objects behind custom actions: a preset and an interaction
 * action for each ModAction, plus one shared stop action. Each object is registered with
 * ActionRegistry by its native pointer so that a later press can be routed back to it. Labels go
 * into the game's string tables under hashed keys. The class also reads and charges money and
 * answers questions about a target: legality, ownership, routing kind and whether it is the
 * player's body. It drives the game's long-action progress bar through a method looked up by
 * reflection, and reads and writes the bar's amount, with the lookups cached in static fields.
 */
using BepInEx.Logging;
using HarmonyLib;
using static SodApi.Sod;
using UnityEngine;

namespace SodApi;

/// <summary>Helpers around the game's interaction objects, texts and long-action bar.</summary>
internal static class ActionGame
{
    /// <summary>
    /// Inner dictionary of each string table that receives every label written here; Put creates it
    /// when it is absent.
    /// </summary>
    internal const string TextDictionary = "ui.interaction";

    // --- Cached references ----------------------------------------------------

    private static System.Reflection.MethodInfo? _setAction;
    /// <summary>
    /// Set once the lookup has failed, so StartBar neither searches again nor repeats the warning
    /// on later calls.
    /// </summary>
    private static bool _setActionMissing;
    /// <summary>
    /// Shared by ReadAmount and WriteAmount: after the first throw, both use the property for good,
    /// since nothing resets the flag.
    /// </summary>
    private static bool _backingFieldBroken;

    /// <summary>
    /// One stop action is shared by every long action; Stop() creates it on first use.
    /// </summary>
    private static InteractablePreset.InteractionAction? _stop;

    // --- Keys ------------------------------------------------------------------

    internal const string StopKey = "sodapi-act-stop";

    /// <summary>
    /// FNV-1a with the 64-bit offset basis and prime, applied to whole UTF-16 chars rather than
    /// bytes; it relies on ulong multiplication wrapping modulo 2^64.
    /// </summary>
    internal static ulong Fnv64(string s)
    {
        var h = 14695981039346656037UL;
        foreach (var c in s) { h ^= c; h *= 1099511628211UL; }
        return h;
    }

    /// <summary>
    /// "x16" always yields 16 zero-padded lowercase hex digits, so the key has a fixed length
    /// whatever the action key; distinct action keys could still hash alike.
    /// </summary>
    internal static string TextKey(string actionKey) => "sodapi-act-" + Fnv64(actionKey).ToString("x16");

    /// <summary>
    /// Automatic and any unknown value map to NA; PickSlot calls this only for an explicit key
    /// choice.
    /// </summary>
    internal static InteractablePreset.InteractionKey GameKey(ActionKey k) => k switch
    {
        ActionKey.Primary => InteractablePreset.InteractionKey.Primary,
        ActionKey.Secondary => InteractablePreset.InteractionKey.Secondary,
        ActionKey.Alternative => InteractablePreset.InteractionKey.Alternative,
        _ => InteractablePreset.InteractionKey.NA,
    };

    // --- Game objects ----------------------------------------------------------

    /// <summary>The reusable game action for a custom action (main thread only, game must be loaded).</summary>
    internal static InteractablePreset.InteractionAction EnsureObjects(ModAction a)
    {
        // Created once per ModAction and reused; InjectCustom rewrites keyOverride, actionCost and
        // actionIsIllegal on every pass.
        if (a.GameAction != null)
        {
            return a.GameAction;
        }

        var preset = CreatePreset("sodapi:" + a.Key);
        a.GamePreset = preset;
        a.GameAction = CreateAction(preset, a.TextKey);
        // Tracking by pointer is what lets InteractPatch recognize this action when OnInteraction
        // receives it.
        ActionRegistry.Track(a.GameAction!.Pointer, ActionRegistry.EntryKind.Custom, a);
        return a.GameAction;
    }

    internal static InteractablePreset.InteractionAction Stop()
    {
        if (_stop != null)
        {
            return _stop;
        }

        // Unlike custom actions, the stop action uses StopKey as its text key directly, without
        // hashing.
        _stop = CreateAction(CreatePreset("sodapi:stop"), StopKey);
        // Tracked without a ModAction; a press on an entry of kind Stop is treated as a cancel of
        // the running long action.
        ActionRegistry.Track(_stop!.Pointer, ActionRegistry.EntryKind.Stop, null);
        return _stop;
    }

    private static AIActionPreset CreatePreset(string name)
    {
        var p = ScriptableObject.CreateInstance<AIActionPreset>();
        // Keeps Unity's unused-asset cleanup from unloading the instance, since no scene object
        // refers to it.
        p.hideFlags = HideFlags.DontUnloadUnusedAsset;
        p.name = name;
        p.presetName = name;

        p.debug = false;
        p.inputPriority = 0;

        p.unavailableWhenItemSelected = false;
        p.onlyAvailableWhenItemSelected = false;
        p.holsterCurrentItemOnAction = false;
        p.disableUIDisplay = false;
        p.allowInteractionAtRecognitionRange = false;

        // Only null lists are replaced, and with empty ones; existing lists are left as they are.
        p.unavailableWhenItemsSelected ??= new Il2CppSystem.Collections.Generic.List<FirstPersonItem>();
        p.availableWhenItemsSelected ??= new Il2CppSystem.Collections.Generic.List<FirstPersonItem>();
        return p;
    }

    private static InteractablePreset.InteractionAction CreateAction(AIActionPreset preset, string textKey)
    {
        var ia = new InteractablePreset.InteractionAction();
        // Holds the text key, not the label; PutText stores the label under the same key.
        ia.interactionName = textKey;
        ia.action = preset;
        // The key comes from keyOverride, which stays NA until InjectCustom or InjectStop assigns
        // a slot.
        ia.useDefaultKeySetting = false;
        ia.keyOverride = InteractablePreset.InteractionKey.NA;
        ia.specialCase = InteractablePreset.InteractionAction.SpecialCase.None;
        ia.usableByAI = false;
        ia.aiUsageDelay = 0f;
        ia.actionIsIllegal = false;
        ia.availableWhileIllegal = true;
        ia.availableWhileWitnessesToIllegal = true;
        ia.availableWhileLockedIn = false;
        ia.availableWhileJumping = true;
        ia.actionCost = 0;
        ia.useStrikethrough = false;
        ia.isHidingPlace = false;
        ia.soundEvent = null;
        ia.playOnTrigger = false;
        ia.effectSwitchStates ??= new Il2CppSystem.Collections.Generic.List<InteractablePreset.SwitchState>();
        ia.onlyActiveIf ??= new Il2CppSystem.Collections.Generic.List<InteractablePreset.IfSwitchState>();
        return ia;
    }

    // --- Texts -----------------------------------------------------------------

    /// <summary>
    /// Adds or replaces an entry of the <c>ui.interaction</c> dictionary in the current table and,
    /// when the language is not English, in the English table too.
    /// </summary>
    internal static void PutText(string key, string text)
    {
        // Before the text files load, nothing is written and nothing is queued; the prompt pass
        // calls PutText again each time, so a later pass fills the text in.
        if (!Strings.textFilesLoaded)
        {
            return;
        }

        Put(Strings.stringTable, key, text);
        // When the current language is English, only the current table is written; otherwise the
        // English table gets the same text as well.
        if (!string.Equals(LocalizedText.CurrentLanguage, "English", StringComparison.OrdinalIgnoreCase))
        {
            Put(Strings.stringTableENG, key, text);
        }
    }

    private static void Put(
        Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString>>? table,
        string key, string text)
    {
        if (table == null)
        {
            return;
        }

        // A missing entry and a null entry are handled alike: a fresh dictionary is stored under
        // TextDictionary.
        if (!table.TryGetValue(TextDictionary, out var dict) || dict == null)
        {
            dict = new Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString>();
            table[TextDictionary] = dict;
        }

        // An existing entry is reused, and identical text returns early, so repeated prompt passes
        // do not rewrite it.
        if (dict.TryGetValue(key, out var ds) && ds != null)
        {
            if (ds.displayStr == text)
            {
                return;
            }
        }
        else
        {
            ds = new Strings.DisplayString();
        }

        // Null text is stored as an empty string, in both fields.
        ds.displayStr = text ?? "";
        ds.alternateStr = text ?? "";
        dict[key] = ds;
    }

    // --- Economy ---------------------------------------------------------------

    internal static int Money()
    {
        // A missing controller or any exception reads as 0.
        try
        {
            var gc = GameplayController.Instance;
            return gc != null ? gc.money : 0;
        }
        catch
        {
            return 0;
        }
    }

    internal static void Charge(ModAction a, int cost)
    {
        // Zero or a negative cost charges nothing, so a negative cost can never add money.
        if (cost <= 0)
        {
            return;
        }

        try
        {
            // A failure to charge is logged rather than thrown, so the handler's already completed
            // effect stands.
            GameplayController.Instance.AddMoney(-cost, true, "Action cost");
        }
        catch (Exception ex)
        {
            var u = Guard.Unwrap(ex);
            // Logged once per action key, so repeated failures of the same action do not flood the
            // log.
            a.Mod.Log.Once("action-cost:" + a.Key, $"Action '{a.Id}': the price could not be charged: {u.Message}", LogLevel.Warning);
        }
    }

    // --- Legality --------------------------------------------------------------

    /// <summary>Whether the engine considers doing this thing right now illegal.</summary>
    internal static bool IllegalHere(Interactable i)
    {
        var ic = InteractionController.Instance;
        var player = Player.Instance;
        // The cast to object makes this a plain reference null check that bypasses any overloaded
        // == on the type.
        if (ic == null || player == null || (object?)i == null)
        {
            return false;
        }

        // A target without its own node is judged at the player's current node.
        var node = i.node ?? player.currentNode;
        return ic.GetValidPlayerActionIllegal(i, node, true, true);
    }

    // --- Shape of the target ----------------------------------------------------

    /// <summary>Whether the target belongs to the player's home or to an apartment the player owns.</summary>
    internal static bool InOwnApartment(Interactable i)
    {
        var player = Player.Instance;
        // A target with no node or no location never counts as the player's own.
        var loc = i?.node?.gameLocation;
        if (player == null || loc == null)
        {
            return false;
        }

        // Locations are compared by native pointer, so two wrappers of the same game object count
        // as equal.
        nint loc0 = loc.Pointer;
        var home = player.home;
        if (home != null && home.Pointer == loc0)
        {
            return true;
        }

        var owned = player.apartmentsOwned;
        if (owned != null)
        {
            for (int n = 0; n < owned.Count; n++)
            {
                var a = owned[n];
                if (a != null && a.Pointer == loc0)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>The door an interactable stands for, or null.</summary>
    internal static NewDoor? DoorOf(Interactable i)
    {
        // TryCast yields null when objectRef is not a NewDoor.
        var o = i?.objectRef;
        return o?.TryCast<NewDoor>();
    }

    /// <summary>The human an interactable stands for directly, or null.</summary>
    internal static Human? HumanOf(Interactable i)
    {
        var a = i?.isActor;
        // An actor that is not a Human also yields null.
        return a != null ? a.TryCast<Human>() : null;
    }

    /// <summary>The routing class of a target, for the cheap applicability filter.</summary>
    internal static ActionTargets KindOf(Interactable i)
    {
        // Order decides overlaps: an actor beats a door, a door beats an inventory item, and an
        // item beats furniture, so an inventory item with a furnitureParent is Items; any
        // exception yields Other rather than None.
        try
        {
            if ((object?)i == null)
            {
                return ActionTargets.None;
            }

            if (i.isActor != null)
            {
                return ActionTargets.Citizens;
            }
            if (DoorOf(i) != null)
            {
                return ActionTargets.Doors;
            }
            if (i.preset is { isInventoryItem: true })
            {
                return ActionTargets.Items;
            }
            if (i.furnitureParent != null)
            {
                return ActionTargets.Furniture;
            }
            return ActionTargets.Other;
        }
        catch
        {
            return ActionTargets.Other;
        }
    }

    /// <summary>
    /// Whether the human behind an interactable is the player's own body. Other co-op players' bodies are not:
    /// a mod's action whose condition asks for another player reaches them. On failure the answer is yes.
    /// </summary>
    internal static bool IsPlayerBody(Interactable i)
    {
        // With no human behind it, such as a door or an item, the target is never the player's
        // body.
        var h = HumanOf(i);
        if (h == null)
        {
            return false;
        }

        try
        {
            return h.isPlayer;
        }
        catch
        {
            // A failed read counts as the player's body, so callers treat the target as off
            // limits.
            return true;
        }
    }

    /// <summary>True while the session is playing, or when there is no session data.</summary>
    internal static bool Playing()
    {
        try
        {
            var sd = SessionData.Instance;
            // A missing session, or a failed read, counts as playing.
            return sd == null || sd.play;
        }
        catch
        {
            return true;
        }
    }

    // --- Driving a long action without the player ------------------------------

    /// <summary>
    /// Starts the game's progress bar for a long action through InteractionController.SetInteractionAction,
    /// looked up on first use. Returns whether an interaction action is active afterwards.
    /// </summary>
    internal static bool StartBar(InteractionController ic, string textKey, bool illegal)
    {
        // Looked up at most once: a hit is cached in _setAction and a miss is recorded in
        // _setActionMissing.
        if (_setAction == null && !_setActionMissing)
        {
            _setAction = Reflect.Method(typeof(InteractionController), "SetInteractionAction",
                "newThreshold", "increaseRate", "dictName");
            if (_setAction == null)
            {
                _setActionMissing = true;
                Kit.Self?.Log.Warning("Actions: InteractionController.SetInteractionAction("
                    + "newThreshold, increaseRate, dictName, ...) not found on this game build; long actions cannot start.");
            }
        }

        if (_setAction == null)
        {
            return false;
        }

        // The outcome is read from activeInteractionAction rather than from the call's return
        // value.
        Reflect.Invoke(ic, _setAction,
            0f, 1f, 0f, textKey, illegal, false, null, true);
        return ic.activeInteractionAction;
    }

    /// <summary>
    /// The progress amount, from its backing field while that is readable, otherwise from the property.
    /// </summary>
    internal static float ReadAmount(InteractionController ic)
    {
        // The first throw switches this read, and every later read and write, to the property.
        if (!_backingFieldBroken)
        {
            try
            {
                return ReadField(ic);
            }
            catch
            {
                // Falls through so that the failing call still returns the value from the
                // property.
                _backingFieldBroken = true;
            }
        }

        return ic.interactionActionAmount;
    }

    internal static void WriteAmount(InteractionController ic, float v)
    {
        // The backing field is written while it works, the same switch that ReadAmount uses.
        if (!_backingFieldBroken)
        {
            try
            {
                WriteField(ic, v);
            }
            catch
            {
                _backingFieldBroken = true;
            }
            return;
        }

        ic.interactionActionAmount = v;
    }

    /// <summary>
    /// Reads the property's backing field directly; a throw from here is what sets
    /// _backingFieldBroken.
    /// </summary>
    private static float ReadField(InteractionController ic) => ic._interactionActionAmount_k__BackingField;

    private static void WriteField(InteractionController ic, float v) => ic._interactionActionAmount_k__BackingField = v;

    // --- Localized phrases shared around the interactions ----------------------

    internal static readonly LocalizedText StopText = new("Stop",
        ("Russian", "Прекратить"));

    internal static readonly LocalizedText NoMoneyText = new("Not enough money",
        ("Russian", "Не хватает денег"));

    internal static readonly LocalizedText NotNowText = new("Not now",
        ("Russian", "Не сейчас"));
}
