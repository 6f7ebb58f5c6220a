/*
 * Locates the game's Settings, display and game-menu panels and takes existing rows and buttons
 * from them to copy when building pages, and allocates and removes component ids for those pages.
 * Find returns null unless both panels and the toggle, slider and button templates are present.
 * The dropdown template is the only one allowed to be missing. MenuIds hands out ids from a
 * counter shared by every caller.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SodApi
{
    /// <summary>
    /// The game's Settings and display menu panels plus reference rows, used as
    /// templates for built pages.
    /// </summary>
    internal sealed class Templates
    {
        public MainMenuController.MenuComponent Settings, Gfx;
        public GameObject Toggle, Slider, Dropdown, Button;
        public float RowWidth = 1146f;

        internal const string ContentPath = "Components/Scroll View/Viewport/Content";

        /// <summary>
        /// Linear search that returns the first entry with the given component value, or null when
        /// there is none.
        /// </summary>
        internal static MainMenuController.MenuComponent Comp(MainMenuController mm, MainMenuController.Component c)
        {
            var list = mm.components;
            for (int i = 0; i < list.Count; i++)
            {
                var mc = list[i];
                if (mc != null && mc.component == c)
                {
                    return mc;
                }
            }
            return null;
        }

        internal static Templates Find(MainMenuController mm)
        {
            var t = new Templates { Settings = Comp(mm, MainMenuController.Component.Settings), Gfx = Comp(mm, MainMenuController.Component.DisplayContent) };
            var game = Comp(mm, MainMenuController.Component.GameMenu);
            if (t.Settings?.rect == null || t.Gfx?.rect == null)
            {
                return null;
            }
            var gc = t.Gfx.rect.transform.Find(ContentPath);
            t.Toggle = gc?.Find("VsyncToggle")?.gameObject;
            t.Slider = gc?.Find("FrameCapSlider")?.gameObject;
            t.Dropdown = game?.rect != null ? game.rect.transform.Find(ContentPath)?.Find("GameDifficultyDropdown")?.gameObject : null;
            var area = t.Settings.rect.transform.Find("ButtonArea");
            // Falls back to the Graphics button when there is no Streaming button.
            t.Button = (area?.Find("Streaming") ?? area?.Find("Graphics"))?.gameObject;
            if (t.Toggle == null || t.Slider == null || t.Button == null)
            {
                return null;
            }
            var toggleRt = t.Toggle.GetComponent<RectTransform>();
            // The width is taken from the toggle only when it is plausibly wide. For example, a
            // 1155 toggle gives a RowWidth of 1146; a width of 100 or less keeps the default.
            if (toggleRt != null && toggleRt.sizeDelta.x > 100f)
            {
                t.RowWidth = toggleRt.sizeDelta.x - 9f; // content inset
            }
            return t;
        }
    }

    /// <summary>
    /// Menu component ids for built pages, counted up from a value above the game's own.
    /// </summary>
    internal static class MenuIds
    {
        // Picks the next id that no listed component uses.
        internal static MainMenuController.Component Allocate(MainMenuController mm)
        {
            // The counter moves past every id it tests and is never rewound, so ids are never
            // handed out twice, even after a page is removed. For example, if 7300 is already in
            // the list, the call returns 7301 and the next call starts at 7302.
            var list = mm.components;
            int id;
            bool used;
            do
            {
                id = _next++;
                used = false;
                for (int i = 0; i < list.Count && !used; i++)
                {
                    used = list[i] != null && (int)list[i].component == id;
                }
            }
            while (used);
            return (MainMenuController.Component)id;
        }

        /// <summary>
        /// Entries are matched by native pointer, and only the first match is removed. A null menu
        /// or component does nothing.
        /// </summary>
        internal static void Remove(MainMenuController mm, MainMenuController.MenuComponent comp)
        {
            if (mm == null || comp == null)
            {
                return;
            }
            var list = mm.components;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null && list[i].Pointer == comp.Pointer)
                {
                    list.RemoveAt(i);
                    return;
                }
            }
        }

        private static int _next = 7300;
    }
}
