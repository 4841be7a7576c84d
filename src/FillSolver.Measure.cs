/*
 * Checks a solved fill surface against the sampled boundary spans and adds supporting helpers:
 * loop lookup and interpolation, sign-change counting, a symmetric band matrix, a timing scope and
 * a wrapper for work run alongside the caller. Measure projects each sample onto r.Surface and
 * measures gap, angle and, for G2 spans, curvature. Each sample's result goes to one of three
 * records: the join figures on r, a corner from r.Corners, or the span's FillSpanQuality.
 * r.Surface and r.Corners must be filled before Measure runs. Each failing sample appends one
 * entry to both r.FailUv and r.FailMiss, so the two lists stay paired by index.
 */
using System.Linq;
using static AdvancedSurfaceTools.AfsSolver;

namespace AdvancedSurfaceTools;

public static partial class FillSolver
{
    /// <summary>Measures the finished surface against each span's samples: gap, angle and curvature,
    /// per span, per corner zone and per join zone, and records every sample that misses.</summary>
    private static void Measure(System.Collections.Generic.IList<FillSpan> spans, Dom dom, FillResult r, FillOptions o,
        bool[][] zoneG1, bool[][] zoneG2)
    {
        var s = r.Surface;
        // One flag per sample, shaped like the spans' sample lists and rebuilt on every call.
        r.ZoneFreeEnd = spans.Select(x => new bool[x.Samples.Count]).ToArray();
        r.ZoneJoin = spans.Select(x => new bool[x.Samples.Count]).ToArray();
        // Joins are only sought on a square domain that is not a ring and when JoinZones is set;
        // otherwise the empty list makes NearJoin false for every sample.
        var joins = JoinZones && dom.Square && !dom.Ring ? SeamJoins(spans, o, dom.Scale) : new System.Collections.Generic.List<int>();
        // For example, with a share of 0.05 and a loop length of 4 the zone is 0.2, unless
        // JoinZoneMinM is larger.
        var joinZone = System.Math.Max(JoinZoneMinM, JoinZoneShare * dom.LoopLength);
        // True within joinZone of the span's start when the span itself is listed as a join, or
        // within joinZone of its end when the next span is; Arc is distance from the span start
        // and Length is the span's length.
        bool NearJoin(int si, int at) =>
            joins.Contains(si) && dom.Arc[si][at] < joinZone
            || joins.Contains(Next(spans, si)) && dom.Length[si] - dom.Arc[si][at] < joinZone;
        r.JoinCount = joins.Count;
        r.JoinZoneM = joins.Count > 0 ? joinZone : 0;
        // Lower bound for the curvature denominator, so a prescribed curvature near zero cannot
        // inflate the percentage; with Scale 2 it is 0.005.
        var floor = 1.0 / (100 * dom.Scale);
        for (int si = 0; si < spans.Count; si++)
        {
            var sp = spans[si];
            var c = sp.Applied;
            var qs = new FillSpanQuality { Name = sp.Name, Continuity = c, Mirror = sp.HasReference && sp.Reference == FillReference.Mirror,
                Guide = sp.Reference == FillReference.Guide, Points = sp.Samples.Count };
            // Free spans get only name, flags and point count; none of their samples is measured
            // or can fail.
            if (c == FillContinuity.Free)
            { r.Quality.Add(qs); continue; }
            double gsum = 0;
            for (int k = 0; k < sp.Samples.Count; k++)
            {
                var smp = sp.Samples[k];
                var (ju, jv) = (dom.Uv[si][k].X, dom.Uv[si][k].Y);
                // The sample's stored domain uv is the starting guess, and ju, jv are updated
                // through the ref parameters.
                s.ProjectFrom(smp.Point, ref ju, ref jv);
                double gap = (s.Point(ju, jv) - smp.Point).Length;
                // The sum includes join and corner-zone samples, so GapMeanM averages over every
                // sample of the span.
                gsum += gap;
                if (NearJoin(si, k))
                {
                    // Near a join the gap and angle go to the join's own record, not the span's
                    r.ZoneJoin[si][k] = true;
                    r.JoinGapM = System.Math.Max(r.JoinGapM, gap);
                    if (c != FillContinuity.Free)
                        r.JoinAngleDeg = System.Math.Max(r.JoinAngleDeg,
                            System.Math.Acos(System.Math.Min(1, System.Math.Abs(s.Normal(ju, jv).Dot(smp.Tangent.Cross(smp.Inward).Normalized())))) * 180 / System.Math.PI);
                    continue;
                }
                if (c != FillContinuity.Free && zoneG1[si][k])
                {
                    // Inside the G1 zone of a corner with a curvature jump the sample is measured
                    // against the corner, not the span.
                    var cx = CornerOf(r.Corners, spans, si, k, sp.Samples.Count, true, false);
                    // Without a corner or without a curvature jump, the sample falls through to
                    // the normal measurement below.
                    if (cx != null && cx.CurvatureJump)
                    {
                        double ta = System.Math.Acos(System.Math.Min(1,
                            System.Math.Abs(s.Normal(ju, jv).Dot(smp.Tangent.Cross(smp.Inward).Normalized())))) * 180 / System.Math.PI;
                        cx.ZoneGapM = System.Math.Max(cx.ZoneGapM, gap);
                        cx.ZoneAngleDeg = System.Math.Max(cx.ZoneAngleDeg, ta);
                        // Example: N 0.02, CurvatureAlongShare·|L| 0.05 and floor 0.005 give a
                        // divisor of 0.05; a measured 0.03 then reads 100·0.01/0.05 = 20%.
                        if (c == FillContinuity.G2)
                            cx.ZoneCurvaturePct = System.Math.Max(cx.ZoneCurvaturePct,
                                100 * System.Math.Abs(NormalCurvature(r, ju, jv, smp.Inward, smp.Tangent.Cross(smp.Inward).Normalized()) - smp.N)
                                / System.Math.Max(System.Math.Max(System.Math.Abs(smp.N), CurvatureAlongShare * System.Math.Abs(smp.L)), floor));
                        // Past the refine bounds the sample still counts as a miss.
                        if (ta > JoinRefineDeg || gap > JoinRefineGapM) { r.FailUv.Add(dom.Uv[si][k]); r.FailMiss.Add(1); }
                        continue;
                    }
                }
                // GapMaxM and WorstAt exclude the join and jump-corner samples skipped above.
                if (gap > qs.GapMaxM) { qs.GapMaxM = gap; qs.WorstAt = smp.Point; }
                var miss = gap > (qs.Guide ? o.GuideGapTargetM : o.GapTargetM);
                var le = smp.Tangent.Cross(smp.Inward);
                var lat = le.Normalized();
                double ang = System.Math.Acos(System.Math.Min(1,
                    System.Math.Abs(s.Normal(ju, jv).Dot(lat)))) * 180 / System.Math.PI;
                var du = DirUv(spans, dom, si, k);
                var probe = s.Point(ju + 1e-4 * du.X, jv + 1e-4 * du.Y) - s.Point(ju, jv);
                // A small uv step along DirUv that does not move the surface toward the inward
                // side marks a fold.
                if (probe.Dot(smp.Inward) <= 0) qs.FoldedBack++;
                double curv = 0;
                if (c == FillContinuity.G2)
                { // Relative mismatch of the normal curvature against the prescribed one.
                    double km = NormalCurvature(r, ju, jv, smp.Inward, lat);
                    double kg = smp.N;
                    curv = 100 * System.Math.Abs(km - kg)
                        / System.Math.Max(System.Math.Max(System.Math.Abs(kg), CurvatureAlongShare * System.Math.Abs(smp.L)), floor);
                }
                // Null when the sample lies in neither zone, or no corner is listed for the span.
                var cn = CornerOf(r.Corners, spans, si, k, sp.Samples.Count, zoneG1[si][k], zoneG2[si][k]);
                // Mirror takes precedence over guide; otherwise the general angle target applies.
                var angTo = qs.Mirror ? o.MirrorTargetDeg : qs.Guide ? o.GuideTargetDeg : o.AngleTargetDeg;
                if (cn != null)
                {
                    // Inside a corner's zone the angle is recorded on the corner where G1 is not held,
                    // and the curvature always goes to the corner.
                    if (cn.FreeEnd) r.ZoneFreeEnd[si][k] = true;
                    // In a G1 zone or at a free end the angle is the corner's and cannot make the
                    // sample miss; in a G2-only zone it stays with the span.
                    if (zoneG1[si][k] || cn.FreeEnd)
                    {
                        cn.ZoneAngleDeg = System.Math.Max(cn.ZoneAngleDeg, ang);
                    }
                    else
                    {
                        qs.AngleMaxDeg = System.Math.Max(qs.AngleMaxDeg, ang);
                        miss |= ang > angTo;
                    }
                    // A positive CurvatureScale replaces the span's divisor; curvature inside a
                    // zone is recorded but never fails the sample.
                    if (c == FillContinuity.G2)
                        cn.ZoneCurvaturePct = System.Math.Max(cn.ZoneCurvaturePct,
                            cn.CurvatureScale > 0
                                ? 100 * System.Math.Abs(NormalCurvature(r, ju, jv, smp.Inward, lat) - smp.N) / System.Math.Max(System.Math.Abs(smp.N), cn.CurvatureScale)
                                : curv);
                    // Weight is the larger of the gap ratio and the angle ratio, the angle ratio
                    // being 0 when the corner owns the angle; gap 0.002 against target 0.001 gives
                    // 2. The 1e-12 guards a zero target.
                    if (miss) { r.FailUv.Add(dom.Uv[si][k]); r.FailMiss.Add(System.Math.Max(gap / System.Math.Max(1e-12, qs.Guide ? o.GuideGapTargetM : o.GapTargetM),
                        zoneG1[si][k] || cn.FreeEnd ? 0 : ang / angTo)); }
                }
                else
                {
                    qs.AngleMaxDeg = System.Math.Max(qs.AngleMaxDeg, ang);
                    qs.CurvatureMaxPct = System.Math.Max(qs.CurvatureMaxPct, curv);
                    // Outside zones any of gap, angle, curvature or fold fails the sample; a fold
                    // weighs 10, otherwise the largest ratio wins, e.g. ratios 0.5, 1.2 and 0.8
                    // give 1.2.
                    if (miss || ang > angTo || curv > o.CurvatureTargetPct
                        || probe.Dot(smp.Inward) <= 0)
                    { r.FailUv.Add(dom.Uv[si][k]); r.FailMiss.Add(System.Math.Max(System.Math.Max(gap / System.Math.Max(1e-12, qs.Guide ? o.GuideGapTargetM : o.GapTargetM), ang / angTo), System.Math.Max(curv / o.CurvatureTargetPct, probe.Dot(smp.Inward) <= 0 ? 10 : 0))); }
                }
            }
            // The count guard returns 0 for a span with no samples.
            qs.GapMeanM = sp.Samples.Count > 0 ? gsum / sp.Samples.Count : 0;
            r.Quality.Add(qs);
        }
    }
    /// <summary>The corner whose zone holds this sample, or null when the sample lies in no zone.</summary>
    private static FillCorner CornerOf(System.Collections.Generic.List<FillCorner> corners, System.Collections.Generic.IList<FillSpan> spans,
        int si, int k, int count, bool inG1, bool inG2)
    {
        if (!inG1 && !inG2) return null;
        // The second half of a span belongs to the corner at its end, the first half to the one at its start.
        bool second = k >= count / 2;
        int cornerSpan = second ? si : Prev(spans, si);
        return corners.FirstOrDefault(c => c.Span == cornerSpan);
    }

