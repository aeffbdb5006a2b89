/*
 * Unit tests for the pure rule helpers: teleport candidates and timing, horde spawn counts and
 * spawn-point ranking, scene caps, the fair picker on Stand, and the install and secret helpers in
 * Presence. Every random choice gets a seeded Random, so each result can be repeated. PickPoints
 * is also run across twenty seeds wherever its answer must not depend on the seed. Returned
 * indices are sorted before comparing wherever their order is not part of the rule.
 */
using System;
using System.Linq;
using BradeVan.Core;
using Xunit;
using HSpot = BradeVan.Core.HordeRules.Spot;
using TSpot = BradeVan.Core.TeleportRules.Spot;

namespace BradeVan.Tests;

public class TeleportRulesTests
{
    /// <summary>
    /// Spots lie on the x axis, so their distance from the origin query point is just the absolute
    /// value of x.
    /// </summary>
    static TSpot At(float x, bool truck = false, bool start = false) => new TSpot(x, 0, 0, truck, start);

    [Fact]
    public void Candidates_FarSpotsWithoutTruckOrStart_InclusiveBound()
    {
        // With the query at the origin, 15 m counts as far and 14.9 m does not. The truck and
        // start spots are left out even though they are farther, so only indices 0 and 4 remain.
        var spots = new[] { At(15), At(14.9f), At(40, truck: true), At(50, start: true), At(-20) };
        Assert.Equal(new[] { 0, 4 }, TeleportRules.Candidates(spots, 0, 0, 0, new Random(1)).OrderBy(i => i));
        // Only the truck and start spots are left here, and the result is empty instead of a
        // fallback to them.
        Assert.Empty(TeleportRules.Candidates(spots.Skip(2).Take(2).ToList(), 0, 0, 0, new Random(1)));
        // A null spot list gives an empty result even with a null Random.
        Assert.Empty(TeleportRules.Candidates(null, 0, 0, 0, null));
    }

    [Theory]
    [InlineData(10, 2)]
    [InlineData(3, 1)]
    public void Candidates_NoFarSpot_KeepsFarthestQuarter(int n, int kept)
    {
        // All plain spots lie within 15 m, and the truck spot at 14 m is still never kept. What
        // survives is a quarter of the count rounded down but at least one: 10 spots keep 2 and 3
        // keep 1.
        var spots = Enumerable.Range(1, n).Select(i => At(i)).Append(At(14, truck: true)).ToList();
        // The kept indices n-kept to n-1 are the farthest plain spots. The truck spot sits at
        // index n.
        Assert.Equal(Enumerable.Range(n - kept, kept), TeleportRules.Candidates(spots, 0, 0, 0, new Random(1)).OrderBy(i => i));
    }

    /// <summary>
    /// The result is the later of now and last plus gap. With last 4 and gap 2 that is 6, but with
    /// now 10 it stays 10. A negative gap gives 1, so now, 5, wins.
    /// </summary>
    [Theory]
    [InlineData(5, 4, 2, 6)]
    [InlineData(10, 4, 2, 10)]
    [InlineData(5, 4, -3, 5)]
    public void NextAt_OneGapAfterLastButNotBeforeNow(double now, double last, double gap, double expected) =>
        Assert.Equal(expected, TeleportRules.NextAt(now, last, gap));

    /// <summary>
    /// A cap of 0 means no limit, so 100 waiting may still queue. Otherwise the waiting count must
    /// be strictly below the cap.
    /// </summary>
    [Theory]
    [InlineData(2, 3, true)]
    [InlineData(3, 3, false)]
    [InlineData(100, 0, true)]
    public void MayQueue_BelowCapOrUnbounded(int waiting, int cap, bool expected) => Assert.Equal(expected, TeleportRules.MayQueue(waiting, cap));
}

