using BepInEx;
using Il2CppInterop.Runtime;
using SodApi;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
	    {
        // ─── Office type ─────────────────────────────────────────────────
        //
        // Puts the office's address back to the unit kind it had before the
        // mod turned it into an office, and its company back to the recorded
        // original company kind.
        void RestoreUnitKind(OfficeState o)
        {
            try
            {
                if (o == null) return;
                // Nothing was recorded, so nothing is restored and the titles stay as they are.
                if (o.OriginalUnitKind.Length == 0) return;
                var a = o.Unit.Native;
                var preset = AddressPresetNamed(o.OriginalUnitKind);
                // A missing address or unknown preset leaves the address preset unchanged.
                if (a != null && preset != null) Native.Set(a, "addressPreset", preset);
                if (a?.company != null && o.OriginalCompanyKind.Length > 0)
                {
	                    // take the preset from any company of the original kind
	                    object cp = null;
	                    // The first address whose company preset has the recorded name gives the
	                    // preset. If none does, the company is left as it is.
	                    foreach (var x in Sod.World.Addresses)
	                        if (x?.company != null && Native.Get(Native.Get(x.company, "preset"), "name") as string == o.OriginalCompanyKind)
	                        { cp = Native.Get(x.company, "preset"); break; }
                    if (cp != null) Native.Set(a.company, "preset", cp);
                }
                ScreenTitles.SetOffice("", "", "");
                Mod.Log.Info("Office type: back to " + o.OriginalUnitKind);
                // The stored kind is cleared only for the current office. An empty UnitKind stops
                // the map icon step in MapButtonTick.
                if (o == _office.Value) _office.Update(x => { x.UnitKind = ""; return x; });
            }
            catch (Exception e) { Mod.Log.Warning("Office type: " + e.Message); }
        }

        void DeclareOfficeMap()
        {
            // A cheap tick once a second instead of a per-frame patch on the
            // game's interface update.
            Mod.Ticks.Every(1.0, Lang.T("office map button"), MapButtonTick);
        }

        // ─── "Plot a route" ──────────────────────────────────────────────
        //
        // The game's MapController has route-plotting methods; we look for
        // them by reflection (PlotPlayerRoute first) and hand them the
        // address or its first node.
        static object GameMapController() => GameType("MapController")?.GetProperty("Instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)?.GetValue(null);
        void RouteToOffice()
        {
            // This check must come before _office.Value is read.
            if (!HasOffice) { Sod.Hud.Notify(Lang.T("You don't have an office yet."), NotifyStyle.Normal); return; }
            PlotRoute(_office.Value.Unit.Native, _office.Value.Name);
        }
        void PlotRoute(NewAddress office, string label)
        {
            if (office == null)
            {
                Sod.Hud.Notify(Lang.T("No address to plot a route to."), NotifyStyle.Normal);
                return;
            }
            try
            {
                var mc = GameMapController();
                if (mc == null) { Mod.Log.Info("Map: MapController not found"); return; }
                foreach (var m in mc.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .Where(m => m.Name.IndexOf("Route", StringComparison.OrdinalIgnoreCase) >= 0 && m.GetParameters().Length > 0)
                    .OrderByDescending(m => m.Name == "PlotPlayerRoute").ToList())           // "Plot a route from here" over the others
                {
                    var ps = m.GetParameters();
                    // The first parameter takes either the address itself or, for a NewNode, its
                    // first node. With no fitting type or no nodes, the method is skipped.
                    var arg = ps[0].ParameterType.IsInstanceOfType(office) ? office
                        : ps[0].ParameterType.Name == "NewNode" ? Native.Items(Native.Get(office, "nodes")).FirstOrDefault() : null;
                    if (arg == null) continue;
                    var args = new object[ps.Length];
                    args[0] = arg;
                    for (int i = 1; i < ps.Length; i++)
                        args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : (ps[i].ParameterType == typeof(bool) ? true : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null));
                    m.Invoke(mc, args);
                    Mod.Log.Info($"Map: route to {label} via {m.Name}({string.Join(", ", ps.Select(p => p.ParameterType.Name))})");
                    Sod.Hud.Notify(Lang.F($"Route to {label} plotted."), NotifyStyle.Normal);
                    // Only the first method that accepts an argument is invoked. If it throws, the
                    // catch below ends the loop without trying others.
                    return;
                }
                Mod.Log.Info("Map: no route method took an address – see the debug file (== Map)");
                // With no usable method, the player still gets the address name.
                Sod.Hud.Notify(label + ": " + office.name + ".", NotifyStyle.Normal);
            }
            catch (Exception e) { Mod.Log.Warning("Map: route failed: " + (e.InnerException ?? e).Message); }
        }

        // ─── The full-screen map's shortcuts ─────────────────────────────
        //
        // Beside the game's own "Home" button on the map: one to the OFFICE,
        // one to the BUSINESS, one to the WORK and one to the PLACES the
        // player has discovered – each one opening that address's own
        // folder, where its route buttons already are. Each button clones
        // the Home button; the picture and the tint are our own, and its
        // tooltip is retitled.
        List<MapShortcut> Shortcuts => _shortcuts ??= new List<MapShortcut>
        {
            new MapShortcut { Id = "office", Title = Lang.T("Open Office Folder"), Word = "office", Tint = new Color(1f, 0.82f, 0.35f), Detail = Lang.T("Open a folder containing information on your office."),
                Show = () => HasOffice, Address = () => _office.Value.Unit.Native, Label = () => _office.Value.Name },
            new MapShortcut { Id = "business", Title = Lang.T("Open Business Folder"), Word = "business", Tint = new Color(.45f, .9f, .55f), Detail = Lang.T("Open a folder containing information on your business."),
                // The game's own shop/store/retail icons; the first one
                // present in the scene's sprites is used
                Sprites = new[] { "IconShop", "IconRetail", "IconStore", "IconMoney", "IconCash", "IconCrows", "IconJob" },
                Show = () => HasBusiness, Address = () => B.Unit.Native, Label = () => B.Name },
            new MapShortcut { Id = "work", Title = Lang.T("Open Workplace Folder"), Word = "workplace", Tint = new Color(.55f, .8f, 1f), Detail = Lang.T("Open a folder containing information on where you work."),
                Sprites = new[] { "IconJob", "IconWork", "IconBriefcase" },
                Show = () => L.IsActive && IsPaidJob(L.JobTitle) && L.Work.IsValid && !(HasBusiness && L.Work == B.Unit),
                Address = () => L.Work.Native, Label = () => L.Work.Name },
            new MapShortcut { Id = "places", Title = Lang.T("NewLife places"), Word = "places", Tint = new Color(1f, .45f, .65f), Detail = Lang.T("The fishing shop, the pet shop & shelter, the vet clinic, the gym and the music lounge: open one's folder (its route buttons are on it)."),
                Sprites = new[] { "IconShopping", "IconLocation", "IconPin", "IconMap" },
                Show = () => PlacesOnMap().Count > 0,
                Address = () => PlacesOnMap().FirstOrDefault().Item2,  // the first place's
                Label = () => Lang.T("NewLife places")
            },
        };
        // The discovered places that are on the map right now, one row per address.
        List<(string, NewAddress)> PlacesOnMap()
        {
	            var l = new List<(string, NewAddress)>();
	            foreach (var sp in PlaceSpecs)
	            {
	                var a = AddressOf(sp.AddressId);
	                // Addresses that don't resolve are left out, and two specs sharing one address
	                // give a single row.
	                if (a == null || l.Any(x => x.Item2.id == a.id)) continue;
	                l.Add((a.name, a));
	            }
	            return l;
		        }
		        // Lets the player pick one of the places and opens its folder.
		        void ShowPlacesOnMap()
        { var places = PlacesOnMap(); if (places.Count == 0) return; PickFrom(Lang.T("NewLife places"), Lang.T("Open a place's folder – its route buttons are on it."), places.Select(p => p.Item1).ToList(), i => { var (nm, a) = places[i]; OpenAddressCard(new MapShortcut { Id = "place", Word = "place", Show = () => true, Address = () => a, Label = () => nm }); }, 0); }
        void MapButtonTick()
        {
            _mapTick++;
            // The icon step runs every third tick, only while the office still has a converted
            // unit kind and while _mapIconTries is at most 5.
            if (HasOffice && !_mapIconDone && _office.Value.UnitKind.Length > 0 && _mapIconTries <= 5 && _mapTick % 3 == 0
                && HomeMapButton() != null)
                MapIconTick();
            // Buttons are handled every second tick, which is every two seconds. After one build
            // failure no more buttons are built, but the icon step above still runs.
            if (_mapButtonFailed || _mapTick % 2 != 0) return;
            Button home = null;
            // Slots count only visible shortcuts, so a hidden one leaves no gap: with the office
            // hidden, the business button takes slot 0.
            int slot = 0;
            foreach (var sc in Shortcuts)
            {
                bool want = false;
                // A Show that throws counts as hidden.
                try { want = sc.Show(); } catch { }
                // Unity's bool check is false for a destroyed object, so a button the game
                // destroyed is built again below.
                if (sc.Go != null && sc.Go)
                {
                    if (sc.Go.activeSelf != want) sc.Go.SetActive(want);
                    if (want) { if (sc.Slot != slot) PlaceShortcut(sc, ref home, slot); slot++; }
                    continue;
                }
                if (!want) continue;
                home ??= HomeMapButton();
        // No Home button (the map is closed, for example): stop this tick and try again on a later
        // one.
        if (home == null) return;
                try { sc.Go = MakeShortcut(home, sc); PlaceShortcut(sc, ref home, slot); slot++; }
                catch (Exception e) { _mapButtonFailed = true; Mod.Log.Warning("Map: couldn't add the " + sc.Word + " button (Ctrl+Alt+O still works for the office): " + (e.InnerException ?? e).Message); return; }
            }
        }
        GameObject MakeShortcut(Button home, MapShortcut sc)
        {
            var go = UnityEngine.Object.Instantiate(home.gameObject, home.transform.parent);   // same panel, same material – a button of the game's own kind
            go.name = "NewLife" + sc.Id + "Button";
            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.ignoreLayout = true;    // placed by PlaceShortcut, not by the panel's layout
            // This patches on the first clone only; later calls just report that it is already
            // done.
            var script = PatchApartmentOpeners();
            var btn = go.GetComponent<Button>();
            // A fresh event drops the listeners cloned from Home, so our button no longer runs the
            // Home action.
            btn.onClick = new Button.ButtonClickedEvent();
            btn.onClick.AddListener((UnityEngine.Events.UnityAction)new Action(() => ShortcutClicked(sc)));
            var icon = SetShortcutIcon(go, home, sc);
            foreach (var img in go.GetComponentsInChildren<Image>(true))
                if (img.gameObject != go) img.color = sc.Tint;   // the child pictures get the shortcut's tint
            Mod.Log.Info($"Map: {sc.Word} button added beside '{home.name}' – {script};{RetitleTooltip(go, sc)}; icon {icon}");
            return go;
        }
        static void PlaceShortcut(MapShortcut sc, ref Button home, int slot)
        {
            var rt = sc.Go.GetComponent<RectTransform>();
            home ??= HomeMapButton();
            var hr = home != null ? home.GetComponent<RectTransform>() : null;
            if (rt == null || hr == null) return;
            sc.Slot = slot;
            rt.anchorMin = hr.anchorMin;
            rt.anchorMax = hr.anchorMax;
            rt.pivot = hr.pivot;
            rt.sizeDelta = hr.rect.size;
            // Each shortcut sits one button width plus 4 further along from Home. With Home 60
            // wide, slot 0 sits at +64 and slot 2 at +192.
            rt.anchoredPosition = hr.anchoredPosition + new Vector2((hr.rect.width + 4f) * (slot + 1), 0);   // one button-width further along per shortcut
        }
        // Put the first of the shortcut's own sprite names that the scene has
        // on the button's child picture. Returns what happened, for the log
        // line: "before → use", or why nothing changed.
        static string SetShortcutIcon(GameObject go, Button home, MapShortcut sc)
        {
	            // Shortcuts without sprite names, such as the office, keep the cloned Home
	            // picture.
	            if (sc.Sprites == null || sc.Sprites.Length == 0) return Lang.T("home icon");
                    // the scene's sprites by name, looked up once
	            if (_gameSprites == null)
	            {
	                // Keys are case-insensitive, and the first sprite found under a name wins.
	                _gameSprites = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
	                foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
	                    if (s != null && !string.IsNullOrEmpty(s.name) && !_gameSprites.ContainsKey(s.name)) _gameSprites[s.name] = s;
	            }
            // Sprite names are tried in list order, not in scene order, so the list gives the
            // preference.
            var use = sc.Sprites.Select(n => _gameSprites.TryGetValue(n, out var s) ? s : null).FirstOrDefault(sp => sp != null);
            if (use == null) return Lang.T("home icon (none of ") + string.Join("/", sc.Sprites) + " found)";
            var own = go.GetComponent<Image>();
            foreach (var img in go.GetComponentsInChildren<Image>(true))    // child images included: the game's own pictures are their own objects
                if (img != null && img != own && img.sprite != null && (own == null || own.sprite == null || img.sprite.name != own.sprite.name)) { var was = img.sprite.name; img.sprite = use; return was + " → " + use.name; }
            return Lang.T("no icon picture in the button");
        }
        // One click is handled once, whichever path reports it first.
        void ShortcutClicked(MapShortcut sc)
        { if (UnityEngine.Time.frameCount - _shortcutClickFrame <= 2) return; _shortcutClickFrame = UnityEngine.Time.frameCount;
          if (sc.Id == "places") { ShowPlacesOnMap(); return; }
          OpenAddressCard(sc); }
        static MapShortcut HoveredShortcut()     // the shortcut under the mouse, or null
	        {
	            try
	            {
	                if (_mapSelf?._shortcuts == null) return null;
	                // Input is found by searching every loaded assembly for the type rather than
	                // by a direct reference.
	                var inputType = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("UnityEngine.Input")).FirstOrDefault(t => t != null);
	                var mi = inputType?.GetProperty("mousePosition", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
	                if (!(mi is Vector3 mp)) return null;
	                foreach (var sc2 in _mapSelf._shortcuts)
	                {
	                    var go2 = sc2.Go;
	                    if (go2 == null || !go2 || !go2.activeInHierarchy) continue;
	                    var rt2 = go2.GetComponent<RectTransform>();
	                    var canvas = go2.GetComponentInParent<Canvas>();
	                    // A screen-space-overlay canvas needs a null camera for the hit test.
	                    var cam = canvas != null && canvas.renderMode != UnityEngine.RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
	                    if (RectTransformUtility.RectangleContainsScreenPoint(rt2, new Vector2(mp.x, mp.y), cam)) return sc2;
	                }
	            }
	            catch { }
	            return null;
	        }
        // Prefix on the map's apartment openers: when one of our shortcuts is
        // hovered or was just clicked, our card opens instead.
	        static bool ApartmentPrefix()
	        {
	            // A click handled in the last two frames blocks the game's opener without opening
	            // our card a second time.
	            var handled = UnityEngine.Time.frameCount - _shortcutClickFrame <= 2;
	            var hov = HoveredShortcut();
	            // No recent click and no shortcut under the mouse: the game's own opener runs as
	            // usual.
	            if (!handled && hov == null) return true;
	            if (!handled)
	            {
	                _shortcutClickFrame = UnityEngine.Time.frameCount;
	                if (hov.Id == "places") _mapSelf?.ShowPlacesOnMap(); else
	                _mapSelf?.OpenAddressCard(hov);
	            }
	            return false;                          // the game's own opener never sees the call
	        }
        string PatchApartmentOpeners()
        {
            if (_apartmentPatched) return Lang.T("apartment calls already caught");
            // The prefix is static, so it reaches this instance through _mapSelf; this has to be
            // set before any patch can fire.
            _mapSelf = this;
            var t = GameType("MapController");
	            if (t == null) return Lang.T("no MapController");
	            var harmony = new HarmonyLib.Harmony("com.alteno.newlife.officemap");
	            var prefix = new HarmonyLib.HarmonyMethod(typeof(Plugin).GetMethod("ApartmentPrefix", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic));
	            var patched = new List<string>();
	            foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly)
        .Where(m => m.Name.IndexOf("Apartment", StringComparison.OrdinalIgnoreCase) >= 0 && !m.Name.StartsWith("get_") && !m.Name.StartsWith("set_")))
	            {
	                try { harmony.Patch(m, prefix: prefix); patched.Add(m.Name); }
	                catch (Exception e) { Mod.Log.Info("Map: couldn't catch " + m.Name + ": " + e.Message); }
	            }
	            // Set only after a MapController was found, so a missing type is tried again at
	            // the next clone. Methods that failed to patch are not retried.
	            _apartmentPatched = true;
	            return patched.Count > 0 ? "caught " + string.Join(", ", patched) : Lang.T("no apartment method on MapController");
	        }
        // Removes the game's own button controller scripts from a button.
        static string CutGameButtonScript(GameObject go)
        {
	            var names = new System.Text.StringBuilder();
	            foreach (var c in go.GetComponents<Component>())
	            {
	                if (c == null) continue;
	                var name = c.GetIl2CppType().Name;
	                if (name.IndexOf("ButtonController", StringComparison.OrdinalIgnoreCase) < 0) continue;
	                // Only components whose Il2Cpp type name contains ButtonController are
	                // destroyed, and they go at once, within this frame.
	                UnityEngine.Object.DestroyImmediate(c);
	                names.Append($"{name} removed; ");
	            }
	            return names.Length > 0 ? names.ToString() : Lang.T("no game button script");
	        }
        // Overwrites the string properties of the clone's tooltip components:
        // names saying main/title/header get the Title, detail/desc/body the
        // Detail, and any other text mentioning "apartment" gets the
        // shortcut's word instead.
        string RetitleTooltip(GameObject go, MapShortcut sc)
        {
	            var report = new System.Text.StringBuilder();
	            foreach (var c in go.GetComponentsInChildren<Component>(true))
	            {
	                if (c == null) continue;
	                var name = c.GetIl2CppType().Name;
	                if (name.IndexOf("Tooltip", StringComparison.OrdinalIgnoreCase) < 0) continue;
	                var tt = GameType(name);
	                object ttInst = null;
	                // The cast to the concrete tooltip type is what makes its own properties
	                // visible to reflection. If it fails, the component is skipped.
	                try { if (tt != null) ttInst = typeof(Component).GetMethod("TryCast")?.MakeGenericMethod(tt).Invoke(c, null); }
	                catch { }
	                if (ttInst == null) continue;
	                int n = 0;
	                foreach (var p in ttInst.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
	                                        .Where(p => p.PropertyType == typeof(string) && p.CanWrite))
	                {
	                    string cur = null;
		                    try
		                    {
		                        // When the read throws, cur stays null and only the name rules can
		                        // apply.
		                        cur = p.GetValue(ttInst) as string;
	                    }
	                    catch { }
	                    var lm = p.Name.ToLowerInvariant();
	                    // Title words are checked first, so a name holding both "title" and "desc"
	                    // gets the Title. Only the "Apartment" and "apartment" spellings are
	                    // replaced.
	                    if (lm.Contains("main") || lm.Contains("title") || lm.Contains("header")) { p.SetValue(ttInst, sc.Title); n++; }
	                    else if (lm.Contains("detail") || lm.Contains("desc") || lm.Contains("body")) { p.SetValue(ttInst, sc.Detail); n++; }
	                    else if (cur != null && cur.IndexOf("apartment", StringComparison.OrdinalIgnoreCase) >= 0)
	                    { p.SetValue(ttInst, cur.Replace("Apartment", sc.Word).Replace("apartment", sc.Word)); n++; }
	                }
		                // bools whose name says dictionary: set to false
		                foreach (var p in ttInst.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
		                                        .Where(p => p.PropertyType == typeof(bool) && p.CanWrite && p.Name.IndexOf("dictionary", StringComparison.OrdinalIgnoreCase) >= 0))
		                {
		                    try { p.SetValue(ttInst, false); n++; }
		                    catch { }
		                }
	                report.Append($" {name}: {n} text fields;");
	            }
	            return report.Length > 0 ? Lang.T(" tooltip –") + report : Lang.T(" no tooltip found");
	        }
	        // Opens the address's evidence card through the game's SpawnWindow,
	        // or plots a route when that fails.
	        void OpenAddressCard(MapShortcut sc)
	        {
	            NewAddress a = null;   // read at click time, not at build time: an address can change
	            // A Show that is false or throws means nothing opens, because the address may be
	            // gone since the button was drawn.
	            try { if (sc != null && sc.Show()) a = sc.Address(); } catch { }
	            if (a == null) return;
	            // Without a label, the address name is used.
	            var label = sc.Label?.Invoke() ?? a.name;
	            try
	            {
	                var ev = Native.Get(a, "evidenceEntry");
	                var iface = GameType("InterfaceController");
	                var ic = iface?.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
                // This takes the SpawnWindow overload whose first parameter accepts the evidence
                // entry, preferring the fewest parameters. With no evidence entry nothing matches,
                // and a route is plotted instead.
                var fn = ic?.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .Where(x => x.Name == "SpawnWindow" && x.GetParameters().Length > 0 && ev != null && x.GetParameters()[0].ParameterType.IsInstanceOfType(ev))
                    .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
                if (fn == null)
                { Mod.Log.Info("Map: no SpawnWindow for the " + sc.Word + " card – plotting the route instead"); PlotRoute(a, label); return; }
                var ps = fn.GetParameters();
                var args = new object[ps.Length];
                args[0] = ev;
                for (int i = 1; i < ps.Length; i++)
                    args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
                fn.Invoke(ic, args);
                Mod.Log.Info($"Map: opened the {sc.Word} card ({label})");
            }
            catch (Exception e) { Mod.Log.Warning("Map: opening the " + sc.Word + " card failed: " + (e.InnerException ?? e).Message); PlotRoute(a, label); }
        }
        // The game's own Home button on the map: an active button named
        // home/apartment (or with such a parent) somewhere under the map.
	        static Button HomeMapButton()
	        {
	            foreach (var b in Resources.FindObjectsOfTypeAll<Button>())
	            {
	                // FindObjectsOfTypeAll also returns inactive objects, so a closed map gives no
	                // Home button.
	                if (b == null || !b.gameObject.activeInHierarchy) continue;
	                var n = (b.name + " " + (b.transform.parent != null ? b.transform.parent.name : "")).ToLowerInvariant();
	                // The first match in the order returned wins.
	                if ((n.Contains("home") || n.Contains("apartment")) && InMap(b.transform)) return b;
	            }
	            return null;
	        }
	        // Whether the transform or one of its first twelve ancestors has "map" in its name
	        static bool InMap(Transform t)
	        {
	            // Twelve transforms are checked: t itself and up to eleven ancestors.
	            for (int hop = 0; t != null && hop < 12; hop++, t = t.parent)
	                if (t.name.IndexOf("map", StringComparison.OrdinalIgnoreCase) >= 0) return true;
	            return false;
		        }
	}
}
