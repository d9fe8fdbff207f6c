using System.Text.Json;
using Xunit;

/// <summary>The cabinet's jobs, run through the built program.</summary>
public class AppTests
{
    [Fact]
    public void SelfTestWritesSixPassedSteps()
    {
        string home = Cabinet.NewHome();
        Cabinet.Run(home, None, "--self-test", "report.json");
        using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(home, "report.json")));
        var steps = report.RootElement.GetProperty("steps").EnumerateArray().ToList();
        Assert.Equal(new[] { "move", "act", "hud", "menu", "other-games", "no-errors" },
            steps.Select(s => s.GetProperty("step").GetString()));
        Assert.All(steps, s => Assert.True(s.GetProperty("passed").GetBoolean(), s.GetProperty("detail").GetString()));
        Assert.False(File.Exists(Cabinet.Prefs(home)));
    }

    [Fact]
    public void ScreenshotShowsTheMenu()
    {
        string home = Cabinet.NewHome();
        Cabinet.Run(home, None, "--screenshot", "menu.png");
        var png = Cabinet.Png(Path.Combine(home, "menu.png"));
        Assert.Equal((960, 720), (png.Width, png.Height));
        // The canvas is 240x320 scaled by 2.25 from x 210: the first game's box against the empty
        // black left of it.
        byte[] Pixel(float cx, float cy) => png.Data.AsSpan(((int)(cy * 2.25f) * 960 + 210 + (int)(cx * 2.25f)) * 3, 3).ToArray();
        Assert.Equal(new byte[3], Pixel(10, 150));
        Assert.NotEqual(new byte[3], Pixel(100, 90));
        Assert.False(File.Exists(Cabinet.Prefs(home)));
    }

    [Fact]
    public void OptionsAreSavedAndLoadedAgain()
    {
        string home = Cabinet.NewHome();
        // To OPTIONS by way of QUIT; LIVES to 5, DIFFICULTY to HARD, SOUND OFF; back, and quit.
        Cabinet.Run(home, Cabinet.Press("Escape", "UpArrow", "Return", "RightArrow", "DownArrow", "RightArrow",
            "DownArrow", "RightArrow", "Escape", "Escape", "Return"));
        Assert.Equal(new[] { "lives=5", "diff=2", "sound=0", "scan=1" }, File.ReadAllLines(Cabinet.Prefs(home)));
        // The next start steps LIVES and DIFFICULTY on from what was loaded, and plays no sound.
        string err = Cabinet.Run(home, Cabinet.Press("Escape", "UpArrow", "Return", "RightArrow", "DownArrow",
            "RightArrow", "Escape", "Escape", "Return"));
        Assert.Equal(new[] { "lives=3", "diff=0", "sound=0", "scan=1" }, File.ReadAllLines(Cabinet.Prefs(home)));
        Assert.DoesNotContain("speaker:", err);
    }

    [Fact]
    public void BeatenHighScoreIsSavedAndShownOnTheMenu()
    {
        string home = Cabinet.NewHome(), fresh = Cabinet.NewHome();
        Directory.CreateDirectory(Path.GetDirectoryName(Cabinet.Prefs(home)));
        File.WriteAllText(Cabinet.Prefs(home), "hi_maze=5\n");
        // CIRCUIT CHASE left alone eats the dot it starts on, loses its three lives and returns to
        // the menu; then QUIT.
        Cabinet.Run(home, Cabinet.Press("Return").Concat(Cabinet.Idle(3400)).Concat(Cabinet.Press("Escape", "Return")));
        Assert.Contains("hi_maze=10", File.ReadAllLines(Cabinet.Prefs(home)));

        Cabinet.Run(home, None, "--screenshot", "menu.png");
        Cabinet.Run(fresh, None, "--screenshot", "menu.png");
        var shown = Cabinet.Png(Path.Combine(home, "menu.png"));
        var plain = Cabinet.Png(Path.Combine(fresh, "menu.png"));
        // The menus differ, and only in the HI box of the first game (canvas x 160..216, y 85..92, give or take a pixel).
        var diff = Enumerable.Range(0, 960 * 720).Where(i => !shown.Data.AsSpan(i * 3, 3).SequenceEqual(plain.Data.AsSpan(i * 3, 3))).ToList();
        Assert.NotEmpty(diff);
        Assert.All(diff, i => Assert.InRange((i % 960 - 210) / 2.25f, 159, 217));
        Assert.All(diff, i => Assert.InRange(i / 960 / 2.25f, 84, 93));
    }

    [Fact]
    public void PauseResumesRestartsAndQuitsToTheMenu()
    {
        // Start CIRCUIT CHASE; pause and RESUME; pause and RESTART; pause and QUIT TO MENU; QUIT.
        string err = Cabinet.Run(Cabinet.NewHome(), Cabinet.Press("Return", "P", "Return", "P", "DownArrow", "Return",
            "P", "DownArrow", "DownArrow", "Return", "Escape", "Return"));
        var clips = err.Split('\n').Where(l => l.StartsWith("speaker: ")).Select(l => l.Split(' ')[1]);
        Assert.Equal(new[] { "select", "start", "pause", "pause", "move", "start", "pause", "move", "move", "move", "select" }, clips);
    }

    static readonly string[] None = new string[0];

    /// <summary>The bezel's right margin: the game's title and help, or CONTROLS on the menu.</summary>
    static byte[] RightMargin(byte[] png) => Cabinet.Region(png, 760, 0, 200, 720);

    [Fact]
    public void MenuWrapsOverItsSevenItems()
    {
        // Up from the first game is QUIT, which ends the program before the shot.
        Assert.Null(Cabinet.Shot(Cabinet.Press("UpArrow", "Return"), "--shot-frame", "60"));
        // Down from QUIT is the first game.
        Assert.Equal(RightMargin(Cabinet.Shot(None, "--start-game", "0", "--shot-frame", "60")),
            RightMargin(Cabinet.Shot(Cabinet.Press("Escape", "DownArrow", "Return"), "--shot-frame", "60")));
    }

    [Fact]
    public void StartGameOutOfRangeOrNotANumberLeavesTheMenu()
    {
        byte[] menu = Cabinet.Shot(None);
        foreach (string arg in new[] { "5", "-1", "two" })
            Assert.Equal(menu, Cabinet.Shot(None, "--start-game", arg));
    }

    [Fact]
    public void ShotFrameOfTenOrLessIsIgnored()
    {
        byte[] at120 = Cabinet.Shot(None);
        Assert.Equal(at120, Cabinet.Shot(None, "--shot-frame", "10"));
        Assert.NotEqual(at120, Cabinet.Shot(None, "--shot-frame", "11"));
    }

    [Fact]
    public void PauseRestartStartsTheSameGameAfresh()
    {
        // STAR SWARM has scored by the time it is paused and restarted; 100 frames on, its score and
        // the bezel are those of a new game of it.
        byte[] fresh = Cabinet.Shot(None, "--start-game", "1", "--shot-frame", "100");
        byte[] restarted = Cabinet.Shot(Enumerable.Repeat("Space", 330).Concat(Cabinet.Press("P", "DownArrow", "Return")),
            "--start-game", "1", "--shot-frame", "439");
        Assert.Equal(RightMargin(fresh), RightMargin(restarted));
        Assert.Equal(Cabinet.Region(fresh, 210, 0, 135, 45), Cabinet.Region(restarted, 210, 0, 135, 45));
    }
}
