/*
 * Runs a vertically scrolling shooter: the ship zaps air enemies with rapid shots and drops timed
 * bombs on ground targets under its sight. Progress is one scroll value that grows at a fixed
 * rate. Terrain rows and ground targets sit in world units and reach the screen through ScreenY,
 * while air enemies, bullets and the bastion live directly in screen units. Step runs an Intro,
 * Play and Dying cycle, then each frame spawns, moves, resolves zaps and any pending bomb, and
 * tests the player last. The run splits into areas of AreaLen units: the tail of each area has no
 * ground targets, a bastion appears there, and spawn rates rise with the area index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class LancerGame : ArcadeGame
{
    public override string Title { get { return "SKY LANCER"; } }
    public override string Key { get { return "lancer"; } }
    public override string Blurb { get { return "ZAP THE SKY - BOMB THE GROUND"; } }
    public override int DefaultHi { get { return 20000; } }
    public override Spr Icon { get { return Ship; } }
    public override Color Accent { get { return Gfx.Hex("#5ae0ff"); } }
    protected override string LevelLabel { get { return "AREA"; } }
    public override string[] Help { get { return new string[]
    { "MOVE  STICK / ARROWS", "ZAPPER (AIR)", "  A / SPACE", "BOMB (GROUND)", "  B / X",
      "", "THE SIGHT TURNS RED", "OVER A GROUND TARGET" }; } }
    public override Vector2 PlayerPos { get { return new Vector2(px, py); } }

    /// <summary>
    /// Input is taken only while playing with a living ship, so it is off during the intro and the
    /// death pause.
    /// </summary>
    public override bool Controllable { get { return st == St.Play && alive; } }

    private enum St { Intro, Play, Dying }

    /// <summary>
    /// World units per second; at 32, one area of 1800 units takes 56.25 seconds to cross.
    /// </summary>
    private const float ScrollSpeed = 32f;
    private const float AreaLen = 1800f;
    /// <summary>
    /// The bomb sight sits this many pixels above the ship, and both the bomb's target and the
    /// sight's red test use it.
    /// </summary>
    private const float SightDist = 72f;
    private const float W = Gfx.W, H = Gfx.H;

    /// <summary>
    /// World distance travelled since the game began; Area, ScreenY, terrain rows and ground
    /// spawning are all derived from it.
    /// </summary>
    private float scroll;
    private float px, py;
    private float invT, zapCd;
    private bool alive;
    private St st;
    private float msgT, bannerT;
    private bool bombOn;
    /// <summary>
    /// bombX and bombWY hold the bomb's target in world terms, so the target scrolls down with the
    /// ground while the bomb falls.
    /// </summary>
    private float bombT, bombX, bombWY;
    private Vector2 bombFrom;

    private Bastion bastion;
    /// <summary>
    /// World y of the next ground-target slot; SpawnGround advances it past every slot it
    /// considers, whether it places a target there or not.
    /// </summary>
    private float nextGroundAt;
    private float nextAirT;
    private int popPts;
    private float popT;
    private Vector2 popPos;

    private class Air { public int kind; public float x, y, vx, vy, t, baseY, age; public int hp; public bool fired; public bool dead; }
    private class Gnd { public int kind; public float x, wy, t, vx, fireT; public bool dead; }
    private class Bullet { public float x, y, vx, vy; }
    private class Boom { public float x, y, t; public bool big, ground; }
    private class Bastion
    {
        public float x, y, t;
        public bool[] tur = new bool[4];
        public bool core;
        public int state; // 0 rise, 1 hold, 2 leave, 3 dying
        public float fireT;
        public int area;
    }

    private readonly List<Air> air = new List<Air>();
    private readonly List<Gnd> gnd = new List<Gnd>();
    private readonly List<Bullet> zaps = new List<Bullet>();
    private readonly List<Bullet> shots = new List<Bullet>();
    private readonly List<Boom> booms = new List<Boom>();
    private readonly System.Random rng = new System.Random(4242);
    /// <summary>
    /// Area index that already received a bastion, so each area spawns at most one; -1 means none
    /// yet.
    /// </summary>
    private int bastionArea = -1;

    /// <summary>
    /// Truncating division, for example scroll 3700 gives area 2, shown as Level 3.
    /// </summary>
    private int Area { get { return (int)(scroll / AreaLen); } }

    protected override void OnNewGame()
    {
        // The first extra life comes at 20000 points and later ones every 60000.
        nextExtra = 20000; extraEvery = 60000;
        scroll = 0;
        air.Clear(); gnd.Clear(); zaps.Clear(); shots.Clear(); booms.Clear();
        bastion = null; bastionArea = -1;
        // The first ground slot is 340 world units in, which is the top edge of the spawn window
        // at scroll 0.
        nextGroundAt = 340f;
        nextAirT = 2f;
        Respawn();
        st = St.Intro; msgT = 0; bannerT = 0;
    }

    /// <summary>
    /// Respawning leaves ground targets and zaps in place but clears enemy shots and every air
    /// enemy, and grants 2.5 s of invulnerability.
    /// </summary>
    private void Respawn()
    {
        px = 120f; py = 268f;
        alive = true; invT = 2.5f;
        bombOn = false;
        shots.Clear();
        air.Clear();
    }

    /// <summary>
    /// Maps world y to screen y, with larger screen y lower down. For example, wy = scroll + 320
    /// lands at 0 and wy = scroll lands at 320, so ground content moves down as scroll grows.
    /// </summary>
    private float ScreenY(float wy) { return 320f - (wy - scroll); }

    // ---------- terrain ----------
    static float Hash(int x, int y)
    {
        // Integer hash of a cell: it mixes the two coordinates with large odd multipliers and
        // xor-shifts, then keeps the low 16 bits scaled to the range 0 to 1. The same cell always
        // gives the same value, so terrain is identical every frame and every game.
        int n = x * 374761393 + y * 668265263;
        n = (n ^ (int)((uint)n >> 13)) * 1274126177;
        return ((n ^ (int)((uint)n >> 16)) & 0xffff) / 65535f;
    }
    // 0 grass,1 water,2 sand,3 forest,4 runway(per area)
    int Terrain(int c, int r)
    {
        // Rows are 16 units tall, so the area comes from the row's world y. For example, row 113
        // is at 1808, which gives area 1.
        int area = (int)((r * 16f) / AreaLen);
        // Every third area, starting with area 1, swaps the winding river for two runway columns.
        bool hasRunways = area % 3 == 1;
        if (!hasRunways)
        {
            // The river centre column wanders with two sine waves, and the area index shifts the
            // phase so each area's river differs. Cells within 1.2 columns of the centre are
            // water, and those within 1.9 are sand banks.
            float cx = 7f + 4.5f * Mathf.Sin(r * 0.09f + area) + 2f * Mathf.Sin(r * 0.23f);
            float w = Mathf.Abs(c - cx);
            if (w < 1.2f)
                return 1;
            if (w < 1.9f)
                return 2;
        }
        if (hasRunways)
        {
            // Columns 4 and 10 cover x 64 to 80 and 160 to 176.
            if (c == 4 || c == 10)
                return 4;
        }
        // Forest is decided per 2x2 block of cells, so trees come in clumps, and it covers about a
        // quarter of the land left over.
        if (Hash(c / 2, r / 2) < 0.24f)
            return 3;
        return 0;
    }

    public override void Step()
    {
        // Timers and explosions keep running in every state, including the intro, so blasts finish
        // animating.
        msgT += DT; PlayTime += DT;
        if (bannerT > 0f)
            bannerT -= DT;
        if (popT > 0f)
            popT -= DT;
        for (int i = booms.Count - 1; i >= 0; i--)
        {
            booms[i].t += DT;
            if (booms[i].t > (booms[i].big ? 1.3f : 0.5f))
                booms.RemoveAt(i);
        }

        if (st == St.Intro)
        {
            // The intro holds for 1.6 s and then shows the area banner for 2 s.
            if (msgT > 1.6f) { st = St.Play; msgT = 0f; bannerT = 2f; }
            return;
        }

        int oldA = Area;
        scroll += ScrollSpeed * DT;
        // Crossing into a new area re-shows the banner for 2.5 s.
        if (Area != oldA)
        { Level = Area + 1; bannerT = 2.5f; }

        Level = Area + 1;

        // Ground blasts move down with the scroll so they stay on the spot they hit, while air
        // blasts stay in place.
        foreach (var e in booms)
            if (e.ground)
                e.y += ScrollSpeed * DT;

        // During the death pause the world keeps scrolling and enemies keep moving. After 2 s a
        // life is taken, and either the game ends or the ship respawns.
        if (st == St.Dying)
        {
            if (msgT > 2f)
            {
                Lives -= 1;
                if (Lives <= 0) { Lives = 0; GameOver = true; return; }
                Respawn(); st = St.Play; msgT = 0f;
            }
        }
        else
        {
            UpdatePlayer();
        }

        SpawnGround();
        SpawnAir();
        UpdateGround();
        UpdateAir();
        UpdateBastion();
        UpdateBullets();
        UpdateBomb();
        // Player collision runs after every object has moved, so hits are judged on this frame's
        // positions.
        if (st == St.Play && alive)
            CollidePlayer();
    }

    private void UpdatePlayer()
    {
        if (invT > 0f) invT -= DT;
        Vector2 mv = Pad.Stick;
        // The ship moves at 110 px/s and is kept inside x 8 to 232 and y 150 to 300, the lower
        // part of the screen.
        px = Mathf.Clamp(px + mv.x * 110f * DT, 8f, 232f);
        py = Mathf.Clamp(py + mv.y * 110f * DT, 150f, 300f);

        zapCd -= DT;
        // A fresh press fires at once, ignoring the cooldown, while holding the button repeats
        // every 0.12 s. Either way, no more than 5 zaps can be on screen.
        if (Pad.Pressed(Pad.A) || (Pad.Held(Pad.A) && zapCd <= 0f))
        {
            if (zaps.Count < 5)
            { zaps.Add(new Bullet { x = px, y = py - 8f, vy = -380f }); zapCd = 0.12f; Actions++; Sfx.Play("shoot", 0.7f); }
        }
        // Only one bomb can be in flight; B is ignored until the current one lands.
        if (Pad.Pressed(Pad.B) && !bombOn)
        {
            bombOn = true; bombT = 0f;
            bombFrom = new Vector2(px, py);
            bombX = px;
            // Converts the sight's screen row into world y. For example, with scroll 0 and py 268,
            // the sight is at screen 196 and bombWY = 124. After the 0.5 s fall the scroll has
            // moved 16, so the impact is drawn at screen 212, on the same patch of ground.
            bombWY = scroll + (320f - (py - SightDist));
            Actions++; Sfx.Play("bomb", 1f);
        }
    }

    private void SpawnGround()
    {
        // Fills every slot up to 20 px above the screen's top edge, so targets appear just out of
        // view, and a large scroll jump is handled in one call.
        while (nextGroundAt < scroll + 340f)
        {
            float wy = nextGroundAt;
            int area = (int)(wy / AreaLen);
            float inA = wy - area * AreaLen;
            // The gap is 55 to 115 units in area 0 and shrinks with the area. In area 5 the
            // divisor is 1.4, giving about 39 to 82 units.
            nextGroundAt += (55f + (float)rng.NextDouble() * 60f) / (1f + 0.08f * area);
            // Slots in an area's last 380 units are skipped. The slot was already advanced, so the
            // loop still terminates.
            if (inA > AreaLen - 380f)
                continue; // keep area ends clear, position first

            int row = (int)(wy / 16f);
            int roll = rng.Next(10);
            // Rolls 0 to 3 give kind 0 (40%), 4 and 5 give kind 1 (20%), 6 to 8 give kind 2 (30%)
            // and 9 gives kind 3 (10%).
            int kind = roll < 4 ? 0 : (roll < 6 ? 1 : (roll < 9 ? 2 : 3));
            float x = 16f + (float)rng.NextDouble() * (W - 32f);
            if (kind == 2 && area % 3 == 1)
                x = rng.Next(2) == 0 ? 72f : 168f; // over the land strip
            int t = Terrain((int)(x / 16f), row);
            // A target rolled onto water is moved 64 px right, wrapping within x 16 to W - 16. The
            // new cell is not checked again.
            if (t == 1)
                x = Mathf.Repeat(x + 64f, W - 32f) + 16f;
            gnd.Add(new Gnd
            {
                kind = kind, x = x, wy = wy,
                vx = kind == 2 ? (rng.Next(2) == 0 ? -14f : 14f) : 0f,
                fireT = 1f + (float)rng.NextDouble() * 2f,
            });
        }
    }

    private void SpawnAir()
    {
        // New air waves are held back while a bastion is rising or holding, and resume once it
        // leaves or is destroyed.
        if (bastion != null && bastion.state < 2)
            return;
        nextAirT -= DT;
        if (nextAirT > 0f)
            return;
        int area = Area;
        // The base gap falls by 0.2 s per area down to a floor of 0.7 s, is then scaled by a
        // random 0.7 to 1.3, and is divided by D. In area 0 that gives 1.54 to 2.86 before D.
        nextAirT = Mathf.Max(0.7f, 2.2f - 0.2f * area) * (0.7f + 0.6f * (float)rng.NextDouble()) / D;
        // Kind 3 waves can only be rolled from area 1 on.
        int mix = rng.Next(area >= 1 ? 4 : 3);
        switch (mix)
        {
            case 0:
            {
                // A formation of 2 to 4 spinners, 16 px apart and centred on x0. Each one starts
                // 14 px higher than the last, so they enter one after another.
                int n = 2 + rng.Next(3);
                float x0 = 30f + (float)rng.NextDouble() * (W - 60f);
                for (int i = 0; i < n; i++)
                    air.Add(new Air
                    {
                        kind = 0, x = x0 + (i - n / 2f) * 16f, y = -10f - i * 14f,
                        vy = 115f * D, hp = 1,
                    });
                break;
            }
            case 1:
            {
                int n = 1 + rng.Next(2);
                for (int i = 0; i < n; i++)
                {
                    float x0 = 20f + (float)rng.NextDouble() * (W - 40f);
                    // Each dart's heading points from (x0, -10) toward the ship's position when
                    // the wave spawns. It does not steer afterwards.
                    Vector2 d = new Vector2(px - x0, py + 10f).normalized * 210f * D;
                    air.Add(new Air { kind = 1, x = x0, y = -10f - i * 20f, vx = d.x, vy = d.y, hp = 1 });
                }
                break;
            }
            case 2:
            {
                // weaver line across
                bool fromLeft = rng.Next(2) == 0;
                float y0 = 50f + (float)rng.NextDouble() * 70f;
                for (int i = 0; i < 4; i++)
                    air.Add(new Air
                    {
                        kind = 2, x = fromLeft ? -10f - i * 18f : W + 10f + i * 18f,
                        baseY = y0, y = y0, vx = (fromLeft ? 80f : -80f) * D,
                        hp = 1, t = i * 0.3f,
                    });
                break;
            }
            default:
            {
                air.Add(new Air
                {
                    kind = 3, x = 30f + (float)rng.NextDouble() * (W - 60f), y = -8f,
                    vy = 40f, hp = 999, t = (float)rng.NextDouble() * 6f,
                });
                break;
            }
        }
    }

    private void UpdateGround()
    {
        for (int i = gnd.Count - 1; i >= 0; i--)
        {
            var o = gnd[i];
            o.t += DT;
            float sy = ScreenY(o.wy);
            // Destroyed targets stay as craters until they scroll 20 px below the screen.
            if (o.dead) { if (sy > H + 20f) gnd.RemoveAt(i); continue; }
            if (sy > H + 20f) { gnd.RemoveAt(i); continue; }
            if (o.kind == 2)
            {
                o.x += o.vx * DT;
                // Kind 2 bounces between x 12 and W - 12.
                if (o.x < 12f || o.x > W - 12f) o.vx = -o.vx;
            }
            bool shoots = o.kind == 0 || o.kind == 2;
            // Only kinds 0 and 2 shoot, and only while on screen and at least 30 px above the
            // ship. Their timers pause while they are out of that band.
            if (shoots && sy > 10f && sy < py - 30f && alive)
            {
                o.fireT -= DT;
                if (o.fireT <= 0f)
                {
                    // The reload is 2 s for kind 0 and 2.6 s for kind 2, divided by D and jittered
                    // by plus or minus 20%.
                    o.fireT = (o.kind == 0 ? 2f : 2.6f) / D * (0.8f + 0.4f * (float)rng.NextDouble());
                    FireAt(o.x, sy);
                }
            }
        }
    }

    private void UpdateAir()
    {
        for (int i = air.Count - 1; i >= 0; i--)
        {
            var o = air[i];
            o.t += DT; o.age += DT;
            switch (o.kind)
            {
                case 0:
                    if (!o.fired)
                    {
                        // A spinner homes sideways at up to 40 px/s until it is within 95 px above
                        // the ship or 2.4 s have passed. It then fires once and climbs away at 95
                        // px/s, moving horizontally away from the ship.
                        if (o.y > py - 95f || o.t > 2.4f)
                        {
                            o.fired = true;
                            if (alive)
                                FireAt(o.x, o.y);
                            o.vy = -95f * D;
                            o.vx = (o.x < px ? -60f : 60f) * D;
                        }
                        else
                            o.vx = Mathf.Clamp(px - o.x, -40f, 40f);
                    }
                    break;
                case 2:
                    o.y = o.baseY + Mathf.Sin(o.t * 3f) * 20f;
                    // A weaver has about a 1% chance per frame to fire its single shot, and only
                    // while it is at least 60 px in from either edge.
                    if (!o.fired && o.x > 60f && o.x < W - 60f && rng.NextDouble() < 0.01)
                    {
                        o.fired = true;
                        if (alive)
                            FireAt(o.x, o.y);
                    }
                    break;
                case 3:
                    // Kind 3 keeps its spawn vy and sways up to 30 px/s sideways.
                    o.vx = Mathf.Sin(o.t * 1.2f) * 30f;
                    break;
            }
            o.x += o.vx * DT;
            o.y += o.vy * DT;
            // The grace of 0.5 s in play (age, not t, which starts at a weaver's sine phase) lets
            // waves start outside the removal bounds. For example, the fourth weaver starts at x
            // -64, past -50.
            if (o.dead || (o.age > 0.5f && (o.y > H + 20f || o.y < -60f || o.x < -50f || o.x > W + 50f)))
                air.RemoveAt(i);
        }
    }

    private void UpdateBastion()
    {
        int a = Area;
        float into = scroll - a * AreaLen;
        // A bastion appears once per area, when the scroll enters the area's last 330 units, about
        // 10.3 s before the next area. It spawns centred and above the screen with all four
        // turrets and the core intact.
        if (bastion == null && bastionArea != a && into > AreaLen - 330f)
        {
            bastion = new Bastion { x = W / 2f, y = -40f, area = a };
            for (int i = 0; i < 4; i++)
                bastion.tur[i] = true;
            bastion.core = true;
            bastionArea = a;
        }
        if (bastion == null)
            return;

        Bastion b = bastion;
        b.t += DT;
        switch (b.state)
        {
            case 0:
                // Rises 0.5 px per call toward row 78, so the climb speed is tied to the frame
                // rate, not to DT.
                b.y = Mathf.MoveTowards(b.y, 78f, 0.5f);
                if (b.y >= 78f) { b.state = 1; b.t = 0f; }
                break;
            case 1:
                b.x = W / 2f + Mathf.Sin(b.t * 0.6f) * 20f;
                b.fireT -= DT;
                // fireT starts at zero, so the first volley comes as soon as the bastion settles.
                // After that, each surviving turret fires every 1.1/D seconds.
                if (b.fireT <= 0f && alive)
                {
                    b.fireT = 1.1f / D;
                    for (int i = 0; i < 4; i++)
                        if (b.tur[i])
                            FireAt(b.x + TurOff[i].x, b.y + TurOff[i].y);
                }
                // After holding for 14 s the bastion climbs away at 40 px/s and is removed above
                // -60.
                if (b.t > 14f) { b.state = 2; b.t = 0f; }
                break;
            case 2:
                b.y -= 40f * DT;
                if (b.y < -60f)
                { bastion = null; }
                break;
            case 3:
                // State 3 only waits 1.4 s for the explosion before the bastion is dropped. Draw
                // skips it during this time.
                if (b.t > 1.4f)
                    bastion = null;
                break;
        }
    }

    private void FireAt(float x, float y)
    {
        // Enemy fire is capped at 14 live shots, and extra requests are dropped.
        if (shots.Count >= 14)
            return;
        Vector2 d = new Vector2(px - x, py - y);
        // A shooter sitting on the ship would give a zero vector, which cannot be normalized, so
        // (0, 1) is used instead.
        if (d.sqrMagnitude < 1f)
            d = Vector2.up;
        // Every enemy shot flies straight at the ship's position at firing time, at 125 px/s
        // scaled by D.
        d = d.normalized * 125f * D;
        shots.Add(new Bullet { x = x, y = y, vx = d.x, vy = d.y });
    }

    private void UpdateBullets()
    {
        for (int i = zaps.Count - 1; i >= 0; i--)
        {
            var b = zaps[i];
            b.y += b.vy * DT;
            // Zaps are removed once they reach y 20, under the 22 px HUD bar.
            bool gone = b.y < 20f;
            if (!gone)
                foreach (var a in air)
                {
                    if (a.dead)
                        continue;
                    // The wide kind 3 has a 13 by 4 half-size hit box, and every other kind has 6
                    // by 6.
                    float hx = a.kind == 3 ? 13f : 6f;
                    float hy = a.kind == 3 ? 4f : 6f;
                    if (Mathf.Abs(a.x - b.x) < hx && Mathf.Abs(a.y - b.y) < hy)
                    {
                        gone = true;
                        // Kind 3 absorbs the zap and is never destroyed by it.
                        if (a.kind == 3)
                        { Sfx.Play("hit", 0.5f); break; }
                        a.dead = true; Hits++;
                        // Zap scores are 50 for spinners, 150 for darts and 100 for weavers.
                        int pts = a.kind == 0 ? 50 : (a.kind == 1 ? 150 : 100);
                        AddScore(pts);
                        booms.Add(new Boom { x = a.x, y = a.y });
                        Sfx.Play("boom", 0.6f);
                        break;
                    }
                }
            if (gone)
                zaps.RemoveAt(i);
        }
        for (int i = shots.Count - 1; i >= 0; i--)
        {
            var b = shots[i];
            b.x += b.vx * DT; b.y += b.vy * DT;
            if (b.y > H + 10f || b.y < -10f || b.x < -10f || b.x > W + 10f)
                shots.RemoveAt(i);
        }
    }

    /// <summary>
    /// The bomb lands 0.5 s after release. It then destroys every live ground target within 11 px
    /// of the impact on both axes, so one bomb can score several.
    /// </summary>
    private void UpdateBomb()
    {
        if (!bombOn)
            return;
        bombT += DT;
        if (bombT < 0.5f)
            return;
        bombOn = false;
        float dsy = ScreenY(bombWY);
        booms.Add(new Boom { x = bombX, y = dsy, ground = true });
        Sfx.Play("boom", 1f);
        foreach (var o in gnd)
        {
            if (o.dead)
                continue;
            if (Mathf.Abs(o.x - bombX) < 11f && Mathf.Abs(ScreenY(o.wy) - dsy) < 11f)
            {
                o.dead = true; Hits++;
                // Bomb scores are 400, 300, 600 and 2000 for ground kinds 0 to 3. Only kind 3 gets
                // a floating score label.
                int pts = o.kind == 0 ? 400 : (o.kind == 1 ? 300 : (o.kind == 2 ? 600 : 2000));
                AddScore(pts);
                if (o.kind == 3)
                { popPts = pts; popT = 1.2f; popPos = new Vector2(o.x, ScreenY(o.wy)); }
            }
        }
        if (bastion != null && bastion.state < 3)
        {
            // The bastion does not scroll, so it is tested against the sight's row at release.
            float sy = bombFrom.y - SightDist;
            for (int i = 0; i < 4; i++)
            {
                if (!bastion.tur[i])
                    continue;
                float tx = bastion.x + TurOff[i].x, ty = bastion.y + TurOff[i].y;
                // Turrets are hit within 9 px of the bomb point, and each one gives 300 points.
                if (Mathf.Abs(tx - bombX) < 9f && Mathf.Abs(ty - sy) < 9f)
                {
                    bastion.tur[i] = false; AddScore(300); Hits++;
                    booms.Add(new Boom { x = tx, y = ty });
                }
            }
            // The core needs a hit within 8 px. It pays 4000 plus 500 per turret already down, for
            // example 5000 with two turrets gone. Destroying it also sets the bastion dying.
            if (bastion.core && Mathf.Abs(bastion.x - bombX) < 8f && Mathf.Abs(bastion.y - sy) < 8f)
            {
                bastion.core = false; bastion.state = 3; bastion.t = 0f;
                Hits++;
                int pts = 4000;
                for (int i = 0; i < 4; i++)
                    if (!bastion.tur[i])
                        pts += 500;
                AddScore(pts);
                popPts = pts; popT = 2.0f; popPos = new Vector2(bastion.x, bastion.y);
                for (int i = 0; i < 6; i++)
                    booms.Add(new Boom { x = bastion.x + (i - 3) * 9, y = bastion.y + (i % 2) * 8 - 4, big = true });
                Sfx.Play("bigboom", 1f);
            }
        }
    }

    private void CollidePlayer()
    {
        // While invulnerable the ship ignores both shots and rammers.
        if (invT > 0f)
            return;
        foreach (var b in shots)
            if (Mathf.Abs(b.x - px) < 4f && Mathf.Abs(b.y - py) < 5f)
            { Die(); return; }
        foreach (var a in air)
        {
            if (a.dead)
                continue;
            float hx = a.kind == 3 ? 15f : 8f;
            float hy = a.kind == 3 ? 6f : 8f;
            if (Mathf.Abs(a.x - px) < hx && Mathf.Abs(a.y - py) < hy)
            {
                // Ramming destroys any air enemy except kind 3, which survives the crash.
                if (a.kind != 3)
                    a.dead = true;
                Die();
                return;
            }
        }
    }

    private void Die()
    {
        alive = false;
        st = St.Dying; msgT = 0f;
        booms.Add(new Boom { x = px, y = py, big = true });
        // Clearing shots on death means the respawned ship does not fly into leftover fire.
        shots.Clear();
        Sfx.Play("bigboom", 1f);
    }

    // ---------- drawing ----------

    private static readonly Spr Ship = new Spr(
        "......W......",
        ".....WSW.....",
        ".....WSW.....",
        "....WSCSW....",
        "....WSCSW....",
        "...WSSSSSW...",
        "..WSSRSRSSW..",
        ".WSSSSSSSSSW.",
        "WSSSbSSSbSSSW",
        "WSS.bS.Sb.SSW",
        "WS...O.O...SW",
        "W....Y.Y....W");

    private static readonly Spr Spin0 = new Spr(
        "....V....",
        "...VVV...",
        "..VVmVV..",
        ".VVmWmVV.",
        "VVmWWWmVV",
        ".VVmWmVV.",
        "..VVmVV..",
        "...VVV...",
        "....V....");
    private static readonly Spr Spin1 = new Spr(
        "....V....",
        "....V....",
        "...VmV...",
        "...VWV...",
        "..VmWmV..",
        "...VWV...",
        "...VmV...",
        "....V....",
        "....V....");

    private static readonly Spr Dart = new Spr(
        "R.......R",
        "RR.....RR",
        ".RRWWWRR.",
        "..RRWRR..",
        "...RRR...",
        "....R....");

    private static readonly Spr Weaver = new Spr(
        "O.......O",
        "OO..Y..OO",
        ".OOOYOOO.",
        "..OOOOO..",
        "...O.O...");

    private static readonly Spr Dome = new Spr(
        "...sssss...",
        "..sSSSSSs..",
        ".sSSSXSSSs.",
        "sSSSXXXSSSs",
        "sSSSSXSSSSs",
        ".sSSSSSSSs.",
        "..sssssss..");

    /// <summary>
    /// Turret positions relative to the bastion centre, in the order used by tur. Firing, bomb hits
    /// and drawing all read this one table.
    /// </summary>
    private static readonly Vector2[] TurOff = {
        new Vector2(-24, -8), new Vector2(24, -8),
        new Vector2(-24, 10), new Vector2(24, 10),
    };

    public override void Draw()
    {
        // Layer order: terrain, ground targets, bastion, ground blasts, the falling bomb, the
        // ship's shadow, air enemies, air blasts, zaps, shots, ship, sight, then the HUD.
        DrawGround();
        foreach (var o in gnd)
            DrawGround(o);
        if (bastion != null)
            DrawBastion(bastion);
        foreach (var b in booms)
            if (b.ground)
                DrawBoom(b);
        if (bombOn)
        {
            float t = bombT / 0.5f;
            // The bomb dot slides from the release point to the scrolled target and shrinks from
            // radius 2.5 to 1 over its 0.5 s fall.
            Vector2 cur = Vector2.Lerp(bombFrom, new Vector2(bombX, ScreenY(bombWY)), t);
            Gfx.Circle(cur.x, cur.y, 2.5f - 1.5f * t, Gfx.Hex("#ffe040"));
        }
        if (alive)
            Gfx.Silhouette(Ship, px + 10f, py + 16f, new Color(0, 0, 0, .3f), .6f);
        foreach (var a in air)
            DrawAir(a);
        foreach (var b in booms)
            if (!b.ground)
                DrawBoom(b);
        foreach (var b in zaps)
        {
            Gfx.Rect(b.x - 2.5f, b.y - 3f, 1f, 6f, Gfx.Hex("#a0fff0"));
            Gfx.Rect(b.x + 1.5f, b.y - 3f, 1f, 6f, Gfx.Hex("#a0fff0"));
        }
        bool hot = (int)(PlayTime * 12f) % 2 == 0;
        foreach (var b in shots)
            Gfx.Rect(b.x - 1.5f, b.y - 1.5f, 3f, 3f, hot ? Gfx.Hex("#ff6040") : Gfx.Hex("#ffe0a0"));
        if (alive)
        {
            // While invulnerable the ship blinks, toggling every 0.1 s of invT.
            if (invT <= 0f || (int)(invT * 10f) % 2 == 0)
                Gfx.Sprite(Ship, px, py, Color.white, false, 1f, 0, 1f);
        }
        if (alive)
            DrawSight();
        if (popT > 0f)
            Gfx.Text(popPts.ToString(), popPos.x, popPos.y - 12f, Gfx.Hex("#ffe040"), 1f, 1);
        Gfx.Rect(0, 0f, W, 22f, new Color(0, 0, 0, .55f));
        DrawTopHud();
        DrawLives(Ship, Color.white, 12f, H - 9, 13f, 0.7f);

        if (st == St.Intro)
        {
            Banner("AREA " + Level, 150f, Gfx.Hex("#5ae0ff"));
            Center("READY", 168f, Color.white, 1f);
        }
        else if (bannerT > 0f)
            Banner("AREA " + Level, 120f, Gfx.Hex("#5ae0ff"));
        // The warning shows during the bastion's first 2.5 s of holding.
        if (bastion != null && bastion.state == 1 && bastion.t < 2.5f)
            Banner("WARNING: SKY BASTION", 200f, Gfx.Hex("#ff5050"));
    }

    private void DrawGround()
    {
        // first is the lowest visible row, and fy is the sub-row scroll offset. The 22 rows drawn
        // upward from the bottom cover the screen plus a partial row.
        int first = Mathf.FloorToInt(scroll / 16f);
        float fy = scroll - first * 16f;
        for (int j = 0; j < 22; j++)
        {
            int row = first + j;
            float sy = H - (j * 16f - fy) - 16f;
            // The palette index is area mod 3, the same cycle that places runways, so runway areas
            // get their own ground colour.
            int ty = (int)((row * 16f) / AreaLen) % 3;
            Color ga = ty switch { 1 => Gfx.Hex("#b89a62"), 2 => Gfx.Hex("#5f6f78"), _ => Gfx.Hex("#3f7d3a") };
            Color gb = ty switch { 1 => Gfx.Hex("#c2a56c"), 2 => Gfx.Hex("#677881"), _ => Gfx.Hex("#46873f") };
            for (int i = 0; i < 15; i++)
            {
                int t = Terrain(i, row);
                float sx = i * 16f;
                switch (t)
                {
                    case 1:
                        Gfx.Rect(sx, sy, 16, 16, Gfx.Hex("#2a5fb8"));
                        // A water ripple shows on one cell in four, shifting three times per
                        // second.
                        if ((row + i + (int)(PlayTime * 3f)) % 4 == 0)
                            Gfx.Rect(sx + 3, sy + 6, 7, 1, Gfx.Hex("#7fb0ff"));
                        break;
                    case 2:
                        Gfx.Rect(sx, sy, 16, 16, Gfx.Hex("#d8c890"));
                        break;
                    case 3:
                        Gfx.Rect(sx, sy, 16, 16, Gfx.Hex("#2b5a2a"));
                        Gfx.Circle(sx + 5, sy + 5, 3.5f, Gfx.Hex("#1f4a20"));
                        Gfx.Circle(sx + 11, sy + 10, 3.5f, Gfx.Hex("#1f4a20"));
                        break;
                    case 4:
                        Gfx.Rect(sx, sy, 16, 16, Gfx.Hex("#6b6b6b"));
                        if (row % 2 == 0)
                            Gfx.Rect(sx + 7, sy + 3, 2, 8, Gfx.Hex("#e0e0c0"));
                        break;
                    default:
                        Gfx.Rect(sx, sy, 16, 16, ((i + row) & 1) == 0 ? ga : gb);
                        // About 15% of plain cells get a small speck. The hash is per cell, so
                        // specks stay put as they scroll.
                        if (Hash(i, row) > 0.85f)
                            Gfx.Rect(sx + 6, sy + 6, 3, 2, ty == 2 ? Gfx.Hex("#8fa0aa") : Gfx.Hex("#2e5e2a"));
                        break;
                }
            }
        }
    }

    private void DrawGround(Gnd o)
    {
        float sy = ScreenY(o.wy);
        if (sy < -20f || sy > H + 20f)
            return;
        if (o.dead)
        {
            Gfx.Circle(o.x, sy, 6, Gfx.Hex("#2a2420"));
            Gfx.Rect(o.x - 3, sy - 1, 6, 2, Gfx.Hex("#4a3a30"));
            return;
        }
        switch (o.kind)
        {
            case 0:
                Gfx.Sprite(Dome, o.x, sy, ((int)(o.t * 3f) % 2 == 0) ? Gfx.Hex("#ff3040") : Gfx.Hex("#802030"), false, 1f, 0, 1f);
                break;
            case 1:
            {
                Gfx.Rect(o.x - 6, sy - 2, 12, 8, Gfx.Hex("#808890"));
                Gfx.Rect(o.x - 6, sy + 5, 12, 1, Gfx.Hex("#404448"));
                // The dish width swings between 1 and 8 px as the absolute cosine cycles.
                float w = Mathf.Abs(Mathf.Cos(o.t * 2f)) * 7f + 1f;
                Gfx.Rect(o.x - w, sy - 6, w * 2f, 3, Gfx.Hex("#e0e8f0"));
                Gfx.Rect(o.x - 0.5f, sy - 4, 1, 3, Gfx.Hex("#404448"));
                break;
            }
            case 2:
                Gfx.Rect(o.x - 6, sy - 5, 3, 10, Gfx.Hex("#303030"));
                Gfx.Rect(o.x + 3, sy - 5, 3, 10, Gfx.Hex("#303030"));
                Gfx.Rect(o.x - 4, sy - 4, 8, 8, Gfx.Hex("#6a7a3a"));
                Gfx.Circle(o.x, sy, 2.5f, Gfx.Hex("#8a9a4a"));
                // The turret barrel points at the ship, matching the direction its shots take.
                Vector2 d = new Vector2(px - o.x, py - sy).normalized;
                Gfx.Line(o.x, sy, o.x + d.x * 7f, sy + d.y * 7f, 1.5f, Gfx.Hex("#2a3010"));
                break;
            default:
                Gfx.Rect(o.x - 7, sy - 7, 14, 14, Gfx.Hex("#505860"));
                Gfx.Frame(o.x - 7, sy - 7, 14, 14, 1, Gfx.Hex("#a0a8b0"));
                bool lit = (int)(o.t * 4f) % 2 == 0;
                Gfx.Rect(o.x - 3, sy - 3, 6, 6, lit ? Gfx.Hex("#ffe040") : Gfx.Hex("#806020"));
                break;
        }
    }

    private void DrawBastion(Bastion b)
    {
        if (b.state == 3)
            return;
        // A translucent shadow is drawn offset by (10, 26) before the hull.
        Gfx.Rect(b.x - 34 + 10, b.y - 18 + 26, 68, 36, new Color(0, 0, 0, .3f));
        Gfx.Rect(b.x - 34, b.y - 18, 68, 36, Gfx.Hex("#4a4f6a"));
        Gfx.Rect(b.x - 38, b.y - 10, 4, 20, Gfx.Hex("#383c52"));
        Gfx.Rect(b.x + 34, b.y - 10, 4, 20, Gfx.Hex("#383c52"));
        Gfx.Frame(b.x - 34, b.y - 18, 68, 36, 1, Gfx.Hex("#9aa0c0"));
        Gfx.Rect(b.x - 30, b.y - 2, 60, 4, Gfx.Hex("#363a50"));
        Gfx.Rect(b.x - 2, b.y - 14, 4, 28, Gfx.Hex("#363a50"));
        for (int i = 0; i < 4; i++)
        {
            float tx = b.x + TurOff[i].x, ty = b.y + TurOff[i].y;
            if (b.tur[i])
            {
                Gfx.Circle(tx, ty, 4.5f, Gfx.Hex("#a0a8c0"));
                Gfx.Circle(tx, ty, 2, Gfx.Hex("#ff5030"));
            }
            else
                Gfx.Circle(tx, ty, 4, Gfx.Hex("#2a2420"));
        }
        bool lit = (int)(b.t * 5f) % 2 == 0;
        Gfx.Circle(b.x, b.y, 6, Gfx.Hex("#202030"));
        if (b.core)
            Gfx.Circle(b.x, b.y, 4, lit ? Gfx.Hex("#ff3050") : Gfx.Hex("#ffb0c0"));
    }

    private void DrawAir(Air a)
    {
        if (a.dead)
            return;
        switch (a.kind)
        {
            case 0:
                Gfx.Sprite((int)(a.t * 8f) % 2 == 0 ? Spin0 : Spin1, a.x, a.y, Color.white, false, 1f, 0, 1f);
                break;
            case 1:
                Gfx.Sprite(Dart, a.x, a.y, Color.white, false, 1f, a.vy < 0f ? 2 : 0, 1f);
                break;
            case 2:
                Gfx.Sprite(Weaver, a.x, a.y, Color.white, false, 1f, ((int)(a.t * 6f) % 2) * 2, 1f);
                break;
            default:
                Gfx.Rect(a.x - 13f, a.y - 3f, 26f, 6f, Gfx.Hex("#b8c0d0"));
                Gfx.Rect(a.x - 13f, a.y - 3f, 26f, 1f, Color.white);
                Gfx.Rect(a.x - 13f, a.y + 2f, 26f, 1f, Gfx.Hex("#606878"));
                break;
        }
    }

    private void DrawSight()
    {
        // The sight turns red when a live ground target is within 9 px, or when the bastion hull
        // is within 30 by 16 px. It then flashes at 5 Hz.
        float sx = px, sy = py - SightDist;
        bool live = false;
        foreach (var o in gnd)
            if (!o.dead && Mathf.Abs(o.x - sx) < 9 && Mathf.Abs(ScreenY(o.wy) - sy) < 9)
                live = true;
        if (bastion != null && bastion.state < 3 && Mathf.Abs(bastion.x - sx) < 30 && Mathf.Abs(bastion.y - sy) < 16)
            live = true;
        Color c = (live && (int)(PlayTime * 10f) % 2 == 0) ? Gfx.Hex("#ff3030") : Gfx.Hex("#c0ffff");
        Gfx.Rect(sx - 6, sy - 6, 4, 1, c); Gfx.Rect(sx - 6, sy - 6, 1, 4, c);
        Gfx.Rect(sx + 2, sy - 6, 4, 1, c); Gfx.Rect(sx + 5, sy - 6, 1, 4, c);
        Gfx.Rect(sx - 6, sy + 5, 4, 1, c); Gfx.Rect(sx - 6, sy + 2, 1, 4, c);
        Gfx.Rect(sx + 2, sy + 5, 4, 1, c); Gfx.Rect(sx + 5, sy + 2, 1, 4, c);
        Gfx.Rect(sx - 0.5f, sy - 0.5f, 1, 1, c);
    }

    private void DrawBoom(Boom b)
    {
        float dur = b.big ? 1.3f : 0.5f;
        // n runs from 0 to 1 over the blast's life. The radius grows with its square root, so the
        // blast expands fast at first, while the colour fades linearly to clear.
        float n = b.t / dur;
        Color c1 = new Color(1f, .9f, .5f, 1f - n), c2 = new Color(1f, .4f, .1f, 1f - n);
        Gfx.Circle(b.x, b.y, (b.big ? 14 : 8) * Mathf.Sqrt(n) + 1f, c2);
        Gfx.Circle(b.x, b.y, (b.big ? 9 : 5) * Mathf.Sqrt(n) + .5f, c1);
    }
}
