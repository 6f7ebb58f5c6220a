using System;
using System.Collections.Generic;

namespace SodApi;

/// <summary>
/// A mod's interface kit: designs loaded for its paths and shown as views.
/// </summary>
public sealed class ModUi
{
    private readonly ModContext _mod;
    /// <summary>
    /// Paths are case-insensitive, so "Main.json" and "main.json" share one cached design.
    /// </summary>
    private readonly Dictionary<string, UiDesign> _designs = new Dictionary<string, UiDesign>(StringComparer.OrdinalIgnoreCase);

    internal ModUi(ModContext mod) => _mod = mod;

    /// <summary>The design at a path, loaded and cached; throws if the file is absent or invalid.</summary>
    public UiDesign Design(string path)
    {
        if (string.IsNullOrEmpty(path))
            throw new ArgumentException("A design path is required.", nameof(path));

        // The lock spans the load, so concurrent callers get one instance per path. A failed load
        // caches nothing and throws again on the next call.
        lock (_designs)
        {
            if (_designs.TryGetValue(path, out UiDesign? cached))
                return cached;

            UiDesign design = UiDesign.Load(_mod, path);
            _designs[path] = design;
            return design;
        }
    }

    /// <summary>Loads a design and shows it as a view.</summary>
    public UiView Show(string path) => Design(path).Show();
}
