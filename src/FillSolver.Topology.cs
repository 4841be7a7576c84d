/*
 * Builds flat 2D layouts of a closed boundary loop made of sampled spans, and derives per-sample
 * constraint targets at the joints between spans. LayoutForSpike measures arc lengths into a Dom
 * and then projects the loop onto its best-fit plane from PlaneAxes, develops it through
 * DevelopedLayout, or spaces the samples round a circle. A null layout means the loop was refused.
 * PlaneFolds checks a flat layout against the surface turns at joints, and Loop, Area, SelfCrosses
 * and Cross work on the merged polygon. Corners visits every joint and writes normals, zone flags,
 * G2 weights and fundamental-form targets into arrays returned through out parameters; these start
 * at each sample's own values and change only within an arc-length zone of a joint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static AdvancedSurfaceTools.AfsSolver;

namespace AdvancedSurfaceTools
{
    public static partial class FillSolver
    {
        // ---------------------------------------------------------- developable layouts

        /// <summary>
        /// True when the flat layout folds at a joint: its chord there collapses
        /// against the arc, or its turn disagrees with the turn on the surface.
        /// </summary>
        private static bool PlaneFolds(IList<FillSpan> spans, Vec2[][] flat)
        {
            int n = spans.Count;
            // Every joint needs two samples on each side, because the last segment of one span and
            // the first of the next are read below; fewer than three spans never counts as a fold.
            if (n < 3 || spans.Any(s => s.Samples.Count < 2)) return false;
            Vec3 normal = LoopNormal(spans);
            // Area's sign gives the flat loop's winding, so flat turns can be compared with
            // surface turns in the same sense: clockwise layouts have their flat turn negated.
            double orient = Area(Loop(flat)) < 0 ? -1 : 1;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                var last = spans[i].Samples[spans[i].Samples.Count - 1];
                var join = spans[j].Samples[0];
                // The axis is the sum of the surface normals on both sides of the joint; if they
                // cancel, the turn about it is undefined and the joint is skipped.
                Vec3 a = UpAt(spans[i], last, normal) + UpAt(spans[j], join, normal);
                if (a.Dot(a) < 1e-12) continue;
                double turn = TurnAbout(last.Tangent, join.Tangent, a.Normalized());
                // Only clear corners are tested; near-straight joints and near-reversals (tips)
                // carry too little or too ambiguous a turn to judge a fold.
                if (Math.Abs(turn) < 30.0 * Math.PI / 180 || Math.Abs(turn) > 150.0 * Math.PI / 180) continue;
                var a2 = flat[i]; var b2 = flat[j];
                // The flat outgoing and incoming steps at the joint, compared below both in length
                // against their 3D chords and in angle against the surface turn.
                var out2 = new Vec2(a2[a2.Length - 1].X - a2[a2.Length - 2].X,
                                    a2[a2.Length - 1].Y - a2[a2.Length - 2].Y);
                var in2 = new Vec2(b2[1].X - b2[0].X, b2[1].Y - b2[0].Y);
                double lenOut = Math.Sqrt(out2.X * out2.X + out2.Y * out2.Y);
                double lenIn = Math.Sqrt(in2.X * in2.X + in2.Y * in2.Y);
                double arcOut = (spans[i].Samples[spans[i].Samples.Count - 1].Point
                              - spans[i].Samples[spans[i].Samples.Count - 2].Point).Length;
                double arcIn = (spans[j].Samples[1].Point - spans[j].Samples[0].Point).Length;
                if (arcOut <= 0 || arcIn <= 0) continue;
                // A chord a tenth of its arc is not a corner of any plane curve.
                if (lenOut / arcOut < 0.10 || lenIn / arcIn < 0.10) return true;
                // The signed flat turn from atan2 of the cross and dot products, brought into the
                // surface's sense by orient. Example: surface turn +90°, flat turn −90° with
                // orient 1 gives mismatch 180°, which is over 75°, so the layout folds.
                double mismatch = Math.Abs(orient * Math.Atan2(out2.X * in2.Y - out2.Y * in2.X,
                                                              out2.X * in2.X + out2.Y * in2.Y) - turn);
                // Wraps the difference into 0..π, so turns that differ only by a full circle are
                // not counted as disagreeing.
                if (mismatch > Math.PI) mismatch = 2 * Math.PI - mismatch;
                if (mismatch > Math.PI * 75.0 / 180.0) return true;
            }
            return false;
        }

        /// <summary>
        /// Lay the loop out by walking it with the tangent turning as it turns on the
        /// surface, scaled to one full circle. The walk is then closed, either by
        /// stretching the runs between turning joints or by spreading the residual
        /// along the arc; a layout that cannot be closed or that crosses itself is refused.
        /// </summary>
        private static Vec2[][] DevelopedLayout(IList<FillSpan> spans, Dom d)
        {
            int n = spans.Count;
            // Spans whose Loop is nonzero are refused, as are spans with fewer than two samples,
            // since every step needs a segment.
            if (n == 0 || spans.Any(s => s.Samples.Count < 2 || s.Loop != 0)) return null;
            Vec3 normal = LoopNormal(spans);
            // The turn between samples and at every joint is the tangent's rotation
            // about the mean surface normal there; without a normal it counts as zero.
            double[][] interiorTurn = new double[n][];
            double[] joinTurn = new double[n];
            double total = 0;
            for (int i = 0; i < n; i++)
            {
                var s = spans[i].Samples;
                interiorTurn[i] = new double[s.Count - 1];
                for (int k = 0; k + 1 < s.Count; k++)
                {
                    Vec3 a = UpAt(spans[i], s[k], normal) + UpAt(spans[i], s[k + 1], normal);
                    // A segment whose two surface normals cancel contributes no turn, as the
                    // comment above says.
                    interiorTurn[i][k] = a.Dot(a) < 1e-12 ? 0
                        : TurnAbout(s[k].Tangent, s[k + 1].Tangent, a.Normalized());
                    total += interiorTurn[i][k];
                }
                var last = s[s.Count - 1];
                var first = spans[(i + 1) % n].Samples[0];
                Vec3 aj = UpAt(spans[i], last, normal) + UpAt(spans[(i + 1) % n], first, normal);
                joinTurn[i] = aj.Dot(aj) < 1e-12 ? 0
                    : TurnAbout(last.Tangent, first.Tangent, aj.Normalized());
                total += joinTurn[i];
            }
            // Turns far from one full circle are refused.
            if (total < 2 * Math.PI * 0.4 || total > 2 * Math.PI * 2.5) return null;
            // Rescales every turn so the walk turns exactly one circle. Example: a total of 3π
            // (one and a half circles) gives unit = 2/3, so a 90° surface turn becomes 60° in the
            // plane.
            double unit = 2 * Math.PI / total;
            var flat = spans.Select(s => new Vec2[s.Samples.Count]).ToArray();
            double heading = 0, x = 0, y = 0;
            for (int i = 0; i < n; i++)
            {
                var s = spans[i].Samples;
                flat[i][0] = new Vec2(x, y);
                for (int k = 0; k + 1 < s.Count; k++)
                {
                    double du = (s[k + 1].Point - s[k].Point).Length;
                    // Each step is taken along the heading halfway through its turn, a midpoint
                    // rule that keeps a uniformly turning run close to its arc.
                    double mid = heading + unit * interiorTurn[i][k] / 2;
                    x += du * Math.Cos(mid); y += du * Math.Sin(mid);
                    heading += unit * interiorTurn[i][k];
                    flat[i][k + 1] = new Vec2(x, y);
                }
                // A joint turn changes direction without moving, so the next span starts at the
                // point where this one ended.
                heading += unit * joinTurn[i];
            }
            // Joints with a nonzero turn split the loop into runs; each run is stretched by one
            // factor.
            var turning = Enumerable.Range(0, n).Where(i => joinTurn[i] != 0).ToList();
            int m = turning.Count;
            if (m >= 3)
            {
                var seg = new List<int>[m];
                var dt = new Vec2[m];
                for (int k = 0; k < m; k++)
                {
                    seg[k] = new List<int>();
                    // Run k covers the spans after the previous turning joint, up to and including
                    // span turning[k], wrapping past the end of the span list.
                    int idx = (turning[(k + m - 1) % m] + 1) % n;
                    while (true) { seg[k].Add(idx); if (idx == turning[k]) break; idx = (idx + 1) % n; }
                }
                for (int k = 0; k < m; k++)
                {
                    double dx = 0, dy = 0;
                    foreach (int i in seg[k]) { dx += flat[i][flat[i].Length - 1].X - flat[i][0].X;
                                                dy += flat[i][flat[i].Length - 1].Y - flat[i][0].Y; }
                    dt[k] = new Vec2(dx, dy);
                }
                // H is the sum of dt·dtᵀ over the runs and b is minus their sum. Solving H·(A,B) =
                // b makes the sum of dt[k]·(1 + s_k) zero with s_k = dt[k]·(A,B), so the stretched
                // runs close exactly.
                double h00 = 0, h01 = 0, h11 = 0, b0 = 0, b1 = 0;
                foreach (var v in dt) { h00 += v.X * v.X; h01 += v.X * v.Y; h11 += v.Y * v.Y; b0 -= v.X; b1 -= v.Y; }
                double det = h00 * h11 - h01 * h01;
                if (Math.Abs(det) < 1e-24) return null;
                // Cramer's rule for the 2×2 system. A near-zero determinant, as when all run
                // displacements are parallel, has no usable solution and the layout is refused.
                double A = (b0 * h11 - b1 * h01) / det, B = (h00 * b1 - h01 * b0) / det;
                var stretch = new double[n];
                for (int k = 0; k < m; k++)
                {
                    double s = dt[k].X * A + dt[k].Y * B;
                    // Stretch factors therefore lie between 0.4 and 2.5 times the walked length of
                    // each run.
                    if (s < -0.6 || s > 1.5) return null; // no single stretch closes this loop
                    foreach (int i in seg[k]) stretch[i] = 1 + s;
                }
                var rest = spans.Select(s => new Vec2[s.Samples.Count]).ToArray();
                // The loop is rebuilt from the origin, starting at the first span of run 0 and
                // taking each span's steps scaled by its run's factor.
                int first = seg[0][0];
                double cx = 0, cy = 0;
                for (int k = 0; k < n; k++)
                {
                    int idx = (first + k) % n;
                    rest[idx][0] = new Vec2(cx, cy);
                    for (int t = 0; t + 1 < flat[idx].Length; t++)
                    {
                        cx += (flat[idx][t + 1].X - flat[idx][t].X) * stretch[idx];
                        cy += (flat[idx][t + 1].Y - flat[idx][t].Y) * stretch[idx];
                        rest[idx][t + 1] = new Vec2(cx, cy);
                    }
                }
                flat = rest;
            }
            else
            {
                // Too few turning joints to stretch: the residual is taken out in
                // proportion to the arc already walked, unless it is too large.
                double loopLen = d.LoopLength > 0 ? d.LoopLength : 1.0;
                // walked is the arc length of the spans before span i; with d.Arc inside the span
                // it gives each sample's fraction of the loop.
                double walked = 0;
                for (int i = 0; i < n; i++)
                {
                    for (int k = 0; k < flat[i].Length; k++)
                    {
                        // The final walked point (x, y) is the closing gap. A sample at fraction f
                        // moves back by f of it, so the start stays put and the last sample (f =
                        // 1) lands on the start. Example: gap (0.4, 0), loop length 10, a sample 5
                        // along shifts by (−0.2, 0).
                        double f = (walked + d.Arc[i][k]) / loopLen;
                        flat[i][k] = new Vec2(flat[i][k].X - f * x, flat[i][k].Y - f * y);
                    }
                    walked += d.Length[i];
                }
                // The gap is still the unshifted walk's end. One longer than 0.35 of the loop,
                // such as 4 on a loop of 10, is refused rather than smeared.
                if (Math.Sqrt(x * x + y * y) > 0.35 * loopLen) return null;
            }
            // Either branch can still produce a crossing polygon, which is refused.
            return SelfCrosses(Loop(flat)) ? null : flat;
        }

        /// <summary>
        /// The flat loop, one array per span: the projection onto the loop's plane,
        /// the developed layout, or else the points spaced by arc length round a
        /// circle whose circumference is the loop's length.
        /// </summary>
        internal static Vec2[][] LayoutForSpike(IList<FillSpan> spans, string kind)
        {
            // All sample points across all spans, in order. Average throws on an empty sequence,
            // so at least one sample is needed.
            var all = spans.SelectMany(s => s.Samples.Select(x => x.Point)).ToList();
            Vec3 centre = new Vec3(all.Average(p => p.X), all.Average(p => p.Y), all.Average(p => p.Z));
            Vec3 e1, e2;
            PlaneAxes(all, centre, out e1, out e2);
            var d = new Dom { Centre = centre, E1 = e1, E2 = e2 };
            d.Arc = spans.Select(s =>
            {
                var a = new double[s.Samples.Count];
                for (int i = 1; i < a.Length; i++) a[i] = a[i - 1] + (s.Samples[i].Point - s.Samples[i - 1].Point).Length;
                return a;
            }).ToArray();
            // Each span's length is the last of its cumulative arcs; a span with no samples has
            // length zero. LoopLength excludes the gap between spans.
            d.Length = d.Arc.Select(a => a.Length == 0 ? 0 : a[a.Length - 1]).ToArray();
            d.LoopLength = d.Length.Sum();

            // Projection relative to the centroid onto the in-plane axes; the result has the same
            // shape as the spans.
            if (kind == "plane")
                return spans.Select(s => s.Samples.Select(x =>
                {
                    Vec3 q = x.Point - centre;
                    return new Vec2(q.Dot(e1), q.Dot(e2));
                }).ToArray()).ToArray();

            if (kind == "developed") return DevelopedLayout(spans, d);

            // Cumulative arc over the concatenated samples. Repeated joint points add zero, so
            // they share one position on the circle.
            double total = 0;
            var len = new List<double>();
            Vec3? prev = null;
            foreach (var s in spans) foreach (var x in s.Samples)
            {
                if (prev != null) total += (x.Point - prev.Value).Length;
                len.Add(total);
                prev = x.Point;
            }
            // Adds the chord from the last sample back to the first, so the circle's circumference
            // is the closed loop's length.
            total += (all[0] - all[all.Count - 1]).Length;
            double radius = total / (2 * Math.PI);
            int s0 = 0;
            return spans.Select(s => s.Samples.Select(_ =>
            {
                // Angle is the fraction of the loop walked. Example: a loop of total 4 gives
                // radius 4/(2π) ≈ 0.64, and a sample 1 along sits at angle π/2. s0 advances in the
                // same order that len was filled.
                double a = 2 * Math.PI * len[s0++] / total;
                return new Vec2(radius * Math.Cos(a), radius * Math.Sin(a));
            }).ToArray()).ToArray();
        }

        /// <summary>The joints where the tangent turns by more than cornerDeg; null unless there are exactly four.</summary>
        private static int[] FourCorners(IList<FillSpan> spans, double cornerDeg)
        {
            // Joint i lies between the end of span i and the start of the next span, wrapping from
            // the last span to the first.
            var corners = new List<int>();
            for (int i = 0; i < spans.Count; i++)
            {
                var a = spans[i]; var b = spans[(i + 1) % spans.Count];
                if (a.Samples.Count == 0 || b.Samples.Count == 0) return null;
                // Unsigned angle between the two tangents, in degrees; the dot product is clamped
                // so rounding cannot push Acos out of its domain.
                double turn = Math.Acos(Math.Max(-1.0, Math.Min(1.0,
                    a.Samples[a.Samples.Count - 1].Tangent.Dot(b.Samples[0].Tangent)))) * 180 / Math.PI;
                if (turn > cornerDeg) corners.Add(i);
            }
            // Any count other than exactly four gives null, as does an empty span.
            return corners.Count == 4 ? corners.ToArray() : null;
        }

        /// <summary>
        /// Merges the span arrays into one polygon, dropping points that repeat the previous one
        /// within 1e-12, such as shared joint points.
        /// </summary>
        private static List<Vec2> Loop(Vec2[][] spans)
        {
            var pts = new List<Vec2>();
            foreach (var s in spans)
                foreach (var p in s)
                    if (pts.Count == 0 || (pts[pts.Count - 1] - p).Length > 1e-12) pts.Add(p);
            // A closing point equal to the first is dropped, so the polygon lists each vertex once
            // and its closing edge is implicit.
            if (pts.Count > 1 && (pts[0] - pts[pts.Count - 1]).Length < 1e-12) pts.RemoveAt(pts.Count - 1);
            return pts;
        }

        /// <summary>
        /// Shoelace formula: positive for counter-clockwise polygons. Example: (0,0), (1,0), (1,1),
        /// (0,1) gives 1.
        /// </summary>
        private static double Area(List<Vec2> l)
        {
            double s = 0;
            for (int i = 0; i < l.Count; i++)
            {
                var a = l[i]; var b = l[(i + 1) % l.Count];
                s += a.X * b.Y - b.X * a.Y;
            }
            return s / 2;
        }

        /// <summary>
        /// Compares every pair of non-adjacent edges, quadratic in the vertex count. j starts at i
        /// + 2, and the first edge paired with the last is skipped because they share the closing
        /// vertex.
        /// </summary>
        private static bool SelfCrosses(List<Vec2> l)
        {
            int n = l.Count;
            for (int i = 0; i < n; i++)
                for (int j = i + 2; j < n; j++)
                    if (!(i == 0 && j == n - 1) && Cross(l[i], l[(i + 1) % n], l[j], l[(j + 1) % n])) return true;
            return false;
        }

        /// <summary>
        /// Proper crossing only: each segment's ends must lie strictly on opposite sides of the
        /// other, so touching or collinear overlaps do not count.
        /// </summary>
        private static bool Cross(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
        {
            double O(Vec2 p, Vec2 q, Vec2 r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
            double d1 = O(a, b, c), d2 = O(a, b, d), d3 = O(c, d, a), d4 = O(c, d, b);
            return d1 * d2 < 0 && d3 * d4 < 0;
        }

        /// <summary>
        /// An orthonormal frame in the best-fit plane of the points: the normal is the
        /// smallest principal axis of their second moments about c, and e1 the largest
        /// axis within the plane.
        /// </summary>
        private static void PlaneAxes(List<Vec3> pts, Vec3 c, out Vec3 e1, out Vec3 e2)
        {
            // Second-moment matrix of the points about c, symmetric and positive semidefinite.
            double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
            foreach (var p in pts)
            {
                Vec3 q = p - c;
                xx += q.X * q.X; xy += q.X * q.Y; xz += q.X * q.Z;
                yy += q.Y * q.Y; yz += q.Y * q.Z; zz += q.Z * q.Z;
            }
            Vec3 M(Vec3 v) => new Vec3(xx * v.X + xy * v.Y + xz * v.Z,
                                       xy * v.X + yy * v.Y + yz * v.Z,
                                       xz * v.X + yz * v.Y + zz * v.Z);
            // Power iteration on the trace minus the moment matrix converges to the
            // moment's smallest axis, the plane's normal.
            double trace = xx + yy + zz;
            // A fixed start vector; trace·I − M has eigenvalues trace − λ, all non-negative, and
            // the largest belongs to M's smallest eigenvalue λ, so 200 iterations pull n toward
            // the plane normal.
            Vec3 n = new Vec3(0.3, 0.5, 0.81).Normalized();
            for (int i = 0; i < 200; i++) n = (n * trace - M(n)).Normalized();
            // A helper axis that is not near parallel to n, so its cross product with n gives a
            // usable in-plane start.
            Vec3 t = Math.Abs(n.X) < 0.9 ? Vec3.UnitX : Vec3.UnitY;
            e1 = t.Cross(n).Normalized();
            // Power iteration on M with the normal component removed each step, which keeps e1 in
            // the plane and drives it to the largest in-plane axis.
            for (int i = 0; i < 100; i++)
            {
                Vec3 a = M(e1);
                e1 = (a - n * a.Dot(n)).Normalized();
            }
            // e2 completes a right-handed frame (e1, e2, n).
            e2 = n.Cross(e1).Normalized();
        }

        // ----------------------------------------------------------------- constraints

        private static List<FillCorner> Corners(IList<FillSpan> spans, Dom dom, FillOptions o,
            out Vec3[][] nG1, out bool[][] zoneG1, out double[][] wG2,
            out bool[][] zoneG2, out (double L, double M, double N)[][] iiG2)
        {
            var corners = new List<FillCorner>();
            // The zone is a fraction of the loop length, kept positive so the divisions by it
            // below stay finite.
            double zone = Math.Max(o.CornerZone * dom.LoopLength, 1e-9);
            // Curvature floor, so scales and percentages below never divide by values near zero.
            double floor = 1.0 / (100 * dom.Scale);
            // Each sample's own normal: what a corner zone relaxes away from.
            var own = spans.Select(s => s.Samples.Select(x => x.Tangent.Cross(x.Inward).Normalized()).ToArray()).ToArray();
            // n1 starts equal to own but is blended at incompatible corners, while own keeps each
            // sample's rest normal for the blend.
            var n1 = spans.Select(s => s.Samples.Select(x => x.Tangent.Cross(x.Inward).Normalized()).ToArray()).ToArray();
            var z1 = spans.Select(s => new bool[s.Samples.Count]).ToArray();
            var w2 = spans.Select(s => Enumerable.Repeat(1.0, s.Samples.Count).ToArray()).ToArray();
            var z2 = spans.Select(s => new bool[s.Samples.Count]).ToArray();
            var ii2 = spans.Select(s => s.Samples.Select(x => (L: x.L, M: x.M, N: x.N)).ToArray()).ToArray();
            // The out parameters refer to the same arrays changed below, so every later change
            // reaches the caller.
            nG1 = n1; zoneG1 = z1; wG2 = w2; zoneG2 = z2; iiG2 = ii2;

            for (int i = 0; i < spans.Count; i++)
            {
                // Joint i joins the end of span i to the start of the span after it.
                var A = spans[i]; var B = spans[Next(spans, i)];
                if (A.Samples.Count == 0 || B.Samples.Count == 0) continue;
                if (A.Applied == FillContinuity.Free || B.Applied == FillContinuity.Free)
                {
                    // A free end: only a G2 run beside it is touched, and its curvature
                    // weight fades over half a zone toward the free end.
                    FillSpan touched = A.Applied == FillContinuity.Free ? B : A;
                    // Free ends change nothing unless the neighbouring span is G2.
                    if (touched.Applied != FillContinuity.G2) continue;
                    if (A.Applied == FillContinuity.Free && B.Applied == FillContinuity.Free)
                        continue; // both ends free: there is no curve left here to anchor
                    // run is the touched span's index; AtRunStart is true when that span comes
                    // after the joint, so its first sample meets the free end.
                    int run = A.Applied == FillContinuity.Free ? Next(spans, i) : i;
                    bool ofRun = run != i;
                    FillSample anchor = ofRun ? touched.Samples[0] : touched.Samples[touched.Samples.Count - 1];
                    var fc = new FillCorner
                    {
                        Span = i, Run = run, AtRunStart = ofRun, Point = anchor.Point,
                        ZoneM = zone, FreeEnd = true,
                        CurvatureScale = Math.Max(floor, Math.Max(Math.Abs(anchor.L), Math.Abs(anchor.N)))
                    };
                    corners.Add(fc);
                    for (int k = 0; k < touched.Samples.Count; k++)
                    {
                        // Arc distance from the free end along the touched span.
                        double distToFree = ofRun ? dom.Arc[run][k] : dom.Length[run] - dom.Arc[run][k];
                        if (distToFree >= zone) continue;
                        // 2·dist/zone reaches 1 at half a zone. Min keeps the lowest weight when
                        // zones from both ends of a span overlap.
                        w2[run][k] = Math.Min(w2[run][k], Smooth(2 * distToFree / zone));
                        z2[run][k] = true;
                    }
                    continue;
                }
                var sa = A.Samples[A.Samples.Count - 1];
                var sb = B.Samples[0];
                // Joint turn in degrees; below CornerDeg the join is treated as smooth.
                double turn = Math.Acos(Math.Max(-1, Math.Min(1, sa.Tangent.Dot(sb.Tangent)))) * 180 / Math.PI;
                if (turn < o.CornerDeg)
                {
                    // When JoinJumps is off, or CurvatureJumpAt finds no jump, a smooth join
                    // leaves every array untouched.
                    if (!JoinJumps) continue;
                    double? j = CurvatureJumpAt(A, B, i, spans, dom, floor);
                    // A smooth join across which curvature jumps: its zone marks the G1
                    // rest state and fades the G2 weights on both sides of the join.
                    if (j == null) continue;
                    double jn = j.Value;
                    // The jump zone is zone times JoinZoneFactor, capped at 0.4 of the longer
                    // neighbouring span, but never below the base zone.
                    double zoneJ = Math.Max(zone, Math.Min(zone * JoinZoneFactor,
                        0.4 * Math.Max(dom.Length[i], dom.Length[Next(spans, i)])));
                    var cj = new FillCorner
                    {
                        Span = i, Point = sb.Point, TurnDeg = turn,
                        ZoneM = zoneJ, CurvatureJump = true, JumpPerM = jn
                    };
                    corners.Add(cj);
                    // Flags samples within zoneJ as G1 zone while leaving their normals at rest;
                    // only G2 spans have their weight faded and flagged.
                    void JoinZone(int si, int ci2, double dist)
                    {
                        if (dist >= zoneJ) return;
                        z1[si][ci2] = true;
                        if (spans[si].Applied != FillContinuity.G2) return;
                        w2[si][ci2] = Math.Min(w2[si][ci2], Smooth(dist / (zoneJ * AgreeingG2Zone)));
                        z2[si][ci2] = true;
                    }
                    int left = i, right = Next(spans, i);
                    for (int k = 0; k < A.Samples.Count; k++) JoinZone(left, k, dom.Length[left] - dom.Arc[left][k]);
                    for (int k = 0; k < B.Samples.Count; k++) JoinZone(right, k, dom.Arc[right][k]);
                    continue;
                }
                // A turn over 150° marks the corner as a tip.
                var c = new FillCorner { Span = i, Point = sb.Point, TurnDeg = turn, ZoneM = zone, Tip = turn > 150 };
                Vec3 mean = new Vec3(0, 0, 0);
                double zone1 = zone;
                (double L, double M, double N, Vec3 E1, Vec3 E2) C;
                double zone2;
                // Called only after mean, zone1, C and zone2 are set below; it reads them through
                // the closure, so the calls must stay after those assignments.
                void Zone(int si, int k, double dist)
                {
                    // A blended or held G2 join moves the normal curvature toward the
                    // joint frame's; otherwise the G2 weight fades toward the join.
                    if (c.G2Blended || c.G2Held)
                    {
                        if (dist < zone2)
                        {
                            double w = Smooth(dist / zone2);
                            var smp = spans[si].Samples[k];
                            // L and M are kept; N moves from the joint frame's normal curvature at
                            // the join (w = 0) to the sample's own N at the zone edge.
                            ii2[si][k] = (smp.L, smp.M, smp.N * w + InFrame(C, smp).Item3 * (1 - w));
                            z2[si][k] = true;
                        }
                    }
                    else
                    {
                        w2[si][k] = Math.Min(w2[si][k], Smooth(dist / (zone * AgreeingG2Zone)));
                        if (dist < zone) z2[si][k] = true;
                    }
                    // Normals are relaxed only at incompatible corners and within zone1.
                    if (!c.Incompatible || dist >= zone1) return;
                    double w1 = Smooth(dist / zone1);
                    Vec3 rest = own[si][k];
                    // mean is flipped to the rest normal's side so the blend cannot pass through
                    // zero.
                    Vec3 target = rest.Dot(mean) < 0 ? -mean : mean;
                    n1[si][k] = (rest * w1 + target * (1 - w1)).Normalized();
                    z1[si][k] = true;
                }
                // Unsigned angle between a normal and mean; a zero vector, for a side without
                // reference, counts as no deviation.
                double Dev(Vec3 a) => a.Length < 0.5 ? 0 : Math.Acos(Math.Min(1, Math.Abs(a.Dot(mean)))) * 180 / Math.PI;
                // How far the joint frame's normal curvature, evaluated at a sample, differs from
                // that sample's own N.
                double Off(FillSample smp) => Math.Abs(InFrame(C, smp).Item3 - smp.N);
                // The mean normal at the corner is taken from the two tangents where they
                // span a plane, else from the referenced sides' own normals.
                bool havA = A.HasReference && A.Applied != FillContinuity.G0;
                bool havB = B.HasReference && B.Applied != FillContinuity.G0;
                if (havA || havB)
                {
                    var Ta = sa.Tangent.Cross(sa.Inward);
                    var Tb = sb.Tangent.Cross(sb.Inward);
                    Vec3 na = havA ? Ta.Normalized() : new Vec3(0, 0, 0);
                    Vec3 nb = havB ? Tb.Normalized() : new Vec3(0, 0, 0);
                    // Sum of the available side normals; with one side missing, the present normal
                    // is counted twice.
                    Vec3 target1 = (havA ? na : nb) + (havB ? nb : na);
                    Vec3 mean2 = sa.Tangent.Cross(sb.Tangent);
                    // For unit tangents the cross product's length is the sine of the turn.
                    // Example: with CornerDeg 30, a 90° turn gives 1 > 0.5 and uses the tangents'
                    // plane, but a 160° tip gives 0.34 and falls back to the side normals.
                    mean = mean2.Length > Math.Sin(o.CornerDeg * Math.PI / 180)
                        ? mean2.Normalized() : target1.Normalized();
                    if (mean.Dot(target1) < 0) mean = -mean;
                    c.ReferenceDeg = Math.Max(Dev(na), Dev(nb));
                    c.Incompatible = c.ReferenceDeg > o.CompatibleDeg;
                    // An incompatible corner widens its zone with the deviation, up to
                    // five zones, but within 0.4 of the shorter span.
                    if (c.Incompatible) zone1 = Math.Min(zone * Math.Max(1.0, Math.Min(5.0, c.ReferenceDeg / 2)),
                                                         0.4 * Math.Min(dom.Length[i], dom.Length[Next(spans, i)]));
                    // zone1 is zone times half the deviation, clamped to 1..5, capped at 0.4 of
                    // the shorter span; e.g. 6° gives 3·zone. ZoneM never drops below zone.
                    c.ZoneM = Math.Max(zone, zone1);
                }
                // Non-G2 corners keep an empty frame and zero zone2, so Zone takes its
                // weight-fading branch.
                C = default;
                zone2 = 0;
                if (A.Applied == FillContinuity.G2 && B.Applied == FillContinuity.G2)
                {
                    // A join between two G2 spans: the second fundamental form in the
                    // joint frame is fitted to both sides, with the tangent directions
                    // held heavily, and the conflict with each side's normal curvature
                    // decides whether the join is blended or held.
                    var Ta = sa.Tangent.Cross(sa.Inward);
                    var Tb = sb.Tangent.Cross(sb.Inward);
                    // Joint frame: the averaged side normal, e1 along A's tangent with the normal
                    // part removed, and e2 completing it.
                    var nrm = (Ta.Normalized() + Tb.Normalized()).Normalized();
                    var e1 = (sa.Tangent - nrm * nrm.Dot(sa.Tangent)).Normalized();
                    var e2 = nrm.Cross(e1);
                    var H = new double[3, 3];
                    var rhs = new double[3];
                    // Adds one weighted observation of the form's components (c11, c12, c22) to
                    // the 3×3 normal equations H and rhs.
                    void Row(double c11, double c12, double c22, double val, double wt)
                    {
                        double[] q = { c11, c12, c22 };
                        for (int r = 0; r < 3; r++)
                        {
                            rhs[r] += wt * q[r] * val;
                            for (int s = 0; s < 3; s++) H[r, s] += wt * q[r] * q[s];
                        }
                    }
                    // Observes the form as a bilinear value xᵀ·C·dm, expanded in frame components;
                    // c12 appears once for each cross term.
                    void Pair(Vec3 x, Vec3 dm, double val, double wt)
                    {
                        double x1 = x.Dot(e1), x2 = x.Dot(e2), d1 = dm.Dot(e1), d2 = dm.Dot(e2);
                        Row(x1 * d1, x1 * d2 + x2 * d1, x2 * d2, val, wt);
                    }
                    foreach (var edge in new[] { sa, sb })
                    {
                        // Each side's own form in the joint frame is a light prior; the mixed term
                        // has weight 2 because it occurs twice in the symmetric form.
                        Row(1, 0, 0, Bil(edge, e1, e1), 1);
                        Row(0, 1, 0, Bil(edge, e1, e2), 2);
                        Row(0, 0, 1, Bil(edge, e2, e2), 1);
                    }
                    // The tangent–tangent (L) and tangent–inward (M) values of both sides are held
                    // almost exactly. Only the inward–inward N is left free, and Off measures its
                    // conflict.
                    double tanWt = 10000;
                    Pair(sa.Tangent, sa.Tangent, sa.L, tanWt); Pair(sa.Tangent, sa.Inward, sa.M, tanWt);
                    Pair(sb.Tangent, sb.Tangent, sb.L, tanWt); Pair(sb.Tangent, sb.Inward, sb.M, tanWt);
                    var s3 = Solve3(H, rhs);
                    C = (s3[0], s3[1], s3[2], e1, e2);
                    double scale = Math.Max(floor, new[] { sa.L, sa.M, sa.N, sb.L, sb.M, sb.N }.Max(v => Math.Abs(v)));
                    double off = Math.Max(Off(sa), Off(sb));
                    c.CurvatureScale = scale;
                    // Conflict as a percent of the largest curvature magnitude. Example: off 0.1
                    // with scale 0.5 gives 20%.
                    c.CurvatureConflictPct = 100 * off / scale;
                    if (c.CurvatureConflictPct > o.CurvatureTargetPct)
                    {
                        c.G2Blended = true;
                        // The blend zone grows by 1 plus one for every 25% of conflict (20% gives
                        // 1.8), capped at G2BlendZone and at 0.4 of the shorter span.
                        zone2 = Math.Min(zone * Math.Min(G2BlendZone, 1 + c.CurvatureConflictPct / 25),
                                         0.4 * Math.Min(dom.Length[i], dom.Length[Next(spans, i)]));
                        c.ZoneG2M = zone2;
                    }
                    else if (HoldAgreeingG2)
                    {
                        // An agreeing G2 join is held to the joint frame over one base zone.
                        c.G2Held = true;
                        zone2 = zone;
                    }
                }
                corners.Add(c);
                int before = i, after = Next(spans, i);
                // A's samples are measured from its end and B's from its start, both being
                // distances to this joint.
                for (int k = 0; k < A.Samples.Count; k++) Zone(before, k, dom.Length[before] - dom.Arc[before][k]);
                for (int k = 0; k < B.Samples.Count; k++) Zone(after, k, dom.Arc[after][k]);
            }
            return corners;
        }
    }
}
