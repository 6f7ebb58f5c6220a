using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using UnityEngine;
using TMPro;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using SodApi;

namespace NewLife;

// The office computer and the agency's daily life at the ward: the office phone, staff
// events, the rival firm. Phone and hires run from the clock.
public sealed partial class Plugin : SodPlugin<Plugin>
{
    // The icons live next to the dlls, as png files a player can swap.
    void DeclareAgencyComputer()
    {
        UnpackIcons();
        DeclareDesktopIcons();

        try
        {
            // The ward's own pc doubles as the agency terminal: its login screen is
            // replaced by one click that logs in the first account the pc carries, else
            // whoever sits down.
            Sod.Content.ComputerApp("agency-login", Lang.TL("Agency login"), b => b
                .Where(IsOfficePc).HideIcon().Replace(ComputerScreenKind.Login).LoadTime(0.3f)
                .OnOpen(s =>
                {
                    s.Root.Label(_office.Value.Name, 0.05f, 0.22f, 0.9f, 0.12f, 12f, TextAlignmentOptions.MidlineLeft);
                    s.Root.Text(Lang.T("Office computer"), 0.05f, 0.36f, 0.9f, 0.08f);
                    s.Root.Button(Lang.T("Log in"), () =>
                    {
                        // Already signed in? Get back to it. Otherwise the first account
                        // the pc carries, else whoever owns the desk.
                        var a = s.Computer.Accounts.ToList();
                        // An invalid first account falls back to the player.
                        var who = a.Count > 0 && a[0].IsValid ? a[0] : Player.Instance.Ref();
                        s.Sound("login");
                        s.Computer.LogIn(who);
                    }, 0.3f, 0.52f, 0.4f, 0.12f);
                }));
            // The agency app itself: one screen for the job.
            Sod.Content.ComputerApp("agency", Lang.TL("Agency"), b => b
                .Where(IsOfficePc).Icon("icons/agency.png").LoadTime(0.8f)
                .OnOpen(BuildAgencyApp));

            // Your own pc gets the same one-click login, for you.
            Sod.Content.ComputerApp("own-login", Lang.TL("Your computer"), b => b
                .Where(c => IsOwnAccountlessPc(c) && !IsOfficePc(c) && !IsBusinessPc(c))
                .HideIcon().Replace(ComputerScreenKind.Login).LoadTime(0.3f)
                .OnOpen(s =>
                {
                    s.Root.Label(Lang.T("Your computer"), 0.05f, 0.22f, 0.9f, 0.12f, 12f, TextAlignmentOptions.MidlineLeft);
                    s.Root.Button(Lang.T("Log in"), () =>
                    {
                        s.Sound("login");
                        s.Computer.LogIn(Player.Instance.Ref());
                    }, 0.3f, 0.52f, 0.4f, 0.12f);
                }));
            // Sitting down at a pc tries the auto-login.
            Sod.Computers.StartedUsing += (_) => AutoLogin(Sod.Computers.Current);
            Mod.Log.Info("Computer: agency app and office login declared");
        }
        catch (Exception e)
        {
            Mod.Log.Warning("Computer: agency app failed: " + e.Message);
        }
    }

    // An office pc or your own one with nobody logged in and no accounts gets you
    // logged in on the spot; a desk someone is using is left alone.
    void AutoLogin(ComputerInfo c)
    {
        try
        {
            if (c == null) return;
            Mod.Log.Info($"Computer: using the one at {(c.Address.IsValid ? c.Address.Name : "-")} – accounts {c.Accounts.Count()}, logged in {c.IsLoggedIn}, " +
                $"office {IsOfficePc(c)}, business {IsBusinessPc(c)}, yours {IsOwnAccountlessPc(c)}");
            if (!IsOfficePc(c) && !IsOwnAccountlessPc(c)) return;
            // Only a pc with no session and no accounts gets logged in.
            if (c.IsLoggedIn || c.Accounts.Any()) return; // someone's there – use it, don't borrow
            bool ok = Sod.Computers.LogIn(c, Player.Instance.Ref());
            Mod.Log.Info($"Computer: logged you in – {ok}");
        }
        catch (Exception e) { Mod.Log.Warning("Computer: auto login failed: " + e.Message); }
    }

