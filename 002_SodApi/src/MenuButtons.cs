using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SodApi;

internal static partial class MenuButtons
{
    internal const string NamePrefix = "SodApi_Menu_";

    /// <summary>
    /// _buttons is touched only on the main thread, while _byId is guarded by _regLock.
    /// </summary>
    private static readonly List<MenuButton> _buttons = new();
    private static readonly Dictionary<(ModContext, string), MenuButton> _byId = new();
    private static readonly object _regLock = new();

    // Main-thread: build/yield state.
    private static IntPtr _mmPtr;
    private static bool _settled;
    private static bool _dirty;
    private static int _nextScope;
    private static int _seq;
    private static int _seenFrame = -1;
    private static bool _warnedSource;

    /// <summary>Main-thread cache of the game's "a run is loaded" flag (<see cref="UiGame.StartedGame"/>),
    /// refreshed on the frame detour; background readers use it.</summary>
    internal static bool InGameCached;

    internal static IReadOnlyList<MenuButton> All
    {
        get
        {
            lock (_regLock)
            {
                var list = new List<MenuButton>(_byId.Values);
                // The sorted copy is in registration order and can be enumerated without the lock.
                list.Sort((x, y) => x.Seq.CompareTo(y.Seq));
                return list;
            }
        }
    }

    /// <summary>
    /// Each call adds another handler, so this runs once.
    /// </summary>
    internal static void Init() => TextRegistry.LanguageSwitched += () =>
    {
        foreach (var b in _buttons) ApplyLabel(b);
    };

    // === Registry (any thread) ==============================================

    internal static MenuButton Add(
        ModContext mod, string id, LocalizedText label, Action? onClick, MenuAnchor anchor, int order, MenuScope scope)
    {
        mod ??= Kit.Self;
        // A blank or null id becomes "button", so two blank ids from the same mod share one
        // button. Ids are trimmed, so "a " and "a" are the same key.
        id = string.IsNullOrWhiteSpace(id) ? "button" : id.Trim();

        MenuButton created = null;
        MenuButton existing;
        lock (_regLock)
        {
            _byId.TryGetValue((mod, id), out existing);
            if (existing == null)
            {
                created = new MenuButton(mod, id, label, onClick, anchor, order, scope)
                {
                    Seq = ++_seq,
                };
                _byId[(mod, id)] = created;
            }
        }

        // Re-adding an existing id replaces the click action, label and scope. Anchor, order and
        // Seq keep their first values.
        if (existing is not null)
        {
            existing.OnClick = onClick;
            existing.Label = label;
            existing.Scope = scope;
            return existing;
        }

        if (!mod.IsSodApi) mod.Own(created);

        if (MainThreadQueue.IsMain) AddExisting(created);
        else MainThreadQueue.Post(mod, () => AddExisting(created));

        return created;
    }

    // Main-thread: list + native clone changes.
    private static void AddExisting(MenuButton b)
    {
        // The button may have been removed while this add was queued, and it must not re-enter the
        // list.
        if (b.IsRemoved) return;
        _buttons.Add(b);
        _dirty = true;
    }

    internal static MenuButton? Find(ModContext mod, string id)
    {
        if (id is null) return null;
        lock (_regLock)
            return _byId.TryGetValue((mod ?? Kit.Self, id.Trim()), out var b) && !b.IsRemoved ? b : null;
    }

    internal static void Remove(MenuButton b)
    {
        lock (_regLock)
        {
            var key = (b.Owner, b.Id);
            // The entry is dropped only if it still maps to this instance, so a stale MenuButton
            // cannot unregister a newer one under the same key.
            if (_byId.TryGetValue(key, out var cur) && ReferenceEquals(cur, b)) _byId.Remove(key);
        }
        if (MainThreadQueue.IsMain) RemoveOnMain(b);
        else MainThreadQueue.Post(b.Owner, () => RemoveOnMain(b));
    }

    // Main-thread: detach the native clone too.
    private static void RemoveOnMain(MenuButton b)
    {
        _buttons.Remove(b);
        Detach(b, destroy: true);
    }

    // === Main-thread integration ============================================

    // Reset() runs both on the title creation and when returning to the menu from a run; never construct there.
    internal static void OnMainMenuReady() => _dirty = true;

    private static void MenuGone()
    {
        // The menu is gone, so the next Build must start fresh with no cached controller.
        _mmPtr = IntPtr.Zero;
        _settled = false;
        // The game destroys its own buttons before Reset(); only our clone is explicitly removed.
        foreach (var b in _buttons) Detach(b, destroy: false);
    }