public class HordeRulesTests
{
    /// <summary>
    /// The player stands at the origin facing +z, so "behind" means negative z in the spot tables
    /// below.
    /// </summary>
    static readonly float[] Origin = { 0, 0, 0 }, North = { 0, 0, 1 };
    static int[] Pick(System.Collections.Generic.IList<HSpot> spots, int count, int seed = 1, float[] at = null) =>
        HordeRules.PickPoints(spots, at ?? Origin, North, count, new Random(seed)).ToArray();

    /// <summary>
    /// A non-positive input gives the default count of 3 and makes every cap int.MaxValue (no cap).
    /// A positive value such as 500 passes through all four unchanged.
    /// </summary>
    [Theory]
    [InlineData(0, 3, int.MaxValue)]
    [InlineData(500, 500, 500)]
    public void Clamps_NonPositiveGivesDefaultOrNoCap(int n, int count, int cap) =>
        Assert.Equal((count, cap, cap, cap), (HordeRules.ClampCount(n), HordeRules.ClampMaxAlive(n), SceneCaps.ClampEnemies(n), SceneCaps.ClampItems(n)));

    /// <summary>
    /// NaN and negative values both fall back to 20 seconds and a speed of 6.
    /// </summary>
    [Theory]
    [InlineData(float.NaN, 20f, 6f)]
    [InlineData(-1f, 20f, 6f)]
    public void ClampSecondsAndSpeed_BadInputGivesDefault(float s, float seconds, float speed) =>
        Assert.Equal((seconds, speed), (HordeRules.ClampSeconds(s), HordeRules.ClampSpeed(s)));

    /// <summary>
    /// The room is maxAlive minus alive minus pending, and never goes below zero. With 5 - 3 - 1 =
    /// 1, one of the 4 wanted fits. A wanted count of 0 becomes the default 3.
    /// </summary>
    [Theory]
    [InlineData(4, 3, 1, 5, 1)]
    [InlineData(4, 6, 0, 5, 0)]
    [InlineData(4, 100, 100, 0, 4)]  // no cap
    [InlineData(0, 0, 0, 10, 3)]  // default count
    [InlineData(8, -3, -1, 5, 5)]  // negative counts read as 0
    public void ToSpawn_FitsUnderTheCap(int wanted, int alive, int pending, int maxAlive, int expected) =>
        Assert.Equal(expected, HordeRules.ToSpawn(wanted, alive, pending, maxAlive));

    [Fact]
    public void PickPoints_BehindThenSideThenWide()
    {
        // Without an explicit nav path, the path values in these comments are 1.3 times the
        // straight distance (10 gives 13). Only indices 3, 1 and 2 fall in a ring.
        var spots = new[]
        {
            new HSpot(0, 0, 6),  // in front: no ring
            new HSpot(4.3f, 0, 4.3f),  // 45 degrees: ring 1
            new HSpot(-10, 0, 0),  // wide, path 13: ring 2
            new HSpot(0, 0, -6),  // behind: ring 0
            new HSpot(0, 4, -6),  // across a floor gap
            new HSpot(0, 0, -2),  // too close
            new HSpot(-15, 0, 0),  // too far for any ring
        };
        for (int seed = 0; seed < 20; seed++)
        {
            // For a single point, the spot behind (ring 0) wins whatever the seed.
            Assert.Equal(new[] { 3 }, Pick(spots, 1, seed));
            // Four points take the rings in order 0, 1, 2 and then wrap back to ring 0. No
            // unusable spot is used while a ring spot exists.
            Assert.Equal(new[] { 3, 1, 2, 3 }, Pick(spots, 4, seed));
        }
    }

    /// <summary>
    /// The spot behind carries a 12 m path, twice its straight distance, so it loses first place to
    /// the side spot with a 6 m path.
    /// </summary>
    [Fact]
    public void PickPoints_LongNavPathDemotesNearSpot() =>
        Assert.Equal(new[] { 1, 0 }, Pick(new[] { new HSpot(0, 0, -6, 12f), new HSpot(6, 0, 0, 6f) }, 2));

