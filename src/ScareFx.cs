/*
 * Starts a jumpscare camera effect and keeps it going until its end time passes. Play sets the
 * shared end time, the shield end, the look-at point and the source object, then applies one-shot
 * effects: aim, zoom, red vignette, desaturation, an impact sound, a short glitch and an impact
 * shake. If no loop is running, Play also starts the Hold coroutine. Hold waits one frame, then
 * calls Refresh every frame until the end time, re-applying the effects with short durations and
 * adding a tiny glitch and a soft sound at intervals. All timing uses Time.unscaledTime, so a
 * changed time scale does not stretch the effect.
 */
using System;
using System.Collections;
using BradeVan.Core;
using UnityEngine;

namespace BradeVan
{
    /// <summary>
    /// Korku (jumpscare) efekti: kamerayı düşmanın kafasına kilitler, yakınlaştırır, renkleri karartır,
    /// ekranı sarsar ve ses çalar. Her etki kaynak nesnesi ve öncelikle verilir.
    /// </summary>
    internal static class ScareFx
    {
        /// <summary>Efektin süresi (saniye).</summary>
        public const float Seconds = 3.5f;

        /// <summary>Kamera önceliği.</summary>
        private const int Priority = 90;

        /// <summary>Korku süresince etkin kalkanın bitiş zamanı.</summary>
        internal static float ShieldUntil;
        /// <summary>
        /// Each Play call sets this back to false together with ShieldUntil.
        /// </summary>
        internal static bool ShieldLogged;

        /// <summary>Efektin bitiş zamanı.</summary>
        private static float until;

        /// <summary>Son kısa glitch zamanı.</summary>
        private static float lastGlitch;

        /// <summary>Son ses darbesi zamanı.</summary>
        private static float lastSound;

        /// <summary>Kameranın bakacağı hedef nokta.</summary>
        private static Vector3 head;

        /// <summary>Efektin kaynak nesnesi.</summary>
        private static GameObject target;

        /// <summary>Çalışan döngü — yalnızca bir tane çalışır.</summary>
        private static Coroutine loop;

        /// <summary>
        /// Korku efektini başlatır ya da süresini uzatır.
        /// </summary>
        public static void Play(Vector3 enemyHead, GameObject obj)
        {
            float now = Time.unscaledTime;
            // ScareHold.Until gets the current end time as well as now, so a call during a running
            // scare can move the existing end instead of starting a fresh timer. The shield always
            // ends at that same moment.
            until = (float)ScareHold.Until(now, until);
            ShieldUntil = until;
            ShieldLogged = false;
            head = enemyHead;
            target = obj;
            // Both interval timers start at now, so the first tiny glitch and soft sound wait a
            // full interval after the impact glitch and sound.
            lastSound = now;
            lastGlitch = now;

            // Zaten devam ediyorsa yalnız süre uzar; ikinci bir döngü başlatılmaz.
            if (loop == null && Runner.Instance != null)
            {
                // Without a Runner instance no coroutine starts, and only the one-shot effects
                // below are applied.
                loop = Runner.Instance.StartCoroutine(Hold());
            }

            Plugin.Log.LogInfo("Jumpscare efekti: " + enemyHead + " (" + (obj != null ? obj.name : "nesne yok") + ")");

            Try("CameraAim", () =>
            {
                if (CameraAim.Instance != null)
                {
                    // Every override passes the source object and priority 90.
                    CameraAim.Instance.AimTargetSet(enemyHead, 1.2f, 6f, obj, Priority);
                }
            });
            Try("CameraZoom", () =>
            {
                CameraZoom z = CameraZoom.Instance;
                if (z == null)
                {
                    return;
                }
                // Varsayılan yakınlaştırmanın %65'i, en fazla 45.
                float zoom = z.playerZoomDefault > 1f ? Mathf.Min(45f, z.playerZoomDefault * 0.65f) : 45f;
                // With a playerZoomDefault of 60 the zoom is 39. A default of 80 gives 52, which
                // is capped at 45. A default of 1 or less uses 45.
                z.OverrideZoomSet(zoom, 1.2f, 4f, 2f, obj, Priority);
            });
            Try("Vignette", () =>
            {
                if (PostProcessing.Instance != null)
                {
                    PostProcessing.Instance.VignetteOverride(new Color(0.25f, 0f, 0f), 0.6f, 0.8f, 3f, 1f, 2.5f, obj, Priority);
                }
            });
            Try("Saturation", () =>
            {
                if (PostProcessing.Instance != null)
                {
                    PostProcessing.Instance.SaturationOverride(-60f, 3f, 1f, 2.5f, obj, Priority);
                }
            });
            Try("AudioScare", () =>
            {
                if (AudioScare.instance != null)
                {
                    AudioScare.instance.PlayImpact();
                }
            });
            Try("CameraGlitch", () =>
            {
                if (CameraGlitch.Instance != null)
                {
                    CameraGlitch.Instance.PlayShort();
                }
            });
            // Here the impact shake is used once; Refresh uses the ordinary CameraShake each
            // frame.
            Try("CameraShake", () => SemiFunc.CameraShakeImpact(6f, 0.4f));
        }

