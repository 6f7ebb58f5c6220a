using Il2CppInterop.Runtime;

namespace SodApi;

/// <summary>
/// What the game is doing right now, in the terms that mods drawing on the
/// screen need.
/// </summary>
internal static class UiGame
{
    /// <summary>
    /// True as soon as the world is ready. Any phase other than None means loading or leaving, so
    /// false. Only with no phase at all does the session's started flag decide.
    /// </summary>
    internal static bool InWorld
    {
        get
        {
            if (GameState.WorldReady) return true;
            if (GameState.Phase != GamePhase.None) return false;

            // An exception while reading the game's singleton counts as "not in a world", as in
            // every property here.
            try
            {
                var sd = SessionData.Instance;
                return sd != null && sd.startedGame;
            }
            catch { return false; }
        }
    }

    internal static bool StartedGame
    {
        get
        {
            try
            {
                var sd = SessionData.Instance;
                return sd != null && sd.startedGame;
            }
            catch { return false; }
        }
    }

    internal static bool PopupActive
    {
        get
        {
            try
            {
                var pmc = PopupMessageController.Instance;
                // A tutorial popup counts as a popup, so mods hold off while one is showing.
                return pmc != null && (pmc.active || pmc.tutorialActive);
            }
            catch { return false; }
        }
    }

    internal static bool MenuActive
    {
        get
        {
            try
            {
                var m = MainMenuController.Instance;
                return m != null && m.mainMenuActive;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// The player can move the pointer. In first person the mouse is captured:
    /// `Cursor.visible` goes false and the lock goes to `Locked`.
    /// </summary>
    internal static bool CursorFree
    {
        get
        {
            try
            {
                // Both tests are needed: a visible cursor that is still locked cannot be moved.
                return UnityEngine.Cursor.visible && UnityEngine.Cursor.lockState != UnityEngine.CursorLockMode.Locked;
            }
            catch { return false; }
        }
    }
}
