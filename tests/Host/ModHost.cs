using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using BepInEx.Bootstrap;
using BradeVan.Core;
using UnityEngine;
using Xunit;

namespace BradeVan.Tests
{
    /// <summary>
    /// The mod loaded once per test run, as the start loads it (src keeps statics): the real
    /// Plugin through the chainloader into the stand-in engine, at the game's main menu, with a
    /// secret from BRADEVAN_SECRET and its own root, port and LocalApplicationData.
    /// </summary>
    public sealed class ModHost
    {
        static readonly Lazy<ModHost> one = new Lazy<ModHost>(() => new ModHost());
        public static ModHost Instance => one.Value;

        public const string Secret = "deneme-anahtari";
        public readonly string Root;
        public readonly string Data;
        public readonly int Port;
        readonly StringBuilder output = new StringBuilder();
        readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        ModHost()
        {
            Root = Path.Combine(Path.GetTempPath(), "bradevan-test-" + Guid.NewGuid().ToString("N"));
            Data = Path.Combine(Root, "veri");
            Port = FreePort();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            Environment.SetEnvironmentVariable("BRADEVAN_SECRET", Secret);
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            // LocalApplicationData must exist, or .NET names none and calisan.json lands in the working folder.
            Directory.CreateDirectory(Data);
            File.WriteAllText(Path.Combine(Root, "config", Plugin.Guid + ".cfg"), $"[Bağlantı]\nPort = {Port}\n");
            var tee = new Tee(Console.Out, output);
            Console.SetOut(tee);
            Chainloader.Start(Root, typeof(Plugin).Assembly);
            GameWorld.Boot();
            Frames(0.1);
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>GET on the mod's port, with the token unless asked not to.</summary>
        public (int Code, string Body) Get(string path, bool token = true)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{Port}{path}");
            if (token) req.Headers.Add("X-ValmeLix-Token", CommandServer.Token(Secret));
            var res = http.Send(req);
            return ((int)res.StatusCode, res.Content.ReadAsStringAsync().Result);
        }

        /// <summary>Runs frames until the stand-in clock has moved by seconds.</summary>
        public void Frames(double seconds, double step = 1 / 30.0) => EngineLoop.Run(seconds, step);

        /// <summary>Where the console stands now; Said(mark) is what was printed since.</summary>
        public int Mark() { lock (output) return output.Length; }
        public string Said(int mark) { lock (output) return output.ToString(mark, output.Length - mark); }

        /// <summary>
        /// A fresh single-player level, playable: from the main menu through /dene/tekoyuncu,
        /// later by loading the level again, then past the 2.5 s play gate.
        /// </summary>
        public void Level()
        {
            if (SemiFunc.IsMainMenu()) Assert.Equal(200, Get("/dene/tekoyuncu").Code);
            else EngineLoop.Post(GameWorld.StartSingleplayer);
            Frames(3.5);
            Assert.True(SemiFunc.RunIsLevel());
        }

        /// <summary>A gift over HTTP, answered 200, then frames enough for it to run.</summary>
        public string Gift(string command, string viewer = "izleyici", double seconds = 0.5)
        {
            var (code, body) = Get("/" + command + "?user=" + viewer + "&gift=gul");
            Assert.True(code == 200, body);
            Frames(seconds);
            return body;
        }

        public static PlayerAvatar Me => SemiFunc.PlayerAvatarLocal();

        sealed class Tee : TextWriter
        {
            readonly TextWriter a; readonly StringBuilder b;
            public Tee(TextWriter a, StringBuilder b) { this.a = a; this.b = b; }
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char value) { lock (b) b.Append(value); a.Write(value); }
            public override void Write(string value) { lock (b) b.Append(value); a.Write(value); }
            public override void WriteLine(string value) { lock (b) b.Append(value).Append('\n'); a.WriteLine(value); }
        }
    }

    /// <summary>Every test of the loaded mod runs in this one collection, one after another.</summary>
    [CollectionDefinition("mod", DisableParallelization = true)]
    public sealed class ModCollection { }
}
