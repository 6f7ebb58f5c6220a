using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace SodApi;

// Widget factories that build native Unity UI and wrap it in type-safe mod-facing handles. Every widget is
// created as a child of the given container; anchors and sizing come from UiLayout.
internal static class WidgetFactory {
    // A clickable toggle: a box with a pink check mark and a text label beside it. A transparent button
    // covering the whole row toggles it.
    internal static UiCheckbox Checkbox(ModContext mod, RectTransform parent, LocalizedText label, bool value, Action<bool> onChanged = null) {
        // Every part of the checkbox hangs off this row node, so removing it removes the whole
        // widget.
        var row = Node("Checkbox", parent);
        var rowRt = row.GetComponent<RectTransform>();

        // The clickable element fills the row; its own art is hidden so only the hover/press tint shows.
        var button = WidgetFactory.Button(mod, rowRt, (LocalizedText)"", null);
        // The button spans the full row, so clicking the label toggles the box as well.
        UiLayout.Fill(button, 0f);
        button.NormalColor = Color.clear;
        button.HoverColor = new Color(1f, 1f, 1f, 0.06f);
        button.PressedColor = new Color(1f, 1f, 1f, 0.10f);
        button.DisabledColor = Color.clear;
        // Remove the button's frame art (the box below depicts the state).
        try { if (button.Frame.IsAlive()) button.Frame.gameObject.SetActive(false); if (button.Background.IsAlive()) button.Background.sprite = null; } catch { }
        button.Frame = null;  // nothing left to restyle

        // The box sits at the row's left edge, drawn with the skin's inner frame when available.
        var box = Node("Box", rowRt);
        var fRt = box.GetComponent<RectTransform>();
        fRt.pivot = new Vector2(0f, 0.5f);
        fRt.anchorMax = new Vector2(0f, 0.5f);
        fRt.anchorMin = new Vector2(0f, 0.5f);
        // The box is 20 px square, 4 px in from the left edge, so it covers x = 4 to 24.
        fRt.anchoredPosition = new Vector2(4f, 0f); fRt.sizeDelta = new Vector2(20f, 20f);
        var fIcon = box.AddComponent<Image>();
        fIcon.raycastTarget = false;
        if (UiSkin.Ready && UiSkin.InnerFrame.IsAlive()) { fIcon.sprite = UiSkin.InnerFrame; fIcon.type = Image.Type.Sliced; }

        // The mark hangs off the box.
        var mark = Node("Mark", fRt);
        var mRt = mark.GetComponent<RectTransform>();
        mRt.anchorMin = Vector2.zero; mRt.anchorMax = Vector2.one;
        // A 4 px inset on each side leaves a 12 px square mark inside the 20 px box.
        mRt.offsetMin = new Vector2(4f, 4f); mRt.offsetMax = new Vector2(-4f, -4f);
        var mIcon = mark.AddComponent<Image>();
        mIcon.color = UiSkin.Pink;
        mIcon.raycastTarget = false;

        // The label sits after the box.
        var labelControl = Label(mod, rowRt, label, 17f, UiAnchor.Left, false);
        // A left inset of 32 px clears the box's right edge at 24 px with an 8 px gap.
        UiLayout.Fill(labelControl, 32f, 0f, 4f, 0f);

        // The button's click handler is bound only after this, because it belongs to the checkbox,
        // and the checkbox needs the button to exist first.
        var cb = new UiCheckbox(row, mod, button, fIcon, mIcon, labelControl) { OnChanged = onChanged };
        cb.Value = value;
        button.OnClick = cb.Toggle;
        button.Hover = cb.Repaint;
        cb.ApplyLayout();
        return cb;
    }

