using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using FMODUnity;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using Rewired;
using Rewired.Utils;
using SodApi;
using SodApi.Net.Abstractions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using SemVersion = SemanticVersioning.Version;

namespace SodApi;

/// <summary>Event data for <see cref="NetMap{TKey, TValue}.Changed"/>.</summary>
public sealed class NetMapChangedArgs<TKey, TValue> : SodEventArgs
{
    internal NetMapChangedArgs() { }

    /// <summary>What happened to the entry.</summary>
    public NetChange Change { get; internal set; }

    public TKey Key { get; internal set; } = default!;

    /// <summary>The entry's current value.</summary>
    public TValue Value { get; internal set; } = default!;

    /// <summary>The value an update replaced. Default for <see cref="NetChange.Added"/>.</summary>
    public TValue Old { get; internal set; } = default!;
}

/// <summary>
/// What a connected player told us about themselves at the handshake ("what mods do they have?").
/// </summary>
public sealed class NetPeerInfo
{
    internal NetPeerInfo() { }

    /// <summary>The player being described.</summary>
    public PlayerRef Player { get; internal set; }

    /// <summary>Where that player stands with the handshake.</summary>
    public NetPeerStatus Status { get; internal set; }

    /// <summary>SOD API's own version on their side; empty if they have none yet.</summary>
    public string SodApiVersion { get; internal set; } = "";

    /// <summary>The protocol version they agreed to speak; empty if they have none.</summary>
    public string ApiVersion { get; internal set; } = "";

    /// <summary>The display name they reported; empty may mean none.</summary>
    public string DisplayName { get; internal set; } = "";

    /// <summary>A stable key the host can persist preferences under.</summary>
    public string PlayerKey { get; internal set; } = "";

    /// <summary>Every mod they reported. Possibly empty.</summary>
    public IReadOnlyList<NetModInfo> Mods { get; internal set; } = NoMods;

    /// <summary>
    /// One shared empty list, used until a handshake supplies the real one.
    /// </summary>
    internal static readonly IReadOnlyList<NetModInfo> NoMods = Array.Empty<NetModInfo>();

    /// <summary>True once the handshake has completed and they speak the library protocol.</summary>
    public bool HasSodApi => Status == NetPeerStatus.HasSodApi;

    /// <summary>
    /// The entry for one mod by id, or null if they never reported it. Case insensitive.
    /// </summary>
    public NetModInfo? FindMod(string modId)
    {
        // A null id is never reported, so HasMod(null) is also false.
        if (modId is null) return null;
        foreach (var m in Mods)
        {
            // If an id was reported more than once, the first match wins.
            if (string.Equals(m.Id, modId, StringComparison.OrdinalIgnoreCase)) return m;
        }
        return null;
    }

    /// <summary>
    /// True if that mod is in their reported list. <c>"sodapi.core"</c> answers from the
    /// handshake (everyone with <see cref="HasSodApi"/> has it); any other id looks at their reported list.
    /// </summary>
    public bool HasMod(string modId)
    {
        // Answered from Status, so it holds even when the reported list leaves the core id out.
        if (string.Equals(modId, "sodapi.core", StringComparison.OrdinalIgnoreCase)) return HasSodApi;
        return FindMod(modId) is not null;
    }

    public override string ToString()
        => $"{Player} [{Status}] SOD API {(string.IsNullOrEmpty(SodApiVersion) ? "-" : SodApiVersion)}, {Mods.Count} mods";
}

/// <summary>
/// One mod's entry in a player's handshake list: what they have, and what it promised about itself.
/// </summary>
public sealed class NetModInfo
{
    internal NetModInfo() { }

    /// <summary>The stable mod id.</summary>
    public string Id { get; internal set; }

    /// <summary>The version they reported. Whatever they said, whether or not it is valid SemVer.</summary>
    public string Version { get; internal set; }

    /// <summary>The multiplayer policy it declared at registration.</summary>
    public CoopPolicy Coop { get; internal set; }

