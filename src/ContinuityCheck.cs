using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Measures how continuously faces join across edges. Each face is read as its B-spline
    /// surface, points are picked along the edge, the two surfaces are evaluated there and
    /// position, normal and curvature are compared.
    /// </summary>
    internal static class ContinuityCheck
    {
        sealed class FaceData
        {
            public NurbsSurface Ns;
            public string Error;
        }

        sealed class Candidate
        {
            public Edge Edge;
            public int Body;
            public List<Face2> Faces;
            public double[] Box;
            public List<Vec3> Pts;
            public bool Read;
        }

        // --- scope ---

        /// <summary>Picks may be faces, edges or bodies; everything else is ignored.</summary>
        public static List<Edge> EdgesOf(ModelDoc2 doc, IEnumerable<object> picks)
        {
            var list = new List<Edge>();
            var keys = new HashSet<string>();
            // Edges are keyed by persistent reference, so the same edge reached through several
            // picked faces or bodies is added once.
            Action<Edge> add = e => { if (e != null && keys.Add(FeatureReplace.KeyOf(doc.Extension.GetPersistReference3(e)))) list.Add(e); };
            foreach (var p in picks)
                if (p is Edge e) add(e);
                else if (p is Face2 f) foreach (var x in (object[])(f.GetEdges() ?? new object[0])) add(x as Edge);
                else if (p is Body2 b) foreach (var x in (object[])(b.GetEdges() ?? new object[0])) add(x as Edge);
            return list;
        }

        /// <summary>Solid and surface bodies that are not hidden, no matter which kind of part this is.</summary>
        public static List<Body2> VisibleBodies(ModelDoc2 doc)
        {
            // The document must be a part. Hidden bodies are excluded by the visible-only flag.
            var raw = ((PartDoc)doc).GetBodies2((int)swBodyType_e.swAllBodies, true) as object[] ?? new object[0];
            return raw.OfType<Body2>().Where(b => b.GetType() == (int)swBodyType_e.swSolidBody
                                               || b.GetType() == (int)swBodyType_e.swSheetBody).ToList();
        }

        /// <summary>The scene's flat distance per metre: a part's own size sets what counts as flat.</summary>
        public static double FlatPerM(ModelDoc2 doc)
        {
            double diag = 0.1;
            try
            {
                // If the box call throws, the 0.1 m default diagonal stands.
                var box = ((PartDoc)doc).GetPartBox(true) as double[];
                if (box != null && box.Length >= 6)
                    diag = Math.Max(1E-3, Math.Sqrt((box[3] - box[0]) * (box[3] - box[0])
                                                  + (box[4] - box[1]) * (box[4] - box[1])
                                                  + (box[5] - box[2]) * (box[5] - box[2])));
            }
            catch (COMException) { }
            // Flat distance scales inversely with the part's diagonal. A 0.1 m diagonal, which is
            // also the default when the box can't be read, gives 1/(10·0.1) = 1.0. The 1 mm floor
            // on the diagonal caps the value at 100.
            return 1.0 / (10.0 * diag);
        }

        // --- measurement ---

        /// <summary>
        /// Measures each edge once: edges between two different faces are graded as joins, edges
        /// with the same face on both sides count as seams. With the pairing option each open edge
        /// is also measured against nearby edges of other bodies.
        /// </summary>
        public static ContinuityRun Measure(SldWorks app, ModelDoc2 doc, List<Edge> edges,
            ContinuitySettings s, SwProgress progress)
        {
            var sw = Stopwatch.StartNew();
            var visible = VisibleBodies(doc);
            var run = new ContinuityRun { FlatPerM = FlatPerM(doc) };
            if (edges == null)
                edges = visible.SelectMany(b => ((object[])(b.GetEdges() ?? new object[0])).OfType<Edge>()).ToList();
            run.Edges = edges.Count;
            var tol = s.Tolerances(run.FlatPerM);
            var faces = new Dictionary<Face2, FaceData>();

            // Each edge once; edges with a single face are collected rather than measured now,
            // as they may pair with an edge of another body.
            var unpaired = new List<(Edge Edge, Face2 Face, List<Vec3> Pts)>();
            var token = progress?.Token ?? CancellationToken.None;
            for (int n = 0; n < edges.Count; n++)
            {
                // A cancelled run is still returned with whatever was measured so far.
                if (token.IsCancellationRequested) { run.Cancelled = true; break; }
                progress?.Report("measuring the edges", n, edges.Count);
                var e = edges[n];
                var adjacent = ((object[])(e.GetTwoAdjacentFaces2() ?? new object[0])).OfType<Face2>().ToList();
                if (adjacent.Count == 2 && ReferenceEquals(adjacent[0], adjacent[1]))
                {   // an edge given as a ring has one face listed twice: a seam
                    run.Seams++;
                    continue;
                }
                var pts = Points(e, s.Samples);
                // An edge with no usable points counts toward the edge total but as neither seam
                // nor join.
                if (pts == null) continue;
                // Single-face edges wait until every edge has been seen, so candidates from all
                // bodies are available.
                if (adjacent.Count == 1) unpaired.Add((e, adjacent[0], pts));
                else if (adjacent.Count == 2)
                {   // the same face on both sides is a seam, not a join
                    if (Same(app, adjacent[0], adjacent[1])) run.Seams++;
                    else run.Joins.Add(Join(e, null, adjacent[0], adjacent[1], pts, null, s, tol, faces, run));
                }
            }

            if (s.PairOpenEdges && unpaired.Count > 0 && !run.Cancelled)
            {
                progress?.Report("pairing open edges", 0, unpaired.Count);
                var cands = new List<Candidate>();
                for (int b = 0; b < visible.Count; b++)
                    foreach (var c in ((object[])(visible[b].GetEdges() ?? new object[0])).OfType<Edge>())
                    {
                        var adj = ((object[])(c.GetTwoAdjacentFaces2() ?? new object[0])).OfType<Face2>().ToList();
                        // Candidates are open edges and real joins. A ring edge listing one face
                        // twice is left out.
                        if (adj.Count == 1 || (adj.Count == 2 && !ReferenceEquals(adj[0], adj[1])))
                            cands.Add(new Candidate { Edge = c, Body = b, Faces = adj, Box = BoxOfEdge(c) });
                    }
                // Points two sides of a real seam share a place; anything within ten gaps is a candidate.
                double search = Math.Max(1E-4, 10.0 * tol.GapM);
                var consumed = new HashSet<(Edge, Edge)>();
                for (int n = 0; n < unpaired.Count; n++)
                {
                    if (token.IsCancellationRequested) { run.Cancelled = true; break; }
                    progress?.Report("pairing open edges", n, unpaired.Count);
                    var (e, face, pts) = unpaired[n];
                    var own = e.GetBody();
                    // This is -1 when the edge's body is not among the visible ones, in which case
                    // no candidate is skipped for sharing its body.
                    int ownIdx = visible.FindIndex(b => Same(app, b, own));
                    var eBox = Box(pts, search);
                    // The same station picks the join will sample, so proximity is judged at the
                    // points that get measured.
                    var eidx = ContinuityMeasure.Pick(pts, s.Samples);
                    bool paired = false;
                    foreach (var c in cands)
                    {
                        if (c.Body == ownIdx || ReferenceEquals(c.Edge, e)) continue;
                        // Keyed in reverse order on purpose. If the candidate was already measured
                        // as the open edge against this one, the pair is counted as paired but not
                        // measured a second time.
                        if (consumed.Contains((c.Edge, e))) { paired = true; continue; }
                        if (!Overlaps(eBox, c.Box)) continue;
                        if (c.Pts == null && !c.Read) { c.Pts = Points(c.Edge, s.Samples); c.Read = true; }
                        if (c.Pts == null) continue;
                        // A stretch counts as "near" only at picked stations within the search
                        // distance of the candidate's polyline. Touching at one end is not enough.
                        int near = eidx.Count(k => ContinuityMeasure.DistanceTo(pts[k], c.Pts, out _) <= search);
                        // At least two stations, and a fifth of them, must be near. With 20
                        // stations that is 4, and with 6 stations it is 2.
                        if (near < Math.Max(2, eidx.Count / 5)) continue;
                        // Of the partner's faces, the one measured cleanly and meeting at the smallest angle.
                        int unreadableBefore = run.Unreadable;
                        var j = c.Faces.Select(f => Join(e, c.Edge, face, f, pts, c.Pts, s, tol, faces, run, search))
                                       .OrderBy(x => x.Note != null || x.Samples.Count == 0)
                                       .ThenBy(x => x.Result.MaxAngleDeg)
                                       .First();
                        // Only the join that is kept counts toward the unreadable total.
                        run.Unreadable = unreadableBefore;
                        if (Read(j.FaceA, faces).Ns == null || Read(j.FaceB, faces).Ns == null) run.Unreadable++;
                        run.Joins.Add(j);
                        consumed.Add((e, c.Edge));
                        paired = true;
                    }
                    // An open edge that no candidate came near enough to is counted here, and no
                    // join is produced.
                    if (!paired) run.OpenAlone++;
                }
            }
            run.Seconds = sw.Elapsed.TotalSeconds;
            return run;
        }

        /// <summary>Re-grades a run in place from its samples alone, for when thresholds change.</summary>
        public static void Reclassify(ContinuityRun run, ContinuitySettings s)
        {
            var tol = s.Tolerances(run.FlatPerM);
            foreach (var j in run.Joins)
                if (j.Note == null) j.Result = ContinuityMeasure.Classify(j.Samples, tol);
        }

        /// <summary>
        /// Reference equality is checked first to skip the COM comparison in the common case.
        /// </summary>
        static bool Same(SldWorks app, object a, object b) => a == b || app.IsSame(a, b) == 1;

        static ContinuityJoin Join(Edge e, Edge partner, Face2 a, Face2 b, List<Vec3> pts,
            List<Vec3> partnerPts, ContinuitySettings s, JoinTolerances tol,
            Dictionary<Face2, FaceData> faces, ContinuityRun run, double search = 1E-4)
        {
            var j = new ContinuityJoin { Edge = e, Partner = partner, FaceA = a, FaceB = b,
                                         Points = pts, LengthM = Length(pts) };
            var da = Read(a, faces);
            var db = Read(b, faces);
            if (da.Ns == null || db.Ns == null)
            {
                j.Note = "a face could not be read as NURBS: " + (da.Error ?? db.Error);
                run.Unreadable++;
                return j;
            }
            var idx = ContinuityMeasure.Pick(pts, s.Samples);
            if (idx.Count == 0) { j.Note = "the edge has no length"; return j; }

            // Which side of the edge each face lies on is taken from closest-point distances at the
            // middle station; when that cannot tell, the stations a quarter of the way from either
            // end are tried.
            int sideA = 0, sideB = 0;
            foreach (int probe in Order(idx))
            {
                var tangent = ContinuityMeasure.Tangent(pts, probe);
                // When measuring across to a partner edge, face B lies along the partner. So its
                // side is probed at the nearest point of the partner's polyline, not on this edge.
                var mid = partnerPts != null ? Foot(pts[probe], partnerPts) : pts[probe];
                sideA = Side(a, da.Ns, pts[probe], tangent, j.LengthM);
                sideB = Side(b, db.Ns, mid, tangent, j.LengthM);
                if (sideA != 0 && sideB != 0) break;
            }
            if (sideA == 0 || sideB == 0)
            {
                j.Note = "could not tell which side of the edge the faces lie on";
                return j;
            }

            j.Samples = ContinuityMeasure.Sample(da.Ns, db.Ns, pts, idx, sideA, sideB, partnerPts, 1E-5, search);
            j.Result = ContinuityMeasure.Classify(j.Samples, tol);
            // Result is still set from an empty sample list, so the note is what marks it as
            // unmeasured.
            if (j.Samples.Count == 0)
                j.Note = "no sample lies on both faces";
            return j;
        }

        static IEnumerable<int> Order(List<int> picks)
        {
            int mid = picks.Count / 2;
            // With one or two stations only the middle is tried. With 4 stations the order is
            // index 2, then 1, then 3.
            yield return picks[mid];
            if (picks.Count > 2)
            {
                yield return picks[picks.Count / 4];          // a quarter of the way along
                yield return picks[3 * picks.Count / 4];      // and symmetric, for the other end
            }
        }

        /// <summary>The nearest point on a polyline to a point, whatever its distance.</summary>
        static Vec3 Foot(Vec3 p, List<Vec3> poly)
        {
            ContinuityMeasure.DistanceTo(p, poly, out var q);
            return q;
        }

        /// <summary>
        /// Which side of the edge a face lies on: +1 along the normal crossed with the tangent,
        /// -1 against it, 0 when the probes cannot tell. The probe tries both directions across
        /// the tangent.
        /// </summary>
        static int Side(Face2 face, NurbsSurface ns, Vec3 p, Vec3 tangent, double length)
        {
            double Off(Vec3 q)
            {
                var cp = face.GetClosestPointOn(q.X, q.Y, q.Z) as double[];
                return (cp == null || cp.Length < 3) ? double.MaxValue
                    : ((new Vec3(cp[0], cp[1], cp[2]) - q).Length);
            }
            ns.Project(p, out var u, out var v);
            var outward = ns.Normal(u, v);
            // Across the curve, lying in the surface.
            var across = outward.Cross(tangent);
            var lateral = across.Normalized();
            // Probe step is 5% of the edge length, clamped to 1E-6 to 5E-5 m. A 0.4 mm edge gives
            // 2E-5 m, and any edge of 1 mm or more gives 5E-5 m.
            double h = Math.Max(1E-6, Math.Min(5E-5, 0.05 * length));
            double z1 = Off(p + lateral * h), z2 = Off(p - lateral * h);
            // A difference indistinguishable from noise is no difference at all.
            if (Math.Abs(z1 - z2) < 0.2 * h) return 0;
            return z1 < z2 ? 1 : -1;
        }

        /// <summary>A face's surface as B-splines; a plane is written exactly as a degree-1 NURBS.</summary>
        static FaceData Read(Face2 f, Dictionary<Face2, FaceData> faces)
        {
            if (faces.TryGetValue(f, out var known)) return known;
            var r = new FaceData();
            try
            {
                var bounds = (double[])f.GetUVBounds();
                var surf = (Surface)f.GetSurface();
                // Tried in turn, since no single tolerance suits trim curves and analytic surfaces alike.
                foreach (var (trimmed, tol) in new[] { (false, 1E-9), (false, 1E-7), (true, 1E-7) })
                {
                    var raw = surf.GetBSurfParams2(trimmed, false, bounds, tol, out _) as double[];
                    if (raw != null) { r.Ns = NurbsSurface.FromPacked(raw, true); break; }
                }
                // Used only when every B-spline attempt has failed.
                if (r.Ns == null && surf.IsPlane()) r.Ns = Plane(surf, bounds);
                if (r.Ns == null) r.Error = "no B-spline data";
            }
            catch (Exception ex) when (ex is COMException || ex is InvalidCastException
                                       || ex is ArgumentException || ex is IndexOutOfRangeException)
            { r.Error = ex.Message; }
            // Failures are cached as well, so a face that cannot be read is tried only once per
            // run.
            faces[f] = r;
            return r;
        }

        static NurbsSurface Plane(Surface surf, double[] uv)
        {
            var cp = new double[2, 2, 3];
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                {
                    // Bounds are ordered umin, umax, vmin, vmax. The four corners of the UV
                    // rectangle become the control points of the bilinear patch.
                    if (!(surf.Evaluate(uv[i], uv[2 + j], 0, 0) is double[] e) || e.Length < 3) return null;
                    for (int k = 0; k < 3; k++)
                        cp[i, j, k] = e[k];
                }
            // A clamped degree-1 knot vector on [0,1] gives exactly two control points per
            // direction.
            var kn = new double[] { 0, 0, 1, 1 };
            return NurbsSurface.FromControlPoints(cp, 1, kn, kn);
        }

        // --- edge geometry in metres ---

        /// <summary>The edge's points in metres, refined so the measurement is the surface's doing.</summary>
        static List<Vec3> Points(Edge e, int samples)
        {
            // EdgePoints works in millimetres, and everything after this is in metres.
            List<Vec3> Mm(List<Vec3> l) => l == null ? null : l.Select(p => p * 1E-3).ToList();
            var pts = Mm(WrapBuilder.EdgePoints(e, 5.0, 1E-3));
            if (pts == null || pts.Count < 2) return null;
            double len = Length(pts);
            if (len <= 0) return null;
            // Anything coarser slopes along its chords, which the normal comparison reads as two faces
            // meeting at an angle when they are one.
            if (pts.Count < 3 * samples)
                pts = Mm(WrapBuilder.EdgePoints(e, Math.Max(2E-3, len * 1E3 / (4 * samples)),
                                                1E-3)) ?? pts;
            return pts;
        }

        static double Length(IList<Vec3> pts)
        {
            double len = 0;
            for (int i = 1; i < pts.Count; i++) len += (pts[i] - pts[i - 1]).Length;
            return len;
        }

        static double[] Box(IList<Vec3> pts, double grow)
        {
            var b = new[] { double.MaxValue, double.MaxValue, double.MaxValue,
                            double.MinValue, double.MinValue, double.MinValue };
            foreach (var p in pts)
            {
                b[0] = Math.Min(b[0], p.X); b[1] = Math.Min(b[1], p.Y); b[2] = Math.Min(b[2], p.Z);
                b[3] = Math.Max(b[3], p.X); b[4] = Math.Max(b[4], p.Y); b[5] = Math.Max(b[5], p.Z);
            }
            // Grown on every side so edges within the search distance still overlap.
            for (int i = 0; i < 3; i++) { b[i] -= grow; b[i + 3] += grow; }
            return b;
        }

        /// <summary>A cheap reject box from the edge's endpoints and midpoint, grown by the edge's span.</summary>
        static double[] BoxOfEdge(Edge e)
        {
            try
            {
                var cp = e.GetCurveParams3();
                var a = (double[])cp.StartPoint; var b = (double[])cp.EndPoint;
                var pts = new List<Vec3> { new Vec3(a[0], a[1], a[2]), new Vec3(b[0], b[1], b[2]) };
                var mid = ((Curve)e.GetCurve()).Evaluate2((cp.UMinValue + cp.UMaxValue) / 2.0, 0) as double[];
                if (mid != null) pts.Add(new Vec3(mid[0], mid[1], mid[2]));
                // Grown by the larger of the start-to-end and start-to-midpoint distances, at
                // least 0.1 mm. On a closed edge, start and end coincide and the midpoint still
                // supplies the size.
                double span = Math.Max((pts[1] - pts[0]).Length,
                              Math.Max((pts.Last() - pts[0]).Length, 1E-4));
                return Box(pts, span);
            }
            catch (Exception ex) when (ex is COMException || ex is InvalidCastException) { return null; }
        }

        /// <summary>
        /// A missing box never rejects, so an edge whose curve could not be read is always
        /// considered.
        /// </summary>
        static bool Overlaps(double[] a, double[] b) =>
            b == null || (a[0] <= b[3] && b[0] <= a[3] && a[1] <= b[4] && b[1] <= a[4] && a[2] <= b[5] && b[2] <= a[5]);
    }
}
