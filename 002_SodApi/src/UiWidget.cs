using System;
using Il2CppInterop.Runtime.Attributes;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SodApi;

/// <summary>
/// A widget is a thin handle over a plain Unity <see cref="GameObject"/> carrying a <see cref="RectTransform"/>;
/// nothing ever moves. Position is a margin rule in the canvas's 1920x1080 reference space, re-laid by the
/// parent list the way the game lays menu buttons and book lines (<see cref="UiLayout"/>).
/// </summary>
public abstract class UiWidget
{
	private readonly GameObject _go;

	/// <summary>Last layout in reference coordinates (relative to the canvas centre). <see cref="UiLayout.Set"/>.</summary>
	internal float W, H, X, Y, ML, MT, MR, MB;
	internal UiAnchor Anchor = UiAnchor.Center;
	/// <summary>One canvas hosts every widget of a surface; resolved lazily and re-resolved if it died.</summary>
	private Canvas _canvas;
	/// <summary><see cref="UiLayout.ClipTo"/>: confine this widget to another's area. The game's
	/// checklist row is fixed-size, so its pill is clipped to it rather than overdrawing its edges.</summary>
	internal RectTransform Clip;
	internal bool ClipResolved;

	/// <summary>The game stores resolutions fractionally (a fifth of the stored window, measured
	/// against manager_windows.rectTransformData); when set, the widget is laid by that rule
	/// rather than <see cref="UiLayout.Set"/>'s, with translations honouring the window scale.</summary>
	internal bool Fractional;
	/// <summary>
	/// Fractions of the window used only while Fractional is true; any other layout call clears
	/// that flag.
	/// </summary>
	internal float FX, FY, FW, FH;

	/// <summary>
	/// The default size is stored but not applied; the rect keeps its creation geometry until a
	/// layout call runs.
	/// </summary>
	internal UiWidget(GameObject go, ModContext owner, float w, float h)
	{
		_go = go;
		Rect = go.GetComponent<RectTransform>();
		// A null owner falls back to Kit.Self.
		Owner = owner ?? Kit.Self;
		W = w;
		H = h;
	}

	public GameObject GameObject => _go;
	public RectTransform Rect { get; }
	/// <summary>The mod that created this widget (never null).</summary>
	public ModContext Owner { get; }
	/// <summary>True until <see cref="Destroy"/> runs or the scene takes it.</summary>
	public bool IsAlive => _go.IsAlive();

	public bool Visible
	{
		// Both accessors swallow interop errors; a destroyed object reads as hidden, and SetActive
		// only runs on a real change.
		get { try { return _go.IsAlive() && _go.activeSelf; } catch { return false; } }
		set { try { if (_go.IsAlive() && _go.activeSelf != value) _go.SetActive(value); } catch { } }
	}

	/// <summary>Deactivate immediately (nothing on screen even for the rest of this frame) and destroy. Idempotent.</summary>
	public virtual void Destroy()
	{
		try
		{
			if (_go.IsAlive())
			{
				_go.SetActive(false);
				UnityEngine.Object.Destroy(_go);
			}
		}
		catch { }
	}

	/// <summary>
	/// Lets a widget be passed wherever a RectTransform is expected; a null widget converts to
	/// null.
	/// </summary>
	public static implicit operator RectTransform(UiWidget w) => w?.Rect;

	/// <summary>The painter's-order number of the widget's root canvas (higher draws on top). A canvas's effective
	/// sorting lives on the ROOT canvas: on a nested canvas its own number is ignored, so a surface placed on the
	/// menu root's child canvas looked up the one they returned at and went under the buttons. Read the root one.</summary>
	internal int SortOrder
	{
		get
		{
			try
			{
				// The cached canvas is re-found if it was destroyed; with no canvas above, the
				// order is 0.
				if (_canvas == null || !_canvas.IsAlive()) _canvas = _go.GetComponentInParent<Canvas>();
				if (_canvas == null) return 0;
				var root = _canvas.rootCanvas;
				return root != null ? root.sortingOrder : _canvas.sortingOrder;
			}
			catch { return 0; }
		}
	}

