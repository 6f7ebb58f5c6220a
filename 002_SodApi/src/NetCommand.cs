/*
 * Sends a typed command from the local player to the host, and on the host decodes it, runs the
 * optional Validate check, then runs every registered handler. Send stops early and returns false
 * if the mod is inactive, the shared-write gate refuses, serialization fails, the payload is over
 * 65536 bytes, or a client knows the host lacks the mod. Otherwise NetService sends it. OnFrame is
 * the path for frames received from clients. Handlers live in an array that is replaced, never
 * changed in place, so Run walks whatever array it read when it started.
 */
using System;
using SodApi.Net.Abstractions;

namespace SodApi;

// A command: one player tells the HOST to do something. A command only ever goes to the host;
// the host runs its Validate and then the handlers.
public sealed class NetCommand<T> : NetEndpoint
{
    internal NetCommand(ModNet owner, string name)
        : base(owner, name, "command")
    {
    }

    internal override string Schema => "cmd " + Name + " " + NetJson.Shape(typeof(T));

    // Sends the command to the host. A command the host's Validate refuses is dropped quietly.
    public bool Send(T value)
    {
        if (!Mod.IsActive) { return false; }

        if (!SharedWrites.Allow(Mod, "command " + Name)) { return false; }

        if (!NetJson.TrySerialize(value, out byte[]? payload, out string error))
        {
            Mod.Log.Once("net-ser:" + Name,
                $"Command '{Name}' could not be serialized and was not sent: {error}",
                BepInEx.Logging.LogLevel.Warning);
            return false;
        }

        if (payload!.Length > 65536)
        {
            Mod.Log.Once("net-size:" + Name,
                $"Command '{Name}' is {payload.Length} bytes; the limit is {65536}. " +
                "It was not sent.", BepInEx.Logging.LogLevel.Warning);
            return false;
        }

        // Refused when the host is known not to run this mod.
        if (SessionState.Role == SessionRole.Client && NetGate.Networked(Mod))
        {
            // Peer 1 is the host, matching the origin checks in NetMessage. A null answer means
            // "not known yet", and the send goes ahead; only a definite false stops it.
            bool? has = Handshake.PeerHasMod(1, Mod);
            if (has == false)
            {
                Mod.Log.Once("net-nohost:" + Name,
                    $"Command '{Name}' was not sent: the host does not run {Mod.Name}.",
                    BepInEx.Logging.LogLevel.Warning);
                return false;
            }
        }

        // The callback covers local delivery. It decodes the bytes again and runs them as
        // SessionState.LocalId, so a host's own command goes through the same Validate and
        // handlers as a remote one.
        return NetService.SendFromLocal(
            this, Target.Host, 0, Delivery.ReliableOrdered, payload!, 0, bytes =>
            {
                if (NetJson.TryDeserialize(bytes, out T decoded, out string decodeError))
                {
                    Run(SessionState.LocalId, decoded);
                }
                else
                {
                    Drop("undecodable: " + decodeError);
                }
            });
    }

    private readonly object _gate = new object();
    private Func<PlayerRef, T, bool>? _validate;
    private Action<PlayerRef, T>[] _handlers = Array.Empty<Action<PlayerRef, T>>();

    public NetCommand<T> Validate(Func<PlayerRef, T, bool> check)
    {
        _validate = check;
        return this;
    }

    public NetCommand<T> Handle(Action<PlayerRef, T> handler)
    {
        if (handler == null) { return this; }
        lock (_gate)
        {
            // Copy-on-write: a new array one slot longer is swapped in under the lock, so a Run
            // already looping over the old array is unaffected.
            Action<PlayerRef, T>[] n = new Action<PlayerRef, T>[_handlers.Length + 1];
            Array.Copy(_handlers, n, _handlers.Length);
            n[_handlers.Length] = handler;
            _handlers = n;
        }

        return this;
    }

    public NetCommand<T> Handle(Action<T> handler)
    {
        if (handler != null)
        {
            return Handle((PlayerRef _, T v) => handler(v));
        }

        return this;
    }

    internal override void OnFrame(in NetReceived r)
    {
        // Frames sent by the host, or addressed anywhere but the host, are never commands and are
        // dropped.
        if (!r.FromClient || r.Header.Target != Target.Host)
        {
            Drop("command not addressed to the host");
            return;
        }

        if (!NetJson.TryDeserialize(r.Payload, out T value, out string error))
        {
            Drop("undecodable: " + error);
            return;
        }

        Run(r.Origin, value);
    }

    private void Run(ushort from, T value)
    {
        var p = new PlayerRef(from);
        // With no check set, this passes. A check that throws counts as a rejection.
        if (!RunCheck(_validate, p, value))
        {
            Drop($"rejected by Validate (from player {from})");
            return;
        }

        foreach (Action<PlayerRef, T> handler in _handlers)
        {
            HandlerSite.Invoke(handler, p, value);
        }
    }
}
