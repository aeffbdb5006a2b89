using System;
using System.Collections.Generic;

namespace BradeVan.Core
{
    // Screen-shake hold.
    public static class ShakeHold
    {
        public const float Strength = 5f;
        public const float PushSeconds = 0.25f;

        // Overlapping shake commands extend the hold rather than restart it, preserving
        // "adds the same duration on top of an already running shake".
        public static double Until(double now, double until, int seconds)
        {
            // Example: now 10, until 12, seconds 3 gives 15. An expired hold at 5 gives 13. At
            // least 1 second is added even for 0 or negative input.
            return Math.Max(now, until) + Math.Max(1, seconds);
        }

        // Ends strictly: a command may land inside the last push's final millisecond
        // and would otherwise be told it is still running.
        public static bool Running(double now, double until)
        {
            return now < until;
        }
    }

    // Jumpscare hold; sound and distortion are re-applied steadily while the
    // countdown runs.
    public static class ScareHold
    {
        public const float Seconds = 3.5f;
        public const float Refresh = 0.3f;
        public const float GlitchEvery = 0.6f;
        public const float SoundEvery = 1.2f;

        public static double Until(double now, double until)
        {
            // Unlike the shake, a repeat does not add up. Example: now 10, until 12 gives 13.5.
            return Math.Max(until, now + Seconds);
        }

        public static bool Due(double now, double last, double every)
        {
            // An interval exactly equal to every is due.
            return now - last >= every;
        }
    }

    // Items that must be kept: anything equipped or part of a cart, the listed item
    // types, and anything whose name reads as a cart or an upgrade.
    public static class ItemKeep
    {
        public static readonly string[] Types =
        { "cart", "pocket_cart", "vehicle", "item_upgrade", "player_upgrade" };

        public static bool Protected(string itemType, string name, bool equipped, bool hasCartPart)
        {
            // Equipped or cart parts win before any type or name test.
            if (equipped || hasCartPart) return true;
            // The type match is exact and case-sensitive. The name tests below ignore case.
            if (itemType != null && Array.IndexOf(Types, itemType) >= 0) return true;
            if (name == null) return false;
            string lower = name.ToLowerInvariant();
            return lower.Contains("cart") || lower.Contains("c.a.r.t") || lower.Contains("upgrade");
        }
    }

    // Escape-hunt spawn rules, collected so a developer test can exercise the bounds
    // with real game data instead of trusting their being wired up.
    public static class HordeRules
    {
        public const int DefaultCount = 3, CountMin = 1, CountMax = int.MaxValue;
        public const int DefaultMaxAlive = 0, MaxAliveMin = 0, MaxAliveCap = int.MaxValue;
        public const float DefaultSeconds = 20f, SecondsMin = 0.1f, SecondsMax = float.MaxValue;
        public const float DefaultSpeed = 6f, SpeedMin = 0.1f, SpeedMax = float.MaxValue;
        public const float NearMin = 4f, NearMax = 8f;
        public const float PathMax = 10f, WideMax = 14f;
        public const float TooClose = 2.5f;
        public const float FloorGap = 3.5f;
        public const float OutOfSightDot = 0.35f;
        public const float AttackRange = 3.5f;

        public static int ClampCount(int n)
        {
            // Non-positive gives 3. There is no upper bound.
            return n > 0 ? n : DefaultCount;
        }

        // 0 means no cap.
        public static int ClampMaxAlive(int n)
        {
            // 0 or negative becomes int.MaxValue, that is, no cap.
            return n > 0 ? n : int.MaxValue;
        }

        public static float ClampSeconds(float s)
        {
            // Non-finite or non-positive input falls back to the default.
            return float.IsNaN(s) || float.IsInfinity(s) || s <= 0 ? DefaultSeconds : s;
        }

        public static float ClampSpeed(float s)
        {
            return float.IsNaN(s) || float.IsInfinity(s) || s <= 0 ? DefaultSpeed : s;
        }

        // How many to spawn now, given what is already chasing and what is mid-spawn.
        // A second grant cannot quietly stack more enemies on top of a full horde.
        public static int ToSpawn(int wanted, int alive, int pending, int maxAlive)
        {
            // Long because the cap may be int.MaxValue. Example: cap 5, alive 3, pending 1, wanted
            // 4 gives 1. Negative counts are read as 0.
            long room = (long)ClampMaxAlive(maxAlive) - Math.Max(0, alive) - Math.Max(0, pending);
            return (int)Math.Max(0, Math.Min((long)ClampCount(wanted), room));
        }

        // One place a horde can be released.
        public struct Spot
        {
            public float X, Y, Z;
            // Walking distance along the navmesh when the game's agent could answer,
            // -1 when it could not.
            public float Path;

            public Spot(float x, float y, float z, float path = -1f)
            {
                X = x; Y = y; Z = z; Path = path;
            }
        }

