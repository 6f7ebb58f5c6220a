/*
 * Finds and caches the font asset that the game's own UI text uses.
 */
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SodApi;

internal static class UiFonts
{
    private static TMP_FontAsset? _game;
    private static double _nextTry;

    /// <summary>
    /// Returns the cached font while it is alive. While none has been found, the game is asked at
    /// most once per 1.0 of Ticks.Now, first for the main menu's hover text and then for the popup
    /// body text; until then the result is null.
    /// </summary>
    internal static TMP_FontAsset? Current
    {
        get
        {
            if (_game.IsAlive())
            {
                return _game;
            }
            if (Ticks.Now < _nextTry)
            {
                return null;
            }
            _nextTry = Ticks.Now + 1.0;
            try
            {
                MainMenuController mm = MainMenuController.Instance;
                TMP_FontAsset? font = mm != null && mm.mouseOverText != null ? mm.mouseOverText.font : null;
                if (font == null)
                {
                    PopupMessageController pm = PopupMessageController.Instance;
                    font = pm != null && pm.bodyText != null ? pm.bodyText.font : null;
                }
                if (font != null)
                {
                    _game = font;
                }
            }
            catch { }
            return _game.IsAlive() ? _game : null;
        }
    }
}
