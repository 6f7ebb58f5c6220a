namespace SodApi;

// Whether a mod takes part in networking: it is active, its Coop policy is not the default
// one, and the handshake has not disabled it.
internal static class NetGate
{
    internal static bool Networked(ModContext mod) =>
        mod != null
        && mod.IsActive
        && mod.Coop != default(CoopPolicy)
        && !Handshake.IsDisabled(mod);
}
