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

    /// <summary>He dies where he stands: the avatar is disabled and his head stays behind.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        MakeHead();
        playerDeathHead.gameObject.SetActive(true);
        playerDeathHead.transform.position = transform.position;
        GameWorld.Say($"{name} öldü (düşman {enemyIndex}), başı {transform.position} noktasında kaldı");
    }

    /// <summary>Back where his head lies, with a quarter of his maximum health.</summary>
    public void Revive(bool revivedByTruck)
    {
        if (RoomRevive(revivedByTruck)) return; // another player's avatar: his own game revives him
        if (!deadSet) return;
        deadSet = false;
        isDisabled = false;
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
        if (RoomSpawn(position, rotation, first)) return; // another player's avatar: every game moves him
        transform.SetPositionAndRotation(position, rotation);
        GameWorld.Say($"{name} taşındı: {position}");
    }

    // The head he leaves where he dies, made the first time it is needed.
    private void MakeHead()
    {
        if (playerDeathHead != null) return;
        playerDeathHead = new GameObject("PlayerDeathHead").AddComponent<PlayerDeathHead>();
        playerDeathHead.playerAvatar = this;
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
    internal PlayerAvatar playerAvatar;
}

public partial class PlayerHealth : MonoBehaviour
{
    private int health = 100;
    private int maxHealth = 100;
    private float invincibleTimer;
    internal PlayerAvatar playerAvatar;

    internal int Health => health;
    internal int MaxHealth => maxHealth;
    internal bool Shielded => invincibleTimer > 0f;
    internal void SetHealth(int value) => health = value;

    /// <summary>A hit lowers health unless the shield timer runs; at 0 he dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByHead = false)
    {
        if (damage <= 0 || playerAvatar.Dead) return;
        if (invincibleTimer > 0f)
        {
            GameWorld.Say($"{playerAvatar.name} hasarı kalkana takıldı ({damage}), can {health}/{maxHealth}");
            return;
        }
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

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1, bool hurtByHead = false)
    {
        if (RoomHurtOther(damage, hurtPosition, savingGrace, enemyIndex, hurtByHead)) return; // by RPC to his own game
        Hurt(damage, savingGrace, enemyIndex, hurtByHead);
    }

    public void HealOther(int healAmount, bool effect) { if (!RoomHealOther(healAmount, effect)) Heal(healAmount, effect); }

    public void InvincibleSet(float time)
    {
        invincibleTimer = time;
        GameWorld.Say($"{playerAvatar.name} kalkan {time:0.#} sn");
    }

    /// <summary>The shield counts down in game time.</summary>
    private void Update()
    {
        if (invincibleTimer <= 0f) return;
        invincibleTimer -= Time.deltaTime;
        if (invincibleTimer <= 0f) { invincibleTimer = 0f; GameWorld.Say($"{playerAvatar.name} kalkanı bitti"); }
    }
}

public partial class PlayerTumble : MonoBehaviour
{
    internal PlayerAvatar playerAvatar;
    internal bool isTumbling;
    internal float overrideTime, holdTime;

    public void TumbleSet(bool isTumbling, bool playerInput, bool keepHold = false)
    {
        if (RoomTumble(nameof(TumbleSetRPC), isTumbling, playerInput, keepHold)) return; // by RPC to his own game
        if (this.isTumbling == isTumbling) return;
        this.isTumbling = isTumbling;
        GameWorld.Say($"{playerAvatar.name} {(isTumbling ? "yere düştü" : "ayağa kalktı")}");
    }

    public void TumbleRequest(bool isTumbling, bool playerInput) => TumbleSet(isTumbling, playerInput);
    public void TumbleForce(Vector3 force) { if (!RoomTumble(nameof(TumbleForceRPC), force.x, force.y, force.z)) GameWorld.Say($"{playerAvatar.name} yuvarlandı: {force}"); }

    /// <summary>He cannot get up before this time is over.</summary>
    public void TumbleOverrideTime(float time)
    {
        if (RoomTumble(nameof(TumbleOverrideTimeRPC), time)) return; // by RPC to his own game
        if (time <= 0f && overrideTime <= 0f) return;
        overrideTime = Mathf.Max(0f, time);
        GameWorld.Say(time > 0f ? $"{playerAvatar.name} {time:0.#} sn yerde kalacak" : $"{playerAvatar.name} yerde kalma süresi kalktı");
    }

    /// <summary>The host keeps him down for this time.</summary>
    private void OverrideTumbleHold(float time)
    {
        if (RoomTumble(nameof(OverrideTumbleHoldRPC), time)) return; // by RPC to his own game
        if (time <= 0f && holdTime <= 0f) return;
        holdTime = Mathf.Max(0f, time);
        GameWorld.Say(time > 0f ? $"{playerAvatar.name} {time:0.#} sn yerde tutuluyor" : $"{playerAvatar.name} yerde tutulmuyor");
    }

    /// <summary>Both times run out in game time; then he gets up by himself.</summary>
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
    public float MoveSpeed = 3f;

