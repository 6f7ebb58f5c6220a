using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using SodApi.Net.Abstractions;
using UnityEngine;
using UnityEngine.Rendering;

namespace SodApi
{
    /// <summary>
    /// The 3D art door. A mod can put a real mesh with real texture files on the small decorative
    /// things (a poster, a plant, a bust, a plate and two more): shipped as plain files in a model
    /// package, or bundled as a Unity asset bundle (also covers the indoor canister, a few spots
    /// further up the store, the business-district plaza and its landmark part, the soda fridge,
    /// the staff-room seats and the outdoor plaza trash can).
    /// On a box this draws and works only when every player has the mod, like any new item.
    /// </summary>
    internal sealed class ArtKitModule : IKitModule
    {
        public int Order { get { return 76; } }

        public void Init() { ArtEngine.Init(); }
    }

    /// <summary>What a mod asked to play, and where.</summary>
    internal sealed class PlayReq
    {
        public string Sound;
        public SoundClip Clip;
        public Vector3? Position;
        public CitizenRef Citizen;
        public CitizenRef Maker;
        public InteractableRef Item;
        public float FadeIn;
        public bool Loop;
        public bool Suspicious;
        public bool Music;
        public bool Remote;
        public float Volume = 1f;
    }

    /// <summary>
    /// Plays sounds for mods. No extra music library is shipped: every sound comes from the game's
    /// own sound list (the game's own volume, pause and hearing rules apply), or, with a custom
    /// clip, a plain audio file the mod ships (a large one is read as a stream).
    /// Sounds follow a person or an item, and over a box every player hears them.
    /// </summary>
    internal static partial class AudioEngine
    {
        private const string Channel = "sodapi.audio";
        private const int MaxVoices = 64;            // active sounds on this device, in total
        private const int MaxRemotePerPlayer = 8;    // sounds one other player may have playing here
        private const int MaxMsg = 512;              // bytes in a sound message
        private const int MaxName = 96;              // chars in a sound name
        private const int RateMax = 30;              // messages per player window
        private const double RateWindow = 5.0;       // seconds
        private const float MaxCoord = 100000f;      // |x|/|y|/|z| a sound may be placed at
        private const float MaxFade = 30f;           // longest fade
        private const long StreamAbove = 8L * 1024 * 1024; // a clip file this big plays by streaming

        internal const float MaxNoiseRange = 60f;    // longest acoustic report a sound may make

        private static readonly Dictionary<string, SoundClip> _clips = new Dictionary<string, SoundClip>(StringComparer.OrdinalIgnoreCase);

        private static readonly List<SoundHandle> _active = new List<SoundHandle>();
        private static readonly List<SoundHandle> _done = new List<SoundHandle>();   // handles that ended this tick (finish callbacks)
        private static readonly Dictionary<ushort, (double At, int Count)> _rate = new Dictionary<ushort, (double At, int Count)>();

        // the game's sounds, from its audio list by name (built lazily on the game thread)
        private static Dictionary<string, AudioEvent> _index;
        private static List<string> _names;
        private static double _indexAt;
        private static double _lastTick;

        private static SoundHandle _music;           // the one playing background music, if any
        private static bool _held;                   // the game's own music track is stopped
        private static bool _musicWasOn;

        private static int _next = 1;

        internal static SoundHandle CurrentMusic
        {
            // A finished music handle reads as null.
            get { return _music == null || _music.Done ? null : _music; }
        }

        private sealed class Msg
        {
            public int N { get; set; }
            public string O { get; set; } = "";
            public string S { get; set; }
            public string C { get; set; }
            public float V { get; set; } = 1f;
            public float[] P { get; set; }
            public int Ci { get; set; }
            public int It { get; set; }
            public float F { get; set; }
            public float R { get; set; }
            public bool L { get; set; }
            public bool U { get; set; }
        }

        internal static float Finite(float v, float fallback) { return float.IsFinite(v) ? v : fallback; }
        internal static float Unit(float v, float fallback) { return Math.Clamp(Finite(v, fallback), 0f, 1f); }
        /// <summary>
        /// Fade times are kept in 0..30 s; a non-finite value becomes 0 and 45 becomes 30.
        /// </summary>
        private static float FadeTime(float s) { return Math.Clamp(Finite(s, 0f), 0f, MaxFade); }

