using System;
using System.Collections.Generic;
using UnityEngine;

namespace SodApi;

/// <summary>
/// Level rises from 0 to 1 over In, stays at 1 for Hold (forever if negative), then falls to 0 over
/// Out.
/// </summary>
public sealed class ScreenEffect : IDisposable
{
    internal enum Type : byte { Fade, Tint, Shake, Fov, Wobble, Headache, Letterbox }

    internal readonly Type Kind;
    internal float Value, In, Hold, Out;
    // Stopping an effect never restarts its curve: it fades out from the level it stood at when stopped, and an effect
    // that is already stopping ignores further requests to stop.
    internal float T, StopAt = -1f, StopFrom, Level;
    internal Color Colour;
    internal bool Ended;

    internal ScreenEffect(ModContext mod, Type kind) { Mod = mod; Kind = kind; }

    public ModContext Mod { get; }
    public bool IsActive => !Ended;
    public void Stop(float fade = -1f)
    {
        // A non-finite fade is treated as "keep the effect's own Out".
        float f = float.IsFinite(fade) ? fade : -1f;
        ScreenEngine.OnMain(Mod, () => Begin(f));
    }
    public void Dispose() => Stop();

    // Starts the fade-out from the current level; a fade time, if given, replaces how long it takes. An effect that has
    // ended or is already being stopped is left as it is. Call it from the main thread.
    internal void Begin(float fade)
    {
        if (Ended || StopAt >= 0f) return;
        // A given fade time is capped at 600 seconds.
        if (fade >= 0f) Out = Math.Min(fade, 600f);
        StopAt = T;
        StopFrom = Level;
    }

    internal bool Step(float dt)
    {
        T += dt;
        if (StopAt >= 0f)
        {
            // Example: Out 2, StopFrom 0.8, half a second after stopping gives o 0.25 and Level
            // 0.6. With Out zero the effect ends on the next step.
            float o = Out <= 0f ? 1f : (T - StopAt) / Out;
            if (o >= 1f) return false;
            Level = StopFrom * (1f - o);
            return true;
        }
        // With In zero this is never true, so there is no division by zero; the level goes
        // straight to 1.
        if (T < In) { Level = T / In; return true; }
        Level = 1f;
        if (Hold < 0f || T < In + Hold) return true;
        // A natural end is handled like a stop from full level. With no Out, the effect ends this
        // very step.
        StopAt = T; StopFrom = 1f;
        return Out > 0f;
    }
}

// Steps run one at a time: a step's Seconds is how long it lasts, During is told how far through it is on each tick
// (zero to one), and a step with no Seconds is followed by the next one in the same tick. A step that stops the
// sequence is the last one that plays; call Play again to play it again.
public sealed class ScreenSequence
{
    private sealed class Step
    {
        public float Seconds;
        public Action Begin, End;
        public Action<float> During;
    }

    private readonly List<Step> _steps = new();
    private readonly List<ScreenEffect> _held = new();
    private ScreenEffect _fade, _bars;
    private Action _done;
    private int _i;
    private float _left;
    private bool _begun, _text;

    internal ScreenSequence(ModContext mod) { Mod = mod; }

    public ModContext Mod { get; }
    public bool IsPlaying { get; private set; }

    private static float Secs(float s, float fallback) => Math.Clamp(float.IsFinite(s) ? s : fallback, 0f, 600f);

    private ScreenSequence Add(float seconds, Action begin, Action end = null, Action<float> during = null)
    {
        _steps.Add(new Step { Seconds = seconds, Begin = begin, End = end, During = during });
        return this;
    }

    // Effects the sequence started are remembered, so that ending the sequence stops them as well.
    private void Keep(ScreenEffect e) { if (e != null) _held.Add(e); }

    public ScreenSequence Wait(float seconds) => Add(Secs(seconds, 0f), null);

    public ScreenSequence FadeOut(float seconds = 1f)
    {
        float s = Secs(seconds, 1f);
        // The previous fade is dropped at once, and the new one holds black (Hold -1) until
        // FadeIn.
        return Add(s, () => { _fade?.Begin(0f); _fade = ScreenEngine.Add(Mod, ScreenEffect.Type.Fade, 0f, default, s, -1f, 1f); Keep(_fade); });
    }

