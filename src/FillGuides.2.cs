using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    // Guide spans. A free side between two held neighbours (G1 or G2) is replaced by a guide curve
    // running from the end of the one neighbour to the start of the other, joined to each at its
    // continuity.
    public static class FillGuides
    {
        // Default pull of the guide's end handles, as a factor on each neighbour's influence.
        public static double Tension = 0.8;

        public static bool Enabled = true;

        // When set, a guide between two G2 neighbours is itself marked G2.
        public static bool CurvatureOnGuides = false;

        public static List<FillSpan> GuideSides(IList<FillSpan> spans, double stepM, double tension = -1,
                                                FillLegs legs = null)
        {
            // A tension of zero or below falls back to the shared Tension.
            double T = tension > 0 ? tension : Tension;
            // Tangency counts as held here.
            System.Func<FillSpan, bool> Held = delegate(FillSpan s)
                { return s.Applied == FillContinuity.G1 || s.Applied == FillContinuity.G2; };
            // Replacements go into a copy, so the neighbour checks for later spans still see the
            // original free or held spans.
            List<FillSpan> A = spans.ToList();
            for (int i = 0; i < spans.Count; i++)
            {
                FillSpan S = spans[i];
                // Only free spans with at least two samples are replaced; all others pass through
                // unchanged.
                if (S.Applied != FillContinuity.Free || S.Samples.Count < 2) continue;
                // Neighbours wrap around, so the first span's previous span is the last one. A
                // lone span is its own free neighbour and is skipped.
                FillSpan P = spans[(i + spans.Count - 1) % spans.Count];
                FillSpan N = spans[(i + 1) % spans.Count];
                if (!Held(P) || !Held(N)) continue;
                A[i] = Guide(S.Name, P.Samples[P.Samples.Count - 1], N.Samples[0],
                             // With legs the influence is passed as is; otherwise it is scaled by the tension.
                             legs != null ? P.Influence : T * P.Influence,
                             legs != null ? N.Influence : T * N.Influence,
                             // The neighbours' rail orders go along with the legs.
                             P.LeaveAtEnd, N.ArriveAtStart,
                             CurvatureOnGuides && P.Applied == FillContinuity.G2 && N.Applied == FillContinuity.G2,
                             stepM, legs, FillBlend.OrderOf(P), FillBlend.OrderOf(N));
            }
            return A;
        }

        // Without leave/arrive directions or legs; kA and kB scale the end handles by the gap.
        public static FillSpan Guide(string name, FillSample a, FillSample b, double kA, double kB,
                                     bool g2, double stepM)
        { return Guide(name, a, b, kA, kB, null, null, g2, stepM); }

        // Quintic Hermite guide from a to b, its end handles along leave/arrive (or the samples' inward
        // directions) and its normal terms from each end's curvature. With legs the leg rule's section
        // replaces the quintic.
        public static FillSpan Guide(string name, FillSample a, FillSample b, double kA, double kB,
                                     Vec3? leave, Vec3? arrive, bool g2, double stepM,
                                     FillLegs legs = null, int orderA = 1, int orderB = 1)
        {
            // Handle lengths scale with the straight gap; kA = 0.8 and d = 10 give a start handle
            // of length 8.
            Vec3 dir = b.Point - a.Point;
            double d = dir.Length;
            Vec3 nA = a.Tangent.Cross(a.Inward).Normalized();
            Vec3 nB = b.Tangent.Cross(b.Inward).Normalized();
            Vec3 eA = leave.HasValue ? leave.Value.Normalized() : a.Inward;
            // The end handle points against b's inward direction, so the curve arrives heading out
            // of that neighbour.
            Vec3 eB = arrive.HasValue ? arrive.Value.Normalized() : -b.Inward;
            // Normal curvature of a sample's second fundamental form along a direction.
            System.Func<FillSample, Vec3, double> IIof = delegate(FillSample i, Vec3 m)
                { double p = m.Dot(i.Tangent), q = m.Dot(i.Inward);
                  // This is L p² + 2 M p q + N q², taken in each sample's tangent and inward
                  // frame.
                  return i.L * p * p + 2 * i.M * p * q + i.N * q * q; };
            // The change of the surface normal along a direction at a sample.
            Vec3 Turn(FillSample s, Vec3 m)
            { double p = m.Dot(s.Tangent), q = m.Dot(s.Inward);
              return -(s.Tangent * (s.L * p + s.M * q) + s.Inward * (s.M * p + s.N * q)); }

            Vec3 d0 = eA * (kA * d);
            Vec3 d1 = eB * (kB * d);
            // The second-derivative term lies along the end normal, scaled by the normal curvature
            // times the squared handle length, so the curve follows the neighbour's curvature.
            Vec3 a0 = nA * (IIof(a, eA) * d0.Dot(d0));
            Vec3 a1 = nB * (IIof(b, eB) * d1.Dot(d1));
            // With legs, the leg rule's section defines the curve, raised to the neighbours' curvature
            // where their order asks, and the end handles follow its end rows.
            List<Vec3[]> section = null;
            if (legs != null)
            {
                string no;
                section = LegRule.Section(a.Point, eA, b.Point, eB, legs.Profile, legs.Percent, out no,
                                          kA, kB);
                if (FillBlend.CurvatureLegs)
                    section = LegRule.Raise(section, orderA >= 2 ? (Vec3?)(nA * IIof(a, eA)) : null,
                                            orderB >= 2 ? (Vec3?)(nB * IIof(b, eB)) : null, orderA, orderB);
                Vec3[] r0 = section[0]; Vec3 e0 = eA;
                // The handle comes from the first row's first segment length, times the row
                // degree, times the number of rows.
                d0 = e0 * ((r0[1] - r0[0]).Length * (r0.Length - 1) * section.Count);
                Vec3[] r1 = section[section.Count - 1]; Vec3 e1 = eB;
                d1 = e1 * ((r1[r1.Length - 1] - r1[r1.Length - 2]).Length * (r1.Length - 1) * section.Count);
            }
            Vec3 m0 = Turn(a, eA) * d0.Length, m1 = Turn(b, eB) * d1.Length;

            Vec3 P(double t)
            {
                if (section != null) return LegRule.Point(section, t);
                double t2 = t * t, t3 = t2 * t, t4 = t3 * t, t5 = t4 * t;
                // Quintic Hermite basis; at t = 0 it gives a.Point with derivative d0, and at t =
                // 1 it gives b.Point with derivative d1.
                return a.Point * (1 - 10 * t3 + 15 * t4 - 6 * t5) + d0 * (t - 6 * t3 + 8 * t4 - 3 * t5)
                     + a0 * (t2 / 2 - 1.5 * t3 + 1.5 * t4 - t5 / 2) + a1 * (t3 / 2 - t4 + t5 / 2)
                     + d1 * (-4 * t3 + 7 * t4 - 3 * t5) + b.Point * (10 * t3 - 15 * t4 + 6 * t5);
            }
            Vec3 Nraw(double t) { double t2 = t * t, t3 = t2 * t;
                return nA * (2 * t3 - 3 * t2 + 1) + m0 * (t3 - 2 * t2 + t)
                     + nB * (-2 * t3 + 3 * t2) + m1 * (t3 - t2); }
            // This is a central difference, clamped to one side at t = 0 and t = 1 so P is never
            // evaluated outside 0..1.
            Vec3 D(double t) { double e = 1e-5; return (P(System.Math.Min(1, t + e)) - P(System.Math.Max(0, t - e)))
                     * (1 / (System.Math.Min(1, t + e) - System.Math.Max(0, t - e))); }
            // u is held in [e, 1 - e] so that u ± e stays within 0..1; near the ends this gives
            // the second derivative just inside.
            Vec3 D2(double t) { double e = 1e-5, u = System.Math.Max(e, System.Math.Min(1 - e, t));
                return (P(u + e) - P(u) * 2 + P(u - e)) * (1 / (e * e)); }
            // The Hermite-blended normal, made orthogonal to the tangent.
            Vec3 Nrm(double t) { Vec3 T = D(t).Normalized(), raw = Nraw(t);
                return (raw - T * raw.Dot(T)).Normalized(); }

            double len = 0;
            // Length is estimated from 128 chords and drives the sample count.
            for (int k = 1; k <= 128; k++) len += (P(k / 128.0) - P((k - 1) / 128.0)).Length;
            // There are at least four steps; for example, a length of 0.05 with stepM 0.01 gives 5
            // steps and 6 samples.
            int steps = System.Math.Max(4, (int)System.Math.Ceiling(len / stepM));

            FillSpan G = new FillSpan { Name = name, Continuity = g2 ? FillContinuity.G2 : FillContinuity.G1,
                                        Reference = FillReference.Guide, Influence = 1 };
            double aCurv = a.L, bCurv = b.L;
            for (int i = 0; i <= steps; i++)
            {
                double t = i / (double)steps;
                Vec3 dp = D(t); double len2 = dp.Length; Vec3 T = dp * (1 / len2);
                Vec3 N = Nrm(t), B = N.Cross(T).Normalized();
                FillSample smp = new FillSample { Point = P(t), Tangent = T, Inward = B };
                // Curvature along the curve is the second derivative's normal part divided by the
                // squared speed.
                smp.L = D2(t).Dot(N) / (len2 * len2);
                double dt = System.Math.Max(0, t - 1e-5), ut = System.Math.Min(1, t + 1e-5);
                // The normal's change per unit length is found by finite difference divided by the
                // speed.
                Vec3 dN = (Nrm(ut) - Nrm(dt)) * (1 / ((ut - dt) * len2)); smp.M = -dN.Dot(B);
                double s = t * t * (3 - 2 * t);
                // N blends smoothly from a.L to b.L; at t = 0.5 the smoothstep s is 0.5, giving
                // their mean.
                smp.N = aCurv * (1 - s) + bCurv * s;
                smp.HasCurvature = g2;
                G.Samples.Add(smp);
            }
            // The end samples are set exactly onto the neighbours' points, so numerical drift from
            // evaluating P is removed there.
            FillSample first = G.Samples[0]; first.Point = a.Point; G.Samples[0] = first;
            FillSample last = G.Samples[G.Samples.Count - 1]; last.Point = b.Point; G.Samples[G.Samples.Count - 1] = last;
            return G;
        }
    }
}
