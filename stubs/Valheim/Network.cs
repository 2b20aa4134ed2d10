// Stand-in for the game's network layer, run inside one process: ZNet (the session), ZDOMan
// (the object database), ZDO / ZDOID (networked object data), ZNetView (an object's link to its
// ZDO and its RPCs), ZNetScene (prefabs and live instances) and the string hash the game keys
// its data with. Written from what the plug-in and the tests call.
//
// Peers: the local peer id is ZDOMan's session id. A ZDO is owned by the peer that made it
// unless a test calls ZDO.SetOwner with another id (e.g. World.RemotePeerID). ZNetView.InvokeRPC
// runs the handler at once when the local peer owns the object; otherwise the call is queued and
// handled later "on the owner's peer" (ZNetView.DeliverQueuedRPCs, also run by ZNet every frame),
// with the session id set to the owner for the duration of the call.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A deterministic 32-bit hash (FNV-1a over the UTF-16 code units); the same in
    /// every run, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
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

/// <summary>Identifies a ZDO: the peer that created it and a running number.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>The data of one networked object: prefab, position, owner and keyed values.</summary>
public class ZDO
{
    public ZDOID m_uid;

    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    internal bool m_destroyed;

    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();

    public ZDO(ZDOID uid, Vector3 position, int prefab, long owner)
    {
        m_uid = uid;
        m_position = position;
        m_prefab = prefab;
        m_owner = owner;
    }

    public bool IsValid() => !m_destroyed;

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, ZDOID value) => m_zdoids[hash] = value;
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(int hash) => m_zdoids.TryGetValue(hash, out ZDOID v) ? v : ZDOID.None;
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab + " owner " + m_owner;
}

/// <summary>All ZDOs of the session, keyed by id. The session id is the local peer id.</summary>
public class ZDOMan
{
    private static ZDOMan s_instance;
    public static ZDOMan instance => s_instance;

    /// <summary>The local peer id. Changed for the time of a delivered RPC to the owner's id.</summary>
    public long m_sessionID;

    /// <summary>Raised when a ZDO is destroyed (not when its object is only unloaded).</summary>
    public Action<ZDO> m_onZDODestroyed;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        s_instance = this;
    }

    public static long GetSessionID() => s_instance != null ? s_instance.m_sessionID : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash, m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || zdo.m_destroyed) return;
        zdo.m_destroyed = true;
        m_objectsByID.Remove(zdo.m_uid);
        m_onZDODestroyed?.Invoke(zdo);
    }

    internal static void Clear() => s_instance = null;
}

/// <summary>The session object. A server unless started as a client.</summary>
public class ZNet : Singleton<ZNet>
{
    public bool m_isServer = true;
    public bool m_isDedicated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Debug.Log("ZNet started (" + (m_isServer ? (m_isDedicated ? "dedicated server" : "player-hosted server") : "client") + ", peer " + ZDOMan.GetSessionID() + ")");
    }

    private void Update()
    {
        ZNetView.DeliverQueuedRPCs();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        Debug.Log("ZNet shut down");
    }

    public bool IsServer() => m_isServer;
}

/// <summary>An object's link to its ZDO, and the RPCs registered on it.</summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>While set, the next ZNetView to wake adopts this ZDO instead of making one
    /// (ZNetScene.CreateObject uses it to re-create an object after a reload).</summary>
    public static ZDO m_initZDO;

    private struct PendingRPC
    {
        public ZNetView View;
        public long Sender;
        public string Method;
        public object[] Args;
    }

    private static readonly List<PendingRPC> s_pending = new List<PendingRPC>();

    private ZDO m_zdo;
    private bool m_initialized;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    protected void Awake()
    {
        Init();
    }

    private void Init()
    {
        if (m_initialized || !gameObject.activeInHierarchy) return;
        m_initialized = true;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null && ZNetScene.instance != null)
            ZNetScene.instance.AddInstance(m_zdo, this);
    }

    /// <summary>The object's name without the "(Clone)" that Instantiate adds.</summary>
    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public ZDO GetZDO()
    {
        Init();
        return m_zdo;
    }

    public bool IsValid() => GetZDO() != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    // The position is kept in the ZDO like the game's transform sync does.
    private void LateUpdate()
    {
        if (m_zdo != null && m_zdo.IsValid() && m_zdo.IsOwner())
        {
            m_zdo.SetPosition(transform.position);
            m_zdo.SetRotation(transform.rotation);
        }
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    /// <summary>Sends an RPC to the object's owner: handled now when that is the local peer,
    /// queued for the owner's peer otherwise.</summary>
    public void InvokeRPC(string method, params object[] args)
    {
        if (!IsValid()) return;
        long sender = ZDOMan.GetSessionID();
        if (m_zdo.IsOwner())
        {
            HandleRPC(sender, method, args);
            return;
        }
        // Arguments cross the wire as copies.
        object[] copy = new object[args.Length];
        for (int i = 0; i < args.Length; i++)
            copy[i] = args[i] is HitData hit ? hit.Clone() : args[i];
        s_pending.Add(new PendingRPC { View = this, Sender = sender, Method = method, Args = copy });
    }

    /// <summary>The number of RPCs waiting for their owner's peer.</summary>
    public static int QueuedRPCCount => s_pending.Count;

    /// <summary>Handles every queued RPC as its object's owner peer would, with the session id set
    /// to that owner while the handler runs. Returns how many were handled.</summary>
    public static int DeliverQueuedRPCs()
    {
        int handled = 0;
        while (s_pending.Count > 0)
        {
            PendingRPC call = s_pending[0];
            s_pending.RemoveAt(0);
            if (call.View == null || !call.View.IsValid()) continue;
            ZDOMan man = ZDOMan.instance;
            long saved = man.m_sessionID;
            man.m_sessionID = call.View.m_zdo.GetOwner();
            try
            {
                call.View.HandleRPC(call.Sender, call.Method, call.Args);
            }
            finally
            {
                man.m_sessionID = saved;
            }
            handled++;
        }
        return handled;
    }

    internal static void ClearQueuedRPCs() => s_pending.Clear();

    private void HandleRPC(long sender, string method, object[] args)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f))
        {
            Debug.LogWarning("ZNetView " + name + ": no RPC handler " + method);
            return;
        }
        object[] callArgs = new object[args.Length + 1];
        callArgs[0] = sender;
        Array.Copy(args, 0, callArgs, 1, args.Length);
        try
        {
            f.DynamicInvoke(callArgs);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }

    /// <summary>Destroys the object and its ZDO (raising ZDOMan.m_onZDODestroyed).</summary>
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    internal void ResetZDO()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
        m_zdo = null;
    }

    // An object destroyed without ZNetView.Destroy (e.g. unloaded) leaves its ZDO in place.
    protected void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }
}

/// <summary>Named prefabs and the live instance of each ZDO.</summary>
public class ZNetScene : Singleton<ZNetScene>
{
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    /// <summary>Adds a prefab under its name's hash (the world's content, Jotunn's prefabs).</summary>
    internal void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && (current == view || current == null))
            m_instances.Remove(zdo);
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null)
            return view;
        return null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    /// <summary>Removes a networked object: its ZDO is destroyed when the local peer owns it,
    /// the object at the end of the frame.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null)
        {
            ZDO zdo = view.GetZDO();
            if (zdo != null)
            {
                zdo.SetPosition(go.transform.position);
                view.ResetZDO();
                if (zdo.IsOwner() && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Re-creates the object of a ZDO that is already there (as after a reload): the
    /// prefab is instantiated at the ZDO's position and its ZNetView adopts the ZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        try
        {
            return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.m_initZDO = null;
        }
    }
}
