/*
 * Installs two Harmony prefixes, one before InteractionController.UpdateInteractionText and one
 * before Interactable.OnInteraction, but only while ActionRegistry holds actions; it removes them
 * on Release or as soon as either patch fails. UpdateTextPatch hands each text pass to
 * ActionInjector. The injector first restores the slots it changed on the previous pass. It then
 * writes either the stop action of a running long action or the matching custom actions into the
 * focused interactable's key slots, saving each slot's former state in a Backup. InteractPatch
 * looks up the pressed action's pointer in ActionRegistry; for registered actions it runs
 * ActionRuntime.Pressed when a player pressed and skips the game's own handling.
 */
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using static SodApi.Sod;

namespace SodApi;

/// <summary>
/// Acquires the two patches the interactions surface needs and gives them back once no custom
/// action is left. Both are held for as long as any one action is alive.
/// </summary>
internal static class ActionHooks
{
    /// <summary>
    /// Serializes Acquire and Release only; the injector's lists are not guarded by it.
    /// </summary>
    private static readonly object _lock = new();

    /// <summary>
    /// Resolved once with ??= and kept after Release, so acquiring again reuses the same targets
    /// and prefixes.
    /// </summary>
    private static MethodBase? _textTarget;
    private static MethodBase? _interactTarget;
    private static MethodInfo? _textPrefix;
    private static MethodInfo? _interactPrefix;

    /// <summary>
    /// Records which patches actually went on, so Drop unpatches only those.
    /// </summary>
    private static bool _textOn;
    private static bool _interactOn;
    /// <summary>
    /// After a failed patch this stays true while Available is false, so later Acquire calls return
    /// early without retrying until Release clears it.
    /// </summary>
    private static bool _acquired;

    /// <summary>False when either patch is unavailable; custom actions then cannot be added.</summary>
    internal static bool Available { get; private set; } = true;

    /// <summary>
    /// Names the patch that failed, with its outcome; null while hooks are available.
    /// </summary>
    internal static string? Reason { get; private set; }

