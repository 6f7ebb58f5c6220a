using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SodApi;

/// <summary>
/// Builds a settings page out of our model by cloning the game's own rows.
///
/// The rows are the same prefabs the settings menu is made of, so they inherit the game's
/// font, background and sizing instead of guessing them.  The one thing that has to be done
/// to every clone is <see cref="MainMenuController.ChangeMenu"/> navigation is stripped.
/// Left in place, navigating into the page - or back out of it - tears the page down through
/// the game's own machinery, and on 0.25.0 that kills the game.  Ours are destroyed by us.
///
/// <para><b>There must be no plugin UI anywhere in the scene while the game builds the main
/// menu.</b>  Constructing the menu resolves layout through a <c>Resources.FindObjectsOfTypeAll</c>
/// sweep, and a clone that is alive at that moment crashes it.  (Disabling the clones - the
/// 0.17 fix - is not enough: they are siblings of the stock menu, and the sweep collects them
/// regardless of their active state.)</para>
/// </summary>
internal static class PageBuilder
{
    // ---------------------------------------------------------------- pages

    internal static PageView BuildPanel(MainMenuController mm, Templates t, string title,
                                        List<RowModel> rows, int xPhaseDelta, int returnTo)
    {
        // The cloned panel takes its parent, on-screen position and base xPhase from this template
        // component; only the xPhase is offset per page.
        var b = t.Gfx;

        // clone a whole menu panel; the menu system reads layout from all top-level
        // components at start-up, so its height must not be zero
        var panel = UnityEngine.Object.Instantiate(b.rect.gameObject, b.rect.parent, false);
        panel.name = SettingsHub.NewName("Panel");
        // The panel stays inactive after cloning; nothing here activates it.
        panel.SetActive(false);

        // The view exists before any row is built so the Back handler and every row can point back
        // to it.
        var v = new PageView { Panel = panel, ReturnTo = returnTo };

        // From here on, any failure destroys the half-built panel before rethrowing, so a broken
        // page does not stay in the scene.
        try
        {
            // relabel the cloned title
            var titleT = panel.transform.Find("Header/PanelTitle");
            if (titleT != null) SetLiteral(titleT.gameObject, title);

            var content = panel.transform.Find("Components/Scroll View/Viewport/Content");
            // With no scroll content there is nowhere to put rows, so the whole page is given up
            // and the catch below removes the clone.
            if (content == null) throw new InvalidOperationException("the cloned panel has no scroll content");
            v.Content = content;

            // drop the stock buttons from the clone; they are ours to build
            for (var i = content.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(content.GetChild(i).gameObject);

            // "Back" keeps the stock button, action replaced.  Its navigation is stripped -
            // "back" handed to the stock controller unmutes/remutes stock buttons, which is
            // what crashed before.
            var back = panel.transform.Find("ButtonArea/Back");
            // A template without a Back button still builds; the page then just has no Back button
            // of its own.
            if (back != null)
            {
                back.gameObject.name = SettingsHub.NewName("Back");
                var bcb = back.GetComponent<ButtonController>();
                if (bcb != null) Mute(bcb);
                // Clicks are looked up by object name, so registration must use the unique name
                // assigned just above.
                SettingsHub.RegisterClick(back.gameObject.name, _ => SettingsHub.GoBack(v));
            }

            // ---- rows ----
            float height = 16f;
            foreach (var m in rows)
            {
                // Null entries in the list are skipped silently.
                if (m == null) continue;
                RowView rv = null;
                // A row that throws is logged and skipped; the rest of the page is still built.
                try { rv = BuildRow(t, content, m); }
                catch (Exception e) { Kit.Log?.LogWarning($"Settings row '{m.Label?.English}' could not be built: {Guard.Unwrap(e).Message}"); }
                // Null also means the row was refused, e.g. a Choice with no keys or a clone
                // missing its controller.
                if (rv == null) continue;

                rv.Page = v;
                v.Rows.Add(rv);
                // Content height is 16 plus each row's height and 10 of spacing; three 40-high
                // rows give 16 + 3 × 50 = 166.
                height += rv.Height + 10f;
                SettingsHub.RegisterRow(rv);
            }

            // If the content is not a RectTransform, it keeps the template's height.
            var crt = content.TryCast<RectTransform>();
            if (crt != null) crt.sizeDelta = new Vector2(crt.sizeDelta.x, height);

            // ---- the page as the menu system sees it ----
            var comp = new MainMenuController.MenuComponent
            {
                component = MenuIds.Allocate(mm),
                rect = panel.GetComponent<RectTransform>(),
                xPhase = b.xPhase + xPhaseDelta,
                onscreenAnchoredPosition = b.onscreenAnchoredPosition,
                skipMotion = false,
                buttons = new Il2CppSystem.Collections.Generic.List<ButtonController>()
            };
            // Inactive buttons are included, so the Back button and every row button are cleaned
            // and handed to the menu system.
            foreach (var bc in panel.GetComponentsInChildren<ButtonController>(true))
            {
                CleanClone(bc);
                comp.buttons.Add(bc);
            }

            mm.components.Add(comp);
            v.Id = comp.component;
            v.Comp = comp;

            // Rows are refreshed only once the page is registered and has its id.
            foreach (var rv2 in v.Rows) SettingsHub.Refresh(rv2);

            return v;
        }
        catch
        {
            // Only the panel is removed here; the exception still reaches the caller.
            UnityEngine.Object.Destroy(panel);
            throw;
        }
    }

    /// <summary>Takes a page out of the menu system again.  Never removes our registrations
    /// from <c>mm.components</c> - components are cloned list objects and removal by reference
    /// does not hold.</summary>
    internal static void Destroy(MainMenuController mm, PageView v)
    {
        // A null view is a no-op.
        if (v == null) return;
        // Registrations go first, so no click or row lookup can reach a panel that is being
        // destroyed.
        SettingsHub.Unregister(v);
        // Each step swallows its own failure, so a failing id removal still lets the panel be
        // destroyed.
        try { MenuIds.Remove(mm, v.Comp); } catch { }
        // The panel may already be gone, e.g. with its scene.
        try { if (v.Panel.IsAlive()) UnityEngine.Object.Destroy(v.Panel); } catch { }
    }

    // ---------------------------------------------------------------- rows

    private static RowView BuildRow(Templates t, Transform content, RowModel m) => m.Kind switch
    {
        RowKind.Header => Line(t, content, m, false),
        RowKind.Status => Line(t, content, m, true),
        RowKind.Button => ActionButton(t, content, m),
        RowKind.Toggle => Toggle(t, content, m),
        RowKind.Slider => Slider(t, content, m, m.Steps, m.FormatIndex),
        RowKind.Choice => m.Keys == null || m.Keys.Length == 0 ? null
                        : t.Dropdown != null ? Dropdown(t, content, m)
                        : Slider(t, content, m, Math.Max(1, m.Keys.Length - 1), m.LabelAt),
        RowKind.Text => TwoButtons(t, content, m),
        RowKind.Hotkey => TwoButtons(t, content, m),
        _ => (RowView)null
    };

    private static RowView NewRow(GameObject go, RowModel m)
    {
        var rv = new RowView { Model = m, Go = go };
        var rt = go.GetComponent<RectTransform>();
        // Heights of 8 or less are treated as unset and leave the RowView's default height.
        if (rt != null && rt.sizeDelta.y > 8f) rv.Height = rt.sizeDelta.y;
        return rv;
    }

    /// <summary>Header or status line: a clone of the game's "information text" row with its
    /// button area removed.</summary>
    private static RowView Line(Templates t, Transform content, RowModel m, bool status)
    {
        var go = UnityEngine.Object.Instantiate(t.Toggle, content, false);
        go.name = SettingsHub.NewName(status ? "s" : "h");

        var tc = go.GetComponent<ToggleController>();
        // Removed at once, so the row no longer behaves as a toggle before the rest of the clone
        // is adjusted.
        if (tc != null) UnityEngine.Object.DestroyImmediate(tc);

        var ba = go.transform.Find("ButtonArea");
        if (ba != null) UnityEngine.Object.DestroyImmediate(ba.gameObject);

        var rv = NewRow(go, m);

        var lt = go.transform.Find("LabelText");
        if (lt != null)
        {
            StripAutoText(lt.gameObject);
            var tmp = lt.GetComponent<TMPro.TextMeshProUGUI>();
            rv.Label = tmp;

            if (tmp != null)
            {
                if (status)
                {
                    // a status line can be long; shrink rather than clip
                    tmp.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
                    // The template's size is the upper bound and 14 the floor, unless the template
                    // is already smaller. A 24 template shrinks from 24 to 14; a 12 template stays
                    // at 12.
                    var max = tmp.fontSize;
                    tmp.enableAutoSizing = true;
                    tmp.fontSizeMax = max;
                    tmp.fontSizeMin = Math.Min(14f, max);
                }
                else
                {
                    tmp.fontStyle = TMPro.FontStyles.Bold;
                    tmp.alignment = TMPro.TextAlignmentOptions.Center;
                }
            }

            // while the clone stays a child of the content, its own anchoring is ignored
            // and the label sits against the master scroll.  Put it at its own left edge.
            var lrt = lt.TryCast<RectTransform>();
            if (lrt != null)
            {
                lrt.anchoredPosition = new Vector2(0f, lrt.anchoredPosition.y);
                // A negative width delta makes the label 32 units narrower than its anchors span.
                lrt.sizeDelta = new Vector2(-32f, lrt.sizeDelta.y);
            }
        }
        return rv;
    }

    private static RowView ActionButton(Templates t, Transform content, RowModel m)
    {
        var go = UnityEngine.Object.Instantiate(t.Button, content, false);
        go.name = SettingsHub.NewName("c");

        var rt = go.GetComponent<RectTransform>();
        if (rt != null) rt.sizeDelta = new Vector2(t.RowWidth, rt.sizeDelta.y);

        var le = go.GetComponent<LayoutElement>();
        // Width is set on both, because under a layout group a LayoutElement, when present, is
        // what the width is taken from.
        if (le != null) { le.preferredWidth = t.RowWidth; le.minWidth = t.RowWidth; }

        var bc = go.GetComponent<ButtonController>();
        // Without a ButtonController the clone is dropped, and BuildPanel skips the row.
        if (bc == null) { UnityEngine.Object.Destroy(go); return null; }
        Prepare(bc, m.Label?.Resolve() ?? "");

        var rv = NewRow(go, m);
        rv.B1 = bc; rv.Label = bc.text;

        // Captured now: replacing m.Click later does not change what this button runs.
        var action = m.Click;
        SettingsHub.RegisterClick(go.name, _ => action?.Invoke());
        return rv;
    }

    private static RowView Toggle(Templates t, Transform content, RowModel m)
    {
        var go = UnityEngine.Object.Instantiate(t.Toggle, content, false);
        go.name = SettingsHub.NewName("t");

        var tc = go.GetComponent<ToggleController>();
        if (tc == null) { UnityEngine.Object.Destroy(go); return null; }

        var rv = NewRow(go, m);
        var lt = go.transform.Find("LabelText");
        if (lt != null)
        {
            StripAutoText(lt.gameObject);
            rv.Label = lt.GetComponent<TMPro.TextMeshProUGUI>();
        }

        // our own change handling - wholly separate from the engine's
        rv.Id = SettingsHub.NewName("v");
        // The generated id replaces the one copied from the stock toggle; the row is tracked by
        // it.
        tc.playerPrefsID = rv.Id;
        // Set without notify, so the initial state is not sent back as a change; a null or
        // throwing getter shows as off.
        tc.SetIsOnWithoutNotify(SafeBool(m.GetBool));
        rv.Toggle = tc;
        return rv;
    }

    private static RowView Slider(Templates t, Transform content, RowModel m, int steps,
                                  Func<int, string> format)
    {
        var go = UnityEngine.Object.Instantiate(t.Slider, content, false);
        go.name = SettingsHub.NewName("n");

        var sc = go.GetComponent<SliderController>();
        if (sc == null || sc.slider == null) { UnityEngine.Object.Destroy(go); return null; }

        // PRIMARY failure guards, applied unconditionally rather than on a "failed" flag:
        // both deref settings fields that are un-populated on a clone and crash the game
        sc.playerPrefsID = "";
        sc.labelDictRef = "";
        sc.isPercentage = false;
        sc.displayValue = true;
        sc.displayPasscodeFormat = false;
        // The range is set before the value because a Unity slider clamps its value to the current
        // min and max.
        sc.slider.wholeNumbers = true;
        sc.slider.minValue = 0f;
        // Steps below 1 become 1, so the slider always has a range. A Choice without a dropdown
        // template arrives with key count minus one: 4 keys give 0..3.
        sc.slider.maxValue = Math.Max(1, steps);
        // A null or throwing getter starts the slider at 0.
        sc.SetValueWithoutNotify(SafeInt(m.GetIndex));

        var rv = NewRow(go, m);
        rv.Id = SettingsHub.NewName("v");
        // The real id is set only once the initial value is in place; until then it stays empty as
        // set above.
        sc.playerPrefsID = rv.Id;
        if (sc.label != null) StripAutoText(sc.label.gameObject);
        rv.Slider = sc;
        rv.Label = sc.label;
        // Without a formatter the raw index is shown.
        rv.Format = format ?? (i => i.ToString());
        return rv;
    }

    private static RowView Dropdown(Templates t, Transform content, RowModel m)
    {
        var go = UnityEngine.Object.Instantiate(t.Dropdown, content, false);
        go.name = SettingsHub.NewName("d");

        var dc = go.GetComponent<DropdownController>();
        if (dc == null || dc.dropdown == null) { UnityEngine.Object.Destroy(go); return null; }

        dc.playerPrefsID = "";                               // we own the change event
        var opts = new Il2CppSystem.Collections.Generic.List<string>();
        var labels = new Il2CppSystem.Collections.Generic.List<string>();
        for (int i = 0; i < m.Keys.Length; i++)
        {
            // Null keys become empty strings.
            opts.Add(m.Keys[i] ?? "");
            string lab = null;
            try { lab = m.LabelAt?.Invoke(i); } catch { }
            // The label falls back to the key when LabelAt is null, throws or returns empty.
            labels.Add(string.IsNullOrEmpty(lab) ? (m.Keys[i] ?? "") : lab);
        }
        dc.AddOptions(opts, false, labels);
        // Options are added first, so the index is applied against the new list.
        dc.dropdown.SetValueWithoutNotify(SafeInt(m.GetIndex));

        var rv = NewRow(go, m);
        rv.Id = SettingsHub.NewName("v");
        dc.playerPrefsID = rv.Id;

        var lt = go.transform.Find("LabelText");
        if (lt != null)
        {
            StripAutoText(lt.gameObject);
            rv.Label = lt.GetComponent<TMPro.TextMeshProUGUI>();
        }
        rv.Dropdown = dc;
        return rv;
    }

    /// <summary>Two-button rows: text entry (field + Default) and hotkeys (key + Default).
    /// Both are clones of the game's toggle row, stripped to two buttons.</summary>
    private static RowView TwoButtons(Templates t, Transform content, RowModel m)
    {
        var go = UnityEngine.Object.Instantiate(t.Toggle, content, false);
        go.name = SettingsHub.NewName("k");

        var tc = go.GetComponent<ToggleController>();
        if (tc != null) UnityEngine.Object.DestroyImmediate(tc);

        var rv = NewRow(go, m);

        var lt = go.transform.Find("LabelText");
        if (lt != null)
        {
            StripAutoText(lt.gameObject);
            rv.Label = lt.GetComponent<TMPro.TextMeshProUGUI>();
        }

        var ba = go.transform.Find("ButtonArea");
        var b1 = ba?.Find("ToggleOnButton")?.GetComponent<ButtonController>();
        var b2 = ba?.Find("ToggleOffButton")?.GetComponent<ButtonController>();

        // Without the first button the row cannot be used; the reset button is optional.
        if (b1 == null) { UnityEngine.Object.Destroy(go); return null; }

        // the visible button (text box or key), then the reset button, both ours
        b1.gameObject.name = SettingsHub.NewName("c");
        // The visible button's text is left blank here.
        Prepare(b1, "");
        rv.B1 = b1;
        SettingsHub.RegisterClick(b1.gameObject.name, _ => SettingsHub.EditRow(rv));

        if (b2 != null)
        {
            b2.gameObject.name = SettingsHub.NewName("c");
            Prepare(b2, KitText.Default.Resolve());
            rv.B2 = b2;
            SettingsHub.RegisterClick(b2.gameObject.name, _ => SettingsHub.ResetRow(rv));
        }

        return rv;
    }

    // ---------------------------------------------------------------- cloning surgery

    /// <summary>Prepares a cloned button for standalone use: a clone keeps the original's
    /// additional-highlight child and its own ButtonController stays disabled, which leaves
    /// the label unwired and the click dead.</summary>
    internal static void Prepare(ButtonController bc, string text)
    {
        // Order matters: cleanup and muting first, then auto-text is turned off and stripped
        // before the text is written, so nothing overwrites it.
        CleanClone(bc);
        Mute(bc);                                  // stock action must not fire for us
        bc.useAutomaticText = false;
        bc.textReference = "";
        StripAutoText(bc.gameObject);
        if (bc.text != null) bc.text.text = text ?? "";
    }

    internal static void SetLiteral(GameObject go, string text)
    {
        StripAutoText(go);
        var tmp = go.GetComponent<TMPro.TextMeshProUGUI>();
        if (tmp != null) tmp.text = text ?? "";
    }

    /// <summary>Removes the game's own text-refresh behaviours from a cloned subtree - they
    /// would overwrite the text we place.</summary>
    internal static void StripAutoText(GameObject go)
    {
        // Inactive children are included.
        foreach (var ma in go.GetComponentsInChildren<MenuAutoTextController>(true))
            UnityEngine.Object.DestroyImmediate(ma);
    }

    internal static void CleanClone(ButtonController b)
    {
        try
        {
            // each clone has its own copy of the highlight child; a child instance id
            // never changes when its object is destroyed, so the stock id table cannot
            // tell them apart.  The stray copy must go.
            var hl = b.transform.Find("ButtonAdditionalHighlight(Clone)");
            if (hl != null) UnityEngine.Object.DestroyImmediate(hl.gameObject);
            // The field is cleared as well, so the controller keeps no reference to the removed
            // copy.
            b.additionalHighlightRect = null;
        }
        catch { }
    }

    /// <summary>Strips every persistent listener - including ChangeMenu, which is what
    /// crashed the game.</summary>
    internal static void Mute(ButtonController b)
    {
        try
        {
            // Falls back to the Button component when the field is not set.
            var button = b.button ?? b.GetComponent<Button>();
            if (button == null) return;
            var oc = button.onClick;
            int n = oc.GetPersistentEventCount();
            // Only persistent listeners are switched off; listeners added at runtime through
            // AddListener keep firing.
            for (int i = 0; i < n; i++) oc.SetPersistentListenerState(i, UnityEventCallState.Off);
        }
        catch { }
    }

    // ---------------------------------------------------------------- helpers

    private static bool SafeBool(Func<bool> f) { try { return f != null && f(); } catch { return false; } }
    /// <summary>
    /// A null or throwing getter yields 0.
    /// </summary>
    internal static int SafeInt(Func<int> f) { try { return f != null ? f() : 0; } catch { return 0; } }
}
