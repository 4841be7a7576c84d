/*
 * Builds the faces of a raised or sunk pad over a picked face and rebuilds spline surfaces from a
 * packed array of doubles. Pad asks Ring or RingFollow for the outline and for each hole, then
 * hangs a roof or floor and the islands on the lower and upper edge rings it gets back. Ring
 * samples every side, lifts it to both heights over the face, optionally steps the far edge out
 * for draft, and refines until the fit holds. It adds vertices, edges and walls to the PadGeo it
 * is given. All surfaces are stored as closures, so they are built only when asked for, after
 * every ring has widened the far box through geo.Far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    internal static partial class SkinBuilder
    {
        /// <summary>Rebuild a surface from a packed NURBS layout: header, u knots, v knots, then the
        /// control net. If a periodic net is refused while walls are followed, it is tried once more
        /// as non-periodic and the log says which answer came.</summary>
        static Surface FromPacked(Modeler modeler, double[] raw)
        {
            var hdr = NurbsSurface.Header(raw);
            // The header's first, second, third, fourth and seventh entries are taken as orders,
            // control counts and the values per control point; the fifth and sixth are treated as
            // periodic flags below.
            int pu = hdr[0], pv = hdr[1], nu = hdr[2], nv = hdr[3], ua = hdr[6];
            // Each consecutive pair of ints is packed bit for bit into one double. The first
            // double carries pu and pv, the second nv and nu, the third the two periodic flags,
            // and the fourth ua and zero.
            var shorts = new[] { pu, pv, nv, nu, hdr[4], hdr[5], ua, 0 };
            var doubles = new double[4];
            for (var i = 0; i < 4; i++)
                doubles[i] = BitConverter.ToDouble(shorts.Skip(2 * i).Select(s => BitConverter.GetBytes(s)).SelectMany(b => b).ToArray(), 0);
            var ku = new double[nu + pu];
            var kv = new double[nv + pv];
            // The knot vectors start after the four packed header doubles, each holding control
            // count plus order entries. For example, 5 control points of order 4 give 9 u knots.
            Array.Copy(raw, 4, ku, 0, ku.Length);
            Array.Copy(raw, 4 + ku.Length, kv, 0, kv.Length);
            // The control net follows the knots, with ua values for each of the nu × nv points.
            var weights = new double[ua * nu * nv];
            Array.Copy(raw, 4 + ku.Length + kv.Length, weights, 0, weights.Length);
            var surface = modeler.CreateBsplineSurface(doubles, ku, kv, weights) as Surface;
            // A refused net is only retried when at least one periodic flag is set and walls are
            // followed. Otherwise the result, which may be null, is returned as it is.
            if (surface != null || (hdr[4] == 0 && hdr[5] == 0 || !FollowWalls))
                return surface;
            Log.Info("Relief", $"skin spike: a periodic net was not taken (orders {pu} / {pv}, {nu} × {nv}, "
                + $"periodic {hdr[4]} / {hdr[5]}, dim {ua}); " + "u knots " + string.Join(" ", ku.Select(k => k.ToString("0.####")))
                + "; v knots " + string.Join(" ", kv.Select(k => k.ToString("0.####"))));
            // Only the periodic flags are cleared before repacking; the knots and the net are sent
            // again unchanged.
            shorts[4] = 0;
            shorts[5] = 0;
            for (var i = 0; i < 4; i++)
                doubles[i] = BitConverter.ToDouble(shorts.Skip(2 * i).Select(s => BitConverter.GetBytes(s)).SelectMany(b => b).ToArray(), 0);
            surface = modeler.CreateBsplineSurface(doubles, ku, kv, weights) as Surface;
            Log.Info("Relief", "skin spike: the same net not marked periodic: " + (surface != null ? "taken" : "not taken either"));
            return surface;
        }

        // ---------------------------------------------------------------- the pad

        /// <summary>The whole pocket in one piece for the local pad: walls, a floor (or a roof, when
        /// embossed) over the far box, and an island for every hole.</summary>
        static PadGeo Pad(Modeler modeler, Picked pf, Stand p, IList<Stand> holes, double height, bool emboss, out string why)
        {
            // geo collects the vertices, edges and faces that every Ring call below adds, so the
            // outline and all holes share one set.
            var geo = new PadGeo { First = p.First, Centre = p.O };
            // An emboss spans 0 to +height over the face, and a pocket spans −height to 0. The
            // face itself is therefore always one of the two rings.
            double lo = emboss ? 0 : -height, hi = emboss ? height : 0;
            // lowRing and highRing come back as the lower and upper edges of the walls, in outline
            // order.
            if (!(p.Follow ? RingFollow(modeler, pf, p, lo, hi, geo, out var lowRing, out var highRing, out why)
                           : Ring(modeler, pf, p, lo, hi, geo, out lowRing, out highRing, out why)))
                return null;
            if (emboss)
            {
                // The lambda reads geo.FarBox when the surface is finally built, so it also sees
                // the area that the hole rings below add through geo.Far.
                var roof = new F { Surface = () => pf.Offset(height, geo.FarBox), Role = "top" };
                roof.Loops.Add(highRing.Select(x => (x, 1)).ToArray());
                // The foot is the ring lying on the face, reversed with sense −1 so it runs
                // opposite to the roof's loop.
                geo.Foot = Enumerable.Reverse(lowRing).Select(x => (x, -1)).ToArray();
                foreach (var h in holes)
                {
                    if (!(h.Follow ? RingFollow(modeler, pf, h, lo, hi, geo, out var hLow, out var hHigh, out why)
                                   : Ring(modeler, pf, h, lo, hi, geo, out hLow, out hHigh, out why)))
                    { why = "a hole in it: " + why; return null; }
                    // Each hole's upper ring cuts an inner loop into the roof, and its lower ring,
                    // on the face, closes an island of the face itself.
                    roof.Loops.Add(hHigh.Select(x => (x, 1)).ToArray());
                    var island = new F { Surface = pf.Between, Role = "island" };
                    island.Loops.Add(Enumerable.Reverse(hLow).Select(x => (x, -1)).ToArray());
                    geo.Faces.Add(island);
                    geo.Floors.Add(island);
                }
                geo.Faces.Add(roof);
            }
            else
            {
                // In a pocket the roles swap: the low ring bounds the floor and the high ring,
                // lying on the face, becomes the foot.
                var floor = new F { Surface = () => pf.Offset(-height, geo.FarBox), Role = "floor" };
                floor.Loops.Add(Enumerable.Reverse(lowRing).Select(x => (x, -1)).ToArray());
                geo.Foot = highRing.Select(x => (x, 1)).ToArray();
                foreach (var h in holes)
                {
                    if (!(h.Follow ? RingFollow(modeler, pf, h, lo, hi, geo, out var hLow, out var hHigh, out why)
                                   : Ring(modeler, pf, h, lo, hi, geo, out hLow, out hHigh, out why)))
                    { why = "an island in it: " + why; return null; }
                    // A hole in a pocket leaves its low ring as an inner loop of the floor and
                    // caps its top with an island of the face.
                    floor.Loops.Add(Enumerable.Reverse(hLow).Select(x => (x, -1)).ToArray());
                    var island = new F { Surface = pf.Between, Role = "island" };
                    island.Loops.Add(hHigh.Select(x => (x, 1)).ToArray());
                    geo.Faces.Add(island);
                    geo.Floors.Add(island);
                }
                geo.Faces.Add(floor);
            }
            return geo;
        }

        /// <summary>
        /// Builds the walls for one outline: lower and upper edges in ring order, one wall face per
        /// side, and the vertices joining them, all added to geo. It returns false with a reason in
        /// why when a side cannot be lifted, drafted or fitted.
        /// </summary>
        static bool Ring(Modeler modeler, Picked pf, Stand p, double low, double high, PadGeo geo,
                         out E[] feet, out E[] tops, out string why)
        {
            // the direction a corner's point is drafted in: the sum of both sides' directions,
            // none where they nearly oppose each other
            Vec3 Mitre(Vec3 s1, Vec3 s2)
            {
                // With unit sides, nk is 1 + cos of their angle. Two perpendicular sides give nk =
                // 1 and a mitre of length √2, so the corner point moves as far out along each
                // side's normal as a plain side would. nk < 0.2 means the sides are more than
                // about 143° apart.
                var nk = 1 + s1.Dot(s2);
                return nk < 0.2 ? default(Vec3) : (s1 + s2) * (1 / nk);
            }

            feet = tops = null; why = null;
            var vertices = geo.Vertices;
            var edges = geo.Edges;
            var faces = geo.Faces;
            var ns = pf.Ns;
            var n = p.N;
            var across = p.X;
            var rightw = n.Cross(across);
            // The outline's outward direction at t: its tangent flattened against n and turned
            // by n; a vanishing tangent gives zero.
            Vec3 Outward(Vec3[] c, double[] kn, double t)
            {
                const double eps = 1e-4;
                double t0 = Math.Max(0, t - eps), t1 = Math.Min(1, t + eps);
                Vec3 d = SkinMath.CubicPoint(c, kn, t1) - SkinMath.CubicPoint(c, kn, t0);
                d -= n * d.Dot(n);
                return d.Length < 1e-15 ? default : n.Cross(d).Normalized();
            }
            // A wall edge: the outline lifted along n by the fitted heights lam; the wall between
            // the foot edge fp and the top edge tp, straight across at w.
            Vec3 EdgeAt(Vec3[] plan, double[] lam, double t, double[] kn) => SkinMath.CubicPoint(plan, kn, t) + n * SkinMath.SplineValue(lam, kn, t);
            Vec3 SheetAt(double t, double w, double[] kn, double[][] fit, Vec3[] fp, Vec3[] tp)
            {
                Vec3 p0 = EdgeAt(fp, fit[0], t, kn), p1 = EdgeAt(tp, fit[1], t, kn);
                return p0 + (p1 - p0) * w;
            }
            // The cubic through the poles c, its ends snapped onto the two vertices.
            Curve Snapped(Vec3[] c, double[] kn, Vec3 a0, Vec3 b0)
            {
                var q = (Vec3[])c.Clone();
                q[0] = a0; q[q.Length - 1] = b0;
                return Cubic(modeler, q, kn);
            }
            // a and b are the requested heights signed to the side the face's normals point to,
            // and are what OnLine searches for.
            double a = low * pf.NsSide, b = high * pf.NsSide;
            // u0 and v0 seed the parameter search on the face. They are carried from ring to ring
            // once a ring succeeds.
            ns.Project(p.First, out var u0, out var v0);

            var rings = new List<(Vec3[] Pts, double[] K, Vec3[] Box)>();
            if (p.Closed)
            {
                // A closed outline is cut at its half-way parameter into two rings, so the wall
                // gets two seams and two vertices on each edge.
                if (p.Sides[0].Item1.Length < 4) { why = "its outline has too few points"; return false; }
                SkinMath.SplitCurve(p.Sides[0].Item1, 0.5, out var fp, out var fk, out var tp, out var tk);
                if (fp.Length < 4 || tp.Length < 4) { why = "its outline has too few points"; return false; }
                rings.Add((fp, fk, null));
                rings.Add((tp, tk, null));
            }
            else
            {
                foreach (var s in p.Sides)
                {
                    var line = s.Item1;
                    var p0 = line[0];
                    var p1 = line[line.Length - 1];
                    bool straight = s.Item2 || line.Length <= 2;
                    // Sides are sampled at about StepLen spacing with at least 9 samples. For
                    // example, a side 10 long with StepLen 0.5 gives 21 samples, and a short side
                    // gives 9.
                    var samples = Math.Max(8, (int)Math.Ceiling((p1 - p0).Length / StepLen)) + 1;
                    SkinMath.AsCubic(straight ? new[] { p0, p1 } : line, samples, out var pts, out var knots);
                    // Straight sides keep their two end points as Box, which later selects a
                    // cylindrical wall and straight edges.
                    rings.Add((pts, knots, straight ? new[] { p0, p1 } : null));
                }
            }
            int k = rings.Count;
            var fs = new Vec3[k][];
            var ts = new Vec3[k][];
            // line_[i, 0] and line_[i, 1] mark whether side i's lower and upper edges may be plain
            // lines.
            var line_ = new bool[k, 2];

            bool pull = p.Tan > 0;
            var minus = new Vec3[k];
            var plus = new Vec3[k];
            if (pull)
                for (int i = 0; i < k; i++)
                {
                    // The outward direction at each ring's start and end feeds the corner mitres
                    // with the neighbouring rings.
                    minus[i] = Outward(rings[i].Pts, rings[i].K, 0);
                    plus[i] = Outward(rings[i].Pts, rings[i].K, 1);
                }
            // neat is true for an emboss. The drafted pen is always the one away from the face:
            // the upper one when embossing and the lower one in a pocket.
            bool neat = high != 0;
            var links = new V[k];
            var rechts = new V[k];

            double xLow = double.MaxValue, xHigh = double.MinValue;
            for (int i = 0; i < k; i++)
            {
                var (pts, knots, box) = rings[i];
                double ku0 = u0, kv0 = v0;
                // a ring whose edges stray off the face or whose draft misses the request is refined
                // and tried again, at most six times and while it carries no more than 3000 points
                for (var attempt = 0; ; attempt++)
                {
                    var units = SkinMath.Sites(knots);
                    int m = units.Length;
                    // Sites and the midpoints between them are interleaved. For example, 4 sites
                    // give a 7-entry grid with sites at even indices and midpoints at odd ones.
                    var grid = new double[2 * m - 1];
                    for (int s = 0; s < m; s++)
                    {
                        grid[2 * s] = units[s];
                        if (s + 1 < m) grid[2 * s + 1] = (units[s] + units[s + 1]) / 2;
                    }
                    var gx = new double[grid.Length];
                    var gy = new double[grid.Length];
                    // useLow and useHigh keep the parameters the lower pen's search ended at, for
                    // seeding the next ring.
                    double useLow = ku0, useHigh = kv0;
                    Vec3[] edge = null;
                    // The pen lying on the face is always evaluated first, so the drafted pass can
                    // read its heights through g. With a pull and no emboss, the upper pen goes
                    // first.
                    foreach (var andere in pull && !neat ? new[] { true, false } : new[] { false, true })
                    {
                        double otherU = ku0, otherV = kv0;
                        // this_ marks the drafted pass. In it, only sites are stepped out, and
                        // midpoints are filled later from the fitted edge.
                        bool this_ = pull && andere == neat;
                        var g = andere ? gx : gy;
                        Vec3[] here = this_ ? new Vec3[m] : null;
                        for (int j = 0; j < grid.Length; j++)
                        {
                            // The ends use the exact end points so neighbouring rings meet at the
                            // same corner.
                            var f = j == 0 ? pts[0] : j == grid.Length - 1 ? pts[pts.Length - 1] : SkinMath.CubicPoint(pts, knots, grid[j]);
                            if (this_)
                            {
                                if (j % 2 != 0) continue;
                                var dir = j == 0 ? Mitre(minus[i], plus[(i + k - 1) % k]) : j == grid.Length - 1 ? Mitre(plus[i], minus[(i + 1) % k]) : Outward(pts, knots, grid[j]);
                                // A zero direction comes from Mitre when two sides nearly oppose
                                // each other.
                                if (dir.Length < 1e-9) { why = "a corner too sharp for the draft"; return false; }
                                var offs = g[j];
                                var req = andere ? b : a;
                                // the other pen's slope along the side, central between the sites and
                                // one-sided at the ends
                                var um = Math.Max(0, j - 1);
                                var up = Math.Min(grid.Length - 1, j + 1);
                                var wm = um == 0 ? pts[0] : SkinMath.CubicPoint(pts, knots, grid[um]);
                                var wp = up == grid.Length - 1 ? pts[pts.Length - 1] : SkinMath.CubicPoint(pts, knots, grid[up]);
                                var len = (wp - wm).Length;
                                // tans is the slope of the other pen's height along the side, in
                                // height per length, taken over the two grid neighbours.
                                var tans = len > 1e-12 ? (g[up] - g[um]) / len : 0;
                                var sin = Math.Sin(Math.Atan(p.Tan));
                                var den = 1 - sin * sin * (1 + tans * tans);
                                if (den <= 0.01) { why = "a side climbs too steeply along the pull for the draft"; return false; }
                                // With a flat other pen, tans = 0 and horizontal reduces to p.Tan.
                                // For example, Tan 0.1 over a height difference of 2 gives a step
                                // of about 0.2 × Lean. A slope along the side enlarges the step,
                                // and den rejects slopes where it would blow up.
                                var horizontal = sin / Math.Sqrt(den);
                                // the out-step depends on the height over the face at the point it
                                // leads to, so the drafted point is iterated until it stops moving
                                var x = f;
                                var off = offs;
                                for (int it = 0; it < 6; it++)
                                {
                                    var u1 = otherU;
                                    var v1 = otherV;
                                    if (!SkinMath.OnLine(ns, req, x, across, rightw, ref u1, ref v1, out var y))
                                    { why = andere ? "its top does not lie over the face" : "its floor does not lie under the face"; return false; }
                                    off = (y - x).Dot(n);
                                    // The step is the height difference between this point's
                                    // target and the other pen, times the draft factor. Each new x
                                    // moves the point it projects to, hence the loop of at most
                                    // six rounds.
                                    var x2 = f + dir * (p.Lean * horizontal * Math.Abs(off - offs));
                                    var mv = (x2 - x).Length;
                                    x = x2;
                                    if (mv < 1e-11) break;
                                }
                                here[j / 2] = x;
                                f = x;
                            }
                            // For the undrafted pen this reads the height over the outline point.
                            // For the drafted pen it reads the height at the drafted point.
                            if (!SkinMath.OnLine(ns, andere ? b : a, f, across, rightw, ref otherU, ref otherV, out var p2))
                            {
                                why = (andere ? high : low) == 0 ? "its outline does not lie on the face"
                                    : (andere ? high : low) > 0 ? "its top does not lie over the face" : "its floor does not lie under the face";
                                return false;
                            }
                            (andere ? gy : gx)[j] = (p2 - f).Dot(n);
                            // Parameters of points away from the face widen the far box that the
                            // roof or floor surfaces are bounded by.
                            if ((andere ? high : low) != 0) geo.Far(otherU, otherV);
                        }
                        if (this_)
                        {
                            var coords = new[] { new double[m], new double[m], new double[m] };
                            for (int s = 0; s < m; s++) { coords[0][s] = here[s].X; coords[1][s] = here[s].Y; coords[2][s] = here[s].Z; }
                            // The drafted site points are interpolated on the ring's own knots, so
                            // the edge shares its parameterisation with the outline.
                            var splines = SkinMath.SplinesThrough(knots, coords);
                            if (splines == null) { why = "a side's drafted edge could not be fitted"; return false; }
                            edge = new Vec3[splines[0].Length];
                            for (int s = 0; s < edge.Length; s++) edge[s] = new Vec3(splines[0][s], splines[1][s], splines[2][s]);
                            // the drafted edge has to run the same way as the outline between
                            // neighbouring grid sites; where it turns back, it folds
                            for (int s = 0; s + 1 < grid.Length; s++)
                            {
                                var eh0 = SkinMath.CubicPoint(edge, knots, grid[s + 1]) - SkinMath.CubicPoint(edge, knots, grid[s]);
                                var kn0 = SkinMath.CubicPoint(pts, knots, grid[s + 1]) - SkinMath.CubicPoint(pts, knots, grid[s]);
                                // The two chords must agree in direction to within about 87°,
                                // since a dot of 0.05 × both lengths is the limit. Otherwise the
                                // drafted edge runs backwards there.
                                if (eh0.Dot(kn0) <= 0.05 * kn0.Length * eh0.Length)
                                { why = "a rounding too tight for the draft (its drafted edge folds)"; return false; }
                            }
                            // the midpoints' heights are read over the fitted edge itself
                            var u2 = otherU;
                            var v2 = otherV;
                            for (int j = 1; j < grid.Length; j += 2)
                            {
                                var f = SkinMath.CubicPoint(edge, knots, grid[j]);
                                if (!SkinMath.OnLine(ns, andere ? b : a, f, across, rightw, ref u2, ref v2, out var p2))
                                { why = andere ? "its top does not lie over the face" : "its floor does not lie under the face"; return false; }
                                (andere ? gy : gx)[j] = (p2 - f).Dot(n);
                                geo.Far(u2, v2);
                            }
                        }
                        // Only the lower pen's last parameters are kept as the seed, whichever
                        // order the passes ran in.
                        if (!andere) { useLow = otherU; useHigh = otherV; }
                    }
                    // the heights at the sites are fitted, and the fit is checked at the midpoints
                    double otherErr = 0;
                    var pens = new[] { new double[m], new double[m] };
                    for (int s = 0; s < m; s++)
                    {
                        pens[0][s] = gx[2 * s];
                        pens[1][s] = gy[2 * s];
                    }
                    // Both pens' heights are interpolated through the sites only, so the midpoints
                    // serve as an independent check.
                    var fit = SkinMath.SplinesThrough(knots, pens);
                    if (fit == null) { why = "a side's edges could not be fitted"; return false; }
                    // otherErr is the largest miss at a midpoint, in model units. The failure
                    // message reports it ×1e9 as nanometres.
                    for (int j = 1; j < grid.Length; j += 2)
                        otherErr = Math.Max(otherErr, Math.Max(Math.Abs(SkinMath.SplineValue(fit[0], knots, grid[j]) - gx[j]),
                                                               Math.Abs(SkinMath.SplineValue(fit[1], knots, grid[j]) - gy[j])));
                    // the draft of the fitted wall: the angle of its tangent plane with the pull,
                    // read at every grid site at both pens and halfway between them
                    var angle = double.MaxValue;
                    // The angle is measured only when the heights already fit. Otherwise it stays
                    // MaxValue and the retry message falls to the height error.
                    if (pull && otherErr <= 2e-9)
                    {
                        var fp = neat ? pts : edge;
                        var tp = neat ? edge : pts;
                        foreach (var g_ in grid)
                            foreach (var s_ in new[] { 0.0, 0.5, 1.0 })
                            {
                                var h = 1e-5;
                                var loU = Math.Max(0, g_ - h);
                                var hiU = Math.Min(1, g_ + h);
                                // dv is the wall's tangent along the side, from a finite
                                // difference clamped to the parameter range [0, 1]. wv runs from
                                // foot to top at the same site.
                                var dv = SheetAt(hiU, s_, knots, fit, fp, tp) - SheetAt(loU, s_, knots, fit, fp, tp);
                                var wv = EdgeAt(tp, fit[1], g_, knots) - EdgeAt(fp, fit[0], g_, knots);
                                var cv = dv.Cross(wv);
                                if (cv.Length < 1e-30) continue;
                                var basis = Outward(pts, knots, g_);
                                // The normal is turned away from the outline's outward direction,
                                // so a properly drafted wall gives a positive angle against n.
                                if (cv.Dot(basis) > 0) cv = -cv;
                                angle = Math.Min(angle, Math.Asin(Math.Max(-1, Math.Min(1d, cv.Normalized().Dot(n)))));
                            }
                    }
                    // Without a pull every fit passes the draft test. With one, the smallest
                    // sampled angle may fall short of atan(Tan) by at most DraftSlack.
                    var draftOk = !pull || angle >= Math.Atan(p.Tan) - DraftSlack;
                    if (otherErr <= 2e-9 && draftOk)
                    {
                        var gxF = fit[0];
                        var gyF = fit[1];
                        fs[i] = new Vec3[pts.Length];
                        ts[i] = new Vec3[pts.Length];
                        // The drafted pen takes the fitted edge as its base and the other pen
                        // takes the outline. Each point is then lifted by the j-th coefficient of
                        // its height fit.
                        var po = pull && !neat ? edge : pts;
                        var he = pull && neat ? edge : pts;
                        for (int j = 0; j < pts.Length; j++)
                        {
                            fs[i][j] = po[j] + n * gxF[j];
                            ts[i][j] = he[j] + n * gyF[j];
                        }
                        for (int j = 0; j < grid.Length; j++)
                        {
                            // xLow and xHigh gather the height range of all accepted rings, which
                            // sets the extent of the swept walls below.
                            xLow = Math.Min(xLow, Math.Min(gx[j], gy[j]));
                            xHigh = Math.Max(xHigh, Math.Max(gx[j], gy[j]));
                        }
                        // a straight side whose heights change linearly along it gets straight edges
                        if (box != null && !pull)
                            for (int e = 0; e < 2; e++)
                            {
                                var gg = e == 0 ? gxF : gyF;
                                double spread = 0;
                                // The spread is the largest departure of the height coefficients
                                // from a straight run between their end values, measured over the
                                // site parameters.
                                for (int r = 0; r < m; r++) spread = Math.Max(spread, Math.Abs(gg[r] - (gg[0] + (gg[m - 1] - gg[0]) * units[r])));
                                line_[i, e] = spread < 1e-10;
                            }
                        u0 = useLow;
                        v0 = useHigh;
                        break;
                    }
                    // A ring is refined at most six times, and no longer once it holds more than
                    // 3000 points. The message names the height error when that failed, and
                    // otherwise the draft.
                    if (attempt >= 6 || pts.Length > 3000)
                    { why = otherErr > 2e-9 ? $"a side's edge stays {otherErr * 1e9:0.#} nm off the face"
                                            : $"a drafted wall keeps only {angle * 180 / Math.PI:0.##}° (a rounding too tight for the draft)"; return false; }
                    // Refining inserts knots, giving the next attempt more sites and midpoints to
                    // fit and check.
                    SkinMath.Refine(pts, knots, out pts, out knots);
                    _refined++;
                    continue;
                }
                _runs++; _edgePoints += pts.Length;
                // The refined points and knots are stored back so the edges and walls use the ring
                // that passed.
                rings[i] = (pts, knots, box); // the refined ring, for the faces below
            }

            // the vertices, in order, and the edge of every height that joins them
            for (int i = 0; i < k; i++) { links[i] = new V { P = fs[i][0] }; rechts[i] = new V { P = ts[i][0] }; vertices.Add(links[i]); vertices.Add(rechts[i]); }
            // The last point of every ring is set to the next ring's first vertex, so the rings
            // close exactly. For example, with two rings, ring 1 ends where ring 0 starts.
            for (int i = 0; i < k; i++) { int j = (i + 1) % k; fs[i][fs[i].Length - 1] = links[j].P; ts[i][ts[i].Length - 1] = rechts[j].P; }
            var lowers = new E[k];
            var uppers = new E[k];
            var vertikal = new E[k];
            for (int i = 0; i < k; i++)
            {
                var f = fs[i];
                var t = ts[i];
                int j = (i + 1) % k;
                var kn = rings[i].K;
                // These copies are declared inside the loop, so each closure captures the end
                // points of its own side.
                var f0_ = links[i].P;
                var f1_ = links[j].P;
                var t0_ = rechts[i].P;
                var t1_ = rechts[j].P;
                lowers[i] = new E { Curve = line_[i, 0] ? new Func<Curve>(() => Line(modeler, f0_, f1_)) : () => Snapped(f, kn, f0_, f1_), A = links[i], B = links[j] };
                uppers[i] = new E { Curve = line_[i, 1] ? new Func<Curve>(() => Line(modeler, t0_, t1_)) : () => Snapped(t, kn, t0_, t1_), A = rechts[i], B = rechts[j] };
                // The vertical edge at each ring's start is a straight line from foot to top, and
                // is shared by this wall and the previous one.
                vertikal[i] = new E { Curve = () => Line(modeler, f0_, t0_), A = links[i], B = rechts[i] };
                edges.Add(lowers[i]);
                edges.Add(uppers[i]);
                edges.Add(vertikal[i]);
            }

            // the surface of every wall: ruled between the two edges where the wall is drafted,
            // a cylinder along a straight side, and otherwise the outline swept along the normal
            double lo = xLow - 0.0002, hi = xHigh + 0.0002; // the ends 0.2 mm past where the lines lie
            for (int i = 0; i < k; i++)
            {
                int j = (i + 1) % k;
                var f = new F();
                if (pull)
                {
                    var foot = fs[i];
                    var top = ts[i];
                    var kk = rings[i].K;
                    var net = new double[foot.Length, 4, 3];
                    for (int x = 0; x < foot.Length; x++) for (int i2 = 0; i2 < 4; i2++)
                    {
                        // The ruled net runs from 10% below the foot to 10% past the top (−0.1 to
                        // 1.1), so the wall surface overhangs both edges it is trimmed by.
                        var y = foot[x] + (top[x] - foot[x]) * (-0.1 + 1.2 * i2 / 3.0);
                        net[x, i2, 0] = y.X; net[x, i2, 1] = y.Y; net[x, i2, 2] = y.Z;
                    }
                    f.Surface = () => DisplaceWriter.Create(modeler, net, kk, BsplineFit.Knots(4, 3));
                }
                else if (rings[i].Box != null)
                {
                    var origin = rings[i].Box[0];
                    var d = (rings[i].Box[1] - origin).Normalized();
                    var right = d.Cross(n).Normalized();
                    f.Surface = () => modeler.CreatePlanarSurface2(origin.ToArray(), right.ToArray(), d.ToArray()) as Surface;
                }
                else
                {
                    var line = rings[i].Pts;
                    var kk = rings[i].K;
                    var net = new double[line.Length, 4, 3];
                    for (int x = 0; x < line.Length; x++) for (int i2 = 0; i2 < 4; i2++)
                    {
                        // Swept walls span the gathered height range plus the margin along n, from
                        // lo to hi.
                        var y = line[x] + n * (lo + (hi - lo) * i2 / 3.0);
                        net[x, i2, 0] = y.X; net[x, i2, 1] = y.Y; net[x, i2, 2] = y.Z;
                    }
                    f.Surface = () => DisplaceWriter.Create(modeler, net, kk, BsplineFit.Knots(4, 3));
                }
                // The loop runs along the foot, up the next corner, back along the top and down
                // its own corner, so the senses alternate between 1 and −1.
                f.Loops.Add(new[] { (lowers[i], 1), (vertikal[j], 1), (uppers[i], -1), (vertikal[i], -1) });
                f.Role = "wall";
                faces.Add(f);
            }

            // Pad reads the lower edges as the low ring and the upper edges as the high ring.
            feet = lowers;
            tops = uppers;
            return true;
        }
    }
}
