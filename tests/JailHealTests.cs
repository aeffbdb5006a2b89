/*
 * Checks two pure helpers. JailTime tracks a sentence's end and span, extends, shortens and frees
 * it, reports and formats the time left, parses chat commands and tests for escape. HealMath plans
 * heals against a health ceiling and sizes damage so it leaves a point.
 */
using BradeVan.Core;
using Xunit;

namespace BradeVan.Tests;

public class JailTimeTests
{
    /// <summary>
    /// Adding to a running sentence extends Until, and Span becomes the larger of the old span and
    /// Until − now. So 220 − 130 gives 90, and 225 − 210 = 15 keeps 90.
    /// </summary>
    [Fact]
    public void Add_StartsFreshThenExtendsWithoutShrinkingSpan()
    {
        var j = new JailTime();
        Assert.True(j.Add(100, 60));
        Assert.Equal((160d, 60d), (j.Until, j.Span));
        Assert.False(j.Add(130, 60));  // extends, does not restart
        Assert.Equal((220d, 90d), (j.Until, j.Span));
        Assert.False(j.Add(210, 5));
        Assert.Equal((225d, 90d), (j.Until, j.Span));
        Assert.False(j.Active(225));  // Until itself is out
        Assert.True(j.Add(300, 30));  // expired: starts from now
        Assert.Equal((330d, 30d), (j.Until, j.Span));
    }

    [Theory]
    [InlineData(0d)]
    [InlineData(double.NaN)]
    [InlineData(double.PositiveInfinity)]
    public void Add_InvalidSeconds_ChangesNothing(double seconds)
    {
        var j = new JailTime();
        j.Add(0, 10);
        // Zero, NaN and infinite seconds leave Until at 10 and report no new sentence.
        Assert.False(j.Add(1, seconds));
        Assert.Equal(10, j.Until);
    }

    [Fact]
    public void SecondsLeft_RoundsUp_AddIsCappedFromNow()
    {
        var j = new JailTime();
        j.Add(0, 60);
        // A remainder of 0.2 s rounds up to 1. double.MaxValue is cut to now + CapSeconds, which
        // saturates the int form while SecondsLeftLong reports the full span.
        Assert.Equal((1, 0), (j.SecondsLeft(59.8), j.SecondsLeft(60)));
        j.Add(100, double.MaxValue);
        Assert.Equal(100 + JailTime.CapSeconds, j.Until);
        Assert.Equal(int.MaxValue, j.SecondsLeft(100));
        Assert.Equal(1_000_000_000_000_000L, j.SecondsLeftLong(100));
    }

    [Fact]
    public void Shorten_ReleasesOnlyWhenTimeRunsOut_FreeEndsAtOnce()
    {
        var j = new JailTime();
        Assert.False(j.Shorten(0, 5));  // nobody serving
        j.Add(0, 60);
        // Cutting 20 from an end of 60 at time 10 gives 40. Cutting 30 more reaches 10, which is
        // now, so the sentence ends and Until becomes NaN.
        Assert.False(j.Shorten(10, 20));
        Assert.False(j.Shorten(10, -100));  // never lengthens
        Assert.Equal(40, j.Until);
        Assert.True(j.Shorten(10, 30));
        Assert.True(double.IsNaN(j.Until));
        j.Add(20, 60);
        j.Free();
        Assert.Equal(0, j.Left(21));
        Assert.True(j.Add(21, 5));
    }

    /// <summary>
    /// The check is radial: 2.2 m straight out is still inside, while 1.6 m on both axes, about
    /// 2.26 m, is out. A drop of 2.6 m also counts as out.
    /// </summary>
    [Theory]
    [InlineData(2.2f, 0f, 0f, false)]
    [InlineData(1.6f, 0f, 1.6f, true)]
    [InlineData(0f, -2.6f, 0f, true)]
    public void Escaped_CylinderAroundTheCell(float dx, float dy, float dz, bool expected) => Assert.Equal(expected, JailTime.Escaped(dx, dy, dz));

