using System;
using System.Collections.Generic;
using UnityEngine;

namespace SodApi;

/// Configures a computer app while it is being declared.
public sealed class ComputerAppBuilder : ComputerRulesBuilder<ComputerAppBuilder>
{
    readonly ModComputerApp _a;
    Dictionary<ComputerScreenKind, (string Path, Action<PcView> Connect)> _designs;

    internal ComputerAppBuilder(ModComputerApp app) { _a = app; }

    internal ModComputerApp App => _a;
    internal override List<Func<ComputerInfo, bool>> PlaceRules => _a.Places;
    internal override List<Func<CitizenRef, ComputerInfo, bool>> AccountRules => _a.Accounts;
    /// <summary>
    /// Runs the sealed check and nothing else, so the rule methods of the base class fail the same
    /// way after declaration.
    /// </summary>
    internal override void CheckOpen() => Set(() => { });

    ComputerAppBuilder Set(Action a)
    {
        if (_a.Sealed) throw new InvalidOperationException("Computer app '" + _a.Id + "' is already declared; configure it inside the Sod.Content.ComputerApp call.");
        a();
        return this;
    }

    /// Builds the app's screen each time it opens.
    public ComputerAppBuilder OnOpen(Action<ComputerScreen> build)
        => Set(() => _a.OpenCallback = build ?? throw new ArgumentNullException(nameof(build)));

    public ComputerAppBuilder OnClose(Action<ComputerScreen> handler) => Set(() => _a.CloseCallback = handler);

    public ComputerAppBuilder Icon(string pngFile) => Set(() => _a.IconFile = pngFile);

    public ComputerAppBuilder Icon(Texture2D texture) => Set(() => _a.IconTexture = texture);

    /// Uses the icon of one of the game's apps.
    public ComputerAppBuilder IconLike(string gameAppName) => Set(() => _a.IconFromApp = gameAppName);

    public ComputerAppBuilder HideIcon() => Set(() => _a.NoIcon = true);

    /// Stands in for the given screens of the game; the app's own screen is never one of them.
    public ComputerAppBuilder Replace(params ComputerScreenKind[] screens) => Set(() =>
    {
        // A null list counts as none, and the app's own screen is skipped.
        foreach (var k in screens ?? Array.Empty<ComputerScreenKind>())
            if (k != ComputerScreenKind.App) _a.ReplacedKinds.Add(k);
    });

    public ComputerAppBuilder Keep(params ComputerScreenKind[] screens) => Set(() =>
    {
        // Undoes Replace for the given screens; screens never replaced are ignored.
        foreach (var k in screens ?? Array.Empty<ComputerScreenKind>()) _a.ReplacedKinds.Remove(k);
    });

    /// How long the app takes to load, between 0 and 30 seconds.
    public ComputerAppBuilder LoadTime(float seconds) => Set(() => _a.LoadSeconds = Mathf.Clamp(seconds, 0f, 30f));

    public ComputerAppBuilder Design(string path, Action<PcView> connect = null) => Design(ComputerScreenKind.App, path, connect);

    /// Shows a design on the given screen; a screen without its own design falls back to the app's, then to any.
    public ComputerAppBuilder Design(ComputerScreenKind screen, string path, Action<PcView> connect = null)
    {
        if (string.IsNullOrEmpty(path)) throw new ArgumentException("A design path is required.", nameof(path));
        var mod = App.Mod;
        // The open callback is set only on the first design; later designs only fill the map. A
        // later OnOpen replaces it, and this replaces any earlier OnOpen.
        if (_designs == null)
        {
            var map = _designs = new Dictionary<ComputerScreenKind, (string Path, Action<PcView> Connect)>();
            OnOpen(s =>
            {
                if (!map.TryGetValue(s.Kind, out var d) && !map.TryGetValue(ComputerScreenKind.App, out d))
                    foreach (var any in map.Values) { d = any; break; }
                var view = s.Show(mod.Ui.Design(d.Path));
                d.Connect?.Invoke(view);
            });
        }
        // Naming the same screen again replaces its earlier path and connect.
        _designs[screen] = (path, connect);
        return this;
    }
}