    // Four sections behind four buttons: requests to take, your cases, staff (hire and
    // fire), reports. Opens on the requests.
    void BuildAgencyApp(ComputerScreen s)
    {
        var win = s.Window(HasOffice ? _office.Value.Name : Lang.T("Agency"));
        var c = win.Content;
        var info = c.Text("", 0f, 0.13f, 1f, 0.34f);
        var list = c.List(0f, 0.48f, 1f, 0.52f);
        // A list row with its detail after a dash; a row with an action is a button.
        void Row(string text, string detail, Action act = null) => list.Add(detail.Length > 0 ? text + " – " + detail : text, act);
        string AgencyText() => !HasOffice ? Lang.T("No office yet.")
            : Lang.F($"{RepLine()} · {OpenCases().Count()}/{MaxOpen} cases open · solved {_office.Value.CasesSolved}") + "\n"
              + Lang.F($"Your money: {Sod.Player.Money:N0} Crows · wages {WageBill:N0} a day");
        // These are declared first so the buttons' lambdas can refer to all four views. Each view
        // hands the others over as delegate values.
        Action requests = null, cases = null, staff = null, reports = null;
        // These are four buttons of 0.245 each, 0.25 apart, ending at 0.995.
        float bw = 1f / 4 - 0.005f;
        c.Button(Lang.T("Requests"), () => requests(), 0f, 0f, bw, 0.11f);
        c.Button(Lang.T("Cases"), () => cases(), bw + 0.005f, 0f, bw, 0.11f);
        c.Button(Lang.T("Staff"), () => staff(), 2 * (bw + 0.005f), 0f, bw, 0.11f);
        c.Button(Lang.T("Reports"), () => reports(), 3 * (bw + 0.005f), 0f, bw, 0.11f);
        requests = () =>
        {
            info.Text = AgencyText();
            list.Clear();
            if (!HasOffice)
            {
                Row(Lang.T("The ward out the window – you are free every weekday from 8."), "");
            }
            else
            {
                var o = _office.Value;
                // The soonest deadline comes first.
                var offers = o.Offers.Where(c => c.Status == "offer").OrderBy(c => c.Deadline).ToList();
                Row(offers.Count > 0 ? Lang.T("What's on offer (only the first would still report):") : Lang.T("Nobody's calling right now."),
                    Lang.F($"You run {OpenCases().Count()} of your {MaxOpen} cases"));
                foreach (var x in offers)
                    Row(CaseShort(x), x.ClientName, () => ShowRequestOnPc(s, (t) => info.Text = t, () => list.Clear(), (t, a) => list.Add(t, a), x, requests));
            }
        };
        cases = () =>
        {
            info.Text = AgencyText();
            list.Clear();
            if (!HasOffice)
            {
                Row(Lang.T("The ward out the window – you are free every weekday from 8."), "");
            }
            else
            {
                var open = OpenCases().ToList();
                Row(open.Count > 0 ? Lang.T("Pick a case for the full text (a page to print):") : Lang.T("Nothing open right now."), "");
                foreach (var x in open)
                    Row(CaseShort(x), x.ClientName, () => ShowCaseOnPc(s, (t) => info.Text = t, () => list.Clear(), (t, a) => list.Add(t, a), x, cases));
            }
        };
        staff = () =>
        {
            info.Text = "";
            list.Clear();
            if (!HasOffice) { info.Text = Lang.T("The ward out the window – you are free every weekday from 8."); return; }
            var o = _office.Value;
            Row(o.Staff.Count > 0 ? Lang.T("Who works the office:") : Lang.T("Nobody hired yet – the clients pile up."),
                Lang.F($"Assistant takes {AssistantCutPercent} % of assistant-made cases"));
            foreach (var m in o.Staff.Where(x => x.Status == "staff"))
            {
                var who = m;
                Row(Lang.F($"{who.Name} ({who.Role}) – {Lang.T(XpNames[XpLevel(who)])}, mood {who.Mood}, {who.DailyWage}/day"), "", () =>
                {
                    info.Text = Lang.F($"{who.Name} – {who.Role}, {who.Hours}, {who.DailyWage} Crows a day\n") + XpLine(who) + "\n" + string.Join("\n", who.Log.TakeLast(5));
                    list.Clear();
                    Row(Lang.T("< Back"), "", staff);
                });
            }
            // Hiring goes through the applications, as at the staff board.
            Row(Lang.T("> Hire new staff"), "", () => { s.Close(); ShowApplicants(); });
        };
        reports = () =>
        {
            info.Text = "";
            list.Clear();
            if (!HasOffice) { info.Text = Lang.T("The ward out the window – you are free every weekday from 8."); return; }
            var reps = _office.Value.Cases.ToList();
            Row(reps.Count > 0 ? Lang.T("The paper, and every case on file (to the police too):") : Lang.T("Nothing on file – the client book is empty."),
                Lang.F($"{reps.Count} cases on file"));
            foreach (var x in reps)
            {
                var r = x;
                Row(Lang.F($"{CaseShort(r)} ({r.Status})"), "", () =>
                {
                    string text = CaseText(r) + Lang.F($"\n\nClient: {r.ClientName} · {r.Status}");
                    info.Text = text;
                    list.Clear();
                    Row(Lang.T("> Print it"), "", () => s.Print(CaseShort(r), text));
                    Row(Lang.T("< Back"), "", reports);
                });
            }
        };
        // This call must stay after the four assignments. The requests view passes cases and staff
        // as values, and before they are assigned it would hand null to those buttons.
        requests();
    }

