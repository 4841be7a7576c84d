/*
 * Cuts a closed fill boundary, held as sampled spans, into separate regions along crease
 * polylines, and orders and checks loose boundary runs. Split first merges a two-loop boundary
 * into one ring by cutting it with a crease that joins the outer loop to the hole. It then
 * repeatedly picks the region that both ends of the next crease touch, splits its spans there with
 * SplitAt, and closes the two halves with the crease walked each way. Every Region keeps its spans
 * and Piece records in parallel lists, so each span's piece says which input span or crease it
 * came from. RegionOf then locates a curve by a planar inside test, while AfsRuns chains runs into
 * the shortest loop, tests that loop for self-crossing and rebuilds free sides from their
 * neighbours' inward directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public static class AfsRegions
    {
        /// <summary>
        /// End tolerance for creases, in metres; error messages multiply distances by 1000 to show
        /// millimetres, so this is 0.1 mm.
        /// </summary>
        public const double EndTolM = 0.0001;
        /// <summary>
        /// A closed boundary whose Spans run end to start around the loop, with Pieces[i]
        /// describing where Spans[i] came from; both lists must always keep the same length and
        /// order.
        /// </summary>
        public sealed class Region
        {
            public List<AfsSpan> Spans = new List<AfsSpan>();
            public List<Piece> Pieces = new List<Piece>();
        }
        /// <summary>
        /// Source of one region span: either a slice of input span Span (Crease is -1), or crease
        /// Crease walked forward or backwards (Span is -1).
        /// </summary>
        public struct Piece
        {
            public int Span;
            public int Crease;
            public bool Reversed;
            /// <summary>
            /// Cleared once SplitAt has cut the input span into parts.
            /// </summary>
            public bool Whole;
        }
        /// <summary>
        /// Returns the regions in order, or null with error set. Creases are applied in input
        /// order, except that in a fill with a hole the first crease joining the outer boundary and
        /// the hole is used first to open the ring. Each later crease must have both ends within
        /// EndTolM of one current region.
        /// </summary>
        public static List<Region> Split(IList<AfsSpan> spans, IList<List<Vec3>> creases, out string error)
        {
            error = null;
            Region start = new Region();
            for (int i = 0; i < spans.Count; i++)
            {
                // Spans are copied, so the sample points that splitting and closing add below go
                // into the copies' lists, not the caller's.
                start.Spans.Add(Copy(spans[i], spans[i].Samples, true, true));
                start.Pieces.Add(new Piece { Span = i, Crease = -1, Whole = true });
            }
            for (int i = 0; i < creases.Count; i++)
            {
                // Checked before any crease is used, since every step below reads both its first
                // and last point.
                if (creases[i] == null || creases[i].Count < 2)
                {
                    error = string.Format("Crease {0} is a point, not a curve.", i + 1);
                    return null;
                }
            }
            List<int> order = Enumerable.Range(0, creases.Count).ToList();
            // Any span with a nonzero Loop marks a hole; Sub then takes loop 0 as the outer
            // boundary and loop 1 as the hole.
            if (spans.Any(s => s.Loop != 0))
            {

                Region outer = Sub(start, 0), inner = Sub(start, 1);
                // FirstOrDefault yields 0 when nothing matches, so Connects is tested again on the
                // result to tell a real match from that default.
                int hole = order.FirstOrDefault(c => Connects(outer, inner, creases[c]));
                int first = order.Count > 0 && Connects(outer, inner, creases[hole]) ? hole : -1;
                if (first < 0)
                {
                    error = "In a fill with a hole, two creases must run from the outer boundary to "
                        + "the hole (they cut the ring into two parts); further creases may then run "
                        + "to the boundary or to an earlier crease.";
                    return null;
                }
                // The ring becomes one region whose boundary walks the outer loop, the crease, the
                // hole and the crease back; that crease is then done and dropped from the order.
                start = CutRing(outer, inner, creases[first], first);
                order.Remove(first);
            }

            List<Region> result = new List<Region> { start };
            foreach (int c in order)
            {
                List<Vec3> pts = creases[c];
                int home = -1;
                // The first region holding both ends is taken; when both ends lie on a crease
                // shared by two regions, the earlier region wins.
                for (int i = 0; i < result.Count && home < 0; i++)
                {
                    if (Nearest(result[i], pts[0], out _, out _, out _) <= EndTolM
                        && Nearest(result[i], pts[pts.Count - 1], out _, out _, out _) <= EndTolM)
                    {
                        home = i;
                    }
                }
                if (home < 0)
                {
                    // Only for the message: the smallest distance from each crease end to any
                    // region.
                    double a = result.Min(r =>
                    {
                        int sp, k1;
                        double t;
                        return Nearest(r, pts[0], out sp, out k1, out t);
                    });
                    double b = result.Min(r =>
                    {
                        int sp, k1;
                        double t;
                        return Nearest(r, pts[pts.Count - 1], out sp, out k1, out t);
                    });
                    // When both ends are within tolerance of some region but no single region
                    // holds both, the crease crosses an earlier one, and the message says so.
                    error = string.Format("Crease {0} must run from the boundary to the boundary (or "
                        + "to an earlier crease) without crossing one: its ends are ", c + 1)
                        + string.Format("{0:0.###} / {1:0.###} mm from it", a * 1000, b * 1000)
                        + (a <= EndTolM && b <= EndTolM
                            ? " — but on different sides of an earlier crease." : ".");
                    return null;
                }
                Region r0 = result[home];
                // The start is split first and then found again after the end split, because
                // splitting at the end can insert a span before it and shift its index; the second
                // call lands on an existing span boundary and adds nothing.
                SplitAt(r0, pts[0]);
                int iEnd = SplitAt(r0, pts[pts.Count - 1]);
                int iStart = SplitAt(r0, pts[0]);
                // Equal indices mean both ends snapped to the same boundary point, so one half
                // would be empty.
                if (iStart == iEnd)
                {
                    error = string.Format("Crease {0} starts and ends at the same point.", c + 1);
                    return null;
                }
                // Crease ends are moved onto the exact split points so the new spans meet the
                // boundary without gaps.
                List<Vec3> gp = pts.ToList();
                gp[0] = r0.Spans[iStart].Samples[0].Point;
                gp[gp.Count - 1] = r0.Spans[iEnd].Samples[0].Point;

                AfsSpan dup = CreaseSpan(gp, c);
                // dup runs from start to end and closes rb; dup2 runs from end to start and closes
                // ra, so each half stays a head-to-tail loop.
                AfsSpan dup2 = CreaseSpan(Enumerable.Reverse(gp).ToList(), c);
                Region ra = new Region(), rb = new Region();
                int n = r0.Spans.Count;
                // ra takes the boundary from the start point forward to the end point, wrapping
                // past the last span; e.g. with n = 6, iStart = 4 and iEnd = 1 it takes spans 4, 5
                // and 0.
                for (int i = iStart; i != iEnd; i = (i + 1) % n)
                {
                    ra.Spans.Add(r0.Spans[i]);
                    ra.Pieces.Add(r0.Pieces[i]);
                }
                ra.Spans.Add(dup2);
                ra.Pieces.Add(new Piece { Span = -1, Crease = c, Reversed = true });
                // rb takes the rest of the boundary, from the end point back round to the start
                // point.
                for (int i = iEnd; i != iStart; i = (i + 1) % n)
                {
                    rb.Spans.Add(r0.Spans[i]);
                    rb.Pieces.Add(r0.Pieces[i]);
                }
                rb.Spans.Add(dup);
                rb.Pieces.Add(new Piece { Span = -1, Crease = c, Reversed = false });

                // ra replaces the split region and rb follows it, so later creases search both
                // halves in list order.
                result[home] = ra;
                result.Insert(home + 1, rb);
            }
            // A region that still holds one crease twice has it on both sides, as when the ring
            // was opened by a single crease that nothing else split.
            if (result.Any(r => r.Pieces.Any(pc => pc.Crease >= 0)
                && r.Pieces.Where(pc => pc.Crease >= 0).GroupBy(pc => pc.Crease)
                   .Any(g => g.Count() > 1)))
            {
                error = "A fill with a hole needs a second crease from the outer boundary to the "
                    + "hole: one crease alone leaves a slit.";
                return null;
            }
            return result;
        }
        /// <summary>
        /// Returns the index of the first region that holds the curve pts, or -1. Each region's
        /// sample points are projected onto the plane of its Newell normal, and the curve's inner
        /// points are tested by the even-odd ray rule. At least 90% must fall inside, so with 10
        /// inner points, 9 are enough.
        /// </summary>
        public static int RegionOf(IList<Region> regions, IList<Vec3> pts)
        {
            for (int i = 0; i < regions.Count; i++)
            {
                List<Vec3> ring = regions[i].Spans.SelectMany(s => s.Samples.Select(x => x.Point)).ToList();
                Vec3 norm = Newell(regions[i]);
                // A loop with no area or fewer than three points has no plane and is skipped.
                if (norm.Length < 1e-15 || ring.Count < 3)
                {
                    continue;
                }
                norm = norm.Normalized();
                // The helper axis is chosen away from the normal so the cross product cannot
                // vanish; e1 and e2 then span the region's plane.
                Vec3 e1 = (Math.Abs(norm.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0)).Cross(norm)
                    .Normalized();
                Vec3 e2 = norm.Cross(e1);
                List<(double X, double Y)> poly = ring.Select(p => (p.Dot(e1), p.Dot(e2))).ToList();
                // End points are left out because a curve ending on the boundary puts them on a
                // polygon edge, where the inside test can go either way; curves of one or two
                // points are tested whole.
                List<Vec3> inside = pts.Count > 2 ? pts.Skip(1).Take(pts.Count - 2).ToList() : pts.ToList();
                if (inside.Count > 0 && inside.Count(q =>
                {
                    double x = q.Dot(e1);
                    double y = q.Dot(e2);
                    bool odd = false;
                    for (int a = 0, b = poly.Count - 1; a < poly.Count; b = a++)
                    {
                        // Toggles for each polygon edge crossed by a ray from (x, y) toward +X;
                        // the first test skips horizontal edges, so the division never divides by
                        // zero.
                        if ((poly[a].Y > y) != (poly[b].Y > y)
                            && x < (poly[b].X - poly[a].X) * (y - poly[a].Y) / (poly[b].Y - poly[a].Y) + poly[a].X)
                        {
                            odd = !odd;
                        }
                    }
                    return odd;
                }) >= 0.9 * inside.Count)
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Gathers the spans of one loop number with their pieces, keeping their order; the span
        /// objects are shared, not copied.
        /// </summary>
        private static Region Sub(Region r, int loop)
        {
            Region o = new Region();
            for (int i = 0; i < r.Spans.Count; i++)
            {
                if (r.Spans[i].Loop == loop)
                {
                    o.Spans.Add(r.Spans[i]);
                    o.Pieces.Add(r.Pieces[i]);
                }
            }
            return o;
        }
        /// <summary>
        /// True when one end lies on the outer loop and the other on the hole, each within EndTolM,
        /// in either direction.
        /// </summary>
        private static bool Connects(Region outer, Region inner, List<Vec3> pts)
        {
            if (pts == null || pts.Count < 2)
            {
                return false;
            }
            Vec3 a = pts[0], b = pts[pts.Count - 1];
            double a0 = Nearest(outer, a, out _, out _, out _);
            double a1 = Nearest(inner, a, out _, out _, out _);
            double b0 = Nearest(outer, b, out _, out _, out _);
            double b1 = Nearest(inner, b, out _, out _, out _);
            return (a0 <= EndTolM && b1 <= EndTolM) || (a1 <= EndTolM && b0 <= EndTolM);
        }

        /// <summary>
        /// Joins the outer loop and the hole into one closed boundary, cut along crease c. Both
        /// loops are closed and set to opposite winding first, so walking the outer loop, the
        /// crease inward, the hole and the crease outward forms one consistent loop.
        /// </summary>
        private static Region CutRing(Region outer, Region inner, List<Vec3> pts, int c)
        {

            List<Vec3> cl = pts.ToList();

            // The crease is turned so that it runs from the outer loop to the hole.
            if (Nearest(outer, cl[0], out _, out _, out _) > Nearest(inner, cl[0], out _, out _, out _))
            {
                cl.Reverse();
            }

            // Appending each next span's first sample closes the gaps between spans, so the Newell
            // sums below see a closed polygon.
            Close(outer);
            Close(inner);

            // A positive dot product means both loops wind the same way; the hole is then walked
            // backwards, with span order and each span reversed, so that it runs opposite to the
            // outer loop.
            if (Newell(outer).Dot(Newell(inner)) > 0)
            {
                Region flip = new Region();
                for (int i = inner.Spans.Count - 1; i >= 0; i--)
                {
                    flip.Spans.Add(Reverse(inner.Spans[i]));
                    flip.Pieces.Add(inner.Pieces[i]);
                }
                inner = flip;
            }

            int iOut = SplitAt(outer, cl[0]);
            int iIn = SplitAt(inner, cl[cl.Count - 1]);

            cl[0] = outer.Spans[iOut].Samples[0].Point;
            cl[cl.Count - 1] = inner.Spans[iIn].Samples[0].Point;
            Region r = new Region();
            // Copies a whole loop starting at span from and wrapping round; Loop is reset to 0
            // because the ring is now a single loop.
            void Around(Region loop, int from)
            {
                int n = loop.Spans.Count;
                for (int k = 0; k < n; k++)
                {
                    AfsSpan s = loop.Spans[(from + k) % n];
                    AfsSpan copy = Copy(s, s.Samples, true, true);
                    copy.Loop = 0;
                    r.Spans.Add(copy);
                    r.Pieces.Add(loop.Pieces[(from + k) % n]);
                }
            }

            Around(outer, iOut);
            r.Spans.Add(CreaseSpan(cl, c));
            r.Pieces.Add(new Piece { Span = -1, Crease = c, Reversed = false });
            Around(inner, iIn);
            r.Spans.Add(CreaseSpan(Enumerable.Reverse(cl).ToList(), c));
            r.Pieces.Add(new Piece { Span = -1, Crease = c, Reversed = true });
            return r;
        }

        /// <summary>
        /// Changes the loop in place: a span whose last point lies more than 1e-9 from the next
        /// span's first point gets that point appended, including the wrap from the last span to
        /// the first.
        /// </summary>
        private static void Close(Region loop)
        {
            int n = loop.Spans.Count;
            for (int i = 0; i < n; i++)
            {
                List<AfsSample> cur = loop.Spans[i].Samples;
                List<AfsSample> nxt = loop.Spans[(i + 1) % n].Samples;
                if (cur.Count > 0 && nxt.Count > 0
                    && (cur[cur.Count - 1].Point - nxt[0].Point).Length > 1e-9)
                {
                    cur.Add(nxt[0]);
                }
            }
        }

        /// <summary>
        /// Newell's sum of cross products over the closed point sequence; its direction is the loop
        /// normal given by winding order, and its length is twice the enclosed area. For example,
        /// the unit square (0,0,0), (1,0,0), (1,1,0), (0,1,0) gives (0,0,2).
        /// </summary>
        private static Vec3 Newell(Region r)
        {
            var pts = r.Spans.SelectMany(s => s.Samples.Select(x => x.Point)).ToList();
            Vec3 sum = new Vec3(0, 0, 0);
            for (int i = 0; i < pts.Count; i++)
            {
                sum = sum + pts[i].Cross(pts[(i + 1) % pts.Count]);
            }
            return sum;
        }

        /// <summary>
        /// Returns the span walked the other way: samples in reverse order with tangents negated,
        /// and the start and end direction constraints swapped and negated, so arrival at the new
        /// start matches departure from the old end.
        /// </summary>
        private static AfsSpan Reverse(AfsSpan o)
        {
            AfsSpan r = new AfsSpan
            {
                Name = o.Name,
                Continuity = o.Continuity,
                Asked = o.Asked,
                Reference = o.Reference,
                Influence = o.Influence,
                Loop = o.Loop,
                ArriveAtStart = o.LeaveAtEnd.HasValue ? (Vec3?)(-o.LeaveAtEnd.Value) : null,
                LeaveAtEnd = o.ArriveAtStart.HasValue ? (Vec3?)(-o.ArriveAtStart.Value) : null,
                Torsion = o.Torsion
            };
            for (int i = o.Samples.Count - 1; i >= 0; i--)
            {
                AfsSample s = o.Samples[i];
                r.Samples.Add(new AfsSample
                {
                    Point = s.Point, Tangent = -s.Tangent, Inward = s.Inward,
                    L = -s.L, M = s.M, N = -s.N, HasCurvature = s.HasCurvature
                });
            }
            return r;
        }

        /// <summary>
        /// Returns the smallest distance from p to the region's polyline and where it lies: span,
        /// segment k and fraction t. Each segment parameter is clamped to 0..1; e.g. segment
        /// (0,0,0)-(2,0,0) with p = (0.5,1,0) gives u = 1/4 and distance 1. One-sample spans count
        /// as points, ties keep the earlier span, and an empty region gives double.MaxValue with
        /// span -1.
        /// </summary>
        private static double Nearest(Region r, Vec3 p, out int span, out int k, out double t)
        {
            double best = double.MaxValue;
            span = -1;
            k = -1;
            t = 0;
            for (int s = 0; s < r.Spans.Count; s++)
            {
                List<AfsSample> smp = r.Spans[s].Samples;
                if (smp.Count == 1)
                {
                    double d = (smp[0].Point - p).Length;
                    if (d < best)
                    {
                        best = d;
                        span = s;
                        k = 0;
                        t = 0;
                    }
                    continue;
                }
                for (int i = 0; i + 1 < smp.Count; i++)
                {
                    Vec3 e = smp[i + 1].Point - smp[i].Point;
                    double d2 = e.Dot(e);
                    // A zero-length segment has no direction, so its first point is used.
                    double u = d2 > 0
                        ? Math.Max(0, Math.Min(1, (p - smp[i].Point).Dot(e) / d2)) : 0;
                    double d = (smp[i].Point + e * u - p).Length;
                    if (d < best)
                    {
                        best = d;
                        span = s;
                        k = i;
                        t = u;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Makes p a span boundary and returns the index of the span that now starts there. The
        /// nearest point snaps to an existing sample within 1e-6 or at t of 0 or 1; otherwise an
        /// interpolated sample is inserted. If that sample is already a span's first or last,
        /// nothing is split; otherwise the span is cut into two halves that share it. For example,
        /// samples P0,P1,P2 cut at t = 0.5 on segment 1 become P0,P1,M and M,P2.
        /// </summary>
        private static int SplitAt(Region r, Vec3 p)
        {
            int s, k;
            double t;
            Nearest(r, p, out s, out k, out t);
            AfsSpan span = r.Spans[s];
            List<AfsSample> smp = span.Samples;
            int at;
            if (smp.Count == 1)
            {
                at = 0;
            }
            else if ((smp[k].Point - p).Length < 1e-6 || t < 1e-9)
            {
                at = k;
            }
            else if ((smp[k + 1].Point - p).Length < 1e-6 || t > 1 - 1e-9)
            {
                at = k + 1;
            }
            else
            {
                // The insert changes the span's own sample list before the halves are copied from
                // it.
                smp.Insert(k + 1, Lerp(smp[k], smp[k + 1], t));
                at = k + 1;
            }
            if (at == 0)
            {
                return s;
            }
            if (at == smp.Count - 1)
            {
                // The point ends this span, so the next span, wrapping round to 0, is the one that
                // starts there.
                return (s + 1) % r.Spans.Count;
            }
            // Only the outer ends keep their direction constraints, and the new joint between a
            // and b gets none. Both halves take the same piece with Whole cleared, so Pieces stays
            // parallel to Spans.
            AfsSpan a = Copy(span, smp.Take(at + 1), true, false);
            AfsSpan b = Copy(span, smp.Skip(at), false, true);
            Piece pc = r.Pieces[s];
            pc.Whole = false;
            r.Spans[s] = a;
            r.Pieces[s] = pc;
            r.Spans.Insert(s + 1, b);
            r.Pieces.Insert(s + 1, pc);
            return s + 1;
        }
        /// <summary>
        /// Builds a new span from the given samples and the source's settings; an end's direction
        /// constraint is carried over only when its flag is set.
        /// </summary>
        private static AfsSpan Copy(AfsSpan o, IEnumerable<AfsSample> samples,
            bool start, bool end)
        {
            AfsSpan s = new AfsSpan
            {
                Name = o.Name,
                Continuity = o.Continuity,
                Asked = o.Asked,
                Reference = o.Reference,
                Influence = o.Influence,
                Loop = o.Loop,
                Samples = samples.ToList(),
                ArriveAtStart = start ? o.ArriveAtStart : null,
                LeaveAtEnd = end ? o.LeaveAtEnd : null,
                Torsion = o.Torsion
            };
            return s;
        }
        /// <summary>
        /// Interpolates a sample at fraction t from a to b. Directions are renormalised unless they
        /// nearly vanish, and Inward is blended only when a carries one of about unit length;
        /// otherwise it is left zero.
        /// </summary>
        private static AfsSample Lerp(AfsSample a, AfsSample b, double t)
        {
            Vec3 At(Vec3 x, Vec3 y) { return x + (y - x) * t; }
            Vec3 Unit(Vec3 v) { return v.Length > 1e-12 ? v.Normalized() : v; }

            return new AfsSample
            {
                Point = At(a.Point, b.Point),
                Tangent = Unit(At(a.Tangent, b.Tangent)),
                Inward = a.Inward.Length > 0.5
                    ? Unit(At(a.Inward, b.Inward)) : new Vec3(),
                L = a.L + (b.L - a.L) * t,
                M = a.M + (b.M - a.M) * t,
                N = a.N + (b.N - a.N) * t,
                HasCurvature = a.HasCurvature
            };
        }
        /// <summary>
        /// Builds a position-only (G0) span through the crease points, named by the 1-based crease
        /// number. Tangents use the neighbours on both sides, or one side at the ends; e.g.
        /// (0,0,0), (1,0,0), (1,1,0) give (1,0,0), the unit of (1,1,0), and (0,1,0). Coincident
        /// neighbours fall back to +X.
        /// </summary>
        private static AfsSpan CreaseSpan(List<Vec3> pts, int c)
        {
            AfsSpan s = new AfsSpan { Name = string.Format("crease {0}", c + 1), Continuity = AfsContinuity.G0 };
            for (int i = 0; i < pts.Count; i++)
            {
                Vec3 t = pts[Math.Min(pts.Count - 1, i + 1)] - pts[Math.Max(0, i - 1)];
                s.Samples.Add(new AfsSample
                {
                    Point = pts[i],
                    Tangent = t.Length > 1e-15 ? t.Normalized() : new Vec3(1, 0, 0)
                });
            }
            return s;
        }
    }
    public static class AfsRuns
    {
        public static bool CurveFree = true;

        /// <summary>
        /// Shape factor passed to AfsSpan.FreeCurve for every rebuilt free side.
        /// </summary>
        public static double FreeCurveK = 0.8;
        /// <summary>
        /// Up to this many runs, Order tries every arrangement: with 7 runs that is 6! orders times
        /// 2^6 directions, or 46,080 loops.
        /// </summary>
        public const int ExhaustiveMax = 7;
        /// <summary>
        /// Chains runs, each given by its end points, into a closed loop and returns them in order,
        /// with a flag for walking a run backwards. The cost is the total gap from each run's end
        /// to the next run's start, including the gap back to the first. Run 0 always comes first
        /// and forwards, because rotating or reversing the whole loop leaves the same gaps.
        /// </summary>
        public static List<(int Index, bool Reversed)> Order(IList<(Vec3 Start, Vec3 End)> runs)
        {
            int n = runs.Count;

            Vec3 StartOf((int Index, bool Reversed) x) { return x.Reversed ? runs[x.Index].End : runs[x.Index].Start; }

            Vec3 EndOf((int Index, bool Reversed) x) { return x.Reversed ? runs[x.Index].Start : runs[x.Index].End; }

            List<(int Index, bool Reversed)> way = new List<(int, bool)> { (0, false) };
            if (n == 1)
            {
                return way;
            }

            if (n <= ExhaustiveMax)
            {
                double best = double.MaxValue;
                List<(int Index, bool Reversed)> found = null;
                foreach (int[] p in Permutations(Enumerable.Range(1, n - 1).ToArray()))
                {
                    for (int mask = 0; mask < (1 << (n - 1)); mask++)
                    {
                        List<(int Index, bool Reversed)> cand
                            = new List<(int, bool)> { (0, false) };
                        for (int i = 0; i < p.Length; i++)
                        {
                            // Bit i of mask reverses run p[i].
                            cand.Add((p[i], (mask >> i & 1) == 1));
                        }
                        double len = 0;
                        // Stops adding once the partial sum reaches the best so far, since such a
                        // candidate can no longer win.
                        for (int i = 0; i < n && len < best; i++)
                        {
                            len += (StartOf(cand[(i + 1) % n]) - EndOf(cand[i])).Length;
                        }
                        if (len < best)
                        {
                            best = len;
                            found = cand.Select(x => (x.Index, x.Reversed)).ToList();
                        }
                    }
                }
                return found;
            }

            // Above ExhaustiveMax the nearest-neighbour choice is greedy, starting from the end of
            // the last chosen run and trying each unused run both ways. This always gives a loop,
            // but not necessarily the shortest; ties go to the lower index, forwards first.
            HashSet<int> left = new HashSet<int>(Enumerable.Range(1, n - 1));
            (int Index, bool Reversed) at = (0, false);
            while (left.Count > 0)
            {
                Vec3 from = EndOf(at);
                (int Index, bool Reversed) next = left
                    .SelectMany(i => new[] { (i, false), (i, true) })
                    .OrderBy(x => (StartOf(x) - from).Length)
                    .First();
                way.Add(next);
                left.Remove(next.Index);
                at = next;
            }
            return way;
        }
        /// <summary>
        /// Returns a new list in which each Free side between two neighbours that are neither Free
        /// nor G0 is replaced by a curve. The curve leaves along the inward direction at the
        /// previous side's last sample and arrives along the negated inward direction at the next
        /// side's first sample, shaped by FreeCurveK. Neighbours are read from the input list, so
        /// one replacement never affects another.
        /// </summary>
        public static List<AfsSpan> CurveFreeSides(IList<AfsSpan> spans, double stepM)
        {
            List<AfsSpan> o = spans.ToList();
            for (int i = 0; i < spans.Count; i++)
            {
                AfsSpan s = spans[i];
                if (s.Applied != AfsContinuity.Free || s.Samples.Count < 2)
                {
                    continue;
                }
                AfsSpan prev = spans[(i + spans.Count - 1) % spans.Count];
                AfsSpan nxt = spans[(i + 1) % spans.Count];
                if (prev.Applied == AfsContinuity.Free || nxt.Applied == AfsContinuity.Free
                    || prev.Applied == AfsContinuity.G0 || nxt.Applied == AfsContinuity.G0)
                {
                    continue;
                }
                AfsSample a = prev.Samples[prev.Samples.Count - 1];
                AfsSample b = nxt.Samples[0];
                // An inward vector shorter than half a unit counts as missing, and the side is
                // kept as it is.
                if (a.Inward.Length < 0.5 || b.Inward.Length < 0.5)
                {
                    continue;
                }
                o[i] = AfsSpan.FreeCurve(s.Name,
                    s.Samples[0].Point, a.Inward,
                    s.Samples[s.Samples.Count - 1].Point, -b.Inward,
                    FreeCurveK, stepM);
            }
            return o;
        }
        /// <summary>
        /// Reports whether the ordered loop crosses itself. The gaps joining each run's end to the
        /// next run's start are projected onto the plane of the loop's Newell normal, and every
        /// pair is tested for a proper crossing. A loop of fewer than two runs, or one whose end
        /// points enclose no area, counts as not crossing.
        /// </summary>
        public static bool Crossing(IList<(Vec3 Start, Vec3 End)> runs,
            IList<(int Index, bool Reversed)> order)
        {

            int n = order.Count;
            if (n < 2)
            {
                return false;
            }

            List<(Vec3 P, Vec3 Q)> segs = new List<(Vec3, Vec3)>();
            for (int i = 0; i < n; i++)
            {
                (int idx, bool rev) = order[i];
                (int nextIdx, bool nextRev) = order[(i + 1) % n];
                Vec3 pEnd = rev ? runs[idx].Start : runs[idx].End;
                Vec3 qStart = nextRev ? runs[nextIdx].End : runs[nextIdx].Start;
                segs.Add((pEnd, qStart));
            }

            // The run end points in walking order form the polygon whose normal fixes the
            // projection plane.
            List<Vec3> pts = order.SelectMany(o => o.Reversed
                ? new[] { runs[o.Index].End, runs[o.Index].Start }
                : new[] { runs[o.Index].Start, runs[o.Index].End }).ToList();
            Vec3 norm = new Vec3(0, 0, 0);
            for (int i = 0; i < pts.Count; i++)
            {
                norm = norm + pts[i].Cross(pts[(i + 1) % pts.Count]);
            }
            if (norm.Length < 1e-15)
            {
                return false;
            }
            norm = norm.Normalized();
            Vec3 e1 = (Math.Abs(norm.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0)).Cross(norm)
                .Normalized();
            Vec3 e2 = norm.Cross(e1);

            Vec2 Flat(Vec3 p) { return new Vec2(p.Dot(e1), p.Dot(e2)); }

            for (int i = 0; i < segs.Count; i++)
            {
                for (int j = i + 1; j < segs.Count; j++)
                {
                    if (Cross(Flat(segs[i].P), Flat(segs[i].Q), Flat(segs[j].P), Flat(segs[j].Q)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// True only when segments ab and cd properly cross, with c and d strictly on opposite
        /// sides of ab and a and b on opposite sides of cd. Touching, shared end points and
        /// collinear overlap give a zero product and count as no crossing; e.g. (0,0)-(2,0) against
        /// (1,-1)-(1,1) gives products -4 and -4, so the result is true.
        /// </summary>
        private static bool Cross(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
        {
            double Side(Vec2 p, Vec2 q, Vec2 r)
            {
                return (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
            }

            double d1 = Side(a, b, c);
            double d2 = Side(a, b, d);
            double d3 = Side(c, d, a);
            double d4 = Side(c, d, b);
            return d1 * d2 < 0 && d3 * d4 < 0;
        }
        /// <summary>
        /// Yields every ordering of items as a new array by placing each element first and
        /// permuting the rest; n items give n! arrays, and an empty input gives one empty array.
        /// </summary>
        private static IEnumerable<int[]> Permutations(int[] items)
        {
            if (items.Length <= 1)
            {
                yield return items;
                yield break;
            }
            for (int i = 0; i < items.Length; i++)
            {
                foreach (int[] rest in Permutations(items.Where((_, k) => k != i).ToArray()))
                {
                    yield return new[] { items[i] }.Concat(rest).ToArray();
                }
            }
        }
    }
}
