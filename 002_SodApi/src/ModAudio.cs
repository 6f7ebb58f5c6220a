using System;
using System.IO;
using UnityEngine;

namespace SodApi;

// The sounds a mod makes. A `.wav`, `.ogg` or `.mp3` read where the mod says, and stopped when
// the mod goes.
public sealed class ModAudio : IDisposable
{
    private readonly ModContext _mod;

    internal ModAudio(ModContext mod)
    {
        _mod = mod;
    }

    // A sound of the mod's. `file` is a path inside the mod's folder.
    public SoundClip Clip(string id, string file, Action<SoundClipBuilder> configure = null)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A clip id is required.", nameof(id));
        // Throws unless `file` lies inside the mod's folder.
        if (!ModelCache.IsContained(_mod, file))
            throw new ArgumentException($"'{file}' must be a relative path inside the mod's folder.", nameof(file));
        // The extension check ignores case, so "Hit.OGG" is accepted.
        string ext = Path.GetExtension(file) ?? "";
        if (!ext.Equals(".wav", StringComparison.OrdinalIgnoreCase)
            && !ext.Equals(".ogg", StringComparison.OrdinalIgnoreCase)
            && !ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"'{file}' is not a .wav, .ogg or .mp3 file.", nameof(file));
        // The id is trimmed, so " hit " and "hit" name the same clip.
        return AudioEngine.Declare(_mod, id.Trim(), file, configure);
    }

    public SoundClip Get(string id) =>
        string.IsNullOrWhiteSpace(id) ? null : AudioEngine.Find(_mod.Id + "/" + id.Trim());

    // A sound by name.
    public SoundHandle Play(string sound, float volume = 1f, bool loop = false, Audience to = default)
    {
        var req = new PlayReq { Sound = sound, Volume = volume, Loop = loop };
        // `sound` is a name, not a path. Which clip or game event it picks is decided by
        // `AudioEngine.Play`.
        return AudioEngine.Play(_mod, req, to);
    }

    public SoundHandle PlayAt(string sound, Vector3 position, float volume = 1f, bool loop = false,
        CitizenRef maker = default, bool suspicious = false, Audience to = default)
    {
        return AudioEngine.Play(_mod, new PlayReq { Sound = sound, Position = position, Volume = volume,
            Loop = loop, Maker = maker, Suspicious = suspicious }, to);
    }

    // A sound the citizen makes, where they are.
    public SoundHandle PlayOn(string sound, CitizenRef citizen, float volume = 1f, bool loop = false,
        bool suspicious = false, Audience to = default)
    {
        return AudioEngine.Play(_mod, new PlayReq { Sound = sound, Citizen = citizen, Maker = citizen,
            Volume = volume, Loop = loop, Suspicious = suspicious }, to);
    }

    // A sound an object of the place makes, where it is.
    public SoundHandle PlayOn(string sound, InteractableRef item, float volume = 1f, bool loop = false,
        Audience to = default)
    {
        return AudioEngine.Play(_mod, new PlayReq { Sound = sound, Item = item, Volume = volume, Loop = loop }, to);
    }

    // The mod's music track. `fadeIn` is the fade in, in seconds.
    public SoundHandle Music(SoundClip clip, float volume = 1f, float fadeIn = 1.5f, bool replaceGameMusic = true)
    {
        return AudioEngine.Music(_mod, clip, volume, fadeIn, replaceGameMusic);
    }

    public void StopMusic(float fadeOut = 1.5f)
    {
        AudioEngine.StopMusic(_mod, fadeOut);
    }

    // A noise the citizens hear.
    public void Noise(Vector3 position, float range = 20f, CitizenRef maker = default, bool urgent = false)
    {
        AudioEngine.Noise(_mod, position, range, maker, urgent);
    }

    // Every sound of the mod's.
    public void StopAll(float fadeOut = 0f)
    {
        // A `fadeOut` of 0 stops every sound at once.
        AudioEngine.StopMod(_mod, fadeOut);
    }

    public void Dispose()
    {
        // Goes through `DisposeMod` rather than `StopAll`.
        AudioEngine.DisposeMod(_mod);
    }
}
