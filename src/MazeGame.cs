using UnityEngine;

/// <summary>
/// CIRCUIT CHASE - a four-bug maze game: eat every data bit, dodge the bugs,
/// and use the power cells to turn the bugs edible for a while. Bugs leave the
/// house by dot counter, switch between Scatter and Chase on a timer and are
/// frightened for a set time.
/// </summary>
public class MazeGame : ArcadeGame
{
    // ---- fixed-grid geometry ------------------------------------------------
    private const float T = 10f;      // one tile, in native pixels
    /// <summary>
    /// Positions are kept maze-local: tile k's centre is k*T+5 (tile 11 is x=115), and drawing adds
    /// MX and MY on top.
    /// </summary>
    private const float MX = 5f;      // maze left edge; centres sit on tile+5
    private const float MY = 44f;     // maze top edge
    private const int GW = 23;
    private const int GH = 21;
    private const int TROW = 9;       // the tunnel runs along this row

    // ---- maze art -----------------------------------------------------------
    // Walls '#', dots '.', power cells 'o', bug house gate '-', bug house 'H',
    // '_' = tunnel floor and eaten floor. Only '.', 'o' and '_' are walkable.
    private static readonly string[] Map = new string[]
    {
        "#######################",
        "#..........#..........#",
        "#o###.####.#.####.###o#",
        "#.....................#",
        "#.###.#.#######.#.###.#",
        "#.....#....#....#.....#",
        "#####.####.#.####.#####",
        "    #.#.........#.#    ",
        "#####.#.###-###.#.#####",
        "_____...#HHHHH#..._____",
        "#####.#.#######.#.#####",
        "    #.#.........#.#    ",
        "#####.#.#######.#.#####",
        "#..........#..........#",
        "#.###.###..#..###.###.#",
        "#o..#.............#..o#",
        "###.#.#.#######.#.#.###",
        "#.....#....#....#.....#",
        "#.########.#.########.#",
        "#.....................#",
        "#######################"
    };

    private static readonly int[] DX4 = { 0, -1, 0, 1 };
    private static readonly int[] DY4 = { -1, 0, 1, 0 };

    // ---- state --------------------------------------------------------------
    private enum St { Ready, Play, Eat, Dying, Clear }
    private St st = St.Ready;
    private float stT;                 // seconds in the current sub-state
    private float animT;               // frame clock (mouth, bug step)
    private bool longReady;            // first ready of a new maze waits a bit longer

    /// <summary>
    /// Indexed [x, y], while Map is indexed [y][x]; StartLevel copies one into the other.
    /// </summary>
    private readonly char[,] cell = new char[GW, GH];
    private int dotsLeft;              // power cells plus the small dots
    private int levelDots;             // eaten on this pass, for the fruit bonus

    // ---- shared bug house ---------------------------------------------------
    private int lifeDots;              // dots eaten since the last death
    private float noDotT;              // how long the house has gone without a dot
    private bool died;                 // a bug has already died on this pass
    public int DotsEaten;              // dots eaten this game

    // ---- player -------------------------------------------------------------
    private class Mover
    {
        public float x, y;             // centre in native px
        public int dx, dy;             // unit direction (0 when stopped)
    }
    private readonly Mover pl = new Mover();
    private int fx = -1;               // facing, used when stopped
    private int fy = 0;
    private int wantX, wantY;          // buffered turn, applied at a centre
    private float wantT;               // how long the held stick stays remembered
    private int pauseFrames;           // paused frames per dot

    // ---- bugs ---------------------------------------------------------------
    private class Bug : Mover
    {
        public int id;                 // palette + personality index
        public int house;              // 0 at home, 1 leaving, 2 out, 3 eaten, 4 returning
        public int cx, cy;             // scatter corner
        public bool fright;            // blue and edible right now
        public Color col;
    }
    private readonly Bug[] bugs = new Bug[4];
    /// <summary>
    /// Fixed seed and never reseeded on a new game, so each new instance draws the same sequence
    /// and a second game carries on from where the first left it.
    /// </summary>
    private readonly System.Random rng = new System.Random(1234);
    private readonly int[] opts = new int[4];

    // ---- mode timer ---------------------------------------------------------
    private int phase;                 // index into Phases
    private float phaseT;
    private float frightT;             // seconds left in the current fright
    private int chain;                 // bugs eaten on one fright

