using System;
using System.Collections.Generic;

namespace SodApi;

/// <summary>
/// Trade hubs: events per committed trade and lookups of a hub's own
/// menu prices.
/// </summary>
public static partial class Sod
{
    public static partial class Economy
    {
        /// <summary>A buy at a hub was committed.</summary>
        public static SodEvent<ShopTradeArgs> Purchased { get => PurchasedEvent; set { } }

        /// <summary>A sell at a hub was committed.</summary>
        public static SodEvent<ShopTradeArgs> Sold { get => SoldEvent; set { } }

        /// <summary>
        /// One item's unit price at a hub's own menu
        /// (<see cref="Company.prices"/>), matched by preset name
        /// case-insensitively. -1 when the company is gone or the
        /// item is not on its menu.
        /// </summary>
        public static int PriceAt(CompanyRef shop, string item)
        {
            // Any exception while reading the company or its menu yields -1, the same as a missing
            // item.
            try
            {
                Company? c = shop.Native;
                if (c?.prices == null) return -1;
                // The first entry matching case-insensitively wins. Presets whose names differ
                // only by case cannot be told apart here.
                foreach (var kv in c.prices)
                    if (kv.Key != null && string.Equals(kv.Key.name, item, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// A hub's whole menu: preset name to unit price. Reading only.
        /// </summary>
        public static IReadOnlyDictionary<string, int> Assortment(CompanyRef shop)
        {
            // The case-insensitive comparer merges names that differ only by case. The last one
            // enumerated keeps its price.
            var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Company? c = shop.Native;
                if (c?.prices != null)
                    foreach (var kv in c.prices)
                        if (kv.Key != null) d[kv.Key.name] = kv.Value;
            }
            catch { }
            // On failure the dictionary holds whatever was copied before the exception.
            return d;
        }
    }
}
