/*
 * Runs the detective agency's daily staff wages, the secretary's morning briefing, two reflection
 * dumps (office board and outfits) and the outfit wardrobe. PayStaff charges the summed wages of
 * members whose Status is "staff". When the money falls short, unpaid days build up and members
 * quit on the third. DeclareOutfits creates a per-character save slot, registers the shop items
 * and a tick that moves bought items from the inventory into the wardrobe, and adds a wardrobe
 * action at home. OpenWardrobe then leads to ChangeInto, which assumes DeclareOutfits has already
 * set _outfits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using HarmonyX = HarmonyLib.Harmony;
using BepInEx;
using HarmonyLib;
using SodApi;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    // ---------- paying the staff ----------

    private void PayStaff()
    {
        // Nothing is paid without an office, or when AgencyRunsHere is false for this session.
        if (!HasOffice || !AgencyRunsHere) return;
        // The snapshot list holds the same objects as _office, so the Update lambdas below change
        // the saved members directly.
        var staff = _office.Value.Staff.Where(s => s.Status == "staff").ToList();
        if (staff.Count == 0) return;
        // For example, two staff at 40 and 60 Crows give a bill of 100.
        int bill = staff.Sum(s => s.DailyWage);
        // In a shared agency only the player's share must be affordable, using integer division
        // with at least one player: a bill of 100 among 3 players needs 33. The full bill is still
        // passed to AgencyMoney.
        if (SodApi.Sod.Player.Money >= (SharedAgency ? bill / Math.Max(1, SodApi.Sod.Session.PlayerCount) : bill))
        {
            AgencyMoney(-bill, Lang.T("staff wages"));
            // Paying resets each member's unpaid streak and adds the bill to the week's wage
            // total.
            _office.Update(o => { foreach (var s in staff) s.UnpaidDays = 0; o.WeekWages += bill; return o; });
            // The notice appears only in a solo agency; the log line and the mood update run in
            // both cases.
            if (!SharedAgency) SodApi.Sod.Hud.Notify(Lang.F($"Wages paid: {bill} Crows for {staff.Count} staff."), NotifyStyle.Info);
            Mod.Log.Info($"Staff: wages {bill} paid");
            DailyMood(paid: true);
        }
        else
        {
            // Quitters are gathered outside the lambda so that ReleaseCasesOf can run after the
            // office state has been updated.
            var quit = new List<StaffMember>();
            _office.Update(o =>
            {
                foreach (var s in staff)
                {
                    s.UnpaidDays++;
                    // A third unpaid day in a row (UnpaidDays reaching 3) makes the member quit.
                    if (s.UnpaidDays >= 3) quit.Add(s);
                }
                foreach (var s in quit)
                {
                    o.Staff.Remove(s);
                    // Only members whose Hired flag is false have their citizen id added to
                    // Dismissed.
                    if (!s.Hired) o.Dismissed.Add(s.CitizenId);
                    RestoreTitle(s);
                }
                return o;
            });
            // Each quitter's cases are released only after the save update has finished.
            foreach (var s in quit) ReleaseCasesOf(s);
            // The warning names the members who quit, or otherwise says the staff are unhappy.
            AgencyNotify(Lang.F($"You couldn't pay the wages ({bill} Crows).") + (quit.Count > 0 ? Lang.F($" {string.Join(", ", quit.Select(s => s.Name))} quit.") : Lang.T(" Your staff are unhappy.")), NotifyStyle.Warning);
            Mod.Log.Info($"Staff: wages {bill} unpaid; quit: {quit.Count}");
            DailyMood(paid: false);
        }
    }

    /// <summary>
    /// Builds diagnostic text by reflection: the office unit, its company and the evidence entries
    /// of both, followed by every staff-board interactable inside the unit.
    /// </summary>
    private string DumpOfficeBoard()
    {
        var sb = new StringBuilder("== Office board and name\n");
        if (!HasOffice) return sb.AppendLine("  no office").ToString();
        try
        {
            var unitNative = _office.Value.Unit.Native;
            foreach (var (name, o) in new (string, object)[] { ("address", unitNative), ("company", unitNative?.company), ("address.evidenceEntry", Native.Get(unitNative, "evidenceEntry")), ("company.evidenceEntry", Native.Get(unitNative?.company, "evidenceEntry")) })
            {
                if (o == null) { sb.AppendLine($"  {name}: <none>"); continue; }
                sb.AppendLine($"  {name}: {o.GetType().FullName}");
                // the person-name candidates: any string property on the unit/company objects
                foreach (var p in o.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                         .Where(p => p.PropertyType == typeof(string) && p.GetIndexParameters().Length == 0).Take(30))
                { string v; try { v = p.GetValue(o) as string; } catch { v = "<err>"; } if (!string.IsNullOrEmpty(v)) sb.AppendLine($"    {p.Name} = \"{v}\"{(p.CanWrite ? "" : " (read-only)")}"); }
                // Lists up to 15 methods whose names contain "name", excluding the property
                // getters and setters already covered above.
                foreach (var m in o.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                         .Where(m => m.Name.IndexOf("name", StringComparison.OrdinalIgnoreCase) >= 0 && !m.Name.StartsWith("get_") && !m.Name.StartsWith("set_")).Take(15))
                    sb.AppendLine($"    method {m.Name}({string.Join(", ", m.GetParameters().Select(x => x.ParameterType.Name))}) : {m.ReturnType.Name}");
            }
            // the board in our unit
            foreach (var it in Sod.World.InteractablesIn(_office.Value.Unit))
            {
                string pn = it.PresetName();
                // Only interactables whose preset name matches StaffBoardWords are dumped.
                if (!MatchesWords(pn, StaffBoardWords)) continue;
                object raw = it;
                // An id equal to MyPhotoId marks the player's own photo on the board.
                sb.AppendLine($"  {pn} ({Native.Get(raw, "name")}) id {Native.Get(raw, "id")}" + (Native.Get(raw, "id") is int i && i == _office.Value.MyPhotoId ? " – YOUR PHOTO" : ""));
                // Shows Human properties as display name and humanID, and the "evidence" property
                // as type, evID and name. A property that throws prints "<err>".
                if (raw != null)
                    foreach (var p in raw.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                             .Where(p => p.GetIndexParameters().Length == 0 && (typeof(Human).IsAssignableFrom(p.PropertyType) || p.PropertyType == typeof(string) || p.Name.IndexOf("evidence", StringComparison.OrdinalIgnoreCase) >= 0 || p.Name.IndexOf("passed", StringComparison.OrdinalIgnoreCase) >= 0)).Take(25))
                    { object v; try { v = p.GetValue(raw); } catch { v = "<err>"; } if (v == null) continue; string txt = v is Human h ? $"{h.DisplayName()} #{h.humanID}" : v.ToString(); if (p.Name == "evidence") txt = $"{v.GetType().Name} {Native.Get(v, "evID")} \"{Native.Get(v, "name")}\""; sb.AppendLine($"    {p.Name} = {txt}"); }
            }
        }
        catch (Exception e) { sb.AppendLine("  <" + e.Message + ">"); }
        // An exception partway through adds its message, so whatever was gathered up to that point
        // is still returned.
        return sb.ToString();
    }

    // ---------- the secretary and other staff ----------

    private static string RoleName(string role) => role switch { "secretary" => Lang.T("Secretary"), "assistant" => Lang.T("Assistant"), "guard" => Lang.T("Guard"), _ => Lang.T("none") };
    /// <summary>
    /// An unknown or empty role gets the hint to assign one.
    /// </summary>
    private static string RoleHelp(string role) => role switch
    {
        "secretary" => Lang.T("Secretary: every morning at 8 a briefing – the city's crime, your client cases and their deadlines."),
        "assistant" => Lang.T("Assistant: at any door \"Have your assistant watch this address\", or on anyone \"Have your assistant tail this person\". They can also work client cases for a cut."),
        "guard" => Lang.T("Guard: keeps the office safe at night (22:00–6:00) – intruders are sent out, report every morning."),
        _ => Lang.T("Give them a role with the Role button.")
    };

    /// <summary>
    /// Shows nothing unless a member with Status "staff" has the "secretary" role.
    /// </summary>
    private void SecretaryBriefing()
    {
        // the secretary (if there is one) gives a morning rundown
        if (!HasOffice || !_office.Value.Staff.Any(s => s.Status == "staff" && s.Role == "secretary")) return;
        // First cannot throw here, because the check above proved such a member exists.
        var sec = _office.Value.Staff.First(s => s.Status == "staff" && s.Role == "secretary");
        string cityIntro;
        try
        {
            var plan = Sod.Murders.Current;
            // If both murders and kidnaps are off the city is quiet; otherwise a known, running
            // plan brings a warning. A failure while reading the plan falls back to "A quiet
            // night."
            cityIntro = !MurdersOn && !KidnapsOn ? Lang.T("The city is quiet – no cases for us at the moment.")
                : plan.IsKnown && plan.IsRunning ? Lang.T("Word on the street is that something bad is brewing. Keep your phone close.")
                : Lang.T("A quiet night. No new cases came in.");
        }
        catch { cityIntro = Lang.T("A quiet night."); }
        // The secretary is addressed by the first word of their name.
        string secName = sec.Name.Split(' ').FirstOrDefault() ?? sec.Name;
        // A slacking secretary sends only the complaint, and the cases rundown is skipped.
        if (Slacking(sec)) { Sod.Hud.Notify(Lang.F($"{secName} (secretary) didn't bother with the morning briefing."), NotifyStyle.Warning); return; }
        Sod.Hud.Notify(Lang.F($"{secName} (secretary): {cityIntro} Wages today: {WageBill} Crows."), NotifyStyle.Info);

        // Case deadlines are absolute game minutes, so Deadline minus now is the time left.
        long now = Sod.Time.Now.AbsoluteMinute;
        // Sorted by deadline, so the first three listed are the soonest due.
        var open = OpenCases().OrderBy(c => c.Deadline).ToList();
        // MakeOffers runs before the count, so requests created this morning are included.
        MakeOffers();
        int newOffers = _office.Value.Offers.Count(c => c.Status == "offer");
        string casesLine = open.Count == 0 ? Lang.T("No client cases open.")
            : Lang.F($"{open.Count} client case{(open.Count == 1 ? "" : "s")} open: ") + string.Join("; ", open.Take(3).Select(c => Lang.F($"{CaseShort(c)} – {Left(c.Deadline - now)} left{(c.AssistantId >= 0 ? Lang.T(" (assistant on it)") : "")}"))) + ".";
        // 720 minutes is 12 hours. Thanks to the sort this finds the soonest case under that
        // limit, and overdue cases with a negative time left also qualify.
        var urgent = open.FirstOrDefault(c => c.Deadline - now < 720);
        if (urgent != null) casesLine += Lang.F($" {CaseShort(urgent)} is due soon!");
        casesLine += newOffers > 0 ? Lang.F($" {newOffers} new request{(newOffers == 1 ? "" : "s")} on the board.") : "";
        // The line switches to the Warning style only when a case is due soon.
        Sod.Hud.Notify(Lang.F($"{secName} (secretary): {casesLine}"), urgent != null ? NotifyStyle.Warning : NotifyStyle.Info);
    }

    /// <summary>
    /// Reflection dump: clothing-related properties of the player and of the nearest citizen within
    /// 15 units, then game types whose names match the clothing and witness pattern.
    /// </summary>
    private string DumpOutfits()
    {
        var sb = new StringBuilder("== Outfits (for the clothing store)\n");
        try
        {
            var p = Player.Instance;
            // If the lookup fails, cit stays null and the loop skips that entry.
            Human cit = null; try { cit = Sod.World.NearestCitizen(Sod.Player.Position, 15f); } catch { }
            foreach (var (who, o) in new (string, object)[] { ("player", p), ("citizen " + (cit != null ? cit.GetCitizenName() : "-"), cit) })
            {
                if (o == null) continue;
                sb.AppendLine($"  -- {who} ({o.GetType().Name})");
                foreach (var q in o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    if (ClothesWords.IsMatch(q.Name) || ClothesWords.IsMatch(q.PropertyType.Name))
                    {
                        // Indexed properties are listed but not read, so their value shows as
                        // null.
                        object v = null; try { v = q.GetIndexParameters().Length == 0 ? q.GetValue(o) : null; } catch { }
                        sb.AppendLine($"    P {q.PropertyType.Name} {q.Name} = {ShortValue(v)}");
                        // Goes one level deeper only for non-string, non-primitive, non-enum
                        // values whose type name matches ClothesWords, with up to 40 declared
                        // properties each.
                        if (v != null && v is not string && !q.PropertyType.IsPrimitive && !q.PropertyType.IsEnum && ClothesWords.IsMatch(q.PropertyType.Name))
                            foreach (var r in v.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Take(40))
                            { object sv = null; try { sv = r.GetIndexParameters().Length == 0 ? r.GetValue(v) : null; } catch { } sb.AppendLine($"        P {r.PropertyType.Name} {r.Name} = {ShortValue(sv)}"); }
                    }
            }
            var asm = GameAssembly();
            if (asm != null)
            {
                // If some types fail to load, the types that did load are still used.
                Type[] all; try { all = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { all = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in all.Where(t => Regex.IsMatch(t.Name, "^(Citizen)?Outfit|Cloth|Clothes|^Descriptors$|Sighting|WantedPoster|Witness", RegexOptions.IgnoreCase)).Take(25))
                { sb.AppendLine($"  -- type {t.FullName}"); foreach (var q in OwnMembers(t).Take(60)) sb.AppendLine(MemberLine(q)); }
            }
        }
        catch (Exception e) { sb.AppendLine("  outfits: " + e.Message); }
        return sb.ToString();
    }

    /// <summary>
    /// Strings are quoted and cut at 60 characters. Collections show their Count, or "?", and up to
    /// 8 items. Anything else uses its name or ToString, cut at 80 characters.
    /// </summary>
    private static string ShortValue(object v)
    {
        if (v == null) return "null";
        try
        {
            if (v is string s) return "\"" + (s.Length > 60 ? s.Substring(0, 60) + "…" : s) + "\"";
            var items = Native.Items(v).Take(8).ToList();
            // An object with a Count property counts as a collection even when it has no items.
            if (items.Count > 0 || v.GetType().GetProperty("Count") != null)
                return $"{v.GetType().Name} ({Native.Get(v, "Count") ?? "?"}): " + string.Join(", ", items.Select(i => NameOfObj(i) ?? i.ToString()));
            var nm = NameOfObj(v) ?? v.ToString();
            return nm is { Length: > 80 } ? nm.Substring(0, 80) + "…" : NameOfObj(v) ?? v.ToString();
        }
        catch { return v.GetType().Name; }
    }

    // ---------- store clothing and wardrobes ----------

    private OutfitState Ow => _outfits?.Value ?? new OutfitState();

    private void DeclareOutfits()
    {
        // The scope is per character, so each character keeps its own wardrobe and worn outfit.
        _outfits = Mod.Save.Slot<OutfitState>("outfits", () => new OutfitState(), scope: SaveScope.Character);
        AddItem("suit", Lang.TL("Smart suit"), Lang.TL("A sharp suit with polished shoes. Goes into your wardrobe – change in a changing booth or at home."), SuitPrice, "normal", "smart", "formal");
        AddItem("hoodie", Lang.TL("Hoodie and cap"), Lang.TL("A hoodie, a cap and trainers. Goes into your wardrobe – change in a changing booth or at home."), HoodiePrice, "sneaker", "trainer", "flat", "normal");
        AddItem("overalls", Lang.TL("Work overalls"), Lang.TL("Overalls and work boots. In a business while it's open, nobody minds you in the staff rooms. Goes into your wardrobe."), OverallsPrice, "boot", "work");
        AddItem("coat", Lang.TL("Long coat and hat"), Lang.TL("A long dark coat, a hat and boots. Goes into your wardrobe – change in a changing booth or at home."), CoatPrice, "boot", "normal");
        // OutfitsTick runs on every tick interval and picks up purchases soon after they are made.
        Mod.Ticks.Every(1, "outfits", OutfitsTick);
        // Offered only on furniture or other targets whose preset contains "Wardrobe", and only
        // when the player is at their own place.
        Sod.Content.Action("outfit-change-home", Lang.TL("Change clothes")).Targets(ActionTargets.Furniture | ActionTargets.Other).Priority(4)
            .When(t => (t.PresetName ?? "").IndexOf("Wardrobe", StringComparison.OrdinalIgnoreCase) >= 0 && AtOwnPlace())
            .OnExecute(_ => OpenWardrobe());
    }

    /// <summary>
    /// Any failure while checking ownership counts as not being at the player's own place.
    /// </summary>
    private static bool AtOwnPlace() { try { return OwnPlacePatches.IsOwn(Sod.Player.Address.Native); } catch { return false; } }
    private OutfitDef OutfitOf(string id) => _outfitDefs.FirstOrDefault(d => d.Id == id);
    /// <summary>
    /// "own", or an id with no definition, shows as the player's own clothes.
    /// </summary>
    private string OutfitName(string id) => id == "own" || OutfitOf(id) == null ? Lang.T("Your own clothes") : OutfitOf(id).Name.Resolve();
    /// <summary>
    /// Definitions without a registered shop item are left out of the goods list.
    /// </summary>
    private List<(ModItem Item, string Name, int Price)> OutfitGoods() => _outfitDefs.Where(d => d.Item != null).Select(d => (d.Item, d.Name.Resolve(), d.Price)).ToList();

    /// <summary>
    /// Turns bought outfit items into wardrobe entries. Each definition has its own try, so one
    /// failure does not stop the others.
    /// </summary>
    private void OutfitsTick()
    {
        if (_outfits == null || !Sod.Game.IsWorldReady || !Sod.Player.IsReady) return;
        foreach (var d in _outfitDefs.ToList())
            try
            {
                // Skipped when none are held or when the take returns nothing.
                if (Count(d.Item) <= 0 || d.Item.TakeFromInventory(Count(d.Item)) <= 0) continue;
                // Owned is created on first use and never gets duplicates, so buying an outfit
                // twice only uses up the item.
                _outfits.Update(s => { s.Owned ??= new(); if (!s.Owned.Contains(d.Id)) s.Owned.Add(d.Id); return s; });
                Sod.Hud.Notify(Lang.F($"{d.Name.Resolve()} is in your wardrobe now. Change in a changing booth or at a wardrobe at home."), NotifyStyle.Good);
            }
            catch { }
    }

    private void OpenWardrobe()
    {
        // "own" always comes first; saved ids that no longer have a definition are dropped.
        var ids = new List<string> { "own" }; ids.AddRange((Ow.Owned ?? new()).Where(id => OutfitOf(id) != null));
        // A list holding only "own" has nothing to choose between.
        if (ids.Count == 1) { Sod.Hud.Notify(Lang.T("You only have your own clothes. Threads & Co. Clothing sells outfits."), NotifyStyle.Info); return; }
        string worn = Ow.Worn ?? "own";
        var labels = ids.Select(id => id == worn ? Lang.F($"{OutfitName(id)} (wearing)") : OutfitName(id)).ToList();
        // Labels are built from ids in the same order, so the picked index maps straight back to
        // an id.
        PickFrom(Lang.T("Your wardrobe"), Lang.F($"You're wearing: {OutfitName(worn)}. Changing while nobody watches gives you a fresh look – people who saw you lose track of you."), labels, i => ChangeInto(ids[i]));
    }

    private void ChangeInto(string id)
    {
        string was = Ow.Worn ?? "own";
        if (id == was) { Sod.Hud.Notify(Lang.F($"You're already wearing {OutfitName(id)}."), NotifyStyle.Info); return; }
        int watchers = 0;
        // Watchers are people aware of the player plus those who can see them within 12 units. If
        // counting fails, watchers stays 0 and the change counts as unwatched.
        try { var me = Sod.Player.Citizen; watchers = Sod.Citizens.WhoIsAwareOf(me).Count() + Sod.Citizens.WhoCanSee(me, 12f).Count(); } catch { }
        // The change is saved and counted whether or not anyone watched.
        _outfits.Update(s => { s.Worn = id; s.Changes++; return s; });
        SetShoes(id);
        if (watchers > 0)
        {
            Sod.Hud.Notify(Lang.F($"You change into {OutfitName(id)} – but someone saw you do it, so they still know you."), NotifyStyle.Info);
            _outfitInfo = $"changed to {id}, {watchers} watching – no fresh look";
        }
        else
        {
            // Only an unwatched change forgets sightings and ends wanted status. Both counts go
            // into _outfitInfo.
            int sightings = ForgetMySightings(), wantedOff = EndMyWanted();
            Sod.Hud.Notify(Lang.F($"You change into {OutfitName(id)}. A fresh look – the people who saw you earlier lose track of you."), NotifyStyle.Good);
            _outfitInfo = $"changed to {id}: {sightings} sightings forgotten, {wantedOff} wanted cleared";
        }
    }
}
