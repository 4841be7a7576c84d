/*
 * Plans raised or recessed pads for closed outlines drawn on picked faces of a solid body, and
 * returns a Planned holding the pads, their placements, the faces read and why the other shapes
 * were refused. Plan runs its checks in a fixed order: each outline is placed on the surface, then
 * shapes are dropped if they overlap a shape of another height, sit closer than NearGap to one
 * another, or are blocked by the body. After the checks it reads each face once and builds the pad
 * geometry. Every refusal goes through one local helper that fills plan.Rest and a count of
 * reasons. Hull and HitsWithin give the body test: the body as boxed triangles, and a
 * segment-against-triangle check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Turns shapes drawn on the faces of a solid into new parts that stand on them.
    /// </summary>
    internal static partial class SkinBuilder
    {
        public static Planned Plan(Modeler modeler, SurfaceMapper mapper, IList<Face2> faces, Body2 target, IList<ReliefRegion> regions,
                                   bool emboss, double height, out string why, Func<ReliefRegion, Vec3?> pullOf = null, double draftDeg = 0)
        {
            why = null;
            var plan = new Planned();
            // _held points at this plan's Held list only while Plan runs; the finally block clears
            // it on every return and on exceptions.
            _held = plan.Held;
            // These counters are shared static fields; they are reset here so the Runs, Refined
            // and EdgePoints copied into the plan at the end count only this call.
            LastAcross = 0; _edgePoints = _refined = _runs = 0;
            try
            {
            var timer = Stopwatch.StartNew();

            if ((target == null) || ((IBody2)target).GetType() != (int)swBodyType_e.swSolidBody) { why = "not a solid"; return null; }
            var inside = regions.Where(r => r != null && r.Outer != null && r.Outer.Length >= 3).ToList();
            if (inside.Count == 0) { why = "no shapes"; return null; }

            var reasons = new Dictionary<string, int>();
            void Refuse(ReliefRegion r, string reason)
            {
                plan.Rest.Add(r);
                // Text after whitespace and "--" is dropped, so "too steep -- at 3" and "too steep
                // -- at 7" both count under "too steep".
                string key = reason == null ? "other" : Regex.Replace(reason, @"\s--.*$", "").Trim();
                // Repeated reasons are counted, so Rest() gives a summary such as "2 x too steep,
                // 1 x other".
                int n; reasons[key] = reasons.TryGetValue(key, out n) ? n + 1 : 1;
            }
            string Rest() => string.Join(", ", reasons.Select(kv => kv.Value + " x " + kv.Key));
            // A shape's height is the requested one times its depth, to the micrometre, so
            // heights that differ by rounding count as one.
            double High(ReliefRegion r) => Math.Round(height * r.Depth * 1e6) / 1e6;
            var plans = new List<(ReliefRegion R, Stand Stand, double High, double[] Box)>(inside.Count);
            var rests = new Dictionary<ReliefRegion, List<Stand>>();
            foreach (var r in inside)
            {
                double high = High(r);
                Vec3? pull = null;
                // When a pull direction is required, a shape with none is refused before any
                // surface work is done.
                if (pullOf != null) { pull = pullOf(r); if (pull == null) { Refuse(r, "it does not leave the mould along a picked direction"); continue; } }
                string why2;
                var sto = PlanOf(mapper, r.Outer, high, out why2, null, !emboss, pull);
                // Negative drafts are clamped to zero; for example 3 degrees gives Tan of about
                // 0.0524, and Lean records outward for emboss and inward for recess.
                if (sto != null && pull != null) { sto.Tan = Math.Tan(Math.Max(0, draftDeg) * Math.PI / 180.0); sto.Lean = emboss ? 1 : -1; }
                if (sto == null) { Refuse(r, why2); continue; }
                // An outline that crosses onto a second face (Face2 set) may not have holes.
                if (sto.Face2 >= 0 && r.Holes.Count > 0) { Refuse(r, "it lies on more than one face (and has a hole)"); continue; }
                var rest = new List<Stand>(r.Holes.Count);
                foreach (var h in r.Holes)
                {
                    // A hole is part of the same shape, so it follows the same rule as the shape it is in
                    var s = PlanOf(mapper, h, high, out why2, sto, emboss);
                    // Holes copy the outer stand's draft and lean so their walls slope the same
                    // way.
                    if (s != null) { s.Tan = sto.Tan; s.Lean = sto.Lean; }
                    if (s == null) { why2 = "a hole in it: " + why2; break; }
                    rest.Add(s);
                }
                // A hole that failed stops the loop early, so fewer stands than holes means the
                // shape is refused with that hole's reason.
                if (rest.Count < r.Holes.Count) { Refuse(r, why2); continue; }
                rests[r] = rest;
                // The box is min X, min Y, max X, max Y of the outline and is used by the overlap
                // and spacing checks that follow.
                plans.Add((r, sto, high, new double[] {
                    r.Outer.Min(p => p.X), r.Outer.Min(p => p.Y), r.Outer.Max(p => p.X), r.Outer.Max(p => p.Y) }));
            }
            // Heights are taken from every valid shape, refused ones included, so this check runs
            // whenever the input mixes heights.
            if (Enumerable.Distinct(Enumerable.Select(inside, High)).Count() > 1)
            {
                // Shapes of different heights laid over one another cannot all fuse to a body
                var others = Enumerable.ToList(Enumerable.Select(plan.Rest, x => (High: High(x), Box: new double[] {
                    x.Outer.Min(q => q.X), x.Outer.Min(q => q.Y), x.Outer.Max(q => q.X), x.Outer.Max(q => q.Y) }, Outer: x.Outer)));
                var inBack = new HashSet<int>();
                for (int i = 0; i < plans.Count; i++)
                {
                    var o = plans[i].R.Outer;
                    // A kept shape of another height whose box meets a refused shape's box goes
                    // out, when their outlines meet too (or boxes are enough).
                    if (others.Any(p => p.High != plans[i].High && ClearOfOwnLoops(plans[i].Box, p.Box) && (HeightsByBox || PolysOverlap(o, p.Outer)))) { inBack.Add(i); continue; }
                    for (int j = 0; j < i; j++)
                        if (plans[j].High != plans[i].High && ClearOfOwnLoops(plans[i].Box, plans[j].Box))
                            if (HeightsByBox || PolysOverlap(o, plans[j].R.Outer)) { inBack.Add(i); inBack.Add(j); }
                }
                if (inBack.Count > 0)
                {
                    foreach (int i in inBack) Refuse(plans[i].R, "it may lie over a shape of another height");
                    // Filtering by index keeps plans lined up with the indices stored in inBack.
                    plans = Enumerable.Where(plans, (t, i) => !inBack.Contains(i)).ToList();
                }
            }
            if (plans.Count > 1)
            {
                // The sweep goes in order of min X, so once a later box starts more than NearGap
                // past this box's max X, no later box can be near it.
                var order = Enumerable.ToList(Enumerable.OrderBy(Enumerable.Range(0, plans.Count), i => plans[i].Box[0]));
                var near = new HashSet<int>();
                double closest = double.MaxValue;
                for (int p = 0; p < order.Count; p++)
                {
                    int i = order[p]; var a = plans[i].Box;
                    for (int q = p + 1; q < order.Count; q++)
                    {
                        int j = order[q]; var b = plans[j].Box;
                        if (b[0] > a[2] + NearGap) break;
                        // Boxes whose Y ranges are more than NearGap apart are skipped before the
                        // costlier outline distance.
                        if (b[1] > a[3] + NearGap || a[1] > b[3] + NearGap) continue;
                        double gap = OutlineGap(plans[i].R.Outer, plans[j].R.Outer);
                        closest = Math.Min(closest, gap);
                        if (gap < NearGap) { near.Add(i); near.Add(j); }
                    }
                }
                // ClosestGap stays at double.MaxValue when no pair got through the box tests.
                plan.ClosestGap = closest;
                if (near.Count > 0)
                {
                    // Both shapes of a near pair are refused, not just one.
                    foreach (int i in near) Refuse(plans[i].R, $"it comes within {NearGap:0.###} mm of another shape");
                    plans = Enumerable.Where(plans, (x, i) => !near.Contains(i)).ToList();
                }
            }
            if (plans.Count > 0)
            {
                // The body check always runs for recesses; for embossing it runs only when
                // EmbossGuard is set.
                if (!emboss || EmbossGuard)
                {
                // Hull leaves out the picked faces, so probes that start on them do not hit their
                // own face.
                var hull = Hull(target, faces);
                var kept = new List<(ReliefRegion R, Stand Stand, double High, double[] Box)>(plans.Count);
                double way = emboss ? 1.0 : -1.0;
                foreach (var x in plans)
                {
                    var probes = new List<(Vec3 O, Vec3 N)>();
                    if (x.Stand.Follow) probes.AddRange(x.Stand.Probes);
                    else
                    {
                        probes.Add((x.Stand.O, x.Stand.N));
                        probes.AddRange(x.Stand.Sides.Select(sd => (sd.Item1[0], x.Stand.N)));
                        // A closed outline gets seven more probes along its first side; with 33
                        // points the indices are 4, 8, ... 28.
                        if (x.Stand.Closed) { var o = x.Stand.Sides[0].Item1; for (int i = 1; i < 8; i++) probes.Add((o[i * (o.Length - 1) / 8], x.Stand.N)); }
                    }
                    // Each probe segment starts 20e-6 off the surface along the normal times way,
                    // and its far end reaches 1.1 times the height plus a small margin; any
                    // triangle crossed refuses the shape.
                    if (probes.Any(q => HitsWithin(hull, q.O + q.N * (way * 20e-6), q.O + q.N * (way * (x.High * 1.1 + 50e-6)))))
                        Refuse(x.R, emboss ? "another part of the body stands within its height there" : "the body is thinner than its depth there");
                    else kept.Add(x);
                }
                plans = kept;
                }
            }
            // PlanSeconds covers the checks above; the timer is restarted so FaceSeconds and
            // GeometrySeconds each time only their own stage.
            plan.PlanSeconds = timer.Elapsed.TotalSeconds; timer.Restart();

            // Read each face once. A face that cannot be read is refused, and so are the shapes on it
            var picked = plan.Picked;
            // Failed faces are cached by index with their reason, so a face that cannot be read is
            // tried only once however many shapes sit on it.
            var bad = new Dictionary<int, string>();
            foreach (var t in plans)
            {
                var s = t.Stand;
                if (picked.ContainsKey(s.Face) || bad.ContainsKey(s.Face)) continue;
                // A face index out of range is recorded as bad rather than read.
                if (s.Face < 0 || s.Face >= faces.Count) { bad[s.Face] = "its face was not found"; continue; }
                string why2;
                var p2 = ReadFace(modeler, faces[s.Face], s, out why2);
                if (p2 == null) bad[s.Face] = "its face: " + why2; else picked[s.Face] = p2;
            }
            foreach (var t in plans)
            {
                // A line that splits a face is read for both the faces it is on
                var s = t.Stand;
                if (s.Face2 < 0 || picked.ContainsKey(s.Face2) || bad.ContainsKey(s.Face2)) continue;
                if (s.Face2 >= faces.Count) { bad[s.Face2] = "its face was not found"; continue; }
                string why2;
                var p2 = ReadFace(modeler, faces[s.Face2],
                    new Stand { Face = s.Face2, O = s.O, N = s.N, X = s.X, First = s.First2 }, out why2);
                if (p2 == null) bad[s.Face2] = "its face: " + why2; else picked[s.Face2] = p2;
            }

            // What two faces share along their edges, read once for the pair
            var split = new Dictionary<(int, int), List<SharedFit>>();
            plan.FaceSeconds = timer.Elapsed.TotalSeconds; timer.Restart();
            var units = new List<(PadGeo Pad, ReliefRegion R, int Face)>();
            foreach (var t in plans)
            {
                var s = t.Stand;
                Picked pk;
                // A face missing from picked was always put in bad by the loops above, so its
                // reason is there.
                if (!picked.TryGetValue(s.Face, out pk)) { Refuse(t.R, bad[s.Face]); continue; }
                string err;
                PadGeo pad;
                Picked over = null;
                if (s.Face2 >= 0)
                {
                    if (!picked.TryGetValue(s.Face2, out over)) { Refuse(t.R, "it lies on more than one face (" + bad[s.Face2] + ")"); continue; }
                    // The pair key is ordered, so faces (5, 3) and (3, 5) share one SharedEdges
                    // result.
                    var k = (Math.Min(s.Face, s.Face2), Math.Max(s.Face, s.Face2));
                    List<SharedFit> fit; if (!split.TryGetValue(k, out fit)) split[k] = fit = SharedEdges(faces[s.Face], faces[s.Face2]);
                    pad = PadAcross(modeler, pk, over, s.Face, s.Face2, s, t.High, emboss, fit, out err);
                }
                else pad = Pad(modeler, pk, s, rests[t.R], t.High, emboss, out err);
                // An outline whose pad would not build is retried with walls that follow the surface,
                // kept only where it stays on the face it was drawn on
                if (pad == null && FollowWalls && !s.Follow && s.Tan == 0 && s.Face2 < 0)
                {
                    string why3;
                    Stand steep = PlanOf(mapper, t.R.Outer, t.High, out why3, null, !emboss, null, true);
                    var acrosses = new List<Stand>();
                    if (steep != null)
                        foreach (var h in t.R.Holes)
                        {
                            var a = PlanOf(mapper, h, t.High, out why3, steep, emboss);
                            if (a == null) { steep = null; break; }
                            acrosses.Add(a);
                        }
                    // The retried stand is used only if it landed on the same face as the first
                    // try, because pk was read for that face.
                    PadGeo steep0 = steep == null || steep.Face != s.Face ? null : Pad(modeler, pk, steep, acrosses, t.High, emboss, out why3);
                    if (steep0 != null)
                    { pad = steep0; s = steep; plan.Refollowed++; }
                    else if (Dump) Log.Info("Relief", "skin dump: walls that follow the surface not built either: " + why3);
                }
                if (pad == null) { Refuse(t.R, err); continue; }
                int shape = plan.Made.Count;
                int ring = 0;
                foreach (var f in pad.Faces)
                    f.Tag = f.Role == "wall" ? (shape + 1) * 64 + 10 + ring++ % 54
                          : f.Role == "island" ? 1 + Math.Min(s.Face, 60)
                          : (shape + 1) * 64 + 2;
                // A pad that crosses two faces is noted on both: true on its own face, false on
                // the other, and listed in plan.Across.
                if (pad.Over != null) { pad.Over.FarB.Tag = (shape + 1) * 64 + 2; pk.Notches.Add((pad.Over, true)); over.Notches.Add((pad.Over, false)); plan.Across.Add(pad.Over); }
                pk.Pads.Add(pad);
                units.Add((pad, t.R, s.Face));
                // The placement is taken from s, which is the retried stand when the
                // follow-surface retry succeeded.
                plan.Made.Add(new BodyPlacement { Origin = s.O, Axis = s.N, X = s.X, Scale = 1 });
                if (s.Follow) plan.Followed++;
            }
            // A shape that stands in a hole of another shape on the same face stands in the smallest such hole
            var insed = Enumerable.Where(units, u => u.R.Holes.Count > 0).ToList();
            if (insed.Count > 0)
                foreach (var u in units)
                {
                    if (u.Pad.Over != null) continue;
                    double best = double.MaxValue;
                    // The first outline point is the only point tested against the holes of other
                    // shapes.
                    Vec2 at = u.R.Outer[0];
                    foreach (var v in insed)
                        if (!ReferenceEquals(v.Pad, u.Pad) && v.Face == u.Face)
                            for (int i = 0; i < v.R.Holes.Count; i++)
                            {
                                var h = v.R.Holes[i];
                                // Only shapes on the same face, and not pads that cross two faces,
                                // are matched against holes.
                                if (PointInPoly(h, at))
                                {
                                    double a = Math.Abs(Relief2D.SignedArea(h));
                                    // Floors is indexed like Holes, so the floor under hole i is
                                    // taken; the smallest hole by absolute area wins when holes
                                    // nest.
                                    if (a < best) { best = a; u.Pad.StandsIn = v.Pad.Floors[i]; }
                                }
                            }
                }
            plan.GeometrySeconds = timer.Elapsed.TotalSeconds;
            plan.Runs = _runs;
            plan.Refined = _refined;
            plan.EdgePoints = _edgePoints;
            plan.RestWhy = Rest();
            LastPlanNote = plan.RestWhy;
            // Heights counts distinct heights among shapes that passed the checks, including any
            // whose pad later failed to build.
            plan.Heights = Enumerable.Select(plans, x => x.High).Distinct().Count();
            // Returning null still leaves the refusal summary in LastPlanNote.
            if (plan.Made.Count == 0) { why = "no shape could be made that way (" + Rest() + ")"; return null; }
            foreach (int f in Enumerable.ToList(Enumerable.Where(picked.Keys, f => f < 0))) picked.Remove(f);
            return plan;
            }
            finally
            {
                _held = null;
            }
        }
        /// <summary>
        /// The body's faces as triangles, each with its box, leaving out the faces the shapes were picked from
        /// </summary>
        private static List<(double[] Tri, double[] Box)> Hull(Body2 body, IList<Face2> picked)
        {
            var outs = new List<(double[] Tri, double[] Box)>();
            // The picked faces are found again among the body's by their box and area
            var picks = Enumerable.ToList(Enumerable.Select(picked, f => (((IFace2)f).GetBox() as double[], ((IFace2)f).GetArea())));
            object[] all = (body as IBody2).GetFaces() as object[] ?? new object[0];
            for (int k = 0; k < all.Length; k++)
            {
                var f = (Face2)all[k];
                var box = ((IFace2)f).GetBox() as double[];
                // A body face matches when every box coordinate is within 1e-7 and its area is
                // within 1e-9 plus one part in a million.
                if (box != null && picks.Any(p => p.Item1 != null &&
                    Enumerable.Max(Enumerable.Zip(p.Item1, box, (x, y) => Math.Abs(x - y))) < 1e-7 &&
                    Math.Abs(p.Item2 - ((IFace2)f).GetArea()) <= 1e-9 + 1e-6 * p.Item2)) continue;
                // Tessellation gives nine floats per triangle: three corners of x, y, z.
                var tris = ((IFace2)f).GetTessTriangles(true) as float[];
                if (tris == null) continue;
                // The j + 8 bound drops any trailing partial triangle.
                for (int j = 0; j + 8 < tris.Length; j += 9)
                {
                    var t = new double[9];
                    for (int i = 0; i < 9; i++) t[i] = tris[j + i];
                    // The box is stored as min x, y, z then max x, y, z, the layout HitsWithin
                    // reads.
                    outs.Add((t, new[] {
                        Math.Min(t[0], Math.Min(t[3], t[6])), Math.Min(t[1], Math.Min(t[4], t[7])), Math.Min(t[2], Math.Min(t[5], t[8])),
                        Math.Max(t[0], Math.Max(t[3], t[6])), Math.Max(t[1], Math.Max(t[4], t[7])), Math.Max(t[2], Math.Max(t[5], t[8])) }));
                }
            }
            return outs;
        }
        /// <summary>True when the segment crosses a triangle: Moller-Trumbore</summary>
        private static bool HitsWithin(List<(double[] Tri, double[] Box)> hull, Vec3 a, Vec3 b)
        {
            // The segment's box is padded by 1e-6 so triangles that just touch its ends are still
            // tested.
            double p0 = Math.Min(a.X, b.X) - 1e-6, p1 = Math.Max(a.X, b.X) + 1e-6;
            double q0 = Math.Min(a.Y, b.Y) - 1e-6, q1 = Math.Max(a.Y, b.Y) + 1e-6;
            double r0 = Math.Min(a.Z, b.Z) - 1e-6, r1 = Math.Max(a.Z, b.Z) + 1e-6;
            var d = b - a;
            foreach (var h in hull)
            {
                var t = h.Tri;
                if (h.Box[0] > p1 || h.Box[3] < p0 || h.Box[1] > q1 || h.Box[4] < q0 || h.Box[2] > r1 || h.Box[5] < r0) continue;
                var v0 = new Vec3(t[0], t[1], t[2]);
                var e1 = new Vec3(t[3], t[4], t[5]) - v0;
                var e2 = new Vec3(t[6], t[7], t[8]) - v0;
                var pv = d.Cross(e2);
                double det = e1.Dot(pv);
                // A near-zero determinant means the segment is parallel to the triangle's plane,
                // which counts as no hit.
                if (Math.Abs(det) < 1e-30) continue;
                var tv = a - v0;
                double u = tv.Dot(pv) / det;
                // Barycentric limits get a 1e-9 slack so hits on shared triangle edges are not
                // missed.
                if (u < -1e-9 || u > 1 + 1e-9) continue;
                var qv = tv.Cross(e1);
                double v = d.Dot(qv) / det;
                if (v < -1e-9 || u + v > 1 + 1e-9) continue;
                // Because d runs from a to b, a hit between 0 and 1 lies on the segment itself,
                // not on the line beyond it.
                double hit = e2.Dot(qv) / det;
                if (hit >= 0 && hit <= 1) return true;
            }
            return false;
        }
    }
}
