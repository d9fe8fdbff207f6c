// Bounce Burglar — a burglar in a five-floor building with four shafts
// holding trampolines. Walk along a floor and step off an edge to drop
// onto a trampoline; each bounce carries you one floor higher, and holding
// left or right level with a floor steps off onto it. Pressing the door
// button opens a nearby door for 6 s, stunning hounds in its swing for 4 s;
// glowing doors also send a shockwave along the floor, each hit worth
// double the last. A trampoline breaks on its fifth bounce before you step
// off. Collect all the loot to finish the round.

using UnityEngine;
using System.Collections.Generic;

public class BurglarGame : ArcadeGame
{
    readonly Actor pl = new Actor();
    readonly List<Hound> hounds = new List<Hound>();
    readonly List<Door> doors = new List<Door>();
    readonly List<Item> items = new List<Item>();
    readonly List<Wave> waves = new List<Wave>();
    readonly int[] wear = new int[4];
    readonly System.Random rng = new System.Random(77);
    int lastType = -1;

    static readonly Spr Fox0 = new Spr(new[] {
        "..N....N...",
        "..NO..ON...",
        "..OOOOOO...",
        ".OKWKKWKO..",
        ".OOOOOOWWK.",
        "..OOOOOO...",
        "..BWBWBW...",
        ".SBWBWBWO..",
        ".SSBWBWB...",
        "..BBBBBB...",
        "..KK..KK...",
        "..KK..KK..."});

    static readonly Spr Fox1 = new Spr(new[] {
        "..N....N...",
        "..NO..ON...",
        "..OOOOOO...",
        ".OKWKKWKO..",
        ".OOOOOOWWK.",
        "..OOOOOO...",
        "..BWBWBW...",
        ".SBWBWBWO..",
        ".SSBWBWB...",
        "..BBBBBB...",
        ".KK....KK..",
        ".KK.....KK."});

    static readonly Spr Hound0 = new Spr(new[] {
        "..BBBBB....",
        ".BBBBBBBB..",
        "..sSSSSs...",
        "..SKSSSSSs.",
        "..SSSSSSSK.",
        "...SSSS....",
        "..BBBBBB...",
        ".SBBYBBBS..",
        "..BBBBBB...",
        "..bb..bb...",
        "..KK..KK..."});

    static readonly Spr Hound1 = new Spr(new[] {
        "..BBBBB....",
        ".BBBBBBBB..",
        "..sSSSSs...",
        "..SKSSSSSs.",
        "..SSSSSSSK.",
        "...SSSS....",
        "..BBBBBB...",
        ".SBBYBBBS..",
        "..BBBBBB...",
        ".bb....bb..",
        ".KK....KK.."});

    static readonly Spr[] Loot = {
        new Spr(new[] {
            "....K....",
            "...K.....",
            "NNNNNNNNN",
            "NTTTTsKsN",
            "NTTTTKsKN",
            "NTTTTsKsN",
            "NNNNNNNNN"}),
        new Spr(new[] {
            "..YYYYY..",
            ".YWWWWWY.",
            "YWWWKWWWY",
            "YWWWKWWWY",
            "YWWWKKKWY",
            "YWWWWWWWY",
            ".YWWWWWY.",
            "..YYYYY.."}),
        new Spr(new[] {
            "...CCC...",
            "..C...C..",
            "...CCC...",
            "..CLLLC..",
            ".CLLCLLC.",
            ".CLCLCLC.",
            "..CLLLC..",
            "...CCC..."}),
        new Spr(new[] {
            "yyyyyyyyy",
            "yLLLLLLLy",
            "yLLYYLLLy",
            "yLGGGLLLy",
            "yGGGGGGGy",
            "yGgGgGgGy",
            "yyyyyyyyy"}),
        new Spr(new[] {
            ".sssssss.",
            "sSSSSSSSs",
            "sSsssssSs",
            "sSsKYKsSs",
            "sSsssssSs",
            "sSSSSSSSs",
            "sssssssss",
            ".s.....s."}),
    };
    static readonly int[] LootPts = { 100, 200, 300, 400, 500 };

