namespace BradeVan.Core
{
    // A per-agent watch that reports agents which cannot make progress towards the
    // player, so they can be released again from somewhere reachable.
    public sealed class StuckWatch
    {
        public const float Window = 4f;
        public const float MinGain = 1.5f;
        public const float Arrived = 4f;

        // NaN means not tracking: no sentinel value that a reading of the clock could
        // ever be mistaken for.
        double since = double.NaN;
        float best;

        // True when the agent has sat for Window seconds without getting MinGain of
        // progress closer to the player. Resets on a new personal best.
        public bool Update(double now, float distance)
        {
            // The first reading, or being within Arrived, (re)starts the window and is never
            // stuck.
            if (distance <= Arrived || double.IsNaN(since)) { since = now; best = distance; return false; }
            // A new best by at least MinGain restarts the window.
            if (distance <= best - MinGain) { since = now; best = distance; return false; }
            if (now - since < Window) return false;
            // After a report the window restarts, so the next report needs another full Window.
            // Example: best 20 at t=0, still 19 at t=4, reports stuck.
            since = now; best = distance;
            return true;
        }
    }
}
