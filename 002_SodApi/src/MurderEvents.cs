/*
 * Raises murder events from hooks on the game's murder code and mirrors them across a session. On
 * the host or in solo, each hook compares a value remembered before the call with the value after,
 * raises the event locally, and forwards a packed copy on one channel; clients rebuild and raise
 * only copies sent by the host. A client's own body report instead goes to the host as kind 6,
 * where it is deduped by victim, raised and forwarded as kind 4. OnSessionChanged switches which
 * hook sets stay active, and Reset must run on world reset so bodies can be announced again.
 */
using System;
using System.Collections.Generic;
using SodApi.Net.Abstractions;

namespace SodApi;

/// <summary>The murder stream, fed by what the game does rather than by packets to the host.</summary>
/// <remarks>
/// <para>Hooks the controller picking the victim and the murderer, every phase change, and the body
/// getting reported. The host (or a solo game) raises them and forwards them to every client, which
/// replays the host's instances.</para>
/// <para>The instances ride one channel, distinguished by the first byte:
/// 1 victim picked, 2 murderer picked, 3 killed, 4 body discovered, 5 state changed, 6 a body report a
/// client sends to the host, which raises it and forwards it to every client.</para>
/// </remarks>
internal static class MurderEvents
{
    internal const string Channel = "sodapi.murders";

    private const byte KVictim = 1, KMurderer = 2, KMurdered = 3, KBody = 4, KState = 5;

    /// <summary>A body report a client sends to the host.</summary>
    private const byte KBodyReport = 6;

    /// <summary>Drops the body report dedupe when the world resets.</summary>
    internal static void Reset() => _reportedBodies.Clear();

    /// <summary>A session change re-aims the arms that need the controller's real work to forward.</summary>
    internal static void OnSessionChanged()
    {
        // Nothing changes when the role is unchanged; the first call from the offline start with
        // an offline role does nothing.
        var role = Sod.Session.Role;
        if (role == _forwarding) return;

        // The old role's hooks are turned off before the new ones are turned on, so host and
        // client sets are never active together.
        if (_forwarding == SessionRole.Host) HostForwarding.Deactivate();
        else if (_forwarding == SessionRole.Client) ClientForwarding.Deactivate();

        _forwarding = role;
        // An offline role activates neither set.
        if (role == SessionRole.Host) HostForwarding.Activate();
        else if (role == SessionRole.Client) ClientForwarding.Activate();
    }

    /// <summary>
    /// Solo and host raise events; clients only replay, and nothing runs off the main thread or
    /// without a world.
    /// </summary>
    private static bool Hosting => Evt.Live && !EvtSession.IsClient;

    /// <summary>Host events stand in for the instance (solo) and the authority (hosting).</summary>
    private static T Host<T>(T a) where T : SodEventArgs => a.Stamp(Origin.Local, PlayerRef.None, true);

    /// <summary>Sends an instance of the stream to every client, in multiplayer.</summary>
    private static void Forward(EventWire w)
    {
        // Solo games only raise locally; the reliable send to all clients is skipped.
        if (!Sod.Session.IsMultiplayer) return;
        try { KitChannels.Send(Channel, w.Bytes, Target.All, 0, true); }
        catch (Exception ex) { Evt.Fail(ex, "Murders.forward"); }
    }

    /// <summary>Looks the murder up by its id. Inactive murders are searched too.</summary>
    internal static MurderController.Murder Find(int murderId)
    {
        // Negative ids, such as the -1 a non-murder death carries, and calls off the main thread
        // or without a world find nothing.
        if (murderId < 0 || !MainThreadQueue.IsMain || !GameState.WorldReady) return null;
        try
        {
            var controller = MurderController.Instance;
            if (controller == null) return null;
            // Active murders are searched first, so an id present in both lists returns the active
            // one.
            return FindIn(controller.activeMurders, murderId)
                   ?? FindIn(controller.inactiveMurders, murderId);
        }
        catch { return null; }
    }

