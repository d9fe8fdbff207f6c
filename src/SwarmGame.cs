/*
 * Runs a fixed-formation shooter round by round. StartStage fills foes with spawn times and spline
 * entrance paths. Step then drives a state machine (Intro, Play, Dying, Respawn, Clear) timed by
 * msgT. Each tick it moves shots, advances every foe through its numbered mode in UpdateFoe, lets
 * Attack send formation foes diving, and resolves hits in Collide. Foes trace arc-length sampled
 * Catmull-Rom paths built by MakePath and read by At, settle into the grid position that Slot
 * computes, and after a dive re-enter from the top. Draw reads the same fields to render the scene
 * and HUD.
 */
using System.Collections.Generic;
using UnityEngine;

public class SwarmGame : ArcadeGame
{
    public override string Title { get { return "STAR SWARM"; } }
    public override string Key { get { return "swarm"; } }
    public override string Blurb { get { return "BLAST THE DIVING SWARM"; } }
    public override int DefaultHi { get { return 20000; } }
    public override Spr Icon { get { return Ship; } }
    public override Color Accent { get { return Gfx.Hex("#ff5a5a"); } }
    protected override string LevelLabel { get { return "STAGE"; } }
    public override string[] Help { get { return new string[] { "MOVE  LEFT / RIGHT", "FIRE  A / SPACE", "", "TWO SHOTS ON SCREEN", "DIVERS SCORE DOUBLE", "COMMANDERS TAKE", "TWO HITS" }; } }

    /// <summary>
    /// Fixed ship row; FireAt aims at this height and Collide tests the ship box around it.
    /// </summary>
    const float SY = 294f;

    /// <summary>
    /// sx is kept between 10 and 230 by UpdatePlayer; fireCd paces auto-fire while the button is
    /// held.
    /// </summary>
    float sx = 120f, fireCd;
    bool shipAlive;

    enum St { Intro, Play, Dying, Respawn, Clear }
    /// <summary>
    /// msgT is reset to 0 on every state change, so each state measures its own delays from it.
    /// </summary>
    St st;
    float msgT;

    /// <summary>
    /// Shared by player shots, which only use vy, and enemy shots, which move on both axes.
    /// </summary>
    class Shot { public float x, y, vx, vy; }
    /// <summary>
    /// pts holds the sampled points, len the cumulative distance up to each point, and total the
    /// last len entry.
    /// </summary>
    class Path { public readonly List<Vector2> pts = new List<Vector2>(); public readonly List<float> len = new List<float>(); public float total; }
    /// <summary>
    /// s is the distance travelled along path, spawnAt is the stageT at which the foe enters, side
    /// is the direction of the dive loop and shots is the number of shots it may still fire.
    /// </summary>
    class Foe
    {
        public int type, col, row, hp;
        public int mode; // 0 wait 1 fly-in 2 move-to-slot 3 at-slot 4 dive 5 rejoin 6 exploding 7 gone
        public int side, shots;
        public float x, y, spawnAt, s;
        public float a, t;      // angle, dive t
        public float tx;        // dive tracking target x
        public Path path;
    }
    /// <summary>
    /// Lives 0.45 s, or 1.2 s when big; t is its age.
    /// </summary>
    class Boom { public float x, y, t; public bool big; public Color c; }

    readonly List<Shot> pShots = new List<Shot>(), eShots = new List<Shot>();
    readonly List<Foe> foes = new List<Foe>();
    readonly List<Boom> booms = new List<Boom>();
    /// <summary>
    /// Scratch list of formation foes, refilled on each Attack call.
    /// </summary>
    readonly List<Foe> cand = new List<Foe>();

    /// <summary>
    /// Control points in the 240 by 320 playfield; MakePath can mirror them about x = 120. The last
    /// PBonus point lies off screen, so bonus foes leave view before they vanish.
    /// </summary>
    static readonly Vector2[] PTop = { new Vector2(100, -10), new Vector2(100, 60), new Vector2(60, 140), new Vector2(40, 200), new Vector2(70, 240), new Vector2(110, 200), new Vector2(100, 150) };
    static readonly Vector2[] PBottom = { new Vector2(-10, 262), new Vector2(60, 232), new Vector2(120, 170), new Vector2(150, 110), new Vector2(120, 80), new Vector2(90, 110), new Vector2(110, 150) };
    static readonly Vector2[] PSide = { new Vector2(-10, 40), new Vector2(60, 60), new Vector2(150, 120), new Vector2(170, 180), new Vector2(120, 210), new Vector2(80, 170), new Vector2(110, 120) };
    static readonly Vector2[] PBonus = { new Vector2(-10, 90), new Vector2(80, 160), new Vector2(160, 130), new Vector2(200, 60), new Vector2(140, 30), new Vector2(80, 80), new Vector2(120, 200), new Vector2(250f, 270f) };