    internal static void Acquire()
    {
        lock (_lock)
        {
            if (_acquired)
            {
                return;
            }
            _acquired = true;

            // With no registered action there is nothing to serve, so the flag is cleared again
            // and no patch is applied.
            if (ActionRegistry.Snapshot.Length == 0)
            {
                _acquired = false;
                return;
            }

            // Non-public flags are needed because both Prefix methods are internal.
            _textPrefix ??= typeof(UpdateTextPatch).GetMethod(nameof(UpdateTextPatch.Prefix),
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            _interactPrefix ??= typeof(InteractPatch).GetMethod(nameof(InteractPatch.Prefix),
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

            // UpdateInteractionText is matched as the overload with no parameters, and
            // OnInteraction by its parameter names action and who.
            _textTarget ??= Reflect.Method(typeof(InteractionController), "UpdateInteractionText", Type.EmptyTypes);
            _interactTarget ??= Reflect.Method(typeof(Interactable), nameof(Interactable.OnInteraction), "action", "who");

            string? why = null;

            // The text patch goes first, and the interact patch is tried only if it succeeded, so
            // at most one failure reason is recorded.
            var pr = Kit.Self!.Patch.Method(_textTarget!, prefix: new HarmonyMethod(_textPrefix!));
            _textOn = pr.Ok;
            if (!pr.Ok)
            {
                why = $"InteractionController.UpdateInteractionText: {pr.Outcome} {pr.Detail}";
            }
            else
            {
                var pi = Kit.Self.Patch.Method(_interactTarget!, prefix: new HarmonyMethod(_interactPrefix!));
                _interactOn = pi.Ok;
                if (!pi.Ok)
                {
                    why = $"Interactable.OnInteraction: {pi.Outcome} {pi.Detail}";
                }
            }

            if (why == null)
            {
                Available = true;
                Reason = null;
                return;
            }

            Available = false;
            Reason = why;
            Kit.Log?.LogWarning($"Actions: custom actions are unavailable on this game build ({why}).");
            // Removes whichever patch did go on, so the game never keeps only one of the two.
            Drop();
        }
    }

    internal static void Release()
    {
        lock (_lock)
        {
            if (!_acquired)
            {
                return;
            }
            // Cleared before unpatching; Available is reset so that the next Acquire tries the
            // patches again.
            _acquired = false;

            Drop();
            Available = true;
            Reason = null;
        }
    }

    private static void Drop()
    {
        if (_textOn)
        {
            Unpatch(_textTarget!, _textPrefix!);
        }
        if (_interactOn)
        {
            Unpatch(_interactTarget!, _interactPrefix!);
        }
        // Both flags are cleared even when an unpatch threw.
        _textOn = _interactOn = false;
    }

    private static void Unpatch(MethodBase target, MethodInfo patch)
    {
        try
        {
            // Removes only this prefix from the target; a failure is logged, not thrown.
            Kit.Self!.Harmony.Unpatch(target, patch);
        }
        catch (Exception ex)
        {
            Kit.Log?.LogWarning($"Actions: unpatching {NativeBodies.Name(target)} failed: {Guard.Unwrap(ex).Message}");
        }
        // Runs even when the unpatch threw.
        NativeBodies.Release(target);
    }
}

/// <summary>
/// Before the game computes its interaction labels, lets the injector put custom actions into the game's own slots.
/// </summary>
internal static class UpdateTextPatch
{
    /// <summary>
    /// A void prefix never skips the original, so the game's own text update always follows;
    /// injector failures are logged under "prompt" and swallowed.
    /// </summary>
    internal static void Prefix(InteractionController __instance)
    {
        try
        {
            ActionInjector.Before(__instance);
        }
        catch (Exception ex)
        {
            ActionRuntime.Fail(ex, "prompt");
        }
    }
}

/// <summary>
/// Turns presses on registered actions into their execution; any other action is left to the game.
/// </summary>
internal static class InteractPatch
{
    /// <summary>
    /// Returning true lets the game's OnInteraction run; false skips it. A null action, an
    /// unregistered pointer or a failing lookup all defer to the game.
    /// </summary>
    internal static bool Prefix(Interactable __instance, InteractablePreset.InteractionAction action, Actor who)
    {
        if (action == null)
        {
            return true;
        }

        ActionRegistry.Entry e;
        try
        {
            if (!ActionRegistry.TryGet(action.Pointer, out e))
            {
                return true;
            }
        }
        catch
        {
            return true;
        }

        try
        {
            // Only a player's press runs the action, but a registered action is still kept from
            // the game when another actor triggers it.
            if (who != null && __instance != null && who.isPlayer)
            {
                ActionRuntime.Pressed(__instance, e);
            }
        }
        catch (Exception ex)
        {
            ActionRuntime.Fail(ex, "execute");
        }
        // Reached on success, on a non-player press and after a handler failure alike.
        return false;
    }
}

/// <summary>
/// Temporarily adds custom actions, or the stop action of a running long action, to the interaction slots of
/// the focused object, and undoes that on the next pass before injecting again.
/// </summary>
internal static partial class ActionInjector
{
    /// <summary>
    /// Preference order of keys for actions that choose their key automatically.
    /// </summary>
    private static readonly InteractablePreset.InteractionKey[] AutoOrder =
    {
        InteractablePreset.InteractionKey.Primary,
        InteractablePreset.InteractionKey.Secondary,
        InteractablePreset.InteractionKey.Alternative,
    };

    /// <summary>
    /// The stop action prefers Secondary; Secondary is also the fallback when no slot is free.
    /// </summary>
    private static readonly InteractablePreset.InteractionKey[] StopOrder =
    {
        InteractablePreset.InteractionKey.Secondary,
        InteractablePreset.InteractionKey.Alternative,
        InteractablePreset.InteractionKey.Primary,
    };

    /// <summary>
    /// Enough to undo one Take: the slot, the pointer of the action put in, and the four fields it
    /// overwrote.
    /// </summary>
    private sealed class Backup
    {
        public Interactable.InteractableCurrentAction Slot = null!;
        public nint Mine;
        public InteractablePreset.InteractionAction? PrevAction;
        public bool PrevEnabled;
        public bool PrevDisplay;
        public string? PrevOverride;
    }

    /// <summary>
    /// In injection order; Restore walks it from the end.
    /// </summary>
    private static readonly List<Backup> _backups = new();
    private static readonly List<ModAction> _candidates = new();
    /// <summary>
    /// Keys already given to a custom action in the current pass, so two actions never share a key.
    /// </summary>
    private static readonly List<InteractablePreset.InteractionKey> _taken = new();

    /// <summary>
    /// Higher Rank first, and lower Order first on a tie. For example, ranks 5 and 3 put the 5
    /// first, and two rank-5 actions with Order 2 and 1 put Order 1 first.
    /// </summary>
    private static readonly Comparison<ModAction> ByPriority = (x, y) => x.Rank != y.Rank
        ? y.Rank.CompareTo(x.Rank)
        : x.Order.CompareTo(y.Order);

    internal static bool HasInjections => _backups.Count > 0;

    internal static void Before(InteractionController ic)
    {
        // Off the main thread, the slots are neither touched nor restored.
        if (!MainThreadQueue.IsMain)
        {
            return;
        }

        var actions = ActionRegistry.Snapshot;
        var run = LongActions.Current;

        // Fast path for when nothing was injected, no action exists and no long action runs;
        // otherwise the previous pass is always undone first.
        if (_backups.Count == 0 && actions.Length == 0 && run == null)
        {
            return;
        }

        Restore();

        // Here the slots stay restored, and nothing new is injected.
        if (!GameState.WorldReady || ic == null)
        {
            return;
        }

        // A running long action takes over: only the stop action is offered, and custom actions
        // are not.
        if (run != null)
        {
            InjectStop(run.Target, run.TargetPtr);
            return;
        }

        if (actions.Length == 0 || !ActionHooks.Available)
        {
            return;
        }

        var target = Focus(ic);
        // On no focused target, or while busy, the slots are left as the game made them.
        if (target == null || Busy(ic))
        {
            return;
        }

        InjectCustom(target, actions);
    }

    /// <summary>The interactable the focused target stands for, when the game is showing it.</summary>
    internal static Interactable? Focus(InteractionController ic)
    {
        var c = ic.currentLookingAtInteractable;
        // A pattern null test, so the check is by reference; a target the game is not displaying
        // counts as no focus.
        if (c is null || !ic.displayingInteraction)
        {
            return null;
        }
        return c.interactable;
    }

    /// <summary>Statuses where the game shows something else than free interactables.</summary>
    internal static bool Busy(InteractionController ic)
    {
        // Any of these statuses means the prompt is about something else than the looked-at
        // object.
        if (ic.lockedInInteraction != null
            || ic.dialogMode
            || ic.distanceRecognitionMode
            || ic.activeInteractionAction)
        {
            return true;
        }

        var drag = ic.currentlyDragging;
        if (drag != null)
        {
            return true;
        }

        var player = Player.Instance;
        // A missing player counts as busy.
        return player == null || player.playerKOInProgress;
    }

    // --- Custom actions -------------------------------------------------------

    private static void InjectCustom(Interactable target, ModAction[] actions)
    {
        // The player's own body, or a target whose check failed, never gets custom actions.
        if (ActionGame.IsPlayerBody(target))
        {
            return;
        }

        _candidates.Clear();
        var kind = ActionGame.KindOf(target);

        foreach (var a in actions)
        {
            // Actions that were removed or belong to an inactive mod are skipped before Applies is
            // asked.
            if (a.IsRemoved || !a.Mod.IsActive)
            {
                continue;
            }
            if (a.Applies(new ActionTarget(target, a, kind)))
            {
                _candidates.Add(a);
            }
        }
        if (_candidates.Count == 0)
        {
            return;
        }
        if (_candidates.Count > 1)
        {
            _candidates.Sort(ByPriority);
        }

        var dict = target.currentActions;
        if (dict == null)
        {
            return;
        }

        _taken.Clear();
        foreach (var a in _candidates)
        {
            var ctx = new ActionTarget(target, a, kind);
            // A null slot means the action is not shown on this pass.
            var slot = PickSlot(dict, a, out var key);
            if (slot == null)
            {
                continue;
            }

            // A blocked action is still shown, struck through with its reason, instead of being
            // hidden.
            var cost = a.ResolveCost(ctx);
            var block = a.BlockReason(ctx, cost);

            var label = a.ResolveLabel(ctx);
            var ia = ActionGame.EnsureObjects(a);
            // The shared game action is reconfigured every pass because its key, cost and legality
            // can differ between targets; inputPriority mirrors Rank.
            ia.keyOverride = key;
            ia.actionCost = cost;
            ia.actionIsIllegal = a.IsIllegal;
            a.GamePreset!.inputPriority = a.Rank;
            a.GamePreset.defaultKey = key;

            ActionGame.PutText(a.TextKey, label);

            string? over = null;
            // For example, a label "Knock" blocked with "Not now" shows as <s>Knock</s> (Not now);
            // when not blocked the override stays null and the plain label is used.
            if (block != null)
            {
                // A struck-through label followed by the reason it is blocked.
                over = a.TextKey + "-x";
                ActionGame.PutText(over, $"<s>{label}</s> ({Resolve(block)})");
            }

            Take(slot, ia, over);
            // Marks the key as used for the remaining candidates of this pass.
            _taken.Add(key);
        }
    }

    // --- The pick --------------------------------------------------------------

    /// <summary>Where a custom action goes, by preference, taking the engine's verdict on priority into account.</summary>
    private static Interactable.InteractableCurrentAction? PickSlot(
        Il2CppSystem.Collections.Generic.Dictionary<InteractablePreset.InteractionKey, Interactable.InteractableCurrentAction> dict,
        ModAction a,
        out InteractablePreset.InteractionKey key)
    {
        // Stays NA whenever null is returned.
        key = InteractablePreset.InteractionKey.NA;

        // An explicit key is the only slot tried. It is refused if already given this pass, or if
        // it holds an engine action of priority at least Rank: Rank 2 against priority 2 is
        // refused.
        if (a.KeyChoice is not ActionKey.Automatic)
        {
            key = ActionGame.GameKey(a.KeyChoice);

            if (_taken.Contains(key))
            {
                return null;
            }

            var slot = SlotOf(dict, key);
            if (!Free(slot) && !Beats(a, slot))
            {
                return null;
            }
            return slot;
        }

        // A free slot is the best.
        foreach (var k in AutoOrder)
        {
            if (_taken.Contains(k))
            {
                continue;
            }
            var s = SlotOf(dict, k);
            if (Free(s))
            {
                key = k;
                return s;
            }
        }

        // Otherwise the slot with the lowest priority below this action's rank is taken.
        Interactable.InteractableCurrentAction? best = null;
        // Takes the lowest priority strictly below Rank among keys not yet given, and strict <
        // keeps the earlier key in AutoOrder on a tie. For example, with Rank 5 and priorities
        // Primary 3, Secondary 1 and Alternative 1, Secondary is chosen.
        int bestPriority = int.MaxValue;
        foreach (var k in AutoOrder)
        {
            if (_taken.Contains(k))
            {
                continue;
            }
            var s = SlotOf(dict, k);
            var p = GamePriority(s);
            if (p < a.Rank && p < bestPriority)
            {
                best = s;
                bestPriority = p;
                key = k;
            }
        }
        // Null when no slot has a priority below Rank.
        return best;
    }

    private static Interactable.InteractableCurrentAction SlotOf(
        Il2CppSystem.Collections.Generic.Dictionary<InteractablePreset.InteractionKey, Interactable.InteractableCurrentAction> dict,
        InteractablePreset.InteractionKey key)
    {
        // A missing or null entry is replaced by a new slot stored in the dictionary, so the
        // dictionary can grow.
        if (dict.TryGetValue(key, out var s) && s != null)
        {
            return s;
        }

        s = new Interactable.InteractableCurrentAction();
        dict[key] = s;
        return s;
    }

    /// <summary>
    /// A disabled slot counts as free even when an action still stands in it.
    /// </summary>
    private static bool Free(Interactable.InteractableCurrentAction s) => !s.enabled || s.currentAction == null;

    /// <summary>Whether this action is more important than the engine action currently in the slot.</summary>
    private static bool Beats(ModAction a, Interactable.InteractableCurrentAction s) => a.Rank > GamePriority(s);

    /// <summary>The engine menu's own priority of the action standing in a slot.</summary>
    private static int GamePriority(Interactable.InteractableCurrentAction s)
    {
        try
        {
            // A missing action, a missing preset or a failed read all count as 0, so only a Rank
            // above 0 can displace such a slot.
            return s.currentAction?.action?.inputPriority ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    // --- Stop -----------------------------------------------------------------

    private static void InjectStop(Interactable? target, nint targetPtr)
    {
        // Without a target, nothing is injected.
        if (target == null)
        {
            return;
        }

        var dict = target.currentActions;
        if (dict == null)
        {
            return;
        }

        var ia = ActionGame.Stop();

        // Written on every pass, so the label follows the current language.
        ActionGame.PutText(ActionGame.StopKey, Resolve(ActionGame.StopText));

        Interactable.InteractableCurrentAction? s = null;
        foreach (var k in StopOrder)
        {
            var c = SlotOf(dict, k);
            if (Free(c))
            {
                s = c;
                ia.keyOverride = k;
                break;
            }
        }
        // With no free slot, Secondary is taken over whatever stands in it.
        if (s == null)
        {
            s = SlotOf(dict, InteractablePreset.InteractionKey.Secondary);
            ia.keyOverride = InteractablePreset.InteractionKey.Secondary;
        }

        Take(s, ia, null);
    }

    // --- Backups ----------------------------------------------------------------

    private static void Take(Interactable.InteractableCurrentAction slot, InteractablePreset.InteractionAction ia, string? over)
    {
        // The old state is recorded before anything is overwritten, so Restore can put it back.
        _backups.Add(new Backup
        {
            Slot = slot,
            Mine = ia.Pointer,
            PrevAction = slot.currentAction,
            PrevEnabled = slot.enabled,
            PrevDisplay = slot.display,
            PrevOverride = slot.overrideInteractionName,
        });

        slot.currentAction = ia;
        slot.enabled = true;
        slot.display = true;
        slot.overrideInteractionName = over;
    }

    /// <summary>
    /// Puts every slot an injection took back as it was, newest first. A slot the game has since
    /// filled with something else is left to the game.
    /// </summary>
    internal static void Restore()
    {
        // Newest first, undoing the injections in reverse order.
        for (int i = _backups.Count - 1; i >= 0; i--)
        {
            var b = _backups[i];
            try
            {
                var cur = b.Slot.currentAction;
                // A slot the game has since refilled keeps the game's action, and its backup is
                // simply dropped.
                if (cur == null || cur.Pointer != b.Mine)
                {
                    continue;
                }
                b.Slot.currentAction = b.PrevAction;
                b.Slot.enabled = b.PrevEnabled;
                b.Slot.display = b.PrevDisplay;
                b.Slot.overrideInteractionName = b.PrevOverride;
            }
            catch { }
        }
        // Cleared even for backups that were skipped or threw.
        _backups.Clear();
    }

    internal static void Forget()
    {
        // Drops the backups without touching any slot; ActionRuntime.OnWorldGone calls this when
        // the world unloads.
        _backups.Clear();
    }

    private static string Resolve(LocalizedText? t)
    {
        // Null text gives an empty string, and a failing Resolve falls back to the English text.
        if (t == null)
        {
            return "";
        }
        try
        {
            return t.Resolve() ?? "";
        }
        catch
        {
            return t.English ?? "";
        }
    }
}
