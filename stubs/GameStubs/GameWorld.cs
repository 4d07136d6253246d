// Stand-in for the game's world, weather, network and console classes: plain holders with the
// behaviour the mod relies on, so it builds and runs here. Members marked OWN belong to the stand-in
// (the host and tests drive the world through them).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class EnvSetup
{
    public string m_name = "";
    public bool m_default, m_isWet, m_isCold, m_isColdAtNight, m_isFreezing, m_isFreezingAtNight, m_alwaysDark;
    public Color m_ambColorDay, m_ambColorNight;
    public Color m_fogColorDay, m_fogColorEvening, m_fogColorMorning, m_fogColorNight;
    public Color m_fogColorSunDay, m_fogColorSunEvening, m_fogColorSunMorning, m_fogColorSunNight;
    public Color m_sunColorDay, m_sunColorEvening, m_sunColorMorning, m_sunColorNight;
    public float m_fogDensityDay, m_fogDensityEvening, m_fogDensityMorning, m_fogDensityNight;
    public float m_cloudOpacityDay, m_cloudOpacityEvening, m_cloudOpacityMorning, m_cloudOpacityNight;
    public float m_auroraIntensityDay, m_auroraIntensityEvening, m_auroraIntensityMorning, m_auroraIntensityNight;
    public float m_lightIntensityDay, m_lightIntensityNight;
    public float m_windMin, m_windMax, m_rainCloudAlpha, m_snowBuildup, m_ambientVol;
    public string m_ambientList = "";
    public AudioClip m_ambientLoop;
    public GameObject m_envObject;
    public GameObject[] m_psystems;

    public EnvSetup Clone()
    {
        return (EnvSetup)MemberwiseClone();
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public Light m_dirLight;
    public int m_day;                              // OWN: the world's day
    public string m_worldEnvironment = "Clear";    // OWN: the world's own weather when nothing overrides it
    public Vector3 m_windDir = new Vector3(0f, 0f, 1f); // OWN
    private EnvSetup m_currentEnv;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Each frame the override (which the mod patches) picks the environment, else the world's own.
    private void Update()
    {
        string wanted = GetEnvironmentOverride();
        EnvSetup next = Find(wanted) ?? Find(m_worldEnvironment);
        if (next == null || next == m_currentEnv) return;
        if (m_currentEnv != null) GameOut.Print("[EnvMan] environment: " + m_currentEnv.m_name + " -> " + next.m_name);
        m_currentEnv = next;
    }

    private EnvSetup Find(string name)
    {
        return name == null ? null : m_environments.FirstOrDefault(e => e != null && e.m_name == name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetEnvironmentOverride()
    {
        return null;
    }

    public void AppendEnvironment(EnvSetup env) => m_environments.Add(env);
    public int GetDay() => m_day;
    public Vector3 GetWindDir() => m_windDir;
    /// <summary>
    /// This is a fixed average of the current environment's wind range, unlike the game, where wind
    /// intensity changes over time within that range.
    /// </summary>
    public float GetWindIntensity() => m_currentEnv == null ? 0f : (m_currentEnv.m_windMin + m_currentEnv.m_windMax) * 0.5f;

    private static EnvSetup Current => instance != null ? instance.m_currentEnv : null;
    public static bool IsWet() => Current != null && Current.m_isWet;
    /// <summary>
    /// Night here means only an always-dark environment. The game decides night from the time of
    /// day, and this stub has no day cycle.
    /// </summary>
    public static bool IsNight() => Current != null && Current.m_alwaysDark;
    public static bool IsCold() => Current != null && (Current.m_isCold || (Current.m_isColdAtNight && IsNight()));
    public static bool IsFreezing() => Current != null && (Current.m_isFreezing || (Current.m_isFreezingAtNight && IsNight()));
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 128,
        Mistlands = 256
    }
}

// The whole world is one biome on flat ground; the host sets both.
public class WorldGenerator
{
    public static WorldGenerator instance;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows; // OWN
    public float m_height = 32f;                               // OWN

    public WorldGenerator()
    {
        instance = this;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => m_biome;
    public float GetHeight(Vector3 point) => m_height;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p) : p.y;
        return WorldGenerator.instance != null;
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void SetPos(int pos)
    {
        m_writer.Flush();
        m_stream.Position = pos;
    }

    public int GetPos() => (int)m_stream.Position;
    public int Size() => (int)m_stream.Length;
}

public interface ISocket
{
    string GetHostName();
}

// OWN: a connection over a loopback TCP socket. A call is framed as the method name, then the length and
// bytes of its arguments; one background thread reads the calls and posts them to the frame loop.
public class TcpSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly BinaryWriter m_writer;
    public string m_hostName = "";

    public TcpSocket(TcpClient client)
    {
        m_client = client;
        m_writer = new BinaryWriter(client.GetStream());
    }

    public string GetHostName() => m_hostName;

    public void Send(string method, byte[] payload)
    {
        try
        {
            m_writer.Write(method);
            m_writer.Write(payload.Length);
            m_writer.Write(payload);
            m_writer.Flush();
        }
        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) { } // the reader sees the close
    }

    // Reads calls until the connection closes, then posts "Disconnect" (with an empty package argument).
    public void Start(ZRpc rpc)
    {
        rpc.Send = Send;
        var reader = new BinaryReader(m_client.GetStream());
        new Thread(() =>
        {
            try
            {
                while (true) rpc.Post(reader.ReadString(), reader.ReadBytes(reader.ReadInt32()));
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) { }
            rpc.Post("Disconnect", new byte[4]);
        }) { IsBackground = true }.Start();
    }

    public void Close() => m_client.Close();
}

