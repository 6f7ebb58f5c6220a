/*
 * Builds the computer's UI widgets from Unity objects and places them by fractions of their
 * parent. Each factory method makes a child node with Node, adds Image or TextMeshPro components
 * with raycasting turned off, and wraps them in a PcWidget subclass. Labels, buttons, text fields,
 * sliders and lists are registered with the screen through Track. Composite widgets (window,
 * dropdown, checkbox, list) are assembled from the simpler factories, so their parts share the
 * same setup. PcLayout turns the y-down fractions into Unity's y-up anchors.
 */
namespace SodApi;

using System;
using System.Collections.Generic;
using FMODUnity;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

// Widget creation and layout.

// Anchors run 0..1 inside their parent, y down, and offsets are zero.

/// <summary>Creates widgets. Nothing else should assemble UI objects.</summary>
internal static class PcFactory
{
    /// <summary>A panel with a title bar and a content area. The optional X closes the screen
    /// and takes the error colour on hover.</summary>
    internal static PcWindow Window(ComputerScreen s, RectTransform parent,
        LocalizedText title, bool closeButton)
    {
        // The title bar takes the top 10% of the window. Content starts at 12% with a 2% margin on
        // the sides, so it ends at 98%.
        var go = Node("PcWindow", parent);
        var image = go.AddComponent<Image>();
        image.color = PcColors.Panel;
        image.raycastTarget = false;
        var win = new PcWindow(s, go, image);

        var titleBar = win.Panel(0, 0, 1, .10f, PcColors.TitleBar);
        // With an X the title stops at 83% of the bar, clear of the X at 88%–98%. Without one it
        // runs to 97%.
        win.Title = titleBar.Label(title, .03f, 0, closeButton ? .80f : .94f, 1, 9,
            TextAlignmentOptions.MidlineLeft);
        win.Title.Native.fontStyle = FontStyles.Bold;
        if (closeButton)
            titleBar.Button((LocalizedText)"X", s.Close, .88f, .10f, .10f, .80f, 8).HoverColor = PcColors.Error;
        win.Content = win.Panel(.02f, .12f, .96f, .86f, Color.clear);
        return win;
    }

    internal static PcLabel Label(ComputerScreen s, RectTransform parent, LocalizedText text,
        float sizePx, TextAlignmentOptions align, bool wrap)
    {
        var go = Node("PcLabel", parent);
        var tmp = go.AddComponent<TextMeshProUGUI>();
        // Without a screen font the component keeps whatever font it was created with.
        if (s.Font != null) tmp.font = s.Font;
        // Sizes are given in screen units and converted by Px. The label keeps the unconverted
        // value so FontSize can be applied again later.
        tmp.fontSize = s.Px(sizePx);
        tmp.color = PcColors.Text;
        tmp.alignment = align;
        tmp.raycastTarget = false;
        tmp.richText = true; // Colour tags must not show as literal text.
        tmp.enableWordWrapping = wrap;
        // Wrapped text is cut at the box edge, while single-line text ends in an ellipsis.
        tmp.overflowMode = wrap ? TextOverflowModes.Truncate : TextOverflowModes.Ellipsis;
        tmp.margin = Vector4.zero;
        var label = new PcLabel(s, go, tmp, text, sizePx);
        // Labels fill their parent by default. Composite factories re-place them afterwards.
        PcLayout.Place(label.Rect, 0, 0, 1, 1);
        s.Track(label);
        return label;
    }

    internal static PcButton Button(ComputerScreen s, RectTransform parent,
        LocalizedText label, Action? onClick, float sizePx)
    {
        var go = Node("PcButton", parent);
        // The background colour is not set here. The PcButton constructor paints it from its
        // normal, hover or disabled state.
        var back = go.AddComponent<Image>();
        back.raycastTarget = false;
        // The caption is a tracked label inside the button, inset 4% on each side.
        var caption = Label(s, go.GetComponent<RectTransform>(), label, sizePx,
            TextAlignmentOptions.Center, false);
        PcLayout.Place(caption.Rect, .04f, 0, .92f, 1);
        var button = new PcButton(s, go, back, caption, onClick);
        s.Track(button);
        return button;
    }

    internal static PcTextField Field(ComputerScreen s, RectTransform parent,
        string value, LocalizedText? placeholder, Action<string>? onSubmit, float sizePx)
    {
        var go = Node("PcTextField", parent);
        var back = go.AddComponent<Image>();
        back.raycastTarget = false;
        // The label starts empty. PcTextField fills it with the value, the placeholder or the
        // cursor when it is constructed.
        var shown = Label(s, go.GetComponent<RectTransform>(), (LocalizedText)"", sizePx,
            TextAlignmentOptions.MidlineLeft, false);
        PcLayout.Place(shown.Rect, .03f, 0, .94f, 1);
        var field = new PcTextField(s, go, back, shown, value, placeholder, onSubmit);
        s.Track(field);
        return field;
    }