    /// <summary>Growth factor for a shortfall ratio: 1 up to a ratio of 1, else 1.5 times it, held between 1.5 and 4.</summary>
    internal static double GrowthFactor(double x) =>
        x <= 1 ? 1 : System.Math.Min(4, System.Math.Max(1.5, 1.5 * x));

    /// <summary>The mean of the points in the list.</summary>
    internal static Vec3 Centroid(System.Collections.Generic.List<(int, int, Vec3, double)> w) =>
        new Vec3(w.Average(x => x.Item3.X), w.Average(x => x.Item3.Y), w.Average(x => x.Item3.Z));

    /// <summary>The point whose loop parameter lies nearest to q, measured around the closed loop.</summary>
    internal static Vec2 NearestOnLoop(System.Collections.Generic.List<Vec2> points, double[] ts, double q)
    {
        // Wraps q into [0, 1), so 1.3 and -0.7 both become 0.3.
        q -= System.Math.Floor(q);
        int best = 0;
        double bestDist = double.MaxValue;
        for (int i = 0; i < ts.Length; i++)
        {
            double d = System.Math.Abs(ts[i] - q);
            // Distance is taken the short way around the loop: ts 0.95 and q 0.02 differ by 0.93,
            // giving 0.07. Ties keep the earlier index.
            d = System.Math.Min(d, 1 - d);
            if (d < bestDist)
            {
                bestDist = d;
                best = i;
            }
        }
        return points[best];
    }

