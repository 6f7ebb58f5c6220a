using UnityEngine;

namespace SodApi;

/// <summary>
/// Hotkey parsing and polling. Format: "Ctrl+Shift+F10", "Alt+F9", "F3", "Num5". Text that
/// does not name a key combination turns the hotkey off.
/// </summary>
internal readonly struct DiagKey
{
    private readonly KeySpec _spec;
    private DiagKey(KeySpec spec) { _spec = spec; }

    /// <summary>True when there is a key to poll.</summary>
    internal bool IsSet => !_spec.IsNone;

    /// <summary>
    /// Parses text like "Ctrl+Shift+F12". If the text is not a key combination, the result
    /// is unset. Pass <paramref name="setting"/> to be warned about text that is not a key combination.
    /// </summary>
    internal static DiagKey Parse(string spec, string setting = null)
    {
        // Unparsable text returns default, the same value as a DiagKey that was never parsed, so
        // it reads as unset.
        if (KeySpec.TryParse(spec, out var parsed)) return new DiagKey(parsed);
        // A null setting keeps built-in defaults quiet, so only user-supplied text is reported.
        if (setting != null) Kit.Log?.LogWarning($"[Diagnostics] {setting} = \"{spec}\" is not a key combination (examples: Ctrl+Shift+F12, Alt+F9, F8); that key is off.");
        return default;
    }

    /// <summary>True on the frame the key goes down with its modifiers matching.</summary>
    internal bool Down() => !_spec.IsNone && Input.GetKeyDown(_spec.Key) && Modifiers.Match(in _spec);

    public override string ToString() => _spec.IsNone ? "none" : _spec.Text;
}
