/*
 * Connects the mod's sounds to FMOD and to the game's audio controller. StartClip opens a streamed
 * sound or reuses a clip's decoded sample, then starts it paused on a channel group created on
 * first use under the master group. It sets loop and 3D settings, wraps the channel in a
 * ChannelVoice, applies the first volume and only then unpauses. StartGame hands game events to
 * the audio controller and wraps the result in a GameVoice. Slider readings and the group are
 * cached in static state, and a group that could not be created or a slider whose read threw is
 * marked failed and not tried again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace SodApi
{
    // The FMOD side of the mod's audio. Every clip of the mod's plays in one channel group under
    // the master group; the game's own events go through the game's audio controller.
    internal static class AudioFmod
    {
        /// <summary>
        /// The channel group every mod clip is played into; it is only set once _groupOk is true.
        /// </summary>
        private static global::FMOD.ChannelGroup _group;
        /// <summary>
        /// Together with _groupFailed this makes group creation a one-time attempt: after success
        /// the cached group is reused, and after a failed create EnsureGroup returns false without
        /// retrying.
        /// </summary>
        private static bool _groupOk;
        private static bool _groupFailed;

        /// <summary>
        /// Any exception from the readiness check is swallowed and reported as not ready, so
        /// callers can poll this before the audio controller or the FMOD runtime is up.
        /// </summary>
        internal static bool Ready
        {
            get
            {
                try
                {
                    return ReadyRaw();
                }
                catch
                {
                    return false;
                }
            }
        }

        private static bool ReadyRaw()
        {
            if (AudioController.Instance == null || !global::FMODUnity.RuntimeManager.IsInitialized) return false;
            return true;
        }

        // The game's volume sliders, read by path. A slider that cannot be read is ignored.
        private sealed class VcaEntry
        {
            public global::FMOD.Studio.VCA H;
            public bool Ok;
            public bool Failed;
        }

        /// <summary>
        /// Slider entries keyed by path. An entry is added on the first request and kept, failed
        /// ones included.
        /// </summary>
        private static readonly Dictionary<string, VcaEntry> _vca = new Dictionary<string, VcaEntry>();

        /// <summary>
        /// Returns the slider's volume in 0..1, or 1 when it can't be read, so a missing slider
        /// leaves a product of volumes unchanged. A thrown error marks the entry failed and later
        /// calls return 1 at once. An invalid handle is not marked, so the lookup is tried again on
        /// the next call.
        /// </summary>
        internal static float Vca(string path)
        {
            if (!_vca.TryGetValue(path, out VcaEntry v)) _vca[path] = v = new VcaEntry();
            if (v.Failed) return 1f;
            try
            {
                return VcaRaw(v, path);
            }
            catch (Exception e)
            {
                v.Failed = true;
                Kit.Self.Log.Once("audio-vca:" + path, "Audio: can't read " + path + ", that slider is ignored: "
                    + Guard.Unwrap(e).Message, BepInEx.Logging.LogLevel.Warning);
                return 1f;
            }
        }

        private static float VcaRaw(VcaEntry v, string path)
        {
            if (!v.Ok)
            {
                v.H = global::FMODUnity.RuntimeManager.GetVCA(path);
                v.Ok = v.H.isValid();
                if (!v.Ok) return 1f;
            }
            global::FMOD.Studio.VCA h = v.H;
            // A bad result or a NaN or infinite volume falls back to 1. Otherwise the value is
            // clamped, so 1.3 becomes 1 and -0.2 becomes 0.
            return h.getVolume(out float volume) != global::FMOD.RESULT.OK || !float.IsFinite(volume)
                ? 1f : Math.Clamp(volume, 0f, 1f);
        }

        private static bool EnsureGroup()
        {
            if (_groupOk) return true;
            if (_groupFailed) return false;
            global::FMOD.System core = global::FMODUnity.RuntimeManager.CoreSystem;
            // On failure the flag stops any later attempt, and the warning is logged only once.
            global::FMOD.RESULT r = core.createChannelGroup("SOD API", out global::FMOD.ChannelGroup g);
            if (r != global::FMOD.RESULT.OK)
            {
                _groupFailed = true;
                Kit.Self.Log.Once("audio-group", "Audio: createChannelGroup failed: " + r, BepInEx.Logging.LogLevel.Warning);
                return false;
            }
            // Hanging the new group under the master group means master-level settings also reach
            // the mod's clips.
            core.getMasterChannelGroup(out global::FMOD.ChannelGroup master);
            master.addGroup(g, true);
            _group = g;
            _groupOk = true;
            return true;
        }

        /// <summary>
        /// Opens a sound with an otherwise empty extended-info block whose cbsize FMOD requires to
        /// be the struct's size. On failure it logs once per clip id through the clip's own mod and
        /// returns false.
        /// </summary>
        internal static bool Create(string path, global::FMOD.MODE mode, SoundClip c, out global::FMOD.Sound sound)
        {
            var info = new global::FMOD.CREATESOUNDEXINFO();
            info.cbsize = Marshal.SizeOf(typeof(global::FMOD.CREATESOUNDEXINFO));
            global::FMOD.System core = global::FMODUnity.RuntimeManager.CoreSystem;
            global::FMOD.RESULT r = core.createSound(path, mode, ref info, out sound);
            if (r == global::FMOD.RESULT.OK) return true;
            c.Mod.Log.Once("audio-create:" + c.Id, $"Audio: clip '{c.Id}' could not be opened: {r}",
                BepInEx.Logging.LogLevel.Warning);
            return false;
        }

        /// <summary>
        /// Builds event 3D attributes at the given position, with a fixed orientation facing +z
        /// with +y up and a zero velocity.
        /// </summary>
        internal static global::FMOD.ATTRIBUTES_3D Attributes(Vector3 p)
        {
            return new global::FMOD.ATTRIBUTES_3D
            {
                position = new global::FMOD.VECTOR { x = p.x, y = p.y, z = p.z },
                forward = new global::FMOD.VECTOR { z = 1 },
                up = new global::FMOD.VECTOR { y = 1 },
            };
        }

        /// <summary>
        /// The channel counterpart used for mod clips: it sets the position with a zero velocity.
        /// </summary>
        internal static void Place(global::FMOD.Channel ch, Vector3 p)
        {
            var pos = new global::FMOD.VECTOR { x = p.x, y = p.y, z = p.z };
            var vel = new global::FMOD.VECTOR();
            ch.set3DAttributes(ref pos, ref vel);
        }

        // One clip of the mod's, started on a channel of the mod's group: streamed from disk when
        // it asks to be or is music, otherwise played from its decoded sample.
        internal static SoundVoice StartClip(PlayReq q, SoundHandle h)
        {
            SoundClip c = q.Clip;
            // Without the group nothing is played and the caller gets null.
            if (!EnsureGroup()) return null;
            // Music always streams, even when the clip itself didn't ask to.
            bool stream = c.Streamed || q.Music;
            bool world = h.Is3D;
            global::FMOD.Sound s;
            global::FMOD.Channel ch;
            if (stream)
            {
                string path = AudioEngine.PathOf(c);
                if (path == null) return null;
                // A streamed sound is a fresh FMOD sound for this voice alone, so its 2D or 3D
                // mode and loop mode are fixed at creation. World sounds use inverse tapered
                // rolloff.
                global::FMOD.MODE mode = global::FMOD.MODE.CREATESTREAM | global::FMOD.MODE.IGNORETAGS
                    | (world ? global::FMOD.MODE._3D | global::FMOD.MODE._3D_INVERSETAPEREDROLLOFF : global::FMOD.MODE._2D)
                    | (h.LoopValue ? global::FMOD.MODE.LOOP_NORMAL : global::FMOD.MODE.LOOP_OFF);
                if (!Create(path, mode, c, out s)) return null;
            }
            else
            {
                // A sample is shared and decoded once by ClipNative, so its per-play mode is set
                // on the channel after playSound instead.
                if (!c.Native.Load(c)) return null;
                s = c.Native.Sample;
            }
            global::FMOD.System core = global::FMODUnity.RuntimeManager.CoreSystem;
            // The channel starts paused so that loop, 3D and volume settings are in place before
            // anything is heard. It is unpaused last.
            global::FMOD.RESULT r = core.playSound(s, _group, true, out ch);
            if (r != global::FMOD.RESULT.OK)
            {
                // Only a streamed sound belongs to this call and is released. A shared sample
                // stays loaded for other voices.
                if (stream) s.release();
                c.Mod.Log.Once("audio-playsound:" + c.Id, $"Audio: clip '{c.Id}' could not play: {r}",
                    BepInEx.Logging.LogLevel.Warning);
                return null;
            }
            if (!stream) ch.setMode((world ? global::FMOD.MODE._3D : global::FMOD.MODE._2D)
                | (h.LoopValue ? global::FMOD.MODE.LOOP_NORMAL : global::FMOD.MODE.LOOP_OFF));
            // A loop count of -1 repeats without end.
            if (h.LoopValue) ch.setLoopCount(-1);
            if (world)
            {
                // Doppler is turned off, the distances come from the clip's Near and Far, and
                // panning is made fully 3D before the first position is placed.
                ch.set3DDopplerLevel(0);
                ch.set3DMinMaxDistance(c.Near, c.Far);
                ch.set3DLevel(1f);
                Place(ch, h.Pos);
            }
            // Music requests go on the music bus whatever the clip's own bus is.
            SoundBus bus = q.Music ? SoundBus.Music : c.BusValue;
            // Only a streamed voice is handed its sound to release on Stop. For a sample, default
            // is passed and hasOwn is false.
            var v = new ChannelVoice(ch, stream ? s : default, stream, c, bus, world, h.Pos);
            // The buses are refreshed before the first Apply, which reads AudioBuses.Volume.
            AudioBuses.Refresh(Ticks.Now);
            v.Apply(h.Level, false);
            ch.setPaused(false);
            return v;
        }

        // One of the game's own events, played through the game's audio controller.
        internal static SoundVoice StartGame(AudioEvent ev, PlayReq q, SoundHandle h, Human who, float level)
        {
            AudioController ac = AudioController.Instance;
            if (ac == null) return null;
            // Suspicious is passed to the game only for a local request (not Remote) made on the
            // session authority.
            bool suspicious = q.Suspicious && !q.Remote && Sod.Session.IsAuthority;
            // Loops use the game's looping calls, static at a world node or 2D. A null result
            // yields no voice.
            if (q.Loop)
            {
                AudioController.LoopingSoundInfo loop = h.Is3D
                    ? ac.PlayWorldLoopingStatic(ev, who, WorldOps.NodeAt(h.Pos), h.Pos, null, level, suspicious, null, null)
                    : ac.Play2DLooping(ev, null, level);
                return loop == null ? null : new GameVoice(loop, h.Is3D, ev, level);
            }
            // One-shots return an event instance, and an invalid one yields null.
            global::FMOD.Studio.EventInstance one = h.Is3D
                ? ac.PlayWorldOneShot(ev, who, WorldOps.NodeAt(h.Pos), h.Pos, null, null, level, null, false, null, suspicious)
                : ac.Play2DSound(ev, null, level);
            return !one.isValid() ? null : new GameVoice(one, h.Is3D, level);
        }

        // How much of a sound reaches the player, measured with the game's own occlusion between
        // the player's node and the sound's.
        internal static float Occlusion(Vector3 pos, float range)
        {
            // Any exception, such as a missing audio controller, counts as no occlusion (1). The
            // result is clamped to 0..1.
            try
            {
                return Math.Clamp(OcclusionRaw(pos, range), 0f, 1f);
            }
            catch
            {
                return 1f;
            }
        }

        private static float OcclusionRaw(Vector3 pos, float range)
        {
            Player p = Player.Instance;
            NewNode n = WorldOps.NodeAt(pos);
            // With no player node or no node at the sound's position, occlusion is not computed
            // and the sound is heard in full.
            if (p == null || p.currentNode == null || n == null) return 1f;
            // A throwaway event carries the hearing range into the game's occlusion query. Only
            // the returned gain is kept and the out values are discarded.
            AudioEvent e = AudioEngine.DummyEvent();
            e.hearingRange = range;
            float g = AudioController.Instance.GetOcculusion(p.currentNode, n, e, 1f, null, null,
                out int _, out Il2CppSystem.Collections.Generic.List<AudioController.ActiveListener> _, out bool _,
                out Il2CppSystem.Collections.Generic.List<NewRoom> _, out float _, null, false);
            return g;
        }

        // A noise the citizens hear: a silent world one-shot marked suspicious. `urgent` asks for
        // an urgent response.
        internal static void Noise(Vector3 pos, float range, Human maker, bool urgent)
        {
            AudioController ac = AudioController.Instance;
            Player p = Player.Instance;
            NewNode n = WorldOps.NodeAt(pos);
            // Does nothing when the controller, the player, the player's node or a node at the
            // position is missing.
            if (ac == null || p == null || p.currentNode == null || n == null) return;
            AudioEvent e = AudioEngine.DummyEvent();
            e.hearingRange = range;
            e.urgentResponse = urgent;
            // With no maker, the player is credited. Volume is 1, and the final true marks the
            // one-shot suspicious.
            ac.PlayWorldOneShot(e, maker ?? (Actor)p, n, pos, null, null, 1f, null, false, null, true);
        }
    }
}
