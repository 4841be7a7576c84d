/*
 * The fill solver's own tuning values, those the surface solver (AfsSolver) has no counterpart
 * for; the shared ones are AfsSolver's, which the solver's pieces read through using static.
 * Also the solve entry (Solve: shape first, then the seeded or the plain core), CapLike, the
 * blocked band factor, the field half of the reach lifter ReachLifter and the progress of the calling
 * flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static AdvancedSurfaceTools.AfsSolver;

namespace AdvancedSurfaceTools
{
    public static partial class FillSolver
    {
        /// <summary>A layout carried over from an earlier result is built again instead of reused.</summary>
        public static bool RetryOwnLayout = false;
        /// <summary>The cap on control points a side when a constraint is shaped.</summary>
        public static int ShapedMaxControl = 64;
        /// <summary>The developed layout is tried after the plane layout missed, and forced first.</summary>
        public static bool DevelopedAfterMiss = true, ForceDeveloped = false;
        /// <summary>The boundary is developed even with free or guide sides.</summary>
        public static bool DevelopedWithFreeSides = false;
        /// <summary>The other layout wins when it cuts the miss to this share.</summary>
        public static double OtherLayoutWins = 0.8;
        /// <summary>Every hold between the lightest and the strongest is tried before giving up.</summary>
        public static bool RepairAll = false;
        /// <summary>Shape first for every boundary, not only all-tangent ones and caps.</summary>
        public static bool ShapeWide = false;
        /// <summary>Where the sharp falloff's cap meets its tail, as a share of the reach.</summary>
        public static double SharpCrest = 0.3;
        /// <summary>A shaped constraint's gap target at least, in metres.</summary>
        public static double ShapedGapTargetM = 1e-5;
        /// <summary>The reach field: grid over the patch, steps per reach, skirt in reaches, the
        /// inner share of a reach left to the constraint, the clearance around exact points as a
        /// share of the largest reach, and the tolerances on the lift (inside and outside the
        /// lifted band, as shares of the largest lift, at least FieldTolMinM).</summary>
        public static int ReachGrid = 24, ReachSteps = 8;
        public static double ReachSkirt = 1.25, ReachInner = 0.1, ReachClear = 0.25;
        public static double FieldTolMinM = 1e-5, FieldTolInside = 0.05, FieldTolOutside = 0.2;
        public static double ReachWeight = 1.0, FieldConstraintBoost = 1.0;
        /// <summary>The share of bending in the energy (even curvature sets it to 1) and its weight.</summary>
        public static double CurvatureVariation = 0, VariationScale = 0.003;
        /// <summary>A found shape is held as a reference surface, pulled to by this share, smoothed by this.</summary>
        public static bool ShapeReference = false;
        public static double ShapeReferencePull = 0.5, ShapeReferenceSmooth = 1.0;

        private static readonly AsyncLocal<FillProgress> _progress = new AsyncLocal<FillProgress>();
        private static int _ringDumps;

        /// <summary>
        /// Shape first where the options or the settings ask for it and the plain conditions hold
        /// (a passing result is final, a missing one is weighed against the usual path); else the
        /// plain core, seeded from the smooth fill when the options carry a seed.
        /// </summary>
        public static FillResult Solve(IList<FillSpan> spans, FillOptions o, IList<FillConstraint> constraints = null)
        {
            if (!string.IsNullOrEmpty(RingDumpDir) && spans.Any(s => s.Loop == 1)) DumpRing(spans);
            if (o.ShapeFirst && o.Fullness == 0 && o.SeedAt == null && !o.Quick && !o.PlaneOnly && o.Resolution <= 0
                && (constraints == null || constraints.Count == 0))
            {
                var found = SolveShapeFirst(spans, o);
                if (found != null)
                {
                    if (found.Passed) return found;
                    var usual = SolveCore(spans, o, constraints, null);
                    return !usual.Passed && MissAll(found, o) < MissAll(usual, o) ? found : usual;
                }
            }
            if (o.SeedAt == null) return SolveCore(spans, o, constraints, null);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var smooth = SolveCore(spans, o.Without(), constraints, null);
            var seeded = SolveCore(spans, o, constraints, smooth);
            if (!SeedFallback || (seeded.Seeded && (seeded.Passed || (!smooth.Passed && Worst(seeded) <= Worst(smooth)))))
            {
                seeded.Seconds = sw.Elapsed.TotalSeconds;
                return seeded;
            }
            smooth.Warnings.Insert(0, seeded.Seeded
                ? "Following the surrounding surface missed the targets (it does not continue the edges' faces): the smoothest fill is used."
                : "No surrounding surface was found inside the hole: the smoothest fill is used.");
            smooth.Seconds = sw.Elapsed.TotalSeconds;
            return smooth;
        }

        /// <summary>
        /// A single-loop opening whose edges carry faces leaving it steeply against the loop's
        /// plane: at least 80 % of the boundary length on G1 or G2 faces, their mean steepness
        /// above CapSteepness.
        /// </summary>
        public static bool CapLike(IList<FillSpan> spans)
        {
            if (spans == null || spans.Count == 0 ||
                spans.Any(s => s.Loop != 0 || s.Applied == FillContinuity.Free || s.Reference == FillReference.Guide)) return false;
            var pts = spans.SelectMany(s => s.Samples.Select(x => x.Point)).ToList();
            if (pts.Count < 3) return false;
            double nx = 0, ny = 0, nz = 0;
            for (var i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                nx += (a.Y - b.Y) * (a.Z + b.Z);
                ny += (a.Z - b.Z) * (a.X + b.X);
                nz += (a.X - b.X) * (a.Y + b.Y);
            }
            var n = new Vec3(nx, ny, nz);
            if (!(n.Length > 0)) return false;
            n = n.Normalized();
            double total = 0, axial = 0, steep = 0;
            foreach (var span in spans)
            {
                bool withFaces = span.HasReference && (span.Applied == FillContinuity.G1 || span.Applied == FillContinuity.G2);
                for (var i = 1; i < span.Samples.Count; i++)
                {
                    double len = (span.Samples[i].Point - span.Samples[i - 1].Point).Length;
                    total += len;
                    if (!withFaces) continue;
                    axial += len;
                    steep += len * Math.Abs(span.Samples[i].Inward.Normalized().Dot(n));
                }
            }
            return total > 0 && axial >= 0.8 * total && steep / axial > CapSteepness;
        }

        /// <summary>
        /// Blocked right-looking band Cholesky: each block of FactorBlock columns is factored on
        /// its own, its panel rows below are solved, then its contribution is taken off every
        /// later entry it reaches.
        /// </summary>
        static double[] FactorBlocked(Band H)
        {
            int n = H.N, B = H.B, w = B + 1;
            int bk = Math.Max(1, FactorBlock);
            var A = (double[])H.A.Clone();
            for (int k0 = 0; k0 < n; k0 += bk)
            {
                int k1 = Math.Min(n, k0 + bk);
                for (int kk = k0; kk < k1; kk++)
                {
                    int dC = kk - Math.Max(k0, kk - B);
                    long rk = (long)kk * w;
                    double s = A[rk] - Dot(A, rk + 1, A, rk + 1, dC);
                    if (s <= 0) throw new InvalidOperationException("The fill system is not positive definite.");
                    double ljj = Math.Sqrt(s);
                    A[rk] = ljj;
                    for (int i = kk + 1; i < k1 && i - kk <= B; i++)
                    {
                        long ri = (long)i * w;
                        int d = kk - Math.Max(k0, i - B);
                        A[ri + i - kk] = (A[ri + i - kk] - Dot(A, ri + i - kk + 1, A, rk + 1, Math.Max(0, d))) / ljj;
                    }
                }
                int hi = Math.Min(n - 1, k1 - 1 + B);
                if (hi < k1) continue;
                Parallel.For(k1, hi + 1, i =>
                {
                    long ri = (long)i * w;
                    int lo = Math.Max(k0, i - B);
                    for (int kk = lo; kk < k1; kk++)
                    {
                        long rk = (long)kk * w;
                        A[ri + i - kk] = (A[ri + i - kk] - Dot(A, ri + i - kk + 1, A, rk + 1, kk - lo)) / A[rk];
                    }
                });
                Parallel.For(k1, hi + 1, i =>
                {
                    long ri = (long)i * w;
                    int lo = Math.Max(k0, i - B);
                    if (lo >= k1) return;
                    for (int j = Math.Max(k1, i - B); j <= i; j++)
                        A[ri + i - j] -= Dot(A, ri + i - k1 + 1, A, (long)j * w + j - k1 + 1, k1 - lo);
                });
            }
            return A;
        }

        /// <summary>The reach lifter's state: the layout and its loop, the base fill, the lifted
        /// constraints, the model size, the exact points and their clearance, and the field it adds to.</summary>
        private sealed partial class ReachLifter
        {
            public Dom dom;
            public List<Vec2> loopUv;
            public double fade;
            public NurbsSurface baseFill;
            public List<(FillConstraint f, List<(Vec3 p, Vec3 nml, int loop)> crosses)> lifts;
            public double size;
            public List<Vec3> exact;
            public double clear;
            public List<(Vec2, Vec3, double, double)> fieldOut;
            public double tolIn, tolOut;
        }

        /// <summary>FlatterPlane's cone of the referenced sides' normals about the centre c, and the
        /// plane axes a trial projects the boundary with.</summary>
        private sealed class BoundaryCone
        {
            public readonly Vec3 c;
            public readonly List<Vec3> Normals = new List<Vec3>();
            public Vec3 e1, e2;
            public BoundaryCone(Vec3 centre) { c = centre; }
            public double CosineImbalance(Vec3 n) => LeastAlignment(Normals, n);
            public Vec2[] Project(FillSpan s) => FrameSamples(s, c, e1, e2);
        }
    }
}
