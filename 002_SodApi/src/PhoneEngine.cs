using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SodApi;

/// <summary>Telephone calls. A script declares phones and mods ring them; offline players
/// queue up and take the call when they come online.</summary>
internal static class PhoneEngine
{
    /// <summary>Host → target. Lines never travel: every client has the script.</summary>
    private sealed class Msg
    {
        /// <summary>"ring", "ask", "answered", "done", "missed".</summary>
        public string O { get; set; } = "";
        /// <summary>
        /// The key of the script being rung, looked up with Find on arrival.
        /// </summary>
        public string K { get; set; } = "";
        /// <summary>
        /// The host's call number; zero on an "ask", since the host assigns it.
        /// </summary>
        public int C { get; set; }
        public int Ci { get; set; }
        public string? Ch { get; set; }
        /// <summary>
        /// Passed through CleanVars again on every receiving end, so caps apply whoever sent it.
        /// </summary>
        public Dictionary<string, string>? V { get; set; }
    }

    /// <summary>One ring the host has decided on, waiting to be answered or to expire.</summary>
    private sealed class Out
    {
        public PhoneScript S = null!;
        public PlayerRef P;
        public CitizenRef Caller;
        public Dictionary<string, string> V = null!;
        public double Expires;
        public bool Answered;
    }

    /// <summary>One pending call on this player's end.</summary>
    private sealed class In
    {
        public PhoneScript S = null!;
        public int C;
        public CitizenRef Caller;
        public Dictionary<string, string> V = null!;
        public long Deadline;
        /// <summary>0 waiting, 1 telephone ringing, 2 answered, 3 finished.</summary>
        public int State;
        public TelephoneController.PhoneCall? Game;
        public nint Ptr;
        /// <summary>Telephones this call already failed on.</summary>
        public readonly HashSet<int> Skip = new();
        /// <summary>Backoff after a failed attempt, so we don't retry every tick.</summary>
        public double RetryAt;
    }

    /// <summary>
    /// Keyed by "mod/id" and compared case-insensitively, so "A/x" and "a/X" are one script.
    /// </summary>
    private static readonly Dictionary<string, PhoneScript> _scripts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Host side only: call number to the ring awaiting its outcome.
    /// </summary>
    private static readonly Dictionary<int, Out> _out = new();
    private static readonly List<In> _in = new();
    /// <summary>
    /// Per player, the time of that player's last accepted "ask".
    /// </summary>
    private static readonly Dictionary<ushort, double> _rate = new();
    /// <summary>
    /// Starts at 1 and is not reset when a world unloads, so a late result from an old world finds
    /// no entry.
    /// </summary>
    private static int _next = 1;
    private static List<Telephone>? _phones;
    private static bool _patched;
    internal static bool PatchOk;
    private const string Channel = "sodapi.phone";

    /// <summary>Hard limits on variables a ringing mod asks for.</summary>
    private const int MaxVars = 16, MaxVar = 200;

    private static LocalizedText T(string en, string ru) =>
        new(en, [new("Russian", ru)]);

