/*
 * Runs the daily life of the player's business: regulars who stop coming after being turned away,
 * paying costs from business cash and then the wallet, collecting cash or sending it home by
 * courier, and an hourly tick that handles deliveries, courier payouts, a night robbery roll at
 * hour 3 and a morning report at hour 7. Every change goes through _biz.Update with a function
 * that edits the state and returns it, and the code takes B again after an update instead of
 * keeping an older copy. The business window is opened, built, refilled and closed here, and it
 * falls back to popups for good once it fails.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using BepInEx;
using HarmonyLib;
using SodApi;
using UnityEngine;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    // ---------------------------------------------------------------------
    // the business
    // ---------------------------------------------------------------------

    private void TurnedAway(int customer)
    {
        // Customers who are not regulars are ignored, so turning them away has no lasting effect.
        if (!IsRegular(customer)) return;
        // A missing dictionary or entry counts as zero misses, so the first turn-away gives 1,
        // which is stored, and the second gives 2, which removes the regular.
        var misses = (B.RegularMisses != null && B.RegularMisses.TryGetValue(customer, out var m) ? m : 0) + 1;
        if (misses >= 2)
        {
            // Removes the customer from both maps, so no miss count is left behind, and logs an
            // event for the next morning report.
            _biz.Update(x => { x.Regulars.Remove(customer); x.RegularMisses.Remove(customer);
                x.Events.Add(Lang.F($"{NameOf(customer)} stopped coming (turned away twice)")); return x; });
            Mod.Log.Info($"Business: lost regular {NameOf(customer)} ({B.Regulars.Count} left)");
        }
        else
        {
            // RegularMisses can still be null in stored state, so it is created here before the
            // count is written.
            _biz.Update(x => { (x.RegularMisses ??= new())[customer] = misses; return x; });
        }
    }

    /// <summary>
    /// Cash above this limit is at risk overnight, and a safe doubles it: a limit of 500 becomes
    /// 1000.
    /// </summary>
    private int SafeLimit => TillRiskLimit * (BizHas("safe") ? 2 : 1);

    // business cash first, then your wallet. True when all can be paid.
    private bool PayFromBusiness(int amount, string what)
    {
        // Zero or negative amounts count as paid and change nothing.
        if (amount <= 0) return true;
        var cash = HasBusiness ? B.Cash : 0;
        var fromCash = Math.Min(cash, amount);
        var fromWallet = amount - fromCash;
        // With amount 300 and 200 in business cash, 200 comes from cash and 100 from the wallet.
        // If the wallet holds less than 100, nothing is taken and false is returned. Without a
        // business, the wallet pays everything.
        if (fromWallet > Sod.Player.Money) return false;
        if (fromCash > 0)
            _biz.Update(x => { x.Cash -= fromCash; return x; });
        if (fromWallet > 0) OwnMoney(-fromWallet, showMessage: false);
        Mod.Log.Info($"Business: paid {amount} for {what} ({fromCash} from the business, {fromWallet} from your wallet)");
        return true;
    }

    // cash day – done by the owner in the shop, or sent home with the courier
    private void CollectCash()
    {
        if (!HasBusiness) return;
        var hour = Sod.Time.Now.Hour;
        // The till is only added while the business is closed at this hour, because an open shop's
        // till is still in use.
        var take = B.Cash + (BizOpenAt(hour) ? 0 : B.Till);
        if (take <= 0) { Sod.Hud.Notify(Lang.T("There's no cash to collect.")); return; }
        // An owner away from the shop can still collect when the computer in use is the business
        // PC.
        if (!OwnerInShop)
        {
            // the business computer does the banking from anywhere
            if (Sod.Computers.Current == null || !IsBusinessPc(Sod.Computers.Current))
            {
                Sod.Hud.Notify(Lang.T("Collect the cash at the business – or send it home with the courier."));
                return;
            }
        }
        OwnMoney(take, showMessage: false);
        // Re-checks the opening hour so the till is cleared under the same rule that decided
        // whether it was counted.
        _biz.Update(x => { x.Cash = 0; if (!BizOpenAt(Sod.Time.Now.Hour)) x.Till = 0; return x; });
        Sod.Hud.Notify(Lang.F($"You collected {take:N0} Crows from {B.Name}."), NotifyStyle.Success);
    }

    private void SendCashHome()
    {
        if (!HasBusiness || B.Cash <= 0)
        {
            Sod.Hud.Notify(Lang.T("There's no cash to send."));
            return;
        }
        var cash = B.Cash;
        // The fee is rounded up: 255 at 10% gives 25.5, which becomes 26, so 229 arrive.
        var fee = (int)Math.Ceiling(cash * CourierFeePercent / 100.0);
        _biz.Update(x =>
        {
            // Adds to any amount already on the way, and each send moves the arrival to the day
            // after today.
            x.CourierAmount += cash - fee;
            x.CourierDay = Sod.Time.Now.DayIndex + 1; // first thing tomorrow morning
            x.Cash = 0;
            return x;
        });
        Sod.Hud.Notify(Lang.F($"The courier takes {cash:N0} Crows home for you – {cash - fee:N0} arrive tomorrow morning ({fee:N0} fee)."));
    }

    // HOURLY: deliveries, courier, morning report, night break-in + migration
    private void BusinessLifeHour(int hour)
    {
        // Missing collections are filled first, because the steps below add to them.
        if (B.Regulars == null || B.RegularMisses == null || B.Events == null)
        {
            _biz.Update(x =>
            {
                x.Regulars ??= new(); x.RegularMisses ??= new(); x.Events ??= new(); return x;
            });
        }
        // Taken after the null fix so the lists are present.
        var s = B;
        var day = Sod.Time.Now.DayIndex;

        // regulars not seeded yet – estimate them from the business
        if (!s.RegularsSeeded)
            SeedRegulars(s.Running ? EstimateRegulars(s.Unit.Native, s.Staff.Count, s.Kind)
                                   : Math.Min(8, s.Reputation / 8));

        // delivery van – seeded stock (no crate), else the wholesaler's crate
        s = B;
        // DeliveryDay -1 means nothing is ordered. Otherwise the van arrives on any later day, or
        // on the day itself from hour 8.
        if (s.PendingStock > 0 && s.DeliveryDay >= 0 && (day > s.DeliveryDay || (day == s.DeliveryDay && hour >= 8)))
        {
            var got = s.PendingStock;
            // The order is cleared before delivery, so a later hour cannot deliver it again.
            _biz.Update(x => { x.PendingStock = 0; x.DeliveryDay = -1; return x; });
            // If no crate can be placed, the stock is unpacked at once and capped at 100.
            if (DeliverToCrate(got))
            {
                _biz.Update(x => { x.Events.Add(Lang.F($"Delivery: a crate with {got}% stock in the back")); return x; });
                if (OwnerInShop)
                    Sod.Hud.Notify(Lang.F($"{B.Name}: a delivery crate came in – it's in the back, the staff unpack it."));
            }
            else
            {
                _biz.Update(x => { x.Stock = Math.Min(100, x.Stock + got);
                    x.Events.Add(Lang.F($"Delivery: {got}% stock unpacked")); return x; });
                if (OwnerInShop)
                    Sod.Hud.Notify(Lang.F($"{B.Name}: a delivery came in – the stock is unpacked ({B.Stock}%)."));
            }
            Mod.Log.Info($"Business: delivery of {got}% arrived (stock {B.Stock}, crate {B.CrateLeft})");
        }

        // crate unpacking – through the morning shift
        UnpackHour();

        // courier money – early morning
        s = B;
        // Pays out from hour 8 on any day on or after CourierDay, then clears both fields so it
        // pays only once.
        if (s.CourierAmount > 0 && s.CourierDay >= 0 && day >= s.CourierDay && hour >= 8)
        {
            var amount = s.CourierAmount;
            OwnMoney(amount, showMessage: false);
            _biz.Update(x => { x.CourierAmount = 0; x.CourierDay = -1; return x; });
            Sod.Hud.Notify(Lang.F($"The courier brought {amount:N0} Crows from {B.Name}."), NotifyStyle.Success);
        }

        // night: a shop with too much cash in it may get robbed
        if (hour == 3) NightBreakIn();
        // morning: yesterday's report lands on the manager's account
        if (hour == 7) MorningReport();
    }

    /// <summary>
    /// The robbery roll only happens when cash plus till is above SafeLimit and the owner is not in
    /// the shop.
    /// </summary>
    private void NightBreakIn()
    {
        var s = B;
        var safeLimit = SafeLimit;
        var cash = s.Cash + s.Till; // the till counts too when it's left
        if (cash <= safeLimit || OwnerInShop) return;
        // With a limit of 1000 and 2000 at risk, the chance is 5 + 1000*25/1000 = 30%, capped at
        // 50. Max(1, …) avoids dividing by zero when the limit is 0.
        var chance = Math.Min(50, 5 + (cash - safeLimit) * 25 / Math.Max(1, safeLimit));
        // A safe halves the chance again, so 30 becomes 15.
        if (BizHas("safe")) chance /= 2;
        // Next(100) gives 0–99, so a chance of 30 succeeds on 30 of the 100 values.
        if (_rng.Next(100) >= chance) return;
        // hold-up or break-in? A closed shop is a break-in; an open one is a robbery
        // at the till.
        var now = Sod.Time.Now;
        bool holdUp = BizOpenAt(now.Hour);
        // Names the first worker on duty, checking clerks, then managers, then staff. The result
        // is null when there is none or the shop is closed.
        var who = holdUp
            ? OnDuty("clerk").Concat(OnDuty("manager")).Concat(OnDuty("staff")).Select(w => w.Name).FirstOrDefault()
            : null;
        // Takes 60% up to just under 90% of the money: 2000 gives 1200 to 1799 after truncation.
        var stolen = (int)(cash * (0.6 + _rng.NextDouble() * 0.3));
        _biz.Update(x =>
        {
            // the till first – that's where the robbery happens
            var fromTill = Math.Min(x.Till, stolen);
            // The till is emptied first and the rest comes from cash, which is floored at zero.
            x.Till -= fromTill;
            x.Cash = Math.Max(0, x.Cash - (stolen - fromTill));
            x.RobbedLastNight = true;
            x.HeldUpLastNight = holdUp;
            // A hold-up costs 3 reputation and a break-in costs 2, never going below zero.
            x.Reputation = Math.Max(0, x.Reputation - (holdUp ? 3 : 2));
            x.Events.Add(holdUp
                ? (who != null ? Lang.F($"Hold-up in the night: {who} was robbed at the till – {stolen:N0} Crows taken")
                               : Lang.F($"Hold-up in the night: {stolen:N0} Crows taken from the till"))
                : Lang.F($"Break-in last night: {stolen:N0} Crows stolen"));
            return x;
        });
        Mod.Log.Info($"Business: {(holdUp ? "hold-up" : "break-in")} – {stolen} of {cash} stolen (chance {chance}%)");
        ReportOwnBreakIn(stolen);
    }

    /// <summary>
    /// Builds yesterday's summary and then clears events and robbery flags. It mails the summary to
    /// the manager, and if there is no manager or the mail is not sent, it shows a short HUD notice
    /// instead.
    /// </summary>
    private void MorningReport()
    {
        var s = B;
        var lines = new List<string>
        {
            Lang.F($"Yesterday: {s.YdCustomers} customers, {s.YdSales} sales, {s.YdTakings:N0} Crows taken") +
                (s.YdMissed > 0 ? Lang.F($", {s.YdMissed} turned away") : ""),
            Lang.F($"Regulars: {s.Regulars?.Count ?? 0}"),
            Lang.F($"Cash at the business: {s.Cash:N0} Crows") + (s.Cash + s.Till > SafeLimit ? Lang.T(" – that's a lot to leave here overnight") : ""),
            Lang.F($"Stock: {s.Stock}%") + (s.CrateLeft > 0 ? Lang.F($" (+{s.CrateLeft}% still in the crate)") : "") +
                (s.PendingStock > 0 ? Lang.F($" (+{s.PendingStock}% on its way)")
                    : s.Stock + s.CrateLeft < 25 ? Lang.T(" – running low, please order") : "")
        };
        // At most the first eight events are included.
        lines.AddRange((s.Events ?? new()).Take(8));
        var text = string.Join("\n", lines);
        // The flags are copied before the update below clears them.
        var wasRobbed = s.RobbedLastNight;
        var wasHeld = s.HeldUpLastNight;
        _biz.Update(x => { x.Events = new(); x.RobbedLastNight = x.HeldUpLastNight = false; return x; });

        // Only the first worker with the manager role receives the mail.
        var mgr = s.Staff.FirstOrDefault(w => w.Role == "manager");
        if (mgr != null && MailPlayer(mgr.CitizenId, Lang.F($"{s.Name} – morning report"), text))
            return;
        if (mgr != null || wasRobbed || s.YdCustomers > 0)
            Sod.Hud.Notify(Lang.F($"{s.Name}: {s.YdSales} sales yesterday, {s.Cash:N0} Crows waiting, {s.Regulars?.Count ?? 0} regulars") +
                (wasRobbed ? (wasHeld ? Lang.T(" – there was a hold-up!") : Lang.T(" – there was a break-in!")) : "."),
                wasRobbed ? NotifyStyle.Warning : NotifyStyle.Info);
    }

    // ---------------------------------------------------------------------
    // the business window
    // ---------------------------------------------------------------------

    // true while an "Under New Management" style mod is loaded (checked once)
    internal static bool OtherBusinessModLoaded
    {
        // Scans loaded assembly names once for two name fragments, ignoring case, and caches the
        // answer in _otherBusinessMod. An exception during the scan counts as not found and is
        // cached the same way.
        get
        {
            if (_otherBusinessMod.HasValue) return _otherBusinessMod.Value;
            var found = false;
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var name = asm.GetName().Name ?? "";
                    if (name.IndexOf("UnderNewManagement", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Proprietor", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        found = true;
                        break;
                    }
                }
            }
            catch { }
            _otherBusinessMod = found;
            return found;
        }
    }

    private void ShowBusiness()
    {
        // Without a business, the player's partner's business is tried first, then the detective
        // check, and the hint is shown only if neither handles it.
        if (!HasBusiness && ShowPartnerBusiness()) return;
        // ... nothing of theirs is managed either
        if (!HasBusiness && BusinessNotForDetective()) return;
        if (!HasBusiness)
        {
            Sod.Hud.Notify(Lang.T("You don't own a business. Ask the staff of a shop or diner \"Would the owner sell this place?\", or look at a property-sale board."));
            return;
        }
        // After one failure the popups are used for the rest of the session.
        if (_bizWindowFailed) { ShowBusinessPopup(); return; }
        try
        {
            // While input is captured, a second call closes the window, so the same action toggles
            // it.
            if (_bizCapture != null) { CloseBizWindow(); return; }
            // A dead overlay is dropped so the next line creates a new one.
            if (_bizWindow != null && !_bizWindow.IsAlive) _bizWindow = null;
            _bizWindow ??= Overlay.Create("newlife-business", BuildBizWindow, OverlayLayer.Top);
            _bizWindow.Show = OverlayVisibility.Always;
            _bizWindow.Visible = true;
            _bizWindow.BringToFront();
            // The capture is kept in _bizCapture and released only by CloseBizWindow.
            _bizCapture ??= InputCapture.Acquire(Lang.T("NewLife business window"), true, true, true, false);
            FillBizWindow();
        }
        catch (Exception e)
        {
            _bizWindowFailed = true;
            Mod.Log.Warning("Business window failed, using the popups: " + e.Message);
            CloseBizWindow();
            ShowBusinessPopup();
        }
    }

    /// <summary>
    /// Hides the overlay without destroying it, so ShowBusiness can reuse it, and releases the
    /// input capture.
    /// </summary>
    private void CloseBizWindow()
    {
        if (_bizWindow != null && _bizWindow.IsAlive) _bizWindow.Visible = false;
        _bizCapture?.Dispose();
        _bizCapture = null;
    }

    /// <summary>
    /// Closes the window and keeps the action in _reopen, to be run later.
    /// </summary>
    private void FromBizWindow(System.Action open)
    {
        CloseBizWindow();
        _reopen = open;
    }

    /// <summary>
    /// Lays out the card, the title, one tab button per BizTabs entry, the scroll list and the
    /// close button. Tab i sits at x = 20 + 114·i, so the third tab starts at 248.
    /// </summary>
    private void BuildBizWindow(OverlayCanvas canvas)
    {
        var card = UiLayout.Place(Widgets.Panel(canvas), UiAnchor.Center, x: 0, y: 0, width: 720, height: 600);
        _bizTitle = UiLayout.Place(Widgets.Label(card, Lang.T("Business"), 24, UiAnchor.Center), UiAnchor.TopMiddle, x: 0, y: -10, width: 680, height: 34);
        _bizTitle.Bold = true;
        const float buttonWidth = 108, pitch = 114;
        for (int i = 0; i < BizTabs.Length; i++)
        {
            // Copying the id into a local gives each button's lambda its own tab, not the final
            // loop value.
            var id = BizTabs[i].Item1;
            UiLayout.Place(Widgets.Button(card, Lang.T(BizTabs[i].Item2), () => { _bizTab = id; FillBizWindow(); }),
                UiAnchor.TopLeft, x: 20 + i * pitch, y: -54, width: buttonWidth, height: 34);
        }
        // The list fills the card, leaving room for the tabs above and the close button below.
        _bizList = UiLayout.Fill(Widgets.ScrollList(card, 4, 6), 20, 100, 20, 64);
        UiLayout.Place(Widgets.Button(card, Lang.T("Close"), CloseBizWindow), UiAnchor.BottomMiddle, x: 0, y: 14, width: 180, height: 38);
    }

    /// <summary>
    /// Applies the change, re-syncs the owner's shift when the player runs the business, and then
    /// refreshes the window so it shows the new state.
    /// </summary>
    private void BizChanged(System.Func<BusinessState, BusinessState> change)
    {
        _biz.Update(change);
        if (RunsOwnBusiness) SyncOwnerShift();
        FillBizWindow();
    }

}