    void ShowRequestOnPc(ComputerScreen s, Action<string> info, Action clear, Action<string, Action> add, ClientCase o, Action back)
    {
        // This is checked when the request is shown; the take option is hidden while all MaxOpen
        // slots are filled.
        bool full = OpenCases().Count() >= MaxOpen;
        info.Invoke(CaseText(o) + Lang.F($"\nClient: {o.ClientName}") + (full ? Lang.T("\n(You have too many cases open.)") : ""));
        clear();
        if (!full && o.Status == "offer")
            add(Lang.T("> Take the case"), () => { s.Sound("click"); TakeCase(o); back(); });
        add(Lang.T("> Print it"), () => s.Print(CaseShort(o), CaseText(o) + Lang.F($"\n\nClient: {o.ClientName}")));
        add(Lang.T("< Back"), back);
    }

    void ShowCaseOnPc(ComputerScreen s, Action<string> info, Action clear, Action<string, Action> add, ClientCase o, Action back)
    {
        long now = Sod.Time.Now.AbsoluteMinute;
        var text = CaseText(o) + Lang.F($"\n{Left(o.Deadline - now)} left.");
        if (o.Kind == "background")
            text += Lang.F($"\nHome: {(o.SeenHome ? "seen" : Lang.T("not yet"))}") + (o.WorkId >= 0 ? Lang.F($" · work: {(o.SeenWork ? "seen" : Lang.T("not yet"))}") : "");
        if (o.AssistantId >= 0)
            text += Lang.F($"\nYour assistant is on it ({CutPercent(_office.Value.Staff.FirstOrDefault(x => x.CitizenId == o.AssistantId))} %).");
        info.Invoke(text);
        clear();
        add(Lang.T("> Print the case file"), () => s.Print(Lang.T("Case file: ") + CaseShort(o), text + Lang.F($"\n\nClient: {o.ClientName}")));
        add(Lang.T("> Drop the case"), () => { FailCase(o, -3, Lang.F($"You dropped the case: {CaseShort(o)}."), "dropped"); back(); });
        add(Lang.T("< Back"), back);
    }