    /// <summary>The mod's own frame schema version. 0 when it declared none.</summary>
    public uint Schema { get; internal set; }

    /// <summary>True if it registered as a networking owner and has at least one endpoint.</summary>
    public bool UsesNetwork { get; internal set; }

    public override string ToString() => Id + " " + Version;
}

/// <summary>
/// Traffic numbers for one mod: what the runtime carried for it, both ways.
/// </summary>
public sealed class ModNetStats
{
    // Fields, not properties, so they can be counted with Interlocked.
    internal long _framesSent;
    internal long _bytesSent;
    internal long _framesReceived;
    internal long _bytesReceived;
    internal long _dropped;

    internal ModNetStats() { }

    /// <summary>The mod these numbers belong to.</summary>
    public string ModId { get; internal set; }

    /// <summary>That mod's declared name.</summary>
    public string ModName { get; internal set; }

    /// <summary>Frames sent for this mod.</summary>
    public long FramesSent => _framesSent;

    /// <summary>Bytes sent for this mod.</summary>
    public long BytesSent => _bytesSent;

    /// <summary>Frames that arrived for this mod and were delivered to it.</summary>
    public long FramesReceived => _framesReceived;

    /// <summary>Bytes delivered for this mod on the receive side.</summary>
    public long BytesReceived => _bytesReceived;

    /// <summary>Anything the runtime decided not to carry for this mod.</summary>
    public long Dropped => _dropped;

    /// <summary>The most recent reason something was dropped; null until the first one.</summary>
    public string LastDrop { get; internal set; }

    public override string ToString()
        => $"{ModName}: sent {FramesSent} ({BytesSent} B), received {FramesReceived} ({BytesReceived} B), dropped {Dropped}";
}

/// <summary>Event data for <see cref="NetBus.ManifestReceived"/>.</summary>
public sealed class NetManifestArgs : SodEventArgs
{
    internal NetManifestArgs() { }

    /// <summary>The player whose manifest this is.</summary>
    public PlayerRef Player { get; internal set; }

    /// <summary>What they just told us.</summary>
    public NetPeerInfo Peer { get; internal set; } = default!;
}

