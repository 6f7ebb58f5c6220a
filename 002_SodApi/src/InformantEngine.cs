/*
 * Keeps the informant networks that mods declare, records in a per-world save slot which player
 * owns which citizen in each network, and turns the world clock into wage charges and tips.
 * Declare registers a network together with its phone script and recruit dialog line, and installs
 * the computer app once. Clients send recruit and dismiss requests over a reliable channel to the
 * host. The host checks them and writes the slot through HostRecruit, HostDismiss and Drop. Tick
 * acts once per new in-game hour: it drops dead informants, charges wages and rolls tips, which
 * Deliver stores and then rings or notifies. The write paths call _slot.Update without a null
 * check, so Init must run before any host operation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SodApi.Net.Abstractions;
using TMPro;
using UnityEngine;

namespace SodApi;

/// <summary>Freelance contacts who feed you tips, for a wage. Citizens are recruited through a
/// dialog line; the host alone records which player owns each informant (saved per world),
/// charges wages once per in-game day and rolls tips from the network's declared functions.
/// A tip reaches its owner as a phone call when the network delivers by phone, otherwise as a
/// notification, and every tip is kept for the 'Informants' computer app.</summary>
internal static class InformantEngine
{
    /// <summary>
    /// Registered networks keyed "modId/id", compared case-insensitively; every access takes a lock
    /// on this dictionary.
    /// </summary>
    private static readonly Dictionary<string, InformantNetwork> _nets = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Created in Init and null before it; the read helpers use ?. while the write paths do not.
    /// </summary>
    private static SaveSlot<State> _slot;
    private const string Channel = "sodapi.informants";
    /// <summary>
    /// Per owner, tips beyond this count are trimmed oldest-first in Deliver.
    /// </summary>
    private const int MaxTipsPerPlayer = 40;
    /// <summary>
    /// Set on the first Declare so the computer app is installed only once.
    /// </summary>
    private static bool _ui;
    /// <summary>
    /// Peer id to the Ticks.Now value of that peer's last accepted message, for the one-second
    /// limit in OnReceive.
    /// </summary>
    private static readonly Dictionary<ushort, double> _rate = new();
    private static readonly System.Random _rng = new();
    /// <summary>
    /// Last in-game hour Tick acted on; -1 means unset and is restored on world unload.
    /// </summary>
    private static long _lastHour = -1;

    /// <summary>
    /// Wire request: O is "recruit" or "dismiss", N the network key, C the raw citizen id.
    /// </summary>
    private sealed class Msg
    {
        public string O { get; set; } = ""; public string N { get; set; } = ""; public int C { get; set; }
    }
    // Citizen ids as raw ints around the JSON boundary, rebuilt through CitizenRef.FromRaw.
    internal sealed class InfDto { public int C { get; set; } public long D { get; set; } public int T { get; set; } public long W { get; set; } }
    /// <summary>
    /// Stored tip: N network key, C raw citizen id, D day index, T the text packed by
    /// NewsEngine.Pack.
    /// </summary>
    internal sealed class TipDto
    {
        public string N { get; set; } = ""; public int C { get; set; } public long D { get; set; }
        public Dictionary<string, string> T { get; set; } = new();
    }

    /// <summary>
    /// Owner keys come from WorkEngine.KeyOf and map back to players through WorkEngine.PlayerOf.
    /// </summary>
    internal sealed class State
    {
        public Dictionary<string, Dictionary<string, List<InfDto>>> Nets { get; set; } = new(); // net -> ownerKey -> infs
        public Dictionary<string, List<TipDto>> Tips { get; set; } = new();                    // ownerKey -> tips
    }

    /// <summary>
    /// Builds text with English as the base and a Russian variant.
    /// </summary>
    private static LocalizedText T(string en, string ru) => new(en, ("Russian", ru));

    internal static void Init()
    {
        // The slot has to exist before the tick or the channel handler can touch state, so it is
        // created first.
        _slot = Kit.Self.Save.Slot<State>("informants", static () => new State());
        KitChannels.On(Channel, OnReceive, Kit.Self);
        Kit.Self.Ticks.Every(5, "Informants", Tick);
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => { _lastHour = -1; });
    }

    // ---------------- declare ----------------

    internal static InformantNetwork Declare(ModContext mod, string id, LocalizedText name,
        Action<InformantBuilder> configure)
    {
        var key = mod.Id + "/" + id;
        // A repeated Declare with the same mod and id returns the first network and skips
        // configure.
        lock (_nets)
            if (_nets.TryGetValue(key, out var existing))
                return existing;                               // same-thread re-declare convergence
        var n = new InformantNetwork(mod, id, name);
        configure?.Invoke(new InformantBuilder(n));
        // {tip} is filled from the dictionary passed to Ring in Deliver; an unanswered call falls
        // back to a notification.
        n.PhoneScript = PhoneEngine.Declare(mod, "informant." + id, s => s
            .Caller(T("Informant", "Информатор")).Say(T("It's {caller}. Got something for you.", "Это {caller}. Есть кое-что для вас."))
            .Say(new LocalizedText("{tip}")).Choice("thanks", T("Good work.", "Хорошая работа.")).OnMissed(e => FallbackNotify(n, e)));
        InstallDialog(n);
        // The network is stored only after configure, the phone script and the dialog are in
        // place.
        lock (_nets) _nets[key] = n;
        if (!_ui) { _ui = true; InstallApp(); }
        return n;
    }

    internal static InformantNetwork Find(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        lock (_nets) return _nets.TryGetValue(key, out var n) ? n : null;
    }

    internal static List<InformantNetwork> All() { lock (_nets) return new List<InformantNetwork>(_nets.Values); }

    /// <summary>
    /// A null network counts as not live, so callers can pass the result of Find straight in.
    /// </summary>
    private static bool Live(InformantNetwork n) => n != null && !n.Mod.IsDisabled && !n.Mod.IsSessionOff;

    // ---------------- state reads ----------------

    private static Dictionary<string, List<InfDto>> Net(State s, InformantNetwork n) =>
        s != null && s.Nets.TryGetValue(n.Key, out var m) ? m : null;

    /// <summary>
    /// Returns an empty list when the slot, the network or the owner entry is missing.
    /// </summary>
    internal static List<CitizenRef> Of(InformantNetwork n, PlayerRef p)
    {
        var outList = new List<CitizenRef>();
        var net = Net(_slot?.Value, n);
        if (net != null && net.TryGetValue(WorkEngine.KeyOf(p), out var infs))
            foreach (var d in infs) outList.Add(CitizenRef.FromRaw(d.C));
        return outList;
    }

    /// <summary>
    /// Scans every owner of this network and returns the first one listing the citizen; an invalid
    /// citizen gives null.
    /// </summary>
    internal static string OwnerKey(InformantNetwork n, CitizenRef c)
    {
        var net = Net(_slot?.Value, n);
        if (net is null || !c.IsValid) return null;
        foreach (var kv in net)
            foreach (var d in kv.Value)
                if (d.C == c.Id) return kv.Key;
        return null;
    }

    /// <summary>
    /// Returns the first network in All() order that has the citizen, or null.
    /// </summary>
    internal static InformantNetwork NetworkOf(CitizenRef c)
    {
        foreach (var n in All()) if (OwnerKey(n, c) != null) return n;
        return null;
    }

    /// <summary>
    /// Walks the stored list backwards, so the result is newest first; null entries are skipped.
    /// </summary>
    internal static List<InformantTip> Tips(PlayerRef p)
    {
        var outList = new List<InformantTip>();
        var box = _slot?.Value;
        if (box != null && box.Tips.TryGetValue(WorkEngine.KeyOf(p), out var ts))
            for (var i = ts.Count - 1; i >= 0; i--) if (ts[i] != null) outList.Add(new InformantTip(ts[i]));
        return outList;
    }

    /// <summary>Hireable: a living NPC that is not a player and passes the network's own
    /// recruit check, if it declares one.</summary>
    private static bool Recruitable(InformantNetwork n, CitizenRef c)
    {
        try
        {
            // Reading the native citizen may throw, and a throw counts as not hireable.
            var native = c.Native;
            if (native == null || native.isPlayer || native.isDead || Sod.Session.IsPlayer(native)) return false;
        }
        catch { return false; }
        if (n.CanRecruit is null) return true;
        // The citizen is hireable only when the mod's check runs through and returns true.
        return n.Mod.Site($"Informants {n.Id} recruitable").TryInvoke(() => n.CanRecruit(c), out var ok) && ok;
    }

    // ---------------- dialog ----------------

    /// <summary>Adds the recruit line to citizen dialogs: offered while the network is live, the
    /// citizen is unowned and hireable, the player is under the network's cap and meets its
    /// requirement.</summary>
    private static void InstallDialog(InformantNetwork n)
    {
        var pitch = n.PitchText ?? T("I could use someone who keeps their eyes open.",
                                     "Мне нужен человек, который держит глаза открытыми.");
        Sod.Content.Dialog(n.Mod, "informant." + n.Id + ".recruit", pitch)
            .When(t =>
            {
                // Any network whose mod is off hides the line, as does a world that is not ready.
                if (!Live(n) || !GameState.WorldReady) return false;
                var c = t.Citizen;
                if (OwnerKey(n, c) != null || !Recruitable(n, c)) return false;
                // The cap is counted against the local player's informants in this network.
                if (Of(n, PlayerRef.Local).Count >= n.MaxValue) return false;
                return n.PlayerCan is null ||
                    (n.Mod.Site($"Informants {n.Id} requires").TryInvoke(() => n.PlayerCan(PlayerRef.Local), out var ok) && ok);
            })
            .Cost(n.PriceValue)
            .Priority(3)
            .OnChosen(ctx =>
            {
                var c = ctx.Citizen;
                // Without AgreeText, the reply quotes the daily wage, resolved in the current
                // language when shown.
                ctx.Reply(n.AgreeText ?? new LocalizedText(() =>
                    string.Format(T("{0} a day and you didn't hear it from me.", "{0} кр. в день, и вы этого не слышали.").Resolve(), n.WageValue)));
                ctx.Then(() =>
                {
                    // The host applies the hire directly; a client sends the request and the host
                    // checks everything again.
                    if (Sod.Session.IsAuthority) HostRecruit(n, c, PlayerRef.Local, byCode: false);
                    else Send(new Msg { O = "recruit", N = n.Key, C = c.Id });
                });
            });
    }

    /// <summary>Player-side dismissal: applied directly on the host, otherwise sent to it.</summary>
    internal static bool RequestDismiss(InformantNetwork n, CitizenRef c)
    {
        if (!GameState.WorldReady) return false;
        if (Sod.Session.IsAuthority) return HostDismiss(n, c, onlyOwner: null);
        return Send(new Msg { O = "dismiss", N = n.Key, C = c.Id });
    }

    // ---------------- transport + host ops ----------------

    private static bool Send(Msg m)
    {
        // True means the message was handed to the channel, not that the host applied it; a throw
        // while serializing or sending gives false.
        try { return KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(m),
            Target.Host, 0, reliable: true); }
        catch { return false; }
    }

    /// <summary>Host side of the channel: rate-limits each peer, then applies its recruit or
    /// dismiss request.</summary>
    private static void OnReceive(PlayerRef from, byte[] data)
    {
        // Oversized payloads, the host's own messages and any receiver that is not the host are
        // ignored.
        if (data is null || data.Length > 1024 || from.IsLocal || !Sod.Session.IsHost) return;
        // Re-posted so that the rate map and the slot are only touched on the main thread.
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => OnReceive(from, data)); return; }
        var now = Ticks.Now;                                 // per-player rate limit (1 s):
        // Example: after an accepted message at 9.5, one at 10.2 is dropped and one at 10.6 is
        // accepted; a dropped message leaves the stored time unchanged.
        if (_rate.TryGetValue(from.Id, out var last) && now - last < 1.0) return;   // a flooding peer
        _rate[from.Id] = now;                                // cannot churn writes / rebroadcast.
        Msg m;
        try { m = JsonSerializer.Deserialize<Msg>(data); } catch { return; }
        var n = Find(m?.N);
        // Requests for unknown or disabled networks are ignored.
        if (m is null || !Live(n)) return;
        var c = CitizenRef.FromRaw(m.C);
        // A dismiss from a peer is limited to informants owned by that peer's key.
        if (m.O == "recruit") HostRecruit(n, c, from, byCode: false);
        else if (m.O == "dismiss") HostDismiss(n, c, WorkEngine.KeyOf(from));
    }

    internal static bool HostRecruit(InformantNetwork n, CitizenRef c, PlayerRef p, bool byCode)
    {
        // Off the main thread the call is queued and reports true before any check has run.
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(n.Mod, () => HostRecruit(n, c, p, byCode)); return true; }
        if (!Sod.Session.IsAuthority || !GameState.WorldReady || !Live(n) || !c.IsValid) return false;
        // A citizen has at most one owner within a network.
        if (OwnerKey(n, c) != null || !Recruitable(n, c)) return false;     // one writer, one owner
        // Per-player cap for this network.
        if (Of(n, p).Count >= n.MaxValue) return false;
        var key = WorkEngine.KeyOf(p);
        var today = Sod.Time.Now.DayIndex;
        _slot.Update(s =>
        {
            if (!s.Nets.TryGetValue(n.Key, out var net)) s.Nets[n.Key] = net = new Dictionary<string, List<InfDto>>();
            if (!net.TryGetValue(key, out var list)) net[key] = list = new List<InfDto>();
            // D and W both start at today, so no wage is due until the day index moves on; T
            // counts delivered tips.
            list.Add(new InfDto { C = c.Id, D = today, W = today });
            return s;
        });
        Tell(p, new LocalizedText(() =>
            string.Format(T("{0} now works for you ({1}).", "{0} теперь работает на вас ({1}).").Resolve(), c.Name, n.Name.Resolve())), NotifyStyle.Success);
        Fire(n, n.RecruitedFn, n.RecruitedEvent, c, p, "", "recruited");
        return true;
    }

    /// <summary>
    /// A null onlyOwner lets the host dismiss an informant whatever its owner.
    /// </summary>
    private static bool HostDismiss(InformantNetwork n, CitizenRef c, string onlyOwner)
    {
        var owner = OwnerKey(n, c);
        if (owner is null || (onlyOwner != null && owner != onlyOwner)) return false;
        Drop(n, owner, c.Id);
        return true;
    }

    /// <summary>
    /// Removes every entry for the citizen under that owner, deletes the owner when its list
    /// empties, then fires the lost hooks.
    /// </summary>
    private static void Drop(InformantNetwork n, string owner, int citizen)
    {
        _slot.Update(s =>
        {
            var net = Net(s, n);
            if (net != null && net.TryGetValue(owner, out var list))
            {
                list.RemoveAll(i => i.C == citizen);
                if (list.Count == 0) net.Remove(owner);
            }
            return s;
        });
        var p = WorkEngine.PlayerOf(owner);
        Fire(n, n.LostFn, n.LostEvent, CitizenRef.FromRaw(citizen), p, "", "lost");
    }

    /// <summary>Hand a tip from an informant to its owner (host only).</summary>
    internal static bool HostTip(InformantNetwork n, CitizenRef c, LocalizedText text)
    {
        // Host only; a null text is rejected.
        if (!Sod.Session.IsAuthority || !GameState.WorldReady || text is null) return false;
        var owner = OwnerKey(n, c);
        if (owner is null) return false;
        Deliver(n, owner, c, text);
        return true;
    }

    private static void Deliver(InformantNetwork n, string owner, CitizenRef c, LocalizedText text)
    {
        var today = Sod.Time.Now.DayIndex;
        // Packed once and used both for the stored tip and for the notification text.
        var packed = NewsEngine.Pack(text);
        _slot.Update(s =>
        {
            if (!s.Tips.TryGetValue(owner, out var ts)) s.Tips[owner] = ts = new List<TipDto>();
            ts.Add(new TipDto { N = n.Key, C = c.Id, D = today, T = packed });
            // Example: with 41 tips stored, index 0 is removed, leaving the 40 newest.
            if (ts.Count > MaxTipsPerPlayer) ts.RemoveRange(0, ts.Count - MaxTipsPerPlayer);
            var net = Net(s, n);
            if (net != null && net.TryGetValue(owner, out var list))
                foreach (var i in list) if (i.C == c.Id) i.T++;
            return s;
        });
        var p = WorkEngine.PlayerOf(owner);
        // Resolved once for the phone call and the event.
        var flat = text.Resolve();
        // The call is used only when the network's delivery flag includes Phone and the owner
        // resolves to a valid player. Otherwise a valid owner gets a notification. In either case
        // the tip stays stored and the tipped event fires.
        if ((n.DeliveryValue & TipDelivery.Phone) != 0 && p.IsValid && n.PhoneScript != null)
        {
            n.PhoneScript.Ring(p, c, new Dictionary<string, string> { ["tip"] = flat, ["net"] = n.Key });
        }
        else if (p.IsValid)
        {
            Tell(p, new LocalizedText(() =>
                string.Format(T("Tip from {0}: {1}", "Наводка от {0}: {1}").Resolve(), c.Name, NewsEngine.Pick(packed))), NotifyStyle.Info);
        }
        Fire(n, null, n.TippedEvent, c, p, flat, "tipped");
    }

    /// <summary>
    /// The missed-call note points to the app because the tip was already stored before the call
    /// rang.
    /// </summary>
    private static void FallbackNotify(InformantNetwork n, PhoneArgs e)
    {
        Tell(e.Player, new LocalizedText(() =>
            string.Format(T("Missed call from {0}. The tip is in the Informants app.",
                            "Пропущенный звонок от {0}. Наводка есть в приложении «Информаторы».").Resolve(), e.Caller.Name)), NotifyStyle.Info);
    }

    // ---------------- the world clock ----------------

    /// <summary>Host tick: once per new in-game hour, drops dead informants, charges wages for
    /// the days passed (up to a week) and rolls a tip chance during the day.</summary>
    private static void Tick()
    {
        if (!GameState.WorldReady || !Sod.Session.IsAuthority) return;
        var box = _slot.Value;
        if (box is null || box.Nets.Count == 0) return;
        var now = Sod.Time.Now;
        // Example: absolute minute 1530 gives hour 25, and hod below becomes 1.
        var hour = now.AbsoluteMinute / 60;
        // The first tick after a load, or after the clock goes backwards, only records the hour.
        if (_lastHour < 0 || hour < _lastHour) { _lastHour = hour; return; }    // load or clock jump
        if (hour == _lastHour) return;                                          // this hour is owned
        _lastHour = hour;
        var day = now.DayIndex;
        var hod = (int)(hour % 24);

        // Entries are collected first because Drop and the wage updates write the slot while the
        // loop runs.
        var work = new List<(InformantNetwork n, string owner, InfDto d)>();
        foreach (var (netKey, net) in box.Nets)
        {
            var n = Find(netKey);
            if (!Live(n)) continue;
            foreach (var kv in net)
                foreach (var d in kv.Value)
                    work.Add((n, kv.Key, d));
        }
        foreach (var (n, owner, d0) in work)
        {
            var c = CitizenRef.FromRaw(d0.C);
            bool dead;
            try
            {
                var native = c.Native;
                dead = native == null || native.isDead;
            }
            catch { dead = true; }
            // A dead or unreadable citizen is dropped and fires the lost hooks.
            if (dead) { Drop(n, owner, d0.C); continue; }
            var p = WorkEngine.PlayerOf(owner);
            // In single player the owner counts as online even when PlayerOf gives no valid
            // player.
            var online = p.IsValid || !Sod.Session.IsMultiplayer;           // wages tick while the
            if (online && day > d0.W)                                        // owner's world is live
            {
                // Example: W = 3 and day = 12 give 9, capped to 7; with a wage of 20 the owner
                // pays 140.
                var days = (int)Math.Min(day - d0.W, 7);
                _slot.Update(s =>
                {
                    var net = Net(s, n);
                    if (net != null && net.TryGetValue(owner, out var list))
                        foreach (var i in list) if (i.C == d0.C) i.W = day;
                    return s;
                });
                if (n.WageValue > 0)
                    try { new PlayerInfo(p.IsValid ? p : PlayerRef.Local).GiveMoney(-n.WageValue * days); }
                    catch { }
            }
            // a tip chance while online during the world's waking hours
            if (online && hod >= 8 && hod <= 22 && n.TipFns.Count > 0 &&
                _rng.NextDouble() < n.TipsPerDay / 15.0)            // ~15 opportunities a day
            {
                var fn = n.TipFns[_rng.Next(n.TipFns.Count)];
                // Days counts from recruitment, and Tips is the number delivered so far.
                var ctx = new InformantTipContext
                {
                    Network = n, Informant = c, Player = p.IsValid ? p : PlayerRef.Local,
                    Days = (int)(day - d0.D), Tips = d0.T, Random = _rng,
                };
                // A tip function that fails or returns null delivers nothing this hour.
                if (n.Mod.Site($"Informants {n.Id} tip").TryInvoke(() => fn(ctx), out var text) && text != null)
                    Deliver(n, owner, c, text);
            }
        }
    }

    // ---------------- events + phone ----------------

    private static void Fire(InformantNetwork n, Action<InformantArgs> fn, SodEvent<InformantArgs> ev,
        CitizenRef c, PlayerRef p, string tip, string what)
    {
        // Arguments are stamped as local and authoritative; the mod's callback runs first, then
        // the event is raised.
        var args = new InformantArgs { Network = n, Informant = c, Player = p, Tip = tip ?? "" }
            .Stamp(Origin.Local, p, isAuthoritative: true);
        if (fn != null)
            n.Mod.Site($"Informants {n.Id} {what}").Invoke(() => fn(args));
        ev.Raise(args);
    }

    private static void Tell(PlayerRef p, LocalizedText text, NotifyStyle style)
    {
        // Sent locally when the target is the local player or in single player, otherwise to that
        // player; errors are ignored.
        try { Sod.Hud.Notify(text, style, p.IsLocal || !Sod.Session.IsMultiplayer ? Audience.Local : Audience.Player(p)); }
        catch { }
    }

    // ---------------- the categorized app ('Informants') ----------------

    private static void InstallApp() => Sod.Content.ComputerApp(Kit.Self, "informants", T("Informants", "Информаторы"), b => b
        .Where(_ => { foreach (var n in All()) if (Of(n, PlayerRef.Local).Count > 0) return true; return Tips(PlayerRef.Local).Count > 0; })
        .IconLike("VMail").OnOpen(App));

    /// <summary>
    /// The left column lists the tips entry and one row per owned informant; the right panel shows
    /// the selection.
    /// </summary>
    private static void App(ComputerScreen s)
    {
        var w = s.Window(T("Informants", "Информаторы"), true);
        var list = w.Content.List(0f, 0f, 0.4f, 1f, 0.085f, 8f);
        var detail = w.Content.Panel(0.42f, 0f, 0.58f, 1f, null);
        void ShowTips()
        {
            detail.Clear();
            var ts = Tips(PlayerRef.Local);
            var sb = new System.Text.StringBuilder();
            // Day indexes are shown one-based.
            foreach (var t in ts) sb.Append(string.Format(T("Day {0}, {1}: ", "День {0}, {1}: ").Resolve(), t.Day + 1, t.Informant.Name)).Append(t.Text).Append("\n\n");
            detail.Text(ts.Count > 0 ? sb.ToString() : T("No tips yet.", "Наводок пока нет.").Resolve(), 0.03f, 0.02f, 0.94f, 0.96f, 7f);
        }
        list.Add(T("Latest tips", "Последние наводки"), ShowTips);
        foreach (var n in All())
            foreach (var who in Of(n, PlayerRef.Local))
            {
                var nn = n; var ww = who;   // hoist: the closures outlive the iteration
                list.Add(new LocalizedText(() => ww.Name + " · " + nn.Name.Resolve()), () =>
                {
                    detail.Clear();
                    detail.Label(ww.Name, 0.03f, 0.86f, 0.94f, 0.1f, 11f, TextAlignmentOptions.MidlineLeft);
                    detail.Text(new LocalizedText(() => string.Format(T("{0}\nWage: {1} cr a day", "{0}\nПлата: {1} кр. в день").Resolve(), nn.Name.Resolve(), nn.WageValue)), 0.03f, 0.6f, 0.94f, 0.24f, 8f);
                    // Dismissing closes the window, so the list is rebuilt the next time the app
                    // opens.
                    detail.Button(T("Let them go", "Отпустить"), () => { nn.Dismiss(ww); s.Close(); }, 0.03f, 0.45f, 0.5f, 0.08f, 8f);
                });
            }
        // The app opens on the tips view.
        ShowTips();
    }
}

/// <summary>Informant module (order 61).</summary>
internal sealed class InformantsKitModule : IKitModule
{
    /// <summary>
    /// The kit uses this order value for the module.
    /// </summary>
    public int Order => 61;
    public void Init() => InformantEngine.Init();
}