    internal static void Init()
    {
        KitChannels.On(Channel, OnReceive, Kit.Self);
        Kit.Self.Ticks.Every(1, "Phone", Tick);

        Sod.Game.MainMenuReady.Once(Kit.Self, _ =>
        {
            EnsurePatch();
        });
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ =>
        {
            // A telephone from the old world is destroyed; a call ringing one never ends.
            // Drop everything pending.
            _in.Clear();
            _out.Clear();
            _phones = null;
        });
    }

    internal static PhoneScript Declare(ModContext mod, string id, Action<PhoneScriptBuilder>? configure)
    {
        // Find may read the dictionary off-thread, so every access takes the lock.
        var key = mod.Id + "/" + id;
        lock (_scripts)
        {
            // Checked under the lock, but the builder runs outside it, so two racing first calls
            // may each build; the later store wins.
            if (_scripts.TryGetValue(key, out var existing))
                return existing; // a mod builds its handle once; keep the first.
        }
        var s = new PhoneScript(mod, id);
        configure?.Invoke(new PhoneScriptBuilder(s));
        lock (_scripts)
            _scripts[key] = s;
        return s;
    }

    /// <summary>Finds a shared script by its <c>mod/id</c> key. Callable off-thread.</summary>
    internal static PhoneScript? Find(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        lock (_scripts) return _scripts.TryGetValue(key, out var s) ? s : null;
    }

    /// <summary>True while this player has a call that hasn't finished yet.</summary>
    internal static bool HasIncoming
    {
        get { foreach (var c in _in) if (c.State < 3) return true; return false; }
    }

    /// <summary>True when the script exists and its mod is still running.</summary>
    private static bool Live(PhoneScript? s) => s is { Mod.IsDisabled: false, Mod.IsSessionOff: false };

    // ---------- the one patch ----------

    private static void EnsurePatch()
    {
        if (_patched) return;
        _patched = true; // not per target: an unresolvable one must never retry every call
        try
        {
            var target = typeof(TelephoneController.PhoneCall).GetMethod("SetCallState",
                BindingFlags.Instance | BindingFlags.Public)!;
            var prefix = typeof(PhoneEngine).GetMethod(nameof(SetCallStatePrefix),
                BindingFlags.NonPublic | BindingFlags.Static)!;
            var r = Kit.Self.Patch.Method(target, new HarmonyLib.HarmonyMethod(prefix));
            PatchOk = r.Ok;
            if (!r.Ok)
                Kit.Log?.LogWarning($"Phone: telephones can't be rung on this game build ({r.Outcome} {r.Detail}).");
        }
        catch (Exception e)
        {
            Kit.Log?.LogWarning("Phone: " + Guard.Unwrap(e).Message);
        }
    }

    private static Dictionary<string, string> CleanVars(IReadOnlyDictionary<string, string>? v)
    {
        var d = new Dictionary<string, string>();
        if (v == null) return d;
        foreach (var kv in v)
        {
            // Anything past 16 entries is dropped. Keys that are empty or longer than 32 chars are
            // skipped. A 250-char value keeps its first 200.
            if (d.Count >= MaxVars) break;
            if (string.IsNullOrEmpty(kv.Key) || kv.Key.Length > 32) continue;
            var val = kv.Value ?? "";
            d[kv.Key] = val.Length > MaxVar ? val[..MaxVar] : val;
        }
        return d;
    }

    // ---------- ringing ----------

    internal static bool Ring(
        PhoneScript s, PlayerRef player, CitizenRef caller, IReadOnlyDictionary<string, string>? vars)
    {
        // Only the main thread reads real game state. Hop onto it; Ring re-validates on arrival.
        if (!MainThreadQueue.IsMain)
        {
            MainThreadQueue.Post(s.Mod, () => Ring(s, player, caller, vars));
            return true; // optimistic — the enqueued attempt reports its real outcome
        }
        if (!GameState.WorldReady || !Live(s)) return false;
        EnsurePatch();
        if (!PatchOk) return false;
        var v = CleanVars(vars);
        if (!Sod.Session.IsAuthority)
        {
            if (!player.IsLocal)
            {
                s.Mod.Log.Once("phone-client", "Phone: a client can only ring its own player; ring other players on the host.",
                    BepInEx.Logging.LogLevel.Warning);
                return false;
            }
            // A client never creates the Out entry; the host does, after rate limiting.
            return Send(new Msg { O = "ask", K = s.Key, Ci = caller.Id, V = v }, SodApi.Net.Abstractions.Target.Host);
        }
        return HostRing(s!, player, caller, v);
    }

    private static bool HostRing(PhoneScript s, PlayerRef player, CitizenRef caller, Dictionary<string, string> v)
    {
        // Each ring gets a fresh number that results are matched against.
        var c = _next++;
        // A player who never answers (or whose answer never arrives) must not hold the
        // dictionary open forever.
        _out[c] = new Out { S = s, P = player, Caller = caller, V = v, Expires = Ticks.Now + s.PatienceMinutes * 2 + 120 };
        var m = new Msg { O = "ring", K = s.Key, C = c, Ci = caller.Id, V = v };
        // Single player or the host's own player: delivered directly, with no network round trip.
        if (player.IsLocal || !Sod.Session.IsMultiplayer)
        {
            Incoming(m);
            return true;
        }
        return Send(m, SodApi.Net.Abstractions.Target.Player, player.Id);
    }

    private static void HostResult(PlayerRef from, Msg m)
    {
        // Only the player who was rung can report on a call.
        if (!_out.TryGetValue(m.C, out var o) || o.P.Id != from.Id) return; // ignore strangers
        var args = new PhoneArgs { Script = o.S, Player = o.P, Caller = o.Caller, Vars = o.V }
            .Stamp(Origin.Local, o.P, true);
        switch (m.O)
        {
            case "answered":
                // "answered" keeps the entry, because "done" or "missed" still has to find it.
                if (o.Answered) return;
                o.Answered = true;
                if (o.S.AnsweredFn != null)
                    o.S.Mod.Site("Phone " + o.S.Id + " answered").Invoke(() => o.S.AnsweredFn(args));
                o.S.AnsweredEvent.Raise(args);
                return;
            case "done":
                // Removed before callbacks run, so a repeated "done" finds nothing and is ignored.
                _out.Remove(m.C);
                PhoneChoice? ch = null;
                // An unknown choice id leaves Choice null, but ChosenEvent still fires. With
                // duplicate ids the last match wins.
                if (m.Ch != null)
                    foreach (var x in o.S.Choices) if (x.Id == m.Ch) ch = x;
                args.Choice = ch?.Id;
                if (ch?.Then != null)
                    o.S.Mod.Site("Phone " + o.S.Id + " " + ch.Id).Invoke(() => ch.Then(args));
                o.S.ChosenEvent.Raise(args);
                return;
            case "missed":
                _out.Remove(m.C);
                if (o.S.MissedFn != null)
                    o.S.Mod.Site("Phone " + o.S.Id + " missed").Invoke(() => o.S.MissedFn(args));
                o.S.MissedEvent.Raise(args);
                return;
        }
    }

    // ---------- host / client plumbing ----------

    private static bool Send(Msg m, SodApi.Net.Abstractions.Target to, ushort player = 0)
    {
        try
        {
            return KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(m), to, player, true);
        }
        catch { return false; }
    }

    private static void OnReceive(PlayerRef from, byte[] data)
    {
        // Messages from ourselves are ignored; the host's own results reach HostResult through
        // Report.
        if (data == null || data.Length > 8192 || from.IsLocal) return;
        // game state is only touched on the main thread
        if (!MainThreadQueue.IsMain)
        {
            MainThreadQueue.Post(Kit.Self, () => OnReceive(from, data));
            return;
        }
        Msg? m;
        try { m = JsonSerializer.Deserialize<Msg>(data); } catch { return; }
        if (m == null || m.O == null) return;

        if (Sod.Session.IsHost)
        {
            if (m.O == "ask")
            {
                // A client can ask to be rung, but how often is ours to decide.
                var now = Ticks.Now;
                // A second ask within 2 units is dropped without refreshing the timestamp.
                if (_rate.TryGetValue(from.Id, out var last) && now - last < 2) return;
                _rate[from.Id] = now;
                var s = Find(m.K);
                if (Live(s))
                    HostRing(s!, from, CitizenRef.FromRaw(m.Ci), CleanVars(m.V));
                return;
            }
            if (m.O is "answered" or "done" or "missed")
                HostResult(from, m);
        }
        else if (from.IsHost && m.O == "ring")
        {
            Incoming(m);
        }
    }

    private static void Report(In c, string op, string? choice = null)
    {
        var m = new Msg { O = op, C = c.C, Ch = choice };
        // Goes straight to HostResult as the local player, who must be the player recorded in
        // _out.
        if (Sod.Session.IsAuthority || !Sod.Session.IsMultiplayer) HostResult(PlayerRef.Local, m);
        else Send(m, SodApi.Net.Abstractions.Target.Host);
    }

    /// <summary>A call we can take: queue it, up to eight at a time.</summary>
    private static void Incoming(Msg m)
    {
        var s = Find(m.K);
        // At most eight queued. Extra rings are dropped, and the host's entry later expires.
        if (!Live(s) || _in.Count >= 8) return;
        _in.Add(new In
        {
            S = s!,
            C = m.C,
            Caller = m.Ci != 0 ? CitizenRef.FromRaw(m.Ci) : CitizenRef.None,
            V = CleanVars(m.V),
            Deadline = Sod.Time.Now.AbsoluteMinute + s!.PatienceMinutes,
        });
    }

    // ---------- the tick ----------

    private static void Tick()
    {
        if (!GameState.WorldReady) return;
        if (Sod.Session.IsAuthority && _out.Count > 0)
        {
            var now = Ticks.Now;
            // Keys are collected first, because removing while enumerating a Dictionary throws.
            var gone = new List<int>();
            foreach (var kv in _out)
                if (now > kv.Value.Expires
                    || (Sod.Session.IsMultiplayer
                       && !System.Linq.Enumerable.Contains(Sod.Session.Players, kv.Value.P)))
                    gone.Add(kv.Key);
            foreach (var k in gone) _out.Remove(k);
        }
        if (_in.Count == 0) return;
        var minute = Sod.Time.Now.AbsoluteMinute;

        In? ringing = null;
        // At most one call is ringing or being talked at a time, so the last such entry is the
        // only one.
        foreach (var c in _in) if (c.State == 1 || c.State == 2) ringing = c;

        // Did the game's own ringing end without anyone picking up?
        if (ringing?.State == 1)
        {
            var out_ = false;
            // No game call, or one back to Idle, means the ring ended unanswered.
            try { out_ = ringing.Game == null || ringing.Game.state == TelephoneController.CallState.Idle; }
            catch { out_ = true; } // the telephone or its call is gone
            if (out_) { ringing.State = 3; Report(ringing, "missed"); }
        }

        if (ringing == null)
            foreach (var c in _in)
                if (c.State == 0)
                {
                    // The deadline is checked before the backoff and pause, so an expired call is
                    // reported as missed even then.
                    if (minute > c.Deadline) { c.State = 3; Report(c, "missed"); continue; }
                    if (Ticks.Now < c.RetryAt || Sod.Time.IsPaused) continue;
                    // Only one call starts per tick; the others wait until this one finishes.
                    if (StartRinging(c)) break; // one line at a time
                }

        // Finished calls stay in the list through this tick and are removed only here.
        _in.RemoveAll(c => c.State == 3);
    }

    /// <summary>Every telephone in the city that has an interactable.</summary>
    private static List<Telephone> Phones()
    {
        // Cached until the world unloads, so the dictionary is walked once per world.
        if (_phones != null) return _phones;
        var list = new List<Telephone>();
        try
        {
            // The engine's own dictionary of every telephone.
            var all = CityData.Instance?.phoneDictionary;
            if (all != null)
            {
                var en = all.GetEnumerator();
                while (en.MoveNext())
                {
                    var t = en.Current.Value;
                    if (t != null && t.interactable != null) list.Add(t);
                }
            }
        }
        catch { /* empty list; retried */ }
        return _phones = list;
    }

    /// <summary>The nearest telephone with no call on it, inside <paramref name="range"/>.
    /// Distance favours the player's floor: a wall of phones two floors up won't win.</summary>
    private static Telephone? Nearest(float range, HashSet<int>? skip)
    {
        var player = Player.Instance;
        if (player == null) return null;
        var p = player.transform.position;
        float pz = p.x, pz2 = p.y, pz3 = p.z;
        float max = range * range;
        Telephone? best = null;
        foreach (var t in Phones())
            try
            {
                if (skip != null && skip.Contains(t.number)) continue;
                var v = t.interactable.wPos;
                float dx = v.x - pz, dy = v.y - pz2, dz = v.z - pz3;
                // Height counts four times. A phone 3 m straight up scores 9×4 = 36, the same as
                // one 6 m away on the player's floor.
                float d = dx * dx + dy * dy * 4 + dz * dz;
                // Lowering max to each hit's distance leaves the closest free phone in best.
                if (d < max && t.activeCall.Count == 0) { max = d; best = t; }
            }
            catch { /* a phone with no interactable */ }
        return best;
    }

    /// <summary>The number of the nearest free telephone, for notices.</summary>
    internal static int NearestNumber()
    {
        // Returns 0 when no world is loaded, off the main thread, or when no free phone is within
        // 100 m.
        if (!GameState.WorldReady || !MainThreadQueue.IsMain) return 0;
        var t = Nearest(100, null);
        return t == null ? 0 : t.number;
    }

    /// <summary>Puts a call on a real telephone. The game's ringing engine runs the ring
    /// and tells us when it has ended.</summary>
    private static bool StartRinging(In c)
    {
        // The phone the player will answer. Phones that already failed for this call are passed
        // over.
        var quiet = Nearest(c.S.RangeMeters, c.Skip);
        if (quiet == null) return false;

        // The call comes from the caller's home telephone when there is one, else any free phone.
        Telephone? at = null;
        try
        {
            var home = c.Caller.Native?.home;
            if (home != null && home!.telephones != null && home!.telephones.Count > 0
                && home!.telephones[0].number != quiet.number)
                at = home!.telephones[0];
        }
        catch { /* citizen gone — any phone will do */ }
        if (at == null)
            foreach (var x in Phones())
                if (x.number != quiet.number && x.activeCall.Count == 0) { at = x; break; }
        if (at == null) return false;

        try
        {
            var g = new TelephoneController.CallSource(
                TelephoneController.CallType.Incoming,
                CitizenControls.Instance.telephoneGreeting,
                InteractionController.ConversationType.Null);
            var call = TelephoneController.Instance.CreateNewCall(
                at, quiet, null, Player.Instance, g, c.S.RingMinutes / 60f, false);
            // A refused phone is skipped, so a later tick tries the next nearest.
            if (call == null) { c.Skip.Add(quiet.number); return false; }
            c.Game = call;
            // The prefix gets its own wrapper for the call, so calls are matched by native
            // pointer.
            c.Ptr = call.Pointer;
            c.State = 1;
            return true;
        }
        catch (Exception e)
        {
            c.Skip.Add(quiet.number);
            c.S.Mod.Log.Once("phone-ring", "Phone: a telephone could not be rung: " + Guard.Unwrap(e).Message,
                BepInEx.Logging.LogLevel.Warning);
            return false;
        }
    }

    private static In? ByCall(nint p)
    {
        if (p == IntPtr.Zero) return null;
        foreach (var c in _in)
            if (c.Ptr == p && c.State == 1) return c;
        return null;
    }

    /// <summary>Takes over the moment one of our ringing calls is picked up; every other
    /// state change runs the game's own way.</summary>
    private static bool SetCallStatePrefix(
        TelephoneController.PhoneCall __instance, TelephoneController.CallState newState)
    {
        // Any other state change, or no pending calls, lets the game's method run unchanged.
        if (newState != TelephoneController.CallState.Ringing || _in.Count == 0) return true;
        In? c;
        try { c = ByCall(__instance.Pointer); }
        catch { return true; }
        if (c == null) return true;

        var ours = false;
        try { ours = __instance.recevierNS != null && __instance.recevierNS.isPlayer; }
        catch { /* can't tell; treat it as someone else's */ }
        try // the state change on its own, without the rest of the answering routine
        {
            // The previous state is saved before it is overwritten, so it holds the old value.
            __instance.previousSate = __instance.state;
            __instance.state = newState;
            __instance.toNS?.interactable?.SetSwitchState(false, null, true, false, false);
        }
        catch { }
        if (!ours)
        {
            // Someone else picked up: end this call and retry the line on another phone later.
            try { c.Skip.Add(__instance.toNS.number); } catch { }
            // Back to waiting, with the pointer cleared so this game call can no longer match.
            c.State = 0;
            c.Game = null;
            c.Ptr = IntPtr.Zero;
            // The line waits 20 units before ringing again.
            c.RetryAt = Ticks.Now + 20;
            // Ending the call is deferred so it doesn't run inside the state change being
            // intercepted.
            MainThreadQueue.Post(Kit.Self, () =>
            {
                try { __instance.EndCall(); } catch { }
            });
            // Returning false skips the game's own answering routine.
            return false;
        }
        c.State = 2;
        MainThreadQueue.Post(Kit.Self, () => Talk(c, __instance));
        return false;
    }

    // ---------- the player's end ----------

    /// <summary>A fragment with the caller's and player's names and the call's variables filled in.</summary>
    private static string Fill(In c, LocalizedText? t)
    {
        var s = t?.Resolve() ?? "";
        // No brace means there is nothing to fill, so the lookups are skipped.
        if (s.IndexOf('{') < 0) return s;
        var who = c.Caller.IsValid ? c.Caller.Name : c.S.CallerName?.Resolve() ?? "";
        // {caller} and {player} are replaced first, so a variable with either name never overrides
        // them.
        s = s.Replace("{caller}", who).Replace("{player}", PlayerRef.Local.Name ?? "");
        foreach (var v in c.V) s = s.Replace("{" + v.Key + "}", v.Value);
        return s;
    }

    /// <summary>Shows the other end in popups: the script's lines one by one, then its
    /// choices; closing or hanging up ends the call.</summary>
    private static void Talk(In c, TelephoneController.PhoneCall call)
    {
        Report(c, "answered");
        var who = c.Caller.IsValid ? c.Caller.Name : c.S.CallerName?.Resolve() ?? T("Unknown caller", "Неизвестный").Resolve();
        var title = new LocalizedText(() => "☎ " + who);
        var lines = new List<LocalizedText>();
        foreach (var fn in c.S.Lines)
        {
            // A line whose callback throws or returns null is left out.
            var t = c.S.Mod.Site("Phone " + c.S.Id + " line").TryInvoke(() => fn(c.V), out var r) ? r : null;
            if (t != null) lines.Add(t);
        }
        // At least one line is always shown, so the popup chain always reaches End.
        if (lines.Count == 0) lines.Add(T("…", "…"));
        var i = 0;

        void End(PhoneChoice? ch)
        {
            // Both hang-up and choice paths lead here; a call ends and reports only once.
            if (c.State == 3) return;
            c.State = 3;
            try { call.EndCall(); } catch { }
            Report(c, "done", ch?.Id);
        }

        void Next()
        {
            // Choices are offered only on the last line, and only when the script has any.
            var last = i >= lines.Count - 1;
            var text = (LocalizedText)Fill(c, lines[i]);
            if (!last || c.S.Choices.Count == 0)
            {
                Sod.Hud.Popup(title, text, [last ? T("Hang up", "Положить трубку") : T("…", "…")], r =>
                {
                    // Closing the popup (a negative result) hangs up with no choice.
                    if (r < 0 || last) End(null);
                    else { i++; Next(); }
                });
                return;
            }
            var buttons = new LocalizedText[c.S.Choices.Count];
            for (var q = 0; q < buttons.Length; q++)
            { var ch = c.S.Choices[q]; buttons[q] = new LocalizedText(() => Fill(c, ch.Text)); }
            Sod.Hud.Popup(title, text, buttons, r =>
            {
                // An out-of-range result ends the call with no choice.
                var ch = r >= 0 && r < c.S.Choices.Count ? c.S.Choices[r] : null;
                if (ch?.Reply != null)
                    Sod.Hud.Popup(title, (LocalizedText)Fill(c, ch.Reply), [T("Hang up", "Положить трубку")],
                        _ => End(ch));
                else
                    End(ch);
            });
        }

        Next();
    }
}

internal sealed class PhoneKitModule : IKitModule
{
    public int Order => 60;

    public void Init() => PhoneEngine.Init();
}