    static readonly float[] FloorY = { 78, 120, 162, 204, 246 };
    static readonly float[] ShaftX = { 16, 88, 152, 224 };
    // Segment extents per floor: [west face, east face] in world x.
    static readonly float[,] Seg = { { 26, 78 }, { 98, 142 }, { 162, 214 } };
    const float ShaftHalf = 10f;
    const float TrampY = 294f;
    const float Gravity = 600f;

    public override string Title => "BOUNCE BURGLAR";
    public override string Key => "burglar";
    public override string Blurb => "BOUNCE, GRAB THE LOOT, SLAM DOORS";
    public override Spr Icon => Fox0;
    public override Color Accent => Gfx.Hex("#ffb040");
    protected override string LevelLabel => "ROUND";
    public override string[] Help => new[] {
        "WALK  LEFT / RIGHT", "STEP OFF A TRAMPOLINE",
        " HOLD LEFT / RIGHT", "DOOR  A / SPACE",
        "", "TRAMPOLINES BREAK",
        "AFTER 4 BOUNCES", "GLOWING DOORS SEND",
        "A SHOCKWAVE" };
    public override Vector2 PlayerPos => new Vector2(pl.x, pl.y);
    public override bool Controllable => st == St.Play;

    enum St { Ready, Play, Dying, Clear }
    St st;
    float stT;
    float roundT;
    float animT;
    int itemsLeft;
    bool hurry;
    bool fallingDeath;
    int popPts;
    float popT;
    Vector2 popPos;
    string popText;

    class Actor
    {
        public float x, y, vy;
        public int floor = 4, shaft = -1;   // shaft >= 0: on a trampoline
        public int face = 1;                // +1 right
        public int bounces;                 // up-bounces since last rest
        public int apex;                    // floor index of last apex
        public bool InShaft => shaft >= 0;
    }

    class Hound : Actor
    {
        public float stunT;
        public float goneT;
        public int target;
        public bool gone;
        public float speedMul = 1;
    }

    class Door
    {
        public int floor, seg;
        public float x;
        public bool open;
        public float openT;
        public bool power;
        public int swing;                   // +1 if it opens rightwards
    }

    class Item
    {
        public int type, floor;
        public float x;
        public bool taken;
    }

    class Wave
    {
        public int floor;
        public float x;
        public float dir;
        public int chain;
    }

    protected override void OnNewGame()
    {
        nextExtra = 20000;
        extraEvery = 0;
        StartRound();
    }

    void StartRound()
    {
        doors.Clear(); items.Clear(); waves.Clear();
        // The seed comes from the round number, so each round has the same layout in every game.
        var r = new System.Random(Level * 31 + 5);
        // Ten loot slots across the map's fifteen tiles.
        var cands = new List<(int, int)>();
        for (int f = 0; f < 5; f++)
            for (int s = 0; s < 3; s++) cands.Add((f, s));
        // Fisher–Yates shuffle. The first ten tiles take loot and the next five seed the doors.
        for (int i = cands.Count - 1; i > 0; i--)
        {
            int j = r.Next(i + 1);
            var t = cands[i]; cands[i] = cands[j]; cands[j] = t;
        }
        for (int i = 0; i < 10; i++)
        {
            var c = cands[i];
            // Middle segment: its centre, 120. West segment: 14 in from its west face, 40. East
            // segment: 14 in from its east face, 200.
            float x = c.Item2 == 1
                ? (Seg[c.Item2, 0] + Seg[c.Item2, 1]) * 0.5f
                : c.Item2 == 0 ? Seg[c.Item2, 0] + 14 : Seg[c.Item2, 1] - 14;
            // i / 2 gives two of each of the five loot types, matching LootPts.
            items.Add(new Item { type = i / 2, floor = c.Item1, x = x });
        }
        // Round 1 gets 3 doors, plus one every second round, capped at 6 from round 6.
        int doorCount = Mathf.Min(3 + Level / 2, 6);
        // The glowing door is chosen before placement. If that door is skipped as a duplicate, the
        // round has no glowing door.
        int glowing = r.Next(doorCount);
        for (int i = 0; i < doorCount; i++)
        {
            var c = cands[10 + i % 5];
            // Doors past the fifth get a random floor and end segment. A door that repeats an
            // existing tile is skipped below, so doorCount is only a maximum.
            if (i >= 5) c = (r.Next(5), r.Next(2) * 2); // east or west hall
            if (c.Item2 == 1) c.Item2 = r.Next(2) * 2;
            // Doors only go in the end segments, one per tile.
            bool duplicate = false;
            foreach (var o in doors) if (o.floor == c.Item1 && o.seg == c.Item2) duplicate = true;
            if (duplicate) continue;
            float x = (Seg[c.Item2, 0] + Seg[c.Item2, 1]) * 0.5f;
            doors.Add(new Door { floor = c.Item1, seg = c.Item2, x = x, power = i == glowing });
        }
        itemsLeft = items.Count;
        lastType = -1;
        // roundT and hurry are reset only here, not in ResetActors, so hurry stays on after a lost
        // life.
        roundT = 0f; hurry = false;
        ResetActors();
    }

