/*
 * Builds two sets of per-corner texture coordinates for CAD triangle meshes. Run first groups each
 * body's triangles into charts, using welded edges, material and normal angle. Each chart goes to
 * Unfold, which asks MeshFlattener for a flat layout and checks that layout for distortion and
 * overlap. A chart that fails is cut in half and unfolded again, down to a depth limit, and a
 * planar projection is the last resort. Pack then lays each material's islands into a unit square
 * and writes CornerUV. World can also write a true-size CornerUV2, stitched along shared edges,
 * and FillDegenerate finally gives zero-area triangles the UVs of their neighbours.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace AdvancedSurfaceTools
{
    public static class RenderUnwrap
    {
        /// <summary>
        /// Largest mesh.Distortion accepted when the chart is unfolded as it is, without hole fans
        /// (pass 1 in Unfold).
        /// </summary>
        private const double MaxDistortion = 0.12;
        /// <summary>
        /// Distortion limit for the pass with hole fans (pass 0). Halves also uses this value as a
        /// ratio when it decides whether to cut a closed surface front from back.
        /// </summary>
        private const double MaxClosedDistortion = 0.2;
        /// <summary>
        /// An island whose distortion lies between the pass limit and this value fails for the
        /// packed map, but it can still be kept whole for the true-size map as the "rough" island
        /// in Unfold.
        /// </summary>
        private const double MaxWorldDistortion = 0.35;
        private const int MaxDepth = 4;
        /// <summary>
        /// Splitting may go deeper when the final failure was an overlap rather than distortion or
        /// a build error.
        /// </summary>
        private const int MaxOverlapDepth = 8;
        /// <summary>
        /// Limits on the share of unfolded area covered by overlapping triangles. The looser one
        /// applies to the pass with holes closed by fans, the stricter one to the pass without.
        /// </summary>
        private const double MaxClosedOverlapShare = 0.01;
        private const double MaxOverlapShare = 0.002;
        /// <summary>
        /// Optional sink for timing and diagnostic lines. When it is null, Unfold starts no
        /// stopwatches.
        /// </summary>
        public static Action<string> Trace;
        /// <summary>
        /// Relative tolerance for stitching in World. An island joins a group only if its weighted
        /// squared misfit is at most StitchMiss² (0.0025) times the weighted spread of the matched
        /// points, so the RMS error must stay under 5% of their RMS distance from the centroid.
        /// </summary>
        private const double StitchMiss = 0.05;

        /// <summary>
        /// Reasons why charts failed to unfold, one line per failure, shared by every call and
        /// cleared at the start of each Run.
        /// </summary>
        public static readonly List<string> Why = new List<string>();
        /// <summary>
        /// Static switches, read at every call: Stitch joins true-size islands along shared edges,
        /// FillHoles lets Unfold close small boundary loops with fans, and SeamsAtBack passes a
        /// seam cost to MeshFlattener.
        /// </summary>
        public static bool Stitch = true;
        public static bool FillHoles = true;
        public static bool SeamsAtBack = true;

        /// <summary>
        /// padding is a fraction of the packed square's side. worldTileMm &gt; 0 turns on the
        /// second, true-size map. grainAxis selects the grain direction: 0 is X, 2 is Z and any
        /// other value is Y. report receives a stage name, an index and a total, and ct is checked
        /// once per chart and once per material.
        /// </summary>
        public static string Run(IList<RenderBody> bodies, int materialCount, double angleDeg, double padding = 0.004, Action<string, int, int> report = null, CancellationToken ct = default, double worldTileMm = 0d, int grainAxis = 1)
        {
            var islands = new List<Island>();
            Why.Clear();
            int splits = 0;
            int fallbacks = 0;
            // Collects whole but rough islands of charts that were split anyway. World uses these
            // in place of the split parts, which are marked Covered.
            var whole = new List<Island>();
            var clock = Stopwatch.StartNew();
            // All charts are found before any unfolding starts, so the progress total is known
            // from the beginning.
            var charts = bodies.Select(b => Charts(b, angleDeg)).ToList();
            Trace?.Invoke(string.Format("charts: {0} in {1:0.00} s (largest {2} triangles)",
                charts.Sum(c => c.Count), clock.Elapsed.TotalSeconds,
                charts.SelectMany(c => c).Select(c => c.Count).DefaultIfEmpty(0).Max()));

            int total = charts.Sum(c => c.Count);
            int done = 0;
            for (int n = 0; n < bodies.Count; n++)
            {
                var body = bodies[n];
                // Tris holds three vertex indices per triangle, so this gives two doubles (u, v)
                // for every triangle corner. Corner c is stored at 2c and 2c+1.
                body.CornerUV = new double[body.Tris.Count * 2];
                foreach (var chart in charts[n])
                {
                    ct.ThrowIfCancellationRequested();
                    report?.Invoke("Unwrapping", done++, total);
                    clock.Restart();
                    // Top-level call: depth 0, not a half of a closed surface. Any rough whole
                    // island may be added to `whole`.
                    var found = Unfold(body, chart, 0, ref splits, ref fallbacks, whole, false).ToList();
                    if (Trace != null && clock.Elapsed.TotalSeconds > 0.5)
                        Trace(string.Format("chart of {0} triangles ({1}): {2:0.0} s, {3} island(s)", chart.Count, body.Name, clock.Elapsed.TotalSeconds, found.Count));
                    islands.AddRange(found);
                }
            }

            clock.Restart();
            for (int m = 0; m < materialCount; m++)
            {
                ct.ThrowIfCancellationRequested();
                report?.Invoke("Packing UVs", m, materialCount);
                // A fresh local for the lambda to capture. ToList runs the filter at once in any
                // case.
                int material = m;
                // Only materials 0 to materialCount-1 are packed. Corners of any other material
                // keep the zeros they got when CornerUV was allocated.
                Pack(islands.Where(i => i.Material == material).ToList(), padding);
            }
            Trace?.Invoke(string.Format("packing {0} islands: {1:0.00} s", islands.Count, clock.Elapsed.TotalSeconds));

            clock.Restart();
            if (worldTileMm > 0d)
            {
                foreach (var body in bodies)
                    body.CornerUV2 = new double[body.Tris.Count * 2];
                // Every triangle gets CornerUV2 exactly once: either through an uncovered island,
                // or through the whole island that stands in for its covered, split parts.
                World(islands.Where(i => !i.Covered).Concat(whole).ToList(), worldTileMm, grainAxis);
            }
            else
            {
                foreach (var body in bodies)
                    body.CornerUV2 = null;
            }
            Trace?.Invoke(string.Format("true-size set: {0:0.00} s", clock.Elapsed.TotalSeconds));

            clock.Restart();
            // Runs after both maps are written, so degenerate corners copy the final values of
            // both.
            foreach (var body in bodies)
                FillDegenerate(body);
            Trace?.Invoke(string.Format("degenerate triangles: {0:0.00} s", clock.Elapsed.TotalSeconds));

            return string.Format("{0} UV island(s) in {1} material(s)", islands.Count, islands.Select(i => i.Material).Distinct().Count())
                + (splits > 0 ? string.Format(", {0} split(s)", splits) : "")
                + (fallbacks > 0 ? string.Format(", {0} projected flat", fallbacks) : "");
        }

        /// <summary>
        /// A triangle counts as degenerate when its doubled area (the cross product length) is at
        /// most 1e-9 times the square of its longest edge, which makes it a relative flatness test.
        /// For example, with a longest edge of 10 the cross product must be at most 1e-7. The 1e-12
        /// floor keeps the bound above zero when all three points coincide.
        /// </summary>
        private static bool Degenerate(RenderBody b, int t)
        {
            Vec3 p0 = b.Points[b.Tris[3 * t]];
            Vec3 p1 = b.Points[b.Tris[3 * t + 1]];
            Vec3 p2 = b.Points[b.Tris[3 * t + 2]];
            double longest = Math.Max((p1 - p0).Length, Math.Max((p2 - p1).Length, (p0 - p2).Length));
            return (p1 - p0).Cross(p2 - p0).Length <= 1e-09 * Math.Max(1e-12, longest * longest);
        }

        /// <summary>
        /// Charts leaves degenerate triangles out, so no island writes their corners. This method
        /// gives each such corner the UV of a non-degenerate corner that has the same welded
        /// position and the same material. Where several corners share that position, as on a seam,
        /// the triangle visited last sets the value.
        /// </summary>
        private static void FillDegenerate(RenderBody b)
        {
            int[] weld = Weld(b.Points, out _);
            var uv = new Dictionary<(int, int), (double, double)>();
            for (int t = 0; t < b.TriangleCount; t++)
            {
                if (Degenerate(b, t)) continue;
                for (int k = 0; k < 3; k++)
                {
                    int c = 3 * t + k;
                    // The map is keyed by (welded vertex, material), so a copy never crosses
                    // materials. A corner with no match keeps its old value.
                    uv[(weld[b.Tris[c]], b.TriMaterial[t])] = (b.CornerUV[2 * c], b.CornerUV[2 * c + 1]);
                }
            }
            for (int t = 0; t < b.TriangleCount; t++)
            {
                if (!Degenerate(b, t)) continue;
                for (int k = 0; k < 3; k++)
                {
                    int c = 3 * t + k;
                    if (uv.TryGetValue((weld[b.Tris[c]], b.TriMaterial[t]), out var found))
                    {
                        b.CornerUV[2 * c] = found.Item1;
                        b.CornerUV[2 * c + 1] = found.Item2;
                    }
                }
            }
            // The second map is filled only when World allocated it, that is when worldTileMm was
            // positive.
            if (b.CornerUV2 == null) return;

            var uv2 = new Dictionary<(int, int), (double, double)>();
            for (int t = 0; t < b.TriangleCount; t++)
            {
                if (Degenerate(b, t)) continue;
                for (int k = 0; k < 3; k++)
                {
                    int c = 3 * t + k;
                    uv2[(weld[b.Tris[c]], b.TriMaterial[t])] = (b.CornerUV2[2 * c], b.CornerUV2[2 * c + 1]);
                }
            }
            for (int t = 0; t < b.TriangleCount; t++)
            {
                if (!Degenerate(b, t)) continue;
                for (int k = 0; k < 3; k++)
                {
                    int c = 3 * t + k;
                    if (uv2.TryGetValue((weld[b.Tris[c]], b.TriMaterial[t]), out var found))
                    {
                        b.CornerUV2[2 * c] = found.Item1;
                        b.CornerUV2[2 * c + 1] = found.Item2;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the angle that, once the island is rotated by its negative, turns the grain
        /// direction in the flat layout to +Y. For each triangle the linear function grain·(p − p0)
        /// has the flat gradient ((g1·v.Y − g2·u.Y), (g2·u.X − g1·v.X)) / det. Multiplying by
        /// sign(det) instead of dividing by det weights each gradient by the triangle's flat area.
        /// For example, a summed gradient along +X gives atan2 = 0, the result is −π/2, and
        /// rotating by +π/2 puts it on +Y.
        /// </summary>
        private static double WorldAngle(Island isl, Vec2[] flat, int grainAxis = 1)
        {
            Vec3 along = grainAxis == 2 ? new Vec3(0d, 0d, 1d) : grainAxis == 0 ? new Vec3(1d, 0d, 0d) : new Vec3(0d, 1d, 0d);
            Vec3 across = grainAxis == 2 ? new Vec3(-1d, 0d, 0d) : grainAxis == 0 ? new Vec3(0d, -1d, 0d) : new Vec3(0d, 0d, -1d);
            double gx = 0d, gy = 0d, hx = 0d, hy = 0d, totalArea = 0d;
            var pts = isl.Body.Points;
            var idx = isl.Body.Tris;
            for (int l = 0; l < isl.Tris.Count; l++)
            {
                int t = isl.Tris[l];
                Vec3 p0 = pts[idx[3 * t]];
                Vec3 e1 = pts[idx[3 * t + 1]] - p0;
                Vec3 e2 = pts[idx[3 * t + 2]] - p0;
                Vec3 normal = e1.Cross(e2);
                if (normal.Length < 1e-30) continue;
                normal = normal.Normalized();
                double up = normal.Dot(along);
                // The grain axis projected into the triangle's plane. It shrinks to nothing on
                // faces whose normal points along the grain.
                Vec3 grain = along - normal * up;
                // A fallback direction for faces that face along the grain axis: the cross axis
                // projected into the plane, scaled by the signed normal·along, so it only matters
                // where the grain projection is small.
                Vec3 side = (across - normal * normal.Dot(across)) * up;
                Vec2 u = flat[3 * l + 1] - flat[3 * l];
                Vec2 v = flat[3 * l + 2] - flat[3 * l];
                double det = u.X * v.Y - u.Y * v.X;
                if (Math.Abs(det) < 1e-30) continue;
                totalArea += Math.Abs(det);
                double sign = Math.Sign(det);
                double g1 = grain.Dot(e1);
                double g2 = grain.Dot(e2);
                double s1 = side.Dot(e1);
                double s2 = side.Dot(e2);
                gx += (g1 * v.Y - g2 * u.Y) * sign;
                gy += (g2 * u.X - g1 * v.X) * sign;
                hx += (s1 * v.Y - s2 * u.Y) * sign;
                hy += (s2 * u.X - s1 * v.X) * sign;
            }
            // totalArea sums |det|, so this ratio is roughly the average in-plane alignment with
            // the grain. Below 0.3 the side term is added to steady the direction.
            bool useGrain = Math.Sqrt(gx * gx + gy * gy) >= 0.3 * totalArea;
            double x = useGrain ? gx : gx + hx;
            double y = useGrain ? gy : gy + hy;
            // With no usable direction (all triangles skipped, or the terms cancelling) no
            // rotation is applied.
            if (!(x * x + y * y > 1e-30)) return 0d;
            return Math.Atan2(y, x) - Math.PI / 2;
        }

        /// <summary>
        /// Picks the rotation whose bounding box around the island's hull is smallest, trying each
        /// hull edge direction, but only when that box is clearly tighter. If the best area exceeds
        /// 97% of the worst area sampled over one 90° period, axisAngle is returned unchanged.
        /// Otherwise the best angle is moved by whole quarter turns to the one nearest axisAngle.
        /// For example, axisAngle 0.5 and bestAngle 0.1 give round(0.4 / 1.571) = 0 turns, so the
        /// result is 0.1.
        /// </summary>
        private static double Squared(Vec2[] flat, double axisAngle)
        {
            if (flat.Length < 3) return axisAngle;
            var hull = Hull(flat);
            // Area of the axis-aligned box after rotating the hull by −angle. Rotating by a hull
            // edge's own angle lays that edge along X.
            double Area(double angle)
            {
                double cos = Math.Cos(-angle);
                double sin = Math.Sin(-angle);
                double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
                foreach (var p in hull)
                {
                    double x = cos * p.X - sin * p.Y;
                    double y = sin * p.X + cos * p.Y;
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);
                }
                return (maxX - minX) * (maxY - minY);
            }
            if (hull.Count < 3) return axisAngle;

            double bestAngle = 0d;
            double bestArea = double.MaxValue;
            double worstArea = 0d;
            for (int i = 0; i < hull.Count; i++)
            {
                Vec2 edge = hull[(i + 1) % hull.Count] - hull[i];
                if (edge.Length < 1e-12) continue;
                double angle = Math.Atan2(edge.Y, edge.X);
                double area = Area(angle);
                if (area < bestArea)
                {
                    bestArea = area;
                    bestAngle = angle;
                }
            }
            // Box area repeats every 90°, so sampling 0° to 87° in 3° steps covers one full period
            // when looking for the worst case.
            for (int k = 0; k < 90; k += 3)
                worstArea = Math.Max(worstArea, Area(k * Math.PI / 180d));
            if (bestArea > 0.97 * worstArea) return axisAngle;
            double quarter = Math.PI / 2;
            double turns = Math.Round((axisAngle - bestAngle) / quarter);
            return bestAngle + turns * quarter;
        }

        /// <summary>
        /// Builds CornerUV2, a map in flat units divided by tileMm, where islands keep their
        /// unfolded size. Islands that share mesh edges are rigidly rotated and moved so the shared
        /// edges line up, forming groups. Each unjoined island starts a group, turned to the grain
        /// by WorldAngle and Squared. Each group is finally moved so its minimum corner sits at the
        /// origin.
        /// </summary>
        private static void World(List<Island> islands, double tileMm, int grainAxis = 1)
        {
            int count = islands.Count;
            var flat = new Vec2[count][];
            var area = new double[count];
            for (int l = 0; l < count; l++)
            {
                var isl = islands[l];
                // Works on a copy, so the island's own Corners, which Pack reads, stay untouched.
                var corners = (Vec2[])isl.Corners.Clone();
                double signed = 0d;
                for (int p = 0; p < isl.Tris.Count; p++)
                {
                    Vec2 u = corners[3 * p + 1] - corners[3 * p];
                    Vec2 v = corners[3 * p + 2] - corners[3 * p];
                    signed += u.X * v.Y - u.Y * v.X;
                }
                // A negative signed area means the layout is mirrored. Flipping X makes every
                // island counter-clockwise, which stitching needs because it matches neighbours
                // with rotations only, never reflections. area keeps twice the magnitude and is
                // used only to order the islands.
                if (signed < 0d)
                    for (int s = 0; s < corners.Length; s++)
                        corners[s] = new Vec2(-corners[s].X, corners[s].Y);
                flat[l] = corners;
                area[l] = Math.Abs(signed);
            }

            // pairs maps mine·count + other to matched flat point pairs with weights. shared holds
            // the total weight of each such pair key. The owner is recovered as key / count and
            // the neighbour as key % count.
            var pairs = new Dictionary<long, List<(Vec2, Vec2, double)>>(SurfaceLattice.Keys);
            var shared = new Dictionary<long, double>(SurfaceLattice.Keys);
            if (Stitch)
            {
                // Edges are keyed by material and by the sorted pair of raw vertex indices, not
                // welded ones, so only triangles that share index buffer vertices stitch together.
                // Flipped records whether the triangle ran the edge from the higher index to the
                // lower.
                var edges = new Dictionary<RenderBody, Dictionary<(int, int, int), List<(int Island, Vec2 From, Vec2 To, bool Flipped)>>>();
                for (int u = 0; u < count; u++)
                {
                    var isl = islands[u];
                    if (!edges.TryGetValue(isl.Body, out var byEdge))
                        edges[isl.Body] = byEdge = new Dictionary<(int, int, int), List<(int Island, Vec2 From, Vec2 To, bool Flipped)>>();
                    for (int x = 0; x < isl.Tris.Count; x++)
                    {
                        for (int y = 0; y < 3; y++)
                        {
                            int from = isl.Body.Tris[3 * isl.Tris[x] + y];
                            int to = isl.Body.Tris[3 * isl.Tris[x] + (y + 1) % 3];
                            if (from == to) continue;
                            bool flipped = from > to;
                            var key = (isl.Material, flipped ? to : from, flipped ? from : to);
                            if (!byEdge.TryGetValue(key, out var list))
                                byEdge[key] = list = new List<(int Island, Vec2 From, Vec2 To, bool Flipped)>();
                            list.Add((u, flat[u][3 * x + y], flat[u][3 * x + (y + 1) % 3], flipped));
                        }
                    }
                }
                foreach (var byEdge in edges.Values)
                {
                    foreach (var sides in byEdge.Values)
                    {
                        // Stitching needs exactly two uses of the edge, in different islands.
                        // Edges inside one island, boundary edges and non-manifold edges are
                        // skipped.
                        if (sides.Count != 2 || sides[0].Island == sides[1].Island) continue;
                        for (int k = 0; k < 2; k++)
                        {
                            var mine = sides[k];
                            var other = sides[1 - k];
                            // Undoes the Flipped reversal, so a0 and b0 are both the lower-index
                            // vertex and a1 and b1 both the higher-index vertex in each island's
                            // flat coordinates.
                            Vec2 a0 = mine.Flipped ? mine.To : mine.From;
                            Vec2 a1 = mine.Flipped ? mine.From : mine.To;
                            Vec2 b0 = other.Flipped ? other.To : other.From;
                            Vec2 b1 = other.Flipped ? other.From : other.To;
                            // Weight is the mean flat length of the edge, so longer shared edges
                            // pull harder on the fit.
                            double weight = ((a1 - a0).Length + (b1 - b0).Length) / 2d;
                            // The loop over k records both directions, so each of the two islands
                            // lists the other as a neighbour.
                            long key = (long)mine.Island * count + other.Island;
                            if (!pairs.TryGetValue(key, out var list))
                            {
                                pairs[key] = list = new List<(Vec2, Vec2, double)>();
                                shared[key] = 0d;
                            }
                            list.Add((a0, b0, weight));
                            list.Add((a1, b1, weight));
                            shared[key] += weight;
                        }
                    }
                }
            }

            var neighbours = new List<int>[count];
            foreach (long key in pairs.Keys)
            {
                int owner = (int)(key / count);
                (neighbours[owner] ?? (neighbours[owner] = new List<int>())).Add((int)(key % count));
            }

            var cos = new double[count];
            var sin = new double[count];
            var shift = new Vec2[count];
            var placed = new bool[count];
            var group = new int[count];
            Vec2 Apply(int i, Vec2 q) => new Vec2(cos[i] * q.X - sin[i] * q.Y + shift[i].X, sin[i] * q.X + cos[i] * q.Y + shift[i].Y);

            // Islands are placed from largest to smallest. The largest island of a connected set
            // therefore fixes that set's orientation, and smaller ones join it.
            var order = Enumerable.Range(0, count).OrderByDescending(i => area[i]).ToList();
            int groups = 0;
            foreach (int cn in order)
            {
                bool joined = false;
                if (neighbours[cn] != null)
                {
                    // Total shared edge weight with each group that already holds a placed
                    // neighbour. The heaviest group is tried first, with ties broken by group id
                    // so the result does not depend on dictionary order.
                    var weightOf = new Dictionary<int, double>();
                    foreach (int nb in neighbours[cn])
                    {
                        if (!placed[nb]) continue;
                        weightOf.TryGetValue(group[nb], out double w);
                        weightOf[group[nb]] = w + shared[(long)cn * count + nb];
                    }
                    foreach (var kv in weightOf.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key))
                    {
                        double sw = 0d, sx = 0d, sy = 0d, tx = 0d, ty = 0d;
                        var matches = new List<(Vec2 Mine, Vec2 Theirs, double Weight)>();
                        foreach (int nb in neighbours[cn])
                        {
                            if (!placed[nb] || group[nb] != kv.Key) continue;
                            // The neighbour's points pass through its final transform, so the fit
                            // aims at where that neighbour already sits.
                            foreach (var (mine, theirs, weight) in pairs[(long)cn * count + nb])
                                matches.Add((mine, Apply(nb, theirs), weight));
                        }
                        foreach (var match in matches)
                        {
                            sw += match.Weight;
                            sx += match.Weight * match.Mine.X;
                            sy += match.Weight * match.Mine.Y;
                            tx += match.Weight * match.Theirs.X;
                            ty += match.Weight * match.Theirs.Y;
                        }
                        if (sw <= 0d) continue;
                        // Weighted 2D rigid fit. After both point sets are centred, atan2(Σw·a×t,
                        // Σw·a·t) is the rotation that minimises the weighted squared distance.
                        // For example, a = (1,0) and t = (0,1) give dot 0 and cross 1, so the
                        // angle is π/2.
                        var mineCentre = new Vec2(sx / sw, sy / sw);
                        var theirCentre = new Vec2(tx / sw, ty / sw);
                        double dot = 0d, cross = 0d, spread = 0d;
                        foreach (var match in matches)
                        {
                            Vec2 a = match.Mine - mineCentre;
                            Vec2 t = match.Theirs - theirCentre;
                            dot += match.Weight * (a.X * t.X + a.Y * t.Y);
                            cross += match.Weight * (a.X * t.Y - a.Y * t.X);
                            spread += match.Weight * (t.X * t.X + t.Y * t.Y);
                        }
                        // Every matched point sits at its centroid, so no rotation can be found
                        // from them.
                        if (Math.Abs(dot) + Math.Abs(cross) < 1e-30) continue;
                        double angle = Math.Atan2(cross, dot);
                        double ca = Math.Cos(angle);
                        double sa = Math.Sin(angle);
                        double miss = 0d;
                        foreach (var match in matches)
                        {
                            Vec2 a = match.Mine - mineCentre;
                            Vec2 t = match.Theirs - theirCentre;
                            double dx = ca * a.X - sa * a.Y - t.X;
                            double dy = sa * a.X + ca * a.Y - t.Y;
                            miss += match.Weight * (dx * dx + dy * dy);
                        }
                        // Misfit too large for this group. The next heaviest group is tried, and
                        // if none fits the island starts its own group.
                        if (miss > StitchMiss * StitchMiss * spread) continue;
                        cos[cn] = ca;
                        sin[cn] = sa;
                        // Translation that carries the rotated centre of this island's points onto
                        // the neighbours' centre.
                        shift[cn] = new Vec2(theirCentre.X - (ca * mineCentre.X - sa * mineCentre.Y), theirCentre.Y - (sa * mineCentre.X + ca * mineCentre.Y));
                        placed[cn] = true;
                        group[cn] = kv.Key;
                        joined = true;
                        break;
                    }
                }
                if (!joined)
                {
                    // Standalone island. Squared returns the angle of the grain direction, or of a
                    // box edge snapped near it, and rotating by its negative turns that direction
                    // to +Y.
                    double angle = -Squared(flat[cn], WorldAngle(islands[cn], flat[cn], grainAxis));
                    cos[cn] = Math.Cos(angle);
                    sin[cn] = Math.Sin(angle);
                    shift[cn] = new Vec2(0d, 0d);
                    placed[cn] = true;
                    group[cn] = groups++;
                }
            }

            var minX = Enumerable.Repeat(double.MaxValue, groups).ToArray();
            var minY = Enumerable.Repeat(double.MaxValue, groups).ToArray();
            for (int i = 0; i < count; i++)
            {
                for (int v = 0; v < flat[i].Length; v++)
                {
                    // Replaces flat points with their final positions in place, and tracks each
                    // group's minimum so the group can be moved to the origin.
                    Vec2 p = flat[i][v] = Apply(i, flat[i][v]);
                    minX[group[i]] = Math.Min(minX[group[i]], p.X);
                    minY[group[i]] = Math.Min(minY[group[i]], p.Y);
                }
            }
            for (int i = 0; i < count; i++)
            {
                var isl = islands[i];
                for (int t = 0; t < isl.Tris.Count; t++)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        int c = 3 * isl.Tris[t] + k;
                        // Subtracting the group minimum moves each group to start at (0,0).
                        // Dividing by tileMm means one UV unit spans tileMm flat units, so the
                        // texture tiles at that size.
                        isl.Body.CornerUV2[2 * c] = (flat[i][3 * t + k].X - minX[group[i]]) / tileMm;
                        isl.Body.CornerUV2[2 * c + 1] = (flat[i][3 * t + k].Y - minY[group[i]]) / tileMm;
                    }
                }
            }
        }

        /// <summary>
        /// Splits a body into charts with union-find. Two triangles join across an edge only when
        /// exactly two triangles share that welded edge, they have the same material, and they
        /// either have the same TriFace or their normals differ by no more than angleDeg. Edges
        /// used once, or three or more times, act as seams. Degenerate triangles still take part in
        /// joining and are only left out of the returned lists.
        /// </summary>
        private static List<List<int>> Charts(RenderBody b, double angleDeg)
        {
            int count = b.TriangleCount;
            int[] weld = Weld(b.Points, out _);
            var edges = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    int from = weld[b.Tris[3 * i + j]];
                    int to = weld[b.Tris[3 * i + (j + 1) % 3]];
                    // Edges that collapse after welding are not real edges and are skipped.
                    if (from == to) continue;
                    var key = from < to ? (from, to) : (to, from);
                    if (!edges.TryGetValue(key, out var faces))
                        edges[key] = faces = new List<int>();
                    faces.Add(i);
                }
            }
            var parent = Enumerable.Range(0, count).ToArray();
            // Path halving: each step points x at its grandparent, which keeps the trees shallow.
            int Find(int x)
            {
                while (parent[x] != x)
                {
                    parent[x] = parent[parent[x]];
                    x = parent[x];
                }
                return x;
            }
            double minCos = Math.Cos(angleDeg * Math.PI / 180d);
            foreach (var faces in edges.Values)
            {
                if (faces.Count != 2) continue;
                int q = faces[0];
                int r = faces[1];
                if (b.TriMaterial[q] != b.TriMaterial[r]) continue;
                // A zero normal from Normal gives a dot product of 0, so a degenerate neighbour on
                // a different face joins only when angleDeg is at least 90°.
                if (b.TriFace[q] != b.TriFace[r] && Normal(b, q).Dot(Normal(b, r)) < minCos) continue;
                parent[Find(q)] = Find(r);
            }
            return Enumerable.Range(0, count).Where(t => !Degenerate(b, t)).GroupBy(Find).Select(g => g.ToList()).ToList();
        }

        /// <summary>
        /// Unit normal following the triangle's winding, or the zero vector when the cross product
        /// length is not above 1e-30. NaN lengths also fall into that case.
        /// </summary>
        private static Vec3 Normal(RenderBody b, int t)
        {
            Vec3 p0 = b.Points[b.Tris[3 * t]];
            Vec3 p1 = b.Points[b.Tris[3 * t + 1]];
            Vec3 p2 = b.Points[b.Tris[3 * t + 2]];
            Vec3 n = (p1 - p0).Cross(p2 - p0);
            if (!(n.Length > 1e-30)) return new Vec3(0d, 0d, 0d);
            return n.Normalized();
        }

        /// <summary>
        /// Gives the same id to points whose coordinates round to the same multiple of 1e-4. Points
        /// that are closer than that but fall either side of a rounding boundary keep separate ids.
        /// Ids are handed out in order of first appearance, and count returns how many there are.
        /// </summary>
        private static int[] Weld(List<Vec3> pts, out int count)
        {
            var result = new int[pts.Count];
            var ids = new Dictionary<(long, long, long), int>();
            count = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var key = ((long)Math.Round(pts[i].X * 10000d), (long)Math.Round(pts[i].Y * 10000d), (long)Math.Round(pts[i].Z * 10000d));
                if (!ids.TryGetValue(key, out int id))
                    ids[key] = id = count++;
                result[i] = id;
            }
            return result;
        }

        /// <summary>
        /// Unfolds one chart, in at most two passes. Pass 0 adds fan triangles that close small
        /// holes and is skipped when there are none. Pass 1 uses the triangles as they are. A pass
        /// fails when the mesh cannot be built, is too distorted, or, on pass 1, is folded, and
        /// also when its overlap share is too high. A final failure with depth left and at least 8
        /// triangles cuts the chart in half and recurses into each connected piece. Otherwise the
        /// last island is kept, or a planar projection when no mesh was built.
        /// </summary>
        private static IEnumerable<Island> Unfold(RenderBody b, List<int> tris, int depth, ref int splits, ref int fallbacks, List<Island> whole = null, bool halfOfClosed = false)
        {
            var result = new List<Island>();
            Island best = null;
            bool failed = true;
            bool overlapped = false;
            string reason = null;
            List<double[]> fans = FillHoles ? HoleFans(b, tris) : null;
            Island rough = null;
            bool closed = false;
            // The loop stops after the first pass that succeeds. A pass 0 success therefore skips
            // pass 1.
            for (int pass = fans != null && fans.Count > 0 ? 0 : 1; pass < 2 && failed; pass++)
            {
                FlatMesh mesh = null;
                Island island = null;
                bool overlap = false;
                string why = null;
                var watch = Trace != null ? Stopwatch.StartNew() : null;
                double unfoldTime = 0d, matchTime = 0d, overlapTime = 0d;
                try
                {
                    // Each triangle becomes nine doubles scaled by 0.001. FromMesh and HoleFans
                    // use the same scale, so positions can be compared. Fan triangles come after
                    // the chart's triangles, so their mesh face indices are at least tris.Count.
                    var input = tris.Select(t => Enumerable.Range(0, 3).SelectMany(k =>
                    {
                        Vec3 p = b.Points[b.Tris[3 * t + k]] * 0.001;
                        return new[] { p.X, p.Y, p.Z };
                    }).ToArray()).ToList();
                    if (pass == 0) input.AddRange(fans);
                    mesh = MeshFlattener.Build(input, SeamCost(b, tris), r => r > 0.5);
                }
                catch (InvalidOperationException ex)
                {
                    mesh = null;
                    why = ex.Message;
                    // A closed surface cannot be built flat as a whole. closed makes Halves cut it
                    // front from back, and passes `whole` down to the halves.
                    if (ex.Message.Contains("closed surface")) closed = true;
                }
                if (watch != null)
                {
                    unfoldTime = watch.Elapsed.TotalSeconds;
                    watch.Restart();
                }
                double limit = pass == 0 ? MaxClosedDistortion : MaxDistortion;
                // Read as mesh == null || (pass == 1 && Folded > 0) || Distortion > limit. Folds
                // are tolerated on the pass with fans, and the null test comes first, so
                // Distortion is never read from a missing mesh.
                bool bad = mesh == null || pass == 1 && mesh.Folded > 0 || mesh.Distortion > limit;
                if (mesh != null && bad)
                    why = string.Format("folded {0}, distortion {1:0.###}", mesh.Folded, mesh.Distortion);
                if (mesh != null)
                {
                    island = FromMesh(b, tris, mesh);
                    if (watch != null)
                    {
                        matchTime = watch.Elapsed.TotalSeconds;
                        watch.Restart();
                    }
                    // Too distorted for the packed map but still within MaxWorldDistortion, and
                    // not folded unless this is pass 0. Such an island may still serve the
                    // true-size map whole.
                    bool worldOnly = bad && (pass == 0 || mesh.Folded == 0) && mesh.Distortion > limit && mesh.Distortion <= MaxWorldDistortion;
                    if (!bad || worldOnly)
                    {
                        // Both good islands and world-only candidates must pass the overlap test.
                        // Failing it marks the pass bad and also removes the world-only candidate.
                        int over = Overlaps(island.Corners, out double share);
                        if (share > (pass == 0 ? MaxClosedOverlapShare : MaxOverlapShare))
                        {
                            if (!bad) why = string.Format("{0} triangle(s) over others once unfolded", over);
                            bad = overlap = true;
                            worldOnly = false;
                        }
                    }
                    // A whole rough island is kept only at the top level or for a half of a closed
                    // surface, where `whole` is passed down.
                    if (worldOnly && (depth == 0 || halfOfClosed)) rough = island;
                    if (watch != null) overlapTime = watch.Elapsed.TotalSeconds;
                }
                if (watch != null && unfoldTime + matchTime + overlapTime > 0.5)
                {
                    Trace.Invoke(string.Format("  depth {0}, {1} triangles{2}: unfolding {3:0.0} s ({4}; {5}), matching back {6:0.0} s, overlap test {7:0.0} s{8}", new object[]
                    {
                        depth, tris.Count, pass == 0 ? " + " + fans.Count.ToString() + " closing holes" : "",
                        unfoldTime, MeshFlattener.Timings,
                        mesh == null ? "" : string.Format("cuts {0}, holes kept {1}; {2}", mesh.Cuts, mesh.Holes, MeshFlattener.LoopNote),
                        matchTime, overlapTime, bad ? " - " + why : ""
                    }));
                }
                // A failed pass 0 is only logged, and pass 1 follows. Any other outcome, including
                // a failed pass 1 and a null island after a build error, becomes the result.
                if (pass == 0 && bad)
                {
                    if (overlap) overlapped = true;
                    Why.Add(string.Format("{0} depth {1}, {2} tris, holes closed: {3} (unfolded as it is instead)", b.Name, depth, tris.Count, why));
                }
                else
                {
                    best = island;
                    failed = bad;
                    overlapped = overlap;
                    reason = why;
                }
            }
            if (failed && reason != null)
                Why.Add(string.Format("{0} depth {1}, {2} tris: {3}", b.Name, depth, tris.Count, reason));
            // The depth limit follows how the final pass failed: overlap allows 8 levels, anything
            // else 4. A chart under 8 triangles is never split. For example, a failing 6-triangle
            // chart keeps its bad island, or falls back to projection.
            if (failed && depth < (overlapped ? MaxOverlapDepth : MaxDepth) && tris.Count >= 8)
            {
                splits++;
                // If a rough whole island exists, it goes to `whole` and every part produced below
                // is marked Covered, so World uses the whole island in place of the parts.
                bool keepWhole = rough != null && whole != null;
                if (keepWhole) whole.Add(rough);
                // A half may fall apart into several pieces, so each connected piece is unfolded
                // on its own. Children receive `whole` only when this chart was a closed surface.
                foreach (var half in Halves(b, tris, closed))
                    foreach (var part in Components(b, half))
                        result.AddRange(Unfold(b, part, depth + 1, ref splits, ref fallbacks, closed ? whole : null, closed));
                if (keepWhole)
                    foreach (var isl in result)
                        isl.Covered = true;
                return result;
            }
            // Reached only when no mesh was ever built. The chart is projected flat along its
            // average normal and counted as a fallback.
            if (best == null)
            {
                fallbacks++;
                best = new Island { Body = b, Material = b.TriMaterial[tris[0]], Tris = tris, Corners = new Vec2[tris.Count * 3] };
                Project(b, best);
            }
            result.Add(best);
            return result;
        }

        /// <summary>
        /// Returns a cost over points in the scaled space (centre times 0.001, matching Unfold's
        /// input), or null when SeamsAtBack is off or the chart is empty. The cost is 5 + 4·dz/r
        /// around the chart's vertical axis through its XZ centroid. It is 1 directly on the −Z
        /// side, 9 on the +Z side, and 5 on the axis itself.
        /// </summary>
        private static Func<Vec3, double> SeamCost(RenderBody b, List<int> tris)
        {
            if (!SeamsAtBack) return null;
            double cx = 0d;
            double cz = 0d;
            int count = 0;
            foreach (int t in tris)
            {
                for (int k = 0; k < 3; k++)
                {
                    Vec3 p = b.Points[b.Tris[3 * t + k]];
                    cx += p.X;
                    cz += p.Z;
                    count++;
                }
            }
            if (count == 0) return null;
            cx *= 0.001 / count;
            cz *= 0.001 / count;
            return m =>
            {
                double dx = m.X - cx;
                double dz = m.Z - cz;
                double r = Math.Sqrt(dx * dx + dz * dz);
                if (r < 1e-12) return 5d;
                return 5d + 4d * dz / r;
            };
        }

        /// <summary>
        /// Builds fan triangles that close interior boundary loops of a chart, in the scaled space.
        /// Every early exit happens before any fan is added, so it returns an empty list. Points
        /// are welded locally at the same 1e-4 rounding as Weld. Boundary loops are then traced
        /// over directed edges. The longest loop stays open as the outer rim, and so do loops
        /// longer than half of it and thin cracks. Every other loop gets a fan to its centroid.
        /// </summary>
        private static List<double[]> HoleFans(RenderBody b, List<int> tris)
        {
            // Packs a directed edge into one key: the from vertex in the high 32 bits, the to
            // vertex in the low 32 bits.
            long K(int from, int to) => (long)from << 32 | (uint)to;
            var fans = new List<double[]>();
            var ids = new Dictionary<(long, long, long), int>();
            var pts = new List<Vec3>();
            int Id(Vec3 p)
            {
                var key = ((long)Math.Round(p.X * 10000d), (long)Math.Round(p.Y * 10000d), (long)Math.Round(p.Z * 10000d));
                if (!ids.TryGetValue(key, out int id))
                {
                    ids[key] = id = pts.Count;
                    pts.Add(p);
                }
                return id;
            }
            double Length(List<int> loop) => Enumerable.Range(0, loop.Count).Sum(i => (pts[loop[(i + 1) % loop.Count]] - pts[loop[i]]).Length);

            // Maps each directed edge to the third vertex of its triangle. Meeting the same
            // directed edge twice means non-manifold geometry or inconsistent winding, and then
            // nothing is filled.
            var opposite = new Dictionary<long, int>(SurfaceLattice.Keys);
            foreach (int t in tris)
            {
                if (Degenerate(b, t)) continue;
                int v0 = Id(b.Points[b.Tris[3 * t]]);
                int v1 = Id(b.Points[b.Tris[3 * t + 1]]);
                int v2 = Id(b.Points[b.Tris[3 * t + 2]]);
                if (v0 == v1 || v1 == v2 || v2 == v0) continue;
                if (opposite.ContainsKey(K(v0, v1)) || opposite.ContainsKey(K(v1, v2)) || opposite.ContainsKey(K(v2, v0)))
                    return fans;
                opposite[K(v0, v1)] = v2;
                opposite[K(v1, v2)] = v0;
                opposite[K(v2, v0)] = v1;
            }

            var loops = new List<List<int>>();
            var seen = new HashSet<long>(SurfaceLattice.Keys);
            foreach (var edge in opposite)
            {
                int from = (int)(edge.Key >> 32);
                int to = (int)(edge.Key & 0xFFFFFFFFL);
                // A directed edge whose reverse is missing lies on the boundary. Each boundary
                // loop is walked once, starting at an edge not yet seen.
                if (opposite.ContainsKey(K(to, from)) || seen.Contains(edge.Key)) continue;
                var walk = new List<int>();
                int startFrom = from;
                int startTo = to;
                for (int step = 0; step <= opposite.Count; step++)
                {
                    if (!seen.Add(K(from, to))) return fans;
                    walk.Add(from);
                    // Finds the next boundary edge leaving `to` by turning around `to` through its
                    // triangles. While the edge to→next has a reverse, it is interior, so the walk
                    // moves to the third vertex of the triangle across it. The first edge without
                    // a reverse is on the boundary.
                    int next = opposite[K(from, to)];
                    int turns = 0;
                    while (opposite.TryGetValue(K(next, to), out int further))
                    {
                        next = further;
                        if (++turns > opposite.Count) return fans;
                    }
                    from = to;
                    to = next;
                    if (from == startFrom && to == startTo) break;
                }
                // A walk that does not close back on its first edge, or that has fewer than 3
                // vertices, stops the whole search.
                if (from != startFrom || to != startTo || walk.Count < 3) return fans;

                // Splits a walk that passes a vertex more than once into simple loops. For
                // example, the walk A B C B D cuts out [B C] at the second B, which is dropped as
                // shorter than 3, and leaves A B D.
                var simple = new List<int>();
                var at = new Dictionary<int, int>();
                foreach (int v in walk)
                {
                    if (at.TryGetValue(v, out int start))
                    {
                        var loop = simple.GetRange(start, simple.Count - start);
                        for (int i = start + 1; i < simple.Count; i++)
                            at.Remove(simple[i]);
                        simple.RemoveRange(start + 1, simple.Count - start - 1);
                        if (loop.Count >= 3) loops.Add(loop);
                    }
                    else
                    {
                        at[v] = simple.Count;
                        simple.Add(v);
                    }
                }
                if (simple.Count >= 3) loops.Add(simple);
            }
            // With a single loop the chart is a disc, and its one boundary stays open.
            if (loops.Count < 2) return fans;

            int longest = Enumerable.Range(0, loops.Count).OrderByDescending(i => Length(loops[i])).First();
            int cracks = 0;
            int rims = 0;
            double longestLength = Length(loops[longest]);
            for (int li = 0; li < loops.Count; li++)
            {
                if (li == longest) continue;
                var loop = loops[li];
                // Loops over half the longest loop's length count as rims, such as the second end
                // of a tube, and stay open.
                if (Length(loop) > 0.5 * longestLength)
                {
                    rims++;
                    continue;
                }
                Vec3 centre = loop.Aggregate(new Vec3(0d, 0d, 0d), (s, v) => s + pts[v]) * (1d / loop.Count);
                double perimeter = 0d;
                double loopArea = 0d;
                for (int i = 0; i < loop.Count; i++)
                {
                    Vec3 p0 = pts[loop[i]];
                    Vec3 p1 = pts[loop[(i + 1) % loop.Count]];
                    perimeter += (p1 - p0).Length;
                    loopArea += (p0 - centre).Cross(p1 - centre).Length / 2d;
                }
                // The loop's fan area is tiny compared with its perimeter, so it is treated as a
                // crack and left open. For example, a slit 10 long and 0.001 wide has area about
                // 0.01, while the bound is 1e-4 · 20² = 0.04.
                if (loopArea < 0.0001 * perimeter * perimeter)
                {
                    cracks++;
                    continue;
                }
                for (int i = 0; i < loop.Count; i++)
                {
                    Vec3 p1 = pts[loop[(i + 1) % loop.Count]] * 0.001;
                    Vec3 p0 = pts[loop[i]] * 0.001;
                    Vec3 pc = centre * 0.001;
                    // The corners go p1, p0, centre, the reverse of the boundary edge's direction,
                    // so each fan triangle is wound the same way as the chart triangle across that
                    // edge.
                    fans.Add(new[] { p1.X, p1.Y, p1.Z, p0.X, p0.Y, p0.Z, pc.X, pc.Y, pc.Z });
                }
            }
            if (cracks + rims > 0)
                Trace?.Invoke(string.Format("  of {0} loop(s) beside the longest: {1} rim(s) and {2} crack(s) left open", loops.Count - 1, rims, cracks));
            return fans;
        }

        /// <summary>
        /// Copies the flat layout back onto the chart's triangles in their original corner order.
        /// mesh.TriFace gives each flat triangle's input index, and fan triangles (index at or past
        /// tris.Count) are skipped. Each original corner takes the flat corner whose 3D position is
        /// nearest, since the mesh may have reordered corners. Triangles the mesh dropped take the
        /// UVs of the nearest already matched 3D corner.
        /// </summary>
        private static Island FromMesh(RenderBody b, List<int> tris, FlatMesh mesh)
        {
            var island = new Island { Body = b, Material = b.TriMaterial[tris[0]], Tris = tris, Corners = new Vec2[tris.Count * 3] };
            var done = new bool[tris.Count];
            for (int d = 0; d < mesh.TriangleCount; d++)
            {
                int local = mesh.TriFace[d];
                if (local >= tris.Count) continue;
                int t = tris[local];
                done[local] = true;
                for (int g = 0; g < 3; g++)
                {
                    Vec3 p = b.Points[b.Tris[3 * t + g]] * 0.001;
                    int bestK = 0;
                    double bestDist = double.MaxValue;
                    for (int k = 0; k < 3; k++)
                    {
                        double dist = (mesh.P[mesh.Tri[3 * d + k]] - p).Length;
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            bestK = k;
                        }
                    }
                    island.Corners[3 * local + g] = mesh.Q[mesh.Tri[3 * d + bestK]];
                }
            }
            for (int n = 0; n < tris.Count; n++)
            {
                if (done[n]) continue;
                for (int k = 0; k < 3; k++)
                    island.Corners[3 * n + k] = Nearest(b, island, done, b.Points[b.Tris[3 * tris[n] + k]]);
            }
            return island;
        }

        /// <summary>
        /// Counts triangles in a flat corner list (three per triangle) that overlap another
        /// triangle.
        /// </summary>
        public static int Overlaps(IList<Vec2> corners)
        {
            return Overlaps(corners, out _);
        }

        /// <summary>
        /// Shrinks each triangle by 1% toward its centroid, so neighbours that only share an edge
        /// or a corner do not count as overlapping. Triangles go into a uniform grid whose cell
        /// size is the mean longest edge, with at most 4096 cells per axis. Each pair that shares a
        /// cell is tested once. share is the area of the hit triangles divided by the total area,
        /// and is 0 for fewer than two triangles or zero total area.
        /// </summary>
        public static int Overlaps(IList<Vec2> corners, out double share)
        {
            double A(int t) => Math.Abs((corners[3 * t + 1].X - corners[3 * t].X) * (corners[3 * t + 2].Y - corners[3 * t].Y) - (corners[3 * t + 1].Y - corners[3 * t].Y) * (corners[3 * t + 2].X - corners[3 * t].X));
            int count = corners.Count / 3;
            share = 0d;
            if (count < 2) return 0;

            var shrunk = new Vec2[count * 3];
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            double edgeSum = 0d;
            for (int s = 0; s < count; s++)
            {
                Vec2 t = corners[3 * s];
                Vec2 u = corners[3 * s + 1];
                Vec2 v = corners[3 * s + 2];
                Vec2 centre = (t + u + v) * (1d / 3d);
                shrunk[3 * s] = centre + (t - centre) * 0.99;
                shrunk[3 * s + 1] = centre + (u - centre) * 0.99;
                shrunk[3 * s + 2] = centre + (v - centre) * 0.99;
                foreach (var z in new[] { t, u, v })
                {
                    minX = Math.Min(minX, z.X);
                    minY = Math.Min(minY, z.Y);
                    maxX = Math.Max(maxX, z.X);
                    maxY = Math.Max(maxY, z.Y);
                }
                edgeSum += Math.Max((u - t).Length, Math.Max((v - u).Length, (t - v).Length));
            }
            double cellSize = Math.Max(1e-09, edgeSum / count);
            int nx = Math.Max(1, Math.Min(4096, (int)Math.Ceiling((maxX - minX) / cellSize)));
            int ny = Math.Max(1, Math.Min(4096, (int)Math.Ceiling((maxY - minY) / cellSize)));
            double cw = (maxX - minX) / nx + 1e-12;
            double ch = (maxY - minY) / ny + 1e-12;

            var grid = new Dictionary<long, List<int>>();
            for (int t = 0; t < count; t++)
            {
                double x0 = Math.Min(shrunk[3 * t].X, Math.Min(shrunk[3 * t + 1].X, shrunk[3 * t + 2].X));
                double x1 = Math.Max(shrunk[3 * t].X, Math.Max(shrunk[3 * t + 1].X, shrunk[3 * t + 2].X));
                double y0 = Math.Min(shrunk[3 * t].Y, Math.Min(shrunk[3 * t + 1].Y, shrunk[3 * t + 2].Y));
                double y1 = Math.Max(shrunk[3 * t].Y, Math.Max(shrunk[3 * t + 1].Y, shrunk[3 * t + 2].Y));
                for (int gx = (int)((x0 - minX) / cw); gx <= (int)((x1 - minX) / cw); gx++)
                {
                    for (int gy = (int)((y0 - minY) / ch); gy <= (int)((y1 - minY) / ch); gy++)
                    {
                        // At most 4097 cells per axis, so gx·8192 + gy gives each cell its own
                        // key.
                        long key = gx * 8192L + gy;
                        if (!grid.TryGetValue(key, out var cell))
                            grid[key] = cell = new List<int>();
                        cell.Add(t);
                    }
                }
            }

            var hit = new HashSet<int>();
            var tested = new HashSet<long>();
            foreach (var cell in grid.Values)
            {
                for (int i = 0; i < cell.Count; i++)
                {
                    for (int j = i + 1; j < cell.Count; j++)
                    {
                        int lo = Math.Min(cell[i], cell[j]);
                        int hi = Math.Max(cell[i], cell[j]);
                        if (tested.Add((long)lo * count + hi) && Intersect(shrunk, lo, hi))
                        {
                            hit.Add(lo);
                            hit.Add(hi);
                        }
                    }
                }
            }

            double all = 0d;
            double over = 0d;
            for (int t = 0; t < count; t++)
                all += A(t);
            foreach (int t in hit)
                over += A(t);
            share = all > 0d ? over / all : 0d;
            return hit.Count;
        }

        /// <summary>
        /// Separating-axis test on the edges of both triangles. An edge separates when no point of
        /// the other triangle lies strictly on the same side as the apex, so touching counts as
        /// apart. When the own triangle has zero area, `inside` is 0 and every product is 0, so the
        /// result is false.
        /// </summary>
        private static bool Intersect(Vec2[] tri, int s, int t)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                int own = pass == 0 ? s : t;
                int other = pass == 0 ? t : s;
                for (int d = 0; d < 3; d++)
                {
                    Vec2 e0 = tri[3 * own + d];
                    Vec2 e1 = tri[3 * own + (d + 1) % 3];
                    Vec2 apex = tri[3 * own + (d + 2) % 3];
                    double nx = -(e1.Y - e0.Y);
                    double ny = e1.X - e0.X;
                    double inside = (apex.X - e0.X) * nx + (apex.Y - e0.Y) * ny;
                    bool separates = true;
                    for (int k = 0; k < 3 && separates; k++)
                    {
                        Vec2 p = tri[3 * other + k];
                        if (((p.X - e0.X) * nx + (p.Y - e0.Y) * ny) * inside > 0d)
                            separates = false;
                    }
                    if (separates) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the flat corner of a matched triangle whose 3D point is nearest p, or (0,0) when
        /// no triangle was matched.
        /// </summary>
        private static Vec2 Nearest(RenderBody b, Island island, bool[] done, Vec3 p)
        {
            var best = new Vec2(0d, 0d);
            double bestDist = double.MaxValue;
            for (int d = 0; d < island.Tris.Count; d++)
            {
                if (!done[d]) continue;
                for (int e = 0; e < 3; e++)
                {
                    double dist = (b.Points[b.Tris[3 * island.Tris[d] + e]] - p).Length;
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = island.Corners[3 * d + e];
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Last resort: projects raw points onto the plane of the area-weighted average normal,
        /// using +Z when that sum vanishes. The helper axis switches to X when the normal is near
        /// Z, so the cross product cannot collapse.
        /// </summary>
        private static void Project(RenderBody b, Island island)
        {
            Vec3 normal = island.Tris.Aggregate(new Vec3(0d, 0d, 0d), (sum, t) =>
            {
                Vec3 p0 = b.Points[b.Tris[3 * t]];
                Vec3 p1 = b.Points[b.Tris[3 * t + 1]];
                Vec3 p2 = b.Points[b.Tris[3 * t + 2]];
                return sum + (p1 - p0).Cross(p2 - p0);
            });
            normal = normal.Length > 1e-30 ? normal.Normalized() : new Vec3(0d, 0d, 1d);
            Vec3 helper = Math.Abs(normal.Z) < 0.9 ? new Vec3(0d, 0d, 1d) : new Vec3(1d, 0d, 0d);
            Vec3 axisU = helper.Cross(normal).Normalized();
            Vec3 axisV = normal.Cross(axisU);
            for (int g = 0; g < island.Tris.Count; g++)
            {
                for (int h = 0; h < 3; h++)
                {
                    Vec3 p = b.Points[b.Tris[3 * island.Tris[g] + h]] * 0.001;
                    island.Corners[3 * g + h] = new Vec2(p.Dot(axisU), p.Dot(axisV));
                }
            }
        }

        /// <summary>
        /// Splits triangles at their mean centroid along the axis with the widest spread of
        /// centroids, with ties going to X, then Y. For a closed surface, Z is taken whenever the Z
        /// extent exceeds 0.2 times the larger of the X and Y extents. A centroid exactly at the
        /// mean goes high. An empty side is dropped, so if everything lands on one side the same
        /// triangles come back and only the depth grows.
        /// </summary>
        private static List<List<int>> Halves(RenderBody b, List<int> tris, bool frontBack = false)
        {
            var centres = tris.Select(t => (b.Points[b.Tris[3 * t]] + b.Points[b.Tris[3 * t + 1]] + b.Points[b.Tris[3 * t + 2]]) * (1d / 3d)).ToList();
            Vec3 mean = centres.Aggregate(new Vec3(0d, 0d, 0d), (a, c) => a + c) * (1d / centres.Count);
            double dx = centres.Max(c => c.X) - centres.Min(c => c.X);
            double dy = centres.Max(c => c.Y) - centres.Min(c => c.Y);
            double dz = centres.Max(c => c.Z) - centres.Min(c => c.Z);
            Vec3 axis = frontBack && dz > MaxClosedDistortion * Math.Max(dx, dy) ? new Vec3(0d, 0d, 1d)
                : dx >= dy && dx >= dz ? new Vec3(1d, 0d, 0d)
                : dy >= dz ? new Vec3(0d, 1d, 0d)
                : new Vec3(0d, 0d, 1d);
            var low = new List<int>();
            var high = new List<int>();
            for (int m = 0; m < tris.Count; m++)
                ((centres[m] - mean).Dot(axis) < 0d ? low : high).Add(tris[m]);
            return new[] { low, high }.Where(l => l.Count > 0).ToList();
        }

        /// <summary>
        /// Breadth-first search over welded edges, which returns the edge-connected pieces of a
        /// triangle set. Any shared edge connects, even one used by three or more triangles.
        /// </summary>
        private static List<List<int>> Components(RenderBody b, List<int> tris)
        {
            int[] weld = Weld(b.Points, out _);
            var edges = new Dictionary<(int, int), List<int>>();
            foreach (int t in tris)
            {
                for (int i = 0; i < 3; i++)
                {
                    int from = weld[b.Tris[3 * t + i]];
                    int to = weld[b.Tris[3 * t + (i + 1) % 3]];
                    var key = from < to ? (from, to) : (to, from);
                    if (!edges.TryGetValue(key, out var faces))
                        edges[key] = faces = new List<int>();
                    faces.Add(t);
                }
            }
            var seen = new HashSet<int>();
            var parts = new List<List<int>>();
            foreach (int start in tris)
            {
                if (!seen.Add(start)) continue;
                var part = new List<int> { start };
                var queue = new Queue<int>(part);
                while (queue.Count > 0)
                {
                    int t = queue.Dequeue();
                    for (int r = 0; r < 3; r++)
                    {
                        int from = weld[b.Tris[3 * t + r]];
                        int to = weld[b.Tris[3 * t + (r + 1) % 3]];
                        foreach (int v in edges[from < to ? (from, to) : (to, from)])
                        {
                            if (seen.Add(v))
                            {
                                part.Add(v);
                                queue.Enqueue(v);
                            }
                        }
                    }
                }
                parts.Add(part);
            }
            return parts;
        }

        /// <summary>
        /// Packs one material's islands into a unit square. Each island is turned to the smallest
        /// bounding box of its hull. Candidates are every 2° from 0° to 88° plus the directions of
        /// the 48 longest hull edges, reduced to 0–90°. The box is then made wider than tall, and
        /// turned upright so world +Y points to flat +Y. Boxes are placed on shelves by falling
        /// height, and the square grows 4% per failed try, up to 200 tries. Final UV is position
        /// divided by side.
        /// </summary>
        private static void Pack(List<Island> islands, double padding)
        {
            if (islands.Count == 0) return;
            var boxes = new List<(Island Island, double W, double H, double Angle, Vec2 Origin)>();
            foreach (var isl in islands)
            {
                var hull = Hull(isl.Corners);
                double bestA = 0d;
                double bestArea = double.MaxValue;
                double w = 0d;
                double h = 0d;
                Vec2 origin = default(Vec2);
                var angles = new List<double>();
                for (int q = 0; q < 90; q += 2)
                    angles.Add(q * Math.PI / 180d);
                if (hull.Count >= 3)
                {
                    foreach (var edge in Enumerable.Range(0, hull.Count).Select(i => hull[(i + 1) % hull.Count] - hull[i]).OrderByDescending(e => e.Length).Take(48))
                    {
                        if (edge.Length < 1e-12) continue;
                        double t = Math.Atan2(edge.Y, edge.X) % (Math.PI / 2);
                        angles.Add(t < 0d ? t + Math.PI / 2 : t);
                    }
                }
                foreach (double a in angles)
                {
                    var rot = hull.Select(p => p.Rotated(-a)).ToList();
                    double rw = rot.Max(p => p.X) - rot.Min(p => p.X);
                    double rh = rot.Max(p => p.Y) - rot.Min(p => p.Y);
                    // Needs a strict improvement, so near ties keep the earlier angle.
                    if (rw * rh < bestArea * 0.999999999)
                    {
                        bestArea = rw * rh;
                        bestA = a;
                        w = rw;
                        h = rh;
                        origin = new Vec2(rot.Min(p => p.X), rot.Min(p => p.Y));
                    }
                }
                if (h > w)
                {
                    bestA += Math.PI / 2;
                    var rot = hull.Select(p => p.Rotated(-bestA)).ToList();
                    w = rot.Max(p => p.X) - rot.Min(p => p.X);
                    h = rot.Max(p => p.Y) - rot.Min(p => p.Y);
                    origin = new Vec2(rot.Min(p => p.X), rot.Min(p => p.Y));
                }
                // UpInFlat gives the direction world Y increases across the rotated island. If
                // that direction points down, a half turn puts it up. A half turn leaves w and h
                // unchanged, so only the origin is recomputed.
                if (UpInFlat(isl, bestA).Y < 0d)
                {
                    bestA += Math.PI;
                    var rot = hull.Select(p => p.Rotated(-bestA)).ToList();
                    origin = new Vec2(rot.Min(p => p.X), rot.Min(p => p.Y));
                }
                boxes.Add((isl, Math.Max(w, 1e-09), Math.Max(h, 1e-09), bestA, origin));
            }

            double totalArea = boxes.Sum(x => x.W * x.H);
            var order = boxes.OrderByDescending(x => x.H).ToList();
            // Starts at 5% above the square root of the total box area, but never below the
            // largest box side. For example, a total area of 4 and a largest side of 1.5 give side
            // = max(2.1, 1.5) = 2.1.
            double side = Math.Max(Math.Sqrt(totalArea) * 1.05, order.Max(x => Math.Max(x.W, x.H)));
            List<(int Index, double X, double Y)> placed = null;
            for (int tries = 0; tries < 200; tries++)
            {
                double pad = padding * side;
                placed = new List<(int Index, double X, double Y)>();
                double x = pad;
                double y = pad;
                double rowHeight = 0d;
                bool fits = true;
                for (int i = 0; i < order.Count; i++)
                {
                    var box = order[i];
                    // Starts a new shelf when the box would cross the right edge, unless it is
                    // already the first box on the shelf. A too-wide box is then caught by the fit
                    // test.
                    if (x + box.W + pad > side && x > pad)
                    {
                        x = pad;
                        y += rowHeight + pad;
                        rowHeight = 0d;
                    }
                    if (x + box.W + pad > side + 1e-09 || y + box.H + pad > side + 1e-09)
                    {
                        fits = false;
                        break;
                    }
                    placed.Add((i, x, y));
                    x += box.W + pad;
                    rowHeight = Math.Max(rowHeight, box.H);
                }
                if (fits) break;
                side *= 1.04;
            }

            foreach (var (index, px, py) in placed)
            {
                var box = order[index];
                var isl = box.Island;
                for (int t = 0; t < isl.Tris.Count; t++)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        // Rotates the corner like its hull, moves the box's minimum corner to the
                        // origin, and then to the placed position.
                        Vec2 p = isl.Corners[3 * t + k].Rotated(-box.Angle) - box.Origin + new Vec2(px, py);
                        int c = 3 * isl.Tris[t] + k;
                        isl.Body.CornerUV[2 * c] = p.X / side;
                        isl.Body.CornerUV[2 * c + 1] = p.Y / side;
                    }
                }
            }
        }

        private static Vec2 UpInFlat(Island isl, double angle)
        {
            return UpInFlat(isl, angle, p => p.Y);
        }

        /// <summary>
        /// Area-weighted gradient of the scalar `of` (world Y by default) across the island after
        /// rotating it by −angle. It uses the same per-triangle formula as WorldAngle.
        /// </summary>
        private static Vec2 UpInFlat(Island isl, double angle, Func<Vec3, double> of)
        {
            double x = 0d;
            double y = 0d;
            for (int c = 0; c < isl.Tris.Count; c++)
            {
                int t = isl.Tris[c];
                Vec2 q0 = isl.Corners[3 * c].Rotated(-angle);
                Vec2 q1 = isl.Corners[3 * c + 1].Rotated(-angle);
                Vec2 q2 = isl.Corners[3 * c + 2].Rotated(-angle);
                double h0 = of(isl.Body.Points[isl.Body.Tris[3 * t]]);
                double h1 = of(isl.Body.Points[isl.Body.Tris[3 * t + 1]]) - h0;
                double h2 = of(isl.Body.Points[isl.Body.Tris[3 * t + 2]]) - h0;
                Vec2 u = q1 - q0;
                Vec2 v = q2 - q0;
                double det = u.X * v.Y - u.Y * v.X;
                if (Math.Abs(det) < 1e-30) continue;
                double sign = Math.Sign(det);
                x += (h1 * v.Y - h2 * u.Y) * sign;
                y += (h2 * u.X - h1 * v.X) * sign;
            }
            return new Vec2(x, y);
        }

        /// <summary>
        /// Monotone-chain convex hull of the distinct points, counter-clockwise, with collinear
        /// points removed and no repeated end point. Fewer than three distinct points come back
        /// sorted as they are.
        /// </summary>
        private static List<Vec2> Hull(Vec2[] pts)
        {
            var sorted = pts.Distinct().OrderBy(a => a.X).ThenBy(a => a.Y).ToList();
            double Cross(Vec2 o, Vec2 a, Vec2 c) => (a.X - o.X) * (c.Y - o.Y) - (a.Y - o.Y) * (c.X - o.X);
            if (sorted.Count < 3) return sorted;
            var hull = new List<Vec2>();
            foreach (var p in sorted)
            {
                while (hull.Count >= 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0d)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            // Keeps the finished lower hull safe: the upper chain may only pop points it added
            // itself.
            int lowerCount = hull.Count + 1;
            for (int g = sorted.Count - 2; g >= 0; g--)
            {
                Vec2 p = sorted[g];
                while (hull.Count >= lowerCount && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0d)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            // The upper chain ends on the first point, which is already in the hull.
            hull.RemoveAt(hull.Count - 1);
            return hull;
        }

        /// <summary>
        /// One flat piece of a body. Corners holds three flat points per entry of Tris, in the
        /// order of the triangle's corners. Covered marks a piece that the true-size map replaces
        /// with a whole island.
        /// </summary>
        private sealed class Island
        {
            public RenderBody Body;
            public int Material;
            public Vec2[] Corners;
            public bool Covered;
            public List<int> Tris = new List<int>();
        }
    }
}
