/*
 * Builds a one-sided sheet body from pad geometry and a picked face by passing the whole topology
 * to SOLIDWORKS in one CreateBrepBody3 call. Vertices, edges and faces are numbered as entities in
 * the flat topo list, and their parent/child/sense links go into the parallel par, chi and sen
 * lists through the local functions at the end. Each face is handed over twice, as a front and as
 * a loop-reversed back. Entities on the rim exist once and are shared by both sides. The front
 * faces are then picked out of the returned body by their hand-over ids and copied into a new
 * sheet, whose faces can be tagged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    internal static partial class SkinBuilder
    {
        // Builds the skin from the pads and the picked face in one B-rep hand-over. Every face
        // goes in twice: once at the front, and once at the back with its loops reversed. The
        // front faces are then copied out as one sheet (faceCount = faces per side). Returns
        // null, with the reason in why, if the skin cannot be built.
        private static Body2 HandOver(Modeler modeler, Picked pf, int faceIndex, Face2 piece,
                                      List<PadGeo> pads, out int faceCount, ref double tLoops,
                                      ref double tObjects, ref double tImport, out string why)
        {
            // The out values are set first so that every early return leaves them defined.
            why = null;
            faceCount = 0;
            var sw = Stopwatch.StartNew();
            // Every curve and surface handed over is added to held, and the failure paths call
            // GC.KeepAlive on it, so the objects stay referenced at least until the modeler call
            // has returned.
            var held = _held;

            if (pf.Fresh != null) pf.Fresh();

            // debugging: narrow a case down to a range of pads
            if (DevMaxPads >= 0)
                pads = pads.Skip(DevPadsFrom).Take(DevMaxPads).ToList();

            var allV = new List<V>();
            var allE = new List<E>();
            var allF = new List<F>();
            // The tag is clamped: faceIndex 0 gives 1, and faceIndex 75 gives 61, so tags run from
            // 1 to 61.
            var between = new F { Surface = pf.Between, Role = "between", Tag = 1 + Math.Min(faceIndex, 60) };
            foreach (var p in pads) { allV.AddRange(p.Vertices); allE.AddRange(p.Edges); allF.AddRange(p.Faces); }
            // A pad's foot loop goes into the face it stands in only if that face is one of the
            // collected pad faces; otherwise it becomes a loop of the between face.
            foreach (var p in pads)
            {
                (p.StandsIn != null && allF.Contains(p.StandsIn) ? p.StandsIn : between).Loops.Add(p.Foot);
            }

            var veckek = new Dictionary<(long, long, long), V>();
            var eek = new Dictionary<string, E>();
            // OwnLoops must run before between joins allF and before the rim pass, which reads the
            // edge use counts held in eek.
            if (!OwnLoops(modeler, piece, pf, between, veckek, eek, allV, allE, out string edgeWhy))
            {
                why = "a face's edges: " + edgeWhy;
                return null;
            }
            allF.Add(between);
            // The between face is added after OwnLoops, so faceCount counts it; this number is
            // checked against the returned body twice below.
            faceCount = allF.Count;

            // on a boundary curve the edge exists once in SOLIDWORKS — once here too
            foreach (var e in eek.Values)
                e.Boundary = e.Uses < 2;
            foreach (var e in eek.Values.Where(e => e.Boundary))
            {
                // Both ends of a rim edge are marked so that the front and the back also share the
                // vertex.
                if (e.A != null) e.A.Boundary = true;
                if (e.B != null) e.B.Boundary = true;
            }
            tLoops += sw.Elapsed.TotalSeconds; sw.Restart();

            var topo = new List<int>();
            var par = new List<int>();
            var chi = new List<int>();
            var sen = new List<int>();
            var zaks = new List<Curve>();
            var tzaks = new List<double>();
            var pnkti = new List<double>();
            var surfs = new List<Surface>();
            var vertTol = new List<double>();
            // topo is still empty here, so the shell is always entity 0.
            int shLoop = AddEntity(swTopoEntity_e.swTopoShell);
            foreach (var v in allV)
            {
                // A rim vertex gets one entity and every other vertex gets two, with its point and
                // tolerance repeated. For example, 10 vertices with 4 on the rim give 16 vertex
                // entities.
                v.Front = AddEntity(swTopoEntity_e.swTopoVertex);
                pnkti.AddRange(v.P); vertTol.Add(v.Tol);
                if (v.Boundary) v.Back = v.Front;
                else
                {
                    v.Back = AddEntity(swTopoEntity_e.swTopoVertex);
                    pnkti.AddRange(v.P); vertTol.Add(v.Tol);
                }
            }

            bool neh = false;
            foreach (var e in allE)
            {
                // The curve is fetched again for the back copy, so each edge entity gets its own
                // Curve object.
                var kriva = e.Curve();
                if (kriva == null) { neh = true; break; }
                e.Front = AddEntity(swTopoEntity_e.swTopoEdge);
                zaks.Add(kriva); tzaks.Add(e.Tol);
                // Edges whose A is null are linked to no vertex. When A is set, B is linked as
                // well, with no null check.
                if (e.A != null) { Link(e.Front, e.A.Front, 0); Link(e.Front, e.B.Front, 0); }
                if (e.Boundary) e.Back = e.Front;
                else
                {
                    var kriva2 = e.Curve();
                    if (kriva2 == null) { neh = true; break; }
                    e.Back = AddEntity(swTopoEntity_e.swTopoEdge);
                    zaks.Add(kriva2); tzaks.Add(e.Tol);
                    if (e.A != null) { Link(e.Back, e.A.Back, 0); Link(e.Back, e.B.Back, 0); }
                }
            }
            // A missing curve stops the loop part-way; nothing built so far is handed over.
            if (neh) { why = "SOLIDWORKS made no curve for an edge"; return null; }

            // first all faces at the front, then all again at the back with their loops reversed
            var kategorije = new[] { false, true };
            var backIds = new HashSet<int>();
            var tagOf = new Dictionary<int, int>();
            Dictionary<int, string> kojiSuKojiJesu = null;
            // All front faces are numbered before any back face, so tagOf holds only front ids and
            // backIds holds only back ids.
            for (int ki = 0; ki < 2; ki++)
            {
                bool back = kategorije[ki];
                foreach (var f in allF)
                {
                    // The surface is fetched in each pass, so surfs lines up with the face
                    // entities in the order they were added.
                    var povrsina = f.Surface();
                    if (povrsina == null) { why = "SOLIDWORKS made no surface for a face"; return null; }
                    var plohica = AddEntity(swTopoEntity_e.swTopoFace);
                    surfs.Add(povrsina);
                    Link(shLoop, plohica, 0);
                    if (back) backIds.Add(plohica); else tagOf[plohica] = f.Tag;
                    if (Dump)
                    {
                        if (kojiSuKojiJesu == null) kojiSuKojiJesu = new Dictionary<int, string>();
                        kojiSuKojiJesu[plohica] = (back ? "back " : "front ") + f.Role + " loops " +
                            string.Join(" | ", f.Loops.Select(l => string.Join(",",
                                l.Select(x => (back ? x.Item1.Back : x.Item1.Front) + (x.Item2 * (back ? -1 : 1) > 0 ? "+" : "-")))));
                    }
                    // For the back, each loop's edges are taken in reverse order and their senses
                    // are negated. The loop (e1,+1),(e2,+1),(e3,-1) becomes
                    // (e3.Back,+1),(e2.Back,-1),(e1.Back,-1).
                    foreach (var kl in f.Loops)
                    {
                        var krug = AddEntity(swTopoEntity_e.swTopoLoop);
                        Link(plohica, krug, 0);
                        if (!back)
                            foreach (var (e, sm) in kl) Link(krug, e.Front, sm);
                        else
                            for (int i2 = kl.Length - 1; i2 >= 0; i2--)    // rear: traversed end to end
                                Link(krug, kl[i2].Item1.Back, -kl[i2].Item2);
                    }
                }
            }

            held.AddRange(zaks);
            held.AddRange(surfs);
            tObjects += sw.Elapsed.TotalSeconds; sw.Restart();
            Body2 body = null;
            try
            {
                body = modeler.CreateBrepBody3(2, topo.Count, topo.ToArray(), tzaks.ToArray(),
                    vertTol.ToArray(), pnkti.ToArray(), zaks.ToArray(),
                    new Surface[zaks.Count],
                    null, null, surfs.ToArray(), par.Count, par.ToArray(), chi.ToArray(), sen.ToArray(), 0) as Body2;
            }
            catch (Exception ex) { why = "the faces were not taken (" + ex.Message + ")"; GC.KeepAlive(held); return null; }
            if (body == null) { why = "the faces were not taken"; GC.KeepAlive(held); return null; }
            // A null face array from the body is treated as no faces.
            var faces = ((object[])body.GetFaces() ?? new object[0]).Cast<Face2>().ToList();
            if (Dump)
            {
                // These counts match what was handed over: rim entities once and all others twice.
                int vNaHangOver = allV.Sum(v => v.Boundary ? 1 : 2);
                int eNaHangOver = allE.Sum(e => e.Boundary ? 1 : 2);
                Log.Info("Relief", string.Format("skin dump: handed over {0} vertices, {1} edges ({2} on the rim), {3} faces; came back: type {4}, {5} vertices, {6} edges, {7} faces; {8}",
                    vNaHangOver, eNaHangOver, allE.Count(e => e.Boundary), 2 * allF.Count,
                    ((IBody2)body).GetType(), body.GetVertexCount(), body.GetEdgeCount(), faces.Count, Generator.FaultsAt(body)));
                try
                {
                    // the faulty faces: how far each edge's curve is from the surface it lies on,
                    // and how far apart the edge's ends are
                    var faultEntities = body.Check3;
                    // At most the first four faulty entities are described, and only those that
                    // are faces.
                    for (int i = 0; faultEntities != null && i < Math.Min(4, faultEntities.Count); i++)
                    {
                        if (!(faultEntities.get_Entity2(i) is Face2 face)) continue;
                        var surface = face.GetSurface() as Surface;
                        var opisi = new List<string>();

                        foreach (Edge edge in face.GetEdges() as object[] ?? new object[0])
                        {
                            var rp = edge.GetCurveParams3();
                            var curve = edge.GetCurve() as Curve;
                            double najdalje = 0;
                            // The curve is sampled at nine evenly spaced parameters from UMin to
                            // UMax, and the largest distance to the face's surface is kept. The
                            // ×1e9 factor logs it in nanometres, and the ×1000 factor logs the end
                            // distance in millimetres, with −1 when an end vertex is missing.
                            for (int k = 0; k <= 8; k++)
                            {
                                var tačka = curve.Evaluate2(rp.UMinValue + (rp.UMaxValue - rp.UMinValue) * k / 8.0, 0) as double[];
                                if (tačka == null) continue;
                                var najbliža = surface.GetClosestPointOn(tačka[0], tačka[1], tačka[2]) as double[];
                                if (najbliža != null) najdalje = Math.Max(najdalje, Dist(tačka, najbliža));
                            }
                            var p1 = (edge.GetStartVertex() as Vertex)?.GetPoint() as double[];
                            var p2 = (edge.GetEndVertex() as Vertex)?.GetPoint() as double[];
                            double dužina = p1 != null && p2 != null ? Dist(p1, p2) * 1000.0 : -1;
                            double tolerance = 0;
                            opisi.Add(string.Format("edge {0} (curve kind {1}, ends {2:0.###} mm apart, tolerant {3}): {4:0.##} nm off",
                                edge.GetID(), curve.Identity(), dužina, edge.IsTolerant(ref tolerance), najdalje * 1e9));
                        }
                        // The description is looked up by face id, so it is found only where the
                        // body kept its hand-over ids.
                        Log.Info("Relief", string.Format("skin dump: faulty face {0} ({1}), code {2}, surface kind {3}: {4}",
                            face.GetFaceId(), kojiSuKojiJesu != null && kojiSuKojiJesu.TryGetValue(face.GetFaceId(), out string oko) ? oko : "?",
                            faultEntities.get_ErrorCode(i), surface.Identity(), string.Join("; ", opisi)));
                    }
                }
                catch (Exception ex) { Log.Info("Relief", "skin dump: the faulty faces were not read: " + ex.Message); }
            }
            // the front faces are told apart from the back ones by the ids they were handed over under
            var saddleOf = faces.Where(IsFront).ToArray();
            if (saddleOf.Length != allF.Count)
            {
                why = string.Format("the faces came back as {0} of {1}", saddleOf.Length, allF.Count);
                GC.KeepAlive(held); return null;
            }

            // The description is taken now because body is replaced by the sheet on the next line.
            string cameFrom = Dump ? string.Format("type {0}, {1} faces, {2} edges, {3}", ((IBody2)body).GetType(), faces.Count, body.GetEdgeCount(), Generator.FaultsAt(body)) : null;
            body = modeler.CreateSheetFromFaces(saddleOf);
            // The copy must keep exactly one face per hand-over face; otherwise the skin is
            // rejected.
            if (body == null || body.GetFaceCount() != allF.Count) { why = string.Format("the front faces could not be copied as one sheet ({0} of {1} faces)", body?.GetFaceCount(), allF.Count); GC.KeepAlive(held); return null; }
            if (Dump)
            {
                Log.Info("Relief", string.Format("skin dump: the fronts as a sheet: {0} faces, {1} edges, {2} (the body they came from: {3})", body.GetFaceCount(), body.GetEdgeCount(), Generator.FaultsAt(body), cameFrom));
                DumpFaults(body, "the fronts as a sheet");
            }
            // the faces copied from the hand-over are tagged only if they all kept their
            // hand-over ids, each one distinct
            var bodyFaces = ((object[])body.GetFaces() ?? new object[0]).Cast<Face2>().ToList();
            // Tagging needs every face to map to a front id and no two faces to share an id;
            // otherwise tagOf could be missing keys or give duplicate tags.
            bool oznaciSeOne = TagFaces
                && bodyFaces.All(HasTag)
                && bodyFaces.Select(f => f.GetFaceId()).Distinct().Count() == bodyFaces.Count;
            // _tagsLostSaid is set here and never cleared in this method, so the notice is logged
            // once while the flag stays set.
            if (TagFaces && !oznaciSeOne && !_tagsLostSaid)
            {
                _tagsLostSaid = true;
                Log.Info("Relief", "skin: the sheet copied from the hand-over did not keep its faces' numbers — tagged later, face by face");
            }
            // Either every face gets its source face's Tag or every face gets 0.
            foreach (var f in bodyFaces) f.SetFaceId(oznaciSeOne ? tagOf[f.GetFaceId()] : 0);

            // tImport covers the time from the modeler call to here.
            tImport += sw.Elapsed.TotalSeconds;
            return body;

            // Returns the new entity's id, which is its position in topo; the other lists refer to
            // entities by this id.
            int AddEntity(swTopoEntity_e kind)
            {
                topo.Add((int)kind);
                return topo.Count - 1;
            }

            // Appends one link to each of the three lists, so they always stay the same length.
            void Link(int parent, int child, int sense)
            {
                par.Add(parent);
                chi.Add(child);
                sen.Add(sense);
            }

            bool IsFront(Face2 face) => !backIds.Contains(face.GetFaceId());

            bool HasTag(Face2 face) => tagOf.ContainsKey(face.GetFaceId());
        }

    }
}