    // ---- bonus fruit --------------------------------------------------------
    private static readonly Spr[] Bonus = new Spr[]
    {
        new Spr(new string[]{
            ".....YY..",
            "....YY...",
            "...YY....",
            "..YYYYY..",
            "....YY...",
            "...YY....",
            "..YY.....",
            ".YY......"}),
        new Spr(new string[]{
            "..CCCCC..",
            ".CWCCCCC.",
            "CCCCCCCCC",
            ".CCCCCCC.",
            "..CCCCC..",
            "...CCC...",
            "....C...."}),
        new Spr(new string[]{
            ".S.S.S.S.",
            "GGGGGGGGG",
            "GgggggggG",
            "GgYYYYYgG",
            "GgggggggG",
            "GGGGGGGGG",
            ".S.S.S.S."}),
        new Spr(new string[]{
            "....Y....",
            "....Y....",
            "...YYY...",
            "YYYYYYYYY",
            ".YYYYYYY.",
            "..YYYYY..",
            "..YY.YY..",
            ".YY...YY."})
    };
    private float bonusT;
    private int popPts;                // score pop shown on top of the maze
    private float popT;
    private Vector2 popPos;

    // ---- sprites ------------------------------------------------------------
    public static readonly Spr Zip0 = new Spr(new string[]{
        "....SSSS...",
        "..SSWWWWSS.",
        ".SWWWWWWWWS",
        ".SWWWWWCCCS",
        "OSWWWWCCKCS",
        "YSWWWWCCKCS",
        "OSWWWWWCCCS",
        ".SWWWWWWWWS",
        "..SSWWWWSS.",
        "....SSSS...",
        "..........."});

    private static readonly Spr Zip1 = new Spr(new string[]{
        "....SSSS...",
        "..SSWWWWSS.",
        ".SWWWWWWWWS",
        ".SWWWWCCCCS",
        "YSWWWCCKKCS",
        "OSWWWCCKKCS",
        "YSWWWWCCCCS",
        ".SWWWWWWWWS",
        "..SSWWWWSS.",
        "....SSSS...",
        "..........."});

    private static readonly Spr BugA = new Spr(new string[]{
        "..x.....x..",
        "...x...x...",
        "...XXXXX...",
        "..XXXXXXX..",
        "xXXXXXXXXXx",
        ".XXXXxXXXX.",
        "xXXXXxXXXXx",
        ".XXXXxXXXX.",
        "xXXXXxXXXXx",
        "..XXXXXXX..",
        "..........."});

    private static readonly Spr BugB = new Spr(new string[]{
        "..x.....x..",
        "...x...x...",
        "...XXXXX...",
        "..XXXXXXX..",
        ".XXXXXXXXX.",
        "xXXXXxXXXXx",
        ".XXXXxXXXX.",
        "xXXXXxXXXXx",
        ".XXXXxXXXX.",
        "x.XXXXXXX.x",
        "..........."});

    private static readonly Color[] BugCols = new Color[]
    {
        Gfx.Hex ("#ff3b3b"),   // spark: straight at the player
        Gfx.Hex ("#a05cff"),   // flicker: ambushes three tiles ahead
        Gfx.Hex ("#9cff2e"),   // loop: flanks
        Gfx.Hex ("#ffb020")    // wander: its own rhythm
    };

    // ---------- ArcadeGame ----------

    public override string Title { get { return "CIRCUIT CHASE"; } }
    public override string Key { get { return "maze"; } }
    public override string Blurb { get { return "EAT THE DATA - DODGE THE BUGS"; } }
    public override Spr Icon { get { return Zip0; } }
    public override Color Accent { get { return Gfx.Hex ("#9a86ff"); } }
    public override string[] Help
    {
        get
        {
            return new string[] {
            "MOVE", " STICK / D-PAD",
            " ARROWS / WASD", "",
            "EAT ALL DATA BITS", "POWER CELLS MAKE", "BUGS EDIBLE"
            };
        }
    }

    public override Vector2 PlayerPos { get { return new Vector2 (pl.x, pl.y); } }

    /// <summary>True only once the maze is live - it pauses on the READY card and
    /// through the death flash, and the button must not do anything then.</summary>
    public override bool Controllable { get { return st == St.Play; } }

    /// <summary>This maze's Scatter / Chase schedule, read from ChaseRules.</summary>
    private float[] Phases { get { return ChaseRules.ModesFor (Level); } }

    private bool Scatter
    {
        // Even phases are Scatter and odd ones Chase; once phase runs past the schedule's end, it
        // stays Chase for good.
        get { return phase < Phases.Length && (phase % 2) == 0; }
    }

    /// <summary>0 normal, 1 first angry level, 2 fully angry first bug, from ChaseRules.</summary>
    private int AngryLevel
    {
        get
        {
            // Level 2 is tested first so that it wins whenever both thresholds are met.
            if (dotsLeft <= ChaseRules.AngryDots2 (Level)) return 2;
            if (dotsLeft <= ChaseRules.AngryDots1 (Level)) return 1;
            return 0;
        }
    }

    protected override void OnNewGame ()
    {
        nextExtra = 10000;
        extraEvery = 0;              // one extra life at 10 000, no repeats
        DotsEaten = 0;
        longReady = true;
        StartLevel ();
    }