    public ScreenSequence FadeIn(float seconds = 1f)
    {
        float s = Secs(seconds, 1f);
        // Fades the held fade out over s seconds. With no fade held, this step only waits.
        return Add(s, () => { _fade?.Begin(s); _fade = null; });
    }

    public ScreenSequence Text(LocalizedText text, float seconds = 3f, float size = 34f)
    {
        // A text step lasts at least 0.1 seconds.
        float s = Math.Max(Secs(seconds, 3f), 0.1f);
        float px = Math.Clamp(float.IsFinite(size) ? size : 34f, 8f, 120f);
        return Add(s, () => { _text = true; ScreenEngine.ShowText(text, px); },
                   () => { _text = false; ScreenEngine.HideText(); },
                   t => ScreenEngine.TextAlpha(Math.Min(Math.Min(t * s / 0.3f, (1f - t) * s / 0.3f), 1f)));
    }

    public ScreenSequence Sound(string sound, float volume = 1f) => Add(0f, () => Mod.Audio.Play(sound, volume));
    public ScreenSequence Sound(SoundClip clip, float volume = 1f) => Add(0f, () => clip?.Play(volume));

    public ScreenSequence Letterbox(bool on = true, float height = 0.12f, float seconds = 0.5f)
    {
        float s = Secs(seconds, 0.5f);
        // A zero-length step: earlier bars slide out and new ones slide in, both over s seconds.
        return Add(0f, () => { _bars?.Begin(s); _bars = on ? ScreenEngine.Add(Mod, ScreenEffect.Type.Letterbox, height, default, s, -1f, s) : null; Keep(_bars); });
    }

    public ScreenSequence Flash(Color color, float seconds = 0.4f)
        => Add(0f, () => ScreenEngine.Add(Mod, ScreenEffect.Type.Tint, 1f, color, 0.03f, 0f, Secs(seconds, 0.4f)));
    public ScreenSequence Shake(float strength = 1f, float seconds = 0.5f)
        => Add(0f, () => ScreenEngine.Add(Mod, ScreenEffect.Type.Shake, strength, default, 0f, 0f, Secs(seconds, 0.5f)));

    public ScreenSequence Then(Action callback) => callback == null ? this : Add(0f, () => Mod.Site("Screen sequence").Invoke(callback));
    public ScreenSequence OnDone(Action callback) { _done += callback; return this; }

    public ScreenSequence Play()
    {
        ScreenEngine.OnMain(Mod, () =>
        {
            // A sequence that is already playing, or whose mod the engine is not ready for,
            // ignores Play.
            if (IsPlaying || !ScreenEngine.Ready(Mod)) return;
            _i = 0; _begun = false; IsPlaying = true;
            ScreenEngine.Run(this);
        });
        return this;
    }

    public void Cancel() => ScreenEngine.OnMain(Mod, () => { if (IsPlaying) { ScreenEngine.Forget(this); End(); } });

    // On ending, every effect the sequence still holds is stopped too.
    internal void End()
    {
        IsPlaying = false;
        if (_text) { _text = false; ScreenEngine.HideText(); }
        // A -1 fade keeps each effect's own fade-out time.
        foreach (var e in _held) if (!e.Ended) e.Begin(-1f);
        _held.Clear();
        _fade = _bars = null;
    }

    internal bool Tick(float dt)
    {
        while (_i < _steps.Count)
        {
            var k = _steps[_i];
            if (!_begun)
            {
                _begun = true;
                _left = k.Seconds;
                if (k.Begin != null) Mod.Site("Screen sequence").Invoke(k.Begin);
                // Begin may end the sequence; in that case no further step runs.
                if (!IsPlaying) return false;
            }
            else _left -= dt;
            k.During?.Invoke(k.Seconds <= 0f ? 1f : Math.Clamp(1f - _left / k.Seconds, 0f, 1f));
            if (_left > 0f) return true;
            k.End?.Invoke();
            // The next step begins in this same tick, with no time charged to it.
            _i++; _begun = false; dt = 0f;
        }
        End();
        if (_done != null) Mod.Site("Screen sequence").Invoke(_done);
        return false;
    }
}

internal sealed class ScreenFacet : IDisposable
{
    private readonly ModContext _mod;

    internal ScreenFacet(ModContext mod) { _mod = mod; }

    public void Dispose() => ScreenEngine.StopMod(_mod, 0.25f);
}
