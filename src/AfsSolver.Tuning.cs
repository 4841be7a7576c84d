/*
 * Holds the solver's process-wide tuning values and a set of small helpers. WithSeamKnots builds knot
 * vectors with extra knots at seam parameters, while NearestOnCycle, CyclicPointAt and dtv look up or interpolate
 * values on a cyclic [0, 1) parameter. Band stores a symmetric banded matrix as its lower band.
 * Conditions.Start copies that band into compressed rows and, together with added weighted rows,
 * evaluates the residual g − Hx + AᵀW(b − Ax) for a guess x. Timed adds up elapsed time per key,
 * Aside runs one piece of work on its own task with its own progress, and Strips is the record
 * cached per polygon list in _strips.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace AdvancedSurfaceTools
{
    public static partial class AfsSolver
    {
        /// <summary>
        /// All settings are mutable static fields, so a single assignment changes them for every
        /// solve in the process, and nothing here guards them with a lock.
        /// </summary>
        public static double LambdaExp      = -9.0;
        public static int    Refinements    = 0;
        public static double InfluenceWeight= 1.0;
        public static double GapBoost       = 1.0;   // multiplies the gap term
        public static double CornerGapBoost = 1.0;   // further; only near the corners
        public static double CornerZoneScale= 1.0;   // multiply that zone's radius
        public static double IncompatibleZoneScale = 1.0;
        public static double IncompatibleZoneFloor = 0.1;
        public static double MissGapWeight  = 100.0;
        public static int    FixedResolution = 0;
        public static bool   LengthWeights  = true;  // point conditions by the curve segment they cover
        public static double OutsideWeight  = 0.001; // field pull on map pressing outside the surface
        public static double FreeOutsideWeight = 0.01;
        public static double CurvatureAlongShare = 0.1;
        public static double FlatFloor      = 10.0;
        public static bool   FreeEndTangency= true;
        public static int    G2Iterations   = 4;
        public static double RunAwayFactor  = 1e4;
        public static double DevelopedG2Weight = 0.1;
        public static bool   NewtonOnDeveloped = true;
        public static int    MaxControl     = 40;
        public static int    MaxRefinements = 6;
        public static int    OneFaceControl = 90;
        public static int    OneFaceRefinements = 13;
        public static double OneFaceGain    = 0.8;
        public static double OneFaceFarGapM = 1e-4;
        public static double OneFaceFarDeg  = 1.0;
        public static double OneFaceFarCurvaturePct = 50.0;
        public static double OneFaceHopeless= 5;
        public static double FullnessScale   = 75;
        public static double EvenFullnessScale = 0.1724137931034483;
        public static double FollowGiveUpMiss= 5;
        public static double FollowGiveUpGain= 0.8;
        public static double SeedWeight      = 0.02;
        public static int    SeedGrid       = 32;
        public static double SeedFade       = 0.12;
        public static bool   SeedFallback   = true;
        public static double ConstraintWeight = 10.0;
        public static double CapSteepness   = 0.7;
        public static double[] EvenSpeeds     = { 0.7, 1.0, 1.4, 2.0, 2.8, 4.0 };
        public static double SteerFromGapM    = 3.0e-6;
        public static double SteerFromDeg     = 0.15;
        public static string SteerLadder      = "-6:1000,-7:100,-8:10";
        public static int    TwoBase      = 14;
        public static int    TwoFine      = 0;
        public static int    TwoGrid      = 60;
        public static double   TwoExp     = -6.0;
        public static double TwoFade      = 0.25;
        public static double TwoWeight    = 1.0;
        public static double TwoBaseGap   = 1.0;
        public static bool   ShapeFirst   = false;
        public static bool   ShapeFirstOff = false;
        public static double ShapeWeight  = 0.05;
        public static double ShapeFade    = 0.2;
        public static int    ShapeVertices= 800;
        public static bool   RepairProbe  = true;
        public static bool   RepairLaterOn= true;
        public static double ShapeG2Weight= 0.1;
        public static bool   ShapeNewton  = true;
        public static int    NSided       = 0;
        public static double NSidedWeight = 0.0001;
        public static double NSidedFade   = 0.2;
        public static int    NSidedGrid   = 40;
        public static bool   NSidedPlate  = true;
        public static double SeamJump = 0.05;
        /// <summary>
        /// With SeamMultiplicity at zero or above, WithSeamKnots repeats each seam parameter until that many
        /// equal knots exist. A negative value switches WithSeamKnots to graded knots instead: SeamGrades
        /// pairs spread over a width set by SeamGradeWidth.
        /// </summary>
        public static int  SeamGrades    = 4;
        public static double SeamGradeWidth = 0.04;
        public static int  SeamMultiplicity  = 4;
        public static int  HoldPasses        = 3;
        public static double HoldWithin      = 3;
        public static bool Developed         = true;
        internal static double JoinZoneFactor = 2.0;
        internal static double JoinRefineDeg = 1.0;
        internal static double JoinRefineGapM = 2e-5;
        public static bool TwistJoins = true;
        internal static double TwistJoinDeg = 2.0;
        public static bool JoinJumps = true;
        public static string RingDumpDir = "";
        public static double RingBlendWeight = 1.0;
        internal static double G2BlendZone = 4.0;
        internal static bool HoldAgreeingG2 = false;
        internal static double AgreeingG2Zone = 0.25;
        public static bool SideBySide = true;
        public static double ShapeRefineShare = 0.3;
        public static int    ShapeRefinements = 10;
        public static bool   Anisotropic      = true;
        public static bool   JoinZones        = true;
        public static double JoinZoneShare    = 0.01;
        public static double JoinZoneMinM     = 0.001;
        /// <summary>
        /// Six nodes on [-1, 1], symmetric about zero, with matching weights in GW; the weights sum
        /// to 2, the length of that interval.
        /// </summary>
        internal static readonly double[] GX = { -0.932469514203152, -0.6612093864662645, -0.2386191860831969, 0.2386191860831969, 0.6612093864662645, 0.932469514203152 };
        internal static readonly double[] GW = { 0.1713244923791704, 0.3607615730481386, 0.467913934572691, 0.467913934572691, 0.3607615730481386, 0.1713244923791704 };
        public static bool   InsideStrips     = true;
        /// <summary>
        /// Keyed by list identity, not contents, and held weakly, so an entry lives only as long as
        /// its list. Because the list can change after its strips were built, Strips.Same rechecks
        /// it.
        /// </summary>
        private static readonly ConditionalWeakTable<List<Vec2>, Strips> _strips = new ConditionalWeakTable<List<Vec2>, Strips>();
        public static int    StructureFrom    = 6000;
        public static bool   BlockedFactor    = true;
        public static int    FactorBlock      = 64;
        public static bool   FourLanes        = true;
        public static int    FactorBlockLanes = 128;
        public static bool   PackedUpdate     = true;
        public static bool   AccurateSolve    = true;
        public static int    G2IterationsNew  = 8;
        public static int    G2NewMaxControl  = 2500;
        public static bool   FoldRefineAll    = true;
        public static int    AccurateFrom     = 2;
        public static int    AccurateSteps    = 12;
        public static double AccurateTo = 1e-13;
        public static int AccurateMin   = 0;
        public static int    BackBlock         = 256;
        public static double RefineTolerance   = 1e-13;
        /// <summary>
        /// AsyncLocal gives each asynchronous flow its own value: a task started with Task.Run sees
        /// the value current when it starts, and an assignment inside that task does not reach the
        /// code that started it.
        /// </summary>
        private static readonly AsyncLocal<AfsProgress> _progress = new AsyncLocal<AfsProgress>();
        /// <summary>
        /// Set once from the environment. When SWPM_AFS_TRACE equals 1, each line goes to the
        /// console after six spaces, cut to 300 characters; otherwise the delegate is null, so
        /// every call must check for null first.
        /// </summary>
        public static System.Action<string> RepairTrace =
            Environment.GetEnvironmentVariable("SWPM_AFS_TRACE") == "1"
                ? (Action<string>)(line => Console.WriteLine("      " + (line.Length > 300 ? line.Substring(0, 300) : line))) : null;
        public static bool Reflatten       = true;
        public static double SteepPlaneDeg   = 60.0;
        /// <summary>
        /// Returns 1 for x up to 1. Above that it gives 1.5 times x, capped at 4: x = 1.2 gives
        /// 1.8, x = 2 gives 3, and x = 3 gives 4 instead of 4.5.
        /// </summary>
        internal static double MissBoost(double x)
        {
            return x > 1 ? Math.Min(4, Math.Max(1.5, 1.5 * x)) : 1;
        }
        /// <summary>
        /// Evaluates b.sf at (c.u, c.v), moved by a steps of b.hu in u and b2 steps of b.hv in v;
        /// for example, a = -1 and b2 = 0 sample one step back along u.
        /// </summary>
        private static Vec3 dsy(double a, double b2, ref bqx b, ref bqy c)
        {
            return b.sf.Point(c.u + a * b.hu, c.v + b2 * b.hv);
        }
        /// <summary>
        /// Same offset sampling as dsy, for the other pair of argument types.
        /// </summary>
        private static Vec3 dsz(double a, double b, ref bqz c, ref bra d)
        {
            return c.sf.Point(d.u + a * c.hu, d.v + b * c.hv);
        }
        /// <summary>
        /// Works on a copy of k, so the caller's array is unchanged, adds knots for each seam
        /// parameter in ts, and returns the whole list sorted.
        /// </summary>
        internal static double[] WithSeamKnots(double[] k, List<double> ts)
        {
            List<double> ds = k.ToList();
            foreach (double q in ts)
            {
                // A negative SeamMultiplicity selects graded knots. Otherwise, when fewer than
                // SeamMultiplicity interior knots lie within 1e-6 of q, copies of q are added
                // until exactly equal knots reach that count; with multiplicity 4 and one 0.5
                // already present, three more are added.
                if (SeamMultiplicity < 0)
                {
                    // Offsets are 0 and ±0.97·SeamGradeWidth^((j+1)/SeamGrades). With 4 grades and
                    // width 0.04 they are about ±0.434, ±0.194, ±0.087 and ±0.039, so the knots
                    // crowd toward q.
                    foreach (var f in new[] { 0.0 }.Concat(Enumerable.Range(0, SeamGrades).SelectMany(j => new[] { -1.0 + 0.03, 1 - 0.03 }.Select(s => s * Math.Pow(SeamGradeWidth, ((1.0 + j) / SeamGrades))))))
                    {
                        double x = q + f;
                        // A candidate is kept only if it lies strictly inside (0.001, 0.999) and
                        // more than 1e-6 from every knot already listed, including ones just
                        // added, so close or repeated seams do not stack knots.
                        if (x > 0.001 && x < 0.999 && !ds.Any(y => Math.Abs(y - x) <= 0.01 * 1e-4)) ds.Add(x);
                    }
                }
                else if (ds.Count(y => Math.Abs(y - q) <= 0.01 * 1e-4 && y > 0.001 && y < 0.999) < SeamMultiplicity)
                    for (int z = ds.Count(y => y == q); z < SeamMultiplicity; z++)
                        ds.Add(q);
            }
            // Sorting puts the appended knots in place, so k does not need to be in order.
            ds.Sort();
            return ds.ToArray();
        }

        /// <summary>
        /// Component-wise mean of the Vec3 in each tuple; the other items are ignored. An empty
        /// list makes Average throw InvalidOperationException.
        /// </summary>
        internal static Vec3 MeanPoint(List<(int, int, Vec3, double)> w)
        {
            return new Vec3(w.Average(x => x.Item3.X), w.Average(x => x.Item3.Y), w.Average(x => x.Item3.Z));
        }

        /// <summary>
        /// Returns the entry of f at the index of the value in t nearest to q, reading f and t as
        /// parallel arrays; an empty t falls back to f[0].
        /// </summary>
        internal static Vec2 NearestOnCycle(List<Vec2> f, double[] t, double q)
        {
            // Wraps q into [0, 1): 1.02 becomes 0.02 and -0.1 becomes 0.9.
            q -= Math.Floor(q);
            int k = 0;
            double e = double.MaxValue;
            for (int m = 0; m < t.Length; m++)
            {
                double at = Math.Abs(t[m] - q);
                // Distance is measured around the cycle. With t = {0.05, 0.5, 0.95} and q = 0.02
                // the gaps are 0.03, 0.48 and 0.07, so index 0 wins; on a tie the lower index is
                // kept.
                at = Math.Min(at, 1.0 - at);
                if (at < e) { e = at; k = m; }
            }
            return f[k];
        }
        // Position and first derivative at u, taking the first control point above u cyclically.
        internal static (Vec3, Vec3) CyclicPointAt(
            (double u, Vec3 p, Vec3 d)[] cps, double u)
        {
            // cps must not be empty, since cps[0] is read, and bracketing assumes the entries
            // ascend in u. k is -1 when no control parameter lies above u.
            int k = Array.FindIndex(cps, x => x.u > u);
            (double u, Vec3 p, Vec3 d) b = k >= 0 ? cps[k] : (cps[0].u + 1, cps[0].p, cps[0].d);
            (double u, Vec3 p, Vec3 d) a = k > 0 ? cps[k - 1]
                : (cps[cps.Length - 1].u - (k >= 0 ? 1 : 0), cps[cps.Length - 1].p, cps[cps.Length - 1].d);
            // Past the last point the pair wraps to the first point shifted by +1; before the
            // first point it wraps to the last point shifted by −1. With control u 0.2 and 0.6, u
            // = 0.9 blends 0.6 to 1.2 with t = 0.5, and u = 0.1 blends −0.4 to 0.2 with t ≈ 0.83.
            double t = b.u > a.u ? (u - a.u) / (b.u - a.u) : 0;
            // Both entries are blended linearly between the two control points. When the pair
            // spans no positive length, t is 0 and a's values are returned.
            return (a.p + (b.p - a.p) * t, a.d + (b.d - a.d) * t);
        }
        /// <summary>
        /// Puts tt in the first coordinate when a.dir is nonzero and in the second otherwise; the
        /// remaining coordinate holds a.a divided by 40.
        /// </summary>
        private static Vec2 dtv(double tt, ref bqj a)
        {
            return a.dir != 0 ? new Vec2(tt, a.a / 40) : new Vec2(a.a / 40, tt);
        }
        // Counts sign changes among values beyond one percent of the largest magnitude, then clears the list.
        internal static int SignChanges(List<double> list)
        {
            int f = 0;
            // With two or fewer values nothing is counted, but the list is still cleared.
            if (list.Count > 2)
            {
                double mx = list.Max(Math.Abs), eps = 0.01 * mx;
                int prev = 0;
                foreach (double y in list)
                {
                    // Values within one percent of the peak count as zero and do not reset prev.
                    // So {10, 3, 0.05, -2, 4} gives 2 changes, + to − and − to +, and a list of
                    // all zeros gives 0.
                    int s = y > eps ? 1 : (y < -eps ? -1 : 0);
                    if (s != 0 && prev != 0 && s != prev) f++;
                    if (s != 0) prev = s;
                }
            }
            list.Clear();
            return f;
        }
        private sealed class Dom
        {
            public Vec3 Centre, E1, E2;
            public double Scale;
            public string Kind;
            public Vec2[][] Uv;
            public bool[,] NearFree;
            public double[][] Arc;
            public double[] Length;
            public double LoopLength;
            public bool Planar, Square, Ring;
            public Vec2 Mid;
            public bool Flat, Developed, ShapeGiven;
            public double ExtU, ExtV;

            public Vec2 ToUv(Vec3 p)
            {
                // Offsets along E1 and E2 are shifted by Mid and divided by the extents, so a
                // point at Mid maps to (0.5, 0.5) and one ExtU/2 further along E1 maps to u = 1.
                return new Vec2(0.5 + ((p - Centre).Dot(E1) - Mid.X) / ExtU, 0.5 + ((p - Centre).Dot(E2) - Mid.Y) / ExtV);
            }
            /// <summary>
            /// Extent relative to Scale, falling back to 1 when the extent is zero or negative;
            /// Beta does the same for ExtV.
            /// </summary>
            public double Alpha => ExtU > 0 ? ExtU / Scale : 1;
            public double Beta => ExtV > 0 ? ExtV / Scale : 1;
            public double WorstCos = 1;
        }
        /// <summary>
        /// In a using block, the stopwatch starts at construction, and Dispose adds the elapsed
        /// seconds and one count to the entry for the key in Profile.
        /// </summary>
        private sealed class Timed : IDisposable
        {
            private readonly string _key;
            private readonly Stopwatch _sw = Stopwatch.StartNew();
            public Timed(string key) => _key = key;
            public void Dispose()
            {
                var p = Profile;
                // With no Profile set, nothing is recorded.
                if (p == null) return;
                // Locking the shared table keeps concurrent disposals from losing each other's
                // read-modify-write of the same key.
                lock (p) { var (t, n) = p.TryGetValue(_key, out var v) ? v : (0.0, 0); p[_key] = (t + _sw.Elapsed.TotalSeconds, n + 1); }
            }
        }
        /// <summary>
        /// Residual returns g − Hx + Σ W(Rhs − a·x)·a over the weighted rows, which is zero where
        /// ½xᵀHx − gᵀx + ½Σ W(Rhs − a·x)² is smallest.
        /// </summary>
        private sealed class Conditions
        {
            public sealed class Row { public int[] Cols; public double[] Vals; public double Rhs, W; }
            private int _n;
            private int[] _start, _col;
            private double[] _val, _diag, _g;
            private List<Row> _rows = new List<Row>();

            /// <summary>
            /// Makes two passes over the lower band. The first counts the nonzeros left of the
            /// diagonal in each row to fill start; the second copies their columns and values, so
            /// zero band entries cost nothing later.
            /// </summary>
            public static Conditions Start(Band H, double[] g)
            {
                int n = H.N, w = H.B, stride = w + 1;
                long nnz = 0;
                var start = new int[n + 1];
                var diag = new double[n];
                for (int k = 0; k < n; k++)
                {
                    long row = (long)k * stride;
                    int lo = Math.Max(0, k - w);
                    diag[k] = H.A[row];
                    for (int j = lo; j < k; j++) if (H.A[row + k - j] != 0) nnz++;
                    start[k + 1] = (int)nnz;
                }
                var col = new int[nnz]; var val = new double[nnz];
                int q = 0;
                for (int k = 0; k < n; k++)
                {
                    long row = (long)k * stride;
                    for (int j = Math.Max(0, k - w); j < k; j++)
                    {
                        double a = H.A[row + k - j];
                        if (a != 0) { col[q] = j; val[q++] = a; }
                    }
                }
                // g is cloned, so later changes to the caller's array do not reach the residual.
                return new Conditions { _n = n, _start = start, _col = col, _val = val, _diag = diag, _g = (double[])g.Clone() };
            }

            /// <summary>
            /// The copy shares every array and the _rows list with this object, so rows added later
            /// through either object appear in both; only the extra list belongs to the copy alone.
            /// </summary>
            public Conditions With(List<Row> more) => new Conditions { _n = _n, _start = _start, _col = _col, _val = _val, _diag = _diag, _g = _g, _rows = _rows, _more = more };

            /// <summary>
            /// Adds one row per coordinate. Unknowns are interleaved, so point idx[t] has its x, y
            /// and z at columns 3·idx[t], +1 and +2; rows with w ≤ 0 are dropped.
            /// </summary>
            public void Point(int[] idx, double[] coef, Vec3 p, double w)
            {
                if (w <= 0) return;
                // Cloned once and shared by the three rows, so the caller may reuse its coef
                // array.
                var c = (double[])coef.Clone();
                for (int a = 0; a < 3; a++)
                {
                    var cols = new int[idx.Length];
                    for (int t = 0; t < idx.Length; t++) cols[t] = 3 * idx[t] + a;
                    _rows.Add(new Row { Cols = cols, Vals = c, Rhs = a == 0 ? p.X : a == 1 ? p.Y : p.Z, W = w });
                }
            }

            public void Coupled(int[] idx, double[] coef, Vec3 dir, double rhs, double w)
            {
                if (w <= 0) return;
                _rows.Add(CoupledRow(idx, coef, dir, rhs, w));
            }

            /// <summary>
            /// Extra rows set only by With; Residual pulls them after _rows.
            /// </summary>
            private List<Row> _more;

            /// <summary>
            /// One row tying all three coordinates: dir · Σ coef[k]·P(idx[k]) ≈ rhs. For example,
            /// idx {2}, coef {0.5} and dir (0, 0, 1) give columns 6, 7, 8 with values 0, 0, 0.5.
            /// </summary>
            public static Row CoupledRow(int[] idx, double[] coef, Vec3 dir, double rhs, double w)
            {
                int n = idx.Length;
                var cols = new int[3 * n]; var vals = new double[3 * n];
                for (int k = 0; k < n; k++)
                {
                    cols[3 * k] = 3 * idx[k]; cols[3 * k + 1] = 3 * idx[k] + 1; cols[3 * k + 2] = 3 * idx[k] + 2;
                    vals[3 * k] = coef[k] * dir.X; vals[3 * k + 1] = coef[k] * dir.Y; vals[3 * k + 2] = coef[k] * dir.Z;
                }
                return new Row { Cols = cols, Vals = vals, Rhs = rhs, W = w };
            }
            /// <summary>
            /// The band part comes first. Each stored lower entry a at (k, j) is used twice, a·x[j]
            /// in row k and a·x[k] in row j, since only one triangle is kept.
            /// </summary>
            public double[] Residual(double[] x)
            {
                var r = (double[])_g.Clone();
                for (int k = 0; k < _n; k++)
                {
                    double xk = x[k]; double d = _diag[k] * xk;
                    for (int t = _start[k]; t < _start[k + 1]; t++)
                    {
                        int j = _col[t]; double a = _val[t];
                        d += a * x[j]; r[j] -= a * xk;
                    }
                    r[k] -= d;
                }
                Pull(_rows, x, r);
                if (_more != null) Pull(_more, x, r);
                return r;
            }
            // Evaluated in full before any scatter.
            private static void Pull(List<Row> rows, double[] x, double[] r)
            {
                var rest = new double[rows.Count];
                // Below 2000 rows the loop runs inline; above that, rows are evaluated in
                // parallel, each writing only its own slot of rest.
                if (rows.Count < 2000)
                {
                    for (int k = 0; k < rows.Count; k++) PullOne(rows, x, rest, k);
                }
                else Parallel.For(0, rows.Count, k => PullOne(rows, x, rest, k));
                // The scatter stays serial because different rows add into the same entries of r.
                for (int k = 0; k < rows.Count; k++)
                {
                    double d = rest[k];
                    // Zero misfits, including those of rows skipped for weight, add nothing.
                    if (d == 0) continue;
                    var c = rows[k].Cols; var v = rows[k].Vals;
                    for (int t = 0; t < c.Length; t++) r[c[t]] += v[t] * d;
                }
            }

            /// <summary>
            /// Stores W·(Rhs − a·x) for row k; a row with W ≤ 0 leaves its slot at 0.
            /// </summary>
            private static void PullOne(List<Row> rows, double[] x, double[] rest, int k)
            {
                var row = rows[k];
                if (row.W <= 0) return;
                var c = row.Cols; var v = row.Vals; double xs = row.Rhs;
                for (int t = 0; t < c.Length; t++) xs -= v[t] * x[c[t]];
                rest[k] = xs * row.W;
            }

        }
        /// <summary>
        /// Keeps only the diagonal and the B entries to its left in each row. Entry (r, c) with r ≥
        /// c sits at A[r·(B+1) + r − c], so with B = 2, entry (4, 2) is at index 14.
        /// </summary>
        private sealed class Band
        {
            public readonly int N, B;
            public readonly double[] A;
            /// <summary>
            /// B is capped at n − 1, and the length is computed in long so a large n·(B+1) cannot
            /// overflow int.
            /// </summary>
            public Band(int n, int b) { N = n; B = Math.Min(b, n - 1); A = new double[(long)n * (B + 1)]; }
            private Band(int n, int b, double[] a) { N = n; B = b; A = a; }
            public Band Clone() => new Band(N, B, (double[])A.Clone());
            public void Add(int r, int c, double v)
            {
                // Upper-triangle entries are ignored rather than mirrored, so each off-diagonal
                // term is added once with r > c; an entry farther than B from the diagonal throws.
                if (r < c) return;
                if (r - c > B) throw new InvalidOperationException("Outside the band.");
                A[(long)r * (B + 1) + r - c] += v;
            }
            /// <summary>
            /// Product with the full symmetric matrix, using each stored off-diagonal entry for
            /// both (i, j) and (j, i).
            /// </summary>
            public double[] Mul(double[] x)
            {
                var y = new double[N];
                for (int i = 0; i < N; i++)
                {
                    long row = (long)i * (B + 1);
                    int j0 = Math.Max(0, i - B);
                    y[i] += A[row] * x[i];
                    for (int j = j0; j < i; j++)
                    {
                        double a = A[row + i - j];
                        if (a != 0) { y[i] += a * x[j]; y[j] += a * x[i]; }
                    }
                }
                return y;
            }
        }
        // Runs work on its own task under a child progress, or simply runs it on demand when SideBySide is off.
        private sealed class Aside<T>
        {
            private readonly AfsProgress _own;
            private readonly Task<T> _task;
            private readonly Func<T> _work;
            private T _value;
            private bool _done;

            /// <summary>
            /// SideBySide is read only here. When it is on, the task starts at once under a child
            /// progress whose Parent is the current Progress; when it is off, nothing runs until
            /// Result.
            /// </summary>
            public Aside(Func<T> work)
            {
                _work = work;
                if (!SideBySide) return;
                _own = new AfsProgress { Parent = Progress, Owner = -1 };
                var own = _own;
                _task = Task.Run(() => { Progress = own; return work(); });
            }

            // Waits for the result, reporting progress while the task runs.
            public T Result()
            {
                // Once a value is produced, every later call returns it without waiting or running
                // work again.
                if (_done) return _value;
                // With no task, work runs here on the caller's thread.
                if (_task == null) _value = _work();
                else
                {
                    // Waits in 100 ms slices, calling Step between them so the caller's progress
                    // keeps moving. A fault is rethrown as its inner exception with its original
                    // stack trace, and a cancellation first flags the child progress through
                    // Abandon.
                    try { while (!_task.Wait(100)) AfsSolver.Step("solving"); }
                    catch (AggregateException a) when (a.InnerException != null) { ExceptionDispatchInfo.Capture(a.InnerException).Throw(); }
                    catch (OperationCanceledException) { Abandon(); throw; }
                    _value = _task.Result;
                }
                _done = true;
                return _value;
            }

            // For a result nobody will ask for.
            public void Abandon()
            {
                // There is nothing to do without a task or once a result has been taken.
                if (_task == null || _done) return;
                // Sets Cancelled on the child progress; the task itself is not stopped here.
                _own.Cancelled = true;
                // Reading the exception of a faulted task marks it observed, so it is not raised
                // later as an unobserved task exception.
                _task.ContinueWith(t => { var _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            }
        }
        private sealed class Strips
        {
            public double Y0, Y1, Inv;
            public int[][] Rows;
            public int Count;
            public Vec2 First, Mid, Last;
            /// <summary>
            /// Cheap check that a cached entry still fits its list: the count and the first, middle
            /// and last vertices must match exactly, and no other vertices are compared.
            /// </summary>
            public bool Same(List<Vec2> poly)
            {
                return poly.Count == Count && Eq(poly[0], First) && Eq(poly[Count / 2], Mid) && Eq(poly[Count - 1], Last);
            }
            private static bool Eq(Vec2 a, Vec2 b) { return a.X == b.X && a.Y == b.Y; }
        }
    }
}
