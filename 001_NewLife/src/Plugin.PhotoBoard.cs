using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using SodApi;
using UnityEngine;

namespace NewLife;

public sealed partial class Plugin
{
    // ----- put a photo on the board --------------------------------------------
    // Puts a person's photo into the first free slot of the office's photo board.
    // If the game won't make one, no more are tried this session.
    bool PutUpPhoto(Human person)
    {
        if (person == null || !HasOffice || _slotFailed) return false;
        try
        {
            // Copy the preset from a photo already in the office, or the one used last time.
            var photos = OfficePhotos();
            // The preset comes from the first office photo that has one, or else from the preset
            // kept from the last call. Keeping it lets a photo still be made after every office
            // photo is gone.
            var basePreset = photos.Select(p => Native.Get(p, "preset")).FirstOrDefault(x => x != null) ?? _photoPreset;
            if (basePreset == null) { Mod.Log.Warning("Photos: no photo in the office to copy from"); return false; }
            _photoPreset = basePreset;

            var (board, vacant, cap) = BoardSlots(photos);
            if (board == null) { Mod.Log.Warning("Photos: no photo board found in the office"); return false; }
            if (vacant.Count == 0) { Mod.Log.Info($"Photos: the board is full ({cap} slots) – no photo for {person.DisplayName()}"); return false; }
            // Create fills each parameter whose type can take one of these keys. The board goes to
            // the FurnitureLocation parameter and the first free slot to a parameter of that
            // slot's own runtime type.
            var into = new Dictionary<Type, object> { [GameType("FurnitureLocation")] = board, [vacant[0].GetType()] = vacant[0] };

            var created = Create("CreateFurnitureSpawnedInteractable", basePreset, person, Vector3.zero, Vector3.zero, into);
            // Setting _slotFailed stops every later PutUpPhoto call this session at its first
            // check.
            if (created == null) { _slotFailed = true; return false; }
            // Build the world model, the way the creator does after constructing one.
            CallFirst(created, new[] { "LoadInteractableToWorld" }, "spawnedObject");
            var id = Native.Get(created, "id") is int i ? i : -1;
            // The id is recorded before the office check. A photo whose delete fails below still
            // counts as ours when RemoveStrayPhotos runs.
            _office.Update(o => { if (!o.MadePhotos.Contains(id)) o.MadePhotos.Add(id); return o; });

            if (FindPhoto(id) == null)
            {
                // Not in the office: delete it again rather than leave it lying elsewhere
                // in the city. No more tries this session.
                Mod.Log.Warning($"Photos: {person.DisplayName()}'s photo {id} is not in the office – removed again, no more photos this session");
                CallFirst(created, new[] { "SafeDelete", "Delete" });
                _slotFailed = true;
                return false;
            }
            // One is subtracted because the first free slot was just filled. With 3 of 8 slots
            // free before, this logs "2 of 8 slots left".
            Mod.Log.Info($"Photos: {person.DisplayName()} in a board slot at {Native.Get(created, "wPos")} ({vacant.Count - 1} of {cap} slots left)");
            return true;
        }
        catch (Exception e)
        {
            Mod.Log.Warning("Photos: put up failed: " + e.Message);
            return false;
        }
    }

