/*
 * Manages a detective-office staff roster stored in the `_office` state: it gathers former staff
 * once, shows a paged board, and offers per-person screens for role, wage and dismissal, plus a
 * daily hiring list. Every popup callback only queues the next screen in `_reopen`.
 * `StaffBoardTick` opens that screen once no popup is busy, so screens chain one after another
 * without nesting. Staff records are changed only inside `_office.Update`. `CommuteHired`,
 * `SendHome` and `SendDismissedHome` order citizens between the office unit and their homes
 * according to those records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SodApi;
using TMPro;
using UnityEngine;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
    {
        /// <summary>Read who was on staff before the firm closed (company roster, or the photos on the board).</summary>
        void FindFormerStaff()
        {
            if (!HasOffice || _office.Value.StaffChecked) return;
            var found = new System.Collections.Generic.List<StaffMember>();
            try
            {
                if (_office.Value.Unit.Native?.company is { } company)
                    foreach (var occ in company.companyRoster)
                    {
                        var human = occ?.employee;
                        if (human == null || human.isDead || human.humanID == (L.IsActive ? L.Target.Id : -1)) continue;
                        // 30000 is the fallback when the occupation has no positive "salary"
                        // value, giving 120 a day after the division below.
                        float wage = 30000f;
                        if (Native.TryFloat(occ, "salary", out float monthly) && monthly > 0)
                            wage = Math.Min(250000, monthly < 1000 ? monthly * 1000 : monthly);
                        found.Add(new StaffMember
                        {
                            CitizenId = human.humanID,
                            Name = human.DisplayName(),
                            Job = Format.Job(occ.preset?.name ?? ""),
                            DailyWage = Math.Max(20, Math.Min(300, (int)Math.Round(wage / 250.0))),
                            Hours = Format.Hm(occ.startTimeDecimalHour) + "–" + Format.Hm(occ.endTimeDecialHour),
                        });
                    }
            }
            catch (Exception e) { Mod.Log.Warning("Staff: " + e.Message); }
            // The firm is gone; whoever was on its board and lives in town is still de facto staff —
            // find them by the photos left there (NewLife also keeps a list of its own).
            if (found.Count == 0)
                try
                {
                    var me = Player.Instance != null ? ((Human)Player.Instance).humanID : -1;
                    var people = RememberedStaff(_office.Value.Unit.Id).Select(id => ((CitizenRef)id).Native).ToList();
                    foreach (var photo in OfficePhotos()) people.Add(Native.Get(photo, "belongsTo") as Human);
                    foreach (var h in people)
                    {
                        // Skips null or dead people, the player, and anyone already added, so a
                        // photo of a remembered person adds nothing.
                        if (h == null || h.isDead || h.humanID == me
                            || found.Any(x => x.CitizenId == h.humanID)) continue;
                        // `Hired` is set for people with no job or no employer. That flag later
                        // decides who follows role hours, who commutes, and who is kept off the
                        // `Dismissed` list.
                        var homeless = h.job == null || h.job.employer == null;
                        found.Add(new StaffMember
                        {
                            CitizenId = h.humanID, Name = h.DisplayName(), Job = Lang.T("former employee"),
                            DailyWage = 50, Hours = $"{HireStart:00}:00–{HireEnd:00}:00", Hired = homeless,
                        });
                    }
                    if (found.Count > 0)
                        Mod.Log.Info($"Staff: the firm was closed – {found.Count} former staff found (written down by NewLife and from the photos on the board)");
                }
                catch (Exception e) { Mod.Log.Warning("Staff (photos): " + e.Message); }
            // Found members are appended to whatever `Staff` already holds. Both the append and
            // the flag are written in the same update.
            _office.Update(o => { o.Staff.AddRange(found); o.StaffChecked = true; return o; });
            Mod.Log.Info($"Staff: {found.Count} former staff found ({string.Join(", ", found.Select(s => s.Name))})");
        }
        /// <summary>What you pay every day (ongoing staff only).</summary>
        int WageBill => _office.Value.Staff.Where(s => s.Status == "staff").Sum(s => s.DailyWage);

        /// <summary>The citizen (id) whose photo this is — belongsTo wins; then the writer.</summary>
        int PhotoOf(InteractableRef item)
        {
            // Any failure in the lookup falls through to -1, the "no citizen" result.
            try
            {
                if (!item.IsValid) return -1;
                var photo = Native.Get(item, "Native");
                // When the ref exposes no native object, the office's interactables are searched
                // by id instead. That search is only possible with an office.
                if (photo == null && HasOffice) photo = FindPhoto(item.Id);
                if (photo == null) return -1;
                // Fields are tried in this order and the first one holding a Human wins. So
                // `belongsTo` beats `writer`, and the two receiver spellings come last.
                foreach (var field in new[] { "belongsTo", "writer", "reciever", "receiver" })
                {
                    if (Native.Get(photo, field) is Human h && h != null) return h.humanID;
                }
            }
            catch { }
            return -1;
        }
        /// <summary>The staff board: everyone the agency has worked with, staff marked as such;
        /// a long list is split into pages.</summary>
        void ShowStaffBoard(int page = 0)
        {
            if (!HasOffice || PopupBusy) return;
            // Ensures the roster scan has run before the list is read; after the first call it
            // returns immediately.
            FindFormerStaff();
            var staff = _office.Value.Staff;
            var office = _office.Value;
            if (staff.Count == 0)
            {
                _officePopup = Sod.Hud.Popup(Lang.F($"{office.Name} – staff"), Lang.T("Nobody works here yet."),
                    new[] { Lang.T("Close"), Lang.T("Hire new staff") }, i => { if (i == 1) _reopen = ShowApplicants; });
                return;
            }
            // On the page: two names when there are a lot of them — the popup only shows a few.
            var perPage = staff.Count <= 3 ? 3 : 2;
            // Ceiling division. For example, 5 staff at 2 per page gives (5+1)/2 = 3 pages.
            var pages = (staff.Count + perPage - 1) / perPage;
            // Clamps a stale or out-of-range page. With 3 pages, a request for page 7 shows page
            // index 2, which holds only the fifth name.
            page = Math.Max(0, Math.Min(page, pages - 1));
            var onPage = staff.Skip(page * perPage).Take(perPage).ToList();
            var onDuty = staff.Count(s => s.Status == "staff");
            var message = Lang.F($"{onDuty} on staff · {staff.Count - onDuty} undecided\nWages {WageBill}/day · you have {Sod.Player.Money}")
                + (pages > 1 ? Lang.F($"\nPage {page + 1}/{pages}") : "");
            // Button layout that the callback depends on: 0 Close, 1 Hire, then one button per
            // name on this page, then "Next page" only when there is more than one page.
            var actions = new System.Collections.Generic.List<string> { Lang.T("Close"), Lang.T("Hire new staff") };
            actions.AddRange(onPage.Select(s => s.Name + (s.Status == "staff" ? Lang.T(" (staff)") : " (?)")));
            if (pages > 1) actions.Add(Lang.T("Next page"));
            _officePopup = Sod.Hud.Popup(Lang.F($"{office.Name} – staff"), message, actions.ToArray(),
                i =>
                {
                    if (i == 1) { _reopen = ShowApplicants; return; }
                    // `i - 2` maps a name button back to `onPage`. The page is passed along so
                    // "Back" returns to the same page.
                    if (i >= 2 && i < 2 + onPage.Count) { var id = onPage[i - 2].CitizenId; _reopen = () => ShowStaffMember(id, page); return; }
                    if (pages > 1 && i == 2 + onPage.Count)
                    {
                        // Wraps to the first page after the last one.
                        var next = (page + 1) % pages;
                        _reopen = () => ShowStaffBoard(next);
                    }
                });
        }
        /// <summary>A staff member: wage, role, promotion, let go.</summary>
        void ShowStaffMember(int citizenId, int fromPage = -1)
        {
            if (PopupBusy) return;
            var s = _office.Value.Staff.FirstOrDefault(x => x.CitizenId == citizenId);
            if (s == null) return;
            // `IndexOf` gives -1 for a role not in `Roles`, so the cycle restarts at `Roles[0]`.
            // Otherwise it steps to the next entry and wraps at the end.
            var nextRole = Roles[(Array.IndexOf(Roles, s.Role) + 1) % Roles.Length];
            var onStaff = s.Status == "staff";
            var message = Lang.F($"{s.Job} · {s.Hours} · {s.DailyWage}/day\n")
                + Lang.F($"{(onStaff ? Lang.T("On your staff") : Lang.T("Former staff – not paid yet"))} · role: {(s.Role.Length > 0 ? RoleName(s.Role) : "none")}")
                + (TitleOf(s).Length > 0 ? Lang.F($" · title: {TitleOf(s)}") : "")
                + (onStaff && MoodOn ? Lang.F($"\nMood: {MoodName(s.Mood)} ({s.Mood}/100){(s.DailyWage < Fair(s) * 0.8 ? Lang.T(" – feels underpaid") : "")}") : "");
            // Button order matches the switch cases below. The first button reads "Back" only when
            // the screen was opened from the board.
            var actions = new[] { fromPage < 0 ? Lang.T("Close") : Lang.T("Back"),
                onStaff ? Lang.T("Let go") : Lang.T("Keep on"), Lang.F($"Role: {(nextRole.Length > 0 ? RoleName(nextRole) : "none")}"), Lang.T("Wage…"), Lang.T("More…") };
            _officePopup = Sod.Hud.Popup(s.Name, message, actions, i =>
            {
                switch (i)
                {
                    // Opened from outside the board (`fromPage` -1), this just closes without
                    // queuing anything.
                    case 0: if (fromPage >= 0) _reopen = () => ShowStaffBoard(fromPage); return;
                    // Letting go returns to the board rather than this screen, because the member
                    // no longer exists. Keeping on breaks out of the switch so the screen reopens
                    // with the updated status.
                    case 1:
                        if (onStaff)
                        {
                            LetGo(s);
                            if (fromPage >= 0) _reopen = () => ShowStaffBoard(fromPage);
                            return;
                        }
                        KeepOn(s);
                        break;
                    case 2:
                        // Computed before the update: giving an undecided person a non-empty role
                        // also puts them on staff with their unpaid days reset.
                        var wasUndecided = nextRole.Length > 0 && s.Status != "staff";   // promoting keeps
                        // The assistant's cases are released before the role is overwritten, while
                        // `s.Role` still reads "assistant".
                        if (s.Role == "assistant") ReleaseCasesOf(s);   // their list ends with the job
                        // Only hired staff follow the role's hours. Guards work 22:00–06:00 and
                        // everyone else works HireStart until HireEnd.
                        _office.Update(o => { s.Role = nextRole; if (wasUndecided) { s.Status = "staff"; s.UnpaidDays = 0; } if (s.Hired) s.Hours = nextRole == "guard" ? "22:00–06:00" : $"{HireStart:00}:00–{HireEnd:00}:00"; return o; });   // guards work at night
                        Mod.Log.Info($"Staff: {s.Name} is now {(nextRole.Length > 0 ? nextRole : Lang.T("without a role"))} ({s.Hours})");
                        if (wasUndecided) Sod.Hud.Notify(Lang.F($"{s.Name} is now on your staff ({s.DailyWage} Crows a day)."), NotifyStyle.Success);
                        // What the role does, every time it changes hands
                        if (nextRole.Length > 0) Sod.Hud.Notify(RoleHelp(nextRole));
                        break;
                    case 3: _reopen = () => ShowWage(s, fromPage); return;
                    case 4: _reopen = () => ShowStaffMore(s, fromPage); return;
                    default: return;
                }
                _reopen = () => ShowStaffMember(citizenId, fromPage);
            });
        }

        /// <summary>Set the daily wage (+10 / −10 / +50 / −50, within the law).</summary>
        void ShowWage(StaffMember s, int fromPage)
        {
            if (PopupBusy) return;
            // Indexed by button number. Entry 0 belongs to "Back" and is never applied, because
            // the wage branch needs `i` from 1 to 4.
            var steps = new[] { 0, 10, -10, 50, -50 };
            _officePopup = Sod.Hud.Popup(Lang.F($"{s.Name} – wage"), Lang.F($"{s.DailyWage} Crows a day (20–500)")
                + (MoodOn ? Lang.F($" – they think they're worth {Fair(s)}.\nPaid at midnight. Mood: {MoodName(s.Mood)} ({s.Mood}).")
                : Lang.T(".\nPaid at midnight.")),
                new[] { "Back", "+10", "−10", "+50", "−50" }, i =>
                {
                    // A refused `MaySpend` leaves the wage unchanged and queues nothing, so the
                    // popup simply closes.
                    if (i >= 1 && i <= 4 && MaySpend(Lang.T("change wages")))
                    {
                        // The new wage is clamped between 20 and 500.
                        var wage = Math.Max(20, Math.Min(500, s.DailyWage + steps[i]));
                        // `WageMood` receives the old and new wage before `DailyWage` is
                        // overwritten. Undecided people get no mood change.
                        if (s.Status == "staff") WageMood(s, s.DailyWage, wage);
                        _office.Update(o => { s.DailyWage = wage; return o; });
                        Mod.Log.Info($"Staff: {s.Name} now earns {wage}/day");
                        _reopen = () => ShowWage(s, fromPage);
                    }
                    else if (i == 0) _reopen = () => ShowStaffMember(s.CitizenId, fromPage);
                });
        }
        /// <summary>Refreshes titles every few ticks and opens the queued popup once the current one is closed.</summary>
        void StaffBoardTick()
        {
            // Titles refresh every fifth tick: ticks 5, 10, 15 and so on.
            if (++_titleTick % 5 == 0) RefreshTitles();
            if (_reopen == null || PopupBusy) return;
            // `_reopen` is cleared before the call so the opened screen can queue its own
            // successor without it being wiped afterwards.
            var next = _reopen; _reopen = null;
            next();
        }
        void KeepOn(StaffMember s)
        {
            // `FairWage` is seeded from the current wage only when unset (zero or less). A value
            // already set, for example by hiring, is kept.
            _office.Update(o => { s.Status = "staff"; s.UnpaidDays = 0; if (s.FairWage <= 0) s.FairWage = s.DailyWage; return o; });
            Sod.Hud.Notify(Lang.F($"{s.Name} stays on for {s.DailyWage} Crows a day."), NotifyStyle.Success);
            Mod.Log.Info($"Staff: kept {s.Name} ({s.DailyWage}/day)");
        }
        void LetGo(StaffMember s)
        {
            if (!MaySpend(Lang.T("let staff go"))) return;
            // Cases are released before the member leaves the roster.
            ReleaseCasesOf(s);
            _office.Update(o =>
            {
                // Removal works on the instance held by the caller, so `s` must be the object
                // stored in `Staff`.
                o.Staff.Remove(s);
                // Only named staff are remembered — a borrowed desk is anybody's
                if (!s.Hired && !o.Dismissed.Contains(s.CitizenId)) o.Dismissed.Add(s.CitizenId);
                return o;
            });
            Sod.Hud.Notify(Lang.F($"You let {s.Name} go."), NotifyStyle.Info);
            Mod.Log.Info($"Staff: let {s.Name} go");
            RestoreTitle(s);
            _photoSyncIn = 1;   // drop their photo from the board too
            SendHome(s.CitizenId);
        }
        /// <summary>Is this MY office's photo – the one at your desk?</summary>
        bool IsMyPhoto(InteractableRef item)
        {
            try
            {
                // A `MyPhotoId` below zero means no desk photo is recorded, so nothing matches it.
                return HasOffice && item.IsValid && _office.Value.MyPhotoId >= 0 && item.Id == _office.Value.MyPhotoId;
            }
            catch { return false; }
        }
        /// <summary>The live interactable record for a CityData id (null if not in this save).</summary>
        object FindPhoto(int id) => Sod.World.InteractablesIn(_office.Value.Unit).FirstOrDefault(
            x => { object v = Native.Get(x, "id"); return v is int ? (int)v == id : false; });

        /// <summary>Hand a board photo over to a citizen.</summary>
        void TiePhoto(object photo, Human to)
        {
            if (photo == null || to == null) return;
            // The previous owner is read first only for the log line. All three person fields are
            // then pointed at the new citizen.
            var was = Native.Get(photo, "belongsTo") as Human;
            Native.Set(photo, "belongsTo", to); Native.Set(photo, "writer", to); Native.Set(photo, "reciever", to);
            Mod.Log.Info($"Photos: photo {Native.Get(photo, "id")} given back {(was != null ? was.DisplayName() : "nobody")} → {to.DisplayName()}");
        }

        /// <summary>Put the original photo of whoever you control back (game start, office entry).</summary>
        void RestoreMyPhoto(OfficeState o)
        {
            try
            {
                // A `MyPhotoWas` of -1 means nothing was swapped, so there is nothing to restore.
                if (o.MyPhotoWas < 0) return;
                var photo = Sod.World.InteractablesIn(o.Unit).FirstOrDefault(x => { object v = Native.Get(x, "id"); return v is int && (int)v == o.MyPhotoId; });
                if (photo != null) TiePhoto(photo, ((CitizenRef)o.MyPhotoWas).Native);
                // Both ids are cleared only when `o` is the current office value, so the restore
                // is not repeated.
                if (o == _office.Value) _office.Update(x => { x.MyPhotoWas = -1; x.MyPhotoId = -1; return x; });
            }
            catch { }
        }
        /// <summary>Today's applicants: unemployed adults of the city, one consistent answer per day.</summary>
        List<int> Applicants()
        {
            var day = Sod.Time.Now.DayIndex;
            var excluded = new HashSet<int>(_office.Value.Staff.Select(s => s.CitizenId));
            // Repeat calls on the same day reuse the cached list. They only drop people who have
            // meanwhile joined the staff, so the list can shrink but never gains new names.
            if (_applicantsDay == day)
            {
                _applicants.RemoveAll(excluded.Contains);
                return _applicants;
            }
            var me = L.IsActive ? L.Target.Id : -1;
            var pool = new System.Collections.Generic.List<Human>();
            foreach (var c in Sod.World.Citizens)
                try
                {
                    if (c == null || ((Human)c).humanID == me || !((Human)c).IsAlive() || excluded.Contains(((Human)c).humanID)) continue;
                    var job = ((Human)c).job?.preset?.name;
                    // A person counts as free when they have no job, or their job has no employer
                    // and its preset name is missing or "Unemployed".
                    if (!(((Human)c).job == null || ((Human)c).job.employer == null && (job == null || job == "Unemployed"))) continue;
                    if (!((Human)c).Home().IsValid) continue;   // it is a life, not a chair
                    pool.Add((Human)c);
                }
                catch { }
            // Seed from the day index times 7919, wrapped below `int.MaxValue`. The shuffle
            // therefore depends only on the day and the order of the pool.
            var rnd = new System.Random((int)((day * 7919) % int.MaxValue));
            // Random sort keys shuffle the pool and the first three are kept; fewer when the pool
            // is smaller, none when it is empty.
            _applicants = pool.OrderBy(_ => rnd.Next()).Take(3).Select(h => h.humanID).ToList();
            _applicantsDay = day;
            Mod.Log.Info($"Hiring: {pool.Count} unemployed, applicants {string.Join(", ", _applicants)}");
            return _applicants;
        }
        /// <summary>
        /// Math.Abs keeps the remainder non-negative, so the asking wage is 40 plus 0 to 5 times
        /// 10. For example, id 14 gives remainder 2.
        /// </summary>
        static int AskingWage(int id) => 40 + Math.Abs(id % 6) * 10;
        /// <summary>
        /// Lists today's applicants with their asking wage. Button k+1 maps to `people[k]`, and
        /// "Close" is button 0.
        /// </summary>
        void ShowApplicants()
        {
            if (!HasOffice || PopupBusy) return;
            var people = Applicants();
            if (people.Count == 0)
            {
                _officePopup = Sod.Hud.Message(Lang.T("Hire new staff"), Lang.T("Nobody answered your ad today. Try again tomorrow."));
                return;
            }
            var names = people.Select(id =>
            {
                // A name that cannot be read shows as "?", so button positions still line up with
                // `people`.
                try { var h = ((CitizenRef)id).Native; return h != null ? h.DisplayName() : "?"; } catch { return "?"; }
            }).ToList();
            var actions = new System.Collections.Generic.List<string> { "Close" };
            actions.AddRange(names.Select((n, k) => $"{n} ({AskingWage(people[k])}/day)"));
            _officePopup = Sod.Hud.Popup(Lang.T("Hire new staff"),
                Lang.F($"{people.Count} people answered your ad today.\nThey work {HireStart}:00–{HireEnd}:00."),
                actions.ToArray(), i => { if (i >= 1 && i <= people.Count) { var id = people[i - 1]; _reopen = () => ShowApplicant(id); } });
        }
        /// <summary>
        /// Shows one applicant and hires them on confirmation at their asking wage, with the
        /// standard hire hours.
        /// </summary>
        void ShowApplicant(int id)
        {
            if (PopupBusy) return;
            var h = ((CitizenRef)id).Native; if (h == null) return;
            var name = h.DisplayName();
            var home = h.Home();
            var where = home.IsValid && home.Building.IsValid ? home.Building.Name : Lang.T("the city");
            var wage = AskingWage(id);
            _officePopup = Sod.Hud.Popup(name, Lang.F($"Out of work · lives in {where}\nAsks {wage} Crows a day · {HireStart}:00–{HireEnd}:00"),
                new[] { "Back", "Hire" }, i =>
                {
                    if (i == 0) { _reopen = ShowApplicants; return; }
                    if (i != 1 || !MaySpend(Lang.T("hire staff"))) return;
                    // A person already claimed elsewhere is refused after the spend check, and no
                    // record is made.
                    var othersJob = ClaimedByOther(id);
                    if (othersJob != null)
                    {
                        Sod.Hud.Notify(Lang.F($"{name} already works for {othersJob}."), NotifyStyle.Warning);
                        return;
                    }
                    var member = new StaffMember { CitizenId = id, Name = name, Job = Lang.T("Office worker"), Status = "staff", Hired = true,
                        DailyWage = wage, FairWage = wage, Hours = $"{HireStart:00}:00–{HireEnd:00}:00" };
                    // Removing the id from `Dismissed` lets a previously dismissed person be hired
                    // again without being sent home.
                    _office.Update(o => { o.Staff.Add(member); o.Dismissed.Remove(id); return o; });
                    // Removing the id from the cached list keeps the applicants screen from
                    // offering them again today.
                    _applicants.Remove(id); _photoSyncIn = 1;
                    Mod.Log.Info($"Hiring: hired {name} ({wage}/day)");
                    Sod.Hud.Notify(Lang.F($"{name} starts at {HireStart}:00 for {wage} Crows a day. Give them a role on the board."), NotifyStyle.Success);
                    // Runs the commute check for the current hour so a hire made during shift
                    // hours can set out at once.
                    CommuteHired(Sod.Time.Now.Hour);
                    _reopen = () => ShowStaffMember(id, -1);
                });
        }
        /// <summary>Hired staff go to the office during their shift and home when it ends.</summary>
        void CommuteHired(int hour)
        {
            // Does nothing without an office or when the agency does not run here.
            if (!HasOffice || !AgencyRunsHere) return;
            var me = L.IsActive ? L.Target.Id : -1;
            foreach (var s in _office.Value.Staff.Where(x => x.Hired && x.CitizenId != me))
                try
                {
                    var cref = (CitizenRef)s.CitizenId;
                    var npc = cref.Native;
                    if (npc == null || npc.isDead) continue;
                    // `SickDay` equal to today keeps them where they are for the whole day.
                    if (s.SickDay == Sod.Time.Now.DayIndex) continue;   // tucked up at home
                    var at = AddressRef.From(npc.currentGameLocation);
                    var (from, to) = ShiftOf(s);
                    // During the shift, anyone not already at the office is sent there, unless
                    // they are an assistant already on a route.
                    if (OnDuty(s, hour))
                    {
                        if (at == _office.Value.Unit) continue;
                        // An assistant on a route is taken along by the route — don't divert them
                        if (s.Role == "assistant" && s.TailId >= 0) continue;
                        // Only at the shift's first hour, with mood on and mood under 40, chance
                        // is 70 minus mood percent. For example, mood 20 gives `_rng.Next(100) <
                        // 50`, a 50% chance of being late that hour.
                        if (hour == from && MoodOn && s.Mood < 40 && _rng.Next(100) < 70 - s.Mood)
                        {
                            _office.Update(o => { s.TardyDay = Sod.Time.Now.DayIndex; return o; });   // a little later
                            Mod.Log.Info($"Staff: {s.Name} is late (mood {s.Mood})");
                            continue;
                        }
                        CitizenOrders.GoTo(cref, _office.Value.Unit);
                    }
                    else if (hour == to && at == _office.Value.Unit)
                    {
                        // Staff are sent home only at the exact end hour and only if they are at
                        // the office. Anyone elsewhere at that hour is left alone.
                        var home = npc.Home();
                        if (home.IsValid) CitizenOrders.GoTo(cref, home);
                    }
                }
                catch { }
        }
        /// <summary>
        /// Sends every id on the `Dismissed` list home, under the same office and agency conditions
        /// as `CommuteHired`.
        /// </summary>
        void SendDismissedHome()
        {
            if (!HasOffice || !AgencyRunsHere) return;
            foreach (var id in _office.Value.Dismissed) SendHome(id);
        }
        void SendHome(int citizenId)
        {
            try
            {
                var cref = (CitizenRef)citizenId;
                var npc = cref.Native; if (npc == null || npc.isDead) return;
                // Only people currently inside the office unit are moved; everyone else is left
                // where they are.
                if (AddressRef.From(npc.currentGameLocation) != _office.Value.Unit) return;
                var home = npc.Home();
                if (home.IsValid) CitizenOrders.GoTo(cref, home);
            }
            catch { }
        }
    }
}
