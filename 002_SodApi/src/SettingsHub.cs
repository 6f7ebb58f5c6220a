/*
 * Adds a Mods section to the game's main menu and keeps it in step with the live menu controller.
 * Tick runs on the main thread: it drops all per-menu state when the controller changes, adds an
 * extra button to the game's Settings page on a later frame, and rebuilds if that button dies.
 * OpenHub and OpenPage build pages from PageSource lists gathered by Sources, cache them, and
 * rebuild them only when their version changes. Each built row is indexed by id, setting, hotkey
 * and status kind, so value callbacks, change notifications and the twice-a-second status pass can
 * redraw it through Refresh. Clicks and tooltips are routed through name-keyed tables that Reset
 * clears along with the rows.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SodApi
{
    // The hub is woven into the game's menu: a Mods button on the game's Settings page opens it,
    // and Back on each of its pages returns to where the page was opened.
    internal static class SettingsHub
    {
        /// <summary>
        /// Every GameObject made here is named from this prefix through NewName; Build finds a
        /// leftover entry button by the "SodApi_OpenHub" name this yields.
        /// </summary>
        internal const string Prefix = "SodApi_";
        /// <summary>
        /// Keys from RegisterTip carry this prefix; they go into menuMouseoverReference and TryTip
        /// resolves them.
        /// </summary>
        internal const string TipPrefix = "sodapi_tip_";
        /// <summary>
        /// A ReturnTo value meaning Back should reopen the hub rather than a game component; GoBack
        /// checks for it.
        /// </summary>
        internal const int ReturnHub = -1;

        /// <summary>
        /// Native pointer of the controller everything was built into. Tick compares it with the
        /// current instance, and Menu hands out the instance only while the two match.
        /// </summary>
        private static IntPtr _mm;
        private static bool _built;
        private static GameObject _entry;
        private static Templates _tpl;
        private static PageView _hub;
        /// <summary>
        /// The HubVersion value the current hub page was built with; OpenHub compares it to decide
        /// on a rebuild.
        /// </summary>
        private static int _hubVersion;
        /// <summary>
        /// Raised by OnSchemaChanged; it feeds HubVersion so the hub is rebuilt after a schema
        /// change.
        /// </summary>
        private static int _schema;
        /// <summary>
        /// One counter shared by NewName and RegisterTip, so names and tip keys stay unique; Reset
        /// does not clear it.
        /// </summary>
        private static int _n;
        private static double _nextStatus;
        /// <summary>
        /// Next Ticks.Now time for the alive check. Setting it to 0 makes the next Tick run the
        /// check.
        /// </summary>
        private static double _nextAlive;
        /// <summary>
        /// Limits the missing-templates warning to once; Reset leaves it set.
        /// </summary>
        private static bool _loggedFail;
        /// <summary>
        /// Frame on which a new controller, or the loss of the entry, was seen. Build waits for a
        /// later frame.
        /// </summary>
        private static int _seenFrame = -1;

        /// <summary>
        /// Built mod pages, keyed by PageSource.Key.
        /// </summary>
        private static readonly Dictionary<string, PageView> _pages = new Dictionary<string, PageView>(StringComparer.Ordinal);
        /// <summary>
        /// Page sources keyed case-insensitively as "mod:" or "auto:" plus an id. Reset does not
        /// clear it, so the same source object comes back across menus.
        /// </summary>
        private static readonly Dictionary<string, PageSource> _sources = new Dictionary<string, PageSource>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, RowView> _byId = new Dictionary<string, RowView>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Action<ButtonController>> _clicks = new Dictionary<string, Action<ButtonController>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Func<string>> _tips = new Dictionary<string, Func<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by reference, so two distinct Setting objects that compare equal still keep
        /// separate row lists.
        /// </summary>
        private static readonly Dictionary<Setting, List<RowView>> _bySetting = new Dictionary<Setting, List<RowView>>(RefEq<Setting>.Instance);
        private static readonly Dictionary<Hotkey, List<RowView>> _byHotkey = new Dictionary<Hotkey, List<RowView>>(RefEq<Hotkey>.Instance);
        /// <summary>
        /// Status rows; RefreshStatus redraws those on the page being displayed.
        /// </summary>
        private static readonly List<RowView> _status = new List<RowView>();

        /// <summary>
        /// Built, templates found, and the entry button still exists.
        /// </summary>
        internal static bool IsReady => _built && _tpl != null && Il2CppExtensions.IsAlive(_entry);

        /// <summary>
        /// Also requires the menu to be active and the current component not to be 17.
        /// </summary>
        internal static bool IsAvailable => IsReady && IsShown(Menu());

        /// <summary>
        /// A null current component counts as shown. Any exception from the interop calls counts as
        /// not shown.
        /// </summary>
        private static bool IsShown(MainMenuController mm)
        {
            try
            {
                if (mm == null || !mm.mainMenuActive)
                    return false;
                var cur = mm.currentComponent;
                return cur == null || cur.component != (MainMenuController.Component)17;
            }
            catch { return false; }
        }

        /// <summary>
        /// For example, NewName("OpenHub") with _n at 4 gives "SodApi_OpenHub5".
        /// </summary>
        internal static string NewName(string kind) => Prefix + kind + (++_n).ToString();

        internal static void OnSchemaChanged() => _schema++;

        /// <summary>
        /// Forces the next Tick to run its alive check. If the entry is already gone, it marks the
        /// section unbuilt and records this frame, so the rebuild happens on a later frame. Pages
        /// are not destroyed first, because Tick destroys them only while _built is still true.
        /// </summary>
        internal static void MarkDirty()
        {
            _nextAlive = 0d;
            if (_entry == null || !Il2CppExtensions.IsAlive(_entry))
            {
                _built = false;
                _seenFrame = Time.frameCount;
            }
        }

        /// <summary>
        /// Clears capture, prompt, page-button and row state, but destroys no GameObjects; a caller
        /// that needs them gone calls DestroyPages first. The source cache is kept.
        /// </summary>
        private static void Reset()
        {
            KeyCapture.Cancel();
            TextPrompt.Clear();
            ModsPageButtons.Reset();
            _mm = IntPtr.Zero;
            _built = false;
            _entry = null;
            _tpl = null;
            _hub = null;
            _pages.Clear();
            _byId.Clear();
            _clicks.Clear();
            _tips.Clear();
            _bySetting.Clear();
            _byHotkey.Clear();
            _status.Clear();
        }

        /// <summary>
        /// Loops over a copy, so changes to _pages during a Destroy call cannot break the loop.
        /// Each failure is swallowed, so one broken page does not stop the rest from being
        /// destroyed.
        /// </summary>
        private static void DestroyPages(MainMenuController mm)
        {
            foreach (var p in _pages.Values.ToArray())
            {
                try { PageBuilder.Destroy(mm, p); }
                catch { }
            }
            try { PageBuilder.Destroy(mm, _hub); }
            catch { }
        }

        /// <summary>
        /// The kit tick. A new menu controller drops what was built into the old one; once a
        /// second the entry button is checked, and built (again) from the frame after the menu or
        /// its loss was seen; status rows on screen are redrawn twice a second.
        /// </summary>
        internal static void Tick()
        {
            if (!MainThreadQueue.IsMain)
                return;
            var mm = MainMenuController.Instance;
            var ptr = mm != null ? mm.Pointer : IntPtr.Zero;
            // A changed pointer means a different controller instance, or none at all (zero).
            // State is cleared, and _seenFrame delays the next Build by at least one frame.
            if (ptr != _mm)
            {
                Reset();
                _mm = ptr;
                _seenFrame = Time.frameCount;
            }
            if (mm == null)
                return;
            var now = Ticks.Now;
            // The alive check runs about once per unit of Ticks.Now. At start _nextAlive is 0, so
            // the first Tick checks at once.
            if (now >= _nextAlive)
            {
                _nextAlive = now + 1d;
                if (_built && !Il2CppExtensions.IsAlive(_entry))
                {
                    // The entry is gone but the menu is not: its pages go too, and all is built anew.
                    DestroyPages(mm);
                    Reset();
                    _mm = ptr;
                    _seenFrame = Time.frameCount;
                }
                // Trace: the controller is seen on frame 100, so _seenFrame is 100. The Tick on
                // frame 100 skips Build and zeroes _nextAlive. The Tick on frame 101 calls Build.
                if (!_built && Time.frameCount > _seenFrame)
                {
                    Build(mm);
                    // Whether the section counts as built depends on whether the entry really
                    // exists. When Build bailed out, the next try comes one check interval later,
                    // because this branch does not zero _nextAlive.
                    _built = Il2CppExtensions.IsAlive(_entry);
                }
                // Seen this very frame: checked again on the next one, from which it is built.
                else if (!_built)
                    _nextAlive = 0d;
            }
            // Status rows update only while the section can be shown, at most every half unit.
            if (now >= _nextStatus && IsAvailable)
            {
                _nextStatus = now + 0.5d;
                RefreshStatus(mm);
            }
        }

        /// <summary>A click on one of our buttons (the game's own handling is already skipped): its registered action runs.</summary>
        internal static void HandleClick(ButtonController bc, string name, UnityEngine.EventSystems.PointerEventData eventData)
        {
            // Names with no registered action are ignored. A throwing action is logged as a
            // warning and goes no further.
            if (name == null || !_clicks.TryGetValue(name, out var action))
                return;
            try { action(bc); }
            catch (Exception ex) { Kit.Log?.LogWarning($"Mods menu: '{name}' failed: {Guard.Unwrap(ex).Message}"); }
        }

        // ----------------------- build -----------------------

        private static void Build(MainMenuController mm)
        {
            // The menu hooks must be in place first; otherwise _built stays false and the next
            // check tries again.
            if (!MenuHooks.Ensure())
                return;

            _tpl = Templates.Find(mm);
            if (_tpl == null)
            {
                if (!_loggedFail)
                {
                    _loggedFail = true;
                    Kit.Log?.LogWarning("Mods menu: the game's Settings/Graphics pages or their row templates were not found; no settings pages this time.");
                }
                return;
            }

            // Remove any entry built before (after a reload it can still be alive), then build it again.
            var buttonArea = _tpl.Settings.rect.transform.Find("ButtonArea");
            if (buttonArea == null)
                return;
            // Walks the children backwards so indices stay valid. Each leftover entry's controller
            // is removed from the Settings page's button list by native pointer, which compares
            // the underlying objects rather than the interop wrappers.
            for (int i = buttonArea.childCount - 1; i >= 0; i--)
            {
                var c = buttonArea.GetChild(i);
                if (c == null || !c.gameObject.name.StartsWith("SodApi_OpenHub", System.StringComparison.Ordinal))
                    continue;
                var b = c.GetComponent<ButtonController>();
                var list = _tpl.Settings.buttons;
                for (int j = list.Count - 1; j >= 0 && b != null; j--)
                    if (list[j] != null && list[j].Pointer == b.Pointer)
                        list.RemoveAt(j);
                UnityEngine.Object.Destroy(c.gameObject);
            }

            var model = _tpl.Button.transform;
            // The template button is cloned into the same area and placed right after the
            // original.
            var go = UnityEngine.Object.Instantiate(_tpl.Button, buttonArea, false);
            go.name = NewName("OpenHub");
            go.transform.SetSiblingIndex(model.GetSiblingIndex() + 1);

            var bc = go.GetComponent<ButtonController>();
            if (bc == null)
            {
                UnityEngine.Object.Destroy(go);
                return;
            }
            // Label, tooltip key and click action are attached. The click reaches OpenHub through
            // HandleClick by the object's name.
            PageBuilder.Prepare(bc, KitText.Mods.Resolve());
            bc.menuMouseoverReference = RegisterTip(() => KitText.ModsTip.Resolve());
            RegisterClick(go.name, _ => OpenHub());
            _tpl.Settings.buttons.Add(bc);
            // _entry is set only at the end. If the clone has no ButtonController, it is destroyed
            // before this point, and Tick then sees no live entry.
            _entry = go;

            ModsPageButtons.EnsureHook();

            Kit.Log?.LogInfo("Mods menu added to the game's Settings page.");
        }

        // ----------------------- the hub page -----------------------

        private static MainMenuController Menu()
        {
            // Returns null for any controller other than the one the state was built for, so no
            // action reaches a controller whose state was never reset.
            try
            {
                var mm = MainMenuController.Instance;
                return mm != null && mm.Pointer == _mm ? mm : null;
            }
            catch { return null; }
        }

        /// <summary>Opens the mods hub. False when it cannot be shown right now.</summary>
        internal static bool OpenHub()
        {
            // The hub is rebuilt when it is missing or dead, or when its version changed and it is
            // not the page on screen. An outdated hub that is currently shown is kept as is.
            var mm = Menu();
            if (mm == null || !IsReady || !IsShown(mm))
                return false;

            int v = HubVersion();
            if (_hub == null || !_hub.Alive || (_hubVersion != v && !IsCurrent(mm, _hub)))
            {
                // The old hub is destroyed before the new one is built. If building throws, _hub
                // stays null and the next call tries again.
                PageBuilder.Destroy(mm, _hub);
                _hub = null;
                try
                {
                    _hub = PageBuilder.BuildPanel(mm, _tpl, KitText.Mods.Resolve(), HubRows(), 0, 2);
                    _hubVersion = v;
                }
                catch (Exception ex)
                {
                    Kit.Log?.LogError($"Mods hub page could not be built: {Guard.Unwrap(ex)}");
                    return false;
                }
            }
            Show(mm, _hub);
            return true;
        }

        /// <summary>Opens one mod's page directly.</summary>
        internal static bool Open(ModContext mod) => mod != null && Open(mod.Id);

        /// <summary>Opens a mod's page by its plugin GUID, from anywhere (the mod list does this).</summary>
        internal static bool Open(string guid)
        {
            // Blank input fails. The GUID is trimmed and matched case-insensitively. Each call
            // gathers the full source list again.
            if (string.IsNullOrWhiteSpace(guid))
                return false;
            var src = Sources().FirstOrDefault(s => string.Equals(s.Guid, guid.Trim(), StringComparison.OrdinalIgnoreCase));
            return src != null && OpenPage(src, ReturnHub);
        }

        internal static bool OpenPage(PageSource src, int returnTo)
        {
            var mm = Menu();
            if (mm == null || !IsReady || src == null || !IsShown(mm))
                return false;

            int v;
            // A source whose Version throws is treated as version 0.
            try { v = src.Version; } catch { v = 0; }

            PageView pv;
            // Same rebuild rule as the hub: missing, dead, or outdated and not currently shown.
            if (!_pages.TryGetValue(src.Key, out pv) || !pv.Alive || (pv.Version != v && !IsCurrent(mm, pv)))
            {
                PageBuilder.Destroy(mm, pv);
                _pages.Remove(src.Key);
                try
                {
                    pv = PageBuilder.BuildPanel(mm, _tpl, src.Title?.Resolve() ?? src.Name, src.Rows(), 1, returnTo);
                    pv.Source = src;
                    pv.Version = v;
                    _pages[src.Key] = pv;
                }
                catch (Exception ex)
                {
                    Kit.Log?.LogError($"Settings page of {src.Name} could not be built: {Guard.Unwrap(ex)}");
                    return false;
                }
            }

            // ReturnTo is updated on cached pages too, so Back follows the latest way the page was
            // reached. Rows are refreshed so that values changed elsewhere show up.
            pv.ReturnTo = returnTo;
            foreach (var rv in pv.Rows)
                Refresh(rv);
            Show(mm, pv);
            return true;
        }

        /// <summary>
        /// True only when v is the component on screen; a null v or any exception gives false.
        /// </summary>
        private static bool IsCurrent(MainMenuController mm, PageView v)
        {
            try
            {
                return v != null && mm.currentComponent != null && mm.currentComponent.component == v.Id;
            }
            catch { return false; }
        }

        private static void Show(MainMenuController mm, PageView v)
        {
            // always from the top
            try
            {
                var scroll = v.Panel.transform.Find("Components/Scroll View")?.GetComponent<ScrollRect>();
                if (scroll != null)
                    scroll.verticalNormalizedPosition = 1f;
            }
            catch { }

            try
            {
                // With no current component, int.MinValue is used, which no ReturnTo value
                // (ReturnHub is -1) can match.
                int cur = mm.currentComponent != null ? (int)mm.currentComponent.component : int.MinValue;
                // When opened from one of our own pages, an earlier saved previousComponent is
                // kept. When opened from anywhere else, the saved value is dropped.
                if (cur == v.ReturnTo)
                {
                    // opened from the page Back returns to: keep its previous component for GoBack
                    v.ReturnPrev = mm.previousComponent;
                    v.HasReturnPrev = true;
                }
                else if (!IsOurPage(cur))
                    v.HasReturnPrev = false;
            }
            catch { }

            // The switch comes last, so the values read above belong to the page being left.
            mm.SetMenuComponent(v.Id);
        }

        private static bool IsOurPage(int id)
        {
            // Compares by numeric component id against the hub and every built mod page.
            if (_hub != null && (int)_hub.Id == id)
                return true;
            foreach (var p in _pages.Values)
                if ((int)p.Id == id)
                    return true;
            return false;
        }

        // Back goes where the page was opened (the hub, or the page it came from), and the saved
        // previousComponent is restored so Escape leaves from there the same way.
        internal static void GoBack(PageView v)
        {
            // Any key capture in progress is cancelled first. For ReturnHub, the hub is reopened
            // when possible; otherwise the code falls through to component 2.
            KeyCapture.Cancel();
            var mm = Menu();
            if (mm == null)
                return;
            if (v.ReturnTo == ReturnHub && OpenHub())
                return;
            mm.SetMenuComponent((MainMenuController.Component)(v.ReturnTo == ReturnHub ? 2 : v.ReturnTo));
            // The saved previousComponent is written after the switch, so it is the value left in
            // place.
            if (v.HasReturnPrev)
            {
                try { mm.previousComponent = v.ReturnPrev; }
                catch { }
            }
        }

        // ----------------------- model -----------------------

        // Everything the hub lists, combined into one key. Cheap: counts only.
        private static int HubVersion()
        {
            // HashCode.Combine is seeded per process, but these keys are only compared within one
            // run. A change to the schema counter, the mod count, the plugin count, the conflict
            // version or the Auto flag gives a new key.
            int plugins = 0;
            try { plugins = IL2CPPChainloader.Instance?.Plugins?.Count ?? 0; }
            catch { }
            // HubConfig.Auto changes which pages exist, so it versions the hub page too.
            return HashCode.Combine(_schema, ModRegistry.All.Count, plugins, HotkeyService.ConflictVersion,
                HubConfig.Auto);
        }

        private static List<RowModel> HubRows()
        {
            // A conflicts status row, if any, comes first. Each group is sorted by name,
            // case-insensitively. Group headers appear only when both groups have entries.
            var sources = Sources()!;
            var rows = new List<RowModel>();

            // conflicts are evaluated when drawn
            if (HotkeyService.Conflicts.Count > 0)
                rows.Add(new RowModel
                {
                    Kind = RowKind.Status,
                    Text = () => KitText.Conflicts.Resolve() + " " + string.Join("; ", HotkeyService.Conflicts.Select(c => c.ToString()))
                });

            var mine = sources.Where(s => s.UsesSodApi).OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var others = sources.Where(s => !s.UsesSodApi).OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
            if (mine.Count > 0 && others.Count > 0)
                rows.Add(new RowModel { Kind = RowKind.Header, Label = KitText.SodApiMods });
            foreach (var s in mine)
                rows.Add(EntryRow(s, s.Tip));
            if (others.Count > 0 && mine.Count > 0)
                rows.Add(new RowModel { Kind = RowKind.Header, Label = KitText.OtherPlugins });
            foreach (var s in others)
                rows.Add(EntryRow(s, s.Tip + "\n" + KitText.AutoPageTip.Resolve()));

            // With no sources at all, a single status row shows the no-mods text.
            if (sources.Count == 0)
                rows.Add(new RowModel { Kind = RowKind.Status, Text = () => KitText.NoMods.Resolve() });

            return rows;
        }

        /// <summary>
        /// Each entry opens its page with ReturnHub, so Back returns to the hub.
        /// </summary>
        private static RowModel EntryRow(PageSource s, string tip) => new RowModel
        {
            Kind = RowKind.Button,
            Label = s.Name,
            Tooltip = tip,
            Click = () => OpenPage(s, ReturnHub)
        };

        // Also used by the in-game mod list, so an entry there opens the same pages as this hub.
        // Each page source is cached by its key.
        internal static List<PageSource> Sources()
        {
            // taken holds the mod ids that got a mod page. A plugin whose GUID matches one of them
            // gets no second, automatic page.
            var list = new List<PageSource>();
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // SodApi pages first
            foreach (var mod in ModRegistry.All)
            {
                // The SodApi mod itself, disabled mods, and mods with neither setting nor hotkey
                // rows are left out.
                if (mod.IsSodApi || mod.IsDisabled)
                    continue;
                bool hasSettings = mod.TryGetFacet<ModSettings>(out var ms) && ms.HasRows;
                bool hasKeys = mod.TryGetFacet<ModHotkeys>(out var mh) && mh.HasRows;
                if (!hasSettings && !hasKeys)
                    continue;
                taken.Add(mod.Id);
                var owner = mod;
                list.Add(Cached("mod:" + mod.Id, () => new ModPageSource(owner)));
            }

            // other plugins with config entries, on the same style of page
            try
            {
                var chain = IL2CPPChainloader.Instance?.Plugins;
                // Without the chainloader's plugin table, only the mod pages are returned.
                if (chain == null)
                    return list;
                foreach (var info in chain.Values)
                {
                    if (info?.Metadata == null || taken.Contains(info.Metadata.GUID))
                        continue;
                    // other plugins only with HubConfig.Auto; the loader (sodapi.core) always
                    if (!HubConfig.Auto && !string.Equals(info.Metadata.GUID, "sodapi.core", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Instances that are not a BasePlugin give a null config; HasEntries decides
                    // whether that rules them out.
                    var cfg = (info.Instance as BasePlugin)?.Config;
                    if (!AutoPageSource.HasEntries(cfg))
                        continue;
                    var i = info;
                    list.Add(Cached("auto:" + info.Metadata.GUID, () => new AutoPageSource(i, cfg)));
                }
            }
            catch (Exception ex)
            {
                // On failure, the pages collected so far are still returned.
                Kit.Log?.LogDebug($"Plugin list unavailable: {ex.Message}");
            }
            return list;
        }

        /// <summary>
        /// The first call for a key creates the source. Later calls return the stored object and
        /// ignore make, so an existing AutoPageSource keeps the config it was created with.
        /// </summary>
        private static PageSource Cached(string key, Func<PageSource> make) =>
            _sources.TryGetValue(key, out var s) ? s : _sources[key] = make();

        /// <summary>Finds a page source by its plugin name or GUID.</summary>
        internal static PageSource SourceByPluginName(string name)
        {
            // An empty name gives null. Otherwise the name matches either PluginName or Guid,
            // case-insensitively, first match wins.
            if (string.IsNullOrEmpty(name))
                return null;
            return Sources().FirstOrDefault(s =>
                string.Equals(s.PluginName, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(s.Guid, name, StringComparison.OrdinalIgnoreCase));
        }

        // ----------------------- rows -----------------------

        internal static void RegisterClick(string name, Action<ButtonController> action) => _clicks[name] = action;

        /// <summary>
        /// Each call adds a new key; the entries stay until Reset.
        /// </summary>
        internal static string RegisterTip(Func<string> tip)
        {
            var key = TipPrefix + (++_n).ToString();
            _tips[key] = tip;
            return key;
        }

        /// <summary>
        /// The row is indexed by id, setting, hotkey and status kind. Interactive rows (neither the
        /// default kind nor Status) get one tip key, set on every child ButtonController, inactive
        /// ones included.
        /// </summary>
        internal static void RegisterRow(RowView rv)
        {
            var model = rv.Model;
            if (rv.Id != null)
                _byId[rv.Id] = rv;
            if (model.Setting != null)
                Add(_bySetting, model.Setting, rv);
            if (model.Hotkey != null)
                Add(_byHotkey, model.Hotkey, rv);
            if (model.Kind == RowKind.Status)
                _status.Add(rv);

            if (model.Kind != default(RowKind) && model.Kind != RowKind.Status)
            {
                var tipKey = RegisterTip(() => TipOf(rv));
                foreach (var bc in rv.Go.GetComponentsInChildren<ButtonController>(true))
                    bc.menuMouseoverReference = tipKey;
            }
        }

        /// <summary>
        /// Removes the page's rows from the id, setting, hotkey and status tables. Tip and click
        /// registrations stay until Reset.
        /// </summary>
        internal static void Unregister(PageView v)
        {
            foreach (var rv in v.Rows)
            {
                if (rv.Id != null)
                    _byId.Remove(rv.Id);
                if (rv.Model.Setting != null && _bySetting.TryGetValue(rv.Model.Setting, out var bySetting))
                    bySetting.Remove(rv);
                if (rv.Model.Hotkey != null && _byHotkey.TryGetValue(rv.Model.Hotkey, out var byHotkey))
                    byHotkey.Remove(rv);
                _status.Remove(rv);
            }
        }

        private static void Add<TKey>(Dictionary<TKey, List<RowView>> d, TKey k, RowView rv)
        {
            if (!d.TryGetValue(k, out var list))
                d[k] = list = new List<RowView>();
            list.Add(rv);
        }

        /// <summary>
        /// The read-only note takes precedence over the host note. Example: tooltip "Speed" on a
        /// locked row with extra text "x" gives "Speed", then the host tip, then "x", joined by
        /// spaces.
        /// </summary>
        private static string TipOf(RowView rv)
        {
            var model = rv.Model;
            var tip = model.Tooltip?.Resolve() ?? "";
            if (model.ReadOnly)
                tip = Join(tip, KitText.ReadOnlyTip.Resolve());
            else if (model.IsLocked)
                tip = Join(tip, KitText.HostTip.Resolve());

            string extra = null;
            try { extra = model.ExtraTip?.Invoke(); }
            catch { }
            if (!string.IsNullOrEmpty(extra))
                tip = Join(tip, extra);
            return tip;
        }

        /// <summary>
        /// Join("", "b") is "b"; Join("a", "b") is "a b".
        /// </summary>
        private static string Join(string a, string b) => string.IsNullOrEmpty(a) ? b : a + " " + b;

        /// <summary>
        /// Locked rows ignore the control. The finally block refreshes the row in every case, so a
        /// locked, rejected or failed change snaps the control back to the model's value. A slider
        /// at 2.6 applies index 3.
        /// </summary>
        internal static void HandleValue(string id)
        {
            if (!_byId.TryGetValue(id, out var rv))
                return;
            var model = rv.Model;
            try
            {
                if (model.IsLocked)
                    return;
                switch (model.Kind)
                {
                    case RowKind.Toggle:
                        if (rv.Toggle != null)
                            model.SetBool?.Invoke(rv.Toggle.isOn);
                        break;
                    case RowKind.Slider:
                        if (rv.Slider != null)
                            model.SetIndex?.Invoke(Mathf.RoundToInt(rv.Slider.slider.value));
                        break;
                    case RowKind.Choice:
                        if (rv.Dropdown != null)
                            model.SetIndex?.Invoke(rv.Dropdown.dropdown.value);
                        else if (rv.Slider != null)
                            model.SetIndex?.Invoke(Mathf.RoundToInt(rv.Slider.slider.value));
                        break;
                }
            }
            catch (Exception ex)
            {
                Kit.Log?.LogWarning($"Settings row '{model.Label?.English}' could not be applied: {Guard.Unwrap(ex).Message}");
            }
            finally
            {
                Refresh(rv);
            }
        }

        /// <summary>
        /// A known key returns true even when its function throws (the text is then ""). False
        /// tells the caller the key is not one of ours.
        /// </summary>
        internal static bool TryTip(string key, out string text)
        {
            text = null;
            if (!_tips.TryGetValue(key, out var tip))
                return false;
            try { text = tip() ?? ""; }
            catch { text = ""; }
            return true;
        }

        /// <summary>
        /// With label "Volume", slider value 3 and no Format, the label reads "Volume: 3".
        /// </summary>
        internal static void SliderLabel(string id, SliderController sc)
        {
            if (!_byId.TryGetValue(id, out var rv) || sc.label == null)
                return;
            sc.label.text = LabelOf(rv) + ": " + FormatAt(rv, Mathf.RoundToInt(sc.slider.value));
        }

        /// <summary>
        /// Rows without SetText cannot be edited. Hotkey rows start key capture; all others open
        /// the text prompt.
        /// </summary>
        internal static void EditRow(RowView rv)
        {
            if (rv.Model.IsLocked || rv.Model.SetText == null)
                return;
            if (rv.Model.Kind == RowKind.Hotkey)
            {
                KeyCapture.Start(rv);
                return;
            }
            TextPrompt.Open(rv);
        }

        /// <summary>
        /// A null DefaultText resets the row to an empty string.
        /// </summary>
        internal static void ResetRow(RowView rv)
        {
            KeyCapture.Cancel();
            var model = rv.Model;
            if (model.IsLocked || model.SetText == null)
                return;
            model.SetText(model.DefaultText ?? "");
            Refresh(rv);
        }

        internal static void OnSettingChanged(Setting s)
        {
            if (!_bySetting.TryGetValue(s, out var rows))
                return;
            foreach (var rv in rows.ToArray())
                Refresh(rv);
        }

        /// <summary>
        /// Unlike OnSettingChanged, this ignores calls made off the main thread.
        /// </summary>
        internal static void OnHotkeyChanged(Hotkey h)
        {
            if (!MainThreadQueue.IsMain || !_byHotkey.TryGetValue(h, out var rows))
                return;
            foreach (var rv in rows.ToArray())
                Refresh(rv);
        }

        /// <summary>
        /// Redraws every row of each live mod page so ApplyLock picks up changed lock states. The
        /// hub page is not included.
        /// </summary>
        internal static void RefreshLocks()
        {
            foreach (var p in _pages.Values.ToArray())
            {
                if (!p.Alive)
                    continue;
                foreach (var rv in p.Rows)
                    Refresh(rv);
            }
        }

        private static void RefreshStatus(MainMenuController mm)
        {
            int cur;
            // With no current component, -1 is used. If reading the component throws, nothing is
            // redrawn.
            try { cur = mm.currentComponent != null ? (int)mm.currentComponent.component : -1; }
            catch { return; }
            foreach (var rv in _status.ToArray())
                if (rv.Page != null && (int)rv.Page.Id == cur)
                    Refresh(rv);
        }

        /// <summary>
        /// Rows whose GameObject is gone are skipped. The lock state is applied before the text so
        /// the label's host suffix matches the controls. Failures are logged at debug level only.
        /// </summary>
        internal static void Refresh(RowView rv)
        {
            if (rv == null || !Il2CppExtensions.IsAlive(rv.Go))
                return;
            var model = rv.Model;
            try
            {
                ApplyLock(rv);
                switch (model.Kind)
                {
                    case RowKind.Header:
                        SetText(rv.Label, (model.Label?.Resolve() ?? "").ToUpperInvariant());
                        break;
                    case RowKind.Status:
                        string status = "";
                        try { status = model.Text?.Invoke() ?? ""; }
                        catch { }
                        SetText(rv.Label, status);
                        break;
                    case RowKind.Button:
                        SetText(rv.Label, model.Label?.Resolve() ?? "");
                        break;
                    case RowKind.Toggle:
                        if (rv.Toggle != null && model.GetBool != null)
                            rv.Toggle.SetIsOnWithoutNotify(model.GetBool());
                        SetText(rv.Label, LabelOf(rv));
                        break;
                    case RowKind.Slider:
                    case RowKind.Choice:
                        int index = PageBuilder.SafeInt(model.GetIndex);
                        if (rv.Dropdown != null)
                        {
                            // The control is updated only when it differs, and without notifying
                            // listeners, so HandleValue is not triggered again.
                            if (rv.Dropdown.dropdown.value != index)
                                rv.Dropdown.dropdown.SetValueWithoutNotify(index);
                            SetText(rv.Label, LabelOf(rv));
                        }
                        else if (rv.Slider != null)
                        {
                            if (Mathf.RoundToInt(rv.Slider.slider.value) != index)
                                rv.Slider.SetValueWithoutNotify(index);
                            SetText(rv.Label, LabelOf(rv) + ": " + FormatAt(rv, index));
                        }
                        break;
                    case RowKind.Text:
                        SetText(rv.Label, LabelOf(rv));
                        // A 50-character value shows as its first 37 characters plus "...", 40 in
                        // all.
                        SetText(rv.B1?.text, Short(model.GetText?.Invoke() ?? ""));
                        break;
                    case RowKind.Hotkey:
                        SetText(rv.Label, LabelOf(rv));
                        var key = model.GetText?.Invoke() ?? "";
                        // While capturing, the button shows the press-key prompt; an empty key
                        // shows the None text.
                        SetText(rv.B1?.text, KeyCapture.IsCapturing(rv)
                            ? KitText.PressKey.Resolve()
                            : string.IsNullOrEmpty(key) ? KitText.None.Resolve() : key);
                        break;
                }
            }
            catch (Exception ex)
            {
                Kit.Log?.LogDebug($"Settings row refresh failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Headers, status rows, buttons and rows of the default kind are left alone. LockShown
        /// caches the last state applied, so the controls are touched only when the lock changes.
        /// </summary>
        private static void ApplyLock(RowView rv)
        {
            var model = rv.Model;
            if (model.Kind == default(RowKind) || model.Kind == RowKind.Status || model.Kind == RowKind.Button)
                return;
            bool locked = model.IsLocked;
            if (locked == rv.LockShown)
                return;
            rv.LockShown = locked;

            foreach (var bc in rv.Go.GetComponentsInChildren<ButtonController>(true))
            {
                try { bc.SetInteractable(!locked); }
                catch { }
            }
            try
            {
                if (rv.Slider != null && rv.Slider.slider != null)
                    rv.Slider.slider.interactable = !locked;
            }
            catch { }
            try
            {
                if (rv.Dropdown != null)
                    rv.Dropdown.SetInteractalbe(!locked);
            }
            catch { }
        }

        private static string LabelOf(RowView rv)
        {
            var model = rv.Model;
            var label = model.Label?.Resolve() ?? "";
            // A throwing suffix is skipped, leaving the bare label.
            try { label += model.Suffix?.Invoke(); }
            catch { }
            // Only rows that are locked but not read-only get the host suffix.
            if (!model.ReadOnly && model.IsLocked)
                label = label + " " + KitText.Host.Resolve();
            return label;
        }

        private static string FormatAt(RowView rv, int i)
        {
            // Falls back to the plain number when there is no Format or it throws.
            try { return rv.Format?.Invoke(i) ?? i.ToString(); }
            catch { return i.ToString(); }
        }

        private static string Short(string s) => s.Length <= 40 ? s : s.Substring(0, 37) + "...";

        private static void SetText(TextMeshProUGUI t, string s)
        {
            // Assigns only when the text differs, leaving unchanged text untouched.
            if (t != null && t.text != s)
                t.text = s;
        }

        private sealed class RefEq<T> : IEqualityComparer<T> where T : class
        {
            public static readonly RefEq<T> Instance = new RefEq<T>();

            public bool Equals(T a, T b) => ReferenceEquals(a, b);

            /// <summary>
            /// Hashes by object identity, consistent with the reference-equality test above.
            /// </summary>
            public int GetHashCode(T o) => RuntimeHelpers.GetHashCode(o);
        }
    }
}