    /// <summary>Linear interpolation of both vectors at parameter u in a table sorted by parameter around a closed loop.</summary>
    internal static (Vec3, Vec3) InterpolateLoop((double, Vec3, Vec3)[] table, double u)
    {
        // Index of the first entry past u; -1 when u lies beyond the last entry.
        int at = System.Array.FindIndex(table, x => x.Item1 > u);
        var first = table[0];
        var last = table[table.Length - 1];
        // Past the last entry the upper end wraps to the first entry, shifted up by one loop.
        var (t1, p1, n1) = at >= 0 ? table[at] : (first.Item1 + 1, first.Item2, first.Item3);
        // Before the first entry the lower end wraps to the last, shifted down by one. With
        // parameters 0.1, 0.5 and 0.9: u = 0.95 gives w = 0.05/0.2 = 0.25 between 0.9 and 1.1, and
        // u = 0.05 gives w = 0.15/0.2 = 0.75 between -0.1 and 0.1.
        var (t0, p0, n0) = at > 0 ? table[at - 1] : (last.Item1 - (at >= 0 ? 1 : 0), last.Item2, last.Item3);
        // Equal parameters give weight 0 instead of dividing by zero. The second vector is
        // interpolated without renormalising.
        double w = t1 > t0 ? (u - t0) / (t1 - t0) : 0;
        return (p0 + (p1 - p0) * w, n0 + (n1 - n0) * w);
    }

