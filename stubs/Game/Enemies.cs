// Stand-in for the game's own enemy classes: the director and its setups, the enemy parent that
// is set up, spawned and despawned, and the enemy with its vision, body and navigation agent.
// A plain behaviour: a spawned enemy that is not frozen walks to its agent's destination, sees a
// player within a few metres, chases him and hurts him once a second within reach.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
}

public partial class EnemyParent : MonoBehaviour
{
    private bool Spawned;
    private bool SetupDone;
    private Enemy Enemy;
    internal float SpawnedTimer;

    private void Spawn()
    {
        Spawned = true;
        Enemy.gameObject.SetActive(true);
        GameWorld.Say($"düşman {name} ortaya çıktı: {Enemy.transform.position}");
    }

    public void Despawn()
    {
        if (!Spawned) return;
        Spawned = false;
        SpawnedTimer = 0f;
        Enemy.gameObject.SetActive(false);
        GameWorld.Say($"düşman {name} kayboldu");
    }

    public void SpawnedTimerSet(float time)
    {
        SpawnedTimer = time;
        GameWorld.Say($"düşman {name} {time:0} sn kalacak");
    }

    internal void Begin(Vector3 at, int index)
    {
        Enemy = GetComponentInChildren<Enemy>(true);
        Enemy.Index = index;
        Enemy.EnemyTeleported(at);
        Enemy.gameObject.SetActive(false);
        StartCoroutine(Setup());
    }

    System.Collections.IEnumerator Setup()
    {
        yield return new WaitForSecondsRealtime(0.3f);
        SetupDone = true;
    }

    // A spawned enemy with a timer set goes when the timer runs out; 0 means no timer.
    void Update()
    {
        if (!Spawned || SpawnedTimer <= 0f) return;
        SpawnedTimer -= Time.deltaTime;
        if (SpawnedTimer <= 0f) Despawn();
    }
}

public partial class Enemy : MonoBehaviour
{
    private EnemyVision Vision;
    private EnemyRigidbody Rigidbody;
    private PhotonView PhotonView;
    private EnemyNavMeshAgent NavMeshAgent;
    internal float FrozenFor, ChaseOffFor;
    internal PlayerAvatar ChaseTarget;
    internal int Index;
    float chaseFor, hitIn;
    bool inReach;

    const float Sight = 5f, Reach = 1.5f, Memory = 3f;
    const int Damage = 5;

    internal string Label => GetComponentInParent<EnemyParent>()?.name ?? name;

    internal void Setup(EnemyVision vision, EnemyRigidbody body, PhotonView view, EnemyNavMeshAgent agent)
    {
        Vision = vision; Rigidbody = body; PhotonView = view; NavMeshAgent = agent;
    }

    public void EnemyTeleported(Vector3 teleportPosition)
    {
        bool moved = Vector3.Distance(transform.position, teleportPosition) > 0.1f;
        transform.position = teleportPosition;
        if (NavMeshAgent != null) NavMeshAgent.Destination = teleportPosition;
        if (moved && gameObject.activeInHierarchy) GameWorld.Say($"düşman {Label} ışınlandı: {teleportPosition}");
    }

    public void Freeze(float time) { FrozenFor = time; GameWorld.Say($"düşman {Label} {time:0.0} sn donduruldu"); }