    /// <summary>A slider: a track with an accent fill, a knob, and a value caption on the right.</summary>
    internal static PcSlider Slider(ComputerScreen s, RectTransform parent,
        float min, float max, float value, Action<float>? onChanged)
    {
        var go = Node("PcSlider", parent);
        var rt = go.GetComponent<RectTransform>();
        var area = Node("Area", rt).GetComponent<RectTransform>();

        var track = Node("Track", area);
        var trt = track.GetComponent<RectTransform>();
        // The track covers the middle 24% of the area's height, from anchor .38 to .62.
        trt.anchorMin = new(0, .38f);
        trt.anchorMax = new(1, .62f);
        trt.offsetMin = trt.offsetMax = Vector2.zero;
        var trackImage = track.AddComponent<Image>();
        trackImage.color = PcColors.Field;
        trackImage.raycastTarget = false;

        var fill = Node("Fill", trt);
        var frt = fill.GetComponent<RectTransform>();
        frt.anchorMin = Vector2.zero;
        // The fill starts with zero width (both x anchors at 0) and covers the full track height.
        frt.anchorMax = new(0, 1);
        frt.offsetMin = frt.offsetMax = Vector2.zero;
        var fillImage = fill.AddComponent<Image>();
        fillImage.color = PcColors.Accent;
        fillImage.raycastTarget = false;

        var knob = Node("Knob", area);
        var krt = knob.GetComponent<RectTransform>();
        krt.pivot = new(.5f, .5f);
        krt.offsetMin = krt.offsetMax = Vector2.zero;
        // The knob is 3 screen units wide after conversion by Px.
        krt.sizeDelta = new(s.Px(3), 0);
        var knobImage = knob.AddComponent<Image>();
        knobImage.raycastTarget = false;

        var caption = Label(s, rt, (LocalizedText)"", 8, TextAlignmentOptions.MidlineRight, false);
        // The value caption takes the right 24% of the slider.
        PcLayout.Place(caption.Rect, .76f, 0, .24f, 1);

        var slider = new PcSlider(s, go, area, fillImage, knobImage, caption)
        { OnChanged = onChanged };
        slider.Min = min;
        slider.Max = max;
        slider.Value = value;
        slider.Relayout();
        s.Track(slider);
        return slider;
    }

    internal static PcDropdown Dropdown(ComputerScreen s, RectTransform parent,
        IEnumerable<LocalizedText> options, int selected, Action<int>? onChanged, float sizePx)
    {
        var root = Node("PcDropdown", parent);
        var rt = root.GetComponent<RectTransform>();
        // The dropdown face is a button with no action yet. Its toggle is attached below, once the
        // PcDropdown exists for the lambda to capture.
        var button = Button(s, rt, (LocalizedText)"", null, sizePx);
        PcLayout.Place(button.Rect, 0, 0, 1, 1);
        // Left-aligns the caption, overriding the centred alignment the button factory gives it.
        button.Caption.Tmp.alignment = TextAlignmentOptions.MidlineLeft;
        var dropdown = new PcDropdown(s, root, button) { OnChanged = onChanged };
        // Options are set before SelectedIndex, so the index refers to the new list.
        dropdown.SetOptions(options);
        dropdown.SelectedIndex = selected;
        button.OnClick = () =>
        {
            if (dropdown.IsOpen) dropdown.Close();
            else dropdown.Open();
        };
        return dropdown;
    }

    internal static PcProgressBar Bar(ComputerScreen s, RectTransform parent,
        float value, Color fillColor)
    {
        var root = Node("PcProgressBar", parent);
        var back = root.AddComponent<Image>();
        back.color = PcColors.Field;
        back.raycastTarget = false;
        var fill = Node("Fill", root.GetComponent<RectTransform>());
        var rt = fill.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = new(0, 1);
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        var fillImage = fill.AddComponent<Image>();
        fillImage.color = fillColor;
        fillImage.raycastTarget = false;
        // The fill starts with zero width, and the Value initialiser runs after the constructor.
        // Unlike labels and buttons, bars are not passed to Track.
        return new PcProgressBar(s, root, back, fillImage) { Value = value };
    }

