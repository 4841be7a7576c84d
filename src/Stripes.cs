/*
 * Groups faces into repeating tiles and cuts face outlines into regions bounded by a rim.
 * FacetTiles.Assign fits a two-vector lattice to the spacing of the most common face kind. It then
 * gives every face a cell number and a key for its place inside the cell, so faces at matching
 * places in different tiles share a key. StripRegions.Chain links rim sides end to start into
 * closed loops with signed areas. StripRegions.Build subtracts those loops from each face's
 * unioned outlines with Clipper2 and labels every resulting vertex as rim, boundary or crossing.
 * Points are matched throughout by rounding them to a grid of the snap size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace AdvancedSurfaceTools
{
    public static class FacetTiles
    {
        // Per-face tile and key: the faces of the most common kind fix a grid from their
        // nearest-neighbour spacing, and every face is placed in a cell of that grid.
        public static (int tile, long key)[] Assign(IList<Vec2> centres, IList<long> kinds, double cellsPerTile)
        {
            var n = centres.Count;
            // Fewer than eight faces give too few neighbours to fit a grid, so the caller gets
            // null, as in every other case where no grid can be found.
            if (n < 8) return null;

            // The largest group of indices by kind is kept, with ties going to whichever kind
            // GroupBy met first; it must hold at least eight faces and a quarter of all faces.
            var byKind = Enumerable.Range(0, n).GroupBy(i => kinds[i]).OrderByDescending(g => g.Count()).First().ToList();
            if (byKind.Count < Math.Max(8, n / 4)) return null;
            // At most 60 faces are sampled, spread evenly by index: with 300 faces, sample k is
            // byKind[k*5]. This bounds the neighbour search to 60 passes over the group.
            var sample = byKind.Count <= 60 ? byKind : Enumerable.Range(0, 60).Select(k => byKind[(int)((long)k * byKind.Count / 60)]).ToList();
            var swings = new List<Vec2>();
            foreach (var i in sample)
            {
                // The offsets to the six nearest faces of the same kind.
                var along = byKind.Where(j => j != i).Select(j => centres[j] - centres[i]).OrderBy(d => d.Length).Take(6).ToList();
                swings.AddRange(along);
            }
            if (swings.Count == 0) return null;
            // The shortest offset sets the length scale; coincident centres make it zero and
            // abort.
            var d1 = swings.Min(d => d.Length);
            if (d1 < 1e-9) return null;
            // Canon flips an offset into the right half-plane (X positive, or X near zero and Y
            // non-negative), so d and -d, seen from two faces looking at each other, count as one
            // direction.
            Vec2 Canon(Vec2 d) => d.X < -1e-9 * d1 || Math.Abs(d.X) <= 1e-9 * d1 && d.Y < 0 ? d * -1.0 : d;
            var p1 = Canon(swings.OrderBy(d => d.Length).First());
            // A second pitch must leave p1 by more than about 17.5 degrees: |cross| >
            // 0.30·|p1|·|d| means the sine of their angle exceeds 0.3. The shortest such offset
            // becomes p2; if every neighbour is parallel to p1, the faces lie in a row and no grid
            // is fitted.
            var others = swings.OrderBy(d => d.Length).Where(d => Math.Abs(p1.X * d.Y - p1.Y * d.X) > 0.30 * p1.Length * d.Length).ToList();
            if (others.Count == 0) return null;
            var p2 = Canon(others[0]);

            var det = p1.X * p2.Y - p1.Y * p2.X;
            if (Math.Abs(det) < 1e-12) return null;

            // A cell is side by side pitches: cellsPerTile 9 gives side 3, cellsPerTile 6 rounds
            // 2.45 to 2, and 1 or less still gives 2.
            var side = Math.Max(2, (int)Math.Round(Math.Sqrt(Math.Max(1.0, cellsPerTile))));

            var origin = centres[byKind[0]];
            var assignment = new (int, long)[n];
            // Cell numbers are handed out in the order faces are first seen, so they run from zero
            // without gaps.
            var cellIds = new Dictionary<(long, long), int>();
            for (var i = 0; i < n; i++)
            {
                var m = centres[i] - origin;
                // Cramer's rule solves m = a·p1 + b·p2 for the lattice coordinates a and b. The
                // 0.123 shift moves faces lying on whole pitches away from cell borders, where a
                // tiny rounding error would flip floor between neighbouring cells.
                var a = (m.X * p2.Y - m.Y * p2.X) / det + 0.123;
                var b = (p1.X * m.Y - p1.Y * m.X) / det + 0.123;
                // Example with side 2: a = 3.4 gives cx = floor(1.7) = 1 and, below, rx =
                // round((3.4 - 2)·1000) = 1400.
                var cx = (long)Math.Floor(a / side);
                var cy = (long)Math.Floor(b / side);
                if (!cellIds.TryGetValue((cx, cy), out var cell)) cellIds[(cx, cy)] = cell = cellIds.Count;

                // The position inside the cell, in thousandths of a pitch.
                var rx = (long)Math.Round((a - cx * side) * 1000);
                var ry = (long)Math.Round((b - cy * side) * 1000);
                // rx and ry lie in 0..side·1000, so ry·1000003 + rx keeps distinct places distinct
                // while side stays under 1000. The key ignores kind and cell, so faces at the same
                // place in different tiles share it.
                assignment[i] = (cell, (ry * 1000003 + rx));
            }
            return assignment;
        }
    }

    /// <summary>
    /// The boundary strips: a rim chained into closed loops, and the surface's faces cut
    /// into regions by those loops.
    /// </summary>
    public static class StripRegions
    {
        /// <summary>
        /// One run of rim points; only its first and last points decide how Chain links it.
        /// </summary>
        public sealed class Side
        {
            public Vec2[] Points;
            public bool Wall;
            public object Tag; // the caller's, untouched
        }

        public sealed class Loop
        {
            /// <summary>
            /// Each side adds its points except its last, which repeats the next side's first; Of
            /// runs index for index with Points.
            /// </summary>
            public List<Vec2> Points = new List<Vec2>();
            public List<Side> Of = new List<Side>();   // the side each vertex came from
            public List<Side> Sides = new List<Side>();
            public double Area; // shoelace; sign = orientation
        }

        // The points of a region outline, named by where they sit: on the rim, on a face's
        // boundary, or neither.
        public enum PointKind { Rim, Boundary, Crossing }
        /// <summary>
        /// Loop and Index point into the rim loop a Rim point came from; both are -1 for the other
        /// kinds.
        /// </summary>
        public struct RegionPoint { public Vec2 At; public PointKind Kind; public int Loop, Index; }

        public sealed class Region
        {
            public RegionPoint[] Outer;
            public List<RegionPoint[]> Holes = new List<RegionPoint[]>();
            public int Face;                      // index of the base face
            public double Area;                   // outer minus holes
        }

        /// <summary>
        /// Points within snap of each other can still get different keys when they straddle a
        /// rounding boundary; Build also looks in neighbouring cells, while Chain matches exact
        /// keys.
        /// </summary>
        static (long, long) Key(Vec2 p, double snap) => ((long)Math.Round(p.X / snap), (long)Math.Round(p.Y / snap));

        // Sides that end where another begins chain into loops; says why when they do not close.
        public static List<Loop> Chain(IList<Side> sides, out int touching, out string why, double snap = 1e-6)
        {
            touching = 0;
            why = null;
            var byStart = new Dictionary<(long, long), List<Side>>();
            foreach (var s in sides)
            {
                // A side with under two points fails the whole chain, since both its ends and its
                // last direction are needed.
                if (s.Points == null || s.Points.Length < 2) { why = "a rim side without points"; return null; }
                var k = Key(s.Points[0], snap);
                if (!byStart.TryGetValue(k, out var list)) byStart[k] = list = new List<Side>();
                list.Add(s);
            }
            // Start points shared by several sides are where the rim branches.
            touching = byStart.Values.Count(l => l.Count > 1);

            // Each still unused side starts a new loop, so loops come in the order their first
            // sides appear.
            var used = new HashSet<Side>();
            var loops = new List<Loop>();
            foreach (var first in sides)
            {
                if (used.Contains(first)) continue;
                var loop = new Loop();
                var cur = first;
                var start = Key(first.Points[0], snap);
                // Each pass takes one unused side, so sides.Count + 1 passes bound the walk.
                for (var guard = 0; guard <= sides.Count; guard++)
                {
                    used.Add(cur);
                    loop.Sides.Add(cur);
                    for (var i = 0; i + 1 < cur.Points.Length; i++)
                    {
                        loop.Points.Add(cur.Points[i]);
                        loop.Of.Add(cur);
                    }
                    var end = Key(cur.Points[cur.Points.Length - 1], snap);
                    // Closing is tested only against this loop's own start.
                    if (end.Item1 == start.Item1 && end.Item2 == start.Item2) { cur = null; break; }
                    // With no unused side starting at this end, the rim is open there and the
                    // whole result is null, even if other loops closed.
                    if (!byStart.TryGetValue(end, out var cont) || cont.All(used.Contains))
                    {
                        var p = cur.Points[cur.Points.Length - 1];
                        why = string.Format("the rim does not close at ({0:0.####}, {1:0.####})", p.X, p.Y);
                        return null;
                    }
                    // Of several sides starting here, take the one turning furthest counter-clockwise.
                    var d0 = cur.Points[cur.Points.Length - 1] - cur.Points[cur.Points.Length - 2];
                    Side next = null;
                    var best = double.MinValue;
                    foreach (var c in cont)
                    {
                        if (used.Contains(c)) continue;
                        var d1 = c.Points[1] - c.Points[0];
                        var ang = Math.Atan2(d0.X * d1.Y - d0.Y * d1.X, d0.X * d1.X + d0.Y * d1.Y);
                        if (ang > best) { best = ang; next = c; }
                    }
                    cur = next;
                }
                if (cur != null) { why = "the rim's sides run in a circle without closing"; return null; }
                double area = 0;
                // A unit square (0,0),(1,0),(1,1),(0,1) sums to 2, giving Area 1; clockwise loops
                // come out negative.
                for (var i = 0; i < loop.Points.Count; i++)
                {
                    var a = loop.Points[i];
                    var b = loop.Points[(i + 1) % loop.Points.Count];
                    area += a.X * b.Y - b.X * a.Y;
                }
                loop.Area = area / 2;
                loops.Add(loop);
            }
            return loops;
        }

        /// <summary>
        /// Yields the point's own cell first, then its eight neighbours, so a match just across a
        /// rounding boundary is still found.
        /// </summary>
        static IEnumerable<(long, long)> Near(Vec2 p, double snap)
        {
            var k = Key(p, snap);
            yield return k;
            for (var dx = -1; dx <= 1; dx++)
                for (var dy = -1; dy <= 1; dy++)
                    if (dx != 0 || dy != 0) yield return (k.Item1 + dx, k.Item2 + dy);
        }

        static PathD Path(IEnumerable<Vec2> points)
        {
            var p = new PathD();
            foreach (var q in points) p.Add(new PointD(q.X, q.Y));
            return p;
        }

        /// <summary>
        /// The regions of each base face: the face's outlines are unioned, the rim's loops
        /// are cut away from them, and every outline point is named as a rim point, a
        /// boundary point or a crossing.
        /// </summary>
        public static List<Region> Build(IList<Loop> rim, IList<Vec2[][]> faces, double snap = 1e-6)
        {
            // When two rim points share a key, the first loop and index win.
            var loopAt = new Dictionary<(long, long), (int loop, int index, Vec2 at)>();
            for (var l = 0; l < rim.Count; l++)
                for (var i = 0; i < rim[l].Points.Count; i++)
                {
                    var k = Key(rim[l].Points[i], snap);
                    if (!loopAt.ContainsKey(k)) loopAt[k] = (l, i, rim[l].Points[i]);
                }

            var clip = new PathsD();
            foreach (var l in rim) clip.Add(Path(l.Points));

            var regions = new List<Region>();
            for (var f = 0; f < faces.Count; f++)
            {
                // A later polygon's point replaces an earlier one at the same key.
                var boundaryAt = new Dictionary<(long, long), Vec2>();
                var hull = new PathsD();
                foreach (var poly in faces[f])
                {
                    hull.Add(Path(poly));
                    foreach (var p in poly) boundaryAt[Key(p, snap)] = p;
                }

                PolyTreeD tree = new PolyTreeD();
                // Precision 8 keeps eight decimal places. PreserveCollinear keeps vertices on
                // straight runs, so rim and boundary points survive to be labelled.
                var c1 = new ClipperD(8);
                c1.PreserveCollinear = true;
                c1.AddSubject(hull);
                var unioned = new PathsD();
                // Under the EvenOdd union, an outline inside another becomes a hole, and where two
                // outlines overlap the overlap drops out.
                c1.Execute(ClipType.Union, FillRule.EvenOdd, unioned);

                var c2 = new ClipperD(8);
                c2.PreserveCollinear = true;
                c2.AddSubject(unioned);
                c2.AddClip(clip);
                tree = new PolyTreeD();
                // Under NonZero a point is cut away when its winding number over all rim loops is
                // non-zero; a loop nested inside an opposite-running loop brings the winding back
                // to zero and leaves its inside in place.
                c2.Execute(ClipType.Difference, FillRule.NonZero, tree);

                // Rim is tried first, so a point on both rim and face boundary counts as Rim, and
                // Clipper's rounded coordinates are replaced by the stored point.
                RegionPoint[] Loops(PathD path)
                {
                    return path.Select(p =>
                    {
                        var at = new Vec2(p.x, p.y);
                        foreach (var o in Near(at, snap))
                            if (loopAt.TryGetValue(o, out var q) && (q.at - at).Length <= snap)
                                return new RegionPoint { At = q.at, Kind = PointKind.Rim, Loop = q.loop, Index = q.index };
                        foreach (var o in Near(at, snap))
                            if (boundaryAt.TryGetValue(o, out var b) && (b - at).Length <= snap)
                                return new RegionPoint { At = b, Kind = PointKind.Boundary, Loop = -1, Index = -1 };
                        // Anything else is a crossing point.
                        return new RegionPoint { At = at, Kind = PointKind.Crossing, Loop = -1, Index = -1 };
                    }).ToArray();
                }

                // Children of the root and of holes are outers; children of outers are holes.
                void Walk(PolyPathD node)
                {
                    for (var c = 0; c < node.Count; c++)
                    {
                        var child = node[c];
                        // Skipping a short outline also skips its holes and anything nested in
                        // them.
                        if (child.Polygon == null || child.Polygon.Count < 3) continue;
                        var region = new Region
                        {
                            Face = f,
                            Outer = Loops(child.Polygon),
                            Area = Math.Abs(Clipper.Area(child.Polygon)),
                        };
                        for (var h = 0; h < child.Count; h++)
                        {
                            var hole = child[h];
                            if (hole.Polygon != null && hole.Polygon.Count >= 3)
                            {
                                region.Holes.Add(Loops(hole.Polygon));
                                // Clipper.Area is signed by orientation, hence the absolute
                                // values: an outer of 10 with holes of 2 and 1.5 gives 6.5.
                                region.Area -= Math.Abs(Clipper.Area(hole.Polygon));
                            }
                            Walk(hole); // a hole may hold regions of its own
                        }
                        // The region is added after the islands inside its holes, so nested
                        // regions come before the one that holds them.
                        regions.Add(region);
                    }
                }
                Walk(tree);
            }
            return regions;
        }
    }
}