/// <summary>
/// One decoded frame header, read straight out of the incoming bytes with no payload copy. The payload
/// stays where it arrived.
///
/// Layout, 13 bytes, all little endian:
/// <c>[0]</c> wire version, <c>[1]</c> <see cref="FrameKind"/>,
/// <c>[2..5]</c> channel,
/// <c>[6..7]</c> message type,
/// <c>[8]</c> bits 0-1 <see cref="Target"/>, bits 2-3 <see cref="Delivery"/>, bits 4-7 reserved (must be 0),
/// <c>[9..10]</c> origin player number, <c>[11..12]</c> target player number.
/// </summary>
internal readonly struct FrameHeader
{
    internal const byte Version = 1;
    internal const int Size = 13;

    public readonly FrameKind Kind;
    public readonly uint Channel;
    public readonly ushort Type;
    public readonly Target Target;
    public readonly Delivery Delivery;
    public readonly ushort Origin;
    public readonly ushort Player;

    private FrameHeader(FrameKind kind, uint channel, ushort type, Target target, Delivery delivery,
        ushort origin, ushort player)
    {
        Kind = kind;
        Channel = channel;
        Type = type;
        Target = target;
        Delivery = delivery;
        Origin = origin;
        Player = player;
    }

    /// <summary>Just the kind byte, for callers that want to know the frame's nature without paying for the
    /// full parse. False for anything too short or with the wrong wire version.</summary>
    internal static bool PeekKind(byte[] f, out FrameKind kind)
    {
        kind = 0;
        // Unlike TryRead, this checks only two bytes, not the length or the reserved bits. A kind
        // it returns does not mean the full header will parse.
        if (f is null || f.Length < 2 || f[0] != Version) return false;
        kind = (FrameKind)f[1];
        return kind >= FrameKind.Kit && kind <= FrameKind.Chunk;
    }

    /// <summary>
    /// Decode the header. A frame with a bad length, a wrong version, an unknown kind or any reserved bit set is not a frame
    /// at all and is dropped.
    /// </summary>
    internal static bool TryRead(byte[] f, out FrameHeader h)
    {
        h = default;
        if (f is null || f.Length < Size || f[0] != Version) return false;
        var kind = (FrameKind)f[1];
        // Chunk frames use the 10-byte ChunkHeader, not this layout, so they are refused here even
        // though PeekKind accepts them. Any kind numbered above Chunk fails too.
        if (kind < FrameKind.Kit || kind >= FrameKind.Chunk) return false;
        var bits = f[8];
        // The reserved high nibble must be zero. Build always writes it as zero, so a nonzero
        // nibble means the bytes were not made by this version.
        if ((bits & 0b1111_0000) != 0) return false;

        var span = f.AsSpan();
        h = new FrameHeader(
            kind,
            BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(2)),
            BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(6)),
            (Target)(bits & 0b11),
            (Delivery)((bits >> 2) & 0b11),
            BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(9)),
            BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(11)));
        return true;
    }

    /// <summary>Build one frame wanting <paramref name="delivery"/> and carrying <paramref name="payload"/>. Version and kind first, exactly
    /// so PeekKind can read them from any frame without decoding further.</summary>
    internal static byte[] Build(FrameKind kind, uint channel, ushort type, Target target, Delivery delivery,
        ushort origin, ushort player, ReadOnlySpan<byte> payload)
    {
        // An empty payload gives a bare 13-byte frame.
        var f = new byte[Size + payload.Length];
        f[0] = Version;
        f[1] = (byte)kind;
        var span = f.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(2), channel);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(6), type);
        // Target and delivery are each masked to two bits, and the reserved nibble is left at
        // zero. For example, target 2 and delivery 1 give 0b0110, which is 6.
        f[8] = (byte)((byte)target & 0b11
            | (byte)((byte)delivery & 0b11) << 2);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(9), origin);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(11), player);
        payload.CopyTo(span[Size..]);
        return f;
    }

    /// <summary>
    /// Copy a frame with its origin/target/player/delivery fields rewritten. The payload bytes are not touched.
    /// </summary>
    internal static byte[] Restamp(byte[] f, ushort origin, Target? target = null, ushort? player = null, Delivery? delivery = null)
    {
        // Works on a clone, so the caller's array is never changed. The frame must be at least
        // Size bytes long, or the slices throw.
        var g = (byte[])f.Clone();
        var span = g.AsSpan();
        // Origin is always rewritten. Target, player and delivery change only when passed.
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(9), origin);
        if (target is not null || delivery is not null)
        {
            var bits = g[8];
            var t = (byte)(target is { } nt ? (byte)nt : bits & 0b11);
            var dl = (byte)(delivery is { } nd ? (byte)nd : (bits >> 2) & 0b11);
            // The byte is rebuilt from the two 2-bit fields only, so restamping target or delivery
            // also clears any reserved bits. When neither is given, byte 8 is left untouched.
            g[8] = (byte)(t & 0b11 | (dl & 0b11) << 2);
        }
        if (player is { } p) BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(11), p);
        return g;
    }

    /// <summary>The body after the header, as a span over the frame: no copy, and the caller says what it means.</summary>
    internal static ReadOnlySpan<byte> Payload(byte[] f) => f.AsSpan(Size);
}


/// <summary>
/// A large frame, cut into link-sized pieces. Each piece carries a 10-byte header: wire version,
/// <see cref="FrameKind.Chunk"/>, transfer id, piece index and piece count.
/// </summary>
internal static class ChunkHeader
{
    internal const int Size = 10;