        /// <summary>Run on the game thread if asked from anywhere else, queued under the given mod
        /// (or the kit itself).</summary>
        internal static void OnMain(ModContext mod, Action a)
        {
            if (MainThreadQueue.IsMain) a();
            else MainThreadQueue.Post(mod ?? Kit.Self, a);
        }

        internal static void Init()
        {
            KitChannels.On(Channel, OnReceive, Kit.Self);
            NetService.AllowClientRelay(Channel);

            // sound stops while the world is gone: it is game state, not the mod's to keep
            Kit.Self.Ticks.Update("Audio", Tick);
            Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => StopEverything(), Run.Play);
            Sod.Session.PlayerLeftEvent.Subscribe(Kit.Self, e =>
            {
                // A leaving player's rate entry is dropped along with their sounds.
                _rate.Remove(e.Player.Id);
                StopFrom(e.Player.Id);
            }, Run.Play);
            // Errors while stopping at shutdown are swallowed.
            Kit.OnShutdown(() => { try { StopEverything(); } catch { } });
        }

        // ---------- clips ----------

        /// <summary>The one registration path: set up, validate, then (once) line up for streaming.</summary>
        internal static SoundClip Declare(ModContext mod, string id, string file, Action<SoundClipBuilder> configure)
        {
            string key = mod.Id + "/" + id;
            // A second declaration with the same mod and id returns the first clip; the new file
            // and configure are ignored.
            lock (_clips) { if (_clips.TryGetValue(key, out var prior)) return prior; }

            SoundClip clip = new SoundClip(mod, id, file);
            if (configure != null) configure(new SoundClipBuilder(clip));

            // Any failure to read the size leaves the clip unstreamed. Only a file larger than 8
            // MiB (8,388,608 bytes) streams; one of exactly that size does not.
            try { string p = PathOf(clip); if (p != null && new FileInfo(p).Length > StreamAbove) clip.Streamed = true; } catch { }

            lock (_clips) _clips[key] = clip;
            return clip;
        }

        internal static SoundClip Find(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            lock (_clips) return _clips.TryGetValue(key, out var c) ? c : null;
        }

        /// <summary>The clip file's path, or null (and why, once) when it is not there.</summary>
        internal static string PathOf(SoundClip c)
        {
            if (!ModelCache.IsContained(c.Mod, c.File)) return null;
            string p = ModelCache.Resolve(c.Mod, c.File);
            if (p != null && File.Exists(p)) return p;
            c.Mod.Log.Once("audio-file:" + c.Id, "Audio: clip '" + c.Id + "': the file " + c.File + " was not found.");
            return null;
        }

