/*
 * Turns a planned skin into a solid body. Finish finds, for each picked face, its piece or pieces
 * on the target body and hands each piece's shapes over as a sheet. It then sews those sheets with
 * the body's other faces, trying a tight gap and then a looser one, and accepts the result only if
 * it is a single solid with the expected face count. For each sheet it records the picked face and
 * two points, so SewAgain can find the same piece on another body and sew the kept sheets again.
 * Both methods set the shared _held list for the length of the pass and clear it in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    internal static partial class SkinBuilder
    {
        private const int NoSewOption = 0;      // CreateBodiesFromSheets2: no options

        /// <summary>
        /// Returns null, with the reason in why, on any failure. When sameBody is set, each picked
        /// face is its own single piece on body. Otherwise pieces are matched by surface. faultsOf,
        /// or body when it is null, sets how many check faults the result may have.
        /// </summary>
        public static Built Finish(Modeler modeler, Planned plan, Body2 body, bool sameBody,
                                   Body2 faultsOf, bool check, out string why)
        {
            // For this pass, _held is the plan's own list. The finally block clears it, so it is
            // reset on every return, including each early null return and any exception.
            why = null; _held = plan.Held;
            try
            {
                // The stopwatch is restarted before sewing and again after it. The work done
                // before sewing is timed through onRead, onGeometry and onCall instead.
                var t0 = Stopwatch.StartNew();
                var result = new Built();
                if (body == null || body.GetType() != (int)swBodyType_e.swSolidBody)
                { why = "the body the skin goes onto is no solid"; return null; }
                double onRead = 0, onGeometry = 0, onCall = 0;
                // These counters are shared with the rest of the class and reported in Note, so
                // they are zeroed at the start of each build.
                _edgesKept = _edgesFromCut = _edgesPlain = _topsWhole = _topsShared = _topsCut = 0;
                var bands = new List<Body2>();
                var keep = new List<Face2>();           // on the given body: what the skin takes off it
                int handedOver = 0;
                foreach (var pk in plan.Picked)         // every picked face: its piece(s) on the body
                {
                    var p = pk.Value;
                    // Off the original body, one picked face can come back split into several
                    // faces. Each face that lies on the picked surface counts as a piece.
                    var piecesC = sameBody ? new List<Face2> { p.Face } : PiecesOf(body, p.Sw, p.Kind);
                    if (piecesC.Count == 0) { why = "a picked face was not found again on the body"; return null; }
                    var withIt = new List<PadGeo>[piecesC.Count];           // the shapes that belong on
                    for (int i = 0; i < piecesC.Count; i++) withIt[i] = new List<PadGeo>();
                    // A single piece takes every pad without any lookup. With several pieces, each
                    // pad goes to the piece that holds its first point, and one unplaced pad fails
                    // the whole build.
                    if (piecesC.Count == 1) withIt[0].AddRange(p.Pads);
                    else foreach (var pg in p.Pads)                         // each, on the piece it lies on
                        { int at = PieceAt(piecesC, pg.First, pg.Centre);
                          if (at < 0) { why = "a shape's place was not found again on the body"; return null; }
                          withIt[at].Add(pg); }
                    for (int at = 0; at < piecesC.Count; at++)
                    {
                        // A piece without pads is not added to keep, so it stays among the body's
                        // other faces and is sewn unchanged.
                        if (withIt[at].Count == 0) continue;
                        Body2 brim = HandOver(modeler, p, pk.Key, piecesC[at], withIt[at],
                                               out int handed, ref onRead, ref onGeometry, ref onCall, out string whyP);
                        if (brim == null) { why = whyP; return null; }
                        bands.Add(brim); keep.Add(piecesC[at]); handedOver += handed;
                        // Sheets, SheetFace and SheetAt stay parallel. Each sheet adds six
                        // numbers: its first pad's first point x, y, z and then its centre.
                        // SewAgain checks for exactly this layout.
                        result.Sheets.Add(brim); result.SheetFace.Add(pk.Key);
                        { var pg = withIt[at][0];                  // where the piece lies, to find it again on another body
                          result.SheetAt.AddRange(new[] { pg.First.X, pg.First.Y, pg.First.Z,
                              pg.Centre.X, pg.Centre.Y, pg.Centre.Z }); }
                    }
                }
                t0.Restart();
                // Every face of body not in keep comes back as sheet bodies. A null result is
                // treated as no other faces.
                var others = SolidSewing.OtherFacesAsPieces(modeler, body, keep);
                var all = (others ?? new Body2[0]).Concat(bands).ToArray();
                Body2 solid = null; string sewNote = null;
                // The gap is in metres, tried at 1 µm and then 10 µm. Copies are sewn on each try,
                // so the originals in all stay intact for the second try and for result.Sheets.
                foreach (double sewGap in new[] { 1e-6, 1e-5 })
                {
                    int sewError = 0;
                    var sewn = modeler.CreateBodiesFromSheets2(all.Select(b => (Body2)b.Copy2(false)).ToArray(),
                        NoSewOption,
                        sewGap, ref sewError) as object[];
                    var bodies = sewn == null ? new List<Body2>() : sewn.OfType<Body2>().ToList();
                    // Success needs exactly one body, and it must be solid. Otherwise sewNote
                    // keeps the counts from the latest try for the error message.
                    if (bodies.Count == 1 && bodies[0].GetType() == (int)swBodyType_e.swSolidBody)
                    { solid = bodies[0]; break; }
                    sewNote = string.Format("sewn at {0:0.#} µm: {1} bod(ies), {2} solid (error {3})",
                        sewGap * 1e6, bodies.Count,
                        bodies.Count(b => b.GetType() == (int)swBodyType_e.swSolidBody), sewError);
                }
                if (solid == null) { why = "the skin did not close with the body's other faces (" + sewNote + ")"; return null; }
                double sewSeconds = t0.Elapsed.TotalSeconds;
                t0.Restart();
                // Sewing must keep every face. For example, 40 other faces plus 3 handed over
                // means the solid needs exactly 43; a different count means faces were merged or
                // lost.
                int faceCount = (others != null ? others.Sum(b => b.GetFaceCount()) : 0) + handedOver;
                if (solid.GetFaceCount() != faceCount)
                { why = $"the sewn solid has {solid.GetFaceCount()} faces for the {faceCount} sewn"; return null; }
                if (TagFaces)
                {
                    // Spoken counts the sheets' faces that carry a positive face id. Tagged is
                    // false when there are none; otherwise it depends on TagsKept finding them on
                    // the solid.
                    int spoken = bands.Sum(b => ((object[])b.GetFaces() ?? new object[0]).Cast<Face2>().Count(f => f.GetFaceId() > 0));
                    result.Tagged = spoken > 0 && TagsKept(solid, spoken);
                }
                if (Dump) { DumpFaults(body, "the body as it came in"); double wasV = BodyWriter.Volume(body), got = BodyWriter.Volume(solid);
                    Log.Info("Relief", $"skin dump: the sewn solid: volume {wasV * 1e9:0.###} → {got * 1e9:0.###} mm³ "
                        + $"(+{(got - wasV) * 1e9:0.###}), {solid.GetFaceCount()} faces, body check: {Generator.FaultsAt(solid)}"); }
                if (check)
                {
                    int faults = solid.Check2();
                    // The solid is rejected only when it has more faults than the reference body.
                    // For example, a reference with 2 faults lets a solid with 2 through, but not
                    // one with 3.
                    if (faults > 0 && faults > (faultsOf ?? body).Check2())
                    { why = $"the body check finds {faults} fault(s): {Generator.FaultsAt(solid)}"; return null; }
                    result.Faults = faults; result.CheckSeconds = t0.Elapsed.TotalSeconds;
                }
                // This is taken whether or not the check ran, so the total also covers the dump
                // and tagging time after sewing.
                double checkSeconds = t0.Elapsed.TotalSeconds;
                result.Body = solid;
                // The plan's own timings plus this pass's accumulated ones. HandOver adds to
                // onRead, onGeometry and onCall through ref for every piece.
                double total = plan.PlanSeconds + plan.FaceSeconds + plan.GeometrySeconds + onRead + onCall + onGeometry
                    + sewSeconds + checkSeconds;
                // Math.Max(1, plan.Runs) keeps the control points per edge from dividing by zero.
                // Sizes are bytes divided by 1048576 to give MB.
                result.Note = $"as a skin: {plan.Made.Count} shape(s) on {plan.Picked.Count} face(s), {handedOver} faces handed over in {total:0.00} s "
                    + $"(outlines {plan.PlanSeconds:0.00}, the faces read {plan.FaceSeconds + onRead:0.00}, our geometry {plan.GeometrySeconds:0.00}, curve and surface objects {onGeometry:0.00}, "
                    + $"the call {onCall:0.00}, sewing {sewSeconds:0.00}, {(check ? $"the body check {checkSeconds:0.00}" : "no body check")}; "
                    + $"{plan.Runs} sides, {plan.Refined} refinement(s), {plan.EdgePoints / Math.Max(1, plan.Runs)} control points an edge)"
                    + (TopSurfaces != 0 ? $"; tops' surfaces (way {TopSurfaces}): {_topsCut} cut to their pad, {_topsShared} shared, {_topsWhole} whole" : "")
                    + (PlainBodyEdges ? $"; the body's edges defined by surfaces: {_edgesPlain} as plain curves of ours, {_edgesFromCut} more from a cut copy, {_edgesKept} as they are" : "")
                    + (SizeNote ? $"; the skin's sheets saved: {SavedBytes(bands) / 1048576.0:0.00} MB, the solid {SavedBytes(new[] { solid }) / 1048576.0:0.00} MB" : "")
                    + (plan.Rest.Count > 0 ? $"; {plan.Rest.Count} shape(s) not as a skin, built before it ({plan.RestWhy})" : "")
                    + (plan.ClosestGap < 1 ? $"; the closest two shapes {plan.ClosestGap:0.####} mm apart" : "");
                result.UserNote = $"straight walls: {plan.Made.Count} {(plan.Rest.Count > 0 ? "further " : "")}shape(s) in {total:0.0} s"
                    + (plan.Heights > 1 ? $"; {plan.Heights} heights" : "");
                return result;
            }
            finally
            {
                // _held is cleared first. KeepAlive then keeps the plan's list reachable up to
                // this point, and LetGo may release its curve and surface proxies.
                _held = null;
                GC.KeepAlive(plan.Held);
                LetGo(plan.Held);
                if (SizeNote) Log.Info("Relief", $"as a skin: {_letGo} curve and surface object(s) let go at the end");
            }
        }

        /// <summary>
        /// Releases COM curves and surfaces from the list, but only when LetGoAtEnd is set. _letGo
        /// is zeroed in every case, so the log reports 0 when nothing was released.
        /// </summary>
        private static void LetGo(List<object> held)
        {   // release the COM proxies of the curves and surfaces held for the build
            _letGo = 0;
            if (!LetGoAtEnd || held == null) return;
            // Compared by reference, so a proxy reached by several routes is released only once. A
            // second ReleaseComObject would lower its count again.
            var seen = new HashSet<object>(RefEquals.Instance);     // one object by several routes goes once
            var gone = new HashSet<object>(RefEquals.Instance);
            foreach (var obj in held)
            {
                if (obj == null || !seen.Add(obj)) continue;
                // Only Curve and Surface COM objects are released; faces and anything else stay in
                // the list. A failed release is ignored so the rest still go.
                try { if (Marshal.IsComObject(obj) && (obj is Curve || obj is Surface)) { Marshal.ReleaseComObject(obj); gone.Add(obj); } }
                catch (Exception) { }
            }
            _letGo = gone.Count;
            // Released proxies are removed so no later reader of the list touches a dead object.
            held.RemoveAll(o => o != null && gone.Contains(o));     // a released one is not to be used again
        }

        /// <summary>Sews kept sheets again with the other faces of a body: the faces the sheets
        /// replace are found again on that body, by their pieces when it is not the body they
        /// were built on. Returns null, with the reason in <paramref name="why"/>, when the parts
        /// are not found, the sewing does not close, or the face tags do not come back as built.</summary>
        public static Body2 SewAgain(Modeler modeler, IList<Face2> faces, Body2 body, bool sameBody,
                                     IList<Body2> sheets, IList<int> sheetFace, IList<double> sheetAt, bool builtTagged,
                                     out string why)
        {
            // This pass uses a new list rather than a plan's, so LetGo is never called on it. The
            // finally block keeps it alive until the method returns.
            why = null;
            // what the pass reads is held until it returns
            var held = _held = new List<object>();
            try
            {
            if (body == null || body.GetType() != (int)swBodyType_e.swSolidBody)
            { why = "the body is no solid"; return null; }
            // The three lists must line up. For example, 3 sheets need 3 face indices and 18
            // numbers in sheetAt.
            if (sheets.Count == 0 || sheetFace.Count != sheets.Count || sheetAt.Count != 6 * sheets.Count)
            { why = "the kept skin is not whole"; return null; }
            var keep = new List<Face2>();
            // Keyed by picked-face index, so several sheets from one face search the body only
            // once.
            var pieceForm = new Dictionary<int, List<Face2>>();      // the pieces found for each picked face, read once
            for (int i = 0; i < sheets.Count; i++)
            {
                int face = sheetFace[i];
                if (face < 0 || face >= faces.Count) { why = "a picked face is missing"; return null; }
                if (sameBody) keep.Add(faces[face]);
                else
                {
                    if (!pieceForm.TryGetValue(face, out var piecesC))
                    { var surf = Hold(faces[face].GetSurface() as Surface);
                      // The surface's own Identity is used as the kind, so pieces must be faces on
                      // the same kind of surface. A face without a surface gets an empty list and
                      // then fails below.
                      piecesC = surf == null ? new List<Face2>() : PiecesOf(body, surf, surf.Identity());
                      pieceForm[face] = piecesC; }
                    // A single piece needs no point test. Otherwise the sheet's six stored numbers
                    // give the first point and the centre for PieceAt.
                    int at = piecesC.Count == 1 ? 0
                        : PieceAt(piecesC, new Vec3(sheetAt[6 * i], sheetAt[6 * i + 1], sheetAt[6 * i + 2]),
                                  new Vec3(sheetAt[6 * i + 3], sheetAt[6 * i + 4], sheetAt[6 * i + 5]));
                    if (at < 0) { why = "a picked face was not found again on the body"; return null; }
                    keep.Add(piecesC[at]);
                }
            }
            var others = SolidSewing.OtherFacesAsPieces(modeler, body, keep);
            var all = (others ?? new Body2[0]).Concat(sheets).ToArray();
            Body2 solid = null; string sewNote = null;
            foreach (double sewGap in new[] { 1e-6, 1e-5 })
            {
                int sewError = 0;
                var sewn = modeler.CreateBodiesFromSheets2(all.Select(b => (Body2)b.Copy2(false)).ToArray(),
                    NoSewOption, sewGap, ref sewError) as object[];
                var bodies = sewn == null ? new List<Body2>() : sewn.OfType<Body2>().ToList();
                if (bodies.Count == 1 && bodies[0].GetType() == (int)swBodyType_e.swSolidBody)
                { solid = bodies[0]; break; }
                sewNote = $"sewn at {sewGap * 1e6:0.#} µm: {bodies.Count} bod(ies) (error {sewError})";
            }
            if (solid == null) { why = "the kept skin did not close with the body's other faces (" + sewNote + ")"; return null; }
            // Unlike Finish, the expected count adds up every face of every sheet, because no
            // count of handed-over faces is kept.
            int faceCount = all.Sum(b => b.GetFaceCount());
            if (solid.GetFaceCount() != faceCount)
            { why = $"the sewn solid has {solid.GetFaceCount()} faces for the {faceCount} sewn"; return null; }
            int spoken = sheets.Sum(s => ((object[])s.GetFaces() ?? new object[0]).Cast<Face2>().Count(f => f.GetFaceId() > 0));
            bool tagged = spoken > 0 && TagsKept(solid, spoken);
            // When the tags did not all survive, every remaining nonzero id is set to 0, so the
            // solid carries no partial tag set.
            if (!tagged) foreach (Face2 f in (object[])solid.GetFaces() ?? new object[0])    // tags not all kept:
                if (f.GetFaceId() != 0) f.SetFaceId(0);              // clear the ones left
            // Tag presence must match the original build in both directions. Any mismatch fails,
            // whichever side has the tags.
            if (tagged != builtTagged) { why = "the kept skin's face tags " + (tagged ? "are there, the build's were not" : "did not come back"); return null; }
            return solid;
            }
            finally { _held = null; GC.KeepAlive(held); }
        }

        /// <summary>The faces of the body that lie on the picked surface: faces of the same kind
        /// whose middle of the parameter range is on it.</summary>
        private static List<Face2> PiecesOf(Body2 body, Surface picked, int kind)
        {
            // A face counts when its surface is the same kind and its UV midpoint lies on the
            // picked surface. For example, bounds [0, 2, 0, 1] are evaluated at (1, 0.5). The test
            // is written as not greater than 1e-8, so a NaN distance also passes.
            var pieces = new List<Face2>();
            foreach (Face2 fc in body.GetFaces() as object[] ?? new object[0])
            {
                var surface = fc.GetSurface() as Surface;
                if (surface == null || surface.Identity() != kind) continue;
                var domain = fc.GetUVBounds() as double[];
                if (domain == null || domain.Length < 4) continue;
                var spot = surface.Evaluate((domain[0] + domain[1]) / 2, (domain[2] + domain[3]) / 2, 0, 0) as double[];
                if (spot == null || spot.Length < 3) continue;
                var onPicked = picked.GetClosestPointOn(spot[0], spot[1], spot[2]) as double[];
                if (onPicked != null && onPicked.Length >= 3 && !(Dist(spot, onPicked) > 1e-8))
                    pieces.Add(Hold(fc));
            }
            return pieces;
        }

        /// <summary>Which of the pieces a shape lies on: of those its first point lies on, the
        /// one closest to its centre; -1 when the first point lies on none of them.</summary>
        private static int PieceAt(List<Face2> pieces, Vec3 first, Vec3 centre)
        {
            // A piece qualifies only if the first point lies within 1e-7 of it. Among qualifying
            // pieces, the one nearest the centre wins. When the centre lookup fails, the distance
            // is taken as 1. The comparison is strict, so on a tie the earlier piece is kept.
            int best = -1; double bestD = double.MaxValue;
            for (int i = 0; i < pieces.Count; i++)
            {
                var atPoint = pieces[i].GetClosestPointOn(first.X, first.Y, first.Z) as double[];
                if (atPoint == null || atPoint.Length < 3) continue;
                if ((new Vec3(atPoint[0], atPoint[1], atPoint[2]) - first).Length > 1e-7) continue;
                var atCentre = pieces[i].GetClosestPointOn(centre.X, centre.Y, centre.Z) as double[];
                double d = atCentre != null && atCentre.Length >= 3
                    ? (new Vec3(atCentre[0], atCentre[1], atCentre[2]) - centre).Length : 1;
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }
    }
}
