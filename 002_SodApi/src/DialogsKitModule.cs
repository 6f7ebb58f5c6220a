/*
 * Initializes dialog state in Init and notifies the dialog runtime whenever the game world
 * unloads.
 */
using System;
using UnityEngine;

namespace SodApi
{
    internal sealed class DialogsKitModule : IKitModule
    {
        public int Order => 60;

        public void Init()
        {
            DialogState.Init();
            Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => DialogRuntime.OnWorldGone());
        }
    }
}
