using System;

namespace SodApi;

/// <summary>
/// One row of a settings page, described independently of any UI.
///
/// <para>The same model serves both paths.  For mods with a <see cref="ModContext"/> the model
/// is derived from the declared <see cref="ModSettings"/> and <see cref="ModHotkeys"/>; for
/// everything else (localisation, Twitch, identity) it is maintained by the page source
/// itself, so one list of rows drives building and refresh for all of them.</para>
///
/// <para>A model is rebuilt on every menu open and on every change; property getters are
/// re-evaluated at that point, which is how rows whose shown value depends on other settings
/// (hotkey conflicts, host-set caps) update themselves.</para>
/// </summary>
internal sealed class RowModel
{
    public RowKind Kind;

    /// <summary>Row label: header and button text.</summary>
    public LocalizedText Label;

    /// <summary>Hover text.  Null falls back to the loader tooltip table, then the name.</summary>
    public LocalizedText Tooltip;

    /// <summary>Owning mod, for the loader tooltip table fallback.  Null for built-in rows.</summary>
    public ModContext Owner;

    // ---- sources (exactly one drives a row; all re-applied on menu open) ----

    /// <summary>A <see cref="ModSettings.Setting"/>, provided the mod uses its setting store.</summary>
    public Setting Setting;

    /// <summary>A declared hotkey rebinder.</summary>
    public Hotkey Hotkey;

    /// <summary>Computed value for <see cref="RowKind.Status"/>.</summary>
    public Func<string> Text;

    /// <summary>Computed suffix shown after the label of <see cref="RowKind.Header"/> rows.</summary>
    public Func<string> Suffix;

    // ---- direct bindings ----

    public Func<bool> GetBool;          public Action<bool> SetBool;
    /// <summary>
    /// Steps is the slider's top index; values below 1 are treated as 1.
    /// </summary>
    public int Steps;                   public Func<int> GetIndex;
    public Action<int> SetIndex;        public Func<int, string> FormatIndex;
    /// <summary>
    /// For a Choice, null or empty Keys produce no row at all.
    /// </summary>
    public string[] Keys;               public Func<int, string> LabelAt;
    public Func<string> GetText;        public Action<string> SetText;
    public string DefaultText;          public bool SingleKey;
    public Action Click;

    /// <summary>Extra lines appended dynamically to the hover text (e.g. "Currently held for
    /// hotkey rebinding by a mod.").  Null when there is nothing to add.</summary>
    public Func<string> ExtraTip;

    /// <summary>True when the row must not be edited.  The reason, where shown, belongs in
    /// <see cref="ReadOnly"/> groups and the hover text - it does not colour the row, because
    /// the grey tint was found to make benign locks look like broken rows.</summary>
    public Func<bool> Locked;           public bool ReadOnly;

    /// <summary>
    /// ReadOnly always wins; a Locked getter that throws counts as unlocked.
    /// </summary>
    public bool IsLocked
    {
        get
        {
            if (ReadOnly) return true;
            try { return Locked != null && Locked(); } catch { return false; }
        }
    }
}