    /// <summary>Build this screen's maze - first call on a new game, then every level.</summary>
    private void StartLevel ()
    {
        // refill the maze and count its dots afresh
        dotsLeft = 0;
        for (int y = 0; y < GH; y++)
        {
            for (int x = 0; x < GW; x++)
            {
                char c = Map[y][x];
                cell[x, y] = c;
                if (c == '.' || c == 'o') dotsLeft++;
            }
        }
        levelDots = 0;
        died = false;
        bonusT = 0f;
        ResetActors ();
    }

    /// <summary>Put the actors back in their start spots - after a level or a death.</summary>
    private void ResetActors ()
    {
        // Tile (11,15) holds a dot, so the first live step of a level eats it before the player
        // has moved.
        pl.x = 5f + 11 * T;
        pl.y = 5f + 15 * T;
        pl.dx = 0; pl.dy = 0;
        fx = -1; fy = 0;
        wantX = wantY = 0;
        pauseFrames = 0;

        for (int i = 0; i < 4; i++)
        {
            if (bugs[i] == null) bugs[i] = new Bug ();
            bugs[i].id = i;
            bugs[i].col = BugCols[i];
            bugs[i].fright = false;
        }
        // Arguments after the position are house, dx, dy and the scatter corner; the corners lie
        // off the grid (row -2 or 22), which is fine because targets are only used for distances.
        Place (bugs[0], 5f + 11 * T, 5f + 7 * T, 2, -1, 0, 22, -2);   // spark, starts outside
        Place (bugs[1], 5f + 11 * T, 5f + 9 * T, 0, 0, -1, 0, -2);    // flicker, centre
        Place (bugs[2], 5f + 10 * T, 5f + 9 * T, 0, 0, 1, 22, 22);    // loop, flanks
        Place (bugs[3], 5f + 12 * T, 5f + 9 * T, 0, 0, -1, 0, 22);    // wander
        phase = 0; phaseT = 0f; frightT = 0f;
        lifeDots = 0; noDotT = 0f;
        st = St.Ready; stT = 0f;
    }

    private static void Place (Bug b, float x, float y, int house, int dx, int dy,
                               int cx, int cy)
    {
        b.x = x; b.y = y; b.house = house; b.dx = dx; b.dy = dy; b.cx = cx; b.cy = cy;
    }

    // ---------- the step ----------

    private static int Tx (float x) { return Mathf.FloorToInt (x / T); }
    private static int Ty (float y) { return Mathf.FloorToInt (y / T); }

    private char Cell (int x, int y)
    {
        if (y < 0 || y >= GH) return '#';
        // Off-grid columns are open only on the tunnel row, so a mover at either tunnel mouth can
        // keep going and wrap; every other way out reads as wall.
        if (x < 0 || x >= GW) return (y == TROW) ? '_' : '#';
        return cell[x, y];
    }

    private static bool Open (char c) { return c == '.' || c == 'o' || c == '_'; }

    public override void Step ()
    {
        stT += DT; animT += DT; PlayTime += DT;
        if (popT > 0f) popT -= DT;

        switch (st)
        {
        case St.Ready:
            // a line of text up first, then the maze wakes up
            if (stT >= (longReady ? 2.2f : 1.5f)) { st = St.Play; stT = 0f; longReady = false; }
            return;
        case St.Eat:
            // pause over the caught bug so the eye can follow it to the house
            if (stT >= 0.6f) { st = St.Play; stT = 0f; }
            return;
        case St.Dying:
            if (stT >= 1.8f)
            {
                Lives--;
                if (Lives <= 0) { Lives = 0; GameOver = true; return; }
                died = true;
                // Only the actors are reset here; eaten dots stay eaten, and the died flag
                // switches the house to the fixed release counts for the rest of the level.
                ResetActors ();
            }
            return;
        case St.Clear:
            // StartLevel refills the dots and then resets the actors, which puts the state back to
            // Ready.
            if (stT >= 2.4f) { Level++; longReady = true; StartLevel (); }
            return;
        }

        noDotT += DT;
        UpdatePhase ();
        UpdatePlayer ();
        Collide ();
        // A catch or a death on the player's move freezes the bugs for this step; the second
        // Collide catches bugs that walk into a player who has not moved.
        if (st != St.Play) return;
        UpdateBugs ();
        Collide ();
        if (st != St.Play) return;

        if (bonusT > 0f)
        {
            bonusT -= DT;
            // grab the fruit on its tile below the bug house
            if (Tx (pl.x) == 11 && Ty (pl.y) == 11)
            {
                int pts = ChaseRules.BonusFor (Level);
                AddScore (pts); Pop (pts, 5f + 11 * T, 5f + 11 * T);
                bonusT = 0f;
                Sfx.Play ("bonus");
            }
        }

        // This is checked after both collisions, so a death on the step that eats the last dot
        // wins; the clear then fires on the first live step after the reset, since dotsLeft is
        // still 0.
        if (dotsLeft <= 0) { st = St.Clear; stT = 0f; Sfx.Play ("clear"); }
    }

