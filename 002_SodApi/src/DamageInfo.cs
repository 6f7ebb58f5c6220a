namespace SodApi;

/// <summary>One damage transaction: who is taking the hit, who gave it, and how much.</summary>
public sealed class DamageInfo
{
    /// <summary>
    /// Only the rules engine builds these, one per damage call, and only when at least one rule
    /// exists.
    /// </summary>
    internal DamageInfo() { }

    /// <summary>True when the player receives the damage (<c>RecieveDamage</c>'s receiver is the player).</summary>
    public bool ToPlayer { get; internal set; }
    /// <summary>The receiving citizen when <see cref="ToPlayer"/> is false and the receiver is no session player.</summary>
    public CitizenRef Citizen { get; internal set; }
    /// <summary>The receiving player when known: the local player always resolves; another is found through <see cref="Session"/>.</summary>
    public PlayerRef Player { get; internal set; }
    /// <summary>The attacking player when known: the local player always resolves; another is found through <see cref="Session"/>.</summary>
    public PlayerRef AttackerPlayer { get; internal set; }
    /// <summary>True when the actor behind the damage is the player.</summary>
    public bool FromPlayer { get; internal set; }
    /// <summary>The attacking citizen when <see cref="FromPlayer"/> is false and the actor is no session player.</summary>
    public CitizenRef Attacker { get; internal set; }
    /// <summary>The damage: what the game computed, or the last rule's value.</summary>
    public float Amount { get; internal set; }
    /// <summary>Where it lands.</summary>
    public UnityEngine.Vector3 Position { get; internal set; }
}

/// <summary>One trespass decision in flight: who, in which room, and what it would cost.</summary>
public sealed class TrespassInfo
{
    /// <summary>
    /// The native room and human are kept raw; Room, Address and Citizen wrap them on first read,
    /// so rules that never read them pay nothing.
    /// </summary>
    internal NewRoom NativeRoom;
    internal Human NativeWho;
    private RoomRef? _room;
    private AddressRef? _address;
    private CitizenRef? _citizen;

    internal TrespassInfo() { }

    /// <summary>Where the trespass happens.</summary>
    public RoomRef Room => _room ??= Try(() => RoomRef.From(NativeRoom));
    /// <summary>The room's address.</summary>
    public AddressRef Address => _address ??= Try(() => AddressRef.From(NativeRoom?.gameLocation));
    /// <summary>What the game computed: <c>IsTrespassing</c>.</summary>
    public bool GameSays { get; internal set; }
    /// <summary>The threat level the game has read into it so far.</summary>
    public int Escalation { get; internal set; }

    /// <summary>Who is trespassing, when it is no player.</summary>
    public CitizenRef Citizen => _citizen ??= NativeWho == null ? CitizenRef.None : Try(() => CitizenRef.From(NativeWho));

    /// <summary>True for the player's own trespass (no citizen behind it).</summary>
    public bool IsPlayer { get; internal set; }

    /// <summary>
    /// A wrapper that throws gives default instead of failing the rule that read the property.
    /// </summary>
    private static T Try<T>(Func<T> f) { try { return f(); } catch { return default; } }
}

// The engine behind Sod.Rules' queries. Queries, not events: an event
// would force a wrapper per damage instance on a path the game walks
// constantly, where with no rules a query is one length check.
internal static class RulesEngine
{
    internal static IDisposable AddDamage(ModContext mod, Func<DamageInfo, float> fn)
    {
        if (fn == null) throw new ArgumentNullException(nameof(fn));
        var e = new Entry<Func<DamageInfo, float>> { Mod = mod, Fn = fn };
        // Copy-on-write: a new array replaces the field, so a dispatch walking the old array never
        // sees it change. Disposed entries are pruned here.
        _damage = _damage.Where(x => !x.Gone).Append(e).ToArray();
        mod.Own(e);
        // The flag is set before the attempt, so a failed hook is never retried and later rules
        // stay registered but unused.
        if (!_damageHooked)
        {
            _damageHooked = true;
            // Both hooks name the game's own parameters for whatever follows
            // the receiver, so a revised build fails named, not silently.
            foreach (Type t in new[] { typeof(Player), typeof(Citizen) })
                try
                {
                    var m = Sod.Reflect.Method(t, "RecieveDamage", "amount", "fromWho", "damagePosition");
                    if (m != null) SharedHooks.Add(m, Kit.Self, "Rules.Damage " + t.Name, OnDamage);
                }
                // Logged, not propagated: this runs during another mod's Init
                // (the first AddDamage), where a throw would abort that mod.
                catch (Exception ex) { Kit.Log?.LogWarning($"Rules: damage hook on {t.Name} failed: {Guard.Unwrap(ex).Message}"); }
        }
        return e;
    }

