// Stand-in for the game's network layer (global namespace): one peer that is server and host, the networked
// objects' data (ZDO) and their ids, the scene's prefabs and instances, and RPCs delivered on this peer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Imitates one peer that is both server and host. ZDOs hold object state keyed by ZDOID, ZDOMan
/// creates and removes them, ZNetScene loads and unloads the objects bound to them around the local
/// player, and RPCs reach handlers only on this same peer. Packages keep values in a list rather
/// than bytes.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(UserID, ID);

    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);

    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);

    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private Vector3 m_position;
    private long m_owner;

    public ZDOID m_uid;

    public bool Persistent { get; set; } = true;

    public int m_prefab;

    public int GetPrefab() => m_prefab;

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 position) => m_position = position;

    public Quaternion m_rotation = Quaternion.identity;

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    public long GetOwner() => m_owner;

    public bool HasOwner() => m_owner != 0L;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid) => m_owner = uid;

    public void Set(string name, bool value) => m_values[name] = value;

    public void Set(string name, int value) => m_values[name] = value;

    public void Set(string name, float value) => m_values[name] = value;

    public void Set(string name, long value) => m_values[name] = value;

    public void Set(string name, string value) => m_values[name] = value;

    public void Set(string name, Vector3 value) => m_values[name] = value;

    public void Set(string name, ZDOID value) => m_values[name] = value;

    private T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out object value) && value is T typed ? typed : defaultValue;

    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);

    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);

    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);

    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);

    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);

    public ZDOID GetZDOID(string name) => Get(name, ZDOID.None);
}

public class ZDOMan
{
    private static long s_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public static ZDOMan instance { get; private set; }

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => CreateNewZDO(s_sessionID, position, prefabHash);

    /// <summary>A new object created by the given peer: its id carries that peer's id, and that peer owns it.</summary>
    internal ZDO CreateNewZDO(long userID, Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(userID, m_nextUid++), m_prefab = prefabHash };
        zdo.SetPosition(position);
        zdo.SetOwner(userID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id == ZDOID.None ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null)
        {
            m_objectsByID.Remove(zdo.m_uid);
        }
    }

    internal IEnumerable<ZDO> All() => m_objectsByID.Values.ToList();

    /// <summary>Removes the non-persistent objects whose owner is no longer connected, as the server does each while.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveOrphanNonPersistentZDOS()
    {
        HashSet<long> peers = new HashSet<long>(ZNet.instance.GetPeers().Select(p => p.m_uid));
        foreach (ZDO zdo in All())
        {
            if (!zdo.Persistent && zdo.HasOwner() && !peers.Contains(zdo.GetOwner()))
            {
                ZNetScene.instance.DestroyInstanceOf(zdo);
                DestroyZDO(zdo);
            }
        }
    }
}

public interface ISocket
{
    string GetHostName();
}

/// <summary>A peer's connection, named by the peer's id.</summary>
internal class PeerSocket : ISocket
{
    private readonly long m_uid;

    internal PeerSocket(long uid) { m_uid = uid; }

    public string GetHostName() => m_uid.ToString();
}

public class ZNetPeer
{
    public long m_uid;
    public ISocket m_socket;
    public Vector3 m_refPos;
    public ZDOID m_characterID;
    public bool m_ready = true;

    public bool IsReady() => m_ready;
}

public class ZNet : MonoBehaviour
{
    private static readonly DateTime WorldStart = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static ZNet instance { get; private set; }

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    internal readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    internal bool m_isServer = true;
    internal bool m_isAdmin = true;

    /// <summary>The host names of the players the server counts as admins.</summary>
    internal readonly HashSet<string> m_adminList = new HashSet<string>();

    /// <summary>A new world starts in the morning: a third of the way through its first day.</summary>
    private const double WorldStartSeconds = 400.0;

    private float m_startedAt;

    private void Awake()
    {
        instance = this;
        m_startedAt = Time.time;
    }

    private float m_nextOrphanCleanup;

    private void Update()
    {
        ZRoutedRpc.instance?.Update();
        if (Time.time >= m_nextOrphanCleanup)
        {
            // The server removes the temporary objects of peers that have left.
            m_nextOrphanCleanup = Time.time + 5f;
            ZDOMan.instance?.RemoveOrphanNonPersistentZDOS();
        }
        Player local = Player.m_localPlayer;
        ZNetPeer self = GetPeer(ZDOMan.GetSessionID());
        if (self != null && local != null)
        {
            self.m_refPos = local.transform.position;
        }
    }