    // True while your own body is at the ward.
    bool InOffice => HasOffice && Sod.Player.Address == _office.Value.Unit;

    // Ticks into the office day. Hour changes are the clock, so they follow the pause.
    void DeclareAgencyLife()
    {
        Sod.Time.HourChanged += (t) =>
        {
            if (!HasOffice || !AgencyRunsHere) return;
            int h = t.Current.Hour;
            try
            {
                // This gives ten phone rolls a day, on the hours 9 to 18. At 9 staff events follow
                // the phone, and the rival acts at noon.
                if (h >= 9 && h <= 18) PhoneHour();
                if (h == 9) StaffEvents();
                if (h == 12) RivalDay();
            }
            catch (Exception e) { Mod.Log.Warning("Agency life: " + e.Message); }
        };
        // A steady tick for the office phone's queued calls.
        Mod.Ticks.Every(1.0, Lang.T("office phone"), PhoneTick);
    }

    bool MaySpend(string what)
    {
        // Spending is allowed outside a shared agency, for the authority, when the setting is
        // unset, or when it is Shared.
        if (!SharedAgency || Sod.Session.IsAuthority || _coopSpending == null || _coopSpending.Value == CoopSpending.Everyone) return true;
        Sod.Hud.Notify(Lang.F($"Only the host can {what} in this shared agency (Settings → Co-op spending)."), NotifyStyle.Toast);
        return false;
    }

    // The office phone: now and then during office hours, a client chasing an open case
    // or a regular client with a new one.
    void PhoneHour()
    {
        // Each hour the phone rings 35 times in 100 with the phone upgrade, 15 without. A chasing
        // client then wins 60 in 100, otherwise a regular calls.
        int odds = Has("phone") ? 35 : 15; // of 100
        if (_rng.Next(100) >= odds) return;
        long now = Sod.Time.Now.AbsoluteMinute;
        var today = Sod.Time.Now.DayIndex;
        var o = _office.Value;
        // A client whose case is past half its time: one call on the office phone a day.
        var chase = OpenCases().Where(c => c.Kind != "murder" && c.CalledDay != today && c.ClientId >= 0 && c.Deadline - now < DaysFor(c) * 1440 / 2).ToList();
        if (chase.Count > 0 && _rng.Next(100) < 60)
        {
            FollowUpCall(chase[_rng.Next(chase.Count)]);
            return;
        }
        // Else: a regular client who is alive and has no request waiting calls with a new one.
        var back = (o.RegularClients ?? new List<int>()).Where((int id) => ((CitizenRef)id).IsAlive && !o.Offers.Any((ClientCase c) => c.ClientId == id && c.Status == "offer")).ToList();
        if (back.Count > 0) RegularClientCall(back[_rng.Next(back.Count)]);
    }

