using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using static AdvancedSurfaceTools.AfsSolver;

namespace AdvancedSurfaceTools
{
    public static partial class FillSolver
    {
        private static double Smooth(double t)
        {
            // Clamps t to [0,1] so the smoothstep stays in [0,1] outside that range.
            t = Math.Max(0.0, Math.Min(1.0, t));
            return t * t * (3.0 - 2.0 * t);
        }

        public static FillProgress Progress { get { return _progress.Value; } set { _progress.Value = value; } }
        // Progress tick + cancel check. No-op with no context.
        public static void Step(string phase)
        {
            FillProgress p = Progress;
            if (p == null) return;
            // Only the owning thread reports, and only while not stopped; the cancel check below
            // applies on every thread.
            if (!p.Stopped && Environment.CurrentManagedThreadId == p.Owner) p.Report?.Invoke(phase);
            if (p.Stopped) throw new OperationCanceledException();
        }

        // Curvature jump across the seam between two held spans (G1/G2 against a reference): the difference of the
        // one-sided curvatures along the mean seam normal, or null when the seam cannot be measured or the jump is small.
        private static double? CurvatureJumpAt(FillSpan a, FillSpan b, int i, IList<FillSpan> spans, Dom dom, double kFloor)
        {
            bool held(FillSpan q) => q.HasReference && (q.Applied == FillContinuity.G1 || q.Applied == FillContinuity.G2);
            if (!held(a) || !held(b) || a.Samples.Count < 3 || b.Samples.Count < 3) return null;
            int j = Next(spans, i);
            FillSample sa = a.Samples[a.Samples.Count - 1], sb = b.Samples[0];
            Vec3 e = (sa.Tangent.Cross(sa.Inward)).Normalized() + (sb.Tangent.Cross(sb.Inward)).Normalized();
            Vec3 ev = e.Normalized();
            // Opposed seam normals cancel in the sum, so the seam is not measured.
            if (!(e.Length > 0.5)) return null;
            // One-sided curvature from the first sample at least a short distance from the seam on each side.
            double lA = Math.Min(1e-3, 0.2 * dom.Length[i]), lB = Math.Min(1e-3, 0.2 * dom.Length[j]);
            // Walk back from the second-to-last sample until at least lA of arc lies before the
            // seam; stops at index 0.
            int k = a.Samples.Count - 2; while (k > 0 && dom.Length[i] - dom.Arc[i][k] < lA) k--;
            // Walk forward from sample 1 until at least lB of arc lies past the seam; stops at the
            // second-to-last sample.
            int m = 1; while (m < b.Samples.Count - 1 && dom.Arc[j][m] < lB) m++;
            double nA = dom.Length[i] - dom.Arc[i][k], nB = dom.Arc[j][m];
            if (!(nA > 0) || !(nB > 0)) return null;
            // Curvature on each side is the change of tangent along the seam normal divided by arc
            // distance; kA runs from sample k to the seam, kB from the seam to sample m.
            double kA = ev.Dot(sa.Tangent - a.Samples[k].Tangent) / nA, kB = ev.Dot(b.Samples[m].Tangent - sb.Tangent) / nB;
            double jump = Math.Abs(kA - kB);
            // A jump counts only when it exceeds ten times kFloor and a quarter of the larger
            // one-sided curvature: kA 0.02, kB 0.01 gives 0.01, under 0.25*0.02=0.005? No, 0.01
            // passes.
            return jump > 10.0 * kFloor && jump > 0.25 * Math.Max(Math.Abs(kA), Math.Abs(kB)) ? jump : (double?)null;
        }
        private static void DumpRing(IList<FillSpan> spans)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            System.IO.Directory.CreateDirectory(RingDumpDir);
            // The running counter gives each dump its own file name; numbers are written
            // round-trip with invariant culture so they can be read back exactly.
            System.IO.File.WriteAllLines(System.IO.Path.Combine(RingDumpDir, $"ring-{++_ringDumps}.txt"),
                spans.SelectMany(sp => new[] { $"span {sp.Name.Replace(' ', '_')} {sp.Continuity} {sp.Samples.Count} {sp.Loop}" }.Concat(
                    sp.Samples.Select(x => string.Join(" ", new[] { x.Point.X, x.Point.Y, x.Point.Z, x.Tangent.X, x.Tangent.Y, x.Tangent.Z,
                        x.Inward.X, x.Inward.Y, x.Inward.Z, x.L, x.M, x.N }.Select(d => d.ToString("R", inv)))))));
        }

