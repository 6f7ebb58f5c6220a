// SodApi — the game-facing half of the citizens API: the find-by-name lookups, the checks that say no up front, and
// the calls into NewAIController, some of which are found by reflection and can come up empty.
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using SodApi.Net.Abstractions;
using UnityEngine;

namespace SodApi;

internal static class CitizenGame
{
    // Found by reflection on first use.
    private static System.Reflection.MethodInfo _createGoal;
    private static System.Reflection.MethodInfo _investigate;
    private static System.Reflection.MethodInfo _setPersue;

    // SOD MP runs the AI on its host; a citizen ordered from a participant client would answer to nothing the code
    // here does.
    private static bool _probeBound;
    private static System.Reflection.PropertyInfo _sodMpNet;
    private static System.Reflection.PropertyInfo _sodMpRole;

    internal const string SodMpClientReason =
        "SOD MP runs the citizens' AI on the host, and this SOD MP build has no SOD API bridge to forward the order";

    // SessionData.gameTime, the game's own running clock.
    internal static float Now => SessionData.Instance != null ? SessionData.Instance.gameTime : 0f;

    // True on a SOD MP participant client. SOD MP's API (CoopMod2.Plugin.Net) is found by its names rather than
    // compiling against the assembly.
    internal static bool IsSodMpClient
    {
        get
        {
            // While this API's own session is running, its role decides, and SOD MP is not asked.
            if (SessionState.Role != SessionRole.Offline) return false;
            try
            {
                BindProbe();
                if (_sodMpNet == null || _sodMpRole == null) return false;
                var net = _sodMpNet.GetValue(null);
                var role = net == null ? null : _sodMpRole.GetValue(net);
                // The role is compared by its enum name, so no SOD MP type is needed here.
                return role != null && role.ToString() == "Client";
            }
            catch { return false; }
        }
    }

    private static void BindProbe()
    {
        // The probe does not run during the boot logos, so a call that early does not settle the
        // answer.
        if (_probeBound || GameState.Phase == GamePhase.BootLogos) return;
        // The flag is set before the search, so the search runs once. A SOD MP assembly loaded
        // after that is never seen.
        _probeBound = true;
        foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                if (asm.IsDynamic) continue;
                var t = asm.GetType("CoopMod2.Plugin", false);
                if (t == null) continue;
                _sodMpNet = t.GetProperty("Net", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                _sodMpRole = _sodMpNet?.PropertyType.GetProperty("Role", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            }
            catch { continue; }   // a module the runtime refuses to reflect over is not an answer
            // The search stops at the first assembly that defines the type without throwing.
            break;
        }
    }

    // Single-player and the host run the AI.
    internal static bool AiRunsHere => SessionState.Role != SessionRole.Client && !IsSodMpClient;

    // A human that is somebody's player character. Orders are for the people the game made.
    internal static bool IsPlayerBody(Human h)
    {
        if (h == null) return false;
        // A failed check counts as a player, so the order is refused rather than given to
        // someone's character.
        try { return h.isPlayer || h.humanID >= 200000 || Sod.Session.IsPlayer(h); }
        catch { return true; }
    }

    // The reason an order cannot run on this citizen right now; null when there is nothing against the body.
    internal static string CannotOrder(Human h)
    {
        // Checks run in this order, and the first reason that applies is the one reported.
        if (h == null) return "the citizen is not loaded on this machine";
        if (IsPlayerBody(h)) return "players cannot be given orders";
        if (h.isDead) return "the citizen is dead";
        if (h.removedFromWorld) return "the citizen was removed from the world";
        var ai = h.ai;
        if (ai == null) return "the citizen has no AI";
        if (ai.ko) return "the citizen is knocked out";
        if (ai.restrained) return "the citizen is restrained";
        return null;
    }

    // Real world position of a human, from its transform.
    internal static Vector3 PositionOf(Human h)
        => h != null ? h.transform.position : Vector3.zero;

