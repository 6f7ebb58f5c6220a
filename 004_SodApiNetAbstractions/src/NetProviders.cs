using System;

namespace SodApi.Net.Abstractions
{
    /// <summary>
    /// Process-global provider registry. Modules consume one of these rather than holding a concrete provider type.
    /// </summary>
    public static class NetProviders
    {
        private static INetProvider _current;
        public static INetProvider Current => _current;

        /// <summary>
        /// Raised with null after Unregister, so handlers must accept null.
        /// </summary>
        public static event Action<INetProvider> Changed;

        public static void Register(INetProvider provider)
        {
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            // Replaces any provider already registered: the last registration wins.
            _current = provider;
            Changed?.Invoke(provider);
        }

        public static void Unregister(INetProvider provider)
        {
            // Only the provider currently registered can clear the slot, so a stale provider
            // unregistering late leaves its replacement in place.
            if (!ReferenceEquals(_current, provider)) return;
            _current = null;
            Changed?.Invoke(null);
        }
    }
}
