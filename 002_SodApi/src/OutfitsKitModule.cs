namespace SodApi
{
    /// <summary>
    /// Kit module that initializes the outfit engine.
    /// </summary>
    internal sealed class OutfitsKitModule : IKitModule
    {
        public int Order => 77;
        /// <summary>
        /// Only forwards to OutfitEngine.Init; this module holds no state.
        /// </summary>
        public void Init() => OutfitEngine.Init();
    }
}
