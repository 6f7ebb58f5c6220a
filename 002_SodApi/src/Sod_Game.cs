/*
 * Reports the game's phase, world readiness and load progress, and exposes lifecycle events,
 * reading state from GameState and Lifecycle. Each public event property returns an internal
 * static SodEvent field. WhenWorldReady resolves the calling mod and moves to the main thread if
 * needed. It then runs the action at once when the world is already ready, or on the next
 * WorldReady raise otherwise.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi;

public static partial class Sod
{
    public static class Game
    {
        internal static readonly SodEvent<GameEventArgs> MainMenuReadyEvent = new("Game.MainMenuReady");
        internal static readonly SodEvent<GameEventArgs> WorldReadyEvent = new("Game.WorldReady");
        internal static readonly SodEvent<GameEventArgs> WorldUnloadedEvent = new("Game.WorldUnloaded");

        public static GamePhase Phase => GameState.Phase;

        public static bool IsInMainMenu => GameState.Phase == GamePhase.MainMenu;

        public static bool IsLoading => GameState.Phase == GamePhase.Loading;

        public static bool IsInGame => GameState.Phase == GamePhase.InGame;

        public static bool IsWorldReady => GameState.WorldReady;

        public static string Build => GameState.Build;

        /// <summary>
        /// The empty setter means any assignment, including the write-back of a compound
        /// assignment, leaves the stored event unchanged; the same holds for every event property
        /// here.
        /// </summary>
        public static SodEvent<GameEventArgs> MainMenuReady { get => MainMenuReadyEvent; set { } }

        public static SodEvent<GameEventArgs> WorldReady { get => WorldReadyEvent; set { } }

        public static SodEvent<GameEventArgs> WorldUnloaded { get => WorldUnloadedEvent; set { } }

        /// <summary>
        /// NoInlining keeps this method as its own frame, so GetCallingAssembly reports the
        /// caller's assembly and the right mod is resolved.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WhenWorldReady(Action action)
        {
            if (action == null) return;
            ModContext mod = ModRegistry.ForAssembly(Assembly.GetCallingAssembly());
            // Off the main thread the readiness check itself is deferred, so GameState.WorldReady
            // is read on the main thread.
            if (MainThreadQueue.IsMain)
                WhenReady(mod, action);
            else
                MainThreadQueue.Post(mod, () => WhenReady(mod, action));
        }

        static void WhenReady(ModContext mod, Action action)
        {
            // An already-ready world runs the action through the mod's one-shot WhenWorldReady
            // site; otherwise a single WorldReady subscription for the mod calls it and ignores
            // the event argument.
            if (GameState.WorldReady)
                mod.OneShotSite("WhenWorldReady").Invoke(action);
            else
                WorldReadyEvent.Once(mod, _ => action(), Run.Immediate);
        }

        public static SodEvent<LoadStartedArgs> LoadStarted { get => LoadStartedEvent; set { } }

        public static SodEvent<LoadStageArgs> LoadStageChanged { get => LoadStageChangedEvent; set { } }

        public static SodEvent<GameStartedArgs> GameStarted { get => GameStartedEvent; set { } }

        public static SodEvent<MenuArgs> MenuOpened { get => MenuOpenedEvent; set { } }

        public static SodEvent<MenuArgs> MenuClosed { get => MenuClosedEvent; set { } }

        public static SodEvent<GameEventArgs> Quitting { get => QuittingEvent; set { } }

        /// <summary>
        /// Requires an active load or a ready world, and a current load marked as new; a null
        /// CurrentLoad gives false.
        /// </summary>
        public static bool IsNewGame => (Lifecycle.LoadActive || GameState.WorldReady)
                && (Lifecycle.CurrentLoad?.IsNewGame ?? false);

        public static bool IsPreSimulating => Lifecycle.IsPreSimulating;

        public static string CityName => Lifecycle.CityName;

        public static bool IsInGameMenuOpen => Lifecycle.IsInGameMenuOpen;

        /// <summary>
        /// Both the world must be ready and the GameStarted signal must have fired.
        /// </summary>
        public static bool IsGameStarted => GameState.WorldReady && Lifecycle.GameStartedFired;

        public static LoadStage LoadStage => Lifecycle.Stage;

        public static float LoadProgress => Lifecycle.Progress;

        internal static readonly SodEvent<LoadStartedArgs> LoadStartedEvent =
            new("Game.LoadStarted", Lifecycle.RequestStartLoadingHook);
        internal static readonly SodEvent<LoadStageArgs> LoadStageChangedEvent =
            new("Game.LoadStageChanged");
        internal static readonly SodEvent<GameStartedArgs> GameStartedEvent =
            new("Game.GameStarted", Lifecycle.RequestTriggerStartHook);
        internal static readonly SodEvent<MenuArgs> MenuOpenedEvent = new("Game.MenuOpened");
        internal static readonly SodEvent<MenuArgs> MenuClosedEvent = new("Game.MenuClosed");
        internal static readonly SodEvent<GameEventArgs> QuittingEvent =
            new("Game.Quitting", Lifecycle.ArmQuit);
    }
}
