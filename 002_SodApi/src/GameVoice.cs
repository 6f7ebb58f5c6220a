/*
 * Adapts a sound the game plays to the voice interface, holding either an FMOD event instance from
 * a one-shot or the game's looping-sound record. One-shots and 2D loops get level changes at once.
 * World loops get them through their volume override and the game's occlusion update, at most
 * every 0.2 seconds. World loops are likewise repositioned at most every 0.25 seconds. _scale maps
 * a requested level onto the volume the game gave the sound.
 */
using System;

namespace SodApi
{
    // A sound played through the game's own audio events: either a one-shot event instance or a
    // looping sound the game's audio controller keeps.
    internal sealed class GameVoice : SoundVoice
    {
        private readonly global::FMOD.Studio.EventInstance _ev;
        private readonly AudioController.LoopingSoundInfo _loop;
        private readonly bool _world;
        private float _scale;
        private float _last;
        private double _nextApply;
        private double _nextMove;
        private readonly double _born = Ticks.Now;

        internal GameVoice(global::FMOD.Studio.EventInstance ev, bool world, float level)
        {
            _ev = ev;
            _world = world;
            _last = level;
            _scale = 1f;
            // The event's starting volume divided by the requested level gives the game's own
            // scale: requested 0.5 with 0.4 applied gives 0.8. With a level near 0 or a failed
            // read, the scale stays 1.
            if (level > 0.001f && ev.getVolume(out float applied) == global::FMOD.RESULT.OK && applied > 0f) _scale = applied / level;
        }

        internal GameVoice(
            AudioController.LoopingSoundInfo loop, bool world, AudioEvent preset, float level)
        {
            _loop = loop;
            _world = world;
            _last = level;
            // For loops, the scale comes from the event preset's master volume scale instead.
            _scale = preset.masterVolumeScale;
        }

        internal override bool Alive()
        {
            // A 2D loop counts as alive during its first second even if the controller doesn't
            // report it playing yet, and after that only while it does. World loops only need
            // isActive.
            if (_loop != null) return _loop.isActive && (_world
                || Ticks.Now - _born < 1.0 || AudioController.Instance.IsSoundPlaying(_loop));
            global::FMOD.Studio.EventInstance e = _ev;
            return e.isValid() && e.getPlaybackState(out global::FMOD.Studio.PLAYBACK_STATE state) == global::FMOD.RESULT.OK
                && state != global::FMOD.Studio.PLAYBACK_STATE.STOPPED;
        }

        internal override void Apply(float level, bool paused)
        {
            // Changes under 0.002 are ignored. Because _last only moves when a change is sent,
            // small drifts add up until they cross the threshold.
            if (Math.Abs(level - _last) < 0.002f) return;
            if (_loop == null)
            {
                _last = level;
                _ev.setVolume(Math.Clamp(level * _scale, 0f, 1f));
                return;
            }
            if (!_world)
            {
                _last = level;
                _loop.SetVolumeImmediate(Math.Clamp(level * _scale, 0f, 1f));
                return;
            }
            double now = Ticks.Now;
            // A change skipped by this throttle is applied on a later call, since _last is not
            // updated here.
            if (now < _nextApply) return;
            _nextApply = now + 0.2;
            _last = level;
            _loop.volumeOverride = level;
            _loop.UpdateOcclusion(true);
        }

        internal override void Move(UnityEngine.Vector3 pos)
        {
            if (!_world) return;
            if (_loop == null)
            {
                _ev.set3DAttributes(AudioFmod.Attributes(pos));
                return;
            }
            double now = Ticks.Now;
            if (now < _nextMove) return;
            _nextMove = now + 0.25;
            _loop.UpdateWorldPosition(pos, WorldOps.NodeAt(pos));
        }

        internal override void Stop()
        {
            // Loops are stopped through the controller that keeps them, or not at all if it is
            // gone. One-shots stop immediately, with no fade.
            if (_loop != null) AudioController.Instance?.StopSound(_loop);
            else _ev.stop(global::FMOD.Studio.STOP_MODE.IMMEDIATE);
        }
    }
}
