// Stand-in for the game's networking: sessions (ZNet), routed RPCs, packages, ZDOs and the scene of networked
// objects. Every game's ZDOMan reads and writes the same records on the wire, so replication is instant.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0, 0);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    internal (long, uint) Key => (UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => $"{UserID}:{ID}";
}

/// <summary>
/// The keys are plain strings here, while the game's ZDOVars holds stable hash codes of the names.
/// </summary>
public static class ZDOVars
{
    public static readonly string s_playerID = "playerID";
    public static readonly string s_dead = "dead";
    public static readonly string s_hairColor = "hairColor";
}

public sealed class ZDO
{
    public readonly ZDOID m_uid;
    private readonly Wire.Record record;

    internal ZDO(ZDOID id, Wire.Record record)
    {
        m_uid = id;
        this.record = record;
    }

    internal string Prefab => record.Prefab;
    private T Get<T>(string name, T defaultValue) => record.Values.TryGetValue(name, out var value) && value is T t ? t : defaultValue;
    public void Set(string name, bool value) => record.Values[name] = value;
    public void Set(string name, long value) => record.Values[name] = value;
    public void Set(string name, int value) => record.Values[name] = value;
    public void Set(string name, string value) => record.Values[name] = value;
    public void Set(string name, Vector3 value) => record.Values[name] = new System.Numerics.Vector3(value.x, value.y, value.z);
    public void Set(string name, ZDOID value) => record.Values[name] = value.Key;
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);

    public Vector3 GetVec3(string name, Vector3 defaultValue)
    {
        var v = Get(name, new System.Numerics.Vector3(defaultValue.x, defaultValue.y, defaultValue.z));
        return new Vector3(v.X, v.Y, v.Z);
    }

    public ZDOID GetZDOID(string name)
    {
        var (user, id) = Get(name, ZDOID.None.Key);
        return new ZDOID(user, id);
    }

    public Vector3 GetPosition() => new Vector3(record.Position.X, record.Position.Y, record.Position.Z);
    public void SetPosition(Vector3 position) => record.Position = new System.Numerics.Vector3(position.x, position.y, position.z);
    public long GetOwner() => record.Owner;
    public bool IsOwner() => ZDOMan.instance != null && record.Owner == ZDOMan.instance.m_sessionID;
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    internal readonly long m_sessionID;
    private uint next;

    internal ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
    }

    public ZDO GetZDO(ZDOID id) => Wire.Net.Records.TryGetValue(id.Key, out var record) ? new ZDO(id, record) : null;

    internal ZDO CreateNewZDO(Vector3 position, string prefab)
    {
        var id = new ZDOID(m_sessionID, ++next);
        var record = new Wire.Record { Owner = m_sessionID, Prefab = prefab };
        Wire.Net.Records[id.Key] = record;
        var zdo = new ZDO(id, record);
        zdo.SetPosition(position);
        return zdo;
    }

    internal void DestroyZDO(ZDO zdo) => Wire.Net.Records.Remove(zdo.m_uid.Key);
}

