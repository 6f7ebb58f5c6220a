/*
 * Holds a one-time snapshot of Unity application and hardware details in static fields for
 * diagnostics, filled in by Capture. Until Capture runs, the strings keep their placeholders ("?"
 * or empty) and the numbers stay zero.
 */
using UnityEngine;

namespace SodApi
{
    internal static class DiagEnv
    {
        internal static string ConsoleLogPath = "";
        internal static string PersistentDataPath = "";
        internal static string AppVersion = "?";
        internal static string UnityVersion = "?";
        internal static string BuildGuid = "?";
        internal static string Os = "?";
        internal static string Cpu = "?";
        internal static string Gpu = "?";
        internal static int RamMb;
        internal static int VramMb;
        internal static int CpuCount;

        private static bool _captured;

        // Must run on the main thread.
        internal static void Capture()
        {
            // A call off the main thread returns without setting _captured, so a later main-thread
            // call can still take the snapshot.
            if (_captured || !MainThreadQueue.IsMain) return;
            _captured = true;

            // Each read has its own try, so a property that throws leaves only its own field at
            // the placeholder.
            try { ConsoleLogPath = Application.consoleLogPath ?? ""; }
            catch { }

            try { PersistentDataPath = Application.persistentDataPath ?? ""; }
            catch { }

            try { AppVersion = Application.version; }
            catch { }

            try { UnityVersion = Application.unityVersion; }
            catch { }

            try { BuildGuid = Application.buildGUID; }
            catch { }

            try { Os = SystemInfo.operatingSystem; }
            catch { }

            // Cpu and CpuCount share one try, so if processorType throws, CpuCount stays 0; Gpu
            // and VramMb below are paired the same way.
            try
            {
                Cpu = SystemInfo.processorType;
                CpuCount = SystemInfo.processorCount;
            }
            catch { }

            try
            {
                Gpu = SystemInfo.graphicsDeviceName;
                VramMb = SystemInfo.graphicsMemorySize;
            }
            catch { }

            try { RamMb = SystemInfo.systemMemorySize; }
            catch { }
        }
    }
}
