/*
 * Applies gift effects to the local player, either at once or for a set time. Run clears the label
 * and records the darkness percent, then hands off to Apply, which returns null on success or a
 * short status code. Timed effects store expiry times in the shared Held instance. StartHold
 * launches a single Tick coroutine, which calls Step every frame to reapply lights, shake, energy
 * and time warp until every expiry has passed or the run leaves a level; its finally block then
 * resets all timers and restores lights and flashlight. Patch installs Harmony prefixes on Hurt,
 * death and enemy-targeting methods. These read giftHarmUntil, which GiftHarm sets just before the
 * mod's own Hurt calls, to tell gift damage apart from other damage while the jail HUD is active,
 * and they read GlassUntil to double incoming damage.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using BradeVan.Core;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace BradeVan
{
    /// <summary>
    /// Yayıncının yaşadığı hediye etkileri.
    /// </summary>
    internal static class EffectsLocal
    {
        /// <summary>Komutu seçenin adı ve ne verdiği.</summary>
        public static string GiftViewer, GiftWhat;
        /// <summary>
        /// Unscaled time until which a hit or death counts as gift-caused: HurtPrefix lets it
        /// through, and DeathPrefix reports it using the harmViewer and harmWhat captured by the
        /// same GiftHarm call.
        /// </summary>
        private static float giftHarmUntil;
        private static string harmViewer, harmWhat;

        /// <summary>Son etki için gösterilecek etiket.</summary>
        public static string LabelOverride;

        // Süreli etkiler
        private static readonly Held held = new Held();

        /// <summary>
        /// Each expiry is on the Time.unscaledTime clock, so the time-scale changes made by the
        /// warp effect do not stretch or shrink it; a value at or below now means that effect is
        /// off.
        /// </summary>
        private sealed class Held
        {
            public float LightUntil, GlassUntil, EnergyUntil, WarpUntil, ShakeUntil;
            /// <summary>
            /// LightFactor multiplies each light's saved original intensity, and a value below 1
            /// also marks darkening, which drives HoldDark; WarpFactor is the last time multiplier
            /// and is put back to 1 when Tick ends.
            /// </summary>
            public float LightFactor = 1f, WarpFactor = 1f;
            /// <summary>
            /// Original intensity of each light the first time HoldLights touched it, so
            /// frame-by-frame scaling always starts from the original instead of compounding;
            /// RestoreLights writes these back and empties the map.
            /// </summary>
            public readonly System.Collections.Generic.Dictionary<Light, float> Saved =
                new System.Collections.Generic.Dictionary<Light, float>();
            /// <summary>
            /// Running Tick coroutine, or null when none; StartHold checks it so that only one loop
            /// runs at a time.
            /// </summary>
            public Coroutine Tick;
        }
        /// <summary>
        /// darkBeam/darkHalo remember which flashlight parts HoldDark switched off, with their
        /// previous intensity and enabled state; RestoreDark puts those back and nulls the
        /// references.
        /// </summary>
        private static Light darkBeam;
        private static float darkBeamIntensity;
        private static Behaviour darkHalo;
        private static bool darkHaloWas;

        /// <summary>
        /// Percent sent with the last "karanlik" command; Run overwrites it only for that command,
        /// and 0 makes DarkStrength fall back to the config value.
        /// </summary>
        private static int darkPercent;
        /// <summary>
        /// Max health recorded the first time Heal sees a PlayerHealth instance ID, passed to
        /// HealMath.Plan as a baseline; the whole map is cleared once it holds more than 64
        /// entries.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, int> naturalMax
            = new System.Collections.Generic.Dictionary<int, int>();

        private static void GiftHarm()
        {
            // Opens a 1.5 s real-time window; the Hurt or death that follows within it is treated
            // as the gift's own.
            giftHarmUntil = Time.unscaledTime + 1.5f;
            harmViewer = GiftViewer;
            harmWhat = GiftWhat;
        }

        /// <summary>
        /// Reads health and max, asks HealMath.Plan for a new max and a target health, writes the
        /// max through Game.MaxHealth's ref return, then heals the difference; returns "YOK" when
        /// the plan raises neither value, leaving no label.
        /// </summary>
        private static string Heal(PlayerHealth ph, int amount)
        {
            if (ph == null)
            {
                return "HAZIR_DEGIL";
            }
            int key = ph.GetInstanceID();
            if (!naturalMax.TryGetValue(key, out int natural))
            {
                if (naturalMax.Count > 64)
                {
                    naturalMax.Clear();
                }
                // Only the first reading is cached, so later calls keep passing the earlier max
                // even after a heal has raised the live max.
                naturalMax[key] = natural = Game.MaxHealth(ph);
            }
            int before = Game.Health(ph);
            int oldMax = Game.MaxHealth(ph);
            HealMath.Plan(before, oldMax, amount, natural, out int newMax, out int wanted);
            if (wanted <= before && newMax <= oldMax)
            {
                return "YOK";
            }
            Game.MaxHealth(ph) = newMax;
            ph.Heal(wanted - before, true);
            // The label is built from the health and max actually measured after healing, not from
            // the planned values.
            LabelOverride = HealMath.Label(Game.Health(ph) - before, Game.MaxHealth(ph) - oldMax);
            Plugin.Log.LogInfo($"İyileştir: can {before}/{oldMax} → {Game.Health(ph)}/{Game.MaxHealth(ph)} (istenen {amount})");
            return null;
        }

        /// <summary>
        /// Entry point for every local effect; LabelOverride is cleared first so a label from an
        /// earlier command is not shown for this one.
        /// </summary>
        public static string Run(string name, int amount, System.Collections.Generic.IList<int> parts = null, int second = 0)
        {
            LabelOverride = null;
            // For example, Run("karanlik", 10, null, 70) stores 70; any other command keeps the
            // old percent, and Step's per-frame HoldDark keeps using it.
            darkPercent = name == "karanlik" ? second : darkPercent;
            string r = Apply(name, amount, parts);
            if (r == null)
            {
                Plugin.Log.LogInfo($"Yerel etki: {name} {amount}");
            }
            return r;
        }

        /// <summary>
        /// The first switch covers effects that do not need a living avatar; every later effect
        /// requires Me() to return one, otherwise it yields "HAZIR_DEGIL". Unknown names give
        /// "BILINMEYEN".
        /// </summary>
        private static string Apply(string name, int amount, System.Collections.Generic.IList<int> parts)
        {
            switch (name)
            {
                case "karanlik":
                    // Lights are scaled by 1 minus the strength; for example, a strength of 0.8
                    // leaves them at 0.2 of their original intensity.
                    return Lights(amount, 1f - DarkStrength());
                case "aydinlik":
                    return Lights(amount, 2f);
                case "titret":
                    return Shake(amount);
                case "sakin":
                    return Calm();
            }

            PlayerAvatar me = Me();
            if (me == null)
            {
                return "HAZIR_DEGIL";
            }
            PlayerController pc = PlayerController.instance;
            switch (name)
            {
                case "iyilestir":
                    return Heal(me.playerHealth, amount);
                case "hasar":
                {
                    int before = Game.Health(me.playerHealth);
                    // Whether glass bones is active right now is passed into the damage planning.
                    bool glass = Time.unscaledTime < held.GlassUntil;
                    // With more than one part, BurstDamage plans from the part list; otherwise
                    // SafeDamage plans from amount alone.
                    int wanted = parts != null && parts.Count > 1 ? HealMath.BurstDamage(before, parts, glass)
                                : HealMath.SafeDamage(before, amount, glass);
                    // Shield state is read before the hit so the label can reflect it.
                    bool shielded = Game.Shielded(me.playerHealth);
                    // harmony yaması bu hasarın bloklanmayan tek Hurt olduğunu anlar
                    GiftHarm();
                    // Hurt is called right after GiftHarm so the jail check in HurtPrefix sees the
                    // open gift window.
                    me.playerHealth.Hurt(wanted, true, -1, false);
                    // Despite its name, lost holds health after the hit; DamageLabel receives both
                    // before and after values.
                    int lost = Game.Health(me.playerHealth);
                    LabelOverride = HealMath.DamageLabel(amount, wanted, before, lost, shielded);
                    Plugin.Log.LogInfo($"Hasar: istenen {amount}, verilen {wanted} (can {before} → {lost}"
                        + (shielded ? ", kalkan" : "") + ")");
                    return null;
                }
                case "oldur":
                    // This check only logs; the kill goes ahead either way.
                    if (!AnyoneElseAlive(me))
                    {
                        Plugin.Log.LogInfo("Öldür: yayıncı son yaşayan; tur bitebilir");
                    }
                    // Opens the gift window so that both HurtPrefix and DeathPrefix let this kill
                    // through while jailed.
                    GiftHarm();
                    me.playerHealth.Hurt(999, false, -1, false);
                    return null;
                case "kalkan":
                    me.playerHealth.InvincibleSet(amount);
                    return null;
                case "cam_kemik":
                    if (!StartHold()) return "HAZIR_DEGIL";
                    // Extends from the current expiry if it is still running, otherwise from now:
                    // 5 s left plus a 10 s gift gives 15 s, while an expired timer gives 10 s.
                    held.GlassUntil = Mathf.Max(held.GlassUntil, Time.unscaledTime) + amount;
                    return null;
                case "enerji_doldur":
                    if (pc == null || !StartHold()) return "HAZIR_DEGIL";
                    held.EnergyUntil = Mathf.Max(held.EnergyUntil, Time.unscaledTime) + amount;
                    // Energy is refilled at once here, then again every frame by Step until
                    // EnergyUntil.
                    pc.EnergyCurrent = pc.EnergyStart;
                    return null;
                case "enerji_bitir":
                    if (pc == null) return "HAZIR_DEGIL";
                    // Zeroing EnergyUntil stops any active refill, so Step does not undo the
                    // drain.
                    held.EnergyUntil = 0f;
                    pc.EnergyCurrent = 0f;
                    return null;
                case "hizlan":
                    return Speed(pc, 2.0f, amount);
                case "yavasla":
                    return Speed(pc, 0.4f, amount);
                case "zaman_hizli":
                    return TimeScale(pc, 1.6f, amount);
                case "agir_cekim":
                    return TimeScale(pc, 0.4f, amount);
                case "yuvarla":
                    // Game.Tumble may return null; Floor then reports not ready.
                    return Floor(Game.Tumble(me), amount);
                case "kalk":
                    return StandUp(Game.Tumble(me));
                case "sincap":
                    return Pitch(pc, 1.8f, amount);
                case "dev":
                    return Pitch(pc, 0.55f, amount);
                case "sustur":
                {
                    PlayerVoiceChat mic = PlayerVoiceChat.instance;
                    if (mic == null)
                    {
                        return "HAZIR_DEGIL";
                    }
                    mic.OverrideMute(amount);
                    return null;
                }
                default:
                    return "BILINMEYEN";
            }
        }

        /// <summary>
        /// The host or a singleplayer session sets tumble directly and forces its hold; a client
        /// sends a request. The push uses a random horizontal direction and scales with seconds
        /// capped at 10: 4 s gives horizontal 8 and upward 12, while 30 s gives 20 and 30.
        /// </summary>
        public static string Floor(PlayerTumble tumble, int seconds)
        {
            if (tumble == null)
            {
                return "HAZIR_DEGIL";
            }
            bool host = SemiFunc.IsMasterClientOrSingleplayer();
            if (host) tumble.TumbleSet(true, false, false);
            else tumble.TumbleRequest(true, false);
            Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
            int y = Mathf.Min(seconds, 10);
            tumble.TumbleForce(new Vector3(dir.x, 0f, dir.y) * (y * 2f) + Vector3.up * (y * 3f));
            if (host) Game.OverrideTumbleHold(tumble, seconds);
            tumble.TumbleOverrideTime(seconds);
            return null;
        }

        /// <summary>
        /// Clears the override time first, then the host removes the forced hold and ends tumble
        /// directly, while a client requests it.
        /// </summary>
        public static string StandUp(PlayerTumble tumble)
        {
            if (tumble == null) return "HAZIR_DEGIL";
            tumble.TumbleOverrideTime(0f);
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                Game.OverrideTumbleHold(tumble, 0f);
                tumble.TumbleSet(false, false, false);
            }
            else tumble.TumbleRequest(false, false);
            return null;
        }

        /// <summary>
        /// Returns null when there is no local avatar, no health component, or the avatar is
        /// disabled or dead.
        /// </summary>
        private static PlayerAvatar Me()
        {
            PlayerAvatar a = SemiFunc.PlayerAvatarLocal();
            return a == null || a.playerHealth == null || Game.IsDisabled(a) || Game.DeadSet(a) ? null : a;
        }

        /// <summary>Öldürmeden önce başkası hayatta mı.</summary>
        private static bool AnyoneElseAlive(PlayerAvatar me)
        {
            // Counts only players who are not local, not dead and not disabled; a null list is
            // treated as nobody else alive.
            System.Collections.Generic.List<PlayerAvatar> list = SemiFunc.PlayerGetList();
            if (list == null) return false;
            foreach (PlayerAvatar p in list)
                if (p != null && p != me && !Game.IsLocal(p) && !Game.DeadSet(p) && !Game.IsDisabled(p))
                    return true;
            return false;
        }

        // Çarpan seconds saniye sürer.
        private static string Speed(PlayerController pc, float multi, int seconds)
        {
            if (pc == null)
            {
                return "HAZIR_DEGIL";
            }
            pc.OverrideSpeed(multi, seconds, multi);
            return null;
        }

        /// <summary>
        /// TimeWarp.Extend works out the new expiry from the old expiry, old factor, now, new
        /// factor and seconds; the factor is then replaced and applied once now and again each
        /// frame by Step.
        /// </summary>
        private static string TimeScale(PlayerController pc, float multi, int seconds)
        {
            if (pc == null || !StartHold())
            {
                return "HAZIR_DEGIL";
            }
            held.WarpUntil = TimeWarp.Extend(held.WarpUntil, held.WarpFactor, Time.unscaledTime, multi, seconds);
            held.WarpFactor = multi;
            ApplyWarp(pc);
            // The walking speed is captured now and logged half a second later to show what the
            // warp changed.
            Runner.Instance.StartCoroutine(LogWarp(pc, pc.MoveSpeed, multi));
            return null;
        }

        private static System.Collections.IEnumerator LogWarp(PlayerController pc, float before, float multi)
        {
            // Waits in real time, so a slowed time scale does not lengthen the wait.
            yield return new WaitForSecondsRealtime(0.5f);
            if (pc != null)
            {
                Plugin.Log.LogInfo($"Zaman x{multi:0.0}: yürüme hızı {before:0.00} → {pc.MoveSpeed:0.00}");
            }
        }

        private static void ApplyWarp(PlayerController pc)
        {
            // TimeWarp.Plan turns the factor into speed, animation, and optional look and
            // time-scale values; each is held only 0.2 s, so they lapse unless Step reapplies them
            // every frame.
            TimeWarp s = TimeWarp.Plan(held.WarpFactor);
            float hold = 0.2f;
            pc.OverrideSpeed(s.Speed, hold, s.Speed);
            if (s.Look.HasValue) pc.OverrideLookSpeed(s.Look.Value, 2f, 1f, hold);
            pc.OverrideAnimationSpeed(s.Animation, 1f, 2f, hold);
            if (s.TimeScale.HasValue) pc.OverrideTimeScale(s.TimeScale.Value, hold);
        }

        private static string Pitch(PlayerController pc, float multi, int seconds)
        {
            if (pc == null || PlayerVoiceChat.instance == null)
            {
                return "HAZIR_DEGIL";
            }
            // Any exception from the voice pitch override is logged and reported as "HATA" instead
            // of propagating.
            try
            {
                pc.OverrideVoicePitch(multi, 0.2f, 0.2f, seconds);
                return null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Ses perdesi değiştirilemedi: " + e);
                return "HATA";
            }
        }

        // Titreme süreyle uzatılır.
        private static string Shake(int amount)
        {
            // ShakeHold.Until gives the new expiry; one impact shake fires now, and Step repeats
            // CameraShake while ShakeHold.Running holds.
            if (!StartHold())
            {
                return "HAZIR_DEGIL";
            }
            float now = Time.unscaledTime;
            held.ShakeUntil = (float)ShakeHold.Until(now, held.ShakeUntil, amount);
            SemiFunc.CameraShakeImpact(7.5f, 0.3f);
            SemiFunc.CameraShake(ShakeHold.Strength, ShakeHold.PushSeconds);
            Plugin.Log.LogInfo($"Titret: {held.ShakeUntil - now:0.0} sn");
            return null;
        }

        /// <summary>Işık etkilerini kaldırır.</summary>
        public static void CalmScreen()
        {
            // Only the light timer is cleared; shake, glass, energy and warp timers keep running.
            held.LightUntil = 0f;
            RestoreLights();
            RestoreDark();
        }

        /// <summary>Yayıncının üstünde kalan tüm süreli etkileri kaldırır.</summary>
        private static string Calm()
        {
            // With every expiry zeroed, the next Step finds nothing held and returns false, which
            // ends Tick; the neutral overrides below replace any lingering speed, time-scale and
            // pitch values.
            held.ShakeUntil = 0f;
            held.LightUntil = 0f;
            held.GlassUntil = 0f;
            held.EnergyUntil = 0f;
            held.WarpUntil = 0f;
            RestoreLights();
            RestoreDark();
            PlayerController pc = PlayerController.instance;
            if (pc != null)
            {
                pc.OverrideSpeed(1f, 0.1f, 1f);
                pc.OverrideTimeScale(1f, 0.1f);
                pc.OverrideVoicePitch(1f, 0.1f, 0.1f, 0.1f);
            }
            try
            {
                PlayerVoiceChat mic = PlayerVoiceChat.instance;
                // A near-zero mute override ends an active mute.
                if (mic != null) mic.OverrideMute(0.01f);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Susturma kaldırılamadı: " + e.Message); }
            return null;
        }

        private static string Lights(int seconds, float factor)
        {
            LightManager lm = LightManager.instance;
            // Fails before starting the loop when there are no prop lights to scale.
            if (lm == null || Game.PropLights(lm) == null || Game.PropLights(lm).Count == 0)
            {
                return "HAZIR_DEGIL";
            }
            if (!StartHold())
            {
                return "HAZIR_DEGIL";
            }
            float now = Time.unscaledTime;
            // Aynı yöndeki ikinci hediye uzatsın, zıt yöndeki her zaman kazanır.
            bool same = (held.LightFactor < 1f) == (factor < 1f);
            // For example, if darkening (0.2) is active and brightening (2) arrives, the
            // directions differ and LightUntil restarts at now plus seconds. A second darkening
            // instead adds to the remaining time.
            held.LightUntil = same ? Mathf.Max(held.LightUntil, now) + seconds : now + seconds;
            held.LightFactor = factor;
            // Scaling always starts from the saved originals, so switching from dark to bright
            // gives twice the original, not 0.4.
            HoldLights(lm);
            // Brightening also brings back any flashlight that darkening had dimmed.
            if (factor < 1f) HoldDark(); else RestoreDark();
            return null;
        }

        /// <summary>
        /// Whichever source is used, the 0–1 value is passed through Darkness.Strength before use.
        /// </summary>
        private static float DarkStrength()
        {
            // Komutla gelen yüzde varsa o, yoksa ayardaki değer.
            float n = darkPercent > 0
                ? darkPercent / 100f
                : (Plugin.DarkStrength != null ? Plugin.DarkStrength.Value : Darkness.DefaultStrength);
            return Darkness.Strength(n);
        }

        private static void HoldDark()
        {
            // The ambient and fog overrides last 0.3 s per call, and Step calls this every frame
            // while darkening lasts. The flashlight part is skipped only when the config entry
            // exists and is off.
            float strength = DarkStrength();
            try
            {
                EnvironmentDirector env = EnvironmentDirector.Instance;
                if (env != null)
                {
                    float ambient = Darkness.Ambient(strength);
                    env.OverrideAmbientColor(new Color(ambient, ambient, ambient * 1.1f, 1f), 0.3f);
                    env.OverrideFogColor(Color.black, 0.3f);
                    float fogEnd = Darkness.FogEnd(strength);
                    env.OverrideFogDistance(new Vector2(0f, fogEnd), 0.3f);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Karanlık: ortam ışığı değişmedi: " + e.Message); }
            if (Plugin.DarkFlashlight != null && !Plugin.DarkFlashlight.Value)
            {
                return;
            }
            try
            {
                FlashlightController fc = FlashlightController.Instance;
                if (fc == null)
                {
                    return;
                }
                if (fc.spotlight != null)
                {
                    // The original intensity is saved only when a new spotlight is seen, so
                    // repeated per-frame calls do not overwrite it with the 0 written below.
                    if (darkBeam != fc.spotlight) { darkBeam = fc.spotlight; darkBeamIntensity = fc.spotlight.intensity; }
                    fc.spotlight.intensity = 0f;
                }
                if (fc.halo != null)
                {
                    if (darkHalo != fc.halo) { darkHalo = fc.halo; darkHaloWas = fc.halo.enabled; }
                    fc.halo.enabled = false;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Karanlık: el feneri kapanmadı: " + e.Message); }
        }

        private static void RestoreDark()
        {
            try
            {
                // The intensity is restored only if it is still near zero, leaving it alone if
                // something else has turned the beam back on.
                if (darkBeam != null && darkBeam.intensity <= 0.001f) darkBeam.intensity = darkBeamIntensity;
                if (darkHalo != null) darkHalo.enabled = darkHaloWas;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Karanlık: el feneri geri gelmedi: " + e.Message); }
            // Clearing the references makes the next HoldDark save fresh originals.
            darkBeam = null;
            darkHalo = null;
        }


        private static void HoldLights(LightManager lm)
        {
            System.Collections.Generic.List<PropLight> list = Game.PropLights(lm);
            if (list == null) return;
            foreach (PropLight p in list)
            {
                // Null entries and props without a light are skipped.
                Light l = p == null ? null : Game.LightOf(p);
                if (l == null) continue;
                // Only the first encounter records the original; later frames reuse it.
                if (!held.Saved.TryGetValue(l, out float orig))
                    held.Saved[l] = orig = l.intensity;
                l.intensity = orig * held.LightFactor;
            }
        }

        private static void RestoreLights()
        {
            foreach (System.Collections.Generic.KeyValuePair<Light, float> kv in held.Saved)
            {
                // Lights destroyed since saving compare equal to null and are skipped.
                if (kv.Key != null) kv.Key.intensity = kv.Value;
            }
            held.Saved.Clear();
        }


        private static bool StartHold()
        {
            Runner runner = Runner.Instance;
            // Outside a level, or without a Runner, no timed effect starts.
            if (runner == null || !SemiFunc.RunIsLevel())
            {
                return false;
            }
            if (held.Tick == null)
            {
                held.Tick = runner.StartCoroutine(Tick());
            }
            return true;
        }

        private static bool AnyHeld(float now) =>
            now < held.ShakeUntil || now < held.LightUntil || now < held.GlassUntil
            || now < held.EnergyUntil || now < held.WarpUntil;

        /// <summary>
        /// The first yield matters because StartCoroutine runs the body up to that point at once.
        /// Callers such as cam_kemik set their expiry only after StartHold returns; without the
        /// yield, Step would see nothing held and end the loop immediately.
        /// </summary>
        private static System.Collections.IEnumerator Tick()
        {
            try
            {
                yield return null;
                while (Step())
                {
                    yield return null;
                }
            }
            finally
            {
                // Runs once Step returns false: the loop's handle is released so the next
                // StartHold can start a new one, and every timer goes back to off.
                held.Tick = null;
                held.LightUntil = held.GlassUntil = held.EnergyUntil = held.WarpUntil = held.ShakeUntil = 0f;
                held.WarpFactor = 1f;
                try
                {
                    RestoreLights();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Işıklar geri yüklenemedi: " + e.Message);
                    // The saved map is emptied even when restoring fails, so stale entries are not
                    // written back later.
                    held.Saved.Clear();
                }
                RestoreDark();
            }
        }

        /// <summary>Bir kare. false dönerse süreli etkiler biter (finally temizliği).</summary>
        private static bool Step()
        {
            float now = Time.unscaledTime;
            bool ok;
            // If RunIsLevel throws, it counts as not being in a level.
            try { ok = SemiFunc.RunIsLevel(); }
            catch { ok = false; }
            if (!ok || !AnyHeld(now))
            {
                return false;
            }
            try
            {
                // While darkening or brightening lasts, lights are rescaled every frame so newly
                // relevant lights are caught; once it ends, lights and flashlight are restored a
                // single time, guarded by the counts and references.
                if (now < held.LightUntil && LightManager.instance != null)
                {
                    HoldLights(LightManager.instance);
                    if (held.LightFactor < 1f) HoldDark();
                }
                else
                {
                    if (held.Saved.Count > 0)
                    {
                        RestoreLights();
                    }
                    if (darkBeam != null || darkHalo != null)
                    {
                        RestoreDark();
                    }
                }
                if (ShakeHold.Running(now, held.ShakeUntil))
                {
                    SemiFunc.CameraShake(ShakeHold.Strength, ShakeHold.PushSeconds);
                }
                PlayerController pc = PlayerController.instance;
                if (now < held.EnergyUntil && pc != null)
                {
                    pc.EnergyCurrent = pc.EnergyStart;
                }
                if (now < held.WarpUntil && pc != null)
                {
                    ApplyWarp(pc);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Süreli etki karesi çalışmadı: " + e.Message);
            }
            // Errors inside a frame are logged, but the loop keeps running until the timers
            // expire.
            return true;
        }

        // --- Hapisteki yayıncıyı koru -------------------------------------
        private static bool DeathPrefix(PlayerAvatar __instance)
        {
            // Returning false makes Harmony skip the original death. Deaths run normally when the
            // jail HUD is off or the avatar is not local; within the gift window they also run and
            // are reported to JailOverlay.
            if (!JailHud.Active || __instance == null || !Game.IsLocal(__instance))
            {
                return true;
            }
            if (Time.unscaledTime < giftHarmUntil)
            {
                try { JailOverlay.Died(harmViewer, harmWhat); } catch { }
                return true;
            }
            Plugin.Log.LogInfo("Hapis koruması: ölüm engellendi");
            return false;
        }

        /// <summary>
        /// __1 is VisionTrigger's PlayerAvatar argument; vision triggers for jailed players are
        /// skipped.
        /// </summary>
        private static bool VisionPrefix(PlayerAvatar __1)
        {
            return !HostJail.IsJailed(__1);
        }

        /// <summary>
        /// Jailed players cannot become a chase target.
        /// </summary>
        private static bool ChasePrefix(PlayerAvatar __0)
        {
            return !HostJail.IsJailed(__0);
        }

        /// <summary>
        /// Checks run in order. First, while jailed and outside the gift window, hits on the local
        /// player are blocked, with a log line at most every 3 s. Next, the jumpscare shield blocks
        /// any hit whose third argument is 0 or more; the mod's own Hurt calls pass -1, so they are
        /// never blocked by it. Finally, glass bones doubles the damage by ref, for example 15
        /// becomes 30.
        /// </summary>
        private static bool HurtPrefix(PlayerHealth __instance, ref int __0, int __2)
        {
            bool panic;
            if (JailHud.Active && Time.unscaledTime >= giftHarmUntil)
            {
                PlayerAvatar jl = SemiFunc.PlayerAvatarLocal();
                if (jl != null && jl.playerHealth == __instance)
                {
                    if (Time.unscaledTime >= nextJailLog)
                    {
                        nextJailLog = Time.unscaledTime + 3f;
                        Plugin.Log.LogInfo($"Hapis koruması: hasar engellendi ({__0}, düşman {__2})");
                    }
                    return false;
                }
            }
            bool glass = Time.unscaledTime < held.GlassUntil;
            panic = ScareFx.ShieldActive && __2 >= 0;
            if (!glass && !panic)
            {
                return true;
            }
            PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
            if (local == null || local.playerHealth != __instance)
            {
                return true;
            }
            if (panic)
            {
                if (!ScareFx.ShieldLogged)
                {
                    ScareFx.ShieldLogged = true;
                    Plugin.Log.LogInfo($"Jumpscare: düşman hasarı engellendi ({__0}, düşman {__2})");
                }
                return false;
            }
            __0 = __0 * 2;
            return true;
        }

        /// <summary>
        /// Next unscaled time at which the jail block may log again.
        /// </summary>
        private static float nextJailLog;

        private static void PatchJail(HarmonyLib.Harmony h)
        {
            // Each patch is tried on its own, so a missing method only logs a warning and the
            // others are still applied.
            void One(System.Type t, string name, System.Type[] args, string prefix)
            {
                try
                {
                    MethodInfo m = HarmonyLib.AccessTools.Method(t, name, args);
                    if (m == null) throw new MissingMethodException(t.Name + "." + name);
                    h.Patch(m, prefix: new HarmonyLib.HarmonyMethod(typeof(EffectsLocal), prefix));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Hapis koruması eksik ({t.Name}.{name}): {e.Message}");
                }
            }
            One(typeof(PlayerAvatar), "PlayerDeath", new[] { typeof(int) }, "DeathPrefix");
            One(typeof(EnemyVision), "VisionTrigger", new[] { typeof(int), typeof(PlayerAvatar), typeof(bool), typeof(bool) }, "VisionPrefix");
            One(typeof(Enemy), "SetChaseTarget", new[] { typeof(PlayerAvatar) }, "ChasePrefix");
            Plugin.Log.LogInfo("Hapis koruması yamaları uygulandı");
        }

        /// <summary>
        /// Hurt is patched first; if it cannot be found, the throw skips PatchJail as well, so none
        /// of the jail patches are installed either.
        /// </summary>
        public static void Patch()
        {
            try
            {
                MethodInfo target = HarmonyLib.AccessTools.Method(
                    typeof(PlayerHealth), "Hurt", new[] { typeof(int), typeof(bool), typeof(int), typeof(bool) });
                if (target == null)
                {
                    throw new MissingMethodException("PlayerHealth.Hurt(int, bool, int, bool)");
                }
                HarmonyLib.Harmony harmony = new HarmonyLib.Harmony("net.peltelix.repo");
                harmony.Patch(target, prefix: new HarmonyLib.HarmonyMethod(typeof(EffectsLocal), nameof(HurtPrefix)));
                PatchJail(harmony);
                Plugin.Log.LogInfo("cam_kemik yaması uygulandı");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("cam_kemik yaması uygulanamadı; komut hasarı artırmayacak: " + e.Message);
            }
        }
    }
}
