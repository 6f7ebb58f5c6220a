/*
 * Handles four concerns of the plugin: the secrets of the life you took over, the mod's settings,
 * its hotkeys, and the choice of an empty unit to become the pet shop & shelter. Secrets are
 * fetched with Open(kind), which gives a Secret or null. Paying a debt or finding a stash changes
 * that Secret in place, passes the life state back through _life.Update, and then notifies and
 * logs. DeclareShelterPlace sets up a world-scoped save slot and a repeating ShelterTick, and a
 * world unload resets the built flag and the chosen address. PickShelterUnit tries the saved
 * address first, then the generator's own shelter unit, then the best-scoring vacant unit, and
 * records its choice in the slot.
 */
using System.Collections.Generic;
using System.Linq;

namespace NewLife;

public sealed partial class Plugin : SodApi.SodPlugin<Plugin>
{
    // ---- secrets: what the person you became was hiding ------------------------
    private void PayDebt()
    {
        // When Open gives null the method exits silently, so the popup's pay button can call it
        // without checking first.
        Secret debt = Open("debt");
        if (debt == null) return;
        // Only full payment is possible: with 80 Crows against a 100-Crow debt the warning shows
        // and the debt stays exactly as it was.
        if (SodApi.Sod.Player.Money < debt.Amount) {
            SodApi.Sod.Hud.Notify(Lang.F($"You need {debt.Amount} Crows."), SodApi.NotifyStyle.Warning, default);
            return;
        }
        // The money is taken before the secret is marked paid, and the outcome text "paid" is what
        // the secrets popup later shows.
        OwnMoney(-debt.Amount, false);
        debt.Resolved = true;
        debt.Outcome = "paid";
        // The identity lambda changes nothing itself; it hands the life state, already edited in
        // place above, back to Update.
        _life.Update(l => l);
        SodApi.Sod.Hud.Notify(Lang.F($"You paid {debt.Amount} Crows. {debt.WhoName} won't bother you again."), SodApi.NotifyStyle.Success, default);
        // Paying off a debt earns 25 social credit, with the given reason.
        GiveCredit(25, Lang.T("paid off a debt"));
        Mod.Log.Info($"Secret: debt paid ({debt.Amount})");
    }

    private void FindStash()
    {
        Secret stash = Open("stash");
        if (stash == null) return;
        // Unlike a debt, a stash has no condition: its Amount is simply added to the player's
        // money.
        OwnMoney(stash.Amount, false);
        stash.Resolved = true;
        stash.Outcome = "found";
        _life.Update(l => l);
        // Item names the furniture the money was hidden under; Format.Job gives its display text,
        // lowercased to fit mid-sentence.
        SodApi.Sod.Hud.Notify(Lang.F($"Taped under the {Format.Job(stash.Item).ToLowerInvariant()}: {stash.Amount} Crows."), SodApi.NotifyStyle.Success, default);
        Mod.Log.Info($"Secret: stash found (+{stash.Amount})");
    }

