// Stand-in for the game's level parts the host gifts act on: money, valuables, items, stats, enemies.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

internal static partial class GameWorld
{
    static LevelPrefabs prefabs;

    static partial void BuildLevelParts()
    {
        prefabs ??= new LevelPrefabs();
        var parts = new GameObject("Seviye Parçaları");
        PunManager.instance = parts.AddComponent<PunManager>();
        StatsManager.instance = parts.AddComponent<StatsManager>();
        ItemManager.instance = parts.AddComponent<ItemManager>();
        ValuableDirector.instance = parts.AddComponent<ValuableDirector>();
        EnemyDirector.instance = parts.AddComponent<EnemyDirector>();
        foreach (var item in prefabs.Items) StatsManager.instance.itemDictionary[item.name] = item;
        ValuableDirector.instance.Stock(prefabs.Tiny.ToList(), prefabs.Small.ToList());
        var enemies = EnemyDirector.instance;
        enemies.enemiesDifficulty1.AddRange(new[] { prefabs.Runner, prefabs.ThinMan });
        enemies.enemiesDifficulty2.Add(prefabs.Tick);
        enemies.enemiesDifficulty3.Add(prefabs.Robe);

        // Near the start (the streamer stands at 0,0,4) and far out in the level.
        Place(prefabs.Tiny[0], 2f, 6f);
        Place(prefabs.Small[0], -3f, 5f);
        Place(prefabs.Small[1], 1f, 9f);
        Place(prefabs.Tiny[1], 24f, 18f);
        Place(prefabs.Tiny[0], -20f, -24f);
        Place(prefabs.Small[0], 18f, -20f);
        Place(prefabs.Items[0].prefab, 1f, 3f);
        Place(prefabs.Items[1].prefab, -1.5f, 6f);
        Place(prefabs.Items[2].prefab, 3f, 7f);
        Place(prefabs.Items[3].prefab, -22f, 22f);
        Place(prefabs.Items[5].prefab, 2f, 2f);
        Place(prefabs.Items[4].prefab, 0f, 4f, 1f).GetComponent<ItemEquippable>().Equip();
        Say($"seviye parçaları: {ValuableDirector.instance.valuableList.Count} değerli eşya, " +
            $"{ItemManager.instance.spawnedItems.Count} eşya, {enemies.enemiesDifficulty1.Count + enemies.enemiesDifficulty2.Count + enemies.enemiesDifficulty3.Count} düşman türü, para {Currency}");
    }

    static GameObject Place(PrefabRef prefab, float x, float z, float y = 0f) =>
        UnityEngine.Object.Instantiate(prefab.Prefab, new Vector3(x, y, z), Quaternion.identity);

    /// <summary>The game's prefabs, made once as assets and registered by their resource path.</summary>
    sealed class LevelPrefabs
    {
        internal readonly List<PrefabRef> Tiny = new List<PrefabRef>(), Small = new List<PrefabRef>();
        internal readonly List<Item> Items = new List<Item>();
        internal readonly EnemySetup Runner, Tick, Robe, ThinMan;

        internal LevelPrefabs()
        {
            Tiny.Add(Valuable("Minik", "Degerli Elmas", 500f));
            Tiny.Add(Valuable("Minik", "Degerli Yuzuk", 300f));
            Small.Add(Valuable("Kucuk", "Degerli Vazo", 1200f));
            Small.Add(Valuable("Kucuk", "Degerli Kadeh", 900f));
            Items.Add(ItemOf("Esya Bomba", itemType.weapon, "Bomba"));
            Items.Add(ItemOf("Esya Saglik Paketi", itemType.healing, "Sağlık Paketi"));
            Items.Add(ItemOf("Esya Pil", itemType.tool, "Pil"));
            Items.Add(ItemOf("Esya Balyoz", itemType.weapon, "Balyoz"));
            Items.Add(ItemOf("Esya Kure", itemType.tool, "Küre"));
            Items.Add(ItemOf("Esya Araba", itemType.cart, "Araba", cart: true));
            Runner = Enemy<EnemyRunner>("Runner");
            Tick = Enemy<EnemyTick>("Tick");
            Robe = Enemy<EnemyRobe>("Robe");
            ThinMan = Enemy<EnemyThinMan>("Thin Man");
        }

        static PrefabRef Ref(string path, GameObject prefab)
        {
            // PUN itself keeps no such table: PhotonNetwork.Instantiate and InstantiateRoomObject
            // get a prefab from the prefab pool, whose default loads it from a Resources folder by
            // this same path, so here each prefab is registered under its path by hand.
            PhotonNetwork.Prefabs[path] = prefab;
            return new PrefabRef { prefab = prefab, path = path };
        }

        static PrefabRef Valuable(string size, string name, float value)
        {
            var go = GameObject.Asset(name);
            go.AddComponent<PhotonView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<PhysGrabObject>();
            go.AddComponent<ValuableObject>().Setup(value, go.AddComponent<PhysGrabObjectImpactDetector>());
            return Ref("Valuables/" + size + "/" + name, go);
        }

        static Item ItemOf(string name, itemType type, string display, bool cart = false)
        {
            var go = GameObject.Asset(name);
            go.AddComponent<PhotonView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<PhysGrabObject>();
            go.AddComponent<ItemAttributes>().Setup(type, display);
            if (cart) go.AddComponent<PhysGrabCart>();
            else go.AddComponent<ItemEquippable>();
            return new Item { name = name, prefab = Ref("Items/" + name, go) };
        }

        // The parent with its enemy (vision, body, view, agent and brain) and a body to be seen.
        static EnemySetup Enemy<TBrain>(string kind) where TBrain : MonoBehaviour
        {
            var go = GameObject.Asset("Enemy - " + kind);
            go.AddComponent<EnemyParent>();
            go.AddComponent<PhotonView>(); // the parent's own view, so a room destroys it everywhere
            var body = GameObject.Asset("Enemy");
            body.transform.SetParent(go.transform, false);
            var enemy = body.AddComponent<Enemy>();
            var rigid = body.AddComponent<EnemyRigidbody>();
            rigid.Setup(body.AddComponent<Rigidbody>());
            enemy.Setup(body.AddComponent<EnemyVision>(), rigid, body.AddComponent<PhotonView>(), body.AddComponent<EnemyNavMeshAgent>());
            body.AddComponent<TBrain>();
            var box = body.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1f, 0f);
            box.size = new Vector3(0.8f, 2f, 0.8f);
            var look = GameObject.Asset("Gövde");
            look.transform.SetParent(body.transform, false);
            look.transform.localPosition = new Vector3(0f, 1f, 0f);
            look.transform.localScale = new Vector3(0.8f, 2f, 0.8f);
            look.AddComponent<MeshRenderer>();
            body.SetActive(false);
            var setup = new EnemySetup { name = "Enemy - " + kind };
            setup.spawnObjects.Add(Ref("Enemies/Enemy - " + kind, go));
            return setup;
        }
    }
}
