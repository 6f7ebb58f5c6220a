using System;
using SodApi.Net.Abstractions;

namespace SodApi;

// A fire-and-forget message, typed. Direction is fixed by the call you use (ToAll / ToOthers /
// ToHost / ToPlayer). Handlers run under the endpoint's handler site; Validate is the gatekeeper.
public sealed class NetMessage<T> : NetEndpoint
{
    // Declared by who may send it: a send the declaration forbids is refused locally, and a
    // received message from the wrong side is dropped.
    public Senders Senders { get; }

    public NetDelivery Delivery { get; }

    internal NetMessage(ModNet owner, string name, Senders senders, NetDelivery delivery)
        : base(owner, name, "message")
    {
        Senders = senders;
        Delivery = delivery;
    }

    internal override string Schema => "msg " + Name + " " + NetJson.Shape(typeof(T));

    public bool ToAll(T value) => Send(value, Target.All, 0);

    public bool ToOthers(T value) => Send(value, Target.Others, 0);

    // Client -> host.
    public bool ToHost(T value) => Send(value, Target.Host, 0);

    // To one player.
    public bool ToPlayer(PlayerRef player, T value) =>
        player.IsValid && Send(value, Target.Player, player.Id);

    /// <summary>
    /// _gate only serializes writers. Handle swaps in a new handler array, and readers take the
    /// current reference without locking. A handler added during a delivery is first seen by the
    /// next one.
    /// </summary>
    private readonly object _gate = new object();
    private Func<PlayerRef, T, bool>? _validate;
    private Action<PlayerRef, T>[] _handlers = Array.Empty<Action<PlayerRef, T>>();

    // `from` is the peer this came from.
    public NetMessage<T> Handle(Action<PlayerRef, T> handler)
    {
        if (handler == null) { return this; }
        lock (_gate)
        {
            Action<PlayerRef, T>[] n = new Action<PlayerRef, T>[_handlers.Length + 1];
            Array.Copy(_handlers, n, _handlers.Length);
            n[_handlers.Length] = handler;
            _handlers = n;
        }

        return this;
    }

    // The same, for a handler that does not care who sent it.
    public NetMessage<T> Handle(Action<T> handler)
    {
        if (handler != null)
        {
            return Handle((PlayerRef _, T v) => handler(v));
        }

        return this;
    }

    // Gatekeeper: consulted before any handler, per received message. false => the whole
    // message is rejected. Leave it out if every received message is acceptable.
    public NetMessage<T> Validate(Func<PlayerRef, T, bool> check)
    {
        // Replaces any earlier check; only one gatekeeper per message, and null removes it.
        _validate = check;
        return this;
    }

    private bool Send(T value, Target target, ushort player)
    {
        if (!Mod.IsActive) { return false; }

        // This refusal applies only to a networked client; offline or unnetworked, a host-only
        // message may still be sent and delivered locally.
        bool networked = SessionState.Role == SessionRole.Client && NetGate.Networked(Mod);
        if (Senders == Senders.Host && networked)
        {
            Mod.Log.Once("net-senders:" + Name,
                $"Message '{Name}' may only be sent by the host; a client's send was refused.",
                BepInEx.Logging.LogLevel.Warning);
            return false;
        }

        // Refused only in a real session; a host without one can still send a clients-only message
        // to itself.
        if (Senders == Senders.Clients && SessionState.Role == SessionRole.Host && NetService.HasRealSession)
        {
            Mod.Log.Once("net-senders:" + Name,
                $"Message '{Name}' may only be sent by clients; the host's send was refused.",
                BepInEx.Logging.LogLevel.Warning);
            return false;
        }

        if (!NetJson.TrySerialize(value, out byte[]? payload, out string error))
        {
            Mod.Log.Once("net-ser:" + Name,
                $"Message '{Name}' could not be serialized and was not sent: {error}",
                BepInEx.Logging.LogLevel.Warning);
            return false;
        }

        // The limit is on the serialized payload: 65536 bytes passes, 65537 is refused.
        if (payload!.Length > 65536)
        {
            Mod.Log.Once("net-size:" + Name,
                $"Message '{Name}' is {payload.Length} bytes; the limit is {65536}. " +
                "It was not sent.", BepInEx.Logging.LogLevel.Warning);
            return false;
        }

        return NetService.SendFromLocal(
            this, target, player, (Delivery)Delivery, payload!, 0,
            bytes => DeliverBytes(bytes, SessionState.LocalId, false));
    }

    private void DeliverBytes(byte[] payload, ushort from, bool mirror)
    {
        if (!NetJson.TryDeserialize(payload, out T value, out string error))
        {
            Drop("undecodable: " + error);
            return;
        }

        Deliver(from, value, mirror);
    }

    internal override void OnFrame(in NetReceived r)
    {
        if (!NetJson.TryDeserialize(r.Payload, out T value, out string error))
        {
            Drop("undecodable: " + error);
            return;
        }

        FrameHeader h = r.Header;
        // Broadcasts (All/Others) are applied as mirrored, under the remote sender's identity.
        bool echo = h.Target == Target.All || h.Target == Target.Others;
        // In loopback, origin 2 is exempt from the host-only check below.
        bool loopback = NetService.IsLoopback && r.Origin == 2;

        if (r.FromClient)
        {
            // A host-only message from a client is dropped before the gatekeeper runs.
            if (Senders == Senders.Host && !loopback)
            {
                Drop($"player {r.Origin} sent a host-only message");
                return;
            }

            // The gatekeeper runs before anything is delivered or forwarded.
            if (!RunCheck(_validate, new PlayerRef(r.Origin), value))
            {
                Drop($"rejected by Validate (from player {r.Origin})");
                return;
            }

            // Anything not addressed to the host alone is forwarded to the other peers.
            if (h.Target != Target.Host && Mod.Coop != CoopPolicy.HostOnly)
            {
                NetService.Forward(Mod, in r, true);
            }

            // The host runs the handlers unless the message names another single player.
            if (h.Target != Target.Player || h.Player == SessionState.LocalId)
            {
                Deliver(r.Origin, value, echo);
            }

            return;
        }

        // From the host side: the declared sender is checked here as well.
        if (Senders == Senders.Clients && r.Origin == 1)
        {
            Drop("host sent a clients-only message");
            return;
        }

        if (Senders == Senders.Host && r.Origin != 1)
        {
            Drop($"player {r.Origin} sent a host-only message");
            return;
        }

        Deliver(r.Origin, value, echo);
    }

    private void Deliver(ushort from, T value, bool mirror)
    {
        // A HostOnly mod never runs handlers on a client.
        if (Mod.Coop == CoopPolicy.HostOnly && SessionState.Role == SessionRole.Client) { return; }

        Action<PlayerRef, T>[] handlers = _handlers;
        if (handlers.Length == 0) { return; }

        var p = new PlayerRef(from);
        IDisposable? identity = null;
        if (mirror)
        {
            ExecScope.EnterMirror("Net message " + Name);
            identity = NetService.BeginApplyRemote(from);
        }

        try
        {
            foreach (Action<PlayerRef, T> h in handlers)
            {
                HandlerSite.Invoke(h, p, value);
            }
        }
        finally
        {
            // Dispose errors are swallowed so ExitMirror always pairs with EnterMirror.
            try { identity?.Dispose(); } catch { }
            if (mirror) { ExecScope.ExitMirror(); }
        }
    }
}
