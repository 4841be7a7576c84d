/*
 * Supports a fill solve with sample layouts, per-point weights, band-matrix row operations and a
 * refinement loop. Refiner.Solve calls SolveAt repeatedly. After each solve it refines the knot
 * vectors at the failing uv points, until the result passes, a limit is hit or no knot can be
 * added. When the result still misses, HoldHarder re-solves on fixed knots with compounding
 * per-span and per-constraint weights. RepairCache memoises Refiner.Solve by outside weight, so
 * each weight costs at most one solve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static AdvancedSurfaceTools.AfsSolver;

namespace AdvancedSurfaceTools
{
    public static partial class FillSolver
    {
        /// <summary>The two offsets, either side of the seam, at the j-th halving of the grade width.</summary>
        static IEnumerable<double> SeamGradeSteps(int j)
        {
            // The offsets halve with each j: j = 0 gives ±SeamGradeWidth and j = 2 gives
            // ±SeamGradeWidth/4.
            return new[] { SeamGradeWidth / (1 << j), -SeamGradeWidth / (1 << j) };
        }

        /// <summary>Adds the triangle of three grid points, if all three are kept.</summary>
        static void AddKeptTriangle(bool[,] keep, Vec3[,] pts, List<double> tri,
                                    int a, int b, int c, int d, int e, int f)
        {
            // A triangle with any dropped corner is skipped, so trimmed cells yield only their
            // fully kept triangles.
            if (!keep[a, b] || !keep[c, d] || !keep[e, f])
                return;
            // The corners are appended flat as x, y, z triples, so tri grows by nine values per
            // kept triangle.
            foreach (Vec3 p in new[] { pts[a, b], pts[c, d], pts[e, f] })
            {
                tri.Add(p.X);
                tri.Add(p.Y);
                tri.Add(p.Z);
            }
        }

        /// <summary>A span's samples unfolded onto the flat mesh, in metres.</summary>
        static Vec2[] UnfoldedSamples(FlatMesh mesh, FillSpan sp)
        {
            // The unfolded coordinates are scaled by 0.001 to give the metres the summary states,
            // and both out values of Unfold are discarded.
            return sp.Samples.Select(x => mesh.Unfold(x.Point, out _, out _) * 0.001).ToArray();
        }

        /// <summary>
        /// The samples of one loop's spans in the order of their u: each with its point and, where the
        /// span has a reference that is applied, its inward direction scaled by the span's influence.
        /// </summary>
        static (double, Vec3, Vec3)[] LoopSamplesAlong(IList<FillSpan> spans, Dom dom, int loop)
        {
            // dom.Uv is indexed by the span's position in spans and by sample index, so it must
            // run parallel to spans. Spans on other loops contribute nothing. A sample with no
            // applied reference gets a zero vector, and OrderBy keeps the input order among equal
            // u.
            return spans.SelectMany((s, si) => s.Loop == loop
                    ? s.Samples.Select((x, k) => (dom.Uv[si][k].X, x.Point,
                        s.HasReference && s.Applied != 0 ? x.Inward * s.Influence : new Vec3(0, 0, 0)))
                    : Enumerable.Empty<(double, Vec3, Vec3)>())
                .OrderBy(x => x.Item1)
                .ToArray();
        }

        /// <summary>How well a direction lines up with the worst of the given normals.</summary>
        static double LeastAlignment(List<Vec3> normals, Vec3 n)
        {
            // Starting at 1 makes an empty list return 1. Taking the absolute value counts
            // opposite normals as aligned. With normals (0,0,1) and (1,0,0) and n = (0,0,1), the
            // dots are 1 and 0, so the result is 0.
            double least = 1;
            foreach (Vec3 d in normals)
                least = Math.Min(least, Math.Abs(d.Dot(n)));
            return least;
        }

        /// <summary>A span's samples in the plane frame through c spanned by f1 and f2.</summary>
        static Vec2[] FrameSamples(FillSpan s, Vec3 c, Vec3 f1, Vec3 f2)
        {
            // Each point is projected onto f1 and f2 relative to c, and any component along
            // neither axis is dropped.
            return s.Samples.Select(x => new Vec2((x.Point - c).Dot(f1), (x.Point - c).Dot(f2))).ToArray();
        }

        /// <summary>Whether the constraint at ci was not lifted.</summary>
        static bool NotLifted(List<(FillConstraint, List<(Vec3, Vec3, int)>)> lifts,
                              List<FillConstraint> constraints0, int ci)
        {
            // The match is by reference, so a distinct constraint object with equal contents still
            // counts as not lifted.
            return !lifts.Any(l => ReferenceEquals(l.Item1, constraints0[ci]));
        }

        /// <summary>The weights of a solve over the parameter square.</summary>
        sealed class SolveWeights
        {
            public List<Vec2> loopUv;
            /// <summary>
            /// A 64 × 64 grid of flags over the unit square, read by Outside.
            /// </summary>
            public bool[,] nearFree;
            public double freeOut;
            public double plainOut;
            public double lambda;
            /// <summary>
            /// Membrane and Bending test this delegate, not InLoop.
            /// </summary>
            public Func<double, double, bool> inside;
            public double mvc;
            public double k3;
            public bool byLength;
            public double[][] len;
            public double step;
            public double[] hold;

            public bool InLoop(double u, double v)
            {
                return Inside(loopUv, new Vec2(u, v));
            }

            /// <summary>Outside the loop: weaker near a free edge.</summary>
            public double Outside(double u, double v)
            {
                // u and v map to cells by ×64 and are clamped to 0..63: u = 0.5 gives cell 32, u =
                // 1 gives 63 and negatives give 0. A null grid means plainOut everywhere.
                if (nearFree == null || !nearFree[Math.Min(63, Math.Max(0, (int)(u * 64))),
                                                  Math.Min(63, Math.Max(0, (int)(v * 64)))])
                    return plainOut;
                return freeOut;
            }

            public double Membrane(double u, double v)
            {
                // Inside, lambda = 2 and mvc = 0.25 give 1.5. Together with Bending's
                // lambda·mvc·k3, the inside weights split lambda between membrane and bending.
                return lambda * (inside(u, v) ? 1 - mvc : Outside(u, v));
            }

            public double Bending(double u, double v)
            {
                // Outside the loop there is no bending weight, only the membrane term.
                return inside(u, v) ? lambda * mvc * k3 : 0;
            }

            public double Sample(int si, int k)
            {
                // With byLength, len = 0.02, step = 0.01 and hold[si] = 3, the weight is 2 × 3 =
                // 6. Without both options it is 1.
                return (byLength ? len[si][k] / step : 1) * (hold != null ? hold[si] : 1);
            }

            public double Reference(double u, double v)
            {
                // The weight ignores u and v and is the same everywhere.
                return lambda * ShapeReferenceSmooth;
            }
        }

        /// <summary>
        /// A symmetric band matrix stored row by row, each row holding its diagonal and the band to its
        /// left; the row operations of its factorisation panel by panel.
        /// </summary>
        sealed class BandRows
        {
            public int Width;
            public int Bandwidth;
            public double[] A;

            public long At(int r, int c)
            {
                // Each row starts at r·Width, with its diagonal first and columns further left at
                // consecutive higher addresses. For example, with Width 4, At(2,2) = 8 and At(2,0)
                // = 10. Width must exceed Bandwidth so that rows do not overlap.
                return (long)r * Width + r - c;
            }

            /// <summary>Solves row i's entries in the panel's columns [k0, k1).</summary>
            public void SolvePanelRow(int i, int k0, int k1)
            {
                // Columns left of i−Bandwidth are zero and are not stored. The sum starts at the
                // panel's first column, so the contributions of earlier panels must already have
                // been taken off by UpdateTrailingRow.
                int from = Math.Max(k0, i - Bandwidth);
                for (int j = from; j < k1; j++)
                    A[At(i, j)] = (A[At(i, j)] - Dot(A, At(i, j - 1), A, At(j, j - 1), j - from)) / A[At(j, j)];
            }

            /// <summary>Takes the panel's contribution off row i right of the panel, two columns at a time.</summary>
            public void UpdateTrailingRow(int i, int k0, int k1)
            {
                // For each column j from k1 through i, the dot of rows i and j over the panel's
                // columns [from, k1) is subtracted. Because j ≤ i, row j's band reaches at least
                // as far left as from.
                int from = Math.Max(k0, i - Bandwidth);
                int count = k1 - from;
                // Row i has no entries in this panel when its band starts at or right of k1.
                if (count <= 0)
                    return;
                long row = At(i, k1 - 1);
                int j = Math.Max(k1, i - Bandwidth);
                // Example with k0 = 0, k1 = 4, i = 6 and Bandwidth 3: from = 3 and count = 1.
                // Columns 4 and 5 go as a pair, and column 6, the diagonal, is handled singly
                // below.
                for (; j + 1 <= i; j += 2)
                {
                    Dot2(A, row, At(j, k1 - 1), At(j + 1, k1 - 1), count, out double e, out double f);
                    A[At(i, j)] -= e;
                    A[At(i, j + 1)] -= f;
                }
                if (j <= i)
                    A[At(i, j)] -= Dot(A, row, A, At(j, k1 - 1), count);
            }
        }

        /// <summary>
        /// Solves at the given knots and refines them where the samples miss; where that is not enough,
        /// holds the missing spans and constraints harder.
        /// </summary>
        sealed class Refiner
        {
            public Dom Domain;
            public IList<FillSpan> Spans;
            public FillOptions Options;
            public List<FillConstraint> Constraints;
            public Vec2[][] ConstraintUv;
            public List<(Vec2, Vec3, double)> Seed;
            public List<(Vec2, Vec3, double, double)> Field;
            public FillResult SeedFrom;
            public int StepLimit;
            public int Cap;
            public FillResult Best;

            public Vec2[] ToUv(FillConstraint c)
            {
                return c.Points.Select(Domain.ToUv).ToArray();
            }

            public FillResult Solve(Dom dm, double[] ku0, double[] kv0, double outsideAtLeast = 0)
            {
                FillResult result = null;
                FillResult leastMiss = null;
                double lowest = double.MaxValue;
                double[] ku = ku0;
                double[] kv = kv0;
                int step = 0;
                while (true)
                {
                    FillResult r;
                    using (Time("SolveAt total"))
                        r = SolveAt(Spans, Options, dm, ku, kv, Constraints, ConstraintUv, Seed, outsideAtLeast, Field, null, null);
                    r.Seeded = Seed != null && Seed.Count > 0 && Options.SeedAt != null;
                    // A seeded result reports the refinements of the result it was seeded from,
                    // and otherwise reports this loop's step count.
                    r.Refinements = SeedFrom?.Refinements ?? step;
                    r.Layout = dm;
                    result = r;
                    RepairTrace?.Invoke(string.Format("step {0} ({1}, {2} × {3}), {4:0.##} × its targets: {5}",
                        step, dm.Square ? "four-sided" : "trimmed", r.NU, r.NV, Miss(r, Options), r.Report(Options)));

                    bool followed = Field == null || r.FieldFollowed;
                    // The loop stops with no refinement when the solve was seeded, when it passed
                    // and followed any field, or when a fixed resolution was asked for.
                    if (SeedFrom != null || r.Passed && followed || Options.Resolution > 0)
                        break;
                    // The step cap is ShapeRefinements when a given shape is refined by share, and
                    // MaxRefinements otherwise. StepLimit also caps it.
                    if (step >= (dm.ShapeGiven && ShapeRefineShare > 0 ? ShapeRefinements : MaxRefinements) || step >= StepLimit)
                        break;
                    if (dm.Square && r.Quality.Any(q => q.GapMaxM > 0.0001))
                        break;
                    lowest = Math.Min(lowest, Worst(r));
                    // lowest already includes this step. From step 2 on, a four-sided result ten
                    // times worse than the best seen stops the loop.
                    if (dm.Square && step >= 2 && Worst(r) > 10 * lowest)
                        break;

                    // Refining by miss needs a miss value for every failing point.
                    bool byMiss = dm.ShapeGiven && ShapeRefineShare > 0 && r.FailMiss.Count == r.FailUv.Count;
                    // Ring domains refine u periodically and never by miss.
                    double[] nu = dm.Ring ? RefinePeriodic(ku, r.FailUv.Select(p => p.X), Cap)
                        : byMiss ? RefineWorst(ku, r.FailUv.Select(p => p.X).ToList(), r.FailMiss, Cap)
                        : Refine(ku, r.FailUv.Select(p => p.X), Cap);
                    double[] nv = byMiss ? RefineWorst(kv, r.FailUv.Select(p => p.Y).ToList(), r.FailMiss, Cap)
                        : Refine(kv, r.FailUv.Select(p => p.Y), Cap);
                    // The loop stops once neither knot vector gained a knot.
                    if (nu.Length == ku.Length && nv.Length == kv.Length)
                        break;
                    // Only results from which refinement went on are recorded, so the final result
                    // is never a candidate here.
                    if (HoldPasses > 0 && (leastMiss == null || MissAll(r, Options) < MissAll(leastMiss, Options)))
                        leastMiss = r;
                    ku = nu;
                    kv = nv;
                    step++;
                }

                // Holding applies only to a failing result in a full, automatic-resolution solve.
                if (HoldPasses > 0 && !result.Passed && !Options.Quick && Options.Resolution <= 0)
                {
                    if (leastMiss != null && MissAll(leastMiss, Options) < MissAll(result, Options))
                    {
                        // The earlier, closer result is kept only if holding it makes it pass and
                        // follow any field. Otherwise the final result is held below.
                        FillResult held = HoldHarder(leastMiss, dm, outsideAtLeast);
                        if (held.Passed && (Field == null || held.FieldFollowed))
                            result = held;
                    }
                    if (!result.Passed)
                        result = HoldHarder(result, dm, outsideAtLeast);
                }

                using (Time("ripples"))
                    result.Ripples = Ripples(result);
                return result;
            }

            FillResult HoldHarder(FillResult start, Dom dm, double outsideAtLeast)
            {
                // Holds are indexed by span, so a result without one quality entry per span, or
                // with any folded-back span, is returned unchanged.
                if (start.Quality.Count != Spans.Count || start.Quality.Any(q => q.FoldedBack > 0))
                    return start;

                FillResult best = start;
                double miss = MissAll(start, Options);
                double[] spanHold = Spans.Select(x => 1.0).ToArray();
                double[] constraintHold = Constraints.Select(x => 1.0).ToArray();
                FillResult last = start;
                // Passes run only while the miss ratio lies above 1 but within HoldWithin.
                for (int pass = 0; pass < HoldPasses && !best.Passed && miss > 1 && miss <= HoldWithin; pass++)
                {
                    for (int k = 0; k < Spans.Count; k++)
                        spanHold[k] *= MissBoost(Miss(last.Quality[k], Options));
                    for (int l = 0; l < constraintHold.Length && l < last.ConstraintQuality.Count; l++)
                        constraintHold[l] *= MissBoost(last.ConstraintQuality[l].GapMaxM
                            / Math.Max(1e-12, FillConstraintQuality.Target(Options, last.ConstraintQuality[l].Shaped)));

                    FillResult r;
                    using (Time("SolveAt total"))
                        r = SolveAt(Spans, Options, dm, start.KnotsU, start.KnotsV, Constraints, ConstraintUv, Seed,
                                    outsideAtLeast, Field, spanHold, constraintHold);
                    r.Seeded = start.Seeded;
                    r.Refinements = start.Refinements;
                    r.Layout = dm;
                    double rMiss = MissAll(r, Options);
                    // A best result that does not follow the field may be replaced by one that
                    // also does not.
                    bool followed = Field == null || r.FieldFollowed || !best.FieldFollowed;
                    RepairTrace?.Invoke(string.Format("held harder, pass {0} ({1} × {2}): {3:0.##} → {4:0.##} × its targets: {5}",
                        pass + 1, r.NU, r.NV, miss, rMiss, r.Report(Options)));
                    last = r;
                    if (rMiss < miss && followed && r.Quality.All(q => q.FoldedBack == 0))
                    {
                        best = r;
                        miss = rMiss;
                        continue;
                    }
                    // A worse pass still lets holding go on unless it reaches 1.5 times the best
                    // miss: with a best of 2.0, 3.2 continues and 3.0 stops.
                    if (rMiss >= 1.5 * miss)
                        break;
                }
                return best;
            }

            public FillResult Repair(double w)
            {
                // Best must be set, since its knots are reused with w as the outside weight.
                return Solve(Domain, Best.KnotsU, Best.KnotsV, w);
            }
        }

        /// <summary>Repairs at a given outside weight, each weight solved once.</summary>
        sealed class RepairCache
        {
            public Dictionary<double, FillResult> Held;
            public Refiner Refiner;

            public FillResult Get(double w)
            {
                // The lookup uses exact double keys, and Held must not be null.
                if (Held.TryGetValue(w, out FillResult done))
                    return done;
                FillResult r = Refiner.Solve(Refiner.Domain, Refiner.Best.KnotsU, Refiner.Best.KnotsV, w);
                RepairTrace?.Invoke(string.Format("repair {0}: turned {1}, {2} — {3}",
                    w, TurnedOutside(r, Refiner.Spans), r.Passed ? "passes" : "misses", r.Report(Refiner.Options)));
                return Held[w] = r;
            }

            public bool TurnsOutside(double w)
            {
                // Each weight is solved at most once, and it counts as turning outside when any
                // span turned.
                return TurnedOutside(Get(w), Refiner.Spans) > 0;
            }
        }
    }
}
