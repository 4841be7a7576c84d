using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A run of surfaces laid end to end, presented as one wide sheet for the
    /// UV mapping to be applied across.
    ///
    /// Each piece keeps its own parameterisation. The sheet is glued from
    /// sampled boundary polylines, and each piece gets 257-entry tables that
    /// turn its parameters into millimetres along and across the sheet.
    /// </summary>
    public sealed class UvChain
    {
        /// <summary>
        /// Whether the chain closes on itself. An open chain is a strip; a
        /// closed one is a ring, and coordinates along it wrap.
        /// </summary>
        public bool Closed { get; private set; }

        /// <summary>Millimetres along the chain, from its start to the end of the last piece.</summary>
        public double Length { get; private set; }

        /// <summary>
        /// Sheet x minus XStart is millimetres along the chain; XStart puts the
        /// middle of the chain at zero.
        /// </summary>
        public double XStart { get; private set; }

        /// <summary>Sheet y minus YShift is millimetres across the chain; the middle
        /// of the width at the middle of the chain sits at zero.</summary>
        public double YShift { get; private set; }

        /// <summary>Millimetres across the chain at its middle, from the side at
        /// t = 0 to the side at t = 1.</summary>
        public double Width { get; private set; }

        public List<Piece> Pieces { get; } = new List<Piece>();

        /// <summary>
        /// Lay the pieces end to end along whichever chain they imply. Every
        /// piece yields four boundary polylines, sixty-five points apiece, and
        /// two pieces are joined where a side of one coincides with a side of
        /// the other.
        /// </summary>
        public static UvChain Build(IList<NurbsSurface> surfaces, double tol, out string why)
        {
            why = null;
            int count = surfaces.Count;
            if (count < 2) { why = "one face"; return null; }
            if (surfaces.Any(s => s == null)) { why = "a face has no B-spline description"; return null; }

            // The boundary polylines.
            Vec3[,][] side = new Vec3[count, 4][];
            double[,] sideLen = new double[count, 4];
            for (int f = 0; f < count; f++)
                for (int k = 0; k < 4; k++)
                {
                    // Sides 0 and 1 run along v at u = 0 and u = 1, and sides 2 and 3 along u at v
                    // = 0 and v = 1, so k ^ 1 is always the opposite side.
                    side[f, k] = Side(surfaces[f], k, 64);
                    sideLen[f, k] = PolyLength(side[f, k]);
                }

            // (i, k, j, l): piece i's side k is piece j's side l.
            var links = new List<(int, int, int, int)>();
            for (int i = 0; i < count; i++)
                for (int j = i + 1; j < count; j++)
                    for (int k = 0; k < 4; k++)
                        for (int l = 0; l < 4; l++)
                        {
                            // The widening scales with the longer of the two sides, e.g. tol 0.01
                            // and a 500-long side give 0.01 + 0.05 = 0.06.
                            double span = Math.Max(sideLen[i, k], sideLen[j, l]);
                            // A side under 20·tol has collapsed to a point, and
                            // would nest inside whatever side it meets.
                            if (sideLen[i, k] < 20 * tol || sideLen[j, l] < 20 * tol) continue;
                            // Edges that are really one continuous curve in the
                            // model meet to within the kernel's resolution, so
                            // widen by a hundredth of a percent of the edge.
                            double t = tol + 0.0001 * span;

                            if (Coincide(side[i, k], side[j, l], t)) links.Add((i, k, j, l));
                        }

            // Each face's joins seen from its own side: (its side, neighbour, neighbour's side).
            var into = Enumerable.Range(0, count).Select(_ => new List<(int k, int other, int otherSide)>()).ToList();
            foreach (var (i, k, j, l) in links)
            {
                into[i].Add((k, j, l));
                into[j].Add((l, i, k));
            }

            // A face with no join, a branch, or a face joined on two sides that
            // are not opposite cannot be part of a chain.
            for (int f = 0; f < count; f++)
            {
                if (into[f].Count == 0)
                {
                    why = $"face {f + 1} shares no whole side with another (the faces must continue each other)";
                    return null;
                }
                if (into[f].Count > 2)
                {
                    why = $"face {f + 1} meets {into[f].Count} faces (a chain has at most two neighbours per face)";
                    return null;
                }
                // Opposite sides differ only in their lowest bit, so 0/1 and 2/3 pass and any
                // other pair is a corner.
                if (into[f].Count == 2 && (into[f][0].k ^ 1) != into[f][1].k)
                {
                    why = $"face {f + 1} meets its neighbours on sides that are not opposite (the chain turns a corner)";
                    return null;
                }
            }

            // Where the chain starts: a piece with only one neighbour, or — if it
            // is a closed ring — the first piece, taking its neighbours in order.
            int start = Enumerable.Range(0, count).FirstOrDefault(f => into[f].Count == 1);
            // No face with a single neighbour means FirstOrDefault gave 0 and every face has two,
            // which is a ring.
            bool wouldClose = into[start].Count == 2;
            var order = new List<(int, int)>();
            int at = start;
            // On a ring, enter the first face by its second join so the walk leaves by the first;
            // on a strip, by the side opposite its only join.
            int arriveSide = wouldClose ? into[start][1].k : into[start][0].k ^ 1;
            var walked = new HashSet<int>();
            while (true)
            {
                order.Add((at, arriveSide));
                walked.Add(at);
                int endSide = arriveSide ^ 1;
                // Leave each piece by the side opposite the one it was entered by.
                var want = into[at].Where(e => e.k == endSide).ToList();
                // Only a strip's far end has nothing on its exit side.
                if (want.Count == 0) break;
                var (gk, nf, nk) = want[0];
                if (walked.Contains(nf))
                {
                    if (nf == start && wouldClose) break;
                    // A loop the chain cannot enter twice is not a chain.
                    why = "the faces meet in a loop that is not a chain";
                    return null;
                }
                at = nf; arriveSide = nk;
            }
            // Fewer faces walked than given means a separate group, or a ring beside the strip.
            if (order.Count != count)
            {
                why = $"the faces form more than one piece ({order.Count} of {count} in a row)";
                return null;
            }

            var chain = new UvChain() { Closed = wouldClose };
            double x = 0;
            Piece prev = null;
            foreach (var (f, arrived) in order)
            {
                // Entering by side 2 or 3 means v runs along the chain; entering by side 1 or 3
                // means along runs backwards.
                var p = new Piece { S = surfaces[f], Face = f, Swap = arrived >= 2, FlipAlong = (arrived & 1) == 1 };
                // Turn the across direction round where that brings this
                // piece's first corner nearer the previous piece's end.
                if (prev != null)
                {
                    Vec3 probe = p.At(0, 0);
                    if ((probe - prev.At(1, 0)).Length > (probe - prev.At(1, 1)).Length)
                        p.FlipAcross = true;
                }
                Tables(p);
                p.X0 = x;
                // The last table entry is the piece's full length along its middle, in
                // millimetres.
                x += p.AlongLen[Res];
                p.X1 = x;
                chain.Pieces.Add(p);
                prev = p;
            }

            // A CLOSED chain must actually close: where the last piece meets the
            // first, their across directions must agree.
            if (wouldClose)
            {
                var last = chain.Pieces[count - 1];
                var first = chain.Pieces[0];
                if ((last.At(1, 0) - first.At(0, 0)).Length >
                    (last.At(1, 0) - first.At(0, 1)).Length)
                {
                    why = "the faces close into a twisted ring (a Möbius strip)";
                    return null;
                }
            }

            chain.Length = x;
            // Sheet x of 0 is then half-way along, e.g. a 300 mm chain spans −150 to 150.
            chain.XStart = -x / 2;    // centred — see XStart
            // Half-way along the chain, in whichever piece holds it.
            var mid = chain.Pieces.First(p => p.X1 >= x / 2);
            // Turns the half-way distance into this piece's local s so the width is measured where
            // the centre sits.
            double r = Interp(mid.AlongLen, mid.AlongS, x / 2 - mid.X0);
            // The centre of the way across.
            chain.YShift = -(mid.Y(r, 0) + mid.Y(r, 1)) / 2;
            // The width across at the same place; the shift cancels out.
            chain.Width = mid.Y(r, 1) - mid.Y(r, 0);
            return chain;
        }

        /// <summary>
        /// The point on the chain at sheet millimetres mm, or null outside an open strip or off the
        /// width; piece is −1 when null.
        /// </summary>
        public Vec3? Point(Vec2 mm, out int piece)
        {
            piece = -1;
            double u = mm.X - XStart;
            if (Closed)
            {
                // A ring wraps, so any x maps somewhere; C# % keeps the sign, hence the correction
                // for negatives.
                u %= Length;
                if (u < 0) u += Length;
            }
            else if (u < -1e-6 || u > Length + 1e-6)
                return null;

            int i = 0;
            while (i < Pieces.Count - 1 && u > Pieces[i].X1) i++;
            var p = Pieces[i];
            double along = Interp(p.AlongLen, p.AlongS, Math.Max(0, Math.Min(p.X1 - p.X0, u - p.X0)));

            double y = mm.Y - YShift;
            var ys = t_ys ?? (t_ys = new double[Res + 1]);
            for (int j = 0; j <= Res; j++)
                ys[j] = (1 - along) * p.StartY[j] + along * p.EndY[j];
            if (y < ys[0] - 1e-6 || y > ys[Res] + 1e-6) return null;

            double t = Interp(ys, p.SideT, y);
            piece = i;   // the piece this point is read from
            return p.At(along, t);
        }

        /// <summary>
        /// The sheet position of a point in space, taken on the piece whose
        /// surface lies nearest it. <paramref name="distance"/> is how far that
        /// surface is from <paramref name="q"/>.
        /// </summary>
        public Vec2 Forward(Vec3 q, out int piece, out double distance)
        {
            piece = 0; distance = double.MaxValue;
            double s = 0, t = 0;
            for (int i = 0; i < Pieces.Count; i++)
            {
                var p = Pieces[i];
                p.S.Project(q, out double a, out double b);
                double e = (p.S.Point(a, b) - q).Length;
                // A tiny margin keeps the earlier piece when two are equally near, as along a
                // shared side.
                if (e < distance - 1e-12)
                { distance = e; piece = i; p.Local(a, b, out s, out t); }
            }
            return MappingOf(piece, s, t);
        }

        /// <summary>
        /// The sheet millimetres of a piece's local (s, t).
        /// </summary>
        public Vec2 MappingOf(int piece, double s, double t)
        {
            var p = Pieces[piece];
            return new Vec2(XStart + p.X0 + Interp(p.AlongS, p.AlongLen, s), YShift + p.Y(s, t));
        }

        // One piece is a quadrilateral in (along, across). Each gets tables from
        // its local parameters to millimetres along its middle and along its two
        // ends, and back.
        const int Res = 256;
        /// <summary>
        /// ThreadStatic so parallel calls to Point never share the column.
        /// </summary>
        [ThreadStatic] static double[] t_ys;    // Point()'s scratch column, reused not re-allocated per point
        static void Tables(Piece p)
        {
            p.AlongS = new double[Res + 1]; p.AlongLen = new double[Res + 1];
            p.SideT = new double[Res + 1];
            p.StartY = new double[Res + 1]; p.EndY = new double[Res + 1];

            Vec3 mid = default, a = default, b = default;
            for (int i = 0; i <= Res; i++)
            {
                // Evenly spaced in the piece's own parameters; lengths are
                // summed in millimetres.
                double q = (double)i / Res;
                p.AlongS[i] = q; p.SideT[i] = q;
                Vec3 m = p.At(q, 0.5), A = p.At(0, q), B = p.At(1, q);
                if (i > 0)
                {
                    // Surface points are in metres; times 1000 gives millimetres.
                    p.AlongLen[i] = p.AlongLen[i - 1] + (m - mid).Length * 1000;
                    p.StartY[i] = p.StartY[i - 1] + (A - a).Length * 1000;
                    p.EndY[i] = p.EndY[i - 1] + (B - b).Length * 1000;
                }
                mid = m; a = A; b = B;
            }
            // Reverse lookups need strictly rising tables, so a collapsed side is stretched to a
            // tiny ramp.
            Spread(p.AlongLen);
            Spread(p.StartY);
            Spread(p.EndY);
        }

        // A side that has collapsed to a point has no length at all. Left as all
        // zeros, its table could not be read backwards.
        static void Spread(double[] len)
        {
            int last = len.Length - 1;
            // Any real length leaves the table as measured.
            if (len[last] > 1e-9) return;
            for (int i = 0; i <= last; i++) len[i] = 1e-9 * i / last;
        }

        static Vec3[] Side(NurbsSurface s, int k, int n)
        {
            var p = new Vec3[n + 1];
            for (int i = 0; i <= n; i++)
            {
                double t = (double)i / n;
                p[i] = k switch { 0 => s.PointAt01(0, t), 1 => s.PointAt01(1, t), 2 => s.PointAt01(t, 0), _ => s.PointAt01(t, 1) };
            }
            return p;
        }

        static double PolyLength(Vec3[] p)
        {
            double d = 0;
            for (int i = 1; i < p.Length; i++) d += (p[i] - p[i - 1]).Length;
            return d;
        }

        // The ends meet, and every point lies within tol of the other polyline
        // in either direction. Direction must not matter: which way round a
        // surface stores its boundary says nothing about whether two faces continue.
        static bool Coincide(Vec3[] a, Vec3[] b, double tol)
        {
            Vec3 aFirst = a[0], aLast = a[a.Length - 1], bFirst = b[0], bLast = b[b.Length - 1];
            bool endsNear = (aFirst - bFirst).Length < tol && (aLast - bLast).Length < tol;
            bool endsSwapped = (aFirst - bLast).Length < tol && (aLast - bFirst).Length < tol;
            // Only the shared ends are compared first; the full two-way distance check runs just
            // for candidates.
            if (!endsNear && !endsSwapped) return false;    // cheap reject
            return a.All(p => DistanceToPolyline(p, b) < tol) && b.All(p => DistanceToPolyline(p, a) < tol);
        }

        static double DistanceToPolyline(Vec3 p, Vec3[] poly)
        {
            double best = double.MaxValue;
            for (int i = 1; i < poly.Length; i++)
            {
                Vec3 d = poly[i] - poly[i - 1];
                double dd = d.Dot(d);
                // A segment of zero length is measured from its first point.
                double t = dd < 1e-30 ? 0 : Math.Max(0, Math.Min(1, (p - poly[i - 1]).Dot(d) / dd));
                best = Math.Min(best, (p - (poly[i - 1] + d * t)).Length);
            }
            return best;
        }

        // Piecewise-linear table lookup, clamped at both ends.
        internal static double Interp(double[] xs, double[] ys, double x)
        {
            if (x <= xs[0]) return ys[0];
            if (x >= xs[xs.Length - 1]) return ys[xs.Length - 1];
            int lo = 0, hi = xs.Length - 1;
            // Binary search needs xs ascending; it ends with xs[lo] ≤ x < xs[hi].
            while (hi - lo > 1) { int m = (lo + hi) / 2; if (xs[m] <= x) lo = m; else hi = m; }
            double d = xs[hi] - xs[lo];
            // Equal neighbouring entries give the lower one's value instead of dividing by zero.
            double f = d < 1e-15 ? 0 : (x - xs[lo]) / d;
            return ys[lo] + (ys[hi] - ys[lo]) * f;
        }

        /// <summary>One surface within the chain, as the mapping sees it.</summary>
        public sealed class Piece
        {
            public NurbsSurface S;
            public int Face;             // index into the input surfaces
            public bool Swap;            // the surface's v runs along the chain
            public bool FlipAlong;
            public bool FlipAcross;
            public double X0, X1;        // chain millimetres this piece occupies (before centring)

            // All indexed by local parameter in [0,1], after the flips above.
            // Filled by UvChain.Tables.
            internal double[] AlongS;     // local s
            internal double[] AlongLen;   // millimetres along the middle at s
            internal double[] SideT;      // local t
            internal double[] StartY, EndY;   // millimetres across at s = 0 and s = 1

            // Surface parameters (a, b) of a local (s, t).
            public void Params(double s, double t, out double a, out double b)
            {
                // The flips undo what Local applies, so Params and Local are inverses.
                if (FlipAlong) s = 1 - s;
                if (FlipAcross) t = 1 - t;
                double along = Swap ? t : s;
                double across = Swap ? s : t;
                a = S.UMin + (S.UMax - S.UMin) * along;
                b = S.VMin + (S.VMax - S.VMin) * across;
            }

            // Local (s, t) of surface parameters (a, b).
            public void Local(double a, double b, out double s, out double t)
            {
                // The floor on the span stops division by zero on a surface with no parameter
                // range.
                double along = (a - S.UMin) / Math.Max(1e-300, S.UMax - S.UMin);
                double across = (b - S.VMin) / Math.Max(1e-300, S.VMax - S.VMin);
                s = Swap ? across : along;
                t = Swap ? along : across;
                if (FlipAlong) s = 1 - s;
                if (FlipAcross) t = 1 - t;
            }

            public Vec3 At(double s, double t)
            {
                Params(s, t, out double a, out double b);
                return S.Point(a, b);
            }

            // Millimetres across at local t, blended between the two ends by s.
            public double Y(double s, double t) { return (1 - s) * Interp(SideT, StartY, t) + s * Interp(SideT, EndY, t); }
        }
    }
}