    private void Pop (int pts, float x, float y)
    {
        popPts = pts; popT = 1.2f; popPos = new Vector2 (x, y);
    }

    /// <summary>This screen's speeds, from ChaseRules, in tiles per second.</summary>
    private float PlayerSpeed ()
    {
        ChaseRules.Speeds s = ChaseRules.SpeedsFor (Level);
        return (frightT > 0f ? s.playerFright : s.player) * ChaseRules.FullSpeedTilesPerSec * D;
    }

    private float BugSpeed (Bug b)
    {
        // A flat 15 that ignores level, difficulty scaling and the tunnel, so eyes always travel
        // at the same rate.
        if (b.house == 3) return 15f;            // eaten: fast back to the house
        ChaseRules.Speeds s = ChaseRules.SpeedsFor (Level);
        float unit = ChaseRules.FullSpeedTilesPerSec * D;
        // Columns 0-4 and 18-22 of row 9 are the '_' runs; this is tested before fright and anger,
        // so every bug slows down there.
        bool tunnel = Ty (b.y) == TROW && (Tx (b.x) <= 4 || Tx (b.x) >= 18);
        if (tunnel) return s.tunnel * unit;
        if (b.fright) return s.bugFright * unit;
        // the first bug speeds up as the dots run low
        if (b.id == 0 && AngryLevel == 2) return s.angry2 * unit;
        if (b.id == 0 && AngryLevel == 1) return s.angry1 * unit;
        return s.bug * unit;
    }

    // ---------- Scatter / Chase ----------

    private void UpdatePhase ()
    {
        if (frightT > 0f)
        {
            frightT -= DT;
            if (frightT <= 0f)
            {
                frightT = 0f;
                foreach (Bug b in bugs) b.fright = false;
            }
            // The Scatter/Chase timer is frozen for the whole fright and resumes where it left
            // off.
            return;
        }
        if (phase < Phases.Length)
        {
            phaseT += DT;
            if (phaseT >= Phases[phase])
            {
                phase++; phaseT = 0f;
                // a fresh phase reverses every bug already on patrol
                foreach (Bug b in bugs) if (b.house == 2) { b.dx = -b.dx; b.dy = -b.dy; }
            }
        }
    }

    // ---------- the player ----------

    private void UpdatePlayer ()
    {
        int sx = Pad.DX, sy = Pad.DY;
        if (sx != 0 && sy != 0)              // force one axis so buffering stays clear
        {
            // With a diagonal held, a horizontal run keeps the vertical part as a buffered turn;
            // otherwise the horizontal part wins.
            if (pl.dx != 0) sx = 0; else sy = 0;
        }
        if (sx != 0 || sy != 0) { wantX = sx; wantY = sy; wantT = 0.35f; }
        else if (wantT > 0f) { wantT -= DT; if (wantT <= 0f) { wantX = 0; wantY = 0; } }

        // reversing never needs the centre - flip now
        if ((wantX != 0 || wantY != 0) && wantX == -pl.dx && wantY == -pl.dy)
        {
            pl.dx = wantX; pl.dy = wantY;
        }

        // The reversal above still happens during the dot pause; only the movement is skipped.
        if (pauseFrames > 0) { pauseFrames--; return; }   // the short pause after a dot
        Advance (pl, PlayerSpeed () * T * DT, PlayerCenter);
        if (pl.dx != 0 || pl.dy != 0) { fx = pl.dx; fy = pl.dy; }
        Eat ();
    }

    /// <summary>At a tile centre: take a buffered turn if its way is open, else follow on.</summary>
    private void PlayerCenter (Mover m)
    {
        int tx = Tx (m.x), ty = Ty (m.y);
        if (wantX != 0 || wantY != 0)
        {
            if (Open (Cell (tx + wantX, ty + wantY)))
            {
                m.dx = wantX; m.dy = wantY;
                return;
            }
        }
        // Blocked ahead with no usable turn: stop on this centre, facing is kept in fx/fy.
        if (!Open (Cell (tx + m.dx, ty + m.dy))) { m.dx = 0; m.dy = 0; }
    }