    [Fact]
    public void PickPoints_NoRing_TakesClosestWithin4mAndWraps()
    {
        // All ahead of the player, paths 10.4, 6.5 and 15.6.
        var spots = new[] { new HSpot(0, 0, 8), new HSpot(0, 0, 5), new HSpot(0, 0, 12) };
        // Only spots whose path is within 4 m of the closest one take part: 10.4 - 6.5 = 3.9 is
        // in, and 15.6 is not. The picks then alternate, closest first.
        Assert.Equal(new[] { 1, 0, 1, 0, 1 }, Pick(spots, 5));
    }

    [Fact]
    public void PickPoints_OnlyUnusableSpots_RanksByHeightPenalty()
    {
        // Across a floor gap (path 7.8 + 30 and + 15) or too close (path 1.3).
        var spots = new[] { new HSpot(0, 10, -6), new HSpot(0, 5, -6), new HSpot(0, 0, 1) };
        // The too-close spot has no height penalty, so its path of 1.3 ranks first. Both penalised
        // spots lie outside the 4 m window, so the same spot repeats.
        Assert.Equal(new[] { 2, 2 }, Pick(spots, 2));
        // Between the two floor-gap spots, 7.8 + 15 beats 7.8 + 30, so the lower one wins.
        Assert.Equal(new[] { 1 }, Pick(spots.Take(2).ToList(), 1));
        Assert.Empty(Pick(spots, 0));
    }

    /// <summary>
    /// Matching ignores case and trims each comma-separated entry: "ROBE" with a leading space
    /// still matches "Robe". A list made only of empty entries matches nothing.
    /// </summary>
    [Theory]
    [InlineData(null, "", false)]
    [InlineData("Enemy - Robe x2", "gnome, ROBE", true)]
    [InlineData("Gnome", ",,", false)]
    public void TypeAllowed_CommaListOfSubstrings(string? setup, string configured, bool expected) =>
        Assert.Equal(expected, HordeRules.TypeAllowed(setup, configured));
}

public class SceneCapsTests
{
    /// <summary>
    /// Fits returns the smaller of wanted and the room left under the cap, never below zero. A
    /// negative alive count reads as 0, so a room of 10 lets all 4 in.
    /// </summary>
    [Theory]
    [InlineData(4, 8, 10, 2)]
    [InlineData(4, 12, 10, 0)]
    [InlineData(4, -3, 10, 4)]
    [InlineData(5, 0, int.MaxValue, 5)]
    public void Fits_WhatRoomAllows(int wanted, int alive, int cap, int expected) => Assert.Equal(expected, SceneCaps.Fits(wanted, alive, cap));

    /// <summary>
    /// ToReplace gives how many live ones must go so that the grant fits: 8 + 4 - 10 = 2, and 12 +
    /// 4 - 10 = 6. A grant of 15 counts as 10, so 8 + 10 - 10 = 8.
    /// </summary>
    [Theory]
    [InlineData(4, 8, 10, 2)]
    [InlineData(15, 8, 10, 8)]  // a grant above the cap counts as the cap
    [InlineData(4, 12, 10, 6)]
    [InlineData(5, int.MaxValue, int.MaxValue, 5)]
    public void ToReplace_MakesRoomForTheGrant(int wanted, int alive, int cap, int expected) =>
        Assert.Equal(expected, SceneCaps.ToReplace(wanted, alive, cap));
}

public class FairTests
{
    [Theory]
    [InlineData(2)]
    [InlineData(4)]
    public void Pick_EachIdOncePerRound_NeverBackToBack(int n)
    {
        // Stand.Fair keeps the state of the current round between calls, so one instance serves
        // the whole loop.
        var f = new Stand.Fair();
        var ready = Enumerable.Range(1, n).ToList();
        var rnd = new Random(7);
        // The ids start at 1, so 0 never matches a real first pick.
        int prev = 0;
        for (int round = 0; round < 100; round++)
        {
            // One round is exactly as many picks as there are ready ids.
            var picks = ready.Select(_ => f.Pick(ready, rnd)).ToList();
            Assert.Equal(ready, picks.OrderBy(i => i));
            // The first pick of a round must differ from the last pick of the round before.
            Assert.NotEqual(prev, picks[0]);
            prev = picks[^1];
        }
    }

