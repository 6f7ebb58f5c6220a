/*
 * Puts mod-made pictures and text cards on the game's television screens in place of the shows the
 * channels would otherwise play. Programmes are declared once per mod and shown either by weekly
 * or daily time slots or by host-driven airings and news flashes, which live in a saved slot. On a
 * 0.25 interval, and whenever that slot changes, Refresh works out for each channel what should be
 * on screen. It writes the chosen texture into the channel's material and puts the native sprite
 * sheet back when nothing applies. A Harmony postfix on the channel's broadcast step writes the
 * texture again when the native show moves on. TvCard draws the text cards off-screen with GDI and
 * turns them into Unity textures.
 */
using System.IO;
using System.Runtime.InteropServices;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using FMODUnity;

namespace SodApi;

internal static class TvEngine
{
    internal const int MinutesPerDay = 24 * 60;

    internal const int MinutesPerWeek = 7 * MinutesPerDay;

    private const string Screen = "_EmissiveColorMap";

    /// <summary>
    /// Caps on saved airings, cached text cards and cached image files, plus size limits for image
    /// files: 4096 pixels a side and 16 MiB on disk. An airing may last at most one week of game
    /// minutes.
    /// </summary>
    private const int MaxAirs = 24;
    private const int MaxCards = 32;
    private const int MaxTextures = 64;
    private const int MaxSide = 4096;
    private const long MaxFile = 16L << 20;
    private const long MaxAirMinutes = MinutesPerWeek;

    /// <summary>
    /// Programmes in declaration order. PickScheduled walks this list backwards, so a later
    /// declaration wins a slot shared with an earlier one.
    /// </summary>
    private static readonly List<TvProgramme> _order = new();
    private static readonly Dictionary<string, TvProgramme> _programmes = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Texture2D> _images = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Rendered text cards, keyed by colours and all three strings, so the same text on the same
    /// colours reuses one texture.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> _cards = new(StringComparer.Ordinal);

    /// <summary>
    /// Channels found in the loaded world, and the same channels keyed by native pointer so the
    /// broadcast postfix can find its channel without a search.
    /// </summary>
    private static readonly Dictionary<IntPtr, Chan> _byPtr = new();
    private static readonly List<Chan> _chans = new();

    private static SaveSlot<TvDto> _slot;
    /// <summary>
    /// Number of channels that showed one of our textures at the last Refresh; zero lets Refresh
    /// and the postfix return early.
    /// </summary>
    private static int _covered;

    private static bool _patched;
    private static bool _patchOk;

    private static LocalizedText T(string en, string ru) => new(en, ("Russian", ru));

    /// <summary>
    /// Reading this forces the one patch attempt, so callers learn whether screens can be kept on
    /// this build.
    /// </summary>
    internal static bool Available
    {
        get
        {
            EnsurePatch();
            return _patchOk;
        }
    }

