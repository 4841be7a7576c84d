/*
 * Trims the faces of a surface back from an outline, moving each outline edge inward by the
 * distance asked for its edge id. Build resamples each outline loop and splits it into runs, one
 * per edge. From each run's rim points it walks over the faces to that edge's depth, and closes
 * the rim and the walk ends into a 3D strip. Where two runs meet, a corner piece or an end fill is
 * added. Each face's Chart then maps the strips into its 2D parameter chart, subtracts them from
 * the face region with Clipper2, drops slivers and maps what is left back onto the surface. The
 * local functions in Build share the fields onFace, stopped and visited, so each value must be
 * read right after the call that sets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Trims a surface back from the edges of its outline, each edge by its own distance.
    /// </summary>
    public static class RetractOutline
    {
        /// <summary>
        /// A closed 3D loop. Points and Edge are indexed together, and both wrap at the end of the
        /// list.
        /// </summary>
        public sealed class Boundary
        {
            public readonly List<Vec3> Points = new List<Vec3>();
            /// <summary>
            /// Edge[i] is the edge id of the segment from Points[i] to the next point, with the
            /// last segment ending at Points[0]. Resampling and EdgeFrom read it at the same index
            /// as Points, so the two lists must have the same length.
            /// </summary>
            public readonly List<int> Edge = new List<int>();
        }

        /// <summary>
        /// Decimal precision passed to every ClipperD and InflatePaths call. Chart coordinates run
        /// 0..Scale, so three decimals resolve a thousandth of a chart unit.
        /// </summary>
        const int Decimals = 3;
        /// <summary>
        /// The same value is used as a 3D tolerance when the outline is resampled. Cut divides it
        /// by the chart's _metric to get the opening width in chart units.
        /// </summary>
        const double SliverOpen = 2.0e-5; // 20 µm: closer samples are merged, thinner necks are opened
        /// <summary>
        /// To3 applies it between consecutive samples and again between the last sample and the
        /// first.
        /// </summary>
        const double MinStep = 5.0e-6; // points closer than 5 µm are dropped when mapping back
        /// <summary>
        /// Add drops a piece when twice its area is less than this times its perimeter. A strip of
        /// width w and length L has area wL and perimeter about 2L, so the test compares w with
        /// this value.
        /// </summary>
        public const double SliverWidth = 1.0e-4; // pieces narrower than a tenth of a millimetre …
        /// <summary>
        /// Also used as the 3D distance under which two surface points count as the same, and as
        /// the lower bound of the touch tolerance in Cast and Cut.
        /// </summary>
        public const double SliverArea = 1.0e-7; // … or smaller than a tenth of a square millimetre are left out
        /// <summary>
        /// Mod wraps chart x by this period. AtEnd treats chart values within 0.01 of 0 or of this
        /// value as the domain's border.
        /// </summary>
        const double Scale = 10000.0; // a face's parameter domain maps onto 0..Scale in its chart

        // Per-face region results keyed by the input surface order used in Build.
        public sealed class FaceResult
        {
            /// <summary>
            /// Each entry is one kept region: its outer loop and its hole loops as 3D points on the
            /// surface, sampled at the step by To3.
            /// </summary>
            public readonly List<(List<Vec3> Outer, List<List<Vec3>> Holes)> Regions
                = new List<(List<Vec3>, List<List<Vec3>>)>();
            /// <summary>
            /// Chart.Cut sets it for every face that has loops going around it, whether or not the
            /// cut reached that face. The face's region is then split at the chart's middle.
            /// </summary>
            public bool Halves; // a face wrapped by the cut comes out in two halves
            /// <summary>
            /// One surface point per entry of Regions, in the same order, taken from InsidePoint on
            /// the region's chart polygon.
            /// </summary>
            public readonly List<Vec3> Insides = new List<Vec3>();
            /// <summary>
            /// Set when no cutter was removed from the face, or when the overlap has almost no area
            /// or disappears once opened by SliverOpen. Slivers are then not checked for this face.
            /// </summary>
            public bool Untouched; // kept the face whole instead of cutting a small corner off it
            /// <summary>
            /// One border length per entry of Regions, filled by SharedOf. Untouched faces get zero
            /// for each region.
            /// </summary>
            public readonly List<double> Shared = new List<double>();
        }

        public sealed class FaceInput
        {
            public NurbsSurface Surface;
            /// <summary>
            /// The face's own border loops in 3D. The chart builds its region from them, and
            /// EdgeFrom and Between follow them.
            /// </summary>
            public IList<Boundary> Loops;
            /// <summary>
            /// Used only when exactly one loop goes around a closed face, to choose which side of
            /// that loop is kept.
            /// </summary>
            public Vec3? Inside; // a point on this face's side of the edge, if the model has one
        }

        public sealed class Result
        {
            /// <summary>
            /// Bands counts run strips and Wedges counts corner pieces and end fills. Walks counts
            /// every call to Walk. LeftBody counts the walks that stepped off every face at least
            /// once.
            /// </summary>
            public int Bands, Wedges, Walks, LeftBody;
            public int Slivers; // pieces too thin to keep, removed from the cut
            /// <summary>
            /// Holds the last note set by any chart, unless Build replaces it when every region is
            /// removed or no face is touched.
            /// </summary>
            public string Note;
            public readonly List<FaceResult> Faces = new List<FaceResult>();
            public readonly List<string> Debug = new List<string>();
            /// <summary>
            /// The end fills, mapped to 3D as they are made, followed by every run strip and corner
            /// piece.
            /// </summary>
            public readonly List<List<Vec3>> Cutters = new List<List<Vec3>>();

            /// <summary>
            /// All faces' regions flattened, in the order of the face inputs.
            /// </summary>
            public IEnumerable<(List<Vec3> Outer, List<List<Vec3>> Holes)> Regions
                => Faces.SelectMany(f => f.Regions);

            public bool Halves => Faces.Any(f => f.Halves);
            /// <summary>
            /// Border stretches of the kept regions that lie on no original loop, filled by
            /// NewEdgesOf.
            /// </summary>
            public readonly List<List<Vec3>> NewEdges = new List<List<Vec3>>();
        }

        /// <summary>
        /// Axis-aligned box given by its minimum corner (X0, Y0, Z0) and maximum corner (X1, Y1,
        /// Z1).
        /// </summary>
        public struct Box3
        {
            public double X0, Y0, Z0, X1, Y1, Z1;

            /// <summary>
            /// The box starts inverted so that the first point sets both corners. An empty sequence
            /// leaves it inverted, and an inverted box holds and meets nothing.
            /// </summary>
            public static Box3 Of(IEnumerable<Vec3> pts)
            {
                var b = new Box3 { X0 = double.MaxValue, Y0 = double.MaxValue, Z0 = double.MaxValue,
                    X1 = double.MinValue, Y1 = double.MinValue, Z1 = double.MinValue };
                foreach (var p in pts)
                {
                    if (p.X < b.X0) b.X0 = p.X; if (p.X > b.X1) b.X1 = p.X;
                    if (p.Y < b.Y0) b.Y0 = p.Y; if (p.Y > b.Y1) b.Y1 = p.Y;
                    if (p.Z < b.Z0) b.Z0 = p.Z; if (p.Z > b.Z1) b.Z1 = p.Z;
                }
                return b;
            }

            public double Diagonal =>
                Math.Sqrt((X1 - X0) * (X1 - X0) + (Y1 - Y0) * (Y1 - Y0) + (Z1 - Z0) * (Z1 - Z0));

            /// <summary>
            /// Moves every face of the box out by the given amount on each axis.
            /// </summary>
            public Box3 Grown(double by) => new Box3
            {
                X0 = X0 - by, Y0 = Y0 - by, Z0 = Z0 - by,
                X1 = X1 + by, Y1 = Y1 + by, Z1 = Z1 + by
            };

            /// <summary>
            /// Point test on each axis, with the box widened by tol.
            /// </summary>
            public bool Holds(Vec3 p, double tol) =>
                p.X >= X0 - tol && p.X <= X1 + tol && p.Y >= Y0 - tol && p.Y <= Y1 + tol && p.Z >= Z0 - tol && p.Z <= Z1 + tol;

            /// <summary>
            /// Overlap test on each axis, with tol added on both sides, so two boxes whose gap is
            /// at most tol still meet.
            /// </summary>
            public bool Meets(Box3 o, double tol) =>
                o.X0 <= X1 + tol && o.X1 >= X0 - tol && o.Y0 <= Y1 + tol && o.Y1 >= Y0 - tol && o.Z0 <= Z1 + tol && o.Z1 >= Z0 - tol;
        }

        /// <summary>
        /// One face, from a corner point on it.
        /// </summary>
        public static Result Build(NurbsSurface s, IList<Boundary> loops, Func<int, double> distance, bool round, double step, Vec3? inside = null)
            => Build(new[] { new FaceInput { Surface = s, Loops = loops, Inside = inside } }, loops, distance, round, step);

        /// <summary>
        /// Works in three phases: build the strips and corner pieces in 3D, cut them out of each
        /// face's chart, then measure the new and shared borders. Distances of zero or less leave
        /// an edge in place.
        /// </summary>
        public static Result Build(IList<FaceInput> faces, IList<Boundary> outline, Func<int, double> distance, bool round, double step)
        {
            var r = new Result();
            // Each edge's distance is asked once: a run's depth is looked up again and again.
            var asked = new Dictionary<int, double>();
            // Each edge id's distance is computed once and cached, so runs and corners can look it
            // up as often as they need.
            double Metres(int e)
            {
                if (!asked.TryGetValue(e, out var d)) asked[e] = d = distance(e);
                return d;
            }

            // The faces' charts are built once and kept.
            var charts = faces.Select(f => new Chart(f, step)).ToList();
            // Charts are scanned in order, so a later chart's note replaces an earlier one.
            foreach (var c in charts) if (c.Note != null) r.Note = c.Note;

            // Written by every Cast call. Walk reads it right after each Cast, before any other
            // Cast can change it.
            var onFace = false;
            // Written by Walk: true only when the walk ended at its stop face. WalkAt copies it
            // right after each walk.
            var stopped = false;
            // When not null, Walk adds every face it starts on or enters to this set. It is
            // pointed at a run's or a corner's set around their walks and set back to null
            // afterwards.
            HashSet<int> visited = null;
            // Closed 3D polygons to be cut from the faces: one strip per walked run and one piece
            // per same-face corner.
            var cutters = new List<List<Vec3>>();
            // Strips of single-run loops, mapped to their rim point count, so Chart.Cut can tell
            // the rim half from the seam half.
            var loopBands = new Dictionary<List<Vec3>, int>();
            // End fills in chart coordinates, keyed by the index of the face they were built on.
            var fills = new Dictionary<int, List<List<Vec2>>>();
            // Chart polygons that are spared from a given strip on a given face.
            var keeps = new Dictionary<List<Vec3>, List<(int Face, List<Vec2> Points)>>();
            // Faces each cutter may cut. Every strip and corner is entered here; the predicate
            // passed to Cut would let a cutter without an entry apply to every face.
            var cutterFaces = new Dictionary<List<Vec3>, HashSet<int>>();

            // The face under a point, its chart coordinates and the point on it. A preferred face
            // is kept while the point lies on it; otherwise the nearest face that holds it wins.
            (int Face, Vec2 Uv, Vec3 P) Cast(Vec3 p, int prefer, Vec2? from = null, double reach = -1)
            {
                // A negative reach stands for the step.
                if (reach < 0) reach = step;
                // The projection onto the preferred face. It is returned as a fallback when no
                // face holds the point.
                var pref = (Face: -1, Uv: default(Vec2), P: default(Vec3));
                var prefAtEnd = false;
                if (prefer >= 0)
                {
                    var uv = from.HasValue ? charts[prefer].Near(p, from.Value) : charts[prefer].Project(p);
                    var q = charts[prefer].P(uv);
                    pref = (prefer, uv, q);
                    var off = (q - p).Length;
                    // The projection lands on the domain's border while the point lies more than
                    // SliverArea away, so the point may lie past this face. The preferred face is
                    // then not accepted early, and in the scan it does not count as holding the
                    // point.
                    prefAtEnd = charts[prefer].AtEnd(uv) && off > SliverArea;
                    // The preferred face wins at once if it holds the point and the point is
                    // either within a tenth of a step of it, or within reach and strictly inside.
                    if (!prefAtEnd && charts[prefer].Contains(uv)
                        && (off < step * 0.1 || off <= reach && charts[prefer].Contains(uv, true)))
                    {
                        onFace = true;
                        return pref;
                    }
                }
                var best = (Face: -1, Uv: default(Vec2), P: default(Vec3));
                var bestScore = double.MaxValue;
                var bestOn = false;
                // The first pass only looks at the preferred face and at faces whose grown box may
                // hold the point. The second pass, over all faces, runs only when the first
                // considered none.
                for (var k = 0; k < 2 && best.Face < 0; k++)
                    for (var l = 0; l < charts.Count; l++)
                    {
                        if (k == 0 && l != prefer && !charts[l].MayHold(p, reach)) continue;
                        var uv = l == prefer ? pref.Uv : charts[l].Project(p);
                        var q = l == prefer ? pref.P : charts[l].P(uv);
                        var off = (q - p).Length;
                        var on = off <= reach && charts[l].Contains(uv) && !(l == prefer && prefAtEnd);
                        // Faces that hold the point beat those that don't by 1000. The preferred
                        // face, which already failed the early test, pays one step extra. Two
                        // faces 0.0001 away that both hold the point therefore go to the other
                        // face.
                        var score = off + (on ? 0 : 1000) + (l == prefer ? step : 0);
                        if (score < bestScore)
                        {
                            bestScore = score;
                            best = (l, uv, q);
                            bestOn = on;
                        }
                    }
                onFace = bestOn;
                // With a preference and no face holding the point, the preferred projection comes
                // back and onFace stays false.
                if (!bestOn && prefer >= 0) return pref;
                return best;
            }

            // True when some face strictly contains the point's projection and the point lies
            // within a hundredth of a step of the surface.
            bool OnSurface(Vec3 p)
            {
                var (f, uv, q) = Cast(p, -1);
                return f >= 0 && charts[f].Contains(uv, true) && (q - p).Length < step * 0.01;
            }

            // Walks dist over the faces from p along w, turning onto a neighbour face where it is
            // crossed, and stopping at stopFace.
            Vec3 Walk(Vec3 p, Vec3 w, double dist, int startFace = -1, int stopFace = -1, List<Vec3> path = null)
            {
                // Cleared on every call, so WalkAt sees only this walk's result.
                stopped = false;
                r.Walks++;
                // Ensures LeftBody counts a walk once, however many of its steps leave the faces.
                var left = false;
                int face;
                Vec2 uv;
                Vec3 at;
                // Without a start face, the walk starts on whatever face Cast finds under p, which
                // can be -1.
                if (startFace < 0) (face, uv, at) = Cast(p, -1);
                else
                {
                    face = startFace;
                    uv = charts[startFace].Project(p);
                    at = charts[startFace].P(uv);
                }
                path?.Add(at);
                if (face >= 0) visited?.Add(face);
                var gone = 0.0;
                var dir = w;
                var guard = 0;
                // The tiny slack stops a last step of almost zero length. The guard caps a walk at
                // 10000 steps.
                while (gone < dist - 1e-12 && guard++ < 10000)
                {
                    // Each step is one step long, except the last, which covers only what remains.
                    var h = Math.Min(step, dist - gone);
                    var ahead = at + dir * h;
                    // The current face is preferred and its search starts from the current chart
                    // point. The reach of 1.05·h lets a full step's landing point still count as
                    // held.
                    var (nf, nc, np) = Cast(ahead, face, uv, h * 1.05);
                    if (!onFace && !left)
                    {
                        left = true;
                        r.LeftBody++;
                    }
                    // Off every face and more than a quarter step from the landing point, or off
                    // it at all when the landing point is on the domain's border: the walk moves
                    // straight on in 3D. It keeps its direction and the last chart point, and the
                    // step still counts toward the distance.
                    if (!onFace && (np - ahead).Length > (charts[face].AtEnd(nc) ? 1e-9 : 0.25 * h))
                    {
                        at = ahead;
                        uv = nc;
                        gone += h;
                        path?.Add(at);
                        continue;
                    }
                    // The next point falls on the face to stop at. The step is halved 30 times,
                    // which settles to about 1e-9 of h, to find the furthest fraction that still
                    // stays within a tenth of a step of the current face.
                    if (nf == stopFace && nf != face)
                    {
                        double lo = 0, hi = 1;
                        for (var y = 0; y < 30; y++)
                        {
                            var mid = (lo + hi) / 2;
                            var q = at + dir * (h * mid);
                            var qc = charts[face].Near(q, uv);
                            if (charts[face].Contains(qc) && (charts[face].P(qc) - q).Length < step * 0.1) lo = mid;
                            else hi = mid;
                        }
                        stopped = true;
                        // When lo is 0, no part of the step stayed on the face, so the walk ends
                        // where it stands.
                        if (lo > 0)
                        {
                            at = charts[face].P(charts[face].Near(at + dir * (h * lo), uv));
                            path?.Add(at);
                        }
                        return at;
                    }
                    // Crossing onto another face: Turn carries the direction over the fold. The
                    // chord to the landing point counts as distance gone, and the new face joins
                    // visited.
                    if (nf != face && nf >= 0)
                    {
                        dir = Turn(dir, charts[face].Nrm(uv), charts[nf].Nrm(nc), q =>
                        {
                            var l = charts[nf].Near(q, nc);
                            return charts[nf].Contains(l) && (charts[nf].P(l) - q).Length < step * 0.1;
                        }, np);
                        // The chord can be shorter than h, so the count follows what was actually
                        // covered, not the nominal step.
                        gone += (np - at).Length;
                        at = np;
                        uv = nc;
                        face = nf;
                        visited?.Add(face);
                        path?.Add(at);
                    }
                    else
                    {
                        var moved = (np - at).Length;
                        // Progress under 0.1% of a step means the walk is stuck and it ends here.
                        if (moved < h * 0.001) break;
                        var n0 = charts[nf].Nrm(nc);
                        var t = np - at;
                        // The chord is flattened into the landing point's tangent plane and
                        // becomes the next direction, so the walk bends with the surface.
                        t -= n0 * t.Dot(n0);
                        if (t.Length > 1e-15) dir = t.Normalized();
                        gone += moved;
                        at = np;
                        uv = nc;
                        face = nf;
                        path?.Add(at);
                    }
                }
                return at;
            }

            // A face index forces that face's normal. Otherwise Cast picks the face, and chart 0
            // is used when none is found.
            Vec3 NormalAt(Vec3 p, int face = -1)
            {
                if (face >= 0) return charts[face].Nrm(charts[face].Project(p));
                var (f, uv, _) = Cast(p, -1);
                return charts[Math.Max(0, f)].Nrm(uv);
            }

            // The direction across the border at a point, square to its tangent on the surface.
            Vec3 Inward(Vec3 at, Vec3 t, int sense, int face = -1)
            {
                // n0 × t is tangent to the surface and square to t. Its sign, and so which side it
                // points to, follows sense and the way t runs.
                var n0 = NormalAt(at, face);
                var v = n0.Cross(t);
                // Strips any part along the normal before normalising.
                v -= n0 * v.Dot(n0);
                return v.Normalized() * sense;
            }

            // +1 when the surface lies ahead along into, -1 when behind, 0 when neither.
            int Sense(Vec3 at, Vec3 into) =>
                OnSurface(at + into * (step * 0.25)) ? 1 : OnSurface(at - into * (step * 0.25)) ? -1 : 0;

            // Each outline loop is handled on its own: resampled, split into runs, walked, and
            // closed at its corners.
            foreach (var lp in outline)
            {
                var n = lp.Points.Count;
                if (n < 2) continue;
                // A loop whose edges all have a distance of zero or less adds no cutter.
                if (lp.Edge.Distinct().All(e => Metres(e) <= 0)) continue; // nothing retracts

                // The loop is resampled at the step, keeping the points where one edge meets the next.
                var pts = new List<Vec3>();
                var edges = new List<int>();
                for (var i = 0; i < n; i++)
                {
                    var a = lp.Points[i];
                    var b = lp.Points[(i + 1) % n];
                    // Number of samples on the segment: its length over the step, rounded up, at
                    // least 1. A segment 2.5 steps long gets 3 samples, at fractions 0, 1/3 and
                    // 2/3.
                    var m = Math.Max(1, (int)Math.Ceiling((b - a).Length / step));
                    for (var k = 0; k < m; k++)
                    {
                        var p = a + (b - a) * ((double)k / m);
                        // The first sample of a segment whose edge id differs from the previous
                        // segment's marks where one edge meets the next.
                        var atJoin = k == 0 && lp.Edge[i] != lp.Edge[(i - 1 + n) % n];
                        if (pts.Count > 0)
                        {
                            var chord = p - pts[pts.Count - 1];
                            // A sample closer than SliverOpen to the last kept one is dropped,
                            // unless it marks a join.
                            if (chord.Length < SliverOpen)
                            {
                                if (!atJoin) continue;
                                // A join keeps its place by replacing the last kept sample, if
                                // that one lies inside a stretch of a single edge.
                                if (pts.Count > 1 && edges[pts.Count - 1] == edges[pts.Count - 2])
                                        { pts.RemoveAt(pts.Count - 1); edges.RemoveAt(edges.Count - 1); }
                            }
                        }
                        pts.Add(p); edges.Add(lp.Edge[i]);
                    }
                }
                // Trailing samples that nearly meet the first one are dropped while they share
                // their edge with the sample before. At least four samples are always left.
                while (pts.Count > 3 && (pts[pts.Count - 1] - pts[0]).Length < SliverOpen && edges[pts.Count - 1] == edges[pts.Count - 2])
                    { pts.RemoveAt(pts.Count - 1); edges.RemoveAt(edges.Count - 1); }
                n = pts.Count;
                // Wraps any index into the loop, negatives too: Pt(-1) is the last sample and
                // Pt(n) is the first.
                Vec3 Pt(int i) => pts[(i % n + n) % n];

                // Which way round the loop runs is asked of the whole loop at once.
                var votes = 0;
                // About twelve samples, evenly spaced, each use a tangent from its two neighbours.
                // Sense then asks whether the surface lies on the +1 side.
                for (var i = 0; i < n; i += Math.Max(1, n / 12))
                    votes += Sense(Pt(i), Inward(Pt(i), Pt(i + 1) - Pt(i - 1), 1, -1));
                // A tie counts as +1.
                var pref = votes >= 0 ? 1 : -1; // which way round the loop runs: +1 along it, -1 against it

                // A probe walk of 0.005 from a third of the way round. Its start and end go only
                // into the debug line, and it counts in Walks.
                var probe = Pt(n / 3);
                var probeDir = Inward(probe, Pt(n / 3 + 1) - Pt(n / 3 - 1), pref);
                var start = Cast(probe, -1);
                var end = Walk(probe, probeDir, 0.005);
                r.Debug.Add($"loop of {n}: votes {votes}, sense {pref}; at {probe.X * 1000:0.##},{probe.Y * 1000:0.##},{probe.Z * 1000:0.##} face {start.Face} contains {start.Face >= 0 && charts[start.Face].Contains(start.Uv)} off {(start.P - probe).Length * 1000:0.####} mm, " +
                    $"dir {probeDir.X:0.###},{probeDir.Y:0.###},{probeDir.Z:0.###}, a 5 mm walk ends at {end.X * 1000:0.##},{end.Y * 1000:0.##},{end.Z * 1000:0.##}");

                // The loop's points are grouped into runs, one per stretch of a single edge,
                // starting where one edge meets the next.
                var rot = 0;
                // rot is the first sample where the edge id changes. A loop with a single edge
                // keeps rot at 0 and becomes one run.
                for (var i = 0; i < n; i++) if (edges[i] != edges[(i - 1 + n) % n]) { rot = i; break; }
                // Example: edges [5,5,7,7,7,5] give rot 2 and the runs (2,3,7) and (5,3,5). From
                // can pass n, and Pt wraps it.
                var runs = new List<(int From, int N, int Edge)>();
                for (var i = 0; i < n;)
                {
                    var e = edges[(rot + i) % n];
                    var j = i;
                    while (j < n && edges[(rot + j) % n] == e) j++;
                    // Indices are offset by rot, so runs never break at the loop's index 0.
                    runs.Add((rot + i, j - i, e));
                    i = j;
                }
                // Maps an index in walked to that run's strip, so a fold found at a corner can
                // register a spared part against the strip.
                var bandOfRun = new Dictionary<int, List<Vec3>>();
                // Each run is walked to the depth of the edge it belongs to; where two runs meet,
                // the corner between them is closed once.
                var walked = new List<(List<Vec3> RimPts, List<Vec3> Path, double D, int Sense, int Face,
                    Vec3? StopA, Vec3? StopB, HashSet<int> Exclude, List<Vec3> PathA, List<Vec3> PathB)>();
                // The face under each run's middle sample, or face 0 when Cast finds none.
                var runFaces = runs.Select(rn => Math.Max(0, Cast(Pt(rn.From + rn.N / 2), -1).Face)).ToList();
                for (var ri = 0; ri < runs.Count; ri++)
                {
                    var (from, count, e) = runs[ri];
                    // Negative distances act as zero: the run gets no walks and no strip.
                    var d = Math.Max(0.0, Metres(e));

                    // count+1 points: the run's own samples plus the first sample of the next run.
                    // Each join point is therefore shared by the two runs that meet there.
                    var rp = Enumerable.Range(0, count + 1).Select(k => Pt(from + k)).ToList();
                    var runFace = runFaces[ri];
                    // A neighbouring run that is not retracted and lies on another face stops the walks near it.
                    var stopStart = runs.Count > 1 && Metres(runs[(ri - 1 + runs.Count) % runs.Count].Edge) <= 0
                        && runFaces[(ri - 1 + runs.Count) % runs.Count] != runFace ? runFaces[(ri - 1 + runs.Count) % runs.Count] : -1;
                    // -1 means no stop face on that side. With two or more runs, a side gets a
                    // stop face only when the neighbouring run is not retracted and lies on a
                    // different face.
                    var stopEnd = runs.Count > 1 && Metres(runs[(ri + 1) % runs.Count].Edge) <= 0
                        && runFaces[(ri + 1) % runs.Count] != runFace ? runFaces[(ri + 1) % runs.Count] : -1;

                    var votesRun = 0;
                    // Up to about six samples along the run, on the run's face, and only when the
                    // run has a depth.
                    if (d > 0) for (var k = 1; k < count; k += Math.Max(1, count / 6))
                        votesRun += Sense(rp[k], Inward(rp[k], rp[k + 1] - rp[k - 1], 1, runFace));
                    // A tie falls back to the orientation voted for the whole loop.
                    var runSense = votesRun > 0 ? 1 : votesRun < 0 ? -1 : pref;
                    bool whole = runs.Count == 1; // a bounded face whose whole cut line is this one run

                    // A whole loop takes its tangent from neighbours that wrap round the loop.
                    // Other runs clamp at their ends, so the end tangents use one-sided
                    // differences.
                    Vec3 InT(int k) => whole
                        ? Inward(rp[k], Pt(from + k + 1) - Pt(from + k - 1), runSense, runFace)
                        : Inward(rp[k], rp[Math.Min(count, k + 1)] - rp[Math.Max(0, k - 1)], runSense, runFace);
                    // Walks that start within twice the depth of the run's first point stop at
                    // stopStart's face. Those within twice the depth of its last point stop at
                    // stopEnd's face.
                    int StopAt(int k) => stopStart >= 0 && (rp[k] - rp[0]).Length < 2 * d ? stopStart
                        : stopEnd >= 0 && (rp[k] - rp[count]).Length < 2 * d ? stopEnd : -1;

                    // A walk for every step of the run, and one more wherever the rim has turned a few degrees.
                    var at = new List<int> { 0 };
                    if (d > 0)
                    {
                        // gap is the rim length since the last walk. A walk is added when the next
                        // segment would take it past one step.
                        var gap = 0.0;
                        var turned = 0.0; // how far the tangent of the rim has turned over this stretch
                        for (var k = 1; k < count; k++)
                        {
                            var prev = rp[k] - rp[k - 1];
                            var next = rp[k + 1] - rp[k];
                            gap += prev.Length;
                            if (prev.Length > 1e-15 && next.Length > 1e-15)
                                turned += Math.Acos(Math.Max(-1.0, Math.Min(1.0, prev.Normalized().Dot(next.Normalized()))));

                            // A turn of more than 4 degrees (π/45) also adds a walk, so bends get
                            // denser walks. The 0.01% slack keeps evenly spaced samples from
                            // adding a walk one sample early.
                            if (gap + next.Length > step * 1.0001 || turned > Math.PI / 45)
                                { at.Add(k); gap = 0; turned = 0; }
                        }
                        // Every non-whole run also walks from its last point, which is the next
                        // run's first. A whole loop closes its seam by repeating the first walk
                        // instead.
                        if (!whole) at.Add(count);
                    }
                    // Filled by WalkAt: true for each walk that ended at a stop face.
                    var stop = at.Select(_ => false).ToArray();
                    // The faces the walks cross are the faces this run's cutter applies to.
                    var exclude = visited = new HashSet<int>();
                    List<Vec3> pathA = null, pathB = null; // the two end walks, traced in full

                    Vec3 WalkAt(int k, int i)
                    {
                        // The first and last walks of a run that is not a whole loop keep their
                        // full paths, for closing the strip and for the corners.
                        var ends = !whole && (i == 0 || i == at.Count - 1);
                        // With tracing on, the first three and last three walks are also logged
                        // point by point.
                        var trace = TracePaths && (i < 3 || i >= at.Count - 3);
                        var path = ends || trace ? new List<Vec3>() : null;
                        var hit = Walk(rp[k], InT(k), d, runFace, StopAt(k), path);
                        if (trace)
                        {
                            var t = InT(k);
                            r.Debug.Add($"    walk {i} of {at.Count} from {rp[k].X * 1000:0.###},{rp[k].Y * 1000:0.###},{rp[k].Z * 1000:0.###} towards {t.X:0.###},{t.Y:0.###},{t.Z:0.###}: " +
                                string.Join(" > ", path.Where((_, j) => j % Math.Max(1, path.Count / 5) == 0 || j == path.Count - 1)
                                    .Select(pp => $"{pp.X * 1000:0.##},{pp.Y * 1000:0.##},{pp.Z * 1000:0.##}")) +
                                $" ({path.Count} points)");
                        }
                        // A path recorded only for the log is not kept.
                        if (!ends) path = null;
                        if (i == 0) pathA = path;
                        if (i == at.Count - 1) pathB = path;
                        stop[i] = stopped;
                        return hit;
                    }

                    // The seam is the end point of each walk, in rim order. It stays null when the
                    // run has no depth.
                    var seam = d <= 0 ? null : at.Select((k, i) => WalkAt(k, i)).ToList();
                    // Cleared so that later walks, such as the next run's stop probes, don't add
                    // faces to this run's set.
                    visited = null;
                    // The first end is repeated, so the seam of a whole loop closes.
                    if (whole && seam != null) seam.Add(seam[0]);

                    // Between two walks that were both stopped, the strip follows the face's own border.
                    var mesh = seam;
                    // Where two walks in a row were both stopped, the face's own border between
                    // their ends is inserted. The strip's inner edge then follows that border
                    // rather than a chord across it.
                    if (seam != null && !whole && stop.Any(x => x))
                    {
                        mesh = new List<Vec3>();
                        for (var s = 0; s < seam.Count; s++)
                        {
                            mesh.Add(seam[s]);
                            if (s + 1 < seam.Count && stop[s] && stop[s + 1])
                                mesh.AddRange(Between(faces[runFace], seam[s], seam[s + 1], step * 0.1));
                        }
                    }

                    // Stopped walks at either end are cut off the seam; the last of them is kept as that end's corner.
                    Vec3? cornerA = null, cornerB = null;
                    if (seam != null && !whole)
                    {
                        // k0 is the first walk that was not stopped and k1 the last. When all
                        // walks were stopped they meet and nothing is cut off.
                        var k0 = 0; while (k0 < at.Count - 1 && stop[k0]) k0++;
                        var k1 = at.Count - 1; while (k1 > k0 && stop[k1]) k1--;
                        if (k1 - k0 >= 1)
                        {
                            // Example: stop = [T,T,F,F,T] gives k0 = 2 and k1 = 3. cornerA is
                            // seam[1], cornerB is seam[4], and the seam keeps seam[2..3].
                            if (k0 > 0 || k1 < at.Count - 1)
                            {
                                if (k0 > 0) cornerA = seam[k0 - 1];
                                if (k1 < at.Count - 1) cornerB = seam[k1 + 1];
                                seam = seam.GetRange(k0, k1 - k0 + 1);
                            }
                        }
                    }
                    if (seam != null)
                        r.Debug.Add($"run of edge {e} on face {runFace}: {count + 1} rim points, {at.Count} walks of {d*1000:0.###} mm, {stop.Count(x => x)} stopped at a neighbour face");

                    // Path is the trimmed seam, or null. The strip below uses the untrimmed mesh.
                    walked.Add((rp, seam, d, runSense, runFace, cornerA, cornerB, exclude, pathA, pathB));
                    if (mesh != null)
                    {
                        // The strip is closed with its own rim and the two end walks.
                        var poly = new List<Vec3>(rp);
                        if (pathB != null && pathB.Count > 2) poly.AddRange(pathB.GetRange(1, pathB.Count - 2));
                        poly.AddRange(mesh.AsEnumerable().Reverse());
                        if (pathA != null && pathA.Count > 2) poly.AddRange(pathA.GetRange(1, pathA.Count - 2).AsEnumerable().Reverse());
                        cutters.Add(poly);
                        bandOfRun[walked.Count - 1] = poly;
                        cutterFaces[poly] = exclude;
                        // The rim count lets Chart.Cut split this ring into its rim half and its
                        // seam half.
                        if (whole) loopBands[poly] = rp.Count;
                        r.Bands++;
                    }
                }

                // Where two runs meet, the corner between their strips is closed.
                if (runs.Count != 1)
                for (var k = 0; k < walked.Count; k++)
                {
                    // Each run is paired with the next, the last with the first, so every join of
                    // the loop is visited once.
                    var a = walked[k];
                    var b = walked[(k + 1) % walked.Count];
                    // The join point: the first rim point of b, which is also a's last, since each
                    // rim includes the next run's first point.
                    var v = b.RimPts[0];
                    // Chart coordinates near the join, used as the starting point for every OnCh
                    // projection.
                    var (vFace, vc, _) = Cast(v, -1);
                    var ch = charts[Math.Max(0, vFace)];
                    // Projects onto ch near vc. Both are captured by reference, so rebinding them
                    // changes every later OnCh call.
                    Vec2 OnCh(Vec3 p) => ch.Near(p, vc);

                    // One end of a strip whose neighbour is not walked on the same face: the gap
                    // between the end walk and the border is filled on that end's face.
                    void EndWedge(bool aCut)
                    {
                        // aCut means the end of run a, which runs into v. Otherwise it is the
                        // start of run b, which runs out of v.
                        var face = aCut ? a.Face : b.Face;
                        var depth = aCut ? a.D : b.D;
                        // Rebinds the chart and the start point that OnCh shares, so the rest of
                        // this fill works on the cut run's own face.
                        ch = charts[face];
                        vc = ch.Project(v);
                        // The rim point next to v on the cut run's side.
                        var from = aCut ? a.RimPts[a.RimPts.Count - 2] : b.RimPts[1];
                        // The face border from v, followed away from `from`, for up to ten depths
                        // plus a step. When v lies on no loop of the face, the other run's rim is
                        // used, oriented to lead away from v.
                        var line = EdgeFrom(faces[face], v, from, 10 * depth + step, false, aCut ? a.RimPts[0] : b.RimPts[b.RimPts.Count - 1])
                            ?? (aCut ? b.RimPts : a.RimPts.AsEnumerable().Reverse().ToList());
                        // The last segment of the cut run's seam near v, in chart coordinates: o1
                        // is the seam's end at this side.
                        var o0 = OnCh(aCut ? a.Path[a.Path.Count - 2] : b.Path[1]);
                        var o1 = OnCh(aCut ? a.Path[a.Path.Count - 1] : b.Path[0]);
                        // The border line in chart coordinates. Its first point is v's.
                        var stay = line.Select(p => OnCh(p)).ToList();
                        // The chart direction in which the cut run arrives at v along the border.
                        var edgeDir = (stay[0] - OnCh(from)).Normalized();
                        // The seam end counts only when both points lie strictly inside and are
                        // distinct, so it has a direction.
                        var endsOnFace = ch.Contains(o0, true) && ch.Contains(o1, true) && (o1 - o0).Length > 1e-12;
                        // The direction the seam's end is carried on from o1 to find the border.
                        var shadow = endsOnFace ? (o1 - o0).Normalized() : edgeDir;
                        // The 3D direction in which the rim reaches v.
                        var corner = (v - from).Normalized();
                        // The cut run's inward direction at v, the side its strip lies on.
                        var turn = aCut
                            ? Inward(v, a.RimPts[a.RimPts.Count - 1] - a.RimPts[a.RimPts.Count - 2], a.Sense, a.Face)
                            : Inward(v, b.RimPts[1] - b.RimPts[0], b.Sense, b.Face);

                        // The arc from the border point along the end walk to its end.
                        List<Vec2> Arc()
                        {
                            // The end walk's path, with its first and last points replaced by v's
                            // chart point and o1.
                            var walkPath = aCut ? a.PathB : b.PathA;
                            var arc = new List<Vec2> { stay[0] };
                            if (walkPath != null)
                                for (var s = 1; s + 1 < walkPath.Count; s++)
                                    arc.Add(ch.Near(walkPath[s], arc[arc.Count - 1]));
                            arc.Add(o1);
                            return arc;
                        }

                        Vec2? meet = null;
                        var meetAt = -1;
                        // The border is scanned segment by segment for a crossing with the ray
                        // from o1 along shadow.
                        for (var s = 0; s + 1 < stay.Count && meet == null; s++)
                        {
                            var after = line[s + 1] - v;
                            // The scan ends once the border no longer reaches the inward side,
                            // taken as less than 1% of a segment's length along turn.
                            if (after.Length > 1e-9 && after.Dot(turn) <= 0.01 * after.Length) break;

                            // Passing o1 − shadow and o1 makes the ray start at o1 and run on
                            // along shadow.
                            meet = Cross(o1 - shadow, o1, stay[s], stay[s + 1]);
                            meetAt = s;
                        }
                        List<Vec2> fill = null;
                        if (meet != null)
                        {
                            // The last walk cut off this end for reaching a stop face, if any.
                            var cornerAt = aCut ? a.StopB : b.StopA;
                            var w = 1;
                            // w becomes the index just after the border segment nearest that
                            // corner, so the fill's border part stops there.
                            if (cornerAt.HasValue)
                            {
                                var bd = double.MaxValue;
                                for (var s = 0; s + 1 < line.Count; s++)
                                {
                                    var ab = line[s + 1] - line[s];
                                    var dl = ab.Dot(ab);
                                    var tq = dl < 1e-24 ? 0 : Math.Max(0, Math.Min(1, (cornerAt.Value - line[s]).Dot(ab) / dl));
                                    var dd = (line[s] + ab * tq - cornerAt.Value).Length;
                                    if (dd < bd) { bd = dd; w = s + 1; }
                                }
                            }
                            // With a corner, the fill runs corner → o1 → crossing. Without one it
                            // runs along the end walk from v to o1 and then to the crossing.
                            // Either way it returns along the border: with meetAt 3 and w 1 it
                            // adds stay[3], stay[2] and stay[1].
                            fill = cornerAt.HasValue
                                ? new List<Vec2> { OnCh(cornerAt.Value), o1 }
                                : Arc();
                            fill.Add(meet.Value);
                            for (var s = meetAt; s >= w; s--)
                                fill.Add(stay[s]);
                        }
                        else if (stay.Count > 1 && edgeDir.Length > 0.5)
                        {
                            // No crossing: the shape of the border near v decides whether to widen
                            // the arc or to spare a fold.
                            var start0 = stay[0];
                            var round0 = Arc();
                            // Within about two depths along the border: sep records a point on the
                            // inward side, with apart its furthest reach ahead along the rim. flat
                            // records a point on the outward side. nearAt is the first point at
                            // least min(1e-3, depth) from v.
                            var apart = 0.0; var along = 0.0; var sep = false; var flat = false; var nearAt = -1;
                            if (turn.Length > 0.5)
                                for (var s = 1; s < line.Count && along <= 2 * depth + step; s++)
                                {
                                    along += (line[s] - line[s - 1]).Length;
                                    var wv = line[s] - v;
                                    var tw = wv.Dot(turn);
                                    if (tw > 0.01 * wv.Length) { sep = true; apart = Math.Max(apart, wv.Dot(corner)); }
                                    else if (tw < -0.01 * wv.Length) flat = true;
                                    if (nearAt < 0 && wv.Length >= Math.Min(1e-3, depth)) nearAt = s;
                                }
                            // The 3D length of one chart unit along edgeDir from v, the larger of
                            // the two ways and clamped into the domain. It turns the depth into
                            // chart units.
                            var toward = Math.Max((ch.PIn(start0 + edgeDir) - ch.PIn(start0)).Length,
                                                  (ch.PIn(start0 - edgeDir) - ch.PIn(start0)).Length);
                            if (sep && apart > 0 && toward > 1e-15)
                            {
                                // The border turns away: the arc is widened along the edge by the depth.
                                var widen = depth / toward;
                                // Example: depth 0.002 and 0.0005 per chart unit give 4 units. The
                                // fill is the arc followed by the same arc reversed and shifted 4
                                // units along edgeDir.
                                fill = new List<Vec2>(round0);
                                for (var f = round0.Count - 1; f >= 0; f--) fill.Add(round0[f] + edgeDir * widen);
                            }
                            else if (!sep && flat && nearAt > 0)
                            {
                                // The border folds back along the strip: the part of the strip beside
                                // the fold is kept rather than cut.
                                if (bandOfRun.TryGetValue(aCut ? k : (k + 1) % walked.Count, out var band))
                                {
                                    // The unit direction from the border point back to v.
                                    var back = (v - line[nearAt]).Normalized();
                                    // Used only when that border point lies outward of v by more
                                    // than 0.26 of the unit direction, and ahead of v along the
                                    // rim.
                                    if (back.Dot(turn) > 0.26 && back.Dot(corner) < 0)
                                    {
                                        // In chart coordinates, the line from v away from the
                                        // border point; the cut run's seam is searched for a
                                        // crossing with it.
                                        var fold = (start0 - stay[nearAt]).Normalized();
                                        // The cut run's own seam, ordered to start at its end near
                                        // v.
                                        var other = aCut ? a.Path.AsEnumerable().Reverse().ToList() : b.Path;
                                        var trail = new List<Vec2> { o1 };
                                        var walkedLen = 0.0;
                                        Vec2? hit = null;
                                        // The seam is followed for up to four depths, and stops at
                                        // the first crossing.
                                        for (var s = 1; s < other.Count && walkedLen <= 4 * depth && hit == null; s++)
                                        {
                                            walkedLen += (other[s] - other[s - 1]).Length;
                                            var nx = ch.Near(other[s], trail[trail.Count - 1]);
                                            var seg = nx - trail[trail.Count - 1];
                                            var rel = trail[trail.Count - 1] - start0;
                                            // The 2D cross products solve start0 + fold·t =
                                            // segment start + seg·u. t must be positive and u must
                                            // lie in [0,1], with a little slack.
                                            var det = fold.X * seg.Y - fold.Y * seg.X;
                                            if (Math.Abs(det) > 1e-15)
                                            {
                                                var t = (rel.X * seg.Y - rel.Y * seg.X) / det;
                                                var u = (rel.X * fold.Y - rel.Y * fold.X) / det;
                                                if (t > 0 && u >= -1e-9 && u <= 1.000000001) hit = start0 + fold * t;
                                            }
                                            if (hit == null) trail.Add(nx);
                                        }
                                        if (hit != null)
                                        {
                                            // The spared piece: the end walk from v to o1, the
                                            // seam followed back to the crossing, and the crossing
                                            // itself. Cut subtracts it from the strip on this
                                            // face.
                                            var keep = new List<Vec2>(round0);
                                            for (var s = 1; s < trail.Count; s++) keep.Add(trail[s]);
                                            keep.Add(hit.Value);
                                            if (!keeps.TryGetValue(band, out var kept))
                                                keeps[band] = kept = new List<(int Face, List<Vec2> Points)>();
                                            kept.Add((face, keep));
                                            r.Debug.Add($"run end at {v.X*1000:0.##},{v.Y*1000:0.##},{v.Z*1000:0.##}: the edge that stays carried on to the walked line ({keep.Count} points kept)");
                                        }
                                    }
                                }
                            }
                        }

                        // The border point used for the debug line is the sixth, or the last when
                        // the border is shorter.
                        var mid = line[Math.Min(5, line.Count - 1)];
                        var last = line[line.Count - 1];
                        var endP = ch.P(o1);
                        var beforeP = ch.P(o0);
                        r.Debug.Add($"run end at {v.X*1000:0.##},{v.Y*1000:0.##},{v.Z*1000:0.##} (face {face}): boundary of {stay.Count} points, " +
                            (meet.HasValue ? $"the walked line meets it at point {meetAt}" : "the walked line does not meet it") +
                            $", walk ends {(o1 - o0).Length:0.###} apart (parameters), fill {(fill == null ? "none" : fill.Count.ToString() + " points")}" +
                            $"; boundary goes {line[0].X*1000:0.##},{line[0].Y*1000:0.##},{line[0].Z*1000:0.##} > " +
                            $"{mid.X*1000:0.##},{mid.Y*1000:0.##},{mid.Z*1000:0.##} > " +
                            $"{last.X*1000:0.##},{last.Y*1000:0.##},{last.Z*1000:0.##}, " +
                            $"walk end {endP.X*1000:0.##},{endP.Y*1000:0.##},{endP.Z*1000:0.##} " +
                            $"(the one before {beforeP.X*1000:0.##},{beforeP.Y*1000:0.##},{beforeP.Z*1000:0.##}), ends on face {endsOnFace}");
                        // A fill is kept per face for Cut and also added to Cutters, mapped into
                        // 3D with clamping.
                        if (fill != null)
                        {
                            if (!fills.TryGetValue(face, out var faceFills)) fills[face] = faceFills = new List<List<Vec2>>();
                            faceFills.Add(fill);
                            r.Cutters.Add(fill.Select(p => ch.PIn(p)).ToList());
                            r.Wedges++;
                        }
                    }

                    // Both runs have seams on the same face: one corner piece bridges them.
                    // Otherwise each side with a seam gets its own end fill.
                    if (a.Path != null && b.Path != null && a.Face == b.Face)
                    {
                        // Sharp: the two last walks met where they cross; round: a fan of walks about the vertex.
                        List<Vec3> fan = null;
                        // The corner may cut every face either run's walks crossed.
                        var exclude = new HashSet<int>(a.Exclude.Concat(b.Exclude));
                        if (!round)
                        {
                            // Extends a's last seam segment forward and b's first segment
                            // backward, and finds where the two lines meet at or beyond a's end.
                            var meet = Meet(OnCh(a.Path[a.Path.Count - 2]), OnCh(a.Path[a.Path.Count - 1]), OnCh(b.Path[1]), OnCh(b.Path[0]));
                            // A meeting point further than ten times the larger depth from v is
                            // refused, and a round fan is used instead.
                            if (meet.HasValue && (ch.P(meet.Value) - v).Length < 10 * Math.Max(a.D, b.D))
                                fan = new List<Vec3> { v, a.Path[a.Path.Count - 1], ch.P(meet.Value), b.Path[0] };
                        }
                        if (fan == null)
                        {
                            // The inward directions of both runs at v, the two sides of the fan.
                            var ta = Inward(v, a.RimPts[a.RimPts.Count - 1] - a.RimPts[a.RimPts.Count - 2], a.Sense, a.Face);
                            var tb = Inward(v, b.RimPts[1] - b.RimPts[0], b.Sense, b.Face);
                            var angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, ta.Dot(tb))));
                            // One part per 5 degrees, at least two. A right angle gives 18 parts
                            // and 19 walks.
                            var parts = Math.Max(2, (int)Math.Ceiling(angle / (Math.PI / 36)));
                            fan = new List<Vec3> { v };
                            // The fan's walks add their faces to the corner's combined set.
                            visited = exclude;
                            for (var f = 0; f <= parts; f++)
                            {
                                var t = (double)f / parts;
                                // Each walk's direction is blended linearly between the two sides
                                // and normalised, and its depth moves linearly from a's to b's.
                                fan.Add(Walk(v, (ta * (1 - t) + tb * t).Normalized(), a.D + (b.D - a.D) * t));
                            }
                            visited = null;
                        }
                        cutters.Add(fan);
                        cutterFaces[fan] = exclude;
                        r.Wedges++;
                    }
                    else
                    {
                        if (a.Path != null) EndWedge(true);
                        if (b.Path != null) EndWedge(false);
                    }
                }
            }

            // Strips and corners follow the end fills already in Cutters.
            r.Cutters.AddRange(cutters);
            // One box per cutter, in the same order, so Cut can skip faces quickly.
            var cutBoxes = cutters.Select(Box3.Of).ToList();

            for (var fi = 0; fi < charts.Count; fi++)
            {
                var fr = new FaceResult();
                // Each face cuts only the cutters whose face set holds its index, gets its own
                // fills, and keeps only the spared pieces registered for it.
                r.Slivers += charts[fi].Cut(cutters, cutBoxes, loopBands, fr,
                    c => !cutterFaces.TryGetValue(c, out var owner) || owner.Contains(fi),
                    fills.TryGetValue(fi, out var fill) ? fill : null,
                    c => keeps.TryGetValue(c, out var k) ? k.Where(z => z.Face == fi).Select(z => z.Points).ToList() : null);
                r.Faces.Add(fr);
            }
            // Nothing left anywhere, or strips were made but every face stayed untouched: the note
            // says so and no new edges are computed. Otherwise new edges are measured against the
            // outline and every face loop.
            if (!r.Regions.Any()) r.Note = "the retract removes the whole surface";
            else if (r.Bands > 0 && r.Faces.All(f => f.Untouched)) r.Note = "nothing is cut (the distances are too small)";
            else NewEdgesOf(r, outline.Concat(faces.SelectMany(f => f.Loops)).ToList(), step);

            // Shared border lengths are filled in every case, with zero for untouched faces.
            SharedOf(r, faces, outline, step);
            return r;
        }

        // The parts of the trimmed regions' borders that do not lie on an original border loop.
        static void NewEdgesOf(Result r, IList<Boundary> outline, double step)
        {
            // Every loop, outer and hole, of the regions on faces that were actually cut.
            var bands = r.Faces.Where(f => !f.Untouched).SelectMany(f => f.Regions)
                .SelectMany(g => new[] { g.Outer }.Concat(g.Holes)).ToList();
            if (bands.Count == 0) return;
            var tol = step * 0.1;
            // Original segments whose box misses all these loops are set aside at once.
            var near = Box3.Of(bands.SelectMany(l => l));
            // Each original loop gives one segment per point, the last closing back to the first.
            var old = outline.SelectMany(b => b.Points.Select((p, i) => (a: p, z: b.Points[(i + 1) % b.Points.Count])))
                .Where(sg => near.Meets(Box3.Of(new[] { sg.a, sg.z }), tol))
                .Select(sg => (sg.a, sg.z, box: Box3.Of(new[] { sg.a, sg.z }))).ToList();
            // A point counts as on an original border when it lies within a tenth of a step of any
            // original segment.
            bool onCut(Vec3 q)
            {
                foreach (var (a, b, box) in old)
                {
                    if (!box.Holds(q, tol)) continue;
                    var ab = b - a; var l2 = ab.Dot(ab);
                    var t = l2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, (q - a).Dot(ab) / l2));
                    if ((a + ab * t - q).Length < tol) return true;
                }
                return false;
            }

            foreach (var band in bands)
            {
                var n = band.Count;
                if (n < 2) continue;
                // mark[i] is true when loop point i lies on an original border.
                var mark = Enumerable.Range(0, n).Select(i => onCut(band[i])).ToArray();
                // No point is on an original border: the whole loop is new and is closed by
                // repeating its first point.
                if (mark.All(x => !x)) { r.NewEdges.Add(band.Concat(new[] { band[0] }).ToList()); continue; }
                // Every point is on an original border, so nothing is new.
                if (mark.All(x => x)) continue;
                // The scan starts at a marked point, so each unmarked stretch is seen in one
                // piece.
                var start = Array.FindIndex(mark, x => x);
                List<Vec3> run = null;
                for (var i = 1; i <= n; i++)
                {
                    var j = (start + i) % n;
                    if (!mark[j])
                    {
                        // A new stretch begins with the marked point before it and ends with the
                        // marked point after it. Example: [T,F,F,T] gives points 0, 1, 2 and 3.
                        if (run == null) run = new List<Vec3> { band[(j - 1 + n) % n] };
                        run.Add(band[j]);
                    }
                    else if (run != null)
                    {
                        run.Add(band[j]); r.NewEdges.Add(run); run = null;
                    }
                }
            }

        }

        // For each kept region, the length of its border that lies on the face's own loops but
        // not on the outline that was cut.
        static void SharedOf(Result r, IList<FaceInput> faces, IList<Boundary> outline, double step)
        {
            // The same tolerance as in NewEdgesOf: a tenth of a step.
            var tol = step * 0.1;
            // The segments of the given loops whose boxes meet the region's box.
            List<(Vec3 A, Vec3 B, Box3 Box)> cutterWalls(IEnumerable<Boundary> loops, Box3 near) =>
                loops.SelectMany(b => b.Points.Select((p, i) => (A: p, B: b.Points[(i + 1) % b.Points.Count])))
                    .Select(sg => (sg.A, sg.B, Box: Box3.Of(new[] { sg.A, sg.B })))
                    .Where(sg => near.Meets(sg.Box, tol)).ToList();
            bool runNear(List<(Vec3 A, Vec3 B, Box3 Box)> segs, Vec3 q)
            {
                foreach (var (a, b, box) in segs)
                {
                    if (!box.Holds(q, tol)) continue;
                    var ab = b - a; var l2 = ab.Dot(ab);
                    var t = l2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, (q - a).Dot(ab) / l2));
                    if ((a + ab * t - q).Length < tol) return true;
                }
                return false;
            }

            for (var s = 0; s < r.Faces.Count; s++)
            {
                var fr = r.Faces[s];
                // One length per region, in the order of Regions.
                fr.Shared.Clear();
                foreach (var (outer, holes) in fr.Regions)
                {
                    double shared = 0;
                    // Untouched faces get zero.
                    if (!fr.Untouched)
                    {
                        var near = Box3.Of(outer);
                        var own = cutterWalls(faces[s].Loops, near);
                        var open = cutterWalls(outline, near);
                        // On the face's own loops but not on the outline that was cut.
                        bool onKeptOnly(Vec3 q) => runNear(own, q) && !runNear(open, q);
                        foreach (var loop in new[] { outer }.Concat(holes))
                        {
                            var on = loop.Select(onKeptOnly).ToArray();
                            // A segment counts when both its end points qualify. Its full 3D
                            // length is added, for the outer loop and every hole.
                            for (var i = 0; i < loop.Count; i++)
                                if (on[i] && on[(i + 1) % loop.Count])
                                    shared += (loop[(i + 1) % loop.Count] - loop[i]).Length;
                        }
                    }
                    fr.Shared.Add(shared);
                }
            }
        }

        // From a point on one of the face's loops, the loop followed towards along, up to maxLen,
        // within one edge if asked, and up to until if given.
        static List<Vec3> EdgeFrom(FaceInput f, Vec3 v, Vec3 along, double maxLen, bool oneEdge = true, Vec3? until = null)
        {
            // The nearest vertex of any of the face's loops to v.
            Boundary best = null;
            int b = -1;
            double dist = double.MaxValue;
            foreach (var l in f.Loops)
                for (var i = 0; i < l.Points.Count; i++)
                {
                    double d = (l.Points[i] - v).Length;
                    if (d < dist) { dist = d; best = l; b = i; }
                }
            // v must lie within 1e-5 of a loop vertex, or there is no line.
            if (best == null || dist > 1e-5) return null;
            var m = best.Points.Count;
            Vec3 At(int i) => best.Points[((i % m) + m) % m];
            int Seg(int i) => best.Edge[((i % m) + m) % m];
            var dirn = (along - v).Normalized();
            // From v the loop goes to whichever neighbour points less toward `along`.
            var towardNext = ((At(b + 1) - v).Normalized()).Dot(dirn) < ((At(b - 1) - v).Normalized()).Dot(dirn);
            // The edge id of the first segment taken, which oneEdge holds the line to.
            var e = towardNext ? Seg(b) : Seg(b - 1);
            var step = towardNext ? 1 : -1;
            var pts = new List<Vec3> { v };
            double len = 0;
            // At most one lap of the loop, and it stops once the length reaches maxLen.
            for (var i = 1; i < m && len < maxLen; i++)
            {
                // The edge id read is that of the segment just crossed, whichever way the line
                // goes.
                if (oneEdge && (towardNext ? Seg(b + i - 1) : Seg(b - i)) != e) break;
                var q = At(b + step * i);
                len += (q - pts[pts.Count - 1]).Length;
                pts.Add(q);
                // Reaching within 1e-5 of until ends the line there.
                if (until.HasValue && (q - until.Value).Length < 1e-5) break;
            }
            // A line with only v on it is returned as null.
            return pts.Count < 2 ? null : pts;
        }

        // The shorter way along the face's loop between two points that lie on it.
        static List<Vec3> Between(FaceInput f, Vec3 a, Vec3 b, double tol)
        {
            foreach (var l in f.Loops)
            {
                var m = l.Points.Count;
                // Loops with fewer than three points are skipped.
                if (m < 3) continue;
                var (ia, da) = Closest(l, a);
                if (da > tol) continue;
                var (ib, db) = Closest(l, b);
                // b off this loop, or on the same segment as a, gives an empty list. The remaining
                // loops are not tried once a has matched.
                if (db > tol || ia == ib) return new List<Vec3>();
                // Forward: from the point after a's segment start up to b's segment start.
                var up = new List<Vec3>(); for (var i = (ia + 1) % m; ; i = (i + 1) % m) { up.Add(l.Points[i]); if (i == ib) break; }
                // Backward: from a's segment start down to the point after b's segment start.
                var dn = new List<Vec3>(); for (var i = ia; ; i = (i - 1 + m) % m) { dn.Add(l.Points[i]); if (i == (ib + 1) % m) break; }
                // Length of a way including the gaps from a to its first point and from its last
                // point to b. A way needs at least one point.
                double len(List<Vec3> w) => (w[0] - a).Length + (b - w[w.Count - 1]).Length + Enumerable.Range(1, w.Count - 1).Sum(i => (w[i] - w[i - 1]).Length);
                // The shorter way is returned, the forward one on a tie.
                return len(up) <= len(dn) ? up : dn;
            }
            // Empty when no loop with three or more points has a within tol.
            return new List<Vec3>();
        }

        // The segment of a loop nearest a point, and how far the point is from it.
        static (int Index, double Dist) Closest(Boundary lp, Vec3 q)
        {
            // Stays -1 for a loop with no points. Otherwise it is the start index of the nearest
            // segment, with the last segment closing back to point 0.
            var best = -1;
            var bestDist = double.MaxValue;
            for (var i = 0; i < lp.Points.Count; i++)
            {
                var a = lp.Points[i];
                var ab = lp.Points[(i + 1) % lp.Points.Count] - a;
                var l2 = ab.Dot(ab);
                var t = l2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, (q - a).Dot(ab) / l2));
                var d = (a + ab * t - q).Length;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            // Distance is to the segment itself, clamped to its ends.
            return (best, bestDist);
        }

        /// <summary>
        /// Wraps into [0, Scale). With Scale 10000, 10500 becomes 500 and -200 becomes 9800.
        /// </summary>
        static double Mod(double x) => x - Math.Floor(x / Scale) * Scale;

        // Carries a walk's direction onto a neighbour face across the fold between their normals.
        static Vec3 Turn(Vec3 dir, Vec3 n0, Vec3 n1, Func<Vec3, bool> onNew, Vec3 at)
        {
            // The fold axis between the two faces, square to both normals.
            var a = n0.Cross(n1);
            // Parallel normals give no axis, so the direction is only flattened into the new
            // face's tangent plane.
            if (a.Length < 1e-6) // parallel normals: ride the tangent
            {
                var o = dir - n1 * dir.Dot(n1);
                return o.Length > 1e-12 ? o.Normalized() : dir;
            }
            a = a.Normalized();
            // The part of the direction along the fold axis is kept, and the rest goes to the new
            // face.
            var c = dir.Dot(a);
            var s = Math.Sqrt(Math.Max(0, 1 - c * c));
            // a × n1 lies in the new face's tangent plane, square to the axis, so ra and rb are
            // the two unit directions there with the same part along the axis.
            var ra = (a * c + a.Cross(n1).Normalized() * s).Normalized();
            var rb = (a * c - a.Cross(n1).Normalized() * s).Normalized();
            // The second way is taken only when it stays on the new face and the first does not.
            if (!onNew(at + ra * SliverWidth) && onNew(at + rb * SliverWidth)) return rb;
            // ra is kept unless a probe SliverWidth along ra leaves the new face while one along
            // rb stays on it.
            return ra;
        }

        /// <summary>
        /// Union of the given paths under the given fill rule.
        /// </summary>
        static PathsD Union(PathsD paths, FillRule rule)
        {
            var clipper = new ClipperD(Decimals);
            clipper.AddSubject(paths);
            var result = new PathsD();
            clipper.Execute(ClipType.Union, rule, result);
            return result;
        }

        /// <summary>
        /// a minus b under the non-zero fill rule.
        /// </summary>
        static PathsD Difference(PathsD a, PathsD b)
        {
            var clipper = new ClipperD(Decimals);
            clipper.AddSubject(a);
            clipper.AddClip(b);
            var result = new PathsD();
            clipper.Execute(ClipType.Difference, FillRule.NonZero, result);
            return result;
        }

        /// <summary>
        /// The overlap of a and b under the non-zero fill rule.
        /// </summary>
        static PathsD Intersect(PathsD a, PathsD b)
        {
            var clipper = new ClipperD(Decimals);
            clipper.AddSubject(a);
            clipper.AddClip(b);
            var result = new PathsD();
            clipper.Execute(ClipType.Intersection, FillRule.NonZero, result);
            return result;
        }

        /// <summary>Where the line through a0 and a1 meets the line through b0 and b1, if that is at or beyond a1.</summary>
        static Vec2? Meet(Vec2 a0, Vec2 a1, Vec2 b0, Vec2 b1)
        {
            // u and w are the two line directions, and det is their 2D cross product.
            var u = a1 - a0;
            var w = b1 - b0;
            var det = u.X * w.Y - u.Y * w.X;
            // Near-parallel lines, judged relative to both lengths, have no meeting point.
            if (Math.Abs(det) < 1e-12 * u.Length * w.Length) return null;

            var d = b0 - a0;
            var t = (d.X * w.Y - d.Y * w.X) / det;
            // t is the position along a as a multiple of a1 − a0, so t of at least 1 is at or
            // beyond a1. Example: a from (0,0) to (1,0) and b on x = 3 give t = 3 and the point
            // (3,0).
            if (t < 0.999999999) return null;
            return a0 + u * t;
        }

        // Where the ray from o1 onwards, along o0→o1, crosses segment s0–s1.
        static Vec2? Cross(Vec2 o0, Vec2 o1, Vec2 s0, Vec2 s1)
        {
            // The ray runs from o1 onward in the direction o1 − o0.
            var u = o1 - o0;
            var w = s1 - s0;
            var det = u.X * w.Y - u.Y * w.X;
            // A ray parallel to the segment has no crossing.
            if (Math.Abs(det) < 1e-15) return null;

            var d = s0 - o1;
            var t = (d.X * w.Y - d.Y * w.X) / det;
            var sp = (d.X * u.Y - d.Y * u.X) / det;
            // t ≥ 0 keeps the crossing on the ray, and sp in [0,1] keeps it on the segment, with a
            // little slack at both ends.
            if (t < 0 || sp < -1e-9 || sp > 1.000000001) return null;
            return o1 + u * t;
        }

        /// <summary>When set, the first and last walks of every run are logged point by point.</summary>
        public static bool TracePaths =
            Environment.GetEnvironmentVariable("SWPM_RETRACT_PATHS") == "1";

        // A face's trimmed region in its parameter chart, where the domain maps onto 0..Scale
        // on each axis; a closed direction is laid out as u and repeated a period either side.
        sealed class Chart
        {
            /// <summary>
            /// The face's surface. All chart points map back through it.
            /// </summary>
            readonly NurbsSurface s;
            readonly double step;
            /// <summary>
            /// Chart units per unit of u, so that u's domain spans 0..Scale. sv does the same for
            /// v.
            /// </summary>
            readonly double su;
            readonly double sv;
            /// <summary>
            /// True when one parameter direction closes on itself. Chart x then repeats every
            /// Scale.
            /// </summary>
            readonly bool wrap;
            /// <summary>
            /// Set when v is the closed direction. Swapping the axes keeps the closed direction on
            /// chart x.
            /// </summary>
            readonly bool swap;
            public string Note;
            /// <summary>
            /// The face's region in chart coordinates, as Clipper paths.
            /// </summary>
            PathsD _region;
            /// <summary>
            /// The face's 3D box, grown, used to skip cutters and Cast candidates quickly.
            /// </summary>
            Box3 _box;
            /// <summary>
            /// The longest 3D distance one chart unit spans on the face. It converts 3D widths into
            /// chart units.
            /// </summary>
            double _metric;
            const int GridN = 160;
            /// <summary>
            /// One cell per GridN × GridN: +1 inside the region, -1 outside, 0 near its border,
            /// where Side falls back to the exact test.
            /// </summary>
            sbyte[] _grid;
            /// <summary>
            /// The grid's origin, two cells below the region's lowest x and y. _gw and _gh are the
            /// cell sizes.
            /// </summary>
            double _gx;
            double _gy;
            double _gw;
            double _gh;
            /// <summary>
            /// Loops that go once or more around a closed face, each stored with its period shift.
            /// </summary>
            readonly List<Loop> _around = new List<Loop>();

            /// <summary>
            /// The order matters: BuildRegion needs wrap, swap and the scales. BuildGrid needs the
            /// region. Measure needs Contains, and so the grid.
            /// </summary>
            public Chart(FaceInput f, double step)
            {
                s = f.Surface;
                this.step = step;
                // Two surface points closer than SliverArea count as the same.
                bool Same(Vec3 p, Vec3 q) => (p - q).Length < SliverArea;
                // The face closes in u when its two u ends coincide at five evenly spaced values
                // of v.
                var wrapU = Enumerable.Range(0, 5).All(k =>
                    Same(s.Point(s.UMin, s.VMin + (s.VMax - s.VMin) * k / 4.0), s.Point(s.UMax, s.VMin + (s.VMax - s.VMin) * k / 4.0)));
                // v is only tested when u does not close, so at most one direction wraps.
                var wrapV = !wrapU && Enumerable.Range(0, 5).All(k =>
                    Same(s.Point(s.UMin + (s.UMax - s.UMin) * k / 4.0, s.VMin), s.Point(s.UMin + (s.UMax - s.UMin) * k / 4.0, s.VMax)));
                wrap = wrapU | wrapV;
                swap = wrapV;
                // u's domain width maps onto Scale. A width of 2 gives 5000 chart units per unit
                // of u.
                su = Scale / (s.UMax - s.UMin);
                sv = Scale / (s.VMax - s.VMin);
                BuildRegion(f);
                BuildGrid();
                Measure(f);
            }

            /// <summary>
            /// The point lies in the face's grown box, widened by reach.
            /// </summary>
            public bool MayHold(Vec3 p, double reach) => _box.Holds(p, reach);

            // The face's bounding box and the longest distance one chart unit spans on it.
            void Measure(FaceInput f)
            {
                // The face's loop points seed the box.
                var pts = new List<Vec3>();
                foreach (var l in f.Loops) pts.AddRange(l.Points);
                var samples = new List<Vec2>();
                // A 17 by 17 lattice over the region's extent, keeping the points inside, plus
                // about 32 points along each border path.
                if (_region != null && _region.Count > 0)
                {
                    var x0 = _region.Min(p => p.Min(q => q.x));
                    var x1 = _region.Max(p => p.Max(q => q.x));
                    var y0 = _region.Min(p => p.Min(q => q.y));
                    var y1 = _region.Max(p => p.Max(q => q.y));
                    for (var i = 0; i <= 16; i++)
                        for (var j = 0; j <= 16; j++)
                        {
                            var c = new Vec2(x0 + (x1 - x0) * i / 16.0, y0 + (y1 - y0) * j / 16.0);
                            if (Contains(c)) samples.Add(c);
                        }
                    foreach (var path in _region)
                        for (var i = 0; i < path.Count; i += Math.Max(1, path.Count / 32))
                            samples.Add(new Vec2(path[i].x, path[i].y));
                }
                var metric = 0.0;
                foreach (var u in samples)
                {
                    var at = P(u);
                    pts.Add(at);
                    // The 3D distance of one chart unit in x from each sample. The step goes
                    // backwards at the far edge unless x wraps.
                    metric = Math.Max(metric, (P(new Vec2(u.X + (wrap || u.X + 1 <= Scale ? 1 : -1), u.Y)) - at).Length);
                    metric = Math.Max(metric, (P(new Vec2(u.X, u.Y + (u.Y + 1 <= Scale ? 1 : -1))) - at).Length);
                }
                // When no sample gave a length, the surface's Size over Scale is used, never less
                // than 1e-12.
                _metric = metric > 1e-15 ? metric : Math.Max(1e-12, s.Size() / Scale);
                _box = pts.Count > 0 ? Box3.Of(pts) : Box3.Of(new[] { s.Point(s.UMin, s.VMin), s.Point(s.UMax, s.VMax) });
                // Grown by 5% of its diagonal plus 1e-6, so points near the face still count.
                _box = _box.Grown(0.05 * _box.Diagonal + 1e-6);
            }

            // A coarse grid over the region: cells away from its border know their side at once.
            void BuildGrid()
            {
                // Stays null for an empty or flat region, and Side then always uses the exact
                // test.
                _grid = null;
                if (_region == null || _region.Count == 0) return;
                var x0 = _region.Min(p => p.Min(q => q.x));
                var x1 = _region.Max(p => p.Max(q => q.x));
                var y0 = _region.Min(p => p.Min(q => q.y));
                var y1 = _region.Max(p => p.Max(q => q.y));
                // The negated form also refuses NaN extents.
                if (!(x1 - x0 > 1e-9) || !(y1 - y0 > 1e-9)) return;
                var n = GridN;
                // The region's extent spans n − 4 cells, leaving two spare cells on each side.
                // With n = 160, 10000 chart units give cells about 64.1 wide.
                _gw = (x1 - x0) / (n - 4);
                _gh = (y1 - y0) / (n - 4);
                _gx = x0 - 2 * _gw;
                _gy = y0 - 2 * _gh;
                // Border cells: every cell a region segment passes through, padded by one cell all
                // round.
                var edge = new bool[n * n];
                foreach (var path in _region)
                    for (var k = 0; k < path.Count; k++)
                    {
                        var p0 = path[k];
                        var p1 = path[(k + 1) % path.Count];
                        // Segment ends in grid units.
                        var ax = (p0.x - _gx) / _gw;
                        var ay = (p0.y - _gy) / _gh;
                        var bx = (p1.x - _gx) / _gw;
                        var by = (p1.y - _gy) / _gh;
                        // The columns the segment spans. Each column's rows come from the
                        // segment's y where it enters and leaves that column.
                        var c0 = (int)Math.Floor(Math.Min(ax, bx));
                        var c1 = (int)Math.Floor(Math.Max(ax, bx));
                        for (var cx = c0; cx <= c1; cx++)
                        {
                            // The part of the segment inside column cx, clamped to the column.
                            var xa = Math.Max(Math.Min(ax, bx), cx);
                            var xb = Math.Min(Math.Max(ax, bx), cx + 1);
                            var ya = ay;
                            var yb = by;
                            if (Math.Abs(bx - ax) > 1e-12)
                            {
                                ya = ay + (by - ay) * (xa - ax) / (bx - ax);
                                yb = ay + (by - ay) * (xb - ax) / (bx - ax);
                            }
                            // The rows crossed within this column, padded by one cell when marked.
                            var r0 = (int)Math.Floor(Math.Min(ya, yb));
                            var r1 = (int)Math.Floor(Math.Max(ya, yb));
                            for (var i = Math.Max(0, cx - 1); i <= Math.Min(n - 1, cx + 1); i++)
                                for (var j = Math.Max(0, r0 - 1); j <= Math.Min(n - 1, r1 + 1); j++)
                                    edge[i + n * j] = true;
                        }
                    }
                // Zero means not yet classified, and border cells stay zero.
                var grid = new sbyte[n * n];
                var stack = new Stack<int>();
                for (var c = 0; c < n * n; c++)
                {
                    if (edge[c] || grid[c] != 0) continue;
                    // Each unclassified open cell is tested once at its centre. A flood fill then
                    // gives that side to every open cell it can reach, stopping at border cells.
                    var side = (sbyte)(Exact(new Vec2(_gx + (c % n + 0.5) * _gw, _gy + (c / n + 0.5) * _gh), out _) ? 1 : -1);
                    grid[c] = side;
                    stack.Push(c);
                    while (stack.Count > 0)
                    {
                        var q = stack.Pop();
                        var qx = q % n;
                        var qy = q / n;
                        if (qx > 0 && !edge[q - 1] && grid[q - 1] == 0) { grid[q - 1] = side; stack.Push(q - 1); }
                        if (qx < n - 1 && !edge[q + 1] && grid[q + 1] == 0) { grid[q + 1] = side; stack.Push(q + 1); }
                        if (qy > 0 && !edge[q - n] && grid[q - n] == 0) { grid[q - n] = side; stack.Push(q - n); }
                        if (qy < n - 1 && !edge[q + n] && grid[q + n] == 0) { grid[q + n] = side; stack.Push(q + n); }
                    }
                }
                // Published only once it is complete.
                _grid = grid;
            }

            /// <summary>
            /// True inside the region, by even-odd over its paths, or on any path. `on` is set when
            /// the point lies on a path.
            /// </summary>
            bool Exact(Vec2 c, out bool on)
            {
                on = false;
                var inside = 0;
                foreach (var path in _region)
                {
                    // Two decimal places of precision for the on-border test.
                    var res = Clipper.PointInPolygon(new PointD(c.X, c.Y), path, 2);
                    if (res == PointInPolygonResult.IsOn)
                    {
                        on = true;
                        return true;
                    }
                    if (res == PointInPolygonResult.IsInside) inside++;
                }
                // Odd counts are inside: inside an outer path but inside no hole path within it.
                return inside % 2 == 1;
            }

            // +1 inside the region, -1 outside, 0 on its border.
            int Side(Vec2 c)
            {
                // The grid answers at once for cells clear of the border.
                if (_grid != null)
                {
                    var gx = (c.X - _gx) / _gw;
                    var gy = (c.Y - _gy) / _gh;
                    // Outside the grid counts as outside. The negated forms also turn NaN into
                    // outside.
                    if (!(gx >= 0) || !(gy >= 0) || !(gx < GridN) || !(gy < GridN)) return -1;
                    int cell = _grid[(int)gx + GridN * (int)gy];
                    if (cell != 0) return cell;
                }
                var inside = Exact(c, out var on);
                if (on) return 0;
                return inside ? 1 : -1;
            }

            Vec2 ToC(double u, double v)
            {
                // Chart coordinates before any swap. FromC undoes this.
                var x = (u - s.UMin) * su;
                var y = (v - s.VMin) * sv;
                return swap ? new Vec2(y, x) : new Vec2(x, y);
            }

            (double U, double V) FromC(Vec2 c)
            {
                var x = swap ? c.Y : c.X;
                var y = swap ? c.X : c.Y;
                // The closed axis is wrapped into one period before mapping back, so chart points
                // a period apart give the same surface point.
                if (wrap)
                {
                    if (swap) y = Mod(y);
                    else x = Mod(x);
                }
                // Example: when wrapping without a swap, chart x 10500 wraps to 500 and gives u =
                // UMin + 500/su.
                return (s.UMin + x / su, s.VMin + y / sv);
            }

            /// <summary>
            /// The surface point at a chart point.
            /// </summary>
            public Vec3 P(Vec2 c)
            {
                var (u, v) = FromC(c);
                return s.Point(u, v);
            }

            // On the domain's border, where projecting a point can stop short.
            public bool AtEnd(Vec2 c) =>
                (!wrap && (c.X <= 0.01 || c.X >= 9999.99)) || c.Y <= 0.01 || c.Y >= 9999.99;

            /// <summary>
            /// Like P, but with chart values clamped into the domain on every axis that does not
            /// wrap.
            /// </summary>
            public Vec3 PIn(Vec2 c) =>
                P(new Vec2(wrap ? c.X : Math.Max(0, Math.Min(Scale, c.X)), Math.Max(0, Math.Min(Scale, c.Y))));

            /// <summary>
            /// The surface normal at a chart point.
            /// </summary>
            public Vec3 Nrm(Vec2 c)
            {
                var (u, v) = FromC(c);
                return s.Normal(u, v);
            }

            /// <summary>
            /// A global projection. On a wrapped face its x lies within one period.
            /// </summary>
            public Vec2 Project(Vec3 p)
            {
                s.Project(p, out var u, out var v);
                return ToC(u, v);
            }

            // The projection of a point, searched from a nearby chart point and kept on its period.
            public Vec2 Near(Vec3 p, Vec2 from)
            {
                // The search starts from from's parameters.
                var (u, v) = FromC(from);
                // Refines from that start with tolerance 1e-6.
                s.ProjectNear(p, ref u, ref v, 1e-6);
                var c = ToC(u, v);
                // Moves the result by whole periods to the copy nearest from. Example: from.X 9900
                // and a result of 100 become 10100.
                if (wrap) c = new Vec2(c.X + Math.Round((from.X - c.X) / Scale) * Scale, c.Y);
                return c;
            }

            /// <summary>
            /// A Clipper path from chart points.
            /// </summary>
            PathD Poly(IEnumerable<Vec2> pts) => new PathD(pts.Select(p => new PointD(p.X, p.Y)));

            /// <summary>
            /// On a wrapped face a path is given copies one period to each side, so shapes that
            /// cross the seam cover both sides.
            /// </summary>
            PathsD Periods(PathD path)
            {
                if (!wrap) return new PathsD { path };
                return new PathsD
                {
                    path,
                    Poly(path.Select(q => new Vec2(q.x + Scale, q.y))),
                    Poly(path.Select(q => new Vec2(q.x - Scale, q.y)))
                };
            }

            // The face's region from its loops: loops that go around a closed face bound it
            // from below and above, the others are holes.
            void BuildRegion(FaceInput f)
            {
                // Loops that don't go around the face. They bound the region by even-odd, or
                // become holes.
                var inner = new List<Loop>();
                foreach (var k in f.Loops)
                {
                    var m = k.Points.Count;
                    if (m < 2) continue;
                    // Each loop is sampled at the step. Near keeps every sample on the previous
                    // one's period, so x runs on across the seam.
                    var uv = new List<Vec2> { Project(k.Points[0]) };
                    var last = uv[0];
                    for (var q = 0; q < m; q++)
                    {
                        var a = k.Points[q];
                        var b = k.Points[(q + 1) % m];
                        var parts = Math.Max(1, (int)Math.Ceiling((b - a).Length / step));
                        for (var w = 1; w <= parts; w++)
                        {
                            var x = Near(a + (b - a) * ((double)w / parts), uv[uv.Count - 1]);
                            // The sample back at the loop's start is kept only as last, to see how
                            // many periods the loop moved.
                            if (q == m - 1 && w == parts)
                            {
                                last = x;
                                break;
                            }
                            uv.Add(x);
                        }
                    }
                    // The number of whole periods between the loop's start and its return. Zero
                    // means it does not go around.
                    var shift = wrap ? Math.Round((last.X - uv[0].X) / Scale) * Scale : 0;
                    var loop = new Loop { Uv = uv, Shift = shift };
                    // A loop that goes around backwards is reversed, so every stored loop has a
                    // positive shift.
                    if (shift < 0)
                        loop = new Loop { Uv = Enumerable.Range(0, uv.Count).Select(j => loop.Pt(uv.Count - j)).ToList(), Shift = -shift };
                    // Inner loops need at least three samples to count.
                    if (loop.Shift != 0) _around.Add(loop);
                    else if (uv.Count >= 3) inner.Add(loop);
                }
                // Without loops going around, the inner loops alone make the region by even-odd.
                if (_around.Count == 0)
                {
                    _region = Union(new PathsD(inner.Select(l => Poly(l.Uv))), FillRule.EvenOdd);
                    return;
                }
                // Loops going around are ordered by mean chart y, lowest first.
                var ordered = _around.OrderBy(l => l.Uv.Average(p => p.Y)).ToList();
                var lo = ordered[0];
                var loPts = Enumerable.Range(0, lo.Count + 1).Select(i => lo.Pt(i)).ToList();
                PathD outer;
                // With two or more, the lowest loop runs forward and the highest backward, closing
                // one band between them.
                if (ordered.Count >= 2)
                {
                    var hi = ordered[ordered.Count - 1];
                    outer = Poly(loPts.Concat(Enumerable.Range(0, hi.Count + 1).Select(i => hi.Pt(i)).Reverse()));
                    if (ordered.Count > 2) Note = $"{ordered.Count} loops go around a face: only the outermost two bound it";
                }
                else
                {
                    // A single loop around the face: the region lies on the side that holds the inside point.
                    var above = true;
                    // A single loop: the region runs from it to the top of the domain, or with an
                    // inside point below the loop, to the bottom.
                    if (f.Inside.HasValue)
                    {
                        // The inside point is projected near the loop's middle sample.
                        var ic = Near(f.Inside.Value, loPts[loPts.Count / 2]);
                        // Shifts the point's x into the loop's own period span.
                        var x = Mod(ic.X - loPts[0].X) + loPts[0].X;
                        // The first loop segment that spans that x. When none does, index 0 is
                        // used.
                        var at = Enumerable.Range(0, loPts.Count - 1).FirstOrDefault(i => (loPts[i].X - x) * (loPts[i + 1].X - x) <= 0);
                        // The region lies above when the inside point lies above the loop there.
                        above = ic.Y > loPts[at].Y;
                    }
                    // The band is closed along chart y = Scale above or y = 0 below.
                    var edgeY = above ? Scale : 0;
                    outer = Poly(loPts.Concat(new[] { new Vec2(loPts[loPts.Count - 1].X, edgeY), new Vec2(loPts[0].X, edgeY) }));
                }
                var holes = new PathsD();
                // Holes are subtracted in all three periods, so a hole that crosses the seam cuts
                // the band on both sides.
                foreach (var l in inner) holes.AddRange(Periods(Poly(l.Uv)));
                _region = holes.Count != 0
                    ? Difference(new PathsD { outer }, Union(holes, FillRule.NonZero))
                    : Union(new PathsD { outer }, FillRule.NonZero);
            }

            /// <summary>
            /// Tries the point and, on a wrapped face, its copies one period either side. A border
            /// point counts only when not strict.
            /// </summary>
            public bool Contains(Vec2 c, bool strict = false)
            {
                for (var k = 0; k < (wrap ? 3 : 1); k++)
                {
                    var side = Side(k == 0 ? c : new Vec2(c.X + (k == 1 ? Scale : -Scale), c.Y));
                    // The first copy that is on the border or inside decides.
                    if (side == 0) return !strict;
                    if (side > 0) return true;
                }
                return false;
            }

            // What is left after shrinking and growing back by delta: necks thinner than 2·delta go.
            static PathsD Open(PathsD paths, double delta)
            {
                // Empty input or a non-positive or NaN delta returns the paths as they are.
                if (paths.Count == 0 || !(delta > 0)) return paths;
                // Miter joins with a miter limit of 20.
                var shrunk = Clipper.InflatePaths(paths, -delta, JoinType.Miter, EndType.Polygon, 20, Decimals);
                if (shrunk.Count == 0) return shrunk;
                // Growing back can spill past the original, so the result is clipped to it.
                return Intersect(Clipper.InflatePaths(shrunk, delta, JoinType.Miter, EndType.Polygon, 20, Decimals), paths);
            }

            /// <summary>
            /// Like Open, but it grows back by 1.5·delta, which restores the edges of the pieces
            /// that survive shrinking and drops thinner ones.
            /// </summary>
            static PathsD WithoutThin(PathsD paths, double delta)
            {
                if (paths.Count == 0 || !(delta > 0)) return paths;
                var shrunk = Clipper.InflatePaths(paths, -delta, JoinType.Miter, EndType.Polygon, 20, Decimals);
                if (shrunk.Count == 0) return shrunk;
                // The paths are clipped by the widened core, so the kept parts keep their original
                // edges.
                return Intersect(paths, Clipper.InflatePaths(shrunk, 1.5 * delta, JoinType.Miter, EndType.Polygon, 20, Decimals));
            }

            // Removes the cutters that touch this face from its region and adds what is left to fr;
            // returns the number of slivers left out.
            public int Cut(List<List<Vec3>> cutters, List<Box3> boxes, Dictionary<List<Vec3>, int> loopBands, FaceResult fr,
                Func<List<Vec3>, bool> mine, List<List<Vec2>> fills, Func<List<Vec3>, List<List<Vec2>>> kept)
            {
                // Everything to take from the region, in chart coordinates.
                var removed = new PathsD();
                // This face's end fills go in first, with their period copies.
                if (fills != null)
                    foreach (var h in fills) removed.AddRange(Union(Periods(Poly(h)), FillRule.NonZero));
                for (var i = 0; i < cutters.Count; i++)
                {
                    var cutter = cutters[i];
                    // Skips cutters meant for other faces and those whose box misses the face's
                    // box.
                    if (!mine(cutter) || !_box.Meets(boxes[i], Math.Max(SliverArea, step * 0.01))) continue;
                    // The cutter is projected as a chain, each point near the one before, so it
                    // stays continuous across the seam.
                    var uv = new List<Vec2> { Project(cutter[0]) };
                    for (var t = 1; t < cutter.Count; t++) uv.Add(Near(cutter[t], uv[uv.Count - 1]));
                    var touches = false;
                    // A cutter counts only when at least one of its points maps onto the face
                    // within tolerance and lies inside the region.
                    for (var u = 0; u < cutter.Count && !touches; u++)
                        touches = (P(uv[u]) - cutter[u]).Length < Math.Max(SliverArea, step * 0.01) && Contains(uv[u]);
                    if (!touches) continue;
                    // A whole-loop strip that goes once around a wrapped face is laid out over
                    // three periods as one strip. Any other cutter is used as projected, with
                    // period copies.
                    var cut = Union(Periods(Poly(wrap && loopBands.TryGetValue(cutter, out var rim) && AroundOnce(uv, rim, out var shift)
                        ? Strip(uv, rim, shift) : uv)), FillRule.NonZero);
                    // Parts spared from this cutter on this face are taken out of it.
                    var keep = kept(cutter);
                    if (keep != null && keep.Count > 0)
                    {
                        var keepPaths = new PathsD();
                        foreach (var x in keep) keepPaths.AddRange(Periods(Poly(x)));
                        cut = Difference(cut, Union(keepPaths, FillRule.NonZero));
                    }
                    removed.AddRange(cut);
                }
                // Every removed shape together.
                var all = Union(removed, FillRule.NonZero);
                // SliverOpen in chart units. With _metric 1e-5 per unit, it is 2 units.
                var open = SliverOpen / _metric;
                if (removed.Count > 0)
                {
                    var hit = Intersect(_region, all);
                    // The face is untouched when the overlap is under a millionth of the region's
                    // area (of 1 when the region is smaller), or when opening wipes it out.
                    if (Math.Abs(Clipper.Area(hit)) < 1e-6 * Math.Max(1, Math.Abs(Clipper.Area(_region))) || Open(hit, open).Count == 0)
                        fr.Untouched = true;
                }
                else fr.Untouched = true;
                // A cut face loses the removed shapes, and then its thin parts.
                var left = fr.Untouched ? _region : WithoutThin(Difference(_region, all), open);
                var slivers = 0;
                var parts = new List<PathsD>();
                // A face with loops going around is split at the chart's middle into two halves.
                if (_around.Count > 0)
                {
                    // The split sits half a period after the start of the lowest loop going
                    // around.
                    var first = _around.OrderBy(l => l.Uv.Average(p => p.Y)).First().Pt(0).X;
                    var mid = first + Scale / 2;
                    // Together the two rectangles cover three periods in x and the domain in y,
                    // with a margin of one Scale above and below.
                    parts.Add(Intersect(left, Rect(first - Scale, mid)));
                    parts.Add(Intersect(left, Rect(mid, first + 2 * Scale)));
                    fr.Halves = true;
                }
                else parts.Add(left);

                // A rectangle over x from `from` to `to`, reaching one Scale beyond the domain in
                // y.
                PathsD Rect(double from, double to) => new PathsD
                {
                    Poly(new[] { new Vec2(from, -Scale), new Vec2(to, -Scale), new Vec2(to, 2 * Scale), new Vec2(from, 2 * Scale) })
                };

                foreach (var part in parts)
                {
                    // A tree union sorts each part into outer paths and holes.
                    var tree = new PolyTreeD();
                    var clipper = new ClipperD(Decimals);
                    clipper.AddSubject(part);
                    clipper.Execute(ClipType.Union, FillRule.NonZero, tree);
                    // Sliver checks run only on faces that were actually cut.
                    slivers += Add(tree, fr, !fr.Untouched);
                }
                return slivers;
            }

            // Whether a whole-loop cutter's rim goes once around the chart, and by how much.
            static bool AroundOnce(List<Vec2> uv, int rim, out double shift)
            {
                // The x distance from the first rim point to the last. For a whole loop these are
                // the same point one period apart.
                shift = uv[rim - 1].X - uv[0].X;
                // Accepted only within 100 chart units of one whole period, in either direction.
                if (Math.Abs(Math.Abs(shift) - Scale) > 100) return false;
                shift = Math.Sign(shift) * Scale;
                return true;
            }

            // A whole-loop band laid out over three periods, so it closes as one strip.
            static List<Vec2> Strip(List<Vec2> uv, int rim, double shift)
            {
                // uv holds rim points then seam points. Both halves are repeated one period to
                // each side and joined end to end.
                var strip = new List<Vec2>();
                // The rim runs through periods −1, 0 and +1. Each copy but the last drops its
                // final point, which repeats the next copy's first.
                for (var b = -1; b <= 1; b++)
                    for (var c = 0; c < rim - (b != 1 ? 1 : 0); c++)
                        strip.Add(uv[c] + new Vec2(b * shift, 0));
                // The seam comes back through periods +1, 0 and −1, dropping duplicates the same
                // way, which closes the strip.
                for (var d = 1; d >= -1; d--)
                    for (var e = rim; e < uv.Count - (d != -1 ? 1 : 0); e++)
                        strip.Add(uv[e] + new Vec2(d * shift, 0));
                return strip;
            }

            /// <summary>
            /// Walks the tree: each child is an outer path and its children are its holes. Islands
            /// inside holes are handled by recursing into each hole.
            /// </summary>
            int Add(PolyPathD node, FaceResult fr, bool clean)
            {
                var slivers = 0;
                for (var b = 0; b < node.Count; b++)
                {
                    // Holes are mapped to 3D before the outer path is judged, and their islands
                    // are counted even when the outer is dropped.
                    var outer = node[b];
                    var holes = new List<List<Vec3>>();
                    for (var e = 0; e < outer.Count; e++)
                    {
                        holes.Add(To3(outer[e].Polygon));
                        slivers += Add(outer[e], fr, clean);
                    }
                    // Outers of tiny chart area, or NaN area, are skipped without counting as
                    // slivers.
                    if (!(Math.Abs(Clipper.Area(outer.Polygon)) > 1e-6)) continue;
                    var loop = To3(outer.Polygon);
                    if (clean)
                    {
                        // Surface area, with the holes taken off, and the total border length are
                        // both measured on the 3D loops.
                        var area = VectorArea(loop) - holes.Sum(h => VectorArea(h));
                        var len = Length(loop) + holes.Sum(h => Length(h));
                        // Pieces with fewer than three points, narrower than SliverWidth by the
                        // area-to-perimeter test, or smaller than SliverArea are left out and
                        // counted.
                        if (loop.Count < 3 || 2 * area < SliverWidth * len || area < SliverArea)
                        {
                            slivers++;
                            continue;
                        }
                    }
                    // A region and its inside point are added together, so Regions and Insides
                    // stay parallel.
                    fr.Regions.Add((loop, holes));
                    fr.Insides.Add(P(InsidePoint(outer)));
                }
                return slivers;
            }

            // Drops points of very short segments where the loop hardly turns.
            static void Tidy(List<Vec3> loop)
            {
                // The turning angle at point i, in radians. It is 0 next to a degenerate segment.
                double Turn(int i)
                {
                    var m = loop.Count;
                    var a = loop[i] - loop[(i - 1 + m) % m];
                    var b = loop[(i + 1) % m] - loop[i];
                    if (a.Length < 1e-15 || b.Length < 1e-15) return 0;
                    return Math.Acos(Math.Max(-1.0, Math.Min(1.0, a.Normalized().Dot(b.Normalized()))));
                }
                var k = 0;
                // Never removes points below three.
                while (loop.Count > 3 && k < loop.Count)
                {
                    var next = (k + 1) % loop.Count;
                    // Segments of 5e-5 or longer are left alone.
                    if ((loop[next] - loop[k]).Length >= 5e-5)
                    {
                        k++;
                        continue;
                    }
                    var t0 = Turn(k);
                    var t1 = Turn(next);
                    // A short segment stays when both its ends turn more than 10 degrees.
                    if (Math.Min(t0, t1) > Math.PI / 18)
                    {
                        k++;
                        continue;
                    }
                    // The end that turns less goes.
                    loop.RemoveAt(t0 <= t1 ? k : next);
                    // Steps back one place to recheck the new short segment that removal may have
                    // made.
                    if (k > 0) k--;
                }
            }

            /// <summary>
            /// Half the length of the summed cross products, which is the loop's area when it lies
            /// in a plane.
            /// </summary>
            static double VectorArea(List<Vec3> loop)
            {
                var sum = new Vec3(0, 0, 0);
                for (var i = 0; i < loop.Count; i++) sum += loop[i].Cross(loop[(i + 1) % loop.Count]);
                return sum.Length / 2;
            }

            /// <summary>
            /// Perimeter of the closed loop.
            /// </summary>
            static double Length(List<Vec3> loop)
            {
                var len = 0.0;
                for (var i = 0; i < loop.Count; i++) len += (loop[(i + 1) % loop.Count] - loop[i]).Length;
                return len;
            }

            // The middle of the widest span across the region on a few horizontal lines.
            static Vec2 InsidePoint(PolyPathD outer)
            {
                // Seven horizontal lines at eighths of the outer path's height.
                var poly = outer.Polygon;
                var y0 = poly.Min(q => q.y);
                var y1 = poly.Max(q => q.y);
                var best = new Vec2(poly[0].x, poly[0].y);
                var widest = -1.0;
                // Each line's crossings with the outer path and its direct holes are sorted.
                // Consecutive pairs are spans inside the region.
                for (var k = 1; k <= 7; k++)
                {
                    var y = y0 + (y1 - y0) * k / 8.0;
                    var xs = new List<double>();
                    void Hits(PathD path)
                    {
                        for (var j = 0; j < path.Count; j++)
                        {
                            var p0 = path[j];
                            var p1 = path[(j + 1) % path.Count];
                            // A strict sign change, so a vertex that lies exactly on the line adds
                            // no crossing.
                            if ((p0.y - y) * (p1.y - y) < 0)
                                xs.Add(p0.x + (p1.x - p0.x) * (y - p0.y) / (p1.y - p0.y));
                        }
                    }
                    Hits(poly);
                    for (var h = 0; h < outer.Count; h++) Hits(outer[h].Polygon);
                    xs.Sort();
                    // The middle of the widest span over all lines wins.
                    for (var i = 0; i + 1 < xs.Count; i += 2)
                        if (xs[i + 1] - xs[i] > widest)
                        {
                            widest = xs[i + 1] - xs[i];
                            best = new Vec2((xs[i] + xs[i + 1]) / 2, y);
                        }
                }
                return best;
            }

            // A chart loop mapped back onto the surface, sampled at the step.
            List<Vec3> To3(PathD path)
            {
                // Chart corners as points, with the last edge closing back to the first.
                var uv = path.Select(p => new Vec2(p.x, p.y)).ToList();
                var pts = new List<Vec3>();
                for (var c = 0; c < uv.Count; c++)
                {
                    var a = uv[c];
                    var b = uv[(c + 1) % uv.Count];
                    var pa = P(a);
                    var pb = P(b);
                    // Each chart edge is split by its 3D chord length over the step, at least
                    // once.
                    var m = Math.Max(1, (int)Math.Ceiling((pb - pa).Length / step));
                    for (var j = 0; j < m; j++)
                    {
                        var q = P(a + (b - a) * ((double)j / m));
                        // Samples within MinStep of the last kept one are dropped. The negated
                        // form also drops NaN distances.
                        if (pts.Count != 0 && !((q - pts[pts.Count - 1]).Length > MinStep)) continue;
                        pts.Add(q);
                    }
                }
                while (pts.Count > 1 && (pts[0] - pts[pts.Count - 1]).Length <= MinStep) pts.RemoveAt(pts.Count - 1);
                // Tidy runs after the closing points that nearly repeat the first have been
                // dropped.
                Tidy(pts);
                return pts;
            }

            /// <summary>
            /// A loop's chart samples and the period shift it gains over one lap.
            /// </summary>
            sealed class Loop
            {
                /// <summary>
                /// The samples of one lap, without the point that returns to the start.
                /// </summary>
                public List<Vec2> Uv;
                /// <summary>
                /// Zero for loops that don't go around. It is a whole number of periods, made
                /// positive by BuildRegion.
                /// </summary>
                public double Shift;
                public int Count => Uv.Count;
                /// <summary>
                /// Indices past one lap add the shift per lap. Example: with 10 samples and shift
                /// 10000, Pt(10) is Uv[0] moved 10000 in x.
                /// </summary>
                public Vec2 Pt(int i) => Uv[i % Uv.Count] + new Vec2(Shift * (i / Uv.Count), 0);
            }
        }
    }
}
