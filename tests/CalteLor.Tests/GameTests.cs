/*
 * Tests for the game launch and settings against an installed 0.6.2 laid out by its patch setup.
 * Play must rewrite ModOrganizer.ini, keep a backup of it and start the three-program launch
 * chain. GameSettings must save valid values and refuse bad ones. The launcher window's private
 * Drag handler must run without throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CalteLor;
using Xunit;

public class GameTests {
    /// <summary>
    /// Read once from build/release and checked with the embedded public key. GameRulesTests reuses
    /// it as the feed for its install-target checks.
    /// </summary>
    internal static readonly Feed Served = Feed.Read(File.ReadAllBytes(Path.Combine(ReleaseToolTests.Repository(), "build", "release", "domino-channel.json")),
        StartTests.Resource("channel-public.xml"));

    [Fact]
    public void PlaySetsTheSteamAppIdAndStartsTheLaunchChain() {
        string root = StorageTests.Installed062();
        Build build = Game.Identify(root, Served);
        string ini = Path.Combine(root, "GAMMA", "ModOrganizer.ini"), original = File.ReadAllText(ini);
        using (var starter = Game.Play(root, build)) {
            // Entry 1 gains the value 480 while entry 2 keeps its empty value, so only the game
            // entry is filled in.
            Assert.Contains("1\\steamAppID=480\n2\\title", File.ReadAllText(ini));
            Assert.Contains("2\\steamAppID=\n", File.ReadAllText(ini));
            // Exactly one backup file must exist, and it must hold the ini text as it was before
            // Play.
            Assert.Equal(original, File.ReadAllText(Directory.GetFiles(Path.Combine(root, ".caltelor", "config-backups")).Single()));
            // Under Mono the game's process shows mono's module path, so the wait ends when the
            // start program has handed on and exited.
            Assert.Throws<IOException>(() => Game.WaitForGame(root, starter, CancellationToken.None));
        }
        string log = Path.Combine(root, "Anomaly", "appdata", "quickstart-log.txt");
        // Each program appends one line, and this loop waits up to 40 × 250 ms = 10 s for all
        // three. The name is field 1 because the "s" timestamp format contains no spaces.
        for (int i = 0; i < 40 && File.ReadAllLines(log).Length < 3; i++) Thread.Sleep(250);
        Assert.Equal(new[] { "GAMMA-COOP-QuickStart", "ModOrganizer", "AnomalyDX11AVX" }, File.ReadAllLines(log).Select(x => x.Split(' ')[1]));
    }

    [Fact]
    public void GameSettingsSaveChangesAndRefuseInvalidValues() {
        string root = StorageTests.Installed062();
        GameSettings settings = GameSettings.Read(root);
        Assert.Equal(new[] { "fullscreen", "1920x1080", "0", "0.5" }, new[] { settings.ScreenMode, settings.Resolution, settings.FrameLimit, settings.Music });
        // A frame limit of 20 (the fourth text argument) lies outside the range the message gives,
        // so Save throws.
        var error = Assert.Throws<ArgumentException>(() => settings.Save(0, "windowed", "1920x1080", "off", "20", "1.", "0.5", false));
        Assert.Equal("Лимит кадров должен быть от 30 до 500 или 0.", error.Message);
        settings.Save(2, "windowed", "2560x1440", "on", "144", "0.35", "0.2", false);
        GameSettings saved = GameSettings.Read(root);
        Assert.Equal(new[] { "windowed", "2560x1440", "on", "144", "0.35", "0.2", "false" },
            new[] { saved.ScreenMode, saved.Resolution, saved.VSync, saved.FrameLimit, saved.Effects, saved.Music, saved.Vram.ToString().ToLowerInvariant() });
        // The save also writes this line into user.ltx, and the test checks only that it is there.
        Assert.Contains("r__detail_radius 90\n", File.ReadAllText(Path.Combine(root, "Anomaly", "appdata", "user.ltx")));
        // With first argument 1 and the last argument true the save is refused. With 0 and true it
        // is accepted, and Vram then reads back true.
        Assert.Throws<ArgumentException>(() => saved.Save(1, "windowed", "2560x1440", "on", "144", "0.35", "0.2", true));
        saved.Save(0, "windowed", "2560x1440", "on", "144", "0.35", "0.2", true);
        Assert.True(GameSettings.Read(root).Vram);
    }

    [Fact]
    public void HeaderDragRunsOnTheNativeStandIn() {
        // The window is built through its non-public constructor with true. Drag is then called
        // with a left-button press at (5,5), and the test passes if nothing throws.
        using (Form window = (Form)Activator.CreateInstance(typeof(Launcher), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { true }, null)) {
            window.CreateControl();
            typeof(Launcher).GetMethod("Drag", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(window, new object[] { window, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
        }
    }
}
