/*
 * Mutable per-order record for one citizen: the game objects it drives, its timing in hours of
 * game time, strike and reaction bookkeeping, and which arrival, suspension, destination and state
 * reports have already gone out.
 */
using System;
using UnityEngine;

namespace SodApi;

/// <summary>Per-citizen state kept while an order runs.</summary>
internal sealed class OrderExec {
	internal int HumanId;
	internal Human? Human;
	internal NewAIController? Ai;
	internal NewAIGoal? Goal;
	internal nint GoalPtr;
	internal nint LastActionPtr;
	internal NewNode? Node;
	internal nint NodePtr;
	internal float StartTime;                     // game time the order began
	internal CitizenRef TargetRef;
	internal Vector3 LookPoint;
	internal bool LookAtPoint;
	/// <summary>
	/// Kept as hours of game time, unlike CitizenOrderOptions, which holds these spans as GameSpan
	/// values counted in minutes.
	/// </summary>
	internal float DurationHours, StayHours, TimeoutHours;
	internal bool Flag;
	internal int Strikes;
	internal float ArrivedTime = -1f;
	internal double LastStrike;
	internal bool SeenReaction;
	internal double ReactionDeadline;
	internal float PrevNerve = -1f;
	internal double NextCheck;
	internal bool SentArrived;
	internal bool SentSuspended;
	internal bool SentDestination;
	internal byte SentState = 255;                // none sent yet
}