// One end of a connection. Invoke encodes the arguments in a ZPackage and hands the call to the OWN
// Send sink (the TcpSocket); Receive decodes a call and runs its handler.
public class ZRpc
{
    private static readonly ConcurrentQueue<(ZRpc rpc, string method, byte[] payload)> s_posted = new ConcurrentQueue<(ZRpc, string, byte[])>();
    private readonly ISocket m_socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();
    public Action<string, byte[]> Send; // OWN

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket() => m_socket;

    public void Register<T>(string name, Action<ZRpc, T> f)
    {
        m_functions[name] = (rpc, pkg) => f(rpc, (T)Read(pkg, typeof(T)));
    }

    public void Unregister(string name) => m_functions.Remove(name);

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (object arg in parameters)
        {
            switch (arg)
            {
                case ZPackage p: pkg.Write(p); break;
                case string s: pkg.Write(s); break;
                case int i: pkg.Write(i); break;
                case bool b: pkg.Write(b); break;
                case float f: pkg.Write(f); break;
                case long l: pkg.Write(l); break;
                default: throw new NotSupportedException("ZRpc argument " + arg?.GetType());
            }
        }
        Send?.Invoke(method, pkg.GetArray());
    }

    // OWN: decodes a call that arrived and runs its handler now (unknown methods are dropped).
    public void Receive(string method, byte[] payload)
    {
        if (m_functions.TryGetValue(method, out var f)) f(this, new ZPackage(payload));
    }

    // OWN: queues a call that arrived; ZNet's next Update runs it (any thread may post).
    public void Post(string method, byte[] payload) => s_posted.Enqueue((this, method, payload));

    // OWN: runs the calls posted before this frame.
    public static void RunPosted()
    {
        for (int n = s_posted.Count; n > 0 && s_posted.TryDequeue(out var call); n--) call.rpc.Receive(call.method, call.payload);
    }

    public static void ClearPosted() => s_posted.Clear(); // OWN

    private static object Read(ZPackage pkg, Type type)
    {
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(long)) return pkg.ReadLong();
        throw new NotSupportedException("ZRpc argument " + type);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDO m_characterZDO;    // OWN: the peer's player, as the other machine reports it
    public bool m_ready = true;   // OWN

    public ZNetPeer(ZRpc rpc)
    {
        m_rpc = rpc;
        m_socket = rpc.GetSocket();
    }

    public bool IsReady() => m_ready;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;                              // OWN
    public bool m_isDedicated;                                  // OWN
    public long m_worldUID = 1;                                 // OWN
    public long m_uid;                                          // OWN: this machine's id (owner of its ZDOs)
    public double m_timeOffset;                                 // OWN: added to Time.time
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();       // OWN: on a client, the server's peer
    public List<string> m_adminList = new List<string>();       // OWN: host names the server treats as admins

    private TcpListener m_listener;                             // OWN
    private readonly List<TcpSocket> m_sockets = new List<TcpSocket>();

    private void Awake()
    {
        instance = this;
        m_uid = new System.Random().Next(1, int.MaxValue);
    }

    private void Update()
    {
        while (m_listener != null && m_listener.Pending()) Open(m_listener.AcceptTcpClient(), "");
        ZRpc.RunPosted();
    }

    private void OnDestroy()
    {
        m_peers.Clear();
        m_listener?.Stop();
        foreach (TcpSocket socket in m_sockets) socket.Close();
        if (instance != this) return;
        instance = null;
        ZRpc.ClearPosted();
    }

    // OWN: the server listens on 127.0.0.1:port; a client becomes a peer once its PeerInfo passes the join check.
    public void StartServer(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
    }

    // OWN: the client joins a server: it sends its PeerInfo (player name, uid, position, plug-ins) at once.
    public void Connect(string host, int port)
    {
        ZRpc rpc = Open(new TcpClient(host, port), host + ":" + port);
        rpc.Register<string>("Error", (r, error) => GameOut.Print("[ZNet] refused by the server: " + error));
        m_peers.Add(new ZNetPeer(rpc) { m_ready = false });
        rpc.Invoke("PeerInfo", PeerInfo());
    }

    private ZRpc Open(TcpClient client, string hostName)
    {
        var socket = new TcpSocket(client) { m_hostName = hostName };
        var rpc = new ZRpc(socket);
        rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        rpc.Register<ZPackage>("Disconnect", (r, p) => Disconnect(r));
        m_sockets.Add(socket);
        socket.Start(rpc);
        return rpc;
    }

    private ZPackage PeerInfo()
    {
        var p = new ZPackage();
        Player player = Player.m_localPlayer;
        p.Write(player != null ? player.name : "");
        p.Write(m_uid);
        p.Write(player != null ? player.transform.position : Vector3.zero);
        p.Write(Jotunn.Utils.ModCompatibility.GetModList());
        return p;
    }

    // The other machine's PeerInfo: on the server, Jotunn's join check, then the client becomes a peer with
    // its player's ZDO and gets the server's PeerInfo back; on a client, the server's answer.
    private void RPC_PeerInfo(ZRpc rpc, ZPackage p)
    {
        string name = p.ReadString();
        long uid = p.ReadLong();
        var zdo = new ZDO { m_owner = uid };
        zdo.SetPosition(p.ReadVector3());
        ZPackage mods = p.ReadPackage();
        var socket = (TcpSocket)rpc.GetSocket();
        if (!m_isServer)
        {
            ZNetPeer server = m_peers.Find(x => x.m_rpc == rpc);
            if (server == null) return;
            server.m_uid = uid;
            server.m_playerName = name;
            server.m_characterZDO = zdo;
            server.m_ready = true;
            GameOut.Print("[ZNet] joined the server of " + name + " at " + socket.GetHostName());
            return;
        }
        if (m_peers.Exists(x => x.m_rpc == rpc)) return;
        string error = Jotunn.Utils.ModCompatibility.Check(mods);
        if (error != null)
        {
            rpc.Invoke("Error", error);
            GameOut.Print("[ZNet] refused " + name + ": " + error);
            socket.Close();
            return;
        }
        socket.m_hostName = name;
        m_peers.Add(new ZNetPeer(rpc) { m_uid = uid, m_playerName = name, m_characterZDO = zdo });
        rpc.Invoke("PeerInfo", PeerInfo());
        GameOut.Print("[ZNet] " + name + " joined");
    }

    private void Disconnect(ZRpc rpc)
    {
        ((TcpSocket)rpc.GetSocket()).Close();
        m_sockets.Remove((TcpSocket)rpc.GetSocket());
        ZNetPeer peer = m_peers.Find(x => x.m_rpc == rpc);
        if (peer == null) return;
        m_peers.Remove(peer);
        GameOut.Print(m_isServer ? "[ZNet] " + peer.m_playerName + " left" : "[ZNet] disconnected from the server");
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public long GetWorldUID() => m_worldUID;
    public long GetUID() => m_uid;
    public double GetTimeSeconds() => Time.time + m_timeOffset;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZRpc GetServerRPC() => !m_isServer && m_peers.Count > 0 ? m_peers[0].m_rpc : null;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    // The local player's ZDO and those of the peers' players.
    public List<ZDO> GetAllCharacterZDOS()
    {
        var list = new List<ZDO>();
        ZNetView view = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<ZNetView>() : null;
        if (view != null && view.IsValid()) list.Add(view.GetZDO());
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_characterZDO != null) list.Add(peer.m_characterZDO);
        return list;
    }
}

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    internal ZNetView m_view;   // the view it describes; its position follows the view's object
    private Vector3 m_position;
    public long m_owner;        // OWN: uid of the machine that owns it

    public Vector3 GetPosition() => m_view != null ? m_view.transform.position : m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;

    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public long GetLong(int hash, long defaultValue = 0L) => m_values.TryGetValue(hash, out var v) && v is long x ? x : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_values.TryGetValue(hash, out var v) && v is float x ? x : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_values.TryGetValue(hash, out var v) && v is int x ? x : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_values.TryGetValue(hash, out var v) && v is string x ? x : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
}