    // The native clone leaves the page list only when we put it there, so the game never enumerates the destroyed objects.
    private static void Detach(MenuButton b, bool destroy)
    {
        var bc = b.Bc;
        var go = b.Go;
        b.Bc = null;
        b.Go = null;
        b.AppliedActive = -1;
        if (bc != null) MenuClicks.Unregister(bc);

        // Without destroy or a live object, only the references are cleared.
        if (!destroy || !Il2CppExtensions.IsAlive(go)) return;
        try
        {
            var mm = MainMenuController.Instance;
            var p = mm != null ? Page(mm, MainMenuController.Component.Pages) : null;
            // The clone leaves the page list before it is destroyed, so the game never enumerates
            // a destroyed button.
            if (p?.buttons is not null && bc != null) p.buttons.Remove(bc);
        }
        catch { }
        try
        {
            // Destroy takes effect at frame end, so deactivating first hides the clone
            // immediately.
            go.SetActive(false);
            UnityEngine.Object.Destroy(go);
        }
        catch { }
    }

    /// <summary>
    /// The UI tick, once a frame: a new menu controller drops the old clones; once the game's own
    /// buttons exist, missing clones are built; scopes follow the run state (checked every 30
    /// frames and whenever it flips).
    /// </summary>
    internal static void Poll()
    {
        if (!MainThreadQueue.IsMain) return;
        int frame = KitRunner.Frame;
        if (frame == _seenFrame) return;
        _seenFrame = frame;
        var mm = MainMenuController.Instance;
        var ptr = mm != null ? mm.Pointer : IntPtr.Zero;
        if (ptr != _mmPtr)
        {
            if (_mmPtr != IntPtr.Zero) MenuGone();
            _mmPtr = ptr;
            _dirty = true;
        }
        if (mm == null) return;
        // The menu has settled once it has a game button to clone.
        if (!_settled) { if (PickSource(mm) == null) return; _settled = true; }
        bool inGame = UiGame.StartedGame;
        bool flipped = inGame != InGameCached;
        InGameCached = inGame;
        if (_dirty && _buttons.Count > 0) { _dirty = false; Build(mm); }
        if (!flipped && frame < _nextScope) return;
        _nextScope = frame + 30;
        foreach (var b in _buttons) ApplyScope(b, inGame);
    }

    /// <summary>
    /// The anchor a button is placed by: its own while that game button is a child of the group,
    /// else Bottom. The pointer is the game child it goes beside (zero for Top and Bottom).
    /// </summary>
    private static (MenuAnchor, IntPtr) Resolve(Dictionary<MenuAnchor, IntPtr> anchorChild, Transform parent, MenuAnchor a)
    {
        if (a is MenuAnchor.Top or MenuAnchor.Bottom) return (a, IntPtr.Zero);
        var p = anchorChild.TryGetValue(a, out var c) ? c : IntPtr.Zero;
        return p != IntPtr.Zero && IsChild(parent, p) ? (a, p) : (MenuAnchor.Bottom, IntPtr.Zero);
    }

    // === Build / yield ======================================================

    private static void Build(MainMenuController mm)
    {
        var src = PickSource(mm);
        if (src == null)
        {
            // This warns once per process, not on every rebuild.
            if (!_warnedSource)
            {
                _warnedSource = true;
                Kit.Self.Log.Warning("Main menu buttons: no game button to clone was found.");
            }
            return;
        }
        var parent = src.transform.parent;
        if (parent == null) return;

        MenuClicks.EnsureHook();

        // The game's own page list controls mouse hover, selection and click foldout animation.
        var pages = Page(mm, MainMenuController.Component.Pages);

        // Create and ApplyScope read this cache, so it is refreshed before the loop.
        InGameCached = UiGame.StartedGame;

        foreach (var b in _buttons)
        {
            // Only missing clones are built, so Build can run again without duplicating live
            // buttons.
            if (b.IsRemoved || Il2CppExtensions.IsAlive(b.Go)) continue;
            try { Create(b, src, parent, pages); }
            catch (Exception e)
            {
                b.Owner.Log.Warning("Menu button '" + b.Id + "' could not be created: " + Guard.Unwrap(e).Message);
            }
        }
        Arrange(mm, parent);
    }

