/*
 * Builds and refreshes the business window's list for whichever tab is chosen, turning each
 * control into a change on the saved business state. It also keeps the office's security camera
 * list in step with the saved feeds. The game's camera objects are reached through reflection.
 * WireCamera finds or makes a recorder for a camera, puts it on its room's securityCameras list
 * and remembers it in _recorderOf. SyncSurveillance then calls capture through that recorder on a
 * timer and adds or removes cameras on the office list. The world-unload handlers clear the window
 * and every camera dictionary and set, so wiring starts over in the next world.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using HarmonyX = HarmonyLib.Harmony;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx;
using SodApi;
using UnityEngine;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    // Fills the business window with the contents of the chosen tab.
    private void FillBizWindow()
    {
        // Nothing to draw if the list was never built or its UI object is gone; otherwise old rows
        // are cleared first so a refresh never stacks duplicates.
        if (_bizList is null || !_bizList.IsAlive) return;
        _bizList.Clear();
        // Losing the business while the window is open closes it instead of drawing an empty tab.
        if (!HasBusiness) { CloseBizWindow(); return; }
        var b = B;
        var kindInfo = KindOf(b.Kind);
        // First throws if _bizTab matches no BizTabs key, so the current tab must always be one of
        // those keys.
        _bizTitle!.Text = $"{b.Name} – {Lang.T(BizTabs.First(t => t.Key == _bizTab).Label)}";
        switch (_bizTab)
        {
            case "today":
            {
                // Open or closed is judged from the current game hour alone, through BizOpenAt.
                var open = BizOpenAt(Sod.Time.Now.Hour) ? Lang.T("open now") : Lang.T("closed now");
                // CloseHour is shown modulo 24, so a stored 24 reads as 00:00.
                _bizList.AddLabel(Lang.F($"{Lang.T(kindInfo.label)} · {open} · hours {b.OpenHour:00}:00–{b.CloseHour % 24:00}:00"), height: 26f, fontSize: 17f);
                // The crate note appears only while CrateLeft is above zero; the price name is
                // looked up by PriceLevel.
                _bizList.AddLabel(Lang.F($"Stock {b.Stock}% · prices {Lang.T(PriceNames[b.PriceLevel])} · reputation {b.Reputation}/100")
                    + (b.CrateLeft > 0 ? Lang.F($" · {b.CrateLeft}% still in the crate") : ""), height: 26f, fontSize: 17f);
                _bizList.AddLabel(Lang.F($"Today: {b.CustomersToday} customers, {b.SalesToday} sales, till {b.Till} Crows")
                    + (b.MissedToday > 0 ? Lang.F($", {b.MissedToday} left without buying") : ""), height: 26f, fontSize: 17f);
                // A null Regulars list counts as zero; cash above SafeLimit gets the overnight
                // warning.
                _bizList.AddLabel(Lang.F($"Regulars: {b.Regulars?.Count ?? 0} · cash at the business: {b.Cash:N0} Crows")
                    + (b.Cash > SafeLimit ? Lang.T(" (risky overnight)") : ""), height: 26f, fontSize: 17f);
                if (b.PendingStock > 0)
                    _bizList.AddLabel(Lang.F($"On its way: {b.PendingStock}% stock (day {b.DeliveryDay})"), height: 26f, fontSize: 17f);
                if (b.CourierAmount > 0)
                    _bizList.AddLabel(Lang.F($"The courier brings {b.CourierAmount:N0} Crows tomorrow morning"), height: 26f, fontSize: 17f);
                _bizList.AddLabel(Lang.F($"Your money: {Sod.Player.Money:N0} Crows"), height: 26f, fontSize: 17f);
                AddBizEventRows();
                // With cash on hand the owner collects it directly when inside the shop, or
                // otherwise pays the courier fee to have it delivered the next day; each action
                // redraws the window.
                if (b.Cash > 0)
                {
                    if (OwnerInShop)
                        _bizList.AddButton(Lang.F($"Collect the cash – {b.Cash:N0} Crows"), () => { CollectCash(); FillBizWindow(); }, height: 34f);
                    else
                        _bizList.AddButton(Lang.F($"Send the cash home – {b.Cash:N0} Crows (courier, {CourierFeePercent}% fee, tomorrow)"), () => { SendCashHome(); FillBizWindow(); }, height: 34f);
                }
                // When OrderAmount is zero or less the label says either that stock is pending or
                // that the room is full, but the button still calls Restock(false).
                int orderCost = OrderCost;
                _bizList.AddButton(OrderAmount <= 0
                    ? (b.PendingStock > 0 ? Lang.T("The rest is already on its way.") : Lang.T("The stockroom is full"))
                    : Lang.F($"Order stock – {orderCost:N0} Crows"), () => { Restock(false); FillBizWindow(); }, height: 34f);
                // Price level cycles 0 → 1 → 2 → 0; the label previews the next name with the same
                // modulo.
                _bizList.AddButton(Lang.F($"Prices: {Lang.T(PriceNames[b.PriceLevel])} → {Lang.T(PriceNames[(b.PriceLevel + 1) % 3])}"),
                    () => { BizChanged(x => { x.PriceLevel = (x.PriceLevel + 1) % 3; return x; }); }, height: 34f);
                // Toggles ClosedToday; the label shows the action that the click will perform.
                _bizList.AddButton(b.ClosedToday ? Lang.T("Open again today") : Lang.T("Close for today"),
                    () => { BizChanged(x => { x.ClosedToday = !x.ClosedToday; return x; }); }, height: 34f);
                // Adding 23 modulo 24 is one hour back with wraparound, so opening at 00:00
                // becomes 23:00.
                _bizList.AddButton(Lang.F($"Open 1 h earlier (now {b.OpenHour:00}:00)"), () => { BizChanged(x => { x.OpenHour = (x.OpenHour + 23) % 24; return x; }); }, height: 34f);
                // One hour later with wraparound: 23 becomes 0.
                _bizList.AddButton(Lang.F($"Open 1 h later (now {b.OpenHour:00}:00)"), () => { BizChanged(x => { x.OpenHour = (x.OpenHour + 1) % 24; return x; }); }, height: 34f);
                // Same wraparound on the closing hour; a stored 24 becomes 23.
                _bizList.AddButton(Lang.F($"Close 1 h earlier (now {b.CloseHour % 24:00}:00)"), () => { BizChanged(x => { x.CloseHour = (x.CloseHour + 23) % 24; return x; }); }, height: 34f);
                // One hour later wraps modulo 24, so 23 becomes 0 and a stored 24 becomes 1.
                _bizList.AddButton(Lang.F($"Close 1 h later (now {b.CloseHour % 24:00}:00)"), () => { BizChanged(x => { x.CloseHour = (x.CloseHour + 1) % 24; return x; }); }, height: 34f);
                break;
            }
            case "staff":
            {
                _bizList.AddLabel(Lang.T("Clerks serve customers when you're away; a manager also orders stock and mails a weekly report. Wages at midnight."), height: 26f, fontSize: 17f);
                // The empty-staff note depends on whether the self-service upgrade is owned.
                if (b.Staff.Count == 0)
                    _bizList.AddLabel(BizHas("selfserve") ? Lang.T("No staff – the self-service till sells while you're away.") : Lang.T("No staff – customers only buy while you're here."), height: 26f, fontSize: 17f);
                // Iterates a snapshot so the list can change while buttons exist; worker is a
                // per-iteration copy captured by the click handler.
                foreach (var w in b.Staff.ToList())
                {
                    var worker = w;
                    // A worker is marked off sick only when SickDay equals today's day index.
                    _bizList.AddButton(Lang.F($"{w.Name} – {w.Role}, {w.DailyWage}/day{(w.Game ? Lang.T(" (old staff)") : "")}{(w.SickDay == Sod.Time.Now.DayIndex ? Lang.T(" · off sick") : "")}"),
                        () => FromBizWindow(() => ShowBizWorker(worker)), height: 34f);
                }
                // Daily wage total counts every worker, including the game's own staff.
                _bizList.AddLabel(Lang.F($"Wages: {b.Staff.Sum(w => w.DailyWage)} Crows a day."), height: 26f, fontSize: 17f);
                // Hiring is offered while fewer than three non-Game workers exist; staff flagged
                // Game never count toward that limit.
                if (b.Staff.Count(w => !w.Game) < 3)
                    _bizList.AddButton(Lang.T("Hire someone…"), () => FromBizWindow(ShowBizApplicants), height: 34f);
                break;
            }
            case "upgrades":
            {
                // The clinic note is informational; the actual costs come from UpgradeCost.
                _bizList.AddLabel(Lang.F($"Your money: {Sod.Player.Money:N0} Crows") + (b.Kind == "clinic" ? Lang.T(" · a sync clinic pays triple") : ""), height: 26f, fontSize: 17f);
                foreach (var up in BizUpgrades)
                {
                    // Owned upgrades show as checked labels; the rest become buy buttons priced
                    // through UpgradeCost, and each purchase redraws the tab.
                    if (BizHas(up.Key)) _bizList.AddLabel("✓ " + Lang.T(up.Name) + ": " + Lang.T(up.What), height: 26f, fontSize: 17f);
                    else _bizList.AddButton(Lang.F($"Buy {Lang.T(up.Name)} – {UpgradeCost(up.Cost):N0} Crows: {Lang.T(up.What)}"), () => { BuyBizUpgrade(up); FillBizWindow(); }, height: 34f);
                }
                break;
            }
            case "week":
            {
                // Net is takings minus wages minus stock, for example 5,000 − 2,000 − 1,500 =
                // 1,500.
                var net = b.WeekTakings - b.WeekWages - b.WeekStock;
                // A negative WeekStart means no week has been started, so 0 days is shown.
                long weekDay = b.WeekStart < 0 ? 0 : Sod.Time.Now.DayIndex - b.WeekStart;
                _bizList.AddLabel(Lang.F($"This week ({weekDay} of 7 days)"), height: 26f, fontSize: 17f);
                _bizList.AddLabel(Lang.F($"Takings: +{b.WeekTakings:N0} Crows"), height: 26f, fontSize: 17f);
                _bizList.AddLabel(Lang.F($"Wages: −{b.WeekWages:N0} Crows"), height: 26f, fontSize: 17f);
                _bizList.AddLabel(Lang.F($"Stock: −{b.WeekStock:N0} Crows"), height: 26f, fontSize: 17f);
                // The sign is written separately from the absolute value, so a net of −800 shows
                // as "−800".
                _bizList.AddLabel(Lang.F($"Net: {(net >= 0 ? "+" : "−")}{Math.Abs(net):N0} Crows"), height: 26f, fontSize: 17f);
                break;
            }
            case "manage":
            {
                _bizList.AddLabel(RunsOwnBusiness ? Lang.T("You run it yourself (Retail Owner): your shift follows the opening hours.") : Lang.T("Someone else's job keeps you busy – your staff run the place."), height: 26f, fontSize: 17f);
                // The offer to work here appears only when RunsOwnBusiness is false and L.IsActive
                // holds.
                if (!RunsOwnBusiness && L.IsActive) _bizList.AddButton(Lang.T("Work here yourself…"), () => FromBizWindow(AskRunIt), height: 34f);
                _bizList.AddButton(Lang.T("Rename…"), () => FromBizWindow(RenameBusinessPrompt), height: 34f);
                // The sale price shown is Price times OfficeSellBack, rounded to whole Crows.
                _bizList.AddButton(Lang.F($"Sell the business – {(int)Math.Round(b.Price * OfficeSellBack):N0} Crows back…"), () => FromBizWindow(SellBusiness), height: 34f);
                _bizList.AddLabel(Lang.T("Inside it, Edit Decor on your bio screen redecorates it."), height: 26f, fontSize: 17f);
                break;
            }
            case "branch":
            {
                // The branch tab builds all of its own rows.
                FillBranchTab();                            // its own layout
                break;
            }
        }
    }

    /// <summary>Renames the business (popup; the name shows over its door).</summary>
    private void RenameBusinessPrompt()
    {
        // Refuses while another popup is open; the old name is kept so ApplyBusinessName receives
        // it after the change.
        if (!HasBusiness || PopupBusy) return;
        var old = B.Name;
        _bizPopup = Sod.Hud.Prompt(Lang.T("Rename"), Lang.T("The name over the door:"), name =>
        {
            // A null reply becomes empty, and blank or whitespace-only names leave the name
            // unchanged.
            name = (name ?? "").Trim();
            if (name.Length == 0) return;
            // Names longer than 40 characters are cut to their first 40.
            _biz!.Update(x => { x.Name = name.Length > 40 ? name[..40] : name; return x; });
            ApplyBusinessName(old);
        }, B.Name);
    }

    /// <summary>The one window's lifecycle events.</summary>
    private void DeclareBusinessWindow() => Sod.Game.WorldUnloaded += _ => CloseBizWindow();

    /// <summary>Forgets the wired cameras, their recorders and captures when the world unloads.</summary>
    private void DeclareHiddenCamera()
    {
        // Clearing these on unload forces every camera to be wired and recorded again in the next
        // world.
        Sod.Game.WorldUnloaded += _ => { _camWired.Clear(); _recorderOf.Clear(); _lastCapture.Clear(); _inOfficeList.Clear(); };
    }

    /// <summary>
    /// Calls a public instance method by name, each parameter at its default value;
    /// the outcome is noted in <paramref name="log"/>.
    /// </summary>
    private static bool CallDefault(object target, string name, StringBuilder? log = null)
    {
        // Takes the first public instance method with that name; a null target or no match logs
        // "no …" and returns false.
        var m = target?.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(x => x.Name == name);
        if (m is null) { log?.Append($" no {name}."); return false; }
        var ps = m.GetParameters();
        // Each argument is the parameter's declared default, otherwise zero or false for value
        // types and null for reference types.
        var a = ps.Select(p => p.HasDefaultValue ? p.DefaultValue : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null)).ToArray();
        // Success lists the parameter types; failures report the inner exception that reflection
        // wraps around the invoked method.
        try { m.Invoke(target, a); log?.Append($" {name}({string.Join(", ", ps.Select(p => p.ParameterType.Name))})."); return true; }
        catch (Exception e) { log?.Append($" {name} failed: {(e.InnerException ?? e).Message}."); return false; }
    }

    // A game list read by name; it's handled through reflection (Contains/Add/Remove).
    private static object? ListOf(object? owner, string name) => Native.Get(owner, name);
    /// <summary>
    /// Reflective Contains check; a null list, a missing method, a non-bool result or any thrown
    /// exception all count as not present.
    /// </summary>
    private static bool ListHas(object? list, object item)
    {
        try { return list!.GetType().GetMethod("Contains")?.Invoke(list, [item]) is bool b && b; }
        catch { return false; }
    }

    /// <summary>
    /// Keeps the office's camera list in step with the saved feeds: hidden cameras
    /// are wired and captured every few minutes, feed cameras with a recorder are
    /// added, and cameras no longer among the feeds come off the list.
    /// </summary>
    private void SyncSurveillance()
    {
        // Without an office there is no camera list to keep, so nothing is wired or captured.
        if (!HasOffice) return;                 // only the host has an office to watch
        var list = ListOf(_office!.Value!.Unit.Native, "securityCameras");
        if (list is null) return;
        // Every feed id is collected up front so later removal can tell which tracked cameras
        // still belong.
        var want = new HashSet<int>(Feeds.Select(f => f.ItemId));
        long now = Sod.Time.Now.AbsoluteMinute;
        foreach (var f in Feeds)
        {
            var cam = (InteractableRef)f.ItemId;
            // Unloaded cameras are skipped this pass but stay in want, so they are not removed.
            if (cam.Native is null) continue;
            if (f.Kind == "hidden")
            {
                // A carried hidden camera skips both wiring and the office-list step below.
                if (cam.IsInInventory) continue;                 // carried: not a feed
                WireCamera(cam);
                // Captures are throttled per camera: with an interval of 10 minutes, a capture at
                // minute 600 blocks the next until minute 610; the first capture runs at once.
                if (_recorderOf.TryGetValue(cam.Id, out var rec))
                    if (!_lastCapture.TryGetValue(cam.Id, out var last) || now - last >= CaptureEveryMinutes)
                    { _lastCapture[cam.Id] = now; if (!CallDefault(rec, "ExecuteCapture") && !_captureWarned) { _captureWarned = true; Mod.Log.Info("Camera wiring: ExecuteCapture didn't run – the feed may stay empty"); } }
            }
            // Any feed whose camera has a sceneRecorder goes on the office list once, and its id
            // is tracked for later removal.
            if (Native.Get(cam.Native, "sceneRecorder") is not null && !ListHas(list, cam.Native))
            { try { list.GetType().GetMethod("Add")?.Invoke(list, [cam.Native]); _inOfficeList.Add(f.ItemId); Mod.Log.Info($"Surveillance: {f.Name} added to the office's cameras"); } catch (Exception e) { Mod.Log.Info($"Surveillance: adding {f.Name} failed: {(e.InnerException ?? e).Message}"); } }

        }
        // Iterates a copy because entries are removed from _inOfficeList inside the loop.
        foreach (var id in _inOfficeList.Where(i => !want.Contains(i)).ToList())   // cameras no longer among the feeds come off the list
        { var cam = ((InteractableRef)id).Native;
          // An unloaded camera cannot be taken off the list, but its id is still forgotten.
          try { if (cam is not null) list.GetType().GetMethod("Remove")?.Invoke(list, [cam]); } catch { }
          _inOfficeList.Remove(id); }
    }

    /// <summary>
    /// Wires a camera at most once per world, because _camWired.Add fails on repeats; every step is
    /// appended to one log line that finally writes even after the early return.
    /// </summary>
    private void WireCamera(InteractableRef r)
    {
        if (!r.IsValid || !_camWired.Add(r.Id)) return;
        // Drops any old mapping so _recorderOf holds only what this pass finds.
        _recorderOf.Remove(r.Id);
        var log = new System.Text.StringBuilder(Lang.F($"Camera wiring {r.Id} at {FeedName(r)}:"));
        try
        {
            var cam = r.Native;
            if (cam is null) { log.Append(" not loaded"); return; }
            // The recorder type may not resolve; the name match below still works without it.
            var recT = GameType("SceneRecorder");
            // Picks the first property typed as the recorder or whose name contains "recorder".
            var recProp = cam.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(p => recT != null && p.PropertyType == recT || p.Name.IndexOf("recorder", StringComparison.OrdinalIgnoreCase) >= 0);
            object? rec = null; try { rec = recProp?.GetValue(cam); } catch { }
            log.Append($" recorder field {recProp?.Name ?? "<none>"} = {(rec is null ? "null" : "set")}.");
            // With no recorder yet, parameterless methods whose names suggest recorder or camera
            // setup are called, and the property is read again.
            if (rec is null)
            {
                foreach (var m in cam.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => m.GetParameters().Length == 0 && (m.Name.IndexOf("Recorder", StringComparison.Ordinal) >= 0 || m.Name.IndexOf("SecurityCamera", StringComparison.Ordinal) >= 0 || (m.Name.IndexOf("Camera", StringComparison.Ordinal) >= 0 && m.Name.StartsWith("Setup")))))
                { try { m.Invoke(cam, null); log.Append($" called {m.Name}()."); } catch (Exception ex) { log.Append($" {m.Name}() failed: {(ex.InnerException ?? ex).Message}."); } }
                try { rec = recProp?.GetValue(cam); } catch { }
            }
            // Still no recorder: build one with a constructor whose first parameter
            // takes the camera, the others at their defaults.
            if (rec is null && recT is not null)
            {
                // The first constructor whose leading parameter accepts this camera is used.
                var ctor = recT.GetConstructors().FirstOrDefault(c => c.GetParameters().Length >= 1 && c.GetParameters()[0].ParameterType.IsInstanceOfType(cam));
                if (ctor is not null)
                {
                    var ctorParams = ctor.GetParameters();
                    var cargs = new object?[ctorParams.Length];
                    cargs[0] = cam;
                    for (int i = 1; i < ctorParams.Length; i++)
                        cargs[i] = ctorParams[i].HasDefaultValue ? ctorParams[i].DefaultValue : (ctorParams[i].ParameterType.IsValueType ? Activator.CreateInstance(ctorParams[i].ParameterType) : null);
                    // The new recorder is written back only if the property is settable; otherwise
                    // it lives only in _recorderOf.
                    try { rec = ctor.Invoke(cargs); log.Append($" made a SceneRecorder({string.Join(", ", ctorParams.Select(p => p.ParameterType.Name))})."); if (recProp != null && recProp.CanWrite) { recProp.SetValue(cam, rec); log.Append($" set {recProp.Name}."); } }
                    catch (Exception ex) { log.Append($" SceneRecorder ctor failed: {(ex.InnerException ?? ex).Message}."); }
                }
                else log.Append($" no SceneRecorder ctor taking a camera ({string.Join(" | ", recT.GetConstructors().Select(c => string.Join(",", c.GetParameters().Select(p => p.ParameterType.Name))))}).");
            }
            // The room's address keeps a securityCameras list; the camera goes on it
            // unless it's already there.
            var addr = r.Room.IsValid ? r.Room.Address.Native : null;
            // Each property named securityCameras on the room's address is tried; lists without a
            // one-argument Add are skipped.
            if (addr is not null)
                foreach (var p in addr.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Where(p => p.Name == "securityCameras"))
                {
                    object? list = null; try { list = p.GetValue(addr); } catch { }
                    var add = list?.GetType().GetMethod("Add");
                    var contains = list?.GetType().GetMethod("Contains");
                    if (add is null || add.GetParameters().Length != 1) continue;
                    var pt = add.GetParameters()[0].ParameterType;
                    // The list's element type decides whether the camera or its
                    // recorder goes in.
                    var item = pt.IsInstanceOfType(cam) ? (object)cam : (rec != null && pt.IsInstanceOfType(rec) ? rec : null);
                    // If neither the camera nor the recorder fits the element type, the list is
                    // left alone.
                    if (item is null) continue;
                    // The Contains check keeps the camera or recorder from being added twice.
                    try { if (contains != null && contains.Invoke(list, [item]) is bool h && h) { log.Append($" already in address.{p.Name}."); continue; } add.Invoke(list, [item]); log.Append($" added to address.{p.Name}."); }
                    catch (Exception e) { log.Append($" address.{p.Name} add failed: {(e.InnerException ?? e).Message}."); }
                }
            if (rec is not null)
            {
                // Remembered so that SyncSurveillance's timed captures go through this recorder.
                _recorderOf[r.Id] = rec;              // the sweep captures through it
                // Its result only goes into the log; wiring counts as done either way.
                CallDefault(rec, "RefreshCoveredArea", log);
            }
        }
        catch (Exception e) { log.Append($" failed: {(e.InnerException ?? e).Message}"); }
        finally { Mod.Log.Info(log.ToString()); }
    }
}
