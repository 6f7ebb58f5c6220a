using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi;

public static partial class Sod
{
    /// <summary>The game's calendar, clock and simulation speed: reads, speed changes,
    /// time jumps, tick events and recurring schedules.</summary>
    public static class Time
    {
        // ---------------------------------------------------------- state

        /// <summary>Now — the save clock.</summary>
        public static GameDate Now => TimeTracker.ReadNow();

        /// <summary>Day start for today's date.</summary>
        public static GameDate Today => TimeTracker.ReadNow().Date;

        /// <summary>Clock hour 0–23.</summary>
        public static int Hour => TimeTracker.ReadNow().Hour;

        /// <summary>Clock minute 0–59.</summary>
        public static int Minute => TimeTracker.ReadNow().Minute;

        /// <summary>Normalized time of day.</summary>
        public static float TimeOfDay => TimeTracker.ReadTimeOfDay();

        /// <summary>True while the game is paused.</summary>
        public static bool IsPaused => TimeTracker.ReadPaused();

        /// <summary>True while the game's clock is running.</summary>
        public static bool IsClockRunning => TimeTracker.ReadClockRunning();

        /// <summary>True while a time jump is in progress.</summary>
        public static bool IsSpendingTime => TimeTracker.ReadSpendingTime();

        /// <summary>Current speed.</summary>
        public static GameSpeed Speed => TimeTracker.ReadSpeed();

        /// <summary>Game seconds per real second at the current speed.</summary>
        public static float Multiplier => TimeTracker.ReadMultiplier();

        /// <summary>Real seconds one game minute takes at the current speed.</summary>
        public static double RealSecondsPerGameMinute => TimeTracker.ReadRealSecondsPerMinute();

        // ---------------------------------------------------------- write

        /// <summary>Set the gameplay speed on behalf of the calling mod.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SetSpeed(GameSpeed speed) => TimeTracker.SetSpeed(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), speed);

        /// <summary>Jump time to <paramref name="when"/>.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool JumpTo(GameDate when) => TimeTracker.JumpTo(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), when);

        /// <summary>Skip a span forward through the same path as <see cref="JumpTo"/>.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Skip(GameSpan span) =>
            TimeTracker.JumpTo(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), TimeTracker.ReadNow() + span);

        // ---------------------------------------------------------- events

        /// <summary>The game's clock advanced one game minute.</summary>
        public static SodEvent<TimeTickArgs> MinuteChanged { get => MinuteChangedEvent; set { } }
        /// <summary>An hour boundary.</summary>
        public static SodEvent<TimeTickArgs> HourChanged { get => HourChangedEvent; set { } }
        /// <summary>A day boundary.</summary>
        public static SodEvent<TimeTickArgs> DayChanged { get => DayChangedEvent; set { } }
        /// <summary>A week boundary.</summary>
        public static SodEvent<TimeTickArgs> WeekChanged { get => WeekChangedEvent; set { } }
        /// <summary>A month boundary.</summary>
        public static SodEvent<TimeTickArgs> MonthChanged { get => MonthChangedEvent; set { } }
        /// <summary>A year boundary.</summary>
        public static SodEvent<TimeTickArgs> YearChanged { get => YearChangedEvent; set { } }

        /// <summary>A time jump completed.</summary>
        public static SodEvent<TimeJumpArgs> TimeJumped { get => TimeJumpedEvent; set { } }

        /// <summary>Time stopped.</summary>
        public static SodEvent<PauseArgs> Paused { get => PausedEvent; set { } }

        /// <summary>Time moved again after a pause.</summary>
        public static SodEvent<PauseArgs> Resumed { get => ResumedEvent; set { } }

        /// <summary>The speed changed.</summary>
        public static SodEvent<SpeedChangedArgs> SpeedChanged { get => SpeedChangedEvent; set { } }

        // ---------------------------------------------------------- scheduling

        /// <summary>Run <paramref name="handler"/> every <paramref name="interval"/> of game
        /// time until the returned subscription is disposed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Subscription Every(GameSpan interval, Action<TimeTickArgs> handler,
            Run run = Run.Authority) =>
            TimeTracker.AddEvery(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), interval, GameSpan.Zero, handler, run);

        /// <summary>Run <paramref name="handler"/> every <paramref name="interval"/> of game
        /// time, shifted by <paramref name="offset"/>.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Subscription Every(GameSpan interval, GameSpan offset,
            Action<TimeTickArgs> handler, Run run = Run.Authority) =>
            TimeTracker.AddEvery(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), interval, offset, handler, run);

        /// <summary>
        /// Each event gets TimeTracker.Ensure as a method group. That only builds a delegate, so
        /// initializing these fields never runs Ensure. The name follows the pattern
        /// "Time.&lt;property&gt;" of the public property that returns this same instance, so every
        /// subscriber shares one event object.
        /// </summary>
        internal static readonly SodEvent<TimeTickArgs> MinuteChangedEvent = new("Time.MinuteChanged", TimeTracker.Ensure, null);
        /// <summary>
        /// The hour, day, week, month and year events are built the same way, each with its own
        /// name and instance.
        /// </summary>
        internal static readonly SodEvent<TimeTickArgs> HourChangedEvent = new("Time.HourChanged", TimeTracker.Ensure, null);
        internal static readonly SodEvent<TimeTickArgs> DayChangedEvent = new("Time.DayChanged", TimeTracker.Ensure, null);
        internal static readonly SodEvent<TimeTickArgs> WeekChangedEvent = new("Time.WeekChanged", TimeTracker.Ensure, null);
        internal static readonly SodEvent<TimeTickArgs> MonthChangedEvent = new("Time.MonthChanged", TimeTracker.Ensure, null);
        internal static readonly SodEvent<TimeTickArgs> YearChangedEvent = new("Time.YearChanged", TimeTracker.Ensure, null);
        /// <summary>
        /// JumpTo and Skip both reach TimeTracker.JumpTo. This one jump event object belongs to the
        /// Time class, not to either method.
        /// </summary>
        internal static readonly SodEvent<TimeJumpArgs> TimeJumpedEvent = new("Time.TimeJumped", TimeTracker.Ensure, null);
        /// <summary>
        /// Paused and Resumed share the PauseArgs type but are separate instances, so a handler
        /// added to one is not on the other.
        /// </summary>
        internal static readonly SodEvent<PauseArgs> PausedEvent = new("Time.Paused", TimeTracker.Ensure, null);
        internal static readonly SodEvent<PauseArgs> ResumedEvent = new("Time.Resumed", TimeTracker.Ensure, null);
        internal static readonly SodEvent<SpeedChangedArgs> SpeedChangedEvent = new("Time.SpeedChanged", TimeTracker.Ensure, null);
    }
}
