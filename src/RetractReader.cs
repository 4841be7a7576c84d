using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Reads the picked body once: its faces, the open edges of the surface, their curves, and the surface of each face near a
    /// retracted edge. It is kept between calls, and each face's surface is fetched only the first time that face is needed,
    /// because that is what takes the time.
    /// </summary>
    public sealed class RetractReader
    {
        /// <summary>
        /// Edge points are kept in millimetres; they are scaled by this when handed on as metres.
        /// </summary>
        private const double Mm = 0.001;           // the model is metres, the tolerances and the shape are millimetres
        private readonly SldWorks _app;
        private readonly Body2 _body;
        public readonly List<Face2> Faces;
        public readonly List<Edge> Open;
        /// <summary>
        /// Unreadable open edges get no piece, so a piece's index need not equal its edge's index
        /// in Open.
        /// </summary>
        private readonly List<PathPiece> _pieces;  // one per open edge, in Open's order
        private readonly int[] _openOfItem;        // piece index -> index into Open
        /// <summary>
        /// Chained from every open edge of the body, once, in metres.
        /// </summary>
        private readonly List<RetractOutline.Boundary> _outline;
        private readonly RetractOutline.FaceInput[] _inputs;
        private readonly double[][] _raws;
        private readonly double[][] _boxes;        // each face's bounding box, x0 y0 z0 x1 y1 z1, in metres
        private readonly List<Edge> _read = new List<Edge>();           // edges already read
        private readonly List<List<Vec3>> _readPts = new List<List<Vec3>>(); // their points, in _read's order
        public string Timing { get; private set; } = "";
        /// <summary>How long the outline took to build.</summary>
        public double OutlineMs { get; private set; }
        private void Mark(Stopwatch clock, string what) { Timing += string.Format("{0} {1:0} ms; ", what, clock.Elapsed.TotalMilliseconds); clock.Restart(); }

        public RetractReader(SldWorks app, Body2 body)
        {
            _app = app; _body = body;
            var clock = Stopwatch.StartNew();
            Faces = ((object[])body.GetFaces() ?? new object[0]).Cast<Face2>().ToList();
            var all = ((object[])body.GetEdges() ?? new object[0]).Cast<Edge>().ToList();
            // An edge is open when exactly one face lies on it: a boundary of the surface, not a
            // seam between two faces.
            Open = all.Where(e => ((object[])((IEdge)e).GetTwoAdjacentFaces2() ?? new object[0]).Count(x => x is Face2) == 1).ToList();
            Mark(clock, string.Format("{0} faces, {1} edges ({2} open)", Faces.Count, all.Count, Open.Count));

            _pieces = new List<PathPiece>();
            var mapped = new List<int>();
            for (int i = 0; i < Open.Count; i++)
            {
                // A piece's Item is its own index in _pieces, so it can be mapped back to Open
                // through _openOfItem.
                PathPiece p = Piece(Open[i], _pieces.Count);
                if (p != null) { _pieces.Add(p); mapped.Add(i); }
            }
            Mark(clock, "open edges read");
            _openOfItem = mapped.ToArray();
            // Loops fills LoopNote, which the checks below read; it has to run before them.
            _outline = Loops(_pieces, out string issue);
            if (issue != null)
            {
                throw new InvalidOperationException("the surface's open edges do not form closed loops: " + issue);
            }
            // Even with no chaining error, an outline with no closed loop, or any chain left open,
            // stops the read.
            if (_pieces.Count > 0 && (_outline.Count == 0 || (LoopNote != null && LoopNote.Contains("do not close"))))
            {
                // The reason the loops do not close is the whole point of this error, so it is
                // written where the user can read it, with the edges it was worked out from.
                Log.Warn("Retract Surface", "open edges do not close (" + (LoopNote ?? "no loop") + ")" + Ends(_pieces, Open.Count) + EdgeFacts(Open), null);
                throw new InvalidOperationException("the surface's open edges do not form closed loops (" + (LoopNote ?? "no loop") + ")");
            }
            if (LoopNote != null) { Mark(clock, "outline: " + LoopNote); }
            _inputs = new RetractOutline.FaceInput[Faces.Count];
            _raws = new double[Faces.Count][];
            // Boxes are fetched for every face up front, because they are cheap and pick which
            // faces are read in full.
            _boxes = Faces.Select(f => (double[])f.GetBox()).ToArray();
            Mark(clock, "outline, boxes");
        }

        /// <summary>
        /// IsSame covers a body handed back as a new object for the same entity.
        /// </summary>
        public bool Is(Body2 body) { return ReferenceEquals(body, _body) || _app.IsSame(body, _body) == 1; }

        /// <summary>The distance (in mm) retracted along each open edge, from the picked items'
        /// own stored distances, faces first and edges after. <paramref name="picked"/> is whatever the
        /// control returns: Edge for an edge, Face2 for a face.</summary>
        public double[] Distances(IList<object> picked, RetractSettings s, out int skipped)
        {
            var dist = new double[Open.Count];
            skipped = 0;
            // Aim each pick at its own item, by what it is; failing that, the item at the same place in the list.
            var chosen = new RetractItem[picked == null ? 0 : picked.Count];
            for (int i = 0; i < chosen.Length; i++)
            {
                var e = picked[i] as Edge;
                if (e != null)
                {
                    // An edge matches by its geometry: picking that edge a second time
                    // gives a new Edge object, so object identity alone is not enough.
                    var fingerprint = RetractItem.EdgeRef(e);
                    chosen[i] = s.Items.FirstOrDefault(x => x.IsEdge(fingerprint));
                }
                else { object o = picked[i]; chosen[i] = s.Items.FirstOrDefault(x => x.Is(o)); }
                // When nothing matches, the pick falls back to the item at the same position in
                // the list, or to NewDistanceMm if there is none.
                chosen[i] = chosen[i] ?? (i < s.Items.Count ? s.Items[i] : null);
            }
            // Faces first, then edges: an edge picked on its own keeps its own distance
            // over that of a picked face it belongs to.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < chosen.Length; i++)
                {
                    // Negative stored distances count as zero: no retraction.
                    double d = Math.Max(0, chosen[i]?.DistanceMm ?? s.NewDistanceMm);
                    if (pass == 0)
                    {
                        var f = picked[i] as Face2;
                        if (f != null)
                        {
                            // Only the face's open edges take its distance; its edges shared with
                            // other faces are not in Open.
                            foreach (var e in (object[])f.GetEdges() ?? new object[0])
                            {
                                int k = Open.FindIndex(o => same(o, (Edge)e));
                                if (k >= 0) { dist[k] = d; }
                            }
                            continue;
                        }
                    }
                    if (pass == 1)
                    {
                        object o = picked[i];
                        var e = o as Edge;
                        if (e != null)
                        {
                            // An edge that is not open on this body cannot be retracted, so it is
                            // counted in skipped.
                            int k = Open.FindIndex(x => same(x, e));
                            if (k >= 0) { dist[k] = d; }
                            else { skipped++; }
                        }
                    }
                }
            }
            return dist;
        }

        /// <summary>The face's surface, read the first time it is needed.</summary>
        public RetractOutline.FaceInput Input(int face)
        {
            // A face's surface is read once and kept, for later calls to reuse.
            if (_inputs[face] != null) { return _inputs[face]; }
            var f = Faces[face];
            var clock = Stopwatch.StartNew();
            double[] uv = (double[])f.GetUVBounds();
            // A face whose surface data comes back null stops the read, naming the face by its
            // one-based number.
            var srf = ((Surface)f.GetSurface()).GetBSurfParams2(false, false, uv, 1e-7, out _) as double[]
                      ?? throw new InvalidOperationException(string.Format("SOLIDWORKS gave no surface data for face {0}.", face + 1));
            _raws[face] = srf;
            var surface = NurbsSurface.FromPacked(srf, true);
            Mark(clock, string.Format("face {0} surface {1}x{2}, {3}x{4} points", face + 1, surface.UOrder, surface.VOrder, surface.NU, surface.NV));
            // The face's own edges, chained into its loops.
            var pieces = new List<PathPiece>();
            foreach (Edge e in (object[])f.GetEdges() ?? new object[0])
            {
                PathPiece p = Piece(e, pieces.Count);
                if (p != null) { pieces.Add(p); }
            }
            // A face's boundary is even closed around a hole, so anything less than a loop is a read that failed.
            List<RetractOutline.Boundary> loops = Loops(pieces, out _);
            if (pieces.Count > 0 && (loops.Count == 0 || (LoopNote != null && LoopNote.Contains("do not close"))))
            {
                throw new InvalidOperationException(string.Format("the edges of face {0} do not form closed loops ({1})", face + 1, LoopNote ?? "no loop"));
            }
            Mark(clock, string.Format("its {0} loop(s) of {1} points", loops.Count, loops.Sum(l => l.Points.Count)));
            var inside = InsideOf(f);
            Mark(clock, "a point on it");
            return _inputs[face] = new RetractOutline.FaceInput { Surface = surface, Loops = loops, Inside = inside };
        }

        /// <summary>The retracted outline, built from the faces near a retracted edge; <paramref name="near"/> lists those faces.</summary>
        public RetractOutline.Result Outline(double[] dist, RetractSettings s, out List<int> near)
        {
            // The distance retracted along a piece, in metres.
            double item(int k)
            {
                // A piece with no mapped open edge retracts nothing.
                if (k < 0 || k >= _openOfItem.Length || _openOfItem[k] < 0) { return 0; }
                return dist[_openOfItem[k]] * Mm;
            }
            // The step is never under 0.05 mm, the same floor the setting declares.
            double step = Math.Max(0.05, s.StepMm) * Mm;
            near = new List<int>();
            // Only the faces near a retracted edge can change by it, and only those need reading.
            var items = new List<(double[] Box, double Reach)>();
            for (int i = 0; i < _pieces.Count; i++)
            {
                double r = item(i);
                if (r <= 0) { continue; }
                var pts = _pieces[i].Points;
                var box = new double[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
                foreach (var p in pts)
                {
                    box[0] = Math.Min(box[0], p.X * Mm); box[1] = Math.Min(box[1], p.Y * Mm); box[2] = Math.Min(box[2], p.Z * Mm);
                    box[3] = Math.Max(box[3], p.X * Mm); box[4] = Math.Max(box[4], p.Y * Mm); box[5] = Math.Max(box[5], p.Z * Mm);
                }
                // Reach is the distance plus two steps, so a 5 mm retract at a 0.5 mm step tests
                // boxes within 6 mm of the edge.
                items.Add((box, r + 2 * step));
            }
            for (int i = 0; i < Faces.Count; i++)
            {
                double[] b = _boxes[i];
                // A face is near when its box overlaps any retracted edge's box grown by that
                // edge's reach; a face with no box is always read.
                if (b == null || items.Any(r => !(b[0] > r.Box[3] + r.Reach || b[3] < r.Box[0] - r.Reach
                    || b[1] > r.Box[4] + r.Reach || b[4] < r.Box[1] - r.Reach || b[2] > r.Box[5] + r.Reach || b[5] < r.Box[2] - r.Reach)))
                {
                    near.Add(i);
                }
            }
            var inputs = near.Select(Input).ToList();
            if (RetractFeature.DumpPath != null)
            {
                RetractDump.Write(RetractFeature.DumpPath, near.Select(f => _raws[f]).ToList(), inputs,
                    _outline, item, s.RoundCorners, step);
            }
            var clock = Stopwatch.StartNew();
            var result = RetractOutline.Build(inputs, _outline, item, s.RoundCorners, step);
            OutlineMs = clock.Elapsed.TotalMilliseconds;
            return result;
        }

        /// <summary>An edge as a path piece in millimetres, read once and kept (closed if it comes back on itself).</summary>
        private PathPiece Piece(Edge e, int index)
        {
            // Identity is tried first, because IsSame calls into SOLIDWORKS and is slower.
            int j = _read.FindIndex(x => ReferenceEquals(x, e));
            if (j < 0) { j = _read.FindIndex(x => _app.IsSame(x, e) == 1); }
            if (j < 0) { _read.Add(e); _readPts.Add(EdgePts(e, 1e-6)); j = _read.Count - 1; }
            var pts = _readPts[j];
            if (pts == null || pts.Count < 2) { return null; }
            // Closed only when there are more than three points, so a degenerate two-point edge
            // that starts and ends in one place is not a loop.
            return new PathPiece { Points = pts.ToArray(), Item = index, Closed = pts.Count > 3 && (pts[0] - pts[pts.Count - 1]).Length < 1e-6 };
        }

        /// <summary>An edge's whole curve, tessellated to a chord so a circle is a circle. If SOLIDWORKS
        /// does not give that back, the edge is walked carefully instead.</summary>
        internal static List<Vec3> EdgePts(Edge edge, double chord)
        {
            return WrapBuilder.Tessellated(edge, chord, Mm) ?? WrapBuilder.EdgePointsCareful(edge, 0.5, Mm);
        }

        /// <summary>A point well inside the face: the centroid of a triangle of it (metres).</summary>
        private static Vec3? InsideOf(Face2 f)
        {
            var tri = f.GetTessTriangles(true) as float[];
            // The centroid of the face's first triangle, which lies inside that triangle and so on
            // the face.
            if (tri != null && tri.Length >= 9) { return new Vec3((tri[0] + tri[3] + tri[6]) / 3.0, (tri[1] + tri[4] + tri[7]) / 3.0, (tri[2] + tri[5] + tri[8]) / 3.0); }
            return null;
        }

        /// <summary>How the read edges end up, for the log: how many were read, and where each begins and ends.</summary>
        private static string Ends(List<PathPiece> pieces, int edges)
        {
            return string.Format(" — {0} of {1} edge(s) read: ", pieces.Count, edges) + string.Join("; ", pieces.Select(x =>
                string.Format("{0} points {1} to {2}{3}", x.Points.Length, FormatPoint(x.Points[0]), FormatPoint(x.Points[x.Points.Length - 1]),
                x.Closed ? " closed" : "")));
        }
        /// <summary>Each edge, from SOLIDWORKS itself: where its curve ends, where its vertices are
        /// and the curve's points at its parameters, in millimetres. Written when the open edges do not close.</summary>
        private static string EdgeFacts(List<Edge> edges)
        {
            // CurveParamData.StartPoint is metres, like every other point this feature uses.
            string m(double[] p) { return p == null || p.Length < 3 ? "none"
                : string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", p[0] * 1000, p[1] * 1000, p[2] * 1000); }
            var sb = new StringBuilder(" | SOLIDWORKS: ");
            foreach (var e in edges)
            {
                try
                {
                    CurveParamData data = ((IEdge)e).GetCurveParams3();
                    var curve = ((IEdge)e).GetCurve() as Curve;
                    var sv = (((IEdge)e).GetStartVertex() as Vertex)?.GetPoint() as double[];
                    var ev = (((IEdge)e).GetEndVertex() as Vertex)?.GetPoint() as double[];
                    var cs = curve == null ? null : ((ICurve)curve).Evaluate2(data.UMinValue, 0) as double[];
                    var ce = curve == null ? null : ((ICurve)curve).Evaluate2(data.UMaxValue, 0) as double[];
                    // Any failure reading an edge is written in its place, so one bad edge does
                    // not stop the log of the rest.
                    sb.Append(string.Format("[curve ends {0} {1}, vertices {2} {3}, at its parameters {4:0.####} / {5:0.####} {6} {7}, sense {8}, type {9}] ",
                        m(data.StartPoint as double[]), m(data.EndPoint as double[]), m(sv), m(ev),
                        data.UMinValue, data.UMaxValue, m(cs), m(ce), data.Sense, data.CurveType));
                }
                catch (Exception ex) { sb.Append("[" + ex.Message + "] "); }
            }
            return sb.ToString();
        }

        /// <summary>The chained boundary in millimetres; what went wrong is left in <see cref="LoopNote"/>
        /// and <paramref name="err"/>. Nothing is thrown here.</summary>
        private static List<RetractOutline.Boundary> Loops(List<PathPiece> pieces, out string err)
        {
            var loops = new List<RetractOutline.Boundary>();
            List<PathChain> chains = null;
            LoopNote = null;
            err = null;
            // One SOLIDWORKS edge is one entry, so its own rounding is 1e-6 m; the larger values only
            // matter where the model is broken (gaps, or edges drawn as separate pieces).
            foreach (double tol in new[] { 0.01, 0.03, 0.1, 0.3, 1.0 })
            {
                chains = PathLayout.Join(pieces, tol, false, 5, out err);
                if (err == null && chains.Count > 0 && chains.All(c => c.Closed))
                {
                    if (tol > 0.01) { LoopNote = string.Format("edge ends joined within {0} mm", tol); }
                    break;
                }
            }
            // After all five tolerances, err and chains hold the result of the loosest try, 1 mm.
            if (err != null) { LoopNote = "edges not chained: " + err; return loops; }
            if (chains.Any(c => !c.Closed))
            {
                // Open chains are unusable for a loop, so they are reported
                // and the loops are drawn from whatever does join up.
                LoopNote = string.Format("{0} chain(s) of edges do not close", chains.Count(c => !c.Closed));
            }
            foreach (var chain in chains.Where(c => c.Closed))
            {
                var loop = new RetractOutline.Boundary();
                foreach (var (piece, reversed) in chain.Pieces)
                {
                    var pts = reversed ? piece.Points.Reverse().ToArray() : piece.Points;
                    // Each piece's last point is left out, since it is the next piece's first;
                    // each point records the piece it came from.
                    for (int k = 0; k < pts.Length - 1; k++) { loop.Points.Add(pts[k] * Mm); loop.Edge.Add(piece.Item); }
                }
                loops.Add(loop);
            }
            return loops;
        }

        /// <summary>True where the arguments are the same entity: SOLIDWORKS returns a new object for an
        /// edge it hands back, so object equality alone is not enough.</summary>
        private bool same(object a, object b) { return ReferenceEquals(a, b) || _app.IsSame(a, b) == 1; }
        /// <summary>What the last chaining of edges noted: a wider join tolerance, or chains that do not close.</summary>
        [ThreadStatic] internal static string LoopNote;
        internal static string FormatPoint(Vec3 q) { return string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", q.X, q.Y, q.Z); }
    }
}