    [Fact]
    public void Pick_DropsIdsNoLongerReady()
    {
        var f = new Stand.Fair();
        int a = f.Pick(new[] { 1, 2, 3 }, new Random(3));
        var rest = new[] { 1, 2, 3 }.Where(i => i != a).ToArray();
        // rest[1] has left: the round holds only rest[0], then a new round starts.
        Assert.Equal(rest[0], f.Pick(new[] { a, rest[0] }, new Random(3)));
        // The new round may not start with rest[0], which was just picked, so a comes first.
        Assert.Equal(a, f.Pick(new[] { a, rest[0] }, new Random(3)));
        // An empty ready list gives 0, even with no Random.
        Assert.Equal(0, f.Pick(new int[0], null));
    }

    [Fact]
    public void Skip_GoesToTheBackOnce()
    {
        var f = new Stand.Fair();
        var ready = new[] { 1, 2, 3 };
        int a = f.Pick(ready, new Random(2));
        f.Skip(a);
        // A second Skip of the same id moves it no further, and Skip(0) is ignored.
        f.Skip(a);
        f.Skip(0);
        // These picks pass no Random. The two ids that were not skipped come first, in either
        // order.
        Assert.Equal(ready.Except(new[] { a }), new[] { f.Pick(ready, null), f.Pick(ready, null) }.OrderBy(i => i));
        Assert.Equal(a, f.Pick(ready, null));
        Assert.NotEqual(a, f.Pick(ready, null));  // a fresh round, not a second copy of a
    }
}

public class PresenceTests
{
    /// <summary>
    /// A mod manager's profiles folder gives the manager's tag plus the profile name, and both
    /// slash styles and a trailing slash work. A plain game install gives "oyun". Anything else,
    /// and null, gives "baska".
    /// </summary>
    [Theory]
    [InlineData(@"C:\u\r2modman\REPO\profiles\Default\BepInEx", "r2modman:Default")]
    [InlineData("C:/u/Thunderstore Mod Manager/REPO/profiles/Mine/BepInEx/", "thunderstore:Mine")]
    [InlineData(@"C:\Steam\steamapps\common\REPO\BepInEx", "oyun")]
    [InlineData(@"C:\x\profiles\BepInEx", "baska")]  // the last segment is never the profile
    [InlineData(null, "baska")]
    public void Source_ClassifiesTheInstall(string? root, string expected) => Assert.Equal(expected, Presence.Source(root));

    /// <summary>
    /// Note the argument order: the fourth argument is the dll ("a\nb"), whose newline becomes a
    /// space, and the fifth is the BepInEx path. Quotes and backslashes are escaped with a
    /// backslash.
    /// </summary>
    [Fact]
    public void RunningJson_EscapesStrings() =>
        Assert.Equal("{\"pid\":12,\"port\":5000,\"surum\":\"1.0\\\"x\",\"kaynak\":\"oyun\",\"bepinex\":\"C:\\\\REPO\\\\BepInEx\",\"dll\":\"a b\",\"baslangic\":99}",
            Presence.RunningJson(12, 5000, "1.0\"x", "a\nb", @"C:\REPO\BepInEx", 99));

    /// <summary>
    /// A non-blank env value wins, then config, then the file. Each is trimmed, including a
    /// trailing newline, and all-blank input gives an empty string.
    /// </summary>
    [Theory]
    [InlineData(" e ", "c", "f", "e")]
    [InlineData("  ", " c ", "f", "c")]
    [InlineData(null, "", " f\n", "f")]
    [InlineData(null, null, " ", "")]
    public void PickSecret_EnvThenConfigThenFile(string? env, string? config, string file, string expected) =>
        Assert.Equal(expected, Presence.PickSecret(env, config, file));
}
