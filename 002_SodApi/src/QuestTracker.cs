using System.Text;
using UnityEngine;

namespace SodApi
{
    /// <summary>
    /// Your open quests on screen: a panel in the top-right corner listing up to three tracked
    /// quests, each with its time left, its stage text and the goals of its current stage.
    /// A personal quest shows only on its acceptor's screen.
    /// Rebuilt when marked dirty, otherwise every half second.
    /// </summary>
    internal static class QuestTracker
    {
        private const float Width = 380f;

        private static OverlayCanvas _canvas;
        private static UiPanel _panel;
        private static UiLabel _label;
        private static bool _enabled = true;
        private static bool _failed;
        private static bool _dirty = true;
        private static double _next;

        internal static bool Enabled
        {
            get => _enabled;
            set { _enabled = value; _dirty = true; }
        }

        internal static void MarkDirty() => _dirty = true;

        /// <summary>Rebuild the list when it's changed or stale.</summary>
        internal static void Poll()
        {
            // After a failed refresh the tracker stays off, since nothing here clears _failed. It
            // only touches Unity objects on the main thread.
            if (_failed || !MainThreadQueue.IsMain)
                return;
            double now = Ticks.Now;
            // MarkDirty forces a rebuild on the next poll; otherwise the list is rebuilt at most
            // every half second.
            if (!_dirty && now < _next)
                return;
            _next = now + 0.5;
            _dirty = false;
            try { Refresh(); }
            catch (System.Exception e)
            {
                _failed = true; // one bug must not become a per-frame exception storm
                Kit.Self?.Log.Warning("Quests: the tracker was switched off: " + Guard.Unwrap(e).Message);
            }
        }

        private static void Refresh()
        {
            var sb = new StringBuilder();
            int line = 0, shown = 0;
            if (_enabled && GameState.WorldReady)
                foreach (var run in QuestEngine.Live())
                {
                    var q = run.Def;
                    if (q == null || !run.IsActive || !q.TrackerOn) continue;
                    // A personal quest appears only on its acceptor's own screen.
                    if (q.Personal && !run.Acceptor.IsLocal) continue;
                    // The count is taken before the check, so at most three quests are listed, and
                    // the fourth eligible one ends the loop.
                    if (shown++ >= 3) break;
                    // line counts rendered lines to size the panel.
                    if (sb.Length > 0) { sb.Append('\n'); line++; }
                    sb.Append("<color=#FFA4B7><b>").Append(Esc(run.Title)).Append("</b></color>");
                    if (run.TimeLeft is GameSpan left)
                        sb.Append("  <color=#E8C170>").Append(string.Format(QuestText.Left.Resolve(), QuestText.Span(left))).Append("</color>");
                    sb.Append('\n');
                    line++;
                    string stage = run.StageText;
                    if (stage.Length > 0)
                    {
                        sb.Append("<size=85%>").Append(Esc(stage))
                          .Append("</size>\n");
                        // ~one line per 48 characters at the panel's text size.
                        line += 1 + stage.Length / 48;
                    }
                    foreach (var g in run.Goals)
                    {
                        sb.Append(g.IsDone ? "<color=#8FD18F>[x] "
                            : g.MetByMe ? "<color=#DBC0AB>[~] "
                            : "<color=#FFFFFF>[ ] ")
                          .Append(Esc(g.Text))
                          .Append("</color>");
                        if (!g.IsDone && g.Detail.Length > 0)
                            sb.Append(" <color=#A0A0A0>(").Append(Esc(g.Detail)).Append(")</color>");
                        sb.Append('\n');
                        // Goal text uses the same 48-character estimate; detail text is not
                        // counted.
                        line += 1 + g.Text.Length / 48;
                    }
                }

            if (sb.Length == 0)
            {
                // Nothing is open: tuck the panel away.
                if (_canvas != null && _canvas.IsAlive) _canvas.Visible = false;
                return;
            }
            Ensure();
            if (_canvas == null || _panel == null || _label == null || !_label.IsAlive)
                return;
            _canvas.Visible = true;
            _label.Text = new LocalizedText(sb.ToString().TrimEnd('\n'));
            // Example: 5 lines give 16 + 5 × 21 = 121 pixels, clamped to 40–700.
            float h = 16f + line * 21f;
            UiLayout.Size(_panel, Width, Mathf.Clamp(h, 40f, 700f));
        }

        private static void Ensure()
        {
            if (_canvas != null && _canvas.IsAlive && _label != null && _label.IsAlive)
                return;
            // The canvas is rebuilt whenever either it or the label is no longer alive.
            _canvas = OverlayService.Create(Kit.Self, "quest-tracker", OverlayLayer.Hud, c =>
            {
                _panel = UiLayout.Place(Widgets.Panel(c), UiAnchor.TopRight, -24f, -150f, Width, 120f);
                _label = UiLayout.Fill(Widgets.Text(_panel, "", 16f), 12f, 8f, 12f, 8f);
            });
            if (_canvas != null)
                _canvas.Show = OverlayVisibility.InWorld;
        }

        private static string Esc(string s) =>
            string.IsNullOrEmpty(s) ? "" : s.Replace('<', '‹'); // stray '<' must not read as a tag
    }
}
