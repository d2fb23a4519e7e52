// Stand-in for the game's network (global namespace, as the game has it): objects' data (ZDO),
// packages, the per-connection RPC (ZRpc) and the routed RPC, the session (ZNet) with its peers,
// and the scene's networked objects. One process is one machine: a call addressed to this machine
// runs at once, one addressed to another machine is kept in m_sent where it can be read, and a
// call from another machine is handed in through Receive, which runs the registered handler with
// that sender.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The same number for the same text on every machine and every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID other && Equals(other); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

public static class ZDOVars
{
    public static readonly int s_text = "text".GetStableHashCode();
}

/// <summary>One networked object's data: its owner, where it is, what it is, and its values.</summary>
public sealed class ZDO
{
    private readonly Dictionary<int, string> _strings = new Dictionary<int, string>();
    private long _owner;
    private Vector3 _position;
    private int _prefab;

    public ZDO(ZDOID uid, long owner, Vector3 position, int prefab)
    {
        m_uid = uid;
        _owner = owner;
        _position = position;
        _prefab = prefab;
    }

    public ZDOID m_uid;

    public string GetString(int hash, string defaultValue = "")
    {
        string v;
        return _strings.TryGetValue(hash, out v) ? v : defaultValue;
    }

    public void Set(int hash, string value) { _strings[hash] = value; }
    public long GetOwner() { return _owner; }
    public void SetOwner(long uid) { _owner = uid; }
    public bool IsOwner() { return _owner == ZDOMan.GetSessionID(); }
    public Vector3 GetPosition() { return _position; }
    public int GetPrefab() { return _prefab; }
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    private uint _nextID = 1;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() { return s_sessionID; }

    /// <summary>A new object is owned by the machine that made it.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, _nextID++), s_sessionID, position, prefab);
        _objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        ZDO zdo;
        return _objects.TryGetValue(id, out zdo) ? zdo : null;
    }
}

public sealed class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    /// <summary>A package to read from the start.</summary>
    public ZPackage(byte[] data) : this()
    {
        _writer.Write(data);
        _stream.Position = 0;
    }

    public void Write(int data) { _writer.Write(data); }
    public void Write(string data) { _writer.Write(data); }

    /// <summary>The length, then the bytes.</summary>
    public void Write(byte[] data)
    {
        _writer.Write(data.Length);
        _writer.Write(data);
    }

    public void Write(ZDOID id)
    {
        _writer.Write(id.UserID);
        _writer.Write(id.ID);
    }

    public int ReadInt() { return _reader.ReadInt32(); }
    public string ReadString() { return _reader.ReadString(); }
    public ZDOID ReadZDOID() { return new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32()); }
    public byte[] ReadByteArray() { return _reader.ReadBytes(_reader.ReadInt32()); }
    public byte[] ReadByteArray(int num) { return _reader.ReadBytes(num); }
    public int Size() { return (int)_stream.Length; }
    public int GetPos() { return (int)_stream.Position; }
    public byte[] GetArray() { return _stream.ToArray(); }
}

/// <summary>A call that this machine made to another one.</summary>
public sealed class RpcCall
{
    public long m_target;
    public string m_method;
    public object[] m_parameters;

    /// <summary>Packages are copied to be read from the start, as the other end would get them.</summary>
    internal static object[] Rewound(object[] parameters)
    {
        var copy = (object[])parameters.Clone();
        for (int i = 0; i < copy.Length; i++)
        {
            if (copy[i] is ZPackage pkg) copy[i] = new ZPackage(pkg.GetArray());
        }
        return copy;
    }
}

