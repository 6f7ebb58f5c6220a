/*
 * Keeps the player's office staff job titles in step with the game's job objects, collects
 * diagnostics about how the game shows those titles, reruns setup steps when saved data arrives
 * late, recovers from a crashed computer login screen, and drives using gym machines, instruments,
 * prayer spots and the changing booth. Staff titles flow from the office save (_office) into each
 * citizen's native job through Native.Get/Set, and then on to ScreenTitles. Machine use is a
 * per-frame loop in which MachineLookFrame either tracks a running use (_usingPreset and its
 * timing fields) or raycasts for a usable object, while StartUse and EndUse move between the two
 * states. The HUD prompt is built lazily in one overlay and the game's interact actions are
 * suppressed while a machine is in view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using SodApi;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
    {
        /// <summary>
        /// Puts each staff member's chosen title on their game job (and, for the probe,
        /// the office as employer), and restores the original title when none is set.
        /// </summary>
        void RefreshTitles()
        {
            // Without an office there are no staff to sync, and in that case FeedScreenTitles is
            // not reached either.
            if (!HasOffice) return;
            foreach (var s in _office.Value.Staff)
            {
                var title = TitleOf(s);
                // Staff whose citizen is not the employee of their own job are skipped entirely,
                // so neither the employer nor the name is touched for them.
                var job = OwnJob(s.CitizenId);
                if (job == null) continue;
                // Sets the office's company as employer only when the job has none yet; an
                // employer that is already set, the office or any other, is left as it is.
                if (s.Hired && HireRealJob && Native.Get(job, "employer") == null)
                {
                    var company = _office.Value.Unit.Native?.company;
                    if (company != null && Native.Set(job, "employer", company))
                    {
                        Mod.Log.Info($"Titles: {s.Name} now works for {_office.Value.Name} (employer set)");
                        // The photo is refreshed only when the write succeeded, so a failed Set
                        // leaves no log line and no refresh.
                        RefreshPhotoOf(s.CitizenId);
                    }
                }
                else if (s.Hired && !HireRealJob)
                {
                    // With HireRealJob off, the employer is cleared only if it is this office's
                    // company, so a real employer from elsewhere survives.
                    var employer = Native.Get(job, "employer");
                    if (employer != null && SameNative(employer, _office.Value.Unit.Native?.company))
                        Native.Set(job, "employer", null);
                }

                // A missing or non-string job name is read as "", which then counts as different
                // from any non-empty title.
                var now = Native.Get(job, "name") as string ?? "";
                if (title.Length > 0)
                {
                    if (now != title)
                    {
                        // The game's name is saved only the first time a title is applied, so
                        // renaming again later still restores the first game name rather than the
                        // previous custom title.
                        if (string.IsNullOrEmpty(s.OriginalTitle))
                            _office.Update(o => { s.OriginalTitle = now; return o; });
                        // The log and photo refresh follow only a successful write of the new
                        // name.
                        if (Native.Set(job, "name", title))
                        {
                            Mod.Log.Info($"Titles: {s.Name}: \"{now}\" → \"{title}\"");
                            RefreshPhotoOf(s.CitizenId);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(s.OriginalTitle) && now != s.OriginalTitle)
                {
                    Native.Set(job, "name", s.OriginalTitle);
                    Mod.Log.Info($"Titles: {s.Name} is a \"{s.OriginalTitle}\" again");
                    RefreshPhotoOf(s.CitizenId);
                }
            }
            // Runs after the loop so the screen replacer sees the titles and originals just
            // written.
            FeedScreenTitles();
        }

        /// <summary>Hands the renamed titles (name, original, new) to the screen text replacer.</summary>
        void FeedScreenTitles()
        {
            // Each tuple is (staff name, original game title, chosen title), in that order.
            var titles = new List<(string, string, string)>();
            if (HasOffice)
            {
                foreach (var s in _office.Value.Staff)
                {
                    var title = TitleOf(s);
                    // Only staff who have a title, a remembered original and a real change are
                    // listed; for example Title "Chief" over original "Clerk" is added, while
                    // "Clerk" over "Clerk" is not.
                    if (title.Length != 0 && !string.IsNullOrEmpty(s.OriginalTitle) && s.OriginalTitle != title)
                        titles.Add((s.Name, s.OriginalTitle, title));
                }
            }
            // With no office the list stays empty and is still passed on.
            ScreenTitles.Set(titles);
        }

        /// <summary>The citizen's game job, but only when they are its employee.</summary>
        static object OwnJob(int citizenId)
        {
            // The int id converts to a CitizenRef to reach the native citizen; any link that is
            // null along the way ends in null.
            var job = Native.Get(((CitizenRef)citizenId).Native, "job");
            if (job == null) return null;
            var employee = Native.Get(job, "employee") as Human;
            // A job whose employee is absent, not a Human, or a different citizen is treated as
            // not theirs.
            if (employee == null || employee.humanID != citizenId) return null;
            return job;
        }

        /// <summary>
        /// Puts the game's name back and, for hired staff, clears the employer whatever it is; it
        /// does nothing when OwnJob finds no matching job.
        /// </summary>
        static void RestoreTitle(StaffMember s)
        {
            var job = OwnJob(s.CitizenId);
            if (job == null) return;
            // An empty OriginalTitle means no title was ever applied, so the name is left alone.
            if (!string.IsNullOrEmpty(s.OriginalTitle)) Native.Set(job, "name", s.OriginalTitle);
            if (s.Hired) Native.Set(job, "employer", null);
        }

        /// <summary>
        /// Opens a text prompt for a staff member's title and, once confirmed, saves it, resyncs
        /// the game jobs and arranges to reopen the staff page the prompt came from.
        /// </summary>
        void AskTitle(StaffMember s, int fromPage)
        {
            // The prompt is prefilled with the member's own Title or, when that is empty, with
            // TitleOf(s).
            _officePopup = Sod.Hud.Prompt(Lang.F($"{s.Name} – job title"), Lang.T("Their title on the board (empty = their role):"), text =>
            {
                text = (text ?? "").Trim();
                // Titles are capped at 30 characters; a 35-character entry keeps its first 30.
                if (text.Length > 30) text = text.Substring(0, 30);
                _office.Update(o => { s.Title = text; return o; });
                // When the effective title ends up empty, the job is restored first, and
                // RefreshTitles then finds nothing left to rename.
                if (TitleOf(s).Length == 0) RestoreTitle(s);
                RefreshTitles();
                Mod.Log.Info($"Staff: {s.Name}'s title is now '{TitleOf(s)}'");
                // _reopen is assigned here, inside the callback, so the staff page reopens only
                // after a confirmed entry.
                _reopen = () => ShowStaffMember(s.CitizenId, fromPage);
            }, s.Title.Length > 0 ? s.Title : TitleOf(s), null);
        }

        /// <summary>Diagnosis: what the game shows as job titles for the first staff members and on the office photos.</summary>
        string DumpTitles()
        {
            // Builds a plain-text report; every line after the header is indented, and any failure
            // ends up as a line in the report rather than as an exception.
            var sb = new StringBuilder("== Job titles\n");
            try
            {
                if (!HasOffice) return sb.ToString();
                // Only the first four staff are probed, which keeps the report short.
                foreach (var s in _office.Value.Staff.Take(4))
                {
                    Human human = ((CitizenRef)s.CitizenId).Native;
                    var job = Native.Get(human, "job");
                    sb.AppendLine($"  {s.Name}: wanted '{TitleOf(s)}' ({s.Status}), job {Native.Get(Native.Get(job, "preset"), "name")}");
                    // Only title methods whose parameters all have defaults can be called here;
                    // they are invoked with those default values.
                    foreach (var m in TitleMethods().Where(m => m.GetParameters().All(p => p.HasDefaultValue)))
                    {
                        // Methods declared on Human or a subtype run on the citizen, all others
                        // run on the job; a target that is null or of the wrong type is skipped.
                        object target = typeof(Human).IsAssignableFrom(m.DeclaringType) ? human : job;
                        if (target == null || !m.DeclaringType.IsInstanceOfType(target)) continue;
                        string value;
                        try { value = m.Invoke(target, m.GetParameters().Select(p => p.DefaultValue).ToArray()) as string; }
                        catch (Exception ex) { value = "<" + (ex.InnerException ?? ex).Message + ">"; }
                        sb.AppendLine($"    {m.DeclaringType.Name}.{m.Name}() = \"{value}\"");
                    }
                    if (job != null)
                    {
                        // Lists every non-indexed string property of the job, public or not,
                        // printing only those with a value.
                        foreach (var p in job.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                                     .Where(p => p.PropertyType == typeof(string) && p.GetIndexParameters().Length == 0))
                        {
                            string value;
                            try { value = p.GetValue(job) as string; } catch { value = "<err>"; }
                            if (!string.IsNullOrEmpty(value)) sb.AppendLine($"    job.{p.Name} = \"{value}\"");
                        }
                    }
                }

                // For each office photo it prints the owner, the owner's job name, whether an
                // employer is set, and the outputs of string methods on the photo and its
                // evidence.
                foreach (var photo in OfficePhotos())
                {
                    var owner = Native.Get(photo, "belongsTo") as Human;
                    sb.AppendLine($"  photo {Native.Get(photo, "id")} of {(owner is not null ? owner.DisplayName() : null)}: job.name \"{Native.Get(Native.Get(owner, "job"), "name")}\", employer {(Native.Get(Native.Get(owner, "job"), "employer") != null ? "yes" : "none")}");
                    foreach (var m in StringMethods(photo))
                        sb.AppendLine($"    {m.Name}() = \"{Call(m, photo)}\"");
                    var evidence = Native.Get(photo, "evidence");
                    if (evidence != null)
                        foreach (var m in StringMethods(evidence))
                            sb.AppendLine($"    evidence.{m.Name}() = \"{Call(m, evidence)}\"");
                }

                // Searches the game types for methods whose names contain JobTitle or
                // OccupationName, ignoring case; a type that fails to reflect adds nothing.
                var others = GameTypes().SelectMany(t =>
                {
                    try
                    {
                        return t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                            .Where(m => m.Name.IndexOf("JobTitle", StringComparison.OrdinalIgnoreCase) >= 0 || m.Name.IndexOf("OccupationName", StringComparison.OrdinalIgnoreCase) >= 0)
                            .Select(m => $"{t.Name}.{m.Name}({string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name))}) : {m.ReturnType.Name}");
                    }
                    catch { return Enumerable.Empty<string>(); }
                }).Distinct().Take(30).ToList();
                sb.AppendLine("  other title-like methods: " + (others.Count > 0 ? "" : "<none>"));
                foreach (var line in others) sb.AppendLine("    " + line);
            }
            catch (Exception ex) { sb.AppendLine("  <" + ex.Message + ">"); }
            // An early return without an office yields just the header line.
            return sb.ToString();

            // Picks at most 12 public parameterless methods that return a string, leaving out
            // property getters, ToString and GetScriptClassName.
            static IEnumerable<MethodInfo> StringMethods(object o) => o.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.ReturnType == typeof(string) && m.GetParameters().Length == 0 && !m.Name.StartsWith("get_") && m.Name != "ToString" && m.Name != "GetScriptClassName")
                .Take(12);

            // Returns the method's string, or its error message in angle brackets when the call
            // throws.
            static string Call(MethodInfo m, object o)
            {
                try { return m.Invoke(o, null) as string; }
                catch (Exception ex) { return "<" + (ex.InnerException ?? ex).Message + ">"; }
            }
        }

        /// <summary>Runs a setup step whenever the world is ready, and remembers it for saved data that arrives late.</summary>
        void WhenDataReady(string name, Action run)
        {
            // Each call adds a new WorldReady handler, so every registered step runs on every
            // world-ready event.
            Sod.Game.WorldReady += _ => run();
            // The same step is also kept by name so RunDataReady can repeat it later.
            _onDataReady.Add((name, run));
        }

        /// <summary>
        /// Runs the steps in registration order; a failing step is logged with its name and the
        /// others still run.
        /// </summary>
        void RunDataReady()
        {
            foreach (var (name, run) in _onDataReady)
            {
                try { run(); }
                catch (Exception ex) { Mod.Log.Warning("Load: " + name + " failed: " + ex.Message); }
            }
        }

        /// <summary>Saved data that arrives after the world was ready runs the setup steps again, once, a moment later.</summary>
        void WatchLateLoad<TV>(SaveSlot<TV> slot)
        {
            // A null slot is ignored, so callers can pass slots that may not exist.
            if (slot == null) return;
            slot.Changed += e =>
            {
                // Only loaded or remote changes matter, and only once the world is already ready;
                // before that, WorldReady runs the steps anyway. _lateQueued collapses several
                // slots arriving together into one rerun.
                if ((e.Reason != SlotChange.Loaded && e.Reason != SlotChange.Remote) || !Sod.Game.IsWorldReady || _lateQueued) return;
                _lateQueued = true;
                Mod.Ticks.After(0.5, () =>
                {
                    // The flag is cleared before the ready check, so a later change can queue
                    // again even when this rerun is dropped.
                    _lateQueued = false;
                    // The world may have been unloaded during the 0.5 wait, and then nothing is
                    // rerun.
                    if (!Sod.Game.IsWorldReady) return;
                    Mod.Log.Info("Load: saved data ('" + slot.Key + "') arrived after the world was ready – setting it up again");
                    RunDataReady();
                }, "late save data");
            };
        }

        /// <summary>
        /// The computer's Interactable behind a ComputerLogin screen: looked up by the usual
        /// member names on its controller and on the screen itself, then by any property of that type.
        /// </summary>
        internal static Interactable ComputerOfLogin(ComputerLogin login)
        {
            // Any failure while searching counts as not found and falls through to the member
            // record below.
            try
            {
                if (login == null) return null;
                // The controller is taken from the first of the three names that has a value.
                var controller = Native.Get(login, "controller")
                              ?? Native.Get(login, "computerController") ?? Native.Get(login, "cc");
                // The controller is searched before the login screen itself.
                foreach (var o in new[] { controller, (object)login })
                {
                    if (o == null) continue;
                    foreach (var name in new[] { "ic", "interactable", "computer", "computerInteractable" })
                        if (Native.Get(o, name) is Interactable ic && ic != null)
                            return ic;
                    // Anything else of the type (property):
                    foreach (var p in o.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        if (p.PropertyType == typeof(Interactable) && p.GetIndexParameters().Length == 0)
                        {
                            // A property whose getter throws is skipped, and the search goes on to
                            // the next one.
                            try
                            {
                                // The explicit != null after the pattern uses the type's own
                                // equality operator, not just a reference test.
                                if (p.GetValue(o) is Interactable ic2 && ic2 != null)
                                    return ic2;
                            }
                            catch { }
                        }
                }
            }
            catch { }
            // Nothing found: remember the screen's members once, for the log.
            try { if (login != null && _loginMembers == null) _loginMembers = string.Join(", ",
                ((object)login).GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(p => !p.PropertyType.IsValueType && p.PropertyType != typeof(string))
                    .Take(25).Select(p => p.Name + ":" + p.PropertyType.Name)); }
            catch { }
            // Before this return, the login screen's members were recorded at most once while
            // _loginMembers was still null: up to 25 reference-type, non-string properties as
            // name:type.
            return null;
        }

        /// <summary>
        /// Called when the game's login screen crashed: counts it and, a moment later,
        /// logs the player in at that computer instead.
        /// </summary>
        internal static void AfterLoginCrash(Interactable computer)
        {
            // A static entry point that works through the running plugin instance and does nothing
            // when there is none.
            var me = _instance;
            if (me == null) return;
            _loginCrashes++;
            // The login is retried after a 0.2 delay rather than during the crash itself.
            me.Mod.Ticks.After(0.2, () => me.LogInAfterCrash(computer), "login after crash");
        }

        /// <summary>
        /// Finds the computer the crashed login was meant for – the one passed, the current
        /// one, the one the local player uses, or the nearest one not logged in – and logs
        /// the player in there when it is theirs.
        /// </summary>
        void LogInAfterCrash(Interactable computer)
        {
            // Every failure inside is caught and logged as a warning, so a crash handler never
            // throws back into the game.
            try
            {
                ComputerInfo where = null;
                // Resolving the passed computer may throw; that is treated like having no computer
                // and the next fallback is tried.
                try { if (computer != null) where = Sod.Computers.Of(computer); }   // may throw
                catch { }
                if (where == null) where = Sod.Computers.Current;
                if (where == null)
                {
                    foreach (var c in Sod.Computers.At(Sod.Player.Address))
                        if (c.IsUsedByLocalPlayer) { where = c; break; }
                }
                // Last: the nearest computer the player is standing at that isn't logged in.
                if (where == null && Player.Instance != null)
                {
                    // Only computers within 2.5 units of the player are considered, and the
                    // closest wins; with one at 1.8 and one at 2.2 the first is picked, and one at
                    // 3.0 is never picked.
                    float best = 2.5f;
                    foreach (var c in Sod.Computers.At(Sod.Player.Address))
                        try
                        {
                            // Computers that are already logged in are passed over in this last
                            // search.
                            if (c.IsLoggedIn) continue;
                            var ic = Native.Get(c.Item, "Native") is Interactable i && i != null ? i : null;
                            if (ic == null || Native.Get(ic, "wPos") is not Vector3 wp) continue;
                            var d = Vector3.Distance(wp, Player.Instance.transform.position);
                            if (d < best) { best = d; where = c; }
                        }
                        catch { }
                }
                // && binds tighter than ||: an own address counts by itself, while an office or
                // business PC counts only when a computer was found.
                bool yours = OwnPlacePatches.IsOwn(Sod.Player.Address.Native) || where != null && (IsOfficePc(where) || IsBusinessPc(where));
                Mod.Log.Info($"Computer: the game's login screen failed (#{_loginCrashes}) at {(Sod.Player.Address.IsValid ? Sod.Player.Address.Name : "-")} – "
                    + "computer " + (where != null ? "found" : "not found")
                    + ", accounts " + (where == null ? -1 : where.Accounts.Count()) + ", yours " + yours);
                // The recorded members are logged only when no computer was found, and the record
                // is then emptied.
                if (where == null && _loginMembers != null) { Mod.Log.Info("Computer: login screen holds " + _loginMembers); _loginMembers = ""; }
                // Logs in only at a found computer that is the player's and not already logged in.
                if (where == null || !yours || where.IsLoggedIn) return;
                var who = Sod.Computers.LogIn(where, Player.Instance.Ref());
                Mod.Log.Info($"Computer: logged you in instead – {who}");
            }
            catch (Exception ex) { Mod.Log.Warning($"Computer: login after crash failed: {ex.Message}"); }
        }

        /// <summary>An instrument the player can play a set on.</summary>
        static bool IsInstrument(string preset)
        {
            // Matches three exact preset names or any "Stage: " preset; a null preset would throw
            // at StartsWith, but callers only pass non-empty strings.
            return preset == "Drum Kit" || preset == "Electric Guitar" || preset == "Microphone Stand" || preset.StartsWith("Stage: ");
        }

        /// <summary>A workout machine (item kind "gym").</summary>
        static bool IsGymMachine(string preset)
        {
            // An unknown preset yields a null kind and so is not a gym machine.
            var k = PetDecor.ItemOf(preset)?.Kind;
            return k == "gym";
        }

        /// <summary>
        /// Prayer spots are exact preset names.
        /// </summary>
        static bool IsPrayerSpot(string preset) => preset == "Church Pew" || preset == "Altar" || preset == "Candle Stand";

        static bool IsChangeSpot(string preset) => preset == "Changing Booth";

        /// <summary>
        /// Registers the per-frame machine loop and resets its state when the world unloads.
        /// </summary>
        void DeclareMachineLook()
        {
            Mod.Ticks.Update("machine-look", MachineLookFrame);
            Sod.Game.WorldUnloaded += e =>
            {
                // Clearing _usingPreset here drops a use in progress without EndUse, so no reward
                // is given and StopMyMachine is not called.
                _usingPreset = ""; _lookPreset = "";
                ReleaseUseKeys();
                HideUsePrompt();
            };
        }

        /// <summary>
        /// Returns the preset of the nearest usable object in front of the camera, or "" when there
        /// is none, and gives its position through at.
        /// </summary>
        string LookedAtMachine(out Vector3 at)
        {
            at = Vector3.zero;
            var cam = Camera.main;
            if (cam == null) return "";
            // RaycastAll does not return hits in distance order, so they are sorted nearest first.
            var all = new List<RaycastHit>();
            // All layers are tested and triggers are included, within LookReach (3 units) of the camera.
            foreach (var h in Physics.RaycastAll(cam.transform.position, cam.transform.forward, LookReach, ~0, QueryTriggerInteraction.Collide)) all.Add(h);
            all.Sort((x, y) => x.distance.CompareTo(y.distance));
            foreach (var rh in all)
            {
                if (rh.collider == null) continue;
                var t = rh.collider.transform;
                // Climb the colliding object a few levels: the hit itself is checked
                // first, then its parents.
                for (int lvl = 0; t != null && lvl < 6; lvl++, t = t.parent)
                {
                    // The position returned is that of the level where the preset matched, which
                    // may be a parent of the collider.
                    var pr = PresetOf(t.gameObject);
                    if (pr.Length > 0 && (IsGymMachine(pr) || IsInstrument(pr) || IsPrayerSpot(pr) || IsChangeSpot(pr)))
                    {
                        at = t.position;
                        return pr;
                    }
                }
                // Triggers that are not machines are looked through, while the nearest solid
                // non-machine collider blocks anything behind it.
                if (rh.collider.isTrigger) continue;
                return "";
            }
            return "";
        }

        void MachineLookFrame()
        {
            // Use is allowed only in the running game with the cursor locked and no popup, typing,
            // pause, knockout or reel; an exception while checking counts as not allowed.
            bool basic = false;
            try { basic = Sod.Game.IsWorldReady && Sod.Player.IsReady && !PopupBusy && !InputCapture.IsTyping && !InputCapture.IsCaptured
                        && Time.timeScale > 0f && Cursor.lockState == CursorLockMode.Locked && !Sod.Player.IsKnockedOut && !_reelOn; } catch { }

            // While a use runs, this branch owns the frame and no new look is taken.
            if (_usingPreset.Length > 0)
            {
                bool finish = !basic;
                try
                {
                    var p = Sod.Player.Position;
                    if (new Vector2(p.x - _usingFrom.x, p.z - _usingFrom.z).magnitude > 1.6f) finish = true;   // walked away: the machine is left to itself
                    // The 0.3 guard ignores clicks during the first moments of a use.
                    if (basic && Sod.Input.GetKeyDown(KeyCode.Mouse0) && Time.time - _usingStart > 0.3f) finish = true;  // click once to stop; the prompt repeats it
                }
                catch { }
                if (finish) { EndUse(false); return; }

                // Progress runs from 0 to 1; for example, start 10, end 40 and now 25 give 0.5.
                // The 0.1 floor prevents a division by zero.
                var frac = Mathf.Clamp01((Time.time - _usingStart) / Mathf.Max(0.1f, _usingEnd - _usingStart));
                ShowUsePrompt(PetDecor.DisplayName(_usingPreset), _usingGym ? Lang.T("Working out") : IsPrayerSpot(_usingPreset) ? Lang.T("Praying") : Lang.T("Playing"),
                    "<b>[" + Lang.T("Left click") + "]</b> " + Lang.T("Stop"), frac);
                // The prompt shows this frame even when the time is up, and the use then ends as
                // completed.
                if (Time.time >= _usingEnd) EndUse(true);
                return;
            }

            var look = "";
            // When input is not allowed, look stays "", so the keys are released and the prompt
            // hidden.
            if (basic)
            {
                try { look = LookedAtMachine(out _lookPos); } catch (Exception ex) { _lookInfo = "look: " + ex.Message; }
            }
            // Keys and prompt change only when the target changes, not on every frame.
            if (look != _lookPreset)
            {
                _lookPreset = look;
                if (look.Length > 0) HoldUseKeys();
                else { ReleaseUseKeys(); HideUsePrompt(); }
            }
            if (look.Length == 0) return;

            bool gym = IsGymMachine(look);
            // The changing booth has no timed use; a click opens the wardrobe straight away.
            if (IsChangeSpot(look))
            {
                ShowUsePrompt(PetDecor.DisplayName(look), null, "<b>[" + Lang.T("Left click") + "]</b> " + Lang.T("Change clothes"), -1f);
                // Clearing _lookPreset makes the next frame treat the booth as newly looked at, so
                // the keys are held again.
                try { if (Sod.Input.GetKeyDown(KeyCode.Mouse0)) { HideUsePrompt(); ReleaseUseKeys(); _lookPreset = ""; OpenWardrobe(); } }
                catch (Exception ex) { _lookInfo = "wardrobe: " + ex.Message; }
                return;
            }
            // A progress of -1 hides the bar; the action label depends on the kind of object.
            ShowUsePrompt(PetDecor.DisplayName(look), null, "<b>[" + Lang.T("Left click") + "]</b> " + (gym ? Lang.T("Work out") : IsPrayerSpot(look) ? Lang.T("Pray") : Lang.T("Play a set")), -1f);
            // The click starts the use with the position found by the latest look.
            try { if (Sod.Input.GetKeyDown(KeyCode.Mouse0)) StartUse(look, _lookPos, gym); }
            catch (Exception ex) { _lookInfo = "use: " + ex.Message; }
        }

        /// <summary>
        /// Starts using a machine: records what, where and from where, and how long the use lasts.
        /// </summary>
        void StartUse(string preset, Vector3 at, bool gym)
        {
            // The two gym checks apply only at the NewLifeGym place; gym machines elsewhere skip
            // them.
            var at_AddressRef = Sod.Player.Address;
            if (gym && AtPlace(at_AddressRef, "NewLifeGym") && ClerkAt(PlaceUnit("NewLifeGym"), out _) == null)
            { Sod.Hud.Notify(Lang.T("The gym is closed – no staff in"), NotifyStyle.Info); return; }   // no staff, nothing to use
            // Without a pass for today NeedGymPass is called and nothing starts.
            if (gym && AtPlace(at_AddressRef, "NewLifeGym") && !HasGymPassToday)
            {
                NeedGymPass();
                return;
            }

            // Setting _usingPreset switches MachineLookFrame into its running branch from the next
            // frame on.
            _usingPreset = preset;
            _usingGym = gym;
            _usingAt = at;
            _usingAddress = at_AddressRef;
            _usingFrom = Sod.Player.Position;
            _usingStart = Time.time;
            // A workout lasts WorkoutSeconds; a prayer PraySeconds and everything else SetSeconds.
            _usingEnd = Time.time + (gym ? WorkoutSeconds : (IsPrayerSpot(preset) ? PraySeconds : SetSeconds));
            // Only gym machines get a running machine; instruments and prayer spots are just
            // timed.
            if (gym) StartMachine(at, preset, WorkoutSeconds);
            _lookInfo = "using " + preset;
        }

        /// <summary>
        /// Ends the current use; done is true only when the timer ran out, and only then is the
        /// reward given.
        /// </summary>
        void EndUse(bool done)
        {
            // The state is copied before being cleared, because the reward below needs it.
            string preset = _usingPreset;
            bool gym = _usingGym;
            var at_AddressRef = _usingAddress;
            // Clearing first leaves the frame loop idle even if a later step fails.
            _usingPreset = "";
            if (gym) StopMyMachine();
            HideUsePrompt();
            ReleaseUseKeys();
            // With _lookPreset cleared, the next frame rechecks the look and holds the keys again
            // if still at the machine.
            _lookPreset = "";
            if (!done) return;

            try
            {
                // Gyms reward a workout, prayer spots a prayer and everything else a played set at
                // the address where the use started.
                if (gym) Workout(at_AddressRef, preset);
                else if (IsPrayerSpot(preset)) Prayed();
                else PlayedSet(at_AddressRef);
            }
            catch (Exception ex) { _lookInfo = "done: " + ex.Message; }
        }

        /// <summary>Holds the interact actions while at a machine, so nothing else happens to it.</summary>
        void HoldUseKeys()
        {
            // Already holding means nothing is added, so repeated calls do not stack suppressions.
            if (_useBlocks.Count > 0) return;
            // Each interact action is suppressed separately; one that fails or returns no handle
            // is skipped.
            foreach (var a in InteractActions)
                try { var h = Sod.Input.Suppress(a); if (h != null) _useBlocks.Add(h); } catch { }
        }

        void ReleaseUseKeys()
        {
            // Only handles that are IDisposable are released, and disposal errors are ignored.
            foreach (var h in _useBlocks) try { (h as IDisposable)?.Dispose(); } catch { }
            _useBlocks.Clear();
        }

        /// <summary>
        /// A progress below zero hides the bar; doing, when given, is appended to the title after a
        /// dash.
        /// </summary>
        void ShowUsePrompt(string title, string doing, string keys, float progress)
        {
            try
            {
                // The overlay is created once and reused, with BuildUsePrompt filling it.
                if (_useCanvas == null)
                    _useCanvas = Overlay.Create("newlife-machine-use", BuildUsePrompt, OverlayLayer.Hud);
                _useCanvas.Show = OverlayVisibility.WhileInGame;
                _useCanvas.BlocksClicks = false;
                if (!_useCanvas.Visible) _useCanvas.Visible = true;
                // If the labels were never built or have been destroyed, only visibility is
                // updated.
                if (_useTitle == null || !_useTitle.IsAlive) return;   // prompt not built or destroyed
                _useTitle.Text = doing != null ? title + " – " + doing : title;
                _useKeys.Text = keys;
                _useBar.Visible = progress >= 0f;
                if (progress >= 0f) _useBar.Value = progress;
            }
            catch (Exception ex) { _lookInfo = "prompt: " + ex.Message; }
        }

        /// <summary>
        /// Hides the overlay only while it is alive and visible, and never throws.
        /// </summary>
        void HideUsePrompt()
        {
            try { if (_useCanvas != null && _useCanvas.IsAlive && _useCanvas.Visible) _useCanvas.Visible = false; } catch { }
        }

        /// <summary>
        /// Lays out a semi-transparent panel 110 below the centre, holding title, keys and progress
        /// bar stacked from its top edge.
        /// </summary>
        void BuildUsePrompt(OverlayCanvas canvas)
        {
            canvas.BlocksClicks = false;
            _usePanel = (UiPanel)Widgets.Panel(canvas, new Color(0f, 0f, 0f, 0.55f)).Place(UiAnchor.Center, 0f, -110f, 460f, 84f);
            _useTitle = (UiLabel)Widgets.Label(_usePanel, "", 18f, UiAnchor.Center).Place(UiAnchor.Top, 0f, -6f, 440f, 24f);
            _useTitle.Bold = true;
            _useKeys = (UiLabel)Widgets.Label(_usePanel, "", 16f, UiAnchor.Center).Place(UiAnchor.Top, 0f, -32f, 440f, 24f);
            _useBar = (UiProgressBar)Widgets.ProgressBar(_usePanel, 0f, UiColors.Success).Place(UiAnchor.Top, 0f, -62f, 380f, 10f);
            // The bar starts hidden and ShowUsePrompt shows it only for a timed use.
            _useBar.Visible = false;
        }
    }
}
