/*
 * Builds a design's node tree into live widgets under a transparent holder panel and keeps them in
 * step with the design's state tables. Each widget with an id is registered in Elements. Apply
 * then pushes the stored Texts, Values, OptionSets, Shown and Enabled entries onto it, and
 * ReadValue reads its current value back. Widget callbacks report named events ("click", "submit",
 * "typing", "toggle", "slide", "pick") through Fire. Build runs on the main thread. Teardown drops
 * the widgets, and only a final teardown also releases input capture and the canvas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UiAnchor = SodApi.UiAnchor;
using UnityEngine;
using UnityEngine.UI;

namespace SodApi;

/// <summary>An open design: an <see cref="OverlayCanvas"/> with the laid-out nodes inside, and the handles
/// the click/bind infrastructure calls back through.</summary>
public sealed class UiView : DesignView
{
    /// <summary>
    /// Container the holder is created under; Build checks it is still alive before building
    /// anything.
    /// </summary>
    private readonly RectTransform _parent;
    /// <summary>
    /// Null before a successful Build and after Teardown; while it is null, Visible reads false and
    /// ignores writes.
    /// </summary>
    private UiPanel _holder;
    /// <summary>
    /// Input-capture handle held while a modal design is shown; it is null when not held, so
    /// Capture never acquires a second one.
    /// </summary>
    private IDisposable _capture;
    /// <summary>
    /// Set while Apply refills a list, so a nested Apply on the same list during the refill does
    /// not clear and refill it again.
    /// </summary>
    private bool _filling;

    internal UiView(UiDesign design, RectTransform parent, OverlayCanvas own) : base(design)
    {
        _parent = parent;
        Canvas = own;
    }

    /// <summary>The overlay that holds the design: its Key, Layer, Transform, and Destroy.</summary>
    public OverlayCanvas? Canvas { get; }

    /// <summary>Shows or hides the whole design. Modal designs also capture their input while shown.</summary>
    public bool Visible
    {
        get => _holder is not null && _holder.Visible;
        set
        {
            if (_holder is null) return;
            _holder.Visible = value;
            // Hiding a design always releases its capture; showing it acquires one only when the
            // design is modal.
            Capture(value && Design.Modal);
        }
    }

    /// <summary>The element with the id, or null.</summary>
    public T? Get<T>(string id) where T : UiWidget =>
        id is not null && Elements.TryGetValue(id, out var o) ? o as T : null;

    /// <summary>A named button, or null.</summary>
    public UiButton? Button(string id) => Get<UiButton>(id);
    /// <summary>A named label, or null.</summary>
    public UiLabel? Label(string id) => Get<UiLabel>(id);
    /// <summary>A named panel, or null.</summary>
    public UiPanel? Panel(string id) => Get<UiPanel>(id);
    /// <summary>A named window, or null.</summary>
    public UiWindow? Window(string id) => Get<UiWindow>(id);
    /// <summary>A named list, or null.</summary>
    public UiScrollList? List(string id) => Get<UiScrollList>(id);

    /// <summary>
    /// Acquires only when asked, none is held yet and a canvas exists. Releasing clears the field
    /// before Dispose, so an exception from Dispose, which is swallowed, still leaves the view able
    /// to acquire again.
    /// </summary>
    private void Capture(bool on)
    {
        if (on && _capture is null && Canvas is not null)
            _capture = CaptureService.Acquire(Mod, "UI design " + Design.Name,
                true, true, true, false, true);
        else if (!on && _capture is { } c)
        {
            _capture = null;
            try { c.Dispose(); } catch { }
        }
    }

    internal override void Build()
    {
        // Off the main thread, Build queues itself on the main-thread queue and returns without
        // touching any Unity objects.
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Mod, Build); return; }
        // A destroyed parent marks the view closed and builds nothing.
        if (!_parent.IsAlive()) { IsOpen = false; return; }
        _holder = WidgetFactory.Panel(Mod, _parent, Color.clear);
        _holder.GameObject.name = "Design:" + Design.Name;
        // With raycasting off on the root, clicks between widgets reach the game.
        _holder.Image.raycastTarget = false;                  // the root never blocks the game on its own
        // Gives the holder the full extent of the parent, 0 to 1 on both axes, so top-level nodes
        // are placed against the whole parent.
        PcLayout.Place(_holder.Rect, 0f, 0f, 1f, 1f);

        // The root node itself is represented by the holder; only its children become widgets, and
        // only they may use edge anchors.
        foreach (var child in Design.Root.Children)
            Make(child, _holder.Rect, top: true);
        // Capture comes after the widgets exist, matching what Visible does when it is set later.
        Capture(Design.Modal);
    }

    internal override void Teardown(bool final)
    {
        // Open dropdowns are closed and text fields blurred while Elements still holds them; after
        // Clear the view has no handle on them.
        WidgetInput.CloseDropdowns();
        foreach (var e in Elements.Values)
            if (e is UiTextField tf) tf.Blur();
        Elements.Clear();
        _holder?.Destroy();
        _holder = null;
        // A non-final teardown keeps the capture and the canvas, so a later Build reuses them
        // instead of acquiring again.
        if (final) { Capture(false); Canvas?.Destroy(); }
    }

    /// <summary>
    /// Creates one widget for the node, places it, registers it under its id, and recurses into its
    /// content area. Unknown types create nothing, and their children are skipped as well.
    /// </summary>
    private void Make(DesignNode n, RectTransform parent, bool top)
    {
        var mod = Mod;
        UiWidget? w = null;
        RectTransform? pane = null;
        string? id = n.Id;
        // Both are nullable; null leaves the factory's default colour in place.
        var col = ParseColor(n.Color);
        var txt = ParseColor(n.TextColor);
        // translated text first, then the fixed string
        LocalizedText? label = id is not null && Texts.TryGetValue(id, out var loc) ? loc : n.Text;

        switch (n.Type)
        {
            case "panel":
                var panel = WidgetFactory.Panel(mod, parent, col);
                w = panel; pane = panel.Rect;
                break;
            case "window":
                // The title comes from the translated text first, then Title, then Text, then an
                // empty string.
                LocalizedText title = id is not null && Texts.TryGetValue(id, out var loc2) ? loc2 : n.Title ?? n.Text ?? "";
                var win = WidgetFactory.Window(mod, parent, title, n.Close, n.Size ?? 22f);
                // A colour with zero alpha leaves the frame's default colour.
                if (col.HasValue && col.Value.a > 0f) win.Frame.Color = col.Value;
                if (txt.HasValue) win.Title.Color = txt.Value;
                // The close event id, e.g. window "opts" gives "opts/close"; an unnamed window in
                // design "Main" gives "Main/close".
                string? cid = (id ?? Design.Name) + "/close";
                // A registered close handler receives the click; without one, the close button
                // closes the view.
                win.OnClose = () => { if (HasClick(cid!)) Fire(cid!, "click"); else Close(); };
                w = win; pane = win.Content.Rect;
                // Registering the title lets Apply set it as a label under "opts/title".
                if (id is not null) Elements[id + "/title"] = win.Title;
                break;
            case "label":
            case "text":
                // "text" defaults to top-left alignment and size 16; "label" defaults to left
                // alignment and size 18.
                var align = AlignOf(n.Align, n.Type == "text" ? UiAnchor.TopLeft : UiAnchor.Left);
                var lbl = WidgetFactory.Label(mod, parent, label ?? "", n.Size ?? (n.Type == "text" ? 16f : 18f), align, n.Type == "text");
                if (n.Bold == true) lbl.Bold = true;
                // TextColor wins; Color colours the label only when TextColor is absent.
                if (txt.HasValue || col.HasValue) lbl.Color = txt ?? col!.Value;
                w = lbl;
                break;
            case "button":
            case "icon":
                string? action = n.Action;
                var btn = WidgetFactory.Button(mod, parent, label ?? "");
                if (n.Size.HasValue) btn.Text.FontSize = n.Size.Value;
                if (col.HasValue) btn.NormalColor = col.Value;
                if (txt.HasValue) btn.Text.Color = txt.Value;
                var sprite = SpriteOf(n.Sprite);
                if (sprite != null)
                {
                    var pic = WidgetFactory.Picture(mod, btn.Rect, sprite, Color.white);     // an icon on a button
                    var pr = pic.Rect;
                    if (n.Type == "icon")
                    {
                        // For an icon, the picture fills 15–85% of the width and 30–95% of the
                        // height, and the caption shrinks to the bottom 30%.
                        pr.anchorMin = new Vector2(0.15f, 0.3f); pr.anchorMax = new Vector2(0.85f, 0.95f);
                        pr.offsetMin = pr.offsetMax = Vector2.zero;
                        var tr = btn.Text.Rect; tr.anchorMin = Vector2.zero; tr.anchorMax = new Vector2(1f, 0.3f);
                        tr.offsetMin = tr.offsetMax = Vector2.zero;
                    }
                    else
                    {
                        // Otherwise the picture is pinned to the left edge, inset 6 px and 4 px
                        // top and bottom. Its width is the button height minus 8, at least 16: a
                        // 40 px button gives 32, a 20 px button gives 16. The height is read
                        // before PlaceIt runs.
                        pr.anchorMin = new Vector2(0f, 0f); pr.anchorMax = new Vector2(0f, 1f); pr.pivot = new Vector2(0f, 0.5f);
                        pr.offsetMin = new Vector2(6f, 4f); pr.offsetMax = new Vector2(6f, -4f);
                        pr.sizeDelta = new Vector2(Math.Max(16f, btn.Rect.rect.height - 8f), pr.sizeDelta.y);
                    }
                }
                // A registered click handler wins. Without one, an action of "close" in any case
                // closes the view; any other action does nothing.
                btn.OnClick = () => { if (HasClick(id!)) Fire(id!, "click"); else if (string.Equals(action, "close", StringComparison.OrdinalIgnoreCase)) Close(); };
                w = btn;
                break;
            case "field":
                var field = WidgetFactory.TextField(mod, parent, n.ValueStr ?? "", (LocalizedText)n.Placeholder);
                if (n.Size.HasValue) field.Label.FontSize = n.Size.Value;
                field.OnSubmit = s => Fire(id!, "submit", s);
                field.OnChanged = s => Fire(id!, "typing", s);
                w = field;
                break;
            case "checkbox":
                var box = WidgetFactory.Checkbox(mod, parent, label ?? "", n.ValueBool == true);
                if (n.Size.HasValue) box.Text.FontSize = n.Size.Value;
                if (txt.HasValue) box.Text.Color = txt.Value;
                box.OnChanged = v => Fire(id!, "toggle", v);
                w = box;
                break;
            case "slider":
                // Without a value, the slider starts at Min.
                var slider = WidgetFactory.Slider(mod, parent, n.Min, n.Max, n.ValueNum ?? n.Min);
                slider.Step = n.Step;
                slider.Format = n.Format;
                slider.OnChanged = v => Fire(id!, "slide", v);
                w = slider;
                break;
            case "dropdown":
                // A missing option list becomes empty, and the initial index is ValueNum
                // truncated, or 0.
                var drop = WidgetFactory.Dropdown(mod, parent, n.Options ?? new(), (int)(n.ValueNum ?? 0));
                if (n.Size.HasValue) drop.Head.Text.FontSize = n.Size.Value;
                drop.OnChanged = i => Fire(id!, "pick", i);
                w = drop;
                break;
            case "list":
                var list = WidgetFactory.ScrollList(mod, parent, 4f, 6f);
                // The background is added only for a visible colour, and it does not catch clicks.
                if (col.HasValue && col.Value.a > 0f) { var bg = list.GameObject.AddComponent<Image>(); bg.color = col.Value; bg.raycastTarget = false; }
                w = list;
                // Rows are filled before registration; the Apply that follows refills them only if
                // OptionSets holds rows for this id.
                FillList(list, n);
                break;
            case "progress":
                w = WidgetFactory.ProgressBar(mod, parent, n.ValueNum ?? 0f, col ?? UiColors.Accent);
                if (label is not null) ((UiProgressBar)w).Label = label;
                break;
            case "image":
                var sp = SpriteOf(n.Sprite);
                // Without a sprite, the picture is fully transparent.
                w = WidgetFactory.Picture(mod, parent, sp, sp != null ? col ?? Color.white : Color.clear);
                break;
        }
        if (w is null) return;
        PlaceIt(w, n, top);
        // The node's flags apply first; the Apply that follows overrides them with any stored
        // Shown or Enabled entry.
        if (!n.Visible) w.Visible = false;
        if (!n.Enabled) SetEnabledOn(w, false);
        if (id is not null) { Elements[id] = w; Apply(id); }
        // Only panels and windows set a pane, so children of other types are ignored.
        if (n.Children is not null && pane != null)
            foreach (var c in n.Children)
                Make(c, pane, false);
    }

    private void FillList(UiScrollList l, DesignNode n)
    {
        string? id = n.Id;
        // Rows stored for this id replace the node's own rows.
        var rows = id is not null && OptionSets.TryGetValue(id, out var o) ? o : n.Rows;
        if (rows is null) return;
        // A RowHeight of 1 or less means 32.
        float h = n.RowHeight > 1f ? n.RowHeight : 32f;
        bool clickable = n.Action is not null || (id is not null && HasRowClicks(id));
        for (int i = 0; i < rows.Count; i++)
        {
            // The loop variable is shared across iterations, so each row's closure keeps its own
            // copy of the index.
            int idx = i;
            if (clickable)
                l.AddButton(rows[i], () => { if (id is null) return; Values[id] = idx; Fire(id + "#" + idx, "click"); Fire(id, "click"); }, h);
            else
                l.AddLabel(rows[i], h, n.Size ?? 17f);
        }
    }

    private bool HasRowClicks(string id)
    {
        if (Clicks.ContainsKey(id)) return true;
        // Ordinal prefix match: a handler on "inv#3" makes every row of "inv" clickable.
        foreach (var k in Clicks.Keys) if (k.StartsWith(id + "#", StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>The index of the last-clicked row of a list, or -1.</summary>
    public int ClickedRow(string listId) =>
        listId is not null && Values.TryGetValue(listId, out var v) && v is int i ? i : -1;

    private static void PlaceIt(UiWidget w, DesignNode n, bool top)
    {
        // Edge anchors count only for top-level nodes, parsed case-insensitively. Fill or an
        // unrecognised name falls back to fractional placement. Y is negated so positive values
        // move down.
        if (top && !string.IsNullOrEmpty(n.Anchor) && Enum.TryParse<UiAnchor>(n.Anchor, ignoreCase: true, out var a)
            && a != UiAnchor.Fill)
            UiLayout.Place(w, a, n.X, -n.Y, n.W, n.H);             // at an edge, grown down and inward
        else
            UiLayout.Frac(w, n.X, n.Y, n.W, n.H);                 // a fraction of the parent
    }

    /// <summary>
    /// Known words map directly, and "top" means TopLeft. Any other text is tried as an anchor
    /// name, and failing that the default is used.
    /// </summary>
    private static UiAnchor AlignOf(string? s, UiAnchor dflt) => (s ?? "").ToLowerInvariant() switch
    {
        "left" => UiAnchor.Left, "center" or "centre" => UiAnchor.Center, "right" => UiAnchor.Right,
        "top" => UiAnchor.TopLeft, _ => Enum.TryParse<UiAnchor>(s ?? "", true, out var a) ? a : dflt,
    };

    /// <summary>
    /// Only buttons, checkboxes, sliders and dropdowns react; the slider also repaints to show its
    /// new state.
    /// </summary>
    private static void SetEnabledOn(UiWidget w, bool on)
    {
        switch (w)
        {
            case UiButton b: b.Interactable = on; break;
            case UiCheckbox c: c.Interactable = on; break;
            case UiSlider sl: sl.Interactable = on; sl.Repaint(); break;
            case UiDropdown d: d.Interactable = on; break;
        }
    }

    // ----- reading and writing (used by the C ABI and by Bind/Apply) -----

    internal override object? ReadValue(string id)
    {
        // Without a widget, the stored value is returned; a null id is looked up as the empty
        // string.
        if (id is null || !Elements.TryGetValue(id, out var e))
            return Values.TryGetValue(id ?? "", out var v) ? v : null;        // a list with no widget
        return e switch
        {
            UiTextField tf => tf.Value,
            UiCheckbox cb => cb.Value,
            UiSlider sl => sl.Value,
            UiDropdown d => d.SelectedIndex,
            UiProgressBar pb => pb.Value,
            UiScrollList => Values.TryGetValue(id, out var rv) ? rv : null,
            _ => null,
        };
    }

    internal override void Bind(string id)
    {
        // a list's rows live on the design: when they change, the list has to be laid out again, not merely redrawn
        if (id is not null && Elements.TryGetValue(id, out var e) && e is UiScrollList)
        { Rebuild(); return; }
        // Row ids have the form "list#n": "inv#2" rebuilds when "inv" is a list. A leading "#"
        // gives at = 0 and is ignored.
        int at = id?.IndexOf('#') ?? -1;
        if (at > 0 && Elements.TryGetValue(id![..at], out var parent) && parent is UiScrollList)
            Rebuild();
    }

    /// <summary>
    /// Order: text, then value, then options, then visibility and enabled state, so stored
    /// visibility and enabled state override the node's flags.
    /// </summary>
    internal override void Apply(string id)
    {
        if (id is null || !Elements.TryGetValue(id, out var e)) return;
        var w = e as UiWidget;
        if (Texts.TryGetValue(id, out var text))
            switch (e)
            {
                case UiLabel l: l.Text = text; break;
                case UiButton b: b.Label = text; break;
                case UiCheckbox cb: cb.Label = text; break;
                case UiTextField tf: tf.Placeholder = text; break;
                case UiProgressBar pb: pb.Label = text; break;
                case UiWindow win: win.Title.Text = text; break;
            }
        if (Values.TryGetValue(id, out var v) && v is not null)
            try
            {
                switch (e)
                {
                    // Conversions use the invariant culture. A failed conversion is swallowed, so
                    // the widget keeps its value and the rest of Apply still runs.
                    case UiTextField tf: tf.Value = Convert.ToString(v, CultureInfo.InvariantCulture); break;
                    case UiCheckbox cb: cb.Value = Convert.ToBoolean(v, CultureInfo.InvariantCulture); break;
                    case UiSlider sl: sl.Value = Convert.ToSingle(v, CultureInfo.InvariantCulture); break;
                    case UiDropdown d: d.SelectedIndex = Convert.ToInt32(v, CultureInfo.InvariantCulture); break;
                    case UiProgressBar pb: pb.Value = Convert.ToSingle(v, CultureInfo.InvariantCulture); break;
                }
            }
            catch { }
        if (OptionSets.TryGetValue(id, out var opts))
            switch (e)
            {
                // Options are compared by reference, so a new list of equal texts still resets the
                // dropdown.
                case UiDropdown d: if (!SameOptions(d.Options, opts)) d.SetOptions(opts); break;
                case UiScrollList l:
                    if (!_filling)
                    {
                        _filling = true;
                        // The design's node supplies row height, size and action. If it is not
                        // found, a bare list node is used, so rows are 32 high and clickable only
                        // when row handlers exist.
                        try { l.Clear(); FillList(l, NodeOf(Design.Root, id) ?? new DesignNode { Type = "list", Id = id }); }
                        finally { _filling = false; }
                    }
                    break;
            }
        if (w is not null && Shown.TryGetValue(id, out var s)) w.Visible = s;
        if (w is not null && Enabled.TryGetValue(id, out var en)) SetEnabledOn(w, en);
    }

    private static bool SameOptions(IReadOnlyList<LocalizedText> a, List<LocalizedText> b)
    {
        // Lists with a different count, or with any element that is not the same object, differ.
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++) if (!ReferenceEquals(a[i], b[i])) return false;
        return true;
    }

    /// <summary>
    /// Depth-first search in node order; the first node whose Id matches is returned, or null.
    /// </summary>
    internal static DesignNode? NodeOf(DesignNode n, string id)
    {
        if (n.Id == id) return n;
        if (n.Children is not null)
            foreach (var c in n.Children)
                if (NodeOf(c, id) is { } f) return f;
        return null;
    }
}
