/*
 * Draws the editor's overlay for modifiers, keep-out zones and point generators, and finds which
 * handle a mouse click lands on. HandleCount, GetHandle and SetHandle pick the handle accessors by
 * the object's runtime type, so drawing, hit-testing and dragging share one path for all three
 * kinds. DrawInfluence samples one modifier's influence on a coarse screen grid and stretches it
 * over the view. DrawHandles draws each source's shape and then its handles on top. HitHandle and
 * CurveClick turn a click back into an owner and a handle index through the same toScreen
 * projection that the drawing used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Draws a modifier's influence as a colour wash and the handles of the editable sources,
    /// and finds the handle under the mouse.
    /// </summary>
    public static class ModifierOverlay
    {
        /// <summary>
        /// Drawn radius of a selected source's handles in pixels; unselected handles are drawn two
        /// pixels smaller, and HitHandle uses its own 8-pixel box rather than this radius.
        /// </summary>
        public const int HandleRadius = 6;
        // show the influence's colour ramp every this many pixels (bilinear between rows)
        const int HeatStep = 6;
        /// <summary>
        /// ContextHint returns this for DrawnCurve and PolygonRegion, which are the two kinds that
        /// CurveClick edits.
        /// </summary>
        public const string CurveHint = "Drag a point: move it · Ctrl + click: add a point · Ctrl + click on a point: remove it";

        /// <summary>The drawn points of whatever source this is (a modifier, a keep-out zone or a generator).</summary>
        public static int HandleCount(object o)
        {
            // Any other object reports 0, so the handle loops in DrawHandles and HitHandle skip
            // it.
            if (o is Modifier) return ((Modifier)o).HandleCount;
            if (o is KeepOutZone) return ((KeepOutZone)o).HandleCount;
            if (o is PointGenerator) return ((PointGenerator)o).HandleCount;
            return 0;
        }

        /// <summary>
        /// Anything that is neither a Modifier nor a PointGenerator is cast to KeepOutZone, so
        /// callers pass only these three kinds.
        /// </summary>
        public static Vec2 GetHandle(object o, int i)
        {
            if (o is Modifier) return ((Modifier)o).GetHandle(i);
            if (o is PointGenerator) return ((PointGenerator)o).GetHandle(i);
            return ((KeepOutZone)o).GetHandle(i);
        }

        public static void SetHandle(object o, int i, Vec2 p)
        {
            if (o is Modifier) ((Modifier)o).SetHandle(i, p);
            else if (o is PointGenerator) ((PointGenerator)o).SetHandle(i, p);
            else ((KeepOutZone)o).SetHandle(i, p);
        }

        /// <param name="toWorld">Converts a screen point into model space (the inverse of the drawing's own projection).</param>
        public static void DrawInfluence(Graphics g, Modifier m, FaceOutline outline,
                                         int width, int height, Func<Point, Vec2> toWorld)
        {
            // The +1 covers the partial step at the right and bottom edges; a 600 × 400 view gives
            // 101 × 67 samples.
            int cols = width / HeatStep + 1, rows = height / HeatStep + 1;
            byte alpha = 110;              // out of 255: a soft colour wash on top of the drawing
            using (var bmp = new Bitmap(cols, rows, PixelFormat.Format32bppArgb))
            {
                var bd = bmp.LockBits(new Rectangle(0, 0, cols, rows), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                // The pixels are built in a managed array first and then copied into the locked
                // bitmap.
                var argb = new int[cols * rows];     // BGRA in memory = 0xAARRGGBB as an int
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                    {
                        // Each sample is taken at the centre of its step cell in screen space and
                        // converted to model space before the modifier is asked.
                        double w = m.Influence(toWorld(new Point(c * HeatStep + HeatStep / 2,
                                                                 r * HeatStep + HeatStep / 2)), outline);
                        // Influence returns 0..1, so a stays within 0..110 and fits in the alpha
                        // byte; an influence of 0.5 gives 55.
                        int a = (int)(w * alpha);
                        // a fixed orange; only the alpha follows the influence
                        argb[r * cols + c] = (a << 24) | (255 << 16) | (140 << 8) | 0;
                    }
                // The copy goes row by row because bd.Stride may be wider than cols × 4 bytes.
                for (int r = 0; r < rows; r++)
                    Marshal.Copy(argb, r * cols, bd.Scan0 + r * bd.Stride, cols);
                // The bits must be unlocked before the bitmap can be drawn.
                bmp.UnlockBits(bd);
                // The caller's interpolation mode is saved here and restored after drawing, so the
                // shared Graphics is left unchanged.
                var mode = g.InterpolationMode;
                g.InterpolationMode = InterpolationMode.Bilinear;
                // Each sample pixel is stretched over HeatStep screen pixels, its centre over the
                // cell centre it was taken at; bilinear filtering blends neighbouring samples into
                // a smooth wash.
                g.DrawImage(bmp, new Rectangle(0, 0,
                                               cols * HeatStep, rows * HeatStep));
                g.InterpolationMode = mode;
            }
        }

        /// <summary>Draws the handles: every source toned down, the selected one in full.</summary>
        public static void DrawHandles(Graphics g, IEnumerable<object> editables, object selected,
                                       Func<Vec2, PointF> toScreen, double zoom)
        {
            foreach (var o in editables)
            {
                // The selection is matched by reference, not by value.
                bool isSel = o == selected;
                Color col = o is Modifier ? Color.DarkOrange
                          : o is PointGenerator ? Color.Teal
                          : Color.Firebrick;   // keep-out zones
                // A selected source gets opaque colours and a 2-pixel pen; the others are faded
                // and drawn with 1-pixel pens.
                using (var pen = new Pen(Color.FromArgb(isSel ? 255 : 130, col), isSel ? 2f : 1f))
                using (var thin = new Pen(Color.FromArgb(isSel ? 200 : 90, col), 1f) { DashStyle = DashStyle.Dash })
                using (var brush = new SolidBrush(Color.FromArgb(isSel ? 255 : 150, col)))
                {
                    if (o is PointAttractor a)
                    {
                        var c = toScreen(new Vec2(a.X, a.Y));
                        // A negative core counts as 0, which skips the solid core circle. With
                        // Core 2, Radius 5 and zoom 3, rc is 6 px and rf is 21 px.
                        float rc = (float)(Math.Max(0, a.Core) * zoom),
                              rf = (float)((Math.Max(0, a.Core) + a.Radius) * zoom);
                        if (rc > 0) g.DrawEllipse(pen, c.X - rc, c.Y - rc, 2 * rc, 2 * rc);
                        if (rf > rc) g.DrawEllipse(thin, c.X - rf, c.Y - rf, 2 * rf, 2 * rf);
                        // A dashed line joins the centre to the attractor's last handle.
                        g.DrawLine(thin, c, toScreen(a.GetHandle(a.HandleCount - 1)));
                    }
                    else if (o is RectRegion rg)
                    {
                        // The corners are normalised because X1/X2 and Y1/Y2 can come in either
                        // order; Min and Abs are applied again on screen, since the projection may
                        // flip an axis.
                        var p1 = toScreen(new Vec2(Math.Min(rg.X1, rg.X2), Math.Max(rg.Y1, rg.Y2)));
                        var p2 = toScreen(new Vec2(Math.Max(rg.X1, rg.X2), Math.Min(rg.Y1, rg.Y2)));
                        g.DrawRectangle(pen, Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y),
                                        Math.Abs(p2.X - p1.X), Math.Abs(p2.Y - p1.Y));
                    }
                    else if (o is PolygonRegion pg)
                    {
                        // the polygon's outline (its points are drawn as handles below)
                        if (pg.Points.Count >= 3)
                            g.DrawPolygon(pen, pg.Points.Select(p => toScreen(new Vec2(p.X, p.Y))).ToArray());
                    }
                    else if (o is LineAttractor la)
                    {
                        g.DrawLine(pen, toScreen(la.GetHandle(0)), toScreen(la.GetHandle(1)));
                    }
                    else if (o is LinearGradient lg)
                    {
                        // the arrow shows which way the gradient leads: its full end to the other end
                        using (var cap = new AdjustableArrowCap(4, 6))     // filled arrow (StartCap stays Flat)
                            pen.CustomEndCap = cap;
                        g.DrawLine(pen, toScreen(lg.GetHandle(0)), toScreen(lg.GetHandle(1)));
                    }
                    else if (o is DrawnCurve dc)
                    {
                        var pl = dc.Polyline();
                        if (pl.Length >= 2)
                            g.DrawLines(pen, pl.Select(toScreen).ToArray());
                    }
                    else if (o is KeepOutCircle kc)
                    {
                        // centre to the handle on the boundary: the circle's size at a glance
                        g.DrawLine(thin, toScreen(kc.GetHandle(0)), toScreen(kc.GetHandle(1)));
                    }
                    // Handles are drawn after the shape so they sit on top of it. Handle 0 is
                    // filled solid; the others are white with an outline.
                    for (int k = 0; k < HandleCount(o); k++)
                    {
                        PointF s = toScreen(GetHandle(o, k));
                        // A selected source's handles are 6 px in radius, the others 4 px.
                        float r = isSel ? HandleRadius : HandleRadius - 2;
                        if (k == 0) g.FillEllipse(brush, s.X - r, s.Y - r, 2 * r, 2 * r);
                        else
                        {
                            g.FillEllipse(Brushes.White, s.X - r, s.Y - r, 2 * r, 2 * r);
                            g.DrawEllipse(pen, s.X - r, s.Y - r, 2 * r, 2 * r);
                        }
                    }
                }
            }
        }

        /// <summary>The hint line for the selected source (curve and region editing).</summary>
        public static string ContextHint(object selected, FaceOutline outline)
        {
            // Follow-edge sources get a fixed hint; every other kind gets whatever FollowEdgesUi
            // returns.
            if (selected is DrawnCurve || selected is PolygonRegion) return CurveHint;
            if (selected is FollowEdge)
                return "Click a side of the outline: follow it · Click it again: no longer";
            return FollowEdgesUi.EdgePicksHint(selected, outline);
        }

        /// <summary>Curve and polygon editing, Ctrl + left click only: on a point it removes that point,
        /// anywhere else it adds one there. Returns whether the click was taken.</summary>
        public static bool CurveClick(object selected, bool left, bool ctrl, Point pt,
                                      Func<Vec2, PointF> toScreen, Vec2 world, double zoom)
        {
            // Any click other than Ctrl + left click is left to the caller.
            if (!left || !ctrl) return false;
            if (selected is PolygonRegion pg)
            {
                // Only the polygon's own points are tested, so a click on another source's handle
                // adds a point here instead.
                if (HitHandle(new object[] { pg }, pg, pt, toScreen, out object _, out int pi))
                    pg.Remove(pi);
                else
                    pg.Add(world);
                // The click is always consumed for a selected polygon, whether a point was removed
                // or added.
                return true;
            }
            // A selection of any other kind declines the click.
            if (!(selected is DrawnCurve dc)) return false;
            if (HitHandle(new object[] { dc }, dc, pt, toScreen, out object _, out int k))
                dc.Remove(k);
            else
                dc.Add(world, 8.0 / Math.Max(1e-9, zoom));   // 8 px grab reach on screen
            return true;
        }

        /// <summary>Hits a handle, the selected source first so its points stay grabbable on top.</summary>
        public static bool HitHandle(IEnumerable<object> editables, object selected,
                                     Point pt, Func<Vec2, PointF> toScreen, out object owner, out int index)
        {
            // The list is reversed so that sources drawn later, which lie on top, are tested
            // first; the caller's sequence is not changed.
            var order = editables.Reverse().ToList();
            // The selected source moves to the front only if it is in editables. A selection that
            // is not listed is never hit.
            if (selected != null && order.Remove(selected)) order.Insert(0, selected);
            foreach (var o in order)
                for (int k = HandleCount(o) - 1; k >= 0; k--)
                {
                    PointF s = toScreen(GetHandle(o, k));
                    // The hit area is an 8-pixel square box around the handle's centre, not a
                    // circle. Within each source, higher handle indices win.
                    if (Math.Abs(s.X - pt.X) <= 8 && Math.Abs(s.Y - pt.Y) <= 8)
                    { owner = o; index = k; return true; }
                }
            // On a miss, the out parameters are set to null and −1.
            owner = null; index = -1;
            return false;
        }
    }
}
