using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SodApi;

// =============================================================================
//  OrderEngine - the citizen orders everything else is built on.
//
//  An order is handed to the game's own pedestrian AI, which does the walking.
//  The engine times it and gives the citizen back to the game when the order
//  ends.
//
//  HOST AUTHORITY. The pedestrian AI, the goal factories and the senses live on
//  the host's machine. When a client asks for an order it sends a small message
//  and waits for the host's account of what happened, which also keeps the
//  client's copy of the order up to date.
// =============================================================================
internal static partial class OrderEngine
{
    /// <summary>
    /// Each running order is checked at most once per this interval of Ticks.Now; Poll pushes
    /// NextCheck forward by it.
    /// </summary>
    private const double CheckInterval = 0.2;
    /// <summary>
    /// A forwarded order still Pending after this long ends with NoHost.
    /// </summary>
    private const double PendingTimeout = 10.0;

    /// <summary>How long a directed hazard has to make the citizen react before it is counted as lost.</summary>
    private const double ReactionGrace = 2.0;

    /// <summary>The gap between the tries that decide an order is lost rather than blocked.</summary>
    private const double StrikeGap = 1.0;

    /// <summary>Checks a directed hazard must read as lost before the order ends.</summary>
    private const int MaxStrikes = 3;

    /// <summary>
    /// Counts only one player's active orders on the host. The 64th is still accepted; from then
    /// on, requests are refused until one ends.
    /// </summary>
    private const int MaxRemotePerPlayer = 64;

    private static readonly List<CitizenOrder> _orders = new List<CitizenOrder>();
    private static int _nextId;

    /// <summary>
    /// Pre-increment, so the first id handed out is 1.
    /// </summary>
    internal static int NextId() => ++_nextId;

    /// <summary>
    /// Only orders issued on this machine (RemotePlayer 0). The caller gets a fresh list, so ending
    /// orders while walking it is fine.
    /// </summary>
    internal static List<CitizenOrder> LocalActive()
    {
        var r = new List<CitizenOrder>();
        foreach (var o in _orders)
        {
            if (o.RemotePlayer == 0 && o.IsActive) r.Add(o);
        }
        return r;
    }

    internal static CitizenOrder Of(CitizenRef citizen)
    {
        if (!citizen.IsValid) return null;
        // A citizen can abandon one order for another, leaving a finished one for
        // an instant before it is tidied away: never read a stale record as current.
        for (var i = _orders.Count - 1; i >= 0; i--)
        {
            var o = _orders[i];
            if (o.IsActive && o.Citizen == citizen) return o;
        }
        return null;
    }

    // -------------------------------------------------------------------------

    internal static CitizenOrder Issue(ModContext mod, OrderRequest q, CitizenRef target, string what)
    {
        // Later logging and tracking use the mod, so a null caller is filed under
        // ModRegistry.Unknown.
        if (mod == null) mod = ModRegistry.Unknown;
        var citizen = CitizenRef.FromRaw(q.C);
        // The order is built before any check, so every refusal below still hands back an order
        // carrying its end reason.
        var order = new CitizenOrder(NextId(), mod, citizen, q.Kind, q.Options(), target);

        // Checks run in this order: thread, world, shared-write rule, citizen, player. A failed
        // check's warning is logged once per entry point name.
        if (!MainThreadQueue.IsMain)
        {
            mod.Log.Once("order-offmain:" + what,
                what + " must be called on the main thread; the order failed.", BepInEx.Logging.LogLevel.Warning);
            return Fail(order, CitizenOrderEnd.Refused, "called off the main thread");
        }
        if (!GameState.WorldReady)
        {
            mod.Log.Once("order-notready:" + what,
                what + " was called before the world was ready; the order failed. " +
                       "Use Sod.Game.WhenWorldReady.", BepInEx.Logging.LogLevel.Warning);
            return Fail(order, CitizenOrderEnd.Refused, "the world is not ready");
        }
        if (!SharedWrites.Allow(mod, what))
            return Fail(order, CitizenOrderEnd.Refused,
                "dropped: given from a Run.Everywhere handler of another machine's event (use Run.Authority or Run.Owner)");
        if (!citizen.IsValid)
            return Fail(order, CitizenOrderEnd.Refused, "no citizen");
        if (citizen.IsPlayer)
            return Fail(order, CitizenOrderEnd.Refused, "players cannot be given orders");

        // On a client the order is added and tracked before the send. A failed send then ends it
        // through Finish like any other order, and Poll times out one the host never answers.
        if (Sod.Session.IsClient)
        {
            order.Forwarded = true;
            order.State = CitizenOrderState.Pending;
            order.PendingSince = Ticks.Now;
            _orders.Add(order);
            Track(order);
            if (!CitizenSync.SendRequest(order, q))
                Finish(order, CitizenOrderEnd.NoHost, "the request could not be sent to the host");
            return order;
        }

        // A plain client of SOD MP does not run the citizens' AI, so there is
        // nothing here for an order to move. (A host does, and gives the order.)
        if (CitizenGame.IsSodMpClient)
            return Fail(order, CitizenOrderEnd.Refused, "SOD MP runs the citizens' AI on the host, and this SOD MP build has no SOD API bridge to forward the order");
        // HostStart may already have ended the order before throwing. The IsActive test keeps the
        // reason it gave.
        try { HostStart(order, q); }
        catch (Exception e)
        {
            // The native call threw.
            if (order.IsActive) Finish(order, CitizenOrderEnd.Refused,
                "the game rejected the order: " + Guard.Unwrap(e).Message);
            Kit.Self?.Log.Once("order-start:" + q.Kind,
                $"Citizens: starting a {q.Kind} order failed: {Guard.Unwrap(e).GetType().Name}: {Guard.Unwrap(e).Message}",
                BepInEx.Logging.LogLevel.Warning);
        }
        return order;
    }

