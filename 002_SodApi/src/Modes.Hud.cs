/*
 * Shows the running match in a translucent panel at the top of the screen. The panel is built
 * once, when the main menu is first ready after a mode is declared. Its label recomputes Text
 * every half second. A separate half-second tick shows the panel only while the world is ready, a
 * mode is running and that mode's Board flag is set.
 */
using BepInEx.Logging;
using SodApi.Net;
using SodApi.Net.Abstractions;
using UnityEngine;

namespace SodApi;

/// <summary>
/// The HUD of the modes layer: a panel with the running match's round, clock and scores.
/// </summary>
internal static class ModesHud
{
    private static bool _built;
    private static UiPanel? _panel;

    internal static void Ensure()
    {
        if (_built) return;
        // Set before subscribing, so each later Ensure call (one per newly declared mode) adds no
        // second overlay or tick.
        _built = true;

        Sod.Game.MainMenuReady.Once(Kit.Self, _ =>
        {
            Overlay.Create("modes", c =>
            {
                _panel = Widgets.Panel(c, new Color(0.05f, 0.04f, 0.09f, 0.7f))
                    .Place(UiAnchor.Top, 0f, 14f, 380f, 92f);
                // The label starts hidden behind its panel and is refreshed even while hidden, so
                // it already holds current text when the tick shows it.
                Widgets.Label(_panel, new LocalizedText(Text), 14f, UiAnchor.Top).Fill(10f, 6f, 10f, 6f).AutoRefresh = 0.5f;
                _panel.Visible = false;
            }, OverlayLayer.Screen)
            .Show = OverlayVisibility.InWorld;

            Kit.Self.Ticks.Every(0.5, "Modes HUD", () =>
            {
                try
                {
                    var m = ModesEngine.Running;
                    if (_panel != null) _panel.Visible = GameState.WorldReady && m != null && m.Board;
                }
                catch
                {
                }
            });
        });
    }

    private static string Text()
    {
        var m = ModesEngine.Running;
        // No running mode gives an empty string; the tick hides the panel in that case too.
        if (m == null) return "";

        var sb = new System.Text.StringBuilder();
        // Rounded up so a fraction still reads as a second: 0.3 seconds left shows 1.
        var left = (int)Math.Ceiling(m.SecondsLeft);

        sb.Append("<b>").Append(m.Name.Resolve()).Append("</b>");
        if (m.Rounds > 1) sb.Append(" · ").Append(string.Format(ModesEngine.T("round {0}/{1}", "раунд {0}/{1}").Resolve(), m.Round, m.Rounds));
        switch (m.Phase)
        {
            case ModePhase.Countdown: sb.Append(" · ").Append(ModesEngine.T("get ready", "приготовьтесь").Resolve()); break;
            case ModePhase.Break: sb.Append(" · ").Append(ModesEngine.T("break", "перерыв").Resolve()).Append(' ').Append(left); break;
            // Only timed rounds get a clock, as minutes and two-digit seconds: 125 seconds left
            // becomes 2:05.
            case ModePhase.Playing: if (m.RoundLen > 0) sb.Append(" · ").Append(left / 60).Append(':').Append((left % 60).ToString("00")); break;
        }

        if (m.ScoreToWin > 0) sb.Append(" · ").Append(string.Format(ModesEngine.T("to {0}", "до {0}").Resolve(), m.ScoreToWin));
        sb.Append('\n');

        // Teams show their combined score; otherwise a line of the three best scorers.

        if (m.Teams.Count > 0)
        {
            for (var i = 0; i < m.Teams.Count; i++)
            {
                var t = m.Teams[i];
                if (i > 0) sb.Append("   ");
                sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(t.Color)).Append('>').Append(t.Name.Resolve()).Append(' ').Append(m.TeamScore(t)).Append("</color>");
            }

            var mine = m.TeamOf(default);
            if (mine != null) sb.Append('\n').Append(string.Format(ModesEngine.T("You: {0} · {1} pts", "Вы: {0} · {1} очк.").Resolve(), mine.Name.Resolve(), m.Score(default)));
        }
        else
        {
            var lb = m.Leaderboard();
            // Capped at three entries; an empty leaderboard leaves the second line blank.
            for (var i = 0; i < lb.Count && i < 3; i++)
            {
                if (i > 0) sb.Append("   ");
                var (p, s) = lb[i];
                sb.Append(i + 1).Append(". ").Append(p.IsLocal ? "<b>" + p.Name + "</b>" : p.Name).Append(' ').Append(s);
            }
        }

        return sb.ToString();
    }
}