    internal static byte[] Build(uint transfer, ushort index, ushort count, byte[] src, int offset, int length)
    {
        var f = new byte[Size + length];
        f[0] = FrameHeader.Version;
        f[1] = (byte)FrameKind.Chunk;
        var span = f.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(2), transfer);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(6), index);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(8), count);
        // Throws if offset and length run past the end of src.
        Buffer.BlockCopy(src, offset, f, Size, length);
        return f;
    }

    /// <summary>Read the chunk fields without consuming the frame. The piece body rides from byte 10.</summary>
    internal static bool TryRead(byte[] f, out uint transfer, out ushort index, out ushort count)
    {
        transfer = 0;
        index = 0;
        count = 0;
        // A piece must carry at least one body byte, so a bare 10-byte header is refused. Version
        // and kind are not checked here.
        if (f is null || f.Length <= Size) return false;
        var span = f.AsSpan();
        transfer = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(2));
        index = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(6));
        count = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(8));
        // Count must be between 1 and 514, and index must be below count.
        return count != 0 && index < count && count <= 514;
    }
}

/// <summary>Fixed FNV-1a hashing for endpoint channels and message types: a wire contract, identical on
/// every machine, unlike the bus's per-machine salted hashing.</summary>
internal static class Fnv
{
    /// <summary>
    /// FNV-1a, 32-bit. The channel hash. Deliberately NOT the bus's <see cref="KitBus.SaltedHash"/>:
    /// that one varies per machine, these channel hashes are a wire contract between the host and
    /// every peer and must not.
    /// </summary>
    internal static uint Hash(string s)
    {
        unchecked
        {
            uint h = 2166136261;
            // Null and empty input both hash to the FNV offset basis, so they share one channel.
            if (string.IsNullOrEmpty(s)) return h;
            foreach (var b in Encoding.UTF8.GetBytes(s))
            {
                h ^= b;
                h *= 16777619;
            }
            return h;
        }
    }

    /// <summary>Endpoint channel and message-type hash: "modId/name".</summary>
    internal static uint Endpoint(string modId, string name) => Hash((modId ?? "").ToLowerInvariant() + "/" + name);

    /// <summary>Kit-channel hash, the same namespace as endpoints under the reserved "sodapi.core" id,
    /// so it cannot collide with any real mod's channels.</summary>
    internal static uint KitChannel(string channel) => Hash("sodapi.core/" + channel);
}

/// <summary>
/// One mod's rate budget: a token bucket for frames and one for bytes, lazily refilled from a monotonic
/// clock. Not thread safe on its own; the caller serializes access.
/// </summary>
internal struct RateBucket
{
    private double _frames;
    private double _bytes;
    private double _last;
    private bool _init;

    /// <summary>Charge one frame of <paramref name="bytes"/>; true if the budget allows it.</summary>
    internal bool Take(int bytes, double fps, double fburst, double bps, double bburst)
    {
        var now = Ticks.Now;
        // The first charge finds both buckets full, so a new mod can spend its whole burst at
        // once.
        if (!_init) { _init = true; _frames = fburst; _bytes = bburst; _last = now; }
        // Clamped so that a clock reading earlier than the last one refills nothing, rather than
        // draining the buckets.
        var dt = Math.Max(0, now - _last);
        _last = now;
        // Refill is rate times elapsed ticks, capped at the burst. With fps 10 and dt 0.5, five
        // frames come back.
        _frames = Math.Min(fburst, _frames + dt * fps);
        _bytes = Math.Min(bburst, _bytes + dt * bps);
        // A refusal charges nothing, but the refill up to now is kept because _last has already
        // moved. A frame larger than bburst can never pass.
        if (_frames < 1 || _bytes < bytes) return false;
        _frames -= 1;
        _bytes -= bytes;
        return true;
    }
}

