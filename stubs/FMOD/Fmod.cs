// Stand-in for the FMOD C# wrapper (FMOD, FMOD.Studio) and FMODUnity.RuntimeManager: handles over an in-memory
// sound system with no audio output. Sounds are files; channels keep the state set on them until stopped.
using System;
using System.Collections.Generic;
using System.IO;

namespace FMOD
{
    public enum RESULT { OK = 0, ERR_FILE_NOTFOUND = 18, ERR_FORMAT = 19, ERR_INVALID_HANDLE = 30, ERR_INVALID_PARAM = 31 }
    public enum TIMEUNIT : uint { MS = 0x00000001, PCM = 0x00000002, PCMBYTES = 0x00000004 }

    [Flags]
    public enum MODE : uint
    {
        DEFAULT = 0x00000000, LOOP_OFF = 0x00000001, LOOP_NORMAL = 0x00000002, _2D = 0x00000008, _3D = 0x00000010,
        CREATESTREAM = 0x00000080, CREATESAMPLE = 0x00000100, IGNORETAGS = 0x02000000, _3D_INVERSETAPEREDROLLOFF = 0x00400000
    }

    public struct VECTOR { public float x, y, z; }

    public struct ATTRIBUTES_3D { public VECTOR position, velocity, forward, up; }

    public struct CREATESOUNDEXINFO { public int cbsize; public uint length; }

    // The objects behind the handles.
    internal static class Handles
    {
        private static readonly Dictionary<IntPtr, object> Live = new Dictionary<IntPtr, object>();
        private static long _next = 1;
        internal static IntPtr Add(object o) { lock (Live) { var h = (IntPtr)_next++; Live[h] = o; return h; } }
        internal static T Get<T>(IntPtr h) where T : class { lock (Live) return Live.TryGetValue(h, out var o) ? o as T : null; }
        internal static void Remove(IntPtr h) { lock (Live) Live.Remove(h); }
    }

    internal sealed class SoundData { public string Path; public MODE Mode; public uint LengthMs; }
    internal sealed class ChannelData
    {
        public SoundData Sound; public bool Paused, Playing = true; public float Volume = 1f, Level3D = 1f, Doppler = 1f, Min, Max;
        public int LoopCount; public MODE Mode; public VECTOR Pos, Vel;
    }
    internal sealed class GroupData { public string Name; public readonly List<IntPtr> Groups = new List<IntPtr>(); }

    public struct System
    {
        public IntPtr handle;

        public RESULT createSound(string name, MODE mode, ref CREATESOUNDEXINFO exinfo, out Sound sound)
        {
            sound = default;
            // Any existing file is accepted here and exinfo is ignored; FMOD itself fails with
            // ERR_FORMAT on a file it cannot decode.
            if (!File.Exists(name)) return RESULT.ERR_FILE_NOTFOUND;
            sound.handle = Handles.Add(new SoundData { Path = name, Mode = mode, LengthMs = WavLengthMs(name) });
            return RESULT.OK;
        }

        // Length of a RIFF/WAVE file from its header; 0 for other formats.
        private static uint WavLengthMs(string path)
        {
            using var r = new BinaryReader(File.OpenRead(path));
            if (r.BaseStream.Length < 12 || new string(r.ReadChars(4)) != "RIFF") return 0;
            r.ReadInt32();
            if (new string(r.ReadChars(4)) != "WAVE") return 0;
            uint byteRate = 0;
            while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
            {
                string id = new string(r.ReadChars(4)); uint size = r.ReadUInt32();
                if (id == "fmt ") { r.ReadInt32(); r.ReadInt32(); byteRate = r.ReadUInt32(); r.BaseStream.Seek(size - 12, SeekOrigin.Current); }
                else if (id == "data") return byteRate == 0 ? 0 : (uint)(size * 1000L / byteRate);
                else r.BaseStream.Seek(size, SeekOrigin.Current);
            }
            return 0;
        }

        public RESULT playSound(Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel)
        {
            channel = default;
            var s = Handles.Get<SoundData>(sound.handle);
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            // The channel group is ignored, and the channel never ends by itself: isPlaying stays
            // true past the sound's length until stop, whereas FMOD ends a non-looping channel
            // when its sound finishes.
            channel.handle = Handles.Add(new ChannelData { Sound = s, Paused = paused, Mode = s.Mode });
            return RESULT.OK;
        }

        public RESULT createChannelGroup(string name, out ChannelGroup channelgroup)
        {
            channelgroup = new ChannelGroup { handle = Handles.Add(new GroupData { Name = name }) };
            return RESULT.OK;
        }

        public RESULT getMasterChannelGroup(out ChannelGroup channelgroup)
        {
            channelgroup = FMODUnity.RuntimeManager.Master;
            return RESULT.OK;
        }
    }

    public struct Sound
    {
        public IntPtr handle;
        public RESULT getLength(out uint length, TIMEUNIT lengthtype)
        {
            var s = Handles.Get<SoundData>(handle);
            length = s?.LengthMs ?? 0;
            // Only TIMEUNIT.MS is answered; FMOD also gives lengths in PCM samples and PCM bytes.
            return s == null ? RESULT.ERR_INVALID_HANDLE : lengthtype == TIMEUNIT.MS ? RESULT.OK : RESULT.ERR_FORMAT;
        }
        /// <summary>
        /// Channels already playing this sound keep their state here; FMOD stops them when the
        /// sound is released.
        /// </summary>
        public RESULT release() { Handles.Remove(handle); return RESULT.OK; }
    }