        // Where the horde starts from. Near spots out of the player's sight come first,
        // then near spots to the side, then wider ones; only when none of those exists
        // are the closest remaining spots used.
        public static List<int> PickPoints(IList<Spot> points, float[] target, float[] forward, int count, Random rnd)
        {
            var picked = new List<int>();
            if (points == null || points.Count == 0 || target == null || count <= 0) return picked;
            rnd = rnd ?? new Random();
            // Only x and z of forward are used. A null or near-zero forward gives cos 0 for every
            // spot, so all near spots land in ring 0.
            float fx = forward != null ? forward[0] : 0f, fz = forward != null ? forward[2] : 0f;
            float fl = (float)Math.Sqrt(fx * fx + fz * fz);
            if (fl > 0.0001f) { fx /= fl; fz /= fl; } else { fx = 0; fz = 0; }

            var rings = new List<int>[] { new List<int>(), new List<int>(), new List<int>() };
            // Every spot that is neither across a floor gap nor on top of the player,
            // ranked by walking distance.
            var usable = new List<(int i, float path)>();
            // Every spot at all, ranked with a penalty for height; the last resort.
            var all = new List<(int i, float path)>();
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                float dx = p.X - target[0], dy = p.Y - target[1], dz = p.Z - target[2];
                float flat = (float)Math.Sqrt(dx * dx + dz * dz);
                // Walking distance when the agent answered, else the straight line with a margin.
                float path = p.Path >= 0 ? Math.Max(p.Path, flat) : flat * 1.3f;
                // Added before the filter, so every spot reaches the last resort, at 3 units of
                // penalty per metre of height.
                all.Add((i, path + Math.Abs(dy) * 3f));
                if (Math.Abs(dy) > FloorGap || flat < TooClose) continue;
                usable.Add((i, path));
                // Cosine between facing and the spot direction. Below 0.35 is roughly 70° or more
                // off-axis; 0.85 or above (within about 32°) joins no ring.
                float cos = flat > 0.0001f ? (dx * fx + dz * fz) / flat : 0;
                // Rings 0 and 1 need 4–8 m flat and a path of 10 m or less. Everything else may
                // only enter ring 2, up to a 14 m path.
                if (flat >= NearMin && flat <= NearMax && path <= PathMax)
                {
                    if (cos < OutOfSightDot) rings[0].Add(i);
                    else if (cos < 0.85f) rings[1].Add(i);
                }
                else if (path <= WideMax && cos < 0.85f) rings[2].Add(i);
            }

            foreach (var ring in rings)
            {
                // Shuffling only within a ring keeps the ring priority. The ring lists are
                // reordered in place.
                Shuffle(ring, rnd);
                foreach (var i in ring)
                {
                    if (picked.Count == count) return picked;
                    picked.Add(i);
                }
            }
            if (picked.Count == 0)
            {
                var byPath = usable.Count > 0 ? usable : all;
                byPath.Sort((a, b) => a.Item2.CompareTo(b.Item2));
                // Takes the closest spots, only those within 4 m of path of the nearest one, up to
                // count.
                for (int i = 0; i < byPath.Count && i < count && byPath[i].Item2 <= byPath[0].Item2 + 4f; i++)
                    picked.Add(byPath[i].Item1);
            }
            if (picked.Count == 0) return picked;
            // A grant of enemies silently arriving smaller is worse than a few wrapping
            // around to walk the same way.
            int k = 0;
            // Example: picked [7, 2] with count 5 gives [7, 2, 7, 2, 7].
            while (picked.Count < count) { picked.Add(picked[k % picked.Count]); k++; }

            return picked;
        }

        // Component types of enemies that chase the player.
        public static readonly string[] ChaserBrains =
        {
            "EnemyAnimal", "EnemyBang", "EnemyBeamer", "EnemyBombThrower", "EnemyFloater",
            "EnemyGnome", "EnemyHeadController", "EnemyHeadGrabber", "EnemyRobe", "EnemyRunner",
            "EnemySlowWalker", "EnemyTick", "EnemyTumbler", "EnemyUpscream"
        };

        public static bool IsChaser(IEnumerable<string> componentTypes)
        {
            if (componentTypes == null) return false;
            foreach (var t in componentTypes)
                if (t != null && Array.IndexOf(ChaserBrains, t) >= 0) return true;
            return false;
        }

        static void Shuffle(List<int> list, Random rnd)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                // Fisher–Yates: j runs over 0..i inclusive.
                int j = rnd.Next(i + 1);
                int t = list[i]; list[i] = list[j]; list[j] = t;
            }
        }

        // Empty/whitespace allows anything, so an unconfigured role still works.
        // Otherwise a comma-separated list of names, each matched as a substring of
        // the setup name.
        public static bool TypeAllowed(string setupName, string configured)
        {
            // A missing setup name is refused even when nothing is configured.
            if (string.IsNullOrEmpty(setupName)) return false;
            if (string.IsNullOrWhiteSpace(configured)) return true;
            foreach (var part in configured.Split(','))
            {
                var wanted = part.Trim();
                // Empty entries, such as from ",,", are skipped.
                if (wanted.Length > 0 && setupName.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }
    }

    // Scene-wide caps, applied once instead of each through its own retry schedule.
    public static class SceneCaps
    {
        public const int DefaultEnemies = 0, EnemiesMin = 0, EnemiesMax = int.MaxValue;
        public const int DefaultItems = 0, ItemsMin = 0, ItemsMax = int.MaxValue;
        // Perform batches per frame, so a freeze-all release stays bounded.
        public const int SpawnPerFrame = 5;

        public static int ClampEnemies(int n)
        {
            // 0 or negative means no cap.
            return n > 0 ? n : int.MaxValue;
        }

        public static int ClampItems(int n)
        {
            return n > 0 ? n : int.MaxValue;
        }

        public static int Fits(int wanted, int alive, int cap)
        {
            // Example: wanted 4, alive 8, cap 10 gives 2.
            return (int)Math.Max(0, Math.Min((long)wanted, (long)cap - Math.Max(0, alive)));
        }

        public static int ToReplace(int wanted, int alive, int cap)
        {
            // How many existing ones must go so the grant fits. Example: alive 8, wanted 4, cap 10
            // gives 2. A grant above the cap counts as the cap, so alive 8, wanted 15 gives 8.
            return (int)Math.Max(0, (long)Math.Max(0, alive) + Math.Min(wanted, cap) - (long)cap);
        }
    }
}
