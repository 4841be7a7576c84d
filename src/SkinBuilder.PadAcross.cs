/*
 * PadAcross checks that a stand can span two faces and splits its outline into runs. It then tries
 * each candidate shared edge in turn: the outline is cut where it crosses the edge, the edge is
 * carried to the top / floor by offsetting it from the first face, and the outline is cut again
 * there; the first candidate that passes both cuts is used. From those cut pieces it builds edges
 * at the base and far levels, a common edge between the two top / floor halves, and one ruled wall
 * per run. It returns a PadGeo whose Across record says which edges and vertices border the second
 * face. HandOverLone builds one such face (for example Across.FarB) as a two-sided shell, reading
 * the Tol values set here, and copies its front side out as a sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    internal static partial class SkinBuilder
    {
        /// <summary>Lays out a shaped stand over TWO faces: its outline becomes an edge on each of the
        /// picked faces, its walls are ruled away from them, and a top / floor goes over it in two halves
        /// that share one edge. Returns null with the reason where it cannot.</summary>
        private static PadGeo PadAcross(Modeler modeler, Picked pfA, Picked pfB, int faceA, int faceB, Stand p, double height, bool emboss, IList<SharedFit> candidates, out string why)
        {
            // Stays null on success; every refusal below sets it and returns null.
            why = null;
            // Only plain straight walls are handled across two faces, so following or tangent
            // walls are refused at once.
            if (p.Follow || p.Tan > 0d)
            {
                why = "it lies on more than one face (and its walls are not plain straight ones)";
                return null;
            }
            // Both nets are needed, because the carried edge is projected onto pfA.Ns and the gaps
            // are measured against the offsets of both nets.
            if (pfA.Ns == null || pfB.Ns == null)
            {
                why = "it lies on more than one face (a face without a net of ours)";
                return null;
            }

            var geo = new PadGeo { First = p.First, Centre = p.O };
            Vec3 n = p.N, ex = p.X, ey = n.Cross(ex);
            // This is a signed offset distance: positive for emboss and negative for deboss. Each
            // use multiplies it by the net's NsSide, so the direction follows that net's own
            // orientation.
            double far = emboss ? height : -height;

            // The stand's outline, one run at a time — closed as a pair of halves, open side by side.
            var runs = new List<(Vec3[] Cp, double[] Ku, Vec3[] Ep)>();
            if (p.Closed)
            {
                // A cubic needs at least four control points, both before the split at 0.5 and in
                // each of the two halves after it.
                if (p.Sides[0].P.Length < 4)
                { why = "its outline has too few points"; return null; }
                SkinMath.SplitCurve(p.Sides[0].P, 0.5, out var t1, out var k1, out var t2, out var k2);
                if (t1.Length < 4 || t2.Length < 4)
                { why = "its outline has too few points"; return null; }
                runs.Add((t1, k1, null));
                runs.Add((t2, k2, null));
            }
            else
                foreach (var s in p.Sides)
                {
                    var W = s.P;
                    Vec3 s0 = W[0], s1 = W[W.Length - 1];
                    bool span = s.Rising || W.Length <= 2;
                    // A side marked so, or with no more than its two ends, is ruled straight between them.
                    int pts = Math.Max(8, (int)Math.Ceiling((s1 - s0).Length / StepLen)) + 1;
                    SkinMath.AsCubic(span ? new[] { s0, s1 } : W, pts, out var co, out var ku);
                    // Ep keeps only the two ends of a straight run, so that its wall can later be
                    // made as a flat span; it is null for curved runs.
                    runs.Add((co, ku, span ? new[] { s0, s1 } : null));
                }
            // There is one wall and one standing edge per run.
            int m = runs.Count;
            var rs = runs.Select(x => (x.Cp, x.Ku)).ToList();

            // Returns the index of the first piece that ends at a crossing; SecondTo returns the
            // last such piece. The vertex at index + 1 is the end of that piece, as it is used
            // below.
            int FirstTo(List<SkinCross.Part> parts) => parts.FindIndex(x => x.ToCrossing);
            int SecondTo(List<SkinCross.Part> parts) => parts.FindLastIndex(x => x.ToCrossing);
            // Walks forward cyclically from the piece on the given side that starts at a crossing.
            // It collects pieces while they stay on that side and stops after one that ends at a
            // crossing. The walk is capped at parts.Count, and the result is empty when no piece
            // starts at a crossing.
            List<int> Chain(List<SkinCross.Part> parts, bool onFirst)
            {
                var chain = new List<int>();
                int start = parts.FindIndex(x => x.OnFirst == onFirst && x.FromCrossing);
                if (start < 0) return chain;
                int at = start;
                for (int t = 0; t < parts.Count; t++)
                {
                    if (parts[at].OnFirst != onFirst) break;
                    chain.Add(at);
                    if (parts[at].ToCrossing) break;
                    at = (at + 1) % parts.Count;
                }
                return chain;
            }

            // For each edge read between the two faces, the stand's outline is cut where it crosses it;
            // the edge is then carried to the top / floor, offset from the first face, and cut there too.
            // The first edge for which both work is taken.
            SharedFit fit = null;
            List<SkinCross.Part> PF = null, PFB = null;
            SkinCross.Crossing[] PFv = null, PFBv = null;
            Vec3[] overC = null;
            double[] overK = null;
            string lastWhy = "no edge between its two faces was read";
            bool any = false;
            foreach (var c in candidates)
            {
                // Cuts the runs against the candidate edge over parameters 0 to 1; fv holds the
                // crossings, and each S is a parameter along the edge.
                var parts = SkinCross.Parts(rs, p.O, n, ex, c.At, 0d, 1d, p.O, 5e-5, out var fv, out var errs, p.First);
                if (parts == null)
                { if (!any || fv == null || fv.Length != 0) lastWhy = errs; any |= (fv != null && fv.Length != 0); continue; }
                any = true;
                // Takes the first two crossings, ordered along the edge.
                double u1 = Math.Min(fv[0].S, fv[1].S), u2 = Math.Max(fv[0].S, fv[1].S);
                // A crossing within 1e-4 of either end of the edge is refused.
                if ((c.At(u1) - c.At(0d)).Length < 1e-4 || (c.At(u2) - c.At(1d)).Length < 1e-4)
                { lastWhy = "it crosses the edge between its faces at the edge's end"; continue; }
                // The carried stretch is widened on each side by half the crossing span, and by at
                // least 0.02, then clamped to 0–1; for example, u1 = 0.4 and u2 = 0.6 give pad
                // 0.1, so the stretch runs from 0.3 to 0.7.
                double pad = Math.Max(0.5 * (u2 - u1), 0.02), sLo = Math.Max(0d, u1 - pad), sHi = Math.Min(1d, u2 + pad);
                var ov = new Vec3[65];
                for (int t = 0; t < 65; t++) ov[t] = c.At(sLo + (sHi - sLo) * t / 64d);
                // The 65 even samples are projected onto the first face's net and each one is
                // offset along its normal by far.
                var farA = pfA.Ns.ProjectRun(ov);
                var net = new double[65 * 3];
                for (int t = 0; t < 65; t++)
                {
                    Vec3 v = SkinMath.Offset(pfA.Ns, farA[t].Item1, farA[t].Item2, far * pfA.NsSide);
                    net[3 * t] = v.X; net[3 * t + 1] = v.Y; net[3 * t + 2] = v.Z;
                }
                // A chord-length interpolation through the 65 offset points must return exactly 65
                // finite control points.
                var ff = BsplineFit.InterpolateCurveChord(net, out var ko);
                if (ff == null || ff.Length != 65 * 3 || ff.Any(x => double.IsNaN(x) || double.IsInfinity(x)))
                { lastWhy = "the edge between its faces could not be moved to its top / floor"; continue; }
                var cpO = new Vec3[65];
                for (int t = 0; t < 65; t++) cpO[t] = new Vec3(ff[3 * t], ff[3 * t + 1], ff[3 * t + 2]);
                // The far cut runs along the fitted curve's own 0–1 parameter, which covers only
                // sLo to sHi of the edge.
                var partsB = SkinCross.Parts(rs, p.O, n, ex, s => SkinMath.CubicPoint(cpO, ko, s), 0d, 1d, p.O, 5e-5, out var fb, out var errB, p.First);
                if (partsB == null) { lastWhy = errB + " (at its top / floor)"; continue; }
                fit = c; PF = parts; PFB = partsB; PFv = fv; PFBv = fb; overC = cpO; overK = ko;
                break;
            }
            if (fit == null) { why = "it lies on more than one face (" + lastWhy + ")"; return null; }

            // The state of the fit over the two faces: the lifts widen lo, hi, farBoxB and
            // worstGap, and a refusal leaves its reason in fitWhy.
            var fitter = new AcrossFit { pfA = pfA, pfB = pfB, far = far, ex = ex, ey = ey, n = n, geo = geo,
                farBoxB = new[] { double.MaxValue, double.MinValue, double.MaxValue, double.MinValue },
                lo = double.MaxValue, hi = double.MinValue, runs = runs.Select(x => (x.Cp, x.Ku, x.Ep)).ToList(),
                modeler = modeler, m = m, emboss = emboss };
            var farBoxB = fitter.farBoxB;
            E[] farE;
            // Meshes the base pieces and the far pieces. The edges and vertices come back
            // index-aligned with PF and PFB, which the indexing below relies on.
            if (!fitter.FitOutline(PF, false, out E[] E1, out V[] V1, out _)) { why = "it lies on more than one face (" + fitter.fitWhy + ")"; return null; }
            if (!fitter.FitOutline(PFB, true, out farE, out V[] V2, out _))  { why = "it lies on more than one face (" + fitter.fitWhy + ")"; return null; }
            // worstGap is in model units and is shown multiplied by 1e6.
            if (fitter.worstGap > AcrossGapMax)
            { why = string.Format("it lies on more than one face (the faces miss each other by {0:0.##} µm where it crosses their edge)", fitter.worstGap * 1e6); return null; }
            int x1 = FirstTo(PFB), x2 = SecondTo(PFB);
            // These are the far-level vertices at the ends of the pieces that reach each crossing.
            V cornerA = V2[(x1 + 1) % PFB.Count], cornerB = V2[(x2 + 1) % PFB.Count];
            double z1 = PFBv[0].S, z2 = PFBv[1].S;

            // The edge between the two halves of the top / floor: the carried edge cut at both of its
            // crossings, run from the first crossing to the second.
            SkinCross.Split(overC, overK, Math.Max(z1, z2), out Vec3[] headCp, out double[] headKu, out Vec3[] restCp, out double[] restKu);
            Vec3[] CACp = headCp;
            double[] CAKu = headKu;
            if (headCp != null)
                SkinCross.Split(headCp, headKu, Math.Min(z1, z2) / Math.Max(z1, z2), out restCp, out restKu, out CACp, out CAKu);
            if (CACp == null || CACp.Length < 4)
            { why = "it lies on more than one face (the two halves of its top / floor have no common edge)"; return null; }
            // The curve is reversed so that it runs from cornerA to cornerB; mirroring the knots
            // with 1 − k and reversing them keeps them ascending.
            if (z1 > z2)
            {
                Array.Reverse(CACp);
                CAKu = CAKu.Select(k => 1d - k).Reverse().ToArray();
            }
            var onCommon = new Vec3[17];
            for (int t = 0; t < 17; t++) onCommon[t] = SkinMath.CubicPoint(CACp, CAKu, t / 16d);
            // The common edge comes from the first face's offset, so it must lie within 1e-6 of
            // that offset; against the second face's offset it may miss by up to AcrossGapMax.
            double gapA = SkinCross.GapToOffset(pfA.Ns, far * pfA.NsSide, onCommon);
            double gapB = SkinCross.GapToOffset(pfB.Ns, far * pfB.NsSide, onCommon);
            // Measures how far the curve's ends lie from the two corner vertices they must meet.
            double chk = Math.Max((CACp[0] - cornerA.P).Length, (CACp[CACp.Length - 1] - cornerB.P).Length);
            if (Math.Max(gapB, chk) > AcrossGapMax || gapA > 1e-6)
            { why = string.Format("it lies on more than one face (the two halves of its top / floor miss each other by {0:0.##} µm)", Math.Max(gapB, Math.Max(gapA, chk)) * 1e6); return null; }
            // The ends are snapped exactly onto the corners only after the gap has been checked.
            CACp[0] = cornerA.P;
            CACp[CACp.Length - 1] = cornerB.P;
            // The edge tolerance is twice the worst miss plus 5e-9; for example, a miss of 1e-5
            // gives 2.0005e-5. The corners are raised to at least this value.
            double ctol = 2 * Math.Max(gapA, Math.Max(gapB, chk)) + 5e-9;
            fitter.cc = CACp; fitter.ck = CAKu;
            var common = new E { Curve = fitter.CommonCurve, A = cornerA, B = cornerB, Tol = ctol,
                             What = string.Format("a shape over two faces: the edge between the halves of its top / floor, {0} control points", CACp.Length) };
            cornerA.Tol = Math.Max(cornerA.Tol, ctol);
            cornerB.Tol = Math.Max(cornerB.Tol, ctol);
            foreach (var aa in pfA.Ns.ProjectRun(onCommon)) geo.Far(aa.Item1, aa.Item2);
            // farBoxB holds the u-min, u-max, v-min and v-max of the common edge's samples on the
            // second face's net.
            foreach (var aa in pfB.Ns.ProjectRun(onCommon)) { farBoxB[0] = Math.Min(farBoxB[0], aa.Item1); farBoxB[1] = Math.Max(farBoxB[1], aa.Item1); farBoxB[2] = Math.Min(farBoxB[2], aa.Item2); farBoxB[3] = Math.Max(farBoxB[3], aa.Item2); }
            geo.Vertices.AddRange(V1);
            geo.Vertices.AddRange(V2);
            geo.Edges.AddRange(E1);
            geo.Edges.AddRange(farE);
            geo.Edges.Add(common);

            // For emboss the base pieces play the E role and the far pieces the F role, and for
            // deboss the roles swap. This keeps the wall loops below oriented the same way in both
            // cases.
            var EW = emboss ? PF : PFB;
            var FW = emboss ? PFB : PF;
            var FE = emboss ? E1 : farE;
            var FFE = emboss ? farE : E1;
            var FV = emboss ? V1 : V2;
            var FFV = emboss ? V2 : V1;
            // For each run t, these pick the vertex on each level that the standing edge Big[t]
            // joins.
            var iEW = fitter.PartOfRun(EW);
            var iFW = fitter.PartOfRun(FW);
            var Big = new E[m];
            for (int t = 0; t < m; t++)
            {
                var a = FV[iEW[t]];
                var b = FFV[iFW[t]];
                Vec3 pa = a.P, pb = b.P;
                Big[t] = new E { Curve = () => Line(modeler, pa, pb), A = a, B = b, What = "a shape over two faces: a standing edge" };
                geo.Edges.Add(Big[t]);
            }
            // The walls overhang the range from lo to hi by 2e-4 at each end, so their loops trim
            // inside the surface.
            double wLo = fitter.lo - 2e-4, wHi = fitter.hi + 2e-4;
            for (int t = 0; t < m; t++)
            {
                // Wall t is bounded by Big[t] and the next run's standing edge Big[j], wrapping
                // from the last run to the first.
                int j = (t + 1) % m;
                var f = new F { Role = "wall" };
                // A straight run gets a flat span from pa along dir, with look = dir × n lying
                // across it.
                if (runs[t].Ep != null)
                {
                    var pa = runs[t].Ep[0];
                    Vec3 dir = (runs[t].Ep[1] - pa).Normalized();
                    Vec3 look = dir.Cross(n).Normalized();
                    f.Surface = () => modeler.CreatePlanarSurface2(new[] { pa.X, pa.Y, pa.Z }, new[] { look.X, look.Y, look.Z }, new[] { dir.X, dir.Y, dir.Z }) as Surface;
                }
                else
                {
                    var Cp = runs[t].Cp;
                    var ku = runs[t].Ku;
                    // Each control point of the run is swept along n to four evenly spaced heights
                    // between wLo and wHi.
                    var net = new double[Cp.Length, 4, 3];
                    for (int i = 0; i < Cp.Length; i++)
                        for (int j2 = 0; j2 < 4; j2++)
                        {
                            Vec3 v = Cp[i] + n * (wLo + (wHi - wLo) * j2 / 3.0);
                            net[i, j2, 0] = v.X; net[i, j2, 1] = v.Y; net[i, j2, 2] = v.Z;
                        }
                    f.Surface = () => DisplaceWriter.Create(modeler, net, ku, BsplineFit.Knots(4, 3));
                }
                // The loop runs over the E-level pieces of run t forwards, up Big[j], back along
                // the F-level pieces of run t in reverse, and down Big[t].
                var lp = new List<(E, int)>();
                for (int i = 0; i < EW.Count; i++) if (EW[i].Run == t) lp.Add((FE[i], 1));
                lp.Add((Big[j], 1));
                for (int i = FW.Count - 1; i >= 0; i--) if (FW[i].Run == t) lp.Add((FFE[i], -1));
                lp.Add((Big[t], -1));
                f.Loops.Add(lp.ToArray());
                geo.Faces.Add(f);
            }
            // cA and cAB are the far pieces on each side of the crossings, and cB and cBA are the
            // base pieces on each side.
            var cA = Chain(PFB, true);
            var cAB = Chain(PFB, false);
            var cB = Chain(PF, true);
            var cBA = Chain(PF, false);
            if (cA.Count == 0 || cAB.Count == 0 || cB.Count == 0 || cBA.Count == 0)
            { why = "it lies on more than one face (its outline's pieces could not be told apart)"; return null; }
            // The direction of the first half's loop depends on whether its chain starts at
            // cornerA; the second half takes the opposite direction.
            bool atV1 = ReferenceEquals(V2[cA[0]], cornerA);
            fitter.farE = farE; fitter.common = common;
            var faceT = new F { Surface = fitter.FarSurfaceA, Role = emboss ? "top" : "floor" };
            faceT.Loops.Add(fitter.FarLoop(cA, atV1));
            geo.Faces.Add(faceT);
            // This half is not added to geo.Faces; it is handed on through res.FarB.
            var faceFl = new F { Surface = fitter.FarSurfaceB, Role = emboss ? "top" : "floor" };
            faceFl.Loops.Add(fitter.FarLoop(cAB, !atV1));

            var ia1 = FirstTo(PF);
            var ia2 = SecondTo(PF);
            var cn1 = V1[(ia1 + 1) % PF.Count];
            var cn2 = V1[(ia2 + 1) % PF.Count];
            var res = new Across { FaceA = faceA, FaceB = faceB, Edge = fit, FarB = faceFl };
            // The crossings are ordered by their parameter along the shared edge, and each is
            // paired with the base vertex at that crossing.
            if (PFv[0].S <= PFv[1].S)
            {
                res.SLow = PFv[0].S; res.VLow = cn1; res.SHigh = PFv[1].S; res.VHigh = cn2;
            }
            else
            {
                res.SLow = PFv[1].S; res.VLow = cn2; res.SHigh = PFv[0].S; res.VHigh = cn1;
            }
            // Each rim entry is a piece's base edge with its start and end vertices.
            foreach (int v in cB) res.RimA.Add((E1[v], V1[v], V1[(v + 1) % PF.Count]));
            foreach (int v in cBA) res.RimB.Add((E1[v], V1[v], V1[(v + 1) % PF.Count]));
            foreach (int v in cAB) { res.FarBEdges.Add(farE[v]); res.FarBVertices.Add(V2[v]); }
            // Adds the vertex that ends the last piece of the chain, which closes the run of
            // vertices.
            res.FarBVertices.Add(V2[(cAB[cAB.Count - 1] + 1) % PFB.Count]);
            // The common edge completes the far half's boundary.
            res.FarBEdges.Add(common);
            foreach (var v in res.RimB) res.RimEdges.Add(v.Item1);
            res.RimEdges.AddRange(res.FarBEdges);
            foreach (var e in res.RimEdges)
            {
                e.Boundary = true;
                e.A.Boundary = e.B.Boundary = true;
            }
            res.VLow.Boundary = res.VHigh.Boundary = true;
            // The midpoint of the middle base piece on the second side is projected onto its net,
            // giving a point that lies on face B.
            var sL = PF[cBA[cBA.Count / 2]];
            var sPt = SkinMath.CubicPoint(sL.Cp, sL.Knots, 0.5);
            pfB.Ns.Project(sPt, out double su, out double sv);
            res.OnB = pfB.Ns.Point(su, sv);
            geo.Over = res;
            _acrossMade++;
            return geo;
        }

        /// <summary>Builds one face as a sheet body of its own, from its loops, edges and vertices, and
        /// copies its front side out as a one-face sheet. Returns null with the reason where it cannot.</summary>
        private static Body2 HandOverLone(Modeler modeler, F face, IList<E> edges, IList<V> vertices, out string why)
        {
            why = null;
            // The made curves and surfaces are added to _held when it is not null.
            var stuff = _held;
            var topo = new List<int>();
            var par = new List<int>();
            var chi = new List<int>();
            var sen = new List<int>();
            var crvs = new List<Curve>();
            var tedg = new List<double>();
            var tver = new List<double>();
            var surfs = new List<Surface>();
            var tvtol = new List<double>();
            // Topology records: Inc adds an entity and gives its index, Rel a parent–child link
            // with its sense.
            int Inc(swTopoEntity_e t) { topo.Add((int)t); return topo.Count - 1; }
            void Rel(int a, int b, int s) { par.Add(a); chi.Add(b); sen.Add(s); }
            bool IsFront(Face2 f, int id) => f.GetFaceId() == id;
            // A single shell holds both the front and the back copies of the face.
            int cell = Inc(swTopoEntity_e.swTopoShell);
            // Distinct lets a vertex shared by several edges be entered only once; its front and
            // back use the same id.
            foreach (V v in vertices.Distinct())
            {
                v.Back = v.Front = Inc(swTopoEntity_e.swTopoVertex);
                tver.AddRange(v.P.ToArray());
                tvtol.Add(v.Tol);
            }
            foreach (E e in edges.Distinct())
            {
                Curve cv = e.Curve();
                // MissingCurve records which edge failed, and _missingWhat is added to the reason.
                if (cv == null)
                {
                    MissingCurve(e);
                    why = "the far half of a shape over two faces: SOLIDWORKS made no curve for an edge" + _missingWhat;
                    return null;
                }
                e.Back = e.Front = Inc(swTopoEntity_e.swTopoEdge);
                crvs.Add(cv);
                tedg.Add(e.Tol);
                // Each edge is related to both of its end vertices; an edge without an A vertex
                // gets no such relations.
                if (e.A != null) { Rel(e.Front, e.A.Front, 0); Rel(e.Front, e.B.Front, 0); }
            }
            int frontId = -1;
            // The face is laid down twice. The front uses each loop as given, and the back
            // reverses the order of each loop and negates every sense, so the shell is closed from
            // both sides.
            foreach (bool back in new[] { false, true })
            {
                // face.Surface() is called again on each pass, so each side gets its own surface.
                Surface sf = face.Surface();
                if (sf == null) { why = "SOLIDWORKS made no surface for a face"; return null; }
                int fc = Inc(swTopoEntity_e.swTopoFace);
                surfs.Add(sf);
                Rel(cell, fc, 0);
                // frontId marks the front face so it can be picked out of the body later.
                if (!back) frontId = fc;
                foreach (var lp in face.Loops)
                {
                    int lk = Inc(swTopoEntity_e.swTopoLoop);
                    Rel(fc, lk, 0);
                    if (!back)
                        foreach (var s in lp)
                        {
                            E e = s.Item1;
                            int dir = s.Item2;
                            Rel(lk, e.Front, dir);
                        }
                    else
                        for (int t = lp.Length - 1; t >= 0; t--) Rel(lk, lp[t].Item1.Back, -lp[t].Item2);
                }
            }
            stuff?.AddRange(crvs);
            stuff?.AddRange(surfs);
            Body2 solid;
            try
            {
                solid = modeler.CreateBrepBody3(2, topo.Count, topo.ToArray(), tedg.ToArray(), tvtol.ToArray(), tver.ToArray(), crvs.ToArray(), new Surface[crvs.Count], null, null, surfs.ToArray(), par.Count, par.ToArray(), chi.ToArray(), sen.ToArray(), 0) as Body2;
            }
            catch (Exception ex) { why = "a face over two picked faces was not taken (" + ex.Message + ")"; return null; }
            if (solid == null) { why = "a face over two picked faces was not taken"; return null; }

            // A body that returns no faces is treated as an empty list.
            var backs = ((object[])solid.GetFaces() ?? new object[0]).Cast<Face2>().ToList();
            var kept = backs.Where(fc => IsFront(fc, frontId)).ToArray();
            if (Dump) Log.Info("Relief", $"skin dump: the far half of a shape over two faces: {backs.Count} faces back, {kept.Length} front, {solid.GetEdgeCount()} edges, {Generator.FaultsAt(solid)}");
            // Exactly one front face must come back.
            if (kept.Length != 1) { why = $"a face over two picked faces came back as {kept.Length} of 1"; return null; }
            solid = modeler.CreateSheetFromFaces(kept);
            if (solid == null || solid.GetFaceCount() != 1) { why = "the far half of a shape over two faces could not be copied as a sheet"; return null; }
            if (Dump) Log.Info("Relief", $"skin dump: the far half as a sheet of its own: {solid.GetEdgeCount()} edges, {Generator.FaultsAt(solid)}");
            // Each face is tagged with face.Tag when TagFaces is set, and with 0 otherwise.
            foreach (Face2 k in (object[])solid.GetFaces()) k.SetFaceId(TagFaces ? face.Tag : 0);
            return solid;
        }
    }
}
