/*
 * Runs the business features on top of the main shop: a second business run by a hired manager,
 * with its status tab; the owner's computer, with a login screen and an app for the books; and the
 * daily events of the main business, which are happy hour, a rival's price war and city
 * inspections. Obsolete-member warnings are turned off for the whole file. Changes go through
 * _biz.Update and _branch.Update, and the code reads current values back through B and Br.
 * BusinessEventsMidnight rolls for new events, BusinessEventsHour completes or ends them, and
 * EventWant, EventBuyChance and EventAmount bend the hourly customer figures while events run.
 */
#pragma warning disable CS0618
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using SodApi;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    // ---- the second business (a branch) --------------------------------
    private void HireBranchManager()
    {
        // Without a branch there is nothing to manage, so no ad is placed and no notice is shown.
        if (!HasBranch) return;
        // Citizens already on your business's staff, or claimed elsewhere, are never offered the
        // job; the first one left gets it.
        var taken = new HashSet<int>(B.Staff.Select(w => w.CitizenId));
        // A candidate is dropped if they already work for the main business or if ClaimedByOther
        // returns something for them, so nobody holds two jobs. The remaining order of
        // Applicants() decides who gets the job.
        var cands = Applicants().Where(a => !taken.Contains(a) && ClaimedByOther(a) == null).ToList();
        // An empty pool only gives a notice. The branch keeps no manager, and the "Hire a manager"
        // button stays in the tab.
        if (cands.Count == 0) { SodApi.Sod.Hud.Notify(Lang.T("Nobody answered your ad today."), NotifyStyle.Neutral); return; }
        // The manager gets at least 30 more than their asking wage, with a floor of 60. An asking
        // wage of 20 gives max(60, 50) = 60; an asking wage of 50 gives 80.
        int i = cands[0]; int wage = Math.Max(60, AskingWage(i) + 30);
        _branch.Update(x => { x.ManagerId = i; x.ManagerName = NameOf(i); x.ManagerWage = wage; return x; });
        // The new manager is only sent to the branch if it is open at this hour. A failed order is
        // swallowed, because the hire has already been saved on the line above.
        if (BranchOpenAt(SodApi.Sod.Time.Now.Hour)) { try { CitizenOrders.GoTo((CitizenRef)i, Br.Unit); } catch { } }
        SodApi.Sod.Hud.Notify(Lang.F($"{Br.ManagerName} runs {Br.Name} now ({wage}/day)."), NotifyStyle.Good);
    }

    /// <summary>
    /// Builds the second-business tab into _bizList. Each button changes the branch and then calls
    /// FillBizWindow, so the whole tab is rebuilt from the new values.
    /// </summary>
    private void FillBranchTab()
    {
        // Without a branch, the tab only explains how to get one and when it becomes possible.
        if (!HasBranch)
        {
            _bizList.AddLabel(Lang.T("A second business: buy another empty unit – \"Open a second business here\" inside it, or \"Premises for a second business\" at a property-sale board."), 26f, 17);
            _bizList.AddLabel(Lang.F($"A manager runs it for you; every morning the takings come home ({BranchCourierPercent}% courier). Possible {BranchAfterDays} days after you opened {B.Name}."), 26f, 17);
            return;
        }
        var br = Br;
        var (_, kindName, _, oh, cl) = KindOf(br.Kind);
        // The closing hour is taken mod 24, so a shop that closes past midnight, for example at
        // 26, shows 02:00.
        _bizList.AddLabel(Lang.F($"{br.Name} – {Lang.T(kindName)} at {br.Unit.Name} · hours {oh:00}:00–{cl % 24:00}:00 · {(BranchOpenAt(SodApi.Sod.Time.Now.Hour) ? Lang.T("open now") : Lang.T("closed now"))}"), 26f, 17);
        _bizList.AddLabel(BranchManagerOk ? Lang.F($"Manager: {br.ManagerName} ({br.ManagerWage}/day)") : Lang.T("No manager – it barely sells. Hire one below."), 26f, 17);
        _bizList.AddLabel(Lang.F($"Reputation {br.Reputation}/80 · prices {Lang.T(PriceNames[br.PriceLevel])}"), 26f, 17);
        _bizList.AddLabel(Lang.F($"Yesterday: {br.YdCustomers} customers, {br.YdSales} sales, net {(br.YdNet >= 0 ? "+" : "−")}{Math.Abs(br.YdNet):N0} Crows · this week {(br.WeekNet >= 0 ? "+" : "−")}{Math.Abs(br.WeekNet):N0}"), 26f, 17);
        _bizList.AddLabel(Lang.F($"Cash there: {br.Cash:N0} Crows"), 26f, 17);
        if (!BranchManagerOk)
            _bizList.AddButton(Lang.T("Hire a manager"), () => { HireBranchManager(); FillBizWindow(); }, 34);
        // Prices cycle through three levels, 0 → 1 → 2 → 0, and the label shows both the current
        // level and the next one.
        _bizList.AddButton(Lang.F($"Prices: {Lang.T(PriceNames[br.PriceLevel])} → {Lang.T(PriceNames[(br.PriceLevel + 1) % 3])}"), () =>
        {
            _branch.Update(x => { x.PriceLevel = (x.PriceLevel + 1) % 3; return x; });
            FillBizWindow();
        }, 34);
        _bizList.AddButton(br.SendHome ? Lang.T("The takings come home every morning → keep them there") : Lang.T("The takings stay there → send them home every morning"), () =>
        {
            _branch.Update(x => { x.SendHome = !x.SendHome; return x; });
            FillBizWindow();
        }, 34);
        // Cash can only be collected in person, while the player is inside the branch, and only
        // when there is some.
        if (br.Cash > 0 && InBranch)
            _bizList.AddButton(Lang.F($"Collect the cash – {br.Cash:N0} Crows"), () =>
            {
                CollectBranchCash();
                FillBizWindow();
            }, 34);
        _bizList.AddButton(Lang.T("Show the way"), () =>
        {
            // The window is closed before the route is plotted. No route is drawn if the unit has
            // no native address.
            CloseBizWindow();
            var a = Br.Unit.Native;
            if (a != null) PlotRoute(a, Br.Name);
        }, 34);
        _bizList.AddButton(Lang.T("Rename…"), () => FromBizWindow(RenameBranchPrompt), 34);
        // The sell-back price is the purchase price times OfficeSellBack, rounded to whole Crows.
        _bizList.AddButton(Lang.F($"Sell the second business – {(int)Math.Round(br.Price * OfficeSellBack):N0} Crows back…"),
            () => FromBizWindow(SellBranch), 34);
    }
    /// <summary>
    /// Puts the branch state into one indented text line, using raw ids, kind and level numbers
    /// instead of translated labels.
    /// </summary>
    private string BranchLine()
    {
        if (!HasBranch) return "  second business: none\n";
        var b = Br;
        return $"  second business: {b.Name} ({b.Kind}) at {b.Unit.Name} #{b.Unit.Id}, manager {b.ManagerName} #{b.ManagerId} ok {BranchManagerOk} {b.ManagerWage}/day, rep {b.Reputation}, prices {b.PriceLevel}, cash {b.Cash}, send home {b.SendHome}, yesterday {b.YdCustomers}/{b.YdSales}/{b.YdNet}, week {b.WeekNet}\n";
    }

    // ---- the business's computer -------------------------------------
    private bool IsBusinessPc(ComputerInfo? c)                     // the business's computer: in the business
    {
        // Any exception while reading the unit or the address counts as "not the business PC".
        try { return HasBusiness && c != null && c.Address == B.Unit; } catch { return false; }
    }

    /// <summary>
    /// Registers two apps that only appear on the business's computer. The login app replaces the
    /// normal login screen, and the Business app shows the books. A hook that logs the player in
    /// automatically is added as well.
    /// </summary>
    private void DeclareBusinessComputer()                         // a locked computer at the shop: log in, then the books
    {
        try
        {
            // The login app has no icon and loads in 0.3 s. It offers one button, which logs in
            // with the computer's first account if that account is valid, or as the player
            // otherwise.
            Sod.Content.ComputerApp("business-login", Lang.TL("Business login"), c => c
                .Where(IsBusinessPc).HideIcon().Replace(ComputerScreenKind.Login)
                .LoadTime(0.3f)
                .OnOpen(s =>
                {
                    s.Root.Label(B.Name, 0.05f, 0.22f, 0.9f, 0.12f, 12f, TextAlignmentOptions.MidlineLeft);
                    s.Root.Text(Lang.T("Owner's computer"), 0.05f, 0.36f, 0.9f, 0.08f, 8);
                    s.Root.Button(Lang.T("Log in"), () =>
                    {
                        var accounts = s.Computer.Accounts.ToList();
                        var acc = accounts.Count > 0 && accounts[0].IsValid ? accounts[0] : Player.Instance.Ref();
                        s.Sound("login");
                        s.Computer.LogIn(acc);
                    }, 0.30f, 0.52f, 0.40f, 0.12f, 8);
                }));
            Sod.Content.ComputerApp("business", Lang.TL("Business"), c => c
                .Where(IsBusinessPc).Icon("icons/business.png")
                .LoadTime(0.6f)
                .OnOpen(BuildBusinessApp));
            // Auto-login is tried every time the player starts using a computer. BusinessAutoLogin
            // does its own check that this is the business PC.
            Sod.Computers.StartedUsing += _ => BusinessAutoLogin(Sod.Computers.Current);
            Mod.Log.Info("Computer: business app declared");
        }
        catch (Exception e) { Mod.Log.Warning("Computer: business app failed: " + e.Message); }
    }
    /// <summary>
    /// Only a business PC that is logged out and has no accounts of its own is opened as the
    /// player. A computer with accounts goes through the login app.
    /// </summary>
    private void BusinessAutoLogin(ComputerInfo? c)               // open the locked box straight to the books
    {
        try
        {
            if (!IsBusinessPc(c) || c!.IsLoggedIn || c.Accounts.Any()) return;
            bool ok = Sod.Computers.LogIn(c, Player.Instance.Ref());
            Mod.Log.Info($"Computer: logged in at the business PC – {ok}");
        }
        catch (Exception e) { Mod.Log.Info("Computer: business auto login failed: " + e.Message); }
    }
    /// <summary>
    /// Builds the books window: an info text at the top, a list below it, and four tab buttons.
    /// Each tab is a local function that fills both, and all four render rows through Render.
    /// </summary>
    private void BuildBusinessApp(ComputerScreen s)              // the books: this business, day by day
    {
        if (!HasBusiness) return;
        var p = s.Window(B.Name).Content;
        var info = p.Text("", 0f, 0.13f, 1f, 0.34f, 8);
        var list = p.List(0f, 0.48f, 1f, 0.52f, 0.20f, 8);
        // One row per line of the books: section, what, amount.
        string Money(long crows) => crows == 0 ? "" : Lang.F($"{(crows > 0 ? "+" : "−")}{Math.Abs(crows):N0} Crows");
        void Render(IEnumerable<(string, string, string)> rows)
        {
            list.Clear();
            // Empty columns are dropped before joining, so a row never shows a dangling " · ".
            foreach (var r in rows) list.Add(string.Join(" · ", new[] { r.Item1, r.Item2, r.Item3 }.Where(x => x.Length > 0)));
        }

        // Each tab catches its own exceptions and logs them, so one failing view doesn't take down
        // the window.
        void today()
        {
            try
        {
            var b = B;
            info.Text = Lang.F($"Crows: {SodApi.Sod.Player.Money:N0}") + "\n"
                      + Lang.F($"{b.Name} – {Lang.T(KindOf(b.Kind).label)}, {(BizOpenAt(SodApi.Sod.Time.Now.Hour) ? Lang.T("open now") : Lang.T("closed now"))}") + "\n"
                      + Lang.F($"Stock {b.Stock}% · prices {Lang.T(PriceNames[b.PriceLevel])} · reputation {b.Reputation}/100");
            var rows = new List<(string, string, string)>
            {
                (Lang.T("income"), Lang.T("takings"), Money(b.TodayTakings)),
                (Lang.T("income"), Lang.F($"{b.CustomersToday} customers, {b.SalesToday} sales"), ""),
                (Lang.T("income"), Lang.T("in the till"), Money(b.Till)),
            };
            // Wages are summed as negative values, so they show with a minus sign.
            if (b.Staff.Count > 0) rows.Add((Lang.T("outgoings"), Lang.T("staff wages"), Money(b.Staff.Sum(w => -w.DailyWage))));
            if (b.PendingStock > 0) rows.Add((Lang.T("stock"), Lang.F($"on its way: {b.PendingStock}% (day {b.DeliveryDay})"), ""));
            Render(rows);
        }
        catch (Exception e) { Mod.Log.Info($"BUSAPP: today: {e.Message}"); }
        }
        void staff()
        {
            try
        {
            var b = B;
            var rows = new List<(string, string, string)>();
            foreach (var w in b.Staff) rows.Add((Lang.T("outgoings"), Lang.F($"{w.Name} ({w.Role})"), Money(-w.DailyWage)));
            if (rows.Count == 0) rows.Add((Lang.T("No staff"), "", ""));
            Render(rows);
        }
        catch (Exception e) { Mod.Log.Info($"BUSAPP: staff: {e.Message}"); }
        }
        void upgrades()
        {
            try
        {
            info.Text = Lang.F($"Crows: {SodApi.Sod.Player.Money:N0}");
            list.Clear();
            foreach (var u in BizUpgrades)
            {
                // The loop value is copied into a local so each button's callback buys its own
                // upgrade.
                var up = u;
                if (BizHas(up.Key)) list.Add("✓ " + Lang.T(up.Name) + ": " + Lang.T(up.What));
                else list.Add(Lang.F($"> {Lang.T(up.Name)} – {UpgradeCost(up.Cost):N0} Crows: {Lang.T(up.What)}"), () => { BuyBizUpgrade(up); upgrades(); });
            }
        }
        catch (Exception e) { Mod.Log.Info($"BUSAPP: upgrades: {e.Message}"); }
        }
        void week()
        {
            try
        {
            var b = B;
            var rows = new List<(string, string, string)>();
            if (b.Events?.Count > 0) { rows.Add(("── " + Lang.T("this week") + " ──", "", "")); foreach (var e in b.Events) rows.Add(("", e, "")); }
            rows.Add(("── " + Lang.T("this week") + " ──", Lang.T("takings for the week"), Money(b.WeekTakings)));
            rows.Add(("", Lang.T("wages for the week"), Money(-b.WeekWages)));
            rows.Add(("", Lang.T("stock for the week"), Money(-b.WeekStock)));
            // Net is takings minus wages minus stock. Takings of 3,000, wages of 1,200 and stock
            // of 500 give +1,300 Crows.
            rows.Add(("── " + Lang.T("results") + " ──", Lang.T("net for the week"), Money(b.WeekTakings - b.WeekWages - b.WeekStock)));
            Render(rows);
        }
        catch (Exception e) { Mod.Log.Info($"BUSAPP: week: {e.Message}"); }
        }

        // Four buttons of width 0.245 with a 0.005 gap start at x = 0, 0.25, 0.5 and 0.75.
        p.Button(Lang.T("Today"), today, 0, 0, 0.245f, 0.11f, 8);
        p.Button(Lang.T("Staff"), staff, 0.245f + 0.005f, 0, 0.245f, 0.11f, 8);
        p.Button(Lang.T("Upgrades"), upgrades, 2 * (0.245f + 0.005f), 0, 0.245f, 0.11f, 8);
        p.Button(Lang.T("This week"), week, 3 * (0.245f + 0.005f), 0, 0.245f, 0.11f, 8);
        // The window opens on the Today tab.
        today();
    }

    // ---- happy hour, the price war, inspections ----------------------
    private bool HappyHourAt(int hour) => HasBusiness && B.HappyHour >= 0 && hour == B.HappyHour && BizOpenAt(hour);
    private bool HappyHourNow => HappyHourAt(SodApi.Sod.Time.Now.Hour);

    /// <summary>
    /// Collects the shop's open hours, wrapping past midnight when the closing hour is earlier than
    /// the opening hour, and orders them from opening. With open 18 and close 2, the order is
    /// 18…23, 0, 1. With no happy hour set, the first open hour is returned. With the last open
    /// hour, or an hour that isn't open, the result is −1 (off). Equal opening and closing hours
    /// give no open hours, and so −1.
    /// </summary>
    private int NextHappyHour()            // the open hour after the current happy hour; -1 after the last one
    {
        var b = B;
        var open = new List<int>();
        for (int h = 0; h < 24; h++)
            if (b.OpenHour <= b.CloseHour ? (h >= b.OpenHour && h < b.CloseHour) : (h >= b.OpenHour || h < b.CloseHour))
                open.Add(h);
        open = open.OrderBy(h => ((h - b.OpenHour) + 24) % 24).ToList();   // the day starts at opening
        if (open.Count == 0) return -1;
        if (b.HappyHour < 0) return open[0];
        int i = open.IndexOf(b.HappyHour);
        return (i >= 0 && i + 1 < open.Count) ? open[i + 1] : -1;
    }
    /// <summary>
    /// The label shows a one-hour slot and wraps at midnight, so 23 gives 23:00–00:00.
    /// </summary>
    private string HappyHourLabel => B.HappyHour >= 0 ? $"{B.HappyHour:00}:00–{(B.HappyHour + 1) % 24:00}:00" : Lang.T("off");

    /// <summary>
    /// The rival's strength is halved at price level 0 and halved again at reputation 70 or more. A
    /// strength of 20 at both gives 5%.
    /// </summary>
    private int RivalEffect                // the effect of next door from now on, in percent
    {
        get
        {
            if (!HasBusiness || !RivalActive) return 0;
            double r = B.RivalStrength;
            if (B.PriceLevel == 0) r *= 0.5;                     // a reasonable price doesn't lose customers
            if (B.Reputation >= 70) r *= 0.5;
            return (int)Math.Round(r);
        }
    }
    /// <summary>
    /// The war counts as active through the whole of its RivalUntil day.
    /// </summary>
    private bool RivalActive => HasBusiness && !string.IsNullOrEmpty(B.RivalName) && B.RivalUntil >= SodApi.Sod.Time.Now.DayIndex;

    /// <summary>
    /// Happy hour doubles demand and adds one, so 3 becomes 7, and the rival's effect is skipped in
    /// that hour.
    /// </summary>
    private int EventWant(int want, int hour)              // customers wanting in: happy hour / the price war
    {
        if (HappyHourAt(hour)) want = want * 2 + 1;
        int r = RivalEffect;
        // Rounds the rival's reduction at random so the expected value stays right. With 5 wanting
        // and a 30% effect, 3.5 plus a random value in [0,1) floors to 4 half of the time and 3
        // otherwise.
        if (r > 0 && !HappyHourAt(hour)) want = (int)Math.Floor(want * (100 - r) / 100.0 + _rng.NextDouble());
        return Math.Max(0, want);
    }
    /// <summary>
    /// Happy hour adds 20 points and the rival takes half its effect off, with the result clamped
    /// to 5..98. A chance of 60, with happy hour on and a 15% rival, gives 60 + 20 − 7 = 73.
    /// </summary>
    private int EventBuyChance(int chance)
    {
        if (HappyHourNow) chance += 20;
        chance -= RivalEffect / 2;
        return Math.Max(5, Math.Min(98, chance));
    }
    private int EventAmount(int amount)                    // happy hour: smaller purchases
    {
        if (!HappyHourNow) return amount;
        // Purchases drop to 60%, rounded, and never below one item: 3 becomes 2, and 1 stays 1.
        return Math.Max(1, (int)Math.Round(amount * 0.6));
    }
    /// <summary>
    /// Runs every hour for the main business. After each update, B is read again so the next check
    /// works on the state just written.
    /// </summary>
    private void BusinessEventsHour(int hour)
    {
        var b = B;
        long today = SodApi.Sod.Time.Now.DayIndex;

        // happy hour ends: a little reputation
        if (b.HappyHour >= 0 && hour == (b.HappyHour + 1) % 24 && BizOpenAt(b.HappyHour))
            _biz.Update(x => { x.Reputation = Math.Min(100, x.Reputation + 1); x.HappyHoursRun++; return x; });

        b = B;

        // the inspection: the owner in the shop gets a choice; otherwise straight to the result
        if (b.InspectDay >= 0 && today >= b.InspectDay && hour == b.InspectHour)
        {
            if (BizOpenAt(hour)) Inspection();
            else _biz.Update(x => { x.InspectDay = today + 1; return x; });                 // shut – tomorrow at the same hour
        }

        b = B;

        // the price war ends in the morning after its last day
        if (!string.IsNullOrEmpty(b.RivalName) && b.RivalUntil < today && hour == 8)
        {
            // The name is copied first because the update below clears RivalName.
            string name = b.RivalName;
            _biz.Update(x => { x.Events ??= new List<string>(); x.Events.Add(Lang.F($"{name} gave up the price war – your customers are back")); x.RivalName = ""; x.RivalUntil = -1; x.Reputation = Math.Min(100, x.Reputation + 2); return x; });
            SodApi.Sod.Hud.Notify(Lang.F($"{B.Name}: {name} gave up the price war – your customers are back."), NotifyStyle.Good);
        }
    }
    /// <summary>
    /// Events start only from the second day after purchase, so an unbought business (BoughtDay −1)
    /// never gets any.
    /// </summary>
    private void BusinessEventsMidnight()                  // start today's inspection or the rival's price war
    {
        var b = B;
        long today = SodApi.Sod.Time.Now.DayIndex;
        if (b.BoughtDay < 0 || today - b.BoughtDay < 2) return;              // they don't start next door on day one

        // An inspection has a 10% chance each night, but only if none is pending and the last one
        // was at least 6 days ago.
        if (b.InspectDay < 0 && (b.LastInspected < 0 || today - b.LastInspected >= 6) && _rng.Next(100) < 10)
        {
            // closeSpan is the number of open hours, with wrap-around handled. Open 20 and close 4
            // give ((−16) % 24 + 24) % 24 = 8. A span of 0 means open all day.
            int closeSpan = ((b.CloseHour - b.OpenHour) % 24 + 24) % 24; if (closeSpan == 0) closeSpan = 24;
            // The hour falls within [open+1, open+span−2]. With open 9 and close 17 it is 10..15,
            // never the first or last open hour.
            int hour = (b.OpenHour + 1 + _rng.Next(Math.Max(1, closeSpan - 2))) % 24;   // never on the doorstep at open/close
            _biz.Update(x => { x.InspectDay = today; x.InspectHour = hour; return x; });
            Mod.Log.Info($"Business: the inspector comes today at {hour}:00");
        }

        b = B;
        // A new price war has a 5% chance, but only if none is running and at least 10 days have
        // passed since the last one ended.
        if (string.IsNullOrEmpty(b.RivalName) && (b.RivalUntil < 0 || today - b.RivalUntil >= 10) && _rng.Next(100) < 5)
            StartRival();
    }

    /// <summary>
    /// The score starts at 55 plus a fifth of reputation, so 80 reputation gives 71. Penalties for
    /// stock, staffing and a crate follow, then bonuses for fittings and for the owner or a manager
    /// being there, then a random ±12, and the result is clamped to 0..100.
    /// </summary>
    private int InspectionScore(out List<string> notes)    // the inspector's score this day (0..100)
    {
        var b = B;
        notes = new List<string>();
        int score = 55 + b.Reputation / 5;
        if (b.Stock < 10) { score -= 25; notes.Add(Lang.T("empty shelves")); }
        else if (b.Stock < 30) { score -= 10; notes.Add(Lang.T("half-empty shelves")); }
        if (!SomeoneServing) { score -= 15; notes.Add(Lang.T("nobody minding the place")); }
        if (b.CrateLeft > 0) { score -= 10; notes.Add(Lang.T("an unpacked crate in the way")); }
        if (BizHas("fittings")) score += 15;
        if (OwnerInShop) score += 10; else if (OnDuty("manager").Any()) score += 5;
        score += _rng.Next(-12, 13);
        return Math.Max(0, Math.Min(100, score));
    }
    /// <summary>
    /// Every read rolls a new random amount, so callers read it once and use that value for both
    /// the payment and the message.
    /// </summary>
    private int InspectionFine => (B.Kind == "clinic") ? 750 : InspectionFineBase + _rng.Next(0, 151);
    /// <summary>
    /// LastInspected is set and the pending day is cleared first, so the inspector doesn't come
    /// again this hour. If the owner is in the shop and no other popup is open, they get a choice;
    /// otherwise the result follows at once.
    /// </summary>
    private void Inspection()                              // there, a bribe may be an option
    {
        long today = SodApi.Sod.Time.Now.DayIndex;
        _biz.Update(x => { x.LastInspected = today; x.InspectDay = -1; return x; });
        if (OwnerInShop && !PopupBusy)
        {
            int bribe = B.Kind == "clinic" ? 600 : 200;
            string text = Lang.T("A city inspector is at the door – clipboard, sharp eyes. They want to see the shop floor, the stockroom and the books.");
            string[] opts = { Lang.T("Show them around"), Lang.F($"Slip them {bribe} Crows"), Lang.T("Ask them to come back another day") };
            _bizPopup = SodApi.Sod.Hud.Popup(Lang.F($"{B.Name} – inspection"), text, opts, o =>
            {
                if (o == 0) InspectionResult(InspectionScore(out var n), n, true);
                else if (o == 1) InspectionBribe(bribe);
                else _biz.Update(x => { x.InspectDay = SodApi.Sod.Time.Now.DayIndex + 1; return x; }); // knock tomorrow at the same hour
            });
            return;
        }
        InspectionResult(InspectionScore(out var notes), notes, false);
    }
    private void InspectionBribe(int bribe)
    {
        // Without enough cash the bribe never happens: the inspection goes ahead with the owner
        // present.
        if (SodApi.Sod.Player.Money < bribe) { SodApi.Sod.Hud.Notify(Lang.F($"You don't have {bribe} Crows on you – they go round anyway."), NotifyStyle.Bad); InspectionResult(InspectionScore(out var n), n, true); return; }
        // The bribe is taken before the 70% roll, so it is lost whether the roll succeeds or
        // fails.
        OwnMoney(-bribe, false);
        if (_rng.Next(100) < 70)                               // usually works
        {
            _biz.Update(x => { x.LastInspection = Lang.T("passed (with a little help)"); x.Events ??= new List<string>(); x.Events.Add(Lang.T("Inspection: passed – the inspector didn't look too closely")); return x; });
            SodApi.Sod.Hud.Notify(Lang.T("The money disappears into a jacket pocket. \"Everything seems in order.\""), NotifyStyle.Good);
            Mod.Log.Info($"Business: inspector bribed ({bribe})");
            return;
        }
        int fine = InspectionFine * 2;                         // caught – double
        // The fine is capped at what the player and the business cash hold together.
        PayFromBusiness(Math.Min(fine, SodApi.Sod.Player.Money + B.Cash), Lang.F($"a fine at {B.Name}"));
        try { SodApi.Sod.Player.AddSocialCredit(-50, true); } catch { }
        _biz.Update(x => { x.Reputation = Math.Max(0, x.Reputation - 8); x.LastInspection = Lang.F($"failed – tried to bribe, {fine} Crows fine"); x.Events ??= new List<string>(); x.Events.Add(Lang.F($"Inspection: you tried to bribe an honest inspector – {fine:N0} Crows fine")); return x; });
        SodApi.Sod.Hud.Notify(Lang.F($"\"Are you trying to bribe a city official?\" – a {fine:N0} Crows fine and a mark against your name."), NotifyStyle.Bad);
        Mod.Log.Info($"Business: bribe refused, fine {fine}");
    }
    /// <summary>
    /// A score of 50 or more passes, with +4 reputation up to 100. A lower score fails, with a fine
    /// and −6 reputation down to 0. Both results are written to the week's events.
    /// </summary>
    private void InspectionResult(int score, List<string> notes, bool present)   // passed from 50 up
    {
        string why = notes.Count > 0 ? string.Join(", ", notes) : Lang.T("nothing to complain about");
        if (score >= 50)
        {
            _biz.Update(x => { x.Reputation = Math.Min(100, x.Reputation + 4); x.LastInspection = Lang.T("passed"); x.Events ??= new List<string>(); x.Events.Add(Lang.F($"Inspection: passed ({why})")); return x; });
            // A pass is announced only to an owner who is there. A failure is always announced.
            if (present || OwnerInShop) SodApi.Sod.Hud.Notify(Lang.F($"{B.Name} passed the inspection – a sticker for the window and +4 reputation."), NotifyStyle.Good);
            Mod.Log.Info($"Business: inspection passed ({score})");
            return;
        }
        int fine = InspectionFine;
        PayFromBusiness(Math.Min(fine, SodApi.Sod.Player.Money + B.Cash), Lang.F($"a fine at {B.Name}"));
        _biz.Update(x => { x.Reputation = Math.Max(0, x.Reputation - 6); x.LastInspection = Lang.F($"failed – {why}, {fine} Crows fine"); x.Events ??= new List<string>(); x.Events.Add(Lang.F($"Inspection: failed ({why}) – {fine:N0} Crows fine")); return x; });
        SodApi.Sod.Hud.Notify(Lang.F($"{B.Name} failed the inspection ({why}): {fine:N0} Crows fine, −6 reputation."), NotifyStyle.Bad);
        Mod.Log.Info($"Business: inspection failed ({score}: {why}), fine {fine}");
    }

    /// <summary>
    /// Picks the closest rival within 320: an address of the same kind, in a staffed company, of a
    /// shop-like preset, and not the player's own unit, branch or shelter. If none is found, no war
    /// starts.
    /// </summary>
    private void StartRival()
    {
        var b = B;
        NewAddress? best = null; float bm = 320f;
        try
        {
            var here = b.Unit.Building; if (!here.IsValid) return;
            var staffed = StaffedCompanies();
            foreach (var a in SodApi.Sod.World.Addresses)
            {
                if (a == null || a.id == b.Unit.Id || a.id == OwnedBranchId || a.company == null || a.addressPreset == null || !staffed.Contains(a.company.companyID) || a.id == ShelterAddressId || KindFromPreset(a.addressPreset.name) != b.Kind) continue;   // same trade only
                if (!Regex.IsMatch(a.addressPreset.name, "Shop|Store|Diner|Eatery|FastFood|Bar|Cafe|Chemist|Supermarket|Launderette|Clinic|Gambling", RegexOptions.IgnoreCase)) continue;
                var bu = ((AddressRef)a).Building; if (!bu.IsValid) continue;
                float dm = Vector3.Distance(bu.Position, here.Position);
                if (dm < bm) { bm = dm; best = a; }
            }
        }
        catch (Exception e) { Mod.Log.Info("Business: rival: " + e.Message); }
        if (best == null) return;
        long today = SodApi.Sod.Time.Now.DayIndex;
        // Strength is 15..35% and the war lasts 4..8 days.
        int strength = 15 + _rng.Next(21);
        int days = 4 + _rng.Next(5);
        string nm = best.name;
        _biz.Update(x => { x.RivalName = nm; x.RivalAddressId = best.id; x.RivalStrength = strength; x.RivalUntil = today + days; x.Events ??= new List<string>(); x.Events.Add(Lang.F($"{nm} started a price war – fewer customers for a while")); return x; });
        SodApi.Sod.Hud.Notify(Lang.F($"{B.Name}: {nm} nearby started a price war – about {strength}% fewer customers for a while. Cheap prices, a happy hour or an advert help."), NotifyStyle.Bad);
        Mod.Log.Info($"Business: rival {nm} (#{best.id}, {bm:0} m), {strength}% for {days} days");
    }

    /// <summary>
    /// A clinic pays 900 for an advert, and every other kind pays AdvertCost.
    /// </summary>
    private int AdvertPrice => (B.Kind == "clinic") ? 900 : AdvertCost;
    private void AdvertiseAgainstRival()                   // an advert: ends the war by tomorrow and adds reputation
    {
        if (!RivalActive) return;
        int price = AdvertPrice;
        if (!PayFromBusiness(price, Lang.F($"an advert for {B.Name}"))) { SodApi.Sod.Hud.Notify(Lang.F($"An advert costs {price} Crows – you don't have enough."), NotifyStyle.Bad); return; }
        long today = SodApi.Sod.Time.Now.DayIndex;
        // RivalUntil is capped at today, so the 08:00 check tomorrow ends the war. Until then the
        // rival's strength is halved.
        _biz.Update(x => { x.RivalUntil = Math.Min(x.RivalUntil, today); x.Reputation = Math.Min(100, x.Reputation + 3); x.RivalStrength = x.RivalStrength / 2; return x; });
        SodApi.Sod.Hud.Notify(Lang.F($"Adverts for {B.Name} go up all over the district: −{price} Crows. {B.RivalName} won't last past tomorrow."), NotifyStyle.Good);
    }
}
