using System;
using UnityEngine;

namespace BradeVan;

// What the player in the cage sees: a clock counted down here from the number the host sends.
internal static class JailHud
{
    private static double until;            // Time.realtimeSinceStartup at which the clock runs out
    private static double setAt;            // and when the number it counts down from was measured
    private static int span;

    public static bool Active => Time.realtimeSinceStartupAsDouble < until;

    /// <summary>
    /// Rounded up: 4.2 seconds left shows as 5.
    /// </summary>
    public static long SecondsLeft => Active ? (long)Math.Ceiling(until - Time.realtimeSinceStartupAsDouble) : 0;

    // When the number the clock counts down from was last measured.
    public static double LastWord { get; private set; }

    public static void Clear()
    {
        until = 0;
        span = 0;
    }

    // secondsLeft: seconds the screen should hold; sentence: the whole time it was given.
    public static void Set(int secondsLeft, int sentence)
    {
        setAt = Time.realtimeSinceStartupAsDouble;
        LastWord = setAt;
        // Zero or fewer seconds leaves the clock inactive at once.
        until = secondsLeft > 0 ? setAt + secondsLeft : 0;
        // The span is at least the seconds left, so Share never exceeds 1. For example, 30 left of
        // 120 gives 0.25.
        span = Math.Max(secondsLeft, sentence);
    }

    // How much of his time is still outstanding; 0 once the clock has run out.
    public static float Share => span <= 0 ? 0f : Mathf.Clamp01(SecondsLeft / (float)span);

    public static void Draw()
    {
    }

    private static Texture2D Tex(Color c)
    {
        var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
        t.SetPixel(0, 0, c);
        t.Apply();
        return t;
    }
}
