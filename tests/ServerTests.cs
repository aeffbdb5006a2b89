/*
 * Tests that talk to CommandServer over real loopback sockets with hand-written HTTP, so that
 * header case, bare line feeds and unusual methods reach the server exactly as written. Each test
 * starts its own server on a fresh port, with a handler that records every Command it receives in
 * ran. Dispose stops every server that was started. Together the tests fix the order of checks:
 * requests that look like they come from a browser get 403 before routing or any token check,
 * read-only routes answer without a token, and command, /ekran and /dene routes need the token
 * derived from the secret.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using BradeVan.Core;
using Xunit;

namespace BradeVan.Tests;

public sealed class ServerTests : IDisposable
{
    const string Secret = "s3cret";
    /// <summary>
    /// Tok is derived from the test secret the same way the server derives its own token, so it is
    /// the one value the server accepts.
    /// </summary>
    static readonly string Tok = CommandServer.Token(Secret);
    static readonly string TokH = "X-ValmeLix-Token: " + Tok;
    readonly List<CommandServer> servers = new List<CommandServer>();
    readonly List<Command> ran = new List<Command>();

    CommandServer Start(string secret = Secret, Func<string> status = null)
    {
        // A free loopback port, released for the server to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The handler answers with the name of the command it ran, so tests can check which
        // definition the route matched.
        var s = new CommandServer(port, c => { lock (ran) ran.Add(c); return new CommandServer.Result(200, "{\"ran\":\"" + c.Def.Name + "\"}"); }, status, secret);
        s.Start();
        servers.Add(s);
        return s;
    }

    public void Dispose() { foreach (var s in servers) s.Dispose(); }

    // Sends raw bytes; the server closes the connection after its answer.
    static (int Code, string Body, string Head) Send(CommandServer s, string request)
    {
        // The 5 s receive timeout makes a server that never closes the connection fail the test
        // instead of hanging it.
        using var c = new TcpClient { ReceiveTimeout = 5000 };
        c.Connect(IPAddress.Loopback, s.Port);
        var stream = c.GetStream();
        stream.Write(Encoding.UTF8.GetBytes(request));
        var buf = new MemoryStream();
        // Reads until the server closes the connection, so the whole reply is in the buffer.
        stream.CopyTo(buf);
        var text = Encoding.UTF8.GetString(buf.ToArray());
        int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        Assert.True(split > 0, "no HTTP reply: " + text);
        var head = text.Substring(0, split);
        // The status code is the second space-separated field of the status line.
        return (int.Parse(head.Split(' ')[1]), text.Substring(split + 4), head);
    }

    /// <summary>
    /// Each extra header gets its own line, and a blank line ends the head.
    /// </summary>
    static string Get(string target, params string[] headers) =>
        "GET " + target + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + string.Concat(Array.ConvertAll(headers, h => h + "\r\n")) + "\r\n";

    [Theory]
    [InlineData("/", "\"game\":\"bradevan\"")]
    [InlineData("/ping", "\"game\":\"bradevan\"")]
    [InlineData("/PING/?x=1", "\"game\":\"bradevan\"")]
    [InlineData("/komutlar", "{\"ok\":true,\"komutlar\":[{\"ad\":\"para_ver\"")]
    [InlineData("/durum", "{\"ad\":\"ığüş\"}")]
    public void ReadOnlyRoutes_AnswerWithoutToken(string target, string expected)
    {
        // Route names ignore case, a trailing slash and the query. The status body here holds
        // non-ASCII letters, so its UTF-8 byte count is larger than its character count.
        var r = Send(Start(status: () => "{\"ad\":\"ığüş\"}"), Get(target));
        Assert.Equal(200, r.Code);
        Assert.Contains(expected, r.Body);
        Assert.Contains("Content-Length: " + Encoding.UTF8.GetByteCount(r.Body), r.Head);  // bytes, not chars
    }

    /// <summary>
    /// Without a status delegate, /durum still answers 200 with a fixed body.
    /// </summary>
    [Fact]
    public void Durum_WithoutStatus_AnswersFixedBody() => Assert.Equal("{\"ok\":true}", Send(Start(), Get("/durum")).Body);

    [Theory]
    [InlineData(null)]
    [InlineData("X-ValmeLix-Token: 0000")]
    [InlineData("X-ValmeLix-Token: {0}0")]  // longer than the token
    [InlineData("X-Other-Token: {0}")]
    public void Command_WithMissingOrWrongToken_Is401(string? header)
    {
        // "{0}" is filled with the real token. So the rows cover no header, a wrong value, the
        // token with an extra character, and the token under another header name.
        var r = Send(Start(), Get("/para_ver:5", header == null ? new string[0] : new[] { string.Format(header, Tok) }));
        Assert.Equal(401, r.Code);
        Assert.Contains("TOKEN_INVALID", r.Body);
        Assert.Empty(ran);
    }

    [Theory]
    [InlineData("X-ValmeLix-Token: {0}")]
    [InlineData("x-valmelix-token:{1}")]  // header name and hex case ignored
    [InlineData("X-ValmeLix-Token: bogus, {0}")]  // comma-joined values
    [InlineData("X-ValmeLix-Token: bogus", "X-ValmeLix-Token: {0}")]  // repeated header
    public void Command_WithRightToken_Runs(params string[] headers)
    {
        // "{1}" is the upper-case token. The query's "+" decodes to a space, and the amount comes
        // from the number after the colon.
        var r = Send(Start(), Get("/para_ver:7?user=Ali+Veli", Array.ConvertAll(headers, x => string.Format(x, Tok, Tok.ToUpperInvariant()))));
        Assert.Equal((200, "{\"ran\":\"para_ver\"}"), (r.Code, r.Body));
        var c = Assert.Single(ran);
        Assert.Equal((7, "Ali Veli"), (c.Amount, c.Viewer));
    }

    [Theory]
    [InlineData(null, "")]
    [InlineData("   ", "")]
    [InlineData(" s3cret\t", "X-ValmeLix-Token: ")]  // trimmed before hashing
    public void Secret_BlankNeedsNoToken_OtherwiseTrimmed(string? secret, string? header) =>
        Assert.Equal(200, Send(Start(secret: secret), Get("/kir", header == "" ? new string[0] : new[] { header + Tok })).Code);

    [Fact]
    public void Token_IsLowercaseHexHmacOfFixedMessage()
    {
        // The token is HMAC-SHA256 keyed by the secret over a fixed message, written as lower-case
        // hex.
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes("k"), Encoding.UTF8.GetBytes("valmelix-command-v1"));
        Assert.Equal(Convert.ToHexString(mac).ToLowerInvariant(), CommandServer.Token("k"));
    }

    [Theory]
    [InlineData("GET /ping HTTP/1.1\r\nOrigin: http://evil.example\r\n\r\n")]
    [InlineData("GET /kir HTTP/1.1\r\nX-ValmeLix-Token: {0}\r\norigin: null\r\n\r\n")]
    [InlineData("GET /ping HTTP/1.1\r\nReferer:\r\n\r\n")]
    [InlineData("OPTIONS /kir HTTP/1.1\r\nX-ValmeLix-Token: {0}\r\n\r\n")]
    public void BrowserRequests_Are403BeforeRoutingAndToken(string request)
    {
        // An Origin header with any value (even "null"), an empty Referer, or the OPTIONS method
        // is refused. This holds even on /ping and with a valid token, and no command runs.
        var r = Send(Start(), string.Format(request, Tok));
        Assert.Equal(403, r.Code);
        Assert.Contains("ORIGIN_FORBIDDEN", r.Body);
        Assert.Empty(ran);
    }

    [Theory]
    [InlineData("PUT")]
    [InlineData("HEAD")]
    public void OtherMethods_Are405(string method) =>
        Assert.StartsWith("HTTP/1.1 405 Method Not Allowed", Send(Start(), method + " /ping HTTP/1.1\r\n\r\n").Head);

    [Fact]
    public void EscapedPath_IsDecodedAndFolded()
    {
        // The path is percent-decoded as UTF-8 and then folded, so this spelling still matches the
        // kir command.
        Assert.Equal(200, Send(Start(), Get("/K%C4%B1r:30", TokH)).Code);
        Assert.Equal("kir", Assert.Single(ran).Def.Name);
    }

    [Theory]
    [InlineData("/bilinmeyen", 400, "bilinmeyen komut")]
    [InlineData("/ekran", 404, "EKRAN_YOK")]
    [InlineData("/dene/adim", 404, "DENE_YOK")]
    public void UnknownCommand400_EkranAndDeneWithoutHandler404(string target, int code, string reason)
    {
        // An unknown command gives 400. /ekran and /dene give 404 while no handler is set, even
        // with a valid token.
        var r = Send(Start(), Get(target, TokH));
        Assert.Equal(code, r.Code);
        Assert.Contains(reason, r.Body);
    }

    [Fact]
    public void EkranAndDene_ReachHandlersOnlyWithToken()
    {
        var s = Start();
        Dictionary<string, string> query = null;
        string step = null;
        s.Screenshot = q => { query = q; return new CommandServer.Result(200, "{\"shot\":1}"); };
        s.TestStep = n => { step = n; return new CommandServer.Result(409, null); };
        // Without a token both routes give 401, and neither handler is called.
        Assert.Equal(401, Send(s, Get("/ekran")).Code);
        Assert.Equal(401, Send(s, Get("/dene/x")).Code);
        Assert.Null(query ?? (object)step);

        // The route name ignores case, and the query reaches the handler already parsed into a
        // dictionary.
        Assert.Equal("{\"shot\":1}", Send(s, Get("/EKRAN?w=640", TokH)).Body);
        Assert.Equal("640", query["w"]);
        var r = Send(s, Get("/Dene/Jail/Open+1", TokH));
        // The step name is the rest of the path in lower case, with "+" kept as is.
        Assert.Equal("jail/open+1", step);
        Assert.StartsWith("HTTP/1.1 409 Conflict", r.Head);
        // A null body is sent as an empty one, with its status reason phrase still filled in.
        Assert.Contains("Content-Length: 0", r.Head);
    }

    [Fact]
    public void BareLineFeeds_EndTheHead() => Assert.Equal(200, Send(Start(), "GET /ping HTTP/1.1\nHost: x\n\n").Code);

    [Fact]
    public void ParseQuery_DecodesAndDropsBadPairs()
    {
        // A repeated key keeps its last value. "+" and percent escapes are decoded, and an empty
        // value is kept. Pairs with no "=" or an empty key are dropped, which leaves 3 keys.
        var q = CommandServer.ParseQuery("a=1&a=2&b=x+y%21&noeq&=v&c=");
        Assert.Equal(("2", "x y!", "", 3), (q["a"], q["b"], q["c"], q.Count));
        Assert.Empty(CommandServer.ParseQuery(null));
    }
}
