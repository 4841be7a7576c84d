/*
 * Builds a two-way map between a flat pattern plane in millimetres and points on a set of picked
 * CAD faces, using one of five methods chosen at construction. Multi-face UV falls back to Flatten
 * when no chain of faces can be built. The constructor reads every face, builds arc-length tables,
 * finds a centre point and a viewing frame, and tessellates the faces. It then builds the mode's
 * own mapping object and outline, and finally applies orientation, mirroring and any seam period
 * to a shared frame and outline. Later calls go through that frame: Map and FaceAt apply its
 * inverse before the mode's lookup, and Forward applies it after. Edge lists, the baked surface
 * and the UV outline are cached, the last in static storage behind a lock, and Queries counts the
 * calls made into the CAD API.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Maps a point of the 2-D pattern plane (millimetres) onto the picked faces and back. The
    /// modes are UV (the face's own parameters, measured as arc length), Flatten (the display
    /// mesh unfolded), Cylindrical (unrolled around an axis), On model (points scattered over
    /// the faces) and Projection (along a direction onto the faces).
    /// </summary>
    public class SurfaceMapper
    {
        /// <summary>
        /// The arc tables hold TableSamples + 1 entries, taken at even steps of the face parameter
        /// from its low bound to its high bound.
        /// </summary>
        const int TableSamples = 128;
        /// <summary>
        /// Used as a small slack in several places: on pattern-plane bounds in millimetres, divided
        /// by 1000 against arc-table lengths, and as the distance under which two evaluated 3-D
        /// points count as the same.
        /// </summary>
        const double EdgeSlackMm = 1e-6;

        /// <summary>
        /// When true, MapUV, MapChain and MapProjection decide inside or outside from the outline
        /// alone, even within the edge band. The per-point face test through the CAD API is then
        /// skipped.
        /// </summary>
        public bool ApproximateEdge;

        /// <summary>
        /// One entry per picked face, in pick order. Entry 0 drives the UV tables and the centre in
        /// single-face work. The face numbers returned by FaceAt and tested against OnlyFaces index
        /// this array.
        /// </summary>
        readonly FaceInfo[] _faces;
        readonly MathUtility _math;
        readonly PatternSettings _s;
        /// <summary>
        /// Face tolerance in model units, at least 1e-7. It is used by IsOnFace, by the B-spline
        /// fit check and as the margin on projected boxes.
        /// </summary>
        readonly double _tol;
        /// <summary>
        /// Parameter at which the V table is sampled along U, and from which U arc lengths are
        /// measured; _vMid plays the same part for V.
        /// </summary>
        readonly double _uMid;
        readonly double _vMid;
        /// <summary>
        /// Paired tables: _uPar holds parameters and _uLen the arc length in model units from the
        /// middle, both ascending, so Interpolate can look up either one from the other. _vPar and
        /// _vLen do the same for V.
        /// </summary>
        readonly double[] _uLen;
        readonly double[] _uPar;
        readonly double[] _vLen;
        readonly double[] _vPar;
        /// <summary>
        /// Parameter bounds used by the arc tables and by the seam tests. They are the first face's
        /// bounds, or the in-process surface's bounds reordered to match the face's directions.
        /// </summary>
        readonly double _u0;
        readonly double _u1;
        readonly double _v0;
        readonly double _v1;
        /// <summary>
        /// In-process B-spline of the first face. It is set only in single-face UV mode when the
        /// fit and direction checks in InProcessSurface pass, and is null otherwise.
        /// </summary>
        readonly NurbsSurface _ns;
        /// <summary>
        /// Width in millimetres of the band along the outline's edge where the outline is not
        /// trusted alone: 1 % of the diagonal, at least 0.5 mm. For example, a 200 mm diagonal
        /// gives a 2 mm band.
        /// </summary>
        readonly double _uvBandMm;
        /// <summary>
        /// Face point nearest the middle of the faces' bounding box, or the first face's parameter
        /// middle when only one face is picked. It is the origin of the projection plane.
        /// </summary>
        readonly Vec3 _center;
        /// <summary>
        /// View direction from the settings, or the faces' normal when the settings give none.
        /// _xAxis and _yAxis are built perpendicular to it.
        /// </summary>
        readonly Vec3 _dir;
        readonly Vec3 _xAxis;
        readonly Vec3 _yAxis;
        /// <summary>
        /// Height above the centre, along _dir, from which projection rays start: twice the
        /// diagonal plus 0.01, so the start lies beyond every face.
        /// </summary>
        readonly double _projDist;
        /// <summary>
        /// The reverse of _dir as a CAD math vector, the direction in which rays are shot from
        /// above down onto the faces.
        /// </summary>
        readonly MathVector _projVec;
        readonly FlatMesh _flat;
        readonly MeshSnap _flatSnap;
        /// <summary>
        /// When set, Flatten maps a plane point to its face with GetClosestPointOn instead of the
        /// in-process B-spline snap, and the snap is built only when TrueLengths needs it for
        /// unfolding.
        /// </summary>
        internal static bool FlattenThroughSolidWorks;
        readonly string _projNote;
        readonly PlaneMapping _plane;
        /// <summary>
        /// When set, no PlaneMapping is built, so every projection point is found by shooting a ray
        /// through the CAD API.
        /// </summary>
        internal static bool ProjectionThroughSolidWorks;
        readonly CylinderMapping _cyl;
        readonly AtlasMapping _atlas;
        readonly UvChain _chain;
        /// <summary>
        /// Set only when multi-face UV had to fall back to Flatten; Info shows it before the base
        /// text.
        /// </summary>
        readonly string _uvNote;
        /// <summary>
        /// Rotation and mirror between the internal plane the mappers work in and the plane the
        /// caller sees. Map and FaceAt apply the inverse, while Forward and the edge lists apply
        /// the forward direction.
        /// </summary>
        readonly MappingFrame _frame;
        /// <summary>
        /// The outline as built, before the frame is applied, in internal coordinates. MapUV,
        /// MapChain and MapProjection test points against it.
        /// </summary>
        readonly FaceOutline _internalOutline;
        /// <summary>
        /// A single outline shared by every instance, keyed by a hash of the tessellation.
        /// UvCacheLock guards both fields together.
        /// </summary>
        static long _uvCacheKey;
        static FaceOutline _uvCache;
        /// <summary>
        /// Internal-plane positions of mesh points that lie exactly on true edge corners;
        /// ExactCorners passes them through the frame.
        /// </summary>
        List<Vec2> _flatCorners;
        /// <summary>
        /// When set, Map returns null for any position whose face number, from FaceAt, is not in
        /// the set.
        /// </summary>
        internal HashSet<int> OnlyFaces;
        List<(Vec2, Vec2)> _softEdges;
        /// <summary>
        /// When not null, SoftEdgesOnce appends a line of counts and one line per tested outline
        /// segment.
        /// </summary>
        internal static List<string> SoftEdgeTrace;
        /// <summary>
        /// Built on first use by ComputeFrame or Frame, from the display mesh's normals of all
        /// picked faces.
        /// </summary>
        OutwardNormals _outward;
        /// <summary>
        /// How the B-spline's own parameters (a, b) relate to the face-aligned (u, v): _swap
        /// exchanges the two, and each flip mirrors one within its range. InProcessSurface sets
        /// them; ToUv and FromUv apply them.
        /// </summary>
        bool _swap;
        bool _flipU;
        bool _flipV;

        /// <summary>
        /// When false, single-face UV never builds the in-process B-spline and evaluates every
        /// point through the CAD API.
        /// </summary>
        internal static bool InProcessUv = true;
        static readonly object UvCacheLock = new object();
        /// <summary>
        /// When true and the in-process surface exists, each boundary loop is projected onto the
        /// B-spline as one run instead of point by point.
        /// </summary>
        public static bool UvOutlineChained = true;

        public MappingMode Mode { get; }
        public FaceOutline Outline { get; }

        public string Info
        {
            get
            {
                // The fallback note and the base text are joined with " · "; either may be
                // missing.
                return _uvNote == null ? BaseInfo : _uvNote + (BaseInfo == null ? "" : " · " + BaseInfo);
            }
        }

        string BaseInfo
        {
            get
            {
                // Only one branch applies, in the order atlas, chain, cylinder, flat mesh.
                // Otherwise the projection note is returned, which is null outside Projection
                // mode.
                if (_atlas != null)
                    return string.Format("On model: {0:N0} points over {1:N0} mm²",
                        _atlas.Points.Count, _atlas.Scatter.AreaMm2)
                        + (_atlas.Scatter.Closed ? " (closed)" : "")
                        + string.Format(", {0:0.0} s", _atlas.Scatter.Seconds)
                        + (_atlas.Scatter.Note != null ? " · " + (_atlas.Scatter.Fallback ? "⚠ " : "") + _atlas.Scatter.Note : "")
                        + (_atlas.MeshFallbacks > 0 ? string.Format(" · ⚠ {0} points only on the display mesh", _atlas.MeshFallbacks) : "");
                if (_chain != null)
                    return string.Format("UV across {0} faces: {1:0.#} mm along, {2:0.#} mm across",
                        _chain.Pieces.Count, _chain.Length, _chain.Width)
                        + (_chain.Closed ? " (closed: around)" : "");
                if (_cyl != null)
                    return string.Format("Axis ({0:0.###}, {1:0.###}, {2:0.###}), R {3:0.#} mm, ",
                               _cyl.Axis.X, _cyl.Axis.Y, _cyl.Axis.Z, _cyl.Radius * 1000.0)
                           + (_cyl.EvenAround ? "even around, " : "")
                           + (_cyl.KeepShapes ? string.Format("shapes kept (size ×{0:0.##} … ×{1:0.##}), ", _cyl.Scale.Min, _cyl.Scale.Max) : "")
                           + (_cyl.Closed
                               ? string.Format("closed: {0:0.#} mm around", _cyl.Period)
                               : "open" + (_cyl.SeamTurnDeg != 0.0
                                    ? string.Format(" (x = 0 turned {0:0}°: the seam in the faces' gap)", _cyl.SeamTurnDeg)
                                    : ""))
                           + (_cyl.MeshFallbacks > 0 ? string.Format(" · ⚠ {0} points only on the display mesh", _cyl.MeshFallbacks) : "");
                if (_flat != null)
                    return string.Format("Unfolded {0:N0} triangles, size error ±{1:0.##} % (RMS)",
                               _flat.TriangleCount, _flat.Distortion * 100.0)
                           + (_flat.Cuts > 0 ? string.Format(", {0} seam cut(s)", _flat.Cuts) : "")
                           + (_flat.Holes > 0 ? string.Format(", {0} opening(s) kept as holes", _flat.Holes) : "")
                           + (_flat.Untangled ? string.Format(", unfolded without overlap (it lay {0:P0} on itself: more stretch, each point once)", _flat.OverlapBefore) : "")
                           + (_flat.UntangleGaveUp ? string.Format(", ⚠ {0:P0} of the flat lies on itself (shapes there may be missing or on the wrong side): ", _flat.OverlapBefore)
                               + "use Cylindrical for faces around an axis, or split the faces" : "")
                           + (_flat.Folded > 0 ? string.Format(", ⚠ {0} folded triangles", _flat.Folded) : "");
                return _projNote;
            }
        }

        /// <summary>Side lengths of the mapped area in millimetres.</summary>
        public double LengthUmm { get; }

        /// <summary>
        /// The chain's width, or the V arc span in millimetres.
        /// </summary>
        public double LengthVmm { get; }

        /// <summary>
        /// Length of the diagonal of the union of the faces' bounding boxes, in millimetres.
        /// </summary>
        public double DiagonalMm { get; }

        /// <summary>How many faces were picked.</summary>
        public int FaceCount { get { return _faces.Length; } }

        /// <summary>The picked face with the given number, or null.</summary>
        internal Face2 FaceObject(int i)
        {
            // Out-of-range numbers, including the -1 that FaceAt returns for a miss, give null.
            return i >= 0 && i < _faces.Length ? _faces[i].Face : null;
        }

        /// <summary>
        /// Corners of the mapped area in the caller's oriented plane, after the frame has been
        /// applied.
        /// </summary>
        public Vec2 ExtentMin { get; }

        public Vec2 ExtentMax { get; }

        /// <summary>
        /// Counts calls made into the CAD API by this instance, one for each read, evaluation,
        /// projection or tessellation (two per face when outward normals are built).
        /// </summary>
        public int Queries { get; private set; }

        /// <summary>True when the UV surface is evaluated in-process from its B-spline description.</summary>
        internal bool InProcess { get { return _ns != null; } }

        /// <summary>Why the in-process surface was declined, when it was.</summary>
        internal string InProcessWhyNot { get; private set; }

        /// <summary>
        /// Sharp edges cached per angle, keyed by the exact double passed in.
        /// </summary>
        readonly Dictionary<double, List<(Vec2, Vec2)>> _sharp = new Dictionary<double, List<(Vec2, Vec2)>>();

        public SurfaceMapper(
            SldWorks app,
            IList<Face2> faces,
            PatternSettings s)
        {
            // An empty face list is refused before any API call is made.
            if (faces == null || faces.Count == 0) throw new ArgumentException("No face given.", "faces");
            Mode = s.Mode;
            _s = s;
            _math = (MathUtility)app.GetMathUtility();
            // The face tolerance is set in millimetres and converted to model units; for example
            // 0.01 mm becomes 1e-5.
            _tol = Math.Max(1e-7, s.FaceTolerance / 1000.0);
            // Reads the UV bounds, surface and box of each face once; all later work uses these
            // FaceInfo records.
            _faces = faces.Select(Load).ToArray();
            OpenTiming.Mark("map: faces read");
            string why;
            // Multi-face UV first tries to join the faces into a chain. If that fails, Mode is
            // switched to Flatten here, before anything below branches on it, so the rest of the
            // constructor builds a flat mesh instead.
            if (Mode == MappingMode.UV && faces.Count > 1)
            {
                _chain = UvChain.Build(ReadSurfaces(false), Math.Max(EdgeSlackMm, _tol), out why);
                if (_chain == null)
                {
                    Mode = MappingMode.Flatten;
                    _uvNote = "UV is not possible across these faces (" + why + "): Flatten used";
                }
            }

            // The first picked face governs the parameter tables and, for a single face, the
            // centre point.
            FaceInfo centerFace = _faces[0];
            double uMid = (centerFace.UMin + centerFace.UMax) / 2.0;
            double vMid = (centerFace.VMin + centerFace.VMax) / 2.0;
            _uMid = uMid;
            _vMid = vMid;
            _u0 = centerFace.UMin; _u1 = centerFace.UMax; _v0 = centerFace.VMin; _v1 = centerFace.VMax;
            // The in-process surface is tried only for single-face UV. When it is accepted, its
            // projected centre and face-aligned bounds replace the face's own values.
            if (Mode == MappingMode.UV && _chain == null && InProcessUv)
            {
                double um, vm;
                _ns = InProcessSurface(centerFace, out um, out vm);
                if (_ns != null)
                {
                    _uMid = um; _vMid = vm;
                    // With _swap set, the B-spline's V range becomes the face-aligned U range and
                    // its U range becomes the V range.
                    _u0 = _swap ? _ns.VMin : _ns.UMin; _u1 = _swap ? _ns.VMax : _ns.UMax;
                    _v0 = _swap ? _ns.UMin : _ns.VMin; _v1 = _swap ? _ns.UMax : _ns.VMax;
                }
            }
            OpenTiming.Mark("map: UV surface / chain");
            // Both tables are built in every mode. They must come after _ns and the swap and flip
            // flags are set, because EvalUv samples through them.
            BuildArcTable(true, out _uPar, out _uLen);
            BuildArcTable(false, out _vPar, out _vLen);
            OpenTiming.Mark("map: arc tables");

            // Spans are converted from model units to millimetres; for example, a table running
            // from -0.05 to 0.03 gives 80 mm.
            LengthUmm = _chain != null ? _chain.Length : (_uLen[_uLen.Length - 1] - _uLen[0]) * 1000.0;
            LengthVmm = _chain != null ? _chain.Width : (_vLen[_vLen.Length - 1] - _vLen[0]) * 1000.0;

            // Boxes are laid out as min X, Y, Z then max X, Y, Z; the diagonal's length gives the
            // overall size in model units.
            double[] union = UnionBox(_faces.Select(delegate (FaceInfo f) { return f.Box; }));
            Vec3 diag = new Vec3(union[3] - union[0], union[4] - union[1], union[5] - union[2]);
            double size = diag.Length;
            DiagonalMm = size * 1000.0;
            _uvBandMm = Math.Max(0.5, DiagonalMm * 0.01);
            FaceInfo normalFace = centerFace;
            Vec3 normal;
            // With one face, the centre is the parameter middle snapped onto the face, and the
            // normal is taken there.
            if (_faces.Length == 1)
            {
                double distance;
                _center = ClosestOnFace(centerFace, Eval(centerFace, uMid, vMid), out distance);
                normal = NormalAt(centerFace, _center);
            }
            else
            {
                // With several faces, the centre is the face point nearest the middle of the union
                // box, taken from whichever face comes closest. The normal is an area-weighted
                // average over all faces.
                Vec3 wanted = new Vec3((union[0] + union[3]) / 2.0, (union[1] + union[4]) / 2.0, (union[2] + union[5]) / 2.0);
                double best = double.MaxValue;
                foreach (FaceInfo face in _faces)
                {
                    double distance;
                    Vec3 hit = ClosestOnFace(face, wanted, out distance);
                    if (distance < best)
                    {
                        best = distance;
                        _center = hit;
                        normalFace = face;
                    }
                }
                normal = AverageNormal();
            }
            // A null view direction from the settings means the faces' normal is used.
            _dir = ProjectionPlane.ViewDirection(s) ?? normal;
            if (Mode == MappingMode.Projection)
                _projNote = string.Format("Projection: seen along ({0:0.###}, {1:0.###}, {2:0.###})", _dir.X, _dir.Y, _dir.Z)
                    + (s.Direction == ProjectionDirection.CustomPlane && !string.IsNullOrEmpty(s.PlaneName) ? " (" + s.PlaneName + ")" : "")
                    + (ProjectionPlane.Missing(s) ? " — the faces' normal: pick the projection plane" : "");

            // Z is used as the helper up unless the view direction lies within about 26° of it
            // (|cos| at least 0.9); then Y is used, so the cross product below cannot vanish.
            Vec3 helperUp = Math.Abs(_dir.Dot(Vec3.UnitZ)) < 0.9 ? Vec3.UnitZ : Vec3.UnitY;
            // This gives a right-handed frame with the view direction as the third axis. For
            // example, a view along +Z picks Y as the helper: x = Y × Z = (1,0,0) and y = Z × X =
            // (0,1,0).
            Vec3 side = helperUp.Cross(_dir);
            _xAxis = side.Normalized();
            side = _dir.Cross(_xAxis);
            _yAxis = side.Normalized();
            _projDist = size * 2.0 + 0.01;
            _projVec = (MathVector)_math.CreateVector((-_dir).ToArray());
            OpenTiming.Mark("map: centre and frame");

            // One triangle soup per face, in the same order as _faces. Every mode's outline is
            // built from these soups.
            List<double[]> soups = Tessellate();
            OpenTiming.Mark("map: tessellation");

            if (Mode == MappingMode.UV && _chain != null)
            {
                Outline = ChainOutline(soups);
                ExtentMin = Outline.Min;
                ExtentMax = Outline.Max;
            }
            else if (Mode == MappingMode.UV)
            {
                // The single-face UV extent is the arc tables' first and last lengths in
                // millimetres, measured from the middle, so it normally runs from negative to
                // positive.
                ExtentMin = new Vec2(_uLen[0] * 1000.0, _vLen[0] * 1000.0);
                ExtentMax = new Vec2(_uLen[_uLen.Length - 1] * 1000.0, _vLen[_vLen.Length - 1] * 1000.0);
                Outline = UvOutline(centerFace, soups);
            }
            else if (Mode == MappingMode.Flatten)
            {
                // With ExactEdges, corner points on the faces' true edges are gathered from the
                // same soups before unfolding. They are matched later by exact coordinates against
                // the flat mesh.
                List<Vec3> corners = s.ExactEdges ? OntoEdges(soups) : null;
                OpenTiming.Mark("map: exact edges");
                // The B-spline snap is built unless the flat mapping goes through the CAD API and
                // true lengths are off. Unfolding uses it only with TrueLengths, and MapFlat uses
                // it only when not going through the CAD API.
                MeshSnap trueLengths = FlattenThroughSolidWorks && !s.TrueLengths
                    ? null : new MeshSnap(ReadSurfaces(false));
                _flat = BuildFlatMesh(normalFace, soups, s.TrueLengths ? trueLengths : null, s.ExactEdges);
                OpenTiming.Mark("map: unfolding");
                _flatSnap = FlattenThroughSolidWorks ? null : trueLengths;
                OpenTiming.Mark("map: mesh snap");
                ExtentMin = _flat.Min;
                ExtentMax = _flat.Max;
                Outline = _flat.ToOutline();
                if (corners != null)
                    _flatCorners = FlatCorners(_flat, corners);
            }
            else if (Mode == MappingMode.OnModel)
            {
                // The size of one shape site is Size × Scale, or for Cell shapes 0.9 × Pitch ×
                // Scale. For example, pitch 10, scale 1 and margin 2 give a site of 9 and a
                // MarginMm of 2 + 4.5 = 6.5.
                double site = Math.Max(0.0, _s.Size) * Math.Max(1e-9, _s.Scale);
                const double fill = 0.9;
                if (_s.Effective == ShapeType.Cell)
                    site = fill * _s.Pitch * Math.Max(1e-9, _s.Scale);
                // The two trailing arguments are three times the larger of the spacing and the
                // site size, and the margin as given.
                _atlas = new AtlasMapping(ReadSurfaces(false), soups,
                    new SurfaceScatter.Options
                    {
                        SpacingMm = Math.Max(0.05, _s.Pitch * Math.Max(1e-9, _s.Scale)),
                        MarginMm = Math.Max(0.0, _s.Margin) + site / 2.0,
                        Seed = _s.Seed,
                        Up = _s.Orientation == MappingOrientation.UpZ ? Vec3.UnitZ
                            : _s.Orientation == MappingOrientation.UpX ? Vec3.UnitX : Vec3.UnitY,
                        Layout = _s.OnModelLayout,
                        RingsShift = _s.RowShift,
                        RingsAxis = _s.RingsAxisDirection
                    },
                    3.0 * Math.Max(_s.Pitch * Math.Max(1e-9, _s.Scale), site), Math.Max(0.0, _s.Margin));
                Outline = _atlas.Outline;
                ExtentMin = Outline.Min;
                ExtentMax = Outline.Max;
            }
            else if (Mode == MappingMode.Cylindrical)
            {
                _cyl = BuildCylinder(soups);
                Outline = _cyl.Outline;
                // The cylinder's period is stored as the outline's Around before the frame is
                // applied, and is carried over by hand below.
                Outline.Around = _cyl.Period;
                ExtentMin = Outline.Min;
                ExtentMax = Outline.Max;
            }
            else
            {
                // Projection keeps each face's box projected into the plane, so MapProjectionSw
                // can skip faces that cannot lie under a point.
                foreach (FaceInfo fi in _faces)
                    ProjectBox(fi.Box, out fi.ExtMin, out fi.ExtMax);
                Vec2 pbMin, pbMax;
                ProjectBox(union, out pbMin, out pbMax);
                ExtentMin = pbMin;
                ExtentMax = pbMax;
                List<Vec3> soupRim = new List<Vec3>();
                // The mesh's boundary loops and rim points are taken into the plane. If they
                // cannot form an outline, the convex hull of every vertex is used instead.
                List<Vec2[]> loops = MeshFlattener.BoundaryLoops(soups, soupRim).Select(delegate (Vec3[] l) { return l.Select(ToPlane).ToArray(); }).ToList();
                List<Vec2> rim = soupRim.Select(ToPlane).ToList();
                Outline = FaceOutline.FromLoops(loops, rim, delegate () { return FaceOutline.Hull(soups.SelectMany(delegate (double[] d) { return Enumerable.Range(0, d.Length / 3).Select(delegate (int i) { return ToPlane(new Vec3(d[3 * i], d[3 * i + 1], d[3 * i + 2])); }); })); }, false);
                if (!ProjectionThroughSolidWorks) _plane = new PlaneMapping(ReadSurfaces(false), soups, _center, _xAxis, _yAxis, _dir);
            }
            OpenTiming.Mark(string.Format("map: {0} outline", Mode));

            // Keeps the unrotated outline, because the mappers test internal coordinates against
            // it after Outline is replaced by a framed copy.
            _internalOutline = Outline;
            // Cylindrical and OnModel use the identity frame. ComputeFrame samples through
            // MapInternal and the extents, so it has to run after both are set.
            _frame = s.Orientation == MappingOrientation.FaceU || Mode == MappingMode.Cylindrical || Mode == MappingMode.OnModel ? MappingFrame.Identity : ComputeFrame(s.Orientation);
            // A non-zero fixedPeriod is the seam's repeat vector in the internal plane: along x
            // for a closed chain or a face closed in U, and along y for a face closed in V.
            Vec2 fixedPeriod = new Vec2();
            if (_chain != null)
            {
                if (_chain.Closed) fixedPeriod = new Vec2(_chain.Length, 0.0);
            }
            else if (Mode == MappingMode.UV)
            {
                // A face is closed in U when its U ends meet at the middle, low and high V. The V
                // test is made only when U is not closed.
                bool cyl = Same(EvalUv(_u0, _vMid), EvalUv(_u1, _vMid))
                        && Same(EvalUv(_u0, _v0), EvalUv(_u1, _v0))
                        && Same(EvalUv(_u0, _v1), EvalUv(_u1, _v1));
                bool cone = !cyl
                         && Same(EvalUv(_uMid, _v0), EvalUv(_uMid, _v1))
                         && Same(EvalUv(_u0, _v0), EvalUv(_u0, _v1))
                         && Same(EvalUv(_u1, _v0), EvalUv(_u1, _v1));
                if (cyl) fixedPeriod = new Vec2((_uLen[_uLen.Length - 1] - _uLen[0]) * 1000.0, 0.0);
                if (cone) fixedPeriod = new Vec2(0.0, (_vLen[_vLen.Length - 1] - _vLen[0]) * 1000.0);
            }
            // The frame is turned so the period vector points along x, with the extra angle folded
            // into [-90°, 90°]. For example, a frame that sends (100, 0) to (0, 100) gives atan2 =
            // 90°, so the angle is reduced by 90°.
            if (fixedPeriod.Length > 0.0)
            {
                Vec2 rotated = _frame.Apply(fixedPeriod);
                double aligned = -Math.Atan2(rotated.Y, rotated.X);
                if (aligned > Math.PI / 2.0) aligned -= Math.PI;
                if (aligned < -Math.PI / 2.0) aligned += Math.PI;
                if (Math.Abs(aligned) > 1e-9) _frame = new MappingFrame(_frame.AngleDeg * Math.PI / 180.0 + aligned, _frame.Mirror);
            }
            // Mirroring negates the angle and toggles the mirror flag; OnModel ignores it.
            if (s.Mirror && Mode != MappingMode.OnModel)
                _frame = new MappingFrame(-_frame.AngleDeg * Math.PI / 180.0, !_frame.Mirror);
            if (!_frame.IsIdentity)
            {
                double period = Outline != null ? Outline.Period : 0.0;
                double periodStart = Outline != null ? Outline.PeriodStart : 0.0;
                // The framed extent is the bounding box of the four rotated corners of the
                // internal extent.
                List<Vec2> ext = new List<Vec2> { ExtentMin, new Vec2(ExtentMax.X, ExtentMin.Y), ExtentMax, new Vec2(ExtentMin.X, ExtentMax.Y) }.Select(_frame.Apply).ToList();
                ExtentMin = new Vec2(ext.Min(delegate (Vec2 c) { return c.X; }), ext.Min(delegate (Vec2 c) { return c.Y; }));
                ExtentMax = new Vec2(ext.Max(delegate (Vec2 c) { return c.X; }), ext.Max(delegate (Vec2 c) { return c.Y; }));
                // Around and Scale are saved before the outline is rotated and put back on the
                // rotated copy afterwards.
                double around = Outline != null ? Outline.Around : 0.0;
                PlanScale stretch = Outline != null ? Outline.Scale : null;
                Outline = _frame.Apply(Outline);
                if (Outline != null) { Outline.Around = around; Outline.Scale = stretch; }
                // A period the outline already had is kept along the rotated x. Under a mirror its
                // start becomes -(start + period), because mirroring reverses x.
                if (period > 0.0 && fixedPeriod.Length == 0.0 && Outline != null)
                    Outline.SetPeriod(_frame.Mirror ? -(periodStart + period) : periodStart, period, false);
            }
            if (fixedPeriod.Length > 0.0)
            {
                // A copy is made when no frame was applied, so that setting the period below does
                // not also change _internalOutline.
                if (ReferenceEquals(Outline, _internalOutline))
                    Outline = new FaceOutline(Outline.Loops, Outline.Real);
                // The seam period starts at the outline's left edge and has the period vector's
                // length.
                Outline.SetPeriod(Outline.Min.X, fixedPeriod.Length, true);
            }
            // The single-face UV outline may be the shared cached instance, so this mapper takes
            // its own copy before setting its key, edge sources and surface on it.
            if (Mode == MappingMode.UV && _chain == null && Outline != null && ReferenceEquals(Outline, _internalOutline))
            {
                double ownAround = Outline.Around;
                PlanScale ownScale = Outline.Scale;
                double ownPeriod = Outline.Period;
                double ownPeriodStart = Outline.PeriodStart;
                Outline = new FaceOutline(Outline.Loops, Outline.Real);
                Outline.Around = ownAround;
                Outline.Scale = ownScale;
                if (ownPeriod > 0.0) Outline.SetPeriod(ownPeriodStart, ownPeriod, false);
            }

            // Joins every setting that shapes the mapping into one string. The OnModel numbers are
            // formatted with the invariant culture, so the key does not depend on the decimal
            // separator.
            Key = string.Format("{0}|{1}|{2}|{3}|{4}", Mode, s.Orientation, s.Mirror, s.EvenAround, s.KeepShapes)
                  + (Mode == MappingMode.OnModel
                      ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}",
                            s.Pitch, s.Scale, s.Size, s.Margin, s.Seed, s.Effective == ShapeType.Cell, s.OnModelLayout, s.RingsAxis,
                           s.OnModelRings ? s.RowShift : 0.0)
                      : "")
                  + (Mode == MappingMode.Projection ? string.Format("|{0}|{1}|{2}", s.Direction, s.ReverseDirection, s.PlaneName) : "")
                  + (s.ExactUp ? "|exact up" : "");
            if (Outline != null) Outline.MappingKey = Key;

            // Sharp and smooth edges are computed only when the outline first asks for them,
            // through these delegates; OnModel has neither.
            if (Outline != null && Mode != MappingMode.OnModel)
                Outline.SharpEdgesSource = delegate () { return SharpEdges(20.0); };

            // This local function is used by the seam tests above; C# allows a local function to
            // be called before its declaration. It compares model-unit points against EdgeSlackMm.
            bool Same(Vec3 p, Vec3 q) { return (p - q).Length < EdgeSlackMm; }

            if (Outline != null && Mode != MappingMode.OnModel)
                Outline.SoftEdgesSource = SoftEdges;

            OpenTiming.Mark("map: orientation");
        }

        public string Key { get; }

        public MappingFrame Orientation { get { return _frame; } }

        public string FrameInfo { get; private set; }

        /// <summary>
        /// Samples a 5 × 5 grid at sixths of the extent, away from the edges. At each sample it
        /// takes finite-difference steps along x and y through MapInternal, with the outward mesh
        /// normal, and builds the frame from those triples and the chosen up axis.
        /// </summary>
        MappingFrame ComputeFrame(MappingOrientation o)
        {
            if (_outward == null) _outward = new OutwardNormals(_faces.Select(f => f.Face), () => Queries += 2);
            // The step is 0.1 % of the diagonal, at least 0.05 mm; a 300 mm diagonal gives 0.3 mm.
            double step = Math.Max(0.05, DiagonalMm * 0.001);
            var pairs = new List<(Vec3 Tangent, Vec3 Across, Vec3 Outward)>();
            for (int i = 1; i <= 5; i++)
                for (int j = 1; j <= 5; j++)
                {
                    var at = new Vec2(
                        ExtentMin.X + (ExtentMax.X - ExtentMin.X) * i / 6.0,
                        ExtentMin.Y + (ExtentMax.Y - ExtentMin.Y) * j / 6.0);
                    Vec3? a = MapInternal(at);
                    Vec3? b = MapInternal(at + new Vec2(step, 0.0));
                    Vec3? c = MapInternal(at + new Vec2(0.0, step));
                    // Samples where any of the three points is off the faces are skipped, so fewer
                    // than 25 may remain.
                    if (a == null || b == null || c == null) continue;
                    pairs.Add((b.Value - a.Value, c.Value - a.Value, _outward.Near(a.Value)));
                }
            Vec3 up = o == MappingOrientation.UpZ ? Vec3.UnitZ
                     : o == MappingOrientation.UpX ? Vec3.UnitX
                     : Vec3.UnitY;
            MappingFrame frame = MappingFrame.FromSamples(pairs, up, out bool usable);
            FrameInfo = string.Format("{0} samples, {1}", pairs.Count, usable ? "up axis used" : "up axis not usable");
            // ExactUp replaces the sampled frame with the flat mesh's own up direction taken over
            // every triangle, but only for Flatten with a usable up axis.
            if (_s.ExactUp && usable && o != MappingOrientation.LongestHorizontal && Mode == MappingMode.Flatten
                 && _flat != null)
            {
                Vec2 axis = _flat.UpDirection(up);
                if (axis.Length > 1e-12)
                {
                    frame = MappingFrame.FromUp(axis, frame.Mirror);
                    FrameInfo += ", over every triangle";
                }
            }
            // Lay the longest side horizontally when asked to, or when the up axis cannot be used.
            if (o == MappingOrientation.LongestHorizontal || !usable)
                frame = MappingFrame.LongestHorizontal(Outline, frame.Mirror);
            return frame;
        }

        CylinderMapping BuildCylinder(List<double[]> soups)
        {
            // Cylindrical mode requires every face as a B-spline; ReadSurfaces(true) throws
            // otherwise.
            return CylinderMapping.Build(ReadSurfaces(true), soups, null, _s.EvenAround, _s.KeepShapes, _s.CutTurnDeg);
        }

        /// <summary>
        /// Returns one entry per face, in face order. When required is false, a face that cannot be
        /// read gives null and any exception from the read is swallowed.
        /// </summary>
        List<NurbsSurface> ReadSurfaces(bool required)
        {
            List<NurbsSurface> result = new List<NurbsSurface>();
            foreach (FaceInfo face in _faces)
            {
                Queries++;
                NurbsSurface ns = null;
                try
                {
                    // The B-spline is requested over the face's own parameter bounds with a
                    // tolerance of 1e-7.
                    if (face.Surface.GetBSurfParams2(false, false, new double[] { face.UMin, face.UMax, face.VMin, face.VMax }, 1e-7, out bool isBSurf) is double[] packed)
                        ns = NurbsSurface.FromPacked(packed, true);
                }
                catch (Exception) when (!required) { }
                if (ns == null && required) throw new InvalidOperationException("SOLIDWORKS could not describe a face as a B-spline surface.");
                result.Add(ns);
            }
            return result;
        }

        /// <summary>
        /// Offsets from the centre in model units are projected onto the plane axes and scaled to
        /// millimetres.
        /// </summary>
        Vec2 ToPlane(Vec3 p)
        {
            Vec3 d = p - _center;
            return new Vec2(d.Dot(_xAxis) * 1000.0, d.Dot(_yAxis) * 1000.0);
        }

        List<double[]> Tessellate()
        {
            var soups = new List<double[]>();
            foreach (FaceInfo f in _faces)
            {
                Queries++;
                // GetTessTriangles may return double or float arrays; anything else becomes null
                // and stops construction with the message below.
                soups.Add(ToDoubles(f.Face.GetTessTriangles(true))
                    ?? throw new InvalidOperationException("SOLIDWORKS returned no tessellation for a face. Make sure the part is shown in the graphics area."));
            }
            return soups;
        }

        /// <summary>The outline of a single face in UV mode: the display mesh's boundary loops
        /// mapped through the face's parameters, cached per mesh.</summary>
        FaceOutline UvOutline(FaceInfo f, List<double[]> soups)
        {
            // SameP finds a closed seam with the tight slack, while Near uses the face tolerance
            // to find edges that collapse to a point.
            bool SameP(Vec3 a, Vec3 b) { return (a - b).Length < EdgeSlackMm; }
            bool Near(Vec3 a, Vec3 b) { return (a - b).Length < _tol; }
            Vec2 UvPoint(Vec3 p, out double pu, out double pv)
            {
                UvParams(f, p, out pu, out pv);
                return new Vec2(Interpolate(_uPar, _uLen, pu) * 1000.0, Interpolate(_vPar, _vLen, pv) * 1000.0);
            }
            // The fallback rectangle marks each side real, in the order low V, high U, high V, low
            // U. A side is not real when its direction closes on itself or when the side collapses
            // to a single point.
            FaceOutline RectangleOutline()
            {
                bool closedU = Near(EvalUv(_u0, _vMid), EvalUv(_u1, _vMid));
                bool closedV = Near(EvalUv(_uMid, _v0), EvalUv(_uMid, _v1));
                bool lowV = Near(EvalUv(_u0, _v0), EvalUv(_uMid, _v0)) && Near(EvalUv(_uMid, _v0), EvalUv(_u1, _v0));
                bool highV = Near(EvalUv(_u0, _v1), EvalUv(_uMid, _v1)) && Near(EvalUv(_uMid, _v1), EvalUv(_u1, _v1));
                bool lowU = Near(EvalUv(_u0, _v0), EvalUv(_u0, _vMid)) && Near(EvalUv(_u0, _vMid), EvalUv(_u0, _v1));
                bool highU = Near(EvalUv(_u1, _v0), EvalUv(_u1, _vMid)) && Near(EvalUv(_u1, _vMid), EvalUv(_u1, _v1));
                return FaceOutline.Rectangle(ExtentMin, ExtentMax, !closedV && !lowV, !closedU && !highU, !closedV && !highV, !closedU && !lowU);
            }

            // The hash covers only the tessellation, so any mapper over the same soups gets the
            // outline cached by the last one built.
            long cacheKey = MeshFlattener.Hash(soups);
            lock (UvCacheLock)
                if (_uvCache != null && _uvCacheKey == cacheKey) return _uvCache;
            // A step between loop points of more than half a parameter span counts as crossing the
            // seam. For example, on 0..2π a step from 6.2 to 0.1 jumps 6.1 > π, so one full span
            // is added when U is closed.
            double du = _u1 - _u0, dv = _v1 - _v0;
            var outer = new List<Vec3>();
            List<Vec3[]> loops = MeshFlattener.BoundaryLoops(soups, outer);
            var result = new List<Vec2[]>();
            var loopPoints = new List<Vec2>();
            bool wrapping = false;
            double uSpan = (_uLen[_uLen.Length - 1] - _uLen[0]) * 1000.0;
            double vSpan = (_vLen[_vLen.Length - 1] - _vLen[0]) * 1000.0;
            bool rx = SameP(EvalUv(_u0, _vMid), EvalUv(_u1, _vMid));
            bool ry = SameP(EvalUv(_uMid, _v0), EvalUv(_uMid, _v1));
            for (int l = 0; l < loops.Count; l++)
            {
                Vec3[] loop = loops[l];
                var pl = new Vec2[loop.Length];
                bool crossed = false;
                double prevU = 0.0, prevV = 0.0, keptU = 0.0, keptV = 0.0, shiftU = 0.0, shiftV = 0.0;
                bool offEdge = false;
                // The chained projection is used only with the in-process surface; its raw
                // B-spline parameters are turned into face-aligned u and v before the table
                // lookup.
                var chained = _ns != null && UvOutlineChained
                    ? _ns.ProjectRun(loop) : null;
                for (int i = 0; i < loop.Length; i++)
                {
                    double u, v;
                    Vec2 m;
                    if (chained != null)
                    {
                        ToUv(_ns, chained[i].Item1, chained[i].Item2, out u, out v);
                        m = new Vec2(Interpolate(_uPar, _uLen, u) * 1000.0,
                                     Interpolate(_vPar, _vLen, v) * 1000.0);
                    }
                    else m = UvPoint(loop[i], out u, out v);
                    if (i == 0)
                    {
                        keptU = u;
                        keptV = v;
                    }
                    else
                    {
                        // A crossing in a direction that is not closed marks the loop as running
                        // off the face's edge.
                        if (Math.Abs(u - prevU) > 0.5 * du)
                        {
                            crossed = true;
                            if (rx) shiftU += u < prevU ? uSpan : -uSpan;
                            else offEdge = true;
                        }
                        if (Math.Abs(v - prevV) > 0.5 * dv)
                        {
                            crossed = true;
                            if (ry) shiftV += v < prevV ? vSpan : -vSpan;
                            else offEdge = true;
                        }
                    }
                    pl[i] = new Vec2(m.X + shiftU, m.Y + shiftV);
                    prevU = u; prevV = v;
                }
                // The closing step from the last point back to the first is tested the same way.
                if (Math.Abs(keptU - prevU) > 0.5 * du) { crossed = true; if (rx) shiftU += keptU < prevU ? uSpan : -uSpan; else offEdge = true; }
                if (Math.Abs(keptV - prevV) > 0.5 * dv) { crossed = true; if (ry) shiftV += keptV < prevV ? vSpan : -vSpan; else offEdge = true; }
                // A loop that crosses a seam sets wrapping. It is dropped if it ran off an edge or
                // ends a whole span away from where it began, that is, if it goes around the
                // surface. A loop that crosses and comes back is kept.
                if (crossed)
                {
                    wrapping = true;
                    if (offEdge || Math.Abs(shiftU) > 1e-9 || Math.Abs(shiftV) > 1e-9) continue;
                }
                result.Add(pl);
                // The loop's rim point from BoundaryLoops is mapped too, and handed to FromLoops
                // beside the loop.
                loopPoints.Add(UvPoint(outer[l], out _, out _));
            }
            FaceOutline outline = FaceOutline.FromLoops(result, loopPoints, RectangleOutline, wrapping);
            // The new outline replaces the single cached entry, whatever key it held before.
            lock (UvCacheLock)
            {
                _uvCache = outline;
                _uvCacheKey = cacheKey;
            }
            return outline;
        }

        /// <summary>
        /// Compared in the oriented plane, with EdgeSlackMm to spare on every side.
        /// </summary>
        public bool InRange(Vec2 mm)
        {
            return Inside(mm, ExtentMin, ExtentMax);
        }

        /// <summary>The flat positions of the exact edge corners, in the oriented plane.</summary>
        public IList<Vec2> ExactCorners
        {
            get
            {
                List<Vec2> corners = _flatCorners;
                return corners == null ? null : corners.Select(_frame.Apply).ToList();
            }
        }

        /// <summary>
        /// The number of mesh points moved onto exact edges, and the number added, summed over
        /// faces.
        /// </summary>
        public (int, int) ExactMoved { get; private set; }

        /// <summary>
        /// Collects the end vertices and the line and circle shapes of each face's edges and lets
        /// ExactPoints.Snap work them into that face's soup. Faces whose edges cannot be read keep
        /// the display mesh's points.
        /// </summary>
        List<Vec3> OntoEdges(List<double[]> soups)
        {
            const int maxEdges = 2000;
            var corners = new List<Vec3>();
            int moved = 0, added = 0, edgeCount = 0;
            for (int fi = 0; fi < _faces.Length && fi < soups.Count; fi++)
            {
                try
                {
                    Queries++;
                    object[] edges = _faces[fi].Face.GetEdges() as object[];
                    if (edges == null) continue;
                    // Once the running total would pass 2000 edges, this face and all later ones
                    // are left as they are.
                    if (edgeCount + edges.Length > maxEdges)
                    {
                        Log.Info("Mapper", string.Format("exact edges: more than {0} edges, the rest of the faces keep the display mesh's points", maxEdges));
                        break;
                    }
                    edgeCount += edges.Length;
                    var vertices = new List<Vec3>();
                    var shapes = new List<EdgeShape>();
                    foreach (Edge edge in edges)
                    {
                        Queries++;
                        double[] sp = (edge.GetStartVertex() as Vertex)?.GetPoint() as double[];
                        Vec3? start = sp == null ? (Vec3?)null : new Vec3(sp[0], sp[1], sp[2]);
                        double[] ep = (edge.GetEndVertex() as Vertex)?.GetPoint() as double[];
                        Vec3? end = ep == null ? (Vec3?)null : new Vec3(ep[0], ep[1], ep[2]);
                        if (start.HasValue) vertices.Add(start.Value);
                        if (end.HasValue) vertices.Add(end.Value);
                        Curve curve = edge.GetCurve() as Curve;
                        if (curve == null) continue;
                        if (curve.IsLine())
                        {
                            if (start.HasValue && end.HasValue)
                                shapes.Add(EdgeShape.Line(start.Value, end.Value));
                        }
                        else if (curve.IsCircle())
                        {
                            // Circles are used only when the parameter array has at least seven
                            // values and the seventh is positive.
                            double[] c = curve.CircleParams as double[];
                            if (c != null && c.Length >= 7 && c[6] > 0.0)
                                shapes.Add(EdgeShape.Round(new Vec3(c[0], c[1], c[2]), new Vec3(c[3], c[4], c[5]), c[6]));
                        }
                    }
                    var snapped = ExactPoints.Snap(soups[fi], vertices, shapes, corners);
                    moved += snapped.Item1;
                    added += snapped.Item2;
                }
                catch (Exception ex)
                {
                    Log.Warn("Mapper", "exact edges: a face's edges could not be read; it keeps the display mesh's points", ex);
                }
            }
            ExactMoved = (moved, added);
            return corners;
        }

        /// <summary>
        /// Matches by exact coordinate equality, so only outline points whose 3-D position is one
        /// of the gathered corners are returned. A corner that occurs in several outline loops
        /// appears once per occurrence.
        /// </summary>
        static List<Vec2> FlatCorners(FlatMesh flat, List<Vec3> corners)
        {
            var exact = new HashSet<(double, double, double)>(corners.Select(c => (c.X, c.Y, c.Z)));
            var result = new List<Vec2>();
            foreach (int[] loop in flat.OutlineLoops)
                foreach (int i in loop)
                    if (exact.Contains((flat.P[i].X, flat.P[i].Y, flat.P[i].Z)))
                        result.Add(flat.Q[i]);
            return result;
        }

        /// <summary>The pattern-plane position of a point on the faces, or null.</summary>
        public Vec2? Forward(Vec3 p)
        {
            // The atlas result is returned unframed; OnModel always uses the identity frame.
            if (_atlas != null) return _atlas.Forward(p);
            if (Mode == MappingMode.Cylindrical && _cyl != null)
                return _frame.Apply(_cyl.Forward(p));
            int piece;
            double distance;
            if (Mode == MappingMode.Flatten && _flat != null)
                return _frame.Apply(_flat.Unfold(p, out piece, out distance));
            if (Mode == MappingMode.UV && _chain != null)
                return _frame.Apply(_chain.Forward(p, out piece, out distance));
            // Single-face UV projects the point onto face 0 and turns its parameters into arc
            // lengths through the tables.
            if (Mode == MappingMode.UV && _faces.Length == 1)
            {
                double u, v;
                UvParams(_faces[0], p, out u, out v);
                return _frame.Apply(new Vec2(Interpolate(_uPar, _uLen, u) * 1000.0, Interpolate(_vPar, _vLen, v) * 1000.0));
            }
            // Projection needs no face test: it drops the point straight onto the plane.
            if (Mode == MappingMode.Projection)
                return _frame.Apply(new Vec2((p - _center).Dot(_xAxis) * 1000.0, (p - _center).Dot(_yAxis) * 1000.0));
            return null;
        }

        internal Vec2? ForwardForTest(Vec3 p)
        {
            return Forward(p);
        }

        /// <summary>The point on the faces for a pattern-plane position, or null.</summary>
        public Vec3? Map(Vec2 mm)
        {
            // Periodic positions are first wrapped into one period, then tested against the extent
            // and the face filter, and only then turned into internal coordinates.
            if (Outline != null && Outline.Period > 0.0) mm = Outline.Wrap(mm);
            if (!InRange(mm)) return null;
            if (OnlyFaces != null && !OnlyFaces.Contains(FaceAt(mm))) return null;
            return MapInternal(_frame == null ? mm : _frame.Inverse(mm));
        }

        /// <summary>The number of the face a pattern-plane position lands on, or -1.</summary>
        public int FaceAt(Vec2 mm)
        {
            // Answers with the mode's own lookup in internal coordinates. Single-face UV always
            // gives 0, and Projection gives 0 when PlaneMapping is missing or finds nothing.
            if (Outline != null && Outline.Period > 0.0) mm = Outline.Wrap(mm);
            Vec2 plane = _frame == null ? mm : _frame.Inverse(mm);
            switch (Mode)
            {
                case MappingMode.Flatten:
                    {
                        int tri;
                        double b0, b1, b2;
                        if (_flat == null || !_flat.Locate(plane, out tri, out b0, out b1, out b2)) return -1;
                        return _flat.TriFace[tri];
                    }
                case MappingMode.Cylindrical:
                    {
                        int face;
                        if (!_cyl.Inverse(plane, out face, false).HasValue) return -1;
                        return face;
                    }
                case MappingMode.OnModel:
                    {
                        int face;
                        if (!_atlas.Inverse(plane, out face).HasValue) return -1;
                        return face;
                    }
                case MappingMode.UV:
                    {
                        if (_chain == null) return 0;
                        int piece;
                        if (!_chain.Point(plane, out piece).HasValue) return -1;
                        return _chain.Pieces[piece].Face;
                    }
                default:
                    {
                        int face;
                        if (_plane == null || !_plane.Inverse(plane, out face).HasValue) return 0;
                        return face;
                    }
            }
        }

        public List<(Vec2, Vec2)> SharpEdges(double angleDeg)
        {
            List<(Vec2, Vec2)> edges;
            // Later calls with the same angle return the same list instance.
            if (_sharp.TryGetValue(angleDeg, out edges)) return edges;
            return _sharp[angleDeg] = SharpEdgesOnce(angleDeg);
        }

        public List<(Vec2, Vec2)> SoftEdges()
        {
            return _softEdges ?? (_softEdges = SoftEdgesOnce());
        }

        /// <summary>The outline segments whose middle lies on a smooth (tangent) edge of the faces.</summary>
        List<(Vec2, Vec2)> SoftEdgesOnce()
        {
            var result = new List<(Vec2, Vec2)>();
            if (Outline == null) return result;
            try
            {
                // Edge points are sorted into 1 mm square bins of the wrapped pattern plane, each
                // marked as lying on a smooth edge or not.
                const double cell = 1.0;
                var bins = new Dictionary<(long, long), List<(Vec2 At, bool Smooth)>>();
                bool anySmooth = false;
                foreach (BoundaryEdge edge in EdgeKinds.Of(_faces.Select(f => f.Face).ToList()))
                {
                    bool smooth = edge.Kind == EdgeKind.Smooth;
                    anySmooth |= smooth;
                    foreach (Vec3 point in edge.Points)
                    {
                        // Edge points are scaled by 0.001 before Forward, which takes model units.
                        Vec2? mapped = Forward(point * 0.001);
                        if (!mapped.HasValue) continue;
                        Vec2 at = Outline.Wrap(mapped.Value);
                        var key = ((long)Math.Floor(at.X / cell), (long)Math.Floor(at.Y / cell));
                        List<(Vec2 At, bool Smooth)> bin;
                        if (!bins.TryGetValue(key, out bin)) bins[key] = bin = new List<(Vec2 At, bool Smooth)>();
                        bin.Add((at, smooth));
                    }
                }
                if (SoftEdgeTrace != null)
                    SoftEdgeTrace.Add(string.Format("edge points mapped: {0} smooth, {1} other",
                        bins.Values.Sum(l => l.Count(x => x.Smooth)),
                        bins.Values.Sum(l => l.Count(x => !x.Smooth))));

                // Returns the kind of the nearest binned edge point within 0.75 mm, or null.
                // Because 0.75 is less than one cell, searching the 3 × 3 neighbouring bins is
                // enough; on equal distances the later entry wins.
                bool? KindAt(Vec2 y)
                {
                    y = Outline.Wrap(y);
                    long bx = (long)Math.Floor(y.X / cell);
                    long by = (long)Math.Floor(y.Y / cell);
                    double nearest = 0.75;
                    bool? kind = null;
                    for (long gx = bx - 1; gx <= bx + 1; gx++)
                        for (long gy = by - 1; gy <= by + 1; gy++)
                        {
                            List<(Vec2 At, bool Smooth)> near;
                            if (!bins.TryGetValue((gx, gy), out near)) continue;
                            foreach (var entry in near)
                            {
                                double dist = (entry.At - y).Length;
                                if (dist <= nearest)
                                {
                                    nearest = dist;
                                    kind = entry.Smooth;
                                }
                            }
                        }
                    return kind;
                }

                // Without any smooth edge no segment can qualify, so the outline is not walked.
                if (!anySmooth) return result;
                for (int li = 0; li < Outline.Loops.Count; li++)
                {
                    Vec2[] loop = Outline.Loops[li];
                    for (int q = 0; q < loop.Length; q++)
                    {
                        // Only real outline segments are tested, each by its midpoint; seam and
                        // closing sides are skipped.
                        if (!Outline.Real[li][q]) continue;
                        Vec2 r = loop[q];
                        Vec2 s = loop[(q + 1) % loop.Length];
                        bool? middle = KindAt((r + s) * 0.5);
                        if (SoftEdgeTrace != null)
                            SoftEdgeTrace.Add(FormattableString.Invariant($"seg ({r.X:0.##}, {r.Y:0.##}) → ({s.X:0.##}, {s.Y:0.##}): middle {(middle.HasValue ? middle.Value.ToString() : "-")}"));
                        if (middle.GetValueOrDefault()) result.Add((r, s));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Mapping", "the smooth edges of the picked faces could not be read", ex);
            }
            return result;
        }

        /// <summary>
        /// Flatten and Cylindrical ask their own mesh and frame the result. A chain checks each
        /// joint between neighbouring pieces, including the wrap-around joint when closed, and
        /// gives nothing otherwise.
        /// </summary>
        List<(Vec2, Vec2)> SharpEdgesOnce(double angleDeg)
        {
            if (Mode == MappingMode.Flatten && _flat != null)
                return _flat.SharpEdges(angleDeg).Select(e => (_frame.Apply(e.Item1), _frame.Apply(e.Item2))).ToList();
            if (Mode == MappingMode.Cylindrical && _cyl != null)
                return _cyl.SharpEdges(angleDeg).Select(e => (_frame.Apply(e.Item1), _frame.Apply(e.Item2))).ToList();
            var result = new List<(Vec2, Vec2)>();
            if (_chain != null)
            {
                double cos = Math.Cos(angleDeg * Math.PI / 180.0);
                int count = _chain.Pieces.Count;
                for (int d = _chain.Closed ? 0 : 1; d < count; d++)
                {
                    UvChain.Piece prev = _chain.Pieces[(d - 1 + count) % count];
                    UvChain.Piece next = _chain.Pieces[d];
                    double pu, pv, nu, nv;
                    prev.Params(1.0, 0.5, out pu, out pv);
                    next.Params(0.0, 0.5, out nu, out nv);
                    // The two pieces' normals are compared at the middle of their shared side. The
                    // absolute value ignores which way each normal faces; at 20°, cos is 0.94, so
                    // a 30° turn (|dot| 0.87) counts as sharp.
                    if (Math.Abs(prev.S.Normal(pu, pv).Dot(next.S.Normal(nu, nv))) >= cos) continue;
                    // A sharp joint is drawn as eight segments along the next piece's start side.
                    for (int l = 0; l < 8; l++)
                        result.Add((_frame.Apply(_chain.MappingOf(d, 0.0, l / 8.0)), _frame.Apply(_chain.MappingOf(d, 0.0, (l + 1) / 8.0))));
                }
            }
            return result;
        }

        /// <summary>The boundary of one picked face in the oriented plane, as segments.</summary>
        public List<(Vec2, Vec2)> FaceBoundary(int face)
        {
            // A chain piece's boundary is its four parameter sides at 32 segments each, 128 in
            // all. Single-face UV and Projection return every outline loop, whatever face is asked
            // for.
            if (Mode == MappingMode.Flatten && _flat != null)
                return _flat.FaceBoundary(face).Select(e => (_frame.Apply(e.Item1), _frame.Apply(e.Item2))).ToList();
            if (Mode == MappingMode.Cylindrical && _cyl != null)
                return _cyl.FaceBoundary(face).Select(e => (_frame.Apply(e.Item1), _frame.Apply(e.Item2))).ToList();
            var result = new List<(Vec2, Vec2)>();
            if (_chain != null)
            {
                int piece = _chain.Pieces.FindIndex(p => p.Face == face);
                if (piece >= 0)
                {
                    for (int d = 0; d < 32; d++)
                    {
                        double a = d / 32.0;
                        double b = (d + 1) / 32.0;
                        result.Add((_frame.Apply(_chain.MappingOf(piece, a, 0.0)), _frame.Apply(_chain.MappingOf(piece, b, 0.0))));
                        result.Add((_frame.Apply(_chain.MappingOf(piece, a, 1.0)), _frame.Apply(_chain.MappingOf(piece, b, 1.0))));
                        result.Add((_frame.Apply(_chain.MappingOf(piece, 0.0, a)), _frame.Apply(_chain.MappingOf(piece, 0.0, b))));
                        result.Add((_frame.Apply(_chain.MappingOf(piece, 1.0, a)), _frame.Apply(_chain.MappingOf(piece, 1.0, b))));
                    }
                }
            }
            else
            {
                result.AddRange(Outline.Loops.SelectMany(l => l.Select((p, i) => (p, l[(i + 1) % l.Length]))));
            }
            return result;
        }

        /// <summary>
        /// Works in internal, unframed coordinates; callers apply the inverse frame first.
        /// </summary>
        Vec3? MapInternal(Vec2 mm)
        {
            int face;
            switch (Mode)
            {
                case MappingMode.UV:
                    return _chain == null ? MapUV(mm) : MapChain(mm);
                case MappingMode.Flatten:
                    return MapFlat(mm);
                case MappingMode.Cylindrical:
                    return _cyl.Inverse(mm, out face);
                case MappingMode.OnModel:
                    return _atlas.Inverse(mm, out face);
                default:
                    return MapProjection(mm);
            }
        }

        /// <summary>The point on the faces with its outward normal and the pattern's x direction.</summary>
        public SurfaceFrame? Frame(Vec2 mm)
        {
            // Builds tangents by stepping the position along x and along y, takes their cross
            // product as the normal, and turns it to agree with the nearest mesh normal within
            // 60°. X is the x tangent made perpendicular to that normal.
            Vec3? origin = Map(mm);
            if (!origin.HasValue) return null;
            // The step is 0.1 % of the diagonal, at least 0.01 mm.
            double step = Math.Max(0.01, DiagonalMm * 0.001);
            Vec3? tu = Tangent(mm, new Vec2(step, 0.0), origin.Value);
            Vec3? tv = Tangent(mm, new Vec2(0.0, step), origin.Value);
            if (!tu.HasValue || !tv.HasValue) return null;
            Vec3 normal = tu.Value.Cross(tv.Value).Normalized();
            // A cross product of near-parallel or zero tangents cannot be normalised to unit
            // length and is rejected.
            if (normal.Length < 0.5) return null;
            if (_outward == null) _outward = new OutwardNormals(_faces.Select(f => f.Face), () => Queries += 2);
            if (normal.Dot(_outward.Near(origin.Value, normal)) < 0.0) normal = -normal;
            Vec3 x = (tu.Value - normal * tu.Value.Dot(normal)).Normalized();
            return new SurfaceFrame { Origin = origin.Value, Normal = normal, X = x };
        }

        public double BakeSeconds { get; private set; }

        /// <summary>Samples the mapped surface (in millimetres) over the outline's range.</summary>
        public SurfaceSample BakeSurface()
        {
            // Samples a grid over the outline, or over one period of it when periodic, converting
            // points to millimetres. The grid's normals are then checked against Frame at five
            // points.
            if (Outline == null || Outline.IsEmpty) return null;
            bool periodic = Outline.Period > 0.0;
            Vec2 min = periodic ? new Vec2(Outline.PeriodStart, Outline.Min.Y) : Outline.Min;
            Vec2 max = periodic ? new Vec2(Outline.PeriodStart + Outline.Period, Outline.Max.Y) : Outline.Max;
            // The step is 1 % of the larger side, at least 0.5 mm.
            double step = Math.Max(0.5, Math.Max(max.X - min.X, max.Y - min.Y) / 100.0);
            // A periodic grid takes a whole number of steps around one period. For example, period
            // 314.16 and height 50 give a step of 3.1416, nx = 100 and ny = ceil(15.9) + 1 = 17.
            int nx = periodic ? Math.Max(2, (int)Math.Round(Outline.Period / step)) : (int)Math.Ceiling((max.X - min.X) / step) + 1;
            if (periodic) step = Outline.Period / nx;
            int ny = (int)Math.Ceiling((max.Y - min.Y) / step) + 1;
            Stopwatch watch = Stopwatch.StartNew();
            SurfaceSample sample = SurfaceSample.FromPoints(min, step, nx, ny, periodic, delegate (Vec2 at)
            {
                if (!Outline.Contains(at)) return null;
                Vec3? p = Map(at);
                if (!p.HasValue) return null;
                return p.Value * 1000.0;
            });
            // Five probes, alternating between 60 % and 40 % of the height, each vote on whether
            // the grid's normal agrees with Frame. A majority against flips the sample, and a tie
            // leaves it alone.
            int votes = 0;
            for (int j = 1; j <= 5; j++)
            {
                Vec2 at = new Vec2(min.X + (max.X - min.X) * j / 6.0, min.Y + (max.Y - min.Y) * (j % 2 == 0 ? 0.4 : 0.6));
                SurfaceFrame? frame = Outline.Contains(at) ? Frame(at) : null;
                Vec3? sampled = sample.NormalNear(at);
                if (frame.HasValue && sampled.HasValue)
                    votes += frame.Value.Normal.Dot(sampled.Value) >= 0.0 ? 1 : -1;
            }
            if (votes < 0) sample.Flip();
            BakeSeconds = watch.Elapsed.TotalSeconds;
            // The sample is attached to the outline as well as returned.
            Outline.Surface = sample;
            return sample;
        }

        /// <summary>
        /// Uses a forward difference, or a backward one when the forward point falls off the faces,
        /// so tangents still exist along the far edges.
        /// </summary>
        Vec3? Tangent(Vec2 mm, Vec2 d, Vec3 p)
        {
            Vec3? q = Map(mm + d);
            if (q.HasValue) return (q.Value - p).Normalized();
            q = Map(mm - d);
            if (!q.HasValue) return null;
            return (p - q.Value).Normalized();
        }

        /// <summary>
        /// Finds the flat triangle and barycentric weights under the position, then snaps that
        /// point onto its face's B-spline. The snap is used only if its offset is within the larger
        /// of 0.0002 and DiagonalMm × 5e-6; otherwise the mesh point is pulled onto the face
        /// through the CAD API.
        /// </summary>
        Vec3? MapFlat(Vec2 mm)
        {
            int tri;
            double b0, b1, b2;
            if (!_flat.Locate(mm, out tri, out b0, out b1, out b2)) return null;
            Vec3 onMesh = _flat.PointAt(tri, b0, b1, b2);
            int face = _flat.TriFace[tri];
            if (_flatSnap != null)
            {
                Vec3[] pts = _flat.P;
                int i = 3 * tri;
                double off;
                Vec3? snapped = _flatSnap.Snap(face, pts[_flat.Tri[i]], pts[_flat.Tri[i + 1]], pts[_flat.Tri[i + 2]], b0, b1, b2, out off);
                if (snapped.HasValue && off <= Math.Max(0.0002, DiagonalMm * 5e-6)) return snapped;
            }
            double distance;
            return ClosestOnFace(_faces[face], onMesh, out distance);
        }

        /// <summary>
        /// Estimates the centre face's U and V directions by central differences of ±0.01 % of the
        /// parameter range, clamped to the bounds. Once the mesh is unfolded, the callback places
        /// it so the centre's triangle sits at its flat point and face U runs along the flat x.
        /// </summary>
        FlatMesh BuildFlatMesh(FaceInfo centerFace, List<double[]> soups, MeshSnap trueLengths, bool exact = false)
        {
            Queries++;
            double[] closest = (double[])centerFace.Face.GetClosestPointOn(_center.X, _center.Y, _center.Z);
            double u = IntoRange(closest[3], centerFace.UMin, centerFace.UMax);
            double v = IntoRange(closest[4], centerFace.VMin, centerFace.VMax);
            double du = (centerFace.UMax - centerFace.UMin) * 0.0001;
            double dv = (centerFace.VMax - centerFace.VMin) * 0.0001;
            Vec3 dU = Eval(centerFace, Math.Min(u + du, centerFace.UMax), v) - Eval(centerFace, Math.Max(u - du, centerFace.UMin), v);
            Vec3 dV = Eval(centerFace, u, Math.Min(v + dv, centerFace.VMax)) - Eval(centerFace, u, Math.Max(v - dv, centerFace.VMin));
            Vec3 center = _center;
            return MeshFlattener.BuildCached(soups, delegate (FlatMesh mesh)
            {
                int tri;
                Vec2 at;
                mesh.Nearest(center, out tri, out at);
                Vec2 mu = mesh.MapDirection(tri, dU);
                Vec2 mv = mesh.MapDirection(tri, dV);
                // A U direction that vanishes in the flat triangle falls back to +x.
                if (mu.Length < 1e-12) mu = new Vec2(1.0, 0.0);
                // The mesh is mirrored when the flat images of U and V form a clockwise pair
                // (negative cross product), so V ends up on the matching side.
                bool mirrored = mu.X * mv.Y - mu.Y * mv.X < 0.0;
                mesh.Align(at, mu, mirrored);
            }, trueLengths == null ? null : new Func<Vec3, Vec3, int, double>(trueLengths.SurfaceLength), exact);
        }

        static double[] ToDoubles(object o)
        {
            if (o is double[] d) return d;
            if (o is float[] f) return Array.ConvertAll(f, x => (double)x);
            return null;
        }

        /// <summary>
        /// Asks the chain for the point, then decides whether it lies on the faces. Far from the
        /// outline's edge, or with ApproximateEdge, the outline alone decides; inside the band the
        /// CAD API checks the piece's face.
        /// </summary>
        Vec3? MapChain(Vec2 mm)
        {
            int piece;
            Vec3? p = _chain.Point(mm, out piece);
            if (!p.HasValue) return null;
            FaceOutline outline = _internalOutline ?? Outline;
            Vec2 at = mm;
            // Once the framed outline has a period, the test moves to framed, wrapped coordinates.
            // A point right at the period start is nudged in by EdgeSlackMm so it lands inside.
            if (_internalOutline != null && Outline != null && Outline.Period > 0.0 && _frame != null)
            {
                outline = Outline;
                at = Outline.Wrap(_frame.Apply(mm));
                if (at.X - Outline.PeriodStart < EdgeSlackMm) at = new Vec2(Outline.PeriodStart + EdgeSlackMm, at.Y);
            }
            if (outline != null && (ApproximateEdge || outline.DistanceToEdge(at, _uvBandMm) >= _uvBandMm))
                return outline.Contains(at) ? p : null;
            return IsOnFace(_faces[_chain.Pieces[piece].Face], p.Value) ? p : null;
        }

        /// <summary>
        /// Maps the mesh's boundary loops through the chain. For an open chain they are used as
        /// they are; for a closed chain, loops that go once around become rims, and the other loops
        /// are unwrapped into one period.
        /// </summary>
        FaceOutline ChainOutline(List<double[]> soups)
        {
            var rim = new List<Vec3>();
            List<Vec3[]> loops = MeshFlattener.BoundaryLoops(soups, rim);
            double L = _chain.Length;
            var rims = new List<List<Vec2>>();
            var others = new List<(Vec2[] Loop, Vec2 Outer)>();
            for (int j = 0; j < loops.Count; j++)
            {
                List<Vec2> pl = loops[j].Select(p => _chain.Forward(p, out _, out _)).ToList();
                Vec2 start = rim.Count > j ? _chain.Forward(rim[j], out _, out _) : pl[0];
                if (!_chain.Closed)
                {
                    others.Add((pl.ToArray(), start));
                    continue;
                }
                double turn = 0.0;
                // IEEERemainder brings each x step into [-L/2, L/2]. With L = 100, a rim's steps
                // sum to about ±100 and are kept, while a hole's steps sum to about 0 and fail the
                // 25 % test.
                for (int u = 0; u < pl.Count; u++)
                    turn += Math.IEEERemainder(pl[(u + 1) % pl.Count].X - pl[u].X, L);
                if (Math.Abs(Math.Abs(turn) - L) < 0.25 * L)
                {
                    rims.Add(pl);
                    continue;
                }
                var unwrapped = new Vec2[pl.Count];
                unwrapped[0] = pl[0];
                for (int v = 1; v < pl.Count; v++)
                    unwrapped[v] = new Vec2(unwrapped[v - 1].X + Math.IEEERemainder(pl[v].X - pl[v - 1].X, L), pl[v].Y);
                // The unwrapped loop is moved by whole periods so its average x is nearest zero;
                // for example, an average of 130 with L = 100 moves it by -100.
                double shift = -L * Math.Round(unwrapped.Average(c => c.X) / L);
                Vec2[] moved = unwrapped.Select(c => new Vec2(c.X + shift, c.Y)).ToArray();
                // The loop's rim point is moved by whole periods to lie nearest the loop's first
                // point.
                others.Add((moved, new Vec2(start.X - L * Math.Round((start.X - moved[0].X) / L), start.Y)));
            }
            // A plain outline is built unless the chain is closed and exactly two rims were found.
            if (!_chain.Closed || rims.Count != 2)
                return FaceOutline.FromLoops(
                    others.Select(o => o.Loop).Concat(rims.Select(r => r.ToArray())).ToList(),
                    others.Select(o => o.Outer).Concat(rims.Select(r => r[0])).ToList(),
                    () => new FaceOutline(others.Select(o => o.Loop), null),
                    false);
            // Two rims become one strip: the lower rim runs left to right, then the upper rim runs
            // right to left. The two sides joining them at x = ±L/2 are the seam and are marked
            // not real.
            List<List<Vec2>> sorted = rims.Select(r => RimAsFunction(r, L)).OrderBy(r => r.Average(p => p.Y)).ToList();
            var outer = new List<Vec2>(sorted[0]);
            var real = new List<bool>(Enumerable.Repeat(true, sorted[0].Count - 1)) { false };
            for (int w = sorted[1].Count - 1; w >= 0; w--)
                outer.Add(sorted[1][w]);
            real.AddRange(Enumerable.Repeat(true, sorted[1].Count - 1));
            real.Add(false);
            var outLoops = new List<Vec2[]> { outer.ToArray() };
            var outReal = new List<bool[]> { real.ToArray() };
            foreach (var other in others)
            {
                outLoops.Add(other.Loop);
                outReal.Add(Enumerable.Repeat(true, other.Loop.Length).ToArray());
            }
            return new FaceOutline(outLoops, outReal);
        }

        /// <summary>
        /// Wraps the rim into [-L/2, L/2] and sorts it by x, then adds end points at both ±L/2 with
        /// y interpolated across the gap. For example, with L = 100, first (-48, 10) and last (47,
        /// 14), the gap is 5 and y = 14 - 4 × 3 / 5 = 11.6.
        /// </summary>
        static List<Vec2> RimAsFunction(List<Vec2> rim, double L)
        {
            List<Vec2> sorted = rim.Select(p => new Vec2(Math.IEEERemainder(p.X, L), p.Y)).OrderBy(p => p.X).ToList();
            Vec2 first = sorted[0];
            Vec2 last = sorted[sorted.Count - 1];
            double gap = first.X + L - last.X;
            double y = gap > 1e-12 ? last.Y + (first.Y - last.Y) * (L / 2.0 - last.X) / gap : first.Y;
            sorted.Insert(0, new Vec2(-L / 2.0, y));
            sorted.Add(new Vec2(L / 2.0, y));
            return sorted;
        }

        /// <summary>
        /// Turns millimetres into arc lengths, looks up the parameters and evaluates the point. A
        /// position past either table's end gives null.
        /// </summary>
        Vec3? MapUV(Vec2 mm)
        {
            FaceInfo face = _faces[0];
            double u = Lookup(_uLen, _uPar, mm.X / 1000.0);
            double v = Lookup(_vLen, _vPar, mm.Y / 1000.0);
            if (double.IsNaN(u) || double.IsNaN(v)) return null;
            Vec3 p = EvalUv(u, v);
            FaceOutline outline = _internalOutline ?? Outline;
            Vec2 at = mm;
            if (_internalOutline != null && Outline != null && Outline.Period > 0.0 && _frame != null)
            {
                outline = Outline;
                at = Outline.Wrap(_frame.Apply(mm));
                if (at.X - Outline.PeriodStart < EdgeSlackMm) at = new Vec2(Outline.PeriodStart + EdgeSlackMm, at.Y);
            }
            // The outline shortcut is used only with the in-process surface. Without it, every
            // point is checked on the face through the CAD API.
            if (_ns != null && outline != null && (ApproximateEdge || outline.DistanceToEdge(at, _uvBandMm) >= _uvBandMm))
                return outline.Contains(at) ? p : (Vec3?)null;
            return IsOnFace(face, p) ? p : (Vec3?)null;
        }

        /// <summary>Reads the face's B-spline for in-process evaluation, checks that it matches the
        /// face and that its parameter directions run with the face's, and finds the face centre on it.</summary>
        NurbsSurface InProcessSurface(FaceInfo f, out double uMid, out double vMid)
        {
            uMid = vMid = 0.0;
            NurbsSurface ns;
            try
            {
                Queries++;
                bool sense;
                double[] packed = f.Surface.GetBSurfParams2(false, false, new double[] { f.UMin, f.UMax, f.VMin, f.VMax }, 1e-7, out sense) as double[];
                if (packed == null)
                {
                    InProcessWhyNot = "no B-spline";
                    return null;
                }
                ns = NurbsSurface.FromPacked(packed, true);
            }
            catch (Exception ex)
            {
                InProcessWhyNot = ex.Message;
                return null;
            }
            // Probes a 3 × 3 grid at 20 %, 50 % and 80 % of the face's ranges, and refuses the
            // B-spline if any probe projects farther than the face tolerance.
            var a = new double[3, 3];
            var b = new double[3, 3];
            for (int p = 0; p < 3; p++)
                for (int q = 0; q < 3; q++)
                {
                    Vec3 probe = Eval(f, f.UMin + (f.UMax - f.UMin) * (0.2 + 0.3 * p), f.VMin + (f.VMax - f.VMin) * (0.2 + 0.3 * q));
                    ns.Project(probe, out a[p, q], out b[p, q]);
                    double off = (ns.Point(a[p, q], b[p, q]) - probe).Length;
                    if (off > _tol)
                    {
                        InProcessWhyNot = string.Format("off the NURBS by {0:0.####} mm", off * 1000.0);
                        return null;
                    }
                }
            // If moving along face U changes the B-spline's second parameter more than its first,
            // the two are swapped. A parameter that falls as the face's rises is flipped.
            _swap = Math.Abs(b[2, 1] - b[0, 1]) > Math.Abs(a[2, 1] - a[0, 1]);
            _flipU = (_swap ? b[2, 1] - b[0, 1] : a[2, 1] - a[0, 1]) < 0.0;
            _flipV = (_swap ? a[1, 2] - a[1, 0] : b[1, 2] - b[1, 0]) < 0.0;
            var us = new double[3, 3];
            var vs = new double[3, 3];
            for (int p = 0; p < 3; p++)
                for (int q = 0; q < 3; q++)
                    ToUv(ns, a[p, q], b[p, q], out us[p, q], out vs[p, q]);
            // The check needs face-aligned u to rise along face U while v stays within the slack,
            // and the same for V. The slack is 0.01 % of the two ranges summed.
            double slack = (ns.UMax - ns.UMin + ns.VMax - ns.VMin) * 0.0001;
            for (int w = 0; w < 3; w++)
                for (int x = 0; x < 2; x++)
                {
                    if (us[x + 1, w] <= us[x, w] || Math.Abs(vs[x + 1, w] - vs[x, w]) > slack
                        || vs[w, x + 1] <= vs[w, x] || Math.Abs(us[w, x + 1] - us[w, x]) > slack)
                    {
                        InProcessWhyNot = string.Format("not separable near face point ({0}, {1})", w, x);
                        return null;
                    }
                }
            double cu, cv;
            // The middle is found by projecting the face's parameter middle onto the B-spline, not
            // by halving the B-spline's own range.
            ns.Project(Eval(f, (f.UMin + f.UMax) / 2.0, (f.VMin + f.VMax) / 2.0), out cu, out cv);
            ToUv(ns, cu, cv, out uMid, out vMid);
            return ns;
        }

        /// <summary>
        /// Swaps first, then mirrors within the range; a flip on 0..1 turns 0.3 into 0.7.
        /// </summary>
        void ToUv(NurbsSurface ns, double a, double b, out double u, out double v)
        {
            u = _swap ? b : a;
            v = _swap ? a : b;
            if (_flipU) u = (_swap ? ns.VMin + ns.VMax : ns.UMin + ns.UMax) - u;
            if (_flipV) v = (_swap ? ns.UMin + ns.UMax : ns.VMin + ns.VMax) - v;
        }

        /// <summary>
        /// Undoes ToUv in the reverse order: it mirrors first, then swaps.
        /// </summary>
        void FromUv(NurbsSurface ns, double u, double v, out double a, out double b)
        {
            if (_flipU) u = (_swap ? ns.VMin + ns.VMax : ns.UMin + ns.UMax) - u;
            if (_flipV) v = (_swap ? ns.UMin + ns.UMax : ns.VMin + ns.VMax) - v;
            a = _swap ? v : u;
            b = _swap ? u : v;
        }

        /// <summary>
        /// Takes face-aligned parameters; without the in-process surface they are the face's own
        /// parameters.
        /// </summary>
        Vec3 EvalUv(double u, double v)
        {
            if (_ns == null) return Eval(_faces[0], u, v);
            FromUv(_ns, u, v, out double a, out double b);
            return _ns.Point(a, b);
        }

        /// <summary>
        /// Without the in-process surface, parameters come from the CAD API and are brought into
        /// the face's range by whole turns.
        /// </summary>
        void UvParams(FaceInfo f, Vec3 p, out double u, out double v)
        {
            if (_ns != null)
            {
                _ns.Project(p, out double a, out double b);
                ToUv(_ns, a, b, out u, out v);
                return;
            }
            Queries++;
            double[] d = (double[])f.Face.GetClosestPointOn(p.X, p.Y, p.Z);
            u = IntoRange(d[3], f.UMin, f.UMax);
            v = IntoRange(d[4], f.VMin, f.VMax);
        }

        /// <summary>
        /// With PlaneMapping, away from the edge band, its own answer is used. When it finds no
        /// point but names a face, a CAD ray is shot instead, and when it names none, the result is
        /// null. Near the edge, its hit must also pass the face check.
        /// </summary>
        Vec3? MapProjection(Vec2 mm)
        {
            FaceOutline outline = _internalOutline ?? Outline;
            if (_plane != null && outline != null
                && (ApproximateEdge || outline.DistanceToEdge(mm, _uvBandMm) >= _uvBandMm))
            {
                Vec3? own = _plane.Inverse(mm, out int owner);
                if (own != null) return own;
                if (owner < 0) return null;
                return MapProjectionSw(mm);
            }
            if (_plane != null)
            {
                Vec3? hit = _plane.Inverse(mm, out int face);
                if (hit.HasValue && IsOnFace(_faces[face], hit.Value)) return hit.Value;
            }
            return MapProjectionSw(mm);
        }

        /// <summary>
        /// Starts above the plane point and shoots a ray down onto each face whose projected box
        /// holds the position. It keeps the hit highest along the view direction, that is, the one
        /// nearest the viewer.
        /// </summary>
        Vec3? MapProjectionSw(Vec2 mm)
        {
            Vec3 start = _center + _xAxis * (mm.X / 1000.0) + _yAxis * (mm.Y / 1000.0) + _dir * _projDist;
            MathPoint origin = null;
            Vec3? best = null;
            double height = double.MinValue;
            foreach (FaceInfo f in _faces)
            {
                if (!Inside(mm, f.ExtMin, f.ExtMax)) continue;
                // The start point is created only once some face's box holds the position.
                if (origin == null)
                {
                    origin = (MathPoint)_math.CreatePoint(start.ToArray());
                    Queries++;
                }
                MathPoint hit = f.Face.GetProjectedPointOn(origin, _projVec);
                Queries++;
                if (hit == null) continue;
                Queries++;
                Vec3 p = Vec3.FromArray((double[])hit.ArrayData, 0);
                // A projected point that does not lie on the face within tolerance is ignored.
                if (!IsOnFace(f, p)) continue;
                double h = (p - _center).Dot(_dir);
                if (h > height)
                {
                    height = h;
                    best = p;
                }
            }
            return best;
        }

        FaceInfo Load(Face2 face)
        {
            if (face == null) throw new ArgumentNullException("face");
            // Bounds come as U min, U max, V min, V max.
            double[] uv = (double[])face.GetUVBounds();
            Queries += 3;
            return new FaceInfo
            {
                Face = face,
                Surface = (Surface)face.GetSurface(),
                UMin = uv[0],
                UMax = uv[1],
                VMin = uv[2],
                VMax = uv[3],
                Box = (double[])face.GetBox()
            };
        }

        /// <summary>
        /// With no boxes, the result keeps MaxValue as its minimum and MinValue as its maximum.
        /// </summary>
        static double[] UnionBox(IEnumerable<double[]> boxes)
        {
            double[] union = { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
            foreach (double[] box in boxes)
                for (int d = 0; d < 3; d++)
                {
                    union[d] = Math.Min(union[d], box[d]);
                    union[d + 3] = Math.Max(union[d + 3], box[d + 3]);
                }
            return union;
        }

        void ProjectBox(double[] box, out Vec2 min, out Vec2 max)
        {
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            for (int c = 0; c < 8; c++)
            {
                // Bits 0, 1 and 2 of c choose the maximum or minimum of X, Y and Z, giving all
                // eight corners.
                Vec3 corner = new Vec3(box[(c & 1) != 0 ? 3 : 0], box[(c & 2) != 0 ? 4 : 1], box[(c & 4) != 0 ? 5 : 2]) - _center;
                double x = corner.Dot(_xAxis) * 1000.0;
                double y = corner.Dot(_yAxis) * 1000.0;
                minX = Math.Min(minX, x);
                maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y);
                maxY = Math.Max(maxY, y);
            }
            // The box grows by the face tolerance, in millimetres, on every side.
            double margin = _tol * 1000.0;
            min = new Vec2(minX - margin, minY - margin);
            max = new Vec2(maxX + margin, maxY + margin);
        }

        static bool Inside(Vec2 p, Vec2 min, Vec2 max)
        {
            return p.X >= min.X - EdgeSlackMm && p.X <= max.X + EdgeSlackMm
                && p.Y >= min.Y - EdgeSlackMm && p.Y <= max.Y + EdgeSlackMm;
        }

        Vec3 Eval(FaceInfo f, double u, double v)
        {
            Queries++;
            // With no derivatives asked for, the first three values are the point.
            return Vec3.FromArray((double[])f.Surface.Evaluate(u, v, 0, 0), 0);
        }

        Vec3 ClosestOnFace(FaceInfo f, Vec3 p, out double distance)
        {
            Queries++;
            Vec3 closest = Vec3.FromArray((double[])f.Face.GetClosestPointOn(p.X, p.Y, p.Z), 0);
            distance = (closest - p).Length;
            return closest;
        }

        bool IsOnFace(FaceInfo f, Vec3 p)
        {
            double distance;
            ClosestOnFace(f, p, out distance);
            return distance <= _tol;
        }

        /// <summary>
        /// Builds the normal from central differences at the point's parameters. Its side is chosen
        /// by the display mesh's normal nearby, or by the face's sense when no mesh normal is
        /// found; a zero cross product becomes +Z first.
        /// </summary>
        Vec3 NormalAt(FaceInfo f, Vec3 pointOnFace)
        {
            Queries++;
            double[] closest = (double[])f.Face.GetClosestPointOn(pointOnFace.X, pointOnFace.Y, pointOnFace.Z);
            double u = IntoRange(closest[3], f.UMin, f.UMax);
            double v = IntoRange(closest[4], f.VMin, f.VMax);
            double du = (f.UMax - f.UMin) * 0.0001;
            double dv = (f.VMax - f.VMin) * 0.0001;
            Vec3 tu = Eval(f, Math.Min(u + du, f.UMax), v) - Eval(f, Math.Max(u - du, f.UMin), v);
            Vec3 tv = Eval(f, u, Math.Min(v + dv, f.VMax)) - Eval(f, u, Math.Max(v - dv, f.VMin));
            Vec3 n = tu.Cross(tv).Normalized();
            if (n.Length < 0.5) n = Vec3.UnitZ;
            Vec3? shown = DisplayNormalNear(f, pointOnFace);
            if (shown.HasValue)
                return n.Dot(shown.Value) >= 0.0 ? n : -n;
            Queries++;
            return f.Face.FaceInSurfaceSense() ? n : -n;
        }

        /// <summary>
        /// Brings a periodic parameter into range by whole turns of 2π, up to three either way. On
        /// 0..2π, -0.5 becomes 5.78; a value that fits no shift is returned unchanged.
        /// </summary>
        static double IntoRange(double t, double min, double max)
        {
            if (t >= min - 1e-9 && t <= max + 1e-9) return t;
            for (int k = -3; k <= 3; k++)
            {
                double shifted = t + k * 2 * Math.PI;
                if (shifted >= min - 1e-9 && shifted <= max + 1e-9) return shifted;
            }
            return t;
        }

        /// <summary>
        /// Takes the normal at the tessellation vertex nearest the point. It gives null when the
        /// normal array does not match the vertices one for one, or when the normal there has no
        /// length.
        /// </summary>
        Vec3? DisplayNormalNear(FaceInfo f, Vec3 p)
        {
            Queries += 2;
            double[] tris = ToDoubles(f.Face.GetTessTriangles(true));
            double[] norms = ToDoubles(f.Face.GetTessNorms());
            if (tris == null || norms == null || norms.Length != tris.Length || tris.Length < 3) return null;
            int best = 0;
            double bestDist = double.MaxValue;
            for (int h = 0; h + 2 < tris.Length; h += 3)
            {
                double dx = tris[h] - p.X;
                double dy = tris[h + 1] - p.Y;
                double dz = tris[h + 2] - p.Z;
                double dist = dx * dx + dy * dy + dz * dz;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = h;
                }
            }
            Vec3 n = new Vec3(norms[best], norms[best + 1], norms[best + 2]);
            if (!(n.Length > 1e-9)) return null;
            return n.Normalized();
        }

        /// <summary>
        /// Weights each face's middle normal by its area. If the sum cancels, the first face's
        /// normal is used.
        /// </summary>
        Vec3 AverageNormal()
        {
            Vec3 sum = new Vec3(0.0, 0.0, 0.0);
            Vec3 first = default(Vec3);
            for (int c = 0; c < _faces.Length; c++)
            {
                FaceInfo face = _faces[c];
                double distance;
                Vec3 mid = ClosestOnFace(face, Eval(face, (face.UMin + face.UMax) / 2.0, (face.VMin + face.VMax) / 2.0), out distance);
                Vec3 n = NormalAt(face, mid);
                if (c == 0) first = n;
                Queries++;
                sum += n * face.Face.GetArea();
            }
            if (!(sum.Length > 1e-12)) return first;
            return sum.Normalized();
        }

        /// <summary>Arc length along U (or V) through the face's middle, sampled for lookups and
        /// measured from the middle.</summary>
        void BuildArcTable(bool alongU, out double[] par, out double[] len)
        {
            par = new double[TableSamples + 1];
            len = new double[TableSamples + 1];
            double from = alongU ? _u0 : _v0;
            double to = alongU ? _u1 : _v1;
            double mid = alongU ? _uMid : _vMid;
            Vec3 prev = default(Vec3);
            for (int i = 0; i <= TableSamples; i++)
            {
                // The arc length is the running sum of straight chords between neighbouring
                // samples, along the middle line of the other direction.
                double t = from + (to - from) * i / (double)TableSamples;
                Vec3 p = alongU ? EvalUv(t, _vMid) : EvalUv(_uMid, t);
                par[i] = t;
                len[i] = i == 0 ? 0.0 : len[i - 1] + (p - prev).Length;
                prev = p;
            }
            // The lengths are shifted so the middle parameter sits at zero.
            double zero = Interpolate(par, len, mid);
            for (int j = 0; j < len.Length; j++)
                len[j] -= zero;
            // A direction with no length, such as a side collapsed to a point, gets a tiny slope
            // of 1e-9 per parameter unit so the table stays ascending and invertible.
            if (len[len.Length - 1] - len[0] < 1e-9)
                for (int k = 0; k < len.Length; k++)
                    len[k] = (par[k] - mid) * 1e-9;
        }

        static double Lookup(double[] len, double[] par, double target)
        {
            // The table is in model units, so the millimetre slack is divided by 1000.
            double slack = EdgeSlackMm / 1000.0;
            if (target < len[0] - slack || target > len[len.Length - 1] + slack) return double.NaN;
            return Interpolate(len, par, target);
        }

        /// <summary>
        /// Binary search and linear interpolation over ascending xs; x outside the table is clamped
        /// to the end values. The same routine runs both from parameter to length and from length
        /// to parameter.
        /// </summary>
        static double Interpolate(double[] xs, double[] ys, double x)
        {
            int lo = 0;
            int hi = xs.Length - 1;
            if (x <= xs[lo]) return ys[lo];
            if (x >= xs[hi]) return ys[hi];
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (xs[mid] <= x) lo = mid;
                else hi = mid;
            }
            double span = xs[hi] - xs[lo];
            double t = span < 1e-15 ? 0.0 : (x - xs[lo]) / span;
            return ys[lo] + (ys[hi] - ys[lo]) * t;
        }

        /// <summary>
        /// ExtMin and ExtMax are filled only in Projection mode.
        /// </summary>
        sealed class FaceInfo
        {
            public Face2 Face;
            public Surface Surface;
            public double UMin;
            public double UMax;
            public double VMin;
            public double VMax;
            public double[] Box;
            public Vec2 ExtMin;
            public Vec2 ExtMax;
        }

        /// <summary>The display mesh's normals of the faces, looked up by nearest point through a grid.</summary>
        sealed class OutwardNormals
        {
            /// <summary>
            /// The cell is chosen so about 30 points share a row of cells. For example, 3000 points
            /// over an extent of 0.3 give sqrt(100) = 10 and a cell of 0.03, but never less than
            /// EdgeSlackMm.
            /// </summary>
            readonly double _cell;
            readonly List<Vec3> _pts = new List<Vec3>();
            readonly List<Vec3> _nrm = new List<Vec3>();
            readonly Dictionary<(int, int, int), List<int>> _grid = new Dictionary<(int, int, int), List<int>>();

            public OutwardNormals(IEnumerable<Face2> faces, Action countQueries)
            {
                foreach (Face2 face in faces)
                {
                    countQueries();
                    double[] tris = ToDoubles(face.GetTessTriangles(true));
                    double[] norms = ToDoubles(face.GetTessNorms());
                    // A face whose normals do not match its vertices one for one adds nothing.
                    if (tris == null || norms == null || norms.Length != tris.Length) continue;
                    for (int h = 0; h + 2 < tris.Length; h += 3)
                    {
                        _pts.Add(new Vec3(tris[h], tris[h + 1], tris[h + 2]));
                        _nrm.Add(new Vec3(norms[h], norms[h + 1], norms[h + 2]).Normalized());
                    }
                }
                // With no points the grid stays empty, and Near always answers +Z.
                if (_pts.Count == 0) return;
                double minX = _pts.Min(v => v.X);
                double minY = _pts.Min(v => v.Y);
                double minZ = _pts.Min(v => v.Z);
                double extent = new Vec3(_pts.Max(v => v.X) - minX, _pts.Max(v => v.Y) - minY, _pts.Max(v => v.Z) - minZ).Length;
                _cell = Math.Max(extent / Math.Max(1.0, Math.Sqrt(_pts.Count / 30.0)), EdgeSlackMm);
                for (int j = 0; j < _pts.Count; j++)
                {
                    var key = Key(_pts[j]);
                    List<int> cell;
                    if (!_grid.TryGetValue(key, out cell)) _grid[key] = cell = new List<int>();
                    cell.Add(j);
                }
            }

            (int, int, int) Key(Vec3 p)
            {
                return ((int)Math.Floor(p.X / _cell), (int)Math.Floor(p.Y / _cell), (int)Math.Floor(p.Z / _cell));
            }

            /// <summary>The normal of the nearest mesh point; with <paramref name="along"/>, only
            /// normals within 60° of that line (either way) count, unless none is found.</summary>
            public Vec3 Near(Vec3 p, Vec3? along = null)
            {
                if (_pts.Count == 0) return Vec3.UnitZ;
                var key = Key(p);
                int best = -1;
                int closest = -1;
                double bestDist = double.MaxValue;
                double closestDist = double.MaxValue;
                // The search box doubles from 1 to 64 cells until an acceptable point is found.
                // The nearest point of any direction is kept as the fallback.
                for (int r = 1; r <= 64 && best < 0; r *= 2)
                    for (int i = key.Item1 - r; i <= key.Item1 + r; i++)
                        for (int j = key.Item2 - r; j <= key.Item2 + r; j++)
                            for (int k = key.Item3 - r; k <= key.Item3 + r; k++)
                            {
                                List<int> cell;
                                if (!_grid.TryGetValue((i, j, k), out cell)) continue;
                                foreach (int n in cell)
                                {
                                    double d = (_pts[n] - p).Length;
                                    if (d < closestDist)
                                    {
                                        closestDist = d;
                                        closest = n;
                                    }
                                    if (d < bestDist)
                                    {
                                        // Only normals whose |dot| with the line exceeds 0.5, that
                                        // is within 60° either way, can become the best.
                                        if (along.HasValue && !(Math.Abs(_nrm[n].Dot(along.Value)) > 0.5)) continue;
                                        bestDist = d;
                                        best = n;
                                    }
                                }
                            }
                if (best < 0) best = closest;
                if (best < 0) return Vec3.UnitZ;
                return _nrm[best];
            }
        }
    }
}
