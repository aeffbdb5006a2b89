using System;
using System.Collections.Generic;
using System.Linq;

namespace BradeVan.Core
{
    public static class Stand
    {
        public struct Candidate
        {
            public int Id;
            public float X;
            public float Y;
            public float Z;
            public bool Alive;

            public Candidate(int id, float x, float y, float z, bool alive)
            {
                Id = id;
                X = x;
                Y = y;
                Z = z;
                Alive = alive;
            }
        }

        // Prefer the living teammate physically closest to the hazard. The previous
        // target is kept while it remains alive.
        public static int Choose(IList<Candidate> others, float[] fallen, int previous)
        {
            // A null list, or one with no living candidate of nonzero id, yields 0, which callers
            // read as "nobody".
            if (others == null) return 0;
            var best = 0;
            var bestDistance = float.MaxValue;
            foreach (var other in others)
            {
                // Id 0 is never a valid pick, so it is skipped even when alive.
                if (!other.Alive || other.Id == 0) continue;
                if (other.Id == previous) return previous;
                // Squared distance, since only the ordering matters: a teammate at (3,4,0) with
                // the hazard at the origin scores 25. With no hazard position every score is 0,
                // and the strict < below keeps the first living candidate.
                var distance = fallen == null
                    ? 0f
                    : (other.X - fallen[0]) * (other.X - fallen[0])
                      + (other.Y - fallen[1]) * (other.Y - fallen[1])
                      + (other.Z - fallen[2]) * (other.Z - fallen[2]);
                if (distance < bestDistance) { bestDistance = distance; best = other.Id; }
            }
            return best;
        }

        // Teammates eligible for an enemy spawn this round, in the given order; none unless at
        // least two players are alive, so the last living player is never picked.
        public static List<int> Killable(IList<int> others, int aliveTotal)
        {
            var result = new List<int>();
            if (others == null || aliveTotal < 2) return result;
            // The result is a new list, so the caller may change it without touching the input.
            result.AddRange(others);
            return result;
        }

        // No teammate left to pick but the streamer still alive: aim the kill at the
        // streamer, as long as at least two players are alive.
        public static bool KillStreamerInstead(int candidates, bool streamerAlive, int aliveTotal)
        {
            return candidates == 0 && streamerAlive && aliveTotal >= 2;
        }

        // Dead players revive streamer-first.
        public static List<int> ReviveOrder(IList<int> dead, int streamer)
        {
            var result = new List<int>();
            if (dead == null) return result;
            // The streamer is placed first only if actually dead. Everyone else keeps the input
            // order.
            if (dead.Contains(streamer)) result.Add(streamer);
            foreach (var id in dead)
                if (id != streamer) result.Add(id);
            return result;
        }

        /// <summary>
        /// Overlay line when the streamer is dead. A null or empty name falls back to a fixed
        /// phrase.
        /// </summary>
        public static string Note(string name)
        {
            return "yayıncı ölü → " + (string.IsNullOrEmpty(name) ? "başka oyuncu" : name);
        }

        // The streamer is jailed, so the command lands on another teammate.
        public static string JailNote(string name)
        {
            return "yayıncı hapiste → " + (string.IsNullOrEmpty(name) ? "başka oyuncu" : name);
        }

        // Picks a teammate in shuffled rounds, so repeated commands cycle through
        // everyone instead of hitting the same person twice in a row.
        public sealed class Fair
        {
            /// <summary>
            /// Ids still to be handed out this round. The next pick is always taken from the front.
            /// </summary>
            readonly List<int> round = new List<int>();
            /// <summary>
            /// The id returned by the most recent Pick, used to avoid a repeat across round
            /// boundaries.
            /// </summary>
            int last;

            public int Pick(IList<int> ready, Random rnd)
            {
                // Nothing ready yields 0. A null rnd is replaced below, so callers may omit it.
                if (ready == null || ready.Count == 0) return 0;
                rnd = rnd ?? new Random();
                // Drops ids that are no longer ready, so a departed player is never returned from
                // an older round.
                round.RemoveAll(id => !ready.Contains(id));
                if (round.Count == 0)
                {
                    round.AddRange(ready);
                    // Fisher–Yates shuffle: each ordering of the new round is equally likely.
                    for (var i = round.Count - 1; i > 0; i--)
                    {
                        var j = rnd.Next(i + 1);
                        var swapped = round[i];
                        round[i] = round[j];
                        round[j] = swapped;
                    }
                    // If the new round would open with the previous pick, its first two entries
                    // are swapped. This prevents a back-to-back repeat whenever two or more are
                    // ready.
                    if (round.Count > 1 && round[0] == last)
                    {
                        var first = round[0];
                        round[0] = round[1];
                        round[1] = first;
                    }
                }
                last = round[0];
                round.RemoveAt(0);
                return last;
            }

            // A pick that could not be used goes to the back of the round, not the front.
            public void Skip(int id)
            {
                // Id 0 and ids already waiting are ignored, so a skipped id appears at most once
                // in the round.
                if (id != 0 && !round.Contains(id)) round.Add(id);
            }
        }
    }
}