	/// <summary>Re-apply position and size after a sibling resize. Swallows: a dead or fake rect never kills the thread.</summary>
	internal void ApplyLayout()
	{
		var rt = Rect;
		if (!rt.IsAlive()) return;

		// A screen-rule layout (PcLayout.Place) wins whatever pinned the widget to an anchor first:
		// a list keeps inheriting its parent's anchored size, which is what put the Mods button
		// on top of the game's own menu entries at the native resolution.
		if (Fractional) { PcLayout.Place(rt, FX, FY, FW, FH); return; }

		// Fill stretches between the margins, and offsetMax is negated so positive margins shrink
		// inward: a 400x300 parent with 10 on each side gives 380x280.
		if (Anchor == UiAnchor.Fill)
		{
			rt.anchorMin = new Vector2(0f, 0f);
			rt.anchorMax = new Vector2(1f, 1f);
			rt.pivot = new Vector2(0.5f, 0.5f);
			rt.offsetMin = new Vector2(ML, MB);
			rt.offsetMax = new Vector2(-MR, -MT);
			return;
		}

		// Anchor and pivot share one point, so X=0, Y=0 puts that corner or edge of the widget
		// flush on the same point of the parent.
		var p = UiLayout.Point(Anchor);
		rt.anchorMin = p;
		rt.anchorMax = p;
		rt.pivot = p;
		rt.anchoredPosition = new Vector2(X, Y);
		rt.sizeDelta = new Vector2(W, H);
	}
}

/// <summary>
/// Placement and sizing. Rules, not pixels: every call re-runs against the laid-out parent, so a menu that grows a
/// button or a live char pushes this widget along on its own. Reference coordinates throughout — the game's own
/// 1920x1080, see UiWidget's note on why raw pixels fail.
/// </summary>
public static class UiLayout
{
	/// <summary>
	/// Pin to a rectangle or edge. Offsets are measured INWARD from that rectangle's edge: positive nudges right, up
	/// for <see cref="UiAnchor.Top"/>-family anchors and down otherwise; zero sits flush. <see cref="UiAnchor.Fill"/>
	/// is not accepted here — it replaces the width/height rule, so route it through <see cref="Fill{T}(T, float)"/>.
	/// </summary>
	public static T At<T>(this T w, UiAnchor anchor, float x = 0f, float y = 0f) where T : UiWidget
	{
		// Null passes through so chained calls on a missing widget do nothing.
		if (w == null) return null;
		// A Fill anchor drops x and y and stretches with zero margins.
		if (anchor == UiAnchor.Fill) return w.Fill(0f);
		// Clearing Fractional makes ApplyLayout use the anchor rules again.
		w.Fractional = false;

		w.Anchor = anchor;
		w.X = x;
		w.Y = y;
		w.ApplyLayout();
		return w;
	}

	/// <summary>Fixed size, current anchor kept. For <see cref="UiAnchor.Fill"/> the size is dropped: the TWO EDGE
	/// MARGINS from <see cref="Fill{T}(T, float, float, float, float)"/> are what set width and height there, and
	/// keeping a stored size beside them gave each child its own stale copy once the game started re-parenting
	/// them with fresh margins, so the six cards painted 390px apart on a 380px menu and overlapped.
	/// Fill now means the parent's rectangle less the margins, full stop.</summary>
	public static T Size<T>(this T w, float width, float height) where T : UiWidget
	{
		if (w == null) return null;
		// Leaving Fill falls back to Center; the X and Y from any earlier anchor are kept.
		if (w.Anchor == UiAnchor.Fill) w.Anchor = UiAnchor.Center;
		w.Fractional = false;
		w.W = width;
		w.H = height;
		w.ApplyLayout();
		// A list re-runs its own Relayout after its size changes.
		if (w is UiList l) l.Relayout();
		return w;
	}

	/// <summary>Anchor and size in one call; the list's pitch source for rows and cards.</summary>
	public static T Place<T>(this T w, UiAnchor anchor, float x, float y, float width, float height) where T : UiWidget
	{
		if (w == null) return null;
		// With Fill, all four numbers are ignored.
		if (anchor == UiAnchor.Fill) return w.Fill(0f);
		w.Fractional = false;

		w.Anchor = anchor;
		w.X = x;
		w.Y = y;
		w.W = width;
		w.H = height;
		w.ApplyLayout();
		if (w is UiList l) l.Relayout();
		return w;
	}

	/// <summary>Stretch to the parent's full rectangle, inset by <paramref name="padding"/> on every side.</summary>
	public static T Fill<T>(this T w, float padding = 0f) where T : UiWidget
		=> w.Fill(padding, padding, padding, padding);

