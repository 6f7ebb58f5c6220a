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
    }
}
