/*
 * Turns each free span lying between two held neighbours into a guide curve from the end of the
 * span before it to the start of the span after it. GuideSides picks the spans and reads their end
 * samples, influences and orders. Guide builds the curve and samples it into a frame of tangent,
 * inward direction and the L, M, N curvature terms. The curve is either a quintic blend of end
 * points, end speeds and curvature accelerations, or the legs' section. The static Tension and
 * CurvatureOnGuides are read by GuideSides on every call.
 */
namespace AdvancedSurfaceTools
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Guides: curves laid across a free span between two held sides.
    /// </summary>
    public static class AfsGuides
    {
        /// <summary>How hard a guide pulls into the surface, as a fraction of the
        /// distance between its two sides.</summary>
        public static double Tension = 0.8;
        /// <summary>Whether guides are on. Off, a guide is just a curve like any other.</summary>
        public static bool Enabled = true;
        /// <summary>Whether a guide holds how the surface bends as well as where it goes —
        /// the <b>Curvature</b> checkbox per guide.</summary>
        public static bool CurvatureOnGuides = false;
        /// <summary>Replaces every free span lying between two held sides by a guide from
        /// the end of the one to the start of the other.</summary>
        public static List<AfsSpan> GuideSides(IList<AfsSpan> spans, double stepM, double tension = -1.0, AfsLegs legs = null)
        {
            // A tension of zero or below, the default -1 included, falls back to the shared
            // Tension.
            double k = tension > 0 ? tension : Tension;
            // Results go into a copy while neighbours are read from the input, so a guide made
            // earlier in the loop never changes which neighbours count as held.
            List<AfsSpan> res = spans.ToList();
            for (int i = 0; i < spans.Count; i++) {
                AfsSpan g = spans[i];
                if (g.Applied != AfsContinuity.Free || g.Samples.Count < 2) continue;
                // Neighbours wrap round the list: with three spans, span 0 takes span 2 before it
                // and span 1 after it.
                AfsSpan a = spans[(i + spans.Count - 1) % spans.Count], b = spans[(i + 1) % spans.Count];
                bool Hold(AfsSpan s) => s.Applied == AfsContinuity.G1 || s.Applied == AfsContinuity.G2;
                if (!Hold(a) || !Hold(b)) continue;
                // With legs the influences pass unscaled; otherwise influence 1 at tension 0.8
                // gives an end speed of 0.8 times the gap's straight length.
                res[i] = Guide(g.Name, a.Samples[a.Samples.Count - 1], b.Samples[0],
                    legs != null ? a.Influence : k * a.Influence,
                    legs != null ? b.Influence : k * b.Influence,
                    a.LeaveAtEnd, b.ArriveAtStart, CurvatureOnGuides && a.Applied == AfsContinuity.G2 && b.Applied == AfsContinuity.G2,
                    stepM, legs, AfsFreeEdge.OrderOf(a), AfsFreeEdge.OrderOf(b));
            }
            return res;
        }
        /// <summary>A guide as the curve it is: a quintic blend of both ends' points, their
        /// tangents into the gap and the faces' normal curvature along them — or, with legs,
        /// the legs' section. Its normal is blended from both faces' normals and how they turn.
        /// Never fails: what it cannot shape of the gap it draws straight across.</summary>
        public static AfsSpan Guide(string name, AfsSample a, AfsSample b, double kA, double kB, bool g2, double stepM)
            => Guide(name, a, b, kA, kB, null, null, g2, stepM, null);

        /// <summary>
        /// Without leave or arrive, the end tangents are the sides' inward directions, the arriving
        /// one reversed; orderA and orderB act only with legs, where 2 makes that end carry
        /// curvature.
        /// </summary>
        public static AfsSpan Guide(string name, AfsSample a, AfsSample b, double kA, double kB,
            Vec3? leave, Vec3? arrive, bool g2, double stepM, AfsLegs legs = null, int orderA = 1, int orderB = 1)
        {
            Vec3 d = b.Point - a.Point; double L = d.Length;
            Vec3 nA = (a.Tangent.Cross(a.Inward)).Normalized(), nB = (b.Tangent.Cross(b.Inward)).Normalized();
            Vec3 tA = leave == null ? a.Inward : leave.Value.Normalized();
            Vec3 tB = arrive == null ? -b.Inward : arrive.Value.Normalized();
            Vec3 d0 = tA * (kA * L), d1 = tB * (kB * L);
            // End accelerations lie along the face normal, sized so acceleration over speed
            // squared equals the face's normal curvature along the leaving direction.
            Vec3 a0 = nA * (II(a, tA) * d0.Dot(d0)), a1 = nB * (II(b, tB) * d1.Dot(d1));
            // The face's normal curvature along a unit tangent.
            double II(AfsSample s, Vec3 tg) { double x = tg.Dot(s.Tangent), y = tg.Dot(s.Inward); return s.L * x*x + 2*s.M*x*y + s.N*y*y; }
            // How the face's normal turns along a unit tangent: minus the Weingarten form.
            Vec3 wei(AfsSample s, Vec3 tg) {
                double x = tg.Dot(s.Tangent), y = tg.Dot(s.Inward);
                return -(s.Tangent * (s.L*x + s.M*y) + s.Inward * (s.M*x + s.N*y));
            }
            List<Vec3[]> section = null;
            if (legs != null) {
                section = LegRule.Section(a.Point, tA, b.Point, tB, legs.Profile, legs.Percent,
                    out _, kA, kB);
                section = LegRule.Raise(section, orderA >= 2 ? nA * II(a, tA) : (Vec3?)null,
                    orderB >= 2 ? nB * II(b, tB) : (Vec3?)null, orderA, orderB);
                // With legs the end speeds come from the section's end pieces: end control leg
                // length times point count less one times the piece count.
                Vec3[] pa = section[0], pb = section[section.Count - 1];
                d0 = tA * ((pa[1] - pa[0]).Length * (pa.Length - 1) * section.Count);
                d1 = tB * ((pb[pb.Length - 1] - pb[pb.Length - 2]).Length * (pb.Length - 1) * section.Count);
            }
            // The normal's end rates are each face normal's turn along the tangent, times the end
            // speed, so they are rates per unit of t.
            Vec3 m0 = wei(a, tA) * d0.Length, m1 = wei(b, tB) * d1.Length;
            Func<double, Vec3> P = t => section != null ? LegRule.Point(section, t) :
                a.Point * B0(t) + d0 * B1(t) + a0 * B2m(t) + a1 * B3(t) + d1 * B4(t) + b.Point * B5(t);
                
                // B0 and B5 carry the end points, B1 and B4 the first derivatives, B2m and B3 the
                // second derivatives.
                double B0(double t) => 1 - 10*t*t*t + 15*t*t*t*t - 6*t*t*t*t*t;
                double B1(double t) => t - 6*t*t*t + 8*t*t*t*t - 3*t*t*t*t*t;
                double B2m(double t) => (1.0/2.0)*t*t - (3.0/2.0)*t*t*t + (3.0/2.0)*t*t*t*t - (1.0/2.0)*t*t*t*t*t;
                double B3(double t) => (1.0/2.0)*t*t*t - t*t*t*t + (1.0/2.0)*t*t*t*t*t;
                double B4(double t) => -4*t*t*t + 7*t*t*t*t - 3*t*t*t*t*t;
                double B5(double t) => 10*t*t*t - 15*t*t*t*t + 6*t*t*t*t*t;
            // The normal, blended from both faces' normals and how they turn along the guide.
            Vec3 Nraw(double t) { double t2 = t*t, t3 = t2*t; return nA * (2*t3 - 3*t2 + 1) + m0 * (t3 - 2*t2 + t) + nB * (-2*t3 + 3*t2) + m1 * (t3 - t2); }
            // Derivatives of the blend, numerically.
            Vec3 D(double t) => (P(Math.Min(1, t + 1e-5)) - P(Math.Max(0, t - 1e-5))) * (1 / (Math.Min(1, t + 1e-5) - Math.Max(0, t - 1e-5)));
            // t is held one step inside [0,1], so the second difference never reads outside the
            // range.
            Vec3 D2(double t) { double h = Math.Max(1e-5, Math.Min(1 - 1e-5, t)); return (P(h + 1e-5) - P(h) * 2 + P(h - 1e-5)) * (1 / (1e-5 * 1e-5)); }
            // The blended normal, made square to the guide's tangent.
            Vec3 Nrm(double t) { Vec3 tg = D(t).Normalized(); Vec3 c = Nraw(t); return (c - tg * c.Dot(tg)).Normalized(); }
            double len = 0;
            for (int j = 1; j <= 128; j++) len += (P(j / 128.0) - P((j - 1) / 128.0)).Length;
            // A 0.05 m guide at stepM 0.002 gets 25 intervals; a 0.005 m one gets 4 rather than 3.
            int n = Math.Max(4, (int)Math.Ceiling(len / stepM));
            var sp = new AfsSpan { Name = name, Continuity = g2 ? AfsContinuity.G2 : AfsContinuity.G1, Reference = AfsReference.Guide, Influence = 1.0 };
            double curA = a.L, curB = b.L;
            for (int j = 0; j <= n; j++) {
                double t = j / (double)n; Vec3 D1 = D(t); double dl = D1.Length; Vec3 tau = D1 * (1 / dl);
                Vec3 nr = Nrm(t); Vec3 rt = nr.Cross(tau).Normalized();
                var s = new AfsSample { Point = P(t), Tangent = tau, Inward = rt };
                Vec3 d2 = D2(t);
                s.L = d2.Dot(nr) / (dl * dl);
                // The twist from the difference of two neighbouring normals.
                double um = Math.Max(0, t-1e-5), up = Math.Min(1, t+1e-5);
                // M comes from normals a step either side, divided by the parameter gap times the
                // speed.
                Vec3 dn = (Nrm(up) - Nrm(um)) * (1 / ((up-um) * dl));
                s.M = -dn.Dot(rt);
                // N eases between the two end samples' L values; at t = 0.5 the weight is 0.5,
                // their mean.
                double u = t*t*(3 - 2*t); s.N = curA * (1 - u) + curB * u;
                s.HasCurvature = g2; sp.Samples.Add(s);

            }
            { var s0 = sp.Samples[0]; s0.Point = a.Point; sp.Samples[0] = s0; }
            { int k = sp.Samples.Count - 1; var sL = sp.Samples[k]; sL.Point = b.Point; sp.Samples[k] = sL; }
            // The end samples were set to the sides' exact end points just above, so the guide
            // meets them whatever the blend gives at t = 0 and 1.
            return sp;
        }
    }
}