    /// <summary>The host runs an order received from a client.</summary>
    internal static void IssueRemote(PlayerRef from, int remoteId, OrderRequest q)
    {
        var citizen = CitizenRef.FromRaw(q.C);
        // A zero q.T means the order has no target citizen.
        var target = q.T != 0 ? CitizenRef.FromRaw(q.T) : CitizenRef.None;
        // RemotePlayer is set, so Track skips this order and Finish reports its end to the client.
        var order = new CitizenOrder(NextId(), Kit.Self, citizen, q.Kind, q.Options(), target)
        { RemotePlayer = from.Id, RemoteId = remoteId };

        // Only active orders count toward the limit, so finished ones free their slot.
        int mine = 0;
        foreach (var o in _orders)
        {
            if (o.RemotePlayer == from.Id && o.IsActive) mine++;
        }

        // The per-player limit is tested first. An invalid citizen and a player both read "not a
        // citizen" to the client.
        string refusal =
            mine >= MaxRemotePerPlayer ? $"too many orders from {from.Name} (limit {MaxRemotePerPlayer})" :
            !GameState.WorldReady      ? "the host's world is not ready" :
            !citizen.IsValid           ? "not a citizen" :
            citizen.IsPlayer           ? "not a citizen" :
            // SOD MP clients cannot run orders, so there is no point installing one.
            CitizenGame.IsSodMpClient  ? "SOD MP runs the citizens' AI on the host, and this SOD MP build has no SOD API bridge to forward the order" :
            null;
        if (refusal != null)
        {
            // RemotePlayer is set, so Finish sends this refusal back to the client.
            Finish(order, CitizenOrderEnd.Refused, refusal);
            return;
        }
        try { HostStart(order, q); }
        catch (Exception e)
        {
            if (order.IsActive) Finish(order, CitizenOrderEnd.Refused,
                "the game rejected the order: " + Guard.Unwrap(e).Message);
        }
    }

    private static CitizenOrder Fail(CitizenOrder order, CitizenOrderEnd why, string detail)
    {
        Finish(order, why, detail);
        return order;
    }

    // -------------------------------------------------------------------------
    //  Starting on the host
    // -------------------------------------------------------------------------

