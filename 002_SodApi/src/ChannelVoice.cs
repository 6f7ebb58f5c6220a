/*
 * Wraps one FMOD channel playing a mod clip and keeps its volume equal to the requested level
 * times the clip gain, the bus volume and, for occluded world sounds, a smoothed occlusion factor.
 * The occlusion factor is remeasured every 0.4 seconds. Apply is expected to be called repeatedly.
 * Move only repositions world voices, and Stop releases the sound only when this voice owns a
 * streamed one. ClipNative holds the shared decoded sample that non-streamed voices play. It loads
 * the sample on first use and remembers a failure until Release.
 */
using System;
using UnityEngine;

namespace SodApi
{
    // One FMOD channel playing a mod's own clip. It rebalances, it occludes, it follows what it is
    // stuck to and it can be paused without stopping.
    internal sealed class ChannelVoice : SoundVoice
    {
        private readonly global::FMOD.Channel _ch;
        private readonly global::FMOD.Sound _own;
        private readonly bool _hasOwn;
        private readonly bool _world;
        private readonly bool _occlude;
        private readonly float _gain;
        private readonly float _far;
        private readonly SoundBus _bus;
        private bool _paused;
        private Vector3 _pos;
        private double _nextOcc;
        /// <summary>
        /// _occ is the factor in use and _occAim the last measured one it eases toward. Both start
        /// at 1, meaning no muffling.
        /// </summary>
        private float _occ = 1f;
        private float _occAim = 1f;
        /// <summary>
        /// -1 makes sure the first Apply sets a volume.
        /// </summary>
        private float _last = -1f;

        internal ChannelVoice(global::FMOD.Channel ch, global::FMOD.Sound own, bool hasOwn, SoundClip clip,
            SoundBus bus, bool world, Vector3 pos)
        {
            _ch = ch;
            _own = own;
            _hasOwn = hasOwn;
            _gain = clip.Gain;
            _far = clip.Far;
            _bus = bus;
            _world = world;
            _occlude = world && clip.Occluded;
            _pos = pos;
            // Occlusion is measured once up front so the voice starts at the right muffling
            // instead of easing down from 1. The first remeasure comes 0.4 s later.
            if (_occlude) _occ = _occAim = AudioFmod.Occlusion(pos, _far);
            _nextOcc = Ticks.Now + 0.4;
        }

        internal override bool Alive()
        {
            global::FMOD.Channel c = _ch;
            return c.isPlaying(out bool playing) == global::FMOD.RESULT.OK && playing;
        }

        internal override void Apply(float level, bool paused)
        {
            global::FMOD.Channel c = _ch;
            // Pausing is sent to FMOD only when it changes, and nothing else is updated while
            // paused.
            if (paused != _paused)
            {
                _paused = paused;
                c.setPaused(paused);
            }
            if (paused) return;
            if (_occlude)
            {
                double now = Ticks.Now;
                if (now >= _nextOcc)
                {
                    _nextOcc = now + 0.4;
                    _occAim = AudioFmod.Occlusion(_pos, _far);
                }
                // Each Apply closes 15% of the gap. Going from 1 toward 0.2, the factor runs 0.88,
                // then 0.778, and so on.
                _occ += (_occAim - _occ) * 0.15f;
            }
            // Example: level 0.8, gain 0.5, bus 1 and occlusion 0.5 give 0.2.
            float mix = level * _gain * AudioBuses.Volume(_bus) * _occ;
            // Changes under 0.002 send no setVolume, so easing stops making calls once it is that
            // close.
            if (Math.Abs(mix - _last) < 0.002f) return;
            _last = mix;
            c.setVolume(mix);
        }

        internal override void Move(Vector3 pos)
        {
            if (!_world) return;
            _pos = pos;
            AudioFmod.Place(_ch, pos);
        }

        /// <summary>
        /// A non-streamed clip's sample is not released here, because it belongs to the clip's
        /// ClipNative.
        /// </summary>
        internal override void Stop()
        {
            _ch.stop();
            if (_hasOwn) _own.release();
        }

        /// <summary>
        /// A loop count of -1 repeats forever and 0 plays once. Returns whether FMOD accepted the
        /// mode, which SoundHandle.Loop uses to decide whether to record the new value.
        /// </summary>
        internal override bool SetLoop(bool on)
        {
            global::FMOD.Channel c = _ch;
            c.setLoopCount(on ? -1 : 0);
            return c.setMode(on ? global::FMOD.MODE.LOOP_NORMAL : global::FMOD.MODE.LOOP_OFF) == global::FMOD.RESULT.OK;
        }
    }

    // A clip decoded once, the first time it is needed, and kept for every voice that plays it.
    internal sealed class ClipNative
    {
        private global::FMOD.Sound _sample;
        private bool _loaded;
        private bool _failed;
        internal float Seconds;

        internal global::FMOD.Sound Sample => _sample;

        /// <summary>
        /// Decodes the whole file once as a 3D sample. Later calls return the cached outcome, so a
        /// failed file is not reopened until Release.
        /// </summary>
        internal bool Load(SoundClip c)
        {
            if (_loaded) return true;
            if (_failed) return false;
            string path = AudioEngine.PathOf(c);
            if (path == null || !AudioFmod.Create(path, global::FMOD.MODE.LOOP_OFF | global::FMOD.MODE._3D
                | global::FMOD.MODE.CREATESAMPLE | global::FMOD.MODE._3D_INVERSETAPEREDROLLOFF
                | global::FMOD.MODE.IGNORETAGS, c, out _sample))
            {
                _failed = true;
                return false;
            }
            // Stores the length in seconds, so 2500 ms gives 2.5. It is left unchanged if the
            // length can't be read.
            if ((_sample).getLength(out uint ms, global::FMOD.TIMEUNIT.MS) == global::FMOD.RESULT.OK) Seconds = ms / 1000f;
            _loaded = true;
            return true;
        }

        /// <summary>
        /// Clears both flags so the next Load tries the file again.
        /// </summary>
        internal void Release()
        {
            if (_loaded) (_sample).release();
            _loaded = _failed = false;
            Seconds = 0;
        }
    }
}