    /// <summary>
    /// Distance-driven movement: at most one tile a step, snapped exactly onto each
    /// tile centre crossed, so a fast step never skips a cell or a turn decision.
    /// </summary>
    private void Advance (Mover m, float dist, System.Action<Mover> onCenter)
    {
        // Each pass moves to at most the next centre, and 12 passes cap how many centres one step
        // can cross.
        for (int guard = 0; guard < 12 && dist > 0.0001f; guard++)
        {
            // snap last step's arrival onto the centre so the test below is exact
            float ccx = Mathf.Floor (m.x / T) * T + 5f;
            float ccy = Mathf.Floor (m.y / T) * T + 5f;
            // A 0.001 px tolerance treats a mover that landed on a centre last step as sitting on
            // it, and snaps it there exactly.
            if (Mathf.Abs (m.x - ccx) < 0.001f && Mathf.Abs (m.y - ccy) < 0.001f)
            {
                m.x = ccx; m.y = ccy;
                onCenter (m);
                // The onCenter callback may stop the mover; nothing more to do this step.
                if (m.dx == 0 && m.dy == 0) return;
            }
            else if (m.dx == 0 && m.dy == 0) return;

            // target: bump onto the centre we are not already sitting on
            float tx = m.x, ty = m.y;
            // If the centre of this tile is at or behind us along the direction of travel, aim for
            // the next tile's centre instead: x=117 moving right aims at 125 (need 8), while x=112
            // aims at 115 (need 3).
            if (m.dx != 0) { tx = ccx; if ((ccx - m.x) * m.dx <= 0.0001f) tx = ccx + m.dx * T; }
            else { ty = ccy; if ((ccy - m.y) * m.dy <= 0.0001f) ty = ccy + m.dy * T; }
            float need = Mathf.Abs (tx - m.x) + Mathf.Abs (ty - m.y);
            if (dist < need)
            {
                // Not enough distance left to reach the next centre: move partway and stop short
                // of it.
                m.x += m.dx * dist; m.y += m.dy * dist;
                Wrap (m);
                return;
            }
            m.x = tx; m.y = ty; dist -= need;
            Wrap (m);
        }
    }

    private static void Wrap (Mover m)
    {
        float W = GW * T;
        // The maze is 230 px wide; x is kept in [0, 230), so a mover leaving one tunnel mouth
        // appears at the other.
        if (m.x < 0f) m.x += W; else if (m.x >= W) m.x -= W;
    }

    private void Eat ()
    {
        int tx = Tx (pl.x), ty = Ty (pl.y);
        if (tx < 0 || tx >= GW || ty < 0 || ty >= GH) return;
        char c = cell[tx, ty];
        if (c != '.' && c != 'o') return;
        cell[tx, ty] = '_';
        dotsLeft--; DotsEaten++; levelDots++; lifeDots++; noDotT = 0f;
        Actions++;
        if (c == '.')
        {
            AddScore (ChaseRules.DotPts);
            pauseFrames = 1;                 // one frame's pause, the chomp
            Sfx.Play ("dot", 0.6f);
        }
        else
        {
            AddScore (ChaseRules.PowerPts);
            pauseFrames = 3;                 // three frames' pause on a power cell
            StartFright ();
        }
        // The counts are per level and survive deaths; a second trigger restarts the 9.5 s timer.
        if (levelDots == ChaseRules.BonusAt1 || levelDots == ChaseRules.BonusAt2) bonusT = 9.5f;
    }

    private void StartFright ()
    {
        Sfx.Play ("power");
        float f = ChaseRules.FrightFor (Level);
        // Difficulty 0 lengthens the fright by a quarter and 2 cuts it to 80%; any other value
        // leaves it unchanged.
        f *= Settings.Difficulty == 0 ? 1.25f : Settings.Difficulty == 2 ? 0.8f : 1f;
        frightT = f; chain = 0;
        foreach (Bug b in bugs)
        {
            if (b.house == 3 || b.house == 4) continue;      // eyes stay eyes
            // A zero-length fright turns nobody blue, but the reversal below still happens.
            if (f > 0f) b.fright = true;
            // Only bugs out on patrol reverse; bugs still in the house or leaving it turn blue
            // without turning around.
            if (b.house == 2) { b.dx = -b.dx; b.dy = -b.dy; }
        }
    }

    // ---------- the bugs ----------