    // The nearest navigable node to a point: the cell the point is in first, then a small ring around it. Null when
    // nothing navigable is that close. nodeMap is the game's city-wide world-node map.
    internal static NewNode NodeNear(Vector3 p)
    {
        var city = CityData.Instance;
        var pf = PathFinder.Instance;
        if (city == null || pf == null) return null;
        var map = pf.nodeMap;
        if (map == null) return null;

        var a = city.RealPosToNodeInt(p);
        if (map.TryGetValue(new Vector3(a.x, a.y, a.z), out var n) && WorldOps.Usable(n)) return n;

        NewNode best = null;
        float bestSq = float.MaxValue;
        // Rings 1 and 2 are searched. Ring 1 has 8 cells and ring 2 has 16, and a usable ring-1
        // cell always wins over any ring-2 cell.
        for (int r = 1; r <= 2 && best == null; r++)
            for (int dx = -r; dx <= r; dx++)
                for (int dz = -r; dz <= r; dz++)
                {
                    if (System.Math.Max(System.Math.Abs(dx), System.Math.Abs(dz)) != r) continue;
                    if (!map.TryGetValue(new Vector3(a.x + dx, a.y + dz, a.z), out var c) || !WorldOps.Usable(c)) continue;
                    var cp = c.position;
                    float ddx = cp.x - p.x, ddz = cp.z - p.z;
                    // Only horizontal distance counts; height is ignored.
                    float sq = ddx * ddx + ddz * ddz;
                    if (sq < bestSq) { bestSq = sq; best = c; }
                }
        return best;
    }

    // "Where" to node: a room's centre, a safe spot in an address, a building's entrance, or the node nearest a point
    // or a citizen. Returns null and a reason when there is nothing there.
    internal static NewNode ResolveNode(Human h, OrderRequest q, out string where)
    {
        switch (q.W)
        {
            case OrderRequest.WhereRoom:
            {
                var room = Lookup.RoomById(q.R);
                if (room == null) { where = $"room {q.R} is not loaded"; return null; }
                where = "room " + Lookup.RoomName(room);
                var n = WorldOps.CenterNode(room);
                if (n == null) where = "no free spot in " + where;
                return n;
            }
            case OrderRequest.WhereAddress:
            {
                var a = Lookup.AddressById(q.R);
                if (a == null) { where = $"address {q.R} is not loaded"; return null; }
                where = Lookup.LocationName(a);
                var n = h.FindSafeTeleport(a, false, true);
                // FindSafeTeleport can return a node that is not usable, so it is checked here.
                // The room and building helpers return null instead.
                if (!WorldOps.Usable(n)) { where = "no free spot in " + where; return null; }
                return n;
            }
            case OrderRequest.WhereBuilding:
            {
                var b = Lookup.BuildingById(q.R);
                if (b == null) { where = $"building {q.R} is not loaded"; return null; }
                where = "the entrance of " + Lookup.ObjectName(b);
                var n = WorldOps.EntranceNode(b);
                if (n == null) where = "no usable node at " + where;
                return n;
            }
            case OrderRequest.WherePosition:
            {
                var p = q.Point;
                where = $"({p.x:0.#}, {p.y:0.#}, {p.z:0.#})";
                var n = NodeNear(p);
                if (n == null) where = "no walkable spot at " + where;
                return n;
            }
            case OrderRequest.WherePerson:
            {
                var r = CitizenRef.FromRaw(q.T);
                var t = r.Native;
                if (t == null) { where = $"{r} is not here"; return null; }
                where = r.Name;
                // This is where the target stands now. The node does not follow the target when it
                // moves.
                var n = NodeNear(PositionOf(t));
                if (n == null) where = "no walkable spot near " + where;
                return n;
            }
            default:
                where = "nowhere";
                return null;
        }
    }

    // Anything unknown or failing counts as reachable; only a null path between two known ends is unreachable.
    internal static bool HasPath(Human h, NewNode to)
    {
        try
        {
            var pf = PathFinder.Instance;
            // A citizen between nodes is placed at the node nearest its position.
            var from = h.currentNode ?? NodeNear(PositionOf(h));
            if (pf == null || from == null || from.Pointer == to.Pointer) return true;
            return pf.GetPath(from, to, h, null) != null;
        }
        catch { return true; }
    }

    // True when the human is standing on the node (same node object, or within ~1.5 units of its position).
    internal static bool IsAt(Human h, NewNode n)
    {
        if (h == null || n == null) return false;
        var c = h.currentNode;
        if (c != null && c.Pointer == n.Pointer) return true;
        var p = PositionOf(h);
        var t = n.position;
        float dx = p.x - t.x, dz = p.z - t.z;
        // 2.25 is 1.5 squared. Offsets of dx = 1, dz = 1 give 2 and count as there; dx = 1.2, dz =
        // 1 give 2.44 and do not.
        return dx * dx + dz * dz <= 2.25f && System.Math.Abs(p.y - t.y) < 1.5f;
    }

