using UnityEngine;

namespace SodApi;

// A sound as data: where its file is, and the behaviour to give it.
public sealed class SoundClip
{
    /// <summary>
    /// Defaults: full gain, heard from 1 m to 20 m, muffled by walls.
    /// </summary>
    internal float Gain = 1f;
    internal float Near = 1f;
    internal float Far = 20f;
    internal bool Occluded = true;
    /// <summary>
    /// Stays 0 unless `Noise` is called on the builder.
    /// </summary>
    internal float NoiseRange;
    internal bool Looping;
    internal bool Streamed;
    internal bool NoiseUrgent;
    internal bool PlaysInPause;
    internal SoundBus BusValue;

    // The sample decoded once, when a voice is wanted.
    internal readonly ClipNative Native = new ClipNative();

    internal SoundClip(ModContext mod, string id, string file)
    {
        Mod = mod;
        Id = id;
        File = file;
    }

    public ModContext Mod { get; }
    public string Id { get; }
    /// <summary>
    /// Unique across mods, e.g. "m/hit".
    /// </summary>
    public string Key => Mod.Id + "/" + Id;

    // Where the file is.
    public string File { get; }
    /// <summary>
    /// Reads 0 until the sample has been decoded, by a play or by `Preload`.
    /// </summary>
    public float Length => Native.Seconds;

    public SoundHandle Play(float volume = 1f, Audience to = default)
    {
        return AudioEngine.Play(Mod, new PlayReq { Clip = this, Volume = volume }, to);
    }

    public SoundHandle PlayAt(Vector3 position, float volume = 1f, CitizenRef maker = default, Audience to = default)
    {
        return AudioEngine.Play(Mod, new PlayReq { Clip = this, Position = position, Maker = maker, Volume = volume }, to);
    }

    public SoundHandle PlayOn(CitizenRef citizen, float volume = 1f, Audience to = default)
    {
        return AudioEngine.Play(Mod, new PlayReq { Clip = this, Citizen = citizen, Maker = citizen, Volume = volume }, to);
    }

    public SoundHandle PlayOn(InteractableRef item, float volume = 1f, Audience to = default)
    {
        return AudioEngine.Play(Mod, new PlayReq { Clip = this, Item = item, Volume = volume }, to);
    }

    // Pull the clip into memory before the first time it is wanted.
    public bool Preload()
    {
        return AudioEngine.Preload(this);
    }

    public override string ToString()
    {
        return "SoundClip(" + Key + ")";
    }
}

// Built with `ModAudio.Clip(id, file, b => ...)`.
public sealed class SoundClipBuilder
{
    private readonly SoundClip _c;

    internal SoundClipBuilder(SoundClip c)
    {
        _c = c;
    }

    public SoundClipBuilder Volume(float volume)
    {
        // `Unit` keeps 1 as the fallback for a bad value.
        _c.Gain = AudioEngine.Unit(volume, 1f);
        return this;
    }

    public SoundClipBuilder Loop(bool on = true)
    {
        _c.Looping = on;
        return this;
    }

    // The clip is read from disk while it plays instead of decoded whole.
    public SoundClipBuilder Stream(bool on = true)
    {
        _c.Streamed = on;
        return this;
    }

    public SoundClipBuilder Bus(SoundBus bus)
    {
        _c.BusValue = bus;
        return this;
    }

    // Where it is meant to be heard, in metres: the near and far distances of a world sound.
    public SoundClipBuilder Range(float near, float far)
    {
        // A non-finite near distance becomes 1, and the result is held to 0.1..200.
        _c.Near = System.Math.Clamp(AudioEngine.Finite(near, 1f), 0.1f, 200f);
        // Far is kept at least 0.1 past near and at most 500, so Range(50, 10) gives 50 and 50.1.
        _c.Far = System.Math.Clamp(AudioEngine.Finite(far, 20f), _c.Near + 0.1f, 500f);
        return this;
    }

    // Whether walls between the sound and the player muffle it.
    public SoundClipBuilder Occlusion(bool on)
    {
        _c.Occluded = on;
        return this;
    }

    // What the citizens around it hear of it, in metres.
    public SoundClipBuilder Noise(float range = 20f, bool urgent = false)
    {
        // A non-finite range becomes 20, and the result is held to 1..60.
        _c.NoiseRange = System.Math.Clamp(AudioEngine.Finite(range, 20f), 1f, 60f);
        _c.NoiseUrgent = urgent;
        return this;
    }

    // Keeps playing while the game is paused.
    public SoundClipBuilder PlaysInPause(bool on = true)
    {
        _c.PlaysInPause = on;
        return this;
    }
}
