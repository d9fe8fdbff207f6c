/*
 * Init builds the material once. Each frame, Begin recomputes the fit, clears TextSeen and opens a
 * single GL.QUADS batch, and End closes it. Every drawing call only emits four-vertex quads into
 * that open batch, so no drawing call is valid outside a Begin/End pair. Logical-coordinate calls
 * all pass through V, which applies Scale and the OX/OY letterbox offset, while ScreenRect and
 * ScreenGrad skip it. Text, Circle, Frame and Sprite are built entirely from Rect, and Sprite
 * resolves run colours through Pal.
 */
using System.Collections.Generic;
using UnityEngine;

/// Shared pixel-art primitives. All drawing is immediate-mode GL on a
/// `logical` 240x320 pixel grid scaled to fit the screen.
public static class Gfx
{
    public const float W = 240;
    public const float H = 320;
    /// <summary>
    /// Rewritten by every Begin and read by V; before the first Begin, Scale is 1 and both offsets
    /// are 0.
    /// </summary>
    public static float Scale = 1, OX, OY;
    public static int SW, SH;

    /// Strings drawn through Text() since the last Begin().
    public static readonly HashSet<string> TextSeen = new HashSet<string>();

    /// <summary>
    /// Must run before the first Begin, since Begin calls SetPass on the material created here. If
    /// the "ArcadeColor" resource is missing, the material falls back to Unity's built-in colored
    /// shader.
    /// </summary>
    public static void Init() {
        var sh = Resources.Load<Shader>("ArcadeColor");
        if (sh == null) sh = Shader.Find("Hidden/Internal-Colored");
        mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
    }
    static Material mat;

    public static void Begin() {
        SW = Screen.width; SH = Screen.height;
        // Uniform fit on the tighter axis. For example, 1920x1080 gives min(8, 3.375) = 3.375, so
        // the grid covers 810x1080, with OX = (1920 - 810) / 2 = 555 and OY = 0.
        Scale = Mathf.Min(SW / W, SH / H);
        OX = (SW - W * Scale) * 0.5f;
        OY = (SH - H * Scale) * 0.5f;
        // Cleared here, so TextSeen only holds strings drawn during the current frame.
        TextSeen.Clear();
        GL.PushMatrix();
        mat.SetPass(0);
        // Maps one unit to one physical pixel with y = 0 at the top, matching the logical grid's
        // downward y.
        GL.LoadPixelMatrix(0, SW, SH, 0);
        GL.Begin(GL.QUADS);
    }

    public static void End() { GL.End(); GL.PopMatrix(); }

    /// Full-screen rect in physical pixels (letterbox bars).
    public static void ScreenRect(float x, float y, float w, float h, Color c) {
        GL.Color(c);
        GL.Vertex3(x, y, 0); GL.Vertex3(x + w, y, 0);
        GL.Vertex3(x + w, y + h, 0); GL.Vertex3(x, y + h, 0);
    }

    /// <summary>
    /// The top colour goes on the first two vertices and the bottom colour on the last two, and GL
    /// interpolates between them down the quad. Coordinates are physical pixels, as in ScreenRect.
    /// </summary>
    public static void ScreenGrad(float x, float y, float w, float h, Color top, Color bottom) {
        GL.Color(top);
        GL.Vertex3(x, y, 0); GL.Vertex3(x + w, y, 0);
        GL.Color(bottom);
        GL.Vertex3(x + w, y + h, 0); GL.Vertex3(x, y + h, 0);
    }

    /// <summary>
    /// Logical to physical: with Scale 3.375 and OX 555, logical x = 10 lands at 555 + 33.75 =
    /// 588.75.
    /// </summary>
    static void V(float x, float y) {
        GL.Vertex3(OX + x * Scale, OY + y * Scale, 0);
    }

    public static void Rect(float x, float y, float w, float h, Color c) {
        GL.Color(c);
        V(x, y); V(x + w, y); V(x + w, y + h); V(x, y + h);
    }

    public static void Grad(float x, float y, float w, float h, Color top, Color bottom) {
        GL.Color(top);
        V(x, y); V(x + w, y);
        GL.Color(bottom);
        V(x + w, y + h); V(x, y + h);
    }

    /// <summary>
    /// The four strips of thickness t lie inside the w by h box and overlap at the corners.
    /// </summary>
    public static void Frame(float x, float y, float w, float h, float t, Color c) {
        Rect(x, y, w, t, c); Rect(x, y + h - t, w, t, c);
        Rect(x, y, t, h, c); Rect(x + w - t, y, t, h, c);
    }

