using System.Diagnostics.CodeAnalysis;

using BepInEx.Logging;

using SodApi.Net;

namespace SodApi;

/// <summary>Change runtime values the game tunes - pay, prices, fees, health changes, how characters behave. Values only, never methods that execute code. Nothing is saved or synced unless a call says so.</summary>
internal sealed class TuningKitModule : IKitModule
{
   /// <inheritdoc/>
   public int Order => 50;

   /// <inheritdoc/>
   public void Init() => TuningEngine.Init();
}
