using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HuginWhispers
{
    /// <summary>
    /// The class the mod loader creates: binds the settings, writes the phrase files, patches the
    /// game, and carries a raven from one player through the server to another.
    /// </summary>
    [BepInPlugin("HuginWhispers", "HuginWhispers", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private const string RpcSend = "HuginWhispers_Send";
        private const string RpcRaven = "HuginWhispers_Raven";
        private const string RpcReply = "HuginWhispers_Reply";
        private const string KeyCall = "HuginWhispers_Call";
        private const string KeyQuip = "HuginWhispers_Quip";
        /// <summary>How long a text waits for its raven before the caption stands in for it.</summary>
        private const float RavenWaitSeconds = 10f;
        private const float CaptionSeconds = 6f;

        internal static Plugin Instance;
        private static ConfigEntry<bool> _exclamation;
        private static Raven.RavenText _pending;
        private static bool _spawned;
        private static float _pendingSince;
        private static string _reply;

        private ConfigEntry<KeyCode> _windowKey;
        internal bool WindowOpen;
        private Rect _windowRect = new Rect(40f, 40f, 360f, 0f);
        private string _line = "";
        private bool _munin;
        private bool _quip;

        internal static bool Exclamation
        {
            get { return _exclamation.Value; }
        }

        /// <summary>The mod's folder in the config path: the phrase files and Mute's list.</summary>
        internal static string Dir
        {
            // Resolved at each use, so a config path set after loading is followed.
            get { return Path.Combine(Paths.ConfigPath, "RavenWatch"); }
        }

        private void Awake()
        {
            Instance = this;
            _exclamation = Config.Bind("General", "Exclamation", true, "Знак оклику над вороном, поки виклик чекає.");
            _windowKey = Config.Bind("General", "WindowKey", KeyCode.F7, "Клавіша, що відкриває і закриває вікно ворон.");
            Phrases.EnsureDefaults(Dir);
            new Harmony("HuginWhispers").PatchAll(typeof(Plugin).Assembly);
        }

        private void Update()
        {
            if (Input.GetKeyDown(_windowKey.Value))
            {
                WindowOpen = !WindowOpen;
                // Asked on each opening, so the mute buttons follow the server's list.
                if (WindowOpen && Mute.AdminByServer)
                    Mute.RequestList();
            }
            // The server answers for the player's id, so the hello waits until there is a player.
            if (!Mute.HelloSent && Player.m_localPlayer != null)
                Mute.SendHello();
            if (_pending != null && !_spawned && Time.time - _pendingSince > RavenWaitSeconds)
            {
                // No raven came for the text: the caption says it instead, and the text is dropped
                // so no raven brings it later.
                Overlay.Show(_pending.m_munin, _pending.m_label, _pending.m_text, CaptionSeconds);
                RemoveOurTexts();
            }
        }

        private void OnGUI()
        {
            Overlay.Draw();
            if (WindowOpen)
                _windowRect = GUILayout.Window(0x4857, _windowRect, DrawWindow, "Ворони");
        }

        private void DrawWindow(int id)
        {
            _line = GUILayout.TextField(_line);
            _munin = GUILayout.Toggle(_munin, "Мунін (інакше Хугін)");
            _quip = GUILayout.Toggle(_quip, "Лише репліка, без виклику");
            if (ZNet.instance != null)
                foreach (var info in ZNet.instance.GetPlayerList())
                {
                    var uid = info.m_characterID.UserID;
                    // A zero user id means no character yet, so there is no one to send to.
                    if (uid == 0) continue;
                    if (GUILayout.Button("Надіслати: " + info.m_name))
                        Send(uid);
                    var muted = Mute.MutedOnline.Contains(uid);
                    if (Mute.AdminByServer && GUILayout.Button((muted ? "Увімкнути ворон: " : "Вимкнути ворон: ") + info.m_name))
                        Mute.Set(uid, !muted);
                }
            if (!string.IsNullOrEmpty(_reply))
                GUILayout.Label(_reply);
        }

        private void Send(long target)
        {
            var pkg = new ZPackage();
            pkg.Write(target);
            pkg.Write(_munin);
            pkg.Write(_quip);
            pkg.Write(_line.Trim());
            // The server decides, since only it knows the mute list.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), RpcSend, pkg);
        }

        internal static void RegisterRpcs()
        {
            Mute.Register();
            ZRoutedRpc.instance.Register<ZPackage>(RpcSend, OnSend);
            ZRoutedRpc.instance.Register<ZPackage>(RpcRaven, OnRaven);
            ZRoutedRpc.instance.Register<ZPackage>(RpcReply, OnReply);
        }

        // server

        private static void OnSend(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var target = pkg.ReadLong();
            var raven = new ZPackage();
            raven.Write(pkg.ReadBool());
            raven.Write(pkg.ReadBool());
            raven.Write(pkg.ReadString());
            if (Mute.IsMutedUid(target))
            {
                ReplyTo(sender, "Ворон не полетить: цей гравець у списку без ворон.");
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcRaven, raven);
        }

        // client

        private static void OnRaven(long sender, ZPackage pkg)
        {
            // Only the server, or this machine acting as host, may send a raven, as in Mute.OnState.
            if (sender != ServerPeerId() && sender != ZDOMan.GetSessionID()) return;
            if (Mute.SelfMuted) return;
            var munin = pkg.ReadBool();
            var quip = pkg.ReadBool();
            var line = pkg.ReadString();
            // One raven of ours at a time: the new one replaces the old. The RPCs are registered
            // only by the patch that Awake applies, so Instance is set here.
            Instance.RemoveOurTexts();
            var text = new Raven.RavenText();
            text.m_key = quip ? KeyQuip : KeyCall;
            text.m_munin = munin;
            text.m_label = munin ? "Мунін" : "Хугін";
            text.m_topic = Phrases.Pick(Dir, munin, true);
            text.m_text = line.Length > 0 ? line : Phrases.Pick(Dir, munin, false);
            Raven.m_tempTexts.Add(text);
            _pending = text;
            _spawned = false;
            _pendingSince = Time.time;
        }

        private static void OnReply(long sender, ZPackage pkg)
        {
            if (sender != ServerPeerId() && sender != ZDOMan.GetSessionID()) return;
            _reply = pkg.ReadString();
        }

        internal void ResetSession()
        {
            Mute.ResetClient();
            RemoveOurTexts();
            Overlay.Clear();
            WindowOpen = false;
        }

        internal static long ServerPeerId()
        {
            return ZRoutedRpc.instance.GetServerPeerID();
        }

        internal static bool IsAdminSender(long sender)
        {
            // The host client has no peer of its own, and hosting the world makes it an admin.
            if (sender == ZDOMan.GetSessionID()) return true;
            var peer = ZNet.instance.GetPeer(sender);
            return peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        internal static void ReplyTo(long peer, string text)
        {
            var pkg = new ZPackage();
            pkg.Write(text);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcReply, pkg);
        }

        internal static Raven.RavenText CurrentText(Raven raven)
        {
            return raven.m_currentText;
        }

        internal static void MarkSpawned()
        {
            _spawned = true;
        }

        internal static bool IsQuip(string key)
        {
            return key == KeyQuip;
        }

        internal static bool IsPending(Raven.RavenText text)
        {
            return text != null && text == _pending;
        }

        internal static bool IsSpawned(Raven raven)
        {
            return raven.IsSpawned();
        }

        internal static bool IsFlying(Raven raven)
        {
            return raven.IsFlying();
        }

        internal void QuipLanded(Raven raven, Raven.RavenText text)
        {
            // No longer pending, so the landing is reported once.
            _pending = null;
            Overlay.Show(text.m_munin, text.m_label, text.m_text, CaptionSeconds);
        }

        internal void RemoveOurTexts()
        {
            Raven.m_tempTexts.RemoveAll(t => t.m_key != null && t.m_key.StartsWith("HuginWhispers_"));
            _pending = null;
        }
    }
}
