/*
 * Tests for Wire, which packs game messages into object arrays and reads them back. Each TryRead
 * must refuse a non-array, a wrong length, a wrong element type, or an out-of-range value, and do
 * so without throwing. With and Str break a single slot of a valid message, so each Theory row
 * gives the index to break and the bad value. The version helpers AtLeast and SameVersion are
 * checked alongside.
 */
using System.Linq;
using BradeVan.Core;
using Xunit;

namespace BradeVan.Tests;

public class WireTests
{
    /// <summary>
    /// Clones the message first, so the valid original used to build it stays unchanged.
    /// </summary>
    static object[] With(object[] p, int i, object v) { var c = (object[])p.Clone(); c[i] = v; return c; }
    /// <summary>
    /// An int becomes a string of that many characters, used to go past a length limit. Any other
    /// value is used as given.
    /// </summary>
    static object Str(object v) => v is int n ? new string('x', n) : v;
    static bool Bars(object p) => Wire.TryReadBars(p, out _, out _, out _, out _, out _, out _, out _, out _, out _);
    static bool List(int[] a, string[] n, int[] s) => Wire.TryReadJailList(Wire.JailList(a, n, s), out _, out _, out _);

    [Fact]
    public void Bars_RoundTrip()
    {
        Assert.True(Wire.TryReadBars(Wire.Bars(true, 1, 2, 3, 4, 5, 10f, 0.5f, 9), out var up, out var x, out var y, out var z, out var ax, out var az, out var w, out var h, out var pr));
        Assert.Equal((true, 1f, 2f, 3f, 4f, 5f, 10f, 0.5f, 9), (up, x, y, z, ax, az, w, h, pr));
    }

    [Theory]
    [InlineData(8, float.NaN)]
    [InlineData(8, 0f)]
    [InlineData(9, 10.01f)]
    [InlineData(7, float.NegativeInfinity)]
    [InlineData(3, 1.0)]  // a double where a float belongs
    public void Bars_RejectsBadFields(int index, object value) =>
        Assert.False(Bars(With(Wire.Bars(true, 1, 2, 3, 4, 5, 2, 2, 9), index, value)));

    [Fact]
    public void Readers_RejectNonArraysAndWrongLengths()
    {
        // A string is refused where an array is expected.
        Assert.False(Bars("DVRP"));
        Assert.False(Wire.TryReadJail(null, out _, out _));
        // One extra element makes the length wrong, so the reader refuses it.
        Assert.False(Wire.TryReadJail(Wire.Jail(1, 2).Append(0).ToArray(), out _, out _));
        Assert.False(Wire.TryReadReply(Wire.Reply(1, true, "").Take(4).ToArray(), out _, out _, out _));
        // ReadRequest reports failure by returning null instead of false.
        Assert.Null(Wire.ReadRequest(Wire.Request("0.2", 1, "kir", 5, "A").Take(6).ToArray()));
    }

    [Fact]
    public void JailList_RoundTripAndBounds()
    {
        Assert.True(Wire.TryReadJailList(Wire.JailList(new[] { 3, 4 }, new[] { "a", "b" }, new[] { 30, 60 }), out var a, out var n, out var s));
        Assert.Equal(new[] { 3, 4, 30, 60 }, a.Concat(s));
        Assert.Equal(new[] { "a", "b" }, n);
        // Null arrays are written as an empty list, which reads back successfully.
        Assert.True(Wire.TryReadJailList(Wire.JailList(null, null, null), out a, out _, out _));
        Assert.Empty(a);
        // Lists of different lengths, 65 entries, a null name, or a 65-character name are all
        // refused.
        Assert.False(List(new[] { 1, 2 }, new[] { "a" }, new[] { 1, 2 }));
        Assert.False(List(new int[65], new string[65].Select(_ => "n").ToArray(), new int[65]));
        Assert.False(List(new[] { 1 }, new string[] { null }, new[] { 1 }));
        Assert.False(List(new[] { 1 }, new[] { new string('x', 65) }, new[] { 1 }));
    }

    [Theory]
    [InlineData(30, 20, true, 30)]  // span raised to the time left
    [InlineData(-1, 5, false, 0)]
    [InlineData(5, -1, false, 0)]
    public void Jail_RoundTrip(int left, int span, bool ok, int readSpan)
    {
        // A span shorter than the time left is raised to it: 20 becomes 30. A negative field makes
        // the read fail, and both outputs are 0.
        Assert.Equal(ok, Wire.TryReadJail(Wire.Jail(left, span), out var l, out var s));
        Assert.Equal((ok ? left : 0, readSpan), (l, s));
    }

    [Fact]
    public void StandIn_RoundTripWithAndWithoutId()
    {
        Assert.True(Wire.TryReadStandIn(Wire.StandIn("kalkan", 5, "Ali", "Yay", 42), out var c, out var n, out var v, out var s, out var id));
        Assert.Equal(("kalkan", 5, "Ali", "Yay", 42), (c, n, v, s, id));
        // Without an id the message has six elements and is read by the overload without an id.
        // Null strings read back as empty.
        var noId = Wire.StandIn(null, 1, null, null, 0);
        Assert.Equal(6, noId.Length);
        Assert.True(Wire.TryReadStandIn(noId, out c, out n, out v, out s));
        Assert.Equal(("", 1, "", ""), (c, n, v, s));
    }

