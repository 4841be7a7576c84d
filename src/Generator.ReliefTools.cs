/*
 * Turns a pattern's 2D relief regions into SOLIDWORKS tool bodies. ReliefTool thickens a
 * centre-line sheet for plain stripes, splits a region into per-face pieces through PerFace when a
 * sharp face edge comes within reach, and otherwise builds a slab from the outer loop in
 * ReliefToolOnFaces and cuts each hole out of it. Heights are given in millimetres and divided by
 * 1000 before they reach the modeler, while the split reach is that height in millimetres again,
 * compared with the mapper's 2D coordinates. The split path narrows the shared SurfaceMapper to
 * one face at a time through OnlyFaces and always clears it afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class Generator
    {
        /// <summary>
        /// A vertex counts as joined when at least three edges meet there; a vertex that gives no
        /// edge array counts as not joined.
        /// </summary>
        private static bool Joined(Vertex v) => (v as IVertex)?.GetEdges() is object[] e && e.Length >= 3;

        // a face's box is measured once for all of a split's tests
        private static double[] SplitBox(Face2 f) =>
            _splitBoxes == null ? (double[])f.GetBox()
            : _splitBoxes.TryGetValue(f, out var box) ? box : _splitBoxes[f] = (double[])f.GetBox();

        /// <summary>
        /// Raw Stopwatch ticks; pass the result to SplitTook as its start mark.
        /// </summary>
        private static long SplitTick() => Stopwatch.GetTimestamp();

        /// <summary>
        /// Adds the seconds since the mark to the running total of the given step, so the same step
        /// index can be timed many times and summed.
        /// </summary>
        private static void SplitTook(int step, long since) =>
            SplitTime[step] += (double)(Stopwatch.GetTimestamp() - since) / Stopwatch.Frequency;

        /// <summary>
        /// Smooths short jumps in a run of frames: a run of one to three points whose normal turns
        /// more than 20 degrees from the last steady point is blended across, but only when a point
        /// within 20 degrees of that steady point follows it.
        /// </summary>
        private static void SteadyNormals(List<SurfaceFrame> pts)
        {
            // Two unit normals are within 20 degrees of each other when their dot product is at
            // least this cosine.
            double cos = Math.Cos(20.0 * Math.PI / 180.0);
            for (int i = 1; i < pts.Count - 1; i++)
            {
                if (pts[i].Normal.Dot(pts[i - 1].Normal) >= cos) continue;
                // j looks for the first point back within 20 degrees, checking at most three
                // points after i.
                int j = i + 1;
                while (j < pts.Count && j - i <= 3 && pts[j].Normal.Dot(pts[i - 1].Normal) < cos) j++;
                // The last point is never blended, because j must land inside the list.
                if (j >= pts.Count || j - i > 3) continue;   // no steady point within 3 steps: leave the corner
                for (int k = i; k < j; k++)
                {
                    // The weights climb evenly between the two steady normals: with i = 5 and j =
                    // 7, point 5 gets t = 1/3 and point 6 gets t = 2/3.
                    double t = (k - i + 1.0) / (j - i + 1);
                    var n = (pts[i - 1].Normal * (1 - t) + pts[j].Normal * t).Normalized();
                    // X is made square to the new normal again; if X lay along that normal, the
                    // steady point's X is used.
                    var x = pts[k].X - n * pts[k].X.Dot(n);
                    pts[k] = new SurfaceFrame { Origin = pts[k].Origin, Normal = n, X = x.Length > 1e-9 ? x.Normalized() : pts[i - 1].X };
                }
                // After the loop's increment, scanning resumes at j, which is itself steady.
                i = j - 1;
            }
        }

        /// <summary>How many tips of these edges are loose: a tip with fewer than two edges meeting.</summary>
        internal static int LooseEnds(IEnumerable<Edge> edges)
        {
            // A tip is counted only when its vertex has fewer than two edges, so a tip shared by
            // two edges is never counted twice.
            int n = 0;
            // Reset on every call: afterwards it holds how many edges threw during this count.
            _looseNotAsked = 0;
            foreach (var e in edges)
            {
                try
                {
                    // An edge missing either vertex adds nothing and is not counted as failed.
                    if (!(e is IEdge ie) || !(ie.GetStartVertex() is Vertex s) || !(ie.GetEndVertex() is Vertex d))
                        continue;                    // no vertex to measure
                    // an edge that ends where it starts has no tip
                    if (s.GetPoint() is double[] ps && d.GetPoint() is double[] pd &&
                        Math.Abs(ps[0] - pd[0]) + Math.Abs(ps[1] - pd[1]) + Math.Abs(ps[2] - pd[2]) < 1e-9)
                        continue;
                    // An end that returns no edge array counts as having zero edges, which makes
                    // it loose.
                    if ((((s as IVertex)?.GetEdges() as object[])?.Length ?? 0) < 2) n++;
                    if ((((d as IVertex)?.GetEdges() as object[])?.Length ?? 0) < 2) n++;
                }
                catch (COMException) { _looseNotAsked++; }   // this edge was not counted
            }
            return n;
        }

        /// <summary>
        /// A MaxShapes of zero or less means no limit; otherwise the first MaxShapes shapes are
        /// kept in their given order, and the result is flagged as having hit the limit.
        /// </summary>
        internal static List<ComposedShape> LimitShapes(List<ComposedShape> kept, PatternSettings s, GenerateResult result)
        {
            if (s.MaxShapes <= 0 || kept.Count <= s.MaxShapes) return kept;
            result.HitLimit = true;
            return kept.Take(s.MaxShapes).ToList();
        }

        /// <summary>Test hook: the relief tool of each of a pattern's regions, with why it was not made.</summary>
        internal static List<(ReliefRegion Region, Body2 Tool, string Why)> ReliefToolsForTest(SldWorks app, IList<Face2> faces,
            PatternSettings s, int form = 2, int max = int.MaxValue)
        {
            // A fresh result, so this test run leaves no flags on any real generation.
            var result = new GenerateResult();
            SurfaceMapper mapper = Measure(app, null, faces, s, result);
            int n1, n2;
            // The two counts given back by Regions are not used here.
            var tools = Relief2D.Regions(Compose(mapper, s, result), out n1, out n2, s.FillGapsBelow);
            var modeler = (Modeler)(object)((ISldWorks)app).GetModeler();
            // The relief height is given in millimetres with a floor of 0.001 and turned into the
            // modeler's metres. Each region then scales it by its own Depth, so a height of 0.5
            // and a Depth of 2 give 0.001.
            double h = Math.Max(0.001, s.ReliefHeight) / 1000.0;
            // Builds at most max tools and pairs each with its region and the reason it failed,
            // which is null when the tool was built.
            return tools.Take(max).Select(r => { string why; Body2 t = ReliefTool(modeler, mapper, r, h * r.Depth,
                s.ShapesTo == ShapeOutput.Emboss, out why, form); return (r, t, why); }).ToList();
        }

        /// <summary>Test hook: the relief tool of one region.</summary>
        internal static Body2 ReliefToolForTest(SldWorks app, IList<Face2> faces, PatternSettings s, ReliefRegion region)
        {
            // Its result is dropped; only the mapper is needed.
            SurfaceMapper mapper = Measure(app, null, faces, s, new GenerateResult());
            return ReliefTool((Modeler)(object)((ISldWorks)app).GetModeler(), mapper, region,
                Math.Max(0.001, s.ReliefHeight) / 1000.0 * region.Depth, s.ShapesTo == ShapeOutput.Emboss, out string unused);
        }

        /// <summary>
        /// h is in metres. The stripe path is tried first, then the per-face split, then one slab
        /// over all faces. A failed stripe falls through to the other paths, but a failed split
        /// returns null with its reason.
        /// </summary>
        private static Body2 ReliefTool(Modeler modeler, SurfaceMapper mapper, ReliefRegion region, double h, bool emboss, out string why, int form = 2)
        {
            // a stripe with a centre line and no holes: a sheet along that line, thickened
            if (region.Spine != null && region.Holes.Count == 0 && form == SlabForms[0])
            {
                // StripTool only runs when form equals SlabForms[0], and only for stripes with no
                // holes, because a thickened centre-line sheet cannot carry a hole.
                var strip = StripTool(modeler, mapper, region, h, emboss, out string stripWhy);
                if (strip != null) { why = null; StripsBuilt++; return strip; }
                Log.Info("Relief", "a stripe's own tool was not made (" + stripWhy + "): built as a region");
            }
            // The split reach is the relief height back in millimetres. It is halved when form has
            // bit 8 set, or multiplied by 1.5 when it has bit 16 and not bit 8. For example, h =
            // 0.0005 with bit 8 gives a reach of 0.25.
            var split = PerFace(mapper, region, h * 1000 * ((form & 8) != 0 ? 0.5 : (form & 16) != 0 ? 1.5 : 1), out string whySplit);
            if (whySplit != null) { why = whySplit; return null; }
            // A null split with no reason means no cut was needed, so the region is built on all
            // faces at once.
            if (split == null) return ReliefToolOnFaces(modeler, mapper, region, h, emboss, out why, form);
            why = null;
            Body2 tool = null;
            try
            {
                foreach (var (piece, face) in split)
                {
                    // Each piece is built with the mapper limited to its own face, so its slab
                    // follows only that face's surface.
                    mapper.OnlyFaces = new HashSet<int> { face };
                    var part = ReliefToolOnFaces(modeler, mapper, piece, h, emboss, out why, form);
                    mapper.OnlyFaces = null;
                    if (part == null) { why = "its part on one face: " + why; return null; }
                    if (tool == null) { tool = part; continue; }
                    // the parts on the faces are united into one tool
                    var joined = tool.Operations2((int)swBodyOperationType_e.SWBODYADD, part, out int error) as object[];
                    // The union must give back exactly one body; parts that stay apart or come
                    // back as several bodies fail the whole tool.
                    if (joined == null || joined.Length != 1) { why = "its parts on the faces could not be joined at the edge"; return null; }
                    tool = (Body2)joined[0];
                }
            }
            finally { mapper.OnlyFaces = null; }
            return tool;
        }

        /// <summary>A stripe's tool: a sheet laid on the faces along its centre line, five points across its width at
        /// every step, thickened away from the part by the relief height. A short probe sheet tells which side that is.</summary>
        private static Body2 StripTool(Modeler modeler, SurfaceMapper mapper, ReliefRegion region, double h, bool emboss, out string why)
        {
            // Every failure sets why and returns null, and the caller then builds the stripe as an
            // ordinary region.
            why = null;
            double half = region.HalfWidth;
            if (region.Spine == null || region.Spine.Length < 2 || half <= 0) { why = "no centre line"; return null; }
            Vec3 side;
            // Only the longest piece of the centre line that lies inside the outline is used, with
            // its ends carried out to the border.
            Vec2[] spine = InsideRun(region.Spine, region.Outer);
            if (spine == null) { why = "its centre line lies outside it"; return null; }
            int count = spine.Length;
            double[] cum = new double[count];
            // cum holds the running arc length up to each spine point, so cum[0] is 0 and the last
            // entry is the total length.
            for (int i = 1; i < count; i++) cum[i] = cum[i - 1] + (spine[i] - spine[i - 1]).Length;
            double len = cum[count - 1];

            // Returns the point at a given arc length, clamped to the ends of the spine and
            // interpolated linearly within the segment found by binary search.
            Vec2 At(double at)
            {
                at = Math.Max(0, Math.Min(len, at));
                int i = Array.BinarySearch(cum, at);
                if (i >= 0) return spine[i];
                // The complement gives the first point whose arc length is beyond at, so the point
                // falls between i - 1 and i.
                i = ~i;
                if (i <= 0) return spine[0];
                if (i >= count) return spine[count - 1];
                double span = cum[i] - cum[i - 1];
                return span < 1e-12 ? spine[i] : spine[i - 1] + (spine[i] - spine[i - 1]) * ((at - cum[i - 1]) / span);
            }

            // Interpolates a B-spline through the grid and trims a sheet to its full 0–1 parameter
            // square.
            Body2 Sheet(double[,,] grid)
            {
                Surface surface = DisplaceWriter.Create(modeler, BsplineFit.Interpolate(grid));
                return surface == null ? null : ((IModeler)modeler).CreateSheetFromSurface(surface, new double[] { 0, 1, 0, 1 }) as Body2;
            }

            // Projects the centre of a body's box onto side. It reads side when it is called, so
            // side must be set before the first call.
            double Along(Body2 body)
            {
                var box = body?.GetBodyBox() as double[];
                if (box == null) return double.NaN;
                return new Vec3((box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2).Dot(side);
            }

            // A stripe shorter than twice its full width is rejected: with a half-width of 1, a
            // length of 3.5 fails.
            if (len < 4 * half) { why = "too short for a stripe"; return null; }
            // The row spacing is the half-width clamped to between 0.1 and 0.5. A length of 20
            // with a half-width of 1 gives a step of 0.5 and 41 rows, and the row count stays
            // between 4 and 4000.
            double step = Math.Max(0.1, Math.Min(0.5, half));
            int rows = Math.Min(4000, Math.Max(4, (int)Math.Ceiling(len / step) + 1));
            // The sheet is shifted off the surface by the base shift: into the part for an emboss
            // and out of it for a deboss. Thickening by h plus that shift then leaves the free
            // face h from the surface.
            double lift = emboss ? -ReliefBaseShift : ReliefBaseShift;
            var net = new double[rows, 5, 3];
            var normals = new Vec3[rows];
            for (int r = 0; r < rows; r++)
            {
                double t = len * r / (rows - 1);
                // The direction is a central difference over one row's spacing. At either end At
                // clamps the sample, so the difference becomes one-sided.
                double dt = 0.5 * len / (rows - 1);
                Vec2 p = At(t);
                Vec2 dir = At(t + dt) - At(t - dt);
                if (dir.Length < 1e-12) { why = "its centre line stops"; return null; }
                dir *= 1.0 / dir.Length;
                // Turns the direction a quarter turn to point across the stripe.
                var across = new Vec2(-dir.Y, dir.X);
                for (int k = 0; k < 5; k++)
                {
                    // Five samples at −half, −half/2, 0, half/2 and half across the stripe. Any
                    // sample off the faces fails the whole stripe.
                    SurfaceFrame? frame = mapper.Frame(p + across * (-half + 2 * half * k / 4.0));
                    if (!frame.HasValue) { why = "it leaves the faces"; return null; }
                    Vec3 q = frame.Value.Origin + frame.Value.Normal * lift;
                    net[r, k, 0] = q.X;
                    net[r, k, 1] = q.Y;
                    net[r, k, 2] = q.Z;
                    // The centre sample's normal is kept for each row to tell which side the probe
                    // grew toward.
                    if (k == 2) normals[r] = frame.Value.Normal;
                }
            }

            // The probe is the first six rows or fewer. It is cheap to thicken and only shows
            // which way thickening direction 0 goes.
            int probeRows = Math.Min(rows, 6);
            var probeNet = new double[probeRows, 5, 3];
            for (int r = 0; r < probeRows; r++)
                for (int k = 0; k < 5; k++)
                    for (int c = 0; c < 3; c++)
                        probeNet[r, k, c] = net[r, k, c];
            Body2 probe = Sheet(probeNet);
            // A copy is thickened so the probe sheet itself stays unchanged for the comparison
            // below.
            Body2 thick = probe == null ? null : ((IModeler)modeler).ThickenSheet((Body2)probe.Copy2(false), Math.Max(h, 0.0001), 0);
            if (thick == null) { why = "its probe could not be thickened"; return null; }
            side = normals[probeRows / 2];
            double thickAt = Along(thick), sheetAt = Along(probe);
            if (double.IsNaN(thickAt) || double.IsNaN(sheetAt) || Math.Abs(thickAt - sheetAt) < 1e-9)
            {
                why = "the side of its probe could not be told";
                return null;
            }
            // Outward means thickening direction 0 moved the body's centre along the surface
            // normal.
            bool outward = thickAt > sheetAt;
            Body2 sheet = Sheet(net);
            if (sheet == null) { why = "SOLIDWORKS made no sheet of it"; return null; }
            // Direction 0 is used when it matches the needed way: outward for an emboss and inward
            // for a deboss. Otherwise direction 1 is used.
            Body2 tool = ((IModeler)modeler).ThickenSheet(sheet, h + ReliefBaseShift, outward == emboss ? 0 : 1);
            if (tool == null) why = "SOLIDWORKS could not thicken it";
            return tool;
        }

        /// <summary>The longest run of a line that lies inside a loop, sampled every 0.25 and carried out to the loop at
        /// either end it leaves by; null where no such run has two points.</summary>
        internal static Vec2[] InsideRun(Vec2[] line, Vec2[] loop)
        {
            // Inside is decided by PolyClip.Inside against the loop.
            bool Inside(Vec2 p) => PolyClip.Inside(p, loop);

            // Thirty halvings narrow a 0.25 gap to well under a nanometre and return the last
            // point found inside.
            Vec2 Border(Vec2 inside, Vec2 outside)
            {
                for (int i = 0; i < 30; i++)
                {
                    Vec2 mid = inside + (outside - inside) * 0.5;
                    if (Inside(mid)) inside = mid; else outside = mid;
                }
                return inside;
            }

            // The line must have at least one point. Each segment is split into steps of at most
            // 0.25, and every step end is added.
            var points = new List<Vec2> { line[0] };
            for (int g = 1; g < line.Length; g++)
            {
                Vec2 from = line[g - 1];
                Vec2 d = line[g] - from;
                int steps = Math.Max(1, (int)Math.Ceiling(d.Length / 0.25));
                for (int k = 1; k <= steps; k++) points.Add(from + d * ((double)k / steps));
            }
            bool[] inside = points.Select(Inside).ToArray();
            int start = -1, best = 0;
            int l = 0;
            while (l < points.Count)
            {
                if (!inside[l]) { l++; continue; }
                int m = l;
                while (m + 1 < points.Count && inside[m + 1]) m++;
                // The strict comparison keeps the first of several equally long runs.
                if (m - l + 1 > best) { start = l; best = m - l + 1; }
                l = m + 1;
            }
            // Returns null when no sample is inside, or when the longest run is a single point.
            if (start < 0 || best < 2) return null;
            var run = points.Skip(start).Take(best).ToList();
            // Each end is extended to the border only when a sample outside lies beyond it.
            if (start > 0) run.Insert(0, Border(points[start], points[start - 1]));
            if (start + best < points.Count) run.Add(Border(points[start + best - 1], points[start + best]));
            return run.ToArray();
        }

        /// <summary>The region cut into one piece per face where a sharp edge between faces comes within reach of it;
        /// null where it needs no cut.</summary>
        private static List<(ReliefRegion piece, int face)> PerFace(SurfaceMapper mapper, ReliefRegion region, double reach, out string why)
        {
            // Returns null with no reason when no cut is needed, and null with a reason when a cut
            // was needed but produced nothing.
            why = null;
            // the sharp edges between the faces
            var cuts = mapper.SharpEdges(20);
            if (cuts.Count == 0) return null;
            var ring = region.Outer;
            double x0 = ring.Min(p => p.X), x1 = ring.Max(p => p.X), y0 = ring.Min(p => p.Y), y1 = ring.Max(p => p.Y);
            // Coarse test: whether a segment's bounding box meets the region's box grown by reach
            // on every side.
            bool near = cuts.Any(c =>
                Math.Max(c.Item1.X, c.Item2.X) >= x0 - reach && Math.Min(c.Item1.X, c.Item2.X) <= x1 + reach &&
                Math.Max(c.Item1.Y, c.Item2.Y) >= y0 - reach && Math.Min(c.Item1.Y, c.Item2.Y) <= y1 + reach);
            if (!near) return null;
            // which faces the region reaches onto at all
            var faces = new HashSet<int>();
            // A 25 by 25 grid over the region's box, counting only points inside the outline,
            // finds the faces it lies on.
            for (int i = 0; i <= 24; i++) for (int j = 0; j <= 24; j++)
            {
                var p = new Vec2(x0 + (x1 - x0) * i / 24.0, y0 + (y1 - y0) * j / 24.0);
                if (!PolyClip.Inside(p, ring)) continue;
                int k = mapper.FaceAt(p);
                if (k >= 0) faces.Add(k);
            }
            if (faces.Count < 2) return null;
            // The clipping grid is the box's larger side divided by 150, held between 0.05 and
            // 0.25, so a region 30 wide uses 0.2.
            double grid = Math.Max(0.05, Math.Min(0.25, Math.Max(x1 - x0, y1 - y0) / 150.0));
            var result = new List<(ReliefRegion, int)>();
            foreach (int f in faces)
            {
                var border = new SegmentSet(mapper.FaceBoundary(f));
                // A piece may run past its own face by up to reach, so the pieces of neighbouring
                // faces overlap at the edge and can be united.
                bool AllowedAt(Vec2 p) => mapper.FaceAt(p) == f || border.Distance(p, 2 * reach) <= reach;
                const double sliver = 0.001;
                foreach (var piece in PolyClip.ClipToAllowed(ring, AllowedAt, grid))
                {
                    // Slivers with an area under 0.001 are dropped, both for pieces and for holes.
                    if (Math.Abs(Relief2D.SignedArea(piece)) < sliver) continue;
                    // a hole that falls within this face goes with it, cut against the same face
                    var one = new ReliefRegion { Outer = piece, Depth = region.Depth };
                    foreach (var h in region.Holes)
                        foreach (var fitted in PolyClip.ClipToAllowed(h, AllowedAt, grid))
                            if (Math.Abs(Relief2D.SignedArea(fitted)) >= sliver) one.Holes.Add(fitted);
                    // Every hole is clipped for every piece of the face, so each piece is given
                    // all the hole parts that fall on that face.
                    result.Add((one, f));
                }
            }
            if (result.Count == 0) { why = "it could not be cut at the sharp edge"; return null; }
            return result;
        }

        /// <summary>Whether a relief must be cut against the faces around the part — a region within reach of the edge between two
        /// of them.</summary>
        private static bool AcrossSharpEdge(SurfaceMapper mapper, ReliefRegion region)
        {
            string unused;
            // A fixed reach of 0.1 is used. A failed split still counts as crossing, because its
            // reason is set.
            return PerFace(mapper, region, reach: 0.1, out unused) != null || unused != null;
        }

        /// <summary>
        /// Whether segment a–b properly crosses any edge of the closed polygon. It uses strict sign
        /// tests, so a zero cross product counts as not positive.
        /// </summary>
        private static bool Crosses(Vec2[] poly, Vec2 a, Vec2 b)
        {
            for (int i = 0; i < poly.Length; i++)
            {
                var p = poly[i];
                var q = poly[(i + 1) % poly.Length];
                double d1 = Cross2(b - a, p - a), d2 = Cross2(b - a, q - a);
                double d3 = Cross2(q - p, a - p), d4 = Cross2(q - p, b - p);
                if (d1 > 0 != d2 > 0 && d3 > 0 != d4 > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// The z part of the 2D cross product, positive when v turns counter-clockwise from u.
        /// </summary>
        private static double Cross2(Vec2 u, Vec2 v) => u.X * v.Y - u.Y * v.X;

        private static Body2 ReliefToolOnFaces(Modeler modeler, SurfaceMapper mapper, ReliefRegion region, double h, bool emboss, out string why, int form = 2)
        {
            // The slab starts shift away from the surface, into the part for an emboss, and is h +
            // shift thick, so it reaches h past the surface.
            double shift = ReliefBaseShift;   // the tool's base is pushed past the part by the relief shift
            why = null;
            var tool = Slab(modeler, mapper, region.Outer, emboss ? -shift : shift, h + shift, emboss, false, out why, true, form);
            if (tool == null) return null;
            // Only time spent on the holes is added to ReliefSeconds[3], and it is added even when
            // a hole fails.
            var hold = Stopwatch.StartNew();
            try
            {
                foreach (var hole in region.Holes)
                {
                    // A planar cutter is tried first. If none is made, the slab cutters are tried
                    // in order: first a raised slab 4 × shift thicker, then a slab from the
                    // surface 1.6 times the relief's full thickness, first strictly and then not.
                    var cut = PlaneCutter(modeler, mapper, hole, h, out string why1);
                    if (cut == null)
                        foreach (var (x, second, side, strict) in new[] { (emboss ? -2 * shift : 2 * shift, h + 4 * shift, false, true), (0.0, 1.6 * (h + shift), true, true),
                                                                          (emboss ? -2 * shift : 2 * shift, h + 4 * shift, false, false), (0.0, 1.6 * (h + shift), true, false) })
                        {
                            cut = Slab(modeler, mapper, hole, x, second, emboss, side, out why1, strict, form);
                            if (cut != null) break;
                        }
                    // The reason from the last cutter tried is passed on.
                    if (cut == null) { why = "a hole in it: " + why1; return null; }
                    // The cut can leave several bodies. The one with the largest volume from its
                    // mass properties is kept, and the rest are dropped.
                    var parts = tool.Operations2((int)swBodyOperationType_e.SWBODYCUT, cut, out int error) as object[];
                    // the largest piece is the relief
                    var keep = parts?.Cast<Body2>().OrderByDescending(b => (b.GetMassProperties(1) as double[])?[3] ?? 0).FirstOrDefault();
                    if (keep == null) { why = "its hole could not be cut out"; return null; }
                    tool = keep;
                }
                return tool;
            }
            finally { ReliefSeconds[3] += hold.Elapsed.TotalSeconds; }
        }

        /// <summary>
        /// Hands the outline to Relief2D.Smooth unchanged.
        /// </summary>
        internal static Vec2[] Smooth(Vec2[] raw, bool curves = true) => Relief2D.Smooth(raw, curves);
    }
}
