// Stand-in for the game's items and storage: dropped items (ItemDrop with its ItemData), inventories that
// really stack, place and refuse, containers and graves over them, build pieces, shield generators and
// wards.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    ZNetView m_nview;
    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ZNetScene.instance?.GetPrefab(ZNetScene.PrefabName(gameObject));
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetLong(ZDOVars.s_spawnTime, 0L) == 0L) zdo.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        if (zdo.GetInt(ZDOVars.s_stack, 0) > 0) Load();
        else Save();
    }

    void OnDestroy() => s_instances.Remove(this);

    /// <summary>Writes the stack and its data into the ZDO, so it survives and reaches other peers.</summary>
    void Save()
    {
        // Durability and the crafter's name are not written here, although the game stores both
        // with a dropped item, so a drop loaded back by Load has neither.
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(ZDOVars.s_variant, m_itemData.m_variant);
        zdo.Set("crafterID", m_itemData.m_crafterID);
        zdo.Set("worldLevel", m_itemData.m_worldLevel);
        zdo.Set("dataCount", m_itemData.m_customData.Count);
        int i = 0;
        foreach (var kv in m_itemData.m_customData) { zdo.Set("data_" + i, kv.Key); zdo.Set("data__" + i, kv.Value); i++; }
    }

    void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, 1);
        m_itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, 0);
        m_itemData.m_crafterID = zdo.GetLong("crafterID", 0L);
        m_itemData.m_worldLevel = zdo.GetInt("worldLevel", 0);
        m_itemData.m_customData.Clear();
        for (int i = 0, n = zdo.GetInt("dataCount", 0); i < n; i++)
            m_itemData.m_customData[zdo.GetString("data_" + i, "")] = zdo.GetString("data__" + i, "");
    }

    public TimeSpan GetTimeSinceSpawned() =>
        ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks));

    /// <summary>Drops a copy of the item into the world, as the game does when a player drops it.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop d = go.GetComponent<ItemDrop>();
        d.m_itemData = item.Clone();
        d.m_itemData.m_stack = amount;
        d.Save();
        return d;
    }

    [Serializable]
    public partial class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;
        public bool m_equipped;

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
        }
    }
}

public partial class Inventory
{
    string m_name;
    int m_width;
    int m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)
            && (!matchWorldLevel || i.m_worldLevel >= Game.m_worldLevel)).Sum(i => i.m_stack);

    static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    /// <summary>Puts the item at the slot: into a free one, or onto a stack of the same item with room.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        ItemDrop.ItemData at = GetItemAt(pos.x, pos.y);
        if (at != null)
        {
            if (!Stacks(at, item) || at.m_stack + item.m_stack > at.m_shared.m_maxStackSize) return false;
            at.m_stack += item.m_stack;
        }
        else
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    /// <summary>Tops up stacks of the same item, then takes free slots; false when it did not all fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData e in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (!Stacks(e, item) || e.m_stack >= e.m_shared.m_maxStackSize) continue;
            int move = Math.Min(item.m_stack, e.m_shared.m_maxStackSize - e.m_stack);
            e.m_stack += move;
            item.m_stack -= move;
        }
        for (int y = 0; y < m_height && item.m_stack > 0; y++)
            for (int x = 0; x < m_width && item.m_stack > 0; x++)
            {
                if (GetItemAt(x, y) != null) continue;
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = Math.Min(item.m_stack, Math.Max(1, item.m_shared.m_maxStackSize));
                part.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(part);
                item.m_stack -= part.m_stack;
            }
        Changed();
        return item.m_stack <= 0;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) Changed();
        return removed;
    }

    /// <summary>Moves every item of the other inventory here, as far as there is room.</summary>
    public void MoveAll(Inventory from)
    {
        foreach (ItemDrop.ItemData item in from.m_inventory.ToList())
        {
            ItemDrop.ItemData moving = item.Clone();
            AddItem(moving);
            if (moving.m_stack <= 0) from.m_inventory.Remove(item);
            else item.m_stack = moving.m_stack;
        }
        from.Changed();
    }

    void Changed()
    {
        m_onChanged?.Invoke();
    }
}

public partial class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_inUse;
    Inventory m_inventory;
    ZNetView m_nview;

    public enum PrivacySetting { Private, Group, Public }

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // The inventory starts empty and is never read from or written to the ZDO, unlike the
        // game's container, which loads and saves its items there.
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", 0L) : 0L;
    /// <summary>A private chest opens only for the player who built it.</summary>
    public bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || GetCreator() == playerID;
}

public partial class TombStone : MonoBehaviour
{
    ZNetView m_nview;
    Container m_container;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName);
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
    }
}

public partial class Piece : MonoBehaviour
{
    public string m_name = "";
}

public partial class Fish : MonoBehaviour { }

public partial class WearNTear : MonoBehaviour
{
    ZNetView m_nview;
    void Awake() => m_nview = GetComponent<ZNetView>();
}

public partial class ShieldGenerator : MonoBehaviour
{
    ZNetView m_nview;
    public int m_defaultFuel = 10;
    public float m_maxFuel = 20f;
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();

    void Awake() => m_nview = GetComponent<ZNetView>();
    void Update() => UpdateShield();


    void UpdateShield()
    {
        // Beyond this check the method does nothing, so fuel is never spent or refilled and no
        // shield is raised, unlike the game's generator.
        if (m_nview == null || !m_nview.IsValid()) return;
    }
}

public partial class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public long m_owner;
    public List<long> m_permitted = new List<long>();
    public Character.Faction m_faction = Character.Faction.Players;

    void Awake() => m_allAreas.Add(this);
    void OnDestroy() => m_allAreas.Remove(this);

    bool Covers(Vector3 p, float radius) => m_enabled && (p - transform.position).magnitude <= m_radius + radius;

    /// <summary>False when an active ward covers the point and the local player is not permitted there.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // The flash and wardCheck arguments are ignored. In the game, flash makes a refusing ward
        // flash, and wardCheck changes which wards are counted.
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !m_allAreas.Any(a => a != null && a.Covers(point, radius) && a.m_owner != me && !a.m_permitted.Contains(me));
    }
    public static bool InsideFactionArea(Vector3 point, Character.Faction faction) =>
        m_allAreas.Any(a => a != null && a.Covers(point, 0f) && a.m_faction == faction);
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
}
