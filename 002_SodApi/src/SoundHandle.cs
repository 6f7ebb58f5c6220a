using System;
using UnityEngine;

namespace SodApi;

// One sound playing. `Volume` fades it up and down, `MoveTo` sends it somewhere else,
// `Stop` takes it away.
public sealed class SoundHandle : IDisposable
{
    internal SoundVoice Voice;
    internal bool Done;
    internal bool Is3D;
    internal bool Replaces;
    internal bool LoopValue;
    internal float RampFrom, RampTo, RampLeft, RampLen;
    internal bool StopAfterRamp;
    internal int Net;
    internal int FromNum;
    internal Audience To;
    internal ushort From;
    internal Action Finished;

    internal Vector3 Pos;
    internal Transform Follow;
    internal Interactable Item;
    /// <summary>
    /// Next time, in `Ticks.Now` seconds, that a moving 3D sound is placed again.
    /// </summary>
    internal double NextMove;    // When a moving 3D sound is next placed.
    internal bool Pausable = true;
    internal float Level = 1f;

    internal SoundHandle(ModContext mod)
    {
        Mod = mod;
    }

    public ModContext Mod { get; }

    // True while it is being heard. A sound registered to loop goes on until it is stopped.
    public bool IsPlaying => !Done;

    public float Volume
    {
        get => Level;
        set
        {
            float v = AudioEngine.Unit(value, Level);
            // Setting the level cancels any running fade and any stop queued after it. The change
            // runs on the main thread.
            AudioEngine.OnMain(Mod, () => { RampLeft = 0; StopAfterRamp = false; Level = v; });
        }
    }

    public bool Loop
    {
        get => LoopValue;
        set => AudioEngine.OnMain(Mod, () =>
        {
            // `LoopValue` changes only if a voice exists and accepts the new mode.
            if (Voice != null && Voice.SetLoop(value)) LoopValue = value;
        });
    }

    // Climb or settle to a level, over a number of seconds.
    public void FadeTo(float volume, float seconds)
    {
        float v = AudioEngine.Unit(volume, Level);
        float s = AudioEngine.Finite(seconds, 0);
        AudioEngine.OnMain(Mod, () => AudioEngine.Ramp(this, v, s, false));
    }

    public void Stop(float fadeOut = 0)
    {
        float s = AudioEngine.Finite(fadeOut, 0);
        AudioEngine.OnMain(Mod, () => AudioEngine.Stop(this, s));
    }

    // Play from a place directly instead of after the object the sound was attached to.
    public void MoveTo(Vector3 position)
    {
        AudioEngine.OnMain(Mod, () =>
        {
            Follow = null;
            Item = null;
            Pos = position;
            try
            {
                // A failed move is ignored. `Pos` still holds the new place.
                if (Is3D) Voice?.Move(position);
            }
            catch { }
        });
    }

    // Runs when the sound ends, on the game's update thread. Runs at once if it already has.
    public SoundHandle OnFinished(Action callback)
    {
        if (callback == null) return this;
        AudioEngine.OnMain(Mod, () =>
        {
            // Runs at once if the sound has already ended, otherwise it is queued for the end.
            if (Done) Mod.Site("Sound finished").Invoke(callback);
            else Finished += callback;
        });
        return this;
    }

    public void Dispose()
    {
        // Disposing stops the sound with no fade.
        Stop();
    }
}
