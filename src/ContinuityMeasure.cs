using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    // Edge continuity between two NURBS patches, decided from two numbers:
    // the kink angle of the normals along the shared curve, and the normal-
    // curvature jump computed from each patch's surface at the boundary.
    //
    // Pure math, no COM and no geometry-engine dependency: the caller gives
    // edge points and the two surfaces; the parameter recovery, the
    // curvature form and the classification all live here.
    public static class ContinuityMeasure
    {
        // Normal-curvature jump as a share of the larger side's own curvature,
        // floored at the flat threshold: flat panels would otherwise divide by
        // roundoff.
        public static double Share(double ka, double kb, double flatPerM)
        {
            // Example: ka = 0.02, kb = 0.01 and flatPerM = 0.001 give 0.01 / 0.02 = 0.5. With both
            // below 0.001 the denominator stays 0.001, and 1e-12 guards a zero or negative
            // threshold.
            return Math.Abs(ka - kb) / Math.Max(Math.Max(Math.Abs(ka), Math.Abs(kb)), Math.Max(flatPerM, 1e-12));
        }

        // Same share, with the sample's surface scale also taken into the
        // denominator, so a jump between two nearly flat readings on a strongly
        // curved surface is not overrated.
        public static double Share(JoinSample s, double flatPerM)
        {
            // Example: KA = 0.001, KB = 0 and Scale = 0.5 give 0.001 / 0.5 = 0.002 instead of 1.0
            // from the two readings alone.
            return Math.Abs(s.KA - s.KB) / Math.Max(Math.Max(Math.Max(Math.Abs(s.KA), Math.Abs(s.KB)), s.Scale), Math.Max(flatPerM, 1e-12));
        }

        // Larger principal curvature of the surface at (u, v). This is the
        // reported value of a join's Scale: the scale of the *surface*, so the
        // number means something even where the directional curvatures are small.
        public static double MaxPrincipal(NurbsSurface ns, double u, double v)
        {
            // The finite-difference step is 1e-4 of each parameter range, so it scales with the
            // patch parameterisation rather than with model units.
            double hu = 1e-4 * (ns.UMax - ns.UMin);
            double hv = 1e-4 * (ns.VMax - ns.VMin);
            Vec3 P(double a, double s) { return ns.Point(u + a * hu, v + s * hv); }
            Vec3 S00 = P(0, 0), Su = (P(1, 0) - P(-1, 0)) * (1.0 / (2 * hu)), Sv = (P(0, 1) - P(0, -1)) * (1.0 / (2 * hv));
            Vec3 Suu = (P(1, 0) + P(-1, 0) - S00 * 2) * (1.0 / (hu * hu)), Svv = (P(0, 1) + P(0, -1) - S00 * 2) * (1.0 / (hv * hv));
            Vec3 Suv = (P(1, 1) - P(1, -1) - P(-1, 1) + P(-1, -1)) * (1.0 / (4 * hu * hv));
            Vec3 n = Su.Cross(Sv);
            // Only an exactly vanishing cross product counts here, unlike the relative test in
            // NormalCurvature.
            if (n.Length < 1e-300) return 0.0;                 // genuinely degenerate
            n = n.Normalized();
            double E = Su.Dot(Su), F = Su.Dot(Sv), G = Sv.Dot(Sv), L = Suu.Dot(n), M = Suv.Dot(n), N = Svv.Dot(n);
            double det = E * G - F * F;
            // A non-positive metric determinant can only come from roundoff on a near-degenerate
            // point, and it would make both curvature formulas divide by zero or flip sign.
            if (det <= 0) return 0.0;
            double H = (L * N - M * M) / det;
            double K = (E * N - 2 * F * M + G * L) / (2 * det);
            // (L*N - M*M)/det is the product of the principal curvatures and K is their mean, so
            // they are K ± d. Roundoff can push K*K - H slightly below zero, hence the clamp.
            // Example: principal curvatures 2 and 0.5 give H = 1, K = 1.25 and d = 0.75, so 2 is
            // returned.
            double d = Math.Sqrt(Math.Max(0, K * K - H));
            return Math.Max(Math.Abs(K + d), Math.Abs(K - d));
        }

        // Decide one shared edge from its samples.
        public static JoinResult Classify(IList<JoinSample> samples, JoinTolerances t)
        {
            var r = new JoinResult { Samples = samples.Count };
            // With no samples the result keeps its default class and zero maxima.
            if (samples.Count == 0) return r;

            int worstGap = 0, worstAngle = 0;                 // G0 vs tangent-continuous
            int worstJump = -1; double sumShare = 0; int nShare = 0; // G1 vs G2
            double angSum = 0;
            for (int i = 0; i < samples.Count; i++)
            {
                var s = samples[i];
                if (s.Gap > r.MaxGap) { r.MaxGap = s.Gap; worstGap = i; }
                if (s.AngleDeg > r.MaxAngleDeg) { r.MaxAngleDeg = s.AngleDeg; worstAngle = i; }
                angSum += s.AngleDeg;
                if (s.HasCurvature)
                {
                    // The share, not the raw jump: a raw jump is only comparable
                    // between surfaces of one scale.
                    double share = Share(s, t.FlatPerM);
                    sumShare += share; nShare++;
                    // Testing worstJump < 0 makes the first curvature sample the worst one even
                    // when its share is 0, so MaxShare starts from a real reading.
                    if (worstJump < 0 || share > r.MaxShare)
                    { r.MaxShare = share; r.MaxJump = Math.Abs(s.KA - s.KB); worstJump = i; }
                }
            }
            // The mean angle is over all samples. MeanShare below is only over those with
            // curvature, and is 0 when there are none.
            r.MeanAngleDeg = angSum / samples.Count;
            r.MeanShare = nShare > 0 ? sumShare / nShare : 0;

            // Severity order: gap, then sharp corner, then kink, then curvature.
            if (r.MaxGap > t.GapM)
            {
                r.Class = JoinClass.Gap; r.Worst = worstGap;
            }
            else if (r.MaxAngleDeg > t.SharpDeg)
            {
                r.Class = JoinClass.Sharp; r.Worst = worstAngle;
            }
            else if (r.MaxAngleDeg > t.AngleDeg)
            {
                // Touching, but with a kink above the tangent tolerance.
                r.Class = JoinClass.G0; r.Worst = worstAngle;
            }
            else if (worstJump >= 0 && r.MaxShare > t.CurvatureShare)
            {
                r.Class = JoinClass.G1; r.Worst = worstJump;
            }
            else
            {
                // Without any curvature measurement the worst angle sample is
                // the one to point at: worstJump is -1 there.
                r.Class = JoinClass.G2; r.Worst = worstJump >= 0 ? worstJump : worstAngle;
            }

            // When the join is not judged on curvature at all, the fields that
            // describe the curvature jump are not reported.
            if (r.Class == JoinClass.Sharp || r.Class == JoinClass.Gap || r.Class == JoinClass.G0)
            {
                // MaxJump and MeanShare are cleared together with MaxShare, so callers cannot mix
                // a curvature figure into a positional or angular verdict.
                r.MaxJump = 0; r.MaxShare = 0; r.MeanShare = 0;
            }
            return r;
        }

        // Angle between the two directions into the edge, in degrees. A smooth
        // join has them antiparallel and this is 0; a corner grows from there.
        public static double KinkDeg(Vec3 intoA, Vec3 intoB)
        {
            // Roundoff can push the dot product of unit vectors just past ±1, where Math.Acos
            // returns NaN.
            double c = Math.Max(-1.0, Math.Min(1.0, intoA.Normalized().Dot(intoB.Normalized())));
            // Example: antiparallel vectors give c = -1, Acos = 180 and a result of 0.
            // Perpendicular ones give 90, and parallel ones (a folded join) give 180.
            return 180.0 - Math.Acos(c) * 180.0 / Math.PI;
        }

        // ---------------------------------------------------------------
        // The measurement, independent of any geometry engine
        // ---------------------------------------------------------------

        // Normal curvature of the surface at (u, v) along dir, taken as the
        // direction's projection into the tangent plane. The sign follows the
        // normal turned to the side of nRef. NaN where the surface is degenerate
        // or the direction has no tangential part.
        public static double NormalCurvature(NurbsSurface ns, double u, double v, Vec3 dir, Vec3 nRef)
        {
            double hu = 1e-4 * (ns.UMax - ns.UMin), hv = 1e-4 * (ns.VMax - ns.VMin);
            Vec3 P(double a, double s) { return ns.Point(u + a * hu, v + s * hv); }
            Vec3 S00 = P(0, 0);
            Vec3 Su = (P(1, 0) - P(-1, 0)) * (1.0 / (2 * hu));
            Vec3 Sv = (P(0, 1) - P(0, -1)) * (1.0 / (2 * hv));
            Vec3 Suu = (P(1, 0) + P(-1, 0) - S00 * 2) * (1.0 / (hu * hu));
            Vec3 Svv = (P(0, 1) + P(0, -1) - S00 * 2) * (1.0 / (hv * hv));
            Vec3 Suv = (P(1, 1) - P(1, -1) - P(-1, 1) + P(-1, -1)) * (1.0 / (4 * hu * hv));
            Vec3 n = Su.Cross(Sv);
            // Degeneracy is judged against the product of the tangent lengths.
            if (n.Length < 1e-12 * Math.Max(1e-30, Su.Length * Sv.Length)) return double.NaN;
            double E = Su.Dot(Su), F = Su.Dot(Sv), G = Sv.Dot(Sv);
            double alpha = Su.Dot(dir), beta = Sv.Dot(dir), I = E * G - F * F;
            if (I <= 0) return double.NaN;
            // Parameter-space components of the direction's tangential part.
            double du = (alpha * G - beta * F) / I;
            double dv = (E * beta - F * alpha) / I;
            Vec3 T = Su * du + Sv * dv;
            if (T.Dot(T) < 1e-30) return double.NaN; // tangential part vanishes
            Vec3 second = Suu * (du * du) + Suv * (2 * du * dv) + Svv * (dv * dv);
            Vec3 nrm = n.Normalized();
            // The normal's orientation depends on the parameterisation, so it is aligned with nRef
            // to make the sign comparable across patches.
            if (nrm.Dot(nRef) < 0) nrm = -nrm;
            // Dividing by |T|² makes the result independent of the length of dir.
            return nrm.Dot(second) / T.Dot(T);
        }

        // Sample an edge and measure what is there. Each pick is recovered on
        // both patches, the kink angle taken in 3D between the directions into
        // each patch, and each patch's normal curvature taken along its own
        // direction into the patch. A pick that does not lie on patch a, or
        // with no partner edge near it, is skipped.
        public static List<JoinSample> Sample(NurbsSurface a, NurbsSurface b, IList<Vec3> edge,
            IList<int> picks, int sideA, int sideB, IList<Vec3> partnerEdge = null, double maxOffM = 1e-5, double partnerSearchM = 1e-4)
        {
            var samples = new List<JoinSample>();
            var pick = picks.Select(i => edge[i]).ToList();
            // All picks are projected in one run per surface, and pUV and qUV are indexed in step
            // with pick.
            var pUV = a.ProjectRun(pick);
            var qUV = b.ProjectRun(pick);
            for (int k = 0; k < picks.Count; k++)
            {
                Vec3 p = pick[k];
                Vec3 tangent = Tangent(edge, picks[k]);
                Vec3 onA = a.Point(pUV[k].Item1, pUV[k].Item2), onB;
                // Nothing is measured when the surface cannot be projected
                // cleanly; the partner check below decides whether a clean
                // pair is the same join.
                if ((onA - p).Length > maxOffM) continue;
                double gap;
                if (partnerEdge != null)
                {
                    // The physical separation from the partner's edge.
                    bool mateEndpoint;
                    gap = DistanceTo(p, partnerEdge, out _, out mateEndpoint);
                    // The partner gap replaces the surface-to-surface distance here. onB is still
                    // needed for b's normal and curvature.
                    if (gap > partnerSearchM) continue; // no patch edge here: not our join
                    // A pick that only meets the partner edge at one of its
                    // ends, with a measurable distance, is not on the join.
                    if (mateEndpoint && gap > 1e-7) continue;
                    onB = b.Point(qUV[k].Item1, qUV[k].Item2);
                }
                else
                {
                    onB = b.Point(qUV[k].Item1, qUV[k].Item2);
                    gap = (onA - onB).Length;
                }
                Vec3 nA = a.Normal(pUV[k].Item1, pUV[k].Item2), nB = b.Normal(qUV[k].Item1, qUV[k].Item2);
                // sideA and sideB flip n x tangent so each vector points into its own patch. For a
                // smooth join the two then come out antiparallel.
                Vec3 intoA = nA.Cross(tangent).Normalized() * (double)sideA, intoB = nB.Cross(tangent).Normalized() * (double)sideB;
                double ka = NormalCurvature(a, pUV[k].Item1, pUV[k].Item2, intoA, nA);
                // kb is signed against nA, not nB, so both curvatures share one reference side and
                // the jump compares like with like.
                double kb = NormalCurvature(b, qUV[k].Item1, qUV[k].Item2, intoB, nA);
                samples.Add(new JoinSample
                {
                    Point = p, Normal = nA, IntoA = intoA, IntoB = intoB,
                    Gap = gap, AngleDeg = KinkDeg(intoA, intoB),
                    // The larger principal curvature of the two surfaces here.
                    Scale = Math.Max(MaxPrincipal(a, pUV[k].Item1, pUV[k].Item2), MaxPrincipal(b, qUV[k].Item1, qUV[k].Item2)),
                    KA = ka, KB = kb,
                    HasCurvature = !double.IsNaN(ka) && !double.IsNaN(kb)
                });
            }
            return samples;
        }

        // Which side of the edge through p the patch lies on, as viewed
        // perpendicular to that edge: +1 along normal x tangent, -1 the other
        // way -- whichever side keeps the surface closer when the point is
        // stepped off along it.
        public static int SideOnPatch(NurbsSurface ns, Vec3 p, Vec3 tangent, double eps)
        {
            // Seed the stepped projections from the foot of p, so each one
            // stays local instead of wandering off from an arbitrary start.
            double bu, bv;
            ns.Project(p, out bu, out bv);
            // Each stepped projection starts from the foot (bu, bv) found above.
            double Off(Vec3 q) { double u = bu, v = bv; ns.ProjectFrom(q, ref u, ref v); return (ns.Point(u, v) - q).Length; }
            Vec3 outward = (ns.Normal(bu, bv).Cross(tangent)).Normalized();
            // A tie returns +1.
            return Off(p + outward * eps) <= Off(p - outward * eps) ? 1 : -1;
        }

        // Indices into pts of up to n picks spaced evenly along its arc length.
        public static List<int> Pick(IList<Vec3> pts, int n)
        {
            var picks = new List<int>();
            if (pts.Count == 0 || n <= 0) return picks;
            var s = new double[pts.Count];                    // cumulative length
            for (int i = 1; i < pts.Count; i++) s[i] = s[i - 1] + (pts[i] - pts[i - 1]).Length;
            double total = s[pts.Count - 1];
            // Coincident points have zero length and give the single index 0.
            if (total <= 0) { picks.Add(0); return picks; }   // degenerate: one point
            int j = 0;
            for (int k = 0; k < n; k++)
            {
                // Targets sit at segment midpoints, (k + 0.5)/n of the length. With n = 4 that is
                // 12.5%, 37.5%, 62.5% and 87.5%, so the edge ends are never picked. j only
                // advances, since the targets increase.
                double target = total * (k + 0.5) / n; while (j + 1 < pts.Count && s[j + 1] <= target) j++;
                // nearest by arc length, which is the sample's own arc position
                int at = j + 1 < pts.Count && s[j + 1] - target < target - s[j] ? j + 1 : j;
                // Neighbouring targets that snap to the same vertex are kept once, so a coarse
                // polyline yields fewer than n picks.
                if (picks.Count == 0 || picks[picks.Count - 1] != at) picks.Add(at);
            }
            return picks;
        }

        // Unit tangent along the polyline at index i (centred difference).
        public static Vec3 Tangent(IList<Vec3> pts, int i)
        {
            // At either end the difference is one-sided. A zero-length step falls back to UnitX
            // rather than NaN.
            int i0 = Math.Max(0, i - 1), i1 = Math.Min(pts.Count - 1, i + 1);
            Vec3 t = pts[i1] - pts[i0];
            return t.Length > 0 ? t.Normalized() : Vec3.UnitX;
        }

        // Distance from p to the nearest point of the polyline, and that foot.
        public static double DistanceTo(Vec3 p, IList<Vec3> poly, out Vec3 foot)
        {
            return DistanceTo(p, poly, out foot, out _);
        }

        // Same, plus whether the foot is the polyline's first or last vertex.
        public static double DistanceTo(Vec3 p, IList<Vec3> poly, out Vec3 foot, out bool atEnd)
        {
            // A single vertex or an empty polyline counts as at an end.
            atEnd = poly.Count <= 1;
            int fi = 0;
            foot = poly.Count > 0 ? poly[0] : p;
            // An empty polyline returns double.MaxValue with p as the foot.
            double best = poly.Count > 0 ? (p - poly[0]).Length : double.MaxValue;
            for (int i = 1; i < poly.Count; i++)
            {
                Vec3 a = poly[i - 1], d = poly[i] - a;
                double dd = d.Dot(d);
                // A zero-length segment is measured to its start point.
                double t = dd > 0 ? Math.Max(0, Math.Min(1, (p - a).Dot(d) / dd)) : 0;
                Vec3 f = a + d * t;
                double dist = (p - f).Length;
                if (dist < best)
                {
                    best = dist;
                    foot = f;
                    // fi is -1 when the foot lies strictly inside a segment, so only a clamped
                    // foot can count as an end.
                    fi = t <= 0 ? i - 1 : (t >= 1 ? i : -1);
                }
            }
            if (poly.Count > 1) atEnd = fi == 0 || fi == poly.Count - 1;
            return best;
        }

        public static string Summary(IEnumerable<JoinClass> classes)
        {
            var count = classes.GroupBy(c => c).ToDictionary(g => g.Key, g => g.Count());
            // The order is fixed from best to worst, then the unmeasured ones. Classes with no
            // count are left out.
            var parts = new[] { JoinClass.G2, JoinClass.G1, JoinClass.G0, JoinClass.Gap, JoinClass.Sharp, JoinClass.Unmeasured }
                .Where(count.ContainsKey)
                .Select(c => $"{count[c]} {Name(c)}")
                .ToList();
            return parts.Count > 0 ? string.Join(" · ", parts) : "no joins";
        }

        // The text shown to the operator for a class.
        public static string Name(JoinClass c)
        {
            switch (c)
            {
                case JoinClass.Sharp: return "sharp";
                case JoinClass.Gap: return "gap";
                case JoinClass.Unmeasured: return "not measured";
                // G2, G1 and G0 are shown by their enum names.
                default: return c.ToString();
            }
        }
    }
}
