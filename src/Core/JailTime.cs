using System;

namespace BradeVan.Core
{
    // Jail clock: a sentence that runs until a point in time, extended by further
    // commands, shortened or freed on request.
    public sealed class JailTime
    {
        // Effectively permanent.
        public const double CapSeconds = 1e15;

        // NaN when nobody is serving.
        public double Until { get; private set; } = double.NaN;
        public double Span { get; private set; }

        public bool Active(double now) { return !double.IsNaN(Until) && now < Until; }
        public double Left(double now) { return Active(now) ? Until - now : 0d; }
        /// <summary>
        /// Ceiling, so 0.2 s left shows as 1.
        /// </summary>
        public int SecondsLeft(double now) { return (int)Math.Min(int.MaxValue, Math.Ceiling(Left(now))); }

        // Seconds on top of whatever is already served, capped at CapSeconds from now.
        // A jail that was already running is extended, not restarted — the sentence is
        // not reset by a second command.
        public bool Add(double now, double seconds)
        {
            // True only when a new sentence started. Extending an active one, or invalid input,
            // returns false.
            if (seconds <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) return false;
            bool fresh = !Active(now);
            // Example: now 100, Until 160, +30 gives 190. When expired, it gives 130.
            double start = fresh ? now : Until;
            Until = Math.Min(now + CapSeconds, start + seconds);
            // On extension, Span grows to the time remaining and never shrinks. Example: Span 60,
            // now 100, Until 190 gives 90.
            Span = fresh ? Until - now : Math.Max(Span, Until - now);
            return fresh;
        }

        // Shorter sentence, released now if it runs out.
        public bool Shorten(double now, double seconds)
        {
            if (!Active(now)) return false;
            // Negative input counts as 0, so this never lengthens a sentence. True only when it
            // releases.
            Until -= Math.Max(0d, seconds);
            if (Until <= now) { Until = double.NaN; return true; }
            return false;
        }

        // Stop serving.
        public void Free() { Until = double.NaN; }

        // Distance from the point a body was put in: horizontally beyond Reach or
        // vertically beyond ReachUp counts as an escape.
        public const float Reach = 2.2f;
        public const float ReachUp = 2.5f;
        public static bool Escaped(float dx, float dy, float dz)
        {
            // Squared horizontal distance avoids a root: a cylinder Reach wide and ReachUp tall
            // either way.
            return dx * dx + dz * dz > Reach * Reach || Math.Abs(dy) > ReachUp;
        }

        // A readable duration instead of the raw number of seconds.
        public static string Label(long seconds)
        {
            if (seconds < 0) seconds = 0;
            if (seconds < 60) return seconds + " sn";
            // Shows only the two largest units. Example: 125 gives "2 dk 5 sn", 3725 gives "1 sa 2
            // dk".
            if (seconds < 3600) return (seconds / 60) + " dk" + (seconds % 60 > 0 ? " " + (seconds % 60) + " sn" : "");
            if (seconds < 86400) return (seconds / 3600) + " sa" + (seconds % 3600 / 60 > 0 ? " " + (seconds % 3600 / 60) + " dk" : "");
            return (seconds / 86400) + " gün" + (seconds % 86400 / 3600 > 0 ? " " + (seconds % 86400 / 3600) + " sa" : "");
        }

        // m:ss beneath an hour, h:mm:ss beneath a day, and a day count in front beyond
        // that. The day prefix is a count, not a colon group.
        public static string Clock(long seconds)
        {
            if (seconds < 0) seconds = 0;
            var days = seconds / 86400;
            var r = seconds % 86400;
            // The hour group appears from one hour on, and always once there are days.
            var tail = r >= 3600 || days > 0
                ? string.Format("{0}:{1:00}:{2:00}", r / 3600, r % 3600 / 60, r % 60)
                : string.Format("{0}:{1:00}", r / 60, r % 60);
            // The unpadded hour is swapped for two digits. Example: 90061 gives "1 gün 01:01:01".
            return days > 0 ? days + " gün " + (r / 3600).ToString("00") + tail.Substring(tail.IndexOf(':')) : tail;
        }

        // Chat commands: "/hapis [dk]" grants time, "/hapiskurtar [dk]" subtracts it, a
        // bare "/hapiskurtar" is an immediate release. Kind and minutes as a pure
        // function so the parse is tested once.
        public static (string leaf, int minutes)? ParseChat(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            var s = line.Trim();
            string leaf, arg;
            // Tested before "/hapis", which it also starts with. The Substring lengths 12 and 6
            // are the prefix lengths.
            if (s.StartsWith("/hapiskurtar", StringComparison.OrdinalIgnoreCase))
            {
                leaf = "hapis_kisalt";
                arg = s.Substring(12).Trim();
            }
            else if (s.StartsWith("/hapis", StringComparison.OrdinalIgnoreCase))
            {
                leaf = "hapis";
                arg = s.Substring(6).Trim();
            }
            else return null;
            // A bare "/hapiskurtar" gives ("hapis_kurtar", 1). A bare "/hapis" gives null.
            if (arg.Length == 0) return leaf == "hapis_kisalt" ? ("hapis_kurtar", 1) : ((string, int)?)null;
            // Dots and spaces are removed, so "1.000" reads as 1000. Non-positive numbers give
            // null.
            if (long.TryParse(arg.Replace(".", "").Replace(" ", ""), out var m) && m > 0)
                return (leaf, (int)Math.Min(int.MaxValue, m));
            return null;
        }

