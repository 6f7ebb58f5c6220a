using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes;

namespace SodApi;

public static partial class Sod
{
    /// <summary>
    /// Computer surfaces: usage and login events, loaded computers, apps and files.
    /// </summary>
    public static partial class Computers
    {
        /// <summary>A computer file occurrence was opened.</summary>
        public static SodEvent<ComputerFileEventArgs> FileOpened { get => FileOpenedEvent; set { } }

        /// <summary>A computer file was found.</summary>
        public static SodEvent<ComputerFileFoundArgs> FileFound { get => FileFoundEvent; set { } }

        /// <summary>Open <paramref name="file"/> on a specific computer.</summary>
        public static bool OpenFile(ComputerInfo computer, ModComputerFile file)
            => ComputerFiles.OpenOn(computer, file);

        /// <summary>Files declared for this computer.</summary>
        public static IReadOnlyList<ModComputerFile> FilesOn(ComputerInfo computer)
            => ComputerFiles.On(computer);

        /// <summary>A computer started being used.</summary>
        public static SodEvent<ComputerEventArgs> StartedUsing { get => StartedUsingEvent; set { } }
        /// <summary>A computer stopped being used.</summary>
        public static SodEvent<ComputerEventArgs> StoppedUsing { get => StoppedUsingEvent; set { } }
        /// <summary>A computer reached its logged-in state.</summary>
        public static SodEvent<ComputerEventArgs> LoggedIn { get => LoggedInEvent; set { } }
        /// <summary>A computer returned to logged-out state.</summary>
        public static SodEvent<ComputerEventArgs> LoggedOut { get => LoggedOutEvent; set { } }
        /// <summary>An app was opened on a computer.</summary>
        public static SodEvent<ComputerEventArgs> AppOpened { get => AppOpenedEvent; set { } }

        /// <summary>The computer the local player is using.</summary>
        public static ComputerInfo Current => ComputerEngine.Using;

        /// <summary>True while the local player is using a computer.</summary>
        public static bool IsUsing => ComputerEngine.Using != null;

        /// <summary>Live loaded computers.</summary>
        public static IReadOnlyList<ComputerInfo> Loaded => ComputerEngine.LoadedComputers();

        /// <summary>Live loaded computers at one address.</summary>
        public static IReadOnlyList<ComputerInfo> At(AddressRef address)
            => ComputerEngine.LoadedComputers().Where(c => c.Address == address).ToArray();

        /// <summary>
        /// The loaded computer handle a computer interactable drives, or null when it has none or
        /// the read fails.
        /// </summary>
        public static ComputerInfo Of(InteractableRef item)
        {
            // Any exception, including one from reading item.Native, returns null.
            try
            {
                Interactable i = item.Native;
                // A null interactable or a missing controller gives null before the computer is
                // read.
                ComputerController c = i?.controller != null ? i.controller.computer : null;
                return c != null ? ComputerEngine.Info(c) : null;
            }
            catch { return null; }
        }

        /// <summary>Every computer app mods declared.</summary>
        public static IReadOnlyList<ModComputerApp> Apps => ComputerEngine.All;

        /// <summary>
        /// Find a computer app: by id among the calling assembly's mod's apps first, else by preset
        /// name (case-insensitive). Null when unknown.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModComputerApp FindApp(string idOrPresetName)
        {
            // Null, empty or whitespace input returns null. The input is not trimmed here, so the
            // id must match exactly.
            if (string.IsNullOrWhiteSpace(idOrPresetName)) return null;
            // NoInlining on this method keeps GetCallingAssembly pointing at the real caller.
            var mod = ModRegistry.ForAssembly(Assembly.GetCallingAssembly());
            var apps = ComputerEngine.All;
            // The id match is case-sensitive and limited to the caller's mod. The preset match
            // ignores case and spans all mods. The first hit in ComputerEngine.All order wins.
            return apps.FirstOrDefault(a => a.Mod == mod && a.Id == idOrPresetName)
                ?? apps.FirstOrDefault(a => string.Equals(a.PresetName, idOrPresetName,
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Open an app on a computer.</summary>
        public static bool Open(ComputerInfo computer, string app) => ComputerEngine.Open(computer, app);

        /// <summary>
        /// Log an account into a computer, then switch a switched-on computer to its desktop app
        /// (or its login app when the account has no body). False when there is no live controller
        /// or the call fails.
        /// </summary>
        public static bool LogIn(ComputerInfo computer, CitizenRef account)
        {
            try
            {
                // A null computer or a computer with no live controller returns false before
                // anything changes.
                ComputerController c = computer?.Native;
                if (c == null) return false;
                Human h = account.Native;
                // Login happens whatever the state of sw0. If a later step throws, this call
                // returns false but the login may already have been applied.
                c.SetLoggedIn(h);
                InteractablePreset p = c.ic.interactable.preset;
                // The app switch happens only when sw0 is set.
                if (c.ic.interactable.sw0)
                    c.SetComputerApp(h != null ? p.desktopApp : p.logInApp, true);
                // True means the login call completed, and does not mean an app switch happened.
                return true;
            }
            catch { return false; }
        }
    }
}
