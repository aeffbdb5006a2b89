// Stand-in for the game's own player classes (the streamer's avatar, health, tumble, controller,
// voice and flashlight). Plain state the mod reads and changes; each change prints an "[oyun]" line.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PlayerAvatar : MonoBehaviour
{
    private bool isLocal;
    private bool spawned;
    private bool deadSet;
    private bool isDisabled;
    private PlayerTumble tumble;
    private PlayerDeathHead playerDeathHead;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = true;
        if (playerDeathHead == null)
        {
            playerDeathHead = new GameObject("PlayerDeathHead").AddComponent<PlayerDeathHead>();
            playerDeathHead.playerAvatar = this;
        }
        playerDeathHead.gameObject.SetActive(true);
        playerDeathHead.transform.position = transform.position;
        GameWorld.Say($"{name} öldü (düşman {enemyIndex}), başı {transform.position} noktasında kaldı");
    }

    public void Revive(bool revivedByTruck)
    {
        if (!deadSet) return;
        deadSet = false;
        if (playerDeathHead != null)
        {
            transform.position = playerDeathHead.transform.position;
            playerDeathHead.gameObject.SetActive(false);
        }
        playerHealth.SetHealth(playerHealth.MaxHealth / 4 > 0 ? playerHealth.MaxHealth / 4 : 1);
        GameWorld.Say($"{name} dirildi, can {playerHealth.Health}/{playerHealth.MaxHealth}");
    }

    public void Spawn(Vector3 position, Quaternion rotation, bool first)
    {
        transform.SetPositionAndRotation(position, rotation);
        GameWorld.Say($"{name} taşındı: {position}");
    }

    public void ForceImpulse(Vector3 force) => GameWorld.Say($"{name} itildi: {force}");
    public void FlashlightFlicker(float multiplier) => GameWorld.Say($"{name} feneri titredi (x{multiplier:0.0})");

    internal bool IsLocal => isLocal;
    internal bool Dead => deadSet;
    internal void Setup(bool local, int actor, PlayerTumble t)
    {
        isLocal = local;
        spawned = true;
        tumble = t;
        photonView.OwnerActorNr = actor;
    }
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public partial class PlayerHealth : MonoBehaviour
{
    private int health = 100;
    private int maxHealth = 100;
    private float invincibleTimer;
    public PlayerAvatar playerAvatar;

    internal int Health => health;
    internal int MaxHealth => maxHealth;
    internal void SetHealth(int value) => health = value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByHead = false)
    {
        if (invincibleTimer > 0f || damage <= 0 || playerAvatar.Dead) return;
        health = Mathf.Max(0, health - damage);
        GameWorld.Say($"{playerAvatar.name} hasar aldı: {damage} (düşman {enemyIndex}), can {health}/{maxHealth}");
        if (health <= 0) playerAvatar.PlayerDeath(enemyIndex);
    }

    public void Heal(int healAmount, bool effect = true)
    {
        if (healAmount <= 0 || playerAvatar.Dead) return;
        health = Mathf.Min(maxHealth, health + healAmount);
        GameWorld.Say($"{playerAvatar.name} iyileşti: +{healAmount}, can {health}/{maxHealth}");
    }

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1, bool hurtByHead = false) =>
        Hurt(damage, savingGrace, enemyIndex, hurtByHead);

    public void HealOther(int healAmount, bool effect) => Heal(healAmount, effect);

    public void InvincibleSet(float time)
    {
        invincibleTimer = time;
        GameWorld.Say($"{playerAvatar.name} kalkan {time:0} sn");
    }

    private void Update()
    {
        if (invincibleTimer <= 0f) return;
        invincibleTimer -= Time.deltaTime;
        if (invincibleTimer <= 0f) { invincibleTimer = 0f; GameWorld.Say($"{playerAvatar.name} kalkanı bitti"); }
    }
}

public partial class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    internal bool isTumbling;
    internal float overrideTime, holdTime;

    public void TumbleSet(bool isTumbling, bool playerInput, bool keepHold = false)
    {
        this.isTumbling = isTumbling;
        GameWorld.Say($"{playerAvatar.name} {(isTumbling ? "yere düştü" : "ayağa kalktı")}");
    }

    public void TumbleRequest(bool isTumbling, bool playerInput) => TumbleSet(isTumbling, playerInput);
    public void TumbleForce(Vector3 force) => GameWorld.Say($"{playerAvatar.name} yuvarlandı: {force}");
    public void TumbleOverrideTime(float time) { overrideTime = time; if (time > 0f) GameWorld.Say($"{playerAvatar.name} {time:0} sn yerde kalacak"); }
    private void OverrideTumbleHold(float time) => holdTime = time;

    private void Update()
    {
        overrideTime = Mathf.Max(0f, overrideTime - Time.deltaTime);
        holdTime = Mathf.Max(0f, holdTime - Time.deltaTime);
        if (isTumbling && overrideTime <= 0f && holdTime <= 0f) TumbleSet(false, false);
    }
}

public class PhysGrabber : MonoBehaviour
{
    public void OverrideGrabRelease(int photonViewId, float time) => GameWorld.Say("elindeki eşyayı bıraktı");
}

public partial class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;
    public float MoveSpeed = 1f;

    public void OverrideSpeed(float speedMulti, float time, float exclusiveMulti) => GameWorld.Say($"hız x{speedMulti:0.00}, {time:0.0} sn");
    public void OverrideLookSpeed(float lookSpeed, float lerpIn, float lerpOut, float time) { }
    public void OverrideAnimationSpeed(float animSpeedMulti, float lerpIn, float lerpOut, float time) { }
    public void OverrideTimeScale(float timeScaleMulti, float time) => GameWorld.Say($"zaman x{timeScaleMulti:0.00}, {time:0.0} sn");
    public void OverrideVoicePitch(float voicePitchMulti, float lerpIn, float lerpOut, float time) => GameWorld.Say($"ses perdesi x{voicePitchMulti:0.00}, {time:0.0} sn");
}

public partial class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    public void OverrideMute(float time) => GameWorld.Say($"mikrofon {time:0.00} sn susturuldu");
}

public class FlashlightController : MonoBehaviour
{
    public static FlashlightController Instance;
    public Light spotlight;
    public Behaviour halo;
}
