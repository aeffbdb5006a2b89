/*
 * Tests two games in one room over loopback. Either the mod hosts on a free port and RoomPeer
 * joins as "Konuk", or the test listens as host "Ev" and the mod joins. RoomPeer speaks RoomWire
 * over TCP while a background thread fills an inbox. Next and Event step the mod's frames until a
 * wanted message arrives, and Sync waits until the mod has handled all that was sent. Environment
 * variables point the mod's /dene/ steps at the port and are put back afterwards. Tests raise the
 * mod's event codes (141 request, 142 reply and others) and check the events and text that come
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using BradeVan.Core;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace BradeVan.Tests
{
    /// <summary>
    /// The jobs of two games in one room that the one loaded mod can show: it hosts a
    /// room (or joins one) on loopback, and the test is the other player, speaking the room's wire
    /// protocol and the mod's events (Core.Wire) from its own connection.
    /// </summary>
    [Collection("mod")]
    public class RoomTests
    {
        readonly ModHost host = ModHost.Instance;
        /// <summary>
        /// Protocol 1, this plugin's version and 1 for accepting, in the three-field shape
        /// Router.ReadHost reads as Ready.
        /// </summary>
        const string Mod = "1|" + Plugin.Version + "|1";

        /// <summary>The mod hosts: /dene/sunucu, sifresiz, baslat; the test joins as "Konuk" (actor 2).</summary>
        RoomPeer Hosted()
        {
            GameWorld.MainMenu();
            int port = ModHost.FreePort();
            // The port reaches the mod's /dene/ steps only through this variable; each step gets
            // 0.1 s of frames before the next.
            With("BRADEVAN_ODA_PORT", port.ToString(), () =>
            {
                foreach (var step in new[] { "sunucu", "sifresiz", "baslat" }) { host.Get("/dene/" + step); host.Frames(0.1); }
            });
            var peer = RoomPeer.Join(host, port, "Konuk");
            // The guest publishes a ready mod property on its own actor; Sync makes sure the mod
            // has seen it before 3 s of frames let the level start.
            peer.Send(RoomWire.Props, peer.Actor, new Hashtable { { Wire.PlayerProperty, Mod }, { Wire.ReadyProperty, "1" } });
            peer.Sync();
            host.Frames(3);
            return peer;
        }

        /// <summary>The test hosts ("Ev", actor 1) and the mod joins it by /dene/sunucu, then the level starts.</summary>
        RoomPeer Joined()
        {
            GameWorld.MainMenu();
            // Port 0 takes any free loopback port, and the accept is started before the mod is
            // told to connect.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var accept = listener.AcceptTcpClientAsync();
            With("BRADEVAN_KATIL", ((IPEndPoint)listener.LocalEndpoint).Port.ToString(), () => { host.Get("/dene/sunucu"); host.Frames(0.1); });
            Assert.True(accept.Wait(5000), "mod odaya bağlanmadı");
            var peer = new RoomPeer(host, accept.Result) { Actor = 1 };
            listener.Stop();
            // The mod's first message must be Hello with its own nickname.
            Assert.Equal(PhotonNetwork.NickName, (string)peer.Next(RoomWire.Hello)[0]);
            // The welcome's first field is the mod's actor, 2 (Join reads it the same way); it
            // lists player 1 "Ev" with a ready mod property, and Level then starts the level as a
            // non-master guest.
            peer.Send(RoomWire.Welcome, 2, 1, "Ev odası", new[] { 1 }, new[] { "Ev" },
                new object[] { new Hashtable { { Wire.PlayerProperty, Mod }, { Wire.ReadyProperty, "1" } } });
            peer.Send(RoomWire.Level);
            peer.Sync();
            host.Frames(3);
            Assert.True(SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient && SemiFunc.RunIsLevel());
            return peer;
        }

        static void With(string variable, string value, Action act)
        {
            // The previous value, null included, is put back even if the action throws, so later
            // tests see the environment unchanged.
            var was = Environment.GetEnvironmentVariable(variable);
            Environment.SetEnvironmentVariable(variable, value);
            try { act(); } finally { Environment.SetEnvironmentVariable(variable, was); }
        }

        /// <summary>
        /// Reads a private static ConfigEntry&lt;bool&gt; field of Plugin by reflection; tests
        /// change its Value and restore it in finally.
        /// </summary>
        static ConfigEntry<bool> Setting(string name) =>
            (ConfigEntry<bool>)typeof(Plugin).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// A request under the plugin's own version with viewer "ali", as a guest mod would send
        /// it.
        /// </summary>
        static object[] Request(int id, string command, int amount) => Wire.Request(Plugin.Version, id, command, amount, "ali");

        [Fact]
        public void Guest_host_gift_runs_on_the_host_and_jails_him_with_clock_bars_and_list_until_let_out()
        {
            using var peer = Hosted();
            int mark = host.Mark();
            // The guest's hapis request is answered done with its id 7. A SpawnRPC for view 2001
            // with the third value of its array below -10 follows, then 145 with time left, 147
            // with bars up for prisoner 2, and 150 listing actor 2 as "Konuk".
            peer.Raise(141, Request(7, "hapis", 5));
            Assert.True(Wire.TryReadReply(peer.Event(142), out var id, out var done, out _) && id == 7 && done);
            var carried = peer.Next(RoomWire.Rpc, f => (string)f[2] == "SpawnRPC" && (int)f[1] == 2001);
            Assert.True((float)((object[])carried[4])[2] < -10f, "hücre kamyonda");
            Assert.True(Wire.TryReadJail(peer.Event(145), out var left, out _) && left > 0);
            Assert.True(Wire.TryReadBars(peer.Event(147), out var up, out _, out _, out _, out _, out _, out _, out _, out var prisoner) && up && prisoner == 2);
            Assert.True(Wire.TryReadJailList(peer.Event(150), out var actors, out var names, out _) && actors.Contains(2) && names.Contains("Konuk"));
            host.Frames(0.5);
            Assert.Contains("Konuk: 0:0", host.Said(mark));
            // Waits up to 6 s for a 145 with no time left, then a SpawnRPC with that value above 0
            // marks the release.
            Assert.True(Wire.TryReadJail(peer.Event(145, c => Wire.TryReadJail(c, out var s, out _) && s == 0, 6), out _, out _));
            peer.Next(RoomWire.Rpc, f => (string)f[2] == "SpawnRPC" && (float)((object[])f[4])[2] > 0f);
        }

        [Fact]
        public void Jailed_guest_who_leaves_takes_the_bars_down()
        {
            // No using: the peer is disposed part way through so that the guest leaves the room.
            var peer = Hosted();
            peer.Raise(141, Request(8, "hapis", 5));
            peer.Event(147);
            host.Frames(0.1);
            // JailBars is reached by name and reflection; Up must be true once the bars are raised
            // and false one second after the guest's socket closes.
            var up = typeof(Plugin).Assembly.GetType("BradeVan.JailBars").GetProperty("Up");
            Assert.True((bool)up.GetValue(null));
            peer.Dispose();
            host.Frames(1);
            Assert.False((bool)up.GetValue(null));
        }

        [Fact]
        public void Oldur_spares_the_last_living_player()
        {
            using var peer = Hosted();
            host.Gift("oldur");
            int mark = host.Mark();
            // With the streamer dead, the guest is the last one alive, so the second oldur is
            // refused with YOK.
            host.Gift("oldur");
            Assert.Contains("oldur çalışmadı: YOK", host.Said(mark));
        }

        [Theory]
        [InlineData("kabul", Reason.Off)]
        [InlineData("kapali", Reason.CommandOff)]
        public void Host_refuses_a_guest_request_with_its_reason(string how, string reason)
        {
            using var peer = Hosted();
            var accepting = Setting("Accepting");
            bool was = accepting.Value;
            // kabul turns off accepting and expects Off; kapali disables para_ver and expects
            // CommandOff. Both are undone in finally.
            if (how == "kabul") accepting.Value = false; else Runner.Instance.Disabled.Add("para_ver");
            try
            {
                host.Frames(0.6);
                peer.Raise(141, Request(3, "para_ver", 10));
                Assert.True(Wire.TryReadReply(peer.Event(142), out var id, out var done, out var why));
                Assert.Equal((3, false, reason), (id, done, why));
            }
            finally { accepting.Value = was; Runner.Instance.Disabled.Remove("para_ver"); }
        }

        [Theory]
        [InlineData(true, "yayıncı ölü → Ev", "yayıncı ölü → Ev")]
        [InlineData(false, Reason.Off, "Host izleyici komutlarını kapattı")]
        [InlineData(false, Reason.CommandOff, "Host bu komutu kapattı")]
        public void Guest_asks_the_host_by_141_and_shows_its_answer(bool done, string reason, string shown)
        {
            using var peer = Joined();
            int mark = host.Mark();
            // The mod, as a guest, prints its own line at once and asks the host by 141 with the
            // command, amount and viewer.
            host.Gift("para_ver:5", "mehmet");
            var asked = Wire.ReadRequest(peer.Event(141));
            Assert.Equal(("para_ver", 5, "mehmet"), (asked.Command, asked.Amount, asked.Viewer));
            Assert.Contains("5K $ verdi", host.Said(mark));
            mark = host.Mark();
            // The reply goes to actor 2 only; the mod prints the note when done, else the Turkish
            // text of the reason.
            peer.Raise(142, Wire.Reply(asked.RequestId, done, reason), ReceiverGroup.Others, new[] { 2 });
            peer.Sync();
            host.Frames(0.1);
            Assert.Contains(shown, host.Said(mark));
        }

        [Fact]
        public void Guest_sees_the_host_ready_then_closed()
        {
            using var peer = Joined();
            Assert.Contains("\"host_modu\":\"Ready\"", host.Get("/durum").Body);
            // The host's property ending in 0 changes /durum from Ready to Closed.
            peer.Send(RoomWire.Props, 1, new Hashtable { { Wire.PlayerProperty, "1|" + Plugin.Version + "|0" } });
            peer.Sync();
            host.Frames(0.6);
            Assert.Contains("\"host_modu\":\"Closed\"", host.Get("/durum").Body);
        }

        [Theory]
        [InlineData(true, "20 can verdi  (yayıncı ölü → Konuk)")]
        [InlineData(false, "20 can verdi: Yaşayan başka oyuncu yok")]
        public void Dead_streamer_gift_goes_to_the_living_guest_who_answers(bool takes, string shown)
        {
            using var peer = Hosted();
            host.Gift("oldur");
            int mark = host.Mark();
            host.Gift("iyilestir:20", "ayse");
            Assert.True(Wire.TryReadStandIn(peer.Event(146), out var what, out var amount, out _, out var streamer, out var rid));
            Assert.Equal(("iyilestir", 20, PhotonNetwork.NickName), (what, amount, streamer));
            peer.Raise(148, Wire.StandInDone(rid, takes, takes ? "" : Reason.CommandOff));
            peer.Sync();
            host.Frames(0.1);
            Assert.Contains(shown, host.Said(mark));
        }

        [Fact]
        public void Dead_guest_local_gift_goes_through_the_host_to_a_living_player()
        {
            using var peer = Hosted();
            // After this avatar state RPC from the guest's view 2001, the guest's own hasar
            // request is carried out on the host's living streamer: done, with a redirect note,
            // 100 → 90 health.
            peer.Send(RoomWire.Rpc, 2, 2001, "AvatarStateRPC", (int)RpcTarget.Others, new object[] { 3f, 0f, 4f, 0, 100, true, 0 });
            peer.Raise(141, Request(9, "hasar", 10));
            Assert.True(Wire.TryReadReply(peer.Event(142), out _, out var done, out var note));
            Assert.True(done);
            Assert.Equal("yayıncı ölü → " + PhotonNetwork.NickName, note);
            Assert.Equal(90, ModHost.Me.playerHealth.Health);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Screen_effects_are_shared_unless_others_are_turned_off(bool take)
        {
            using var peer = Hosted();
            host.Gift("karanlik:5");
            // A local karanlik is shared with the room as 149 with its name and 5 s.
            Assert.True(Wire.TryReadScreenFx(peer.Event(149), out var fx, out var amount, out _, out _, out _) && fx == "karanlik" && amount == 5);
            var others = Setting("ScreenFromOthers");
            bool was = others.Value;
            others.Value = take;
            try
            {
                int mark = host.Mark();
                peer.Raise(149, Wire.ScreenFx("karanlik", 7, 0, "selin", "Konuk"), ReceiverGroup.Others);
                peer.Sync();
                host.Frames(0.1);
                // A guest's 149 is shown here only while ScreenFromOthers is on.
                Assert.Equal(take, host.Said(mark).Contains("ışıkları 7 sn kapattı  (Konuk)"));
            }
            finally { others.Value = was; }
        }

        [Fact]
        public void Jumpscare_aimed_here_plays_and_the_enemy_grows()
        {
            using var peer = Joined();
            // A bare enemy prefab is built and registered so the Make message can spawn it with
            // view 105000.
            var enemy = GameObject.Asset("Korkutan");
            enemy.AddComponent<EnemyParent>();
            enemy.AddComponent<PhotonView>();
            var body = GameObject.Asset("Gövde");
            body.transform.SetParent(enemy.transform, false);
            body.AddComponent<MeshRenderer>();
            PhotonNetwork.Prefabs["Test/Korkutan"] = enemy;
            try
            {
                int mark = host.Mark();
                peer.Send(RoomWire.Make, "Test/Korkutan", 0f, 0f, 8f, 0f, 0f, 0f, 1f, 105000);
                // 143 aims a scare at (0, 1.2, 8) for actor 2 alone, and 144 scales view 105000 to
                // 1.4; the log names the spawned clone.
                peer.Raise(143, Wire.Scare(0f, 1.2f, 8f, 105000), ReceiverGroup.Others, new[] { 2 });
                peer.Raise(144, Wire.EnemyBig(105000, 1.4f, 2), ReceiverGroup.Others);
                peer.Sync();
                host.Frames(0.1);
                var grown = PhotonView.Find(105000).transform.localScale.x;
                Assert.Equal(1.4f, grown, 3);
                Assert.Contains("Jumpscare efekti: (0.00, 1.20, 8.00) (Korkutan(Clone))", host.Said(mark));
            }
            finally { PhotonNetwork.Prefabs.Remove("Test/Korkutan"); }
        }
    }

    /// <summary>The test's own connection to the room, speaking its wire (RoomWire) like a second game.</summary>
    sealed class RoomPeer : IDisposable
    {
        readonly ModHost host;
        readonly TcpClient tcp;
        /// <summary>
        /// Shared by the reader thread and the test thread, so every access takes its lock.
        /// </summary>
        readonly List<(byte Kind, object[] Fields)> inbox = new List<(byte, object[])>();
        public int Actor;
        /// <summary>
        /// Counts Sync rounds; each round's property value must be new.
        /// </summary>
        int sent;

        public RoomPeer(ModHost host, TcpClient tcp)
        {
            this.host = host;
            this.tcp = tcp;
            new Thread(() =>
            {
                // Reads until the stream ends or throws, which Dispose causes; the exception ends
                // the thread quietly.
                try { while (RoomWire.Read(tcp.GetStream(), out var kind, out var fields)) lock (inbox) inbox.Add((kind, fields)); }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Joins the mod's room as a guest and waits for its welcome.</summary>
        public static RoomPeer Join(ModHost host, int port, string nick)
        {
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            var peer = new RoomPeer(host, tcp);
            peer.Send(RoomWire.Hello, nick);
            peer.Actor = (int)peer.Next(RoomWire.Welcome)[0];
            return peer;
        }

        public void Send(byte kind, params object[] fields) => RoomWire.Send(tcp.GetStream(), kind, fields);

        /// <summary>
        /// Waits (in real time, the mod's clock standing) until the mod has taken everything sent so
        /// far: a property sent last is seen there once all before it has been handled.
        /// </summary>
        public void Sync()
        {
            // The mod handles messages in order, so seeing this count on the actor means all
            // earlier sends are done. Up to 2500 tries 2 ms apart, stepping the loop by zero time
            // so the game clock does not move.
            Send(RoomWire.Props, Actor, new Hashtable { { "test.sira", ++sent } });
            for (int i = 0; i < 2500; i++, Thread.Sleep(2))
            {
                EngineLoop.Step(0);
                if (PhotonNetwork.CurrentRoom?.GetPlayer(Actor)?.CustomProperties["test.sira"] is int n && n == sent) return;
            }
            Assert.Fail("mod gönderilenleri almadı");
        }

        /// <summary>
        /// Event fields are code, sender actor, receiver group, target actors and content; by
        /// default only the master client receives it.
        /// </summary>
        public void Raise(byte code, object content, ReceiverGroup group = ReceiverGroup.MasterClient, int[] to = null) =>
            Send(RoomWire.Event, (int)code, Actor, (int)group, to, content);

        /// <summary>Steps the mod's frames until a message of this kind (that matches) has come, and takes it.</summary>
        public object[] Next(byte kind, Func<object[], bool> match = null, double seconds = 4)
        {
            for (double t = 0; ; t += 1 / 30.0)
            {
                lock (inbox)
                {
                    // Takes the first matching message and leaves the rest for later calls. A miss
                    // steps 1/30 s of frames and sleeps 2 ms so the reader thread can deliver, and
                    // fails after the given seconds of mod time.
                    int i = inbox.FindIndex(m => m.Kind == kind && (match == null || match(m.Fields)));
                    if (i >= 0) { var found = inbox[i].Fields; inbox.RemoveAt(i); return found; }
                    if (t >= seconds) Assert.Fail($"{kind} gelmedi; gelenler: " + string.Join(" ", inbox.Select(m => m.Kind)));
                }
                host.Frames(1 / 30.0);
                Thread.Sleep(2);
            }
        }

        /// <summary>The content of the next event with this code.</summary>
        public object Event(byte code, Func<object, bool> match = null, double seconds = 4) =>
            Next(RoomWire.Event, f => (int)f[0] == code && (match == null || match(f[4])), seconds)[4];

        /// <summary>
        /// Closing the socket ends the reader thread and makes the mod see the peer leave.
        /// </summary>
        public void Dispose() => tcp.Dispose();
    }
}
