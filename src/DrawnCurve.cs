/*
 * A modifier shaped by a drawn curve: its weight falls linearly with distance from a cubic spline
 * through the stored points, reaching 0 at Distance. Polyline solves the spline, samples it at
 * PerSpan segments per span and caches the result keyed on the point coordinates and the Closed
 * flag. IndexFor then buckets the sampled segments into a grid, cached on that same array and on
 * Distance, so Weight only tests segments near the query point. Add, Remove and the handles all
 * change Points, and the next call then rebuilds both caches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Linq;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// SetHandle edits these objects in place, so only a comparison of coordinates, as Polyline
    /// makes, can notice a moved point.
    /// </summary>
    public class CurvePoint
    {
        [XmlAttribute] public double X { get; set; }
        [XmlAttribute] public double Y { get; set; }
    }

    /// <summary>
    /// A drawn curve that acts like a line attractor, fading to nothing at Distance away
    /// from the curve. It may be closed (the curve runs on from its last point back to its
    /// first); its points are joined by a cubic spline, so the curve passes through every
    /// point; points may be added and removed, down to two.
    /// </summary>
    public class DrawnCurve : Modifier
    {
        protected override bool AroundTheSeam { get { return true; } }

        /// <summary>Segments drawn per span between two points — the sampling rate of every
        /// fit, guide and distance test below.</summary>
        public const int PerSpan = 16;

        /// <summary>A closed curve runs on from its last point back to its first.</summary>
        [Category("3 Source"), DisplayName("Closed"),
         Description("The curve runs on from its last point to its first."), EditorRow(21)]
        public bool Closed { get; set; }

        /// <summary>A curve with its points laid along a short line across the given span —
        /// four points, the middle pair off to either side, so the spline across them rises
        /// and falls naturally rather than sitting flat.</summary>
        public static DrawnCurve Start(Vec2 centre, double size)
        {
            // With size 60 around (0,0) the points are (−30,−10), (−10,10), (10,−10) and (30,10):
            // amp is a sixth of the size, and the inner pair sits a third of the half-span from
            // the centre.
            var c = new DrawnCurve();
            double half = size / 2, amp = size / 6;
            foreach (Vec2 o in new[] { new Vec2(-half, -amp), new Vec2(-half / 3, amp),
                                        new Vec2(half / 3, -amp), new Vec2(half, amp) })
                c.Points.Add(new CurvePoint { X = PointAttractor.Round(centre.X + o.X),
                                               Y = PointAttractor.Round(centre.Y + o.Y) });
            return c;
        }

        /// <summary>A straightening start: three points in a line, so the curve begins as the
        /// straight it is drawn as.</summary>
        public static DrawnCurve Line(Vec2 centre, double size)
        {
            var c = new DrawnCurve();
            // Size 30 around (0,0) gives (−15,−5), (0,0) and (15,5), a straight line rising one
            // unit for every three across.
            foreach (double k in new[] { -0.5, 0.0, 0.5 })
                c.Points.Add(new CurvePoint { X = PointAttractor.Round(centre.X + k * size),
                                               Y = PointAttractor.Round(centre.Y + k * size / 3) });
            return c;
        }

        /// <summary>The drawn curve: a cubic spline through the points (the curve
        /// passes through every one), sampled densely — the stored points stay the editable
        /// handles; two of them draw a straight line, and Closed joins the last point back
        /// to the first.</summary>
        private Tuple<double[], Vec2[]> _made;

        /// <summary>The finished shape, built on first use and served again until a point
        /// moves — a shape that had not changed is not solved again.</summary>
        public Vec2[] Polyline()
        {
            // Reading _made once into a local keeps the check and the return on the same tuple.
            Tuple<double[], Vec2[]> cached = _made;
            int count = Points.Count;
            // The key is the flattened coordinates plus a trailing 1 or 0 for Closed, so a changed
            // count, a moved point or a toggled Closed forces a new solve.
            if (cached != null && cached.Item1.Length == 2 * count + 1 && cached.Item1[2 * count] == (Closed ? 1 : 0))
            {
                bool same = true;
                double[] k = cached.Item1;
                for (int i = 0; i < count && same; i++)
                    same = k[2 * i] == Points[i].X && k[2 * i + 1] == Points[i].Y;
                if (same) return cached.Item2;
            }
            double[] key = new double[2 * count + 1];
            for (int i = 0; i < count; i++) { key[2 * i] = Points[i].X; key[2 * i + 1] = Points[i].Y; }
            key[2 * count] = Closed ? 1 : 0;
            var src = Points.Select(p => new Vec2(p.X, p.Y)).ToList();
            // Consecutive points within 1e-6 of each other are dropped first; walking backwards
            // keeps RemoveAt from shifting the points still to be checked.
            for (int i = src.Count - 1; i > 0; i--)
                if ((src[i] - src[i - 1]).Length < 1e-6) src.RemoveAt(i);
            // A closed curve needs at least three distinct points, and with fewer it is drawn
            // open. A last point lying on the first is dropped so the loop does not close onto a
            // repeated point.
            bool closed = Closed && src.Count > 2;
            if (closed && (src[0] - src[src.Count - 1]).Length < 1e-6) src.RemoveAt(src.Count - 1);
            var dense = new List<Vec2>();
            if (src.Count >= 2)
            {
                var pts = new List<Vec2>(src);
                if (closed) pts.Add(src[0]);                  // the loop run's first point again
                // n counts spans: 3 for an open curve of four points, 4 for a closed one, since
                // the first point was appended.
                int n = pts.Count - 1;
                var h = new double[n];
                // h holds the chord length of each span, which serves as the spline parameter; the
                // 1e-9 floor keeps the divisions by h finite.
                for (int i = 0; i < n; i++) h[i] = Math.Max(1e-9, (pts[i + 1] - pts[i]).Length);
                // tridiagonal system for the second derivatives at the points — natural ends at
                // an open curve, periodic ends (node i-1 | node i | node i+1) at a closed one
                int un = closed ? n : n + 1;
                // Open curves solve for all n+1 second derivatives, with the two end rows fixed at
                // 0. Closed curves solve for n of them, because index n is the same node as 0.
                var A = new double[un, un]; var rx = new double[un]; var ry = new double[un];
                for (int i = 0; i < un; i++)
                {
                    if (!closed && (i == 0 || i == n)) { A[i, i] = 1; continue; }   // natural ends
                    // Neighbour indices wrap modulo n on a closed curve, so node 0 couples to node
                    // n−1 across the seam.
                    int im = closed ? ((i - 1 + n) % n) : i - 1, ip = closed ? ((i + 1) % n) : i + 1;
                    double h0 = h[im], h1 = h[closed ? i % n : i];
                    // Row i is the cubic spline continuity condition h0·M[i−1] + 2(h0+h1)·M[i] +
                    // h1·M[i+1] = 6·(slope out − slope in).
                    A[i, im] += h0; A[i, i] += 2 * (h0 + h1); A[i, ip] += h1;
                    // On a closed curve P is pts[im], which for i 0 is the point before the seam;
                    // pts[i+1] exists for every i because pts carries the repeated first point.
                    Vec2 a = pts[i], P = closed ? pts[im] : pts[i - 1], Nx = pts[i + 1];
                    rx[i] = 6 * ((Nx.X - a.X) / h1 - (a.X - P.X) / h0);
                    ry[i] = 6 * ((Nx.Y - a.Y) / h1 - (a.Y - P.Y) / h0);
                }
                for (int c = 0; c < un; c++)                                // Gaussian elimination
                {
                    // Partial pivoting takes the largest entry in the column. A column with no
                    // usable pivot is skipped, and its unknown later comes out as 0.
                    int piv = c;
                    for (int r = c + 1; r < un; r++) if (Math.Abs(A[r, c]) > Math.Abs(A[piv, c])) piv = r;
                    if (Math.Abs(A[piv, c]) < 1e-14) continue;
                    // A row swap swaps both right-hand sides with it.
                    if (piv != c) { for (int j = 0; j < un; j++) { double t = A[c, j]; A[c, j] = A[piv, j]; A[piv, j] = t; }
                                     double tx = rx[c]; rx[c] = rx[piv]; rx[piv] = tx; double ty = ry[c]; ry[c] = ry[piv]; ry[piv] = ty; }
                    for (int r = c + 1; r < un; r++)
                    {
                        // f of 0 skips rows with nothing to eliminate.
                        double f = A[r, c] / A[c, c]; if (f == 0) continue;
                        for (int j = c; j < un; j++) A[r, j] -= f * A[c, j];
                        rx[r] -= f * rx[c]; ry[r] -= f * ry[c];
                    }
                }
                var mx = new double[n + 1]; var my = new double[n + 1];     // back substitution
                for (int c = un - 1; c >= 0; c--)
                {
                    double sx = rx[c], sy = ry[c];
                    for (int j = c + 1; j < un; j++) { sx -= A[c, j] * mx[j]; sy -= A[c, j] * my[j]; }
                    // Unknowns whose diagonal vanished are set to 0, meaning no curvature at that
                    // node.
                    bool ok = Math.Abs(A[c, c]) > 1e-14;
                    mx[c] = ok ? sx / A[c, c] : 0; my[c] = ok ? sy / A[c, c] : 0;
                }
                if (closed) { mx[n] = mx[0]; my[n] = my[0]; }               // seam meets itself again
                // Each span is sampled at PerSpan steps along its chord length, from its start up
                // to but not including its end, so neighbouring spans never repeat a point.
                for (int i = 0; i < n; i++)
                {
                    Vec2 a = pts[i], bb = pts[i + 1];
                    for (int k = 0; k < PerSpan; k++)
                    {
                        double t = h[i] * k / PerSpan, u = h[i] - t;
                        // Cubic spline form: the cubic terms carry the second derivatives and the
                        // linear terms interpolate the endpoints, so t 0 returns a exactly and t
                        // h[i] returns bb.
                        double x = mx[i] * u * u * u / (6 * h[i]) + mx[i + 1] * t * t * t / (6 * h[i])
                                 + (a.X / h[i] - mx[i] * h[i] / 6) * u + (bb.X / h[i] - mx[i + 1] * h[i] / 6) * t;
                        double y = my[i] * u * u * u / (6 * h[i]) + my[i + 1] * t * t * t / (6 * h[i])
                                 + (a.Y / h[i] - my[i] * h[i] / 6) * u + (bb.Y / h[i] - my[i + 1] * h[i] / 6) * t;
                        dense.Add(new Vec2(x, y));
                    }
                }
                // The end point is added once here, giving n·PerSpan + 1 samples, e.g. 49 for
                // three spans.
                dense.Add(pts[n]);
            }
            Vec2[] made = dense.ToArray();
            // The result is stored even when it is empty (fewer than two distinct points), so such
            // a curve is not solved again either.
            _made = Tuple.Create(key, made);
            return made;
        }

        /// <summary>Distance to the shape, and the index of the span it is nearest.</summary>
        public double DistanceTo(Vec2 p, out int span)
        {
            // Checks every sampled segment, unlike Weight's grid. span is the segment index
            // divided by PerSpan, so segment 37 reports span 2; an empty shape returns
            // double.MaxValue with span −1.
            Vec2[] line = Polyline();
            double best = double.MaxValue; span = -1;
            for (int i = 0; i + 1 < line.Length; i++)
            {
                Vec2 a = line[i]; Vec2 b = line[i + 1] - a;
                double len2 = b.X * b.X + b.Y * b.Y;
                double t = len2 > 0
                    ? Math.Max(0.0, Math.Min(1.0, ((p.X - a.X) * b.X + (p.Y - a.Y) * b.Y) / len2))
                    : 0.0;
                double d = (a + b * t - p).Length;
                if (d < best) { best = d; span = i / PerSpan; }
            }
            return best;
        }

        /// <summary>The weighting's working set: the drawn shape's segments dealt into a grid
        /// whose cells are one Distance across — a point then reads the few buckets around its
        /// own cell instead of the shape's every segment. Built on the finished spline and
        /// kept while that shape stays unmoved, so a drag's run (many ticks off the same
        /// curve) pays for it once.</summary>
        private Index _index;

        /// <summary>
        /// Bucket Y·W + X covers grid cell (X0+X, Y0+Y) of size Cell and lists the segments whose
        /// bounding boxes overlap it, or is null when none do. Line records which shape the index
        /// was built for.
        /// </summary>
        private sealed class Index
        {
            public Vec2[] Line;
            public double Cell;
            public Vec2 Min, Max;
            public long X0, Y0;
            public int W, H;
            public int[][] Buckets;
        }

        private Index IndexFor(Vec2[] line)
        {
            Index ix = _index;
            // Reuse requires the very same array from Polyline and an unchanged Distance; a
            // re-solved shape is a new array even if its points came out the same.
            if (ix != null && ix.Line == line && ix.Cell == Distance) return ix;
            ix = new Index { Line = line, Cell = Distance, Min = new Vec2(Double.MaxValue, Double.MaxValue),
                             Max = new Vec2(Double.MinValue, Double.MinValue) };
            foreach (Vec2 v in line)
            {
                ix.Min = new Vec2(Math.Min(ix.Min.X, v.X), Math.Min(ix.Min.Y, v.Y));
                ix.Max = new Vec2(Math.Max(ix.Max.X, v.X), Math.Max(ix.Max.Y, v.Y));
            }
            // The grid runs one cell beyond the shape's bounds on every side. With Distance 15 and
            // x bounds 0 to 40, X0 is −1 and W is 5, covering −15 to 60.
            ix.X0 = (long)Math.Floor((ix.Min.X - Distance) / Distance);
            ix.Y0 = (long)Math.Floor((ix.Min.Y - Distance) / Distance);
            // W and H are each capped at 4096 cells, which bounds the size of the bucket array.
            ix.W = (int)Math.Min(4096, (long)Math.Floor((ix.Max.X + Distance) / Distance) - ix.X0 + 1);
            ix.H = (int)Math.Min(4096, (long)Math.Floor((ix.Max.Y + Distance) / Distance) - ix.Y0 + 1);
            var raw = new List<int>[ix.W * ix.H];
            for (int i = 0; i + 1 < line.Length; i++)
            {
                Vec2 a = line[i], b = line[i + 1];
                // Each segment is filed into every cell of its bounding box, clamped to the grid.
                long cx0 = Math.Max(0L, (long)Math.Floor(Math.Min(a.X, b.X) / Distance) - ix.X0);
                long cx1 = Math.Min((long)ix.W - 1, (long)Math.Floor(Math.Max(a.X, b.X) / Distance) - ix.X0);
                long cy0 = Math.Max(0L, (long)Math.Floor(Math.Min(a.Y, b.Y) / Distance) - ix.Y0);
                long cy1 = Math.Min((long)ix.H - 1, (long)Math.Floor(Math.Max(a.Y, b.Y) / Distance) - ix.Y0);
                for (long X = cx0; X <= cx1; X++)
                    for (long Y = cy0; Y <= cy1; Y++)
                        (raw[Y * ix.W + X] ?? (raw[Y * ix.W + X] = new List<int>())).Add(i);
            }
            ix.Buckets = new int[raw.Length][];
            // Lists become arrays once filled; empty cells stay null.
            for (int i = 0; i < raw.Length; i++) ix.Buckets[i] = raw[i]?.ToArray();
            _index = ix;
            return ix;
        }

        public override double Weight(Vec2 p, FaceOutline outline)
        {
            // No reach, or fewer than two stored points, means no influence.
            if (Distance <= 0 || Points.Count < 2) return 0.0;
            Vec2[] line = Polyline();
            if (line.Length < 2) return 0.0;
            Index ix = IndexFor(line);
            // Points more than Distance outside the shape's bounding box cannot be within reach,
            // so they return 0 without reading the grid.
            if (p.X < ix.Min.X - Distance || p.X > ix.Max.X + Distance
                || p.Y < ix.Min.Y - Distance || p.Y > ix.Max.Y + Distance) return 0.0;
            // Starting best at Distance means only closer segments count, and the weight is 0 when
            // none is found. Cells are one Distance wide, so the 3×3 block around p's cell holds
            // every segment within Distance of p.
            double best = Distance;
            long baseX = (long)Math.Floor(p.X / Distance) - ix.X0, baseY = (long)Math.Floor(p.Y / Distance) - ix.Y0;
            for (long Y = Math.Max(0L, baseY - 1); Y <= baseY + 1 && Y < ix.H; Y++)
                for (long X = Math.Max(0L, baseX - 1); X <= baseX + 1 && X < ix.W; X++)
                {
                    int[] bucket = ix.Buckets[Y * ix.W + X];
                    if (bucket == null) continue;
                    foreach (int i in bucket)
                    {
                        Vec2 a = line[i];
                        Vec2 b = line[i + 1] - a;
                        double len2 = b.X * b.X + b.Y * b.Y;
                        double t = len2 > 0
                            ? Math.Max(0.0, Math.Min(1.0, ((p.X - a.X) * b.X + (p.Y - a.Y) * b.Y) / len2))
                            : 0.0;
                        double dx = a.X + b.X * t - p.X;
                        double dy = a.Y + b.Y * t - p.Y;
                        double d2 = dx * dx + dy * dy;
                        // Squared distances are compared so the square root is taken only on an
                        // improvement; a segment listed in several cells may be tested more than
                        // once without changing the minimum.
                        if (d2 < best * best)
                            best = Math.Sqrt(d2);
                    }
                }
            // Best never exceeds Distance, so the result stays within [0,1]: with Distance 15, a
            // point 6 from the curve weighs 0.6.
            return 1.0 - best / Distance;
        }

        /// <summary>Open curves guide along themselves; a closed curve has no guide line.</summary>
        public override Vec2[] GuideLine { get { return Closed ? (Vec2[])null : Polyline(); } }

        public override double GuideReach { get { return Distance; } }

        /// <summary>Adds a point near the model click: dropped onto the span the curve already
        /// passes through there (always so on a closed curve), or appended at the curve's
        /// nearer end when nothing is close — keeping the curve running in the drawn order.</summary>
        public void Add(Vec2 p, double reach)
        {
            // With fewer than two points the new one is simply appended. Otherwise a click within
            // reach, or any click on a closed curve, is inserted after the nearest span's first
            // point, so nearest span 1 puts it between points 1 and 2.
            var pt = new CurvePoint { X = PointAttractor.Round(p.X), Y = PointAttractor.Round(p.Y) };
            if (Points.Count < 2) { Points.Add(pt); return; }
            int span;
            if (DistanceTo(p, out span) <= reach || Closed)
            {
                // The closing span of a closed curve has index Count−1, so its new point goes to
                // the end, between the last point and the first.
                Points.Insert(Math.Min(Points.Count, span + 1), pt);
                return;
            }
            // Far from an open curve, the point extends whichever end is nearer: before the first
            // point or after the last.
            var f = new Vec2(Points[0].X, Points[0].Y);
            var l = new Vec2(Points[Points.Count - 1].X, Points[Points.Count - 1].Y);
            if ((p - f).Length < (p - l).Length) Points.Insert(0, pt);
            else Points.Add(pt);
        }

        /// <summary>Removes the point a handle sits on, keeping at least two — below that
        /// the removal is refused.</summary>
        public bool Remove(int index)
        {
            // An out-of-range index, or a curve already down to two points, returns false and
            // leaves Points unchanged.
            if (index < 0 || index >= Points.Count || Points.Count <= 2) return false;
            Points.RemoveAt(index);
            return true;
        }

        public override int HandleCount { get { return Points.Count; } }

        public override Vec2 GetHandle(int i)
        {
            return new Vec2(Points[i].X, Points[i].Y);
        }

        public override void SetHandle(int i, Vec2 p)
        {
            // The next Polyline call sees the changed coordinate in its key and solves the spline
            // again.
            Points[i].X = PointAttractor.Round(p.X);
            Points[i].Y = PointAttractor.Round(p.Y);
        }

        /// <summary>
        /// Distance is also the index's cell size, so changing it rebuilds the grid on the next
        /// Weight.
        /// </summary>
        [Category("3 Source"), DisplayName("Distance (mm)"), EditorRow(20),
         Description("Distance from the curve at which the influence has faded out.")]
        public double Distance { get; set; } = 15;

        /// <summary>The curve's points (model mm): drag a handle to reshape it. No editor
        /// of its own — the handles carry it.</summary>
        [Browsable(false)]
        public List<CurvePoint> Points { get; set; } = new List<CurvePoint>();
    }
}