/// <summary>Per-mod traffic accounting. It resets nothing, so the numbers are cumulative.</summary>
internal static class NetStats
{
    internal static ModNetStats For(ModContext? mod)
    {
        // A null mod is counted under ModRegistry.Unknown.
        mod ??= ModRegistry.Unknown;
        // The lock guards only the dictionary. The counters are bumped outside it with
        // Interlocked.
        lock (_lock)
        {
            if (_by.TryGetValue(mod, out var s)) return s;
            s = new ModNetStats { ModId = mod.Id, ModName = mod.Name };
            _by[mod] = s;
            return s;
        }
    }

    internal static void Sent(ModContext? mod, int bytes)
    {
        var s = For(mod);
        Interlocked.Increment(ref s._framesSent);
        Interlocked.Add(ref s._bytesSent, bytes);
    }

    internal static void Received(ModContext? mod, int bytes)
    {
        var s = For(mod);
        Interlocked.Increment(ref s._framesReceived);
        Interlocked.Add(ref s._bytesReceived, bytes);
    }

    internal static void Dropped(ModContext? mod, string why)
    {
        var s = For(mod);
        Interlocked.Increment(ref s._dropped);
        // Written without a lock, so when drops race, the last writer wins.
        s.LastDrop = why;
    }

    internal static IReadOnlyList<ModNetStats> All
    {
        // A snapshot of the list. The entries are the live objects and keep counting.
        get { lock (_lock) return _by.Values.ToArray(); }
    }

    private static readonly Dictionary<ModContext, ModNetStats> _by = new();
    private static readonly object _lock = new();
}

// ------------------------------------------ JSON fallback (unregistered Mod frames) -----------------

/// <summary>
/// The System.Text.Json fallback for payload or reply types no mod registered an endpoint for, shared
/// by channels, RPCs and parcels.
///
/// Public fields are included (no attributes needed), NaN/Infinity ride as named string literals,
/// depth is capped at 32 and output is compact.
/// </summary>
internal static class NetJson
{
    internal static readonly JsonSerializerOptions Options = Create();

    private static JsonSerializerOptions Create()
        => KitJson.AddGameConverters(new JsonSerializerOptions
        {
            IncludeFields = true,
            MaxDepth = 32,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            WriteIndented = false,
        }, "in a network message");

    /// <summary>Serialize, trapping shape and cycle errors as data rather than a thrown exception.
    /// Returns the failure message on an invalid shape.</summary>
    internal static bool TrySerialize<T>(T value, out byte[] bytes, out string error)
    {
        try
        {
            bytes = JsonSerializer.SerializeToUtf8Bytes(value, Options);
            error = null!;
            return true;
        }
        catch (Exception e)
        {
            bytes = null!;
            error = Guard.Unwrap(e).Message;
            return false;
        }
    }

    /// <summary>JSON read, trapping errors as data.</summary>
    internal static bool TryDeserialize<T>(ReadOnlySpan<byte> json, out T value, out string error)
    {
        try
        {
            // A JSON literal null succeeds and yields null for a reference type, so callers still
            // see true.
            value = JsonSerializer.Deserialize<T>(json, Options)!;
            error = null!;
            return true;
        }
        catch (Exception e)
        {
            value = default!;
            error = Guard.Unwrap(e).Message;
            return false;
        }
    }

    /// <summary>
    /// Full generic name, for the payload shape fingerprint. Full names because two mods could
    /// plausibly ship same-named types; the fingerprint only ever compares for equality, so the
    /// only requirement is that both peers produce identical strings for the same types.
    /// </summary>
    internal static string TypeName(Type? t)
    {
        if (t is null) return "?";
        // Example: int[] becomes "System.Int32[]".
        if (t.IsArray) return TypeName(t.GetElementType()) + "[]";
        if (t.IsGenericType)
        {
            var def = t.GetGenericTypeDefinition();
            var name = def.FullName ?? def.Name;
            var tick = name.IndexOf('`');
            // The arity suffix is cut, so List<int> becomes
            // "System.Collections.Generic.List<System.Int32>".
            if (tick >= 0) name = name.Substring(0, tick);
            return name + "<" + string.Join(",", t.GetGenericArguments().Select(TypeName)) + ">";
        }
        return t.FullName ?? t.Name;
    }

