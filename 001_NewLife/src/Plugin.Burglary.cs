/*
 * Turns break-ins into paid cases for the player's detective agency, and lets a life that is not
 * on the detective path buy and run a business of its own. Break-in reports come from a city
 * break-in on the live 03:00 hour, from the player's own business, or from co-op players over the
 * "burglary" message. All of them end in AddBurglaryOffer, which keeps one offer per address per
 * day. Seeing the scene makes the thief the case target, and catching them solves the case; for a
 * player's business, half the loot goes back over "stolen-back". DeclareBusiness registers the
 * save slot, dialogs and actions that lead to OfferBusiness or OfferRunningBusiness, and hooks the
 * hourly and daily business updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using SodApi;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    // Asking a citizen about the people you are looking for.
    private void AskAround(CitizenRef who)
    {
        // Only "ask" cases count, and any case whose target is this very citizen is left out,
        // since they cannot tell you about themselves.
        var open = OpenCases().Where(c => c.Kind == "ask" && c.TargetId != who.Id).ToList();
        if (open.Count == 0) return;
        var now = Sod.Time.Now.AbsoluteMinute;
        // Cooldown of 120 game minutes per citizen: asked at minute 600, a new ask at 700 gives
        // 100 < 120 and is refused, while one at 720 goes ahead.
        if (_askedAt.TryGetValue(who.Id, out var last) && now - last < 120)
        {
            Sod.Hud.Notify(Lang.T("You just asked them. Try someone else."));
            return;
        }
        // The time is stored before the lookup, so an ask that finds nothing also starts the
        // cooldown.
        _askedAt[who.Id] = now;
        var h = who.Native;
        var known = KnownIds(h);
        // Only the first open case whose target this citizen knows is solved per ask.
        var hit = open.FirstOrDefault(c => known.Contains(c.TargetId));
        if (hit != null)
        {
            SolveCase(hit, Lang.F($"{h?.DisplayName() ?? "They"} told you about {hit.TargetName}."), null, false);
            return;
        }
        Sod.Hud.Notify(Lang.F($"{h?.DisplayName() ?? "They"} doesn't know {string.Join(" or ", open.Select(c => c.TargetName))}."));
    }

    // ---- Burglaries: your business and the city's shops, 03:00 ----------------------

    private void DeclareBurglary()
    {
        try
        {
            // Both co-op messages are registered in one try, and reports with amounts outside 0 to
            // 999,999 are dropped before their handlers run; the later sends use ?. so a missing
            // registration only skips sending.
            _burglaryMsg = Mod.Net.Message<BurglaryReport>("burglary", Senders.Anyone).Validate((from, m) => m != null && m.Stolen >= 0 && m.Stolen < 1_000_000).Handle((from, m) => AddBurglaryOffer(m));
            _stolenBackMsg = Mod.Net.Message<StolenBack>("stolen-back", Senders.Anyone).Validate((from, m) => m != null && m.Amount >= 0 && m.Amount < 1_000_000).Handle((from, m) => GotStolenBack(m));
        }
        catch (Exception ex) { Mod.Log.Warning("Burglary: co-op messages failed: " + ex.Message); }
        // 03:00: somebody breaks in somewhere in town.
        Sod.Time.HourChanged += t =>
        {
            // Hours flagged as catch-up are skipped, so only a live 03:00 tick can start a city
            // break-in.
            if (t.Current.Hour != 3 || t.IsCatchUp) return;
            CityBreakIn();
        };
    }

    // What you lose at 03:00, and where: your money and supplies, roughly.
    private void ReportOwnBreakIn(int stolen)
    {
        // The business's own staff can never be picked as thief; the owner is the first manager's
        // citizen id, or -1 when there is none.
        if (!HasBusiness) return;
        try
        {
            var b = B;
            var thief = PickThief(b.Unit.Native, from w in b.Staff select w.CitizenId);
            if (thief == null) return;
            var owner = (from w in b.Staff where w.Role == "manager" select (int?)w.CitizenId).FirstOrDefault() ?? -1;
            // In single player the owner key and player name are empty, so catching this thief
            // later sends no money back.
            var r = new BurglaryReport(b.Unit.Id, b.Name, thief.humanID, stolen, Sod.Session.IsMultiplayer ? MyKey : "", Sod.Session.LocalPlayer.Name ?? "", owner);
            // Other players get the report over the network, but it becomes a local offer only if
            // this player also runs an office.
            if (Sod.Session.IsMultiplayer) _burglaryMsg?.ToOthers(r);
            if (HasOffice) AddBurglaryOffer(r);
            Mod.Log.Info($"Burglary: your business – thief #{thief.humanID}, {stolen} stolen, reported");
        }
        catch (Exception ex) { Mod.Log.Warning("Burglary: report failed: " + ex.Message); }
    }

    private void CityBreakIn()
    {
        // The chance is 22 + 6 × RepLevel percent: at level 2 that is 34, so _rng.Next(100) values
        // 0 to 33 go on and 34 to 99 end here.
        if (!HasOffice || !AgencyRunsHere || !Sod.Game.IsWorldReady) return;
        // Somewhere in town, some night: few enough happen that they draw people as clients.
        if (_rng.Next(100) >= 22 + RepLevel(Rep) * 6) return;
        try
        {
            var options = new List<NewAddress>();
            foreach (var a in Sod.World.Addresses)
            {
                try
                {
                    // Only commercial, indoor, non-residential addresses qualify; the player's
                    // office, business and branch, presets matching NoBurglary and other players'
                    // offices are skipped, and an address that throws is skipped too.
                    if (a?.company == null || a.residence != null || a.isOutside) continue;
                    if (a.id == _office.Value.Unit.Id || a.id == OwnedBusinessId || a.id == OwnedBranchId) continue;
                    if (NoBurglary.IsMatch(a.addressPreset?.name ?? "") || OfficeOfOther(a.id) != null) continue;
                    options.Add(a);
                }
                catch { }
            }
            if (options.Count == 0) return;
            var place = options[_rng.Next(options.Count)];
            var staff = StaffOf(place.company.companyID);
            var owner = OwnerOf(staff);
            var thief = PickThief(place, from h in staff select h.humanID);
            if (thief == null) return;
            // Stolen amount runs from 150 to 1,100 Crows in steps of 50 (150 + 0..19 × 50).
            var stolen = 150 + _rng.Next(20) * 50;
            // City break-ins carry no owner key, and the client is the firm's owner, or -1 if it
            // has none.
            AddBurglaryOffer(new BurglaryReport(place.id, ((UnityEngine.Object)place).name, thief.humanID, stolen, "", "", owner != null ? owner.humanID : -1));
        }
        catch (Exception ex) { Mod.Log.Info("Burglary: city break-in: " + ex.Message); }
    }

    // A plausible thief: usually someone without a job, never someone from the place itself.
    private Human PickThief(NewAddress place, IEnumerable<int> notThem)
    {
        // Ids in notThem and the player are never chosen; candidates must be alive and have a
        // valid home.
        var skip = new HashSet<int>(notThem);
        var me = Player.Instance != null ? Player.Instance.humanID : -1;
        var all = (from c in Sod.World.Citizens where c != null && c.IsAlive() && c.humanID != me && !skip.Contains(c.humanID) && c.Home().IsValid select (Human)c).ToList();
        if (all.Count == 0) return null;
        var loose = (from h in all where h.job == null || h.job.employer == null select h).ToList();
        // With at least five jobless candidates, there is a 70% chance to draw only from them;
        // otherwise anyone in the list can be drawn.
        var pool = loose.Count >= 5 && _rng.Next(100) < 70 ? loose : all;
        try
        {
            // If the building lookup throws, the pool is left unnarrowed.
            var at = ((AddressRef)place).Building;
            if (at.IsValid)
            {
                // One of the 40 nearest, so their flat is within walking distance.
                var near = pool.OrderBy(h =>
                {
                    // A citizen whose position cannot be read gets 9999, so they sort to the end
                    // of the distance list.
                    try { return Vector3.Distance(h.transform.position, at.Position); }
                    catch { return 9999f; }
                }).Take(40).ToList();
                if (near.Count > 0) pool = near;
            }
        }
        catch { }
        // The pool is never empty here, since "all" has at least one entry and "near" replaces it
        // only when it is not empty.
        return pool[_rng.Next(pool.Count)];
    }

    // One break-in offer; a second report for the same place on the same day is ignored.
    private void AddBurglaryOffer(BurglaryReport m)
    {
        if (!HasOffice || !AgencyRunsHere || m == null) return;
        // The id joins address and day, e.g. address 512 on day 7 gives "burglary-512-7"; an offer
        // or case with that id already present stops a duplicate.
        var id = $"burglary-{m.AddressId}-{Sod.Time.Now.DayIndex}";
        if (_office.Value.Offers.Any(x => x.Id == id) || _office.Value.Cases.Any(x => x.Id == id)) return;
        // The client's name comes from their citizen id when there is one, then from the reported
        // owner name, and last the generic "The owner".
        var who = m.ClientId >= 0 ? NameOf(m.ClientId) : m.OwnerName.Length > 0 ? m.OwnerName : Lang.T("The owner");
        // Reward example with PayFactor 1, 600 stolen and a roll of 2: 250 + 200 + 100 = 550,
        // rounded to tens gives 550. The deadline of 2880 minutes is two game days.
        var c = new ClientCase
        {
            Id = id, Kind = "burglary", ClientName = who, ClientId = m.ClientId, AddressId = m.AddressId, AddressName = m.Place,
            KillerId = m.ThiefId, Stolen = m.Stolen, OwnerKey = m.OwnerKey ?? "",
            Reward = (int)(Math.Round((250 + m.Stolen / 3 + _rng.Next(4) * 50) * PayFactor / 10) * 10), Credit = 20,
            Deadline = Sod.Time.Now.AbsoluteMinute + 2880
        };
        // New offers go to the top of the list, inside Update so the change is saved.
        _office.Update(o => { o.Offers.Insert(0, c); return o; });
        AgencyNotify(Lang.F($"Break-in at {m.Place}: {who} wants the thief found – {c.Reward:N0} Crows (Ctrl+Alt+C)."), NotifyStyle.Alert);
        var sec = Secretary();
        // The mail is only sent when a secretary exists.
        if (sec != null) MailPlayer(sec.CitizenId, Lang.F($"Break-in at {m.Place}"), Lang.F($"{who} called: someone broke into {m.Place} last night and took {m.Stolen:N0} Crows. They want the thief found and pay {c.Reward:N0} Crows.\n\nThe note is on the corkboard."));
        Mod.Log.Info($"Burglary: request for {m.Place} from {who} (thief #{m.ThiefId}, {m.Stolen} stolen{(m.OwnerKey.Length > 0 ? ", a player's business" : "")})");
    }

    // At the scene of a break-in: what the thief left behind points to them, and they become the case's target.
    private void BurglaryScene(ClientCase c)
    {
        // Runs once per case: after the target is set, later visits do nothing.
        if (c.Kind != "burglary" || c.TargetId >= 0) return;
        var thief = NameOf(c.KillerId);
        // The case is changed inside the office update, so the new target and the seen flag are
        // saved with the office state.
        _office.Update(o => { c.SeenHome = true; c.TargetId = c.KillerId; c.TargetName = thief; return o; });
        AgencyNotify(Lang.F($"At {c.AddressName} you find what the thief left behind – it points to {thief}. Find them."), NotifyStyle.Info);
        try
        {
            // Pinning the thief and adding objectives on the case board is best-effort; any
            // failure is ignored.
            var found = Sod.Cases.Find(CaseBoardName(c));
            if (found != null) { Sod.Cases.Pin(found, (CitizenRef)c.TargetId); AddCaseObjectives(found, c); }
        }
        catch { }
        Mod.Log.Info("Burglary: scene of " + c.AddressName + " seen – thief " + thief);
    }

    // Catching the thief solves the case; when the business belongs to a player, half the stolen money goes back to them.
    private void CatchThief(ClientCase c)
    {
        if (c.Kind != "burglary" || c.TargetId < 0) return;
        // The half is integer-divided: 1,100 stolen gives 550, and 1 gives 0, so nothing is sent.
        var cut = c.Stolen / 2;
        SolveCase(c, Lang.F($"You caught {c.TargetName}, who broke into {c.AddressName}."), null, false);
        // The refund goes to all players; each one's GotStolenBack keeps it only if the owner key
        // is their own.
        if (c.OwnerKey.Length > 0 && cut > 0)
            try { _stolenBackMsg?.ToAll(new StolenBack(c.OwnerKey, cut, c.TargetName, Sod.Session.LocalPlayer.Name ?? "")); } catch { }
    }

    // Your stolen money coming back.
    private void GotStolenBack(StolenBack m)
    {
        // Ignored outside multiplayer, for another player's key, or when this player no longer has
        // a business.
        if (m == null || !Sod.Session.IsMultiplayer || m.OwnerKey != MyKey || !HasBusiness) return;
        // The event list is created on first use, then the refund is logged next to the cash
        // increase.
        _biz.Update(x => { x.Cash += m.Amount; (x.Events ??= new()).Add(Lang.F($"{m.Detective} caught the thief ({m.Thief}): {m.Amount:N0} Crows back")); return x; });
        Sod.Hud.Notify(Lang.F($"{m.Detective} caught {m.Thief}, who broke into {B.Name} – {m.Amount:N0} Crows are back in its cash."), NotifyStyle.Success);
    }

    /// <summary>
    /// Checks run in order, so a preset containing both "Bar" and "Cafe" counts as a bar; anything
    /// unmatched, including null, is a shop.
    /// </summary>
    private static string KindFromPreset(string preset)
    {
        preset = preset ?? "";
        if (preset.IndexOf("SyncClinic", StringComparison.OrdinalIgnoreCase) >= 0) return "clinic";
        if (preset.IndexOf("Bar", StringComparison.OrdinalIgnoreCase) >= 0 || preset.IndexOf("Gambling", StringComparison.OrdinalIgnoreCase) >= 0) return "bar";
        if (preset.IndexOf("Diner", StringComparison.OrdinalIgnoreCase) >= 0 || preset.IndexOf("FastFood", StringComparison.OrdinalIgnoreCase) >= 0 || preset.IndexOf("Eatery", StringComparison.OrdinalIgnoreCase) >= 0) return "restaurant";
        if (preset.IndexOf("Cafe", StringComparison.OrdinalIgnoreCase) >= 0 || preset.IndexOf("Coffee", StringComparison.OrdinalIgnoreCase) >= 0) return "cafe";
        return "shop";
    }

    private bool HasBusiness { get { return _biz != null && _biz.Value.Unit.IsValid; } }
    // Only lives that are not on the detective path run businesses, and not while the other business mod is loaded.
    private bool CanOwnBusiness => (_start == null || _start.Value.Path != "detective") && !OtherBusinessModLoaded;

    /// <summary>
    /// Returns true after telling the player why businesses are barred, and the callers stop right
    /// there.
    /// </summary>
    private bool BusinessNotForDetective()
    {
        if (CanOwnBusiness) return false;
        if (OtherBusinessModLoaded) Sod.Hud.Notify(Lang.T("UnderNewManagement is installed – it runs the businesses, so NewLife's own businesses are switched off."));
        else Sod.Hud.Notify(Lang.T("A detective runs an agency, not a shop – buy an office instead (property-sale boards). Businesses are for Start from scratch and the lives you take over."));
        return true;
    }

    private BusinessState B => _biz.Value;

    /// <summary>
    /// An unknown id falls back to the first BizKinds entry instead of failing.
    /// </summary>
    private static (string key, string label, int unitPrice, int hourOpen, int hourClose) KindOf(string id)
    {
        foreach (var k in BizKinds) if (k.Item1 == id) return k;
        return BizKinds[0];
    }

    // Businesses of your own, with the stock and till on a laptop (tabbed window on the computer).
    private void DeclareBusiness()
    {
        // A fresh BusinessState is the default when the save has no business slot.
        _biz = Mod.Save.Slot("business", () => new BusinessState());
        WhenDataReady("business", () =>
        {
            // Once saved data is ready, the owned unit and company ids are published; the company
            // id is published only while the business is running.
            OwnedBusinessId = HasBusiness ? B.Unit.Id : -1;
            OwnedBusinessCompanyId = HasBusiness && B.Running ? B.CompanyId : -1;
            // A renamed business has its name applied again after loading.
            if (HasBusiness && B.Name != B.OriginalName) ApplyBusinessName(null);
        });
        // On world unload, the ids and the cached median value are reset so they do not carry into
        // another world.
        Sod.Game.WorldUnloaded += _ => { OwnedBusinessId = -1; OwnedBusinessCompanyId = -1; _medianValue = -1; };

        Sod.Content.Dialog("biz-ask-sell", Lang.TL("Would the owner sell this place?"))
            .When(t => !HasBusiness && CanOwnBusiness && WorksHere(t.Citizen.Native) && IsBuyableFirm(Sod.Player.Address.Native))
            .Priority(4)
            .OnChosen(ctx =>
            {
                var a = Sod.Player.Address.Native;
                // The reply depends on whether the speaker owns the firm; either way the purchase
                // offer is stored in _reopen.
                ctx.Say(Lang.T("Would the owner sell this place?")).Reply(OwnerOf(StaffOf(a.company.companyID)) == ctx.Citizen.Native ? Lang.T("For the right price… let's talk.") : Lang.T("Maybe – let me get the boss."))
                   .Then(() => { _reopen = () => OfferRunningBusiness(a); }).End();
            });
        _bizBuyAction = Sod.Content.Action("biz-buy-running", Lang.TL("Buy this business")).Targets(ActionTargets.Furniture | ActionTargets.Other)
            .When(t => !HasBusiness && CanOwnBusiness && t.Address.IsValid && IsBuyableFirm(t.Address.Native) && MatchesWords(t.PresetName, BuyOnWords))
            .Priority(2).Long(2.0, Lang.TL("Asking for the owner")).OnCompleted(ctx => OfferRunningBusiness(ctx.Address.Native));
        // A shop counter is the cash register: "Buy this business" there, higher priority than the register itself.
        _bizBuyTill = Sod.Content.Action("biz-buy-till", Lang.TL("Buy this business")).Targets(ActionTargets.Furniture | ActionTargets.Other).UseKey(ActionKey.Primary).Priority(1000)
            .When(t => !HasBusiness && CanOwnBusiness && t.Address.IsValid && MatchesWords(t.PresetName, TillWords) && !IsEmployerAddress(t.Address) && IsBuyableFirm(t.Address.Native))
            .Long(2.0, Lang.TL("Asking for the owner")).OnCompleted(ctx => OfferRunningBusiness(ctx.Address.Native));
        Sod.Content.Action("biz-listings", Lang.TL("Business premises for sale")).Targets(ActionTargets.Furniture | ActionTargets.Other)
            .When(t => !HasBusiness && CanOwnBusiness && MatchesWords(t.PresetName, SaleBoardWords)).Priority(5).Long(1.0, Lang.TL("Reading the listings")).OnCompleted(ctx => ShowBusinessListings());
        Sod.Content.Action("biz-buy-here", Lang.TL("Open a business here")).Targets(ActionTargets.Furniture | ActionTargets.Other).Priority(3)
            .When(t => !HasBusiness && CanOwnBusiness && t.Address.IsValid && t.Address == Sod.Player.Address && IsVacantCommercial(t.Address.Native))
            .Long(1.0, Lang.TL("Looking around")).OnCompleted(ctx => OfferBusiness(Sod.Player.Address.Native));
        Sod.Content.Action("biz-door", Lang.TL("Your business")).Targets(ActionTargets.Doors).Priority(2)
            .When(t => HasBusiness && DoorTouches(t.Door, B.Unit.Id)).OnExecute(ctx => ShowBusiness());

        // The preset must contain "Job" as an exact, case-sensitive match.
        Sod.Content.Action("job-change", Lang.TL("Look for a different job")).Targets(ActionTargets.Furniture | ActionTargets.Other)
            .When(t => L.IsActive && IsPaidJob(L.JobTitle) && (t.PresetName ?? "").IndexOf("Job", StringComparison.Ordinal) >= 0)
            .Priority(4).Long(2.0, Lang.TL("Reading the listings")).OnCompleted(ctx => OfferJob());

        Sod.Content.Dialog("job-quit", Lang.TL("I quit."))
            .When(t => L.IsActive && IsPaidJob(L.JobTitle) && WorksWithYou(t.Citizen.Native))
            .Priority(1)
            .OnChosen(ctx =>
            {
                // A senior colleague answers curtly; in both cases the player quits after the
                // reply.
                var senior = IsSenior(ctx.Citizen.Native);
                ctx.Say(Lang.F($"I quit. Today was my last day as {Format.Job(L.JobTitle)}."))
                   .Reply(senior ? Lang.T("Fine. Leave your keys on the desk on your way out.") : Lang.T("Really? I'll tell the boss… good luck out there."))
                   .Then(() => QuitJob(false)).End();
            });

        DeclareBusinessComputer();
        DeclareBusinessWindow();
        DeclareBusinessBranch();

        Mod.Ticks.Every(3.0, "business", BusinessTick);
        Sod.Time.HourChanged += t =>
        {
            if (!HasBusiness) return;
            var now = UnityEngine.Time.realtimeSinceStartup;
            // An hour counts as fast when it is catch-up or comes under 20 real seconds after the
            // last one, e.g. while sleeping or skipping time.
            _bizFastHour = t.IsCatchUp || now - _lastBizHourAt < 20;
            _lastBizHourAt = now;
            BusinessHour(t.Current.Hour);
        };
        // Midnight processing only runs when a business exists.
        Sod.Time.DayChanged += _ => { if (HasBusiness) BusinessMidnight(); };
    }

    // Premises for your business: the vacant units for sale. Pick one from the list, then what will it be.
    private void ShowBusinessListings()
    {
        if (BusinessNotForDetective()) return;
        if (PopupBusy) return;
        // The player's own office is never listed as business premises.
        var units = VacantUnits(3).Where(a => a.id != OwnedOfficeId).ToList();
        if (units.Count == 0) { Sod.Hud.Notify(Lang.T("No business premises for sale right now.")); return; }
        // Button 0 is Close, so button i maps to units[i - 1]; choosing one stores the offer in
        // _reopen.
        var buttons = new List<string>(units.Count + 1) { "Close" };
        buttons.AddRange(units.Select(a => $"{((AddressRef)a).Name} – {UnitPrice(a)}"));
        _bizPopup = Sod.Hud.Popup(Lang.T("Business premises"),
            Lang.T("Empty shops and units for a business of your own:\n") + string.Join("\n", units.Select(a => Lang.F($"• {UnitLabel(a)} ({((AddressRef)a).Building.Name}) – {UnitPrice(a)} Crows"))),
            buttons.ToArray(), i => { if (i >= 1 && i <= units.Count) { var a = units[i - 1]; _reopen = () => OfferBusiness(a); } });
    }

    private void OfferBusiness(NewAddress a)
    {
        if (BusinessNotForDetective()) return;
        if (a == null || PopupBusy) return;
        var price = UnitPrice(a);
        var buttons = new List<string> { Lang.T("Not now") };
        // Clinics cannot be opened here; button i picks kinds[i - 1], and button 0 declines.
        var kinds = BizKinds.Where(k => k.Item1 != "clinic").ToArray();
        buttons.AddRange(kinds.Select(k => Lang.F($"Open a {Lang.T(k.Item2.ToLowerInvariant())}")));
        _bizPopup = Sod.Hud.Popup(((AddressRef)a).Name,
            Lang.F($"{UnitLabel(a)} in {((AddressRef)a).Building.Name}: {price} Crows.\n") + Lang.T("What will it be?\n• Shop – goods, 9:00–18:00\n• Café – coffee and food, 7:00–16:00\n• Bar – drinks, 17:00–2:00\n• Restaurant – meals, 11:00–22:00"),
            buttons.ToArray(), i => { if (i >= 1 && i <= kinds.Length) BuyBusiness(a, kinds[i - 1].Item1); });
    }
}