    void ResetActors()
    {
        // Loot already taken and glowing doors already used are not restored, so a lost life keeps
        // the round's progress.
        pl.x = 120; pl.y = FloorY[4]; pl.floor = 4; pl.shaft = -1;
        pl.vy = 0; pl.face = 1; pl.bounces = 0;
        for (int i = 0; i < 4; i++) wear[i] = 0;
        hounds.Clear();
        // Round 1 has three hounds, capped at five from round 3.
        int h = Mathf.Min(2 + Level, 5);
        for (int i = 0; i < h; i++)
        {
            // Only hound 0 starts on a floor. Hound i stays out for 1.5·i s and then enters at the
            // top of the east shaft, which replaces the x and floor set here.
            hounds.Add(new Hound { x = i % 2 == 0 ? 200f : 40f, floor = i % 3,
                y = FloorY[i % 3], face = i % 2 == 0 ? -1 : 1,
                goneT = i * 1.5f, gone = i > 0 }); // later hounds emerge later
        }
        foreach (var d in doors) { d.open = false; d.openT = 0; }
        st = St.Ready; stT = 0; fallingDeath = false;
    }

    int SegOf(float x)
    {
        for (int s = 0; s < 3; s++)
            if (x >= Seg[s, 0] - 0.01f && x <= Seg[s, 1] + 0.01f) return s;
        return -1;
    }

    float HoundSpeed(Hound h)
        => (44f + 4f * Mathf.Min(Level, 8)) * D * (hurry ? 1.35f : 1f);

    public override void Step()
    {
        stT += DT; animT += DT; PlayTime += DT;
        if (popT > 0) popT -= DT;
        switch (st)
        {
            case St.Ready:
                if (stT > 1.8f) { st = St.Play; stT = 0; }
                return;
            case St.Dying:
                // A burglar on a broken trampoline keeps falling; the next
                // life starts after 2 s.
                if (fallingDeath)
                {
                    pl.vy += Gravity * DT;
                    pl.y += pl.vy * DT;
                }
                if (stT > 2.0f)
                {
                    // The round number and the loot taken so far carry over to the next life.
                    Lives--;
                    if (Lives <= 0) { Lives = 0; GameOver = true; }
                    else ResetActors();
                }
                return;
            case St.Clear:
                if (stT > 2.6f) { Level++; StartRound(); }
                return;
        }

        roundT += DT;
        if (!hurry && roundT > 60f) { hurry = true; Sfx.Play("hurry"); }

        UpdatePlayer();
        // UpdatePlayer can break a trampoline and switch to Dying. Doors, waves and hounds then
        // skip this step.
        if (st != St.Play) return;
        // Everything else only runs while the burglar is loose.
        UpdateDoors();
        UpdateWaves();
        foreach (var h in hounds) UpdateHound(h);
        CheckCatch();
        // If a catch happens in the same step as the last pickup, the catch wins, because the
        // round clears only while still in Play.
        if (itemsLeft <= 0 && st == St.Play)
        {
            AddScore(1000 * Level);
            popText = "ROUND BONUS " + (1000 * Level);
            popPts = 0; popT = 2.5f; popPos = new Vector2(120, 150);
            st = St.Clear; stT = 0;
            Sfx.Play("clear");
        }
    }