    /// <summary>
    /// Builds a quad offset by half the thickness along the unit normal (-dy, dx). A near-zero
    /// length is skipped to avoid dividing by zero. For example, (0,0) to (10,0) with t = 2 gives a
    /// normal of (0,1), so the quad spans y = -1 to 1.
    /// </summary>
    public static void Line(float x0, float y0, float x1, float y1, float t, Color c) {
        float dx = x1 - x0, dy = y1 - y0, len = Mathf.Sqrt(dx * dx + dy * dy);
        if (len < 0.0001f) return;
        float nx = -dy / len * t * 0.5f, ny = dx / len * t * 0.5f;
        GL.Color(c);
        V(x0 + nx, y0 + ny); V(x1 + nx, y1 + ny);
        V(x1 - nx, y1 - ny); V(x0 - nx, y0 - ny);
    }

    /// <summary>
    /// Scanline fill: one 1-unit-tall Rect per row from -n to n-1, with the half-width taken at the
    /// row centre. For r = 2, row yy = -2 samples fy = -1.5, giving rem = 1.75 and a half-width of
    /// about 1.32; yy = -1 gives about 1.94. A radius of 0 draws nothing, because every rem is
    /// negative.
    /// </summary>
    public static void Circle(float cx, float cy, float r, Color c) {
        int n = Mathf.Max(1, Mathf.CeilToInt(r));
        for (int yy = -n; yy < n; yy++) {
            float fy = yy + 0.5f, rem = r * r - fy * fy;
            if (rem <= 0) continue;
            float hw = Mathf.Sqrt(rem);
            Rect(cx - hw, cy + yy, hw * 2, 1, c);
        }
    }

    /// 5x7 bitmap font. align: 0=left, 1=center, 2=right
    public static float TextWidth(string s, float size = 1) {
        // Each glyph advances 6 units (5 columns plus a 1-unit gap), and the trailing gap is
        // dropped. For example, "AB" at size 2 is (12 - 1) * 2 = 22.
        if (s.Length == 0) return 0;
        return (s.Length * 6 - 1) * size;
    }

    public static void Text(string s, float x, float y, Color c, float size = 1, int align = 0) {
        if (string.IsNullOrEmpty(s)) return;
        // Recorded before alignment and glyph lookup, so a string whose characters are all missing
        // from the font still counts as seen; null or empty strings are never recorded.
        TextSeen.Add(s);
        float tw = TextWidth(s, size);
        if (align == 1) x -= tw * 0.5f;
        else if (align == 2) x -= tw;
        for (int i = 0; i < s.Length; i++) {
            // Lookup is case-insensitive via upper-casing. Characters missing from the font draw
            // nothing but still use their 6-unit advance, because gx is computed from i.
            char ch = char.ToUpperInvariant(s[i]);
            if (!font.TryGetValue(ch, out byte[] rows)) continue;
            float gx = x + i * 6 * size;
            for (int r = 0; r < 7; r++) {
                int bits = rows[r];
                // run-length per row to cut quad count
                int cc = 0;
                while (cc < 5) {
                    // Bit 16 is column 0 (leftmost) and bit 1 is column 4. A row of binary 11011
                    // becomes two quads, covering columns 0-1 and 3-4, instead of four single
                    // pixels.
                    if ((bits & (16 >> cc)) == 0) { cc++; continue; }
                    int st = cc;
                    while (cc < 5 && (bits & (16 >> cc)) != 0) cc++;
                    Rect(gx + st * size, y + r * size, (cc - st) * size, size, c);
                }
            }
        }
    }

    /// <summary>
    /// The enum is cast straight to the int alignment, so only values 1 and 2 shift the text; every
    /// other TextAnchor value draws left-aligned.
    /// </summary>
    public static void Text(string s, float x, float y, Color c, float size, TextAnchor align)
        => Text(s, x, y, c, size, (int)align);