	/// <summary>Full-rectangle stretch with per-side margins (left, top, right, bottom), positive shrinks inward.</summary>
	public static T Fill<T>(this T w, float left, float top, float right, float bottom) where T : UiWidget
	{
		if (w == null) return null;
		w.Fractional = false;

		w.Anchor = UiAnchor.Fill;
		w.ML = left;
		w.MT = top;
		w.MR = right;
		w.MB = bottom;
		w.ApplyLayout();
		if (w is UiList l) l.Relayout();
		return w;
	}

	/// <summary>
	/// Lay by the GAME'S own resolution rule (PcLayout.Place): the four values are fractions of the converted
	/// window, and they hold from 1080p to 4K unlike the 1920x1080 design units above. Use this for anything
	/// that should track the game's Screen options on a PC — the position fractions are divided by the window
	/// scale, so on-screen placement is preserved across UI sizes.
	/// </summary>
	public static T Frac<T>(this T w, float x, float y, float width, float height) where T : UiWidget
	{
		if (w == null) return null;
		// Any later At, Size, Place or Fill clears this flag and returns to the reference-space
		// rules.
		w.Fractional = true;
		w.Anchor = UiAnchor.TopLeft;
		w.FX = x;
		w.FY = y;
		w.FW = width;
		w.FH = height;
		w.ApplyLayout();
		if (w is UiList l) l.Relayout();
		return w;
	}

	// -- internals, shared by UiWidget/UiTextField (same assembly)

	internal static Vector2 Point(UiAnchor a) => a switch
	{
		UiAnchor.TopLeft => new Vector2(0f, 1f),
		UiAnchor.Top => new Vector2(0.5f, 1f),
		UiAnchor.TopRight => new Vector2(1f, 1f),
		UiAnchor.Left => new Vector2(0f, 0.5f),
		UiAnchor.Right => new Vector2(1f, 0.5f),
		UiAnchor.BottomLeft => new Vector2(0f, 0f),
		UiAnchor.Bottom => new Vector2(0.5f, 0f),
		UiAnchor.BottomRight => new Vector2(1f, 0f),
		_ => new Vector2(0.5f, 0.5f),
	};

	/// <summary>
	/// Fill and Center both fall through to centred text.
	/// </summary>
	internal static TextAlignmentOptions Align(UiAnchor a) => a switch
	{
		UiAnchor.TopLeft => TextAlignmentOptions.TopLeft,
		UiAnchor.Top => TextAlignmentOptions.Top,
		UiAnchor.TopRight => TextAlignmentOptions.TopRight,
		UiAnchor.Left => TextAlignmentOptions.Left,
		UiAnchor.Right => TextAlignmentOptions.Right,
		UiAnchor.BottomLeft => TextAlignmentOptions.BottomLeft,
		UiAnchor.Bottom => TextAlignmentOptions.Bottom,
		UiAnchor.BottomRight => TextAlignmentOptions.BottomRight,
		_ => TextAlignmentOptions.Center,
	};
}

/// <summary>A sized image surface with no interaction of its own; children are placed inside.</summary>
public sealed class UiPanel : UiWidget
{
	/// <summary>The mod's own aura behind this panel, when it carries mod art.</summary>
	internal Image Frame;
	/// <summary>
	/// Panels start at 320x200, applied only once a layout call runs.
	/// </summary>
	internal UiPanel(GameObject go, ModContext owner, Image img) : base(go, owner, 320f, 200f) => Image = img;
	public Image Image { get; }

	public Color Color
	{
		get { try { return Image.color; } catch { return Color.clear; } }
		set { try { if (Image.IsAlive()) Image.color = value; } catch { } }
	}
}

/// <summary>A TMP label. Size follows the glyphs (content size fitter), so <see cref="UiLayout.Size{T}"/> is ignored for it; anchor is still the alignment point.</summary>
public sealed class UiLabel : UiWidget
{
	private LocalizedText _text;
	private string _shown;
	/// <summary>Throttle clock for <see cref="WidgetInput"/>'s auto-refresh sweep: a label the per-frame cap deferred
	/// should not re-ask every frame, it asks again about every <see cref="AutoRefresh"/> seconds.</summary>
	internal double NextRefresh;
	internal bool AutoFont = true;

	internal UiLabel(GameObject go, ModContext owner, TextMeshProUGUI tmp, LocalizedText text) : base(go, owner, 200f, 30f)
	{
		Tmp = tmp;
		// A null text becomes an empty one, so Refresh never dereferences null.
		_text = text ?? new LocalizedText("", Array.Empty<(string, string)>());
		Refresh();
	}

	public TextMeshProUGUI Tmp { get; }

