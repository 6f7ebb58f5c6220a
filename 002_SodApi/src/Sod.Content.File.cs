using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi;

public static partial class Sod
{
    public static partial class Content
    {
        /// <summary>Declare a targetable computer file. Open it programmatically with
        /// Sod.Computers.OpenFile(computer, file).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModComputerFile ComputerFile(string id, LocalizedText name,
            Action<ComputerFileBuilder> configure)
            => ComputerFiles.Declare(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id, name,
                configure);

        /// <summary>Explicit-ModContext overload: declarant = explicit mod when supplied, else the
        /// calling assembly's mod.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModComputerFile ComputerFile(ModContext mod, string id, LocalizedText name,
            Action<ComputerFileBuilder> configure)
            => ComputerFiles.Declare(mod ?? ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id, name,
                configure);

        /// <summary>Declare a computer app under an explicit ModContext - the declarant overrides
        /// the calling assembly; a null mod falls back to it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModComputerApp ComputerApp(ModContext mod, string id, LocalizedText name,
            Action<ComputerAppBuilder> configure)
            => ComputerEngine.Declare(mod ?? ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id, name,
                configure);
    }
}
