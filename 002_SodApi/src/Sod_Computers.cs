/*
 * Keeps the internal events for computer use, logins, opened apps and files, and turns a citizen's
 * passcode into a digit string.
 */
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using Il2CppSystem.Collections.Generic;

namespace SodApi;

public static partial class Sod
{
    public static partial class Computers
    {
        internal static readonly SodEvent<ComputerEventArgs> StartedUsingEvent = new("Computers.StartedUsing");
        internal static readonly SodEvent<ComputerEventArgs> StoppedUsingEvent = new("Computers.StoppedUsing");
        internal static readonly SodEvent<ComputerEventArgs> LoggedInEvent = new("Computers.LoggedIn");
        internal static readonly SodEvent<ComputerEventArgs> LoggedOutEvent = new("Computers.LoggedOut");
        internal static readonly SodEvent<ComputerEventArgs> AppOpenedEvent = new("Computers.AppOpened");
        internal static readonly SodEvent<ComputerFileEventArgs> FileOpenedEvent = new("Computers.FileOpened");
        internal static readonly SodEvent<ComputerFileFoundArgs> FileFoundEvent = new("Computers.FileFound");

        public static string? PasswordOf(CitizenRef account)
        {
            // Any exception while reading the native passcode is swallowed and reported as null.
            try
            {
                var p = account.Native?.passcode;
                Il2CppSystem.Collections.Generic.List<int>? digits = p?.GetDigits();
                // A missing account object, passcode or digit list, or an empty list, all give
                // null rather than an empty string.
                if (digits == null || digits.Count == 0) return null;
                var sb = new StringBuilder();
                // Digits are appended in list order without separators, so 1, 2, 3, 4 yield
                // "1234".
                foreach (int d in digits) sb.Append(d);
                return sb.ToString();
            }
            catch { return null; }
        }
    }
}
