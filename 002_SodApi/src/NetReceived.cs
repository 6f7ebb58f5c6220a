using System;

namespace SodApi;

// One received frame: who sent it, whether it came from a client, the header, and the whole
// frame bytes; Payload = the body inside them.
internal readonly struct NetReceived
{
    /// <summary>
    /// Peer id of the sender; NetMessage treats 1 as the host.
    /// </summary>
    public readonly ushort Origin;
    public readonly FrameHeader Header;
    public readonly byte[] Frame;
    public readonly bool FromClient;

    public NetReceived(ushort origin, in FrameHeader header, byte[] frame, bool fromClient)
    {
        Origin = origin;
        Header = header;
        Frame = frame;
        FromClient = fromClient;
    }

    /// <summary>
    /// Taken from Frame on every read rather than stored, so Frame stays the single copy of the
    /// bytes.
    /// </summary>
    public ReadOnlySpan<byte> Payload => FrameHeader.Payload(Frame);
}