    public struct ChannelGroup
    {
        public IntPtr handle;
        public RESULT addGroup(ChannelGroup group, bool propagatedspclock)
        {
            var g = Handles.Get<GroupData>(handle);
            if (g == null) return RESULT.ERR_INVALID_HANDLE;
            g.Groups.Add(group.handle);
            return RESULT.OK;
        }
    }

    public struct Channel
    {
        public IntPtr handle;
        private RESULT With(Action<ChannelData> set)
        {
            var c = Handles.Get<ChannelData>(handle);
            if (c == null || !c.Playing) return RESULT.ERR_INVALID_HANDLE;
            set(c);
            return RESULT.OK;
        }
        public RESULT isPlaying(out bool isplaying)
        {
            var c = Handles.Get<ChannelData>(handle);
            isplaying = c != null && c.Playing;
            return c == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }
        public RESULT stop() => With(c => c.Playing = false);
        public RESULT setPaused(bool paused) => With(c => c.Paused = paused);
        public RESULT setVolume(float volume) => With(c => c.Volume = volume);
        public RESULT setMode(MODE mode) => With(c => c.Mode = mode);
        public RESULT setLoopCount(int loopcount) => With(c => c.LoopCount = loopcount);
        public RESULT set3DLevel(float level) => With(c => c.Level3D = level);
        public RESULT set3DDopplerLevel(float level) => With(c => c.Doppler = level);
        public RESULT set3DMinMaxDistance(float mindistance, float maxdistance) => With(c => { c.Min = mindistance; c.Max = maxdistance; });
        public RESULT set3DAttributes(ref VECTOR pos, ref VECTOR vel)
        {
            VECTOR p = pos, v = vel;
            return With(c => { c.Pos = p; c.Vel = v; });
        }
    }
}

namespace FMOD.Studio
{
    public enum PLAYBACK_STATE { PLAYING = 0, SUSTAINING = 1, STOPPED = 2, STARTING = 3, STOPPING = 4 }
    public enum STOP_MODE { ALLOWFADEOUT = 0, IMMEDIATE = 1 }

    internal sealed class EventData { public PLAYBACK_STATE State = PLAYBACK_STATE.PLAYING; public float Volume = 1f; public ATTRIBUTES_3D Attributes; }
    internal sealed class VcaData { public float Volume = 1f; }

    public struct EventInstance
    {
        public IntPtr handle;
        public bool isValid() => Handles.Get<EventData>(handle) != null;
        private RESULT With(Action<EventData> set)
        {
            var e = Handles.Get<EventData>(handle);
            if (e == null) return RESULT.ERR_INVALID_HANDLE;
            set(e);
            return RESULT.OK;
        }
        public RESULT getPlaybackState(out PLAYBACK_STATE state)
        {
            var e = Handles.Get<EventData>(handle);
            state = e?.State ?? PLAYBACK_STATE.STOPPED;
            return e == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }
        public RESULT getVolume(out float volume)
        {
            var e = Handles.Get<EventData>(handle);
            volume = e?.Volume ?? 0f;
            return e == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }
        public RESULT setVolume(float volume) => With(e => e.Volume = volume);
        public RESULT set3DAttributes(ATTRIBUTES_3D attributes) => With(e => e.Attributes = attributes);
        /// <summary>
        /// The stop mode is ignored: the state goes straight to STOPPED, without the STOPPING phase
        /// a fade-out has in FMOD Studio.
        /// </summary>
        public RESULT stop(STOP_MODE mode) => With(e => e.State = PLAYBACK_STATE.STOPPED);
        /// <summary>
        /// PLAYING is set at once, with no STARTING state first.
        /// </summary>
        public RESULT start() => With(e => e.State = PLAYBACK_STATE.PLAYING);
    }

    public struct VCA
    {
        public IntPtr handle;
        public bool isValid() => Handles.Get<VcaData>(handle) != null;
        public RESULT getVolume(out float volume)
        {
            var v = Handles.Get<VcaData>(handle);
            volume = v?.Volume ?? 0f;
            return v == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }
    }
}

namespace FMODUnity
{
    public class RuntimeManager : UnityEngine.MonoBehaviour
    {
        public RuntimeManager() { }
        public RuntimeManager(IntPtr pointer) : base(pointer) { }

        private static readonly Dictionary<string, FMOD.Studio.VCA> Vcas = new Dictionary<string, FMOD.Studio.VCA>();
        internal static readonly FMOD.ChannelGroup Master = new FMOD.ChannelGroup { handle = FMOD.Handles.Add(new FMOD.GroupData { Name = "Master" }) };

        /// <summary>
        /// Always true here, with no banks to load; in FMOD for Unity it is true only once the
        /// runtime has started.
        /// </summary>
        public static bool IsInitialized => true;
        public static FMOD.System CoreSystem { get; } = new FMOD.System { handle = FMOD.Handles.Add(new object()) };

        // An instance of the event at the path, stopped until it is started.
        public static FMOD.Studio.EventInstance CreateInstance(string path)
            => new FMOD.Studio.EventInstance { handle = FMOD.Handles.Add(new FMOD.Studio.EventData { State = FMOD.Studio.PLAYBACK_STATE.STOPPED }) };

        // One VCA per path, as a loaded bank has them.
        public static FMOD.Studio.VCA GetVCA(string path)
        {
            // Any path gives a VCA, made on first use; FMOD for Unity reports a path that no
            // loaded bank has as not found.
            lock (Vcas)
                return Vcas.TryGetValue(path, out var v) ? v : Vcas[path] = new FMOD.Studio.VCA { handle = FMOD.Handles.Add(new FMOD.Studio.VcaData()) };
        }
    }
}
