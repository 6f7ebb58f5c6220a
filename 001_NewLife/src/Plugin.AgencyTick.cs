/*
 * Drives the player's detective office from a repeating tick. It updates the office computers,
 * checks client cases, and puts open cases and their objectives on the game's case board. At most
 * once per ScanMinutes of game time it also runs the assistant watches and tails and the night
 * guard. Watching takes a snapshot of which living citizens are at an address, stores it per
 * assistant in _watchSeen, and compares it with the next snapshot. Arrivals and departures go into
 * the staff logs through _office.Update. The rest builds staff popups and the short and long texts
 * for cases.
 */
using SodApi;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using UnityEngine.UI;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
    {
        /// <summary>
        /// Returns early without an office or before the player is ready. Office computers update
        /// even when AgencyRunsHere is false, but case handling and scans only run when it is true.
        /// </summary>
        void AgencyTick()
        {
            if (!HasOffice || !Sod.Player.IsReady) return;
            OfficeComputersTick();
            if (!AgencyRunsHere) return;
            var now = Sod.Time.Now.AbsoluteMinute;
            CheckCases(now);
            // HashSet.Add returns false for an id that is already in _boardTried, so
            // PutOnCaseBoard is tried once per case while the set lives, even if that attempt did
            // not place the case.
            foreach (var c in OpenCases().Where(c => !c.OnBoard && _boardTried.Add(c.Id)).ToList())
                PutOnCaseBoard(c);
            // Murder cases placed before GameMurderCase could find the game's own case have no
            // BoardName. Once a game case exists, OnBoard is cleared and the case is placed again.
            foreach (var c in OpenCases().Where(c => c.Kind == "murder" && c.OnBoard
                                                     && string.IsNullOrEmpty(c.BoardName)).ToList())
            {
                if (GameMurderCase(c) != null)
                { _office.Update(o => { c.OnBoard = false; return o; }); PutOnCaseBoard(c); }
            }

            // _objTried works like _boardTried: each case gets its objectives added once, looked
            // up by its board name.
            foreach (var c in OpenCases().Where(c => c.OnBoard && _objTried.Add(c.Id)).ToList())
            {
                var note = Sod.Cases.Find(CaseBoardName(c));
                AddCaseObjectives(note, c);
            }
            // Thanks to short-circuiting, _noteTick only counts ticks where the player stands in
            // the office unit, so notes sync on the 5th, 10th and 15th such tick.
            if (SpawnsHere && Sod.Player.Address == _office.Value.Unit && ++_noteTick % 5 == 0)
                SyncNotes();
            // Greeting failures are ignored so they cannot stop the scans below.
            try { Greetings(); } catch { }
            // A negative _lastScanMinute forces a scan. For example, with the last scan at minute
            // 600 and now 610, the scans are skipped unless ScanMinutes is 10 or less.
            if (_lastScanMinute >= 0 && now - _lastScanMinute < ScanMinutes) return;
            _lastScanMinute = now;
            try { CheckMurderClients(); }
            catch (Exception e) { Mod.Log.Warning("Clients: murder check: " + e.Message); }

            // These four scans share one try, so an exception in WatchScan also skips TailScan,
            // TailOrders and GuardScan until the next scan window.
            try { WatchScan(); TailScan(); TailOrders(); GuardScan(); }
            catch (Exception e) { Mod.Log.Warning("Agency: " + e.Message); }
        }

        /// <summary>
        /// Builds the humanIDs of living citizens whose current location is the given address. A
        /// citizen whose data throws is skipped, so the result may be partial.
        /// </summary>
        static HashSet<int> PeopleAt(int addressId)
        {
            var ids = new HashSet<int>();
            foreach (var c in Sod.World.Citizens)
            {
                try
                {
                    if (c == null || !c.IsAlive()) continue;
                    var addr = c.currentGameLocation?.thisAsAddress;
                    if (addr != null && addr.id == addressId) ids.Add(c.humanID);
                }
                catch { }
            }
            return ids;
        }

        /// <summary>
        /// Falls back to "someone" when the citizen cannot be resolved or throws.
        /// </summary>
        static string NameOf(int citizenId)
        {
            try
            {
                var h = ((CitizenRef)citizenId).Native;
                return h != null ? h.DisplayName() : "someone";
            }
            catch { return "someone"; }
        }

        /// <summary>
        /// Reads the door's wall and its otherWall, then takes the address on each side. It prefers
        /// a side that is not the player's current address. For example, a player in hallway 12 at
        /// a door to flat 40 gets 40. If only side a exists, a is returned even when it is the
        /// player's. It returns null for the office unit itself or on any error.
        /// </summary>
        NewAddress OtherSide(DoorRef door)
        {
            try
            {
                if (!door.IsValid) return null;
                var wall = Native.Get(door.Native, "wall");
                var a = (Native.Get(Native.Get(wall, "node"), "gameLocation") as NewGameLocation)?.thisAsAddress;
                var b = (Native.Get(Native.Get(Native.Get(wall, "otherWall"), "node"), "gameLocation") as NewGameLocation)?.thisAsAddress;
                var mine = Sod.Player.Address.IsValid ? Sod.Player.Address.Id : -1;
                var addr = a != null && a.id != mine ? a : b != null && b.id != mine ? b : null;
                if (addr == null && a != null && b == null) addr = a;
                if (addr != null && addr.id == _office.Value.Unit.Id) return null;
                return addr;
            }
            catch { return null; }
        }

        // ---------------- people watching ----------------

        void AssignWatch(NewAddress address)
        {
            if (address == null) return;
            var asst = Assistants().ToList();
            if (asst.Count == 0) return;
            // Prefers an assistant with no watch. If there is none, the first assistant is moved
            // off its current address.
            var free = asst.FirstOrDefault(x => x.WatchAddressId < 0) ?? asst.First();
            var who = address.name;
            _office.Update(o => { free.WatchAddressId = address.id; free.WatchName = who;
                AddLog(free, Lang.F($"{Clock()} – started watching {who}")); return o; });
            // Dropping the old snapshot makes the next WatchScan log a fresh headcount instead of
            // comparing against the previous address.
            _watchSeen.Remove(free.CitizenId);
            var (f, t) = ShiftOf(free);
            Sod.Hud.Notify(Lang.F($"{FirstName(free)} will watch {who} ({f:00}:00–{t:00}:00) and note who comes and goes."), NotifyStyle.Info);
            Mod.Log.Info($"Assistant: {free.Name} watches {who} (#{address.id})");
            // Forces the scans to run on the very next tick.
            _lastScanMinute = -1;
        }

        static string FirstName(StaffMember s)
            => (s.Name.Split(' ').FirstOrDefault() ?? s.Name);

        /// <summary>
        /// Each on-duty assistant with a watch address that is not slacking gains 1 XP per scan,
        /// then compares the current people at the address with the stored snapshot.
        /// </summary>
        void WatchScan()
        {
            var hour = Sod.Time.Now.Hour;
            var me = Player.Instance != null ? Player.Instance.humanID : -1;
            foreach (var s in Assistants().Where(x => x.WatchAddressId >= 0).ToList())
            {
                // Off duty clears the snapshot, so the next shift opens with a full headcount
                // instead of listing everyone who moved in between.
                if (!OnDuty(s, hour)) { _watchSeen.Remove(s.CitizenId); continue; }
                // A slacking round keeps the old snapshot, so the next comparison covers the
                // missed round as well.
                if (Slacking(s)) { Mod.Log.Info($"Assistant: {s.Name} slacked off (mood {s.Mood})"); continue; }
                GainXp(s, 1, Lang.T("time on watch"));
                // The player is removed so their own visits never show up in the log.
                var now = PeopleAt(s.WatchAddressId); now.Remove(me);
                if (!_watchSeen.TryGetValue(s.CitizenId, out var seen))
                {
                    _watchSeen[s.CitizenId] = now;
                    // Names at most four people. With six inside, four names are followed by "and
                    // 2 more".
                    var who = now.Count == 0 ? Lang.T("nobody inside")
                        : string.Join(", ", now.Take(4).Select(NameOf)) + (now.Count > 4 ? Lang.F($" and {now.Count - 4} more") : "");
                    _office.Update(o => { AddLog(s, Lang.F($"{Clock()} – on watch at {s.WatchName}: {who}")); return o; });
                    continue;
                }
                // With seen {1,2} and now {2,3}, came is [3] and left is [1]. With no change,
                // nothing is logged and the snapshot stays.
                var came = now.Except(seen).ToList();
                var left = seen.Except(now).ToList();
                if (came.Count + left.Count == 0) continue;
                _office.Update(o =>
                {
                    foreach (var c in came) AddLog(s, Lang.F($"{Clock()} – {NameOf(c)} went in"));
                    foreach (var c in left) AddLog(s, Lang.F($"{Clock()} – {NameOf(c)} left"));
                    return o;
                });
                _watchSeen[s.CitizenId] = now;
                Mod.Log.Info($"Assistant: {s.Name} at {s.WatchName}: {came.Count} in, {left.Count} out");
            }
        }

        // ---------------- guard ----------------

        void GuardScan()
        {
            var hour = Sod.Time.Now.Hour;
            // The guard works from 22:00 until 05:59 and is idle from 06:00 up to
            // 22:00.
            if (hour < 22 && hour >= 6) return;
            // Only the first guard works. Staff members and the player are never treated as
            // intruders.
            var guard = Guards().FirstOrDefault();
            if (guard == null) return;
            if (Slacking(guard)) { Mod.Log.Info($"Guard: {guard.Name} dozed off (mood {guard.Mood})"); return; }
            GainXp(guard, 1, Lang.T("nights on guard"));
            var staff = new HashSet<int>(_office.Value.Staff.Select(x => x.CitizenId));
            var me = Player.Instance != null ? Player.Instance.humanID : -1;
            foreach (var id in PeopleAt(_office.Value.Unit.Id))
            {
                if (id == me || staff.Contains(id)) continue;
                var who = NameOf(id);
                _office.Update(o => { AddLog(guard, Lang.F($"{Clock()} – caught {who} in the office, sent them out")); return o; });
                Sod.Hud.Notify(Lang.F($"{FirstName(guard)} (guard): caught {who} in the office and sent them out."), NotifyStyle.Warn);
                Mod.Log.Info($"Guard: {guard.Name} caught {who} (#{id})");
                try
                {
                    var c = (CitizenRef)id; var h = c.Native;
                    // If the intruder has no valid home, no move order is given, but the catch is
                    // still logged and notified. If GoTo throws, the guard's line is skipped.
                    var home = h?.Home().IsValid == true ? h.Home() : AddressRef.None;
                    if (home.IsValid) c.GoTo(home, new CitizenOrderOptions { Run = true });
                    ((CitizenRef)guard.CitizenId).Say((SodApi.LocalizedText)Lang.T("Out! The office is closed."), true);
                } catch { }
            }
        }

        /// <summary>
        /// Counts "caught" entries written after the last "end of the night" marker, then appends a
        /// new marker. With no marker, FindLastIndex gives -1, so the whole log is counted.
        /// </summary>
        void GuardMorningReport()
        {
            if (!HasOffice) return;
            var guard = Guards().FirstOrDefault();
            if (guard == null) return;
            guard.Log ??= new List<string>();
            var mark = Lang.F($"{Clock()} – end of the night");
            int startLast = guard.Log.FindLastIndex(l => l.Contains("end of the night"));
            var caught = guard.Log.Skip(startLast + 1).Count(l => l.Contains("caught"));
            _office.Update(o => { AddLog(guard, mark); return o; });
            Sod.Hud.Notify(caught == 0
                ? Lang.F($"{FirstName(guard)} (guard): a quiet night at the office.")
                : Lang.F($"{FirstName(guard)} (guard): {caught} intruder{(caught == 1 ? "" : "s")} sent out last night."), NotifyStyle.Normal);
        }

        // ---------------- staff file ----------------

        void ShowStaffMore(StaffMember s, int fromPage)
        {
            // The button order is Back, Job title, then Report, then Stop, then Course. Since busy
            // implies the assistant role, which implies report, Stop is always at index 3 when it
            // is shown. Without it, Course takes index 3.
            if (PopupBusy) return;
            var buttons = new List<string> { "Back", Lang.T("Job title") };
            bool report = s.Role == "assistant" || s.Role == "guard";
            if (report) buttons.Add(Lang.T("Report"));
            bool busy = s.Role == "assistant" && (s.WatchAddressId >= 0 || s.TailId >= 0);
            if (busy) buttons.Add(s.TailId >= 0 ? Lang.T("Stop tailing") : Lang.T("Stop watching"));
            if (report) buttons.Add(Lang.F($"Course ({CoursePrice})"));
            var job = OpenCases().FirstOrDefault(c => c.AssistantId == s.CitizenId);
            // Assistants show tail, watch or free text, and a linked client case is mentioned only
            // while tailing. Guards show their shift, and every other role shows its title.
            var what = s.Role == "assistant"
                ? s.TailId >= 0 ? Lang.F($"Tailing {s.TailName} during {s.Hours}{(s.TailWhere.Length > 0 ? Lang.F($" – last seen at {s.TailWhere}") : "")}.")
                    + (job != null ? Lang.F($"\nWorking the client case \"{CaseShort(job)}\" ({CutPercent(s)} % cut).") : "")
                : s.WatchAddressId >= 0 ? Lang.F($"Watching {s.WatchName} during {s.Hours}.")
                : Lang.T("Free. At any door: \"Have your assistant watch this address\"; on anyone: \"Have your assistant tail this person\".")
                : s.Role == "guard" ? Lang.T("Guards the office at night (22:00–6:00).")
                : Lang.F($"Title: {(TitleOf(s).Length > 0 ? TitleOf(s) : Lang.T("their own"))}");
            if (MoodOn) what += Lang.F($"\nMood: {MoodName(s.Mood)} ({s.Mood}/100)");
            if (report) { what += "\n" + XpLine(s) + (s.Role == "assistant" ? Lang.F($" · takes {CutPercent(s)} % of a client fee") : ""); }
            _officePopup = Sod.Hud.Popup((SodApi.LocalizedText)Lang.F($"{s.Name} – more"), (SodApi.LocalizedText)what, buttons.ToArray(), i =>
            {
                // Choices set _reopen rather than opening the next popup directly.
                if (i == 0) { _reopen = () => ShowStaffMember(s.CitizenId, fromPage); return; }
                if (i == 1) { _reopen = () => AskTitle(s, fromPage); return; }
                if (i == 2 && report) { _reopen = () => ShowStaffReport(s, fromPage); return; }
                // This is checked before the i == 3 branch because, for a non-busy assistant or a
                // guard, index 3 is Course.
                if (report && i == buttons.Count - 1) { SendToCourse(s); _reopen = () => ShowStaffMore(s, fromPage); return; }
                if (i == 3 && busy)
                {
                    if (s.TailId >= 0)
                    {
                        var was = s.TailName; StopTail(s, "");
                        Sod.Hud.Notify(Lang.F($"{FirstName(s)} stopped tailing {was}."), NotifyStyle.Normal);
                    }
                    else
                    {
                        var was = s.WatchName;
                        // Clearing WatchAddressId to -1 is what removes the assistant from
                        // WatchScan.
                        _office.Update(o => { s.WatchAddressId = -1; s.WatchName = "";
                            AddLog(s, Lang.F($"{Clock()} – stopped watching {was}")); return o; });
                        _watchSeen.Remove(s.CitizenId);
                        Sod.Hud.Notify(Lang.F($"{FirstName(s)} stopped watching {was}."), NotifyStyle.Normal);
                    }
                    _reopen = () => ShowStaffMore(s, fromPage);
                }
            });
        }

        void ShowStaffReport(StaffMember s, int fromPage)
        {
            if (PopupBusy) return;
            // Takes the last seven log lines and keeps them oldest first.
            var lines = (s.Log ?? new List<string>()).AsEnumerable().Reverse().Take(7).Reverse().ToList();
            var text = lines.Count == 0 ? Lang.T("Nothing to report yet.") : string.Join("\n", lines);
            _officePopup = Sod.Hud.Popup((SodApi.LocalizedText)Lang.F($"{s.Name} – report"), (SodApi.LocalizedText)text, new[] { Lang.T("Back"), Lang.T("Clear") }, i =>
            {
                // Clear empties the log and then returns to the "more" popup, just as Back does.
                if (i == 1) _office.Update(o => { s.Log?.Clear(); return o; });
                if (i >= 0) _reopen = () => ShowStaffMore(s, fromPage);
            });
        }

        /// <summary>
        /// Lazily filters the office's case list by status "open". Callers call ToList before
        /// updating the office so the list is not changed while it is being enumerated.
        /// </summary>
        IEnumerable<ClientCase> OpenCases()
            => !HasOffice ? Enumerable.Empty<ClientCase>()
                : _office.Value.Cases.Where(c => c.Status == "open");

        /// <summary>
        /// Shows at most three open cases, each with the time left until its deadline.
        /// </summary>
        string ClientCaseLines()
        {
            if (!HasOffice) return "";
            var list = OpenCases().Take(3).ToList();
            if (list.Count == 0) return "";
            var now = Sod.Time.Now.AbsoluteMinute;
            return string.Join("\n", list.Select(c => CaseShort(c) + " · " + Left(c.Deadline - now)));
        }
        /// <summary>
        /// 135 minutes gives "2h 15m", and 3000 gives "2d 2h". Zero or less reads "late".
        /// </summary>
        static string Left(long minutes)
            => minutes > 0 ? minutes < 1440 ? Lang.F($"{minutes / 60}h {minutes % 60}m") : Lang.F($"{minutes / 1440}d {(minutes % 1440) / 60}h") : Lang.T("late");

        /// <summary>
        /// An unknown kind falls through to the "Ask about" wording, and CaseText does the same.
        /// </summary>
        static string CaseShort(ClientCase c)
            => c.Kind == "find" ? Lang.F($"Find {c.TargetName}")
             : c.Kind == "visit" ? Lang.F($"Check {c.AddressName}")
             : c.Kind == "item" ? Lang.F($"Lost {c.ItemName}")
             : c.Kind == "background" ? Lang.F($"Background: {c.TargetName}")
             : c.Kind == "affair" ? Lang.F($"Is {c.TargetName} cheating?")
             : c.Kind == "murder" ? Lang.F($"Murder of {c.TargetName}")
             : c.Kind == "kidnap" ? Lang.F($"Kidnapped: {c.TargetName}")
             : c.Kind == "burglary" ? Lang.F($"Break-in at {c.AddressName}")
             : c.Kind == "pet" ? Lang.F($"Lost {PetWord(c.PetKind)}: {c.PetName}")
             : Lang.F($"Ask about {c.TargetName}");

        /// <summary>
        /// Every kind ends with the reward and the number of days from DaysFor.
        /// </summary>
        static string CaseText(ClientCase c)
            => (c.Kind == "find" ? Lang.F($"{c.ClientName} wants to know where {c.TargetName} is these days. Find them and take a good look (walk up to them).")
              : c.Kind == "visit" ? Lang.F($"{c.ClientName} is worried about {c.AddressName}. Go there and look around inside.")
              : c.Kind == "item" ? Lang.F($"{c.ClientName} lost their {c.ItemName.ToLowerInvariant()} at {c.AddressName}. Go there, find it and point it out (\"This is the client's lost item\").")
              : c.Kind == "background" ? Lang.F($"{c.ClientName} wants a background check on {c.TargetName}: see where they live ({c.HomeName})") + (c.WorkId >= 0 ? Lang.F($" and where they work ({c.WorkName}).") : Lang.T(" – they have no job."))
              : c.Kind == "affair" ? Lang.F($"{c.ClientName} thinks their partner {c.TargetName} is seeing someone. Catch {c.TargetName} with someone they know, away from home and work – be there yourself, or have your assistant tail them.")
              : c.Kind == "murder" ? Lang.F($"{c.ClientName} wants {c.TargetName}'s killer found. When you know who did it, go up to them and \"Name them as the killer\". A wrong name costs you – two and the family goes elsewhere.")
              : c.Kind == "kidnap" ? Lang.F($"{c.TargetName} has been taken. {c.ClientName} wants them found – walk up to {c.TargetName} and confirm.")
              : c.Kind == "burglary" ? Lang.F($"Someone broke into {c.AddressName} at night and took {c.Stolen:N0} Crows. {c.ClientName} wants the thief found: look around the scene first – then find the thief and talk to them.")
              : c.Kind == "pet" ? Lang.F($"{c.ClientName}'s {PetWord(c.PetKind)} {c.PetName} ran away and was last seen around {c.AddressName}. Find it – it comes to you once you're close – and take it home to {c.HomeName}.")
              : Lang.F($"{c.ClientName} wants to know more about {c.TargetName}. Ask someone who knows them.")
                ) + Lang.F($"\nPays {c.Reward:N0} Crows · {DaysFor(c)} days");

        /// <summary>
        /// Puts a space between a lower-case letter and the capital after it and turns underscores
        /// into spaces. "WineBottle_Red" becomes "Wine Bottle Red", and null becomes "item".
        /// </summary>
        static string Pretty(string preset)
            => System.Text.RegularExpressions.Regex.Replace(preset ?? "item", "(?<=[a-z])(?=[A-Z])", " ")
                .Replace("_", " ").Trim();
    }
}
