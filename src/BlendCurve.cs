/*
 * Picks coarser grid spacings for dense point grids, describes curve ends by their arc-length
 * derivatives, and builds Bézier blends that match those ends. BlendEnd values come either from a
 * curve's parametric derivatives or from a Newton walk back across a sampled surface, and
 * BlendCurve turns a pair of them into control points. Build takes its legs from LegRule sections
 * or from Even, which tunes the legs by scoring trial curves with Unevenness; Unevenness reads
 * each curve back through At and FromCurve. BlendRuns separately orders several open runs into a
 * shortest closed loop. No state is kept between calls; every method works only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Automatic spacing when a point grid gets too dense, and rescaling of a
    /// value when the spacing changes.
    /// </summary>
    public static class AutoSize
    {
        // Most grid points before the spacing is made coarser.
        public const int TooMany = 1500;
        /// <summary>
        /// Point count the coarser spacing aims for; Spacing sizes its ideal spacing so the area
        /// holds about this many points.
        /// </summary>
        public const int Target = 600;

        // Bounding-box area one grid point claims at unit spacing.
        public const double SquareCell = 1;
        public const double HexCell = 0.8660254037844386;
        public const double TriangleCell = 0.4330127018922193;
        public const double DiamondCell = 0.5;
        public const double RandomCell = 1.27;

        // Expected grid points inside an area: area over (cell area x spacing^2).
        public static double Count(double areaMm2, double spacing, double cellArea)
        {
            // The negated comparisons also turn a NaN spacing or cell area into a count of zero.
            if (!(spacing > 0) || !(cellArea > 0)) return 0;
            return areaMm2 / (cellArea * spacing * spacing);
        }

        // Coarsest spacing from the nice-number list that keeps the count under
        // the cap, never finer than the spacing already set.
        public static double Spacing(double areaMm2, double spacing, double cellArea)
        {
            // Zero, negative or NaN areas, and grids already within the cap, keep the current
            // spacing.
            if (!(areaMm2 > 0) || !(cellArea > 0) || Count(areaMm2, spacing, cellArea) <= TooMany)
                return spacing;
            // Example: 10000 mm² of square cells at spacing 1 gives 10000 points, above the cap;
            // ideal = sqrt(10000 / 600) ≈ 4.08.
            double ideal = Math.Sqrt(areaMm2 / (Target * cellArea));
            double best = Nice[Nice.Length - 1];
            // Closeness is measured as a ratio through the log, so 4 (about 2% under 4.08) beats 5
            // (about 22% over); the strict comparison keeps the earlier of two equally close
            // values.
            foreach (double n in Nice)
                if (Math.Abs(Math.Log(n / ideal)) < Math.Abs(Math.Log(best / ideal))) best = n;
            // A nice value below the ideal can still leave too many points, and an ideal beyond
            // 200 leaves best at 200; in those cases the exact ideal is used. In the example, 4
            // gives 625 points and stays.
            if (best < ideal && Count(areaMm2, best, cellArea) > TooMany) best = ideal;
            return Math.Max(spacing, best);
        }

        /// <summary>
        /// Ascending; the last entry is the starting guess in Spacing and the coarsest nice value
        /// it can return.
        /// </summary>
        static readonly double[] Nice =
        {
            1, 1.2, 1.5, 2, 2.5, 3, 4, 5, 6, 8, 10, 12, 15, 20,
            25, 30, 40, 50, 60, 80, 100, 120, 150, 200
        };

        // A value authored at one spacing, at another: linear in the spacing,
        // rounded to a friendly step, never below it.
        public static double Scaled(double value, double oldSpacing, double newSpacing)
        {
            // Example: a value of 2 at spacing 1 becomes 8 at spacing 4 (s = 8, step 1); 0.2 at
            // spacing 10 becomes 0.02 at spacing 1, which rounds to 0 and is lifted to the 0.1
            // step.
            if (!(oldSpacing > 0) || newSpacing == oldSpacing) return value;
            double s = value * newSpacing / oldSpacing;
            double step = s < 1 ? 0.1 : s < 5 ? 0.5 : 1;
            return Math.Max(step, Math.Round(s / step) * step);
        }
    }

    /// <summary>One end of a blend curve: position, unit tangent, and the second
    /// and third derivatives with respect to arc length.</summary>
    public struct BlendEnd
    {
        /// <summary>
        /// Curvature is d²r/ds² and Third is d³r/ds³; KappaChange and Torsion are derived from them
        /// rather than stored.
        /// </summary>
        public Vec3 Point, Tangent, Curvature, Third;

        public double Kappa => Curvature.Length;

        // Rate of change of the curvature along the curve.
        public double KappaChange
        {
            // The derivative of |r''| along s is r''·r'''/|r''|; a straight end has no defined
            // change and reports zero.
            get { double k = Kappa; return k < 1e-300 ? 0 : Third.Dot(Curvature) / k; }
        }

        // Torsion of the curve.
        public double Torsion
        {
            // Torsion is (r' × r'')·r''' / κ²; it also falls to zero on a straight end.
            get { double k = Kappa; return k < 1e-300 ? 0 : Third.Dot(Tangent.Cross(Curvature)) / (k * k); }
        }

        public BlendEnd Reversed()
        {
            // Walking the curve the other way flips the sign of the odd derivatives and leaves the
            // curvature vector alone.
            return new BlendEnd { Point = Point, Tangent = -Tangent, Curvature = Curvature, Third = -Third };
        }

        /// From a curve's first three derivatives at a point: the unit tangent
        /// and the second and third derivatives in arc length. With against set,
        /// the end faces the other way.
        public static BlendEnd FromCurve(Vec3 point, Vec3 d1, Vec3 d2, Vec3 d3, bool against = false)
        {
            double l = d1.Length;
            // A stationary point has no tangent; the end keeps only its position, with all
            // derivatives zero.
            if (l < 1e-300) return new BlendEnd { Point = point };
            Vec3 t = d1 * (1 / l);
            // kt and jt are the first and second t-derivatives of the speed l, which the chain
            // rule below needs.
            double kt = d1.Dot(d2) / l;
            double jt = (d2.Dot(d2) + d1.Dot(d3)) / l - d1.Dot(d2) * d1.Dot(d2) / (l * l * l);
            // From d2 = l²·r_ss + l'·r_s: remove the tangential part and divide by l².
            Vec3 n = (d2 - t * kt) * (1 / (l * l));
            // From d3 = l³·r_sss + 3·l·l'·r_ss + l''·r_s, solved for r_sss.
            Vec3 j = (d3 - t * jt - n * (3 * l * kt)) * (1 / (l * l * l));
            var e = new BlendEnd { Point = point, Tangent = t, Curvature = n, Third = j };
            return against ? e.Reversed() : e;
        }

        /// <summary>
        /// The end of a curve that leaves the surface at (u, v) in the outward
        /// direction, made tangent to the surface. The surface is sampled at
        /// steps back from the point, the height and the normal's tilt are fitted
        /// by polynomials, and curvature, curvature change and torsion are read
        /// off at the point. Null when the walk fails or leaves the parameter range.
        /// </summary>
        public static BlendEnd? AcrossSurface(Func<double, double, Vec3> surface, double u, double v,
                                              Vec3 outward, double step,
                                              double uMin, double uMax, double vMin, double vMax)
        {
            // Finite-difference steps, a hundred-thousandth of each parameter range.
            double du = (uMax - uMin) * 1e-5, dv = (vMax - vMin) * 1e-5;
            if (!(du > 0) || !(dv > 0) || !(step > 0)) return null;

            Vec3 o = surface(u, v);
            Vec3 su, sv; Central(u, v, out su, out sv);
            // Surface normal from the cross product of the parameter derivatives; a degenerate
            // point gives null.
            Vec3 nn = su.Cross(sv);
            if (nn.Length < 1e-300) return null;
            nn = nn.Normalized();
            // Outward across the boundary, made exactly tangent to the surface.
            Vec3 inDir = outward - nn * outward.Dot(nn);
            // An outward direction along the normal has no tangential part to walk along, so it
            // gives null.
            if (inDir.Length < 1e-9 * Math.Max(1e-300, outward.Length)) return null;
            inDir = inDir.Normalized();
            // cvDir completes the frame: it lies in the tangent plane, across the walking
            // direction.
            Vec3 cvDir = nn.Cross(inDir);

            // Seven samples at 0, -step, ..., -6·step; entry 0 of F and K stays zero because the
            // point itself has no height and no tilt.
            const int terms = 7;
            var F = new double[terms];
            var K = new double[terms];
            // Convergence tolerance, scaled both to the step and to the size of the coordinates so
            // that it stays above rounding error far from the origin.
            double gate = Math.Max(1e-12 * step, 1e-14 * (Math.Abs(o.X) + Math.Abs(o.Y) + Math.Abs(o.Z) + step));
            // Each sample's Newton solve starts from where the previous one converged.
            double cu = u, cv = v;
            for (int k = 1; k < terms; k++)
            {
                // Samples go opposite to outward, back into the surface, within the plane of inDir
                // and the normal.
                double target = -k * step;
                bool reached = false;
                for (int it = 0; it < 30; it++)
                {
                    Vec3 r = surface(cu, cv) - o;
                    // F1 is the miss along the walk and F2 the drift sideways out of that plane;
                    // both must vanish.
                    double F1 = r.Dot(inDir) - target, F2 = r.Dot(cvDir);
                    if (Math.Abs(F1) < gate && Math.Abs(F2) < gate) { reached = true; break; }
                    // After twelve iterations a looser tolerance of 1e-9·step is accepted.
                    if (it >= 12 && Math.Abs(F1) < 1e-9 * step && Math.Abs(F2) < 1e-9 * step) { reached = true; break; }
                    Central(cu, cv, out su, out sv);
                    double a = su.Dot(inDir), b = sv.Dot(inDir), c = su.Dot(cvDir), dd = sv.Dot(cvDir);
                    double det = a * dd - b * c;
                    if (Math.Abs(det) < 1e-300) return null;
                    // Newton step on the 2×2 system with Jacobian [[a, b], [c, dd]], solved by
                    // Cramer's rule.
                    cu -= (F1 * dd - F2 * b) / det;
                    cv -= (a * F2 - c * F1) / det;
                    // Leaving the range by more than a tiny slack fails the walk; a slip within
                    // that slack is clamped back in.
                    if (cu < uMin - 1e-9 * (uMax - uMin) || cu > uMax + 1e-9 * (uMax - uMin) ||
                        cv < vMin - 1e-9 * (vMax - vMin) || cv > vMax + 1e-9 * (vMax - vMin)) return null;
                    cu = Math.Max(uMin, Math.Min(uMax, cu));
                    cv = Math.Max(vMin, Math.Min(vMax, cv));
                }
                if (!reached) return null;
                // Height of the sample above the tangent plane, measured along the normal at the
                // point.
                F[k] = (surface(cu, cv) - o).Dot(nn);
                Vec3 cu2, cv2; Central(cu, cv, out cu2, out cv2);
                Vec3 m = cu2.Cross(cv2);
                Vec3 n = m.Normalized();
                // The normal estimate is flipped to the side of nn so that the tilt keeps a
                // consistent sign.
                if (n.Dot(nn) < 0) n = -n;
                K[k] = n.Dot(cvDir);
            }
            // Each fit is in sample units x = s/step, so the coefficient of xⁿ carries a factor of
            // stepⁿ.
            double[] flowP = Polynomial(F), jerkP = Polynomial(K);
            // The slope of the height is zero at the point, so there height ≈ κ·s²/2 + κ'·s³/6;
            // hence κ = 2·c2/step² and κ' = 6·c3/step³.
            double kappa = 2 * flowP[2] / (step * step);
            double kappaPrime = 6 * flowP[3] / (step * step * step);
            // The tilt's slope in sample units, divided by step and negated, gives τ.
            double tau = -jerkP[1] / step;

            // Third follows the Frenet form -κ²T + κ'N + κτB with T = inDir, N = nn and B = inDir
            // × nn = -cvDir.
            return new BlendEnd
            {
                Point = o,
                Tangent = inDir,
                Curvature = nn * kappa,
                Third = inDir * -(kappa * kappa) + cvDir * -(kappa * tau) + nn * kappaPrime
            };

            // Central differences inside, one-sided ones at the boundary.
            void Central(double a, double b, out Vec3 dsu, out Vec3 dsv)
            {
                // The one-sided form (-3f0 + 4f1 - f2)/(2h) is second-order accurate like the
                // central one; h steps forward when two steps fit below the upper bound, otherwise
                // backward.
                if (a - du >= uMin && a + du <= uMax) dsu = (surface(a + du, b) - surface(a - du, b)) * (1 / (2 * du));
                else { double h = a + 2 * du <= uMax ? du : -du; dsu = (surface(a, b) * -3 + surface(a + h, b) * 4 - surface(a + 2 * h, b)) * (1 / (2 * h)); }
                if (b - dv >= vMin && b + dv <= vMax) dsv = (surface(a, b + dv) - surface(a, b - dv)) * (1 / (2 * dv));
                else { double h = b + 2 * dv <= vMax ? dv : -dv; dsv = (surface(a, b) * -3 + surface(a, b + h) * 4 - surface(a, b + 2 * h)) * (1 / (2 * h)); }
            }
        }

        // Coefficients, lowest first, of the polynomial through (-k, f[k]) for k = 0..n-1.
        static double[] Polynomial(double[] f)
        {
            // This is interpolation, not least squares: n samples give a polynomial of degree n -
            // 1, solved from the Vandermonde system.
            int n = f.Length;
            var a = new double[n, n + 1];
            for (int k = 0; k < n; k++)
            {
                double x = -k, p = 1;
                // Row k holds 1, x, x², ... for x = -k, with the sample value in the last column.
                for (int j = 0; j < n; j++) { a[k, j] = p; p *= x; }
                a[k, n] = f[k];
            }
            for (int c = 0; c < n; c++)
            {
                int best = c;
                // Partial pivoting: the row with the largest entry in the column is swapped up
                // before elimination.
                for (int r = c + 1; r < n; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[best, c])) best = r;
                if (best != c) for (int j = 0; j <= n; j++) { double t = a[c, j]; a[c, j] = a[best, j]; a[best, j] = t; }
                for (int r = c + 1; r < n; r++)
                {
                    double m = a[r, c] / a[c, c];
                    for (int j = c; j <= n; j++) a[r, j] -= m * a[c, j];
                }
            }
            var x2 = new double[n];
            // Back substitution on the upper-triangular system, last coefficient first.
            for (int r = n - 1; r >= 0; r--)
            {
                double s = a[r, n];
                for (int j = r + 1; j < n; j++) s -= a[r, j] * x2[j];
                x2[r] = s / a[r, r];
            }
            return x2;
        }
    }

    /// <summary>
    /// Ordering of several runs into one loop.
    /// </summary>
    public static class BlendRuns
    {
        /// <summary>
        /// Order and direction of the runs, starting with the first run as it
        /// is, so that the joins between consecutive runs and the closing join
        /// back to the start are shortest in total. Exact search, for at most
        /// <see cref="Max"/> runs; null otherwise.
        /// </summary>
        public static List<(int run, bool reversed)> Order(IList<(Vec3 start, Vec3 end)> runs)
        {
            // The search tries (n-1)!·2^(n-1) orders, 645120 for eight runs, which is why the
            // count is capped.
            int n = runs.Count;
            if (n < 1 || n > Max) return null;

            var best = new List<(int, bool)>();
            double bestCost = double.MaxValue;
            var order = new int[n]; var rev = new bool[n]; var used = new bool[n];
            // The first run is fixed in place and direction, so rotations and the mirrored loop
            // are not counted twice.
            order[0] = 0; used[0] = true;
            Go(1, 0);

            // If no complete order was ever recorded, the result is null.
            if (best.Count != n) return null;
            return best;

            // S and E give the entry and exit points of the k-th placed run, honoring its flip.
            Vec3 S(int k) => rev[k] ? runs[order[k]].end : runs[order[k]].start;
            Vec3 E(int k) => rev[k] ? runs[order[k]].start : runs[order[k]].end;
            void Go(int k, double cost)
            {
                // Branch and bound: a partial path already as long as the best loop cannot win.
                if (cost >= bestCost) return;
                if (k == n)
                {
                    double closure = cost + (E(n - 1) - S(0)).Length;
                    // A later loop must be shorter by more than 1e-12 to replace the best, so near
                    // ties keep the first one found.
                    if (closure < bestCost - 1e-12)
                    {
                        bestCost = closure;
                        best = Enumerable.Range(0, n).Select(i => (order[i], rev[i])).ToList();
                    }
                    return;
                }
                for (int j = 1; j < n; j++)
                {
                    if (used[j]) continue;
                    used[j] = true; order[k] = j;
                    foreach (bool flip in new[] { false, true })
                    {
                        rev[k] = flip;
                        // The cost grows by the join from the previous run's exit to this run's
                        // entry.
                        Go(k + 1, cost + (E(k - 1) - S(k)).Length);
                    }
                    // Clearing the mark lets the run be placed again in other branches.
                    used[j] = false;
                }
            }
        }

        public const int Max = 8;
    }

    /// <summary>
    /// Builds, scores and samples Bézier spans; every span is a Vec3 array whose length is its
    /// degree plus one.
    /// </summary>
    public static class BlendCurve
    {
        /// <summary>
        /// The blend between two ends, as one or more Bézier spans. The orders
        /// (0 to 3) say how much each end is matched: position, tangent,
        /// curvature, curvature change. The legs come from the leg rule's
        /// sections, or from the even-curvature search.
        /// </summary>
        public static List<Vec3[]> Build(BlendEnd start, BlendEnd end,
                                         int orderStart, int orderEnd,
                                         LegProfile profile, double legPercent, out string rule,
                                         double scaleStart = 1, double scaleEnd = 1,
                                         BlendLegs legs = BlendLegs.Rule)
        {
            // Orders outside 0 to 3 are clamped, so out-of-range input still builds.
            int a = Math.Max(0, Math.Min(3, orderStart));
            int b = Math.Max(0, Math.Min(3, orderEnd));

            if (a == 0 && b == 0)
            {
                rule = "a line (contact at both ends)";
                // Two control points make a degree-1 span.
                return new List<Vec3[]> { new[] { start.Point, end.Point } };
            }

            // Contact at one end only: one span, its legs from the rule's first
            // section or from the even search, each shared across its end's order.
            if (a == 0 || b == 0)
            {
                // A non-positive percent means the legs are used at full length.
                double rule5 = legPercent > 0 ? legPercent / 100 : 1.0;
                double leg1, leg2;
                if (legs == BlendLegs.Even)
                {
                    Even(start, end, a, b, out leg1, out leg2);
                    rule = "even curvature";
                }
                else
                {
                    var p2 = LegRule.Section(start.Point, start.Tangent, end.Point, end.Tangent, profile, 100, out rule,
                                             1, 1)[0];
                    // The rule's leg is spread over the end's order; Math.Max keeps an order of 0
                    // from dividing by zero, and a zero-order end ignores its leg anyway.
                    leg1 = (p2[1] - p2[0]).Length / Math.Max(1, a);
                    leg2 = (p2[p2.Length - 1] - p2[p2.Length - 2]).Length / Math.Max(1, b);
                }
                // Example: a = 0, b = 2 gives a cubic: the start point, then the end's three
                // points in reverse order.
                return new List<Vec3[]> { WithLegs(start, end, a, b, leg1 * rule5 * scaleStart, leg2 * rule5 * scaleEnd) };
            }

            if (legs == BlendLegs.Even)
            {
                double legA, legB;
                Even(start, end, a, b, out legA, out legB);
                // Here the percent scales the searched legs, while the rule path passes it into
                // LegRule.Section.
                double share = legPercent > 0 ? legPercent / 100 : 1.0;
                rule = "even curvature";
                return new List<Vec3[]> { WithLegs(start, end, a, b, legA * share * scaleStart, legB * share * scaleEnd) };
            }

            // The rule's sections, raised where an end asks for more than tangency.
            // Inner joins keep the section's own tangent legs.
            var sections = LegRule.Section(start.Point, start.Tangent, end.Point, end.Tangent, profile, legPercent, out rule,
                                           scaleStart, scaleEnd);
            var result = new List<Vec3[]>();
            for (int s = 0; s < sections.Count; s++)
            {
                Vec3[] q = sections[s];
                // Only the first section meets the start to order a and only the last meets the
                // end to order b; inner joins are tangent joins.
                int first = s == 0 ? a : 1;
                int last = s == sections.Count - 1 ? b : 1;
                // Non-cubic sections and tangent-to-tangent sections are taken as LegRule built
                // them.
                if (q.Length != 4 || first == 1 && last == 1)
                {
                    result.Add(q);
                    continue;
                }
                // Degree first + last + 1 leaves room for first + 1 points from the start and last
                // + 1 from the end.
                int n = first + last + 1;
                var head = new List<Vec3>();
                Raise(head, start, (q[1] - q[0]).Length, first, n);
                var tail = new List<Vec3>();
                // The end is reversed so that its points are built walking back from the end; the
                // list is reversed again below.
                Raise(tail, end.Reversed(), (q[2] - q[3]).Length, last, n);
                // Raise always builds from the overall start, so an inner section's head is
                // replaced by its own first two points.
                if (s > 0)
                {
                    head.Clear();
                    head.Add(q[0]);
                    head.Add(q[1]);
                }
                if (s < sections.Count - 1)
                {
                    tail.Clear();
                    tail.Add(q[3]);
                    tail.Add(q[2]);
                }
                // Example: two sections with a = 3, b = 1: the first becomes degree 5, four points
                // from the start plus q[2] and q[3]; the second stays as it is.
                tail.Reverse();
                head.AddRange(tail);
                result.Add(head.ToArray());
            }
            return result;
        }

        /// <summary>
        /// One Bézier curve of degree orderStart + orderEnd + 1 that meets each
        /// end to its order, with the given legs.
        /// </summary>
        public static Vec3[] WithLegs(BlendEnd start, BlendEnd end,
                                     int orderStart, int orderEnd,
                                     double legStart, double legEnd)
        {
            int a = Math.Max(0, Math.Min(3, orderStart));
            int b = Math.Max(0, Math.Min(3, orderEnd));
            // An end of order 1 or more forces n ≥ 2, and order 3 forces n ≥ 4, so RaiseLeg never
            // divides by zero.
            int n = a + b + 1;
            var p1 = new List<Vec3>(); var p2 = new List<Vec3>();
            RaiseLeg(p1, start, legStart, a, n);
            RaiseLeg(p2, end.Reversed(), legEnd, b, n);
            p2.Reverse();
            p1.AddRange(p2);
            return p1.ToArray();
        }

        /// <summary>
        /// Legs for the curve whose curvature changes most evenly: starting from
        /// the equal-profile rule's legs, each leg is grown or shrunk by a halving
        /// step while <see cref="Unevenness"/> drops. A leg stays between a
        /// twentieth of the rule's leg and five times it, and no longer than its
        /// share of the distance to where the two tangent lines pass closest.
        /// </summary>
        public static void Even(BlendEnd start, BlendEnd end, int orderStart, int orderEnd,
                                out double legStart, out double legEnd)
        {
            string unused;
            var p = LegRule.Section(start.Point, start.Tangent, end.Point, end.Tangent, LegProfile.Equal, 100, out unused,
                                    1, 1)[0];
            // The outer legs of the equal-profile section, spread over each order, are the
            // starting point and the scale for the bounds.
            double ruleStart = (p[1] - p[0]).Length / Math.Max(1, orderStart);
            double ruleEnd = (p[2] - p[3]).Length / Math.Max(1, orderEnd);
            double maxStart = ruleStart * 5, maxEnd = ruleEnd * 5;

            Vec3 chord = end.Point - start.Point;
            double c = Math.Max(-1, Math.Min(1, start.Tangent.Dot(end.Tangent)));
            double sin2 = 1 - c * c;
            if (sin2 > 1e-9 && orderStart >= 1 && orderEnd >= 1)
            {
                // These are the closest points of the two tangent lines: reachStart runs forward
                // along the start tangent and reachEnd back along the end tangent. Example: start
                // at the origin with tangent x and end at (10, 10, 0) with tangent y give c = 0
                // and both reaches 10; the lines meet at (10, 0, 0), and order 2 caps each leg at
                // 5.
                double reachStart = (chord.Dot(start.Tangent) - c * chord.Dot(end.Tangent)) / sin2;
                double reachEnd = (chord.Dot(end.Tangent) - c * chord.Dot(start.Tangent)) / sin2;
                // The cap applies only when both reaches lie ahead; near-parallel tangents (sin² ≤
                // 1e-9) or a zero order skip it.
                if (reachStart > 1e-9 * chord.Length && reachEnd > 1e-9 * chord.Length)
                {
                    maxStart = Math.Min(maxStart, reachStart / orderStart);
                    maxEnd = Math.Min(maxEnd, reachEnd / orderEnd);
                }
            }

            double legA = Math.Min(ruleStart, maxStart);
            double legB = Math.Min(ruleEnd, maxEnd);
            // The step is relative: a move first scales a leg by 1.25 or 1/1.25.
            double step = 0.25;
            double best = Unevenness(WithLegs(start, end, orderStart, orderEnd, legA, legB), 64);
            for (int it = 0; it < 400 && step > 1e-6; it++)
            {
                bool improved = false;
                // Moves 0 and 1 grow and shrink the start leg, 2 and 3 the end leg; the first move
                // that lowers the score is taken.
                for (int move = 0; move < 4 && !improved; move++)
                {
                    // A leg that a zero-order end does not use is left alone.
                    if (move < 2 && orderStart < 1) continue;
                    if (move >= 2 && orderEnd < 1) continue;
                    double fs = move == 0 ? 1 + step : move == 1 ? 1 / (1 + step) : 1;
                    double fe = move == 2 ? 1 + step : move == 3 ? 1 / (1 + step) : 1;
                    double ls = legA * fs, le = legB * fe;
                    // The tiny slack on the upper bounds lets a leg that sits exactly on its cap
                    // survive rounding.
                    if (ls < ruleStart / 20 || ls > maxStart * 1.000000000001 ||
                        le < ruleEnd / 20 || le > maxEnd * 1.000000000001) continue;
                    double trial = Unevenness(WithLegs(start, end, orderStart, orderEnd, ls, le), 64);
                    if (trial < best)
                    {
                        best = trial;
                        legA = ls;
                        legB = le;
                        improved = true;
                    }
                }
                // When no move helps, the step halves; the search stops after 400 rounds or once
                // the step falls to 1e-6.
                if (!improved) step /= 2;
            }
            legStart = legA;
            legEnd = legB;
        }

        /// <summary>
        /// How unevenly a Bézier curve's curvature changes: the squared curvature
        /// change integrated over arc length (two Gauss points per step), times
        /// the length cubed so that the measure does not depend on scale.
        /// </summary>
        public static double Unevenness(Vec3[] q, int steps = 64)
        {
            double spread = 0, total = 0;
            for (int k = 0; k < steps; k++)
                foreach (double offset in new[] { 0.21132486540518713, 0.7886751345948129 })
                {
                    // Each of the steps intervals is sampled at its two Gauss points, and each
                    // point carries half the interval's weight.
                    double t = (k + offset) / steps;
                    var e = At(q, t);
                    // Speed times the weight 1/(2·steps) is the arc length this point stands for;
                    // total sums to the curve length L.
                    double speed = Derivative(q, t, 1).Length / (2 * steps);
                    spread += e.KappaChange * e.KappaChange * speed;
                    total += speed;
                }
            // κ' scales as 1/L², so ∫κ'² ds scales as 1/L³; multiplying by L³ gives two curves of
            // the same shape the same score at any size.
            return spread * total * total * total;
        }

        public static Vec3 Derivative(Vec3[] q, double t, int k)
        {
            int n = q.Length - 1;
            // A degree-n curve has no nonzero derivative beyond order n, so the zero vector is
            // returned.
            if (k > n) return new Vec3(0, 0, 0);
            // Working on a copy leaves the caller's control points unchanged.
            var w = (Vec3[])q.Clone();
            double f = 1;
            for (int s = 0; s < k; s++)
            {
                // Each pass takes forward differences of the control points and multiplies in the
                // factor n - s; for example, a cubic's first derivative uses 3·(q[j+1] - q[j]).
                for (int j = 0; j < n - s; j++) w[j] = w[j + 1] - w[j];
                f *= n - s;
            }
            // de Casteljau evaluation of the remaining n - k + 1 points at t.
            for (int r = n - k; r > 0; r--)
                for (int s = 0; s < r; s++)
                    w[s] = w[s] * (1 - t) + w[s + 1] * t;
            return w[0] * f;
        }

        /// Position and derivatives of a Bézier curve at parameter t.
        public static BlendEnd At(Vec3[] q, double t)
        {
            // The derivatives come in the Bézier parameter t; FromCurve converts them to arc
            // length.
            return BlendEnd.FromCurve(Derivative(q, t, 0), Derivative(q, t, 1),
                                      Derivative(q, t, 2), Derivative(q, t, 3));
        }

        /// Points along consecutive spans, perSegment steps each, with the
        /// shared end points taken once.
        public static List<Vec3> Sample(List<Vec3[]> segments, int perSegment)
        {
            var pts = new List<Vec3>();
            for (int s = 0; s < segments.Count; s++)
                for (int t = s == 0 ? 0 : 1; t <= perSegment; t++)
                    pts.Add(Derivative(segments[s], (double)t / perSegment, 0));
            return pts;
        }

        /// How well a curve's end meets a target end: the gap, the angle between
        /// the tangents in degrees, and the differences in curvature and in third
        /// derivative relative to the larger of the two (at least floor and floor
        /// squared).
        public static (double gap, double angle, double spread, double surge) Against(BlendEnd curve, BlendEnd target, double floor)
        {
            // Clamped so that rounding cannot push the dot product outside the domain of Acos.
            double c = Math.Max(-1, Math.Min(1, curve.Tangent.Dot(target.Tangent)));
            // floor keeps the relative measures finite when both ends are straight.
            double kappa = Math.Max(floor, Math.Max(curve.Kappa, target.Kappa));
            double third = Math.Max(floor * floor, Math.Max(curve.Third.Length, target.Third.Length));
            return ((curve.Point - target.Point).Length, Math.Acos(c) * 180 / Math.PI,
                    (curve.Curvature - target.Curvature).Length / kappa,
                    (curve.Third - target.Third).Length / third);
        }

        // The outer leg shared across the end's order.
        static void Raise(List<Vec3> pts, BlendEnd e, double outer, int order, int n)
        {
            // Example: an outer leg of 6 at order 3 gives legs of 2.
            RaiseLeg(pts, e, outer / Math.Max(1, order), order, n);
        }

        // The first control points of a degree-n Bézier curve that meets the end
        // to the given order with the given leg.
        static void RaiseLeg(List<Vec3> pts, BlendEnd e, double leg, int order, int n)
        {
            pts.Add(e.Point);                                                           // position
            if (order < 1) return;
            // With P1 = P0 + T·leg, a degree-n curve starts at speed n·leg, and r'' = n(n-1)(P2 -
            // 2P1 + P0) = n(n-1)·c0·K = (n·leg)²·K, which is exactly the curvature with no
            // tangential part. Example: n = 3, leg = 2 gives speed 6 and r'' = 36·K.
            double c0 = n / (n - 1.0) * leg * leg;
            pts.Add(e.Point + e.Tangent * leg);                                         // tangent
            if (order >= 2) pts.Add(e.Point + e.Tangent * (2 * leg) + e.Curvature * c0);
            // The third point is chosen the same way, so that n(n-1)(n-2)(P3 - 3P2 + 3P1 - P0)
            // comes out as (n·leg)³·Third.
            if (order >= 3) pts.Add(e.Point + e.Tangent * (3 * leg) + e.Curvature * (3 * c0)
                                    + e.Third * ((double)n * n / ((n - 1.0) * (n - 2)) * leg * leg * leg));
        }
    }
}
