// Stand-in for the game's items (global namespace): item data and dropped items, inventories, containers,
// creature drops and ragdolls, and the item database.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

/// <summary>
/// Keeps item data with networked stack sizes, an inventory that only counts slots, a chest opened
/// through an RPC, creature drops spawned on death and a by-name lookup of item prefabs. Each is
/// reduced from the game's class. For example, Save writes only the item count, where the game
/// stores the inventory's full contents.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public Attack m_attack;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public string m_ammoType = "";
        }

        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        [NonSerialized]
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public bool IsWeapon()
        {
            ItemType type = m_shared.m_itemType;
            return type == ItemType.OneHandedWeapon || type == ItemType.TwoHandedWeapon || type == ItemType.TwoHandedWeaponLeft || type == ItemType.Bow || type == ItemType.Torch;
        }
    }

    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
        {
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        }
        ZDO zdo = m_nview == null ? null : m_nview.GetZDO();
        if (zdo != null)
        {
            m_itemData.m_stack = zdo.GetInt("stack", m_itemData.m_stack);
        }
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        m_nview?.GetZDO()?.Set("stack", m_itemData.m_stack);
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    /// <summary>Adds an item, stacking it onto items of the same name, or into a free slot; false when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData existing in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name))
        {
            int moved = Mathf.Max(0, Mathf.Min(existing.m_shared.m_maxStackSize - existing.m_stack, left));
            existing.m_stack += moved;
            left -= moved;
        }
        if (left <= 0)
        {
            return true;
        }
        item.m_stack = left;
        if (m_inventory.Count >= m_width * m_height)
        {
            return false;
        }
        m_inventory.Add(item);
        return true;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void RemoveAll() => m_inventory.Clear();

    public int NrOfItems() => m_inventory.Count;
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 4;
    public int m_height = 2;

    private ZNetView m_nview;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width, m_height);
        m_nview?.Register<long>("RequestOpen", RPC_RequestOpen);
    }

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null)
        {
            return false;
        }
        m_nview.InvokeRPC("RequestOpen", character.GetZDOID().UserID);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestOpen(long uid, long playerID)
    {
        // This stub always lets the chest open, while the game first refuses when the chest is in
        // use or the player lacks access.
        m_nview.InvokeRPC(uid, "OpenRespons", true);
    }

    /// <summary>Writes the item count to the container's ZDO, as the game stores an inventory.</summary>
    public void Save() => m_nview?.GetZDO()?.Set("items", m_inventory.NrOfItems());
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();
    public bool m_dropsEnabled = true;

    /// <summary>Drops each of the creature's items whose chance comes up, as loose items where it died.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (!m_dropsEnabled)
        {
            return;
        }
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || Random.value > drop.m_chance)
            {
                continue;
            }
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            GameObject item = Object.Instantiate(drop.m_prefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            item.GetComponent<ItemDrop>()?.SetStack(amount);
        }
    }
}

public class Ragdoll : MonoBehaviour
{
    private CharacterDrop m_drop;

    /// <summary>
    /// Velocity and colour are ignored here, while the game applies them to the ragdoll.
    /// </summary>
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop)
    {
        m_drop = characterDrop;
    }

    /// <summary>
    /// center is ignored here, so items appear at the drop component's own position, while the game
    /// drops the loot around center.
    /// </summary>
    public void SpawnLoot(Vector3 center) => m_drop?.OnDeath();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item != null && item.name == name);
}