    // A horizontal float slider: a track with a fill and a knob, plus a readout to its right.
    internal static UiSlider Slider(ModContext mod, RectTransform parent, float min, float max, float value, Action<float> onChanged = null) {
        var sliderNode = Node("Slider", parent);
        var sliderRt = sliderNode.GetComponent<RectTransform>();

        var area = Node("Area", sliderRt);
        var areaRt = area.GetComponent<RectTransform>();

        var track = Node("Track", areaRt);
        var trackRt = track.GetComponent<RectTransform>();
        // The track spans the full width and is centred vertically, 8 px tall.
        trackRt.anchorMin = new Vector2(0f, 0.5f);
        trackRt.anchorMax = new Vector2(1f, 0.5f);
        trackRt.sizeDelta = new Vector2(0f, 8f);
        var trackImage = track.AddComponent<Image>();
        trackImage.color = new Color(0.03f, 0.04f, 0.05f, 0.9f);
        trackImage.raycastTarget = false;

        var fill = Node("Fill", trackRt);
        var fillRt = fill.GetComponent<RectTransform>();
        fillRt.anchorMin = Vector2.zero;
        // Both x anchors are 0, so the fill has zero width until anchorMax.x changes.
        fillRt.anchorMax = new Vector2(0f, 1f);
        fillRt.offsetMin = fillRt.offsetMax = Vector2.zero;
        var fillImage = fill.AddComponent<Image>();
        fillImage.color = UiColors.Accent;
        fillImage.raycastTarget = false;
        if (UiSkin.Ready) {
            if (UiSkin.BarBack.IsAlive()) { trackImage.sprite = UiSkin.BarBack; trackImage.type = Image.Type.Sliced; }
            if (UiSkin.BarFill.IsAlive()) { fillImage.sprite = UiSkin.BarFill; fillImage.type = Image.Type.Filled; }
        }

        var knob = Node("Knob", areaRt);
        var knobRt = knob.GetComponent<RectTransform>();
        // With a centred pivot, the knob's anchored position refers to its middle.
        knobRt.pivot = new Vector2(0.5f, 0.5f);
        knobRt.sizeDelta = new Vector2(10f, 22f);
        var knobImage = knob.AddComponent<Image>();
        knobImage.raycastTarget = false;
        if (UiSkin.Ready && UiSkin.Highlight.IsAlive()) { knobImage.sprite = UiSkin.Highlight; knobImage.type = Image.Type.Filled; }

        var readout = Label(mod, sliderRt, (LocalizedText)"", 16f, UiAnchor.Right, false);
        // The readout covers the whole slider node, right-aligned with a 4 px right inset.
        UiLayout.Fill(readout, 0f, 0f, 4f, 0f);

        // Initializers run in order, so Min and Max are already set when the Value setter runs.
        var s = new UiSlider(sliderNode, mod, areaRt, trackImage, fillImage, knobImage, readout) { OnChanged = onChanged, Min = min, Max = max, Value = value };
        s.Relayout(); s.ApplyLayout();
        OverlayService.EnableBlockingFor(parent);
        WidgetInput.Track(s);
        return s;
    }

    // A dropdown: a button showing the current selection, which opens or closes the list of options on click.
    internal static UiDropdown Dropdown(ModContext mod, RectTransform parent, System.Collections.Generic.IEnumerable<LocalizedText> options, int selected, Action<int> onChanged = null) {
        var root = Node("Dropdown", parent);
        var rootRt = root.GetComponent<RectTransform>();
        var button = Button(mod, rootRt, (LocalizedText)"", null);   // opens the list on click
        UiLayout.Fill(button, 0f);
        button.Text.Align = UiAnchor.Left;
        UiLayout.Fill(button.Text, 12f, 2f, 10f, 2f);
        var dd = new UiDropdown(root, mod, button) { OnChanged = onChanged };
        // Options are loaded before the index is set, so the index refers to this list.
        dd.SetOptions(options);
        dd.SelectedIndex = selected;
        button.OnClick = () => { if (dd.IsOpen) dd.Close(); else dd.Open(); };
        dd.ApplyLayout();
        return dd;
    }

    // A scroll list: a clipping viewport stretched over its slot, with a content list inside that scrolls.
    internal static UiScrollList ScrollList(ModContext mod, RectTransform parent, float spacing, float padding) {
        var node = Node("ScrollList", parent);
        var nodeRt = node.GetComponent<RectTransform>();

        // The clipping viewport: stretched to fill the node, masking the content so off-screen items don't
        // paint outside the slot.
        var viewport = Node("SodScrollViewport", nodeRt);
        var vpRt = viewport.GetComponent<RectTransform>();
        vpRt.anchorMin = Vector2.zero; vpRt.anchorMax = Vector2.one;
        vpRt.offsetMin = vpRt.offsetMax = Vector2.zero;
        // RectMask2D clips children to the viewport's rectangle, so items scrolled out of view are
        // not drawn.
        viewport.AddComponent<RectMask2D>();

        // The list is the viewport's child and scrolls inside it.
        var list = WidgetFactory.List(mod, vpRt, spacing, padding);
        list.FitHeight = false;   // the viewport sets the height

        var sl = new UiScrollList(node, mod, vpRt, list);
        sl.ApplyLayout();
        // Place runs after ApplyLayout, once the node's own layout is set.
        sl.Place();
        WidgetInput.Track(sl);
        return sl;
    }