        /// <summary>
        /// The 9e15 bound keeps the long conversion in range; CapSeconds sits under it.
        /// </summary>
        public long SecondsLeftLong(double now) { return (long)Math.Ceiling(Math.Min(Left(now), 9e15)); }
    }

    // Where to put the body back when the jail command arrives again: the kept
    // position while the cell is open or while the player is still inside it,
    // otherwise the current one.
    public static class JailReturn
    {
        // Radius around the cell that counts as inside.
        public const float InsideCell = 3.5f;

        public static float[] Choose(float[] current, float[] cell, float[] kept, bool cellOpen)
        {
            // While the cell is open, the kept position wins wherever the player is. The result
            // may be null when current is.
            if (kept != null && cellOpen) return kept;
            if (kept != null && current != null && cell != null && Dist(current, cell) < InsideCell) return kept;
            return current;
        }

        static float Dist(float[] a, float[] b)
        {
            float dx = a[0] - b[0], dy = a[1] - b[1], dz = a[2] - b[2];
            // Full 3D distance, height included.
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    // Timing rules around a jailing: ending it when the host falls silent, dropping
    // the bars after release, and moving a released player again who is still at
    // the cell.
    public static class JailSafety
    {
        // Seconds without a word from the host before the sentence ends.
        public const double HostSilent = 4d;

        // The bars take a moment after the release before they are dropped.
        public const double BarsGrace = 2d;

        // How long after a release to check again, and how many times.
        public const double RecheckAfter = 2d;
        public const int MaxRechecks = 3;

        public static bool EndOnSilence(bool jailed, double now, double lastWord)
        {
            // Exactly HostSilent seconds of silence already ends the sentence.
            return jailed && now - lastWord >= HostSilent;
        }

        public static bool DropBars(bool barsUp, bool jailed, double now, double since)
        {
            return barsUp && !jailed && now - since >= BarsGrace;
        }

        public static bool MoveAgain(float distanceToCell, bool jailedAgain, double sinceRelease, int tries)
        {
            // All four must hold, so a released player is moved at most MaxRechecks times.
            return !jailedAgain && tries < MaxRechecks && sinceRelease >= RecheckAfter && distanceToCell < JailReturn.InsideCell;
        }
    }

    // The iron bars in front of the door, as pure geometry.
    public static class JailLayout
    {
        // Distance kept in front of the back wall.
        public const float FromWall = 0.7f;

        // The bar plane ahead of the player.
        public const float BarsAhead = 1.1f;

        // Centre-to-centre spacing and thickness of the bars.
        public const float BarSpacing = 0.16f;
        public const float BarThickness = 0.035f;

        // Doorway size used when it could not be measured, and its limits.
        public const float DefaultHalfWidth = 1.3f, MaxHalfWidth = 2.5f;
        public const float DefaultHeight = 2.4f, MaxHeight = 3.2f;

        // Where the cell's back ends, FromWall in front of the measured back wall.
        // 0 means "could not be measured".
        public static float CellBack(float backWall)
        {
            // NaN, or a wall no farther than FromWall, gives 0.
            return !float.IsNaN(backWall) && backWall > FromWall ? backWall - FromWall : 0f;
        }

        // Half the doorway from its two measured jamb distances, each capped at
        // MaxHalfWidth and never below 0.6.
        public static float HalfWidth(float left, float right)
        {
            float a = float.IsNaN(left) ? DefaultHalfWidth : Math.Min(left, MaxHalfWidth);
            float b = float.IsNaN(right) ? DefaultHalfWidth : Math.Min(right, MaxHalfWidth);
            // Example: left 1.0, right 3.0 (capped to 2.5) gives 1.75. A NaN side uses the
            // default.
            return Math.Max(0.6f, (a + b) / 2f);
        }

        // How far along the wall the opening's middle sits, in metres to the player's
        // right.
        public static float Shift(float left, float right)
        {
            if (float.IsNaN(left) || float.IsNaN(right)) return 0f;
            // Example: left 1, right 2 gives 0.5 m to the right. Either side unknown gives 0.
            return (Math.Min(right, MaxHalfWidth) - Math.Min(left, MaxHalfWidth)) / 2f;
        }

        public static float Height(float ceiling)
        {
            // Clamped to 1.2..3.2 m.
            return float.IsNaN(ceiling) ? DefaultHeight : Math.Max(1.2f, Math.Min(MaxHeight, ceiling));
        }

        // Evenly spread offsets across the width, at least two, about BarSpacing apart.
        public static System.Collections.Generic.List<float> BarOffsets(float width)
        {
            var offsets = new System.Collections.Generic.List<float>();
            if (width <= 0 || float.IsNaN(width)) return offsets;
            // Example: width 2.6 gives 2.6/0.16 = 16.25, rounded to 16, plus 1 = 17 bars, 0.1625
            // apart. The outermost bars sit on the edges.
            int count = Math.Max(2, (int)Math.Round(width / BarSpacing) + 1);
            for (int i = 0; i < count; i++) offsets.Add(-width / 2f + width * i / (count - 1));
            return offsets;
        }
    }
}