    public bool IsServer() => m_isServer;

    /// <summary>
    /// Always false in this stub, while the game reports true on a dedicated server.
    /// </summary>
    public bool IsDedicated() => false;

    public bool LocalPlayerIsAdminOrHost() => m_isAdmin;

    /// <summary>
    /// Counts from Unity's Time.time since this object woke. In the game, the server keeps the
    /// world time and sends it to clients.
    /// </summary>
    public DateTime GetTime() => WorldStart.AddSeconds(WorldStartSeconds + Time.time - m_startedAt);

    public double GetTimeSeconds() => GetTime().Ticks / 10000000.0;

    public List<ZNetPeer> GetPeers() => m_peers.ToList();

    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    public List<PlayerInfo> GetPlayerList()
    {
        List<PlayerInfo> list = new List<PlayerInfo>();
        foreach (Player player in Player.GetAllPlayers())
        {
            list.Add(new PlayerInfo { m_name = player.GetPlayerName(), m_characterID = player.GetZDOID() });
        }
        return list;
    }
}

public class ZPackage
{
    /// <summary>
    /// Values are kept as objects rather than serialized to bytes as in the game. Each read must
    /// match the written type exactly or the cast throws, and reading past the end throws too.
    /// </summary>
    private readonly List<object> m_items = new List<object>();
    private int m_read;

    public ZPackage() { }

    internal ZPackage(IEnumerable<object> items) { m_items.AddRange(items); }

    public void Write(int value) => m_items.Add(value);

    public void Write(long value) => m_items.Add(value);

    public void Write(float value) => m_items.Add(value);

    public void Write(bool value) => m_items.Add(value);

    public void Write(string value) => m_items.Add(value);

    public void Write(ZDOID value) => m_items.Add(value);

    public void Write(Vector3 value) => m_items.Add(value);

    public bool ReadBool() => (bool)m_items[m_read++];

    public ZDOID ReadZDOID() => (ZDOID)m_items[m_read++];

    internal ZPackage Copy() => new ZPackage(m_items);
}

/// <summary>Named calls with a sender id: every call made on this peer is delivered to its own handlers.</summary>
internal class RpcTable
{
    private readonly Dictionary<string, Action<long, object[]>> m_handlers = new Dictionary<string, Action<long, object[]>>();

    internal void Add(string name, Action<long, object[]> handler) => m_handlers[name] = handler;

    internal void Deliver(long sender, string name, object[] parameters)
    {
        if (m_handlers.TryGetValue(name, out Action<long, object[]> handler))
        {
            handler(sender, parameters.Select(p => p is ZPackage package ? package.Copy() : p).ToArray());
        }
    }
}

