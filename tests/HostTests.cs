/*
 * Plays each mod gift end to end on the shared ModHost. A test loads a fresh level with Level(),
 * may move the player or override a setting, and sends the gift through Gift or an HTTP Get. It
 * then advances frames and checks game state and the text the host produced after a Mark. The
 * host, the level objects and the mod's settings are shared, so the "mod" collection keeps these
 * tests from running in parallel. Settings are restored through Setting's disposable, and globals
 * such as currency are put back in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace BradeVan.Tests
{
    /// <summary>The gifts the host applies (Scope Host), each sent over HTTP into a fresh level.</summary>
    [Collection("mod")]
    public class HostTests
    {
        readonly ModHost host = ModHost.Instance;
        static PlayerAvatar Me => ModHost.Me;
        /// <summary>
        /// Start is where a fresh level puts the player: release from jail returns him there, and
        /// the esya_sil check measures from it. Out is the spot the enemy tests move him to before
        /// summoning.
        /// </summary>
        static readonly Vector3 Start = new Vector3(0f, 0f, 4f), Out = new Vector3(12f, 0f, 12f);

        /// <summary>
        /// A name that is not a field makes GetField return null and the call throw; a wrong T
        /// fails the cast.
        /// </summary>
        static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);

        /// <summary>Sets one of the mod's settings until disposed, then puts it back.</summary>
        static IDisposable Setting<T>(string field, T value)
        {
            // The setting must be a private static ConfigEntry<T> on Plugin whose T matches
            // exactly.
            var entry = (ConfigEntry<T>)typeof(Plugin).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var was = entry.Value;
            entry.Value = value;
            // The old value is captured now, so disposing at the end of a using scope restores it
            // even when an assertion fails.
            return new Undo(() => entry.Value = was);
        }

        sealed class Undo : IDisposable
        {
            readonly Action undo;
            public Undo(Action undo) => this.undo = undo;
            public void Dispose() => undo();
        }

        /// <summary>
        /// Null entries are dropped. Live then keeps only entries with their Spawned field set, and
        /// every enemy count below relies on that.
        /// </summary>
        static List<EnemyParent> Enemies() => EnemyDirector.instance.enemiesSpawned.Where(e => e != null).ToList();
        static List<EnemyParent> Live() => Enemies().Where(e => Field<bool>(e, "Spawned")).ToList();
        static Enemy Body(EnemyParent e) => Field<Enemy>(e, "Enemy");
        /// <summary>
        /// Finds the one valuable at that spot's position. Single throws if none or several match,
        /// so the spots must stay distinct.
        /// </summary>
        static float Value(string name) => ValuableDirector.instance.valuableList.Single(v => v.transform.position == Spot(name)).Value;
        /// <summary>
        /// From Start (0,0,4), elmas is about 2.8 m away, vazo 3.2 m and kadeh 5.1 m. Any other
        /// name, such as uzak, is 27.8 m away, so only the first three fall inside the 8 m gift
        /// radius.
        /// </summary>
        static Vector3 Spot(string name) => name switch { "elmas" => new Vector3(2f, 0f, 6f), "vazo" => new Vector3(-3f, 0f, 5f), "kadeh" => new Vector3(1f, 0f, 9f), _ => new Vector3(24f, 0f, 18f) };
        /// <summary>
        /// The cell is the strip |x| &lt; 1.5 with z between -13 and -11.
        /// </summary>
        static bool InCell(PlayerAvatar p) => Mathf.Abs(p.transform.position.x) < 1.5f && p.transform.position.z < -11f && p.transform.position.z > -13f;
        static GameObject Bars() => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.gameObject).FirstOrDefault(g => g.name == "PeltelixHapisParmaklik");

        /// <summary>
        /// Currency moves by the amount and clamps at zero. Taking from an empty purse is refused
        /// with YOK instead of reporting the total.
        /// </summary>
        [Theory]
        [InlineData("para_ver:5", 100, 105, null)]
        [InlineData("para_al:20", 10, 0, null)]
        [InlineData("para_al:5", 0, 0, "para_al çalışmadı: YOK")]
        public void Money_changes_the_run_currency_never_below_zero(string gift, int before, int after, string mistake)
        {
            // Level runs first, so the saved value is this level's currency; it is restored in
            // finally because the property is static.
            host.Level();
            int was = GameWorld.Currency;
            try
            {
                GameWorld.Currency = before;
                // The mark limits Said to output after it, so earlier messages cannot satisfy the
                // check.
                int mark = host.Mark();
                host.Gift(gift);
                Assert.Equal(after, GameWorld.Currency);
                if (mistake != null) Assert.Contains(mistake, host.Said(mark));
                else Assert.Contains($"[oyun] para {after}", host.Said(mark));
            }
            finally { GameWorld.Currency = was; }
        }

        /// <summary>
        /// The three valuables within 8 m start at 500, 1200 and 900 and each grows by half, to
        /// 750, 1800 and 1350, while the far one stays at 300.
        /// </summary>
        [Fact]
        public void DegerArtir_raises_every_valuable_within_8m()
        {
            host.Level();
            host.Gift("deger_artir:50");
            Assert.Equal(new[] { 750f, 1800f, 1350f, 300f }, new[] { Value("elmas"), Value("vazo"), Value("kadeh"), Value("uzak") });
        }

        /// <summary>
        /// Only elmas, the nearest at 2.8 m, loses 30%: 500 − 150 = 350. Vazo and kadeh keep 1200
        /// and 900.
        /// </summary>
        [Fact]
        public void Kir_breaks_only_the_nearest_valuable()
        {
            host.Level();
            int mark = host.Mark();
            host.Gift("kir:30");
            Assert.Equal(new[] { 350f, 1200f, 900f }, new[] { Value("elmas"), Value("vazo"), Value("kadeh") });
            Assert.Contains("kırıldı: -150, değeri 350", host.Said(mark));
        }

        [Theory]
        [InlineData("deger_artir:50")]
        [InlineData("kir:30")]
        public void Value_gifts_with_no_valuable_near_change_nothing(string gift)
        {
            host.Level();
            // At (-28,0,28) every valuable is more than 8 m away, so the gift is refused and elmas
            // keeps 500.
            GameWorld.MoveLocal(new Vector3(-28f, 0f, 28f));
            int mark = host.Mark();
            host.Gift(gift);
            Assert.Contains(gift.Split(':')[0] + " çalışmadı: YOK", host.Said(mark));
            Assert.Equal(500f, Value("elmas"));
        }

        /// <summary>
        /// Killing a dead player and reviving a live one are both refused with YOK, and revival
        /// restores 25 health.
        /// </summary>
        [Fact]
        public void Oldur_kills_the_streamer_then_dirilt_brings_him_back()
        {
            host.Level();
            host.Gift("oldur");
            Assert.True(Me.Dead);
            int mark = host.Mark();
            host.Gift("oldur");
            Assert.Contains("oldur çalışmadı: YOK", host.Said(mark));
            host.Gift("dirilt");
            Assert.False(Me.Dead);
            Assert.Equal(25, Me.playerHealth.Health);
            host.Gift("dirilt");
            Assert.Contains("dirilt çalışmadı: YOK", host.Said(mark));
        }

        [Fact]
        public void Guclen_and_zayifla_move_one_upgrade_by_one_level()
        {
            host.Level();
            var stats = StatsManager.instance;
            var id = SemiFunc.PlayerGetSteamID(Me);
            // Sums the player's levels over all seven upgrade tables keyed by Steam ID, so the
            // check holds whichever upgrade was picked.
            int Levels() => new[] { stats.playerUpgradeHealth, stats.playerUpgradeStamina, stats.playerUpgradeExtraJump, stats.playerUpgradeSpeed,
                stats.playerUpgradeStrength, stats.playerUpgradeThrow, stats.playerUpgradeRange }.Sum(d => d.TryGetValue(id, out var n) ? n : 0);
            host.Gift("guclen");
            Assert.Equal(1, Levels());
            host.Gift("zayifla");
            Assert.Equal(0, Levels());
            int mark = host.Mark();
            host.Gift("zayifla");
            Assert.Contains("zayifla çalışmadı: YOK", host.Said(mark));
        }

        [Theory]
        [InlineData("esya:2", 2, 0)]
        [InlineData("para:3", 0, 3)]
        public void Esya_and_para_drop_things_by_the_player(string gift, int items, int valuables)
        {
            host.Level();
            // The counts are taken before the gift; the new objects are taken to be the ones
            // appended after these indices.
            int i = ItemManager.instance.spawnedItems.Count, v = ValuableDirector.instance.valuableList.Count;
            host.Gift(gift);
            Assert.Equal(i + items, ItemManager.instance.spawnedItems.Count);
            Assert.Equal(v + valuables, ValuableDirector.instance.valuableList.Count);
            var made = ItemManager.instance.spawnedItems.Skip(i).Select(x => x.transform).Concat(ValuableDirector.instance.valuableList.Skip(v).Select(x => x.transform));
            // Each spawn lands within 0.5 m of a point 1.6 m above the player and 1.2 m along
            // world z from him.
            Assert.All(made, t => Assert.InRange(Vector3.Distance(t.position, Me.transform.position + new Vector3(0f, 1.6f, 1.2f)), 0f, 0.5f));
        }

        [Fact]
        public void Eşya_EnFazla_reached_answers_SAHNE_DOLU()
        {
            host.Level();
            // With the cap at 3, the cap is reached after the first two gifts, so the third esya
            // adds nothing to either count.
            using var cap = Setting("ItemMax", 3);
            host.Gift("esya:2");
            host.Gift("para:3");
            int mark = host.Mark();
            host.Gift("esya:2");
            Assert.Equal((8, 7), (ItemManager.instance.spawnedItems.Count, ValuableDirector.instance.valuableList.Count));
            Assert.Contains("esya çalışmadı: SAHNE_DOLU", host.Said(mark));
            Assert.Contains("Sahne dolu", host.Said(mark));
        }

        [Fact]
        public void Many_items_come_five_a_frame()
        {
            host.Level();
            // Calls the internal spawner directly by reflection. Twelve items arrive five at a
            // time, one batch in the calling frame and one per 1/30 s step, giving counts of 5,
            // 10, 12 and 12.
            var items = typeof(Plugin).Assembly.GetType("BradeVan.HostSpawn").GetMethod("Items");
            int before = ItemManager.instance.spawnedItems.Count;
            Assert.Null(items.Invoke(null, new object[] { 12, 1 }));
            var counts = new List<int> { ItemManager.instance.spawnedItems.Count - before };
            for (int f = 0; f < 3; f++) { EngineLoop.Step(1 / 30.0); counts.Add(ItemManager.instance.spawnedItems.Count - before); }
            Assert.Equal(new[] { 5, 10, 12, 12 }, counts);
        }

        [Fact]
        public void Items_still_to_come_count_toward_the_cap()
        {
            host.Level();
            using var cap = Setting("ItemMax", 8);
            var items = typeof(Plugin).Assembly.GetType("BradeVan.HostSpawn").GetMethod("Items");
            int before = ItemManager.instance.spawnedItems.Count;
            // Queued items count against the cap, so 7 and then 3 under a cap of 8 yields 8, not
            // 10.
            items.Invoke(null, new object[] { 7, 1 });
            items.Invoke(null, new object[] { 3, 1 });
            host.Frames(0.2);
            Assert.Equal(8, ItemManager.instance.spawnedItems.Count - before);
        }

        [Fact]
        public void Esya_sil_removes_near_items_but_keeps_the_equipped_one_and_the_cart()
        {
            host.Level();
            host.Gift("esya_sil:3");
            // Only items within 8 m of Start are checked. A second call, with nothing left to
            // remove, answers YOK.
            var near = ItemManager.instance.spawnedItems.Where(i => Vector3.Distance(i.transform.position, Start) <= 8f).Select(i => i.name);
            Assert.Equal(new[] { "Esya Araba(Clone)", "Esya Kure(Clone)" }, near.OrderBy(n => n));
            int mark = host.Mark();
            host.Gift("esya_sil:3");
            Assert.Contains("esya_sil çalışmadı: YOK", host.Said(mark));
        }

        [Fact]
        public void Dusman_brings_enemies_4_to_8m_away_that_chase_and_hurt()
        {
            host.Level();
            GameWorld.MoveLocal(Out);
            // After the gift's wait there must be two live enemies 4 to 8 m from the player. None
            // may be named Thin Man, each must chase him, and each must have its Gövde scaled to
            // 2.8 in y; two more seconds let them hurt him.
            host.Gift("dusman:2", seconds: 1.5);
            var live = Live();
            Assert.Equal(2, live.Count);
            Assert.All(live, e => Assert.InRange(Vector3.Distance(e.transform.position, Out), 4f, 8f));
            Assert.DoesNotContain(live, e => e.name.Contains("Thin Man"));
            Assert.All(live, e => Assert.Same(Me, Body(e).ChaseTarget));
            Assert.All(live, e => Assert.Equal(2.8f, Body(e).transform.Find("Gövde").localScale.y, 2));
            host.Frames(2);
            Assert.True(Me.playerHealth.Health < 100);
        }

        [Fact]
        public void Düşman_EnFazla_drops_the_oldest_summon()
        {
            host.Level();
            using var cap = Setting("EnemyMax", 2);
            GameWorld.MoveLocal(Out);
            host.Gift("dusman:2", seconds: 1.5);
            // Sorts by the last character of each name, which the test takes as summon order. A
            // third summon must then destroy the first and keep the second.
            var first = Live().OrderBy(e => e.name.Last()).ToList();
            host.Gift("dusman:1", seconds: 1.5);
            Assert.True(first[0] == null);
            Assert.Equal(2, Live().Count);
            Assert.Contains(first[1], Live());
        }

        [Fact]
        public void Jumpscare_shows_a_frozen_apparition_with_a_horde_and_blocks_enemy_damage()
        {
            host.Level();
            // The frozen apparition sits 2.5 m away with no target while two horde enemies chase.
            // Health stays at 100 during the scare; 3.5 s later the apparition is gone and damage
            // lands.
            using var horde = Setting("HordeCount", 2);
            GameWorld.MoveLocal(Out);
            int mark = host.Mark();
            host.Gift("jumpscare", seconds: 2.5);
            var live = Live();
            var ghost = live.Single(e => Body(e).FrozenFor > 0f);
            Assert.Equal(2.5f, Vector3.Distance(Body(ghost).transform.position, Out), 1);
            Assert.Null(Body(ghost).ChaseTarget);
            Assert.Equal(2, live.Count(e => Body(e).ChaseTarget == Me));
            Assert.Equal(100, Me.playerHealth.Health);
            var said = host.Said(mark);
            Assert.Contains("kamera yakınlaştı", said);
            Assert.Contains("Jumpscare: düşman hasarı engellendi", said);
            host.Frames(3.5);
            Assert.True(ghost == null);
            Assert.True(Me.playerHealth.Health < 100);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Dusman_sil_despawns_enemies_within_40m_only(bool walkAway)
        {
            host.Level();
            GameWorld.MoveLocal(Out);
            host.Gift("dusman:1", seconds: 1.5);
            // From (-30,0,-30), an enemy 4 to 8 m from Out at (12,0,12) is at least 51 m away,
            // beyond the 40 m reach, so nothing is removed and the gift answers YOK.
            if (walkAway) GameWorld.MoveLocal(new Vector3(-30f, 0f, -30f));
            int mark = host.Mark();
            host.Gift("dusman_sil:1", seconds: 0.2);
            Assert.Equal(walkAway ? 1 : 0, Live().Count);
            if (walkAway) Assert.Contains("dusman_sil çalışmadı: YOK", host.Said(mark));
        }

        [Fact]
        public void Dusman_sil_never_takes_the_scares_apparition()
        {
            host.Level();
            using var horde = Setting("HordeCount", 1);
            GameWorld.MoveLocal(Out);
            host.Gift("jumpscare", seconds: 1.5);
            // Even asking to remove five leaves the frozen apparition as the only live enemy.
            host.Gift("dusman_sil:5", seconds: 0.2);
            var left = Live().Single();
            Assert.True(Body(left).FrozenFor > 0f);
        }

        [Fact]
        public void Isinla_moves_him_15m_or_more_to_a_free_path_point_spaced_by_Aralik()
        {
            host.Level();
            host.Get("/isinla?user=a&gift=gul");
            host.Get("/isinla?user=b&gift=gul");
            var moves = new List<(double at, Vector3 to)>();
            var was = Me.transform.position;
            // 120 steps of 1/30 s cover 4 s. Each position change is logged with its real time, so
            // the two queued teleports must arrive about 2 s apart.
            for (int f = 0; f < 120; f++)
            {
                EngineLoop.Step(1 / 30.0);
                if (Me.transform.position != was) moves.Add((Time.realtimeSinceStartupAsDouble, was = Me.transform.position));
            }
            Assert.Equal(2, moves.Count);
            Assert.InRange(moves[1].at - moves[0].at, 1.95, 2.1);
            Assert.True(Vector3.Distance(moves[0].to, Start) >= 15f);
            // The path point nearest the second landing must be neither in the truck nor in the
            // start room.
            var point = LevelGenerator.Instance.LevelPathPoints.OrderBy(p => Vector3.Distance(p.transform.position, moves[1].to)).First();
            Assert.False(Field<bool>(point, "Truck") || Field<bool>(point, "inStartRoom"));
        }

        [Fact]
        public void Isinla_BekleyenEnFazla_caps_the_queue()
        {
            host.Level();
            using var cap = Setting("TeleportCap", 1);
            int mark = host.Mark();
            host.Get("/isinla?user=a&gift=gul");
            // With the queue capped at 1, the second request is turned away with YOK and only one
            // move is reported.
            host.Gift("isinla", "b", seconds: 3);
            Assert.Single(host.Said(mark).Split('\n'), l => l.Contains("taşındı"));
            Assert.Contains("isinla çalışmadı: YOK", host.Said(mark));
        }

        [Fact]
        public void Hapis_carries_him_into_the_cell_behind_bars_and_keeps_him_there()
        {
            host.Level();
            host.Gift("hapis:30", seconds: 1);
            Assert.True(InCell(Me));
            var bars = Bars();
            // Closed bars sit at local y 0 with their collider on. When he is moved to (0,0,-4),
            // outside the cell, he is back inside within half a second.
            Assert.Equal(0f, bars.transform.Find("Demirler").localPosition.y);
            Assert.True(bars.GetComponentInChildren<BoxCollider>().enabled);
            GameWorld.MoveLocal(new Vector3(0f, 0f, -4f));
            host.Frames(0.5);
            Assert.True(InCell(Me));
        }

        [Fact]
        public void Hapis_keeps_enemies_from_chasing_or_hurting_him()
        {
            host.Level();
            host.Gift("hapis:30");
            host.Gift("dusman:2", seconds: 6);
            Assert.Equal(2, Live().Count);
            Assert.All(Live(), e => Assert.Null(Body(e).ChaseTarget));
            // Jail stops chasing and damage even with an enemy within 1.5 m of him.
            Assert.Contains(Live(), e => Vector3.Distance(Body(e).transform.position, Me.transform.position) < 1.5f);
            Assert.Equal(100, Me.playerHealth.Health);
        }

        [Theory]
        [InlineData("", 10.5)]
        [InlineData("hapis_kisalt:60", 0.5)]
        [InlineData("hapis_kurtar", 0.5)]
        public void Hapis_lets_him_out_where_he_was_when_time_is_up_shortened_or_freed(string gift, double wait)
        {
            host.Level();
            host.Gift("hapis:10");
            // A 10 s sentence runs out after its 10 s, a 60 s cut exceeds what is left, and kurtar
            // frees him at once. Each case puts him back at Start raised 0.2 m, and the bars are
            // gone 0.6 s later.
            if (gift != "") host.Gift(gift, seconds: 0);
            host.Frames(wait);
            Assert.Equal(Start + Vector3.up * 0.2f, Me.transform.position);
            host.Frames(0.6);
            Assert.Null(Bars());
        }

        [Theory]
        [InlineData("hapis_kisalt:5")]
        [InlineData("hapis_kurtar")]
        public void Hapis_kisalt_and_kurtar_without_a_sentence_answer_YOK(string gift)
        {
            host.Level();
            int mark = host.Mark();
            host.Gift(gift);
            // With no sentence running there is nothing to shorten or end.
            Assert.Contains(gift.Split(':')[0] + " çalışmadı: YOK", host.Said(mark));
        }

        [Fact]
        public void Hapis_kisalt_takes_time_off_a_running_sentence()
        {
            host.Level();
            host.Gift("hapis:60");
            // 60 s minus 50 leaves 10: he is still inside after 8 s and out after 2.5 s more.
            host.Gift("hapis_kisalt:50", seconds: 8);
            Assert.True(InCell(Me));
            host.Frames(2.5);
            Assert.False(InCell(Me));
        }

        [Fact]
        public void A_gift_kill_in_jail_revives_him_in_the_cell()
        {
            host.Level();
            host.Gift("hapis:30");
            // A gift kill during a sentence revives him in the cell within 2 s at 50 health, not
            // the 25 that dirilt gives.
            host.Gift("oldur");
            Assert.True(Me.Dead);
            host.Frames(2);
            Assert.False(Me.Dead);
            Assert.True(InCell(Me));
            Assert.Equal(50, Me.playerHealth.Health);
        }
    }
}
