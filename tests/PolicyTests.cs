/*
 * Unit tests for HostPolicy, the host's ordered checks on a guest request, and RateLimiter, its
 * per-actor limits. They also cover Router, which picks where a command runs and reads the host's
 * mod state from its room property. Versions are compared only on their first two numbers: 0.2.7,
 * 0.2.9, 0.2.30 and 0.2.99 all match each other, while 0.1.x, 0.3.x or another protocol do not.
 */
using System.Collections.Generic;
using BradeVan.Core;
using Xunit;

namespace BradeVan.Tests;

public class HostPolicyTests
{
    /// <summary>
    /// The room property of a host whose mod is version 0.2.7 and accepting.
    /// </summary>
    static readonly string Prop = Wire.PropertyValue("0.2.7", true);

    /// <summary>
    /// Every request carries amount 5 and viewer "Ali"; only protocol and version vary.
    /// </summary>
    static Wire.RequestData Req(string command, int protocol = Wire.Protocol, string version = "0.2.9") =>
        new Wire.RequestData { Protocol = protocol, ModVersion = version, RequestId = 1, Command = command, Amount = 5, Viewer = "Ali" };

    /// <summary>
    /// "kir" is disabled; the "KIR" request below still finds it, so command lookup ignores case.
    /// </summary>
    static HostPolicy Policy() => new HostPolicy { ModVersion = "0.2.30", Disabled = new HashSet<string> { "kir" } };

    /// <summary>
    /// Defaults to in a room, actor 1, time 0, and drops the found definition.
    /// </summary>
    static string Check(HostPolicy p, Wire.RequestData req, object prop = null, bool inRoom = true, int actor = 1, double now = 0) =>
        p.Check(req, inRoom, prop ?? Prop, actor, now, out _);

    [Fact]
    public void Check_ReportsTheFirstFailingRuleInOrder()
    {
        var p = Policy();
        p.Accepting = false;
        // Each step mends the previous failure while every later check would still fail.
        Assert.Equal(Reason.NotInRoom, Check(p, Req("nope", 2), "x", false));
        Assert.Equal(Reason.Off, Check(p, Req("nope", 2), "x"));
        p.Accepting = true;
        Assert.Equal(Reason.NoMod, Check(p, Req("nope", 2), "garbage"));
        Assert.Equal(Reason.Version, Check(p, Req("nope", 2)));
        // A valid protocol now passes the version rule, so an unknown name is the first failure
        // and no definition comes back.
        Assert.Equal(Reason.Unknown, p.Check(Req("nope"), true, Prop, 1, 0, out var def));
        Assert.Null(def);
        Assert.Equal(Reason.CommandOff, p.Check(Req("KIR"), true, Prop, 1, 0, out def));
        Assert.Equal("kir", def.Name);  // def stays set once found
        // karanlik is a local command the host will not run for a guest; kalkan is local too but
        // allowed.
        Assert.Equal(Reason.LocalOnly, Check(p, Req("karanlik")));
        Assert.Null(Check(p, Req("kalkan")));  // local but redirectable
        Assert.Null(Check(p, Req("esya")));
    }

    /// <summary>
    /// Any one of protocol, request version or property version out of line fails with Version;
    /// "1|0.2.7|1" against 0.2.9 alone passes.
    /// </summary>
    [Theory]
    [InlineData(2, "0.2.9", "1|0.2.7|1")]
    [InlineData(1, "0.3.0", "1|0.2.7|1")]
    [InlineData(1, "0.2.9", "2|0.2.7|1")]
    [InlineData(1, "0.2.9", "1|0.1.7|1")]
    public void Check_AnyVersionMismatch_IsVersion(int protocol, string version, string property) =>
        Assert.Equal(Reason.Version, Check(Policy(), Req("para_ver", protocol, version), property));

