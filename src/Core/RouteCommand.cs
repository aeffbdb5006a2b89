using System;
using System.Collections.Generic;
using System.Linq;

namespace BradeVan.Core
{
    public static class Router
    {
        // A command that cannot reach its target must not spend the streamer's money
        // on nothing. AskHost is only meaningful once the host has confirmed.
        public static Route Decide(CommandDef def, bool masterOrSolo, HostMod host)
        {
            // Local commands, and any command on the master or in solo play, run here whatever the
            // host's state.
            if (def.Scope == Scope.Local || masterOrSolo) return Route.RunHere;
            // Missing, OtherVersion and Closed all stop the command before it is sent.
            if (host != HostMod.Ready) return Route.HostCannot;
            return Route.AskHost;
        }

        // What to tell the streamer when the host cannot honour a command.
        public static string Warning(HostMod host)
        {
            switch (host)
            {
                case HostMod.Missing: return Reason.Turkish(Reason.NoMod) + ": düşman/eşya/para çalışmaz";
                case HostMod.OtherVersion: return Reason.Turkish(Reason.Version) + ": host modu güncellesin";
                case HostMod.Closed: return Reason.Turkish(Reason.Off);
                // Null for Ready, so nothing is shown.
                default: return null;
            }
        }

        // Reads the host's property. An empty, no-mod or malformed value is
        // never treated as Ready.
        public static HostMod ReadHost(object hostProperty, string myVersion)
        {
            if (!Wire.TryReadProperty(hostProperty, out var protocol, out var version, out var accepting)) return HostMod.Missing;
            // A protocol mismatch is reported as a version problem, just like a MAJOR.MINOR
            // mismatch.
            if (protocol != Wire.Protocol || !Wire.SameVersion(version, myVersion)) return HostMod.OtherVersion;
            // A compatible host that is not accepting reads as Closed rather than Missing.
            return accepting ? HostMod.Ready : HostMod.Closed;
        }
    }

    // Chooses where a thrown teammate lands. Pure, so the choice can be checked
    // without a level on screen.
    public static class TeleportRules
    {
        public readonly struct Spot
        {
            public readonly float X;
            public readonly float Y;
            public readonly float Z;
            public readonly bool Truck;
            public readonly bool StartRoom;

            public Spot(float x, float y, float z, bool truck, bool startRoom)
            {
                X = x;
                Y = y;
                Z = z;
                Truck = truck;
                StartRoom = startRoom;
            }

            public float DistanceTo(float x, float y, float z)
            {
                // True distance, not squared, because it is compared against MinDistance.
                return (float)Math.Sqrt((X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z));
            }
        }

        public const float MinDistance = 15f;
        public const double Gap = 2;
        public const float DropFirst = 0.15f;

        // Prefers spots at least `min` away, falls back to the farthest quarter when
        // there are none, and shuffles the result so repeated throws do not look scripted.
        public static List<int> Candidates(IList<Spot> spots, float x, float y, float z, Random rnd, float min = MinDistance)
        {
            var pool = new List<int>();
            if (spots == null) return pool;
            for (var i = 0; i < spots.Count; i++)
                if (!spots[i].Truck && !spots[i].StartRoom) pool.Add(i); // a truck is not somewhere you land

            // The bound is inclusive: a spot exactly `min` away qualifies.
            var far = pool.Where(i => spots[i].DistanceTo(x, y, z) >= min).ToList();
            // Keeps the farthest quarter, but at least one spot: 10 spots keep 2, and 3 spots keep
            // 1.
            if (far.Count == 0 && pool.Count > 0) far = pool.OrderByDescending(i => spots[i].DistanceTo(x, y, z)).Take(Math.Max(1, pool.Count / 4)).ToList();
            // rnd must not be null here, unlike Fair.Pick. The result holds indices into spots and
            // is empty when every spot is excluded.
            for (var i = far.Count - 1; i > 0; i--)
            {
                var j = rnd.Next(i + 1);
                var t = far[i];
                far[i] = far[j];
                far[j] = t;
            }
            return far;
        }

        // The next allowed time: no earlier than now, and one gap after the last.
        public static double NextAt(double now, double lastAt, double gap = Gap)
        {
            // now 5, lastAt 4, gap 2 gives 6. A negative gap counts as 0.
            return Math.Max(now, lastAt + Math.Max(0, gap));
        }

        // A cap of zero or less means unbounded waiting.
        public static bool MayQueue(int waiting, int cap)
        {
            // With cap 3, queuing is allowed while 0 to 2 are waiting.
            return cap <= 0 || waiting < cap;
        }
    }
}
