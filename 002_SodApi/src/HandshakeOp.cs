/*
 * Numbers the two handshake operations as ushort constants, starting at 1.
 */
namespace SodApi;

internal static class HandshakeOp
{
    internal const ushort Manifest = 1;
    internal const ushort PlayerReady = 2;
}
