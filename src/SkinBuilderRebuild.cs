/*
 * Finish turns a plan's picked faces into sheets: it finds each picked face again on the body,
 * splits the face's shapes among its pieces, and makes one sheet per piece that carries a shape.
 * It then adds a far sheet for each shape over two faces and sews all sheets with the body's other
 * faces into one solid, which it checks for face count, tags and body faults. Each sheet's face
 * index and six coordinates go into Built so that SewAgain can find the same pieces later and sew
 * the kept sheets again. Both methods set the static _held list for the length of their work and
 * clear it in finally.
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
        // ---------------------------------------------------------------- the build

        /// <summary> Hands every picked face's shapes over as sheets, adds a sheet for each shape over two
        /// faces, and sews them together with the body's other faces. null, with the reason in why, when the
        /// skin does not close into one solid or the body check finds more faults than before.</summary>
        public static Built Finish(Modeler modeler, Planned plan, Body2 body, bool sameBody,
            Body2 faultsOf, bool check, out string why)
        {
            // why stays null only when a solid is returned; every early null return sets it first.
            why = null;
            // Pointing _held at the plan's list lets objects held during this build join the
            // plan's; the finally block clears it and passes the list to LetGo.
            _held = plan.Held;
            try
            {
                var swWatch = Stopwatch.StartNew();
                var built = new Built();
                if (body == null || body.GetType() != (int)swBodyType_e.swSolidBody)
                {
                    why = "the body the skin goes onto is no solid"; return null;
                }
                double tRead = 0, tSurf = 0, tCall = 0;
                // These counters are static and only reported in Note, so each run must zero them
                // or they would add up across builds.
                _edgesKept = _edgesFromCut = _edgesPlain = _topsWhole = _topsShared = _topsCut = 0;
                _vertexReach = 0; _vertexFar = 0;

                // sheets and pickedFaces grow together for face sheets; far sheets go only into
                // sheets, so pickedFaces lists exactly the faces the sewing must leave out.
                var sheets = new List<Body2>();               // the sheets, body by body in picked order
                var pickedFaces = new List<Face2>();          // each body's picked faces, as they are now
                int sewn = 0;

                // Both flags must be true by the check at 94 or Finish returns null; clearing them
                // here stops an earlier run's marks from counting.
                foreach (var primary in plan.Across) { primary.DoneA = primary.DoneB = false; }
                foreach (var pick in plan.Picked)
                {
                    var p = pick.Value;
                    List<Face2> pices;
                    // On another body the picked surface may be split into several faces, so every
                    // piece lying on it is found; on the same body the picked face is used as it
                    // stands.
                    if (!sameBody) pices = PiecesOf(body, p.Sw, p.Kind);
                    else
                    {
                        pices = new List<Face2> { p.Face };
                    }
                    if (pices.Count == 0)
                    { why = "a picked face was not found again on the body"; return null; }

                    var wpads = new List<List<PadGeo>>();
                    for (int k = 0; k < pices.Count; k++) wpads.Add(new List<PadGeo>());
                    // the place of each shape over two faces whose second face is this one, by piece
                    var place2 = new Dictionary<int, Vec3>();
                    foreach (var notch in p.Notches)
                    {
                        // Notches whose Item2 is true are skipped; only the others give a place on
                        // this face, their second face.
                        if (notch.Item2) continue;
                        var ap = notch.Item1;
                        // The place serves as both first point and centre, so any piece within
                        // 1e-7 of it scores a gap of about zero, and on a tie the lowest index
                        // wins.
                        int kk = pices.Count == 1 ? 0 : PieceAt(pices, ap.OnB, ap.OnB);
                        if (kk < 0)
                        { why = "a shape's place on its second face was not found again on the body"; return null; }
                        // Only the first place per piece is kept, since one point is enough to
                        // recognise the piece later.
                        if (!place2.ContainsKey(kk)) place2[kk] = ap.OnB;
                    }
                    // With a single piece every pad belongs to it, so no lookup is needed.
                    if (pices.Count == 1) wpads[0].AddRange(p.Pads);
                    else foreach (var q in p.Pads)
                    {
                        int k = PieceAt(pices, q.First, q.Centre);
                        if (k < 0) { why = "a shape's place was not found again on the body"; return null; }
                        wpads[k].Add(q);
                    }

                    for (int k = 0; k < pices.Count; k++)
                    {
                        // A piece with neither pads nor a second-face place gets no sheet and is
                        // not added to pickedFaces, so it is sewn back as one of the body's own
                        // faces.
                        if (wpads[k].Count == 0 && !place2.ContainsKey(k)) continue;
                        Body2 sheet = HandOver(modeler, p, pick.Key, pices[k], wpads[k],
                            out int made, ref tRead, ref tSurf, ref tCall, out string deny);
                        if (sheet == null) { why = deny; return null; }
                        sheets.Add(sheet); pickedFaces.Add(pices[k]); sewn += made;
                        built.Sheets.Add(sheet); built.SheetFace.Add(pick.Key);
                        // the first point and the centre of the piece's first shape tell the piece again
                        Vec3 first = wpads[k].Count > 0 ? wpads[k][0].First : place2[k];
                        Vec3 centre = wpads[k].Count > 0 ? wpads[k][0].Centre : place2[k];
                        // Six numbers per sheet, first point then centre, in the order SewAgain
                        // reads them back at 317.
                        built.SheetAt.AddRange(new[] { first.X, first.Y, first.Z, centre.X, centre.Y, centre.Z });
                    }
                }

                // a shape picked over two faces: the far side gets a sheet of its own
                foreach (var primary in plan.Across)
                {
                    // The message names the face whose edge was missed: with DoneA set, the second
                    // face failed; otherwise the first did.
                    if (!primary.DoneA || !primary.DoneB)
                    {
                        why = "a shape over two faces: the edge between them was not found again on "
                            + (primary.DoneA ? "its second face" : "its face");
                        return null;
                    }

                    var swA = Stopwatch.StartNew();
                    plan.Picked[primary.FaceB].Fresh?.Invoke();

                    Body2 sheetB = HandOverLone(modeler, primary.FarB,
                        primary.FarBEdges, primary.FarBVertices, out string why2);
                    // The callback and the far sheet's making are both timed into tCall.
                    tCall += swA.Elapsed.TotalSeconds;
                    if (sheetB == null) { why = why2; return null; }
                    sheets.Add(sheetB); sewn++;
                    // Face index -1 with six zeros marks a far sheet; SewAgain skips -1, so the
                    // zeros are never read.
                    built.Sheets.Add(sheetB); built.SheetFace.Add(-1);
                    built.SheetAt.AddRange(new[] { 0d, 0, 0, 0, 0, 0 });
                }
                built.Across = plan.Across.Count;

                // sewing and the body check
                swWatch.Restart();
                // The faces not picked come back as bodies; null counts as none.
                var joined = SolidSewing.OtherFacesAsPieces(modeler, body, pickedFaces);
                var pieces = (joined ?? new Body2[0]).Concat(sheets).ToArray();
                Body2 solid = null;
                string swDeny = null;
                // Sewing is tried at 1e-6, then at 1e-5; the note multiplies by 1e6, so these read
                // as 1 and 10 µm. Copies are sewn, so the originals stay whole for the second try
                // and for the kept skin in built.Sheets.
                foreach (double swTol in new[] { 1e-6, 1e-5 })
                {
                    int swErr = 0;
                    var res = modeler.CreateBodiesFromSheets2(
                        pieces.Select(b => (Body2)b.Copy2(false)).ToArray(),
                        (int)swSheetSewingOption_e.swSewToSolid, swTol, ref swErr) as object[];
                    var got = res?.OfType<Body2>().ToList() ?? new List<Body2>();
                    // Success is exactly one solid body; anything else overwrites swDeny, so the
                    // message reports the last try.
                    if (got.Count == 1 && got[0].GetType() == (int)swBodyType_e.swSolidBody) { solid = got[0]; break; }
                    swDeny = string.Format("sewn at {0:0.#} µm: {1} bod(ies), {2} solid (error {3})",
                        swTol * 1e6, got.Count, got.Count(b => b.GetType() == (int)swBodyType_e.swSolidBody), swErr);
                }
                if (solid == null)
                { why = "the skin did not close with the body's other faces (" + swDeny + ")"; return null; }
                double tSew = swWatch.Elapsed.TotalSeconds;
                swWatch.Restart();
                // Sewing must neither merge nor split faces: joined bodies with 5 and 3 faces plus
                // 4 faces handed over must give a solid with exactly 12.
                int joinedFaces = (joined == null ? 0 : joined.Sum(b => b.GetFaceCount())) + sewn;
                if (solid.GetFaceCount() != joinedFaces)
                {
                    why = string.Format("the sewn solid has {0} faces for the {1} sewn", solid.GetFaceCount(), joinedFaces);
                    return null;
                }

                // whether the skin's tagged faces kept their tags in the sewn solid
                if (TagFaces)
                {
                    // Counts sheet faces carrying a tag above zero; with none, Tagged stays false
                    // without calling TagsKept.
                    int keptFaces = sheets.Sum(b =>
                        ((object[])b.GetFaces() ?? new object[0]).Cast<Face2>().Count(f => f.GetFaceId() > 0));
                    built.Tagged = keptFaces > 0 && TagsKept(solid, keptFaces);
                }

                if (Dump)
                {
                    DumpFaults(body, "the body as it came in");
                    // The factor 1e9 turns the cubic metres from BodyWriter.Volume into mm³.
                    double vOrg = BodyWriter.Volume(body), vNew = BodyWriter.Volume(solid);
                    Log.Info("Relief", string.Format("skin dump: the sewn solid: volume {0:0.###} → {1:0.###} mm³ (+{2:0.###}), {3} faces, body check: {4}",
                        vOrg * 1e9, vNew * 1e9, (vNew - vOrg) * 1e9, solid.GetFaceCount(), Generator.FaultsAt(solid)));
                }

                // the check: no more faults than the body as it came in
                if (check)
                {
                    int faults = solid.Check2();
                    // A solid with faults still passes when it has no more than the reference
                    // body, which is faultsOf when given, else body: 2 faults against 2 passes, 3
                    // against 2 fails; zero faults never checks the reference.
                    if (faults > 0 && faults > (faultsOf ?? body).Check2())
                    {
                        why = string.Format("the body check finds {0} fault(s): {1}", faults, Generator.FaultsAt(solid));
                        return null;
                    }
                    built.Faults = faults; built.CheckSeconds = swWatch.Elapsed.TotalSeconds;
                }
                // The watch ran since 134, so tChk also covers the tag check and the dump, and is
                // counted even when check is off.
                double tChk = swWatch.Elapsed.TotalSeconds;

                built.Body = solid;
                LastAcross = plan.Across.Count;
                // The total joins the plan's own times with this run's, so the note times the
                // whole job.
                double swTotal = plan.PlanSeconds + plan.FaceSeconds + plan.GeometrySeconds
                    + tRead + tSurf + tCall + tSew + tChk;
                built.Note = string.Format("as a skin: {0} shape(s) on {1} face(s){2}, {3} faces handed over in {4:0.00} s ",
                    plan.Made.Count, plan.Picked.Count,
                    plan.Across.Count > 0 ? string.Format(", {0} of them over two faces", plan.Across.Count) : "",
                    sewn, swTotal)
                    + string.Format("(outlines {0:0.00}, the faces read {1:0.00}, our geometry {2:0.00}, curve and surface objects {3:0.00}, ",
                        plan.PlanSeconds, plan.FaceSeconds + tRead, plan.GeometrySeconds, tSurf)
                    + string.Format("the call {0:0.00}, sewing {1:0.00}, {2}; {3} sides, {4} refinement(s), ",
                        tCall, tSew, check ? string.Format("the body check {0:0.00}", tChk) : "no body check",
                        plan.Runs, plan.Refined)
                    + string.Format("{0} control points an edge)", plan.EdgePoints / Math.Max(1, plan.Runs))
                    + (TopSurfaces != 0 ? string.Format("; tops' surfaces (way {0}): {1} cut to their pad, {2} shared, {3} whole",
                        TopSurfaces, _topsCut, _topsShared, _topsWhole) : "")
                    + (PlainBodyEdges ? string.Format("; the body's edges defined by surfaces: {0} as plain curves of ours, {1} more from a cut copy, {2} as they are",
                        _edgesPlain, _edgesFromCut, _edgesKept) : "")
                    + (_vertexReach > 0 ? string.Format("; {0} vertex tolerance(s) widened to reach their edge's curve (the farthest {1:0.##} µm off)",
                        _vertexReach, _vertexFar * 1e6) : "")
                    + (SizeNote ? string.Format("; the skin's sheets saved: {0:0.00} MB, the solid {1:0.00} MB",
                        SavedBytes(sheets) / 1048576.0, SavedBytes(new[] { solid }) / 1048576.0) : "")
                    + (plan.Rest.Count > 0
                        ? string.Format("; {0} shape(s) not as a skin, built before it ({1})", plan.Rest.Count, plan.RestWhy)
                        : "")
                    + (plan.ClosestGap < 1.0 ? string.Format("; the closest two shapes {0:0.####} mm apart", plan.ClosestGap) : "");

                // the part the user keeps, in their words
                int straight = plan.Made.Count - plan.Followed;
                // "further " is written once, on the straight part when there is one, else on the
                // followed part.
                string rest = plan.Rest.Count > 0 ? "further " : "";
                built.UserNote =
                    (straight > 0 ? string.Format("straight walls: {0} {1}shape(s)", straight, rest) : "")
                    + (straight > 0 && plan.Followed > 0 ? ", " : "")
                    + (plan.Followed > 0 ? string.Format("walls that follow the surface: {0} {1}shape(s)",
                        plan.Followed, straight > 0 ? "" : rest) : "")
                    + string.Format(" in {0:0.0} s", swTotal)
                    + (plan.Heights > 1 ? string.Format("; {0} heights", plan.Heights) : "");
                return built;
            }
            finally
            {
                // The finally block runs on every return, null ones too; _held is cleared first so
                // nothing more joins the list, and KeepAlive keeps the list reachable until LetGo
                // runs.
                _held = null;
                GC.KeepAlive(plan.Held);
                LetGo(plan.Held);
                if (SizeNote)
                    Log.Info("Relief", string.Format("as a skin: {0} curve and surface object(s) let go at the end", _letGo));
            }
        }

        /// <summary> When LetGoAtEnd is on, releases the held COM curves and surfaces, each once, and drops
        /// them from the list; _letGo counts them. </summary>
        private static void LetGo(List<object> held)
        {
            // _letGo is zeroed before the early return, so the log at 216 shows 0 when LetGoAtEnd
            // is off.
            _letGo = 0;
            if (!LetGoAtEnd || held == null) return;
            // Both sets compare by reference through RefEquals, so the same wrapper listed twice
            // is released only once.
            var once = new HashSet<object>(RefEquals.Instance);
            var gone = new HashSet<object>(RefEquals.Instance);
            foreach (object o in held)
            {
                if (o == null || !once.Add(o)) continue;
                try
                {
                    if (!System.Runtime.InteropServices.Marshal.IsComObject(o)) continue;
                    // Only COM curves and surfaces are released; faces and other held objects stay
                    // in the list.
                    if (!(o is Curve) && !(o is Surface)) continue;
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(o);
                    gone.Add(o);
                }
                catch (Exception) { }
            }
            _letGo = gone.Count;
            // Released wrappers leave the list so that nothing later reaches them through it.
            held.RemoveAll(o => o != null && gone.Contains(o));
        }

        /// <summary> The faces of the body whose surface is of the picked kind and whose UV middle lies on
        /// the picked surface. </summary>
        private static List<Face2> PiecesOf(Body2 body, Surface picked, int kind)
        {
            var pices = new List<Face2>();
            // A face counts as a piece when its surface has the picked kind and the point at the
            // middle of its UV bounds lies within 1e-8 of the picked surface.
            foreach (Face2 face in body.GetFaces() as object[] ?? new object[0])
            {
                var s = face.GetSurface() as Surface;
                if (s == null || s.Identity() != kind) continue;
                var uvb = face.GetUVBounds() as double[];
                if (uvb == null || uvb.Length < 4) continue;
                var pp = s.Evaluate((uvb[0] + uvb[1]) / 2, (uvb[2] + uvb[3]) / 2, 0, 0) as double[];
                if (pp == null || pp.Length < 3) continue;
                var back = picked.GetClosestPointOn(pp[0], pp[1], pp[2]) as double[];
                if (back == null || back.Length < 3 || Dist(pp, back) > 1e-8) continue;
                // Each found face goes through Hold before it is returned.
                pices.Add(Hold(face));
            }
            return pices;
        }

        /// <summary>The piece the first point lies on whose closest point to the centre is nearest; -1 when
        /// the first point lies on none.</summary>
        private static int PieceAt(List<Face2> pieces, Vec3 first, Vec3 centre)
        {
            // best stays -1 when no piece holds the first point, which callers turn into an error.
            int best = -1; double bestGap = double.MaxValue;
            for (int k = 0; k < pieces.Count; k++)
            {
                var f = pieces[k];
                var pt = f.GetClosestPointOn(first.X, first.Y, first.Z) as double[];
                if (pt == null || pt.Length < 3) continue;
                // The first point must lie within 1e-7 of the piece, else the piece is out of the
                // running.
                if ((new Vec3(pt[0], pt[1], pt[2]) - first).Length > 1e-7) continue;
                var cp = f.GetClosestPointOn(centre.X, centre.Y, centre.Z) as double[];
                // When no closest point to the centre comes back, the gap is taken as 1.0, so such
                // a piece wins only over none.
                double gap = cp != null && cp.Length >= 3
                    ? (new Vec3(cp[0], cp[1], cp[2]) - centre).Length : 1.0;
                // Strict less-than keeps the earlier piece on equal gaps.
                if (gap < bestGap) { bestGap = gap; best = k; }
            }
            return best;
        }

        /// <summary>Sews a kept skin's sheets onto the body again with its other faces. Returns the sewn
        /// solid, or null with the reason in why when it does not close or its face tags differ from the
        /// build's.</summary>
        public static Body2 SewAgain(Modeler modeler, IList<Face2> faces, Body2 body, bool sameBody,
            IList<Body2> sheets, IList<int> sheetFace, IList<double> sheetAt, bool builtTagged, out string why)
        {
            why = null;
            // the COM objects returned to this thread, held until its work ends
            var held = _held = new List<object>();
            try
            {
            if (body == null || body.GetType() != (int)swBodyType_e.swSolidBody)
            { why = "the body is no solid"; return null; }
            // Each sheet needs one face index and six coordinates: 3 sheets need 3 indices and 18
            // numbers.
            if (sheets.Count == 0 || sheetFace.Count != sheets.Count || sheetAt.Count != 6 * sheets.Count)
            { why = "the kept skin is not whole"; return null; }

            // the picked faces again: as they are on the same body, else the piece each sheet came off
            var pickedFaces = new List<Face2>();
            // Keyed by picked-face index, so sheets cut from the same face search the body only
            // once.
            var spices = new Dictionary<int, List<Face2>>();           // a body's pieces, built once
            for (int k = 0; k < sheets.Count; k++)
            {
                int from = sheetFace[k];
                // Only -1 is let through; any other index out of range stops the sew.
                if (from == -1) continue;                // a skin's far sheet came off of no picked face
                if (from < 0 || from >= faces.Count) { why = "a picked face is missing"; return null; }
                if (sameBody) pickedFaces.Add(faces[from]);
                else
                {
                    if (!spices.TryGetValue(from,
                            out var pices))          // a surface's pieces come from the body once
                    {
                        var fs = Hold(faces[from].GetSurface() as Surface);
                        // A face with no surface gives an empty list, so PieceAt returns -1 and
                        // the sew stops at 320.
                        spices[from] = pices = fs == null ? new List<Face2>()
                            : PiecesOf(body, fs, fs.Identity());
                    }
                    // The six numbers stored by Finish at 87 are read back in the same order to
                    // pick the sheet's piece.
                    int k0 = pices.Count == 1 ? 0
                        : PieceAt(pices, new Vec3(sheetAt[6 * k], sheetAt[6 * k + 1], sheetAt[6 * k + 2]),
                            new Vec3(sheetAt[6 * k + 3], sheetAt[6 * k + 4], sheetAt[6 * k + 5]));
                    if (k0 < 0) { why = "a picked face was not found again on the body"; return null; }
                    pickedFaces.Add(pices[k0]);
                }
            }

            // the body's other faces closed with the sheets: the same call and order as Finish's
            var pieces = (SolidSewing.OtherFacesAsPieces(modeler, body, pickedFaces) ?? new Body2[0]).Concat(sheets).ToArray();
            Body2 solid = null;
            string swDeny = null;
            // Same two tries as Finish, again on copies, so the kept sheets stay unchanged for a
            // later sew.
            foreach (double swTol in new[] { 1e-6, 1e-5 })
            {
                int swErr = 0;
                var res = modeler.CreateBodiesFromSheets2(
                    pieces.Select(b => (Body2)b.Copy2(false)).ToArray(),
                    (int)swSheetSewingOption_e.swSewToSolid, swTol, ref swErr) as object[];
                var got = res?.OfType<Body2>().ToList() ?? new List<Body2>();
                if (got.Count == 1 && got[0].GetType() == (int)swBodyType_e.swSolidBody) { solid = got[0]; break; }
                swDeny = string.Format("sewn at {0:0.#} µm: {1} bod(ies) (error {2})",
                    swTol * 1e6, got.Count, swErr);
            }
            if (solid == null)
            { why = "the kept skin did not close with the body's other faces (" + swDeny + ")"; return null; }
            // Here the expected count sums the faces of all pieces, sheets included, while Finish
            // added the count of faces handed over.
            int joinedFaces = pieces.Sum(b => b.GetFaceCount());
            if (solid.GetFaceCount() != joinedFaces)
            { why = string.Format("the sewn solid has {0} faces for the {1} sewn", solid.GetFaceCount(), joinedFaces); return null; }

            // the sheets' tagged faces, read back in the solid; untagged when they did not come back
            int sheetFaces = sheets.Sum(b =>
                ((object[])b.GetFaces() ?? new object[0]).Cast<Face2>().Count(f => f.GetFaceId() > 0));
            // Tagged only when some sheet face carries a tag and TagsKept confirms them on the
            // solid.
            bool tagged = sheetFaces > 0 && TagsKept(solid, sheetFaces);
            if (!tagged)
                foreach (Face2 f in (object[])solid.GetFaces() ?? new object[0])
                    if (f.GetFaceId() != 0) f.SetFaceId(0);
            // A mismatch either way rejects the solid, so a sew that gains tags fails just as one
            // that loses them.
            if (tagged != builtTagged)
            { why = "the kept skin's face tags " + (tagged
                ? "are there, the build's were not" : "did not come back"); return null; }
            return solid;
            }
            finally
            {
                _held = null;
                GC.KeepAlive(held);
                LetGo(held);
            }
        }
    }
}
