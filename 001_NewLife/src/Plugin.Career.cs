/*
 * Runs the career side of a lived life: worked hours, finished tasks and end-of-shift reviews add
 * career points, and enough points bring a promotion offer. It also offers job openings, handles
 * quitting and firing, builds the daily summary lines, pins client cases onto the game's case
 * boards, and can dump surveillance-related members by reflection. Promote, TakeJob and QuitJob
 * each change L, store it with _life.Update, then call SyncAccess, ApplyPerks, LogJobSupport and
 * _panel.Refresh in that order. They share _careerPopup, which PopupBusy checks so dialogs don't
 * stack. They also share L.CareerOfferDay, so turning down one offer blocks both kinds of offer
 * for the rest of that day.
 */
using BepInEx;
using HarmonyLib;
using SodApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Il2CppInterop.Runtime.Injection;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    /// <summary>
    /// Builds a text report by reflection, in sections: the SceneRecorder type's constructors and
    /// its declared public instance members (up to 60 distinct names), then the first security
    /// camera in the office, then camera or security properties on the office address and its
    /// building.
    /// </summary>
    string DumpHiddenCamera()
    {
        var sb = new System.Text.StringBuilder("== Surveillance wiring\n");
        try
        {
            var rt = GameType("SceneRecorder");
            if (rt != null)
            {
                // Each constructor is shown as its parameter type names, e.g. "(String, Int32) |
                // ()".
                sb.AppendLine("  SceneRecorder ctors: " + string.Join(" | ", rt.GetConstructors().Select(c =>
                    "(" + string.Join(", ", c.GetParameters().Select(p => p.ParameterType.Name)) + ")")));
                sb.AppendLine("  SceneRecorder members: " + string.Join(", ",
                    rt.GetMembers(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly).Select(m => m.Name).Distinct().Take(60)));
            }

            // Without an office, only the SceneRecorder section is returned.
            if (!HasOffice) return sb.ToString();
            // Only the first interactable whose preset name passes IsSecurityCamera is examined;
            // if none matches, the report goes straight to the address section.
            if (Sod.World.InteractablesIn(_office.Value.Unit).FirstOrDefault(x => IsSecurityCamera(GameExtensions.PresetName(x))) is { } cam)
            {
                sb.AppendLine($"  a real camera (id {Native.Get(cam, "id")}):");
                foreach (var p in cam.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                             .Where(p => new[] { "rec", "cam", "secur", "cctv", "sight", "capture" }.Any(w => p.Name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)))
                {
                    object? v = null;
                    // A getter that throws is skipped silently so one bad property doesn't end the
                    // dump; v stays null and prints as "null". Only the value's runtime type name
                    // is printed, not the value.
                    try { v = p.GetValue(cam); } catch { }
                    sb.AppendLine($"    {p.Name} : {p.PropertyType.Name} = {v?.GetType().Name ?? "null"}");
                }

                // Here the name match is case-sensitive ("Recorder" or "Camera"), unlike the
                // property filters, and it stops after 20 methods.
                foreach (var m in cam.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                             .Where(m => m.Name.IndexOf("Recorder", StringComparison.Ordinal) >= 0 || m.Name.IndexOf("Camera", StringComparison.Ordinal) >= 0).Take(20))
                    sb.AppendLine($"    method {m.Name}({string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name))})");
                if (Native.Get(cam, "preset") is { } pr)
                    foreach (var p in pr.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                                 .Where(p => new[] { "rec", "cam", "secur", "cctv", "special" }.Any(w => p.Name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)))
                    {
                        object? v = null;
                        try { v = p.GetValue(pr); } catch { }
                        // Preset properties print their actual value rather than only its type.
                        sb.AppendLine($"    preset.{p.Name} = {v}");
                    }
            }

            var addr = _office.Value.Unit.Native;
            foreach (var p in addr.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                         .Where(p => p.Name.IndexOf("camera", StringComparison.OrdinalIgnoreCase) >= 0 || p.Name.IndexOf("security", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                object? v = null;
                try { v = p.GetValue(addr); } catch { }
                sb.AppendLine($"  office address.{p.Name} : {p.PropertyType.Name} ({Native.Get(v, "Count")})");
            }

            if (Native.Get(addr, "building") is { } building)
                foreach (var p in building.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                             .Where(p => p.Name.IndexOf("camera", StringComparison.OrdinalIgnoreCase) >= 0 || p.Name.IndexOf("security", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    object? v = null;
                    try { v = p.GetValue(building); } catch { }
                    sb.AppendLine($"  building.{p.Name} : {p.PropertyType.Name} ({Native.Get(v, "Count")})");
                }
        }
        catch (Exception ex) { sb.AppendLine("  <" + ex.Message + ">"); }
        // A failure anywhere appends its message in angle brackets, and the text gathered so far
        // is still returned.
        return sb.ToString();
    }

    // The role-play part: you hold a job, and it shapes your days
    string? NextJob() => Ladder.TryGetValue(L.JobTitle ?? "", out var n) ? n : null;
    /// <summary>
    /// The threshold grows by 15 with each promotion: 30 points for the first, 45 for the second,
    /// 60 for the third.
    /// </summary>
    int PointsNeeded => 30 + 15 * L.Promotions;
    /// <summary>
    /// A 35% raise, rounded, but never less than +1: wage 10 gives 14, wage 20 gives 27, and wage 1
    /// gives 2 because 1.35 rounds down to 1.
    /// </summary>
    static int RaisedWage(int wage) => Math.Max(wage + 1, (int)Math.Round(wage * 1.35));
    /// <summary>
    /// True while this plugin's promotion or job popup, or the confirm dialog, is still open, or
    /// while the HUD reports any popup.
    /// </summary>
    bool PopupBusy => _careerPopup is { IsDone: false } || _confirm is { IsDone: false } || Sod.Hud.IsPopupOpen;

    void CareerHour(GameDate now, bool workedThisHour)
    {
        // Only hours actually worked earn a point; the promotion check then runs at most once per
        // worked hour.
        if (!workedThisHour) return;
        L.CareerPoints++;
        MaybeOfferPromotion(now);
    }

    void MaybeOfferPromotion(GameDate now)
    {
        // An offer needs a next rung on the ladder, no business of one's own, enough points, no
        // decline recorded today and a free screen. Otherwise the method returns and the points
        // stay for a later hour.
        if (NextJob() is not { } next || RunsOwnBusiness || L.CareerPoints < PointsNeeded
            || L.CareerOfferDay == now.DayIndex || PopupBusy) return;
        // The new wage is fixed when the offer is made and passed to Promote when the player
        // accepts.
        var wage = RaisedWage(L.HourlyWage);
        Mod.Log.Info($"Career: offering promotion {L.JobTitle} → {next} ({L.HourlyWage} → {wage}/h)");
        var perk = PerkText(next);
        _careerPopup = Sod.Hud.Confirm(Lang.T("A promotion"),
            Lang.F($"Your boss has noticed your work.\n\nBecome {Format.Job(next)} for {wage} Crows an hour (now {L.HourlyWage})?")
            + (perk.Length > 0 ? Lang.F($"\nPerk: {perk}") : "")
            + Lang.T("\n\nSame workplace, same hours."),
            yes => { if (yes) Promote(next, wage); else { L.CareerOfferDay = Sod.Time.Now.DayIndex; _life.Update(l => l); } },
            Lang.T("Accept"), Lang.T("Not now"));
    }

    // Every task closes with this, whatever its content: the pay and the
    // bookkeeping that earns the job a promotion.
    void AfterTask(WorkTask t)
    {
        // Only a paid job turns tasks into promotion points. L is stored again before credit is
        // given and before any task-specific follow-up runs.
        if (IsPaidJob(L.JobTitle)) L.CareerPoints++; // work quality counts towards a promotion
        _life.Update(l => l);
        CreditForTask();
        // Two task ids start follow-ups: "review-files" reveals staff and "job-hunt" opens a job
        // offer.
        if (t.Id == "review-files") RevealStaff();
        if (t.Id == "job-hunt") OfferJob();
    }

    void Promote(string next, int wage)
    {
        var from = L.JobTitle;
        L.JobTitle = next;
        L.HourlyWage = wage;
        L.Promotions++;
        // Points go back to zero while Promotions rises, so the next rung needs 15 more points
        // than this one did.
        L.CareerPoints = 0;
        _life.Update(l => l);
        SyncAccess();
        ApplyPerks(true);
        LogJobSupport();
        _panel.Refresh();
        Mod.Log.Info($"Career: promoted {from} → {next}, {wage}/h");
        // A promotion is worth 50 credit; quitting or being fired costs 10, and finding work earns
        // 20.
        GiveCredit(50, Lang.F($"promoted to {Format.Job(next)}"));
        Sod.Hud.Notify(Lang.F($"You are now {Format.Job(next)}. {wage} Crows an hour."), NotifyStyle.Positive);
    }

    void ShowCareer()
    {
        // With no active life there is nothing to show, so only a notice appears.
        if (!L.IsActive) { Sod.Hud.Notify(Lang.T("You are not living anyone's life."), NotifyStyle.Neutral); return; }
        if (PopupBusy) return;
        // The stored title "unemployed" is shown capitalised.
        var title = Format.Job(L.JobTitle == "unemployed" ? "Unemployed" : L.JobTitle);
        if (!IsPaidJob(L.JobTitle))
        {
            // "Close" sits first, so the dialog always has a way out.
            var retired = Norm(L.JobTitle) == "retired";
            var why = retired
                ? Lang.T("You are retired. No boss, no shifts – the neighbourhood tips you for a chat or tending plants.")
                : Lang.T("You have no job. Read the job ads (newspapers, notice boards) or look at today's openings now.");
            _careerPopup = Sod.Hud.Popup(title, why,
                retired ? new[] { Lang.T("Close"), Lang.T("Look for work anyway") } : new[] { "Close", Lang.T("Look at openings") },
                i => { if (i == 1) OfferJob(); });
            return;
        }
        var next = NextJob();
        var workName = L.Work.IsValid ? L.Work.Name : Lang.T("the street");
        // The points line shows raw CareerPoints, which can exceed PointsNeeded while no offer has
        // been possible yet.
        var s = Lang.F($"Job: {title} at {workName}\n")
              + Lang.F($"Wage: {L.HourlyWage} Crows an hour · promotions so far: {L.Promotions}\n")
              + (next != null ? Lang.F($"Next step: {Format.Job(next)} ({L.CareerPoints}/{PointsNeeded} points – shift hours at work and tasks)\n") : Lang.T("You are at the top of this ladder.\n"))
              + (PerkText(L.JobTitle).Length > 0 ? Lang.F($"Perk: {PerkText(L.JobTitle)}\n") : "");
        // Quitting takes two steps: this popup's second button opens a confirm dialog, which
        // replaces _careerPopup, and only "Quit" calls QuitJob.
        _careerPopup = Sod.Hud.Popup(Lang.T("Career"), s, new[] { Lang.T("Close"), Lang.T("Quit this job") }, i =>
        {
            if (i != 1) return;
            _careerPopup = Sod.Hud.Confirm(Lang.T("Quit?"),
                Lang.F($"Hand in your notice as {title}? You lose the wage, the work tasks and the keys' purpose."),
                yes => { if (yes) QuitJob(); }, Lang.T("Quit"), Lang.T("Stay"));
        });
    }

    /// <summary>
    /// Judges a finished shift from the given life. The share of shift hours spent at work decides
    /// the outcome, and the tasks done since the shift began can make it a good shift.
    /// </summary>
    void ShiftReview(Life life)
    {
        try
        {
            // Someone who runs their own business has no boss, so the counters are cleared and
            // nothing is judged.
            if (RunsOwnBusiness) { life.ShiftHoursAtWork = life.ShiftHours = 0; life.ShiftTasksStart = -1; return; }
            // Math.Max keeps the division safe when no shift hours were counted; a shift of 0
            // hours gives 0 and counts as a poor shift.
            var hoursOk = (double)life.ShiftHoursAtWork / Math.Max(1, life.ShiftHours);
            // A ShiftTasksStart of -1 means no start was recorded and counts as 0. For example, 7
            // tasks today with a start of 4 gives 3 shift tasks.
            var tasks = Math.Max(0, life.TasksToday - Math.Max(0, life.ShiftTasksStart));
            var boss = BossName(life);
            if (hoursOk < 0.5)
            {
                life.Warnings++;
                Mod.Log.Info($"Career: poor shift ({life.ShiftHoursAtWork}/{life.ShiftHours} h, {tasks} tasks) – warning {life.Warnings}");
                // On the third warning the counter resets and the life is stored before Fired,
                // which reads L. The counter reset below still runs afterwards.
                if (life.Warnings >= 3) { life.Warnings = 0; _life.Update(_ => life); Fired(boss); }
                else Sod.Hud.Notify(Lang.F($"{boss}: \"You were hardly here today. That's warning {life.Warnings} of 3.\""), NotifyStyle.Warning);
            }
            else if (hoursOk >= 0.9 && tasks >= 3)
            {
                life.GoodShifts++;
                life.CareerPoints += 5;
                // A good shift also cancels one earlier warning.
                if (life.Warnings > 0) life.Warnings--;
                // Every fifth good shift pays a bonus of four hours' wage; at 12 an hour that is
                // 48 Crows.
                if (life.GoodShifts % 5 == 0)
                {
                    var bonus = life.HourlyWage * 4;
                    OwnMoney(bonus, false);
                    Sod.Hud.Notify(Lang.F($"{boss}: \"Great work lately – here's a bonus.\" +{bonus} Crows"), NotifyStyle.Positive);
                }
                else Sod.Hud.Notify(Lang.F($"{boss}: \"Good shift today.\" ({tasks} tasks)"), NotifyStyle.Positive);
            }
            // The counters reset after every judged shift so the next shift starts from zero.
            life.ShiftHoursAtWork = life.ShiftHours = 0;
            life.ShiftTasksStart = -1;
        }
        catch (Exception ex) { Mod.Log.Info("Career: review: " + ex.Message); }
    }

    // The supervisor reacts: who oversees this workplace, if anyone
    string BossName(Life life)
    {
        try
        {
            // Returns the first person at the workplace whose job preset name contains Director,
            // Manager, Supervisor, Foreman or Owner, in the order PeopleAt gives them. It falls
            // back to "Your boss" when there is no workplace, no match or an error.
            if (!life.Work.IsValid) return Lang.T("Your boss");
            foreach (var id in PeopleAt(life.Work.Id))
            {
                var job = ((CitizenRef)id).Native?.job?.preset?.name ?? "";
                if (job.IndexOf("Director", StringComparison.OrdinalIgnoreCase) >= 0
                 || job.IndexOf("Manager", StringComparison.OrdinalIgnoreCase) >= 0
                 || job.IndexOf("Supervisor", StringComparison.OrdinalIgnoreCase) >= 0
                 || job.IndexOf("Foreman", StringComparison.OrdinalIgnoreCase) >= 0
                 || job.IndexOf("Owner", StringComparison.OrdinalIgnoreCase) >= 0)
                    return NameOf(id);
            }
        }
        catch { }
        return Lang.T("Your boss");
    }

    void Fired(string boss)
    {
        Mod.Log.Info("Career: fired from " + L.JobTitle);
        // The quiet quit skips the quit notice and its credit penalty, so being fired is charged
        // once, through the line below.
        QuitJob(quiet: true);
        GiveCredit(-10, "fired"); // work record
        Sod.Hud.Notify(Lang.F($"{boss}: \"Three warnings. Clear your desk – you're fired.\" Look for work at a job board."), NotifyStyle.Warning);
    }

    void QuitJob(bool quiet = false)
    {
        var was = L.JobTitle;
        L.JobTitle = "unemployed";
        L.Work = AddressRef.None;
        L.WorkCode = "";
        // The wage falls back to the configured fallback, but never below 1; unpaid wages and
        // career points are dropped.
        L.HourlyWage = Math.Max(1, _fallbackWage.Value);
        L.UnpaidWage = 0;
        L.CareerPoints = 0;
        _life.Update(l => l);
        SyncAccess();
        ApplyPerks(false);
        LogJobSupport();
        _panel.Refresh();
        Mod.Log.Info("Career: quit " + was);
        // Only a voluntary quit costs credit and shows a notice here.
        if (quiet) return;
        GiveCredit(-10, Lang.T("quit your job"));
        Sod.Hud.Notify(Lang.T("You quit. Look for work in the job ads – newspapers and notice boards."), NotifyStyle.Warning);
    }

    void OfferJob()
    {
        if (PopupBusy) return;
        var day = Sod.Time.Now.DayIndex;
        // One look at the ads per day. Declining an opening records the day, and so does declining
        // a promotion.
        if (L.CareerOfferDay == day) { Sod.Hud.Notify(Lang.T("Nothing new in the ads today. Try again tomorrow."), NotifyStyle.Neutral); return; }
        var pool = new List<Human>();
        foreach (var c in Sod.World.Citizens)
            try
            {
                // The pool holds living citizens other than the one whose life is lived, with an
                // entry-level job preset name (matched case-insensitively) and a valid workplace.
                // A citizen whose checks throw is simply left out.
                if (c == null || c.humanID == L.Target.Id || !c.IsAlive()) continue;
                var job = c.job?.preset?.name;
                if (job == null || !EntryJobs.Contains(job, StringComparer.OrdinalIgnoreCase)) continue;
                if (!c.Workplace().IsValid) continue;
                pool.Add(c);
            }
            catch { }
        if (pool.Count == 0) { Sod.Hud.Notify(Lang.T("No openings right now."), NotifyStyle.Neutral); return; }
        // One candidate is picked at random, and their job is the one offered.
        var pick = pool[new Random().Next(pool.Count)];
        // The offer starts at the fallback wage (at least 1) before ReadJobInto fills in the job
        // details.
        var offer = new Life { HourlyWage = Math.Max(1, _fallbackWage.Value) };
        ReadJobInto(pick, offer);
        var work = pick.Workplace();
        Mod.Log.Info($"Career: job offer {offer.JobTitle} at {work.Name} ({offer.HourlyWage}/h)");
        _careerPopup = Sod.Hud.Confirm(Lang.T("Job opening"),
            Lang.F($"{Format.Job(offer.JobTitle)} at {work.Name}\n")
            + Lang.F($"Hours: {Format.Hm(offer.ShiftStart)} – {Format.Hm(offer.ShiftEnd)}, {Format.Days(offer.WorkDays)}\n")
            + Lang.F($"Wage: {offer.HourlyWage} Crows an hour\n\nTake the job?"),
            yes => { if (yes) TakeJob(offer, work); else { L.CareerOfferDay = Sod.Time.Now.DayIndex; _life.Update(l => l); } },
            Lang.T("Take it"), Lang.T("Not for me"));
    }

    void TakeJob(Life offer, AddressRef work)
    {
        L.JobTitle = offer.JobTitle;
        L.ShiftStart = offer.ShiftStart;
        L.ShiftEnd = offer.ShiftEnd;
        // The work days go into a new list, so L doesn't share the offer's list.
        L.WorkDays = new List<string>(offer.WorkDays);
        L.HourlyWage = offer.HourlyWage;
        L.Work = work;
        // The workplace passcode is read from the building and kept in L, and the player is given
        // the key and the code.
        L.WorkCode = Codes.Read(work.Native, "passcode");
        L.CareerPoints = 0;
        L.UnpaidWage = 0; // fresh contract
        _life.Update(l => l);
        Sod.Player.AddKey(work, false);
        Sod.Player.AddPasscode(work, false); // the workplace code opens the building
        SyncAccess();
        ApplyPerks(true);
        LogJobSupport();
        _panel.Refresh();
        Mod.Log.Info("Career: new job " + L.JobTitle + " at " + work.Name);
        GiveCredit(20, Lang.T("found work")); // work history: you show up, the city notices
        Sod.Hud.Notify(Lang.F($"You start as {Format.Job(L.JobTitle)} at {work.Name}. Shift {Format.Hm(L.ShiftStart)} – {Format.Hm(L.ShiftEnd)}."), NotifyStyle.Positive);
    }

    /// <summary>
    /// Returns up to two lines, the work schedule and the things to care about, each joined with "
    /// · "; an empty line is dropped.
    /// </summary>
    string[] TodayLines()
    {
        if (!L.IsActive) return Array.Empty<string>();
        var now = Sod.Time.Now;
        var work = new List<string>();
        var care = new List<string>();
        if (IsPaidJob(L.JobTitle))
        {
            // The first matching case wins: on shift now, a workday outside shift hours, or a day
            // off.
            if (IsShiftHour(now)) work.Add(Lang.F($"On shift until {Format.Hm(L.ShiftEnd)}"));
            else if (IsWorkday(now)) work.Add(Lang.F($"Work {Format.Hm(L.ShiftStart)} – {Format.Hm(L.ShiftEnd)}"));
            else work.Add(Lang.T("Day off"));
        }
        if (L.Partner.IsValid)
        {
            // The reminder to be home shows only from 6:00 until EveningHour.
            if (now.Hour < EveningHour && now.Hour >= 6) work.Add(Lang.F($"Home by {EveningHour}:00"));
            var bd = BirthdayInDays();
            // Birthdays are announced on the day and up to seven days ahead, with "day" singular
            // for 1.
            if (bd == 0) care.Add(Lang.F($"{PartnerFirstName}'s birthday today!"));
            else if (bd is > 0 and <= 7) care.Add(Lang.F($"{PartnerFirstName}'s birthday in {bd} day{(bd == 1 ? "" : "s")}"));
        }
        var secrets = SecretsLine();
        if (secrets.Length > 0) care.Add(secrets);
        var next = NextJob();
        // Progress is capped at the threshold, so 40 of 30 points shows as 30/30 until an offer
        // can be made.
        if (IsPaidJob(L.JobTitle)) care.Add(next != null ? Lang.F($"Promotion {Math.Min(L.CareerPoints, PointsNeeded)}/{PointsNeeded}") : Lang.T("Top of the ladder"));
        return new[] { string.Join(" · ", work), string.Join(" · ", care) }.Where(s => s.Length > 0).ToArray();
    }

    // The case board on the detective desk: each client case becomes a board in the game's
    // own case UI – the client's file plus the places and people of the case, pinned as
    // things the investigator can look at.

    // One line on the board, however the case started: 'Client: ' plus the case in short.
    static string BoardTitle(ClientCase c) => Lang.T("Client: ") + CaseShort(c);
    /// <summary>
    /// A stored board name wins, such as the name of the game's murder case the client joined;
    /// otherwise the generated title is used.
    /// </summary>
    static string? CaseBoardName(ClientCase c) =>
        !string.IsNullOrEmpty(c.BoardName) ? c.BoardName : BoardTitle(c);

    // Murder clients get INTO the game's own murder case: the victim board, the game's
    // evidence, the game's suspect questions. A second case on the same body only split
    // the answers.
    static Case? GameMurderCase(ClientCase c)
    {
        try
        {
            // Collects the game's murder cases, leaving out boards whose name starts with "Client:
            // ".
            var murders = Sod.Cases.All.Where(k => k != null && (Native.Get(k, "caseType")?.ToString() ?? "").IndexOf("murder", StringComparison.OrdinalIgnoreCase) >= 0
                && !((Native.Get(k, "name") as string ?? "").StartsWith("Client: "))).ToList();
            // A case whose name contains the target's name wins. Otherwise a case is returned only
            // if exactly one murder case exists, and null if there are several or an error occurs.
            return murders.FirstOrDefault(k => (Native.Get(k, "name") as string ?? "").IndexOf(c.TargetName, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? (murders.Count == 1 ? murders[0] : null); // names rarely match a body's name
        }
        catch { return null; }
    }

    /// <summary>
    /// The note key comes from the case id alone, e.g. id 7 gives "client-7".
    /// </summary>
    static string NoteKey(ClientCase c) => "client-" + c.Id;

    void PutOnCaseBoard(ClientCase c)
    {
        // The case is recorded as tried before anything can fail.
        _boardTried.Add(c.Id);
        try
        {
            var title = BoardTitle(c);
            Case? board = null;
            // A murder client joins the game's own case, and its name is stored as BoardName so
            // later lookups find the same board.
            if (c.Kind == "murder" && GameMurderCase(c) is { } game)
            {
                board = game;
                title = Native.Get(game, "name") as string ?? title;
                _office.Update(o => { c.BoardName = title; return o; });
                Mod.Log.Info($"Case board: '{CaseShort(c)}' joins the game's murder case '{title}'");
            }

            // Otherwise an existing board with the stored or generated name is reused, or a new
            // one is created.
            board ??= Sod.Cases.Find(CaseBoardName(c)!) ?? Sod.Cases.Create(title, true);
            if (board == null) { Mod.Log.Info($"Case board: couldn't open '{title}' (board full or world not ready)"); return; }

            var pinned = 0;
            var note = Sod.Cases.Note(NoteKey(c), CaseShort(c), CaseText(c) + Lang.F($"\nClient: {c.ClientName}"));
            if (note is not null && Sod.Cases.Pin(board, note)) pinned++;
            if (c.TargetId >= 0 && Sod.Cases.Pin(board, (CitizenRef)c.TargetId)) pinned++;
            // Pins the case address, plus the home for background and pet cases and the workplace
            // for background cases. Negative ids are skipped and duplicates removed.
            foreach (var aid in new[] { c.AddressId, (c.Kind is "background" or "pet") ? c.HomeId : -1, c.Kind == "background" ? c.WorkId : -1 }.Where(x => x >= 0).Distinct())
            {
                var a = AddressById(aid);
                if (a.IsValid && Sod.Cases.Pin(board, a)) pinned++;
            }
            if (c.ClientId >= 0 && Sod.Cases.Pin(board, (CitizenRef)c.ClientId)) pinned++;
            // The client note is linked to the client's own evidence under "Client".
            if (note is not null && c.ClientId >= 0) Sod.Cases.Link(note, Sod.Cases.EvidenceOf((CitizenRef)c.ClientId), "Client");
            AddCaseObjectives(board, c);
            // The killer question goes only on a board of the plugin's own, one with no stored
            // board name. It pays the reward, with a tenth of it as the second amount, and the
            // hand-in form opens only if the question was added.
            if (c.Kind == "murder" && c.KillerId >= 0 && string.IsNullOrEmpty(c.BoardName))
            {
                var asked = Sod.Cases.AddQuestion(board, "killer", Lang.F($"Who killed {c.TargetName}?"),
                    (CitizenRef)c.KillerId, c.Reward, c.Reward / 10, false);
                var form = asked && Sod.Cases.OpenForHandIn(board);
                Mod.Log.Info($"Case board: resolve form for '{title}': question {asked}, open for hand-in {form}");
            }
            Mod.Log.Info($"Case board: '{title}' – {pinned} pinned");
            // The case counts as on the board only if at least one pin succeeded; otherwise
            // OnBoard stays as it was.
            if (pinned > 0)
            {
                _office.Update(o => { c.OnBoard = true; return o; });
                Sod.Hud.Notify(Lang.F($"On your case board: {title}"), NotifyStyle.Neutral);
            }
        }
        catch (Exception ex) { Mod.Log.Warning("Case board: " + ex.Message); }
    }
}
