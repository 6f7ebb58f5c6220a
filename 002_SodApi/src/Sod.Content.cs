using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi;

public static partial class Sod
{
    public static partial class Content
    {
        /// <summary>
        /// This is the only Content event built with callbacks. DialogHooks.AcquireEvent and
        /// ReleaseEvent are passed in the two slots that the other events mostly leave null.
        /// </summary>
        internal static readonly SodEvent<DialogOptionChosenArgs> DialogOptionChosenEvent =
            new("Content.DialogOptionChosen", DialogHooks.AcquireEvent, DialogHooks.ReleaseEvent);

        /// <summary>Declare a computer app owned by the calling assembly's mod.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModComputerApp ComputerApp(string id, LocalizedText name,
            Action<ComputerAppBuilder> configure)
            => ComputerEngine.Declare(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id, name, configure);

        /// <summary>Declare a computer OS shell: an ordinary computer app whose icon is hidden and
        /// which replaces the boot, login and desktop screens before <paramref name="configure"/>
        /// runs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModComputerApp ComputerOS(string id, LocalizedText name, Action<ComputerAppBuilder> configure)
            => ComputerEngine.Declare(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id, name,
                b => { b.HideIcon().Replace(ComputerScreenKind.Boot, ComputerScreenKind.Login,
                           ComputerScreenKind.Desktop);
                       // The mod's configure runs after HideIcon and Replace, so it sees those
                       // settings and can change them. A null configure keeps just the shell
                       // setup.
                       configure?.Invoke(b); });

        /// <summary>Declare a shell owned by an explicit ModContext rather than the calling
        /// assembly's mod; a null mod falls back to the calling assembly.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModComputerApp ComputerOS(ModContext mod, string id, LocalizedText name,
            Action<ComputerAppBuilder> configure)
            => ComputerEngine.Declare(mod ?? ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id, name,
                b => { b.HideIcon().Replace(ComputerScreenKind.Boot, ComputerScreenKind.Login,
                           ComputerScreenKind.Desktop);
                       // This has the same order as the other overload: shell setup first, then
                       // the optional configure.
                       configure?.Invoke(b); });
    }
}
