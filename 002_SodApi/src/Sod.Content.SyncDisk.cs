/*
 * Lets a mod declare sync disks through SyncDiskRegistry and ask which disks players have
 * installed through SyncDiskTracker. SyncDiskTracker.EnsureActive is called before every player
 * query and is handed to each of the three change events. Missing and ForgetMissing work on
 * SyncDiskGuard, and IsAvailable/UnavailableReason report SyncDiskTracker.Failure.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi;

public static partial class Sod
{
    public static partial class Content
    {
        /// <summary>Declare a sync disk.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SyncDisk SyncDisk(string id, Action<SyncDiskBuilder> configure)
            => SyncDiskRegistry.Declare(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id, configure);

        /// <summary>Explicit-ModContext overload of SyncDisk - declares under the given mod; a null
        /// mod falls back to the calling assembly's.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SyncDisk SyncDisk(ModContext mod, string id, Action<SyncDiskBuilder> configure)
            => SyncDiskRegistry.Declare(mod ?? ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id,
                configure);

        /// <summary>Declared sync disks, installed disks per player and their events.</summary>
        public static class SyncDisks
        {
            /// <summary>
            /// Passing SyncDiskTracker.EnsureActive to the constructor ties each event to the same
            /// hook that the query methods below call directly.
            /// </summary>
            internal static readonly SodEvent<SyncDiskChangedArgs> InstalledEvent =
                new("SyncDisks.Installed", SyncDiskTracker.EnsureActive, null);
            internal static readonly SodEvent<SyncDiskChangedArgs> UpgradedEvent =
                new("SyncDisks.Upgraded", SyncDiskTracker.EnsureActive, null);
            internal static readonly SodEvent<SyncDiskChangedArgs> UninstalledEvent =
                new("SyncDisks.Uninstalled", SyncDiskTracker.EnsureActive, null);

            public static SodEvent<SyncDiskChangedArgs> Installed { get => InstalledEvent; set { } }

            public static SodEvent<SyncDiskChangedArgs> Upgraded { get => UpgradedEvent; set { } }

            public static SodEvent<SyncDiskChangedArgs> Uninstalled { get => UninstalledEvent; set { } }

            /// <summary>Every declared sync disk across mods.</summary>
            public static IReadOnlyList<SyncDisk> All => SyncDiskRegistry.All;

            /// <summary>Find a sync disk: the calling assembly's mod first, else any. Null when
            /// unknown.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static SyncDisk Find(string idOrPresetName)
            {
                // Null, empty or whitespace-only names return null without touching the registry.
                // Otherwise surrounding spaces are trimmed, so " a " is looked up as "a".
                if (string.IsNullOrWhiteSpace(idOrPresetName)) return null;
                string key = idOrPresetName.Trim();
                // The calling mod's own entry wins: if two mods both declare key a, each caller
                // gets its own. The unscoped lookup is tried only when the caller's mod has none.
                return SyncDiskRegistry.Find(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), key)
                    ?? SyncDiskRegistry.Find(key);
            }

            /// <summary>Disks the local player has installed.</summary>
            public static IReadOnlyList<InstalledSyncDisk> Local
            {
                get
                {
                    // Called on each read rather than once, the same as in Of and Has.
                    SyncDiskTracker.EnsureActive();
                    return SyncDiskTracker.Of(PlayerRef.Local);
                }
            }

            /// <summary>Disks <paramref name="player"/> has installed.</summary>
            public static IReadOnlyList<InstalledSyncDisk> Of(PlayerRef player)
            {
                SyncDiskTracker.EnsureActive();
                return SyncDiskTracker.Of(player);
            }

            /// <summary>True when <paramref name="player"/> has the disk <paramref name="presetName"/>
            /// installed.</summary>
            public static bool Has(PlayerRef player, string presetName)
            {
                SyncDiskTracker.EnsureActive();
                // A null or empty name yields false without calling PlayerEntry, though
                // EnsureActive has already run. Only PlayerEntry's bool result is used, and both
                // out values are discarded.
                return !string.IsNullOrEmpty(presetName)
                    && SyncDiskTracker.PlayerEntry(player, presetName, out _, out _);
            }

            public static IReadOnlyList<InstalledSyncDisk> Missing => SyncDiskGuard.Missing;

            /// <summary>
            /// Calls SyncDiskGuard.Forget, the same guard that Missing reads.
            /// </summary>
            public static void ForgetMissing() => SyncDiskGuard.Forget();

            public static IReadOnlyList<string> Shops => SyncDiskRegistry.Shops();

            /// <summary>
            /// IsAvailable and UnavailableReason read the same field, so IsAvailable is true
            /// exactly when UnavailableReason is null.
            /// </summary>
            public static bool IsAvailable => SyncDiskTracker.Failure == null;

            public static string UnavailableReason => SyncDiskTracker.Failure;
        }
    }
}