    // NewAIController.CreateNewGoal, found by reflection. Returns null when no goal came back.
    internal static NewAIGoal CreateGoal(NewAIController ai, AIGoalPreset preset, NewNode node)
    {
        // A failed lookup stays null and is tried again on the next call.
        if (_createGoal == null)
            _createGoal = Sod.Reflect.Method(typeof(NewAIController), "CreateNewGoal", "newPreset", "newPassedNode");
        // Throwing here, rather than returning null, lets a caller tell a missing method apart
        // from a call that gave no goal.
        if (_createGoal == null) throw new System.InvalidOperationException("NewAIController.CreateNewGoal was not found on this game build");
        object r;
        try
        {
            // Arguments are matched by parameter name. node must not be null, since
            // node.gameLocation is read inside the try, and a null node removes that preset's
            // goals and rethrows.
            r = Sod.Reflect.Invoke(ai, _createGoal, (object)new
            {
                newPreset = preset, elapsedTime = 0f, delayTime = 0f, newPassedNode = node, newPassedGameLocation = node.gameLocation,
            });
        }
        catch { RemoveGoalsOf(ai, preset); throw; }
        if (r is NewAIGoal goal) return goal;
        // A goal that comes back typed as its Il2Cpp base is cast. A failed cast gives null.
        return r is Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase o ? o.TryCast<NewAIGoal>() : null;
    }

    // CreateNewGoal can throw after the goal was already made; every goal of that preset on the controller is
    // removed so none is left behind.
    private static void RemoveGoalsOf(NewAIController ai, AIGoalPreset preset)
    {
        try
        {
            var goals = ai.goals;
            var pre = preset.Pointer;
            // The loop runs backwards, so a goal that Remove takes out of the list cannot shift an
            // unvisited goal into a visited index.
            for (int i = goals.Count - 1; i >= 0; i--)
            {
                var g = goals[i];
                var p = g != null ? g.preset : null;
                if (p != null && p.Pointer == pre) g.Remove();
            }
        }
        catch { /* the state the game was in is given up with the goal, not guessed at */ }
    }

    internal static bool HasGoal(NewAIController ai, System.IntPtr goal)
    {
        var goals = ai.goals;
        if (goals == null) return false;
        for (int i = 0; i < goals.Count; i++)
            if (goals[i] != null && goals[i].Pointer == goal) return true;
        return false;
    }

    internal static bool IsCurrent(NewAIController ai, System.IntPtr goal)
    {
        var c = ai.currentGoal;
        return c != null && c.Pointer == goal;
    }

    // Retargets a goal whose target moved; a goal that is not active this tick is picked up by the tick on its own.
    internal static void Retarget(NewAIGoal goal, NewNode node)
    {
        // The passed node and location are always updated, so an inactive goal picks them up when
        // it next runs.
        goal.passedNode = node;
        goal.passedGameLocation = node.gameLocation;
        if (!goal.isActive) return;
        goal.gameLocation = node.gameLocation;
        goal.RefreshActions(false);
        goal.AITick();
    }

    internal static void Face(NewAIController ai, Human h, Vector3 point)
    {
        var t = h.transform;
        var p = t.position;
        var fwd = t.forward;
        float dx = point.x - p.x, dz = point.z - p.z;
        float dist = (float)System.Math.Sqrt(dx * dx + dz * dz);
        if (dist < 0.3f) return;      // no facing is taken standing on the spot
        float fl = (float)System.Math.Sqrt(fwd.x * fwd.x + fwd.z * fwd.z);
        // 0.985 is about the cosine of 10 degrees, so a citizen already facing within roughly 10
        // degrees is not turned. fl > 0.001 keeps a vertical forward vector from dividing by zero.
        if (fl > 0.001f && (dx * fwd.x + dz * fwd.z) / (dist * fl) > 0.985f) return;
        ai.SetFacingPosition(point);
    }

    // ---- one-shot releases ----

    // The game's undo at the point the order expired or was replaced; removing the goal that is current makes the
    // controller run the routine's own next step.
    internal static void Release(CitizenOrderKind kind, OrderExec ex, bool undo)
    {
        var ai = ex.Ai;
        var h = ex.Human;
        if (ai == null || !GameExtensions.IsAlive(h) || h.isDead) return;
        switch (kind)
        {
            case CitizenOrderKind.GoTo:
            case CitizenOrderKind.Follow:
            case CitizenOrderKind.Wait:
            case CitizenOrderKind.LookAt:
                if (ex.Goal == null || !HasGoal(ai, ex.GoalPtr)) return;
                // This is read before Remove, since afterwards the goal is no longer current.
                bool was = IsCurrent(ai, ex.GoalPtr);
                ex.Goal.Remove();
                if (was) ai.AITick(false, false);  // the routine's own next step, the game's normal tick
                break;
            case CitizenOrderKind.Investigate:
            case CitizenOrderKind.Pursue:
                if (undo) ai.ResetInvestigate();   // the game's own search reset
                break;
            case CitizenOrderKind.Flee:
                // A negative PrevNerve is taken to mean no nerve was saved, so there is nothing to
                // put back.
                if (!undo || ex.PrevNerve < 0f) return;
                h.SetNerve(ex.PrevNerve);
                ai.AITick(true, false);
                break;
        }
    }

