using System;
using System.Collections.Generic;

namespace BradeVan.Core
{
    // Heal: raise the ceiling by the part of the grant the current ceiling would
    // refuse, then fill up to the new ceiling.
    public static class HealMath
    {
        public const int BonusCap = int.MaxValue;

        public static void Plan(int health, int max, int amount, int naturalMax, out int newMax, out int newHealth)
        {
            newMax = max;
            newHealth = health;
            // A non-positive grant or ceiling leaves both outputs equal to the inputs.
            if (amount <= 0 || max <= 0) return;
            // naturalMax is the character's own ceiling, measured before anything was
            // raised; the ceiling never grows past it plus BonusCap.
            long naturalCap = Math.Max(max, Math.Min((long)int.MaxValue, (long)naturalMax + BonusCap));
            // Example: health 80, max 100, amount 50 gives room 30, so max 130 and health 130.
            // Health 50, max 100, amount 30 gives negative room: max stays 100 and health becomes
            // 80.
            long room = (long)health + amount - max;
            if (room > 0) newMax = (int)Math.Min(max + room, naturalCap);
            newHealth = (int)Math.Min((long)health + amount, newMax);
        }

        // Damage that leaves at least one point of health. doubled says whether the hit
        // is going to be subtracted twice, so only half of the room may be used.
        public static int SafeDamage(int health, int amount, bool doubled)
        {
            if (amount <= 0) return 0;
            // At 1 or below, the full amount is returned and the one-point floor is not applied.
            if (health <= 1) return amount;
            int room = health - 1;
            if (doubled) room /= 2;
            // At least 1, so a hit is never dropped. Example: health 10, amount 20, doubled gives
            // room 9/2 = 4; taken twice, that leaves 2.
            return Math.Max(1, Math.Min(amount, room));
        }

        // Total of a burst of hits, each one asked of SafeDamage with the health the
        // hits before it have left behind.
        public static int BurstDamage(int health, IList<int> amounts, bool doubled)
        {
            if (amounts == null) return 0;
            long total = 0;
            int h = health;
            foreach (var planned in amounts)
            {
                // Once the simulated health reaches zero, the remaining hits add nothing.
                if (h <= 0) break;
                int sent = SafeDamage(h, planned, doubled);
                total += sent;
                h -= doubled ? sent * 2 : sent;
            }
            return (int)Math.Min(total, int.MaxValue);
        }

        // The damage verdict, read from the health before and after the hit rather than
        // from what was asked. Null when exactly the requested amount was taken.
        public static string DamageLabel(int requested, int dealt, int before, int after, bool shielded)
        {
            int taken = before - after;
            // Goes by the health change. The shield flag only picks the wording when nothing was
            // taken.
            if (taken <= 0) return shielded ? "hasar kalkana takıldı" : "hasar işlemedi";
            // Checked before the overshoot case: a hit SafeDamage trimmed is reported with the
            // health left.
            if (dealt < requested) return taken.ToString() + " hasar verdi (can " + after.ToString() + " kaldı)";
            if (taken > requested) return taken.ToString() + " hasar verdi (cam kemik)";
            if (taken != requested) return taken.ToString() + " hasar verdi";
            return null;
        }

        // The heal verdict from what was actually gained and how far the ceiling moved.
        public static string Label(int gained, int maxGained)
        {
            if (gained <= 0 && maxGained <= 0) return null;
            if (maxGained <= 0) return "+" + gained + " can";
            return "+" + gained + " can, azami can +" + maxGained;
        }
    }
}
