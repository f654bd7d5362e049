/*
 * Keeps a server-side list of players the ravens skip, stored as text keyed by each peer's host
 * name, and mirrors what clients need over routed RPCs. Register hooks the five handlers.
 * SendHello asks the server for this player's mute and admin flags, which arrive through OnState.
 * Admins call Set and RequestList, and the server answers with the ids of muted players who are
 * online. On the server, OnSet checks the sender, edits the sets that Load fills lazily, writes
 * them back with Save, then notifies the target and the admin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace HuginWhispers
{
    /// <summary>
    /// Players the ravens leave alone: no raven picks them and no raven caws at them. The
    /// server keeps the mute list in a file, so every client agrees and the list survives
    /// restarts. The file holds one id per line (the peer's host name, as in adminlist.txt),
    /// optionally followed by # and a name; a line starting with # is a remark.
    /// </summary>
    internal static class Mute
    {
        /// <summary>
        /// These RPC names must match between server and clients, or that exchange silently finds
        /// no handler.
        /// </summary>
        internal const string RpcSet = "HuginWhispers_MuteSet";
        internal const string RpcList = "HuginWhispers_MuteList";
        internal const string RpcListReply = "HuginWhispers_MuteListReply";
        internal const string RpcHello = "HuginWhispers_Hello";
        internal const string RpcState = "HuginWhispers_MuteState";

        /// <summary>
        /// Client-side ids of muted online players, replaced wholesale by every list reply.
        /// </summary>
        internal static readonly HashSet<long> MutedOnline = new HashSet<long>();
        private const string HostKey = "host";

        internal static bool SelfMuted;
        internal static bool AdminByServer;
        internal static bool HelloSent;

        /// <summary>
        /// Server-side list: ids as written in the file, plus id to name used only when saving.
        /// Both stay null until Load runs.
        /// </summary>
        private static HashSet<string> _ids;
        private static Dictionary<string, string> _names;

        private static string FilePath
        {
            get { return Path.Combine(Plugin.Dir, "muted_players.txt"); }
        }

        internal static void ResetClient()
        {
            SelfMuted = false;
            AdminByServer = false;
            HelloSent = false;
            MutedOnline.Clear();
        }

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcSet, OnSet);
            ZRoutedRpc.instance.Register<ZPackage>(RpcList, OnList);
            ZRoutedRpc.instance.Register<ZPackage>(RpcListReply, OnListReply);
            ZRoutedRpc.instance.Register<ZPackage>(RpcHello, OnHello);
            ZRoutedRpc.instance.Register<ZPackage>(RpcState, OnState);
        }

        internal static void SendHello()
        {
            HelloSent = true;
            ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcHello, new ZPackage());
        }

        internal static void RequestList()
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcList, new ZPackage());
        }

        /// <summary>
        /// MutedOnline changes at once, before the server answers; the list reply that OnSet sends
        /// back overwrites it either way. The write order, target then flag, matches the reads in
        /// OnSet.
        /// </summary>
        internal static void Set(long target, bool muted)
        {
            if (muted) MutedOnline.Add(target); else MutedOnline.Remove(target);
            var pkg = new ZPackage();
            pkg.Write(target);
            pkg.Write(muted);
            ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcSet, pkg);
        }

        private static void Load()
        {
            // A non-null _ids means the file was already read, so it is read at most once per
            // process; after that the in-memory sets are what Save writes.
            if (_ids != null) return;
            _ids = new HashSet<string>();
            _names = new Dictionary<string, string>();
            if (!File.Exists(FilePath)) return;
            foreach (var raw in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var name = "";
                var sep = line.IndexOf('#');
                // Full-line remarks were skipped above, so a # here follows an id: "1234  # some
                // note" gives id "1234" and name "some note". Without a #, the name stays empty.
                if (sep > 0)
                {
                    name = line.Substring(sep + 1).Trim();
                    line = line.Substring(0, sep).Trim();
                }
                _ids.Add(line);
                _names[line] = name;
            }
        }

        private static void Save()
        {
            var lines = new List<string>();
            lines.Add("# RavenWatch: players who never get a raven. One id per line; the name after # is only a reminder.");
            foreach (var id in _ids)
            {
                string name;
                _names.TryGetValue(id, out name);
                // An empty name is written as the bare id, so Load reads the line back unchanged.
                lines.Add(string.IsNullOrEmpty(name) ? id : id + "  # " + name);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, lines.ToArray(), new UTF8Encoding(false));
        }

        /// <summary>The adminlist.txt form of a peer, HostKey when the peer is the host client.</summary>
        private static string KeyOf(long uid, out string name)
        {
            name = "";
            // The host's own client has no peer socket to take a host name from, so it is stored
            // under HostKey.
            if (uid == ZDOMan.GetSessionID())
            {
                if (Player.m_localPlayer != null) name = Player.m_localPlayer.GetPlayerName();
                return HostKey;
            }
            var peer = ZNet.instance.GetPeer(uid);
            // Null means the uid is not a connected peer; IsMutedUid then reports false and OnSet
            // reports not found.
            if (peer == null || peer.m_socket == null) return null;
            name = peer.m_playerName;
            return peer.m_socket.GetHostName();
        }

        internal static bool IsMutedUid(long uid)
        {
            Load();
            string name;
            var key = KeyOf(uid, out name);
            return key != null && _ids.Contains(key);
        }

        // server

        private static void OnSet(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var target = pkg.ReadLong();
            var muted = pkg.ReadBool();
            // A refusal goes back to the sender as a chat reply and leaves the list unchanged.
            if (!Plugin.IsAdminSender(sender))
            {
                Plugin.ReplyTo(sender, "Сервер відмовив: тебе немає в adminlist.txt.");
                return;
            }
            Load();
            string name;
            var key = KeyOf(target, out name);
            if (key == null)
            {
                Plugin.ReplyTo(sender, "Гравця не знайдено на сервері.");
                return;
            }
            if (muted) { _ids.Add(key); _names[key] = name; }
            else { _ids.Remove(key); _names.Remove(key); }
            Save();

            // Only the mute flag is sent here; OnState reads the admin flag only if bytes remain,
            // so the target's AdminByServer keeps its value.
            var state = new ZPackage();
            state.Write(muted);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcState, state);
            Plugin.ReplyTo(sender, name + (muted ? ": ворони вимкнені." : ": ворони знову прилітають."));
            SendList(sender);
        }

        private static void OnList(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!Plugin.IsAdminSender(sender)) return;
            SendList(sender);
        }

        private static void SendList(long to)
        {
            Load();
            var online = new List<long>();
            foreach (var info in ZNet.instance.GetPlayerList())
            {
                var uid = info.m_characterID.UserID;
                // Ids of 0 are skipped. The reply is a count followed by that many longs, read
                // back in this order by OnListReply.
                if (uid != 0 && IsMutedUid(uid)) online.Add(uid);
            }
            var pkg = new ZPackage();
            pkg.Write(online.Count);
            foreach (var uid in online) pkg.Write(uid);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcListReply, pkg);
        }

        private static void OnHello(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var state = new ZPackage();
            state.Write(IsMutedUid(sender));
            state.Write(Plugin.IsAdminSender(sender));
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcState, state);
        }

        // client

        private static void OnListReply(long sender, ZPackage pkg)
        {
            // Accepts only the server peer, or this peer's own session id when it is itself the
            // server.
            if (sender != Plugin.ServerPeerId() && sender != ZDOMan.GetSessionID()) return;
            MutedOnline.Clear();
            var count = pkg.ReadInt();
            for (var i = 0; i < count; i++) MutedOnline.Add(pkg.ReadLong());
        }

        private static void OnState(long sender, ZPackage pkg)
        {
            if (sender != Plugin.ServerPeerId() && sender != ZDOMan.GetSessionID()) return;
            SelfMuted = pkg.ReadBool();
            try
            {
                // The second bool is present in hello replies and absent in the one from OnSet. A
                // failed read leaves AdminByServer unchanged.
                if (pkg.GetPos() < pkg.Size()) AdminByServer = pkg.ReadBool();
            }
            catch { }
            // Once muted, this player's current raven texts are removed through RemoveOurTexts.
            if (SelfMuted && Plugin.Instance != null) Plugin.Instance.RemoveOurTexts();
        }
    }
}
