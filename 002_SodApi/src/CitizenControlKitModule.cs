#nullable enable

namespace SodApi;

/// <summary>Starts the citizen control, behaviour rules and edit engines.</summary>
internal sealed class CitizenControlKitModule : IKitModule
{
    public int Order => 49;

    public void Init()
    {
        // ControlEngine is started before CitizenRules, whose Set sends through it.
        ControlEngine.Init();
        CitizenRules.Init();
        EditEngine.Init();
    }
}
