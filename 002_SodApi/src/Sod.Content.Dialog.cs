using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi;

public static partial class Sod
{
    public static partial class Content
    {
        /// <summary>One chosen dialog option, raised once per pick.</summary>
        public static SodEvent<DialogOptionChosenArgs> DialogOptionChosen
        {
            // This returns the event declared in Sod.Content with the DialogHooks callbacks.
            get => DialogOptionChosenEvent;
            // The value is discarded, so the event cannot be replaced from outside.
            set { }
        }

        /// <summary>Declare a dialog snippet.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModDialog Dialog(string id, LocalizedText text)
            => DialogRegistry.Declare(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id, text);

        /// <summary>Explicit-ModContext overload -- declares under the given mod's context instead
        /// of the calling assembly's; a null mod falls back to the calling assembly.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModDialog Dialog(ModContext mod, string id, LocalizedText text)
            => DialogRegistry.Declare(mod ?? ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id, text);

        /// <summary>Every declared dialog across mods.</summary>
        public static IReadOnlyList<ModDialog> Dialogs => DialogRegistry.Snapshot;
    }
}
