using System.Collections.Generic;
using UnityEngine;

namespace SodApi;

/// <summary>An overlay panel with a progress bar per HUD-enabled stat — rebuilt when a new
/// HUD stat is declared. Shown in-world only; the bars refresh on a coarse timer.</summary>
internal static class StatsHud
{
    private static OverlayCanvas? _canvas;
    private static readonly List<(ModStat S, UiLabel Name, UiProgressBar Bar)> _rows = new();
    private static bool _ticking;

    internal static void Build()
    {
        var rows = StatsEngine.AllStats().FindAll(s => s.HudOn);
        _rows.Clear();
        _canvas = Overlay.Create("stats", root =>
        {
            // The overlay callback refills _rows itself, so the rows always match the bars it
            // builds.
            _rows.Clear();
            var stats = StatsEngine.AllStats().FindAll(s => s.HudOn);
            // 26px per row above an 8px inset:
            var panel = UiLayout.Place(Widgets.Panel(root, new Color(0.05f, 0.04f, 0.09f, 0.62f)), UiAnchor.BottomLeft, 20, 186, 320, 8 + stats.Count * 26);
            for (var i = 0; i < stats.Count; i++)
            {
                var s = stats[i];
                // With 3 stats, i = 0 sits at y = 60 and i = 2 at y = 8.
                var y = 8 + (stats.Count - 1 - i) * 26;                                 // first declared stat sits at the top
                var name = UiLayout.Place(Widgets.Label(panel, s.Name, 13, UiAnchor.Left), UiAnchor.BottomLeft, 8, y + 6, 190, 18);
                var bar = UiLayout.Place(Widgets.ProgressBar(panel, 0, s.HudColor), UiAnchor.BottomLeft, 200, y + 8, 112, 12);
                _rows.Add((s, name, bar));
            }
        }, OverlayLayer.Hud);
        _canvas.Show = OverlayVisibility.InWorld;
        // The timer is registered once, so Build calls from Rebuild never add a second timer.
        if (!_ticking)
        {
            _ticking = true;
            Kit.Self.Ticks.Every(0.5, "Stats HUD", Refresh);
        }
    }

    /// <summary>A stat declared after the bars were built: rebuild the panel (declarations happen
    /// once, at setup, so this is rare).</summary>
    internal static void Rebuild()
    {
        if (_canvas == null) return;
        // The old canvas is dropped even when Destroy throws.
        try { _canvas.Destroy(); } catch { }
        _canvas = null;
        Build();
    }

    private static void Refresh()
    {
        if (_canvas == null) return;
        if (!GameState.WorldReady) { _canvas.Visible = false; return; }
        var any = false;
        foreach (var (s, name, bar) in _rows)
        {
            try
            {
                var disabled = s.Mod.IsDisabled || s.Mod.IsSessionOff;
                var value = disabled ? 0f : s.Get();
                // A row is hidden while its value is below HudFrom or its mod is off.
                var show = !disabled && value >= s.HudFrom;
                name.Visible = bar.Visible = show;
                if (!show) continue;
                any = true;
                bar.Value = s.Fraction();
                name.Text = (LocalizedText)(s.Name.Resolve() + "  " + (s.Format != null ? s.Format(value) : value.ToString("0")));
            }
            catch { }
        }
        // The whole panel is hidden when no row is shown.
        _canvas.Visible = any;
    }
}
