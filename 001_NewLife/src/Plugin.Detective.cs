/*
 * Runs four features of the plugin on timed ticks: a one-time shrink of the desktop icon area, the
 * welcome popup and detective panel with three ways to start, the setup of detective and rival
 * agency offices, and the per-frame fishing reel. The Declare methods register the ticks and the
 * world-unload handlers. The ticks then read and change shared fields: the saved start slot, the
 * welcome countdown, the shrunk-area set and the office id sets. Every world unload clears this
 * per-world state, so the next city is handled from the beginning. The start slot's Path
 * ("detective", "life", "own", or empty for no choice yet) decides whether the welcome appears and
 * what the panel shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace NewLife;

// ─────────────────────────────────────────────────────────────────────────────
//  The desktop icons, the detective panel and the three ways to start,
//  the detective offices, and the fishing reel
// ─────────────────────────────────────────────────────────────────────────────
public sealed partial class Plugin
{
    // ------------------------------------------------------ desktop icons

    // the app label's icon area is shrunk once, keeping its top edge in place
    void DesktopTick()
    {
        // Until ScreenTitles hands over a matching label there is nothing to do, and the 0.3 s
        // tick simply tries again.
        object label = ScreenTitles.TakeAppLabel();
        if (label == null) return;
        try
        {
            var comp = label as Component;
            // The cast to UnityEngine.Object uses Unity's overloaded null check, so a destroyed
            // native object also counts as null.
            if ((UnityEngine.Object)comp == null) return;
            Transform t = comp.transform;
            if ((UnityEngine.Object)t == null) return;

            Transform node = t;
            Transform area = null;
            string path = t.name;
            // Walks up at most five ancestors and takes the first parent with five or more
            // children as the icon area. Path collects the names passed on the way. For example,
            // if the label's parent has 2 children and the grandparent has 12, the area is the
            // grandparent and path is "label < parent".
            for (int i = 0; i < 5 && node.parent != null; i++)
            {
                if (node.parent.childCount >= 5) { area = node.parent; break; }
                node = node.parent;
                path = path + " < " + node.name;
            }
            // Only a chain whose names contain "DesktopIcon" (ordinal, case-sensitive) is
            // accepted, so other label layouts are left alone.
            if (area == null || path.IndexOf("DesktopIcon", StringComparison.Ordinal) < 0) return;
            // The area's native pointer goes into a set; a duplicate Add returns false. Without
            // this the 0.3 s tick would multiply the scale again on every pass.
            if (!_shrunk.Add(area.gameObject.Pointer)) return;

            var rect = area.GetComponent<RectTransform>();
            if (rect == null)
            {
                Mod.Log.Info("Desktop: icon area " + area.name + " has no RectTransform");
                return;
            }
            // Unity fills world corners as bottom-left, top-left, top-right, bottom-right, so
            // indices 1 and 2 form the top edge and their average is its midpoint.
            var before = new Il2CppStructArray<Vector3>(4);
            rect.GetWorldCorners(before);
            Vector3 topBefore = (before[1] + before[2]) / 2f;
            rect.localScale = rect.localScale * DesktopScale;
            var after = new Il2CppStructArray<Vector3>(4);
            rect.GetWorldCorners(after);
            Vector3 topAfter = (after[1] + after[2]) / 2f;
            rect.position += topBefore - topAfter;
            Mod.Log.Info($"Desktop: icons shrunk to {DesktopScale:P0} – area '{area.name}' ({area.childCount} icons), label {path}");
        }
        catch (Exception ex)
        {
            // A failure is only logged; the tick keeps running.
            Mod.Log.Info("Desktop: shrinking the icons failed: " + ex.Message);
        }
    }

    void DeclareDesktopIcons()
    {
        // These label texts are given to ScreenTitles before the 0.3 s tick starts polling it.
        ScreenTitles.AppLabels = new[] { "Agency", "Business" };
        Mod.Ticks.Every(0.3, Lang.T("desktop icons"), DesktopTick);
        // Emptying the set lets the next world's icon area be shrunk once again.
        SodApi.Sod.Game.WorldUnloaded += _ => _shrunk.Clear();
    }

    // ------------------------------------------------------ the detective panel

    internal bool IsDetective =>
        _start != null && _start.Value.Path == "detective" &&
        !(L?.IsActive ?? false);                    // while living as someone, the panel goes

    void DeclareDetective()
    {
        // The saved "start" slot defaults to a new StartState; an empty Path means no start has
        // been chosen yet.
        _start = Mod.Save.Slot<StartState>("start", () => new StartState());

        // The panel gets getters rather than values, so it always reads the current settings.
        // While IsDetective is true, murders and kidnappings are reported as allowed whatever the
        // toggles say.
        _detPanel = new DetectivePanel(() => _start.Value, () => _corner.Value,
                                       () => _panelOffset.Value,
                                       CreditLine, () => (_allowMurders.Value || IsDetective,
                                                         _allowKidnaps.Value || IsDetective),
                                       OfficeLine, ClientCaseLines);
        // A change of corner or offset moves the panel at once.
        _corner.OnChanged(_ => _detPanel.Place());
        _panelOffset.OnChanged(_ => _detPanel.Place());

        // restore once the pieces and the registries are loaded, not in every level
        WhenDataReady("start", () =>
        {
            // an earlier build could leave a life choice made over a detective start
            if (_start.Value.Path == "life" && _start.Value.DetectiveHome.IsValid)
            {
                // A valid DetectiveHome is only stored by StartDetective, so it shows a detective
                // start was made and the path is set back to "detective".
                _start.Update(s => { s.Path = "detective"; return s; });
                Mod.Log.Info("Start: you are the detective again (repaired)");
                RefreshPanel();
            }

            // an explicit choice begins a handover: the welcome must not be asked
            if (_start.Value.Path.Length > 0) return;
            // Nothing was chosen, but a life is already active; recording "life" keeps the welcome
            // from ever being asked.
            if (L.IsActive)                               // own state saved before, nothing to ask
            {
                _start.Update(s => { s.Path = "life"; return s; });
                return;
            }
            // WelcomeTick counts this down once per second, so the popup comes about three seconds
            // after readiness.
            _welcomeDelay = 3;                            // give the authority a moment to apply a restored city
        });

        // -1 means no welcome is pending; the panel is hidden until the next world sets it up
        // again.
        SodApi.Sod.Game.WorldUnloaded += _ => { _welcomeDelay = -1; _detPanel.Hide(); };

        Mod.Ticks.Every(1.0, Lang.T("welcome window"), WelcomeTick);
    }

    // the welcome popup waits until the game's own loading finished, and never
    // closes another popup – a Save or PC window open belongs to the player
    void WelcomeTick()
    {
        // A negative delay means the popup is not wanted, or has already been shown.
        if (_welcomeDelay < 0 || !SodApi.Sod.Player.IsReady) return;

        // neither an explicit choice nor saved life state yet: restoration is still
        // the most recent event and the popup must wait for it, not race it
        if (!_restoreChecked) return;
        // A choice made, or a life taken over, during the wait cancels the pending popup for good.
        if (_start.Value.Path.Length > 0 || L.IsActive) { _welcomeDelay = -1; return; }

        // With a delay of 3, the ticks decrement to 2, 1 and 0; the next tick after that shows the
        // popup.
        if (_welcomeDelay > 0) { _welcomeDelay--; return; }
        // An open popup makes the tick wait without spending the delay, so the welcome never
        // replaces a window the player opened.
        if (SodApi.Sod.Hud.IsPopupOpen || (_welcome != null && !_welcome.IsDone)) return;

        // The delay is cleared before showing, so a later tick cannot open a second welcome.
        _welcomeDelay = -1;
        ShowWelcome();
    }

    // the welcome window: three ways in (Ctrl+Alt+T also takes one over any time)
    void ShowWelcome()
    {
        Mod.Log.Info("Welcome window shown");
        // The callback receives the button index: 0 Detective, 1 Take over a life, 2 Start from
        // scratch.
        _welcome = SodApi.Sod.Hud.Popup(Lang.T("Welcome to NewLife"),
            Lang.T(
                "Shadows of Doubt as a life sim. Choose how you start:\n\n") +
                Lang.T("<b>Detective</b> – stay yourself. You get a home, 1,000 Crows and start at 0 social credit. ") +
                Lang.T("Your work is the city's crime: murders and kidnappings on your case board, and the side jobs the city offers.\n\n") +
                Lang.T("<b>A new life</b> – walk up to anyone and press <b>Ctrl+Alt+T</b> to take over their life: their home, ") +
                Lang.T("job, partner, codes and secrets. Work shifts, get promoted, keep your partner happy.\n\n") +
                Lang.T("<b>Start from scratch</b> – stay yourself: a small flat and 300 Crows, no job. Find work at a job board, ") +
                Lang.T("work your way up, save for a business of your own.\n\n") +
                Lang.T("Whatever you choose, you can take over someone later (Ctrl+Alt+T)."),
            new[] { Lang.T("Detective"), Lang.T("Take over a life"), Lang.T("Start from scratch") }, i =>
        {
            if (i == 0) { StartDetective(); return; }
            if (i == 2) { StartFromScratch(); return; }
            // Index 1 only records the "life" path and the day; the takeover itself happens later
            // through the hotkey.
            _start.Update(s => { s.Path = "life"; s.StartedDay = SodApi.Sod.Time.Now.DayIndex; return s; });
            Mod.Log.Info("Start: a new life");
            SodApi.Sod.Hud.Notify(Lang.T("Find someone whose life you want and press Ctrl+Alt+T near them."));
        });
    }

    // detective: stay yourself, a vacant flat, 1,000 Crows, 0 social credit
    void StartDetective()
    {
        // An existing home is kept. A vacant flat is searched for only when there is none and this
        // client is not the session authority.
        var home = SodApi.Sod.Player.Home;
        bool given = false;
        if (!home.IsValid && GiveFlatAtStart)
        {
            home = FindVacantHome();
            given = home.IsValid;
        }
        if (home.IsValid)
        {
            // Key and passcode are given for any valid home, but ownership and the home field are
            // set only for a flat found here.
            SodApi.Sod.Player.AddKey(home);
            SodApi.Sod.Player.AddPasscode(home);
            if (given) MakePlayerHome(home);
        }
        SodApi.Sod.Player.SetMoney(DetectiveMoney);
        // A failed social credit reset is only warned about, so the start still completes.
        try { GameplayController.Instance?.SetSocialCredit(0); }
        catch (Exception ex) { Mod.Log.Warning("Detective: credit reset failed: " + ex.Message); }

        // The DetectiveHome stored here is what the repair on data-ready later checks.
        _start.Update(s =>
        {
            s.Path = "detective"; s.DetectiveHome = home; s.StartedDay = SodApi.Sod.Time.Now.DayIndex; return s;
        });

        // The path is saved first, so access sync, crime enforcement and the panel all see the
        // detective start.
        SyncAccess();
        EnforceCrimes(Lang.T("detective start"));
        RefreshPanel();
        Mod.Log.Info($"Start: detective, home {(home.IsValid ? home.Name : "none")}" +
                     $"{(given ? " (given)" : "")}, {DetectiveMoney} Crows, 0 social credit");
        // Three messages: a home was found, no vacant flat was found, or no flat is handed out
        // because this client is the authority.
        SodApi.Sod.Hud.Notify(home.IsValid
            ? Lang.F($"You are the detective. Your home: {home.Name}. Watch your case board – the city needs you.")
            : GiveFlatAtStart
                ? Lang.T("You are the detective. No free flat was found – keep your eyes open.")
                : Lang.T("You are the detective – without a home (the game's \"Starter Apartment\" is off). Rent a hotel room or buy a flat."),
            SodApi.NotifyStyle.Important);
    }

    // from scratch: stay yourself, a vacant flat, 300 Crows, no job
    void StartFromScratch()
    {
        // Home handling matches StartDetective; only the money and the saved state differ.
        var home = SodApi.Sod.Player.Home;
        bool given = false;
        if (!home.IsValid && GiveFlatAtStart)
        {
            home = FindVacantHome();
            given = home.IsValid;
        }
        if (home.IsValid)
        {
            SodApi.Sod.Player.AddKey(home);
            SodApi.Sod.Player.AddPasscode(home);
            if (given) MakePlayerHome(home);
        }
        SodApi.Sod.Player.SetMoney(ScratchMoney);
        // The name falls back from the citizen name, to the profile name, to "You".
        string myName = "You";
        try { myName = (UnityEngine.Object)Player.Instance != null ? Player.Instance.GetCitizenName() : myName; }
        catch { }
        if (string.IsNullOrEmpty(myName) || myName == "You")
            myName = SodApi.Sod.Session.LocalPlayer.Name ?? "You";        // the profile's name

        // The Life marked Own is the player's own; the hourly wage is at least 1, even when the
        // fallback setting is 0 or negative.
        _life.Value = new Life
        {
            Own = true,
            Name = myName,
            JobTitle = "unemployed",
            Home = home,
            HourlyWage = Math.Max(1, _fallbackWage.Value),
            StartDay = SodApi.Sod.Time.Now.DayIndex,
            HomeCode = Codes.Read(home.Native, "passcode")
        };

        // "own" is the path that marks a from-scratch start.
        _start.Update(s => { s.Path = "own"; s.StartedDay = SodApi.Sod.Time.Now.DayIndex; return s; });

        SyncAccess();
        RefreshPanel();
        Mod.Log.Info($"Start: from scratch, home {(home.IsValid ? home.Name : "none")}" +
                     $"{(given ? " (given)" : "")}, {ScratchMoney} Crows");
        SodApi.Sod.Hud.Notify(home.IsValid
            ? Lang.F($"A fresh start. Your flat: {home.Name}. Find work: \"Look for work\" at a notice board or newspaper (or Ctrl+Alt+J).")
            : GiveFlatAtStart
                ? Lang.T("A fresh start – but no free flat was found. Find work at a notice board or newspaper (Ctrl+Alt+J).")
                : Lang.T("A fresh start – without a home (the game's \"Starter Apartment\" is off). Rent a hotel room or buy a flat, and find work at a notice board or newspaper (Ctrl+Alt+J)."),
            SodApi.NotifyStyle.Important);
    }

    /// <summary>
    /// Only a non-authority client hands out a vacant flat at start.
    /// </summary>
    static bool GiveFlatAtStart => !SodApi.Sod.Session.IsAuthority;

    // a flat with nobody in it and no business in it, as close to the player as possible
    SodApi.AddressRef FindVacantHome()
    {
        // Keeps the nearest candidate by distance to its building. An address with no valid
        // building gets MaxValue/2, so it wins only when no candidate with a real distance exists.
        var here = SodApi.Sod.Player.Position;
        NewAddress best = null;
        float bestD = float.MaxValue;
        foreach (var a in SodApi.Sod.World.Addresses)
        {
            try
            {
                // Only residences with no company qualify.
                if (a == null || a.residence == null || a.company != null) continue;   // residences only
                var r = (SodApi.AddressRef)a;
                if (SodApi.Sod.World.Residents(r).Count > 0) continue;                // someone lives there
                // Flats the player already owns are skipped, so the search never returns one of
                // them.
                if (Player.Instance != null && Player.Instance.apartmentsOwned.Contains(a)) continue;
                var b = r.Building;
                float d = b.IsValid ? Vector3.Distance(here, b.Position) : float.MaxValue / 2f;
                if (d < bestD) { best = a; bestD = d; }
            }
            catch { }
        }
        // None is returned when nothing qualifies; both start methods check IsValid before using
        // it.
        if (best == null) { Mod.Log.Warning("Detective: no vacant flat found"); return SodApi.AddressRef.None; }
        // The NewAddress converts implicitly to an AddressRef.
        return best;
    }

    // make a found flat the player's own, and the player's home if there is none yet
    void MakePlayerHome(SodApi.AddressRef home)
    {
        Player p = Player.Instance;
        NewAddress a = home.Native;
        // Unity null checks; if either side is gone, nothing is changed.
        if ((UnityEngine.Object)p == null || (UnityEngine.Object)a == null) return;
        var parts = new List<string>();
        // Each step has its own try, so a failed ownership still lets the home be set. The
        // outcomes are collected into one log line.
        try { if (!p.apartmentsOwned.Contains(a)) p.apartmentsOwned.Add(a); parts.Add("owned"); }
        catch (Exception ex) { parts.Add(Lang.T("owned failed: ") + ex.Message); }
        try
        {
            // An existing home is never overwritten; only its name is logged.
            if (((Human)p).home == null) { ((Human)p).home = a; parts.Add(Lang.T("home set")); }
            else parts.Add(Lang.T("home already ") + ((Human)p).home.name);
        }
        catch (Exception ex) { parts.Add(Lang.T("home failed: ") + ex.Message); }
        Mod.Log.Info($"Detective home {home.Name}: {string.Join(", ", parts)}");
    }

    // ------------------------------------------------------ detective offices

    void DeclareDetectiveOffices()
    {
        // The office tick runs every two seconds.
        Mod.Ticks.Every(2.0, "detective-offices", DetectiveOfficesTick);
        // Resetting _detectiveCheck to 0 makes the first tick in the next world scan at once.
        SodApi.Sod.Game.WorldUnloaded += _ =>
        {
            _detectiveOffices.Clear();
            _rivalOffices.Clear();
            _detectiveCheck = 0f;
            _detectiveInfo = "none in this city";
        };
    }

    // every tick the known offices stay lit; every 30 seconds new ones are looked for
    void DetectiveOfficesTick()
    {
        // Waits for the world, the player and the furniture presets, since lighting and furnishing
        // need them.
        if (!SodApi.Sod.Game.IsWorldReady || !SodApi.Sod.Player.IsReady || PetDecor.Presets.Count == 0) return;

        // Known offices other than the owned one are re-lit on every tick and kept in
        // FreedOfficeIds.
        foreach (int id in _detectiveOffices)
        {
            if (id != OwnedOfficeId)
            {
                FreedOfficeIds.Add(id);
                LightUnit(AddressOf(id));
            }
        }
        foreach (int id in _rivalOffices) LightUnit(AddressOf(id));

        // The full address scan runs at most once every 30 seconds of real time.
        if (UnityEngine.Time.realtimeSinceStartup < _detectiveCheck) return;
        _detectiveCheck = UnityEngine.Time.realtimeSinceStartup + 30f;

        var done = new List<string>();
        foreach (NewAddress a in SodApi.Sod.World.Addresses)
        {
            if (a is null || a.addressPreset == null) continue;
            if (IsPreset(a, RivalAgencyDef.Id))
            {
                // Add fails for an id already seen, so each rival office is set up once per world;
                // one that threw stays in the set and is not retried.
                if (!_rivalOffices.Add(a.id)) continue;
                try { done.Add(SetUpRivalOffice(a)); }
                catch (Exception ex)
                {
                    done.Add($"rival #{a.id}: {ex.Message}");
                    Mod.Log.Warning($"Rival office #{a.id}: {ex.Message}");
                }
            }
            else if (IsPreset(a, DetectiveOfficeDef.Id))
            {
                // FreedOfficeIds is updated before the isNew check, so known offices are re-marked
                // on each scan too.
                bool isNew = _detectiveOffices.Add(a.id);
                if (a.id != OwnedOfficeId) FreedOfficeIds.Add(a.id);
                if (!isNew) continue;
                try { done.Add(SetUpDetectiveOffice(a)); }
                catch (Exception ex)
                {
                    done.Add($"#{a.id}: {ex.Message}");
                    Mod.Log.Warning($"Detective office #{a.id}: {ex.Message}");
                }
            }
        }
        // The summary changes only when something was set up, so it keeps the last useful result.
        if (done.Count > 0)
        {
            _detectiveInfo = string.Join("; ", done);
            Mod.Log.Info("Detective offices: " + _detectiveInfo);
        }
    }

    // a detective office: its firm closed (staff remembered), renamed, furnished, for sale
    string SetUpDetectiveOffice(NewAddress a)
    {
        string info = $"{a.name} (#{a.id}, {((SodApi.AddressRef)a).Building.Name})";
        // Only the authority closes the firm; other clients just rename and furnish.
        if (a.company != null && SodApi.Sod.Session.IsAuthority)
        {
            try
            {
                var staff = new List<int>();
                // Staff are the citizens whose employer has the same companyID; a citizen that
                // throws is skipped.
                foreach (Citizen c in SodApi.Sod.World.Citizens)
                {
                    try
                    {
                        Human h = c;
                        if (h?.job?.employer != null && h.job.employer.companyID == a.company.companyID)
                            staff.Add(h.humanID);
                    }
                    catch { }
                }
                if (staff.Count > 0) RememberFirmStaff(a.id, staff);
                a.CloseBusiness();
                _staffedAt = -999f;
                info += $", firm closed ({staff.Count} staff)";
            }
            catch (Exception ex) { info += ", firm: " + ex.Message; }
        }
        // The player's own office returns before any renaming or furnishing.
        if (a.id == OwnedOfficeId) return info + ": your office – left as you have it";

        string title = Lang.T("Detective Office");
        // The rename runs only when the name differs; the old name is passed on, with empty names
        // filtered out, and failures are ignored.
        if (a.name != title)
        {
            try
            {
                RenameEverywhere(a, new List<string> { a.name }.Where(s => !string.IsNullOrEmpty(s)).ToList(), title);
                a.name = title;
            }
            catch { }
        }
        return info + ": " + FurnishDetective(a, DetectiveOfficeDef, DetectiveLayout) + " – for sale";
    }

    // the rival agency's office: renamed after the rival, jobs titled, furnished
    string SetUpRivalOffice(NewAddress a)
    {
        string info = $"rival {a.name} (#{a.id}, {((SodApi.AddressRef)a).Building.Name})";
        string name = RivalName;
        try
        {
            // Old names are the address and company names, without empties, the new name or
            // duplicates. If none remain, RenameEverywhere is skipped but the names are still set.
            var oldNames = new[] { a.name, a.company?.name }
                .Where(s => !string.IsNullOrEmpty(s) && s != name).Distinct().ToList();
            if (oldNames.Count > 0) RenameEverywhere(a, oldNames, name);
            a.name = name;
            if (a.company != null) a.company.name = name;
            RenameSign(a, name);
        }
        catch (Exception ex) { info += ", name: " + ex.Message; }
        // Jobs are titled only when a company exists.
        info += a.company != null
            ? $" → {name}, {TitleJobs(a, RivalTitles)} jobs titled"
            : " → " + name + ", no firm (nobody works there)";
        return info + ": " + FurnishDetective(a, RivalAgencyDef, RivalLayout);
    }

    string FurnishDetective(NewAddress a, PlaceDef def, ShopLayout layout)
    {
        // With no usable room, the result lists the rooms instead.
        NewRoom main = OfficeMainRoom(a, def);
        if (main == null) return "no room to furnish; rooms: " + RoomsLine(a);

        // Any piece of kind "office" already in the main room means the office was furnished
        // before, so repeated calls do nothing more.
        int already = Native.Items(Native.Get(main, "individualFurniture")).Count(o =>
            o is FurnitureLocation f && f.furniture != null &&
            PetDecor.ItemOf(f.furniture.name)?.Kind == "office");
        if (already > 0) return $"{already} detective pieces already in '{main.name}'";

        int cleared = 0;
        // Office pieces in other rooms are taken out before furnishing, so the same set does not
        // appear twice.
        foreach (NewRoom r in Native.Items(Native.Get(a, "rooms")).OfType<NewRoom>())
            if (r != main) cleared += ClearOwnPieces(r, "office");

        int placed = FurnishShelter(a, out int left, null, main, null, true, layout, false);
        return $"{placed} placed in '{main.name}', {left} left out" +
               $"{(cleared > 0 ? $", {cleared} taken out of other rooms" : "")} ({_layoutInfo}); rooms: {RoomsLine(a)}";
    }

    // the office's own room if it is big enough, else the biggest usable room
    static NewRoom OfficeMainRoom(NewAddress a, PlaceDef def)
    {
        // Rooms excluded by NotForPlace or matching NotOfficeRoom on name, preset or room type are
        // dropped.
        var rooms = Native.Items(Native.Get(a, "rooms")).OfType<NewRoom>()
            .Where(r => !NotForPlace(r))
            .Where(r => !NotOfficeRoom.IsMatch(r.name + " " + NameOfObj(Native.Get(r, "preset")) + " " +
                                               NameOfObj(Native.Get(r, "roomType"))))
            .ToList();
        // The preferred room is the largest one whose preset name equals the place id.
        NewRoom own = rooms.Where(r => NameOfObj(Native.Get(r, "preset")) == def.Id)
                           .OrderByDescending(r => RoomSize(r)).FirstOrDefault();
        // That room is used if its size is at least 9. Otherwise the largest room of size 4 or
        // more is taken: an own room of 6 loses to a room of 12 but beats one of 5. Null if none
        // qualifies.
        if (own != null && RoomSize(own) >= 9) return own;
        return rooms.Where(r => RoomSize(r) >= 4).OrderByDescending(r => RoomSize(r)).FirstOrDefault();
    }

    /// <summary>
    /// Matches either the preset asset's name or its presetName field.
    /// </summary>
    static bool IsPreset(NewAddress a, string id) =>
        a.addressPreset != null &&
        (a.addressPreset.name == id || Native.Get(a.addressPreset, "presetName") as string == id);

    /// <summary>
    /// Gives the first rival office that still resolves, or an empty string.
    /// </summary>
    string RivalOfficeWhere()
    {
        foreach (int id in _rivalOffices)
        {
            NewAddress a = AddressOf(id);
            if (a != null) return Lang.F($"their office: {((SodApi.AddressRef)a).Building.Name}");
        }
        return "";
    }

    string DetectiveOfficeLine() => "  detective offices: " + _detectiveInfo + "\n";

    // ------------------------------------------------------ fishing: the minigame

    bool MinigameOn => _fishingMinigame == null || _fishingMinigame.Value;

    /// <summary>
    /// The sets are checked in order dart, sinker, floater, calm, so the first match wins; null or
    /// unlisted fish are "mixed".
    /// </summary>
    static string StyleOf(Fish f) =>
        f == null ? "mixed" :
        DartFish.Contains(f.Id) ? "dart" :
        SinkerFish.Contains(f.Id) ? "sinker" :
        FloaterFish.Contains(f.Id) ? "floater" :
        CalmFish.Contains(f.Id) ? "calm" :
        "mixed";

    /// <summary>
    /// Tier base plus length×0.05, capped at 0.1, then clamped to 0..1. Tier 2 at length 1.5 gives
    /// 0.65 + 0.075 = 0.725; tier 3 at length 4 gives 1.0; null gives 0.3.
    /// </summary>
    static float DifficultyOf(Fish f) =>
        UnityEngine.Mathf.Clamp01(f == null ? 0.3f :
            (f.Tier == 0 ? 0.15f : f.Tier == 1 ? 0.4f : f.Tier == 2 ? 0.65f : 0.9f) +
            UnityEngine.Mathf.Min(0.1f, f.Length * 0.05f));

    /// <summary>
    /// The one button casts, hooks during an open bite, or reels in; without the minigame it only
    /// starts or stops.
    /// </summary>
    void FishingClick()
    {
        if (!_fishingNow) { StartFishing(); return; }
        if (!MinigameOn) { StopFishing(Lang.T("You reel in.")); return; }
        if (_reelOn) return;                       // the hook is out: the bar does that, not the button
        if (_biteOpenUntil > 0f) { HookFish(); return; }
        StopFishing(Lang.T("You reel in."));
    }

    void ReelFrame()
    {
        // Stopping, or switching the minigame off, clears any open bite or running reel.
        if (!_fishingNow || !MinigameOn) { if (_reelOn || _biteOpenUntil > 0f) ResetReel(); return; }
        // Real time, so the bite timing does not depend on the game's time scale.
        float now = UnityEngine.Time.realtimeSinceStartup;

        // between bites: does one come?
        if (!_reelOn && _biteOpenUntil < 0f && now >= _biteAt)
        {
            // Bait is spent when a bite appears, not when the line is cast.
            if (!UseBait()) { StopFishing(Lang.T("No bait left.")); return; }
            // The window grows with skill: skill 50 gives 0.9 + 0.2 = 1.1 seconds.
            _biteOpenUntil = now + 0.9f + Hb.FishingSkill / 250f;
            ShowBite(true);
            return;
        }
        if (!_reelOn && _biteOpenUntil > 0f && now > _biteOpenUntil)
        {
            _biteOpenUntil = -1f;                  // closed: the fish has gone
            ShowBite(false);
            _bitesMissed++;
            SodApi.Sod.Hud.Notify(Lang.T("Too slow – the fish took the bait and swam off."));
            // After a missed bite, the next cast follows only if bait remains.
            NextAfterBite();
            return;
        }

        if (_reelOn)
        {
            // An exception ends the reel as failed and leaves its message in _rodInfo.
            try { ReelStep(UnityEngine.Time.deltaTime); }
            catch (System.Exception ex) { _rodInfo = "reel: " + ex.Message; EndReel(false); }
        }
    }

    // a bite uses up one bait
    bool UseBait()
    {
        // Needs both bait and a rod; the Max keeps the count from going below zero.
        if (Hb.BaitCasts <= 0 || !HasRod) return false;
        _fishingCasts++;
        _hobbies.Update(h => { h.BaitCasts = System.Math.Max(0, h.BaitCasts - 1); return h; });
        return true;
    }

    void NextAfterBite()
    {
        if (!_fishingNow) return;
        if (Hb.BaitCasts > 0) NextCast();
        else StopFishing(Lang.T("That was your last bait."));
    }

    // the float is under while a bite is open or the hook is out
    bool FloatTugging => _biteOpenUntil > 0f || _reelOn;

    // hook now – the fish has taken it and is already running
    void HookFish()
    {
        // Closing the bite window first keeps ReelFrame from also counting this bite as missed.
        _biteOpenUntil = -1f;
        ShowBite(false);
        int skill = Hb.FishingSkill;
        // The fish is picked at the hook, from skill, freshness and tackle.
        _reelFish = PickFish(skill, _fishingFresh, HasTackle);
        _reelStyle = StyleOf(_reelFish);
        _reelDiff = DifficultyOf(_reelFish);
        // the bar: skill and tackle make it longer
        _barSize = UnityEngine.Mathf.Clamp(0.17f + skill / 100f * 0.13f + (HasTackle ? 0.03f : 0f), 0.15f, 0.36f);
        _barPos = 0f; _barVel = 0f;
        // sinkers start low, floaters high, the rest in the middle
        _fishY = _reelStyle == "sinker" ? 0.15f : _reelStyle == "floater" ? 0.75f : 0.40f;
        _fishTarget = _fishY; _fishVel = 0f;
        // Progress starts at 0.30 and the treasure flags are reset for this fish.
        _progress = 0.30f; _reelTime = 0f; _nextTurn = 0f; _perfect = true;
        _treasureOn = _treasureGot = _treasureTried = false; _treasureProg = 0f;
        // Once _reelOn is set, ReelFrame steps the reel each frame and FishingClick ignores the
        // button.
        _reelOn = true;
        HoldReelKeys();
        BuildReel();
        // Tier 3 and above shows the biggest title, tier 2 the middle one, the rest "Fish on!".
        if (_reelTitle != null && _reelTitle.IsAlive)
            _reelTitle.Text = _reelFish.Tier >= 3 ? Lang.T("Something enormous!") :
                              _reelFish.Tier == 2 ? Lang.T("Something big!") : Lang.T("Fish on!");
    }
}
