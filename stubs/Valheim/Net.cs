// Stand-in for the game's assembly (assembly_valheim, Valheim): the network layer of a single-player
// server - ZNet, ZDO (typed key/value store), ZDOID, ZDOMan, ZDOVars, ZNetView (its ZDO and local
// RPCs), ZNetScene (prefabs by name and hash, instances, loading/unloading by distance), ZSyncTransform,
// ZSyncAnimation, ZSFX.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the game's single-player network layer. A ZNetView adopts the ZDO left in the static
/// ZNetView.m_initZDO, or else creates a new one through ZDOMan, and registers with ZNetScene. Each
/// LateUpdate, ZNetScene copies the transforms of owned objects into their ZDOs. It then destroys
/// persistent, unparented, non-player objects beyond StandInActiveRadius and re-creates in-range
/// ZDOs that have a known prefab through CreateObject. ZDOMan stamps every new record with the
/// fixed session id as both the user part of its id and its owner, so all records count as owned
/// here. RPCs run only the local handlers, and they run at once.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World m_world;
    /// <summary>World time in seconds; starts in the morning of day 2.</summary>
    public double m_netTime = 2100.0;
    public long m_uid;
    [NonSerialized] public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public void Awake()
    {
        instance = this;
        if (m_world == null) m_world = new World();
        m_uid = ZDOMan.GetSessionID();
    }

    public void Update() { m_netTime += Time.deltaTime; }

    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public void SetNetTime(double time) => m_netTime = time;
    public List<ZNetPeer> GetPeers() => m_peers;
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public Vector3 GetRefPos() => m_refPos;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID o && this == o;
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A network object's record: typed values by name hash, owner, prefab, position.</summary>
public class ZDO
{
    public ZDOID m_uid;
    public bool Persistent = true;
    public bool Distant;
    public ZDO.ObjectType Type;
    public int m_prefab;
    public long m_owner;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public uint DataRevision;
    public readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    public readonly Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();

    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.m_objectsByID.ContainsKey(m_uid);
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    private void Changed() => DataRevision++;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) { m_floats[hash] = value; Changed(); }
    public void Set(string name, int value, bool okForNotOwner = false) => Set(name.GetStableHashCode(), value, okForNotOwner);
    public void Set(int hash, int value, bool okForNotOwner = false) { m_ints[hash] = value; Changed(); }
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) { m_longs[hash] = value; Changed(); }
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) { m_strings[hash] = value; Changed(); }
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) { m_vec3[hash] = value; Changed(); }
    public void Set(string name, ZDOID id) => Set(name.GetStableHashCode(), id);
    public void Set(int hash, ZDOID id) { m_zdoids[hash] = id; Changed(); }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
    public ZDOID GetZDOID(int hash) => m_zdoids.TryGetValue(hash, out ZDOID v) ? v : ZDOID.None;
}

/// <summary>Every ZDO of the world, by id.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    public static long s_sessionID = 1000001L;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public uint m_nextUid = 1u;
    public Action<ZDO> m_onZDODestroyed;

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position) { m_owner = s_sessionID, m_prefab = prefabHash };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        m_onZDODestroyed?.Invoke(zdo);
    }
}

/// <summary>The hashes of the ZDO keys the game uses.</summary>
public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_emote = "emote".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_alert = "alert".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_aliveTime = "alive_time".GetStableHashCode();
}

/// <summary>A network object's view: owns its ZDO; RPCs reach the local handlers at once.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    /// <summary>Set by ZNetScene just before it re-creates an object from its ZDO.</summary>
    public static ZDO m_initZDO;

    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    [NonSerialized] public ZDO m_zdo;
    [NonSerialized] public Rigidbody m_body;
    [NonSerialized] public Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        if (m_forceDisableInit || ZNetScene.instance == null || ZDOMan.instance == null) return;
        m_zdo = m_initZDO;
        m_initZDO = null;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set("scale", transform.localScale);
        }
        else
        {
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Destroy() { if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else UnityEngine.Object.Destroy(gameObject); }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    /// <summary>Single player: every target is this machine, so the handler runs now.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        var args = new object[(parameters?.Length ?? 0) + 1];
        args[0] = ZDOMan.GetSessionID();
        if (parameters != null) Array.Copy(parameters, 0, args, 1, parameters.Length);
        try { f.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) { Debug.LogError("RPC " + method + " on " + name + ": " + e.InnerException); }
        catch (ArgumentException e) { Debug.LogError("RPC " + method + " on " + name + " got wrong arguments: " + e.Message); }
    }
}

