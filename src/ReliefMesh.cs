using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The relief as a triangle mesh that follows the real surface. Each
    /// region's fill is raised from the surface by its depth (along the
    /// normal, or along the chosen pull direction), with a wall from the
    /// base up to that top around the outline and every hole. For a deboss
    /// the offset goes into the surface, and the fill at the surface itself
    /// is kept apart as the openings.
    /// </summary>
    internal static class ReliefMesh
    {
        // Triangles the fill step is sized for.
        public const int DefaultBudget = 200_000;

        /// <param name="budget">Target size of the relief in triangles. The
        /// fill step comes from the relief's area over half of it, no finer
        /// than a tenth of the pitch, and between 0.05 and 1 mm.</param>
        public static Result Build(SurfaceMapper mapper, PatternSettings s,
            GeoBuilder.FrameCache frames = null, int budget = DefaultBudget,
            CancellationToken ct = default)
        {
            // Timed from the start, so Seconds covers composing and limiting the shapes as well as
            // the meshing.
            var watch = Stopwatch.StartNew();
            var result = new Result { Mesh = new PreviewMesh() };
            bool deboss = s.ShapesTo == ShapeOutput.Deboss;
            // Only a deboss gets a second mesh; for an emboss Openings stays null.
            var cavity = deboss ? new PreviewMesh() : null;
            var outline = mapper.Outline;
            if (frames == null)
                frames = new GeoBuilder.FrameCache(mapper, outline);
            // A point that misses the surface takes the frame at the nearest outline point, so
            // fill points just outside the boundary still land on it.
            SurfaceFrame? FrameOf(Vec2 m)
                => frames.Get(m) ?? frames.Get(outline.ClosestBoundaryPoint(m, out _));
            // The shapes are limited the same way as the pattern, so the
            // relief fills against the pieces that were actually produced.
            var result0 = new GenerateResult();
            // The generator's result is only used here for its limit flag, which is handed on to
            // the caller.
            var limited = Generator.LimitShapes(Generator.Compose(mapper, s, result0), s, result0);
            result.HitLimit = result0.HitLimit;
            var regions = Relief2D.Regions(limited, out _, out _, s.FillGapsBelow);
            if (!s.PullOn)
                regions = Relief2D.AroundPieces(regions, Generator.WayAround(outline));
            result.Regions = regions.Count;
            if (s.ParallelWalls && !s.PullOn)
                result.Note = null;
            // The absolute value makes the area independent of each outer loop's winding.
            double area = regions.Sum(g => Math.Abs(Area(g.Outer)));
            // Half the budget over the relief's area, no finer than a tenth
            // of the pitch, clamped to 0.05–1 mm.
            double step = Math.Max(0.05,
                Math.Min(1.0, Math.Max(s.Pitch / 10.0,
                    Math.Sqrt(Math.Max(1e-6, area) / Math.Max(1, budget / 2)))));
            // For example, 500 mm² at the default budget gives sqrt(500 / 100000) ≈ 0.07 mm, and a
            // 2 mm pitch lifts that to 0.2 mm.
            result.StepMm = step;

            foreach (var region in regions)
            {
                ct.ThrowIfCancellationRequested();
                // region.Depth scales the relief height; a region that comes out under 0.001 mm is
                // skipped only when the relief height is in use.
                double depth = s.ReliefHeight * region.Depth;
                if (s.UsesReliefHeight && depth < 0.001)
                    continue;
                // Deboss goes into the surface; depth is in mm, the model in metres.
                double t = (deboss ? -depth : depth) / 1000.0;
                var points = new List<IList<Vec2>> { region.Outer };
                points.AddRange(region.Holes);
                // The larger of the outline's width and height, so a thin sliver is measured by
                // its long side.
                double extent = Math.Max(
                    region.Outer.Max(p => p.X) - region.Outer.Min(p => p.X),
                    region.Outer.Max(p => p.Y) - region.Outer.Min(p => p.Y));
                // A region small against the step is filled finer, at a
                // twelfth of its extent, never below 0.05 mm.
                double finer = Math.Max(0.05, Math.Min(step, extent / 12.0));
                // The outline and its holes go in together, so the fill leaves the holes open.
                var fill = PolygonFill.Grid(points, finer);
                if (fill.TriangleCount == 0) continue;
                var frame = new SurfaceFrame[fill.Points.Count];
                bool all = true;
                for (int i = 0; i < frame.Length && all; i++)
                {
                    SurfaceFrame? f = FrameOf(fill.Points[i]);
                    if (f != null) frame[i] = f.Value; else all = false;
                }
                // A region with any fill point off the surface is dropped whole rather than meshed
                // with gaps.
                if (!all) { result.Missed++; continue; }
                // With pulls, the region is judged against them: one no pull
                // lets out is left out, the rest are raised along the pull
                // that releases them instead of along the normals.
                Vec3? along = null;
                // Reads along when called, so the walls and top pick up the pull once it is set
                // below.
                Vec3 Up(SurfaceFrame f) => along ?? f.Normal;
                if (s.PullOn && s.Pulls.Count > 0)
                {
                    // The outline is sampled at no less than 1/24 of the extent, so the pull check
                    // stays coarser than the walls.
                    var spots = Dense(region.Outer, Math.Max(finer, extent / 24.0))
                        .Select(FrameOf).Where(f => f != null).Select(f => f.Value).ToList();
                    // The fill point at the middle of the array stands for the region's centre.
                    var middle = frame[frame.Length / 2];
                    var shape = new PullShape
                    {
                        Outline = spots.Select(f => f.Origin).ToArray(),
                        Normals = spots.Select(f => f.Normal).ToArray(),
                        Middle = middle.Origin,
                        MiddleNormal = middle.Normal,
                        MiddleX = middle.X,
                        Depth = depth / 1000.0,
                        Emboss = !deboss
                    };
                    // Fewer than three points on the surface cannot be judged, and the region is
                    // refused.
                    var verdict = spots.Count < 3 ? null
                        : Demould.Judge(shape, s.Pulls, s.DraftAngle);
                    if (verdict == null || !verdict.Ok)
                    {
                        result.PullRefused++;
                        continue;
                    }
                    // The pull is turned to the normal's side, so an emboss rises outward and a
                    // deboss sinks in.
                    along = verdict.Pull.Dot(middle.Normal) >= 0 ? verdict.Pull : -verdict.Pull;
                }
                // Fill indices are local to this region, so they are offset by the vertices
                // already in the mesh.
                int baseAt = result.Mesh.VertexCount;
                foreach (var f in frame)
                    result.Mesh.Add(f.Origin + Up(f) * t);
                for (int k = 0; k + 2 < fill.Triangles.Count; k += 3)
                    result.Mesh.Triangle(baseAt + fill.Triangles[k],
                        baseAt + fill.Triangles[k + 1], baseAt + fill.Triangles[k + 2]);
                if (cavity != null)
                {
                    int cAt = cavity.VertexCount;
                    foreach (var f in frame)
                        cavity.Add(f.Origin);
                    for (int k = 0; k + 2 < fill.Triangles.Count; k += 3)
                        cavity.Triangle(cAt + fill.Triangles[k],
                            cAt + fill.Triangles[k + 1], cAt + fill.Triangles[k + 2]);
                }
                // The walls: for each loop, a strip from the base up to the top.
                foreach (var loop in points)
                {
                    var dense = Dense(loop, finer);
                    var pairs = new List<SurfaceFrame>(dense.Count);
                    foreach (var m in dense)
                    {
                        SurfaceFrame? f = FrameOf(m);
                        if (f != null) pairs.Add(f.Value);
                    }
                    // Points off the surface are dropped, so a wall may skip across a gap; under
                    // three left, no wall.
                    if (pairs.Count < 3) continue;
                    int at = result.Mesh.VertexCount;
                    // Vertices go in base/top pairs, so loop point i has its base at 2i and its
                    // top at 2i+1.
                    foreach (var f in pairs) { result.Mesh.Add(f.Origin); result.Mesh.Add(f.Origin + Up(f) * t); }
                    for (int i = 0; i < pairs.Count; i++)
                    {
                        int b0 = at + 2 * i, t0 = b0 + 1;
                        // The modulo wraps the last quad back to the first point and closes the
                        // wall.
                        int b1 = at + 2 * ((i + 1) % pairs.Count), t1 = b1 + 1;
                        result.Mesh.Triangle(b0, b1, t1);
                        result.Mesh.Triangle(b0, t1, t0);
                    }
                }
                result.Shown++;
            }
            // Any note set earlier is overwritten here when pulls are on.
            if (s.PullOn)
                result.Note = "along the pull directions (walls without their draft)" +
                    (result.PullRefused > 0
                        ? $"; {result.PullRefused} shape(s) no pull lets out of the mould — left out, as the build leaves them out"
                        : "");
            result.Mesh.Finish();
            result.Openings = cavity?.Finish();
            result.Seconds = watch.Elapsed.TotalSeconds;
            return result;
        }

        private static double Area(IList<Vec2> l)
        {
            double a = 0;
            for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
                a += l[j].X * l[i].Y - l[i].X * l[j].Y;
            // Shoelace formula: positive for a counter-clockwise loop.
            return a / 2;
        }

        /// <summary>A loop's own edges, cut to steps no longer than `step`.</summary>
        private static List<Vec2> Dense(IList<Vec2> loop, double step)
        {
            var output = new List<Vec2>(loop.Count * 2);
            for (int i = 0; i < loop.Count; i++)
            {
                var a = loop[i]; var b = loop[(i + 1) % loop.Count];
                // At least one step per edge; for example, a 1 mm edge at 0.3 mm becomes 4 parts
                // of 0.25 mm.
                int n = Math.Max(1, (int)Math.Ceiling((b - a).Length / step));
                // j stops below n, so each edge's end is left to the next edge and the loop closes
                // with no repeated point.
                for (int j = 0; j < n; j++)
                    output.Add(Vec2.Lerp(a, b, (double)j / n));
            }
            return output;
        }

        public sealed class Result
        {
            public PreviewMesh Mesh;
            /// <summary>Deboss only: the regions' fill at the surface itself,
            /// kept apart from the mesh.</summary>
            public PreviewMesh Openings;
            public int Regions;
            public int Shown;
            public int Missed;
            public int PullRefused;
            public double StepMm;
            public double Seconds;
            public string Note;
            /// <summary>Whether the shapes were limited before the relief was
            /// filled — the generator's own flag.</summary>
            public bool HitLimit;
        }
    }
}