    private static void OnDamage(HookArgs a)
    {
        // The field is read once into a local, so a concurrent add cannot swap the list during
        // this walk.
        var list = _damage;
        // With no rules, nothing is allocated and the game's call is untouched.
        if (list.Length == 0) return;
        Actor who = a.InstanceAs<Actor>();
        if (who == null) return;
        DamageInfo di = new();
        try
        {
            di.ToPlayer = who.isPlayer;
            var wh = who.TryCast<Human>();
            // The local player resolves directly; for others the session is asked, and a citizen
            // is recorded only when no session player matches.
            di.Player = di.ToPlayer ? PlayerRef.Local : Sod.Session.PlayerOf(wh);
            if (!di.ToPlayer && !di.Player.IsValid) di.Citizen = CitizenRef.From(wh);
            Actor from = a.Get<Actor>("fromWho");
            if (from != null)
            {
                di.FromPlayer = from.isPlayer;
                var fh = from.TryCast<Human>();
                di.AttackerPlayer = di.FromPlayer ? PlayerRef.Local : Sod.Session.PlayerOf(fh);
                if (!di.FromPlayer && !di.AttackerPlayer.IsValid) di.Attacker = CitizenRef.From(fh);
            }
            di.Amount = a.Get<float>("amount");
            di.Position = a.Get<UnityEngine.Vector3>("damagePosition");
        }
        catch { return; }     // a hook must not break the game's own damage path
        // Damage to another session player never reaches the rules, and the game's amount stands.
        if (!di.ToPlayer && di.Player.IsValid) return;     // another session player is left alone
        float before = di.Amount;
        foreach (var e in list)
        {
            if (e.Gone || e.Mod.IsSessionOff || e.Mod.IsDisabled) continue;
            // Through the mod's entry point, like every other game surface.
            float amt = di.Amount;
            e.Mod.Site("Rules.Damage").Invoke(() => amt = e.Fn(di));
            // Each rule sees the previous rule's result. NaN and infinities are ignored, and
            // negatives clamp to 0, so -5 becomes 0.
            if (!float.IsNaN(amt) && !float.IsInfinity(amt)) di.Amount = Math.Max(0, amt);
        }
        // Unchanged: the game's arguments are not rewritten.
        if (di.Amount == before) return;
        // Zero or less cancels the hit: the game's RecieveDamage does not run at all.
        if (di.Amount <= 0) { a.SkipOriginal(); return; }
        a.Set("amount", di.Amount);
    }


