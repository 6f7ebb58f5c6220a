/*
 * Shows a top-right text readout of frame rate, worst frame time, game phase, session role, player
 * count and error totals while Visible is set. Tick must be called repeatedly; it builds the
 * overlay lazily and refreshes the text at most once per 0.25 of Ticks.Now. Any failure in Build
 * sets _failed, which stops all later Ticks.
 */
using System;
using System.Globalization;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SodApi;

// A small running readout for developers - off by default.
internal static class DiagOverlay
{
    private static bool _visible, _failed;
    private static GameObject? _go;
    private static TextMeshProUGUI? _text;
    private static double _next;

    internal static bool Visible
    {
        get => _visible;
        // Setting this before the overlay exists only records the flag; Build applies it when it
        // creates the object.
        set { _visible = value; try { if (_go.IsAlive()) _go!.SetActive(value); } catch { } }
    }

    internal static void Tick()
    {
        if (!_visible || _failed) return;
        double now = Ticks.Now;
        if (now < _next) return;
        _next = now + 0.25;             // readout cadence only; never touches sim or ids
        // Rebuilds when the GameObject is gone or the text component was never set.
        if (!_go.IsAlive() || _text == null) Build();
        if (_text == null) return;

        var inv = CultureInfo.InvariantCulture;
        DiagErrors.Totals(out long errors, out long nre);
        string text =
            $"SOD API 0.8.0  {DiagCosts.Fps.ToString("0", inv)} fps  worst {DiagCosts.WorstRecentMs.ToString("0.0", inv)} ms\n" +
            $"{GameState.Phase}{(GameState.WorldReady ? " (world ready)" : "")}  {SessionState.Role}  players {SessionState.PlayerIds.Count}\n" +
            $"errors {errors}  nre {nre}\n" +
            DiagCosts.TopLine(4);
        _text.text = text;
    }

    private static void Build()
    {
        try
        {
            // The old object is destroyed first so rebuilds do not pile up canvases.
            if (_go.IsAlive()) UnityEngine.Object.Destroy(_go);
            _go = new GameObject("SodApi_DevOverlay");
            UnityEngine.Object.DontDestroyOnLoad(_go);
            var canvas = _go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above screen-space overlay canvases with a lower sorting order.
            canvas.sortingOrder = 32001;
            var textGo = new GameObject("Text");
            textGo.transform.SetParent(_go.transform, false);
            var rt = textGo.AddComponent<RectTransform>();
            // Anchored and pivoted at the top-right corner, inset 8 pixels on each axis.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(-8f, -8f);
            rt.sizeDelta = new Vector2(560f, 110f);
            _text = textGo.AddComponent<TextMeshProUGUI>();
            _text.fontSize = 15f;
            _text.color = new Color(0.75f, 1f, 0.8f, 0.95f);
            _text.raycastTarget = false;
            // Rich text off, so any tags in the readout show literally.
            _text.richText = false;
            _text.alignment = TextAlignmentOptions.TopRight;
            _go.SetActive(_visible);
        }
        catch (Exception e)
        {
            _failed = true;                     // the overlay disabling itself must not be a loop
            _text = null;
            Kit.Log?.LogWarning($"[Diagnostics] developer overlay could not be created: {Guard.Unwrap(e).Message}");
        }
    }
}
