// Stand-in for the game the mod runs in: the session start, the raven, the player, the network
// session with its routed RPCs, and the text input, each with only the behaviour the mod relies on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    // The session starts here; not inlined, so the mod's patch on it runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class TextInput
{
    /// <summary>Whether the game's own chat input is open.</summary>
    public static bool m_chatOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() { return m_chatOpen; }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public string m_name;

    public string GetPlayerName() { return m_name; }
}

/// <summary>
/// The raven takes the first waiting text of its kind, spawns with its "!" shown, flies in for a
/// moment and lands; landed, it chatters from its topic lists, and talked to, it says its text.
/// With no text left it leaves.
/// </summary>
public class Raven : MonoBehaviour
{
    public class RavenText
    {
        public string m_key, m_topic, m_label, m_text;
        public bool m_munin;
    }

    private const float FlySeconds = 2f;
    private static readonly System.Random Rng = new System.Random();
    public static readonly List<RavenText> m_tempTexts = new List<RavenText>();

    public RavenText m_currentText;
    public bool m_isMunin;
    public GameObject m_visual = new GameObject();
    public GameObject m_exclamation = new GameObject();
    public List<string> m_randomTexts, m_randomTextsImportant;
    /// <summary>What the raven says now, for the host to show.</summary>
    public string m_said;
    private float m_landTime;

    private void Awake()
    {
        m_visual.SetActive(false);
        m_exclamation.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_currentText = m_tempTexts.Find(t => t.m_munin == m_isMunin);
        if (m_currentText == null)
        {
            m_visual.SetActive(false);
            m_exclamation.SetActive(false);
            m_said = null;
            return;
        }
        if (!IsSpawned())
        {
            m_visual.SetActive(true);
            m_exclamation.SetActive(true);
            m_landTime = Time.time + FlySeconds;
        }
        // A line is kept while it is still in the list, so the chatter changes only with the list.
        if (!IsFlying() && m_randomTexts != null && m_randomTexts.Count > 0 && !m_randomTexts.Contains(m_said))
            m_said = m_randomTexts[Rng.Next(m_randomTexts.Count)];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Talk()
    {
        if (m_currentText != null)
            m_said = m_currentText.m_text;
    }

    public void OnDestroy() { }

    public bool IsSpawned() { return m_visual.activeSelf; }

    public bool IsFlying() { return IsSpawned() && Time.time < m_landTime; }
}

public struct ZDOID
{
    public long UserID;

    public ZDOID(long userID) { UserID = userID; }
}

public static class ZDOMan
{
    /// <summary>This machine's id in the session.</summary>
    public static long m_sessionID;

    public static long GetSessionID() { return m_sessionID; }
}

public interface ISocket
{
    string GetHostName();
}

/// <summary>A connection known by the remote machine's host name, the id adminlist.txt uses.</summary>
public class HostSocket : ISocket
{
    private readonly string _hostName;

    public HostSocket(string hostName) { _hostName = hostName; }

    public string GetHostName() { return _hostName; }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ISocket m_socket;
    public ZDOID m_characterID;
}

public class ZNet
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    public static ZNet instance;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>The host names in adminlist.txt.</summary>
    public readonly List<string> m_adminList = new List<string>();
    private readonly bool m_isServer;

    public ZNet(bool isServer) { m_isServer = isServer; }

    public bool IsServer() { return m_isServer; }

    public bool IsAdmin(string hostName) { return m_adminList.Contains(hostName); }

    public ZNetPeer GetPeer(long uid) { return m_peers.Find(p => p.m_uid == uid); }

    /// <summary>Everyone in the session: this machine's player first, then the peers.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (Player.m_localPlayer != null)
            list.Add(new PlayerInfo { m_name = Player.m_localPlayer.GetPlayerName(), m_characterID = new ZDOID(ZDOMan.GetSessionID()) });
        foreach (var peer in m_peers)
            list.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID });
        return list;
    }
}

/// <summary>An RPC's arguments in binary, read back in the order they were written.</summary>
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
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(long value) { m_writer.Write(value); }
    public void Write(bool value) { m_writer.Write(value); }
    public void Write(int value) { m_writer.Write(value); }
    public void Write(string value) { m_writer.Write(value); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] GetArray() { return m_stream.ToArray(); }
    public int GetPos() { return (int)m_stream.Position; }
    public int Size() { return (int)m_stream.Length; }
}

/// <summary>
/// Routes named calls between peers: a call to this machine reaches its handler at once; a call to
/// another peer is recorded for the host to show; HandleRPC hands in a call from another peer.
/// </summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public readonly List<(long target, string name, ZPackage package)> m_sent = new List<(long target, string name, ZPackage package)>();
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public void Register<T>(string name, Action<long, T> f) where T : ZPackage
    {
        m_functions[name] = (sender, package) => f(sender, (T)package);
    }

    /// <summary>The stand-in only hosts, so the server is this machine.</summary>
    public long GetServerPeerID() { return ZDOMan.GetSessionID(); }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var package = (ZPackage)parameters[0];
        if (targetPeerID == ZDOMan.GetSessionID())
            HandleRPC(ZDOMan.GetSessionID(), methodName, package);
        else
            m_sent.Add((targetPeerID, methodName, new ZPackage(package.GetArray())));
    }

    /// <summary>A call reaching this machine from the sender; the handler reads a fresh copy.</summary>
    public void HandleRPC(long sender, string methodName, ZPackage package)
    {
        Action<long, ZPackage> f;
        if (m_functions.TryGetValue(methodName, out f))
            f(sender, new ZPackage(package.GetArray()));
    }
}
