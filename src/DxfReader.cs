/*
 * Reads an ASCII DXF drawing into a DxfDrawing whose coordinates are in millimetres. Parse first
 * turns the text into (code, value) pairs and then walks the sections: HEADER supplies the unit
 * code, BLOCKS fills a name-to-block table, and ENTITIES yields raw entities, with old-style
 * POLYLINEs gathering their VERTEX entities. Each model-space entity goes through Emit with an
 * affine map that starts as the unit scale and is composed further at every INSERT. SPLINE control
 * data becomes rational Bezier pieces that are parked in the per-thread _pending list. Once
 * everything else is placed, those pieces are sampled with a tolerance taken from the drawing's
 * extent, so Spline may only run inside Parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Minimal reader for the 2D entities a trace is usually drawn with.
    ///
    /// DXF is pure text in ASCII form: a list of (code, value) pairs — coordinates are codes 10/20, an
    /// entity's type is code 0 — grouped into sections that start "SECTION" and end "ENDSEC". A file
    /// whose codes are not integers (such as a binary DXF) is rejected.
    /// </summary>
    public static class DxfReader
    {
        /// <summary>
        /// Fewest samples SamplePiece takes for one Bezier piece, whatever its curvature; pieces
        /// with degree 1 always get exactly this many.
        /// </summary>
        public const int SplineSamples = 12;
        /// <summary>Cap on the subdivision of one spline piece.</summary>
        const int MaxSplineSamples = 128;
        /// <summary>
        /// Per-thread so that Parse calls running on different threads each collect their own
        /// spline pieces. It is created just before entities are emitted and set back to null after
        /// the pieces are sampled.
        /// </summary>
        [ThreadStatic] static List<Pending> _pending;

        /// <summary>
        /// One Bezier piece of a SPLINE, sampled once the drawing's extent is known.
        /// </summary>
        sealed class Pending
        {
            /// <summary>
            /// Control points in homogeneous form (x·w, y·w, w), already mapped into millimetres.
            /// </summary>
            public double[][] Piece;
            public string Layer;
        }

        public static DxfDrawing Read(string path, double unitToMm = 0)
        {
            // With byte-order-mark detection turned on, a BOM in the file takes precedence over
            // the default encoding.
            using (var sr = new StreamReader(path, System.Text.Encoding.Default, true))
                return Parse(sr, unitToMm);
        }

        public static DxfDrawing Parse(TextReader reader, double unitToMm = 0)
        {
            var pairs = new List<Pair>();
            // Pairs are read two lines at a time. A trailing code line with no value line is
            // dropped.
            for (;;)
            {
                var line1 = reader.ReadLine();
                if (line1 == null) break;
                var line2 = reader.ReadLine();
                if (line2 == null) break;
                int code;
                // The first non-integer code line aborts the whole read, and nothing is returned.
                if (!int.TryParse(line1.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out code))
                    throw new InvalidDataException("Not an ASCII DXF file (a binary DXF or another format).");
                pairs.Add(new Pair { Code = code, Value = line2.Trim() });
            }

            var d = new DxfDrawing();
            var blocks = new Dictionary<string, Block>(StringComparer.OrdinalIgnoreCase);
            var entities = new List<Raw>();

            // ── split into sections ──────────────────────────────────────────────────
            int insunits = -1;
            string section = null;
            for (int i = 0; i < pairs.Count; i++)
            {
                var p = pairs[i];
                if (p.Code == 0 && p.Value == "SECTION")
                {
                    // The section name is the value of the pair after SECTION; the i++ below skips
                    // that pair so it is not read as section content.
                    section = i + 1 < pairs.Count ? pairs[i + 1].Value : null;
                    i++;
                    continue;
                }
                if (p.Code == 0 && p.Value == "ENDSEC")
                {
                    section = null;
                    continue;
                }

                if (section == "HEADER")
                {
                    // The unit code is the value of the pair after the $INSUNITS name. If that
                    // value fails to parse, TryParse sets insunits to 0, which later counts as
                    // unitless.
                    if (p.Code == 9 && p.Value == "$INSUNITS" && i + 1 < pairs.Count)
                        int.TryParse(pairs[i + 1].Value, out insunits);
                }
                else if (section == "BLOCKS" && p.Code == 0 && p.Value == "BLOCK")
                {
                    // one named block
                    var block = new Block();
                    string name = null;
                    double bx = 0, by = 0;
                    i++;
                    // The block's own header pairs run until the next code-0 pair: code 2 is the
                    // name and codes 10/20 are the base point. A later block with the same name
                    // (case ignored) replaces an earlier one.
                    for (; i < pairs.Count && pairs[i].Code != 0; i++)
                    {
                        if (pairs[i].Code == 2) name = pairs[i].Value;
                        else if (pairs[i].Code == 10) bx = Num(pairs[i].Value);
                        else if (pairs[i].Code == 20) by = Num(pairs[i].Value);
                    }
                    block.Base = new Vec2(bx, by);
                    // ReadEntities stops on ENDBLK, and the outer loop's i++ then steps past it.
                    i = ReadEntities(pairs, i, block.Entities, "ENDBLK");
                    if (name != null) blocks[name] = block;
                }
                else if (section == "ENTITIES" && p.Code == 0 && p.Value != "EOF")
                    i = ReadEntities(pairs, i, entities, "ENDSEC") - 1;
            }

            // ── units ──
            double toMm = 1;
            d.Units = "mm";
            switch (insunits)
            {
                case 1: toMm = 25.4; d.Units = "inch"; break;
                case 2: toMm = 304.8; d.Units = "feet"; break;
                case 5: toMm = 10; d.Units = "cm"; break;
                case 6: toMm = 1000; d.Units = "m"; break;
                case 8: toMm = 0.0000254; d.Units = "microinch"; break;
                case 9: toMm = 0.0254; d.Units = "mil"; break;
                case 10: toMm = 914.4; d.Units = "yard"; break;
                case 13: toMm = 0.001; d.Units = "micron"; break;
                case 14: toMm = 100; d.Units = "dm"; break;
                // Code 4 keeps the factor 1 and the "mm" label and, unlike the default branch,
                // does not mark the units as assumed.
                case 4: break; // mm
                default: d.UnitsAssumed = true; break; // unknown / drawing unitless
            }
            d.FileUnits = d.UnitsAssumed ? null : d.Units;
            // Any positive caller value replaces the factor from the file, even when the file
            // declares units. Units and FileUnits still describe the file.
            if (unitToMm > 0) toMm = unitToMm; // the caller's reading for a drawing with no units at all
            d.UnitToMm = toMm;

            var layers = new HashSet<string>();
            // Every emitted coordinate passes through this scale, so all entities, block contents
            // included, end up in millimetres.
            var unit = new Xf { A = toMm, D = toMm };

            _pending = new List<Pending>();
            foreach (var e in entities)
            {
                // Entities flagged as paper space are neither emitted nor counted in FileEntities.
                if (Int(e, 67) == 1) continue; // paper space
                d.FileEntities++;
                Emit(e, unit, blocks, d, 0);
            }

            // The sampling tolerance scales with the drawing's extent, spline control points included.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            void Box(Vec2 bi) { minX = Math.Min(minX, bi.X); minY = Math.Min(minY, bi.Y); maxX = Math.Max(maxX, bi.X); maxY = Math.Max(maxY, bi.Y); }
            // Control points are divided by their weight to get Cartesian positions before they
            // enter the bounding box.
            foreach (var pd in _pending) foreach (var cp in pd.Piece) Box(new Vec2(cp[0] / cp[2], cp[1] / cp[2]));
            // Chord tolerance is 2e-6 of the larger of the placed entities' size and the spline
            // extent, with a floor of 1e-7. For example, a 100 mm drawing gives 2e-4 mm.
            double chord = Math.Max(Math.Max(SketchClean.Size(d.Entities),
                _pending.Count > 0 ? Math.Max(maxX - minX, maxY - minY) : 0) * 2e-6, 1e-7);
            // Sampled spline pieces are appended after all other entities, in the order Spline
            // queued them.
            foreach (var pd in _pending) d.Entities.Add(SamplePiece(pd.Piece, chord, pd.Layer));
            _pending = null;

            // Layers are listed once each, in the order of their first use; entities without a
            // layer add nothing.
            foreach (var e in d.Entities)
                if (e.Layer != null && layers.Add(e.Layer)) d.Layers.Add(e.Layer);
            return d;
        }

        /// <summary>
        /// Collects raw entities from index i until a code-0 pair named end, ENDSEC or EOF, and
        /// returns that pair's index, or pairs.Count if none is found. Pairs with nonzero codes
        /// before the first entity are skipped.
        /// </summary>
        static int ReadEntities(List<Pair> pairs, int i, List<Raw> into, string end)
        {
            Raw polyline = null;
            while (i < pairs.Count)
            {
                var p = pairs[i];
                if (p.Code != 0) { i++; continue; }
                string type = p.Value;
                if (type == end || type == "ENDSEC" || type == "EOF") break;

                var e = new Raw { Type = type };
                i++;
                // An entity owns every pair up to the next code-0 pair.
                while (i < pairs.Count && pairs[i].Code != 0) { e.Pairs.Add(pairs[i]); i++; }

                if (type == "POLYLINE")
                {
                    // an old 2D polyline owns its vertices as separate entities until SEQEND
                    polyline = e;
                    e.Vertices = new List<Raw>();
                    // The POLYLINE is added at once; its vertex list fills in as VERTEX entities
                    // follow. A VERTEX with no open POLYLINE becomes an ordinary entity, and Emit
                    // later counts it as skipped.
                    into.Add(e);
                }
                else if (type == "VERTEX" && polyline != null) polyline.Vertices.Add(e);
                else if (type == "SEQEND") polyline = null;
                else into.Add(e);
            }
            return i;
        }

        // ── helpers ──
        static double Num(string s)
        {
            double v;
            // A value that is not a number in the invariant culture reads as 0 rather than
            // failing.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
        static double Num(Raw e, int code, double fallback = 0)
        {
            // Only the first pair with the code counts. Entities that repeat a code (LWPOLYLINE
            // vertices, SPLINE points) are read by walking Pairs directly.
            foreach (var p in e.Pairs) if (p.Code == code) return Num(p.Value);
            return fallback;
        }
        static int Int(Raw e, int code) { return (int)Math.Round(Num(e, code, 0)); }
        static string Str(Raw e, int code)
        {
            foreach (var p in e.Pairs) if (p.Code == code) return p.Value;
            return null;
        }
        static void Skip(DxfDrawing d, string what)
        {
            // A missing key leaves n at 0, so the first skip of a type records 1.
            int n; d.Skipped.TryGetValue(what, out n);
            d.Skipped[what] = n + 1;
        }

        /// <summary>A 2D affine map.</summary>
        struct Xf
        {
            public double A, B, C, D, Tx, Ty;      // p ↦ (A·x + C·y, B·x + D·y) + (Tx,Ty)

            public Vec2 Apply(Vec2 p)
            {
                // Column (A,B) is the image of the x unit vector, and column (C,D) is the image of
                // the y unit vector.
                return new Vec2(A * p.X + C * p.Y + Tx, B * p.X + D * p.Y + Ty);
            }

            /// <summary>The transform that applies <paramref name="inner"/> and then this one.</summary>
            public Xf Then(Xf inner)
            {
                // The product this·inner: for example, pxf.Then(placed) maps a point first by
                // placed and then by pxf.
                return new Xf
                {
                    A = A * inner.A + C * inner.B,   B = B * inner.A + D * inner.B,
                    C = A * inner.C + C * inner.D,   D = B * inner.C + D * inner.D,
                    Tx = A * inner.Tx + C * inner.Ty + Tx,
                    Ty = B * inner.Tx + D * inner.Ty + Ty,
                };
            }

            public double Det { get { return A * D - B * C; } }
            /// <summary>
            /// For a similarity this is its linear scale factor; for example, A=D=2 gives Det 4 and
            /// Scale 2.
            /// </summary>
            public double Scale { get { return Math.Sqrt(Math.Abs(Det)); } }

            /// <summary>Length, circles and arcs survive exactly only when the map is a similarity.</summary>
            public bool Similar
            {
                get
                {
                    // The map is a similarity when both columns have the same length and are
                    // orthogonal, within a relative 1e-9. A=D=2 passes, while scales of 2 and 1
                    // give lengths 4 and 1 and fail.
                    double a = A * A + B * B, b = C * C + D * D;
                    return Math.Abs(a - b) <= 1e-9 * Math.Max(a, b)
                        && Math.Abs(A * C + B * D) <= 1e-9 * Math.Max(a, b);
                }
            }

            public static readonly Xf Identity = new Xf { A = 1, D = 1 };
        }

        static void Emit(Raw e, Xf xf, Dictionary<string, Block> blocks, DxfDrawing d, int depth)
        {
            string layer = Str(e, 8);
            // When the group-230 z value is negative, pxf puts an x flip in front of the map.
            // CIRCLE, ARC, polylines and the INSERT placement use pxf, while LINE, SPLINE and
            // ELLIPSE use xf.
            bool mirrored = Num(e, 230, 1) < 0;                 // extrusion of −z mirrors it
            var pxf = mirrored ? xf.Then(new Xf { A = -1, D = 1 }) : xf;

            switch (e.Type)
            {
                case "LINE":
                    d.Entities.Add(CleanEntity.Line(xf.Apply(new Vec2(Num(e, 10), Num(e, 20))),
                                                    xf.Apply(new Vec2(Num(e, 11), Num(e, 21))), layer));
                    break;

                case "CIRCLE":
                    Add(CleanEntity.Circle(new Vec2(Num(e, 10), Num(e, 20)), Num(e, 40), layer), pxf, d);
                    break;

                case "ARC":
                    // DXF arc angles are in degrees and are converted to radians here.
                    Add(CleanEntity.ArcByAngles(new Vec2(Num(e, 10), Num(e, 20)), Num(e, 40),
                                                Num(e, 50) * Math.PI / 180, Num(e, 51) * Math.PI / 180, layer), pxf, d);
                    break;

                case "ELLIPSE":
                {
                    // Always flattened into sampled points.
                    var c = new Vec2(Num(e, 10), Num(e, 20));
                    var m = new Vec2(Num(e, 11), Num(e, 21));     // major-axis endpoint, from the centre
                    // The ratio defaults to 1 and the parameter range defaults to a full turn.
                    double ratio = Num(e, 40, 1), s0 = Num(e, 41, 0), s1 = Num(e, 42, Math.PI * 2);
                    // The minor axis is the major axis turned 90° and scaled by the ratio.
                    // Negating it under a −z extrusion reverses the direction of travel, while the
                    // points still go through the plain xf.
                    var minor = new Vec2(-m.Y, m.X) * (mirrored ? -ratio : ratio);
                    double span = s1 - s0;
                    while (span <= 1e-12) span += Math.PI * 2;
                    bool closed = span > Math.PI * 2 - 1e-9;
                    // About one point every 5°, with at least 16. A full turn gives 72 segments.
                    int n = Math.Max(16, (int)Math.Ceiling(span / (Math.PI / 36)));
                    var pts = new Vec2[n + 1];
                    for (int i = 0; i <= n; i++)
                    {
                        double t = s0 + span * i / n;
                        pts[i] = c + m * Math.Cos(t) + minor * Math.Sin(t);
                    }
                    // The end of a full ellipse is set to exactly the start so that rounding
                    // leaves no gap.
                    if (closed) pts[n] = pts[0];
                    Add(CleanEntity.Spline(pts, layer), xf, d);
                    break;
                }

                case "LWPOLYLINE":
                {
                    var pts = new List<Vec2>(); var bulges = new List<double>();
                    double x = 0;
                    foreach (var p in e.Pairs)
                    {
                        // Code 10 only holds x; each code 20 completes a vertex with bulge 0, and
                        // a following code 42 sets that vertex's bulge.
                        if (p.Code == 10) x = Num(p.Value);
                        else if (p.Code == 20) { pts.Add(new Vec2(x, Num(p.Value))); bulges.Add(0); }
                        else if (p.Code == 42 && bulges.Count > 0) bulges[bulges.Count - 1] = Num(p.Value);
                    }
                    // Bit 1 of code 70 closes the polyline.
                    Polyline(pts, bulges, (Int(e, 70) & 1) != 0, layer, pxf, d);
                    break;
                }

                case "POLYLINE":
                {
                    // Flag bits 0x10 and 0x40 mark the DXF mesh kinds, which are counted as
                    // skipped and not drawn.
                    if ((Int(e, 70) & 0x50) != 0) { Skip(d, "POLYLINE (mesh)"); break; }
                    var pts = new List<Vec2>(); var bulges = new List<double>();
                    foreach (var v in e.Vertices)
                    {
                        pts.Add(new Vec2(Num(v, 10), Num(v, 20))); bulges.Add(Num(v, 42));
                    }
                    Polyline(pts, bulges, (Int(e, 70) & 1) != 0, layer, pxf, d);
                    break;
                }

                case "SPLINE":
                    Spline(e, layer, xf, d);
                    break;

                case "INSERT":
                {
                    // A block's contents are mapped through the referencing entity's placement,
                    // composed with the placement the INSERT itself receives.
                    string bn = Str(e, 2);
                    Block b;
                    // Unknown names and inserts nested deeper than 8 levels are skipped. The depth
                    // limit also ends a block that inserts itself.
                    if (bn == null || depth > 8 || !blocks.TryGetValue(bn, out b))
                    { Skip(d, "INSERT (unknown block)"); break; }

                    // Missing scales default to 1 and a missing rotation to 0; rotation is in
                    // degrees.
                    double sx = Num(e, 41, 1), sy = Num(e, 42, 1), rot = Num(e, 50) * Math.PI / 180;
                    double c = Math.Cos(rot), s = Math.Sin(rot);

                    // Scales by (sx, sy), rotates by rot, then moves to the insertion point.
                    var placed = new Xf { A = c * sx, B = s * sx, C = -s * sy, D = c * sy, Tx = Num(e, 10), Ty = Num(e, 20) };
                    xf = pxf.Then(placed);
                    // A child point p ends up at pxf(placed(p − base)), so the block's base point
                    // lands on the insertion point.
                    var bmap = xf.Then(new Xf { A = 1, D = 1, Tx = -b.Base.X, Ty = -b.Base.Y });

                    foreach (var c1 in b.Entities) Emit(c1, bmap, blocks, d, depth + 1);
                    break;
                }

                default:
                    Skip(d, e.Type);
                    break;
            }
        }

        /// <summary>
        /// Maps an entity through <paramref name="xf"/> and adds it. Under a map that is not a
        /// similarity, a circle or arc becomes a spline through sampled points.
        /// </summary>
        static void Add(CleanEntity e, Xf xf, DxfDrawing d)
        {
            switch (e.Kind)
            {
                case CleanKind.Line: e.A = xf.Apply(e.A); e.B = xf.Apply(e.B); break;
                case CleanKind.Spline:
                    // Spline points are mapped in place and the endpoints are refreshed from them.
                    for (int i = 0; i < e.Points.Length; i++) e.Points[i] = xf.Apply(e.Points[i]);
                    e.A = e.Points[0]; e.B = e.Points[e.Points.Length - 1];
                    break;
                default:
                    // A circle or arc under a map that is not a similarity is replaced by 73
                    // points taken at parameters i/72 from 0 to 1. For a circle, the last point is
                    // set equal to the first so the result is closed.
                    if (!xf.Similar)
                    {
                        const int m = 72;
                        var pts = new Vec2[m + 1];
                        for (int i = 0; i <= m; i++) pts[i] = xf.Apply(e.PointAt(i / (double)m));
                        if (e.Kind == CleanKind.Circle) pts[m] = pts[0];
                        e = CleanEntity.Spline(pts, e.Layer);
                    }
                    else if (e.Kind == CleanKind.Circle)
                    {
                        // Under a similarity, the radius scales by the map's linear factor.
                        e.Center = xf.Apply(e.Center); e.Radius *= xf.Scale;
                    }
                    else
                    {
                        e.A = xf.Apply(e.A); e.B = xf.Apply(e.B);
                        // The arc is kept as endpoints plus bulge, so mapping the endpoints is
                        // enough; only the sign of the bulge depends on the map's orientation.
                        if (xf.Det < 0) e.Bulge = -e.Bulge;       // a reflection reverses the arc sense
                    }
                    break;
            }
            d.Entities.Add(e);
        }

        static void Polyline(List<Vec2> pts, List<double> bulges, bool closed, string layer, Xf xf, DxfDrawing d)
        {
            int n = pts.Count;
            // An open polyline with n points gives n−1 segments and a closed one gives n, the last
            // wrapping to point 0. A closed polyline with a single point gives a zero-length
            // segment.
            for (int i = 0; i < (closed ? n : n - 1); i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % n];
                // The bulge on vertex i shapes the segment from i to i+1; a bulge of almost 0
                // gives a straight line.
                Add(Math.Abs(bulges[i]) < 1e-12 ? CleanEntity.Line(a, b, layer)
                                                : CleanEntity.Arc(a, b, bulges[i], layer), xf, d);
            }
        }

        static void Spline(Raw e, string layer, Xf xf, DxfDrawing d)
        {
            int degree = 3;
            var knots = new List<double>(); var weights = new List<double>();
            var fit = new List<Vec2>(); var ctrl = new List<Vec2>();
            double fx = 0, cx = 0;
            foreach (var p in e.Pairs)
            {
                switch (p.Code)
                {
                    // The degree defaults to 3 when code 71 is absent.
                    case 71: degree = (int)Math.Round(Num(p.Value)); break;
                    case 40: knots.Add(Num(p.Value)); break;
                    case 41: weights.Add(Num(p.Value)); break;
                    case 10: cx = Num(p.Value); break;
                    case 20: ctrl.Add(new Vec2(cx, Num(p.Value))); break;
                    case 11: fx = Num(p.Value); break;
                    case 21: fit.Add(new Vec2(fx, Num(p.Value))); break;
                }
            }
            // Control-point data is used only when the knot count fits the NURBS rule: control
            // points + degree + 1. Weights are used only when there is one per control point.
            if (degree >= 1 && ctrl.Count > degree && knots.Count == ctrl.Count + degree + 1)
            {
                foreach (var piece in BezierPieces(ctrl, weights.Count == ctrl.Count ? weights : null, knots, degree))
                {
                    for (int i = 0; i < piece.Length; i++)
                    {
                        // Each piece's control point is mapped in Cartesian form and then
                        // multiplied back by its own weight, which keeps the rational form.
                        var t = xf.Apply(new Vec2(piece[i][0] / piece[i][2], piece[i][1] / piece[i][2]));
                        piece[i][0] = t.X * piece[i][2]; piece[i][1] = t.Y * piece[i][2];
                    }
                    _pending.Add(new Pending { Piece = piece, Layer = layer });
                }
            }
            else if (fit.Count >= 2)
                Add(CleanEntity.Spline(fit.ToArray(), layer), xf, d);
            else
                Skip(d, "SPLINE (no usable data)");
        }

        static Vec2 Casteljau(double[][] piece, double t)
        {
            int n = piece.Length;
            var w = new double[n][];
            // Works on a copy so the caller's piece is left unchanged.
            for (int i = 0; i < n; i++) w[i] = (double[])piece[i].Clone();
            for (int lvl = 1; lvl < n; lvl++) for (int i = 0; i < n - lvl; i++)
                    for (int k = 0; k < 3; k++) w[i][k] = (1 - t) * w[i][k] + t * w[i + 1][k];
            return new Vec2(w[0][0] / w[0][2], w[0][1] / w[0][2]);
        }

        /// <summary>
        /// Samples one rational Bezier piece (weights carried in the homogeneous coordinates), with a
        /// sample count sized from the control polygon's largest second difference and
        /// <paramref name="chord"/>.
        /// </summary>
        public static CleanEntity SamplePiece(double[][] piece, double chord, string layer)
        {
            double maxD2 = 0;
            for (int i = 0; i + 2 < piece.Length; i++)
            {
                // The second difference of consecutive Cartesian control points; its largest
                // length measures how far the piece bends.
                double dx = piece[i][0] / piece[i][2] - 2 * piece[i + 1][0] / piece[i + 1][2] + piece[i + 2][0] / piece[i + 2][2];
                double dy = piece[i][1] / piece[i][2] - 2 * piece[i + 1][1] / piece[i + 1][2] + piece[i + 2][1] / piece[i + 2][2];
                maxD2 = Math.Max(maxD2, Math.Sqrt(dx * dx + dy * dy));
            }
            // Uses the Bezier flattening bound: deviation ≤ n(n−1)/8 · maxD2 / N², where n is the
            // degree and N the sample count, solved for N. For a cubic with maxD2 = 0.01 and chord
            // = 2e-4, this gives √37.5 ≈ 6.1, rounded up to 7.
            int desired = (int)Math.Ceiling(Math.Sqrt(((piece.Length - 1) * (piece.Length - 2)) / 8.0 * maxD2 / chord));
            // The count is rounded up to even and clamped to 12..128, so the example above becomes
            // 8 and then 12.
            int samples = Math.Max(SplineSamples, Math.Min(MaxSplineSamples, desired + (desired & 1)));
            var pts = new Vec2[samples + 1];
            for (int i = 0; i <= samples; i++) pts[i] = Casteljau(piece, (double)i / samples);
            int last = piece.Length - 1;
            // The piece's end control points are placed exactly, because a Bezier piece passes
            // through them, so neighbouring pieces share identical endpoints.
            pts[0] = new Vec2(piece[0][0] / piece[0][2], piece[0][1] / piece[0][2]);
            pts[samples] = new Vec2(piece[last][0] / piece[last][2], piece[last][1] / piece[last][2]);
            return CleanEntity.Spline(pts, layer);
        }

        public static List<double[][]> BezierPieces(IList<Vec2> ctrl, IList<double> weights, IList<double> knots, int p)
        {
            var pk = new List<double[]>();
            for (int i = 0; i < ctrl.Count; i++)
            {
                // A missing or non-positive weight counts as 1.
                double w = weights != null && weights[i] > 0 ? weights[i] : 1;
                pk.Add(new[] { ctrl[i].X * w, ctrl[i].Y * w, w }); // rational → homogeneous
            }
            var U = knots.ToList();
            // [lo, hi] is the curve's valid parameter range. For a clamped cubic with knots
            // 0,0,0,0,1,1,1,1, this gives lo = U[3] = 0 and hi = U[4] = 1.
            double lo = U[p], hi = U[U.Count - p - 1];
            var pieces = new List<double[][]>();
            if (!(hi > lo)) return pieces; // degenerate knot range

            // Insert every knot up to full multiplicity p.
            double eps = 1e-12 * Math.Max(1, Math.Abs(hi - lo));
            // Each distinct knot in range is inserted until it appears p times. After that, every
            // span's p+1 control points form a Bezier piece. In the clamped example, both 0 and 1
            // already appear four times, so nothing is inserted.
            foreach (double knot in U.Where(k => k >= lo - eps && k <= hi + eps).Distinct().OrderBy(k => k).ToList())
            {
                while (U.Count(k => Math.Abs(k - knot) <= eps) < p)
                {
                    // the span the knot falls in, past any copies of it already inserted
                    int s = U.FindLastIndex(k => k <= knot + eps);
                    // A knot at the end of the range can sit inside a run of end copies whose
                    // index is past the control points, so the span just before it is used.
                    if (s >= pk.Count) s = U.FindLastIndex(k => k < knot - eps);
                    if (s < p) s = p; // a knot on the very edge
                    var q = new List<double[]>(pk.Count + 1);
                    for (int i = 0; i <= pk.Count; i++)
                    {
                        // Knot insertion: points up to s−p are kept, points after s shift by one,
                        // and those in between blend neighbours by (knot − U[i]) / (U[i+p] −
                        // U[i]).
                        if (i <= s - p) q.Add(pk[i]);
                        else if (i > s) q.Add(pk[i - 1]);
                        else
                        {
                            // A zero-width span would divide by zero; its blend factor is taken as 0.
                            double span = U[i + p] - U[i];
                            double a = Math.Abs(span) < 1e-300 ? 0 : (knot - U[i]) / span;
                            q.Add(new[] { (1 - a) * pk[i - 1][0] + a * pk[i][0], (1 - a) * pk[i - 1][1] + a * pk[i][1], (1 - a) * pk[i - 1][2] + a * pk[i][2] });
                        }
                    }
                    pk = q;
                    // The knot goes right after span s, keeping U sorted and one longer than
                    // before, in step with pk.
                    U.Insert(s + 1, knot);
                }
            }

            // one piece per non-empty knot span over the curve's range
            int first = U.FindLastIndex(k => Math.Abs(k - lo) <= eps) - p;
            if (first < 0) first = 0;
            var distinct = U.Where(k => k >= lo - eps && k <= hi + eps).Distinct().OrderBy(k => k).ToList();
            for (int k = 0; k + 1 < distinct.Count; k++)
            {
                int s = first + k * p;
                // Pieces stop when the control points run out, so there can be fewer pieces than
                // spans.
                if (s + p >= pk.Count) break;
                var piece = new double[p + 1][];
                for (int i = 0; i <= p; i++) piece[i] = pk[s + i];
                pieces.Add(piece);
            }
            return pieces;
        }

        // ── raw reading ──
        struct Pair { public int Code; public string Value; }
        sealed class Raw
        {
            public string Type;
            public List<Pair> Pairs = new List<Pair>();
            /// <summary>
            /// Null for every entity except an old-style POLYLINE, which uses it to hold its VERTEX
            /// entities.
            /// </summary>
            public List<Raw> Vertices;
        }
        sealed class Block
        {
            /// <summary>
            /// Block contents are shifted by minus this point before the INSERT placement is
            /// applied.
            /// </summary>
            public Vec2 Base;
            public List<Raw> Entities = new List<Raw>();
        }
    }
}
