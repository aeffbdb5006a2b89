/*
 * Schedules delayed teleports of a living, unjailed player to a random navigable level point on
 * the host. Run picks the target, checks that player's pending count against the configured cap,
 * reserves a time slot spaced from the previous one, and starts the Do coroutine. Do makes the
 * player drop held items, moves them to the point Spot chooses, and plays Flash for the local
 * player. lastAt and waiting are shared across calls and emptied only by Clear, and Do's finally
 * block releases the count that Run added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BradeVan.Core;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace BradeVan
{
    internal static class HostTeleport
    {
        static double Now => UnityEngine.Time.unscaledTimeAsDouble;
        /// <summary>
        /// Per player, the time the most recently scheduled teleport is due to fire, in unscaled
        /// seconds; it becomes prev for the next spacing.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<PlayerAvatar, double> lastAt = new();
        /// <summary>
        /// Per player, how many Do coroutines are queued or running; Run increments it and Done
        /// decrements it.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<PlayerAvatar, int> waiting = new();
        static readonly BradeVan.Core.Stand.Fair fair = new();

        static readonly System.Random rnd = new();

        public static string Run(int actor)
        {
            // Returns a status string when refused and null once a teleport has been scheduled.
            if (!Effects.LevelReady() || Runner.Instance == null) return "HAZIR_DEGIL";
            var who = Pick(actor);
            if (who == null) { Plugin.Log.LogInfo("Işınla: ışınlanacak yaşayan oyuncu yok"); return "YOK"; }
            waiting.TryGetValue(who, out var had);
            // Without a bound config entry the cap is 0, and MayQueue decides what that allows.
            var tavan = Plugin.TeleportCap != null ? Plugin.TeleportCap.Value : 0;
            if (!TeleportRules.MayQueue(had, tavan))
            {
                Plugin.Log.LogInfo("Işınla: " + EffectsHost.Name(who) + " için bekleyen " + had + " (tavan " + tavan + ")");
                return "YOK";
            }
            lastAt.TryGetValue(who, out var prev);
            // TryGetValue leaves prev at 0 for a new player, which is a real time on the unscaled
            // clock; negative infinity marks that no earlier slot exists so NextAt is not held
            // back by it.
            if (!lastAt.ContainsKey(who)) prev = double.NegativeInfinity;
            var gap = Plugin.TeleportGap != null ? Plugin.TeleportGap.Value : 2d;
            var at = TeleportRules.NextAt(Now, prev, gap);
            // Both are written before the coroutine starts, so a second Run in the same frame sees
            // this slot and the raised count.
            lastAt[who] = at; waiting[who] = had + 1;
            EffectsHost.Note = EffectsHost.Name(who);
            // A slot already in the past gives a zero or negative delay, and Do then skips the
            // wait.
            Runner.Instance.StartCoroutine(Do(who, (float)(at - Now)));
            return null;
        }

        static PlayerAvatar Pick(int actor)
        {
            var one = EffectsHost.Target(actor);
            // The requested actor's player is used when eligible; otherwise that player is
            // excluded from the random fallback.
            if (one != null && EffectsHost.Alive(one) && !HostJail.IsJailed(one)) return one;
            var all = SemiFunc.PlayerGetList();
            if (all == null) return null;
            var alive = new Dictionary<int, PlayerAvatar>();
            foreach (var p in all)
            {
                if (p == null || p == one || !EffectsHost.Alive(p) || HostJail.IsJailed(p)) continue;
                var a = EffectsHost.ActorOf(p);
                // Players are keyed by actor number; non-positive numbers are skipped and the
                // first avatar wins when two share a number.
                if (a > 0 && !alive.ContainsKey(a)) alive[a] = p;
            }
            return alive.Count == 0 ? null : alive[fair.Pick(new List<int>(alive.Keys), rnd)];
        }

        static IEnumerator Do(PlayerAvatar who, float delay)
        {
            // The try/finally runs Done whether the body finishes, stops at a yield break check,
            // or leaves after a caught move failure.
            try
            {
                if (delay > 0f) yield return new WaitForSecondsRealtime(delay);
                // The player is re-checked after each wait because level, life or jail state can
                // change while the teleport is queued.
                if (who == null || !Effects.LevelReady() || !EffectsHost.Alive(who) || HostJail.IsJailed(who)) yield break;
                try { if (who.physGrabber != null) who.physGrabber.OverrideGrabRelease(-1, 0.5f); }
                catch (Exception e) { Plugin.Log.LogWarning("Işınla: eşya bırakılamadı: " + e.Message); }
                yield return new WaitForSecondsRealtime(TeleportRules.DropFirst);
                if (who == null || !Effects.LevelReady() || !EffectsHost.Alive(who) || HostJail.IsJailed(who)) yield break;
                var spot = Spot(who.transform.position);
                if (spot == null)
                {
                    Plugin.Log.LogWarning("Işınla: güvenli nokta bulunamadı");
                    yield break;
                }
                var facing = Quaternion.Euler(0f, (float)(rnd.NextDouble() * 360), 0f);
                var from = who.transform.position;
                // The 0.2 lift places the spawn just above the sampled navmesh point; the yaw is
                // any random heading from 0 to 360 degrees.
                try { who.Spawn(spot.Value + Vector3.up * 0.2f, facing, false); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Işınla: oyuncu taşınamadı: " + e.Message);
                    yield break;
                }
                Plugin.Log.LogInfo("Işınla: " + EffectsHost.Name(who) + " " + Vector3.Distance(from, spot.Value).ToString("0") + " m öteye");
                if (Game.IsLocal(who)) Flash();
            }
            finally { Done(who); }
        }

        static void Done(PlayerAvatar who)
        {
            if (who != null && waiting.TryGetValue(who, out var n))
            {
                // A count of 1 or less removes the entry instead of storing zero, so waiting holds
                // only players with work pending.
                if (n <= 1) waiting.Remove(who); else waiting[who] = n - 1;
            }
        }

        static Vector3? Spot(Vector3 from)
        {
            var points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
            if (points == null) return null;
            // Candidates returns indices into this filtered list, so nodes must keep the same
            // order as the Spot list built from it.
            var nodes = points.Where(p => p != null).ToList();
            var cand = TeleportRules.Candidates(nodes
                .Select(p => new TeleportRules.Spot(
                    p.transform.position.x, p.transform.position.y, p.transform.position.z,
                    Game.Truck(p), Game.InStartRoom(p))).ToList(),
                from.x, from.y, from.z, rnd, TeleportRules.MinDistance);
            Vector3? fallback = null;
            var wall = LayerMask.GetMask("Default");
            // At most 16 candidates are tried; each is snapped to the navmesh within 2 units on
            // any area.
            foreach (var i in cand.Take(16))
            {
                if (!NavMesh.SamplePosition(nodes[i].transform.position, out var hit, 2f, ~0)) continue;
                var p = hit.position;
                // The first point that snaps is kept as a fallback in case no candidate has
                // headroom.
                fallback = fallback ?? p;
                var lift = Vector3.up * 0.6f;
                // The capsule spans 0.6 to 1.6 above the point with radius 0.3 against the Default
                // layer, ignoring triggers; if nothing overlaps, the player fits.
                if (!Physics.CheckCapsule(p + lift, p + Vector3.up * 1.6f, 0.3f, wall, QueryTriggerInteraction.Ignore))
                    return p;
            }
            return fallback;
        }

        /// <summary>Görüntü efektidir, durum değil.</summary>
        public static void Flash()
        {
            // Each effect has its own try, so one failing does not stop the others; a camera shake
            // failure is ignored without a log.
            try { if (CameraGlitch.Instance != null) CameraGlitch.Instance.PlayLong(); }
            catch (Exception e) { Plugin.Log.LogWarning("Işınla efekti: " + e.Message); }
            try { if (PostProcessing.Instance != null) PostProcessing.Instance.BloomOverride(8f, 0.2f, 6f, 2f, 0.4f, null, 80); }
            catch (Exception e) { Plugin.Log.LogWarning("Işınla parlaması: " + e.Message); }
            try { SemiFunc.CameraShakeImpact(4f, 0.3f); } catch { }
        }

        /// <summary>
        /// Resets spacing and pending counts for every player; the fair picker is left as it is.
        /// </summary>
        public static void Clear() { lastAt.Clear(); waiting.Clear(); }
    }
}