    private static void HostStart(CitizenOrder order, OrderRequest q)
    {
        var human = order.Citizen.Native;
        // CannotOrder gives a reason or null. A missing native human is reported as CitizenGone
        // rather than Refused.
        var why = CitizenGame.CannotOrder(human);
        if (why != null)
        {
            Finish(order, human == null ? CitizenOrderEnd.CitizenGone : CitizenOrderEnd.Refused, why);
            return;
        }

        // A new order takes the citizen off any order it had. Give that one back
        // properly before the new one is put on the same AI stack.
        var previous = Of(order.Citizen);
        // This must run before the new order is added to _orders, or Of would find the new order
        // itself. Only an order with an Exec is running here and has anything to release.
        if (previous != null && previous.Exec != null)
            End(previous, CitizenOrderEnd.Replaced,
                $"replaced by {(order.RemotePlayer != 0 ? new PlayerRef(order.RemotePlayer).Name : order.Mod.Name)}'s {order.Kind} order",
                undo: true);

        // Minutes become game hours: StayFor of 90 minutes gives 1.5, and q.D of 30 gives 0.5. A
        // negative q.D counts as 0. The first check comes one CheckInterval after start.
        var ex = new OrderExec
        {
            HumanId = human.humanID,
            Human = human,
            Ai = human.ai,
            TargetRef = order.Target,
            StartTime = CitizenGame.Now,
            StayHours = (float)(order.Options.StayFor.TotalMinutes / 60.0),
            TimeoutHours = (float)(order.Options.Timeout.TotalMinutes / 60.0),
            DurationHours = (float)(Math.Max(0, q.D) / 60.0),
            Flag = q.F,
            NextCheck = Ticks.Now + CheckInterval
        };
        order.Exec = ex;
        // The order is listed before the kind-specific start, so a failed start below can go
        // through End with its Exec in place.
        _orders.Add(order);
        Track(order);

        string fail = null;
        var failAs = CitizenOrderEnd.Refused;

        switch (order.Kind)
        {
            case CitizenOrderKind.GoTo:
            case CitizenOrderKind.Follow:
            case CitizenOrderKind.Wait:
            case CitizenOrderKind.LookAt:
                fail = StartGoal(order, ex, q, out failAs);
                break;

            case CitizenOrderKind.Investigate:
                fail = CitizenGame.StartInvestigate(ex, q.Point, q.F);
                order.Destination = q.Point;
                break;

            case CitizenOrderKind.Flee:
            case CitizenOrderKind.Pursue:
            {
                var other = ex.TargetRef.Native;
                if (other == null)
                {
                    fail = "the other person is not here";
                    failAs = CitizenOrderEnd.TargetGone;
                    break;
                }
                // Native pointers are compared because two interop wrappers can stand for the same
                // game object.
                if (other.Pointer == human.Pointer)
                {
                    fail = "a citizen cannot flee from or chase itself";
                    break;
                }
                fail = order.Kind == CitizenOrderKind.Flee
                    ? CitizenGame.StartFlee(ex, other)
                    : CitizenGame.StartPursue(ex, other, q.F);
                order.Destination = CitizenGame.PositionOf(other);
                // A directed hazard has to make the citizen react; if nothing
                // happens the order ends rather than the game standing by for it.
                ex.ReactionDeadline = Ticks.Now + ReactionGrace;
                break;
            }

            default:
                fail = "unknown order";
                break;
        }

        if (fail != null)
        {
            // A failed Investigate or Pursue start ends without Release. The other kinds are given
            // back to the game's AI.
            End(order, failAs, fail, order.Kind != CitizenOrderKind.Investigate && order.Kind != CitizenOrderKind.Pursue);
            return;
        }
        // Only orders run for a client report their starting state; the client copy is still
        // Pending until this arrives.
        if (order.RemotePlayer != 0) SyncRemote(order);
    }