/// <summary>Calls routed to a peer by id: those for this peer or for everybody arrive on the next network update.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    private readonly RpcTable m_table = new RpcTable();
    private readonly List<(long sender, string method, object[] parameters)> m_pending = new List<(long, string, object[])>();

    public static ZRoutedRpc instance { get; private set; }

    public ZRoutedRpc() { instance = this; }

    public void Register(string name, Action<long> f) => m_table.Add(name, (sender, args) => f(sender));

    public void Register<T>(string name, Action<long, T> f) => m_table.Add(name, (sender, args) => f(sender, (T)args[0]));

    /// <summary>This stand-in's own peer is the server.</summary>
    public long GetServerPeerID() => ZDOMan.GetSessionID();

    /// <summary>A call that another peer routed to this one: it arrives on the next network update.</summary>
    internal void Receive(long sender, string methodName, params object[] parameters) => m_pending.Add((sender, methodName, parameters));

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(ZDOMan.GetSessionID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Calls aimed at another single peer are dropped here, while the game sends them over the
        // network. Calls for this peer wait in m_pending until ZNet's next Update, whereas the
        // game handles them as soon as they are invoked.
        if (targetPeerID == Everybody || targetPeerID == ZDOMan.GetSessionID())
        {
            m_pending.Add((ZDOMan.GetSessionID(), methodName, parameters));
        }
    }

    internal void Update()
    {
        List<(long sender, string method, object[] parameters)> pending = m_pending.ToList();
        m_pending.Clear();
        foreach ((long sender, string method, object[] parameters) in pending)
        {
            m_table.Deliver(sender, method, parameters);
        }
    }
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO s_initZDO;

    private readonly RpcTable m_rpcs = new RpcTable();
    private ZDO m_zdo;

    public bool m_persistent = true;

    private void Awake()
    {
        m_zdo = s_initZDO;
        s_initZDO = null;
        if (m_zdo == null && ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy() => ZNetScene.instance?.RemoveInstance(m_zdo, this);

    public ZDO GetZDO() => m_zdo;

    internal void ResetZDO() => m_zdo = null;

    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) != null;

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();

    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());

    public void Register(string name, Action<long> f) => m_rpcs.Add(name, (sender, args) => f(sender));

    public void Register<T>(string name, Action<long, T> f) => m_rpcs.Add(name, (sender, args) => f(sender, (T)args[0]));

    public void Register<T, U>(string name, Action<long, T, U> f) => m_rpcs.Add(name, (sender, args) => f(sender, (T)args[0], (U)args[1]));

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo == null ? 0L : m_zdo.GetOwner(), method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        // Calls for any other peer, such as a ZDO owner elsewhere, are dropped, unlike the game,
        // which sends them over the network.
        if (targetID == ZRoutedRpc.Everybody || targetID == ZDOMan.GetSessionID())
        {
            m_rpcs.Deliver(ZDOMan.GetSessionID(), method, parameters);
        }
    }

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

    /// <summary>How far around the local player objects stay loaded.</summary>
    internal float m_activeArea = 200f;

    /// <summary>
    /// Streams the world around the local player: objects for the ZDOs within the active area are created, and
    /// the objects of the others are unloaded through RemoveObjects; their ZDOs stay.
    /// </summary>
    private void Update()
    {
        Player local = Player.m_localPlayer;
        if (local == null || ZDOMan.instance == null)
        {
            return;
        }
        Vector3 center = local.transform.position;
        List<ZDO> near = new List<ZDO>();
        List<ZDO> distant = new List<ZDO>();
        foreach (ZDO zdo in ZDOMan.instance.All())
        {
            Vector3 offset = zdo.GetPosition() - center;
            offset.y = 0f;
            if (offset.magnitude <= m_activeArea)
            {
                near.Add(zdo);
                if (!m_instances.ContainsKey(zdo))
                {
                    CreateObject(zdo);
                }
            }
        }
        // This stub passes no distant objects, so everything outside m_activeArea is unloaded,
        // while the game also keeps the objects of its distant area loaded.
        RemoveObjects(near, distant);
    }

    /// <summary>Writes where each object that this peer owns stands into its ZDO, as the game syncs transforms.</summary>
    private void LateUpdate()
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances.ToList())
        {
            if (pair.Value != null && pair.Key.IsOwner())
            {
                pair.Key.SetPosition(pair.Value.transform.position);
                pair.Key.SetRotation(pair.Value.transform.rotation);
            }
        }
    }

    internal void AddPrefab(GameObject prefab)
    {
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        if (zdo != null)
        {
            m_instances[zdo] = view;
        }
    }

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (zdo != null && m_instances.TryGetValue(zdo, out ZNetView current) && current == (object)view)
        {
            m_instances.Remove(zdo);
        }
    }

    internal void DestroyInstanceOf(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view))
        {
            m_instances.Remove(zdo);
            Object.Destroy(view.gameObject);
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    /// <summary>Creates the object of a ZDO that has none loaded, with its networked view bound to that ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            return null;
        }
        ZNetView.s_initZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.s_initZDO = null;
        return go;
    }

    /// <summary>Unloads every object whose ZDO is in neither list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        HashSet<ZDO> keep = new HashSet<ZDO>(currentNearObjects.Concat(currentDistantObjects));
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances.ToList())
        {
            if (!keep.Contains(pair.Key) && !(pair.Value != null && pair.Value.transform.root.gameObject == Player.m_localPlayer?.transform.root.gameObject))
            {
                m_instances.Remove(pair.Key);
                if (pair.Value != null)
                {
                    // The view lets go of its ZDO first, so nothing the object does on its way out is saved.
                    pair.Value.ResetZDO();
                    Object.Destroy(pair.Value.gameObject);
                }
            }
        }
    }

}