/// <summary>Holds the prefabs by name and stable hash and the live network objects by ZDO.
/// Objects farther than StandInActiveRadius from the local player are unloaded (their ZDOs stay)
/// and come back from their ZDOs when the player is near again.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene s_instance;
    public static ZNetScene instance => s_instance;
    public static float StandInActiveRadius = 192f;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    [NonSerialized] public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    [NonSerialized] public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    [NonSerialized] private readonly List<ZDO> m_temp = new List<ZDO>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public void OnDestroy() { if (s_instance == this) s_instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;
    public bool HasPrefab(int hash) => m_namedPrefabs.ContainsKey(hash);

    public void AddInstance(ZDO zdo, ZNetView nview) { if (zdo != null) m_instances[zdo] = nview; }

    public void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v == nview) m_instances.Remove(zdo);
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView v = zdo != null ? FindInstance(zdo) : null;
        return v != null ? v.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;

    /// <summary>Destroys the object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.m_zdo != null)
        {
            ZDO zdo = nview.m_zdo;
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
            nview.m_zdo = null;
        }
        UnityEngine.Object.Destroy(go);
    }

    public bool InActiveArea(Vector3 point) => Player.m_localPlayer == null
        || Utils.DistanceXZ(point, Player.m_localPlayer.transform.position) <= StandInActiveRadius;

    /// <summary>Makes an object for a ZDO that has none (as the game does when its zone loads).</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        return go;
    }

    public void LateUpdate()
    {
        // Keep the records where their objects are, for objects this machine owns.
        m_temp.Clear();
        foreach (var kv in m_instances)
        {
            if (kv.Value == null) { m_temp.Add(kv.Key); continue; }
            if (kv.Key.IsOwner())
            {
                kv.Key.m_position = kv.Value.transform.position;
                kv.Key.m_rotation = kv.Value.transform.rotation;
            }
        }
        foreach (ZDO zdo in m_temp) m_instances.Remove(zdo);
        if (Player.m_localPlayer == null || ZDOMan.instance == null) return;

        // Unload what is out of range, load what came into range.
        m_temp.Clear();
        foreach (var kv in m_instances)
            if (kv.Key.Persistent && !InActiveArea(kv.Key.GetPosition()) && kv.Value.transform.parent == null
                && kv.Value.GetComponent<Player>() == null)
                m_temp.Add(kv.Key);
        foreach (ZDO zdo in m_temp)
        {
            ZNetView v = m_instances[zdo];
            m_instances.Remove(zdo);
            v.m_zdo = null;
            UnityEngine.Object.Destroy(v.gameObject);
        }
        m_temp.Clear();
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            if (zdo.Persistent && !m_instances.ContainsKey(zdo) && InActiveArea(zdo.GetPosition()) && HasPrefab(zdo.GetPrefab()))
                m_temp.Add(zdo);
        foreach (ZDO zdo in m_temp) CreateObject(zdo);
    }
}

/// <summary>
/// This component only holds its two flags in this stub. The game's ZSyncTransform writes the
/// transform into the ZDO itself. Here, ZNetScene.LateUpdate does that instead, and only for
/// objects this machine owns.
/// </summary>
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
}

public class ZSyncAnimation : MonoBehaviour
{
    [NonSerialized] public Animator m_animator;
    [NonSerialized] public readonly List<string> StandInTriggers = new List<string>();
    public void Awake() { m_animator = GetComponentInChildren<Animator>(); }
    /// <summary>
    /// This stub only appends the name to StandInTriggers. The game's version sends the trigger as
    /// an RPC, whose handler sets it on the animator.
    /// </summary>
    public void SetTrigger(string name) { StandInTriggers.Add(name); }
    /// <summary>
    /// Both this method and SetInt have empty bodies, so the animator never receives the value. The
    /// game's version sets the animator parameter and stores it in the ZDO.
    /// </summary>
    public void SetFloat(string name, float value) { }
    public void SetInt(string name, int value) { }
}

public class ZSFX : MonoBehaviour
{
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
}
