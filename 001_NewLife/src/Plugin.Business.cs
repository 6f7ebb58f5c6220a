/*
 * Runs a player-owned shop in a commercial unit: buying and naming it, selling it back, and the
 * hourly, per-tick and midnight steps that bring customers, ring up sales, order stock, pay staff
 * and close the books. Every change goes through _biz.Update with a lambda that returns the new
 * state, and B reads the current state. BusinessHour moves staff and picks customers: it either
 * sends citizens walking to the unit or, when the player is away, runs AwayCustomers to simulate
 * visits. BusinessTick then turns each citizen found inside into one Sale. _bizSeenToday and
 * _bizSeenDay are shared by both paths, so a customer is rolled at most once per day.
 * BusinessMidnight pays wages, rolls sick days, moves today's counters into yesterday's and sends
 * the weekly report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SodApi;
using UnityEngine;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    private void BuyBusiness(NewAddress a, string kind)
    {
        if (BusinessNotForDetective()) return;
        // A null unit, one that is no longer vacant commercial, the player's own office, or an
        // existing business all end here without charging.
        if (HasBusiness || a == null || !IsVacantCommercial(a) || a.id == OwnedOfficeId)
        { Sod.Hud.Notify(Lang.T("That unit isn't for sale any more.")); return; }
        // A non-null result is the name of whoever already owns this unit id.
        string theirs = OfficeOfOther(a.id);
        if (theirs != null) { Sod.Hud.Notify(Lang.F($"{theirs} already bought that unit."), NotifyStyle.Warning); return; }
        int price = UnitPrice(a);
        if (Sod.Player.Money < price)
        { Sod.Hud.Notify(Lang.F($"You need {price} Crows (you have {Sod.Player.Money})."), NotifyStyle.Warning); return; }
        // k supplies the label and opening hours used for the new state.
        var k = KindOf(kind);
        var unit = (AddressRef)a;
        // The price is taken before the key, passcode and state are set up, and nothing below
        // gives it back.
        OwnMoney(-price);
        Sod.Player.AddKey(unit); // deeds include a key
        Sod.Player.AddPasscode(unit);
        // The previous state is ignored and a fresh BusinessState is built, so stock, staff and
        // counters start at their defaults.
        _biz.Update(_ =>
        {
            var b = new BusinessState();
            b.Unit = unit;
            b.Kind = kind;
            b.Price = price;
            b.BoughtDay = Sod.Time.Now.DayIndex;
            // With L active, the last word of L.Name is used, so a two-word name gives its second
            // word, then "'s", then the label; otherwise "The" plus the label.
            b.Name = L.IsActive ? Lang.F($"{L.Name.Split(' ').Last()}'s {Lang.T(k.label)}") : Lang.F($"The {Lang.T(k.label)}");
            // The unit's and company's names before the purchase are kept so ApplyBusinessName can
            // replace them and SellBusiness can restore them.
            b.OriginalName = a.name;
            b.OriginalCompanyName = a.company?.name ?? "";
            b.OpenHour = k.hourOpen;
            b.CloseHour = k.hourClose;
            b.WeekStart = Sod.Time.Now.DayIndex;
            b.RegularsSeeded = true;
            return b;
        });
        OwnedBusinessId = unit.Id;
        ApplyBusinessName();
        Mod.Log.Info($"Business: bought {unit.Name} as a {kind} for {price}");
        Sod.Hud.Notify(Lang.F($"{unit.Name} is yours – a {Lang.T(k.label.ToLowerInvariant())}. Order stock, then open up (Ctrl+Alt+B). Inside, Edit Decor on your bio screen redecorates it."), NotifyStyle.Success);
        // The prompt's default is the generated name; an empty or whitespace answer keeps it.
        _bizPopup = Sod.Hud.Prompt(Lang.T("Name your business"), Lang.T("What should it say over the door?"),
            name =>
            {
                name = (name ?? "").Trim();
                if (name.Length == 0) return;
                string previous = B.Name;
                // Names are cut to 40 characters: a 45-character entry keeps its first 40.
                _biz.Update(b => { b.Name = name.Length > 40 ? name[..40] : name; return b; });
                // Passing the name before the rename lets the generated name be replaced wherever
                // it already appears.
                ApplyBusinessName(previous);
            }, B.Name);
    }

    /// <summary>The unit above the door and its company get the business's name,
    /// everywhere they appear — including the renames their previous owner applied.</summary>
    private void ApplyBusinessName(string? previous = null)
    {
        // Nothing happens while the unit has no Native object or the business has no name.
        NewAddress? a = B.Unit.Native;
        if (a == null || string.IsNullOrEmpty(B.Name)) return;
        try
        {
            // Gathers every name the unit may still show, drops empty ones and the new name
            // itself, and removes duplicates, so each old name is replaced once and never with
            // itself.
            var old = new[] { B.OriginalName, B.OriginalCompanyName, previous, a.name, a.company?.name }
                .Where(s => !string.IsNullOrEmpty(s) && s != B.Name).Distinct().ToList();
            RenameEverywhere(a, old!, B.Name);
            // Assigned after RenameEverywhere; any exception is only logged, so buying or renaming
            // still finishes.
            a.name = B.Name;
            if (a.company != null) a.company.name = B.Name;
        }
        catch (Exception ex) { Mod.Log.Info("Business: name: " + ex.Message); }
    }

    private void SellBusiness()
    {
        if (!HasBusiness) return;
        // A second business has to be sold first.
        if (HasBranch) { Sod.Hud.Notify(Lang.F($"Sell your second business ({Br.Name}) first.")); return; }
        var b = B;
        // The refund is Price times OfficeSellBack, rounded: a price of 1000 with a factor of 0.6
        // gives 600.
        int back = (int)Math.Round(b.Price * OfficeSellBack);
        _bizPopup = Sod.Hud.Confirm(Lang.F($"Sell {b.Name}?"),
            Lang.F($"You get {back} Crows back, plus the {b.Till + b.Cash} Crows at the business. Your staff are let go."),
            yes =>
            {
                if (!yes) return;
                // Pays the refund plus Till, Cash and CourierAmount, all read from b when the
                // dialog opened.
                OwnMoney(back + b.Till + b.Cash + b.CourierAmount);
                NewAddress? a = b.Unit.Native;
                try
                {
                    // Old names are restored only when one was recorded; any exception is ignored
                    // so the sale still completes.
                    if (a != null && b.OriginalName.Length > 0)
                    {
                        RenameEverywhere(a, new List<string> { b.Name }, b.OriginalName);
                        a.name = b.OriginalName;
                        if (a.company != null && b.OriginalCompanyName.Length > 0) a.company.name = b.OriginalCompanyName;
                    }
                }
                catch { }
                // Only workers whose Game flag is false are sent home.
                foreach (var w in b.Staff.Where(x => !x.Game)) SendHome(w.CitizenId);
                LeaveOwnerJob();
                // The state becomes a default BusinessState and both ids go back to -1.
                _biz.Update(_ => new BusinessState());
                OwnedBusinessId = -1;
                OwnedBusinessCompanyId = -1;
                Sod.Hud.Notify(Lang.F($"Sold for {back} Crows."));
            }, Lang.T("Sell"), Lang.T("Keep it"));
    }

    /// <summary>True when the door leads inside this unit (in either order).</summary>
    private bool DoorTouches(DoorRef door, int addressId)
    {
        try
        {
            object wall = Native.Get(door.Native, "wall");
            var a = Native.Get(Native.Get(wall, "node"), "gameLocation") as NewGameLocation;
            var b = Native.Get(Native.Get(Native.Get(wall, "otherWall"), "node"), "gameLocation") as NewGameLocation;
            // The comparison is true only when exactly one side of the wall is this address, so a
            // door between two rooms of the same unit gives false; any failure reading the wall
            // also gives false.
            return (a?.thisAsAddress?.id == addressId) != (b?.thisAsAddress?.id == addressId);
        }
        catch { return false; }
    }

    private bool BizOpenAt(int hour)
    {
        var b = B;
        if (b.ClosedToday) return false;
        // Handles hours that run past midnight: open 20 and close 2 is open at 23 and 1 but not at
        // 2 or 19; open 9 and close 17 is open 9 to 16. Equal hours are never open.
        return b.OpenHour > b.CloseHour
            ? hour >= b.OpenHour || hour < b.CloseHour
            : hour >= b.OpenHour && hour < b.CloseHour;
    }

    private bool OwnerInShop => HasBusiness && Sod.Player.Address == B.Unit;

    /// <summary>A worker counts while they're at work (not home sick today).</summary>
    private IEnumerable<BizWorker> OnDuty(string role) => B.Staff.Where(w =>
        w.Role == role && w.SickDay != Sod.Time.Now.DayIndex && PeopleAt(B.Unit.Id).Contains(w.CitizenId));

    private bool SomeoneServing
    {
        get
        {
            // The owner or partner being inside is enough; otherwise any on-duty clerk, manager or
            // staff member.
            if (OwnerInShop || BizPartnerInShop) return true;
            return OnDuty("clerk").Any() || OnDuty("manager").Any() || OnDuty("staff").Any();
        }
    }

    private void BusinessTick()
    {
        // _bizTick is incremented before the test, so only every second call goes on.
        if (!HasBusiness || !Sod.Player.IsReady || ((++_bizTick) % 2) != 0) return;
        OwnerJobTick();
        EnsureCrate();
        // A new day: the daily repeat customers can drop in again.
        long day = Sod.Time.Now.DayIndex;
        // Clearing the set at a day change lets each citizen be rolled again.
        if (_bizSeenDay != day) { _bizSeenDay = day; _bizSeenToday.Clear(); }
        if (!BizOpenAt(Sod.Time.Now.Hour)) return;
        var staff = new HashSet<int>(B.Staff.Select(w => w.CitizenId));
        int me = L.IsActive ? L.Target.Id : -1;
        foreach (int c in PeopleAt(B.Unit.Id))
        {
            // Staff and L's target never buy; Add returns false for anyone already seen today.
            if (staff.Contains(c) || c == me || !_bizSeenToday.Add(c)) continue;
            Sale(c);
        }
    }

    /// <summary>
    /// serving overrides SomeoneServing; AwayCustomers passes its own value. Example chance: price
    /// level 1 with fittings gives min(95, 70+10) = 80, and a clinic divides that to 16.
    /// </summary>
    private void Sale(int customer, bool? serving = null)
    {
        var b = B;
        var kind = KindOf(b.Kind);
        bool covered = serving ?? SomeoneServing;
        // priceLevel 0 = cheap (sells more), 2 = expensive (sells less)
        int chance = Math.Min(95, new[] { 85, 70, 50 }[b.PriceLevel]
            + (BizHas("fittings") ? 10 : 0))
            / (b.Kind == "clinic" ? 5 : 1);
        // Self-serve covers an unattended shop only while there is stock, at half the chance: 80
        // becomes 40.
        if (!covered && BizHas("selfserve") && b.Stock > 0) { covered = true; chance /= 2; }
        // Every visitor counts as a customer, whether or not they buy.
        _biz.Update(x => { x.CustomersToday++; return x; });
        // Uncovered or out of stock: the customer is turned away and reputation drops by 1, never
        // below 0.
        if (!covered || b.Stock <= 0)
        {
            TurnedAway(customer);
            _biz.Update(x => { x.MissedToday++; x.Reputation = Math.Max(0, x.Reputation - 1); return x; });
            // The warning fires only when MissedToday modulo 5 is 1, not for every lost customer.
            if (b.Stock <= 0 && b.MissedToday % 5 == 1)
                Sod.Hud.Notify(Lang.F($"{b.Name}: a customer left – you're out of stock."), NotifyStyle.Warning);
            return;
        }
        // Regulars are already known to buy: more likely to sell.
        if (IsRegular(customer)) chance = Math.Min(95, chance + 15);
        chance = EventBuyChance(chance);
        // Next(100) returns 0 to 99, so a chance of 40 sells 40% of the time.
        if (_rng.Next(100) >= chance) return;
        double mult = new[] { 0.75, 1.0, 1.4 }[b.PriceLevel] * (BizHas("fittings") ? 1.15 : 1.0);
        // With unitPrice 30, the base is 20 to 40; at price level 2 with fittings the multiplier
        // is 1.4 × 1.15 = 1.61, so 30 becomes 48. Amounts are at least 1 before EventAmount.
        int amount = EventAmount(Math.Max(1, (int)Math.Round((kind.unitPrice + _rng.Next(-kind.unitPrice / 3, kind.unitPrice / 3 + 1)) * mult)));
        _biz.Update(x =>
        {
            x.Stock--;
            x.Till += amount;
            x.TodayTakings += amount;
            x.SalesToday++;
            // One sale in four raises reputation, capped at 100.
            if (_rng.Next(4) == 0) x.Reputation = Math.Min(100, x.Reputation + 1);
            return x;
        });
        Served(customer);
        if (OwnerInShop)
            Sod.Hud.Notify(Lang.F($"{NameOf(customer)} bought something: +{amount} Crows (till {B.Till})."));
    }

    /// <summary>Hourly nudges: staff go in at opening, home at closing.</summary>
    private void BusinessHour(int hour)
    {
        var b = B;
        var kind = KindOf(b.Kind);
        // Loops over a copy of the staff list.
        foreach (var w in b.Staff.ToList())
        {
            try
            {
                var citizen = (CitizenRef)w.CitizenId;
                // Workers with the Game flag, dead workers, workers without a Native object and
                // workers off sick today are not moved.
                if (w.Game || citizen.Native == null || citizen.Native.isDead || w.SickDay == Sod.Time.Now.DayIndex) continue;
                // The % 24 lets a stored hour of 24 or more match the clock. On a ClosedToday day
                // staff are not sent in but are still sent home.
                if (hour == b.OpenHour % 24 && !b.ClosedToday) CitizenOrders.GoTo(citizen, b.Unit);
                else if (hour == b.CloseHour % 24)
                {
                    var home = citizen.Native.Home();
                    if (home.IsValid) CitizenOrders.GoTo(citizen, home);
                }
            }
            catch { }
        }
        // These hooks can change the state, so B is read again after them.
        BusinessLifeHour(hour);
        BusinessEventsHour(hour);
        // re-read: they may have closed early
        b = B;
        if (hour == b.CloseHour % 24) { CloseBusinessDay(); return; }
        if (!BizOpenAt(hour)) return;
        // Running at reputation 60 and price level 0 gives 60/30 + 1 = 3 customers; not running
        // gives 1 + 3 + 1 = 5. A sign adds one more.
        int drift = b.Running
            ? b.Reputation / 30 + (b.PriceLevel == 0 ? 1 : 0)
            : 1 + b.Reputation / 20 + (b.PriceLevel == 0 ? 1 : 0);
        if (BizHas("sign")) drift++;
        drift = EventWant(drift, hour);
        var building = b.Unit.Building;
        // When away or in a fast hour, visits are simulated; otherwise citizens are walked to the
        // unit and BusinessTick sells to them once they are inside.
        if (_bizFastHour || PlayerAwayFrom(b.Unit))
        {
            AwayCustomers(drift);
        }
        else
        {
        SendRegulars();
        var pool = Sod.World.Citizens.Where(c => c != null && c.IsAlive()
            && !b.Staff.Any(w => w.CitizenId == c.humanID)
            && c.currentGameLocation?.thisAsAddress?.id != b.Unit.Id).ToList();
        var nearby = pool.Where(c =>
        {
            try { return building.IsValid && Vector3.Distance(c.transform.position, building.Position) < 120f; }
            catch { return false; }
        }).ToList();
        // Citizens within 120 units of the building are preferred when there are enough of them;
        // otherwise the whole pool is used, shuffled, and drift of them are taken.
        foreach (var c in (nearby.Count >= drift ? nearby : pool).OrderBy(_ => _rng.Next()).Take(drift))
        {
            try { CitizenOrders.GoTo((CitizenRef)c.humanID, b.Unit); } catch { }
        }
        }
        // A manager orders automatically below 35% stock when nothing is already pending.
        if (b.Stock < 35 && b.PendingStock == 0 && b.Staff.Any(w => w.Role == "manager"))
            Restock(true);
    }

    /// <summary>True when you're not in the shop and not near its building.</summary>
    private bool PlayerAwayFrom(AddressRef unit)
    {
        // The owner inside is never away. A missing building, a player who is not ready, more than
        // 90 units of distance, or any error counts as away.
        if (OwnerInShop) return false;
        try
        {
            var b = unit.Building;
            return !b.IsValid || !Sod.Player.IsReady || Vector3.Distance(Sod.Player.Position, b.Position) > 90f;
        }
        catch { return true; }
    }

    /// <summary>Open while you're away: regulars who haven't come in keep up their
    /// habit, and a few ordinary customers turn up – each is either served or turned away.</summary>
    private void AwayCustomers(int newcomers)
    {
        var b = B;
        long now = Sod.Time.Now.DayIndex;
        if (_bizSeenDay != now) { _bizSeenDay = now; _bizSeenToday.Clear(); }
        // Opening length in hours, wrapped past midnight: open 20 and close 2 gives 6; equal hours
        // count as 24.
        int hours = ((b.CloseHour - b.OpenHour) % 24 + 24) % 24;
        if (hours == 0) hours = 24;
        var staff = new HashSet<int>(b.Staff.Select(w => w.CitizenId));
        int me = L.IsActive ? L.Target.Id : -1;
        var ids = (b.Regulars ?? new List<int>())
            .Where(id => !_bizSeenToday.Contains(id) && _rng.NextDouble() < 0.8 / hours).ToList();
        try
        {
            // Newcomers are random citizens who are not staff, not L's target, not yet seen and
            // not regulars; an error leaves only the regulars.
            var pool = Sod.World.Citizens.Where(c => c != null && c.IsAlive()
                    && !staff.Contains(c.humanID) && c.humanID != me
                    && !_bizSeenToday.Contains(c.humanID) && !(b.Regulars?.Contains(c.humanID) ?? false))
                .ToList();
            ids.AddRange(pool.OrderBy(_ => _rng.Next()).Take(newcomers).Select(c => c.humanID));
        }
        catch { }
        // Anyone on staff who isn't off sick today covers the counter.
        bool covered = b.Staff.Any(w => w.SickDay != Sod.Time.Now.DayIndex);
        // At most 12 visitors are handled per call.
        foreach (int id in ids.Take(12))
        {
            if (!_bizSeenToday.Add(id)) continue;
            // Dead or unresolvable citizens are skipped, but they stay marked as seen.
            try { if (((CitizenRef)id).Native?.isDead ?? true) continue; }
            catch { continue; }
            Sale(id, serving: covered);
            _awayCustomers++;
        }
    }

    /// <summary>What a full stocking costs: forty times the kind's median sale, at
    /// least 100, and 30% less with a supplier.</summary>
    private int StockCost => (int)(Math.Max(100, KindOf(B.Kind).unitPrice * 100 * 4 / 10) * (BizHas("supplier") ? 0.7 : 1));
    /// <summary>How much stock (in %) an order adds to fill the stockroom.</summary>
    private int OrderAmount => HasBusiness ? Math.Max(0, 100 - B.Stock - B.PendingStock - B.CrateLeft) : 0;
    /// <summary>
    /// With unitPrice 30: 30×100×4/10 = 1200, or 840 with a supplier; an order of 60% then costs
    /// 840×60/100 = 504, rounded down.
    /// </summary>
    private int OrderCost => StockCost * OrderAmount / 100;

    private void Restock(bool byManager)
    {
        int amount = OrderAmount, cost = OrderCost;
        // Manager orders fail silently here; the player gets a message.
        if (amount <= 0 || cost <= 0)
        { if (!byManager) Sod.Hud.Notify(B.PendingStock > 0 ? Lang.T("The rest is already on its way.") : Lang.T("The stockroom is full.")); return; }
        if (!PayFromBusiness(cost, Lang.F($"stock for {B.Name}")))
        { Sod.Hud.Notify(Lang.F($"Stock costs {cost} Crows – you don't have enough."), NotifyStyle.Warning); return; }
        // With a supplier delivery takes 1 day; without one it takes 1 to 3.
        int days = BizHas("supplier") ? 1 : 1 + _rng.Next(3); // the supplier delivers the next day
        long due = Sod.Time.Now.DayIndex + days;
        _biz.Update(b =>
        {
            b.PendingStock += amount;
            // A DeliveryDay of 0 means nothing is due; otherwise the earlier due day is kept.
            b.DeliveryDay = b.DeliveryDay > 0 ? Math.Min(b.DeliveryDay, due) : due;
            b.WeekStock += cost;
            return b;
        });
        Sod.Hud.Notify(Lang.F($"{(byManager ? Lang.T("Your manager ordered") : "Ordered")} stock for {B.Name}: −{cost} Crows. It arrives in {days} day(s)."));
        Mod.Log.Info($"Business: ordered {amount}% stock for {cost}, due day {due}");
    }

    /// <summary>End of a day's opening: the day's tally; the till, less the partner's
    /// share, goes into the business's cash.</summary>
    private void CloseBusinessDay()
    {
        var b = B;
        Sod.Hud.Notify(Lang.F($"{b.Name} closed: {b.CustomersToday} customers, {b.SalesToday} sales, +{b.Till} Crows{(b.MissedToday > 0 ? Lang.F($" ({b.MissedToday} left without buying)") : "")}."),
            b.Till > 0 ? NotifyStyle.Success : NotifyStyle.Info);
        Mod.Log.Info($"Business: day closed – {b.CustomersToday} customers, {b.SalesToday} sales, {b.Till} Crows, stock {b.Stock}, regulars {b.Regulars?.Count ?? 0}");
        // The whole till counts toward the week's takings; Cash gets the till minus the partner's
        // share: a till of 200 with a share of 50 adds 150.
        int share = PartnerShareOf(b.Till);
        _biz.Update(x => { x.WeekTakings += x.Till; x.Cash += x.Till - share; x.Till = 0; return x; });
        SendPartnerShare(share);
        if (OwnerInShop) CollectCash();
    }

    private void BusinessMidnight()
    {
        var b = B;
        // When the business can't pay the bill, the highest-paid worker quits; only one worker
        // quits per night.
        int bill = b.Staff.Sum(w => w.DailyWage);
        if (bill > 0)
        {
            if (PayFromBusiness(bill, Lang.F($"wages at {b.Name}")))
                _biz.Update(x => { x.WeekWages += bill; return x; });
            else
            {
                var quit = b.Staff.OrderByDescending(w => w.DailyWage).First();
                _biz.Update(x => { x.Staff.Remove(quit); return x; });
                SendHome(quit.CitizenId);
                Sod.Hud.Notify(Lang.F($"{b.Name}: you couldn't pay the wages – {quit.Name} quit."), NotifyStyle.Warning);
            }
        }
        // A fresh roster of sickies each day (some workers sit out a shift).
        long today = Sod.Time.Now.DayIndex;
        // Each worker has a 3 in 100 chance of being marked sick for the new day.
        foreach (var w in b.Staff.Where(_ => _rng.Next(100) < 3).ToList())
            _biz.Update(x => { w.SickDay = today; return x; });
        _biz.Update(x =>
        {
            // Today's counters become yesterday's, then reset to zero.
            x.YdCustomers = x.CustomersToday;
            x.YdSales = x.SalesToday;
            x.YdTakings = x.TodayTakings;
            x.YdMissed = x.MissedToday;
            if (x.OnHouseToday > 0) (x.Events ??= new()).Add(Lang.F($"On the house for you yesterday: {x.OnHouseToday} (stock)"));
            x.OnHouseToday = 0;
            x.ClosedToday = false;  // the screen's Closed-today tick expires at midnight
            x.MissedToday = x.TodayTakings = x.CustomersToday = x.SalesToday = 0;
            return x;
        });
        // After 7 or more days the week is reported and its counters restart from today.
        if (today - b.WeekStart >= 7)
        {
            // Example: takings 2000, wages 900 and stock 1300 give a net of −200.
            int net = b.WeekTakings - b.WeekWages - b.WeekStock;
            string report = Lang.F($"Takings: +{b.WeekTakings:N0}\nWages: -{b.WeekWages:N0}\nStock: -{b.WeekStock:N0}\nNet: {(net >= 0 ? "+" : "-")}{Math.Abs(net):N0} Crows\nReputation: {b.Reputation}/100 · stock {b.Stock}%");
            var manager = b.Staff.FirstOrDefault(w => w.Role == "manager");
            // The report is mailed from the manager; without a manager, or if the mail fails, a
            // short note shows on the HUD instead.
            if (manager == null || !MailPlayer(manager.CitizenId, Lang.F($"{b.Name} – weekly report"), report))
                Sod.Hud.Notify(Lang.F($"{b.Name} this week: net {(net >= 0 ? "+" : "−")}{Math.Abs(net):N0} Crows."));
            _biz.Update(x => { x.WeekStart = today; x.WeekWages = x.WeekStock = x.WeekTakings = 0; return x; });
        }
        BusinessEventsMidnight();
    }
}
