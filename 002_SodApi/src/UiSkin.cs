#pragma warning disable CS0067

using System;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SodApi;

/// <summary>Internal: the game's own interface art, adopted from sprites the Unity asset bundle already contains.
/// Values verified against its cached blueprints and the in-scene instances (see UiKit.md): capture PrefabControls,
/// read the sprites off the prefabs it holds, recolour. Nothing is re-imported; where the game does not expose a
/// piece (the seven menu buttons are assembled at runtime, so they carry mod art), we say so.</summary>
internal static class UiSkin
{
	/// <summary>The background the game uses on every popup window, checklist row and book panel
	/// (Gradient_transparent512_noBorder, night/base mode scene overrides): navy, very high alpha, nine-sliced.</summary>
	internal static readonly Color PanelFill = new(0.04f, 0.035f, 0.09f, 0.94f);
	/// <summary>The decorative 'X' pattern the status panel carries (Background_2), lavender, very quiet.</summary>
	internal static readonly Color DecoTint = new(0.62f, 0.5f, 0.9f, 0.40f);
	/// <summary>The aura the seven menu buttons wear (Glow_2 on the main menu).</summary>
	internal static readonly Color GlowRest = new(1f, 1f, 1f, 0.55f);
	internal static readonly Color GlowHot = new(1f, 1f, 1f, 1f);
	/// <summary>The game's own pink — focus, faves, the lens flare.</summary>
	internal static readonly Color Pink = new(1f, 0.643f, 0.718f, 1f);

	/// <summary>The only retry valve for a harvest that produced nothing. A lone sweep every couple of seconds
	/// costs a few microseconds, and it is what fixed the layering where a one-shot grab could fire before
	/// the window had laid out and leave every widget plain for the whole session.</summary>
	private static double _nextTry;
	/// <summary>True once a sprite has actually been read this session; the "harvest succeeded" line then logs once.</summary>
	private static bool _logged;

	internal static Sprite Glow;
	internal static Sprite InnerFrame;
	internal static Sprite Highlight;
	internal static Sprite Deco;
	internal static Sprite BarBack, BarFill, Close, Flare;
	internal static Material Additive;
	internal static Material FlareMat;
	internal static Material FontMat;
	internal static TMP_FontAsset Font;

	/// <summary>
	/// Cheap enough to poll on every widget build: after success it is one liveness check, and
	/// before success Harvest returns at once while throttled.
	/// </summary>
	internal static bool Ready
	{
		get
		{
			// Glow alone decides readiness, and once it is read Harvest no longer runs, so any
			// other piece still missing at that moment stays missing.
			if (Glow.IsAlive()) return true;
			Harvest();
			return Glow.IsAlive();
		}
	}

	private static void Harvest()
	{
		// Stamps the next try before any work, so a missing PrefabControls or a thrown error also
		// waits 2.0 before the next attempt (a sweep at 10.0 blocks retries until 12.0).
		if (Ticks.Now < _nextTry) return;
		_nextTry = Ticks.Now + 2.0;
		try
		{
			// The game's PrefabControls may not exist yet; this counts as an empty harvest and is
			// retried after the throttle.
			var pc = PrefabControls.Instance;
			if (pc == null) return;

			var cb = pc.checklistButton != null ? pc.checklistButton.transform : null;
			if (cb != null)
			{
				// Each piece is read on its own: a missing child only leaves that one field null,
				// and it never stops the rest of the sweep.
				Glow = SpriteOf(cb);
				BarBack = SpriteOf(cb.Find("ProgressBackground"));
				BarFill = SpriteOf(cb.Find("Progress"));
				var tmp = cb.Find("ItemText")?.GetComponent<TextMeshProUGUI>();
				// Font and its material are taken together so the label material always belongs to
				// the font it is paired with.
				if (tmp != null && tmp.font != null) { Font = tmp.font; FontMat = tmp.fontSharedMaterial; }
			}
			var opt = pc.dialogOption != null ? pc.dialogOption.transform : null;
			if (opt != null)
			{
				Highlight = SpriteOf(opt);
				var border = opt.Find("Border")?.GetComponent<Image>();
				if (border != null) { InnerFrame = border.sprite; Additive = border.material; }
			}
			var se = pc.statusElement != null ? pc.statusElement.transform : null;
			if (se != null) Deco = SpriteOf(se.Find("DecoPatern"));
			var iw = pc.infoWindow != null ? pc.infoWindow.transform : null;
			if (iw != null)
			{
				Close = SpriteOf(iw.Find("CloseButton"));
				var img = iw.Find("LensFlare")?.GetComponent<Image>();
				if (img != null) { Flare = img.sprite; FlareMat = img.material; }
			}

			// The success line is logged once per session, however many harvests run.
			if (Glow.IsAlive() && !_logged)
			{
				_logged = true;
				Kit.Log?.LogInfo($"UI: widgets use the game's interface art " +
					$"(pattern {Deco.IsAlive()}, fill {Highlight.IsAlive()}, font {Font.IsAlive()}).");
			}
		}
		catch (Exception e)
		{
			// A failed read falls back to the same two-second retry as an empty one; widgets
			// dressed meanwhile stay plain.
			Kit.Self?.Log.Once("ui-skin", "UI: the game's interface art could not be read; widgets stay plain: " +
				Guard.Unwrap(e).Message, LogLevel.Warning);
		}
	}

