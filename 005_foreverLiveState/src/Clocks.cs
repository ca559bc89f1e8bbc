/*
 * Two clocks behind ITechnicalClock: a shared system clock whose monotonic time comes from a
 * stopwatch started at construction, and a manual clock that moves only through explicit calls.
 */
using System;
using System.Diagnostics;

namespace forever.LiveState
{
    public sealed class SystemTechnicalClock : ITechnicalClock
    {
        public static readonly SystemTechnicalClock Instance = new SystemTechnicalClock();
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        private SystemTechnicalClock() { }
        public TimeSpan Monotonic => stopwatch.Elapsed;
        public DateTime UtcNow => DateTime.UtcNow;
    }

    public sealed class ManualTechnicalClock : ITechnicalClock
    {
        private TimeSpan monotonic;
        private DateTime utc;

        public ManualTechnicalClock(DateTime utcStart)
        {
            utc = DateTime.SpecifyKind(utcStart, DateTimeKind.Utc);
        }

        public TimeSpan Monotonic => monotonic;
        public DateTime UtcNow => utc;
        /// <summary>
        /// Moves monotonic and wall time together by the same non-negative delta.
        /// </summary>
        public void Advance(TimeSpan delta)
        {
            if (delta < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(delta));
            monotonic += delta;
            utc += delta;
        }
        /// <summary>
        /// Changes only the wall clock, so it can diverge from monotonic time.
        /// </summary>
        public void SetWallClock(DateTime newUtc) => utc = DateTime.SpecifyKind(newUtc, DateTimeKind.Utc);
    }
}