    private static MurderController.Murder FindIn(
        Il2CppSystem.Collections.Generic.List<MurderController.Murder> list, int id)
    {
        if (list == null) return null;
        for (int i = 0; i < list.Count; i++)
        {
            var m = list[i];
            if (m != null && m.murderID == id) return m;
        }
        return null;
    }

    /// <summary>
    /// Gives 0 for no human, which PickAfter treats as no pick.
    /// </summary>
    private static int IdOf(Human h) => h != null ? h.humanID : 0;

    /// <summary>Both pick methods start by remembering who was picked, then report the change after.</summary>
    private static void PickBefore(HookArgs a)
    {
        // Both ids are remembered because the same Before hook serves both pick methods and the
        // After hook chooses which one to compare.
        if (!Hosting) return;
        var controller = a.InstanceAs<MurderController>();
        if (controller == null) return;
        a.Remember("ev.m", IdOf(controller.currentMurderer));
        a.Remember("ev.v", IdOf(controller.currentVictim));
    }

    private static void MurdererAfter(HookArgs a) => PickAfter(a, true);
    private static void VictimAfter(HookArgs a) => PickAfter(a, false);

    private static void PickAfter(HookArgs a, bool murderer)
    {
        if (!Hosting) return;
        var controller = a.InstanceAs<MurderController>();
        if (controller == null) return;
        // A missing memory, from a Before hook that returned early, gives -1 and skips the event.
        int before = a.Recall<int>(murderer ? "ev.m" : "ev.v", -1);
        if (before < 0) return;

        var human = murderer ? controller.currentMurderer : controller.currentVictim;
        int after = IdOf(human);
        // An empty pick or the same citizen picked again raises nothing. With before 0 and after
        // 1234, the event has Previous as an invalid citizen, since FromHumanId(0) is default.
        if (after <= 0 || after == before) return;

        var args = new MurderPickedArgs { Citizen = Who.CitizenOf(human), Previous = Who.FromHumanId(before) };
        var e = murderer ? MurdererPicked : VictimPicked;
        if (e.HasSubscribers) e.Raise(Host(args));
        // Payload is two ints, the citizen then the previous one, in the order OnReceive reads
        // them.
        Forward(EventWire.Write(murderer ? KMurderer : KVictim, 8)
            .I(args.Citizen.Id).I(args.Previous.Id));
    }

    /// <summary>A kill.</summary>
    internal static void OnKilled(Human victim, Human killer, Interactable weapon,
                                  MurderController.Murder murder)
    {
        if (!Hosting) return;
        // A kill happening during another player's replay is not raised or forwarded again by the
        // host.
        if (CoopReplay.IsRemote()) return;
        var args = new MurderedArgs
        {
            MurderId = murder.murderID,
            Victim = Who.CitizenOf(victim),
            Murderer = Who.CitizenOf(murder.murderer ?? killer),
            Phase = (MurderPhase)(byte)murder.state,
            Weapon = InteractableRef.From(weapon),
            WeaponPreset = GameExtensions.PresetName(weapon),
            Room = RoomRef.From(victim.currentRoom),
            Position = victim.Position(),
        };
        if (Murdered.HasSubscribers) Murdered.Raise(Host(args));
        var p = args.Position;
        // 36 bytes are six ints and three floats, plus the preset's 4-byte length and UTF-8 bytes;
        // a 5-character ASCII preset gives 45 payload bytes, 46 with the kind byte.
        Forward(EventWire.Write(KMurdered, 36 + EventWire.StringSize(args.WeaponPreset))
            .I(args.MurderId).I(args.Victim.Id).I(args.Murderer.Id).I((int)args.Phase)
            .I(args.Weapon.Id).I(args.Room.Id).F(p.x).F(p.y).F(p.z).S(args.WeaponPreset));
    }

