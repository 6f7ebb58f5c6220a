/*
 * Draws stacked toast panels in the top-right corner of a top-layer overlay canvas, with at most
 * five on screen. Show measures the text, builds a panel with a style-coloured accent and a
 * wrapped label, and sets an expiry time. Poll removes expired or destroyed toasts each frame.
 * Relayout repositions the rest after any change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace SodApi
{
    /// <summary>
    /// Minimal top-right notifications for <c>Kit.Toast</c>. Runs in the main menu (no world yet), so it rides a
    /// top-layer overlay canvas.
    /// </summary>
    internal static class KitToast
    {
        const float Width = 460;

        sealed class Toast
        {
            public UiPanel Panel;
            public UiLabel Label;
            public double Until;
            public float Height;
        }

        /// <summary>
        /// Oldest first, so index 0 sits at the top and is the first to be dropped.
        /// </summary>
        static readonly List<Toast> _items = new();
        static OverlayCanvas _canvas;

        internal static void Show(string text, NotifyStyle style, float scale = 1f, float seconds = 0f)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (!MainThreadQueue.IsMain)
            {
                MainThreadQueue.Post(Kit.Self, () => Show(text, style, scale, seconds));
                return;
            }
            try
            {
                // If the canvas died, the old entries' panels went with it, so the list is cleared
                // along with the rebuild.
                if (_canvas == null || !_canvas.IsAlive)
                {
                    _canvas = OverlayService.Create(Kit.Self, "Toasts", OverlayLayer.Top, null);
                    _items.Clear();
                }
                while (_items.Count >= 5) Drop(0);

                // The height is an estimate: one line per 46 characters, plus one per newline. For
                // example, 100 characters with one newline gives 1 + 2 + 1 = 4 lines, so h = 16 +
                // 4 * 22 = 104 at scale 1.
                int wrapLines = 1 + text.Length / 46;
                foreach (var c in text) if (c == '\n') wrapLines++;
                float h = 16 + wrapLines * 22 * scale;
                var panel = WidgetFactory.Panel(Kit.Self, _canvas.Root, new Color(0.06f, 0.07f, 0.09f, 0.92f));
                WidgetFactory.Panel(Kit.Self, panel.Rect, Accent(style)).Fill(0, 0, 456, 0);
                var label = WidgetFactory.Label(Kit.Self, panel.Rect, text, 17 * scale, UiAnchor.Left, wrap: true);
                label.Fill(16, 6, 10, 6);

                // The default lifetime is 5 plus 0.04 per character, capped at 12. That gives 9
                // for 100 characters and 12 for 200.
                double lifetime = seconds > 0 ? seconds : Math.Min(12, 5 + text.Length * 0.04);
                _items.Add(new Toast { Panel = panel, Label = label, Until = Ticks.Now + lifetime, Height = h });
                Relayout();
            }
            catch (Exception e)
            {
                Kit.Log?.LogWarning($"Toast could not be shown ({Guard.Unwrap(e).Message}): {text}");
            }
        }

        internal static void Poll()
        {
            if (_items.Count == 0) return;
            double now = Ticks.Now;
            bool dirty = false;
            // The loop walks backwards so that RemoveAt does not skip the entry after a removed
            // one.
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                if (_items[i].Until <= now || !_items[i].Panel.IsAlive) { Drop(i); dirty = true; }
            }
            if (dirty) Relayout();
        }

        static void Drop(int i)
        {
            var t = _items[i];
            _items.RemoveAt(i);
            t.Panel.Destroy();
        }

        static void Relayout()
        {
            // Toasts stack downward from 24 below the corner with an 8 gap. With heights 104 and
            // 60, they sit at y -24 and y -136.
            float y = -24;
            foreach (var t in _items)
            {
                t.Panel.Place(UiAnchor.TopRight, -24, y, Width, t.Height);
                y -= t.Height + 8;
            }
        }

        static Color Accent(NotifyStyle s) => s switch
        {
            NotifyStyle.Success => UiColors.Success,
            NotifyStyle.Warning => UiColors.Warning,
            NotifyStyle.Error => UiColors.Error,
            _ => UiColors.Accent,
        };
    }
}
