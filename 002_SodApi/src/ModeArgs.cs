/*
 * Carries the data passed to mode events and callbacks. Its constructor and setters are internal,
 * so only this library creates and fills it, and code outside can only read it.
 */
namespace SodApi {
    public sealed class ModeArgs : SodEventArgs {
        internal ModeArgs() {
        }

        public ModMode Mode { get; internal set; }

        public int Round { get; internal set; }

        public PlayerRef Player { get; internal set; }

        public ModeTeam Team { get; internal set; }

        public int Old { get; internal set; }

        public int Score { get; internal set; }

        public PlayerRef Winner { get; internal set; }

        public ModeTeam WinnerTeam { get; internal set; }

        public bool Stopped { get; internal set; }
    }
}
