/*
 * Builds the strip nets for a layout and prepares them for body building. StripNets gathers nets
 * from layout facets, from closed copies of open tiles, from custom cells and from crease quads.
 * PushOffEdge then rewrites every grid node in place, moving nodes that sit on the outline
 * outward. StripRim keys each net side by frame-cache keys so that it can find sides only one net
 * has. StripRimOnFaces reads the heights along those sides. LineEnds keeps static per-panel corner
 * sets that are rebuilt whenever a different layout is passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools {
    public static partial class GeoBuilder {
        /// <summary>
        /// Pairs each body's face count with its Check2 result, sorts by the check result in
        /// descending order, keeps the first 20 and joins them as "faces:check"; for example, "12:3
        /// 40:1".
        /// </summary>
        static string TrailFaults(IEnumerable<Body2> bodies) {
            return string.Join(" ", bodies.Select(b => (b.GetFaceCount(), b.Check2()))
                .OrderByDescending(x => x.Item2).Take(20).Select(x => $"{x.Item1}:{x.Item2}"));
        }

        // Every grid node lying on the outline is pushed off it by 'by' along the summed
        // outward normals of the real edges it touches, more so at corners (by / max(0.3, worst)).
        // One result per node is shared by all nets, so their grids stay congruent.
        static void PushOffEdge(List<StripNet> nets, FaceOutline outline, double by) {
            // Results are cached by rounded position, so a node that several nets share gets one
            // identical result.
            var moved = new Dictionary<(long, long), Vec2>();
            Vec2 Out(Vec2 p) {
                // The key is the position in millionths, so (1.0000004, 2) and (1.0, 2) both give
                // (1000000, 2000000).
                var k = ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6));
                if (moved.TryGetValue(k, out var result)) return result;
                result = p;
                var c = outline.ClosestBoundaryPoint(p, out var dist);
                // Nodes farther than 1e-4 from the boundary keep their position, but they are
                // still cached.
                if (dist < 1e-4) {
                    // Outward normals of every real boundary edge the node lies on.
                    var inward = new List<Vec2>();
                    for (int li = 0; li < outline.Loops.Count; li++) {
                        var lp = outline.Loops[li];
                        for (int j = 0; j < lp.Length; j++) {
                            // Only edges marked real contribute normals.
                            if (!outline.Real[li][j])
                                continue;
                            var a = lp[j];
                            var e = lp[(j + 1) % lp.Length] - a;
                            var len2 = e.X * e.X + e.Y * e.Y;
                            // A zero-length edge has no direction and would divide by zero.
                            if (len2 < 1e-18)
                                continue;
                            // The projection parameter is clamped to [0, 1], so the foot stays on
                            // the segment.
                            var u = Math.Max(0, Math.Min(1, ((c.X - a.X) * e.X + (c.Y - a.Y) * e.Y) / len2));
                            var foot = a + e * u;
                            // Only edges passing within 1e-3 of the closest boundary point count
                            // as touching the node.
                            if ((c - foot).Length > 1e-3)
                                continue;
                            var t = e * (1 / Math.Sqrt(len2));
                            var n = new Vec2(-t.Y, t.X);
                            // A probe half of 'by' along the normal decides its side, and the
                            // normal is flipped when the probe lands inside.
                            if (outline.Contains(foot + n * (0.5 * by)))
                                n = new Vec2(t.Y, -t.X);
                            inward.Add(n);
                        }
                    }
                    if (inward.Count > 0) {
                        var sum = new Vec2(0, 0);
                        foreach (var nv in inward)
                            sum = sum + nv;
                        // Opposite normals cancel to zero, and the node then stays where it is.
                        if (sum.Length > 1e-9) {
                            var dirOut = sum * (1 / sum.Length);
                            // Worked corner: the normals (1,0) and (0,1) sum to a direction of
                            // (0.707, 0.707), and worst is 0.707. The node moves 1.414·by, which
                            // keeps it 'by' from each edge. The 0.3 floor caps the move at
                            // 3.33·by.
                            var worst = inward.Min(nv => nv.X * dirOut.X + nv.Y * dirOut.Y);
                            result = p + dirOut * (by / Math.Max(0.3, worst));
                        }
                    }
                }
                moved[k] = result;
                return result;
            }
            // Every node of every net passes through Out, so the nets share one result per
            // position.
            foreach (var net in nets) {
                for (int i = 0; i < net.NU; i++)
                    for (int j = 0; j < net.NV; j++)
                        net.Grid[i, j] = Out(net.Grid[i, j]);
            }
        }

        // Strip nets of every layout facet, the top facets of each open tile's clipped copy,
        // the facets of every custom cell (its fan where the cell is cut) and every crease quad.
        static List<StripNet> StripNets(GeoLayout layout, GeoSettings s, int n) {
            var nets = new List<StripNet>();
            // Plus appends a facet's net to nets; only layout facets pass top as true, and only
            // their nets are lifted.
            var scope = new FacetNetScope { n = n, layout = layout, nets = nets, s = s };
            void Plus(GeoFacet f, bool top) => scope.AddFacetNet(f, top);
            foreach (var f in layout.Facets)
                Plus(f, true);
            // Distinct keeps a tile with many facets to a single pass.
            var wholeTiles = layout.Facets.Where(f => f.Tile != null && f.Tile.Open).Select(f => f.Tile).Distinct().ToList();
            foreach (var tile in wholeTiles) {
                // The clipped copy is marked closed before it is faceted, and only its top facets
                // are added.
                var whole = tile.ClippedTo(tile.Corners, false);
                whole.Open = false;
                var square = new List<GeoFacet>();
                GeoTiles.Facets(whole, square);
                foreach (var f in square)
                    if (f.Top)
                        Plus(f, false);
            }
            foreach (var cell in layout.CustomCells) {
                // Cells without tile corners have nothing to clip and are skipped.
                if (cell.Tile?.Corners == null)
                    continue;
                var t = cell.Tile;
                if (cell.Cut)
                    foreach (var f in layout.CutFan(cell))
                        Plus(f, false);
                else {
                    var fs = new List<GeoFacet>();
                    GeoTiles.Facets(t.ClippedTo(t.Corners, true), fs);
                    foreach (var fa in fs)
                        Plus(fa, false);
                }
            }
            // Quad nets are added directly. Their height at node (i, j) is the sketch's height
            // on the piece's boundary there.
            if (layout.Quads != null)
                foreach (var q in layout.Quads.Quads)
                    nets.Add(new StripNet() { Grid = q.Grid, WallSides = layout.QuadCutSides(q),
                        Height = new CreaseScope { q = q, netScope = scope }.CreaseHeight });
            return nets;
        }

        // Net sides that no other net side shares, keyed by both end points and the middle
        // point on the frame cache.
        static List<(StripNet net, int side)> StripRim(List<StripNet> nets, FrameCache frames) {
            // Each key stores the first net and side seen, along with how many sides share that
            // key.
            var keys = new Dictionary<((long, long), (long, long), (long, long)), (StripNet net, int side, int count)>();
            foreach (var net in nets)
                for (int side = 0; side < 4; side++) {
                    var row = net.Side(side);
                    var a = frames.KeyOf(row[0]);
                    var b = frames.KeyOf(row[row.Length - 1]);
                    // A side whose ends and all nodes collapse to one key is skipped.
                    if (a == b && (row.Length < 3 || row.All(q => frames.KeyOf(q) == a)))
                        continue; // a degenerate side
                    // For an even length the two middle indices differ; length 4 gives 1 and 2.
                    // Taking the smaller key makes a side and its reverse agree.
                    var mid = frames.KeyOf(row[(row.Length - 1) / 2]);
                    var mid2 = frames.KeyOf(row[row.Length / 2]);
                    var line = mid.CompareTo(mid2) <= 0 ? mid : mid2;
                    // Ordering the end keys lets two nets that run a shared side in opposite
                    // directions produce the same key.
                    var key = a.CompareTo(b) < 0 ? (a, b, line) : (b, a, line);
                    keys[key] = keys.TryGetValue(key, out var e) ? (e.net, e.side, e.count + 1) : (net, side, 1);
                }
            // A count of 1 marks a side that no other net shares.
            return keys.Values.Where(e => e.count == 1).Select(e => (e.net, e.side)).ToList();
        }

        /// <summary>
        /// Takes the largest absolute SideHeight over unshared, non-wall sides. Even sides use NU
        /// nodes and odd sides use NV. The result is true when that largest height is at most 1e-4.
        /// </summary>
        static bool StripRimOnFaces(List<StripNet> nets, FrameCache frames, out double worst) {
            worst = 0;
            foreach (var (net, side) in StripRim(nets, frames)) {
                if ((net.WallSides & (1 << side)) != 0)
                    continue;
                int n = side % 2 == 0 ? net.NU : net.NV;
                for (int i = 0; i < n; i++)
                    worst = Math.Max(worst, Math.Abs(net.SideHeight(side, i)));
            }
            return worst <= 0.0001;
        }

        // Corners of each panel's cut sides, gathered once per layout from its facets.
        static HashSet<(long, long)> LineEnds(GeoLayout layout, GeoFacet panel) {
            // The cache is rebuilt only when the layout differs from the one it was built for.
            if (_lineEndsOf != layout || _lineEnds == null) {
                _lineEndsOf = layout;
                _lineEnds = new Dictionary<GeoFacet, HashSet<(long, long)>>();
                foreach (var f in layout.Facets) {
                    // Facets with no Of, walls, and facets with no cut sides add no corners.
                    if (f.Of == null || f.Wall || f.CutSides == 0)
                        continue;
                    if (!_lineEnds.TryGetValue(f.Of, out var set))
                        _lineEnds[f.Of] = set = new HashSet<(long, long)>();
                    // A corner is keyed by its design point rounded to 1e-7, as Samples looks it up.
                    void Mark(double u, double v) { var de = f.At(u, v); set.Add(((long)Math.Round(de.X * 1e7), (long)Math.Round(de.Y * 1e7))); }
                    // Bits 1, 2, 4 and 8 select the sides, and each side marks its two corners as
                    // 0/1 coordinates.
                    if ((f.CutSides & 1) != 0) { Mark(0, 0); Mark(1, 0); }
                    if ((f.CutSides & 2) != 0) { Mark(1, 0); Mark(1, 1); }
                    if ((f.CutSides & 4) != 0) { Mark(1, 1); Mark(0, 1); }
                    if ((f.CutSides & 8) != 0) { Mark(0, 0); Mark(0, 1); }
                }
            }
            // The result is null when the panel has no cut facets.
            return _lineEnds.TryGetValue(panel, out var mine) ? mine : null;
        }
    }
}
