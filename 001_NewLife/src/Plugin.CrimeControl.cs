using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using SodApi;

namespace NewLife;

public sealed partial class Plugin : SodPlugin<Plugin>
{
    // ── credit '0' on the bank, listing GameplayController (open the shop first) ──
    private static string DumpCredit()
    {
        var sb = new StringBuilder("== GameplayController: social credit members\n");
        var gc = GameplayController.Instance;
        if (gc == null) return sb.AppendLine("  <no GameplayController>").ToString();
        var pat = new System.Text.RegularExpressions.Regex("social|credit|perk|level|upgrade",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var t = gc.GetType();
        foreach (var p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                     .Where(p => pat.IsMatch(p.Name)).OrderBy(p => p.Name))
        {
            string v;
            try
            {
                var val = p.GetValue(gc);
                var n = Native.Items(val).Count();
                v = val == null ? "null"
                    : val is string || val.GetType().IsPrimitive ? val.ToString()
                    : val.GetType().Name + (n > 0 ? $" ({n} items: {string.Join(", ", Native.Items(val).Take(8))})" : "");
            }
            catch (Exception e) { v = "<" + e.GetType().Name + ">"; }
            sb.AppendLine($"  Property {p.PropertyType.Name} {p.Name} = {v}");
        }
        var perk = Perks().FirstOrDefault();
        if (perk != null)
        {
            sb.AppendLine("  -- a perk: " + perk.GetType().FullName);
            foreach (var p in perk.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                                  .Where(p => p.Name != "Pointer" && p.Name != "ObjectClass" && p.Name != "WasCollected"))
            {
                string v;
                try
                {
                    var val = p.GetValue(perk);
                    v = val == null ? "null"
                        : val is UnityEngine.Object u ? val.GetType().Name + " '" + u.name + "'" : val.ToString();
                }
                catch (Exception e) { v = "<" + e.GetType().Name + ">"; }
                sb.AppendLine($"     {p.PropertyType.Name} {p.Name} = {v}");
            }
            sb.AppendLine("  -- all perks: " + string.Join(", ", Perks().Select(PerkName)));
        }
        // Accessor methods are dropped because their properties are already listed above.
        foreach (var m in gc.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                     .Where(m => pat.IsMatch(m.Name) && !m.Name.StartsWith("get_") && !m.Name.StartsWith("set_"))
                     .OrderBy(m => m.Name))
            sb.AppendLine($"  Method   {m.ReturnType.Name} {m.Name}({string.Join(", ", m.GetParameters().Select(x => x.ParameterType.Name + " " + x.Name))})");
        return sb.ToString();
    }

    private void DeclareCrimeControl()
    {
        _allowMurders.OnChanged(_ => EnforceCrimes(Lang.T("setting changed")));
        _allowKidnaps.OnChanged(_ => EnforceCrimes(Lang.T("setting changed")));
        Sod.Game.WorldReady += _ => EnforceCrimes(Lang.T("world ready"));
        Sod.Murders.MurdererPicked.Subscribe(_ => EnforceCrimes(Lang.T("killer picked")));
        Sod.Murders.VictimPicked.Subscribe(_ => EnforceCrimes(Lang.T("victim picked")));
        Sod.Murders.MurderStateChanged.Subscribe(_ => EnforceCrimes(Lang.T("murder phase changed")));
        // the director builds its next plan on a timer, not at startup, and its first
        // plan predates the world load – so we also test every hour.
        Sod.Time.HourChanged.Subscribe(_ => EnforceCrimes(null));
    }

    // ── which cases the settings allow (detectives are exempt) ──
    private bool MurdersOn => _allowMurders.Value || IsDetective;

    private bool KidnapsOn => _allowKidnaps.Value || IsDetective;

    /// <summary>
    /// Only Kidnap follows the kidnap setting; every other kind counts as a murder.
    /// </summary>
    private bool KindAllowed(MurderCaseKind kind) => kind == MurderCaseKind.Kidnap ? KidnapsOn : MurdersOn;

    /// <summary>Stop a murder nobody is allowed to commit, and keep the director shelved
    /// while any of that kind are blocked (so the next victim is a different kind).
    /// Disabling kidnaps also strands the murders already planned for other victims, so we
    /// re-check on victim/script changes too.</summary>
    private void EnforceCrimes(string why)
    {
        // Only the authority acts, and only once the world is loaded. Every other trigger returns
        // here.
        if (!Sod.Game.IsWorldReady || !Sod.Session.IsAuthority) return;
        MurderPlanInfo p;
        // Reading the current plan may throw. That counts as no plan, and nothing is done.
        try { p = Sod.Murders.Current; } catch { return; }
        if (!p.IsKnown) return;

        // An allowed kind returns here, so a director we paused stays paused until both kinds are
        // on again.
        if (KindAllowed(p.CaseKind))
        {
            // A murder stopped while cases were off has its next victim parked far out;
            // once cases return, bring the director forward rather than waiting for the
            // plan to age out.
            if (MurdersOn && KidnapsOn && p.PauseHours > LongPauseHours / 2)
            {
                // A negative delay takes the pause down to ReEnablePauseHours, since PauseHours −
                // (PauseHours − ReEnablePauseHours) leaves just that. This runs only when both
                // kinds are allowed and the pause is longer than half of LongPauseHours.
                Sod.Murders.Delay(GameSpan.FromHours(-(p.PauseHours - ReEnablePauseHours)));
                Mod.Log.Info($"Crimes: cases allowed again; the director starts again in about {ReEnablePauseHours:0} game hours");
            }
            return;
        }

        // This range relies on the phase enum's order. Cases before AcquireEquipment or past
        // Escaping are left running.
        if (p.IsRunning && p.Phase is >= MurderPhase.AcquireEquipment and <= MurderPhase.Escaping)
        {
            var byCanceling = CancelCurrentMurder();
            Mod.Log.Info($"Crimes: stopped {p.CaseKind} by {p.Killer.Name} (target {p.Victim.Name}, phase {p.Phase}) – {byCanceling}"
                     + (why != null ? " [" + why + "]" : ""));
        }

        // Pausing only while the pause is under half of LongPauseHours keeps a director we already
        // paused from being pushed out again on every hourly check. Delay adds LongPauseHours −
        // PauseHours, so the pause lands on LongPauseHours exactly: with 720 and 3 hours left, it
        // adds 717.
        if (p.PauseHours < LongPauseHours / 2)   // not already (nearly) off – avoid a re-pause loop
        {
            Sod.Murders.Delay(GameSpan.FromHours(LongPauseHours - p.PauseHours));
            Mod.Log.Info($"Crimes: {p.CaseKind} cases are off – murder director paused"
                     + (why != null ? " [" + why + "]" : ""));
        }
    }

    private static string CancelCurrentMurder()
    {
        // CancelCurrentMurder(bool = false, GameDateTime = null, GameDateTime = null,
        // bool = false) runs the case's fail path and clears it; the director then
        // re-plans (paused, for this kind).
        try
        {
            var mc = typeof(MurderController).GetProperty("Instance")?.GetValue(null);
            if (mc == null) return Lang.T("no MurderController");
            var m = mc.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(x => x.Name == "CancelCurrentMurder");
            if (m == null) return Lang.T("CancelCurrentMurder not found");
            // Each parameter gets its declared default, or else the type's zero value or null, so
            // the call fits the signature without naming its types.
            var args = m.GetParameters().Select(p => p.HasDefaultValue ? p.DefaultValue
                : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null)).ToArray();
            m.Invoke(mc, args);
            return Lang.T("attempt cancelled");
        }
        catch (Exception e) { return Lang.T("cancel failed: ") + (e.InnerException?.Message ?? e.Message); }
    }