/// <summary>The RPC of one connection: calls to the machine at the other end, and from it.</summary>
public sealed class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, object[]>> _handlers =
        new Dictionary<string, Action<ZRpc, object[]>>();

    public readonly List<RpcCall> m_sent = new List<RpcCall>();

    public void Register<T>(string method, Action<ZRpc, T> handler)
    {
        _handlers[method] = (rpc, args) => handler(rpc, (T)args[0]);
    }

    public void Invoke(string method, params object[] parameters)
    {
        m_sent.Add(new RpcCall { m_method = method, m_parameters = RpcCall.Rewound(parameters) });
    }

    /// <summary>A call from the machine at the other end; one that nothing registered is dropped.</summary>
    public void Receive(string method, params object[] parameters)
    {
        Action<ZRpc, object[]> handler;
        if (_handlers.TryGetValue(method, out handler)) handler(this, RpcCall.Rewound(parameters));
    }
}

/// <summary>Calls addressed to a machine of the session by its peer id, routed by the server.</summary>
public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly bool _server;
    private readonly Dictionary<string, Action<long, object[]>> _handlers =
        new Dictionary<string, Action<long, object[]>>();

    public readonly List<RpcCall> m_sent = new List<RpcCall>();

    public ZRoutedRpc(bool server) { _server = server; }

    public void Register<T>(string name, Action<long, T> f)
    {
        _handlers[name] = (sender, args) => f(sender, (T)args[0]);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long me = ZDOMan.GetSessionID();
        if (targetPeerID == me) Receive(me, methodName, parameters);
        else m_sent.Add(new RpcCall { m_target = targetPeerID, m_method = methodName, m_parameters = RpcCall.Rewound(parameters) });
    }

    public void Receive(long sender, string methodName, params object[] parameters)
    {
        Action<long, object[]> handler;
        if (_handlers.TryGetValue(methodName, out handler)) handler(sender, RpcCall.Rewound(parameters));
    }

    public long GetServerPeerID()
    {
        if (_server) return ZDOMan.GetSessionID();
        ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        return server != null ? server.m_uid : 0L;
    }
}

public sealed class ZNetPeer
{
    public ZNetPeer(long uid, bool server)
    {
        m_uid = uid;
        m_server = server;
    }

    public long m_uid;
    /// <summary>Whether this peer hosts the session.</summary>
    public bool m_server;
    public ZRpc m_rpc = new ZRpc();
}

/// <summary>The session: made as a server or a client, with the machines connected to it.</summary>
public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>Read when the session starts: whether this machine hosts it.</summary>
    public static bool m_openServer = true;
    private static readonly System.Random SessionIds = new System.Random();

    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    private bool _server;

    private void Awake()
    {
        instance = this;
        _server = m_openServer;
        new ZDOMan(SessionIds.Next(1, int.MaxValue));
        ZRoutedRpc.instance = new ZRoutedRpc(_server);
    }

    /// <summary>The session ends: each connection is closed.</summary>
    private void OnDestroy()
    {
        foreach (ZNetPeer peer in _peers.ToArray()) Disconnect(peer);
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
        if (instance == this) instance = null;
    }

    public bool IsServer() { return _server; }

    // Not inlined: the plug-in patches these, and the JIT must not copy them into their callers.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) { _peers.Add(peer); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer) { _peers.Remove(peer); }

    public List<ZNetPeer> GetPeers() { return _peers; }
    public ZNetPeer GetPeer(long uid) { return _peers.Find(p => p.m_uid == uid); }
    public ZNetPeer GetServerPeer() { return _peers.Find(p => p.m_server); }
}

/// <summary>The prefabs that networked objects are made from, and the loaded objects by id.</summary>
public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> _instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(int hash) { return m_prefabs.Find(p => p != null && p.name.GetStableHashCode() == hash); }
    public GameObject GetPrefab(string name) { return m_prefabs.Find(p => p != null && p.name == name); }

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view;
        return _instances.TryGetValue(id, out view) && view != null ? view.gameObject : null;
    }

    internal void AddInstance(ZDOID id, ZNetView view) { _instances[id] = view; }
    internal void RemoveInstance(ZDOID id) { _instances.Remove(id); }
}

/// <summary>Joins an object to its ZDO: a new object gets a new ZDO, named after its prefab.</summary>
public sealed class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        string prefab = gameObject.name.Replace("(Clone)", "");
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo.m_uid, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo.m_uid);
    }

    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
}
