using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi;

public static partial class Sod
{
    public static partial class Content
    {
        /// <summary>Declare a placeable interactable item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModItem Item(string id, LocalizedText name, Action<ItemBuilder> configure)
            => ItemRegistry.Declare(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id, name, configure);

        /// <summary>Explicit-ModContext overload -- declares under the given mod's context instead
        /// of the calling assembly's; a null mod falls back to the calling assembly.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModItem Item(ModContext mod, string id, LocalizedText name, Action<ItemBuilder> configure)
            => ItemRegistry.Declare(mod ?? ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id, name,
                configure);

        /// <summary>Declared items, per-mod item data and item events.</summary>
        public static class Items
        {
            /// <summary>
            /// DataChanged is built with no callbacks.
            /// </summary>
            internal static readonly SodEvent<ItemDataChangedArgs> DataChangedEvent =
                new("Items.DataChanged", null, null);
            /// <summary>
            /// Consumed passes ItemEvents.EnsureConsume in the first callback slot and null in the
            /// second.
            /// </summary>
            internal static readonly SodEvent<ItemEventArgs> ConsumedEvent =
                new("Items.Consumed", ItemEvents.EnsureConsume, null);

            /// <summary>The calling mod's data on <paramref name="item"/>.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static ItemData Data(InteractableRef item)
                => new(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), item.Id);

            /// <summary>The calling mod's data on <paramref name="item"/>.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static ItemData Data(Interactable item)
                => new(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), item is not null ? item.id : -1);

            /// <summary>Ids of the items the calling mod holds data on.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static IReadOnlyList<int> WithData()
                => ItemDataEngine.ItemsOf(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()));

            /// <summary>
            /// The setter discards its value, and the getter always returns the shared event.
            /// </summary>
            public static SodEvent<ItemDataChangedArgs> DataChanged { get => DataChangedEvent; set { } }

            public static SodEvent<ItemEventArgs> Consumed { get => ConsumedEvent; set { } }

            /// <summary>Every declared item across mods.</summary>
            public static IReadOnlyList<ModItem> All => ItemRegistry.All;

            /// <summary>Find an item: the calling assembly's mod first, else any. Null when
            /// unknown.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static ModItem Find(string idOrPresetName)
            {
                // Null, empty or whitespace input returns null without any lookup.
                if (string.IsNullOrWhiteSpace(idOrPresetName)) return null;
                // Input is trimmed before both lookups.
                string key = idOrPresetName.Trim();
                // The calling assembly's mod comes first, then any mod. NoInlining keeps
                // GetCallingAssembly pointing at the real caller.
                return ItemRegistry.Find(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), key)
                    ?? ItemRegistry.Find(key);
            }

            /// <summary>The declared item behind <paramref name="item"/>, or null.</summary>
            public static ModItem Of(Interactable item) => ItemRegistry.Of(item);

            /// <summary>The declared item behind <paramref name="item"/>, or null.</summary>
            public static ModItem Of(InteractableRef item) => ItemRegistry.Of(item.Native);

            public static IReadOnlyList<string> Shops => ItemShopStock.Shops();

            public static IReadOnlyList<string> Missing => ItemGuard.Missing;

            /// <summary>
            /// Availability depends only on ItemGuard.Failure.
            /// </summary>
            public static bool IsAvailable => ItemGuard.Failure == null;

            /// <summary>
            /// This is null exactly when IsAvailable is true.
            /// </summary>
            public static string UnavailableReason => ItemGuard.Failure;
        }
    }
}