    private void ShowSecrets()
    {
        // Secrets belong to the taken-over life, so without an active identity there is only a
        // short notice.
        if (!L.IsActive) {
            SodApi.Sod.Hud.Notify(Lang.T("You are not living anyone's life."), SodApi.NotifyStyle.Info, default);
            return;
        }
        // Exits while another popup is busy or the previous secrets window is still open, so
        // windows don't stack.
        if (PopupBusy || _secretPopup != null && !_secretPopup.IsDone) return;
        List<Secret> revealed = L.Secrets.Where(s => s.Revealed).ToList();
        // Hidden counts the secrets not yet revealed, e.g. 3 secrets with 1 revealed gives 2
        // hidden.
        int hidden = L.Secrets.Count - revealed.Count;
        if (revealed.Count == 0) {
            // With nothing revealed, a plain message appears instead, and its wording hints at
            // whether anything is still hidden.
            _secretPopup = SodApi.Sod.Hud.Message("Secrets",
                hidden > 0
                    ? Lang.F($"{OriginalFirstName} was hiding something. You'll find out soon.")
                    : Lang.F($"{OriginalFirstName} had nothing to hide. As far as you know."),
                null, null);
            return;
        }
        List<string> lines = revealed.Select(s => {
            // The first word of WhoName is used in the "talk to" prompts, with an empty string if
            // Split yields nothing.
            string first = s.WhoName.Split(' ').FirstOrDefault() ?? "";
            switch (s.Kind) {
                // A resolved affair shows its outcome; an open one asks you to talk to the person
                // unless Kept is set, in which case it reads "still going".
                case "affair":
                    return Lang.F($"• Affair with {s.WhoName}: ")
                        + (s.Resolved ? s.Outcome : !s.Kept ? Lang.F($"talk to {first}") : Lang.T("still going"));
                case "debt":
                    // An open debt shows its amount and a due text from DueText; a paid one just
                    // says "paid".
                    return Lang.F($"• Debt to {s.WhoName}: ")
                        + (s.Resolved ? "paid" : Lang.F($"{s.Amount} Crows, due {DueText(s.DueDay)}"));
                case "grudge":
                    // A grudge reads like an affair, except that Kept is not checked.
                    return Lang.F($"• {s.WhoName} holds a grudge: ")
                        + (s.Resolved ? s.Outcome : Lang.F($"talk to {first}"));
                case "stash":
                    return Lang.T("• Money hidden at home: ")
                        + (s.Resolved ? Lang.F($"found ({s.Amount} Crows)") : Lang.F($"somewhere in a {Format.Job(s.Item).ToLowerInvariant()}"));
                // Any other kind yields an empty string, which still takes a line in the joined
                // text.
                default:
                    return "";
            }
        }).ToList();
        // One extra line hints at unrevealed secrets without naming them.
        if (hidden > 0) lines.Add(Lang.T("• … and something you haven't found out yet."));
        Secret debt = Open("debt");
        // The pay button appears only while Open("debt") gives a debt, and its label carries the
        // amount.
        string[] buttons = debt != null
            ? new string[] { Lang.T("Close"), Lang.F($"Pay the debt ({debt.Amount})") }
            : new string[] { Lang.T("Close") };
        _secretPopup = SodApi.Sod.Hud.Popup(Lang.F($"{OriginalFirstName}'s secrets"), string.Join("\n", lines), buttons, i => {
            // Button index 0 is Close and does nothing; index 1 runs PayDebt, which checks the
            // money again itself.
            if (i == 1) PayDebt();
        });
    }

    private static string DueText(long day)
    {
        // Days left is the due day minus today's day index. A due day of 12 seen on day 10 gives
        // 2, which goes to WeekdayIn(2); day 13 would give -1, which is "overdue".
        long days = day - SodApi.Sod.Time.Now.DayIndex;
        if (days < 0L) return "overdue";
        if (days == 0L) return "today";
        if (days == 1L) return "tomorrow";
        return WeekdayIn((int)days);
    }

    private string SecretsLine()
    {
        // An empty string means there is nothing to show, both without an identity and without a
        // secrets list.
        if (!L.IsActive || L.Secrets == null) return "";
        Secret debt = Open("debt");
        // An open debt takes priority over all other secrets in this one-line summary.
        if (debt != null) return Lang.F($"Debt {debt.Amount} due {DueText(debt.DueDay)}");
        // Counts revealed secrets that are neither resolved nor kept, so an ongoing kept affair is
        // not counted; 2 gives "2 secrets (Ctrl+Alt+K)", the key registered for the secrets
        // window.
        int open = L.Secrets.Count(s => s.Revealed && !s.Resolved && !s.Kept);
        if (open <= 0) return "";
        return Lang.F($"{open} secret{(open == 1 ? "" : "s")} (Ctrl+Alt+K)");
    }

