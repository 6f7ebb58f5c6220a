/*
 * Keeps the player's office looking right in the game world: it swaps the map icons after the
 * office's presets have changed, and it keeps the office photo board matched to the staff.
 * MapIconTick calls FixMapIcon until it reports success or has run six times, and ResetMapIcon
 * arms it again. PhotoTick is registered by DeclareOfficePhotos and uses two counters to decide
 * when SyncPhotos runs. SyncPhotos takes down stray or duplicate photos, puts up missing ones,
 * reloads undrawn ones and moves photos onto free board points found by BoardSlots. FixMapIcon
 * writes a report into _mapIconInfo, and DumpMapIcon reads it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using SodApi;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    /// <summary>
    /// Builds a text report for inspecting the map: whether the controller was found, each
    /// shortcut's state, up to 30 of the controller's declared public instance methods whose names
    /// contain one of four fragments, up to 40 buttons under the map, and up to 120 distinct,
    /// sorted sprite names that start with "Icon". An exception ends the report early, and its
    /// message is appended in angle brackets.
    /// </summary>
    private string DumpMap()
    {
        StringBuilder text = new("== Map\n");
        try
        {
            object? controller = GameMapController();
            // The second check on x.Go uses Unity's bool conversion, so an object that has been
            // destroyed is reported as "not added", like a missing one.
            text.AppendLine($"  MapController: {(controller != null ? "found" : "<not found>")}, buttons: " +
                            string.Join(", ", Shortcuts.Select(x =>
                                x.Word + (x.Go != null && x.Go ? x.Go.activeSelf ? " shown" : " hidden" : " not added"))));
            if (controller != null)
                foreach (System.Reflection.MethodInfo method in controller.GetType()
                             .GetMethods(System.Reflection.BindingFlags.DeclaredOnly
                                         | System.Reflection.BindingFlags.Instance
                                         | System.Reflection.BindingFlags.Public)
                             .Where(m => m.Name.IndexOf("Route", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                         m.Name.IndexOf("Cent", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                         m.Name.IndexOf("Apartment", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                         m.Name.IndexOf("Evidence", StringComparison.OrdinalIgnoreCase) >= 0)
                             .Take(30))
                    text.AppendLine($"  {method.Name}({string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name))})");
            // FindObjectsOfTypeAll also returns inactive objects, which is why activeInHierarchy
            // is printed for each button.
            foreach (Button button in Resources.FindObjectsOfTypeAll<Button>()
                         .Where(b => b != null && InMap(b.transform)).Take(40))
                text.AppendLine($"  button {button.name} (parent {(button.transform.parent != null ? button.transform.parent.name : "-")}, " +
                                $"active {button.gameObject.activeInHierarchy})");
            text.AppendLine("  icon sprites: " + string.Join(", ", Resources.FindObjectsOfTypeAll<Sprite>()
                .Where(sp => sp != null && sp.name != null && sp.name.StartsWith("Icon", StringComparison.OrdinalIgnoreCase))
                .Select(sp => sp.name).Distinct().OrderBy(n => n).Take(120)));
        }
        catch (Exception e)
        {
            text.AppendLine("  <" + e.Message + ">");
        }
        return text.ToString();
    }

    private void MapIconTick()
    {
        // Gives up for good once the icon is fixed, and does nothing while there is no office or
        // its UnitKind is empty.
        if (_mapIconDone || !HasOffice || _office!.Value.UnitKind.Length == 0) return;
        // The check comes before the increment, so FixMapIcon runs for tries 0 to 5, at most six
        // times. A thrown exception also uses up a try and leaves _mapIconDone false.
        if (_mapIconTries > 5) return;
        _mapIconTries++;
        try { _mapIconDone = FixMapIcon(); }
        catch (Exception e) { Mod.Log.Info("Map icon: " + (e.InnerException ?? e).Message); }
    }

    private void ResetMapIcon()
    {
        // Clears both flags so MapIconTick will try again, with a fresh budget of six attempts.
        _mapIconDone = false;
        _mapIconTries = 0;
    }

    /// <summary>Every sprite a preset object carries, by the field's name.</summary>
    private static Dictionary<string, Sprite?> SpritesOf(object? preset)
    {
        // Returns an empty dictionary for a null preset. Non-public properties are read too, and a
        // Sprite that is null or destroyed (Unity equality) is left out.
        Dictionary<string, Sprite?> sprites = new();
        if (preset == null) return sprites;
        foreach (System.Reflection.PropertyInfo property in preset.GetType()
                     .GetProperties(System.Reflection.BindingFlags.Instance
                                    | System.Reflection.BindingFlags.Public
                                    | System.Reflection.BindingFlags.NonPublic)
                     .Where(p => p.PropertyType == typeof(Sprite)))
            try
            {
                if (property.GetValue(preset) is Sprite sprite && sprite != null)
                    sprites[property.Name] = sprite;
            }
            catch { /* one bad one is not the rest */ }
        return sprites;
    }

    /// <summary>A company preset by the name it has NOW (the decor has renamed it).</summary>
    private static object? CompanyPresetNamed(string name)
    {
        // Returns the first address whose company preset currently has this name, or null if none
        // matches.
        foreach (NewAddress p in Sod.World.Addresses)
        {
            object? preset = Native.Get(p?.company, "preset");
            if (preset != null && Native.Get(preset, "name") as string == name) return preset;
        }
        return null;
    }

    /// <summary>
    /// Compares the sprites of the presets the office had originally with those of its current
    /// presets, property by property. Where a property's sprite name differs, it swaps that sprite
    /// on the map. Returns false when the agency is missing or no map piece of it was found, so
    /// MapIconTick tries again. Returns true when it swapped sprites on at least one piece, and
    /// also when there was nothing to swap.
    /// </summary>
    private bool FixMapIcon()
    {
        OfficeState state = _office!.Value;
        NewAddress? agency = state.Unit.Native;
        if (agency == null) return false;
        Dictionary<string, Sprite?> before = SpritesOf(AddressPresetNamed(state.OriginalUnitKind));
        // The COMPANY tab of the same office has its own pictures.
        foreach (KeyValuePair<string, Sprite?> kv in SpritesOf(CompanyPresetNamed(state.OriginalCompanyKind)))
            before["company." + kv.Key] = kv.Value;
        Dictionary<string, Sprite?> after = SpritesOf(agency.addressPreset);
        foreach (KeyValuePair<string, Sprite?> kv in SpritesOf(Native.Get(agency.company, "preset")))
            after["company." + kv.Key] = kv.Value;
        // Maps old sprite name to new sprite. Example: before["Icon"] is "IconA" and after["Icon"]
        // is "IconB", so swap["IconA"] = IconB. If two properties share an old name, the later one
        // wins.
        var swap = new Dictionary<string, Sprite>();
        foreach (KeyValuePair<string, Sprite?> kv in before)
            if (after.TryGetValue(kv.Key, out Sprite? wanted) && wanted != null && kv.Value != null &&
                kv.Value.name != wanted.name)
                swap[kv.Value.name] = wanted;
        _mapIconInfo.Clear();
        _mapIconInfo.AppendLine("  old pictures: " + string.Join(", ",
            before.Select(kv => kv.Key + "=" + (kv.Value == null ? "null" : kv.Value.name))));
        _mapIconInfo.AppendLine("  new pictures: " + string.Join(", ",
            after.Select(kv => kv.Key + "=" + (kv.Value == null ? "null" : kv.Value.name))));
        if (swap.Count == 0)
        {
            Mod.Log.Info("Map icon: the presets have no different pictures – " +
                         _mapIconInfo.ToString().Replace("\n", " "));
            return true;
        }

        var types = GameTypes().Where(t => typeof(UnityEngine.Component).IsAssignableFrom(t) &&
                                           t.Name.IndexOf("Map", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        int pieces = 0, images = 0;
        foreach (Type type in types)
        {
            List<System.Reflection.PropertyInfo> carriers = type.GetProperties(
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .Where(p => p.PropertyType == typeof(NewAddress) || p.PropertyType == typeof(NewGameLocation))
                .ToList();
            if (carriers.Count == 0) continue;
            UnityEngine.Object[] all;
            try { all = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.From(type)); }
            catch { continue; }
            foreach (UnityEngine.Object raw in all)
            {
                object instance;
                // Builds the managed wrapper of the type around the native object, so that its
                // typed properties can be read by reflection.
                try { instance = Activator.CreateInstance(type, raw.Pointer)!; }
                catch { continue; }
                bool ours = false;
                foreach (System.Reflection.PropertyInfo p in carriers)
                {
                    object? carried = null;
                    try { carried = p.GetValue(instance); } catch { }
                    // A piece belongs to the office if any carrier property points to the agency,
                    // either directly by address id or through the location's thisAsAddress.
                    if (carried is NewAddress address && address.id == agency.id) ours = true;
                    else if (carried is NewGameLocation location && location.thisAsAddress != null &&
                             location.thisAsAddress.id == agency.id) ours = true;
                }
                if (!ours) continue;
                pieces++;
                Component? piece = raw.TryCast<Component>();
                if (piece == null) continue;
                // Passing true includes inactive children. Sprites are matched by name, so any
                // image under the piece that shows an old office sprite gets the new one.
                foreach (Image image in piece.GetComponentsInChildren<Image>(true))
                {
                    if (image == null || image.sprite == null) continue;
                    if (!swap.TryGetValue(image.sprite.name, out Sprite? replacement)) continue;
                    image.sprite = replacement;
                    images++;
                }
                _mapIconInfo.AppendLine($"  map piece {type.Name} '{piece.name}': " +
                                        string.Join(", ", piece.GetComponentsInChildren<Image>(true)
                                            .Where(i => i?.sprite != null).Select(i => i.sprite!.name).Distinct().Take(8)));
            }
        }

        Mod.Log.Info($"Map icon: {pieces} map piece(s) of the office, {images} picture(s) swapped " +
                     $"({string.Join(", ", swap.Select(kv => kv.Key + "→" + kv.Value.name))})");
        return pieces > 0;
    }

    /// <summary>
    /// The hint is shown until FixMapIcon has written its report at least once.
    /// </summary>
    private string DumpMapIcon() =>
        "== Map icon\n" + (_mapIconInfo.Length > 0 ? _mapIconInfo.ToString() : "  (open the map once)\n");

    private void DeclareOfficePhotos() =>
        Mod.Ticks.Every(1d, Lang.T("office photos"), PhotoTick);

    /// <summary>Has the citizen's photo taken down and put up again on one of the next checks.</summary>
    private void RefreshPhotoOf(int citizenId)
    {
        // Queues the citizen for SyncPhotos and clears their try count, so a new photo gets two
        // fresh attempts.
        _photoRefresh.Add(citizenId);
        _photoTries.Remove(citizenId);
        // Shortens the wait to at most 2 ticks, but never lengthens a shorter countdown that is
        // already running.
        if (_photoSyncIn < 0 || _photoSyncIn > 2) _photoSyncIn = 2;
    }

    /// <summary>
    /// _photoSyncIn is -1 when no check is pending, or a countdown of ticks. For example, on
    /// entering the office it is set to 2: this tick takes it to 1, the next to 0, and the tick
    /// after that runs SyncPhotos.
    /// </summary>
    private void PhotoTick()
    {
        if (!HasOffice || !Sod.Player.IsReady || !SpawnsHere || !AgencyRunsHere) return;
        // While decor is being edited the board is left alone, and one check runs a few
        // seconds after the edit.
        if (OfficeDecor.Editing) { _wasEditing = true; return; }
        if (_wasEditing)
        {
            // After an edit, every photo gets fresh tries and may be reloaded again, and moving
            // photos onto the board is allowed again.
            _wasEditing = false;
            _photoTries.Clear();
            _redrawn.Clear();
            _slotFailed = false;
            _photoSyncIn = 3;
            Mod.Log.Info("Photos: decor editing finished – checking the board in 3 s");
        }
        // The board is only managed from the agency; when the player comes back a check
        // is armed for a couple of seconds later.
        if (Sod.Player.Address != _office!.Value.Unit) { _wasInOffice = false; return; }
        if (!_wasInOffice)
        {
            _wasInOffice = true;
            if (_photoSyncIn < 0 || _photoSyncIn > 2) _photoSyncIn = 2;
        }
        // Otherwise the photos are checked every 20 ticks.
        _photoSyncEvery++;
        // A pending countdown keeps returning until it reaches 0. A value of 0 then falls through
        // to the check without waiting for the 20-tick counter.
        if (_photoSyncIn > 0) { _photoSyncIn--; return; }
        // With no countdown pending (-1), a check waits until _photoSyncEvery reaches 20.
        // The counter also runs during a countdown and restarts at every check.
        if (_photoSyncIn < 0 && _photoSyncEvery < 20) return;
        _photoSyncIn = -1;
        _photoSyncEvery = 0;
        SyncPhotos();
    }

    /// <summary>All office photos of this client.</summary>
    private List<object> OfficePhotos()
    {
        // Builds a new list on every call, so SyncPhotos calls it again after each change to see
        // the current photos.
        return !HasOffice
            ? new List<object>()
            : Sod.World.InteractablesIn(_office!.Value.Unit).Where(x => x.PresetName() == PhotoSlotDefault).Cast<object>().ToList();
    }

    /// <summary>The id of the citizen a photo belongs to, or -1.</summary>
    private static int OwnerId(object? photo)
    {
        object? owner = Native.Get(photo, "belongsTo");
        // The pattern check together with Unity's null check also turns a destroyed owner into -1.
        return owner is Human h && h != null ? h.humanID : -1;
    }

    /// <summary>Takes down the photos of anyone not on the staff and the extra copies, puts up
    /// the missing ones, redraws undrawn ones and moves photos onto the free points of the board.</summary>
    private string SyncPhotos()
    {
        // The player always comes first in wanted, and staff ids equal to the player's are
        // dropped, so no id is listed twice. The steps run in order: refresh requests, unwanted
        // and duplicate photos, missing photos, reloading, moving onto the board, and recording
        // the player's own photo id. An exception is logged, and the counts gathered up to that
        // point are still reported.
        if (!HasOffice || Player.Instance == null) return Lang.T("no office");
        int me = ((Human)Player.Instance).humanID;
        List<int> wanted = new() { me };
        wanted.AddRange(_office!.Value.Staff.Select(s => s.CitizenId).Where(id => id != me));
        int takenDown = 0, putUp = 0, failed = 0;
        if (!_office.Value.StaffChecked) FindFormerStaff();
        RemoveStrayPhotos();
        // Iterates over a copy because each id is removed from the set inside the loop. Only the
        // first photo found for each id is taken down.
        foreach (int refreshId in _photoRefresh.ToList())
        {
            _photoRefresh.Remove(refreshId);
            object? photo = OfficePhotos().FirstOrDefault(p => OwnerId(p) == refreshId);
            if (photo != null && TakeDownPhoto(photo)) takenDown++;
        }
        try
        {
            HashSet<int> seen = new();
            foreach (object photo in OfficePhotos())
            {
                int owner = OwnerId(photo);
                // An owner that is not wanted (including -1) skips seen.Add. For a wanted owner,
                // only the first photo is kept, and each later copy fails seen.Add and is taken
                // down. A duplicate that cannot be deleted still leaves its owner in seen, so no
                // new photo is put up for them.
                if ((!wanted.Contains(owner) || !seen.Add(owner)) && TakeDownPhoto(photo)) takenDown++;
            }
            foreach (int citizenId in wanted.Where(c => !seen.Contains(c)))
            {
                _photoTries.TryGetValue(citizenId, out int tries);
                // Each citizen gets at most two put-up attempts. The count is cleared by
                // TakeDownPhoto, RefreshPhotoOf and the end of a decor edit.
                if (tries >= 2) continue;
                _photoTries[citizenId] = tries + 1;
                Human citizen = citizenId != me ? ((CitizenRef)citizenId).Native : Player.Instance;
                if (PutUpPhoto(citizen)) putUp++;
                else failed++;
            }
            // _redrawn.Add sits inside the filter, so each photo id is reloaded at most once until
            // the set is cleared after a decor edit.
            foreach (object photo in OfficePhotos().Where(p => Native.Get(p, "spawnedObject") == null &&
                                                               Native.Get(p, "id") is int photoId && _redrawn.Add(photoId)))
                if (CallFirst(photo, new[] { "LoadInteractableToWorld" }, null) != null)
                    Mod.Log.Info("Photos: " + (Native.Get(photo, "belongsTo") as Human)?.DisplayName() +
                                 "'s photo was not drawn – loaded again");
            List<object> photos = OfficePhotos();
            (object? board, List<object> free, _) = BoardSlots(photos);
            if (board != null && !_slotFailed)
                foreach (object photo in photos.Where(p => !SameNative(FurnitureOf(p), board)).Take(free.Count).ToList())
                {
                    int owner = OwnerId(photo);
                    Human citizen = owner != me ? ((CitizenRef)owner).Native : Player.Instance;
                    if (citizen != null && TakeDownPhoto(photo) && PutUpPhoto(citizen)) putUp++;
                }
            object? mine = OfficePhotos().FirstOrDefault(p => OwnerId(p) == me);
            // Stores -1 when the player has no photo, and writes the office state only when the
            // value has changed.
            int myId = mine != null && Native.Get(mine, "id") is int found ? found : -1;
            if (myId != _office.Value.MyPhotoId)
                _office.Update(o => { o.MyPhotoId = myId; return o; });
        }
        catch (Exception e)
        {
            Mod.Log.Warning("Photos: check failed: " + e.Message);
        }
        string result = Lang.F($"{putUp} put up, {takenDown} taken down{(failed > 0 ? Lang.F($", {failed} failed") : "")}");
        if (putUp + takenDown + failed > 0) Mod.Log.Info("Photos: check – " + result);
        return result;
    }

    /// <summary>Takes down a photo. Returns false if no way of deleting it worked.</summary>
    private bool TakeDownPhoto(object? photo, bool test = false)
    {
        // The test flag skips the bookkeeping (try counts and staff memory) but still deletes the
        // photo and logs it.
        try
        {
            object? rawId = Native.Get(photo, "id");
            int id = rawId is int raw ? raw : -1;
            string who = (Native.Get(photo, "belongsTo") as Human)?.DisplayName() ?? "nobody";
            // CallFirst tries SafeDelete and then Delete. A null result means neither worked, and
            // the photo is left in place.
            if (CallFirst(photo, new[] { "SafeDelete", "Delete" }, null) == null)
            {
                Mod.Log.Warning($"Photos: no delete method worked on photo {id} ({who})");
                return false;
            }
            // Clearing the owner's tries lets the missing-photo step put their photo up again with
            // a full budget.
            if (!test) _photoTries.Remove(OwnerId(photo));

            // The owner of a photo that was taken down is remembered as staff of the firm.
            if (!test && HasOffice)
            {
                int owner = OwnerId(photo);
                if (owner >= 0 && Player.Instance != null && owner != ((Human)Player.Instance).humanID)
                    RememberFirmStaff(_office!.Value.Unit.Id, new[] { owner });
            }
            // Looks the id up again after deleting, so the log shows whether the photo is still
            // listed.
            string still = FindPhoto(id) == null ? "gone" : Lang.T("STILL listed");
            Mod.Log.Info($"Photos: took down {who}'s photo {id} – {still}");
            return true;
        }
        catch (Exception e)
        {
            Mod.Log.Warning("Photos: take down failed: " + e.Message);
            return false;
        }
    }

    /// <summary>The furniture a photo belongs to.</summary>
    private static object? FurnitureOf(object photo) => ValueOfType(photo, GameType("FurnitureLocation"));

    /// <summary>Every piece of furniture of the office that any photo is on.</summary>
    private List<object> OfficeFurniture(List<object> photos)
    {
        // Gathers the furniture of every room of the office, then adds any furniture a photo hangs
        // on that is not already in the list (compared with SameNative).
        List<object> possible = new();
        foreach (object? room in Native.Items(Native.Get(_office!.Value.Unit.Native, "rooms")))
            possible.AddRange(Native.Items(Native.Get(room, "individualFurniture")));
        foreach (object? f in photos.Select(FurnitureOf).Where(f => f != null))
            if (!possible.Any(x => SameNative(x, f!))) possible.Add(f!);
        return possible;
    }

    /// <summary>The points where a photo can be put, by the class of the point.</summary>
    private static List<object> PhotoSlotsOf(object? furniture, string slotClass) =>
        Native.Items(Native.Get(ValueOfType(furniture, GameType("FurniturePreset")), "subObjects"))
            .Where(sub => Native.Get(Native.Get(sub, "preset"), "name") as string == slotClass).ToList();

    /// <summary>The board and the points still free on it.</summary>
    private (object? Board, List<object> Free, int Total) BoardSlots(List<object> photos)
    {
        // Learns the slot class from the first photo that hangs on furniture and has a non-empty
        // point preset name, and saves it in the office state when it changes. Without one, the
        // saved class or PhotoSlotDefault is used.
        string? learned = photos.Where(p => FurnitureOf(p) != null)
            .Select(p => Native.Get(Native.Get(Native.Get(p, "subObject"), "preset"), "name") as string)
            .FirstOrDefault(n => !string.IsNullOrEmpty(n));
        if (!string.IsNullOrEmpty(learned) && _office!.Value.PhotoSlotClass != learned)
            _office.Update(o => { o.PhotoSlotClass = learned; return o; });
        string slotClass = string.IsNullOrEmpty(_office!.Value.PhotoSlotClass)
            ? PhotoSlotDefault
            : _office!.Value.PhotoSlotClass;
        // The board is the piece of furniture with the most points OF THIS CLASS. A cabinet or
        // a table with more points would otherwise win and its points would be offered as slots.
        object? board = OfficeFurniture(photos).OrderByDescending(f => PhotoSlotsOf(f, slotClass).Count).FirstOrDefault();
        List<object> points = board == null ? new List<object>() : PhotoSlotsOf(board, slotClass);
        // With no board or no matching points, returns (null, empty, 0), and SyncPhotos then moves
        // nothing.
        if (points.Count == 0) return (null, new List<object>(), 0);
        List<object> taken = photos.Where(p => SameNative(FurnitureOf(p), board!)).Select(p => Native.Get(p, "subObject")).Where(x => x != null).ToList()!;
        // A point is free unless a photo on the board already uses it, compared by native pointer.
        // Example: 6 points with 4 photos on them leaves Free with 2 items and Total at 6.
        List<object> free = points.Where(sub => !taken.Any(t => SameNative(t, sub))).ToList();
        return (board, free, points.Count);
    }

    /// <summary>Two hosts of the same game object (different wrappers to it).</summary>
    private static bool SameNative(object? a, object? b)
    {
        // Null never equals anything, not even another null. Otherwise two objects are the same if
        // they are the same reference or their Pointer values are equal.
        if (a == null || b == null) return false;
        if (ReferenceEquals(a, b)) return true;
        object? pointer = Native.Get(a, "Pointer");
        return pointer != null && pointer.Equals(Native.Get(b, "Pointer"));
    }
}
