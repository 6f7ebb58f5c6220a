/*
 * Lets the detective buy a vacant commercial unit as an office, sell it again, and see open client
 * requests on note cards, by reaching into the game's DDS text tables through reflection.
 * DeclareOffice registers the save slots, the network variable, a change handler and three player
 * actions. Once data is ready, PrepareOffices adopts the saved list of freed units and, on the
 * authority only, closes firms once per save so units come up for sale. IsVacantCommercial,
 * VacantUnits and UnitPrice feed ShowListings and OfferUnit, whose popups end in BuyOffice.
 * WriteNoteText and NoteCardTick share _ddsFailed: once either sets it, both return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using SodApi;
using UnityEngine;
using LocalizedString = SodApi.LocalizedText;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
    {
        /// <summary>
        /// Finds the Toolbox type through GameType and reads its public static Instance property;
        /// the result is null when the type or the property is not found.
        /// </summary>
        private static object GameToolbox()
        {
            return GameType("Toolbox")?.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
        }

        /// <summary>
        /// Tries three field spellings in order. For kind "Message" these are "allDDSMessages",
        /// "allDDSMessage" and "ddsMessages"; the first non-null value wins, otherwise null.
        /// </summary>
        private static object DdsTable(object toolbox, string kind)
        {
            foreach (string name in new[] { "allDDS" + kind + "s", "allDDS" + kind, "dds" + kind + "s" })
            {
                object table = Native.Get(toolbox, name);
                if (table != null) return table;
            }
            return null;
        }

        private static bool DictHas(object dict, string key)
        {
            try
            {
                // ContainsKey is called by reflection so any dictionary type the game exposes
                // works; a missing method gives null, which the pattern test turns into false, and
                // a thrown exception also gives false.
                return dict.GetType().GetMethod("ContainsKey")?.Invoke(dict, new object[] { key }) is bool has && has;
            }
            catch { return false; }
        }

        private bool DictPut(object dict, string key, object value)
        {
            try
            {
                // set_Item is the indexer setter, which replaces an existing entry instead of
                // throwing on a duplicate key; Add is only the fallback when no indexer exists.
                var setter = dict.GetType().GetMethod("set_Item");
                if (setter != null)
                {
                    setter.Invoke(dict, new object[] { key, value });
                    return true;
                }
                dict.GetType().GetMethod("Add")?.Invoke(dict, new object[] { key, value });
                return true;
            }
            catch (Exception ex) { Mod.Log.Info("Notes: dictionary add failed: " + (ex.InnerException ?? ex).Message); return false; }
        }

        /// <summary>Writes the request text into the game's note cards: the text goes into a
        /// DDS block named "newlife-req-" plus the case id, a DDS message "newlife-req-msg-"
        /// plus the case id shows that block, and the note is pointed at the message.</summary>
        private bool WriteNoteText(object note, ClientCase c)
        {
            // _ddsFailed stays set after any failure, so later notes skip all the reflection work
            // below.
            if (_ddsFailed || note == null) return false;
            try
            {
                string block = "newlife-req-" + c.Id;
                string msgId = "newlife-req-msg-" + c.Id;
                // Layout is the short headline, a blank line, the full request, a blank line, then
                // a dash and the client's name; NoteCardTick builds the same text.
                string text = CaseShort(c) + "\n\n" + CaseText(c) + "\n\n– " + c.ClientName;
                // The block text is registered on every call, even when the message for this case
                // was built earlier.
                Sod.Text.Add("dds.blocks", block, text);

                // _ddsMade caches message ids already placed in the table, so the table lookups
                // and object creation run at most once per case id.
                if (!_ddsMade.Contains(msgId))
                {
                    object tb = GameToolbox();
                    object messages = DdsTable(tb, "Message");
                    object blocks = DdsTable(tb, "Block");
                    // Without a message table nothing can point a note at the text, so the flag
                    // stops all further attempts.
                    if (messages == null)
                    {
                        _ddsFailed = true;
                        Mod.Log.Info("Notes: no DDS message table found – note cards stay empty");
                        return false;
                    }
                    // If the table already holds this id, no new message is built, but the id is
                    // still cached below.
                    if (!DictHas(messages, msgId))
                    {
                        var messageType = GameType("DDSMessageSave");
                        var conditionType = GameType("DDSBlockCondition");
                        var blockType = GameType("DDSBlockSave");
                        if (messageType == null || conditionType == null)
                        {
                            _ddsFailed = true;
                            Mod.Log.Info($"Notes: DDS types missing (message {messageType != null}, condition {conditionType != null})");
                            return false;
                        }
                        // The block save object is optional: it is created only when the block
                        // table and type both exist and the block is absent. The message's
                        // condition names the block by id either way.
                        if (blocks != null && blockType != null && !DictHas(blocks, block))
                        {
                            var b = System.Activator.CreateInstance(blockType);
                            Native.Set(b, "id", block);
                            Native.Set(b, "name", block);
                            DictPut(blocks, block, b);
                        }
                        var msg = System.Activator.CreateInstance(messageType);
                        Native.Set(msg, "id", msgId);
                        Native.Set(msg, "name", msgId);
                        // The condition ties the message to the block by its id and is flagged to
                        // always display.
                        var cond = System.Activator.CreateInstance(conditionType);
                        Native.Set(cond, "blockID", block);
                        Native.Set(cond, "alwaysDisplay", true);
                        var list = Native.Get(msg, "blocks");
                        if (list == null) { Mod.Log.Info("Notes: message has no block list"); _ddsFailed = true; return false; }
                        var add = list.GetType().GetMethod("Add");
                        add?.Invoke(list, new object[] { cond });
                        // If storing the message fails, the id is not cached and the flag stops
                        // further attempts.
                        if (!DictPut(messages, msgId, msg)) { _ddsFailed = true; return false; }
                    }
                    _ddsMade.Add(msgId);
                }

                // The single | does not short-circuit, so both fields are written even when the
                // first succeeds; the result is true if either write took.
                bool set = Native.Set(note, "dds", msgId) | Native.Set(note, "ddsOverride", msgId);
                // The log reads the registered block text back and shows only its first line, with
                // "<missing>" when nothing is stored.
                Mod.Log.Info($"Notes: note {Native.Get(note, "id")} → message {msgId} ({(set ? "set" : Lang.T("no dds field"))}); text check: \"{(Sod.Text.Get("dds.blocks", block, "<missing>")).Split('\n')[0]}\"");
                return set;
            }
            catch (Exception ex) { _ddsFailed = true; Mod.Log.Warning("Notes: writing the note text failed: " + (ex.InnerException ?? ex).Message); return false; }
        }

        /// <summary>When a note card hosting an open request is looked at, put the request
        /// text into the card's summary message as well: into the blocks it already has, or
        /// into a block of our own added to it when it has none.</summary>
        private void NoteCardTick()
        {
            // Returns early without an office or after an earlier DDS failure.
            if (!HasOffice || _ddsFailed) return;
            try
            {
                var looking = Sod.Player.LookingAt;
                // _cardNoteShown holds the last card id handled, so looking at the same card
                // repeatedly does the work once. Cards with no matching offer do not update it.
                if (looking == null || !(Native.Get(looking, "id") is int id) || id == _cardNoteShown) return;
                var c = _office.Value.Offers.FirstOrDefault(x => x.NoteId == id);
                if (c == null) return;

                // The id is recorded before the message lookup, so a card whose preset has no
                // summary message is not retried on every tick.
                _cardNoteShown = id;
                // The message id comes from the card's preset rather than from the note, so it is
                // the message named by summaryMessageSource for that preset.
                string src = Native.Get(Native.Get(looking, "preset"), "summaryMessageSource") as string;
                var messages = DdsTable(GameToolbox(), "Message");
                if (string.IsNullOrEmpty(src) || messages == null || !DictHas(messages, src))
                {
                    Mod.Log.Info($"Notes: no summary message for the card ({src})");
                    return;
                }
                // get_Item is the indexer getter; its presence was checked just above with
                // DictHas.
                var msg = messages.GetType().GetMethod("get_Item")?.Invoke(messages, new object[] { src });
                string text = CaseShort(c) + "\n\n" + CaseText(c) + "\n\n– " + c.ClientName;
                // n counts blocks with a non-empty id. Each such block's text is replaced with the
                // request text.
                int n = 0;
                foreach (var bl in Native.Items(Native.Get(msg, "blocks")))
                {
                    string bid = Native.Get(bl, "blockID") as string;
                    if (string.IsNullOrEmpty(bid)) continue;
                    Sod.Text.Add("dds.blocks", bid, text);
                    n++;
                }
                // With no usable block, a block of our own, "newlife-req-" plus the case id, is
                // registered and appended to the message as an always-display condition.
                if (n == 0)
                {
                    string block = "newlife-req-" + c.Id;
                    Sod.Text.Add("dds.blocks", block, text);
                    var cond = System.Activator.CreateInstance(GameType("DDSBlockCondition"));
                    Native.Set(cond, "blockID", block);
                    Native.Set(cond, "alwaysDisplay", true);
                    // A null block list makes the whole chain yield null, so nothing is added and
                    // no error is raised.
                    Native.Get(msg, "blocks")?.GetType().GetMethod("Add")?.Invoke(Native.Get(msg, "blocks"), new object[] { cond });
                }
                Mod.Log.Info($"Notes: card text set to '{CaseShort(c)}' (message {src}, {n} block(s))");
            }
            catch (Exception ex) { Mod.Log.Info("Notes: card text: " + (ex.InnerException ?? ex).Message); }
        }

        /// <summary>
        /// Builds a diagnostic report. It lists up to 20 Toolbox properties whose name contains
        /// "dds" with their Count, the declared public properties of the three DDS types, and, for
        /// office interactables that are notes or client-request presets, their dds, ddsOverride
        /// and preset summary fields. Exceptions end up in the text instead of being thrown.
        /// </summary>
        private string DumpNoteText()
        {
            var sb = new StringBuilder("== Note text\n");
            try
            {
                object tb = GameToolbox();
                if (tb == null) return sb.AppendLine("  Toolbox not found").ToString();
                foreach (var p in tb.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic).Where(p => p.Name.IndexOf("dds", StringComparison.OrdinalIgnoreCase) >= 0).Take(20))
                {
                    object v = null; try { v = p.GetValue(tb); } catch { }
                    // Shows "null" for a null value, the Count when the value has one, and an
                    // empty string otherwise.
                    string k = v == null ? "null" : (Native.Get(v, "Count")?.ToString() ?? "");
                    sb.AppendLine($"  Toolbox.{p.Name} : {p.PropertyType.Name} ({k})");
                }
                foreach (var name in new[] { "DDSMessageSave", "DDSBlockCondition", "DDSBlockSave" })
                {
                    var t = GameType(name);
                    sb.AppendLine($"  {name}: " + (t == null ? "<not found>" : string.Join(", ", t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Select(x => x.Name).Take(20))));
                }
                if (HasOffice)
                    foreach (var i in Sod.World.InteractablesIn(_office.Value.Unit))
                    {
                        string j = i.PresetName() ?? "";
                        if (j != "Note" && !j.EndsWith("client-request") && !j.EndsWith("client-request-ad")) continue;
                        object raw = i;
                        sb.AppendLine($"  {j} id {Native.Get(raw, "id")}: dds \"{Native.Get(raw, "dds")}\", ddsOverride \"{Native.Get(raw, "ddsOverride")}\", preset summary \"{Native.Get(Native.Get(raw, "preset"), "summaryMessageSource")}\"");
                    }
            }
            catch (Exception ex) { sb.AppendLine("  <" + ex.Message + ">"); }
            return sb.ToString();
        }

        // ---------------- own office (buy and customize buildings for sale) -------------

        private bool HasOffice => _office != null && _office.Value.Unit.IsValid;

        private void DeclareOffice()
        {
            // The office state is saved per world and the firm memory per player; OfficeStore
            // receives both the slot and the network variable.
            _officeSlot = Mod.Save.Slot("office", () => new OfficeState(), 1, null, SaveScope.World);
            _firms = Mod.Save.Slot("firms", () => new FirmMemory(), 1, null, SaveScope.PerPlayer);
            var netMemo = Mod.Net.Var<OfficeState>("agency", null, true);
            _office = new OfficeStore(_officeSlot, netMemo, () => SharedAgency);
            // seen lives in the closure and holds the last "unit id|name|kind" key. The first
            // change always differs from "" and runs the full refresh; later changes that keep all
            // three values only repaint the panel.
            string seen = "";
            _office.Changed += () =>
            {
                var s = _office.Value;
                string key = $"{s.Unit.Id}|{s.Name}|{s.UnitKind}";
                if (key != seen)
                {
                    seen = key;
                    RefreshAfterOfficeChange();
                }
                else
                    RefreshPanel();
            };
            // A field copy of the price setting, kept current through OnChanged, which the static
            // UnitPrice reads.
            _officePricePercent = _officePrice.Value;
            _officePrice.OnChanged((int v) => _officePricePercent = v);
            // SyncOffice runs before PrepareOffices once the "office" data is ready.
            WhenDataReady("office", () => { SyncOffice(); PrepareOffices(); });
            // Clears the static owned id on world unload, so IsVacantCommercial does not exclude a
            // unit by an id left over from the previous world.
            Sod.Game.WorldUnloaded += _ => OwnedOfficeId = -1;

            // Listings appear only for a detective without an office, on targets whose preset name
            // matches SaleBoardWords.
            Sod.Content.Action("office-listings", Lang.TL("Commercial units for sale"))
                .Targets(ActionTargets.Furniture | ActionTargets.Doors | ActionTargets.Citizens | ActionTargets.Other).Priority(6)
                .When(target => IsDetective && !HasOffice && MatchesWords(target.PresetName, SaleBoardWords))
                .Long(1.0, Lang.TL("Reading the listings"))
                .OnCompleted(ctx => ShowListings());

            // Buying on the spot requires the target's address to be the one the player stands in
            // and to pass the vacancy test; the offer is then made for the player's address.
            Sod.Content.Action("office-buy-here", Lang.TL("Buy this unit"))
                .Targets(ActionTargets.Furniture | ActionTargets.Doors | ActionTargets.Other).Priority(4)
                .When(target =>
                    IsDetective && !HasOffice &&
                    target.Address.IsValid &&
                    target.Address == Sod.Player.Address &&
                    IsVacantCommercial(target.Address.Native))
                .Long(1.0, Lang.TL("Looking around"))
                .OnCompleted(ctx => OfferUnit(Sod.Player.Address));

            // Selling is offered only on doors that lead into the office from outside, as tested
            // by IsOfficeEntrance.
            Sod.Content.Action("office-sell", Lang.TL("Sell your office"))
                .Targets(ActionTargets.Doors).Priority(1)
                .When(target => HasOffice && IsOfficeEntrance(target.Door))
                .Long(2.0, Lang.TL("Calling the agent"))
                .OnCompleted(ctx => SellOffice());
        }

        /// <summary>On every machine, adopts the saved list of freed offices. Once per save,
        /// the authority closes one single-site firm in each building that has no office yet,
        /// so that its unit comes up for sale.</summary>
        private void PrepareOffices()
        {
            // Runs only once the start-state slot exists.
            if (_start == null) return;
            // The freed list is rebuilt from the save on every machine before the version check,
            // so clients get it even though only the authority closes firms.
            FreedOfficeIds.Clear();
            foreach (int id in _start.Value.FreedOffices) FreedOfficeIds.Add(id);
            // Once the save records OfficesVersionNow, nothing further is closed.
            if (_start.Value.OfficesVersion >= OfficesVersionNow) return;
            if (!Sod.Session.IsAuthority) return;

            // Census, read from the citizens: how many people each firm has.
            var staff = new Dictionary<int, int>();
            foreach (var ctz in Sod.World.Citizens)
            {
                try
                {
                    // Citizens whose cast or job chain throws are skipped.
                    var firm = ((Human)ctz)?.job?.employer;
                    if (firm == null) continue;
                    staff[firm.companyID] = staff.TryGetValue(firm.companyID, out int n) ? n + 1 : 1;
                }
                catch { }
            }
            // Local function giving the head count of the unit's company, or 0 when it has no
            // company or no counted employee.
            int StaffOf(NewAddress unit) => unit.company != null && staff.TryGetValue(unit.company.companyID, out int count) ? count : 0;

            // Counts addresses per company; a count of 1 later marks a firm with a single site.
            var firmsPerCompany = new Dictionary<int, int>();
            foreach (var a in Sod.World.Addresses)
            {
                try
                {
                    if (a?.company == null) continue;
                    firmsPerCompany[a.company.companyID] = firmsPerCompany.TryGetValue(a.company.companyID, out int n) ? n + 1 : 1;
                }
                catch { }
            }
            // Per building, this holds the firms that may be closed, whether an office is already
            // present, and the building name.
            var buildings = new Dictionary<int, (List<NewAddress> firms, bool hasOffice, string name)>();
            foreach (var a in Sod.World.Addresses)
            {
                try
                {
                    // Residences and addresses without a building are skipped.
                    if (a == null || a.building == null || a.residence != null) continue;
                    int b = a.building.buildingID;
                    var (firms, hasOffice, bname) = buildings.TryGetValue(b, out var v) ? v : (new List<NewAddress>(), false, a.building.name);
                    string presetName = a.addressPreset != null ? a.addressPreset.name : "";
                    var with = a.company;
                    // Checked in order: a freed unit or our own office preset marks the building
                    // as having an office, and so does an unstaffed office-type firm. Otherwise a
                    // staffed single-site firm counts as a candidate only if NeverClose does not
                    // match, its preset does not start with "NewLife", and it is not the player's
                    // company.
                    if (FreedOfficeIds.Contains(a.id) || presetName == "NewLifeDetectiveOffice")
                        hasOffice = true;
                    else if (with != null && OfficeType.IsMatch(presetName) && StaffOf(a) == 0)
                        hasOffice = true;
                    else if (with != null && StaffOf(a) > 0 && !NeverClose.IsMatch(presetName) &&
                             !presetName.StartsWith("NewLife", StringComparison.Ordinal) && firmsPerCompany.TryGetValue(with.companyID, out int k) && k == 1 &&
                             with.companyID != OwnCompanyId)
                        firms.Add(a);
                    // The entry is written back even when nothing was added, so the hasOffice flag
                    // is kept.
                    buildings[b] = (firms, hasOffice, bname);
                }
                catch { }
            }

            var freed = new List<int>(_start.Value.FreedOffices);

            int closed = 0, buildCount = 0;
            foreach (var (firms, hasOffice, bname) in buildings.Values)
            {
                // Buildings without candidates are skipped and not counted. buildCount includes
                // buildings that already have an office.
                if (firms.Count == 0) continue;
                buildCount++;
                bool named = hasOffice;
                if (named) continue;
                // First choice: among candidates whose preset occurs at least twice in the
                // building, the one with the fewest staff. For example, two cafés with 3 and 5
                // staff plus one bank gives the 3-staff café; OrderBy is stable, so ties keep
                // their listed order.
                var victim = firms
                    .GroupBy(a => a.addressPreset != null ? a.addressPreset.name : "")
                    .Where(g => g.Count() >= 2)
                    .SelectMany(g => g)
                    .OrderBy(StaffOf)
                    .FirstOrDefault();
                // The label is built before the fallback and replaced when the fallback is used.
                string how = Lang.T("a second ") + (victim?.addressPreset?.name);
                if (victim == null)
                {
                    // Fallback: the least-staffed candidate whose preset matches OfficeType.
                    victim = firms.Where(a => OfficeType.IsMatch(a.addressPreset != null ? a.addressPreset.name : ""))
                        .OrderBy(StaffOf).FirstOrDefault();
                    how = Lang.T("the smallest office firm");
                }
                // A building with neither a duplicate firm nor an office-type firm keeps all its
                // firms.
                if (victim == null) continue;

                string closedFirm = victim.company.name;
                int closedCount = StaffOf(victim);
                try
                {
                    // The firm's staff ids are gathered and stored with the unit id before
                    // CloseBusiness is called.
                    var staffIds = new List<int>();
                    foreach (var ctz in Sod.World.Citizens)
                    {
                        try
                        {
                            var firm = ((Human)ctz)?.job?.employer;
                            if (firm != null && firm.companyID == victim.company.companyID) staffIds.Add(((Human)ctz).humanID);
                        }
                        catch { }
                    }
                    RememberFirmStaff(victim.id, staffIds);

                    victim.CloseBusiness();
                    // freed goes into the save; FreedOfficeIds makes the unit count as vacant at
                    // once.
                    freed.Add(victim.id);
                    FreedOfficeIds.Add(victim.id);
                    closed++;
                    Mod.Log.Info($"Offices: {closedFirm} closed down in {bname} ({how}, {closedCount} staff) – {victim.name} [{victim.addressPreset?.name}] is for sale");
                }
                catch (Exception ex) { Mod.Log.Warning($"Offices: could not close {closedFirm} in {bname}: {ex.Message}"); }
            }

            // Making the timestamp old forces StaffedCompanies to recount on its next call.
            _staffedAt = -999f;
            // The list and the version are saved together, so the closing happens once per save.
            _start.Update(s => { s.FreedOffices = freed; s.OfficesVersion = OfficesVersionNow; return s; });
            Mod.Log.Info($"Offices: {closed} office(s) freed; {buildCount} buildings with businesses");
        }

        /// <summary>
        /// A door counts as an office entrance when exactly one side of its wall is in the office.
        /// The inequality rejects doors with both sides inside and doors unrelated to the office; a
        /// missing location gives -1 for that side.
        /// </summary>
        private bool IsOfficeEntrance(DoorRef door)
        {
            try
            {
                if (!door.IsValid) return false;
                object wall = Native.Get(door.Native, "wall");
                int a = AddressIdOf(Native.Get(Native.Get(wall, "node"), "gameLocation"));
                int b = AddressIdOf(Native.Get(Native.Get(Native.Get(wall, "otherWall"), "node"), "gameLocation"));
                int o = _office.Value.Unit.Id;
                return (a == o) != (b == o);
            }
            catch { return false; }
        }

        /// <summary>
        /// Yields -1 when the location is not a NewGameLocation or has no address.
        /// </summary>
        private static int AddressIdOf(object gameLocation)
        {
            var a = (gameLocation as NewGameLocation)?.thisAsAddress;
            return a != null ? a.id : -1;
        }

        private void SyncOffice()
        {
            // OwnedOfficeId is -1 without an office; the decor is then returned, otherwise it is
            // adopted.
            OwnedOfficeId = HasOffice ? _office.Value.Unit.Id : -1;
            if (OwnedOfficeId < 0) OfficeDecor.Return();
            else OfficeDecor.AdoptAfterLoad();
        }

        /// <summary>
        /// Returns the set of employer company ids, shared statically and rebuilt at most once
        /// every 60 real-time seconds.
        /// </summary>
        private static HashSet<int> StaffedCompanies()
        {
            if (_staffed != null && Time.realtimeSinceStartup - _staffedAt < 60f) return _staffed;
            var s = new HashSet<int>();
            foreach (var ctz in Sod.World.Citizens)
                try
                {
                    var firm = ((Human)ctz)?.job?.employer;
                    if (firm != null) s.Add(firm.companyID);
                }
                catch { }
            _staffed = s;
            _staffedAt = Time.realtimeSinceStartup;
            return s;
        }

        internal static bool IsVacantCommercial(NewAddress a, bool strict = false)
        {
            try
            {
                // Residences, outdoor areas, lobbies and addresses without a building are never
                // vacant units.
                if (a == null || a.residence != null || a.isOutside || a.isLobby || a.building == null) return false;
                // Units the player already holds or uses in another role are excluded.
                if (a.id == OwnedOfficeId || a.id == OwnedBusinessId || a.id == OwnedBranchId || a.id == ShelterAddressId || PlaceAddressIds.Contains(a.id))
                    return false;
                // Freed units are accepted before the preset, name, building and staff filters
                // run.
                if (FreedOfficeIds.Contains(a.id)) return true;      // a firm closed down there
                string preset = a.addressPreset != null ? a.addressPreset.name : "";
                if (preset == "EmptyDen") return false;
                if (NotAUnit.IsMatch(preset) || NotAUnit.IsMatch(a.name ?? "")) return false;
                // units in parks, plazas, piers and the like are not offices
                string noun = (Native.Get(a.building, "name") as string) + " " + (Native.Get(Native.Get(a.building, "preset"), "name") as string);
                if (Regex.IsMatch(noun, @"park|plaza|square|garden|yard|playground|cemetery|pier|dock", RegexOptions.IgnoreCase))
                    return false;
                string pname = "";
                if (a.company != null)
                {
                    // A company that still employs anyone means the unit is occupied.
                    if (StaffedCompanies().Contains(a.company.companyID)) return false;
                    pname = a.company.preset != null ? a.company.preset.name : "";
                }
                // In strict mode the unit preset or the company preset must look like an office.
                if (strict && !OfficeLike.IsMatch(preset + " " + pname))
                    return false;
                return Sod.World.Residents(a).Count == 0;     // nobody lives there, empty or not
            }
            catch { return false; }
        }

        /// <summary>
        /// Example at 100 percent: a game price of 4125 gives 82.5 steps of 50, which Math.Round
        /// takes to the even 82, so 4100. A price of 2000 at 60 percent gives 1200, which is raised
        /// to the floor of 1500. A failed or zero price counts as 3000, and an "EmptyDen" unit
        /// always costs 900.
        /// </summary>
        private static int UnitPrice(NewAddress a)
        {
            int price = 0;
            try { price = a.GetPrice(true); } catch { }
            if (price <= 0) price = 3000;
            const int floor = 1500, ceil = 6000;   // a small office to a shop, whatever the game prices it at
            int p = (int)Math.Round((a.addressPreset != null && a.addressPreset.name == "EmptyDen" ? 900 : Math.Max(floor, Math.Min(ceil, price * _officePricePercent / 100.0))) / 50.0) * 50;
            return p;                              // the game's price scaled by the price setting and clamped, in steps of 50
        }

        /// <summary>Empty commercial units, nearest first.</summary>
        private List<NewAddress> VacantUnits(int max)
        {
            var player = Sod.Player.Position;
            var found = new List<(NewAddress a, float d)>();
            // The strict pass runs first; the loose pass runs only when the strict pass found
            // nothing.
            foreach (bool strict in new[] { true, false })
            {
                foreach (var a in Sod.World.Addresses)
                    if (IsVacantCommercial(a, strict))
                    {
                        var b = ((AddressRef)a).Building;
                        // Units without a valid building sort far behind any measured distance.
                        float dd = b.IsValid ? Vector3.Distance(player, b.Position) : float.MaxValue / 4;
                        // Units not freed by closing a firm get a large penalty, and empty dens a
                        // larger one. Freed units therefore sort first, then other units, then
                        // dens, each group by distance.
                        if (!FreedOfficeIds.Contains(a.id))
                            dd += (a.addressPreset != null && a.addressPreset.name == "EmptyDen") ? 1_000_000f : 500_000f;
                        found.Add((a, dd));
                    }
                if (found.Count > 0) break;
            }
            return found.OrderBy(x => x.d).Take(max).Select(x => x.a).ToList();
        }

        private static string UnitLabel(NewAddress a)
        {
            string n = ((AddressRef)a).Name;
            // A unit that still has a company record is labelled as a closed business.
            return a.company != null ? Lang.F($"{n} (closed business)") : n;
        }

        private void ShowListings()
        {
            // Only one office popup at a time; a call while one is open does nothing.
            if (_officePopup != null && !_officePopup.IsDone) return;
            var units = VacantUnits(3);
            if (units.Count == 0)
            {
                Sod.Hud.Notify(Lang.T("No commercial units for sale right now."));
                return;
            }
            var lines = units.Select(a => Lang.F($"• {UnitLabel(a)} ({((AddressRef)a).Building.Name}) – {UnitPrice(a)} Crows")).ToList();
            // Button 0 closes the popup and button i buys units[i - 1]; other indices do nothing.
            var labels = new List<string> { "Close" };
            labels.AddRange(units.Select(a => "Buy " + ((AddressRef)a).Name));
            Mod.Log.Info("Office listings: " + string.Join(" | ", lines));
            _officePopup = Sod.Hud.Popup(Lang.T("Commercial units for sale"),
                Lang.T("Empty units nearest to you, ready to become your office:\n\n") + string.Join("\n", lines) +
                Lang.F($"\n\nYou have {Sod.Player.Money} Crows."),
                labels.ToArray(),
                i => { if (i >= 1 && i <= units.Count) BuyOffice(units[i - 1]); });
        }

        private void OfferUnit(AddressRef unit)
        {
            var a = unit.Native;
            // Does nothing without a native address or while another office popup is still open.
            if (a == null || _officePopup != null && !_officePopup.IsDone) return;
            int price = UnitPrice(a);
            _officePopup = Sod.Hud.Confirm(Lang.F($"Buy {unit.Name}?"),
                Lang.F($"{unit.Name} in {unit.Building.Name} is empty and for sale.\nPrice: {price} Crows (you have {Sod.Player.Money}).\n\n") +
                Lang.T("It becomes your office: keys, the door code, and nobody minds you being here."),
                yes => { if (yes) BuyOffice(a); },
                Lang.T("Buy it"), Lang.T("Not now"));
        }
    }
}
