/*
 * Event arguments for side-job events, filled from a SideJob when it is posted, accepted or
 * completed: id, preset name, poster, case and reward.
 */
using Il2CppInterop.Runtime;

namespace SodApi;

public sealed class SideJobArgs : SodEventArgs
{
    internal SideJobArgs() { }
    public SideJob Native { get; internal set; } = null!;
    public int JobId { get; internal set; }
    public string Preset { get; internal set; } = "";
    public CitizenRef Poster { get; internal set; }
    public Case Case { get; internal set; } = null!;
    public int Reward { get; internal set; }
}