    // The start of Flee: the game's own nerve loss with the given citizen as the cause, so the game's own reactions
    // run. Returns a reason when nothing can work on this citizen.
    internal static string StartFlee(OrderExec ex, Human from)
    {
        var h = ex.Human;
        if (h.isEnforcer && h.isOnDuty) return "on-duty officers do not flee";
        // The nerve is saved before the loss, so Release can restore it on undo.
        ex.PrevNerve = h.currentNerve;
        bool entered = h.currentNerve <= 0f;
        // The loss is ten times max nerve, and at least 10. A maxNerve of 3 loses 30, far more
        // than the citizen has.
        h.AddNerve(-(System.Math.Max(h.maxNerve, 1f) * 10f), from);
        // Nerve still above zero after that loss means the game refused it.
        if (h.currentNerve > 0f) return "the citizen is not scared (too drunk, or busy with a murder)";
        // A citizen who already had no nerve is ticked at once, so the flee is taken up without
        // waiting for the next tick.
        if (entered) ex.Ai.AITick(true, false);
        if (IsFleeing(ex.Ai)) ex.SeenReaction = true;
        return null;
    }

    // The start of Investigate: the game's own search at the point (NewAIController.Investigate, found by reflection),
    // urgent when asked. Returns a reason when it cannot start.
    internal static string StartInvestigate(OrderExec ex, Vector3 point, bool urgent)
    {
        var node = NodeNear(point);
        if (node == null) return "no walkable spot near that point";
        if (_investigate == null)
            _investigate = Sod.Reflect.Method(typeof(NewAIController), "Investigate", "newInvestigateNode", "newInvestigatePosition");
        if (_investigate == null) return "NewAIController.Investigate was not found on this game build";
        Sod.Reflect.Invoke(ex.Ai, _investigate, (object)new
        {
            newInvestigateNode = node, newInvestigatePosition = point, setHighUrgency = urgent,
        });
        ex.Node = node;
        ex.NodePtr = node.Pointer;
        if (CitizenSenses.ReactionOf(ex.Human) != CitizenReaction.None) ex.SeenReaction = true;
        return null;
    }

    // The start of Pursue: the game's own chase with the other as its target (NewAIController.SetPersueTarget, found by
    // reflection). Without attack the order ends once the chaser reaches them (OrderEngine reads the flag).
    internal static string StartPursue(OrderExec ex, Human target, bool attack)
    {
        var h = ex.Human;
        if (_setPersue == null)
            _setPersue = Sod.Reflect.Method(typeof(NewAIController), "SetPersueTarget", "newTarget");
        if (_setPersue == null) return "NewAIController.SetPersueTarget was not found on this game build";
        Sod.Reflect.Invoke(ex.Ai, _setPersue, (object)new { newTarget = target });
        if (CitizenSenses.Chases(h, target)) ex.SeenReaction = true;
        return null;
    }

    internal static bool IsFleeing(NewAIController ai)
    {
        // Fleeing is either the controller's flee flag or the routine flee goal being current,
        // compared by pointer.
        if (ai.inFleeState) return true;
        try
        {
            var g = ai.currentGoal;
            var preset = g != null ? g.preset : null;
            var flee = RoutineControls.Instance != null ? RoutineControls.Instance.fleeGoal : null;
            return preset != null && flee != null && preset.Pointer == flee.Pointer;
        }
        catch { return false; }
    }

    // A spoken line with no dialog option through the game's own speech; a shout is the loud form of the same line.
    internal static bool Say(Human h, string text, bool shout)
    {
        // Speech needs the game's text files loaded. Before that, false is returned and nothing is
        // said.
        if (h == null || string.IsNullOrEmpty(text) || !Strings.textFilesLoaded) return false;
        var sc = h.speechController;
        if (sc == null) return false;
        return DialogGame.Speak(sc, DialogGame.PutLine(text), shout);
    }

    internal static bool Bark(Human h, int bark)
    {
        if (h == null) return false;
        var sc = h.speechController;
        if (sc == null) return false;
        // The number is cast to SpeechController.Bark as given. True means only that TriggerBark
        // was called.
        sc.TriggerBark((SpeechController.Bark)bark);
        return true;
    }
}
