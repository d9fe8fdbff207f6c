using UnityEngine;
using Xunit;

/// <summary>The games' jobs, driven through their own Step.</summary>
[Collection("statics")]
public class GameTests
{
    [Fact]
    public void BurglarReachesTheTopFloorOnTheFourthLanding()
    {
        var g = Drive.NewGame<BurglarGame>();
        // Walk right off the middle of the bottom floor onto the trampoline at x 152, then hold still.
        Assert.True(Drive.Until(g, () => g.PlayerPos.x == 152, 400, Pad.Right));
        // The highest point before each of four landings: each flight goes higher than the last.
        var peaks = new List<float>();
        for (float top = g.PlayerPos.y; peaks.Count < 4; )
        {
            Drive.Step(g);
            if (g.PlayerPos.y == 294) { peaks.Add(top); top = 294; }
            else top = Mathf.Min(top, g.PlayerPos.y);
        }
        Assert.Equal(peaks.OrderByDescending(y => y), peaks);
        // The fourth landing carries him level with floor 0 (y 78), where a direction steps him off.
        Assert.True(Drive.Until(g, () => g.PlayerPos.y < 84, 80));
        Drive.Step(g, Pad.Right);
        Assert.Equal(new Vector2(164, 78), g.PlayerPos);
    }

    [Fact]
    public void BumperDashesOnA()
    {
        var g = Drive.NewGame<BumperGame>();
        Assert.True(Drive.Until(g, () => g.Controllable, 200));
        var from = g.PlayerPos;
        Drive.Step(g, Pad.A);
        Drive.Step(g);
        Assert.Equal(1, g.Actions);
        // Before any steering the dash goes along Vector2.down, (0, -1): up the screen.
        Assert.True(g.PlayerPos.y < from.y - 3, g.PlayerPos.ToString());
    }
}
