// Stand-in for the game's own valuables, items, stats and run-money classes.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PrefabRef
{
    internal GameObject prefab;
    internal string path;
    public GameObject Prefab => prefab;
    public string ResourcePath => path;
    public bool IsValid() => prefab != null;
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new List<ValuableObject>();
    private List<PrefabRef> tinyValuables = new List<PrefabRef>();
    private List<PrefabRef> smallValuables = new List<PrefabRef>();

    internal void Stock(List<PrefabRef> tiny, List<PrefabRef> small) { tinyValuables = tiny; smallValuables = small; }
}

public class ValuableObject : MonoBehaviour
{
    private float dollarValueCurrent;
    private float dollarValueOriginal;
    private PhysGrabObjectImpactDetector impactDetector;
    float shown;

    public void DollarValueSetRPC(float value)
    {
        dollarValueCurrent = shown = value;
        GameWorld.Say($"{name} değeri {value:0}");
    }

    internal float Value => dollarValueCurrent;

    internal void Setup(float value, PhysGrabObjectImpactDetector detector)
    {
        dollarValueCurrent = dollarValueOriginal = shown = value;
        impactDetector = detector;
    }

    internal void Lose(float loss)
    {
        dollarValueCurrent = shown = Mathf.Max(0f, dollarValueCurrent - loss);
        GameWorld.Say($"{name} kırıldı: -{loss:0}, değeri {dollarValueCurrent:0}");
    }

    // A valuable is on the director's list while it is in the level; one made during play says so.
    void Awake()
    {
        if (ValuableDirector.instance != null) ValuableDirector.instance.valuableList.Add(this);
        if (GameWorld.State == GameWorld.Stage.Level) GameWorld.Say($"değerli eşya {name} belirdi ({dollarValueCurrent:0} $): {transform.position}");
    }

    // A value written straight into the field is shown the frame after.
    void Update()
    {
        if (dollarValueCurrent == shown) return;
        shown = dollarValueCurrent;
        GameWorld.Say($"{name} değeri {dollarValueCurrent:0}");
    }

    void OnDestroy() { if (ValuableDirector.instance != null) ValuableDirector.instance.valuableList.Remove(this); }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    private void Break(float valueLost, Vector3 contactPoint, int breakLevel, bool loseValue)
    {
        var valuable = GetComponent<ValuableObject>();
        if (valuable != null && loseValue) valuable.Lose(valueLost);
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public void DestroyPhysGrabObject()
    {
        GameWorld.Say($"{name} yok edildi: {transform.position}");
        Destroy(gameObject);
    }
}

public class PhysGrabCart : MonoBehaviour { }

public class Item : ScriptableObject
{
    public PrefabRef prefab;
}

public enum itemType { cart, pocket_cart, vehicle, item_upgrade, player_upgrade, tool, weapon, healing }

public class ItemAttributes : MonoBehaviour
{
    private itemType itemType;
    private string itemName;

    internal void Setup(itemType type, string display) { itemType = type; itemName = display; }

    // The item manager lists every item in the level; one made during play says so.
    void Awake()
    {
        if (ItemManager.instance != null) ItemManager.instance.spawnedItems.Add(this);
        if (GameWorld.State == GameWorld.Stage.Level) GameWorld.Say($"eşya {name} belirdi: {transform.position}");
    }

    void OnDestroy() { if (ItemManager.instance != null) ItemManager.instance.spawnedItems.Remove(this); }
}

public class ItemEquippable : MonoBehaviour
{
    private bool isEquipped;
    private bool isEquipping;

    internal void Equip() => isEquipped = true;
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<ItemAttributes> spawnedItems = new List<ItemAttributes>();
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> playerUpgradeHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStamina = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeExtraJump = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeSpeed = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStrength = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeThrow = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeRange = new Dictionary<string, int>();
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;

    public void SetRunStatSet(string statName, int value) { if (statName == "currency") SemiFunc.StatSetRunCurrency(value); }

    int Upgrade(Dictionary<string, int> levels, string what, string steamID, int value)
    {
        levels.TryGetValue(steamID, out var level);
        levels[steamID] = level = Mathf.Max(0, level + value);
        GameWorld.Say($"yükseltme {what} {steamID}: seviye {level}");
        return level;
    }

    public int UpgradePlayerHealth(string steamID, int value) => Upgrade(StatsManager.instance.playerUpgradeHealth, "Health", steamID, value);
    public int UpgradePlayerEnergy(string steamID, int value) => Upgrade(StatsManager.instance.playerUpgradeStamina, "Energy", steamID, value);
    public int UpgradePlayerExtraJump(string steamID, int value) => Upgrade(StatsManager.instance.playerUpgradeExtraJump, "ExtraJump", steamID, value);
    public int UpgradePlayerSprintSpeed(string steamID, int value) => Upgrade(StatsManager.instance.playerUpgradeSpeed, "SprintSpeed", steamID, value);
    public int UpgradePlayerGrabStrength(string steamID, int value) => Upgrade(StatsManager.instance.playerUpgradeStrength, "GrabStrength", steamID, value);
    public int UpgradePlayerThrowStrength(string steamID, int value) => Upgrade(StatsManager.instance.playerUpgradeThrow, "ThrowStrength", steamID, value);
    public int UpgradePlayerGrabRange(string steamID, int value) => Upgrade(StatsManager.instance.playerUpgradeRange, "GrabRange", steamID, value);
}