    // A panel window: a panel with a bold accent title and an optional close button, plus a content panel
    // to fill with mod widgets (added via the returned UiWindow's content UiPanel).
    internal static UiWindow Window(ModContext mod, RectTransform parent, LocalizedText title, bool closeButton, float titleSize) {
        var root = Node("Window", parent);
        var rootRt = root.GetComponent<RectTransform>();
        var panel = Panel(mod, rootRt, null);
        UiLayout.Fill(panel, 0f);

        // A null title becomes empty text.
        var heading = Label(mod, rootRt, title ?? (LocalizedText)"", titleSize, UiAnchor.Left, false);
        heading.Bold = true; heading.Color = UiColors.Accent;
        var hr = heading.Rect;
        hr.anchorMin = new Vector2(0f, 1f);
        hr.anchorMax = new Vector2(1f, 1f);
        hr.pivot = new Vector2(0.5f, 1f);
        // The heading occupies the band from 6 to 44 px below the top. The right inset of 52 px
        // clears the close button, which ends 8 + 34 = 42 px from the right edge.
        hr.offsetMin = new Vector2(16f, -44f); hr.offsetMax = new Vector2(closeButton ? -52f : -16f, -6f);

        UiButton close = null;
        if (closeButton) {
            close = WidgetFactory.Button(mod, rootRt, (LocalizedText)"X", null);   // bound below to close the window
            UiLayout.Place(close, UiAnchor.TopRight, -8f, -8f, 34f, 30f);
            close.HoverColor = UiColors.Error;
        }

        var content = Panel(mod, rootRt, Color.clear);
        content.GameObject.name = "Content";
        // The 50 px inset keeps the content below the heading, which ends 44 px from the top.
        UiLayout.Fill(content, 14f, 50f, 14f, 12f);

        var window = new UiWindow(root, mod, panel, heading, close, content);
        // This is bound here because the handler belongs to the window, which is built from the
        // close button.
        if (close != null) close.OnClick = window.CloseClicked;
        // Default window size: 520 × 420 px.
        UiLayout.Size(window, 520f, 420f);
        return window;
    }

    // A native image: an Image showing a sprite, aspect-fitted.
    internal static UiImage Picture(ModContext mod, RectTransform parent, Sprite sprite, Color tint) {
        var node = Node("Image", parent);
        var image = node.AddComponent<Image>();
        image.sprite = sprite; image.color = tint;
        image.preserveAspect = true; image.raycastTarget = false;
        var wrapper = new UiImage(node, mod, image);
        UiLayout.Fill(wrapper, 0f);
        return wrapper;
    }

    // Creates a GameObject on the UI layer with a RectTransform and parents it into the tree.
    internal static GameObject Node(string name, RectTransform parent) {
        // Unity objects may only be created on the main thread, so the check fails fast with a
        // hint.
        if (!MainThreadQueue.IsMain) throw new InvalidOperationException("Widgets must be created on the main thread (use Sod.MainThread.Run).");
        if (!parent.IsAlive()) throw new ArgumentException("The parent is null or destroyed.", nameof(parent));
        var go = new GameObject(name) { layer = 5 };
        // worldPositionStays is false, so the new node keeps local values relative to the parent
        // rather than its world position.
        go.AddComponent<RectTransform>().SetParent(parent, false);
        return go;
    }

    // A node with an image, sized by the caller.
    internal static UiPanel Panel(ModContext mod, RectTransform parent, Color? color) {
        var go = Node("Panel", parent);
        var image = go.AddComponent<Image>();
        image.color = color ?? UiColors.Panel;
        var panel = new UiPanel(go, mod, image);
        panel.ApplyLayout();
        // Default-coloured panels, and dark backdrop panels not already inside a framed panel, get the
        // skin's panel art.
        if (color == null || (IsBackdrop(color.Value) && !InsideFrame(parent))) UiSkin.DressPanel(panel);
        return panel;
    }

    // A dark, mostly opaque colour.
    static bool IsBackdrop(Color c) => c.a >= 0.5f && Mathf.Max(c.r, Mathf.Max(c.g, c.b)) <= 0.2f;

    // Whether the transform or one of its nearest ancestors is a panel that carries a frame.
    static bool InsideFrame(Transform t) {
        // The walk checks the transform itself and at most 11 ancestors. Any exception is treated
        // as not inside a frame.
        try { for (int i = 0; t != null && i < 12; i++, t = t.parent) if (t.name == "Panel" && t.Find("Frame") != null) return true; } catch { }
        return false;
    }