    /// <summary>
    /// Shape fingerprint for types that travel as JSON: the type name plus one level of its public
    /// instance properties and fields with their types, sorted. System, UnityEngine, primitive, enum,
    /// array and <see cref="PlayerRef"/> types are described by name only.
    /// </summary>
    internal static string Shape(Type? t)
    {
        var name = TypeName(t);
        // These types are described by name alone, so their members never reach the fingerprint.
        if (t is null || t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)
            || t.IsArray || (t.Namespace is not null
                && (t.Namespace.StartsWith("System", StringComparison.Ordinal) || t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal)) || t == typeof(PlayerRef)))
            return name;
        try
        {
            var m = new List<string>();
            // Public instance properties with a getter, no indexers
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.GetIndexParameters().Length != 0 || p.GetMethod is null) continue;
                m.Add(p.Name + ":" + TypeName(p.PropertyType));
            }
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
                m.Add(f.Name + ":" + TypeName(f.FieldType));
            // An ordinal sort keeps the order the same on every machine, whatever the reflection
            // order or culture.
            m.Sort(StringComparer.Ordinal);
            return name + "{" + string.Join(";", m) + "}";
        }
        catch { return name; }
    }
}


/// <summary>The News tool surface: how a mod writes real items into the game's news feed.</summary>
public sealed class ModNews
{
    private readonly ModContext _mod;

    internal ModNews(ModContext mod) => _mod = mod;

    /// <summary>Write a story into the paper, in every language the title and body carry.</summary>
    public NewsStory Publish(LocalizedText headline, LocalizedText body,
        NewsSlot slot = NewsSlot.Second, int days = 1, bool force = false)
        => NewsEngine.Publish(_mod, headline, body, slot, days, force);

    /// <summary>Set the rotating ticker line.</summary>
    public bool Ticker(LocalizedText text) => NewsEngine.SetTicker(_mod, text);

    /// <summary>Stories this mod has published that still stand.</summary>
    public IReadOnlyList<NewsStory> Stories => NewsEngine.Stories(_mod.Id);
}

/// <summary>A story a mod wrote into the game's news: the record behind the item people read.</summary>
public sealed class NewsStory
{
    internal NewsStory(NewsEngine.StoryDto d)
    {
        Id = d.I;
        ModId = d.M;
        Slot = (NewsSlot)d.S;
        Day = d.D;
        Days = d.N;
        Headline = NewsEngine.Pick(d.H);
        Body = NewsEngine.Pick(d.B);
    }

    /// <summary>Stable handle, for removing the story later.</summary>
    public int Id { get; }

    /// <summary>The mod that published it.</summary>
    public string ModId { get; }

    public string Headline { get; }

    public string Body { get; }

    public NewsSlot Slot { get; }

    /// <summary>The day it first appears (day index).</summary>
    public long Day { get; }

    /// <summary>How many days it stays.</summary>
    public int Days { get; }

    /// <summary>True while the story's days cover the current day.</summary>
    public bool IsActive
    {
        get
        {
            var now = Sod.Time.Now.DayIndex;
            // A half-open range of days: Day 10 with Days 3 is active on days 10, 11 and 12. Days
            // 0 is never active.
            return now >= Day && now < Day + Days;
        }
    }

    /// <summary>Remove this story from the game's news.</summary>
    public bool Remove() => NewsEngine.Remove(Id);

    public override string ToString() => $"NewsStory({Id}, {Headline})";
}

/// <summary>Event data for <see cref="NewsBus.Published"/>.</summary>
public sealed class NewsArgs : SodEventArgs
{
    internal NewsArgs() { }

    /// <summary>The story behind the event.</summary>
    public NewsStory Story { get; internal set; } = default!;
}
