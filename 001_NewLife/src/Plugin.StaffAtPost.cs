/*
 * Keeps the staff of player-run places at work during their shifts, and keeps a map of which
 * citizens work for which player at which addresses. A world tick pins on-shift employees to their
 * address and lets them go when the shift ends. A 3-second tick rebuilds the staff map and uses
 * reflection to set alarm-related enum members on those addresses and their buildings to an
 * intruders-only value. It also finds the street stall a citizen works at, handles debug hotkeys,
 * and registers a trespass rule for the player's own places.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SodApi;
using UnityEngine;
using UnityEngine.UI;
using Il2CppMscorlib = Il2CppSystem;
using Object = UnityEngine.Object;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    private void StaffAtPostTick()
    {
        if (!Sod.Game.IsWorldReady) return;
        var enabled = _staffAtPost?.Value ?? true;
        var here = false;
        try { here = Sod.Citizens.IsAiRunningHere; } catch { }
        // Pins only make sense where the citizen AI runs, so when the feature is off or this
        // machine is a co-op client, every pin taken so far is dropped.
        if (!enabled || !here) { ReleaseAllStaff(); _postInfo = enabled ? "not here (a co-op client)" : "off"; return; }

        var covered = 0; var released = 0; var staff = 0;
        var stillOn = new HashSet<int>();
        try
        {
            foreach (var address in PlaceUnits())
            {
                if (address.company == null) continue;
                var it = address.company.companyRoster.GetEnumerator();
                while (it.MoveNext())
                {
                    var occ = it.Current;
                    var human = occ?.employee;
                    if (human == null || human.isDead || Sod.Session.IsPlayer(human)) continue;
                    staff++;
                    var cid = human.humanID;
                    // stillOn collects every on-shift employee, even one whose ConfineTo call
                    // below fails, so a failed pin is not undone this tick.
                    if (OnShiftNow(occ, StaffLeadHours))
                    {
                        stillOn.Add(cid);
                        // A citizen already pinned to this same address counts as covered without
                        // calling ConfineTo again.
                        if (_confinedAt.TryGetValue(cid, out var placed) && placed == address.id) { covered++; continue; }
                        // The citizen is recorded in _confinedAt only after ConfineTo returns; if
                        // it throws, the citizen is not counted and the pin is tried again on the
                        // next tick.
                        try { CitizenControl.ConfineTo((CitizenRef)cid, address); _confinedAt[cid] = address.id; covered++; } catch { }
                    }
                }
            }
            // Anyone pinned earlier who is no longer on shift anywhere is released. The keys are
            // copied with ToList first, because removing entries from the dictionary while
            // enumerating it would throw.
            foreach (var cid in _confinedAt.Keys.Where(k => !stillOn.Contains(k)).ToList())
            {
                try { CitizenControl.Unconfine((CitizenRef)cid); } catch { }
                _confinedAt.Remove(cid); released++;
            }
        }
        catch (Exception e) { _postInfo = "error: " + e.Message; return; }
        _postInfo = $"{staff} staff at {PlaceUnits().Count} places, {covered} at work on their shift, {released} just let go";
    }

    // Releases every staff pin this mod took on.
    private void ReleaseAllStaff()
    {
        // Unconfine errors are swallowed one by one, and the dictionary is cleared even when some
        // calls failed.
        foreach (var cid in _confinedAt.Keys.ToList()) { try { CitizenControl.Unconfine((CitizenRef)cid); } catch { } }
        _confinedAt.Clear();
    }

    private string StaffAtPostLine()
        => SocialLine()
           + "  staff at work: " + _postInfo + " (they head in 30 min early)\n";

    /// <summary>
    /// Reads _staffPlaces into a local once, because RebuildStaffPlaces replaces the whole
    /// dictionary rather than editing it. Returns true only when the citizen has an entry whose set
    /// holds this address id, and false for a null address.
    /// </summary>
    internal static bool WorksForPlayerAt(int citizenId, NewAddress address)
    {
        if (address == null) return false;
        var places = _staffPlaces;
        return places.Count > 0 && places.TryGetValue(citizenId, out var units) && units.Contains(address.id);
    }

    private void DeclareStaffPlaces()
    {
        // Every 3 seconds the staff map is rebuilt first, then the security pass runs.
        Mod.Ticks.Every(3d, "staff places", () =>
        {
            RebuildStaffPlaces();
            SafeSecurityTick();
        });
        Sod.Game.WorldUnloaded += _ =>
        {
            // A fresh empty map stops staff from one world matching addresses in the next.
            // Clearing _securitySet lets the security messages be logged again in the new world.
            _staffPlaces = new Dictionary<int, HashSet<int>>();
            _securitySet.Clear();
        };
    }

    private void RebuildStaffPlaces()
    {
        // Returns the business unit plus the id of every world address whose company has the same
        // companyID. A negative company id returns only the unit.
        IEnumerable<int> CompanyParts(int companyId, int unit)
        {
            var parts = new List<int> { unit };
            if (companyId >= 0)
            {
                foreach (var a in Sod.World.Addresses)
                {
                    try { if (a?.company != null && a.company.companyID == companyId) parts.Add(a.id); } catch { }
                }
            }
            return parts;
        }

        if (!Sod.Game.IsWorldReady) return;
        try
        {
            // The map is built in a new dictionary and swapped in at the end, so if an exception
            // is thrown partway, readers keep the previous complete map.
            var map = new Dictionary<int, HashSet<int>>();
            if (HasOffice)
                AddStaffPlaces(_office.Value.Staff.Select(s => s.CitizenId), new[] { _office.Value.Unit.Id }, map);
            if (HasBusiness)
                AddStaffPlaces(B.Staff.Select(w => w.CitizenId), CompanyParts(B.CompanyId, B.Unit.Id), map);
            // In multiplayer, other players' staff are mapped to both their office and their
            // business ids.
            if (Sod.Session.IsMultiplayer && _players != null)
            {
                foreach (var kv in Others())
                {
                    var p = kv.Value;
                    if (p.Staff != null && p.Staff.Length != 0)
                        AddStaffPlaces(p.Staff, new[] { p.Office, p.Business }, map);
                }
            }
            _staffPlaces = map;
        }
        catch (Exception e) { Mod.Log.Info("Staff places: " + e.Message); }
    }

    /// <summary>
    /// Runs only where this session has authority. It collects the native addresses of the player's
    /// office and business, plus those of other players in multiplayer (ids below 0 mean none).
    /// Then it sets each address and its building to the intruders-only value. Any exception ends
    /// the pass and is logged.
    /// </summary>
    private void SafeSecurityTick(){ if(!Sod.Game.IsWorldReady || !Sod.Session.IsAuthority)return;try{var l=new List<NewAddress>();if(HasOffice){var u=_office.Value.Unit.Native;if(u!=null)l.Add(u);}if(HasBusiness){var w=B.Unit.Native;if(w!=null)l.Add(w);}if(Sod.Session.IsMultiplayer&&_players!=null){foreach(var kv in Others()){foreach(var id in new[]{kv.Value.Office,kv.Value.Business}){if(id<0)continue;var n=AddressById(id).Native;if((object)n!=null)l.Add(n);}}}foreach(var n in l){SetIntrudersOnly(n,"address "+n.name);var b=n.building;if(b!=null)SetIntrudersOnly(b,"building of "+n.name);}}catch(Exception ex){Mod.Log.Info("Security: "+ex.Message);}}

    /// <summary>
    /// For each enum member whose name matches TargetMember, the target is the first enum name
    /// matching IntrudersValue. The member is skipped when no name matches, when its value is null,
    /// or when it already holds that value. The set is tried on every tick, but through the
    /// _securitySet tag (what + "." + name) each success or failure is logged only once per world.
    /// </summary>
    private void SetIntrudersOnly(object owner,string what){
        foreach(var m in EnumMembers(owner)){
            var name=m.Item1; var t=m.Item2; var get=m.Item3; var set=m.Item4;
            if(!TargetMember.IsMatch(name))continue;
            var cur=get();
            var allowed=Enum.GetNames(t).FirstOrDefault(n=>IntrudersValue.IsMatch(n));
            if(allowed==null||cur==null||cur.ToString()==allowed)continue;
            var tag=what+"."+name;
            try{set(Enum.Parse(t,allowed));if(_securitySet.Add(tag))Mod.Log.Info($"Security: {what}: {name} {cur} → {allowed} (your staff are safe from the alarm)");}
            catch(Exception ex){if(_securitySet.Add(tag))Mod.Log.Info($"Security: {what}: {name} couldn't be set: {ex.Message}");}
        }
    }
    /// <summary>
    /// Yields name, type, getter and setter for each instance enum property that is readable,
    /// writable and not indexed, and for each enum field that is not readonly, public or not. The
    /// closures capture owner, so the setters write to that object.
    /// </summary>
    private static IEnumerable<(string,Type,Func<object>,Action<object>)> EnumMembers(object owner){
        if(owner==null)yield break;
        var t=owner.GetType();
        foreach(var p in t.GetProperties(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic))
            if(p.PropertyType.IsEnum&&p.CanRead&&p.CanWrite&&p.GetIndexParameters().Length==0)
            yield return (p.Name,p.PropertyType,()=>p.GetValue(owner),v=>p.SetValue(owner,v));
        foreach(var f in t.GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic))
            if(f.FieldType.IsEnum&&!f.IsInitOnly)yield return (f.Name,f.FieldType,()=>f.GetValue(owner),v=>f.SetValue(owner,v));
    }
    /// <summary>
    /// Diagnostic dump of the first of the office or the business. It lists every property, field
    /// and method on its address, building and company whose name matches the alarm/security
    /// pattern. Values come with all enum names, methods with their parameter types; a value that
    /// throws when read is shown without " = ...".
    /// </summary>
    private string DumpSecurity()
    {
        var s=new System.Text.StringBuilder("== Security\n");
        try
        {
            var street=HasOffice?_office.Value.Unit.Native:(HasBusiness?B.Unit.Native:null);
            if(street==null)return s.Append("  no office or business\n").ToString();
            var owners=new (string,object)[]{("address",street),("building",street.building),("company",street.company)};
            foreach(var cand in owners){
                var nm=cand.Item1;var o=cand.Item2;if(o==null)continue;
                var members=o.GetType().GetMembers(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic)
                    .Where(m=>m is System.Reflection.PropertyInfo||m is System.Reflection.FieldInfo||m is System.Reflection.MethodInfo)
                    .Where(m=>System.Text.RegularExpressions.Regex.IsMatch(m.Name,"alarm|target|secur|sentry|turret|camera|lockdown",System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                foreach(var m in members.OrderBy(m=>m.Name)){
                    string desc="";
                    if(m is System.Reflection.PropertyInfo pp&&pp.GetIndexParameters().Length==0){try{desc=" = "+pp.GetValue(o)+(pp.PropertyType.IsEnum?" ["+string.Join("/",Enum.GetNames(pp.PropertyType))+"]":"");}catch{}}
                    else if(m is System.Reflection.FieldInfo ff){try{desc=" = "+ff.GetValue(o)+(ff.FieldType.IsEnum?" ["+string.Join("/",Enum.GetNames(ff.FieldType))+"]":"");}catch{}}
                    else if(m is System.Reflection.MethodInfo mm)desc="("+string.Join(", ",mm.GetParameters().Select(x=>x.ParameterType.Name))+")";
                    s.AppendLine($"  {nm}.{m.Name}{desc}");
                }
            }
            s.AppendLine($"  staff places known: {_staffPlaces.Count} people");
        }
        catch(Exception ex){s.AppendLine("  failed: "+ex.Message);}
        return s.ToString();
    }

    // ============================================================ STALL
    internal static bool HasStall(Life l) { return l != null && !string.IsNullOrEmpty(l.StallStreet); }
    internal static string StallText(Life l)
    {
        if (!HasStall(l)) return null;
        var where = Lang.F($"Street stall · {l.StallStreet}");
        // Adds " (here)" within StallRange, otherwise the distance rounded to whole metres, e.g.
        // 42.6 gives " (43 m)". If the player position can't be read, only the street is shown.
        try { if (Sod.Player.IsReady) { var d = Vector3.Distance(Sod.Player.Position, new Vector3(l.StallX, l.StallY, l.StallZ)); where += d <= StallRange ? Lang.T(" (here)") : $" ({d:0} m)"; } } catch { }
        return where;
    }
    private bool AtStall(Life l)
    {
        try { return HasStall(l) && Vector3.Distance(Sod.Player.Position, new Vector3(l.StallX, l.StallY, l.StallZ)) <= StallRange; } catch { return false; }
    }

    /// <summary>
    /// Searches at most once per life. StallChecked is set before the search, so a stall that isn't
    /// found is not searched for again. It is not set by the early returns, so those cases are
    /// checked again on a later call.
    /// </summary>
    private void FindStallFor(Life life, Human npc = null)
    {
        if (life == null || life.StallChecked) return;
        var job = FindJob(life.JobTitle);
        // Only jobs that have an anywhere-in-city task and contain "stall" in their normalized
        // title qualify.
        if (job == null || !job.Tasks.Any(t => t.AnywhereInCity)
            || Norm(life.JobTitle).IndexOf("stall", StringComparison.OrdinalIgnoreCase) < 0)
            return; // not a stall trade, don't even walk the city
        if ((object)npc == null) npc = life.Target.Native;
        if (npc == null) return;
        life.StallChecked = true;
        try
        {
            var all = StallsInCity();
            (FurnitureLocation fl, object street, string evidence)? hit = null;
            // The first stall with proof of ownership wins, in the order StallsInCity returns
            // them.
            foreach (var s in all)
            {
                var ev = StallBelongsTo(s.fl, npc);
                if (ev != null) { hit = (s.fl, s.street, ev); break; }
            }
            // No ownership found: use the stall standing closest to them.
            if (hit == null)
            {
                var p = npc.transform.position;
                // Fallback: the nearest stall under 6 m from the citizen. For stalls at 4.2 m and
                // 5.5 m, the 4.2 m one is picked with evidence "stood 4.2 m from it".
                var near = all.Select(s => (s, d: Vector3.Distance(p, StallPos(s.fl)))).Where(x => x.d < 6f)
                              .OrderBy(x => x.d).FirstOrDefault();
                // With no stall in range, FirstOrDefault returns a default tuple whose fl is null,
                // which this check catches.
                if (near.s.fl != null) hit = (near.s.fl, near.s.street, $"stood {near.d:0.0} m from it");
            }
            if (hit == null)
            {
                _stallInfo = $"stall of {life.Name}: not found ({all.Count} stalls in the city)";
                Mod.Log.Info("Stall: " + _stallInfo);
                return;
            }
            var pos = StallPos(hit.Value.fl);
            life.StallX = pos.x; life.StallY = pos.y; life.StallZ = pos.z;
            life.StallStreet = StreetName(hit.Value.street);
            _stallInfo = $"stall of {life.Name}: {hit.Value.fl.furniture?.name} on {life.StallStreet} at {pos} ({hit.Value.evidence}; {all.Count} stalls in the city)";
            Mod.Log.Info("Stall: " + _stallInfo);
        }
        catch (Exception e) { _stallInfo = "stall: " + e.Message; Mod.Log.Info("Stall: " + e.Message); }
    }

    private static List<(FurnitureLocation fl, object street)> StallsInCity()
    {
        var r = new List<(FurnitureLocation, object)>();
        // CityData and its static Instance are reached by reflection. Then streets, their rooms
        // and each room's individual furniture are walked, and the street is kept next to each
        // stall to name it later.
        var dirs = GameType("CityData")?.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
        foreach (var st in Native.Items(Native.Get(dirs, "streetDirectory")))
            foreach (var rm in Native.Items(Native.Get(st, "rooms")))
                foreach (var o in Native.Items(Native.Get(rm, "individualFurniture")))
                    if (o is FurnitureLocation fl && fl.furniture != null)
                    {
                        var self = false;
                        // Furniture that has a createSelfEmployed value counts as a stall.
                        // Otherwise its name must contain Stall, Kiosk, Vendor or FoodCart,
                        // ignoring case.
                        try { self = fl.furniture.createSelfEmployed != null; } catch { }
                        if (!self)
                        {
                            var nm = fl.furniture.name ?? "";
                            self = nm.IndexOf("Stall", StringComparison.OrdinalIgnoreCase) >= 0
                                || nm.IndexOf("Kiosk", StringComparison.OrdinalIgnoreCase) >= 0
                                || nm.IndexOf("Vendor", StringComparison.OrdinalIgnoreCase) >= 0
                                || nm.IndexOf("FoodCart", StringComparison.OrdinalIgnoreCase) >= 0;
                        }
                        if (self) r.Add((fl, st));
                    }
        return r;
    }

    /// <summary>
    /// Returns a short evidence string for the first link found, or null. It checks the belongsTo
    /// and then the writer of each integrated and each spawned interactable, and finally the human
    /// on each key of ownerMap. Citizens are compared by humanID.
    /// </summary>
    private static string StallBelongsTo(FurnitureLocation fl, Human npc)
    {
        bool Same(object o) => o is Human h && h != null && h.humanID == npc.humanID;

        foreach (var list in new[] { "integratedInteractables", "spawnedInteractables" })
        {
            foreach (var i in Native.Items(Native.Get(fl, list)))
            {
                if (Same(Native.Get(i, "belongsTo"))) return "its things belong to them";
                if (Same(Native.Get(i, "writer"))) return "they wrote on it";
            }
        }
        try
        {
            foreach (var key in Native.Items(Native.Get(Native.Get(fl, "ownerMap"), "Keys")))
                if (Same(Native.Get(key, "human"))) return "on its owner list";
        }
        catch { }
        return null;
    }

    private static Vector3 StallPos(FurnitureLocation fl)
    {
        // Tries the spawned object's position first, then the anchor node's position, then the
        // location's own position. If none can be read, it returns the fixed point (0, -9999, 0).
        try { if (fl.spawnedObject != null) return fl.spawnedObject.transform.position; } catch { }
        try
        {
            var node = Native.Get(fl, "anchorNode");
            if (node != null && Native.Get(node, "position") is Vector3 p) return p;
        }
        catch { }
        try { if (Native.Get(fl, "position") is Vector3 p) return p; } catch { }
        return new Vector3(0f, -9999f, 0f);
    }

    private static string StreetName(object street)
    {
        // Takes the first non-blank of streetName and name, with "(Clone)" removed, and falls back
        // to the localized "the street".
        foreach (var m in new[] { "streetName", "name" })
        { try { var n = Native.Get(street, m)?.ToString(); if (!string.IsNullOrWhiteSpace(n)) return n.Replace("(Clone)", "").Trim(); } catch { } }
        return Lang.T("the street");
    }
    /// <summary>
    /// Shows the stored stall position and whether the player is at it, when the active life has a
    /// stall. Otherwise it shows the last search message, or nothing if no search has written one.
    /// </summary>
    private string StallLine()
    {
        if (L.IsActive && HasStall(L))
            return $"  stall: {L.StallStreet} ({L.StallX:0.0}, {L.StallY:0.0}, {L.StallZ:0.0}), at it {AtStall(L)} – {_stallInfo}\n";
        return _stallInfo.Length > 0 ? "  " + _stallInfo + "\n" : "";
    }




    // ================================================================ TEST MENU
    private bool TestKeysOn => _testKeysOn?.Value ?? false;

    private void DeclareTestKeys()
    {
        Mod.Ticks.Update("test-keys", TestKeysFrame);
    }

    /// <summary>
    /// Runs every frame but does nothing unless test keys are on, the world and player are ready,
    /// and no popup is open. Digits 6 to 9 are checked under both key spellings, and the loop stops
    /// at the first key held, so the lowest digit wins.
    /// </summary>
    private void TestKeysFrame()
    {
        if (!TestKeysOn || !Sod.Game.IsWorldReady || !Sod.Player.IsReady || PopupBusy) return;
        var pressed = 0;
        for (int i = 6; i <= 9 && pressed == 0; i++)
        {
            try { if (Sod.Input.KeyDown($"Ctrl+Alt+Shift+{i}")) pressed = i; } catch { }
            try { if (pressed == 0 && Sod.Input.KeyDown($"Ctrl+Alt+Shift+Alpha{i}")) pressed = i; } catch { }
        }
        if (pressed == 0) return;
        Mod.Log.Info($"Test: Ctrl+Alt+Shift+{pressed} pressed");

        try
        {
            switch (pressed)
            {
                case 6: TestKit(); break;
                case 7: TestPartner(); break;
                case 8: TestRouteToChurch(); break;
                case 9: TestListChurches(); break;
            }
        }
        catch (Exception e) { Sod.Hud.Notify("Test key: " + e.Message, NotifyStyle.Alert); }
    }

    private void TestSay(string text, NotifyStyle style)
    {
        Mod.Log.Info(text);
        Sod.Hud.Notify(text, style);
    }

    private void TestKit()
    {
        var n = 0;
        // n counts each Give call that didn't throw; bullets are given twice. The 1,000 Crows are
        // added apart from n.
        try { _ring?.Give(); n++; } catch { }
        foreach (var o in _outfitDefs) try { o.Item?.Give(); n++; } catch { }
        for (int i = 0; i < 2; i++) try { _ammo?.Give(); n++; } catch { }
        OwnMoney(1000, false);
        TestSay($"Test kit: {n} items (ring, outfits, bullets) and 1,000 Crows.", NotifyStyle.Success);
    }

    // A partner without proposing: always the citizen standing nearest.
    // With the ring, the normal way is still to look at them and Propose.
    private void TestPartner()
    {
        Human who = null;
        // Searches 10 m around the player, and another player found there is refused the same as
        // nobody.
        try { who = Sod.World.NearestCitizen(Sod.Player.Position, 10f, false); } catch { }
        if (who == null || Sod.Session.IsPlayer(who)) { TestSay("Test: nobody within 10 m.", NotifyStyle.Info); return; }
        // BecomePartners is skipped when this citizen is already the partner, so pressing the key
        // again only resets the mood to 100.
        if (!PartnerRef.IsValid || PartnerRef.Id != who.humanID) BecomePartners(who.humanID);
        ChangeMood(100, null);
        TestSay($"Test: {NameOf(who.humanID)} is your partner, mood {PMood}. With the ring: look at them → Propose.", NotifyStyle.Success);
    }

    private void TestRouteToChurch()
    {
        // NearestWeddingPlace may return a City Hall when there is no church, according to the
        // message below.
        var church = NearestWeddingPlace();
        if (!church.IsValid) { TestSay("Test: no church and no City Hall in this city.", NotifyStyle.Info); return; }
        PlotRoute(church.Native, church.Name);
        TestSay("Test: route to " + church.Name + ".", NotifyStyle.Info);
    }

    private void TestListChurches()
    {
        // Each church id is resolved with AddressById, and ids with no valid address are left out
        // of the names but still counted in ids.Count.
        var ids = ChurchIds();
        if (ids.Count == 0)
        {
            TestSay("Test: no NewLife church in this city (custom buildings reserve them).", NotifyStyle.Info);
            return;
        }
        var names = string.Join(", ", ids.Select(AddressById).Where(a => a.IsValid).Select(a => a.Name + " (" + a.Building.Name + ")"));
        TestSay($"Test: {ids.Count} church(es) – {names}", NotifyStyle.Info);
        Mod.Log.Info("Test: churches – " + names);
    }


    // ================================================= own property, rule style
    private void DeclareTrespassRule()
    {
        // When the SOD API trespass rule exists, this callback decides each trespass check: false
        // means not trespassing, null leaves it to the game. Inside an air vent the game always
        // decides. An on-duty badge, the player's own place or covering overalls each clear the
        // player, and any exception falls through to null. RuleOn tells OwnPlacePatches whether
        // the rule is active, and it is set back to false if registering the rule throws.
        try
        {
            if (!Sod.Rules.TrespassAvailable) { Mod.Log.Info("Trespass: the SOD API rule isn't available on this build – using the patches"); return; }
            Sod.Rules.Trespass(t =>
            {
                try
                {
                    if (Player.Instance != null && Player.Instance.inAirVent) return (bool?)null;
                    if (BadgeOnDuty) return false;
                    var a = t.Address.Native;
                    if (a != null && OwnPlacePatches.IsOwn(a)) return false;
                    if (OverallsCover(a)) return false;
                }
                catch { }
                return null;
            });
            OwnPlacePatches.RuleOn = true;
            Mod.Log.Info("Trespass: SOD API rule on (your home, work, office and business)");
        }
        catch (Exception e) { Mod.Log.Warning("Trespass: rule failed, using the patches: " + e.Message); OwnPlacePatches.RuleOn = false; }
    }
}