    // ----- loose photos left behind ---------------------------------------------
    // A photo that never got into a furniture slot stays in the city's object lists.
    // Once a session, remove the loose ones that are ours: made by us, or belonging to
    // the player, the staff or the dismissed.
    void RemoveStrayPhotos()
    {
        // The flag is set before the try block, so a check that throws is not repeated this
        // session.
        if (_straysChecked) return;
        _straysChecked = true;
        try
        {
            var city = GameType("CityData")?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            var it = GameType("Interactable");
            // This searches every property of the city instance, public or not, that is a List of
            // Interactable. The same object may appear in several of these lists.
            var lists = city?.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                           .Where(p => p.PropertyType.IsGenericType && p.PropertyType.Name == "List`1" && p.PropertyType.GetGenericArguments()[0] == it)
                           .ToList();
            if (lists == null || lists.Count == 0) { Mod.Log.Info("Photos: no city-wide object list found – strays not checked"); return; }

            var spawned = new HashSet<int>();
            var mine = new HashSet<int>(_office.Value.MadePhotos);
            // Your own people: the player, your staff and those you dismissed.
            var mineToo = new HashSet<int>(_office.Value.Staff.Select(s => s.CitizenId).Concat(_office.Value.Dismissed));
            if (Player.Instance != null) mineToo.Add(Player.Instance.humanID);
            int removed = 0, examined = 0;
            foreach (var list in lists)
            foreach (var it2 in Native.Items(list.GetValue(city)))
            {
                examined++;
                // Only objects whose preset is named PhotoSlotDefault are considered. Everything
                // else is counted as examined and skipped.
                if (it2 is not Interactable x || x.preset == null || x.preset.name != PhotoSlotDefault) continue;
                if (!spawned.Add(x.id)) continue;            // same object listed twice – count it once
                if (FurnitureOf(x) != null) continue;        // a photo in a furniture slot
                var owner = x.belongsTo != null ? x.belongsTo.humanID : -1;
                // A photo is ours if we made it or if its owner is the player, a staff member or
                // someone dismissed.
                if (!mine.Contains(x.id) && !mineToo.Contains(owner)) continue;
                if (Native.Get(x, "inInventory") is bool held && held) continue; // someone is carrying it
                // The count goes up only when one of the delete methods ran without throwing.
                if (CallFirst(x, new[] { "SafeDelete", "Delete" }) != null) removed++;
            }
            Mod.Log.Info($"Photos: stray check – {removed} loose photos removed ({examined} objects in {string.Join(", ", lists.Select(l => l.Name))})");
        }
        catch (Exception e) { Mod.Log.Warning("Photos: stray check failed: " + e.Message); }
    }

    // ----- generic game-world reading ------------------------------------------------------
    private static Type GameType(string name) =>
        GameTypes().FirstOrDefault(t => t.Name == name);

    // Calls one of the game's factory methods by reflection, the overload with the most
    // parameters first, until one returns an object. Arguments are filled by kind: the
    // given values by type, the preset, the Human, a zero vector, and anything else with
    // its default or a new instance (an il2cpp List comes back empty, ready to use).
    private object Create(string method, object preset, Human person, Vector3 pos, Vector3 rot,
                          Dictionary<Type, object> over)
    {
        var creator = GameType("InteractableCreator");
        var instance = creator?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
        if (instance == null) { Mod.Log.Warning("Photos: InteractableCreator.Instance not found"); return null; }
        // Overloads are tried from most to fewest parameters. A call that returns null or throws
        // moves on to the next overload.
        foreach (var m in creator.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                     .Where(m => m.Name == method).OrderByDescending(m => m.GetParameters().Length))
        {
            var ps = m.GetParameters();
            var args = new object[ps.Length];
            var log = new List<string>();
            for (int i = 0; i < ps.Length; i++)
            {
                var p = ps[i]; var nm = p.Name.ToLowerInvariant(); var pt = p.ParameterType;
                // The given values by their type first.
                var match = over.FirstOrDefault(kv => kv.Key != null && pt.IsAssignableFrom(kv.Key));
                // Parameters typed as object get null, because the preset and any other value
                // would otherwise fit them.
                var untyped = pt == typeof(object) || pt.FullName == "Il2CppSystem.Object";
                args[i] = match.Key != null ? match.Value
                    : untyped ? null
                    : pt.IsInstanceOfType(preset) ? preset
                    : typeof(Human).IsAssignableFrom(pt) ? (object)person                 // the owner
                    : pt == typeof(Vector3) ? (nm.Contains("euler") || nm.Contains("rot") ? rot : pos)
                    : pt == typeof(string) ? (p.HasDefaultValue ? p.DefaultValue : "")
                    : p.HasDefaultValue ? p.DefaultValue
                    : pt.IsValueType ? Activator.CreateInstance(pt)
                    : pt.Name == "List`1" ? TryNew(pt) : null;
                log.Add(p.Name + "=" + (args[i] is Human h ? h.DisplayName() : args[i] == null ? "null" : args[i].GetType().Name));
            }
            try
            {
                var r = m.Invoke(instance, args);
                Mod.Log.Info($"Photos: {method}({string.Join(", ", log)}) → {(r == null ? "null" : "photo " + Native.Get(r, "id"))}");
                if (r != null) return r;
            }
            catch (Exception e) { Mod.Log.Warning($"Photos: {method}({string.Join(", ", log)}) failed: {(e.InnerException ?? e).Message}"); }
        }
        return null;

        static object TryNew(Type type)
        {
            try { return Activator.CreateInstance(type); } catch { return null; }
        }
    }

