using BepInEx.Logging;
using SodApi.Net;
using SodApi.Net.Abstractions;
using UnityEngine;

namespace SodApi;

/// <summary>
/// World replication over the connected session: the host sends spawns, removals, side-job resyncs and the time of day through the transport; a client translates object ids between its own table and the host's.
/// </summary>
internal static class CoopWorld
{
    // The current transport, when it is connected as host and supports world replication.
    private static SodApi.Net.Abstractions.ICoopWorld? Host()
    {
        // A transport that throws is treated the same as having no transport.
        try
        {
            var n = NetProviders.Current;
            // This is non-null only when connected in the host role and when the transport
            // implements ICoopWorld.
            return n != null && n.IsConnected && n.Role == NetRole.Host ? n as ICoopWorld : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// This is true only on a connected host.
    /// </summary>
    internal static bool Available => Host() != null;

    private static ICoopWorld? Client()
    {
        try
        {
            var n = NetProviders.Current;
            return n != null && n.IsConnected && n.Role == NetRole.Client ? n as ICoopWorld : null;
        }
        catch
        {
            return null;
        }
    }

    // Id translation between the client's own object ids and the host's. Without a client transport the ids are passed through unchanged.
    internal static int ToHost(int localId) { var c = Client(); if (c == null || localId < 0) return localId; try { return c.HostIdOf(localId); } catch { return localId; } }
    /// <summary>
    /// Negative ids pass through unchanged, and so does any id whose lookup throws.
    /// </summary>
    internal static int ToLocal(int hostId) { var c = Client(); if (c == null || hostId < 0) return hostId; try { return c.LocalIdOf(hostId); } catch { return hostId; } }

    internal static void Spawned(Interactable i)
    {
        var c = Host();
        // This does nothing on clients, offline, or with a null object.
        if (c == null || i == null) return;
        try { c.ReplicateSpawn(i); }
        catch (Exception ae) { Kit.Self.Log.Once("coop-spawn", "Co-op: the transport failed to send a spawned object: " + Guard.Unwrap(ae).Message, LogLevel.Warning); }
    }

    internal static void Destroyed(int id)
    {
        var c = Host();
        // Negative ids are never sent.
        if (c == null || id < 0) return;
        try { c.ReplicateDestroy(id); }
        catch (Exception ae) { Kit.Self.Log.Once("coop-destroy", "Co-op: the transport failed to send a removed object: " + Guard.Unwrap(ae).Message, LogLevel.Warning); }
    }

    /// <summary>
    /// Failures here are swallowed without logging.
    /// </summary>
    internal static void Job(int id) { var c = Host(); if (c == null) return; try { c.ResyncSideJob(id); } catch { } }

    internal static void Time() { var c = Host(); if (c == null) return; try { c.PushTime(); } catch { } }
}
