/*
 * Draws two pieces of GDI+ artwork: a shield emblem whose three claw strokes can be drawn partway,
 * and a bitmap of a layered city skyline over a glowing horizon. Emblem paints into a Graphics and
 * rectangle supplied by the caller, scaling a 64-unit design grid to the rectangle's width. Hero
 * creates a new bitmap and returns it to the caller. Hero seeds its random generator with a fixed
 * value, so the same size and Theme.K give the same skyline on repeated calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

internal static class Art
{
    /// <summary>
    /// Evaluates a cubic Bezier with endpoints a and d and control points b and c at t, in
    /// Bernstein form: t=0 gives a and t=1 gives d.
    /// </summary>
    private static PointF B(PointF a, PointF b, PointF c, PointF d, float t)
    {
        float u = 1 - t;
        return new PointF(u*u*u*a.X + 3*u*u*t*b.X + 3*u*t*t*c.X + t*t*t*d.X,
                          u*u*u*a.Y + 3*u*u*t*b.Y + 3*u*t*t*c.Y + t*t*t*d.Y);
    }

    public static void Emblem(Graphics g, RectangleF r, float draw)
    {
        // k maps grid units to pixels. A 128-wide rectangle gives k=2, so grid point (32,3) lands
        // at (r.X+64, r.Y+6). Only the width is used, so the shield keeps its proportions.
        float k = r.Width / 64f;
        Func<float, float, PointF> p = (x, y) => new PointF(r.X + x * k, r.Y + y * k);
        using (GraphicsPath s = new GraphicsPath())
        {
            s.AddLine(p(32, 3), p(57, 12)); s.AddLine(p(57, 12), p(57, 30));
            s.AddBezier(p(57, 30), p(57, 45), p(46, 56), p(32, 61));
            s.AddBezier(p(32, 61), p(18, 56), p(7, 45), p(7, 30));
            s.AddLine(p(7, 30), p(7, 12)); s.CloseFigure();
            using (LinearGradientBrush b = new LinearGradientBrush(r, Color.FromArgb(38, 44, 54), Color.FromArgb(13, 16, 21), LinearGradientMode.Vertical))
                g.FillPath(b, s);
            // The outline widens with scale but is never thinner than 1.5 pixels.
            using (Pen w = new Pen(Theme.Red, Math.Max(1.5f, 3f * k))) g.DrawPath(w, s);
        }
        // Each claw is one Bezier, given as four x,y control points on the grid.
        float[][] claws = new float[][] { new float[]{21,17, 26,28, 26,38, 20,48}, new float[]{32,15, 37,27, 37,39, 31,51}, new float[]{43,17, 47,27, 47,37, 42,47} };
        for (int i = 0; i < 3; i++)
        {
            // The draw progress from 0 to 1 is split into thirds, one per claw, in order. With
            // draw=0.5, claw 0 gets t=1, claw 1 gets 0.5, and claw 2 gets -0.5, which is clamped
            // to 0 and skipped.
            float t = Math.Max(0, Math.Min(1, draw * 3 - i));
            if (t <= 0) continue;
            float[] c = claws[i];
            List<PointF> pts = new List<PointF>();
            // Samples at steps of 1/24. With t=0.5, j runs 0 to 12, which is the first half of the
            // curve.
            for (int j = 0; j <= 24 * t; j++)
                pts.Add(B(p(c[0], c[1]), p(c[2], c[3]), p(c[4], c[5]), p(c[6], c[7]), j / 24f));
            // A very small t yields one point, and DrawLines needs at least two.
            if (pts.Count >= 2)
            {
                // The wide translucent pen goes first so the narrower opaque core lies on top as a
                // glow.
                using (Pen glow = new Pen(Color.FromArgb(70, 255, 74, 60), 9 * k) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLines(glow, pts.ToArray());
                using (Pen core = new Pen(Color.FromArgb(255, 84, 66), 5 * k) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLines(core, pts.ToArray());
            }
        }
    }

    public static Bitmap Hero(int w, int h)
    {
        Bitmap bmp = new Bitmap(w, h);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (LinearGradientBrush bg = new LinearGradientBrush(new Rectangle(0, 0, w, h), Color.FromArgb(6, 8, 11), Color.FromArgb(40, 14, 12), LinearGradientMode.Vertical))
                g.FillRectangle(bg, 0, 0, w, h);
            using (GraphicsPath moon = new GraphicsPath())
            {
                // The ellipse overhangs the sides and bottom, so only its upper arc shows.
                moon.AddEllipse(-w * 0.2f, h * 0.45f, w * 1.4f, h * 1.1f);
                using (PathGradientBrush pb = new PathGradientBrush(moon)
                {
                    CenterColor = Color.FromArgb(150, 255, 90, 40),
                    SurroundColors = new Color[] { Color.FromArgb(0, 40, 10, 10) }
                })
                    g.FillPath(pb, moon);
            }

            Random rnd = new Random(11);
            Color[] cols = new Color[]
            {
                Color.FromArgb(52, 26, 28),
                Color.FromArgb(26, 14, 17),
                Color.FromArgb(7, 7, 9)
            };
            // Per-layer height ranges, scaled by Theme.K. Layer 0 is drawn first, at the back, and
            // layer 2 is drawn last, in front.
            int[][] hr = new int[][] { new int[]{70, 170}, new int[]{45, 120}, new int[]{20, 70} };
            for (int layer = 0; layer < 3; layer++)
            {
                float x = -10;
                while (x < w + 10)
                {
                    float bw = 26 + (float)rnd.NextDouble() * (layer == 2 ? 90 : 60);
                    float barH = Theme.K * (hr[layer][0] + (float)rnd.NextDouble() * (hr[layer][1] - hr[layer][0]));
                    float top = h - barH;
                    List<PointF> pts = new List<PointF>();
                    pts.Add(new PointF(x, h));
                    pts.Add(new PointF(x, top));
                    // About 45% of buildings get a jagged roof of 3 to 6 segments. Odd points dip
                    // up to 30% of the height and even points up to 12%.
                    if (rnd.NextDouble() < 0.45)
                    {
                        int seg = 3 + rnd.Next(4);
                        for (int i = 1; i <= seg; i++)
                            pts.Add(new PointF(x + bw * i / seg, top + (float)rnd.NextDouble() * barH * 0.3f * (i % 2 == 1 ? 1f : 0.4f)));
                    }
                    else pts.Add(new PointF(x + bw, top));
                    pts.Add(new PointF(x + bw, h));
                    using (SolidBrush br = new SolidBrush(cols[layer])) g.FillPolygon(br, pts.ToArray());

                    if (layer < 2)
                    {
                        // Only the two back layers get lit windows, on a 9 by 10 pixel grid with a
                        // 5% chance each.
                        for (float wy = top + 8; wy < h - 6; wy += 10)
                            for (float wx = x + 5; wx < x + bw - 6; wx += 9)
                            {
                                if (rnd.NextDouble() < 0.05)
                                    using (SolidBrush lit = new SolidBrush(Color.FromArgb(40 + rnd.Next(120), 255, 170, 70)))
                                        g.FillRectangle(lit, wx, wy, 3, 4);
                            }
                    }
                    // Usually the next building starts one pixel back so neighbours overlap. One
                    // time in five, a 6 to 26 pixel gap is left instead.
                    x += bw + (rnd.NextDouble() < 0.2 ? 6 + (float)rnd.NextDouble() * 20 : -1);
                }
            }
            // Alpha falls from 200 at the left edge toward 0 at w. Only the left 65% is filled,
            // where alpha is still about 70.
            using (LinearGradientBrush fade = new LinearGradientBrush(new Rectangle(0, 0, w, h), Color.FromArgb(200, 9, 11, 15), Color.FromArgb(0, 9, 11, 15), LinearGradientMode.Horizontal))
                g.FillRectangle(fade, 0, 0, w * 0.65f, h);
        }
        return bmp;
    }
}
