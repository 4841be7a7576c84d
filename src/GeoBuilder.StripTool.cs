/*
 * Builds a cutting tool around sampled grids and cuts a copy of the selected faces with it into
 * strip pieces, and also holds small box, cell and key helpers. StripOfFaces runs in a fixed
 * order: patches on both sides of each net, rim walls between them, sewing at a ladder of
 * tolerances, copying and labelling the faces, cutting, and dropping slivers. Each phase reads its
 * own stopwatch lap, and the timings go into the note. The static settings below tune these steps
 * and are shared by every call. CellPointAbove and CellShift lift bilinear cell points onto a line
 * along the surface's lift direction, falling back to the flat point whenever that fails.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        /// <summary>
        /// The border strip: each net's grid turned into patches on both sides of the faces, with
        /// walls along the rim, sewn into solids and cut out of a copy of the faces.
        /// Refused (null; the note carries the reason) when a patch is refused, the tool does not
        /// sew into solids, the faces cannot be copied or the cut fails.
        /// </summary>
        private static List<Body2> StripOfFaces(Modeler modeler, IList<Face2> faces, List<StripNet> nets, FrameCache frames, List<object> keep, bool named, out string note)
        {
            // The finest sample gap anywhere in the grids; gaps of 0.001 or less are not counted.
            double step = double.MaxValue;
            // Each pair of neighbouring samples is measured once, along i and along j. If no gap
            // exceeds 0.001, step stays double.MaxValue and the derived reach clamps to 0.0003.
            foreach (StripNet net in nets)
                for (int i = 0; i < net.NU; i++)
                    for (int j = 0; j < net.NV; j++)
                    {
                        if (i + 1 < net.NU)
                        {
                            double d = (net.Grid[i + 1, j] - net.Grid[i, j]).Length;
                            if (d > 0.001 && d < step) step = d;
                        }
                        if (j + 1 < net.NV)
                        {
                            double d = (net.Grid[i, j + 1] - net.Grid[i, j]).Length;
                            if (d > 0.001 && d < step) step = d;
                        }
                    }
            // The reach past the faces: StripReach when set, else a share of the smallest step, clamped.
            double reach = StripReach > 0 ? StripReach : Math.Max(0.00003, Math.Min(0.0003, StripReachShare * step * 0.001));
            // The stopwatch is restarted after each phase, so each t value covers one phase only.
            Stopwatch strip = Stopwatch.StartNew();
            List<Body2> sheets = new List<Body2>();
            int refused = 0;
            List<string> reasons = new List<string>();
            // The direction each grid point is pushed along comes from ToolDirection. Patches and
            // walls use the same function, so the walls meet the patches' borders.
            Func<Vec2, SurfaceFrame, Vec3> toolDir = ToolDirection(nets, frames);
            foreach (StripNet net in nets)
                foreach (double sign in new[] { reach, -reach })
                {
                    // Row m, column n: x, y, z in that order.
                    double[,,] pts = new double[net.NU, net.NV, 3];
                    bool ok = true;
                    // The inner break leaves only the j loop; the ok test in the i loop then stops
                    // the outer loop.
                    for (int i = 0; i < net.NU && ok; i++)
                        for (int j = 0; j < net.NV; j++)
                        {
                            SurfaceFrame? f = frames.Get(net.Grid[i, j]);
                            if (f == null) { ok = false; break; }
                            Vec3 p = f.Value.Origin + toolDir(net.Grid[i, j], f.Value) * sign;
                            pts[i, j, 0] = p.X; pts[i, j, 1] = p.Y; pts[i, j, 2] = p.Z;
                        }
                    // A copy is kept before EvenSpacing is handed pts, and only when StripDump is
                    // on, so DumpGrid can show both grids.
                    double[,,] before = ok && StripDump ? (double[,,])pts.Clone() : null;
                    if (ok) BsplineFit.EvenSpacing(pts);
                    Body2 patch = ok ? Patch(modeler, pts, keep) : null;
                    // A refused patch adds nothing to sheets. It is counted and recorded, and the
                    // loop goes on, so every refusal is found before the strip is given up.
                    if (patch == null)
                    {
                        refused++;
                        StripRefused?.Add(net);
                        if (before != null) DumpGrid(before, pts, sign);
                        Vec2 mid = net.Grid[net.NU / 2, net.NV / 2];
                        // du and dv are the two sides along i (at the first and last column); da
                        // and db are the two sides along j (at the first and last row).
                        double du = (net.Grid[net.NU - 1, 0] - net.Grid[0, 0]).Length;
                        double dv = (net.Grid[net.NU - 1, net.NV - 1] - net.Grid[0, net.NV - 1]).Length;
                        double da = (net.Grid[0, net.NV - 1] - net.Grid[0, 0]).Length;
                        double db = (net.Grid[net.NU - 1, net.NV - 1] - net.Grid[net.NU - 1, 0]).Length;
                        // Only the first four reasons are written out, while refused counts them
                        // all.
                        if (reasons.Count < 4)
                            reasons.Add($"a net {net.NU}×{net.NV} at ({mid.X:0.##}, {mid.Y:0.##}), sides {du:0.####} / {dv:0.####} × {da:0.####} / {db:0.####} mm{(ok ? "" : ", a point off the faces")}{(net.Facet?.Of != null ? ", a cut piece" : "")}");
                        continue;
                    }
                    sheets.Add(patch);
                }
            // The walls along the tool's rim.
            List<(StripNet, int)> rim = StripRim(nets, frames);
            // Each rim entry pairs a net with one of its sides, and each becomes one wall.
            foreach ((StripNet net, int side) in rim)
            {
                Vec2[] seg = net.Side(side);
                // Row m, column n: x, y, z in that order.
                double[,,] pts = new double[seg.Length, 4, 3];
                bool ok = true;
                for (int i = 0; i < seg.Length && ok; i++)
                {
                    SurfaceFrame? f = frames.Get(seg[i]);
                    if (f == null) { ok = false; break; }
                    for (int k = 0; k < 4; k++)
                    {
                        // k = 0..3 gives factors 1, 1/3, -1/3 and -1, so the wall runs from the
                        // +reach patch to the -reach patch. With reach 0.0003 the offsets are
                        // 0.0003, 0.0001, -0.0001 and -0.0003.
                        Vec3 p = f.Value.Origin + toolDir(seg[i], f.Value) * (reach * (1.0 - 2.0 * k / 3.0));
                        pts[i, k, 0] = p.X; pts[i, k, 1] = p.Y; pts[i, k, 2] = p.Z;
                    }
                }
                if (ok)
                    BsplineFit.EvenSpacing(pts);
                Body2 wall = ok ? Patch(modeler, pts, keep) : null;
                if (wall == null)
                {
                    refused++;
                    StripRefused?.Add(net);
                    double run = 0;
                    // run is the length of the side's polyline, summed point to point.
                    for (int i = 1; i < seg.Length; i++) run += (seg[i] - seg[i - 1]).Length;
                    if (reasons.Count < 4) reasons.Add($"a wall of {seg.Length} points at ({seg[seg.Length / 2].X:0.##}, {seg[seg.Length / 2].Y:0.##}), {run:0.####} mm long{(ok ? "" : ", a point off the faces")}");
                    continue;
                }
                sheets.Add(wall);
            }
            double tGrids = strip.Elapsed.TotalSeconds;
            strip.Restart();
            // A single refused patch or wall gives up the strip before any sewing. sheets.Count +
            // refused is the number of faces attempted.
            if (refused > 0)
            {
                note = $"{refused} of the tool's {sheets.Count + refused} faces refused (±{reach * 1000:0.###} mm, smallest sample step {step:0.###} mm): {string.Join("; ", reasons)})";
                return null;
            }
            // Sew the tool at a ladder of tolerances until every body comes back solid.
            int sewError = 0;
            List<Body2> solids = null;
            string ladder = "";
            // Tolerances are in metres and are tried from tightest to loosest; the first one at
            // which every returned body is solid wins.
            foreach (double tolerance in new[] { 1e-06, 1e-05, 0.0001 })
            {
                object[] sewn = modeler.CreateBodiesFromSheets2(sheets.ToArray(), 0, tolerance, ref sewError) as object[];
                solids = sewn?.Cast<Body2>().ToList();
                // On success, the break keeps solids set. Every failed rung ends by setting solids
                // back to null, so null after the loop means no rung worked.
                if (solids != null && solids.Count > 0 && solids.All(x => ((IBody2)x).GetType() == (int)swBodyType_e.swSolidBody))
                    break;
                int solidCount = solids != null ? solids.Count(x => ((IBody2)x).GetType() == (int)swBodyType_e.swSolidBody) : 0;
                // For diagnosis, the six bodies with the most faces are listed with their boxes in
                // mm. Their free edges are those with exactly one non-null adjacent face, and up
                // to five of those are shown.
                string bodies = string.Join(", ", (solids ?? new List<Body2>()).OrderByDescending(x => x.GetFaceCount()).Take(6).Select(x =>
                {
                    double[] box = (double[])x.GetBodyBox();
                    List<Edge> open = ((object[])x.GetEdges() ?? new object[0]).Cast<Edge>()
                        .Where(e => e.GetTwoAdjacentFaces2() is object[] two && two.Count(o => o != null) == 1)
                        .ToList();
                    string ends = string.Join("; ", open.Take(5).Select(e =>
                    {
                        double[] from = ((Vertex)e.GetStartVertex())?.GetPoint() as double[];
                        double[] to = ((Vertex)e.GetEndVertex())?.GetPoint() as double[];
                        if (from != null && to != null)
                            return $"({from[0] * 1000:0.##}, {from[1] * 1000:0.##}, {from[2] * 1000:0.##}) → ({to[0] * 1000:0.##}, {to[1] * 1000:0.##}, {to[2] * 1000:0.##})";
                        // An edge without a start or end vertex is reported as closed.
                        return "closed";
                    }));
                    return $"{x.GetFaceCount()} faces x {box[0] * 1000:0.#}..{box[3] * 1000:0.#} y {box[1] * 1000:0.#}..{box[4] * 1000:0.#} z {box[2] * 1000:0.#}..{box[5] * 1000:0.#}, {open.Count} free edge(s): {ends}";
                }));
                ladder += $" [at {tolerance:0e0} m: error {sewError}, {solids?.Count ?? 0} bodies, {solidCount} solid: " + bodies + "]";
                solids = null;
            }
            double tSewn = strip.Elapsed.TotalSeconds;
            strip.Restart();
            if (solids == null)
            {
                note = $"the tool ({sheets.Count} faces, {rim.Count} rim sides) did not sew into solids:{ladder}";
                return null;
            }
            // The ladder text is non-empty here only when the first tolerance failed and a later
            // one succeeded.
            if (ladder.Length > 0)
                Log.Info("Geo", "border strip: the tool sewn at a looser tolerance -" + ladder);
            // The Check2 results are summed for the summary only; they never refuse the tool.
            int toolFaults = solids.Sum(b => b.Check2());
            int toolSolids = solids.Count;
            double tChecked = strip.Elapsed.TotalSeconds;
            strip.Restart();
            // The cut works on a sheet copy of the faces, so the faces passed in are not
            // themselves cut.
            Body2 copy = modeler.CreateSheetFromFaces(faces.ToArray());
            if (copy == null)
            {
                note = "SOLIDWORKS could not copy the faces";
                return null;
            }
            // An area matches when it is within 0.1% of the copy's area (for example, ±0.000002 on
            // 0.002). Among those matches, the smallest summed difference of the six box values
            // wins. taken stops two copies from getting the same label, and a face with no match
            // keeps no label. The label is StripLabel plus the index of the original in faces.
            if (named)
            {
                // Label each copied face after the original of the same area and the nearest box.
                List<(double, double[])> originals = faces.Select(f => (f.GetArea(), (double[])f.GetBox())).ToList();
                HashSet<int> taken = new HashSet<int>();
                foreach (Face2 face in (object[])copy.GetFaces() ?? new object[0])
                {
                    double area = face.GetArea();
                    double[] box = (double[])face.GetBox();
                    int best = -1;
                    double bestGap = double.MaxValue;
                    for (int idx = 0; idx < originals.Count; idx++)
                    {
                        if (taken.Contains(idx) || Math.Abs(originals[idx].Item1 - area) > 0.001 * Math.Max(area, 1e-12)) continue;
                        double gap = 0;
                        for (int k = 0; k < 6; k++) gap += Math.Abs(originals[idx].Item2[k] - box[k]);
                        if (gap < bestGap) { bestGap = gap; best = idx; }
                    }
                    if (best >= 0)
                    {
                        taken.Add(best);
                        face.SetFaceId(StripLabel + best);
                    }
                }
            }
            double tCopied = strip.Elapsed.TotalSeconds;
            strip.Restart();
            List<Body2> pieces = new List<Body2> { copy };
            string how = "";
            // One combined cut is tried only when there is more than one solid tool and
            // StripOneBoolean is set. Copies are passed so that copy and solids stay whole for the
            // one-by-one fallback.
            if (solids.Count > 1 && StripOneBoolean)
            {
                object result = null;
                int boolError = 0;
                try
                {
                    result = ((Body2)copy.Copy2(false)).MatchedBoolean4((int)swBodyOperationType_e.SWBODYCUT, solids.Select(b => (Body2)b.Copy2(false)).ToArray(), 0, null, null, 0.0, ref boolError);
                }
                catch (Exception ex)
                {
                    how = " (in one boolean: " + ex.Message + " - one by one)";
                }
                List<Body2> cut = (result as object[])?.OfType<Body2>().ToList();
                if (cut != null && cut.Count > 0)
                {
                    // Emptying solids skips the one-by-one loop below, since the single boolean
                    // already used every tool.
                    pieces = cut;
                    solids = new List<Body2>();
                    how = " (one boolean)";
                }
                else if (how.Length == 0)
                    how = $" (in one boolean: nothing came back, error {boolError} - one by one)";
            }
            // Each tool cuts every current piece, and the pieces it leaves are what the next tool
            // cuts, so the result does not depend on which tool cut a piece first.
            foreach (Body2 tool in solids)
            {
                List<Body2> next = new List<Body2>();
                foreach (Body2 piece in pieces)
                {
                    object[] parts = ((Body2)piece.Copy2(false)).Operations2((int)swBodyOperationType_e.SWBODYCUT, (Body2)tool.Copy2(false), out int cutError) as object[];
                    if (parts == null)
                    {
                        // A null result with error 0 drops that piece and goes on; any other error
                        // gives up the whole strip.
                        if (cutError == 0) continue;
                        note = $"the cut failed (error {cutError})";
                        return null;
                    }
                    next.AddRange(parts.Cast<Body2>());
                }
                pieces = next;
            }
            // Drop slivers along the edge, unless nothing else would be left.
            int slivers = 0;
            // A piece is a sliver when its total face area is below 0.00015 times its box
            // diagonal; a 0.01 diagonal, for example, gives a limit of 0.0000015. Single pieces
            // are never tested. If every piece would be dropped, all are kept and the count is
            // reset so the note does not mention slivers.
            if (pieces.Count > 1)
            {
                List<Body2> kept = new List<Body2>();
                foreach (Body2 piece in pieces)
                {
                    double area = ((object[])piece.GetFaces()).Cast<Face2>().Sum(f => f.GetArea());
                    double[] box = (double[])piece.GetBodyBox();
                    double diagonal = Math.Sqrt(Math.Pow(box[3] - box[0], 2) + Math.Pow(box[4] - box[1], 2) + Math.Pow(box[5] - box[2], 2));
                    if (area < 0.00015 * diagonal) slivers++;
                    else kept.Add(piece);
                }
                if (kept.Count > 0) pieces = kept;
                else slivers = 0;
            }
            double tCut = strip.Elapsed.TotalSeconds;
            strip.Restart();
            // The last lap, from here to the note, is reported as the strip check time.
            int faults = pieces.Sum(b => b.Check2());
            string dropped = slivers > 0 ? $"{slivers} sliver(s) along the edge dropped; " : "";
            string summary = $"{rim.Count} rim sides, a tool of {sheets.Count} faces ±{reach * 1000:0.###} mm (smallest sample step {step:0.###} mm) in {toolSolids} solid(s){how} ({toolFaults} fault(s)) -> {pieces.Count} piece(s) of {pieces.Sum(b => b.GetFaceCount())} face(s), {faults} fault(s); ";
            note = dropped + summary + string.Format("tool faces {0:0.00} s, sewn {1:0.00} s, checked {2:0.00} s, faces copied {3:0.00} s, cut {4:0.00} s, strip checked {5:0.00} s",
                tGrids, tSewn, tChecked, tCopied, tCut, strip.Elapsed.TotalSeconds);
            return pieces;
        }

        public static bool TrimCut = true;
        internal static double NudgeBudget = 60.0;
        internal static double CompareBudget = 150.0;
        internal static bool CompareWithBooleans = true;
        internal static double LowWallOnEdge = 8e-05;
        internal static bool StripBand = true;
        internal static bool EdgeToolsTogether = true;
        internal static int EdgeChunk = 12;
        internal static bool EdgeOneBoolean = true;
        private static readonly List<(ulong, int, int, PlanarCells.Result)> FlatCells = new List<(ulong, int, int, PlanarCells.Result)>();
        internal static readonly double[] PatchTimes = new double[3];
        internal static readonly List<double> PatchPerThousand = new List<double>();
        internal static readonly int[] SketchTrimStats = new int[3];
        internal static bool SketchHermite = true;
        /// <summary>
        /// Zero lets StripOfFaces derive the reach from the smallest sample step; any positive
        /// value is used directly.
        /// </summary>
        internal static double StripReach = 0.0;
        internal static double StripReachShare = 0.2;
        internal static bool StripOneBoolean = true;
        internal static double StripOffEdge = 0.15;
        internal static bool StripUnpushedToo = true;
        internal static bool SplitSignWalls = false;
        internal static bool FlatCutAbove = false;
        internal static bool LeaveRefusedCellsOut = true;
        internal static bool SnapSoftEdges = true;
        internal static double KnifeReach = 0.003;
        internal static bool JunctionStep = true;
        internal static bool EdgeSewn = true;
        internal static bool StripImprint = true;

        /// <summary>
        /// Reads entry 3 of the mass property array, requested with a density of 1.0.
        /// </summary>
        internal static double Vol(Body2 b)
        {
            return ((double[])b.GetMassProperties(1.0))[3];
        }

        /// <summary>
        /// Box values are in metres, and the mid point in mm is (min + max) / 2 × 1000, hence ×
        /// 500; a box from 0.01 to 0.03 gives 20 mm.
        /// </summary>
        internal static string BodyText(Body2 b)
        {
            double[] box = (double[])b.GetBodyBox();
            return $"on the model at ({(box[0] + box[3]) * 500:0.#}, {(box[1] + box[4]) * 500:0.#}, {(box[2] + box[5]) * 500:0.#}) mm";
        }

        /// <summary>
        /// Fills the same row, column, x/y/z layout that StripOfFaces hands to Patch.
        /// </summary>
        internal static double[,,] PointGrid(int nu, int nv, Func<int, int, Vec3> at)
        {
            double[,,] pts = new double[nu, nv, 3];
            for (int i = 0; i < nu; i++)
                for (int j = 0; j < nv; j++)
                {
                    Vec3 p = at(i, j);
                    pts[i, j, 0] = p.X; pts[i, j, 1] = p.Y; pts[i, j, 2] = p.Z;
                }
            return pts;
        }

        internal static int EdgeTotal(List<Body2> bs)
        {
            return bs.Sum(b => b.GetEdgeCount());
        }

        /// <summary>
        /// Blends the four corners bilinearly, with corner 0 at (0,0), 1 at (1,0), 2 at (1,1) and 3
        /// at (0,1); at (0.5, 0.5) the result is the average of the four.
        /// </summary>
        private static Vec3 CellPoint(double u, double v, ref CellCorners cell)
        {
            return cell.corner[0] * ((1 - u) * (1 - v)) + cell.corner[1] * (u * (1 - v)) + cell.corner[2] * (u * v) + cell.corner[3] * ((1 - u) * v);
        }

        /// <summary>
        /// Returns the flat cell point unchanged unless FlatCutAbove is on, the point lies inside
        /// the cell and a surface frame exists at the warped design point. The lift is Tile.Lift
        /// when set, else the frame's normal.
        /// </summary>
        private static Vec3 CellPointAbove(Vec2 st, Vec2 design, ref CutFrames cut, ref CellCorners cell)
        {
            Vec3 flat = CellPoint(st.X, st.Y, ref cell);
            if (!FlatCutAbove) return flat;
            // Points within 1e-9 of the cell's border are returned unmoved.
            if (st.X < 1e-09 || st.X > 0.999999999 || st.Y < 1e-09 || st.Y > 0.999999999) return flat;
            SurfaceFrame? frame = cut.frames.Get(cut.layout.Warp(design));
            if (frame == null) return flat;
            Vec3 origin = frame.Value.Origin;
            Vec3 lift = cut.f.Tile.Lift ?? frame.Value.Normal;
            // Newton steps for the cell point that lies on the lift line through the surface point.
            double s = st.X, t = st.Y, h = (flat - origin).Dot(lift);
            bool converged = false;
            for (int n = 0; n < 20; n++)
            {
                Vec3 miss = CellPoint(s, t, ref cell) - origin - lift * h;
                if (miss.Length < 1e-12) { converged = true; break; }
                // du and dv are the partial derivatives of the bilinear cell, and together with
                // -lift they form the Jacobian columns; each step solves for ds, dt and dh by
                // Cramer's rule.
                Vec3 du = (cell.corner[1] - cell.corner[0]) * (1 - t) + (cell.corner[2] - cell.corner[3]) * t;
                Vec3 dv = (cell.corner[3] - cell.corner[0]) * (1 - s) + (cell.corner[2] - cell.corner[1]) * s;
                double det = du.Dot(dv.Cross(lift * -1.0));
                if (Math.Abs(det) < 1e-30) break;
                Vec3 rhs = miss * -1.0;
                double ds = rhs.Dot(dv.Cross(lift * -1.0)) / det;
                double dt = du.Dot(rhs.Cross(lift * -1.0)) / det;
                double dh = du.Dot(dv.Cross(rhs)) / det;
                s += ds;
                t += dt;
                h += dh;
                // The search gives up when the determinant is nearly zero or when s or t drifts
                // beyond ±4.
                if (Math.Abs(s) > 4 || Math.Abs(t) > 4) break;
            }
            if (!converged) return flat;
            Vec3 shift = CellPoint(s, t, ref cell) - flat;
            // A solution that moves the point more than 0.001 from the flat point is rejected in
            // favour of flat.
            if (shift.Length > 0.001) return flat;
            return flat + shift;
        }

        /// <summary>
        /// Gives the offset CellPointAbove adds at the sub-cell point; it is zero whenever
        /// CellPointAbove falls back to the flat point.
        /// </summary>
        private static Vec3 CellShift(double sa, double tb, ref CutFrames cut, ref CellCorners cell)
        {
            Vec2 st = cut.f.Sub(sa, tb);
            return CellPointAbove(st, cut.f.At(sa, tb), ref cut, ref cell) - CellPoint(st.X, st.Y, ref cell);
        }

        /// <summary>
        /// Boxes hold min x, y, z and then max x, y, z, so axis 0..2 pairs with axis + 3.
        /// </summary>
        internal static double BoxCenter(double[] box, int axis)
        {
            return (box[axis] + box[axis + 3]) / 2;
        }

        internal static double BoxDiagonal(double[] box)
        {
            return Math.Sqrt(Math.Pow(box[3] - box[0], 2) + Math.Pow(box[4] - box[1], 2) + Math.Pow(box[5] - box[2], 2));
        }

        /// <summary>
        /// Each inner bound may overrun the outer one by up to 2e-05.
        /// </summary>
        internal static bool BoxWithin(double[] outer, double[] inner)
        {
            return inner[0] >= outer[0] - 2e-05 && inner[1] >= outer[1] - 2e-05 && inner[2] >= outer[2] - 2e-05
                && inner[3] <= outer[3] + 2e-05 && inner[4] <= outer[4] + 2e-05 && inner[5] <= outer[5] + 2e-05;
        }

        /// <summary>
        /// Coordinates are rounded to steps of 1e-7, so near-equal points share a key; an X of
        /// 0.12345678 becomes 1234568.
        /// </summary>
        private static void AddDesignKey(double u, double v, ref KeyPiece piece, ref KeySet keys)
        {
            Vec2 at = piece.p.At(u, v);
            keys.@set.Add(((long)Math.Round(at.X * 1e+07), (long)Math.Round(at.Y * 1e+07)));
        }

        // What the cell helpers above read: the four cell corners, the cut's frames, layout and
        // facet, the piece a design key is taken on and the set the keys go into.
        private struct CellCorners { public Vec3[] corner; }
        private struct CutFrames { public FrameCache frames; public GeoLayout layout; public GeoFacet f; }
        private struct KeyPiece { public GeoFacet p; }
        private struct KeySet { public HashSet<(long, long)> set; }
    }
}
