/*
 * Lets the player buy a running business from its owner and, once they own one, open a second unit
 * run by a hired manager. Buying copies the company's staff into the saved business state and
 * hands over keys and passcodes for every address of that company. The second unit is kept in its
 * own save slot, "business2", and is driven by game-time events. BranchDay books a simulated day's
 * net into the unit's cash, and BranchHour moves the manager to and from work. At hour 7,
 * BranchMorning covers any debt or sends the cash home. Selling resets the slot and puts the
 * unit's earlier names back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SodApi;
using UnityEngine;

#nullable disable warnings

namespace NewLife
{
   public sealed partial class Plugin : SodPlugin<Plugin>
   {
      /// <summary>
      /// Returns the first staff member whose job preset name contains Owner, Director, Shopkeeper
      /// or Manager, ignoring case, so list order decides ties. If none matches it falls back to
      /// the first member.
      /// </summary>
      Human OwnerOf(List<Human> staff)
      {
         foreach (Human h in staff)
         {
            // A missing job or preset becomes an empty string, which matches none of the words.
            string job = h.job?.preset?.name ?? "";
            if (job.IndexOf("Owner", StringComparison.OrdinalIgnoreCase) >= 0 || job.IndexOf("Director", StringComparison.OrdinalIgnoreCase) >= 0
                || job.IndexOf("Shopkeeper", StringComparison.OrdinalIgnoreCase) >= 0 || job.IndexOf("Manager", StringComparison.OrdinalIgnoreCase) >= 0)
               return h;
         }
         // Gives null for an empty staff list; OfferRunningBusiness then shows a generic owner
         // name and offers no manager line.
         return staff.FirstOrDefault();
      }
      /// <summary>
      /// Builds the sale offer from the company's staff, kind and price. The purchase runs only
      /// from the Yes callback, with this same price and staff list.
      /// </summary>
      void OfferRunningBusiness(NewAddress a)
      {
         if (BusinessNotForDetective()) return;
         if (a == null || PopupBusy || HasBusiness) return;
         // A non-null result is shown as the current owner's name and blocks the offer.
         string other = OfficeOfOther(a.id);
         if (other != null) { Sod.Hud.Notify(Lang.F($"{other} owns {a.name}."), NotifyStyle.Warning); return; }
         var staff = StaffOf(a.company.companyID);
         string kind = KindFromPreset(a.addressPreset?.name);
         int price = RunningPrice(a, staff.Count, kind);
         Human owner = OwnerOf(staff);
         string ownerName = owner != null ? owner.DisplayName() : Lang.T("The owner");
         _bizPopup = Sod.Hud.Confirm(Lang.F($"Buy {a.name}?"),
            Lang.F($"{ownerName} would sell {a.name} ({Lang.T(KindOf(kind).label.ToLowerInvariant())}, {staff.Count} staff) for {price:N0} Crows.\n\n")
            + Lang.F($"About {EstimateRegulars(a, staff.Count, kind)} regulars come here; the neighbourhood is {NeighbourhoodWord(a)}.\n")
            + Lang.T("The staff stay and keep working; you pay their wages at midnight and get the takings at closing time. ")
            + Lang.F($"{(owner != null ? FirstWord(ownerName) + Lang.T(" stays on as your manager.") : "")}\nYour money: {Sod.Player.Money:N0} Crows"),
            yes => { if (yes) BuyRunningBusiness(a, kind, price, staff, owner); },
            Lang.F($"Buy ({price:N0})"), Lang.T("Not now"));
      }
      /// <summary>
      /// Checks ownership and money again because time passes between the offer and the
      /// confirmation.
      /// </summary>
      void BuyRunningBusiness(NewAddress a, string kind, int price, List<Human> staff, Human owner)
      {
         if (HasBusiness || a?.company == null) return;
         if (Sod.Player.Money < price) { Sod.Hud.Notify(Lang.F($"You need {price:N0} Crows (you have {Sod.Player.Money:N0})."), NotifyStyle.Warning); return; }
         var info = KindOf(kind);
         int companyId = a.company.companyID;
         // The price is deducted before any state is written.
         OwnMoney(-price, false);
         var addresses = new List<NewAddress>();
         // Collects every world address belonging to the same company; an address that throws
         // while being read is skipped.
         foreach (NewAddress other in Sod.World.Addresses)
         {
            try { if (other?.company != null && other.company.companyID == companyId) addresses.Add(other); }
            catch { }
         }
         // Key and passcode go to each collected address, so a company spread over several
         // addresses is fully accessible.
         foreach (NewAddress other in addresses) { Sod.Player.AddKey((AddressRef)other); Sod.Player.AddPasscode((AddressRef)other); }
         // The owner becomes manager at a daily wage of 120 and everyone else is staff at 70. With
         // a null owner, everyone is staff.
         var workers = staff.Select(h => new BizWorker { CitizenId = h.humanID, Name = h.DisplayName(), Game = true,
            Role = h == owner ? "manager" : "staff", DailyWage = h == owner ? 120 : 70 }).ToList();
         var unit = (AddressRef)a;
         // Replaces the whole saved state. The original address and company names are kept, and
         // BoughtDay starts the waiting period checked by BranchAllowed.
         _biz.Update(_ => new BusinessState { Unit = unit, Running = true, CompanyId = companyId, Kind = kind, Price = price,
            BoughtDay = Sod.Time.Now.DayIndex, Name = a.name, OriginalName = a.name, OriginalCompanyName = a.company.name ?? "",
            OpenHour = info.hourOpen, CloseHour = info.hourClose, Stock = 100, Reputation = 40, Staff = workers, WeekStart = Sod.Time.Now.DayIndex });
         // Uses the same estimate shown in the offer, since workers.Count equals staff.Count here.
         SeedRegulars(EstimateRegulars(a, workers.Count, kind));
         OwnedBusinessId = unit.Id;
         OwnedBusinessCompanyId = companyId;
         Mod.Log.Info($"Business: bought the running {kind} {a.name} ({workers.Count} staff, {addresses.Count} address(es)) for {price}");
         Sod.Hud.Notify(Lang.F($"{a.name} is yours. {workers.Count} staff work for you now – Ctrl+Alt+B for the business window. Inside, Edit Decor on your bio screen redecorates it."), NotifyStyle.Positive);
      }
      /// <summary>
      /// Text dump of the business for logging. The branch line is appended whether or not a
      /// business is owned.
      /// </summary>
      string DumpBusiness()
      {
         if (!HasBusiness) return "== Business\n  none\n" + BranchLine();
         var b = B;
         // PriceLevel indexes PriceNames, so it has to stay within that array.
         return $"== Business\n  {b.Name} ({b.Kind}) at {b.Unit.Name}, hours {b.OpenHour}-{b.CloseHour}, stock {b.Stock}, prices {Lang.T(PriceNames[b.PriceLevel])}, rep {b.Reputation}, till {b.Till}, upgrades [{string.Join(",", b.Upgrades ?? new List<string>())}], today {b.CustomersToday}/{b.SalesToday}/{b.MissedToday}, regulars {b.Regulars?.Count ?? 0}, cash {b.Cash}, pending stock {b.PendingStock} (day {b.DeliveryDay}), courier {b.CourierAmount}, customers while you were away {_awayCustomers}, other business mod {OtherBusinessModLoaded}\n"
            + $"  staff: {string.Join(", ", b.Staff.Select(w => $"{w.Name} {w.Role} {w.DailyWage}"))}\n"
            + BusinessExtrasLine() + BusinessEventsLine() + BranchLine();
      }
      /// <summary>
      /// Registers the branch save slot, the three player actions and the hour and day hooks.
      /// </summary>
      void DeclareBusinessBranch()
      {
         // The default BranchState has no valid Unit, which is what HasBranch reads as "no
         // branch".
         _branch = Mod.Save.Slot<BranchState>("business2", () => new BranchState());
         // Once saved data is loaded, caches the branch id and renames the unit again if its saved
         // name differs from the original.
         WhenDataReady("business2", () => { OwnedBranchId = HasBranch ? Br.Unit.Id : -1;
            if (HasBranch && Br.Name != Br.OriginalName) ApplyBranchName(); });
         // Clears the cached id on unload so it can't match an address in the next world.
         Sod.Game.WorldUnloaded += _ => OwnedBranchId = -1;
         // Offered only at the door of the address the player is standing in. That address must be
         // vacant commercial premises and not the main business unit.
         Sod.Content.Action("biz-branch-here", Lang.TL("Open a second business here")).Targets(ActionTargets.Doors)
           .Priority(3)
           .When(t => HasBusiness && !HasBranch && CanOwnBusiness && t.Address.IsValid
                      && t.Address == Sod.Player.Address && t.Address.Id != B.Unit.Id && IsVacantCommercial(t.Address.Native))
           .Long(1.0, Lang.TL("Looking around"))
           .OnCompleted(_ => OfferBranch(Sod.Player.Address.Native));
         // Offered on furniture or other objects whose preset name matches the sale-board words.
         Sod.Content.Action("biz-branch-listings", Lang.TL("Premises for a second business")).Targets(ActionTargets.Furniture | ActionTargets.Other)
           .Priority(5)
           .When(t => HasBusiness && !HasBranch && CanOwnBusiness && MatchesWords(t.PresetName, SaleBoardWords))
           .Long(1.0, Lang.TL("Reading the listings"))
           .OnCompleted(_ => ShowBranchListings());
         // Any door touching the branch unit opens the business window on its branch tab.
         Sod.Content.Action("biz-branch-door", Lang.TL("Your second business")).Targets(ActionTargets.Furniture | ActionTargets.Doors | ActionTargets.Other)
           .Priority(2)
           .When(t => HasBranch && HasBusiness && DoorTouches(t.Door, Br.Unit.Id))
           .OnExecute(_ => { _bizTab = "branch"; ShowBusiness(); });
         // Both hooks do nothing unless a branch exists, so the Br getter below is only reached
         // with a loaded slot.
         Sod.Time.HourChanged += t => { if (HasBranch) BranchHour(t.Current.Hour); };
         Sod.Time.DayChanged += _ => { if (HasBranch) BranchDay(); };
      }
      // ---- the second business --------------------------------------------------
      //
      // A second unit beside the business you already run. A manager (one of the
      // applicants, with their own daily wage) runs it; without one it gets a third of
      // the customers. The takings go into the unit's own cash, which pays the manager
      // and comes home in the morning if you let it, or when you collect it there.
      bool HasBranch { get { return _branch != null && _branch.Value.Unit.IsValid; } }
      /// <summary>
      /// Assumes the slot has been declared; callers check HasBranch first.
      /// </summary>
      BranchState Br { get { return _branch.Value; } }
      /// <summary>
      /// Refuses until BranchAfterDays have passed since the main business was bought. With
      /// BoughtDay 10 and today 13, days is 3, which blocks any wait longer than 3. A negative
      /// BoughtDay skips the wait.
      /// </summary>
      bool BranchAllowed()
      {
         if (!HasBusiness) return false;
         long days = Sod.Time.Now.DayIndex - B.BoughtDay;
         if (B.BoughtDay >= 0 && days < BranchAfterDays)
         { Sod.Hud.Notify(Lang.F($"Get {B.Name} going first – a second business after {BranchAfterDays} days (it's been {days})."), NotifyStyle.Subtle); return false; }
         return true;
      }
      /// <summary>
      /// Lists vacant units other than the owned office and main business. Option 0 is Close, so
      /// choice i maps to units[i - 1]. The offer is stored in _reopen rather than opened from
      /// inside this popup's callback.
      /// </summary>
      void ShowBranchListings()
      {
         if (BusinessNotForDetective() || !BranchAllowed() || PopupBusy) return;
         var units = VacantUnits(3).Where(a => a.id != OwnedOfficeId && a.id != OwnedBusinessId).ToList();
         if (units.Count == 0) { Sod.Hud.Notify(Lang.T("No business premises for sale right now."), NotifyStyle.Subtle); return; }
         var options = new List<string> { Lang.T("Close") };
         options.AddRange(units.Select(a => $"{((AddressRef)a).Name} – {UnitPrice(a)}"));
         _bizPopup = Sod.Hud.Popup(Lang.T("A second business"), Lang.T("Empty units for a second business (a manager runs it for you):\n")
            + string.Join("\n", units.Select(a => Lang.F($"• {UnitLabel(a)} ({((AddressRef)a).Building.Name}) – {UnitPrice(a)} Crows"))),
            options.ToArray(), i => { if (i >= 1 && i <= units.Count) { var a = units[i - 1]; _reopen = () => OfferBranch(a); } });
      }
      /// <summary>
      /// Offers every business kind except the clinic. Option 0 is Not now, so choice i buys
      /// kinds[i - 1].
      /// </summary>
      void OfferBranch(NewAddress a)
      {
         if (BusinessNotForDetective() || a == null || PopupBusy || !BranchAllowed()) return;
         int price = UnitPrice(a);
         var kinds = BizKinds.Where(k => k.key != "clinic").ToArray();   // one clinic, period
         var options = new List<string> { Lang.T("Not now") };
         options.AddRange(kinds.Select(k => Lang.F($"Open a {Lang.T(k.label.ToLowerInvariant())}")));
         _bizPopup = Sod.Hud.Popup(((AddressRef)a).Name, Lang.F($"{UnitLabel(a)} in {((AddressRef)a).Building.Name}: {price} Crows.\n")
            + Lang.T("A second business: a manager runs it for you (you hire them with it, about 80 Crows a day). Every morning the takings come home."),
            options.ToArray(), i => { if (i >= 1 && i <= kinds.Length) BuyBranch(a, kinds[i - 1].key); });
      }
      /// <summary>
      /// Everything is checked again at purchase time, since the unit may have been taken or bought
      /// after the offer was shown.
      /// </summary>
      void BuyBranch(NewAddress a, string kind)
      {
         if (HasBranch || !HasBusiness || a == null || !IsVacantCommercial(a) || a.id == OwnedOfficeId || a.id == OwnedBusinessId)
         { Sod.Hud.Notify(Lang.T("That unit isn't for sale any more."), NotifyStyle.Subtle); return; }
         string other = OfficeOfOther(a.id);
         if (other != null) { Sod.Hud.Notify(Lang.F($"{other} already bought that unit."), NotifyStyle.Warning); return; }
         int price = UnitPrice(a);
         if (Sod.Player.Money < price) { Sod.Hud.Notify(Lang.F($"You need {price} Crows (you have {Sod.Player.Money})."), NotifyStyle.Warning); return; }
         // A manager: an applicant who isn't already yours or someone else's.
         var taken = new HashSet<int>(B.Staff.Select(w => w.CitizenId));
         // The manager is the first applicant not already on the main business's staff and not
         // claimed by anyone else; -1 means none was found.
         var take = Applicants().Where(id => !taken.Contains(id) && ClaimedByOther(id) == null).ToList();
         int mgr = take.Count > 0 ? take[0] : -1;
         var info = KindOf(kind);
         var unit = (AddressRef)a;
         OwnMoney(-price, false);
         Sod.Player.AddKey(unit); Sod.Player.AddPasscode(unit);
         // The default name is the main business name plus " 2", cut to 40 characters, the same
         // limit the rename prompt uses.
         string name = B.Name + " 2";
         // The manager's wage is their asking wage plus 30, but never below 60: asking 20 gives
         // 60, asking 50 gives 80. Reputation starts at a third of the main business's, at least
         // 10: 40 gives 13.
         _branch.Update(s => new BranchState { Unit = unit, Kind = kind, Price = price, BoughtDay = Sod.Time.Now.DayIndex,
            Name = name.Length > 40 ? name.Substring(0, 40) : name, OriginalName = a.name, OriginalCompanyName = a.company?.name ?? "",
            WeekStart = Sod.Time.Now.DayIndex, ManagerId = mgr,
            ManagerName = mgr >= 0 ? NameOf(mgr) : "", ManagerWage = mgr >= 0 ? Math.Max(60, AskingWage(mgr) + 30) : 0,
            Reputation = Math.Max(10, B.Reputation / 3) });
         OwnedBranchId = unit.Id;
         // Runs after the slot update because ApplyBranchName reads the new state through Br.
         ApplyBranchName();
         // A failure to send the manager is ignored; the purchase stands.
         if (mgr >= 0) try { CitizenOrders.GoTo((CitizenRef)mgr, unit); } catch { }
         Mod.Log.Info($"Business: second business {unit.Name} as a {kind} for {price}, manager {(mgr>=0?NameOf(mgr):"none")}");
         Sod.Hud.Notify(mgr >= 0
            ? Lang.F($"{unit.Name} is your second business – a {Lang.T(info.label.ToLowerInvariant())}, run by {Br.ManagerName} ({Br.ManagerWage}/day). The takings come home every morning.")
            : Lang.F($"{unit.Name} is your second business – nobody answered the ad for a manager yet, so it only sells a little."), NotifyStyle.Positive);
         RenameBranchPrompt();
      }
      // Strip the old names from every place this game keeps one on the unit + company.
      void ApplyBranchName(string previous = null)
      {
         NewAddress a = Br.Unit.Native;
         if (a == null || string.IsNullOrEmpty(Br.Name)) return;
         try
         {
            var olds = new[] { Br.OriginalName, Br.OriginalCompanyName, previous, a.name, a.company?.name }
               .Where(s => !string.IsNullOrEmpty(s) && s != Br.Name).Distinct().ToList();
            RenameEverywhere(a, olds, Br.Name);
            a.name = Br.Name;
            if (a.company != null) a.company.name = Br.Name;
         }
         catch (Exception e) { Mod.Log.Info("Business: second name: " + e.Message); }
      }
      /// <summary>
      /// The old name is captured before the prompt so the callback can strip it from the world
      /// once the new one is saved.
      /// </summary>
      void RenameBranchPrompt()
      {
         if (!HasBranch || PopupBusy) return;
         string old = Br.Name;
         _bizPopup = Sod.Hud.Prompt(Lang.T("Name your second business"), Lang.T("The name over the door:"), name =>
         {
            // Empty or whitespace-only input leaves the name unchanged.
            name = (name ?? "").Trim(); if (name.Length == 0) return;
            _branch.Update(x => { x.Name = name.Length > 40 ? name.Substring(0, 40) : name; return x; });
            ApplyBranchName(old);
         }, Br.Name);
      }
      /// <summary>
      /// Refund is Price times OfficeSellBack, rounded, plus any positive cash; a negative cash
      /// balance is not charged.
      /// </summary>
      void SellBranch()
      {
         if (!HasBranch) return;
         var br = Br;
         int back = (int)Math.Round(br.Price * OfficeSellBack);
         _bizPopup = Sod.Hud.Confirm(Lang.F($"Sell {br.Name}?"), Lang.F($"You get {back} Crows back, plus the {Math.Max(0, br.Cash)} Crows there. {(br.ManagerId >= 0 ? br.ManagerName : Lang.T("The manager"))} is let go."), yes =>
         {
            if (!yes) return;
            OwnMoney(back + Math.Max(0, br.Cash), false);
            NewAddress a = br.Unit.Native;
            // Names are restored only when an original name was recorded, and the company name
            // only when it also had one.
            try { if (a != null && br.OriginalName.Length > 0)
               { RenameEverywhere(a, new List<string> { br.Name }, br.OriginalName); a.name = br.OriginalName;
                  if (a.company != null && br.OriginalCompanyName.Length > 0) a.company.name = br.OriginalCompanyName; }
            } catch { }
            if (br.ManagerId >= 0) SendHome(br.ManagerId);
            // Resetting to an empty BranchState makes HasBranch false.
            _branch.Update(_ => new BranchState());
            OwnedBranchId = -1;
            Sod.Hud.Notify(Lang.F($"Sold for {back} Crows."), NotifyStyle.Subtle);
         }, Lang.T("Sell"), Lang.T("Keep it"));
      }
      // Open at the branch's own hours, also when they run past midnight.
      bool BranchOpenAt(int hour)
      {
         var info = KindOf(Br.Kind);
         if (info.hourOpen > info.hourClose) return hour >= info.hourOpen || hour < info.hourClose;
         return hour >= info.hourOpen && hour < info.hourClose;
      }
      /// <summary>
      /// True only for a set manager id whose citizen exists and isn't dead; a lookup that throws
      /// counts as false.
      /// </summary>
      bool BranchManagerOk
      {
         get
         {
            if (Br.ManagerId < 0) return false;
            try { var h = ((CitizenRef)Br.ManagerId).Native; return h != null && !h.isDead; }
            catch { return false; }
         }
      }
      /// <summary>
      /// Hours are taken mod 24, so a closing hour of 24 sends the manager home at hour 0. The
      /// morning report runs at hour 7 whether or not a manager works.
      /// </summary>
      void BranchHour(int hour)
      {
         var s = Br; var info = KindOf(s.Kind);
         if (BranchManagerOk)
         {
            try
            {
               var mgr = (CitizenRef)s.ManagerId;
               if (hour == info.hourOpen % 24) CitizenOrders.GoTo(mgr, s.Unit);
               else if (hour == info.hourClose % 24)
               { AddressRef home = mgr.Native.Home(); if (home.IsValid) CitizenOrders.GoTo(mgr, home); }
            }
            catch { }
         }
         if (hour == 7) BranchMorning();
      }
      /// <summary>
      /// Example with reputation 30, price level 0, neighbourhood 1 and a random factor of 1: 6 + 5
      /// + 2 gives 13 customers, and 13 × 0.85 rounds to 11 sales. With unit price 12, takings are
      /// 99, stock 35 and wage 80, so net is −16.
      /// </summary>
      void BranchDay()
      {
         var s = Br; var info = KindOf(s.Kind);
         double nb = 1.0; try { nb = Neighbourhood(s.Unit.Native); } catch { }
         // The random factor spans 0.8 to 1.2; a neighbourhood lookup that throws leaves the
         // multiplier at 1.
         double customers = (6.0 + s.Reputation / 6.0 + (s.PriceLevel == 0 ? 2 : 0)) * nb * (0.8 + _rng.NextDouble() * 0.4);
         bool run = BranchManagerOk; if (!run) customers /= 3.0;   // nobody in charge
         int custs = Math.Max(0, (int)Math.Round(customers));
         // PriceLevel picks 0, 1 or 2 from these arrays; cheaper prices sell to more customers at
         // 75% of the unit price.
         int sales = (int)Math.Round(custs * new[] { 0.85, 0.70, 0.50 }[s.PriceLevel]);
         int takings = (int)Math.Round(sales * info.unitPrice * new[] { 0.75, 1.00, 1.40 }[s.PriceLevel]);
         int stock = (int)Math.Round(takings * 0.35);
         int wage = run ? s.ManagerWage : 0;
         int net = takings - stock - wage;
         long today = Sod.Time.Now.DayIndex;
         _branch.Update(x => { x.YdCustomers = custs; x.YdSales = sales; x.YdNet = net; x.Cash += net; x.WeekNet += net;
            // Reputation rises by one, capped at 80, when at least 60% of a nonzero customer count
            // bought; otherwise it drops by one, floored at 0.
            x.Reputation = sales >= custs * 0.6 && custs > 0 ? Math.Min(80, x.Reputation + 1) : Math.Max(0, x.Reputation - 1);
            // After seven days the week restarts, and WeekNet begins again from today's net.
            if (x.WeekStart < 0 || today - x.WeekStart >= 7) { x.WeekStart = today; x.WeekNet = net; }
            return x;
         });
         Mod.Log.Info($"Business: second business day – {custs} customers, {sales} sales, takings {takings}, stock {stock}, wage {wage}, net {net}, cash {Br.Cash}");
      }
      /// <summary>
      /// Skipped on the purchase day itself, when there is no earlier day to report.
      /// </summary>
      void BranchMorning()
      {
         var s = Br;
         if (s.BoughtDay >= Sod.Time.Now.DayIndex) return;
         string head = Lang.F($"{s.Name} yesterday: {s.YdCustomers} customers, {s.YdSales} sales, net {(s.YdNet >= 0 ? "+" : "−")}{Math.Abs(s.YdNet):N0} Crows");
         // Debt is covered from the player's money as far as it goes: cash −300 with 100 in hand
         // pays 100 and leaves −200. No cash is sent home on such a morning.
         if (s.Cash < 0)
         {
            int shortfall = -s.Cash;
            int pay = Math.Min(shortfall, Sod.Player.Money);
            if (pay > 0) OwnMoney(-pay, false);
            _branch.Update(x => { x.Cash += pay; return x; });
            Sod.Hud.Notify(head + Lang.F($" – you paid {pay:N0} Crows to cover it."), NotifyStyle.Warning);
            // Checked after the payment, so the manager quits only if more than 500 is still owed.
            if (Br.Cash < -500 && BranchManagerOk)
            {
               // Too far in the red: the manager quits.
               string gone = s.ManagerName; SendHome(s.ManagerId);
               _branch.Update(x => { x.ManagerId = -1; x.ManagerName = ""; x.ManagerWage = 0; return x; });
               Sod.Hud.Notify(Lang.F($"{gone} quit – you couldn't pay them. Hire a new manager in the business window."), NotifyStyle.Warning);
            }
            return;
         }
         if (s.SendHome && s.Cash > 0)
         {
            // The courier's share rounds up: 250 Crows at a hypothetical 4 percent costs 10, and
            // 240 arrive.
            int amt = s.Cash; int courier = (int)Math.Ceiling(amt * BranchCourierPercent / 100.0);
            OwnMoney(amt - courier, false);
            _branch.Update(x => { x.Cash = 0; return x; });
            Sod.Hud.Notify(head + Lang.F($" – {amt - courier:N0} Crows came home."), NotifyStyle.Positive);
         }
         else Sod.Hud.Notify(head + Lang.F($" – {s.Cash:N0} Crows waiting there."), NotifyStyle.Subtle);
      }
      bool InBranch { get { return HasBranch && Sod.Player.Address == Br.Unit; } }
      /// <summary>
      /// Collecting in person pays out the full cash with no courier share, but only while the
      /// player stands in the branch unit.
      /// </summary>
      void CollectBranchCash()
      {
         if (!HasBranch || Br.Cash <= 0) { Sod.Hud.Notify(Lang.T("There's no cash to collect."), NotifyStyle.Subtle); return; }
         if (!InBranch) { Sod.Hud.Notify(Lang.T("Collect the cash at the business – or let the manager send it home."), NotifyStyle.Subtle); return; }
         int amt = Br.Cash;
         OwnMoney(amt, false);
         _branch.Update(x => { x.Cash = 0; return x; });
         Sod.Hud.Notify(Lang.F($"You collected {amt:N0} Crows from {Br.Name}."), NotifyStyle.Positive);
      }
   }
}
