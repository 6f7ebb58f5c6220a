using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi;

public static partial class Sod
{
    public static partial class Content
    {
        /// <summary>Declare an item action.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModAction Action(string id, LocalizedText label)
            => ActionRegistry.Declare(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id, label);

        /// <summary>Explicit-ModContext overload -- declares under the given mod's context instead
        /// of the calling assembly's; a null mod falls back to the calling assembly.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModAction Action(ModContext mod, string id, LocalizedText label)
            => ActionRegistry.Declare(mod ?? ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id, label);

        /// <summary>Every declared item action across mods.</summary>
        public static IReadOnlyList<ModAction> Actions => ActionRegistry.Snapshot;
    }
}
