/*
 * Gives the mod typed access to non-public fields and methods of the game's own classes, through
 * Harmony field references and delegates built once in static initializers. Accessors built with
 * AccessTools.FieldRefAccess directly are needed for the class to work, because any exception they
 * throw surfaces during static initialization. The optional ones go through TryField or the
 * delegate builders, which log a warning and store null. The public wrappers over optional members
 * then return false or null, so callers can check whether a game feature was reached instead of
 * catching exceptions.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace BradeVan;

/// <summary>
/// Oyun (assembly-csharp) tip/alan/metot isimlerinin TEK kaynağı. Mod kodu kapalı alanlara
/// sihirli dizelerle değil, buradaki tipli erişimcilerle ulaşır.
/// </summary>
internal static class Game
{
    // PlayerAvatar.isLocal — yerel oyuncu mu.
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> isLocal =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isLocal");

    // PlayerHealth.health — oyuncu canı.
    private static readonly AccessTools.FieldRef<PlayerHealth, int> health =
        AccessTools.FieldRefAccess<PlayerHealth, int>("health");

    // PlayerHealth.maxHealth — en yüksek can.
    private static readonly AccessTools.FieldRef<PlayerHealth, int> maxHealth =
        AccessTools.FieldRefAccess<PlayerHealth, int>("maxHealth");

    // PlayerHealth.invincibleTimer — > 0 iken oyuncu kalkanlı sayılır.
    private static readonly AccessTools.FieldRef<PlayerHealth, float> invincibleTimer =
        AccessTools.FieldRefAccess<PlayerHealth, float>("invincibleTimer");

    // PlayerAvatar.isDisabled.
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> isDisabled =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");

    // PlayerAvatar.deadSet.
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> deadSet =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");

    // PlayerAvatar.tumble — PlayerTumble.
    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerTumble> tumble =
        AccessTools.FieldRefAccess<PlayerAvatar, PlayerTumble>("tumble");

    // LightManager.propLights.
    private static readonly AccessTools.FieldRef<LightManager, List<PropLight>> propLights =
        AccessTools.FieldRefAccess<LightManager, List<PropLight>>("propLights");

    // LevelPoint.Truck.
    private static readonly AccessTools.FieldRef<LevelPoint, bool> truck =
        AccessTools.FieldRefAccess<LevelPoint, bool>("Truck");

    // LevelPoint.inStartRoom.
    private static readonly AccessTools.FieldRef<LevelPoint, bool> inStartRoom =
        AccessTools.FieldRefAccess<LevelPoint, bool>("inStartRoom");

    // PropLight.lightComponent — lambanın ışığı.
    private static readonly AccessTools.FieldRef<PropLight, Light> lightComponent =
        AccessTools.FieldRefAccess<PropLight, Light>("lightComponent");

    // PlayerAvatar.spawned — alan bulunamazsa avatar doğmuş sayılır.
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool>? avatarSpawned =
        TryField<PlayerAvatar, bool>("spawned");

    // PlayerTumble.OverrideTumbleHold(float) — yuvarlanan oyuncuyu yerde tutar.
    private static readonly Action<PlayerTumble, float>? overrideTumbleHold = TumbleHoldDelegate();

    // PlayerAvatar.playerDeathHead — ölü avatarın başı.
    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerDeathHead> deathHead =
        AccessTools.FieldRefAccess<PlayerAvatar, PlayerDeathHead>("playerDeathHead");

    // EnemyParent.Spawned.
    private static readonly AccessTools.FieldRef<EnemyParent, bool> enemySpawned =
        AccessTools.FieldRefAccess<EnemyParent, bool>("Spawned");

    // EnemyParent.Enemy.
    private static readonly AccessTools.FieldRef<EnemyParent, Enemy> enemyOf =
        AccessTools.FieldRefAccess<EnemyParent, Enemy>("Enemy");

    // ValuableObject.dollarValueCurrent — eşyanın şimdiki değeri.
    private static readonly AccessTools.FieldRef<ValuableObject, float> dollarValueCurrent =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");

    // EnemyParent.SetupDone.
    private static readonly AccessTools.FieldRef<EnemyParent, bool> enemySetupDone =
        AccessTools.FieldRefAccess<EnemyParent, bool>("SetupDone");

    // ValuableObject.dollarValueOriginal — eşyanın ilk değeri.
    private static readonly AccessTools.FieldRef<ValuableObject, float> dollarValueOriginal =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueOriginal");

    // ValuableObject.impactDetector.
    private static readonly AccessTools.FieldRef<ValuableObject, PhysGrabObjectImpactDetector> valuableImpact =
        AccessTools.FieldRefAccess<ValuableObject, PhysGrabObjectImpactDetector>("impactDetector");

    // PhysGrabObjectImpactDetector.Break(float, Vector3, int, bool) — eşyayı kıran oyun yöntemi.
    private static readonly Action<PhysGrabObjectImpactDetector, float, Vector3, int, bool>? breakObject
        = BreakDelegate();

    // EnemyParent.Spawn() — düşmanı etkinleştiren oyun yöntemi.
    private static readonly Action<EnemyParent>? enemySpawn = EnemySpawnDelegate();

    /// <summary>
    /// Looks up Break by its exact parameter list, so no other overload is bound. It returns null
    /// after a warning if the method is missing or cannot be bound, and Break below then turns that
    /// null into a false result.
    /// </summary>
    private static Action<PhysGrabObjectImpactDetector, float, Vector3, int, bool>? BreakDelegate()
    {
        // The Type array has to match the declared parameters exactly. A differing signature gives
        // a null MethodInfo, not a different overload.
        var m = AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "Break", new[]
        {
            typeof(float), typeof(Vector3), typeof(int), typeof(bool),
        });
        if (m == null)
        {
            Plugin.Log?.LogWarning(
                "PhysGrabObjectImpactDetector.Break bulunamadı; kir çalışmayacak");
            return null;
        }
        try
        {
            // Binding an instance method with no target produces an open-instance delegate. The
            // first Action argument, the detector, becomes the object the method runs on, so one
            // cached delegate serves every detector without reflection on each call.
            return (Action<PhysGrabObjectImpactDetector, float, Vector3, int, bool>)
                Delegate.CreateDelegate(
                    typeof(Action<PhysGrabObjectImpactDetector, float, Vector3, int, bool>), m);
        }
        catch (Exception e)
        {
            // Delegate.CreateDelegate throws when the method's signature does not fit the delegate
            // type. That case is logged and treated the same as a missing method.
            Plugin.Log?.LogWarning("Break bağlanamadı: " + e.Message);
            return null;
        }
    }

    /// <summary>Oyunun kendi Break'i: eşya kaybedilen değer kadar kırılır.</summary>
    public static bool Break(PhysGrabObjectImpactDetector d, float valueLost, Vector3 at)
    {
        // A false result tells the caller nothing was broken because the delegate could not be
        // bound. It does not mean the game refused the break.
        if (breakObject == null) return false;
        // Only the detector, the value lost and the position come from the caller. The int and
        // bool arguments are always passed as the fixed values 1 and true.
        breakObject(d, valueLost, at, 1, true);
        return true;
    }

    /// <summary>
    /// Builds a delegate for EnemyParent.Spawn the same way as BreakDelegate: null with a warning
    /// when the method is missing or cannot be bound.
    /// </summary>
    private static Action<EnemyParent>? EnemySpawnDelegate()
    {
        // Type.EmptyTypes selects the overload that takes no parameters.
        var m = AccessTools.Method(typeof(EnemyParent), "Spawn", Type.EmptyTypes);
        if (m == null)
        {
            Plugin.Log?.LogWarning("EnemyParent.Spawn bulunamadı; düşmanlar görünmeyecek");
            return null;
        }
        try { return (Action<EnemyParent>)Delegate.CreateDelegate(typeof(Action<EnemyParent>), m); }
        catch (Exception e) { Plugin.Log?.LogWarning("EnemyParent.Spawn bağlanamadı: " + e.Message); return null; }
    }

    /// <summary>
    /// Returns false without touching the enemy when Spawn was not bound, and true once the game's
    /// Spawn has been called.
    /// </summary>
    public static bool ActivateEnemy(EnemyParent e)
    {
        if (enemySpawn == null) return false;
        enemySpawn(e);
        return true;
    }

    /// <summary>
    /// Binds OverrideTumbleHold(float) as an open-instance delegate, so the PlayerTumble is passed
    /// as the first argument.
    /// </summary>
    private static Action<PlayerTumble, float>? TumbleHoldDelegate()
    {
        // The trailing null is the generic-arguments parameter of AccessTools.Method, which means
        // no generic instantiation is requested.
        var m = AccessTools.Method(typeof(PlayerTumble), "OverrideTumbleHold", new[] { typeof(float) }, null);
        if (m == null)
        {
            Plugin.Log?.LogWarning("PlayerTumble.OverrideTumbleHold(float) bulunamadı; yuvarla yerde tutmayacak");
            return null;
        }
        try
        {
            return (Action<PlayerTumble, float>)Delegate.CreateDelegate(typeof(Action<PlayerTumble, float>), m);
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning("OverrideTumbleHold bağlanamadı: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Reports false when the delegate is unavailable, so a caller can fall back to other behaviour
    /// rather than assume the player is held down.
    /// </summary>
    public static bool OverrideTumbleHold(PlayerTumble t, float seconds)
    {
        if (overrideTumbleHold == null) return false;
        overrideTumbleHold(t, seconds);
        return true;
    }

    // ── Enemy araçları ─────────────────────────────────────────────────────────
    private static readonly AccessTools.FieldRef<Enemy, EnemyVision>? enemyVision = TryField<Enemy, EnemyVision>("Vision");
    /// <summary>
    /// The Enemy-related references all go through TryField, so one missing field only disables its
    /// own accessor and does not stop the class from initializing.
    /// </summary>
    private static readonly AccessTools.FieldRef<Enemy, EnemyRigidbody>? enemyRigidbody = TryField<Enemy, EnemyRigidbody>("Rigidbody");
    private static readonly AccessTools.FieldRef<Enemy, PhotonView>? enemyView = TryField<Enemy, PhotonView>("PhotonView");
    private static readonly AccessTools.FieldRef<EnemyRigidbody, Rigidbody>? rigidbodyRb = TryField<EnemyRigidbody, Rigidbody>("rb");
    private static readonly AccessTools.FieldRef<Enemy, EnemyNavMeshAgent>? enemyNav = TryField<Enemy, EnemyNavMeshAgent>("NavMeshAgent");

    /// <summary>
    /// Each of these returns null when either the field reference or the passed instance is null.
    /// The reference is never called with a null object.
    /// </summary>
    public static EnemyVision? VisionOf(Enemy e) => enemyVision != null && e != null ? enemyVision(e) : null;
    public static EnemyRigidbody? RigidbodyOf(Enemy e) => enemyRigidbody != null && e != null ? enemyRigidbody(e) : null;
    public static PhotonView? ViewOf(Enemy e) => enemyView != null && e != null ? enemyView(e) : null;
    public static Rigidbody? RbOf(EnemyRigidbody r) => rigidbodyRb != null && r != null ? rigidbodyRb(r) : null;
    public static EnemyNavMeshAgent? NavOf(Enemy e) => enemyNav != null && e != null ? enemyNav(e) : null;

    /// <summary>
    /// These direct accessors do no null checks, unlike the Enemy helpers above, so callers must
    /// pass live instances.
    /// </summary>
    public static List<PropLight>? PropLights(LightManager m) => propLights(m);
    public static Light LightOf(PropLight p) => lightComponent(p);

    /// <summary>
    /// A ref return lets callers write the game's field in place. For example, Game.Health(p) =
    /// Game.MaxHealth(p) sets current health to maximum with no setter.
    /// </summary>
    public static ref int Health(PlayerHealth p) => ref health(p);
    public static ref int MaxHealth(PlayerHealth p) => ref maxHealth(p);
    /// <summary>
    /// Any positive timer counts as shielded. A timer of 0.3 gives true, while 0 or a negative
    /// value gives false.
    /// </summary>
    public static bool Shielded(PlayerHealth p) => invincibleTimer(p) > 0f;

    public static bool IsLocal(PlayerAvatar p) => isLocal(p);
    public static bool IsDisabled(PlayerAvatar p) => isDisabled(p);
    public static bool DeadSet(PlayerAvatar p) => deadSet(p);
    public static PlayerTumble Tumble(PlayerAvatar p) => tumble(p);
    /// <summary>
    /// A null avatar is never reported as spawned. If the spawned field was not found, every
    /// non-null avatar counts as spawned.
    /// </summary>
    public static bool AvatarSpawned(PlayerAvatar p) => p != null && (avatarSpawned == null || avatarSpawned(p));
    public static PlayerDeathHead DeathHead(PlayerAvatar p) => deathHead(p);

    public static bool Truck(LevelPoint p) => truck(p);
    public static bool InStartRoom(LevelPoint p) => inStartRoom(p);

    public static bool Spawned(EnemyParent e) => enemySpawned(e);
    public static bool SetupDone(EnemyParent e) => enemySetupDone(e);
    public static Enemy? EnemyOf(EnemyParent e) => enemyOf(e);
    /// <summary>
    /// DollarValue is returned by ref so the current value can be changed in place. OriginalValue
    /// returns only a copy and cannot be written through.
    /// </summary>
    public static ref float DollarValue(ValuableObject v) => ref dollarValueCurrent(v);
    public static float OriginalValue(ValuableObject v) => dollarValueOriginal(v);
    public static PhysGrabObjectImpactDetector ImpactOf(ValuableObject v) => valuableImpact(v);

    /// <summary>
    /// Wraps FieldRefAccess so a missing or mistyped field yields null and a logged warning instead
    /// of an exception during static initialization.
    /// </summary>
    private static AccessTools.FieldRef<T, F>? TryField<T, F>(string name) where T : class
    {
        try { return AccessTools.FieldRefAccess<T, F>(name); }
        catch (Exception e)
        {
            // The warning names the type and the field, so a mismatch after a game update can be
            // traced to the exact member.
            Plugin.Log?.LogWarning($"{typeof(T).Name}.{name} bulunamadı: {e.Message}");
            return null;
        }
    }
}