    /// <summary>
    /// The label keeps only the two largest units, so 3725 drops its 5 seconds, while the clock
    /// keeps every unit.
    /// </summary>
    [Theory]
    [InlineData(-5, "0 sn", "0:00")]
    [InlineData(65, "1 dk 5 sn", "1:05")]
    [InlineData(3725, "1 sa 2 dk", "1:02:05")]
    [InlineData(90061, "1 gün 1 sa", "1 gün 01:01:01")]
    public void LabelAndClock_Format(long seconds, string label, string clock) =>
        Assert.Equal((label, clock), (JailTime.Label(seconds), JailTime.Clock(seconds)));

    /// <summary>
    /// The line is trimmed and matched without regard to case, and "1.000" reads as 1000. A missing
    /// or non-numeric count gives null.
    /// </summary>
    [Theory]
    [InlineData("/hapis 5", "hapis", 5)]
    [InlineData("  /HAPIS 1.000 ", "hapis", 1000)]
    [InlineData("/hapiskurtar 3", "hapis_kisalt", 3)]
    [InlineData("/hapiskurtar", "hapis_kurtar", 1)]
    [InlineData("/hapis", null, 0)]
    [InlineData("/hapis beş", null, 0)]
    [InlineData(null, null, 0)]
    public void ParseChat_KindAndMinutes(string? line, string? leaf, int minutes)
    {
        var r = JailTime.ParseChat(line);
        if (leaf == null) Assert.Null(r);
        else Assert.Equal((leaf, minutes), r.Value);
    }
}

public class HealMathTests
{
    /// <summary>
    /// A heal past the ceiling lifts the ceiling by the excess, so 80 + 50 over a ceiling of 100
    /// gives 130 and 130. Sums near int.MaxValue saturate instead of overflowing.
    /// </summary>
    [Theory]
    [InlineData(80, 100, 50, 130, 130)]  // ceiling raised by the refused part
    [InlineData(50, 100, 30, 100, 80)]
    [InlineData(50, 0, 30, 0, 50)]  // no ceiling
    [InlineData(int.MaxValue - 1, int.MaxValue - 1, 10, int.MaxValue, int.MaxValue)]
    public void Plan_RaisesCeilingThenFills(int health, int max, int amount, int newMax, int newHealth)
    {
        HealMath.Plan(health, max, amount, 100, out var m, out var h);
        Assert.Equal((newMax, newHealth), (m, h));
    }

    /// <summary>
    /// Damage is held to health − 1, and a doubled hit takes half that room: 9 / 2 = 4.
    /// </summary>
    [Theory]
    [InlineData(10, 3, false, 3)]
    [InlineData(10, 20, false, 9)]  // leaves one point
    [InlineData(10, 20, true, 4)]  // half the room when doubled
    [InlineData(1, 20, false, 20)]  // no floor at one point
    [InlineData(10, 0, false, 0)]
    public void SafeDamage_LeavesOnePoint(int health, int amount, bool doubled, int expected) =>
        Assert.Equal(expected, HealMath.SafeDamage(health, amount, doubled));

    [Theory]
    [InlineData(8, false, 7, 5, 5)]  // 5, then 2 of the 3 left
    [InlineData(20, true, 9, 5, 5)]  // 5 taken twice, then 4 of the 9 left
    [InlineData(20, false, 0)]
    public void BurstDamage_EachHitSeesTheHealthLeft(int health, bool doubled, int expected, params int[] hits) =>
        Assert.Equal(expected, HealMath.BurstDamage(health, hits, doubled));

    /// <summary>
    /// The label follows the real health change. No drop reads as shielded or not applied, and a
    /// drop equal to a request dealt in full gives null. Any other drop is spelled out with its
    /// size.
    /// </summary>
    [Theory]
    [InlineData(10, 10, 50, 50, true, "hasar kalkana takıldı")]
    [InlineData(10, 10, 50, 52, false, "hasar işlemedi")]
    [InlineData(20, 9, 10, 1, false, "9 hasar verdi (can 1 kaldı)")]
    [InlineData(10, 10, 50, 30, false, "20 hasar verdi (cam kemik)")]
    [InlineData(10, 10, 50, 45, true, "5 hasar verdi")]
    [InlineData(10, 10, 50, 40, false, null)]
    public void DamageLabel_FromHealthChange(int requested, int dealt, int before, int after, bool shielded, string? expected) =>
        Assert.Equal(expected, HealMath.DamageLabel(requested, dealt, before, after, shielded));

}
