/*
 * Keeps the score, lives, level and play counters a cabinet game shares, and draws the common HUD.
 * NewGame clears these and then calls the subclass's OnNewGame. Subclasses award points through
 * AddScore, which also keeps Hi and the extra lives up to date.
 */
using UnityEngine;

/// <summary>
/// Base for the arcade cabinet's games. Subclasses draw to Gfx's 240x320 canvas and advance
/// in fixed steps of DT.
/// </summary>
public abstract class ArcadeGame
{
    public const float DT = 1f / 60f;
    public int Score, Lives, Level, Hi;
    public bool GameOver;
    public int Actions, Hits;
    public float PlayTime;

    /// <summary>
    /// NewGame zeroes both before OnNewGame runs, so a subclass sets them there; nextExtra 0 means
    /// no extra lives at all.
    /// </summary>
    protected int nextExtra, extraEvery;

    public abstract string Title { get; }
    public abstract string Key { get; }
    public abstract string Blurb { get; }
    public abstract Spr Icon { get; }
    public abstract Color Accent { get; }
    public virtual Color IconTint => Color.white;
    public virtual int DefaultHi => 10000;
    public abstract string[] Help { get; }

    public virtual Vector2 PlayerPos => Vector2.zero;
    public virtual bool Controllable => true;

    protected static float D => Settings.SpeedMul;
    protected virtual string LevelLabel => "LEVEL";

    /// <summary>Reset to a fresh first level; Hi is kept.</summary>
    public void NewGame()
    {
        Score = 0; Level = 1; Lives = Settings.Lives; GameOver = false;
        Actions = 0; Hits = 0; PlayTime = 0; nextExtra = 0; extraEvery = 0;
        OnNewGame();
    }

    protected abstract void OnNewGame();
    public abstract void Step();
    public abstract void Draw();

    /// <summary>
    /// At most one life is given per call, so a bonus that passes two thresholds still earns only
    /// one. With 10000 and 20000, lives come at 10000, 30000 and 50000. With extraEvery 0, the
    /// first extra life is the last.
    /// </summary>
    protected void AddScore(int pts)
    {
        Score += pts;
        if (Score > Hi) Hi = Score;
        if (nextExtra > 0 && Score >= nextExtra)
        {
            Lives++;
            Sfx.Play("extra");
            nextExtra = extraEvery > 0 ? nextExtra + extraEvery : 0;
        }
    }

    // ---- shared HUD bits ----

    protected void DrawTopHud()
    {
        Gfx.Text("SCORE", 6, 3, Accent);
        Gfx.Text(Score.ToString(), 6, 12, Color.white);
        Gfx.Text("HI-SCORE", 120, 3, Accent, 1f, 1);
        Gfx.Text(Hi.ToString(), 120, 12, Color.white, 1f, 1);
        Gfx.Text(LevelLabel, 234, 3, Accent, 1f, 2);
        Gfx.Text(Level.ToString(), 234, 12, Color.white, 1f, 2);
    }

    protected void DrawLives(Spr icon, Color tint, float x, float y, float step, float size = 1f)
    {
        // Shows only spare lives, not the one in play: Lives 3 draws two icons, Lives 1 or less
        // draws none, and no more than seven are drawn.
        for (int i = 0; i < Mathf.Min(Lives - 1, 7); i++)
            Gfx.Sprite(icon, x + step * i, y, tint, false, size);
    }

    protected static void Center(string s, float y, Color c, float size = 1f)
        => Gfx.Text(s, 120, y, c, size, 1);

    protected static void Banner(string s, float y, Color c)
    {
        float w = Gfx.TextWidth(s) + 12f;
        Gfx.Rect(120 - w / 2, y - 4, w, 15, new Color(0, 0, 0, 0.7f));
        Center(s, y, c);
    }
}
