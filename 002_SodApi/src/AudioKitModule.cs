namespace SodApi;

// Loose sounds: `.wav`, `.ogg` and `.mp3` played alongside the game's own.
internal sealed class AudioKitModule : IKitModule
{
    /// <summary>
    /// Decides where this module's `Init` falls among the other modules.
    /// </summary>
    public int Order => 66;

    public void Init()
    {
        AudioEngine.Init();
    }
}
