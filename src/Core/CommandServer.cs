using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BradeVan.Core
{
    // Localhost-only HTTP surface for the external runner. Commands that change the game
    // need the shared secret when one is set.
    public sealed class CommandServer : IDisposable
    {
        /// <summary>
        /// Code is written as the HTTP status. Write sends an empty body when Json is null.
        /// </summary>
        public struct Result { public int Code; public string Json; public Result(int code, string json) { Code = code; Json = json; } }

        // Fixed string both ends hash with the per-session secret.
        public const string TokenMessage = "valmelix-command-v1";

        private readonly int port;
        private readonly Func<Command, Result> run;
        private readonly Func<string> status;
        /// <summary>
        /// Null when no secret was given. The token check is then skipped and every route is
        /// answered for any local caller.
        /// </summary>
        private readonly byte[] expectedToken;
        private TcpListener listener;
        private Thread thread;
        /// <summary>
        /// Volatile because Dispose sets this on another thread and the accept loop must see it.
        /// </summary>
        private volatile bool stopping;

        public int Port { get { return port; } }
        public Action<string> Log = _ => { };

        // /ekran: the query is handed over as it came in.
        public Func<System.Collections.Generic.Dictionary<string, string>, Result> Screenshot;

        // /dene/<ad>: deterministik bir denetim adımı.
        public Func<string, Result> TestStep;

        public CommandServer(int port, Func<Command, Result> run, Func<string> status, string secret)
        {
            this.port = port;
            this.run = run;
            // A null status falls back to a fixed body, so "durum" always answers.
            this.status = status ?? (() => "{\"ok\":true}");
            // Trimmed before hashing, so whitespace around the configured secret gives the same
            // token. A whitespace-only secret counts as none.
            expectedToken = string.IsNullOrWhiteSpace(secret) ? null : Encoding.ASCII.GetBytes(Token(secret.Trim()));
        }

        /// <summary>
        /// HMAC-SHA256 of TokenMessage keyed with the secret, as lowercase hex: 32 bytes give 64
        /// characters. The runner must send this same value in X-ValmeLix-Token.
        /// </summary>
        public static string Token(string secret)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                var bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(TokenMessage));
                var sb = new StringBuilder(64);
                foreach (var b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public void Start()
        {
            // Bound to loopback only, with a backlog of 64 pending connections.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start(64);
            // Background thread, so it does not keep the process alive when the game exits.
            thread = new Thread(Loop) { IsBackground = true, Name = "BradeVan-HTTP" };
            thread.Start();
        }

        void Loop()
        {
            while (!stopping)
            {
                TcpClient client;
                // Accept throws once the listener is stopped. The flag tells shutdown apart from a
                // one-off failure, which is retried.
                try { client = listener.AcceptTcpClient(); }
                catch { if (stopping) break; continue; }
                // Serve off the accept loop so a slow client cannot hold the next one.
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    // Bounds how long a silent or stalled client can hold a pool thread.
                    client.ReceiveTimeout = 3000;
                    client.SendTimeout = 3000;
                    var stream = client.GetStream();
                    var head = ReadHead(stream);
                    // An unusable request line is closed without any reply.
                    if (head == null) return;
                    var result = Answer(head);
                    Write(stream, result);
                }
                catch (Exception ex) { Log("Komut yanıtlanamadı: " + ex.Message); }
            }
        }

        // Everything this server reports is game state; a page in a browser that reads it
        // through a user's own session is not a caller we accept, regardless of the secret.
        sealed class Head
        {
            public string Method, Target;
            // A list, because a header can legitimately repeat. Two `Origin:` lines must
            // read as two values, not as the last one overwriting the first.
            public readonly Dictionary<string, List<string>> Headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        }

        static Head ReadHead(System.IO.Stream s)
        {
            // Reads one byte at a time, so nothing past the header is consumed; any body is never
            // read. Capped at 16 KiB.
            var raw = new List<byte>(1024);
            int b, crlf = 0;
            while (raw.Count < 16 * 1024 && (b = s.ReadByte()) >= 0)
            {
                raw.Add((byte)b);
                // crlf counts consecutive CR/LF bytes. Four means "\r\n\r\n", and two LFs in a row
                // accept bare "\n" line endings.
                crlf = (b == '\r' || b == '\n') ? crlf + 1 : 0;
                if (crlf == 4 || (crlf >= 2 && raw.Count >= 2 && raw[raw.Count - 1] == 10 && raw[raw.Count - 2] == 10)) break;
            }
            // On EOF or at the cap, whatever arrived is parsed as it stands.
            var lines = Encoding.UTF8.GetString(raw.ToArray()).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            if (lines.Length == 0) return null;
            var first = lines[0].Split(' ');
            // Needs at least a method and a target. The HTTP version is not checked.
            if (first.Length < 2) return null;
            var h = new Head { Method = first[0].ToUpperInvariant(), Target = first[1] };
            for (int i = 1; i < lines.Length; i++)
            {
                int c = lines[i].IndexOf(':');
                // c > 0 skips the blank terminator lines and lines with an empty name.
                if (c > 0)
                {
                    var name = lines[i].Substring(0, c).Trim();
                    List<string> values;
                    if (!h.Headers.TryGetValue(name, out values)) h.Headers[name] = values = new List<string>();
                    // Splits at the first colon only, so colons inside a value are kept.
                    values.Add(lines[i].Substring(c + 1).Trim());
                }
            }
            return h;
        }

        Result Answer(Head h)
        {
            // Any Origin or Referer header, even an empty one, and any preflight is refused before
            // routing and before the token check. Browsers attach these to page-made requests.
            if (h.Headers.ContainsKey("Origin") || h.Headers.ContainsKey("Referer") || h.Method == "OPTIONS")
                return new Result(403, "{\"ok\":false,\"reason\":\"ORIGIN_FORBIDDEN\"}");
            if (h.Method != "GET" && h.Method != "POST")
                return new Result(405, "{\"ok\":false,\"reason\":\"METHOD\"}");
            var path = h.Target;
            int q = path.IndexOf('?');
            string route = q < 0 ? path : path.Substring(0, q);
            var query = ParseQuery(q < 0 ? null : path.Substring(q + 1));
            string rel;
            // A '+' in the path stays a literal plus; in ParseQuery it becomes a space. Slashes
            // are trimmed, so "/ping/" and "ping" match.
            try { rel = Uri.UnescapeDataString(route.Replace("+", "%2B")).Trim('/'); }
            catch { return new Result(400, "{\"ok\":false,\"reason\":\"PATH\"}"); }

            // These read-only routes are answered without the token.
            switch (rel.ToLowerInvariant())
            {
                case "": case "ping":
                    return new Result(200, "{\"ok\":true,\"game\":\"bradevan\"}");
                case "komutlar":
                    return new Result(200, Catalog.ListJson());
                case "durum":
                    return new Result(200, status());
            }

            // Everything past here can change the game.
            if (expectedToken != null && !TokenOk(h))
                return new Result(401, "{\"ok\":false,\"reason\":\"TOKEN_INVALID\",\"mesaj\":\"Oyunu ValmeLix'den yeniden açın.\"}");

            // Fotoğraf: komut fabrikasında HTTP yanıtı dışında taşıyacak bir kanal yok,
            // o yüzden yoldan önce ayrı ama aynı erişim sınırı altında karşılanır.
            if (rel.Equals("ekran", StringComparison.OrdinalIgnoreCase))
            {
                // The route answers 404 until a handler is attached.
                if (Screenshot == null) return new Result(404, "{\"ok\":false,\"reason\":\"EKRAN_YOK\"}");
                return Screenshot(query);
            }
            if (rel.StartsWith("dene/", StringComparison.OrdinalIgnoreCase))
            {
                if (TestStep == null) return new Result(404, "{\"ok\":false,\"reason\":\"DENE_YOK\"}");
                // Drops the "dene/" prefix. Any further slashes stay in the step name.
                return TestStep(rel.Substring(5).ToLowerInvariant());
            }

            // A null from Command.Parse is answered with 400.
            var cmd = Command.Parse(rel, query);
            if (cmd == null) return new Result(400, "{\"ok\":false,\"reason\":\"bilinmeyen komut\"}");
            return run(cmd);
        }

        // A header may repeat or join values with commas. Compare with a fixed number of
        // operations so a caller cannot learn how much of the secret matched.
        bool TokenOk(Head h)
        {
            List<string> values;
            // The lookup is case-insensitive through the Headers comparer.
            if (!h.Headers.TryGetValue("X-ValmeLix-Token", out values)) return false;
            // One matching part is enough. Results are OR-ed with no early exit, so every
            // candidate is compared. Parts are lowercased because the expected token is lowercase
            // hex.
            bool ok = false;
            foreach (var value in values)
                foreach (var part in value.Split(','))
                    ok |= FixedEquals(expectedToken, Encoding.ASCII.GetBytes(part.Trim().ToLowerInvariant()));
            return ok;
        }
        static bool FixedEquals(byte[] a, byte[] b)
        {
            // The length difference is folded into diff. The loop always runs the expected length,
            // and missing input bytes compare against 0.
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ (i < b.Length ? b[i] : 0);
            return diff == 0;
        }

        public static Dictionary<string, string> ParseQuery(string raw)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            // Never returns null. An absent query gives an empty dictionary.
            if (string.IsNullOrEmpty(raw)) return d;
            foreach (var pair in raw.Split('&'))
            {
                int i = pair.IndexOf('=');
                // Pairs with no '=' or an empty name are dropped. A repeated key keeps its last
                // value.
                if (i <= 0) continue;
                // '+' becomes a space before unescaping, as in form encoding. A badly escaped
                // value is skipped silently.
                try { d[pair.Substring(0, i)] = Uri.UnescapeDataString(pair.Substring(i + 1).Replace('+', ' ')); }
                catch { }
            }
            return d;
        }

        static void Write(System.IO.Stream s, Result r)
        {
            // Content-Length must count UTF-8 bytes, not characters, because bodies carry
            // non-ASCII text.
            var body = Encoding.UTF8.GetBytes(r.Json ?? "");
            // No CORS header: the runner is a localhost process, and a browser page that
            // read this port through somebody else's origin must not get an answer.
            var head = "HTTP/1.1 " + r.Code + " " + Phrase(r.Code) + "\r\n"
                + "Content-Type: application/json; charset=utf-8\r\n"
                + "Cache-Control: no-store\r\nConnection: close\r\n"
                + "Content-Length: " + body.Length + "\r\n\r\n";
            var headBytes = Encoding.ASCII.GetBytes(head);
            s.Write(headBytes, 0, headBytes.Length);
            s.Write(body, 0, body.Length);
            s.Flush();
        }

        static string Phrase(int code)
        {
            switch (code)
            {
                case 200: return "OK"; case 400: return "Bad Request"; case 401: return "Unauthorized";
                case 403: return "Forbidden"; case 404: return "Not Found"; case 405: return "Method Not Allowed";
                // Unlisted codes get a generic phrase; clients act on the number.
                case 409: return "Conflict"; case 503: return "Service Unavailable"; default: return "Status";
            }
        }

        public void Dispose()
        {
            // Set before Stop, so the exception from the blocked Accept ends the loop instead of
            // retrying. Requests already queued still finish.
            stopping = true;
            try { listener?.Stop(); } catch { }
        }
    }
}