    internal static IDisposable AddTrespass(ModContext mod, Func<TrespassInfo, bool?> fn)
    {
        if (fn == null) throw new ArgumentNullException(nameof(fn));
        var e = new Entry<Func<TrespassInfo, bool?>> { Mod = mod, Fn = fn };
        _trespass = _trespass.Where(x => !x.Gone).Append(e).ToArray();
        mod.Own(e);
        if (!_trespassTried)
        {
            _trespassTried = true;
            try
            {
                // DeclaredOnly keeps this to Player's own IsTrespassing; Human's is patched
                // separately for the citizen chain.
                var m = typeof(Player).GetMethod("IsTrespassing", System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
                var post = typeof(TrespassPatch).GetMethod("Postfix",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                var pr = Kit.Self.Patch.Method(m, null, new HarmonyLib.HarmonyMethod(post));
                TrespassOk = pr.Ok;
                if (!pr.Ok) Kit.Log?.LogWarning($"Rules: trespass rules are unavailable on this game build ({pr.Outcome} {pr.Detail}).");
            }
            catch (Exception ex) { TrespassOk = false; Kit.Log?.LogWarning($"Rules: trespass hook failed: {Guard.Unwrap(ex).Message}"); }
        }
        return e;
    }

    // The mirror for non-player occupants, kept apart from the player chain:
    // same contract, same semantics, but its own entries, so one mod's player
    // rules and another's citizen rules are independent.
    private static Entry<Func<TrespassInfo, bool?>>[] _citizenTrespass = Array.Empty<Entry<Func<TrespassInfo, bool?>>>();
    internal static bool CitizenTrespassOk = true;
    internal static IDisposable AddCitizenTrespass(ModContext mod, Func<TrespassInfo, bool?> fn)
    {
        if (fn == null) throw new ArgumentNullException(nameof(fn));
        var e = new Entry<Func<TrespassInfo, bool?>> { Mod = mod, Fn = fn };
        _citizenTrespass = _citizenTrespass.Where(x => !x.Gone).Append(e).ToArray();
        mod.Own(e);
        if (!_citizenTried)
        {
            _citizenTried = true;
            try
            {
                var m = typeof(Human).GetMethod("IsTrespassing", System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
                var post = typeof(CitizenTrespassPatch).GetMethod("Postfix",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                var pr = Kit.Self.Patch.Method(m, null, new HarmonyLib.HarmonyMethod(post));
                CitizenTrespassOk = pr.Ok;
                if (!pr.Ok) Kit.Log?.LogWarning($"Rules: citizen trespass rules are unavailable on this game build ({pr.Outcome} {pr.Detail}).");
            }
            catch (Exception ex) { CitizenTrespassOk = false; Kit.Log?.LogWarning($"Rules: citizen trespass hook failed: {Guard.Unwrap(ex).Message}"); }
        }
        return e;
    }

    /// <summary>
    /// Dispose only flags the entry. The array drops it on the next add, so a dispatch already in
    /// progress is never disturbed.
    /// </summary>
    private sealed class Entry<T> : IDisposable
    {
        internal ModContext Mod;
        internal T Fn;
        internal bool Gone;
        public void Dispose() => Gone = true;
    }

    // Immutable reference-held lists, swapped whole: the patch runs among
    // modules being loaded and unloaded underneath it.
    private static Entry<Func<DamageInfo, float>>[] _damage = Array.Empty<Entry<Func<DamageInfo, float>>>();
    private static Entry<Func<TrespassInfo, bool?>>[] _trespass = Array.Empty<Entry<Func<TrespassInfo, bool?>>>();
    // What declaring a rule promises, so a late rule is a legible refusal rather than dead code.
    internal static bool TrespassOk = true;

    // Walks every live trespass entry in order and lets the last rule with an
    // answer overrule the game's decision in 'result'. Shared by the player
    // and citizen paths.
    private static void Decide(Entry<Func<TrespassInfo, bool?>>[] list, NewRoom room,
        Human who, ref bool result, ref int escalation)
    {
        // With no rules or no room, the game's answer and escalation stand.
        if (list.Length == 0 || room == null) return;
        // A null human marks the player's chain; the site name below follows the same split.
        TrespassInfo ti = new() { GameSays = result, Escalation = escalation,
            IsPlayer = who == null, NativeRoom = room, NativeWho = who };
        // A rule returns true/false/null: true/false is its verdict, null
        // defers. The last verdict given wins; with none, the game's answer
        // stands.
        bool? verdict = null;
        foreach (var e in list)
        {
            if (e.Gone || e.Mod.IsSessionOff || e.Mod.IsDisabled) continue;
            // Through the mod's entry point, like every other game surface.
            // A refused run leaves this rule out of the verdict.
            bool? v = null;
            e.Mod.Site(who == null ? "Rules.Trespass" : "Rules.CitizenTrespass").Invoke(() => v = e.Fn(ti));
            // A later verdict replaces an earlier one, and a null answer does not clear it.
            if (v.HasValue) verdict = v;
        }
        // A verdict that agrees with the game leaves escalation alone. If the game says true at 3
        // and a rule says true, it stays 3. An overrule to true from 0 gives 1, and an overrule to
        // false gives 0.
        if (verdict.HasValue && verdict.Value != result)
        {
            result = verdict.Value;
            // The escalation goes with the verdict: a trespass is at least 1,
            // a cleared one is 0.
            escalation = result ? Math.Max(escalation, 1) : 0;
        }
    }

    private static bool _damageHooked;
    private static bool _trespassTried;
    private static bool _citizenTried;

    // Reads the game's answer in, lets rules change it, and answers.
    internal static void DecideTrespass(NewRoom room, ref bool result, ref int escalation)
        => Decide(_trespass, room, null, ref result, ref escalation);

    internal static class TrespassPatch
    {
        // The native verdict enters the dispatch mutably through '__result': rules see
        // the game's answer and may change it, in mod load order.
        private static void Postfix(NewRoom room, ref int trespassEscalation, ref bool __result)
        {
            // Returns at once when no player rules exist, so the hook costs one length check.
            if (_trespass.Length == 0) return;
            try { DecideTrespass(room, ref __result, ref trespassEscalation); }
            // A rule's failure must not break the game's decision.
            catch { }
        }
    }

    // The citizen chain: its own list, decided by the same fold as the
    // player's, on exactly what its own native method computed.
    internal static class CitizenTrespassPatch
    {
        private static void Postfix(Human __instance, NewRoom room, ref int trespassEscalation, ref bool __result)
        {
            if (_citizenTrespass.Length == 0) return;
            try
            {
                // Players are left to the player hook: one chain per human.
                if (__instance == null || __instance.isPlayer || Sod.Session.IsPlayer(__instance)) return;
                Decide(_citizenTrespass, room, __instance, ref __result, ref trespassEscalation);
            }
            catch { }
        }
    }
}