    private static ButtonController? PickSource(MainMenuController mm)
    {
        // Clone source preference is load game, then mods, then help. The first live one with a
        // parent wins.
        foreach (var bc in new[] { SafeButton(() => mm.loadGameButton), SafeButton(() => mm.modsButton), SafeButton(() => mm.helpButton) })
            if (bc != null && Il2CppExtensions.IsAlive(bc.gameObject) && bc.transform.parent != null)
                return bc;
        return null;
    }

    private static ButtonController? SafeButton(Func<ButtonController> get)
    {
        try { return get(); }
        catch { return null; }
    }

    private static void Create(MenuButton b, ButtonController src, Transform parent, MainMenuController.MenuComponent comp)
    {
        var go = UnityEngine.Object.Instantiate(src.gameObject, parent, false);
        // For example, owner "M" and id "x" give "SodApi_Menu_M_x".
        go.name = NamePrefix + ModContext.SafeFileName(b.Owner.Id) + "_" + ModContext.SafeFileName(b.Id);

        // Borrowed text controllers would overwrite what the mod sets.
        foreach (var atc in go.GetComponentsInChildren<MenuAutoTextController>(true))
            UnityEngine.Object.DestroyImmediate(atc);

        var bc = go.GetComponent<ButtonController>();
        if (bc == null)
        {
            // The half-built clone is removed before throwing. Build catches the exception and
            // logs it per button.
            UnityEngine.Object.Destroy(go);
            throw new InvalidOperationException("the cloned menu button has no ButtonController");
        }

        CleanClone(bc);
        bc.useAutomaticText = false;
        // Cleared references stop the game from resolving its own text keys onto the clone.
        // ApplyTooltip sets the mouseover key.
        bc.textReference = "";
        bc.menuMouseoverReference = "";

        b.Go = go;
        b.Bc = bc;
        // -1 makes the ApplyScope at the end always call SetActive on the fresh clone.
        b.AppliedActive = -1;

        ApplyLabel(b);
        ApplyTooltip(b);
        ApplyInteractable(b);
        // The page list controls hover, selection and foldout animation of the fresh clone.
        comp?.buttons?.Add(bc);
        MenuClicks.Register(bc, b);
        ApplyScope(b, InGameCached);
    }

    // The clone's copy of the game's selected-button highlight is removed.
    internal static void CleanClone(ButtonController b)
    {
        try
        {
            var hi = b.transform.Find("ButtonAdditionalHighlight(Clone)");
            if (hi != null) UnityEngine.Object.DestroyImmediate(hi.gameObject);
            b.additionalHighlightRect = null;
        }
        catch { }
    }

    // Mod buttons position in their anchor order; the game's buttons only move within the group (they build their list order from sibling indexes).
    private static void Arrange(MainMenuController mm, Transform parent)
    {
        // Children are compared by native pointer, not by wrapper reference.
        var modChild = new Dictionary<IntPtr, MenuButton>();
        foreach (var b in _buttons)
            if (!b.IsRemoved && Il2CppExtensions.IsAlive(b.Go)) modChild[b.Go!.transform.Pointer] = b;
        if (modChild.Count == 0) return;

        List<Transform> game = new();
        int n = parent.childCount;
        for (int i = 0; i < n; i++)
        {
            var t = parent.GetChild(i);
            // Every non-mod child is kept in its current sibling order, including children that
            // are not buttons.
            if (t != null && !modChild.ContainsKey(t.Pointer)) game.Add(t);
        }

        // Each anchor corresponds to exactly one game child pointer; resolve once per anchor.
        var anchorChild = new Dictionary<MenuAnchor, IntPtr>();
        foreach (MenuAnchor a in Enum.GetValues(typeof(MenuAnchor)))
            anchorChild[a] = AnchorPtr(mm, a);

        // Anchors resolving to the same child must keep the documented order.
        var insert = new Dictionary<MenuAnchor, List<MenuButton>>();
        foreach (var b in modChild.Values)
        {
            var (a, _) = Resolve(anchorChild, parent, b.Anchor);
            if (!insert.TryGetValue(a, out var list)) insert[a] = list = new List<MenuButton>();
            list.Add(b);
        }
        foreach (var list in insert.Values)
            list.Sort((x, y) => x.Order == y.Order ? x.Seq.CompareTo(y.Seq) : x.Order.CompareTo(y.Order));

        // The final order is Top buttons, then each game child with its before-anchored buttons
        // ahead of it and its after-anchored buttons behind it, then Bottom buttons.
        List<Transform> order = new(game.Count + modChild.Count);
        if (insert.TryGetValue(MenuAnchor.Top, out var top))
            foreach (var b in top) order.Add(b.Go!.transform);

        foreach (var g in game)
        {
            var p = g.Pointer;
            foreach (var (k, lst) in insert)
                if (k != MenuAnchor.Top && k != MenuAnchor.Bottom && IsBefore(k) && anchorChild[k] == p)
                    foreach (var b in lst) order.Add(b.Go!.transform);
            order.Add(g);
            foreach (var (k, lst) in insert)
                if (k != MenuAnchor.Top && k != MenuAnchor.Bottom && !IsBefore(k) && anchorChild[k] == p)
                    foreach (var b in lst) order.Add(b.Go!.transform);
        }

        if (insert.TryGetValue(MenuAnchor.Bottom, out var bottom))
            foreach (var b in bottom) order.Add(b.Go!.transform);

        for (int i = 0; i < order.Count; i++)
        {
            // Only children whose index differs are moved.
            try { if (order[i].GetSiblingIndex() != i) order[i].SetSiblingIndex(i); }
            catch { }
        }
    }

