using BepInEx.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using Object = UnityEngine.Object;

namespace SodApi;

/// <summary>
/// Screen effects: fade, shake, tint, field of view, vision blur and bars, on top
/// of the screen. Mods only ask; one engine shows them.
/// </summary>
internal static class ScreenEngine
{
    /// <summary>The longest an effect or fade keeps the screen waiting.</summary>
    internal const float MaxSeconds = 600f;
    /// <summary>The strongest shake a mod can ask for. Beyond this the game is unreadable.</summary>
    private const float MaxStrength = 4f;
    /// <summary>The biggest share of a screen edge a black bar can take. Beyond this the game is not a game.</summary>
    private const float MaxBar = 0.4f;

    // ------------------------------------------------------------- fade --

    private static bool _patched;

    /// <summary>Whether something was drawn last frame and may still need putting back.</summary>
    private static bool _dirty;

    /// <summary>Our own call to the game's fade goes through, so it can be told apart.</summary>
    private static bool _calling;

    /// <summary>The last time a frame ran. Real time, so it keeps going while the game is paused.</summary>
    private static double _lastTick;

    /// <summary>Whether the fade could be shared with the game. False leaves the fade alone.</summary>
    internal static bool PatchOk;

    /// <summary>Whether a mod holds the fade right now.</summary>
    internal static bool Fading;

    /// <summary>The fade the game last asked for. Restored when the mod lets go.</summary>
    private static float _gameFade;

    // -------------------------------------------------- camera and vision --

    /// <summary>The camera the shake and the field of view act on. Re-found after a reload.</summary>
    private static Transform? _camT;

    /// <summary>Whether the shake has moved the camera this session, and so must be put back.</summary>
    private static bool _shaken;

    /// <summary>Whether a mod has set the field of view.</summary>
    private static bool _fovSet;

    /// <summary>The camera, as the game last set it, for the shake to go back to.</summary>
    private static Vector3 _baseP;

    /// <summary>What the shake last wrote, so a move by the game or the world can be told from our own frame.</summary>
    private static Vector3 _wroteP;
    private static Quaternion _baseR;
    private static Quaternion _wroteR;

    /// <summary>Time kept for the shake's waves.</summary>
    private static float _shakeTime;

    // Vision rides StatusController, the game's own senses. Each mod's value is
    // piled onto whatever the game carries, and put back when the last one lets go.

    private static Held _vision;
    private static Held _lens;
    private static Held _headache;

    // -------------------------------------------- the screen, as ours --

    /// <summary>The tint, the bars and the text are drawn through the game's own overlay machinery, each on its own layer.</summary>
    private static OverlayCanvas? _tintUi;
    private static OverlayCanvas? _barUi;
    private static OverlayCanvas? _textUi;

    // The numbers on them. Only touched once something is on, so nothing is made just in case.
    private static UiPanel? _tint;
    private static UiPanel? _top;
    private static UiPanel? _bottom;

    private static UiLabel? _label;

    /// <summary>What the bars were last set to, so a frame that wants no change costs nothing.</summary>
    private static float _barNow = -1f;

    // -------------------------------------------------------- state --

    private static readonly List<ScreenEffect> _fx = new();
    private static readonly List<ScreenSequence> _seqs = new();

    /// <summary>
    /// Runs the work on the game's own update thread, which is the only thread
    /// that may be handed a game object: right away when already there, otherwise
    /// queued for the given mod, or for the kit when there is none.
    /// </summary>
    internal static void OnMain(ModContext? mod, Action a)
    {
        // From the update thread the work runs before this returns. From any other thread it runs
        // later, so callers cannot count on it having happened on return.
        if (MainThreadQueue.IsMain) a();
        else MainThreadQueue.Post(mod ?? Kit.Self, a);
    }

    /// <summary>
    /// How long an effect holds. Zero or less means held until it is stopped (-1);
    /// anything else is kept as given.
    /// </summary>
    internal static float HoldOf(float seconds)
        => seconds > 0f ? seconds : -1f;

    // -------------------------------------------------- setting up --