    public void DisableChase(float time)
    {
        ChaseOffFor = time;
        GameWorld.Say($"düşman {Label} {time:0.0} sn kovalamıyor");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetChaseTarget(PlayerAvatar playerAvatar)
    {
        if (ChaseTarget != playerAvatar) GameWorld.Say($"düşman {Label} {playerAvatar.name} oyuncusunu kovalıyor");
        ChaseTarget = playerAvatar;
        chaseFor = Memory;
    }

    void Update()
    {
        float dt = Time.deltaTime;
        ChaseOffFor = Mathf.Max(0f, ChaseOffFor - dt);
        chaseFor = Mathf.Max(0f, chaseFor - dt);
        if (FrozenFor > 0f) { FrozenFor = Mathf.Max(0f, FrozenFor - dt); return; }
        Look();
        Chase(dt);
        NavMeshAgent.Walk(dt);
    }

    // Every living player within sight is seen through the vision, which sets the chase.
    void Look()
    {
        if (Vision == null || Vision.DisabledFor > 0f) return;
        foreach (var p in SemiFunc.PlayerGetList())
        {
            if (p.Dead || ChaseTarget != null && p != ChaseTarget) continue; // a chase keeps its player while he is seen
            float d = Vector3.Distance(p.transform.position, transform.position);
            if (d <= Sight) Vision.VisionTrigger(p.photonView.ViewID, p, false, d <= Reach);
        }
    }

    // A chase lasts while it is renewed; the chased player is followed and hurt within reach.
    void Chase(float dt)
    {
        if (ChaseTarget == null) return;
        if (chaseFor <= 0f || ChaseTarget.Dead)
        {
            GameWorld.Say($"düşman {Label} {ChaseTarget.name} oyuncusunu bıraktı");
            ChaseTarget = null;
            inReach = false;
            return;
        }
        if (ChaseOffFor > 0f) return;
        var at = ChaseTarget.transform.position;
        NavMeshAgent.Destination = at;
        bool reach = Vector3.Distance(at, transform.position) <= Reach;
        if (reach && !inReach) { GameWorld.Say($"düşman {Label} {ChaseTarget.name} oyuncusuna ulaştı"); hitIn = 0f; }
        inReach = reach;
        if (!reach) return;
        hitIn -= dt;
        if (hitIn > 0f) return;
        hitIn = 1f;
        ChaseTarget.playerHealth.HurtOther(Damage, transform.position, false, Index, false); // another's avatar: by RPC to his game
    }
}

public partial class EnemyVision : MonoBehaviour
{
    internal float DisabledFor;

    public void DisableVision(float time)
    {
        DisabledFor = time;
        GameWorld.Say($"düşman {GetComponentInParent<Enemy>().Label} {time:0.0} sn görmüyor");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VisionTrigger(int playerID, PlayerAvatar player, bool culled, bool playerNear)
    {
        GetComponentInParent<Enemy>().SetChaseTarget(player);
    }

    void Update() => DisabledFor = Mathf.Max(0f, DisabledFor - Time.deltaTime);
}

public class EnemyRigidbody : MonoBehaviour
{
    private Rigidbody rb;
    internal void Setup(Rigidbody body) => rb = body;
}

public partial class EnemyNavMeshAgent : MonoBehaviour
{
    internal Vector3 Destination;
    internal float Speed = 2f, OverrideFor;
    float overrideSpeed;
    Vector3 announced;

    const float Stop = 1f;

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrideSpeed = speed;
        OverrideFor = time;
        GameWorld.Say($"düşman {GetComponentInParent<Enemy>().Label} hızı {speed:0.0}", true);
    }

    public void SetDestination(Vector3 position)
    {
        Destination = position;
        if (Vector3.Distance(position, announced) < 1f) return;
        announced = position;
        GameWorld.Say($"düşman {GetComponentInParent<Enemy>().Label} {position} noktasına gidiyor");
    }

    /// <summary>The enemy walks on the flat floor to its destination, at its speed.</summary>
    internal void Walk(float dt)
    {
        float speed = OverrideFor > 0f ? overrideSpeed : Speed;
        OverrideFor = Mathf.Max(0f, OverrideFor - dt);
        var body = transform;
        var to = new Vector3(Destination.x, body.position.y, Destination.z);
        var way = to - body.position;
        if (way.magnitude <= Stop) return;
        body.rotation = Quaternion.LookRotation(way.normalized, Vector3.up);
        body.position = Vector3.MoveTowards(body.position, to - way.normalized * Stop, speed * dt);
    }
}

// The brains that make each kind of enemy what it is; only their names matter here.
public class EnemyRunner : MonoBehaviour { }
public class EnemyTick : MonoBehaviour { }
public class EnemyRobe : MonoBehaviour { }
public class EnemyThinMan : MonoBehaviour { }

public partial class LevelGenerator
{
    int enemiesMade;

    /// <summary>Makes the setup's enemy at the point; its setup finishes a moment later.</summary>
    public void EnemySpawn(EnemySetup enemySetup, Vector3 position)
    {
        foreach (var prefab in enemySetup.spawnObjects)
        {
            if (!prefab.IsValid()) continue;
            var obj = SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, position, Quaternion.identity)
                : Instantiate(prefab.Prefab, position, Quaternion.identity);
            var parent = obj != null ? obj.GetComponent<EnemyParent>() : null;
            if (parent == null) continue;
            var list = EnemyDirector.instance.enemiesSpawned;
            obj.name = $"{prefab.Prefab.name} {++enemiesMade}";
            parent.Begin(position, list.Count);
            list.Add(parent);
            GameWorld.Say($"düşman {obj.name} kuruluyor: {position}");
        }
    }
}