        /// <summary>
        /// Süre dolana kadar her karede etkileri tazeler.
        /// </summary>
        private static IEnumerator Hold()
        {
            try
            {
                // Önce bir kare bekle.
                yield return null;
                // until is read again on every pass, so a Play call that moves the end keeps this
                // same loop running.
                while (Time.unscaledTime < until)
                {
                    Refresh(Time.unscaledTime);
                    yield return null;
                }
            }
            finally
            {
                // loop is cleared when the coroutine finishes, so the next Play after the scare
                // can start a new loop.
                loop = null;
            }
        }

        /// <summary>Etkileri kısa sürelerle yeniler; glitch ve ses aralıklarla çalar.</summary>
        private static void Refresh(float now)
        {
            Try("CameraAim", () =>
            {
                if (CameraAim.Instance != null)
                {
                    // Refresh passes 0.3 where Play passes 1.2 or 2.5, so the effects only last
                    // about 0.3 seconds past the final refresh.
                    CameraAim.Instance.AimTargetSet(head, 0.3f, 6f, target, Priority);
                }
            });
            Try("CameraZoom", () =>
            {
                CameraZoom z = CameraZoom.Instance;
                if (z == null)
                {
                    return;
                }
                // This is the same zoom rule as in Play, worked out again each frame.
                float zoom = z.playerZoomDefault > 1f ? Mathf.Min(45f, z.playerZoomDefault * 0.65f) : 45f;
                z.OverrideZoomSet(zoom, 0.3f, 4f, 2f, target, Priority);
            });
            Try("Vignette", () =>
            {
                if (PostProcessing.Instance != null)
                {
                    PostProcessing.Instance.VignetteOverride(new Color(0.25f, 0f, 0f), 0.6f, 0.8f, 3f, 1f, 0.3f, target, Priority);
                }
            });
            Try("Saturation", () =>
            {
                if (PostProcessing.Instance != null)
                {
                    PostProcessing.Instance.SaturationOverride(-60f, 3f, 1f, 0.3f, target, Priority);
                }
            });
            Try("CameraShake", () => SemiFunc.CameraShake(3f, 0.3f));

            // When ScareHold.Due reports that the glitch interval has passed since lastGlitch, the
            // timer is reset to now.
            if (ScareHold.Due(now, lastGlitch, ScareHold.GlitchEvery))
            {
                lastGlitch = now;
                Try("CameraGlitch", () =>
                {
                    if (CameraGlitch.Instance != null)
                    {
                        CameraGlitch.Instance.PlayTiny();
                    }
                });
            }
            // The soft sound has its own timer and interval, separate from the glitch.
            if (ScareHold.Due(now, lastSound, ScareHold.SoundEvery))
            {
                lastSound = now;
                Try("AudioScare", () =>
                {
                    if (AudioScare.instance != null)
                    {
                        AudioScare.instance.PlaySoft();
                    }
                });
            }
        }

        /// <summary>Korku kalkanı hâlâ etkin mi.</summary>
        public static bool ShieldActive => Time.unscaledTime < ShieldUntil;

        /// <summary>Bir etkiyi çalıştırır; hata olursa uyarı yazar ve devam eder.</summary>
        private static void Try(string what, Action a)
        {
            // Each effect is guarded on its own, so a failing effect logs a warning while the rest
            // still run. Inside Refresh, a persistent failure can log a warning every frame.
            try
            {
                a();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Jumpscare efekti " + what + " çalışmadı: " + e.Message);
            }
        }
    }
}
