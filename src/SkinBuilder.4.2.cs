/*
 * Turns an outline given in a face mapper's 2D space into a planned 3D rim (a Stand), reads a
 * picked face's surface into a checked NURBS form, rebuilds a B-spline surface from packed
 * numbers, and assembles the faces of a raised or sunk pad. PlanOf supplies Stands. ReadFace
 * orients its builders from the first Stand's First point and normal. Pad calls Ring once for the
 * outer Stand and once for each hole, then wraps the returned edge loops into faces. Each method
 * reports failure by returning null and setting `why` to a reason.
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
        // Plans the rim on the faces of `mapper`: a complete Stand, or null with the reason.
        private static Stand PlanOf(SurfaceMapper mapper, Vec2[] loop0, double depth, out string why, Stand outer = null,
                                    bool clockwise = false, Vec3? along = null)
        {
            // `why` stays null only on success; each failure path sets it and returns null.
            why = null;
            // The unsmoothed outline is kept so it can be split into sides later, while the
            // smoothed copy places the rim.
            Vec2[] raw = loop0;
            var sm = Generator.Smooth(loop0, isClosed: true);
            if (sm.Length < 3) { why = "its outline has fewer than three points"; return null; }

            // Shoelace sum, which is twice the signed area. The square (0,0),(1,0),(1,1),(0,1)
            // gives +2 and is kept, while a negative sum reverses both copies so they stay in
            // step.
            double shoe = 0;
            for (int i = 0; i < sm.Length; i++) { var a = sm[i]; var b = sm[(i + 1) % sm.Length]; shoe += a.X * b.Y - b.X * a.Y; }
            if (shoe < 0) { sm = sm.Reverse().ToArray(); raw = raw.Reverse().ToArray(); }
            var middle = new Vec2(sm.Average(p => p.X), sm.Average(p => p.Y));
            // The centroid of a concave outline can fall off the faces, so the first point is
            // tried next.
            var anchor = mapper.Frame(middle) ?? mapper.Frame(sm[0]);
            if (anchor == null && outer == null) { why = "its middle is off the faces"; return null; }
            if (anchor == null) anchor = new SurfaceFrame { Origin = outer.O, Normal = outer.N, X = outer.X };
            int face = mapper.FaceAt(middle); if (face < 0) face = mapper.FaceAt(sm[0]);

            var (o, n, x) = (anchor.Value.Origin, anchor.Value.Normal, anchor.Value.X);
            // A hole reuses the outer's plane and face so both share one frame. A forced direction
            // is flipped to the surface normal's side, and x is projected into the new plane. If x
            // is nearly parallel to n, x comes from the world X axis (or Y, when n lies close to
            // X) crossed with n, so that product cannot vanish.
            if (outer != null) (o, n, x, face) = (outer.O, outer.N, outer.X, outer.Face);
            else if (along != null) { n = along.Value.Normalized(); if (n.Dot(anchor.Value.Normal) < 0) n = -n; var px = x - n * x.Dot(n); x = (px.Length < 1e-6 ? (Math.Abs(n.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0)).Cross(n) : px).Normalized(); }

            // Where the rim leaves the faces, there is no rim.
            int m = sm.Length; var rim = new Vec3[m];
            for (int i = 0; i < m; i++)
            {
                // Every smoothed point must map, and all of them must land on the one face chosen
                // above.
                var q = mapper.Map(sm[i]); if (q == null) { why = "it leaves the faces"; return null; }
                if (mapper.FaceAt(sm[i]) != face) { why = "it lies on more than one face"; return null; }
                rim[i] = q.Value;
            }

            // The turn limit arrives in degrees and becomes a cosine, so a sampled normal whose
            // dot with n falls below it counts as turned too far.
            double limit = Generator.ParallelTurnLimit(depth);
            double cos = Math.Cos(limit * Math.PI / 180);

            bool tilted = false;
            // The sum starts at n and is used only to choose which side the fitted plane faces.
            var fmean = n;
            // A step of m/12 samples about twelve normals; below twelve points the step is 1 and
            // every point is sampled.
            for (int i = 0; i < m; i += Math.Max(1, m / 12))
            {
                var fr = mapper.Frame(sm[i]); if (fr == null) continue;
                fmean += fr.Value.Normal;
                if (fr.Value.Normal.Dot(n) < cos) tilted = true;
            }

            // Only an outer outline without a forced direction may be flattened; holes and forced
            // planes keep their normal.
            bool flatten = tilted && outer == null && along == null;
            if (flatten)
            {
                // The centroid plus a summed cross product around it gives an area-weighted rim
                // normal. A near-zero sum, as for collinear points, leaves defOut at MaxValue and
                // fails.
                var cc = new Vec3();
                foreach (var c in rim) cc += c;
                cc *= 1.0 / m;
                var nrm = new Vec3();
                for (int i = 0; i < m; i++) nrm += (rim[i] - cc).Cross(rim[(i + 1) % m] - cc);
                var defOut = double.MaxValue;
                if (nrm.Length > 1e-14)
                {
                    nrm = nrm.Normalized(); if (nrm.Dot(fmean) < 0) nrm = -nrm;
                    // h0 is the anchor's height above the fitted plane. Each point's turn is
                    // estimated as 2·atan(height gap / in-plane distance); a gap of 0.001 at
                    // distance 0.01 gives 2·atan(0.1) ≈ 11.4°.
                    var h0 = (o - cc).Dot(nrm);
                    defOut = 0;
                    for (int i = 0; i < m; i++)
                    {
                        var h = (rim[i] - cc).Dot(nrm); var dp = (rim[i] - cc) - nrm * h; var dpl = dp.Length;
                        if (dpl > 1e-9) defOut = Math.Max(defOut, 2 * Math.Atan2(Math.Abs(h0 - h), dpl) * 180 / Math.PI);
                    }
                    if (defOut <= limit) { n = nrm; var px = x - n * x.Dot(n); x = (px.Length < 1e-6 ? (Math.Abs(n.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0)).Cross(n) : px).Normalized(); }
                }
                if (defOut > limit) { why = "it spans too much of the faces' curvature"; return null; }
            }
            var stand = new Stand { Face = face, O = o, N = n, X = x, First = rim[0] };

            // Fewer than two smooth pieces means one closed side.
            var sides = Relief2D.SmoothPieces(raw);
            if (sides.Count < 2)
            {
                stand.Closed = true;
                var all = new List<Vec3>();
                // Consecutive points within 1e-7 are dropped and trailing copies of the start are
                // trimmed. At least four distinct points must remain before the start is appended
                // to close the ring explicitly.
                foreach (var c in rim.Select(stand.Back))
                    if (all.Count == 0 || (c - all[all.Count - 1]).Length > 1e-7) all.Add(c);
                while (all.Count > 3 && (all[all.Count - 1] - all[0]).Length <= 1e-7) all.RemoveAt(all.Count - 1);
                if (all.Count < 4) { why = "its outline has too few points"; return null; }
                all.Add(all[0]);
                stand.Sides = new List<(Vec3[], bool)> { (all.ToArray(), false) };
            }
            else
            {
                // Each side's points are mapped afresh from the raw pieces, not taken from the
                // smoothed rim.
                var planned = new List<(Vec3[] rim, bool isT)>();
                foreach (var (ps, isT) in sides)
                {
                    var located = new Vec3[ps.Length];
                    for (int i = 0; i < ps.Length; i++)
                    {
                        var r = mapper.Map(ps[i]); if (r == null) { why = "a side leaves the faces"; return null; }
                        located[i] = stand.Back(r.Value);
                    }
                    planned.Add((located, isT));
                }
                // A side too short to keep is merged away at its middle into its neighbours.
                for (int i = 0; i < planned.Count && planned.Count > 2; i++)
                {
                    // The loop stops when only two sides remain. After a removal, i-- revisits the
                    // same index, and the neighbours' arrays are edited in place so both end at
                    // the midpoint; at i = 0 the previous side is the last one.
                    var c = planned[i].rim; if (chr(c) >= 2e-5) continue;
                    var mid = (c[0] + c[c.Length - 1]) * 0.5;
                    var prev = planned[(i - 1 + planned.Count) % planned.Count].rim;
                    var nxt = planned[(i + 1) % planned.Count].rim;
                    prev[prev.Length - 1] = mid; nxt[0] = mid;
                    planned.RemoveAt(i--);
                }
                // Merging can still leave a side that is too short or whose ends coincide, and
                // either case fails the outline.
                if (planned.Count < 2 || planned.Any(sd => chr(sd.rim) < 2e-5 || (sd.rim[sd.rim.Length - 1] - sd.rim[0]).Length < 1e-6))
                    { why = "a side too short"; return null; }
                // Each side's end must equal the next side's start within 1e-9, wrapping from the
                // last side to the first.
                for (int i = 0; i < planned.Count; i++)
                {
                    var a = planned[i].rim[planned[i].rim.Length - 1]; var b = planned[(i + 1) % planned.Count].rim[0];
                    if ((a - b).Length > 1e-9) { why = "its sides do not meet"; return null; }
                }
                stand.Sides = planned;
            }
            // e completes the (x, e) frame. For split sides, each side's last point is skipped
            // because it repeats the next side's first; twice is then twice the signed area in
            // that frame.
            var e = n.Cross(x);
            double twice = 0;
            var ring = stand.Closed ? stand.Sides[0].rim : stand.Sides.SelectMany(sd => sd.rim.Take(sd.rim.Length - 1)).ToArray();
            for (int i = 0; i < ring.Length; i++)
            {
                var p1 = ring[i] - stand.O; var p2 = ring[(i + 1) % ring.Length] - stand.O;
                twice += p1.Dot(stand.X) * p2.Dot(e) - p2.Dot(stand.X) * p1.Dot(e);
            }
            var flat = ring.Select(stand.Flat).ToArray();
            // Checks every pair of non-adjacent segments. Pair (0, L−1) is skipped because those
            // segments share a vertex. A box test rejects cheaply, and strict opposite signs are
            // required, so touching or collinear segments do not count as crossings.
            for (int i = 0, L = flat.Length; i < L && why == null; i++)
            {
                var a1 = flat[i]; var a2 = flat[(i + 1) % L];
                for (int j = i + 2; j < L; j++)
                {
                    if (i == 0 && j == L - 1) continue;
                    var b1 = flat[j]; var b2 = flat[(j + 1) % L];
                    if (Math.Max(a1.X, a2.X) < Math.Min(b1.X, b2.X) || Math.Max(b1.X, b2.X) < Math.Min(a1.X, a2.X)) continue;
                    if (Math.Max(a1.Y, a2.Y) < Math.Min(b1.Y, b2.Y) || Math.Max(b1.Y, b2.Y) < Math.Min(a1.Y, a2.Y)) continue;
                    if (Cross(a1, a2, b1) * Cross(a1, a2, b2) < 0 && Cross(b1, b2, a1) * Cross(b1, b2, a2) < 0)
                    { why = "its outline crosses itself"; break; }
                }
            }
            if (why != null) return null;
            // Reversing the points inside each side and the order of the sides flips the whole
            // ring when its sense differs from the requested one.
            if ((twice < 0) != clockwise) stand.Sides = stand.Sides.Select(sd => (sd.rim.Reverse().ToArray(), sd.isT)).Reverse().ToList();
            return stand;

            // Twice the signed area of triangle u, v, w; positive when w lies left of u→v.
            double Cross(Vec2 u, Vec2 v, Vec2 w) => (v.X - u.X) * (w.Y - u.Y) - (v.Y - u.Y) * (w.X - u.X);
        }

        private static Picked ReadFace(Modeler modeler, Face2 face, Stand first, out string why)
        {
            why = null;
            var surf = Hold(face.GetSurface() as Surface);
            if (surf == null) { why = "it has no surface"; return null; }
            int kind = surf.Identity();
            var raw = face.GetUVBounds() as double[];
            double[] got = null; string first_why = null;
            // The tighter tolerance is tried first and the looser one second. The message from a
            // thrown attempt is kept for the report.
            foreach (var pre in new[] { 1e-7, 1e-6 })
            {
                try { got = surf.GetBSurfParams2(false, false, new[] { raw[0], raw[1], raw[2], raw[3] }, pre, out _) as double[]; }
                catch (Exception ex) { first_why = ex.Message; }
                if (got != null) break;
            }
            if (got == null) { why = $"SOLIDWORKS does not describe its surface (kind {kind}{(first_why != null ? ", " + first_why : "")})"; return null; }
            NurbsSurface ns;
            try { ns = NurbsSurface.FromPacked(got, pcurves: true); }
            catch (Exception ex) { why = ex.Message; return null; }

            double dev = 0;
            // The NURBS form is compared with the face's own surface on a 4×4 interior grid
            // (fractions 0.2 to 0.8). The largest gap must stay within 2e-9, shown in nm on the
            // assumption that lengths are in metres.
            for (int i = 1; i < 5; i++) for (int k = 1; k < 5; k++)
            {
                var pt = ns.PointAt01(i / 5.0, k / 5.0);
                var near = surf.GetClosestPointOn(pt.X, pt.Y, pt.Z) as double[];
                if (near == null || near.Length < 3) { why = "its surface could not be compared with ours"; return null; }
                dev = Math.Max(dev, (new Vec3(near[0], near[1], near[2]) - pt).Length);
            }
            if (dev > 2e-9) { why = $"its surface is only described within {dev * 1e9:0.#} nm (not a plane or a B-spline surface)"; return null; }

            // nsSide records whether the NURBS normal at the Stand's first point agrees with the
            // Stand's normal.
            ns.Project(first.First, out var ui, out var vi);
            var onFace = ns.Point(ui, vi);
            if ((onFace - first.First).Length > 1e-6) { why = "a shape's point was not found on its surface"; return null; }
            var h = first.N;
            double nsSide = ns.Normal(ui, vi).Dot(h) >= 0 ? 1 : -1;

            // towards records whether the face's own surface normal, taken from the first three
            // values, faces the Stand's side.
            var sed = surf.EvaluateAtPoint(onFace.X, onFace.Y, onFace.Z) as double[];
            if (sed == null || sed.Length < 3) { why = "its surface has no normal there"; return null; }
            var ns0 = new Vec3(sed[0], sed[1], sed[2]);
            bool towards = ns0.Dot(h) >= 0;
            var pf = new Picked { Face = face, Ns = ns, NsSide = nsSide, Sw = surf, Kind = kind };
            bool bsurf = kind == (int)swSurfaceTypes_e.BSURF_TYPE;
            // A height's own offset, made once however often it is asked.
            var sharedTops = new Dictionary<double, Surface>();
            pf.Fresh = () => sharedTops.Clear();

            // When the normals agree, the generic builders are used. A plane is rebuilt with its
            // normal flipped. A B-spline's packed data is swapped when the NURBS normal opposes
            // the Stand.
            if (towards) { pf.Between = Between; pf.Offset = Offset; }
            else if (kind == (int)swSurfaceTypes_e.PLANE_TYPE)
            {
                var nrm = (new Vec3(-sed[0], -sed[1], -sed[2])).Normalized();
                var along = (Math.Abs(nrm.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0)).Cross(nrm).Normalized();
                pf.Between = new PlaneBetween(nrm, along).Build;
                pf.Offset = (height, pad) => Offset(height, pad).RefPlane(nrm);
            }
            else if (bsurf)
            {
                var data = nsSide > 0 ? got : SkinMath.SwappedPacked(got);
                pf.Between = () => SurfaceMatch.Skin(modeler, data, true, new Vec3(), new Vec3(), true);
                pf.Offset = (height, pad) => Offset(height, pad).BSpline(data, emboss: false);
            }
            else { why = "it looks against its surface's normal, and the surface is no plane or B-spline surface"; return null; }

            return pf;
        }

        private static Surface FromPacked(Modeler modeler, double[] raw)
        {
            // raw[0..3] is the header, followed by the u knots, the v knots and the point values.
            // Each of the four doubles reuses the bytes of two consecutive ints from qh: (p,q),
            // (mk2,nk1), (head[4],head[5]), (p1,0).
            var head = NurbsSurface.Header(raw);
            int p = head[0], q = head[1], nk1 = head[2], mk2 = head[3], p1 = head[6];
            int[] qh = { p, q, mk2, nk1, head[4], head[5], p1, 0 };
            var deg = new double[4];
            for (int i = 0; i < 4; i++) deg[i] = BitConverter.ToDouble(qh.Skip(2 * i).SelectMany(BitConverter.GetBytes).ToArray(), 0);
            var u = new double[nk1 + p]; var v = new double[mk2 + q];
            Array.Copy(raw, 4, u, 0, u.Length); Array.Copy(raw, 4 + u.Length, v, 0, v.Length);
            var pts = new double[p1 * nk1 * mk2];
            Array.Copy(raw, 4 + u.Length + v.Length, pts, 0, pts.Length);
            return ((object)modeler.CreateBsplineSurface(deg, u, v, pts)) as Surface;
        }

        private static PadGeo Pad(Modeler modeler, Picked pf, Stand p, IList<Stand> holes, double height, bool emboss, out string why)
        {
            var geo = new PadGeo { First = p.First, Centre = p.O };
            // An emboss spans 0 to height and a deboss spans −height to 0. Ring returns the edge
            // loops at the lower and upper level.
            double d0 = emboss ? 0 : -height, d1 = emboss ? height : 0;
            if (!Ring(modeler, pf, p, d0, d1, geo, out var below, out var above, out why)) return null;

            if (emboss)
            {
                // The top lies at the offset height and uses the upper loop forward. The foot is
                // the lower loop reversed, and each hole adds an inner loop on the top plus a
                // base-level island face.
                var top = new F { Surface = () => pf.Offset(height, geo.FarBox), Role = "top" };
                top.Loops.Add(above.Select(e => (e, 1)).ToArray());
                geo.Foot = below.Reverse().Select(e => (e, -1)).ToArray();
                foreach (var hole in holes)
                {
                    if (!Ring(modeler, pf, hole, d0, d1, geo, out var ls, out var lt, out why)) { why = "a hole in it: " + why; return null; }
                    top.Loops.Add(lt.Select(e => (e, 1)).ToArray());
                    var isl = new F { Surface = pf.Between, Role = "island" };
                    isl.Loops.Add(ls.Reverse().Select(e => (e, -1)).ToArray());
                    geo.Faces.Add(isl); geo.Floors.Add(isl);
                }
                geo.Faces.Add(top);
            }
            else
            {
                // The floor lies at −height and uses the lower loop reversed, while the foot is
                // the upper loop. Each island adds an inner floor loop plus an island face on the
                // base surface.
                var floor = new F { Surface = () => pf.Offset(-height, geo.FarBox), Role = "floor" };
                floor.Loops.Add(below.Reverse().Select(e => (e, -1)).ToArray());
                geo.Foot = above.Select(e => (e, 1)).ToArray();
                foreach (var hole in holes)
                {
                    if (!Ring(modeler, pf, hole, d0, d1, geo, out var ls, out var lt, out why)) { why = "an island in it: " + why; return null; }
                    floor.Loops.Add(ls.Reverse().Select(e => (e, -1)).ToArray());
                    var isl = new F { Surface = pf.Between, Role = "island" };
                    isl.Loops.Add(lt.Select(e => (e, 1)).ToArray());
                    geo.Faces.Add(isl); geo.Floors.Add(isl);
                }
                geo.Faces.Add(floor);
            }
            return geo;
        }
    }
}
