/*
 * Builds the popup menus for the player's own business and the logic for the player to run it as
 * their own job. The main status popup leads to staff, stock ordering and a "more" menu, which
 * branches into prices, hours, upgrades and rename/sell. Each popup callback leaves the next
 * screen to open in _reopen, and never opens it directly. Every change to the business goes
 * through _biz.Update with a lambda that edits and returns the state. The owner-job part rewrites
 * the life record L so that the player works at the business unit with no wage, on a shift that
 * follows the business hours; the file ends with helpers for firm staff lookups, buy checks and a
 * purchase price formula.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SodApi;

namespace NewLife
{
    public sealed partial class Plugin
    {
        // ---------- businesses you can buy ----------------------------------

        private void ShowBusinessPopup()
        {
            // Without a business the popup is replaced by a notice that tells the player where
            // businesses are offered for sale.
            if (!HasBusiness)
            {
                SodApi.Sod.Hud.Notify(Lang.T("You don't own a business. Property-sale boards: \"Business premises for sale\"."));
                return;
            }
            // While PopupBusy is set, the method returns and opens no second popup.
            if (PopupBusy) return;

            // b is a snapshot used only to build the text; the callbacks change the live state
            // through _biz.Update.
            BusinessState b = B;
            (string, string, int, int, int) kind = KindOf(b.Kind);
            bool open = BizOpenAt(SodApi.Sod.Time.Now.Hour);
            // Installed upgrades are listed in BizUpgrades order by their translated display
            // names.
            string installed = string.Join(", ", BizUpgrades.Where(u => BizHas(u.Item1)).Select(u => Lang.T(u.Item2)));
            // With no staff, the line depends on the "selfserve" upgrade, because only that lets
            // sales happen while the owner is away.
            string staff = b.Staff.Count == 0
                ? (BizHas("selfserve")
                    ? Lang.T("none – the self-service till sells while you're away")
                    : Lang.T("none – customers only buy while you're here"))
                : string.Join(", ", b.Staff.Select(w => w.Name + " (" + w.Role + ")"));
            // CloseHour is shown modulo 24, so a stored close hour of 24 reads as 00:00.
            string text =
                Lang.F($"{Lang.T(kind.Item2)} · {(open ? "open" : "closed")} · hours {b.OpenHour:00}:00–{b.CloseHour % 24:00}:00\n")
                + Lang.F($"Stock {b.Stock}% · prices {Lang.T(PriceNames[b.PriceLevel])} · reputation {b.Reputation}/100\n")
                + Lang.F($"Today: {b.CustomersToday} customers, {b.SalesToday} sales, till {b.Till} Crows")
                + (b.MissedToday > 0 ? Lang.F($", {b.MissedToday} left without buying") : "")
                + "\n"
                + (BizHas("sign") || BizHas("fittings") || BizHas("supplier") || BizHas("selfserve")
                    ? Lang.F($"Upgrades: {installed}\n")
                    : "")
                + Lang.F($"Staff: {staff}");

            // Button order must match the switch below: 0 Close, 1 toggle today's closing, 2 order
            // stock, 3 staff, 4 more.
            string[] buttons =
            {
                Lang.T("Close"),
                b.ClosedToday ? Lang.T("Open again today") : Lang.T("Close for today"),
                Lang.F($"Order stock ({OrderCost})"),
                Lang.T("Staff…"),
                Lang.T("More…"),
            };
            _bizPopup = SodApi.Sod.Hud.Popup(b.Name, text, buttons, i =>
            {
                switch (i)
                {
                    // Flips ClosedToday and reopens this screen so the status and the button label
                    // show the new state.
                    case 1:
                        _biz.Update(x => { x.ClosedToday = !x.ClosedToday; return x; });
                        _reopen = ShowBusiness;
                        return;
                    case 2:
                        Restock(false);
                        _reopen = ShowBusiness;
                        return;
                    case 3:
                        _reopen = ShowBusinessStaff;
                        return;
                    case 4:
                        _reopen = ShowBusinessMore;
                        return;
                    // Index 0 (Close) and any other index leave _reopen unset, so no popup
                    // follows.
                    default:
                        return;
                }
            });
        }

        private bool BizHas(string id)
        {
            // Returns false when there is no business or the upgrade list is still null, so
            // callers need no null checks.
            return HasBusiness && B.Upgrades != null && B.Upgrades.Contains(id);
        }

        /// <summary>A clinic pays three times the list price for an upgrade.</summary>
        private int UpgradeCost(int baseCost)
        {
            // For example, a base cost of 400 becomes 1,200 for a clinic and stays 400 for any
            // other kind.
            return B.Kind == "clinic" ? baseCost * 3 : baseCost;
        }

        private void ShowBusinessUpgrades()
        {
            if (PopupBusy || !HasBusiness) return;

            BusinessState b = B;
            // Takes at most four upgrades that are not yet installed, in BizUpgrades order; a null
            // Upgrades list counts as empty. The tuple holds id, display name, base cost and
            // description.
            List<(string, string, int, string)> open = BizUpgrades
                .Where(u => !(b.Upgrades ?? new List<string>()).Contains(u.Item1))
                .Take(4)
                .ToList();
            string installed = string.Join(", ", BizUpgrades.Where(u => BizHas(u.Item1)).Select(u => Lang.T(u.Item2)));
            string text =
                (open.Count == 0
                    ? Lang.T("Everything is installed.\n")
                    : string.Join("\n", open.Select(u => $"• {Lang.T(u.Item2)} ({UpgradeCost(u.Item3):N0}): {Lang.T(u.Item4)}")) + "\n")
                + (installed.Length > 0 ? Lang.F($"Installed: {installed}\n") : "")
                + Lang.F($"Your money: {SodApi.Sod.Player.Money:N0} Crows");
            // "Back" is button 0, followed by one button per entry of open, so button i maps to
            // open[i - 1].
            string[] buttons = new[] { Lang.T("Back") }
                .Concat(open.Select(u => $"{Lang.T(u.Item2)} ({UpgradeCost(u.Item3):N0})"))
                .ToArray();

            _bizPopup = SodApi.Sod.Hud.Popup(Lang.F($"{b.Name} – upgrades"), text, buttons, i =>
            {
                // Back or an index outside the offered upgrades returns to the "more" menu.
                if (i <= 0 || i > open.Count)
                {
                    _reopen = ShowBusinessMore;
                    return;
                }
                BuyBizUpgrade(open[i - 1]);
                // Reopening rebuilds open, so the bought upgrade drops out and the next one not
                // yet installed can take its slot.
                _reopen = ShowBusinessUpgrades;
            });
        }

        private void BuyBizUpgrade((string, string, int, string) u)
        {
            int cost = UpgradeCost(u.Item3);
            // Money is checked before anything is deducted, so a failed purchase changes nothing.
            if (SodApi.Sod.Player.Money < cost)
            {
                SodApi.Sod.Hud.Notify(Lang.F($"{Lang.T(u.Item2)} costs {cost:N0} Crows (you have {SodApi.Sod.Player.Money:N0})."), NotifyStyle.Warning);
                return;
            }
            OwnMoney(-cost, false);
            _biz.Update(x =>
            {
                // The list is created on first purchase, and Contains keeps an id from being added
                // twice.
                if (x.Upgrades == null) x.Upgrades = new List<string>();
                if (!x.Upgrades.Contains(u.Item1)) x.Upgrades.Add(u.Item1);
                // The cost is added to the business Price, and Price sets the sale refund, so
                // upgrades count toward resale.
                x.Price += cost;
                // A sign adds 10 reputation, capped at 100: 95 becomes 100, not 105.
                if (u.Item1 == "sign") x.Reputation = Math.Min(100, x.Reputation + 10);
                return x;
            });
            // B is read again after the update; only the name is used here.
            SodApi.Sod.Hud.Notify(Lang.F($"{B.Name}: {Lang.T(u.Item2)} installed. −{cost:N0} Crows"), NotifyStyle.Success);
            Mod.Log.Info($"Business: upgrade {u.Item1} for {cost}");
        }

        /// <summary>Rename, sell, or take over running the business yourself.</summary>
        private void ShowBusinessRenameSell()
        {
            if (PopupBusy) return;
            BusinessState b = B;
            // "Work here yourself" is added only when the player has an active life and is not
            // already running this business.
            string[] buttons = RunsOwnBusiness || !L.IsActive
                ? new[] { "Back", "Rename", Lang.T("Sell the business") }
                : new[] { "Back", "Rename", Lang.T("Sell the business"), Lang.T("Work here yourself") };
            // The refund is 60% of Price, rounded: a Price of 12,500 gives back 7,500 Crows.
            _bizPopup = SodApi.Sod.Hud.Popup(b.Name,
                Lang.F($"Selling gives back {(int)Math.Round(b.Price * 0.6f):N0} Crows (upgrades included)."),
                buttons,
                i =>
                {
                    switch (i)
                    {
                        case 0:
                            _reopen = ShowBusinessMore;
                            return;
                        case 1:
                            {
                                // The name from before the rename is kept and passed to
                                // ApplyBusinessName after the update.
                                string old = b.Name;
                                _bizPopup = SodApi.Sod.Hud.Prompt(Lang.T("Rename"), Lang.T("The name over the door:"),
                                    name =>
                                    {
                                        // A null entry is treated as empty; blank names are
                                        // ignored, and names longer than 40 characters are cut to
                                        // 40.
                                        name = (name ?? "").Trim();
                                        if (name.Length == 0) return;
                                        _biz.Update(x => { x.Name = name.Length > 40 ? name.Substring(0, 40) : name; return x; });
                                        ApplyBusinessName(old);
                                    }, b.Name, null);
                                return;
                            }
                        // SellBusiness runs without setting _reopen, so no business popup follows
                        // a sale.
                        case 2:
                            SellBusiness();
                            return;
                        case 3:
                            // Button 3 exists only in the four-button variant above.
                            _reopen = AskRunIt;
                            return;
                        default:
                            return;
                    }
                });
        }

        private void ShowBusinessMore()
        {
            if (PopupBusy) return;
            BusinessState b = B;
            string[] buttons =
            {
                Lang.T("Back"),
                Lang.F($"Prices: {Lang.T(PriceNames[b.PriceLevel])} → {Lang.T(PriceNames[(b.PriceLevel + 1) % 3])}"),
                Lang.F($"Hours: {b.OpenHour:00}–{b.CloseHour % 24:00} → change"),
                Lang.T("Upgrades…"),
                Lang.T("Rename / sell…"),
            };
            _bizPopup = SodApi.Sod.Hud.Popup(Lang.F($"{b.Name} – more"),
                Lang.T("Cheap: more customers buy, less per sale. Expensive: fewer buy, more per sale."),
                buttons,
                i =>
                {
                    switch (i)
                    {
                        case 0:
                            _reopen = ShowBusiness;
                            return;
                        case 1:
                            // Same modulo-3 step as the label, so the button always shows the
                            // level it will switch to.
                            _biz.Update(x => { x.PriceLevel = (x.PriceLevel + 1) % 3; return x; });
                            _reopen = ShowBusinessMore;
                            return;
                        case 2:
                            _reopen = ShowBusinessHours;
                            return;
                        case 3:
                            _reopen = ShowBusinessUpgrades;
                            return;
                        case 4:
                            _reopen = ShowBusinessRenameSell;
                            return;
                        default:
                            return;
                    }
                });
        }

        /// <summary>Shift opening or closing an hour earlier or later without typing times.</summary>
        private void ShowBusinessHours()
        {
            if (PopupBusy) return;
            BusinessState b = B;
            string[] buttons =
            {
                "Back",
                Lang.T("Open 1 h earlier"),
                Lang.T("Open 1 h later"),
                Lang.T("Close 1 h earlier"),
                Lang.T("Close 1 h later"),
            };
            _bizPopup = SodApi.Sod.Hud.Popup(Lang.F($"{b.Name} – hours"),
                Lang.F($"Open {b.OpenHour:00}:00, close {b.CloseHour % 24:00}:00."),
                buttons,
                i =>
                {
                    if (i == 0)
                    {
                        _reopen = ShowBusinessMore;
                        return;
                    }
                    _biz.Update(x =>
                    {
                        // Adding 23 modulo 24 moves one hour earlier without going negative: an
                        // OpenHour of 0 becomes 23.
                        if (i == 1) x.OpenHour = (x.OpenHour + 23) % 24;
                        if (i == 2) x.OpenHour = (x.OpenHour + 1) % 24;
                        if (i == 3) x.CloseHour = (x.CloseHour + 23) % 24;
                        // Moving later wraps past midnight: a CloseHour of 23 becomes 0, so after
                        // any change here the stored hours stay within 0 to 23.
                        if (i == 4) x.CloseHour = (x.CloseHour + 1) % 24;
                        return x;
                    });
                    // When the player works at the business, their shift is updated to the new
                    // hours right away.
                    if (RunsOwnBusiness) SyncOwnerShift();
                    _reopen = ShowBusinessHours;
                });
        }

        private void ShowBusinessStaff()
        {
            if (PopupBusy) return;
            BusinessState b = B;
            List<string> buttons = new List<string> { "Back" };
            // Only the first three workers get buttons, whatever the size of the staff list.
            buttons.AddRange(b.Staff.Take(3).Select(w => Lang.F($"{w.Name} ({w.Role}, {w.DailyWage}/day)")));
            // The hire button counts only workers without the Game flag, so workers who came with
            // the business do not block hiring. With three workers, one of them Game, there are
            // four buttons and "Hire" becomes the fifth.
            if (b.Staff.Count(w => !w.Game) < 3 && buttons.Count < 5)
                buttons.Add(Lang.T("Hire someone…"));

            _bizPopup = SodApi.Sod.Hud.Popup(Lang.F($"{b.Name} – staff"),
                Lang.T("Clerks serve customers when you're away. A manager also orders stock and mails a weekly report. Wages are paid at midnight."),
                buttons.ToArray(),
                i =>
                {
                    if (i == 0)
                    {
                        _reopen = ShowBusiness;
                        return;
                    }
                    // Indices 1 up to the number of shown workers open that worker's popup, and w
                    // is captured for the reopen.
                    if (i <= Math.Min(3, b.Staff.Count))
                    {
                        BizWorker w = b.Staff[i - 1];
                        _reopen = () => ShowBizWorker(w);
                        return;
                    }
                    // Any index left over is compared with the translated hire label, because its
                    // position depends on how many workers are listed.
                    if (buttons[i] == Lang.T("Hire someone…"))
                        _reopen = ShowBizApplicants;
                });
        }

        private void ShowBizWorker(BizWorker w)
        {
            if (PopupBusy) return;

            // Game workers switch only between manager and staff, with no change of wage, and
            // cannot be let go from here.
            if (w.Game)
            {
                _bizPopup = SodApi.Sod.Hud.Popup(w.Name,
                    Lang.F($"Works here since before you bought it · {w.DailyWage} Crows a day.\nThey keep their own hours."),
                    new[] { "Back", w.Role == "manager" ? Lang.T("Make staff") : Lang.T("Make manager") },
                    i =>
                    {
                        if (i == 1)
                        {
                            _biz.Update(x => { w.Role = w.Role == "manager" ? "staff" : "manager"; return x; });
                            _reopen = () => ShowBizWorker(w);
                            return;
                        }
                        _reopen = ShowBusinessStaff;
                    });
                return;
            }

            _bizPopup = SodApi.Sod.Hud.Popup(w.Name,
                Lang.F($"{w.Role} · {w.DailyWage} Crows a day"),
                new[] { Lang.T("Back"), w.Role == "clerk" ? Lang.T("Make manager") : Lang.T("Make clerk"), Lang.T("Let go") },
                i =>
                {
                    // Hired workers switch between clerk and manager, and the wage moves by 30
                    // each way: a clerk at 50 becomes a manager at 80, and back at 50.
                    if (i == 1)
                    {
                        _biz.Update(x =>
                        {
                            w.Role = w.Role == "clerk" ? "manager" : "clerk";
                            w.DailyWage += w.Role == "manager" ? 30 : -30;
                            return x;
                        });
                        _reopen = () => ShowBizWorker(w);
                        return;
                    }
                    if (i == 2)
                    {
                        // The worker leaves the staff list first, then SendHome is called with
                        // their citizen id.
                        _biz.Update(x => { x.Staff.Remove(w); return x; });
                        SendHome(w.CitizenId);
                        SodApi.Sod.Hud.Notify(Lang.F($"You let {w.Name} go."), NotifyStyle.Info);
                    }
                    _reopen = ShowBusinessStaff;
                });
        }

        private void ShowBizApplicants()
        {
            if (PopupBusy) return;

            // Citizens already on the business staff or the office staff are excluded, so one
            // person cannot be hired twice.
            IEnumerable<int> bizStaff = B.Staff.Select(w => w.CitizenId);
            IEnumerable<int> officeStaff = HasOffice
                ? _office.Value.Staff.Select(s => s.CitizenId)
                : new int[0];
            HashSet<int> taken = new HashSet<int>(bizStaff.Concat(officeStaff));
            // At most three applicants are offered, in the order Applicants() returns them.
            List<int> list = Applicants().Where(id => !taken.Contains(id)).Take(3).ToList();
            // With nobody left, the player gets a notice and the staff screen comes back.
            if (list.Count == 0)
            {
                SodApi.Sod.Hud.Notify(Lang.T("Nobody answered your ad today."), NotifyStyle.Info);
                _reopen = ShowBusinessStaff;
                return;
            }

            List<string> buttons = new List<string> { "Back" };
            buttons.AddRange(list.Select(id => $"{NameOf(id)} ({AskingWage(id)}/day)"));
            _bizPopup = SodApi.Sod.Hud.Popup(Lang.T("Hire"), Lang.T("People looking for work:"), buttons.ToArray(), i =>
            {
                if (i < 1 || i > list.Count)
                {
                    _reopen = ShowBusinessStaff;
                    return;
                }
                int citizenId = list[i - 1];
                // The employer is checked again on the click; if someone else has claimed the
                // person, a warning is shown and no popup follows.
                string employer = ClaimedByOther(citizenId);
                if (employer != null)
                {
                    SodApi.Sod.Hud.Notify(Lang.F($"{NameOf(citizenId)} already works for {employer}."), NotifyStyle.Warning);
                    return;
                }
                BizWorker w = new BizWorker
                {
                    CitizenId = citizenId,
                    Name      = NameOf(citizenId),
                    DailyWage = AskingWage(citizenId),
                };
                _biz.Update(x => { x.Staff.Add(w); return x; });
                // A new hire is sent to the business unit right away only if the business is open
                // at the current hour.
                if (BizOpenAt(SodApi.Sod.Time.Now.Hour))
                    SodApi.CitizenOrders.GoTo((SodApi.CitizenRef)citizenId, B.Unit, null);
                SodApi.Sod.Hud.Notify(Lang.F($"{w.Name} works for you now ({w.DailyWage}/day)."), NotifyStyle.Success);
                _reopen = ShowBusinessStaff;
            });
        }

        // ---------- run it yourself ------------------------------------------

        internal bool RunsOwnBusiness
        {
            get
            {
                // True only when the player owns a business, has an active life with a valid work
                // address, and that address is the business unit.
                if (!HasBusiness || !L.IsActive || !L.Work.IsValid) return false;
                return L.Work == B.Unit;
            }
        }

        private void OwnerJobTick()
        {
            // Nothing happens while a popup is open or when the player already runs the business.
            if (!HasBusiness || !L.IsActive || RunsOwnBusiness || PopupBusy) return;

            // OwnerAsked is set before asking, so this check runs only once; a player without a
            // paid job becomes owner at once with no question.
            if (!B.OwnerAsked)
            {
                _biz.Update(x => { x.OwnerAsked = true; return x; });
                if (!IsPaidJob(L.JobTitle))
                {
                    BecomeOwner();
                    return;
                }
                _askRunIt = true;
            }
            // The flag is cleared before AskRunIt, so the question is asked once per request.
            if (_askRunIt)
            {
                _askRunIt = false;
                AskRunIt();
            }
        }

        private void AskRunIt()
        {
            if (!HasBusiness || RunsOwnBusiness || PopupBusy) return;

            // The question and the cancel label depend on whether there is a paid job to give up.
            string job = Format.Job(L.JobTitle);
            _bizPopup = SodApi.Sod.Hud.Confirm(
                Lang.F($"Run {B.Name} yourself?"),
                IsPaidJob(L.JobTitle)
                    ? Lang.F($"Quit your job as {job} and work at your own business? No boss and no wage – the takings are your pay.")
                    : Lang.T("Make running it your job? No boss and no wage – the takings are your pay."),
                yes =>
                {
                    // Only a "yes" answer acts; declining leaves the current job as it is.
                    if (yes) BecomeOwner();
                },
                Lang.T("Run it"),
                IsPaidJob(L.JobTitle) ? Lang.F($"Stay {job}") : Lang.T("Not now"));
        }

        private void BecomeOwner()
        {
            if (!HasBusiness || !L.IsActive) return;

            BusinessState b = B;
            // A paid job is quit first; RunsOwnBusiness keeps an owner who already works here from
            // quitting.
            if (IsPaidJob(L.JobTitle) && !RunsOwnBusiness) QuitJob(true);
            L.JobTitle = "RetailOwner";
            L.Work = b.Unit;
            // The work code is read from the business unit's "passcode" entry.
            L.WorkCode = Codes.Read(b.Unit.Native, "passcode");
            // Wage, career points, unpaid wage and warnings are reset because the takings replace
            // the wage.
            L.HourlyWage = 0;
            L.CareerPoints = 0;
            L.UnpaidWage = 0;
            L.Warnings = 0;
            // The shift is synced before the life record is updated, so the saved record includes
            // the new hours; the access, perks and panel refreshes come after.
            SyncOwnerShift();
            _life.Update(l => l);
            SyncAccess();
            ApplyPerks(true);
            LogJobSupport();
            _panel.Refresh();
            Mod.Log.Info("Business: you run " + b.Name + " yourself");
            SodApi.Sod.Hud.Notify(Lang.F($"You run {b.Name} now: {b.OpenHour:00}:00–{b.CloseHour % 24:00}:00 every day. No boss – the takings are your pay."), NotifyStyle.Success);
        }

        /// <summary>The owner's shift follows the business hours, every day of the week.</summary>
        private void SyncOwnerShift()
        {
            // The RetailOwner title also lets this run while Work is not yet the business unit.
            if (!RunsOwnBusiness && L.JobTitle != "RetailOwner") return;

            BusinessState b = B;
            L.ShiftStart = b.OpenHour;
            L.ShiftEnd = b.CloseHour % 24;
            // The owner works all seven days of the week.
            L.WorkDays = new List<string> { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };
            _life.Update(l => l);
            _panel.Refresh();
        }

        private void LeaveOwnerJob()
        {
            // Quits only if the player is currently working at their own business.
            if (RunsOwnBusiness) QuitJob(true);
        }

        private string BusinessLine()
        {
            // Any exception while building the status line gives "-" instead of an error.
            try
            {
                if (!HasBusiness) return "-";
                BusinessState b = B;
                // Being closed for today takes priority over the opening hours; only the open
                // state is colored.
                string state = b.ClosedToday
                    ? Lang.T("closed today")
                    : BizOpenAt(SodApi.Sod.Time.Now.Hour)
                        ? "<color=#7FD08A>" + Lang.T("open") + "</color>"
                        : Lang.T("closed");
                // Stock below 15% is highlighted.
                string stock = b.Stock < 15
                    ? Lang.F($"<color=#E0A040>stock {b.Stock}%</color>")
                    : Lang.F($"stock {b.Stock}%");
                return Lang.F($"{b.Name} · {state} · till {b.Till} · {stock}");
            }
            catch { return "-"; }
        }

        /// <summary>Works for the same company as your own job.</summary>
        private bool WorksWithYou(Human h)
        {
            try
            {
                NewAddress work = L.Work.Native;
                // Two people work together when they share a company id with the company at the
                // player's work address; a missing link anywhere gives false.
                return h != null && work?.company != null && h.job?.employer != null
                    && h.job.employer.companyID == work.company.companyID;
            }
            catch { return false; }
        }

        private static bool IsSenior(Human h)
        {
            // A missing job or preset gives an empty title, so the result is false.
            string title = h?.job?.preset?.name ?? "";
            foreach (string word in new[] { "Director", "Manager", "Supervisor", "Foreman", "Owner", "Shopkeeper", "Captain", "Chief", "Head" })
            {
                // The match is a case-insensitive substring, so "Shift Supervisor" counts and so
                // does any title that contains "Head".
                if (title.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>Works for the company at the address the player stands in.</summary>
        private static bool WorksHere(Human h)
        {
            try
            {
                // Same test as WorksWithYou, but against the company at the player's current
                // address.
                NewAddress here = SodApi.Sod.Player.Address.Native;
                return h != null && here?.company != null && h.job?.employer != null
                    && h.job.employer.companyID == here.company.companyID;
            }
            catch { return false; }
        }

        private string BuyBusinessCheck(Interactable obj, string preset)
        {
            try
            {
                NewAddress adres = SodApi.Sod.Player.Address.Native;

                // Tells whether the preset's name matches either word list; only the report below
                // uses this.
                bool nameMatch = MatchesWords(preset, BuyOnWords) || MatchesWords(preset, TillWords);

                // The first failing condition names the status: no address, no company, a home, a
                // city service, or a preset with its staff count.
                string status = adres == null
                    ? Lang.T("no address")
                    : adres.company == null
                        ? Lang.T("no company")
                        : adres.residence != null
                            ? Lang.T("a home")
                            : NeverClose.IsMatch(adres.addressPreset?.name ?? "")
                                ? Lang.F($"city service ({adres.addressPreset?.name})")
                                : Lang.F($"{adres.addressPreset?.name}, {StaffOf(adres.company.companyID).Count} staff");

                // True when either the buy action or the till action applies to this object.
                bool key = (_bizBuyAction != null && _bizBuyAction.AppliesTo(obj))
                        || (_bizBuyTill   != null && _bizBuyTill.AppliesTo(obj));
                // Diagnostic line that joins all the inputs of the buy decision in one string.
                return Lang.F($"Buy this business: {(key ? "YES" : "no")} (staff roster, or the till's alternative key – or ask the staff; have one: {HasBusiness}, name match {(nameMatch ? "yes" : "no")}, firm: {status}, buyable {IsBuyableFirm(adres)})");
            }
            catch (Exception e) { return Lang.T("Buy this business: <") + e.Message + ">"; }
        }

        /// <summary>Another firm's shop that may be bought with staff.</summary>
        private bool IsBuyableFirm(NewAddress a)
        {
            try
            {
                if (a == null || a.company == null || a.residence != null)
                    return false;                       // no firm, or that's a home
                if (a.id == OwnedOfficeId || a.id == ShelterAddressId)
                    return false;                       // your own office, or the shelter
                string presetName = a.addressPreset != null ? a.addressPreset.name : "";
                if (NeverClose.IsMatch(presetName))
                    return false;   // city back office, not on the roster
                // A firm can be bought only while at least one living citizen works for it.
                return StaffOf(a.company.companyID).Count > 0;
            }
            catch { return false; }
        }

        /// <summary>Everybody who draws a wage from that company.</summary>
        private static List<Human> StaffOf(int companyId)
        {
            List<Human> list = new List<Human>();
            // Each citizen is checked inside its own try, so one failing citizen does not stop the
            // scan.
            foreach (Citizen z in SodApi.Sod.World.Citizens)
                try
                {
                    if (z != null && SodApi.GameExtensions.IsAlive(z))
                        if (z.job != null && z.job.employer != null && z.job.employer.companyID == companyId)
                            list.Add(z);
                }
                catch { }
            return list;
        }

        // ---------- purchase pricing ------------------------------------------

        private static int RunningPrice(NewAddress a, int staff, string kind)
        {
            // Price is 2,500 plus 1,000 per worker plus 220 per estimated regular, then adjusted
            // for kind and neighbourhood.
            int regulars = EstimateRegulars(a, staff, kind);
            double price = 2500 + 1000 * staff + 220 * regulars;
            if (kind == "clinic")      price *= 2.5;
            if (kind == "restaurant" || kind == "bar") price *= 1.3;
            price *= Neighbourhood(a);
            // Rounded to the nearest hundred: 2 workers, 10 regulars, a bar and a factor of 1.0
            // give 6,700 × 1.3 = 8,710, which becomes 8,700.
            return (int)(Math.Round(price / 100) * 100);
        }
    }
}
