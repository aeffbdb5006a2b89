// Stand-in for the game's own enemy classes: the director and its setups, the enemy parent that
// is set up, spawned and despawned, and the enemy with its vision, body and navigation agent.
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
        Enemy.gameObject.SetActive(false);
        GameWorld.Say($"düşman {name} kayboldu");
    }

    public void SpawnedTimerSet(float time) => SpawnedTimer = time;

    internal void Begin(Vector3 at)
    {
        Enemy = GetComponentInChildren<Enemy>(true);
        Enemy.transform.position = at;
        Enemy.gameObject.SetActive(false);
        StartCoroutine(Setup());
    }

    System.Collections.IEnumerator Setup()
    {
        yield return new WaitForSecondsRealtime(0.3f);
        SetupDone = true;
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

    public void EnemyTeleported(Vector3 teleportPosition)
    {
        transform.position = teleportPosition;
        if (NavMeshAgent != null) NavMeshAgent.Destination = teleportPosition;
    }

    public void Freeze(float time) { FrozenFor = time; GameWorld.Say($"düşman {name} {time:0.0} sn donduruldu"); }
    public void DisableChase(float time) => ChaseOffFor = time;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetChaseTarget(PlayerAvatar playerAvatar)
    {
        if (ChaseTarget != playerAvatar) GameWorld.Say($"düşman {name} {playerAvatar.name} oyuncusunu kovalıyor");
        ChaseTarget = playerAvatar;
    }
}

public partial class EnemyVision : MonoBehaviour
{
    internal float DisabledFor;
    public void DisableVision(float time) => DisabledFor = time;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VisionTrigger(int playerID, PlayerAvatar player, bool culled, bool playerNear)
    {
        GetComponentInParent<Enemy>().SetChaseTarget(player);
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    private Rigidbody rb;
}

public partial class EnemyNavMeshAgent : MonoBehaviour
{
    internal Vector3 Destination;
    internal float Speed = 2f, OverrideFor;

    public void OverrideAgent(float speed, float acceleration, float time) { Speed = speed; OverrideFor = time; }
    public void SetDestination(Vector3 position) => Destination = position;
}

public partial class LevelGenerator
{
    /// <summary>Makes the setup's enemy at the point; its setup finishes a moment later.</summary>
    public void EnemySpawn(EnemySetup enemySetup, Vector3 position)
    {
        foreach (var prefab in enemySetup.spawnObjects)
        {
            if (!prefab.IsValid()) continue;
            var obj = Instantiate(prefab.Prefab, position, Quaternion.identity);
            var parent = obj.GetComponent<EnemyParent>();
            if (parent == null) continue;
            parent.Begin(position);
            EnemyDirector.instance.enemiesSpawned.Add(parent);
        }
    }
}
