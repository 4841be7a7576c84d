/*
 * Plans where a feature's outline sits on the part: it maps a flat outline onto the faces and
 * returns a Stand with an origin, normal, in-plane axis and a list of sides, or null with a reason
 * in why. PlanOf first picks a plane from the face frame, a given outer plan or a given direction,
 * then maps every point and allows at most one extra face. It falls back to PlanFollow when the
 * faces turn too far for one plane. Both planners split the outline into sides, merge sides that
 * are too short, refuse self-crossing outlines and set the winding to match clockwise. CutAround
 * further splits the sides of a followed outline by a share of the surface's period.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    internal static partial class SkinBuilder
    {
        /// <summary>
        /// Gets a plan for one outline, or null with why set. When outer is given, its origin,
        /// normal, axis, face and Follow flag are reused. When along is given, it becomes the
        /// normal. When follow is set, the plan follows the faces.
        /// </summary>
        private static Stand PlanOf(SurfaceMapper mapper, Vec2[] loop0, double depth,
            out string why, Stand outer = null, bool clockwise = false, Vec3? along = null,
            bool follow = false)
        {
            var b = new RingFrame();
            why = null;
            var loop = loop0;
            // raw is the smoothed point list used for measuring and mapping. loop keeps the given
            // outline for splitting into pieces, and the two are reversed together so they keep
            // one direction.
            var raw = Generator.Smooth(loop0, true);
            if (raw.Length < 3) { why = "its outline has fewer than three points"; return null; }
            // Shoelace sum, twice the signed area. For the square (0,0),(1,0),(1,1),(0,1) the
            // terms are 0, 1, 1, 0, giving 2, so it is counter-clockwise and kept as it is; a
            // negative sum flips both lists.
            var area = 0.0;
            for (var i = 0; i < raw.Length; i++)
            { var p = raw[i]; var q = raw[(i + 1) % raw.Length]; area += p.X * q.Y - q.X * p.Y; }
            if (area < 0) { raw = Enumerable.Reverse(raw).ToArray(); loop = Enumerable.Reverse(loop).ToArray(); }
            var mid = new Vec2(raw.Average(p => p.X), raw.Average(p => p.Y));
            // The frame is taken at the centroid, or at the first point when the centroid does not
            // land on the faces.
            var frame = mapper.Frame(mid) ?? mapper.Frame(raw[0]);
            if (frame == null && outer == null)
            { why = "its middle is off the faces"; return null; }
            // With no frame but an outer plan, the outer plan's origin, normal and axis stand in
            // as the frame.
            if (frame == null) frame = new SurfaceFrame { Origin = outer.O, Normal = outer.N, X = outer.X };
            var face = mapper.FaceAt(mid);
            if (face < 0) face = mapper.FaceAt(raw[0]);
            b.o = frame.Value.Origin; b.n = frame.Value.Normal; b.x = frame.Value.X;
            if (outer != null)
            {
                b.o = outer.O; b.n = outer.N; b.x = outer.X;
                face = outer.Face;
            }
            // A given direction becomes the plane's normal, on the side of the face's own.
            else if (along != null)
            {
                b.n = along.Value.Normalized();
                if (b.n.Dot(frame.Value.Normal) < 0) b.n = -b.n;
                // The old axis loses its component along the new normal. If it was nearly
                // parallel, world X is crossed with the normal instead, or world Y when the normal
                // lies mostly along X, so the cross product never vanishes.
                var ax = b.x - b.n * b.x.Dot(b.n);
                if (ax.Length < 1e-6)
                {
                    var h = Math.Abs(b.n.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0);
                    ax = h.Cross(b.n);
                }
                b.x = ax.Normalized();
            }
            b.m = raw.Length;
            var at = new Vec3[b.m];
            int other = -1, start = -1;
            var byOther = new Vec3();
            b.faceOf = new int[b.m];
            // Every smoothed point must map; at collects the mapped points and b.faceOf records
            // the face under each one.
            for (var i = 0; i < b.m; i++)
            {
                var v = mapper.Map(raw[i]);
                if (v == null) { why = "it leaves the faces"; return null; }
                var f = mapper.FaceAt(raw[i]);
                b.faceOf[i] = f;
                // A point off the main face is allowed only when AcrossFaces is on, there is no
                // outer plan, no direction and no follow, the face index is valid, and it is the
                // same single other face as before. The first such point's position is kept in
                // byOther.
                if (f != face)
                {
                    // Only one other face is taken along.
                    if (!(AcrossFaces && outer == null && along == null) || follow || f < 0
                        || (other >= 0 && f != other))
                    { why = "it lies on more than one face"; return null; }
                    if (other < 0) { other = f; byOther = v.Value; }
                }
                else if (start < 0) start = i;
                at[i] = v.Value;
            }
            // If no point at all lies on the main face, start stays -1 and the outline is refused.
            if (other >= 0 && start < 0)
            { why = "it lies on more than one face"; return null; }
            if (other >= 0)
            {
                // Where b.MiddleOfLongestRun gives a non-negative index, it overrides start for the main face and
                // picks byOther from at for the other face.
                var ok = b.MiddleOfLongestRun(face);
                var oo = b.MiddleOfLongestRun(other);
                if (ok >= 0) start = ok;
                if (oo >= 0) byOther = at[oo];
            }
            if (follow && outer == null && along == null)
                return PlanFollow(mapper, loop, face, b.o, b.n, b.x, at, clockwise, out why);
            // limit is in degrees. A dot product of two normals below cos means they differ by
            // more than limit. The loop samples about twelve points: with 30 points the step is
            // 30/12 = 2, so 15 frames are read.
            var limit = Generator.ParallelTurnLimit(depth);
            var cos = Math.Cos(limit * Math.PI / 180);
            var turnsTooFar = false;
            var seenN = b.n;
            for (var i = 0; i < b.m; i += Math.Max(1, b.m / 12))
            {
                var f = mapper.Frame(raw[i]);
                if (f == null) continue;
                // seenN sums the plane normal and the sampled normals; it is used only to orient
                // the best-fit normal below.
                seenN += f.Value.Normal;
                if (f.Value.Normal.Dot(b.n) < cos) turnsTooFar = true;
            }
            // Faces that turn too far apart cannot share one straight-walled shape.
            if (turnsTooFar && other >= 0)
            { why = "it lies on more than one face (which turn too far there for one straight-walled shape)"; return null; }
            // The faces curve too much for the first normal: a best-fit plane through the
            // mapped outline is tried, and the outline is followed where that is not enough.
            if (turnsTooFar && outer == null && along == null)
            {
                var mean = new Vec3();
                for (var i = 0; i < b.m; i++) mean += at[i];
                mean *= 1.0 / b.m;
                // Summing the cross products of consecutive points taken about their mean gives a
                // normal whose length grows with the enclosed area. Its direction follows the
                // winding, so it is turned to agree with seenN.
                var bn = new Vec3();
                for (var i = 0; i < b.m; i++)
                    bn += (at[i] - mean).Cross(at[(i + 1) % b.m] - mean);
                var devHi = double.MaxValue;
                if (bn.Length > 1e-14)
                {
                    var nn = bn.Normalized();
                    if (nn.Dot(seenN) < 0) nn = -nn;
                    // dp is the height of the plane origin above the best-fit plane; ht is the
                    // height of each point.
                    var da = b.o - mean;
                    var dp = da.Dot(nn);
                    devHi = 0;
                    for (var i = 0; i < b.m; i++)
                    {
                        var rel = at[i] - mean;
                        var ht = rel.Dot(nn);
                        var pn2 = rel - nn * ht;
                        var pe = pn2.Length;
                        if (pe <= 1e-9) continue;
                        // Twice the angle of the height gap over the in-plane distance, in
                        // degrees. A gap of 1 at distance 1 gives 2 × 45 = 90. The largest value
                        // over all points is the worst deviation.
                        var d = 2 * Math.Atan2(Math.Abs(dp - ht), pe) * 180 / Math.PI;
                        if (d > devHi) devHi = d;
                    }
                    // The best-fit normal is adopted only when the worst deviation is within
                    // limit, and the axis is then projected onto the new plane as above.
                    if (devHi <= limit)
                    {
                        b.n = nn;
                        var xa = b.x - b.n * b.x.Dot(b.n);
                        if (xa.Length < 1e-6)
                        {
                            var h = Math.Abs(b.n.X) < 0.9
                                ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0);
                            xa = h.Cross(b.n);
                        }
                        b.x = xa.Normalized();
                    }
                }
                // devHi stays at double.MaxValue when the summed normal is degenerate, so such
                // outlines also go to following or to refusal.
                if (devHi > limit)
                {
                    if (!FollowWalls) { why = "it spans too much of the faces' curvature"; return null; }
                    return PlanFollow(mapper, loop, face, b.o, b.n, b.x, at, clockwise, out why);
                }
            }
            if (outer != null && outer.Follow) return PlanFollow(mapper, loop, face, b.o, b.n, b.x, at, clockwise, out why);
            // First is at[start], or at[0] when start is -1; Face2 and First2 are -1 and a zero
            // vector when only one face is used.
            var fa = new Stand { Face = face, O = b.o, N = b.n, X = b.x, First = at[Math.Max(0, start)], Face2 = other, First2 = byOther };
            var pieces = Relief2D.SmoothPieces(loop);
            if (pieces.Count < 2)
            {
                fa.Closed = true;
                var wall = new List<Vec3>();
                // Starting at the first point on the main face; a 'closed' plan is one wall on its own.
                IEnumerable<Vec3> stream = other >= 0 && start > 0
                    ? at.Skip(start).Concat(at.Take(start)) : at;
                foreach (var q in stream.Select(b.OntoPlane))
                {
                    // Consecutive near-duplicates are dropped, and trailing points that return
                    // onto the first are trimmed. At least four distinct points are needed before
                    // the closing copy of the first is appended.
                    if (wall.Count != 0 && (q - wall[wall.Count - 1]).Length <= 1e-7) continue;
                    wall.Add(q);
                }
                while (wall.Count > 3 && (wall[wall.Count - 1] - wall[0]).Length <= 1e-7)
                    wall.RemoveAt(wall.Count - 1);
                if (wall.Count < 4) { why = "its outline has too few points"; return null; }
                wall.Add(wall[0]);
                fa.Sides = new List<(Vec3[], bool)> { (wall.ToArray(), false) };
            }
            else
            {
                // A side that is too short is joined to its neighbours at its midpoint.
                var sideList = new List<(Vec3[], bool)>();
                foreach (var s in pieces)
                {
                    var p = s.pts;
                    var q3 = new Vec3[p.Length];
                    for (var i = 0; i < p.Length; i++)
                    {
                        var v = mapper.Map(p[i]);
                        if (v == null) { why = "a side leaves the faces"; return null; }
                        q3[i] = b.OntoPlane(v.Value);
                    }
                    sideList.Add((q3, s.Item2));
                }
                // A short side, measured by dok, is removed after both neighbours' shared ends are
                // moved to its midpoint. The neighbour arrays are edited in place, i-- rechecks
                // the side that moved into slot i, and merging stops once two sides remain.
                for (var i = 0; i < sideList.Count && sideList.Count > 2; i++)
                {
                    var s = sideList[i];
                    var pts = s.Item1;
                    if (RingLength(pts) >= 2e-05) continue;
                    var joint = (pts[0] + pts[pts.Length - 1]) * 0.5;
                    var before = sideList[(i - 1 + sideList.Count) % sideList.Count].Item1;
                    var after = sideList[(i + 1) % sideList.Count].Item1;
                    before[before.Length - 1] = joint;
                    after[0] = joint;
                    sideList.RemoveAt(i--);
                }
                // After merging, any side still short, or whose ends nearly meet, refuses the
                // whole outline.
                if (sideList.Count < 2 || sideList.Any(s => RingLength(s.Item1) < 2e-05
                    || (s.Item1[s.Item1.Length - 1] - s.Item1[0]).Length < 1e-6))
                { why = "a side too short"; return null; }
                // Each piece must start where the last one ended.
                for (var i = 0; i < sideList.Count; i++)
                {
                    var tailPt = sideList[i].Item1[sideList[i].Item1.Length - 1];
                    var headPt = sideList[(i + 1) % sideList.Count].Item1[0];
                    if ((tailPt - headPt).Length > 1e-9) { why = "its sides do not meet"; return null; }
                }
                fa.Sides = sideList;
            }
            // ey completes the in-plane axes, so a point's plane coordinates are its offset from
            // b.o dotted with b.x and with ey.
            b.ey = b.n.Cross(b.x);
            // Handedness measured in the plane; a 'closed' plan is walked in the one stream.
            var sense = 0.0;
            // The ring for an open plan takes each side without its last point, since that point
            // repeats as the next side's first.
            IEnumerable<Vec3> walk = fa.Closed
                ? fa.Sides[0].Item1 : fa.Sides.SelectMany(s => s.Item1.Take(s.Item1.Length - 1));
            var ring = walk.ToArray();
            for (var i = 0; i < ring.Length; i++)
            {
                var a = ring[i] - b.o;
                var c = ring[(i + 1) % ring.Length] - b.o;
                sense += a.Dot(b.x) * c.Dot(b.ey) - c.Dot(b.x) * a.Dot(b.ey);
            }
            // An outline that crosses itself is refused.
            var q2 = ring.Select(b.InPlane).ToArray();
            for (var i = 0; i < q2.Length && why == null; i++)
            {
                var a1 = q2[i];
                var a2 = q2[(i + 1) % q2.Length];
                for (var j = i + 2; j < q2.Length; j++)
                {
                    if (i == 0 && j == q2.Length - 1) continue;
                    var b1 = q2[j];
                    var b2 = q2[(j + 1) % q2.Length];
                    if (Math.Max(a1.X, a2.X) < Math.Min(b1.X, b2.X) || Math.Max(b1.X, b2.X) < Math.Min(a1.X, a2.X)) continue;
                    if (Math.Max(a1.Y, a2.Y) < Math.Min(b1.Y, b2.Y) || Math.Max(b1.Y, b2.Y) < Math.Min(a1.Y, a2.Y)) continue;
                    if (Side(a1, a2, b1) * Side(a1, a2, b2) < 0 && Side(b1, b2, a1) * Side(b1, b2, a2) < 0)
                    { why = "its outline crosses itself"; break; }
                }
            }
            if (why != null) return null;
            // Flipping reverses both the order of the sides and the points within each side, so
            // the walk runs the other way while each side keeps its small flag.
            if ((sense < 0) != clockwise)
                fa.Sides = fa.Sides.Select(s => (Enumerable.Reverse(s.Item1).ToArray(), s.Item2)).Reverse().ToList();
            // Cross product of (b2 - a) and (p2 - a): positive when p2 lies left of the line from
            // a to b2.
            double Side(Vec2 a, Vec2 b2, Vec2 p2) { return (b2.X - a.X) * (p2.Y - a.Y) - (b2.Y - a.Y) * (p2.X - a.X); }
            return fa;
        }
        /// <summary>
        /// Plans an outline whose walls follow the faces. Sides are built through Lift, and their X
        /// and Y are read back as mapping coordinates for the area, crossing and probe steps.
        /// </summary>
        private static Stand PlanFollow(SurfaceMapper mapper, Vec2[] raw, int face, Vec3 o, Vec3 n, Vec3 x,
            Vec3[] at, bool clockwise, out string why)
        {
            why = null;
            // Map keeps the mapper's mapping for later steps; First is at[0], since start is not
            // passed in.
            var fo = new Stand { Face = face, O = o, N = n, X = x, First = at[0], Follow = true,
                Map = mapper.Map, Probes = new List<(Vec3, Vec3)>() };
            // The mapping's handedness at the middle, so that the winding is judged
            // as it lands on the faces.
            var mid = new Vec2(raw.Average(q => q.X), raw.Average(q => q.Y));
            var fm = mapper.Frame(mid);
            var uv = mapper.Map(mid);
            var vv = mapper.Map(mid + new Vec2(0, 0.01));
            // gw is +1 or -1: the frame axis crossed with the mapped step along mapping Y, against
            // the normal, tells whether the mapping keeps or mirrors the turning sense on the
            // faces. It stays +1 when any of the three lookups fails.
            var gw = 1.0;
            if (fm != null && uv != null && vv != null)
                gw = fm.Value.X.Cross(vv.Value - uv.Value).Dot(fm.Value.Normal) >= 0 ? 1 : -1;
            var pieces = Relief2D.SmoothPieces(raw);
            if (pieces.Count < 2)
            {
                fo.Closed = true;
                var lv = Generator.Smooth(raw, true);
                var wall = new List<Vec3>();
                foreach (var q in lv.Select(Lift))
                {
                    // Near-duplicates use a coarser tolerance here than in PlanOf; the same
                    // four-point minimum applies before closing.
                    if (wall.Count != 0 && (q - wall[wall.Count - 1]).Length <= 1e-4) continue;
                    wall.Add(q);
                }
                while (wall.Count > 3 && (wall[wall.Count - 1] - wall[0]).Length <= 1e-4)
                    wall.RemoveAt(wall.Count - 1);
                if (wall.Count < 4) { why = "its outline has too few points"; return null; }
                wall.Add(wall[0]);
                fo.Sides = new List<(Vec3[], bool)> { (wall.ToArray(), false) };
            }
            else
            {
                // A short piece is joined to its neighbours at its midpoint.
                var pts = pieces.Select(pc => (pts: pc.pts.Select(Lift).ToArray(), small: pc.Item2)).ToList();
                for (var i = 0; i < pts.Count && pts.Count > 2; i++)
                {
                    var pt = pts[i];
                    // The same midpoint merge as in PlanOf, but measured with doo against 0.02.
                    if (PathLength(pt.Item1) >= 0.02) continue;
                    var mp = (pt.Item1[0] + pt.Item1[pt.Item1.Length - 1]) * 0.5;
                    var bf = pts[(i - 1 + pts.Count) % pts.Count].Item1;
                    var af = pts[(i + 1) % pts.Count].Item1;
                    bf[bf.Length - 1] = mp;
                    af[0] = mp;
                    pts.RemoveAt(i--);
                }
                if (pts.Count < 2 || pts.Any(pt => PathLength(pt.Item1) < 0.02)) { why = "a side too short"; return null; }
                fo.Sides = pts.Select(pt => (pt.Item1, pt.small)).ToList();
                // Sides are split by a share of the surface's period, when it has one.
                var period = mapper.Outline != null ? mapper.Outline.Period : 0.0;
                // CutAround runs only when both WindSplit and the period are positive, so a
                // surface without a period keeps its sides whole.
                if (WindSplit > 0 && period > 0)
                    fo.Sides = CutAround(fo.Sides, WindSplit * period);
            }
            var cut = fo.Closed ? fo.Sides[0].Item1 : fo.Sides.SelectMany(pt => pt.Item1.Take(pt.Item1.Length - 1)).ToArray();
            double Side(Vec3 pa, Vec3 pb, Vec3 pc) { return (pb.X - pa.X) * (pc.Y - pa.Y) - (pb.Y - pa.Y) * (pc.X - pa.X); }
            var np = cut.Length;
            double area = 0;
            for (var i = 0; i < np; i++)
            {
                var p = cut[i];
                var q = cut[(i + 1) % np];
                area += p.X * q.Y - q.X * p.Y;
            }
            for (var i = 0; i < np; i++)
            {
                for (var j = i + 2; j < np; j++)
                {
                    if (i == 0 && j == np - 1) continue;
                    var a1 = cut[i];
                    var a2 = cut[(i + 1) % np];
                    var b1 = cut[j];
                    var b2 = cut[(j + 1) % np];
                    if (Math.Max(a1.X, a2.X) < Math.Min(b1.X, b2.X) || Math.Max(b1.X, b2.X) < Math.Min(a1.X, a2.X)) continue;
                    if (Math.Max(a1.Y, a2.Y) < Math.Min(b1.Y, b2.Y) || Math.Max(b1.Y, b2.Y) < Math.Min(a1.Y, a2.Y)) continue;
                    if (Side(a1, a2, b1) * Side(a1, a2, b2) < 0 && Side(b1, b2, a1) * Side(b1, b2, a2) < 0)
                    { why = "its outline crosses itself"; return null; }
                }
            }
            // reverse is true when the mapped area's sign, corrected by gw, disagrees with
            // clockwise. FlipFollow inverts that choice.
            var reverse = area * gw < 0 != clockwise;
            if (reverse != FlipFollow)
                fo.Sides = fo.Sides.Select(pt => (Enumerable.Reverse(pt.Item1).ToArray(), pt.Item2)).Reverse().ToList();
            // The shoelace sum is halved to report the area.
            if (Dump) Log.Info("Relief", string.Format("skin dump: a follow outline, area {0:0.#} mm² in the mapping, hand {1}, clockwise wanted {2}, turned {3}", area / 2, gw, clockwise, reverse != FlipFollow));
            // Probes are sampled along the outline rather than taken at every point,
            // since each Frame is a projection.
            for (var i = 0; i < np; i += Math.Max(1, np / 64))
            {
                var f = mapper.Frame(new Vec2(cut[i].X, cut[i].Y));
                if (f != null) fo.Probes.Add((f.Value.Origin, f.Value.Normal));
            }
            if (fm != null) fo.Probes.Add((fm.Value.Origin, fm.Value.Normal));
            return fo;
        }
        // Splits each side whose run along X exceeds most into pieces of about even run.
        private static List<(Vec3[], bool)> CutAround(List<(Vec3[] pts, bool small)> sides, double most)
        {
            var list = new List<(Vec3[], bool)>();
            foreach (var s in sides)
            {
                var pts = s.pts;
                double run = 0;
                for (var i = 0; i + 1 < pts.Length; i++)
                    run += Math.Abs(pts[i + 1].X - pts[i].X);
                var n = (int)Math.Ceiling(run / most);
                if (n <= 1) { list.Add(s); continue; }
                // Small or two-point sides become n straight pieces between exact endpoints, each
                // marked small.
                if (s.small || pts.Length <= 2)
                {
                    var a0 = pts[0];
                    var b0 = pts[pts.Length - 1];
                    var pc = new Vec3[n + 1];
                    for (var k = 0; k <= n; k++) pc[k] = k == 0 ? a0 : k == n ? b0 : a0 + (b0 - a0) * ((double)k / n);
                    for (var k = 0; k < n; k++) list.Add((new[] { pc[k], pc[k + 1] }, true));
                    continue;
                }
                var cur = new List<Vec3> { pts[0] };
                var acc = 0.0;
                var tgt = run / n;
                for (var i = 1; i < pts.Length; i++)
                {
                    acc += Math.Abs(pts[i].X - pts[i - 1].X);
                    cur.Add(pts[i]);
                    // A cut happens once the accumulated run reaches the target, but only if the
                    // piece has at least three points and at least three points remain. The next
                    // piece starts at the cut point, and the remainder always becomes the last
                    // piece.
                    if (i == pts.Length - 1 || acc < tgt) continue;
                    if (cur.Count < 3 || pts.Length - i < 3) continue;
                    list.Add((cur.ToArray(), false));
                    cur = new List<Vec3> { pts[i] };
                    acc = 0;
                }
                list.Add((cur.ToArray(), false));
            }
            return list;
        }
    }
}