    // ---- settings --------------------------------------------------------------
    private void DeclareSettings()
    {
        // Each setting is declared with a key, a default and a label, and the returned handles go
        // into fields read elsewhere. For Int the arguments after the label read as minimum,
        // maximum and step, e.g. Range is 3 within 1–10 in steps of 1.
        SodApi.ModSettings s = Mod.Settings;
        s.Header(Lang.TL("Help and tutorial"));
        _tipsOn = s.Toggle("TutorialTips", true, Lang.TL("Tutorial tips: short hints the first time something new comes up"), null, SodApi.Sync.Local);
        s.Button(Lang.TL("Show the tips again"), ResetTips, Lang.TL("Every tutorial tip shows once more."));

        s.Header(Lang.TL("Taking over a life"));
        // Status rows take a lambda rather than a value, so their text reflects the state at the
        // time they are shown.
        s.Status(Lang.T("Identity"), () => L.IsActive ? L.Name + " (" + Format.Job(L.JobTitle) + ")" : Lang.T("yourself"));
        _range = s.Int("Range", 3, Lang.TL("Take-over range (metres)"), 1, 10, 1, null, SodApi.Sync.Host, null);
        _copyLook = s.Toggle("Appearance", true, Lang.TL("Take over the citizen's appearance"), null, SodApi.Sync.Host);
        _takeWallet = s.Toggle("Wallet", true, Lang.TL("Take the citizen's wallet cash"), null, SodApi.Sync.Host);
        _relations = s.Toggle("Relationships", true, Lang.TL("People who knew them treat you like them – their partner trusts you fully"), null, SodApi.Sync.Host);
        _fallbackWage = s.Int("Wage", 15, Lang.TL("Hourly wage when the job has none"), 0, 200, 5, null, SodApi.Sync.Host, null);
        _taskMarks = s.Toggle("WorkTaskMarkers", true, Lang.TL("At work: mark what you can do (a glowing diamond and ring)"), null, SodApi.Sync.Local);

        s.Header(Lang.TL("Identity panel"));
        _showPanel = s.Toggle("ShowPanel", true, Lang.TL("Show the identity panel"), null, SodApi.Sync.Local);
        _corner = s.Choice<Corner>("Corner", Corner.TopLeft, Lang.TL("Position"), null, SodApi.Sync.Local, null);
        _panelOffset = s.Int("PanelOffset", 140, Lang.TL("Distance from the edge (px)"), 0, 800, 10, null, SodApi.Sync.Host, null);

        s.Header(Lang.TL("Social credit"));
        s.Status(Lang.T("Social credit"), () => {
            // CreditLevel returns the level and the progress within it; a negative level shows
            // "-".
            var (level, have, need) = CreditLevel();
            if (level < 0) return "-";
            return Lang.F($"level {level} · {have}/{need}")
                + (L.IsActive ? Lang.F($" · +{L.CreditToday} today from {L.Name}") : "");
        });
        _creditPercent = s.Int("CreditPercent", 100, Lang.TL("Earned from living your life (%) – 0 = off, 100 = normal"), 0, 300, 10, null, SodApi.Sync.Host, null);
        _creditCap = s.Int("CreditCap", 60, Lang.TL("Most your life can earn per game day (0 = no limit)"), 0, 2000, 10, null, SodApi.Sync.Host, null);
        _creditPerLife = s.Toggle("CreditPerLife", false, Lang.TL("Each life you take over has its own social credit"), null, SodApi.Sync.Host);

        s.Header(Lang.TL("Crime"));
        s.Status(Lang.T("Murder director"), () => {
            SodApi.MurderPlanInfo plan = SodApi.Sod.Murders.Current;
            // With no known murder plan the row shows "-"; a known killer without a valid victim
            // shows "?" in the victim's place.
            if (!plan.IsKnown) return "-";
            string who = plan.Killer.IsValid
                ? plan.Killer.Name + " → " + (plan.Victim.IsValid ? plan.Victim.Name : "?")
                : Lang.T("no killer");
            return Lang.F($"{plan.CaseKind}, {plan.Phase}, {who}, pause {plan.PauseHours:0} h");
        });
        _allowMurders = s.Toggle("AllowMurders", false, Lang.TL("Allow murder cases (serial killer and sniper) – always on for the detective"), null, SodApi.Sync.Host);
        _allowKidnaps = s.Toggle("AllowKidnaps", false, Lang.TL("Allow kidnapping cases – always on for the detective"), null, SodApi.Sync.Host);
        _gunsOn = s.Toggle("GunsFire", true, Lang.TL("Guns can be fired: a gun in your hand shoots (left click, R reloads) – boxes of bullets from the weapons dealer; shooting is a crime"), null, SodApi.Sync.Host);

        s.Header(Lang.TL("Detective agency"));
        _officePrice = s.Int("OfficePrice", 25, Lang.TL("Office price in % of the game's property value (1,500–6,000 Crows)"), 5, 100, 5, null, SodApi.Sync.Host, null);
        _staffMood = s.Toggle("StaffMood", true, Lang.TL("Staff mood: pay, raises and solved cases matter – unhappy staff come late, slack off and quit"), null, SodApi.Sync.Host);
        _rivalOn = s.Toggle("RivalAgency", true, Lang.TL("A rival detective agency competes for your clients"), null, SodApi.Sync.Host);
        _jobNotes = s.Toggle("JobBoardNotes", true, Lang.TL("Request notes look like job-board ads (off: plain paper notes)"), null, SodApi.Sync.Host);

        s.Header(Lang.TL("Co-op"));
        s.Status(Lang.T("Co-op"), () => {
            if (!SodApi.Sod.Session.IsMultiplayer) return Lang.T("single-player");
            return Lang.F($"{SodApi.Sod.Session.Role}, {SodApi.Sod.Session.PlayerCount} players, {(SharedAgency ? Lang.T("shared agency") : Lang.T("own agencies"))}, synced {SodApi.Sod.Net.IsSynced}");
        });
        _coopMode = s.Choice<CoopMode>("CoopMode", CoopMode.OwnAgency, Lang.TL("Agency: OwnAgency = everyone has their own office and staff; SharedAgency = one agency for the team (fees and wages split)"), null, SodApi.Sync.Host, null);
        _coopSpending = s.Choice<CoopSpending>("CoopSpending", CoopSpending.Everyone, Lang.TL("Shared agency: who may hire, fire, change wages and buy upgrades"), null, SodApi.Sync.Host, null);
        _sharedMoney = s.Toggle("MarriedSharedMoney", true, Lang.TL("Married players share their money: one purse – what one earns or spends counts for both (off: split in half)"), null, SodApi.Sync.Host);

        s.Header(Lang.TL("Pets and animals"));
        _petsOn = s.Toggle("PetsInHomes", true, Lang.TL("Animals live in some of the city's flats"), null, SodApi.Sync.Local);
        _straysOn = s.Toggle("StrayAnimals", true, Lang.TL("Animals on the streets: strays, raccoons, birds, rats …"), null, SodApi.Sync.Local);
        _strayAmount = s.Int("StrayAmount", 100, Lang.TL("How many animals on the streets (%) – more on bigger maps"), 0, 400, 25, null, SodApi.Sync.Host, null);
        _maxPets = s.Int("MaxPets", 3, Lang.TL("Most pets you can keep (0 = none)"), 0, 10, 1, null, SodApi.Sync.Host, null);
        _petVolume = s.Int("PetSoundVolume", 70, Lang.TL("Animal sounds volume (0 = off)"), 0, 100, 10, null, SodApi.Sync.Host, null);
        _shelterPlaceOn = s.Toggle("NewLifePlaces", true, Lang.TL("NewLife places in the city: where the city has none of its own, empty units become the pet shop & shelter, the fishing shop, the vet clinic, the gym and the music bar"), null, SodApi.Sync.Local);
        // The fishing and other-place fields get the same handle as the shelter toggle, so the one
        // "NewLifePlaces" setting switches all three.
        _fishingPlaceOn = _shelterPlaceOn;
        _morePlacesOn = _shelterPlaceOn;
        _staffAtPost = s.Toggle("StaffStayAtWork", true, Lang.TL("Staff stay at work: the people who work at a NewLife place stay there during their shift (no wandering off for meals or breaks)"), null, SodApi.Sync.Host);
        _socialOn = s.Toggle("SocialLife", true, Lang.TL("Social life: in the afternoon and evening citizens visit friends at home or meet them at a bar, diner or café"), null, SodApi.Sync.Host);
        _placesInCities = s.Toggle("PlacesInNewCities", true, Lang.TL("NewLife places in new cities: the city generator may make one of each (pet shop & shelter, fishing shop, vet clinic, gym, music bar) – restart the game after changing"), null, SodApi.Sync.Local);
        _voicePets = s.Toggle("PetsHearVoices", true, Lang.TL("Animals hear voices (with the Proximity Voice mod)"), null, SodApi.Sync.Local);

        s.Header(Lang.TL("Hobbies and skills"));
        s.Status(Lang.T("Skills"), () => SkillsShort());
        _fishingMinigame = s.Toggle("FishingMinigame", true, Lang.TL("Fishing minigame: hook the fish when it bites and reel it in (off: fish bite on their own)"), null, SodApi.Sync.Local);
        _testKeysOn = s.Toggle("TestKeys", false, Lang.TL("Test keys (for testing): Ctrl+Alt+Shift+1–5 skills, 6 test kit (ring, outfits, bullets, money), 7 nearest person becomes your partner, 8 route to the church, 9 list the churches"), null, SodApi.Sync.Local);
        _staminaBarOn = s.Toggle("StaminaBar", true, Lang.TL("Stamina bar: running uses stamina – it lasts longer with the Stamina skill"), null, SodApi.Sync.Local);
        _skillsFade = s.Toggle("SkillsFade", false, Lang.TL("Skills fade: a skill you don't use for 3 game days loses 1 point a day"), null, SodApi.Sync.Local);
    }

