// Stand-in for HarmonyX's extra members over Harmony (UnpatchSelf, Type.GetMergedFromType, Patches.ILManipulators, Patch.wrapTryCatch), handed on to Lib.Harmony.
using System;
using System.Collections.ObjectModel;

namespace HarmonyLib
{
    public static class HarmonyXExtras
    {
        private static readonly ReadOnlyCollection<Patch> NoPatches = new ReadOnlyCollection<Patch>(new Patch[0]);

        extension(Harmony harmony)
        {
            /// <summary>Removes every patch this instance's id applied.</summary>
            public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
        }

        extension(Type type)
        {
            /// <summary>The Harmony annotations of a patch class, merged into one.</summary>
            public HarmonyMethod GetMergedFromType() => HarmonyMethodExtensions.GetMergedFromType(type);
        }

        extension(Patches patches)
        {
            /// <summary>Lib.Harmony applies no IL manipulators, so a method never has one.</summary>
            public ReadOnlyCollection<Patch> ILManipulators => NoPatches;
        }

        extension(Patch patch)
        {
            /// <summary>Lib.Harmony never wraps a patch in a try/catch.</summary>
            public bool wrapTryCatch => false;
        }
    }
}