    // A client calls about an open case: reassure them, ask for one more day, or give
    // the case up.
    void FollowUpCall(ClientCase c)
    {
        // The day is marked before the phone rings, so a missed or messaged call still counts as
        // today's one.
        _office.Update((o) => { c.CalledDay = Sod.Time.Now.DayIndex; return o; });
        string who = c.ClientName;
        string q = Lang.F($"{who} calls: \"Any news about {CaseShort(c).ToLowerInvariant()}?\" ({Left(c.Deadline - Sod.Time.Now.AbsoluteMinute)} left)");
        Ring(q, () =>
        {
            // The index order is the handler order below: 0 reassures, 1 extends, 2 gives up. Once
            // the case is extended, choice 1 does nothing.
            var opts = new List<string> { Lang.T("We're on it"), c.Extended ? Lang.T("(asked for time already)") : Lang.T("Ask for one more day"), Lang.T("Give up the case") };
            _phonePopup = Sod.Hud.Popup(Lang.T("Office phone"), q, opts.ToArray(), (i) =>
            {
                // The popup is answered later. If the case was closed or given up meanwhile, no
                // choice has any effect.
                if (c.Status != "open") return;
                if (i == 0) { ChangeReputation(1, Lang.T("kept a client informed")); Sod.Hud.Notify(Lang.F($"{who} is glad you're on it.")); }
                else if (i == 1 && !c.Extended)
                {
                    // There is only one extension per case, one day of 1440 minutes, and it costs
                    // a point of reputation.
                    _office.Update((o) => { c.Deadline += 1440; c.Extended = true; return o; });
                    ChangeReputation(-1, Lang.T("asked a client for more time"));
                    Sod.Hud.Notify(Lang.F($"{who} gives you one more day."));
                }
                else if (i == 2) FailCase(c, -3, Lang.F($"You gave up {CaseShort(c)} – {who} goes elsewhere."), Lang.T("given up"));
            });
        }, (sec) => Lang.F($"{who} called about their case ({CaseShort(c)}). I told them you're on it. – {FirstName(sec)}"),
           () => ChangeReputation(-1, Lang.F($"nobody answered {who}'s call")));
    }

    // A former client comes back with a new case: they know you, so the reward is a
    // quarter higher.
    void RegularClientCall(int clientId)
    {
        var native = ((CitizenRef)clientId).Native;
        if (native == null) return;
        ClientCase offer = null;
        try
        {
            var kids = new List<Human>();
            var takenIds = new HashSet<int>(_office.Value.Staff.Select((x) => x.CitizenId));
            int playerId = Player.Instance != null ? Player.Instance.humanID : -1;
            foreach (var c in Sod.World.Citizens)
                try { if (c != null && c.IsAlive() && c.humanID != playerId && !takenIds.Contains(c.humanID) && c.Home().IsValid) kids.Add(c); } catch { }
            var targets = new List<NewAddress>();
            foreach (var a in Sod.World.Addresses)
                try { if (a != null && (a.residence != null || a.company != null) && a.building != null && a.id != _office.Value.Unit.Id && !a.isOutside) targets.Add(a); } catch { }
            var kinds = UnlockedKinds();
            // With only pet cases unlocked the list is empty, the index below throws, and the
            // catch leaves no offer.
            kinds.Remove("pet"); // no pet cases from a regular
            // There are up to eight tries, and only with more than four candidate citizens. An
            // offer aimed at the client themselves is thrown away.
            for (int i = 0; i < 8 && offer == null && kids.Count > 4; i++)
            {
                string kind = kinds[_rng.Next(kinds.Count)];
                offer = MakeOffer(kind, Sod.Time.Now.DayIndex + "-r" + _rng.Next(1000), kids, targets, takenIds, playerId);
                if (offer != null && offer.TargetId == clientId) offer = null;
            }
        }
        catch (Exception e) { Mod.Log.Info("Phone: regular client: " + e.Message); }
        if (offer == null) return;
        offer.ClientId = clientId;
        offer.ClientName = native.DisplayName();
        // Regulars pay a quarter more, rounded to the nearest ten with Math.Round's default
        // to-even rule on a half: 300 becomes 37.5 tens, rounded to 38, so 380; 340 becomes 42.5,
        // rounded to 42, so 420.
        offer.Reward = (int)(Math.Round(offer.Reward * 1.25 / 10) * 10);
        offer.Regular = true;
        // The offer is stored before the phone rings, so even a missed call leaves it among the
        // requests.
        _office.Update((o) => { o.Offers.Add(offer); return o; });
        string text = Lang.F($"{offer.ClientName} calls again – a regular client: {CaseShort(offer)} for {offer.Reward:N0} Crows.");
        Mod.Log.Info("Phone: " + text);
        Ring(text, () =>
        {
            _phonePopup = Sod.Hud.Popup(Lang.T("Office phone"), text, new[] { Lang.T("Later"), Lang.T("Take it") }, (i) =>
            {
                // By the time the popup is answered, the rival may have taken the offer, so its
                // status is checked again.
                if (i == 1 && offer.Status == "offer") TakeCase(offer);
            });
        }, (sec) => Lang.F($"{offer.ClientName} called with a new request: {CaseShort(offer)} ({offer.Reward:N0} Crows). It's with the others. – {FirstName(sec)}"), () => { });
    }

