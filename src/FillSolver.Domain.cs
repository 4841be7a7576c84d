/*
 * Builds the two-dimensional parameter domain (a Dom) for a fill patch from its boundary spans. It
 * also holds the periodic knot helpers and the orientation helpers used elsewhere in the solver.
 * Domain picks one layout: a ring for two loops, a four-sided unit square, a developed unrolling,
 * a best-fit plane projection, or a circle by chord length. Every layout except ring and
 * four-sided ends in Place, which mirrors the flat loop to counter-clockwise and scales it into
 * the unit square. Flattened builds a second-pass domain: it samples a first-pass surface inside
 * the first domain's loop, flattens that mesh and places the mapped boundary again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using static AdvancedSurfaceTools.AfsSolver;

namespace AdvancedSurfaceTools
{
    public static partial class FillSolver
    {
        /// <summary>
        /// A positive developed value asks for the developed layout only and returns null when it
        /// cannot be made. A negative value skips the developed layout entirely, and zero lets the
        /// heuristics decide.
        /// </summary>
        static Dom Domain(IList<FillSpan> spans, FillOptions o, int developed = 0)
        {
            if (spans.Any(s => s.Loop == 1))
                return developed > 0 ? null : RingDomain(spans);   // 1.4; developed pass short-circuits
            var all = spans.SelectMany(s => s.Samples.Select(x => x.Point)).ToList();
            // An unweighted centroid of all samples, so densely sampled spans pull it toward
            // themselves.
            Vec3 c = new Vec3(all.Average(p => p.X), all.Average(p => p.Y), all.Average(p => p.Z));
            Vec3 e1, e2; PlaneAxes(all, c, out e1, out e2);
            // FlatterPlane may rotate e1 and e2; its return value is kept as WorstCos.
            double worst = FlatterPlane(spans, c, ref e1, ref e2);             // 1.3.5

            var d = new Dom { Centre = c, E1 = e1, E2 = e2, WorstCos = worst };
            d.Arc = spans.Select(s =>
            {
                double[] a = new double[s.Samples.Count];
                // Cumulative chord length per span, starting at zero: samples 3 apart and then 4
                // apart give {0, 3, 7}.
                for (int i = 1; i < a.Length; i++)
                    a[i] = a[i - 1] + (s.Samples[i].Point - s.Samples[i - 1].Point).Length;
                return a;
            }).ToArray();
            // The span's total length is its last cumulative entry; a span with no samples counts
            // as zero.
            d.Length = d.Arc.Select(a => a.Length == 0 ? 0 : a[a.Length - 1]).ToArray();
            d.LoopLength = d.Length.Sum();

            /* 1.3.7: four-sided patch -- the four outer rims become the axes. */
            int[] at = o.CornersAt != null && o.CornersAt.Length == 4 ? o.CornersAt
                     : o.FourSided ? FourCorners(spans, o.FourSidedCornerDeg) : null;
            // Corners come from CornersAt when it has exactly four entries, otherwise from
            // FourCorners when FourSided is set.
            if (at != null)
            {
                d.Uv = spans.Select(s => new Vec2[s.Samples.Count]).ToArray();
                double scale = 0;
                double[] edge = new double[4];
                for (int w = 0; w < 4; w++)
                {
                    List<int> idx = new List<int>();
                    // Side w runs from the span after corner at[w] up to and including span
                    // at[(w+1)%4], wrapping around. With six spans and corners {0,2,3,5}, the
                    // sides are spans {1,2}, {3}, {4,5} and {0}.
                    int i = (at[w] + 1) % spans.Count;
                    while (true) { idx.Add(i); if (i == at[(w + 1) % 4]) break; i = (i + 1) % spans.Count; }
                    double len = idx.Sum(j => d.Length[j]);
                    double acc = 0;
                    // Scale becomes the longest side.
                    scale = Math.Max(scale, len);
                    edge[w] = len;
                    foreach (int j in idx)
                    {
                        for (int k = 0; k < spans[j].Samples.Count; k++)
                        {
                            // The fraction of the side's length reached at this sample, or 0 on a
                            // zero-length side.
                            double a = len > 0 ? (acc + d.Arc[j][k]) / len : 0;
                            // Sides go counter-clockwise around the unit square: bottom (v=0),
                            // right (u=1), top run backwards, then left run backwards.
                            d.Uv[j][k] = w == 0 ? new Vec2(a, 0) : w == 1 ? new Vec2(1, a) : w == 2 ? new Vec2(1 - a, 1) : new Vec2(0, 1 - a);
                        }
                        acc += d.Length[j];
                    }
                }
                d.Scale = scale;
                // The extents are set only when corners were given explicitly. Edges of 10, 4, 12
                // and 6 give ExtU 11, ExtV 5 and Scale 11.
                if (o.CornersAt != null)                                  /* 1.3.8 extents = mean of opposite edges */
                {
                    d.ExtU = (edge[0] + edge[2]) / 2; d.ExtV = Math.Max((edge[1] + edge[3]) / 2, 1e-6);
                    d.Scale = Math.Max(d.ExtU, d.ExtV);
                }
                d.Square = true;
                d.Kind = "four-sided (untrimmed)";
                AlignSeams(spans, d, o);
                return d;
            }

            // Each sample is projected onto the (e1, e2) plane through the centroid.
            var flat = spans.Select(s => s.Samples.Select(x => new Vec2((x.Point - c).Dot(e1), (x.Point - c).Dot(e2))).ToArray()).ToArray();
            List<Vec2> loop = Loop(flat);

            /* Developed: lay the boundary out by local developable unrolling (1.3.1),
             * so each consecutive pair of samples keeps its true distance. */
            bool developedLayout = false;
            // The developed layout is tried unless the developed argument is negative or the
            // Developed switch is off. Free or guide-referenced spans block it unless
            // DevelopedWithFreeSides is set. It then also needs a developed-only request,
            // ForceDeveloped, or PlaneFolds reporting that the plane projection folds.
            if (developed >= 0 && Developed
                && (DevelopedWithFreeSides || !spans.Any(sp => sp.Continuity == FillContinuity.Free || sp.Reference == FillReference.Guide))
                && (developed > 0 || ForceDeveloped || PlaneFolds(spans, flat)))
            {
                var dev = DevelopedLayout(spans, d);
                // A null result from DevelopedLayout falls back to the plane or circle layouts
                // below.
                if (dev != null) { flat = dev; d.Kind = "developed boundary"; d.Developed = true; developedLayout = true; }
            }
            if (!developedLayout)
            {
                if (developed > 0) return null;    /* basis / curvature must not be measured on the approximation */

                if (SelfCrosses(loop))
                {
                    /* The projected boundary doubles back on itself, so it has no planar
                     * ordering. Lay the samples on a circle by chord length instead. */
                    double total = 0; var len = new List<double>();
                    // Cumulative chord length across all spans in order, so len lines up with the
                    // order of the all list.
                    Vec3? prev = null;
                    foreach (var sp in spans) foreach (var x in sp.Samples)
                    {
                        if (prev != null) total += (x.Point - prev.Value).Length;
                        len.Add(total);
                        prev = x.Point;
                    }
                    // The closing chord from the last sample back to the first completes the
                    // perimeter.
                    total += (all[0] - all[all.Count - 1]).Length;
                    // The radius makes the circumference equal the perimeter. For a total of
                    // 62.83, r is 10, and a sample at length 15.71 lands at angle pi/2, which is
                    // (0, 10).
                    double r = total / (2 * Math.PI); int k = 0;
                    flat = spans.Select(s => s.Samples.Select(_ =>
                    {
                        double a = 2 * Math.PI * len[k++] / total;
                        return new Vec2(r * Math.Cos(a), r * Math.Sin(a));
                    }).ToArray()).ToArray();
                    d.Kind = "circle by chord length";
                }
                else { d.Kind = "best-fit plane"; d.Planar = true; }
            }

            // Place mirrors, centres and scales the flat samples into d.Uv.
            Place(d, flat, o);
            return d;
        }

        /// <summary>
        /// Loop 0 samples go to v=0 and loop 1 samples to v=1. Their u values come from RingRuns,
        /// with the inner loop turned to best match the outer loop.
        /// </summary>
        static Dom RingDomain(IList<FillSpan> spans)
        {
            var d = new Dom { Ring = true, Square = true, Kind = "ring (two halves)" };
            var all = spans.SelectMany(s => s.Samples.Select(x => x.Point)).ToList();
            d.Centre = new Vec3(all.Average(p => p.X), all.Average(p => p.Y), all.Average(p => p.Z));
            d.Arc = spans.Select(s =>
            {
                double[] a = new double[s.Samples.Count];
                for (int i = 1; i < a.Length; i++) a[i] = a[i - 1] + (s.Samples[i].Point - s.Samples[i - 1].Point).Length;
                return a;
            }).ToArray();
            d.Length = d.Arc.Select(a => a.Length == 0 ? 0 : a[a.Length - 1]).ToArray();
            d.LoopLength = d.Length.Sum();
            d.Uv = spans.Select(s => new Vec2[s.Samples.Count]).ToArray();

            var t = new RingRuns { spans = spans, d = d };
            var lo = t.RingRun(0); var hi = t.RingRun(1);
            Vec3 c0 = MeanPoint(lo), c1 = MeanPoint(hi);
            Vec3 e1, e2;
            // Both loops are flattened with axes fitted to the outer loop alone.
            PlaneAxes(lo.Select(x => x.Item3).ToList(), c0, out e1, out e2);
            t.e1 = e1; t.e2 = e2;

            var fo = t.fo = t.RingFlat(lo, c0);
            var fi = t.fi = t.RingFlat(hi, c1);
            // Records whether both projected loops wind the same way, and keeps it on t.
            bool sameSense = t.sameSense = Math.Sign(Area(fo)) == Math.Sign(Area(fi));
            double[] sig = t.sig = hi.Select(t.InnerParameter).ToArray();
            double[] to = t.to = lo.Select(x => x.Item4).ToArray();

            /* Turn the inner loop against the outer one: take the shift at which the
             * two sampled loops lie closest. */
            Vec2[] outer = Enumerable.Range(0, 128).Select(t.OuterVertex).ToArray();
            // The outer loop is sampled at 128 vertices and the inner at 720, and each of the 720
            // inner offsets is tried.
            Vec2[] inner = Enumerable.Range(0, 720).Select(t.InnerVertex).ToArray();
            double shift = 0, best = double.MaxValue;
            for (int k = 0; k < 720; k++)
            {
                double sum = 0;
                for (int i = 0; i < 128; i++)
                    sum += (outer[i] - inner[(k + i * 720 / 128) % 720]).Length;
                if (sum < best) { best = sum; shift = k / 720.0; }
            }

            foreach (var x in lo) d.Uv[x.Item1][x.Item2] = new Vec2(x.Item4, 0);
            for (int i = 0; i < hi.Count; i++)
            {
                // Subtracting the shift and wrapping keeps u in [0,1): 0.1 minus 0.25 gives -0.15,
                // which becomes 0.85.
                double u = sig[i] - shift;
                u -= Math.Floor(u);
                d.Uv[hi[i].Item1][hi[i].Item2] = new Vec2(u, 1);
            }

            /* U extent is the mean loop length, V extent the mean distance between the loops. */
            double outerLen = 0, innerLen = 0;
            for (int i = 0; i < spans.Count; i++)
                if (spans[i].Loop == 0) outerLen += d.Length[i]; else innerLen += d.Length[i];
            // The waist is the mean distance between outer and inner points nearest in u, over 128
            // u values, with u distances measured around the wrap.
            double waist = 0; const int WN = 128;
            for (int k = 0; k < WN; k++)
            {
                double v = (double)k / WN;
                Vec3 A = lo.OrderBy(x => Math.Min(Math.Abs(x.Item4 - v), 1 - Math.Abs(x.Item4 - v))).First().Item3;
                Vec3 B = hi.Select(t.PointAndU).OrderBy(x => Math.Min(Math.Abs(x.Item2 - v), 1 - Math.Abs(x.Item2 - v))).First().Item1;
                waist += (A - B).Length / WN;
            }

            // The 1e-6 floor keeps ExtV positive when the loops touch.
            d.ExtU = (outerLen + innerLen) / 2; d.ExtV = Math.Max(waist, 1e-6);
            d.Scale = Math.Max(d.ExtU, d.ExtV);
            d.E1 = e1; d.E2 = e2;
            return d;
        }

        /* ------------------------ lfit: B-spline fit, no dependency ------------ */

        static double[] PeriodicKnots(int n)
        {
            // Uniform breakpoints 0, 1/n, ..., 1.
            return PeriodicKnots(Enumerable.Range(0, n + 1).Select(i => (double)i / n).ToList());
        }

        static double[] PeriodicKnots(IList<double> t)
        {
            // n spans give n+11 knots: five wrapped knots before the breakpoints, the breakpoints
            // t[0..n-1] and t[0]+1, and five after. t[n] itself is never read, so the breakpoints
            // must span exactly one period. For n=4 uniform, the knots run from -1.25 to 2.25 in
            // steps of 0.25.
            int n = t.Count - 1;
            double[] u = new double[n + 11];
            for (int i = 0; i < u.Length; i++)
            {
                int j = i - 5, wrap = (int)Math.Floor((double)j / n);
                u[i] = t[j - wrap * n] + wrap;
            }
            return u;
        }

        static double[] RefinePeriodic(double[] knots, IEnumerable<double> failing, int maxControl)
        {
            // Recovers the span count and breakpoints from the knot layout PeriodicKnots produces.
            int n = knots.Length - 11;
            List<double> t = Enumerable.Range(0, n + 1).Select(i => knots[i + 5]).ToList();

            /* Count failing points per span and split the busiest spans at their
             * midpoint, never past maxControl. */
            Dictionary<int, int> pressure = new Dictionary<int, int>();
            foreach (double fv in failing)
            {
                // Failing parameters are wrapped into [0,1) and clamped to spans 0..n-1, so
                // t[sp+1] below always exists.
                double tv = fv - Math.Floor(fv);
                int i = Math.Max(0, Math.Min(n - 1, t.FindLastIndex(x => x <= tv)));
                pressure[i] = pressure.TryGetValue(i, out int p) ? p + 1 : 1;
            }
            HashSet<int> split = new HashSet<int>(pressure.OrderByDescending(kv => kv.Value).Select(kv => kv.Key)
                .Where(sp => t[sp + 1] - t[sp] > 1e-4).Take(Math.Max(0, maxControl - n)));
            // Returning the same array tells the caller that nothing changed.
            if (split.Count == 0) return knots;

            List<double> nt = new List<double>();
            for (int i = 0; i <= n; i++)
            {
                nt.Add(t[i]);
                if (split.Contains(i)) nt.Add((t[i] + t[i + 1]) / 2);
            }
            return PeriodicKnots(nt);
        }

        static int Next(IList<FillSpan> spans, int i)
        {
            // Steps to the next span within the same loop, which assumes each loop's spans are
            // contiguous. Past the loop's end it returns the loop's first span.
            int j = (i + 1) % spans.Count;
            if (spans[j].Loop == spans[i].Loop) return j;
            int k = i; while (k > 0 && spans[k - 1].Loop == spans[i].Loop) k--;
            return k;
        }

        static int Prev(IList<FillSpan> spans, int i)
        {
            // The mirror of Next: before the loop's first span it returns the loop's last span.
            int j = (i - 1 + spans.Count) % spans.Count;
            if (spans[j].Loop == spans[i].Loop) return j;
            int k = i; while (k < spans.Count - 1 && spans[k + 1].Loop == spans[i].Loop) k++;
            return k;
        }

        static Vec2 DirUv(IList<FillSpan> spans, Dom dom, int si, int k)
        {
            // On a ring, the outer loop sits at v=0 and the inner at v=1, so inward is +v on the
            // outer loop and -v on the inner.
            if (!dom.Ring) return InwardUv(dom.Uv[si], k, dom.Alpha, dom.Beta);
            return new Vec2(0, spans[si].Loop == 0 ? 1 : -1);
        }

        static void Place(Dom d, Vec2[][] flat, FillOptions o)
        {
            // Mirroring the points also negates E2, so the axes and flat coordinates stay
            // consistent.
            if (Area(Loop(flat)) < 0)                 /* CW loop -> mirror so it is CCW */
            {
                d.E2 = -d.E2;
                flat = flat.Select(a => a.Select(v => new Vec2(v.X, -v.Y)).ToArray()).ToArray();
            }
            var all = flat.SelectMany(a => a).ToList();
            double minX = all.Min(v => v.X), maxX = all.Max(v => v.X), minY = all.Min(v => v.Y), maxY = all.Max(v => v.Y);
            // With a 10 by 4 box and a margin of 0.1, the extent is 12, so x maps to about [0.083,
            // 0.917] and y to a band 1/3 wide, both centred on 0.5.
            double extent = Math.Max(maxX - minX, maxY - minY) * (1 + 2 * o.Margin);
            // When Anisotropic is set, each axis is scaled separately, and the 1e-12 floor avoids
            // dividing by zero on a flat box.
            double extU = Anisotropic ? Math.Max((maxX - minX) * (1 + 2 * o.Margin), 1e-12) : extent;
            double extV = Anisotropic ? Math.Max((maxY - minY) * (1 + 2 * o.Margin), 1e-12) : extent;
            Vec2 mid = new Vec2((minX + maxX) / 2, (minY + maxY) / 2);
            d.Scale = extent; d.ExtU = extU; d.ExtV = extV; d.Mid = mid;
            d.Uv = flat.Select(a => a.Select(v => new Vec2(0.5 + (v.X - mid.X) / extU, 0.5 + (v.Y - mid.Y) / extV)).ToArray()).ToArray();
        }

        static Dom Flattened(IList<FillSpan> spans, FillOptions o, Dom first, NurbsSurface s)
        {
            var loop0 = Loop(first.Uv);
            const int N = 48;
            // Grid points within two cell widths of the first loop are kept, so triangles
            // straddling the boundary survive.
            double tol = 2.0 / N;
            var keep = new bool[N + 1, N + 1];
            var pts = new Vec3[N + 1, N + 1];
            for (int i = 0; i <= N; i++)
                for (int j = 0; j <= N; j++)
                {
                    Vec2 p = new Vec2(i / (double)N, j / (double)N);
                    keep[i, j] = Inside(loop0, p) || DistanceToLoop(loop0, p) < tol;
                    if (keep[i, j]) pts[i, j] = s.Point(p.X, p.Y);
                }

            var tri = new List<double>();
            // A triangle is emitted only when all three corners are kept, and each grid cell
            // yields two.
            void T(int i0, int j0, int i1, int j1, int i2, int j2)
            {
                if (keep[i0, j0] && keep[i1, j1] && keep[i2, j2])
                    tri.AddRange(new[] { pts[i0, j0].X, pts[i0, j0].Y, pts[i0, j0].Z,
                                         pts[i1, j1].X, pts[i1, j1].Y, pts[i1, j1].Z,
                                         pts[i2, j2].X, pts[i2, j2].Y, pts[i2, j2].Z });
            }
            for (int i = 0; i < N; i++)
                for (int j = 0; j < N; j++)
                {
                    T(i, j, i + 1, j, i + 1, j + 1);
                    T(i, j, i + 1, j + 1, i, j + 1);
                }
            if (tri.Count == 0) return null;

            FlatMesh f;
            // Any exception from the flattener, as well as folds or overlap above 1e-3, yields
            // null so the caller can keep the first domain.
            try { f = MeshFlattener.Build(new[] { tri.ToArray() }); } catch { return null; }
            if (f.Folded > 0 || f.Overlap > 1e-3) return null;

            /* Map each chain onto the flattened mesh and turn the boundary onto its
             * principal axes. */
            var loops = spans.Select(sp => UnfoldedSamples(f, sp)).ToArray();
            var all = loops.SelectMany(a => a).ToList();
            double sx = all.Average(p => p.X), sy = all.Average(p => p.Y);
            double Ixx = 0, Ixy = 0, Iyy = 0;
            foreach (var p in all) { double a = p.X - sx, b = p.Y - sy; Ixx += a*a; Ixy += a*b; Iyy += b*b; }
            // The angle of the principal axes from the second moments, used to rotate the major
            // axis onto x about the centroid.
            double th = 0.5 * Math.Atan2(2 * Ixy, Ixx - Iyy);
            loops = loops.Select(a => a.Select(p => new Vec2(Math.Cos(th) * (p.X - sx) + Math.Sin(th) * (p.Y - sy),
                                                             -Math.Sin(th) * (p.X - sx) + Math.Cos(th) * (p.Y - sy))).ToArray()).ToArray();

            // The arc data is copied from the first domain, but a self-crossing unfolded boundary
            // is rejected.
            if (SelfCrosses(Loop(loops))) return null;
            var dom = new Dom { Centre = first.Centre, E1 = first.E1, E2 = first.E2, Arc = first.Arc,
                                Length = first.Length, LoopLength = first.LoopLength,
                                Kind = String.Format("flattened (stretch {0:P1})", f.Distortion) };
            Place(dom, loops, o);
            return dom;
        }

        static Vec3 UpAt(FillSpan sp, FillSample x, Vec3 loopNormal)
        {
            // For constrained spans with an inward vector longer than 0.5, up is the adjacent face
            // normal, tangent cross inward.
            if (sp.Continuity != FillContinuity.Free && sp.Continuity != FillContinuity.G0 && x.Inward.Dot(x.Inward) > 0.25)
            {
                Vec3 cand = x.Tangent.Cross(x.Inward);             /* normal of the adjacent face */
                if (cand.Dot(cand) > 1e-12) return cand.Normalized();
            }
            // Otherwise up is the loop normal with its tangent component removed, or the loop
            // normal itself when the tangent is parallel to it.
            Vec3 up = loopNormal - x.Tangent * loopNormal.Dot(x.Tangent);
            return up.Dot(up) > 1e-12 ? up.Normalized() : loopNormal;
        }

        static Vec3 LoopNormal(IList<FillSpan> spans)
        {
            // All samples are treated as one closed polygon around the centroid, and the summed
            // cross products point along its normal.
            var pts = spans.SelectMany(s => s.Samples.Select(x => x.Point)).ToList();
            Vec3 cen = new Vec3(pts.Average(q => q.X), pts.Average(q => q.Y), pts.Average(q => q.Z));
            Vec3 nrm = new Vec3(0, 0, 0);
            for (int i = 0; i < pts.Count; i++)
                nrm = nrm + (pts[i] - cen).Cross(pts[(i + 1) % pts.Count] - cen);
            // A zero sum, as for collinear or empty input, falls back to +Z.
            return nrm.Dot(nrm) > 0 ? nrm.Normalized() : Vec3.UnitZ;
        }

        /// <summary>
        /// The signed angle from a to b in (-pi, pi], positive when a×b points along up.
        /// </summary>
        static double TurnAbout(Vec3 a, Vec3 b, Vec3 up) => Math.Atan2(a.Cross(b).Dot(up), a.Dot(b));
    }
}
