using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SodApi
{
    /// <summary>
    /// One built settings row: its model, owning page, game object and controls.
    /// </summary>
    internal sealed class RowView
    {
        public RowModel Model;
        public PageView Page;
        public GameObject Go;
        public TMPro.TextMeshProUGUI Label;
        // The row's control; which one is set depends on the row kind.
        public ToggleController Toggle;
        public SliderController Slider;
        public DropdownController Dropdown;
        public ButtonController B1, B2;
        public Func<int, string> Format; // slider value -> its displayed text
        public float Height = 64f;
        public string Id;
        public bool LockShown;
    }

    internal sealed class PageView
    {
        public PageSource Source;
        public int Version;
        public MainMenuController.Component Id;
        public MainMenuController.MenuComponent Comp;
        public GameObject Panel;
        public Transform Content;
        // Where the back action returns.
        public int ReturnTo;
        public MainMenuController.Component ReturnPrev;
        /// <summary>
        /// Says whether ReturnPrev holds a value, since the enum has no empty state.
        /// </summary>
        public bool HasReturnPrev;
        public readonly List<RowView> Rows = new List<RowView>();

        // Native menu objects can be destroyed by game scene transitions without Unity's
        // fake-null operator clearing our references.
        public bool Alive => Panel.IsAlive();
    }
}