    private void UpdateBugs ()
    {
        // only the first bug still at home may be released on this step
        Bug next = null;
        // Array order, so a lower id is always released before a higher one.
        foreach (Bug b in bugs) if (b.house == 0) { next = b; break; }
        // Resetting the idle timer means each bug waits its own full idle time.
        if (next != null && ShouldRelease (next)) { next.house = 1; noDotT = 0f; }

        foreach (Bug b in bugs)
        {
            switch (b.house)
            {
            case 0:              // bobbing between the two house tiles
                if (b.dy == 0) b.dy = 1;
                // The bob is per second, while the lift and eye slide below move a fixed number of
                // px per step.
                b.y += b.dy * 15f * DT;
                if (b.y < 92f) { b.y = 92f; b.dy = 1; }
                else if (b.y > 98f) { b.y = 98f; b.dy = -1; }
                break;
            case 1:              // up and out through the gate
                float lift = 2f / 3f;
                // Slide towards the house centre (115,95) first, then straight up through the gate
                // to the centre of tile (11,7) at y=75.
                if (Mathf.Abs (b.x - 115f) > 0.001f)
                {
                    b.x = Mathf.MoveTowards (b.x, 115f, lift);
                    b.y = Mathf.MoveTowards (b.y, 95f, lift);
                }
                else
                {
                    b.x = 115f;
                    b.y = Mathf.MoveTowards (b.y, 75f, lift);
                    // The exit direction is random: left or right.
                    if (b.y <= 75.001f) { b.y = 75f; b.house = 2; b.dx = (rng.Next (2) == 0) ? -1 : 1; b.dy = 0; }
                }
                break;
            case 4:              // eyes sliding home through the gate
                b.x = 115f;
                b.y = Mathf.MoveTowards (b.y, 95f, 4f / 3f);
                // Eyes reaching the house centre become a normal bug again and leave through the
                // gate by the usual route.
                if (b.y >= 94.999f) { b.y = 95f; b.fright = false; b.house = 1; }
                break;
            default:
                Advance (b, BugSpeed (b) * T * DT, BugCenter);
                break;
            }
        }
    }

    /// <summary>
    /// The first two bugs leave at once. The others wait on the dot counter - a
    /// fixed one after a death - or on how long it has been since a dot was eaten.
    /// </summary>
    private bool ShouldRelease (Bug b)
    {
        if (b.id <= 1) return true;
        // After a death, bug 2 needs a fixed 12 dots and bug 3 a fixed 28, counted on lifeDots,
        // which every reset zeroes.
        int need = died ? (b.id == 2 ? 12 : 28) : ChaseRules.HouseDots (Level, b.id);
        return lifeDots >= need || noDotT > ChaseRules.IdleRelease (Level);
    }

    /// <summary>At a unit centre: pick the exit for this bug's mode, never back round.</summary>
    private void BugCenter (Mover m)
    {
        Bug b = (Bug)m;
        int tx = Tx (b.x), ty = Ty (b.y);

        // Gate and house cells are not Open, so eyes cannot route into the house; they stop on the
        // tile above the gate and slide down instead.
        if (b.house == 3 && tx == 11 && ty == 7)              // reached the gate: home
        {
            b.dx = 0; b.dy = 0; b.house = 4;
            return;
        }

        int gx, gy;
        Target (b, out gx, out gy);

        // open neighbour closest to the goal, never the way it came in,
        // in fixed UP,LEFT,DOWN,RIGHT order
        int pick = -1, n = 0;
        float best = float.MaxValue;
        for (int i = 0; i < 4; i++)
        {
            // The reverse exit is excluded unless the bug is standing still.
            if ((b.dx == 0 && b.dy == 0) || DX4[i] != -b.dx || DY4[i] != -b.dy)
            {
                if (Open (Cell (tx + DX4[i], ty + DY4[i])))
                {
                    opts[n++] = i;
                    float ddx = tx + DX4[i] - gx, ddy = ty + DY4[i] - gy;
                    float d2 = ddx * ddx + ddy * ddy;
                    // Strict < means that on a tie the earliest direction in UP, LEFT, DOWN, RIGHT
                    // order is taken.
                    if (d2 < best) { best = d2; pick = i; }
                }
            }
        }
        // A dead end: turn back, or stop if even that way is shut.
        if (n == 0) { b.dx = -b.dx; b.dy = -b.dy; if (!Open (Cell (tx + b.dx, ty + b.dy))) { b.dx = 0; b.dy = 0; } return; }
        // The random pick only applies to frightened bugs on patrol, and only among the same
        // non-reversing open exits.
        if (b.fright && b.house == 2) pick = opts[rng.Next (n)]; // frightened bugs turn at random
        b.dx = DX4[pick]; b.dy = DY4[pick];
    }

