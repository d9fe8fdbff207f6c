using System.Text.Json;
using StbImageSharp;
using Xunit;

/// <summary>The cabinet's jobs, run through the built program.</summary>
public class AppTests
{
    [Fact]
    public void SelfTestWritesSixPassedSteps()
    {
        string home = Cabinet.NewHome();
        Cabinet.Run(home, new string[0], "--self-test", "report.json");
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
        Cabinet.Run(home, new string[0], "--screenshot", "menu.png");
        var png = ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(home, "menu.png")), ColorComponents.RedGreenBlue);
        Assert.Equal((960, 720), (png.Width, png.Height));
        // The canvas is 240x320 scaled by 2.25 from x 210: the first game's box against the empty
        // black left of it.
        byte[] Pixel(float cx, float cy) => png.Data.AsSpan(((int)(cy * 2.25f) * 960 + 210 + (int)(cx * 2.25f)) * 3, 3).ToArray();
        Assert.Equal(new byte[3], Pixel(10, 150));
        Assert.NotEqual(new byte[3], Pixel(100, 90));
        Assert.False(File.Exists(Cabinet.Prefs(home)));
    }
}
