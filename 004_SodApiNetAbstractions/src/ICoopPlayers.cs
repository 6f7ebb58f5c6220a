using System;

namespace SodApi.Net.Abstractions
{
    /// <summary>
    /// Player-in-world affordances implemented by the provider layer and consumed by module code
    /// for visuals and chat.
    /// </summary>
    public interface ICoopPlayers
    {
        bool SetNameTagVisible(ushort player, bool visible);
        bool SetNameTagText(ushort player, string text, uint rgba);
        bool SetMapMarkerVisible(ushort player, bool visible);
        bool SetMapMarkerColor(ushort player, uint rgba);

        bool SetAvatarVisible(ushort player, bool visible);

        bool SendMessage(string text, ushort toPlayer);
        bool Kick(ushort player, string reason);
        int GetPing(ushort player);

        bool SetRoomTag(string text);

        bool SetBoardGroup(ushort player, int group);
        int GetBoardGroup(ushort player);
        /// <summary>
        /// Carries no payload. Handlers re-query GetBoardGroup for the players they track.
        /// </summary>
        event Action BoardGroupsChanged;

        /// <summary>
        /// Opaque platform identity for a player, as a string safe to use as a storage key.
        /// Null if unknown.
        /// </summary>
        string GetAccountId(ushort player) => null;
    }
}
