using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The domain onto which a displacement is laid: point → 2D.
    ///   UV:           u, v along the face (centre-line length), shifted so (0,0) at its centre; one face only
    ///   Flattened:    isometric unfold — length and angle kept (all faces of the group)
    ///   Cylindrical:  x along the axis, y the angle around it (open or closed)
    ///   Projection:   x, y = planar coordinates along the projection direction
    /// </summary>
    public sealed class DisplaceDomain
    {
        private IList<DisplaceFace> _faces;
        private FlatMesh _flat;
        private CylinderMapping _cyl;
        private PlaneMapping _proj;
        private MeshDistance _near;          // which face is nearest, for projection
        private double[] _uPar, _uLen, _vPar, _vLen;
        private MappingFrame _frame = MappingFrame.Identity;
        private List<FaceOutline> _faceOutlines;
        private List<SegmentSet> _faceEdges;
        private SegmentSet _surfaceEdges;
        private double _sharpAngleBuilt = double.NaN;
        private SegmentSet _outerOnly, _sharpOnly;

        public MappingMode Mode { get; private set; }
        /// <summary>
        /// The laid-out footprint, in the final orientation.
        /// </summary>
        public FaceOutline Outline { get; private set; }

        public Vec2 Min { get { return Outline.Min; } }
        public Vec2 Max { get { return Outline.Max; } }

        /// <summary>What was mapped away for this domain (development error…), null if nothing.</summary>
        public string Info { get; private set; }

        public static DisplaceDomain Build(IList<DisplaceFace> faces, DisplaceSettings s)
        {
            // Every mode reads _faces[0], so an empty list is rejected here.
            if (faces.Count == 0) throw new ArgumentException("No face given.");

            // Cylindrical and Projection are used as chosen; UV only applies to a single face, and
            // any other case falls back to Flattened.
            var mode = (s.Mode == MappingMode.Cylindrical || s.Mode == MappingMode.Projection)
                ? s.Mode                                                   // explicit choice
                : (s.Mode == MappingMode.UV && faces.Count == 1 ? MappingMode.UV : MappingMode.Flatten);

            // closed faces cannot be laid out in the other modes — say so, with a fix
            if (mode != MappingMode.Cylindrical && faces.Any(f => Closes(f.Nurbs)))
                throw new InvalidOperationException(ClosedMessage(faces.First(f => Closes(f.Nurbs)).Nurbs));

            var d = new DisplaceDomain { _faces = faces, Mode = mode };
            if (mode == MappingMode.UV) d.BuildUv();
            else if (mode == MappingMode.Cylindrical) d.BuildCylindrical(s.EvenAround, s.KeepShapes);
            else if (mode == MappingMode.Projection) d.BuildProjection(s);
            else d.BuildFlat();

            // orientation: rotate about the laid-out centre / mirror about its vertical centre line
            if (s.Orientation != MappingOrientation.FaceU && mode != MappingMode.Cylindrical)
                d._frame = d.ComputeFrame(s.Orientation);
            // The extra mirror flips both the mirror flag and the turning direction, so the
            // rotation still reads the same way in the mirrored picture.
            if (s.Mirror) d._frame = new MappingFrame(-d._frame.AngleDeg * Math.PI / 180.0, !d._frame.Mirror);

            // faces laid out around a pole: report them with the fit error
            var charts = faces.Where(f => f.Chart != null).Select(f => f.Chart).ToList();
            // The info line joins onto whatever the Build step already wrote, with " · " as the
            // separator; the fit error shown is never below 0.001 mm.
            if (charts.Count > 0)
                d.Info = (d.Info == null ? "" : d.Info + " · ")
                    + (charts.Count == 1 ? "a face around a pole" : charts.Count + " faces around a pole")
                    + $" laid out anew (within {Math.Max(0.001, charts.Max(c => c.FitErrorMm)):0.###} mm)";

            // carry the repeat period over into the turned / mirrored outline
            if (!d._frame.IsIdentity)
            {
                // Period and start are read before the outline is replaced, because Apply returns
                // a new outline that does not keep them.
                var p0 = d.Outline?.Period ?? 0.0;
                var s0 = d.Outline?.PeriodStart ?? 0.0;
                d.Outline = d._frame.Apply(d.Outline);
                // Mirroring reverses x, so a period that started at s0 now starts at -(s0 + p0).
                // Example: s0 = 10, p0 = 50 becomes -60, which covers [-60, -10], the image of
                // [10, 60].
                if (p0 > 0 && d.Outline != null) d.Outline.SetPeriod(d._frame.Mirror ? -(s0 + p0) : s0, p0, false);
            }

            // A preview reuses this domain when nothing that changes the laid-out picture changed;
            // the key holds exactly those settings, orientation and mirror included.
            if (d.Outline != null)
                d.Outline.MappingKey = d.Mode + "|" + s.Orientation + "|" + s.Mirror + "|" + s.EvenAround + "|" + s.KeepShapes;
            return d;
        }

        // a face whose opposite edges meet (closed in u or in v)
        public static bool Closes(NurbsSurface ns)
            => ClosesU(ns) || ClosesV(ns);

        // Explains why a closed face cannot be laid out, with what to do instead.
        public static string ClosedMessage(NurbsSurface ns)
        {
            string why;
            // Only the reason text is used; a null reason means the pole chart did not object, so
            // the message offers cylindrical output instead.
            PoleChart.Build(ns, out why);
            return why == null
                ? "A selected face closes on itself all the way around (a full cylinder, a ring around a revolved shape). Use Mapping = Cylindrical with Output = Surface body, or split it first (Split Line) and select its parts."
                : "A selected face closes on itself and cannot be laid out: " + why + ". Split it first (Split Line) and select its parts.";
        }

        // closed in u: the edges u = min and u = max meet (checked at two v)
        public static bool ClosesU(NurbsSurface ns)
        {
            // Matching at the middle and at one end of the other direction keeps a face that
            // touches itself at just one point, such as a pole, from counting as closed.
            var v = (ns.VMin + ns.VMax) / 2;
            return Same(ns.Point(ns.UMin, v), ns.Point(ns.UMax, v))
                && Same(ns.Point(ns.UMin, ns.VMin), ns.Point(ns.UMax, ns.VMin));
        }

        public static bool ClosesV(NurbsSurface ns)
        {
            var u = (ns.UMin + ns.UMax) / 2;
            return Same(ns.Point(u, ns.VMin), ns.Point(u, ns.VMax))
                && Same(ns.Point(ns.UMin, ns.VMin), ns.Point(ns.UMin, ns.VMax));
        }

        /// <summary>
        /// Tolerance 1e-7 in model units (metres here, given the ×1000 to mm elsewhere).
        /// </summary>
        private static bool Same(Vec3 a, Vec3 b) => (a - b).Length < 1e-7;

        // How the laid-out picture is oriented – turned about its centre or mirrored about its own
        // vertical centre line
        public MappingFrame Orientation => _frame;

        // Rotation + mirror measured from the surface directions of the laid-out picture
        private MappingFrame ComputeFrame(MappingOrientation o)
        {
            var samples = new List<(Vec3, Vec3, Vec3)>();
            for (int fi = 0; fi < _faces.Count; fi++)
            {
                var ns = _faces[fi].Nurbs;
                // Finite-difference steps are a thousandth of each parameter range, so they scale
                // with the face and stay inside it for the interior grid below.
                double da = (ns.UMax - ns.UMin) * 0.001, dbv = (ns.VMax - ns.VMin) * 0.001;
                // A 4×4 grid at the fifths of the parameter range keeps clear of the face edges,
                // where the mapping may be undefined or fall outside.
                for (int i = 1; i <= 4; i++) for (int j = 1; j <= 4; j++)
                    {
                        double u = ns.UMin + (ns.UMax - ns.UMin) * i / 5,
                               v = ns.VMin + (ns.VMax - ns.VMin) * j / 5;
                        var p = ns.Point(u, v);
                        var pu = ns.Point(u + da, v);
                        var pv = ns.Point(u, v + dbv);
                        var c = MapRaw(fi, u, v, p, out var inside);
                        if (!inside) continue;
                        var du = MapRaw(fi, u + da, v, pu, out _) - c;
                        var dvv = MapRaw(fi, u, v + dbv, pv, out _) - c;
                        // invert the 2×2 Jacobian (3D → 2D) to get surface directions
                        double det = du.X * dvv.Y - du.Y * dvv.X;
                        // A degenerate mapping at this sample, e.g. a collapsed edge, has no
                        // inverse; the sample is skipped rather than dividing by near zero.
                        if (Math.Abs(det) < 1e-18) continue;
                        // not Du = (pu−p)/da: that drops the ∂v/∂u, ∂v/∂v terms
                        var invA = new Vec3(dvv.Y / det, -du.Y / det, 0);
                        var invB = new Vec3(-dvv.X / det, du.X / det, 0);
                        // Du and Dv are the 3D directions in which the laid-out x and y grow; they
                        // are sampled, not normalised, so longer samples weigh more in
                        // FromSamples.
                        var Du = (pu - p) * invA.X + (pv - p) * invA.Y;
                        var Dv = (pu - p) * invB.X + (pv - p) * invB.Y;
                        samples.Add((Du, Dv, ns.Normal(u, v) * _faces[fi].Sign));
                    }
            }
            var pref = o == MappingOrientation.UpZ ? Vec3.UnitZ : o == MappingOrientation.UpX ? Vec3.UnitX : Vec3.UnitY;
            var frame = MappingFrame.FromSamples(samples, pref, out bool vertical);
            // LongestHorizontal takes over when it is asked for and also when the samples give no
            // usable up direction; the current mirror flag is kept, and the Mirror setting is
            // applied later in Build.
            if (o == MappingOrientation.LongestHorizontal || !vertical) frame = MappingFrame.LongestHorizontal(Outline, frame.Mirror);   // before any extra mirror
            return frame;
        }

        private void BuildUv()
        {
            var ns = _faces[0].Nurbs;
            ns.ArcTable(true, 256, out _uPar, out _uLen);
            ns.ArcTable(false, 256, out _vPar, out _vLen);

            // centre lines (the iso-lines through the middle of the parameter domain) are the
            // axes of (0,0); outside the face the arc lengths run off past either end
            double axisU = Interp(_uPar, _uLen, (ns.UMin + ns.UMax) / 2);
            double axisV = Interp(_vPar, _vLen, (ns.VMin + ns.VMax) / 2);
            // The arc tables are shifted so the centre line sits at 0, then scaled from metres to
            // millimetres. Example: a length of 0.03 m with the axis at 0.02 m becomes 10 mm.
            for (int i = 0; i < _uLen.Length; i++) _uLen[i] = (_uLen[i] - axisU) * 1000.0;
            for (int i = 0; i < _vLen.Length; i++) _vLen[i] = (_vLen[i] - axisV) * 1000.0;   // mm

            var loops = MeshFlattener.BoundaryLoops(new List<double[]> { _faces[0].Mesh }, null)
                                     .Select(l => ns.ProjectRun(l).Select(t => MapUv(t.Item1, t.Item2)).ToArray())
                                     .Where(l => l.Length >= 3).ToList();
            Outline = new FaceOutline(loops, null);
            _faceOutlines = new List<FaceOutline> { Outline };

            var ltile = new SegmentSet(loops.SelectMany(Segments));
            _faceEdges = new List<SegmentSet> { ltile };
            _outerOnly = ltile;
            // UV mode has only one face, so there are no creases between faces.
            _sharpOnly = new SegmentSet(Enumerable.Empty<(Vec2, Vec2)>());
            // The span covers the whole table, which after the shift runs from minus to plus half
            // the centre-line length.
            double rangeU = _uLen.Last() - _uLen.First(), rangeV = _vLen.Last() - _vLen.First();
            Info = $"UV: {rangeU:0} × {rangeV:0} mm along the centre lines";
        }

        private void BuildCylindrical(bool evenAround, bool keepShapes)
        {
            _cyl = CylinderMapping.Build(_faces.Select(f => f.Nurbs).ToList(),
                                         _faces.Select(f => f.Mesh).ToList(), null, evenAround, keepShapes, 0.0);
            Outline = _cyl.Outline;
            _faceEdges = Enumerable.Range(0, _faces.Count)
                                   .Select(i => new SegmentSet(_cyl.FaceBoundary(i))).ToList();
            var outer = new List<(Vec2, Vec2)>();
            for (int r = 0; r < Outline.Loops.Count; r++)
            {
                var l = Outline.Loops[r];
                for (int i = 0; i < l.Length; i++)
                    if (Outline.Real[r][i]) outer.Add((l[i], l[(i + 1) % l.Length]));
            }
            _outerOnly = new SegmentSet(outer);
            _sharpOnly = new SegmentSet(Enumerable.Empty<(Vec2, Vec2)>());

            var ax = _cyl.Axis;
            Info = $"Cylindrical: axis ({ax.X:0.###}, {ax.Y:0.###}, {ax.Z:0.###}), R {_cyl.Radius * 1000:0.#} mm, "
                 + (_cyl.KeepShapes
                      ? $"shapes kept (size ×{_cyl.Scale.Min:0.##} … ×{_cyl.Scale.Max:0.##}), "
                      : "")
                 + (_cyl.Closed ? $"closed: {_cyl.Period:0.#} mm around"
                                : "open" + (_cyl.SeamTurnDeg != 0 ? $" (x = 0 turned {_cyl.SeamTurnDeg:0}°: the seam in the faces' gap)" : ""));
        }

        private void BuildFlat()
        {
            var meshes = _faces.Select(f => f.Mesh).ToList();
            var ns = _faces[0].Nurbs;
            double u0 = (ns.UMin + ns.UMax) / 2, v0 = (ns.VMin + ns.VMax) / 2;
            var center = ns.Point(u0, v0);
            ns.Derivatives(u0, v0, out var du, out var dv);

            // The unfold is cached per face set (MeshFlattener.BuildCached); the callback aligns a
            // fresh layout: the point nearest the first face's centre as origin, its u direction
            // along x, flipped when u and v turn clockwise in the layout.
            _flat = MeshFlattener.BuildCached(meshes, mesh =>
            {
                mesh.Nearest(center, out var face, out var p2);
                var seed = mesh.MapDirection(face, du);
                var across = mesh.MapDirection(face, dv);
                // When the u direction collapses at the seed point, x is used instead so that
                // Align still gets a direction.
                if (seed.Length < 1e-12) seed = new Vec2(1, 0);
                // A negative cross product means u→v turns clockwise in the layout, so the layout
                // is mirrored to keep the face's handedness.
                mesh.Align(p2, seed, (seed.X * across.Y - seed.Y * across.X) < 0);
            });
            Outline = _flat.ToOutline();
            _faceEdges = Enumerable.Range(0, _faces.Count)
                                   .Select(i => new SegmentSet(_flat.FaceBoundary(i))).ToList();
            var allOuter = new List<(Vec2, Vec2)>();
            for (int r = 0; r < Outline.Loops.Count; r++)
            {
                var l = Outline.Loops[r];
                for (int i = 0; i < l.Length; i++)
                    if (Outline.Real[r][i]) allOuter.Add((l[i], l[(i + 1) % l.Length]));
            }
            _outerOnly = new SegmentSet(allOuter);
            // A 1° crease angle serves here only as a default; fading uses SurfaceEdges, which is
            // rebuilt for the configured angle.
            _sharpOnly = new SegmentSet(_flat.SharpEdges(1.0));
            // seam/hole counts come from the same cached layout
            Info = $"Unfolded {_flat.TriangleCount:N0} triangles, size error ±{_flat.Distortion * 100:0.##} % (RMS)"
                 + (_flat.Cuts > 0 ? $", {_flat.Cuts} seam cut(s)" : "")
                 + (_flat.Holes > 0 ? $", {_flat.Holes} opening(s) kept as holes" : "");
        }

        private void BuildProjection(DisplaceSettings s)
        {
            var meshes = _faces.Select(f => f.Mesh).ToList();
            var ns = _faces[0].Nurbs;

            // centre: the face's centre (several faces: the mesh point nearest their middle);
            // direction: the area-weighted normal of the faces, unless the settings give a view
            // direction; a user who has not picked any plane yet is told in the info line
            Vec3 center, n, seedAxis, f1, f2;
            if (_faces.Count == 1)
            {
                double u0, v0;
                u0 = (ns.UMin + ns.UMax) / 2; v0 = (ns.VMin + ns.VMax) / 2;
                center = ns.Point(u0, v0);
                n = ns.Normal(u0, v0) * _faces[0].Sign;
            }
            else
            {
                var pts = meshes.SelectMany(m => Enumerable.Range(0, m.Length / 3)
                                .Select(i => new Vec3(m[3 * i], m[3 * i + 1], m[3 * i + 2]))).ToList();
                // The middle of the bounding box, not the average of the points, so a dense mesh
                // region does not pull the centre towards itself.
                var mid = new Vec3((pts.Min(p => p.X) + pts.Max(p => p.X)) / 2,
                                   (pts.Min(p => p.Y) + pts.Max(p => p.Y)) / 2,
                                   (pts.Min(p => p.Z) + pts.Max(p => p.Z)) / 2);
                // The centre is snapped to a real mesh vertex so it lies on the surface.
                center = pts.OrderBy(p => (p - mid).Length).First();
                n = new Vec3(0, 0, 0);
                for (int idx = 0; idx < _faces.Count; idx++)
                {
                    var fns = _faces[idx].Nurbs;
                    double fu = 0, fv = 0;
                    fu = (fns.UMin + fns.UMax) / 2; fv = (fns.VMin + fns.VMax) / 2;
                    // Each face's mid normal is weighted by its mesh area and its Sign, so larger
                    // faces count more and reversed faces point the same way.
                    n += fns.Normal(fu, fv) * (_faces[idx].Sign * MeshArea(meshes[idx]));
                }
                // Opposite normals can cancel to zero; the first face's normal is then used so the
                // plane still has a direction.
                if (n.Length < 1e-12)
                    n = ns.Normal((ns.UMin + ns.UMax) / 2, (ns.VMin + ns.VMax) / 2) * _faces[0].Sign;
            }
            var view = ProjectionPlane.ViewDirection(s);
            n = view ?? n.Normalized();
            // Z is used to build the frame unless the direction is within about 25° of it; then Y
            // is used, so the cross product never degenerates.
            seedAxis = Math.Abs(n.Dot(Vec3.UnitZ)) < 0.9 ? Vec3.UnitZ : Vec3.UnitY;
            f1 = seedAxis.Cross(n).Normalized();
            f2 = n.Cross(f1).Normalized();

            _proj = new PlaneMapping(_faces.Select(f => f.Nurbs).ToList(), meshes, center, f1, f2, n);
            // Tolerance 0.002 is in model units; Near below uses a tighter 0.0005.
            _near = new MeshDistance(meshes, 0.002);

            var pts2 = new List<Vec3>();
            var loops = MeshFlattener.BoundaryLoops(meshes, pts2)
                           .Select(l => l.Select(_proj.ToPlane).ToArray()).ToList();
            Outline = FaceOutline.FromLoops(loops, pts2.Select(_proj.ToPlane).ToList(),
                                            () => FaceOutline.Hull(meshes.SelectMany(m => Enumerable.Range(0, m.Length / 3)
                                                       .Select(i => _proj.ToPlane(new Vec3(m[3 * i], m[3 * i + 1], m[3 * i + 2]))))), false);
            _faceEdges = meshes.Select(m =>
            {
                var l = MeshFlattener.BoundaryLoops(new List<double[]> { m }, null);
                return new SegmentSet(l.SelectMany(lp => Segments(lp.Select(_proj.ToPlane).ToArray())));
            }).ToList();
            // the outer boundary: the real edges of the outline
            var outer = new List<(Vec2, Vec2)>();
            for (int r = 0; r < Outline.Loops.Count; r++)
            {
                var l = Outline.Loops[r];
                for (int i = 0; i < l.Length; i++)
                    if (Outline.Real[r][i]) outer.Add((l[i], l[(i + 1) % l.Length]));
            }
            _outerOnly = new SegmentSet(outer); _sharpOnly = new SegmentSet(Enumerable.Empty<(Vec2, Vec2)>());
            Info = $"Projection: seen along ({n.X:0.###}, {n.Y:0.###}, {n.Z:0.###})"
                 + (s.Direction == ProjectionDirection.CustomPlane && !string.IsNullOrEmpty(s.PlaneName)
                      ? " (" + s.PlaneName + ")" : "")
                 + (ProjectionPlane.Missing(s) ? " — the faces' normal: no plane picked yet" : "");
        }

        private static double MeshArea(double[] m)
        {
            double sum = 0;
            // The mesh is a flat array of triangles, nine doubles each; trailing values that do
            // not make a whole triangle are ignored.
            for (int i = 0; i + 8 < m.Length; i += 9)
            {
                var a = new Vec3(m[i + 3] - m[i], m[i + 4] - m[i + 1], m[i + 5] - m[i + 2]);
                var b = new Vec3(m[i + 6] - m[i], m[i + 7] - m[i + 1], m[i + 8] - m[i + 2]);
                sum += a.Cross(b).Length / 2;
            }
            return sum;
        }

        // Creases between neighbouring triangles of different faces, projected onto the plane;
        // crease angle in degrees
        private List<(Vec2, Vec2)> ProjectedSharpEdges(double angleDeg)
        {
            // Corners are keyed through PointKey so that shared edges of neighbouring triangles,
            // even from different face meshes, land on the same entry.
            PointKey Key(Vec3 p) => new PointKey(p);
            // triangles with their face and corners
            var tris = new List<(int face, Vec3 a, Vec3 b, Vec3 c)>();
            for (int fi = 0; fi < _faces.Count; fi++)
            {
                var m = _faces[fi].Mesh;
                for (int i = 0; i + 8 < m.Length; i += 9)
                    tris.Add((fi, new Vec3(m[i], m[i + 1], m[i + 2]),
                                  new Vec3(m[i + 3], m[i + 4], m[i + 5]),
                                  new Vec3(m[i + 6], m[i + 7], m[i + 8])));
            }
            // edge → triangles sharing it
            var edge = new Dictionary<(PointKey, PointKey), List<int>>();
            for (int t = 0; t < tris.Count; t++)
                for (int e = 0; e < 3; e++)
                {
                    var p = e == 0 ? tris[t].a : e == 1 ? tris[t].b : tris[t].c;
                    var q = e == 0 ? tris[t].b : e == 1 ? tris[t].c : tris[t].a;
                    var k = Key(p); var l = Key(q);
                    // The key pair is ordered so that both triangles on an edge produce the same
                    // key whatever their winding.
                    var ek = k < l ? (k, l) : (l, k);
                    if (!edge.TryGetValue(ek, out var lst)) edge[ek] = lst = new List<int>();
                    lst.Add(t);
                }
            Vec3 Normal(int t) { var x = tris[t].b - tris[t].a; var y = tris[t].c - tris[t].a; return x.Cross(y).Normalized(); }
            double cos = Math.Cos(angleDeg * Math.PI / 180.0);
            var segments = new List<(Vec2, Vec2)>();

            for (int t = 0; t < tris.Count; t++)
                for (int e = 0; e < 3; e++)
                {
                    var p = e == 0 ? tris[t].a : e == 1 ? tris[t].b : tris[t].c;
                    var q = e == 0 ? tris[t].b : e == 1 ? tris[t].c : tris[t].a;
                    var k = Key(p); var l = Key(q);
                    var ek = k < l ? (k, l) : (l, k);
                    var adj = edge[ek];
                    // Only edges shared by exactly two triangles are creases; open edges and
                    // non-manifold edges are skipped.
                    if (adj.Count != 2) continue;
                    int u = adj[0] == t ? adj[1] : adj[0];
                    if (u <= t) continue;                               // once per edge
                    if (tris[u].face == tris[t].face) continue;         // inside one face: not a seam
                    // The dot product of unit normals is the cosine of the crease angle; at or
                    // above cos(angleDeg) the bend is gentler than the threshold.
                    if (Normal(t).Dot(Normal(u)) >= cos) continue;      // smooth: not an edge
                    segments.Add((_proj.ToPlane(p), _proj.ToPlane(q)));
                }
            return segments;
        }

        /// <summary>Seams between the joined faces, in the final orientation.</summary>
        public List<(Vec2, Vec2)> InternalEdges()
        {
            // At most one of the flat and cylindrical mappings is built; UV and Projection have no
            // seams, so the list is empty.
            var raw = _flat?.InternalEdges() ?? _cyl?.InternalEdges()
                      ?? new List<(Vec2, Vec2)>();
            return raw.Select(e => (_frame.Apply(e.Item1), _frame.Apply(e.Item2))).ToList();
        }

        /// <summary>Samples of the mapping's distortion: (position in mm, square root of the 3D area
        /// over the mapped area).</summary>
        public List<(Vec2 p, double factor)> DistortionSamples(double spacingMm)
        {
            var list = new List<(Vec2, double)>();
            for (int fi = 0; fi < _faces.Count; fi++)
            {
                var ns = _faces[fi].Nurbs;
                double[] pu, pv, lu, lv;
                ns.ArcTable(true, 32, out pu, out lu);
                ns.ArcTable(false, 32, out pv, out lv);
                // The grid density follows the arc length in mm over spacingMm, clamped to 3–400
                // per direction, which keeps very small and very large faces workable.
                int nu = Math.Max(3, Math.Min(400, (int)(lu.Last() * 1000 / spacingMm)));
                int nv = Math.Max(3, Math.Min(400, (int)(lv.Last() * 1000 / spacingMm)));
                double stepU = (ns.UMax - ns.UMin) / nu, stepV = (ns.VMax - ns.VMin) / nv;
                for (int i = 0; i < nu; i++) for (int j = 0; j < nv; j++)
                    {
                        double u = ns.UMin + stepU * (i + 0.5), v = ns.VMin + stepV * (j + 0.5);
                        var p = ns.Point(u, v);
                        var pu1 = ns.Point(u + stepU * 0.5, v);
                        var pv1 = ns.Point(u, v + stepV * 0.5);
                        var c = Map(fi, u, v, p, out var ok);
                        if (!ok) continue;
                        var c1 = Map(fi, u + stepU * 0.5, v, pu1, out _);
                        var c2 = Map(fi, u, v + stepV * 0.5, pv1, out _);
                        // Half steps on both sides: the 3D parallelogram and the mapped one below
                        // span the same parameter patch, so their ratio is the area scale.
                        double area = (pu1 - p).Cross(pv1 - p).Length * 1e6;          // mm² in 3D
                        double du = c1.X - c.X, dvv = c2.X - c.X, su = c1.Y - c.Y, sv = c2.Y - c.Y;
                        double det = Math.Abs(du * sv - dvv * su);
                        if (det <= 1e-12 || area <= 1e-12) continue;
                        // The factor is the linear scale. Example: a 4 mm² patch mapped onto 1 mm²
                        // gives 2.
                        list.Add((c, Math.Sqrt(area / det)));
                    }
            }
            return list;
        }

        // crease edges between the faces, rebuilt when the angle changes
        private SegmentSet SurfaceEdges(DisplaceSettings s)
        {
            // The cache is keyed on the angle alone; the mapping mode is fixed for the life of the
            // domain.
            if (_surfaceEdges == null || _sharpAngleBuilt != s.SharpAngle)
            {
                var segs = new List<(Vec2, Vec2)>();
                if (_flat != null) segs.AddRange(_flat.SharpEdges(s.SharpAngle));
                if (_cyl != null) segs.AddRange(_cyl.SharpEdges(s.SharpAngle));
                if (_proj != null) segs.AddRange(ProjectedSharpEdges(s.SharpAngle));
                _surfaceEdges = new SegmentSet(segs);
                _sharpAngleBuilt = s.SharpAngle;
            }
            return _surfaceEdges;
        }

        private static IEnumerable<(Vec2, Vec2)> Segments(Vec2[] loop)
            => loop.Select((p, i) => (p, loop[(i + 1) % loop.Length]));

        /// <summary>
        /// Point (3D) on a face → position in the domain (mm, same space as Min/Max).
        /// inside = false where the point falls outside this face's part of the domain.
        /// </summary>
        public Vec2 Map(int face, double u, double v, Vec3 p, out bool inside)
            => _frame.Apply(MapRaw(face, u, v, p, out inside));

        private Vec2 MapRaw(int face, double u, double v, Vec3 p, out bool inside)
        {
            if (Mode == MappingMode.UV)
            {
                var m = MapUv(u, v);
                inside = _faceOutlines[0].Contains(m);
                return m;
            }
            if (Mode == MappingMode.Cylindrical)
            {
                // inside only if the inverse mapping leads back to the point on this face
                var m = _cyl.Forward(p);
                var back = _cyl.Inverse(m, out var f, false);
                // A point counts as inside only when the inverse lands back on this same face
                // within 0.5 mm (0.0005 model units); overlapping faces then claim only their own
                // points.
                inside = back.HasValue && f == face && (back.Value - p).Length < 0.0005;
                return m;
            }
            if (Mode == MappingMode.Projection)
            {
                inside = _near.Near(p, face, 0.0005);
                return _proj.ToPlane(p);
            }
            var m2 = _flat.Unfold(p, out var idx, out var dist);
            // The unfold returns the nearest face; the point must belong to this face and lie
            // within 0.0005 of it.
            inside = idx == face && dist < 0.0005;
            return m2;
        }

        private Vec2 MapUv(double u, double v) => new Vec2(Interp(_uPar, _uLen, u), Interp(_vPar, _vLen, v));

        /// <summary>Point found on the mesh (no NURBS parameters at hand) in the domain.</summary>
        public Vec2 MapPoint(int face, Vec3 p)
        {
            Vec2 m;
            // UV needs parameters, so the mesh point is first projected onto the face.
            if (Mode == MappingMode.UV) { _faces[face].Nurbs.Project(p, out var u, out var v); m = MapUv(u, v); }
            else if (Mode == MappingMode.Cylindrical) m = _cyl.Forward(p);
            else if (Mode == MappingMode.Projection) m = _proj.ToPlane(p);
            else m = _flat.Unfold(p, out int _, out double _);
            return _frame.Apply(m);
        }

        public IList<DisplaceFace> Faces => _faces;

        /// <summary>
        /// Distance to the edges that the displacement fades towards, at the given domain position.
        /// Single faces: the face's own boundary; otherwise the creases between the faces, plus the
        /// outer edges when fading them is asked for or the output is a solid body.
        /// </summary>
        public double FadeDistance(int face, Vec2 m, DisplaceSettings s, double maxDist)
        {
            // Edge sets are stored in the raw layout, so the position is turned back out of the
            // orientation frame before measuring.
            m = _frame.Inverse(m);
            // Single faces fade only towards their own boundary and ignore the creases and the
            // FadeOuter setting.
            if (s.Output == DisplaceOutput.ReplaceFaces) return _faceEdges[face].Distance(m, maxDist);
            double topSurface = SurfaceEdges(s).Distance(m, maxDist);
            if (s.FadeOuter || s.Output == DisplaceOutput.Solid) topSurface = Math.Min(topSurface, _outerOnly.Distance(m, maxDist));
            return topSurface;
        }

        /// <summary>
        /// Piecewise-linear lookup of x in the sorted table xs → ys; outside the table it extends
        /// the first or last segment's slope, so points past the face edge still get a length.
        /// Example: xs {0, 1}, ys {0, 10}, x = 1.2 gives 12.
        /// </summary>
        private static double Interp(double[] xs, double[] ys, double x)
        {
            int n = xs.Length;
            if (x <= xs[0]) return ys[0] + (x - xs[0]) * Slope(xs, ys, 0);
            if (x >= xs[n - 1]) return ys[n - 1] + (x - xs[n - 1]) * Slope(xs, ys, n - 2);
            int lo = 0, hi = n - 1;
            while (hi - lo > 1) { int mid = (lo + hi) / 2; if (xs[mid] <= x) lo = mid; else hi = mid; }
            double t = (x - xs[lo]) / (xs[hi] - xs[lo]);
            return ys[lo] + (ys[hi] - ys[lo]) * t;
        }

        /// <summary>
        /// A zero-width step gives slope 0, so repeated parameters in the table never divide by
        /// zero.
        /// </summary>
        private static double Slope(double[] xs, double[] ys, int i)
            => xs[i + 1] - xs[i] == 0 ? 0 : (ys[i + 1] - ys[i]) / (xs[i + 1] - xs[i]);
    }
}