    /// <summary>Walk / Follow / Wait / LookAt: a goal the game's own AI steps through.</summary>
    private static string StartGoal(CitizenOrder order, OrderExec ex, OrderRequest q, out CitizenOrderEnd why)
    {
        // Any failure before the goal is created reads as Unreachable unless a case says
        // otherwise.
        why = CitizenOrderEnd.Unreachable;
        var human = ex.Human;

        NewNode node;
        switch (order.Kind)
        {
            case CitizenOrderKind.GoTo:
            {
                node = CitizenGame.ResolveNode(human, q, out string error);
                if (node == null) return error;
                if (!CitizenGame.HasPath(human, node)) return "no path to " + error;
                break;
            }
            case CitizenOrderKind.Follow:
            {
                var other = ex.TargetRef.Native;
                if (other == null) { why = CitizenOrderEnd.TargetGone; return "the person to follow is not here"; }
                if (other.Pointer == human.Pointer) { why = CitizenOrderEnd.Refused; return "a citizen cannot follow itself"; }
                node = CitizenGame.NodeNear(CitizenGame.PositionOf(other));
                if (node == null) return "no walkable spot near the person to follow";
                break;
            }
            default: // Wait, LookAt
            {
                // No destination: stand still where the citizen is.
                node = CitizenGame.NodeNear(CitizenGame.PositionOf(human));
                if (node == null) return "the citizen is not on a walkable spot";
                if (order.Kind == CitizenOrderKind.LookAt)
                {
                    // LookAt aims at q.Point only when q.W is 4. Otherwise it aims at the target
                    // citizen, who must be present.
                    ex.LookAtPoint = q.W == 4;
                    ex.LookPoint = q.Point;
                    if (!ex.LookAtPoint && ex.TargetRef.Native == null)
                    {
                        why = CitizenOrderEnd.TargetGone;
                        return "the person to look at is not here";
                    }
                }
                break;
            }
        }

        // From here on a failure means the game refused the goal, not the route.
        why = CitizenOrderEnd.Refused;
        var goal = CitizenGame.CreateGoal(ex.Ai, OrderPresets.Goal(order.Options), node);
        if (goal == null) return "the game did not accept the goal";
        ex.Goal = goal;
        // The pointers are kept beside the wrappers; IsCurrent compares against GoalPtr.
        ex.GoalPtr = goal.Pointer;
        ex.Node = node;
        ex.NodePtr = node.Pointer;
        // A point-look reports the looked-at point; every other goal reports the node it stands
        // on.
        order.Destination = (order.Kind == CitizenOrderKind.LookAt && ex.LookAtPoint) ? ex.LookPoint : node.position;

        // The game's plan behind the goal decides whether the citizen runs.
        ApplyActionTweaks(order, ex);
        // If the game's own AI has not made the goal current, the order is
        // suspended until it does.
        order.IsSuspended = !CitizenGame.IsCurrent(ex.Ai, ex.GoalPtr);
        return null;
    }

    // -------------------------------------------------------------------------
    //  Ending
    // -------------------------------------------------------------------------

    internal static bool Cancel(CitizenOrder order, CitizenOrderEnd why, string detail)
    {
        // Returns false for null or already ended orders, so callers count only orders this call
        // really stopped.
        if (order == null || !order.IsActive) return false;
        if (order.Forwarded)
        {
            // Finish locally and tell the host.
            Finish(order, why, detail);
            CitizenSync.SendCancel(order);
            return true;
        }
        End(order, why, detail, undo: true);
        return true;
    }

    /// <summary>
    /// Stops an order running on this machine and, when asked to, gives the
    /// citizen back to the game's own AI.
    /// </summary>
    internal static void End(CitizenOrder order, CitizenOrderEnd why, string detail, bool undo)
    {
        if (!order.IsActive) return;
        var ex = order.Exec;
        // Nothing is released when the world unloaded or is not ready. undo is false only for a
        // completed order.
        if (ex != null && undo && why != CitizenOrderEnd.WorldUnloaded && GameState.WorldReady)
        {
            // A release that throws is logged, and the order still finishes.
            try { CitizenGame.Release(order.Kind, ex, undo: why != CitizenOrderEnd.Completed); }
            catch (Exception e)
            {
                Kit.Self?.Log.Once("order-release:" + order.Kind,
                    $"Citizens: giving a citizen back to the game after a {order.Kind} order failed: {Guard.Unwrap(e).Message}",
                    BepInEx.Logging.LogLevel.Warning);
            }
        }
        Finish(order, why, detail);
    }

    internal static void Finish(CitizenOrder order, CitizenOrderEnd why, string detail)
    {
        // Finishing twice does nothing, so every path may call it freely.
        if (!order.IsActive) return;
        order.EndReason = why;
        order.Detail = detail ?? "";
        order.State = why == CitizenOrderEnd.Completed ? CitizenOrderState.Done
                    : why == CitizenOrderEnd.Cancelled || why == CitizenOrderEnd.Replaced
                      || why == CitizenOrderEnd.WorldUnloaded || why == CitizenOrderEnd.ModUnloaded
                        ? CitizenOrderState.Cancelled
                        : CitizenOrderState.Failed;
        order.IsSuspended = false;
        _orders.Remove(order);
        Untrack(order);
        // The report goes out while Exec is still set, so SyncRemote compares against what was
        // last sent.
        if (order.RemotePlayer != 0) SyncRemote(order);
        order.Exec = null;
        // Handlers run last, when the order is already out of every list and its state is final.
        order.FireEnded();
    }

