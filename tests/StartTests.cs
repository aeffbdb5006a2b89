using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BradeVan.Core;
using UnityEngine.InputSystem;
using Xunit;

namespace BradeVan.Tests
{
    /// <summary>The start jobs on the mod loaded once for the run (secret from BRADEVAN_SECRET).</summary>
    [Collection("mod")]
    public class StartTests
    {
        readonly ModHost host = ModHost.Instance;

        [Fact]
        public void Ping_answers_without_token()
        {
            var (code, body) = host.Get("/ping", token: false);
            Assert.Equal(200, code);
            Assert.Contains("\"ok\":true", body);
        }

        // Start: the log names the port, calisan.json says who runs where, the config holds every setting.
        [Fact]
        public void Start_logs_port_writes_running_file_and_full_config()
        {
            Assert.Contains($"[Info   :Peltelix R.E.P.O.] Komut dinleniyor: http://127.0.0.1:{host.Port}",
                File.ReadAllText(Path.Combine(host.Root, "LogOutput.log")));
            var running = File.ReadAllText(Path.Combine(host.Data, "Peltelix", "repo", "calisan.json"));
            Assert.Contains($"{{\"pid\":{Environment.ProcessId},\"port\":{host.Port},\"surum\":\"{Plugin.Version}\"", running);
            Assert.Contains($"\"bepinex\":\"{host.Root}\",\"dll\":\"{typeof(Plugin).Assembly.Location}\"", running);
            var cfg = File.ReadAllText(Path.Combine(host.Root, "config", Plugin.Guid + ".cfg"));
            // The 23 settings Awake binds, each after its default; the port kept as the file had it.
            Assert.Equal(23, Regex.Matches(cfg, @"^# Default value: .*\n\w+ = ", RegexOptions.Multiline).Count);
            Assert.Equal(host.Port.ToString(), Child.Setting(cfg, "Bağlantı", "Port"));
            Assert.Equal("F8", Child.Setting(cfg, "Host", "KabulTusu"));
            Assert.Equal("3", Child.Setting(cfg, "Korkut", "SuruSayisi"));
        }

        // Status: durum follows the level and the accepting setting (F8, saved to the config at once).
        [Fact]
        public void Durum_follows_level_and_accepting()
        {
            var (code, list) = host.Get("/komutlar", token: false);
            Assert.Equal(200, code);
            Assert.Contains("{\"ad\":\"hasar\"", list);
            host.Level();
            var playing = host.Get("/durum", token: false).Body;
            Keyboard.current.Press(Key.F8);
            host.Frames(0.1);
            var off = host.Get("/durum", token: false).Body;
            var cfg = File.ReadAllText(Path.Combine(host.Root, "config", Plugin.Guid + ".cfg"));
            Keyboard.current.Press(Key.F8);
            host.Frames(0.1);
            Assert.Contains("\"odada\":true,\"host\":true,\"seviye\":true,\"host_modu\":\"Ready\",\"kabul\":true,"
                + $"\"kaynak\":\"baska\",\"pid\":{Environment.ProcessId},\"bekleyen\":0,", playing);
            Assert.Contains("\"oynanabilir\":true", playing);
            Assert.Contains("\"kabul\":false", off);
            Assert.Equal("false", Child.Setting(cfg, "Host", "IzleyiciKomutlariniKabulEt"));
            Assert.Contains("\"kabul\":true", host.Get("/durum", token: false).Body);
        }

        // Secret: past the read-only routes, Token(secret) is needed; browsers and other methods are refused.
        [Theory]
        [InlineData("GET", null, null, 401, "TOKEN_INVALID")]
        [InlineData("GET", "yanlis", null, 401, "TOKEN_INVALID")]
        [InlineData("GET", ModHost.Secret, null, 400, "bilinmeyen komut")]
        [InlineData("GET", ModHost.Secret, "http://127.0.0.1", 403, "ORIGIN_FORBIDDEN")]
        [InlineData("OPTIONS", ModHost.Secret, null, 403, "ORIGIN_FORBIDDEN")]
        [InlineData("PUT", ModHost.Secret, null, 405, "METHOD")]
        public void Secret_guards_the_routes(string method, string? secret, string? origin, int code, string reason)
        {
            var (got, body) = Child.Send(host.Port, method, "/boyle_komut_yok", secret, origin);
            Assert.Equal(code, got);
            Assert.Contains($"\"reason\":\"{reason}\"", body);
        }

