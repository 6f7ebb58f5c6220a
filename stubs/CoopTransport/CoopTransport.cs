// Stand-in for the outside co-op transport mod: the entry that hosts or joins a TCP session on 127.0.0.1, and its links.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using SodApi.Net.Abstractions;

namespace Coop
{
    /// <summary>
    /// Host or join a co-op session on a loopback port. The provider is registered with NetProviders; the game
    /// calls its Poll once per frame (events are raised there, on the game's thread), SetWorldLive when its
    /// world is loaded or unloaded, and Close at shutdown.
    /// </summary>
    public static class CoopTransport
    {
        public static TcpCoopProvider Host(int port)
        {
            var provider = new TcpCoopProvider();
            provider.StartHost(port);
            NetProviders.Register(provider);
            return provider;
        }

        public static TcpCoopProvider Join(int port)
        {
            var provider = new TcpCoopProvider();
            provider.StartJoin(port);
            NetProviders.Register(provider);
            return provider;
        }
    }

    /// <summary>Wire ops: every frame is a 4-byte little-endian length, then a body whose first byte is the op.</summary>
    internal enum Op : byte { Data, Welcome, Joined, Left, WorldReady, Rule, Group, Chat, Kick, Ping, Pong, World, Pose }

    /// <summary>One TCP link to a peer. Writes come from the game's thread; reads run on a thread of their own.</summary>
    internal sealed class Link
    {
        public readonly TcpClient Tcp;
        public ushort Id;
        /// <summary>Last measured round trip in milliseconds, -1 until the first pong.</summary>
        public int Rtt = -1;
        private readonly NetworkStream _stream;

        public Link(TcpClient tcp)
        {
            Tcp = tcp;
            Tcp.NoDelay = true;
            _stream = tcp.GetStream();
        }

        public bool Write(byte[] body)
        {
            var head = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(head, body.Length);
            try
            {
                lock (this) { _stream.Write(head, 0, 4); _stream.Write(body, 0, body.Length); }
                return true;
            }
            catch { return false; }
        }

        /// <summary>Hands each frame read to <paramref name="frame"/>, then <paramref name="lost"/> once the link closes.</summary>
        public void Read(Action<Link, byte[]> frame, Action<Link> lost)
        {
            new Thread(() =>
            {
                try
                {
                    var r = new BinaryReader(_stream);
                    while (true)
                    {
                        int len = r.ReadInt32();
                        if (len < 1 || len > 1 << 26) break;
                        var body = r.ReadBytes(len);
                        if (body.Length < len) break;
                        frame(this, body);
                    }
                }
                catch { }
                lost(this);
            }) { IsBackground = true, Name = "coop-read" }.Start();
        }

        public void Close()
        {
            try { Tcp.Close(); } catch { }
        }
    }
}