        /// <summary>Make sure a clip's file is in memory (game thread; streamed clips always pass).</summary>
        internal static bool Preload(SoundClip c)
        {
            // Off the game thread the load is queued and true is returned at once; the real result
            // is not reported back.
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(c.Mod, () => Preload(c)); return true; }
            // A streamed clip, or an audio engine that is not ready, gives false and loads
            // nothing.
            if (c.Streamed || !AudioFmod.Ready) return false;
            try { return c.Native.Load(c); }
            catch (Exception e) { c.Mod.Log.Once("audio-load:" + c.Id, "Audio: " + Guard.Unwrap(e).Message); return false; }
        }

        // ---------- the game's sounds ----------

        private static void BuildIndex()
        {
            var map = new Dictionary<string, AudioEvent>(StringComparer.OrdinalIgnoreCase);
            try
            {
                AudioControls ac = AudioControls.Instance;
                if (ac != null)
                {
                    foreach (PropertyInfo p in typeof(AudioControls).GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (p.PropertyType != typeof(AudioEvent)) continue;
                        try { AudioEvent e = p.GetValue(ac, null) as AudioEvent; if (e != null && e != null) map[p.Name] = e; } catch { }
                    }
                }
            }
            catch (Exception e) { Kit.Self.Log.Once("audio-index", "Audio: the game's sound list could not be read: " + Guard.Unwrap(e).Message); }

            // catch anything defined but not referenced by the controls object
            try
            {
                // Names taken from the controls object win; an asset with the same name is not
                // added over it.
                foreach (AudioEvent e in Resources.FindObjectsOfTypeAll<AudioEvent>())
                {
                    if (e == null || e.isDummyEvent) continue;
                    string n = e.name;
                    if (!string.IsNullOrEmpty(n) && !map.ContainsKey(n)) map[n] = e;
                }
            }
            catch (Exception e) { Kit.Self.Log.Once("audio-assets", "Audio: the loaded sounds could not be listed: " + Guard.Unwrap(e).Message); }

            _index = map;
            _names = new List<string>(map.Keys);
            _names.Sort(StringComparer.OrdinalIgnoreCase);
            _indexAt = Ticks.Now;
        }

        internal static AudioEvent Lookup(string name)
        {
            // Off the game thread every lookup fails. The 96-character limit is checked before
            // trimming.
            if (string.IsNullOrEmpty(name) || name.Length > MaxName || !MainThreadQueue.IsMain) return null;
            if (_index == null) BuildIndex();
            if (_index.TryGetValue(name.Trim(), out AudioEvent e) && e.IsAlive()) return e;
            // A missing name triggers at most one rebuild every 30 seconds; built at 100 s, a miss
            // at 120 s just returns null.
            if (Ticks.Now - _indexAt < 30) return null;                       // do not rebuild over and over
            BuildIndex();
            return _index.TryGetValue(name.Trim(), out e) && e.IsAlive() ? e : null;
        }

        internal static IReadOnlyList<string> Names()
        {
            // Before the first build, a caller off the game thread gets an empty list.
            if (_names == null && MainThreadQueue.IsMain) BuildIndex();
            return _names ?? new List<string>();
        }

        // ---------- playing ----------

        internal static SoundHandle Play(ModContext mod, PlayReq q, Audience to)
        {
            // The handle comes back at once; the start runs later on the game thread and may leave
            // it Done.
            SoundHandle h = new SoundHandle(mod ?? Kit.Self);
            OnMain(h.Mod, () => Begin(h, q, to));
            return h;
        }

        private static void Begin(SoundHandle h, PlayReq q, Audience to)
        {
            ModContext mod = h.Mod;
            try
            {
                // Volume is kept in 0..1; a non-finite value becomes 1.
                q.Volume = Unit(q.Volume, 1f);
                if (!mod.IsActive) { h.Done = true; return; }

                // a client-side mod plays its sounds locally only
                if (to.Who != Audience.Kind.Local && mod.Coop == CoopPolicy.ClientSide)
                {
                    // The warning is logged once per mod; after it, every such sound plays only
                    // here.
                    mod.Log.Once("audio-clientside", mod.Name + " is CoopPolicy.ClientSide, so its sounds play locally only (audience " + to + " ignored).");
                    to = Audience.Local;
                }

                // a sound another computer made arrives as that computer's order: it starts on this
                // computer alone, and its sounds start the same way (no going back and forth)
                if (to.Who != Audience.Kind.Local && ExecScope.InMirror) { h.Done = true; return; }

                bool ready = Locate(h, q);
                // Locate returns true for any 3D request, even with no world yet; such a sound
                // ends here, while a 2D sound goes on without a world.
                if (ready && !GameState.WorldReady) { h.Done = true; return; }

                // a sound that was to follow a person or an item that is gone, with no place given, ends here
                if (q.Citizen.IsValid && !q.Position.HasValue && h.Follow == null) { h.Done = true; return; }
                if (q.Item.IsValid && !q.Position.HasValue && h.Item == null) { h.Done = true; return; }

                // coop: it plays here through the bridge, and at every other client by relay
                if (Sod.Session.IsMultiplayer && to.Who != Audience.Kind.Local) SendPlay(h, q, to);

                // The relay goes out before the local start, so other players may hear a sound
                // that fails here, for example at the voice cap or with no audio engine ready.
                if (!to.IncludesLocal || !StartLocal(h, q)) h.Done = true;
            }
            catch (Exception e) { h.Done = true; mod.Log.Once("audio-play", "Audio: a sound could not start: " + Guard.Unwrap(e).Message); }
        }

        /// <summary>Work out where a 3D sound is at the start: a position, a citizen, or an item. Returns
        /// false for a 2D sound and true for a 3D one.</summary>
        private static bool Locate(SoundHandle h, PlayReq q)
        {
            bool threeD = q.Position != null || q.Citizen.IsValid || q.Item.IsValid;
            if (!threeD) return false;                                                               // a 2D sound needs nothing

            if (!GameState.WorldReady) return true;                                                  // the place cannot be known yet
            h.Is3D = true;

            if (q.Position != null) h.Pos = q.Position.Value;

            if (q.Citizen.IsValid)
            {
                Human ht = q.Citizen.Native;
                if (ht != null)
                {
                    h.Follow = ht.lookAtThisTransform ?? ht.transform;
                    h.Pos = h.Follow.position;
                    // The found place is written back into the request, so the relay carries a
                    // starting position alongside the citizen or item id.
                    q.Position = h.Pos;
                }
                // otherwise stay put at the fallback position
            }
            else if (q.Item.IsValid)
            {
                Interactable it = q.Item.Native;
                if (it != null) { h.Item = it; h.Pos = it.GetWorldPosition(true); q.Position = h.Pos; }
            }
            return true;
        }

        /// <summary>Start a clip or a game sound here, after the first checks in <see cref="Begin"/>.</summary>
        private static bool StartLocal(SoundHandle h, PlayReq q)
        {
            if (_active.Count >= MaxVoices) { h.Mod.Log.Once("audio-many", "Audio: too many sounds at once; new ones are dropped."); return false; }
            if (!AudioFmod.Ready) return false;

            // pausable clips are gated by the game's pause volume; SFX use the game's events
            // (which carry their own rules)
            SoundVoice v;
            // A fade-in starts from silence and ramps up to the asked volume.
            float startLevel = q.FadeIn > 0 ? 0f : q.Volume;
            h.Level = startLevel;
            if (q.Clip != null)
            {
                // Music and clips marked to play in pause keep sounding while the game is paused.
                h.Pausable = !q.Music && !q.Clip.PlaysInPause;
                h.LoopValue = q.Loop || q.Clip.Looping;
                v = AudioFmod.StartClip(q, h);
            }
            else
            {
                AudioEvent ev = Lookup(q.Sound);
                if (ev == null) { h.Mod.Log.Once("audio-name:" + q.Sound, "Audio: the game has no sound named '" + q.Sound + "'."); return false; }

                // the maker of a sound is only passed on by the authority
                bool auth = Sod.Session.IsAuthority;
                // Off the authority the maker is never handed to the game event.
                Human maker = auth && q.Maker.IsValid ? q.Maker.Native : null;
                h.Pausable = false;                                   // the event decides for itself
                h.LoopValue = q.Loop;

                v = AudioFmod.StartGame(ev, q, h, maker, startLevel);
                // Off the authority a suspicious 3D game sound is reported through Noise, which
                // asks the host. Relayed sounds never report, so one sound is not announced twice.
                if (q.Suspicious && !q.Remote && !auth && h.Is3D) Noise(h.Mod, h.Pos, ev.hearingRange, q.Maker, ev.urgentResponse);
            }
            if (v == null) return false;

            h.Voice = v;
            _active.Add(h);

            if (q.FadeIn > 0) Ramp(h, q.Volume, q.FadeIn, false);
            // Clip noise is likewise skipped for relayed sounds.
            if (q.Clip != null && q.Clip.NoiseRange > 0 && h.Is3D && !q.Remote) Noise(h.Mod, h.Pos, q.Clip.NoiseRange, q.Maker, q.Clip.NoiseUrgent);
            return true;
        }

        internal static void Ramp(SoundHandle h, float to, float seconds, bool stop)
        {
            if (h.Done) return;
            seconds = FadeTime(seconds);
            // A zero fade sets the level at once and, when stopping, stops without a fade.
            if (seconds <= 0) { h.Level = to; if (stop) Stop(h, 0); return; }
            h.RampFrom = h.Level; h.RampTo = to; h.RampLeft = h.RampLen = seconds; h.StopAfterRamp = stop;
        }

        internal static void Stop(SoundHandle h, float fade)
        {
            fade = FadeTime(fade);
            // The stop message goes out before the Done check and Net is cleared, so other
            // computers are told once, even when the sound already ended here.
            if (h.Net != 0) { SendStop(h, fade); h.Net = 0; }      // the other computers let go too
            if (h.Done) return;
            // The sound ends when the fade finishes, through Step and Tick.
            if (fade > 0) { Ramp(h, 0f, fade, true); return; }
            _active.Remove(h); Close(h); Fire(h);
        }

        private static void Close(SoundHandle h)
        {
            h.Done = true;
            SoundVoice v = h.Voice; h.Voice = null;
            try { if (v != null) v.Stop(); } catch { }
        }

        private static void Fire(SoundHandle h)
        {
            // The callback is cleared before it runs, so it fires at most once.
            Action a = h.Finished; h.Finished = null;
            if (a != null) h.Mod.Site("Sound finished").Invoke(a);
        }

        internal static void StopMod(ModContext mod, float fade)
        {
            fade = FadeTime(fade);
            OnMain(mod, () => {
                // Walks backwards and rechecks the count because a Finished callback run by Stop
                // may stop or remove other entries.
                for (int i = _active.Count - 1; i >= 0; i--) if (i < _active.Count && _active[i].Mod == mod) Stop(_active[i], fade);
            });
        }

        internal static void DisposeMod(ModContext mod)
        {
            OnMain(Kit.Self, () => {
                StopMod(mod, 0f);
                List<string> drop = new List<string>();
                lock (_clips) foreach (var kv in _clips) if (kv.Value.Mod == mod) drop.Add(kv.Key);
                // The entry is removed even if releasing the native clip throws.
                foreach (string k in drop) { try { lock (_clips) _clips[k].Native.Release(); } catch { } lock (_clips) _clips.Remove(k); }
            });
        }

        private static void StopFrom(ushort player)
        {
            // the sounds a leaving player started fade out with them
            for (int i = _active.Count - 1; i >= 0; i--) if (i < _active.Count && _active[i].From == player) Stop(_active[i], 0.3f);
        }

        private static void StopEverything()
        {
            // Net is cleared first, so no stop messages go out; Finished callbacks are not fired
            // on this path.
            foreach (SoundHandle h in _active.ToArray()) { h.Net = 0; Close(h); }
            _active.Clear();
            _music = null;
            HoldMusic(false);
        }

        // ---------- background music ----------

        internal static SoundHandle Music(ModContext mod, SoundClip clip, float volume, float fadeIn, bool replace)
        {
            if (clip == null) throw new ArgumentNullException("clip");
            SoundHandle h = new SoundHandle(mod ?? Kit.Self) { Replaces = replace };   // only the holder's music takes over
            OnMain(h.Mod, () => {
                // The old track is cleared first, so if the new one fails to start no music is
                // left recorded.
                SoundHandle old = _music;
                _music = null;
                // The previous music fades over 1.5 seconds while the new one starts.
                if (old != null && !old.Done) Stop(old, 1.5f);
                Begin(h, new PlayReq { Clip = clip, Volume = volume, Music = true, Loop = true, FadeIn = FadeTime(fadeIn) }, Audience.Local);
                // Begin runs inline on the game thread, so a sound that could not start is already
                // Done here and is not kept.
                if (!h.Done) _music = h;
            });
            return h;
        }

        internal static void StopMusic(ModContext mod, float fade)
        {
            fade = FadeTime(fade);
            OnMain(mod, () => {
                SoundHandle h = _music;
                // Only the mod that owns the current music can stop it.
                if (h != null && h.Mod == mod) Stop(h, fade);
            });
        }

        /// <summary>A mod's music replaces the game's own music track while it plays here; the game's
        /// music switch (<c>MusicController.enableMusic</c>) is turned off the same way, and put back
        /// as it was on release.</summary>
        private static void HoldMusic(bool on)
        {
            // Only a real change acts, so the game's switch is saved once, when the hold begins,
            // and repeated calls keep that saved value.
            if (on == _held) return;
            _held = on;
            try
            {
                MusicController mc = MusicController.Instance;
                // _held has already changed at this point, even when the game has no music
                // controller.
                if (mc == null) return;
                if (on) { _musicWasOn = mc.enableMusic; mc.StopCurrentTrack(); mc.enableMusic = false; }
                else mc.enableMusic = _musicWasOn;
            }
            catch (Exception e) { Kit.Self.Log.Once("audio-music", "Audio: the game's music could not be held: " + Guard.Unwrap(e).Message); }
        }

        // ---------- the tick: fades, following, pause ----------

        private static bool GamePaused()
        {
            if (!GameState.WorldReady) return false;
            try { SessionData s = SessionData.Instance; return s != null && !s.play; } catch { return false; }
        }

        private static void Tick()
        {
            // finishes are announced after the sweep below, so a callback cannot change the list
            // while it is walked
            double now = Ticks.Now;
            // Frame time is capped at 0.25 s, so after a 2-second hitch a fade moves on by only
            // 0.25 s. The first tick is capped the same way.
            float dt = (float)Math.Min(now - _lastTick, 0.25);
            _lastTick = now;

            // the music track yields to a holder's (the newest one replacing the rest); the game's
            // own music switch is held off while it does, and put back when no track does
            SoundHandle up = _music;
            if (up != null && up.Done) { up = null; _music = null; }
            HoldMusic(up != null && up.Replaces);

            // nothing playing: no levels to refresh, no sounds to step
            if (_active.Count == 0) return;
            // Bus levels are refreshed only while something plays.
            AudioBuses.Refresh(now);

            bool paused = GamePaused();
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                SoundHandle h = _active[i];
                bool keep;
                try { keep = h.Mod.IsActive && Step(h, dt, paused, now); }
                catch (Exception e)
                {
                    keep = false;
                    h.Mod.Log.Once("audio-step", "Audio: a sound stopped after an error: " + Guard.Unwrap(e).Message);
                }
                // Closed handles are collected and their callbacks fired only after the loop.
                if (!keep) { _active.RemoveAt(i); Close(h); _done.Add(h); }
            }

            // callbacks run after the list is whole again
            if (_done.Count != 0)
            {
                for (int i = 0; i < _done.Count; i++) Fire(_done[i]);
                _done.Clear();
            }
        }

        private static bool Step(SoundHandle h, float dt, bool paused, double now)
        {
            // A pausable sound in a paused game keeps its level and its fade stands still until
            // play resumes.
            bool held = paused && h.Pausable;             // the game's own pause logic: stand still
            if (h.RampLeft > 0 && !held)
            {
                h.RampLeft -= dt;
                // With RampLen 2 and 0.5 s left, k is 0.75; a fade from 0 to 0.8 is then at 0.6.
                float k = h.RampLeft <= 0 ? 1f : 1f - h.RampLeft / h.RampLen;
                h.Level = h.RampFrom + (h.RampTo - h.RampFrom) * k;
                if (h.RampLeft <= 0)
                {
                    h.RampLeft = 0;
                    // A fade-out that was asked to stop ends the sound here; Tick closes it and
                    // fires its callback.
                    if (h.StopAfterRamp) return false;
                }
            }

            SoundVoice v = h.Voice;
            // A voice that ended by itself ends its handle.
            if (v == null || !v.Alive()) return false;

            if (h.Is3D && (h.Follow != null || h.Item != null)) Track(h, v, now);

            v.Apply(h.Level, held);
            return true;
        }

        /// <summary>Keep a 3D sound in step with its source while it plays.</summary>
        private static void Track(SoundHandle h, SoundVoice v, double now)
        {
            if (h.Follow != null)
            {
                // Once the followed transform is gone the sound stays at its last place and is no
                // longer tracked.
                if (!h.Follow.IsAlive()) { h.Follow = null; return; }        // the source was released
                h.Pos = h.Follow.position;
                v.Move(h.Pos);
                return;
            }
            // Item positions are sampled at most every 0.1 s.
            if (now < h.NextMove) return;
            h.NextMove = now + 0.1;
            h.Pos = h.Item.GetWorldPosition(true);
            v.Move(h.Pos);
        }

        // ---------- event announced as a sound ----------

        private static AudioEvent _noiseEvent;

        internal static AudioEvent DummyEvent()
        {
            // One dummy event is made and reused while it is alive.
            if (_noiseEvent.IsAlive()) return _noiseEvent;
            AudioEvent e = ScriptableObject.CreateInstance<AudioEvent>();
            e.name = "SodApi.Noise";
            // Keeps the event from being removed when unused assets are unloaded.
            e.hideFlags = HideFlags.DontUnloadUnusedAsset;
            e.guid = "";
            e.isDummyEvent = true;
            e.audioFocus = 1f;
            _noiseEvent = e;
            return e;
        }

        /// <summary>Announce a sound at a place. Runs on the main thread: the authority announces it
        /// itself, a non-authority asks the host to announce it.</summary>
        internal static void Noise(ModContext mod, Vector3 pos, float range, CitizenRef maker, bool urgent)
        {
            OnMain(mod, () => {
                if (!Good(pos) || !GameState.WorldReady) return;                       // nowhere / no place to announce in
                // A non-finite range becomes 20; then it is kept in 1..60, so 0.5 gives 1 and 80
                // gives 60.
                float r = Math.Clamp(Finite(range, 20f), 1f, MaxNoiseRange);
                if (Sod.Session.IsAuthority) { NoiseHere(pos, r, maker, urgent); return; }
                Msg m = new Msg { O = "noise", P = new[] { pos.x, pos.y, pos.z }, R = r, U = urgent };
                // Sent to everyone; only the host acts on it.
                Send(m, Target.All, 0);
            });
        }

        private static void NoiseHere(Vector3 pos, float range, CitizenRef maker, bool urgent)
        {
            try { AudioFmod.Noise(pos, range, maker.IsValid ? maker.Native : null, urgent); }
            catch (Exception e) { Kit.Self.Log.Once("audio-noise", "Audio: a noise could not be made: " + Guard.Unwrap(e).Message); }
        }

        // ---------- coop relay ----------

        private static bool Good(Vector3 p)
        {
            // Non-finite parts fail the test; exactly 100000 is still accepted.
            return Math.Abs(Finite(p.x, MaxCoord + 1)) <= MaxCoord
                && Math.Abs(Finite(p.y, MaxCoord + 1)) <= MaxCoord
                && Math.Abs(Finite(p.z, MaxCoord + 1)) <= MaxCoord;
        }

        private static bool Send(Msg m, Target to, ushort player)
        {
            try { return KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(m), to, player, true); }
            catch { return false; }
        }

        /// <summary>
        /// Where a relay goes for an audience: the other machines in it. False when none is (this
        /// machine only, or the host or player named is this one).
        /// </summary>
        private static bool Aim(Audience to, out Target team, out ushort only)
        {
            team = Target.Others; only = 0;
            switch (to.Who)
            {
                case Audience.Kind.All:
                case Audience.Kind.Others:
                    return true;
                case Audience.Kind.Host:
                    team = Target.Host;
                    return !Sod.Session.IsAuthority;
                case Audience.Kind.Player:
                    team = Target.Player; only = to.PlayerId;
                    return to.PlayerId != SessionState.LocalId;
                default:
                    return false;
            }
        }

        private static void SendPlay(SoundHandle h, PlayReq q, Audience to)
        {
            Target team; ushort only;
            if (!Aim(to, out team, out only)) return;
            // The number only pairs a later stop with this play, and it is used up even if the
            // send fails.
            int num = _next++;
            Msg m = new Msg { O = "play", N = num, V = q.Volume, L = q.Loop };
            if (q.Clip != null) m.C = q.Clip.Key;
            else
            {
                // A bad name or position drops only the relay; the local sound still plays.
                if (string.IsNullOrEmpty(q.Sound) || q.Sound.Length > MaxName) return;
                m.S = q.Sound;
            }
            if (q.Position != null) { Vector3 p = q.Position.Value; if (!Good(p)) return; m.P = new[] { p.x, p.y, p.z }; }
            if (q.Citizen.IsValid) m.Ci = q.Citizen.Id;
            if (q.Item.IsStableAcrossMachines) m.It = q.Item.Id;   // a per-computer item id would mean another city over there; the position travels instead

            // Net is set only after a successful send, so Stop sends nothing for a sound that
            // never went out.
            if (!Send(m, team, only)) return;
            h.Net = num; h.To = to;
        }

        private static void SendStop(SoundHandle h, float fade)
        {
            Target team; ushort only;
            if (Aim(h.To, out team, out only)) Send(new Msg { O = "stop", N = h.Net, F = fade }, team, only);
        }

        // ---------- receiving ----------

        private static bool Allow(ushort id)
        {
            double now = Ticks.Now;
            // The window is fixed from the first message: 30 are accepted within 5 s of it, the
            // 31st is dropped, and the next message after 5 s opens a new window.
            if (_rate.TryGetValue(id, out var e) && now - e.At < RateWindow) { if (e.Count >= RateMax) return false; _rate[id] = (e.At, e.Count + 1); return true; }
            _rate[id] = (now, 1); return true;
        }

        private static void OnReceive(PlayerRef from, byte[] data)
        {
            // Size is checked before queuing; this computer's own messages are ignored.
            if (data == null || data.Length > MaxMsg || from.IsLocal) return;
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => OnReceive(from, data)); return; }
            // Messages are counted before parsing, so malformed ones also use up the allowance.
            if (!Allow(from.Id)) return;

            Msg m;
            try { m = JsonSerializer.Deserialize<Msg>(data); } catch { return; }
            if (m == null || m.O == null) return;

            switch (m.O)
            {
                case "play": RemotePlay(from, m); break;
                case "stop":
                    // Numbers are only unique per sender, so both the sender and the number must
                    // match.
                    foreach (SoundHandle h in _active.ToArray()) if (h.From == from.Id && h.FromNum == m.N) Stop(h, m.F);
                    break;
                case "noise":
                    // only the host announces, at the place it was sent; the requester is named as
                    // the maker
                    if (Sod.Session.IsHost && !from.IsHost && TryVec(m.P, out Vector3 at) && GameState.WorldReady)
                        NoiseHere(at, Math.Clamp(Finite(m.R, 20f), 1f, MaxNoiseRange), CitizenRef.Of(from), m.U);
                    break;
            }
        }

        private static bool TryVec(float[] p, out Vector3 v)
        {
            v = Vector3.zero;
            if (p == null || p.Length != 3) return false;
            v = new Vector3(p[0], p[1], p[2]);
            return float.IsFinite(p[0]) && float.IsFinite(p[1]) && float.IsFinite(p[2]) && Good(v);
        }

        private static void RemotePlay(PlayerRef from, Msg m)
        {
            int mine = 0;
            foreach (SoundHandle s in _active) if (s.From == from.Id) mine++;
            // One sender may have at most 8 sounds playing here.
            if (mine >= MaxRemotePerPlayer) return;

            PlayReq req = new PlayReq { Volume = Unit(m.V, 1f), Remote = true };
            ModContext owner = Kit.Self;
            if (m.C != null)
            {
                if (m.C.Length > 192) return;
                SoundClip clip = Find(m.C);
                // The clip must be declared on this computer by an active mod; the sound then
                // belongs to that mod.
                if (clip == null || !clip.Mod.IsActive) return;
                req.Clip = clip; owner = clip.Mod;
            }
            else
            {
                if (m.S == null || Lookup(m.S) == null) return;       // a name that is not in the list is just dropped
                // The loop flag is taken only for game sounds; a relayed clip loops only if the
                // clip itself does.
                req.Sound = m.S; req.Loop = m.L;
            }
            if (m.P != null)
            {
                if (!TryVec(m.P, out Vector3 p)) return;
                req.Position = p;
            }
            // A citizen wins over an item. The maker is cleared, so a relayed sound never names
            // one.
            if (m.Ci != 0) { req.Citizen = CitizenRef.FromRaw(m.Ci); req.Maker = default; }
            else if (m.It != 0) req.Item = new InteractableRef(m.It);

            SoundHandle h = new SoundHandle(owner) { From = from.Id, FromNum = m.N };
            // Remote set on the request keeps a relayed sound from making noise reports.
            Begin(h, req, Audience.Local);      // it plays here, alone: no echo back to where it came from
        }
    }

    /// <summary>Handles onto the game's own mix groups, for a mod's volume sliders: the same
    /// <c>vca:/SFX</c> levels the game's settings write.</summary>
    internal static class AudioBuses
    {
        private static readonly float[] _volume = { 1, 1, 1, 1 };
        private static double _next;

        internal static float Volume(SoundBus b) { return _volume[(int)b]; }

        /// <summary>The current level, refreshed when asked on the game thread.</summary>
        internal static float Read(SoundBus b)
        {
            if (MainThreadQueue.IsMain && AudioFmod.Ready) Refresh(Ticks.Now);
            return Volume(b);
        }

        internal static void Refresh(double now)
        {
            if (now < _next) return;
            _next = now + 0.25;            // the studio lookup is a little work
            // Effect buses are scaled by the SFX level; with SFX 0.5 and Ambience 0.8 the ambience
            // slot is 0.4. The soundtrack is not scaled.
            float sfx = AudioFmod.Vca("vca:/SFX");
            _volume[0] = sfx * AudioFmod.Vca("vca:/Other SFX");
            _volume[1] = sfx * AudioFmod.Vca("vca:/Ambience");
            _volume[2] = sfx * AudioFmod.Vca("vca:/UI");
            _volume[3] = AudioFmod.Vca("vca:/Soundtrack");
        }
    }

    /// <summary>How a sound is actually made.</summary>
    internal abstract class SoundVoice
    {
        /// <summary>Still playing.</summary>
        internal abstract bool Alive();
        /// <summary>Hear it at <paramref name="level"/>; <paramref name="paused"/> mutes a pausable clip.</summary>
        internal abstract void Apply(float level, bool paused);
        /// <summary>Follow a moving source.</summary>
        internal abstract void Move(Vector3 pos);
        internal abstract void Stop();
        /// <summary>Turn looping on/off while it plays; only a clip's own handle can do this.</summary>
        internal virtual bool SetLoop(bool on) { return false; }
    }
}