    // The first non-null property of a given type on an object (e.g. a preset on furniture).
    static object ValueOfType(object obj, Type type)
    {
        if (obj == null || type == null) return null;
        // Indexers are skipped, and getters that throw are ignored.
        foreach (var p in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
            if (type.IsAssignableFrom(p.PropertyType) && p.GetIndexParameters().Length == 0)
                try { var v = p.GetValue(obj); if (v != null) return v; } catch { }
        return null;
    }

    /// <summary>Call the first public method with one of these names that succeeds,
    /// its arguments filled with their defaults, skipping it all when a named property
    /// already has a value. Returns the name it called.</summary>
    string CallFirst(object obj, string[] names, string onlyIfNull = null)
    {
        if (obj == null) return null;
        // When this returns null, it can mean the call was skipped, obj was null, or every method
        // failed.
        if (onlyIfNull != null && Native.Get(obj, onlyIfNull) != null) return null;
        foreach (var nm in names)
            foreach (var m in obj.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(m => m.Name == nm).OrderBy(m => m.GetParameters().Length))
            {
                var args = m.GetParameters().Select(p => p.HasDefaultValue ? p.DefaultValue : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null)).ToArray();
                try { m.Invoke(obj, args); Mod.Log.Info($"Photos: {obj.GetType().Name}.{nm}({string.Join(", ", args.Select(a => a?.ToString() ?? "null"))}) ok"); return nm; }
                catch (Exception e) { Mod.Log.Warning("Photos: " + nm + " failed: " + (e.InnerException ?? e).Message); }
            }
        return null;
    }

    // ----- diagnostics ----------------------------------------------------------
    string DumpPhotos()
    {
        var sb = new System.Text.StringBuilder("== Photos\n");
        if (!HasOffice) return sb.AppendLine("  no office").ToString();
        try
        {
            var photos = OfficePhotos();
            var (board, vacant, cap) = BoardSlots(photos);
            sb.AppendLine($"  roster at {Native.Get(SodApi.Sod.World.InteractablesIn(_office.Value.Unit).FirstOrDefault(x => x.PresetName() == "CompanyRoster"), "wPos")}; photo board {(board == null ? "<none>" : Native.Get(ValueOfType(board, GameType("FurniturePreset")), "name"))}");
            sb.AppendLine($"  photo slot class '{_office.Value.PhotoSlotClass}': {cap} slots, {vacant.Count} free; your photo {_office.Value.MyPhotoId}");
            // At most 40 slots are listed, to keep the dump short.
            foreach (var sub in Native.Items(Native.Get(ValueOfType(board, GameType("FurniturePreset")), "subObjects")).Take(40))
                sb.AppendLine($"    slot {Native.Get(Native.Get(sub, "preset"), "name")} at {Native.Get(sub, "localPos")}");
            foreach (var p in photos)
                sb.AppendLine($"  photo {Native.Get(p, "id")}: {(Native.Get(p, "belongsTo") as Human)?.DisplayName() ?? "nobody"} at {Native.Get(p, "wPos")}, {(SameNative(FurnitureOf(p), board) ? "in slot " + Native.Get(Native.Get(p, "subObject"), "localPos") : FurnitureOf(p) != null ? "on other furniture" : "loose (no slot)")}, spawned {Native.Get(p, "spawnedObject") != null}");
            sb.AppendLine($"  office furniture: {string.Join(", ", OfficeFurniture(photos).Select(f => Native.Get(ValueOfType(f, GameType("FurniturePreset")), "name")).Distinct().Take(40))}");
        }
        catch (Exception e) { sb.AppendLine("  <" + e.Message + ">"); }
        return sb.ToString();
    }

