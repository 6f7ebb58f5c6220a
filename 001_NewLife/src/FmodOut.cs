/*
 * Plays audio files through FMOD's core C API by calling its native exports directly. Load turns a
 * file path into a sound handle and caches the result per path. Play starts a handle paused, sets
 * its volume, pan and optional pitch, then unpauses it. Both first need the core system handle
 * from CoreSystem, which stays zero until the runtime manager reports it is initialized. Both also
 * need LoadLibrary, which binds delegates from a loaded module whose name contains "fmod" and that
 * exports FMOD_System_CreateSound, trying non-studio modules first. Failures become text in
 * Library and Info rather than exceptions.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace NewLife;

/// <summary>
/// Direct FMOD calls, through whichever loaded FMOD library exports the core system API.
/// </summary>
internal static partial class FmodOut
{
    /// <summary>The FMOD library in use, or why none could be used.</summary>
    internal static string Library = "";

    /// <summary>The last load or play result, for the console.</summary>
    internal static string Info = "not started";

    /// <summary>
    /// These match the FMOD C entry points bound in LoadLibrary; each returns an FMOD result code,
    /// and callers treat any value other than 0 as failure.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateSoundFn(IntPtr system, byte[] nameOrData, uint mode, IntPtr exinfo, out IntPtr sound);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PlaySoundFn(IntPtr system, IntPtr sound, IntPtr channelGroup, int paused, out IntPtr channel);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ChannelFloatFn(IntPtr channel, float value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ChannelIntFn(IntPtr channel, int value);

    /// <summary>
    /// Mode bits ORed together in Load; their values follow FMOD's FMOD_MODE flags of the same
    /// names.
    /// </summary>
    private const uint LOOP_OFF = 0x00000001, MODE_2D = 0x00000008, CREATESAMPLE = 0x00000100;

    /// <summary>
    /// Keys ignore case, so paths that differ only in letter case share one entry. A value may be
    /// IntPtr.Zero, recorded after a failed create.
    /// </summary>
    private static readonly Dictionary<string, IntPtr> _sounds = new(StringComparer.OrdinalIgnoreCase);
    private static CreateSoundFn? CreateSound;
    private static PlaySoundFn? PlaySound;
    private static ChannelFloatFn? SetVolume, SetPan, SetPitch;
    private static ChannelIntFn? SetPaused;
    /// <summary>
    /// Set on the first scan, so after a failed scan LoadLibrary returns false at once and never
    /// looks at the modules again.
    /// </summary>
    private static bool _libTried;

    /// <summary>
    /// Cached once it is non-zero, so the runtime manager is queried only until FMOD is up.
    /// </summary>
    private static IntPtr _system;

    /// <summary>
    /// The game's FMOD core system, taken once FMOD is up; IntPtr.Zero before that, so callers try
    /// again later.
    /// </summary>
    private static IntPtr CoreSystem()
    {
        if (_system != IntPtr.Zero) return _system;
        try
        {
            if (!FMODUnity.RuntimeManager.IsInitialized) { Info = "FMOD not started yet"; return IntPtr.Zero; }
            _system = FMODUnity.RuntimeManager.CoreSystem.handle;
        }
        catch (Exception e) { Info = "core system: " + e.Message; }
        // After an exception _system is still zero, so the next caller tries again.
        return _system;
    }

    private static bool LoadLibrary()
    {
        // Bound delegates mean an earlier scan succeeded.
        if (CreateSound != null) return true;
        if (_libTried) return false;
        _libTried = true;
        try
        {
            // Collects the full file paths of every loaded module whose name contains "fmod", in
            // any case.
            var mods = new List<string>();
            foreach (System.Diagnostics.ProcessModule m in Process.GetCurrentProcess().Modules)
                if ((m.ModuleName ?? "").IndexOf("fmod", StringComparison.OrdinalIgnoreCase) >= 0) mods.Add(m.FileName);
            // Studio modules last.
            foreach (var path in mods.OrderBy(p => Path.GetFileName(p).IndexOf("studio", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0))
            {
                // TryLoad on a module the process already holds gives its handle; a module that
                // cannot be loaded is skipped.
                if (!NativeLibrary.TryLoad(path, out var h)) continue;
                // Prove each module actually carries the core's API before trusting it.
                if (!NativeLibrary.TryGetExport(h, "FMOD_System_CreateSound", out var csFn)) continue;
                CreateSound = Marshal.GetDelegateForFunctionPointer<CreateSoundFn>(csFn);
                PlaySound = Marshal.GetDelegateForFunctionPointer<PlaySoundFn>(NativeLibrary.GetExport(h, "FMOD_System_PlaySound"));
                SetVolume = Marshal.GetDelegateForFunctionPointer<ChannelFloatFn>(NativeLibrary.GetExport(h, "FMOD_Channel_SetVolume"));
                SetPan = Marshal.GetDelegateForFunctionPointer<ChannelFloatFn>(NativeLibrary.GetExport(h, "FMOD_Channel_SetPan"));
                SetPitch = Marshal.GetDelegateForFunctionPointer<ChannelFloatFn>(NativeLibrary.GetExport(h, "FMOD_Channel_SetPitch"));
                SetPaused = Marshal.GetDelegateForFunctionPointer<ChannelIntFn>(NativeLibrary.GetExport(h, "FMOD_Channel_SetPaused"));
                // Records the chosen module's file name, which Info repeats when a later Load
                // cannot bind calls.
                Library = Path.GetFileName(path);
                return true;
            }
            // Example: with no matching modules this reads "no FMOD library loaded"; otherwise it
            // lists each scanned file name.
            Library = mods.Count == 0 ? "no FMOD library loaded" : "no FMOD core calls in " + string.Join(", ", mods.Select(Path.GetFileName));
        }
        catch (Exception e) { Library = "library: " + e.Message; }
        return false;
    }

    /// <summary>Create each file's sound once; the result, failures included, is cached.</summary>
    internal static IntPtr Load(string path)
    {
        // A cached IntPtr.Zero is returned as well, so a file whose create failed is not tried
        // again.
        if (_sounds.TryGetValue(path, out var s)) return s;
        var sys = CoreSystem();
        // Returning before anything is cached lets a call made before FMOD is up succeed later.
        if (sys == IntPtr.Zero) return IntPtr.Zero;
        if (!LoadLibrary()) { Info = Library; return IntPtr.Zero; }
        try
        {
            // FMOD reads the name as a C string, so the appended "\0" terminates it; UTF-8 keeps
            // non-ASCII path characters.
            var n = Encoding.UTF8.GetBytes(path + "\0");
            var err = CreateSound(sys, n, CREATESAMPLE | MODE_2D | LOOP_OFF, IntPtr.Zero, out s);
            if (err != 0) { Info = $"loading {Path.GetFileName(path)}: FMOD error {err}"; s = IntPtr.Zero; }
        }
        catch (Exception e) { Info = "loading: " + e.Message; s = IntPtr.Zero; }
        // Success and failure are both cached here.
        _sounds[path] = s;
        return s;
    }

    /// <summary>Start a sound on its own channel with the given volume, pan and pitch; pitch 1 leaves it unchanged.</summary>
    internal static bool Play(IntPtr sound, float volume, float pan, float pitch = 1f)
    {
        var sys = CoreSystem();
        // A volume at or below 0.001 counts as silent, so no channel is started and false is
        // returned.
        if (sys == IntPtr.Zero || sound == IntPtr.Zero || volume <= 0.001f || !LoadLibrary()) return false;
        try
        {
            // The paused flag of 1 starts the channel without sound so volume, pan and pitch apply
            // before anything is heard. The zero channel group lets FMOD use its master group.
            int err = PlaySound(sys, sound, IntPtr.Zero, 1, out var ch);
            if (err != 0 || ch == IntPtr.Zero) { Info = $"playing: FMOD error {err}"; return false; }
            // Volume is clamped to 0..1 and pan to -1..1; for example, pan 1.5 becomes 1.
            SetVolume(ch, Mathf.Clamp01(volume));
            SetPan(ch, Mathf.Clamp(pan, -1f, 1f));
            // Pitch is set only when it differs from 1 by more than 0.001, so 1.0005 leaves the
            // channel's default pitch.
            if (Mathf.Abs(pitch - 1f) > 0.001f) SetPitch(ch, pitch);
            // Unpausing last makes the sound audible with every setting already in place.
            SetPaused(ch, 0);
            Info = "playing works";
            return true;
        }
        catch (Exception e) { Info = "playing: " + e.Message; return false; }
    }
}
