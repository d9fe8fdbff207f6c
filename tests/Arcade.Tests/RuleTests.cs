/*
 * Checks the arcade code's rule tables, scoring, settings, scripted pad, text layout, canvas
 * fitting and sprite parsing by calling it directly, without the frame loop. The tests share
 * static state: PlayerPrefs, Settings, Pad, Screen, GL and the drawing canvas. The statics
 * collection makes xUnit run them one after another, so one test's writes cannot land in the
 * middle of another's. Each test that depends on that state sets what it needs before asserting,
 * for example by calling Screen.SetResolution and then Gfx.Init.
 */
using UnityEngine;
using Xunit;

/// <summary>The rules and branches that the jobs rest on.</summary>
[Collection("statics")]
public class RuleTests
{
    /// <summary>
    /// Levels 0 and 1 give the same row, and from level 21 the player speed falls back to .90 while
    /// every other value stays at level 20's.
    /// </summary>
    [Theory]
    // level, player speed, Scatter/Chase's sixth phase, fright, angry dots 1 and 2, idle release, bonus
    [InlineData(0, .80f, 20f, 6f, 20, 10, 4f, 100)]
    [InlineData(1, .80f, 20f, 6f, 20, 10, 4f, 100)]
    [InlineData(2, .90f, 1033.23f, 5f, 30, 15, 4f, 300)]
    [InlineData(4, .90f, 1033.23f, 3f, 40, 20, 4f, 500)]
    [InlineData(5, 1f, 1037.23f, 2f, 40, 20, 3f, 700)]
    [InlineData(20, 1f, 1037.23f, 0f, 120, 60, 3f, 5000)]
    [InlineData(21, .90f, 1037.23f, 0f, 120, 60, 3f, 5000)]
    [InlineData(30, .90f, 1037.23f, 0f, 120, 60, 3f, 5000)]
    public void ChaseRulesLookUpByLevel(int level, float player, float mode5, float fright, int angry1, int angry2, float idle, int bonus)
    {
        Assert.Equal(player, ChaseRules.SpeedsFor(level).player);
        Assert.Equal(mode5, ChaseRules.ModesFor(level)[5]);
        Assert.Equal(fright, ChaseRules.FrightFor(level));
        Assert.Equal(angry1, ChaseRules.AngryDots1(level));
        Assert.Equal(angry2, ChaseRules.AngryDots2(level));
        Assert.Equal(idle, ChaseRules.IdleRelease(level));
        Assert.Equal(bonus, ChaseRules.BonusFor(level));
    }

    [Fact]
    public void ChaseRulesHouseDotsByBug()
    {
        // Each row is indexed by bug 0 to 3; by level 3 every count is zero.
        Assert.Equal(new[] { 60, 0, 30, 60 }, Enumerable.Range(0, 4).Select(b => ChaseRules.HouseDots(1, b)));
        Assert.Equal(new[] { 0, 0, 0, 50 }, Enumerable.Range(0, 4).Select(b => ChaseRules.HouseDots(2, b)));
        Assert.Equal(new[] { 0, 0, 0, 0 }, Enumerable.Range(0, 4).Select(b => ChaseRules.HouseDots(3, b)));
    }

    /// <summary>A bare game, to reach AddScore with its extra-life settings.</summary>
    class Probe : ArcadeGame
    {
        /// <summary>
        /// Lives starts at 0, so each test counts only the lives that AddScore grants.
        /// </summary>
        public Probe(int next, int every) { nextExtra = next; extraEvery = every; }
        public void Add(int pts) => AddScore(pts);
        public override string Title => "PROBE";
        public override string Key => "probe";
        public override string Blurb => "";
        public override Spr Icon => null;
        public override Color Accent => Color.white;
        public override string[] Help => new string[0];
        protected override void OnNewGame() { }
        public override void Step() { }
        public override void Draw() { }
    }

    [Fact]
    public void AddScoreRaisesHiOnlyPastIt()
    {
        // The score reaches 30, still under 50, and then 60, which is the first value to pass Hi.
        var g = new Probe(0, 0) { Hi = 50 };
        g.Add(30);
        Assert.Equal(50, g.Hi);
        g.Add(30);
        Assert.Equal(60, g.Hi);
    }

    [Fact]
    public void AddScoreAwardsExtraLivesOneACall()
    {
        // Each call grants at most one life and moves the threshold on by every, so a large add
        // leaves the later thresholds to later calls.
        var g = new Probe(100, 200);
        g.Add(99);
        Assert.Equal(0, g.Lives);
        g.Add(1);          // 100
        g.Add(250);        // 350: past 300
        Assert.Equal(2, g.Lives);
        g.Add(1000);       // 1350: past 500, 700 ... 1300, still one life
        Assert.Equal(3, g.Lives);
        g.Add(0);          // the next, at 700, comes on the next call
        Assert.Equal(4, g.Lives);

        // With every at 0 only the first threshold pays, and with next at 0 no threshold pays at
        // all.
        var once = new Probe(100, 0);
        once.Add(100);
        once.Add(1000);
        Assert.Equal(1, once.Lives);

        var none = new Probe(0, 100);
        none.Add(500);
        Assert.Equal(0, none.Lives);
    }

