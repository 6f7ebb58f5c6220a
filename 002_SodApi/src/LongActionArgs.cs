using System;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SodApi;

/// <summary>
/// What a long action event carries.
/// </summary>
public sealed class LongActionArgs : SodEventArgs
{
    /// <summary>
    /// Built only inside the library; handlers get the values already filled in.
    /// </summary>
    internal LongActionArgs()
    {
    }

    /// <summary>The player who did it.</summary>
    public PlayerRef Player { get; internal set; }

    /// <summary>What kind of long action it is.</summary>
    public LongActionKind Kind { get; internal set; }

    /// <summary>The choice's name ("Place in", "Sit", a custom action's).</summary>
    public string? Name { get; internal set; }

    /// <summary>What it was being done to, when that's an item (inert otherwise).</summary>
    public InteractableRef Target { get; internal set; }

    /// <summary>The game's object it was being done to - the object behind Target.</summary>
    public Interactable? TargetNative { get; internal set; }

    /// <summary>The door, when it was a door being opened or unlocked (inert otherwise).</summary>
    public DoorRef Door { get; internal set; }

    /// <summary>The person, when it was a person (inert otherwise).</summary>
    public CitizenRef Citizen { get; internal set; }

    /// <summary>The custom action's ModAction, when the player was doing that one.</summary>
    public ModAction? Action { get; internal set; }

    /// <summary>True when the player was doing a custom action.</summary>
    public bool IsCustom => Action != null;

    /// <summary>How far along it had got, 0 to 1.</summary>
    public float Progress { get; internal set; }

    /// <summary>How long it had gone on, in seconds.</summary>
    public double Seconds { get; internal set; }
}

/// <summary>
/// What a mod action's handlers get - the target, plus how a long action is going.
/// </summary>
public sealed class ActionContext : ActionTarget
{
    internal ActionContext(Interactable? target, ModAction? action) : base(target, action)
    {
    }

    /// <summary>Stops the running long action (on the game's thread); false when nothing was stopped.</summary>
    public bool Cancel()
    {
        // Returns false without stopping anything when no run is going or the call is off the main
        // thread.
        return IsRunning && MainThreadQueue.IsMain && LongActions.CancelCustom(false);
    }

    /// <summary>What it costs.</summary>
    public int Cost { get; internal set; }

    /// <summary>True once a handler called Fail().</summary>
    public bool IsFailed { get; private set; }

    /// <summary>True when the action is a long one.</summary>
    public bool IsLong => A != null && A.IsLong;

    /// <summary>True when the run ran its course.</summary>
    public bool IsCompleted { get; internal set; }

    /// <summary>Marks it failed (see IsFailed).</summary>
    public ActionContext Fail()
    {
        // Only sets the flag; the run goes on. Returns this so calls can be chained.
        IsFailed = true;
        return this;
    }

    /// <summary>How far along it got - 0..1.</summary>
    public float Progress { get; internal set; }

    /// <summary>How long it's been going, in seconds.</summary>
    public double Elapsed { get; internal set; }

    /// <summary>True between the start and the end of the run.</summary>
    public bool IsRunning { get; internal set; }

    /// <summary>True when the run was cancelled rather than running its course.</summary>
    public bool IsCancelled { get; internal set; }

    /// <summary>Anything a mod wants to carry from begin to finish.</summary>
    public object? Tag { get; set; }
}
