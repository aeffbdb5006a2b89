/*
 * Spawns valuables, items, chasing enemy hordes, summoned enemies and short jump-scare apparitions
 * around a player chosen by Photon actor number, going through the game's own spawn calls. The
 * public entry points check that the level is ready and trim counts against configured caps plus
 * in-flight counters. They then hand the slow work to coroutines on Runner.Instance and return
 * null when work started or nothing was needed, otherwise a short status code. Enemy spawns find
 * their new EnemyParent by comparing EnemyDirector.enemiesSpawned with a snapshot taken before
 * spawning. A shared `searching` counter and the Claimed set keep two concurrent spawns from
 * taking the same enemy. Woken chasers become Rusher entries that one Drive loop steers until they
 * time out or stall, and Remove takes enemies back out of the game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using BradeVan.Core;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace BradeVan;

/// <summary>
/// All state is static and shared across calls, so counters such as hordePending, itemsPending,
/// summonPending, searching and scaresRunning must be lowered on every exit path of the coroutine
/// that raised them.
/// </summary>
internal static class HostSpawn
{
    /// <summary>
    /// Enemies already taken by some spawn's search; FindNew and FindNearest skip them, so a later
    /// spawn cannot adopt an enemy an earlier one already found.
    /// </summary>
    private static readonly HashSet<EnemyParent> Claimed = new();

    /// <summary>Enemies that belong to a running jump scare.</summary>
    internal static readonly HashSet<EnemyParent> ScareOwned = new();

    /// <summary>
    /// Apparitions stand for this many real seconds; Harmless keeps them frozen half a second
    /// longer, so they stay inert for the whole standing loop.
    /// </summary>
    private const float ScareSeconds = 3f;

    /// <summary>
    /// Harmony field accessor for a non-public list on ValuableDirector; calling it with an
    /// instance returns that instance's list, which Valuables merges with the small list below.
    /// </summary>
    private static readonly AccessTools.FieldRef<ValuableDirector, List<PrefabRef>> tiny =
        AccessTools.FieldRefAccess<ValuableDirector, List<PrefabRef>>("tinyValuables");

    /// <summary>
    /// Same kind of accessor for the small valuables list; Valuables treats a null list from either
    /// accessor as empty.
    /// </summary>
    private static readonly AccessTools.FieldRef<ValuableDirector, List<PrefabRef>> small =
        AccessTools.FieldRefAccess<ValuableDirector, List<PrefabRef>>("smallValuables");


    /// <summary>Where the player faces, a little in front of them.</summary>
    private static Vector3? Near(int actor, float ahead)
    {
        // Victim may not resolve the actor, so the local player is used instead; only when both
        // are missing does the method return null.
        PlayerAvatar victim = EffectsHost.Victim(actor) ?? SemiFunc.PlayerAvatarLocal();
        if (victim == null) return null;
        Camera camera = Camera.main;
        // Only the local player has a usable camera here; remote avatars, and calls with ahead of
        // zero or less, use the avatar transform instead.
        if (Game.IsLocal(victim) && camera != null && ahead > 0f)
        {
            // Flattening onto the horizontal plane keeps the point at eye height, so looking up or
            // down does not push it into the ceiling or the floor.
            Vector3 forward = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized;
            return camera.transform.position + forward * ahead;
        }

        Transform t = victim.transform;
        // Body-based fallback: with the avatar at (0,0,0) facing +z and ahead 1.2, the point is
        // (0, 1.2, 1.2), 1.2 m above the avatar pivot.
        return t.position + t.forward * ahead + Vector3.up * 1.2f;
    }

    /// <summary>Spawnable enemy setups for the current level.</summary>
    private static List<EnemySetup> Setups(EnemyDirector director) =>
        director.enemiesDifficulty1.Concat(director.enemiesDifficulty2)
            .Where(s => s != null)
            .ToList();

    /// <summary>
    /// Turns an exception from EnemySpawn into false, so SpawnNear can skip one spot and go on with
    /// the rest instead of ending the whole coroutine.
    /// </summary>
    private static bool TrySpawn(EnemySetup setup, Vector3 where)
    {
        try
        {
            LevelGenerator.Instance.EnemySpawn(setup, where);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Düşman doğurulamadı: {e.Message}");
            return false;
        }
    }

    /// <summary>Wait for each enemy's setup, then teleport it in and wake it.</summary>
    private static IEnumerator ActivateAll(List<EnemyParent> parents, Vector3 where, float stay)
    {
        // Enemies are handled one after another; each gets up to about 3 real seconds (30 polls of
        // 0.1 s) to finish setup, and Activate is then tried even if it has not, in which case it
        // returns false.
        foreach (EnemyParent p in parents)
        {
            for (float waited = 0f; p != null && !Game.SetupDone(p) && waited < 3f; waited += 0.1f)
                yield return new WaitForSecondsRealtime(0.1f);
            if (p != null) Activate(p, where, stay);
        }
    }

    /// <summary>
    /// Wake an enemy and teleport it to the given point; optionally set how long it stays spawned.
    /// </summary>
    private static bool Activate(EnemyParent p, Vector3 where, float stay = 0f)
    {
        // An enemy that has not finished setup is left alone and reported as not spawned.
        if (p == null || !Game.SetupDone(p)) return false;
        try
        {
            // Activation runs only when the enemy is not spawned yet, so calling this twice does
            // not activate it again.
            if (!Game.Spawned(p)) Game.ActivateEnemy(p);
            // The teleport comes after activation, so the woken enemy is placed at the requested
            // point.
            if (Game.EnemyOf(p) != null) Game.EnemyOf(p).EnemyTeleported(where);
            // A stay of zero or less leaves the enemy's spawn timer as it was; jump scares rely on
            // this and despawn their enemies themselves.
            if (stay > 0f) p.SpawnedTimerSet(stay);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Etkinleştirilemedi {p.name}: {e.Message}");
        }

        // The result is read after the try, so even when a step threw, the caller sees whether the
        // enemy ended up spawned.
        Plugin.Log.LogInfo($"Etkin: {p.name} @ {where} spawned={Game.Spawned(p)}");
        return Game.Spawned(p);
    }

    /// <summary>Put real valuables near the player.</summary>
    public static string Valuables(int count, int actor)
    {
        // Checked first, before any pool is built, so a call between levels only returns
        // HAZIR_DEGIL.
        if (!Effects.LevelReady() || ValuableDirector.instance == null) return "HAZIR_DEGIL";
        List<PrefabRef> pool = [];
        // A missing list counts as empty instead of failing the merge.
        pool.AddRange(tiny(ValuableDirector.instance) ?? []);
        pool.AddRange(small(ValuableDirector.instance) ?? []);
        // Invalid prefab references are dropped, so an empty pool after this returns HATA rather
        // than spawning nothing.
        pool.RemoveAll(p => p == null || !p.IsValid());
        if (pool.Count == 0) return "HATA";
        // FitItems may lower the count to what the item cap still allows; zero returns SAHNE_DOLU.
        count = FitItems(count);
        if (count == 0) return "SAHNE_DOLU";
        // The player is looked up once here, so a missing target gives a status code before
        // anything spawns.
        if (Near(actor, 1.2f) == null) return "HAZIR_DEGIL";
        return Spread(count, actor, () => pool[Random.Range(0, pool.Count)]);
    }

    /// <summary>Put real items near the player — every prefab the game knows by name.</summary>
    public static string Items(int count, int actor)
    {
        if (!Effects.LevelReady() || StatsManager.instance == null) return "HAZIR_DEGIL";
        // The pool is every known Item whose prefab reference is valid; each pick is uniform over
        // this list.
        List<Item> items = StatsManager.instance.itemDictionary.Values
            .Where(it => it != null && it.prefab != null && it.prefab.IsValid()).ToList();
        if (items.Count == 0) return "HATA";
        count = FitItems(count);
        if (count == 0) return "SAHNE_DOLU";
        if (Near(actor, 1.2f) == null) return "HAZIR_DEGIL";
        return Spread(count, actor, () => items[Random.Range(0, items.Count)].prefab);
    }

    /// <summary>Spawn a few now and the rest over the next frames, so there is no lag spike.</summary>
    private static string Spread(int count, int actor, Func<PrefabRef> pick)
    {
        // At most five spawn in this frame; for example 12 gives 5 now and 7 handed to SpreadRest,
        // which spawns 5 on the next frame and 2 on the one after.
        int now = Math.Min(count, 5);
        for (int i = 0; i < now; i++)
        {
            var near = Near(actor, 1.2f);
            // The player can vanish between spawns; the items already made stay and a status code
            // is returned.
            if (near == null) return "HAZIR_DEGIL";
            Spawn(pick(), near.Value + Random.insideUnitSphere * 0.4f);
        }

        // Without a Runner the remainder is not spawned, but the call still returns null for the
        // first batch.
        if (count > now && Runner.Instance != null)
            Runner.Instance.StartCoroutine(SpreadRest(count - now, actor, pick));
        return null;
    }

    /// <summary>
    /// itemsPending holds the items still to come, so a FitItems call made meanwhile counts them;
    /// each exit path below subtracts whatever is still held.
    /// </summary>
    private static IEnumerator SpreadRest(int left, int actor, Func<PrefabRef> pick)
    {
        const int perFrame = 5;
        Plugin.Log.LogInfo($"Oluşturma: {left} tane daha, karede {perFrame}");
        itemsPending += left;
        while (left > 0)
        {
            // Waiting a frame before each batch spreads the load, five spawns per frame.
            yield return null;
            // When the level is no longer ready the unspawned remainder is given back to the cap
            // and the coroutine ends.
            if (!Effects.LevelReady())
            {
                Plugin.Log.LogInfo($"Oluşturma: seviye bitti, {left} kaldı");
                itemsPending -= left;
                yield break;
            }

            for (int i = 0; i < perFrame && left > 0; i++)
            {
                var near = Near(actor, 1.2f);
                if (near == null) { itemsPending -= left; yield break; }
                // A failed spawn still uses up its slot: left and itemsPending drop after the
                // catch either way, so the loop cannot retry one item forever.
                try
                {
                    Spawn(pick(), near.Value + Random.insideUnitSphere * 0.4f);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Oluşturulamadı: {e.Message}");
                }

                left--;
                itemsPending--;
            }
        }
    }

    private static void Spawn(PrefabRef prefab, Vector3 position)
    {
        // In multiplayer a room object is created from the prefab's resource path so it exists on
        // every client; single player instantiates the prefab locally.
        GameObject obj = SemiFunc.IsMultiplayer()
            ? PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, position,
                Quaternion.identity)
            : UnityEngine.Object.Instantiate(prefab.Prefab, position, Quaternion.identity);
        // Every created object is kept in made, so later calls count it against the item cap until
        // it is destroyed.
        if (obj != null) made.Add(obj);
        Plugin.Log.LogInfo($"Oluştu: {(obj != null ? obj.name : "null")} @ {position}");
    }

    /// <summary>How many more items the scene can take — counting the ones already made.</summary>
    private static int FitItems(int count)
    {
        // Destroyed objects compare equal to null in Unity and are pruned, so items that no longer
        // exist free their place.
        made.RemoveAll(g => g == null);
        // A missing ItemMax setting passes 0 to ClampItems, which decides the cap that applies.
        int cap = SceneCaps.ClampItems(Plugin.ItemMax != null ? Plugin.ItemMax.Value : 0);
        // Both items already in the scene and those still queued in SpreadRest count as used.
        int fits = SceneCaps.Fits(count, made.Count + itemsPending, cap);
        if (fits < count)
            Plugin.Log.LogInfo($"Eşya sınırı ({cap}): sahnede {made.Count} (+{itemsPending} yolda), {fits}/{count} doğuyor");
        return fits;
    }

    /// <summary>
    /// Jump scare: a horde plus a monster in front of the player for a moment.
    /// </summary>
    public static string Jumpscare(int actor, int count = 0)
    {
        // The horde is always attempted, whether or not a scare is already running.
        string horde = Horde(actor, count);
        // While an apparition is on screen no second one starts; only the horde result is
        // returned.
        if (scaresRunning > 0)
        {
            Plugin.Log.LogInfo($"Jumpscare: korkutma zaten ekranda; yalnız sürü ({horde ?? "tamam"})");
            return horde;
        }

        // Each public call starts a fresh tried set, so its retry chain begins with every allowed
        // type available.
        string scare = Jumpscare(actor, new HashSet<string>());
        // Null is returned when either the scare or the horde started; the scare's code is
        // returned only when both failed.
        return scare != null && horde != null ? scare : null;
    }

    /// <summary>Spawn a not yet tried monster type just ahead of the player; another type is tried if it never wakes.</summary>
    private static string Jumpscare(int actor, HashSet<string> tried)
    {
        // The private overload is also the retry step: Scare calls it again, with the same tried
        // set, when no enemy woke.
        if (!Effects.LevelReady()) return "HAZIR_DEGIL";
        EnemyDirector director = EnemyDirector.instance;
        PlayerAvatar target = EffectsHost.Victim(actor, true);
        Runner runner = Runner.Instance;
        if (director == null || director.enemiesSpawned == null || target == null || runner == null)
            return "HAZIR_DEGIL";
        List<EnemySetup> setups = Setups(director)
            .Where(s => Catalog.JumpscareAllowed(s.name) && !tried.Contains(s.name)).ToList();
        if (setups.Count == 0) return "HATA";

        // Straight ahead, a couple of meters out — under the crosshair, where the player is looking now
        Camera myCamera = Camera.main;
        // The spawn point sits under the local player's crosshair; for a remote player the
        // avatar's facing is used.
        Vector3 forward = Vector3.ProjectOnPlane(Game.IsLocal(target) && myCamera != null
            ? myCamera.transform.forward
            : target.transform.forward, Vector3.up).normalized;
        // A camera looking almost straight up or down flattens to a near-zero vector, so the
        // avatar's facing is used then.
        if (forward.sqrMagnitude < 0.01f)
            forward = Vector3.ProjectOnPlane(target.transform.forward, Vector3.up).normalized;
        // For a player at (0,0,0) facing +z the apparition spawns at (0, 0.1, 2.5): 2.5 m ahead
        // and slightly raised.
        var where = target.transform.position + forward * 2.5f + Vector3.up * 0.1f;
        // Snapshot of the enemies that exist before the spawn; Scare treats anything outside it as
        // the apparition.
        var before = new HashSet<EnemyParent>(director.enemiesSpawned.Where(e => e != null));

        var setup = setups[Random.Range(0, setups.Count)];
        // The type is recorded before spawning, so a retry cannot pick it again even if this spawn
        // throws.
        tried.Add(setup.name);
        // Raising searching before the spawn makes SpawnNear loops wait, so a horde spawn cannot
        // adopt this apparition; the catch lowers it again before rethrowing.
        searching++;
        try
        {
            LevelGenerator.Instance.EnemySpawn(setup, where);
        }
        catch
        {
            searching = Math.Max(0, searching - 1);
            throw;
        }

        Plugin.Log.LogInfo($"Jumpscare: {setup.name} @ {where} (hedef {target.name}, önceki düşman {before.Count})");
        // A retry is offered while at most two types have been tried: attempts with tried = {A}
        // and {A, B} may retry, and the third, with {A, B, C}, does not, so one call tries at most
        // three types.
        Action retry = tried.Count <= 2
            ? () =>
            {
                var again = Jumpscare(actor, tried);
                if (again != null) Plugin.Log.LogWarning($"Jumpscare: yeniden deneme olmadı: {again}");
            }
            : null;
        // From here Scare owns the raised searching count and must lower it.
        runner.StartCoroutine(Scare(before, where, target, retry));
        return null;
    }

    /// <summary>Wait for the apparition: several enemies come together sometimes.</summary>
    private static IEnumerator Scare(HashSet<EnemyParent> before, Vector3 at, PlayerAvatar target, Action retry)
    {
        List<EnemyParent> found = [];
        Action retryAfter = null;
        // scaresRunning covers the whole coroutine, so the public Jumpscare runs only the horde
        // while this scare lasts; the finally lowers it.
        scaresRunning++;
        // Tracks whether this coroutine still owes the searching decrement, so it is released
        // exactly once, either after the enemies are found or in the finally.
        bool holdsSearch = true;
        try
        {
            // Polls for up to 2 real seconds (20 checks 0.1 s apart) for enemies that are not in
            // the snapshot and not claimed.
            for (float waited = 0f; waited < 2f && found.Count == 0; waited += 0.1f)
            {
                yield return new WaitForSecondsRealtime(0.1f);
                found = FindNew(before);
            }

            if (found.Count > 0)
            {
                // One may come a beat after the first on a busy director
                Own(found);
                // After the first arrival, collection goes on for another 0.6 s; each arrival is
                // claimed at once, so other searches skip it.
                for (float waited = 0f; waited < 0.6f; waited += 0.1f)
                {
                    yield return new WaitForSecondsRealtime(0.1f);
                    var more = FindNew(before);
                    if (more.Count > 0)
                    {
                        Own(more);
                        found.AddRange(more);
                    }
                }
            }

            // The snapshot comparison found nothing, so the nearest unclaimed enemy within 3 m of
            // the spawn point is taken instead.
            if (found.Count == 0)
            {
                EnemyParent lone = FindNearest(before, at);
                if (lone != null) Own([lone]);
                if (lone == null)
                {
                    Plugin.Log.LogWarning(
                        $"Jumpscare: doğan düşman bulunamadı; bir düşman haritada kalmış olabilir ({at})");
                    // The finally still runs: it releases the search and lowers scaresRunning,
                    // with nothing to remove.
                    yield break;
                }

                found.Add(lone);
            }

            // The search is released as soon as the enemies are known and claimed, so queued horde
            // spawns can go on during the 3-second scare.
            searching = Math.Max(0, searching - 1);
            holdsSearch = false;
            Plugin.Log.LogInfo(
                $"Jumpscare: {found.Count} düşman bulundu: {string.Join(", ", found.Select(e => e.name))}");

            // Waits up to 3 real seconds for every found enemy to finish setup before waking them.
            for (float waited = 0f; waited < 3f && found.Any(p => p != null && !Game.SetupDone(p)); waited += 0.1f)
                yield return new WaitForSecondsRealtime(0.1f);

            // Stand there for a moment, harmless, looking at the player
            List<Enemy> active = [];
            foreach (EnemyParent p in found)
            {
                // Activate gets no stay time, so the spawn timer is untouched; these enemies are
                // removed in the finally instead.
                if (!Activate(p, at)) continue;
                Enemy enemy = Game.EnemyOf(p);
                if (enemy == null) continue;
                Harmless(enemy);
                Face(enemy, PlayerPoint(target));
                EnemyLook.Announce(p, target, false);
                active.Add(enemy);
            }

            // When none woke, the retry is stored and run from the finally, after these enemies
            // have been removed.
            if (active.Count == 0)
            {
                Plugin.Log.LogWarning(
                    $"Jumpscare: düşman etkinleşmedi{(retry != null ? ", başka türle yeniden deneniyor" : "")}");
                retryAfter = retry;
                yield break;
            }

            // One frame passes after activation; enemies destroyed during it are dropped before
            // the effect is aimed.
            yield return null;
            active.RemoveAll(e => e == null);
            if (active.Count == 0) yield break;
            // The effect is sent once and placed at the first active enemy's head.
            SendFx(target, active[0]);

            // Unscaled time keeps the scare at 3 real seconds whatever the time scale; every frame
            // each enemy is turned toward the player again.
            for (float waited = 0f; waited < ScareSeconds; waited += Time.unscaledDeltaTime)
            {
                yield return null;
                Vector3 to = PlayerPoint(target); // They follow the player while they stand there
                foreach (Enemy enemy in active)
                    if (enemy != null) Face(enemy, to);
            }
        }
        finally
        {
            // Cleanup on every exit: release a search still held, remove every found enemy (woken
            // or not), lower scaresRunning, then run any retry, whose exceptions are logged so
            // they cannot escape the finally.
            if (holdsSearch) searching = Math.Max(0, searching - 1);
            foreach (EnemyParent p in found) Remove(p);
            scaresRunning = Math.Max(0, scaresRunning - 1);
            try
            {
                retryAfter?.Invoke();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Jumpscare: yeniden deneme olmadı: {e.Message}");
            }
        }
    }

    /// <summary>Where the enemies look — the local camera, otherwise the player's position.</summary>
    private static Vector3 PlayerPoint(PlayerAvatar target)
    {
        // A missing target yields the world origin rather than an exception.
        if (target == null) return Vector3.zero;
        Camera camera = Camera.main;
        // The local player's camera position is used, so enemies face the viewpoint rather than
        // the avatar pivot.
        return Game.IsLocal(target) && camera != null
            ? camera.transform.position
            : target.transform.position;
    }

    /// <summary>
    /// Keep the apparition harmless for the scare: freeze it, disable its vision and its chase.
    /// </summary>
    private static void Harmless(Enemy enemy)
    {
        // 3.5 s: each effect lasts half a second past the standing loop. Each call has its own
        // try, so one failing does not skip the others.
        const float stay = ScareSeconds + 0.5f;
        try
        {
            enemy.Freeze(stay);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Jumpscare: Freeze olmadı: {e.Message}");
        }

        try
        {
            EnemyVision vision = Game.VisionOf(enemy);
            if (vision != null) vision.DisableVision(stay);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Jumpscare: DisableVision olmadı: {e.Message}");
        }

        try
        {
            enemy.DisableChase(stay);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Jumpscare: DisableChase olmadı: {e.Message}");
        }
    }

    /// <summary>Turn the enemy to face the player.</summary>
    private static void Face(Enemy enemy, Vector3 player)
    {
        try
        {
            // Only the horizontal direction is used, so the enemy turns about the vertical axis
            // and stays upright.
            Vector3 toward = Vector3.ProjectOnPlane(player - enemy.transform.position, Vector3.up);
            // Below about 1 cm apart there is no usable direction, and the enemy is left as it is.
            if (toward.sqrMagnitude < 0.0001f) return;
            Quaternion look = Quaternion.LookRotation(toward.normalized, Vector3.up);
            enemy.transform.rotation = look;
            // The rigidbody's transform and physics rotation are set too and its spin cleared, so
            // the physics body matches the new facing.
            EnemyRigidbody body = Game.RigidbodyOf(enemy);
            if (body == null) return;
            body.transform.rotation = look;
            Rigidbody rb = Game.RbOf(body);
            if (rb == null) return;
            rb.rotation = look;
            rb.angularVelocity = Vector3.zero;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Jumpscare: düşman döndürülemedi: {e.Message}");
        }
    }

    /// <summary>Where the flash sits — at the enemy's head, not the middle of its body.</summary>
    private static Vector3 Head(Enemy enemy)
    {
        Vector3 feet = enemy.transform.position;
        try
        {
            // Measures the whole EnemyParent hierarchy when there is one, otherwise only the
            // enemy's own children.
            Component root = (Component)enemy.GetComponentInParent<EnemyParent>() ?? enemy;
            bool any = false;
            Bounds bounds = new();
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
            {
                // Particle, trail and line effects stretch the box far past the body
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                // Renderers are compared by type name; these three kinds are skipped.
                string kind = r.GetType().Name;
                if (kind == "ParticleSystemRenderer" || kind == "TrailRenderer" || kind == "LineRenderer")
                    continue;
                // The first renderer seeds the box; encapsulating into a default Bounds would pull
                // the origin (0,0,0) into it.
                if (!any)
                {
                    bounds = r.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }

            if (any)
            {
                Vector3 head = bounds.center;
                // The point is kept between 0.3 and 1.8 m above the feet; feet at y 0 with a box
                // center at y 2.4 give y 1.8.
                head.y = Mathf.Clamp(head.y, feet.y + 0.3f, feet.y + 1.8f);
                return head;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Jumpscare: düşman gövdesi ölçülemedi: {e.Message}");
        }

        // With no usable renderer, or when measuring fails, the flash goes 1 m above the feet.
        return feet + Vector3.up * 1.0f;
    }

    /// <summary>Play the scare effect here for the local player, or send it to the victim's client only.</summary>
    private static void SendFx(PlayerAvatar target, Enemy enemy)
    {
        try
        {
            if (target == null) return;
            Vector3 head = Head(enemy);
            // In single player, or when the target is this client's own player, the effect plays
            // directly here.
            if (!SemiFunc.IsMultiplayer() || Game.IsLocal(target))
            {
                ScareFx.Play(head, enemy.gameObject);
                return;
            }

            // Tell their actor number, not their game object: the event must reach one player only
            int actor = target.photonView != null ? target.photonView.OwnerActorNr : 0;
            if (actor <= 0)
            {
                Plugin.Log.LogWarning("Jumpscare: hedefin aktörü yok; efekt gönderilmedi");
                return;
            }

            // The enemy's view ID goes along so the receiver can find the enemy; 0 is sent when no
            // view is found.
            PhotonView view = Game.ViewOf(enemy) ?? enemy.GetComponent<PhotonView>();
            int viewId = view != null ? view.ViewID : 0;
            object[] payload = Wire.Scare(head.x, head.y, head.z, viewId);
            // TargetActors limits delivery to that single actor; the event is sent reliably.
            RaiseEventOptions options = new() { TargetActors = [actor] };
            PhotonNetwork.RaiseEvent(Wire.EventScare, payload, options, SendOptions.SendReliable);
            Plugin.Log.LogInfo(
                $"Jumpscare: efekt {target.name} (aktör {actor}) için gönderildi, görünüm {viewId}");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Jumpscare: efekt çalışmadı: {e.Message}");
        }
    }

    /// <summary>
    /// Claimed keeps other searches from taking these enemies; ScareOwned is the shared set other
    /// code reads to know they belong to a running scare.
    /// </summary>
    private static void Own(List<EnemyParent> parents)
    {
        foreach (EnemyParent p in parents)
        {
            Claimed.Add(p);
            ScareOwned.Add(p);
        }
    }

    /// <summary>
    /// A new enemy is one in the director's list now, absent from the snapshot and not claimed.
    /// Errors yield an empty list, so callers simply poll again.
    /// </summary>
    private static List<EnemyParent> FindNew(HashSet<EnemyParent> before)
    {
        try
        {
            // Prune destroyed references so stale entries cannot accumulate over a session
            Claimed.RemoveWhere(e => e == null);
            ScareOwned.RemoveWhere(e => e == null);
            List<EnemyParent> now = EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned : null;
            if (now == null) return [];
            return now.Where(e => e != null && !before.Contains(e) && !Claimed.Contains(e)).ToList();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Jumpscare düşmanı aranamadı: {e.Message}");
            return [];
        }
    }

    /// <summary>Fallback: the nearest new, unclaimed enemy within a few meters of the point.</summary>
    private static EnemyParent FindNearest(HashSet<EnemyParent> before, Vector3 at)
    {
        try
        {
            const float max = 3f;
            return UnityEngine.Object
                .FindObjectsByType<EnemyParent>(FindObjectsSortMode.None)
                .Where(e => e != null && !before.Contains(e) && !Claimed.Contains(e))
                .Select(e => (e, d: Vector3.Distance(EffectsHost.Where(e), at)))
                .Where(x => x.d <= max)
                .OrderBy(x => x.d)
                .Select(x => x.e)
                .FirstOrDefault();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Jumpscare yakın düşman aranamadı: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Undoes a spawn in three steps, each in its own try so a failing step does not stop the later
    /// ones: game despawn, removal from the director's list, then destruction.
    /// </summary>
    private static void Remove(EnemyParent parent)
    {
        // An enemy already destroyed is only logged.
        if (parent == null)
        {
            Plugin.Log.LogInfo("Jumpscare: düşman zaten yok olmuş");
            return;
        }

        string name = parent.name;
        // Removed from both sets first, so it is released from the claims even if a later step
        // throws.
        Claimed.Remove(parent);
        ScareOwned.Remove(parent);
        try
        {
            parent.Despawn();
            Plugin.Log.LogInfo($"Jumpscare: {name} Despawn");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Jumpscare: {name} Despawn olmadı: {e.Message}");
        }

        try
        {
            // Removal from enemiesSpawned is attempted only when the director and its list exist;
            // the log says whether the entry was there.
            bool removed = EnemyDirector.instance != null && EnemyDirector.instance.enemiesSpawned != null &&
                           EnemyDirector.instance.enemiesSpawned.Remove(parent);
            Plugin.Log.LogInfo(
                $"Jumpscare: {name} listeden {(removed ? "çıkarıldı" : "çıkarılamadı (listede yok)")}");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Jumpscare: {name} listeden çıkarılamadı: {e.Message}");
        }

        try
        {
            // The Unity null check is repeated before the object is touched for destruction.
            if (parent == null) return;
            PhotonView view = parent.GetComponent<PhotonView>();
            // A networked destroy is used only in multiplayer when this client owns the view or is
            // master; otherwise the object is destroyed locally.
            if (SemiFunc.IsMultiplayer() && view != null && (view.IsMine || PhotonNetwork.IsMasterClient))
            {
                PhotonNetwork.Destroy(parent.gameObject);
                Plugin.Log.LogInfo($"Jumpscare: {name} ağdan silindi");
            }
            else
            {
                UnityEngine.Object.Destroy(parent.gameObject);
                Plugin.Log.LogInfo($"Jumpscare: {name} silindi");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Jumpscare: {name} silinemedi: {e.Message}");
        }
    }

    // ---------------------------------------------------------------- horde

    /// <summary>How many enemies a horde brings by default.</summary>
    private static int HordeCount =>
        HordeRules.ClampCount(Plugin.HordeCount != null ? Plugin.HordeCount.Value : HordeRules.DefaultCount);

    /// <summary>How many may be alive at once.</summary>
    private static int HordeMax =>
        HordeRules.ClampMaxAlive(Plugin.HordeMax != null ? Plugin.HordeMax.Value : 0);

    /// <summary>How long a spawned enemy chases before despawning.</summary>
    private static float HordeSeconds =>
        HordeRules.ClampSeconds(Plugin.HordeSeconds != null ? Plugin.HordeSeconds.Value : HordeRules.DefaultSeconds);

    /// <summary>How fast a spawned enemy runs.</summary>
    private static float HordeSpeed =>
        HordeRules.ClampSpeed(Plugin.HordeSpeed != null ? Plugin.HordeSpeed.Value : HordeRules.DefaultSpeed);

    /// <summary>Comma-separated enemy type names to pick from; empty means the level's own types.</summary>
    private static string HordeTypes =>
        Plugin.HordeTypes != null ? Plugin.HordeTypes.Value : "";

    /// <summary>
    /// One steered enemy: its target player, the unscaled-time deadline, whether it is removed when
    /// released (horde) or left in play (summon), how many rescue teleports it has had, and its
    /// stuck detector.
    /// </summary>
    private sealed class Rusher
    {
        public EnemyParent Parent;
        public PlayerAvatar Target;
        /// <summary>
        /// Deadline in Time.unscaledTime; Drive releases the enemy once the clock reaches it.
        /// </summary>
        public float Until;
        public bool RemoveAtEnd;
        /// <summary>
        /// Drive allows one rescue teleport; the next stall releases the enemy.
        /// </summary>
        public int Moves;
        public readonly StuckWatch Watch = new();
    }

    /// <summary>
    /// Item objects created by Spawn; FitItems prunes destroyed ones and counts the rest against
    /// the item cap.
    /// </summary>
    private static readonly List<GameObject> made = [];
    /// <summary>
    /// All enemies Drive steers, horde and summons alike; HordeAlive counts only the horde ones.
    /// </summary>
    private static readonly List<Rusher> rushers = [];
    /// <summary>
    /// Summoned enemies, oldest first; Enemies removes from the front when the cap needs room.
    /// </summary>
    private static readonly List<EnemyParent> summoned = [];
    /// <summary>
    /// Chaser result per setup name, including false results and failed reads, so each type's
    /// prefabs are inspected once per session.
    /// </summary>
    private static readonly Dictionary<string, bool> chaserCache = new();

    /// <summary>Spawns that have been asked for but have not materialized yet — the cap counts these.</summary>
    private static int hordePending;

    /// <summary>Items still to be spread over the next frames — the item cap counts these.</summary>
    private static int itemsPending;

    /// <summary>Summons that have been asked for but have not materialized yet.</summary>
    private static int summonPending;

    /// <summary>Spawns whose new enemy is still being looked for; other spawns wait for these.</summary>
    private static int searching;

    /// <summary>How many jump scares are still on screen.</summary>
    private static int scaresRunning;
    private const int ScareRetries = 2;

    /// <summary>How long a summoned enemy chases, and how long it stays spawned.</summary>
    private const float SummonChase = 30f;
    /// <summary>
    /// A summon's spawn timer: it chases for SummonChase seconds but stays spawned for 60.
    /// </summary>
    private const float SummonStay = 60f;

    /// <summary>
    /// True while Drive is running, so SpawnNear starts only one Drive loop.
    /// </summary>
    private static bool driving;

    /// <summary>
    /// Horde enemies are the rushers marked RemoveAtEnd; summons are excluded from the horde cap.
    /// </summary>
    private static int HordeAlive => rushers.Count(r => r.RemoveAtEnd);

    /// <summary>
    /// Spawn a group of enemies and chase the player for a while, then despawn them. Synchronizes
    /// only because it goes through the game's own EnemySpawn and EnemyParent RPCs.
    /// </summary>
    private static string Horde(int actor, int count = 0)
    {
        if (!Effects.LevelReady()) return "HAZIR_DEGIL";
        EnemyDirector director = EnemyDirector.instance;
        PlayerAvatar target = EffectsHost.Victim(actor, true);
        Runner runner = Runner.Instance;
        if (director == null || director.enemiesSpawned == null || target == null || runner == null ||
            LevelGenerator.Instance == null) return "HAZIR_DEGIL";
        // Rushers whose enemy is gone or no longer spawned are dropped before counting, so they do
        // not hold cap room.
        rushers.RemoveAll(r => r.Parent == null || !Game.Spawned(r.Parent));
        // An explicit count is clamped; zero or less uses the configured default.
        int want = count > 0 ? HordeRules.ClampCount(count) : HordeCount;
        // ToSpawn gets the wanted count together with the horde enemies alive, those in flight and
        // the cap.
        int n = HordeRules.ToSpawn(want, HordeAlive, hordePending, HordeMax);
        // A full cap is not an error: nothing spawns and null is returned.
        if (n == 0)
        {
            Plugin.Log.LogInfo($"Sürü: sahnede zaten {HordeAlive} (+{hordePending} yolda) yaratık var, sınır {HordeMax}");
            return null;
        }

        List<EnemySetup> types = ChaserSetups(director, HordeTypes);
        if (types.Count == 0) return "HATA";
        List<Vector3> spots = Spots(target, n);
        if (spots.Count == 0) return "HATA";
        // Pending is raised before the coroutine starts, so another Horde call in the same frame
        // already counts these.
        hordePending += n;
        runner.StartCoroutine(SpawnNear(types, spots, target, true));
        return null;
    }

    /// <summary>Bring enemies to the player themselves — aggressive, no despawn, and no more than the cap.</summary>
    public static string Enemies(int count, int actor)
    {
        if (!Effects.LevelReady()) return "HAZIR_DEGIL";
        EnemyDirector director = EnemyDirector.instance;
        // Unlike Horde, an unresolved actor falls back to the local player.
        PlayerAvatar target = EffectsHost.Victim(actor, true) ?? SemiFunc.PlayerAvatarLocal();
        Runner runner = Runner.Instance;
        if (director == null || director.enemiesSpawned == null || target == null || runner == null ||
            LevelGenerator.Instance == null) return "HAZIR_DEGIL";
        // An empty type string is passed, so the configured horde types do not narrow the summon
        // pool.
        List<EnemySetup> types = ChaserSetups(director, "");
        if (types.Count == 0) return "HATA";
        List<Vector3> spots = Spots(target, count);
        if (spots.Count == 0) return "HATA";
        // Summons that despawned or were destroyed no longer hold a place under the cap.
        summoned.RemoveAll(p => p == null || !Game.Spawned(p));
        int cap = SceneCaps.ClampEnemies(Plugin.EnemyMax != null ? Plugin.EnemyMax.Value : 0);
        // Those already summoned and those still in flight both count against the enemy cap.
        int drop = SceneCaps.ToReplace(spots.Count, summoned.Count + summonPending, cap);
        // The oldest summons go first; each is also dropped from rushers so Drive stops steering
        // it before Remove despawns it.
        for (int i = 0; i < drop && summoned.Count > 0; i++)
        {
            EnemyParent old = summoned[0];
            summoned.RemoveAt(0);
            rushers.RemoveAll(r => r.Parent == old);
            Plugin.Log.LogInfo($"Düşman sınırı ({cap}): en eski çağrılan {(old != null ? old.name : "?")} kaldırılıyor");
            Remove(old);
        }

        // However many spots were found, no more than the cap are spawned in one call.
        if (spots.Count > cap) spots.RemoveRange(cap, spots.Count - cap);
        summonPending += spots.Count;
        runner.StartCoroutine(SpawnNear(types, spots, target, false));
        return null;
    }

    /// <summary>Catalog-allowed setups that chase, falling back gradually if none qualify.</summary>
    private static List<EnemySetup> ChaserSetups(EnemyDirector director, string configured)
    {
        // Three tiers of fallback: chasers in difficulty 1 and 2, then chasers in difficulty 3,
        // then every allowed type in difficulty 1 and 2.
        List<EnemySetup> chasers = Setups(director)
            .Where(s => Catalog.JumpscareAllowed(s.name) && IsChaser(s))
            .ToList();
        if (chasers.Count == 0 && director.enemiesDifficulty3 != null)
            chasers = director.enemiesDifficulty3.Where(s => s != null && Catalog.JumpscareAllowed(s.name) && IsChaser(s))
                .ToList();
        if (chasers.Count == 0)
        {
            Plugin.Log.LogWarning("Saldıran türde düşman bulunamadı; bölümdeki tüm türler kullanılıyor");
            chasers = Setups(director).Where(s => Catalog.JumpscareAllowed(s.name)).ToList();
        }

        // The configured type filter applies only if it leaves at least one type; otherwise it is
        // ignored.
        List<EnemySetup> chosen = chasers.Where(s => HordeRules.TypeAllowed(s.name, configured)).ToList();
        return chosen.Count > 0 ? chosen : chasers;
    }

    /// <summary>
    /// Whether an enemy type actually chases someone, judged by the behaviours on its prefabs; cached per type.
    /// </summary>
    private static bool IsChaser(EnemySetup setup)
    {
        // A null setup never counts as a chaser and is not cached.
        if (setup == null) return false;
        if (chaserCache.TryGetValue(setup.name, out bool hit)) return hit;
        bool chaser = false;
        try
        {
            List<string> behaviours = [];
            // Collects the type name of every MonoBehaviour on every spawn prefab, including
            // inactive children, and lets HordeRules.IsChaser decide from those names.
            if (setup.spawnObjects != null)
                foreach (PrefabRef prefab in setup.spawnObjects)
                {
                    if (prefab == null || !prefab.IsValid()) continue;
                    GameObject obj = prefab.Prefab;
                    if (obj == null) continue;
                    foreach (MonoBehaviour part in obj.GetComponentsInChildren<MonoBehaviour>(true))
                        if (part != null) behaviours.Add(part.GetType().Name);
                }

            chaser = HordeRules.IsChaser(behaviours);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Düşman türü okunamadı ({setup.name}): {e.Message}");
        }

        // A read that threw is cached as false too, so that type is not inspected again.
        chaserCache[setup.name] = chaser;
        Plugin.Log.LogInfo($"Düşman türü {setup.name}: {(chaser ? "saldırır" : "saldırmaz, kullanılmaz")}");
        return chaser;
    }

    /// <summary>Points on the level's free path network around the player, nearest first, random within a band.</summary>
    private static List<Vector3> Spots(PlayerAvatar target, int n)
    {
        // Candidates are the level's path points outside the truck and the start room.
        List<LevelPoint> path = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
        if (path == null || target == null) return [];
        List<Vector3> points = path
            .Where(p => p != null && !Game.Truck(p) && !Game.InStartRoom(p))
            .Select(p => p.transform.position)
            .ToList();
        Vector3 at = target.transform.position;
        Camera myCamera = Camera.main;
        Vector3 facing = Game.IsLocal(target) && myCamera != null
            ? myCamera.transform.forward
            : target.transform.forward;
        // Where the player stands and which way they look — each candidate is scored on walking from here
        Vector3 standing = at;
        // The player's position is snapped to the nav mesh within 2.5 m; without a hit, no walking
        // distances are measured at all.
        bool fromNavMesh = false;
        try
        {
            if (NavMesh.SamplePosition(at, out NavMeshHit beside, 2.5f, NavMesh.AllAreas))
            {
                standing = beside.position;
                fromNavMesh = true;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Nav mesh okunamadı: {e.Message}");
        }

        // One NavMeshPath object is reused for every candidate.
        NavMeshPath navPath = fromNavMesh ? new NavMeshPath() : null;
        var spots = new List<HordeRules.Spot>(points.Count);
        foreach (Vector3 p in points)
        {
            // Path stays -1 when not measured and becomes 999 when no complete path exists, so
            // unreachable points score as far away.
            float route = -1f;
            // Horizontal straight-line distance, ignoring height.
            float straight = new Vector2(p.x - at.x, p.z - at.z).magnitude;
            // Only where they could be straight-line close — anything farther cannot pass the
            // band. A point behind the player can still win on walking when a wall sits on the
            // direct line; the scoring picks the shortest walk.
            if (navPath != null && straight <= 16f && Mathf.Abs(p.y - at.y) <= HordeRules.FloorGap)
            {
                try
                {
                    // Only a path with PathComplete status is measured, as the sum of its
                    // corner-to-corner segments.
                    route = NavMesh.CalculatePath(standing, p, NavMesh.AllAreas, navPath) &&
                            navPath.status == NavMeshPathStatus.PathComplete
                        ? Length(navPath)
                        : 999f;
                }
                catch
                {
                    route = -1f;
                }
            }

            spots.Add(new HordeRules.Spot(p.x, p.y, p.z, route));
        }

        // PickPoints returns indices into the spots list; it gets the player's position and view
        // direction, the count and a System.Random seeded from Unity's generator.
        List<int> chosen = HordeRules.PickPoints(
            spots,
            [at.x, at.y, at.z],
            [facing.x, facing.y, facing.z],
            n,
            new System.Random(Random.Range(int.MinValue, int.MaxValue)));
        // The indices map straight onto points because spots was built from it in the same order.
        List<Vector3> chosenPoints = chosen.Select(i => points[i]).ToList();
        if (chosenPoints.Count > 0)
            Plugin.Log.LogInfo($"Doğma noktaları ({target.name} {at}): {string.Join(", ", chosen.Select(i =>
            {
                string walk = spots[i].Path >= 0 ? $" / yol {spots[i].Path:0.0}" : "";
                return $"{Vector3.Distance(points[i], at):0.0} m{walk}";
            }))}");
        return chosenPoints;
    }

    private static float Length(NavMeshPath path)
    {
        // Sum of the straight segments between corners; corners (0,0,0), (3,0,0), (3,0,4) give 3 +
        // 4 = 7.
        Vector3[] corners = path.corners;
        float sum = 0f;
        for (int i = 1; i < corners.Length; i++) sum += Vector3.Distance(corners[i - 1], corners[i]);
        return sum;
    }

    /// <summary>Set each enemy upon its player and take it back if it stops getting closer.</summary>
    private static IEnumerator Drive()
    {
        // A single loop ticks every 0.25 real seconds while any rusher remains; the finally clears
        // driving so SpawnNear can start it again later.
        driving = true;
        try
        {
            while (rushers.Count > 0)
            {
                float now = Time.unscaledTime;
                bool ready = Effects.LevelReady();
                // A copy is iterated because entries are removed inside the loop.
                foreach (Rusher r in rushers.ToList())
                {
                    Enemy enemy = r.Parent != null ? Game.EnemyOf(r.Parent) : null;
                    // The enemy is gone or despawned: the entry is dropped, and a horde enemy is
                    // also removed.
                    if (r.Parent == null || enemy == null || !Game.Spawned(r.Parent))
                    {
                        rushers.Remove(r);
                        if (r.RemoveAtEnd) Remove(r.Parent);
                    }
                    else if (!ready || now >= r.Until || r.Target == null ||
                             Game.DeadSet(r.Target) || HostJail.IsJailed(r.Target))
                    {
                        // Level ending, deadline passed, or target missing, dead or jailed ends
                        // the chase; only horde enemies are removed, summons stay in play.
                        rushers.Remove(r);
                        if (r.RemoveAtEnd) Remove(r.Parent);
                    }
                    else
                    {
                        Vector3 goal = r.Target.transform.position;
                        float distance = Vector3.Distance(enemy.transform.position, goal);
                        // When Watch.Update returns true for the current time and distance, the
                        // enemy is treated as stuck.
                        if (r.Watch.Update(now, distance))
                        {
                            // The first stall gets one teleport closer; a second stall, or a
                            // failed teleport, releases the enemy.
                            if (r.Moves < 1 && MoveCloser(enemy, r.Target))
                                r.Moves++;
                            else
                            {
                                Plugin.Log.LogInfo(
                                    $"Yaratık {r.Parent.name} takıldı{(r.RemoveAtEnd ? ", kaldırılıyor" : ", bırakılıyor")}");
                                rushers.Remove(r);
                                if (r.RemoveAtEnd) Remove(r.Parent);
                                continue;
                            }
                        }

                        // Even right after a rescue teleport the enemy is pushed toward the target
                        // in the same tick.
                        Rush(enemy, r.Target, goal, distance);
                    }
                }

                yield return new WaitForSecondsRealtime(0.25f);
            }
        }
        finally
        {
            driving = false;
        }
    }

    private static void Rush(Enemy enemy, PlayerAvatar target, Vector3 goal, float distance)
    {
        try
        {
            // Errors from setting the chase target are ignored, so the nav push below still runs.
            enemy.SetChaseTarget(target);
        }
        catch
        {
        }

        // Within attack range the agent is not steered; only the chase target is set.
        if (distance <= HordeRules.AttackRange) return;
        EnemyNavMeshAgent agent = Game.NavOf(enemy);
        if (agent == null) return;
        try
        {
            float speed = HordeSpeed;
            // The agent override takes the configured speed and four times it; speed 5 gives 5 and
            // 20.
            agent.OverrideAgent(speed, speed * 4f, 0.5f);
            agent.SetDestination(goal);
        }
        catch
        {
        }
    }

    /// <summary>Move a stuck creature to a fresh spot near the player.</summary>
    private static bool MoveCloser(Enemy enemy, PlayerAvatar target)
    {
        try
        {
            // Reuses Spots to find one new point around the player; none found means the enemy is
            // not moved.
            List<Vector3> spot = Spots(target, 1);
            if (spot.Count == 0) return false;
            enemy.EnemyTeleported(spot[0]);
            Plugin.Log.LogInfo($"Takılan yaratık {spot[0]} noktasına alındı");
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Yaratık taşınamadı: {e.Message}");
            return false;
        }
    }

    /// <summary>Spawned inside the loop so a failed spawn still reclaims its share of the cap.</summary>
    private static IEnumerator SpawnNear(List<EnemySetup> setups, List<Vector3> spots, PlayerAvatar target,
        bool horde)
    {
        // left counts spots whose pending share has not been returned; the finally returns what
        // remains on any exit, including a spot skipped because TrySpawn failed, which never
        // reaches the per-spot decrement.
        int left = spots.Count;
        string what = horde ? "Sürü" : "Düşman";
        try
        {
            // A frame first: a jump scare started right after its horde then holds the search, so
            // the horde's first spawn cannot take the apparition as its own.
            yield return null;
            foreach (Vector3 where in spots)
            {
                // Wait while another spawn's new enemy is still being looked for, so the two are not mixed up
                for (float waited = 0f; searching > 0 && waited < 3f; waited += 0.05f)
                    yield return new WaitForSecondsRealtime(0.05f);
                EnemyDirector director = EnemyDirector.instance;
                // Level, director or target gone: the coroutine ends and the finally releases the
                // remaining pending count.
                if (director == null || director.enemiesSpawned == null || !Effects.LevelReady() ||
                    target == null) yield break;
                EnemySetup setup = setups[Random.Range(0, setups.Count)];
                HashSet<EnemyParent> before =
                    new(director.enemiesSpawned.Where(e => e != null));
                // This spawn's own search is held while it looks for its enemy; the finally
                // releases it even if the coroutine is stopped mid-wait.
                searching++;
                var found = new List<EnemyParent>();
                try
                {
                    if (!TrySpawn(setup, where)) continue;
                    // Polls up to 2 real seconds for enemies that appeared since the snapshot.
                    for (float waited = 0f; waited < 2f && found.Count == 0; waited += 0.1f)
                    {
                        yield return new WaitForSecondsRealtime(0.1f);
                        found = FindNew(before);
                    }

                    // Every enemy found is claimed at once, so no other search picks it up.
                    foreach (EnemyParent p in found) Claimed.Add(p);
                }
                finally
                {
                    searching = Math.Max(0, searching - 1);
                }

                left--;
                // This spot's share of the pending count is returned whether or not an enemy was
                // found.
                if (horde) hordePending = Math.Max(0, hordePending - 1);
                else summonPending = Math.Max(0, summonPending - 1);

                if (found.Count == 0)
                {
                    Plugin.Log.LogWarning($"{what}: doğan yaratık bulunamadı ({setup.name} @ {where})");
                    continue;
                }

                if (horde)
                {
                    // Drop whatever came beyond the cap
                    int room = HordeMax - (HordeAlive);
                    foreach (EnemyParent extra in found.Skip(Math.Max(0, room)).ToList())
                    {
                        Remove(extra);
                        found.Remove(extra);
                    }
                }

                float stay = horde ? HordeSeconds : SummonChase;
                // Horde enemies stay spawned 5 s past their chase time; summons stay 60 s against
                // a 30 s chase.
                yield return ActivateAll(found, where, horde ? stay + 5f : SummonStay);
                foreach (EnemyParent p in found)
                {
                    // A horde enemy that did not wake is removed; a summon is left where it is.
                    if (p == null || !Game.Spawned(p))
                    {
                        // Not woken: a horde enemy is removed, a summon is left as it is
                        if (horde) Remove(p);
                        continue;
                    }

                    EnemyLook.Announce(p, target, !horde);
                    // A summon stays; it is only removed when the cap needs room
                    if (!horde) summoned.Add(p);
                    var rusher = new Rusher
                    {
                        Parent = p, Target = target, Until = Time.unscaledTime + stay, RemoveAtEnd = horde
                    };
                    rushers.Add(rusher);
                    Enemy enemy = Game.EnemyOf(p);
                    // Passing float.MaxValue as the distance means the attack-range check cannot
                    // skip this first nav push.
                    if (enemy != null) Rush(enemy, target, target.transform.position, float.MaxValue);
                    Plugin.Log.LogInfo(
                        $"{what}: {p.name} ({setup.name}) @ {where}, hedef {target.name}, {stay:0} sn kovalıyor");
                }

                // Drive is started only when none is running; a running loop picks up the new
                // rushers on its next tick.
                if (!driving && rushers.Count > 0) Runner.Instance.StartCoroutine(Drive());
            }
        }
        finally
        {
            // Spots never reached, or skipped after a failed spawn, give their pending share back
            // so the cap does not stay blocked.
            if (horde) hordePending = Math.Max(0, hordePending - left);
            else summonPending = Math.Max(0, summonPending - left);
        }
    }
}
