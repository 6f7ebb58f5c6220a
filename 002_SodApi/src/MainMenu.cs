using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SodApi;

public static partial class Sod
{
    /// <summary>Buttons on the game's main menu.</summary>
    public static class MainMenu
    {
        /// <summary>Add a button; anchor/order decide where it lands.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MenuButton AddButton(string id, LocalizedText label, Action onClick,
            MenuAnchor anchor = MenuAnchor.AfterMods, int order = 0, MenuScope scope = MenuScope.Always) =>
            MenuButtons.Add(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id, label, onClick,
                anchor, order, scope);

        /// <summary>Lookup of the calling mod's button by id.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MenuButton? Find(string id) => MenuButtons.Find(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id);

        /// <summary>Registered buttons.</summary>
        public static IReadOnlyList<MenuButton> Buttons => MenuButtons.All;

        /// <summary>True while a game menu is active. Main thread only.</summary>
        public static bool IsOpen => MainThreadQueue.IsMain && UiGame.MenuActive;
    }
}
