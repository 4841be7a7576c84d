using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A blend section between two end points and their directions, sized by the leg rule: the
    /// control legs of the cubic Bezier are made equal where the geometry allows, an arc profile
    /// is built from the corner angle, and nearly parallel ends blend toward the shortest middle leg.
    /// The rule lives here, in pure geometry; SolidWorks access stays in the add-in.
    /// </summary>
    public static class LegRule
    {
        /// <summary>The corner angle below which the ends count as nearly parallel, degrees.</summary>
        public const double ParallelDeg = 15;

        /// <summary>
        /// The cubic Bezier segments of a blend section from end point p0 to end point p3 by the leg
        /// rule, with the applied part of the rule named for the add-in's messages.
        /// </summary>
        public static List<Vec3[]> Section(Vec3 p0, Vec3 leave, Vec3 p3, Vec3 arrive,
                                           LegProfile profile, double legPercent, out string rule,
                                           double scale0 = 1, double scale1 = 1)
        {
            var a = p3 - p0;
            double d = a.Length;
            // Coincident end points give a degenerate segment with all handles at zero length.
            if (d < 1e-12)
            {
                rule = "no distance";
                return new List<Vec3[]> { new[] { p0, p0, p3, p3 } };
            }
            // leave and arrive are taken as unit vectors; c is the cosine of the corner angle,
            // clamped so Acos stays defined.
            double c = Math.Max(-1, Math.Min(1, leave.Dot(arrive)));
            double corner = Math.Acos(c);
            // Where the line from p0 along leave and the line from p3 back along arrive come closest:
            // f along the first, g along the second; the directions cross when both are positive.
            var den = 1 - c * c;
            double f = 0, g = 0;
            bool cross = false;
            // den = sin^2 of the corner; near 0 the ends are parallel, the closest points are
            // undefined, and cross stays false.
            if (den > 1e-9)
            {
                f = (a.Dot(leave) - c * a.Dot(arrive)) / den;
                g = (a.Dot(arrive) - c * a.Dot(leave)) / den;
                cross = f > 1e-9 * d && g > 1e-9 * d;
            }
            // A legPercent of zero or less means full legs; 50 halves every leg.
            double frac = legPercent > 0 ? legPercent / 100 : 1;

            // Past 150 degrees, or turning back by more than 120 degrees without crossing, the
            // section is split into two recursive sections at an apex.
            if (profile == LegProfile.Arc && (corner > 150 * Math.PI / 180 || (!cross && c < -0.5)))
            {
                // Past 150 degrees, or when the ends turn back without crossing: an arc's two halves,
                // joined at an apex.
                {
                    // The symmetric bisector; the split direction is the chord's perpendicular component:
                    var bis = leave - arrive;
                    if (bis.Length > 1e-9)
                    {
                        bis = bis.Normalized();
                        var perp = a - bis * a.Dot(bis);
                        if (perp.Length > 1e-9 * d)
                        {
                            // The apex sits on the bisector from the chord's midpoint, moved by
                            // half the perpendicular span plus half the chord's reach along the
                            // bisector.
                            var apex = (p0 + p3) * 0.5 + bis * (perp.Length / 2 + Math.Abs(a.Dot(bis)) / 2);
                            var half = perp.Normalized();
                            // The inner ends use scale 1, so the per-end scales act only at p0 and
                            // p3.
                            var first = Section(p0, leave, apex, half, profile, legPercent, out _, scale0, 1);
                            var second = Section(apex, half, p3, arrive, profile, legPercent, out _, 1, scale1);
                            rule = "arc, two curves meeting at the apex";
                            first.AddRange(second);
                            return first;
                        }
                    }
                }
            }

            if (profile == LegProfile.Arc && cross)
            {
                // An arc's handle length from the corner angle, applied to each end's distance to the
                // meeting point; unequal distances give an elliptic section.
                double ba = (4 / 3.0) * Math.Tan(corner / 4) / Math.Tan(corner / 2);
                double l0 = ba * f, l1 = ba * g;
                rule = Math.Abs(f - g) < 1e-3 * Math.Max(f, g) ? "arc" : "arc (unequal ends: an ellipse's)";
                return One(p0, leave, p3, arrive, l0, l1, frac * scale0, frac * scale1);
            }
            // The leg rule's equal case: all three control legs the same length l, |a - l(leave + arrive)| = l.
            {
                var k = leave + arrive;
                // Squaring |a - l*k| = l gives (k.k - 1) l^2 - 2 (a.k) l + a.a = 0; the leading
                // term vanishes when the directions are at 120 degrees.
                double a2 = k.Dot(k) - 1, b = (-2) * a.Dot(k), cc = a.Dot(a);
                double l = double.NaN;
                if (Math.Abs(a2) < 1e-12)
                {
                    // With no squared term the equation is linear, and it has a positive root only
                    // when b is negative.
                    if (b < 0) l = -cc / b;
                }
                else
                {
                    double disc = b * b - 4 * a2 * cc;
                    if (disc >= 0)
                    {
                        // The smaller positive root, or the bigger when only it is positive:
                        double t1 = (-b - Math.Sqrt(disc)) / (2 * a2), t2 = (-b + Math.Sqrt(disc)) / (2 * a2);
                        double small = Math.Min(t1, t2), big = Math.Max(t1, t2);
                        l = small > 1e-12 * d ? small : (big > 1e-12 * d ? big : double.NaN);
                    }
                }
                // A root past the leg length that makes the middle leg shortest is not used.
                var sa = k.Dot(k);
                if (!double.IsNaN(l) && sa > 1e-12)
                {
                    // tMax is the leg length that makes the middle leg shortest; a root beyond it
                    // is dropped.
                    var tMax = a.Dot(k) / sa;
                    if (tMax > 0 && l > tMax * (1 + 1e-9)) l = double.NaN;
                }
                // Nearly parallel ends: the root is blended smoothly, by the corner angle, toward the
                // leg length that makes the middle leg shortest.
                bool nearParallel = false;
                if (!double.IsNaN(l) && corner < ParallelDeg * Math.PI / 180)
                {
                    var ak = k.Dot(k);
                    var tOpt = ak > 1e-12 ? a.Dot(k) / ak : -1;
                    var q = corner / (ParallelDeg * Math.PI / 180);
                    // Smoothstep of the corner fraction: 0 for parallel ends, 1 at ParallelDeg,
                    // with zero slope at both ends, so the blend has no kink.
                    var sK = q * q * (3 - 2 * q);
                    if (tOpt > 0)
                    {
                        // When the ends are almost exactly parallel the root is dropped and the
                        // shortest-middle-leg fallback below is used.
                        if (sK < 1e-6) l = double.NaN;
                        else { l = tOpt * (1 - sK) + l * sK; nearParallel = true; }
                    }
                }
                if (double.IsNaN(l))
                {
                    var ak = k.Dot(k);
                    l = ak > 1e-12 ? a.Dot(k) / ak : double.NaN;
                    // When that length is not positive or cannot be computed, a third of the chord
                    // is the last resort.
                    if (double.IsNaN(l) || l <= 0) l = d / 3;
                    rule = profile == LegProfile.Arc
                        ? "outer legs equal, middle as short as possible (the directions never meet: no arc)"
                        : "outer legs equal, middle as short as possible";
                    return One(p0, leave, p3, arrive, l, l, frac * scale0, frac * scale1);
                }
                {
                    rule = nearParallel ? "nearly parallel ends: between half the way and equal legs" : "equal legs";
                    // Where the directions cross and a leg would run past the meeting point, the nearer
                    // end's leg ends there and the other two legs are made equal:
                    if (cross && (l > f * (1 + 1e-9) || l > g * (1 + 1e-9)))
                    {
                        double l0, l1;
                        if (f <= g)
                        {
                            l0 = f;
                            var t = p3 - (p0 + leave * f);
                            var bb = t.Dot(arrive);
                            // l1 makes the middle and last legs equal: |t - l1*arrive| = l1 gives
                            // l1 = t.t / (2 t.arrive).
                            l1 = bb > 1e-12 ? t.Dot(t) / (2 * bb) : g / 2;
                        }
                        else
                        {
                            l1 = g;
                            var t = p3 - arrive * g - p0;
                            var aa = t.Dot(leave);
                            l0 = aa > 1e-12 ? t.Dot(t) / (2 * aa) : f / 2;
                        }
                        rule = "one leg to the meeting point, the other two equal";
                        return One(p0, leave, p3, arrive, l0, l1, frac * scale0, frac * scale1);
                    }
                    if (profile == LegProfile.Arc) rule = "equal legs (the directions never meet: no arc)";
                    return One(p0, leave, p3, arrive, l, l, frac * scale0, frac * scale1);
                }
            }
        }

        /// <summary>The single cubic segment with legs l0 along leave and l1 back along arrive, each
        /// multiplied by its factor.</summary>
        private static List<Vec3[]> One(Vec3 p0, Vec3 leave, Vec3 p3, Vec3 arrive, double l0, double l1, double s0, double s1)
            => new List<Vec3[]> { new[] { p0, p0 + leave * (l0 * s0), p3 - arrive * (l1 * s1), p3 } };

        /// <summary>Evaluate the segments at t in [0,1], Bernstein or De Casteljau by the control point count.</summary>
        public static Vec3 Point(List<Vec3[]> segments, double t)
        {
            int n = segments.Count;
            // t is clamped to [0,1] and spread evenly over the segments; with 2 segments, t = 0.75
            // gives segment 1 at s = 0.5.
            double u = Math.Max(0, Math.Min(1, t)) * n;
            // The clamp puts t = 1 at the end of the last segment rather than one past it.
            int k = Math.Min(n - 1, (int)Math.Floor(u));
            double s = u - k, v = 1 - s;
            var q = segments[k];
            if (q.Length == 4)
                return q[0] * (v * v * v) + q[1] * (3 * v * v * s) + q[2] * (3 * v * s * s) + q[3] * (s * s * s);
            var w = (Vec3[])q.Clone();
            for (int i = w.Length - 1; i > 0; i--)
                for (int j = 0; j < i; j++) w[j] = w[j] * v + w[j + 1] * s;
            return w[0];
        }

        /// <summary>
        /// Raise the degree of the first and last segment where a curvature is given at that end, so
        /// that the section carries it; without curvature the sections stay cubic.
        /// </summary>
        public static List<Vec3[]> Raise(List<Vec3[]> cubic, Vec3? curvature0, Vec3? curvature1,
                                         int order0 = 2, int order1 = 2)
        {
            // With no curvature at either end the same list is returned, not a copy.
            if (curvature0 == null && curvature1 == null) return cubic;
            var result = new List<Vec3[]>();
            for (int k = 0; k < cubic.Count; k++)
                result.Add(Raise(cubic[k],
                    k == 0 ? curvature0 : null, k == cubic.Count - 1 ? curvature1 : null,
                    Math.Max(2, order0), Math.Max(2, order1)));
            return result;
        }

        private static Vec3[] Raise(Vec3[] q, Vec3? c0, Vec3? c1, int order0, int order1)
        {
            // Only a cubic with a curvature at an end is raised.
            if (q.Length != 4 || (c0 == null && c1 == null)) return q;
            // n is the raised degree: 3 plus order-1 for each end that carries a curvature; orders
            // below 2 were raised to 2 by the caller.
            int n = 3;
            if (c0 != null) n += order0 - 1;
            if (c1 != null) n += order1 - 1;
            // Bernsteins interpolant at the parameter 0 is the first control point, at 1 the last.
            var p = new List<Vec3>(Ctrl(q[0], q[1], c0, order0));
            var r = new List<Vec3>(Ctrl(q[3], q[2], c1, order1));
            r.Reverse();
            p.AddRange(r);
            return p.ToArray();

            System.Collections.Generic.IEnumerable<Vec3> Ctrl(Vec3 end, Vec3 corner, Vec3? curvature, int order)
            {
                yield return end;
                if (curvature == null) { yield return corner; yield break; }
                var chord2 = corner - end;
                var h2 = chord2.Length / order;
                var c = curvature.Value;
                // Only the curvature component perpendicular to the end tangent is kept.
                if (chord2.Length > 1e-15) { var nrm = chord2 * (1 / chord2.Length); c = c - nrm * c.Dot(nrm); }
                // The offset is scaled by n/(n-1) times the squared step h2, the factor a degree-n
                // Bezier's second difference carries at its end.
                var w = c * ((double)n / (n - 1) * h2 * h2);
                for (int i = 1; i <= order; i++)
                    yield return end + chord2 * ((double)i / order) + w * (i * (i - 1) / 2.0);
            }
        }

        /// <summary>A segment with both handles scaled by k; the end points stay.</summary>
        public static Vec3[] Scaled(Vec3[] q, double k)
            => new[] { q[0], q[0] + (q[1] - q[0]) * k, q[3] + (q[2] - q[3]) * k, q[3] };

        /// <summary>The lengths of a segment's three control legs.</summary>
        public static (double Len0, double Len1, double Len2) Legs(Vec3[] q) => ((q[1] - q[0]).Length, (q[2] - q[1]).Length, (q[3] - q[2]).Length);
    }
}
