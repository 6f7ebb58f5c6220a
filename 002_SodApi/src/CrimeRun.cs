namespace SodApi;

using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;

/// <summary>The crimes one mod has defined, retired together when the mod goes away.</summary>
internal sealed class ModCrimes : IDisposable
{
    /// <summary>
    /// Every read and write of the list takes a lock on the list itself, so Add and Dispose can
    /// overlap without corrupting it.
    /// </summary>
    private readonly List<ModCrime> _list = new();

    internal void Add(ModCrime c)
    {
        lock (_list) _list.Add(c);
    }

    public void Dispose()
    {
        ModCrime[] all;
        // The list is copied under the lock and retired outside it. Retire never runs while the
        // lock is held, and the array being walked stays fixed even if a crime is added meanwhile.
        lock (_list) all = _list.ToArray();
        foreach (ModCrime c in all) CrimeEngine.Retire(c);
    }
}

/// <summary>
/// A crime that has been given a scene, from staging until it ends.
/// </summary>
public sealed class CrimeRun
{
    /// <summary>
    /// Every public property reads through this field on each call. A run therefore always shows
    /// the current contents of its DTO, not values captured at construction.
    /// </summary>
    internal CrimeEngine.RunDto Data;

    /// <summary>Carried only while this run lives in this session, for <see cref="Crime"/>.</summary>
    internal ModCrime Def;

    internal CrimeRun(CrimeEngine.RunDto dto) => Data = dto;

    /// <summary>The run, in its own right.</summary>
    public string Id => Data.Id;

    /// <summary>The definition key.</summary>
    public string CrimeKey => Data.K;

    /// <summary>The definition, or null when it has been disposed or is not loaded.</summary>
    public ModCrime Crime => Def is { Disposed: false } ? Def : null;

    /// <summary>True when no loaded definition stands behind this run.</summary>
    public bool IsDormant => Crime == null;

    /// <summary>Which kind of crime it is.</summary>
    public CrimeKind Kind => (CrimeKind)Data.Kd;

    /// <summary>Where it is.</summary>
    public CrimeState State => (CrimeState)Data.St;

    /// <summary>How it ended; <see cref="CrimeEnd.None"/> while it lives.</summary>
    public CrimeEnd End => (CrimeEnd)Data.E;

    /// <summary>True while it can still be discovered or resolved.</summary>
    public bool IsOpen => State is CrimeState.Unknown or CrimeState.Discovered;

    /// <summary>The victim, or the invalid ref when there is none.</summary>
    public CitizenRef Victim => Data.V > 0 ? new CitizenRef(Data.V) : default;

    /// <summary>The doer, or the invalid ref when there is none.</summary>
    public CitizenRef Culprit => Data.C > 0 ? new CitizenRef(Data.C) : default;

    /// <summary>The witness, or the invalid ref. Most crimes have none and that is normal.</summary>
    public CitizenRef Witness => Data.W > 0 ? new CitizenRef(Data.W) : default;

    /// <summary>The scene.</summary>
    public AddressRef Scene => new(Data.S);

    /// <summary>The scene's name, kept so the case can be written even after a save moves on.</summary>
    public string SceneName => Data.SN ?? "";

    /// <summary>The case's name, kept for the same reason as <see cref="SceneName"/>.</summary>
    public string CaseName => Data.CN ?? "";

    /// <summary>The sheet, once discovered.</summary>
    public Case Case => CrimeEngine.CaseOf(this);

    /// <summary>When it happened, in game time.</summary>
    public GameDate StagedAt => GameDate.FromGameTime(Data.T0);

    /// <summary>When it was discovered, in game time. Null until discovered.</summary>
    public GameDate? DiscoveredAt => Data.T1 > 0 ? GameDate.FromGameTime(Data.T1) : null;

    /// <summary>The deadline, in game time, or null when there is none.</summary>
    public GameDate? DeadlineAt => Data.TD > 0 ? GameDate.FromGameTime(Data.TD) : null;

    /// <summary>Wrong answers, so a mod can react to being wrong.</summary>
    public int WrongAnswers => Data.A;

    /// <summary>The player who discovered it, or <see cref="PlayerRef.None"/>.</summary>
    public PlayerRef DiscoveredBy => Data.DB > 0 ? new PlayerRef((ushort)Data.DB) : PlayerRef.None;

    /// <summary>The player who answered it, or <see cref="PlayerRef.None"/>.</summary>
    public PlayerRef SolvedBy => Data.SB > 0 ? new PlayerRef((ushort)Data.SB) : PlayerRef.None;

    /// <summary>What was left at the scene.</summary>
    public IReadOnlyList<InteractableRef> LeftItems => CrimeEngine.Refs(Data.Lf);

    /// <summary>What was taken from the scene, as it was put down elsewhere.</summary>
    public IReadOnlyList<InteractableRef> TakenItems => CrimeEngine.Refs(Data.Tk);

    /// <summary>Discover it now.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Discover() => CrimeEngine.Discover(this, PlayerRef.None, fromCode: true);

    /// <summary>Same as the player's right answer.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Solve() =>
        CrimeEngine.EndRun(this, CrimeState.Solved, CrimeEnd.SolvedByCode, PlayerRef.None,
            fromCode: true);

    /// <summary>Same as the player's wrong answer.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Fail() =>
        CrimeEngine.EndRun(this, CrimeState.Failed, CrimeEnd.FailedByCode, PlayerRef.None,
            fromCode: true);

    /// <summary>Tidy it away.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Cancel() =>
        CrimeEngine.EndRun(this, CrimeState.Cancelled, CrimeEnd.Cancelled, PlayerRef.None,
            fromCode: true);

    public override string ToString() => $"CrimeRun({Id} {CrimeKey}, {State}, scene {SceneName})";
}

/// <summary>
/// Wires the crimes into the game's lifecycle.
/// </summary>
internal sealed class CrimesKitModule : IKitModule
{
    public int Order => 48;

    public void Init()
    {
        // The engine is set up before the handlers below are subscribed, so no world event can
        // reach it before Init.
        CrimeEngine.Init();

        Sod.Game.MainMenuReadyEvent.Subscribe(Kit.Self,
            _ => MurderGuard.EnsureHooks(), default(Run));
        Sod.Game.WorldReadyEvent.Subscribe(Kit.Self,
            _ =>
            {
                // On load, the murder director and the weapons check run first and the crime
                // engine's own step runs last.
                MurderDirector.OnWorldReady();
                MurderMORegistry.CheckWeaponsSold();
                CrimeEngine.OnWorldReady();
            }, default(Run));

        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self,
            _ =>
            {
                // Teardown follows the same order as setup, with the crime engine again going
                // last.
                MurderDirector.OnWorldGone();
                MurderGuard.OnWorldGone();
                CrimeEngine.OnWorldGone();
            }, default(Run));
    }
}