    private static void StateBefore(HookArgs a)
    {
        if (!Hosting) return;
        var murder = a.InstanceAs<MurderController.Murder>();
        // The state is remembered as an int so StateAfter can tell a real change from a repeated
        // set.
        if (murder != null) a.Remember("ev.s", (int)murder.state);
    }

    private static void StateAfter(HookArgs a)
    {
        if (!Hosting) return;
        var murder = a.InstanceAs<MurderController.Murder>();
        if (murder == null) return;
        int before = a.Recall<int>("ev.s", -1);
        int now = (int)murder.state;
        // Setting the same phase again, or a missing memory giving -1, raises nothing.
        if (before < 0 || before == now) return;

        var args = new MurderStateChangedArgs
        {
            MurderId = murder.murderID,
            Victim = Who.CitizenOf(murder.victim),
            Murderer = Who.CitizenOf(murder.murderer),
            Phase = (MurderPhase)(byte)now,
            Previous = (MurderPhase)(byte)before,
        };
        if (MurderStateChanged.HasSubscribers) MurderStateChanged.Raise(Host(args));
        // Five ints; the old phase is written before the new one, matching the Previous-then-Phase
        // order OnReceive reads.
        Forward(EventWire.Write(KState, 20)
            .I(args.MurderId).I(args.Victim.Id).I(args.Murderer.Id).I(before).I(now));
    }

    // --- body discovery ---

    private static void ReportBefore(HookArgs a)
    {
        // Uses Live rather than Hosting, so clients also see reports they make and can send them
        // to the host.
        if (!Evt.Live) return;
        var death = a.InstanceAs<Human.Death>();
        if (death != null) a.Remember("ev.r", death.reported);
    }

    private static void ReportAfter(HookArgs a)
    {
        if (!Evt.Live) return;
        var death = a.InstanceAs<Human.Death>();
        // The default of true treats a missing memory as already reported, so only a change from
        // unreported to reported goes on.
        if (death == null || a.Recall("ev.r", true) || !death.reported) return;

        var args = BodyArgs(death, a.Get<Human>("newFoundBy"), (BodyReport)(int)a.Get<Human.Death.ReportType>("newReportType"));
        // Solo and host raise directly, with no reporting player.
        if (!EvtSession.IsClient) { RaiseBody(args, PlayerRef.None); return; }
        // A client does not send reports made during a replay, and outside multiplayer there is no
        // host to send to.
        if (CoopReplay.IsRemote() || !Sod.Session.IsMultiplayer) return;

        try
        {
            // Six ints in the same order as kind 4 without its trailing reporter; OnClientReport
            // reads them in this order.
            KitChannels.Send(Channel, EventWire.Write(KBodyReport, 24)
                .I(args.MurderId).I(args.Victim.Id).I(args.Murderer.Id).I((int)args.Phase)
                .I(args.DiscoveredBy.Id).I((int)args.How).Bytes, Target.Host, 0, true);
        }
        catch (Exception ex) { Evt.Fail(ex, "Murders.report"); }
    }

    private static BodyDiscoveredArgs BodyArgs(Human.Death d, Human foundBy, BodyReport how)
    {
        int id = d.murder;
        // A death with no murder skips the lookup and takes its killer from the death; its phase
        // then becomes 0.
        var murder = id >= 0 ? Find(id) : null;
        return new BodyDiscoveredArgs
        {
            MurderId = id,
            Victim = Who.CitizenOf(d.GetVictim()),
            Murderer = Who.CitizenOf(murder != null ? murder.murderer : d.GetKiller()),
            Phase = (MurderPhase)(byte)(murder?.state ?? 0),
            DiscoveredBy = Who.CitizenOf(foundBy),
            How = how,
        };
    }