    /// <summary>His own walking speed; MoveSpeed is this times the speed override.</summary>
    internal const float WalkSpeed = 3f;
    internal readonly Override Speed = new Override("yürüme hızı", f => $"{WalkSpeed * f:0.00}");
    internal readonly Override Look = new Override("bakış hızı");
    internal readonly Override Animation = new Override("animasyon hızı");
    internal readonly Override TimeScale = new Override("zaman akışı");
    internal readonly Override VoicePitch = new Override("ses perdesi");
    float energySeen = 40f, scaleSet = 1f;
    bool running = true;

    public void OverrideSpeed(float speedMulti, float time, float exclusiveMulti) => Speed.Set(speedMulti, time);
    public void OverrideLookSpeed(float lookSpeed, float lerpIn, float lerpOut, float time) => Look.Set(lookSpeed, time);
    public void OverrideAnimationSpeed(float animSpeedMulti, float lerpIn, float lerpOut, float time) => Animation.Set(animSpeedMulti, time);
    public void OverrideTimeScale(float timeScaleMulti, float time) => TimeScale.Set(timeScaleMulti, time);
    public void OverrideVoicePitch(float voicePitchMulti, float lerpIn, float lerpOut, float time) => VoicePitch.Set(voicePitchMulti, time);

    /// <summary>
    /// The overrides run out in real time; the game's clock follows the time-scale override. The
    /// streamer runs while he has energy and walks until it is full again; energy the mod sets
    /// shows as one line.
    /// </summary>
    private void Update()
    {
        float real = Time.unscaledDeltaTime;
        Speed.Tick(real); Look.Tick(real); Animation.Tick(real); TimeScale.Tick(real); VoicePitch.Tick(real);
        MoveSpeed = WalkSpeed * Speed.Factor;
        if (TimeScale.Factor != scaleSet) Time.timeScale = scaleSet = TimeScale.Factor;
        if (EnergyCurrent != energySeen) GameWorld.Say($"enerji {EnergyCurrent:0}/{EnergyStart:0}", true);
        float dt = Time.deltaTime;
        if (running && (EnergyCurrent = Mathf.Max(0f, EnergyCurrent - 4f * dt)) <= 0f) running = false;
        else if (!running && (EnergyCurrent = Mathf.Min(EnergyStart, EnergyCurrent + 8f * dt)) >= EnergyStart) running = true;
        energySeen = EnergyCurrent;
    }

    private void OnDestroy()
    {
        if (scaleSet != 1f) Time.timeScale = 1f;
    }

    /// <summary>
    /// One override: a factor held for the time given, then back to 1. A factor of 1 ends it. A
    /// call that only renews it (the same factor, about the same time left) prints nothing.
    /// </summary>
    internal sealed class Override
    {
        readonly string what;
        readonly System.Func<float, string> value;
        float left;
        internal float Factor { get; private set; } = 1f;
        internal bool On => left > 0f;

        internal Override(string what, System.Func<float, string> value = null)
        {
            this.what = what;
            this.value = value;
        }

        string Shown(float f) => value == null ? $"x{f:0.00}" : $"{value(f)} (x{f:0.00})";

        internal void Set(float factor, float time)
        {
            if (factor == 1f || time <= 0f)
            {
                if (On) End();
                return;
            }
            bool news = !On || Mathf.Abs(factor - Factor) > 0.001f || Mathf.Abs(time - left) > 0.25f;
            Factor = factor;
            left = time;
            if (news) GameWorld.Say($"{what} {Shown(factor)}, {time:0.#} sn");
        }

        internal void Tick(float dt)
        {
            if (On && (left -= dt) <= 0f) End();
        }

        void End()
        {
            left = 0f;
            Factor = 1f;
            GameWorld.Say($"{what} normale döndü: {Shown(1f)}");
        }
    }
}

public partial class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    float muteLeft;
    internal bool Muted => muteLeft > 0f;

    /// <summary>The microphone is silent for this time; a new call replaces the old time.</summary>
    public void OverrideMute(float time)
    {
        muteLeft = time;
        GameWorld.Say($"mikrofon {time:0.##} sn susturuldu");
    }

    private void Update()
    {
        if (muteLeft > 0f && (muteLeft -= Time.unscaledDeltaTime) <= 0f) GameWorld.Say("mikrofon açıldı");
    }
}

public partial class FlashlightController : MonoBehaviour
{
    public static FlashlightController Instance;
    public Light spotlight;
    public Behaviour halo;
    string seen;

    /// <summary>Whatever changed its beam or halo this frame shows as one line.</summary>
    private void LateUpdate()
    {
        float beam = spotlight != null ? spotlight.intensity : 0f;
        bool glow = halo != null && halo.enabled;
        string now = $"ışık {beam:0.00}, hale {(glow ? "açık" : "kapalı")}";
        if (seen != null && now != seen) GameWorld.Say($"el feneri {(beam > 0f ? "açık" : "kapalı")}: {now}");
        seen = now;
    }
}