    /// <summary>The world was left: the citizens' own records die with it, so just tidy up ours.</summary>
    internal static void OnWorldGone()
    {
        // End removes from _orders, hence the copy. Clear then drops anything End skipped as
        // inactive.
        foreach (var o in _orders.ToArray())
            End(o, CitizenOrderEnd.WorldUnloaded, "the world unloaded", undo: false);
        _orders.Clear();
    }

    internal static void OnModUnloaded(CitizenOrder o)
    {
        if (!o.IsActive) return;
        // The mod is gone: its handlers are going too, so nothing is left to hear about it.
        o.Silent = true;
        if (o.Forwarded)
        {
            Finish(o, CitizenOrderEnd.ModUnloaded, o.Mod.Name + " unloaded");
            CitizenSync.SendCancel(o);
        }
        else End(o, CitizenOrderEnd.ModUnloaded, o.Mod.Name + " unloaded", undo: true);
    }

    internal static void OnPlayerLeft(PlayerRef p)
    {
        foreach (var o in _orders.ToArray())
        {
            if (o.RemotePlayer == p.Id)
                End(o, CitizenOrderEnd.Cancelled, p.Name + " left the session", undo: true);
        }
    }

    internal static void OnSessionChanged(SessionRole role)
    {
        foreach (var o in _orders.ToArray())
        {
            // A client's forwarded order has nothing running locally, so it only finishes. A host
            // that stops hosting releases the citizens it was moving for clients.
            if (o.Forwarded && role != SessionRole.Client)
                Finish(o, CitizenOrderEnd.NoHost, "the co-op session ended");
            else if (o.RemotePlayer != 0 && role != SessionRole.Host)
                End(o, CitizenOrderEnd.Cancelled, "the co-op session ended", undo: true);
        }
    }

    internal static CitizenOrder FindForwarded(int id)
    {
        foreach (var o in _orders)
        {
            if (o.Forwarded && o.Id == id) return o;
        }
        return null;
    }

    internal static CitizenOrder FindRemote(ushort player, int remoteId)
    {
        foreach (var o in _orders)
        {
            if (o.RemotePlayer == player && o.RemoteId == remoteId) return o;
        }
        return null;
    }

    /// <summary>A client's copy is set by the host's account, not detected locally.</summary>
    internal static void ApplyUpdate(CitizenOrder o, CitizenOrderState state, CitizenOrderEnd why,
        string detail, bool arrived, bool suspended, Vector3? destination)
    {
        if (!o.IsActive) return;
        if (destination != null) o.Destination = destination.Value;
        o.IsSuspended = suspended;
        // The host can only move a client copy from Pending to Running, never back.
        if (state == CitizenOrderState.Running && o.State == CitizenOrderState.Pending) o.State = CitizenOrderState.Running;
        // Arrived fires once per order, however many updates repeat it.
        if (arrived && !o.HasArrived) { o.HasArrived = true; o.FireArrived(); }
        // Relies on every ended state sorting after Running. An end reason still saying Running is
        // reported as Overridden.
        if (state >= CitizenOrderState.Done) Finish(o, why == CitizenOrderEnd.Running ? CitizenOrderEnd.Overridden : why, detail);
    }

    private static void SyncRemote(CitizenOrder o)
    {
        var ex = o.Exec;
        var destination = o.Destination;
        // The destination is sent once, the first time it is not the zero vector; zero counts as
        // not yet known.
        bool destChange = ex != null && !ex.SentDestination && (destination.x != 0 || destination.y != 0 || destination.z != 0);
        // Only changes are sent. An ended order always reports, and without an Exec the
        // destination goes with it.
        if (ex != null && ex.SentState == (byte)o.State && ex.SentArrived == o.HasArrived
            && ex.SentSuspended == o.IsSuspended && !destChange && o.IsActive) return;
        if (ex != null)
        {
            ex.SentState = (byte)o.State;
            ex.SentArrived = o.HasArrived;
            ex.SentSuspended = o.IsSuspended;
            if (destChange) ex.SentDestination = true;
        }
        CitizenSync.SendUpdate(o, destChange || ex == null);
    }

    // -------------------------------------------------------------------------
    //  Tracking, by the mod that issued the order
    // -------------------------------------------------------------------------