        // Screenshot: the blank capture is written on the next frame at the path the answer names.
        [Fact]
        public void Ekran_writes_a_png_at_the_answered_path()
        {
            var file = Path.Combine(host.Data, "Peltelix", "repo-ekran", "deneme.png");
            if (File.Exists(file)) File.Delete(file);
            var (code, body) = host.Get("/ekran?ad=deneme");
            Assert.Equal(200, code);
            Assert.Contains(file, body);
            host.Frames(0.1);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(file)[..4]);
        }

        // Test steps: a step answers at once and runs on the next frame; an unknown step is refused.
        [Theory]
        [InlineData("sifresiz", 200, "dene/sifresiz: şifre sayfası yok")]
        [InlineData("baslat", 200, "dene/baslat: lobi sayfası yok")]
        [InlineData("yok", 400, null)]
        public void Dene_step_runs_on_the_next_frame(string step, int code, string? said)
        {
            var mark = host.Mark();
            var (got, body) = host.Get("/dene/" + step);
            Assert.Equal(code, got);
            Assert.DoesNotContain("dene/" + step, host.Said(mark));
            host.Frames(1 / 30.0);
            if (said != null) Assert.Contains(said, host.Said(mark));
            else Assert.Contains("bilinmeyen adim", body);
        }
    }

    /// <summary>Jobs that need their own config or port: the start run as a child process.</summary>
    public class StartChildTests
    {
        // Start: a second instance on the loaded mod's port logs the error, shows its toast, stays loaded.
        [Fact]
        public void Second_instance_on_a_taken_port_stays_loaded()
        {
            var port = ModHost.Instance.Port;
            using var c = new Child(port, "");
            c.WaitFor($"[Error  :Peltelix R.E.P.O.] Komut portu açılamadı ({port})");
            c.WaitFor($"Peltelix | Port {port} açılamadı; başka program kullanıyor olabilir");
            c.Send("tuş F8");
            c.WaitFor("(uyarı) Peltelix | İzleyici komutları KAPALI");
            Assert.Contains("Komut portu açılamadı", File.ReadAllText(Path.Combine(c.Root, "LogOutput.log")));
            Assert.False(File.Exists(c.Running));
            Assert.Equal(0, c.Quit());
        }

        // The secret from the config or anahtar.txt; a gift at the main menu is held; calisan.json goes at quit.
        [Theory]
        [InlineData("ayar")]
        [InlineData("dosya")]
        public void Secret_from_config_or_file_and_gift_held_at_main_menu(string where)
        {
            const string secret = "cocuk-anahtari";
            using var c = new Child(ModHost.FreePort(), where == "ayar" ? $"ValmeLixAnahtari = {secret}\n" : "",
                where == "dosya" ? secret + "\n" : null);
            c.WaitFor("Komut dinleniyor");
            Assert.Contains($"{{\"pid\":{c.Pid},\"port\":{c.Port},", File.ReadAllText(c.Running));
            Assert.Equal(401, c.Get("/hasar:5?user=ali&gift=gul").Code);
            var (code, body) = c.Get("/hasar:5?user=ali&gift=gul", secret);
            Assert.Equal(200, code);
            Assert.Contains("\"yol\":\"yerel\"", body);
            c.WaitFor("[ekran] Bekleyen hediyeler: 1");
            var durum = c.Get("/durum").Body;
            Assert.Contains("\"seviye\":false", durum);
            Assert.Contains("\"bekleyen\":1,\"bekleyen_hediye\":1,\"oynanabilir\":false", durum);
            Assert.Equal(0, c.Quit());
            Assert.False(File.Exists(c.Running));
        }

        // Settings: closed commands answer 403, an unknown name is warned; old limits move to 0 once.
        [Fact]
        public void Closed_commands_and_old_limits_from_the_config()
        {
            using var c = new Child(ModHost.FreePort(), "[Komutlar]\nKapali = oldur,para_al,yok_boyle\n[Genel]\nAyarSurumu = 0\n"
                + "[Düşman]\nEnFazla = 10\n[Eşya]\nEnFazla = 40\n[Korkut]\nSuruEnFazla = 6\n");
            c.WaitFor("Komut dinleniyor");
            Assert.Contains("[Warning:Peltelix R.E.P.O.] Komutlar/Kapali: bilinmeyen komut yoksayıldı: yok_boyle", c.Said);
            foreach (var name in new[] { "oldur", "para_al" })
                Assert.Equal((403, "{\"ok\":false,\"reason\":\"KOMUT_KAPALI\"}"), c.Get("/" + name + "?user=ali"));
            Assert.Equal(200, c.Get("/hasar:1?user=ali").Code);
            var cfg = File.ReadAllText(Path.Combine(c.Root, "config", Plugin.Guid + ".cfg"));
            Assert.Equal(new[] { "0", "0", "0", "214" }, new[] { Child.Setting(cfg, "Düşman", "EnFazla"),
                Child.Setting(cfg, "Eşya", "EnFazla"), Child.Setting(cfg, "Korkut", "SuruEnFazla"), Child.Setting(cfg, "Genel", "AyarSurumu") });
            Assert.Equal(0, c.Quit());
        }
    }

    /// <summary>
    /// The start (Example.dll, built beside the tests) as a child process with its own root, port,
    /// LocalApplicationData and config; ended through its standard input ("çık").
    /// </summary>
    sealed class Child : IDisposable
    {
        public readonly string Root, Data;
        public readonly int Port;
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public Child(int port, string config, string secretFile = null)
        {
            Port = port;
            Root = Path.Combine(Path.GetTempPath(), "bradevan-cocuk-" + Guid.NewGuid().ToString("N"));
            Data = Path.Combine(Root, "veri");
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            File.WriteAllText(Path.Combine(Root, "config", Plugin.Guid + ".cfg"), $"[Bağlantı]\nPort = {port}\n{config}");
            if (secretFile != null)
            {
                Directory.CreateDirectory(Presence.Dir(Data));
                File.WriteAllText(Path.Combine(Presence.Dir(Data), Presence.SecretFileName), secretFile);
            }
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
                StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            info.ArgumentList.Add(Root);
            info.Environment["XDG_DATA_HOME"] = Data;
            info.Environment.Remove("BRADEVAN_SECRET");
            process = Process.Start(info);
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Append(e.Data).Append('\n'); };
            process.BeginOutputReadLine();
        }

        public int Pid => process.Id;
        public string Running => Path.Combine(Presence.Dir(Data), Presence.RunningFileName);
        public string Said { get { lock (output) return output.ToString(); } }

        /// <summary>Waits (at most 30 s) until the child has printed the text.</summary>
        public void WaitFor(string text)
        {
            var end = DateTime.UtcNow.AddSeconds(30);
            while (!Said.Contains(text))
            {
                Assert.False(DateTime.UtcNow > end || process.HasExited, $"\"{text}\" gelmedi:\n{Said}");
                Thread.Sleep(50);
            }
        }

        public void Send(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

        public (int Code, string Body) Get(string path, string secret = null) => Send(Port, "GET", path, secret);

        /// <summary>A request to 127.0.0.1:port, with Token(secret) and an Origin header when given.</summary>
        public static (int Code, string Body) Send(int port, string method, string path, string secret, string origin = null)
        {
            var req = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{port}{path}");
            if (secret != null) req.Headers.Add("X-ValmeLix-Token", CommandServer.Token(secret));
            if (origin != null) req.Headers.Add("Origin", origin);
            var res = http.Send(req);
            return ((int)res.StatusCode, new StreamReader(res.Content.ReadAsStream()).ReadToEnd());
        }

        /// <summary>"çık" on its input; its exit code once it has ended (at most 15 s).</summary>
        public int Quit()
        {
            Send("çık");
            Assert.True(process.WaitForExit(15000), "çıkmadı:\n" + Said);
            return process.ExitCode;
        }

        /// <summary>The value of Key in [Section] of a config file in the loader's format.</summary>
        public static string Setting(string cfg, string section, string key)
        {
            var current = "";
            foreach (var line in cfg.Split('\n'))
                if (line.StartsWith("[")) current = line.Trim().Trim('[', ']');
                else if (current == section && line.StartsWith(key + " = ")) return line.Substring(key.Length + 3).Trim();
            return null;
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