    void UpdatePlayer()
    {
        if (pl.InShaft) { UpdateBounce(pl, true); return; }
        int dx = Pad.DX;
        if (dx != 0) pl.face = dx;
        pl.x = BlockByDoors(pl.floor, pl.x, pl.x + dx * 64f * DT);
        // Stepping past a segment edge means stepping onto a trampoline.
        if (SegOf(pl.x) < 0)
        {
            int sh = NearestShaft(pl.x);
            pl.shaft = sh; pl.x = ShaftX[sh];
            // Entering a shaft restarts the bounce count, so the first landing aims at floor 3
            // again.
            pl.vy = ShaftHalf; pl.bounces = 0;
        }
        if (Pad.Pressed(Pad.A)) TryDoor();
        foreach (var it in items)
        {
            if (it.taken || it.floor != pl.floor) continue;
            // The pickup radius is 7. Loot is collected only on a floor, since shaft movement
            // returns before this point.
            if (Mathf.Abs(it.x - pl.x) > 7f) continue;
            it.taken = true; itemsLeft--; Actions++;
            int pts = LootPts[it.type];
            // lastType persists for the whole round and is cleared only in StartRound.
            bool pair = it.type == lastType;
            if (pair) pts *= 2; // a run of the same item doubles
            lastType = it.type;
            AddScore(pts); Hits++;
            popPts = pts;
            popText = pair ? "PAIR! " + pts : pts.ToString();
            popT = 1.2f; popPos = new Vector2(it.x, FloorY[it.floor] - 18);
            Sfx.Play("item");
        }
    }

    static int NearestShaft(float x)
    {
        int best = 0;
        for (int i = 1; i < 4; i++)
            if (Mathf.Abs(ShaftX[i] - x) < Mathf.Abs(ShaftX[best] - x)) best = i;
        return best;
    }

