/*
 * Runs chat-triggered effects on the master client or in singleplayer. Run sends a command name
 * through Apply to a handler that reads game state and changes money, valuables, players,
 * upgrades, items or enemies. Each handler returns null on success or a short status code such as
 * "HAZIR_DEGIL", "YOK" or "HATA". Players are resolved from a Photon actor number by Target, and
 * Where gives the position that nearby searches start from. When the target is dead, StandIn picks
 * a ready substitute and does one of three things: runs the effect locally, sends it as a Photon
 * event to a modded client, or applies it natively through game methods. Jobs awaiting a reply are
 * kept in the shared sent table, and the static Note carries a readable detail back to the caller
 * after each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using BradeVan.Core;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace BradeVan
{
    /// <summary>
    /// HOST / MasterClient uýgular. Native olmayanlar ve ödüller için.
    /// Yetki kuralý: yöneticinin sahip olduđu nesneleri yalnýz Master client deđiţtirebilir.
    /// Yakýndaki deđerli eţya, düţman, item MasterClient'a aittir ve photon view'u baţkasýna
    /// devretmek güvenilmez. Bu yüzden bunlar her zaman Master'da çalýţýr, hangi istemciden
    /// gelirse gelsin.
    /// </summary>
    internal static class EffectsHost
    {
        public static string Note;

        /// <summary>Vekile gönderilip yanıtı beklenen işler: requestId -> iş.</summary>
        public static readonly Dictionary<int, Sent> sent = new Dictionary<int, Sent>();
        /// <summary>
        /// Post-incremented once per acknowledged send, so the first tracked request gets id 1.
        /// </summary>
        private static int nextSent = 1;

        /// <summary>Vekile giden bir etkinin durumu.</summary>
        public sealed class Sent
        {
            public CommandDef Def;
            public int Amount;
            /// <summary>
            /// Photon actor number of the original target as passed to Target; a negative value
            /// means the local player.
            /// </summary>
            public int Actor;
            public int Target;        // ţu anki hedef aktör, 0 = henüz seçilmedi
            public int Tries;         // gönderim sayısı
            /// <summary>
            /// Read here only as the exclusion list StandIn hands to StandInFor; because retries
            /// reuse the same Sent, its contents carry over between attempts.
            /// </summary>
            public readonly List<int> Failed = new List<int>();
            public string Viewer, Streamer, TargetName;
            /// <summary>
            /// Taken from Time.realtimeSinceStartupAsDouble at each acknowledged send, so time
            /// scale does not affect it.
            /// </summary>
            public double At;         // son gönderim zamaný
            /// <summary>
            /// ReplyTo, ReplyId and Count are copied from the arguments of the StandIn overload
            /// that builds the job; Count defaults to a single voter.
            /// </summary>
            public int ReplyTo, ReplyId, Count = 1;
        }

        /// <summary>
        /// The master check is repeated here, so a call that reaches a plain client returns
        /// "HAZIR_DEGIL" before any state is touched.
        /// </summary>
        public static string Run(string name, int amount, int actor)
        {
            // Cleared before anything else so a Note left by an earlier effect is never reported
            // with this one.
            Note = null;
            // Any exception from a handler is logged with its stack trace and turned into "HATA",
            // including those from the HostSpawn, HostJail and HostTeleport helpers, so callers
            // only ever receive a string.
            try
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return "HAZIR_DEGIL";
                return Apply(name, amount, actor);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Host etkisi " + name + " çalışmadı: " + e);
                return "HATA";
            }
        }

        /// <summary>
        /// The meaning of amount differs per handler: a money delta for para_ver and para_al, a
        /// percentage for deger_artir and kir, a count for esya_sil and dusman_sil. An unknown name
        /// returns "BILINMEYEN" instead of throwing.
        /// </summary>
        static string Apply(string name, int amount, int actor)
        {
            switch (name)
            {
                case "para_ver": return Money(amount);
                // para_al negates amount, so a request of 50 reaches Money as -50 and is floored
                // at zero there.
                case "para_al": return Money(-amount);
                case "deger_artir":
                    return RaiseValue(amount, actor);
                case "kir":
                    return BreakValuable(amount, actor);
                case "dirilt": return ReviveAll(actor);
                case "oldur": return KillSomeone(actor);
                // guclen and zayifla share Upgrade and differ only in the sign of delta, which
                // also decides which upgrades can be picked.
                case "guclen": return Upgrade(actor, 1);
                case "zayifla": return Upgrade(actor, -1);
                case "esya_sil": return RemoveItems(amount, actor);
                case "dusman_sil": return RemoveEnemies(amount, actor);
                case "dusman": return HostSpawn.Enemies(amount, actor);
                case "esya": return HostSpawn.Items(amount, actor);
                case "para": return HostSpawn.Valuables(amount, actor);
                case "jumpscare": return HostSpawn.Jumpscare(actor, amount);
                case "hapis": return HostJail.Sentence(actor, amount);
                case "isinla": return HostTeleport.Run(actor);
                case "hapis_kisalt": return HostJail.Shorten(actor, amount);
                case "hapis_kurtar": return HostJail.Free(actor);
                default: return "BILINMEYEN";
            }
        }

        /// <summary>
        /// A negative actor selects the local player through Game.IsLocal; otherwise the first
        /// avatar whose PhotonView owner has that actor number is returned. Null comes back when
        /// the list is missing or nothing matches, and most handlers turn that into "HAZIR_DEGIL".
        /// </summary>
        public static PlayerAvatar Target(int actor)
        {
            var list = SemiFunc.PlayerGetList();
            if (list == null) return null;
            foreach (var p in list)
            {
                if (p == null) continue;
                bool mine = actor < 0
                    ? Game.IsLocal(p)
                    : p.photonView != null && p.photonView.OwnerActorNr == actor;
                if (mine) return p;
            }
            return null;
        }

        /// <summary>
        /// For a dead player with a death head, the head's position is used, so nearby searches
        /// centre on the head rather than the avatar transform.
        /// </summary>
        public static Vector3 Where(PlayerAvatar p)
        {
            if (Game.DeadSet(p))
            {
                var head = Game.DeathHead(p);
                if (head != null) return head.transform.position;
            }
            return p.transform.position;
        }

        /// <summary>
        /// Prefers the enemy component found by Game.EnemyOf, whose position can differ from the
        /// EnemyParent transform, and falls back to the parent when none is found.
        /// </summary>
        public static Vector3 Where(EnemyParent e)
        {
            var enemy = Game.EnemyOf(e);
            return enemy != null ? enemy.transform.position : e.transform.position;
        }

        // ---------------------------------------------------------------
        // Toplu para
        // ---------------------------------------------------------------
        static string Money(int delta)
        {
            // The sum is formed in long so it cannot wrap, then clamped to 0..int.MaxValue. Before
            // 100 with delta -250 gives raw -150 and after 0. Before int.MaxValue-5 with delta 10
            // gives after int.MaxValue.
            int before = SemiFunc.StatGetRunCurrency();
            long raw = (long)before + delta;
            int after = (int)Math.Max(0L, Math.Min(int.MaxValue, raw));
            // Nothing is written when clamping leaves the total unchanged, for example taking
            // money from a balance of 0, and the caller gets "YOK".
            if (after == before)
            {
                Plugin.Log.LogInfo("Para: değişmedi (" + before + ", istenen " + delta + ")");
                return "YOK";
            }
            // In multiplayer the value is written through PunManager's SetRunStatSet, and a
            // missing PunManager stops here before anything changes; singleplayer calls
            // StatSetRunCurrency directly.
            if (SemiFunc.IsMultiplayer())
            {
                if (PunManager.instance == null) return "HAZIR_DEGIL";
                PunManager.instance.SetRunStatSet("currency", after);
            }
            else
            {
                SemiFunc.StatSetRunCurrency(after);
            }
            // Shop prices are refreshed after the write. A failure here is only logged, because
            // the currency has already changed.
            try { SemiFunc.ShopUpdateCost(); }
            catch (Exception e) { Plugin.Log.LogWarning("Mağaza fiyatları güncellenemedi: " + e.Message); }

            Plugin.Log.LogInfo("Para: " + before + " → " + after + " (istenen " + delta + ")");
            return null;
        }

        /// <summary>Verilen noktanın NearItem eriminde kalan değerli eşyalar, en yakından sıralı.</summary>
        static List<ValuableObject> ValuablesNear(Vector3 at)
        {
            // Returns an empty list rather than null when the director or its list is missing, so
            // callers can use Count or FirstOrDefault directly.
            var all = ValuableDirector.instance != null ? ValuableDirector.instance.valuableList : null;
            if (all == null) return new List<ValuableObject>();
            return all.Where(v => v != null && Vector3.Distance(v.transform.position, at) <= NearItem)
                      .OrderBy(v => Vector3.Distance(v.transform.position, at))
                      .ToList();
        }

        /// <summary>Yakındaki değerli eşyaların değerini artırır. %100 değeri iki kat yapar. Master client'ta çalışır.</summary>
        static string RaiseValue(int percent, int actor)
        {
            // Every valuable within NearItem of the target is multiplied by 1 + percent/100 and
            // capped at ValueGuard. Percent 50 on 200 gives 300, and percent 100 gives 400. A
            // percent of 0 or less never yields a higher value, so each item is skipped.
            if (!Effects.LevelReady()) return "HAZIR_DEGIL";
            var p = Target(actor);
            if (p == null) return "HAZIR_DEGIL";

            var list = ValuablesNear(Where(p));
            if (list.Count == 0) { Plugin.Log.LogInfo("Değer artır: yakında değerli eşya yok"); return "YOK"; }

            bool multi = SemiFunc.IsMultiplayer();
            int changed = 0;
            foreach (var v in list)
            {
                float before = Game.DollarValue(v);
                float cap = ValueGuard;
                // Example: a value of 8e11 with percent 100 would become 1.6e12, so after is
                // capped at 1e12. A value already at 1e12 gives after equal to before and is
                // logged as capped.
                float after = Mathf.Min(before * (1 + percent / 100f), cap);
                if (after <= before)
                {
                    Plugin.Log.LogInfo("Değer artır: " + v.name + " zaten tavanda (" + before + ", tavan " + cap + ")");
                    continue;
                }
                // In multiplayer the new value goes to all clients through the valuable's
                // DollarValueSetRPC. Without a PhotonView, or in singleplayer, it is assigned
                // through the reference Game.DollarValue returns.
                var view = multi ? v.GetComponent<PhotonView>() : null;
                if (view != null) view.RPC("DollarValueSetRPC", RpcTarget.All, new object[] { after });
                else Game.DollarValue(v) = after;
                changed++;
                Plugin.Log.LogInfo("Değer artır: " + v.name + " " + before + " → " + after + (view != null ? " (RPC)" : ""));
            }
            // "YOK" here means items were in range but none could be raised; raising a single item
            // is enough for success.
            if (changed == 0) { Plugin.Log.LogInfo("Değer artır: yakındaki " + list.Count + " eşyanın hepsi tavanda"); return "YOK"; }
            return null;
        }

        /// <summary>Yakýndaki eţyanýn deđerini eksiltir (kýr). % kadar, yüzde 100'ü eţyayý deđersiz yapar. Master client'ta çalýţýr.</summary>
        static string BreakValuable(int percent, int actor)
        {
            // Only the single closest valuable is hit, unlike RaiseValue, which changes every
            // valuable in range.
            if (!Effects.LevelReady()) return "HAZIR_DEGIL";
            var p = Target(actor);
            if (p == null) return "HAZIR_DEGIL";

            var v = ValuablesNear(Where(p)).FirstOrDefault();
            if (v == null) { Plugin.Log.LogInfo("Kır: yakında değerli eşya yok"); return "YOK"; }

            // The impact detector comes from Game.ImpactOf first and falls back to GetComponent.
            // Without one the break cannot be applied, and the call reports "HAZIR_DEGIL".
            var det = Game.ImpactOf(v);
            if (det == null) det = v.GetComponent<PhysGrabObjectImpactDetector>();
            if (det == null) return "HAZIR_DEGIL";

            float before = Game.DollarValue(v);
            // The loss is percent of the current value, clamped between 0 and that value. 25 on
            // 200 gives 50; 150 on 200 gives 200; a negative percent gives 0.
            float loss = Mathf.Clamp(before * percent / 100f, 0, Mathf.Max(0f, before));
            // Game.Break returning false becomes "HATA". The log afterwards prints before minus
            // loss rather than reading the value back.
            if (!Game.Break(det, loss, v.transform.position))
            {
                return "HATA";
            }
            Plugin.Log.LogInfo("Kır: " + v.name + " " + before + " → " + (before - loss) + " (kayıp " + loss + ")");
            return null;
        }

        // ---------------------------------------------------------------
        // Dirilt / öldür
        // ---------------------------------------------------------------
        /// <summary>Herkesi diriltir. Çađýran da canlandýrýlýr. Ölü baţkası yoksa kimseyi diriltmez.</summary>
        static string ReviveAll(int actor)
        {
            // A player is revived only if dead, still owning a death head, and not already being
            // revived by HostJail; a dead player without a head is skipped.
            if (!Effects.LevelReady()) return "HAZIR_DEGIL";
            var list = SemiFunc.PlayerGetList();
            if (list == null) return "HAZIR_DEGIL";

            var revived = new List<string>();
            // Çağırana önce bak.
            var caller = Target(actor);
            // When found, the caller is placed first and left out of the second pass, so they are
            // revived first and never twice.
            var all = new List<PlayerAvatar>();
            if (caller != null) all.Add(caller);
            foreach (var p in list) { if (p != null && p != caller) all.Add(p); }
            foreach (var p in all)
            {
                if (p == null || !Game.DeadSet(p) || Game.DeathHead(p) == null || HostJail.Reviving(p)) continue;
                // Each revive has its own try, so one failure is logged and the rest continue;
                // only successful names reach Note.
                try { p.Revive(false); revived.Add(Name(p)); }
                catch (Exception e) { Plugin.Log.LogWarning("Dirilt: " + Name(p) + " diriltilemedi: " + e.Message); }
            }
            // If nobody qualified or every revive failed, the result is "YOK" and Note stays null.
            if (revived.Count == 0) { Plugin.Log.LogInfo("Dirilt: ölü oyuncu yok"); return "YOK"; }
            Note = string.Join(", ", revived);
            Plugin.Log.LogInfo("Dirilt: " + Note);
            return null;
        }

        static readonly Stand.Fair killFair = new Stand.Fair();
        static readonly System.Random killRnd = new System.Random();

        /// <summary>
        /// Öldür: çağıran sağsa o öldürülür; değilse hazır ve hapiste olmayan adaylardan
        /// rastgele biri seçilir. Master client'ta çalışır.
        /// </summary>
        static string KillSomeone(int actor)
        {
            if (!Effects.LevelReady()) return "HAZIR_DEGIL";
            var list = SemiFunc.PlayerGetList();
            if (list == null) return "HAZIR_DEGIL";

            var caller = Target(actor);
            // alive counts every living avatar, the caller included, and is passed to
            // Stand.Killable with the candidate actors.
            int alive = 0;
            var candidates = new Dictionary<int, PlayerAvatar>();
            foreach (var p in list)
            {
                if (p == null) continue;
                if (Alive(p)) alive++;
                // Hazır olmayanlar ve hapistekiler aday olmaz.
                if (p == caller || !Ready(p) || HostJail.IsJailed(p)) continue;
                // Candidates are keyed by actor number. Avatars with no valid actor (ActorOf gives
                // -1) or with an actor already seen are dropped, so each actor appears once.
                int a = ActorOf(p);
                if (a > 0 && !candidates.ContainsKey(a)) candidates[a] = p;
            }

            var killable = Stand.Killable(new List<int>(candidates.Keys), alive);

            PlayerAvatar victim;
            // A living caller always becomes the victim, even when Killable returned other
            // candidates.
            if (caller != null && Alive(caller)) victim = caller;
            else if (killable.Count > 0) victim = candidates[killFair.Pick(killable, killRnd)];
            else { Plugin.Log.LogInfo("Öldür: öldürülecek kimse yok (yaşayan " + alive + ")"); return "YOK"; }

            var hp = victim.playerHealth;
            if (hp == null) return "HAZIR_DEGIL";

            // Damage of 999 goes through Hurt for the local avatar and through HurtOther for a
            // remote one.
            if (Game.IsLocal(victim)) hp.Hurt(999, false, -1, false);
            else hp.HurtOther(999, Vector3.zero, false, -1, false);
            Note = Name(victim);
            Plugin.Log.LogInfo("Öldür: " + Name(victim) + (killable.Count > 0
                ? " (" + killable.Count + " adaydan rastgele)" : " (başka aday yok, yayıncı)"));
            return null;
        }

        /// <summary>
        /// Reads one upgrade kind's level by Steam ID from its StatsManager dictionary. A missing
        /// manager, dictionary or entry counts as level 0, which keeps zayifla from choosing an
        /// upgrade the player lacks.
        /// </summary>
        static int Level(UpgradeKind k, string steamId)
        {
            System.Collections.Generic.Dictionary<string, int> map =
                StatsManager.instance != null ? k.Levels(StatsManager.instance) : null;
            return map != null && map.TryGetValue(steamId, out int v) ? v : 0;
        }

        /// <summary>Rastgele bir yükseltmeyi bir seviye artırır veya azaltır.</summary>
        static string Upgrade(int actor, int delta)
        {
            // Both PunManager and StatsManager are needed, because the upgrade is changed through
            // one and read back through the other.
            var p = Target(actor);
            if (p == null || PunManager.instance == null || StatsManager.instance == null) return "HAZIR_DEGIL";
            string sid = SemiFunc.PlayerGetSteamID(p);
            if (string.IsNullOrEmpty(sid)) return "HAZIR_DEGIL";

            // For zayifla only kinds with at least one level are eligible, while guclen draws from
            // all seven, so the empty-pool "YOK" can only come from zayifla.
            var pool = delta < 0
                ? upgrades.Where(k => Level(k, sid) > 0).ToArray()
                : upgrades;
            if (pool.Length == 0)
            {
                Plugin.Log.LogInfo("Zayıfla: " + p.name + " hiç yükseltmesi yok");
                return "YOK";
            }

            // Random.Range with int arguments excludes the upper bound, so every index from 0 to
            // Length-1 can be drawn.
            var k = pool[UnityEngine.Random.Range(0, pool.Length)];
            int before = Level(k, sid);
            // The level is read again for the log and printed next to the value Apply returned, so
            // the two can be compared.
            int after = k.Apply(PunManager.instance, sid, delta);
            Plugin.Log.LogInfo("Yükseltme " + k.Name + " " + (delta > 0 ? "+1" : "-1") + ": "
                + p.name + " " + before + " → " + Level(k, sid) + " (dönen " + after + ")");
            return null;
        }

        /// <summary>
        /// Pairs an upgrade name with the PunManager call that changes it by Steam ID and the
        /// StatsManager dictionary that holds its current levels.
        /// </summary>
        sealed class UpgradeKind
        {
            public string Name;
            public Func<PunManager, string, int, int> Apply;
            public Func<StatsManager, System.Collections.Generic.Dictionary<string, int>> Levels;
        }
        /// <summary>
        /// A new kind needs both delegates, because Upgrade filters with Levels and changes the
        /// stat with Apply.
        /// </summary>
        static readonly UpgradeKind[] upgrades = new UpgradeKind[]
        {
            new UpgradeKind { Name = "Health",
                Apply = (p, s, v) => p.UpgradePlayerHealth(s, v),
                Levels = m => m.playerUpgradeHealth },
            new UpgradeKind { Name = "Energy",
                Apply = (p, s, v) => p.UpgradePlayerEnergy(s, v),
                Levels = m => m.playerUpgradeStamina },
            new UpgradeKind { Name = "ExtraJump",
                Apply = (p, s, v) => p.UpgradePlayerExtraJump(s, v),
                Levels = m => m.playerUpgradeExtraJump },
            new UpgradeKind { Name = "SprintSpeed",
                Apply = (p, s, v) => p.UpgradePlayerSprintSpeed(s, v),
                Levels = m => m.playerUpgradeSpeed },
            new UpgradeKind { Name = "GrabStrength",
                Apply = (p, s, v) => p.UpgradePlayerGrabStrength(s, v),
                Levels = m => m.playerUpgradeStrength },
            new UpgradeKind { Name = "ThrowStrength",
                Apply = (p, s, v) => p.UpgradePlayerThrowStrength(s, v),
                Levels = m => m.playerUpgradeThrow },
            new UpgradeKind { Name = "GrabRange",
                Apply = (p, s, v) => p.UpgradePlayerGrabRange(s, v),
                Levels = m => m.playerUpgradeRange },
        };

        /// <summary>Yakýndaki eţyalarý siler. Master client'ta çalýţýr.</summary>
        static string RemoveItems(int count, int actor)
        {
            // Destroys up to count spawned items within NearItem of the target, closest first,
            // skipping protected items and any without a PhysGrabObject. A count of 0 or less
            // takes nothing and yields "YOK".
            if (!Effects.LevelReady()) return "HAZIR_DEGIL";
            var p = Target(actor);
            var items = ItemManager.instance != null ? ItemManager.instance.spawnedItems : null;
            if (p == null || items == null) return "HAZIR_DEGIL";

            Vector3 at = Where(p);
            // Take runs after the PhysGrabObject filter, so items lacking one do not use up the
            // count.
            var near = items
                .Where(i => i != null && !Kept(i) && Vector3.Distance(i.transform.position, at) <= NearItem)
                .OrderBy(i => Vector3.Distance(i.transform.position, at))
                .Select(i => (i, pgo: i.GetComponent<PhysGrabObject>()))
                .Where(x => x.pgo != null)
                .Take(count)
                .ToList();
            if (near.Count == 0) { Plugin.Log.LogInfo("Eşya sil: yakında eşya yok"); return "YOK"; }

            foreach (var x in near)
            {
                // The name and position are captured before DestroyPhysGrabObject runs, so the log
                // line can still report them.
                string what = x.i.name + " @ " + x.i.transform.position;
                x.pgo.DestroyPhysGrabObject();
                Plugin.Log.LogInfo("Eşya sil: " + what);
            }
            return null;
        }

        /// <summary>
        /// Silinmemesi gereken eşya mı (araba, kuşanılmış eşya vb.); okunamazsa korunur.
        /// </summary>
        static bool Kept(ItemAttributes item)
        {
            // Gathers the item's type, name, equip state and whether it or a child holds a cart,
            // then lets ItemKeep.Protected decide. These fields are read reflectively with
            // Harmony's Traverse, and any exception while reading them marks the item as kept
            // rather than deleted.
            try
            {
                var equip = item.GetComponent<ItemEquippable>();
                bool cart = item.GetComponent<PhysGrabCart>() != null
                         || item.GetComponentInChildren<PhysGrabCart>() != null;
                var t = Traverse.Create(item);
                string type = t.Field("itemType").GetValue()?.ToString();
                string itemName = t.Field("itemName").GetValue() as string;
                bool equipped = equip != null && (
                    Traverse.Create(equip).Field("isEquipped").GetValue<bool>()
                    || Traverse.Create(equip).Field("isEquipping").GetValue<bool>());
                // The item name and object name are joined with a space, with null replaced by
                // empty, so Protected can match either one.
                return ItemKeep.Protected(type,
                    (itemName ?? "") + " " + (item.name ?? ""), equipped, cart);
            }
            catch { return true; }
        }

        /// <summary>
        /// Despawns up to count spawned enemies within NearEnemy of the target, closest first.
        /// Distance is measured from Where(EnemyParent), not the parent transform.
        /// </summary>
        static string RemoveEnemies(int count, int actor)
        {
            if (!Effects.LevelReady()) return "HAZIR_DEGIL";
            var p = Target(actor);
            var enemies = EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned : null;
            if (p == null || enemies == null) return "HAZIR_DEGIL";

            Vector3 at = Where(p);
            // Jumpscare için doğan düşmanlar silinmez.
            var near = enemies
                .Where(e => e != null && Game.Spawned(e) && !HostSpawn.ScareOwned.Contains(e))
                .Select(e => (e, d: Vector3.Distance(Where(e), at)))
                .Where(x => x.d <= NearEnemy)
                .OrderBy(x => x.d)
                .Take(count)
                .ToList();
            if (near.Count == 0) { Plugin.Log.LogInfo("Düşman sil: yakında düşman yok"); return "YOK"; }

            foreach (var x in near)
            {
                x.e.Despawn();
                Plugin.Log.LogInfo("Düşman sil: " + x.e.name + " (" + x.d.ToString("0.0") + " m)");
            }
            return null;
        }

        // ---------------------------------------------------------------
        // Vekil (modsuz izleyiciler için)
        // ---------------------------------------------------------------

        /// <summary>Eşya erimi (m).</summary>
        const float NearItem = 8f;
        /// <summary>Düşman erimi (m).</summary>
        const float NearEnemy = 40f;

        static bool StandInOn => Plugin.StandIn == null || Plugin.StandIn.Value;
        const float ValueCap = float.MaxValue;
        /// <summary>
        /// Değer artırma etkisinin tavanı: değer bunun üzerindeyse zaten tavandadır.
        /// </summary>
        const float ValueGuard = 1e12f;

        /// <summary>
        /// Null, dead-flagged or disabled avatars are not alive. Ready, Victim, KillSomeone and
        /// ModlessScreen all build on this check.
        /// </summary>
        public static bool Alive(PlayerAvatar p)
        {
            return p != null && !Game.DeadSet(p) && !Game.IsDisabled(p);
        }

        /// <summary>
        /// Returns -1 for a null avatar or one without a PhotonView; callers treat any value of 0
        /// or less as no actor.
        /// </summary>
        public static int ActorOf(PlayerAvatar p)
        {
            return p != null && p.photonView != null ? p.photonView.OwnerActorNr : -1;
        }

        /// <summary>
        /// Hedef ölüyse ve vekillik açıksa hedefi vekile yönlendirir.
        /// </summary>
        public static PlayerAvatar Victim(int actor) { return Victim(actor, false); }
        /// <summary>
        /// As with StandInOn, a missing config entry counts as enabled.
        /// </summary>
        static bool JailRedirectOn => Plugin.JailRedirect == null || Plugin.JailRedirect.Value;
        /// <summary>
        /// <paramref name="harmful"/> true ise hapisteki sağ hedef, JailRedirect açıksa vekile yönlendirilir.
        /// </summary>
        public static PlayerAvatar Victim(int actor, bool harmful)
        {
            var p = Target(actor);
            if (p != null && harmful && Alive(p) && HostJail.IsJailed(p) && JailRedirectOn)
            {
                var s = StandInFor(p);
                if (s == null) return p;
                Note = Stand.JailNote(Name(s));
                return s;
            }
            if (p == null || Alive(p) || !StandInOn || HostJail.Reviving(p)) return p;
            var sub = StandInFor(p);
            if (sub == null) return p;
            Note = Stand.Note(Name(sub));
            return sub;
        }

        /// <summary>
        /// Hazır oyunculardan rastgele bir vekil. <paramref name="not"/>: atlanacak aktörler;
        /// <paramref name="def"/> verilirse yalnızca bu etkiyi alabilenler seçilir.
        /// </summary>
        public static PlayerAvatar StandInFor(PlayerAvatar dead, System.Collections.Generic.ICollection<int> not = null,
            CommandDef def = null)
        {
            // Builds one candidate per actor, excluding the dead player, invalid actors, actors in
            // not, players who are not Ready and, when def is given, players CanTake rejects. The
            // shared fair picks using rnd.
            var list = SemiFunc.PlayerGetList();
            if (list == null || dead == null) return null;

            var candidates = new Dictionary<int, PlayerAvatar>();
            foreach (var p in list)
            {
                if (p == null || p == dead) continue;
                int a = ActorOf(p);
                if (a <= 0 || candidates.ContainsKey(a)) continue;
                if (not != null && not.Contains(a)) continue;
                if (!Ready(p)) continue;
                if (def != null && !CanTake(p, def)) continue;
                candidates[a] = p;
            }
            // Candidate actor numbers are always above 0, so a pick of 0 serves as the
            // no-candidate result.
            int pick = fair.Pick(new List<int>(candidates.Keys), rnd);
            if (pick == 0) return null;
            Plugin.Log.LogInfo("Vekil: " + Name(dead) + " için " + Name(candidates[pick])
                + " (aktör " + pick + ", " + candidates.Count + " hazır oyuncudan rastgele)");
            return candidates[pick];
        }

        /// <summary>
        /// Bu oyuncu etkiyi üstlenebilir mi: yerel oyuncu, herkese native uygulanabilen etki
        /// ya da yeterli sürümde modlu oyuncu.
        /// </summary>
        public static bool CanTake(PlayerAvatar p, CommandDef def)
        {
            // The local player, and any effect Catalog.NativeForAnyone allows, can always be
            // taken. Anyone else needs the mod property to parse through Wire.TryReadProperty with
            // format version 1 and a mod version of at least Catalog.FastHostVersion. Missing data
            // or any exception means no.
            if (p == null || def == null) return false;
            if (Game.IsLocal(p) || Catalog.NativeForAnyone(def)) return true;
            try
            {
                var owner = p.photonView != null ? p.photonView.Owner : null;
                object raw;
                if (owner == null || !owner.CustomProperties.TryGetValue("peltelix.repo", out raw)) return false;
                int version;
                string v, n;
                bool ready;
                if (!Wire.TryReadProperty(raw, out version, out v, out ready) || version != 1)
                    return false;
                return Wire.AtLeast(v, Catalog.FastHostVersion);
            }
            catch { return false; }
        }

        /// <summary>Bu oyuncu şu anda bir etkiyi uygulayabilir mi (sağ, bağlı, haritada).</summary>
        public static bool Ready(PlayerAvatar p)
        {
            // Being alive and spawned is required for everyone; the local player needs nothing
            // more.
            if (!Alive(p) || !Game.AvatarSpawned(p)) return false;
            if (Game.IsLocal(p)) return true;
            // Modlu oyuncu hazır bayrağını property'e koyar; modsuz oyuncuda property yok.
            try
            {
                var owner = p.photonView != null ? p.photonView.Owner : null;
                if (owner == null) return false;
                if (!owner.CustomProperties.ContainsKey("peltelix.repo")) return true; // modsuz oyuncu
                object raw;
                // A modded player is ready only if Wire.ReadReady accepts the separate ready
                // property. When that property is absent, TryGetValue leaves raw null and
                // ReadReady decides the outcome.
                owner.CustomProperties.TryGetValue("peltelix.repo.hazir", out raw);
                return Wire.ReadReady(raw);
            }
            catch { return false; }
        }

        /// <summary>Oyuncunun gerçek adı (Photon nick, yoksa nesne adı).</summary>
        public static string Name(PlayerAvatar p)
        {
            // Returns an empty string for null so log concatenation never sees null. A failure
            // reading the Photon owner falls back to the object name, and both paths go through
            // Command.CleanName.
            if (p == null) return "";
            try
            {
                var owner = p.photonView != null ? p.photonView.Owner : null;
                if (owner != null && !string.IsNullOrEmpty(owner.NickName))
                    return Command.CleanName(owner.NickName);
            }
            catch { }
            return Command.CleanName(p.name);
        }

        /// <summary>
        /// <paramref name="count"/>: oy veren sayısı.
        /// </summary>
        public static string StandIn(CommandDef def, int amount, IList<int> parts, int actor,
            string viewer, int replyTo = 0, int replyId = 0, int count = 1)
        {
            // Wraps the arguments in a fresh Sent with Tries at 0 and an empty Failed list, so a
            // first attempt has no exclusions; retries call the other overload with the existing
            // job.
            return StandIn(new Sent { Def = def, Amount = amount, Actor = actor, Viewer = viewer,
                ReplyTo = replyTo, ReplyId = replyId, Count = count }, parts);
        }

        /// <summary>Yeniden denemelerde aynı iş kullanılır; daha önce reddedenler (Failed) vekil seçilmez.</summary>
        public static string StandIn(Sent job, IList<int> parts)
        {
            // Only dead targets are served: a living or reviving target returns "VEKIL_YOK"
            // without picking anyone. The substitute is chosen with job.Failed excluded and the
            // effect checked through CanTake.
            Note = null;
            var def = job.Def;
            int amount = job.Amount; int actor = job.Actor;
            try
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return "HAZIR_DEGIL";
                var p = Target(actor);
                if (p == null) return "HAZIR_DEGIL";
                if (Alive(p) || HostJail.Reviving(p)) return "VEKIL_YOK";
                var other = StandInFor(p, job.Failed, def);
                if (other == null) return "VEKIL_YOK";

                string note = Stand.Note(Name(other));
                var streamer = Name(p);
                // Streamer is stored on the job before sending because the event payload carries
                // it alongside the viewer name.
                job.Streamer = streamer;

                string r;
                // A local substitute runs the effect directly through EffectsLocal with the job's
                // parts, and its result code is returned as is.
                if (Game.IsLocal(other)) r = EffectsLocal.Run(def.Name, amount, parts, 0);
                else
                {
                    int to = ActorOf(other);
                    // Modlu hedefe etki event'le gönderilir; 0.2.20 ve sonrası yanıt döndürür.
                    // Modsuz hedefe oyunun kendi mekanikleriyle uygulanır.
                    Photon.Realtime.Player tgt = null;
                    // The remote player's mod property is looked up through the current room. With
                    // no room or no such player, raw stays null, parsing fails and the player is
                    // handled natively.
                    if (Photon.Pun.PhotonNetwork.CurrentRoom != null)
                        tgt = Photon.Pun.PhotonNetwork.CurrentRoom.GetPlayer(to);
                    object raw = null;
                    if (tgt != null) tgt.CustomProperties.TryGetValue("peltelix.repo", out raw);
                    int mv;
                    string mver;
                    bool mready;
                    if (Wire.TryReadProperty(raw, out mv, out mver, out mready) && mv == 1
                        && Wire.AtLeast(mver, Catalog.FastHostVersion))
                    {
                        // Only clients at or above Catalog.AckVersion get a nonzero request id and
                        // a tracked job. Older modded clients get id 0, nothing is stored, and r
                        // becomes null as a finished send.
                        bool ack = Wire.AtLeast(mver, Catalog.AckVersion);
                        int rid = ack ? nextSent++ : 0;
                        var ev = Wire.StandIn(def.Name, amount, job.Viewer, job.Streamer, rid);
                        // The event goes reliably to the substitute's actor alone.
                        var opt = new Photon.Realtime.RaiseEventOptions { TargetActors = new[] { to } };
                        Photon.Pun.PhotonNetwork.RaiseEvent(Wire.EventStandIn, ev,
                            opt, ExitGames.Client.Photon.SendOptions.SendReliable);
                        Plugin.Log.LogInfo("Vekil: " + def.Name + " " + amount + " → " + Name(other)
                            + (ack ? " (yanıt bekleniyor, " + rid + ")" : " (eski mod, yanıtsız)"));
                        if (ack)
                        {
                            // Target, TargetName, At and Tries are updated on the same job each
                            // time it is sent. "GONDERILDI" tells the caller the outcome is still
                            // pending in sent.
                            job.Target = to; job.TargetName = Name(other);
                            job.At = Time.realtimeSinceStartupAsDouble; job.Tries++;
                            sent[rid] = job;
                            r = "GONDERILDI";
                        }
                        else r = null; // eski modda sonuç beklenmez
                    }
                    else r = Native(def.Name, amount, other);
                }
                // Note is set only when a path completes without an exception, so a failure leaves
                // it null from the reset at the top.
                Note = note;
                return r;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Vekil etkisi " + def.Name + " çalışmadı: " + e);
                return "HATA";
            }
        }

        /// <summary>Bu oyuncu modsuz mu ya da yanıt vermeyen eski bir sürümde mi.</summary>
        public static bool Modless(PlayerAvatar p)
        {
            // True for a remote player with no readable mod property or a mod version below
            // Catalog.AckVersion. The local player, a missing owner and any exception give false.
            try
            {
                var owner = p != null && p.photonView != null ? p.photonView.Owner : null;
                if (owner == null || Game.IsLocal(p)) return false;
                object raw = null;
                owner.CustomProperties.TryGetValue("peltelix.repo", out raw);
                int v; string ver; bool ready;
                return !Wire.TryReadProperty(raw, out v, out ver, out ready) || !Wire.AtLeast(ver, Catalog.AckVersion);
            }
            catch { return false; }
        }

        /// <summary>
        /// Ekran etkilerini (karanlık, titret) sağ modsuz oyunculara oyunun kendi mekanikleriyle uygular.
        /// </summary>
        public static void ModlessScreen(string name, int amount)
        {
            // Only living players that Modless selects are targeted, so modded players and the
            // local one are not touched here. Runner.Instance is required because karanlik runs as
            // a coroutine on it.
            if (!Effects.LevelReady() || Runner.Instance == null) return;
            var list = SemiFunc.PlayerGetList();
            if (list == null) return;
            var targets = new List<PlayerAvatar>();
            foreach (var p in list)
                if (p != null && Alive(p) && Modless(p)) targets.Add(p);
            if (targets.Count == 0) return;

            if (name == "karanlik")
            {
                // Duration is max(1, amount) seconds, so an amount of 0 or less still flickers for
                // one second.
                Runner.Instance.StartCoroutine(Flicker(targets, Math.Max(1, amount)));
                return;
            }
            if (name != "titret") return;

            // Each target gets one push with a random horizontal direction and a small upward
            // part. Amount 25 clamps to 10 and scales (x, 0.3, z) by 8; amount 0 clamps to 1 and
            // scales by 0.8.
            int force = Mathf.Clamp(amount, 1, 10);
            foreach (var p in targets)
            {
                // Each push has its own try, so one failing avatar does not stop the others.
                try
                {
                    Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
                    p.ForceImpulse(new Vector3(dir.x, 0.3f, dir.y) * (force * 0.8f));
                }
                catch (Exception e) { Plugin.Log.LogWarning("Modsuz titret: " + e.Message); }
            }
            Plugin.Log.LogInfo("Modsuz titret (itme): " + targets.Count + " oyuncu");
        }

        /// <summary>Hedeflerin fenerini süre boyunca titretir.</summary>
        static System.Collections.IEnumerator Flicker(List<PlayerAvatar> targets, int seconds)
        {
            Plugin.Log.LogInfo("Modsuz karanlık (fener titremesi): " + targets.Count + " oyuncu, " + seconds + " sn");
            // Unscaled time and WaitForSecondsRealtime keep the duration independent of time
            // scale, and the loop also ends early once Effects.LevelReady turns false.
            float until = Time.unscaledTime + seconds;
            // Each pass flickers every target and then waits 0.6 s, so 3 seconds gives passes at
            // about 0, 0.6, 1.2, 1.8 and 2.4, five in all.
            while (Time.unscaledTime < until && Effects.LevelReady())
            {
                foreach (var p in targets)
                    try { if (p != null) p.FlashlightFlicker(2.5f); } catch { }
                yield return new WaitForSecondsRealtime(0.6f);
            }
        }

        /// <summary>Etkiyi modsuz oyuncuya oyunun kendi mekanikleriyle uygular.</summary>
        static string Native(string name, int amount, PlayerAvatar other)
        {
            // Without a PlayerHealth no native effect can be applied. Names with no native form
            // fall to the default branch and return "YOK".
            var h = other.playerHealth;
            if (h == null) return "HAZIR_DEGIL";
            switch (name)
            {
                case "hasar":
                    // hasar asks HealMath.SafeDamage for the amount to deal given current health,
                    // then hurts by that amount; the log reads health again after the hit.
                    int hit = HealMath.SafeDamage(Game.Health(h), amount, false);
                    h.HurtOther(hit, Vector3.zero, true, -1, false);
                    Plugin.Log.LogInfo("Vekil hasar: " + Name(other) + " " + hit + " (can " + Game.Health(h) + ")");
                    return null;
                case "iyilestir":
                    h.HealOther(amount, true);
                    Plugin.Log.LogInfo("Vekil iyileştir: " + Name(other) + " +" + amount);
                    return null;
                case "yuvarla": case "kalk":
                    var tb = Game.Tumble(other);
                    if (tb == null) return "HAZIR_DEGIL";
                    // kalk and yuvarla share the tumble lookup, and only Floor receives amount.
                    // The returned note from StandUp or Floor becomes the result.
                    string note = name == "kalk" ? EffectsLocal.StandUp(tb) : EffectsLocal.Floor(tb, amount);
                    Plugin.Log.LogInfo("Vekil " + name + ": " + Name(other) + (name == "yuvarla" ? " " + amount + " sn" : ""));
                    return note;
                case "oldur":
                    // Kurbanla birlikte en az iki sağ oyuncu yoksa öldürülmez.
                    int others = 0;
                    // The count includes the victim, because every living avatar is counted. A
                    // missing list counts as zero, so nobody is killed.
                    foreach (var o in SemiFunc.PlayerGetList() ?? new List<PlayerAvatar>())
                        if (Alive(o)) others++;
                    if (others < 2) return "YOK";
                    h.HurtOther(999, Vector3.zero, false, -1, false);
                    return null;
                default:
                    // Any other effect name is logged and reported as "YOK", leaving the player
                    // unchanged.
                    Plugin.Log.LogInfo("Vekil: " + name + " modsuz oyuncuya uygulanamaz (" + Name(other) + ")");
                    return "YOK";
            }
        }

        /// <summary>
        /// Used by every StandInFor call; KillSomeone uses killFair and killRnd instead.
        /// </summary>
        static readonly Stand.Fair fair = new Stand.Fair();
        static readonly System.Random rnd = new System.Random();
    }
}
