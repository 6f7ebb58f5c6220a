using UnityEngine;

namespace SodApi;

/// <summary>
/// The game's own palette, read straight out of the game rather than invented: off-white text on navy panels,
/// dusty-blue and cream alternating in descriptions, a pink that shows up on focus, faves and the lens flare,
/// and a muted red that plain <c>#FFFFFF</c> never produces. When a legacy page writes one of those hexes, the
/// native builder has it painted in that exact colour (see <see cref="LegacyPages.Hues"/>).
/// </summary>
public static class UiColors
{
	// -- the game's own palette (read off scene instances and cached blueprints, see UiKit.md)

	/// <summary>The game's window background: Gradient_transparent512_noBorder under base/night mode overrides —
	/// 512 wide, a navy gradient, sliced, with about 29 px of chamfered corner and 23/30 px caps. All four
	/// popup windows, every checklist row and the book panels wear it.
	/// Halo's strongest, DeepBackground, is 0.1764 / 0.0745 / 0.6471; this one is lower still.</summary>
	public static readonly Color Panel = new(0.04f, 0.035f, 0.09f, 0.94f);
	/// <summary>A quieter standing fill, for chrome that sits inside another panel.</summary>
	public static readonly Color PanelLight = new(0.12f, 0.1f, 0.24f, 0.92f);
	/// <summary>The highlight behind a main-menu action (Highlight_3 on NewPlayGameButton).</summary>
	public static readonly Color Button = new(0.2f, 0.17f, 0.42f, 0.95f);
	/// <summary>
	/// Hover, pressed and disabled fills are UiButton's defaults, chosen by its state number in
	/// Repaint.
	/// </summary>
	public static readonly Color ButtonHover = new(0.33f, 0.28f, 0.62f, 1f);
	public static readonly Color ButtonPressed = new(0.13f, 0.11f, 0.28f, 1f);
	public static readonly Color ButtonDisabled = new(0.16f, 0.15f, 0.22f, 0.55f);
	/// <summary>Body text.</summary>
	public static readonly Color Text = new(1f, 1f, 1f, 1f);
	/// <summary>Descriptions run dusty-blue and cream in alternation, about 8:1 on the navy.</summary>
	public static readonly Color TextDim = new(0.859f, 0.753f, 0.671f, 1f);
	/// <summary>The game's own pink — the <c>#FFA5B7</c> its legacy pages write by hand, the "Important" line on
	/// its inspect windows, the focus outline, the faves, and the lens flare (sampled: a near-flat ~255/165/183).</summary>
	public static readonly Color Accent = new(1f, 0.643f, 0.718f, 1f);
	/// <summary>Muted sage and soft gold — the checklist's progress fill (Halo's PowerProgressFill)
	/// and its titles.</summary>
	public static readonly Color Success = new(0.56f, 0.82f, 0.56f, 1f);
	public static readonly Color Warning = new(0.91f, 0.76f, 0.44f, 1f);
	/// <summary>Muted salmon red — the game's warning colour, never plain white.</summary>
	public static readonly Color Error = new(0.9f, 0.33f, 0.36f, 1f);
	public static readonly Color Field = new(0.02f, 0.02f, 0.05f, 0.92f);

	/// <summary>#rrggbb or #rrggbbaa → Unity colour. Anything unreadable comes back white, which is what a plain
	/// label wants anyway.</summary>
	public static Color Hex(string hex)
	{
		// Null or empty input gives white, the same as any unreadable value.
		if (string.IsNullOrEmpty(hex)) return Color.white;

		// Surrounding whitespace and any leading '#' characters are dropped, so " #FFA5B7 "
		// parses.
		var h = hex.Trim().TrimStart('#');
		// Only 6 or 8 hex digits are accepted; three-digit shorthand and non-hex text come back
		// white.
		if ((h.Length != 6 && h.Length != 8)
		    || !uint.TryParse(h, System.Globalization.NumberStyles.HexNumber,
			    System.Globalization.CultureInfo.InvariantCulture, out var v))
			return Color.white;

		// Six digits get an opaque alpha byte appended: "FFA5B7" becomes 0xFFA5B7FF.
		if (h.Length == 6) v = (v << 8) | 0xFFu;
		// Bytes are read as RRGGBBAA: 0xFFA5B7FF gives (1, 165/255 ≈ 0.647, 183/255 ≈ 0.718, 1).
		return new Color(
			((v >> 24) & 0xFF) / 255f,
			((v >> 16) & 0xFF) / 255f,
			((v >> 8) & 0xFF) / 255f,
			(v & 0xFF) / 255f);
	}
}
