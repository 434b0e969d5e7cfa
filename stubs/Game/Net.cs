// Stand-in for the game's network layer: ZDO object data, its manager, the session (ZNet) with its
// peers and clock, routed and per-object RPCs, packages and the scene's prefab and instance tables.
// One process is one peer. Calls to this peer or to everybody are delivered at once; calls to
// other peers are recorded in ZRoutedRpc.Sent, and the host delivers calls from other peers with
// ZRoutedRpc.Deliver.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the UTF-16 code units: the same value on every peer and run.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // The result is FNV-1a, not the game's own string hash, so hashes made here do not
            // equal the game's for the same text.
            uint hash = 2166136261;
            foreach (var c in text) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object other) => other is ZDOID id && this == id;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_maxInstances = "MaxInstances".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_rightItemQuality = "RightItemQuality".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_haveSaddle = "HaveSaddle".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
}

public sealed class ZDO
{
    public ZDOID m_uid;
    private int prefab;
    private long owner;
    private Vector3 position;
    private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> vectors = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, ZDOID> ids = new Dictionary<int, ZDOID>();

    public bool Persistent { get; set; }
    public int GetPrefab() => prefab;
    public void SetPrefab(int value) => prefab = value;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner != 0 && owner == ZDOMan.GetSessionID();
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 value) => position = value;

    private static T Get<T>(Dictionary<int, T> values, int key, T fallback) => values.TryGetValue(key, out var value) ? value : fallback;

    public long GetLong(int hash) => GetLong(hash, 0L);
    public long GetLong(int hash, long defaultValue) => Get(longs, hash, defaultValue);
    public int GetInt(int hash) => GetInt(hash, 0);
    public int GetInt(int hash, int defaultValue) => Get(ints, hash, defaultValue);
    public float GetFloat(int hash) => GetFloat(hash, 0f);
    public float GetFloat(int hash, float defaultValue) => Get(floats, hash, defaultValue);
    public bool GetBool(int hash) => GetBool(hash, false);
    public bool GetBool(int hash, bool defaultValue) => ints.TryGetValue(hash, out var value) ? value != 0 : defaultValue;
    public string GetString(int hash) => GetString(hash, "");
    public string GetString(int hash, string defaultValue) => Get(strings, hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(vectors, hash, defaultValue);

    public void Set(int hash, long value) => longs[hash] = value;
    public void Set(int hash, int value) => ints[hash] = value;
    public void Set(int hash, int value, bool okForNotOwner) => ints[hash] = value;
    public void Set(int hash, float value) => floats[hash] = value;
    public void Set(int hash, bool value) => ints[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => strings[hash] = value;
    public void Set(int hash, Vector3 value) => vectors[hash] = value;

    public long GetLong(string name) => GetLong(name.GetStableHashCode());
    public long GetLong(string name, long defaultValue) => GetLong(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue) => GetBool(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => Get(ids, name.GetStableHashCode(), ZDOID.None);

    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => ids[name.GetStableHashCode()] = value;
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance?.m_sessionID ?? 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++) };
        zdo.SetOwner(m_sessionID);
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }

    /// <summary>Another peer's object: its data arrives under the id that peer gave it, with no owner yet.</summary>
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        var zdo = new ZDO { m_uid = uid };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        m_objectsByID.Add(uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id == ZDOID.None ? null : m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null && m_objectsByID.ContainsKey(zdo.m_uid)) HandleDestroyedZDO(zdo.m_uid);
    }

    /// <summary>One process holds every object, so there is no other peer to send to.</summary>
    public void ForceSendZDO(ZDOID id) { }

    /// <summary>A destroyed object leaves the table, and its instance leaves the scene.</summary>
    public void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objectsByID.Remove(uid)) return;
        var instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(uid) : null;
        if (instance) UnityEngine.Object.Destroy(instance);
    }

    /// <summary>
    /// Hands the objects this peer owns far from refPosition back to nobody, and takes unowned
    /// objects near it, as the game does when the player moves between zones.
    /// </summary>
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        foreach (var zdo in m_objectsByID.Values.ToArray())
        {
            var near = (zdo.GetPosition() - refPosition).magnitude <= 64f;
            if (!near && zdo.GetOwner() == uid) zdo.SetOwner(0L);
            else if (near && zdo.GetOwner() == 0L) zdo.SetOwner(uid);
        }
    }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public string m_playerName = "";
}

public sealed class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    public static ZNet instance;
    public bool m_isServer = true;
    public double m_netTime;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() => m_netTime += Time.deltaTime;

    public bool IsServer() => m_isServer;
    public static long GetUID() => ZDOMan.GetSessionID();
    public double GetTimeSeconds() => m_netTime;
    /// <summary>The world clock as a date; its ticks are how times are stored in object data.</summary>
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(peer => peer.m_uid == uid);
    /// <summary>A client's only connection is to the server.</summary>
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();

    /// <summary>Every connected player: the peers with a character, and this peer's own player.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        var players = m_peers.Where(peer => peer.m_characterID != ZDOID.None)
            .Select(peer => new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID }).ToList();
        var local = Player.m_localPlayer;
        if (local && local.m_nview && local.m_nview.IsValid())
            players.Add(new PlayerInfo { m_name = local.GetPlayerName(), m_characterID = local.m_nview.GetZDO().m_uid });
        return players;
    }
}

public sealed class ZPackage
{
    private readonly List<object> values;
    private int position;

    public ZPackage() => values = new List<object>();
    private ZPackage(IEnumerable<object> written) => values = new List<object>(written);