    // ---- hotkeys ---------------------------------------------------------------
    private void RegisterHotkeys()
    {
        // Each hotkey has an id, a default key chord, a label and the action to run.
        SodApi.ModHotkeys keys = Mod.Hotkeys;
        keys.Register("help", "Ctrl+Alt+H", Lang.TL("Help: the guide to New Life"), OpenHelp, false);
        keys.Register("takeover", "Ctrl+Alt+T", Lang.TL("Take over the nearest citizen"), TryTakeOver, false);
        keys.Register("release", "Ctrl+Alt+R", Lang.TL("Abandon the identity"), Release, false);
        keys.Register("panel", "Ctrl+Alt+I", Lang.TL("Show or hide the identity panel"), () => {
            // The panel key flips the open flag, logs it with the identity state, and refreshes
            // the panel at once.
            _panelOpen = !_panelOpen;
            Mod.Log.Info($"Panel key: open={_panelOpen}, identity active={L.IsActive}");
            RefreshPanel();
        }, false);
        keys.Register("career", "Ctrl+Alt+J", Lang.TL("Career: promotion progress, quit, job openings"), ShowCareer, false);
        keys.Register("secrets", "Ctrl+Alt+K", Lang.TL("Secrets: what the person you became was hiding"), ShowSecrets, false);
        keys.Register("business", "Ctrl+Alt+B", Lang.TL("Your business: open, stock, prices, staff"), ShowBusiness, false);
        keys.Register("clients", "Ctrl+Alt+C", Lang.TL("Detective: the agency window (requests, cases, staff, office, reports)"), AgencyKey, false);
        keys.Register("office-route", "Ctrl+Alt+O", Lang.TL("Detective: plot a route to your office"), RouteToOffice, false);
        keys.Register("pet", "Ctrl+Alt+P", Lang.TL("Pets: your pets"), ShowPetWindow, false);
        keys.Register("inspect", "Ctrl+Alt+L", Lang.TL("Bug report: what is this object (written to the log)"), InspectLookingAt, false);
        keys.Register("dump", "Ctrl+Alt+D", Lang.TL("Bug report: write the debug file (send it with the log)"), DumpAppearance, false);
    }

