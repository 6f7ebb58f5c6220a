// Stand-in for UnityEngine's CoreModule/InputLegacyModule statics: Application (with the log callback), Time, Input,
// KeyCode, Cursor, Screen, SystemInfo, Resources, TextAsset, AnimationCurve, and the plain enums the callers name.
using System;
using System.Diagnostics;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's engine statics with plain managed state: values Unity reads from the
    /// running player start here as fixed, settable values, and Time moves only when Advance is
    /// called.
    /// </summary>
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public sealed class Application
    {
        // An IL2CPP delegate made from a managed one; += and -= combine as delegates do.
        public sealed class LogCallback : Il2CppSystem.Object
        {
            private readonly Action<string, string, LogType> _invoke;
            public LogCallback(Action<string, string, LogType> invoke) { _invoke = invoke; }
            public void Invoke(string condition, string stackTrace, LogType type) => _invoke(condition, stackTrace, type);
            public static implicit operator LogCallback(Action<string, string, LogType> invoke) => invoke == null ? null : new LogCallback(invoke);
            public static LogCallback operator +(LogCallback a, LogCallback b) => a is null ? b : b is null ? a : new LogCallback(a._invoke + b._invoke);
            public static LogCallback operator -(LogCallback a, LogCallback b)
            {
                if (a is null || b is null) return a;
                var rest = a._invoke - b._invoke;
                return rest == null ? null : new LogCallback(rest);
            }
        }

        /// <summary>
        /// A settable property rather than Unity's event, so assigning with = replaces every
        /// handler.
        /// </summary>
        public static LogCallback logMessageReceived { get; set; }
        public static Il2CppSystem.Action quitting { get; set; }

        /// <summary>
        /// Fixed starting strings, not values read from a built player as in Unity.
        /// </summary>
        public static string version { get; set; } = "1.0";
        public static string unityVersion { get; set; } = "2021.3.0f1";
        public static string buildGUID { get; set; } = "";
        /// <summary>
        /// Lies under the system temp folder rather than Unity's per-company, per-product folder.
        /// </summary>
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "UnityStandIn");
        public static string consoleLogPath { get; set; } = "";

        // Sends one log line to logMessageReceived, as Unity does for each logged message.
        public static void CallLogCallback(string logString, string stackTrace, LogType type, bool invokedOnMainThread)
            => logMessageReceived?.Invoke(logString, stackTrace, type);
    }

    public sealed class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Counts from the first use of Time, not from process start as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;

        /// <summary>
        /// No frame loop drives this, and deltaTime has no maximumDeltaTime cap as in Unity;
        /// Advance(0.02f) at timeScale 0.5 adds 0.01 to time.
        /// </summary>
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    public sealed class Input
    {
        public static bool GetKey(KeyCode key) => StandIn.Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => StandIn.Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => StandIn.Up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool anyKeyDown => StandIn.Down.Count > 0;
        public static string inputString { get; set; } = "";
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32, Exclaim = 33,
        DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271,
        KeypadEquals = 272, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278,
        End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305,
        LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310,
        LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317,
        Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public sealed class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public sealed class Screen
    {
        /// <summary>
        /// Fixed 1920x1080 that follows no window, unlike Unity.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public sealed class SystemInfo
    {
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>
        /// Gives the process architecture name, where Unity gives the CPU model.
        /// </summary>
        public static string processorType => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsMemorySize => 0;
    }

    public sealed class Resources
    {
        // Every live object of the type, also those on inactive GameObjects.
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => StandIn.Array(StandIn.Live<T>(true));
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
            => StandIn.Live<Object>(true).FindAll(o => StandIn.Is(o, type)).ToArray();
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public TextAsset(IntPtr pointer) : base(pointer) { }
        public string text { get; private set; }
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public class AnimationCurve : Il2CppSystem.Object
    {
        private readonly Keyframe[] _keys;
        public AnimationCurve(params Keyframe[] keys) { _keys = (Keyframe[])keys.Clone(); System.Array.Sort(_keys, (a, b) => a.time.CompareTo(b.time)); }

        // Cubic Hermite between the keys around time; the end values outside them.
        public float Evaluate(float time)
        {
            // Only clamping at the ends exists; there is no preWrapMode, postWrapMode or tangent
            // weighting as in Unity.
            if (_keys.Length == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            if (time >= _keys[^1].time) return _keys[^1].value;
            int i = 1;
            while (_keys[i].time < time) i++;
            Keyframe a = _keys[i - 1], b = _keys[i];
            float dt = b.time - a.time, t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * dt * a.outTangent + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }
    }
}
