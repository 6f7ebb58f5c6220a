using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace SodApi;

/// <summary>Runs one action: decides what a press on it means and runs the handler.</summary>
internal static class ActionRuntime
{
    /// <summary>A custom interaction was pressed: run it, or refuse with a notification.</summary>
    internal static void Pressed(Interactable target, ActionRegistry.Entry e)
    {
        if (!GameState.WorldReady)
        {
            return;
        }

        switch (e.Kind)
        {
            case ActionRegistry.EntryKind.Stop:
                if (!LongActions.CancelCustom(silent: false))
                {
                    // Nothing was running: just redraw the prompt.
                    Refresh();
                }
                return;

            case ActionRegistry.EntryKind.Retired:
                // Kept around only so a button still on screen does not throw; hide it for good.
                Refresh();
                return;

            default:
                break;
        }

        var a = e.Action;
        // The action was removed, or its mod disabled, after the prompt was drawn. Refreshing
        // drops the stale button.
        if (a == null || a.IsRemoved || !a.Mod.IsActive)
        {
            Refresh();
            return;
        }

        var ctx = new ActionContext(target, a);

        // Checked again at press time, because the target may have changed since the prompt was
        // drawn.
        if (!a.Applies(ctx))
        {
            Refresh();
            return;
        }

        int cost = a.ResolveCost(ctx);
        // A blocked press only notifies: nothing runs and nothing is charged.
        if (a.BlockReason(ctx, cost) is { } reason)
        {
            Sod.Hud.Notify(reason, NotifyStyle.Warning, default);
            return;
        }

        Execute(a, ctx, cost);
    }

    /// <summary>
    /// Runs an action from outside the interaction prompt on the given target. Returns whether the action ran.
    /// </summary>
    internal static bool Perform(ModAction a, Interactable target)
    {
        var ctx = new ActionContext(target, a);

        // The same checks as a press: nothing is let through that could not be started from the prompt.
        if (!a.Applies(ctx) || ActionGame.IsPlayerBody(target))
        {
            return false;
        }
        if (a.IsLong && !LongActions.CanStart(target))
        {
            return false;
        }

        int cost = a.ResolveCost(ctx);
        if (a.BlockReason(ctx, cost) != null)
        {
            return false;
        }

        return Execute(a, ctx, cost);
    }

    private static bool Execute(ModAction a, ActionContext ctx, int cost)
    {
        ctx.Cost = cost;

        var ic = InteractionController.Instance;

        if (a.IsLong)
        {
            // For a long action the handler runs first. A false return means no bar, and no charge
            // is made here.
            if (a.ExecuteHandler != null && !a.HandlerSite.Invoke(a.ExecuteHandler, ctx))
            {
                return false;
            }
            // The handler refused or aborted with its own message; there is no bar to run.
            if (ctx.IsFailed)
            {
                return false;
            }

            return LongActions.StartCustom(a, ctx);
        }

        try
        {
            // The illegal flag is raised before the handler runs.
            if (a.IsIllegal && ic != null && ActionGame.IllegalHere(ctx.Native))
            {
                ic.SetIllegalActionActive(true);
            }
        }
        catch (Exception ex)
        {
            Fail(ex, "illegal");
        }

        bool ok = a.ExecuteHandler == null || a.HandlerSite.Invoke(a.ExecuteHandler, ctx);

        // Charged only after the handler succeeded and did not mark the context failed.
        if (ok && !ctx.IsFailed)
        {
            ActionGame.Charge(a, cost);
        }

        Refresh();
        return ok;
    }

    // --- Cross-cutting hooks --------------------------------------------------

    /// <summary>Recomputes the prompt of whatever the player is about.</summary>
    internal static void Refresh()
    {
        try
        {
            var ic = InteractionController.Instance;
            if (ic == null)
            {
                return;
            }

            var target = ActionInjector.Focus(ic);
            if (target != null)
            {
                target.UpdateCurrentActions();
            }
            else if (ic.lockedInInteraction != null)
            {
                ic.lockedInInteraction.UpdateCurrentActions();
            }
            else
            {
                ic.UpdateInteractionText();
            }
        }
        catch (Exception ex)
        {
            Fail(ex, "refresh");
        }
    }

    /// <summary>An action leaves the registry: stop its running effect and put its objects away.</summary>
    internal static void OnRemoved(ModAction a)
    {
        // Removing the running action cancels its long action.
        if (ReferenceEquals(LongActions.RunningAction, a))
        {
            LongActions.CancelCustom(silent: true);
        }

        // Slots are restored only while the world is ready. Otherwise OnWorldGone drops them.
        if (ActionInjector.HasInjections && GameState.WorldReady)
        {
            ActionInjector.Restore();
            Refresh();
        }
    }

    /// <summary>The world went away: the game's objects belong to it, and so do the per-action ones.</summary>
    internal static void OnWorldGone()
    {
        LongActions.OnWorldGone();
        ActionInjector.Forget();
    }

    /// <summary>
    /// The seam every patch funnels failures through: a bad handler is logged once and must
    /// never take the game with it.
    /// </summary>
    internal static void Fail(Exception ex, string where)
    {
        try
        {
            var u = Guard.Unwrap(ex);
            // The once-key is made from site and exception type, so each kind of failure is logged
            // once per site.
            Kit.Self?.Log.Once("actions:" + where + ":" + u.GetType().Name, $"Actions ({where}) failed: {u.GetType().Name}: {u.Message}\n{u.StackTrace}", LogLevel.Warning);
        }
        catch
        {
            // Nothing more can be done from here.
        }
    }
}