    private static void Track(CitizenOrder o)
    {
        // Only local orders of mods other than SOD API appear in a mod's Citizens facet.
        if (o.RemotePlayer != 0 || o.Mod == null || o.Mod.IsSodApi) return;
        o.Mod.Citizens.Add(o);
    }

    private static void Untrack(CitizenOrder o)
    {
        if (o.RemotePlayer != 0 || o.Mod == null || o.Mod.IsSodApi) return;
        // TryGetFacet is used so untracking never creates the facet.
        if (o.Mod.TryGetFacet(out ModCitizens c)) c.Remove(o);
    }

    // -------------------------------------------------------------------------
    //  Going around
    // -------------------------------------------------------------------------

    internal static void Poll()
    {
        if (_orders.Count == 0) return;
        double now = Ticks.Now;
        // Check and End remove orders, hence the copy.
        foreach (var o in _orders.ToArray())
        {
            if (!o.IsActive) continue;
            if (o.Forwarded)
            {
                // A forwarded order is run by the host, so the only thing watched here is an
                // unanswered request.
                if (o.State == CitizenOrderState.Pending && now - o.PendingSince > PendingTimeout)
                    Finish(o, CitizenOrderEnd.NoHost, "the host did not answer (does it run SOD API?)");
                continue;
            }
            var ex = o.Exec;
            if (ex == null || now < ex.NextCheck) continue;
            // NextCheck moves forward before the world test, so an unready world is not retried
            // every frame.
            ex.NextCheck = now + CheckInterval;
            if (!GameState.WorldReady) continue;
            try { Check(o, ex, now); }
            catch (Exception e)
            {
                Kit.Self?.Log.Once("order-check:" + o.Kind,
                    $"Citizens: checking a {o.Kind} order failed and it was stopped: {Guard.Unwrap(e).GetType().Name}: {Guard.Unwrap(e).Message}",
                    BepInEx.Logging.LogLevel.Warning);
                // Give the citizen back rather than leaving it under a broken order.
                End(o, CitizenOrderEnd.Overridden, "internal error: " + Guard.Unwrap(e).Message, undo: true);
            }
            // Runs after Check so the client hears anything it changed in the same pass.
            if (o.IsActive && o.RemotePlayer != 0) SyncRemote(o);
        }
    }

