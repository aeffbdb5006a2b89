/*
 * Turns one speed factor into time-scaling values and computes when a timed slowdown ends.
 */
using System;

namespace BradeVan.Core
{
    public struct TimeWarp
    {
        public const float FrameTimer = 0.2f;

        public float Speed;

        public float? Look;

        public float Animation;

        public float? TimeScale;

        public static TimeWarp Plan(float factor)
        {
            // NaN, zero or negative factors fall back to 1.
            if (float.IsNaN(factor) || factor <= 0f)
            {
                factor = 1f;
            }
            // At 1 or faster, Look and TimeScale stay null, while 0.5 sets both to 0.5.
            var idle = factor >= 1f;
            return new TimeWarp
            {
                Speed = factor,
                Look = idle ? (float?)null : factor,
                Animation = factor,
                TimeScale = idle ? (float?)null : factor,
            };
        }

        /// <summary>сдвиг времени окончания замедления в той же единице, что now</summary>
        public static float Extend(float until, float currentFactor, float now, float factor, int seconds)
        {
            var span = Math.Max(0, seconds);
            // A matching factor extends from the later of until and now, and a different one
            // restarts from now: until 10, now 8 and 5 seconds gives 15 or 13, and negative
            // seconds count as zero.
            if (!(Math.Abs(currentFactor - factor) < 0.0001f))
            {
                return now + span;
            }
            return Math.Max(until, now) + span;
        }
    }
}
