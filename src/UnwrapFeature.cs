/*
 * Lays picked faces out flat as sheet bodies in SOLIDWORKS and finds which flat a body belongs to.
 * The add-in side stores the settings on a macro feature, placing the flat beside the part first
 * if it has no origin. The rebuild callback later turns those settings and faces into bodies
 * through a cache, a preview handoff or a fresh Build. Build maps the faces to a 2D outline in
 * millimetres and makes one sheet per region. It first tries an exact border of lines and arcs
 * (Direct), else a trimmed plane with holes cut out (Planar). Failures and summaries pass back to
 * the caller through static maps keyed by feature name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Macro feature that lays the selected faces out flat as sheet bodies on a
    /// plane beside the part: one sheet per region of the mapped outline, with
    /// its holes cut out and, where the faces' edges allow it, a border of
    /// lines and arcs.
    /// </summary>
    [ComVisible(true)]
    [Guid("036F6ABA-B557-42A7-AADD-3EC4AC25BF5D")]
    [ProgId(ProgIdName)]
    public class UnwrapFeature : ISwComFeature
    {
        public const string ProgIdName = "AdvancedSurfaceTools.Unwrap";
        internal const string BaseName = "Unwrap";
        internal const string SettingsParam = "Settings";

        /// <summary>
        /// Rebuild failures recorded by Fail, keyed by feature name; InsertOrUpdate reads them back
        /// after the feature is inserted or modified.
        /// </summary>
        private static readonly Dictionary<string, string> _errors = new Dictionary<string, string>();
        /// <summary>
        /// The summary text from the last rebuild of each feature, keyed by feature name, returned
        /// to the caller as the info part of InsertOrUpdate's result.
        /// </summary>
        private static readonly Dictionary<string, string> _info = new Dictionary<string, string>();
        /// <summary>
        /// Distance in millimetres kept between the part's bounding boxes and the flat placed by
        /// PlaceBeside.
        /// </summary>
        private const double GapMm = 20.0;
        /// <summary>
        /// The last failure message under any name, used when the insert gives back no feature and
        /// so there is no name to look up.
        /// </summary>
        private static string _lastError;
        /// <summary>
        /// Experiment: when set, each flat is built twice, the copy 0.3 m along
        /// the model's X axis.
        /// </summary>
        public static bool SpikeTwice = false;

        // - - - - - - - - - - - - - - - - - - - - - -
        //              add-in side

        private static Feature Find(ModelDoc2 model, string name) =>
            name == null ? null : ((PartDoc)model).FeatureByName(name) as Feature;

        /// <summary>
        /// Edits the named feature in place when it exists, else inserts a new one on the given
        /// faces. Any rebuild error recorded under the feature's name is raised as an exception. On
        /// success it returns the feature's name and the summary its rebuild left in _info, or null
        /// when there is none.
        /// </summary>
        public static (string name, string info) InsertOrUpdate(SldWorks app, ModelDoc2 model,
            IList<Face2> faces, UnwrapSettings s, string featureName)
        {
            // Clearing the static maps first means a message read back below can only come from
            // this call's rebuild, not from an earlier one.
            _errors.Clear();
            _lastError = null;
            _info.Clear();

            Feature feature = Find(model, featureName);
            try {
                if (feature != null) {
                    // - - - - - an existing one: edited in place, no reselection -
                    var data = (MacroFeatureData)feature.GetDefinition();
                    // Only the settings text changes on edit; the faces stored with the feature
                    // are kept.
                    data.SetStringByName(SettingsParam, s.ToXml());
                    if (!FeatureChecks.Modify(feature, data, model, false))
                        throw new InvalidOperationException(ErrorOf(feature.Name) ??
                            $"Could not update '{feature.Name}'.");
                }
                else {
                    // A new feature needs faces; editing does not, because its faces are already
                    // stored.
                    if (faces == null || faces.Count == 0)
                        throw new InvalidOperationException("Select the faces to unwrap first.");
                    // The origin must be set before the settings are written into the feature,
                    // since Build refuses settings without one.
                    if (!s.HasOrigin) PlaceBeside(app, faces, s);
                    model.ClearSelection2(true);
                    // The faces become the macro feature's selections, so every one of them must
                    // be selected; a count below faces.Count aborts before insertion.
                    if (model.Extension.MultiSelect2(faces.Select(f => new DispatchWrapper(f)).ToArray(),
                            false, null) < faces.Count)
                        throw new InvalidOperationException("Could not select the faces for the feature.");
                    feature = model.FeatureManager.InsertMacroFeature3(BaseName, ProgIdName, null,
                        new[] { SettingsParam }, new[] { 0 }, new[] { s.ToXml() }, null, null, null,
                        AddIn.FeatureIcons(3), 0)
                        as Feature;
                    // With no feature there is no name to look up, so the message of the last Fail
                    // call is used if one was made.
                    if (feature == null)
                        throw new InvalidOperationException(_lastError ??
                            "SOLIDWORKS did not create the Unwrap feature (is the add-in registered? run Register-AddIn.cmd as administrator).");
                }
            }
            finally {
                // No stale highlight of the picked faces either way.
                model.ClearSelection2(true);
            }

            // Checked after the try block so that both the edit and the insert paths report a
            // failed rebuild the same way.
            string built = ErrorOf(feature.Name);
            if (built != null)
                throw new InvalidOperationException($"'{feature.Name}': {built}");
            return (
                feature.Name,
                (_info.TryGetValue(feature.Name, out var i) ? i : null)
            );
        }

        /// <summary>
        /// Sets the flat's origin so that it lies beside the bodies of the
        /// faces, GapMm apart.
        /// </summary>
        internal static void PlaceBeside(SldWorks app, IList<Face2> faces, UnwrapSettings s)
        {
            // The outline is mapped here just to learn the flat's 2D extent; no bodies are made.
            var mapper = new SurfaceMapper(app, faces, s.MapperSettings());
            // Corners of each distinct body's box, scaled from metres to millimetres so they share
            // units with the outline; several faces on one body count only once.
            var world = faces.Select(f => f.GetBody()).Cast<Body2>().Distinct()
                .SelectMany(b => FlatFrame.Corners((double[])b.GetBodyBox()))
                .Select(c => c * 1000.0).ToList();
            var o = mapper.Outline;
            var extentMin = o.Min;
            var extentMax = o.Max;
            // When rotated, the extent is taken from the turned outline points, because the
            // bounding box of the unturned outline would not match what is drawn.
            if (s.Rotated) {
                var drawn = o.Loops.SelectMany(l => l).Select(s.Turned).ToList();
                extentMin = new Vec2(drawn.Min(p => p.X), drawn.Min(p => p.Y));
                extentMax = new Vec2(drawn.Max(p => p.X), drawn.Max(p => p.Y));
            }
            var origin = FlatFrame.Beside(s.PlaneFrame(), world, extentMin, extentMax, GapMm);
            // Rounded to 0.001 mm, so the stored origin keeps three decimals.
            s.OriginX = Math.Round(origin.X, 3);
            s.OriginY = Math.Round(origin.Y, 3);
            s.OriginZ = Math.Round(origin.Z, 3);
        }

        // - - - - - - - - - - - - - - - - - - - - - -
        //             shared by the add-in and the host

        /// <summary>
        /// Builds the flats: one sheet per region of the mapped outline, with
        /// its holes cut out; with exact edges the border is first tried as
        /// lines and arcs, else the sheet is trimmed from a plane.
        /// </summary>
        public static List<Body2> Build(SldWorks app, IList<Face2> faces, UnwrapSettings s,
            out string info)
        {
            // PlaceBeside or the user must have set an origin first; without one there is no frame
            // to lay the flat in.
            if (!s.HasOrigin)
                throw new InvalidOperationException("its flat has no origin (set Origin X / Y / Z).");
            var modeler = (Modeler)app.GetModeler();
            var mapper = new SurfaceMapper(app, faces, s.MapperSettings());
            var regions = UnwrapLayout.Regions(mapper.Outline);
            // Corners is null when exact edges are off, which skips Direct entirely; an empty list
            // still lets Direct be tried.
            var corners = s.FlatExactEdges ? (mapper.ExactCorners ?? new List<Vec2>()) : null;
            // The per-build counts of border lines, arcs and curves start at zero; Direct adds to
            // them only for sheets it accepts.
            _exactRuns = (0, 0, 0);
            if (TraceBorder) Log.Info(BaseName,
                $"exact edges: {mapper.ExactMoved.Item1} mesh point(s) put onto vertices, {mapper.ExactMoved.Item2} onto edges; {(corners != null ? corners.Count : 0)} corner(s) on the outline");
            if (regions.Count == 0)
                throw new InvalidOperationException("the faces have no outline in this mapping mode.");
            if (s.PlaneMissing)
                throw new InvalidOperationException("Flat on = Custom plane, but no plane is picked.");
            var exactFrame = s.Frame();
            var bodies = new List<Body2>();
            var keep = new List<object>();
            int cut = 0;
            // Each region is an outer loop and its holes; Direct builds the holes into the same
            // face, while the Planar path cuts them out afterwards.
            foreach (var (outer, holes) in regions) {
                if (corners != null && !NoDirect) {
                    var made = Direct(modeler, outer, holes, exactFrame, corners, keep,
                        s.FlatAtTrueLengths, out var why);
                    if (made != null) {
                        bodies.Add(made);
                        // Holes built into a Direct sheet count as cut, so the summary's hole
                        // count covers both paths.
                        cut += holes.Count;
                        continue;
                    }
                    Log.Warn(BaseName,
                        $"the flat could not be handed over with its lines and arcs ({why}); trimmed from a plane instead");
                }
                var body = Planar(modeler, outer, exactFrame, keep, s.FlatAtTrueLengths)
                    ?? throw new InvalidOperationException("SOLIDWORKS could not make the flat surface.");
                // Holes: each is laid flat on its own, thickened into a tool and
                // cut out of the sheet.
                foreach (var hole in holes) {
                    // The hole loop is reversed before its sheet is made, so the tool sheet's loop
                    // runs the other way round from the hole as mapped.
                    var knife = Planar(modeler,
                        hole.Reverse().ToArray(), exactFrame, keep, s.FlatAtTrueLengths);
                    // The hole sheet is thickened by 0.0001 m, which is 0.1 mm, into a solid that
                    // can be used as a cut tool.
                    var tool = knife == null ? null : modeler.ThickenSheet(knife, 0.0001, 2);
                    var result = tool == null ? null : body.Operations2(
                        (int)swBodyOperationType_e.SWBODYCUT, tool, out _) as object[];
                    // Of the bodies the cut returns, the one with the most faces
                    // and edges is kept.
                    var kept = result?.Cast<Body2>()
                        .OrderByDescending(b => b.GetFaceCount() + ((object[])b.GetEdges()).Length).FirstOrDefault();
                    // When a hole cannot be made, thickened or cut, the sheet stays as it was and
                    // that hole is not counted in cut.
                    if (kept != null) {
                        body = kept;
                        cut++;
                    }
                }
                bodies.Add(body);
            }
            var holeCount = regions.Sum(r => r.Item2.Count);
            // Only Projection mapping can fold faces over themselves; an outline that crosses
            // itself in that mode triggers the warning.
            var moved = mapper.Mode == MappingMode.Projection &&
                regions.Any(r => UnwrapLayout.SelfCrossing(r.Item1));
            // The summary reads, for example, "Flatten: 120 × 45.5 mm, 2 of 3 hole(s) cut", with
            // the closed-period, border and mapper notes added only when they apply.
            info = (moved ?
                "⚠ Seen along this direction the faces fold back over themselves: the flat's outline crosses itself and the flat is faulty — choose a direction from which every point of the faces is seen once. "
                : "") +
                $"{mapper.Mode}: {mapper.Outline.Max.X - mapper.Outline.Min.X:0.#} × " +
                $"{mapper.Outline.Max.Y - mapper.Outline.Min.Y:0.#} mm" +
                (mapper.Outline.Period > 0
                    ? $", closed ({mapper.Outline.Period:0.#} mm around, seam at the sides)"
                    : "") +
                (holeCount > 0 ? $", {cut} of {holeCount} hole(s) cut" : "") +
                (corners != null && _exactRuns.straight + _exactRuns.circular > 0
                    ? $", border {_exactRuns.straight} line(s), {_exactRuns.circular} arc(s), {_exactRuns.spline} curve(s)" : "") +
                (mapper.Info != null ? " · " + mapper.Info : "");
            // Every curve, surface and body made along the way was put into keep; the list and
            // what it holds stay reachable until here.
            GC.KeepAlive(keep);
            return bodies;
        }

        /// <summary>
        /// Read once when the type loads: a marker file in the local folder turns off the Direct
        /// attempt, so every flat is trimmed from a plane.
        /// </summary>
        public static bool NoDirect = System.IO.File.Exists(
            System.IO.Path.Combine(AppPaths.Local, "unwrap-nodirect.on"));

        /// <summary>
        /// Read once when the type loads: a marker file in the local folder turns on the logging of
        /// exact-edge counts and of each Direct edge.
        /// </summary>
        public static bool TraceBorder = System.IO.File.Exists(
            System.IO.Path.Combine(AppPaths.Local, "unwrap-border.on"));

        /// <summary>Twice the signed area of a closed loop (positive when counter-clockwise).</summary>
        internal static double TwiceArea(Vec2[] l) { double a = 0; for (int i = 0; i < l.Length; i++) { var p = l[i]; var q = l[(i + 1) % l.Length]; a += p.X * q.Y - q.X * p.Y; } return a; }

        /// <summary>
        /// The flat with its lines and arcs: each border run becomes a line, an
        /// arc or, failing those, a fitted curve. The loops are built into a
        /// surface body with a face on each side of the plane, and the front
        /// face is copied out as a sheet. The sheet is only accepted when its
        /// edges, their length, its area and its check agree with the outline;
        /// otherwise null is returned with the reason.
        /// </summary>
        private static Body2 Direct(Modeler modeler, Vec2[] outer, IList<Vec2[]> holes,
            FlatFrame frame, IList<Vec2> corners, List<object> keep, bool through,
            out string why)
        {
            // The body is described for CreateBrepBody3 as parallel lists. Topo holds one entity
            // type per index. Par, chi and sen record parent, child and sense triples that link
            // shell to faces, faces to loops, loops to edges and edges to vertices. Edges holds
            // the curves in edge order.
            why = null;
            var topo = new List<int>(); var par = new List<int>();
            var chi = new List<int>(); var sen = new List<int>();
            var edges = new List<Curve>();
            var coordinates = new List<double>();
            // Flat coordinates are millimetres in the frame; the modeler works in metres, so a
            // point 250 mm along becomes 0.25.
            Vec3 Metres(Vec2 p) => frame.At(p) * 0.001;
            // Adds an entity and returns its index, which the relations then refer to.
            int T(swTopoEntity_e t) { topo.Add((int)t); return topo.Count - 1; }
            void R(int a, int b, int sn) { par.Add(a); chi.Add(b); sen.Add(sn); }
            int shell = T(swTopoEntity_e.swTopoShell);
            int vertices = 0, straight = 0, circular = 0, spline = 0;
            var edgeLoops = new List<List<int>>();
            // The outer loop counter-clockwise, the holes clockwise.
            var loops = new List<Vec2[]> { TwiceArea(outer) < 0 ? outer.Reverse().ToArray() : outer };
            loops.AddRange(holes.Select(h => TwiceArea(h) > 0 ? h.Reverse().ToArray() : h));
            foreach (var loop in loops)
            {
            var runs = UnwrapLayout.RunsExact(loop, corners);
            // A loop of a single run would give one vertex and one edge that joins it to itself,
            // so such loops are refused.
            if (runs.Count < 2) { why = "a loop is one run"; return null; }
            // Since each run ends where the next begins, one vertex per run, at its start, covers
            // all the loop's vertices.
            var loopPoints = new int[runs.Count];
            for (int g = 0; g < runs.Count; g++) {
                loopPoints[g] = T(swTopoEntity_e.swTopoVertex);
                var v = Metres(runs[g][0]);
                coordinates.AddRange(new[] { v.X, v.Y, v.Z }); vertices++;
            }
            var loopEdges = new List<int>();
            for (int g = 0; g < runs.Count; g++) {
                var run = runs[g];
                // The end of a run must match the start of the following one, wrapping to the
                // first, within 1e-9 mm; otherwise the edges could not share vertices.
                if ((run[run.Length - 1] - runs[(g + 1) % runs.Count][0]).Length > 1e-9) { why = "a loop's runs do not join"; return null; }
                var shape = ExactRuns.Shape(run);
                var start = Metres(run[0]); var end = Metres(run[run.Length - 1]);
                Curve curve = null;
                if (shape.Kind == RunKind.Line) {
                    // The line is made through the start in the run's direction and then trimmed
                    // to the run's two ends.
                    var d = (end - start).Normalized();
                    var line = modeler.CreateLine(new[] { start.X, start.Y, start.Z },
                        new[] { d.X, d.Y, d.Z }) as Curve; keep.Add(line);
                    curve = line?.CreateTrimmedCurve2(start.X, start.Y, start.Z, end.X, end.Y, end.Z);
                    if (curve != null) straight++;
                }
                else if (shape.Kind == RunKind.Arc) {
                    var c = Metres(shape.Centre);
                    // frame.At maps the 2D sweep's +Z into the plane's normal,
                    // so the native arc's axis is the normal times that sweep's sign.
                    var axis = shape.CounterClockwise ? frame.N : new Vec3(-frame.N.X, -frame.N.Y, -frame.N.Z);
                    var circle = modeler.CreateArc(new[] { c.X, c.Y, c.Z }, new[] { axis.X, axis.Y, axis.Z },
                        shape.Radius * 0.001,
                        new[] { start.X, start.Y, start.Z },
                        new[] { end.X, end.Y, end.Z }) as Curve; keep.Add(circle);
                    curve = circle?.CreateTrimmedCurve2(start.X, start.Y, start.Z, end.X, end.Y, end.Z);
                    // A trimmed arc whose length is not the run's sweep is set
                    // aside, and the run is fitted as a curve instead.
                    if (curve != null) {
                        // Expected length in metres is the radius times the sweep; radius 10 mm
                        // and sweep π/2 give 0.01 × 1.5708 = 0.015708 m. A difference above 1e-7
                        // of that, here about 1.6e-9 m, rejects the arc.
                        var expected = shape.Radius * 0.001 * shape.Sweep;
                        curve.GetEndParams(out var u0, out var u1, out _, out _);
                        if (Math.Abs(curve.GetLength3(u0, u1) - expected) > 1e-7 * expected) {
                            keep.Add(curve); curve = null;
                        }
                    }
                    if (curve != null) circular++;
                }
                // A run that is neither line nor arc, or whose line or arc failed, becomes a
                // fitted curve. With through set and points the curve follows, the curve passes
                // through them; otherwise they serve as control points.
                if (curve == null) {
                    var points = run.SelectMany(p => { var q = Metres(p); return new[] { q.X, q.Y, q.Z }; }).ToArray();
                    curve = through && UnwrapLayout.FollowsPoints(run)
                        ? GeoBuilder.CurveThrough(modeler, points) : GeoBuilder.Curve3(modeler, points);
                    spline++;
                }
                if (curve == null) { why = "SOLIDWORKS made no curve for a run"; return null; }
                var edge = T(swTopoEntity_e.swTopoEdge);
                edges.Add(curve);
                // Both relations use sense 0; each edge links to its own start vertex and to the
                // next run's start vertex, wrapping at the loop's end.
                R(edge, loopPoints[g], 0); R(edge, loopPoints[(g + 1) % runs.Count], 0);
                loopEdges.Add(edge);
            }
            edgeLoops.Add(loopEdges);
            } keep.AddRange(edges);
            // Two planar surfaces share the frame's anchor, normal and X axis, one for each face
            // of the body.
            var anchor = frame.Origin * 0.001;
            var surfaces = new List<Surface>();
            int front = -1;
            foreach (bool reversed in new[] { false, true }) {
                var plane = modeler.CreatePlanarSurface2(new[] { anchor.X, anchor.Y, anchor.Z },
                    new[] { frame.N.X, frame.N.Y, frame.N.Z },
                    new[] { frame.X.X, frame.X.Y, frame.X.Z }) as Surface;
                if (plane == null) { why = "SOLIDWORKS made no plane"; return null; }
                surfaces.Add(plane); keep.Add(plane);
                // The first face made, with reversed false, is the front; its topology index is
                // kept so that face can be found in the finished body.
                var face = T(swTopoEntity_e.swTopoFace);
                R(shell, face, 0);
                if (!reversed) front = face;
                foreach (var edgeLoop in edgeLoops) {
                    var wire = T(swTopoEntity_e.swTopoLoop);
                    R(face, wire, 0);
                    // The front face's loops take the edges in order with sense 1; the back face's
                    // take them in reverse order with sense -1, so each edge is used once in each
                    // direction.
                    if (!reversed) foreach (var e in edgeLoop) R(wire, e, 1);
                    else for (int g = edgeLoop.Count - 1; g >= 0; g--) R(wire, edgeLoop[g], -1);
                }
            }
            Body2 surface;
            try {
                // The two arrays repeating -1.0 have one entry per edge and one per vertex,
                // matching the edge and vertex counts built above.
                surface = modeler.CreateBrepBody3(2, topo.Count,
                    topo.ToArray(), Enumerable.Repeat(-1.0, edges.Count).ToArray(),
                    Enumerable.Repeat(-1.0, vertices).ToArray(), coordinates.ToArray(),
                    edges.ToArray(), new Surface[edges.Count], null, null, surfaces.ToArray(), par.Count,
                    par.ToArray(), chi.ToArray(), sen.ToArray(), 0) as Body2;
            } catch (Exception ex) { why = $"the face was not taken ({ex.Message})"; return null; }
            if (surface == null) { why = "the face was not taken"; return null; }
            keep.Add(surface);
            // The body has a face on each side of the plane; only the front one
            // is copied out as the sheet.
            var copies = ((object[])surface.GetFaces() ?? new object[0]).Cast<Face2>()
                .Where(f => f.GetFaceId() == front).ToArray();
            if (copies.Length != 1) {
                why = $"the face came back as {copies.Length} of {surface.GetFaceCount()} face(s)";
                return null;
            }
            var sheetBody = modeler.CreateSheetFromFaces(copies) as Body2;
            // Copying must yield a sheet with exactly one face; anything else falls back to the
            // planar path.
            if (sheetBody == null || sheetBody.GetFaceCount() != 1) {
                why = "the face could not be copied out as a sheet";
                return null;
            }
            // The id that picked the front face is cleared on the copy.
            foreach (Face2 face1 in (object[])sheetBody.GetFaces()) face1.SetFaceId(0);
            // Declared is the total length of the curves handed in, in metres; carried is the
            // total length of the edges that came back on the sheet.
            var declared = edges.Sum(c => { c.GetEndParams(out var a, out var b, out _, out _); return c.GetLength3(a, b); });
            var edgeBodies = (sheetBody.GetEdges() as object[] ?? new object[0]).Cast<Edge>().ToList();
            double carried = edgeBodies.Sum(e => { var pr = e.GetCurveParams3();
                return ((Curve)e.GetCurve()).GetLength3(pr.UMinValue, pr.UMaxValue); });
            if (TraceBorder) foreach (var e in edgeBodies) {
                var c = (Curve)e.GetCurve(); var pr = e.GetCurveParams3();
                var circleParams = c.IsCircle() ? c.CircleParams as double[] : null;
                Log.Info(BaseName, FormattableString.Invariant($"  direct edge: line {c.IsLine()} circle {c.IsCircle()}{(circleParams != null ? string.Format(" R {0:0.#########}", circleParams[6] * 1000.0) : "")} identity {c.Identity()} length {c.GetLength3(pr.UMinValue, pr.UMaxValue) * 1000.0:0.#########} mm"));
            }
            // The edge count must match, and the lengths must agree within 1e-7 of the declared
            // total, with a floor of 0.001 m. A 0.5 m border allows 5e-8 m.
            if (edgeBodies.Count != edges.Count || Math.Abs(carried - declared) > 1e-7 * Math.Max(declared, 0.001)) {
                why = FormattableString.Invariant($"{edgeBodies.Count} edge(s) of {carried * 1000.0:0.######} mm came back for {edges.Count} curve(s) of {declared * 1000.0:0.######} mm");
                return null;
            }
            // The sheet's area must match the outline's to within 2 %.
            var area = ((Face2)((object[])sheetBody.GetFaces())[0]).GetArea() * 1e6;
            // Net area in mm² is the outer loop's area minus its holes'; twice-areas of 2000 and
            // 200 give (2000 − 200) / 2 = 900, so up to 18 mm² off is accepted.
            var net = (Math.Abs(TwiceArea(outer)) - holes.Sum(h => Math.Abs(TwiceArea(h)))) / 2.0;
            if (Math.Abs(area - net) > 0.02 * Math.Max(net, 1e-6)) {
                why = FormattableString.Invariant($"its area came back as {area:0.###} mm² for about {net:0.###}");
                return null;
            }
            // Any fault the body check reports rejects the sheet.
            var audit = sheetBody.Check3;
            if (audit != null && audit.Count > 0) { why = $"it came back with {audit.Count} fault(s)"; return null; }
            _exactRuns = (_exactRuns.straight + straight, _exactRuns.circular + circular, _exactRuns.spline + spline);
            return sheetBody;
        }

        /// <summary>
        /// Totals of the border lines, arcs and fitted curves in sheets Direct accepted during the
        /// current Build; Build's summary reads them.
        /// </summary>
        private static (int straight, int circular, int spline) _exactRuns;

        /// <summary>
        /// A planar sheet trimmed by the loop. With through, curves through the
        /// border points are tried first, then the points as control points;
        /// each at two trim tolerances.
        /// </summary>
        static Body2 Planar(Modeler modeler, Vec2[] loop, FlatFrame frame, List<object> keep,
            bool through = false)
        {
            // The trim plane is anchored at the frame's origin, converted from millimetres to
            // metres.
            var anchor = frame.Origin * 0.001;
            // With through, a pass with interpolating curves comes first and a pass with control
            // points follows; without it, only the control-point pass runs.
            foreach (bool interpolate in through ? new[] { true, false }
                                         : new[] { false }) {
            var runs = interpolate
                ? UnwrapLayout.RunsThrough(loop, 25.0, 3.0)
                : UnwrapLayout.Runs(loop, 25.0);
            int strays = 0;
            // Runs are counted as strays only in the interpolating pass: those whose points a
            // curve through them would not follow, which take control points instead.
            var curves = runs.Select(run => {
                var follows = interpolate && UnwrapLayout.FollowsPoints(run);
                if (interpolate && !follows) strays++;
                var points = run.SelectMany(p => { var q = frame.At(p) * 0.001; return new[] { q.X, q.Y, q.Z }; }).ToArray();
                var c = follows
                    ? GeoBuilder.CurveThrough(modeler, points) : GeoBuilder.Curve3(modeler, points);
                keep.Add(c);
                return c;
            }).ToArray();
            if (strays > 0) Log.Info(BaseName,
                $"{strays} of {runs.Count} border run(s) would stray from their points as curves through them: their points as control points");
            // A missing curve skips this pass; after the last pass the method returns null.
            if (curves.Any(c => c == null)) continue;
            // Each pass tries a trim tolerance of 1e-5 and then the looser 1e-4, returning the
            // first body made.
            foreach (var tol in new[] { 1e-5, 1e-4 }) {
                var surface = (Surface)modeler.CreatePlanarSurface2(new[] { anchor.X, anchor.Y, anchor.Z },
                    new[] { frame.N.X, frame.N.Y, frame.N.Z },
                    new[] { frame.X.X, frame.X.Y, frame.X.Z });
                keep.Add(surface);
                if (surface?.CreateTrimmedSheet5(curves, false, tol) is Body2 body)
                    return body;
            }
            if (interpolate) Log.Warn(BaseName,
                "the flat's border through its points was refused; its points as control points instead");
            }
            return null;
        }

        private static string ErrorOf(string name) =>
            name != null && _errors.TryGetValue(name, out var e) ? e : null;

        /// <summary>
        /// Records the message under the feature's name and as the last error, and returns it as
        /// text. A rebuild that returns this string instead of bodies fails with it.
        /// </summary>
        private static string Fail(string name, string message, Exception ex = null)
        {
            Log.Warn(BaseName, $"'{name}': {message}", ex);
            _errors[name] = message;
            _lastError = message;
            return "Unwrap: " + message;
        }

        /// <summary>
        /// The rebuild callback: returns the flats, or the reason they could
        /// not be built.
        /// </summary>
        public object Regenerate(object app, object modelDoc, object feature) =>
            FeatureChecks.Callback("Regenerate", true,
                () => RegenerateGuarded(app, modelDoc, feature), null);

        /// <summary>
        /// Order matters: the settings are read and their planes refreshed before the faces are
        /// mapped. Bodies come from the cache, then from a matching preview, and only then from a
        /// fresh Build. Any exception becomes a Fail message rather than escaping the rebuild.
        /// </summary>
        private object RegenerateGuarded(object app, object modelDoc, object feature)
        {
            var feat = (Feature)feature;
            var name = feat.Name;
            MacroFeatureData data = (MacroFeatureData)feat.GetDefinition();
            FeatureChecks.MarkProviderInRebuild(data);
            try {
                data.GetStringByName(SettingsParam, out var xml);
                var settings = UnwrapSettings.FromXml(xml);
                ProjectionPlane.Refresh(modelDoc as ModelDoc2, settings); UnwrapPlane.Refresh(modelDoc as ModelDoc2, settings);
                data.GetSelections3(out var selected, out _, out _, out _, out _);
                var faces = (selected as object[])?.OfType<Face2>().ToList();
                // A feature whose stored selections no longer resolve to faces fails with a
                // message instead of building nothing.
                if (faces == null || faces.Count == 0) return Fail(name, "its faces are missing.");
                // The flats are cached under this feature's settings and faces;
                // a preview's bodies are taken over when they match.
                var key = FeatureCache.Key((ModelDoc2)modelDoc, name,
                    settings.ToXml(), faces, null, null);
                var modeler = (Modeler)((SldWorks)app).GetModeler();
                var bodies = FeatureCache.Get<string>(modeler, key, out var cached);
                string info;
                // A cache hit needs both bodies and their summary; either missing means a rebuild.
                if (bodies != null && cached != null) info = cached;
                else {
                    bodies = PreviewHandoff.Take<string>(modeler, BaseName, (ModelDoc2)modelDoc,
                            name, () => settings.ToXml(), faces, null, out info);
                    // A preview handoff that gives no bodies or no summary is not used, and the
                    // flats are built fresh.
                    if (bodies == null || info == null)
                        bodies = Build((SldWorks)app, faces, settings, out info);
                    bodies = FeatureCache.PutAndTake(modeler, key, bodies, info, false);
                }
                // Stored under the name so InsertOrUpdate can return it after the rebuild.
                _info[name] = info;
                // Experiment: each flat twice, the copy 0.3 m along the model's X axis.
                if (SpikeTwice) {
                    // The sixteen values are the identity rotation, a 0.300 m translation along X,
                    // a scale of 1 and three zeros.
                    var math = ((MathUtility)((SldWorks)app).GetMathUtility()).CreateTransform(new[] {
                        1.0,0,0,0, 1,0,0,0, 1,  0.300,0,0,  1,0,0,0 }) as MathTransform;
                    // The list is copied before the loop because twins are added to bodies while
                    // it is walked.
                    foreach (var b in bodies.ToList()) {
                        var twin = (Body2)b.Copy2(false);
                        twin.ApplyTransform(math);
                        bodies.Add(twin);
                    }
                }
                Name(data, bodies);
                return bodies.ToArray();
            } catch (Exception ex) {
                return Fail(name, ex.Message, ex);
            }
        }

        /// <summary>
        /// Gives the flats' faces and edges user ids, numbered per body.
        /// </summary>
        private static void Name(MacroFeatureData data, IEnumerable<Body2> bodies)
        {
            // Bodies are numbered from 1. Faces get the ids (body, n); edges get (1000 + body, n),
            // so their first id differs from the faces' as long as there are fewer than 1000
            // bodies.
            int body = 0;
            foreach (var b in bodies) {
                body++;
                int face = 0, edge = 0;
                foreach (Face2 f in (object[])b.GetFaces())
                    if (data.GetFaceIdType(f) != 2)
                        data.SetFaceUserId(f, body, ++face);
                foreach (Edge e in (b.GetEdges() as object[]) ?? new object[0])
                    data.SetEdgeUserId(e, 1000 + body, ++edge);
            }
        }

        /// <summary>Opens the add-in's editor for this feature.</summary>
        public object Edit(object app, object modelDoc, object feature) =>
            FeatureChecks.Callback("Edit", false, () => EditGuarded(app, modelDoc, feature), app);

        /// <summary>
        /// Reads the stored settings and hands them with the document title and feature name to the
        /// running add-in. When the add-in is not loaded, the user gets a message instead; either
        /// way the callback returns null.
        /// </summary>
        private object EditGuarded(object app, object modelDoc, object feature)
        {
            var feat = (Feature)feature;
            ((MacroFeatureData)feat.GetDefinition()).GetStringByName(SettingsParam, out var xml);
            if (AddIn.Instance == null)
                ((SldWorks)app).SendMsgToUser2(
                    "Turn on the VelleRel Suite add-in (Tools > Add-Ins) to edit this feature.",
                    (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
            else AddIn.Instance.EditUnwrap(((ModelDoc2)modelDoc).GetTitle(), feat.Name, xml);
            return null;
        }

        /// <summary>
        /// Always returns null.
        /// </summary>
        public object Security(object app, object modelDoc, object feature) => null;

        /// <summary>
        /// The Unwrap feature whose flat this body lies on, with its settings;
        /// null when there is none.
        /// </summary>
        internal static (string name, UnwrapSettings settings)? FlatUnder(
            ModelDoc2 model, Body2 body)
        {
            // A body without a box cannot be placed against any flat, so the search ends at once.
            var box = (double[])body.GetBodyBox();
            if (box == null) return null;
            // Walks the whole feature tree and returns the first Unwrap feature that matches, so
            // with overlapping flats the earliest one wins.
            for (var f = (Feature)model.FirstFeature(); f != null; f = (Feature)f.GetNextFeature()) {
                if (f.GetTypeName2() != "MacroFeature" || f.IsSuppressed()) continue;
                if (!(f.GetDefinition() is MacroFeatureData data)) continue;
                var progId = data.GetProgId();
                // Macro features with either of the two ProgIds are taken as Unwrap features.
                if (progId != ProgIdName && progId != "SwPatternMapper.Unwrap") continue;
                data.GetStringByName(SettingsParam, out var xml);
                var settings = UnwrapSettings.FromXml(xml);
                // Features without an origin have no flat frame to compare with and are skipped.
                if (!settings.HasOrigin) continue;
                UnwrapPlane.Refresh(model, settings);
                // In the flat's own coordinates: a body that does not come within
                // half a millimetre of the flat's plane is not this flat.
                var frame = settings.Frame();
                // The body box corners are scaled to millimetres and put into the flat's frame,
                // where Z is the distance from the flat's plane.
                var flat = FlatFrame.Corners(box)
                    .Select(c => frame.Local(c * 1000.0)).ToList();
                var lo = flat.Min(p => p.Z);
                var hi = flat.Max(p => p.Z);
                // The body's Z range must reach within 0.5 mm of the plane; a range of 0.6 to 3 mm
                // lies wholly above and is skipped.
                if (lo > 0.5 || hi < -0.5) continue;
                var own = (f.GetFaces() as object[])?.Cast<Face2>().ToList();
                if (own == null || own.Count == 0) {
                    // Without faces to compare with, a thin plate lying on the
                    // flat's plane is taken as the flat.
                    if (hi - lo < 1.0 && Math.Abs((lo + hi) / 2) < 0.5)
                        return (f.Name, settings);
                    continue;
                }
                // Otherwise the body's box must overlap the box of the feature's
                // faces, seen in the flat's plane.
                var outline = own.SelectMany(
                    x => FlatFrame.Corners((double[])x.GetBox()))
                    .Select(c => frame.Local(c * 1000.0)).ToList();
                // The four tests reject boxes that lie fully to one side in X or Y. A body
                // spanning X 0 to 10 mm does not overlap faces starting at X 12 mm.
                if (flat.Max(p => p.X) < outline.Min(p => p.X)) continue;
                if (flat.Min(p => p.X) > outline.Max(p => p.X)) continue;
                if (flat.Max(p => p.Y) < outline.Min(p => p.Y)) continue;
                if (flat.Min(p => p.Y) > outline.Max(p => p.Y)) continue;
                return (f.Name, settings);
            }
            return null;
        }

        /// <summary>The settings of the Unwrap feature of this name, with its
        /// planes refreshed; null when there is no such feature.</summary>
        internal static UnwrapSettings SettingsOf(ModelDoc2 model, string name)
        {
            // Returns null for an empty name, a name with no feature, or a feature that is not a
            // macro feature; otherwise both planes are refreshed before the settings are returned.
            if (!string.IsNullOrEmpty(name) &&
                ((PartDoc)model).FeatureByName(name) as Feature is { } f &&
                f.GetDefinition() is MacroFeatureData data) {
                data.GetStringByName(SettingsParam, out var xml);
                var s = UnwrapSettings.FromXml(xml);
                ProjectionPlane.Refresh(model, s);
                UnwrapPlane.Refresh(model, s);
                return s;
            }
            return null;
        }

        /// <summary>
        /// Copies what pulling a flat back needs — its origin and axes, mapping
        /// mode, orientation, cut angle, lengths and exact options, and the
        /// projection plane — from an Unwrap's settings into a Wrap's.
        /// </summary>
        internal static void ApplyTo(UnwrapSettings u, WrapSettings w)
        {
            // The origin is copied as three numbers, while the frame passed to SetSourceAxes is
            // built at zero and carries only the directions.
            w.SourceOriginX = u.OriginX;
            w.SourceOriginY = u.OriginY;
            w.SourceOriginZ = u.OriginZ;
            var (x, y) = u.FlatAxes();
            w.SetSourceAxes(new FlatFrame(new Vec3(0, 0, 0), x, y));
            w.Mode = u.Mode;
            w.Orientation = u.Orientation;
            w.CutAtDeg = u.CutAtDeg;
            w.TrueLengths = u.TrueLengths;
            w.ExactUp = u.ExactUp;
            w.ExactEdges = u.ExactEdges;
            ProjectionPlane.CopyTo(u, w);
        }

        /// <summary>
        /// Cylindrical is chosen when any one face's surface closes on itself, even if the others
        /// are open; a face whose B-surface parameters come back null counts as open.
        /// </summary>
        internal static MappingMode DefaultMode(IEnumerable<Face2> faces)
        {
            // Faces whose surface closes around on itself are unwrapped as a
            // cylinder; open ones are flattened.
            return faces.Any(f => { var b = (double[])f.GetUVBounds();
                var bsp = ((Surface)f.GetSurface()).GetBSurfParams2(false, false, b, 1e-7, out _) as double[];
                return bsp != null && DisplaceDomain.Closes(NurbsSurface.FromPacked(bsp, true)); })
                ? MappingMode.Cylindrical
                : MappingMode.Flatten;
        }
    }
}