    private void AgencyKey()
    {
        // The agency window needs an office; without one only a notice is shown.
        if (!HasOffice) {
            SodApi.Sod.Hud.Notify(Lang.T("You need an office first – clients look for a detective agency."), SodApi.NotifyStyle.Info, default);
            return;
        }
        OpenAgencyWindow("requests");
    }

    // ---- the animal shelter: an empty unit becomes the pet shop & shelter -----
    private void DeclareShelterPlace()
    {
        // The shelter state is saved per world with version 1, starting from a fresh ShelterState
        // when there is none.
        _shelterSlot = Mod.Save.Slot<ShelterState>("shelter", () => new ShelterState(), 1, null, SodApi.SaveScope.World);
        // Runs ShelterTick on a repeating tick with an interval of 2, under the label "animal
        // shelter".
        Mod.Ticks.Every(2d, Lang.T("animal shelter"), ShelterTick);
        // On world unload the built flag and address id are reset so the next world builds its own
        // shelter, and shelter actors and the surfaces list are cleared.
        SodApi.Sod.Game.WorldUnloaded += _ => {
            _shelterBuilt = false;
            ShelterAddressId = -1;
            RemoveActors(actor => actor.Role == "shelter");
            _surfaces.Clear();
        };
    }

    private NewAddress ShelterUnit
    {
        get {
            // An id of -1 means no shelter unit is chosen. Otherwise the address is looked up
            // again on each access, and the cast to UnityEngine.Object uses Unity's equality,
            // which treats destroyed objects as null.
            if (ShelterAddressId < 0) return null;
            return SodApi.Sod.World.Addresses.FirstOrDefault(a => (UnityEngine.Object)a != (UnityEngine.Object)null && a.id == ShelterAddressId);
        }
    }