// Gives its object a ZDO owned by the machine that creates it (create ZNet first).
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO { m_view = this, m_owner = ZNet.instance != null ? ZNet.instance.GetUID() : 0L };
    }

    private void OnDestroy()
    {
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && ZNet.instance != null && m_zdo.m_owner == ZNet.instance.GetUID();
}

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, Action<string[]>> commands = new Dictionary<string, Action<string[]>>(); // OWN

    // OWN: runs a typed line: the first word names the command, the rest are its arguments.
    public void TryRunCommand(string line)
    {
        string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (commands.TryGetValue(words[0].ToLowerInvariant(), out var handler)) handler(words.Skip(1).ToArray());
        else AddString("Unknown command: " + words[0]);
    }

    public void AddString(string text)
    {
        // Text is printed through GameOut here instead of being added to the in-game console's
        // output.
        GameOut.Print(text);
    }
}

public class Console : Terminal
{
    public static Console instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount, Sprite icon, bool flag1, bool flag2)
    {
        // This only prints the text. Message type, amount, icon and both flags are ignored, and
        // nothing is shown on screen, unlike the game's HUD message.
        GameOut.Print("[Message] " + text);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public List<RectTransform> m_statusEffects = new List<RectTransform>();
    private readonly List<StatusEffect> m_hudEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_hudEffects.Clear();
        player.GetSEMan().GetHUDStatusEffects(m_hudEffects);
        UpdateStatusEffects(m_hudEffects);
    }

    // One widget per shown effect, named after it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        while (m_statusEffects.Count > statusEffects.Count)
        {
            Destroy(m_statusEffects[m_statusEffects.Count - 1].gameObject);
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
        }
        while (m_statusEffects.Count < statusEffects.Count)
        {
            var widget = new GameObject("StatusEffect", typeof(RectTransform)).GetComponent<RectTransform>();
            widget.SetParent(transform, false);
            m_statusEffects.Add(widget);
        }
        // Widgets only get the effect's name here. The game's HUD also sets each effect's icon,
        // text and remaining time.
        for (int i = 0; i < statusEffects.Count; i++)
            m_statusEffects[i].gameObject.name = statusEffects[i] != null ? statusEffects[i].name : "StatusEffect";
    }
}