    /// <summary>
    /// A checkbox: a clear button over the whole area, a small box on the left with an
    /// accent mark inside, and the label after the box.
    /// </summary>
    internal static PcCheckbox Checkbox(ComputerScreen s, RectTransform parent,
        LocalizedText label, bool value, Action<bool>? onChanged, float sizePx)
    {
        var root = Node("PcCheckbox", parent);
        var rt = root.GetComponent<RectTransform>();
        // A full-size transparent button takes the clicks. On hover it brightens only faintly,
        // with white at 8% alpha.
        var button = Button(s, rt, (LocalizedText)"", null, sizePx);
        PcLayout.Place(button.Rect, 0, 0, 1, 1);
        button.NormalColor = Color.clear;
        button.HoverColor = new(1, 1, 1, .08f);

        var box = Node("Box", rt);
        var boxRt = box.GetComponent<RectTransform>();
        // The box spans 70% of the height and is pinned to the left edge by its pivot.
        boxRt.anchorMin = new(0, .15f);
        boxRt.anchorMax = new(0, .85f);
        boxRt.pivot = new(0, .5f);
        boxRt.anchoredPosition = Vector2.zero;
        // The box width is 1.2 times the converted font size. For example, if Px(sizePx) is 10 the
        // box is 12 wide, and the caption below starts 18 in.
        var box_px = s.Px(sizePx) * 1.2f;
        boxRt.sizeDelta = new(box_px, 0);
        var border = box.AddComponent<Image>();
        border.raycastTarget = false;

        var mark = Node("Mark", boxRt);
        var markRt = mark.GetComponent<RectTransform>();
        markRt.anchorMin = new(.2f, .2f);
        markRt.anchorMax = new(.8f, .8f);
        markRt.offsetMin = markRt.offsetMax = Vector2.zero;
        var markImage = mark.AddComponent<Image>();
        markImage.color = PcColors.Accent;
        markImage.raycastTarget = false;

        var caption = Label(s, rt, label, sizePx, TextAlignmentOptions.MidlineLeft, false);
        // Only the left offset moves, so the caption still stretches to the right edge.
        caption.Rect.offsetMin = new(box_px * 1.5f, 0);

        var checkbox = new PcCheckbox(s, root, button, border, markImage, caption)
        { OnChanged = onChanged };
        checkbox.Value = value;
        // Clicks reach Toggle through PcButton.Click, so they are ignored while that button is
        // disabled.
        button.OnClick = checkbox.Toggle;
        return checkbox;
    }

    internal static PcList List(ComputerScreen s, RectTransform parent,
        float rowHeight, float sizePx)
    {
        var go = Node("PcList", parent);
        // Rows are drawn into this inner clear panel, which PcList empties and refills on every
        // redraw.
        var area = Panel(s, go.GetComponent<RectTransform>(), Color.clear);
        PcLayout.Place(area.Rect, 0, 0, 1, 1);
        var list = new PcList(s, go, area, rowHeight, sizePx);
        s.Track(list);
        return list;
    }

    internal static PcImage Image(ComputerScreen s, RectTransform parent,
        Sprite sprite, Color tint)
    {
        var go = Node("PcImage", parent);
        var img = go.AddComponent<Image>();
        img.sprite = sprite;
        img.color = tint;
        // The sprite keeps its proportions inside the placed rect instead of stretching.
        img.preserveAspect = true;
        img.raycastTarget = false;
        return new PcImage(s, go, img);
    }

    /// <summary>A child RectTransform under parent, carrying the parent's layer.</summary>
    internal static GameObject Node(string name, RectTransform parent)
    {
        // Copying the parent's layer makes layer-based camera culling treat the new node like its
        // parent.
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        var rt = go.AddComponent<RectTransform>();
        // Local values are kept rather than world position, and scale and rotation are reset to
        // identity.
        rt.SetParent(parent, false);
        rt.localScale = Vector3.one;
        rt.localRotation = Quaternion.identity;
        return go;
    }

    /// <summary>A plain coloured panel that holds other widgets.</summary>
    internal static PcPanel Panel(ComputerScreen s, RectTransform parent, Color color)
    {
        var go = Node("PcPanel", parent);
        var img = go.AddComponent<Image>();
        img.color = color;
        img.raycastTarget = false;
        return new PcPanel(s, go, img);
    }
}

/// <summary>Places rects by fractions of their parent, y down.</summary>
internal static class PcLayout
{
    internal static void Place(RectTransform rt, float x, float y, float w, float h)
    {
        // Flips y for Unity's bottom-up anchors. For example, Place(rt, .1, .2, .5, .3) gives
        // anchorMin (.1, .5) and anchorMax (.6, .8).
        rt.anchorMin = new(x, 1 - y - h);
        rt.anchorMax = new(x + w, 1 - y);
        // Zero offsets make the rect match its anchors exactly, so its size comes only from the
        // fractions.
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        rt.pivot = new(.5f, .5f);
    }

    /// <summary>
    /// This extension form keeps the concrete type for chaining, unlike PcWidget.Place, which
    /// returns PcWidget.
    /// </summary>
    internal static T Placed<T>(this T w, float x, float y, float width, float height) where T : PcWidget
    {
        Place(w.Rect, x, y, width, height);
        return w;
    }
}
