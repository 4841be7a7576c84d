/*
 * Blends two convex closed profiles into the boundary of their weighted Minkowski combination.
 * Convex turns a closed chain into a Shape whose pieces carry unwrapped tangent direction ranges,
 * and rejects any profile that does not turn exactly once counter-clockwise. Blend picks one start
 * direction for both shapes and has WalkFrom lay each out as items ordered by direction from that
 * start. It then sweeps every direction break: a straight edge moves its shape's support point,
 * while an arc or a vertex yields an arc whose center and radius are mixed by the weight.
 * AssembleRaw merges the raw pieces into lines, arcs, circles and fitted curves, and Chain joins
 * them end to end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public static class BlendMorph
    {
        /// <summary>
        /// A convex closed profile as an ordered list of lines, arcs and curve
        /// stretches, each with its tangent direction range.
        /// </summary>
        public sealed class Shape
        {
            /// <summary>
            /// Larger of the bounding box width and height of the profile's polyline; every
            /// tolerance in this class scales with it.
            /// </summary>
            internal double Size;
            /// <summary>
            /// Pieces in counter-clockwise boundary order; after Convex finishes, each piece's Th0
            /// is at or after the previous piece's Th1.
            /// </summary>
            internal List<Piece> Pieces = new List<Piece>();
        }

        /// <summary>
        /// One line, arc or spline chord of a Shape; a line or chord has Th0 equal to Th1 (its
        /// direction), while an arc spans the directions its tangent sweeps.
        /// </summary>
        internal sealed class Piece
        {
            public bool Arc;
            public double Th0, Th1;          // tangent direction angle range, unwrapped
            public Vec2 From, To;
            public Vec2 Center;
            public double Radius;
            /// <summary>
            /// Index of the chain segment a spline chord came from; -1 for lines and arcs.
            /// </summary>
            public int Curve = -1;
        }

        /// <summary>
        /// Returns null for an open chain, a zero-size profile, an arc with non-positive sweep,
        /// fewer than two pieces unless the only one is an arc, a backward turn larger than
        /// AngleTol, or a total turn other than one revolution.
        /// </summary>
        public static Shape Convex(BlendChain chain)
        {
            if (!chain.Closed) return null;
            BlendChain ch = chain;
            Vec2[] loop = ch.Polyline();
            if (Area(loop) < 0)
            {
                // A clockwise profile is the wrong *orientation*, not the wrong
                // shape, so it is walked the other way rather than refused.
                ch = ch.Reversed();
                loop = ch.Polyline();
            }

            Shape s = new Shape();
            double span = Math.Max(loop.Max(p => p.X) - loop.Min(p => p.X),
                                   loop.Max(p => p.Y) - loop.Min(p => p.Y));
            s.Size = span;
            if (s.Size <= 0) return null;

            // Lines and chords shorter than this share of the size are skipped, so a near-zero
            // chord adds no stray direction; at span 100 the limit is 1e-7.
            double degenerate = 1e-9 * span;
            for (int i = 0; i < ch.Segments.Count; i++)
            {
                BlendSegment g = ch.Segments[i];
                if (g.Kind == BlendKind.Line)
                {
                    Vec2 d = g.End - g.Start;
                    if (d.Length <= degenerate) continue;
                    s.Pieces.Add(new Piece { From = g.Start, To = g.End,
                        Th0 = Math.Atan2(d.Y, d.X), Th1 = Math.Atan2(d.Y, d.X) });
                    continue;
                }
                if (g.Kind == BlendKind.Arc || g.Kind == BlendKind.Circle)
                {
                    // The sweep is measured from the sampled points, so a counter-clockwise circle
                    // gives about 2pi and a clockwise arc gives a negative value, which rejects
                    // the shape.
                    double sweep = Sweep(g);
                    if (sweep <= 0) return null;
                    double a0 = Math.Atan2(g.Start.Y - g.Center.Y, g.Start.X - g.Center.X);
                    s.Pieces.Add(new Piece
                    {
                        Arc = true,
                        Center = g.Center,
                        Radius = g.Radius,
                        From = g.Start,
                        To = g.Kind == BlendKind.Circle ? g.Start : g.End,
                        // Counter-clockwise: the tangent is a+pi/2 and turns
                        // with the sweep.
                        Th0 = a0 + Math.PI / 2,
                        Th1 = a0 + Math.PI / 2 + sweep,
                    });
                    continue;
                }
                // A real spline keeps its own path. Each stretch of it is its
                // own piece, so the blend still lands both curves at the same
                // fraction through the sweep.
                Vec2[] poly = g.Polyline;
                for (int j = 1; j < poly.Length; j++)
                {
                    Vec2 d = poly[j] - poly[j - 1];
                    if (d.Length <= degenerate) continue;
                    s.Pieces.Add(new Piece { From = poly[j - 1], To = poly[j],
                        Th0 = Math.Atan2(d.Y, d.X), Th1 = Math.Atan2(d.Y, d.X),
                        Curve = i });
                }
            }
            if (s.Pieces.Count < 2)
                if (s.Pieces.Count != 1 || !s.Pieces[0].Arc) return null;  // whole boundary is one circle

            // Unwraps the angles in place so directions rise monotonically. Square example: edges
            // at 0, pi/2, pi, -pi/2 each jump pi/2, their Th0 becomes 0, pi/2, pi, 3pi/2, and the
            // closing jump from 3pi/2 back to 0 adds the last pi/2 for a total of 2pi.
            double total = 0, prev = s.Pieces[0].Th0;
            foreach (Piece p in s.Pieces)
            {
                double jump = Wrap(p.Th0 - prev);
                if (jump < -AngleTol) return null;   // reflex vertex: not convex
                double sweep = p.Th1 - p.Th0;   // positive: direction rotates forward
                // A small backward jump within AngleTol is clamped to zero rather than stepping
                // the direction back.
                p.Th0 = prev + Math.Max(0, jump);
                p.Th1 = p.Th0 + sweep;
                total += Math.Max(0, jump) + sweep;
                prev = p.Th1;
            }
            // The first piece had a jump of zero, so the turn at the vertex between the last piece
            // and the first is added here.
            total += Math.Max(0, Wrap(s.Pieces[0].Th0 - prev));
            // The direction must make exactly one full revolution: no wrapping
            // back, no self-intersecting loop.
            if (Math.Abs(total - 2 * Math.PI) > 0.001) return null;
            return s;
        }
        /// <summary>
        /// A shape laid out from one start direction: its start point and items whose angles are
        /// measured upward from that direction.
        /// </summary>
        private sealed class Walk
        {
            public Vec2 Start;
            public List<Item> Items = new List<Item>();
        }

        /// <summary>
        /// Largest backward turn, in radians, allowed between consecutive pieces before Convex
        /// rejects the profile.
        /// </summary>
        private const double AngleTol = 0.0035;

        /// <summary>
        /// A walk entry: either an arc over the lifted range A0 to A1, or a line with A0 equal to
        /// A1 whose Vector moves the support point once the sweep reaches that angle.
        /// </summary>
        struct Item
        {
            public bool Arc;
            public double A0, A1;          // evaluation range, lifted angle
            public Vec2 Vector;            // displacement of a line chord
            public Vec2 Center;
            public double Radius;
            public int Curve;
        }

        /// <summary>
        /// Each step's angle around the center is wrapped to (-pi, pi], so consecutive points must
        /// lie less than pi apart around it; a circle also adds the step from the last point back
        /// to the first. A positive result means counter-clockwise.
        /// </summary>
        static double Sweep(BlendSegment s)
        {
            Vec2[] p = s.Points; double a = 0;
            for (int i = 1; i < p.Length; i++)
                a += Wrap(Math.Atan2(p[i].Y - s.Center.Y, p[i].X - s.Center.X)
                        - Math.Atan2(p[i - 1].Y - s.Center.Y, p[i - 1].X - s.Center.X));
            if (s.Kind == BlendKind.Circle)
                a += Wrap(Math.Atan2(p[0].Y - s.Center.Y, p[0].X - s.Center.X)
                        - Math.Atan2(p[p.Length - 1].Y - s.Center.Y, p[p.Length - 1].X - s.Center.X));
            return a;
        }

        static double Wrap(double a)
        {
            a = Math.IEEERemainder(a, 2 * Math.PI);
            // IEEERemainder gives a value in [-pi, pi], and -pi is moved to pi, so the result lies
            // in (-pi, pi]; for example, 3pi/2 becomes -pi/2.
            return a <= -Math.PI ? a + 2 * Math.PI : a;
        }

        /// <summary>
        /// Shoelace sum over consecutive point pairs, with no term from the last point back to the
        /// first; a positive result means counter-clockwise.
        /// </summary>
        static double Area(Vec2[] loop)
        {
            double a = 0;
            for (int i = 0; i + 1 < loop.Length; i++)
                a += loop[i].X * loop[i + 1].Y - loop[i + 1].X * loop[i].Y;
            return a / 2;
        }

        /// <summary>
        /// Outward normal of a counter-clockwise boundary whose tangent has direction th: the
        /// tangent turned a quarter turn clockwise. For an arc tangent a+pi/2 it gives (cos a, sin
        /// a), so center plus Normal times radius is the arc point with that tangent.
        /// </summary>
        static Vec2 Normal(double th) { return new Vec2(Math.Sin(th), -Math.Cos(th)); }

        /// <summary>
        /// Each piece is lifted independently, so a plain walk starts from the piece with the
        /// smallest lifted Th0 and follows boundary order from there.
        /// </summary>
        static Walk WalkFrom(Shape s, double th0)
        {
            double t = th0;
            // Maps an angle to its offset from t in [0, 2pi); for t = pi/4, the angle 0 lifts to
            // 7pi/4.
            double Lift(double a) { double r = (a - t) % (2 * Math.PI); return r < 0 ? r + 2 * Math.PI : r; }
            Walk w = new Walk();
            int n = s.Pieces.Count, first = -1;
            double from = double.MaxValue;

            bool wrapping = false;
            int wrapAt = -1;
            for (int i = 0; i < n; i++)
            {
                Piece p = s.Pieces[i];
                // When the start angle falls inside an arc, the walk begins with
                // that arc's tail and ends with its head.
                if (p.Arc && Lift(p.Th0) + (p.Th1 - p.Th0) > 2 * Math.PI - 1e-12
                          && Lift(p.Th0) > 1e-12) { wrapping = true; wrapAt = i; }
                double l = Lift(p.Th0);
                if (l < from) { from = l; first = i; }
            }
            if (wrapping)
            {
                Piece head = s.Pieces[wrapAt];
                double l0 = Lift(head.Th0), th1 = head.Th1 - head.Th0;
                w.Start = head.Center + Normal(t) * head.Radius;
                // Tail of the straddling arc, from lifted 0 to where the arc ends past one
                // revolution. Example: l0 = 3pi/2 with a sweep of pi gives a tail from 0 to pi/2
                // and a head from 3pi/2 to 2pi.
                w.Items.Add(new Item { Arc = true, A0 = 0, A1 = l0 + th1 - 2 * Math.PI, Center = head.Center, Radius = head.Radius, Curve = head.Curve });
                for (int j = 1; j < n; j++) Add(w, s.Pieces[(wrapAt + j) % n], Lift);
                w.Items.Add(new Item { Arc = true, A0 = l0, A1 = 2 * Math.PI, Center = head.Center, Radius = head.Radius, Curve = head.Curve });
                return w;
            }
            w.Start = s.Pieces[first].From;
            for (int i = 0; i < n; i++) Add(w, s.Pieces[(first + i) % n], Lift);
            return w;
        }

        /// <summary>
        /// An arc keeps its sweep from its lifted start; a line or chord becomes a zero-width item
        /// carrying its chord vector.
        /// </summary>
        static void Add(Walk w, Piece p, Func<double, double> lift)
        {
            double a0 = lift(p.Th0);
            if (p.Arc)
                w.Items.Add(new Item { Arc = true, A0 = a0, A1 = a0 + (p.Th1 - p.Th0),
                                       Center = p.Center, Radius = p.Radius,
                                       Curve = p.Curve });
            else
                w.Items.Add(new Item { A0 = a0, A1 = a0, Vector = p.To - p.From,
                                       Curve = p.Curve });
        }

        /// <summary>
        /// Builds the blended boundary for weight t, where t = 0 follows shape a and t = 1 follows
        /// shape b. gap receives the largest distance between the two shapes' support points for
        /// the same direction, checked at each break.
        /// </summary>
        public static List<BlendEntity> Blend(Shape a, Shape b, double t,
                                                     bool exact, out double gap)
        {
            double th0 = StartAngle(a, b);
            Walk wa = WalkFrom(a, th0), wb = WalkFrom(b, th0);
            double u = 1 - t, v = t;

            // Break angles are every item bound of both walks plus 0 and 2pi, so within one
            // interval neither walk switches between arc and vertex. Breaks closer than 1e-11 are
            // merged.
            List<double> breaks = new List<double> { 0, 2 * Math.PI };
            foreach (Item it in wa.Items.Concat(wb.Items)) { breaks.Add(it.A0); breaks.Add(it.A1); }
            breaks.Sort();
            List<double> bp = new List<double>();
            foreach (double b2 in breaks)
                if (bp.Count == 0 || b2 - bp[bp.Count - 1] > 1e-11) bp.Add(b2);

            Vec2 pa = wa.Start, pb = wb.Start;
            gap = (pa - pb).Length;

            List<OutPiece> outp = new List<OutPiece>();
            // i and j are cursors into the two walks' items, advanced only by ApplyEdges, so each
            // line item is applied once.
            int i = 0, j = 0;
            bool kink = false;

            for (int k = 0; k + 1 < bp.Count; k++)
            {
                double b0 = bp[k], b1 = bp[k + 1], bm = (b0 + b1) / 2;

                // Every line whose direction has been reached moves its shape's point by its
                // chord. The blended point moves by u times va plus v times vb, emitted as one
                // line piece.
                Vec2 va; int ca; ApplyEdges(wa, ref i, b0, out va, out ca);
                Vec2 vb; int cb; ApplyEdges(wb, ref j, b0, out vb, out cb);
                if (va.Length + vb.Length > 0)
                {
                    Vec2 before = pa * u + pb * v;
                    pa += va; pb += vb;
                    Vec2 after = pa * u + pb * v;
                    // An edge that vanishes in the blend adds no piece; with t = 0, for example,
                    // an edge of shape b alone moves the blended point by zero.
                    if ((after - before).Length > 1e-12)
                        outp.Add(new OutPiece { Kind = ca >= 0 || cb >= 0 ? BlendKind.Curve : BlendKind.Line,
                                                Points = { before, after }, KinkBefore = kink });
                    kink = false;
                }
                gap = Math.Max(gap, (pa - pb).Length);

                Nullable<Item> ia = ArcAt(wa, bm), ib = ArcAt(wb, bm);
                // With both walks at vertices, the blended point stays still while the direction
                // turns, which forms a corner; a turn over 0.2 radians marks the next piece as
                // following a kink.
                if (ia == null && ib == null) { if (b1 - b0 > 0.2) kink = true; continue; }

                // A vertex acts as an arc of radius zero centered on its point, so centers and
                // radii mix linearly. Example: at t = 0.5, an arc of radius 4 against a vertex
                // gives radius 2 around the midpoint of the arc center and the vertex.
                Vec2 ca2 = ia != null ? ia.Value.Center : pa, cb2 = ib != null ? ib.Value.Center : pb;
                double ra = ia != null ? ia.Value.Radius : 0, rb = ib != null ? ib.Value.Radius : 0;
                Vec2 c = ca2 * u + cb2 * v;
                double r = ra * u + rb * v;

                // The blended arc counts as spline output when walk a or walk b lies on, or
                // between two chords of, the same spline segment.
                int incoming = (ia != null ? ia.Value.Curve : InsideCurve(wa, i)) >= 0 ? (ia != null ? ia.Value.Curve : InsideCurve(wa, i)) : -1;
                int outgoing = (ib != null ? ib.Value.Curve : InsideCurve(wb, j)) >= 0 ? (ib != null ? ib.Value.Curve : InsideCurve(wb, j)) : -1;
                bool splinePiece = incoming >= 0 || outgoing >= 0;

                OutPiece op = new OutPiece { Kind = splinePiece ? BlendKind.Curve : BlendKind.Arc, Center = c, Radius = r, KinkBefore = kink };
                kink = false;
                {
                    // Samples the arc at most 5 degrees apart: a quarter turn takes 18 steps and
                    // 19 points.
                    int steps = Math.Max(1, (int)Math.Ceiling((b1 - b0) / (5.0 * Math.PI / 180)));
                    for (int q = 0; q <= steps; q++)
                        op.Points.Add(c + Normal(th0 + b0 + (b1 - b0) * q / steps) * r);
                }
                // A zero radius, for example at t = 0 with shape a at a vertex, draws nothing.
                if (r > 1e-12) outp.Add(op);

                // Each arc's support point moves to the arc's end direction, so the next edge
                // starts there; a vertex point stays where it is.
                if (ia != null) pa = ia.Value.Center + Normal(th0 + b1) * ia.Value.Radius;
                if (ib != null) pb = ib.Value.Center + Normal(th0 + b1) * ib.Value.Radius;
                gap = Math.Max(gap, (pa - pb).Length);
            }
            // A kink still pending after the last interval sits at the loop's closing point, which
            // is the start of the first piece.
            if (outp.Count > 0 & kink) outp[0].KinkBefore = true;

            return Assemble(outp, exact, Math.Max(a.Size, b.Size), closed: true);
        }

        /// <summary>
        /// Runs a full exact blend at t = 0.5 only to read the gap; the entities are discarded.
        /// </summary>
        public static double Gap(Shape a, Shape b)
        {
            double g; Blend(a, b, 0.5, true, out g); return g;
        }

        /// <summary>
        /// The direction both walks start from: the middle of the widest gap
        /// between the direction angles of the pieces of both shapes.
        /// </summary>
        static double StartAngle(Shape a, Shape b)
        {
            // Arcs give both end directions, while lines and chords give their single direction;
            // all are reduced to [0, 2pi) and sorted.
            List<double> pts = a.Pieces.Concat(b.Pieces)
                .SelectMany(p => p.Arc ? new[] { p.Th0, p.Th1 } : new[] { p.Th0 })
                .Select(x => { double m = x % (2 * Math.PI);
                               return m < 0 ? m + 2 * Math.PI : m; })
                .OrderBy(x => x).ToList();
            if (pts.Count == 0) return 0;

            // Largest circular gap.
            double bestGap = -1, bestTh = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                // The last gap wraps from the largest angle to the first plus 2pi, so its midpoint
                // can exceed 2pi; Lift in WalkFrom reduces it. Example: angles 0, pi/2, pi, 3pi/2
                // give equal gaps, and the first strict maximum keeps pi/4.
                double next = i + 1 < pts.Count ? pts[i + 1] : pts[0] + 2 * Math.PI;
                if (next - pts[i] > bestGap)
                {
                    bestGap = next - pts[i];
                    bestTh = (pts[i] + next) / 2;
                }
            }
            return bestTh;
        }

        // Applies every line item that starts by this angle and steps past the
        // arcs that have ended by it; reports the summed displacement and the
        // last curve stretch passed.
        static void ApplyEdges(Walk w, ref int i, double at, out Vec2 sum,
                               out int curve)
        {
            sum = new Vec2(0, 0);
            curve = -1;
            // Relies on the items being in increasing angle order. It stops at the first arc still
            // running past at, or at the first line not yet reached, and leaves i there for the
            // next call.
            while (i < w.Items.Count)
            {
                Item it = w.Items[i];
                if (it.Arc)
                {
                    if (it.A1 <= at + 1e-11) { i++; continue; }
                    break;
                }
                if (it.A0 > at + 1e-11) break;
                sum = sum + it.Vector;
                if (it.Curve >= 0) curve = it.Curve;
                i++;
            }
        }

        /// <summary>
        /// Linear scan for the first arc item that strictly contains the angle; returns null when
        /// the walk is at a vertex there.
        /// </summary>
        static Nullable<Item> ArcAt(Walk w, double angle)
        {
            foreach (Item it in w.Items)
                if (it.Arc && it.A0 < angle && it.A1 > angle) return it;
            return null;
        }

        /// <summary>The curve stretch the walk is inside of at this item, or -1.</summary>
        static int InsideCurve(Walk w, int next)
        {
            // next is the first item not yet applied, so items next-1 and next are the chords on
            // either side of the current vertex.
            if (next <= 0 || next >= w.Items.Count) return -1;
            Item it = w.Items[next - 1], o = w.Items[next];
            if (it.Curve < 0 || it.Curve != o.Curve) return -1;
            return it.Curve;
        }

        /// <summary>
        /// One raw output piece of Blend before merging: a line's two points, or sampled arc points
        /// with the arc's center and radius.
        /// </summary>
        internal sealed class OutPiece
        {
            public BlendKind Kind;
            public List<Vec2> Points = new List<Vec2>();
            public Vec2 Center; public double Radius;
            /// <summary>
            /// Set when a corner precedes this piece; AssembleRaw never merges across it.
            /// </summary>
            public bool KinkBefore;
        }

        /// <summary>
        /// Curve fitting tolerance: a share of the size, at least 0.002.
        /// </summary>
        internal static double FitTol(double size)
        {
            return Math.Max(0.002, FitShare * size);
        }

        /// <summary>
        /// Mutable share used by FitTol. With this value, size 10 gives 0.02, and size 0.5 falls
        /// back to 0.002.
        /// </summary>
        internal static double FitShare = 0.002;

        internal static List<BlendEntity> Assemble(List<OutPiece> pieces, bool exact,
                                                   double size, bool closed)
        {
            return Chain(AssembleRaw(pieces, exact, size, closed), closed, size);
        }

        /// <summary>
        /// Joins the assembled entities end to end: degenerate pieces are
        /// dropped, and nearly coincident ends are snapped together.
        /// </summary>
        static List<BlendEntity> Chain(List<BlendEntity> list, bool closed, double size)
        {
            // A Line holds its two endpoints; an OPEN Curve its ordered points.
            // A CLOSED Curve holds its points WITHOUT a repeated first one, so
            // it must stand alone, joined to nothing.
            Func<BlendEntity, Vec2> farEnd = e => e.Points[e.Points.Length - 1];
            Func<BlendEntity, Vec2> nearEnd = e => e.Points[0];
            // Circles and closed curves have no ends to join, so they pass through unchanged.
            Func<BlendEntity, bool> endsAtPoint = e => e.Kind != BlendKind.Circle
                && !(e.Kind == BlendKind.Curve && e.Closed)
                && e.Points != null && e.Points.Length >= 2;
            Func<BlendEntity, double> spanLength = e =>
            {
                double l = 0;
                for (int k = 1; k < e.Points.Length; k++) l += (e.Points[k] - e.Points[k - 1]).Length;
                return e.Kind == BlendKind.Arc ? Math.Max(l, 0) : l;
            };

            // Points arrays are edited in place, so snapping also changes the entities in list.
            List<BlendEntity> stitched = new List<BlendEntity>();
            foreach (BlendEntity cur in list)
            {
                if (!endsAtPoint(cur))
                {
                    stitched.Add(cur);
                    continue;
                }

                // A degenerate piece is dropped; its end becomes the end of the
                // previous piece.
                if (spanLength(cur) < 1e-7 * size
                    && !(cur.Kind == BlendKind.Arc && (farEnd(cur) - nearEnd(cur)).Length >= 1e-7 * size))
                {
                    if (stitched.Count > 0 && endsAtPoint(stitched[stitched.Count - 1]))
                        stitched[stitched.Count - 1].Points[stitched[stitched.Count - 1].Points.Length - 1] = farEnd(cur);
                    continue;
                }

                // A start within 1e-6 of size from the previous end is set exactly equal to it; at
                // size 100 that is 1e-4, while pieces under 1e-5 were dropped above.
                if (stitched.Count > 0 && endsAtPoint(stitched[stitched.Count - 1]))
                    if ((nearEnd(cur) - farEnd(stitched[stitched.Count - 1])).Length < 1e-6 * size)
                        cur.Points[0] = farEnd(stitched[stitched.Count - 1]);
                stitched.Add(cur);
            }

            // For a closed result, the last end is snapped onto the first start to close the loop.
            if (closed && stitched.Count > 1 && endsAtPoint(stitched[0]) && endsAtPoint(stitched[stitched.Count - 1]))
                if ((nearEnd(stitched[0]) - farEnd(stitched[stitched.Count - 1])).Length < 1e-6 * size)
                    stitched[stitched.Count - 1].Points[stitched[stitched.Count - 1].Points.Length - 1] = nearEnd(stitched[0]);
            return stitched;
        }

        static List<BlendEntity> AssembleRaw(List<OutPiece> pieces, bool exact,
                                             double size, bool closed)
        {
            List<BlendEntity> list = new List<BlendEntity>();
            if (pieces.Count == 0) return list;
            double tol = 1e-9 * size;

            // cur extends prev's run unless a kink or a change of kind lies between them. Curves
            // always extend; arcs extend when center and radius match within 1e-7 of size; lines
            // extend when both chords point the same way (cross product near zero, dot product
            // positive).
            Func<OutPiece, OutPiece, bool> continues = (prev, cur) =>
            {
                if (cur.KinkBefore) return false;
                if (cur.Kind != prev.Kind) return false;
                if (cur.Kind == BlendKind.Curve) return true;
                if (cur.Kind == BlendKind.Arc)
                    return (cur.Center - prev.Center).Length <= 1e-7 * size
                        && Math.Abs(cur.Radius - prev.Radius) <= 1e-7 * size;
                Vec2 d0 = prev.Points[prev.Points.Count - 1] - prev.Points[0];
                Vec2 d1 = cur.Points[cur.Points.Count - 1] - cur.Points[0];
                return Math.Abs(d0.X * d1.Y - d0.Y * d1.X) <= 1e-9 * d0.Length * d1.Length + tol * tol
                    && d0.X * d1.X + d0.Y * d1.Y > 0;
            };

            // Without exact output every piece is fitted as a curve.
            if (!exact) foreach (OutPiece o in pieces) o.Kind = BlendKind.Curve;

            int start = 0;
            // For a closed loop, merging starts at the first piece that does not continue from its
            // cyclic predecessor, so a run crossing the end of the list stays one entity.
            if (closed)
            {
                start = -1;
                for (int k = 0; k < pieces.Count && start < 0; k++)
                    if (!continues(pieces[(k - 1 + pieces.Count) % pieces.Count], pieces[k])) start = k;
            }
            // With no break anywhere, the whole loop is a single run, emitted as one circle or one
            // closed fitted curve.
            if (start < 0)
            {
                if (pieces[0].Kind == BlendKind.Arc)
                {
                    list.Add(new BlendEntity { Kind = BlendKind.Circle, Center = pieces[0].Center, Radius = pieces[0].Radius });
                }
                else
                {
                    List<Vec2> all = new List<Vec2>();
                    // Each later piece's first point repeats the previous piece's last point and
                    // is skipped; the final point repeats the very first and is removed, since a
                    // closed curve stores no repeated point.
                    foreach (OutPiece o in pieces) all.AddRange(all.Count == 0 ? o.Points : o.Points.Skip(1));
                    all.RemoveAt(all.Count - 1);
                    list.Add(new BlendEntity { Kind = BlendKind.Curve, Closed = true, Points = BlendFit.Fit(all.ToArray(), true, FitTol(size), 150) });
                }
                return list;
            }

            int n = pieces.Count;
            int k2 = 0;
            while (k2 < n)
            {
                OutPiece piece = pieces[(start + k2) % n];
                // A piece with fewer than two points carries nothing and is passed over.
                if (piece.Points.Count < 2) { k2++; continue; }

                if (piece.Kind == BlendKind.Line)
                {
                    Vec2 a = piece.Points[0], d = piece.Points[piece.Points.Count - 1];
                    k2++;
                    while (k2 < n && continues(pieces[(start + k2 - 1) % n], pieces[(start + k2) % n]))
                    {
                        OutPiece o = pieces[(start + k2) % n];
                        d = o.Points[o.Points.Count - 1];
                        k2++;
                    }
                    // A run of collinear, same-way lines becomes one line from the first start to
                    // the last end.
                    list.Add(new BlendEntity { Kind = BlendKind.Line, Points = new[] { a, d } });
                }
                else if (piece.Kind == BlendKind.Arc)
                {
                    Vec2 a = piece.Points[0], d = piece.Points[piece.Points.Count - 1];
                    // Turn angles add up over the run, so a run that completes a full revolution
                    // becomes a circle rather than an arc with equal ends.
                    double sweep = Turned(piece);
                    k2++;
                    while (k2 < n && continues(pieces[(start + k2 - 1) % n], pieces[(start + k2) % n]))
                    {
                        OutPiece o = pieces[(start + k2) % n];
                        d = o.Points[o.Points.Count - 1];
                        sweep += Turned(o);
                        k2++;
                    }
                    if (sweep > 2 * Math.PI - 1e-6)
                        list.Add(new BlendEntity { Kind = BlendKind.Circle, Center = piece.Center, Radius = piece.Radius });
                    else
                        list.Add(new BlendEntity { Kind = BlendKind.Arc, Points = new[] { a, d }, Center = piece.Center, Radius = piece.Radius, Ccw = true });
                }
                else
                {
                    List<Vec2> all = new List<Vec2>(piece.Points);
                    k2++;
                    while (k2 < n && continues(pieces[(start + k2 - 1) % n], pieces[(start + k2) % n]))
                    {
                        all.AddRange(pieces[(start + k2) % n].Points.Skip(1));
                        k2++;
                    }
                    // A curve run joins its sampled points, skipping each shared joint, and is
                    // fitted as an open curve within FitTol.
                    list.Add(new BlendEntity { Kind = BlendKind.Curve, Points = BlendFit.Fit(all.ToArray(), false, FitTol(size), 150) });
                }
            }
            return list;
        }

        /// <summary>
        /// Total angle swept around Center by the sampled points. Each sampled step of at most 5
        /// degrees stays inside Wrap's range, so sweeps beyond pi add up correctly; for example, 18
        /// steps of 5 degrees sum to pi/2.
        /// </summary>
        static double Turned(OutPiece p)
        {
            double sum = 0;
            for (int q = 1; q < p.Points.Count; q++)
                sum += Wrap(Math.Atan2(p.Points[q].Y - p.Center.Y, p.Points[q].X - p.Center.X)
                            - Math.Atan2(p.Points[q - 1].Y - p.Center.Y, p.Points[q - 1].X - p.Center.X));
            return sum;
        }
    }
}
