using System;

namespace BradeVan.Core
{
    // Darkness settings: a strength between StrengthMin and 1 maps onto the level's
    // ambient light and fog end.
    public static class Darkness
    {
        public const float DefaultStrength = 0.9f;
        public const float StrengthMin = 0.01f;

        // Clamped to StrengthMin..1; NaN falls back to the default.
        public static float Strength(float s)
        {
            // Needed because Math.Min and Math.Max pass NaN through.
            if (float.IsNaN(s)) return DefaultStrength;
            return Math.Max(StrengthMin, Math.Min(1f, s));
        }

        // From ambient 0.25 with a 25 m fog end at the weakest setting down to ambient
        // 0.015 with a 7 m fog end at full strength.
        public static float Ambient(float strength)
        {
            // Linear in strength. For example, 0.5 gives (0.49/0.99) ≈ 0.495, so ambient ≈ 0.134
            // and the fog end ≈ 16.1 m.
            return 0.25f - 0.235f * (Strength(strength) - StrengthMin) / (1f - StrengthMin);
        }

        public static float FogEnd(float strength)
        {
            return 25f - 18f * (Strength(strength) - StrengthMin) / (1f - StrengthMin);
        }
    }
}