    void UpdateBounce(Actor a, bool isPlayer)
    {
        a.vy += Gravity * DT;
        a.y += a.vy * DT;
        // Bottom of the shaft: the tramp face.
        if (a.y >= TrampY && a.vy > 0)
        {
            a.y = TrampY;
            if (isPlayer)
            {
                wear[a.shaft]++;
                // Wear counts the burglar's landings on this shaft since he last stepped off it.
                // The fifth landing breaks it before any launch, so four bounces, up to floor 0,
                // are survivable. Hounds never add wear.
                if (wear[a.shaft] >= 5)
                {
                    st = St.Dying; stT = 0; fallingDeath = true;
                    // In Dying he keeps falling from 60 units/s, and Draw stops showing him below
                    // y 330.
                    pl.vy = 60f;
                    Sfx.Play("fall");
                    return;
                }
            }
            // Each landing aims one floor higher. Bounces 0 to 3 give apex 3, 2, 1, 0, where
            // floor 4 is the lowest (largest y) and is passed on the way up from the first
            // landing. Later bounces stay at floor 0.
            a.apex = Mathf.Max(0, 3 - a.bounces);
            a.bounces++;
            // Launch speed that peaks just above the apex floor: v = sqrt(2g·h).
            float rise = TrampY - FloorY[a.apex] + 4f;
            // 1200 is twice Gravity. On the first landing apex is 3, so rise = 294 − 204 + 4 = 94
            // and the launch is about −336 units/s. Apex 0 gives rise 220 and about −514.
            a.vy = -Mathf.Sqrt(1200f * rise);
            if (isPlayer) Sfx.Play("bounce", 0.6f);
        }
        int dx = isPlayer ? Pad.DX : 0;
        if (!isPlayer)
        {
            // AI on a shaft: step out toward the player once level with
            // the target floor.
            var h = (Hound)a;
            if (Mathf.Abs(a.y - FloorY[h.target]) < 6f && a.y <= TrampY - 10f)
            {
                // Near its apex: run out toward the player.
                dx = pl.x < a.x ? -1 : 1;
            }
            // The west shaft only exits right, the east one only left.
            if (a.shaft == 0) dx = 1;
            else if (a.shaft == 3) { if (dx != 0) dx = -1; }
            // This runs after the forced exits above, so those exits still fire only within 6 of
            // the target floor. Elsewhere the hound keeps bouncing.
            if (Mathf.Abs(a.y - FloorY[h.target]) >= 6f) dx = 0;
        }
        if (dx != 0)
        {
            for (int floor = 0; floor < 5; floor++)
            {
                if (Mathf.Abs(a.y - FloorY[floor]) > 6f) continue;
                // The exit point is 12 units from the shaft centre. Only some sides reach a
                // segment: shaft 0 at 16 gives 4 (no floor) or 28, and shaft 3 at 224 gives 212 or
                // 236 (no floor). The SegOf check skips a side with no floor.
                float tx = dx > 0 ? ShaftX[a.shaft] + ShaftHalf + 2
                                  : ShaftX[a.shaft] - ShaftHalf - 2;
                if (SegOf(tx) < 0) continue;
                a.floor = floor; a.y = FloorY[floor]; a.x = tx; a.face = dx;
                a.vy = 0;
                // Only a step-off by the burglar, or ResetActors, clears a trampoline's wear.
                if (isPlayer) wear[a.shaft] = 0;
                a.shaft = -1; a.bounces = 0;
                return;
            }
        }
    }

    // Closed doors stop travel: clamp the horizontal move at the door's
    // tile so an actor slides up to the door but never onto it.
    float BlockByDoors(int floor, float x0, float x1)
    {
        foreach (var d in doors)
        {
            if (d.open || d.floor != floor) continue;
            // An actor coming from the west is held at d.x − 6, and one from the east at d.x + 6.
            // A door at 52 stops westerners at 46. An actor already within 6 of the door is pushed
            // out to the edge on its own side.
            if (x0 <= d.x && x1 > d.x - 6) x1 = Mathf.Min(x1, d.x - 6);
            if (x0 >= d.x && x1 < d.x + 6) x1 = Mathf.Max(x1, d.x + 6);
        }
        return x1;
    }

    void TryDoor()
    {
        foreach (var d in doors)
        {
            if (d.floor != pl.floor || Mathf.Abs(d.x - pl.x) > 15) continue;
            // Pressing at an open door closes it at once, skipping the occupancy check in
            // UpdateDoors and stunning nothing.
            if (d.open) { d.open = false; Sfx.Play("door"); return; }
            d.open = true; d.openT = 0;
            // The door swings away from the burglar. It stuns only hounds from 2 behind the hinge
            // to 20 ahead on that side.
            d.swing = d.x >= pl.x ? 1 : -1;
            Actions++;
            Sfx.Play("door");
            int mul = 0;
            foreach (var h in hounds)
            {
                if (h.gone || h.InShaft || h.floor != d.floor) continue;
                float rel = (h.x - d.x) * d.swing;
                if (rel < -2 || rel > 20) continue;
                h.stunT = 4f;
                Hits++;
                // Stuns from one swing score 200, 400, 800 and so on.
                int sp = 200 << mul; mul++;
                AddScore(sp);
                popPts = sp; popText = sp.ToString(); popT = 1f;
                popPos = new Vector2(h.x, h.y - 18);
                Sfx.Play("stun");
            }
            if (d.power)
            {
                // A door glows only until it is first opened, so each glowing door sends one wave.
                d.power = false;
                waves.Add(new Wave { floor = d.floor, x = d.x, dir = d.swing });
                Sfx.Play("wave");
            }
            return;
        }
    }

