/*
 * Stand-in for the game's networked-object layer, written for this plugin: ZDO (a networked
 * object's key/value data and owner), ZDOMan (all ZDOs of the world by id and sector), ZNetView
 * (the component that ties a game object to its ZDO), ZNetScene (prefab registry and the live
 * instance of each ZDO) and ObjectDB (item prefabs and status effects). Objects are not
 * replicated between processes: each process owns what it spawns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every process (32-bit FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The game's own GetStableHashCode is not FNV-1a, so a hash made here differs from the
            // game's hash of the same text.
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>Names of ZDO values, hashed once.</summary>
public static class ZDOVars
{
    public static readonly int s_aggravated = "aggravated".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
}

/// <summary>Holds the extra value tables of every ZDO; Init empties them for a new world.</summary>
public static class ZDOExtraData
{
    private static readonly Dictionary<ZDOID, Dictionary<int, object>> s_values = new Dictionary<ZDOID, Dictionary<int, object>>();

    public static void Init()
    {
        lock (s_values) s_values.Clear();
    }

    internal static Dictionary<int, object> Table(ZDOID id)
    {
        lock (s_values)
        {
            if (!s_values.TryGetValue(id, out var table)) s_values[id] = table = new Dictionary<int, object>();
            return table;
        }
    }

    internal static void Release(ZDOID id)
    {
        lock (s_values) s_values.Remove(id);
    }
}

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private int m_prefab;
    public Vector3 m_position;

    public long GetOwner() => m_owner;
    public void SetOwnerInternal(long uid) => m_owner = uid;
    /// <summary>
    /// Here SetOwner does the same as SetOwnerInternal and only stores the id. The game's SetOwner
    /// also raises the ZDO's owner revision so that the new owner reaches other peers.
    /// </summary>
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public int GetPrefab() => m_prefab;

    private T Get<T>(int key, T fallback)
    {
        var values = ZDOExtraData.Table(m_uid);
        // Values of every type share one table per ZDO here. A float set under a key replaces an
        // int stored under the same key, and GetInt then returns its default. The game keeps a
        // separate table per value type, so both values would be kept there.
        lock (values) return values.TryGetValue(key, out var v) && v is T t ? t : fallback;
    }

    private void SetValue(int key, object value)
    {
        var values = ZDOExtraData.Table(m_uid);
        lock (values) values[key] = value;
    }

    public void Set(string name, bool value) => SetValue(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => SetValue(hash, value);
    public void Set(string name, float value) => SetValue(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => SetValue(hash, value);
    public void Set(string name, int value) => SetValue(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => SetValue(hash, value);

    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
}

public class ZDOMan
{
    private static readonly long s_processSessionID = Math.Abs(BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) % 1_000_000_000_000L) + 1;

    private static ZDOMan s_instance;
    private long m_sessionID;
    private uint m_nextUid = 1;
    private int m_width;
    private int m_halfWidth;
    private Dictionary<ZDOID, ZDO> m_objectsByID;
    private List<ZDO>[] m_objectsBySector;

    public ZDOMan(int width)
    {
        m_sessionID = s_processSessionID;
        m_width = width;
        m_halfWidth = width / 2;
        m_objectsByID = new Dictionary<ZDOID, ZDO>();
        m_objectsBySector = new List<ZDO>[width * width];
        ZDOExtraData.Init();
        s_instance = this;
    }

    public static ZDOMan instance => s_instance;

    /// <summary>This process's peer id: the world's session id, or the process's own id with no world.</summary>
    public static long GetSessionID() => s_instance != null ? s_instance.m_sessionID : s_processSessionID;

    public void ShutDown()
    {
        if (s_instance == this) s_instance = null;
    }

    private int SectorIndex(Vector3 p)
    {
        int x = Mathf.Clamp(Mathf.FloorToInt(p.x / 64f) + m_halfWidth, 0, m_width - 1);
        int y = Mathf.Clamp(Mathf.FloorToInt(p.z / 64f) + m_halfWidth, 0, m_width - 1);
        return y * m_width + x;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_position = position };
        zdo.SetOwnerInternal(m_sessionID);
        zdo.SetPrefab(prefabHash);
        lock (m_objectsByID) m_objectsByID[zdo.m_uid] = zdo;
        int sector = SectorIndex(position);
        lock (m_objectsBySector) (m_objectsBySector[sector] ??= new List<ZDO>()).Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone() || m_objectsByID == null) return null;
        lock (m_objectsByID) return m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || m_objectsByID == null) return;
        lock (m_objectsByID) m_objectsByID.Remove(zdo.m_uid);
        ZDOExtraData.Release(zdo.m_uid);
        if (m_objectsBySector == null) return;
        lock (m_objectsBySector)
            foreach (var list in m_objectsBySector)
                list?.Remove(zdo);
    }
}

[DefaultExecutionOrder(-100)]
public class ZNetView : MonoBehaviour
{
    /// <summary>While set, new views get no ZDO (objects made for previews and effects).</summary>
    public static bool m_forceDisableInit;

    private ZDO m_zdo;
    internal bool m_destroyZdo;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        string prefabName = gameObject.name.Replace("(Clone)", "");
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefabName.GetStableHashCode());
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    /// <summary>The ZDO leaves the world with the object, when it was destroyed as a world object.</summary>
    private void OnDestroy()
    {
        if (m_zdo == null) return;
        ZNetScene.instance?.RemoveInstance(m_zdo);
        if (m_destroyZdo) ZDOMan.instance?.DestroyZDO(m_zdo);
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    /// <summary>Removes the object and its ZDO from the world.</summary>
    public void Destroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public static ZNetScene instance => s_instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_instance = this;
        foreach (var prefab in GameContent.Prefabs)
            if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        foreach (var prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        lock (m_instances) m_instances[zdo] = view;
    }

    internal void RemoveInstance(ZDO zdo)
    {
        lock (m_instances) m_instances.Remove(zdo);
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null || m_instances == null) return null;
        lock (m_instances) return m_instances.TryGetValue(zdo, out var view) ? view : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        var view = FindInstance(ZDOMan.instance?.GetZDO(id));
        return view != null ? view.gameObject : null;
    }

    /// <summary>Removes the object at the end of the frame, and its ZDO with it.</summary>
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        // Here the ZDO is dropped later, in the view's OnDestroy, whichever peer owns it. The game
        // detaches the view from its ZDO and removes the instance at once, and it destroys the ZDO
        // only when this peer owns it.
        if (view != null) view.m_destroyZdo = true;
        UnityEngine.Object.Destroy(go);
    }
}

public class ObjectDB : MonoBehaviour
{
    private static ObjectDB m_instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public static ObjectDB instance => m_instance;

    private void Awake()
    {
        m_instance = this;
        foreach (var prefab in GameContent.Prefabs)
            if (prefab.GetComponent<ItemDrop>() != null && !m_items.Contains(prefab)) m_items.Add(prefab);
        foreach (var se in GameContent.StatusEffects)
            if (!m_StatusEffects.Contains(se)) m_StatusEffects.Add(se);
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);

    public StatusEffect GetStatusEffect(int nameHash) =>
        m_StatusEffects.FirstOrDefault(se => se != null && se.name.GetStableHashCode() == nameHash);
}
