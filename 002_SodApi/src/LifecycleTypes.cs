using System;

namespace SodApi {
    /// <summary>Type-specific fields for the load-started event. Base
    /// <see cref="GameEventArgs.Phase"/> is <see cref="GamePhase.Loading"/> (that IS
    /// the new current phase).</summary>
    public sealed class LoadStartedArgs : GameEventArgs {
        /// <summary>
        /// Phase is Loading. IsSandbox is left false for save loads, and IsNewGame is true for both
        /// NewCity and NewGame.
        /// </summary>
        internal LoadStartedArgs() { }
        /// <summary>What the pipeline will deserialize.</summary>
        public LoadKind Kind { get; internal set; }
        /// <summary>Whether this load creates a new city (vs. loading a
        /// save) - convenience over <see cref="Kind"/>.</summary>
        public bool IsNewGame { get { return Kind != LoadKind.LoadSave; } }
        /// <summary>Full path of the save being loaded. Non-<c>null</c> only when
        /// <see cref="Kind"/> is <see cref="LoadKind.LoadSave"/>.</summary>
        public string SavePath { get; internal set; }
        /// <summary>Just the save's filename without extension (UI convenience).</summary>
        public string SaveName { get; internal set; }
        /// <summary>Pre-set city name, if any.</summary>
        public string CityName { get; internal set; }
        /// <summary>Only meaningful when no save is being loaded.</summary>
        public bool IsSandbox { get; internal set; }
    }

    /// <summary>Type-specific fields for the load-stage-changed event.</summary>
    public sealed class LoadStageArgs : GameEventArgs {
        internal LoadStageArgs() { }
        /// <summary>
        /// None also covers a raw stage whose name is not in LoadStage. Progress is sampled in the
        /// same poll that saw the change.
        /// </summary>
        public LoadStage Stage { get; internal set; }
        /// <summary>The stage before this transition.</summary>
        public LoadStage Previous { get; internal set; }
        /// <summary>Raw <c>CityConstructor.loadState.ToString()</c> - used verbatim
        /// for <see cref="LoadStage.None"/>.</summary>
        public string RawName { get; internal set; }
        /// <summary>Progress at the moment of the transition: the constructor's own
        /// <c>loadingProgress</c>, unclamped.</summary>
        public float Progress { get; internal set; }
    }

    /// <summary>Type-specific fields for the game-started event, taken from the
    /// current load.</summary>
    public sealed class GameStartedArgs : GameEventArgs {
        internal GameStartedArgs() { }
        /// <summary>
        /// LoadSave when no load record existed at game start, so IsNewGame then reads false.
        /// </summary>
        public LoadKind Kind { get; internal set; }
        /// <summary>Convenience over <see cref="Kind"/>.</summary>
        public bool IsNewGame { get { return Kind != LoadKind.LoadSave; } }
        /// <summary>Full path of the loaded save. Non-<c>null</c> only when
        /// <see cref="Kind"/> is <see cref="LoadKind.LoadSave"/>.</summary>
        public string SavePath { get; internal set; }
    }

    /// <summary>Type-specific fields for the menu-opened and menu-closed events.</summary>
    public sealed class MenuArgs : GameEventArgs {
        /// <summary>
        /// Opened and closed are raised only on a change of state, so within a world they
        /// alternate.
        /// </summary>
        internal MenuArgs() { }
        /// <summary><c>true</c> = went open (false&rarr;true); <c>false</c> = close.</summary>
        public bool IsOpen { get; internal set; }
    }
}
