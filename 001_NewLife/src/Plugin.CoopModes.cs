using SodApi;

namespace NewLife
{
    public sealed partial class Plugin : SodPlugin<Plugin>
    {
        /// <summary>
        /// Everyone is listed first, so a field of this type left at its default reads as Everyone.
        /// </summary>
        public enum CoopSpending
        {
            Everyone,
            HostOnly,
        }

        /// <summary>
        /// OwnAgency is listed first, so each player has their own office and staff unless the host
        /// picks SharedAgency.
        /// </summary>
        public enum CoopMode
        {
            OwnAgency,
            SharedAgency,
        }
    }
}