    /// <summary>
    /// One look at an order running here: the citizen (and target) still there, the time limit,
    /// then per kind whether it has arrived, stayed long enough, or was dropped or lost.
    /// </summary>
    private static void Check(CitizenOrder o, OrderExec ex, double now)
    {
        var h = ex.Human;
        if (!GameExtensions.IsAlive(h) || h.removedFromWorld) { Finish(o, CitizenOrderEnd.CitizenGone, "the citizen died or left the world"); return; }
        var ai = ex.Ai;
        if (ai == null || ai.ko || ai.restrained)
        {
            End(o, CitizenOrderEnd.Overridden, ai == null ? "the citizen has no AI" : ai.ko ? "the citizen was knocked out" : "the citizen was restrained", undo: false);
            return;
        }
        if (o.State == CitizenOrderState.Pending) o.State = CitizenOrderState.Running;
        float t = CitizenGame.Now;
        if (ex.TimeoutHours > 0f && t - ex.StartTime >= ex.TimeoutHours) { End(o, CitizenOrderEnd.TimedOut, "the time limit ran out", undo: true); return; }
        Human other = null;
        if (o.Kind is CitizenOrderKind.Follow or CitizenOrderKind.Flee or CitizenOrderKind.Pursue
            || (o.Kind == CitizenOrderKind.LookAt && !ex.LookAtPoint))
        {
            other = ex.TargetRef.Native;
            if (!GameExtensions.IsAlive(other)) { End(o, CitizenOrderEnd.TargetGone, "the other person is gone", undo: true); return; }
        }
        var pos = CitizenGame.PositionOf(h);
        float reach = o.Options.Distance;

        switch (o.Kind)
        {
            case CitizenOrderKind.GoTo:
            case CitizenOrderKind.Follow:
            case CitizenOrderKind.Wait:
            case CitizenOrderKind.LookAt:
            {
                // The game dropped the goal: the order has lost the citizen.
                if (!CitizenGame.HasGoal(ai, ex.GoalPtr)) { End(o, CitizenOrderEnd.Overridden, "the citizen's own AI dropped the order", undo: false); return; }
                o.IsSuspended = !CitizenGame.IsCurrent(ai, ex.GoalPtr);
                if (o.IsSuspended) return;
                // A new action of the goal gets the order's run or walk.
                var act = ai.currentAction;
                if ((act != null ? act.Pointer : IntPtr.Zero) != ex.LastActionPtr) ApplyActionTweaks(o, ex);
                bool there;
                if (o.Kind == CitizenOrderKind.Follow)
                {
                    var at = CitizenGame.PositionOf(other);
                    var node = CitizenGame.NodeNear(at);
                    if (node != null && node.Pointer != ex.NodePtr)
                    {
                        CitizenGame.Retarget(ex.Goal, node);
                        ex.Node = node; ex.NodePtr = node.Pointer; o.Destination = node.position;
                    }
                    there = Vector3.Distance(pos, at) <= reach;
                }
                else if (o.Kind == CitizenOrderKind.GoTo) there = CitizenGame.IsAt(h, ex.Node) || Vector3.Distance(pos, o.Destination) <= reach;
                else
                {
                    if (o.Kind == CitizenOrderKind.LookAt) CitizenGame.Face(ai, h, ex.LookAtPoint ? ex.LookPoint : CitizenGame.PositionOf(other));
                    // Wait and LookAt arrive when their time bound has run.
                    there = t - ex.StartTime >= ex.DurationHours;
                }
                if (there && ex.ArrivedTime < 0f) Arrive(o, ex, t);
                // Once there, the order is done when the stay is over (zero: at once).
                if (ex.ArrivedTime >= 0f && t - ex.ArrivedTime >= ex.StayHours) End(o, CitizenOrderEnd.Completed, "", undo: true);
                return;
            }

            default:
            {
                // Investigate, Flee and Pursue hand the citizen to one of the game's reactions;
                // the order lasts while that reaction does.
                bool reacting = o.Kind switch
                {
                    CitizenOrderKind.Flee => CitizenGame.IsFleeing(ai),
                    CitizenOrderKind.Pursue => CitizenSenses.Chases(h, other),
                    _ => CitizenSenses.ReactionOf(h) != CitizenReaction.None,
                };
                if (other != null) o.Destination = CitizenGame.PositionOf(other);
                if (ex.ReactionDeadline <= 0) ex.ReactionDeadline = now + ReactionGrace;
                if (reacting)
                {
                    ex.SeenReaction = true;
                    ex.Strikes = 0;
                    // A flight has no place to reach; a search or chase arrives at its point or person.
                    bool there = o.Kind != CitizenOrderKind.Flee && Vector3.Distance(pos, o.Destination) <= reach;
                    if (there && ex.ArrivedTime < 0f)
                    {
                        Arrive(o, ex, t);
                        // A chase without attack is over on reaching the other.
                        if (o.Kind == CitizenOrderKind.Pursue && !ex.Flag) End(o, CitizenOrderEnd.Completed, "", undo: true);
                    }
                    return;
                }
                if (now < ex.ReactionDeadline || now - ex.LastStrike < StrikeGap) return;
                // No reaction: counted as lost only after MaxStrikes checks a StrikeGap apart.
                ex.LastStrike = now;
                if (++ex.Strikes < MaxStrikes) return;
                if (ex.SeenReaction) End(o, CitizenOrderEnd.Completed, "", undo: false);
                else End(o, CitizenOrderEnd.Refused, "the citizen did not react", undo: true);
                return;
            }
        }
    }

    private static void Arrive(CitizenOrder o, OrderExec ex, float t)
    {
        ex.ArrivedTime = t;
        if (o.HasArrived) return;
        o.HasArrived = true;
        o.FireArrived();
    }

    /// <summary>
    /// Sets each action of the order's goal to run or walk as the order says,
    /// and remembers the action the citizen is on.
    /// </summary>
    private static void ApplyActionTweaks(CitizenOrder o, OrderExec ex)
    {
        var goal = ex.Goal;
        if (goal == null) return;
        var actions = goal.actions;
        if (actions == null) return;
        for (int i = 0; i < actions.Count; i++)
            if (actions[i] != null) actions[i].forceRun = o.Options.Run;
        var cur = ex.Ai.currentAction;
        // IntPtr.Zero records that the citizen had no current action.
        ex.LastActionPtr = cur != null ? cur.Pointer : IntPtr.Zero;
    }
}
