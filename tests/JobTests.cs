/*
 * Drives the mod as a user would, by feeding script lines to Host.Run: hosting, joining peers,
 * starting, advancing frames, pressing keys, clicking, typing, talking and receiving RPCs. Each
 * test then checks what the mod left behind. That means files under a per-test config folder,
 * draws recorded in GUI.Drawn, RPCs recorded in ZRoutedRpc.instance.m_sent, and raven fields. The
 * constructor clears the static state so no earlier test's mod, ravens, mute cache or clock
 * carries over. Tests depend on frame counts, so timings are asserted in frames after each Run.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using HuginWhispers;
using UnityEngine;
using Xunit;

// The stand-ins hold the engine's and the game's global state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The mod's jobs, driven through the example host as a user drives it.</summary>
public class JobTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per test instance, so phrase files and mute lists written by one test are never
    /// seen by another.
    /// </summary>
    private readonly string _config = Path.Combine(Path.GetTempPath(), "hugin-" + Guid.NewGuid().ToString("N"));

    /// <summary>Each test is a fresh process: a new config folder, no session, the mod not yet loaded.</summary>
    public JobTests()
    {
        // The mod writes its RavenWatch folder under this path, as Dir shows, so it must be set
        // before any "start" line runs.
        Paths.ConfigPath = _config;
        // The mod loader patches once a process; each test's Plugin patches again.
        new Harmony("tests").UnpatchAll();
        // Drops the mute list cached by a previous test, so this test reads its own, still empty,
        // folder.
        Restart();
        Host.Mod = null;
        Host.Ravens.Clear();
        Raven.m_tempTexts.Clear();
        Player.m_localPlayer = null;
        // Frame-based fades and timeouts count from zero, so the clock is rewound with everything
        // else.
        Time.time = 0f;
    }

    public void Dispose()
    {
        // Removes the folder recursively, including the phrase files and mute list the mod wrote.
        Directory.Delete(_config, true);
    }

    private string Dir
    {
        // The subfolder that the phrase files and muted_players.txt are read from in these
        // assertions.
        get { return Path.Combine(_config, "RavenWatch"); }
    }

    private static void Run(params string[] lines)
    {
        foreach (var line in lines)
            Host.Run(line);
    }

    /// <summary>Anna hosts, the mod starts, says hello and opens its window.</summary>
    private static void Open(params string[] world)
    {
        // Hosting comes first so the world lines that follow, such as joins or ravens, land in a
        // running session.
        Run("host Anna");
        Run(world);
        // One frame after start lets the hello go out. Then F7 and one more frame open and draw
        // the window.
        Run("start", "frames 1", "key F7", "frames 1");
    }

    /// <summary>The mute list is read once a process; this forgets it, as a restart does.</summary>
    private static void Restart()
    {
        // Nulls the private static cache through reflection, so the next mute check reads
        // muted_players.txt again.
        typeof(Mute).GetField("_ids", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    private static bool Drawn(string text)
    {
        // Substring match against every draw recorded this frame, so labels wrapped in markup
        // still match.
        return GUI.Drawn.Any(d => d.text.Contains(text));
    }

    private static string LastReply(long peer)
    {
        // Takes the latest reply sent to that peer and reads its first string. It throws if no
        // reply went there.
        return ZRoutedRpc.instance.m_sent.Last(s => s.target == peer && s.name == "HuginWhispers_Reply").package.ReadString();
    }

    [Fact]
    public void StartBindsSettingsAndWritesPhraseFilesOnce()
    {
        Run("host Anna", "start");
        Assert.True(Plugin.Exclamation);
        // Exactly four phrase files match the *_t*.txt pattern after start.
        Assert.Equal(4, Directory.GetFiles(Dir, "*_t*.txt").Length);
        var titles = Path.Combine(Dir, "hugin_titles.txt");
        File.WriteAllText(titles, "моє");
        // A second call after the user edited the file must keep the edit, so defaults are written
        // only when missing.
        Phrases.EnsureDefaults(Dir);
        Assert.Equal("моє", File.ReadAllText(titles));
    }

    [Fact]
    public void PickSkipsCommentsAndBlanksReadsEditsAndFallsBack()
    {
        Phrases.EnsureDefaults(Dir);
        var file = Path.Combine(Dir, "munin_texts.txt");
        // Comments, blank lines, whitespace-only lines and indented comments are all skipped. The
        // one real line holds a literal backslash-n, which Pick turns into a newline.
        File.WriteAllText(file, "# коментар\n\n   \n  # з відступом\nперший\\nдругий\n");
        Assert.Equal("перший\nдругий", Phrases.Pick(Dir, true, false));
        File.WriteAllText(file, "нове");
        Assert.Equal("нове", Phrases.Pick(Dir, true, false));
        File.WriteAllText(file, "# лише коментар\n");
        // A file holding nothing but comments falls back to the built-in Munin texts.
        Assert.Contains(Phrases.Pick(Dir, true, false), Defaults.MuninTexts);
    }

    [Fact]
    public void SessionStartResetsAndHelloBringsAdminState()
    {
        Mute.SelfMuted = true;
        // Dirty state is planted before start to show that session start clears it.
        Raven.m_tempTexts.Add(new Raven.RavenText { m_key = "HuginWhispers_Call" });
        Run("host Anna", "start");
        Assert.False(Mute.SelfMuted);
        Assert.Empty(Raven.m_tempTexts);
        Assert.False(Mute.AdminByServer);
        // Admin state arrives only with the hello, one frame after start.
        Run("frames 1");
        Assert.True(Mute.HelloSent);
        Assert.True(Mute.AdminByServer);
    }

    [Fact]
    public void WindowKeyTogglesWindowWithSendAndMuteButtons()
    {
        Open("join 2002 Bob bob-pc");
        Assert.True(TextInput.IsVisible());
        Assert.True(Drawn("[Надіслати: Bob]"));
        Assert.True(Drawn("[Вимкнути ворон: Bob]"));
        Run("key F7", "frames 1");
        Assert.False(TextInput.IsVisible());
        Assert.False(Drawn("Ворони"));
    }

    [Fact]
    public void CallShowsTopicAndExclamationUntilTalkedTo()
    {
        Open("raven hugin");
        var raven = Host.Ravens[0];
        var chatter = raven.m_randomTexts;
        // The typed text has leading and trailing spaces. The later check on m_said shows they are
        // trimmed.
        Run("type  Привіт, Анно ", "click Надіслати: Anna", "frames 6");
        Assert.Contains(raven.m_said, Defaults.HuginTitles);
        // While the call is pending, the raven's chatter is replaced by a one-element array
        // holding the title it said.
        Assert.Equal(new[] { raven.m_said }, raven.m_randomTexts);
        // The "!" is the mod's while the call is pending, whatever the game did with it.
        raven.m_exclamation.SetActive(false);
        Run("frames 1");
        Assert.True(raven.m_exclamation.activeSelf);
        Run("talk");
        Assert.Equal("Привіт, Анно", raven.m_said);
        Run("frames 2");
        // Same checks reference identity: the very array the raven had before the call is
        // restored.
        Assert.Same(chatter, raven.m_randomTexts);
        Assert.False(raven.IsSpawned());
    }

    [Fact]
    public void QuipDrawsCaptionOnceLandedAndNeverTheExclamation()
    {
        Open("raven munin");
        var raven = Host.Ravens[0];
        // Switches the raven and turns on quip-only mode before sending, so no call is made.
        Run("click Мунін (інакше Хугін)", "frames 1", "click Лише репліка, без виклику", "frames 1", "click Надіслати: Anna");
        for (var i = 0; i < 6; i++)
        {
            Run("frames 1");
            Assert.False(raven.m_exclamation.activeSelf);
        }
        // Single proves exactly one caption was drawn for the landing.
        var caption = GUI.Drawn.Single(d => d.text.Contains("Мунін</color>")).text;
        Assert.Contains(Defaults.MuninTexts, t => caption.EndsWith(":  " + t));
        // Reported once: a landing reported again would keep the caption up.
        Run("frames 12");
        Assert.False(Drawn("Мунін</color>"));
        Assert.True(raven.IsSpawned());
    }

    [Fact]
    public void CaptionStandsInWhenNoRavenComesAndFades()
    {
        Open();
        // With no raven in the world, the temp text stays listed through 21 frames. The 22nd frame
        // removes it and draws the caption instead.
        Run("type Де ти?", "click Надіслати: Anna", "frames 21");
        Assert.Single(Raven.m_tempTexts);
        Run("frames 1");
        Assert.Empty(Raven.m_tempTexts);
        Assert.True(Drawn("Хугін</color></b>:  <color=#FFE6BF>Де ти?</color>"));
        // Six seconds of caption: with half a second left it is drawn at half alpha, then gone.
        Run("frames 11");
        Assert.Equal(0.5f, GUI.Drawn.Single(d => d.text.Contains("Де ти?</color>")).alpha);
        Run("frames 1");
        Assert.False(Drawn("Де ти?</color>"));
    }

    [Fact]
    public void AdminMutesPlayerIntoFileAndTellsTarget()
    {
        Open("join 2002 Bob bob-pc");
        Run("click Вимкнути ворон: Bob", "frames 2");
        // Each mute line is the peer's id, two spaces, then "#" and the player name.
        Assert.Contains("bob-pc  # Bob", File.ReadAllLines(Path.Combine(Dir, "muted_players.txt")));
        Assert.True(Drawn("Bob: ворони вимкнені."));
        Assert.True(Drawn("[Увімкнути ворон: Bob]"));
        // Exactly one state RPC goes out, addressed to the muted peer, with true as its flag.
        var state = ZRoutedRpc.instance.m_sent.Single(s => s.name == Mute.RpcState);
        Assert.Equal(2002, state.target);
        Assert.True(state.package.ReadBool());
        // After the cache is forgotten the mute still holds, so it was read back from the file.
        Restart();
        Assert.True(Mute.IsMutedUid(2002));
    }

    [Fact]
    public void ExclamationOffLeavesTheGamesMark()
    {
        Directory.CreateDirectory(_config);
        // The config file is written before start so the Exclamation setting binds to false.
        File.WriteAllText(Path.Combine(_config, "HuginWhispers.cfg"), "[General]\nExclamation = false\n");
        Open("raven hugin");
        Run("click Надіслати: Anna", "frames 3");
        var raven = Host.Ravens[0];
        raven.m_exclamation.SetActive(false);
        Run("frames 1");
        Assert.False(raven.m_exclamation.activeSelf);
    }

    [Fact]
    public void MuteRefusedForNonAdminAndUnknownPlayer()
    {
        Open("join 2002 Bob bob-pc", "join 3003 Cid cid-pc", "admin cid-pc");
        // The "l:" and "b:" prefixes give argument types. The first sender is not in the admin
        // list, and the second is an admin naming an unknown id.
        Run("from 2002 HuginWhispers_MuteSet l:3003 b:true");
        Assert.Equal("Сервер відмовив: тебе немає в adminlist.txt.", LastReply(2002));
        Run("from 3003 HuginWhispers_MuteSet l:4004 b:true");
        Assert.Equal("Гравця не знайдено на сервері.", LastReply(3003));
        // Neither refused request may create the mute file.
        Assert.False(File.Exists(Path.Combine(Dir, "muted_players.txt")));
    }

    [Fact]
    public void RavenRefusedToMutedTargetAndIgnoredWhenSelfMutedOrNotFromServer()
    {
        Open("join 2002 Bob bob-pc");
        Run("click Вимкнути ворон: Bob", "frames 1", "click Надіслати: Bob", "frames 1");
        Assert.True(Drawn("Ворон не полетить"));
        Assert.DoesNotContain(ZRoutedRpc.instance.m_sent, s => s.name == "HuginWhispers_Raven");
        // A raven arriving directly from the peer leaves no temp text.
        Run("from 2002 HuginWhispers_Raven b:false b:false s:x");
        Assert.Empty(Raven.m_tempTexts);
        // After a mute-state of true from 1000, a raven from that same sender is also dropped.
        Run("from 1000 HuginWhispers_MuteState b:true", "from 1000 HuginWhispers_Raven b:false b:false s:x");
        Assert.Empty(Raven.m_tempTexts);
    }
}
