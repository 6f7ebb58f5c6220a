/*
 * Camera surveillance, case-related camera discovery, the office computer's camera app, and office
 * doors, computers and unit type for the player's office. CameraTick runs periodically: it scans
 * each feed's room for citizens near the camera and hands new sightings to Sighting, which logs
 * them, reports bodies and can solve "find" cases. The camera app builds its views as closures
 * over one shared info label and list, so every view redraws the same two widgets. Feeds, their
 * logs and the office record are shared state; changes to logs and office data go through
 * _cams.Update and _office.Update. The office helpers reach into game objects by field name
 * through Native and reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using SodApi;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
    {
        /// <summary>
        /// Does nothing without an office, before the player is ready, or when there are no feeds
        /// and no surveillance kit. Any exception is logged and ends the whole scan for this tick.
        /// </summary>
        private void CameraTick()
        {
            if (!HasOffice || !Sod.Player.IsReady || (Feeds.Count == 0 && !Has("surveillance"))) return;
            try
            {
                // The old value is compared before the decrement, so the counter runs 7,6,…,0 and
                // hidden cameras refresh every eighth tick. After that, the remaining value is
                // even on every other tick (6, 4, 2, 0), and those ticks sync surveillance.
                if (_camRefresh-- <= 0) { _camRefresh = 7; RefreshHiddenCameras(); }
                if (_camRefresh % 2 == 0) SyncSurveillance();
                long now = Sod.Time.Now.AbsoluteMinute;
                // ToList iterates a snapshot, so the Feeds list itself is not enumerated during
                // the scan.
                foreach (var f in Feeds.ToList())
                {
                    InteractableRef cam = (InteractableRef)f.ItemId;
                    if (f.Kind == "hidden" && cam.IsValid && cam.IsInInventory) continue;     // still in your pocket
                    // A non-negative RoomId takes priority over the camera's own room; the hack
                    // view sets it when it retargets a feed.
                    RoomRef room = f.RoomId >= 0 ? (RoomRef)f.RoomId : cam.Room;
                    if (!room.IsValid) continue;
                    // If the camera item is gone, distances are measured from the room's position
                    // instead.
                    Vector3 camPos = cam.IsValid ? cam.Position : room.Position;
                    foreach (var h in Sod.World.CitizensIn(room, true))
                    {
                        if (h == null) continue;
                        // If reading a citizen's position throws, the catch swallows it and the
                        // citizen is treated as in range.
                        try { if (Vector3.Distance(h.transform.position, camPos) > 18f) continue; } catch { }
                        int key = h.humanID; bool dead = h.isDead;
                        // Each camera and citizen pair has a last-seen minute. A living person
                        // seen again within 30 minutes only refreshes it. For example, seen at 600
                        // and again at 620 gives no entry, but a return at 700 gives a new one.
                        // Bodies use a 100000-minute window.
                        if (_camSeen.TryGetValue((f.ItemId, key), out long was) && now - was < (dead ? 100000 : 30))
                        { _camSeen[(f.ItemId, key)] = now; continue; }   // still in frame
                        _camSeen[(f.ItemId, key)] = now;
                        // Even after the window has passed, a body already logged as dead on this
                        // feed never gets a second entry.
                        if (dead && f.Log.Any(s => s.Id == key && s.Dead)) continue;        // one body, one entry
                        Sighting(f, h, dead, now);
                    }
                }
            }
            catch (Exception e) { Mod.Log.Info("Cameras: scan: " + e.Message); }
        }

        /// <summary>
        /// Builds one sighting record, appends it to the feed's log inside _cams.Update, and trims
        /// the oldest entries.
        /// </summary>
        private void Sighting(CamFeed f, Human h, bool dead, long now)
        {
            string who = h.DisplayName();
            var s = new CamSighting { Minute = now, When = Clock(), Id = h.humanID, Name = who, Dead = dead };
            // Trimming keeps the newest LogLength entries. If LogLength were 50 and the log
            // reached 51, RemoveRange(0, 1) drops the oldest.
            _cams.Update(c => { f.Log.Add(s); if (f.Log.Count > LogLength) f.Log.RemoveRange(0, f.Log.Count - LogLength); return c; });
            if (dead) Sod.Hud.Notify(Lang.F($"Camera {f.Name}: there's a body – {who}."), NotifyStyle.Bad);
            // Only a living sighting can solve a case: the !dead test is inside the predicate, so
            // a body never matches an open "find" case for its target.
            ClientCase hit = OpenCases().FirstOrDefault(x => x.Kind == "find" && x.TargetId == h.humanID && !dead);
            if (hit != null) SolveCase(hit, Lang.F($"Your camera ({f.Name}) caught {who}."));
        }

        /// <summary>
        /// Uses integer division, so 90 minutes shows as "1 h ago" and 3000 minutes as "2 d ago".
        /// Anything under one minute, including negatives, reads "just now".
        /// </summary>
        private static string Ago(long minutes)
        {
            if (minutes < 1) return Lang.T("just now");
            if (minutes < 60) return Lang.F($"{minutes} min ago");
            if (minutes < 1440) return Lang.F($"{minutes / 60} h ago");
            return Lang.F($"{minutes / 1440} d ago");
        }

        /// <summary>
        /// Lists the newest sightings first, at most the given number of lines, each with its clock
        /// time, age and a BODY marker for dead entries.
        /// </summary>
        private string FeedLog(CamFeed f, int lines)
        {
            long now = Sod.Time.Now.AbsoluteMinute;
            if (f.Log.Count == 0) return Lang.T("Nobody so far.");
            return string.Join("\n", f.Log.AsEnumerable().Reverse().Take(lines)
                .Select(s => $"{s.When} ({Ago(now - s.Minute)}) – {(s.Dead ? Lang.T("BODY: ") : "")}{s.Name}"));
        }

        /// <summary>
        /// Any kind other than "hidden" or "hack" is shown as tapped.
        /// </summary>
        private static string KindName(string kind) => kind == "hidden" ? Lang.T("Linked Bloodhound tracker") : kind == "hack" ? Lang.T("hacked") : Lang.T("tapped");
        /// <summary>
        /// Collects buildings linked to open cases and the security cameras inside each. Each
        /// wanted address stands for its whole building: every address in the same native building
        /// is searched for cameras.
        /// </summary>
        private List<(string Building, List<InteractableRef> Cams)> HackableBuildings()
        {
            var result = new List<(string, List<InteractableRef>)>();
            // Only places with a live case – a client's address, their home or where they work.
            var wanted = new HashSet<int>();
            // Negative ids mean the case has no such place, so they are skipped.
            foreach (var c in OpenCases()) foreach (int id in new[] { c.AddressId, c.HomeId, c.WorkId }) if (id >= 0) wanted.Add(id);
            var done = new HashSet<string>();
            foreach (var a in Sod.World.Addresses)
            {
                if (a == null || !wanted.Contains(a.id)) continue;
                object building = a.building;
                string name = Native.Get(building, "name") as string ?? a.name;
                // Buildings are keyed by name. A second wanted address whose building has the same
                // name is skipped, so each name appears once.
                if (!done.Add(name)) continue;
                var cams = new List<InteractableRef>();
                foreach (var unit in Sod.World.Addresses)
                    if (unit != null && SameNative(unit.building, building))
                        foreach (var x in Sod.World.InteractablesIn(unit))
                            if (IsSecurityCamera(x.PresetName())) cams.Add(ToRef(x));
                result.Add((name, cams));
            }
            return result;
        }

        /// <summary>Buys a Linked Bloodhound tracker for 250 Crows and puts it in your pocket.
        /// Stuck on a wall, it works like any other camera.</summary>
        private void BuyHiddenCamera(Action<string> say)
        {
            // Checks run in a set order: the item must exist, then the money must be enough, and
            // only after Give returns a valid item is the price charged and added to the week's
            // spending.
            if (_hiddenCam == null)
            {
                say(Lang.T("The Linked Bloodhound tracker isn't available (see the log)."));
                return;
            }
            if (Sod.Player.Money < HiddenCamPrice)
            {
                say(Lang.F($"A Linked Bloodhound tracker costs {HiddenCamPrice} Crows – you don't have enough."));
                return;
            }
            if (!_hiddenCam.Give().IsValid) { say(Lang.T("Couldn't get you a camera.")); return; }
            OwnMoney(-HiddenCamPrice); _office.Update(o => { o.WeekSpent += HiddenCamPrice; return o; });
            say(Lang.F($"Linked Bloodhound tracker in your pocket ({HiddenCamPrice} Crows). Stick it on a wall where you want to watch."));
        }

        /// <summary>
        /// Builds the office computer's camera window. It has a text label, a list, and four tab
        /// buttons, each of which redraws the same label and list.
        /// </summary>
        private void BuildCameraApp(ComputerScreen s)
        {
            var p = s.Window(HasOffice ? _office.Value.Name + Lang.T(" – Office") : Lang.T("Office")).Content;
            var info = p.Text("", 0f, 0.13f, 1f, 0.34f, 8);
            var list = p.List(0f, 0.48f, 1f, 0.52f, rowHeight: 0.2f, size: 8);
            // Declared as null first so each lambda can call the others. The variables are
            // captured and read when a lambda runs, after all four have been assigned.
            Action upgrades = null, shop = null, feeds = null, hack = null;
            string needKit = Lang.T("This needs the Surveillance kit – buy it under Upgrades.");
            upgrades = () => { ShowUpgrades(s, info, list, upgrades, shop, feeds); };
            shop = () => { ShowOfficeShop(s, info, list, upgrades); };
            // Without the surveillance kit, the only row offered leads to the upgrades view.
            feeds = () =>
            {
                info.Text = HasOffice ? Lang.T("Pick a camera to read its log.") : Lang.T("Run your office first ([O]) - the camera app needs one.");
                list.Clear();
                if (!Has("surveillance")) { list.Add(Lang.T("> This needs the Surveillance kit"), () => upgrades()); return; }
                foreach (var fd in Feeds.ToList())
                {
                    // A local copy per row, so each row's click handler opens its own feed.
                    CamFeed f = fd;
                    list.Add(Lang.F($"{f.Name} ({KindName(f.Kind)}) – {f.Log.Count} sighting(s)"),
                        () => ShowFeed(s, t => info.Text = t, list.Clear, (t, a) => list.Add(t, a), f, feeds));
                }
                list.Add(Lang.T("> Listen for cameras out there"), () =>
                {
                    // The two "nothing found" messages are appended to the current list without
                    // clearing it. Only when fresh cameras exist is the list replaced by one row
                    // per camera.
                    var all = HackableBuildings().SelectMany(b => b.Cams).ToList();
                    if (all.Count == 0) { list.Add(Lang.T("No built-in cameras I know of – rent one (business premises don't have them)."), () => { }); return; }
                    // A camera counts as fresh when no feed already uses its item id.
                    var fresh = all.Where(x => Feeds.All(z => z.ItemId != x.Id)).ToList();
                    if (fresh.Count == 0) { list.Add(Lang.F($"They're all watched already ({all.Count})."), () => { }); return; }
                    list.Clear();
                    foreach (var x in fresh)
                    {
                        InteractableRef c = x;
                        list.Add(Lang.F($"Start watching: {FeedName(c)}"), () =>
                        {
                            AddFeed(c, "tap", false);
                            // feeds() redraws the list and resets the info text, so the
                            // confirmation is written to the label after the redraw.
                            SyncSurveillance(); CameraTick(); feeds();
                            info.Text = Lang.F($"Watching {FeedName(c)} – it's in the log as they know about it.");
                            Sod.Hud.Notify(Lang.F($"{FeedName(c)} is on your feed log now."), NotifyStyle.Good);
                        });
                    }
                });
                list.Add(Lang.T("> Hidden a camera somewhere (click one)"), () => { RefreshHiddenCameras(); feeds(); });
                list.Add(Lang.T("> Buy a linked Bloodhound tracker (£250)"), () =>
                {
                    BuyHiddenCamera(t => info.Text = t);
                });
                // Scoping out a block to hack: pick the building, then its cameras.
                list.Add(Lang.T("> Scout a block with a linked tracker"), () =>
                {
                    var blocks = HackableBuildings();
                    list.Clear();
                    if (blocks.Count == 0) { list.Add(Lang.T("Nothing to watch yet – buy a linked tracker first."), () => { }); return; }
                    foreach (var bl in blocks)
                    {
                        var blk = bl;
                        list.Add(Lang.F($"{blk.Building} ({blk.Cams.Count} camera(s))"), () =>
                        {
                            int id = 1;
                            // ToArray runs the Select once, so the counter numbers the cameras
                            // "camera 1" to "camera n" in list order.
                            var spots = blk.Cams.Select(c => Lang.F($"camera {id++}")).ToArray();
                            Sod.Hud.Popup(blk.Building, blk.Cams.Count == 0 ? Lang.T("Nothing built-in here.") : Lang.T("Watch which camera?"),
                                spots.Append(Lang.T("Back")).ToArray(), p2 =>
                                {
                                    // The popup's last button, "Back", has index Cams.Count, so it
                                    // and any out-of-range index do nothing.
                                    if (p2 < 0 || p2 >= blk.Cams.Count) return;
                                    InteractableRef cam = blk.Cams[p2];
                                    // Adds the feed directly, rather than through AddFeed, and
                                    // only if no feed already uses this camera. Its name is the
                                    // building plus the 1-based camera number.
                                    if (Feeds.All(z => z.ItemId != cam.Id)) Feeds.Add(new CamFeed { ItemId = cam.Id, Name = Lang.F($"{blk.Building} {p2 + 1}"), Kind = "hack", Log = new List<CamSighting>() });
                                    SyncSurveillance(); CameraTick(); feeds();
                                    Sod.Hud.Notify(Lang.F($"Linked to {spots[p2]} at {blk.Building} – silent, it feeds its log from now on."), NotifyStyle.Good);
                                });
                        });
                    }
                });
                list.Add(Lang.T("> Scan a case's home for cameras"), () =>
                {
                    ClientCase c = ActiveCase();
                    if (c == null) { list.Add(Lang.T("(no open case)"), () => { }); return; }
                    // Uses the case's home if it has one, otherwise the case address.
                    AddressRef home = c.HomeId >= 0 ? (AddressRef)c.HomeId : (AddressRef)c.AddressId;
                    // The scan only runs with the player standing at that address. Otherwise a
                    // route is plotted and the computer screen closes so the player can walk
                    // there.
                    if (home.IsValid && Sod.Player.Address == home)
                        Sod.Hud.Notify(CamScan(home), NotifyStyle.Good);
                    else
                    {
                        // The route goes on the map; the scan is run from their hallway.
                        PlotRoute(home.Native, c.TargetName);
                        s.Close();
                        Sod.Hud.Notify(Lang.T("Walking over – run the scan again once you're in their hallway."));
                    }
                });
                // Prints every feed with up to 60 log lines each, with a blank line between feeds.
                list.Add(Lang.T("> Print this block's feeds"), () => s.Print(Lang.T("Cameras"), string.Join("\n\n", Feeds.Select(f => f.Name + "\n" + FeedLog(f, 60)))));
            };
            hack = () =>
            {
                info.Text = HasOffice ? Lang.T("Work out which camera is looking at somewhere.") : Lang.T("Run your office first ([O]) – hacking works out of your own computer.");
                list.Clear();
                list.Add(Lang.T("> Find a case's home camera (tapping)"), () =>
                {
                    ClientCase c = ActiveCase();
                    if (c == null) { list.Add(Lang.T("(no open case)"), () => { }); return; }
                    AddressRef addr = c.HomeId >= 0 ? (AddressRef)c.HomeId : (AddressRef)c.AddressId;
                    if (!addr.IsValid) { list.Add(Lang.T("(their home isn't on the map)"), () => { }); return; }
                    if (Feeds.Count == 0) { list.Add(Lang.T("> (you don't own any cameras yet – buy a surveillance kit)"), () => upgrades()); return; }
                    // Offers at most the first six feeds. Tapping one reuses that feed rather than
                    // creating a new one.
                    for (int i = 0; i < Feeds.Count && i < 6; i++)
                    {
                        int ix = i; CamFeed f = Feeds[i];
                        list.Add(Lang.F($"> Tap {f.Name} – {addr.Name}"), () =>
                        {
                            // Sets the feed's RoomId to the address id, so CameraTick takes its
                            // room from there rather than from the camera item. It also relabels
                            // the feed as hacked and names it after the client's home.
                            _cams.Update(x => { f.RoomId = addr.Id; f.Kind = "hack"; f.Name = Lang.F($"{c.ClientName}'s home {ix + 1}"); return x; });
                            CameraTick();
                            Sod.Hud.Notify(c.ClientName + Lang.T(" – ") + f.Name + Lang.T(" is in their hallway now. Its log is under Feeds."), NotifyStyle.Good);
                            s.Close();
                        });
                    }
                });
            };
            // Four tabs 0.245 wide with 0.005 gaps: they start at x 0, 0.25, 0.5 and 0.75, ending
            // at 0.995.
            p.Button(Lang.T("Upgrades"), () => upgrades(), 0f, 0f, 0.245f, 0.11f, 8);
            p.Button(Lang.T("Shop"), () => shop(), 0.245f + 0.005f, 0f, 0.245f, 0.11f, 8);
            p.Button(Lang.T("Feeds"), () => feeds(), 2f * (0.245f + 0.005f), 0f, 0.245f, 0.11f, 8);
            p.Button(Lang.T("Hack"), () => hack(), 3f * (0.245f + 0.005f), 0f, 0.245f, 0.11f, 8);
            // The window opens on the feeds view if the kit is owned, otherwise on upgrades.
            if (Has("surveillance")) feeds();
            else upgrades();
        }

        /// <summary>The office upgrades on the office computer: what each does, and a row to buy each one still missing.</summary>
        private void ShowUpgrades(ComputerScreen s, PcLabel info, PcList list, Action upgrades, Action shop, Action feeds)
        {
            info.Text = Lang.F($"Office upgrades · your money: {Sod.Player.Money:N0} Crows");
            list.Clear();
            foreach (var u in Upgrades)
            {
                var up = u;
                // Owned upgrades are added with no action; missing ones get a buy row.
                if (Has(up.Id)) list.Add(Lang.F($"✓ {up.Name}: {up.Help}"));
                else list.Add(Lang.F($"> {up.Name} ({up.Price:N0}): {up.Help}"), () => { BuyUpgrade(up, t => { upgrades(); info.Text = t; }); });
            }
            list.Add(Lang.T("> The office shop"), shop);
            if (Has("surveillance")) list.Add(Lang.T("> Camera feeds"), feeds);
        }

        /// <summary>What the office computer sells: the linked Bloodhound tracker.</summary>
        private void ShowOfficeShop(ComputerScreen s, PcLabel info, PcList list, Action upgrades)
        {
            info.Text = Lang.F($"Office shop · your money: {Sod.Player.Money:N0} Crows");
            list.Clear();
            list.Add(Lang.F($"> A Linked Bloodhound tracker ({HiddenCamPrice} Crows)"), () => BuyHiddenCamera(t => info.Text = t));
            list.Add(Lang.T("< Upgrades"), upgrades);
        }

        /// <summary>The open case the camera tools work on: the first one.</summary>
        private ClientCase ActiveCase() => OpenCases().FirstOrDefault();

        /// <summary>Every security camera at the address goes on the feed log.</summary>
        private string CamScan(AddressRef home)
        {
            // Counts only cameras for which AddFeed returns true, then syncs surveillance once
            // after the whole address is scanned.
            int n = 0;
            foreach (var i in Sod.World.InteractablesIn(home))
                if (IsSecurityCamera(i.PresetName()) && AddFeed(ToRef(i), "hack", false)) n++;
            SyncSurveillance();
            return n > 0 ? Lang.F($"{n} camera(s) at {home.Name} on your feed log now.") : Lang.F($"No cameras found at {home.Name}.");
        }

        /// <summary>
        /// Takes its drawing callbacks as parameters so it can redraw itself after clearing the
        /// log. The label shows seven lines and a print shows sixty.
        /// </summary>
        private void ShowFeed(ComputerScreen s, Action<string> info, Action clear, Action<string, Action> add, CamFeed f, Action back)
        {
            info(Lang.F($"{f.Name} – {KindName(f.Kind)}\n") + FeedLog(f, 7));
            clear();
            add(Lang.T("> Print the log"), () => s.Print(Lang.T("Camera log: ") + f.Name, FeedLog(f, 60)));
            add(Lang.T("> Clear the log"), () => { _cams.Update(c => { f.Log.Clear(); return c; }); ShowFeed(s, info, clear, add, f, back); });
            // After the feed is removed, back redraws the feed list without it.
            add(Lang.T("> Stop watching this camera"), () => { RemoveFeed(f.ItemId); back(); });
            add(Lang.T("< Back"), back);
        }

        /// <summary>
        /// Builds diagnostic text: kit state, registered camera items, up to 40 preset names
        /// matching any of the listed words, and the state of each feed. An exception is written
        /// into the text instead of being thrown.
        /// </summary>
        private string DumpCameras()
        {
            var sb = new System.Text.StringBuilder("== Cameras\n");
            try
            {
                sb.AppendLine($"  surveillance kit: {Has("surveillance")}, hidden camera item: {(_hiddenCam?.PresetName) ?? "<none>"} – {string.Join(", ", _camItems.Select(i => $"{i.Id}→{i.BaseName} {(i.IsRegistered ? "ok" : "missing")}"))}");
                var presets = Sod.Presets.Names<InteractablePreset>().Where(n => new[] { "track", "hound", "camera", "bug", "spy", "locker" }.Any(w => n.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)).Take(40);
                sb.AppendLine("  presets: " + string.Join(", ", presets));
                foreach (var f in Feeds)
                {
                    InteractableRef x = (InteractableRef)f.ItemId;
                    sb.AppendLine($"  {f.Kind} {f.Name}: item {f.ItemId} valid {x.IsValid} loaded {x.IsLoaded} room {f.RoomId}, {f.Log.Count} sightings");
                }
            }
            catch (Exception e) { sb.AppendLine("  <" + e.Message + ">"); }
            return sb.ToString();
        }

        /// <summary>
        /// A null preset is never a computer. A match is the exact name MicroCruncher or any name
        /// containing "Computer", ignoring case.
        /// </summary>
        private static bool IsComputer(string? preset) => preset != null && (preset.Equals("MicroCruncher", StringComparison.OrdinalIgnoreCase) || preset.IndexOf("Computer", StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>Walking into your office: you learn the passcodes of your staff (past staff too)
        /// and get the unit's key, and – once – the unit's computers the game gave to you are handed
        /// back.</summary>
        private void PrepareOfficeComputers()
        {
            // An early return here leaves _computersDone false, so the office tick tries again
            // later. Past this point it is set true even if the rest fails.
            if (!HasOffice || !Sod.Player.IsReady) return;
            _computersDone = true;
            int seeded = 0, returned = 0;
            try
            {
                // Every staff member's passcode, dismissed ones included.
                foreach (int id in new HashSet<int>(_office.Value.Staff.Select(s => s.CitizenId).Concat(_office.Value.Dismissed)))
                {
                    // Each passcode has its own try, so one failure does not stop the rest. Only
                    // calls that return true are counted.
                    try { if (Sod.Player.AddPasscode((CitizenRef)id)) seeded++; } catch { }
                }
                try { Sod.Player.AddKey(_office.Value.Unit); Sod.Player.AddPasscode(_office.Value.Unit); } catch { }
                // Computers that belong to you go back to nobody.
                if (!_office.Value.ComputersGivenBack)
                {
                    Human me = Player.Instance!;
                    foreach (var i in Sod.World.InteractablesIn(_office.Value.Unit))
                    {
                        if (!IsComputer(i.PresetName())) continue;
                        object n = i;
                        // A computer is handed back only if the player owns it. Its writer is
                        // cleared too, but only if that is also the player.
                        if (Native.Get(n, "belongsTo") is Human h && h != null && h.humanID == me.humanID)
                        {
                            Native.Set(n, "belongsTo", null);
                            if (Native.Get(n, "writer") is Human w && w != null && w.humanID == me.humanID) Native.Set(n, "writer", null);
                            returned++;
                        }
                    }
                    // Log out the accounts still logged in as you on those machines, once.
                    try
                    {
                        foreach (var c in Sod.Computers.At(_office.Value.Unit))
                            if (c.IsLoggedIn && c.User.Id == me.humanID && c.Accounts.Any()) c.LogOut();
                    }
                    catch { }
                    // Set after the loop even if logging out threw, so the hand-back is not
                    // repeated.
                    _office.Update(o => { o.ComputersGivenBack = true; return o; });
                    Mod.Log.Info($"Office computers: {returned} computer(s) given back to the firm's accounts");
                }
                Mod.Log.Info($"Office computers: {seeded} staff passcodes known");
            }
            catch (Exception e) { Mod.Log.Warning("Office computers: " + e.Message); }
        }

        /// <summary>
        /// Preparation runs when the player arrives in the office unit (not there on the previous
        /// tick) or while it has not yet been done. Staying inside does not repeat it.
        /// </summary>
        private void OfficeComputersTick()
        {
            bool here = HasOffice && Sod.Player.Address == _office.Value.Unit;
            if (here)
            {
                if (!_wasInOfficePc || !_computersDone)
                {
                    PrepareOfficeComputers();
                    // Log in the set-up accounts on arrival.
                    try { foreach (var c in Sod.Computers.At(_office.Value.Unit)) AutoLogin(c); }
                    catch (Exception e) { Mod.Log.Info("Computer: pre-login: " + e.Message); }
                }
            }
            // Remembered for the next tick, so arrival is detected as a change from outside to
            // inside.
            _wasInOfficePc = here;
        }

        /// <summary>Every computer on your unit, who the game thinks owns it, and whether that
        /// owner is on your staff.</summary>
        private string DumpComputers()
        {
            // Diagnostic text about each computer in the unit: owner, writer, the owner's employer
            // and whether the owner is on staff.
            var sb = new System.Text.StringBuilder("== Office computers\n");
            if (!HasOffice) return sb.AppendLine("  no office").ToString();
            try
            {
                foreach (var i in Sod.World.InteractablesIn(_office.Value.Unit))
                {
                    if (!IsComputer(i.PresetName())) continue;
                    object n = i;
                    Human? o = Native.Get(n, "belongsTo") as Human, w = Native.Get(n, "writer") as Human;
                    object? e = o != null ? Native.Get(Native.Get(o, "job"), "employer") : null;
                    sb.AppendLine($"  {i.PresetName()} id {Native.Get(n, "id")}: belongs to {(o != null ? o.DisplayName() + " #" + o.humanID : "<nobody>")}, writer {(w != null ? w.DisplayName() : "-")}, owner's employer {(e != null ? Native.Get(e, "name") : "<none>")}, owner on staff {o != null && _office.Value.Staff.Any(x => x.CitizenId == o.humanID)}");
                }
            }
            catch (Exception e) { sb.AppendLine("  <" + e.Message + ">"); }
            return sb.ToString();
        }

        /// <summary>Whether this door has your office at either end. The two sides are the
        /// WallFragment's wall and otherWall; each wall's node gives its address.</summary>
        private bool DoorTouchesOffice(DoorRef door)
        {
            // Reads the door's wall and the wall on the other side, then each node's location as
            // an address. A missing field or failed cast falls into the catch and returns false.
            try
            {
                if (!HasOffice || !door.IsValid) return false;
                object wall = Native.Get(door.Native, "wall")!;
                var here = (Native.Get(Native.Get(wall, "node")!, "gameLocation") as NewGameLocation)?.thisAsAddress;
                var there = (Native.Get(Native.Get(Native.Get(wall, "otherWall")!, "node")!, "gameLocation") as NewGameLocation)?.thisAsAddress;
                int unit = _office.Value.Unit.Id;
                return (here != null && here.id == unit) || (there != null && there.id == unit);
            }
            catch { return false; }
        }

        /// <summary>Whether the door's isLocked is set.</summary>
        private static bool DoorLocked(object door)
        {
            // Returns true only when the field holds the boolean true; a missing or non-bool value
            // reads as unlocked.
            return Native.Get(door, "isLocked") is bool v && v;
        }

        /// <summary>
        /// The half-second action is offered on doors only while the When test passes, and
        /// completing it unlocks with a notification.
        /// </summary>
        private void DeclareOfficeDoors()
        {
            // Only doors with your office on one side, and only while they're locked.
            Sod.Content.Action("office-unlock", Lang.TL("Unlock (your office)")).Targets(ActionTargets.Doors).Priority(10)
                .When(target => DoorTouchesOffice(target.Door) && DoorLocked(target.Door.Native))
                .Long(0.5, Lang.TL("Unlocking"))
                .OnCompleted(ctx => UnlockOfficeDoor(ctx.Door, true));
        }

        /// <summary>Gives you the key to an office door and unlocks it.</summary>
        private void UnlockOfficeDoor(DoorRef door, bool loud)
        {
            try
            {
                // Checked again here because the method can be called directly, not only from the
                // action's When test.
                if (!DoorTouchesOffice(door)) return;
                Sod.Player.AddKey(door, false);
                // Then the lock itself, through whichever SetLocked the door has: unlocked, by you,
                // every other argument at its default.
                object native = door.Native!;
                string how = Lang.T("key only");
                // Takes the first public instance method named SetLocked and fills its arguments
                // by type. For example, SetLocked(bool, player type, bool) with no defaults gets
                // (false, player, true).
                System.Reflection.MethodInfo? set = native.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).FirstOrDefault(x => x.Name == "SetLocked");
                if (set != null)
                {
                    System.Reflection.ParameterInfo[] sig = set.GetParameters();
                    object?[] args = new object?[sig.Length];
                    for (int i = 0; i < sig.Length; i++)
                    {
                        Type pt = sig[i].ParameterType;
                        // Only the first parameter, and only if it is a bool, gets false for
                        // "unlocked". Other bools keep their default or get true.
                        if (i == 0 && pt == typeof(bool)) args[i] = false;
                        else if (pt.IsInstanceOfType(Player.Instance)) args[i] = Player.Instance;
                        else if (pt == typeof(bool)) args[i] = sig[i].HasDefaultValue ? sig[i].DefaultValue : true;
                        else args[i] = sig[i].HasDefaultValue ? sig[i].DefaultValue : pt.IsValueType ? Activator.CreateInstance(pt) : null;
                    }
                    set.Invoke(native, args);
                    how = "SetLocked(" + string.Join(", ", sig.Select(p => p.ParameterType.Name)) + ")";
                }
                // If the door still reports locked after that, the field is cleared directly and
                // the log records both steps.
                if (DoorLocked(native)) { Native.Set(native, "isLocked", false); how += Lang.T(" + isLocked=false"); }
                ShareDoorUnlock(door);
                Mod.Log.Info($"Doors: office door unlocked – {how}, still locked: {DoorLocked(native)}");
                if (loud) Sod.Hud.Notify(Lang.T("Unlocked – it's your office."), NotifyStyle.Good);
            }
            catch (Exception e) { Mod.Log.Warning("Doors: unlocking failed: " + (e.InnerException ?? e).Message); }
        }

        /// <summary>Changing what kind of unit your office is registered as, from the company
        /// roster; the choice is applied again once a game's data is ready.</summary>
        private void DeclareOfficeKind()
        {
            // Offered only on a company roster inside your own office unit. It takes one second,
            // then opens the type popup.
            Sod.Content.Action("office-kind", Lang.TL("Change the office type")).Targets(ActionTargets.Furniture | ActionTargets.Other).Priority(1)
                .When(target => HasOffice && target.Address == _office.Value.Unit && MatchesWords(target.PresetName, "companyroster", "roster"))
                .Long(1, Lang.TL("Filling in the forms"))
                .OnCompleted(ctx => ShowUnitKinds());
            // The chosen kind is applied again each time game data is ready, and the map icon is
            // reset when the world unloads.
            WhenDataReady("office type", () => ApplyUnitKind());
            Sod.Game.WorldUnloaded += _ => { ResetMapIcon(); };
        }

        /// <summary>Any address in the city registered as this kind (its name is the preset's).</summary>
        private static object? AddressPresetNamed(string name)
        {
            // Compares by Unity object name and returns the first matching preset, or null if no
            // address in the city uses that kind.
            foreach (var a in Sod.World.Addresses)
                if (a != null && a.addressPreset != null && ((UnityEngine.Object)a.addressPreset).name == name) return a.addressPreset;
            return null;
        }

        /// <summary>The company preset of a live unit of this kind – the company has to follow the
        /// address preset.</summary>
        private static object? CompanyPresetAt(string addressKind)
        {
            // Needs a live address of that kind with a company that has a preset. Otherwise it
            // returns null, and the office's company is left as it is.
            foreach (var a in Sod.World.Addresses)
                if (a != null && a.addressPreset != null && ((UnityEngine.Object)a.addressPreset).name == addressKind
                    && a.company != null && Native.Get(a.company, "preset") != null) return Native.Get(a.company, "preset");
            return null;
        }

        /// <summary>The office type popup: up to four other kinds, plus the way back to the original.</summary>
        private void ShowUnitKinds()
        {
            if (!HasOffice || PopupBusy) return;
            NewAddress? unit = _office.Value.Unit.Native;
            // "?" stands for an office with no readable preset.
            string now = unit?.addressPreset?.name ?? "?";
            // An empty OriginalUnitKind means the kind was never changed, so the current kind
            // counts as the original.
            string original = _office.Value.OriginalUnitKind.Length > 0 ? _office.Value.OriginalUnitKind : now;
            var options = UnitKinds.Where(k => k.Item1 != now).Select(k => (Kind: k.Item1, Label: Lang.T(k.Item2))).ToList();
            if (original != now && !options.Any(o => o.Kind == original))
                options.Add((original, Lang.F($"Back to {Pretty(original)}")));
            // Take(4) keeps the first four. The way back is added last, so with four or more other
            // kinds it does not appear.
            options = options.Take(4).ToList();
            var buttons = new List<string> { "Back" };
            buttons.AddRange(options.Select(o => o.Label));
            _officePopup = Sod.Hud.Popup(Lang.T("Office type"), Lang.F($"Your office is registered as: {Pretty(now)}.\nWhat should it be?"), buttons.ToArray(), i =>
            {
                // Button 0 is "Back", so popup index i maps to options[i - 1]. Anything outside
                // 1..Count does nothing.
                if (i < 1 || i > options.Count) return;
                string pick = options[i - 1].Kind;
                _office.Update(o =>
                {
                    // The original kind is recorded on the first change only. UnitKind is empty
                    // when the pick is the original, which stops ApplyUnitKind from reapplying it.
                    if (o.OriginalUnitKind.Length == 0) o.OriginalUnitKind = now;
                    o.UnitKind = pick == o.OriginalUnitKind ? "" : pick;
                    return o;
                });
                if (pick == original) { RestoreUnitKind(_office.Value); return; }
                ApplyUnitKind(true);
            });
        }

        /// <summary>Copies the chosen kind's address preset, and its company preset where the city
        /// has one, onto your office.</summary>
        private void ApplyUnitKind(bool loud = false)
        {
            // An empty UnitKind means the office keeps its own type.
            if (!HasOffice || _office.Value.UnitKind.Length == 0) return;
            try
            {
                AddressRef unit = _office.Value.Unit;
                NewAddress a = unit.Native;
                if (a == null) return;
                object? preset = AddressPresetNamed(_office.Value.UnitKind);
                if (preset == null)
                {
                    Sod.Hud.Notify(Lang.F($"There's no {Pretty(_office.Value.UnitKind)} in this city to copy."), NotifyStyle.Bad);
                    return;
                }
                string? was = ((UnityEngine.Object)a.addressPreset)?.name;
                // The address preset is copied even when no company preset is found, and the
                // success of that assignment decides the log text and the notification.
                bool set = Native.Set(a, "addressPreset", preset);
                object? company = a.company;
                object? companyPreset = CompanyPresetAt(_office.Value.UnitKind);
                if (company != null && companyPreset != null)
                {
                    string cwas = Native.Get(Native.Get(company, "preset"), "name") as string ?? "";
                    // The company's first preset is saved once, before it is overwritten.
                    if (_office.Value.OriginalCompanyKind.Length == 0) _office.Update(o => { o.OriginalCompanyKind = cwas; return o; });
                    Native.Set(company, "preset", companyPreset);
                    Mod.Log.Info($"Office type: company {cwas} → {Native.Get(companyPreset, "name")}");
                }
                ScreenTitles.SetOffice(_office.Value.Name, Pretty(_office.Value.OriginalUnitKind), Pretty(_office.Value.UnitKind));
                ResetMapIcon();
                Mod.Log.Info($"Office type: {was} → {_office.Value.UnitKind} ({(set ? "set" : "failed")})");
                if (set && loud) Sod.Hud.Notify(Lang.F($"{_office.Value.Name} is now registered as: {Pretty(_office.Value.UnitKind)}."), NotifyStyle.Good);
            }
            catch (Exception e) { Mod.Log.Warning("Office type: " + e.Message); }
        }
    }
}
