/*
 * Builds the shell mesh by tessellating a body once into a Source, then, for each pattern shift
 * from WrapPlacement, splitting every source triangle into a barycentric grid and mapping each
 * grid point through the frame field. Build first coarsens the grid step until the estimated face
 * count fits the budget. Result carries the mesh with copy, miss, step and timing figures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AdvancedSurfaceTools
{
    // The finished shell as a mesh.
    //
    // Each source triangle is subdivided, placed for every shift of the pattern and
    // carried onto the face through the frame field. A triangle with any point the
    // field cannot place is left out and counted as missed.

    internal static class WrapMesh
    {
        /// <summary>
        /// Caps the estimated count of grid triangles, summed over all copies, that Build aims to
        /// produce.
        /// </summary>
        public const int DefaultBudget = 300000;

        public static Result Build(FrameField field, FaceOutline outline, WrapSettings s, Source src, int budget = DefaultBudget)
        {
            Stopwatch clock = Stopwatch.StartNew();
            var r = new Result { Mesh = new PreviewMesh() };

            double Count(double st)
            {
                double n = 0;
                for (int i = 0; i + 2 < src.P.Count; i += 3)
                {
                    double edge = Math.Max((src.P[i] - src.P[i + 1]).Length,
                                 Math.Max((src.P[i + 1] - src.P[i + 2]).Length, (src.P[i + 2] - src.P[i]).Length));
                    int sub = Math.Max(1, Math.Min(32, (int)Math.Ceiling(edge / st)));
                    // A triangle split sub times per side yields sub² small triangles, matching
                    // the emission loop below.
                    n += sub * sub;
                }
                return n * r.Copies;
            }

            WrapPlacement placement = new WrapPlacement(s, outline);
            r.Copies = placement.Shifts.Count;
            r.Note = placement.Note;

            if (src == null || src.Triangles == 0 || r.Copies == 0)
            {
                r.Mesh.Finish();
                return r;
            }

            // Step: start from the requested scale and coarsen it until the
            // triangle count fits the budget.
            double flat = Math.Max(1e-6, Math.Abs(s.Scale));
            // Example: Scale 2 gives step 0.5, growing by 1.5 each pass; MaxEdge stops the loop
            // once a step exceeds every edge, even if the budget is still exceeded.
            double step = 1.0 / flat;
            for (; Count(step) > budget && step < src.MaxEdge; step *= 1.5) { }
            r.StepMm = step * flat;

            foreach (Vec2 sh in placement.Shifts)
                for (int t = 0; t + 2 < src.P.Count; t += 3)
                {
                    Vec3 a = src.P[t], b = src.P[t + 1], c = src.P[t + 2];
                    double edge = Math.Max((a - b).Length, Math.Max((b - c).Length, (c - a).Length));
                    // Example: edge 10 and step 0.5 give sub 20; sub is clamped to 1..32.
                    int sub = Math.Max(1, Math.Min(32, (int)Math.Ceiling(edge / step)));
                    var grid = new int[sub + 1, sub + 1];
                    bool whole = true;
                    for (int i = 0; i <= sub && whole; i++)
                        for (int j = 0; j <= sub - i; j++)
                        {
                            // Grid point (i, j) is a plus i/sub of edge ab plus j/sub of edge ac,
                            // so only i + j ≤ sub is filled.
                            Vec3 p0 = a + (b - a) * (i / (double)sub) + (c - a) * (j / (double)sub);
                            Vec3 at = placement.Apply(p0, sh);
                            var f = field.At(new Vec2(at.X, at.Y));
                            if (f == null) { whole = false; break; }
                            // The placed Z, scaled by 1e-3, sets how far the point sits along the
                            // field's second value from its first.
                            grid[i, j] = r.Mesh.Add(f.Value.Item1 + f.Value.Item2 * (at.Z * 1e-3));
                        }
                    if (!whole) { r.Missed++; continue; }
                    for (int i = 0; i < sub; i++)
                        for (int j = 0; j < sub - i; j++)
                        {
                            r.Mesh.Triangle(grid[i, j], grid[i + 1, j], grid[i, j + 1]);
                            // The second triangle exists only while the cell lies inside the grid;
                            // for sub 2 this gives 3 lower and 1 upper, 4 in all.
                            if (j + 1 <= sub - i - 1)
                                r.Mesh.Triangle(grid[i + 1, j], grid[i + 1, j + 1], grid[i, j + 1]);
                        }
                }

            r.Mesh.Finish();
            r.Seconds = clock.Elapsed.TotalSeconds;
            return r;
        }

        // What is read off the source body once, so the tessellation does not
        // happen again for every build.
        public sealed class Source
        {
            public readonly List<Vec3> P = new List<Vec3>();          // three per triangle, mm
            /// <summary>
            /// Longest edge of any source triangle; it bounds how far Build coarsens the step.
            /// </summary>
            public double MaxEdge;
            public int Triangles { get { return P.Count / 3; } }

            public static Source Read(SolidWorks.Interop.sldworks.Body2 body)
            {
                var src = new Source();
                foreach (object o in
                         (object[])((SolidWorks.Interop.sldworks.IBody2)body).GetFaces() ?? new object[0])
                {
                    // Nine values per triangle, three xyz vertices; float arrays are widened and
                    // scaled by 1000.
                    object o2 = ((SolidWorks.Interop.sldworks.Face2)o).GetTessTriangles(true);
                    double[] f = o2 as double[] ??
                                 ((o2 as float[]) ?? null)?.Select(x => (double)x).ToArray();
                    if (f == null) continue;
                    for (int i = 0; i + 8 < f.Length; i += 9)
                        for (int k = 0; k < 3; k++)
                            src.P.Add(new Vec3(f[i + 3 * k], f[i + 3 * k + 1], f[i + 3 * k + 2]) * 1000.0);
                }
                for (int i = 0; i + 2 < src.P.Count; i += 3)
                    src.MaxEdge = Math.Max(src.MaxEdge,
                        Math.Max((src.P[i] - src.P[i + 1]).Length,
                        Math.Max((src.P[i + 1] - src.P[i + 2]).Length, (src.P[i + 2] - src.P[i]).Length)));
                return src;
            }
        }

        /// <summary>
        /// Seconds stays zero on the early return.
        /// </summary>
        public sealed class Result
        {
            public PreviewMesh Mesh;
            public int Copies, Missed;
            public double StepMm, Seconds;
            public string Note;
        }
    }
}
