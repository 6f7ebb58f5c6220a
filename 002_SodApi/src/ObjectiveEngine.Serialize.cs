/*
 * Converts case objectives and their goals to and from compact DTOs with single-letter fields, for
 * storing or sending records and rebuilding them.
 */
using UnityEngine;

namespace SodApi;

internal static partial class ObjectiveEngine
{
    internal static ObjRecDto ToDto(CaseObjective r) => new()
    {
        I = r.Id, M = r.ModId, K = r.Key, C = r.CaseName, G = GoalDto(r.Goal), A = r.ArgsValue, T = r.FallbackText,
        S = (byte)r.State, B = r.CompletedBy.Id
    };

    /// <summary>
    /// Null DTO strings become empty and null arguments an empty array.
    /// </summary>
    private static CaseObjective FromDto(ObjRecDto d) => new(d.I, d.M ?? "", d.K ?? "")
    {
        CaseName = d.C ?? "", Goal = GoalFrom(d.G), ArgsValue = d.A ?? System.Array.Empty<string>(), FallbackText = d.T
    };

    /// <summary>
    /// Shallow copy: the goal and argument array stay shared.
    /// </summary>
    private static ObjRecDto Clone(ObjRecDto d) => new() { I = d.I, M = d.M, K = d.K, C = d.C, G = d.G, A = d.A, T = d.T, S = d.S, B = d.B };

    internal static ObjGoalDto GoalDto(ObjectiveGoal g)
    {
        // Manual goals serialize as null, which GoalFrom maps back to Manual.
        if (g.Kind == ObjectiveGoalKind.Manual) return null;
        var v = g.Position;
        return new ObjGoalDto { K = (byte)g.Kind, I = g.TargetId, S = g.TargetKey, X = v.x, Y = v.y, Z = v.z, R = g.Radius };
    }

    internal static ObjectiveGoal GoalFrom(ObjGoalDto d) => d == null
        ? ObjectiveGoal.Manual
        : new ObjectiveGoal((ObjectiveGoalKind)d.K, d.I, d.S, new Vector3(d.X, d.Y, d.Z), d.R);
}