    void UpdateDoors()
    {
        foreach (var d in doors)
        {
            if (!d.open) continue;
            d.openT += DT;
            if (d.openT < 6f) continue;
            // After 6 s the door stays open while the burglar or any walking hound is within 8 of
            // it.
            bool occupied = Mathf.Abs(pl.x - d.x) < 8 && pl.floor == d.floor &&
                            !pl.InShaft;
            foreach (var h in hounds)
                if (!h.gone && !h.InShaft && h.floor == d.floor &&
                    Mathf.Abs(h.x - d.x) < 8) occupied = true;
            if (!occupied) d.open = false; // closes when its time is up
        }
    }

    void UpdateWaves()
    {
        for (int i = waves.Count - 1; i >= 0; i--)
        {
            var w = waves[i];
            w.x += w.dir * 170f * DT;
            foreach (var h in hounds)
            {
                // Waves ignore closed doors and hit only hounds walking on that floor.
                if (h.gone || h.InShaft || h.floor != w.floor) continue;
                if (Mathf.Abs(h.x - w.x) >= 8) continue;
                h.gone = true; h.goneT = 5f;
                Hits++;
                // Each wave's hits score 500, 1000, 2000 and so on. A hit hound is out for 5 s and
                // then returns via the east shaft.
                int pts = 500 << w.chain; w.chain++;
                AddScore(pts);
                popPts = pts; popText = pts.ToString(); popT = 1.2f;
                popPos = new Vector2(h.x, h.y - 18);
            }
            if (w.x < -10 || w.x > 250) waves.RemoveAt(i);
        }
    }

    void UpdateHound(Hound h)
    {
        if (h.gone)
        {
            h.goneT -= DT;
            if (h.goneT <= 0)
            {
                h.gone = false;
                // Drops back in at the top of the east shaft.
                h.shaft = 3; h.x = ShaftX[3]; h.y = 40f;
                // Setting bounces to 4 makes the first landing launch straight to floor 0, the top
                // floor.
                h.vy = 0; h.bounces = 4; h.stunT = 0;
                h.target = pl.floor; // first decision makes for the player
            }
            return;
        }
        if (h.stunT > 0) { h.stunT -= DT; return; }
        // While the burglar bounces, hounds aim for the floor nearest his height, so the target
        // follows him up the shaft.
        h.target = pl.InShaft ? Mathf.Clamp(NearestFloor(pl.y), 0, 4) : pl.floor;

        if (h.InShaft) { UpdateBounce(h, false); return; }

        float spd = HoundSpeed(h) * DT;
        int dir;
        if (!pl.InShaft && pl.floor == h.floor)
            dir = pl.x < h.x ? -1 : 1;
        else
        {
            // Head for the end of the current segment nearer the player.
            int s = SegOf(h.x); if (s < 0) s = 1;
            float a = Seg[s, 0], b = Seg[s, 1];
            float goal = pl.x;
            // The 0.01 bias sends a hound to the east end when both ends are equally far from the
            // burglar.
            dir = Mathf.Abs(goal - a) + 0.01f < Mathf.Abs(goal - b) ? -1 : 1;
            if (h.face != 0)
            {
                // Far from that end, keep the current heading.
                if (Mathf.Abs(h.x - (dir < 0 ? a : b)) > 60f) dir = h.face;
            }
        }
        float nx = h.x + dir * spd;
        float blocked = BlockByDoors(h.floor, h.x, nx);
        // The check compares against the unblocked target, so any clamp turns the hound around,
        // even one that only holds it still.
        if (Mathf.Abs(blocked - nx) > 0.01f)
        {
            // A closed door is in the way: go the other way instead.
            dir = -dir;
            nx = h.x + dir * spd;
            nx = BlockByDoors(h.floor, h.x, nx);
        }
        else nx = blocked;
        h.x = nx;
        h.face = dir;
        if (SegOf(h.x) < 0)
        {
            int sh = NearestShaft(h.x);
            h.shaft = sh; h.x = ShaftX[sh];
            h.vy = ShaftHalf; h.bounces = 0;
        }
    }