    private void ShelterTick()
    {
        // Does nothing while the toggle is off, the world or player isn't ready, or there are no
        // decor presets.
        if (_shelterPlaceOn == null || !_shelterPlaceOn.Value || !SodApi.Sod.Game.IsWorldReady || !SodApi.Sod.Player.IsReady || PetDecor.Presets.Count == 0)
            return;
        try {
            if (!_shelterBuilt) {
                // Building is tried at most once per 10 seconds of real time.
                if (UnityEngine.Time.realtimeSinceStartup < _shelterCheck) return;
                // The next allowed attempt is set before BuildShelter runs, so a build that throws
                // also waits 10 seconds before the next try.
                _shelterCheck = UnityEngine.Time.realtimeSinceStartup + 10f;
                BuildShelter();
                return;
            }
            // Once built, each tick keeps the shelter's surfaces and animals up to date.
            ShelterSurfaces();
            ShelterAnimals();
        } catch (System.Exception e) {
            // Errors are kept as text in _shelterInfo instead of escaping, so later ticks still
            // run.
            _shelterInfo = "error: " + e.Message;
        }
    }

    private NewAddress PickShelterUnit()
    {
        // A missing state counts as no saved unit (-1).
        int saved = _shelterSlot.Value?.AddressId ?? -1;
        if (saved >= 0) {
            NewAddress kept = SodApi.Sod.World.Addresses.FirstOrDefault(x => (UnityEngine.Object)x != (UnityEngine.Object)null && x.id == saved);
            // The saved unit is reused as long as it still qualifies under the non-strict test.
            if ((UnityEngine.Object)kept != (UnityEngine.Object)null && IsShelterUnit(kept, false)) return kept;
            if ((UnityEngine.Object)kept != (UnityEngine.Object)null) {
                // give the old unit its own name back before moving on
                string original = _shelterSlot.Value.OriginalName;
                if (!string.IsNullOrEmpty(original)) {
                    try {
                        // Both the unit's current name and the translated shelter name are
                        // replaced by the original name wherever they appear; any failure here is
                        // ignored.
                        RenameEverywhere(kept, new List<string> { kept.name, Lang.T(ShelterName) }.Distinct().ToList(), original);
                        kept.name = original;
                    } catch { }
                }
                Mod.Log.Info($"Shelter: #{kept.id} '{original}' isn't a unit – picking another");
            }
            // The saved choice is cleared whether the old unit failed the test or no longer
            // exists.
            _shelterSlot.Update(st => { st.AddressId = -1; st.OriginalName = ""; return st; });
        }

        // A shelter unit made by the city generator wins over any vacant unit, and its id and name
        // are saved.
        NewAddress made = GeneratedShelter();
        if ((UnityEngine.Object)made != (UnityEngine.Object)null) {
            _shelterSlot.Update(st => { st.AddressId = made.id; st.OriginalName = made.name ?? ""; return st; });
            return made;
        }

        NewAddress best = null;
        int bestScore = int.MinValue;
        // Freed offices are counted without the office the player owns.
        int freedOffices = SodApi.Sod.World.Addresses.Count(x => x != null && FreedOfficeIds.Contains(x.id) && x.id != OwnedOfficeId);
        // strict vacant units first, then any vacant unit, then a freed office if there is more than one
        foreach (var (strict, takeFreed) in new (bool, bool)[] { (true, false), (false, false), (false, true) }) {
            foreach (NewAddress unit in SodApi.Sod.World.Addresses) {
                if ((UnityEngine.Object)unit == (UnityEngine.Object)null || !IsShelterUnit(unit, strict)) continue;
                // A freed office is only taken in the third pass, and only when there are at least
                // two of them. With exactly one freed office it is never used.
                if (FreedOfficeIds.Contains(unit.id) && !(takeFreed && freedOffices > 1)) continue;
                int nodes = UsableNodes(unit);
                // Units with fewer than 8 usable nodes are too small and are skipped.
                if (nodes < 8) continue;
                int floor = 0;
                // The floor number is read from the unit's floor object; if it can't be read, the
                // unit counts as ground level.
                try { floor = System.Convert.ToInt32(Native.Get(Native.Get(unit, "floor"), "floor") ?? (object)0); } catch { }
                // Bigger units score higher only up to a cap of 80. Each floor away from
                // ground level costs 25, and a roof adds 40. So a roofed unit two floors up scores
                // 10 less than an unroofed ground-floor unit of the same size.
                int score = System.Math.Min(nodes, 80) - System.Math.Abs(floor) * 25 + (Roofed(unit) ? 40 : 0);
                // The strict comparison keeps the first unit found when scores tie.
                if (score > bestScore) { bestScore = score; best = unit; }
            }
            if ((UnityEngine.Object)best != (UnityEngine.Object)null) break;
        }
        if ((UnityEngine.Object)best != (UnityEngine.Object)null)
            _shelterSlot.Update(st => { st.AddressId = best.id; st.OriginalName = best.name ?? ""; return st; });
        return best;
    }