    /// <remarks>Deduped by victim, not per murder instance.</remarks>
    private static void RaiseBody(BodyDiscoveredArgs args, PlayerRef by)
    {
        // A victim already announced is dropped, so a second report of the same body raises and
        // forwards nothing; an invalid victim is never deduped.
        if (args.Victim.IsValid && !_reportedBodies.Add(args.Victim.Id)) return;

        if (BodyDiscovered.HasSubscribers)
            BodyDiscovered.Raise(by.IsValid ? args.Stamp(Origin.Remote, by, true) : Host(args));
        // Seven ints: the six of a client report plus the reporting player's id, which OnReceive
        // accepts only between 1 and 65535.
        Forward(EventWire.Write(KBody, 28)
            .I(args.MurderId).I(args.Victim.Id).I(args.Murderer.Id).I((int)args.Phase)
            .I(args.DiscoveredBy.Id).I((int)args.How).I(by.Id));
    }

    /// <summary>A client's report of a body: the host raises it and forwards it to every client.</summary>
    private static void OnClientReport(PlayerRef from, EventWire r)
    {
        // Fields are read in kind-6 order; murder id, murderer and phase are skipped because the
        // host rebuilds them from its own death record.
        r.I();   // murder id, unused
        var victim = CitizenRef.FromRaw(r.I());
        r.I(); r.I();
        var discoverer = CitizenRef.FromRaw(r.I());
        int how = r.I();

        Human.Death death = null;
        try
        {
            var native = victim.Native;
            if (native != null && native.isDead) death = native.death;
        }
        catch { }
        // A report for a victim the host does not see as dead is dropped.
        if (death == null) return;

        // Report kinds outside 0 to 2 fall back to 0.
        var args = BodyArgs(death, null, (BodyReport)(how is >= 0 and <= 2 ? how : 0));
        if (!args.Victim.IsValid) return;
        // The client's discoverer is applied after BodyArgs, which was given no finder.
        args.DiscoveredBy = discoverer;
        RaiseBody(args, from);
    }

    private static T Received<T>(T a, PlayerRef by = default) where T : SodEventArgs
        => a.Stamp(Origin.Remote, by, false);

    internal static void OnReceive(PlayerRef from, byte[] data)
    {
        // Messages from nobody, from this machine, or with no kind byte are dropped, as is
        // anything arriving without a live world.
        if (!from.IsValid || from.IsLocal || data == null || data.Length < 1) return;
        if (!Evt.Live) return;

        var r = EventWire.Read(data);
        // Only the host's own instances replay here.
        if (data[0] == KBodyReport)
        {
            // Body reports are handled only by a host, and may come from any client.
            if (!EvtSession.IsClient) OnClientReport(from, r);
            return;
        }
        // Every other kind is accepted only from the host.
        if (!from.IsHost) return;

        switch (data[0])
        {
            case KVictim:
            case KMurderer:
            {
                var e = data[0] == KMurderer ? MurdererPicked : VictimPicked;
                // With no subscribers the payload is left unread and nothing is raised.
                if (!e.HasSubscribers) break;
                e.Raise(Received(new MurderPickedArgs
                { Citizen = CitizenRef.FromRaw(r.I()), Previous = CitizenRef.FromRaw(r.I()) }));
                break;
            }

            case KMurdered:
                if (!Murdered.HasSubscribers) break;
                // Object initializer assignments run in the order written, so this order must
                // match the writer's field order; the three F calls read x, y and z left to right.
                var ma = new MurderedArgs
                {
                    MurderId = r.I(),
                    Victim = CitizenRef.FromRaw(r.I()),
                    Murderer = CitizenRef.FromRaw(r.I()),
                    Phase = (MurderPhase)r.I(),
                    Weapon = new InteractableRef(r.I()),
                    Room = new RoomRef(r.I()),
                    Position = new UnityEngine.Vector3(r.F(), r.F(), r.F()),
                    WeaponPreset = r.S(),
                };
                Murdered.Raise(Received(ma));
                break;

            case KBody:
                if (!BodyDiscovered.HasSubscribers) break;
                var ba = new BodyDiscoveredArgs
                {
                    MurderId = r.I(),
                    Victim = CitizenRef.FromRaw(r.I()),
                    Murderer = CitizenRef.FromRaw(r.I()),
                    Phase = (MurderPhase)r.I(),
                    DiscoveredBy = CitizenRef.FromRaw(r.I()),
                    How = (BodyReport)r.I(),
                };
                var by = r.I();
                // A reporter id outside 1 to 65535 gives no player.
                BodyDiscovered.Raise(Received(ba, by > 0 && by <= ushort.MaxValue ? new PlayerRef((ushort)by) : PlayerRef.None));
                break;

            case KState:
                if (!MurderStateChanged.HasSubscribers) break;
                var sa = new MurderStateChangedArgs
                {
                    MurderId = r.I(),
                    Victim = CitizenRef.FromRaw(r.I()),
                    Murderer = CitizenRef.FromRaw(r.I()),
                    Previous = (MurderPhase)r.I(),
                    Phase = (MurderPhase)r.I(),
                };
                MurderStateChanged.Raise(Received(sa));
                break;
        }
    }

