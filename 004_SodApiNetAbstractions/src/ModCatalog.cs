/*
 * Installed mod entries come from a settable delegate; Installed returns an empty list when no
 * delegate is set, when it returns null, or when it throws.
 */
using System;
using System.Collections.Generic;

namespace SodApi.Net.Abstractions
{
    public sealed class ModEntry
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public byte Coop { get; set; }
    }

    public static class ModCatalog
    {
        public static Func<IReadOnlyList<ModEntry>> Provider { get; set; }
        public static IReadOnlyList<ModEntry> Installed() { try { return Provider?.Invoke() ?? Array.Empty<ModEntry>(); } catch { return Array.Empty<ModEntry>(); } }
    }
}