    /// <summary>
    /// Only these anchors go ahead of their game button; every other non-edge anchor goes after it.
    /// </summary>
    private static bool IsBefore(MenuAnchor a) => a is MenuAnchor.BeforeLoadGame or MenuAnchor.BeforeHelp;

    private static IntPtr AnchorPtr(MainMenuController mm, MenuAnchor a)
    {
        ButtonController bc = null;
        try
        {
            bc = a switch
            {
                MenuAnchor.AfterMods => mm.modsButton,
                MenuAnchor.BeforeLoadGame or MenuAnchor.AfterLoadGame => mm.loadGameButton,
                MenuAnchor.BeforeHelp or MenuAnchor.AfterHelp => mm.helpButton,
                _ => null,
            };
            return bc != null && Il2CppExtensions.IsAlive(bc.gameObject) ? bc.transform.Pointer : IntPtr.Zero;
        }
        catch { return IntPtr.Zero; }
    }

    private static bool IsChild(Transform parent, IntPtr child)
    {
        int n = parent.childCount;
        for (int i = 0; i < n; i++)
            if (parent.GetChild(i).Pointer == child) return true;
        return false;
    }

    internal static MainMenuController.MenuComponent? Page(MainMenuController mm, MainMenuController.Component c)
    {
        var l = mm.components;
        if (l is null) return null;
        for (int i = 0; i < l.Count; i++)
        {
            var m = l[i];
            if (m is not null && m.component == c) return m;
        }
        return null;
    }

    // === Per-button main-thread applies =====================================

    internal static void OnMain(MenuButton b, Action<MenuButton> apply)
    {
        // On the main thread this runs inline; otherwise it is queued under the button's owner.
        if (MainThreadQueue.IsMain) apply(b);
        else MainThreadQueue.Post(b.Owner, () => apply(b));
    }

    internal static void ApplyScopeNow(MenuButton b)
    {
        b.AppliedActive = -1;
        ApplyScope(b, InGameCached);
    }

    internal static void ApplyLabel(MenuButton b)
    {
        var bc = b.Bc;
        // Off the main thread this does nothing; callers route through OnMain.
        if (bc == null || !MainThreadQueue.IsMain) return;
        try { if (bc.text != null) bc.text.text = b.Label.Resolve(TextRegistry.Language); }
        catch { }
    }

    internal static void ApplyTooltip(MenuButton b)
    {
        if (!MainThreadQueue.IsMain) return;
        if (b.Tooltip is not null)
        {
            // The registry resolves language-aware tooltip keys; register on every tooltip change.
            b.TooltipKey = ("sodapi.menu." + b.Owner.Id + "." + b.Id).ToLowerInvariant();
            TextRegistry.Add(b.Owner, "ui.interface", b.TooltipKey, b.Tooltip);
        }
        else
        {
            // An empty key leaves the clone without a tooltip.
            b.TooltipKey = "";
        }

        var bc = b.Bc;
        try { if (bc != null) bc.menuMouseoverReference = b.TooltipKey ?? ""; }
        catch { }
    }

