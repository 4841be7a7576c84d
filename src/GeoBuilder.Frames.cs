/*
 * Maps flat pattern coordinates onto a body's faces as 3D frames, and supplies the helpers around
 * that work: rounded string keys for points, vertices and edges, a union-find grouping of faces
 * into sheets split along cut edges, and a failure log. FrameCache sits between callers and a
 * SurfaceMapper. Get either blends four lattice frames or calls Exact. Exact keys the point and
 * reuses a cached result; otherwise it maps the point, extrapolates from the outline boundary if
 * mapping fails, and pulls points near soft edges onto the 3D edges that EdgeSnap collected. Soft
 * snapping has to be configured before frames are cached, because cached frames are never
 * recomputed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        /// <summary>
        /// Rounds each of the first three coordinates to a whole multiple of 1e-7 and joins them
        /// with commas, so 0.12345678 becomes 1234568; points that round to the same multiples
        /// share a key, and null gives "-".
        /// </summary>
        internal static string PointKey(double[] p)
        {
            return p == null
                ? "-"
                : string.Join(",", p.Take(3).Select(v => Math.Round(v * 1e7).ToString(CultureInfo.InvariantCulture)));
        }

        internal static string FaceBoxKey(Face2 f)
        {
            // Writes the face's bounding-box values in round-trip form, so faces with exactly
            // identical boxes get the same key and any difference in the box changes it.
            return string.Join(";", ((double[])((IFace2)f).GetBox()).Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
        }

        internal static string FormatMillimetres(double[] q)
        {
            // Converts metre coordinates to millimetres with at most one decimal in invariant
            // culture, e.g. (0.0125, 0.01, 0) gives "(12.5, 10, 0)".
            return q == null
                ? "-"
                : FormattableString.Invariant($"({q[0] * 1000:0.#}, {q[1] * 1000:0.#}, {q[2] * 1000:0.#})");
        }

        internal static string EdgeKey(Edge e)
        {
            double[] a = ((e.GetStartVertex() as Vertex))?.GetPoint() as double[];
            double[] b = ((e.GetEndVertex() as Vertex))?.GetPoint() as double[];
            // The point on the edge closest to a fixed far-off reference point does not depend on
            // the edge's direction, so it separates different edges that share both end vertices.
            string mid = VertexKey(((IEdge)e).GetClosestPointOn(1000.0, 2000.0, 3000.0) as double[]);
            // Edges without start or end vertices, such as closed loops, are keyed only by "c"
            // plus that closest point.
            if (a == null || b == null) return "c" + mid;

            string startKey = VertexKey(a), endKey = VertexKey(b);
            // Ordering the two vertex keys ordinally makes the key independent of edge direction,
            // so P→Q and Q→P along the same curve give the same string.
            return (string.CompareOrdinal(startKey, endKey) < 0 ? startKey + "|" + endKey : endKey + "|" + startKey) + "|" + mid;
        }

        internal static string VertexKey(double[] p)
        {
            return p == null
                ? "-"
                : string.Join(",", p.Take(3).Select(v => Math.Round(v * 1e7).ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Groups the body's faces with a union-find over their indices. Every edge with exactly
        /// two adjacent faces joins them unless its EdgeKey is in cut, so cut edges split a surface
        /// into separate sheets. For faces 0, 1, 2 with edges 0–1 and 1–2, where the 1–2 key is
        /// cut, the result is {0, 1} and {2}.
        /// </summary>
        internal static List<List<Face2>> ConnectedSheets(Body2 body, HashSet<string> cut)
        {
            List<Face2> all = ((object[])((IBody2)body).GetFaces()).Cast<Face2>().ToList();
            int[] parent = Enumerable.Range(0, all.Count).ToArray();
            Func<int, int> find = null;
            // Path compression: each lookup rewrites the visited parents to the root, which keeps
            // later finds short.
            find = (x) => parent[x] == x ? x : parent[x] = find(parent[x]);
            foreach (Edge edge in (object[])((IBody2)body).GetEdges() ?? new object[0])
            {
                object[] pair = ((IEdge)edge).GetTwoAdjacentFaces2() as object[];
                Face2 a = pair?.Length == 2 ? pair[0] as Face2 : null, b = pair != null && pair.Length == 2 ? pair[1] as Face2 : null;
                if (a == null || b == null || cut.Contains(EdgeKey(edge))) continue;
                // The faces an edge returns may be different objects from those in GetFaces, so
                // IsSame is checked as well as reference identity; each lookup scans the whole
                // list.
                int i = all.FindIndex(x => ReferenceEquals(x, a) || ((IFace2)x).IsSame(a));
                int j = all.FindIndex(x => ReferenceEquals(x, b) || ((IFace2)x).IsSame(b));
                if (i < 0 || j < 0) continue;
                int ra = find(i), rb = find(j);
                // Attaching the larger root under the smaller keeps every root at the lowest index
                // of its group.
                if (ra != rb) parent[Math.Max(ra, rb)] = Math.Min(ra, rb);
            }

            // GroupBy keeps first-seen order, so sheets come out ordered by their lowest face
            // index, and faces within a sheet keep their GetFaces order.
            return Enumerable.Range(0, all.Count).GroupBy(find).Select(g => g.Select(i => all[i]).ToList()).ToList();
        }

        internal static bool BoxesOverlap(Body2 a, Body2 b)
        {
            double[] boxA = (double[])((IBody2)a).GetBodyBox();
            double[] boxB = (double[])((IBody2)b).GetBodyBox();
            // Reads each box as min x, y, z followed by max x, y, z and allows 0.0001 of slack per
            // axis, so boxes that touch, or sit less than 0.0001 apart, count as overlapping.
            return boxA[0] <= boxB[3] + 0.0001 && boxB[0] <= boxA[3] + 0.0001
                && boxA[1] <= boxB[4] + 0.0001 && boxB[1] <= boxA[4] + 0.0001
                && boxA[2] <= boxB[5] + 0.0001 && boxB[2] <= boxA[5] + 0.0001;
        }

        sealed class SnapList : List<object> { public SnapList(IEnumerable<object> items) :base(items) { } }

        internal sealed class EdgeTool
        {
            public Body2 Body;
            public bool Pocket;
            public Vec2 Cell;
            public int Cells;
            public double Lowest;
            public Func<List<EdgeTool>> Singles;
        }

        sealed class JoinTimeout : Exception { }

        static class FailureLog
        {
            /// <summary>
            /// All writes and rotation swallow file errors, so a failing log does not stop
            /// placement.
            /// </summary>
            static readonly string Path = System.IO.Path.Combine(AppPaths.Local, "geo-errors.log");

            static void Rotate()
            {
                try
                {
                    FileInfo info = new FileInfo(Path);
                    // Rotation happens only once the log reaches 2 MiB: the previous backup is
                    // deleted and the current file becomes the .old.log copy.
                    if (!info.Exists || info.Length < 2097152L) return;
                    string old = System.IO.Path.ChangeExtension(Path, ".old.log");
                    File.Delete(old);
                    File.Move(Path, old);
                }
                catch (Exception) { }
            }

            public static void Add(string message, int count)
            {
                // Only entries numbered up to 20 are written, and rotation is checked only when
                // the count is 1 or less, that is, at the start of a sequence.
                if (count > 20) return;
                if (count <= 1) Rotate();
                try
                {
                    File.AppendAllLines(Path, new[] { string.Format("{0:yyyy-MM-dd HH:mm:ss} #{1}: {2}", DateTime.Now, count, message) });
                }
                catch (Exception) { }
            }

            public static void Add(GeoFacet f, double[,,] q, int count, Vec2? unplaced, string mask = null)
            {
                if (count > 20) return;
                if (count <= 1) Rotate();
                try
                {
                    // A null sample grid means the facet could not be mapped at all, so only the
                    // cell centre and the point that could not be placed are logged.
                    if (q == null)
                    {
                        string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} facet #{1}: cell at ({2:0.##}, {3:0.##}) mm: ", DateTime.Now, count, f.Tile.Cell.Center.X, f.Tile.Cell.Center.Y)
                            + string.Format("the point ({0:0.##}, {1:0.##}) mm could not be placed on the faces (no mappable point within 6.4 mm)", unplaced?.X, unplaced?.Y);
                        File.AppendAllLines(Path, new[] { line });
                        return;
                    }

                    // Samples are in metres and are scaled to millimetres for every measurement
                    // and printed coordinate.
                    Func<int, int, Vec3> at = (i, j) => new Vec3(q[i, j, 0], q[i, j, 1], q[i, j, 2]) * 1000.0;
                    int rows = q.GetLength(0), columns = q.GetLength(1);
                    double maxStep = 0, minStep = double.MaxValue, sharpest = 1;
                    for (int i = 0; i < rows; i++)
                    {
                        for (int j = 0; j < columns; j++)
                        {
                            // Step length is measured between neighbours along the first index;
                            // with a single row, minStep stays at double.MaxValue.
                            if (i + 1 < rows)
                            {
                                double step = (at(i + 1, j) - at(i, j)).Length;
                                maxStep = Math.Max(maxStep, step);
                                minStep = Math.Min(minStep, step);
                            }
                            // sharpest is the smallest cosine between two successive steps along
                            // the first index: 1 for a straight run, 0 for a right-angle turn and
                            // −1 where the samples double back. Zero-length steps are skipped.
                            if (i + 2 < rows)
                            {
                                Vec3 first = at(i + 1, j) - at(i, j);
                                Vec3 second = at(i + 2, j) - at(i + 1, j);
                                if (first.Length > 1e-9 && second.Length > 1e-9)
                                    sharpest = Math.Min(sharpest, first.Dot(second) / (first.Length * second.Length));
                            }
                        }
                    }

                    List<string> lines = new List<string>
                    {
                        string.Format("{0:yyyy-MM-dd HH:mm:ss} facet #{1}: cell at ({2:0.##}, {3:0.##}) mm, ", DateTime.Now, count, f.Tile.Cell.Center.X, f.Tile.Cell.Center.Y)
                            + string.Format("{0}, corners ({1:0.##}, {2:0.##}) ({3:0.##}, {4:0.##}) ({5:0.##}, {6:0.##}) ({7:0.##}, {8:0.##}), ", f.Top ? "top" : "side", f.P00.X, f.P00.Y, f.P10.X, f.P10.Y, f.P11.X, f.P11.Y, f.P01.X, f.P01.Y)
                            + string.Format("height {0:0.###} mm", f.Tile.Height),
                        (mask != null ? "  off the faces (x = extended, per printed row): " + mask + Environment.NewLine : "")
                            + string.Format("  samples {0}×{1}: step along s {2:0.###} … {3:0.###} mm, sharpest turn cos {4:0.###} (−1 = folded back)", rows, columns, minStep, maxStep, sharpest)
                    };
                    // Prints one line per second-index column, listing every sample along the
                    // first index.
                    for (int j = 0; j < columns; j++)
                    {
                        lines.Add("  " + string.Join("  ", Enumerable.Range(0, rows).Select(i =>
                        {
                            Vec3 p = at(i, j);
                            return string.Format("({0:0.###}, {1:0.###}, {2:0.###})", p.X, p.Y, p.Z);
                        })));
                    }
                    File.AppendAllLines(Path, lines);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Holds a facet's 2D sample grid with a height per sample. Sides are numbered 0 (second
        /// index 0), 1 (last first index), 2 (last second index) and 3 (first index 0).
        /// </summary>
        sealed class StripNet
        {
            public GeoFacet Facet;
            public Vec2[,] Grid;
            public Func<int, int, double> Height;
            public int WallSides;

            public int NU => Grid.GetLength(0);
            public int NV => Grid.GetLength(1);

            public Vec2[] Side(int side)
            {
                // Even sides run along the first index and have NU points; odd sides run along the
                // second index and have NV points. Every side is listed in increasing index order,
                // so sides 2 and 3 do not run backwards around the loop. For a 4×3 grid, Side(1)
                // is Grid[3,0], Grid[3,1], Grid[3,2].
                int length = side % 2 == 0 ? NU : NV;
                Vec2[] points = new Vec2[length];
                for (int c = 0; c < length; c++)
                {
                    switch (side)
                    {
                        case 0: points[c] = Grid[c, 0]; break;
                        case 1: points[c] = Grid[NU - 1, c]; break;
                        case 2: points[c] = Grid[c, NV - 1]; break;
                        default: points[c] = Grid[0, c]; break;
                    }
                }
                return points;
            }

            /// <summary>
            /// Returns the height at the k-th point of Side(side), using the same index mapping so
            /// heights and points stay aligned.
            /// </summary>
            public double SideHeight(int side, int k)
            {
                switch (side)
                {
                    case 0: return Height(k, 0);
                    case 1: return Height(NU - 1, k);
                    case 2: return Height(k, NV - 1);
                    default: return Height(0, k);
                }
            }
        }

        sealed class EdgeSew
        {
            public Dictionary<GeoTile, List<Body2>> Sheets;
            public Dictionary<GeoTile, List<(Vec3, bool)>> Points;
            public bool Pockets;
        }

        /// <summary>
        /// Caches 2D-to-3D frame lookups for one mapper and outline. Requests, Points,
        /// ExtendedPoints and FrameCalls feed StatsText; the Soft counters report how many points
        /// were moved onto soft edges and the largest move.
        /// </summary>
        internal sealed class FrameCache
        {
            readonly SurfaceMapper _mapper;
            readonly FaceOutline _outline;
            public Vec2 LastUnplaced;
            public int Requests;
            public int Points;
            public int ExtendedPoints;
            public int FrameCalls;
            public double GridStep;
            List<(Vec2, Vec2)> _soft;
            EdgeSnap _softSnap;
            public const double SoftBand = 0.5;
            public int SoftOnLine;
            public int SoftNear;
            public double SoftMax;
            List<Vec2[]> _softKeep;
            /// <summary>
            /// Keys are rounded, period-wrapped coordinates. Null results are cached too, so a
            /// point that cannot be placed is not retried.
            /// </summary>
            readonly Dictionary<(long, long), SurfaceFrame?> _cache = new Dictionary<(long, long), SurfaceFrame?>();
            /// <summary>
            /// Holds keys whose frame had to be extrapolated, or could not be found at all; only
            /// exact lookups add to it.
            /// </summary>
            readonly HashSet<(long, long)> _extended = new HashSet<(long, long)>();
            /// <summary>
            /// Holds the 3D shift for each nearest soft-edge point, keyed at 1e-5 resolution so
            /// nearby points that land on the same edge spot share one snap.
            /// </summary>
            readonly Dictionary<(long, long), Vec3> _softOffset = new Dictionary<(long, long), Vec3>();

            public FrameCache(SurfaceMapper mapper, FaceOutline outline)
            {
                _mapper = mapper;
                _outline = outline;
            }

            public string StatsText()
            {
                return string.Format("{0:N0} points ({1:N0} off the faces), {2:N0} frames, {3:N0} requests", Points, ExtendedPoints, FrameCalls, Requests);
            }

            SurfaceFrame? Frame(Vec2 q)
            {
                // Counts every mapper call, including the probes made by extrapolation and by
                // soft-edge snapping.
                FrameCalls++;
                return _mapper.Frame(q);
            }

            public bool IsExtended(Vec2 m)
            {
                // Without a grid, the answer comes from keys recorded by earlier exact lookups, so
                // it is false for a point never looked up. With a grid, interpolated points are
                // not keyed, so the outline decides instead.
                if (!(GridStep > 0)) return _extended.Contains(Key(ref m));
                return !_outline.Contains(m);
            }

            public static double GridStepFor(Vec2 min, Vec2 max)
            {
                // Aims at about 20,000 cells over the extent's box, clamped between EdgeMinHeight
                // and 2; a 100 by 200 extent gives sqrt(20000 / 20000) = 1. The area floor keeps
                // an empty extent from giving zero.
                double area = Math.Max(1e-6, (max.X - min.X) * (max.Y - min.Y));
                return Math.Max(EdgeMinHeight, Math.Min(2.0, Math.Sqrt(area / 20000.0)));
            }

            public FrameCache WithGrid()
            {
                // Samples a 21×21 lattice across the mapper's extent and keeps the normals at
                // points that are inside the outline and mapped without extrapolation. These
                // samples go through Exact, so they also fill the cache and apply any soft
                // snapping already set.
                Vec2 min = _mapper.ExtentMin;
                Vec2 max = _mapper.ExtentMax;
                double areaStep = GridStepFor(min, max);
                double dx = (max.X - min.X) / 20.0;
                double dy = (max.Y - min.Y) / 20.0;
                Vec3?[,] normals = new Vec3?[21, 21];
                for (int i = 0; i < 21; i++)
                {
                    for (int j = 0; j < 21; j++)
                    {
                        Vec2 sample = new Vec2(min.X + i * dx, min.Y + j * dy);
                        if (!_outline.Contains(sample)) continue;
                        SurfaceFrame? frame = Exact(sample);
                        if (frame.HasValue && !_extended.Contains(Key(ref sample))) normals[i, j] = frame.Value.Normal;
                    }
                }

                // Curvature is estimated as the largest angle between neighbouring normals divided
                // by their spacing; the dot product is clamped so that rounding cannot push Acos
                // out of range.
                double curvature = 0;
                for (int i = 0; i < 21; i++)
                {
                    for (int j = 0; j < 21; j++)
                    {
                        if (!normals[i, j].HasValue) continue;
                        if (i + 1 < 21 && normals[i + 1, j].HasValue && dx > 1e-9)
                            curvature = Math.Max(curvature, Math.Acos(Math.Max(-1.0, Math.Min(1.0, normals[i, j].Value.Dot(normals[i + 1, j].Value)))) / dx);
                        if (j + 1 < 21 && normals[i, j + 1].HasValue && dy > 1e-9)
                            curvature = Math.Max(curvature, Math.Acos(Math.Max(-1.0, Math.Min(1.0, normals[i, j].Value.Dot(normals[i, j + 1].Value)))) / dy);
                    }
                }

                // The step is chosen so that the step squared times the curvature equals 0.04. A
                // curvature of 0.01 radians per unit gives sqrt(4) = 2, and a flat surface gives
                // 4.
                double curvatureStep = curvature < 1e-9 ? 4.0 : Math.Sqrt(0.04 / curvature);
                // The larger of the curvature step and the area step, clamped to EdgeMinHeight..4,
                // becomes the lattice spacing; once GridStep is positive, Get interpolates instead
                // of mapping every point.
                GridStep = Math.Max(EdgeMinHeight, Math.Min(4.0, Math.Max(curvatureStep, areaStep)));
                return this;
            }

            /// <summary>
            /// Blends the frames at the four lattice corners around m, with the lattice anchored at
            /// the coordinate origin rather than at the extent minimum. For GridStep 2 and m = (3,
            /// 5), the corners are (2,4), (4,4), (2,6) and (4,6), each weighted 0.25.
            /// </summary>
            SurfaceFrame? Interpolated(Vec2 m)
            {
                double u = m.X / GridStep;
                double v = m.Y / GridStep;
                int iu = (int)Math.Floor(u);
                int iv = (int)Math.Floor(v);
                double fu = u - iu;
                double fv = v - iv;
                SurfaceFrame? f00 = Exact(new Vec2(iu * GridStep, iv * GridStep));
                SurfaceFrame? f10 = Exact(new Vec2((iu + 1) * GridStep, iv * GridStep));
                SurfaceFrame? f01 = Exact(new Vec2(iu * GridStep, (iv + 1) * GridStep));
                SurfaceFrame? f11 = Exact(new Vec2((iu + 1) * GridStep, (iv + 1) * GridStep));
                // If any corner cannot be mapped, falls back to an exact lookup of m itself.
                if (!f00.HasValue || !f10.HasValue || !f01.HasValue || !f11.HasValue) return Exact(m);

                double w00 = (1 - fu) * (1 - fv);
                double w10 = fu * (1 - fv);
                double w01 = (1 - fu) * fv;
                double w11 = fu * fv;
                SurfaceFrame a = f00.Value, b = f10.Value, c = f01.Value, d = f11.Value;
                // Origins are blended linearly; the normal and X are each blended and then
                // renormalized on their own.
                return new SurfaceFrame
                {
                    Origin = a.Origin * w00 + b.Origin * w10 + c.Origin * w01 + d.Origin * w11,
                    Normal = (a.Normal * w00 + b.Normal * w10 + c.Normal * w01 + d.Normal * w11).Normalized(),
                    X = (a.X * w00 + b.X * w10 + c.X * w01 + d.X * w11).Normalized()
                };
            }

            public (long, long) KeyOf(Vec2 m)
            {
                return Key(ref m);
            }

            (long, long) Key(ref Vec2 m)
            {
                // On a periodic outline, the point is wrapped into the period, and anything within
                // 1e-6 of the period end moves to its start so both sides of the seam share a key.
                // The ref parameter hands the wrapped point back, so Exact maps the wrapped
                // coordinates. The coordinates are then rounded to multiples of 1e-6.
                if (_outline.Period > 0)
                {
                    m = _outline.Wrap(m);
                    if (m.X > _outline.PeriodStart + _outline.Period - 1e-6) m = new Vec2(_outline.PeriodStart, m.Y);
                }
                return ((long)Math.Round(m.X * 1e6), (long)Math.Round(m.Y * 1e6));
            }

            public SurfaceFrame? Get(Vec2 m)
            {
                if (GridStep > 0)
                {
                    // An interpolated Get counts one request here plus one for each corner lookup
                    // in Exact, five or six in all, so Requests exceeds the number of calls.
                    Requests++;
                    return Interpolated(m);
                }
                return Exact(m);
            }

            SurfaceFrame? Exact(Vec2 m)
            {
                Requests++;
                (long, long) key = Key(ref m);
                SurfaceFrame? frame;
                if (_cache.TryGetValue(key, out frame)) return frame;
                // Points counts only cache misses.
                Points++;
                frame = Raw(m, key);
                // Snapping is applied before caching, so frames cached before SnapToSoftEdges was
                // called keep their unsnapped origins.
                if (frame.HasValue && _soft != null) frame = OntoSoftEdge(m, frame.Value);
                _cache[key] = frame;
                return frame;
            }

            SurfaceFrame? Raw(Vec2 m, (long, long) key)
            {
                SurfaceFrame? frame = Frame(m);
                if (!frame.HasValue)
                {
                    ExtendedPoints++;
                    frame = Extended(m);
                    // The key is marked as extended even when extrapolation also fails;
                    // LastUnplaced then keeps the most recent point that got no frame at all.
                    _extended.Add(key);
                }
                if (!frame.HasValue) LastUnplaced = m;
                return frame;
            }

            public void SnapToSoftEdges(List<(Vec2, Vec2)> soft, EdgeSnap snap, List<Vec2[]> keepInside = null)
            {
                // Empty or missing input leaves snapping off. A later call replaces the soft
                // segments, the snapper and the kept polygons together.
                if (soft == null || soft.Count == 0 || snap == null || snap.EdgeCount == 0) return;
                _soft = soft;
                _softSnap = snap;
                _softKeep = keepInside;
            }

            bool InKept(Vec2 m)
            {
                // Tests each kept polygon with an even-odd ray crossing and measures the distance
                // to its nearest side. Only points strictly inside and more than 1e-6 from every
                // side count, so points on a kept boundary are still snapped.
                if (_softKeep == null) return false;
                foreach (Vec2[] polygon in _softKeep)
                {
                    bool inside = false;
                    double nearest = double.MaxValue;
                    for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
                    {
                        Vec2 a = polygon[i];
                        Vec2 b = polygon[j];
                        if ((a.Y > m.Y) != (b.Y > m.Y) && m.X < (b.X - a.X) * (m.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
                        Vec2 side = b - a;
                        double lengthSq = side.X * side.X + side.Y * side.Y;
                        double t = lengthSq < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((m.X - a.X) * side.X + (m.Y - a.Y) * side.Y) / lengthSq));
                        nearest = Math.Min(nearest, (m - (a + side * t)).Length);
                    }
                    if (inside && nearest > 1e-6) return true;
                }
                return false;
            }

            SurfaceFrame OntoSoftEdge(Vec2 m, SurfaceFrame f)
            {
                Vec2 near = default(Vec2);
                double best = double.MaxValue;
                // Finds the closest point on any soft segment by projecting onto the segment and
                // clamping the parameter to 0..1; a zero-length segment uses its start point.
                void Look(Vec2 q)
                {
                    foreach ((Vec2, Vec2) segment in _soft)
                    {
                        Vec2 p = segment.Item1;
                        Vec2 r = segment.Item2 - p;
                        double lengthSq = r.X * r.X + r.Y * r.Y;
                        double t = lengthSq < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((q.X - p.X) * r.X + (q.Y - p.Y) * r.Y) / lengthSq));
                        Vec2 onSegment = p + r * t;
                        double distance = (q - onSegment).Length;
                        if (distance < best)
                        {
                            best = distance;
                            near = onSegment;
                        }
                    }
                }

                Look(m);
                // On a periodic outline, the point is also tried one period to either side, so
                // soft edges across the seam are found.
                if (_outline.Period > 0)
                {
                    Look(new Vec2(m.X + _outline.Period, m.Y));
                    Look(new Vec2(m.X - _outline.Period, m.Y));
                }
                // Points at SoftBand (0.5) or farther from every soft edge, or inside a kept
                // polygon, keep their frame unchanged.
                if (best >= SoftBand || InKept(m)) return f;

                (long, long) key = ((long)Math.Round(near.X * 1e5), (long)Math.Round(near.Y * 1e5));
                Vec3 offset;
                // The offset is worked out once per nearest point: map that point, extrapolating
                // if needed, snap its origin to the nearest collected 3D edge, and keep the shift
                // only if it is under 0.0002. Otherwise the cached offset is zero.
                if (!_softOffset.TryGetValue(key, out offset))
                {
                    offset = new Vec3(0, 0, 0);
                    SurfaceFrame? frame = Frame(near);
                    if (!frame.HasValue) frame = Extended(near);
                    if (frame.HasValue)
                    {
                        Edge edge;
                        Vec3? snapped = _softSnap.Nearest(frame.Value.Origin, out edge);
                        if (snapped.HasValue && (snapped.Value - frame.Value.Origin).Length < 0.0002)
                            offset = snapped.Value - frame.Value.Origin;
                    }
                    _softOffset[key] = offset;
                }

                // The offset fades with a smoothstep: weight = 1 − d²(3 − 2d), where d = distance
                // / SoftBand. The weight is 1 on the edge and 0 at the band's rim; at distance
                // 0.25, d = 0.5 and weight = 1 − 0.25 × 2 = 0.5.
                double d = best / SoftBand;
                double weight = d <= 1e-6 ? 1.0 : 1.0 - d * d * (3.0 - 2.0 * d);
                if (weight <= 0 || offset.Length == 0) return f;
                if (weight >= 0.999999999999) SoftOnLine++;
                else SoftNear++;
                SoftMax = Math.Max(SoftMax, offset.Length);
                // Only the origin moves; the normal and X keep their unsnapped values.
                return new SurfaceFrame { Origin = f.Origin + offset * weight, Normal = f.Normal, X = f.X };
            }

            /// <summary>
            /// Runs when the mapper has no frame for m. It finds the outline's closest boundary
            /// point, then probes 61 points from it along the direction from m towards it, every
            /// 0.02 out to 1.2. If m already lies on the boundary, that direction is zero and every
            /// probe is the boundary point itself.
            /// </summary>
            SurfaceFrame? Extended(Vec2 m)
            {
                double distance;
                Vec2 boundary = _outline.ClosestBoundaryPoint(m, out distance);
                Vec2 inward = distance > 1e-9 ? (boundary - m) * (1.0 / distance) : new Vec2(0, 0);
                for (int step = 0; step <= 60; step++)
                {
                    Vec2 probe = boundary + inward * (0.02 * step);
                    SurfaceFrame? frame = Frame(probe);
                    if (frame.HasValue) return Extend(frame.Value, m, probe);
                }

                // Next come rings of 16 probes, 22.5 degrees apart, around the boundary point, at
                // radius EdgeMinHeight doubling while it stays at most 6.5. In each ring the
                // mapped probe nearest m wins, and probes no nearer than the current best are
                // never mapped.
                for (double radius = EdgeMinHeight; radius <= 6.5; radius *= 2)
                {
                    SurfaceFrame? found = null;
                    Vec2 foundAt = default(Vec2);
                    double nearest = double.MaxValue;
                    for (int k = 0; k < 16; k++)
                    {
                        double angle = k * Math.PI / 8.0;
                        Vec2 probe = boundary + new Vec2(radius * Math.Cos(angle), radius * Math.Sin(angle));
                        double d = (probe - m).Length;
                        if (d >= nearest) continue;
                        SurfaceFrame? frame = Frame(probe);
                        if (frame.HasValue)
                        {
                            found = frame;
                            foundAt = probe;
                            nearest = d;
                        }
                    }
                    if (found.HasValue) return Extend(found.Value, m, foundAt);
                }
                // Null means no probe in any ring mapped, which Raw records as unplaced.
                return null;
            }

            /// <summary>
            /// Continues the surface flat in the tangent plane: the 2D offset from the mapped probe
            /// to m is laid along X and Normal × X and scaled by 0.001, so an offset of (2, 0)
            /// moves the origin 0.002 along X.
            /// </summary>
            static SurfaceFrame Extend(SurfaceFrame f, Vec2 m, Vec2 q)
            {
                Vec3 y = f.Normal.Cross(f.X);
                Vec2 d = m - q;
                return new SurfaceFrame { Origin = f.Origin + (f.X * d.X + y * d.Y) * 0.001, Normal = f.Normal, X = f.X };
            }
        }

        internal sealed partial class EdgeSnap
        {
            public int Snapped;
            public int Missed;
            public double MaxMove;
            public const double Reach = 0.001;

            /// <summary>
            /// Collects the edges of the given faces to snap onto. It keeps edges with fewer than
            /// two adjacent faces in the list, which form the set's outer border, and, when between
            /// is set, also edges shared by two different listed faces. Faces are matched by
            /// reference or by IsSame.
            /// </summary>
            public static EdgeSnap Build(IList<Face2> faces, bool between = false)
            {
                EdgeSnap snap = new EdgeSnap();
                foreach (Face2 face in faces)
                {
                    foreach (Edge e in (((IFace2)face).GetEdges() as object[] ?? new object[0]).OfType<Edge>())
                    {
                        List<Face2> adjacent = (((IEdge)e).GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>().ToList()
                            .Where(x => faces.Any(p => ReferenceEquals(p, x) || ((IFace2)p).IsSame(x))).ToList();
                        if (!(adjacent.Count < 2 || between && !ReferenceEquals(adjacent[0], adjacent[1]) && !((IFace2)adjacent[0]).IsSame(adjacent[1]))) continue;

                        // Edges that give fewer than two sample points are skipped; the rest are
                        // scaled by Reach and stored with their axis-aligned bounding box.
                        List<Vec3> points = WrapBuilder.EdgePoints(e, 0.5, Reach);
                        if (points == null || points.Count < 2) continue;
                        Vec3[] scaled = points.Select(p => p * Reach).ToArray();
                        snap._edges.Add((e, scaled,
                            new Vec3(scaled.Min(p => p.X), scaled.Min(p => p.Y), scaled.Min(p => p.Z)),
                            new Vec3(scaled.Max(p => p.X), scaled.Max(p => p.Y), scaled.Max(p => p.Z))));
                    }
                }
                return snap;
            }

            public int EdgeCount => _edges.Count;
        }
    }
}