    /// <summary>A point on a grid line: row along the fixed direction in steps of 1/40, t along the other.</summary>
    private static Vec2 GridUv(double t, int dir, int row) =>
        dir != 0 ? new Vec2(t, row / 40.0) : new Vec2(row / 40.0, t);

    /// <summary>Counts the sign changes in the list, ignoring values within 1% of its largest magnitude, then clears it.</summary>
    internal static int CountSignChanges(System.Collections.Generic.List<double> list)
    {
        int changes = 0;
        if (list.Count > 2)
        {
            // Values within 1% of the largest magnitude count as zero and leave the last sign
            // unchanged. For [1, 0.005, -2, 3] the tolerance is 0.03 and the signs +, 0, -, + give
            // 2 changes.
            double tol = 0.01 * list.Max(x => System.Math.Abs(x));
            int lastSign = 0;
            foreach (var v in list)
            {
                int sign = v > tol ? 1 : v < -tol ? -1 : 0;
                if (sign != 0 && lastSign != 0 && sign != lastSign) changes++;
                if (sign != 0) lastSign = sign;
            }
        }
        // The list is cleared even when it is too short to count.
        list.Clear();
        return changes;
    }

    /// <summary>
    /// Shared measuring frame for one fill: points are projected onto E1 and E2 about Centre into
    /// unit uv. It also holds each sample's uv and arc position per span, span lengths and the loop
    /// length.
    /// </summary>
    private sealed class Dom
    {
        public Vec3 Centre;
        public Vec3 E1;
        public Vec3 E2;
        public double Scale;
        public string Kind;
        public Vec2[][] Uv;
        public bool[,] NearFree;
        public double[][] Arc;
        public double[] Length;
        public double LoopLength;
        public bool Planar;
        public bool Square;
        public bool Ring;
        public Vec2 Mid;
        public bool Flat;
        public bool Developed;
        public bool ShapeGiven;
        public double ExtU;
        public double ExtV;

        /// <summary>
        /// A point whose projection equals Mid maps to (0.5, 0.5), and a distance of ExtU along E1
        /// maps to one unit of u.
        /// </summary>
        public Vec2 ToUv(Vec3 p) =>
            new Vec2(0.5 + ((p - Centre).Dot(E1) - Mid.X) / ExtU, 0.5 + ((p - Centre).Dot(E2) - Mid.Y) / ExtV);

        /// <summary>
        /// Extent relative to Scale, or 1 when the extent is not positive.
        /// </summary>
        public double Alpha => ExtU > 0 ? ExtU / Scale : 1;
        public double Beta => ExtV > 0 ? ExtV / Scale : 1;

