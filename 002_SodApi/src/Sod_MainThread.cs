using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BepInEx.Logging;

namespace SodApi;

/// <summary>
/// Thread routing. Nearly everything in the game requires the main
/// thread.
/// </summary>
public static partial class Sod
{
    public static class MainThread
    {
        public static bool IsCurrent => MainThreadQueue.IsMain;

        /// <summary>
        /// NoInlining is needed so that GetCallingAssembly names the mod that called this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Post(Action action)
        {
            if (action == null) return;
            MainThreadQueue.Post(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), action);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Run(Action action)
        {
            if (action == null) return;
            ModContext mod = ModRegistry.ForAssembly(Assembly.GetCallingAssembly());
            // On the main thread the action runs synchronously before Run returns. Otherwise it is
            // only queued and runs later.
            if (MainThreadQueue.IsMain)
                mod.OneShotSite("MainThread.Run").Invoke(action);
            else
                MainThreadQueue.Post(mod, action);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Assert(string what)
        {
            // The warning is logged once per distinct "what" text for the calling mod, not on
            // every off-thread call.
            if (MainThreadQueue.IsMain) return true;
            ModRegistry.ForAssembly(Assembly.GetCallingAssembly()).Log.Once(
                "offthread:" + what,
                what + " was called off the main thread; Unity and game objects may only be used on the main thread.",
                LogLevel.Warning);
            return false;
        }
    }

    /// <summary>
    /// Off-thread work: game math, file reads, serialization, anything
    /// heavy. The worker attaches to the Il2Cpp runtime automatically so
    /// game types remain usable; an exception is logged for the calling
    /// mod and the task still faults for whoever awaits it.
    /// </summary>
    public static class Background
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task Run(Action work)
        {
            ModContext mod = ModRegistry.ForAssembly(Assembly.GetCallingAssembly());
            return Task.Run(() =>
            {
                // The Il2Cpp attachment is disposed when the work ends, whether it returns or
                // throws.
                using var il2cpp = new Il2CppThreadScope();
                try { work(); }
                catch (Exception ex) { mod.Log.Exception(ex, "Background task"); throw; }
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task<T> Run<T>(Func<T> work)
        {
            ModContext mod = ModRegistry.ForAssembly(Assembly.GetCallingAssembly());
            return Task.Run(() =>
            {
                using var il2cpp = new Il2CppThreadScope();
                try { return work(); }
                catch (Exception ex) { mod.Log.Exception(ex, "Background task"); throw; }
            });
        }

        /// <summary>
        /// The caller owns the returned scope and must dispose it on the same thread that created
        /// it.
        /// </summary>
        public static IDisposable AttachThread() => new Il2CppThreadScope();
    }
}
