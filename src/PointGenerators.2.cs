using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The curves of every enabled generator that has them: the pieces drawn into the target sketch.
    /// Each piece carries its points, whether it is closed and whether it is filled by the non-zero rule.
    /// With corner splitting on, a curve is broken at each sharp turn so the drawn splines keep their corners.
    /// </summary>
    public static class PointGenerators
    {
        /// <summary>
        /// Hard cap on the points gathered by Points; reaching it stops collection and adds a note,
        /// so later generators contribute nothing.
        /// </summary>
        public const int MaxPoints = 200000;

        /// <summary>
        /// Only enabled generators with curves are drawn; a points-only generator adds a note
        /// instead. An empty result is returned untouched, with no step computed.
        /// </summary>
        public static List<Piece2D> SketchPieces(IList<PointGenerator> generators, CreaseFrame f, bool splitCorners = true)
        {
            var pieces = new List<Piece2D>(); // raw splines, tessellated once all their points are in
            foreach (var g in generators.Where(g => g.Enabled))
            {
                if (!g.HasCurves) { f.Notes.Add(g.Name + ": points only — not drawn as curves"); continue; }
                // Corner splitting also wraps curves into the period; without splitting the raw
                // curves are used unwrapped.
                foreach (var c in splitCorners ? Curves(g, f) : g.Curves(f).ToList())
                {
                    var raw = c.Item1;
                    bool closed = c.Item2;
                    if (splitCorners)
                        foreach (var piece in SplitAtCorners(raw, closed, 35.0))
                            pieces.Add(new Piece2D { Points = piece.Points, Closed = piece.Closed, NonZero = g is GenText });
                    else
                        pieces.Add(new Piece2D { Points = raw, Closed = closed && raw.Length >= 3, NonZero = g is GenText });
                }
            }
            if (pieces.Count == 0) return pieces;

            // ONE step from the whole drawing, so every curve is tessellated at the same resolution
            double span = Math.Max(pieces.SelectMany(p => p.Points).Max(p => p.X) - pieces.SelectMany(p => p.Points).Min(p => p.X),
                                   pieces.SelectMany(p => p.Points).Max(p => p.Y) - pieces.SelectMany(p => p.Points).Min(p => p.Y));
            // The step is a 300th of the larger drawing extent, clamped to 0.05..1.0; a 60-wide
            // drawing gives 0.2, a 600-wide one gives 1.0.
            double maxStep = Math.Max(0.05, Math.Min(1.0, span / 300.0));
            return pieces.Select(p => new Piece2D { Closed = p.Closed, NonZero = p.NonZero, Points = Pattern2D.Subdivide(p.Points, p.Closed, maxStep) }).ToList();
        }

        /// <summary>Break a curve's points into sketch pieces at any turn sharper than <paramref name="degrees"/>.
        /// Each piece runs from one corner point to the next; an open curve also keeps its two ends.
        /// A curve without such corners comes back whole.</summary>
        public static List<Piece2D> SplitAtCorners(Vec2[] raw, bool closed, double degrees)
        {
            var pieces = new List<Piece2D>();
            // Polyline length of the raw points, used only to scale the duplicate tolerance; 100
            // long gives eps 0.05.
            double span = 0; for (int i = 1; i < raw.Length; i++) span += (raw[i] - raw[i - 1]).Length;
            double eps = Math.Max(1e-6, span / 2000.0); // a 2000th of the path length, never below 1e-6
            // Drop near-duplicate points before taking angles: a tiny step gives a meaningless direction
            var pts = new List<Vec2>();
            // Each point is compared with the last kept point, not the last raw one, so a run of
            // tiny steps cannot creep past eps.
            foreach (var p in raw) if (pts.Count == 0 || (p - pts[pts.Count - 1]).Length > eps) pts.Add(p);
            // A closed curve that repeats its start at the end loses the copy, which would
            // otherwise give a zero-length edge and a false corner there.
            if (closed && pts.Count > 2 && (pts[0] - pts[pts.Count - 1]).Length <= eps) pts.RemoveAt(pts.Count - 1);
            // Fewer than two distinct points gives no piece at all.
            int n = pts.Count; if (n < 2) return pieces;
            double limit = degrees * Math.PI / 180.0;
            var corners = Enumerable.Range(0, n).Where(i =>
            {
                if (!closed && (i == 0 || i == n - 1)) return false;
                // Indices wrap both ways so a closed curve's first and last points get real
                // neighbours; open ends were excluded just above.
                Vec2 a = pts[((i - 1) % n + n) % n], b = pts[i], c = pts[(i + 1) % n];
                Vec2 u = b - a, v = c - b;
                // Signed turn angle from atan2(cross, dot), in -π..π; only its size is compared,
                // so left and right turns count alike.
                return Math.Abs(Math.Atan2(u.X * v.Y - u.Y * v.X, u.X * v.X + u.Y * v.Y)) > limit;
            }).ToList();
            // With no corners the curve is returned whole, and is closed only if it was closed
            // with three or more points.
            if (corners.Count == 0) { pieces.Add(new Piece2D { Closed = closed && n >= 3, Points = pts.ToArray() }); return pieces; }

            // An open curve keeps both ends and meets its corners. A closed one runs from corner
            // to corner, wrapping around past its start.
            if (!closed)
            {
                // Each piece spans from the previous break to the next corner inclusive, so
                // neighbours share the corner point; the final end closes the last piece.
                int s = 0; foreach (int c in corners.Concat(new[] { n - 1 }))
                { if (c > s) pieces.Add(new Piece2D { Points = pts.Skip(s).Take(c - s + 1).ToArray() }); s = c; }
                return pieces;
            }
            for (int q = 0; q < corners.Count; q++)
            {
                // The last corner pairs with the first, so the walk wraps through index zero. With
                // a single corner, start and end are equal and the piece runs the whole loop.
                int i = corners[q], e = corners[(q + 1) % corners.Count];
                var part = new List<Vec2>(); int k = i;
                // Count above one lets a lone corner go round before stopping; the n+1 bound ends
                // the loop if the end is never met.
                while (true) { part.Add(pts[k]); if ((k == e && part.Count > 1) || part.Count > n + 1) break; k = (k + 1) % n; }
                if (part.Count >= 2) pieces.Add(new Piece2D { Points = part.ToArray() }); // vertex-to-vertex
            }
            return pieces;
        }

        /// <summary>Every generator's points, in order, capped. Returns (point, generator index).</summary>
        public static List<(GenPoint P, int Gen)> Points(IList<PointGenerator> generators, CreaseFrame f)
        {
            var all = new List<(GenPoint, int)>();
            for (int gi = 0; gi < generators.Count; gi++)
            {
                var g = generators[gi];
                if (!g.Enabled) continue;
                foreach (var p in g.Points(f))
                {
                    var q = p;
                    // With a period, X wraps into [PeriodStart, PeriodStart+Period) while Y stays;
                    // start 0 and period 10 send X −3 to 7.
                    if (f.Period > 0) q.P = new Vec2(f.PeriodStart + Mod(p.P.X - f.PeriodStart, f.Period), p.P.Y);
                    all.Add((q, gi));
                    // The cap is checked after adding, so the result holds exactly MaxPoints
                    // points.
                    if (all.Count >= MaxPoints) { f.Notes.Add("more than " + MaxPoints.ToString("N0") + " points: stopped (raise the spacings)"); return all; }
                }
            }
            return all;
        }

        /// <summary>A generator's curves, wrapped into the period when the frame is periodic —
        /// the same wrap the points get.</summary>
        public static List<(Vec2[], bool)> Curves(PointGenerator gen, CreaseFrame f)
        {
            var raw = gen.Curves(f).ToList();
            // A period of zero or less means no wrapping. Wrapping may turn one curve into
            // several.
            return f.Period <= 0 ? raw
                : raw.SelectMany(c => CreaseGenerator.Wrap(c.Item1, c.Item2, f.PeriodStart, f.Period)).ToList();
        }

        /// <summary>
        /// Floored modulo, so the result is never negative for a positive m, unlike the % operator:
        /// Mod(−3, 10) is 7.
        /// </summary>
        static double Mod(double x, double m) { return x - m * Math.Floor(x / m); }
    }
}
