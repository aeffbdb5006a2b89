/*
 * Checks how Command.Parse turns a request path and query into a catalog command with its amount,
 * second value, viewer and gift. It also covers the helpers Parse relies on: Number, CleanName,
 * Catalog lookups and guest pacing by host version. Q.Of builds the query each case passes in.
 */
using System;
using System.Collections.Generic;
using BradeVan.Core;
using Xunit;

namespace BradeVan.Tests;

static class Q
{
    public static Dictionary<string, string> Of(params string[] pairs)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each pair is split at its first '=', so "a=b=c" gives key "a" and value "b=c". A
        // repeated key keeps its last value, and a null array gives an empty query.
        foreach (var p in pairs ?? new string[0]) d[p.Substring(0, p.IndexOf('='))] = p.Substring(p.IndexOf('=') + 1);
        return d;
    }
}

public class CommandTests
{
    /// <summary>
    /// Slashes are dropped and Turkish letters fold to ASCII lower case before lookup, so "IŞINLA"
    /// finds "isinla".
    /// </summary>
    [Theory]
    [InlineData("give_money", "para_ver")]
    [InlineData("/paraver/", "para_ver")]
    [InlineData("hapistenkurtar", "hapis_kurtar")]
    [InlineData("Kır", "kir")]
    [InlineData("DİRİLT", "dirilt")]
    [InlineData("IŞINLA", "isinla")]
    [InlineData("Ağır_Çekim", "agir_cekim")]
    public void Parse_FindsAliasesAndFoldsTurkish(string? path, string name) => Assert.Equal(name, Command.Parse(path, null).Def.Name);

    [Theory]
    [InlineData("bilinmeyen")]
    [InlineData("  /  ")]
    [InlineData(null)]
    public void Parse_UnknownName_IsNull(string? path) => Assert.Null(Command.Parse(path, Q.Of("amount=5")));

    /// <summary>
    /// The path reads "name:amount:second". A missing or zero amount takes the command's default,
    /// and each value is held to that command's range, so a second of 150 becomes 100.
    /// </summary>
    [Theory]
    [InlineData("/karanlik:5:20", 5, 20)]
    [InlineData("karanlik:5:150", 5, 100)]
    [InlineData("karanlik:7", 7, 0)]
    [InlineData("kalkan:5:20", 5, 0)]  // no second range
    [InlineData("para_ver:0", 5, 0)]  // the default
    [InlineData("para_ver", 5, 0)]
    [InlineData("para_ver:250", 20, 0)]  // cut to MaxAmount
    [InlineData("deger_artir:2", 5, 0)]  // raised to MinAmount
    [InlineData("jumpscare", 0, 0)]
    public void Parse_AmountAndSecond(string? path, int amount, int second)
    {
        var c = Command.Parse(path, null);
        Assert.Equal((amount, second), (c.Amount, c.Second));
    }

    /// <summary>
    /// The query is read only when the path gives no amount. Keys are tried amount before miktar
    /// and value before param, and blank values are skipped.
    /// </summary>
    [Theory]
    [InlineData("para_ver", 7, "amount=7", "miktar=8")]
    [InlineData("para_ver", 8, "amount= ", "miktar=8")]
    [InlineData("para_ver", 9, "value=9", "param=3")]
    [InlineData("para_ver:2", 2, "amount=7")]  // a path parameter wins
    [InlineData("para_ver:", 7, "amount=7")]  // an empty one does not
    public void Parse_QueryAmountKeysInOrder(string? path, int amount, params string[] query) =>
        Assert.Equal(amount, Command.Parse(path, Q.Of(query)).Amount);

    /// <summary>
    /// A blank user falls through to nickname. The viewer key is not read, so that case gets the
    /// fallback name.
    /// </summary>
    [Theory]
    [InlineData("Ali", "user=Ali", "nickname=Veli")]
    [InlineData("Veli", "user=  ", "nickname=Veli")]
    [InlineData("İzleyici", "viewer=Ali")]
    public void Parse_ViewerFromFirstNonBlankKey(string viewer, params string[] query) =>
        Assert.Equal(viewer, Command.Parse("kir", Q.Of(query)).Viewer);

    [Theory]
    [InlineData(null)]
    [InlineData("Gül", "hediye=Gül")]
    [InlineData("Rose", "gift=Rose", "hediye=Gül")]
    public void Parse_GiftFromQuery(string? gift, params string[] query) => Assert.Equal(gift, Command.Parse("kir", Q.Of(query)).Gift);

    /// <summary>
    /// The sign is ignored, an overflowing run saturates, and null returns the fallback argument.
    /// </summary>
    [Theory]
    [InlineData("x12a34", 12)]
    [InlineData("-5", 5)]
    [InlineData("99999999999", int.MaxValue)]
    [InlineData(null, -1)]
    public void Number_FirstRunOfDigits(string? param, int expected) => Assert.Equal(expected, Command.Number(param, -1));

    /// <summary>
    /// The 24 limit counts code points, so a surrogate pair at the edge stays whole. Blank input
    /// becomes the fallback name.
    /// </summary>
    [Theory]
    [InlineData("A<b>\u0001c\u007f", "Abc")]
    [InlineData("\t\n", "İzleyici")]
    [InlineData("abcdefghijklmnopqrstuvwxyz", "abcdefghijklmnopqrstuvwx")]
    [InlineData("abcdefghijklmnopqrstuvw\U0001F600z", "abcdefghijklmnopqrstuvw\U0001F600")]
    [InlineData(" abcdefghijklmnopqrstuv x", "abcdefghijklmnopqrstuv")]  // trimmed after the cut
    public void CleanName_DropsUnsafeCharsAndCutsAt24(string raw, string expected) => Assert.Equal(expected, Command.CleanName(raw));

    /// <summary>
    /// Every name must already be folded, and every name, alias and Opposite must resolve through
    /// Find.
    /// </summary>
    [Fact]
    public void EveryNameAndAlias_FindsItsOwnCommand()
    {
        foreach (var def in Catalog.All)
        {
            Assert.Equal(def.Name, Catalog.Fold(def.Name));
            Assert.Same(def, Catalog.Find(def.Name));
            foreach (var alias in def.Aliases) Assert.Same(def, Catalog.Find(alias));
            Assert.NotNull(Catalog.Find(def.Opposite));
        }
    }

    /// <summary>
    /// A null host version still yields a per-command pace.
    /// </summary>
    [Theory]
    [InlineData("0.2.14", "titret", 0)]  // FreeHostVersion is tested first
    [InlineData("0.2.11", "titret", 0.5)]
    [InlineData("0.2.11", "kalkan", 0.05)]
    [InlineData(null, "jumpscare", 4)]
    [InlineData("0.2.10", "oldur", 1)]  // cooldown capped at 1
    public void GuestPaceSeconds_ByHostVersion(string? host, string command, double expected) =>
        Assert.Equal(expected, Catalog.GuestPaceSeconds(Catalog.Find(command), host));
}
