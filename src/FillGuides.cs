/*
 * Replaces each free side that lies between two held sides with a generated guide curve. The guide
 * runs from the end of the side before to the start of the side after, and carries a tangent plane
 * along its length. GuideSides chooses the sides and the end weights. Guide shapes the curve as a
 * quintic Hermite or from a leg section, blends a plane normal along it, and samples point, frame
 * and L, M, N at roughly even spacing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A straight strip's frame does not follow the edge, yet its two cross-lines leave the long edges along it, and a
    /// strip's cross-lines are always exact.  So a guide along the corner is true of a straight strip at once and is
    /// as good as the strip's when the edge turns elsewhere.  It is a quintic Hermite curve between the two corners,
    /// left by the end of each side, and has the sides' tangent plane there: G1, or G2 between two per-part sides,
    /// set by the tension and turned off by the checkbox.
    /// </summary>
    public static class FillGuides
    {
        /// <summary>
        /// Default end-derivative weight, used when GuideSides gets no positive tension. It
        /// multiplies each side's Influence, so 0.8 × 1 gives kA = 0.8.
        /// </summary>
        public static double Tension = 0.8;
        public static bool Enabled = true;
        /// <summary>
        /// When set, a guide between two G2 sides is itself marked G2 and carries curvature;
        /// otherwise every guide is G1.
        /// </summary>
        public static bool CurvatureOnGuides = false;

        public static List<FillSpan> GuideSides(IList<FillSpan> spans, double stepM, double tension = -1, FillLegs legs = null)
        {
            bool Held(FillSpan s) => s.Applied == FillContinuity.G1 || s.Applied == FillContinuity.G2;
            double u = tension > 0 ? tension : Tension;
            // The input is copied and only free slots are replaced, so neighbours are always read
            // from the unchanged spans.
            var result = spans.ToList();
            for (int h = 0; h < spans.Count; h++)
            {
                var hole = spans[h];
                if (hole.Applied != FillContinuity.Free || hole.Samples.Count < 2) continue;
                var ahead = spans[(h + spans.Count - 1) % spans.Count];
                var behind = spans[(h + 1) % spans.Count];
                if (!Held(ahead) || !Held(behind)) continue;
                // With legs, the influences pass unscaled to the leg section; without legs, the
                // tension scales them.
                result[h] = Guide(hole.Name, ahead.Samples[ahead.Samples.Count - 1], behind.Samples[0],
                    legs != null ? ahead.Influence : u * ahead.Influence, legs != null ? behind.Influence : u * behind.Influence,
                    ahead.LeaveAtEnd, behind.ArriveAtStart, CurvatureOnGuides && ahead.Applied == FillContinuity.G2 && behind.Applied == FillContinuity.G2, stepM, legs, FillBlend.OrderOf(ahead), FillBlend.OrderOf(behind));
            }
            return result;
        }

        public static FillSpan Guide(string name, FillSample a, FillSample b, double kA, double kB, bool g2, double stepM) =>
            Guide(name, a, b, kA, kB, null, null, g2, stepM);

        /// <summary>
        /// A guide between two corners, with the cross-direction at whichever corner has itself been built (the last
        /// span's end leaves, the first one's start arrives) or, failing that, the inward one.  A leg near a corner
        /// reads the right surface this way; the Hermite's second derivative does not attempt the twist at the
        /// corner, only the seed's curvature and the leg profile's carry.
        /// </summary>
        public static FillSpan Guide(string name, FillSample a, FillSample b, double kA, double kB, Vec3? leave, Vec3? arrive, bool g2, double stepM, FillLegs legs = null, int orderA = 1, int orderB = 1)
        {
            // normal of the side's own plane, and curvature of the side across it (II = t.L.t + 2.t.M.w + w.N.w)
            double d = (b.Point - a.Point).Length;
            Vec3 nA = a.Tangent.Cross(a.Inward).Normalized(), nB = b.Tangent.Cross(b.Inward).Normalized();
            // By default the guide leaves a along a's inward direction and arrives at b against
            // b's inward one.
            Vec3 leaveV = leave.HasValue ? leave.Value.Normalized() : a.Inward, arriveV = arrive.HasValue ? arrive.Value.Normalized() : -b.Inward;
            // End speeds scale with the chord, so a 0.1 m chord with kA = 0.8 gives a start
            // derivative of length 0.08.
            Vec3 d0 = leaveV * (kA * d), d1 = arriveV * (kB * d);
            double IIof(FillSample s, Vec3 this_) { double tt = this_.Dot(s.Tangent), ww = this_.Dot(s.Inward); return s.L * tt * tt + 2 * s.M * tt * ww + s.N * ww * ww; }
            // how the side's normal turns when followed along a direction
            Vec3 Turn(FillSample s, Vec3 dir) { double tt = dir.Dot(s.Tangent), ww = dir.Dot(s.Inward); return -(s.Tangent * (s.L * tt + s.M * ww) + s.Inward * (s.M * tt + s.N * ww)); }
            // End second derivatives lie along the side normal, with size equal to the curvature
            // in the leaving direction times the speed squared. That is the normal acceleration a
            // curve lying on the side would have there.
            Vec3 a0 = nA * (IIof(a, leaveV) * d0.Dot(d0)), a1 = nB * (IIof(b, arriveV) * d1.Dot(d1));
            List<Vec3[]> section = null;
            if (legs != null)
            {
                section = LegRule.Section(a.Point, leaveV, b.Point, arriveV, legs.Profile, legs.Percent, out _, kA, kB);
                // shaping the legs is the same judgement as shaping the blend: let one follow the other
                if (FillBlend.CurvatureLegs)
                    section = LegRule.Raise(section, orderA >= 2 ? nA * IIof(a, leaveV) : (Vec3?)null, orderB >= 2 ? nB * IIof(b, arriveV) : (Vec3?)null, orderA, orderB);
                // End speeds are rebuilt from the section as degree × piece count × first leg
                // length. For example, a 0.01 m leg on the first of three cubic pieces gives 0.09;
                // the direction stays leaveV.
                var first = section[0]; double l0 = (first[1] - first[0]).Length, nL = section.Count;
                d0 = leaveV * (l0 * (first.Length - 1) * nL);
                var last = section[section.Count - 1]; double l1 = (last[last.Length - 1] - last[last.Length - 2]).Length;
                d1 = arriveV * (l1 * (last.Length - 1) * nL);
            }
            Vec3 m0 = Turn(a, leaveV) * d0.Length, m1 = Turn(b, arriveV) * d1.Length;

            // Without legs, this is a quintic Hermite that matches the position, the first
            // derivatives d0/d1 and the second derivatives a0/a1 at both ends. At t = 0 every term
            // but a.Point vanishes.
            Vec3 P(double t) => section != null ? LegRule.Point(section, t) : a.Point * (1 - 10 * t * t * t + 15 * t * t * t * t - 6 * t * t * t * t * t)
                + d0 * (t - 6 * t * t * t + 8 * t * t * t * t - 3 * t * t * t * t * t)
                + a0 * (0.5 * t * t - 1.5 * t * t * t + 1.5 * t * t * t * t - 0.5 * t * t * t * t * t)
                + a1 * (0.5 * t * t * t - t * t * t * t + 0.5 * t * t * t * t * t)
                + d1 * (-4 * t * t * t + 7 * t * t * t * t - 3 * t * t * t * t * t)
                + b.Point * (10 * t * t * t - 15 * t * t * t * t + 6 * t * t * t * t * t);
            // plane normal, blended between the two corners' own normals
            Vec3 Nraw(double t) => nA * (2 * t * t * t - 3 * t * t + 1) + m0 * (t * t * t - 2 * t * t + t) + nB * (-2 * t * t * t + 3 * t * t) + m1 * (t * t * t - t * t);
            // Central difference, made one-sided at the ends by clamping to [0, 1], so the step
            // there is 1e-5 rather than 2e-5.
            Vec3 D(double t) => (P(Math.Min(1, t + 1e-5)) - P(Math.Max(0, t - 1e-5))) * (1.0 / (Math.Min(1, t + 1e-5) - Math.Max(0, t - 1e-5)));
            Vec3 D2(double t) { double h = 1e-5; t = Math.Max(h, Math.Min(1 - h, t)); return (P(t + h) - P(t) * 2 + P(t - h)) * (1 / (h * h)); }
            // The blended normal has its component along the curve removed, so the strip's plane
            // always contains the tangent.
            Vec3 Nrm(double t) { var rr = D(t).Normalized(); var n0 = Nraw(t); return (n0 - rr * n0.Dot(rr)).Normalized(); }

            // steps of about stepM along the curve
            double leng = 0; for (int k = 1; k <= 128; k++) leng += (P(k / 128.0) - P((k - 1) / 128.0)).Length;
            // At least four steps however short the curve. For example, 0.05 m at stepM 0.002
            // gives 25 steps and 26 samples.
            int steps = Math.Max(4, (int)Math.Ceiling(leng / stepM));
            var guide = new FillSpan { Name = name, Continuity = g2 ? FillContinuity.G2 : FillContinuity.G1, Reference = FillReference.Guide, Influence = 1 };
            for (int k = 0; k <= steps; k++)
            {
                double t = (double)k / steps;
                var rr = D(t); double speed = rr.Length; var tan = rr * (1 / speed);
                var nrm = Nrm(t);
                var inward = nrm.Cross(tan).Normalized();
                var s = new FillSample { Point = P(t), Tangent = tan, Inward = inward };
                // curvature across the strip: how the plane tilts as it is followed along the curve
                s.L = D2(t).Dot(nrm) / (speed * speed);
                double ta = Math.Max(0, t - 1e-5), tb = Math.Min(1, t + 1e-5);
                // This is the normal's change per unit length over the clamped interval; its
                // inward part gives M.
                var twist = (Nrm(tb) - Nrm(ta)) * (1 / ((tb - ta) * speed));
                s.M = -twist.Dot(inward);
                // Across the strip, the curvature eases from a's L to b's L by smoothstep, so t =
                // 0.5 gives the plain mean.
                double b1 = (t * t) * (3 - 2 * t);
                s.N = a.L * (1 - b1) + b.L * b1;
                s.HasCurvature = g2;
                guide.Samples.Add(s);
            }
            // The ends are set exactly to the corner points, whatever P returns there, so the
            // guide meets its neighbours without a gap.
            var start = guide.Samples[0]; start.Point = a.Point; guide.Samples[0] = start;
            var end = guide.Samples[guide.Samples.Count - 1]; end.Point = b.Point; guide.Samples[guide.Samples.Count - 1] = end;
            return guide;
        }
    }
}
