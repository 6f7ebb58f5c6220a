namespace SodApi;

public static partial class Sod
{
    /// <summary>Screen facades: overlays rendered on the game's camera.</summary>
    public static partial class Screen
    {
        /// <summary>A letterbox band at the top and bottom edges: <c>height</c> is the
        /// fraction of each band; it holds for <c>seconds</c> and fades over
        /// <c>fade</c>.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static ScreenEffect Letterbox(float height = 0.12f, float seconds = 0, float fade = 0.5f) => ScreenEngine.Add(Caller(System.Reflection.Assembly.GetCallingAssembly()), ScreenEffect.Type.Letterbox, height, default, fade, ScreenEngine.HoldOf(seconds), fade);

        /// <summary>A staged sequence of overlays owned by the calling mod.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static ScreenSequence Sequence() => new ScreenSequence(Caller(System.Reflection.Assembly.GetCallingAssembly()));

        /// <summary>Stop every screen effect the calling mod started, fading over
        /// <c>fade</c> seconds.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void StopAll(float fade = 0.25f)
        {
            // The assembly is read here, in a method marked NoInlining, so GetCallingAssembly
            // names the mod that called StopAll and not a method this body was inlined into. Only
            // that mod's effects stop; other mods' overlays keep running.
            ScreenEngine.StopMod(Caller(System.Reflection.Assembly.GetCallingAssembly()), fade);
        }

        /// <summary>True while a mod overlay is fading.</summary>
        public static bool IsFaded => ScreenEngine.Fading;

        /// <summary>True if the shared screen patch is available, so screen overlays
        /// actually render.</summary>
        public static bool IsAvailable => ScreenEngine.PatchOk;
    }
}
