/*
 * Tracks the game's phase and whether the world is loaded, and raises the world-ready and
 * world-unloaded events when that flag flips. SetPhase and SetWorldReady keep the two values
 * consistent: leaving InGame clears WorldReady, and becoming ready forces the phase to InGame.
 * Each event gets a fresh GameEventArgs snapshot of the phase.
 */
namespace SodApi;

public class GameEventArgs : SodEventArgs
{
    internal GameEventArgs() { }

    public GamePhase Phase { get; internal set; }
}

/// <summary>The game's current phase, whether the world is loaded, and its build.</summary>
internal static class GameState
{
    internal static GamePhase Phase;
    internal static bool WorldReady;
    private static string? _build;

    internal static string Build
    {
        get
        {
            // A build read from the game is cached for good, but until a game instance exists each
            // read tries again and returns "?".
            if (_build is not null) return _build;
            try
            {
                var game = Game.Instance;
                if (game != null) _build = game.buildID;
            }
            catch { }
            return _build ?? "?";
        }
    }

    internal static GameEventArgs Args()
        => new GameEventArgs { Phase = Phase }.Stamp<GameEventArgs>(Origin.Local, PlayerRef.Local, true);

    internal static void SetPhase(GamePhase phase)
    {
        if (Phase == phase) return;
        Phase = phase;
        // Phase is already updated here, so the unloaded event carries the new phase.
        if (phase != GamePhase.InGame) SetWorldReady(false);
    }

    internal static void SetWorldReady(bool ready)
    {
        if (WorldReady == ready) return;
        WorldReady = ready;
        if (ready)
        {
            Phase = GamePhase.InGame;
            // Phase is set before raising, so handlers always see InGame in the args.
            Sod.Game.WorldReadyEvent.Raise(Args());
            return;
        }
        Sod.Game.WorldUnloadedEvent.Raise(Args());
    }
}
