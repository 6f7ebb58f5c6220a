using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SodApi {
    /// <summary>
    /// The <b>object-identity poller</b>. It runs as a kit tick and decides every
    /// transition by comparing raw native object pointers (<c>Pointer</c>), never by
    /// trusting a managed mirror kept from an earlier world. It raises the load,
    /// load-stage, game-start, menu and quit events.
    /// </summary>
    internal static partial class Lifecycle {
        /// <summary>The main-menu transition's own settle count, ticks per menu sink.</summary>
        private const int MenuSettleFrames = 3;
        /// <summary>How many frames after the world goes live the intro cut-scene
        /// may take to appear before <c>GameStarted</c> fires anyway.</summary>
        private const int IntroGraceFrames = 90;

        // ---- poller state (all main thread) ----
        private static nint _sdPtr;       // last observed SessionData native pointer
        private static nint _mmPtr;       // last observed MainMenuController pointer
        private static int _mmSeenFrame;  // last frame that pointer was the instance
        private static bool _mmPending;   // settle window open
        private static bool _loadActive;
        private static LoadInfo _load;
        /// <summary>
        /// -1 matches no stage, so the first poll of each load always counts as a stage change and
        /// is reported.
        /// </summary>
        private static int _stageRaw = -1;
        private static LoadStage _stage = LoadStage.None;
        private static float _progress;
        private static bool _gameStarted;
        private static bool _startEventSeen;
        private static bool _cutsceneSeen;
        /// <summary>
        /// Frame at which the world went live. The intro grace window in CheckIntro counts from
        /// here.
        /// </summary>
        private static int _worldFrame;
        private static bool _menuOpen;
        private static string _cityName;

        internal static event Action<LoadInfo> LoadBegan;
        internal static event Action BeforeWorldReady;
        internal static event Action WorldGone;
        /// <summary>Main-thread internal: <c>true</c> only when the literal main menu
        /// is up (no load underway, no city live).</summary>
        internal static event Action<bool> MenuSettled;

        internal static LoadInfo CurrentLoad { get { return _load; } }
        internal static bool LoadActive { get { return _loadActive; } }

        /// <summary>The current pipeline stage - <see cref="LoadStage.None"/> when no
        /// load is underway.</summary>
        internal static LoadStage Stage {
            get { return _loadActive ? _stage : LoadStage.None; }
        }

        /// <summary>The current pipeline's progress (the constructor's own
        /// property). Outside a load: <c>1</c> if a world is live, else <c>0</c>.</summary>
        internal static float Progress {
            get { return _loadActive ? _progress : (GameState.WorldReady ? 1f : 0f); }
        }

        internal static bool GameStartedFired { get { return _gameStarted; } }

        /// <summary>The world's city name (<c>CityData.cityName</c>); for a load in
        /// progress, the destination's name. <c>null</c> when neither is known.</summary>
        internal static string CityName {
            get {
                // Only in a live world or during a load, so the menu never returns a name cached
                // from an earlier world.
                if (GameState.Phase != GamePhase.InGame && GameState.Phase != GamePhase.Loading) return null;
                // Sources are tried in order: the name cached for this world, then the live
                // CityData, then the load's destination. A failed native read falls through to the
                // next source.
                if (!string.IsNullOrEmpty(_cityName)) return _cityName;
                try {
                    CityData cd = CityData.Instance;
                    string n = cd != null ? cd.cityName : null;
                    if (!string.IsNullOrEmpty(n)) return n;
                } catch { }
                return _load == null ? null : _load.CityName;
            }
        }

        /// <summary>Whether the pre-load procedural sim is running right now:
        /// <c>CityConstructor.preSimActive</c> during a load. A native read, safe
        /// to fail.</summary>
        internal static bool IsPreSimulating {
            get {
                if (!_loadActive) return false;
                try {
                    CityConstructor cc = CityConstructor.Instance;
                    if (cc != null && cc.preSimActive) return true;
                } catch { }
                return false;
            }
        }

        /// <summary>Whether the <i>in-game menu</i> is open right now:
        /// <see cref="MainMenuController.Instance"/>'s <c>mainMenuActive</c> inside a
        /// live world. Always <c>false</c> when no world is live.</summary>
        internal static bool IsInGameMenuOpen {
            get {
                if (!GameState.WorldReady) return false;
                try {
                    MainMenuController mm = MainMenuController.Instance;
                    return mm != null && mm.mainMenuActive;
                } catch { return false; }
            }
        }

        internal static void Tick() {
            // A failure is logged once per exception type and message, and the poller runs again
            // on the next tick.
            try { TickCore(); }
            catch (Exception e) { Kit.Self?.Log.Once("lifecycle:" + e.GetType().Name + e.Message, $"Lifecycle poller: {Guard.Unwrap(e)}", LogLevel.Warning); }
        }

        /// <summary>One poll: scene and menu identity, the load and its stages, the world going
        /// live, and the in-world edges.</summary>
        private static void TickCore() {
            InstallRequestedHooks();
            int frame = Time.frameCount;

            // A SessionData other than the last one seen (or none) means the gameplay scene the
            // old one belonged to is gone.
            SessionData sd = SessionData.Instance;
            nint sdPtr = sd != null ? sd.Pointer : IntPtr.Zero;
            if (sdPtr != _sdPtr) {
                bool gone = _sdPtr != IntPtr.Zero && (GameState.WorldReady || _loadActive);
                _sdPtr = sdPtr;
                if (gone) { SceneGone(); _mmPending = true; _mmSeenFrame = frame; }
            }

            // A new menu instance opens the settle window; the menu counts as settled once it
            // has stayed the instance for MenuSettleFrames ticks.
            MainMenuController mm = MainMenuController.Instance;
            nint mmPtr = mm != null ? mm.Pointer : IntPtr.Zero;
            if (mmPtr != _mmPtr) { _mmPtr = mmPtr; _mmPending = mmPtr != IntPtr.Zero; _mmSeenFrame = frame; }
            if (_mmPending && mm != null && frame - _mmSeenFrame >= MenuSettleFrames) { _mmPending = false; SettleMenu(mm); }

            CityConstructor cc = CityConstructor.Instance;
            if (cc == null) return;
            // An enabled constructor is building a city: a load this poller has not seen yet
            // begins here (BeginLoad ignores the one it already has, and ends a live world).
            if (cc.enabled) BeginLoad(cc);
            if (_loadActive) PollStage(cc);

            if (!GameState.WorldReady) {
                if (sd == null || !IsWorldLive(sd, cc)) return;
                // The world goes live: the load ends, its record stays for GameStarted.
                try { _cityName = CityData.Instance != null ? CityData.Instance.cityName : null; } catch { }
                Notify(BeforeWorldReady, "BeforeWorldReady");
                _loadActive = false;
                _stageRaw = -1; _stage = LoadStage.None; _progress = 1f;
                _worldFrame = frame;
                _menuOpen = false;
                GameState.SetWorldReady(true);
            }
            InWorld(mm, frame);
        }

        /// <summary>The world is fully live: the engine has finished building it, the
        /// constructor's component is off, and no async work is still in flight.</summary>
        private static bool IsWorldLive(SessionData sd, CityConstructor cc) {
            // All five must hold. Any async work still in flight keeps the world from counting as
            // live.
            return sd.startedGame && cc.isLoaded && !cc.enabled && !cc.preSimActive && !cc.loadingOperationActive;
        }

        // ------------------------------------------------------------------
        // Transitions.
        // ------------------------------------------------------------------

        internal static void BeginLoad(CityConstructor cc) {
            if (cc == null) return;
            nint ptr = cc.Pointer;
            // The StartLoading hook and the poller can both see the same load. Matching the
            // constructor pointer keeps that load from being reset and announced twice.
            if (_loadActive && _load != null && _load.Constructor == ptr) return;

            // A new load while a world was live means its teardown was missed - recycle.
            if (GameState.WorldReady) EndWorld();

            // By here WorldGone has already gone out for the old world, so it always comes before
            // LoadStarted for the new one.
            LoadInfo info = new LoadInfo { Constructor = ptr };
            bool hasSave = false;
            try { hasSave = cc.saveState != null; } catch { }
            bool generate = false;
            try { generate = cc.generateNew; } catch { }
            // A save wins over generateNew. A native read that throws leaves its flag false, and
            // with both false the load counts as NewGame.
            info.Kind = hasSave ? LoadKind.LoadSave : (generate ? LoadKind.NewCity : LoadKind.NewGame);
            try {
                RestartSafeController rs = RestartSafeController.Instance;
                if (rs != null) {
                    // SavePath is set only for a save and IsSandbox only without one, so IsSandbox
                    // stays false for save loads.
                    if (hasSave) info.SavePath = NormalizePath(rs.saveStateFileInfo?.FullName);
                    else info.IsSandbox = rs.sandbox;
                    // A preset city name is taken only for a new city.
                    if (info.Kind == LoadKind.NewCity && !string.IsNullOrEmpty(rs.cityName)) info.CityName = rs.cityName;
                }
            } catch { }

            // Per-load state is reset before the phase change and the events, so listeners see the
            // new load and none of the last one.
            _load = info;
            _loadActive = true;
            _stageRaw = -1; _stage = LoadStage.None;
            _progress = 0f;
            _cutsceneSeen = false; _startEventSeen = false; _gameStarted = false;
            _cityName = null;

            // Set before the args are built, so their Phase reads Loading.
            GameState.SetPhase(GamePhase.Loading);

            LoadStartedArgs a = new LoadStartedArgs {
                Phase = GameState.Phase, Kind = info.Kind,
                SavePath = info.SavePath,
                SaveName = info.SavePath != null ? Path.GetFileNameWithoutExtension(info.SavePath) : null,
                CityName = info.CityName, IsSandbox = info.IsSandbox,
            }.Stamp(Origin.Local, PlayerRef.Local, true);
            // The public event goes out before the internal LoadBegan listeners.
            Sod.Game.LoadStartedEvent.Raise(a);
            Notify(LoadBegan, info, "LoadBegan");
        }

        private static void PollStage(CityConstructor cc) {
            int raw = (int)cc.loadState;
            // Progress is refreshed on every poll. Only a change of the raw stage value is
            // reported.
            _progress = cc.loadingProgress;
            if (raw == _stageRaw) return;
            _stageRaw = raw;
            LoadStage prev = _stage;
            string name = cc.loadState.ToString();
            // Matched by name, ignoring case. IsDefined rejects an undefined value whose ToString
            // is a number. Unmatched names become None and reach subscribers only as RawName.
            _stage = Enum.TryParse(name, true, out LoadStage e) && Enum.IsDefined(typeof(LoadStage), e) ? e : LoadStage.None;
            // _stageRaw is already updated, so a subscriber added later never sees this
            // transition.
            if (!Sod.Game.LoadStageChangedEvent.HasSubscribers) return;
            LoadStageArgs a = new LoadStageArgs {
                Phase = GameState.Phase, Stage = _stage, Previous = prev, RawName = name, Progress = _progress,
            }.Stamp(Origin.Local, PlayerRef.Local, true);
            Sod.Game.LoadStageChangedEvent.Raise(a);
        }

        private static void InWorld(MainMenuController mm, int frame) {
            if (!_gameStarted) CheckIntro(frame);

            // In-game menu - tick-polled.
            bool open = false;
            // A failed read counts as closed.
            try { open = mm != null && mm.mainMenuActive; } catch { }
            // Edge-triggered, one event per change. EndWorld clears _menuOpen without raising
            // MenuClosed.
            if (open != _menuOpen) {
                _menuOpen = open;
                SodEvent<MenuArgs> ev = open ? Sod.Game.MenuOpenedEvent : Sod.Game.MenuClosedEvent;
                if (ev.HasSubscribers)
                    ev.Raise(new MenuArgs { Phase = GameState.Phase, IsOpen = open }.Stamp(Origin.Local, PlayerRef.Local, true));
            }
        }

        /// <summary>Detect the intro cut-scene and fire <c>GameStarted</c> when it ends.</summary>
        private static void CheckIntro(int frame) {
            // The TriggerStartEvent hook has fired, so the cut-scene is not waited for.
            if (_startEventSeen) { FireGameStarted(); return; }
            bool active = false;
            try { CutSceneController cs = CutSceneController.Instance; active = cs != null && cs.cutSceneActive; } catch { }
            // A running cut-scene holds GameStarted back until it ends.
            if (active) { _cutsceneSeen = true; return; }
            // Fires on the first tick after the cut-scene ends. If no cut-scene showed, it fires
            // after the grace window: a world live at frame 1000 fires at frame 1091.
            if (_cutsceneSeen || frame - _worldFrame > IntroGraceFrames) FireGameStarted();
        }

        private static void FireGameStarted() {
            if (_gameStarted || !GameState.WorldReady) return;       // one per run, world alive
            _gameStarted = true;
            // Without a load record Kind falls back to LoadSave, so IsNewGame reads false.
            GameStartedArgs a = new GameStartedArgs {
                Phase = GameState.Phase, Kind = _load != null ? _load.Kind : LoadKind.LoadSave,
                SavePath = _load != null ? _load.SavePath : null,
            }.Stamp(Origin.Local, PlayerRef.Local, true);
            Sod.Game.GameStartedEvent.Raise(a);
        }

        /// <summary>Tear the world down. Clears the live state, raises
        /// <c>WorldGone</c>.</summary>
        private static void EndWorld() {
            // WorldReady goes false before WorldGone, so its listeners already see the world as
            // down. The phase is left to the callers.
            GameState.SetWorldReady(false);
            Notify(WorldGone, "WorldGone");
            _loadActive = false; _load = null;
            _cityName = null;
            _stageRaw = -1; _stage = LoadStage.None; _progress = 0f;
            // Cleared so the next world raises GameStarted and its menu edges afresh.
            _menuOpen = _cutsceneSeen = _startEventSeen = _gameStarted = false;
        }

        /// <summary>The gameplay scene is gone: end the world and settle on the main
        /// menu, or on loading when a restart is underway.</summary>
        private static void SceneGone() {
            // Captured here because EndWorld clears both.
            bool hadWorld = GameState.WorldReady || _loadActive;
            EndWorld();
            // Nothing was live and the menu is already settled - leave it.
            if (!hadWorld && GameState.Phase == GamePhase.MainMenu) return;
            bool restart = false;
            // A failed read counts as no restart.
            try { restart = RestartSafeController.Instance?.loadFromDirty ?? false; } catch { }
            GameState.SetPhase(restart ? GamePhase.Loading : GamePhase.MainMenu);
        }

        private static void SettleMenu(MainMenuController mm) {
            if (mm == null) return;
            // Still loading when a load is in flight, the constructor is enabled
            // again, or the menu's current component is the city.
            bool loading = _loadActive;
            if (!loading) {
                try {
                    CityConstructor cc = CityConstructor.Instance;
                    if (cc != null && cc.enabled) loading = true;
                } catch { }
            }
            if (!loading) {
                try {
                    MainMenuController.MenuComponent c = mm.currentComponent;
                    if (c != null && (MainMenuController.Component)c.component == MainMenuController.Component.City) loading = true;
                } catch { }
            }
            // While a world is still up the phase is left alone.
            if (!GameState.WorldReady) GameState.SetPhase(loading ? GamePhase.Loading : GamePhase.MainMenu);
            // Raised on every settle, including while a world is still up.
            Sod.Game.MainMenuReadyEvent.Raise(GameState.Args());
            // Only true with no load underway and no live world. Listener exceptions are logged
            // and not passed on.
            try { MenuSettled?.Invoke(!loading && !GameState.WorldReady); }
            catch (Exception ex) { Kit.Self?.Log.Warning("Lifecycle MenuSettled listener: " + Guard.Unwrap(ex).Message); }
        }

        internal static string NormalizePath(string p) {
            if (string.IsNullOrEmpty(p)) return null;
            // GetFullPath throws on a malformed path, and the raw string is kept in that case.
            try { return Path.GetFullPath(p); } catch { return p; }
        }

        private static void Notify(Action a, string what) {
            if (a == null) return;
            // One subscriber throwing stops the later ones on this delegate but never reaches the
            // poller.
            try { a(); }
            catch (Exception ex) { Kit.Self?.Log.Error($"Lifecycle {what} listener failed: {Guard.Unwrap(ex)}"); }
        }

        private static void Notify(Action<LoadInfo> a, LoadInfo info, string what) {
            if (a == null) return;
            try { a(info); }
            catch (Exception ex) { Kit.Self?.Log.Error($"Lifecycle {what} listener failed: {Guard.Unwrap(ex)}"); }
        }

        // ------------------------------------------------------------------
        // Optional observation hooks - installed only when requested. Each
        // leaves the original running; lifecycle policy stays in the poller.
        // ------------------------------------------------------------------

        private static bool _wantStartHook, _wantTriggerHook;
        private static HookHandle _startHook, _triggerHook;

        internal static void RequestStartLoadingHook() { _wantStartHook = true; }
        internal static void RequestTriggerStartHook() { _wantTriggerHook = true; }

        /// <summary>Installs each requested hook once: a before-hook on
        /// <c>StartLoading</c> and an after-hook on <c>TriggerStartEvent</c>.</summary>
        private static void InstallRequestedHooks() {
            // A handle is kept even when installing failed, so a failed hook is never retried.
            if (_wantStartHook && _startHook == null) {
                _startHook = Kit.Self.Patch.Before(typeof(CityConstructor), nameof(CityConstructor.StartLoading), OnStartLoading);
                if (!_startHook.IsInstalled) Kit.Log?.LogInfo($"Lifecycle: without the StartLoading hook ({_startHook.Outcome}), the start of a load is detected by polling, one frame later.");
            }
            if (_wantTriggerHook && _triggerHook == null) {
                _triggerHook = Kit.Self.Patch.After(typeof(CityConstructor), nameof(CityConstructor.TriggerStartEvent), OnTriggerStartEvent);
                if (!_triggerHook.IsInstalled) Kit.Log?.LogInfo($"Lifecycle: without the TriggerStartEvent hook ({_triggerHook.Outcome}), GameStarted follows the intro cut-scene state.");
            }
        }

        private static void OnStartLoading(HookArgs a) {
            // Calls off the main thread are ignored, and the poller picks the load up on a later
            // tick.
            if (!a.IsMainThread) return;
            BeginLoad(a.InstanceAs<CityConstructor>());
        }

        private static void OnTriggerStartEvent(HookArgs a) {
            // Set even before the world is live. CheckIntro fires GameStarted once the world is.
            _startEventSeen = true;
            if (GameState.WorldReady) FireGameStarted();
        }

        // ------------------------------------------------------------------
        // Quit
        // ------------------------------------------------------------------

        private static bool _quitArmed, _quitRaised;

        /// <summary>Bind BOTH quit notifiers - idempotent. Each installation is
        /// independent; the raise is once.</summary>
        internal static void ArmQuit() {
            if (_quitArmed) return;
            // Set before attaching, so a later call never retries a failed attach.
            _quitArmed = true;
            bool any = false;
            try { Kit.Plugin?.AddComponent<QuitProbe>(); any = true; }
            catch (Exception e) { Kit.Log?.LogWarning($"Lifecycle: quit probe unavailable: {Guard.Unwrap(e).Message}"); }
            try {
                Application.quitting += DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(RaiseQuitting));
                any = true;
            } catch (Exception e) { Kit.Log?.LogDebug($"Lifecycle: Application.quitting unavailable: {Guard.Unwrap(e).Message}"); }
            // Throws only when both notifiers failed, since one of them is enough.
            if (!any) throw new InvalidOperationException("no quit notification could be attached");
        }

        internal static void RaiseQuitting() {
            // Both notifiers can fire for the same quit, but the event is raised once.
            if (_quitRaised) return;
            _quitRaised = true;
            try { Sod.Game.QuittingEvent.Raise(GameState.Args()); }
            catch (Exception e) { Kit.Log?.LogWarning($"Quitting: {Guard.Unwrap(e).Message}"); }
        }
    }

    /// <summary>Registers the lifecycle poller as a kit tick. Order 0 - ahead of
    /// every other module.</summary>
    internal sealed class LifecycleModule : IKitModule {
        public int Order { get { return 0; } }
        public void Init() {
            // Priority -100 places this subscriber ahead of the other modules' subscribers, so
            // they read the phase this poll has just set.
            Ticks.AddKit("Lifecycle", Lifecycle.Tick, -100);   // ahead of every other module's subscriber
        }
    }
}
