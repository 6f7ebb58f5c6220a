/*
 * PlayerRef wraps a ushort session id, where 0 means nobody and 1 is the host. Its name, Human and
 * connection lookups all read SessionState. SessionState holds the current role, local id,
 * transport and sorted player list. Set replaces all of them together and raises the session
 * Changed event only when the role changes. Names and avatars come from pluggable resolvers, which
 * fall back to defaults when unset, throwing or empty. The JSON converter writes a PlayerRef as a
 * bare number and reads back numbers, numeric strings, null or an object with an Id field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Il2CppInterop.Runtime;

namespace SodApi;

[JsonConverter(typeof(PlayerRefJsonConverter))]
public readonly struct PlayerRef : IEquatable<PlayerRef>
{
    /// <summary>Raw in-session id (0 = nobody).</summary>
    public readonly ushort Id;

    public PlayerRef(ushort id) => Id = id;

    /// <summary>Nobody / no one.</summary>
    public static PlayerRef None => default;

    /// <summary>The local player (host or client).</summary>
    public static PlayerRef Local => new(SessionState.LocalId);

    /// <summary>The host (1).</summary>
    public static PlayerRef Host => new(1);

    public bool IsValid => Id != 0;
    /// <summary>
    /// The nonzero check keeps None from counting as local on a client whose LocalId is still 0.
    /// </summary>
    public bool IsLocal => Id != 0 && Id == SessionState.LocalId;
    /// <summary>
    /// This compares against 1 regardless of role, so the offline local player also counts as host.
    /// </summary>
    public bool IsHost => Id == 1;

    public string Name => SessionState.NameOf(Id);

    /// <summary>The carrier Human.</summary>
    public Human? Native => SessionState.HumanOf(Id);

    /// <summary>Whether the id is among the session's players.</summary>
    public bool IsConnected => SessionState.Contains(Id);

    public bool Equals(PlayerRef other) => Id == other.Id;
    public override bool Equals(object? obj) => obj is PlayerRef p && p.Id == Id;
    /// <summary>
    /// Equality and hash both depend only on Id.
    /// </summary>
    public override int GetHashCode() => Id;
    public static bool operator ==(PlayerRef a, PlayerRef b) => a.Id == b.Id;
    public static bool operator !=(PlayerRef a, PlayerRef b) => a.Id != b.Id;

    public override string ToString() => Id == 0 ? "nobody" : $"{Name} (#{Id})";
}

internal sealed class PlayerRefJsonConverter : JsonConverter<PlayerRef>
{
    public override PlayerRef Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:
                return PlayerRef.None;
            case JsonTokenType.Number:
                // This throws if the number does not fit a ushort, for example 70000, -1 or 2.5.
                return new PlayerRef(reader.GetUInt16());
            case JsonTokenType.String:
                // "5" reads as player 5. A non-numeric string throws.
                return ushort.TryParse(reader.GetString(), out var i)
                    ? new PlayerRef(i)
                    : throw new JsonException("PlayerRef: not a player id.");
            case JsonTokenType.StartObject:
            {
                // Properties other than Id (matched case-insensitively) are skipped along with any
                // nested values. A missing or non-numeric Id gives None. For example,
                // {"id":3,"x":{}} reads as 3.
                ushort id = 0;
                while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                    if (reader.TokenType == JsonTokenType.PropertyName)
                    {
                        var name = reader.GetString();
                        // Moves onto the property's value before checking its type.
                        reader.Read();
                        if (string.Equals(name, "Id", StringComparison.OrdinalIgnoreCase)
                            && reader.TokenType == JsonTokenType.Number)
                            id = reader.GetUInt16();
                        else
                            reader.Skip();
                    }

                return new PlayerRef(id);
            }
            default:
                throw new JsonException("PlayerRef: expected a number.");
        }
    }

    /// <summary>
    /// Always written as a bare number, so None writes 0 and reads back as None.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, PlayerRef value, JsonSerializerOptions options)
        => writer.WriteNumberValue(value.Id);

    /// <summary>
    /// This is used for dictionary keys. The id is parsed as an invariant-culture integer string,
    /// so the key "12" becomes player 12.
    /// </summary>
    public override PlayerRef ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options)
        => ushort.TryParse(reader.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)
            ? new PlayerRef(i)
            : throw new JsonException("PlayerRef: not a player id.");

    public override void WriteAsPropertyName(Utf8JsonWriter writer, PlayerRef value, JsonSerializerOptions options)
        => writer.WritePropertyName(value.Id.ToString(CultureInfo.InvariantCulture));
}

/// <summary>Role changed (hosting started / a client connected). <see cref="Previous"/> is <see cref="SessionRole.Offline"/> for the first one.</summary>
public sealed class SessionChangedArgs : SodEventArgs
{
    internal SessionChangedArgs()
    {
    }

    public SessionRole Previous { get; internal set; }
    public SessionRole Role { get; internal set; }

    /// <summary>"host" or "client", null when offline.</summary>
    public string? Transport { get; internal set; }
}

/// <summary>A player joined or left.</summary>
public sealed class PlayerSessionArgs : SodEventArgs
{
    internal PlayerSessionArgs()
    {
    }

    public PlayerRef Player { get; internal set; }
}

/// <summary>
/// Current session role, local player id and connected players.
/// </summary>
internal static class SessionState
{
    /// <summary>
    /// Defaults describe offline play: local id 1, with the player list holding only 1.
    /// </summary>
    internal static SessionRole Role = SessionRole.Offline;

    /// <summary>1 offline (the player row), the host's id online, the id you were given as a client.</summary>
    internal static ushort LocalId = 1;

    internal static string? Transport;

    /// <summary>Sorted player ids, including <see cref="LocalId"/> when it is set.</summary>
    private static ushort[] _players = { 1 };

    /// <summary>
    /// Set from outside this file. While a resolver is null, NameOf and HumanOf use their
    /// fallbacks.
    /// </summary>
    internal static Func<ushort, string>? NameResolver;
    internal static Func<ushort, Human?>? AvatarResolver;

    internal static IReadOnlyList<ushort> PlayerIds => _players;

    /// <summary>
    /// Id 0 is never in the list, so it is always reported as absent.
    /// </summary>
    internal static bool Contains(ushort id)
        => id != 0 && Array.IndexOf(_players, id) >= 0;

    /// <summary>
    /// Replaces the session state; raises <see cref="SessionChangedArgs"/> when the role changes.
    /// </summary>
    internal static void Set(SessionRole role, ushort localId, IReadOnlyList<ushort>? players, string? transport)
    {
        var previous = Role;
        Role = role;
        // A host is player 1 even if the game has not assigned yet when we asked
        LocalId = localId != 0 || role == SessionRole.Client ? localId : (ushort)1;
        Transport = transport;

        // Zeros and duplicates are dropped, the local id is added if nonzero, and the list is
        // sorted. For example, players [3,1,3,0] with LocalId 2 give [1,2,3].
        var list = new List<ushort>();
        if (players != null)
            foreach (var p in players)
                if (p != 0 && !list.Contains(p))
                    list.Add(p);
        if (LocalId != 0 && !list.Contains(LocalId))
            list.Add(LocalId);
        list.Sort();
        // The array is replaced rather than changed in place, so a list already returned by
        // PlayerIds keeps its old contents.
        _players = list.ToArray();

        // Only a role change raises the event. A new local id or player list under the same role
        // raises nothing. The args are stamped as local, by the new local player, and
        // authoritative.
        if (previous != role)
        {
            var args = new SessionChangedArgs { Previous = previous, Role = role, Transport = transport }
                .Stamp<SessionChangedArgs>(Origin.Local, PlayerRef.Local, true);
            Sod.Session.ChangedEvent.Raise(args);
        }
    }

    /// <summary>Back offline. Players, if any, left with it.</summary>
    internal static void Reset() => Set(SessionRole.Offline, 1, null, null);

    internal static string NameOf(ushort id)
    {
        if (id == 0)
            return "nobody";
        try
        {
            var n = NameResolver?.Invoke(id);
            if (!string.IsNullOrEmpty(n))
                return n!;
        }
        catch
        {
        }

        // Resolver exceptions are ignored. Offline, the local id reads "Player". Any other id
        // reads like "Player 7".
        return Role == SessionRole.Offline && id == LocalId ? "Player" : $"Player {id}";
    }

    internal static Human? HumanOf(ushort id)
    {
        // Off the main thread this returns null without touching game objects.
        if (id == 0 || !MainThreadQueue.IsMain)
            return null;

        Human? human;
        // The local id maps to Player.Instance and other ids go through AvatarResolver. Any
        // exception gives null.
        if (id == LocalId)
        {
            try
            {
                human = Player.Instance;
            }
            catch
            {
                human = null;
            }
        }
        else
        {
            try
            {
                human = AvatarResolver?.Invoke(id);
            }
            catch
            {
                human = null;
            }
        }

        return human;
    }
}
