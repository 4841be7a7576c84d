using System;
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Drafted tool bodies: an outline swept along a pull direction at a draft angle and
    /// cut off by two planes across the pull, described by its two end loops.
    /// </summary>
    public static class DraftTool
    {
        /// <summary>
        /// Written only when a side reverses at an end, describing that side for diagnosis; earlier
        /// text remains after later successful builds.
        /// </summary>
        internal static string LastFlip;

        public sealed class Loops
        {
            public Vec3[] Bottom, Top;      // the two ends of the tool; the same number of points, point for point
            public Vec3 Normal;             // the normal of the ends' plane, on the pull's side
            public double BottomArea, TopArea, Height;
        }

        /// <summary>
        /// Builds the two end loops of the tool swept from the outline along the pull at the
        /// draft angle, reaching <paramref name="above"/> and <paramref name="below"/> beyond
        /// the outline. Returns null, with the reason in <paramref name="why"/>, when no tool
        /// can be built.
        /// </summary>
        public static Loops Build(Vec3[] at, Vec3 pull, double draftDeg, bool widens, double above, double below, out string why)
        {
            why = null;
            // Repeated points, and closing points that repeat the first, are dropped.
            var clean = new List<Vec3>(at.Length);
            foreach (var p in at)
            {
                if (clean.Count > 0 && (p - clean[clean.Count - 1]).Length <= 1e-6)
                    continue;
                clean.Add(p);
            }
            // Keeps at least three points while dropping closing duplicates.
            while (clean.Count > 3 && (clean[0] - clean[clean.Count - 1]).Length <= 1e-6)
                clean.RemoveAt(clean.Count - 1);
            if (clean.Count != at.Length)
                at = clean.ToArray();
            if (at.Length < 3)
            {
                why = "its outline has fewer than three points";
                return null;
            }
            var pd = pull.Normalized();

            // Densifying only with a draft keeps undrafted outlines point for point as given.
            if (draftDeg > 0.0) at = Dense(at, pd);

            int n = at.Length;
            // West and north span the plane across the pull; heights along the pull are taken but
            // only the flat outline drives the checks.
            var west = pd.Cross(Math.Abs(pd.X) < 0.9 ? Vec3.UnitX : Vec3.UnitY).Normalized();
            var north = pd.Cross(west);
            var origin = at[0];
            var outline = new Vec2[n];
            var heights = new double[n];
            for (int i = 0; i < n; i++)
            {
                var rel = at[i] - origin;
                outline[i] = new Vec2(rel.Dot(west), rel.Dot(north));
                heights[i] = rel.Dot(pd);
            }

            double signed = Area(outline);
            if (Math.Abs(signed) < 1e-14)
            {
                why = "seen along the pull direction its outline has no area";
                return null;
            }

            // Which side the swept faces face, from the outline's winding seen along the pull.
            double outward = signed > 0.0 ? 1.0 : -1.0;
            // The sine of the draft angle, negated when the tool widens; a negative angle counts as none.
            double lean = Math.Sin(Math.Max(0.0, draftDeg) * Math.PI / 180.0) * (widens ? -1 : 1);

            var sideNormal = new Vec3[n];
            for (int i = 0; i < n; i++)
            {
                var e = at[(i + 1) % n] - at[i];
                var se = outline[(i + 1) % n] - outline[i];
                if (e.Length < 1e-12 || se.Length < 1e-12)
                {
                    why = "its outline runs along the pull direction";
                    return null;
                }

                e = e.Normalized();
                se = se.Normalized();
                var slope = pd - e * pd.Dot(e);       // the pull with the side's direction taken out
                double tilt = slope.Length;
                // The side's slope against the pull must exceed the draft's sine, or no wall at
                // this angle can contain the side.
                if (tilt <= Math.Abs(lean) + 1e-9)
                {
                    why = "its outline runs too nearly along the pull for this draft angle";
                    return null;
                }

                var tangent = (west * se.Y - north * se.X) * outward;
                // The normal leans toward the pull by c of its length, the rest across; c stays
                // below 1 by the check above.
                double c = lean / tilt;
                sideNormal[i] = slope * (c / tilt) + tangent * Math.Sqrt(Math.Max(0.0, 1.0 - c * c));
            }

            // Corners: points where the side normal turns noticeably, plus extra ones spread
            // along each run between them so that no run turns too far between two corners.
            var ruling = new Vec3[n];
            var inRun = new bool[n];
            {
                var run = new double[n];
                for (int i = 0; i < n; i++)
                    run[i] = (sideNormal[(i + n - 1) % n] - sideNormal[i]).Length;
                var anchored = new bool[n];
                int ends = 0, longest = 0;
                for (int i = 0; i < n; i++)
                {
                    // A turn of 0.02 in the unit side normal, about 1.1 degrees, marks a corner.
                    if (run[i] >= 0.02) { anchored[i] = true; ends++; }
                    if (run[i] > run[longest]) longest = i;
                }
                // A smooth outline with no corner still needs one anchor, so the sharpest turn is
                // used.
                if (ends == 0) anchored[longest] = true;
                var wall = new List<int>();
                for (int i = 0; i < n; i++)
                    if (anchored[i]) wall.Add(i);
                for (int k = 0; k < wall.Count; k++)
                {
                    int s = wall[k];
                    // Points from this anchor to the next, wrapping round; a single anchor walks
                    // the whole loop.
                    int len = ((wall[(k + 1) % wall.Count] - s) % n + n) % n;
                    if (len == 0) len = n;
                    if (len < 2) continue;
                    double total = 0.0, gone = 0.0;
                    for (int r = 1; r < len; r++) total += run[(s + r) % n];
                    for (int r = 0; r < len; r++) gone += (at[(s + r + 1) % n] - at[(s + r) % n]).Length;
                    // Extra anchors are spaced evenly by length so each run turns about 0.02 in
                    // total; 0.1 of turn gives five pieces.
                    int walls = (int)Math.Ceiling(total / 0.02);
                    if (walls < 2) continue;
                    double run1 = 0.0;
                    int next = 1;
                    for (int j = 0; j < len - 1 && next < walls; j++)
                    {
                        run1 += (at[(s + j + 1) % n] - at[(s + j) % n]).Length;
                        if (run1 >= gone * next / walls) { anchored[(s + j + 1) % n] = true; next++; }
                    }
                }
                for (int i = 0; i < n; i++)
                    inRun[i] = !anchored[i];
            }

            for (int i = 0; i < n; i++)
            {
                if (inRun[i]) continue;
                // At a corner the wall's line is where the planes of the two sides meeting
                // there cross, scaled to a unit step along the pull.
                var dirA = sideNormal[(i + n - 1) % n];
                var dirB = sideNormal[i];
                var w = dirA.Cross(dirB);
                // Nearly parallel neighbour normals give a poorly defined crossing, so the pull
                // with their mean normal removed stands in.
                if (w.Length < 3e-5)
                {
                    var s2 = dirA + dirB;
                    w = s2.Length < 1e-6 ? pd : pd - s2.Normalized() * pd.Dot(s2.Normalized());
                }
                double hw = w.Dot(pd);
                // A wall line nearly across the pull cannot reach the end planes.
                if (Math.Abs(hw) < 0.05 * w.Length)
                {
                    why = "it is too tightly curved for this draft angle: two of its walls meet in a line across the pull";
                    return null;
                }
                // Scaling by the pull component gives a line that rises one unit per unit of pull.
                ruling[i] = w * (1.0 / hw);
            }

            // Between two corners the walls' lines are blended from the corners' lines in
            // proportion to the length walked along the outline.
            for (int i = 0; i < n; i++)
            {
                if (!inRun[i] || inRun[(i + n - 1) % n]) continue;
                int j = (i + n - 1) % n, k = i;
                while (inRun[k]) k = (k + 1) % n;
                double span = 0.0;
                for (int t = j; t != k; t = (t + 1) % n) span += (at[(t + 1) % n] - at[t]).Length;
                double run = 0.0;
                for (int t = j; (t + 1) % n != k; t = (t + 1) % n)
                {
                    run += (at[(t + 1) % n] - at[t]).Length;
                    double fr = span > 1e-15 ? run / span : 0.5;
                    ruling[(t + 1) % n] = ruling[j] * (1.0 - fr) + ruling[k] * fr;
                }
            }

            // The plane of the outline (Newell's method), kept on the pull's side; the end
            // planes are parallel to it, past the outline's highest and lowest points.
            var center = default(Vec3);
            foreach (var p in at) center = center + p;
            center = center * (1.0 / n);
            var axis = default(Vec3);
            for (int i = 0; i < n; i++)
                axis = axis + (at[i] - center).Cross(at[(i + 1) % n] - center);
            var normal = axis.Length > 1e-18 ? axis.Normalized() : pd;
            if (normal.Dot(pd) < 0.0) normal = normal * -1.0;
            // Below 0.1 the end planes would lie almost along the pull, so planes square to the
            // pull are used instead.
            if (normal.Dot(pd) < 0.1) normal = pd;    // nearly edge-on to the pull
            double cosTilt = normal.Dot(pd);
            double maxMeet = double.MinValue, minMeet = double.MaxValue;
            foreach (var p in at)
            {
                // Each point's offset along the normal converted to a distance along the pull.
                double m = (p - center).Dot(normal) / cosTilt;
                maxMeet = Math.Max(maxMeet, m);
                minMeet = Math.Min(minMeet, m);
            }
            maxMeet += above;
            minMeet -= below;

            var loop = new Vec3[2][];
            var drawn = new Vec2[2][];
            for (int end = 0; end < 2; end++)
            {
                loop[end] = new Vec3[n];
                drawn[end] = new Vec2[n];
                // The bottom end sits at minMeet and the top at maxMeet along the pull from the
                // centre.
                var origin3 = center + pd * (end == 0 ? minMeet : maxMeet);
                for (int i = 0; i < n; i++)
                {
                    double cos = ruling[i].Dot(normal);
                    if (cos < 0.05)
                    {
                        why = "its faces lie too steeply against the pull for walls with this draft angle";
                        return null;
                    }

                    // Each wall line is followed from its outline point to where it meets the end
                    // plane.
                    loop[end][i] = at[i] + ruling[i] * ((origin3 - at[i]).Dot(normal) / cos);
                    var so = loop[end][i] - origin; drawn[end][i] = new Vec2(so.Dot(west), so.Dot(north));
                }
            }

            var good = drawn[0];
            var good2 = drawn[1];
            // With a draft, every side must keep its direction at both ends, and neither end
            // may fold over or cross itself.
            if (lean != 0.0)
            {
                foreach (var tab in new[] { good2, good })
                {
                    for (int i = 0; i < n; i++)
                    {
                        int k = (i + 1) % n;
                        var w = outline[k] - outline[i];
                        var r = tab[k] - tab[i];
                        // A side whose projected direction reverses at an end means the walls
                        // crossed before that end.
                        if (w.X * r.X + w.Y * r.Y <= 0.0 && w.Length > 1e-9)
                        {
                            LastFlip = $"side {i} of {n} at the {(tab == good2 ? "top" : "bottom")}: {w.Length * 1e6:0} um long on the faces, ({r.X * 1e6:0}, {r.Y * 1e6:0}) um there against ({w.X * 1e6:0}, {w.Y * 1e6:0}); inside a run: {inRun[i]} / {inRun[(i + 1) % n]}; lines ({ruling[i].X:0.000}, {ruling[i].Y:0.000}, {ruling[i].Z:0.000}) and ({ruling[(i + 1) % n].X:0.000}, {ruling[(i + 1) % n].Y:0.000}, {ruling[(i + 1) % n].Z:0.000})";
                            why = "it is too small (or too tightly curved) for this draft angle at this depth: its walls meet before the tool's end";
                            return null;
                        }
                    }

                    // A changed winding sign or a self-crossing loop means the end folded over.
                    if (Area(tab) * signed <= 0.0 || Crosses(tab))
                    {
                        why = "it is too narrow for this draft angle at this depth: its walls meet before the tool's end";
                        return null;
                    }
                }
            }

            return new Loops
            {
                Bottom = loop[0],
                Top = loop[1],
                Normal = normal,
                BottomArea = Math.Abs(Area(good)),
                TopArea = Math.Abs(Area(good2)),
                Height = maxMeet - minMeet
            };
        }

        /// <summary>
        /// A copy of these points with points added on gently curving stretches, so that the
        /// direction across the pull turns by about <paramref name="maxTurnDeg"/> at most
        /// between neighbours; the same array when nothing is added. The original points
        /// keep their place.
        /// </summary>
        public static Vec3[] Dense(Vec3[] at, Vec3 pull, double maxTurnDeg = 5.0)
        {
            const int maxSteps = 8;
            const double cornerTurnDeg = 30.0, jump = 3.0;
            int n = at.Length;
            // Fewer than four points are returned as they stand.
            if (n < 4) return at;
            var pd = pull.Normalized();

            double Turn(Vec3 a, Vec3 b)
            {
                double la = a.Length, lb = b.Length;
                if (la < 1e-12 || lb < 1e-12) return 0.0;
                return Math.Acos(Math.Max(-1.0, Math.Min(1.0, a.Dot(b) / (la * lb)))) * 180.0 / Math.PI;
            }
            // A direction with its component along the pull taken out.
            Vec3 Flat(Vec3 a) => a - pd * a.Dot(pd);

            var len = new double[n];
            var turn = new double[n];
            var across = new double[n];
            for (int k = 0; k < n; k++)
            {
                var a = at[k] - at[(k + n - 1) % n];
                var b = at[(k + 1) % n] - at[k];
                len[k] = b.Length;
                turn[k] = Turn(a, b);
                across[k] = Turn(Flat(a), Flat(b));
            }

            var outline = new List<Vec3>(n * 2);
            for (int k = 0; k < n; k++)
            {
                int p = (k + 1) % n;
                var before = at[(k + n - 1) % n];
                var a = at[k];
                var b = at[p];
                var after = at[(p + 1) % n];
                outline.Add(a);
                // No points on corners or on sides much longer than their neighbours.
                int s = turn[k] < cornerTurnDeg && turn[p] < cornerTurnDeg && len[k] <= jump * Math.Min(len[(k + n - 1) % n], len[p])
                    ? Math.Min(maxSteps, (int)Math.Ceiling(Math.Max(across[k], across[p]) / maxTurnDeg - 1e-6))
                    : 1;
                if (s <= 1) continue;
                // The curve through them, end slopes from the neighbours.
                int q = (k + n - 1) % n, r = (p + 1) % n;
                bool tiltedIn = len[q] > jump * Math.Min(len[(q + n - 1) % n], len[k]);
                bool tiltedOut = len[p] > jump * Math.Min(len[k], len[r]);
                // A neighbouring side much longer than this one would overshoot the curve, so its
                // slope is scaled down to this side's length.
                var mIn = tiltedIn ? (a - before) * (len[k] / len[q]) : (b - before) * 0.5;
                var mOut = tiltedOut ? (after - b) * (len[k] / len[p]) : (after - a) * 0.5;
                for (int i = 1; i < s; i++)
                {
                    double t = (double)i / s;
                    double t2 = t * t, t3 = t2 * t;
                    // Cubic Hermite interpolation between a and b with end slopes mIn and mOut.
                    outline.Add(a * (2 * t3 - 3 * t2 + 1) + mIn * (t3 - 2 * t2 + t) + b * (3 * t2 - 2 * t3) + mOut * (t3 - t2));
                }
            }
            // Returns the same array when no point was added.
            return outline.Count == n ? at : outline.ToArray();
        }

        /// <summary>
        /// True when every point of the hole's two loops is inside the matching loop of the
        /// shape, seen along the pull.
        /// </summary>
        public static bool HoleInside(Loops shape, Loops hole, Vec3 pull)
        {
            var pd = pull.Normalized();
            var basisX = pd.Cross(Math.Abs(pd.X) < 0.9 ? Vec3.UnitX : Vec3.UnitY).Normalized();
            var basisY = pd.Cross(basisX);
            var proj = new Func<Vec3, Vec2>(p => new Vec2(p.Dot(basisX), p.Dot(basisY)));
            // Bottom loops are compared with bottom loops and top with top.
            foreach (var z in new[] { (shape.Bottom, hole.Bottom), (shape.Top, hole.Top) })
            {
                var loop = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(z.Item1, proj));
                foreach (var q in z.Item2)
                {
                    var p = proj(q);
                    bool inside = false;
                    // Even-odd ray test; a point on an edge may count either way.
                    for (int i = 0, j = loop.Length - 1; i < loop.Length; j = i++)
                        if ((loop[i].Y > p.Y) != (loop[j].Y > p.Y)
                            && p.X < (loop[j].X - loop[i].X) * (p.Y - loop[i].Y) / (loop[j].Y - loop[i].Y) + loop[i].X)
                            inside = !inside;
                    if (!inside) return false;
                }
            }
            return true;
        }

        /// <summary>The narrowest anything shaped this way can be at a depth along the pull.</summary>
        public static double MinWidth(double depthAlongPull, double draftDeg) =>
            2.0 * depthAlongPull * Math.Tan(Math.Max(0.0, draftDeg) * Math.PI / 180.0);

        /// <summary>
        /// Shoelace formula; positive for counter-clockwise loops in this plane.
        /// </summary>
        private static double Area(Vec2[] l)
        {
            double s = 0.0;
            for (int i = 0, j = l.Length - 1; i < l.Length; j = i++)
                s += l[j].X * l[i].Y - l[i].X * l[j].Y;
            return s / 2.0;
        }

        /// <summary>True when the loop overlaps or crosses itself somewhere along its edges.</summary>
        private static bool Crosses(Vec2[] l)
        {
            int n = l.Length;
            int Winding(Vec2 q)
            {
                int w = 0;
                for (int i = 0; i < n; i++)
                {
                    var a = l[i]; var b = l[(i + 1) % n];
                    double cross = (b.X - a.X) * (q.Y - a.Y) - (b.Y - a.Y) * (q.X - a.X);
                    if (a.Y <= q.Y) { if (b.Y > q.Y && cross > 0) w++; }
                    else if (b.Y <= q.Y && cross < 0) w--;
                }
                return w;
            }
            double sgn = Area(l) > 0 ? 1 : -1;
            double scale = 0.0;
            foreach (var p in l) scale = Math.Max(scale, Math.Max(Math.Abs(p.X - l[0].X), Math.Abs(p.Y - l[0].Y)));
            // The probe offset scales with the loop's size so the test does not depend on units.
            double eps = scale * 1e-6;
            for (int i = 0; i < n; i++)
            {
                var a = l[i]; var b = l[(i + 1) % n];
                var edge = b - a;
                if (edge.Length < eps * 4) continue;         // too short to probe
                var m = Vec2.Lerp(a, b, 0.5);
                var outN = new Vec2(-edge.Y, edge.X).Normalized() * (eps * sgn);
                // Just outside each edge the winding must be zero and just inside it must be one
                // in the loop's own sense; anything else means overlap or crossing.
                if (Winding(m + outN) * sgn != 1 || Winding(m - outN) != 0) return true;
            }
            return false;
        }
    }
}
