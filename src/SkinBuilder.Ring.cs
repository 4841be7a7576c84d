/*
 * Turns a picked face and an outline on it into a closed ring of wall patches, and prepares the
 * face for offsetting. ReadFace runs first: it reads the face's NURBS net from SOLIDWORKS, checks
 * that net against SOLIDWORKS' own surface, settles which side looks out of the material and
 * chooses how the face is offset. For that it may swap in a surface of revolution from
 * SpunRevolved or, for a torus, from SpunTorus, each checked for direction by LooksAlong.
 * RingFollow then takes the resulting Picked face and walks each outline side across the face's
 * parameters. It fits foot and top edges on the low and high offsets, refining until they hold
 * within 2 nm, and joins the sides end to start into vertices, edges and walls in the shared
 * PadGeo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools {

internal static partial class SkinBuilder {
    static bool RingFollow(Modeler modeler, Picked pf, Stand p, double low, double high, PadGeo geo,
                           out E[] feet, out E[] tops, out string why) {
        why = null; feet = null; tops = null;
        var ns = pf.Ns;
        // NsSide is +1 when the net's normal agrees with the outward direction ReadFace was given
        // and -1 otherwise, so multiplying flips both offset distances for nets that look inwards.
        double lowSide = low * pf.NsSide, highSide = high * pf.NsSide;
        // Holds the parameters reached at the end of the last accepted side, so the next side's
        // search starts where the previous one ended.
        double lastU = 0, lastV = 0;
        // Only the very first Locate call is unseeded; every later search starts from the point
        // before it.
        bool seeded = false;
        // The net's parameters of a point of the outline, searched afresh or from the last ones;
        // false when the point does not lie on the net within 1e-6.
        bool Locate(Vec3 q, ref double u0, ref double v0, bool fresh) {
            if (fresh) ns.Project(q, out u0, out v0); else ns.ProjectFrom(q, ref u0, ref v0);
            return (ns.Point(u0, v0) - q).Length <= 1e-6;
        }
        var starts = new List<(Vec3[], double[])>();
        if (p.Closed) {
            // A closed outline has a single side, split at half its parameter into two halves, so
            // the ring still has two sides and two rises; fewer than 4 points cannot be split.
            if (p.Sides[0].Item1.Length < 4) { why = "its outline has too few points"; return false; }
            Vec3[] far, sids; double[] kf, ks;
            SkinMath.SplitCurve(p.Sides[0].Item1, .5, out far, out kf, out sids, out ks);
            starts.Add((far, kf)); starts.Add((sids, ks));
        } else foreach (var (outline, goesRound) in p.Sides) {
            var sol = outline;
            // A side that goes round, or has only two points, is fitted as the straight chord
            // between its ends; any other side is fitted through all its points.
            bool simple = goesRound || sol.Length <= 2;
            double length = (sol[sol.Length - 1] - sol[0]).Length;
            Vec3[] a; double[] knots;
            SkinMath.AsCubic(simple ? new[] { sol[0], sol[sol.Length - 1] } : sol,
                Math.Max(8, (int)Math.Ceiling(length / (StepLen * 1000))) + 1, out a, out knots);
            starts.Add((a, knots));
        }

        int sidesN = starts.Count;
        Vec3[][] far0 = new Vec3[sidesN][], small0 = new Vec3[sidesN][];

        // Each side's foot and top edges: fitted through the offset points, refined until they stay on the offset surfaces
        for (int s = 0; s < sidesN; s++) {
            var (pts, knots) = starts[s];
            int tries = 0;
            while (true) {
                double[] sites = SkinMath.Sites(knots);
                int count = sites.Length;
                // Sites are interleaved with their midpoints: 5 sites give 9 parameters, the sites
                // at even indices and the midpoints at odd ones.
                double[] at = new double[2 * count - 1];
                for (int k = 0; k < count; k++) {
                    at[2 * k] = sites[k];
                    if (k + 1 < count) at[2 * k + 1] = (sites[k] + sites[k + 1]) / 2;
                }
                var foot = new Vec3[at.Length];
                var top = new Vec3[at.Length];
                // Every try restarts from the same seed, so a refined retry repeats the walk
                // rather than continuing from where a failed try stopped.
                double u = lastU, v = lastV;
                for (int k = 0; k < at.Length; k++) {
                    // The two ends use the side's own first and last points directly, so the ends
                    // are exact and are not evaluated from the cubic.
                    Vec3 q = k == 0 ? pts[0]
                           : k == at.Length - 1 ? pts[pts.Length - 1]
                           : SkinMath.CubicPoint(pts, knots, at[k]);
                    if (!Locate(q, ref u, ref v, !seeded)) { why = "its outline leaves the face"; return false; }
                    seeded = true;
                    // Foot and top come from the same (u, v), so each top point lies straight
                    // above its foot point at the two offset distances.
                    foot[k] = SkinMath.Offset(ns, u, v, lowSide);
                    top[k] = SkinMath.Offset(ns, u, v, highSide);
                    geo.Far(u, v);
                }
                // Six rows hold foot x, y, z and top x, y, z, filled only from the sites at even
                // indices; the fit interpolates those, leaving the midpoints as independent
                // checks.
                var rows = new double[6][];
                for (int r = 0; r < 6; r++) rows[r] = new double[count];
                for (int k = 0; k < count; k++) {
                    var fp = foot[2 * k]; var tp = top[2 * k];
                    rows[0][k] = fp.X; rows[1][k] = fp.Y; rows[2][k] = fp.Z;
                    rows[3][k] = tp.X; rows[4][k] = tp.Y; rows[5][k] = tp.Z;
                }
                double[][] fit = SkinMath.SplinesThrough(knots, rows);
                Vec3 Fitted(int which, double t) => new Vec3(SkinMath.SplineValue(fit[3 * which], knots, t),
                                                             SkinMath.SplineValue(fit[3 * which + 1], knots, t),
                                                             SkinMath.SplineValue(fit[3 * which + 2], knots, t));
                if (fit == null) { why = "a side's edges could not be fitted"; return false; }
                // The fit is judged at the midpoints only, taking the worst distance of either
                // fitted curve from its true offset point.
                double off = 0;
                for (int k = 1; k < at.Length; k += 2)
                    off = Math.Max(off, Math.Max((Fitted(0, at[k]) - foot[k]).Length, (Fitted(1, at[k]) - top[k]).Length));
                if (off <= 2e-9) {
                    // On success the fit's coefficients become the side's foot and top poles,
                    // sharing the side's knot vector.
                    far0[s] = new Vec3[fit[0].Length];
                    small0[s] = new Vec3[fit[0].Length];
                    for (int k = 0; k < fit[0].Length; k++) {
                        far0[s][k] = new Vec3(fit[0][k], fit[1][k], fit[2][k]);
                        small0[s][k] = new Vec3(fit[3][k], fit[4][k], fit[5][k]);
                    }
                    // The parameters are kept only from an accepted try, so a failed try never
                    // moves the next side's seed.
                    lastU = u; lastV = v;
                    break;
                }
                // The loop gives up after 8 refinements, or once the side has grown past 4000
                // points, and reports the last deviation in nanometres.
                if (tries >= 8 || pts.Length > 4000) {
                    why = "a side's edge stays " + (off * 1e9).ToString("0.#") + " nm off its surface";
                    return false;
                }
                // Refine replaces the points and knots with a finer set, and the next pass
                // resamples sites and midpoints from them.
                SkinMath.Refine(pts, knots, out pts, out knots);
                _refined++;
                tries++;
            }
            _runs++;
            _edgePoints += pts.Length;
            // The refined knots are stored back so the edges and walls below use exactly the knots
            // the poles were fitted on.
            starts[s] = (pts, knots);
        }

        // Every failure return lies above this point, so geo receives no vertex, edge or face from
        // a call that returns false.
        var footAt = new V[sidesN];
        var topAt = new V[sidesN];
        for (int s = 0; s < sidesN; s++) {
            footAt[s] = new V { P = far0[s][0] };
            topAt[s] = new V { P = small0[s][0] };
            geo.Vertices.Add(footAt[s]);
            geo.Vertices.Add(topAt[s]);
        }
        // Each side ends exactly where the next begins
        for (int s = 0; s < sidesN; s++) {
            // The last pole of each side is overwritten with the first pole of the next side,
            // wrapping round, so the ring closes exactly. For a closed outline split in two, half
            // 1 ends where half 0 begins.
            int next = (s + 1) % sidesN;
            far0[s][far0[s].Length - 1] = footAt[next].P;
            small0[s][small0[s].Length - 1] = topAt[next].P;
        }

        var footEdges = new E[sidesN];
        var topEdges = new E[sidesN];
        var rises = new E[sidesN];
        for (int s = 0; s < sidesN; s++) {
            int next = (s + 1) % sidesN;
            Vec3[] footPoles = far0[s], topPoles = small0[s];
            double[] sideKnots = starts[s].Item2;
            Vec3 footStart = footAt[s].P, topStart = topAt[s].P;
            Curve FootCurve() => Cubic(modeler, footPoles, sideKnots);
            Curve TopCurve() => Cubic(modeler, topPoles, sideKnots);
            Curve RiseCurve() => Line(modeler, footStart, topStart);
            footEdges[s] = new E { Curve = FootCurve, A = footAt[s], B = footAt[next] };
            topEdges[s] = new E { Curve = TopCurve, A = topAt[s], B = topAt[next] };
            // The rise of side s runs from its foot vertex up to its top vertex at the side's
            // start, so side s - 1 uses it as its closing rise.
            rises[s] = new E { Curve = RiseCurve, A = footAt[s], B = topAt[s] };
            geo.Edges.Add(footEdges[s]);
            geo.Edges.Add(topEdges[s]);
            geo.Edges.Add(rises[s]);
        }

        // One wall per side, its net reaching a little past the foot and the top
        for (int s = 0; s < sidesN; s++) {
            int next = (s + 1) % sidesN;
            Vec3[] foot = far0[s], top = small0[s];
            double[] wallKnots = starts[s].Item2;
            var net = new double[foot.Length, 4, 3];
            for (int k = 0; k < foot.Length; k++)
                for (int r = 0; r < 4; r++) {
                    Vec3 q = foot[k] + (top[k] - foot[k]) * (-0.1 + 1.2 * r / 3.0);
                    net[k, r, 0] = q.X;
                    net[k, r, 1] = q.Y;
                    net[k, r, 2] = q.Z;
                }
            Surface WallSurface() => DisplaceWriter.Create(modeler, net, wallKnots, BsplineFit.Knots(4, 3));
            var wall = new F { Surface = WallSurface, Role = "wall" };
            // The loop runs foot forward, the next side's rise upward, the top edge backward and
            // its own rise downward: footAt[s] → footAt[next] → topAt[next] → topAt[s] →
            // footAt[s].
            wall.Loops.Add(new[] { (footEdges[s], 1), (rises[next], 1), (topEdges[s], -1), (rises[s], -1) });
            geo.Faces.Add(wall);
        }

        // Both arrays stay index-aligned with the sides, side 0 first.
        feet = footEdges; tops = topEdges;
        return true;
    }

    // Any face as something to build upon: where it is now, a surface that is exactly it, and how to offset it
    static Picked ReadFace(Modeler modeler, Face2 face, Stand first, out string why) {
        // Formats the torus parameters to six decimals for the logs: "none" when there are none,
        // or the exception's message if reading them throws.
        string Tp(Surface sf) { try { return (sf?.TorusParams as double[]) is double[] tp
                                             ? string.Join(" ", tp.Select(bi => bi.ToString("0.######"))) : "none"; }
                                catch (Exception e) { return e.Message; } }
        // Returns null with why set on any failing check. Otherwise it returns a Picked face whose
        // Between and Offset handlers have been chosen by the face's sense, its kind code and the
        // flags.
        why = null;
        Surface surf = Hold(face.GetSurface() as Surface);
        if (surf == null) { why = "it has no surface"; return null; }
        int kindCode = surf.Identity();
        double[] uv = face.GetUVBounds() as double[];
        double[] raw = null;
        string rawErr = null;
        // The net is requested over the face's UV bounds at a tolerance of 1e-7, then at the
        // looser 1e-6. The first result wins, and the last exception message is kept for why.
        foreach (double rtol in new[] { 1e-7, 1e-6 }) {
            try { raw = surf.GetBSurfParams2(false, false,
                        new double[] { uv[0], uv[1], uv[2], uv[3] }, rtol, out _) as double[]; }
            catch (Exception e) { rawErr = e.Message; }
            if (raw != null) break;
        }
        if (raw == null) { why = string.Format("SOLIDWORKS does not describe its surface (kind {0}{1})",
                                               kindCode, rawErr != null ? ", " + rawErr : ""); return null; }
        NurbsSurface ns;
        try { ns = NurbsSurface.FromPacked(raw, true); } catch (Exception e) { why = e.Message; return null; }
        // The face's state for the surfaces handed out below.
        var held = new TopHolder { ns = ns, first = first, raw = raw, modeler = modeler, surf = surf, bsurf = kindCode == 4006 };

        if (FollowWalls && Dump)
            Log.Info("Relief", string.Format("skin spike: face kind {0}, net {1} × {2} (orders {3} / {4}, dim {5}), periodic u {6} v {7}, ",
                kindCode, ns.NU, ns.NV, ns.UOrder, ns.VOrder, ns.Dim, ns.UPeriodic, ns.VPeriodic)
                + string.Format("u {0:0.####} … {1:0.####}, v {2:0.####} … {3:0.####}; its ends meet: u {4:0.#} nm, v {5:0.#} nm apart; "
                                + "face uv {6:0.####} … {7:0.####} / {8:0.####} … {9:0.####}",
                    ns.UMin, ns.UMax, ns.VMin, ns.VMax,
                    held.SideSpread(true) * 1e9, held.SideSpread(false) * 1e9,
                    uv[0], uv[1], uv[2], uv[3]));

        // Our reading of the net against SOLIDWORKS' own surface, at 4 × 4 inner points
        double read_error = 0;
        // Samples i/5 and j/5 for 1 to 4, so 0.2, 0.4, 0.6 and 0.8 in each direction, interior
        // points only. A gap above 2 nm means the net is not the surface itself.
        for (int i = 1; i < 5; i++) for (int j = 1; j < 5; j++) {
            var px = ns.PointAt01(i / 5.0, j / 5.0); var resu = surf.GetClosestPointOn(px.X, px.Y, px.Z) as double[];
            if (resu == null || resu.Length < 3) { why = "its surface could not be compared with ours"; return null; }
            read_error = Math.Max(read_error, (new Vec3(resu[0], resu[1], resu[2]) - px).Length);
        }
        if (read_error > 2e-9) { why = string.Format("its surface is only described within {0:0.#} nm (not a plane or a B-spline surface)", read_error * 1e9); return null; }

        // By default the shape's first point and its normal serve. With FollowWalls, the probe
        // nearest that point by Vec3.Distance01 supplies both instead.
        var point = first.First; var away = first.N;
        if (FollowWalls && first.Probes != null && first.Probes.Count > 0) {
            var chosen = first.Probes.OrderBy(q => Vec3.Distance01(q.Item1, first.First)).First();
            point = chosen.Item1; away = chosen.Item2;
        }
        ns.Project(point, out double cu, out double cv);
        var onFace = ns.Point(cu, cv);
        held.onFace = onFace;
        // The projected point must land within 1e-6 of the chosen point, otherwise the point is
        // not on this face's surface.
        if ((onFace - point).Length > 1e-6) { why = "a shape's point was not found on its surface"; return null; }

        // sense: whether the net's normal and the surface's normal look out of the material
        var unitN = ns.Normal(cu, cv);
        // A zero dot product counts as looking out (+1).
        double nsSide = unitN.Dot(away) >= 0 ? +1 : -1;
        held.nsSide = nsSide;
        // The first three values of SOLIDWORKS' own evaluation are used as its normal; senseOut
        // records whether that normal looks along the outward direction.
        double[] er = (surf as ISurface).EvaluateAtPoint(onFace.X, onFace.Y, onFace.Z) as double[];
        if (er == null || er.Length < 3) { why = "its surface has no normal there"; return null; }
        var nrm = new Vec3(er[0], er[1], er[2]);
        bool senseOut = nrm.Dot(away) >= 0;
        bool senseFace = face.FaceInSurfaceSense();
        if (Dump && senseFace != senseOut)
            Log.Info("Relief", string.Format("skin: face kind {0}: the probe says the face looks {1} its surface's normal, the face itself {2} (taken)",
                kindCode, senseOut ? "along" : "against", senseFace ? "along" : "against"));
        if (FaceSense) senseOut = senseFace; // our way of telling out from in is not always SOLIDWORKS' way: trust the face

        if (FollowWalls && Dump && kindCode == 4005) {
            var copied = (surf as ISurface).Copy() as Surface;
            Log.Info("Relief", string.Format("skin spike: torus — outward {0:0.###} {1:0.###} {2:0.###}; the face's surface: normal {3}, params {4}; its copy: normal {5}, params {6}; face in its surface's sense {7}",
                away.X, away.Y, away.Z, held.PointOnText(surf), Tp(surf), held.PointOnText(copied), Tp(copied), senseFace));
        }

        var pf = new Picked { Face = face, Ns = ns, NsSide = nsSide, Sw = surf, Kind = kindCode };
        bool patch_kind = kindCode == 4006;
        var sharedTops = new Dictionary<double, Surface>();
        held.sharedTops = sharedTops;
        pf.Fresh = held.ClearSharedTops;
        // With FollowWalls and OwnNet, any face that is neither the 4001 plane nor kind 4006 skips
        // the first two branches and is offset from its own net, even when it already looks out.
        bool owndet = FollowWalls && OwnNet && kindCode != 4001 && !patch_kind;
        // The branches are tried in order: a face looking out keeps its surface; a plane looking
        // in uses the plane's data; kind 4006, or any face under FollowWalls, uses its net;
        // anything else is refused.
        if (senseOut && !owndet) {
            pf.Between = held.SurfaceCopy;
            pf.Offset = held.OffsetCopyTop;
        } else if (kindCode == 4001 && !owndet) { // a plane looking against its surface's normal: made from the plane's own data
            var nrm2 = new Vec3(-er[0], -er[1], -er[2]).Normalized();
            var along = (Math.Abs(nrm2.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0)).Cross(nrm2).Normalized();
            var plane = new PlaneTop { nrm = nrm2, along = along, parent = held };
            pf.Between = plane.BasePlane;
            pf.Offset = plane.OffsetPlane;
        } else if (patch_kind || FollowWalls) { // any other surface: made from its own net, turned round where it looks inwards
            var from = nsSide > 0 ? raw : SkinMath.SwappedPacked(raw);
            var patch = new PackedTop { data = from, parent = held };
            pf.Between = patch.WholePacked;
            pf.Offset = patch.OffsetPacked;
        } else { why = "it looks against its surface's normal, and the surface is no plane or B-spline surface"; return null; }

        // (FollowWalls) a surface of revolution rebuilt from the face's net, or from the torus' arc
        bool shaped = kindCode == 4001 || kindCode == 4002 || kindCode == 4003 || kindCode == 4004;
        // A revolved rebuild is tried for codes outside 4001–4004 when FollowWalls and
        // SpinRevolved are set, and for those codes too only with SpinAnalytic.
        bool revolved = FollowWalls && SpinRevolved && (!shaped || SpinAnalytic);
        if (revolved) {
            string why2;
            var spun = SpunRevolved(modeler, ns, onFace, away, out why2);
            // The torus arc is a fallback, tried only for kind 4005 with SpinTorus after the
            // net-based rebuild failed.
            if (spun == null && kindCode == 4005 && SpinTorus) {
                Log.Info("Relief", "skin spike: not revolved from its net (" + why2 + "); the torus' arc instead");
                spun = SpunTorus(modeler, surf, ns, onFace, away, out why2);
            }
            if (spun != null) {
                // A successful rebuild replaces the handlers chosen above; a failed one leaves
                // them in place.
                var rebuilt = new SpunTop { spun = spun, parent = held };
                pf.Between = rebuilt.SpunCopy; pf.Offset = rebuilt.OffsetSpun;
            } else if (Dump) Log.Info("Relief", string.Format("skin: face kind {0} not revolved: ", kindCode) + why2);
        }
        return pf;
    }

    // The face as a surface of revolution: its meridian from the net, revolved round the axis its rows are circles about
    static Surface SpunRevolved(Modeler modeler, NurbsSurface ns, Vec3 at, Vec3 outward, out string why) {
        // Checks run in order: the net closes, its closing direction is clamped, its rows are
        // coaxial circles. Only then is the meridian built and revolved, its direction chosen and
        // the result compared with the net.
        why = null;
        // Around the closing direction the shape must be a circle at every height, and its axis one axis:
        // checked at three heights and several places around
        bool aroundU;
        // Closing along u is preferred; either direction must close within 1 nm at all nine
        // samples.
        if      (Gap(true)  < 1e-9) aroundU = true;
        else if (Gap(false) < 1e-9) aroundU = false;
        else { why = "it does not close on itself"; return null; }
        if (!ns.Clamped(aroundU)) { why = "its closing direction is not clamped"; return null; }

        Vec3 axisPoint = new Vec3(0, 0, 0), axisDir = new Vec3(0, 0, 1); bool have = false;
        double worst = 0;
        foreach (double profile in new[] { 0.3, 0.5, 0.7 }) {
            Vec3 ring, axis;
            // Each ring's centre and axis come from three points a third of the way apart around
            // it; collinear points give no circle.
            if (!Circle(At(profile, 0), At(profile, 1.0/3), At(profile, 2.0/3), out ring, out axis)) {
                why = "a row around is no circle (its points in a line)"; return null;
            }
            double offAxis; // a circle at every place, its axis one axis
            if (!have) { axisPoint = ring; axisDir = axis; have = true; }
            else {
                // Axes count as parallel when 1 - |cos| stays within 1e-12, so opposite directions
                // also pass.
                if (1 - Math.Abs(axis.Dot(axisDir)) > 1e-12) { why = "its rows are circles about different axes"; return null; }
                var d = ring - axisPoint;
                // Takes the part of the centre offset perpendicular to the first axis, that is,
                // this ring centre's distance from the first axis line.
                offAxis = (d - axisDir * d.Dot(axisDir)).Length;
                worst = Math.Max(worst, offAxis);
            }
            // Scale is the radius at around 0; every sample must keep that radius and have no
            // component along the axis, so it lies in the circle's plane.
            double scale = (At(profile, 0) - ring).Length;
            foreach (double around in new[] { TopMargin, 0.25, 0.5, 0.8, 0.95 }) {
                var off = At(profile, around) - ring;
                worst = Math.Max(worst, Math.Max(Math.Abs(off.Length - scale), Math.Abs(off.Dot(axisDir))));
            }
        }
        if (worst > 2e-9) { why = string.Format("it is no surface of revolution ({0:0.#} nm off)", worst * 1e9); return null; }

        // The meridian is the control row at index 0 running across the closing direction, with
        // that direction's knots and order.
        var line = ns.ControlLine(!aroundU, 0);
        var knots = (aroundU ? ns.VKnots : ns.UKnots).ToArray();
        int order = aroundU ? ns.VOrder : ns.UOrder;
        string fail;

        // Revolve the meridian one way; if it does not look out of the material, the other way
        fail = null;
        var cls = Spin(false);
        if (cls == null) { why = fail; return null; }
        string how;
        double along = LooksAlong(cls, at, outward, out how);
        var spun = cls;
        // Written as !(along > .5) so a NaN, meaning the direction could not be read, also leads
        // to trying the reversed meridian.
        if (!(along > .5)) {
            var rev = Spin(true);
            double alongRev = rev == null ? double.NaN : LooksAlong(rev, at, outward, out _);
            Log.Info("Relief", string.Format("skin spike: the meridian reversed: along the outward {0:0.###} (first {1:0.###}: {2})", alongRev, along, how));
            if (rev == null || !(alongRev > .5)) { why = fail ?? "neither way of its meridian looks out of the material"; return null; }
            spun = rev;
        }

        // The revolved surface against the face's net
        double spinWorst = 0;
        // A 7 × 7 grid from 0 to 1 in steps of 1/6, so unlike the read check it includes the net's
        // edges.
        for (int i = 0; i <= 6; i++) for (int j = 0; j <= 6; j++) {
            var p = ns.PointAt01(i / 6.0, j / 6.0);
            var r = (spun as ISurface).GetClosestPointOn(p.X, p.Y, p.Z) as double[];
            if (r == null || r.Length < 3) { why = "the revolved surface could not be compared with the face"; return null; }
            spinWorst = Math.Max(spinWorst, (new Vec3(r[0], r[1], r[2]) - p).Length);
        }
        if (Dump) Log.Info("Relief", string.Format("skin: revolved (around {0}, the meridian {1} points of order {2}, the rows' axis within {3:0.##} nm; the surface {4:0.##} nm off the face's net): {5}",
            aroundU ? "u" : "v", line.Length, order, worst * 1e9, spinWorst * 1e9, how));
        if (spinWorst > 2e-9) { why = string.Format("the revolved surface lies {0:0.#} nm off the face", spinWorst * 1e9); return null; }
        return spun;

        // How far the net's two ends lie apart, along u or along v
        double Gap(bool alongU) {
            double gap = 0;
            // Compares the net's two ends in the given direction at nine evenly spaced places
            // across, keeping the widest gap.
            for (int k = 0; k <= 8; k++) {
                double t = k / 8.0;
                Vec3 p0 = alongU ? ns.PointAt01(0, t) : ns.PointAt01(t, 0);
                Vec3 p1 = alongU ? ns.PointAt01(1, t) : ns.PointAt01(t, 1);
                gap = Math.Max(gap, (p0 - p1).Length);
            }
            return gap;
        }

        Vec3 At(double profile, double around) => aroundU ? ns.PointAt01(around, profile) : ns.PointAt01(profile, around);

        // The net's meridian as a SOLIDWORKS curve, either way along
        Curve Meridian(bool reversed) {
            int count = line.Length;
            // Packed in pairs into two doubles: (4, order) in the first and (count, 0) in the
            // second, each double's bytes being the first int's four bytes followed by the
            // second's. The 4 matches the four values per pole written below.
            int[] props = { 4, order, count, 0 };
            double[] packed = new double[2];
            for (int k = 0; k < 2; k++)
                packed[k] = BitConverter.ToDouble(BitConverter.GetBytes(props[2 * k])
                                                  .Concat(BitConverter.GetBytes(props[2 * k + 1])).ToArray(), 0);
            double[] poles = new double[4 * count];
            for (int k = 0; k < count; k++) {
                // Each pole is written as x, y, z and its weight, taken from the far end first
                // when reversed.
                var (pt, w) = line[reversed ? count - 1 - k : k];
                poles[4 * k] = pt.X;
                poles[4 * k + 1] = pt.Y;
                poles[4 * k + 2] = pt.Z;
                poles[4 * k + 3] = w;
            }
            double k0 = knots[0], k1 = knots[knots.Length - 1];
            // Reversed knots are mirrored within their span: [0,0,0,0.5,2,2,2] read backwards is
            // [2,2,2,0.5,0,0,0], which maps by 2 - t to [0,0,0,1.5,2,2,2].
            double[] ks = reversed ? Enumerable.Reverse(knots).Select(t => k0 + k1 - t).ToArray() : knots;
            return modeler.CreateBsplineCurve(packed, ks, poles) as Curve;
        }

        // The meridian revolved round the axis; the curve and the surface are kept held
        Surface Spin(bool reversed) {
            var merid = Meridian(reversed);
            if (merid == null) { fail = "SOLIDWORKS made no curve of its meridian"; return null; }
            Hold(merid);
            merid.GetEndParams(out double start, out double end, out _, out _);
            Surface made = null;
            try {
                // The range runs from the smaller to the larger end parameter, whatever order the
                // curve reports them in.
                made = modeler.CreateRevolutionSurface(merid, axisPoint.ToArray(), axisDir.ToArray(),
                           new[] { Math.Min(start, end), Math.Max(start, end) }) as Surface;
            } catch (Exception e) { fail = e.Message; }
            if (made == null) { fail = fail ?? "SOLIDWORKS made no surface of revolution"; return null; }
            return Hold(made);
        }
    }

    // Along 1 when the surface's parameters at a point lead out of the material (along the outward), -1 against
    static double LooksAlong(Surface sf, Vec3 at, Vec3 outward, out string how) {
        // A failed evaluation gives a NaN point, so the NaN carries through the differences into
        // the result.
        Vec3 P(double u, double v) { var q = sf.Evaluate(u, v, 0, 0) as double[];
                                     return q == null || q.Length < 3 ? new Vec3(double.NaN, 0, 0)
                                                                      : new Vec3(q[0], q[1], q[2]); }
        how = null;
        var rev = sf.ReverseEvaluate(at.X, at.Y, at.Z) as double[];
        if (rev == null || rev.Length < 2) { how = "the point not found on it"; return double.NaN; }
        var p0 = P(rev[0], rev[1]);
        // The parameters must reproduce the point within 1e-7; the negated test also rejects a NaN
        // distance.
        if (!((p0 - at).Length < 1e-7)) { how = string.Format("its parameters there give a point {0:0.###} µm away", (p0 - at).Length * 1e6); return double.NaN; }
        // Central differences with a step of 1e-6 along u and along v; their cross product gives
        // the normal implied by the u-then-v order.
        var cross = (P(rev[0] + 1e-6, rev[1]) - P(rev[0] - 1e-6, rev[1]))
                  .Cross(P(rev[0], rev[1] + 1e-6) - P(rev[0], rev[1] - 1e-6));
        var nrm = cross.Normalized();
        how = string.Format("u {0:0.######} v {1:0.######}, normal ({2:0.###}, {3:0.###}, {4:0.###})",
            rev[0], rev[1], nrm.X, nrm.Y, nrm.Z);
        // This equals the cosine between the two directions when the outward direction has unit
        // length; the callers accept values above 0.5.
        return nrm.Dot(outward);
    }

    // The face as part of a torus: the tube's arc over the face's tube angles, revolved round the torus' axis
    static Surface SpunTorus(Modeler modeler, Surface torus, NurbsSurface ns, Vec3 at, Vec3 outward, out string why) {
        double Wrap(double angle) {
            while (angle > Math.PI) angle -= 2 * Math.PI;
            while (angle < -Math.PI) angle += 2 * Math.PI;
            // Brings any angle into −π … π, several turns if needed: 7 becomes 7 − 2π ≈ 0.717.
            return angle;
        }
        why = null;
        var tp = (torus as ISurface).TorusParams as double[];
        if (tp == null || tp.Length < 8) { why = "no torus parameters"; return null; }
        var c = new Vec3(tp[0], tp[1], tp[2]);
        var axis = new Vec3(tp[3], tp[4], tp[5]).Normalized();
        double big = tp[6], small = tp[7];
        // The torus' frame, completed below as its parts are found.
        var st = new ArcState { c = c, axis = axis, big = big, small = small, modeler = modeler, at = at, outward = outward };
        Vec3 radial(Vec3 p) => RadialDir(p, ref st);
        double tube(Vec3 p, out double dist) => TubeAngle(p, out dist, ref st);
        Surface Spun(bool reversed) => SpikeSurface(reversed, ref st);
        double Along(Surface sf, out string said) => LooksAlong(sf, at, outward, out said);
        var e = radial(at);
        st.e = e;
        // A radial direction shorter than 0.5 is taken to mean the point lies on the torus' axis.
        if (e.Length < .5) { why = "the point lies on the axis"; return null; }
        double mid = tube(at, out double tubeError);
        st.mid = mid;

        // Tube angles of the net's points around the point's own, and how far the net lies off the tube
        double lo = 0, hi = 0;
        for (int ii = 0; ii <= 8; ii++) for (int jj = 0; jj <= 8; jj++) {
            double lat = Wrap(tube(ns.PointAt01(ii / 8.0, jj / 8.0), out double off) - mid);
            lo = Math.Min(lo, lat); hi = Math.Max(hi, lat);
            tubeError = Math.Max(tubeError, off);
        }
        // The net must lie within 10 nm of the tube at all 81 samples.
        if (tubeError > 1e-8) { why = string.Format("the face lies {0:0.#} nm off the torus' tube", tubeError * 1e9); return null; }
        // Widens the range by 5% of its span on each side, and by at least 1e-5 rad: −0.2 … 0.3
        // becomes −0.225 … 0.325.
        double pad = Math.Max(0.05 * (hi - lo), 1e-5);
        lo -= pad; hi += pad;
        st.lo = lo; st.hi = hi;
        // The point at distance big from the torus centre along the radial direction; turn is
        // perpendicular to both the radial direction and the axis.
        var centre = c + e * big;
        var turn = e.Cross(axis);
        st.centre = centre; st.turn = turn;

        // Try the arc this way; if it does not look out of the material, the reversed arc
        var spun = Spun(false);
        if (spun == null) { why = "SOLIDWORKS made no arc or no surface of revolution"; return null; }
        double along = Along(spun, out string how);
        Log.Info("Relief", string.Format("skin spike: the torus revolved (tube angles {0:0.#####} … {1:0.#####} rad about {2:0.####}, the face {3:0.##} nm off the tube): {4}, along the outward {5:0.###}",
            lo, hi, mid, tubeError * 1e9, how, along));
        // A direction that cannot be read fails outright here, without trying the reversed arc.
        if (double.IsNaN(along)) { why = how; return null; }
        if (along > .5) return spun;
        Surface rev = Spun(true);
        double alongRev = rev == null ? double.NaN : Along(rev, out _);
        Log.Info("Relief", string.Format("skin spike: the arc reversed: along the outward {0:0.###}", alongRev));
        if (rev == null || !(alongRev > .5)) { why = "neither way of the arc looks out of the material"; return null; }
        return rev;
    }
}
}
