// Engine stand-in (not the Unity engine): the screen's framebuffer, GL immediate mode filling
// quads into it, and the screenshot that copies it out as a PNG.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageWriteSharp;

namespace UnityEngine
{
    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader();
    }

    public class Material : Object
    {
        public Material(Shader shader) { }
        public bool SetPass(int pass) => true;
    }

    /// <summary>There are no resources: every load gives null.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
    }

    public static class GL
    {
        public const int QUADS = 7;

        /// <summary>RGB triples, row 0 at the top, Screen.width x Screen.height.</summary>
        internal static float[] fb = new float[0];
        internal static int fbW, fbH;

        static float left, right = 1, bottom = 1, top;
        static readonly Stack<float[]> saved = new Stack<float[]>();
        static UnityEngine.Color cur = UnityEngine.Color.white;
        static readonly float[] vx = new float[4], vy = new float[4];
        static readonly UnityEngine.Color[] vc = new UnityEngine.Color[4];
        static int n;

        /// <summary>Sizes the framebuffer to the screen and fills it with one colour.</summary>
        internal static void Clear(UnityEngine.Color c)
        {
            fbW = Screen.width; fbH = Screen.height;
            if (fb.Length != fbW * fbH * 3) fb = new float[fbW * fbH * 3];
            for (int i = 0; i < fb.Length; i += 3) { fb[i] = c.r; fb[i + 1] = c.g; fb[i + 2] = c.b; }
        }

        public static void PushMatrix() => saved.Push(new[] { left, right, bottom, top });

        public static void PopMatrix()
        {
            var m = saved.Pop();
            left = m[0]; right = m[1]; bottom = m[2]; top = m[3];
        }

        /// <summary>x runs from left to right across the screen and y from top down to bottom.</summary>
        public static void LoadPixelMatrix(float left, float right, float bottom, float top)
        {
            GL.left = left; GL.right = right; GL.bottom = bottom; GL.top = top;
        }

        public static void Begin(int mode) { n = 0; }
        public static void End() { n = 0; }
        public static void Color(UnityEngine.Color c) { cur = c; }

        public static void Vertex3(float x, float y, float z)
        {
            vx[n] = (x - left) / (right - left) * fbW;
            vy[n] = (y - top) / (bottom - top) * fbH;
            vc[n] = cur;
            if (++n == 4) { FillQuad(); n = 0; }
        }

        /// <summary>
        /// Fills the pixels whose centres lie inside the quad, with the vertex colours interpolated
        /// over the triangles (0,1,2) and (0,2,3) and alpha-blended over the framebuffer. A centre on
        /// an edge belongs to one side only, so quads that share an edge never blend twice.
        /// </summary>
        static void FillQuad()
        {
            if (vy[0] == vy[1] && vx[1] == vx[2] && vy[2] == vy[3] && vx[3] == vx[0]) { FillRect(); return; }
            float area = 0;
            for (int i = 0; i < 4; i++) { int j = (i + 1) & 3; area += vx[i] * vy[j] - vx[j] * vy[i]; }
            if (Math.Abs(area) < 1e-6f) return;
            float sign = area > 0 ? 1 : -1;
            int x0 = Math.Max(0, (int)Math.Floor(Math.Min(Math.Min(vx[0], vx[1]), Math.Min(vx[2], vx[3])) - 0.5f));
            int x1 = Math.Min(fbW - 1, (int)Math.Ceiling(Math.Max(Math.Max(vx[0], vx[1]), Math.Max(vx[2], vx[3]))));
            int y0 = Math.Max(0, (int)Math.Floor(Math.Min(Math.Min(vy[0], vy[1]), Math.Min(vy[2], vy[3])) - 0.5f));
            int y1 = Math.Min(fbH - 1, (int)Math.Ceiling(Math.Max(Math.Max(vy[0], vy[1]), Math.Max(vy[2], vy[3]))));
            float d1 = Edge(0, 2, vx[1], vy[1]);
            for (int py = y0; py <= y1; py++)
            {
                float cy = py + 0.5f;
                for (int px = x0; px <= x1; px++)
                {
                    float cx = px + 0.5f;
                    if (!Inside(0, 1, sign, cx, cy) || !Inside(1, 2, sign, cx, cy) ||
                        !Inside(2, 3, sign, cx, cy) || !Inside(3, 0, sign, cx, cy)) continue;
                    // Barycentric weights in whichever triangle holds the centre.
                    int b = (d1 != 0 && Edge(0, 2, cx, cy) * d1 >= 0) ? 1 : 3;
                    float w = Edge(0, 2, vx[b], vy[b]);
                    float wb = Edge(0, 2, cx, cy) / w, w0 = Edge(2, b, cx, cy) / w, w2 = 1 - wb - w0;
                    float a = Mathf.Clamp01(vc[0].a * w0 + vc[b].a * wb + vc[2].a * w2);
                    int k = (py * fbW + px) * 3;
                    fb[k] += ((vc[0].r * w0 + vc[b].r * wb + vc[2].r * w2) - fb[k]) * a;
                    fb[k + 1] += ((vc[0].g * w0 + vc[b].g * wb + vc[2].g * w2) - fb[k + 1]) * a;
                    fb[k + 2] += ((vc[0].b * w0 + vc[b].b * wb + vc[2].b * w2) - fb[k + 2]) * a;
                }
            }
        }

        /// <summary>
        /// The quad as drawn by Gfx: an upright rectangle from corner 0 round to corner 3, filled
        /// row by row with its colour interpolated across it.
        /// </summary>
        static void FillRect()
        {
            float xa = Math.Min(vx[0], vx[1]), xb = Math.Max(vx[0], vx[1]);
            float ya = Math.Min(vy[0], vy[2]), yb = Math.Max(vy[0], vy[2]);
            if (xb - xa < 1e-6f || yb - ya < 1e-6f) return;
            // Pixel centres c with a <= c < b.
            int x0 = Math.Max(0, (int)Math.Ceiling(xa - 0.5f)), x1 = Math.Min(fbW, (int)Math.Ceiling(xb - 0.5f));
            int y0 = Math.Max(0, (int)Math.Ceiling(ya - 0.5f)), y1 = Math.Min(fbH, (int)Math.Ceiling(yb - 0.5f));
            for (int py = y0; py < y1; py++)
            {
                float v = (py + 0.5f - vy[0]) / (vy[2] - vy[0]);
                UnityEngine.Color l = Lerp(vc[0], vc[3], v), r = Lerp(vc[1], vc[2], v), c = l;
                bool flat = Same(l, r);
                for (int px = x0; px < x1; px++)
                {
                    if (!flat) c = Lerp(l, r, (px + 0.5f - vx[0]) / (vx[1] - vx[0]));
                    float a = Mathf.Clamp01(c.a);
                    int k = (py * fbW + px) * 3;
                    fb[k] += (c.r - fb[k]) * a;
                    fb[k + 1] += (c.g - fb[k + 1]) * a;
                    fb[k + 2] += (c.b - fb[k + 2]) * a;
                }
            }
        }

        static bool Same(UnityEngine.Color a, UnityEngine.Color b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;

        static UnityEngine.Color Lerp(UnityEngine.Color a, UnityEngine.Color b, float t)
            => new UnityEngine.Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);

        static float Edge(int i, int j, float x, float y)
            => (x - vx[i]) * (vy[j] - vy[i]) - (y - vy[i]) * (vx[j] - vx[i]);

        /// <summary>Strictly inside edge i->j, or on it when the edge points one particular way.</summary>
        static bool Inside(int i, int j, float sign, float x, float y)
        {
            float e = Edge(i, j, x, y) * sign;
            if (e != 0) return e < 0;
            float dx = (vx[j] - vx[i]) * sign, dy = (vy[j] - vy[i]) * sign;
            return dy > 0 || (dy == 0 && dx > 0);
        }
    }

    public class Texture2D : Object
    {
        public readonly int width, height;
        internal readonly byte[] rgba;

        public Texture2D(int width, int height)
        {
            this.width = width; this.height = height;
            rgba = new byte[width * height * 4];
        }

        public byte[] EncodeToPNG()
        {
            using var ms = new MemoryStream();
            new ImageWriter().WritePng(rgba, width, height, ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
    }

    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(GL.fbW, GL.fbH);
            for (int i = 0, k = 0; i < GL.fb.Length; i += 3, k += 4)
            {
                for (int c = 0; c < 3; c++) t.rgba[k + c] = (byte)Math.Round(Mathf.Clamp01(GL.fb[i + c]) * 255f);
                t.rgba[k + 3] = 255;
            }
            return t;
        }
    }
}
