/*
 * Declares the agency's custom conversation options, its office actions and an hourly
 * weekly-report hook, and holds the routines those call. The dialog options decide when they
 * appear by reading open client cases and office staff, and several of them store a follow-up
 * popup in _reopen instead of opening it. TailOrders keeps _tailOrders, one follow order per
 * assistant, in step with each assistant's TailId and duty hours. Greetings, upgrades, experience,
 * courses and the weekly report all read the shared office record and change it through
 * _office.Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SodApi;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    // ------------ Talks (custom conversation options) -------------------------------

    private void DeclareAgencyTalk()
    {
        // If registration throws, only a warning is logged and _requestNote is not assigned. Both
        // request notes get their readable text from RequestNoteText by item id.
        try { _requestNote = Sod.Content.Item("client-request", Lang.TL("Client request"), b =>
                b.Like("Note").Description(Lang.TL("A client's request for your agency.")).Readable(item => RequestNoteText(item.Id)));
        } catch (Exception e) { Mod.Log.Warning("Clients: request note item failed: " + e.Message);
        }
        // This is the variant based on the "JobNote" preset. Its own try block means a failure
        // here does not stop the dialogs below from being declared.
        try { _requestJobNote = Sod.Content.Item("client-request-ad", Lang.TL("Client request"), b =>
                b.Like("JobNote").Description(Lang.TL("A client's request for your agency.")).Readable(item => RequestNoteText(item.Id)));
        } catch (Exception e) { Mod.Log.Warning("Clients: job-board request note failed: " + e.Message);
        }
        // The option shows only while some open "ask" case targets someone other than the citizen
        // spoken to. Its label names the first such case, found by AskCaseFor.
        _dlgAsk = Sod.Content.Dialog("client-ask", Lang.TL("Do you know someone?"))
            .Text(t => AskCaseFor(t.Citizen) is { } c ? Lang.F($"Do you know {c.TargetName}?") : Lang.T("Do you know someone?"))
            .When(t => AskCaseFor(t.Citizen) != null)
            .Once(DialogOnce.PerConversation).Priority(40)
            .OnChosen(ctx =>
            {
                // Cases whose target is the speaker are left out, so nobody is asked about
                // themselves.
                var cs = OpenCases().Where(c => c.Kind == "ask" && c.TargetId != ctx.Citizen.Id).ToList();
                var known = KnownIds(ctx.Citizen.Native);
                // Only the first candidate whose target is in the citizen's known set is solved.
                // For example, with cases for A and B where the citizen knows only B, B's case is
                // solved and A's stays open.
                var hit = cs.FirstOrDefault(c => known.Contains(c.TargetId));
                if (hit != null)
                {
                    ctx.Say(Lang.F($"Do you know {hit.TargetName}?"), false).Reply(Lang.F($"{hit.TargetName}? Sure, I know them. What do you want to know?"), false)
                       .Then(() => SolveCase(hit, Lang.F($"{ctx.Citizen.Name} told you about {hit.TargetName}."), null, false))
                       .End();
                    return;
                }
                // With no match, every candidate name is joined with " or ", e.g. "Do you know Ann
                // or Bo?".
                ctx.Say(Lang.F($"Do you know {string.Join(" or ", cs.Select(c => c.TargetName))}?"), false)
                   .Reply(Lang.T("Never heard of them, sorry."), false)
                   .End();
            });

        // Offered whenever an open murder case has a victim other than this citizen. Priority 10
        // is the lowest among these dialogs.
        _dlgAccuse = Sod.Content.Dialog("client-accuse", Lang.TL("I know what you did."))
            .When(t => OpenCases().Any(c => c.Kind == "murder" && c.TargetId != t.Citizen.Id))
            .Priority(10)
            .OnChosen(ctx =>
            {
                // The case list is read again when the option is chosen, and the null check ends
                // the talk if no case is left.
                var c = OpenCases().FirstOrDefault(x => x.Kind == "murder" && x.TargetId != ctx.Citizen.Id);
                if (c == null) { ctx.End(); return; }
                // isKiller only changes the reply text and its flag. Accuse is called with the
                // captured id either way.
                int id = ctx.Citizen.Id; bool isKiller = id == c.KillerId;
                ctx.Say(Lang.F($"You killed {c.TargetName}. I know it was you."), false).Reply(isKiller ? Lang.T("...How did you... I want a lawyer.") : Lang.T("What? I didn't do anything!"), !isKiller)
                   .Then(() => Accuse(id, null))
                   .End();
            });

        // Shown only to the client of an open murder case. Choosing it does not accuse anyone: it
        // stores AskKillerName for that case in _reopen.
        Sod.Content.Dialog("client-report", Lang.TL("I know who killed them."))
            .Text(t => { var c = OpenCases().FirstOrDefault(x => x.Kind == "murder" && x.ClientId == t.Citizen.Id); return c != null ? Lang.F($"I know who killed {c.TargetName}.") : Lang.T("I know who killed them."); })
            .When(t => OpenCases().Any(c => c.Kind == "murder" && c.ClientId == t.Citizen.Id)).Priority(50)
            .OnChosen(ctx =>
            {
                var c = OpenCases().FirstOrDefault(x => x.Kind == "murder" && x.ClientId == ctx.Citizen.Id);
                if (c == null) { ctx.End(); return; }
                ctx.Say(Lang.F($"I know who killed {c.TargetName}."), false).Reply(Lang.T("Who? Tell me who did it!"), false)
                   .Then(() => { _reopen = () => AskKillerName(c); })
                   .End();
            });

        Sod.Content.Dialog("client-status", Lang.TL("About your case…"))
            .When(t => OpenCases().Any(c => c.ClientId == t.Citizen.Id)).Priority(30)
            .OnChosen(ctx =>
            {
                var c = OpenCases().FirstOrDefault(x => x.ClientId == ctx.Citizen.Id);
                if (c == null) { ctx.End(); return; }
                // Left is given the minutes remaining. For example, a deadline at minute 1500 with
                // the clock at 1380 passes 120.
                ctx.Say(Lang.F($"About your case – {CaseShort(c).ToLowerInvariant()}."), false)
                   .Reply(Lang.F($"Thank you for taking it. You have {Left(c.Deadline - Sod.Time.Now.AbsoluteMinute)} – please hurry."), false)
                   .End();
            });

        // Matches any staff entry for this citizen, whatever its Status.
        Sod.Content.Dialog("staff-talk", Lang.TL("Let's talk about your job."))
            .When(t => HasOffice && _office.Value.Staff.Any(s => s.CitizenId == t.Citizen.Id)).Priority(30)
            .OnChosen(ctx =>
            {
                int id = ctx.Citizen.Id;
                var s = _office.Value.Staff.FirstOrDefault(x => x.CitizenId == id);
                // With MoodOn, a mood of 75 or more gives the cheerful line, 40–74 the plain one
                // (e.g. 60 gives "Sure, boss.") and below 40 the complaint. Without MoodOn the
                // plain line is always used.
                string line = s == null ? Lang.T("Sure.")
                    : !MoodOn ? Lang.T("Sure, boss.")
                    : s.Mood >= 75 ? Lang.T("Sure, boss! I like it here.")
                    : s.Mood >= 40 ? Lang.T("Sure, boss.")
                    : Lang.T("About time we talked.");
                ctx.Reply(line, false)
                   .Then(() => { _reopen = () => ShowStaffMember(id, -1); })
                   .End();
            });

        // Offered only to citizens who are not on the staff list and pass IsJobless, at most once
        // per conversation.
        Sod.Content.Dialog("hire-talk", Lang.TL("I'm hiring – are you looking for work?"))
            .When(t => HasOffice && !_office.Value.Staff.Any(s => s.CitizenId == t.Citizen.Id) && IsJobless(t.Citizen.Native))
            .Once(DialogOnce.PerConversation).Priority(20)
            .OnChosen(ctx =>
            {
                int id = ctx.Citizen.Id;
                ctx.Reply(Lang.T("Really? I could use the work."), false)
                   .Then(() => { _reopen = () => ShowApplicant(id); })
                   .End();
            });

        // When dialogs are unavailable, the reason is logged. The hold-to-act client-accuse action
        // in DeclareAgencyUpgrades is offered only in that case.
        if (!DialogsOn)
            Mod.Log.Info("Talk: custom conversation options unavailable (" + _dlgAsk?.UnavailableReason + ") – the hold-to-act actions are used");
    }

    /// <summary>
    /// Uses the same filter the ask option applies when chosen, so the label and the option's
    /// condition agree with the cases it considers.
    /// </summary>
    private ClientCase? AskCaseFor(SodApi.CitizenRef who) =>
        OpenCases().FirstOrDefault(c => c.Kind == "ask" && c.TargetId != who.Id);

    /// <summary>Is this citizen jobless right now? (No job at all, or Unemployed.) The
    /// hiring dialogue reads this.</summary>
    private static bool IsJobless(Human h)
    {
        // Null or dead citizens, and any exception, count as not jobless. A citizen is jobless
        // with no job at all, or with no employer and a preset that is either missing or named
        // "Unemployed".
        try { if (h == null || ((Actor)h).isDead) return false; var p = h.job?.preset?.name; return h.job == null || (h.job.employer == null && (p == null || p == "Unemployed")); } catch { return false; }
    }

    /// <summary>The text of a client request note, looked up by the note's id among the offers.</summary>
    private string RequestNoteText(int noteId)
    {
        // Without an office a generic line is returned. A note id that no current offer carries
        // gets the "old request" text.
        if (!HasOffice) return Lang.T("A client's request.");
        var c = _office.Value.Offers.FirstOrDefault(x => x.NoteId == noteId);
        if (c == null) return Lang.T("An old request. Someone has already taken care of it.");
        // The layout is the upper-cased short title, a blank line, the case body, then a dash and
        // the client's name.
        return $"{CaseShort(c).ToUpperInvariant()}\n\n{CaseText(c)}\n\n– {c.ClientName}";
    }

    // ------------ Assistants tailing someone --------------------------------------------

    private void TailOrders()
    {
        // The hour is read once, so every assistant in this pass is judged against the same duty
        // hour.
        int hour = Sod.Time.Now.Hour;
        foreach (var s in Assistants().ToList())
        {
            _tailOrders.TryGetValue(s.CitizenId, out var order);
            // A negative TailId means no target. In that case, or when off duty, any active order
            // is cancelled and its entry is removed.
            if (s.TailId < 0 || !OnDuty(s, hour))
            {
                if (order != null && order.IsActive) order.Cancel();
                _tailOrders.Remove(s.CitizenId);
            }
            else if (order == null || !order.IsActive || order.Target.Id != s.TailId)
            {
                // A new follow order is issued only when there is none, the old one has finished,
                // or the target changed. Otherwise the running order is left alone. Each order
                // lasts one game hour, at distance 8, with urgent priority.
                try
                {
                    var follow = CitizenOrders.Follow((CitizenRef)s.CitizenId, (CitizenRef)s.TailId, GameSpan.FromHours(1),
                        new CitizenOrderOptions { Distance = 8f, Priority = CitizenOrderPriority.Urgent });
                    // A null result stores nothing, so the next pass tries again.
                    if (follow != null) _tailOrders[s.CitizenId] = follow;
                }
                catch (Exception e) { Mod.Log.Info("Assistant: follow order failed: " + e.Message); }
            }
        }
    }

    /// <summary>
    /// Performs the off-duty cleanup for a single member, and does nothing if no order is stored.
    /// </summary>
    private void CancelTailOrder(StaffMember s)
    {
        if (_tailOrders.TryGetValue(s.CitizenId, out var order))
        {
            if (order != null && order.IsActive) order.Cancel();
            _tailOrders.Remove(s.CitizenId);
        }
    }

    // ------------ Greetings when the player walks into the office -----------------------

    private void Greetings()
    {
        // Leaving the office clears the flag, so a greeting can happen at most once per visit.
        if (Sod.Player.Address != _office.Value.Unit) { _wasInOfficeTalk = false; return; }
        if (_wasInOfficeTalk) return;
        _wasInOfficeTalk = true;
        long now = Sod.Time.Now.AbsoluteMinute;
        int hour = Sod.Time.Now.Hour;
        var here = PeopleAt(_office.Value.Unit.Id);
        // Only the first member with Status "staff" who is present, on duty and not greeted in the
        // last 240 minutes is chosen. For example, someone greeted at minute 1000 is skipped at
        // 1200 and greeted again at 1241.
        var s = _office.Value.Staff.FirstOrDefault(x => x.Status == "staff" && here.Contains(x.CitizenId) && OnDuty(x, hour)
            && (!_greeted.TryGetValue(x.CitizenId, out var last) || now - last > 240L));
        if (s == null) return;
        _greeted[s.CitizenId] = now;
        // A mood below 30 overrides the time of day. Otherwise before 12 is morning, 12–17 is
        // afternoon and 18 or later is evening.
        string line = MoodOn && s.Mood < 30 ? Lang.T("Oh. It's you.")
            : hour < 12 ? Lang.T("Morning, boss.")
            : hour < 18 ? Lang.T("Afternoon, boss.")
            : Lang.T("Evening, boss.");
        int open = OpenCases().Count();
        // Only a secretary adds the count, e.g. " 1 case on the go." or " 3 cases on the go.".
        if (s.Role == "secretary" && open > 0) line += Lang.F($" {open} case{(open == 1 ? "" : "s")} on the go.");
        // A failed Say is ignored. _greeted has already been set, so that member waits another 240
        // minutes.
        try { CitizenOrders.Say((CitizenRef)s.CitizenId, line, false); } catch { }
    }

    /// <summary>
    /// Returns true only when Send gives back a thread. A negative sender id returns false without
    /// sending, and WeeklyReport falls back to other delivery on false.
    /// </summary>
    private bool MailPlayer(int fromCitizen, string subject, string body)
    {
        if (fromCitizen < 0) return false;
        try
        {
            var thread = Sod.VMail.Send((CitizenRef)fromCitizen, CitizenRef.LocalPlayer, subject, body);
            Mod.Log.Info($"Mail: '{subject}' from #{fromCitizen} – {(thread != null ? "sent" : Lang.T("not sent"))}");
            return thread != null;
        }
        catch (Exception e) { Mod.Log.Warning("Mail: " + e.Message); return false; }
    }

    private StaffMember Secretary()
    {
        if (!HasOffice) return null;
        return _office.Value.Staff.FirstOrDefault(s => s.Status == "staff" && s.Role == "secretary");
    }

    private bool Has(string upgrade) => HasOffice && _office.Value.Upgrades.Contains(upgrade);

    /// <summary>
    /// The "radio" upgrade fixes the scan interval at 8 minutes; without it ScanEveryMinutes is
    /// used.
    /// </summary>
    private int ScanMinutes => Has("radio") ? 8 : ScanEveryMinutes;

    // ------------ Office upgrades --------------------------------------------------------

    private void DeclareAgencyUpgrades() {
        // Offered on furniture inside the office unit whose preset matches the corkboard words or
        // the roster words.
        Sod.Content.Action("office-upgrades", Lang.TL("Office upgrades"))
            .Targets(ActionTargets.Furniture).Priority(5)
            .When(target => HasOffice && target.Address == _office.Value.Unit
                && (MatchesWords(target.PresetName, CorkboardWords) || MatchesWords(target.PresetName, new[] { "companyroster", "roster" })))
            .Long(1, Lang.TL("Looking around the office"))
            .OnCompleted(ctx => ShowUpgrades());
        Sod.Content.Action("client-accuse", Lang.TL("Name them as the killer (client case)"))
            .Targets(ActionTargets.Citizens).Priority(3)
            .When(target => !DialogsOn && target.Citizen.IsValid && OpenCases().Any(c => c.Kind == "murder" && c.TargetId != target.Citizen.Id))
            .Long(3, Lang.TL("Telling the family"))
            .OnCompleted(ctx => Accuse(ctx.Citizen.Id, null));
        // Fires at hour 8 every day while AgencyRunsHere holds. WeeklyReport itself decides
        // whether a full week has passed.
        Sod.Time.HourChanged += t => { if (t.Current.Hour == 8 && AgencyRunsHere) WeeklyReport(); };
    }

    private void ShowUpgrades() {
        if (!HasOffice || PopupBusy) return;
        // Only the first four unbought upgrades get buttons, in Upgrades order.
        var next = Upgrades.Where(u => !Has(u.Id)).Take(4).ToList();
        var options = new List<string> { "Close" };
        options.AddRange(next.Select(u => $"{u.Name} ({u.Price:N0})"));
        string text = string.Join("\n", Upgrades.Select(u => $"• {u.Name}: {u.Help}{(Has(u.Id) ? Lang.T(" – done") : "")}"))
                    + Lang.F($"\nYour money: {Sod.Player.Money:N0} Crows");
        if (next.Count == 0) text += Lang.T("\nEverything bought.");
        _officePopup = Sod.Hud.Popup(Lang.T("Office upgrades"), text, options.ToArray(), i =>
        {
            // Button 0 is "Close", so button i maps to next[i - 1]; for example, i = 2 buys the
            // second unbought upgrade.
            if (i < 1 || i > next.Count) return;
            var u = next[i - 1];
            BuyUpgrade(u, t => { Sod.Hud.Notify(t, Has(u.Id) ? NotifyStyle.Positive : NotifyStyle.NeedsAttention); });
            // ShowUpgrades is stored rather than called here. When it runs again, the list is
            // rebuilt without the upgrade just bought.
            _reopen = ShowUpgrades;
        });
    }

    /// <summary>Buying: host-only in shared agencies.</summary>
    private void BuyUpgrade(Upgrade u, Action<string> say) {
        // The checks run in order: already owned, permission to spend, then money. Any failure
        // reports through say and changes nothing. On success, WeekSpent records the price for the
        // weekly report.
        if (Has(u.Id)) { say(Lang.F($"{u.Name}: already done.")); return; }
        if (!MaySpend(Lang.T("buy upgrades"))) { say(Lang.T("Only the host can buy upgrades in this shared agency.")); return; }
        if (Sod.Player.Money < u.Price) { say(Lang.F($"{u.Name} costs {u.Price:N0} Crows – you don't have enough.")); return; }
        OwnMoney(-u.Price, false);
        _office.Update(o => { o.Upgrades.Add(u.Id); o.WeekSpent += u.Price; return o; });
        say(Lang.F($"{u.Name} done: {u.Help}."));
        Mod.Log.Info($"Upgrades: bought {u.Id} for {u.Price}");
        RefreshPanel();
    }

    // ----- assistants' experience and courses --------------------------------------------

    private static int XpLevel(StaffMember s) => s.Experience >= 400 ? 2 : s.Experience >= 150 ? 1 : 0;
    /// <summary>
    /// XpLevel maps 0–149 experience to level 0, 150–399 to 1 and 400 or more to 2, and that level
    /// indexes XpNames. CutPercent subtracts 5 per level, so level 2 gives AssistantCutPercent −
    /// 10; a null member gets the full cut.
    /// </summary>
    private static string XpLine(StaffMember s) => Lang.F($"Experience: {Lang.T(XpNames[XpLevel(s)])} ({s.Experience})");
    /// <summary>The agency's cut of fees: 25% for the apprentice, less as they grow.</summary>
    private static int CutPercent(StaffMember s) => AssistantCutPercent - 5 * (s == null ? 0 : XpLevel(s));

    private void GainXp(StaffMember s, int xp, string why) {
        // Null members and non-positive gains are ignored.
        if (s == null || xp <= 0) return;
        int before = XpLevel(s);
        _office.Update(o => { s.Experience += xp; return o; });
        // The level is compared before and after the gain, so the notice appears only when a
        // threshold is crossed. A jump from 140 to 450 gives one notice naming level 2.
        if (XpLevel(s) > before) {
            Sod.Hud.Notify(Lang.F($"{s.Name} is now {Lang.T(XpNames[XpLevel(s)])} ({why})."), NotifyStyle.Positive);
            Mod.Log.Info($"Staff: {s.Name} → {Lang.T(XpNames[XpLevel(s)])} ({s.Experience} xp)");
        }
    }

    private void SendToCourse(StaffMember s) {
        long today = Sod.Time.Now.DayIndex;
        // CourseDay limits each member to one course per day.
        if (s.CourseDay == today) { Sod.Hud.Notify(Lang.F($"{FirstName(s)} already had a course today.")); return; }
        if (!MaySpend(Lang.T("pay for courses"))) return;
        if (Sod.Player.Money < CoursePrice) { Sod.Hud.Notify(Lang.F($"A course costs {CoursePrice} Crows – you don't have enough."), NotifyStyle.NeedsAttention); return; }
        OwnMoney(-CoursePrice, false);
        // The money is taken first. Then CourseDay, WeekSpent and the log entry are saved in one
        // update, and the experience and +3 mood follow.
        _office.Update(o => { s.CourseDay = today; o.WeekSpent += CoursePrice; AddLog(s, Lang.F($"{Clock()} – went on a course")); return o; });
        GainXp(s, CourseXp, Lang.T("a course"));
        ChangeMood(s, 3, Lang.T("a course"));
        Sod.Hud.Notify(Lang.F($"{FirstName(s)} went on a course (+{CourseXp} experience)."), NotifyStyle.Positive);
    }

    // ----- the weekly report ---------------------------------------------------------------

    private void WeeklyReport() {
        if (!HasOffice) return;
        long today = Sod.Time.Now.DayIndex;
        var week = _office.Value;
        // A negative WeekStart means no week has been started. The first call only sets it to
        // today and reports nothing.
        if (week.WeekStart < 0L) { _office.Update(o => { o.WeekStart = today; return o; }); return; }
        // For example, with a week started on day 10 the report comes at 8:00 on day 17.
        if (today - week.WeekStart < 7L) return;
        // WeekCuts is left out of net because, as the report states, cuts are already taken from
        // the fees.
        int net = week.WeekIncome - week.WeekWages - week.WeekSpent;
        var secretary = week.Staff.FirstOrDefault(s => s.Status == "staff" && s.Role == "secretary");
        string text = Lang.F($"Client fees: +{week.WeekIncome:N0}\n")
                    + Lang.F($"Wages: −{week.WeekWages:N0}")
                    + (week.WeekCuts > 0 ? Lang.F($" · assistants' cuts: {week.WeekCuts:N0} (already taken from fees)") : "")
                    + "\n"
                    + Lang.F($"Upgrades and courses: −{week.WeekSpent:N0}\n")
                    + Lang.F($"Net: {(net >= 0 ? "+" : "−")}{Math.Abs(net):N0} Crows\n")
                    + Lang.F($"Cases: {week.WeekSolved} solved, {week.WeekFailed} failed · {RepLine()}")
                    + (RivalOn ? "\n" + RivalLine() : "");
        string title = secretary != null ? Lang.F($"Weekly report – {FirstName(secretary)}") : Lang.T("Weekly report");
        Mod.Log.Info("Weekly report: " + text.Replace("\n", " | "));
        // WeekStart moves to today and all totals are reset before delivery, so the report is not
        // repeated even when it falls back to a notice or popup.
        _office.Update(o =>
        {
            o.WeekStart = today;
            o.WeekIncome = o.WeekWages = o.WeekSpent = o.WeekCuts = o.WeekSolved = o.WeekFailed = 0;
            return o;
        });
        // Delivery tries a mail from the secretary first, with "−" replaced by "-". If that fails,
        // a short notice is shown while another popup is busy; otherwise a popup is shown.
        if (secretary != null && MailPlayer(secretary.CitizenId, Lang.T("Weekly report"), text.Replace("−", "-"))) {
            Sod.Hud.Notify(Lang.F($"{FirstName(secretary)} mailed you the weekly report: net {(net >= 0 ? "+" : "−")}{Math.Abs(net):N0} Crows."));
            return;
        }
        if (PopupBusy) {
            Sod.Hud.Notify(Lang.F($"{title}: net {(net >= 0 ? "+" : "−")}{Math.Abs(net):N0} Crows, {week.WeekSolved} cases solved."));
            return;
        }
        _officePopup = Sod.Hud.Popup(title, text, new[] { "OK" }, _ => { });
    }
}
