/*
 * Registers plan export as a kit module that initializes at order 58.
 */
using SodApi.Net.Abstractions;

namespace SodApi;

internal sealed class PlanExportKitModule : IKitModule
{
    public int Order => 58;

    public void Init() => PlanExport.Init();
}