    // the unit the city generator made from the shelter's own preset, if any
    internal static NewAddress GeneratedShelter()
    {
        foreach (NewAddress address in SodApi.Sod.World.Addresses) {
            if (address == null || address.addressPreset == null) continue;
            // A unit matches if either its preset's object name or its presetName field equals the
            // shelter definition's id; the first match is returned.
            if (address.addressPreset.name == ShelterDef.Id || Native.Get(address.addressPreset, "presetName") as string == ShelterDef.Id)
                return address;
        }
        return null;
    }

    private static int UsableNodes(NewAddress a)
    {
        try {
            // Room sizes are summed over rooms not excluded by NotForPlace; any exception gives 0,
            // which then fails the 8-node minimum.
            return Native.Items(Native.Get(a, "rooms"))
                .Where(r => r != null && !NotForPlace(r))
                .Sum(r => RoomSize(r));
        } catch {
            return 0;
        }
    }

    private static bool IsShelterUnit(NewAddress a, bool strict)
    {
        // Outdoor addresses never qualify; the strict flag is passed on to the vacancy check.
        return (UnityEngine.Object)a != (UnityEngine.Object)null && !a.isOutside && IsVacantCommercial(a, strict);
    }

    // under a roof when most of its first nodes have something overhead
    private static bool Roofed(NewAddress a)
    {
        try {
            // Uses at most 12 nodes that have a known position.
            List<UnityEngine.Vector3> points = Native.Items(Native.Get(a, "nodes"))
                .Select(n => NodePos(n))
                .Where(p => p.HasValue)
                .Select(p => p.Value)
                .Take(12)
                .ToList();
            if (points.Count == 0) return false;
            // A ray is cast straight up for 8 metres from half a metre above each point, against
            // all layers and ignoring triggers. The count needed uses integer division: 12 points
            // need 8 hits, 5 points need 3.
            return points.Count(p => UnityEngine.Physics.Raycast(p + UnityEngine.Vector3.up * 0.5f, UnityEngine.Vector3.up, 8f, -1, UnityEngine.QueryTriggerInteraction.Ignore))
                >= points.Count * 2 / 3;
        } catch {
            return false;
        }
    }
}