    /// <summary>Your office: hire, manage and dismiss staff, rename the office, and the
    /// daily and hourly staff routines.</summary>
    void DeclareOfficeStaff()
    {
        // The staff board: an employee's photo opens that employee, anything else the roster.
        Sod.Content.Action("office-staff", Lang.TL("Manage staff"))
            .Targets(ActionTargets.Furniture).Priority(7)
            .When(t => HasOffice && t.Address == _office.Value.Unit && MatchesWords(t.PresetName, StaffBoardWords) && !IsMyPhoto(t.Item))
            .Long(1, Lang.TL("Looking at the board"))
            .OnCompleted(ctx =>
            {
                var who = PhotoOf(ctx.Item);
                // A photo of someone who is not on the staff opens the whole board.
                if (who >= 0 && _office.Value.Staff.Any(s => s.CitizenId == who)) ShowStaffMember(who);
                else ShowStaffBoard();
            });

        // The company roster, or your own photo on the board, opens the applications.
        Sod.Content.Action("office-hire", Lang.TL("Hire new staff")).Targets(ActionTargets.Furniture).Priority(8)
            .When(t => HasOffice && t.Address == _office.Value.Unit && (IsMyPhoto(t.Item) || MatchesWords(t.PresetName, new[] { "companyroster", "roster" })))
            .Long(1, Lang.TL("Reading the applications"))
            .OnCompleted(_ => ShowApplicants());

        // Renaming the office, from the staff board.
        Sod.Content.Action("office-rename", Lang.TL("Rename your office")).Targets(ActionTargets.Furniture | ActionTargets.Other).Priority(1)
            .When(t => HasOffice && t.Address == _office.Value.Unit && MatchesWords(t.PresetName, StaffBoardWords))
            .Long(1, Lang.TL("Thinking of a name"))
            .OnCompleted(_ => AskOfficeName());

        // Talking to one of your employees.
        Sod.Content.Action("staff-person", Lang.TL("Manage employee")).Targets(ActionTargets.Citizens).Priority(6)
            .When(t => HasOffice && t.Citizen.IsValid && _office.Value.Staff.Any(s => s.CitizenId == t.Citizen.Id))
            .Long(1, Lang.TL("Talking business"))
            .OnCompleted(ctx => ShowStaffMember(ctx.Citizen.Id));

        // Name and photo are restored only once saved data is ready, because both read
        // _office.Value.
        WhenDataReady("office staff", () =>
        {
            ApplyOfficeName();
            RestoreMyPhoto(_office.Value);
            _photoSyncIn = 5;
        });
        DeclareOfficePhotos();
        DeclareJobTitles();
        DeclareAgencyWork();
        DeclareAgencyUpgrades();

        // Staff are paid once a day; every hour the dismissed are sent home and the hired
        // commute, and at eight the secretary gives a briefing.
        Sod.Time.DayChanged += _ => PayStaff();
        // Each hour three separate handlers run: sending the dismissed home, the commute, and the
        // briefing at eight.
        Sod.Time.HourChanged += _ => SendDismissedHome();
        Sod.Time.HourChanged += t => CommuteHired(t.Current.Hour);
        Sod.Time.HourChanged += t => { if (t.Current.Hour == 8 && AgencyRunsHere) SecretaryBriefing(); };
    }

    // ----- the office's name -----------------------------------------------------
    void AskOfficeName()
    {
        if (!HasOffice || PopupBusy) return;
        _officePopup = Sod.Hud.Prompt(Lang.T("Name your office"), Lang.T("What should it say on the door?"), name =>
        {
            name = (name ?? "").Trim();
            // Blank input leaves the name unchanged.
            if (name.Length == 0) return;
            // The name shown now is read before the update, so ApplyOfficeName can replace it in
            // the texts.
            var previous = _office.Value.Unit.Native?.name ?? "";
            // The stored name is cut to 40 characters.
            _office.Update(o => { o.Name = name.Length > 40 ? name.Substring(0, 40) : name; return o; });
            ApplyOfficeName(previous);
            Sod.Hud.Notify(Lang.F($"Welcome to {_office.Value.Name}."), NotifyStyle.Success);
        }, _office.Value.Name);
    }

