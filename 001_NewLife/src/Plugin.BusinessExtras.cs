using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SodApi;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    private void AddBizEventRows()
    {
        var b = B;
        if (RivalActive)
        {
            _bizList.AddLabel((LocalizedText)(Lang.F($"Price war: {b.RivalName} – about {RivalEffect}% fewer customers (until day {b.RivalUntil})")
                                              + (b.PriceLevel == 0 ? Lang.T(" · your cheap prices halve it") : "")), 26f, 17f);
            _bizList.AddButton((LocalizedText)Lang.F($"Advertise against {b.RivalName} – {AdvertPrice:N0} Crows"),
                () => { AdvertiseAgainstRival(); FillBizWindow(); }, 34f);
        }
        if (!string.IsNullOrEmpty(b.LastInspection))
        {
            _bizList.AddLabel((LocalizedText)Lang.F($"Last inspection (day {b.LastInspected}): {b.LastInspection}"), 26f, 17f);
        }
        _bizList.AddButton((LocalizedText)Lang.F($"Happy hour: {HappyHourLabel} → change (half price, twice the people)"),
            () => BizChanged(x => { x.HappyHour = NextHappyHour(); return x; }), 34f);
    }

    private string BusinessEventsLine()
    {
        if (!HasBusiness) { return ""; }
        var b = B;
        return $"  events: happy hour {b.HappyHour} (run {b.HappyHoursRun}), inspector day {b.InspectDay} {b.InspectHour}:00, last {b.LastInspected} '{b.LastInspection}', rival '{b.RivalName}' #{b.RivalAddressId} {b.RivalStrength}% until {b.RivalUntil} (effect {RivalEffect}%)\n";
    }

    /// <summary>Moves the player's own money without it counting as a spend at the shop.</summary>
    internal static void OwnMoney(int amount, bool showMessage = true)
    {
        // A counter rather than a flag, so nested calls stay covered; the finally keeps it
        // balanced even when AddMoney throws.
        _ownSpend++;
        try { Sod.Player.AddMoney(amount, showMessage); }
        finally { _ownSpend--; }
    }

    private void DeclareBusinessExtras()
    {
        try
        {
            // Takes the first AddMoney overload whose first parameter is an int, because
            // HousePrefix reads that int as __0.
            var add = typeof(GameplayController).GetMethods(
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "AddMoney" && m.GetParameters().Length > 0
                                      && m.GetParameters()[0].ParameterType == typeof(int));
            if (add == null) { _houseInfo = "GameplayController.AddMoney not found"; }
            else
            {
                new HarmonyLib.Harmony("com.alteno.newlife.onthehouse").Patch(add,
                    prefix: new HarmonyLib.HarmonyMethod(typeof(Plugin).GetMethod(
                        nameof(HousePrefix), System.Reflection.BindingFlags.Static |
                        System.Reflection.BindingFlags.NonPublic)));
                _houseInfo = "hooked (" + string.Join(", ",
                    add.GetParameters().Select(p => p.ParameterType.Name)) + ")";
            }
        }
        catch (Exception e)
        { _houseInfo = "hook failed: " + e.Message; Mod.Log.Warning("Business: on the house: " + e.Message); }
        // Only the GameObject goes on unload. The crate's spot and contents stay in the business
        // data, so EnsureCrate can rebuild it in the next world.
        Sod.Game.WorldUnloaded += _ => DropCrate();
    }
    private static bool HousePrefix(int __0)
    {
        try
        {
            // Harmony fills __0 with the first argument of the patched AddMoney, so a negative
            // value is a debit. Returning false from a prefix skips the original call, which is
            // how a covered payment is never taken from the player.
            if (__0 >= 0 || _ownSpend > 0 || _instance == null) { return true; }   // credits, and our own debits
            return !_instance.OnTheHouse(-__0);
        }
        catch { return true; }                                                    // never block a debit
    }
    /// <summary>Returns true (and logs it) when a payment at our shop should not have been charged.</summary>
    private bool OnTheHouse(int cost)
    {
        // Payments above 1000 are charged as normal. Each covered payment costs exactly one point
        // of stock, whatever its price.
        if (!HasBusiness || !OwnerInShop || cost > 1000) { return false; }
        _lastSpendHere = $"{cost} at {Sod.Time.Now.Hour:00}:00, stock {B.Stock}";
        if (B.Stock <= 0)
        {
            Sod.Hud.Notify(Lang.F($"{B.Name} is out of stock – this one you pay for."), NotifyStyle.Warning);
            return false;
        }
        _biz.Update(x => { x.Stock = Math.Max(0, x.Stock - 1); x.OnHouseToday++; return x; });
        Sod.Hud.Notify(Lang.F($"On the house – it comes out of {B.Name}'s stock ({B.Stock}% left)."), NotifyStyle.Info);
        Mod.Log.Info($"Business: on the house ({cost} Crows), stock {B.Stock}");
        return true;
    }

    private void DropCrate()
    {
        try { if (_crate != null) { UnityEngine.Object.Destroy(_crate); } } catch { }
        _crate = null;
    }

    /// <summary>
    /// Put a delivery into the crate. The crate gets a spot in the shop when it is
    /// empty or has none yet; false if no spot can be found.
    /// </summary>
    private bool DeliverToCrate(int amount)
    {
        var b = B;
        // All-zero coordinates mean no spot has been stored yet. A crate that still holds goods
        // keeps its spot, so a new delivery is added to it there.
        if (b.CrateLeft <= 0 || (b.CrateY == 0f && b.CrateX == 0f && b.CrateZ == 0f))
        {
            var spot = CrateSpot();
            if (spot == null) { return false; }
            _biz.Update(x => { x.CrateX = spot.Value.x; x.CrateY = spot.Value.y; x.CrateZ = spot.Value.z;
                               // One of four quarter turns plus up to 8 degrees either way.
                               // CrateTotal is reset so unpack steps are sized from the new
                               // delivery only.
                               x.CrateTurn = _rng.Next(4) * 90 + _rng.Next(-8, 9); x.CrateTotal = 0; return x; });
            // EnsureCrate does nothing while _crate is set, so the old object must go for the
            // crate to appear at the new spot.
            DropCrate();
        }
        _biz.Update(x => { x.CrateLeft += amount; x.CrateTotal += amount; return x; });
        EnsureCrate();
        return true;
    }

    private static string RoomName(Component room)
    {
        if (room == null) { return ""; }
        var s = "";
        try { s += " " + room!.name; } catch { }
        try { s += " " + Native.Get(Native.Get(room!, "roomType")!, "name"); } catch { }
        try { s += " " + Native.Get(Native.Get(room!, "preset")!, "name"); } catch { }
        return s.ToLowerInvariant();
    }

    /// <summary>
    /// Where the crate is put down in the shop: a free spot in a back room, or failing
    /// that one away from the biggest room or from the middle, preferring spots with
    /// little free space around them - or nowhere, if there is none.
    /// </summary>
    private Vector3? CrateSpot()
    {
        try
        {
            var addr = B.Unit;
            var native = addr.Native;
            if (native == null) { return null; }
            var pts = FreePoints(native, 0.5f, null);
            if (pts.Count == 0) { return null; }

            var named = pts.Where(p => BackRoomWords.Any(w => RoomName(p.onto).Contains(w))).ToList();
            if (named.Count == 0)
            {
                // no back room to be had - somewhere that is not where people come in
                var rooms = pts.GroupBy(p => p.onto).OrderByDescending(g => g.Count()).ToList();
                if (rooms.Count > 1)
                {
                    named = rooms.Skip(1).SelectMany(g => g).ToList();
                }
                else
                {
                    var mid = Vector3.zero;
                    foreach (var p in pts) { mid += p.pos; }
                    mid /= pts.Count;
                    // Keeps the farthest eighth of the points from the middle, at least one: 40
                    // points leaves 5.
                    named = pts.OrderByDescending(p => (p.pos - mid).sqrMagnitude)
                               .Take(Math.Max(1, pts.Count / 8)).ToList();
                }
            }
            // Up to 12 random candidates; the one with the fewest free points within 1.2 m wins.
            // That count includes the point itself.
            var pick = named.OrderBy(_ => _rng.Next()).Take(12)
                             .OrderBy(p => pts.Count(q => (q.pos - p.pos).sqrMagnitude < 1.2f * 1.2f)).First();
            Mod.Log.Info($"Business: delivery crate in '{RoomName(pick.onto).Trim()}' at {pick.pos}");
            return pick.pos;
        }
        catch (Exception e) { Mod.Log.Info("Business: crate spot: " + e.Message); return null; }
    }

    /// <summary>
    /// The crate itself: built from the pet models where it was put down, lit like its
    /// room, and shown until it is emptied.
    /// </summary>
    private void EnsureCrate()
    {
        if (!HasBusiness || B.CrateLeft <= 0)
        {
            if (_crate != null) { DropCrate(); }
            return;
        }
        // Building waits for a ready world; a later call builds the crate instead.
        if (_crate != null || !Sod.Game.IsWorldReady) { return; }
        var b = B;
        var pos = new Vector3(b.CrateX, b.CrateY, b.CrateZ);
        var go = PetModels.Build("crate", 0.8f, null, "delivery crate", placeable: true);
        if (go == null) { return; }
        go.name = "NewLife delivery crate";
        go.transform.position = pos;
        go.transform.rotation = Quaternion.Euler(0f, b.CrateTurn, 0f);

        Transform anchor = null;
        try
        {
            // The room of a free point within 2 m of the crate is used for lighting. If none is
            // found, anchor stays null.
            anchor = FreePoints(b.Unit.Native, 0.3f, pos, 2f)
                     .Select(p => (Transform)(p.onto?.transform)).FirstOrDefault(t => t != null);
        }
        catch { }
        LightLike(go, anchor, pos);
        _crate = go;
    }

    /// <summary>
    /// Each hour the hands at the shop - the staff on duty and the owner, at most two
    /// counted - move part of the crate into stock; the crate goes once it is empty.
    /// </summary>
    private void UnpackHour()
    {
        var b = B;
        if (b.CrateLeft <= 0) { return; }
        int workers = 0;
        try
        {
            // When presence can't be checked, on-duty staff count whenever the shop is open.
            // Otherwise only staff actually at the address count.
            var away = _bizFastHour || PlayerAwayFrom(b.Unit);
            bool open = BizOpenAt(Sod.Time.Now.Hour);
            var there = away ? null : PeopleAt(b.Unit.Id);
            workers = b.Staff.Count(w => w.SickDay != Sod.Time.Now.DayIndex
                                         && (away ? open : there.Contains(w.CitizenId)));
        }
        catch { }
        // The owner counts even with no staff on duty; at most two hands are counted below.
        if (OwnerInShop) { workers++; }
        if (workers == 0) { return; }

        const double perWorkerPerHour = 0.25;   // a quarter of the bundle an hour, each
        // For example, a crate of 60 gives 15 per hand, so two hands empty it in two hours. The
        // floor of 5 applies below a total of 17.
        int step = Math.Max(5, (int)Math.Ceiling(Math.Max(b.CrateTotal, 1) * perWorkerPerHour));
        int now = Math.Min(b.CrateLeft, step * Math.Min(workers, 2));
        bool done = now >= b.CrateLeft;
        _biz.Update(x =>
        {
            // Stock is capped at 100. Anything over the cap is lost, while the crate still drains
            // by the full amount.
            x.Stock = Math.Min(100, x.Stock + now);
            x.CrateLeft -= now;
            if (done) { x.CrateLeft = 0; x.CrateTotal = 0; x.Events.Add(Lang.T("The delivery crate is unpacked")); }
            return x;
        });
        if (done)
        {
            DropCrate();
            if (OwnerInShop)
            { Sod.Hud.Notify(Lang.F($"{B.Name}: the delivery is unpacked – stock {B.Stock}%."), NotifyStyle.Info); }
        }
        Mod.Log.Info($"Business: {workers} unpacked {now}% (stock {B.Stock}, {B.CrateLeft}% left in the crate)");
    }

    /// <summary>Is the player standing close to the crate, looking at it?</summary>
    private bool LookingAtCrate()
    {
        if (_crate == null || !HasBusiness || B.CrateLeft <= 0) { return false; }
        var cam = Camera.main;
        if (cam == null) { return false; }
        var eye = cam!.transform.position;
        var aim = cam!.transform.forward;
        var toIt = _crate!.transform.position + Vector3.up * 0.3f - eye;
        float along = Vector3.Dot(toIt, aim);
        // The crate must be 0.3 to 2.8 m ahead of the eye and within 0.55 m of the line of sight,
        // aimed 0.3 m above its base.
        if (along < 0.3f || along > 2.8f) { return false; }
        return (toIt - aim * along).magnitude < 0.55f;
    }

    /// <summary>
    /// By hand: a third of the delivery at a time (at least 10%), with a short pause
    /// between goes.
    /// </summary>
    private void UnpackByHand()
    {
        if (!HasBusiness || B.CrateLeft <= 0 || Time.realtimeSinceStartup < _unpackCd) { return; }
        // Real time, so the pause is not affected by game speed.
        _unpackCd = Time.realtimeSinceStartup + 1.5f;
        var b = B;
        // A crate of 60 moves 20 per go, so three goes empty it. The floor of 10 applies to totals
        // up to 30.
        int now = Math.Min(b.CrateLeft, Math.Max(10, (int)Math.Ceiling(Math.Max(b.CrateTotal, 1) / 3.0)));
        bool done = now >= b.CrateLeft;
        _biz.Update(x =>
        {
            x.Stock = Math.Min(100, x.Stock + now);
            x.CrateLeft -= now;
            if (done) { x.CrateLeft = 0; x.CrateTotal = 0; x.Events ??= new List<string>(); x.Events.Add(Lang.T("The delivery crate is unpacked")); }
            return x;
        });
        if (done)
        {
            DropCrate();
            Sod.Hud.Notify(Lang.F($"{B.Name}: the delivery is unpacked – stock {B.Stock}%."), NotifyStyle.Info);
        }
        else
        {
            Sod.Hud.Notify(Lang.F($"You unpacked some of the delivery: stock {B.Stock}%, {B.CrateLeft}% still in the crate."), NotifyStyle.Info);
        }
    }

    private string BusinessExtrasLine()
    {
        if (!HasBusiness) { return ""; }
        var b = B;
        var s = $"  on the house: {_houseInfo}, today {b.OnHouseToday}, last spend here: {(_lastSpendHere.Length > 0 ? _lastSpendHere : "-")}\n";
        s += $"  crate: {b.CrateLeft}% of {b.CrateTotal}% at ({b.CrateX:0.0}, {b.CrateY:0.0}, {b.CrateZ:0.0}), shown {_crate != null}\n";
        return s;
    }

    // ---------- regulars ----------

    /// <summary>Is this citizen one of the shop's regulars?</summary>
    private bool IsRegular(int citizenId) => HasBusiness && B.Regulars != null && B.Regulars.Contains(citizenId);

    /// <summary>
    /// Roughly how many regulars a place starts with: fewer for a clinic, more with more
    /// hands working there, a little luck seeded by the address, and the neighbourhood.
    /// </summary>
    private static int EstimateRegulars(NewAddress a, int staff, string kind)
    {
        if (a == null) { return 0; }
        // Seeded by the address id, so the same place always gets the same luck, from 0 to 6.
        var luck = new System.Random(a.id * 7919 + 17);
        // For example, a shop with 2 staff, luck 3 and a neighbourhood of 1.44 gives (8+6+3)*1.2 =
        // 20.4, which rounds to 20.
        return (int)Math.Round(((kind == "clinic" ? 4 : 8) + staff * 3 + luck.Next(0, 7)) * Math.Sqrt(Neighbourhood(a)));
    }

    /// <summary>How well off the area is: the address's price against the middle price of the town's business addresses.</summary>
    private static double Neighbourhood(NewAddress? a)
    {
        try
        {
            // Negative means not yet computed. The median is then cached for every later call,
            // including a cached 0 that makes every result 1.0.
            if (_medianValue < 0f)
            {
                var costs = new List<int>();
                foreach (var o in Sod.World.Addresses)
                {
                    try
                    {
                        if (o?.company != null)
                        {
                            int c = o!.GetPrice(true);
                            if (c > 0) { costs.Add(c); }
                        }
                    }
                    catch { }
                }
                costs.Sort();
                // For an even count this takes the upper of the two middle values.
                _medianValue = costs.Count > 0 ? costs[costs.Count / 2] : 0;
            }
            int me = a == null ? 0 : a.GetPrice(true);
            if (_medianValue <= 0f || me <= 0) { return 1.0; }
            // Clamped to 0.6–1.8, so the square root in EstimateRegulars stays between about 0.77
            // and 1.34.
            return Math.Max(0.6, Math.Min(1.8, me / _medianValue));
        }
        catch { return 1.0; }
    }

    /// <summary>The word for it on the business window.</summary>
    private static string NeighbourhoodWord(NewAddress? a)
    {
        double v = Neighbourhood(a);
        return v >= 1.3 ? Lang.T("well-off") : v <= 0.8 ? Lang.T("poor") : Lang.T("ordinary");
    }

    /// <summary>
    /// Picks the first regulars: the living citizens nearest the shop, with a little
    /// seeded shuffle, leaving out the staff and the player.
    /// </summary>
    private void SeedRegulars(int count)
    {
        // Marked seeded even when nothing is picked, so seeding is not tried again.
        if (!HasBusiness || count <= 0) { _biz.Update(x => { x.RegularsSeeded = true; return x; }); return; }
        try
        {
            var b = B; var addr = b.Unit; var bld = addr.Building;
            var staff = new HashSet<int>(b.Staff.Select(w => w.CitizenId));
            int me = L.IsActive ? L.Target.Id : -1;
            var pool = Sod.World.Citizens
                .Where(c => c != null && c.IsAlive() && !staff.Contains(c!.humanID) && c!.humanID != me)
                .Select(c =>
                {
                    float d = 9999f;
                    // Citizens whose distance can't be measured keep 9999 and sort last.
                    try { if (bld.IsValid) { d = Vector3.Distance(c!.transform.position, bld.Position); } } catch { }
                    return (c, d);
                })
                .OrderBy(t => t.d + new System.Random(t.c!.humanID ^ b.Unit.Id).Next(0, 80))
                .Take(count).Select(t => t.c!.humanID).ToList();
            _biz.Update(x => { x.Regulars = pool; x.RegularsSeeded = true; return x; });
            Mod.Log.Info($"Business: {pool.Count} regulars ({string.Join(", ", pool.Take(6).Select(NameOf))}…)");
        }
        catch (Exception e) { Mod.Log.Warning("Business: regulars: " + e.Message); }
    }

    /// <summary>
    /// Sends some of the regulars to the shop: each by a chance spread over the opening
    /// hours, never more than six at a time; dead ones are dropped from the list.
    /// </summary>
    private void SendRegulars()
    {
        var b = B;
        if (b.Regulars == null || b.Regulars.Count == 0) { return; }
        // Hours wrap past midnight: open 22 and close 6 gives 8. Equal hours mean open all day.
        int hours = ((b.CloseHour - b.OpenHour) % 24 + 24) % 24;
        if (hours == 0) { hours = 24; }
        // With 8 open hours, each regular has a 10% chance on each call.
        double chance = 0.8 / hours;
        var goers = b.Regulars.ToList(); // copy, so dropping the dead ones below cannot break the walk
        int sent = 0;
        foreach (int id in goers)
        {
            // Once six are sent, the rest of the list is skipped, so regulars earlier in the list
            // are favoured.
            if (sent >= 6 || _rng.NextDouble() >= chance) { continue; }
            try
            {
                var h = (SodApi.CitizenRef)id;
                var c = h.Native;
                // Removal is from the stored list. The loop walks the copy, so it is not affected.
                if (c == null || c.isDead) { _biz.Update(x => { x.Regulars.Remove(id); return x; }); continue; }
                if (c.currentGameLocation?.thisAsAddress?.id == b.Unit.Id) { continue; }   // already here
                SodApi.CitizenOrders.GoTo(h, b.Unit);
                sent++;
            }
            catch { }
        }
    }

    /// <summary>
    /// A customer was served: a regular's missed visits are cleared; someone new may
    /// become a regular, likelier with a good name, stock, low prices and fittings.
    /// </summary>
    private void Served(int customer)
    {
        var b = B;
        bool known = IsRegular(customer);
        if (known)
        {
            if (b.RegularMisses != null && b.RegularMisses.ContainsKey(customer))
            { _biz.Update(x => { x.RegularMisses.Remove(customer); return x; }); }
            return;
        }
        // A chance in percent. For example, reputation 50, stock 60, cheap prices and fittings
        // give 4+5+4+3+3 = 19%.
        int chance = 4 + b.Reputation / 10
                     + (b.Stock >= 50 ? 4 : 0)
                     + (b.PriceLevel == 0 ? 3 : b.PriceLevel == 2 ? -2 : 0)
                     + (BizHas("fittings") ? 3 : 0);
        if (_rng.Next(100) >= chance) { return; }
        _biz.Update(x =>
        {
            if (x.Regulars == null) { x.Regulars = new List<int>(); }
            if (x.Events == null) { x.Events = new List<string>(); }
            if (!x.Regulars.Contains(customer)) { x.Regulars.Add(customer); }
            x.Events.Add(Lang.F($"{NameOf(customer)} became a regular"));
            return x;
        });
        Mod.Log.Info($"Business: {NameOf(customer)} became a regular ({B.Regulars.Count})");
    }
}