	public LocalizedText Text
	{
		get => _text;
		set
		{
			_text = value ?? new LocalizedText("", Array.Empty<(string, string)>());
			Refresh();
		}
	}

	public float FontSize
	{
		get { try { return Tmp.fontSize; } catch { return 0f; } }
		set { try { if (Tmp.IsAlive()) Tmp.fontSize = value; } catch { } }
	}

	public Color Color
	{
		get { try { return Tmp.color; } catch { return Color.white; } }
		set { try { if (Tmp.IsAlive()) Tmp.color = value; } catch { } }
	}

	/// <summary>Text alignment within the content box (which always matches the text), distinct from <see cref="UiWidget.Anchor"/>.</summary>
	private UiAnchor _align = UiAnchor.Left;
	public UiAnchor Align
	{
		get => _align;
		set
		{
			_align = value;
			try { if (Tmp.IsAlive()) Tmp.alignment = UiLayout.Align(value); } catch { }
		}
	}

	public bool Bold
	{
		get { try { return Tmp.IsAlive() && (Tmp.fontStyle & FontStyles.Bold) != 0; } catch { return false; } }
		// Writing Bold replaces the whole style, so italic or underline set elsewhere are cleared
		// whether it is set true or false.
		set { try { if (Tmp.IsAlive()) Tmp.fontStyle = value ? FontStyles.Bold : FontStyles.Normal; } catch { } }
	}

	private float _auto;
	/// <summary>Seconds between automatic language refreshes; <c>&lt;= 0</c> (default) disables it. Live labels over a
	/// stateful provider (a character's title, health, hunger) enable this in the builder so they track on their own.</summary>
	public float AutoRefresh
	{
		get => _auto;
		// Only a positive interval registers with WidgetInput.
		set { _auto = value; if (value > 0f) WidgetInput.NoteAuto(); }
	}

	/// <summary>Recompute the string and write it out, on the main thread (a background caller is marshalled).</summary>
	public void Refresh()
	{
		// Called off the main thread, it reposts itself and returns; the text resolves later, on
		// the main thread.
		if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Owner, Refresh); return; }

		string s;
		// A failing resolve shows an empty string rather than throwing to the caller.
		try { s = _text.Resolve(TextRegistry.Language); }
		catch { s = ""; }

		if (s == _shown) return; // the per-frame sweep lands on a label usually, and reassigning identical text still dirties the mesh
		_shown = s;

		try { if (Tmp.IsAlive()) Tmp.text = s; } catch { }
	}

	/// <summary>Write a prebuilt plain string verbatim — used by OverflowText's live parts, which are already final text.</summary>
	internal void SetRaw(string s)
	{
		// Shares the _shown cache with Refresh, so neither path rewrites identical text.
		if (s == _shown) return;
		_shown = s;
		try { if (Tmp.IsAlive()) Tmp.text = s; } catch { }
	}
}

/// <summary>A pill with a label. Interaction is bound from script (<see cref="UiButton.OnClick"/>), never moved on screen.</summary>
public sealed class UiButton : UiWidget
{
	internal GuardSite Site;
	internal Image Frame;
	/// <summary>Called after the state (normal / hover / pressed) changes; null when no one subscribed.</summary>
	internal Action Hover;

	// state: 0 normal, 1 hover, 2 pressed, 3 disabled — the colours below match it
	private bool _interactable = true;
	private Color _normal = UiColors.Button;
	private Color _hover = UiColors.ButtonHover;
	private Color _pressed = UiColors.ButtonPressed;
	private Color _disabled = UiColors.ButtonDisabled;
	/// <summary>
	/// Starts at -1 so the first SetState, even to 0, always repaints.
	/// </summary>
	internal int State = -1;

	internal UiButton(GameObject go, ModContext owner, Image bg, UiLabel label, Action onClick)
		: base(go, owner, 160f, 36f)
	{
		Background = bg;
		Text = label;
		OnClick = onClick;
	}

	public Image Background { get; }
	public UiLabel Text { get; }
	public Action OnClick { get; set; }

	public LocalizedText Label
	{
		get => Text.Text;
		set => Text.Text = value;
	}

	public bool Interactable
	{
		get => _interactable;
		// Re-enabling resets to normal even if the pointer is still over the button.
		set { _interactable = value; SetState(value ? 0 : 3); }
	}

	/// <summary>
	/// Pressed counts as hovered.
	/// </summary>
	public bool IsHovered => State is 1 or 2;