    /// <summary>
    /// Both pick methods share PickBefore, so both ids are remembered on either call.
    /// </summary>
    internal static readonly Feature Picks = new Feature("Murders.Picks", f =>
    {
        f.Hook(typeof(MurderController), nameof(MurderController.PickNewMurderer),
            PickBefore, MurdererAfter);
        f.Hook(typeof(MurderController), nameof(MurderController.PickNewVictim),
            PickBefore, VictimAfter);
    });

    internal static readonly Feature States = new Feature("Murders.States", f =>
        f.Hook(typeof(MurderController.Murder), nameof(MurderController.Murder.SetMurderState),
            StateBefore, StateAfter, false, "newState"));

    internal static readonly Feature Reports = new Feature("Murders.Reports", f =>
        f.Hook(typeof(Human.Death), nameof(Human.Death.SetReported),
            ReportBefore, ReportAfter, false, "newFoundBy"));

    /// <summary>The victim was picked.</summary>
    internal static readonly SodEvent<MurderPickedArgs> VictimPicked =
        EventBinding.Event<MurderPickedArgs>("Murders.VictimPicked", Picks);

    /// <summary>The killer was picked.</summary>
    internal static readonly SodEvent<MurderPickedArgs> MurdererPicked =
        EventBinding.Event<MurderPickedArgs>("Murders.MurdererPicked", Picks);

    /// <summary>A murder happened. This is when it did, not when the body is found.</summary>
    internal static readonly SodEvent<MurderedArgs> Murdered =
        EventBinding.Event<MurderedArgs>("Murders.Murdered", WorldEvents.Death);

    /// <summary>A body was reported.</summary>
    internal static readonly SodEvent<BodyDiscoveredArgs> BodyDiscovered =
        EventBinding.Event<BodyDiscoveredArgs>("Murders.BodyDiscovered", Reports);

    /// <summary>A murder changed phase.</summary>
    internal static readonly SodEvent<MurderStateChangedArgs> MurderStateChanged =
        EventBinding.Event<MurderStateChangedArgs>("Murders.MurderStateChanged", States);

    /// <summary>
    /// The host set holds every feature whose hook feeds a forwarded kind; the client set holds
    /// only body reports, the one thing a client sends.
    /// </summary>
    private static readonly EventBinding HostForwarding = new(Array.Empty<Feature>(), new[] { Picks, States, Reports, WorldEvents.Death });
    private static readonly EventBinding ClientForwarding = new(Array.Empty<Feature>(), new[] { Reports });
    /// <summary>
    /// Starts offline so the first session change activates the matching set.
    /// </summary>
    private static SessionRole _forwarding = SessionRole.Offline;

    /// <summary>Victims whose body has been announced already. Single-threaded (main).</summary>
    private static readonly HashSet<int> _reportedBodies = new();
}