    [Fact]
    public void SettingsLoadKeepsOnlyValidValues()
    {
        void Load(int lives, int diff, int sound, int scan)
        {
            PlayerPrefs.SetInt("lives", lives); PlayerPrefs.SetInt("diff", diff);
            PlayerPrefs.SetInt("sound", sound); PlayerPrefs.SetInt("scan", scan);
            Settings.Load();
        }
        // Lives of 4 comes back as 3 while 5 is kept, difficulty 7 gives 2 and -1 gives 0, and
        // sound counts as on only when its value is 1.
        Load(4, 7, 2, 1);
        Assert.Equal((3, 2, false, true), (Settings.Lives, Settings.Difficulty, Settings.Sound, Settings.Scanlines));
        Load(5, -1, 1, 0);
        Assert.Equal((5, 0, true, false), (Settings.Lives, Settings.Difficulty, Settings.Sound, Settings.Scanlines));
    }

    [Fact]
    public void SettingsWriteNothingWithNoSave()
    {
        PlayerPrefs.SetInt("lives", 3);
        // With NoSave set, the Lives of 5 never reaches the stored 3, SetHi leaves GetHi returning
        // the default of 7, and no prefs file appears under HOME. The finally clause restores
        // saving for the later tests.
        Settings.NoSave = true;
        try
        {
            Settings.Lives = 5;
            Settings.Save();
            Settings.SetHi("probe", 99);
        }
        finally { Settings.NoSave = false; }
        Assert.Equal(3, PlayerPrefs.GetInt("lives"));
        Assert.Equal(7, Settings.GetHi("probe", 7));
        Assert.False(File.Exists(Cabinet.Prefs(Environment.GetEnvironmentVariable("HOME"))));
    }

    [Fact]
    public void ScriptedPadPressesForOnePollAndNormalisesDiagonals()
    {
        Pad.Scripted = true;
        // The first poll with the script cleared leaves A released, so the next poll sees a fresh
        // press of A, which lasts for that one poll and then reads only as held.
        Array.Clear(Pad.Script);
        Pad.Poll(ArcadeGame.DT);
        Pad.Script[Pad.A] = true;
        Pad.Poll(ArcadeGame.DT);
        Assert.True(Pad.Pressed(Pad.A));
        Pad.Poll(ArcadeGame.DT);
        Assert.False(Pad.Pressed(Pad.A));
        Assert.True(Pad.Held(Pad.A));

        Array.Clear(Pad.Script);
        // Right and down together give a stick of length 1 with equal components of about 0.7071,
        // not 1 each.
        Pad.Script[Pad.Right] = Pad.Script[Pad.Down] = true;
        Pad.Poll(ArcadeGame.DT);
        Assert.Equal(1f, Pad.Stick.magnitude, 4);
        Assert.Equal(Pad.Stick.x, Pad.Stick.y);
    }

    [Fact]
    public void TextWidthCountsSixColumnsAGlyphLessTheLastGap()
    {
        Assert.Equal(0, Gfx.TextWidth(""));
        // At scale 2, two glyphs of 6 columns make 24, less the final 1-column gap doubled, giving
        // 22.
        Assert.Equal(22, Gfx.TextWidth("AB", 2));
    }

    [Theory]
    [InlineData(0, 121)]
    [InlineData(1, 118)]
    [InlineData(2, 116)]
    public void TextAlignsOnX(int align, int firstLit)
    {
        // On a 240x320 screen the canvas is drawn 1:1. The top row of "I" lights columns 1..3.
        Screen.SetResolution(240, 320, FullScreenMode.Windowed);
        // Align 0 starts the text at x, so the first lit column is 120 + 1 = 121; align 2 ends the
        // 5-column glyph at 120, starting it at 115 and lighting 116 first.
        Gfx.Init();
        GL.Clear(Color.black);
        Gfx.Begin();
        Gfx.Text("I", 120, 0, Color.white, 1, align);
        Gfx.End();
        Assert.Equal(firstLit, Enumerable.Range(0, 240).First(x => GL.fb[x * 3] > 0));
    }

    [Theory]
    [InlineData(1920, 1080, 3.375f, 555f, 0f)]
    [InlineData(480, 1280, 2f, 0f, 320f)]
    public void BeginFitsTheCanvasToTheScreen(int w, int h, float scale, float ox, float oy)
    {
        // At 1920x1080 the scale is the smaller of 1920/240 = 8 and 1080/320 = 3.375, which leaves
        // (1920 - 810) / 2 = 555 on each side. At 480x1280 the scale is 2, so the offset is (1280
        // - 640) / 2 = 320.
        Screen.SetResolution(w, h, FullScreenMode.Windowed);
        Gfx.Init();
        Gfx.Begin();
        Gfx.End();
        Assert.Equal((scale, ox, oy), (Gfx.Scale, Gfx.OX, Gfx.OY));
    }

    [Fact]
    public void SprMakesOneRunPerRowOfLikeCharacters()
    {
        // Dots and spaces both stay empty, W is the longest row and H the number of rows, and a
        // gap splits the two c's into separate runs.
        var s = new Spr("..aab", "c. c");
        Assert.Equal((5, 2), (s.W, s.H));
        Assert.Equal(new[] { (0, 2, 2, 'a'), (0, 4, 1, 'b'), (1, 0, 1, 'c'), (1, 3, 1, 'c') },
            s.Runs.Select(r => (r.y, r.x, r.len, r.c)));
    }
}
