/*
 * Enlarges an enemy's visible model and tells the other players about it. Announce scales the
 * enemy locally and screams if the target is local (or when there is no target, or in
 * singleplayer). In multiplayer it then raises a reliable Photon event to the others, carrying the
 * view ID, the scale and, when a remote target should scream, that player's actor number. Arrived
 * does the same from a view ID, a scale and a scream flag. The enlarged set limits scaling to once
 * per EnemyParent instance, and Scream is rate-limited to once every 2 s.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

using BradeVan.Core;

namespace BradeVan
{
    /// <summary>Büyük düşman: modeli büyütür, hedef oyuncuya çığlık çaldırır ve büyütmeyi diğer oyunculara gönderir.</summary>
    internal static class EnemyLook
    {
        private static readonly HashSet<int> enlarged = new HashSet<int>();
        private static float nextScream;

        /// <summary>
        /// The config value is clamped to 1–1.6, with 1.4 used when no config entry exists.
        /// </summary>
        public static float Scale => Mathf.Clamp(Plugin.EnemyScale != null ? Plugin.EnemyScale.Value : 1.4f, 1f, 1.6f);

        public static void Announce(EnemyParent parent, PlayerAvatar target, bool scream)
        {
            if (parent == null)
            {
                return;
            }
            float s = Scale;
            Enlarge(parent, s);
            // mine is true when the target is null, the game is not multiplayer, or the target is
            // the local player.
            bool mine = target == null || !SemiFunc.IsMultiplayer() || Game.IsLocal(target);
            if (scream && mine)
            {
                Scream();
            }
            if (!SemiFunc.IsMultiplayer())
            {
                return;
            }
            try
            {
                Enemy enemy = Game.EnemyOf(parent);
                // The view comes from Game.ViewOf, falling back to the enemy's own PhotonView
                // component.
                PhotonView view = (enemy != null ? Game.ViewOf(enemy) : null) ?? (enemy != null ? enemy.GetComponent<PhotonView>() : null);
                if (view == null || view.ViewID <= 0)
                {
                    return;
                }
                // 0 means nobody else should scream; otherwise it is the target owner's actor
                // number.
                int scareTarget = scream && !mine && target.photonView != null ? target.photonView.OwnerActorNr : 0;
                PhotonNetwork.RaiseEvent(Wire.EventEnemyBig, Wire.EnemyBig(view.ViewID, s, scareTarget),
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Düşman büyütme olayı gönderilemedi: " + e.Message);
            }
        }

        public static void Arrived(int viewId, float scale, bool scream)
        {
            try
            {
                PhotonView view = PhotonView.Find(viewId);
                EnemyParent parent = view != null ? view.GetComponentInParent<EnemyParent>() : null;
                if (parent != null)
                {
                    Enlarge(parent, scale);
                }
                else
                {
                    Plugin.Log.LogInfo("Düşman büyütme: görünüm " + viewId + " bulunamadı");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Düşman büyütülemedi: " + e.Message);
            }
            if (scream)
            {
                Scream();
            }
        }

        private static void Enlarge(EnemyParent parent, float scale)
        {
            // Scales of about 1 or less are ignored. The instance-ID set stops repeated scaling,
            // which would compound: 1.4 twice would give 1.96.
            if (scale <= 1.001f || parent == null)
            {
                return;
            }
            if (enlarged.Count > 256)
            {
                enlarged.Clear();
            }
            if (!enlarged.Add(parent.GetInstanceID()))
            {
                return;
            }
            List<string> scaled = new List<string>();
            try
            {
                Visit(parent.transform, scale, scaled);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Düşman büyütülemedi: " + e.Message);
            }
            Plugin.Log.LogInfo("Düşman büyütüldü x" + scale.ToString("0.00") + ": " + parent.name + " [" + string.Join(", ", scaled) + "]");
        }

        // Yalnız renderer taşıyıp collider taşımayan dallar büyütülür.
        private static void Visit(Transform t, float scale, List<string> scaled)
        {
            // A subtree with no renderer is left alone. A subtree with renderers but no collider
            // is scaled at its root and not descended further. Otherwise each child is visited, so
            // transforms that carry colliders keep their size.
            if (t.GetComponentInChildren<Renderer>(true) == null)
            {
                return;
            }
            if (t.GetComponentInChildren<Collider>(true) == null)
            {
                t.localScale *= scale;
                scaled.Add(t.name);
                return;
            }
            foreach (Transform c in t)
            {
                Visit(c, scale, scaled);
            }
        }

        private static void Scream()
        {
            // Two-second real-time cooldown; the sound and the camera shake are each guarded
            // separately, so a failure in one still lets the other run.
            if (Time.unscaledTime < nextScream)
            {
                return;
            }
            nextScream = Time.unscaledTime + 2f;
            try
            {
                if (AudioScare.instance != null)
                {
                    AudioScare.instance.PlayImpact();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Düşman çığlığı çalmadı: " + e.Message);
            }
            try
            {
                SemiFunc.CameraShakeImpact(3f, 0.3f);
            }
            catch
            {
            }
        }
    }
}