    static int NearestFloor(float y)
    {
        int best = 0;
        for (int i = 1; i < FloorY.Length; i++)
            if (Mathf.Abs(FloorY[i] - y) < Mathf.Abs(FloorY[best] - y)) best = i;
        return best;
    }

    void CheckCatch()
    {
        if (pl.InShaft) return;
        foreach (var h in hounds)
        {
            // Absent, stunned and bouncing hounds cannot catch, and the burglar is never caught
            // while in a shaft.
            if (h.gone || h.stunT > 0 || h.InShaft || h.floor != pl.floor) continue;
            if (Mathf.Abs(h.x - pl.x) < 8f)
            {
                st = St.Dying; stT = 0;
                Sfx.Play("die");
                return;
            }
        }
    }

    public override void Draw()
    {
        Gfx.Grad(0, 24, 240, 296, Gfx.Hex("#1a1030"), Gfx.Hex("#2a1640"));
        // Attic ceiling strip.
        Gfx.Rect(0, 34, 240, 6, Gfx.Hex("#5a2a3a"));
        for (int c = 0; c < 12; c++) Gfx.Rect(c * 20 + 4, 28, 12, 6, Gfx.Hex("#7a3a4a"));
        // Floors: three segments per row, split by the shafts.
        for (int f = 0; f < 5; f++)
        {
            float fy = FloorY[f];
            for (int s = 0; s < 3; s++)
            {
                float x0 = Seg[s, 0], x1 = Seg[s, 1];
                Gfx.Rect(x0, fy - 38, x1 - x0, 38, Gfx.Hex("#2e1c48"));
                for (float x = x0 + 8; x < x1 - ShaftHalf; x += 22)
                {
                    Gfx.Rect(x, fy - 30, ShaftHalf, 14, Gfx.Hex("#0e1a3a"));
                    Gfx.Rect(x + 4.5f, fy - 30, 1f, 14, Gfx.Hex("#3a2a5a"));
                }
                // Joist rim so the level reads at a glance.
                Gfx.Rect(x0, fy, x1 - x0, 4, Gfx.Hex("#a06030"));
                Gfx.Rect(x0, fy, x1 - x0, 1, Gfx.Hex("#d09050"));
            }
        }
        // Shafts and trampolines.
        for (int i = 0; i < 4; i++)
        {
            float cx = ShaftX[i];
            Gfx.Rect(cx - ShaftHalf, 40, ShaftHalf * 2, TrampY - 40, new Color(0, 0, 0, 0.35f));
            int w = wear[i];
            // The colour steps with wear 0 to 4. The fifth landing breaks the trampoline.
            Color tc = w <= 0 ? Gfx.Hex("#40e060") : w == 1 ? Gfx.Hex("#3080ff")
                : w == 2 ? Gfx.Hex("#ffe040") : w == 3 ? Gfx.Hex("#ff9020") : Gfx.Hex("#ff3030");
            Gfx.Rect(cx - ShaftHalf, TrampY, ShaftHalf * 2, 2, tc);
            // Spring legs.
            Gfx.Rect(cx - ShaftHalf, 296, 2, 8, Gfx.Hex("#808080"));
            Gfx.Rect(cx + ShaftHalf - 2, 296, 2, 8, Gfx.Hex("#808080"));
        }
        // Ground under the trampolines.
        Gfx.Rect(0, 304, 240, 6, Gfx.Hex("#3a2418"));
        // Loot.
        foreach (var it in items)
        {
            if (it.taken) continue;
            Gfx.Sprite(Loot[it.type], it.x, FloorY[it.floor] - 5, Color.white);
        }
        // Doors.
        foreach (var d in doors)
        {
            float fy = FloorY[d.floor];
            bool pulse = d.power && (int)(animT * 6f) % 2 == 0;
            Color col = d.power ? (pulse ? Gfx.Hex("#ff60ff") : Gfx.Hex("#a040c0"))
                                : Gfx.Hex("#c07a30");
            if (!d.open)
            {
                Gfx.Rect(d.x - 2, fy - 24, 4, 24, col);
                Gfx.Rect(d.x - 2, fy - 24, 4, 1, Gfx.Hex("#ffd0a0"));
                Gfx.Rect(d.x + (d.swing >= 0 ? .5f : -1.5f), fy - 12, 1, 2, Gfx.Hex("#ffe040"));
            }
            else
            {
                float wx = d.x + 14 * (d.swing >= 0 ? 1 : -1);
                Gfx.Rect(Mathf.Min(d.x, wx), fy - 24, Mathf.Abs(wx - d.x), 3, col);
                Gfx.Rect(d.x - 1, fy - 24, 2, 24, new Color(col.r, col.g, col.b, .4f));
            }
        }
        // Power shockwaves.
        foreach (var w in waves)
        {
            float fy = FloorY[w.floor];
            for (int k = 0; k < 4; k++)
            {
                float x = w.x - w.dir * k * 4 - 1;
                Gfx.Rect(x, fy - 22 + k * 2, 2, 20 - k * 4,
                    Gfx.Hsv(animT * 3 + k * 0.2f, 0.6f, 1f));
            }
        }
        // Hounds.
        foreach (var h in hounds)
        {
            if (h.gone) continue;
            // Stunned hounds hold the still frame.
            var sp = h.stunT <= 0 && (int)(animT * 8) % 2 == 0 ? Hound1 : Hound0;
            float hy = h.InShaft ? h.y - 6 : FloorY[h.floor] - 6;
            // Sprite faces right at face==1; mirror for left.
            Gfx.Sprite(sp, h.x, hy, Color.white, h.face < 0);
            if (h.stunT > 0)
            {
                for (int k = 0; k < 3; k++)
                {
                    float a = animT * 6f + k * 2.1f;
                    Gfx.Rect(h.x + Mathf.Cos(a) * 6 - 1, hy - 9 + Mathf.Sin(a) * 2, 2, 2,
                        Gfx.Hex("#ffe040"));
                }
            }
        }
        {
            // Fox.
            Spr fs = !pl.InShaft && Pad.DX != 0 && st == St.Play && (int)(animT * 8) % 2 == 0 ? Fox1 : Fox0;
            // The live height while in a shaft or dying, otherwise the floor line.
            float foxY = pl.InShaft || st == St.Dying ? pl.y - 6 : FloorY[pl.floor] - 6;
            // A caught burglar tumbles in place; a falling one is no longer
            // drawn once it has dropped off screen.
            if (st == St.Dying && !fallingDeath)
                Gfx.Sprite(Fox0, pl.x, foxY, Color.white, pl.face < 0, 1f, (int)(stT * 8) % 4);
            else if (st != St.Dying || pl.y <= 330)
                Gfx.Sprite(fs, pl.x, foxY, Color.white, pl.face < 0);
            // Points popups.
            if (popT > 0 && popText != null)
                Gfx.Text(popText, popPos.x, popPos.y, Gfx.Hex("#7dfcff"), 1, 1);

            // HUD: a black bar across the top, with the loot count in the
            // bottom right.
            Gfx.Rect(0, 0, 240, 24, Color.black);
            DrawTopHud();
            // Lives as small fox icons along the bottom left.
            DrawLives(Fox0, Color.white, 12, 312, 13, 0.7f);
            Gfx.Text("LOOT " + itemsLeft, 228, 309, Gfx.Hex("#ffb040"), 1, 2);
            if (hurry && (int)(animT * 3f) % 2 == 0)
                Gfx.Text("HURRY!", 120, 309, Gfx.Hex("#ff5050"), 1, 1);
            if (st == St.Ready)
                Banner(Level == 1 && roundT <= 0 ? "ROUND 1 - GRAB THE LOOT!" :
                       "READY!", 150, Gfx.Hex("#ffe040"));
            if (st == St.Clear)
                Banner("ROUND CLEAR!", 140, Gfx.Hex("#7dfcff"));
        }
    }
}
