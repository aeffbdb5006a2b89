/*
 * End-to-end tests that drive the running mod through the shared ModHost. They send gifts and
 * commands over its routes, move game time forward with Frames, and read every line drawn this
 * frame from GUI.Shown. The "mod" collection stops these tests from running in parallel, since
 * they share one host, one level and one config file. Tests that leave the player in jail call
 * Free at the end. Tests that open the pause panel close it again in a finally block, so a failing
 * assertion does not leave the next test paused.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BradeVan.Core;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace BradeVan.Tests
{
    /// <summary>What the streamer sees (the screen as text) and does (key, pause panel, chat).</summary>
    [Collection("mod")]
    public class ScreenTests
    {
        /// <summary>
        /// A single host instance is shared by every test in the collection.
        /// </summary>
        readonly ModHost host = ModHost.Instance;

        /// <summary>
        /// The text must equal one whole drawn line. Seen joins all lines, so a failure message
        /// shows the full screen.
        /// </summary>
        static bool Shows(string text) => GUI.Shown.Contains(text);
        static string Seen => string.Join(" ‖ ", GUI.Shown);

        /// <summary>
        /// Calls the /hapis_kurtar route and waits half a second for it to take effect, so the next
        /// test starts out of jail.
        /// </summary>
        void Free()
        {
            host.Get("/hapis_kurtar");
            host.Frames(0.5);
        }

        [Fact]
        public void Toast_card_shows_viewer_and_label_then_goes_after_BildirimSuresi()
        {
            host.Level();
            // The toast lifetime is a private static config entry, so it is read by reflection. It
            // is set back in the finally block because later tests share it.
            var setting = (ConfigEntry<float>)typeof(Plugin).GetField("ToastSeconds", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var was = setting.Value;
            setting.Value = 1.5f;
            try
            {
                host.Gift("hasar:5", "kart");
                Assert.True(Shows("kart | 5 hasar verdi"), Seen);
                // After 0.9 s the card is still up, and 0.2 s later it has gone. That brackets the
                // 1.5 s setting.
                host.Frames(0.9);
                Assert.True(Shows("kart | 5 hasar verdi"), Seen);
                host.Frames(0.2);
                Assert.DoesNotContain(GUI.Shown, l => l.StartsWith("kart |"));
            }
            finally { setting.Value = was; }
        }

        [Fact]
        public void Same_gift_merges_on_one_card_and_a_single_gift_does_not()
        {
            host.Level();
            host.Gift("hapis:20", "tek");
            // A single gift shows no "(x1)" counter.
            Assert.True(Shows("tek | 20 sn hapse attı"), Seen);
            // Two in one frame make one batch; a third later joins the card that is still up.
            host.Get("/hasar:5?user=cift");
            host.Get("/hasar:5?user=cift");
            host.Frames(0.5);
            // Both requests are counted on one card, with their amounts summed to 10.
            Assert.True(Shows("cift | 10 hasar verdi (x2)"), Seen);
            host.Gift("hasar:5", "cift");
            // The card now shows this gift's own amount, 5, while its counter goes up to x3.
            Assert.True(Shows("cift | 5 hasar verdi (x3)"), Seen);
            Free();
        }

        [Fact]
        public void F8_flips_accepting_saved_in_the_config_with_its_card_the_off_card_a_warning()
        {
            host.Level();
            var file = Path.Combine(host.Root, "config", Plugin.Guid + ".cfg");
            // Each press of F8 flips accepting and writes it to the config file. The flag also
            // appears in /durum as "kabul".
            Keyboard.current.Press(Key.F8);
            host.Frames(0.2);
            Assert.True(Shows("(uyarı) Peltelix | İzleyici komutları KAPALI"), Seen);
            Assert.Contains("IzleyiciKomutlariniKabulEt = false", File.ReadAllText(file));
            Assert.Contains("\"kabul\":false", host.Get("/durum").Body);
            // The second press turns accepting back on, so later tests still get their gifts.
            Keyboard.current.Press(Key.F8);
            host.Frames(0.2);
            Assert.True(Shows("Peltelix | İzleyici komutları AÇIK"), Seen);
            Assert.Contains("IzleyiciKomutlariniKabulEt = true", File.ReadAllText(file));
        }

        [Fact]
        public void Waiting_line_while_gifts_are_held_then_they_play()
        {
            // The singleplayer level is started from the main menu through the /dene/tekoyuncu
            // step, or directly otherwise. Only 0.1 s later, gifts arrive before it is playable
            // and are held.
            if (SemiFunc.IsMainMenu()) host.Get("/dene/tekoyuncu");
            else EngineLoop.Post(GameWorld.StartSingleplayer);
            host.Frames(0.1);
            host.Get("/hasar:5?user=bekle");
            host.Get("/iyilestir:5?user=bekle");
            host.Frames(0.1);
            Assert.True(Shows("Bekleyen hediyeler: 2 · bölüm başlayınca gelecek"), Seen);
            Assert.Contains("\"bekleyen_hediye\":2", host.Get("/durum").Body);
            // Once the level is up, the waiting line goes away and the held gifts play.
            host.Frames(3.5);
            Assert.DoesNotContain(GUI.Shown, l => l.StartsWith("Bekleyen"));
            Assert.True(Shows("bekle | 5 hasar verdi"), Seen);
        }

        [Fact]
        public void Pause_panel_jails_shortens_and_frees_the_streamer()
        {
            host.Level();
            EngineLoop.Post(GameWorld.TogglePause);
            try
            {
                // The value is typed before any click, so the field is filled when the panel is
                // first drawn. The trailing underscore in the line is the cursor.
                GUI.Type("60");
                host.Frames(0.2);
                Assert.True(Shows("Hapis | Hapiste değilsin | Süre (sn): | [60_] | [Süre ekle] | [Kısalt] | [Hemen kurtar]"), Seen);
                GUI.Click("Süre ekle");
                host.Frames(0.5);
                Assert.True(Shows("Yayıncı | 60 sn hapse attı"), Seen);
                Assert.Contains(GUI.Shown, l => l.StartsWith("Hapis | Kalan: 1:00 |"));
                // These tests use z below -11 to mean the player is in jail, and z above 0 to mean
                // free.
                Assert.True(ModHost.Me.transform.position.z < -11f);
                GUI.Type("20");
                // "Kısalt" takes the 20 typed seconds off the 60: 1:00 becomes 0:40.
                GUI.Click("Kısalt");
                host.Frames(0.5);
                Assert.Contains(GUI.Shown, l => l.StartsWith("Hapis | Kalan: 0:40 |"));
                GUI.Click("Hemen kurtar");
                host.Frames(0.5);
                Assert.Contains(GUI.Shown, l => l.StartsWith("Hapis | Hapiste değilsin |"));
                Assert.True(ModHost.Me.transform.position.z > 0f);
            }
            finally { EngineLoop.Post(GameWorld.TogglePause); host.Frames(0.1); Free(); }
            // After the pause is toggled back, the panel lines are no longer drawn.
            Assert.DoesNotContain(GUI.Shown, l => l.Contains("[Süre ekle]"));
        }

        [Theory]
        [InlineData("abc", false)]
        [InlineData("0", false)]
        [InlineData("-30", true)]
        public void Pause_panel_field_takes_only_a_number(string typed, bool jails)
        {
            host.Level();
            EngineLoop.Post(GameWorld.TogglePause);
            try
            {
                // Mark notes the log position, so Said returns only lines written after it.
                var mark = host.Mark();
                GUI.Type(typed);
                GUI.Click("Süre ekle");
                host.Frames(0.5);
                // Text and zero leave the player free. "-30" drops its sign and jails for 30 s,
                // shown as 0:30, and the typed text stays in the field either way.
                Assert.True(Shows("Hapis | " + (jails ? "Kalan: 0:30" : "Hapiste değilsin") + " | Süre (sn): | [" + typed + "_] | [Süre ekle] | [Kısalt] | [Hemen kurtar]"), Seen);
                Assert.Equal(jails, host.Said(mark).Contains("Hapis (elle): hapis 30 → 200"));
            }
            finally { EngineLoop.Post(GameWorld.TogglePause); host.Frames(0.1); Free(); }
        }

        [Fact]
        public void Chat_commands_jail_shorten_and_free_and_are_not_sent()
        {
            host.Level();
            var mark = host.Mark();
            // "/hapis N" adds N seconds, "/hapiskurtar N" takes N off, and "/hapiskurtar" alone
            // frees. None of them reach the chat log.
            EngineLoop.Post(() => GameWorld.Chat("/hapis 30"));
            host.Frames(0.5);
            Assert.True(Shows("Hapis | +30 sn"), Seen);
            Assert.Contains(GUI.Shown, l => l.StartsWith("HAPİS  0:30"));
            EngineLoop.Post(() => GameWorld.Chat("/hapiskurtar 10"));
            host.Frames(0.5);
            Assert.True(Shows("Hapis | −10 sn"), Seen);
            Assert.Contains(GUI.Shown, l => l.StartsWith("HAPİS  0:20"));
            EngineLoop.Post(() => GameWorld.Chat("/hapiskurtar"));
            host.Frames(0.5);
            Assert.True(Shows("Hapis | kurtarıldı"), Seen);
            Assert.DoesNotContain(GUI.Shown, l => l.StartsWith("HAPİS"));
            Assert.DoesNotContain("[oyun] sohbet:", host.Said(mark));
            // Any other line, and a command sent with the game's own flag set, go out as chat.
            EngineLoop.Post(() => GameWorld.Chat("merhaba"));
            EngineLoop.Post(() => { ChatManager.instance.Type("/hapis 30"); ChatManager.instance.MessageSend(true); });
            host.Frames(0.5);
            Assert.Contains("[oyun] sohbet: merhaba", host.Said(mark));
            Assert.Contains("[oyun] sohbet: /hapis 30", host.Said(mark));
            // The command sent with the flag set went out as chat and jailed no one.
            Assert.DoesNotContain(GUI.Shown, l => l.StartsWith("HAPİS"));
        }

        [Fact]
        public void Jail_clock_counts_down_with_its_bar()
        {
            host.Level();
            host.Gift("hapis:20", "saat");
            // The bar has ten cells filled in proportion to the time left: 20 of 20 s fills all
            // ten, and 10 of 20 s fills five.
            Assert.Contains(GUI.Shown, l => l == "HAPİS  0:20 | [██████████]");
            host.Frames(10);
            Assert.Contains(GUI.Shown, l => l == "HAPİS  0:10 | [█████░░░░░]");
            host.Frames(10);
            Assert.DoesNotContain(GUI.Shown, l => l.StartsWith("HAPİS"));
            // Once the clock runs out, the player is moved back out of jail.
            Assert.True(ModHost.Me.transform.position.z > 0f);
        }

        [Fact]
        public void Others_in_jail_are_listed_from_the_hosts_list_without_me()
        {
            host.Level();
            int me = PhotonNetwork.LocalPlayer.ActorNumber;
            // Event 150 is sent as from the master client and lists the local actor and one other.
            // The drawn list leaves out the local player's own entry.
            Runner.Instance.OnEvent(new EventData
            {
                Code = 150, Sender = PhotonNetwork.MasterClient.ActorNumber,
                CustomData = Wire.JailList(new[] { me, me + 6 }, new[] { "ben", "veli" }, new[] { 30, 45 }),
            });
            host.Frames(0.2);
            Assert.True(Shows("HAPİSTE | veli: 0:45"), Seen);
            // Four seconds without a fresh list and it goes.
            host.Frames(4.5);
            Assert.DoesNotContain(GUI.Shown, l => l.StartsWith("HAPİSTE"));
        }

        [Fact]
        public void Gift_kill_in_jail_shows_the_death_card_with_viewer_and_gift()
        {
            host.Level();
            host.Gift("hapis:60", "hapseden");
            // This kill gift arrives while the player is still in jail from the gift before it.
            host.Gift("oldur", "katil", 0.3);
            Assert.True(Shows("katil | öldürdü"), Seen);
            // The death card names the viewer with "@" and the gift, and says where the player
            // will respawn.
            Assert.Contains(GUI.Shown, l => l.StartsWith("ÖLDÜN | @katil  gul ile öldürdü | Hapiste yeniden doğuyorsun"));
            host.Frames(3);
            Assert.DoesNotContain(GUI.Shown, l => l.StartsWith("ÖLDÜN"));
            // After the card has gone, the player is alive again and still in jail.
            Assert.True(ModHost.Me.playerHealth.Health > 0);
            Assert.True(ModHost.Me.transform.position.z < -11f);
            Free();
        }
    }
}