        // Seed targets over a SeedGrid x SeedGrid lattice: a cubic Hermite across v between the two ring sides
        // (tangents scaled by the chord length), faded in from the v edges and weighted by RingBlendWeight.
        private static System.Collections.Generic.List<(Vec2, Vec3, double)> RingBlend(IList<FillSpan> spans, Dom dom)
        {
            (double, Vec3, Vec3)[] start = LoopSamplesAlong(spans, dom, 0), end = LoopSamplesAlong(spans, dom, 1);
            if (start.Length < 2 || end.Length < 2) return null;
            var d = new System.Collections.Generic.List<(Vec2, Vec3, double)>();
            for (int iu = 0; iu < SeedGrid; iu++)
                for (int iv = 0; iv < SeedGrid; iv++)
                {
                    double u = (iu + 0.5) / SeedGrid, v = (iv + 0.5) / SeedGrid, edge = Math.Min(v, 1.0 - v);
                    // The weight rises smoothly over SeedFade from each v edge and is flat 1
                    // inside it; lattice points with almost no weight are dropped.
                    double w = edge / SeedFade >= 1.0 ? 1.0 : Smooth(edge / SeedFade);
                    if (w <= 1e-3) continue;
                    var (P0, T0) = CyclicPointAt(start, u); var (P1, T1) = CyclicPointAt(end, u);
                    double len = (P1 - P0).Length;
                    // With no usable tangent the chord is the Hermite tangent, which makes the
                    // curve a straight line.
                    Vec3 m0 = T0.Length > 1e-9 ? T0 * len : P1 - P0;
                    // The end tangent is negated and scaled by the chord, the same scaling as the
                    // start tangent.
                    Vec3 m1 = T1.Length > 1e-9 ? T1 * -len : P1 - P0;
                    // Cubic Hermite basis in v; at v=0 it gives P0 and at v=1 it gives P1.
                    double a0 = (2.0 * v - 3.0) * v * v + 1.0, a1 = (3.0 - 2.0 * v) * v * v,
                        b0 = ((v - 2.0) * v + 1.0) * v, b1 = (v - 1.0) * v * v;
                    d.Add((new Vec2(u, v), P0 * a0 + P1 * a1 + m0 * b0 + m1 * b1, w * RingBlendWeight));
                }
            return d;
        }

        // The sample's normal turned along dx through its second fundamental form.
        private static Vec3 Continued(FillSample s, Vec3 dx)
        {
            Vec3 np = s.Tangent.Cross(s.Inward).Normalized();
            Vec3 jx = s.Tangent * Bil(s, dx, s.Tangent) + s.Inward * Bil(s, dx, s.Inward);
            double theta = jx.Length;
            // Rotates the normal by angle theta toward -jx; at zero angle the frame normal is
            // returned unchanged.
            return theta < 1e-12 ? np : (np * Math.Cos(theta) - jx * (Math.Sin(theta) / theta)).Normalized();
        }
        private static double Bil(FillSample s, Vec3 x, Vec3 y) =>
            s.L * x.Dot(s.Tangent) * y.Dot(s.Tangent) + s.M * (x.Dot(s.Tangent) * y.Dot(s.Inward) + y.Dot(s.Tangent) * x.Dot(s.Inward)) + s.N * x.Dot(s.Inward) * y.Dot(s.Inward);
        // A quadratic form given over the frame (Item4, Item5), read in the sample's tangent/inward frame.
        private static (double, double, double) InFrame((double, double, double, Vec3, Vec3) q, FillSample s)
        {
            double f(Vec3 x, Vec3 y) =>
                q.Item1 * x.Dot(q.Item4) * y.Dot(q.Item4) + q.Item2 * (x.Dot(q.Item4) * y.Dot(q.Item5) + x.Dot(q.Item5) * y.Dot(q.Item4)) + q.Item3 * x.Dot(q.Item5) * y.Dot(q.Item5);
            return (f(s.Tangent, s.Tangent), f(s.Tangent, s.Inward), f(s.Inward, s.Inward));
        }
        // Gauss-Jordan with partial pivoting; a vanishing pivot column is skipped.
        private static double[] Solve3(double[,] A, double[] b)
        {
            var m = (double[,])A.Clone(); var x = (double[])b.Clone();
            for (int c = 0; c < 3; c++)
            {
                int p = c; for (int r = c + 1; r < 3; r++) if (Math.Abs(m[r, c]) > Math.Abs(m[p, c])) p = r;
                // Swaps the pivot row into place, and swaps the right-hand side the same way
                // below.
                for (int q = 0; q < 3; q++) { double t = m[c, q]; m[c, q] = m[p, q]; m[p, q] = t; }
                double t2 = x[c]; x[c] = x[p]; x[p] = t2;
                // A vanishing pivot column is left as it is and elimination moves on to the next
                // column.
                if (Math.Abs(m[c, c]) < 1e-300) continue;
                for (int r = 0; r < 3; r++) if (r != c)
                {
                    double f = m[r, c] / m[c, c];
                    for (int q = 0; q < 3; q++) m[r, q] -= f * m[c, q];
                    x[r] -= f * x[c];
                }
            }
            // After full elimination m is diagonal, so each unknown is the right side divided by
            // its pivot.
            return new[] { x[0] / m[0, 0], x[1] / m[1, 1], x[2] / m[2, 2] };
        }
        // Solve profiling: accumulated seconds and call counts per key while Profile is set.
        private static Timed Time(string key) => new Timed(key);
        private static void AddProfile(string key, Stopwatch sw)
        {
            var p = Profile; if (p == null) return;
            // The lock lets several solver threads add to the shared Profile dictionary; a key
            // that is missing starts from (0, 0).
            lock (p) { p.TryGetValue(key, out var a); p[key] = (a.Item1 + sw.Elapsed.TotalSeconds, a.Item2 + 1); }
        }
    }
}
