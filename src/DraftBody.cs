/*
 * Builds a closed cutting solid between two matching point loops with the SOLIDWORKS modeler. Make
 * first orients both loops so they wind counterclockwise when seen along the pull direction. It
 * then turns each wall into a sheet through a grid of points four rows high, and trims one flat
 * end to the wall edges at the bottom and one at the top. It sews all sheets together and keeps
 * the result only if it is one body with no faults and a volume close to the one the loops give.
 * Every failure returns null and puts a reason in why. Made is shared by all calls and counts
 * which form succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A solid tool made straight from the drawn outline by the SOLIDWORKS modeler: a wall
    /// sheet for each piece of the outline, made from a displacement surface between the
    /// bottom and the top loop, and a flat end trimmed to each loop, all sewn into one body.
    /// The sewn body is checked for faults and for a volume near what the loops give.
    /// </summary>
    internal static class DraftBody
    {
        /// <summary>
        /// The smallest bend of the outline, in degrees, that counts as a corner.
        /// </summary>
        internal const double CornerDeg = 25;

        /// <summary>
        /// How many tools were made each way: [0] one whole wall, [1] two half walls,
        /// [2] none of the ways, [3] a wall per piece of the outline.
        /// </summary>
        internal static readonly int[] Made = new int[4];

        // The outline the tool is built on — its loops, its plane and its first
        // direction — and the surfaces made for the ends.
        private sealed class Outline
        {
            /// <summary>
            /// m is the point count of bottom, and top is indexed with the same wrapped indices, so
            /// top needs at least m points that match bottom point for point.
            /// </summary>
            internal int m;
            internal Vec3[] bottom;
            internal Vec3[] top;
            internal Vec3 planeNormal;
            internal Vec3 x;
            /// <summary>
            /// Holds every wall and end surface made during one Make call, alongside the sheets
            /// built from them.
            /// </summary>
            internal List<object> keep;

            /// <summary>
            /// Wraps any index, negative ones too, into 0..m-1. For example, with m = 5, i = -1
            /// gives ((-1) + 5) % 5 = 4 and i = 5 gives 0.
            /// </summary>
            internal Vec3 BottomAt(int i) { return bottom[((i % m) + m) % m]; }

            internal Vec3 TopAt(int i) { return top[((i % m) + m) % m]; }

            // A flat end of the tool — a plane through at, trimmed to the curves.
            internal Body2 Plane(Vec3 at, List<Curve> curves, Modeler modeler)
            {
                // The plane's normal is the outline's planeNormal and its first direction is x,
                // which comes from the first bottom edge.
                Surface srf = modeler.CreatePlanarSurface2(
                    new[] { at.X, at.Y, at.Z },
                    new[] { planeNormal.X, planeNormal.Y, planeNormal.Z },
                    new[] { x.X, x.Y, x.Z }) as Surface;
                if (srf == null) return null;
                keep.Add(srf);
                // Returns null when the modeler cannot trim the plane to the curves with tolerance
                // 1e-5, and Make reports that as a missing flat end.
                return srf.CreateTrimmedSheet5(curves.ToArray(), false, 1e-5) as Body2;
            }
        }

        // One piece of the outline: its first point, how many steps round it goes, and
        // whether it is laid flat between its end points.
        private sealed class Wall
        {
            internal bool flat;
            internal int from, steps;
            internal Outline outline;

            // This piece's points on a loop. A flat piece takes four even points between
            // its end points; any other takes its own points, with midpoints put in
            // between until there are at least four.
            internal Vec3[] Span(Vec3[] loop)
            {
                // A flat piece keeps only its end points and puts points at fractions 0, 1/3, 2/3
                // and 1 along the chord, so any points in between are dropped.
                if (flat) return Enumerable.Range(0, 4)
                    .Select(k => loop[from % outline.m] + (loop[(from + steps) % outline.m] - loop[from % outline.m]) * (k / 3.0))
                    .ToArray();
                List<Vec3> pts = Enumerable.Range(0, steps + 1).Select(k => loop[(from + k) % outline.m]).ToList();
                // Each pass puts a midpoint after every point but the last, so c points become 2c
                // - 1. For example, a one-step piece goes from 2 points to 3 and then to 5.
                while (pts.Count < 4) pts = pts.SelectMany((p, k) => k + 1 < pts.Count
                        ? new[] { p, (p + pts[k + 1]) * 0.5 }
                        : new[] { p }).ToList();
                return pts.ToArray();
            }
        }

        /// <param name="modeler">The modeler the surfaces and bodies are made with.</param>
        /// <param name="form">0: a wall per piece, then one whole wall, then two halves,
        /// whichever sews first. 1, one whole wall; 2, two half walls; 3, a wall per piece
        /// (<see cref="Pieces"/>).</param>
        public static Body2 Make(Modeler modeler, DraftTool.Loops loops, Vec3 pull,
                                 out string why, int form = 0)
        {
            // On form 0, why ends up holding the reason from the last attempt that failed, and
            // Made[2] goes up only when all three forms fail.
            why = null;
            if (form == 0)
            {
                Body2 wh = Make(modeler, loops, pull, out why, 3)
                        ?? Make(modeler, loops, pull, out why, 1)
                        ?? Make(modeler, loops, pull, out why, 2);
                if (wh == null) Made[2]++;
                return wh;
            }
            try
            {
                var o = new Outline();
                Vec3 d = pull.Normalized();
                // Uses the loops' own normal when its length is above 0.5, and otherwise falls
                // back to the unit pull direction.
                o.planeNormal = loops.Normal.Length > 0.5 ? loops.Normal : d;
                o.bottom = loops.Bottom;
                o.top = loops.Top;
                o.m = o.bottom.Length;
                // Adds up the cross products of the fan triangles from bottom[0], which gives
                // twice the loop's vector area. If that vector points against the pull, both loops
                // are reversed together so their points still pair up.
                Vec3 a = default(Vec3);
                for (int i = 0; i < o.m; i++)
                    a += (o.bottom[i] - o.bottom[0]).Cross(o.bottom[(i + 1) % o.m] - o.bottom[0]);
                if (a.Dot(d) < 0)
                {
                    o.bottom = o.bottom.Reverse().ToArray();
                    o.top = o.top.Reverse().ToArray();
                }
                o.x = (o.bottom[1] - o.bottom[0]).Normalized();
                // The walls, as bottom and top point arrays.
                var pieces = new List<Tuple<Vec3[], Vec3[]>>();
                if (form == 3)
                {
                    var splits = Pieces(o.bottom, o.top);
                    if (splits == null)
                    {
                        why = "its outline is one piece (no straight stretch, no corner)";
                        return null;
                    }
                    foreach (var s in splits)
                    {
                        var wall = new Wall { outline = o, from = s.Item1, steps = s.Item2, flat = s.Item3 };
                        pieces.Add(Tuple.Create(wall.Span(o.bottom), wall.Span(o.top)));
                    }
                }
                else
                foreach (var half in form == 1
                        ? new[] { new Tuple<int, int>(0, o.m) }
                        : new[] { new Tuple<int, int>(0, o.m / 2), new Tuple<int, int>(o.m / 2, o.m) })
                {
                    int from = half.Item1, to = half.Item2;
                    pieces.Add(Tuple.Create(
                        Enumerable.Range(from, to - from + 1).Select(o.BottomAt).ToArray(),
                        Enumerable.Range(from, to - from + 1).Select(o.TopAt).ToArray()));
                }
                var sheets = new List<Body2>();
                o.keep = new List<object>();
                var lowerC = new List<Curve>();
                var upperC = new List<Curve>();
                foreach (var pc in pieces)
                {
                    Vec3[] lo = pc.Item1, hi = pc.Item2;
                    int n = lo.Length;
                    // A wall needs at least four points along the loop. For example, form 2 with m
                    // = 5 gives a first half of 0..2, which has only three points, so it stops
                    // here.
                    if (n < 4) { why = "its outline has too few points for a wall"; return null; }
                    // The wall surface's points, four from bottom to top at each outline
                    // point, and the wall's outline at the bottom and at the top.
                    var pts = new double[n, 4, 3];
                    var lowerEnd = new double[n * 3];
                    var upperEnd = new double[n * 3];
                    for (int k = 0; k < n; k++)
                    {
                        Vec3 bot = lo[k], topk = hi[k];
                        for (int j = 0; j < 4; j++)
                        {
                            Vec3 p = bot + (topk - bot) * (j / 3.0);
                            pts[k, j, 0] = p.X; pts[k, j, 1] = p.Y; pts[k, j, 2] = p.Z;
                        }
                        lowerEnd[3 * k] = bot.X; lowerEnd[3 * k + 1] = bot.Y; lowerEnd[3 * k + 2] = bot.Z;
                        upperEnd[3 * k] = topk.X; upperEnd[3 * k + 1] = topk.Y; upperEnd[3 * k + 2] = topk.Z;
                    }
                    var srf = DisplaceWriter.Create(modeler, pts);
                    if (srf == null) { why = "SOLIDWORKS made no wall surface"; return null; }
                    o.keep.Add(srf);
                    // Makes the sheet over the surface's whole parameter range, 0 to 1 in both
                    // directions.
                    var sheet = ((IModeler)modeler).CreateSheetFromSurface(srf, new double[] { 0, 1, 0, 1 })
                        as Body2;
                    if (sheet == null) { why = "SOLIDWORKS made no sheet of the wall"; return null; }
                    sheets.Add(sheet);
                    // The bottom and top edge curves of every wall together form the boundary that
                    // each flat end is trimmed to.
                    lowerC.Add(GeoBuilder.Curve3(modeler, lowerEnd));
                    upperC.Add(GeoBuilder.Curve3(modeler, upperEnd));
                }
                if (lowerC.Concat(upperC).Any(c => c == null))
                {
                    why = "SOLIDWORKS made no curve of the outline";
                    return null;
                }
                // Both ends use the same normal and are placed through the first point of their
                // own loop.
                Body2 lower = o.Plane(o.bottom[0], lowerC, modeler);
                Body2 upper = o.Plane(o.top[0], upperC, modeler);
                if (lower == null || upper == null)
                {
                    why = "SOLIDWORKS made no flat end of the tool";
                    return null;
                }
                sheets.Add(lower);
                sheets.Add(upper);
                int err = 0;
                // Sews all wall and end sheets with tolerance 1e-6, and err receives the modeler's
                // error code.
                var outcome = ((IModeler)modeler).CreateBodiesFromSheets2(sheets.ToArray(), 0, 1e-6, ref err)
                    as object[];
                var parts = outcome == null
                        ? null
                        : outcome.Cast<Body2>().ToList();
                // Anything but a single body of type 0 counts as a failed sew, and the reason
                // gives the body count and the error code.
                if (parts == null || parts.Count != 1 || ((IBody2)parts[0]).GetType() != 0)
                {
                    why = string.Format("its wall and ends did not sew into a solid ({0}, error {1})",
                        parts == null ? "nothing" : parts.Count + " bod(ies)", err);
                    return null;
                }
                Body2 solid = parts[0];
                if (solid.Check2() != 0) { why = "the sewn tool has faults"; return null; }
                // The sewn volume must be near the mean of the end areas times the height.
                double got = BodyWriter.Volume(solid);
                // The tool is kept only if its volume is between half and twice the mean end area
                // times the height. For example, end areas of 100 and 60 with a height of 2 give
                // want = 160, so got must lie between 80 and 320. A volume that is NaN fails both
                // tests and is rejected too. The factor 1e9 reports cubic metres as mm³.
                double want = (loops.BottomArea + loops.TopArea) / 2 * loops.Height;
                if (!(got > 0.5 * want && got < 2 * want))
                {
                    why = string.Format("the sewn tool's volume is {0:0.###} mm³, not about {1:0.###}",
                        got * 1e9, want * 1e9);
                    return null;
                }
                // Form 3 counts in Made[3], form 1 in Made[0] and form 2 in Made[1].
                Made[form == 3 ? 3 : form - 1]++;
                return solid;
            }
            catch (COMException ex)
            {
                // Only COM errors from the modeler are caught here, and any other exception
                // reaches the caller.
                why = "SOLIDWORKS refused it (" + ex.Message + ")";
                return null;
            }
        }

        // The outline cut into pieces to sweep: a first point, how many steps round, and
        // whether the piece is laid flat between its end points. Null when the outline
        // has no corner and no bend to start from, or gives fewer than two pieces.
        private static List<Tuple<int, int, bool>> Pieces(Vec3[] bottom, Vec3[] top)
        {
            // Corners are judged on the bottom loop only, while straightness must hold on both
            // loops.
            int m = bottom.Length;
            var cosCorner = Math.Cos(CornerDeg * Math.PI / 180);
            // Whether the outline bends by more than CornerDeg at point o.
            Func<int, bool> Corner = o =>
            {
                // p is the edge coming into point o and q is the edge going out. A cosine below
                // cos 25° means the outline turns by more than CornerDeg there, and zero-length
                // edges never count as corners.
                Vec3 p = bottom[(o % m + m) % m] - bottom[((o - 1) % m + m) % m];
                Vec3 q = bottom[(o + 1) % m] - bottom[(o % m + m) % m];
                double lp = p.Length, lq = q.Length;
                return lp > 1e-12 && lq > 1e-12 && p.Dot(q) / (lp * lq) < cosCorner;
            };
            // Whether the points from a to a + steps lie on one line, on both loops.
            Func<int, int, bool> Straight = (a, steps) =>
            {
                foreach (var loop in new Vec3[][] { bottom, top })
                {
                    // Every point strictly between a and a + steps must lie within 1e-7 of the
                    // line through the two end points. A zero-length span never counts as
                    // straight.
                    Vec3 at = loop[a % m];
                    Vec3 u = loop[(a + steps) % m] - at;
                    double l = u.Length;
                    if (l < 1e-9) return false;
                    u *= 1 / l;
                    for (int k = 1; k < steps; k++)
                    {
                        Vec3 v = loop[(a + k) % m] - at;
                        if ((v - u * v.Dot(u)).Length > 1e-7) return false;
                    }
                }
                return true;
            };
            // The point the first piece starts at: the first corner, else the first
            // point the outline bends at.
            int first = -1;
            // Prefers the first corner. Otherwise it takes the first point k where k - 1, k and k
            // + 1 do not line up. When neither exists, there is nothing to start from and the
            // method returns null.
            for (int k = 0; k < m && first < 0; k++)
                if (Corner(k)) first = k;
            for (int k = 0; k < m && first < 0; k++)
                if (!Straight((k - 1 + m) % m, 2)) first = k;
            if (first < 0) return null;
            var pieces = new List<Tuple<int, int, bool>>();
            // Walks once round the loop from first, stretching each piece while the next point
            // still keeps it straight. n + steps < m stops it from going past the start.
            for (int n = 0; n < m; )
            {
                int from = (first + n) % m;
                int steps = 1;
                while (n + steps < m && Straight(from, steps + 1)) steps++;
                // A straight run of two or more steps is flat, and so is a single step
                // long enough between two corners.
                bool flat = steps >= 2
                    || ((bottom[(from + 1) % m] - bottom[from]).Length >= 0.0005
                        && Corner(from) && Corner(from + 1));
                // Two curved pieces with no corner between them are merged, so a smooth bend
                // becomes one piece with its own points.
                if (!flat && pieces.Count > 0 && !pieces[pieces.Count - 1].Item3 && !Corner(from))
                // A piece that is not flat joins the one before when that is not flat
                // either and no corner lies between them.
                {
                    var prev = pieces[pieces.Count - 1];
                    pieces[pieces.Count - 1] = Tuple.Create(prev.Item1, prev.Item2 + steps, false);
                }
                else pieces.Add(Tuple.Create(from, steps, flat));
                n += steps;
            }
            // The same across the seam: the last piece joins the first.
            if (pieces.Count > 2 && !pieces[0].Item3 && !pieces[pieces.Count - 1].Item3 && !Corner(first))
            {
                pieces[0] = Tuple.Create(pieces[pieces.Count - 1].Item1,
                    pieces[pieces.Count - 1].Item2 + pieces[0].Item2, false);
                pieces.RemoveAt(pieces.Count - 1);
            }
            int count = pieces.Count;
            // Whether piece a and the one before it are both flat with no corner between,
            // so they are one straight stretch.
            bool RunsOn(int a)
            {
                return pieces[(a - 1 + count) % count].Item3 && pieces[a].Item3
                    && !Corner(pieces[a].Item1);
            }
            // Starts at a piece that does not continue the one before it, then folds each
            // continuing flat piece into the previous one. A folded piece is marked not flat, so
            // Span takes its real points. When every piece continues the one before it, the method
            // returns null.
            if (count >= 2)
            {
            int s = -1;
            for (int k = 0; k < count && s < 0; k++)
                if (!RunsOn(k)) s = k;
            if (s < 0) return null;
            var joined = new List<Tuple<int, int, bool>>();
            for (int at = 0; at < count; at++)
            {
                int a = (s + at) % count;
                if (at > 0 && RunsOn(a))
                    joined[joined.Count - 1] = Tuple.Create(joined[joined.Count - 1].Item1,
                        joined[joined.Count - 1].Item2 + pieces[a].Item2, false);
                else joined.Add(pieces[a]);
            }
            count = joined.Count;
            pieces = joined;
            }
            if (count < 2) return null;
            return pieces;
        }
    }
}
