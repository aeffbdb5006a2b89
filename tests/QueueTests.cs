/*
 * Unit tests for the queue pieces. Batch folds repeated commands into one run, summing or keeping
 * amounts by the command's burst rule and recording every part. Pacer holds items per key and
 * hands them out spaced by each key's gap in seconds, so a busy key never holds back others.
 * PlayGate opens only after the level has stayed playable for a settle time.
 */
using System.Linq;
using BradeVan.Core;
using Xunit;

namespace BradeVan.Tests;

public class BatchTests
{
    /// <summary>
    /// Builds a command from the catalog definition, so each name brings its own burst rule and
    /// scope.
    /// </summary>
    static Command Cmd(string name, int amount, string viewer = "A", int second = 0, string gift = null) =>
        new Command { Def = Catalog.Find(name), Amount = amount, Viewer = viewer, Second = second, Gift = gift };

    [Theory]
    [InlineData("kalkan", 5, 12)]  // Sum
    [InlineData("kalkan", int.MaxValue, int.MaxValue)]
    [InlineData("sakin", 5, 5)]  // Once
    [InlineData("para_ver", 5, 5)]  // host commands never burst
    public void Add_SumsOnlySumBursts(string name, int first, int expected)
    {
        // A one-command batch labels plainly; after a second add the label gains "(x2)" whatever
        // the amount rule.
        var b = Batch.Of(Cmd(name, first), Route.RunHere);
        Assert.Equal("x", b.Label("x"));
        // kalkan sums 5 + 7 = 12, and int.MaxValue + 7 stays int.MaxValue rather than wrapping;
        // sakin and host commands keep the first amount. Parts always keeps both.
        b.Add(Cmd(name, 7));
        Assert.Equal((expected, 2, "x (x2)"), (b.Amount, b.Count, b.Label("x")));
        Assert.Equal(new[] { first, 7 }, b.Parts);
    }

    [Fact]
    public void Add_KeepsLastSecondAndGift_AndListsViewersOnce()
    {
        var b = Batch.Of(Cmd("karanlik", 1, "A", 20, "Rose"), Route.RunHere);
        Assert.Equal("A", b.Viewer);
        // Second and gift take the last non-zero second and last non-null gift: 30 from B survives
        // the later zeros, and "Lion" replaces "Rose". Viewer reads first viewer plus a count of
        // other distinct viewers, so A again adds nothing and B and C give "A +2".
        b.Add(Cmd("karanlik", 1, "B", 30));
        b.Add(Cmd("karanlik", 1, "A", 0, "Lion"));
        b.Add(Cmd("karanlik", 1, "C"));
        Assert.Equal((30, "Lion", "A +2"), (b.Second, b.Gift, b.Viewer));
    }

    [Fact]
    public void Merge_ReplaysPartsAndCarriesSecondAndGift()
    {
        var waiting = Batch.Of(Cmd("karanlik", 5, "A", 20, "Rose"), Route.RunHere);
        var arriving = Batch.Of(Cmd("karanlik", 3, "B", 40, "Lion"), Route.RunHere);
        arriving.Add(Cmd("karanlik", 4, "B"));
        // Merge replays the arriving parts into the waiting batch and returns it: 5 + 3 + 4 = 12
        // over three commands.
        Assert.Same(waiting, Batch.Merge(waiting, arriving));
        Assert.Equal((3, 12, "A +1", 40, "Lion"), (waiting.Count, waiting.Amount, waiting.Viewer, waiting.Second, waiting.Gift));
        Assert.Equal(new[] { 5, 3, 4 }, waiting.Parts);
        // No second or gift arriving leaves them; a listed viewer is not added again.
        Batch.Merge(waiting, Batch.Of(Cmd("karanlik", 1, "A"), Route.RunHere));
        Assert.Equal(("A +1", 40, "Lion"), (waiting.Viewer, waiting.Second, waiting.Gift));
    }
}

public class PacerTests
{
    [Fact]
    public void Add_WithMerge_FoldsIntoFirstWaitingItemOfTheKey()
    {
        var p = new Pacer<int>();
        p.Add("a", 1, 5);
        p.Add("b", 1, 100);
        // Folds 7 into the waiting "a" item (5 + 7 = 12) and reports true; the gap given here does
        // not replace the item's own.
        Assert.True(p.Add("a", 9, 7, (x, y) => x + y));
        p.Add("a", 1, 1);  // no merge function: queued behind
        Assert.Equal((3, 113), (p.Count, p.Sum(v => v)));
        // One item per key per call at a positive gap: 12 from "a" and 100 from "b", with "a"'s
        // queued 1 left for later.
        Assert.Equal(new[] { 12, 100 }, p.TakeReady(0));
        Assert.Equal(new[] { 1 }, p.TakeReady(1));  // the merged item kept its 1 s gap
    }

    [Fact]
    public void TakeReady_PositiveGap_OnePerCallStampedFromTheFrame()
    {
        var p = new Pacer<string>();
        foreach (var s in new[] { "a1", "a2", "a3" }) p.Add("a", 1, s);
        // Each take stamps the key's next time from the frame it happened in; 0.5 is too early for
        // a 1 s gap.
        Assert.Equal(new[] { "a1" }, p.TakeReady(0));
        Assert.Empty(p.TakeReady(0.5));
        Assert.Equal(new[] { "a2" }, p.TakeReady(1));
        Assert.Equal(new[] { "a3" }, p.TakeReady(5));
        p.Add("a", 1, "a4");
        Assert.Empty(p.TakeReady(5.5));  // next is 6, not 2 + 1
        Assert.Equal(new[] { "a4" }, p.TakeReady(6));
        Assert.Equal(0, p.Count);
    }

    [Fact]
    public void TakeReady_ZeroGap_DrainsPerFrame()
    {
        var p = new Pacer<int>();
        // A zero gap lets up to ten items of a key out per call: 25 leave as 10, 10, then 5.
        for (int i = 0; i < 25; i++) p.Add("z", 0, i);
        Assert.Equal(Enumerable.Range(0, 10), p.TakeReady(0));
        Assert.Equal(Enumerable.Range(10, 10), p.TakeReady(0));
        Assert.Equal(5, p.TakeReady(0).Count);
    }

    [Fact]
    public void TakeReady_BlockedKeyDoesNotHoldOthers()
    {
        var p = new Pacer<string>();
        p.Add("a", 2, "a1");
        p.Add("a", 2, "a2");
        p.Add("b", 2, "b1");
        p.Add("c", 0, "c1");
        // "a" is then blocked for 2 s, but "b" and "c" still leave in the same call; only a2
        // remains.
        Assert.Equal(new[] { "a1", "b1", "c1" }, p.TakeReady(0));
        Assert.Equal(1, p.Count);
    }
}

public class PlayGateTests
{
    [Fact]
    public void Update_OpensAfterSettleAndRestartsOnUnplayable()
    {
        // Settle time 2.5 s: playable from 10 opens at 12.5, not 12.4. An unplayable update at 13
        // closes the gate, and the next playable start at 14 opens it only at 16.5.
        var g = new PlayGate();
        Assert.False(g.Update(10, true));
        Assert.False(g.Update(12.4, true));
        Assert.True(g.Update(12.5, true));
        Assert.False(g.Update(13, false));
        Assert.False(g.Open);
        Assert.False(g.Update(14, true));
        Assert.False(g.Update(16.4, true));
        Assert.True(g.Update(16.5, true));
    }
}
