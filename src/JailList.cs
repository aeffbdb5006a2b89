using System;
using System.Collections.Generic;
using UnityEngine;

namespace BradeVan;

// Everyone else's time in jail, as last sent by the host.
internal static class JailList
{
    // When the host's numbers arrived here, so a missed refresh does not leave a countdown
    // frozen on the screen.
    private static double setAt;
    private static double heardAt;
    private const double STALE = 4.0;

    public static void Set(int[] a, string[] n, int[] s)
    {
        // Nulls become empty arrays, so Lines can always loop.
        actors = a ?? new int[0];
        names = n ?? new string[0];
        seconds = s ?? new int[0];
        setAt = heardAt = Time.realtimeSinceStartupAsDouble;
    }

    // The lines as they stand now, counted down from the host's numbers by how long ago they
    // arrived; an entry that has run out meanwhile is dropped rather than shown at zero.
    public static List<string> Lines(int myActor)
    {
        var lines = new List<string>();
        double now = Time.realtimeSinceStartupAsDouble;
        // After four seconds with no new list, nothing is shown.
        if (now - heardAt > STALE) return lines;   // nobody's been telling this screen anything
        double elapsed = now - setAt;
        for (int i = 0; i < actors.Length; i++)
        {
            if (actors[i] == myActor) continue;    // that one is on the countdown in the corner
            // For example, 30 seconds sent 2.4 s ago shows as 28.
            long left = (long)Math.Ceiling(seconds[i] - elapsed);
            if (left > 0) lines.Add(Core.Command.CleanName(names[i]) + ": " + Core.JailTime.Clock(left));
        }
        return lines;
    }

    private static int[] actors = new int[0];
    private static string[] names = new string[0];
    private static int[] seconds = new int[0];
}