    /// <summary>What a receiver gets: the same values, read from the start.</summary>
    internal ZPackage Copy() => new ZPackage(values);

    public void Write(int value) => values.Add(value);
    public void Write(bool value) => values.Add(value);
    public void Write(float value) => values.Add(value);
    public void Write(long value) => values.Add(value);
    public void Write(string value) => values.Add(value ?? "");
    public void Write(ZDOID value) => values.Add(value);
    public void Write(Vector3 value) => values.Add(value);

    private T Read<T>()
    {
        if (position >= values.Count) throw new System.IO.EndOfStreamException("Read past the end of the package.");
        var value = values[position++];
        // Unlike the game's package, which holds raw bytes and reads a mismatched type from
        // whatever bytes come next, this one keeps each written value as an object and throws when
        // the read type differs.
        return value is T typed ? typed : throw new InvalidCastException($"Read {typeof(T).Name} where {value.GetType().Name} was written.");
    }

    public int ReadInt() => Read<int>();
    public bool ReadBool() => Read<bool>();
    public float ReadSingle() => Read<float>();
    public long ReadLong() => Read<long>();
    public string ReadString() => Read<string>();
    public ZDOID ReadZDOID() => Read<ZDOID>();
    public Vector3 ReadVector3() => Read<Vector3>();
    public int GetPos() => position;
    public int Size() => values.Count;
}

public sealed class ZRoutedRpc
{
    public const long Everybody = 0L;

    public sealed class Call
    {
        public long Sender, Target;
        public ZDOID Object;
        public string Method;
        public object[] Arguments;
    }

    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Delegate> functions = new Dictionary<int, Delegate>();

    /// <summary>Calls this peer sent to other peers, oldest first.</summary>
    public readonly List<Call> Sent = new List<Call>();

    public ZRoutedRpc(bool server) => instance = this;

    public void Register<T>(string name, Action<long, T> function) => functions[name.GetStableHashCode()] = function;
    public void Register<T, U>(string name, Action<long, T, U> function) => functions[name.GetStableHashCode()] = function;
    public void Register<T, U, V>(string name, Action<long, T, U, V> function) => functions[name.GetStableHashCode()] = function;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var self = ZNet.GetUID();
        if (targetPeerID != self)
            Sent.Add(new Call { Sender = self, Target = targetPeerID, Object = targetZDO, Method = methodName, Arguments = Copy(parameters) });
        if (targetPeerID == self || targetPeerID == Everybody) Deliver(self, targetZDO, methodName, parameters);
    }

    /// <summary>Delivers a call from another peer (or this one) to this peer's handlers.</summary>
    public void Deliver(long sender, string methodName, params object[] parameters) =>
        Deliver(sender, ZDOID.None, methodName, parameters);

    public void Deliver(long sender, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var arguments = Copy(parameters);
        if (targetZDO != ZDOID.None)
        {
            var instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(targetZDO) : null;
            var view = instance ? instance.GetComponent<ZNetView>() : null;
            if (view) view.HandleRoutedRPC(sender, methodName, arguments);
            return;
        }
        if (functions.TryGetValue(methodName.GetStableHashCode(), out var function)) Invoke(function, sender, arguments);
    }

    internal static object[] Copy(object[] parameters) =>
        (parameters ?? Array.Empty<object>()).Select(p => p is ZPackage package ? package.Copy() : p).ToArray();

    internal static void Invoke(Delegate function, long sender, object[] arguments)
    {
        try { function.DynamicInvoke(new object[] { sender }.Concat(arguments).ToArray()); }
        catch (TargetInvocationException exception) { ExceptionDispatchInfo.Capture(exception.InnerException).Throw(); }
    }
}

[DefaultExecutionOrder(-100)]
public sealed class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public bool m_persistent;
    /// <summary>Data that arrived from another peer: the next view to wake takes it instead of new data.</summary>
    public static ZDO m_initZDO;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        var prefab = gameObject.name.Replace("(Clone)", "").Trim();
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
        m_initZDO = null;
        m_zdo.Persistent = m_persistent;
        if (ZNetScene.instance) ZNetScene.instance.m_instances[m_zdo.m_uid] = this;
    }

    /// <summary>The owner writes its position to the object data; other peers read it from there.</summary>
    private void LateUpdate()
    {
        if (!IsValid()) return;
        if (m_zdo.IsOwner()) m_zdo.SetPosition(transform.position);
        else transform.position = m_zdo.GetPosition();
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance && ZNetScene.instance.m_instances.TryGetValue(m_zdo.m_uid, out var view) && view == this)
            ZNetScene.instance.m_instances.Remove(m_zdo.m_uid);
    }

    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    /// <summary>Removes the object from the network and the scene.</summary>
    public void Destroy()
    {
        if (IsValid()) ZDOMan.instance.DestroyZDO(m_zdo);
        if (this) UnityEngine.Object.Destroy(gameObject);
    }

    public void Register(string name, Action<long> function) => m_functions[name.GetStableHashCode()] = function;
    public void Register<T>(string name, Action<long, T> function) => m_functions[name.GetStableHashCode()] = function;
    public void Register<T, U>(string name, Action<long, T, U> function) => m_functions[name.GetStableHashCode()] = function;

    /// <summary>Sends to the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(long sender, string method, object[] arguments)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var function)) ZRoutedRpc.Invoke(function, sender, arguments);
    }
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(prefab => prefab && prefab.name.GetStableHashCode() == hash);
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(prefab => prefab && prefab.name == name);
    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out var view) && view ? view.gameObject : null;
}
