using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AdvancedSurfaceTools
{
    /// <summary>Everything painted over the surface preview that is about one
    /// editable item — its handles' overlay, the heatmap of a modifier's
    /// influence, and the mapping from a screen click to an (item, handle) pair.
    ///
    /// Nothing in here knows a form or a dialog: the editor passes a graphics
    /// object and mapping functions.</summary>
    public static class ModifierOverlay
    {
        /// <summary>Draw-side and hit-side use the same number: a handle is
        /// grabbed exactly where its dot is painted.</summary>
        public const int HandleRadius = 6;

        /// <summary>Heatmap resolution: one sample per this many screen pixels per
        /// axis.</summary>
        private const int HeatStep = 6;

        /// <summary>Handle count of a modifier, keep-out zone or point generator;
        /// 0 for anything else.</summary>
        public static int HandleCount(object o)
        {
            // The checks run modifier, then zone, then generator; anything else has no handles.
            Modifier m = o as Modifier;
            if (m != null) return m.HandleCount;
            KeepOutZone z = o as KeepOutZone;
            if (z != null) return z.HandleCount;
            PointGenerator g = o as PointGenerator;
            return g != null ? g.HandleCount : 0;
        }

        public static Vec2 GetHandle(object o, int i)
        {
            Modifier m = o as Modifier;
            if (m != null) return m.GetHandle(i);
            PointGenerator g = o as PointGenerator;
            // Anything that is neither a modifier nor a generator is cast to a keep-out zone, so
            // only those three kinds may be passed in.
            return g != null ? g.GetHandle(i) : ((KeepOutZone)o).GetHandle(i);
        }

        public static void SetHandle(object o, int i, Vec2 p)
        {
            Modifier m = o as Modifier;
            if (m != null) m.SetHandle(i, p);
            else
            {
                PointGenerator g = o as PointGenerator;
                // As in GetHandle, the fallback cast makes any other type throw here.
                if (g != null) g.SetHandle(i, p);
                else ((KeepOutZone)o).SetHandle(i, p);
            }
        }

        /// <summary>Tints the whole surface by the modifier's influence, so the
        /// attractor's falloff can be seen rather than guessed (semi-transparent
        /// orange). The bitmap is painted at a coarse scale and interpolated up.</summary>
        public static void DrawInfluence(Graphics g, Modifier m, FaceOutline outline,
                                         int width, int height, Func<Point, Vec2> toWorld)
        {
            // The extra sample per axis covers the last partial cell: a 100-pixel width gives
            // 100/6+1 = 17 samples spanning 102 pixels.
            int bw = width / HeatStep + 1, bh = height / HeatStep + 1;
            using (Bitmap bmp = new Bitmap(bw, bh, PixelFormat.Format32bppArgb))
            {
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, bw, bh),
                    ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                int[] row = new int[bw];
                for (int ry = 0; ry < bh; ry++)
                {
                    for (int rx = 0; rx < bw; rx++)
                    {
                        // ARGB: the influence as alpha over orange.
                        int a = (int)(m.Influence(toWorld(new Point(rx * HeatStep + HeatStep / 2,
                                                                    ry * HeatStep + HeatStep / 2)),
                                                  outline) * 110.0);
                        // Red 255, green 140 and blue 0 give orange; the alpha sits in the top
                        // byte, as Format32bppArgb expects when written as an int.
                        row[rx] = (a << 24) | (255 << 16) | (140 << 8) | 0;
                    }
                    // The row is copied at Scan0 plus the stride, because the stride can be wider
                    // than bw times four bytes.
                    Marshal.Copy(row, 0, data.Scan0 + ry * data.Stride, bw);
                }
                bmp.UnlockBits(data);
                InterpolationMode oldMode = g.InterpolationMode;
                // Bilinear scaling blends the coarse samples into a smooth gradient rather than
                // visible blocks.
                g.InterpolationMode = InterpolationMode.Bilinear;
                // Each sample's cell is drawn with its centre over the pixel it was taken
                // at.
                g.DrawImage(bmp, new Rectangle(0, 0,
                                               bw * HeatStep, bh * HeatStep));
                // The caller's interpolation mode is restored so later drawing on the same
                // graphics is unaffected.
                g.InterpolationMode = oldMode;
            }
        }

        /// <summary>Paints the overlay of every editable item (modifiers in
        /// orange, generators and zones in other colours, selected one solid)
        /// over the canvas graphics.</summary>
        public static void DrawHandles(Graphics g, IEnumerable<object> editables, object selected,
                                       Func<Vec2, PointF> toScreen, double zoom)
        {
            foreach (object o in editables)
            {
                bool sel = ReferenceEquals(o, selected);
                Color hue = o is Modifier ? Color.DarkOrange
                          : o is PointGenerator ? Color.Teal : Color.Firebrick;
                using (Pen thin = new Pen(Color.FromArgb(sel ? 255 : 130, hue), sel ? 2f : 1f))
                using (Pen aim = new Pen(Color.FromArgb(sel ? 200 : 90, hue), 1f) { DashStyle = DashStyle.Dash })
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(sel ? 255 : 150, hue)))
                {
                    PointAttractor point = o as PointAttractor;
                    if (point != null)
                    {
                        // The radius is in world units, so it is scaled by the zoom to match the
                        // screen.
                        PointF c = toScreen(new Vec2(point.X, point.Y));
                        float r = (float)(point.Radius * zoom);
                        g.DrawEllipse(aim, c.X - r, c.Y - r, 2 * r, 2 * r);
                        // The dashed line joins the centre to the second handle.
                        g.DrawLine(aim, c, toScreen(point.GetHandle(1)));
                    }
                    else if (o is LineAttractor)
                    {
                        g.DrawLine(thin, toScreen(((LineAttractor)o).GetHandle(0)),
                                         toScreen(((LineAttractor)o).GetHandle(1)));
                    }
                    else if (o is LinearGradient)
                    {
                        // The arrow cap points from the first handle to the second, showing the
                        // gradient's direction.
                        using (AdjustableArrowCap cap = new AdjustableArrowCap(4f, 6f))
                            thin.CustomEndCap = cap;
                        g.DrawLine(thin, toScreen(((LinearGradient)o).GetHandle(0)),
                                         toScreen(((LinearGradient)o).GetHandle(1)));
                    }
                    else if (o is KeepOutCircle)
                    {
                        g.DrawLine(aim, toScreen(((KeepOutCircle)o).GetHandle(0)),
                                        toScreen(((KeepOutCircle)o).GetHandle(1)));
                    }
                    int n = HandleCount(o);
                    for (int i = 0; i < n; i++)
                    {
                        PointF p = toScreen(GetHandle(o, i));
                        // Selected handles are drawn at radius 6 and others at 4; hit testing uses
                        // a fixed 8-pixel square either way.
                        float hr = sel ? 6 : 4;
                        // The first handle is solid; the others are white with an outline.
                        if (i == 0)
                            g.FillEllipse(fill, p.X - hr, p.Y - hr, 2 * hr, 2 * hr);
                        else
                        {
                            g.FillEllipse(Brushes.White, p.X - hr, p.Y - hr, 2 * hr, 2 * hr);
                            g.DrawEllipse(thin, p.X - hr, p.Y - hr, 2 * hr, 2 * hr);
                        }
                    }
                }
            }
        }

        /// <summary>Hit test from screen space: every handle of every editable item,
        /// the selected item's first so overlapping handles resolve the way they're
        /// drawn.</summary>
        public static bool HitHandle(IEnumerable<object> editables, object selected, Point pt,
                                     Func<Vec2, PointF> toScreen, out object owner, out int index)
        {
            List<object> order = new List<object>(editables);
            // Reversing the list makes items drawn later, which sit on top, get tested first.
            order.Reverse(); // the last drawn is on top, so it's hit first
            // The selected item moves to the front so its handles win over any overlapping ones.
            if (selected != null && order.Remove(selected))
                order.Insert(0, selected);
            foreach (object o in order)
                for (int i = HandleCount(o) - 1; i >= 0; i--)
                {
                    PointF p = toScreen(GetHandle(o, i));
                    // The test is a square 8 pixels either side of the handle, a little larger
                    // than the drawn dot.
                    if (Math.Abs(p.X - pt.X) <= 8 && Math.Abs(p.Y - pt.Y) <= 8)
                    {
                        owner = o;
                        index = i;
                        return true;
                    }
                }
            // On a miss the owner is null and the index -1.
            owner = null;
            index = -1;
            return false;
        }
    }
}