    /// <summary>
    /// Each glyph is seven rows from top to bottom, each using the low five bits in the column
    /// order that Text reads.
    /// </summary>
    readonly static Dictionary<char, byte[]> font = new Dictionary<char, byte[]> {
        {'A',new byte[]{0x0E,0x11,0x11,0x1F,0x11,0x11,0x11}},
        {'B',new byte[]{0x1E,0x11,0x11,0x1E,0x11,0x11,0x1E}},
        {'C',new byte[]{0x0E,0x11,0x10,0x10,0x10,0x11,0x0E}},
        {'D',new byte[]{0x1E,0x11,0x11,0x11,0x11,0x11,0x1E}},
        {'E',new byte[]{0x1F,0x10,0x10,0x1E,0x10,0x10,0x1F}},
        {'F',new byte[]{0x1F,0x10,0x10,0x1E,0x10,0x10,0x10}},
        {'G',new byte[]{0x0E,0x11,0x10,0x17,0x11,0x11,0x0F}},
        {'H',new byte[]{0x11,0x11,0x11,0x1F,0x11,0x11,0x11}},
        {'I',new byte[]{0x0E,0x04,0x04,0x04,0x04,0x04,0x0E}},
        {'J',new byte[]{0x07,0x02,0x02,0x02,0x02,0x12,0x0C}},
        {'K',new byte[]{0x11,0x12,0x14,0x18,0x14,0x12,0x11}},
        {'L',new byte[]{0x10,0x10,0x10,0x10,0x10,0x10,0x1F}},
        {'M',new byte[]{0x11,0x1B,0x15,0x15,0x11,0x11,0x11}},
        {'N',new byte[]{0x11,0x11,0x19,0x15,0x13,0x11,0x11}},
        {'O',new byte[]{0x0E,0x11,0x11,0x11,0x11,0x11,0x0E}},
        {'P',new byte[]{0x1E,0x11,0x11,0x1E,0x10,0x10,0x10}},
        {'Q',new byte[]{0x0E,0x11,0x11,0x11,0x15,0x12,0x0D}},
        {'R',new byte[]{0x1E,0x11,0x11,0x1E,0x14,0x12,0x11}},
        {'S',new byte[]{0x0F,0x10,0x10,0x0E,0x01,0x01,0x1E}},
        {'T',new byte[]{0x1F,0x04,0x04,0x04,0x04,0x04,0x04}},
        {'U',new byte[]{0x11,0x11,0x11,0x11,0x11,0x11,0x0E}},
        {'V',new byte[]{0x11,0x11,0x11,0x11,0x11,0x0A,0x04}},
        {'W',new byte[]{0x11,0x11,0x11,0x15,0x15,0x15,0x0A}},
        {'X',new byte[]{0x11,0x11,0x0A,0x04,0x0A,0x11,0x11}},
        {'Y',new byte[]{0x11,0x11,0x0A,0x04,0x04,0x04,0x04}},
        {'Z',new byte[]{0x1F,0x01,0x02,0x04,0x08,0x10,0x1F}},
        {'0',new byte[]{0x0E,0x11,0x13,0x15,0x19,0x11,0x0E}},
        {'1',new byte[]{0x04,0x0C,0x04,0x04,0x04,0x04,0x0E}},
        {'2',new byte[]{0x0E,0x11,0x01,0x02,0x04,0x08,0x1F}},
        {'3',new byte[]{0x1F,0x02,0x04,0x02,0x01,0x11,0x0E}},
        {'4',new byte[]{0x02,0x06,0x0A,0x12,0x1F,0x02,0x02}},
        {'5',new byte[]{0x1F,0x10,0x1E,0x01,0x01,0x11,0x0E}},
        {'6',new byte[]{0x06,0x08,0x10,0x1E,0x11,0x11,0x0E}},
        {'7',new byte[]{0x1F,0x01,0x02,0x04,0x08,0x08,0x08}},
        {'8',new byte[]{0x0E,0x11,0x11,0x0E,0x11,0x11,0x0E}},
        {'9',new byte[]{0x0E,0x11,0x11,0x0F,0x01,0x02,0x0C}},
        {'-',new byte[]{0x00,0x00,0x00,0x1F,0x00,0x00,0x00}},
        {'.',new byte[]{0x00,0x00,0x00,0x00,0x00,0x0C,0x0C}},
        {':',new byte[]{0x00,0x0C,0x0C,0x00,0x0C,0x0C,0x00}},
        {'!',new byte[]{0x04,0x04,0x04,0x04,0x04,0x00,0x04}},
        {'?',new byte[]{0x0E,0x11,0x01,0x02,0x04,0x00,0x04}},
        {'/',new byte[]{0x01,0x01,0x02,0x04,0x08,0x10,0x10}},
        {'(',new byte[]{0x02,0x04,0x08,0x08,0x08,0x04,0x02}},
        {')',new byte[]{0x08,0x04,0x02,0x02,0x02,0x04,0x08}},
        {'\'',new byte[]{0x04,0x04,0x08,0x00,0x00,0x00,0x00}},
        {',',new byte[]{0x00,0x00,0x00,0x00,0x0C,0x04,0x08}},
        {'>',new byte[]{0x08,0x04,0x02,0x01,0x02,0x04,0x08}},
        {'<',new byte[]{0x02,0x04,0x08,0x10,0x08,0x04,0x02}},
        {'+',new byte[]{0x00,0x04,0x04,0x1F,0x04,0x04,0x00}},
        {'=',new byte[]{0x00,0x00,0x1F,0x00,0x1F,0x00,0x00}},
        {'*',new byte[]{0x00,0x04,0x15,0x0E,0x15,0x04,0x00}},
        {' ',new byte[]{0x00,0x00,0x00,0x00,0x00,0x00,0x00}},
    };