    /// <summary>
    /// One target per bug, nothing else. In Scatter each bug heads for its corner;
    /// only the first bug, once angry, keeps chasing.
    /// </summary>
    private void Target (Bug b, out int gx, out int gy)
    {
        if (b.house == 3) { gx = 11; gy = 7; return; }            // on the way home

        int ptx = Tx (pl.x), pty = Ty (pl.y);
        bool ignoresScatter = (b.id == 0 && AngryLevel > 0);
        if (Scatter && !ignoresScatter) { gx = b.cx; gy = b.cy; return; }

        switch (b.id)
        {
        case 0: gx = ptx; gy = pty; break;                       // chase aims square at you
        case 1: gx = ptx + 3 * fx; gy = pty + 3 * fy; break;     // ambush three tiles ahead
        // The facing vector rotated a quarter turn: facing right (1,0) aims three tiles below the
        // player, facing up (0,-1) three tiles to the left.
        case 2: gx = ptx - 3 * fy; gy = pty + 3 * fx; break;     // flank, perpendicular
        default:                                                 // wander's own rhythm
            int ddx = Tx (b.x) - ptx, ddy = Ty (b.y) - pty;
            // Distances are squared tiles: 8 tiles or farther it chases the player, closer than
            // that it heads for its corner.
            if (ddx * ddx + ddy * ddy >= ChaseRules.WanderRadiusSq) { gx = ptx; gy = pty; }  // out of 8-tile range
            else { gx = b.cx; gy = b.cy; }
            break;
        }
    }

    // ---------- deaths and combat ----------

    private void Collide ()
    {
        if (st != St.Play) return;
        int tx = Tx (pl.x), ty = Ty (pl.y);
        foreach (Bug b in bugs)
        {
            // only bugs out in the maze can touch the player
            if (b.house == 2 && (Tx (b.x) == tx && Ty (b.y) == ty
                || (Mathf.Abs (b.x - pl.x) < 0.6f * T && Mathf.Abs (b.y - pl.y) < 0.6f * T)))
            {
                if (b.fright)
                {
                    b.fright = false; b.house = 3;
                    // Points double per bug on one fright and are capped after the fourth: 200,
                    // 400, 800, 1600, then 1600 again.
                    int pts = ChaseRules.FirstBugPts << chain;
                    if (chain < 3) chain++;
                    AddScore (pts); Hits++;
                    Pop (pts, b.x, b.y);
                    st = St.Eat; stT = 0f;
                    Sfx.Play ("eatbug");
                }
                else
                {
                    st = St.Dying; stT = 0f;
                    Sfx.Play ("die");
                }
                return;
            }
        }
    }

    // ---------- drawing ----------

    /// <summary>True when this maze cell can be stood on, for wall-edge drawing.</summary>
    private static bool MapWalk (int x, int y)
    {
        if (y < 0 || y >= GH) return false;
        if (x < 0 || x >= GW) return y == TROW;
        char c = Map[y][x];
        return c != '#' && c != ' ';
    }

    public override void Draw ()
    {
        DrawTopHud ();

        // The walls blink white only after 0.6 s of the clear, alternating every sixth of a
        // second.
        bool flash = st == St.Clear && stT > 0.6f && ((int)(stT * 6f) % 2) == 1;
        Color wall = Gfx.Hex ("#120a36");
        Color edge = flash ? Color.white : Gfx.Hex ("#7b5cff");
        Color detail = Gfx.Hex ("#2c1f78");
        Color dotC = Gfx.Hex ("#ffd8a8");
        Color pellet = Gfx.Hex ("#7dfcff");
        Color gate = Gfx.Hex ("#ff7ad9");
        // Power cells blink at a quarter second per phase during play and are always shown outside
        // it.
        bool blink = ((int)(animT * 4f) % 2) == 0 || st != St.Play;

        for (int y = 0; y < GH; y++)
        {
            for (int x = 0; x < GW; x++)
            {
                char c = cell[x, y];
                float sx = MX + x * T, sy = MY + y * T;
                if (c == '#')
                {
                    Gfx.Rect (sx, sy, T, T, wall);
                    // a little inner bevel so the filled block is not a dull slab
                    if (((x + y) % 3) == 0) Gfx.Rect (sx + 4, sy + 4, 2, 2, detail);
                    // Edges are read from the fixed Map rather than from cell, so eating dots
                    // never changes the wall outline.
                    if (MapWalk (x - 1, y)) Gfx.Rect (sx, sy, 1, T, edge);
                    if (MapWalk (x + 1, y)) Gfx.Rect (sx + T - 1, sy, 1, T, edge);
                    if (MapWalk (x, y - 1)) Gfx.Rect (sx, sy, T, 1, edge);
                    if (MapWalk (x, y + 1)) Gfx.Rect (sx, sy + T - 1, T, 1, edge);
                }
                else if (c == '-') Gfx.Rect (sx, sy + 4, T, 2, gate);
                else if (c == '.') Gfx.Rect (sx + 4, sy + 4, 2, 2, dotC);
                else if (c == 'o') { if (blink) { Gfx.Circle (sx + 5, sy + 5, 3.5f, pellet); Gfx.Rect (sx + 4, sy + 3, 2, 2, Color.white); } }
            }
        }

        // bonus fruit sitting under the bug house
        if (bonusT > 0f)
            Gfx.Sprite (Bonus[(Level - 1) % Bonus.Length], MX + 11 * T + 5f, MY + 11 * T + 5f, Color.white);

        if (st != St.Clear && !(st == St.Dying && stT > 0.6f))
        {
            foreach (Bug b in bugs)
            {
                // The bug just caught is hidden during the Eat pause and its score is shown in its
                // place instead.
                if (st == St.Eat && b.house == 3 && popT > 0f
                    && Mathf.Abs (b.x - popPos.x) < 1f && Mathf.Abs (b.y - popPos.y) < 1f) continue;
                DrawBug (b);
            }
        }
        DrawPlayer ();
        // popPos is maze-local, like the actors, so the maze offset is added here.
        if (popT > 0f) Gfx.Text (popPts.ToString (), MX + popPos.x, MY + popPos.y - 3f, Gfx.Hex ("#7dfcff"));

        if (st == St.Ready)
        {
            if (longReady) Gfx.Text ("PLAYER ONE", 120f, 116f, Gfx.Hex ("#7dfcff"));
            Gfx.Text ("READY!", 120f, 156f, Gfx.Hex ("#ffe040"));
        }

        // hud row: lives bottom-left, bonus fruit bottom-right, dots left in the middle
        float bot = MY + GH * T + 10f;
        DrawLives (Zip0, Color.white, 14f, bot + 6f, 14f, 1f);
        int seen = Mathf.Min (Level, 6);
        for (int i = 0; i < seen; i++)
            Gfx.Sprite (Bonus[(Level - 1 - i) % Bonus.Length], 226 - i * 13, bot + 6, Color.white);
        Gfx.Text ("DATA " + dotsLeft, 120f, bot + 3, Gfx.Hex ("#6d5fb0"));
    }