    internal static UiLabel Label(ModContext mod, RectTransform parent, LocalizedText text, float size, UiAnchor align, bool wrap = false) {
        var go = Node("Label", parent);
        var tmp = go.AddComponent<TextMeshProUGUI>();
        UiSkin.DressLabel(tmp);
        // The skin's font takes precedence. UiFonts.Current is assigned only when the skin has
        // none, and AutoFont is set only when neither exists.
        var liberation = UiSkin.Font.IsAlive() ? UiSkin.Font : UiFonts.Current;   // keep the explicit face only if no skin font
        if (liberation != null && !UiSkin.Font.IsAlive()) tmp.font = liberation;
        tmp.fontSize = size;
        tmp.color = UiColors.Text;
        tmp.alignment = UiLayout.Align(align);
        tmp.raycastTarget = false;
        tmp.richText = true;
        tmp.enableWordWrapping = wrap;
        // Wrapped text is cut off at the bottom. Single-line text ends in an ellipsis.
        tmp.overflowMode = wrap ? TextOverflowModes.Truncate : TextOverflowModes.Ellipsis;
        var label = new UiLabel(go, mod, tmp, text) { AutoFont = liberation == null, Align = align };
        UiLayout.Fill(label, 0);
        WidgetInput.Track(label);
        return label;
    }

    internal static UiButton Button(ModContext mod, RectTransform parent, LocalizedText label, Action onClick = null) {
        var go = Node("Button", parent);
        var image = go.AddComponent<Image>();
        image.color = UiColors.Button;          // a flat dark fill reads as a button, not a raised panel
        var text = Label(mod, go.GetComponent<RectTransform>(), label, 18f, UiAnchor.Center, false);
        UiLayout.Fill(text, 8f, 2f, 8f, 2f);    // a touch of inset so the text doesn't touch the edge
        var button = new UiButton(go, mod, image, text, onClick);
        UiSkin.DressButton(button);
        // The button starts in state 0, after the skin is applied.
        button.SetState(0);
        button.ApplyLayout();
        OverlayService.EnableBlockingFor(parent);
        WidgetInput.Track(button);
        return button;
    }

    internal static UiProgressBar ProgressBar(ModContext mod, RectTransform parent, float value, Color fillColor) {
        var bgGo = Node("ProgressBar", parent);
        var bgImg = bgGo.AddComponent<Image>();
        bgImg.color = new Color(0.03f, 0.04f, 0.05f, 0.9f); // dark backing
        var fillGo = Node("Fill", bgGo.GetComponent<RectTransform>());
        var fillImg = fillGo.AddComponent<Image>();
        fillImg.color = fillColor;
        // Anchor the fill to the left edge, filling vertically.
        var fillRt = fillGo.GetComponent<RectTransform>();
        fillRt.anchorMin = new Vector2(0f, 0f);
        fillRt.anchorMax = new Vector2(0f, 1f);  // right edge set by Value setter below
        fillRt.offsetMin = new Vector2(0f, 0f);
        fillRt.offsetMax = new Vector2(0f, 0f);
        var text = Label(mod, bgGo.GetComponent<RectTransform>(), (LocalizedText)"", 14f, UiAnchor.Center, false);
        var pb = new UiProgressBar(bgGo, mod, bgImg, fillImg, text);
        UiSkin.DressBar(pb);
        pb.ApplyLayout();
        // Value is set last, after the skin and layout are applied to the bar.
        pb.Value = value;
        return pb;
    }

    internal static UiList List(ModContext mod, RectTransform parent, float spacing, float padding) {
        var list = new UiList(Node("List", parent), mod) { Spacing = spacing, Padding = padding };
        list.ApplyLayout();
        return list;
    }

    internal static UiTextField TextField(ModContext mod, RectTransform parent, string value, LocalizedText placeholder, Action<string> onSubmit = null) {
        var go = Node("TextField", parent);
        var image = go.AddComponent<Image>();
        image.color = UiColors.Field;
        // The text label is a child of the field and fills it via UiLayout.Fill so it resizes with it.
        var text = Label(mod, go.GetComponent<RectTransform>(), (LocalizedText)"", 18f, UiAnchor.Left, false);
        UiLayout.Fill(text, 10f, 2f, 10f, 2f);
        var field = new UiTextField(go, mod, image, text, value, placeholder) { OnSubmit = onSubmit };
        UiSkin.DressField(field);
        field.ApplyLayout();
        OverlayService.EnableBlockingFor(parent);
        WidgetInput.Track(field);
        return field;
    }
}