    [Fact]
    public void Check_RateLimitIsPerActorAndRefusalsDoNotUseTheWindow()
    {
        // One call per minute; the disabled "kir" is refused before the limiter, so para_ver at 1
        // s still gets the slot, para_al at 2 s is too fast for actor 7, and actor 8 has its own
        // window.
        var p = Policy();
        p.Limiter.PerMinute = 1;
        Assert.Equal(Reason.CommandOff, Check(p, Req("kir"), actor: 7));
        Assert.Null(Check(p, Req("para_ver"), actor: 7, now: 1));
        Assert.Equal(Reason.TooFast, Check(p, Req("para_al"), actor: 7, now: 2));
        Assert.Null(Check(p, Req("para_al"), actor: 8, now: 2));
    }
}

public class RateLimiterTests
{
    [Fact]
    public void Allow_HalfPacePerCommand_AndAMinuteOfAllowedCalls()
    {
        // Two limits per key: a command must wait half its pace (0.125 s for jumpscare, so 0.1 is
        // refused), and at most PerMinute allowed calls fall in the last 60 s.
        var r = new RateLimiter { PerMinute = 2 };
        var scare = Catalog.Find("jumpscare");  // pace 0.25 s
        Assert.True(r.Allow("a", scare, 0));
        Assert.True(r.Allow("a", Catalog.Find("kir"), 0.01));
        Assert.False(r.Allow("a", scare, 0.1));  // under half its pace
        Assert.False(r.Allow("a", scare, 59.9));  // two in the last minute
        Assert.True(r.Allow("b", scare, 59.9));
        Assert.True(r.Allow("a", scare, 60));  // the call at 0 has left; refusals were not counted
    }
}

public class RouterTests
{
    /// <summary>
    /// Local commands always run here; host commands run here when this game is master or alone,
    /// whatever the host's state; otherwise they go to the host only when its mod is Ready.
    /// </summary>
    [Theory]
    [InlineData(Scope.Local, false, HostMod.Missing, Route.RunHere)]
    [InlineData(Scope.Host, true, HostMod.Closed, Route.RunHere)]
    [InlineData(Scope.Host, false, HostMod.Ready, Route.AskHost)]
    [InlineData(Scope.Host, false, HostMod.Missing, Route.HostCannot)]
    [InlineData(Scope.Host, false, HostMod.Closed, Route.HostCannot)]
    public void Decide_ByScopeRoleAndHost(Scope scope, bool masterOrSolo, HostMod host, Route expected) =>
        Assert.Equal(expected, Router.Decide(new CommandDef { Name = "x", Scope = scope }, masterOrSolo, host));

    [Theory]
    [InlineData(HostMod.Missing, Reason.NoMod)]
    [InlineData(HostMod.OtherVersion, Reason.Version)]
    [InlineData(HostMod.Closed, Reason.Off)]
    [InlineData(HostMod.Ready, null)]
    public void Warning_NamesTheHostProblem(HostMod host, string? reason)
    {
        // Ready has no warning; each other state's warning opens with the Turkish text of its
        // reason.
        if (reason == null) Assert.Null(Router.Warning(host));
        else Assert.StartsWith(Reason.Turkish(reason), Router.Warning(host));
    }

    /// <summary>
    /// The property reads "protocol|version|open": a last field of 0 is Closed, another protocol or
    /// minor version is OtherVersion. Two or four fields, null, or an int are Missing, never Ready.
    /// </summary>
    [Theory]
    [InlineData("1|0.2.99|1", HostMod.Ready)]
    [InlineData("1|0.2.99|0", HostMod.Closed)]
    [InlineData("2|0.2.30|1", HostMod.OtherVersion)]
    [InlineData("1|0.3.0|1", HostMod.OtherVersion)]
    [InlineData("1|0.2.30", HostMod.Missing)]
    [InlineData("1|a|b|1", HostMod.Missing)]  // a '|' in the version
    [InlineData(null, HostMod.Missing)]
    [InlineData(1, HostMod.Missing)]
    public void ReadHost_NeverReadsMalformedAsReady(object? property, HostMod expected) =>
        Assert.Equal(expected, Router.ReadHost(property, "0.2.30"));
}
