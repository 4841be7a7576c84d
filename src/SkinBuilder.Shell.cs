/*
 * Builds a two-sided thin shell from the pads' vertices, edges and faces plus a face beneath them,
 * hands it to the SOLIDWORKS modeler as one boundary-representation body, and returns only its
 * front faces as a sheet. Rim entities are shared by both sides while interior ones are doubled,
 * so the front and the reversed back close on each other along the rim. Three ref timers
 * accumulate the seconds spent building loops, building entities and importing. Every failure
 * returns null with a reason in why. Curves and surfaces are parked in the shared _held list so
 * they stay referenced through the kernel call.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AdvancedSurfaceTools
{
    internal static partial class SkinBuilder
    {
        /// <summary>
        /// Returns null with why set on any failure. faceCount becomes the number of front faces,
        /// the between face included, once the loops are owned. The timers are added to rather than
        /// reset, so callers can sum them over several calls.
        /// </summary>
        static Body2 HandOver(Modeler modeler, Picked pf, int faceIndex, Face2 piece,
            List<PadGeo> pads, out int faceCount, ref double tLoops, ref double tObjects, ref double tImport, out string why)
        {
            why = null;
            faceCount = 0;
            var watch = Stopwatch.StartNew();
            var held = _held;
            pf.Fresh?.Invoke();
            // A non-negative DevMaxPads narrows the pads to a window: for example, DevPadsFrom 3
            // with DevMaxPads 2 keeps only the fourth and fifth pads.
            if (DevMaxPads >= 0)
                pads = pads.Skip(DevPadsFrom).Take(DevMaxPads).ToList();

            var vs = new List<V>();
            var es = new List<E>();
            var fs = new List<F>();
            // The face beneath the pads is tagged 1 + faceIndex, capped at 61: faceIndex 4 gives
            // tag 5, and faceIndex 90 gives 61.
            var between = new F { Surface = pf.Between, Role = "between", Tag = 1 + Math.Min(faceIndex, 60) };
            foreach (var p in pads)
            {
                vs.AddRange(p.Vertices);
                es.AddRange(p.Edges);
                fs.AddRange(p.Faces);
            }
            // A pad's foot loop goes on the face it stands in only when that face is among the
            // collected faces; otherwise the loop is added to the between face.
            foreach (var p in pads)
                if (p.Foot != null)
                    (p.StandsIn != null && fs.Contains(p.StandsIn) ? p.StandsIn : between).Loops.Add(p.Foot);

            var vAt = new Dictionary<(long, long, long), V>();
            var eByKey = new Dictionary<string, E>();
            if (!OwnLoops(modeler, piece, pf, between, vAt, eByKey, vs, es, out var whyOwn))
            {
                why = "a face's edges: " + whyOwn;
                return null;
            }
            fs.Add(between);
            faceCount = fs.Count;
            // An edge used by fewer than two face loops lies on the rim, and its end vertices are
            // rim vertices too. These flags decide below which entities are shared by front and
            // back.
            foreach (var e in eByKey.Values)
                e.Boundary = e.Uses < 2;
            foreach (var e in eByKey.Values.Where(e => e.Boundary))
            {
                if (e.A != null) e.A.Boundary = true;
                if (e.B != null) e.B.Boundary = true;
            }

            // Everything up to here counts as loop time; the watch is restarted at each stage
            // boundary.
            tLoops += watch.Elapsed.TotalSeconds; watch.Restart();

            // These are parallel lists for CreateBrepBody3. An entity's index in topo is its id.
            // par, chi and sen hold parent-child links with a sense. Curves, surfaces and point
            // data follow the order in which entities of their kind are created.
            var topo = new List<int>();
            var par = new List<int>();
            var chi = new List<int>();
            var sen = new List<int>();
            var curves = new List<Curve>();
            var cTol = new List<double>();
            var param = new List<double>();
            var surfs = new List<Surface>();
            var fTol = new List<double>();

            int NewEntity(swTopoEntity_e kind)
            {
                topo.Add((int)kind);
                return topo.Count - 1;
            }

            void Link(int parent, int child, int sense)
            {
                par.Add(parent);
                chi.Add(child);
                sen.Add(sense);
            }

            // Entity 0 is the single shell that every face, front and back, is linked under.
            int solid = NewEntity(swTopoEntity_e.swTopoShell);
            foreach (var v in vs)
            {
                v.Front = NewEntity(swTopoEntity_e.swTopoVertex);
                param.AddRange(v.P.ToArray()); fTol.Add(v.Tol);
                // A rim vertex is one entity for both sides. An interior vertex gets a second
                // entity at the same point for the back, and its point and tolerance are pushed
                // again so the lists stay aligned with the entities.
                if (v.Boundary) v.Back = v.Front;
                else
                {
                    v.Back = NewEntity(swTopoEntity_e.swTopoVertex);
                    param.AddRange(v.P.ToArray()); fTol.Add(v.Tol);
                }
            }
            bool missingCurve = false;
            foreach (var e in es)
            {
                // Each side asks for its own curve.
                Curve curve = e.Curve(), other = null;
                if (curve == null) { missingCurve = true; MissingCurve(e); break; }
                e.Front = NewEntity(swTopoEntity_e.swTopoEdge);
                curves.Add(curve); cTol.Add(e.Tol);
                // Each edge entity is linked to its two end vertices on the same side, so back
                // edges end at back vertices. Edges without end vertices get no links.
                if (e.A != null) { Link(e.Front, e.A.Front, 0); Link(e.Front, e.B.Front, 0); }
                if (e.Boundary) e.Back = e.Front;
                else
                {
                    // An interior edge's back copy gets a second, separately made curve rather
                    // than sharing the front's.
                    other = e.Curve();
                    if (other == null) { missingCurve = true; MissingCurve(e); break; }
                    e.Back = NewEntity(swTopoEntity_e.swTopoEdge);
                    curves.Add(other); cTol.Add(e.Tol);
                    if (e.A != null) { Link(e.Back, e.A.Back, 0); Link(e.Back, e.B.Back, 0); }
                }
            }
            // A missing curve aborts the whole hand-over. The break above leaves the lists half
            // filled, so nothing is passed on.
            if (missingCurve)
            {
                why = "SOLIDWORKS made no curve for an edge" + _missingWhat;
                return null;
            }

            var backIds = new HashSet<int>();
            var tagOf = new Dictionary<int, int>();
            var dumped = new Dictionary<int, string>();
            // All front faces are created first, then all back faces over the same surfaces. Each
            // face entity is followed by its own loop entities.
            foreach (bool back in new[] { false, true })
                foreach (var f in fs)
                {
                    var s = f.Surface(); if (s == null) { why = "SOLIDWORKS made no surface for a face"; return null; }
                    int fc = NewEntity(swTopoEntity_e.swTopoFace);
                    surfs.Add(s);
                    Link(solid, fc, 0);
                    // The entity index fc is later compared with GetFaceId on the returned body,
                    // so the code relies on the kernel numbering faces by their entity index.
                    // tagOf maps a front face's index to its tag, and backIds marks the backs.
                    if (back) backIds.Add(fc); else tagOf[fc] = f.Tag;
                    if (Dump) dumped[fc] = (back ? "back " : "front ") + f.Role + " loops " + string.Join(" | ", f.Loops.Select(l =>
                        string.Join(",", l.Select(x => (back ? x.Item1.Back : x.Item1.Front) + (x.Item2 * (back ? -1 : 1) > 0 ? "+" : "-")))));
                    foreach (var loop in f.Loops)
                    {
                        int l = NewEntity(swTopoEntity_e.swTopoLoop);
                        Link(fc, l, 0);
                        // The back copy walks each loop in reverse order, on back edges, with each
                        // sense negated, so it faces the other way. For example, (e1,+1),(e2,-1)
                        // becomes e2.Back with +1, then e1.Back with -1.
                        if (!back)
                            foreach (var (e, sign) in loop)
                                Link(l, e.Front, sign);
                        else
                            for (int k = loop.Length - 1; k >= 0; k--)
                                Link(l, loop[k].Item1.Back, -loop[k].Item2);
                    }
                }

            // Kept in the shared list so the curve and surface objects stay reachable; the failure
            // paths below also call GC.KeepAlive on it.
            held.AddRange(curves);
            held.AddRange(surfs);

            tObjects += watch.Elapsed.TotalSeconds; watch.Restart();
            Body2 body = null;
            // The Repair flag is passed only when FollowWalls is set. A thrown error and a null
            // body both fail, with the Unsound report appended.
            try { body = modeler.CreateBrepBody3(2, topo.Count, topo.ToArray(), cTol.ToArray(),
                                                        fTol.ToArray(), param.ToArray(), curves.ToArray(),
                                                        new Surface[curves.Count], null, null, surfs.ToArray(),
                                                        par.Count, par.ToArray(), chi.ToArray(), sen.ToArray(),
                                                        FollowWalls ? Repair : 0) as Body2; }
            catch (Exception ex)
            { why = "the faces were not taken (" + ex.Message + ")" + Unsound(fs, pf, pads); GC.KeepAlive(held); return null; }
            if (body == null)
            { why = "the faces were not taken" + Unsound(fs, pf, pads); GC.KeepAlive(held); return null; }

            // back0 holds every face of the body, front and back alike; a null GetFaces result is
            // treated as empty.
            var back0 = ((object[])body.GetFaces() ?? new object[0]).Cast<Face2>().ToList();
            if (Dump)
            {
                // The handed-over counts include interior vertices and edges twice, once for each
                // side.
                int heldV = vs.Sum(v => v.Boundary ? 1 : 2), heldE = es.Sum(e => e.Boundary ? 1 : 2);
                Log.Info("Relief", $"skin dump: handed over {heldV} vertices, {heldE} edges ({es.Count(e => e.Boundary)} on the rim), {2 * fs.Count} faces; came back: type {body.GetType()}, {body.GetVertexCount()} vertices, {body.GetEdgeCount()} edges, {back0.Count} faces; {Generator.FaultsAt(body)}");
                try
                {
                    var ch = body.Check3;
                    // At most four faults from Check3 are read, and faults on entities other than
                    // faces are skipped.
                    for (int i = 0; ch != null && i < Math.Min(4, ch.Count); i++)
                        if (ch.get_Entity2(i) is Face2 fback)
                        {
                            var s = fback.GetSurface() as Surface;
                            var rows = new List<string>();
                            foreach (Edge ed in fback.GetEdges() as object[] ?? new object[0])
                            {
                                var cp = ed.GetCurveParams3();
                                var c = ed.GetCurve() as Curve;
                                double dev = 0;
                                // Nine evenly spaced parameters from UMin to UMax are evaluated on
                                // the edge curve, and the largest distance to the face's surface
                                // is logged in nanometres. The span is scaled by 1000 into
                                // millimetres, with -1 marking a missing end vertex.
                                for (int k = 0; k <= 8; k++)
                                {
                                    var pt = c.Evaluate2(cp.UMinValue + (cp.UMaxValue - cp.UMinValue) * k / 8.0, 0) as double[];
                                    if (pt != null && s.GetClosestPointOn(pt[0], pt[1], pt[2]) is double[] q) dev = Math.Max(dev, Dist(pt, q));
                                }
                                var ps = (ed.GetStartVertex() as Vertex)?.GetPoint() as double[];
                                var pe = (ed.GetEndVertex() as Vertex)?.GetPoint() as double[];
                                double span = ps != null && pe != null ? Dist(ps, pe) * 1000 : -1;
                                double tolerance = 0;
                                rows.Add($"edge {ed.GetID()} (curve kind {c.Identity()}, ends {span:0.###} mm apart, tolerant {ed.IsTolerant(ref tolerance)}): {dev * 1e9:0.##} nm off");
                            }
                            Log.Info("Relief", $"skin dump: faulty face {fback.GetFaceId()} ({(dumped.TryGetValue(fback.GetFaceId(), out var d) ? d : "?")}), code {ch.get_ErrorCode(i)}, surface kind {s.Identity()}: {string.Join("; ", rows)}");
                        }
                }
                catch (Exception ex) { Log.Info("Relief", $"skin dump: the faulty faces were not read: {ex.Message}"); }
            }
            // The fronts are the faces whose id is not a back id. Their count must equal the
            // number of front faces handed over.
            var fronts = back0.Where(f => !backIds.Contains(f.GetFaceId())).ToArray();
            if (fronts.Length != fs.Count)
            { why = $"the faces came back as {fronts.Length} of {fs.Count}"; GC.KeepAlive(held); return null; }

            // The fault report is taken now because body is reassigned to the sheet on the next
            // line.
            var faultReport = Dump ? $"type {body.GetType()}, {back0.Count} faces, {body.GetEdgeCount()} edges, {Generator.FaultsAt(body)}" : null;
            body = (Body2)modeler.CreateSheetFromFaces(fronts);
            if (body == null || body.GetFaceCount() != fs.Count)
            { why = $"the front faces could not be copied as one sheet ({body?.GetFaceCount()} of {fs.Count} faces)"; GC.KeepAlive(held); return null; }
            if (Dump)
            {
                Log.Info("Relief", $"skin dump: the fronts as a sheet: {body.GetFaceCount()} faces, {body.GetEdgeCount()} edges, {Generator.FaultsAt(body)} (the body they came from: {faultReport})");
                DumpFaults(body, "the fronts as a sheet");
            }
            var shFaces = ((object[])body.GetFaces() ?? new object[0]).Cast<Face2>().ToList();
            // Tags are carried over only when every sheet face still has a front entity index as
            // its id and no id repeats; otherwise every face id is set to 0.
            bool faceIdsKept = TagFaces && shFaces.All(f => tagOf.ContainsKey(f.GetFaceId())) &&
                shFaces.Select(f => f.GetFaceId()).Distinct().Count() == shFaces.Count;
            // _tagsLostSaid makes this note appear once, not on every call.
            if (TagFaces && !faceIdsKept && !_tagsLostSaid)
            {
                _tagsLostSaid = true;
                Log.Info("Relief", "skin: the sheet copied from the hand-over did not keep its faces' numbers — tagged later, face by face");
            }
            foreach (var f in shFaces)
                f.SetFaceId(faceIdsKept ? tagOf[f.GetFaceId()] : 0);
            // Import time covers the kernel call, the fault dump, the sheet copy and the tagging.
            tImport += watch.Elapsed.TotalSeconds;
            return body;
        }

        /// <summary>
        /// Adds the face's own boundary loops to the skin: every coedge becomes a shared skeleton edge
        /// (keyed by its end points and middle), with a curve cut or fitted to the body edge, its
        /// tolerance measured against the face, and its sense in the loop.
        /// </summary>
        private static bool OwnLoops(Modeler modeler, Face2 face, Picked pf, F skin, Dictionary<(long, long, long), V> vertexAt, Dictionary<string, E> edgeAt, List<V> vertices, List<E> edges, out string why)
        {
            why = null;
            var loops = (face.GetLoops() as object[])?.Cast<Loop2>().Select(x => Hold(x)).ToList();
            if (loops == null || loops.Count == 0) { why = "no loops"; return false; }
            Surface surface = pf.Between();
            if (surface == null) { why = "no surface for the face"; return false; }

            V At(double[] p)
            {
                // Vertices are shared through the rounded position key, so coedges meeting at one
                // corner reach one V.
                var key = Key(p);
                if (!vertexAt.TryGetValue(key, out var vx))
                {
                    vx = new V { P = new Vec3(p[0], p[1], p[2]) };
                    vertexAt[key] = vx;
                    vertices.Add(vx);
                }
                return vx;
            }

            string P3(double[] p)
            {
                // Model metres are shown as millimetres.
                if (p != null) return string.Format("({0:0.###}, {1:0.###}, {2:0.###})", p[0] * 1000, p[1] * 1000, p[2] * 1000);
                return "none";
            }

            var found = new List<(E, int)[]>();
            foreach (var loop in loops)
            {
                var coEdges = (((ILoop2)loop).GetCoEdges() as object[])?.Cast<CoEdge>().Select(x => Hold(x)).ToList();
                if (coEdges == null || coEdges.Count == 0) { why = "a loop without edges"; return false; }
                var row = new List<(E, int)>();
                foreach (var coEdge in coEdges)
                {
                    Edge edge = Hold(coEdge.GetEdge() as Edge);
                    Curve curve = Hold((edge != null ? edge.GetCurve() : null) as Curve);
                    CurveParamData param = edge != null ? edge.GetCurveParams3() : null;
                    // Both the curve and its parameter range are needed to find the ends and the
                    // middle used for the key.
                    if (curve == null || param == null) { why = "an edge without a curve"; return false; }

                    Curve Cut(double[] head, double[] tail) => curve.CreateTrimmedCurve2(head[0], head[1], head[2], tail[0], tail[1], tail[2]) as Curve;

                    var start = curve.Evaluate2(param.UMinValue, 0) as double[];
                    var end = curve.Evaluate2(param.UMaxValue, 0) as double[];
                    var mid = curve.Evaluate2((param.UMinValue + param.UMaxValue) / 2, 0) as double[];
                    if (start == null || end == null || mid == null) { why = "an edge's curve could not be read"; return false; }
                    var r = (edge.GetStartVertex() as Vertex)?.GetPoint() as double[];
                    var s = (edge.GetEndVertex() as Vertex)?.GetPoint() as double[];
                    // An edge counts as closed when either vertex is missing or both ends fall on
                    // the same key. Such an edge gets no A or B vertex and keeps its whole curve.
                    bool closed = r == null || s == null || Key(r).Equals(Key(s));
                    // For open edges the two vertex keys are sorted, so the two coedges that share
                    // an edge reach the same E whichever way they run. The middle key keeps apart
                    // two different edges between the same pair of vertices. A closed edge has no
                    // distinct ends to sort, so its middle and start are used instead.
                    string key = closed
                        ? "closed|" + Key(mid).ToString() + Key(start).ToString()
                        : string.Join("|", new[] { Key(r), Key(s) }.OrderBy(k => k).Select(k => k.ToString())) + "|" + Key(mid).ToString();
                    bool along = param.Sense;

                    if (!edgeAt.TryGetValue(key, out var e))
                    {
                        e = new E();
                        // The closed curve is handed over whole and untrimmed.
                        if (closed) e.Curve = () => curve;
                        else
                        {
                            bool plain = false;
                            int kind = curve.Identity();
                            bool bodyKind = kind == (int)swCurveTypes_e.INTERSECTION_TYPE || kind == (int)swCurveTypes_e.SPCURVE_TYPE;
                            if (PlainBodyEdges && bodyKind)
                            {
                                // The curve is fitted over its own parameter range only when that
                                // range ends on the two vertices, in either order. Otherwise the
                                // vertices are reverse-evaluated onto the curve below.
                                bool forward = Dist(start, r) < 1e-7 && Dist(end, s) < 1e-7;
                                bool backward = Dist(start, s) < 1e-7 && Dist(end, r) < 1e-7;
                                var fit = forward || backward ? FitEdge(curve, param.UMinValue, param.UMaxValue, edge) : null;
                                if (!fit.HasValue)
                                {
                                    try
                                    {
                                        double u0 = curve.ReverseEvaluate(r[0], r[1], r[2]);
                                        double u1 = curve.ReverseEvaluate(s[0], s[1], s[2]);
                                        var p0 = curve.Evaluate2(u0, 0) as double[];
                                        if (p0 != null)
                                        {
                                            var p1 = curve.Evaluate2(u1, 0) as double[];
                                            if (p1 != null && Dist(p0, r) < 1e-7 && Dist(p1, s) < 1e-7)
                                            {
                                                fit = FitEdge(curve, u0, u1, edge);
                                                if (fit.HasValue) forward = true;
                                            }
                                        }
                                    }
                                    catch (Exception) { }
                                }
                                if (fit.HasValue)
                                {
                                    var points = fit.Value.Item1;
                                    var knots = fit.Value.Item2;
                                    e.Curve = () => Cubic(modeler, points, knots);
                                    // A fit over UMin to UMax runs from r to s only in the forward
                                    // case. In the backward case it runs from s to r, so the edge
                                    // is not along.
                                    along = forward;
                                    plain = true;
                                    _edgesPlain++;
                                }
                            }
                            // Body-kind curves that could not be fitted directly are cut first and
                            // then fitted from the cut.
                            bool refit = PlainBodyEdges && !plain && bodyKind;
                            if (!plain)
                            {
                                double[] rOn = r, sOn = s;
                                try
                                {
                                    if (curve.GetClosestPointOn(r[0], r[1], r[2]) is double[] onR && onR.Length >= 3) rOn = onR;
                                    if (curve.GetClosestPointOn(s[0], s[1], s[2]) is double[] onS && onS.Length >= 3) sOn = onS;
                                }
                                catch { }
                                // Cuts between the vertices are tried in both orders, then between
                                // the vertices projected onto the curve. The first cut whose
                                // middle lies within 0.1 µm of the edge wins. This rejects a cut
                                // that spans the wrong part of the curve.
                                var tries = new[] { (r, s), (s, r), (rOn, sOn), (sOn, rOn) };
                                int hit = -1;
                                string offs = "";
                                for (int i = 0; i < tries.Length && hit < 0; i++)
                                {
                                    Curve cut = null;
                                    try { cut = Cut(tries[i].Item1, tries[i].Item2); } catch { }
                                    if (cut == null) { offs += " none"; continue; }
                                    cut.GetEndParams(out double t0, out double t1, out bool _, out bool _);
                                    var m = cut.Evaluate2((t0 + t1) / 2, 0) as double[];
                                    var onEdge = m == null ? null : edge.GetClosestPointOn(m[0], m[1], m[2]) as double[];
                                    double off = onEdge == null ? double.NaN : Dist(m, onEdge);
                                    offs += string.Format(" {0:0.###} µm", off * 1e6);
                                    if (off < 1e-7)
                                    {
                                        hit = i;
                                        var first = cut.Evaluate2(t0, 0) as double[];
                                        // Direction comes from whichever vertex lies nearer the
                                        // start of the accepted cut.
                                        if (first != null) along = Dist(first, r) <= Dist(first, s);
                                    }
                                }
                                if (hit < 0)
                                {
                                    double tol = 0;
                                    bool tolerant = edge.IsTolerant(ref tol);
                                    why = string.Format("an edge's curve could not be cut to the edge (curve kind {0}, ends {1:0.###} mm apart, {2}, the vertices {3:0.###} / {4:0.###} µm off the curve; its middle off the edge:{5})",
                                        curve.Identity(), Dist(r, s) * 1000, tolerant ? string.Format("tolerant {0:0.###} µm", tol * 1e6) : "not tolerant", Dist(r, rOn) * 1e6, Dist(s, sOn) * 1e6, offs);
                                    return false;
                                }
                                var head = tries[hit].Item1;
                                var tail = tries[hit].Item2;
                                // The curve is cut again on every call, so each caller gets its
                                // own trimmed curve.
                                e.Curve = () => Cut(head, tail);
                                if (refit)
                                {
                                    var cut = Cut(head, tail);
                                    (Vec3[], double[])? fit = null;
                                    if (cut != null)
                                    {
                                        cut.GetEndParams(out double t0, out double t1, out bool _, out bool _);
                                        fit = FitEdge(cut, t0, t1, edge);
                                    }
                                    if (fit.HasValue)
                                    {
                                        var points = fit.Value.Item1;
                                        var knots = fit.Value.Item2;
                                        e.Curve = () => Cubic(modeler, points, knots);
                                        _edgesFromCut++;
                                    }
                                    else _edgesKept++;
                                }
                            }
                        }
                        double edgeTolerance = 0;
                        // The body's own tolerance is kept only above 10 nm. A smaller value
                        // leaves Tol at -1 unless the face check below raises it.
                        if (edge.IsTolerant(ref edgeTolerance) && edgeTolerance > 1e-8) e.Tol = edgeTolerance;
                        if (!closed)
                        {
                            e.A = At(along ? r : s);
                            e.B = At(along ? s : r);
                        }
                        e.Along = along;
                        edgeAt[key] = e;
                        edges.Add(e);
                    }
                    // A second use of an edge takes the direction stored at its first use. Its
                    // sense in the loop is then reckoned against that same E.
                    along = e.Along;
                    e.Uses++;
                    try
                    {
                        double curveOff = 0;
                        var handed = e.Curve();
                        if (handed != null)
                        {
                            handed.GetEndParams(out double h0, out double h1, out bool _, out bool _);
                            // The curve is sampled at 33 points, both ends included. Samples that
                            // cannot be evaluated are skipped.
                            for (int step = 0; step <= 32; step++)
                            {
                                var p = handed.Evaluate2(h0 + (h1 - h0) * step / 32, 0) as double[];
                                if (p == null || p.Length < 3) continue;
                                // The distance is measured against both the picked surface and the
                                // surface between. The larger distance counts.
                                foreach (var sf in new[] { pf.Sw, surface })
                                {
                                    var q = sf.GetClosestPointOn(p[0], p[1], p[2]) as double[];
                                    if (q != null) curveOff = Math.Max(curveOff, Dist(p, q));
                                }
                            }
                        }
                        double endOff = 0;
                        foreach (var p in new[] { r, s })
                            foreach (var sf in new[] { pf.Sw, surface })
                            {
                                if (p == null) continue;
                                var q = sf.GetClosestPointOn(p[0], p[1], p[2]) as double[];
                                if (q != null) endOff = Math.Max(endOff, Dist(p, q));
                            }
                        double worst = Math.Max(curveOff, endOff);
                        // Tolerance is twice the worst distance from the faces plus 5 nm. For
                        // example, a worst distance of 10 nm gives 25 nm. A worst distance of 3 nm
                        // or less leaves the tolerance as it was.
                        if (worst > 3e-9) e.Tol = Math.Max(e.Tol, 2 * worst + 5e-9);
                        if (Dump)
                        {
                            double bodyTol = 0;
                            bool tolerant = edge.IsTolerant(ref bodyTol);
                            Log.Info("Relief", string.Format("skin dump: a body's edge, ends {0:0.###} mm apart, curve kind {1}: in the body {2}; ",
                                    r != null && s != null ? Dist(r, s) * 1000 : 0, curve.Identity(), tolerant ? string.Format("tolerant {0:0.#} nm", bodyTol * 1e9) : "not tolerant")
                                + string.Format("its curve {0:0.##} nm off the face's surface, its ends {1:0.##} nm; handed over with {2}",
                                    curveOff * 1e9, endOff * 1e9, e.Tol > 0 ? string.Format("{0:0.#} nm", e.Tol * 1e9) : "no tolerance"));
                        }
                        if (e.Tol > 0)
                        {
                            // Each end vertex keeps the largest tolerance of any edge that meets
                            // it.
                            if (e.A != null) e.A.Tol = Math.Max(e.A.Tol, e.Tol);
                            if (e.B != null) e.B.Tol = Math.Max(e.B.Tol, e.Tol);
                        }
                    }
                    catch (Exception ex)
                    {
                        why = "an edge could not be measured against its face (" + ex.Message + ")";
                        return false;
                    }
                    // The entry is +1 when the coedge runs the same way as E (from A to B) and -1
                    // otherwise.
                    bool withLoop = coEdge.GetSense() == (SenseWay == 0);
                    row.Add((e, withLoop == along ? 1 : -1));
                    if (Dump)
                    {
                        var given = e.Curve();
                        string told = "no curve";
                        if (given != null)
                        {
                            given.GetEndParams(out double g0, out double g1, out bool _, out bool _);
                            var gs = given.Evaluate2(g0, 0) as double[];
                            var ge = given.Evaluate2(g1, 0) as double[];
                            var gm = given.Evaluate2((g0 + g1) / 2, 0) as double[];
                            var onEdge = gm == null ? null : edge.GetClosestPointOn(gm[0], gm[1], gm[2]) as double[];
                            double off = onEdge == null ? double.NaN : Dist(gm, onEdge);
                            told = string.Format("the curve handed over: kind {0}, from {1} to {2}, its middle {3:0.###} µm off the edge", given.Identity(), P3(gs), P3(ge), off * 1e6);
                        }
                        Log.Info("Relief", string.Format("skin dump: a rim edge: curve kind {0}, parameters {1:0.####} … {2:0.####} ({3} … {4}), vertices {5} → {6}, ",
                                curve.Identity(), param.UMinValue, param.UMaxValue, P3(start), P3(end), P3(r), P3(s))
                            + string.Format("flag sense {0}, along its curve {1}, the coedge's sense {2} → in the loop {3}; {4}",
                                param.Sense, along, coEdge.GetSense(), withLoop == along ? "+" : "-", told));
                    }
                }
                found.Add(row.ToArray());
            }
            // The face's own loops go in front of any loops the skin already holds.
            skin.Loops.InsertRange(0, found);
            return true;
        }
    }
}
