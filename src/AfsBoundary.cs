/*
 * Builds the boundary of a fill from a selection of model edges and sketch curves. Read expands
 * reference curves and joins the pieces into runs, then accepts one closed run, two closed runs
 * forming a ring, or up to MaxRuns open runs closed by straight free sides between them. Each side
 * is resampled at 0.5 mm in metres, and where it has a reference face its samples are pulled onto
 * that face's NURBS to get the tangent, the inward direction and the curvature terms L, M and N.
 * Planar sketch sides and mirrored sides take their directions from their sketch plane afterwards,
 * and edge sides next to a free side can take an end direction from the face's adjacent edge. The
 * thread-static flags set by Read steer Tangent and ExactCurve for one read, and the NURBS of each
 * reference face is cached in the loop's Surfaces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Reads the selected edges and sketch curves around a hole into an ordered boundary loop for the fill.
    /// </summary>
    internal static class AfsBoundary
    {
        /// <summary>
        /// Tolerance in metres (0.01 mm) for the worst distance of a sketch curve's samples from a
        /// face before that face is accepted as its reference.
        /// </summary>
        public const double OnFaceTolM = 1e-5;
        /// <summary>
        /// Resampling step in metres (0.5 mm); side spans and free sides are sampled at this
        /// spacing.
        /// </summary>
        internal const double SampleStepM = 0.5e-3;

        /// <summary>
        /// When set, Span first drops input points lying within about one sample step of the last
        /// kept point, then resamples with a step 5% longer; it is a process-wide static, not
        /// scoped to one read.
        /// </summary>
        public static bool ThinSamples;

        /// <summary>
        /// Join tolerance of 0.001 mm; the same value 1e-3 also serves throughout as the
        /// millimetre-to-metre factor, and in OntoSurface as a fraction of the surface domain.
        /// </summary>
        private const double JoinTolMm = 1e-3;

        /// <summary>AFS never bridges an unselected hole: open ends closer than this are reported as an open loop, instead of sketching a free side 0.1 mm long.</summary>
        public const double FreeSideMinMm = 0.5;

        /// <summary>An AFS feature carries at most eight boundaries; an open selection arriving in more runs is reported instead of sent.</summary>
        public const int MaxRuns = 8;

        /// <summary>
        /// End tangents of an open side forced to the chord.
        /// </summary>
        [ThreadStatic] private static bool _chordEnds;

        /// <summary>
        /// Sketch curves are re-evaluated on their exact curve, and planar sketch sides take their directions from their plane.
        /// </summary>
        [ThreadStatic] private static bool _planeTangent;

        /// <summary>
        /// Reads the selection with every side at one setting.
        /// </summary>
        public static Loop Read(
            IEnumerable<object> selected, AfsContinuity continuity,
            Func<PathBodies.Item, Face2> faceFor = null)
        {
            // Every side index gets a fresh setting that carries only this continuity; all other
            // options stay at their defaults.
            return Read(selected, _ => new AfsSegmentSetting { Continuity = continuity }, faceFor);
        }

        /// <summary>
        /// Reads the sketch and edge selection into one ordered closed loop: each run joined end to end, and where the runs are open, one free side between
        /// each run's end and the next run's start; two closed runs give the ring between them.
        /// </summary>
        public static Loop Read(
            IEnumerable<object> selected, Func<int, AfsSegmentSetting> settingFor,
            Func<PathBodies.Item, Face2> faceFor = null,
            double freeEdgeTension = -1, AfsLegs legs = null,
            bool chordEnds = false, bool planeTangent = false)
        {
            // The thread-static flags are saved here and restored in finally, so a nested or
            // failing read leaves the previous values in place, and other threads never see them.
            bool prevChordEnds = _chordEnds, prevPlaneTangent = _planeTangent;
            _chordEnds = chordEnds; _planeTangent = planeTangent;
            try { return ReadCore(selected, settingFor, faceFor, freeEdgeTension, legs); }
            finally { _chordEnds = prevChordEnds; _planeTangent = prevPlaneTangent; }
        }

        /// <summary>
        /// Replaces a sketch curve's polyline by points evaluated on its exact curve, in millimetres, through the sketch's transform for a 2D sketch.
        /// Lines, arcs and ellipses keep their polyline.
        /// </summary>
        internal static void ExactCurve(PathBodies.Item item)
        {
            try
            {
                SketchSegment ss = item?.Segment;
                // Only sketch curves with no model edge and at least three polyline points are
                // re-evaluated.
                if (ss == null || item.Edge != null || item.Piece?.Points == null || item.Piece.Points.Length < 3)
                {
                    return;
                }

                if ((swSketchSegments_e)((ISketchSegment)ss).GetType() is swSketchSegments_e.swSketchLINE or swSketchSegments_e.swSketchARC
                    or swSketchSegments_e.swSketchELLIPSE)
                {
                    return;
                }

                Curve curve = ((ISketchSegment)ss).GetCurve() as Curve;
                Sketch sketch;
                if (curve == null || ((sketch = ((ISketchSegment)ss).GetSketch()) == null))
                {
                    return;
                }

                // GetEndParams gives the parameter range sampled below; the closed and periodic
                // flags are not used.
                double t0, t1; bool closed, periodic;
                ((ICurve)curve).GetEndParams(out t0, out t1, out closed, out periodic);

                double[] xf = null;
                if (!((ISketch)sketch).Is3D())
                {
                    // For a 2D sketch, the inverse of the model-to-sketch transform maps sketch
                    // coordinates to model coordinates; a 3D sketch's curve is already in model
                    // space.
                    xf = (double[])((MathTransform)((IMathTransform)((ISketch)sketch).ModelToSketchTransform).Inverse()).ArrayData;
                }
                // Element 12 of the array is used as the transform's scale, with zero read as 1.
                double s = xf == null || xf[12] == 0d ? 1d : xf[12];

                Vec3[] pts = item.Piece.Points;
                double lenMm = 0; for (int i = 1; i < pts.Length; i++) lenMm += (pts[i] - pts[i - 1]).Length;
                // One sample per 0.25 mm of polyline, kept between 16 and 8000: a 30 mm curve
                // gives ceil(30 / 0.25) = 120 intervals, while a 2 mm curve is raised to 16.
                int n = Math.Max(16, Math.Min(8000, (int)Math.Ceiling(lenMm / 0.25)));

                var ev = new List<Vec3>(n + 1);
                var sw = Stopwatch.StartNew();
                for (int i = 0; i <= n; i++)
                {
                    // Parameters are spaced evenly in curve parameter, not by arc length; a
                    // missing point aborts, and the polyline stays.
                    double[] p = ((ICurve)curve).Evaluate2(t0 + (t1 - t0) * i / n, 0) as double[];
                    if (p == null || p.Length < 3)
                    {
                        return;
                    }

                    // API values are in metres and are scaled by 1000 to millimetres; for a 2D
                    // sketch only x and y are used, rotated by the first six elements, scaled,
                    // then translated by elements 9 to 11.
                    ev.Add(xf == null
                        ? new Vec3(p[0], p[1], p[2]) * 1000d
                        : new Vec3(s * (p[0] * xf[0] + p[1] * xf[3]) + xf[9],
                            s * (p[0] * xf[1] + p[1] * xf[4]) + xf[10],
                            s * (p[0] * xf[2] + p[1] * xf[5]) + xf[11]) * 1000d);
                    // A slow evaluation is given up after twenty samples: the polyline stays.
                    if (i == 20 && sw.ElapsedMilliseconds > 150)
                    {
                        return;
                    }
                }

                Vec3 o = pts[0], e = pts[pts.Length - 1];
                // Turned to run the same way as the polyline it replaces.
                if ((ev[0] - e).Length + (ev[n] - o).Length < (ev[0] - o).Length + (ev[n] - e).Length)
                {
                    ev.Reverse();
                }

                // Ends that miss the polyline's ends are not taken; matching ends are snapped onto them exactly.
                if ((ev[0] - o).Length > JoinTolMm || (ev[n] - e).Length > JoinTolMm)
                {
                    return;
                }

                // Snapping makes the new points meet the neighbouring pieces exactly where the old
                // polyline did.
                ev[0] = o; ev[n] = e;
                item.Piece.Points = ev.ToArray();
            }
            catch (Exception)
            {
                // The copy keeps its faceted polyline.
            }
        }

        /// <summary>
        /// Builds the loop in stages: expand and join the selection, decide the run layout and free
        /// sides, make a span for every side, then orient plane and mirrored sides, set corner
        /// directions and reshape free sides. Any rejection returns early with only Error set.
        /// </summary>
        private static Loop ReadCore(
            IEnumerable<object> selected, Func<int, AfsSegmentSetting> settingFor,
            Func<PathBodies.Item, Face2> faceFor, double freeEdgeTension, AfsLegs legs)
        {
            // A referenced curve feature is replaced by its segments, so each segment becomes its
            // own side; anything else passes through unchanged.
            var loop = new Loop();
            var unpacked = new List<object>();
            foreach (object s in selected)
            {
                if ((s as Feature)?.GetSpecificFeature2() is ReferenceCurve curve
                    && curve.GetSegments() is object[] refSegs)
                {
                    unpacked.AddRange(refSegs);
                }
                else
                {
                    unpacked.Add(s);
                }
            }

            List<PathBodies.Item> items = PathBodies.FromSelection(unpacked, true);
            if (items.Count == 0)
            {
                loop.Error = "Select the edges or sketch curves around the hole.";
                return loop;
            }

            // Exact re-evaluation runs only in plane-tangent mode, and before joining, so the runs
            // are built from the refined points.
            if (_planeTangent)
            {
                foreach (PathBodies.Item i in items)
                {
                    ExactCurve(i);
                }
            }

            // Pieces whose ends lie within JoinTolMm are chained into runs; any join error becomes
            // the loop's error, with no sides.
            var pieces = PathLayout.Join(items.Select(i => i.Piece).ToList(), JoinTolMm, false, 5, out string joinErr);
            if (joinErr != null)
            {
                loop.Error = joinErr;
                return loop;
            }

            // The open joins become the free sides between the runs.
            var sides = new List<(PathPiece Piece, bool Rev)>();
            // Each entry records the index in sides after which a free side is inserted, and that
            // free side's two endpoints in millimetres.
            var freeRuns = new List<(int After, Vec3 A, Vec3 B)>();   // mm
            // Index in sides where the second loop of a ring starts; int.MaxValue keeps every side
            // in the first loop.
            int freeLoopFrom = int.MaxValue;
            if (pieces.Count == 1 && pieces[0].Closed)
            {
                // One closed run is the loop as it stands, with no free sides.
                sides.AddRange(pieces[0].Pieces);
            }
            else if (pieces.Count == 2 && pieces.All(c => c.Closed))
            {
                // Two closed runs, no free sides: AFS fills the ring between them.
                // The longer run goes first, the shorter one forms the second loop.
                var ring = pieces.OrderByDescending(c => PolylineLength(c.Points)).ToList();
                sides.AddRange(ring[0].Pieces);
                freeLoopFrom = sides.Count;
                sides.AddRange(ring[1].Pieces);
                loop.Notes.Add("Two loops: the ring between them is filled.");
            }
            else if (pieces.All(c => !c.Closed) && pieces.Count <= AfsBoundary.MaxRuns)
            {
                // Only each open run's two end points are passed on for ordering.
                var runEnds = pieces.Select(c => (A: c.Points[0], B: c.Points[c.Points.Length - 1])).ToList();
                // The free sides go between runs, not inside them.
                List<(int Index, bool Flip)> placed = AfsRuns.Order(runEnds);
                // From three runs up a crossing means two free sides lie through each other's area.
                if (pieces.Count > 2 && AfsRuns.Crossing(runEnds, placed))
                {
                    loop.Error = $"The {pieces.Count} runs cannot be joined into a loop without free sides crossing: pick the edges around one opening.";
                    return loop;
                }
                for (int n = 0; n < placed.Count; n++)
                {
                    PathChain c = pieces[placed[n].Index];
                    // A flipped run contributes its pieces in reverse order, with each piece's
                    // direction flag inverted.
                    sides.AddRange(placed[n].Flip ? c.Pieces.AsEnumerable().Reverse().Select(p => (p.Item1, !p.Item2)) : c.Pieces);
                    // The last run wraps round to the first, so n runs give n free sides; a single
                    // open run gets one free side from its end back to its start.
                    var nxt = placed[(n + 1) % placed.Count];
                    PathChain d = pieces[nxt.Index];
                    Vec3 from = placed[n].Flip ? c.Points[0] : c.Points[c.Points.Length - 1];
                    Vec3 to = nxt.Flip ? d.Points[d.Points.Length - 1] : d.Points[0];
                    // The free side is anchored after sides.Count - 1, the last side of the run
                    // just added.
                    freeRuns.Add((sides.Count - 1, from, to));
                }
                // A gap too short for a free side is reported as an open loop instead of being sent.
                double open = freeRuns.Min(s => (s.B - s.A).Length);
                if (open < FreeSideMinMm)
                {
                    loop.Error = $"The loop is open: its ends are {open:0.###} mm apart (AFS never bridges a gap; open sides from {FreeSideMinMm} mm on).";
                    return loop;
                }
                loop.Notes.Add(pieces.Count == 1 ? "The open run is closed by a free side."
                    : pieces.Count == 2 ? "The two runs are joined by two free sides (a bridge)."
                    : $"The {pieces.Count} runs are joined by {pieces.Count} free sides (a corner between separate surfaces).");
            }
            else
            {
                // Reached for more than two closed runs, a mix of closed and open runs, or more
                // than MaxRuns open runs.
                loop.Error = pieces.Any(c => c.Closed)
                    ? (pieces.Count(c => c.Closed) > 2
                        ? $"The curves form {pieces.Count(c => c.Closed)} closed loops: pick one loop, or two for the ring between them."
                        : "The curves form a closed loop and open runs: pick one loop (or two for a ring), or open runs to join by free sides.")
                    : $"The curves form {pieces.Count} separate runs: at most {AfsBoundary.MaxRuns} can be joined by free sides.";
                return loop;
            }

            var surfaces = loop.Surfaces;
            var fillSegs = new List<Segment>();
            var mirrorFj = new List<(Segment Fill, AfsContinuity Cont)>();
            // Fingerprints of every selected model edge, passed to HoleFace so it can recognise a
            // face whose edges are all picked.
            var picked = items.Where(i => i.Edge != null).Select(i => PathBodies.Fingerprint(i.Edge)).Where(x => x != null).ToList();
            // k walks sides, not loop.Segments; free sides are added to Segments along the way, so
            // the two indexes part once the first free side is in.
            for (int k = 0; k < sides.Count; k++)
            {
                (PathPiece piece, bool rev) = sides[k];
                PathBodies.Item it = items.First(i => i.Piece == piece);
                var seg = new Segment { Item = it, Reversed = rev };
                // A missing settingFor gives each side the default setting; the index passed is
                // the piece's item number.
                AfsSegmentSetting setting = settingFor?.Invoke(it.Piece.Item) ?? new AfsSegmentSetting();

                // Branch order matters: a model edge on a face always takes a hole face, so only
                // sketch sides can reach the plane, mirror or faceFor branches.
                if (it.Edge != null && it.Faces.Length > 0)
                {
                    seg.Reference = HoleFace(it.Edge, it.Faces, setting.AlternateFace, picked);
                }
                else if (_planeTangent && it.Edge == null && it.PlaneNormal.HasValue && (setting.Mirror || setting.Continuity != AfsContinuity.G0))
                {
                    // A planar sketch side takes its directions from its plane afterwards.
                    mirrorFj.Add((seg, setting.Mirror ? AfsContinuity.G1 : setting.Continuity));
                }
                else if (setting.Mirror && it.PlaneNormal.HasValue)
                {
                    // A mirrored side is oriented against its sketch plane afterwards.
                    fillSegs.Add(seg);
                }
                else if (faceFor?.Invoke(it) is Face2 f)
                {
                    // A sketch curve lying on a face can use that face as its reference.
                    double dev = Deviation(f, piece.Points);
                    if (dev <= OnFaceTolM)
                    {
                        seg.Reference = f;
                    }
                    else
                    {
                        loop.Notes.Add($"{seg.Label} is {dev * 1000:0.###} mm off its reference face: G0 only (G1 / G2 need the curve on the face).");
                    }
                }

                // Span gives G0 to any side without a Reference, which includes the plane and
                // mirror sides; those are raised further down this method.
                seg.Span = Span(seg, setting.Continuity, surfaces);
                seg.Span.Influence = setting.Influence;
                // Sides from freeLoopFrom on form the inner loop of a ring; rings have no free
                // sides, so k matches the segment index there.
                if (k >= freeLoopFrom) { seg.Span.Loop = 1; }
                loop.Segments.Add(seg);

                // A free side goes right after the side whose end it starts from.
                foreach (var gap in freeRuns.Where(s => s.After == k))
                {
                    // The free side's endpoints go from millimetres to metres through the 1e-3
                    // factor, and it is numbered after the free sides already added.
                    loop.Segments.Add(new Segment
                    {
                        Span = AfsSpan.FreeLine($"free side {loop.Segments.Count(s => s.Free) + 1}", gap.A * JoinTolMm, gap.B * JoinTolMm, SampleStepM),
                    });
                }
            }

            // Runs only once all sides exist, because the centre is the mean of every sample
            // point, free sides included.
            if (fillSegs.Count > 0)
            {
                // Each mirrored side's plane normal is turned towards the loop's centre.
                var ringPts = loop.Segments.SelectMany(s => s.Span.Samples.Select(p => p.Point)).ToList();
                Vec3 ringCen = new Vec3(ringPts.Average(p => p.X), ringPts.Average(p => p.Y), ringPts.Average(p => p.Z));
                foreach (Segment f in fillSegs)
                {
                    var pn = f.Item.PlaneNormal.Value;
                    // The middle sample alone decides the sign of the normal for the whole side.
                    var ps = f.Span.Samples[f.Span.Samples.Count / 2].Point;
                    if ((ringCen - ps).Dot(pn) < 0) { pn = -pn; }
                    f.Span.Reference = AfsReference.Mirror;
                    f.Span.Continuity = AfsContinuity.G1;
                    for (int i = 0; i < f.Span.Samples.Count; i++)
                    {
                        AfsSample s = f.Span.Samples[i];
                        // Each tangent loses its component along the plane normal, so it stays in
                        // the plane; the inward direction is the oriented normal itself.
                        s.Tangent = (s.Tangent - pn * pn.Dot(s.Tangent)).Normalized();
                        s.Inward = pn;
                        f.Span.Samples[i] = s;
                    }
                }
            }

            if (mirrorFj.Count > 0)
            {
                // A planar side points inward along its plane normal, turned towards the loop's centre; its curvature is read from the side's own bend.
                var ringPts = loop.Segments.SelectMany(s => s.Span.Samples.Select(p => p.Point)).ToList();
                Vec3 ringCen = new Vec3(ringPts.Average(p => p.X), ringPts.Average(p => p.Y), ringPts.Average(p => p.Z));
                foreach ((Segment f, AfsContinuity cont) in mirrorFj)
                {
                    var pn = f.Item.PlaneNormal.Value;
                    var sl = f.Span.Samples;
                    if ((ringCen - sl[sl.Count / 2].Point).Dot(pn) < 0) { pn = -pn; }
                    f.Span.Continuity = cont;
                    for (int i = 0; i < sl.Count; i++)       // tangent kept in the plane, inward along its normal
                    {
                        AfsSample s = sl[i];
                        s.Tangent = (s.Tangent - pn * pn.Dot(s.Tangent)).Normalized();
                        s.Inward = pn;
                        sl[i] = s;
                    }
                    for (int i = 0; i < sl.Count; i++)       // bend from a second difference over up to three samples each way
                    {
                        AfsSample s = sl[i];
                        // For 10 samples, i = 0 uses centre c = 1 with h3 = 1 (samples 0, 1, 2),
                        // and i = 5 uses c = 5 with h3 = min(3, 5, 4) = 3 (samples 2, 5, 8); the
                        // end samples borrow their neighbour's centre.
                        int c = Math.Max(1, Math.Min(sl.Count - 2, i));
                        int h3 = Math.Min(3, Math.Min(c, sl.Count - 1 - c));
                        var pa = sl[c - h3].Point;
                        var pb = sl[c].Point;
                        var pc = sl[c + h3].Point;
                        double hb = (pb - pa).Length, hc = (pc - pb).Length;
                        // The difference of the two unit chord directions, divided by half the
                        // summed chord lengths, approximates the curvature vector; fewer than
                        // three samples or a repeated point give zero.
                        Vec3 qq = sl.Count >= 3 && hb >= 1e-12 && hc >= 1e-12
                            ? ((pc - pb) * (1 / hc) - (pb - pa) * (1 / hb)) * (2 / (hb + hc))
                            : new Vec3(0, 0, 0);
                        // L is the bend within the plane, measured along tangent × inward; M and N
                        // are zero, and the values count as curvature only for G2.
                        s.L = qq.Dot(s.Tangent.Cross(s.Inward).Normalized());
                        s.M = 0; s.N = 0;
                        s.HasCurvature = cont == AfsContinuity.G2;
                        sl[i] = s;
                    }
                }
            }

            // Where an edge side meets a free side, its end direction follows the face's other edge leaving that corner.
            for (int n = 0; n < loop.Segments.Count; n++)
            {
                Segment s = loop.Segments[n];
                // Only edge sides with a reference face and at least two samples are adjusted;
                // free sides and sketch sides are skipped.
                if (s.Free || s.Reference == null || s.Item?.Edge == null || s.Span.Samples.Count < 2)
                {
                    continue;
                }
                // Neighbours wrap round, so the first segment's predecessor is the last one.
                Segment before = loop.Segments[(n + loop.Segments.Count - 1) % loop.Segments.Count];

                if (loop.Segments[(n + 1) % loop.Segments.Count].Free)
                {
                    AfsSample last = s.Span.Samples[s.Span.Samples.Count - 1];
                    var d = SideEdgeAway(s.Reference, s.Item.Edge, last.Point);
                    if (d.HasValue)
                    {
                        // Projected into the side's tangent plane.
                        Vec3 v = -d.Value;
                        Vec3 cross = last.Tangent.Cross(last.Inward).Normalized();
                        v = (v - cross * cross.Dot(v)).Normalized();
                        // The projected direction must lie within about 78° of the inward
                        // direction (cos 78.5° ≈ 0.2), so an adjacent edge running nearly along
                        // the side is ignored.
                        if (v.Dot(last.Inward) > 0.2)
                        {
                            s.Span.LeaveAtEnd = v;      // the edge decides the end only where it turns across
                        }
                    }
                }
                if (before.Free)
                {
                    AfsSample first = s.Span.Samples[0];
                    var d = SideEdgeAway(s.Reference, s.Item.Edge, first.Point);
                    if (d.HasValue)
                    {
                        // At the start d is used without negation, and the test mirrors the end's:
                        // the direction must point against the inward direction by more than 0.2.
                        Vec3 v = d.Value;
                        Vec3 cross = first.Tangent.Cross(first.Inward).Normalized();
                        v = (v - cross * cross.Dot(v)).Normalized();
                        if (-v.Dot(first.Inward) > 0.2)
                        {
                            s.Span.ArriveAtStart = v;   // the direction the side arrives along
                        }
                    }
                }
            }

            // Free sides are reshaped from their neighbours where guides or curved free sides are enabled.
            if (loop.Segments.Any(s => s.Free) && (AfsGuides.Enabled || AfsRuns.CurveFree))
            {
                // Both reshapers return one span per segment, indexed like loop.Spans; only the
                // free entries are taken, so edge and sketch spans keep their own samples.
                var fill = AfsGuides.Enabled
                    ? AfsGuides.GuideSides(loop.Spans, SampleStepM, freeEdgeTension, legs)
                    : AfsRuns.CurveFreeSides(loop.Spans, SampleStepM);
                for (int k = 0; k < loop.Segments.Count; k++)
                {
                    if (loop.Segments[k].Free)
                    {
                        loop.Segments[k].Span = fill[k];
                    }
                }
            }

            return loop;
        }

        /// <summary>
        /// The direction in which another edge of the face leaves the point <paramref name="p"/> (metres), or null where none starts or ends there.
        /// </summary>
        private static Vec3? SideEdgeAway(Face2 face, Edge picked, Vec3 p)
        {
            try
            {
                // The picked edge's points are in millimetres, as the comparison with q below
                // shows; its middle point identifies it among the face's edges.
                List<Vec3> mine = WrapBuilder.EdgePointsCareful(picked, 0.1, JoinTolMm);
                List<Vec3> pts;
                Vec3? mid = mine == null || mine.Count <= 1 ? (Vec3?)null : mine[mine.Count / 2];
                foreach (Edge e in (((IFace2)face).GetEdges() as object[] ?? Array.Empty<object>()).OfType<Edge>())
                {
                    // An edge whose midpoint matches the picked one's is the picked edge under another handle.
                    if (!ReferenceEquals(e, picked) && (pts = WrapBuilder.EdgePointsCareful(e, 0.1, JoinTolMm)) != null && pts.Count >= 2
                        && (mid == null || (pts[pts.Count / 2] - mid.Value).Length >= JoinTolMm))
                    {
                        Vec3 q = p * 1000;
                        // A neighbouring edge counts only where one of its ends lies within 0.01
                        // mm of the corner.
                        bool atStart = (pts[0] - q).Length < 0.01, atEnd = (pts[pts.Count - 1] - q).Length < 0.01;
                        if (atStart || atEnd)
                        {
                            // Reversed so the list starts at the corner.
                            if (atEnd) { pts.Reverse(); }
                            // The direction runs to the first point at least 0.3 mm from the
                            // corner, so tiny facets at the corner do not set it.
                            Vec3 far = pts.Where(x => (x - pts[0]).Length >= 0.3).DefaultIfEmpty(pts[pts.Count - 1]).First();
                            if ((far - pts[0]).Length < 1e-6) { far = pts[pts.Count - 1]; }
                            Vec3 dir = far - pts[0];
                            // The first other edge through the corner with a usable direction
                            // decides; a degenerate one lets the search go on.
                            if (dir.Length > 1e-9) { return dir.Normalized(); }
                        }
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // No direction then.
            }
            return null;
        }

        /// <summary>
        /// Projection onto the single face the loop's sides are fitted to. <c>null</c> where there is no such face, more than one, or the mode asks for none.
        /// </summary>
        public static Func<Vec3, Vec3?> Surrounding(Loop loop, AfsShapeFrom mode)
        {
            // Only the Auto mode (the surrounding surface) gets a projector.
            if (mode != AfsShapeFrom.Auto)
            {
                return null;
            }

            var faces = new List<Face2>();
            foreach (Segment s in loop.Segments)
            {
                if (s.Free || s.Reference == null || s.Span.Reference != AfsReference.Face)
                {
                    continue;      // a free side has no surface, and a mirrored side is not a fitting reference
                }

                // Faces are deduplicated by reference and by IsSame, since one face can arrive
                // under different handles.
                if (!faces.Any(f => ReferenceEquals(f, s.Reference) || f.IsSame(s.Reference)))
                {
                    faces.Add(s.Reference);
                }
            }

            // Two or more distinct reference faces mean there is no single face to fit to.
            if (faces.Count == 0 || (mode == AfsShapeFrom.Auto && faces.Count > 1))
            {
                return null;
            }

            // Only faces whose NURBS Span already built and cached in the loop are used.
            var surfaces = faces.Select(f => loop.Surfaces.TryGetValue(f, out NurbsSurface ns) ? ns : null)
                .Where(ns => ns != null).ToList();
            if (surfaces.Count == 0)
            {
                return null;
            }

            // Points go in and come out in metres; each surface is projected onto and the nearest
            // foot is kept.
            return p =>
            {
                Vec3? best = null; double bestD = double.MaxValue;
                foreach (NurbsSurface s in surfaces)
                {
                    s.Project(p, out double u, out double v);
                    Vec3 q = s.Point(u, v);
                    if ((q - p).Length < bestD) { bestD = (q - p).Length; best = q; }
                }
                return best;
            };
        }

        /// <summary>
        /// The face an edge shared by two faces is fitted to. Where exactly one of the faces has all its edges selected, the other face is taken;
        /// else the face of an inner loop through the edge, else the first reference. <paramref name="alternate"/> takes the other face.
        /// </summary>
        internal static Face2 HoleFace(Edge e, Face2[] faces, bool alternate = false,
            List<PathItemRef> picked = null)
        {
            // An edge on one face has no choice to make.
            if (faces.Length < 2)
            {
                return faces[0];
            }
            if (alternate)
            {
                // The alternate is found by first resolving the normal choice, then taking any
                // face that is not it; if every face matches it, faces[0] is returned.
                Face2 outerB = HoleFace(e, faces, false, picked);
                return faces.FirstOrDefault(f => !ReferenceEquals(f, outerB) && !f.IsSame(outerB)) ?? faces[0];
            }
            if (picked != null && picked.Count > 0)
            {
                // A face counts as inside when every one of its edges has a fingerprint matching a
                // picked edge; the face on the far side of the edge is then returned.
                var inside = faces.Where(f => (((IFace2)f).GetEdges() as object[] ?? Array.Empty<object>())
                    .OfType<Edge>().All(x => PathBodies.Fingerprint(x) is PathItemRef r
                        && picked.Any(p => PathBodies.Matches(r, p)))).ToList();
                if (inside.Count == 1)
                {
                    return faces.First(f => !ReferenceEquals(f, inside[0]) && !f.IsSame(inside[0]));
                }
            }
            try
            {
                // Otherwise the face on which this edge lies in an inner loop (a hole in that
                // face) is taken.
                foreach (object co in (((IEdge)e).GetCoEdges() as object[]) ?? Array.Empty<object>())
                {
                    if (((ICoEdge)(CoEdge)co).GetLoop() is Loop2 l && !((ILoop2)l).IsOuter()
                        && ((ILoop2)l).GetFace() is Face2 f)
                    {
                        return f;
                    }
                }
            }
            catch (Exception)
            {
                // Fall through to the first reference.
            }
            return faces[0];
        }

        /// <summary>
        /// Worst distance in metres from sampled polyline points, given in millimetres, to the
        /// face.
        /// </summary>
        private static double Deviation(Face2 f, Vec3[] ptsMm)
        {
            double worst = 0;
            // About 40 points at most are checked: 200 points give step 5 and test indices 0, 5,
            // …, 195, so the last point is tested only when the stride reaches it.
            int step = Math.Max(1, ptsMm.Length / 40);
            for (int i = 0; i < ptsMm.Length; i += step)
            {
                Vec3 p = ptsMm[i] * JoinTolMm;        // millimetres to metres
                if (((IFace2)f).GetClosestPointOn(p.X, p.Y, p.Z) is double[] cp && cp.Length >= 3)
                {
                    // Points for which the face gives no closest point are skipped and add nothing
                    // to the worst distance.
                    worst = Math.Max(worst, (new Vec3(cp[0], cp[1], cp[2]) - p).Length);
                }
            }
            return worst;
        }

        /// <summary>
        /// Distance from <paramref name="q"/> to the face, in metres; <see cref="double.MaxValue"/> where the face gives no closest point.
        /// </summary>
        private static double FaceDistance(Face2 face, Vec3 q)
        {
            if (!(((IFace2)face).GetClosestPointOn(q.X, q.Y, q.Z) is double[] cp) || cp.Length < 3)
            {
                return double.MaxValue;
            }
            return (new Vec3(cp[0], cp[1], cp[2]) - q).Length;
        }

        /// <summary>
        /// Length of a polyline.
        /// </summary>
        internal static double PolylineLength(Vec3[] p)
        {
            // An empty or one-point polyline gives 0.
            return Enumerable.Range(1, Math.Max(0, p.Length - 1)).Sum(i => (p[i] - p[i - 1]).Length);
        }

        /// <summary>
        /// Resamples one oriented side at 0.5 mm, in metres, and fits its span.
        /// </summary>
        private static AfsSpan Span(Segment seg, AfsContinuity continuity, Dictionary<Face2, NurbsSurface> surfaces)
        {
            // The stored line is in millimetres; the span is in metres.
            var given = seg.Item.Piece.Points.Select(p => p * JoinTolMm).ToList();
            if (ThinSamples && given.Count > 2)
            {
                // Points within a sample step of the last kept one are dropped.
                var keepIdx = new List<int> { 0 };
                for (int i = 1; i < given.Count; i++)
                {
                    // From each kept point, j runs forward over the points still within 1.05 steps
                    // of it and the last of them is kept; if the next point is already farther,
                    // point i itself is kept.
                    int j = i;
                    while (j + 1 < given.Count && (given[j + 1] - given[keepIdx[keepIdx.Count - 1]]).Length <= SampleStepM * 1.05) j++;
                    keepIdx.Add(j);
                    i = j;
                }
                if (keepIdx.Count >= 3)
                {
                    // A short last step moves the second-to-last kept point to the middle of the last two steps.
                    int oa = keepIdx[keepIdx.Count - 3], ob = keepIdx[keepIdx.Count - 2], oc = keepIdx[keepIdx.Count - 1];
                    // Example: with kept points at 0, 0.5 and 0.6 mm along the line, the last step
                    // of 0.1 mm is under 0.25 mm, so the middle point moves to the input point
                    // nearest 0.3 mm, evening out the last two steps.
                    if ((given[oc] - given[ob]).Length < SampleStepM / 2)
                    {
                        double len = 0; for (int i = oa; i < oc; i++) len += (given[i + 1] - given[i]).Length;
                        double acc = 0, best = double.MaxValue; int bestIdx = ob;
                        for (int i = oa + 1; i < oc; i++) { acc += (given[i] - given[i - 1]).Length; if (Math.Abs(acc - len / 2) < best) { best = Math.Abs(acc - len / 2); bestIdx = i; } }
                        keepIdx[keepIdx.Count - 2] = bestIdx;
                    }
                }
                given = keepIdx.Select(i => given[i]).ToList();
            }
            var pts = new List<Vec3> { given[0] };
            for (int i = 1; i < given.Count; i++)
            {
                // Each input interval is split into equal parts no longer than the step: a 1.2 mm
                // interval gives ceil(2.4) = 3 parts of 0.4 mm, and the 1e-9 keeps an exact 1.0 mm
                // interval at 2 parts rather than 3 through rounding.
                int div = Math.Max(1, (int)Math.Ceiling((given[i] - given[i - 1]).Length / (SampleStepM * (ThinSamples ? 1.05 : 1)) - 1e-9));
                for (int d = 1; d <= div; d++)
                {
                    pts.Add(given[i - 1] + (given[i] - given[i - 1]) * ((double)d / div));
                }
            }

            // Reversal comes after resampling, so the spacing is the same in either direction.
            if (seg.Reversed)
            {
                pts.Reverse();
            }

            if (pts.Count > 2 && (pts[0] - pts[pts.Count - 1]).Length < 1e-9 && seg.Item.Piece.Closed)
            {
                pts.RemoveAt(pts.Count - 1);    // AFS does not want a repeated end
            }

            var span = new AfsSpan
            {
                Name = seg.Label,
                Continuity = seg.Reference == null ? AfsContinuity.G0 : continuity,
            };
            // Closed pieces use wrap-around differences for their end tangents.
            bool closed = seg.Item.Piece.Closed;
            for (int i = 0; i < pts.Count; i++)
            {
                span.Samples.Add(new AfsSample { Point = pts[i], Tangent = Tangent(pts, i, closed) });
            }

            if (seg.Reference == null)
            {
                return span;
            }

            // Each reference face is converted once per loop; a failed conversion is cached as
            // null and drops every side on that face to G0.
            if (!surfaces.TryGetValue(seg.Reference, out NurbsSurface ns))
            {
                double[] uvb = (double[])seg.Reference.GetUVBounds();
                double[] iar = ((ISurface)(Surface)seg.Reference.GetSurface()).GetBSurfParams2(false, false, uvb, 1e-7, out _) as double[];
                surfaces[seg.Reference] = ns = iar == null ? null : NurbsSurface.FromPacked(iar, true);
            }

            if (ns == null)
            {
                span.Continuity = AfsContinuity.G0;
                return span;
            }

            // The inward side is the one nearer the face; each sample is then pulled onto the surface and its curvature read there.
            int mid = span.Samples.Count / 2;
            double side = 1, u, v;
            AfsSample sm = span.Samples[mid];
            ns.Project(sm.Point, out u, out v);
            Vec3 n = ns.Normal(u, v);
            // imNrm is the surface normal crossed with the middle tangent, a direction in the
            // face's tangent plane across the side.
            n = n.Cross(sm.Tangent); Vec3 imNrm = n.Normalized();
            const double eps = 0.0002;        // 0.2 mm to either side
            {
                Vec3 nrmIm = imNrm;
                // Offsets of 0.2 mm either way are compared: if the plus offset is nearer the
                // face, side = -1, so Inward below points to the side farther from the face, off
                // the face into the opening.
                side = FaceDistance(seg.Reference, sm.Point + nrmIm * eps) < FaceDistance(seg.Reference, sm.Point - nrmIm * eps) ? -1 : 1;
            }
            double prevU = 0.5, prevV = 0.5;
            // (u, v) start at the first sample's foot and are carried forward, so each projection
            // begins near the previous one.
            ns.Project(span.Samples[0].Point, out prevU, out prevV);
            for (int i = 0; i < span.Samples.Count; i++)
            {
                AfsSample s = span.Samples[i];
                OntoSurface(ns, s.Point, ref prevU, ref prevV);
                Vec3 nrm = ns.Normal(prevU, prevV);
                // The tangent is projected into the surface's tangent plane at the foot, and the
                // inward direction is normal × tangent with the sign found above.
                n = s.Tangent - nrm * nrm.Dot(s.Tangent); s.Tangent = n.Normalized();
                n = nrm.Cross(s.Tangent) * side; s.Inward = n.Normalized();
                Vec3 bn = s.Tangent.Cross(s.Inward); Vec3 bitan = bn.Normalized();
                // L is the normal curvature along the tangent and N along the inward direction,
                // both with the normal oriented by tangent × inward.
                s.L = II(ns, prevU, prevV, s.Tangent, bitan);
                s.N = II(ns, prevU, prevV, s.Inward, bitan);
                // The cross term, from the curvature along the bisector of tangent and inward direction.
                n = s.Tangent + s.Inward; s.M = II(ns, prevU, prevV, n.Normalized(), bitan) - (s.L + s.N) / 2;
                // The curvature values are always written; HasCurvature says whether G2 uses them.
                s.HasCurvature = continuity == AfsContinuity.G2;
                span.Samples[i] = s;
            }

            return span;
        }

        /// <summary>
        /// Pulls a point onto the surface near (u, v). Where the local projection stays more than 20 µm off and lands on the domain's border,
        /// a global projection and points just inside each border are tried too, and the closest foot is kept.
        /// </summary>
        private static void OntoSurface(NurbsSurface ns, Vec3 p, ref double u, ref double v)
        {
            ns.ProjectNear(p, ref u, ref v, 1e-6);
            double dist = (ns.Point(u, v) - p).Length;
            double dU = (ns.UMax - ns.UMin) * 1e-9, dV = (ns.VMax - ns.VMin) * 1e-9;
            bool onBorder = u <= ns.UMin + dU || u >= ns.UMax - dU || v <= ns.VMin + dV || v >= ns.VMax - dV;
            // A foot within 20 µm, or one strictly inside the domain, is kept as it is; only a
            // foot stuck on a border starts the wider search.
            if (dist <= 20e-6 || !onBorder)
            {
                return;
            }
            // The border candidates sit one thousandth of the domain inside each border, keeping
            // the current foot's other parameter.
            double mU = (ns.UMax - ns.UMin) * JoinTolMm, mV = (ns.VMax - ns.VMin) * JoinTolMm;
            ns.Project(p, out double projU, out double projV);
            foreach ((double qu, double qv) in new[] { (projU, projV), (ns.UMin + mU, v), (ns.UMax - mU, v), (u, ns.VMin + mV), (u, ns.VMax - mV) })
            {
                double eU = qu, eV = qv;
                // The global projection is used as it is; each border candidate is refined by a
                // local projection from its start.
                if (qu != projU || qv != projV)
                {
                    ns.ProjectNear(p, ref eU, ref eV, 1e-6);
                }
                double dAlt = (ns.Point(eU, eV) - p).Length;
                if (dAlt < dist) { dist = dAlt; u = eU; v = eV; }
            }
        }

        /// <summary>
        /// Unit tangent at sample k: a weighted central difference inside, a three-point one-sided difference at an open end
        /// (or the end chord where end tangents are forced to it).
        /// </summary>
        internal static Vec3 Tangent(List<Vec3> p, int k, bool closed)
        {
            int n = p.Count;
            // prevClosed and nextClosed mean a previous or next neighbour exists, either inside
            // the list or by wrapping round on a closed side.
            bool prevClosed = closed || k > 0;
            bool nextClosed = closed || k < n - 1;
            // With chordEnds, an open side's first and last tangents are simply the direction of
            // the end chord.
            if (_chordEnds && !prevClosed)
            {
                return (p[1] - p[0]).Normalized();
            }
            if (_chordEnds && !nextClosed)
            {
                return (p[n - 1] - p[n - 2]).Normalized();
            }
            // An open side's end tangents: a one-sided second-order difference.
            if (!prevClosed || !nextClosed)
            {
                if (n < 3)
                {
                    return ((nextClosed ? p[1] - p[0] : p[n - 1] - p[n - 2])).Normalized();
                }
                Vec3 a = nextClosed ? p[0] : p[n - 1];
                Vec3 b = nextClosed ? p[1] : p[n - 2];
                Vec3 c = nextClosed ? p[2] : p[n - 3];
                double h0 = (b - a).Length, h1 = (c - b).Length;
                if (h0 < 1e-12 || h1 < 1e-12)
                {
                    return ((nextClosed ? b - a : a - b)).Normalized();
                }
                // One-sided second-order difference on uneven spacing; with equal spacing h it
                // reduces to (-3a + 4b - c) / (2h).
                Vec3 q = a * (-(2 * h0 + h1) / (h0 * (h0 + h1))) + b * ((h0 + h1) / (h0 * h1)) - c * (h0 / (h1 * (h0 + h1)));
                if (q.Length < 1e-12)
                {
                    return ((nextClosed ? b - a : a - b)).Normalized();
                }
                // At the last sample the points were taken backwards, so the result is negated to
                // point along the side.
                return ((nextClosed ? q : -q)).Normalized();
            }
            var prev = p[(k - 1 + n) % n];
            var next = p[(k + 1) % n];
            double hp = (p[k] - prev).Length, hn = (next - p[k]).Length;
            if (hp < 1e-12 || hn < 1e-12)
            {
                return (next - prev).Normalized();
            }
            // Weighted central difference, exact for a parabola through the three points; with
            // equal spacing h it becomes (next - prev) / (2h).
            return ((next - p[k]) * (hp / (hn * (hp + hn))) + (p[k] - prev) * (hn / (hp * (hp + hn)))).Normalized();
        }

        /// <summary>
        /// Normal curvature of <paramref name="ns"/> at (u, v) along the direction <paramref name="x"/>, with the normal turned towards <paramref name="nRef"/>.
        /// </summary>
        public static double NormalCurvature(NurbsSurface ns, double u, double v, Vec3 x, Vec3 nRef)
        {
            // Public entry to II with the same arguments.
            return II(ns, u, v, x, nRef);
        }

        /// <summary>Second fundamental form at (u, v) across the unit direction x: positive over a convex bulge with its normal pointing away.</summary>
        private static double II(NurbsSurface ns, double u, double v, Vec3 x, Vec3 nRef)
        {
            // Derivatives are central finite differences with steps of 1e-4 of each parameter
            // range.
            double hu = 1e-4 * (ns.UMax - ns.UMin), hv = 1e-4 * (ns.VMax - ns.VMin);
            Vec3 at(double a, double b) => ns.Point(u + a * hu, v + b * hv);
            Vec3 p00 = at(0, 0);
            Vec3 ru = (at(1, 0) - at(-1, 0)) * (1 / (2 * hu));
            Vec3 rv = (at(0, 1) - at(0, -1)) * (1 / (2 * hv));
            Vec3 ruu = (at(1, 0) + at(-1, 0) - p00 * 2) * (1 / (hu * hu));
            Vec3 rvv = (at(0, 1) + at(0, -1) - p00 * 2) * (1 / (hv * hv));
            Vec3 ruv = (at(1, 1) - at(1, -1) - at(-1, 1) + at(-1, -1)) * (1 / (4 * hu * hv));
            // The direction's coordinates in the (possibly non-orthogonal) tangent basis: a drifted point's x rarely lies in the surface tangent plane.
            double guu = ru.Dot(ru), guv = ru.Dot(rv), gvv = rv.Dot(rv), cu = ru.Dot(x), cv = rv.Dot(x);
            double det = guu * gvv - guv * guv;
            // Solves the 2×2 normal equations for a and b, so that a·ru + b·rv is the
            // least-squares fit of x in the tangent basis.
            double a = (cu * gvv - cv * guv) / det, b = (guu * cv - guv * cu) / det;
            Vec3 ra = ru * a + rv * b;
            Vec3 rab = ruu * (a * a) + ruv * (2 * a * b) + rvv * (b * b);
            Vec3 nrm = ru.Cross(rv).Normalized();
            if (nrm.Dot(nRef) < 0) { nrm = -nrm; }
            // Normal curvature n · r_xx / |r_x|², with the normal flipped towards nRef, so the
            // sign follows nRef.
            return nrm.Dot(rab) / ra.Dot(ra);
        }

        /// <summary>
        /// One side of the loop: a selected edge or curve with its direction and optional reference
        /// face, or a free side when Item is null.
        /// </summary>
        public sealed class Segment
        {
            public PathBodies.Item Item;
            public bool Reversed;
            public Face2 Reference;
            /// <summary>The span written for this side.</summary>
            public AfsSpan Span;
            public bool Free => Item == null;
            /// <summary>
            /// Items are numbered from 1 using the piece's item index; free sides use their span's
            /// name.
            /// </summary>
            public string Label => Free ? Span.Name : Item.Edge == null ? $"curve {Item.Piece.Item + 1}" : $"edge {Item.Piece.Item + 1}";
        }

        /// <summary>
        /// Result of a read: whenever Error is set, Segments is empty, because every rejection
        /// returns before any side is added.
        /// </summary>
        public sealed class Loop
        {
            public List<Segment> Segments = new();
            public string Error;
            public List<string> Notes = new();
            /// <summary>
            /// Builds a new list on every call, in segment order, so free sides appear in place
            /// between their neighbours.
            /// </summary>
            public List<AfsSpan> Spans => Segments.Select(s => s.Span).ToList();
            /// <summary>The NURBS of each reference face the sides were fitted to.</summary>
            public Dictionary<Face2, NurbsSurface> Surfaces = new();
        }
    }
}
