/*
 * Starts the command console when the kit initializes its modules, at order 86.
 */
namespace SodApi
{
    /// <summary>Slash commands. See runtime/KitChat.cs.</summary>
    internal sealed class CommandsKitModule : IKitModule
    {
        public int Order { get { return 86; } }
        public void Init() { CommandEngine.Init(); }
    }
}