	/// <summary>Il2Cpp has no interfaces, so Image.sprite arrives as Sprite. Guarded: never on the player's screen.</summary>
	private static Sprite SpriteOf(Transform t)
	{
		// Null transform, missing Image or a thrown interop error all return null, so callers only
		// need an IsAlive check.
		try
		{
			var i = t != null ? t.GetComponent<Image>() : null;
			return i != null ? i.sprite : null;
		}
		catch { return null; }
	}

	// -- application

	/// <summary>A child Image that never takes input, tracks its parent, and sits exactly where asked.</summary>
	internal static Image Layer(RectTransform parent, string name, Sprite sprite, Color color,
		float outset, Image.Type type, Material mat = null, bool first = false)
	{
		var go = new GameObject(name) { layer = 5 /*UI*/ };
		var r = go.AddComponent<RectTransform>();
		r.SetParent(parent, false);
		r.anchorMin = Vector2.zero;
		r.anchorMax = Vector2.one;
		// Positive outset grows the layer past the parent on every side, and negative insets it:
		// on a 300x100 parent, 12 gives 324x124 and -6 gives 288x88.
		r.offsetMin = new Vector2(-outset, -outset);
		r.offsetMax = new Vector2(outset, outset);
		// Earlier siblings draw first, so a first sibling sits behind the parent's other children.
		if (first) r.SetAsFirstSibling();
		var img = go.AddComponent<Image>();
		img.sprite = sprite;
		img.type = type;
		img.color = color;
		// Decorative layers must not swallow pointer events meant for the widget under them.
		img.raycastTarget = false;
		if (mat != null) img.material = mat;
		return img;
	}

	/// <summary>The game's own window background, the pattern laid under it, and the glow frame around it.</summary>
	internal static void DressPanel(UiPanel p)
	{
		// Without the game's art the widget keeps its plain look; nothing here re-dresses it
		// later.
		if (!Ready) return;
		try
		{
			p.Image.color = PanelFill;
			// Pattern goes to index 0 and the frame to index 1, above the pattern but below the
			// panel's own children; without a pattern the frame takes index 0.
			if (Deco.IsAlive()) Layer(p.Rect, "Pattern", Deco, DecoTint, -6f, Image.Type.Tiled, first: true);
			p.Frame = Layer(p.Rect, "Frame", Glow, GlowRest, 12f, Image.Type.Sliced);
			p.Frame.transform.SetSiblingIndex(Deco.IsAlive() ? 1 : 0);
		}
		catch { }
	}

	internal static void DressButton(UiButton b)
	{
		if (!Ready) return;
		try
		{
			if (Highlight.IsAlive())
			{
				b.Background.sprite = Highlight;
				b.Background.type = Image.Type.Tiled;
			}
			// Frame is put first among the button's children so the label draws over the aura.
			b.Frame = Layer(b.Rect, "Frame", Glow, GlowRest, 10f, Image.Type.Sliced, first: true);
		}
		catch { }
	}

	internal static void DressField(UiTextField f)
	{
		if (!Ready) return;
		try
		{
			if (InnerFrame.IsAlive())
				f.Frame = Layer(f.Rect, "Frame", InnerFrame, new Color(1f, 1f, 1f, 0.5f), 0f, Image.Type.Sliced, first: true);
		}
		catch { }
	}

	internal static void DressBar(UiProgressBar bar)
	{
		if (!Ready) return;
		try
		{
			// The fill is tiled rather than sliced, so shrinking it through anchorMax repeats the
			// art instead of squeezing it.
			if (BarBack.IsAlive()) { bar.Back.sprite = BarBack; bar.Back.type = Image.Type.Sliced; }
			if (BarFill.IsAlive()) { bar.Fill.sprite = BarFill; bar.Fill.type = Image.Type.Tiled; }
		}
		catch { }
	}

	/// <summary>The game's body font, once it has been read.</summary>
	internal static void DressLabel(TextMeshProUGUI tmp)
	{
		// Only nudges a harvest (still throttled); if Glow is already read, Ready returns without
		// harvesting and the font stays as it is.
		if (!Font.IsAlive()) _ = Ready;
		try
		{
			if (Font.IsAlive())
			{
				tmp.font = Font;
				// A null material keeps the label's current one rather than clearing it.
				if (FontMat != null) tmp.fontSharedMaterial = FontMat;
			}
		}
		catch { }
	}
}
