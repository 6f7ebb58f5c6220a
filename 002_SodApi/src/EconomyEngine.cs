/*
 * Stores per-mod economy overrides in a save slot, merges them into one effective set and pushes
 * that set onto live game state. Init wires slot changes, world load and unload, mod changes and
 * hour ticks. Apply folds the active mods' entries into _eff. ApplyPrices first restores every
 * previously touched shop from captured originals, then scales prices and writes rows. The house
 * multiplier is set from a captured base. Change edits a copy of one mod's entry and either stores
 * it on the authority or relays it as JSON to the host, where OnReceive bounds it before Store.
 * Shop button hooks scale sell prices and raise trade events, and PayDue settles regular payments
 * on each hour change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SodApi.Net.Abstractions;
using UnityEngine;

namespace SodApi;

// Economy overrides, per mod: a global price multiplier, per-shop price rows, a sell-price
// multiplier, a house-price multiplier and regular payments (income or costs) any mod can add.
// The effective economy combines all active mods: multipliers multiply, per-shop rows replace
// by shop + item, payments stack. Clients relay their changes to the host, which stores them.
internal static class EconomyEngine
{
    public sealed class ShopDto { public int C { get; set; } public string I { get; set; } public int P { get; set; } }  // P < 0 = remove

    public sealed class PayDto
    {
        public string K { get; set; }       // stable key
        public int A { get; set; }          // amount added at each interval (negative = cost)
        public long E { get; set; }         // interval (at least 60 when relayed)
        public float T0 { get; set; }       // start time (game time)
        public string? R { get; set; }      // reason for the notification
    }
    /// <summary>
    /// All multipliers default to 1 and both lists to empty, so a fresh EcoDto changes nothing and
    /// Store drops it.
    /// </summary>
    public sealed class EcoDto
    {
        public List<ShopDto> S { get; set; } = new();
        public float Pm { get; set; } = 1f;
        public float Sm { get; set; } = 1f;
        public float Hm { get; set; } = 1f;
        public List<PayDto> Pay { get; set; } = new();
    }
    // original prices per touched shop (company pointer -> (preset pointer -> price)),
    // captured before the first change and restored before every re-apply
    private static readonly Dictionary<nint, Dictionary<nint, int>> _origPrices = new();
    /// <summary>
    /// Shops whose prices have been changed, keyed like _origPrices. ApplyPrices walks these to
    /// restore them.
    /// </summary>
    private static readonly Dictionary<nint, Company> _touched = new();
    /// <summary>
    /// -1 means not captured yet. The first Apply after world load reads the game's value, and
    /// unload resets it.
    /// </summary>
    private static float _houseBase = -1f;
    // the global price multiplier that was last applied
    private static float _appliedPm = 1f;
    private static SaveSlot<Dictionary<string, EcoDto>>? _slot;   // per-mod overrides, keyed by mod id
    // payment progress: payment key + start time -> number of intervals already paid
    private static SaveSlot<Dictionary<string, long>>? _paid;
    /// <summary>
    /// The shop hooks are installed once, on the first world ready, and never removed here.
    /// </summary>
    private static bool _hooked;
    /// <summary>
    /// The last composed economy, read by the sell-button hook and by PayDue.
    /// </summary>
    private static EcoDto _eff = new();
    /// <summary>
    /// Returns 0 when the session data cannot be read.
    /// </summary>
    internal static float Now()
    {
        try { return SessionData.Instance.gameTime; } catch { return 0f; }
    }
    /// <summary>
    /// Looks in the toolbox preset dictionary first and falls back to PresetIndex. Returns null for
    /// an empty name or on any exception.
    /// </summary>
    internal static InteractablePreset? Preset(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        try
        {
            Il2CppSystem.Collections.Generic.Dictionary<string, InteractablePreset>? d = Toolbox.Instance.objectPresetDictionary;
            InteractablePreset? p;
            return d != null && d.TryGetValue(name, out p) ? p : PresetIndex.Interactable(name);
        }
        catch { return null; }
    }

    // init, subscriptions, the relay channel
    internal static void Init()
    {
        // The map is keyed by mod id, with one EcoDto per mod.
        _slot = Kit.Self.Save.Slot("economy", () => new Dictionary<string, EcoDto>());

        _paid = Kit.Self.Save.Slot("economy.paid", () => new Dictionary<string, long>(), scope: SaveScope.KeepOnReinstall);
        // Apply touches live companies and the Game instance, so slot changes are applied only
        // once the world is ready.
        _slot.Changed.Subscribe(Kit.Self, _ => { if (GameState.WorldReady) Apply(); });
        Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ => { EnsureHooks(); Apply(); });
        // per-session state is cleared on unload; the next apply captures afresh
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => { _origPrices.Clear(); _touched.Clear(); _houseBase = -1f; _eff = new EcoDto(); });
        Sod.Session.ModsChangedEvent.Subscribe(Kit.Self, _ => { if (GameState.WorldReady) Apply(); });
        Sod.Time.HourChangedEvent.Subscribe(Kit.Self, _ => PayDue());
        // relay: clients send their changes to the host, which bounds and stores them
        KitChannels.On(Channel, OnReceive, Kit.Self);
        NetService.AllowClientRelay(Channel);       // clients may send payloads to the host
    }

    private const string Channel = "sodapi.economy";

    // compose the EFFECTIVE economy from all mods
    private static void Apply()
    {
        // effective = product of the multipliers; a later per-shop row replaces an earlier one
        // for the same shop and item
        EcoDto eff = new();
        Dictionary<string, EcoDto>? map = _slot?.Value;
        if (map != null) foreach (KeyValuePair<string, EcoDto> kv in map)
        {
            ModContext mod = ModRegistry.Find(kv.Key);
            // Overrides of unregistered or session-off mods stay in the slot but are left out of
            // the effective economy.
            if (mod == null || mod.IsSessionOff) continue;
            // Example: mod A with Pm 1.5 and mod B with Pm 0.5 give an effective Pm of 0.75. A row
            // from B for shop 5 item "x" replaces A's row for shop 5 item "X" when B is enumerated
            // later, because names compare case-insensitively.
            eff.Pm *= kv.Value.Pm;
            eff.Sm *= kv.Value.Sm;
            eff.Hm *= kv.Value.Hm;
            foreach (ShopDto row in kv.Value.S)
            {
                eff.S.RemoveAll(x => x.C == row.C && string.Equals(x.I, row.I, StringComparison.OrdinalIgnoreCase));
                eff.S.Add(row);
            }
            eff.Pay.AddRange(kv.Value.Pay);      // payments stack per mod
        }
        _eff = eff;
        // A price failure is logged once under its key, and the house multiplier below is still
        // applied.
        try { ApplyPrices(eff); }
        catch (Exception ex) { Kit.Self?.Log.Once("eco-prices", "Economy: shop prices could not be applied: " + Guard.Unwrap(ex).Message, LogLevel.Warning); }
        try
        {
            Game g = Game.Instance;
            if (g != null)
            { if (_houseBase < 0f) _houseBase = g.housePriceMultiplier;
                g.housePriceMultiplier = _houseBase * eff.Hm; }
        }
        catch { }
    }

    /// <summary>
    /// Returns the live instance, not a copy.
    /// </summary>
    internal static EcoDto Effective() => _eff;
    /// <summary>
    /// Returns the stored entry itself, or a new neutral EcoDto when the mod has none.
    /// </summary>
    internal static EcoDto Own(ModContext mod) => mod != null && _slot?.Value is { } map && map.TryGetValue(mod.Id, out EcoDto? e) ? e : new EcoDto();
    /// <summary>
    /// Lists the payments of every mod in the slot, including mods that Apply skips as inactive.
    /// </summary>
    internal static IReadOnlyList<RegularPayment> AllPayments()
    {
        List<RegularPayment> list = new();
        Dictionary<string, EcoDto>? map = _slot?.Value;
        if (map != null) foreach (KeyValuePair<string, EcoDto> kv in map)
                foreach (PayDto d in kv.Value.Pay) list.Add(new RegularPayment(kv.Key, d));
        return list;
    }

    internal static bool Change(ModContext mod, Action<EcoDto> change)
    {
        if (mod == null || mod.IsSessionOff) return false;
        // Off the main thread the change is queued and true is returned before it has run.
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(mod, () => Change(mod, change)); return true; }
        // A JSON round trip gives a detached copy, so the callback cannot alter the stored entry
        // before Store or the relay.
        EcoDto cur = _slot.Value.TryGetValue(mod.Id, out EcoDto? c)
            ? (JsonSerializer.Deserialize<EcoDto>(JsonSerializer.Serialize(c)) ?? new EcoDto())
            : new EcoDto();
        change(cur);
        // The authority stores the entry directly. Others send a two-string array of mod id and
        // EcoDto JSON, and the return value is the send result.
        if (Sod.Session.IsAuthority) { Store(mod.Id, cur); return true; }
        try
        {
            byte[] pkt = JsonSerializer.SerializeToUtf8Bytes(new[] { mod.Id, JsonSerializer.Serialize(cur) });
            return KitChannels.Send(Channel, pkt);
        }
        catch { return false; }
    }

    private static void Store(string modId, EcoDto e)
    {
        _slot.Update(map =>
        {
            // Exact float comparison: only untouched default multipliers count as neutral. Neutral
            // entries are removed so the map holds only mods with an effect.
            bool neutral = e.S.Count == 0 && e.Pay.Count == 0 && e.Pm == 1f && e.Sm == 1f && e.Hm == 1f;
            if (neutral) map.Remove(modId); else map[modId] = e;
            return map;
        });
    }

    // relay receive (host only): the payload is size-, rate- and range-checked before it is stored
    private static readonly Dictionary<ushort, (double t, int n)> _rate = new();

    private static void OnReceive(PlayerRef from, byte[] data)
    {
        // Drops payloads over 32 KiB, the local player's own packets, and anything arriving when
        // this machine is not the host.
        if (data == null || data.Length > 32 * 1024 || from.IsLocal || !Sod.Session.IsHost) return;
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => OnReceive(from, data)); return; }
        // per-sender rate budget: at most 20 packets per 5 s
        double now = Ticks.Now;
        // Example: the first packet at t=0 records (0,1). Packets up to the 20th within 5 s count
        // up, and the 21st is dropped without being counted. A packet at t=5.2 opens a new window.
        if (_rate.TryGetValue(from.Id, out (double t, int n) b) && now - b.t < 5.0)
        {
            if (b.n >= 20) return;
            _rate[from.Id] = (b.t, b.n + 1);
        }
        else _rate[from.Id] = (now, 1);
        try
        {
            string[]? f = JsonSerializer.Deserialize<string[]>(data);
            // The payload must be exactly a mod id and a JSON string, and the mod must be
            // registered here.
            if (f == null || f.Length != 2 || ModRegistry.Find(f[0]) == null) return;
            EcoDto? e = JsonSerializer.Deserialize<EcoDto>(f[1]);
            if (e == null || e.S.Count > 500 || e.Pay.Count > 50) return;   // bounds before the items are touched below
            // Each row needs a non-null name of at most 128 characters, or the whole payload is
            // rejected.
            if (e.S.Exists(s => s == null || s.I == null || s.I.Length > 128)) return;
            float ts = Now();
            // Any invalid payment rejects the whole payload. Valid ones have their amount clamped,
            // their reason cut to 120 characters and their start time capped at the current time.
            foreach (PayDto d in e.Pay) { if (d == null) return; if (string.IsNullOrWhiteSpace(d.K) || d.K.Length > 128 || d.E < 60) return;
                d.A = Math.Clamp(d.A, -100000, 100000);
                if (d.R != null && d.R.Length > 120) d.R = d.R.Substring(0, 120);
                if (!float.IsFinite(d.T0) || d.T0 > ts) d.T0 = ts; }  // a far-future start would stall a payment
            e.Pm = Fin(e.Pm, 0.05f, 20f);
            e.Sm = Fin(e.Sm, 0f, 20f);
            e.Hm = Fin(e.Hm, 0.05f, 20f);
            Store(f[0], e);
        }
        catch { }
    }

    /// <summary>
    /// Non-finite values become 1; others are clamped. For example Pm 50 becomes 20 and Pm 0
    /// becomes 0.05, while Sm may be 0.
    /// </summary>
    private static float Fin(float v, float min, float max) => !float.IsFinite(v) ? 1f : Mathf.Clamp(v, min, max);

    // ---- shop prices ----

    private static void Remember(Company c)
    {
        // Only the first snapshot per company is kept, so restoring always returns to the prices
        // before any override.
        if (_origPrices.ContainsKey(c.Pointer)) return;
        Dictionary<nint, int> d = new();
        Il2CppSystem.Collections.Generic.Dictionary<InteractablePreset, int>.Enumerator e = c.prices.GetEnumerator();
        while (e.MoveNext())
        { if (e.Current.Key != null) d[e.Current.Key.Pointer] = e.Current.Value; }
        _origPrices[c.Pointer] = d;
        _touched[c.Pointer] = c;
    }

    private static void ApplyPrices(EcoDto eff)
    {
        bool pmActive = Math.Abs(eff.Pm - 1f) > 0.0001f || Math.Abs(_appliedPm - 1f) > 0.0001f;
        // Company ids that have at least one row in the effective economy.
        HashSet<int> rowShops = new(eff.S.Select(s => s.C));
        // first put every touched shop back to its original prices (keyed by preset pointer)
        foreach (KeyValuePair<nint, Company> kv in System.Linq.Enumerable.ToList(_touched))
        {
            Company? c = kv.Value;
            if (c == null || c.Pointer == IntPtr.Zero || c.prices == null) continue;
            Dictionary<nint, int> origs = _origPrices[kv.Key];
            // The keys are copied first because the dictionary is changed while they are
            // processed.
            List<InteractablePreset> keys = new();
            Il2CppSystem.Collections.Generic.Dictionary<InteractablePreset, int>.Enumerator it = c.prices.GetEnumerator();
            while (it.MoveNext()) keys.Add(it.Current.Key);
            // Removes entries added by rows, restores original prices, then re-adds originals that
            // rows had removed by wrapping the stored preset pointer.
            foreach (InteractablePreset k in keys)
                if (k != null && !origs.ContainsKey(k.Pointer)) c.prices.Remove(k);
            foreach (InteractablePreset k in keys)
                if (k != null && origs.TryGetValue(k.Pointer, out int orig)) c.prices[k] = orig;
            foreach (KeyValuePair<nint, int> o in origs)
            {
                bool present = false;
                foreach (InteractablePreset k in keys)
                    if (k != null && k.Pointer == o.Key) { present = true; break; }
                if (!present) c.prices[new InteractablePreset(o.Key)] = o.Value;
            }
        }
        Il2CppSystem.Collections.Generic.List<Company>? companies = CityData.Instance != null ? CityData.Instance.companyDirectory : null;
        if (companies == null) return;
        Il2CppSystem.Collections.Generic.List<Company>.Enumerator ce = companies.GetEnumerator();
        while (ce.MoveNext())
        {
            Company v = ce.Current;
            if (v == null || v.prices == null) continue;
            bool hasRows = rowShops.Contains(v.companyID);
            // Shops are left untouched, and not captured, when neither a multiplier nor a row
            // applies to them.
            if (!pmActive && !hasRows) continue;
            Remember(v);
            if (Math.Abs(eff.Pm - 1f) > 0.0001f)
            {
                List<InteractablePreset> keys = new();
                Il2CppSystem.Collections.Generic.Dictionary<InteractablePreset, int>.Enumerator it = v.prices.GetEnumerator();
                while (it.MoveNext()) keys.Add(it.Current.Key);
                foreach (InteractablePreset k in keys)
                    if (k != null) v.prices[k] = Mathf.Max(0, Mathf.RoundToInt(v.prices[k] * eff.Pm));
            }
            // Rows are written after scaling, so a row price is absolute and not multiplied.
            if (hasRows)
            {
                foreach (ShopDto row in eff.S)
                {
                    if (row.C != v.companyID) continue;
                    InteractablePreset? p = Preset(row.I);
                    if (p == null) continue;
                    if (row.P < 0) v.prices.Remove(p);
                    else v.prices[p] = row.P;
                }
            }
        }
        _appliedPm = eff.Pm;
    }

    // ---- shop hooks ----

    private static void EnsureHooks()
    {
        if (_hooked) return;
        _hooked = true;
        Hook("PurchaseExecute", AfterPurchase, false);
        Hook("SellExecute", AfterSell, false);
        // Setup is hooked before the call so the price argument can be changed before the button
        // uses it.
        Hook("Setup", BeforeButtonSetup, true, "newPreset", "newPrice");
    }

    private static void Hook(string method, Action<HookArgs> cb, bool before, params string[] args)
    {
        try
        {
            HookHandle h = SharedHooks.Add(Sod.Reflect.Method(typeof(ShopSelectButtonController), method, args), Kit.Self, "Economy." + method, cb, before);
            if (!h.IsInstalled)
                Kit.Log?.LogWarning($"Economy: ShopSelectButtonController.{method} could not be hooked ({h.Outcome} {h.Detail}).");
        }
        catch (Exception ex)
        {
            Kit.Log?.LogWarning($"Economy: hooking ShopSelectButtonController.{method} failed: {Guard.Unwrap(ex).Message}");
        }
    }

    // sell buttons show the price scaled by the sell multiplier
    private static void BeforeButtonSetup(HookArgs a)
    {
        // Example: with Sm 0.5 a sell button priced 200 shows 100. Nothing changes when Sm is
        // about 1 or the button is not in sell mode.
        if (Math.Abs(_eff.Sm - 1f) < 0.0001f || !a.Get<bool>("newSellMode", false)) return;
        int price = a.Get<int>("newPrice", 0);
        a.Set("newPrice", Mathf.Max(0, Mathf.RoundToInt(price * _eff.Sm)));
    }

    /// <summary>
    /// The shop stays default when the company cannot be read. The item name comes from the
    /// button's preset or else from the sold interactable's preset.
    /// </summary>
    private static ShopTradeArgs? Trade(HookArgs a)
    {
        ShopSelectButtonController b = a.InstanceAs<ShopSelectButtonController>();
        if (b == null) return null;
        CompanyRef shop = default;
        try
        {
            Company? co = b.buyController != null ? b.buyController.company : null;
            if (co != null) shop = new CompanyRef(co.companyID);
        }
        catch { }
        string item = "";
        try { item = b.preset != null ? b.preset.name : (b.sellInteractable?.preset?.name ?? ""); }
        catch { }
        return new ShopTradeArgs { Shop = shop, Item = item, Price = b.price };
    }

    private static void AfterPurchase(HookArgs a)
    {
        // Trades are raised only for calls on the main thread.
        if (!a.IsMainThread || !Sod.Economy.PurchasedEvent.HasSubscribers) return;
        ShopTradeArgs? t = Trade(a);
        if (t != null) Sod.Economy.PurchasedEvent.Raise(t.Stamp(Origin.Local, PlayerRef.Local, true));
    }

    private static void AfterSell(HookArgs a)
    {
        if (!a.IsMainThread || !Sod.Economy.SoldEvent.HasSubscribers) return;
        ShopTradeArgs? t = Trade(a);
        if (t != null) Sod.Economy.SoldEvent.Raise(t.Stamp(Origin.Local, PlayerRef.Local, true));
    }

    // ---- regular payments ----

    // charges every interval that fell due since the start time, at most 24 at once;
    // costs never take the player's money below zero
    private static void PayDue()
    {
        // Settles each payment once per hour change.
        if (!GameState.WorldReady || _eff.Pay.Count == 0 || _paid == null) return;
        float now = Now();
        foreach (PayDto p in _eff.Pay)
        {
            if (p.E <= 0) continue;
            // The interval is E / 60 in gameTime units. Example: E 120 gives an interval of 2.0,
            // so with T0 10 and now 17, due is floor(3.5) = 3.
            double interval = p.E / 60d;
            long due = (long)Math.Floor((now - p.T0) / interval);
            if (due <= 0) continue;
            // The key includes the start time in round-trip format, so a payment restarted at a
            // new time counts from zero.
            string key = p.K + "@" + p.T0.ToString("R");
            long paid = _paid.Value.TryGetValue(key, out long n) ? n : 0L;
            if (paid >= due) continue;
            // At most 24 intervals are paid at once, yet the record below is set to due. Intervals
            // beyond 24 are therefore not paid later.
            long times = Math.Min(due - paid, 24L);
            // The total is clamped to roughly ±2^30 before conversion to int.
            int amount = (int)Math.Max(-1073741824L, Math.Min(1073741823L, p.A * times));
            // A cost is capped at the money held. With 50 money, -300 becomes -50, and with 0
            // money nothing is charged but the intervals are still recorded.
            if (amount < 0) amount = -Math.Min(-amount, Math.Max(0, PlayerImpl.Money()));
            if (amount != 0) PlayerImpl.AddMoney(amount, false);
            _paid.Update(m => { m[key] = due; return m; });
            string sign = amount >= 0 ? "+" : "−";
            if (amount != 0)
                Sod.Hud.Notify($"{(string.IsNullOrEmpty(p.R) ? p.K : p.R)}: {sign}{Math.Abs(amount)}", amount >= 0 ? NotifyStyle.Success : NotifyStyle.Warning, default);
        }
    }
}
