/*
 * Reports a body's check faults, holds one pre-taken copy of a body, summarises web face IDs, and
 * builds tool bodies for loops drawn on faces. TakeBaseFirst stores a copy together with the body
 * it came from, and BaseOf hands that copy out once for the same body; otherwise it makes a new
 * copy. DropBaseFirst and every TakeBaseFirst call clear that shared pair. Prism smooths and
 * orients the loop, picks a frame, and maps the loop onto the faces. It then checks curvature,
 * flattens the loop, optionally splits it into sides, and tries up to four tool builds, counting
 * which one worked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class Generator
    {
        /// <summary>The body's fault entities, up to eight, each with its
        /// kind, error code and where it lies (in millimetres).</summary>
        internal static string FaultsAt(Body2 body)
        {
            // Any exception while reading the faults turns into a message instead of escaping, so
            // callers always get a string.
            try {
            var f = body.Check3;
            int fn = f != null ? f.Count : 0;
            var parts = new List<string>();
            // Only the first eight entities are described, but the total count fn still heads the
            // result.
            for (int i = 0; f != null && i < Math.Min(8, fn); i++)
            {
                var e = f.get_Entity2(i);
                // Faces give their own box. Edges get one spanned by their two end vertices.
                // Vertices and other entities get no box and no position text.
                double[] box = (double[])(e as Face2)?.GetBox();
                if (box == null && e is Edge e2)
                {
                    var a = (e2.GetStartVertex() as Vertex)?.GetPoint() as double[];
                    var b = (e2.GetEndVertex() as Vertex)?.GetPoint() as double[];
                    if (a != null && b != null)
                        box = new double[] { Math.Min(a[0], b[0]), Math.Min(a[1], b[1]),
                            Math.Min(a[2], b[2]), Math.Max(a[0], b[0]), Math.Max(a[1], b[1]),
                            Math.Max(a[2], b[2]) };
                }
                // Coordinates arrive in metres and are shown in millimetres as the box centre and
                // size. For example, box (0,0,0)-(0.002,0.001,0) reads "at (1, 0.5, 0), 2 × 1 ×
                // 0".
                string at = box == null ? "" : string.Format(" at ({0:0.##}, {1:0.##}, {2:0.##}), {3:0.###} × {4:0.###} × {5:0.###}",
                    (box[0] + box[3]) / 2 * 1000, (box[1] + box[4]) / 2 * 1000, (box[2] + box[5]) / 2 * 1000,
                    (box[3] - box[0]) * 1000, (box[4] - box[1]) * 1000, (box[5] - box[2]) * 1000);
                parts.Add($"{(e is Face2 ? "face" : e is Edge ? "edge" : e is Vertex ? "vertex" : "entity")} code {f.get_ErrorCode(i)}{at}");
            }
            return fn + " fault(s): " + string.Join("; ", parts);
            } catch (Exception ex) { return "faults not read (" + ex.Message + ")"; }
        }

        /// <summary>BaseFirst: a throwaway unit box through the modeler
        /// first, then a fresh copy of the target kept for BaseOf.</summary>
        internal static void TakeBaseFirst(SldWorks app, Body2 edit)
        {
            // Clearing first means a skipped or failed call never leaves a copy that belongs to an
            // earlier body.
            _firstBase = null; _firstBaseOf = null;
            if (!BaseFirst || edit == null) return;
            try
            {
                var modeler = (Modeler)app.GetModeler();
                // The box body and its copy are only run through the modeler and discarded. Any
                // failure there is ignored and does not stop the real copy below.
                var dead = (Body2)((IModeler)modeler).CreateBodyFromBox3(
                    new double[] { 0, 0, 0, 0, 0, 1, 0.001, 0.001, 0.001 });
                GC.KeepAlive(((IBody2)dead)?.Copy2(false));
            }
            catch (Exception) { }
            _firstBaseOf = edit;
            // The copy is taken without keeping IDs. BaseOf returns it as is, ignoring
            // DevBaseKeepsIds.
            _firstBase = (Body2)edit.Copy2(false);
        }
        /// <summary>
        /// Matches by reference, so a copy taken for one body is never handed out for another.
        /// </summary>
        internal static bool HasBaseFirst(Body2 target)
            => _firstBase != null && _firstBaseOf == target;
        /// <summary>Forgets the copy taken by TakeBaseFirst.</summary>
        internal static void DropBaseFirst() { _firstBase = null; _firstBaseOf = null; }
        internal static Body2 BaseOf(Body2 target)
        {
            // The stored copy is given out once and then forgotten; later calls make fresh copies.
            if (HasBaseFirst(target))
            {
                var b = _firstBase; _firstBase = null; _firstBaseOf = null;
                return b;
            }
            return (Body2)target.Copy2(DevBaseKeepsIds);
        }

        private static string WebIds(IEnumerable<Body2> webs)
        {
            var all = new List<int>(); int faces = 0;
            // Counts every face of every web and keeps the IDs that are not 0, listing at most
            // twelve followed by an ellipsis.
            foreach (var wb in webs) foreach (var f in (object[])wb.GetFaces())
            { faces++; int id = ((Face2)f).GetFaceId(); if (id != 0) all.Add(id); }
            return string.Format("{0} faces, {1} with a face ID", faces, all.Count) +
                (all.Count > 0 ? " (" + string.Join(", ", all.Take(12)) + (all.Count > 12 ? ", …" : "") + ")" : "");
        }

        /// <summary>A tool body for the loop on the faces at the given
        /// depth; null, with the reason, when none can be made.</summary>
        private static Body2 Prism(Modeler modeler, MathUtility math, SurfaceMapper mapper, Vec2[] loop, double depth,
            SurfaceFrame? use, out SurfaceFrame? frame, out bool tooCurved, out string why)
        {
            why = null;
            tooCurved = false;
            var traceLoop = loop;
            // The smoothed loop drives the frame and the mapping, while the unsmoothed traceLoop
            // feeds the side fit below. Both must therefore share one orientation.
            loop = Smooth(loop, true);
            // Normalize orientation to CCW
            double area = 0;
            // The shoelace sum is twice the signed area, positive for counter-clockwise loops; its
            // magnitude is reused below for tol.
            for (int i = 0; i < loop.Length; i++) {
                var a = loop[i]; var b = loop[(i + 1) % loop.Length];
                area += a.X * b.Y - b.X * a.Y;
            }
            if (area < 0) {
                loop = loop.Reverse().ToArray();
                traceLoop = traceLoop.Reverse().ToArray();
            }

            // A given frame wins. Otherwise the frame is taken at the loop's mean point, or at its
            // first point when the mean maps off the faces.
            frame = use ?? mapper.Frame(new Vec2(loop.Average(p => p.X), loop.Average(p => p.Y))) ?? mapper.Frame(loop[0]);
            if (frame == null) { why = "its middle is off the faces"; return null; }
            var o = frame.Value.Origin;
            var n = frame.Value.Normal;
            var x = frame.Value.X;

            int count = loop.Length;
            var through = new Vec3[count];
            for (int i = 0; i < count; i++) {
                var p = mapper.Map(loop[i]);
                if (p == null) { why = "it leaves the faces"; return null; }
                through[i] = p.Value;
            }

            if (use == null)
            {
                // Only a frame found here is checked; a frame passed in through use is trusted as
                // is.
                double maxTurn = ParallelTurnLimit(depth);
                double cosLimit = Math.Cos(maxTurn * Math.PI / 180);
                bool corner = false;
                var avgSample = n;
                // Samples about twelve normals around the loop. With 30 points the step is 2,
                // giving 15 samples. A sample turned further than maxTurn from the frame normal
                // marks a corner.
                for (int i = 0; i < count; i += Math.Max(1, count / 12))
                {
                    var sample = mapper.Frame(loop[i]);
                    if (sample != null)
                    {
                        avgSample += sample.Value.Normal;
                        if (sample.Value.Normal.Dot(n) < cosLimit) corner = true;
                    }
                }
                if (corner)
                {
                    var centroid = new Vec3(0, 0, 0);
                    foreach (var p in through) centroid += p;
                    centroid *= (1.0 / count);

                    // Summing cross products of centroid-to-point vectors gives a normal for the
                    // mapped ring. It is flipped toward the summed sample normals.
                    var ringN = new Vec3(0, 0, 0);
                    for (int i = 0; i < count; i++)
                        ringN += (through[i] - centroid).Cross(through[(i + 1) % count] - centroid);

                    double ringTurn = double.MaxValue;
                    if (ringN.Length > 1e-14)
                    {
                        var ringNorm = ringN.Normalized();
                        if (ringNorm.Dot(avgSample) < 0) ringNorm = -ringNorm;
                        double cellC = (o - centroid).Dot(ringNorm);
                        ringTurn = 0;
                        for (int i = 0; i < count; i++)
                        {
                            double cellH = (through[i] - centroid).Dot(ringNorm);
                            double cellOff = (through[i] - centroid - ringNorm * cellH).Length;
                            if (cellOff > 1e-9)
                                ringTurn = Math.Max(ringTurn, 2 * Math.Atan2(Math.Abs(cellC - cellH), cellOff) * 180 / Math.PI);
                        }
                        // Within the limit, the ring normal replaces the frame normal. X is
                        // projected onto the new plane, with a fixed axis used when X is almost
                        // parallel to the normal.
                        if (ringTurn <= maxTurn)
                        {
                            n = ringNorm;
                            var rx = x - n * x.Dot(n);
                            if (rx.Length < 1e-6)
                                rx = (Math.Abs(n.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0)).Cross(n);
                            x = rx.Normalized();
                            frame = new SurfaceFrame { Origin = o, Normal = n, X = x };
                        }
                    }
                    // A degenerate ring keeps ringTurn at MaxValue, so it is also rejected as too
                    // curved.
                    if (ringTurn > maxTurn)
                    {
                        tooCurved = true;
                        why = "it spans too much of the faces' curvature";
                        return null;
                    }
                }
            }

            // The loop flattened onto the frame's plane, and its steepest
            // lean off that plane.
            var on = new Vec3[count];
            double lean = 0;
            for (int i = 0; i < count; i++)
            {
                // h is the height above the frame plane through the origin. The largest height,
                // lean, later lengthens the tool's reach.
                double h = (through[i] - o).Dot(n);
                lean = Math.Max(lean, Math.Abs(h));
                on[i] = through[i] - n * h;
            }
            // The smoothed pieces of the traced loop, each mapped onto the
            // faces and flattened onto the frame's plane.
            List<(Vec3[] pts, bool straight)> sides = null;
            int oneDiag = -1;
            if (PrismSides != 0)
            {
                var pieces = Relief2D.SmoothPieces(traceLoop);
                // oneDiag records why the plain build is used: 0 means under two pieces, 1 means
                // pieces left the faces or collapsed, 2 means the sided builds failed.
                if (pieces.Count < 2) oneDiag = 0;   // the fit flattened the corners
                if (pieces.Count >= 2)
                {
                    sides = new List<(Vec3[], bool)>();
                    foreach (var (pts, straight) in pieces)
                    {
                        var world = new Vec3[pts.Length];
                        bool lost = false;
                        for (int k = 0; k < pts.Length && !lost; k++)
                        {
                            var p3 = mapper.Map(pts[k]);
                            if (p3 == null) { lost = true; break; }
                            // Each side point is mapped onto the faces and then dropped onto the
                            // frame plane, so sides lie in the same plane as on.
                            world[k] = p3.Value - n * (p3.Value - o).Dot(n);
                        }
                        if (lost) { sides = null; oneDiag = 1; break; }
                        sides.Add((world, straight));
                    }
                    // While more than two sides remain, a straight side whose ends are closer than
                    // 2e-5 is removed. Its neighbours meet at its midpoint, and i is not advanced
                    // so the side that moves into place is checked too.
                    for (int i = 0; sides != null && i < sides.Count && sides.Count > 2; )
                    {
                        var (pts, straight) = sides[i];
                        if (!straight || (pts[pts.Length - 1] - pts[0]).Length >= 2e-5) { i++; continue; }
                        var joint = (pts[0] + pts[pts.Length - 1]) * 0.5;
                        var prev = sides[(i - 1 + sides.Count) % sides.Count].pts;
                        var next = sides[(i + 1) % sides.Count].pts;
                        prev[prev.Length - 1] = joint;
                        next[0] = joint;
                        sides.RemoveAt(i);
                    }
                    // Sides are abandoned if fewer than two remain or a too-short straight one is
                    // still left.
                    if (sides != null &&
                        (sides.Count < 2 || sides.Any(s => s.straight && (s.pts[s.pts.Length - 1] - s.pts[0]).Length < 2e-5)))
                    { sides = null; oneDiag = 1; }
                }
            }

            // The tool reaches past depth by the loop's lean plus a small margin.
            double reach = depth + lean + 3e-4;
            // Half the shoelace sum is the loop's area; tol is that area times 1e-6. A loop with
            // sum 2e-4 gives tol 1e-10.
            double tol = Math.Abs(area) / 2 * 1e-6;
            double expect = tol * 2 * reach;
            // tryAt numbers the attempts: 0 and 1 are the sided builds, 2 and 3 the plain builds,
            // and 4 counts total failure.
            int tryAt = sides != null ? 0 : 2;
            var body = specs(true, sides != null);
            if (body == null) { tryAt++; body = specs(false, sides != null); }
            // If both sided builds fail, the two plain builds are tried, with oneDiag set to 2.
            if (body == null && sides != null)
            {
                tryAt = 2; oneDiag = 2; body = specs(true, false);
                if (body == null) { tryAt = 3; body = specs(false, false); }
            }
            if (body == null) { why = "SOLIDWORKS could not make a sound tool of it"; PrismPaths[4]++; return null; }
            PrismPaths[tryAt]++;
            // PrismOneCurve is counted only for plain builds whose reason was set above; a plain
            // build with PrismSides at 0 leaves oneDiag at -1 and is not counted.
            if (tryAt >= 2 && oneDiag >= 0) PrismOneCurve[oneDiag]++;
            return body;
        }
    }
}
