/*
 * Lets the player buy and sell a vacant commercial unit as an office, and keeps per-address staff
 * memory in the shared `_firms` store. It also builds a text report of property-related game
 * members and unit statistics, and manages camera feeds shown on the office computers. `BuyOffice`
 * checks the unit, any other owner and the player's money, then charges, hands over key and
 * passcode, writes `_office` and asks for a door name. `SellOffice` reverses this after a confirm
 * popup, refunds a share of the price and records the staff before resetting the office state.
 * Camera feeds live in their own world-scoped "cameras" save slot; tap actions, hidden tracker
 * items and a three-second tick add or move feeds through `AddFeed`, `RemoveFeed` and
 * `RefreshHiddenCameras`.
 */
using System.Collections;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using SodApi;
using UnityEngine;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    private void BuyOffice(NewAddress a)
    {
        // Checks run cheapest first: an existing office, a null address or a unit no longer vacant
        // all get the same "not for sale" message before another owner or the price is looked at.
        if (HasOffice || a == null || !IsVacantCommercial(a))
        {
            Sod.Hud.Notify(Lang.T("That unit isn't for sale any more."));
            return;
        }

        var held = OfficeOfOther(a.id);
        // A non-null result is the name of whoever else already holds this unit, so a second buyer
        // is turned away with a warning.
        if (held != null)
        {
            Sod.Hud.Notify(Lang.F($"{held} already bought that unit."), NotifyStyle.Warning);
            return;
        }

        var price = UnitPrice(a);
        if (Sod.Player.Money < price)
        {
            Sod.Hud.Notify(Lang.F($"You need {price} Crows (you have {Sod.Player.Money})."), NotifyStyle.Warning);
            return;
        }

        // Money is taken only after every check passed; the `AddressRef` made here is both what
        // the key and passcode are given for and what is stored as `o.Unit`.
        var unit = (AddressRef)a;
        OwnMoney(-price);
        Sod.Player.AddKey(unit);
        Sod.Player.AddPasscode(unit);
        _computersDone = false;

        // The unit's own name and company name are saved here so selling can put them back; a unit
        // without a company stores an empty string.
        _office.Update(o =>
        {
            o.Unit = unit;
            o.Price = price;
            o.Name = Lang.T("Detective Agency");
            o.BoughtDay = Sod.Time.Now.DayIndex;
            o.OriginalName = a.name;
            o.OriginalCompanyName = a.company?.name ?? "";
            return o;
        });
        // Called after the state update so they work on the newly bought unit.
        SyncOffice();
        ApplyOfficeName(null);
        FindFormerStaff();

        Mod.Log.Info($"Office bought: {unit.Name} in {unit.Building.Name} for {price} (preset {a.addressPreset?.name})");
        Sod.Hud.Notify(Lang.F($"{unit.Name} is yours for {price} Crows. Keys and code are in your notes. Inside it, Edit Decor on your bio screen lets you redecorate."), NotifyStyle.Success);
        RefreshPanel();

        // The reply is trimmed; an empty reply keeps the default name already stored, and a longer
        // one is cut to its first 40 characters, so a 55-character name keeps 40.
        _officePopup = Sod.Hud.Prompt(Lang.T("Name your office"), Lang.T("What should it say on the door?"), name =>
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) return;
            _office.Update(o => { o.Name = name.Length > 40 ? name[..40] : name; return o; });
            ApplyOfficeName(null);
            Sod.Hud.Notify(Lang.F($"Welcome to {_office.Value.Name}. Your staff board: the company roster in the office."), NotifyStyle.Success);
        }, initial: Lang.T("Detective Agency"));
    }

    private void SellOffice()
    {
        // Does nothing without an office, or while an earlier popup is still open, so confirm
        // dialogs can't stack; a null `_officePopup` passes the pattern.
        if (!HasOffice || _officePopup is { IsDone: false }) return;
        var office = _office.Value;
        // Refund worked out once, before the dialog: if `OfficeSellBack` were 0.5 and the price
        // 1001, 500.5 rounds to 500, because `Math.Round` rounds halves to even by default.
        var back = (int)Math.Round(office.Price * OfficeSellBack);
        _officePopup = Sod.Hud.Confirm(Lang.F($"Sell {office.Name}?"),
            Lang.F($"You get {back} Crows back ({OfficeSellBack:P0} of the {office.Price} you paid)."), yes =>
        {
            if (!yes) return;
            OwnMoney(back);
            // Both current and dismissed staff are remembered under the unit's address id, while
            // `office` still holds them, before the state is reset below.
            RememberFirmStaff(office.Unit.Id, office.Staff.Select(x => x.CitizenId).Concat(office.Dismissed));
            foreach (var m in office.Staff)
            {
                // Each member is handled on its own and its failures are swallowed, so one broken
                // citizen can't stop the sale; only hired members are sent home.
                try { RestoreTitle(m); } catch { }
                if (m.Hired) try { SendHome(m.CitizenId); } catch { }
            }
            RestoreOfficeName(office);   // should the buyer walk in, it should say what it said before your name
            RestoreUnitKind(office);     // and what it was before the agency's stationery
            Mod.Log.Info($"Office sold: {office.Unit.Name} for {back}");
            // The whole state is replaced with a fresh `OfficeState`; everything above reads from
            // the `office` copy taken before the popup.
            _office.Update(_ => new OfficeState());
            SyncOffice();
            RefreshPanel();
            Sod.Hud.Notify(Lang.F($"Sold. {back} Crows are yours."));
        }, yes: Lang.T("Sell"), no: Lang.T("Keep it"));
    }

    /// <summary>Remembers who worked at a unit, keyed by its address (server-wide).</summary>
    private void RememberFirmStaff(int addressId, IEnumerable<int> citizenIds)
    {
        try
        {
            // Quietly does nothing when there is no firm store, it can't be written, or the
            // address id is negative.
            if (_firms == null || !_firms.CanWrite || addressId < 0) return;
            // Negative ids and duplicates are dropped and existing entries are not added again, so
            // [5, 5, -1, 7] added to a stored [7] gives [7, 5].
            var ids = citizenIds.Where(i => i >= 0).Distinct().ToList();
            if (ids.Count == 0) return;
            _firms.Update(f =>
            {
                if (!f.Staff.TryGetValue(addressId, out var list)) f.Staff[addressId] = list = [];
                foreach (var id in ids) if (!list.Contains(id)) list.Add(id);
                return f;
            });
        }
        catch (Exception e) { Mod.Log.Info("Firms: " + e.Message); }
    }

    private List<int> RememberedStaff(int addressId)
    {
        // Hands back a new list built from the stored one, and an empty one for an unknown
        // address, a missing store or any exception.
        try { return _firms != null && _firms.Value.Staff.TryGetValue(addressId, out var l) ? [.. l] : []; }
        catch { return []; }
    }

    private string OfficeLine()
    {
        if (!HasOffice) return Lang.T("none – see the property-sale boards");
        var o = _office.Value;
        var here = Sod.Player.Address == o.Unit;
        // Gives "Name (here)" while standing in the unit, "Name · Building" elsewhere when the
        // building is valid, else the bare name.
        return o.Name + (here ? Lang.T(" (here)") : o.Unit.Building.IsValid ? " · " + o.Unit.Building.Name : "");
    }

    private static Type[] GameTypes()
    {
        // Cached in a static field after the first call; if some types fail to load, the ones that
        // did load are kept.
        if (_gameTypes != null) return _gameTypes;
        try { _gameTypes = typeof(Player).Assembly.GetTypes(); }
        catch (ReflectionTypeLoadException tle) { _gameTypes = tle.Types.Where(x => x != null).ToArray()!; }
        return _gameTypes;
    }

    private string DumpProperty()
    {
        // Builds a multi-section diagnostic text; each section has its own try or lookup so one
        // failure only marks that section.
        var sb = new StringBuilder("== Property: game members about buying apartments\n");
        var pat = new Regex("forsale|purchase|realestate|buyapartment|apartmentsale|salenote|propertysale|GetPrice", RegexOptions.IgnoreCase);
        var n = 0;
        try
        {
            Type[] types;
            try { types = typeof(Player).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException tle) { types = tle.Types.Where(x => x != null).ToArray()!; }
            foreach (var t in types)
            {
                // Stops after the 151st matching member across all types, checked in both loops.
                if (n > 150) break;
                MemberInfo[] members;
                try { members = t.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                catch { continue; }
                foreach (var m in members)
                {
                    if (!pat.IsMatch(m.Name)) continue;
                    // Property accessors and native pointer members are skipped so only real
                    // member names are listed.
                    if (m.Name.StartsWith("get_") || m.Name.StartsWith("set_") || m.Name.StartsWith("NativeFieldInfoPtr") || m.Name.StartsWith("NativeMethodInfoPtr")) continue;
                    sb.AppendLine($"  {t.FullName}.{m.Name} ({m.MemberType})");
                    if (++n > 150) break;
                }
            }
        }
        catch (Exception e) { sb.AppendLine("  <" + e.Message + ">"); }

        // Address presets of the units nobody lives in, with how many of each,
        // and whether they have a company and whether it is staffed.
        sb.AppendLine("== Property: address kinds nobody lives in (preset × count, company or not, staffed or not)");
        try
        {
            var staffed = StaffedCompanies();
            var kinds = new Dictionary<string, int>();
            foreach (var a in Sod.World.Addresses)
            {
                // Only addresses without a residence are counted; the key joins the preset name
                // with "no company", "business" or "closed business".
                if (a == null || a.residence != null) continue;
                var kind = (a.addressPreset != null ? a.addressPreset.name : "<none>")
                    + (a.company == null ? " · no company" : staffed.Contains(a.company.companyID) ? " · business" : " · closed business");
                kinds[kind] = kinds.TryGetValue(kind, out var c) ? c + 1 : 1;
            }
            foreach (var kv in kinds.OrderBy(k => k.Key)) sb.AppendLine($"  {kv.Key} × {kv.Value}");
        }
        catch (Exception e) { sb.AppendLine("  <" + e.Message + ">"); }

        // Every building with a business in it, and the other units in it that are
        // empty and nobody's. Names only, no residents.
        sb.AppendLine("== Property: buildings with businesses (business units / empty units, empty unit names)");
        try
        {
            // Per building name: staffed business units, empty units and up to three empty-unit
            // labels.
            var byB = new Dictionary<string, (int biz, int empty, List<string> names)>();
            foreach (var a in Sod.World.Addresses)
            {
                if (a == null || a.residence != null || a.building == null) continue;
                var b = a.building.name ?? "?";
                // The tuple is a value type, so `t` is a copy; without the write-back after the
                // branches, the counts would be lost.
                var t = byB.TryGetValue(b, out var e) ? e : (biz: 0, empty: 0, names: new List<string>());
                // Freed office ids come first, then a staffed company, then any other vacant
                // commercial unit.
                if (FreedOfficeIds.Contains(a.id)) { t.empty++; if (t.names.Count < 3) t.names.Add(a.company?.name + " (closed) [" + a.addressPreset?.name + "]"); }
                else if (a.company != null && StaffedCompanies().Contains(a.company.companyID)) t.biz++;
                else if (IsVacantCommercial(a)) { t.empty++; if (t.names.Count < 3) t.names.Add(((UnityEngine.Object)a).name + " [" + a.addressPreset?.name + "]"); }
                byB[b] = t;
            }
            // Only buildings with at least one business are printed, in name order.
            foreach (var kv in byB.Where(k => k.Value.biz > 0).OrderBy(k => k.Key))
                sb.AppendLine($"  {kv.Key}: {kv.Value.biz} businesses / {kv.Value.empty} empty  {string.Join(", ", kv.Value.names)}");
        }
        catch (Exception e) { sb.AppendLine("  <" + e.Message + ">"); }

        // What the game's own code names for making a unit a business.
        sb.AppendLine("== Generation: game methods about companies and addresses");
        var gen = new Regex("compan|vacant|assign|premises|business|SetupAddress|GenerateCompan|PlaceCompan|AddressPreset", RegexOptions.IgnoreCase);
        foreach (var typeName in new[] { "CityConstructor", "GenerationController", "CitizenCreator", "Company", "CompanyPreset", "NewAddress", "NewBuilding", "CityData", "Toolbox" })
        {
            // Each type is found by simple name, first match; at most 25 matching methods are
            // listed per type, with parameters and return type.
            var t = GameTypes().FirstOrDefault(x => x.Name == typeName);
            if (t == null) { sb.AppendLine($"  {typeName}: <not found>"); continue; }
            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .Where(m => gen.IsMatch(m.Name) && !m.Name.StartsWith("get_") && !m.Name.StartsWith("set_")).Take(25))
                sb.AppendLine($"  {typeName}.{m.Name}({string.Join(", ", m.GetParameters().Select(x => x.ParameterType.Name + " " + x.Name))}) : {m.ReturnType.Name}");
        }
        // Game members about illegal actions, by name.
        sb.AppendLine($"== Illegal actions (office counts as yours inside: {OfficeDecor.YoursWhileInside}, lent now: {HasOffice && Player.Instance != null && Player.Instance.apartmentsOwned.Contains(_office.Value.Unit.Native)})");
        var bad = new Regex("illegal|steal|theft|stolen|vandal", RegexOptions.IgnoreCase);
        foreach (var typeName in new[] { "Player", "Human", "InteractionController", "Interactable", "InteractablePreset", "GameplayController", "ActionController", "NewAddress" })
        {
            var t = GameTypes().FirstOrDefault(x => x.Name == typeName);
            if (t == null) continue;
            // Up to 20 distinct matching names per type; types not found are left out of this
            // section.
            var names = t.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .Where(m => bad.IsMatch(m.Name) && !m.Name.StartsWith("get_") && !m.Name.StartsWith("set_") && !m.Name.StartsWith("Native"))
                .Select(m => m.Name).Distinct().Take(20).ToList();
            if (names.Count > 0) sb.AppendLine($"  {typeName}: {string.Join(", ", names)}");
        }

        sb.AppendLine("== Property: empty commercial units nearest to you");
        // Each unit listed also shows the strict vacancy check and its price as `UnitPrice`
        // computes it.
        foreach (var a in VacantUnits(15))
        {
            var r = (AddressRef)a;
            sb.AppendLine($"  {UnitLabel(a)} – {r.Building.Name}, preset {a.addressPreset?.name}, strict {IsVacantCommercial(a, true)}, price {UnitPrice(a)}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// First registered tracker item, or null when none registered.
    /// </summary>
    private SodApi.ModItem? _hiddenCam => _camItems.FirstOrDefault(i => i.IsRegistered);
    /// <summary>
    /// Empty whenever there is no office or no camera store, so every feed check below is false
    /// without an office.
    /// </summary>
    private List<CamFeed> Feeds =>
        HasOffice && _cams != null ? (_cams.Value.Feeds ?? []) : [];

    /// <summary>
    /// Case-insensitive substring test; null or empty presets are never cameras.
    /// </summary>
    private static bool IsSecurityCamera(string? preset)
        => !string.IsNullOrEmpty(preset) && preset!.IndexOf("SecurityCamera", StringComparison.OrdinalIgnoreCase) >= 0;

    private bool Tapped(int itemId) => Feeds.Any(f => f.ItemId == itemId);

    private void DeclareCameras()
    {
        // World-scoped slot, separate from the office data.
        _cams = Mod.Save.Slot("cameras", () => new CamState(), 1, null, SaveScope.World);
        // One-time move from the office save to its own save data.
        WhenDataReady("cameras", () =>
        {
            var old = _office?.Value?.Cameras;
            // Moves old feeds only when there are some, the new slot is still empty, and this
            // session may write shared office data; after one move the old list is empty, so it
            // won't repeat.
            if (old == null || old.Count == 0 || _cams.Value.Feeds.Count > 0 || (_office.Shared && !Sod.Session.IsAuthority)) return;
            _cams.Update(c => { c.Feeds.AddRange(old); return c; });
            _office.Update(o => { o.Cameras = new(); return o; });
            Mod.Log.Info($"Cameras: moved {old.Count} feed(s) to their own save data");
        });
        try
        {
            // One tracker item per base in `CamBases`; the one built like "Lighter" is not sold at
            // the police automat.
            foreach (var (preset, like) in CamBases)
            {
                var lighter = like == "Lighter";
                var desc = Lang.T("A Bloodhound tracker linked to your office. Put it on a wall or down anywhere – it watches the room and sends what it sees to your office computers (Office app).");
                var item = Sod.Content.Item(preset, Lang.TL("Linked Bloodhound tracker"), b =>
                {
                    b.Like(like).Description(desc)
                        .Value(HiddenCamPrice);
                    if (!lighter) b.SoldAt("PoliceAutomat");
                });
                item.Dropped += _ => _camRefresh = 0;   // tick finds it wherever the player put it
                _camItems.Add(item);
            }
        }
        catch (Exception e) { Mod.Log.Warning("Cameras: hidden camera item failed: " + e.Message); }

        DeclareHiddenCamera();
        // Tapping needs the "surveillance" skill, a valid item whose preset is a security camera
        // and no existing tap; the four-second action adds the feed with notifications.
        Sod.Content.Action("camera-tap", Lang.TL("Tap this camera (agency)"))
            .Targets(ActionTargets.Furniture | ActionTargets.Items | ActionTargets.Other).Priority(6)
            .When(t => Has("surveillance")
                && t.Item.IsValid && IsSecurityCamera(t.PresetName) && !Tapped(t.Item.Id))
            .Long(4d, Lang.TL("Wiring in a tap"))
            .OnCompleted(ctx => AddFeed(ctx.Item, "tap", loud: true));
        // Removing a tap only needs an office and an existing feed for that item.
        Sod.Content.Action("camera-untap", Lang.TL("Remove your tap"))
            .Targets(ActionTargets.Furniture | ActionTargets.Items | ActionTargets.Other).Priority(6)
            .When(t => HasOffice && t.Item.IsValid && Tapped(t.Item.Id))
            .Long(2d, Lang.TL("Removing the tap"))
            .OnCompleted(ctx => RemoveFeed(ctx.Item.Id));
        try
        {
            Sod.Content.ComputerApp("cameras", Lang.TL("Office"), b => b
                .Where(IsOfficePc).IconLike("VMail").LoadTime(0.6f)
                .OnOpen(BuildCameraApp));
        }
        catch (Exception e) { Mod.Log.Warning("Cameras: app failed: " + e.Message); }
        // Video runs while the app is open; this sweep just finds linked cameras wherever they were put.
        Mod.Ticks.Every(3d, Lang.T("agency cameras"), CameraTick);
        // On world unload the seen set and refresh counter are cleared so a new world starts
        // fresh.
        Sod.Game.WorldUnloaded += _ => { _camSeen.Clear(); _camRefresh = 0; };
    }

    private static string FeedName(InteractableRef cam)
    {
        try
        {
            var room = cam.Room;
            var r = room.IsValid ? room.Name : "";
            var b = room.IsValid && room.Address.IsValid ? room.Address.Native?.name ?? "" : "";
            // Examples: room "Office" at "Acme" gives "Office, Acme"; a room name already
            // containing "Acme" stays as is; no room name gives "Acme", or "Camera" when both are
            // empty.
            return string.IsNullOrEmpty(r) ? (string.IsNullOrEmpty(b) ? "Camera" : b)
                : (string.IsNullOrEmpty(b) || r.Contains(b)) ? r : r + ", " + b;
        }
        catch { return "Camera"; }
    }

    private bool AddFeed(InteractableRef cam, string kind, bool loud)
    {
        // Refuses without an office, for an invalid item or one already tapped, and at `MaxFeeds`
        // feeds; only loud calls tell the player why.
        if (!HasOffice || !cam.IsValid || Tapped(cam.Id)) return false;
        if (Feeds.Count >= MaxFeeds)
        {
            if (loud) Sod.Hud.Notify(Lang.F($"Your office can watch {MaxFeeds} cameras – remove one in the Office app first."), NotifyStyle.Warning);
            return false;
        }
        // A camera outside any room is stored with room id -1.
        var feed = new CamFeed { ItemId = cam.Id, Kind = kind, Name = FeedName(cam), RoomId = cam.Room.IsValid ? cam.Room.Id : -1 };
        // `??=` covers a null feed list before adding.
        _cams.Update(c => { (c.Feeds ??= []).Add(feed); return c; });
        Mod.Log.Info($"Cameras: {kind} {feed.Name} (item {cam.Id}, room {feed.RoomId})");
        if (loud) Sod.Hud.Notify(Lang.F($"Camera tapped: {feed.Name}. Watch it on the office computers (Office app → Feeds)."), NotifyStyle.Success);
        return true;
    }

    private void RemoveFeed(int itemId)
    {
        var old = Feeds.FirstOrDefault(x => x.ItemId == itemId);
        // Unknown item ids are ignored without a message.
        if (old == null) return;
        _cams.Update(c => { c.Feeds.RemoveAll(x => x.ItemId == itemId); return c; });
        Sod.Hud.Notify(Lang.F($"Camera removed: {old.Name}."));
    }

    /// <summary>
    /// Both overloads let `ToRef(found)` compile whether `FindInteractables` yields game objects or
    /// refs.
    /// </summary>
    private static SodApi.InteractableRef ToRef(Interactable i) => (SodApi.InteractableRef)i;
    private static SodApi.InteractableRef ToRef(SodApi.InteractableRef r) => r;

    private void RefreshHiddenCameras()
    {
        // Feeds of kind "camera" are dropped first; then every placed copy of each registered
        // tracker preset is wired and linked.
        if (Feeds.Any(f => f.Kind == "camera")) _cams.Update(c => { c.Feeds.RemoveAll(f => f.Kind == "camera"); return c; });
        foreach (var item in _camItems.Where(i => i.IsRegistered))
            foreach (var found in Sod.World.FindInteractables(item.PresetName))
            {
                var cam = ToRef(found);
                // Trackers still carried in an inventory are not linked.
                if (!cam.IsValid || cam.IsInInventory) continue;
                WireCamera(cam);
                var f = Feeds.FirstOrDefault(z => z.ItemId == cam.Id);
                var room = cam.Room.IsValid ? cam.Room.Id : -1;
                // A new tracker gets a quiet "hidden" feed with one success notice if it was
                // added; a known one that moved to another room gets its room id and name updated.
                if (f == null)
                {
                    if (AddFeed(cam, "hidden", loud: false))
                        Sod.Hud.Notify(Lang.F($"Linked Bloodhound tracker running: {FeedName(cam)}."), NotifyStyle.Success);
                }
                else if (f.RoomId != room) _cams.Update(c => { f.RoomId = room; f.Name = FeedName(cam); return c; });
            }
    }
}
