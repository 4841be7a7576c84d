using System;
#nullable enable
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    /// <summary>Reads the picked edges, sketch curves and reference curves around a hole into
    /// a loop of sampled spans for a fill. The pieces may form one closed loop, two closed loops
    /// (the ring between them is filled), or up to eight open runs joined by free sides. A span
    /// read on a face carries that face's tangent direction and curvature; other spans are G0,
    /// and a mirrored span on a plane is G1 across the plane.</summary>
    static class FillBoundary
    {
        public sealed class Segment
        {
            public PathBodies.Item? Item;   // null on the free sides inserted by the join
            public bool Reversed;
            public Face2? Reference;        // the picked edge's hole face; null free side or mirror face
            public FillSpan Span = null!;
            public bool Free => Item == null;
            public string Label => !Free
                ? Item!.Edge != null ? $"edge {Item.Piece.Item + 1}" : $"curve {Item.Piece.Item + 1}"
                : Span.Name;
        }

        public sealed class Loop
        {
            /// <summary>The spans in loop order, one per segment.</summary>
            public List<FillSpan> Spans => Segments.Select(s => s.Span).ToList();
            public List<Segment> Segments = new();
            public string? Error;
            public List<string> Notes = new();
            public Dictionary<Face2, NurbsSurface?> Surfaces = new();
        }

        /// <summary>A curve within this distance (m) of its reference face is taken as lying
        /// on it (0.01 mm).</summary>
        public const double OnFaceTolM = 1e-5;
        /// <summary>Distance (m) between boundary samples.</summary>
        internal const double SampleStepM = 5e-4;   // 0.5 mm
        /// <summary>When set, the given points are thinned to about one sample step apart
        /// before sampling, and the sampling step grows by 5 %.</summary>
        public static bool ThinSamples;

        /// <summary>Tolerance for joining the picked pieces end to end; also the factor that
        /// scales mm to m.</summary>
        const double JoinTolMm = 0.001;
        /// <summary>Open runs whose ends are closer together than this (mm) are reported as
        /// an open loop rather than bridged by free sides.</summary>
        public const double FreeSideMinMm = 0.5;
        /// <summary>The most open runs that may be joined by free sides.</summary>
        public const int MaxRuns = 8;

        public static Loop Read(System.Collections.Generic.IEnumerable<object> selected,
            FillContinuity continuity,
            Func<PathBodies.Item, Face2?>? faceFor = null)
            => Read(selected, _ => new FillSegmentSetting { Continuity = continuity },
                faceFor);

        public static Loop Read(System.Collections.Generic.IEnumerable<object> selected,
            Func<int, FillSegmentSetting> settingFor,
            Func<PathBodies.Item, Face2?>? faceFor = null,
            double freeEdgeTension = -1,
            FillLegs? legs = null)
        {
            var loop = new Loop();
            var rings = new List<object>();
            foreach (var o in selected)
            {
                if ((o as Feature)?.GetSpecificFeature2() is ReferenceCurve rc && rc.GetSegments() is object[] segs)
                    rings.AddRange(segs);
                else
                    rings.Add(o);
            }
            var items = PathBodies.FromSelection(rings, true);
            if (items.Count == 0)
            {
                loop.Error = "Select the edges or sketch curves around the hole.";
                return loop;
            }
            var chains = PathLayout.Join(items.Select(i => i.Piece).ToList(), JoinTolMm, false, 5.0,
                out var chainNote);
            if (chainNote != null) { loop.Error = chainNote; return loop; }
            var ordered = new List<(PathPiece P, bool Reversed)>();
            // Free sides between open runs: the index of the last piece before each side,
            // and the points the side runs from and to.
            var sides = new List<(int After, Vec3 From, Vec3 To)>();
            // Pieces from this index on belong to the inner loop of a ring.
            int outerCount = int.MaxValue;
            if (chains.Count == 1 && chains[0].Closed)
                ordered.AddRange(chains[0].Pieces);
            else if (chains.Count == 2 && chains.All(c => c.Closed))
            {
                // The longer chain is taken as the outer loop. Its pieces come first, and
                // outerCount marks where the inner loop begins.
                var two = chains.OrderByDescending(c =>
                    ChainLength(c.Points)).ToList();
                ordered.AddRange(two[0].Pieces);
                outerCount = ordered.Count;
                ordered.AddRange(two[1].Pieces);
                loop.Notes.Add("Two loops: the ring between them is filled.");
            }
            else if (chains.All(c => !c.Closed) && chains.Count <= MaxRuns)
            {
                var ends = chains.Select(c => (A: c.Points[0], B: c.Points[^1])).ToList();
                var order = FillRuns.Order(ends);
                // Two runs always join without crossing, so the test only runs from three runs on.
                if (chains.Count > 2 && FillRuns.Crossing(ends, order))
                {
                    loop.Error = $"The {chains.Count} runs cannot be joined into a loop without " +
                        "free sides crossing: pick the edges around one opening.";
                    return loop;
                }
                for (int i = 0; i < order.Count; i++)
                {
                    var chain = chains[order[i].idx];
                    // A reversed run is walked back to front, with each piece's own direction
                    // flipped.
                    ordered.AddRange(order[i].rev ? chain.Pieces
                        .Select(p => (p.Piece, !p.Rev)).Reverse() : chain.Pieces);
                    var nxt = order[(i + 1) % order.Count];
                    var nextChain = chains[nxt.idx];
                    var end = order[i].rev ? chain.Points[0] : chain.Points[^1];
                    var start = nxt.rev ? nextChain.Points[^1] : nextChain.Points[0];
                    // Each side starts after the last piece of run i and goes from that run's end
                    // to the start of the next run, wrapping to the first. N runs therefore give N
                    // sides.
                    sides.Add((ordered.Count - 1, end, start));
                }
                // The shortest side measures the closure. A single run gets one side from its end
                // back to its start.
                var closure = sides.Min(s => (s.To - s.From).Length);
                if (closure < FreeSideMinMm)
                {
                    loop.Error = $"The loop is open: its ends are {closure:0.###} mm apart " +
                        $"(AFS never bridges a gap; open sides from {FreeSideMinMm} mm on).";
                    return loop;
                }
                loop.Notes.Add(chains.Count == 1 ? "The open run is closed by a free side."
                    : chains.Count == 2 ? "The two runs are joined by two free sides (a bridge)."
                    : $"The {chains.Count} runs are joined by {chains.Count} free sides " +
                      "(a corner between separate surfaces).");
            }
            else
            {
                loop.Error = chains.Any(c => c.Closed)
                    ? chains.Count(c => c.Closed) > 2
                        ? $"The curves form {chains.Count(c => c.Closed)} closed loops: pick one " +
                          "loop, or two for the ring between them."
                        : "The curves form a closed loop and open runs: pick one loop (or two " +
                          "for a ring), or open runs to join by free sides."
                    : $"The curves form {chains.Count} separate runs: at most {MaxRuns} can be " +
                      "joined by free sides.";
                return loop;
            }
            var surfaces = loop.Surfaces;
            var mirrorSegs = new List<Segment>();
            var edgeRefs = items
                .Where(i => i.Edge != null)
                .Select(i => PathBodies.Fingerprint(i.Edge!))
                .Where(x => x != null)
                .Select(x => x!)
                .ToList();
            for (int k = 0; k < ordered.Count; k++)
            {
                var (piece, rev) = ordered[k];
                // Pieces are matched to items by reference, so each item's Piece has to be the
                // same object Join returned.
                var item = items.First(i => ReferenceEquals(i.Piece, piece));
                var seg = new Segment { Item = item, Reversed = rev };
                var set = settingFor?.Invoke(item.Piece.Item) ?? new FillSegmentSetting();
                if (item.Edge is { } edge && item.Faces.Length > 0)
                    seg.Reference = HoleFace(edge, item.Faces, set.AlternateFace, edgeRefs);
                else if (set.Mirror && item.PlaneNormal is { } pn)
                    mirrorSegs.Add(seg);
                else if (faceFor != null && faceFor(item) is Face2 f)
                {
                    var dev = Deviation(f, piece.Points);
                    if (dev <= OnFaceTolM)
                        seg.Reference = f;
                    else
                        loop.Notes.Add($"{seg.Label} is {dev * 1000:0.###} mm off its reference face: G0 only (G1 / G2 need the curve on the face).");
                }
                seg.Span = Span(seg, set.Continuity, surfaces);
                seg.Span.Influence = set.Influence;
                seg.Span.Torsion = set.Torsion;
                // Pieces from outerCount on belong to the inner loop. On a single loop or on runs,
                // outerCount stays at int.MaxValue.
                if (k >= outerCount) seg.Span.Loop = 1;  // inner loop
                loop.Segments.Add(seg);
                foreach (var s in sides.Where(s => s.After == k))
                {
                    var fromW = s.From;
                    var toW = s.To;
                    loop.Segments.Add(new Segment
                    {
                        Span = FillSpan.FreeLine(
                            $"free side {loop.Segments.Count(x => x.Free) + 1}",
                            fromW * JoinTolMm, toW * JoinTolMm, SampleStepM)
                    });
                }
            }
            if (mirrorSegs.Count > 0)
            {
                // The centre is the mean of all samples. It decides which side of the mirror plane
                // faces into the loop.
                var all = loop.Segments.SelectMany(s => s.Span.Samples.Select(x => x.Point)).ToList();
                var c = new Vec3(all.Average(p => p.X), all.Average(p => p.Y), all.Average(p => p.Z));
                foreach (var seg in mirrorSegs)
                {
                    var n = seg.Item!.PlaneNormal!.Value;
                    var m = seg.Span.Samples[seg.Span.Samples.Count / 2].Point;
                    // The normal is turned toward the loop centre, as seen from the span's middle
                    // sample, so the mirror span's inward direction points into the fill.
                    if ((c - m).Dot(n) < 0) n = -n;
                    seg.Span.Reference = FillReference.Mirror;
                    seg.Span.Continuity = FillContinuity.G1;
                    for (int j = 0; j < seg.Span.Samples.Count; j++)
                    {
                        var s = seg.Span.Samples[j];
                        // The tangents are projected into the plane, and the inward direction is
                        // the plane normal. The span is then G1 across the plane.
                        s.Tangent = (s.Tangent - n * n.Dot(s.Tangent)).Normalized();
                        s.Inward = n;
                        seg.Span.Samples[j] = s;
                    }
                }
            }
            // Next to a free side, an edge span on a face leaves or arrives along the face's
            // neighbouring edge, when that edge runs well across the loop.
            for (int i = 0; i < loop.Segments.Count; i++)
            {
                var s = loop.Segments[i];
                if (s.Free || s.Reference == null) continue;
                if (s.Item?.Edge is not { } edge || s.Span.Samples.Count < 2) continue;
                var prev = loop.Segments[(i + loop.Segments.Count - 1) % loop.Segments.Count];
                if (loop.Segments[(i + 1) % loop.Segments.Count].Free)
                {
                    var last = s.Span.Samples[^1];
                    var asc = SideEdgeAway(s.Reference, edge, last.Point);
                    if (asc is { } a)
                    {
                        var lat = last.Tangent.Cross(last.Inward).Normalized();
                        // The side edge's direction is taken toward the junction by negating it,
                        // and its component along the lateral vector is removed. It is kept only
                        // when it leans clearly into the loop: cos > 0.2 with the inward
                        // direction.
                        var e = (-a - lat * lat.Dot(-a)).Normalized();
                        if (e.Dot(last.Inward) > 0.2) s.Span.LeaveAtEnd = e;
                    }
                }
                if (prev.Free)
                {
                    var first = s.Span.Samples[0];
                    var asc = SideEdgeAway(s.Reference, edge, first.Point);
                    if (asc is { } a)
                    {
                        var lat = first.Tangent.Cross(first.Inward).Normalized();
                        // At the start, the side edge is kept as it leaves the junction. It must
                        // point out of the loop (against the inward direction) for the span to
                        // arrive along it.
                        var e = (a - lat * lat.Dot(a)).Normalized();
                        if (-e.Dot(first.Inward) > 0.2) s.Span.ArriveAtStart = e;
                    }
                }
            }
            if (loop.Segments.Any(s => s.Free))
                if (FillGuides.Enabled || FillRuns.CurveFree)
                {
                    var guided = FillGuides.Enabled
                        ? FillGuides.GuideSides(loop.Spans, SampleStepM, freeEdgeTension, legs)
                        : FillRuns.CurveFreeSides(loop.Spans, SampleStepM);
                    // The guided spans are replaced by index, so the list returned must line up
                    // one to one with loop.Spans.
                    for (int i = 0; i < loop.Segments.Count; i++)
                        if (loop.Segments[i].Free)
                            loop.Segments[i].Span = guided[i];
                }
            return loop;
        }

        /// <summary>Direction in which another edge of the face leaves the point p (m), taken
        /// a little away from the junction; null when no other edge of the face starts or ends
        /// there.</summary>
        static Vec3? SideEdgeAway(Face2 face, Edge picked, Vec3 p)
        {
            try
            {
                var mineMm = WrapBuilder.EdgePointsCareful(picked, 0.1, JoinTolMm);
                Vec3? mine = mineMm == null || mineMm.Count <= 1 ? null : mineMm[mineMm.Count / 2];
                foreach (var e in ((face.GetEdges() as object[]) ?? Array.Empty<object>()).OfType<Edge>())
                {
                    if (ReferenceEquals(e, picked)) continue;
                    var pts = WrapBuilder.EdgePointsCareful(e, 0.1, JoinTolMm);
                    if (pts == null || pts.Count < 2) continue;
                    // An edge whose middle lies within 0.001 mm of the picked edge's middle is the
                    // picked edge seen through another handle, so it is skipped.
                    if (mine.HasValue && (pts[pts.Count / 2] - mine!.Value).Length < JoinTolMm) continue;
                    var pm = p * 1000.0;
                    // Edge points are in mm while p is in m. p is scaled to mm and matched to an
                    // edge end within 0.01 mm.
                    bool start = (pts[0] - pm).Length < 0.01, end = (pts[^1] - pm).Length < 0.01;
                    if (!start && !end) continue;
                    if (end) pts.Reverse();
                    // The direction is measured 0.3 mm along the edge, so the junction's local
                    // kink does not decide it. On an edge shorter than that, no point qualifies,
                    // and the edge's far end is used instead.
                    var q = pts.Where(x => (x - pts[0]).Length >= 0.3).DefaultIfEmpty(pts[^1]).First();   // leave the junction behind
                    if ((q - pts[0]).Length < 1e-6) q = pts[^1];
                    var d = q - pts[0];
                    if (d.Length > 1e-9) return d.Normalized();
                }
            }
            catch (System.Runtime.InteropServices.COMException) { }
            return null;
        }

        /// <summary>Closest point on the surfaces of the faces the loop is read on, for placing
        /// the fill onto the shape beside it; null for Smoothest and EvenCurvature, when no
        /// surface is known, or when Auto meets more than one face.</summary>
        public static Func<Vec3, Vec3?>? Surrounding(Loop loop, FillShapeFrom mode)
        {
            if (mode == FillShapeFrom.Smoothest || mode == FillShapeFrom.EvenCurvature) return null;
            var faces = new List<Face2>();
            foreach (var s in loop.Segments)
                if (!s.Free && s.Reference != null && s.Span.Reference == FillReference.Face
                    && !faces.Any(f => ReferenceEquals(f, s.Reference) || f.IsSame(s.Reference)))
                    faces.Add(s.Reference);
            // In Auto mode, more than one reference face leaves the shape undecided, so null is
            // returned.
            if (faces.Count == 0 || (mode == FillShapeFrom.Auto && faces.Count > 1)) return null;
            var surfaces = faces
                .Select(f => loop.Surfaces.TryGetValue(f, out var ns) ? ns : null)
                .Where(ns => ns != null).ToList();
            if (surfaces.Count == 0) return null;
            return p =>
            {
                Vec3? best = null;
                double bestD = double.MaxValue;
                foreach (var ns in surfaces)
                {
                    // Each surface projects p, and the nearest of the resulting surface points is
                    // returned.
                    ns!.Project(p, out var u, out var v);
                    var q = ns.Point(u, v);
                    if ((q - p).Length < bestD) { bestD = (q - p).Length; best = q; }
                }
                return best;
            };
        }

        /// <summary>The face of the edge on the hole's side. With alternate, the other of its
        /// faces; a face whose edges are all picked lies inside the loop, so the other one is
        /// taken; otherwise the face on whose inner loop the edge lies, else the first face.</summary>
        static Face2? HoleFace(Edge e, Face2[] faces, bool alternate = false,
            List<PathItemRef>? picked = null)
        {
            // An edge with a single face has no choice. The caller only calls with at least one
            // face.
            if (faces.Length < 2) return faces[0];
            if (alternate)                                 // try instead: the other of the two
            {
                var hole = HoleFace(e, faces, false, picked);
                return faces.FirstOrDefault(f => !ReferenceEquals(f, hole) && !f.IsSame(hole))
                    ?? faces[0];
            }
            if (picked is { Count: > 0 })
            {
                var inside = faces.Where(f => ((f.GetEdges() as object[]) ?? Array.Empty<object>())
                    .OfType<Edge>().All(x => PathBodies.Fingerprint(x) is { } r
                        && picked.Any(p => PathBodies.Matches(r, p)))).ToList();
                // Only a single face lying wholly inside the loop is decided. When both faces or
                // neither do, the coedge test below decides.
                if (inside.Count == 1)
                    return faces.First(f => !ReferenceEquals(f, inside[0]) && !f.IsSame(inside[0]));
            }
            try
            {
                foreach (var ce in (e.GetCoEdges() as object[]) ?? Array.Empty<object>())
                    if (((CoEdge)ce).GetLoop() is not Loop2 lp || lp.IsOuter())
                        continue;
                    else if (lp.GetFace() is Face2 f)
                        return f;
            }
            catch (Exception) { }
            return faces[0];
        }

        /// <summary>Worst distance from the face surface over the picked points.</summary>
        static double Deviation(Face2 f, Vec3[] ptsMm)
        {
            var worst = 0.0;
            // About 40 points are checked at most. The stride is length / 40, so 100 points are
            // checked at every 2nd index.
            for (int i = 0; i < ptsMm.Length; i += Math.Max(1, ptsMm.Length / 40))
            {
                var p = ptsMm[i] * JoinTolMm;
                if (f.GetClosestPointOn(p.X, p.Y, p.Z) is double[] q && q.Length >= 3)
                    worst = Math.Max(worst, (new Vec3(q[0], q[1], q[2]) - p).Length);
            }
            return worst;
        }

        /// <summary>Samples one piece about every SampleStepM: points and unit tangents into
        /// the span and, for a face reference, each sample placed on the face's surface with
        /// its tangent, inward direction and curvature terms; the inward side is chosen by
        /// probing the face beside the middle sample. HasCurvature is set for G2 only.</summary>
        static FillSpan Span(Segment seg, FillContinuity continuity,
            Dictionary<Face2, NurbsSurface?> surfaces)
        {
            var given = seg.Item!.Piece.Points.Select(p => p * JoinTolMm).ToList();
            if (ThinSamples && given.Count > 2)
            {
                // Keep only points about one sample step apart from the last one kept.
                var idx = new List<int> { 0 };
                for (int i = 1; i < given.Count;)
                {
                    var j = i;
                    while (j + 1 < given.Count && (given[j + 1] - given[idx[^1]]).Length <= SampleStepM * 1.05) j++;
                    idx.Add(j);
                    i = j + 1;
                }
                // A short last gap: move the point kept before the end to the middle of the
                // last two gaps' length.
                if (idx.Count >= 3)
                {
                    int a = idx[^3], b = idx[^2], c = idx[^1];
                    // A last gap under half a step would give a cramped sample. The second-to-last
                    // kept point moves to the point nearest half the arc length between the last
                    // three kept points.
                    if ((given[c] - given[b]).Length < SampleStepM * 0.5)
                    {
                        double total = 0;
                        for (int k = a; k < c; k++) total += (given[k + 1] - given[k]).Length;
                        double run = 0; int best = b; double bestErr = double.MaxValue;
                        for (int k = a + 1; k < c; k++)
                        {
                            run += (given[k] - given[k - 1]).Length;
                            if (System.Math.Abs(run - total / 2) < bestErr) { bestErr = System.Math.Abs(run - total / 2); best = k; }
                        }
                        idx[^2] = best;
                    }
                }
                given = idx.Select(i => given[i]).ToList();
            }
            var points = new List<Vec3> { given[0] };
            for (int k = 1; k < given.Count; k++)
            {
                // Each gap is split into ceil(gap / step) equal parts, at least one. The 1e-9
                // keeps a gap of exactly one step from rounding up to two: a 1.2 mm gap at 0.5 mm
                // gives 3 parts of 0.4 mm; with ThinSamples the step is 0.525 mm.
                var dense = Math.Max(1, (int)Math.Ceiling((given[k] - given[k - 1]).Length / (SampleStepM * (ThinSamples ? 1.05 : 1)) - 1e-9));
                for (int m = 1; m <= dense; m++)
                    points.Add(given[k - 1] + (given[k] - given[k - 1]) * (m / (double)dense));
            }
            // Points are reversed after densifying, so the samples come out the same in either
            // direction.
            if (seg.Reversed) points.Reverse();
            // A closed piece repeats its start point at the end. The repeated sample is dropped so
            // the wrap in Tangent pairs the last sample with the first.
            if (points.Count > 2
                && (points[0] - points[^1]).Length < 1e-9
                && seg.Item.Piece.Closed)
                points.RemoveAt(points.Count - 1);          // don't double-count the closing sample
            var span = new FillSpan
            {
                Name = seg.Label,
                Continuity = seg.Reference == null ? FillContinuity.G0 : continuity
            };
            var closedLoop = seg.Item.Piece.Closed;
            for (int k = 0; k < points.Count; k++)
                span.Samples.Add(new FillSample { Point = points[k], Tangent = Tangent(points, k, closedLoop) });
            if (seg.Reference == null) return span;
            if (!surfaces.TryGetValue(seg.Reference, out var ns))
            {
                var uv = (double[])seg.Reference.GetUVBounds();
                var par = ((Surface)seg.Reference.GetSurface()).GetBSurfParams2(false, false, uv, 1e-7, out _) as double[];
                // A null result is cached as well, so a face without a NURBS form is not converted
                // again for the next span on it.
                surfaces[seg.Reference] = ns = par == null ? null : NurbsSurface.FromPacked(par, true);
            }
            // Without a NURBS form of the face, no tangent or curvature can be read, so the span
            // drops to G0.
            if (ns == null) { span.Continuity = FillContinuity.G0; return span; }
            {
                int mid = span.Samples.Count / 2;
                double sign = 1;
                const double gap = 2e-4;    // 0.2 mm
                {
                    var mp = span.Samples[mid].Point;
                    ns.Project(mp, out var u, out var v);
                    var n = ns.Normal(u, v);
                    var across = n.Cross(span.Samples[mid].Tangent).Normalized();
                    double F(Vec3 q)
                    {
                        if (seg.Reference.GetClosestPointOn(q.X, q.Y, q.Z) is not double[] cp || cp.Length < 3)
                            return double.MaxValue;
                        return (new Vec3(cp[0], cp[1], cp[2]) - q).Length;
                    }
                    // The inward side is the one where a point 0.2 mm across the curve lands on
                    // the face. Off the face, GetClosestPointOn returns a point farther away, so
                    // the smaller distance marks the face side and the sign flips to match.
                    sign = F(mp + across * gap) < F(mp - across * gap) ? -1.0 : 1.0;
                }
                double hu = 0.5, hv = 0.5;
                // The first sample starts from a global projection. Each later sample searches
                // near the previous one's (u, v), which keeps neighbouring samples on the same
                // sheet of a surface that folds back close to itself.
                ns.Project(span.Samples[0].Point, out hu, out hv);
                for (int i = 0; i < span.Samples.Count; i++)
                {
                    var s = span.Samples[i];
                    OntoSurface(ns, s.Point, ref hu, ref hv);
                    var n = ns.Normal(hu, hv);
                    s.Tangent = (s.Tangent - n * n.Dot(s.Tangent)).Normalized();
                    // Every sample keeps the one sign found at the middle sample. The inward
                    // direction therefore stays on the same side of the curve along the span, even
                    // where the surface normal's own orientation would flip it.
                    s.Inward = n.Cross(s.Tangent).Normalized() * sign;
                    var t = s.Tangent.Cross(s.Inward).Normalized();
                    s.L = II(ns, hu, hv, s.Tangent, t);
                    s.N = II(ns, hu, hv, s.Inward, t);
                    // The twist term is the curvature along the 45° direction less the mean of L
                    // and N. This holds because κ(45°) = (L + N)/2 + M for unit tangent and inward
                    // directions at right angles.
                    s.M = II(ns, hu, hv, (s.Tangent + s.Inward).Normalized(), t) - (s.L + s.N) / 2;
                    s.HasCurvature = continuity == FillContinuity.G2;
                    span.Samples[i] = s;
                }
                return span;
            }
        }

        /// <summary>Moves (u, v) to the surface point closest to p, starting from the given
        /// parameters. When that search ends more than 0.02 mm off and on the parameter
        /// boundary, it retries from a global projection and from points just inside each
        /// boundary, keeping the closest result.</summary>
        static void OntoSurface(NurbsSurface ns, Vec3 p, ref double u, ref double v)
        {
            ns.ProjectNear(p, ref u, ref v, 1e-6);
            var dist = (ns.Point(u, v) - p).Length;
            var margin = (ns.UMax - ns.UMin) * 1e-9;
            var vm = (ns.VMax - ns.VMin) * 1e-9;
            bool atEdge = u <= ns.UMin + margin || u >= ns.UMax - margin
                || v <= ns.VMin + vm || v >= ns.VMax - vm;
            // A projection within 0.02 mm, or one ending inside the parameter range, is kept.
            // Retries are only worth their cost when the local search has stopped against a
            // boundary.
            if (dist <= 2e-5) return;
            if (!atEdge) return;
            // JoinTolMm here means 0.1 % of each parameter range. The retry starts sit that far
            // inside each boundary, keeping the current value of the other parameter.
            double du = (ns.UMax - ns.UMin) * JoinTolMm, dv = (ns.VMax - ns.VMin) * JoinTolMm;
            ns.Project(p, out var u1, out var v1);
            var cands = new List<(double u, double v)> { (u1, v1) };
            cands.Add((ns.UMin + du, v)); cands.Add((ns.UMax - du, v));
            cands.Add((u, ns.VMin + dv)); cands.Add((u, ns.VMax - dv));
            foreach (var c in cands)
            {
                var cu = c.u; var cv = c.v;
                var su = cu; var sv = cv;
                // The global projection is scored as it stands. Only the boundary starts are
                // refined by a local search.
                if (cu != u1 || cv != v1) ns.ProjectNear(p, ref su, ref sv, 1e-6);
                var cand = (ns.Point(su, sv) - p).Length;
                if (cand < dist) { dist = cand; u = su; v = sv; }
            }
        }

        /// <summary>Unit tangent at sample k: a central difference weighted for unevenly
        /// spaced neighbours (wrapping around on a closed piece), one-sided at an open
        /// piece's ends.</summary>
        internal static Vec3 Tangent(List<Vec3> p, int k, bool closed)
        {
            int n = p.Count;
            // On a closed piece every sample has two neighbours through the wrap, so the one-sided
            // ends only apply to open pieces.
            bool hasPrev = k > 0 || closed, hasNext = k < n - 1 || closed;
            if (!hasPrev) return (p[1] - p[0]).Normalized();
            if (!hasNext) return (p[n - 1] - p[n - 2]).Normalized();
            var a = p[(k - 1 + n) % n]; var b = p[(k + 1) % n];
            double da = (p[k] - a).Length, db = (b - p[k]).Length;
            // When a neighbour coincides with point k, the weights would divide by zero. The chord
            // between the two neighbours is used instead.
            if (da < 1e-12 || db < 1e-12) return (b - a).Normalized();
            // This is the weighted central difference for uneven spacing. With da = 1 and db = 3
            // it weights the back difference by 3/4 and the forward difference by 1/12 per unit,
            // so the nearer neighbour counts more.
            return ((b - p[k]) * (da / (db * (da + db))) + (p[k] - a) * (db / (da * (da + db))))
                .Normalized();
        }

        /// <summary>Normal curvature of the surface at (u,v) along x, with nRef fixing the
        /// sign of the surface normal.</summary>
        public static double NormalCurvature(NurbsSurface ns, double u, double v, Vec3 x,
            Vec3 nRef)
            => II(ns, u, v, x, nRef);

        /// <summary>Normal curvature of the surface at (u,v) along x: the second derivative
        /// along the parameter direction that maps to x, over its squared length, projected
        /// on the unit normal. Derivatives by central differences with a step of 1e-4 of the
        /// parameter range; nRef fixes the normal's sign.</summary>
        static double II(NurbsSurface ns, double u, double v, Vec3 x, Vec3 nRef)
        {
            double hu = 1e-4 * (ns.UMax - ns.UMin);
            double hv = 1e-4 * (ns.VMax - ns.VMin);
            Vec3 P(double a, double t) => ns.Point(u + a * hu, v + t * hv);
            var Q = P(0, 0);
            var Su = (P(1, 0) - P(-1, 0)) * (1.0 / (2 * hu));
            var Sv = (P(0, 1) - P(0, -1)) * (1.0 / (2 * hv));
            var Suu = (P(1, 0) + P(-1, 0) - Q * 2) * (1.0 / (hu * hu));
            var Svv = (P(0, 1) + P(0, -1) - Q * 2) * (1.0 / (hv * hv));
            var Suv = (P(1, 1) - P(1, -1) - P(-1, 1) + P(-1, -1)) * (1.0 / (4 * hu * hv));
            double E = Su.Dot(Su), F = Su.Dot(Sv), G = Sv.Dot(Sv);
            double x1 = Su.Dot(x), x2 = Sv.Dot(x);
            double det = E * G - F * F;
            // This solves E·p + F·q = x·Su and F·p + G·q = x·Sv. The result is the parameter
            // direction (p, q) whose image Su·p + Sv·q is the part of x lying in the tangent
            // plane.
            double p = (x1 * G - x2 * F) / det, q = (E * x2 - F * x1) / det;
            var xu = Su * p + Sv * q;                       // map the direction in
            var lin = Suu * (p * p) + Suv * (2 * p * q) + Svv * (q * q);
            var n = Su.Cross(Sv).Normalized();
            // nRef only picks the side of the normal, so the curvature is positive when the
            // surface bends toward nRef. The span code passes the lateral vector t, which points
            // along the normal as Tangent × Inward.
            if (n.Dot(nRef) < 0) n = -n;
            // The result is divided by |xu|² rather than |x|². The curvature therefore stays per
            // unit length even when x is not exactly in the tangent plane or not of unit length.
            return n.Dot(lin) / xu.Dot(xu);
        }

        // Length of the polyline through p.
        internal static double ChainLength(Vec3[] p)
            => Enumerable.Range(1, Math.Max(0, p.Length - 1))
                .Sum(i => (p[i] - p[i - 1]).Length);
    }
}
