/*
 * Renders a UiDesign tree onto a computer screen's root panel as Pc widgets. Each node with an id
 * is registered in Elements, so Apply can later push texts, values, option sets, visibility and
 * enabled state onto it. Build creates one transparent full-size holder and recurses through Make.
 * Teardown closes dropdowns, blurs text fields, clears Elements and destroys the holder, so the
 * next Build starts empty. Widget callbacks go through Fire with a per-kind event name, and list
 * row clicks store the row index in Values before firing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace SodApi;

public sealed class PcView : DesignView
{
    private readonly ComputerScreen _screen;
    /// <summary>
    /// Parent of every built widget; destroying it in Teardown removes the whole view from the
    /// screen.
    /// </summary>
    private PcPanel? _holder;

    internal PcView(UiDesign design, ComputerScreen screen) : base(design)
    {
        _screen = screen;
    }

    /// <summary>
    /// The PC app surface this view is shown on.
    /// </summary>
    public ComputerScreen Screen => _screen;

    /// <summary>
    /// A control by id, cast to <typeparamref name="T"/>; null if absent or of
    /// another kind. Use the typed getters for the common kinds.
    /// </summary>
    public T? Get<T>(string id) where T : PcWidget =>
        id != null && Elements.TryGetValue(id, out object? widget) && widget is T typed ? typed : null;

    public PcButton? Button(string id) => Get<PcButton>(id);

    public PcLabel? Label(string id) => Get<PcLabel>(id);

    public PcPanel? Panel(string id) => Get<PcPanel>(id);

    public PcList? List(string id) => Get<PcList>(id);

    internal override void Build()
    {
        // With the screen closed or rootless, the view is marked not open and nothing is built.
        if (!_screen.IsOpen || _screen.Root == null)
        {
            IsOpen = false;
            return;
        }

        _holder = _screen.Root.Panel(0f, 0f, 1f, 1f, Color.clear);
        foreach (DesignNode child in Design.Root.Children)
            Make(child, _holder);

        _screen.ApplyCursor();
    }

    internal override void Teardown(bool final)
    {
        _screen.CloseDropdowns();

        foreach (object widget in Elements.Values)
            (widget as PcTextField)?.Blur();

        // After this, Apply finds no widgets and ReadValue falls back to Values until the next
        // Build.
        Elements.Clear();
        _holder?.Destroy();
        _holder = null;
    }

    private void Make(DesignNode n, PcPanel parent)
    {
        ComputerScreen s = _screen;
        PcWidget? made = null;
        PcPanel? childParent = null;

        string? id = n.Id;
        Color? color = DesignView.ParseColor(n.Color, true);
        Color? textColor = DesignView.ParseColor(n.TextColor, true);
        // A text registered for this id in Texts takes precedence over the design's text; window
        // titles follow the same rule.
        LocalizedText text = id != null && Texts.TryGetValue(id, out LocalizedText overridden) ? overridden : n.Text;
        // Default size for buttons, fields, checkboxes, dropdowns and lists; labels (9), text (8)
        // and icons (7) use their own fallbacks.
        float size = n.Size ?? 8f;

        switch (n.Type)
        {
            case "panel":
                // Only panels and windows set childParent, so children under any other node type
                // are never built.
                made = childParent = parent.Panel(n.X, n.Y, n.W, n.H, color ?? PcColors.Panel);
                break;

            case "window":
                PcWindow win = PcLayout.Placed(PcFactory.Window(s, parent.Rect,
                    (id != null && Texts.TryGetValue(id, out LocalizedText wt) ? wt : n.Title ?? n.Text) ?? "",
                    n.Close), n.X, n.Y, n.W, n.H);
                if (color.HasValue)
                    win.Color = color.Value;
                made = win;
                childParent = win.Content;
                if (id != null)
                    Elements[id + "/title"] = win.Title;
                break;

            case "label":
            case "text":
                PcLabel lbl = n.Type == "text"
                    ? parent.Text(text ?? "", n.X, n.Y, n.W, n.H, n.Size ?? 8f)
                    : parent.Label(text ?? "", n.X, n.Y, n.W, n.H, n.Size ?? 9f, AlignOf(n.Align));
                if (n.Bold == true)
                    lbl.Native.fontStyle = TMPro.FontStyles.Bold;
                // Text color takes precedence over color; color alone also tints the label text.
                if (textColor.HasValue || color.HasValue)
                    lbl.Color = textColor ?? color!.Value;
                made = lbl;
                break;

            case "button":
            case "icon":
                string? action = n.Action;
                // On click, a registered click handler for the id comes first; otherwise the
                // action "close" closes the screen, and "open:notes" opens the app "notes".
                Action click = () =>
                {
                    if (HasClick(id!))
                        Fire(id!, "click");
                    else if (string.Equals(action, "close", StringComparison.OrdinalIgnoreCase))
                        s.Close();
                    else if (action != null && action.StartsWith("open:", StringComparison.OrdinalIgnoreCase))
                        s.OpenApp(action.Substring(5));
                };

                PcButton btn = n.Type == "icon"
                    ? parent.IconButton(SpriteOf(n.Sprite) ?? DefaultIcon()!, text ?? "", click,
                        n.X, n.Y, n.W, n.H, n.Size ?? 7f)
                    : parent.Button(text ?? "", click, n.X, n.Y, n.W, n.H, size);

                if (color.HasValue)
                    btn.NormalColor = color.Value;
                if (textColor.HasValue)
                    btn.Caption.Color = textColor.Value;

                made = btn;
                break;

            case "field":
                // Submitting fires "submit" and each edit fires "typing"; checkboxes, sliders and
                // dropdowns fire "toggle", "slide" and "pick".
                PcTextField field = parent.TextField(n.ValueStr ?? "", n.Placeholder,
                    v => Fire(id!, "submit", v), n.X, n.Y, n.W, n.H, size);
                field.OnChanged = v => Fire(id!, "typing", v);
                made = field;
                break;

            case "checkbox":
                made = parent.Checkbox(text ?? "", n.ValueBool == true, v => Fire(id!, "toggle", v),
                    n.X, n.Y, n.W, n.H, size);
                break;

            case "slider":
                // The slider starts at ValueNum, or at Min when the design gives no value.
                PcSlider slider = parent.Slider(n.Min, n.Max,
                    n.ValueNum ?? n.Min, v => Fire(id!, "slide", v), n.X, n.Y, n.W, n.H);
                slider.Step = n.Step;
                slider.Format = n.Format;
                made = slider;
                break;

            case "dropdown":
                made = parent.Dropdown(n.Options ?? new List<LocalizedText>(),
                    (int)(n.ValueNum ?? 0), v => Fire(id!, "pick", v), n.X, n.Y, n.W, n.H, size);
                break;

            case "list":
                PcList list = parent.List(n.X, n.Y, n.W, n.H,
                    n.RowHeight > 0f && n.RowHeight <= 1f ? n.RowHeight : 0.1f, size);
                made = list;
                FillList(list, n);
                break;

            case "progress":
                made = parent.ProgressBar(n.ValueNum ?? 0f, n.X, n.Y, n.W, n.H, color);
                break;

            case "image":
                Sprite? sprite = SpriteOf(n.Sprite);
                made = parent.Image(sprite, n.X, n.Y, n.W, n.H,
                    sprite == null ? Color.clear : color);
                break;
        }

        // Unknown node types produce nothing, and their whole subtree is skipped.
        if (made == null)
            return;

        if (!n.Visible)
            made.Visible = false;
        if (!n.Enabled)
            SetEnabledOn(made, false);

        if (id != null)
        {
            Elements[id] = made;
            // Applied straight after registration, so texts, values and states set before Build
            // reach the new widget.
            Apply(id);
        }

        if (n.Children != null && childParent != null)
            foreach (DesignNode child in n.Children)
                Make(child, childParent);
    }

    private void FillList(PcList l, DesignNode n)
    {
        string? id = n.Id;
        // Rows registered for the id in OptionSets replace the design's rows.
        List<LocalizedText>? rows = id != null && OptionSets.TryGetValue(id, out List<LocalizedText>? overridden) ? overridden : n.Rows;
        if (rows == null)
            return;

        // Rows get click callbacks if the node has any action, or if a handler exists for the id
        // or for any "id#n"; this is decided once per fill.
        bool rowClicks = n.Action != null || (id != null && HasRowClicks(id));
        for (int i = 0; i < rows.Count; i++)
        {
            // Copied so that each closure keeps its own row index instead of the loop variable.
            int idx = i;
            if (rowClicks)
                l.Add(rows[i], () =>
                {
                    // The index is stored before firing, so ClickedRow returns this row inside the
                    // handlers; the row-specific "list#2" fires before the list-wide "list".
                    if (id != null)
                        Values[id] = idx;
                    Fire(id + "#" + idx, "click");
                    Fire(id!, "click");
                });
            else
                l.Add(rows[i], null);
        }
    }

    private bool HasRowClicks(string id)
    {
        if (Clicks.ContainsKey(id))
            return true;
        foreach (string key in Clicks.Keys)
            if (key.StartsWith(id + "#", StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>Index of the last clicked row of a list; -1 if none.</summary>
    public int ClickedRow(string listId) =>
        listId != null && Values.TryGetValue(listId, out object? v) && v is int i ? i : -1;

    /// <summary>An app icon of this device, for callers without one.</summary>
    private Sprite? DefaultIcon()
    {
        // Any exception while walking the native chain is swallowed and null is returned.
        try
        {
            Il2CppSystem.Collections.Generic.List<CruncherAppPreset>? apps =
                _screen.Computer.Native?.ic?.interactable?.preset?.additionalApps;
            if (apps != null)
                foreach (CruncherAppPreset app in apps)
                    if (app != null && app.desktopIcon != null)
                        return app.desktopIcon;
        }
        catch
        {
        }

        return null;
    }

    private static TMPro.TextAlignmentOptions AlignOf(string? s) => (s ?? "").ToLowerInvariant() switch
    {
        "center" or "centre" => TMPro.TextAlignmentOptions.Center,
        "right" => TMPro.TextAlignmentOptions.Right,
        _ => TMPro.TextAlignmentOptions.Left
    };

    /// <summary>
    /// Only buttons, checkboxes, sliders and dropdowns can be disabled; other widgets are left as
    /// they are.
    /// </summary>
    private static void SetEnabledOn(PcWidget w, bool on)
    {
        switch (w)
        {
            case PcButton b: b.Enabled = on; break;
            case PcCheckbox c: c.Enabled = on; break;
            case PcSlider s: s.Enabled = on; s.Repaint(); break;
            case PcDropdown d: d.Head.Enabled = on; break;
        }
    }

    internal override object ReadValue(string id)
    {
        // For a null id (looked up as "") or an id with no widget, the stored value is returned,
        // or null.
        if (id == null || !Elements.TryGetValue(id, out object? o))
            return Values.TryGetValue(id ?? "", out object? raw) ? raw : null!;

        return o switch
        {
            PcTextField f => f.Value,
            PcCheckbox c => c.Value,
            PcSlider s => s.Value,
            PcDropdown d => d.SelectedIndex,
            PcProgressBar p => p.Value,
            PcList => Values.TryGetValue(id, out object? raw) ? raw : null!,
            _ => null!
        };
    }

    internal override void Bind(string id)
    {
        if (id == null)
            return;

        // "list#3" is cut to "list"; a leading '#' keeps the whole id. A matching list causes a
        // full Rebuild, because FillList decides row clickability only when it fills.
        int hash = id.IndexOf('#');
        string listId = hash > 0 ? id.Substring(0, hash) : id;
        if (Elements.TryGetValue(listId, out object? o) && o is PcList)
            Rebuild();
    }

    internal override void Apply(string id)
    {
        if (id == null || !Elements.TryGetValue(id, out object? o))
            return;

        PcWidget? w = o as PcWidget;

        if (Texts.TryGetValue(id, out LocalizedText lt))
            switch (o)
            {
                case PcLabel l: l.Text = lt; break;
                case PcButton b: b.Label = lt; break;
                case PcCheckbox c: c.Label = lt; break;
                case PcTextField f: f.Placeholder = lt; f.Value = f.Value; break;
                case PcWindow win: win.Title.Text = lt; break;
            }

        // Failed conversions, such as text that is not a number for a slider, are swallowed and
        // leave the widget unchanged.
        if (Values.TryGetValue(id, out object? v) && v != null)
            try
            {
                switch (o)
                {
                    case PcTextField f:
                        f.Value = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)!;
                        break;
                    case PcCheckbox c:
                        c.Value = Convert.ToBoolean(v, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case PcSlider s:
                        s.Value = Convert.ToSingle(v, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case PcDropdown d:
                        d.SelectedIndex = Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case PcProgressBar p:
                        p.Value = Convert.ToSingle(v, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                }
            }
            catch
            {
            }

        if (OptionSets.TryGetValue(id, out List<LocalizedText>? set))
            switch (o)
            {
                case PcDropdown d:
                    d.SetOptions(set);
                    break;
                case PcList l:
                    l.Clear();
                    // same node, new rows
                    PcList l2 = l;
                    // The design node supplies the list's action; if no node has this id, a bare
                    // list node is used, so only registered handlers decide whether rows are
                    // clickable.
                    DesignNode n = UiView.NodeOf(Design.Root, id) ?? new DesignNode { Type = "list", Id = id };
                    FillList(l2, n);
                    break;
            }

        // Visibility and enabled state are applied last, after texts, values and options.
        if (w != null && Shown.TryGetValue(id, out bool sv))
            w.Visible = sv;
        if (w != null && Enabled.TryGetValue(id, out bool ev))
            SetEnabledOn(w, ev);
    }
}