    /// <summary>
    /// Wires the engine up: saved airings, a periodic refresh, a refresh when the world is ready,
    /// and putting screens back when the world unloads.
    /// </summary>
    internal static void Init()
    {
        _slot = Kit.Self.Save.Slot("tv", () => new TvDto());
        _slot.Changed.Subscribe(Kit.Self, _ => Refresh());
        Kit.Self.Ticks.Every(0.25, "Television", Refresh);
        Sod.Game.WorldReady.Subscribe(Kit.Self, _ => Refresh());
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => Unload());
    }

    /// <summary>
    /// The flag is set before the attempt, so a failed or throwing patch is not tried again;
    /// _patchOk then stays false.
    /// </summary>
    private static void EnsurePatch()
    {
        if (_patched) return;
        _patched = true;

        try
        {
            var target = typeof(SessionData.TelevisionChannel).GetMethod(nameof(SessionData.TelevisionChannel.ProcessTelevisionBroadcast), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            var post = typeof(TvEngine).GetMethod(nameof(ProcessPostfix), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            var result = Kit.Self.Patch.Method(target, postfix: new HarmonyMethod(post));

            _patchOk = result.Ok;

            if (!result.Ok)
            {
                Kit.Log?.LogWarning($"Television: TV screens can't be kept on this game build ({result.Outcome} {result.Detail}).");
            }
        }
        catch (Exception e)
        {
            Kit.Log?.LogWarning($"Television: {Guard.Unwrap(e).Message}");
        }
    }

    /// <summary>
    /// Keys are the mod id and the programme id joined by a slash, matched case-insensitively. A
    /// repeated declaration returns the first programme and does not run configure again. A
    /// programme with no slides is still registered, but PickAir and PickScheduled skip it.
    /// </summary>
    internal static TvProgramme Declare(ModContext mod, string id, Action<TvProgrammeBuilder> configure)
    {
        var key = mod.Id + "/" + id;
        lock (_programmes)
        {
            if (_programmes.TryGetValue(key, out var known)) return known;
        }

        var programme = new TvProgramme(mod, id);
        // The builder runs outside the lock, so user code never holds _programmes.
        configure?.Invoke(new TvProgrammeBuilder(programme));

        if (programme.Slides.Count == 0)
        {
            mod.Log.Once("tv-empty:" + id, $"Television: programme '{id}' has no slides and will not show.", BepInEx.Logging.LogLevel.Warning);
        }

        lock (_programmes)
        {
            _programmes[key] = programme;
            _order.Add(programme);
        }

        return programme;
    }

    internal static TvProgramme Find(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;

        lock (_programmes)
        {
            return _programmes.TryGetValue(key, out var programme) ? programme : null;
        }
    }

    /// <summary>
    /// Returns a copy, so Refresh can iterate while other threads declare programmes.
    /// </summary>
    internal static List<TvProgramme> All()
    {
        lock (_programmes)
        {
            return new List<TvProgramme>(_order);
        }
    }

    private static bool Live(ModContext m) => m != null && !m.IsDisabled && !m.IsSessionOff;

    /// <summary>
    /// Airings are saved state, so only the session authority may change them, and only once the
    /// world is ready. Each refusal is logged once per mod.
    /// </summary>
    private static bool HostReady(ModContext mod)
    {
        if (!Sod.Session.IsAuthority)
        {
            mod.Log.Once("tv-client", "Television: only the host puts things on air (run it with Run.Authority).", BepInEx.Logging.LogLevel.Warning);
            return false;
        }

        if (!GameState.WorldReady)
        {
            mod.Log.Once("tv-notready", "Television: programmes can go on air once the world is ready.", BepInEx.Logging.LogLevel.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Every insert first drops null and expired entries and the ones that the replaces predicate
    /// matches. If the list is still full, it drops the oldest entry. The new entry gets the next
    /// id from the saved counter.
    /// </summary>
    private static void Put(AirDto airing, long now, Predicate<AirDto> replaces)
    {
        _slot.Update(data =>
        {
            data.L.RemoveAll(x => x == null || x.U <= now || replaces(x));

            if (data.L.Count >= MaxAirs) data.L.RemoveAt(0);

            airing.I = data.Next++;
            data.L.Add(airing);

            return data;
        });
    }

    /// <summary>
    /// The duration is clamped to between 1 minute and one week; for example, 0 minutes airs for 1.
    /// An empty or blank channel name means every channel. Any earlier airing of the same programme
    /// is replaced, so airing again moves its end time.
    /// </summary>
    internal static bool Air(TvProgramme programme, GameSpan duration, string channel)
    {
        if (!HostReady(programme.Mod)) return false;

        var minute = Sod.Time.Now.AbsoluteMinute;
        var key = programme.Key;
        var name = channel?.Trim() ?? "";

        Put(new AirDto
        {
            M = programme.Mod.Id,
            P = key,
            U = minute + Math.Clamp(duration.TotalMinutes, 1, MaxAirMinutes),
            C = name,
        }, minute, x => x.P == key);

        return true;
    }

    /// <summary>
    /// Removes every airing of this programme on all channels. Scheduled time slots are unaffected,
    /// so the programme can still show at its slots.
    /// </summary>
    internal static bool Stop(TvProgramme programme)
    {
        if (!HostReady(programme.Mod)) return false;

        var key = programme.Key;
        _slot.Update(data =>
        {
            data.L.RemoveAll(x => x == null || x.P == key);
            return data;
        });

        return true;
    }

    /// <summary>
    /// A flash is an airing with no programme key and with headline and body packed for each
    /// language. A zero or negative duration becomes 30 minutes, and anything longer than a week is
    /// capped. Flashes never replace each other; the newest live one wins in PickAir.
    /// </summary>
    internal static bool Flash(ModContext mod, LocalizedText headline, LocalizedText body, GameSpan duration)
    {
        if (headline == null) throw new ArgumentNullException(nameof(headline));

        if (!HostReady(mod)) return false;

        var now = Sod.Time.Now.AbsoluteMinute;
        var length = duration.TotalMinutes > 0 ? Math.Min(duration.TotalMinutes, MaxAirMinutes) : 30;

        Put(new AirDto { M = mod.Id, H = NewsEngine.Pack(headline), B = NewsEngine.Pack(body), U = now + length }, now, _ => false);

        return true;
    }

    /// <summary>
    /// Removes only this mod's flashes (entries with no programme key); its programme airings stay.
    /// </summary>
    internal static bool StopFlash(ModContext mod)
    {
        if (!HostReady(mod)) return false;

        _slot.Update(data =>
        {
            data.L.RemoveAll(x => x == null || (x.M == mod.Id && x.P == null));
            return data;
        });

        return true;
    }

    /// <summary>
    /// Runs once per loaded world; Unload clears the list so the next world reads its channels
    /// again. Channels without an instanced broadcast material are skipped, since there is nothing
    /// to draw on.
    /// </summary>
    private static void LoadChannels()
    {
        if (_chans.Count > 0) return;

        var all = SessionData.Instance?.televisionChannels;
        if (all == null) return;

        var enumerator = all.GetEnumerator();

        while (enumerator.MoveNext())
        {
            var native = enumerator.Current;
            var mat = native?.broadcastMaterialInstanced;
            if (mat == null) continue;

            var chan = new Chan { Native = native, Mat = mat };

            // The preset name is what airings and programmes match their channel names against; if
            // reading it throws, the name stays empty.
            try { chan.Name = native.currentBroadcastSchedule?.GetPresetName() ?? ""; }
            catch { }

            _chans.Add(chan);
            _byPtr[native.Pointer] = chan;
        }
    }

    /// <summary>
    /// Touches Unity objects, so calls from other threads are re-posted to the main thread.
    /// </summary>
    private static void Refresh()
    {
        if (!MainThreadQueue.IsMain)
        {
            MainThreadQueue.Post(Kit.Self, Refresh);
            return;
        }
        if (!GameState.WorldReady) return;

        var airs = _slot?.Value?.L;
        var registered = All();

        // Returns early when nothing is declared, nothing is airing and no screen still shows our
        // texture, so idle worlds do no channel work.
        if (registered.Count == 0 && (airs == null || airs.Count == 0) && _covered == 0) return;

        EnsurePatch();
        LoadChannels();

        var now = Sod.Time.Now;
        var minute = now.AbsoluteMinute;
        var ofDay = now.MinuteOfDay;
        // Minute of the week counted from weekday zero; for example, weekday 2 at 01:30 gives
        // 2*1440+90 = 2970.
        var ofWeek = (int)now.Weekday * MinutesPerDay + ofDay;

        var covered = 0;

        foreach (var chan in _chans)
        {
            var air = PickAir(airs, chan, minute);
            // An airing takes priority over scheduled slots; for a flash, Find(null) yields no
            // programme.
            var programme = air != null ? Find(air.P) : PickScheduled(registered, chan, ofDay, ofWeek);
            // Prog and Flash are set only when a texture was really produced, so IsOnAir and
            // ChannelList report what is on screen.
            var texture = air != null && air.P == null ? FlashTexture(air) : programme != null ? SlideTexture(programme) : null;

            chan.Prog = texture != null ? programme : null;
            chan.Flash = texture != null && air != null && air.P == null;

            if (texture == null)
            {
                if (chan.Tex != null) Restore(chan);
                continue;
            }

            covered++;

            // The material is written only when the texture changes; between changes the postfix
            // keeps it in place.
            if (!ReferenceEquals(chan.Tex, texture))
            {
                chan.Tex = texture;
                Write(chan);
            }
        }

        _covered = covered;
    }

    /// <summary>
    /// Walks from the newest entry down and returns the first live match. An airing is skipped if
    /// it has expired, is bound to another channel, belongs to a disabled mod, or names a programme
    /// that is gone or has no slides.
    /// </summary>
    private static AirDto PickAir(List<AirDto> airs, Chan c, long minute)
    {
        if (airs == null) return null;

        for (var i = airs.Count - 1; i >= 0; i--)
        {
            var air = airs[i];
            if (air == null || air.U <= minute) continue;

            if (!string.IsNullOrEmpty(air.C) && !string.Equals(air.C, c.Name, StringComparison.OrdinalIgnoreCase)) continue;
            if (!Live(ModRegistry.Find(air.M))) continue;

            if (air.P != null)
            {
                var programme = Find(air.P);
                if (programme == null || programme.Slides.Count == 0) continue;
            }

            return air;
        }

        return null;
    }

    /// <summary>
    /// Daily slots are tested against the minute of the day, and all other periods against the
    /// minute of the week.
    /// </summary>
    private static TvProgramme PickScheduled(List<TvProgramme> all, Chan c, int ofDay, int ofWeek)
    {
        for (var i = all.Count - 1; i >= 0; i--)
        {
            var programme = all[i];
            if (programme.Slides.Count == 0 || !Live(programme.Mod)) continue;
            if (programme.ChannelName != null && !string.Equals(programme.ChannelName, c.Name, StringComparison.OrdinalIgnoreCase)) continue;

            foreach (var time in programme.Times)
            {
                if (time.Covers(time.Period == MinutesPerDay ? ofDay : ofWeek)) return programme;
            }
        }

        return null;
    }

    /// <summary>
    /// Scale and offset are reset because the native show uses one tile of a sprite sheet. The
    /// current progress and image index are stored as the baseline that the postfix compares
    /// against.
    /// </summary>
    private static void Write(Chan c)
    {
        try
        {
            c.Mat.SetTexture(Screen, c.Tex);
            c.Mat.SetTextureScale(Screen, Vector2.one);
            c.Mat.SetTextureOffset(Screen, Vector2.zero);

            c.Progress = c.Native.currentShowImageProgress;
            c.Image = c.Native.currentImageIndex;
        }
        catch (Exception e)
        {
            Kit.Self.Log.Once("tv-write", "Television: a screen could not be changed: " + Guard.Unwrap(e).Message, BepInEx.Logging.LogLevel.Warning);
        }
    }

    /// <summary>
    /// Puts the channel's own sprite sheet back on the current tile. Example: a sheet 4 wide and 2
    /// high at index 5 gives column 1 and row 1. The offset is (0.25, 0), because UV rows count
    /// from the bottom.
    /// </summary>
    private static void Restore(Chan c)
    {
        c.Tex = null;
        c.Prog = null;
        c.Flash = false;

        try
        {
            var show = c.Native.currentShow;
            if (show == null) return;

            var width = Math.Max(1, show.indexWidth);
            var height = Math.Max(1, show.indexHeight);
            var index = Math.Max(0, c.Native.currentImageIndex);

            c.Mat.SetTexture(Screen, show.spriteSheet);
            c.Mat.SetTextureScale(Screen, new Vector2(1f / width, 1f / height));
            c.Mat.SetTextureOffset(Screen, new Vector2((float)(index % width) / width, (float)(height - 1 - index / width) / height));
        }
        catch (Exception e)
        {
            Kit.Self.Log.Once("tv-restore", "Television: a screen could not be put back: " + Guard.Unwrap(e).Message, BepInEx.Logging.LogLevel.Warning);
        }
    }

    /// <summary>
    /// Runs after each native broadcast step. While the same image is showing and progress only
    /// grows, it just records the progress. A new image index or progress falling back triggers a
    /// rewrite of our texture. Exceptions are swallowed so the game's own update never fails
    /// because of this.
    /// </summary>
    private static void ProcessPostfix(SessionData.TelevisionChannel __instance)
    {
        if (_covered == 0) return;

        try
        {
            if (!_byPtr.TryGetValue(__instance.Pointer, out var chan) || chan.Tex == null) return;

            var progress = __instance.currentShowImageProgress;
            var image = __instance.currentImageIndex;

            if (progress >= chan.Progress && image == chan.Image)
            {
                chan.Progress = progress;
                return;
            }

            Write(chan);
        }
        catch { }
    }

    /// <summary>
    /// Screens are restored before the lists are cleared, because after clearing the native
    /// channels can no longer be reached.
    /// </summary>
    private static void Unload()
    {
        foreach (var chan in _chans)
        {
            if (chan.Tex != null) Restore(chan);
        }

        _chans.Clear();
        _byPtr.Clear();
        _covered = 0;
    }

    internal static bool IsOnAir(TvProgramme programme)
    {
        foreach (var chan in _chans)
        {
            if (ReferenceEquals(chan.Prog, programme)) return true;
        }

        return false;
    }

    /// <summary>
    /// Returns an empty list before the world is ready or off the main thread, since native channel
    /// objects are read here.
    /// </summary>
    internal static List<TvChannel> ChannelList()
    {
        var result = new List<TvChannel>();
        if (!GameState.WorldReady || !MainThreadQueue.IsMain) return result;

        LoadChannels();

        foreach (var chan in _chans)
        {
            var schedule = "";

            try { schedule = chan.Native.currentShow?.GetPresetName() ?? ""; }
            catch { }

            result.Add(new TvChannel(chan.Name, schedule, chan.Prog, chan.Flash));
        }

        return result;
    }

    internal sealed class Slide
    {
        public string File;
        public LocalizedText Headline;
        public LocalizedText Body;
        public LocalizedText Band;
        public Texture2D Tex;
        public double At;
    }

    /// <summary>
    /// A repeating slot: Start and Length are in minutes within Period, and Length is clamped to
    /// between 1 and one whole period.
    /// </summary>
    internal readonly struct Airing
    {
        public readonly int Period;
        public readonly int Start;
        public readonly int Length;

        public Airing(int period, int start, GameSpan length)
        {
            Period = period;
            Start = start;
            Length = (int)Math.Clamp(length.TotalMinutes, 1L, period);
        }

        /// <summary>
        /// Positive modulo lets a slot wrap past the period's end. Example: period 1440, start
        /// 1380, length 120; minute 30 gives (30-1380) mod 1440 = 90, and 90 &lt; 120, so it is
        /// covered.
        /// </summary>
        public bool Covers(int minute) => Mod((minute - Start), Period) < Length;

        private static int Mod(int a, int b) => ((a % b) + b) % b;
    }

    private sealed class AirDto
    {
        public int I { get; set; }
        public string M { get; set; } = "";
        public string P { get; set; }
        public Dictionary<string, string> H { get; set; }
        public Dictionary<string, string> B { get; set; }
        public long U { get; set; }
        public string C { get; set; } = "";
    }

    private sealed class TvDto
    {
        public List<AirDto> L { get; set; } = new();
        public int Next { get; set; } = 1;
    }

    private sealed class Chan
    {
        public SessionData.TelevisionChannel Native;
        public Material Mat;
        public Texture2D Tex;
        public TvProgramme Prog;
        public string Name = "";
        public bool Flash;
        public float Progress;
        public int Image;
    }

    /// <summary>
    /// With several slides, the index steps once per SlideLength of Ticks.Now; for example, with
    /// length 8, time 100 and 3 slides, it is (int)(100/8) % 3 = 0. An image slide uses the file
    /// cache. A text slide keeps its texture for 2 seconds, then resolves its text again, so
    /// language changes show up. Card returns the cached texture when the text is unchanged.
    /// </summary>
    private static Texture2D SlideTexture(TvProgramme p)
    {
        var slide = p.Slides[p.Slides.Count == 1 ? 0 : (int)(Ticks.Now / p.SlideLength) % p.Slides.Count];

        if (slide.File != null) return Image(p.Mod, slide.File);

        if (Il2CppExtensions.IsAlive(slide.Tex) && Ticks.Now - slide.At < 2) return slide.Tex;

        slide.Tex = Card(p.Background, p.Foreground, slide.Band?.Resolve() ?? "", slide.Headline.Resolve(), slide.Body?.Resolve() ?? "");
        slide.At = Ticks.Now;

        return slide.Tex;
    }

    private static Texture2D FlashTexture(AirDto air)
    {
        return Card(0x2C1810, 0xEBF0F0, T("NEWS FLASH", "СРОЧНЫЕ НОВОСТИ").Resolve(), NewsEngine.Pick(air.H), NewsEngine.Pick(air.B));
    }

    /// <summary>
    /// When full, the cache evicts before rendering, and the new card is stored only if rendering
    /// succeeded, so a failed render is tried again on the next refresh.
    /// </summary>
    private static Texture2D Card(uint background, uint text, string band, string title, string body)
    {
        var key = background + "|" + text + "|" + band + "|" + title + "|" + body;

        if (_cards.TryGetValue(key, out var texture) && Il2CppExtensions.IsAlive(texture)) return texture;

        if (_cards.Count >= MaxCards) Evict(_cards);

        texture = TvCard.Make(background, text, band, title, body);
        if (texture != null) _cards[key] = texture;

        return texture;
    }

    /// <summary>
    /// Removes and destroys every cached texture that no channel currently shows; textures on
    /// screen stay, so the cache can stay above its cap.
    /// </summary>
    private static void Evict(Dictionary<string, Texture2D> cache)
    {
        foreach (var key in new List<string>(cache.Keys))
        {
            var texture = cache[key];
            var on = false;

            foreach (var c in _chans)
            {
                if (ReferenceEquals(c.Tex, texture)) on = true;
            }

            if (on) continue;

            cache.Remove(key);

            try { if (Il2CppExtensions.IsAlive(texture)) UnityEngine.Object.Destroy(texture); }
            catch { }
        }
    }

    /// <summary>
    /// The result of LoadImage, including null, is stored, so a missing or bad file is not read
    /// again on every refresh.
    /// </summary>
    private static Texture2D Image(ModContext mod, string file)
    {
        var key = mod.Id + "/" + file;

        if (_images.TryGetValue(key, out var cached)) return cached;

        if (_images.Count >= MaxTextures) Evict(_images);

        return _images[key] = LoadImage(mod, file);
    }

    /// <summary>
    /// The path must pass the mod's containment check and a size check before any bytes are read.
    /// The 2x2 texture is only a starting size, since loading the image resizes it. Clamp and
    /// DontUnloadUnusedAsset keep the edges clean and stop Unity from unloading a texture that only
    /// this cache refers to.
    /// </summary>
    private static Texture2D LoadImage(ModContext mod, string file)
    {
        try
        {
            if (!ModelCache.IsContained(mod, file)) return null;

            var full = Path.Combine(mod.PluginDir, file);
            var info = new FileInfo(full);

            if (!info.Exists)
            {
                mod.Log.Once("tv-image:" + file, $"Television: image '{file}' was not found in the mod's folder.", BepInEx.Logging.LogLevel.Warning);
                return null;
            }

            if (info.Length > MaxFile)
            {
                mod.Log.Once("tv-image:" + file, $"Television: image '{file}' is larger than {MaxFile >> 20} MB.", BepInEx.Logging.LogLevel.Warning);
                return null;
            }

            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);

            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(full)) || texture.width > MaxSide || texture.height > MaxSide)
            {
                UnityEngine.Object.Destroy(texture);
                mod.Log.Once("tv-image:" + file, $"Television: image '{file}' could not be read, or is larger than {MaxSide} pixels.", BepInEx.Logging.LogLevel.Warning);
                return null;
            }

            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;

            return texture;
        }
        catch (Exception e)
        {
            mod.Log.Once("tv-image:" + file, $"Television: image '{file}': " + Guard.Unwrap(e).Message, BepInEx.Logging.LogLevel.Warning);
            return null;
        }
    }
}

internal sealed class TvKitModule : IKitModule
{
    public int Order => 71;

    public void Init() => TvEngine.Init();
}

internal static partial class TvCard
{
    /// <summary>
    /// Turns false for good once the GDI libraries or entry points are missing; Make then returns
    /// null at once.
    /// </summary>
    internal static bool Works { get; private set; } = true;

    private const int Width = 640;
    private const int Height = 480;
    private const int Transparent = 1;
    private const int MaxText = 700;
    private const uint WordBreak = 0x10;
    private const uint CalcRect = 0x400;
    private const uint NoPrefix = 0x800;
    private const uint EndEllipsis = 0x8000;
    private const uint Center = 0x1;
    private const uint BandColour = 0x1818AA;
    private const uint White = 0xFFFFFF;

    /// <summary>
    /// Matches the GDI BITMAPINFOHEADER layout; a positive height asks for bottom-up rows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Bih
    {
        public uint Size;
        public int W;
        public int H;
        public ushort Planes;
        public ushort Bits;
        public uint Comp;
        public uint Image;
        public int Xp;
        public int Yp;
        public uint Used;
        public uint Imp;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rc
    {
        public int L;
        public int T;
        public int R;
        public int B;
    }

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateDIBSection(IntPtr hdc, ref Bih bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr obj);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateFontW(int h, int w, int esc, int ori, int weight, uint it, uint un, uint st, uint cs, uint op, uint cp, uint q, uint pf, string face);

    [DllImport("gdi32.dll")]
    private static extern uint SetTextColor(IntPtr hdc, uint c);

    [DllImport("gdi32.dll")]
    private static extern int SetBkMode(IntPtr hdc, int mode);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateSolidBrush(uint c);

    [DllImport("user32.dll")]
    private static extern int FillRect(IntPtr hdc, ref Rc r, IntPtr brush);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int DrawTextW(IntPtr hdc, string s, int n, ref Rc r, uint fmt);

    /// <summary>
    /// Packs a Unity colour into GDI's 0x00BBGGRR order, with each channel clamped to 0..1; pure
    /// red gives 0x0000FF.
    /// </summary>
    internal static uint Rgb(Color c)
    {
        return (uint)(Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255) | (Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255) << 8) | (Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255) << 16));
    }

    /// <summary>
    /// Each string is cut to 700 characters before drawing.
    /// </summary>
    private static string Cap(string s) => s == null ? "" : s.Length <= MaxText ? s : s.Substring(0, MaxText);

    /// <summary>
    /// First measures the wrapped text with CalcRect to find its bottom, then paints it with an
    /// ellipsis where it overflows. It returns the lower of the measured bottom and the area's
    /// bottom, which the caller uses as the next line's top. An empty string returns the top
    /// unchanged.
    /// </summary>
    private static int Draw(IntPtr dc, string s, IntPtr font, Rc area, uint color, uint extra)
    {
        if (s.Length == 0) return area.T;

        var old = SelectObject(dc, font);
        SetTextColor(dc, color);

        var measure = area;
        DrawTextW(dc, s, -1, ref measure, WordBreak | CalcRect | NoPrefix | extra);

        var paint = area;
        DrawTextW(dc, s, -1, ref paint, WordBreak | NoPrefix | EndEllipsis | extra);

        SelectObject(dc, old);

        return Math.Min(area.B, measure.B);
    }

    /// <summary>
    /// Weight 700 is GDI bold and 400 normal; the height is in logical units of the memory DC.
    /// </summary>
    private static IntPtr Font(int height, bool bold)
    {
        return CreateFontW(height, 0, 0, 0, bold ? 700 : 400, 0, 0, 0, 1, 0, 0, 4, 0, "Arial");
    }

    /// <summary>
    /// Draws a card with GDI into a 32-bit DIB: the background, the band as a strip across the top
    /// with its text in white, the title in bold below it, the body under that, both in the text
    /// colour. Bottom-up rows, so the BGRA bytes are already in texture order. Null when GDI gives
    /// no bitmap.
    /// </summary>
    private static byte[] Render(uint background, uint text, string band, string title, string body)
    {
        var dc = CreateCompatibleDC(IntPtr.Zero);
        if (dc == IntPtr.Zero) return null;
        IntPtr bmp = IntPtr.Zero, old = IntPtr.Zero, bandFont = IntPtr.Zero, titleFont = IntPtr.Zero, bodyFont = IntPtr.Zero;
        try
        {
            var bih = new Bih { Size = (uint)Marshal.SizeOf<Bih>(), W = Width, H = Height, Planes = 1, Bits = 32 };
            bmp = CreateDIBSection(dc, ref bih, 0, out IntPtr bits, IntPtr.Zero, 0);
            if (bmp == IntPtr.Zero || bits == IntPtr.Zero) return null;
            old = SelectObject(dc, bmp);
            SetBkMode(dc, Transparent);
            Fill(dc, new Rc { L = 0, T = 0, R = Width, B = Height }, background);
            // Without a band the title starts 24 pixels down. With one, the strip fills the top 64
            // pixels and the title starts at 88. The body starts 16 pixels below the title's
            // measured bottom.
            int y = 24;
            if (band.Length > 0)
            {
                Fill(dc, new Rc { L = 0, T = 0, R = Width, B = 64 }, BandColour);
                bandFont = Font(36, true);
                Draw(dc, band, bandFont, new Rc { L = 24, T = 14, R = Width - 24, B = 60 }, White, Center);
                y = 88;
            }
            titleFont = Font(44, true);
            y = Draw(dc, title, titleFont, new Rc { L = 32, T = y, R = Width - 32, B = Height - 32 }, text, Center) + 16;
            bodyFont = Font(28, false);
            Draw(dc, body, bodyFont, new Rc { L = 40, T = y, R = Width - 40, B = Height - 32 }, text, 0);
            var pixels = new byte[Width * Height * 4];
            Marshal.Copy(bits, pixels, 0, pixels.Length);
            // GDI leaves the alpha byte at zero; the card is opaque.
            for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
            return pixels;
        }
        finally
        {
            // The original bitmap is selected back into the DC before the objects are deleted,
            // because GDI objects still selected into a DC should not be deleted.
            if (old != IntPtr.Zero) SelectObject(dc, old);
            foreach (var o in new[] { bmp, bandFont, titleFont, bodyFont })
                if (o != IntPtr.Zero) DeleteObject(o);
            DeleteDC(dc);
        }
    }

    /// <summary>
    /// A new brush for each fill, deleted at once, so no brush handle outlives the call.
    /// </summary>
    private static void Fill(IntPtr dc, Rc r, uint color)
    {
        var brush = CreateSolidBrush(color);
        FillRect(dc, ref r, brush);
        DeleteObject(brush);
    }

    /// <summary>
    /// The DIB rows are bottom-up BGRA, which is the row and byte order that BGRA32 raw data
    /// expects, so the bytes load without any swapping. Any other failure is logged once and gives
    /// null, and Works stays on.
    /// </summary>
    internal static Texture2D Make(uint background, uint text, string band, string title, string body)
    {
        if (!Works) return null;

        try
        {
            var pixels = Render(background, text, Cap(band), Cap(title), Cap(body));
            if (pixels == null) return null;

            var texture = new Texture2D(Width, Height, TextureFormat.BGRA32, false);
            texture.LoadRawTextureData(pixels);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            texture.Apply(false, false);

            return texture;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            Works = false;
            Kit.Log?.LogWarning("Television: text cards are off, this system has no GDI: " + e.Message);
            return null;
        }
        catch (Exception e)
        {
            Kit.Self.Log.Once("tv-card", "Television: a text card could not be made: " + Guard.Unwrap(e).Message, BepInEx.Logging.LogLevel.Warning);
            return null;
        }
    }
}