    private void DrawBug (Bug b)
    {
        float sx = MX + b.x, sy = MY + b.y;
        if (b.house == 3 || b.house == 4) { DrawEyes (sx, sy, b.dx, b.dy); return; }
        Spr s = ((int)(animT * 8f) % 2 == 0) ? BugA : BugB;
        if (b.fright)
        {
            // flashes white as the fright runs out
            bool flash = frightT < 2f && ((int)(frightT * 5f) % 2) == 0;
            Gfx.Sprite (s, sx, sy, flash ? Gfx.Hex ("#e8e8ff") : Gfx.Hex ("#2433c8"));
            Color face = flash ? Gfx.Hex ("#ff3030") : Gfx.Hex ("#ffd0a0");
            Gfx.Rect (sx - 3, sy - 2, 2, 2, face); Gfx.Rect (sx + 1, sy - 2, 2, 2, face);
            for (int i = 0; i < 4; i++) Gfx.Rect (sx - 4 + i * 2, sy + 2 + (i % 2), 2, 1, face);
            return;
        }
        Gfx.Sprite (s, sx, sy, b.col);
        DrawEyes (sx, sy, b.dx, b.dy);
    }

    private static void DrawEyes (float sx, float sy, int dx, int dy)
    {
        Gfx.Rect (sx - 4, sy - 3, 3, 3, Color.white);
        Gfx.Rect (sx + 1, sy - 3, 3, 3, Color.white);
        Color p = Gfx.Hex ("#1830c0");
        Gfx.Rect (sx - 3 + dx, sy - 2 + dy, 1, 1, p);
        Gfx.Rect (sx + 2 + dx, sy - 2 + dy, 1, 1, p);
    }

    private int Rot ()
    {
        // sprites face right at 0
        if (fy > 0) return 1;
        if (fy < 0) return 3;
        return 0;
    }

    private void DrawPlayer ()
    {
        float sx = MX + pl.x, sy = MY + pl.y;
        if (st == St.Eat) return;                     // hidden while the caught bug is shown
        if (st == St.Dying)
        {
            if (stT < 0.5f) Gfx.Sprite (Zip0, sx, sy, Color.white, fx < 0, 1f, Rot ());
            else if (stT < 1.5f)
            {
                // shrink away inside a starburst
                float burst = stT - 0.5f;
                Gfx.Sprite (Zip0, sx, sy, Color.white, fx < 0, Mathf.Max (0.05f, 1f - burst), Rot ());
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI / 4f;
                    float r = 3f + burst * 14f;
                    Gfx.Rect (sx + Mathf.Cos (a) * r - 1, sy + Mathf.Sin (a) * r - 1, 2, 2,
                              (i % 2 == 0) ? Gfx.Hex ("#ffe040") : Gfx.Hex ("#7dfcff"));
                }
            }
            return;
        }
        bool chomp = (pl.dx != 0 || pl.dy != 0) && ((int)(animT * 10f) % 2) == 0;
        Gfx.Sprite (chomp ? Zip1 : Zip0, sx, sy, Color.white, fx < 0, 1f, Rot ());
    }
}