    // Puts your name on the address, its company and every text that carried an old name.
    // The original names are kept once, so they can be put back.
    void ApplyOfficeName(string previous = null)
    {
        if (!HasOffice || string.IsNullOrEmpty(_office.Value.Name)) return;
        var address = _office.Value.Unit.Native;
        if (address == null) return;
        try
        {
            // The originals are saved only once. Later renames must not overwrite them with a name
            // this mod set.
            if (string.IsNullOrEmpty(_office.Value.OriginalName))
                _office.Update(o =>
                {
                    o.OriginalName = address.name;
                    o.OriginalCompanyName = address.company?.name ?? "";
                    return o;
                });
            var state = _office.Value;
            // Empty entries and the new name itself are dropped. For example, originals "Old Co",
            // previous "Blue Desk" and new name "Blue Desk Agency" give ["Old Co", "Blue Desk"].
            var olds = new[] { state.OriginalName, state.OriginalCompanyName, previous, address.name, address.company?.name }
                .Where(s => !string.IsNullOrEmpty(s) && s != state.Name).Distinct().ToList();
            var fields = RenameEverywhere(address, olds, state.Name);
            address.name = state.Name;
            if (address.company != null)
            {
                address.company.name = state.Name;
                var shortName = Native.Get(address.company, "shortName") as string ?? "";
                // The original short name is kept only once, and only if it is not blank and not
                // already our name.
                if (string.IsNullOrEmpty(state.OriginalShortName) && shortName.Trim().Length > 0 && shortName.Trim() != state.Name)
                    _office.Update(o => { o.OriginalShortName = shortName; return o; });
                // The short name becomes a space followed by the first word. For example, "Blue
                // Desk Agency" gives " Blue".
                Native.Set(address.company, "shortName", " " + state.Name.Split(' ')[0]);
            }
            Mod.Log.Info($"Office name: {string.Join(" / ", olds)} → {state.Name} ({fields} text fields)");
        }
        catch (Exception e) { Mod.Log.Warning("Office name: " + e.Message); }
    }

    // Gives the address, its company and their texts back their original names.
    void RestoreOfficeName(OfficeState o)
    {
        var address = o.Unit.Native;
        if (address == null || string.IsNullOrEmpty(o.OriginalName)) return;
        try
        {
            // Only the current name is replaced. Texts that still hold an earlier name the mod set
            // stay as they are.
            RenameEverywhere(address, new List<string> { o.Name }, o.OriginalName);
            address.name = o.OriginalName;
            if (address.company != null && !string.IsNullOrEmpty(o.OriginalCompanyName))
                address.company.name = o.OriginalCompanyName;
            if (address.company != null && !string.IsNullOrEmpty(o.OriginalShortName))
                Native.Set(address.company, "shortName", o.OriginalShortName);
        }
        catch { }
        RestoreMyPhoto(o);
    }

    // Replaces the old names in the texts of the address, its company and their evidence.
    // Returns how many text fields changed.
    int RenameEverywhere(NewAddress address, List<string> olds, string name)
    {
        var targets = new List<object>
        {
            address,
            address.company,
            Native.Get(address, "evidenceEntry"),
            Native.Get(address.company, "evidenceEntry"),
            Native.Get(address.company, "evidence"),
            Native.Get(address, "evidence"),
        };
        int count = 0;
        // Distinct keeps an object that is reached twice, such as shared evidence, from being
        // counted twice.
        foreach (var target in targets.Where(x => x != null).Distinct())
            count += ReplaceText(target, olds, name);
        return count;
    }

    int ReplaceText(object obj, List<string> olds, string name)
    {
        int count = 0;
        foreach (var p in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
        {
            // Only strings that can be read and written, and that are not indexers, are changed.
            if (p.PropertyType != typeof(string) || !p.CanRead || !p.CanWrite || p.GetIndexParameters().Length != 0) continue;
            try
            {
                var old = p.GetValue(obj) as string;
                if (string.IsNullOrEmpty(old)) continue;
                var text = old;
                // The old names are replaced in one pass, longest first, each one everywhere it
                // occurs in the text.
                var keys = olds.Where(s => !string.IsNullOrEmpty(s)).OrderByDescending(s => s.Length).Select(Regex.Escape).ToList();
                if (keys.Count > 0) text = Regex.Replace(text, string.Join("|", keys), _ => name);
                // Unchanged texts are not written back and are not counted.
                if (text == old) continue;
                p.SetValue(obj, text);
                count++;
                Mod.Log.Info($"  name: {obj.GetType().Name}.{p.Name} \"{old}\" → \"{text}\"");
            }
            catch { }
        }
        return count;
    }
}
