using System;

namespace SodApi;

/// <summary>
/// Builds a request for a planned murder. It holds the style (a registered mod or a style
/// name), the killer, the victim, whether to keep the killer, and the pause before the murder.
/// </summary>
public sealed class MurderPlanBuilder
{
    /// <summary>
    /// StyleMod and StyleName exclude each other: each Style overload sets one and clears the
    /// other, so the last Style call decides the style.
    /// </summary>
    internal ModMurderMO  StyleMod;
    internal string       StyleName;
    internal CitizenRef   KillerRef;
    internal CitizenRef   VictimRef;
    internal bool         Keep;
    /// <summary>
    /// Null means neither After nor Now was called. Zero means no pause was chosen on purpose.
    /// </summary>
    internal float?       PauseHours;

    /// <summary>
    /// Only this assembly creates builders. Mods get one from the facade rather than constructing
    /// it.
    /// </summary>
    internal MurderPlanBuilder() { }

    /// <summary>Plan with the style this mod registered.</summary>
    public MurderPlanBuilder Style(ModMurderMO style)
    {
        StyleMod  = style ?? throw new ArgumentNullException(nameof(style));
        StyleName = null;
        return this;
    }

    /// <summary>Plan with a style by name (surrounding whitespace is trimmed).</summary>
    public MurderPlanBuilder Style(string styleName)
    {
        if (string.IsNullOrWhiteSpace(styleName)) throw new ArgumentException("Give a killer style name.", nameof(styleName));
        StyleName = styleName.Trim();
        StyleMod  = null;
        return this;
    }

    /// <summary>Name the killer.</summary>
    public MurderPlanBuilder Killer(CitizenRef killer) { KillerRef = killer; return this; }

    /// <summary>Name the victim.</summary>
    public MurderPlanBuilder Victim(CitizenRef victim) { VictimRef = victim; return this; }

    /// <summary>Keep the killer.</summary>
    public MurderPlanBuilder KeepKiller() { Keep = true; return this; }

    /// <summary>The pause before the murder, in game hours; a negative span counts as zero.</summary>
    public MurderPlanBuilder After(GameSpan pause)
    {
        // TotalHours is a double narrowed to float. For example, a span of -2 hours stores 0, and
        // 90 minutes stores 1.5.
        PauseHours = (float)Math.Max(0, pause.TotalHours);
        return this;
    }

    /// <summary>No pause.</summary>
    public MurderPlanBuilder Now()
    {
        PauseHours = 0;
        return this;
    }
}

/// <summary>
/// One planned or running murder in plain values: its style, the killer and the victim, and
/// the phase it has reached. Intended for reports and diagnostics.
/// </summary>
public sealed class MurderPlanInfo
{
    internal MurderPlanInfo() { }

    /// <summary>Whether this is an actual murder, as opposed to "nothing here" from the facade.</summary>
    public bool IsKnown { get; internal set; }

    /// <summary>The murder's id; -1 when there is none.</summary>
    public int MurderId { get; internal set; } = -1;

    /// <summary>The style's name.</summary>
    public string Style { get; internal set; } = "";

    /// <summary>Whether the murder loop is active.</summary>
    public bool IsLoopActive { get; internal set; }

    /// <summary>Whether a murder is running now.</summary>
    public bool IsRunning { get; internal set; }

    /// <summary>Whether a murder is planned.</summary>
    public bool IsPlanned { get; internal set; }

    /// <summary>The killer.</summary>
    public CitizenRef Killer { get; internal set; }

    /// <summary>The victim.</summary>
    public CitizenRef Victim { get; internal set; }

    /// <summary>The style a mod registered, if any.</summary>
    public ModMurderMO StyleMod { get; internal set; }

    /// <summary>The kind of case.</summary>
    public MurderCaseKind CaseKind { get; internal set; }

    /// <summary>The phase the murder has reached.</summary>
    public MurderPhase Phase { get; internal set; }

    /// <summary>The pause in game hours.</summary>
    public float PauseHours { get; internal set; }

    /// <summary>One readable line.</summary>
    public override string ToString()
    {
        // A "nothing here" result prints a fixed line, so the default id of -1 and the empty style
        // never show up as if they were real.
        if (!IsKnown) return "murder director: unknown here";
        // Interpolation uses the current culture, and "0.#" drops a zero fraction, so a pause of 2
        // prints "2" and 0.5 prints "0.5".
        return $"killer {Killer}, victim {Victim}, style '{Style}', {CaseKind}, phase {Phase}, pause {PauseHours:0.#} h"
               + (IsPlanned ? ", planned" : "") + (IsRunning ? ", running" : "");
    }
}
