// Stand-in for the game's networked world: ZDOs (saved object records holding typed values and an
// owner), ZDOMan (all ZDOs, by id and by zone), ZNetView (a live object's link to its ZDO), ZNetScene
// (prefabs and live instances), ZNet (world time and saving) and ZoneSystem (zones and global keys).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine (string.GetHashCode is not).</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            int h = (int)2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return h;
        }
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => x * 65536 + y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct SimulationDistance
{
    public int m_area;
    /// <summary>
    /// Only the near area is kept; distantArea and includeDistant are dropped, so a search by this
    /// stub never reaches a distant ring of sectors.
    /// </summary>
    public SimulationDistance(int area, int distantArea, bool includeDistant) { m_area = area; }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

public static partial class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
}

/// <summary>A serialised ZDO: its prefab, position and values, as sent between peers.</summary>
public partial class ZPackage
{
    public int Prefab;
    public Vector3 Position;
    public Dictionary<int, object> Values = new Dictionary<int, object>();
}

public partial class ZDO
{
    internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
    int prefab;
    long owner;
    Vector3 position;
    internal bool valid = true;
    public ZDOID m_uid;

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; this.position = position; }

    public bool IsValid() => valid;
    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) => prefab = hash;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 p)
    {
        position = p;
        ZDOMan.instance?.Moved(this);
    }
    public Vector2s GetSector() => ZoneSystem.GetZone(position);
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();

    public void Set(int hash, float v) => values[hash] = v;
    public void Set(int hash, int v) => values[hash] = v;
    public void Set(int hash, long v) => values[hash] = v;
    public void Set(int hash, bool v) => values[hash] = v;
    public void Set(int hash, string v) => values[hash] = v;
    public void Set(int hash, Vector3 v) => values[hash] = v;
    public void Set(string name, float v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, int v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, long v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, bool v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, string v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, Vector3 v) => Set(name.GetStableHashCode(), v);

    T Get<T>(int hash, T def) => values.TryGetValue(hash, out object v) && v is T t ? t : def;
    public float GetFloat(int hash, float def = 0f) => Get(hash, def);
    public int GetInt(int hash, int def = 0) => Get(hash, def);
    public long GetLong(int hash, long def = 0L) => Get(hash, def);
    public bool GetBool(int hash, bool def = false) => Get(hash, def);
    public string GetString(int hash, string def = "") => Get(hash, def);
    public Vector3 GetVec3(int hash, Vector3 def) => Get(hash, def);
    public float GetFloat(string name, float def = 0f) => GetFloat(name.GetStableHashCode(), def);
    public int GetInt(string name, int def = 0) => GetInt(name.GetStableHashCode(), def);
    public long GetLong(string name, long def = 0L) => GetLong(name.GetStableHashCode(), def);
    public bool GetBool(string name, bool def = false) => GetBool(name.GetStableHashCode(), def);
    public string GetString(string name, string def = "") => GetString(name.GetStableHashCode(), def);
    public Vector3 GetVec3(string name, Vector3 def) => GetVec3(name.GetStableHashCode(), def);

    /// <summary>Takes the state of a ZDO sent by another peer.</summary>
    public void Deserialize(ZPackage pkg)
    {
        prefab = pkg.Prefab;
        SetPosition(pkg.Position);
        foreach (var kv in pkg.Values) values[kv.Key] = kv.Value;
    }
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    static long sessionID = 1;
    uint nextId;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly Dictionary<Vector2s, List<ZDO>> bySector = new Dictionary<Vector2s, List<ZDO>>();
    readonly Dictionary<ZDO, Vector2s> sectorOf = new Dictionary<ZDO, Vector2s>();

    public ZDOMan(long session) { sessionID = session; instance = this; }
    public static long GetSessionID() => sessionID;
    public int Count => m_objectsByID.Count;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(sessionID, ++nextId), position);
        zdo.SetOwner(sessionID);
        zdo.SetPrefab(prefabHash);
        Add(zdo);
        return zdo;
    }

    /// <summary>Adds a ZDO that another peer created (owned by that peer).</summary>
    public ZDO AddPeerZDO(long peer, ZPackage pkg)
    {
        var zdo = new ZDO(new ZDOID(peer, ++nextId), pkg.Position);
        zdo.SetOwner(peer);
        Add(zdo);
        zdo.Deserialize(pkg);
        return zdo;
    }

    void Add(ZDO zdo)
    {
        m_objectsByID[zdo.m_uid] = zdo;
        Moved(zdo);
    }

    internal void Moved(ZDO zdo)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid)) return;
        Vector2s s = zdo.GetSector();
        if (sectorOf.TryGetValue(zdo, out Vector2s old))
        {
            if (old.Equals(s)) return;
            bySector[old].Remove(zdo);
        }
        sectorOf[zdo] = s;
        if (!bySector.TryGetValue(s, out List<ZDO> l)) bySector[s] = l = new List<ZDO>();
        l.Add(zdo);
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.valid = false;
        if (sectorOf.TryGetValue(zdo, out Vector2s s)) { bySector[s].Remove(zdo); sectorOf.Remove(zdo); }
    }

    void FindObjects(Vector2s sector, List<ZDO> objects)
    {
        if (bySector.TryGetValue(sector, out List<ZDO> l)) objects.AddRange(l);
    }

    /// <summary>The ZDOs of the sector and of the sectors around it within the area.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int a = distance.m_area;
        // Only sectorObjects is filled here, with the square of sectors from -area to +area around
        // the centre; distantSectorObjects is left untouched, whereas the game adds the ZDOs of
        // the distant ring to it when that list is given.
        for (int dx = -a; dx <= a; dx++)
            for (int dy = -a; dy <= a; dy++)
                FindObjects(new Vector2s(sector.x + dx, sector.y + dy), sectorObjects);
    }

    /// <summary>
    /// Walks every ZDO in pages of 400 and adds those of the prefab; index says where the next page
    /// starts. True once the walk is complete.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        ZDO[] all = m_objectsByID.Values.ToArray();
        int end = Math.Min(all.Length, index + 400);
        for (; index < end; index++)
            if (all[index].GetPrefab() == hash) zdos.Add(all[index]);
        return index >= all.Length;
    }
}

