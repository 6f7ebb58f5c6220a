/*
 * Generates a daily set of client requests, shows them on paged popups, lets the player take,
 * inspect, hand off or drop cases, and settles open cases from deadlines and the player's current
 * address. MakeOffers gathers living citizens and usable addresses and asks MakeOffer for one
 * request per attempt. It stores the result in the shared _office state together with the day
 * index. The board, offer and case screens never open each other directly: their popup callbacks
 * only set _reopen to the next screen. TakeCase moves a request from Offers to Cases with a
 * deadline. CheckCases later ends open cases through SolveCase or FailCase, which both update
 * counters, close board entries and objectives and change reputation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using SodApi;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    /// <summary>A fresh set of requests, once a day.</summary>
    private void MakeOffers()
    {
        var today = (long)SodApi.Sod.Time.Now.DayIndex;
        // OffersDay is only written at the end, so this guard makes regeneration happen at most
        // once per day index, and not at all where the agency doesn't run.
        if (_office.Value.OffersDay == today || !AgencyRunsHere) return;
        var people = new List<Human>();
        var staff = new HashSet<int>(_office.Value.Staff.Select(x => x.CitizenId));
        // The player's id, or -1 when there is no player instance.
        var me = Player.Instance != null ? Player.Instance.humanID : -1;
        foreach (Citizen c in SodApi.Sod.World.Citizens)
        {
            // Each citizen is tested in its own try, so one that throws is skipped without ending
            // the scan. Clients and targets must be alive, have a valid home, and be neither the
            // player nor agency staff.
            try { if (c != null && c.IsAlive() && c.humanID != me && !staff.Contains(c.humanID) && c.Home().IsValid) people.Add(c); }
            catch { }
        }
        var places = new List<NewAddress>();
        foreach (NewAddress a in SodApi.Sod.World.Addresses)
        {
            // Usable places are residences or companies inside a building, not outdoors, and not
            // the agency's own unit.
            try { if (a != null && (a.residence != null || a.company != null) && a.building != null && a.id != _office.Value.Unit.Id && !a.isOutside) places.Add(a); }
            catch { }
        }
        // Returning here leaves OffersDay unchanged, so the next call on the same day tries again.
        if (people.Count < 4) return;
        // Sorting on random keys shuffles the unlocked kinds, so a different kind leads each day.
        var kinds = UnlockedKinds().OrderBy(_ => _rng.Next()).ToList();
        var count = OffersPerDay + (Has("phone") ? 1 : 0);
        var offers = new List<ClientCase>();
        // Allows at most six attempts per wanted offer and cycles the kinds by tries %
        // kinds.Count. For example, with count 4 and 3 kinds, 24 tries visit each kind 8 times.
        // The id is the day plus the number of offers made so far, e.g. "120-2" for the third
        // offer on day 120.
        for (var tries = 0; offers.Count < count && tries < count * 6; tries++)
        {
            ClientCase made = null;
            try { made = MakeOffer(kinds[tries % kinds.Count], today + "-" + offers.Count, people, places, staff, me); }
            catch (Exception e) { Mod.Log.Info("Clients: couldn't make a " + kinds[tries % kinds.Count] + " request: " + e.Message); }
            // Offers with a non-negative TargetId are rejected when another offer already has the
            // same target. Offers with a negative TargetId are never treated as duplicates.
            if (made != null && (made.TargetId < 0 || !offers.Any(o => o.TargetId == made.TargetId))) offers.Add(made);
        }
        // The only offers carried over are ones still marked "offer" of kind murder or kidnap,
        // plus burglaries whose deadline has not passed. They are put in front of today's new
        // requests.
        var keep = _office.Value.Offers.Where(x => (x.Kind == "murder" || x.Kind == "kidnap" || (x.Kind == "burglary" && SodApi.Sod.Time.Now.AbsoluteMinute < x.Deadline)) && x.Status == "offer").ToList();
        offers.InsertRange(0, keep);
        _office.Update(o => { o.Offers = offers; o.OffersDay = today; return o; });
        Mod.Log.Info("Clients: " + offers.Count + " new requests (" + string.Join(", ", offers.Select(CaseShort)) + ") – " + RepLine());
        // The mail is only sent when Secretary returns someone and there is at least one offer.
        var boss = Secretary();
        if (boss != null && offers.Count > 0)
            MailPlayer(boss.CitizenId, Lang.T("New client requests"), Lang.T("New requests came in today:\n\n") + string.Join("\n", offers.Select(c => Lang.F($"- {CaseShort(c)}: {c.Reward:N0} Crows (from {c.ClientName})"))) + Lang.T("\n\nThe notes are on the corkboard – or press Ctrl+Alt+C."));
    }

    /// <summary>One request of this kind for a randomly chosen client – or null if it doesn't fit right now.</summary>
    private ClientCase MakeOffer(string kind, string id, List<Human> people, List<NewAddress> places, HashSet<int> staff, int me)
    {
        // Client and target are drawn independently. A draw of the same person discards the
        // attempt, even for kinds that later drop the target.
        var c = people[_rng.Next(people.Count)];
        var o = new ClientCase { Id = id, Kind = kind, ClientName = c.DisplayName(), ClientId = c.humanID };
        var t = people[_rng.Next(people.Count)];
        if (t == c) return null;
        switch (kind)
        {
            case "find":
                // Rewards are a base plus random steps of 50: find gives 300–500, ask 200–350,
                // visit 150–250.
                o.Reward = 300 + _rng.Next(5) * 50; o.Credit = 20;
                break;
            case "ask":
                o.Reward = 200 + _rng.Next(4) * 50; o.Credit = 15;
                break;
            case "visit":
                if (places.Count == 0) return null;
                var house = places[_rng.Next(places.Count)];
                o.AddressId = house.id; o.AddressName = ((UnityEngine.Object)house).name;
                o.Reward = 150 + _rng.Next(3) * 50; o.Credit = 10;
                // Clearing t skips the target assignment below, so place-only kinds never enter
                // the duplicate-target check.
                t = null;
                break;
            case "item":
                if (places.Count == 0) return null;
                // Tries up to 25 random places and stops at the first one holding a matching
                // object.
                for (var tries = 0; tries < 25 && o.ItemPreset.Length == 0; tries++)
                {
                    var where = places[_rng.Next(places.Count)];
                    // Keeps distinct preset names that match LostWords but none of NotLostWords.
                    // Null preset names are turned into "".
                    var names = SodApi.Sod.World.InteractablesIn(where).Select(x => x.PresetName() ?? "").Distinct()
                        .Where(n => MatchesWords(n, LostWords) && !MatchesWords(n, NotLostWords)).ToList();
                    if (names.Count > 0)
                    {
                        o.ItemPreset = names[_rng.Next(names.Count)];
                        o.ItemName = Pretty(o.ItemPreset);
                        o.AddressId = where.id; o.AddressName = ((UnityEngine.Object)where).name;
                    }
                }
                if (o.ItemPreset.Length == 0) return null;
                o.Reward = 250 + _rng.Next(4) * 50; o.Credit = 15;
                t = null;
                break;
            case "pet":
                if (!PickLostPet(o)) return null;
                o.Reward = 250 + _rng.Next(5) * 50; o.Credit = 15;
                t = null;
                break;
            case "background":
                // Needs the target's valid home. Work is only recorded when it is valid and
                // differs from home, and CheckCases treats a negative WorkId as no workplace.
                var h = t.Home(); var w = t.Workplace();
                if (!h.IsValid) return null;
                o.HomeId = h.Id; o.HomeName = h.Native?.name ?? Lang.T("their home");
                if (w.IsValid && w.Id != h.Id) { o.WorkId = w.Id; o.WorkName = w.Native?.name ?? Lang.T("their work"); }
                o.Reward = 350 + _rng.Next(5) * 50; o.Credit = 20;
                break;
            case "affair":
                // The random target is replaced by the client's partner, read through Native.Get.
                // Home or work that isn't valid is stored as -1.
                t = Native.Get(c, "partner") as Human;
                if (t == null || t.isDead || t.humanID == me || staff.Contains(t.humanID)) return null;
                var lh = t.Home(); var lw = t.Workplace();
                o.HomeId = lh.IsValid ? lh.Id : -1; o.WorkId = lw.IsValid ? lw.Id : -1;
                o.Reward = 500 + _rng.Next(6) * 50; o.Credit = 25;
                break;
            default:
                return null;
        }
        if (t != null) { o.TargetId = t.humanID; o.TargetName = t.DisplayName(); }
        // Scales by PayFactor and rounds to the nearest 10. For example, 350 × 1.15 = 402.5 gives
        // 40.25, then 40, then 400.
        o.Reward = (int)(Math.Round(o.Reward * PayFactor / 10.0) * 10);
        return o;
    }

    private void ShowClientBoard(int page)
    {
        if (!HasOffice || PopupBusy) return;
        // Calls MakeOffers first so the board always shows today's set.
        MakeOffers();
        var offers = _office.Value.Offers.Where(c => c.Status == "offer").ToList();
        var open = OpenCases().Count();
        // Up to three offers fit on one page; beyond that two per page are shown, so 5 offers make
        // 3 pages.
        var perPage = offers.Count <= 3 ? 3 : 2;
        var pages = Math.Max(1, (offers.Count + perPage - 1) / perPage);
        // The page number wraps, so "More requests" on the last page returns to the first.
        page = Math.Max(0, page) % pages;
        var onPage = offers.Skip(page * perPage).Take(perPage).ToList();
        // Button indices: 0 is Close, 1 to onPage.Count are offers, then the optional "More
        // requests", and the last is "Your cases". The callback maps indices in that order, and
        // Close sets nothing.
        var buttons = new List<string> { "Close" };
        buttons.AddRange(onPage.Select(c => CaseShort(c) + " (" + c.Reward + ")"));
        if (pages > 1) buttons.Add(Lang.T("More requests"));
        buttons.Add(Lang.F($"Your cases ({open})"));
        var text = (offers.Count == 0 ? Lang.T("No new requests today – come back tomorrow.") : Lang.F($"{offers.Count} request{(offers.Count == 1 ? "" : "s")} pinned up today{(pages > 1 ? Lang.F($" (page {page + 1}/{pages})") : "")}."))
                   + Lang.F($"\n{RepLine()} · solved {_office.Value.CasesSolved}");
        // Offers are still listed when the player is at capacity; ShowOffer then hides the take
        // button.
        if (open >= MaxOpen) text += Lang.F($"\nYou already have {MaxOpen} cases open.");
        _officePopup = SodApi.Sod.Hud.Popup(Lang.T("Client requests"), text, buttons.ToArray(),
            i =>
            {
                if (i >= 1 && i <= onPage.Count) { var chosen = onPage[i - 1]; _reopen = () => ShowOffer(chosen); }
                else if (pages > 1 && i == onPage.Count + 1) { var nextPage = page + 1; _reopen = () => ShowClientBoard(nextPage); }
                else if (i == buttons.Count - 1) _reopen = () => ShowYourCases();
            });
    }

    private void ShowOffer(ClientCase c)
    {
        if (PopupBusy) return;
        var full = OpenCases().Count() >= MaxOpen;
        var family = IsFamilyCase(c) && c.ClientId >= 0;
        // Route is checked first because it is always last, and its index shifts depending on
        // whether "Take the case" is present.
        var buttons = new List<string> { "Back" };
        if (!full) buttons.Add(Lang.T("Take the case"));
        if (family) buttons.Add(Lang.F($"Route to {FirstWord(c.ClientName)}"));
        _officePopup = SodApi.Sod.Hud.Popup(CaseShort(c), CaseText(c) + (full ? Lang.T("\n(You have too many cases open.)") : ""), buttons.ToArray(),
            i =>
            {
                if (family && i == buttons.Count - 1) { RouteToClient(c); _reopen = () => ShowOffer(c); return; }
                // Taking a family case also plots the route to the client.
                if (i == 1 && !full) { TakeCase(c); if (family) RouteToClient(c); }
                // Any non-negative index, Back included, returns to the first board page.
                if (i >= 0) _reopen = () => ShowClientBoard(0);
            });
    }

    private void TakeCase(ClientCase c)
    {
        // Checked again because the offer may have been taken already or the case limit reached
        // since the popup opened.
        if (c.Status != "offer" || OpenCases().Count() >= MaxOpen) return;
        // The deadline is now plus DaysFor days of 1440 minutes each: 3 days from minute 10000
        // gives 14320. The same object moves from Offers to Cases.
        _office.Update(o => { c.Status = "open"; c.Deadline = SodApi.Sod.Time.Now.AbsoluteMinute + DaysFor(c) * 1440; o.Offers.Remove(c); o.Cases.Add(c); return o; });
        // Deletes the pinned note's photo using the first available of SafeDelete or Delete. The
        // note id is dropped even when no photo was found.
        if (c.NoteId >= 0) { var photo = FindPhoto(c.NoteId); if (photo != null) CallFirst(photo, new[] { "SafeDelete", "Delete" }, null); _office.Update(o => { o.NoteIds.Remove(c.NoteId); return o; }); }
        SodApi.Sod.Hud.Notify(Lang.F($"Case taken: {CaseShort(c)} – {DaysFor(c)} days."), NotifyStyle.Good);
        Mod.Log.Info("Clients: took '" + CaseShort(c) + "' for " + c.Reward);
        PutOnCaseBoard(c);
        RefreshPanel();
    }

    private void ShowYourCases() { ShowYourCasesPage(0); }

    private void ShowYourCasesPage(int page)
    {
        if (PopupBusy) return;
        var open = OpenCases().ToList();
        var now = SodApi.Sod.Time.Now.AbsoluteMinute;
        var text = open.Count == 0 ? Lang.T("No open cases.") : string.Join("\n", open.Select(c => Lang.F($"• {CaseShort(c)} – {c.Reward} Crows – {Left(c.Deadline - now)} left{(c.AssistantId >= 0 ? Lang.T(" (assistant on it)") : "")}")));
        text += Lang.F($"\nSolved so far: {_office.Value.CasesSolved} · {RepLine()}");
        // Up to four cases fit on one page; beyond that three per page are shown, so 7 cases make
        // 3 pages.
        var perPage = open.Count <= 4 ? 4 : 3;
        var pages = Math.Max(1, (open.Count + perPage - 1) / perPage);
        page = Math.Max(0, page) % pages;
        var onPage = open.Skip(page * perPage).Take(perPage).ToList();
        var buttons = new List<string> { "Back" }; buttons.AddRange(onPage.Select(CaseShort));
        if (pages > 1) buttons.Add(Lang.T("More…"));
        // Back goes to the client board rather than closing.
        _officePopup = SodApi.Sod.Hud.Popup(Lang.T("Your cases"), text, buttons.ToArray(), i =>
        {
            if (i >= 1 && i <= onPage.Count) { var chosen = onPage[i - 1]; _reopen = () => ShowCase(chosen); }
            else if (pages > 1 && i == onPage.Count + 1) { var nextPage = page + 1; _reopen = () => ShowYourCasesPage(nextPage); }
            else if (i == 0) _reopen = () => ShowClientBoard(0);
        });
    }

    private static bool IsFamilyCase(ClientCase c) => c.Kind == "murder" || c.Kind == "kidnap";
    /// <summary>
    /// Returns the first space-separated word; a null name gives "".
    /// </summary>
    private static string FirstWord(string name) => (name ?? "").Split(' ').FirstOrDefault() ?? name;
    /// <summary>Plot a route to where the client is right now – or to their home when they're outdoors or nowhere to be found.</summary>
    private void RouteToClient(ClientCase c)
    {
        var human = ((CitizenRef)c.ClientId).Native;
        if (human == null) { SodApi.Sod.Hud.Notify(Lang.F($"{c.ClientName} can't be found."), NotifyStyle.Bad); return; }
        var place = human.currentGameLocation?.thisAsAddress;
        // Falls back to the client's home when they are outdoors or in no address.
        if (place == null || place.isOutside) place = human.Home().Native;
        PlotRoute(place, c.ClientName);
    }
    /// <summary>
    /// Assistants only take cases that have a target and are of kind find, background or affair.
    /// </summary>
    private static bool AssistantCanWork(ClientCase c) => c.TargetId >= 0 && (c.Kind == "find" || c.Kind == "background" || c.Kind == "affair");

    private void ShowCase(ClientCase c)
    {
        if (PopupBusy) return;
        // A case that is no longer open sends the player back to the list without a popup.
        if (c.Status != "open") { _reopen = () => ShowYourCases(); return; }
        var now = SodApi.Sod.Time.Now.AbsoluteMinute;
        var text = CaseText(c) + Lang.F($"\n{Left(c.Deadline - now)} left.");
        if (c.Kind == "background")
            text += Lang.F($"\nHome: {(c.SeenHome ? "seen" : Lang.T("not yet"))}") + (c.WorkId >= 0 ? Lang.F($" · work: {(c.SeenWork ? "seen" : Lang.T("not yet"))}") : "");
        var helper = c.AssistantId >= 0 ? _office.Value.Staff.FirstOrDefault(x => x.CitizenId == c.AssistantId) : null;
        if (helper != null) text += Lang.F($"\n{FirstName(helper)} is on it ({CutPercent(helper)} % of the fee){(helper.TailWhere.Length > 0 ? Lang.F($" – last saw {c.TargetName} at {helper.TailWhere}") : "")}.");
        // Index 2 is either "Give to assistant" or "Take it back", never both, because giving
        // requires no current helper.
        var buttons = new List<string> { "Back", Lang.T("Drop the case") };
        var canGive = helper == null && AssistantCanWork(c) && Assistants().Any();
        // Shows the cut of the first assistant that is neither tailing nor watching an address, or
        // else the first assistant.
        if (canGive) buttons.Add(Lang.F($"Give to assistant ({CutPercent(Assistants().FirstOrDefault(x => x.TailId < 0 && x.WatchAddressId < 0) ?? Assistants().First())} %)"));
        if (helper != null) buttons.Add(Lang.T("Take it back"));
        var family = IsFamilyCase(c) && c.ClientId >= 0;
        if (family) buttons.Add(Lang.F($"Route to {FirstWord(c.ClientName)}"));
        _officePopup = SodApi.Sod.Hud.Popup(CaseShort(c), text, buttons.ToArray(), i =>
        {
            // Route is checked first since it is last. When neither assistant button exists it
            // sits at index 2, ahead of the i == 2 checks.
            if (family && i == buttons.Count - 1) { RouteToClient(c); _reopen = () => ShowCase(c); return; }
            // Dropping costs 3 reputation.
            if (i == 1) { FailCase(c, -3, Lang.F($"You dropped the case: {CaseShort(c)}."), "dropped"); _reopen = () => ShowYourCases(); return; }
            if (i == 2 && canGive) { AssignTail(c.TargetId, c); _reopen = () => ShowCase(c); return; }
            if (i == 2 && helper != null) { StopTail(helper, Lang.T("you took the case back")); _reopen = () => ShowCase(c); return; }
            if (i == 0) _reopen = () => ShowYourCases();
        });
    }

    /// <summary>Checks the open cases: deadlines, places visited, and an affair caught live.</summary>
    private void CheckCases(long now)
    {
        var me = SodApi.Sod.Player.Address;
        foreach (ClientCase c in OpenCases().ToList())
        {
            // The deadline is checked before location, so a late case fails even if the player
            // stands at its place. Being late costs 6 reputation and 5 credit.
            if (now > c.Deadline) { FailCase(c, -6, Lang.F($"Too late: {CaseShort(c)}. {c.ClientName} went elsewhere."), "late"); GiveCredit(-5, Lang.T("a client request ran out of time")); continue; }
            // Everything below compares with the player's address, so it is skipped while that
            // isn't valid.
            if (!me.IsValid) continue;
            if (c.Kind == "visit" && me.Id == c.AddressId) { SolveCase(c, Lang.F($"You looked around {c.AddressName}.")); continue; }
            // The burglary scene only runs while the case has no target yet.
            if (c.Kind == "burglary" && me.Id == c.AddressId && c.TargetId < 0) { BurglaryScene(c); continue; }
            // Seeing the pet's place doesn't end this case's checks. The pet case is only solved
            // at the client's home while PetFollows is set.
            if ((c.Kind == "pet") && me.Id == c.AddressId) LostPetPlaceSeen(c);
            if ((c.Kind == "pet") && me.Id == c.HomeId && c.PetFollows) { PetBroughtHome(c); continue; }
            if (c.Kind == "background")
            {
                // Each place is marked seen once. The case is solved when home is seen and work is
                // either seen or absent.
                if (me.Id == c.HomeId && !c.SeenHome) { _office.Update(o => { c.SeenHome = true; return o; }); SodApi.Sod.Hud.Notify(Lang.F($"Background check: you've seen where {c.TargetName} lives.")); }
                if (me.Id == c.WorkId && !c.SeenWork) { _office.Update(o => { c.SeenWork = true; return o; }); SodApi.Sod.Hud.Notify(Lang.F($"Background check: you've seen where {c.TargetName} works.")); }
                if (c.SeenHome && (c.SeenWork || c.WorkId < 0)) SolveCase(c, Lang.F($"Background check on {c.TargetName} done."));
                continue;
            }
            if (c.Kind == "affair")
            {
                // An affair is only solved while the player is at the target's current address and
                // AffairPartner reports someone there.
                var other = ((CitizenRef)c.TargetId).Native;
                if (other == null || other.isDead) continue;
                var (place, where) = WhereIs(other);
                if (place == null || place.id != me.Id) continue;
                var partner = AffairPartner(c, other, place);
                if (partner != null) SolveCase(c, Lang.F($"You caught {c.TargetName} with {partner} at {where}."));
            }
        }
        // Once more than 12 cases are stored, all finished and failed ones are pruned.
        if (_office.Value.Cases.Count > 12) _office.Update(o => { o.Cases.RemoveAll(x => x.Status != "open"); return o; });
    }

    private void FailCase(ClientCase c, int rep, string message, string why)
    {
        // Marks the case failed and counts it, then ends assistant work, board entry and
        // objectives before changing reputation and notifying.
        _office.Update(o => { c.Status = "failed"; o.CasesFailed++; o.WeekFailed++; return o; });
        EndCaseWork(c); CloseOnCaseBoard(c); EndCaseObjectives(c, false);
        ChangeReputation(rep, Lang.F($"case {why}: {CaseShort(c)}"));
        AgencyNotify(message, NotifyStyle.Bad);
        Mod.Log.Info("Clients: '" + CaseShort(c) + "' failed (" + why + ")");
        RefreshPanel();
    }

    /// <summary>Close a case successfully: reward (minus the assistant's fee cut), credit, XP, reputation.
    /// feePaidByGame is true when the fee is not paid out here.</summary>
    private void SolveCase(ClientCase c, string how, StaffMember helper = null, bool feePaidByGame = false)
    {
        // The status guard stops a case from being paid or counted twice.
        if (c.Status != "open") return;
        // Integer division truncates: a reward of 410 with a 25 % cut gives 102 to the helper and
        // 308 to the agency.
        var cut = helper != null ? c.Reward * CutPercent(helper) / 100 : 0; // percent of the fee (stored as e.g. 25)
        var pay = c.Reward - cut;
        _office.Update(o => { c.Status = "done"; o.CasesSolved++; o.WeekSolved++; o.WeekIncome += pay; o.WeekCuts += cut; return o; });
        GainXp(helper, 25, Lang.T("a solved case"));
        if (helper != null) _office.Update(o => { AddLog(helper, Lang.F($"{Clock()} – solved {CaseShort(c)} (+{cut} Crows)")); return o; });
        EndCaseWork(c); CloseOnCaseBoard(c); EndCaseObjectives(c, true);
        AfterSolved(c);
        // With feePaidByGame set, no money is paid here, yet WeekIncome above still counts pay.
        if (!feePaidByGame) AgencyMoney(pay, Lang.F($"{c.ClientName}'s fee"));
        GiveCredit(c.Credit, Lang.T("solved a client request"));
        ChangeReputation(RepFor(c), "solved " + CaseShort(c));
        RecordMood(helper);
        // The message names the full reward and shows the helper's cut separately.
        AgencyNotify(Lang.F($"{how} {c.ClientName} pays {c.Reward} Crows{(cut > 0 ? Lang.F($" ({cut} to {FirstName(helper)})") : "")}."), NotifyStyle.Good);
        Mod.Log.Info("Clients: solved '" + CaseShort(c) + "' (+" + pay + (cut > 0 ? Lang.F($", {cut} cut") : "") + ", +" + c.Credit + " credit)");
        RefreshPanel();
    }
}
