/*
 * Carries out citizen-control commands, either locally when the AI runs on this machine or by
 * sending a JSON Wire message to the host over one kit channel. Do is the entry point: it rejects
 * invalid or player targets, moves work to the main thread, then chooses Exec or Send. OnReceive
 * runs on the host. It validates and rate-limits remote messages, then routes rule and edit
 * messages to CitizenRules and EditEngine and hands the rest to Exec. Exec applies the change to
 * the game Human and its AI controller.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BepInEx.Logging;
using SodApi.Net.Abstractions;
using UnityEngine;

namespace SodApi;

internal static class ControlEngine
{
    /// <summary>
    /// Action codes travel as Wire.K. Exec handles 1–13; 20 and 21 are only handled in OnReceive.
    /// </summary>
    internal const byte KKo = 1;
    internal const byte KWake = 2;
    internal const byte KRestrain = 3;
    internal const byte KRelease = 4;
    internal const byte KTrip = 5;
    internal const byte KTeleport = 6;
    internal const byte KConfine = 7;
    internal const byte KAvoid = 8;
    internal const byte KUnavoid = 9;
    internal const byte KHealth = 10;
    internal const byte KNerve = 11;
    internal const byte KNeed = 12;
    internal const byte KSpeed = 13;
    internal const byte KRules = 20;
    internal const byte KEdit = 21;

    internal const string Channel = "sodapi.citizens.control";

    /// <summary>
    /// Each remote sender may have 40 messages accepted per span of 5 on the Ticks.Now clock; extra
    /// messages are dropped.
    /// </summary>
    private const int MaxPerWindow = 40;
    private const double Window = 5d;

    /// <summary>
    /// True only while Exec's SetKO call runs; it is reset in a finally block even if that call
    /// throws.
    /// </summary>
    internal static bool OwnKnockout;

    /// <summary>
    /// Per remote player, the start of the current window and the count within it.
    /// </summary>
    private static readonly Dictionary<ushort, (double Start, int Count)> _rate = new();
    /// <summary>
    /// Each citizen's walk and run speed as first seen by KSpeed, so later multipliers are applied
    /// to these values.
    /// </summary>
    private static readonly Dictionary<int, (float Walk, float Run)> _baseSpeed = new();

    internal static void Init()
    {
        KitChannels.On(Channel, OnReceive, Kit.Self);
        NetService.AllowClientRelay(Channel);
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ =>
        {
            // Clearing on world unload keeps stored speeds and rate windows from carrying over to
            // the next world.
            _baseSpeed.Clear();
            _rate.Clear();
        }, Run.Immediate);
    }

    /// <summary>
    /// Returns false for a session-off mod or for an invalid or player target. Otherwise the result
    /// is the Exec outcome or the send result.
    /// </summary>
    internal static bool Do(ModContext mod, byte kind, CitizenRef citizen, int i = 0, params float[] f)
    {
        if (mod != null && mod.IsSessionOff) return false;
        if (!citizen.IsValid || citizen.IsPlayer) return false;

        if (!MainThreadQueue.IsMain)
        {
            // Requeues the same call on the main thread and reports true at once, before its
            // outcome is known.
            MainThreadQueue.Post(mod ?? Kit.Self, () => Do(mod, kind, citizen, i, f));
            return true;
        }

        if (CitizenGame.AiRunsHere) return Exec(kind, citizen.Id, i, f, mod);

        // A client sends the command to the host, so true here means only that the send call
        // succeeded.
        return Send(new Wire { K = kind, C = citizen.Id, I = i, F = f }, Target.Host);
    }

    internal static bool Send(Wire w, Target to)
    {
        try
        {
            return KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(w), to, 0, true);
        }
        catch (Exception ex)
        {
            // Logged once under a fixed key, so repeated send failures do not flood the log.
            Kit.Self?.Log.Once("control-send", "Citizens: a control command could not be sent: " + Guard.Unwrap(ex).Message, LogLevel.Warning);
            return false;
        }
    }

    private static void OnReceive(PlayerRef from, byte[] data)
    {
        // Drops empty messages, messages over 4096 bytes and this machine's own messages before
        // any further work.
        if (data == null || data.Length == 0 || data.Length > 4096 || from.IsLocal) return;

        if (!MainThreadQueue.IsMain)
        {
            MainThreadQueue.Post(Kit.Self, () => OnReceive(from, data));
            return;
        }

        // Only a host that runs the AI and has a ready world acts on remote commands.
        if (!Sod.Session.IsHost || !CitizenGame.AiRunsHere || !GameState.WorldReady) return;

        Wire wire;
        try
        {
            wire = JsonSerializer.Deserialize<Wire>(data);
        }
        catch
        {
            return;
        }
        if (wire == null) return;

        double now = Ticks.Now;
        // Example: the 41st message inside a window is dropped. Once 5 has elapsed since Start,
        // the next message opens a new window with a count of 1. Messages of any kind count,
        // including ones rejected later.
        if (_rate.TryGetValue(from.Id, out var rate) && now - rate.Start < Window)
        {
            if (rate.Count >= MaxPerWindow) return;
            _rate[from.Id] = (rate.Start, rate.Count + 1);
        }
        else
        {
            _rate[from.Id] = (now, 1);
        }

        if (wire.K == KRules)
        {
            // M names a registered mod of at most 128 characters. A C of 0 passes on without the
            // citizen check.
            if (string.IsNullOrEmpty(wire.M) || wire.M.Length > 128 || ModRegistry.Find(wire.M) == null) return;
            if (wire.C != 0 && !IsCitizen(wire.C)) return;
            CitizenRules.ApplyRemote(wire.M, wire.C, wire.I);
            return;
        }

        if (wire.K == KEdit)
        {
            if (!string.IsNullOrEmpty(wire.M) && IsCitizen(wire.C)) EditEngine.ApplyRemote(wire.C, wire.M);
            return;
        }

        // Other kinds need a positive id. A missing F becomes empty so Arg falls back to defaults,
        // and the null mod sends any failure to the library's log.
        if (wire.C <= 0) return;

        Exec(wire.K, wire.C, wire.I, wire.F ?? Array.Empty<float>(), null);
    }

    private static bool IsCitizen(int id)
    {
        if (id <= 0) return false;
        // Resolves the id to a Human, and rejects player bodies.
        Human human = Lookup.HumanById(id);
        return human != null && !CitizenGame.IsPlayerBody(human);
    }

    private static float Arg(float[] f, int i, float d = 0f)
    {
        // Returns the default d when the array is null or too short, or when the value is NaN or
        // infinite.
        if (f == null || f.Length <= i || float.IsNaN(f[i]) || float.IsInfinity(f[i])) return d;
        return f[i];
    }

    internal static bool Exec(byte kind, int id, int i, float[] f, ModContext mod)
    {
        Human human = CitizenRef.FromRaw(id).Native;
        if (human == null || CitizenGame.IsPlayerBody(human)) return false;
        // Dead citizens accept only a teleport.
        if (human.isDead && kind != KTeleport) return false;

        NewAIController ai = human.ai;
        try
        {
            switch (kind)
            {
                case KKo:
                {
                    if (ai == null) return false;
                    // A positive value turns on the timed flag of SetKO; 0 requests a knockout
                    // with no timer.
                    float seconds = Mathf.Clamp(Arg(f, 0), 0f, 3600f);
                    OwnKnockout = true;
                    try
                    {
                        ai.SetKO(true, human.transform.position, human.transform.forward, seconds > 0f, seconds, true, 1f);
                    }
                    finally
                    {
                        OwnKnockout = false;
                    }
                    return true;
                }
                case KWake:
                    if (ai == null) return false;
                    ai.SetKO(false, default, default, false, 0f, true, 1f);
                    return true;
                case KRestrain:
                    if (ai == null) return false;
                    ai.SetRestrained(true, Mathf.Clamp(Arg(f, 0, 60f), 1f, 3600f));
                    return true;
                case KRelease:
                    if (ai == null) return false;
                    ai.SetRestrained(false, 0f);
                    return true;
                case KTrip:
                    if (ai == null) return false;
                    ai.Trip();
                    return true;
                case KTeleport:
                {
                    NewNode node = CitizenGame.NodeNear(new Vector3(Arg(f, 0), Arg(f, 1), Arg(f, 2)));
                    if (node == null) return false;
                    human.Teleport(node, null, true, false, true);
                    return true;
                }
                case KConfine:
                    if (ai == null) return false;
                    ai.SetConfineLocation(i > 0 ? Lookup.AddressById(i) : null);
                    return true;
                case KAvoid:
                case KUnavoid:
                {
                    // Matches entries by Pointer. It adds only when the address is absent and
                    // removes only when present, and returns true either way.
                    if (ai == null || ai.avoidLocations == null) return false;
                    NewAddress address = Lookup.AddressById(i);
                    if (address == null) return false;

                    bool listed = false;
                    foreach (NewGameLocation location in ai.avoidLocations)
                    {
                        if (location != null && location.Pointer == address.Pointer)
                        {
                            listed = true;
                            break;
                        }
                    }

                    if (kind == KAvoid && !listed) ai.avoidLocations.Add(address);
                    if (kind == KUnavoid && listed) ai.RemoveAvoidLocation(address);
                    return true;
                }
                case KHealth:
                    // Example: a fraction of 0.5 with a maximumHealth of 80 sets 40. A fraction of
                    // 0 becomes 0.01, which gives 0.8.
                    human.SetHealth(Mathf.Clamp(Arg(f, 0, 1f), 0.01f, 1f) * human.maximumHealth);
                    return true;
                case KNerve:
                    human.SetNerve(Mathf.Clamp01(Arg(f, 0, 1f)) * human.maxNerve);
                    return true;
                case KNeed:
                {
                    float value = Mathf.Clamp01(Arg(f, 0, 1f));
                    switch ((CitizenNeed)(byte)i)
                    {
                        case CitizenNeed.Sleep: human.energy = value; break;
                        case CitizenNeed.Food: human.nourishment = value; break;
                        case CitizenNeed.Drink: human.hydration = value; break;
                        case CitizenNeed.Fun: human.excitement = value; break;
                        case CitizenNeed.Hygiene: human.hygiene = value; break;
                        case CitizenNeed.Bladder: human.bladder = value; break;
                        case CitizenNeed.Drunk: human.drunk = value; break;
                        default: return false;
                    }
                    return true;
                }
                case KSpeed:
                {
                    float multiplier = Mathf.Clamp(Arg(f, 0, 1f), 0.2f, 4f);
                    // Example: a base walk speed of 2 with multiplier 3 gives 6. A later
                    // multiplier of 0.5 gives 1, not 3.
                    if (!_baseSpeed.TryGetValue(id, out var baseSpeed))
                    {
                        baseSpeed = (human.movementWalkSpeed, human.movementRunSpeed);
                        _baseSpeed[id] = baseSpeed;
                    }
                    human.movementWalkSpeed = baseSpeed.Walk * multiplier;
                    human.movementRunSpeed = baseSpeed.Run * multiplier;
                    return true;
                }
                default:
                    // Codes 20 and 21 also reach this case and return false.
                    return false;
            }
        }
        catch (Exception ex)
        {
            (mod ?? Kit.Self)?.Log.Once("control-exec:" + kind,
                $"Citizens: control command {kind} failed on {human.GetCitizenName()}: {Guard.Unwrap(ex).Message}",
                LogLevel.Warning);
        }
        return false;
    }

    internal sealed class Wire
    {
        public byte K { get; set; }
        public int C { get; set; }
        public int I { get; set; }
        public float[] F { get; set; }
        public string M { get; set; }
    }
}