    /// <summary>The fade is shared once the game is ready, which is when it is safe to touch.</summary>
    internal static void Init()
    {
        // Once only: the first main menu is the earliest point the game's fade gets patched, and
        // later menus do nothing.
        Sod.Game.MainMenuReady.Once(Kit.Self, _ => EnsurePatch());
        // An unloading world takes every effect with it, putting the game's fade, camera and
        // vision back first.
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => Reset());
        Kit.Self.Ticks.LateUpdate("Screen", Late);

        // Put the game back the way it was on shutdown.
        Kit.OnShutdown(() => { try { Reset(); } catch { } });
    }

    private static void EnsurePatch()
    {
        // Set before trying, so a patch that fails is not tried again on every fade that follows.
        if (_patched) return;
        _patched = true;

        try
        {
            // Pinned to the exact signature, so an overload cannot be picked by mistake.
            var method = typeof(InterfaceController).GetMethod("Fade",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                null, new[] { typeof(float), typeof(float), typeof(bool) }, null);

            var pre = typeof(ScreenEngine).GetMethod(nameof(FadePrefix),
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);

            // A prefix only: while a mod holds the fade, the game's own calls are
            // recorded and held back.
            var r = Kit.Self.Patch.Method(method, new HarmonyMethod(pre), null, null, null);
            // When this is false no prefix is in place, and the game's own fade calls go through
            // even while a mod fades.
            PatchOk = r.Ok;
            if (!r.Ok) Kit.Log?.LogWarning($"Screen: the game's fade can't be shared on this build ({r.Outcome} {r.Detail}).");
        }
        catch (Exception e)
        {
            Kit.Log?.LogWarning("Screen: " + Guard.Unwrap(e).Message);
        }
    }

    /// <summary>
    /// Returning false makes Harmony skip the game's Fade. While a mod holds the fade, the game's
    /// request is only remembered, to be restored on release. Our own calls pass because _calling
    /// is set around them.
    /// </summary>
    private static bool FadePrefix(float fadeVal)
    {
        if (_calling || !Fading) return true;
        _gameFade = fadeVal;
        return false;
    }

    // ---------------------------------------------------------- API --

    /// <summary>Nothing shows before the world is ready.</summary>
    internal static bool Ready(ModContext mod)
    {
        if (GameState.WorldReady) return true;
        mod.Log.Once("screen-notready", "Screen: effects work once the world is ready.", LogLevel.Warning);
        return false;
    }

    internal static ScreenEffect Add(ModContext mod, ScreenEffect.Type kind, float value,
                                     Color color, float fadeIn, float hold, float fadeOut)
    {
        // No mod given means the kit itself.
        mod ??= Kit.Self;

        // Letterbox defaults to 0.12 of an edge and stays within 0 to MaxBar. Field of view is
        // taken as given. Every other kind defaults to 1 and stays within 0 to MaxStrength. A
        // negative hold means held until stopped, while a hold of zero stays zero here.
        var e = new ScreenEffect(mod, kind)
        {
            // The clamp below does not fix a NaN because every comparison with NaN is false.
            Value = kind == ScreenEffect.Type.Letterbox
                ? Math.Clamp(Clean(value, 0.12f), 0f, MaxBar)
                : kind == ScreenEffect.Type.Fov
                    ? value
                    : Math.Clamp(Clean(value, 1f), 0f, MaxStrength),
            Colour = color,
            In = Time(fadeIn),
            Hold = hold < 0 ? -1 : Time(hold),
            Out = Time(fadeOut),
        };

        // Added on the main thread, and only while the mod is active and the world is ready.
        OnMain(mod, () =>
        {
            // The world may have gone or the mod stopped before this runs. The effect is then
            // marked ended and never drawn, though the caller already holds it.
            if (!mod.IsActive || !Ready(mod)) { e.Ended = true; return; }

            mod.Facet<ScreenFacet>(m => new ScreenFacet(m));
            _fx.Add(e);
            _dirty = true;
        });

        // Returned at once, so when called from another thread it is not on the list yet.
        return e;
    }

    /// <summary>A NaN or infinite number becomes its fallback, so such a value never reaches the screen.</summary>
    private static float Clean(float v, float fallback) => float.IsFinite(v) ? v : fallback;
    /// <summary>
    /// Durations stay within 0 and MaxSeconds; NaN or infinity becomes 0.
    /// </summary>
    private static float Time(float s) => Math.Clamp(Clean(s, 0f), 0f, MaxSeconds);

    internal static void Run(ScreenSequence s) => _seqs.Add(s);
    internal static void Forget(ScreenSequence s) => _seqs.Remove(s);

    /// <summary>Ends every effect of one kind this mod made.</summary>
    internal static void StopKind(ModContext mod, ScreenEffect.Type kind, float fade)
    {
        var t = Time(fade);
        OnMain(mod, () =>
        {
            // A copy, so the list may change while effects are told to end. This mod's sequences
            // keep running.
            foreach (var e in _fx.ToArray())
                if (e.Kind == kind && e.Mod == mod) e.Begin(t);
        });
    }

    /// <summary>Ends everything this mod asked for, on the game's own update thread,
    /// queued for the kit rather than for the mod.</summary>
    internal static void StopMod(ModContext mod, float fade)
    {
        var t = Time(fade);
        OnMain(Kit.Self, () =>
        {
            // Sequences end at once; effects then fade out over t.
            foreach (var s in _seqs.ToArray())
                if (s.Mod == mod) { _seqs.Remove(s); s.End(); }

            foreach (var e in _fx.ToArray())
                if (e.Mod == mod) e.Begin(t);
        });
    }

    /// <summary>Whether the game is paused. Effects wait while it is.</summary>
    private static bool Paused()
    {
        // A failed read counts as not paused, so effects keep moving.
        try { var s = SessionData.Instance; return s != null && !s.play; }
        catch { return false; }
    }

    // --------------------------------------------------------- tick --

    private static void Late()
    {
        // The time since the last frame, whatever the game's clock may be doing.
        // Its clock stops when the world is not being played.
        var now = Ticks.Now;
        // Capped at 0.25 s, so a stall moves effects on by a quarter second at most, and so does
        // the very first frame with _lastTick still 0. A 3 s hitch counts as 0.25.
        var e = (float)Math.Min(now - _lastTick, 0.25);
        // Updated even when idle, so the first busy frame after a quiet spell does not see the
        // whole gap.
        _lastTick = now;

        // Nothing to do means nothing to give back either.
        if (_fx.Count == 0 && _seqs.Count == 0 && !_dirty) return;

        // While paused every effect steps by zero: it keeps its place but is still drawn.
        Frame(Paused() ? 0f : e);
    }

    private static void Frame(float step)
    {
        // Backwards, so a removal does not skip the next sequence.
        for (var i = _seqs.Count - 1; i >= 0; i--)
        {
            // A sequence's Tick may have removed others, leaving this index past the end.
            if (i >= _seqs.Count) continue;

            var s = _seqs[i];
            // A sequence whose mod has stopped is ended without another tick.
            if (!s.Mod.IsActive) { _seqs.RemoveAt(i); s.End(); continue; }

            bool more;
            try { more = s.Tick(step); }
            catch (Exception e)
            {
                more = false;
                s.End();
                s.Mod.Log.Once("screen-seq", "Screen: a sequence stopped after an error: " + Guard.Unwrap(e).Message, LogLevel.Warning);
            }
            // Removed by reference, since the index may no longer point at it.
            if (!more) _seqs.Remove(s);
        }

        // What is left to draw, worked out once.
        var shake = 0f;
        var bars = 0f;
        var wobble = 0f;
        var head = 0f;
        var fov = 0f;
        var anyFov = false;
        var fadeWanted = false;
        var fadeIn = 1f;
        var fadeOut = 1f;
        var r = 0f; var g = 0f; var b = 0f; var a = 0f;

        // Backwards, so RemoveAt leaves the remaining indexes valid. Stepping comes before adding
        // up, so only live effects are drawn.
        for (var i = _fx.Count - 1; i >= 0; i--)
        {
            // An effect whose mod has stopped begins a 0.25 s fade-out once. A StopAt of 0 or more
            // means it is already ending.
            var e = _fx[i];

            // Effects of a mod that is no longer active fade out, unless already ending.
            if (!e.Mod.IsActive && e.StopAt < 0)
                e.Begin(0.25f);

            if (!e.Step(step))
            {
                // A fade ending this frame still lends its fade-out time, so the release glides
                // over that rather than the default 1 s.
                if (e.Kind == ScreenEffect.Type.Fade) fadeOut = e.Out;
                e.Ended = true;
                _fx.RemoveAt(i);
            }
        }

        foreach (var e in _fx)
        {
            switch (e.Kind)
            {
                case ScreenEffect.Type.Fade:
                    // An ending fade gives only its fade-out time. Any live fade keeps the screen
                    // dark, and the last one's fade-in time wins.
                    if (e.StopAt >= 0) fadeOut = e.Out; else { fadeWanted = true; fadeIn = e.In; }
                    break;

                case ScreenEffect.Type.Tint:
                    // Several tints stack by laying each over the one before, the way
                    // paint goes over paint, rather than by averaging away one.
                    var l = Math.Clamp(e.Colour.a, 0f, 1f) * e.Level;
                    // Over-compositing: the new layer at l covers what lies beneath by 1 - l. A
                    // half red layer, then a half blue one, gives alpha 0.75, red 0.33 and blue
                    // 0.67. Effects added later lie on top.
                    var k = a * (1f - l);
                    var i = l + k;
                    // A combined alpha of zero leaves the colour as it was, and avoids dividing by
                    // zero.
                    if (i > 0)
                    {
                        r = (e.Colour.r * l + r * k) / i;
                        g = (e.Colour.g * l + g * k) / i;
                        b = (e.Colour.b * l + b * k) / i;
                    }
                    a = i;
                    break;

                case ScreenEffect.Type.Shake:
                    // Shakes add up. The total is capped at MaxStrength where it is applied.
                    shake += e.Value * e.Level;
                    break;

                case ScreenEffect.Type.Fov:
                    // The first one starts from the game's own field of view.
                    if (!anyFov) fov = GameFov();
                    anyFov = true;
                    // Each effect moves the view toward its own value by its level. A game view of
                    // 70 and an effect at 90 with level 0.5 gives 80, and a second effect then
                    // starts from 80.
                    fov += (e.Value - fov) * e.Level;
                    break;

                // Vision and bars take the strongest request rather than a sum.
                case ScreenEffect.Type.Wobble:   wobble = Math.Max(wobble, e.Value * e.Level); break;
                case ScreenEffect.Type.Headache: head = Math.Max(head, e.Value * e.Level);     break;
                case ScreenEffect.Type.Letterbox: bars = Math.Max(bars, e.Value * e.Level);    break;
            }
        }

        // Each part is applied on its own, so one that throws still lets the rest run and put
        // themselves back.
        Guarded("fade", () => ApplyFade(fadeWanted, fadeIn, fadeOut));
        Guarded("camera", () => { ApplyShake(Math.Min(shake, MaxStrength), step); ApplyFov(anyFov, fov); });
        Guarded("vision", () => ApplyVision(wobble, head));
        Guarded("tint", () => ApplyTint(r, g, b, a));
        Guarded("bars", () => ApplyBars(bars));

        // The frame that drops the last effect has already applied all-zero values, putting the
        // game back. Nothing more runs until something is added.
        _dirty = _fx.Count > 0;
    }

    // One effect failing to apply is a log line, not a dead frame for every mod.
    private static void Guarded(string what, Action a)
    {
        try { a(); }
        catch (Exception e) { Kit.Self.Log.Once("screen-" + what, $"Screen: the {what} effect failed: " + Guard.Unwrap(e).Message, LogLevel.Warning); }
    }

    // ------------------------------------------------------- the fade --

    private static void CallFade(InterfaceController ic, float value, float seconds)
    {
        _calling = true;
        // _calling lets the prefix pass this call. It is reset in finally so a throw cannot leave
        // every later game call passing. A duration under 0.0001 s is raised to it.
        try { ic.Fade(value, Math.Max(seconds, 0.0001f), false); }
        finally { _calling = false; }
    }

    private static void ApplyFade(bool want, float fadeIn, float fadeOut)
    {
        // Only a change of wanted state calls the game, so a held fade costs nothing per frame.
        if (want == Fading) return;

        var ic = InterfaceController.Instance;
        // With no interface yet, Fading stays unchanged and the change is tried again next frame.
        if (ic == null) return;

        if (want)
        {
            // The patch normally goes on at the main menu. Doing it here too means a
            // fade is never the thing that finds it is off: it goes on, and takes
            // hold at the very next frame.
            EnsurePatch();

            // Where the game had taken the fade to, restored when the mod lets go.
            _gameFade = ic.desiredFade;
            // Set before our own call, so any game call from here on is only recorded.
            Fading = true;

            // Fade to full; meanwhile the game's own calls are held back by the prefix.
            CallFade(ic, 1f, fadeIn);
            return;
        }

        Fading = false;
        // Back to the fade the game last asked for, including any request held back meanwhile,
        // over the ending effect's fade-out time.
        CallFade(ic, _gameFade, fadeOut);
    }

    /// <summary>
    /// Puts the fade exactly where it was, with no glide. Reset has to land somewhere whether
    /// or not a frame ever runs again, which an easing call gives it no reason to do.
    /// </summary>
    private static void SnapFade(float value)
    {
        var ic = InterfaceController.Instance;
        if (ic == null) return;

        // Both the target and the current value, so nothing is left to ease toward.
        ic.desiredFade = value;
        ic.fade = value;

        var o = ic.fadeOverlay;
        if (o != null)
        {
            o.SetAlpha(ic.fadeOverlayAlphaCurve.Evaluate(value));
            // Fully clear: the overlay is switched off as well.
            if (value <= 0f) o.gameObject.SetActive(false);
        }

        // Then the game's own fade call, so its state agrees with what was set.
        CallFade(ic, value, 0.0001f);
    }

    // ----------------------------------------------------- the camera --
    // The jolt is written over whatever the game has the camera doing, and put
    // back the frame we let go, so it never rides on as a permanent change.

    private static float GameFov()
    {
        // Falls back to 70 when the game's value cannot be read.
        try { return Game.Instance.fov; }
        catch { return 70f; }
    }

    private static Transform? CamTransform()
    {
        // Kept until the transform is destroyed. Reset clears it for the next world.
        if (_camT.IsAlive()) return _camT;
        var cc = CameraController.Instance;
        var cam = cc != null ? cc.cam : null;
        _camT = cam != null ? cam.transform : null;
        return _camT;
    }

    // Sines rather than random, so the jolt carries on beating smoothly whatever
    // the frame rate. Two different frequencies on each axis keep it from going
    // in one straight line.
    private static float Wave(float t, float a, float b)
        => (float)(Math.Sin(t * a) + Math.Sin(t * b + 1.3)) * 0.5f;

    private static void ApplyShake(float amp, float dt)
    {
        // No shake wanted and nothing of ours on the camera: left alone.
        if (amp <= 0 && !_shaken) return;

        var tr = CamTransform();
        // No camera means nothing to put back later either.
        if (tr == null) { _shaken = false; return; }

        // What is on the camera now. If it is not what is expected, the game moved
        // it in between, and that movement is taken as the new base rather than
        // being dragged back to where the game had it before. Exact comparison is
        // the intent here: a camera that did not move must read as not moved.
        var lp = tr.localPosition;
        var lr = tr.localRotation;
        // True when the camera still holds exactly our last write, meaning nothing else has moved
        // it since.
        var movedP = _shaken && lp.x == _wroteP.x && lp.y == _wroteP.y && lp.z == _wroteP.z;
        var movedR = _shaken && lr.x == _wroteR.x && lr.y == _wroteR.y && lr.z == _wroteR.z && lr.w == _wroteR.w;

        if (amp <= 0)
        {
            _shaken = false;
            // Only what still holds our write is put back; anything the game set since stands.
            if (movedP) tr.localPosition = _baseP;
            if (movedR) tr.localRotation = _baseR;
            return;
        }

        // Anything else on the camera becomes the new base, so the shake rides on the game's own
        // movement.
        if (!movedP) _baseP = lp;
        if (!movedR) _baseR = lr;
        _shaken = true;
        _shakeTime += dt;

        // Wave stays within -1 to 1. At the cap of 4 the camera moves at most 0.048 units sideways
        // and up, and turns at most 3.6 degrees in pitch and yaw and 2.4 in roll. Depth is never
        // touched.
        tr.localPosition = new Vector3(_baseP.x + Wave(_shakeTime, 47f, 31f) * amp * 0.012f,
                                       _baseP.y + Wave(_shakeTime, 53f, 37f) * amp * 0.012f,
                                       _baseP.z);
        tr.localRotation = _baseR * Quaternion.Euler(
            Wave(_shakeTime, 41f, 29f) * amp * 0.9f,
            Wave(_shakeTime, 37f, 23f) * amp * 0.9f,
            Wave(_shakeTime, 31f, 19f) * amp * 0.6f);

        // Read back from the transform, so the next frame compares against exactly what it stored.
        _wroteP = tr.localPosition;
        _wroteR = tr.localRotation;
    }

    private static void ApplyFov(bool on, float value)
    {
        // Written every frame while set. Once off, the game's value goes back once and then
        // nothing is written.
        if (!on && !_fovSet) return;

        var cc = CameraController.Instance;
        var cam = cc != null ? cc.cam : null;
        // Camera gone: the flag is dropped, as there is nothing to put back.
        if (cam == null) { _fovSet = false; return; }

        _fovSet = on;
        cam.fieldOfView = on ? value : GameFov();
    }

    // ------------------------------------------------- vision and tint --
    // The game's own values, raised to at least what a mod asks rather than set
    // over them. drunkVision really is the name.

    /// <summary>One of the game's vision values while a mod holds it. Game is what the game left there.</summary>
    private struct Held { public bool On; public float Game, Wrote; }

    /// <summary>Writes the larger of the game's own value and what is wanted.</summary>
    private static float Hold(ref Held h, float current, float want)
    {
        if (!h.On || current != h.Wrote) h.Game = current; // The game changed it, so that is the new own.
        h.On = true;
        // The game at 0.3 with a want of 0.5 writes 0.5. If the game then writes 0.6 itself, 0.6
        // becomes its own and stays.
        h.Wrote = Math.Max(h.Game, want);
        return h.Wrote;
    }

    /// <summary>Puts the game's own back, unless the game moved it since, in which case the game's move stands.</summary>
    private static float Release(ref Held h, float current)
    {
        h.On = false;
        return current != h.Wrote ? current : h.Game;
    }

    private static void ApplyVision(float wobble, float head)
    {
        // The game carries all of this on its own when someone is drunk, so the mod
        // writes on top of that rather than over it, and puts it back unchanged.
        if (wobble <= 0 && head <= 0 && !_vision.On && !_headache.On) return;
        var s = StatusController.Instance;
        // No status controller: the flags are dropped, so nothing is restored into a later one.
        if (s == null) { _vision.On = _lens.On = _headache.On = false; return; }

        if (wobble > 0)
        {
            s.drunkVision = Hold(ref _vision, s.drunkVision, wobble);
            // The lens distortion follows at half the wobble.
            s.drunkLensDistort = Hold(ref _lens, s.drunkLensDistort, wobble * 0.5f);
        }
        else if (_vision.On)
        {
            s.drunkVision = Release(ref _vision, s.drunkVision);
            s.drunkLensDistort = Release(ref _lens, s.drunkLensDistort);
        }

        if (head > 0) s.headacheVision = Hold(ref _headache, s.headacheVision, head);
        else if (_headache.On) s.headacheVision = Release(ref _headache, s.headacheVision);
    }

    // --------------------------------------------------- the overlays --
    // Plain panels for the tint and the bars, and the game's own shadowed text for
    // the message. Each is behind its own toggle, so a game with nothing on draws
    // none of it.

    private static UiPanel Plain(OverlayCanvas c)
    {
        var p = WidgetFactory.Panel(Kit.Self, c.Root, Color.clear);
        // Clicks pass through the panel to the game.
        p.Image.raycastTarget = false;
        return p;
    }

    private static OverlayCanvas Canvas(string name, OverlayLayer layer, Action<OverlayCanvas> build)
    {
        var c = OverlayService.Create(Kit.Self, name, layer, build);
        c.Show = OverlayVisibility.InWorld;
        return c;
    }

    private static void ApplyTint(float r, float g, float b, float a)
    {
        // No canvas is made until a tint is first wanted.
        if (a <= 0 && _tintUi == null) return;

        if (_tintUi == null)
            _tintUi = Canvas("sodapi-screen-tint", OverlayLayer.Background, c =>
            {
                _tint = Plain(c).Fill();
            });

        // Below 0.001 alpha the canvas is hidden rather than drawn invisible.
        var show = a > 0.001f;
        if (_tintUi.Visible != show) _tintUi.Visible = show;
        if (show) _tint!.Color = new Color(r, g, b, a);
    }

    private static void ApplyBars(float height)
    {
        if (height <= 0 && _barUi == null) return;

        if (_barUi == null)
            _barUi = Canvas("sodapi-screen-bars", OverlayLayer.Menu, c =>
            {
                _top = Plain(c); _bottom = Plain(c);
                _top.Color = Color.black; _bottom.Color = Color.black;
                _barNow = -1f; // A fresh canvas has nothing of ours drawn on it yet.
            });

        // Off when there is nothing to draw, so the bars cost a game nothing the rest of the time.
        var show = height > 0.0005f;
        if (_barUi.Visible != show) _barUi.Visible = show;
        // Changes under 0.0002 of the edge are skipped.
        if (!show || Math.Abs(height - _barNow) < 0.0002f) return;

        _barNow = height;
        // The same height at each edge: at 0.12 the bottom bar starts at 0.88.
        _top!.Frac(0, 0, 1, height);
        _bottom!.Frac(0, 1 - height, 1, height);
    }

    /// <summary>One line of the game's own shadowed text, shown on its own.</summary>
    internal static void ShowText(LocalizedText text, float size)
    {
        try
        {
            if (_textUi == null)
                _textUi = Canvas("sodapi-screen-text", OverlayLayer.Overlay, c =>
                {
                    _label = WidgetFactory.Label(Kit.Self, c.Root, "", 34f, UiAnchor.Center)
                                          .Frac(0.1f, 0.35f, 0.8f, 0.30f);
                });

            _label!.Text = text;
            _label.FontSize = size;

            // Hidden until the fade-in has acted, so it cannot flash at full opacity for a
            // frame first.
            TextAlpha(0f);
            _textUi.Visible = true;
        }
        catch (Exception e)
        {
            Kit.Self.Log.Once("screen-text", "Screen: the text could not be shown: " + Guard.Unwrap(e).Message, LogLevel.Warning);
        }
    }

    internal static void TextAlpha(float alpha)
    {
        if (_label == null) return;
        var c = UiColors.Text;
        // The alpha stays within 0 to 1, over the game's text colour.
        c.a = Math.Clamp(alpha, 0f, 1f);
        _label.Color = c;
    }

    internal static void HideText()
    {
        if (_textUi != null) _textUi.Visible = false;
    }

    // -------------------------------------------------------- reset --

    private static void Reset()
    {
        // Everything is dropped before the game is put back, so the zero values below are what
        // lands.
        foreach (var s in _seqs.ToArray()) s.End();
        _seqs.Clear();
        foreach (var e in _fx) e.Ended = true;
        _fx.Clear();

        // A snap, not a glide, since no later frame may come to finish one.
        Guarded("fade", () => { if (Fading) { Fading = false; SnapFade(_gameFade); } });
        Guarded("camera", () => { ApplyShake(0, 0); ApplyFov(false, 0); });
        Guarded("vision", () => ApplyVision(0, 0));
        Guarded("tint", () => ApplyTint(0, 0, 0, 0));
        Guarded("bars", () => ApplyBars(0));

        HideText();
        // Cleared only after the camera has been put back through it; the next world finds its
        // own.
        _camT = null;
        _dirty = false;
    }
}

internal sealed class ScreenKitModule : IKitModule
{
    public int Order => 67;
    public void Init() => ScreenEngine.Init();
}
