using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using SodApi;
using UnityEngine;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    // -- Work for the agency: your assistant and the client game in the office -----

    private void DeclareAgencyWork()
    {
        // Your assistant watches the address behind this door.
        Sod.Content.Action("assistant-watch", Lang.TL("Have your assistant watch this address"))
            .Targets(ActionTargets.Doors)
            .Priority(2)
            .When(t => HasOffice && Assistants().Any() && OtherSide(t.Door) != null)
            .Long(1, Lang.TL("Giving instructions"))
            .OnCompleted(ctx => AssignWatch(OtherSide(((ActionTarget)ctx).Door)));

        // The corkboard in the office opens the agency window.
        Sod.Content.Action("client-board", Lang.TL("Agency: requests, cases, staff"))
            .Targets(ActionTargets.Furniture | ActionTargets.Items | ActionTargets.Other)
            .Priority(7)
            .When(t => HasOffice && t.Address == _office.Value.Unit &&
                       (MatchesWords(t.PresetName, CorkboardWords) ||
                        MatchesWords(t.PresetName, "companyroster", "roster")))
            .Long(1, Lang.TL("Reading the notes"))
            .OnCompleted(_ => OpenAgencyWindow("requests"));

        // The request on its note.
        Sod.Content.Action("client-note", Lang.TL("Read the client's request"))
            .Targets(ActionTargets.Furniture | ActionTargets.Items | ActionTargets.Other)
            .Priority(9)
            .When(t => HasOffice && t.Item.IsValid && _office.Value.Offers.Any(c => c.NoteId == t.Item.Id))
            .Long(1, Lang.TL("Reading"))
            .OnCompleted(ctx =>
            {
                // The offer may have been taken or dropped while the note was being read, so a
                // missing one is skipped.
                var c = _office.Value.Offers.FirstOrDefault(x => x.NoteId == ((ActionTarget)ctx).Item.Id);
                if (c is not null) ShowOffer(c);
            });

        // Find / Kidnap / Burglary: confirm the person the client is after.
        Sod.Content.Action("client-find", Lang.TL("Confirm: this is who the client is looking for"))
            .Targets(ActionTargets.Citizens)
            .Priority(8)
            .When(t => t.Citizen.IsValid && OpenCases().Any(c => (c.Kind == "find" || c.Kind == "kidnap" || c.Kind == "burglary") && c.TargetId == t.Citizen.Id))
            .Long(2, Lang.TL("Taking a good look"))
            .OnCompleted(ctx =>
            {
                // The open cases are searched again on completion, because the case may have
                // closed during the two-hour action.
                var c = OpenCases().FirstOrDefault(x => (x.Kind == "find" || x.Kind == "kidnap" || x.Kind == "burglary") && x.TargetId == ((ActionTarget)ctx).Citizen.Id);
                if (c is null) return;
                // A burglary is not solved here; catching the thief decides it.
                if (c.Kind == "burglary") { CatchThief(c); return; }  // catching the thief is its own errand
                SolveCase(c, Lang.F($"You found {c.TargetName}."), null);
            });

        // "Ask about X": anyone but the person in question can be asked.
        Sod.Content.Action("client-ask", Lang.TL("Ask about someone (client request)"))
            .Targets(ActionTargets.Citizens)
            .Priority(3)
            .When(t => !DialogsOn && t.Citizen.IsValid && OpenCases().Any(c => c.Kind == "ask" && c.TargetId != t.Citizen.Id))
            .Long(3, Lang.TL("Asking around"))
            .OnCompleted(ctx => AskAround(((ActionTarget)ctx).Citizen));

        // Return the client's lost item when it turns up somewhere.
        Sod.Content.Action("client-item", Lang.TL("This is the client's lost item"))
            .Targets(ActionTargets.Furniture)
            .Priority(9)
            .When(t => HasOffice && t.Address.IsValid && OpenCases().Any(c => c.Kind == "item" && c.AddressId == t.Address.Id && c.ItemPreset == t.PresetName))
            .Long(2, Lang.TL("Checking it"))
            .OnCompleted(ctx =>
            {
                var here = Sod.Player.Address;
                // The case is found by the player's current address, not by the furniture's
                // preset. With no valid player address nothing is solved.
                var c = OpenCases().FirstOrDefault(x => x.Kind == "item" && here.IsValid && x.AddressId == here.Id);
                if (c is not null)
                    SolveCase(c, Lang.F($"You found {c.ClientName}'s {c.ItemName}."), null);
            });

        // Your people do the other half of the job: they watch addresses and follow people around.
        DeclareTailing();
        DeclareAgencyTalk();
        DeclareAgencyWindow();
        DeclareAgencyComputer();
        DeclareOfficeDoors();
        DeclareOfficeMap();
        DeclareOfficeKind();
        DeclareCaseObjectives();
        DeclareAgencyLife();
        DeclareCameras();
        Sod.Game.WorldUnloaded += _ => _computersDone = false;

        // Notes on the boards: their card text is kept up to date.
        Mod.Ticks.Every(0.25, Lang.T("note card text"), NoteCardTick);
        DeclareCaseBoardEvents();

        Sod.Time.DayChanged += _ =>
        {
            // A new day resets the request intake.
            if (HasOffice && AgencyRunsHere) _office.Update(o => { o.OffersDay = -1; return o; });
        };
        WhenDataReady("agency", () =>
        {
            // Staff without a fair wage take their daily wage as the fair one.
            if (!HasOffice) return;
            // A fair wage of zero or less counts as unset.
            var raw = _office.Value.Staff.Where(x => x.FairWage <= 0).ToList();
            if (raw.Count > 0) _office.Update(o => { foreach (var s in raw) s.FairWage = s.DailyWage; return o; });

            // Anyone with a role is kept on as staff.
            var fix = _office.Value.Staff.Where(x => x.Role.Length > 0 && x.Status != "staff").ToList();
            // Nothing was changed, so nothing is logged.
            if (fix.Count == 0) return;
            // Unpaid days are cleared along with the status, so a kept-on member starts with no
            // arrears.
            _office.Update(o => { foreach (var s in fix) { s.Status = "staff"; s.UnpaidDays = 0; } return o; });
            Mod.Log.Info("Agency: kept on " + string.Join(", ", fix.Select(s => s.Name)) + " (they have a role)");
        });

        // The guards report every morning at seven.
        Sod.Time.HourChanged += t => { if (t.Current.Hour == 7 && AgencyRunsHere) GuardMorningReport(); };
        // The agency's regular work.
        Mod.Ticks.Every(2, Lang.T("agency work"), AgencyTick);
    }

    /// <summary>The agency's section of the dump.</summary>
    private string DumpAgency()
    {
        var sb = new StringBuilder("== Agency work\n");
        // Without an office the section is just this one line.
        if (!HasOffice) return sb.AppendLine("  no office").ToString();
        foreach (var s in _office.Value.Staff.Where(x => x.Role.Length > 0))
            sb.AppendLine($"  {s.Name}: {s.Role}, {s.Status}, hours {s.Hours}, on duty now {OnDuty(s, Sod.Time.Now.Hour)}"
                          + (s.Role == "assistant" ? $", watching {(s.WatchAddressId >= 0 ? s.WatchName : "-")}, tailing {(s.TailId >= 0 ? $"{s.TailName} (last at {s.TailWhere})" : "-")}" : "")
                          + $", mood {s.Mood} ({MoodName(s.Mood)}), wage {s.DailyWage} (fair {Fair(s)}), {s.Log?.Count ?? 0} notes");
        // These counts include only staff-status members, while the lines above list everyone with
        // a role.
        sb.AppendLine($"  assistants on staff: {Assistants().Count()}, guards on staff: {Guards().Count()}");
        sb.AppendLine($"  {RepLine()}, level {RepLevel(Rep)}: {OffersPerDay} requests a day, {MaxOpen} open at most, pay x{PayFactor:0.0}, kinds {string.Join("/", UnlockedKinds())}");
        sb.AppendLine($"  offers day {_office.Value.OffersDay}, offers {_office.Value.Offers.Count} ({string.Join(", ", _office.Value.Offers.Select(CaseShort))}), solved {_office.Value.CasesSolved}, failed {_office.Value.CasesFailed}");
        foreach (var c in _office.Value.Cases)
            sb.AppendLine($"  case {CaseShort(c)}: {c.Status}, {c.Reward} Crows, due minute {c.Deadline}"
                          + (c.Kind == "item" ? $", item preset {c.ItemPreset} at #{c.AddressId}" : "")
                          + (c.Kind == "background" ? $", home #{c.HomeId} seen {c.SeenHome}, work #{c.WorkId} seen {c.SeenWork}" : "")
                          + (c.AssistantId >= 0 ? $", assistant #{c.AssistantId}" : ""));
        // Paper notes: free slots on the office boards and the note preset we copy.
        try
        {
            var slots = FreeNoteSlots();
            // Native lookups here can throw. The error text goes into the dump and the sections
            // after it still run.
            sb.AppendLine($"  free note slots: {slots.Count} ({string.Join(", ", slots.Select(x => Native.Get(ValueOfType(x.Item1, GameType("FurniturePreset")), "name")).Distinct())}); note preset {(NotePreset() is { } np ? Native.Get(np, "name") : "<none>")}; pinned notes {string.Join(", ", _office.Value.NoteIds)}");
            // Every sub-object an office board carries, so free-slot detection can match real preset names.
            foreach (var f in OfficeFurniture(new List<object?>()))
            {
                var names = Native.Items(Native.Get(ValueOfType(f, GameType("FurniturePreset")), "subObjects"))
                    .Select(x => Native.Get(Native.Get(x, "preset"), "name") as string).Distinct().ToList();
                // Only furniture whose preset name contains "board", in any case, is listed.
                if ((Native.Get(ValueOfType(f, GameType("FurniturePreset")), "name") as string ?? "").IndexOf("board", StringComparison.OrdinalIgnoreCase) >= 0)
                    sb.AppendLine($"    {Native.Get(ValueOfType(f, GameType("FurniturePreset")), "name")} slots: {string.Join(", ", names)}");
            }
        }
        catch (Exception e) { sb.AppendLine("  notes: <" + e.Message + ">"); }

        // What the office's boards are made of — the board action list is matched on these names.
        var boards = Sod.World.InteractablesIn(_office.Value.Unit).Select(x => x.PresetName()).Distinct()
            .Where(n => MatchesWords(n, CorkboardWords)).ToList();
        // No matching object means the board action's condition cannot be met in this office.
        sb.AppendLine($"  corkboard objects in the office: {(boards.Count > 0 ? string.Join(", ", boards) : "<none – the board action may not show>")}");
        return sb.ToString();
    }

    /// <summary>Whether a board's sub-object is a place a note can be pinned.</summary>
    private static bool IsNoteSlot(object sub)
    {
        // A sub-object without a preset name is never a slot.
        var name = Native.Get(Native.Get(sub, "preset"), "name") as string ?? "";
        // Any of the three words matches, ignoring case, so "PinnedNote" qualifies.
        return name.IndexOf("note", StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("pinned", StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("corkboard", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Note slots on the office furniture that nothing occupies yet, corkboards first.</summary>
    private List<(object, object)> FreeNoteSlots()
    {
        // Interactables without furniture or a sub-object cannot occupy a slot and are dropped.
        var taken = Sod.World.InteractablesIn(_office.Value.Unit).Cast<object>().ToList()
            .Select(i => (FurnitureOf(i), Native.Get(i, "subObject")))
            .Where(x => x.Item1 != null && x.Item2 != null)
            .ToList();
        var free = new List<(object, object)>();
        var furniture = OfficeFurniture(new List<object?>())
            .OrderByDescending(f => (Native.Get(ValueOfType(f, GameType("FurniturePreset")), "name") as string ?? "").IndexOf("Corkboard", StringComparison.OrdinalIgnoreCase) >= 0);
        foreach (var f in furniture)
        {
            foreach (var sub in Native.Items(Native.Get(ValueOfType(f, GameType("FurniturePreset")), "subObjects")).Where(IsNoteSlot))
            {
                // A slot counts as taken only when an interactable sits on that same furniture and
                // that same sub-object.
                if (!taken.Any(t => SameNative(t.Item1, f) && SameNative(t.Item2, sub)))
                    free.Add((f, sub));
            }
        }
        return free;
    }

    /// <summary>The preset new request notes are made from: the mod's own notes first, else a note found in the office.</summary>
    private object? NotePreset()
    {
        // A null setting counts as on. The mod's job note is used only once its material exists.
        if (_jobNotes is null || _jobNotes.Value)
        {
            if (_requestJobNote is not null && _requestJobNote.IsRegistered && _requestJobNote.Preset != null && JobNoteMaterial() != null)
                return _requestJobNote.Preset;
        }
        if (_requestNote is not null && _requestNote.IsRegistered && _requestNote.Preset != null)
            return _requestNote.Preset;
        // Once a note preset has been found in the office, it is reused without scanning again.
        if (_notePreset != null) return _notePreset;

        foreach (var i in Sod.World.InteractablesIn(_office.Value.Unit))
        {
            var name = i.PresetName() ?? "";
            if (name == "Note" || name == "PinnedNote" || name.EndsWith("Note"))
            {
                _notePreset = Native.Get(i, "preset");
                // A note whose preset reads null does not end the search, so later notes are still
                // tried.
                if (_notePreset != null) break;
            }
        }
        return _notePreset;
    }

    /// <summary>Names a pinned note after its request, once per note.</summary>
    private void LabelNote(object? note, ClientCase c)
    {
        if (note == null) return;
        var id = Native.Get(note, "id") is int n ? n : -1;
        // Each note id is labelled only once. Notes without an int id all share -1, so only the
        // first of them gets a label.
        if (!_labelled.Add(id)) return;

        var label = Lang.F($"Client request: {CaseShort(c)} – {c.Reward} Crows");
        try
        {
            Native.Set(note, "name", label);
            var evidence = Native.Get(note, "evidence");
            // The evidence carries its own name, so it is renamed as well when present.
            if (evidence != null) Native.Set(evidence, "name", label);
            WriteNoteText(note, c);
            // The log shows the names read back after setting them.
            Mod.Log.Info($"Clients: note {id} labelled – reads back \"{Native.Get(note, "name")}\" / evidence \"{Native.Get(evidence, "name")}\"");
        }
        catch (Exception e)
        {
            Mod.Log.Info($"Clients: couldn't label note {id}: {e.Message}");
        }
    }

    /// <summary>One pinned note per offered request on the office boards: a missing note is pinned
    /// into a free slot and labelled, a note whose request is no longer offered comes down. If the
    /// game won't make a note, no more are tried this session.</summary>
    private void SyncNotes()
    {
        if (!HasOffice || _notesFailed) return;
        try
        {
            foreach (int id in _office.Value.NoteIds.Where(id => !_office.Value.Offers.Any(c => c.NoteId == id)).ToList())
            {
                var old = FindPhoto(id);
                if (old != null) CallFirst(old, new[] { "SafeDelete", "Delete" }, null);
                _office.Update(o => { o.NoteIds.Remove(id); return o; });
            }
            foreach (var c in _office.Value.Offers.Where(c => c.NoteId < 0 || NoteGone(c)).ToList())
            {
                var slots = FreeNoteSlots();
                var preset = NotePreset();
                if (slots.Count == 0 || preset == null) return;
                var into = new Dictionary<Type, object> { [GameType("FurnitureLocation")] = slots[0].Item1, [slots[0].Item2.GetType()] = slots[0].Item2 };
                var note = Create("CreateFurnitureSpawnedInteractable", preset, (c.ClientId >= 0 ? ((CitizenRef)c.ClientId).Native : null) ?? Player.Instance, Vector3.zero, Vector3.zero, into);
                if (note == null) { _notesFailed = true; return; }
                CallFirst(note, new[] { "LoadInteractableToWorld" }, "spawnedObject");
                int nid = Native.Get(note, "id") is int i ? i : -1;
                _office.Update(o => { c.NoteId = nid; if (!o.NoteIds.Contains(nid)) o.NoteIds.Add(nid); return o; });
                LabelNote(note, c);
            }
        }
        catch (Exception e) { _notesFailed = true; Mod.Log.Warning("Clients: notes failed: " + e.Message); }
    }

    /// <summary>Start and end hour of a staff member's shift, from hours like "9:00–17:00".</summary>
    private static (int Start, int End) ShiftOf(StaffMember s)
    {
        try
        {
            // Both the en dash and a plain hyphen split the hours. Only the part before each ':'
            // counts, so "9:30–17:45" gives (9, 17).
            var parts = (s.Hours ?? "").Split('–', '-');
            if (parts.Length >= 2)
                return (int.Parse(parts[0].Trim().Split(':')[0]) % 24, int.Parse(parts[1].Trim().Split(':')[0]) % 24);
        }
        catch
        {
            // Unreadable hours fall back to the default shift.
        }
        // Reached when the hours are null, have no separator, or fail to parse.
        return (HireStart, HireEnd);
    }

    private static bool OnDuty(StaffMember s, int hour)
    {
        var (start, end) = ShiftOf(s);
        // Equal start and end means on duty all day, e.g. "0:00–24:00", because 24 % 24 gives 0.
        if (start == end) return true;
        // A shift that passes midnight wraps around. For 22–6, hours 22, 23 and 0 to 5 are on duty
        // and 6 is not. Otherwise the end hour itself is off duty, so 9–17 covers 9 through 16.
        return start < end ? hour >= start && hour < end : hour >= start || hour < end;
    }

    /// <summary>Adds a line to a staff member's notes, keeping the last 30.</summary>
    private static void AddLog(StaffMember s, string line)
    {
        s.Log ??= new List<string>();
        s.Log.Add(line);
        // Drops the oldest lines. With 33 lines, the first 3 go and 30 remain.
        if (s.Log.Count > LogMax) s.Log.RemoveRange(0, s.Log.Count - LogMax);
    }

    /// <summary>
    /// Zero-padded, so 7:05 shows as "07:05".
    /// </summary>
    private static string Clock() => $"{Sod.Time.Now.Hour:00}:{Sod.Time.Now.Minute:00}";

    /// <summary>
    /// Only members whose status is "staff" count. A role alone is not enough.
    /// </summary>
    private IEnumerable<StaffMember> Assistants() =>
        _office.Value.Staff.Where(s => s.Status == "staff" && s.Role == "assistant");

    private IEnumerable<StaffMember> Guards() =>
        _office.Value.Staff.Where(s => s.Status == "staff" && s.Role == "guard");
}
