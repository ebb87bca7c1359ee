// Stand-in for the game's characters: health, swimming and factions (Character), equipment (Humanoid),
// the players with their inventory, tombstone prefab, messages and teleport state (Player), enemy
// alertness (BaseAI) and egg hatching (EggHatch).
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new List<Character>();
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    protected float m_swimTimer = 999f;

    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    protected virtual void Awake() => s_characters.Add(this);
    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_health <= 0f;
    public float GetHealth() => m_health;
    public void Damage(float hp) => m_health -= hp;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public Faction GetFaction() => m_faction;

    /// <summary>Time since the character was last in deep water; under 0.5 s counts as swimming.</summary>
    public void SetSwimTimer(float t) => m_swimTimer = t;

    public bool IsSwimming() => m_swimTimer < 0.5f;
}

public partial class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Hand items are put away while swimming.</summary>
    protected void UpdateEquipment(float dt)
    {
        if (IsSwimming() && m_rightItem != null) { m_rightItem.m_equipped = false; m_rightItem = null; }
    }

    /// <summary>Nothing can be taken in hand while swimming.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (IsSwimming()) return false;
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    protected virtual void FixedUpdate() => UpdateEquipment(Time.fixedDeltaTime);
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public GameObject m_tombstone;
    public long m_playerID = 1;
    bool m_teleporting;
    Vector3 m_teleportTargetPos;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    /// <summary>
    /// The amount and icon arguments are ignored and the message goes out for any player, whereas
    /// the game's Player.Message passes amount and icon on to the HUD and only shows messages for
    /// its own player.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => MessageHud.instance?.ShowMessage(type, msg);

    /// <summary>Starts a teleport; it lasts until the target zone and its objects are loaded.</summary>
    public void TeleportTo(Vector3 pos)
    {
        m_teleporting = true;
        m_teleportTargetPos = pos;
    }

    void Update()
    {
        if (!m_teleporting || ZoneSystem.instance == null || ZNetScene.instance == null) return;
        Vector2s zone = ZoneSystem.GetZone(m_teleportTargetPos);
        if (!ZoneSystem.instance.IsZoneLoaded(zone)) return;
        var objects = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false), objects, null);
        foreach (ZDO z in objects)
            if (ZNetScene.instance.IsPrefabZDOValid(z) && ZNetScene.instance.FindInstance(z) == null) return;
        transform.position = m_teleportTargetPos;
        m_teleporting = false;
    }
}

public partial class BaseAI : MonoBehaviour
{
    public bool m_alerted;
    public bool IsAlerted() => m_alerted;
    /// <summary>
    /// Any two different factions count as enemies here. The game's check has more cases, for
    /// example tamed creatures siding with players.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) => a.GetFaction() != b.GetFaction();
}

public partial class MonsterAI : BaseAI { }

public partial class EggHatch : MonoBehaviour
{
    public GameObject m_spawnPrefab;
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>The egg turns into what it carries.</summary>
    public void Hatch()
    {
        if (m_spawnPrefab != null) Instantiate(m_spawnPrefab, transform.position, Quaternion.identity);
        if (m_nview != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
