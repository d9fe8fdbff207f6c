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

    [Fact]
    public void LancerBombsTheBastionCoreFromTheTopOfItsRange()
    {
        var g = Drive.NewGame<LancerGame>();
        g.Lives = 99;
        // Hold up, under the bastion's path, and bomb every 40 steps: the core is worth 4000 and more
        // in a single step, when nothing else is.
        int best = 0;
        for (int i = 0; i < 4000 && best < 4000; i++)
        {
            int before = g.Score;
            if (i % 40 == 0) Drive.Step(g, Pad.Up, Pad.B);
            else Drive.Step(g, Pad.Up);
            best = Math.Max(best, g.Score - before);
        }
        Assert.True(best >= 4000, "best single step " + best);
    }

    [Fact]
    public void LancerWeaverLinesFlyFourAbreast()
    {
        var g = Drive.NewGame<LancerGame>();
        g.Lives = 99;
        int most = 0;
        for (int i = 0; i < 3000 && most < 4; i++)
        {
            Drive.Step(g);
            var air = (System.Collections.IEnumerable)Drive.Field(g, "air");
            // The weavers of one line share their base height.
            most = Math.Max(most, air.Cast<object>()
                .Where(a => (int)Drive.Field(a, "kind") == 2 && !(bool)Drive.Field(a, "dead") && (float)Drive.Field(a, "x") is >= 0 and <= 240)
                .GroupBy(a => (float)Drive.Field(a, "baseY")).Select(line => line.Count()).DefaultIfEmpty(0).Max());
        }
        Assert.Equal(4, most);
    }
}