    // Someone's calling. At the ward the phone rings on your desk; anywhere else the
    // secretary takes a message (with staff) or the call is simply missed.
    void Ring(string what, Action answer, Func<StaffMember, string> message, Action missed)
    {
        // At the office, calls wait in the queue and PhoneTick answers them one at a time.
        if (InOffice) { Sod.Hud.Notify(Lang.T("The office phone rings.")); _calls.Enqueue(answer); return; }
        var sec = Secretary();
        // A message counts only if the mail went through; otherwise the call is missed and its
        // penalty applies.
        if (sec != null && MailPlayer(sec.CitizenId, Lang.T("Phone message"), message(sec))) Sod.Hud.Notify(Lang.F($"{FirstName(sec)} took a phone message for you."));
        else { Mod.Log.Info("Phone: missed – " + what); missed(); }
    }

    // The call queue: one queued call is answered when no popup is up and you're at the
    // office; away from it the queue is dropped. Every tenth tick, pending raises.
    void PhoneTick()
    {
        // The counter advances on every tick, with or without an office, because the increment
        // comes before the other checks.
        if (++_phoneTick % 10 == 0 && HasOffice && AgencyRunsHere) PendingRaises();
        // Calls wait while any popup is up, even after you have left the office. The queue is only
        // cleared on a later free tick.
        if (_calls.Count == 0 || PopupBusy || (_phonePopup != null && !_phonePopup.IsDone)) return;
        if (!InOffice) { _calls.Clear(); return; }
        // The call is taken off the queue before it runs, so one that throws is logged and not
        // tried again.
        try { _calls.Dequeue()(); }
        catch (Exception e) { Mod.Log.Info("Phone: " + e.Message); }
    }

    // A case just came right: the rival loses a bit of shine, the client sends a
    // thank-you letter, and half the time the client becomes a regular (the last ten
    // are kept).
    void AfterSolved(ClientCase c)
    {
        try
        {
            RivalLoses();
            // The rival loses shine even in a mirror context; only the letter and the
            // regular-client roll are skipped.
            if (c.ClientId < 0 || Sod.Session.InMirrorContext) return;
            MailPlayer(c.ClientId, Lang.T("Thank you"), Lang.F($"Thank you for your help with {CaseShort(c).ToLowerInvariant()}. Your fee of {c.Reward:N0} Crows is on its way.\n\n– {c.ClientName}"));
            // Half the solved cases make the client a regular; a client already on the list is not
            // added twice.
            if ((_office.Value.RegularClients?.Contains(c.ClientId) ?? false) || _rng.Next(100) >= 50) return;
            // The list is kept to ten, with the oldest dropped first.
            _office.Update((o) => { (o.RegularClients ??= new List<int>()).Add(c.ClientId); if (o.RegularClients.Count > 10) o.RegularClients.RemoveAt(0); return o; });
            Mod.Log.Info("Clients: " + c.ClientName + " is a regular client now");
        }
        catch (Exception e) { Mod.Log.Info("Clients: after solved: " + e.Message); }
    }

    // ---- the rival firm ---------------------------------------------------------------
    bool RivalOn => _rivalOn == null || _rivalOn.Value;

