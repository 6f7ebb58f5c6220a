using System.Collections.Generic;

namespace SodApi;

public static partial class Sod
{
    /// <summary>TV channels and programmes.</summary>
    public static class Tv
    {
        /// <summary>All channels.</summary>
        public static IReadOnlyList<TvChannel> Channels => TvEngine.ChannelList();

        /// <summary>Every programme.</summary>
        public static IReadOnlyList<TvProgramme> Programmes => TvEngine.All();

        /// <summary>True if the TV engine is available.</summary>
        public static bool IsAvailable => TvEngine.Available;

        /// <summary>True if mods can feed text cards to TV screens.</summary>
        public static bool HasTextCards => SodApi.TvCard.Works;
    }
}
