using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{

    public sealed class FillSpan
    {
        public string Name = "";
        public FillReference Reference;
        public FillContinuity Continuity = FillContinuity.G1;
        public FillContinuity? Asked;       // the user's continuity while a lower one is tried
        public double Influence = 1.0;      // 0..1
        public List<FillSample> Samples = new List<FillSample>();

        public int Loop;
        public bool Torsion;

        // Boundary speed diagnostics. A missing derivative leaves the value
        // null rather than inventing one.
        public Vec3? LeaveAtEnd;
        public Vec3? ArriveAtStart;

        /// <summary>
        /// A span counts as referenced only when its first sample has an inward direction of usable
        /// length; an empty span never has one.
        /// </summary>
        public bool HasReference => Samples.Count > 0 && Samples[0].Inward.Length > 0.5;

        // A free straight span between two points, sampled at about stepM.
        public static FillSpan FreeLine(string name, Vec3 a, Vec3 b, double stepM)
        {
            var s = new FillSpan { Name = name, Continuity = FillContinuity.Free };
            var span = b - a;
            // At least two intervals, so even a span shorter than stepM gets three samples; e.g.
            // 0.1 m at 0.03 m gives ceil(3.33) = 4 intervals, 5 samples.
            int m = Math.Max(2, (int)Math.Ceiling(span.Length / stepM));
            // Every sample shares the chord direction, since the line is straight.
            var t = span.Normalized();
            for (int i = 0; i <= m; i++)
                s.Samples.Add(new FillSample { Point = a + span * (i / (double)m), Tangent = t });
            return s;
        }

        /// <summary>
        /// Cubic Hermite curve from a to b whose end tangents follow da and db, scaled by k times
        /// the chord length.
        /// </summary>
        public static FillSpan FreeCurve(string name, Vec3 a, Vec3 da, Vec3 b, Vec3 db, double k, double stepM)
        {
            var s  = new FillSpan { Name = name, Continuity = FillContinuity.Free };
            double chord = (b - a).Length;
            // Only the directions of da and db count; their lengths are replaced by k·chord, so k
            // = 0 collapses the curve to the chord shape.
            var m0 = da.Normalized() * (k * chord);
            var m1 = db.Normalized() * (k * chord);
            Vec3 P(double t)
            {
                double t2 = t * t, t3 = t2 * t;
                return a *(2 * t3 - 3 * t2 + 1) + m0 * (t3 - 2 * t2 + t) + b * (-2 * t3 + 3 * t2) + m1 * (t3 - t2);
            }
            // Derivative of P, used only for its direction on each sample.
            Vec3 D(double t)
            {
                double t2 = t * t;
                return a *(6 * t2 - 6 * t) + m0 * (3 * t2 - 4 * t + 1) + b * (-6 * t2 + 6 * t) + m1 * (3 * t2 - 2 * t);
            }
            double len = 0;
            // Arc length estimated from 64 chords, so the sample count follows the curve's length
            // rather than the straight distance.
            for (int i = 1; i <= 64; i++) len += (P(i / 64.0) - P((i - 1) / 64.0)).Length;
            // Same floor of two intervals as FreeLine.
            int n = Math.Max(2, (int)Math.Ceiling(len / stepM));
            for (int i = 0; i <= n; i++)
            {
                double t = i / (double)n;
                s.Samples.Add(new FillSample { Point = P(t), Tangent = D(t).Normalized() });
            }
            return s;
        }

        // Continuity the solver actually sees. A span without a reference
        // backs off to G0, a mirror to G1, and G2 without curvature on every
        // sample to G1.
        public FillContinuity Applied
        {
            get
            {
                // Free spans are never upgraded or downgraded.
                if (Continuity == FillContinuity.Free) return FillContinuity.Free;
                if (!HasReference) return FillContinuity.G0;
                if (Reference == FillReference.Mirror) return FillContinuity.G1;
                // G2 needs curvature on every sample; one sample without it drops the whole span
                // to G1.
                return Continuity == FillContinuity.G2 && !Samples.All(x => x.HasCurvature)
                    ? FillContinuity.G1 : Continuity;
            }
        }
    }
}
