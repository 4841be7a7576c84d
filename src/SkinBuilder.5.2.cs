/*
 * Builds the ring of wall faces that stands on a picked face along an outline, and logs or reads
 * back faces the modeler returns. Ring fits each side of the outline as a cubic and measures, at
 * every fit site, how far the face lies along the pull at the low and the high height. It fits
 * those offsets as splines on the side's knots and refines the side until the fit holds at the
 * midpoints and, for a drafted ring, the wall keeps its angle. It then adds corner points, foot,
 * top and side entries and one wall per side to the PadGeo lists, with curves and surfaces left as
 * deferred builders. Sides are handled in order, each side's search starting from the face
 * parameters where the previous side's low pass ended. DumpFaults logs what a body check reports,
 * and NetOf reads a face's surface as a NURBS net checked against that surface.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    internal static partial class SkinBuilder
    {
        /// <summary>
        /// Returns false with a reason in why at the first failing step. On success feet and tops
        /// hold one entry per side in outline order, and geo has gained two points, three edge
        /// entries and one wall per side. p.Tan above zero turns on drafting, and a nonzero high
        /// sets solid, which picks the pass that is redrafted.
        /// </summary>
        private static bool Ring(Modeler modeler, Picked pf, Stand p, double low, double high,
            PadGeo geo, out E[] feet, out E[] tops, out string why)
        {
            Vec3 Mitre(Vec3 s1, Vec3 s2) {
                // The bisector of two wall directions, scaled so that a step along it
                // reaches as far along each of them; none where they double back.
                double invlen = 1 + s1.Dot(s2);
                // For unit directions at right angles the dot is 0 and the result is s1 + s2,
                // whose component along each is exactly 1. At a dot below -0.8 (about 143° apart)
                // the zero vector comes back and the caller refuses the corner.
                return invlen < 0.2 ? new Vec3() : (s1 + s2) * (1 / invlen);
            }
            // The out values are set first, so every early return leaves them defined; feet and
            // tops only become non-null at the end.
            var d = new RingContext { modeler = modeler };  why = null; feet = null; tops = null;
            var verts = geo.Vertices; var edges = geo.Edges; var faces = geo.Faces; var Ns = pf.Ns;
            // n is the pull, and x with ny = n × x gives the cross directions handed to every
            // OnLine search.
            d.n = p.N; var x = p.X; var ny = d.n.Cross(x);
            // Both heights are multiplied by pf.NsSide before they serve as targets of the OnLine
            // searches.
            double zLow = low * pf.NsSide, zHigh = high * pf.NsSide;
            // The stand's first point projected onto the face gives the first side's starting
            // parameters; later sides take over where the previous one ended.
            double bu = 0, bv = 0; Ns.Project(p.First, out bu, out bv);

            var sides = new List<(Vec3[] pts, double[] knot, Vec3[] tailEnds)>();
            if (p.Closed)
            {
                // A closed outline is split into two halves.
                if (p.Sides[0].Item1.Length < 4) { why = "its outline has too few points"; return false; }
                // SplitCurve returns each half's points and knots; closed halves get no tail ends,
                // so they never become chords or planes.
                SkinMath.SplitCurve(p.Sides[0].Item1, 0.5, out var a1, out var a2, out var b1, out var b2);
                if (a1.Length < 4 || b1.Length < 4) { why = "its outline has too few points"; return false; }
                sides.Add((a1, a2, null)); sides.Add((b1, b2, null));
            }
            else
                // A side marked as a line, or of two points only, is fitted through its ends.
                foreach (var (ptsIn, fixedLine) in p.Sides)
                {
                    var conv = ptsIn[0]; var conv2 = ptsIn[ptsIn.Length - 1];
                    bool line = fixedLine || ptsIn.Length <= 2;
                    // The sample count grows with the chord, with at least 9: a chord of 20 ×
                    // StepLen gives 21 samples, a short one 9.
                    int samp = Math.Max(8, (int)Math.Ceiling((conv2 - conv).Length / StepLen)) + 1;
                    SkinMath.AsCubic(line ? new[] { conv, conv2 } : ptsIn, samp,
                        out var s1, out var s2); // nodes + knot vector
                    // tailEnds keeps the two end points for line sides only; it later decides
                    // tailPin and the plane surface.
                    sides.Add((s1, s2, line ? new[] { conv, conv2 } : null));
                }

            int n = sides.Count;
            // fits and toes will hold each side's foot and top control points, filled once that
            // side's fit passes.
            var fits = new Vec3[n][]; var toes = new Vec3[n][];
            // Whether a side's foot and top may be built as true lines.
            var tailPin = new bool[n, 2];
            bool mitred = p.Tan > 0, solid = high != 0;
            // The outline's direction at each side's two ends, for the mitres at the corners.
            var cv0 = new Vec3[n]; var cv1 = new Vec3[n];
            if (mitred)
                for (int i = 0; i < n; i++)
                {
                    // Directions at parameters 0 and 1 feed Mitre at the corners, where each end
                    // is paired with the neighbouring side's opposite end, wrapping modulo n.
                    cv0[i] = d.Along(sides[i].pts, sides[i].knot, 0);
                    cv1[i] = d.Along(sides[i].pts, sides[i].knot, 1);
                }
            var siteX = new Vec3[n][];
            var feetV = new V[n]; var topV = new V[n];
            // Starting at the extremes lets the first offsets found replace them.
            double lovL = double.MaxValue, hivL = double.MinValue;

            for (int i = 0; i < n; i++)
            {
                var pts = sides[i].pts;
                // s holds the knots and is replaced by each refinement; the refined knots are
                // written back into sides[i] for the builders below.
                var s = new KnotScope { knots = sides[i].knot };
                var tailEnds = sides[i].tailEnds;
                // su and sv restart from the previous side's end on every refinement try, not from
                // the try before.
                double su = bu, sv = bv;
                // Each try fits, checks and either breaks out or refines; a side failing at pin 6,
                // or whose points pass 3000, is refused.
                for (int pin = 0; ; pin++)
                {
                    double[] sITES = SkinMath.Sites(s.knots); // one fit point between each
                    int m = sITES.Length;
                    // Even entries are the sites and odd entries their midpoints: sites 0, 0.5, 1
                    // give 0, 0.25, 0.5, 0.75, 1.
                    var sQ = new double[2 * m - 1];
                    for (int t = 0; t < m; t++)
                    {
                        sQ[2 * t] = sITES[t];
                        if (t + 1 < m) sQ[2 * t + 1] = (sITES[t] + sITES[t + 1]) / 2;
                    }
                    // signed receives the low pass's offsets and signed2 the high pass's, each the
                    // distance along n from the outline point to the face at that height.
                    var signed = new double[sQ.Length]; var signed2 = new double[sQ.Length];
                    double nearU = su, nearV = sv; // the last site's, for the next side
                    Vec3[] tight = null;
                    // The redrafted pass always runs second because it reads the offsets the other
                    // pass has just written: with solid it is the high pass, otherwise the low
                    // one.
                    foreach (bool pass in mitred && !solid ? new[] { true, false } : new[] { false, true })
                    {
                        // The pass that is redrafted leans its sites by the offsets the
                        // other pass found.
                        double oU = su, oV = sv;
                        bool redrafted = mitred && pass == solid;
                        // signedPass is the other pass's array: pass true reads signed while its
                        // own results go to signed2, and the reverse for pass false.
                        var signedPass = pass ? signed : signed2;
                        var cl = redrafted ? new Vec3[m] : null;
                        for (int t = 0; t < sQ.Length; t++)
                        {
                            // The two ends take the first and last control points instead of an
                            // evaluation of the cubic.
                            var sPoint = t == 0 ? pts[0]
                                : t == sQ.Length - 1 ? pts[pts.Length - 1]
                                : SkinMath.CubicPoint(pts, s.knots, sQ[t]);
                            if (redrafted)
                            {
                                if (t % 2 != 0) continue; // the odd sites are kept, not redrafted
                                // At the corners the step is taken along the mitre, elsewhere
                                // across the outline.
                                var dir = t == 0 ? Mitre(cv0[i], cv1[(i - 1 + n) % n])
                                    : t == sQ.Length - 1 ? Mitre(cv1[i], cv0[(i + 1) % n])
                                    : d.Along(pts, s.knots, sQ[t]);
                                // Mitre gives a zero vector where neighbouring sides double back,
                                // and that corner is refused here.
                                if (dir.Length < 1e-9) { why = "a corner too sharp for the draft"; return false; }
                                double baseSigned = signedPass[t];
                                double targetZ = pass ? zHigh : zLow;
                                // The slope along the pull, from the sites either side.
                                int lo = Math.Max(0, t - 1), hiT = Math.Min(sQ.Length - 1, t + 1);
                                Vec3 slo = lo == 0 ? pts[0] : SkinMath.CubicPoint(pts, s.knots, sQ[lo]);
                                Vec3 shi = (hiT == sQ.Length - 1 ? pts[pts.Length - 1] : SkinMath.CubicPoint(pts, s.knots, sQ[hiT]))
                                    - slo;
                                double runLH = shi.Length;
                                double grad = runLH > 1e-12 ? (signedPass[hiT] - signedPass[lo]) / runLH : 0;
                                // pull is the sine of the draft angle, and with no slope drop
                                // equals its tangent: p.Tan 0.1 gives pull about 0.0995 and drop
                                // 0.1. A slope raises drop until xNorm falls to 0.01, where the
                                // side is refused.
                                double pull = Math.Sin(Math.Atan(p.Tan)), xNorm = 1 - pull * pull * (1 + grad * grad);
                                if (xNorm <= 0.01) { why = "a side climbs too steeply along the pull for the draft"; return false; }
                                double drop = pull / Math.Sqrt(xNorm);
                                Vec3 r = sPoint; double ard = baseSigned;
                                // Each step finds the face at the target height from r, then moves
                                // r from the original point along dir by Lean × drop × |ard −
                                // baseSigned|; it stops once a step moves less than 1e-11, or
                                // after six steps.
                                for (int step = 0; step < 6; step++)
                                {
                                    // Each step searches from oU and oV through copies, leaving
                                    // the pass's running guess untouched.
                                    double au = oU, av = oV;
                                    if (!SkinMath.OnLine(Ns, targetZ, r, x, ny, ref au, ref av, out var p1))
                                    { why = pass ? "its top does not lie over the face" : "its floor does not lie under the face"; return false; }
                                    ard = (p1 - r).Dot(d.n);
                                    var rr = sPoint + dir * (p.Lean * drop * Math.Abs(ard - baseSigned));
                                    if ((rr - r).Length < 1e-11) { r = rr; break; }
                                    r = rr;
                                }
                                // Only even sites reach here, so t / 2 indexes the m drafted
                                // points; the drafted point then replaces the outline point in the
                                // search below.
                                cl[t / 2] = r; sPoint = r;
                            }
                            // oU and oV are passed by ref, so each site's search starts from what
                            // the previous site left.
                            if (!SkinMath.OnLine(Ns, pass ? zHigh : zLow, sPoint, x, ny,
                                ref oU, ref oV, out var p2))
                            {
                                // The reason follows the raw height of the failing pass: zero
                                // names the outline itself, positive the top, negative the floor.
                                why = (pass ? high : low) == 0
                                    ? "its outline does not lie on the face"
                                    : (pass ? high : low) > 0 ? "its top does not lie over the face"
                                    : "its floor does not lie under the face";
                                return false;
                            }
                            (pass ? signed2 : signed)[t] = (p2 - sPoint).Dot(d.n);
                            if ((pass ? high : low) != 0) geo.Far(oU, oV);
                        }
                        if (redrafted)
                        {
                            // The drafted points are fitted as a curve on the side's own knots.
                            var mirror = new double[3][]
                                { new double[m], new double[m], new double[m] };
                            for (int t = 0; t < m; t++) { mirror[0][t] = cl[t].X; mirror[1][t] = cl[t].Y; mirror[2][t] = cl[t].Z; }
                            var comp = SkinMath.SplinesThrough(s.knots, mirror);
                            // A null from SplinesThrough for the three coordinate rows refuses the
                            // side.
                            if (comp == null) { why = "a side's drafted edge could not be fitted"; return false; }
                            tight = new Vec3[comp[0].Length];
                            for (int t = 0; t < tight.Length; t++)
                                tight[t] = new Vec3(comp[0][t], comp[1][t], comp[2][t]);
                            for (int t = 0; t + 1 < sQ.Length; t++)
                            {
                                // A drafted edge that runs against the outline folds, and is refused.
                                Vec3 dHere = SkinMath.CubicPoint(tight, s.knots, sQ[t + 1])
                                    - SkinMath.CubicPoint(tight, s.knots, sQ[t]);
                                Vec3 dIn = SkinMath.CubicPoint(pts, s.knots, sQ[t + 1])
                                    - SkinMath.CubicPoint(pts, s.knots, sQ[t]);
                                // A step whose drafted chord turns more than about 87° from the
                                // outline's chord is refused, 0.05 being that angle's cosine.
                                if (dHere.Dot(dIn) <= 0.05 * dIn.Length * dHere.Length) { why = "a rounding too tight for the draft (its drafted edge folds)"; return false; }
                            }
                            // The midpoints are read from the fitted drafted curve rather than
                            // drafted one by one, filling the odd entries the site loop skipped;
                            // their search starts where that loop ended.
                            var oX = oU; var sV = oV;
                            for (int t = 1; t < sQ.Length; t += 2)
                            {
                                var sSIte = SkinMath.CubicPoint(tight, s.knots, sQ[t]);
                                if (!SkinMath.OnLine(Ns, pass ? zHigh : zLow, sSIte, x, ny,
                                    ref oX, ref sV, out var p2d))
                                { why = pass ? "its top does not lie over the face" : "its floor does not lie under the face"; return false; }
                                (pass ? signed2 : signed)[t] = (p2d - sSIte).Dot(d.n);
                                geo.Far(oX, sV);
                            }
                        }
                        // The next side starts its search where the low pass ended.
                        if (!pass) { nearU = oU; nearV = oV; }
                    }
                    // Only the site offsets are fitted, low in row 0 and high in row 1; the
                    // midpoint entries are kept back for the check below.
                    var diff = new double[][] { new double[m], new double[m] };
                    for (int t = 0; t < m; t++) { diff[0][t] = signed[2 * t]; diff[1][t] = signed2[2 * t]; }
                    var fitS = new FitScope { fit = SkinMath.SplinesThrough(s.knots, diff) };
                    if (fitS.fit == null) { why = "a side's edges could not be fitted"; return false; }
                    // The fit is checked halfway between its sites.
                    double err = 0;
                    // err is the largest gap at the midpoints between either offset spline and the
                    // offset measured there; 2e-9 is the bound it must meet.
                    for (int t = 1; t < sQ.Length; t += 2)
                        err = Math.Max(err, Math.Max(Math.Abs(SkinMath.SplineValue(fitS.fit[0], s.knots, sQ[t]) - signed[t]),
                            Math.Abs(SkinMath.SplineValue(fitS.fit[1], s.knots, sQ[t]) - signed2[t])));
                    // The drafted angle, as the angle of the wall's normal against the pull.
                    double minAng = double.MaxValue;
                    // Without drafting minAng stays at MaxValue, so the side then only needs the
                    // fit to pass.
                    if (mitred && err <= 2e-9)
                    {
                        // The drafted edge replaces the outline on the side the redrafted pass
                        // built: the foot when not solid, the top when solid.
                        var cv = new EdgeScope
                        {
                            fp0 = !solid ? tight : pts,
                            tp0 = solid ? tight : pts
                        };
                        foreach (double t in sQ)
                            foreach (double u in new[] { 0.0, 0.5, 1 })
                            {
                                double eps = 1e-5;
                                // The derivative along the side is a central difference of 1e-5
                                // each way, clamped to [0, 1] so the ends take a one-sided step.
                                double loC = Math.Max(0, t - eps), hiC = Math.Min(1, t + eps);
                                var dR = d.At(hiC, u, ref s, ref fitS, ref cv) - d.At(loC, u, ref s, ref fitS, ref cv);
                                // dU runs from foot to top at t; with dR it spans the wall, and
                                // their cross product is the wall's normal.
                                var dU = d.At(cv.tp0, fitS.fit[1], t, ref s) - d.At(cv.fp0, fitS.fit[0], t, ref s);
                                var nrm = dR.Cross(dU);
                                if (nrm.Length < 1e-30) continue;
                                var o = d.Along(pts, s.knots, t);
                                // The normal is turned to point against the outline's direction at
                                // t, so every site measures its angle the same way round.
                                if (nrm.Dot(o) > 0) nrm = -nrm;
                                minAng = Math.Min(minAng, Math.Asin(Math.Max(-1, Math.Min(1, nrm.Normalized().Dot(d.n)))));
                            }
                    }
                    // A drafted side passes when its smallest wall angle is within DraftSlack of
                    // the angle whose tangent is p.Tan.
                    bool straight = !mitred || minAng >= Math.Atan(p.Tan) - DraftSlack;
                    bool done = err <= 2e-9 & straight;
                    if (done)
                    {
                        var fx = fitS.fit[0]; var fT = fitS.fit[1];
                        // Each control point of pts gets a foot and a top point, moved along n by
                        // the offset coefficient of the same index.
                        fits[i] = new Vec3[pts.Length]; toes[i] = new Vec3[pts.Length];
                        // The redrafted edge stands in for the outline on its own side.
                        Vec3[] P = mitred && !solid ? tight : pts,
                            UV = mitred && solid ? tight : pts;
                        for (int t = 0; t < pts.Length; t++)
                        {
                            fits[i][t] = P[t] + d.n * fx[t];
                            toes[i][t] = UV[t] + d.n * fT[t];
                        }
                        siteX[i] = tight;
                        for (int t = 0; t < sQ.Length; t++)
                        {
                            // The lowest and highest offsets across all rings.
                            lovL = Math.Min(lovL, Math.Min(signed[t], signed2[t]));
                            hivL = Math.Max(hivL, Math.Max(signed[t], signed2[t]));
                        }
                        // A line side whose offsets run linearly along it may be built as a true line.
                        if (tailEnds != null && !mitred)
                            for (int end = 0; end < 2; end++)
                            {
                                double[] off = end == 0 ? fx : fT;
                                double worst = 0;
                                for (int t = 0; t < m; t++)
                                    worst = Math.Max(worst, Math.Abs(off[t] - (off[0] + (off[m - 1] - off[0]) * sITES[t])));
                                tailPin[i, end] = worst < 1e-10;
                            }
                        // The next side starts the search from here.
                        bu = nearU; bv = nearV;
                        break;
                    }
                    // Reached only when the fit or the angle failed; an err over the bound is
                    // reported first, otherwise the angle in degrees.
                    if (pin >= 6 || pts.Length > 3000)
                    {
                        why = err > 2e-9
                            ? $"a side's edge stays {err * 1e9:0.#} nm off the face"
                            : $"a drafted wall keeps only {minAng * 180 / Math.PI:0.##}° (a rounding too tight for the draft)";
                        return false;
                    }
                    // Otherwise the side is refined and tried again.
                    SkinMath.Refine(pts, s.knots, out pts, out s.knots);
                    _refined++;
                }
                _runs++; _edgePoints += pts.Length;
                // The refined points and knots are written back, since the edge and surface
                // builders below read sides[i].
                sides[i] = (pts, s.knots, tailEnds);
            }
            for (int i = 0; i < n; i++)
            {
                // Each corner takes the side's first foot and top point; the same corner is where
                // the previous side ends.
                feetV[i] = new V { P = fits[i][0] };
                topV[i] = new V { P = toes[i][0] };
                verts.Add(feetV[i]); verts.Add(topV[i]);
            }
            // A curve ends where the next begins, at a corner.
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // Overwriting the last point with the next corner's point makes the shared corner
                // identical, whatever gap the two fits left; with n = 2 the halves close on each
                // other.
                fits[i][fits[i].Length - 1] = feetV[j].P;
                toes[i][toes[i].Length - 1] = topV[j].P;
            }
            var feet0 = new E[n]; var tops0 = new E[n]; var dis = new E[n];
            for (int i = 0; i < n; i++)
            {
                // Each edge is a true line where it may be one, the spline through its points otherwise.
                var ec = new EdgeCurves { ctx = d };
                int j = (i + 1) % n;
                ec.fk = fits[i]; ec.rk = toes[i]; ec.kk = sides[i].knot;
                ec.f0 = feetV[i].P; ec.f1 = feetV[j].P;
                ec.t0 = topV[i].P; ec.t1 = topV[j].P;
                // Curve holds a builder, so nothing is built until it is invoked; a chord is
                // chosen only when TrueLines is set and tailPin found that end's offsets linear.
                feet0[i] = new E { Curve = TrueLines && tailPin[i, 0] ? new Func<Curve>(ec.FootChord) : new Func<Curve>(ec.FootSpline), A = feetV[i], B = feetV[j] };
                tops0[i] = new E { Curve = TrueLines && tailPin[i, 1] ? new Func<Curve>(ec.TopChord) : new Func<Curve>(ec.TopSpline), A = topV[i], B = topV[j] };
                // dis[i] joins foot and top at corner i and is shared by wall i and the wall
                // before it.
                dis[i] = new E { Curve = TrueLines ? new Func<Curve>(ec.SideLine) : new Func<Curve>(ec.SideSpline), A = feetV[i], B = topV[i] };
                edges.Add(feet0[i]); edges.Add(tops0[i]); edges.Add(dis[i]);
            }
            // A margin of 0.2 mm past the lowest and highest offsets found.
            var lower = lovL - 2e-4; var upper = hivL + 2e-4;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                var skinface = new F();
                if (mitred)
                {
                    // A drafted wall's surface is a net from its foot edge to its top
                    // edge, reaching a little past both.
                    var net = new DraftNet { ctx = d };
                    var f = fits[i]; var T = toes[i]; var knot = sides[i].knot;
                    net.ku = knot;
                    net.net = new double[f.Length, 4, 3];
                    for (int t = 0; t < f.Length; t++)
                        for (int z = 0; z < 4; z++)
                        {
                            // z from 0 to 3 maps to -0.1, 0.3, 0.7 and 1.1 of the way from foot to
                            // top, so the net runs a tenth of that distance past each edge.
                            var q = f[t] + (T[t] - f[t]) * (-0.1 + 1.2 * z / 3);
                            net.net[t, z, 0] = q.X; net.net[t, z, 1] = q.Y; net.net[t, z, 2] = q.Z;
                        }
                    // Surface is given the Build method itself, deferring the work as the edge
                    // curves do.
                    skinface.Surface = net.Build;
                }
                else if (sides[i].tailEnds != null)
                {
                    // A line side's surface is the plane through its two ends along the pull.
                    var plane = new TailPlane { ctx = d };
                    plane.a = sides[i].tailEnds[0];
                    var b = sides[i].tailEnds[1];
                    // look, the cross of the line with n, is normal to a plane that holds both the
                    // line and the pull.
                    plane.dir = (b - plane.a).Normalized();
                    plane.look = plane.dir.Cross(plane.ctx.n).Normalized();
                    skinface.Surface = plane.Build;
                }
                else
                {
                    // lower and upper cover every site of every side, so each plain wall spans the
                    // same range along n whatever its own offsets.
                    var skin = new SkinNet { ctx = d };
                    var f = sides[i].pts; var knot = sides[i].knot;
                    skin.ku = knot;
                    // Any other side's surface runs along the pull between the lowest and
                    // highest offsets, with the margin.
                    skin.net = new double[f.Length, 4, 3];
                    for (int t = 0; t < f.Length; t++)
                        for (int k = 0; k < 4; k++)
                        {
                            // k = 0 sits at lower and k = 3 at upper, with two rows at the thirds
                            // between.
                            var q = f[t] + skin.ctx.n * (lower + (upper - lower) * k / 3);
                            skin.net[t, k, 0] = q.X; skin.net[t, k, 1] = q.Y; skin.net[t, k, 2] = q.Z;
                        }
                    skinface.Surface = skin.Build;
                }
                // Taking each entry from A to B for 1 and from B to A for -1, the loop runs
                // feetV[i], feetV[j], topV[j], topV[i] and back to feetV[i].
                skinface.Loops.Add(new[] { (feet0[i], 1), (dis[j], 1), (tops0[i], -1), (dis[i], -1) });
                skinface.Role = "wall";
                faces.Add(skinface);
            }
            feet = feet0; tops = tops0;
            return true;
        }

        // Logs what the body check finds: the number of faults and, for the first three
        // faulty faces, their surface kind, edges, loops and box, with how far the worst
        // of their edges lie off the face's surface.
        private static void DumpFaults(Body2 body, string what)
        {
            // tolv is passed by ref to IsTolerant for each edge and printed only when that edge
            // reports itself tolerant.
            double tolv = 0;
            // Any exception thrown while reading the faults is logged rather than passed on.
            try
            {
                var fe = ((IBody2)body).Check3;
                // A null fault list counts as no faults; at most the first three faults are
                // detailed.
                int n = fe == null ? 0 : fe.Count;
                Log.Info("Relief", $"skin dump: {what}: {n} fault(s)");
                for (int k = 0; fe != null && k < Math.Min(3, n); k++)
                {
                    var f = fe.get_Entity2(k) as Face2;
                    if (f == null) { Log.Info("Relief", $"skin dump:   fault {k}: code {fe.get_ErrorCode(k)}, no face"); continue; }
                    var s = ((IFace2)f).GetSurface() as Surface;
                    // A null edge array becomes an empty list, so such a face logs zero edges.
                    var es = (((IFace2)f).GetEdges() as object[] ?? new object[0]).Cast<Edge>().ToList();
                    var rows = new List<(double gap, string text)>();
                    double[] a, b;
                    foreach (var e in es)
                    {
                        a = (e.GetStartVertex() as Vertex)?.GetPoint() as double[];
                        b = (e.GetEndVertex() as Vertex)?.GetPoint() as double[];
                        var c = e.GetCurve() as Curve;
                        double pa = double.NaN, pb = double.NaN;
                        // Each end vertex is turned into a curve parameter; if either fails, the
                        // curve's full parameter range stands in for both ends.
                        if (a != null) { var pv = e.GetParameter(a[0], a[1], a[2]) as double[]; if (pv != null && pv.Length != 0) pa = pv[0]; }
                        if (b != null) { var pv = e.GetParameter(b[0], b[1], b[2]) as double[]; if (pv != null && pv.Length != 0) pb = pv[0]; }
                        if (double.IsNaN(pa) || double.IsNaN(pb)) { var ps = e.GetCurveParams3(); pa = ps.UMinValue; pb = ps.UMaxValue; }
                        double worst = 0, at = 0; double[] where = null;
                        const int samples = 64;
                        // 65 points from start to end are compared with the surface's closest
                        // point, keeping the worst gap, its fraction along the edge and its
                        // position.
                        for (int i = 0; i <= samples; i++)
                        {
                            double t = pa + (pb - pa) * i / (double)samples;
                            var p = e.Evaluate2(t, 0) as double[];
                            if (p == null || p.Length < 3) continue;
                            var q = ((ISurface)s).GetClosestPointOn(p[0], p[1], p[2]) as double[];
                            if (q == null) continue;
                            double gap = Dist(p, q);
                            if (gap > worst) { worst = gap; at = i / (double)samples; where = p; }
                        }
                        var qa = a == null ? null : ((ISurface)s).GetClosestPointOn(a[0], a[1], a[2]) as double[];
                        double vA = qa == null ? double.NaN : Dist(a, qa);
                        var qb = b == null ? null : ((ISurface)s).GetClosestPointOn(b[0], b[1], b[2]) as double[];
                        double vB = qb == null ? double.NaN : Dist(b, qb);
                        bool tol = e.IsTolerant(ref tolv);
                        // A row's gap is the worst of its samples and its two vertex gaps, a NaN
                        // vertex gap counting as 0; lengths print in mm (×1000) and gaps in nm
                        // (×1e9).
                        rows.Add((Math.Max(worst, Math.Max(double.IsNaN(vA) ? 0 : vA, double.IsNaN(vB) ? 0 : vB)),
                            $"curve kind {c?.Identity()}, ends {(a != null && b != null ? Dist(a, b) * 1000 : -1):0.###} mm apart, {(tol ? $"tolerant {tolv * 1e9:0.#} nm" : "not tolerant")}: {worst * 1e9:0.##} nm off at {at:0.##} of its way{(where != null ? $" ({where[0] * 1000:0.###}, {where[1] * 1000:0.###}, {where[2] * 1000:0.###})" : "")}, its vertices {vA * 1e9:0.##} / {vB * 1e9:0.##} nm off"));
                    }
                    var box = ((IFace2)f).GetBox() as double[];
                    // The face line counts edges over 1e-8 (10 nm) and lists up to six rows, worst
                    // first.
                    Log.Info("Relief", $"skin dump:   fault {k}: face code {fe.get_ErrorCode(k)}, surface kind {s?.Identity()}, {es.Count} edges, {((IFace2)f).GetLoopCount()} loops{(box != null ? $", box {(box[3] - box[0]) * 1000:0.##} × {(box[4] - box[1]) * 1000:0.##} × {(box[5] - box[2]) * 1000:0.##} mm" : "")}; {rows.Count(x => x.gap > 1e-8)} edge(s) over 10 nm off the surface; the worst: {string.Join(" | ", rows.OrderByDescending(x => x.gap).Take(6).Select(x => x.text))}");
                }
            }
            catch (Exception ex) { Log.Info("Relief", "skin dump: the faults were not read: " + ex.Message); }
        }

        // A face's surface as a NURBS net, or null where it cannot be read or where the
        // net strays more than 2 nm from the surface at a few of its inner points.
        internal static NurbsSurface NetOf(Face2 face)
        {
            // Any exception, in reading the surface or in evaluating the net, gives null.
            try
            {
                var s = face.GetSurface() as Surface;
                var uv = face.GetUVBounds() as double[];
                if (s == null || uv == null) return null;
                double[] p = null;
                // The conversion over the face's UV bounds is tried at 1e-7 and then at 1e-6, a
                // throwing attempt counting as a failure; the first array returned is used.
                foreach (double tol in new[] { 1e-7, 1e-6 })
                {
                    try { p = ((ISurface)s).GetBSurfParams2(false, false, new double[] { uv[0], uv[1], uv[2], uv[3] }, tol, out _) as double[]; }
                    catch { }
                    if (p != null) break;
                }
                if (p == null) return null;
                var ns = NurbsSurface.FromPacked(p, true);
                // 16 points on the inner grid at fifths, 0.2 to 0.8 each way, must lie within 2e-9
                // of the surface, or the net is rejected.
                for (int a = 1; a < 5; a++)
                    for (int b = 1; b < 5; b++)
                    {
                        var q = ns.PointAt01(a / 5.0, b / 5.0);
                        var c = ((ISurface)s).GetClosestPointOn(q.X, q.Y, q.Z) as double[];
                        if (c == null || c.Length < 3 || (new Vec3(c[0], c[1], c[2]) - q).Length > 2e-9) return null;
                    }
                return ns;
            }
            catch { return null; }
        }
    }
}
