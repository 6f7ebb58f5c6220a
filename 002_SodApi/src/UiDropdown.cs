using System;
using System.Collections.Generic;
using UnityEngine;

namespace SodApi;

/// <summary>
/// <para>
/// A collapsed head plus a popup list. The popup is an ordinary <see cref="UiPanel"/> on the same
/// canvas, with its own <see cref="UiScrollList"/>, so its options get <see cref="WidgetInput"/>'s
/// tinting and <see cref="UiSkin"/>'s fonts for free, and it is one object to destroy rather than a
/// roster of rows to track.
/// </para>
/// <para>
/// It opens on top of everything rather than under the parent window. Clipping the popup to the
/// window that owns the dropdown is what made the last version of this useless: it can be taller
/// than that window, and part of it would be missing. It is created as a child of the canvas root
/// instead, sibling-last, and <see cref="WidgetInput.CloseDropdowns"/> closes it on any click that
/// did not land on a dropdown, so it cannot outlive the thing that opened it.
/// </para>
/// </summary>
public sealed class UiDropdown : UiWidget
{
    readonly List<LocalizedText> _options = new List<LocalizedText>();
    int _index = -1;

    internal readonly UiButton Head;
    internal UiPanel Popup;

    internal UiDropdown(GameObject go, ModContext owner, UiButton head) : base(go, owner, 240, 34)
    {
        Head = head;
    }

    public IReadOnlyList<LocalizedText> Options => _options;

    public void SetOptions(IEnumerable<LocalizedText> options)
    {
        _options.Clear();
        // A null sequence and null entries are skipped, so the list never holds nulls.
        if (options != null) foreach (var o in options) if (o != null) _options.Add(o);
        // The selection is kept valid: it shrinks to the last option, becomes -1 when empty, and
        // picks the first option if nothing was selected. An open popup is closed because its rows
        // would be stale.
        if (_index >= _options.Count) _index = _options.Count - 1;
        if (_index < 0 && _options.Count > 0) _index = 0;
        Close();
        Repaint();
    }

    public void Add(LocalizedText option)
    {
        if (option == null) return;
        _options.Add(option);
        // The first option added becomes the selection.
        if (_index < 0) _index = 0;
        Repaint();
    }

    public int SelectedIndex
    {
        get => _index;
        set
        {
            // Out-of-range values are clamped, and empty means -1. This never raises OnChanged.
            _index = _options.Count == 0 ? -1 : Mathf.Clamp(value, 0, _options.Count - 1);
            Repaint();
        }
    }

    public string Selected =>
        _index < 0 || _index >= _options.Count ? "" : _options[_index].Resolve(TextRegistry.Language);

    public Action<int> OnChanged { get; set; }

    public bool Interactable
    {
        get => Head.Interactable;
        set { Head.Interactable = value; if (!value) Close(); }
    }

    public bool IsOpen => Popup != null && Popup.IsAlive;

    internal void Repaint()
    {
        var text = _index >= 0 && _index < _options.Count
            ? _options[_index].Resolve(TextRegistry.Language) : "";
        // "<" is wrapped in noparse so option text cannot open a rich-text tag.
        Head.Text.SetRaw((text ?? "").Replace("<", "<noparse><</noparse>") + "  <color=#FFA4B7>v</color>");
    }

    public void Open()
    {
        if (IsOpen || !IsAlive || _options.Count == 0) return;
        // Only one popup is open at a time across all dropdowns.
        WidgetInput.CloseDropdowns();

        try
        {
            var canvas = GameObject.GetComponentInParent<Canvas>();
            // The popup goes under the root canvas, or under this widget's own rect if there is no
            // canvas.
            RectTransform root = canvas != null
                ? (canvas.rootCanvas ?? canvas).GetComponent<RectTransform>() : Rect;
            const float rowHeight = 30f;

            var popup = WidgetFactory.Panel(Owner, root, UiColors.Panel);
            popup.GameObject.name = "DropdownPopup";
            var pr = popup.Rect;

            var hr = Rect.rect;
            // The head's bottom corners are converted into root space, so placement works however
            // deeply the head is nested.
            Vector3 a = root.InverseTransformPoint(Rect.TransformPoint(new Vector3(hr.xMin, hr.yMin, 0)));
            Vector3 b = root.InverseTransformPoint(Rect.TransformPoint(new Vector3(hr.xMax, hr.yMin, 0)));

            var width = Math.Max(120, b.x - a.x);
            // The list shows at most ten rows and scrolls after that: 4 options give 4*30+8 = 128,
            // and 25 give 308.
            var height = Math.Min(_options.Count, 10) * rowHeight + 8;

            // Hang from the head's bottom edge, easing up only when the list would run off the
            // canvas. This popup is unclipped, which is the point of it, so it has to check the
            // edge itself rather than trusting a window to.
            pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 0.5f);
            pr.pivot     = new Vector2(0f, 1f);
            var cr = root.rect;
            var y = a.y - 2;
            // If the list would run below the canvas, it is placed above the head instead.
            if (y - height < cr.yMin) y = a.y + (b.y - a.y) + hr.height + height + 2;
            pr.anchoredPosition = new Vector2(a.x, y);
            pr.sizeDelta        = new Vector2(width, height);
            pr.SetAsLastSibling();

            var list = WidgetFactory.ScrollList(Owner, pr, 2f, 4f);
            for (var i = 0; i < _options.Count; i++)
            {
                // The loop variable is copied, because every lambda would otherwise share the one
                // variable and pick the final value.
                var idx = i;
                var row = list.AddButton(_options[i], () => Pick(idx), rowHeight - 2);
                if (i == _index) row.NormalColor = UiColors.ButtonHover;
            }

            // These are set only after the popup is fully built, so a failure leaves the dropdown
            // closed.
            Popup = popup;
            WidgetInput.OpenDropdown = this;
        }
        catch (Exception x)
        {
            Owner.Log.Once("dropdown-open",
                "Dropdown: the list could not open: " + x.Unwrap().Message, level: BepInEx.Logging.LogLevel.Warning);
        }
    }

    public void Close()
    {
        // The fields are cleared before Destroy, so anything that checks IsOpen during teardown
        // already sees it closed.
        var p = Popup;
        Popup = null;
        if (WidgetInput.OpenDropdown == this) WidgetInput.OpenDropdown = null;
        p?.Destroy();
    }

    void Pick(int i)
    {
        Close();
        // Picking the current option closes the list without firing OnChanged.
        if (i == _index) return;
        _index = i;
        Repaint();

        var cb = OnChanged;
        if (cb != null) Owner.Site("Dropdown changed").Invoke(cb, i);
    }

    public override void Destroy()
    {
        // The popup lives under the canvas root, not under this widget, so base.Destroy alone
        // would leave it behind.
        Close();
        base.Destroy();
    }
}
