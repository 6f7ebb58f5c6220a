namespace SodApi;

/// <summary>
/// The save's city as a hash — the one input every city-shared stream builds on.
/// It reads the city's key while the world exists (
/// <see cref="CityData.Instance"/>.seed, the city name and footprint).
/// </summary>
/// <remarks>
/// A read made once the world is ready is cached: the value is fixed while a
/// save is loaded, and re-reading a managed field on hot paths is needless work.
/// <c>WorldReady</c> primes the cache and <c>WorldUnloadedEvent</c> drops it,
/// so a new save always re-reads.
/// </remarks>
internal static class RandomCity
    {
        /// <summary>
        /// <c>Sod.Random.Shared(key)</c>'s city component, or false while there
        /// is no city to derive from (main menu, or off the main thread). One
        /// cached read per save: see the class remarks.
        /// </summary>
        internal static bool TryCity(out ulong hash)
        {
            // A cached hash is served before the thread and phase checks, so once the world is
            // ready any thread gets it without touching the game's objects.
            lock (_lock)
            {
                if (_cached) { hash = _hash; return true; }
            }
            hash = 0UL;
            // With nothing cached, the game's city is read only on the main thread and only
            // outside startup and the main menu; every other caller gets false.
            if (!MainThreadQueue.IsMain || GameState.Phase == GamePhase.Startup || GameState.Phase == GamePhase.MainMenu) return false;
            string city = ReadCityKey();
            if (city == null) return false;
            hash = RngHash.Of(city);
            // A read made before WorldReady is returned but not cached, since the city may still
            // be building and its key could still change.
            if (GameState.WorldReady)
            {
                lock (_lock) { _hash = hash; _cached = true; }
            }
            return true;
        }

        /// <summary>The city's key string, or null. Never throws — this is a hot path.</summary>
        private static string ReadCityKey()
        {
            try
            {
                CityData city = CityData.Instance;
                if (city == null) return null;
                // An empty seed is "not known yet", never a real answer: take the
                // next call instead of hashing an empty key.
                string seed = city.seed;
                if (string.IsNullOrEmpty(seed)) return null;
                var size = city.citySize;
                // Size components are cast to int, which truncates: a footprint of 12.9 by 8.0
                // gives "12x8".
                return seed + "|" + city.cityName + "|" + (int)size.x + "x" + (int)size.y;
            }
            catch { return null; }
        }

        /// <summary>Drops the cached key: the next <see cref="TryCity"/> re-reads.</summary>
        internal static void Forget()
        {
            // Only the flag is cleared; the old _hash is never returned, because TryCity reads it
            // only while _cached is true.
            lock (_lock) _cached = false;
        }

        /// <summary>Re-reads the key and caches it: the city is fully built.</summary>
        internal static void Prime() { Forget(); TryCity(out _); }

        /// <summary>
        /// <c>Sod.Random.Shared(key)</c> — a stream shared by every player of the
        /// same city, distinct per mod, key and <paramref name="index"/>.
        /// Without a city it falls back to a fixed stand-in and warns once.
        /// </summary>
        internal static Rng Shared(ModContext mod, string key, long index)
        {
            if (!TryCity(out ulong city))
            {
                city = 0x4E6F43697479UL;     // "NoCity" in ASCII: the same stand-in always
                mod.Log.Once("random-nocity:" + key,
                    $"Sod.Random.Shared(\"{key}\") was used before a city was loaded"
                    + (MainThreadQueue.IsMain ? "" : " (or off the main thread before the world was ready)")
                    + ": this stream is the same for every city. Call it once Sod.Game.WorldReady has fired.");
            }
            // The parts are folded in a fixed order: city, mod id, key, index. The same key under
            // two mods gives two streams, and a negative index keeps its bits, so -1 becomes
            // ulong.MaxValue.
            return RngHash.FromHash(RngHash.Combine(RngHash.Combine(RngHash.Combine(city,
                                     RngHash.Of(mod.Id)), RngHash.Of(key)), (ulong)index));
        }

        private static readonly object _lock = new();
        // Valid only while a save is loaded: WorldReady and WorldUnloadedEvent
        // keep it so (RandomModule), and TryCity fills it from any read made
        // once the world is ready.
        private static ulong _hash;
        private static bool _cached;
    }