    string RivalName
    {
        get
        {
            if (!string.IsNullOrEmpty(_office.Value.RivalName)) return _office.Value.RivalName;
            string surname = "Marlowe";
            try
            {
                var rivals = Sod.World.Citizens.Where((Citizen c) => c != null).Select((Citizen c) => c.DisplayName())
                    .Where((string n) => n.Contains(' ')).ToList();
                // The surname is the last word of a random citizen's name that has a space in it.
                // If there is none, or on an error, the default stays.
                if (rivals.Count > 0) surname = rivals[_rng.Next(rivals.Count)].Split(' ').Last();
            }
            catch { }
            string nm = Lang.F($"{surname} Investigations");
            // The first read stores the name, and sets the rival's rep to 20 when it isn't
            // positive yet. So reading it needs an office and writes to it.
            _office.Update((o) => { o.RivalName = nm; if (o.RivalRep <= 0) o.RivalRep = 20; return o; });
            Mod.Log.Info("Rival: " + nm);
            return nm;
        }
    }

    string RivalLine()
    {
        if (!RivalOn || !HasOffice) return "";
        string s = Lang.F($"Rival: {RivalName} – {Lang.T(RepNames[RepLevel(_office.Value.RivalRep)])} ({_office.Value.RivalRep}/100), {_office.Value.RivalSolved} cases won");
        string w = RivalOfficeWhere();
        return w.Length > 0 ? s + " – " + w : s;
    }

    // Once a day: the further the rival is ahead of you, the more of the day's requests
    // they take, and every open case of yours without an assistant may be solved by them
    // first.
    void RivalDay()
    {
        if (!RivalOn) return;
        string rv = RivalName;
        int gap = _office.Value.RivalRep - Rep;
        // A rival ahead gains a quarter point of take chance per 100 rep. A gap of 40 gives 0.25,
        // the 0.5 cap comes at a gap of 140, and being 40 or more behind stays at the 0.05 floor.
        double takeChance = Clamp(0.15 + gap / 400.0, 0.05, 0.5);
        // Beating you to a case grows more slowly. A gap of 60 gives 0.15, the 0.25 cap comes at
        // 120, and from 18 behind it stays at 0.02.
        double beatChance = Clamp(0.05 + gap / 600.0, 0.02, 0.25);
        // Each offer rolls on its own. Murder, kidnap and regular clients' requests are never
        // taken.
        var taken = _office.Value.Offers.Where((c) => c.Status == "offer" && c.Kind != "murder" && c.Kind != "kidnap" && !c.Regular && _rng.NextDouble() < takeChance).ToList();
        if (taken.Count > 0)
        {
            // The rival gains one point a day however many requests were taken, capped at 100.
            _office.Update((o) => { foreach (var c in taken) c.Status = "taken"; o.RivalRep = Math.Min(100, o.RivalRep + 1); return o; });
            AgencyNotify(Lang.F($"{rv} took {taken.Count} of today's requests ({string.Join(", ", taken.Select(CaseShort))})."), NotifyStyle.Toast);
        }
        // The cases are listed up front so FailCase runs against a fixed list, not the live query.
        // Cases with an assistant are never beaten, and murders only at half the chance.
        foreach (var c in OpenCases().Where((c) => c.AssistantId < 0 && _rng.NextDouble() < (c.Kind == "murder" ? beatChance / 2 : beatChance)).ToList())
        {
            _office.Update((o) => { o.RivalSolved++; o.RivalRep = Math.Min(100, o.RivalRep + 2); return o; });
            FailCase(c, -2, Lang.F($"{rv} solved {CaseShort(c)} first – {c.ClientName} paid them."), "rival");
        }
        // Only on a day with nothing taken does the rival's rep drift by -1, 0 or +1, and never
        // below 5.
        if (taken.Count == 0) _office.Update((o) => { o.RivalRep = Math.Max(5, o.RivalRep + _rng.Next(-1, 2)); return o; });
    }

    // You closed a case before them – a bit of the shine rubs off.
    void RivalLoses()
    {
        if (!RivalOn || !HasOffice) return;
        // This floor of 5 matches the one in RivalDay.
        _office.Update((o) => { o.RivalRep = Math.Max(5, o.RivalRep - 1); return o; });
    }

    static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;
}
