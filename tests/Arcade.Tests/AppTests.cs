using System.Text.Json;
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
}
