/*
 * Audience is a small value type that names who should see a HUD message. HudService.Send uses
 * IncludesLocal to decide whether to draw a local copy, and uses Who and PlayerId to pick the
 * network target.
 */
using System;
using SodApi.Net.Abstractions;

namespace SodApi
{
    /// <summary>Which machines a HUD message is shown on.</summary>
    public readonly struct Audience : IEquatable<Audience>
    {
        internal enum Kind : byte { Local = 0, All = 1, Host = 2, Others = 3, Player = 4 }

        internal readonly Kind Who;
        internal readonly ushort PlayerId;

        Audience(Kind who, ushort player)
        {
            Who = who;
            PlayerId = player;
        }

        /// <summary>
        /// Kind.Local is 0 and PlayerId is 0, so default(Audience), including an unset optional
        /// parameter, compares equal to Local.
        /// </summary>
        public static Audience Local => default;
        public static Audience All => new Audience(Kind.All, 0);
        public static Audience Host => new Audience(Kind.Host, 0);
        public static Audience Others => new Audience(Kind.Others, 0);

        public static Audience Player(PlayerRef player) => new Audience(Kind.Player, player.Id);

        public static implicit operator Audience(PlayerRef player) => Player(player);

        /// <summary>
        /// For Kind.Others this is always false. For Kind.Player it is true only when the id is
        /// this machine's SessionState.LocalId.
        /// </summary>
        public bool IncludesLocal => Who switch
        {
            Kind.Local or Kind.All => true,
            Kind.Host => Sod.Session.IsAuthority,
            Kind.Player => PlayerId == SessionState.LocalId,
            _ => false,
        };

        public bool Equals(Audience o) => Who == o.Who && PlayerId == o.PlayerId;
        public override bool Equals(object obj) => obj is Audience a && Equals(a);
        /// <summary>
        /// The kind is packed above the 16-bit id, so two different audiences never collide. For
        /// example, Player #5 hashes to 4 &lt;&lt; 16 | 5 = 262149.
        /// </summary>
        public override int GetHashCode() => (byte)Who << 16 | PlayerId;

        public static bool operator ==(Audience a, Audience b) => a.Equals(b);
        public static bool operator !=(Audience a, Audience b) => !a.Equals(b);

        public override string ToString() => Who != Kind.Player ? Who.ToString() : $"Player #{PlayerId}";
    }
}
