using System.Collections.Generic;

namespace SodApi;

public static partial class Sod
{
    /// <summary>The "." debug console.</summary>
    public static class Commands
    {
        /// <summary>Every command mods registered.</summary>
        public static IReadOnlyList<ModCommand> All => CommandEngine.All();

        /// <summary>Submit one raw console line, as if typed after the dot.</summary>
        public static void Run(string line) => CommandEngine.Execute(line);

        /// <summary>Append the resolved text to the console transcript.</summary>
        public static void Print(LocalizedText text) => CommandEngine.Print(text?.Resolve() ?? "", false);

        /// <summary>Show and focus the console.</summary>
        public static void Open() => CommandEngine.Open();

        /// <summary>Hide the console.</summary>
        public static void Close() => CommandEngine.Close();

        /// <summary>True while the command console is open.</summary>
        public static bool IsOpen => CommandEngine.IsOpen;
    }
}
