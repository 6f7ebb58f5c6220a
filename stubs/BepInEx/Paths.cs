// Stand-in for BepInEx.Paths: the game and BepInEx folders, set by whoever starts BepInEx.
using System.IO;
using System.Reflection;

namespace BepInEx
{
    public static class Paths
    {
        public static SemanticVersioning.Version BepInExVersion { get; } = SemanticVersioning.Version.Parse(
            typeof(Paths).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(Paths).Assembly.GetName().Version.ToString(3), true);

        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        /// <summary>
        /// Sets four folders only; BepInEx's own also sets executable, process name, managed, cache
        /// and patcher folders.
        /// </summary>
        public static void SetExecutablePath(string executablePath, string bepinRootPath = null)
        {
            GameRootPath = Path.GetDirectoryName(Path.GetFullPath(executablePath));
            BepInExRootPath = bepinRootPath ?? Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
