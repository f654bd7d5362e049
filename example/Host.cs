// The example host: plays the mod loader, the engine and the game on the stand-ins in stubs/,
// reading one command a line from standard input, and prints what changed after each frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HuginWhispers;
using UnityEngine;

public static class Host
{
    /// <summary>This machine's session id; it hosts, so it is the server too.</summary>
    private const long OwnId = 1000;
    /// <summary>
    /// Ravens that Frame updates in turn and that the talk command searches, in the order they were
    /// added.
    /// </summary>
    public static readonly List<Raven> Ravens = new List<Raven>();
    public static GameObject Mod;
    /// <summary>
    /// The lines the last frame listed. Frame compares the new frame against these to print only
    /// the changes.
    /// </summary>
    private static List<string> _shown = new List<string>();
    /// <summary>
    /// How many entries of ZRoutedRpc.instance.m_sent are already printed. It goes back to zero on
    /// host, since a fresh ZRoutedRpc starts with an empty list.
    /// </summary>
    private static int _printed;

    public static void Main()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
            Run(line);
    }

    public static void Run(string line)
    {
        // Splits at the first space only: "join 2000 Anna host-b" gives the command "join", with
        // arg "2000 Anna host-b" and args ["2000", "Anna", "host-b"].
        var command = line.Trim().Split(new[] { ' ' }, 2);
        var arg = command.Length > 1 ? command[1] : "";
        var args = arg.Split(' ');
        switch (command[0])
        {
            case "host":
                // Set before ZNet and ZRoutedRpc are made, since GetServerPeerID and GetPlayerList
                // read the session id.
                ZDOMan.m_sessionID = OwnId;
                ZNet.instance = new ZNet(true);
                ZRoutedRpc.instance = new ZRoutedRpc();
                _printed = 0;
                Player.m_localPlayer = new GameObject().AddComponent<Player>();
                Player.m_localPlayer.m_name = arg;
                break;
            case "join":
                var uid = long.Parse(args[0]);
                // The character id is the uid itself, never zero here, so the window shows this
                // peer a send button.
                ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = uid, m_playerName = args[1], m_socket = new HostSocket(args[2]), m_characterID = new ZDOID(uid) });
                break;
            case "admin":
                ZNet.instance.m_adminList.Add(arg);
                break;
            case "raven":
                var raven = new GameObject().AddComponent<Raven>();
                raven.m_isMunin = arg == "munin";
                raven.m_randomTexts = new List<string> { "Кра! Гарна сьогодні погода.", "Кра-кра." };
                Ravens.Add(raven);
                break;
            case "start":
                // The plugin is made once, so Awake binds the settings and patches only once. A
                // later start only begins a new Game.
                if (Mod == null)
                {
                    Mod = new GameObject();
                    Mod.AddComponent<Plugin>();
                }
                var game = new GameObject();
                game.AddComponent<Game>();
                // Game.Start is the session start that the mod's patch runs on.
                game.SendMessage("Start");
                break;
            case "key":
                Input.Key = (KeyCode)Enum.Parse(typeof(KeyCode), arg, true);
                break;
            case "type":
                Input.Typed = arg;
                break;
            case "click":
                Input.Click = arg;
                break;
            case "frames":
                // Each frame is half a second of game time, so "frames 4" moves the clock two
                // seconds.
                for (var i = 0; i < int.Parse(arg); i++)
                    Frame();
                break;
            case "talk":
                var talked = Ravens.Find(r => r.IsSpawned());
                talked.Talk();
                Console.WriteLine(Describe(talked));
                break;
            case "from":
                var pkg = new ZPackage();
                // Values after the sender and RPC name carry a type prefix. For "from 2000
                // HuginWhispers_Send l:1000 b:true b:false s:кра кра", the package gets a long
                // 1000, true, false and the string "кра кра".
                for (var i = 2; i < args.Length; i++)
                {
                    var value = args[i].Substring(2);
                    if (args[i].StartsWith("l:")) pkg.Write(long.Parse(value));
                    else if (args[i].StartsWith("b:")) pkg.Write(bool.Parse(value));
                    // A string takes the rest of the line, spaces and all.
                    else { pkg.Write(string.Join(" ", args.Skip(i)).Substring(2)); break; }
                }
                ZRoutedRpc.instance.HandleRPC(long.Parse(args[0]), args[1], pkg);
                break;
        }
        // Before host there is no RPC router, so nothing has been sent.
        if (ZRoutedRpc.instance == null) return;
        // Prints only the calls recorded since the last command.
        foreach (var sent in ZRoutedRpc.instance.m_sent.Skip(_printed))
            Console.WriteLine("RPC до " + sent.target + ": " + sent.name + " (" + sent.package.Size() + " байт)");
        _printed = ZRoutedRpc.instance.m_sent.Count;
    }

    /// <summary>Half a second of game: the mod's Update, each raven's Update, the mod's OnGUI.</summary>
    private static void Frame()
    {
        // The clock moves first, so the mod's ten-second wait and the raven's landing see the new
        // time.
        Time.time += 0.5f;
        Mod.SendMessage("Update");
        // Cleared after the mod's Update, so a key press counts for a single frame.
        Input.Key = KeyCode.None;
        foreach (var raven in Ravens)
            raven.Update();
        // Emptied just before OnGUI, so Drawn holds only this frame's drawing.
        GUI.Drawn.Clear();
        Mod.SendMessage("OnGUI");
        // A typed text or click that no control took is dropped after one frame.
        Input.Typed = Input.Click = null;
        // For example, a label at alpha 0.5 is listed with " (прозорість 0.50)". Fully opaque
        // labels are listed as plain text.
        var lines = GUI.Drawn.Select(d => d.alpha < 1f ? d.text + " (прозорість " + d.alpha.ToString("0.00", CultureInfo.InvariantCulture) + ")" : d.text).ToList();
        lines.AddRange(Ravens.Select(Describe));
        lines.Add("поле введення гри " + (TextInput.IsVisible() ? "відкрите" : "закрите"));
        // Only what changed: "+" for a line that is new, "-" for one that is gone.
        var changed = lines.Except(_shown).Select(l => "+ " + l).Concat(_shown.Except(lines).Select(l => "- " + l)).ToList();
        if (changed.Count > 0)
            Console.WriteLine("--- " + Time.time.ToString(CultureInfo.InvariantCulture) + " с" + Environment.NewLine + string.Join(Environment.NewLine, changed));
        _shown = lines;
    }

    /// <summary>
    /// Gives one of three states: gone, flying, or sitting. The "!" mark and the current line are
    /// appended when present.
    /// </summary>
    private static string Describe(Raven raven)
    {
        var name = raven.m_isMunin ? "Мунін" : "Хугін";
        if (!raven.IsSpawned()) return name + ": немає";
        return name + (raven.IsFlying() ? ": летить" : ": сидить") + (raven.m_exclamation.activeSelf ? ", !" : "")
            + (raven.m_said != null ? ", каже: " + raven.m_said : "");
    }
}