        public double WorstCos = 1;
    }

    private sealed class Timed : System.IDisposable
    {
        private readonly string _key;
        /// <summary>
        /// Timing starts at construction, so a using block measures its own body.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _sw = System.Diagnostics.Stopwatch.StartNew();

        public Timed(string key)
        {
            _key = key;
        }

        public void Dispose()
        {
            // With no profile nothing is recorded. The lock lets disposals on several threads add
            // to the same dictionary.
            var profile = Profile;
            if (profile == null) return;
            lock (profile)
            {
                // A missing key leaves d at (0, 0), so the first record starts from zero.
                profile.TryGetValue(_key, out var d);
                profile[_key] = (d.Item1 + _sw.Elapsed.TotalSeconds, d.Item2 + 1);
            }
        }
    }

    /// <summary>A symmetric banded matrix, lower band stored row by row.</summary>
    private sealed class Band
    {
        public readonly int N;
        public readonly int B;
        public readonly double[] A;

        public Band(int n, int b)
        {
            N = n;
            // The band cannot be wider than n-1.
            B = System.Math.Min(b, n - 1);
            // Row r starts at r·(B+1), with the diagonal at offset 0 and entry (r, c) at offset
            // r-c; for B = 2, entry (5, 3) sits at 17. The long index keeps large sizes from
            // overflowing int.
            A = new double[(long)n * (B + 1)];
        }

        private Band(int n, int b, double[] a)
        {
            N = n;
            B = b;
            A = a;
        }

        public Band Clone() => new Band(N, B, (double[])A.Clone());

        public void Add(int r, int c, double v)
        {
            // Upper-triangle entries are dropped, so each symmetric pair must be added once, in
            // the lower triangle.
            if (r < c) return;
            if (r - c > B) throw new System.InvalidOperationException("Outside the band.");
            A[(long)r * (B + 1) + r - c] += v;
        }

        public double[] Mul(double[] x)
        {
            var y = new double[N];
            for (int i = 0; i < N; i++)
            {
                long row = (long)i * (B + 1);
                int from = System.Math.Max(0, i - B);
                y[i] += A[row] * x[i];
                // Each stored off-diagonal acts on both y[i] and y[j], giving the full symmetric
                // product; zeros are skipped.
                for (int j = from; j < i; j++)
                {
                    double a = A[row + i - j];
                    if (a != 0)
                    {
                        y[i] += a * x[j];
                        y[j] += a * x[i];
                    }
                }
            }
            return y;
        }
    }

    /// <summary>Work run beside the caller when side-by-side solving is on, else run on demand.</summary>
    private sealed class Aside<T>
    {
        private readonly FillProgress _own;
        private readonly System.Threading.Tasks.Task<T> _task;
        private readonly System.Func<T> _work;
        private T _value;
        private bool _done;

        public Aside(System.Func<T> work)
        {
            _work = work;
            if (!SideBySide) return;
            // The task gets its own progress node under the caller's, so Abandon can cancel it
            // alone.
            _own = new FillProgress { Parent = Progress, Owner = -1 };
            var own = _own;
            _task = System.Threading.Tasks.Task.Run(() =>
            {
                Progress = own;
                return work();
            });
        }

        public T Result()
        {
            // The result is computed once and cached for later calls.
            if (_done) return _value;
            if (_task == null)
            {
                _value = _work();
            }
            else
            {
                try
                {
                    // Waits in 100 ms steps, calling Step in between so the caller's progress
                    // keeps advancing.
                    while (!_task.Wait(100))
                        Step("solving");
                }
                catch (System.AggregateException e) when (e.InnerException != null)
                {
                    // Rethrows the task's own exception with its original stack instead of the
                    // AggregateException wrapper.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                catch (System.OperationCanceledException)
                {
                    Abandon();
                    throw;
                }
                _value = _task.Result;
            }
            _done = true;
            return _value;
        }

        public void Abandon()
        {
            // Does nothing when the work ran inline or has already finished.
            if (_task == null || _done) return;
            _own.Cancelled = true;
            // Observing the exception of a faulted task keeps it from surfacing later as an
            // unobserved task exception.
            _task.ContinueWith(t => { _ = t.Exception; }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