    [Theory]
    [InlineData(6, -1)]
    [InlineData(6, "1")]
    [InlineData(2, 33)]
    [InlineData(5, 65)]
    public void StandIn_RejectsBadIdOrLongStrings(int index, object value) =>
        Assert.False(Wire.TryReadStandIn(With(Wire.StandIn("kalkan", 5, "Ali", "Y", 42), index, index == 6 ? value : Str(value)), out _, out _, out _, out _, out _));

    [Theory]
    [InlineData(3, null, true)]
    [InlineData(0, "", false)]
    [InlineData(1, "123456789012345678901234567890123", false)]
    public void StandInDone_NeedsIdAndShortReason(int id, string? reason, bool ok)
    {
        // Id 0 and a 33-character reason are refused. A null reason reads back as empty.
        Assert.Equal(ok, Wire.TryReadStandInDone(Wire.StandInDone(id, true, reason), out var i, out var d, out var r));
        if (ok) Assert.Equal((id, true, ""), (i, d, r));
    }

    [Theory]
    [InlineData(5, 20, 8, true)]
    [InlineData(-1, 0, 8, false)]
    [InlineData(0, -1, 8, false)]
    [InlineData(0, 0, 33, false)]
    public void ScreenFx_RoundTripAndBounds(int amount, int second, int commandLength, bool ok)
    {
        var cmd = new string('c', commandLength);
        // A negative amount or second, or a 33-character command, is refused. The null last string
        // reads back as empty.
        Assert.Equal(ok, Wire.TryReadScreenFx(Wire.ScreenFx(cmd, amount, second, "Ali", null), out var c, out var n, out var sec, out var v, out var s));
        if (ok) Assert.Equal((cmd, amount, second, "Ali", ""), (c, n, sec, v, s));
    }

    /// <summary>
    /// Each part is compared as a number, so 1.10 is newer than 1.9, and a missing part counts as
    /// zero. A non-numeric part or a null version fails.
    /// </summary>
    [Theory]
    [InlineData("1.10", "1.9", true)]
    [InlineData("1.2", "1.2.0", true)]
    [InlineData("0.2.13", "0.2.14", false)]
    [InlineData("1.2", "1.2.1", false)]
    [InlineData("0.2.x", "0.2.1", false)]
    [InlineData(null, "0.1", false)]
    public void AtLeast_ComparesDottedNumbers(string? v, string min, bool expected) => Assert.Equal(expected, Wire.AtLeast(v, min));

    /// <summary>
    /// Only the first two parts are compared, and both must be present: "2" does not match "2.0".
    /// </summary>
    [Theory]
    [InlineData("1.4.2", "1.4.9", true)]
    [InlineData("1.4", "1.5", false)]
    [InlineData("2", "2.0", false)]
    [InlineData("", "", false)]
    public void SameVersion_MatchesMajorMinor(string a, string b, bool expected) => Assert.Equal(expected, Wire.SameVersion(a, b));

    [Theory]
    [InlineData(12, 1.25f, true, 1.25f)]
    [InlineData(12, 2f, true, Wire.EnemyScaleMax)]
    [InlineData(12, 0.5f, true, 1f)]
    [InlineData(0, 1.2f, false, 1f)]
    public void EnemyBig_ClampsScaleAndNeedsViewId(int viewId, float scale, bool ok, float expected)
    {
        // The scale read back is held between 1 and EnemyScaleMax. A failed read still gives 1 for
        // the scale.
        Assert.Equal(ok, Wire.TryReadEnemyBig(Wire.EnemyBig(viewId, scale, 3), out var id, out var s, out var t));
        Assert.Equal(expected, s, 3);
        if (ok) Assert.Equal((viewId, 3), (id, t));
    }

    [Fact]
    public void Request_AndReply_RoundTrip()
    {
        var r = Wire.ReadRequest(Wire.Request("0.2.30", 9, "kir", 20, null));
        // The protocol field is always filled with Wire.Protocol, and a null viewer reads back as
        // empty.
        Assert.Equal((Wire.Protocol, "0.2.30", 9, "kir", 20, ""), (r.Protocol, r.ModVersion, r.RequestId, r.Command, r.Amount, r.Viewer));
        Assert.True(Wire.TryReadReply(Wire.Reply(4, false, null), out var id, out var done, out var reason));
        Assert.Equal((4, false, ""), (id, done, reason));
    }

    [Theory]
    [InlineData(2, 33)]
    [InlineData(4, 33)]
    [InlineData(6, 65)]
    public void Request_RejectsBadFields(int index, object value) =>
        Assert.Null(Wire.ReadRequest(With(Wire.Request("0.2.30", 9, "kir", 20, "Ali"), index, Str(value))));

    [Theory]
    [InlineData(1f, 0, true)]  // view id 0 is accepted
    [InlineData(float.NaN, 1, false)]
    [InlineData(0f, -1, false)]
    public void Scare_RoundTripAndBounds(float x, int viewId, bool ok)
    {
        // View id 0 is accepted while a negative one is refused. A NaN coordinate is refused.
        Assert.Equal(ok, Wire.TryReadScare(Wire.Scare(x, 2, 3, viewId), out var rx, out var y, out var z, out var v));
        if (ok) Assert.Equal((x, 2f, 3f, viewId), (rx, y, z, v));
    }
}