    // ─────────────────── the offers ───────────────────

    /// <summary>Whether the place has a menu or a stocked item list of ours.</summary>
    internal static bool PlaceSells(string placeId) =>
        _placeMenus.ContainsKey(placeId) || _stockedPlaces.Contains(placeId);

    private static MenuPreset MakeMenu(PlaceDef def, CompanyPreset comp, List<string> log)
    {
        try
        {
            // With no first menu there is nothing to copy, and the place gets no menu.
            if (comp.menus == null || comp.menus.Count == 0 || comp.menus[0] == null) { log.Add("menu: the base sells nothing"); return null; }
            var menu = comp.menus[0];

            // Our items are the ones the rest of the world already sells, so we collect
            // every matching item from every menu in the world rather than from one company.
            var items = new Dictionary<string, object>();
            string listName = null;
            foreach (var p in UnityEngine.Resources.FindObjectsOfTypeAll<MenuPreset>())
            {
                if (p == null) continue;
                foreach (var listProp in ChooseLists(p))
                {
                    object coll;
                    try { coll = listProp.GetValue(p); } catch { continue; }
                    if (coll == null) continue;
                    foreach (var it in Native.Items(coll).Where(it => IsPlaceItem(it, def)))
                    {
                        var nm = NameOfObj(it) ?? "";
                        // The first item seen under a name wins. Items with no name all share the
                        // key "" and only one of them is kept.
                        if (!items.ContainsKey(nm)) items[nm] = it;
                        // Every item goes into the list where the first match was found, even
                        // items found in a differently named list.
                        listName ??= listProp.Name;
                    }
                }
            }
            if (items.Count == 0 || listName == null) { log.Add("menu: our items are in no shop's menu"); return null; }

            // A copy of the base menu, with OUR items in the list they were found in.
            var m = UnityEngine.Object.Instantiate(menu);
            m.name = def.Id;
            PetDecor.MakeOwnIdentity(m, menu, def.Id);
            try { Native.Set(m, "presetName", def.Id); } catch { }
            var prop = m.GetType().GetProperty(listName, BindingFlags.Instance | BindingFlags.Public);
            var coll0 = prop?.GetValue(m);
            if (coll0 == null) { log.Add($"menu: no list '{listName}' on {((UnityEngine.Object)menu).name}"); return null; }
            // replace the copied list with a fresh collection, and fall back to a
            // clear/refill where it cannot be set.
            var inst = Activator.CreateInstance(coll0.GetType());
            var add = coll0.GetType().GetMethod("Add");
            foreach (var it in items.Values) add.Invoke(inst, new[] { it });
            if (prop.CanWrite) prop.SetValue(m, inst);
            else
            {
                coll0.GetType().GetMethod("Clear")?.Invoke(coll0, null);
                foreach (var it in items.Values) add.Invoke(coll0, new[] { it });
            }
            log.Add($"menu: {items.Count} items in '{listName}' (a copy of {((UnityEngine.Object)menu).name})");
            return m;
        }
        catch (Exception e) { log.Add("menu: " + (e.InnerException ?? e).Message); return null; }
    }
    /// <summary>Whether a menu entry is one of the items the place sells (its Sells ids), matched by
    /// preset name.</summary>
    private static bool IsPlaceItem(object it, PlaceDef def)
    {
        string nm = NameOfObj(it);
        return !string.IsNullOrEmpty(nm) && def.Sells != null && def.Sells.Any(id => Sod.Content.Items.Find(id)?.PresetName == nm);
    }

    private static IEnumerable<object> EnumerateAll(object coll)
    {
        var acc = new List<object>();
        if (coll == null) return acc;
        try
        {
            var enm = coll.GetType().GetMethod("GetEnumerator", Type.EmptyTypes)?.Invoke(coll, null);
            if (enm == null) return acc;
            var next = enm.GetType().GetMethod("MoveNext");
            var cur = enm.GetType().GetProperty("Current");
            // Null elements are skipped. If anything throws, the items read so far are returned.
            while ((bool)next.Invoke(enm, null)) { var o = cur.GetValue(enm); if (o != null) acc.Add(o); }
        }
        catch { }
        return acc;
    }

    private static T FindPreset<T>(string name) where T : UnityEngine.Object
    {
        // The first object with exactly this name is returned. You get null if there is none or
        // the search throws.
        try { foreach (var o in UnityEngine.Resources.FindObjectsOfTypeAll<T>()) if (o != null && o.name == name) return o; } catch { }
        return null;
    }
}
