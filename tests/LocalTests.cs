/*
 * Drives the mod's gifts against a running single-player level. Each test loads a level through
 * ModHost, then sends a gift over HTTP with the viewer "ali" and a run time in seconds. It then
 * reads the world (health, energy, speed, lamps, voice, camera) and the text the mod printed since
 * a mark. host.Frames advances the mod's clock so timed effects can be seen to end. The "mod"
 * collection keeps xUnit from running these tests in parallel with others that share the one
 * loaded mod.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace BradeVan.Tests
{
    /// <summary>
    /// The gifts on the streamer (Scope Local) in a fresh single-player level, each sent over HTTP
    /// and read back from the world; then the rules they rest on (waiting, merging, death).
    /// </summary>
    [Collection("mod")]
    public class LocalTests
    {
        readonly ModHost host = ModHost.Instance;
        /// <summary>
        /// Expression-bodied, so each read follows the player and lamps of the current level rather
        /// than ones captured before host.Level() replaced them.
        /// </summary>
        static PlayerHealth Hp => ModHost.Me.playerHealth;
        static PlayerController Pc => PlayerController.instance;
        static PlayerTumble Tumble => ModHost.Me.GetComponent<PlayerTumble>();
        static string Lamps => LightManager.instance.Summary();

        /// <summary>A fresh level, then the gift; returns what was printed meanwhile.</summary>
        string Fresh(string gift, double seconds = 0.5)
        {
            host.Level();
            return Send(gift, seconds);
        }

        string Send(string gift, double seconds = 0.5)
        {
            // The mark taken before the gift makes Said return only what was printed while this
            // gift ran for its seconds.
            int mark = host.Mark();
            host.Gift(gift, "ali", seconds);
            return host.Said(mark);
        }

        [Fact]
        public void Iyilestir_raises_the_maximum_by_what_it_would_refuse()
        {
            // Leaves 50 of 100; iyilestir:80 would reach 130, 30 over the maximum, so the maximum
            // rises by 30 and health ends at 130/130.
            Fresh("hasar:50");
            var said = Send("iyilestir:80");
            Assert.Equal((130, 130), (Hp.Health, Hp.MaxHealth));
            Assert.Contains("+80 can, azami can +30", said);
        }

        [Theory]
        [InlineData(false, 1, "99 hasar verdi (can 1 kaldı)")]
        [InlineData(true, 2, "98 hasar verdi (can 2 kaldı)")]
        public void Hasar_always_leaves_a_point_of_health(bool glass, int left, string label)
        {
            host.Level();
            // With cam_kemik on, the expected labels show 98 dealt and 2 left, against 99 and 1
            // without it.
            if (glass) Send("cam_kemik:5");
            var said = Send("hasar:100");
            Assert.Equal(left, Hp.Health);
            Assert.Contains(label, said);
        }

        [Fact]
        public void Cam_kemik_doubles_every_hit_through_the_hurt_patch_until_it_ends()
        {
            Fresh("cam_kemik:2");
            // cam_kemik doubles hasar:10 to 20, so 100 becomes 80; after two more seconds its 2 s
            // have passed and the next 10 is taken as is (80 to 70).
            var said = Send("hasar:10");
            Assert.Equal(80, Hp.Health);
            Assert.Contains("hasar aldı: 20", said);
            Assert.Contains("20 hasar verdi (cam kemik)", said);
            host.Frames(2);
            Send("hasar:10");
            Assert.Equal(70, Hp.Health);
        }

        [Fact]
        public void Kalkan_blocks_hits_until_its_timer_runs_out()
        {
            Fresh("kalkan:2");
            var said = Send("hasar:10");
            Assert.Equal(100, Hp.Health);
            Assert.Contains("hasar kalkana takıldı", said);
            // 0.5 s from Fresh, 0.5 s from Send and 1.5 s here make 2.5 s, past the shield's 2 s.
            host.Frames(1.5);
            Assert.False(Hp.Shielded);
            Send("hasar:10");
            Assert.Equal(90, Hp.Health);
        }

        [Fact]
        public void Enerji_doldur_keeps_him_full_while_he_runs_then_lets_go()
        {
            // Sent with 1.5 s so the refill is still on when read; the "40/40" line must be
            // printed exactly once, not every frame.
            var said = Fresh("enerji_doldur:2", 1.5);
            Assert.Equal(Pc.EnergyStart, Pc.EnergyCurrent);
            Assert.Single(Regex.Matches(said, "enerji 40/40"));
            // Now 3 s in, past the refill's 2 s, so energy must have drained below its start.
            host.Frames(1.5);
            Assert.True(Pc.EnergyCurrent < Pc.EnergyStart);
        }

        [Fact]
        public void Enerji_bitir_empties_him_and_ends_a_refill()
        {
            Fresh("enerji_doldur:10");
            // Runs for a single frame; the later drop below the start shows the 10 s refill was
            // ended rather than merely overridden for a moment.
            var said = Send("enerji_bitir", 1 / 30.0);
            Assert.True(Pc.EnergyCurrent < 1f);
            Assert.Contains("enerji 0/40", said);
            host.Frames(1);
            Assert.True(Pc.EnergyCurrent < Pc.EnergyStart);
        }

        [Theory]
        [InlineData("hizlan:1", 2.0f)]
        [InlineData("yavasla:1", 0.4f)]
        public void Speed_gifts_hold_the_walking_speed_for_their_seconds(string gift, float factor)
        {
            Fresh(gift);
            // Compared to three decimal places: 2.0 times and 0.4 times the walking speed; after
            // 1.5 s in all the speed is back exactly.
            Assert.Equal(PlayerController.WalkSpeed * factor, Pc.MoveSpeed, 3);
            host.Frames(1);
            Assert.Equal(PlayerController.WalkSpeed, Pc.MoveSpeed);
        }

        [Theory]
        [InlineData("zaman_hizli:1", 1.6f, 1f)]
        [InlineData("agir_cekim:1", 0.4f, 0.4f)]
        public void Time_gifts_warp_walking_and_clock_and_log_the_speed_half_a_second_later(string gift, float factor, float clock)
        {
            // 0.7 s covers the speed line printed half a second after the gift. zaman_hizli leaves
            // the clock at 1 while walking goes 3.00 → 4.80 (3 × 1.6); agir_cekim also sets
            // Time.timeScale to 0.4 and walking 3.00 → 1.20.
            var said = Fresh(gift, 0.7);
            Assert.Equal(clock, Time.timeScale);
            Assert.Contains($"Zaman x{factor:0.0}: yürüme hızı 3.00 → {3 * factor:0.00}", said);
            host.Frames(1);
            Assert.Equal((1f, PlayerController.WalkSpeed), (Time.timeScale, Pc.MoveSpeed));
        }

        [Fact]
        public void Yuvarla_keeps_him_down_for_its_seconds()
        {
            var said = Fresh("yuvarla:2");
            Assert.True(Tumble.isTumbling);
            Assert.Contains("2 sn yerde tutuluyor", said);
            // 2.5 s in all, past yuvarla's 2 s, so he must be up again.
            host.Frames(2);
            Assert.False(Tumble.isTumbling);
        }

        [Fact]
        public void Kalk_stands_him_up_at_once()
        {
            Fresh("yuvarla:10");
            // kalk ends a 10 s tumble at once, without waiting for its timer.
            var said = Send("kalk");
            Assert.False(Tumble.isTumbling);
            Assert.Contains("ayağa kalktı", said);
        }

        [Theory]
        [InlineData("karanlik:1", "3 lamba x0.10", false)]
        [InlineData("karanlik:1:50", "3 lamba x0.50", false)]
        [InlineData("aydinlik:1", "3 lamba x2.00", true)]
        public void Light_gifts_scale_the_lamps_then_give_lamps_and_flashlight_back(string gift, string lamps, bool beam)
        {
            // karanlik scales the three lamps to 0.10, or to 0.50 when a third field 50 is given,
            // turns the flashlight off and overrides the environment; aydinlik doubles them and
            // keeps both. The lamp line must be printed once, and 1.5 s later everything is given
            // back.
            var said = Fresh(gift);
            Assert.Equal(lamps, Lamps);
            Assert.Single(Regex.Matches(said, lamps));
            Assert.Equal(beam, FlashlightController.Instance.spotlight.intensity > 0f);
            Assert.Equal(!beam, EnvironmentDirector.Instance.Overridden);
            host.Frames(1.5);
            Assert.Equal("3 lamba normal", Lamps);
            Assert.True(FlashlightController.Instance.spotlight.intensity > 0f);
            Assert.False(EnvironmentDirector.Instance.Overridden);
        }

        [Fact]
        public void Sakin_ends_every_held_effect_at_once()
        {
            Fresh("karanlik:20");
            // Four more held effects, each sent for only 0.1 s, so all are still running when
            // sakin comes.
            foreach (var gift in new[] { "hizlan:20", "titret:10", "sincap:20", "sustur:20" }) Send(gift, 0.1);
            Send("sakin");
            Assert.Equal("3 lamba normal", Lamps);
            Assert.True(FlashlightController.Instance.spotlight.intensity > 0f);
            Assert.Equal(PlayerController.WalkSpeed, Pc.MoveSpeed);
            Assert.False(Pc.VoicePitch.On || PlayerVoiceChat.instance.Muted);
            Assert.False(Camera.main.GetComponent<CameraShaker>().Shaking);
        }

        [Fact]
        public void Titret_shakes_the_camera_for_its_seconds()
        {
            // The shake strength is printed with the gift; 1.5 s later the 1 s shake is over.
            var said = Fresh("titret:1");
            Assert.True(Camera.main.GetComponent<CameraShaker>().Shaking);
            Assert.Contains("kamera darbe sarsıntısı 7.5", said);
            host.Frames(1.5);
            Assert.False(Camera.main.GetComponent<CameraShaker>().Shaking);
        }

        [Theory]
        [InlineData("sincap:1", 1.8f)]
        [InlineData("dev:1", 0.55f)]
        public void Voice_gifts_hold_the_pitch_for_their_seconds(string gift, float factor)
        {
            Fresh(gift);
            // sincap sets the pitch factor 1.8 and dev 0.55; after 1.5 s in all the pitch effect
            // is off.
            Assert.Equal(factor, Pc.VoicePitch.Factor);
            host.Frames(1);
            Assert.False(Pc.VoicePitch.On);
        }

        [Fact]
        public void Sustur_mutes_the_microphone_for_its_seconds()
        {
            Fresh("sustur:1");
            Assert.True(PlayerVoiceChat.instance.Muted);
            host.Frames(1);
            Assert.False(PlayerVoiceChat.instance.Muted);
        }

        [Fact]
        public void A_gift_before_the_level_is_playable_waits_and_runs_2_5_s_after()
        {
            host.Level();
            // Posting StartSingleplayer and stepping one frame leaves a level that is not yet
            // playable when the gift arrives.
            EngineLoop.Post(GameWorld.StartSingleplayer);
            host.Frames(1 / 30.0);
            int mark = host.Mark();
            // HTTP accepts the gift with 200 even though it cannot run yet; /durum then counts it
            // as waiting.
            Assert.Equal(200, host.Get("/hasar:10?user=ali").Code);
            host.Frames(0.1);
            Assert.Contains("\"bekleyen_hediye\":1", host.Get("/durum").Body);
            // About 2.3 s after the start health is still 100; by about 2.8 s the gift has run,
            // matching its 2.5 s wait.
            host.Frames(2.2);
            Assert.Equal(100, Hp.Health);
            host.Frames(0.5);
            Assert.Equal(90, Hp.Health);
            Assert.Contains("Bekleyen hediyeler: 1", host.Said(mark));
        }

        [Fact]
        public void Three_hasar_in_one_frame_make_one_hit_labelled_x3()
        {
            host.Level();
            int mark = host.Mark();
            // Three requests with no frame between them are merged into one batch: a single hurt
            // line, 30 in all, labelled x3, health 100 → 70.
            for (int i = 0; i < 3; i++) Assert.Equal(200, host.Get("/hasar:10?user=ali").Code);
            host.Frames(0.5);
            var said = host.Said(mark);
            Assert.Equal(70, Hp.Health);
            Assert.Single(Regex.Matches(said, "hasar aldı"));
            Assert.Contains("30 hasar verdi (x3)", said);
        }

        [Fact]
        public void Own_oldur_kills_him_kalkan_waits_for_his_revival_and_iyilestir_finds_nobody()
        {
            // While dead, kalkan is held until revival and iyilestir is refused with HAZIR_DEGIL;
            // dirilt then revives him and the held 5 s shield is applied at once.
            Fresh("oldur");
            Assert.True(ModHost.Me.Dead);
            var said = Send("kalkan:5") + Send("iyilestir:10");
            Assert.Contains("yayıncı dirilince gelecek", said);
            Assert.Contains("iyilestir çalışmadı: HAZIR_DEGIL", said);
            Assert.False(Hp.Shielded);
            said = Send("dirilt");
            Assert.False(ModHost.Me.Dead);
            Assert.True(Hp.Shielded);
            Assert.Contains("kalkan 5 sn", said);
        }
    }
}