public partial class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    /// <summary>Set by ZNetScene before it creates the object of an existing ZDO.</summary>
    internal static ZDO initZDO;

    void Awake()
    {
        if (ZDOMan.instance == null) return;
        if (initZDO != null) { m_zdo = initZDO; initZDO = null; }
        else m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.PrefabName(gameObject).GetStableHashCode());
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    void OnDestroy() => ZNetScene.instance?.RemoveInstance(m_zdo);

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() => m_zdo = null;
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    internal static string PrefabName(GameObject go)
    {
        string n = go.name;
        int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? n.Substring(0, i) : n;
    }

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public bool IsPrefabZDOValid(ZDO zdo) => GetPrefab(zdo.GetPrefab()) != null;
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) { if (zdo != null) m_instances.Remove(zdo); }

    /// <summary>Creates the live object of a ZDO that has none yet, from its prefab.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.initZDO = zdo;
        try { return Instantiate(prefab, zdo.GetPosition(), Quaternion.identity); }
        finally { ZNetView.initZDO = null; }
    }

    /// <summary>Destroys a networked object together with its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.GetZDO() != null)
        {
            ZDO zdo = nv.GetZDO();
            nv.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static readonly DateTime epoch = new DateTime(2026, 1, 1);
    /// <summary>Each world save done, with the time it was done at.</summary>
    public readonly List<string> m_saves = new List<string>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public DateTime GetTime() => epoch.AddSeconds(Time.time);

    public void Save(bool sync, bool saveOtherPlayerProfiles, bool waitForNextFrame) => SaveWorld(sync);

    public void SaveWorld(bool sync)
    {
        string line = "world saved at " + Time.time.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
            + " s: " + (ZDOMan.instance?.Count ?? 0) + " objects";
        m_saves.Add(line);
    }
}

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    HashSet<string> m_globalKeys = new HashSet<string>();
    readonly HashSet<Vector2s> loaded = new HashSet<Vector2s>();
    /// <summary>Every global key change sent to the peers.</summary>
    public readonly List<string> m_sentKeys = new List<string>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2s GetZone(Vector3 p) =>
        new Vector2s(Mathf.FloorToInt((p.x + c_ZoneSize / 2) / c_ZoneSize), Mathf.FloorToInt((p.z + c_ZoneSize / 2) / c_ZoneSize));
    public bool IsZoneLoaded(Vector2s zone) => loaded.Contains(zone);
    public void SetZoneLoaded(Vector2s zone, bool on) { if (on) loaded.Add(zone); else loaded.Remove(zone); }

    /// <summary>Sets a key and sends the whole key set to every peer.</summary>
    public void SetGlobalKey(string name)
    {
        m_globalKeys.Add(name.ToLowerInvariant().Trim());
        m_sentKeys.Add(name);
    }
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}
