/*
 * Builds a thin body from a 2D outline and checks edited bodies for damage. Slab smooths the
 * outline and makes it run counter-clockwise. It maps the outline onto the faces, pushed along
 * their normals by the shift, and then builds a patch: either the face's own offset surface or a
 * B-spline fitted through a grid of face samples. It trims the patch by curves made from the
 * outline and thickens it, keeping the side whose volume matches the requested direction. Stage
 * times accumulate in ReliefSeconds, which ReliefTimes and Timed share. The remaining helpers map
 * lines, find recorded faces on a body copy and compare volumes against stored references.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class Generator
    {
        /// <summary>
        /// Returns null with a reason in why on every refusal. The form flags select the layout:
        /// bit 4 splits the outline at corners, bit 1 opens it at its sharpest bend, bit 2 cuts it
        /// into two halves, and bit 32 uses the face's own surface. With both set, one two-sided
        /// thicken is returned unchecked.
        /// </summary>
        private static Body2 Slab(Modeler modeler, SurfaceMapper mapper, Vec2[] loop, double shift, double thickness, bool outward, bool both, out string why, bool smooth = true, int form = 2)
        {
            why = null;
            var relief = Stopwatch.StartNew();
            loop = Smooth(loop, smooth);
            // Shoelace sum giving twice the signed area. For example, the square
            // (0,0),(1,0),(1,1),(0,1) gives a = 2, so it is kept as is; the clockwise order gives
            // -2 and is reversed. The magnitude is reused as the outline area in the thicken
            // failure message.
            double a = 0;
            for (int i = 0; i < loop.Length; i++)
            {
                var p = loop[i];
                var q = loop[(i + 1) % loop.Length];
                a += p.X * q.Y - q.X * p.Y;
            }
            if (a < 0) loop = loop.Reverse().ToArray();

            // The outline's hard corners, where it turns by more than thirty degrees. The loop is made
            // to start at the first of them, so that each stretch between two corners can become a
            // curve of its own.
            var sharp = new List<int>();
            if ((form & 4) != 0)
            {
                int n = loop.Length;
                for (int i = 0; i < n; i++)
                {
                    var a0 = loop[i] - loop[(i - 1 + n) % n];
                    var a1 = loop[(i + 1) % n] - loop[i];
                    if (a0.Length <= 1e-9 || a1.Length <= 1e-9) continue;
                    // Turn angle from atan2(cross, dot) of the incoming and outgoing edges. A
                    // right-angle turn gives π/2, which exceeds π/6 and so counts; a 20° turn does
                    // not. Zero-length edges are skipped.
                    if (Math.Abs(Math.Atan2(a0.X * a1.Y - a0.Y * a1.X, a0.X * a1.X + a0.Y * a1.Y)) > Math.PI / 6) sharp.Add(i);
                }
                if (sharp.Count >= 2)
                {
                    int c0 = sharp[0];
                    // Rotation by the first corner index. The corners are found in ascending
                    // order, so after subtracting c0 they stay non-negative; corners {3,7} in a
                    // 10-point loop become {0,4}.
                    loop = loop.Skip(c0).Concat(loop.Take(c0)).ToArray();
                    sharp = sharp.Select(i => i - c0).ToList();
                }
                else sharp.Clear();
            }

            // The loop is opened halfway along the segment that follows its sharpest bend.
            if ((form & 1) != 0 && loop.Length > 3)
            {
                // Picks the index that Bend ranks highest. The new loop starts at the midpoint
                // after it and so gains one point.
                int c0 = Enumerable.Range(0, loop.Length).OrderByDescending(i => Bend(loop, i)).First();
                var c1 = loop[c0] + (loop[(c0 + 1) % loop.Length] - loop[c0]) * 0.5;
                loop = new[] { c1 }.Concat(loop.Skip(c0 + 1)).Concat(loop.Take(c0 + 1)).ToArray();
            }

            var pts = new List<double>();
            var centre = new Vec3(0, 0, 0);
            int found = 0;
            // Where the mapper is limited to some faces, a point off them is kept as a placeholder and
            // later read off the fitted patch instead.
            var raised = new List<(int, Vec2)>();
            // The first point is appended again, so pts holds loop.Length+1 points and closes on
            // itself; the curve ranges below rely on that last index.
            foreach (var p2 in loop.Concat(new[] { loop[0] }))
            {
                var fr = mapper.Frame(p2);
                if (fr == null)
                {
                    // The stored index is the position of the x coordinate in pts. Three zeros
                    // hold the slot until the fitted patch supplies the point.
                    if (mapper.OnlyFaces != null) { raised.Add((pts.Count, p2)); pts.AddRange(new double[] { 0, 0, 0 }); continue; }
                    why = "its outline leaves the faces";
                    return null;
                }
                var p = fr.Value.Origin + fr.Value.Normal * shift;
                pts.Add(p.X); pts.Add(p.Y); pts.Add(p.Z);
                centre = centre + fr.Value.Normal;
                found++;
            }
            if (found == 0)
            {
                why = "its outline leaves the faces";
                return null;
            }
            var normal = (centre * (1.0 / found)).Normalized();
            // The turn of the closed loop at vertex i, 0 to π, measured as for the corners above.
            static double Bend(Vec2[] l, int i)
            {
                var a0 = l[i] - l[(i - 1 + l.Length) % l.Length];
                var a1 = l[(i + 1) % l.Length] - l[i];
                return Math.Abs(Math.Atan2(a0.X * a1.Y - a0.Y * a1.X, a0.X * a1.X + a0.Y * a1.Y));
            }
            // A body's volume from its mass properties; NaN without a body or its properties.
            static double VolumeOrNaN(Body2 b) => b?.GetMassProperties(1.0) is double[] m && m.Length > 3 ? m[3] : double.NaN;

            // The face's own surface, offset, used as the patch when the whole outline lies on one face.
            Func<Surface> exact = null;
            if ((form & 32) != 0)
            {
                if (raised.Count > 0) { why = "the exact surface takes an outline on one face only"; return null; }
                // Every fourth point of the outline is asked which face it lies on.
                var faces = new HashSet<int>(loop.Where((_, i) => i % 4 == 0).Select(mapper.FaceAt));
                var face = faces.Count == 1 ? mapper.FaceObject(faces.First()) as Face2 : null;
                if (face == null || faces.Contains(-1)) { why = "the exact surface takes an outline on one face only"; return null; }
                var f0 = mapper.Frame(loop[0]);
                if (f0 == null) { why = "its outline leaves the faces"; return null; }
                if (outward)
                {
                    // An outline that crosses the face's own seam jumps in its parameters from one
                    // sample to the next.
                    var uv = face.GetUVBounds() as double[];
                    if (uv != null && uv.Length >= 4)
                    {
                        double spanU = Math.Abs(uv[1] - uv[0]);
                        double spanV = Math.Abs(uv[3] - uv[2]);
                        double lastU = 0, lastV = 0;
                        bool first = true;
                        // The step gives about 48 samples. i reaches loop.Length, which wraps to
                        // point 0, so the jump that closes the loop is tested too. A step of over
                        // 40% of the u or v span counts as a seam crossing; with a u span of 2π
                        // that means more than about 2.51.
                        for (int i = 0; i <= loop.Length; i += Math.Max(1, loop.Length / 48))
                        {
                            var p3 = mapper.Map(loop[Math.Min(i, loop.Length) % loop.Length]);
                            if (p3 == null) continue;
                            var cp = face.GetClosestPointOn(p3.Value.X, p3.Value.Y, p3.Value.Z) as double[];
                            if (cp == null || cp.Length < 5) continue;
                            if (!first && (Math.Abs(cp[3] - lastU) > 0.4 * spanU || Math.Abs(cp[4] - lastV) > 0.4 * spanV))
                            {
                                why = "the exact surface takes no outline across the face's own seam";
                                return null;
                            }
                            lastU = cp[3]; lastV = cp[4]; first = false;
                        }
                    }
                }
                double sign = shift;
                // Kept as a factory, so each trim attempt below gets a freshly built surface.
                exact = () => (Surface)face.CreatePlanarOffsetSurface2(((Surface)face.GetSurface()).IsPlane() ? shift : sign);
            }

            // Otherwise the patch is fitted through a grid of face points, pushed out by the shift,
            // over the outline's box with a margin.
            var minx = loop.Min(p => p.X); var maxx = loop.Max(p => p.X);
            var miny = loop.Min(p => p.Y); var maxy = loop.Max(p => p.Y);
            double[,,] net = null;
            if (exact == null)
            {
                // The margin is 5% of the larger extent but never below 0.5. For a 20×10 outline,
                // m = 1, and the box becomes 22×12.
                double m = Math.Max(0.5, 0.05 * Math.Max(maxx - minx, maxy - miny));
                minx -= m; maxx += m; miny -= m; maxy += m;
                // About one sample per unit, clamped to 6..40. The 22×12 box gives 23×13 samples.
                int nx = Math.Max(6, Math.Min(40, (int)Math.Ceiling((maxx - minx) / 1.0) + 1));
                int ny = Math.Max(6, Math.Min(40, (int)Math.Ceiling((maxy - miny) / 1.0) + 1));
                var grid = new Vec3?[nx, ny];
                // Linear extrapolation from two neighbours in a row: with (5,0,0) next door and
                // (4,0,0) beyond it, the guess is (6,0,0). The result is null when either
                // neighbour is outside the grid or still unfilled.
                Vec3? Lin(int u, int v, int u1, int v1) { return u < 0 || v < 0 || u >= nx || v >= ny || u1 < 0 || v1 < 0 || u1 >= nx || v1 >= ny || grid[u, v] == null || grid[u1, v1] == null ? (Vec3?)null : grid[u, v].Value * 2.0 - grid[u1, v1].Value; }
                for (int i = 0; i < nx; i++)
                    for (int j = 0; j < ny; j++)
                    {
                        var fr = mapper.Frame(new Vec2(minx + (maxx - minx) * i / (nx - 1), miny + (maxy - miny) * j / (ny - 1)));
                        if (fr != null) grid[i, j] = fr.Value.Origin + fr.Value.Normal * shift;
                    }
                // Grid points off the faces are filled pass by pass, each the mean of what its
                // neighbours extrapolate to.
                for (int pass = 0; pass < nx + ny; pass++)
                {
                    bool changed = false;
                    // Writing into a copy means points filled in this pass only feed neighbours in
                    // the next one, so the fill grows one ring per pass.
                    var next = (Vec3?[,])grid.Clone();
                    for (int i = 0; i < nx; i++)
                        for (int j = 0; j < ny; j++)
                            if (grid[i, j] == null)
                            {
                                // changed is set whenever a hole was seen, even one left unfilled,
                                // so the loop stops early only after a pass finds no holes. Cells
                                // that can never be reached run out the nx+ny passes and are
                                // refused below.
                                changed = true;
                                var ns = new List<Vec3?> { Lin(i - 1, j, i - 2, j), Lin(i + 1, j, i + 2, j), Lin(i, j - 1, i, j - 2), Lin(i, j + 1, i, j + 2) }.Where(v => v != null).ToList();
                                if (ns.Count > 0) next[i, j] = ns.Aggregate(new Vec3(), (acc, v) => acc + v.Value) * (1.0 / ns.Count);
                            }
                    grid = next;
                    if (!changed) break;
                }

                var coef = new double[nx, ny, 3];
                for (int i = 0; i < nx; i++)
                    for (int j = 0; j < ny; j++)
                    {
                        if (grid[i, j] == null) { why = "the faces around it could not be sampled"; return null; }
                        coef[i, j, 0] = grid[i, j].Value.X; coef[i, j, 1] = grid[i, j].Value.Y; coef[i, j, 2] = grid[i, j].Value.Z;
                    }
                net = BsplineFit.Interpolate(coef);
                // The placeholder points are read off the fitted patch.
                if (raised.Count > 0)
                {
                    var landed = NurbsSurface.FromGrid(net);
                    foreach (var r in raised)
                    {
                        int k = r.Item1;
                        var o = r.Item2;
                        // The fitted grid spans the enlarged box, so the placeholder is read at
                        // its position scaled to 0..1 over that box.
                        var v = landed.PointAt01((o.X - minx) / (maxx - minx), (o.Y - miny) / (maxy - miny));
                        pts[k] = v.X; pts[k + 1] = v.Y; pts[k + 2] = v.Z;
                    }
                }
            }
            // Slots 0, 1 and 2 match the patch, trim and thicken names in ReliefPhases.
            ReliefSeconds[0] += relief.Elapsed.TotalSeconds; relief.Restart();

            // The outline becomes one curve per stretch between hard corners, two halves, or one
            // closed curve.
            Curve[] curves;
            if (sharp.Count >= 2)
            {
                // Each curve takes points from one corner to the next inclusive, so neighbouring
                // curves share an end point. For corners {0,4} with 10 loop points, the curves
                // cover points 0..4 and 4..10, and point 10 is the repeated start.
                var ends = sharp.Concat(new[] { loop.Length }).ToList();
                var parts = new List<Curve>();
                for (int i = 0; i + 1 < ends.Count; i++)
                    parts.Add(GeoBuilder.Curve3(modeler, pts.Skip(3 * ends[i]).Take(3 * (ends[i + 1] - ends[i] + 1)).ToArray()));
                curves = parts.ToArray();
            }
            else if ((form & 2) != 0 || (form & 4) != 0) { int half = pts.Count / 3 / 2; curves = new[] { GeoBuilder.Curve3(modeler, pts.Take(3 * (half + 1)).ToArray()), GeoBuilder.Curve3(modeler, pts.Skip(3 * half).ToArray()) }; }
            else curves = new[] { GeoBuilder.Curve3(modeler, pts.ToArray()) };
            if (curves.Any(c => c == null)) { why = "its outline could not be made a curve"; return null; }

            Body2 tr = null;
            // A looser trim tolerance is tried when the first one fails.
            foreach (var trimTol in new double[] { 10e-6, 100e-6 })
            {
                var s = exact != null ? exact() : DisplaceWriter.Create(modeler, net);
                if (s == null) break;
                if ((tr = s.CreateTrimmedSheet5(curves, false, trimTol) as Body2) != null) break;
            }
            ReliefSeconds[1] += relief.Elapsed.TotalSeconds; relief.Restart();
            if (tr == null)
            {
                why = "SOLIDWORKS could not trim the patch by its outline";
                return null;
            }

            // A trim that kept the other side of the outline shows as a body box reaching well past
            // the outline's own points.
            if (TrimSideCheck)
            {
                var tb = tr.GetBodyBox() as double[];
                if (tb != null && tb.Length >= 6 && pts.Count >= 6)
                {
                    double ox = double.MaxValue, oy = double.MaxValue, oz = double.MaxValue, Qx = double.MinValue, Qy = double.MinValue, Qz = double.MinValue;
                    for (int k = 0; k + 2 < pts.Count; k += 3)
                    {
                        ox = Math.Min(ox, pts[k]); Qx = Math.Max(Qx, pts[k]);
                        oy = Math.Min(oy, pts[k + 1]); Qy = Math.Max(Qy, pts[k + 1]);
                        oz = Math.Min(oz, pts[k + 2]); Qz = Math.Max(Qz, pts[k + 2]);
                    }
                    // The margin is the larger of 2e-3 and the outline points' largest extent.
                    // With extents of 0.01, the trimmed box may reach 0.01 past the points on each
                    // side before the trim is refused.
                    double marginK = Math.Max(2e-3, Math.Max(Qx - ox, Math.Max(Qy - oy, Qz - oz)));
                    if (tb[0] < ox - marginK || tb[1] < oy - marginK || tb[2] < oz - marginK || tb[3] > Qx + marginK || tb[4] > Qy + marginK || tb[5] > Qz + marginK)
                    { why = "SOLIDWORKS trimmed the other side of its outline (" + (exact != null ? "on the face's own surface" : "on the patch") + ")"; return null; }
                }
            }
            try
            {
                if (both)
                {
                    // A single call with side argument 2; no volume comparison is made on this
                    // path.
                    var either = modeler.ThickenSheet(tr, thickness, 2) as Body2;
                    if (either == null) why = "SOLIDWORKS could not thicken it";
                    return either;
                }
                // Each thicken gets its own copy, so tr stays intact for the volume test and the
                // failure message.
                var outSide = modeler.ThickenSheet(tr.Copy2(false) as Body2, thickness, 0) as Body2;
                var inSide = modeler.ThickenSheet(tr.Copy2(false) as Body2, thickness, 1) as Body2;
                double vOut = VolumeOrNaN(outSide), vIn = VolumeOrNaN(inSide);
                if (double.IsNaN(vOut) && double.IsNaN(vIn))
                {
                    var tArea = tr.GetFaces() as object[] ?? new object[0];
                    // Face areas come in square metres, so the factor 1e6 gives mm².
                    double areaMm2 = tArea.Cast<Face2>().Sum(f => f.GetArea()) * 1e6;
                    double boundMm2 = Math.Abs(a) / 2;
                    why = string.Format(
                        "SOLIDWORKS could not thicken it (side 1 {0}, side 2 {1}; patch {2} face(s), {3:0.##} mm² for an outline of {4:0.##} mm², {5} points, {6:0.#} × {7:0.#} mm)",
                        outSide == null ? "none" : "made", inSide == null ? "none" : "made",
                        tr.GetFaceCount(), areaMm2, boundMm2, loop.Length, maxx - minx, maxy - miny);
                    return null;
                }
                if (double.IsNaN(vOut) || double.IsNaN(vIn))
                {
                    var chosen = double.IsNaN(vOut) ? inSide : outSide;
                    double v = double.IsNaN(vOut) ? vIn : vOut;
                    double trimmedVol = VolumeOrNaN(tr);
                    // The side that measures is taken only when it lies the way that was asked for.
                    if (!double.IsNaN(trimmedVol) && Math.Abs(v - trimmedVol) > 1e-7 && v > trimmedVol == outward) return chosen;
                    why = "SOLIDWORKS could thicken it to the other side only";
                    return null;
                }
                // Both sides were measurable. The outward side's volume is larger than the other's,
                // so comparing the two says which of them was asked for.
                return vOut > vIn == outward ? outSide : inSide;
            }
            finally
            {
                // Runs on every return inside the try, so thicken time is counted on failures as
                // well.
                ReliefSeconds[2] += relief.Elapsed.TotalSeconds;
            }
        }

        private static string ReliefTimes()
        {
            // Pairs each phase name with its seconds, for example "patch 1.2, trim 0.4"; both
            // arrays hold seven entries.
            return string.Join(", ", ReliefSeconds.Select((s, i) => string.Format("{0} {1:0.0}", ReliefPhases[i], s)));
        }

        private static T Timed<T>(int phase, Func<T> work)
        {
            var sw = Stopwatch.StartNew();
            // The elapsed time is added even when the work throws.
            try { return work(); } finally { ReliefSeconds[phase] += sw.Elapsed.TotalSeconds; }
        }

        private static readonly System.Collections.Generic.Dictionary<string, int> SkinRefused = new System.Collections.Generic.Dictionary<string, int>();
        internal static bool SkinSecondTry = true;
        internal static bool SkinFirstMayMiss = true;
        internal static bool PlugsLocal = true;
        internal static bool PlugsOneBoolean = true;
        internal static int PlugsUpTo = 40;
        internal static bool NearFilter = true;
        private static readonly Dictionary<string, List<FaceNameEntry>> _faceTables = new Dictionary<string, List<FaceNameEntry>>();
        private static readonly Dictionary<string, List<Vec2>> FaultyShapes = new Dictionary<string, List<Vec2>>();
        internal static int ParallelFaultTest = -1;
        internal static readonly int[] PrismPaths = new int[5];
        internal static readonly int[] PrismOneCurve = new int[3];
        internal static int PrismSides = 1;
        internal static double ParallelEps = 5e-5;
        internal static double ReliefOneWindowFrom = 2.0;
        internal static bool BaseFirst = true;
        /// <summary>
        /// Ten slots, one per name in SplitStep.
        /// </summary>
        private static readonly double[] SplitTime = new double[10];
        private static readonly string[] SplitStep = new[] { "frames", "faces of points", "ribbons", "faces near", "own face", "intersections", "imprints", "loose ends", "body copies", "checks" };
        internal static bool SplitCutsRevisits = true;
        internal static int SplitReworkLimit = 1500;
        internal static bool SplitChecksLooseEnds = true;
        internal static bool OwnSplitCurves = true;
        /// <summary>
        /// Filled by ownBody: a net for plane surfaces, null for any other surface.
        /// </summary>
        private static readonly Dictionary<Surface, NurbsSurface> _splitNets = new Dictionary<Surface, NurbsSurface>();
        internal static readonly int[] OwnSplitStats = new int[2];
        internal static double ReliefBaseShift = 2e-5;
        internal static bool TrimSideCheck = true;
        internal static readonly double[] ReliefSeconds = new double[7];
        internal static double ShortShare = 0.25;
        internal static double OverShare = 3.0;
        internal static int ReliefCheckpointEvery = 32;
        private static readonly string[] ReliefPhases = new[] { "patch", "trim", "thicken", "holes", "booleans", "volumes", "checks" };

        /// <summary>
        /// Each value is a combination of the form bits that Slab reads.
        /// </summary>
        internal static int[] SlabForms = new[] { 36, 34, 4, 2, 3, 0, 10, 18 };

        /// <summary>
        /// A fully mapped loop is stored as one line with its closed flag. Otherwise, only the runs
        /// that SplitRuns returns are kept, each as an open line.
        /// </summary>
        private static void emit(Vec2[] loop, bool closed, ref EmitState s)
        {
            var ps = loop.Select(s.mapper.Map).ToArray();
            if (ps.All(p => p != null)) { s.lines.Add((ps.Select(p => p.Value).ToList(), closed)); return; }
            // Where some points lie off the faces, each run that maps is an open line of its own.
            foreach (var run in SplitRuns(ps, closed)) s.lines.Add((run.Points, false));
        }

        private static (SolidWorks.Interop.sldworks.Body2, List<(SolidWorks.Interop.sldworks.Surface, List<SolidWorks.Interop.sldworks.Face2>)>) ownBody(ref Scratch s)
        {
            // Works on a copy, so the target body is left unchanged.
            var copy = (SolidWorks.Interop.sldworks.Body2)s.target.Copy2(false);
            var faces = ((object[])copy.GetFaces()).Cast<SolidWorks.Interop.sldworks.Face2>().ToList();
            var groups = new List<(SolidWorks.Interop.sldworks.Surface, List<SolidWorks.Interop.sldworks.Face2>)>();
            foreach (var (box, area) in s.boxes)
            {
                // A face matches a recorded entry when every box coordinate agrees within 1e-7 and
                // the area agrees within 1e-9 plus one millionth. An area of 0.01 allows about
                // 1.1e-8. Only the first match per entry is taken.
                var c = faces.FirstOrDefault(f => Enumerable.Zip((double[])f.GetBox(), box, (x, y) => Math.Abs(x - y)).Max() < 1e-7 && Math.Abs(f.GetArea() - area) <= 1e-9 + 1e-6 * area);
                if (c != null) { var sf = (SolidWorks.Interop.sldworks.Surface)c.GetSurface(); groups.Add((sf, new List<SolidWorks.Interop.sldworks.Face2> { c })); if (OwnSplitCurves) _splitNets[sf] = sf.IsPlane() ? SkinBuilder.NetOf(c) : null; }
            }
            // Throws only when no recorded entry is found; entries that are not found are simply
            // left out.
            if (groups.Count == 0) throw new InvalidOperationException("its faces were not found on the body.");
            return (copy, groups);
        }

        private static bool inOutline(Vec2 p, ref Scratch s)
        {
            // No outline, or an empty one, admits every point. Otherwise a point within 0.2 of the
            // edge is admitted.
            return s.mapper.Outline == null || s.mapper.Outline.IsEmpty || s.mapper.Outline.DistanceToEdge(p, 1.0) <= 0.2;
        }

        private static string damage(Body2 copy, bool perStep, ref Scratch s)
        {
            // Reset first, so volumeSeen is NaN unless a volume passes the check below.
            s.volumeSeen = double.NaN;
            if (!s.solid) return null;
            double v = BodyWriter.Volume(copy);
            double reference = perStep ? s.volumeBefore : s.volume0;
            // A per-step check compares against the previous accepted volume with a tolerance of
            // 1e-4 of volume0; the overall check compares against volume0 with 1e-3. For volume0 =
            // 1e-6 m³, the per-step limit is 1e-10 m³, or 0.1 mm³. The 1e9 factor reports mm³.
            if (Math.Abs(v - reference) > (perStep ? 1e-4 : 1e-3) * s.volume0) return string.Format("the volume changed from {0:0.#} to {1:0.#} mm³", reference * 1e9, v * 1e9);
            // Advancing the reference means each step is measured against the last good one, not
            // the start.
            if (perStep) s.volumeBefore = v;
            s.volumeSeen = v;
            return null;
        }
        private static string damage(Body2 v, ref Scratch s)
        {
            var why = damage(v, false, ref s);
            // BodyWriter.Damage runs only after the volume check passes, and receives the measured
            // volume or null when none was taken.
            if (why == null) why = BodyWriter.Damage(s.target, v, s.faults0, double.IsNaN(s.volumeSeen) ? (double?)null : s.volumeSeen, out _);
            return why;
        }
        internal static bool Overlaps(double[] a, double[] b)
        {
            // Boxes are min x, y, z followed by max x, y, z. Boxes that only touch count as
            // overlapping.
            return a[0] <= b[3] && b[0] <= a[3] && a[1] <= b[4] && b[1] <= a[4] && a[2] <= b[5] && b[2] <= a[5];
        }
        private static double[] cornerPoint(ref Confirm c, ref LineConfirm l)
        {
            // The lookup happens once; asked and point persist in the caller's struct through the
            // ref. A result shorter than three values reads as null.
            if (!l.asked) { l.asked = true; l.point = c.f.GetClosestPointOn(l.centre.X, l.centre.Y, l.centre.Z) as double[]; }
            return l.point == null || l.point.Length < 3 ? null : l.point;
        }

        // The state the helpers above share by ref.
        private struct EmitState
        {
            public SurfaceMapper mapper;
            public List<(IList<Vec3>, bool)> lines;
        }
        private struct Scratch
        {
            public Body2 target;
            public List<(double[] Box, double Area)> boxes;
            public SurfaceMapper mapper;
            public bool solid;
            public double volume0, volumeBefore, volumeSeen;
            public int faults0;
        }
        private struct Confirm
        {
            public Face2 f;
        }
        private struct LineConfirm
        {
            public bool asked;
            public double[] point;
            public Vec3 centre;
        }
    }
}
