/*
 * Runs a push-them-off arena game on a 12x14 tile grid built from one of four layouts. Step moves
 * the round through its states and, during play, runs in a fixed order: crumble timers, player
 * input, pod AI, movement, then pairwise collisions, then fall, death and clear checks. Bodies
 * fall once their centre leaves the floor; pods that fall score, and the player's fall costs a
 * life. Draw also advances the crumbling-tile animation, so it changes state as well as drawing
 * it. One seeded generator supplies every random choice.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Bumper Bash: a tiled arena floor. Knock every bumper pod off it -- fall off and you're down
/// a life. Pods bump each other as well as the player. After 45 seconds of a round the floor
/// crumbles inward from the rim.
/// </summary>
public class BumperGame : ArcadeGame
{
    /// <summary>
    /// Ready lasts 1.6 s and Clear 2.6 s before Step moves on; Dying starts 0.9 s into the player's
    /// fall and lasts 1.4 s.
    /// </summary>
    enum St { Ready, Play, Dying, Clear }

    /// <summary>
    /// kind -1 is the player and 0, 1 and 2 are pod types; m is the mass used by the collision
    /// impulse and push-apart, and r is the collision radius.
    /// </summary>
    class Body
    {
        public Vector2 p, v;
        public float r, m, accel, max;
        public float spawnT, fallT, chargeT, dashCd, skill, jitterT;
        public int kind;
        public bool falling, dead, careful;
        public Vector2 jitter, face = Vector2.down;
        public float thinkT;
    }

    /// <summary>
    /// The grid covers x 24 to 216 (12 tiles of 16) and y 62 to 286 (14 tiles of 16).
    /// </summary>
    const int GW = 12, GH = 14;
    const float TS = 16f, OXp = 24f, OYp = 62f;

    /// <summary>
    /// crumble holds a tile's fall animation, starting at 1 when it collapses and running down to 0
    /// in Draw.
    /// </summary>
    readonly bool[,] tile = new bool[GW, GH];
    readonly float[,] crumble = new float[GW, GH];
    readonly List<Body> enemies = new List<Body>();
    readonly List<Vector2> spawns = new List<Vector2>();
    /// <summary>
    /// The fixed seed makes the star field and pod rolls repeat from launch; NewGame does not
    /// reseed it, so later games draw different numbers.
    /// </summary>
    readonly System.Random rng = new System.Random(5150);

    Body pl;
    Vector2 start;
    St st;
    float stT, roundT, animT, invT, crumbleT;
    /// <summary>
    /// Index of the next ring to collapse, counted inward from the border ring 0.
    /// </summary>
    int ring;
    int popPts; float popT; Vector2 popPos;
    Vector3[] stars;

    public override string Title => "BUMPER BASH";
    public override string Key => "bumper";
    public override string Blurb => "KNOCK THEM OFF THE PLATFORM";
    public override Spr Icon => IconSpr;
    public override Color Accent => Gfx.Hex("#60ffb0");
    protected override string LevelLabel => "ROUND";
    public override string[] Help => new[] { "STEER  STICK / ARROWS", "DASH   A / SPACE", "", "PUSH EVERY POD", "OFF THE EDGE", "HEAVY PODS ARE", "HARD TO MOVE" };
    public override Vector2 PlayerPos => pl == null ? Vector2.zero : pl.p;
    public override bool Controllable => st == St.Play;

    protected override void OnNewGame()
    {
        // Extra lives come at 10000 points and then every 20000.
        nextExtra = 10000; extraEvery = 20000;
        if (stars == null)
        {
            stars = new Vector3[60];
            for (int i = 0; i < stars.Length; i++)
                stars[i] = new Vector3(rng.Next(240), rng.Next(320), (float)rng.NextDouble());
        }
        StartRound();
    }

    void StartRound()
    {
        // Layouts repeat in a cycle, so round 5 uses the first one again. Each layout needs GH
        // rows of GW characters and at least one E.
        string[] lay = Layouts[(Level - 1) % Layouts.Length];
        spawns.Clear();
        for (int y = 0; y < GH; y++)
            for (int x = 0; x < GW; x++)
            {
                char c = lay[y][x];
                tile[x, y] = c != '.';
                crumble[x, y] = 0;
                // If a layout has more than one P, the last one in row order becomes the start.
                if (c == 'P') start = Center(x, y);
                if (c == 'E') spawns.Add(Center(x, y));
            }

        enemies.Clear();
        // Round 1 has 4 pods, and round 5 onward has the cap of 8.
        int n = Mathf.Min(3 + Level, 8);
        for (int i = 0; i < n; i++)
        {
            // Later checks override earlier ones. In round 3 the six pods are kinds 0,0,2,1,0,2,
            // and from round 6 the odd-numbered pods are random.
            int k = 0;
            if (Level >= 2 && i % 4 == 3) k = 1;
            if (Level >= 3 && i % 3 == 2) k = 2;
            if (Level >= 6 && i % 2 == 1) k = rng.Next(0, 3);
            // When there are more pods than E marks, the spawn points are reused in turn.
            var e = MakeBody(k, spawns[i % spawns.Count]);
            // Pods appear one after another, at 1 s, 1.5 s, 2 s and so on. chargeT only starts
            // counting down once a pod has appeared.
            e.spawnT = 1f + i * 0.5f;
            e.chargeT = 2f + (float)rng.NextDouble() * 2f;
            enemies.Add(e);
        }
        roundT = 0; crumbleT = 0; ring = 0;
        ResetPlayer();
    }

    void ResetPlayer()
    {
        pl = MakeBody(-1, start);
        // Step returns early during Ready, so the 1.5 s of invulnerability only starts running
        // when play begins.
        invT = 1.5f;
        st = St.Ready; stT = 0;
    }

    /// <summary>
    /// Tile (0,0) has its centre at (32,70).
    /// </summary>
    static Vector2 Center(int x, int y) => new Vector2(OXp + x * TS + TS / 2, OYp + y * TS + TS / 2);

    Body MakeBody(int kind, Vector2 at)
    {
        var b = new Body { kind = kind, p = at };
        switch (kind)
        {
            // Only pod speeds are scaled by the D setting; the player's stats stay fixed.
            case -1: b.r = 6.5f; b.m = 1f; b.accel = 300f; b.max = 95f; break;
            case 0:  b.r = 6f; b.m = 0.8f; b.accel = 190f * D; b.max = 70f * D; b.skill = 0.8f; break;
            case 1:  b.r = 5f; b.m = 0.6f; b.accel = 280f * D; b.max = 105f * D; b.skill = 0.55f; break;
            default: b.r = 8.5f; b.m = 1.8f; b.accel = 160f * D; b.max = 60f * D; b.skill = 0.92f; break;
        }
        return b;
    }

    bool OnTile(Vector2 p)
    {
        // FloorToInt makes points left of or above the grid negative, so they count as off the
        // floor.
        int tx = Mathf.FloorToInt((p.x - OXp) / TS), ty = Mathf.FloorToInt((p.y - OYp) / TS);
        if (tx < 0 || tx >= GW || ty < 0 || ty >= GH) return false;
        return tile[tx, ty];
    }

    public override void Step()
    {
        // Everything paces off steps, not wall time.
        stT += DT;
        animT += DT;
        PlayTime += DT;
        if (popT > 0) popT -= DT;

        if (st == St.Ready)
        {
            if (stT > 1.6f) { st = St.Play; stT = 0; }
            return;
        }
        if (st == St.Clear)
        {
            if (stT > 2.6f) { Level++; StartRound(); }
            return;
        }

        // roundT keeps running through deaths and is reset only by StartRound, so the crumbling
        // carries on after a respawn.
        if (invT > 0) invT -= DT;
        roundT += DT;
        Crumble();

        if (st == St.Play && !pl.falling)
        {
            Vector2 s = Pad.Stick;
            // Stick input of magnitude below 0.1 is ignored, and the last direction above it is
            // kept for dashing.
            if (s.sqrMagnitude > 0.01f)
            {
                pl.face = s.normalized;
                pl.v += s * pl.accel * DT;
            }
            pl.dashCd -= DT;
            if (Pad.Pressed(Pad.A) && pl.dashCd <= 0)
            {
                // A dash adds a 150 impulse in the facing direction. Its 0.9 s cooldown only
                // counts down while the player is in play and not falling.
                pl.v += pl.face * 150f;
                pl.dashCd = 0.9f;
                Actions++;
                Sfx.Play("dash");
            }
        }

        foreach (var e in enemies) if (!e.dead) EnemyAI(e);

        Integrate(pl, st == St.Play);
        // Pods that have not appeared yet neither move nor collide.
        foreach (var e in enemies) if (!e.dead && e.spawnT <= 0) Integrate(e, true);

        Collisions();

        if (st == St.Play && pl.falling && pl.fallT > 0.9f)
        {
            st = St.Dying; stT = 0;
        }
        // The player is never marked dead. After Dying, the same pods stay where they are and only
        // the player is rebuilt.
        if (st == St.Dying && stT > 1.4f)
        {
            Lives--;
            if (Lives <= 0) { Lives = 0; GameOver = true; return; }
            ResetPlayer();
            return;
        }

        bool any = false;
        foreach (var e in enemies) if (!e.dead) any = true;
        // A clear is only awarded during Play. If the last pod falls while the player is dying,
        // the bonus comes after the respawn.
        if (!any && st == St.Play)
        {
            // The bonus grows with the round, so round 3 pays 1500.
            int bonus = 500 * Level;
            AddScore(bonus);
            popPts = bonus; popT = 2.4f; popPos = new Vector2(120, 140);
            st = St.Clear; stT = 0;
            Sfx.Play("clear");
        }
    }

    void Crumble()
    {
        // crumbleT starts at 45 s, so the first ring falls at about 53 s and the next ring every 8
        // s after that.
        if (roundT < 45f) return;
        crumbleT += DT;
        if (crumbleT < 8f) return;
        crumbleT = 0;
        bool any = false;
        // A tile's ring is its distance from the nearest border.
        for (int y = 0; y < GH; y++)
            for (int x = 0; x < GW; x++)
                if (Mathf.Min(Mathf.Min(x, GW - 1 - x), Mathf.Min(y, GH - 1 - y)) == ring && tile[x, y])
                {
                    tile[x, y] = false;
                    crumble[x, y] = 1f;
                    any = true;
                }
        // The cap at 4 means rings 5 and 6 never fall, which leaves the 2x4 block of tiles at the
        // centre. Later passes find ring 4 already empty and play no sound.
        if (ring < 4) ring++;
        if (any) Sfx.Play("door");
    }

    void EnemyAI(Body e)
    {
        // A pod that has not yet appeared only counts down its timer.
        if (e.spawnT > 0) { e.spawnT -= DT; return; }
        if (e.falling) return;

        e.jitterT -= DT;
        if (e.jitterT <= 0)
        {
            e.jitterT = 0.6f;
            // Every 0.6 s the aim point shifts by up to ±30 for kind 1 and ±10 for the other pods.
            e.jitter = new Vector2((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f)
                     * (e.kind == 1 ? 60f : 20f);
        }

        // While the player is falling or play is paused, pods head back to the player's start
        // tile.
        Vector2 want = ((pl.falling || st != St.Play ? start : pl.p + e.jitter) - e.p);
        // Only longer vectors are normalised, so a pod within a pixel of its target steers gently.
        if (want.sqrMagnitude > 1f) want.Normalize();

        e.thinkT -= DT;
        // Every 0.25 s a pod rolls against its skill to decide whether it watches the edge; a
        // heavy pod does so 92% of the time.
        if (e.thinkT <= 0) { e.thinkT = 0.25f; e.careful = rng.NextDouble() < e.skill; }

        if (e.careful)
        {
            // If the point 0.3 s ahead along the pod's velocity is off the floor, the pod steers
            // straight back against its motion.
            Vector2 ahead = e.p + e.v * 0.3f;
            if (!OnTile(ahead) && e.v.sqrMagnitude > 1f)
            {
                want = -e.v.normalized;
            }
            else if (!OnTile(e.p + want * (e.r + 10f)))
            {
                // Otherwise, if the path ahead is open space, the pod tries headings turned 45°,
                // 90°, 135° and 180°, each first to the negative side and then the positive. If
                // none is on floor, it keeps its first choice.
                float ang = Mathf.Atan2(want.y, want.x);
                for (int i = 1; i <= 4; i++)
                {
                    bool found = false;
                    for (int s = -1; s <= 1; s += 2)
                    {
                        float a = ang + s * i * Mathf.PI / 4;
                        Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                        if (OnTile(e.p + d * (e.r + 10f))) { want = d; found = true; break; }
                    }
                    if (found) break;
                }
            }
        }

        e.face = want;
        e.v += want * e.accel * DT;

        e.chargeT -= DT;
        if (e.chargeT <= 0 && st == St.Play && !pl.falling)
        {
            // A higher D gives shorter gaps between charges, now 2.5–4.5 s divided by D. The lunge
            // only happens when the player is within 70 px.
            e.chargeT = (2.5f + (float)rng.NextDouble() * 2f) / D;
            if ((pl.p - e.p).magnitude < 70f)
                e.v += (pl.p - e.p).normalized * 110f * D;
        }
    }

    void Integrate(Body b, bool active)
    {
        if (b.dead) return;
        if (b.falling)
        {
            b.fallT += DT;
            b.p += b.v * DT * 0.4f;
            if (b.fallT > 0.9f && b.kind >= 0) b.dead = true;
            return;
        }
        // The speed cap is 1.6 times max, or 2.2 times for the player during the first 0.3 s after
        // a dash. For the player's max of 95 that gives 152 normally and 209 when dashing.
        float cap = b.max * (b.kind == -1 && pl.dashCd > 0.6f ? 2.2f : 1.6f);
        float sp = b.v.magnitude;
        if (sp > cap) b.v = b.v / sp * cap;
        b.p += b.v * DT;
        // Each step keeps about 96% of the velocity (1 − 2.2/60), and Max stops the factor from
        // going negative.
        b.v *= Mathf.Max(0f, 1f - 2.2f * DT);
        if (active && !OnTile(b.p))
        {
            b.falling = true; b.fallT = 0;
            Sfx.Play("fall", 0.6f);
            if (b.kind >= 0)
            {
                // Any pod that falls scores, whatever pushed it: 100, 200 or 400 by kind.
                int pts = b.kind == 0 ? 100 : b.kind == 1 ? 200 : 400;
                AddScore(pts);
                Hits++;
                popPts = pts; popT = 1f; popPos = b.p;
            }
        }
    }

    void Collisions()
    {
        // Bodies that are falling, dead or not yet spawned take no part in collisions.
        var all = new List<Body>(enemies.Count + 1);
        if (!pl.falling) all.Add(pl);
        foreach (var e in enemies) if (!e.dead && !e.falling && e.spawnT <= 0) all.Add(e);
        for (int i = 0; i < all.Count; i++)
            for (int j = i + 1; j < all.Count; j++)
            {
                var a = all[i]; var b = all[j];
                Vector2 d = b.p - a.p;
                float dist = d.magnitude, minD = a.r + b.r;
                // When two centres coincide there is no normal, so the pair is skipped.
                if (dist >= minD || dist < 0.0001f) continue;
                Vector2 n = d / dist;
                // While the player is invulnerable, the overlap is split evenly and no velocity is
                // exchanged.
                if ((a == pl || b == pl) && invT > 0)
                {
                    float ov = (minD - dist) * 0.5f;
                    a.p -= n * ov; b.p += n * ov;
                    continue;
                }
                // Only bodies moving toward each other swap momentum. For a closing speed of 60
                // between the player (mass 1) and a kind-0 pod (0.8), j2 is 120/2.25 ≈ 53.3, so
                // the player loses 53.3 and the pod gains 66.7.
                float rv = Vector2.Dot(b.v - a.v, n);
                if (rv < 0)
                {
                    float j2 = -2f * rv / (1f / a.m + 1f / b.m);
                    a.v -= n * (j2 / a.m);
                    b.v += n * (j2 / b.m);
                    // A short separating kick so resting pods don't jitter against each other.
                    a.v -= n * (35f / a.m);
                    b.v += n * (35f / b.m);
                    // The bump sound plays only for closing speeds over 20, with volume rising up
                    // to full at 120.
                    if (-rv > 20f) Sfx.Play("bump", Mathf.Clamp01(-rv / 120f) + 0.3f);
                }
                float overlap = minD - dist;
                float ia = 1f / a.m, ib = 1f / b.m;
                // The overlap is split by inverse mass. Against a heavy pod (1.8) the player takes
                // about 64% of the push-out.
                float fa = ia / (ia + ib), fb = 1f - fa;
                a.p -= n * overlap * fa;
                b.p += n * overlap * fb;
            }
    }

    public override void Draw()
    {
        // Deep-space backdrop.
        foreach (var s in stars)
            Gfx.Rect(s.x, s.y, 1, 1, new Color(0.6f, 0.7f, 1f, 0.3f + 0.7f * Mathf.Abs(Mathf.Sin(animT + s.z * 6))));

        Color lit = Gfx.Hex("#3a4a9a"), shade = Gfx.Hex("#32418a"), edge = Gfx.Hex("#1a2050"), rim = Gfx.Hex("#6a7ad0");
        // In the last 2 s before each collapse, the ring that is about to fall flashes, changing
        // every 1/8 s.
        bool warn = roundT >= 45f && crumbleT > 6f && ((int)(animT * 8f) % 2 == 0);
        for (int y = 0; y < GH; y++)
            for (int x = 0; x < GW; x++)
            {
                float px = OXp + x * TS, py = OYp + y * TS;
                if (!tile[x, y])
                {
                    if (crumble[x, y] > 0)
                    {
                        // The fade is driven by Draw calls: at one draw per step, a tile shrinks
                        // and sinks 20 px over 2 s.
                        crumble[x, y] -= 0.5f * DT;
                        float v = crumble[x, y];
                        Gfx.Rect(px + 8 - 8 * v, py + 8 - 8 * v + (1 - v) * 20, TS * v, TS * v, new Color(lit.r, lit.g, lit.b, v));
                    }
                    continue;
                }
                // This local variable hides the field, so the field is read as this.ring.
                int ring = Mathf.Min(Mathf.Min(x, GW - 1 - x), Mathf.Min(y, GH - 1 - y));
                Color c = ((x + y) % 2 == 0) ? lit : shade;
                if (warn && ring == this.ring) c = Gfx.Hex("#a04060");
                Gfx.Rect(px, py, TS, TS, c);
                Gfx.Rect(px, py, TS, 1, rim);
                // The front edge is drawn only where there is no floor tile below.
                if (y + 1 >= GH || !tile[x, y + 1])
                    Gfx.Rect(px, py + TS, TS, 5, edge);
            }

        DrawBody(pl, true);
        foreach (var e in enemies) DrawBody(e, false);

        if (popT > 0)
            Gfx.Text(popPts.ToString(), popPos.x, popPos.y - 14, Gfx.Hex("#ffe040"), 1f, 1);

        DrawTopHud();
        DrawLives(IconSpr, Color.white, 12, 310, 13, 0.8f);
        int left = 0;
        foreach (var e in enemies) if (!e.dead) left++;
        // The count includes pods not yet spawned and pods still falling.
        Gfx.Text("PODS " + left, 228, 306, Gfx.Hex("#60ffb0"), 1f, 2);

        if (st == St.Ready) Banner("ROUND " + Level + " - READY!", 40, Gfx.Hex("#60ffb0"));
        if (st == St.Clear)
        {
            Banner("ROUND CLEAR!", 130, Gfx.Hex("#7dfcff"));
            Center("BONUS " + (500 * Level), 150, Gfx.Hex("#ffe040"));
        }
        // The warning shows from 45 s to 48 s of the round.
        if (roundT >= 45f && roundT < 48f)
            Banner("THE PLATFORM IS CRUMBLING!", 40, Gfx.Hex("#ff6080"));
    }

    void DrawBody(Body b, bool isPlayer)
    {
        if (b == null || b.dead) return;
        if (!isPlayer && b.spawnT > 0)
        {
            // In its last second before appearing, a pod blinks as a circle growing from half to
            // full radius.
            if (b.spawnT < 1f && ((int)(animT * 12) % 2 == 0))
                Gfx.Circle(b.p.x, b.p.y, b.r * (1f - b.spawnT / 2), new Color(1, 1, 1, 0.5f));
            return;
        }
        // The player blinks while invulnerable, but only during Play.
        if (isPlayer && invT > 0 && st == St.Play && ((int)(invT * 12) % 2 == 0)) return;

        // A falling body shrinks to nothing over 0.9 s and stops being drawn below a radius of
        // 0.3.
        float fade = b.falling ? Mathf.Clamp01(1f - b.fallT / 0.9f) : 1f;
        float r = b.r * fade;
        if (r <= 0.3f) return;

        Color hull = b.kind == -1 ? Gfx.Hex("#40e0ff")
                   : b.kind == 0 ? Gfx.Hex("#ffd040")
                   : b.kind == 1 ? Gfx.Hex("#ff50d0")
                   : Gfx.Hex("#ff6030");
        Color dark = new Color(hull.r * 0.45f, hull.g * 0.45f, hull.b * 0.45f, 1f);

        if (!b.falling) Gfx.Circle(b.p.x + 2, b.p.y + 3, r, new Color(0, 0, 0, 0.35f));
        Gfx.Circle(b.p.x, b.p.y, r, dark);
        Gfx.Circle(b.p.x, b.p.y - 0.5f, r - 1.2f, hull);
        Gfx.Circle(b.p.x - r * 0.35f, b.p.y - r * 0.4f, Mathf.Max(0.8f, r * 0.25f), new Color(1, 1, 1, 0.8f));

        // Both eyes sit ahead of the centre along the facing direction, one on each side, and fall
        // back to facing down when there is no facing.
        Vector2 f = b.face.sqrMagnitude > 0.01f ? b.face.normalized : Vector2.down;
        Vector2 side = new Vector2(-f.y, f.x);
        for (int s = -1; s <= 1; s += 2)
        {
            Vector2 eye = b.p + f * r * 0.35f + side * s * r * 0.35f;
            Gfx.Rect(eye.x - 1, eye.y - 1, 2, 2, isPlayer ? Color.white : Gfx.Hex("#200810"));
        }
        // Heavy pods get an extra dark bar across their lower half.
        if (b.kind == 2)
            Gfx.Rect(b.p.x - r * 0.6f, b.p.y + r * 0.2f, r * 1.2f, 1.5f, dark);
    }

    // ---- drawing / icon ----

    static readonly Spr IconSpr = new Spr(
        "...CCCCC...",
        ".CCLLLCCCC.",
        ".CLWLCCCCC.",
        "CCLLCCCCCCC",
        "CCCCKCCKCCC",
        "CCCCKCCKCCC",
        "CCCCCCCCCCC",
        ".CCCcccCCC.",
        ".CCCCCCCCC.",
        "...CCCCC..."
    );

    // ---- arena layouts: '.' void, '#' floor, E enemy spawn, P player spawn ----

    static readonly string[][] Layouts = new[]
    {
        new[]
        {
            "############",
            "#E########E#",
            "##..####..##",
            "##..####..##",
            "######E#####",
            "############",
            "####....####",
            "####....####",
            "############",
            "#####P######",
            "##..####..##",
            "##..####..##",
            "#E########E#",
            "############",
        },
        new[]
        {
            "..########..",
            ".#E######E#.",
            "####....####",
            "###......###",
            "##...##...##",
            "##..#E##..##",
            "##..####..##",
            "##..####..##",
            "##..##P#..##",
            "##...##...##",
            "###......###",
            "####....####",
            ".#E######E#.",
            "..########..",
        },
        new[]
        {
            "####....####",
            "#E##....##E#",
            "####....####",
            "############",
            "..########..",
            "..##....##..",
            "..#E....E#..",
            "..##....##..",
            "..##....##..",
            "..###P####..",
            "############",
            "####....####",
            "#E##....##E#",
            "####....####",
        },
        new[]
        {
            "############",
            "#E#.#.#.#E##",
            "############",
            "#.#.####.#.#",
            "############",
            "##.##E##.###",
            "############",
            "############",
            "###.##.##.##",
            "############",
            "#.#.#P#.#.##",
            "############",
            "#E#.####.#E#",
            "############",
        },
    };
}