	/// <summary>
	/// Colour setters repaint at once with the current state; state -1 paints the normal colour.
	/// </summary>
	public Color NormalColor { get => _normal; set { _normal = value; Repaint(); } }
	public Color HoverColor { get => _hover; set { _hover = value; Repaint(); } }
	public Color PressedColor { get => _pressed; set { _pressed = value; Repaint(); } }
	public Color DisabledColor { get => _disabled; set { _disabled = value; Repaint(); } }

	/// <summary>Invoke the handler on our terms (the pointer-up path; textbox clicks are separate).</summary>
	public void Click()
	{
		var cb = OnClick;
		// With no handler or while disabled, a click does nothing.
		if (cb == null || !_interactable) return;
		(Site ?? (Site = Owner.Site("Button " + Name()))).Invoke(cb);
	}

	private string Name()
	{
		var s = Text?.Text?.English;
		// Site names use at most the first 32 characters of the English label; an empty label
		// gives "button".
		if (!string.IsNullOrEmpty(s)) return s.Length > 32 ? s.Substring(0, 32) : s;
		return "button";
	}

	/// <summary>Move to a state and repaint. A disabled button refuses the other states unless asked (see WidgetInput).</summary>
	internal void SetState(int s)
	{
		// While disabled, every requested state becomes 3.
		if (!_interactable) s = 3;
		if (s == State) return;
		State = s;
		Repaint();
		// Hover runs after every real state change; its exceptions are swallowed.
		try { Hover?.Invoke(); } catch { }
	}

	private void Repaint()
	{
		// Any state other than 1, 2 or 3, including -1 and 0, paints the normal colour.
		var c = State == 1 ? _hover : State == 2 ? _pressed : State == 3 ? _disabled : _normal;
		try { if (Background.IsAlive()) Background.color = c; } catch { }
		// Aura is full on hover or press, 0.2 alpha when disabled, and at rest otherwise.
		try
		{
			// The game lights a button's own aura (Glow_2) on hover/select/press.
			if (Frame.IsAlive()) Frame.color = State is 1 or 2 ? UiSkin.GlowHot : State == 3 ? new Color(1, 1, 1, 0.2f) : UiSkin.GlowRest;
			// Disabled labels fade to 0.45 alpha; every other state restores full alpha.
			if (Text != null && Text.Tmp.IsAlive()) Text.Tmp.alpha = State == 3 ? 0.45f : 1f;
		}
		catch { }
	}
}

/// <summary>Progress bar: a background Image plus a child Image whose anchorMax width is the fill fraction.</summary>
public sealed class UiProgressBar : UiWidget
{
	/// <summary>
	/// Starts at 0, but the fill rect stays as created until Value is first set.
	/// </summary>
	private float _value;

	internal UiProgressBar(GameObject go, ModContext owner, Image back, Image fill, UiLabel label)
		: base(go, owner, 240f, 18f)
	{
		Back = back;
		Fill = fill;
		Text = label;
	}

	public Image Back { get; }
	public Image Fill { get; }
	public UiLabel Text { get; }

	public float Value
	{
		get => _value;
		set
		{
			// Game-sized animators flip progress bars from background threads; the anchor write is main-thread-ordered.
			if (!MainThreadQueue.IsMain) { var v = value; MainThreadQueue.Post(Owner, () => Value = v); return; }

			// Clamped to 0..1, and NaN reads as 0: 1.7 becomes 1, -0.2 becomes 0.
			var f = value < 0f || float.IsNaN(value) ? 0f : value > 1f ? 1f : value;
			// Changes under 0.0005 are skipped (0.5 to 0.5003 writes nothing), except that exact 0
			// and 1 always write, so a bar can reach either end.
			if (Math.Abs(f - _value) < 0.0005f && f != 0f && f != 1f) return;
			_value = f;
			// anchorMax.x is the filled fraction of the bar's width.
			try { if (Fill.IsAlive()) Fill.rectTransform.anchorMax = new Vector2(f, 1f); } catch { }
		}
	}

	public Color FillColor { get { try { return Fill.IsAlive() ? Fill.color : Color.clear; } catch { return Color.clear; } } set { try { if (Fill.IsAlive()) Fill.color = value; } catch { } } }
	public Color BackColor { get { try { return Back.IsAlive() ? Back.color : Color.clear; } catch { return Color.clear; } } set { try { if (Back.IsAlive()) Back.color = value; } catch { } } }
	public LocalizedText Label { get => Text.Text; set => Text.Text = value; }
}