    float stageT, formT, attackT;
    bool bonusStage, entranceDone;
    int bonusHits;
    /// <summary>
    /// Fixed seed, so the stars, fire chances and dive choices draw from one repeatable sequence.
    /// </summary>
    readonly System.Random rng = new System.Random(99);
    /// <summary>
    /// x and y are the position; z is a speed factor from 0.4 to 2.0 that also sets brightness in
    /// Draw.
    /// </summary>
    readonly Vector3[] stars = new Vector3[70];
    int popPts;
    float popT;
    Vector2 popPos;

    public override Vector2 PlayerPos { get { return new Vector2(sx, SY); } }
    public override bool Controllable { get { return st == St.Play && shipAlive; } }

    public SwarmGame()
    {
        for (int i = 0; i < stars.Length; i++)
            stars[i] = new Vector3(rng.Next(240), rng.Next(320), 0.4f + (float)rng.NextDouble() * 1.6f);
    }

    protected override void OnNewGame()
    {
        nextExtra = 20000; extraEvery = 50000;
        sx = 120; shipAlive = true;
        StartStage();
    }

    /// <summary>
    /// Duplicates the first and last control point so the spline passes through every point, ends
    /// included. It samples each span at 10 steps and then appends the end point. For 7 control
    /// points that gives 6 spans, or 61 points. len then accumulates chord lengths so At can walk
    /// the path by distance.
    /// </summary>
    static Path MakePath(Vector2[] cp, bool mirror)
    {
        var pts = new List<Vector2>();
        foreach (var p in cp) pts.Add(mirror ? new Vector2(240 - p.x, p.y) : p);
        var ext = new List<Vector2> { pts[0] }; ext.AddRange(pts); ext.Add(pts[pts.Count - 1]);
        var path = new Path();
        const int seg = 10;
        for (int i = 1; i < ext.Count - 2; i++)
            for (int k = 0; k < seg; k++)
                path.pts.Add(CR(ext[i - 1], ext[i], ext[i + 1], ext[i + 2], k / (float)seg));
        path.pts.Add(pts[pts.Count - 1]);
        path.len.Add(0);
        for (int i = 1; i < path.pts.Count; i++) path.len.Add(path.len[i - 1] + Vector2.Distance(path.pts[i - 1], path.pts[i]));
        path.total = path.len[path.len.Count - 1];
        return path;
    }
    /// <summary>
    /// Uniform Catmull-Rom segment between p1 and p2: t = 0 returns p1 and t = 1 returns p2.
    /// </summary>
    static Vector2 CR(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
    {
        float t2 = t * t, t3 = t2 * t;
        return 0.5f * ((2 * p1) + (p2 - p0) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2 + (3 * p1 - p0 - 3 * p2 + p3) * t3);
    }
    /// <summary>
    /// Scans for the first sample whose cumulative length reaches s and interpolates inside that
    /// segment. For example, with len 20 and 30 and s = 25, f = 0.5. Distances past total return
    /// the end point, and the 0.0001 guard covers zero-length segments.
    /// </summary>
    static Vector2 At(Path p, float s)
    {
        if (s <= 0) return p.pts[0];
        for (int i = 1; i < p.pts.Count; i++)
            if (p.len[i] >= s)
            {
                float seg = p.len[i] - p.len[i - 1];
                float f = seg > 0.0001f ? (s - p.len[i - 1]) / seg : 0;
                return Vector2.Lerp(p.pts[i - 1], p.pts[i], f);
            }
        return p.pts[p.pts.Count - 1];
    }

    void StartStage()
    {
        foes.Clear(); pShots.Clear(); eShots.Clear();
        // Bonus rounds fall on levels 3, 7, 11 and so on; for level 7, (7 - 3) % 4 = 0.
        bonusStage = Level >= 3 && ((Level - 3) % 4) == 0;
        // attackT only starts counting once entranceDone is set, because Attack returns early
        // before that.
        entranceDone = false; formT = 0; stageT = 0; attackT = 2.5f; bonusHits = 0;

        if (bonusStage)
        {
            // five challenging-stage waves of eight, none return fire
            for (int w = 0; w < 5; w++)
            {
                // Waves 0, 1, 3 and 4 use PBonus and wave 2 uses PTop; odd waves are mirrored.
                // Type cycles 0, 1, 2, 0, 1 with hp 1, so commanders here fall to one shot. Waves
                // start 2.4 s apart with 0.15 s between foes, 40 in all, matching the perfect
                // check in Step.
                var path = MakePath(w == 2 ? PTop : PBonus, (w % 2) == 1);
                for (int n = 0; n < 8; n++)
                {
                    foes.Add(new Foe
                    {
                        type = w % 3, hp = 1, row = 0, col = 0,
                        spawnAt = 0.3f + w * 2.4f + n * 0.15f, path = path
                    });
                }
            }
        }
        else
        {
            var p1 = MakePath(PTop, false);
            var p2 = MakePath(PTop, true);
            var p3 = MakePath(PBottom, false);
            var p4 = MakePath(PBottom, true);
            var p5 = MakePath(PSide, false);
            var p6 = MakePath(PSide, true);

            // Five groups of 8 make 40 foes over rows 0 to 4 and columns 0 to 9. Within a pair the
            // second foe trails by 0.15 s, and successive pairs are 0.3 s apart.
            float t0 = 0.3f;
            // first wave from the top, one pair down each side
            int[] pair1cols = { 3, 4 }, pair2cols = { 5, 6 };
            for (int w = 0; w < 2; w++)
            {
                AddFoe(1, pair1cols[w], p1, t0 + w * 0.30f);     // bee, left path
                AddFoe(3, pair1cols[w], p1, t0 + w * 0.30f + 0.15f);
                AddFoe(1, pair2cols[w], p2, t0 + w * 0.30f);
                AddFoe(3, pair2cols[w], p2, t0 + w * 0.30f + 0.15f);
            }
            t0 = 2.8f;    // the commanders with their escorts, from the bottom left
            for (int w = 0; w < 4; w++) { AddFoe(0, 3 + w, p3, t0 + w * 0.30f); AddFoe(2, 3 + w, p3, t0 + w * 0.30f + 0.15f); }
            t0 = 5.3f;
            int[] cols3 = { 1, 2, 7, 8 };
            for (int w = 0; w < 4; w++) { AddFoe(1, cols3[w], p4, t0 + w * 0.30f); AddFoe(2, cols3[w], p4, t0 + w * 0.30f + 0.15f); }

            t0 = 7.8f;    // the lower rows, in from either side
            int[] cols5 = { 0, 1, 2, 7, 8, 9 };
            for (int w = 0; w < 6; w++) AddFoe(3, cols5[w], p5, t0 + w * 0.15f);
            AddFoe(4, 4, p5, t0 + 0.90f); AddFoe(4, 5, p5, t0 + 1.05f);
            t0 = 10.3f;
            int[] cols6 = { 0, 1, 2, 3, 6, 7, 8, 9 };
            for (int w = 0; w < 8; w++) AddFoe(4, cols6[w], p6, t0 + w * 0.15f);
        }
        st = St.Intro; msgT = 0;
    }

    /// <summary>
    /// Type comes from the row: row 0 is a commander (type 2, hp 2), rows 1 and 2 are type 1, and
    /// lower rows are type 0.
    /// </summary>
    void AddFoe(int row, int col, Path path, float at)
    {
        int type = row == 0 ? 2 : (row <= 2 ? 1 : 0);
        foes.Add(new Foe { type = type, row = row, col = col, hp = type == 2 ? 2 : 1, spawnAt = at, path = path });
    }

    /// <summary>
    /// Columns sit 17 apart around x = 120, with column 4.5 as the centre: column 0 lands at 43.5
    /// and column 9 at 196.5 before sway. Rows are 15 apart from y = 44. The entrance sway shifts
    /// everything by up to 12 sideways; the later breathing scales spacing by up to 7%, which
    /// leaves row 0 at y = 44.
    /// </summary>
    Vector2 Slot(Foe f)
    {
        // formation sways during the entrance, then breathes in and out
        float breathe = entranceDone ? Mathf.Sin(formT * 1.7f) * 0.07f : 0;
        float sway = entranceDone ? 0 : Mathf.Sin(formT * 1.3f) * 12f;
        float x = 120 + sway + (f.col - 4.5f) * 17f * (1 + breathe);
        float y = 44 + f.row * 15f * (1 + breathe);
        return new Vector2(x, y);
    }

    public override void Step()
    {
        // These timers, the star scroll and explosion ageing run before the state checks, so they
        // keep going during Intro and Clear.
        msgT += DT; PlayTime += DT;
        if (popT > 0) popT -= DT;
        for (int i = 0; i < stars.Length; i++)
        {
            // A star that passes the bottom restarts at y = 22 with a new random x.
            var s = stars[i]; s.y += s.z * 40 * DT; if (s.y > 320) { s.y = 22; s.x = rng.Next(240); }
            stars[i] = s;
        }
        for (int i = booms.Count - 1; i >= 0; i--) { booms[i].t += DT; if (booms[i].t > (booms[i].big ? 1.2f : 0.45f)) booms.RemoveAt(i); }

        // Intro and Clear return early, so foes and shots stay frozen while their messages show.
        if (st == St.Intro) { if (msgT > 2f) { st = St.Play; msgT = 0; } return; }
        // After 1.8 s, or 3.5 s on a bonus round, the level advances and StartStage rebuilds every
        // list.
        if (st == St.Clear) { if (msgT > (bonusStage ? 3.5f : 1.8f)) { Level++; StartStage(); } return; }

        stageT += DT; formT += DT;
        if (st == St.Play && shipAlive) UpdatePlayer();
        // A life is taken only after 2 s of Dying; reaching zero sets GameOver and skips the rest
        // of the tick.
        if (st == St.Dying && msgT > 2f)
        {
            Lives--;
            if (Lives <= 0) { Lives = 0; GameOver = true; return; }
            st = St.Respawn; msgT = 0;
        }
        // The ship returns once no foe is diving and 1.2 s have passed, or after 4 s regardless.
        // Enemy shots are cleared at that moment.
        if (st == St.Respawn)
        {
            bool divingClear = true;
            foreach (var f in foes) if (f.mode == 4) divingClear = false;
            if ((divingClear && msgT > 1.2f) || msgT > 4f) { shipAlive = true; sx = 120; st = St.Play; msgT = 0; eShots.Clear(); }
        }

        // Player shots are removed above y = 18; enemy shots are removed past the bottom or either
        // side.
        for (int i = pShots.Count - 1; i >= 0; i--) { pShots[i].y += pShots[i].vy * DT; if (pShots[i].y < 18) pShots.RemoveAt(i); }
        for (int i = eShots.Count - 1; i >= 0; i--) { var s = eShots[i]; s.x += s.vx * DT; s.y += s.vy * DT; if (s.y > 325 || s.x < -5 || s.x > 245) eShots.RemoveAt(i); }

        // Foes keep moving during Dying and Respawn as well as Play.
        foreach (var f in foes) UpdateFoe(f);

        // formation settles once everyone's home
        if (!entranceDone && !bonusStage)
        {
            // Killed or gone foes (modes 6 and 7) also count as home. Bonus rounds never set
            // entranceDone, so Attack never runs there and the formation keeps swaying.
            bool all = true;
            foreach (var f in foes) if (f.mode < 3) { all = false; break; }
            if (all) entranceDone = true;
        }

        Attack();
        Collide();

        bool live = false;
        foreach (var f in foes) if (f.mode != 6 && f.mode != 7) live = true;
        // Clearing is only checked in Play, so a last foe taken down together with the ship delays
        // the clear until after respawn. Bonus pay is 10000 for all 40 hits, otherwise 100 each;
        // 32 hits pays 3200.
        if (!live && st == St.Play)
        {
            if (bonusStage) AddScore(bonusHits == 40 ? 10000 : bonusHits * 100);
            st = St.Clear; msgT = 0;
            Sfx.Play("clear", 1f);
        }
    }

    void UpdatePlayer()
    {
        sx = Mathf.Clamp(sx + Pad.Stick.x * 100f * DT, 10, 230);
        fireCd -= DT;
        // A fresh press fires regardless of cooldown, while holding fires every 0.28; either way
        // no more than two player shots exist at once.
        if ((Pad.Pressed(Pad.A) || (Pad.Held(Pad.A) && fireCd <= 0)) && pShots.Count < 2)
        {
            pShots.Add(new Shot { x = sx, y = 285, vy = -340 });
            fireCd = 0.28f; Actions++;
            Sfx.Play("shoot", 1f);
        }
    }

    void UpdateFoe(Foe f)
    {
        // Entry speed grows 4 per level up to level 10: 154 at level 1 and 190 from level 10, then
        // scaled by D.
        float pathSpeed = (150f + Mathf.Min(Level, 10) * 4f) * D;

        switch (f.mode)
        {
            case 0:   // waiting, off screen above
                if (stageT >= f.spawnAt)
                {
                    f.mode = 1; f.s = 0;
                    var p0 = At(f.path, 0); f.x = p0.x; f.y = p0.y;
                    // From level 2, each foe has a 25% chance to carry one shot into its entrance.
                    f.shots = (Level >= 2 && rng.NextDouble() < 0.25) ? 1 : 0;
                }
                break;
            case 1: // following the entrance path
            {
                f.s += pathSpeed * DT;
                var v = At(f.path, f.s);
                // Heading is taken from the step just made, so it is computed before x and y are
                // overwritten.
                f.a = Mathf.Atan2(v.y - f.y, v.x - f.x);
                f.x = v.x; f.y = v.y;
                // some fire while they're still on the way in
                if (f.shots > 0 && !bonusStage && f.y > 100 && shipAlive && rng.NextDouble() < 0.02)
                { f.shots--; FireAt(f.x, f.y); }
                // At the path end, bonus foes go straight to mode 7 with no score; the rest head
                // for their slot.
                if (f.s >= f.path.total) { f.mode = bonusStage ? 7 : 2; }
                break;
            }
            case 2:   // sliding across to the formation spot
            {
                Vector2 tg = Slot(f);
                Vector2 d = tg - new Vector2(f.x, f.y);
                float mov = 150f * D * DT;
                // Snaps onto the slot once it is within one step, so the foe cannot overshoot it.
                if (d.magnitude <= mov) { f.x = tg.x; f.y = tg.y; f.mode = 3; }
                else { d.Normalize(); f.x += d.x * mov; f.y += d.y * mov; f.a = Mathf.Atan2(d.y, d.x); }
                break;
            }
            case 3:
            {
                Vector2 tg = Slot(f);
                // Re-reads Slot every tick so sway and breathing carry the foe; -PI/2 faces up,
                // since y grows downward.
                f.x = tg.x; f.y = tg.y; f.a = -Mathf.PI / 2;
                break;
            }
            case 4: Dive(f); break;
            case 5:   // rejoining formation from the top
            {
                // Same approach as mode 2, but it starts from y = -14 above the slot, where Dive
                // put it.
                Vector2 tg = Slot(f);
                float mov = 150f * D * DT;
                Vector2 d = tg - new Vector2(f.x, f.y);
                if (d.magnitude <= mov) { f.x = tg.x; f.y = tg.y; f.mode = 3; }
                else { d.Normalize(); f.x += d.x * mov; f.y += d.y * mov; f.a = Mathf.Atan2(d.y, d.x); }
                break;
            }
        }
    }

    void Dive(Foe f)
    {
        f.t += DT;
        // Base speeds are 115 for commanders, 125 for type 1 and 135 for type 0, plus 1.5% per
        // level capped at level 12 (x1.18).
        float spd = (f.type == 2 ? 115f : (f.type == 1 ? 125f : 135f)) * D * (1 + Mathf.Min(Level, 12) * 0.015f);
        // loop out to the side first, then curve toward where they're aiming
        if (f.t < 0.55f) f.a += (f.side * Mathf.PI / 0.55f) * DT;
        else
        {
            // After the loop, the first 0.55 s turned the heading by side times PI, from up to
            // down. From then on it steers at up to 2.4 rad per DT unit toward a target that type
            // 1 weaves 34 either side of. The wanted angle always has a downward part; a 60 offset
            // gives atan2(1, 1), or 45 degrees. Commanders drift their target toward the ship at
            // 40 per unit.
            float target = f.tx + (f.type == 1 ? Mathf.Sin(f.t * 4f) * 34f : 0);
            float want = Mathf.Atan2(1f, Mathf.Clamp((target - f.x) / 60f, -1.2f, 1.2f));
            float diff = Mathf.DeltaAngle(f.a * Mathf.Rad2Deg, want * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            float maxTurn = 2.4f * DT;
            f.a += Mathf.Clamp(diff, -maxTurn, maxTurn);
            if (f.type == 2) f.tx = Mathf.MoveTowards(f.tx, sx, 40f * DT);
        }
        f.x += Mathf.Cos(f.a) * spd * DT;
        f.y += Mathf.Sin(f.a) * spd * DT;

        // With two or more shots left a foe may fire below y = 110, with one left below y = 160,
        // and never past y = 235.
        if (f.shots > 0 && shipAlive && f.y > 110 + (2 - Mathf.Min(f.shots, 2)) * 50f && f.y < 235f)
        { f.shots--; FireAt(f.x, f.y); }

        // A diver leaving the screen is placed above its slot at y = -14 and switches to
        // rejoining.
        if (f.y > 335 || f.x < -24 || f.x > 264) { f.mode = 5; var t = Slot(f); f.x = t.x; f.y = -14; }
    }

    void FireAt(float x, float y)
    {
        // Enemy shots are capped at 8. Each aims at the ship's current x: it finds the flight time
        // to SY, at least 0.3, and spreads the x gap over it. For example, from y = 150 with vy =
        // 160, time is 0.9, and a gap of 45 gives vx = 50. vx is limited to 70 either way.
        if (eShots.Count >= 8) return;
        float vy = 160f * D;
        float time = Mathf.Max(0.3f, (SY - y) / vy);
        eShots.Add(new Shot { x = x, y = y + 5, vx = Mathf.Clamp((sx - x) / time, -70, 70), vy = vy });
    }

    void Attack()
    {
        if (!entranceDone || !shipAlive || st != St.Play || bonusStage) return;
        attackT -= DT;
        if (attackT > 0) return;
        // The interval is 2.8 at level 1 and drops 0.18 per level to a floor of 0.8, reached at
        // level 13, then is divided by D.
        attackT = Mathf.Max(0.8f, 2.8f - 0.18f * (Level - 1)) / D;
        int diving = 0;
        foreach (var f in foes) if (f.mode == 4 || f.mode == 5) diving++;
        // Cap on foes diving or rejoining at once: 2 at level 1, rising one every two levels to 7
        // at level 10.
        int max = Mathf.Min(2 + Level / 2, 7);
        if (diving >= max) return;
        cand.Clear();
        foreach (var f in foes) if (f.mode == 3) cand.Add(f);
        if (cand.Count == 0) return;
        // Sometimes a commander dives with up to two escorts from the row
        // below, otherwise a single foe from the formation goes.
        Foe leader = null;
        // 30% of launches try a commander, falling back to a single random foe when none sits in
        // the formation.
        if (rng.NextDouble() < 0.3)
        {
            var cmds = cand.FindAll(f => f.type == 2);
            if (cmds.Count > 0) leader = cmds[rng.Next(cmds.Count)];
        }
        if (leader != null)
        {
            // Escorts come from row 1 within one column of the leader and copy its side, so they
            // loop the same way; Launch would otherwise pick side from each escort's own x.
            Launch(leader);
            int joined = 0;
            foreach (var f in cand)
                if (joined < 2 && f.row == 1 && Mathf.Abs(f.col - leader.col) <= 1 && f.mode == 3)
                { Launch(f); f.side = leader.side; joined++; }
        }
        else
        {
            Launch(cand[rng.Next(cand.Count)]);
        }
    }

    void Launch(Foe f)
    {
        // Starts facing up; side is -1 left of centre and 1 otherwise, and tx locks the ship's x
        // at launch. Commanders get 2 shots and others 1, with one more from level 5.
        f.mode = 4; f.t = 0;
        f.a = -Mathf.PI / 2;
        f.side = f.x < 120 ? -1 : 1;
        f.tx = sx;
        f.shots = (f.type == 2 ? 2 : 1) + (Level >= 5 ? 1 : 0);
        Sfx.Play("dive", 0.6f);
    }

    void Collide()
    {
        // player shots
        for (int i = pShots.Count - 1; i >= 0; i--)
        {
            // Backward iteration keeps RemoveAt safe; each shot hits at most one foe in modes 1 to
            // 5, inside a box of plus or minus 6.5 by 6.
            var s = pShots[i];
            foreach (var f in foes)
            {
                if (f.mode < 1 || f.mode > 5) continue;
                if (Mathf.Abs(f.x - s.x) < 6.5f && Mathf.Abs(f.y - s.y) < 6f)
                {
                    HitFoe(f, false); pShots.RemoveAt(i); break;
                }
            }
        }
        // Returning right after KillShip is needed, since it clears eShots and the foreach over
        // that list must not continue.
        if (!shipAlive || st != St.Play) return;
        // enemy shots
        foreach (var s in eShots)
            if (Mathf.Abs(s.x - sx) < 4.5f && Mathf.Abs(s.y - SY) < 6f) { KillShip(); return; }
        // collision between ship and diving or incoming foes
        foreach (var f in foes)
        {
            // Only foes flying in or diving can ram; the foe is destroyed and scored as well as
            // the ship.
            if (f.mode == 4 || f.mode == 1)
                if (Mathf.Abs(f.x - sx) < 9 && Mathf.Abs(f.y - SY) < 8) { HitFoe(f, true); KillShip(); return; }
        }
    }

    void HitFoe(Foe f, bool kill)
    {
        // A ram forces hp to 0; Hits counts every hit, including the first hit on a commander that
        // survives it.
        f.hp = kill ? 0 : f.hp - 1;
        Hits++;
        if (f.hp > 0) { Sfx.Play("hit", 1f); return; }
        // Foes flying in, diving or rejoining pay more than those sitting
        // in the formation.
        bool committed = f.mode == 4 || f.mode == 1 || f.mode == 5;
        int pts = f.type == 0 ? (committed ? 100 : 50)
                : f.type == 1 ? (committed ? 160 : 80)
                : (committed ? 400 : 150);
        // On a bonus round hits are counted for the round-end bonus instead of scoring; the
        // floating score only appears for commanders downed outside the formation.
        if (bonusStage) bonusHits++; else AddScore(pts);
        if (f.type == 2 && committed) { popPts = pts; popT = 1.0f; popPos = new Vector2(f.x, f.y); }
        f.mode = 6;
        booms.Add(new Boom { x = f.x, y = f.y, c = f.type == 0 ? Gfx.Hex("#7dc8ff") : (f.type == 1 ? Gfx.Hex("#ffd040") : Gfx.Hex("#80ff90")) });
        Sfx.Play("boom", 0.7f);
    }

    void KillShip()
    {
        shipAlive = false; st = St.Dying; msgT = 0;
        booms.Add(new Boom { x = sx, y = SY, big = true, c = Color.white });
        // Both shot lists are cleared, so no stray shots remain when the ship respawns.
        eShots.Clear(); pShots.Clear();
        Sfx.Play("bigboom", 1f);
    }

    // ------------------------------------------------------------------ art

    static readonly Spr Ship = new Spr(new string[] {
        "......W......", "......W......", ".....WWW.....", ".....WCW.....",
        "..R..WCW..R..", "..R.WWWWW.R..", "..W.WWBWW.W..", ".WWWWBBBWWWW.",
        "WWWWWWBWWWWWW", "WWR.WW.WW.RWW", "W.R.......R.W"});
    /// <summary>
    /// Each foe kind has two frames that Draw alternates with flap; Drone is type 0, Hornet type 1
    /// and Cmd type 2.
    /// </summary>
    static readonly Spr Drone0 = new Spr(new string[] {
        "...BBBBB...", "..BLLLLLB..", ".BLCWLWCLB.", "BBBBBBBBBBB", "Y.B.B.B.B.Y", "...Y...Y..."});
    static readonly Spr Drone1 = new Spr(new string[] {
        "...BBBBB...", "..BLLLLLB..", ".BLWCLCWLB.", "BBBBBBBBBBB", ".Y.B.B.B.Y.", "..Y.....Y.."});
    static readonly Spr Hornet0 = new Spr(new string[] {
        "L.........L", "LL..RRR..LL", ".LL.RWR.LL.", "..LYYYYYL..", "...RRRRR...", "...YYYYY...", "...RRRRR...", "....YYY....", ".....R....."});
    static readonly Spr Hornet1 = new Spr(new string[] {
        "...........", "....RRR....", "LL..RWR..LL", "LLLYYYYYLLL", "..LRRRRRL..", "...YYYYY...", "...RRRRR...", "....YYY....", ".....R....."});
    static readonly Spr Cmd0 = new Spr(new string[] {
        "....X...X....", ".....X.X.....", "...XXXXXXX...", "..XXWKXKWXX..", ".XXXXXXXXXXX.",
        "XXX.XXXXX.XXX", "XX..xXXXx..XX", "X...xx.xx...X", "....x...x...."});
    static readonly Spr Cmd1 = new Spr(new string[] {
        "....X...X....", ".....X.X.....", "...XXXXXXX...", "..XXWKXKWXX..", ".XXXXXXXXXXX.",
        ".XX.XXXXX.XX.", "..X.xXXXx.X..", "....xx.xx....", "....x...x...."});

    public override void Draw()
    {
        for (int i = 0; i < stars.Length; i++)
        {
            var s = stars[i];
            // Each star hides for 15% of every half-unit cycle of PlayTime, with the phase offset
            // by index, so they twinkle.
            if (Mathf.Repeat(PlayTime * 2 + i * 0.37f, 1f) < 0.15f) continue;
            Gfx.Rect(s.x, s.y, 1, 1, Gfx.Hsv(i * 0.13f, 0.5f, 0.6f + 0.4f * s.z / 2f));
        }

        // Toggles the sprite frame three times per unit of formTime.
        bool flap = ((int)(formT * 3)) % 2 == 0;
        foreach (var f in foes)
        {
            if (f.mode == 0 || f.mode >= 6) continue;
            int rot = 0;
            // Rounds the heading to quarter turns: up (-PI/2) gives 0, right gives 1 and down
            // gives 2. The extra modulo handles negatives, so -PI gives -1 and wraps to 3. Foes in
            // the formation are drawn unrotated.
            if (f.mode != 3) rot = (Mathf.RoundToInt((f.a * Mathf.Rad2Deg + 90f) / 90f) % 4 + 4) % 4;
            Spr s = f.type == 0 ? (flap ? Drone0 : Drone1) : (f.type == 1 ? (flap ? Hornet0 : Hornet1) : (flap ? Cmd0 : Cmd1));
            // foes with two hits left tint green, all others purple
            Color tint = f.hp >= 2 ? Gfx.Hex("#40e070") : Gfx.Hex("#b060ff");
            Gfx.Sprite(s, f.x, f.y, tint, false, 1f, rot);
        }

        foreach (var s in pShots) { Gfx.Rect(s.x - 0.5f, s.y - 3, 1, 6, Gfx.Hex("#fff4a0")); Gfx.Rect(s.x - 0.5f, s.y - 3, 1, 2, Color.white); }
        // Enemy shots switch between red and white every twelfth of a PlayTime unit.
        foreach (var s in eShots) Gfx.Rect(s.x - 1, s.y - 2, 2, 4, ((int)(PlayTime * 12) % 2) == 0 ? Gfx.Hex("#ff5050") : Color.white);

        foreach (var b in booms) DrawBoom(b);
        if (shipAlive) Gfx.Sprite(Ship, sx, SY, Color.white);

        if (popT > 0f)
            Gfx.Text(popPts.ToString(), popPos.x, popPos.y, Gfx.Hex("#7dfcff"));

        DrawTopHud();
        DrawLives(Ship, Color.white, 12, 312, 14);
        // stage flags
        for (int i = 0; i < Mathf.Min(Level, 10); i++)
        {
            float x = 232 - i * 7;
            Gfx.Rect(x, 306, 1, 10, Gfx.Hex("#ffffff"));
            Gfx.Rect(x + 1, 306, 4, 4, (i % 5 == 4) ? Gfx.Hex("#ffd040") : Gfx.Hex("#ff4040"));
        }
        if (st == St.Intro) { Center(bonusStage ? "BONUS ROUND" : "STAGE " + Level, 160, Gfx.Hex("#7dfcff")); if (Level == 1) Center("PLAYER ONE", 145, Gfx.Hex("#ff5a5a")); }
        if (st == St.Respawn) Center("READY", 170, Gfx.Hex("#ff5a5a"));
        if (st == St.Clear && bonusStage)
        {
            Center("NUMBER OF HITS " + bonusHits, 150, Gfx.Hex("#7dfcff"));
            Center(bonusHits == 40 ? "PERFECT!  10000" : "BONUS " + (bonusHits * 100), 166, Gfx.Hex("#ffe040"));
        }
    }

    void DrawBoom(Boom b)
    {
        // f runs from 0 to 1 over the lifetime. Particles spread on a growing ring at 0.6 to 1.0
        // of r, chosen by (i * 37) % 5, and fade as f grows; the centre flash shows only for the
        // first 30%.
        float total = b.big ? 1.2f : 0.45f;
        float f = b.t / total;
        int n = b.big ? 16 : 10;
        float r = (b.big ? 20 : 9) * f + 1;
        for (int i = 0; i < n; i++)
        {
            float a = i * Mathf.PI * 2 / n + f * 1.3f;
            float rr = r * (0.6f + 0.4f * ((i * 37) % 5) / 4f);
            Color c = (i % 3 == 0 ? Color.white : (i % 3 == 1 ? b.c : Gfx.Hex("#ff6020")));
            c.a = 1 - f;
            Gfx.Rect(b.x + Mathf.Cos(a) * rr - 1, b.y + Mathf.Sin(a) * rr - 1, 2, 2, c);
        }
        if (f < 0.3f) Gfx.Circle(b.x, b.y, (b.big ? 7f : 4f) * (1 - f), new Color(1, 1, 0.8f, 1 - f * 2));
    }
}