    internal static void ApplyInteractable(MenuButton b)
    {
        var bc = b.Bc;
        if (bc == null || !MainThreadQueue.IsMain) return;
        try
        {
            // SetInteractable repaints the visuals when the state changes on a created button.
            if (bc.interactable != b.Interactable) bc.SetInteractable(b.Interactable);
            else if (bc.button != null) bc.button.interactable = b.Interactable;
        }
        catch { }
    }

    internal static void ApplyScope(MenuButton b, bool inGame)
    {
        var go = b.Go;
        if (!Il2CppExtensions.IsAlive(go) || !MainThreadQueue.IsMain) return;
        bool active = b.Visible && !b.IsRemoved && (b.Scope == MenuScope.Both
            || b.Scope == MenuScope.TitleScreen == !inGame);
        int v = active ? 1 : 0;
        // AppliedActive caches the last SetActive value, so repeated calls touch the native object
        // only on change. The value -1 forces the next call through.
        if (b.AppliedActive == v) return;
        b.AppliedActive = v;
        try { go.SetActive(active); }
        catch { }
        // A button that becomes visible gets its interactable state re-applied.
        if (active) ApplyInteractable(b);
    }

    internal static void Shutdown()
    {
        // Clones are destroyed before the lists are emptied.
        foreach (var b in _buttons.ToArray()) Detach(b, destroy: true);
        _buttons.Clear();
        lock (_regLock) _byId.Clear();
    }
}

/// <summary>
/// Receives native button clicks on main-menu clones.
/// </summary>
internal static partial class MenuClicks
{
    // Buttons are keyed by their native pointer.
    private static readonly Dictionary<IntPtr, MenuButton> _byPtr = new();
    private static HookHandle? _hook;
    private static bool _tried;

    internal static void EnsureHook()
    {
        // The hook is attempted once per process. A failure is not retried, and the buttons then
        // show but do not react.
        if (_tried) return;
        _tried = true;
        try
        {
            _hook = SharedHooks.Add(
                Sod.Reflect.Method(typeof(ButtonController), "OnPointerClick", new[] { "eventData" }),
                Kit.Self, "MainMenu.Clicks", OnClick, true);
            if (!_hook.IsInstalled)
                Kit.Log?.LogWarning($"Main menu buttons: click hook not installed ({_hook.Outcome} {_hook.Detail}); mod menu buttons will not react.");
        }
        catch (Exception ex)
        {
            Kit.Log?.LogWarning($"Main menu buttons: click hook failed: {Guard.Unwrap(ex).Message}");
        }
    }

    internal static void Register(ButtonController bc, MenuButton b)
    {
        // Registering the same native button again replaces its mapping.
        try { _byPtr[bc.Pointer] = b; }
        catch { }
    }

    internal static void Unregister(ButtonController bc)
    {
        try { _byPtr.Remove(bc.Pointer); }
        catch { }
    }

    /// <summary>
    /// Runs before the game's click handler: a click on one of our clones plays the game's click
    /// sound and runs the mod's action instead of the cloned button's own.
    /// </summary>
    private static void OnClick(HookArgs a)
    {
        if (!a.IsMainThread) return;
        var bc = a.InstanceAs<ButtonController>();
        if (bc == null || !_byPtr.TryGetValue(bc.Pointer, out var b)) return;
        a.SkipOriginal();
        if (b.IsRemoved || !b.Interactable) return;
        PlayClick(bc);
        var click = b.OnClick;
        if (click == null) return;
        b.Site ??= b.Owner.Site("Menu button " + b.Id);
        b.Site.Invoke(click);
    }

    // The game's own button click sound, replicated.
    private static void PlayClick(ButtonController bc)
    {
        try
        {
            // The sound plays only for buttons that use the generic audio set.
            if (!bc.useGenericAudioSounds) return;
            var ac = AudioController.Instance;
            var controls = AudioControls.Instance;
            if (ac == null || controls == null) return;
            // Directional buttons use the forward sound, matching the game's own buttons.
            var preset = bc.buttonType == ButtonController.ButtonAudioType.Directional ? controls.mainButtonForward : controls.mainButton;
            if (preset == null) return;
            // A failed lookup stays null, so it is retried on every click.
            _play2D ??= Sod.Reflect.Method(typeof(AudioController), "Play2DSound", new[] { "eventPreset" });
            if (_play2D != null) Sod.Reflect.Invoke(ac, _play2D, new Dictionary<string, object> { ["eventPreset"] = preset, ["volumeOverride"] = 1f });
        }
        catch { }
    }
    private static System.Reflection.MethodInfo? _play2D;
}
