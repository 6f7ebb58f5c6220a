/*
 * Lets the player take over a nearby citizen's life, and serves the shops that go with it. A
 * hotkey runs TryTakeOver, which builds a preview Life with BuildLife and ReadJobInto and asks for
 * confirmation; TakeOver then copies the look and relationships, hides the citizen's body and
 * hands over keys, codes and money. OnLoad wires the settings, the info panel, the Harmony patches
 * and every feature's Declare call, then reapplies a saved life once the "life" data is ready. The
 * shared state is the _life save slot (read through L), _start, _doorsOpenedByUs and _stockInfo,
 * which the shop door tick and the debug lines both use.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;

#nullable enable annotations

using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using BepInEx;
using HarmonyLib;
using SodApi;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;

namespace NewLife;

/// <summary>A second chance, and becoming whoever you like in the city of Red Loop.</summary>
public sealed partial class Plugin : SodPlugin<Plugin>
{
    /// <summary>Unlock the door of every entrance of the address.</summary>
    private void OpenPlaceDoors(NewAddress a)
    {
        // A null address is skipped silently, with nothing logged.
        if (a == null) return;
        int n = 0;
        try
        {
            // Entrances and their doors are read by field name through Native.Get. A failure while
            // enumerating them aborts the whole pass.
            foreach (var e in Native.Items(Native.Get(a, "entrances")))
            {
                var d = Native.Get(e, "door") as Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;
                var door = d == null ? null : d.As<NewDoor>();
                if (door == null) continue;
                // Each door's failure is swallowed on its own, so one bad door does not stop the
                // others; n counts only the unlocks that succeeded.
                try { SodApi.DoorRef.From(door).Unlock(); n++; }
                catch { }
            }
        }
        catch (System.Exception x)
        {
            // This path returns early, so the count line below is not written after an enumeration
            // error.
            Mod.Log.Info("Places: " + a.name + ": doors: " + x.Message);
            return;
        }
        Mod.Log.Info($"Places: {a.name}: {n} doors unlocked");
    }

    private PlaceSpec? PlaceOfWorker(Human? h)
    {
        // Returns the first spec with a real address (id 0 or above) where the human works. Specs
        // inside the shelter are matched against ShelterDef.Id instead of their own def id. A null
        // human gives null.
        return h == null ? null : PlaceSpecs.FirstOrDefault(s => s.AddressId >= 0 &&
            WorksAt(h, s.InShelter ? ShelterDef.Id : s.Def.Id));
    }

    /// <summary>Register the What-do-you-sell line, once, for whoever holds the job.</summary>
    private void DeclareStaffSelling()
    {
        // The line is offered only while the citizen is at work at one of the places and that
        // place's stock holds at least one registered item.
        Sod.Content.Dialog(
            id: "place-buy-talk",
            text: Lang.TL("What do you sell here?"))
            .When(t => t.IsAtWork && PlaceOfWorker(t.Citizen.Native) is { } s
                && StockOf(s).Any(g => g.Item1 != null && g.Item1.IsRegistered))
            .Priority(35)
            .OnChosen(ctx =>
            {
                // The place is looked up again when the line is chosen; if none is found, the
                // conversation simply ends.
                var spec = PlaceOfWorker(ctx.Citizen.Native);
                if (spec == null) { ctx.End(); return; }
                // After the reply, the goods picker is stored in _reopen as a callback rather than
                // opened here.
                ctx.Reply(Lang.T("Have a look – what would you like?")).Then(() =>
                    _reopen = () => ShowStaffGoods(spec)
                ).End();
            });
    }

    /// <summary>One buy per visit conversation: pick an item, pay it now, it is delivered to you.</summary>
    private void ShowStaffGoods(PlaceSpec spec)
    {
        // Nothing opens while another popup is busy.
        if (PopupBusy) return;
        // Stock entries are (item, name, price) tuples. The picker's index i refers back into this
        // same filtered list, so the labels and goods stay aligned.
        var goods = StockOf(spec).Where(g => g.Item1 != null && g.Item1.IsRegistered).ToList();
        if (goods.Count == 0) return;
        PickFrom(Lang.T(spec.Name), Lang.T("What would you like?"),
            goods.Select(g => Lang.F($"{g.Item2} – {g.Item3} Crows")).ToList(), i =>
        {
            // A failed payment returns before anything is given or counted. A failed Give is only
            // logged, and the sale is still counted and announced.
            var (item, name, price) = goods[i];
            if (!Pay(price)) return;
            try { item.Give(); }
            catch (System.Exception x) { Mod.Log.Warning("Places: give: " + x.Message); }
            spec.Sold++;
            Sod.Hud.Notify(Lang.F($"You bought: {name} (−{price} Crows)."), NotifyStyle.Success);
        });
    }

    /// <summary>Keep the shop's doors unlocked while a clerk is at work there, and lock the doors
    /// we unlocked again once nobody serves and the player is not inside.</summary>
    private void PlaceDoorsTick(PlaceSpec s)
    {
        // Only the session authority changes the doors.
        if (!Sod.Session.IsAuthority) return;
        var a = AddressOf(s.AddressId);
        if (a == null) return;
        // ClerkAt returns null when nobody serves there and a non-empty string when a clerk does.
        string? clerk = ClerkAt(a, out _);
        if (clerk != null && clerk.Length == 0) return;       // a private hand is at work – leave it alone
        // When open, every locked door is unlocked. When closed, doors are locked only if this
        // address is in _doorsOpenedByUs and the player is outside, and a door standing open is
        // left as it is.
        bool open = clerk != null;
        bool inside = Sod.Player.Address.IsValid && Sod.Player.Address.Id == a.id;
        // Never lock the doors while the player is still inside.
        if (!open && (!_doorsOpenedByUs.Contains(a.id) || inside)) return;
        try
        {
            foreach (var e in Native.Items(Native.Get(a, "entrances")))
            {
                var d = Native.Get(e, "door") as Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;
                var door = d == null ? null : d.As<NewDoor>();
                if (door == null) continue;
                var ref_ = SodApi.DoorRef.From(door);
                if (open && ref_.IsLocked) ref_.Unlock();
                else if (!open && !ref_.IsLocked && !ref_.IsOpen) ref_.Lock();
            }
            // The record lets later ticks relock only the places this code opened. Removing the id
            // after locking means the lock pass runs once per closing.
            if (open) _doorsOpenedByUs.Add(a.id); else _doorsOpenedByUs.Remove(a.id);
        }
        catch (System.Exception x) { _stockInfo["doors"] = x.Message; }
    }

    // MARK: Debug

    /// <summary>Where are the signs? For every door of every shop, the meshes just above it, each with
    /// its parent chain and mesh name; then the fishing shop's sell window.</summary>
    private string PlaceSignsLine()
    {
        var sb = new StringBuilder();
        try
        {
            // 1. Where are the doors of the shops?
            var boxes = new List<(string spec, UnityEngine.Vector3 at)>();
            // Collects the world position of each shop door, tagged with the spec's def id.
            foreach (var s in PlaceSpecs)
            {
                var a = AddressOf(s.AddressId);
                if (a == null) continue;
                foreach (var e in Native.Items(Native.Get(a, "entrances")))
                {
                    var tr = Native.Get(Native.Get(e, "door"), "transform") as UnityEngine.Transform;
                    if (tr != null) boxes.Add((s.Def.Id, tr.position));
                }
            }
            // 2. Every mesh just above one of those doors, and its parent chain as one name trail.
            var long_ = new Dictionary<string, List<string>>();
            // Scans every MeshRenderer in the scene, so this is only suited to on-demand debug
            // output.
            foreach (var m in UnityEngine.Object.FindObjectsOfType<UnityEngine.MeshRenderer>())
            {
                if (m == null) continue;
                var v = m.transform.position;
                foreach (var (id, at) in boxes)
                {
                    // The window is 1.8 to 9 units above the door and within 10 units
                    // horizontally. For example, a mesh at y 5 over a door at y 1 gives dy 4 and
                    // passes, while one at y 12 is skipped.
                    float dy = v.y - at.y;
                    if (dy < 1.8f || dy > 9f) continue;
                    var d = new UnityEngine.Vector2(v.x - at.x, v.z - at.z);
                    if (d.magnitude > 10f) continue;
                    var tr = m.transform;
                    var p = tr.parent;
                    string mesh = "";
                    try { mesh = m.GetComponent<UnityEngine.MeshFilter>()?.sharedMesh?.name ?? ""; } catch { }
                    string trail = $"{m.gameObject.name} < {p?.name} < {p?.parent?.name} [{mesh}]";
                    if (!long_.TryGetValue(id, out var ch)) long_[id] = ch = new List<string>();
                    // Each mesh is filed under the first door in range only. A repeated trail, or
                    // any trail past 30 for one shop, is dropped.
                    if (ch.Contains(trail) || ch.Count >= 30) break;
                    ch.Add(trail);
                    break;
                }
            }
            foreach (var kv in long_)
                sb.Append($"  over the doors of {kv.Key}: {string.Join(" | ", kv.Value)}\n");

            // 3. The fishing shop's sell window: does it sell, at what value, and which kinds.
            var comp = AddressOf(SpecOf("NewLifeFishingShop")?.AddressId ?? -1)?.company?.preset;
            if (comp != null)
            {
                sb.Append($"  fishing shop sell window: enableSelling {comp.enableSelling}, " +
                          $"sell value ×{Native.Get(comp, "sellValueMultiplier")}, kinds [" +
                          $"{string.Join(", ", Native.Items(Native.Get(comp, "companyCategories")))}]" +
                          $", a fish's retail item {NameOfObj(Native.Get(Sod.Presets.Interactable(AllFish[0].Item?.PresetName ?? ""), "retailItem"))}\n");
            }
        }
        catch (System.Exception x) { sb.Append("  signs: " + x.Message + "\n"); }
        return sb.ToString();
    }

    private string StockLine(PlaceSpec s)
    {
        // Gives an empty string when no buy-window info is recorded for the spec.
        return _stockInfo.TryGetValue(s.Def.Id, out var i) ? ", buy window: " + i : "";
    }

    /// <summary>
    /// Reads the saved slot's current value on every access, so a replaced Life is seen at once.
    /// </summary>
    private Life L => _life.Value;

    /// <summary>Log output reachable from any static hook.</summary>
    internal static void LogInfo(string text) { try { _instance?.Mod.Log.Info(text); } catch { } }

    protected override void OnLoad()
    {
        // Set first so that LogInfo works from static hooks once patches are applied below.
        _instance = this;
        DeclareSettings();
        RegisterHotkeys();

        // The panel receives delegates rather than values, so each refresh reads the current life
        // and settings.
        _panel = new InfoPanel(() => L, () => _corner.Value, () => _panelOffset.Value,
            TaskLines, () => AtWork(L), TodayLines, PartnerLine,
            () => PerkText(L.JobTitle), CreditLine, BusinessLine, SkillRowsForPanel);
        _panelOffset.OnChanged(_ => _panel.Place());
        _showPanel.OnChanged(v => { _panelOpen = v; RefreshPanel(); });
        _corner.OnChanged(_ => _panel.Place());
        // A single one-second tick drives the panel, the detective panel, the staff board, the
        // badge and the work-presence tracking.
        Mod.Ticks.Every(1f, Lang.T("identity panel"), () => { _panel.UpdateLive(); _detPanel?.Update(); StaffBoardTick(); UpdateBadge(); TrackWorkPresence(); });

        // The save slot "life" starts from a fresh Life when nothing is stored.
        _life = Mod.Save.Slot<Life>("life", () => new Life());
        DeclareCoop();
        DeclareCoopLife();
        AvatarOwns = AvatarOwnsPlace;
        DeclareTrespassRule();
        new Harmony("com.alteno.newlife").PatchAll(typeof(Plugin).Assembly);
        DeclareJobs();
        DeclareWorkMarkers();
        DeclareCrimeControl();
        DeclareHomeLife();
        DeclareRomance();
        DeclareMarriage();
        DeclareGuns();
        DeclareStaffAtPost();
        DeclareSocialLife();
        DeclareDetectiveOffices();
        DeclareTestKeys();
        DeclareSecrets();
        DeclareSocialCredit();
        DeclareCreditPerLife();
        DeclareDetective();
        DeclareOffice();
        DeclareBusiness();
        DeclareBusinessExtras();
        DeclareOfficeStaff();
        DeclarePets();
        DeclareTutorial();
        DeclareClientBackup();
        DeclareBurglary();
        DeclareStaffPlaces();

        // Once the saved life is loaded, appearance data is reset, access synced and the panel
        // restored; the rest runs only for an active life.
        WhenDataReady("life", () =>
        {
            Appearance.Forget();
            SyncAccess();
            _panelOpen = _showPanel.Value;
            RefreshPanel();
            if (!L.IsActive) return;
            // The codes are read only when all three are empty, since their concatenation is then
            // empty.
            if (string.IsNullOrEmpty(L.HomeCode + L.WorkCode + L.PersonalCode))
                _life.Update(l =>
                {
                    l.HomeCode = Codes.Read(l.Home.Native, "passcode");
                    l.WorkCode = Codes.Read(l.Work.Native, "passcode");
                    l.PersonalCode = Codes.Read(l.Target.Native, "passcode");
                    return l;
                });
            LogJobSupport();
            // The look, relations and hidden body are reapplied only for a taken-over life, never
            // for the player's own.
            if (!L.Own)
            {
                ApplyLook(L.Target);
                if (L.Target.Native != null) ApplyRelations(L, L.Target.Native);
                HideOriginal(L.Target, true);
            }
            _life.Update(l => l);       // saving re-checks that they exist
            SyncPartnerLike();
            ApplyPerks(announce: false);
            // Secrets are rolled once per life, guarded by SecretsRolled.
            if (!L.SecretsRolled && !L.Own) RollSecrets(L.Target.Native);
            RevealSecrets();
        });

        // World unload resets the owned ids to -1, clears the perk addresses, drops the badge and
        // hides the panel.
        Sod.Game.WorldUnloaded += _ => { Appearance.Forget(); OwnCompanyId = OwnWorkId = OwnHomeId = -1; PerkAddressIds.Clear(); BadgeOnDuty = false; _panel.Hide(); };
        Sod.Time.HourChanged += OnHour;
        // At day change, the daily warning flag and the daily work, secret and credit steps run
        // only while a life is active.
        Sod.Time.DayChanged += _ =>
        {
            if (!L.IsActive) return;
            _life.Update(l => { l.WarnedToday = false; return l; });
            NewWorkDay();
            SecretsNewDay();
            CreditNewDay();
        };
    }

    private void TryTakeOver()
    {
        Mod.Log.Info("Take-over key pressed");
        if (!Sod.Player.IsReady)
        {
            Mod.Log.Info("  player not ready");
            return;
        }
        // A confirmation that is still pending blocks a second popup.
        if (_confirm is { IsDone: false })
        {
            Mod.Log.Info("  a take-over popup is already open");
            return;
        }
        // From the player's own life a take-over is allowed; a borrowed life must be abandoned
        // first.
        if (L.IsActive && !L.Own)
        {
            Mod.Log.Info($"  already living as {L.Name}");
            Sod.Hud.Notify(Lang.F($"You are already living as {L.Name}. Ctrl+Alt+R to abandon it."));
            return;
        }
        // Picks the nearest citizen within _range metres of the player.
        var npc = Sod.World.NearestCitizen(Sod.Player.Position, _range.Value);
        if (npc == null || npc.IsAlive() == false)
        {
            Mod.Log.Info($"  nobody alive within {_range.Value} m");
            Sod.Hud.Notify(Lang.T("Nobody close enough."));
            return;
        }
        // The preview is built at key press; RecallLife only decides whether the title says
        // "again".
        var preview = BuildLife(npc);
        bool again = RecallLife(preview);
        Mod.Log.Info($"  asking to confirm: {preview.Target}");
        _confirm = Sod.Hud.Confirm(
            again ? Lang.F($"Become {preview.Name} again?") : Lang.F($"Take over {preview.Name}?"),
            Describe(preview) + (IsDetective
                ? Lang.T("\n\nThe detective's life waits for you: Ctrl+Alt+R brings you back.") : ""),
            answer =>
        {
            Mod.Log.Info($"  popup answer for {preview.Name}: " + (answer ? Lang.T("take over") : Lang.T("not now")));
            // TakeOver runs only on a yes, with the preview from the key press; it re-checks that
            // the citizen still lives.
            if (answer) TakeOver(preview);
        }, Lang.T("Take over"), Lang.T("Not now"));
    }

    private static string Describe(Life l)
    {
        var sb = new StringBuilder();
        // Work, hours and wage lines appear only for a paid job.
        bool job = IsPaidJob(l.JobTitle);
        sb.AppendLine(Lang.F($"Job: {(l.JobTitle == "unemployed" ? Lang.T("Unemployed") : Format.Job(l.JobTitle))}"));
        sb.AppendLine(Lang.F($"Home: {(l.Home.IsValid ? l.Home.Name : Lang.T("none"))}"));
        if (job)
        {
            sb.AppendLine(Lang.F($"Work: {(l.Work.IsValid ? l.Work.Name : Lang.T("on the street"))}"));
            sb.AppendLine(Lang.F($"Hours: {Format.Hm(l.ShiftStart)} – {Format.Hm(l.ShiftEnd)}, {Format.Days(l.WorkDays)}"));
            sb.AppendLine(Lang.F($"Wage: {l.HourlyWage} Crows per hour at work"));
        }
        sb.AppendLine(Lang.F($"Partner: {(string.IsNullOrEmpty(l.PartnerName) ? Lang.T("none") : l.PartnerName)}"));
        if (PerkText(l.JobTitle).Length > 0) sb.AppendLine(Lang.F($"Perk: {PerkText(l.JobTitle)}"));
        sb.AppendLine();
        sb.AppendLine(Lang.T("You get their look, their keys and codes, and their home and workplace become yours."));
        sb.Append(Lang.T("They disappear until you walk away from this life (Ctrl+Alt+R)."));
        return sb.ToString();
    }

    private void TakeOver(Life life)
    {
        var who = life.Target;
        var npc = who.Native;
        // The citizen may have died or vanished while the popup was open.
        if (npc == null || !npc.IsAlive())
        {
            Sod.Hud.Notify(Lang.F($"{life.Name} is gone."), NotifyStyle.Warning);
            return;
        }
        // Repeats the key-press guard against a borrowed life already being active.
        if (L.IsActive && !L.Own) return;
        // The player's own life is stored in _start right away, so it can be restored later.
        if (L.Own)
        {
            // Remembered there and then, not at some later save.
            var mine = L;
            _start.Update(s => { s.OwnLife = mine; return s; });
            Mod.Log.Info("Start: your own life is kept for when you come back");
        }
        // A non-null result names whoever already lives as this citizen, and that stops the
        // take-over.
        string? taken = ClaimedByOther(who.Id);
        if (taken != null)
        {
            Sod.Hud.Notify(Lang.F($"{taken} is already living as {life.Name}."), NotifyStyle.Warning);
            return;
        }
        // The start day is reset to the day of confirming, not the day of the key press.
        life.StartDay = Sod.Time.Now.DayIndex;
        // The position is captured before the body is deactivated.
        var at = npc.transform.position;

        // Look and relationships BEFORE the body is hidden, so the renders still exist.
        ApplyLook(who);
        ApplyRelations(life, npc);
        HideOriginal(who, true);
        // The player appears where the citizen stood.
        Sod.Player.Teleport(at);

        // Keys and passcodes are given only for a valid home or workplace; the personal passcode
        // is always added.
        if (life.Home.IsValid)
        {
            Sod.Player.AddKey(life.Home);
            Sod.Player.AddPasscode(life.Home);
        }
        if (life.Work.IsValid)
        {
            Sod.Player.AddKey(life.Work);
            Sod.Player.AddPasscode(life.Work);
        }
        Sod.Player.AddPasscode(who);

        if (_takeWallet.Value)
        {
            // The wallet is seeded by citizen id, so taking over the same citizen always gives the
            // same sum. Random.Next excludes its upper bound, so the range is 20 to 150.
            int money = new System.Random(who.Id).Next(20, 151);
            OwnMoney(money);
            Sod.Hud.Notify(Lang.F($"Their wallet held {money} Crows."));
        }

        // Storing the life here is what makes L, the panel and the perks see the new identity.
        _life.Value = life;
        // The start path is set to "life" only when none was chosen yet.
        if (_start.Value.Path.Length == 0) _start.Update(s => { s.Path = "life"; return s; });

        // These run after _life is set, so they read the new life.
        SyncAccess();
        ApplyPerks(announce: true);
        SyncPartnerLike();
        RollSecrets(npc);
        EnterLifeCredit(npc);
        Mod.Log.Info($"Took over {life.Name}" + (life.PartnerBirthday.Length > 0
            ? Lang.F($" (partner's birthday as stored: '{life.PartnerBirthday}')") : ""));
        LogJobSupport();
        Sod.Hud.Notify(Lang.F($"You are now {life.Name}. Their home and workplace are yours."), NotifyStyle.Success);
        _panelOpen = true;
        RefreshPanel();
    }

    // MARK: Reading people

    private Life BuildLife(Human npc)
    {
        // The wage starts at the fallback setting; ReadJobInto overrides it when a salary is
        // found.
        var life = new Life
        {
            Target = npc.Ref(),
            Name = npc.DisplayName(),
            Home = npc.Home(),
            Work = npc.Workplace(),
            StartDay = Sod.Time.Now.DayIndex,
            HourlyWage = _fallbackWage.Value,
        };
        ReadJobInto(npc, life);
        FindStallFor(life, npc);
        // FindStallFor may set Work first. Then: no workplace and no known job gives "unemployed",
        // any spelling that normalises to unemployed becomes the canonical form, and an empty
        // title becomes "worker".
        if (!life.Work.IsValid && FindJob(life.JobTitle) == null) life.JobTitle = "unemployed";
        if (Norm(life.JobTitle) == "unemployed") life.JobTitle = "unemployed";
        if (string.IsNullOrEmpty(life.JobTitle)) life.JobTitle = "worker";
        // The partner and their birthday are read by field name; a missing birthday is stored as
        // an empty string.
        var partner = Native.Get(npc, "partner") as Human;
        if (partner != null)
        {
            life.Partner = partner.Ref();
            life.PartnerName = partner.DisplayName();
            life.PartnerBirthday = Native.Get(partner, "birthday")?.ToString() ?? "";
        }
        life.HomeCode = Codes.Read(life.Home.Native, "passcode");
        life.WorkCode = Codes.Read(life.Work.Native, "passcode");
        life.PersonalCode = Codes.Read(npc, "passcode");
        Mod.Log.Info($"Read life of {life.Name}: {life.JobTitle} {life.ShiftStart:0.#}-{life.ShiftEnd:0.#} " +
                     Lang.F($"[{string.Join(",", life.WorkDays)}], {life.HourlyWage}/h, home {life.Home}, work {life.Work}"));
        return life;
    }

    private void ReadJobInto(Human npc, Life life)
    {
        try
        {
            // Any failure while reading is logged as a warning, and the life keeps its defaults.
            var job = npc.job;
            if (job != null && job.preset != null)
            {
                life.JobTitle = job.preset != null ? job.preset.name : "";
                life.ShiftStart = job.startTimeDecimalHour;
                life.ShiftEnd = job.endTimeDecialHour;
                foreach (var d in job.workDaysList) life.WorkDays.Add(d.ToString());

                // salary is in thousands a year; a figure of 1000 or more is taken as already whole.
                // The year then becomes an hourly wage at 2000 hours a year: 40 a year → 20/h.
                if (Native.TryFloat(job, "salary", out float salary) && salary > 0)
                {
                    // Worked through: salary 300 gives 300000, which is capped to 250000 and
                    // becomes 125/h; salary 0.5 gives 500, which rounds to 0 and is raised to 1.
                    float year = salary < 1000 ? salary * 1000 : salary;
                    year = System.Math.Min(year, 250000);     // ~125/h is the ceiling
                    life.HourlyWage = System.Math.Max(1, (int)System.Math.Round(year / 2000.0));
                    Mod.Log.Info($"  salary field = {salary} → {year:0} a year → {life.HourlyWage}/h");
                }
            }
        }
        catch (System.Exception x)
        {
            Mod.Log.Warning("Could not read the job of " + life.Name + ": " + x.Message);
        }
    }

    // MARK: Looks

    private void ApplyLook(CitizenRef from)
    {
        // With look copying turned off, the player keeps their own appearance.
        if (!_copyLook.Value) return;
        var npc = from.Native;
        if (npc == null || Sod.Player.Native == null) return;
        // CopyTo returns a summary of what it copied, and that summary is logged.
        string done = Appearance.CopyTo(npc, Sod.Player.Native);
        Mod.Log.Info("Appearance: " + done);
    }

    // MARK: Standing

    private void ApplyRelations(Life life, Human npc)
    {
        if (!_relations.Value || Sod.Player.Native == null) return;
        var partner = life.Partner.IsValid ? life.Partner.Native : null;
        // Keep at most one undo line per person.
        var undos = Relationships.Apply(npc, Sod.Player.Native, partner, true, out var said);
        // Only the first undo entry for each human is kept, so reapplying after a load does not
        // overwrite the values stored before the first change.
        foreach (var undo in undos)
            if (!life.Trust.Exists(t => t.HumanId == undo.HumanId)) life.Trust.Add(undo);
        Mod.Log.Info("Relationships: " + said);
        // Learn the names of everyone whose trust was changed, and of the partner.
        Mod.Log.Info("Names: " + Relationships.LearnNames(life.Trust.Select(t => t.HumanId).Append(life.Partner.Id)));
        // Access is synced again because the relationships have changed.
        SyncAccess();
    }

    private void HideOriginal(CitizenRef who, bool hide)
    {
        var npc = who.Native;
        // A missing citizen is logged as a warning, and nothing is changed.
        if (npc == null) { Mod.Log.Warning($"Cannot find {who} to {(hide ? "hide" : "restore")}"); return; }
        // Hiding deactivates the citizen's whole GameObject; restoring reactivates it.
        npc.gameObject.SetActive(!hide);
    }
}