    public static void Sprite(Spr s, float cx, float cy, Color tint,
        bool flip = false, float size = 1, int rot = 0, float alpha = 1) {
        // rot: 0 = native, 1 = 90° CW, 2 = 180°, 3 = 270°
        // flip is applied first, then rot (handy for left/right movement flip)
        bool swap = (rot & 1) == 1;
        // Odd rotations swap width and height. The result is centred on (cx, cy) through ox and
        // oy.
        float dw = (swap ? s.H : s.W) * size, dh = (swap ? s.W : s.H) * size;
        float ox = cx - dw * 0.5f, oy = cy - dh * 0.5f;
        foreach (var run in s.Runs) {
            Color c = Pal(run.c, tint);
            // Alpha only scales the resolved colour when it is below 1, so values above 1 leave it
            // unchanged.
            if (alpha < 1) c.a *= alpha;
            // Mirrors the run within the sprite width: with W = 8, a run at x = 1 with len = 3
            // becomes x = 4 and still covers 3 columns.
            int x = flip ? s.W - run.x - run.len : run.x;
            int y = run.y;
            switch (rot & 3) {
                case 0: Rect(ox + x * size, oy + y * size, run.len * size, size, c); break;
                // For 90° clockwise, source row y becomes column H-1-y and the run stretches
                // downward from x. Case 2 mirrors both axes, and the default case is the 270°
                // turn.
                case 1: Rect(ox + (s.H - 1 - y) * size, oy + x * size, size, run.len * size, c); break;
                case 2: Rect(ox + (s.W - x - run.len) * size, oy + (s.H - 1 - y) * size, run.len * size, size, c); break;
                default: Rect(ox + y * size, oy + (s.W - x - run.len) * size, size, run.len * size, c); break;
            }
        }
    }

    /// Solid colour silhouette (0=empty, anything else → c).
    public static void Silhouette(Spr s, float cx, float cy, Color c, float size = 1) {
        // Ignores run colours, flip and rotation, filling every run with c at its native
        // orientation.
        float ox = cx - s.W * size * 0.5f, oy = cy - s.H * size * 0.5f;
        foreach (var run in s.Runs)
            Rect(ox + run.x * size, oy + run.y * size, run.len * size, size, c);
    }

    public static Color Hsv(float h, float s = 1, float v = 1) {
        // Wraps the hue into [0,1): 1.25 becomes 0.25 and -0.25 becomes 0.75.
        h = Mathf.Repeat(h, 1);
        return Color.HSVToRGB(h, s, v);
    }

    public static Color Hex(string h) { ColorUtility.TryParseHtmlString(h, out Color c); return c; }

    /// Sprite palette. X/x are the tint colours (hero/enemy/bullet).
    readonly static Dictionary<char, Color> pal = new Dictionary<char, Color> {
        {'K',Hex("#0b0b14")},{'W',Hex("#ffffff")},
        {'R',Hex("#ff3040")},{'r',Hex("#a01828")},
        {'O',Hex("#ff9020")},{'Y',Hex("#ffe040")},{'y',Hex("#c09010")},
        {'G',Hex("#40e060")},{'g',Hex("#208040")},
        {'C',Hex("#40e0ff")},{'c',Hex("#2090a0")},
        {'B',Hex("#3060ff")},{'b',Hex("#182870")},
        {'M',Hex("#ff40c0")},{'m',Hex("#8030c0")},
        {'P',Hex("#ffa0c0")},{'S',Hex("#c0c8d0")},{'s',Hex("#707880")},
        {'N',Hex("#8a5a30")},{'n',Hex("#5a3418")},
        {'T',Hex("#e0b080")},{'L',Hex("#a0d0ff")},{'V',Hex("#b080ff")},
    };
    /// <summary>
    /// For a tint of (1, 0.5, 0, 1), 'x' gives (0.55, 0.275, 0, 1) with alpha kept. Any other
    /// character not in pal resolves to magenta.
    /// </summary>
    public static Color Pal(char c, Color tint) {
        if (c == 'X') return tint;
        if (c == 'x') return new Color(tint.r * 0.55f, tint.g * 0.55f, tint.b * 0.55f, tint.a);
        return pal.TryGetValue(c, out Color v) ? v : Color.magenta;
    }
}