public sealed class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(Array.Empty<byte>())
    {
    }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public byte[] GetArray() => stream.ToArray();
    public void SetPos(int pos) => stream.Position = pos;
    public void Write(int data) => writer.Write(data);
    public void Write(float data) => writer.Write(data);
    public void Write(double data) => writer.Write(data);
    public void Write(string data) => writer.Write(data);

    public void Write(ZDOID id)
    {
        writer.Write(id.UserID);
        writer.Write(id.ID);
    }

    public void Write(Vector3 v)
    {
        writer.Write(v.x);
        writer.Write(v.y);
        writer.Write(v.z);
    }

    public int ReadInt() => reader.ReadInt32();
    public float ReadSingle() => reader.ReadSingle();
    public double ReadDouble() => reader.ReadDouble();
    public string ReadString() => reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly long m_id;
    private readonly Dictionary<string, Action<long, ZPackage>> functions = new Dictionary<string, Action<long, ZPackage>>();

    internal ZRoutedRpc(long id)
    {
        m_id = id;
    }

    /// <summary>
    /// The package itself is cast to T, so only a ZPackage handler works. Other types throw when
    /// called and Deliver logs the error, while the game deserializes typed parameters.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) => functions[name] = (sender, package) => f(sender, (T)(object)package);

    // Queues the package's bytes on the wire; target 0 means everybody, the sender included.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, ZPackage package)
    {
        // Only one package is taken, while the game's method accepts any list of parameters.
        var data = package.GetArray();
        foreach (var peer in Wire.Net.Peers.Where(p => targetPeerID == 0 || p == targetPeerID))
            Wire.Net.Queue.Add(new Wire.Rpc(m_id, peer, methodName, data));
    }

    private long GetServerPeerID() => Wire.Net.Server;

    // Runs the calls that reached this peer since its last frame.
    internal void Deliver()
    {
        var mine = Wire.Net.Queue.Where(r => r.To == m_id).ToArray();
        Wire.Net.Queue.RemoveAll(r => r.To == m_id);
        foreach (var rpc in mine)
            if (functions.TryGetValue(rpc.Method, out var f))
            {
                try
                {
                    f(rpc.From, new ZPackage(rpc.Data));
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
    }
}

public sealed class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected
    }

    public static ZNet instance;
    internal bool m_isServer;
    internal long m_uid;
    private Vector3 m_referencePosition;

    private void Awake()
    {
        instance = this;
        m_uid = Wire.Net.NewId();
        Wire.Net.Peers.Add(m_uid);
        if (m_isServer) Wire.Net.Server = m_uid;
        ZDOMan.instance = new ZDOMan(m_uid);
        ZRoutedRpc.instance = new ZRoutedRpc(m_uid);
    }

    // Leaving drops this peer's characters; the rest of what it owned passes to the server, which keeps the world.
    private void OnDestroy()
    {
        foreach (var pair in Wire.Net.Records.Where(r => r.Value.Owner == m_uid).ToArray())
            if (pair.Value.Prefab == "Player" || m_isServer) Wire.Net.Records.Remove(pair.Key);
            else pair.Value.Owner = Wire.Net.Server;
        Wire.Net.Peers.Remove(m_uid);
        Wire.Net.Queue.RemoveAll(r => r.To == m_uid);
        if (instance == this) instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    public bool IsServer() => m_isServer;
    public double GetTimeSeconds() => Wire.Clock.Now;
    public static ConnectionStatus GetConnectionStatus() => instance ? ConnectionStatus.Connected : ConnectionStatus.None;
    /// <summary>
    /// The position is stored but nothing in this stub reads it, while the game loads the areas
    /// around it.
    /// </summary>
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;
}

public sealed class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    public string m_prefabName = "";
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = m_initZDO ?? ZDOMan.instance?.CreateNewZDO(transform.position, m_prefabName);
        m_initZDO = null;
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.m_instances[m_zdo.m_uid] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance && ZNetScene.instance.m_instances.TryGetValue(m_zdo.m_uid, out var view) && view == this)
            ZNetScene.instance.m_instances.Remove(m_zdo.m_uid);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        foreach (var view in m_instances.Values.ToArray()) if (view) UnityEngine.Object.Destroy(view.gameObject);
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out var view) && view ? view.gameObject : null;

    // There is no terrain to load, so every area is ready.
    public bool IsAreaReady(Vector3 point) => true;

    public void Destroy(GameObject go)
    {
        var zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null) ZDOMan.instance.DestroyZDO(zdo);
        UnityEngine.Object.Destroy(go);
    }

    // Makes local instances of the records that have none here, moves the ones others own, writes the positions of
    // the ones owned here, and drops those whose record is gone.
    private void Update()
    {
        // Every record gets an instance whatever its distance, while the game keeps objects only
        // in the areas near the reference position.
        foreach (var pair in Wire.Net.Records.ToArray())
        {
            var id = new ZDOID(pair.Key.user, pair.Key.id);
            var record = pair.Value;
            if (!m_instances.TryGetValue(id, out var view) || !view)
            {
                var prefab = GetPrefab(record.Prefab);
                if (!prefab) continue;
                ZNetView.m_initZDO = new ZDO(id, record);
                Instantiate(prefab, new Vector3(record.Position.X, record.Position.Y, record.Position.Z), Quaternion.identity);
            }
            else if (view.IsOwner()) view.GetZDO().SetPosition(view.transform.position);
            else view.transform.position = view.GetZDO().GetPosition();
        }
        foreach (var pair in m_instances.ToArray())
            if (!Wire.Net.Records.ContainsKey(pair.Key.Key))
            {
                m_instances.Remove(pair.Key);
                if (pair.Value) UnityEngine.Object.Destroy(pair.Value.gameObject);
            }
    }
}
