using BepInEx.Logging;
using UnityEngine;

namespace SodApi
{
    /// <summary>
    /// Kit module of the quest unit; it initialises the quest engine.
    /// </summary>
    internal sealed class QuestsKitModule : IKitModule
    {
        public int Order => 62;

        public void Init()
        {
            // The module's entire setup is this single call to QuestEngine.Init.
            QuestEngine.Init();
        }
    }
}
