/*
 * Samples each fitted sheet on a parameter grid, estimates its local derivatives by finite
 * differences, and turns them into a report on how unevenly mean curvature changes and how much
 * curvature, twist and normal direction jump where sheets meet. Measure drives the work: it builds
 * a Jet per grid sample with At, measures each sample's distance to a thinned boundary outline,
 * and bins the area-weighted gradient of mean curvature by that distance. When every sheet has a
 * NurbsSurface, Measure then calls Lines, which finds shared edges and probes both sides of each
 * with At and Second. All results land in one Report, and the thread-static Dump list, when the
 * caller sets it, receives one text row per grid cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// Curvature quality measures of fitted sheets and of the seams between them.
    public static class AfsQuality
    {
        /// <summary>
        /// Lines reads only S; Eval, when set, replaces S for grid sampling; Inside, when set,
        /// drops grid samples it rejects.
        /// </summary>
        public sealed class Sheet
        {
            public NurbsSurface S;
            public Func<double, double, Vec3> Eval;
            public Func<double, double, bool> Inside;
        }

        /// <summary>
        /// N2 is the second-form coefficient, because N already holds the normal. Ok stays false,
        /// and the later fields stay zero, when the normal or the metric degenerates.
        /// </summary>
        public struct Jet
        {
            public Vec3 P;
            public Vec3 Su;
            public Vec3 Sv;
            public Vec3 N;
            public double E;
            public double F;
            public double G;
            public double L;
            public double M;
            public double N2;
            public double H;
            public double K;
            public double K1;
            public double K2;
            public bool Ok;
        }

        /// Finite difference jet at (s, t): point, first derivatives, normal, both fundamental
        /// forms and the curvatures that follow from them.
        public static Jet At(NurbsSurface sf, double s, double t) =>
            At(new Func<double, double, Vec3>(sf.PointAt01), s, t);
        /// <summary>
        /// Central differences with step h = 0.0001: first derivatives use 1/(2h) = 5000, second
        /// derivatives 1/h² = 1e8, and the mixed derivative 1/(4h²) = 2.5e7.
        /// </summary>
        public static Jet At(Func<double, double, Vec3> point, double s, double t)
        {
            // Clamping keeps every probe inside [0, 1]: s = 0 becomes 0.0001, which probes 0 and
            // 0.0002.
            s = Math.Max(0.0001, Math.Min(0.9999, s)); t = Math.Max(0.0001, Math.Min(0.9999, t));
            Vec3 probe(double a, double b) => point(s + a * 0.0001, t + b * 0.0001);
            Jet j = default;
            Vec3 P = probe(0, 0); j.P = P;
            j.Su = (probe(1, 0) - probe(-1, 0)) * 5000;
            j.Sv = (probe(0, 1) - probe(0, -1)) * 5000;
            Vec3 shu = (probe(1, 0) + probe(-1, 0) - P * 2) * 1e8;
            Vec3 shv = (probe(0, 1) + probe(0, -1) - P * 2) * 1e8;
            Vec3 sus = (probe(1, 1) - probe(1, -1) - probe(-1, 1) + probe(-1, -1)) * 2.5e7;
            // A near-zero cross product, as at a collapsed edge, leaves Ok false.
            Vec3 c = j.Su.Cross(j.Sv); if (c.Length < 1e-15) return j;
            j.N = c.Normalized();
            j.E = j.Su.Dot(j.Su); j.F = j.Su.Dot(j.Sv); j.G = j.Sv.Dot(j.Sv);
            j.L = shu.Dot(j.N); j.M = sus.Dot(j.N); j.N2 = shv.Dot(j.N);
            double det = j.E * j.G - j.F * j.F; if (det <= 0) return j;
            j.K = (j.L * j.N2 - j.M * j.M) / det;
            j.H = (j.E * j.N2 - 2 * j.F * j.M + j.G * j.L) / (2 * det);
            // Rounding can push H² − K slightly below zero at nearly umbilic points, so it is
            // clamped; K1 is always at least K2.
            double d = Math.Sqrt(Math.Max(0, j.H * j.H - j.K));
            j.K1 = j.H + d; j.K2 = j.H - d;
            j.Ok = true;
            return j;
        }
        /// <summary>
        /// Maps a and b to parameter components through the inverse first form, then evaluates the
        /// second form on them; for a = b a unit tangent this is the normal curvature along a. It
        /// divides by det, so it needs a jet with Ok set.
        /// </summary>
        static double Second(Jet j, Vec3 a, Vec3 b)
        {
            double det = j.E * j.G - j.F * j.F;
            double au = a.Dot(j.Su), av = a.Dot(j.Sv), bu = b.Dot(j.Su), bv = b.Dot(j.Sv);
            double Ai = (j.G * au - j.F * av) / det, Ci = (j.E * av - j.F * au) / det;
            double Bi = (j.G * bu - j.F * bv) / det, Di = (j.E * bv - j.F * bu) / det;
            return j.L * Ai * Bi + j.M * (Ai * Di + Ci * Bi) + j.N2 * Ci * Di;
        }

        public sealed class Report
        {
            public double Edge, Near, Middle; // area weighted RMS of the mean curvature change, in distance bands
            public double Peak;               // 99th percentile over the median
            public double KRms;               // RMS principal curvature, 1/m, the reference scale
            public int Sheets, Lines, StarPoints, Cells;
            public double StepMax, StepRms;          // normal curvature step across a seam, in 1/m, over the seam lines
            public double StarStepMax;               // the same, at the seam ends that meet a star point
            public double TwistStepMax;              // the twist change across a seam, same scale
            public double AngleMaxDeg;               // normal angle across a seam
            // The same, each as a share of KRms: a step is only worth looking at against the scale
            // of the curvature it is a step of.
            public double StepMaxPct    { get { return KRms > 0 ? 100 * StepMax / KRms : 0; } }
            public double StepRmsPct    { get { return KRms > 0 ? 100 * StepRms / KRms : 0; } }
            public double StarStepMaxPct{ get { return KRms > 0 ? 100 * StarStepMax / KRms : 0; } }
            /// <summary>
            /// Invariant formatting keeps a dot as the decimal mark. The line and star sections
            /// appear only when their counts are non-zero.
            /// </summary>
            public string Text => FormattableString.Invariant($"bands {Edge:0.#} / {Near:0.#} / {Middle:0.#}, peak {Peak:0.#}, k {KRms:0.##} 1/m, {Sheets} face(s)")
                + (Lines > 0 ? FormattableString.Invariant($"; {Lines} line(s): curvature step max {StepMax:0.###} 1/m ({StepMaxPct:0.#} %), rms {StepRmsPct:0.#} %, twist {(KRms > 0 ? 100 * TwistStepMax / KRms : 0):0.#} %, angle {AngleMaxDeg:0.####}°") : "")
                + (StarPoints > 0 ? FormattableString.Invariant($"; {StarPoints} star point(s): step next to it max {StarStepMaxPct:0.#} %") : "");
        }

        /// Distance of every cell of every sheet to the boundary, then each cell's change of mean
        /// curvature weighted by its area, collected per distance band.
        public static Report Measure(IList<Sheet> sheets, IList<Vec3> boundary, int points = 30000)
        {
            // Sheets is filled before the early return, so an empty or too-short boundary gives a
            // report with only that count.
            var r = new Report { Sheets = sheets.Count };
            if (sheets.Count == 0 || boundary == null || boundary.Count < 3) return r;
            // side of the boundary polygon, the scale the band values are multiplied by
            double side = 0; for (int n = 0; n < boundary.Count; n++) side += (boundary[(n + 1) % boundary.Count] - boundary[n]).Length; side /= 4;
            // The perimeter over four gives the side scale, so a 2 × 1 rectangle gives 1.5.
            // Integer division thins the rim to between roughly 1500 and 3000 points (4500 points
            // give stride 3). Dist is a brute-force nearest rim point.
            int stride = Math.Max(1, boundary.Count / 1500);
            var rim = new List<Vec3>(); for (int i = 0; i < boundary.Count; i += stride) rim.Add(boundary[i]);
            double Dist(Vec3 p) { double b = double.MaxValue; foreach (var q in rim) { var d = q - p; b = Math.Min(b, d.X * d.X + d.Y * d.Y + d.Z * d.Z); } return Math.Sqrt(b); }

            // With 30000 points over 3 sheets, G = sqrt(10000) = 100, giving 101 × 101 samples per
            // sheet; the result is never fewer than 24.
            int G = Math.Max(24, (int)Math.Sqrt((double)points / sheets.Count));
            var cells = new List<(double D, double A, double Kmod2)>();
            double esum = 0; int en = 0;
            foreach (var sh in sheets)
            {
                // Samples sit at cell centres (i + 0.5)/(G + 1), so they never reach 0 or 1.
                var J = new Jet[G + 1, G + 1]; var H = new double[G + 1, G + 1]; var ok = new bool[G + 1, G + 1]; var D = new double[G + 1, G + 1];
                // Each iteration writes only row i, so the arrays need no locking; Dist only reads
                // rim.
                System.Threading.Tasks.Parallel.For(0, G + 1, i =>
                {
                    for (int a = 0; a <= G; a++)
                    {
                        double s = (i + 0.5) / (G + 1), t = (a + 0.5) / (G + 1);
                        // A rejected sample leaves ok false, and every cell that needs it as a
                        // neighbour is then dropped too.
                        if (sh.Inside != null && !sh.Inside(s, t)) continue;
                        Jet jj = sh.Eval != null ? At(sh.Eval, s, t) : At(sh.S, s, t);
                        if (!jj.Ok) continue; J[i, a] = jj; H[i, a] = jj.H; ok[i, a] = true;
                        D[i, a] = Dist(jj.P);
                    }
                });
                double du = 1.0 / (G + 1); // one chart length
                for (int i = 0; i < G; i++) for (int a = 0; a < G; a++)
                {
                    if (!ok[i, a]) continue;
                    var j = J[i, a];
                    // Squares the larger-magnitude principal curvature for KRms; only samples with
                    // i and a below G contribute.
                    esum += Math.Max(j.K1 * j.K1, j.K2 * j.K2); en++;
                    // Forward differences for the gradient need both the next-row and next-column
                    // samples.
                    if (!ok[i + 1, a] || !ok[i, a + 1]) continue;
                    double hs = (H[i + 1, a] - H[i, a]) / du, ht = (H[i, a + 1] - H[i, a]) / du;
                    double det = j.E * j.G - j.F * j.F;
                    // The squared surface-gradient length of H, using the inverse metric [G −F; −F
                    // E]/det on the parameter derivatives hs and ht.
                    double kmod2 = (j.G * hs * hs - 2 * j.F * hs * ht + j.E * ht * ht) / det;
                    cells.Add((D[i, a], Math.Sqrt(det) * du * du, kmod2));
                    // This runs on the calling thread, outside Parallel.For, so it fills that
                    // thread's own Dump list.
                    Dump?.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1:R} {2:R} {3:R} {4:R} {5:R} {6:R}", sheets.IndexOf(sh), j.P.X, j.P.Y, j.P.Z, j.H, Math.Sqrt(Math.Max(0, kmod2)), D[i, a]));
                }
            }
            r.Cells = cells.Count; r.KRms = en > 0 ? Math.Sqrt(esum / en) : 0;
            if (cells.Count > 0)
            {
                // area integral in every band, so the bands say how much of the shoe is what,
                // not how tall one grid cell reached
                double dMax = cells.Max(c => c.D);
                // Cells closer than 2 % of dMax fall in no band. A band with no area returns NaN
                // rather than zero.
                double band(double lo, double hi)
                {
                    double area = 0, inte = 0;
                    foreach (var c in cells) if (c.D >= lo * dMax && c.D < hi * dMax) { area += c.A; inte += c.Kmod2 * c.A; }
                    return area > 0 ? Math.Sqrt(inte / area) * side : double.NaN;
                }
                r.Edge = band(0.02, 0.10);
                r.Near = band(0.10, 0.33);
                r.Middle = band(0.33, 1e9);
                // an order statistic of the step, not the largest step itself
                var dks = cells.Where(c => c.D >= 0.02 * dMax).Select(c => Math.Sqrt(c.Kmod2)).OrderBy(x => x).ToList();
                // With 200 values, the median index is 100 and the 99th-percentile index is 198.
                // The index stays below Count, and more than 10 values are required.
                if (dks.Count > 10) { double med = dks[dks.Count / 2], p99 = dks[(int)(dks.Count * 0.99)]; r.Peak = med > 0 ? p99 / med : 0; }
            }
            // Lines evaluates only S, so it needs every sheet to have one.
            if (sheets.Count > 1 && sheets.All(x => x.S != null)) Lines(sheets, r);
            return r;
        }

        /// <summary>
        /// Side 0 runs along t = 0, side 1 along s = 1, side 2 along t = 1 and side 3 along s = 0.
        /// inset moves the point into the sheet.
        /// </summary>
        static (double s, double t) OnSide(int side, double x, double inset)
        {
            switch (side)
            {
                case 0: return (x, inset);
                case 1: return (1 - inset, x);
                case 2: return (x, 1 - inset);
                default: return (inset, x);
            }
        }

        /// Curvature, twist and angle steps across the edges two sheets share.
        static void Lines(IList<Sheet> sheets, Report r)
        {
            // Nine points per side are both the matching polyline and, through the largest chord,
            // the source of the scale sc.
            var pl = new Vec3[sheets.Count, 4][];
            double sc = 0;
            for (int s = 0; s < sheets.Count; s++) for (int side = 0; side < 4; side++)
            { var q = new Vec3[9]; for (int i = 0; i < 9; i++) { var st = OnSide(side, i / 8.0, 0); q[i] = sheets[s].S.PointAt01(st.s, st.t); } pl[s, side] = q; sc = Math.Max(sc, (q[8] - q[0]).Length); }
            // tol from the largest polyline, not the first
            double tol = Math.Max(1e-7, sc * 1e-5);
            // A largest chord of 0.3 gives tol = 3e-6.
            var links = new List<(int A, int ea, int B, int eb, bool flip)>();
            for (int a = 0; a < sheets.Count; a++) for (int b = a + 1; b < sheets.Count; b++)
                for (int ea = 0; ea < 4; ea++) for (int eb = 0; eb < 4; eb++)
                {
                    // A side whose ends coincide, a collapsed edge, never links.
                    if ((pl[a, ea][8] - pl[a, ea][0]).Length < tol) continue;
                    // s0 tests the same point order and s1 the reversed order; the loop stops once
                    // both fail. flip is set only when the reversed order alone matches.
                    bool s0 = true, s1 = true; for (int i = 0; i < 9 && (s0 || s1); i++)
                    { if ((pl[a, ea][i] - pl[b, eb][i]).Length > tol) s0 = false; if ((pl[a, ea][i] - pl[b, eb][8 - i]).Length > tol) s1 = false; }
                    if (s0 || s1) links.Add((a, ea, b, eb, !s0));
                }
            r.Lines = links.Count; if (links.Count == 0) return;
            // a star point is a seam end where at least three sheet corners meet
            var corners = new List<Vec3>();
            for (int s = 0; s < sheets.Count; s++)
                foreach (var c in new[] { (0.0, 0.0), (1.0, 0.0), (1.0, 1.0), (0.0, 1.0) })
                    corners.Add(sheets[s].S.PointAt01(c.Item1, c.Item2));
            // Corners from all sheets count, including the sheet the seam belongs to, and three
            // must lie within tol.
            bool onCorner(Vec3 p) => corners.Count(c => (c - p).Length < tol) >= 3;
            double StepRms = 0; int StepN = 0;
            var StepSt = new List<Vec3>();
            foreach (var ln in links)
            {
                var a0 = pl[ln.A, ln.ea][0]; var a8 = pl[ln.A, ln.ea][8];
                bool hold0 = onCorner(a0), hold8 = onCorner(a8);
                (Vec3 P, bool star)[] endPts = { (a0, hold0), (a8, hold8) };
                foreach (var (P, star) in endPts)
                {
                    // Star points are deduplicated within tol, so a point shared by many seams
                    // counts once.
                    if (star && !StepSt.Any(q => (q - P).Length < tol)) StepSt.Add(P);
                }
                // 59 stations run from t = 1/60 to 59/60; the seam ends themselves are skipped.
                for (int i = 1; i < 60; i++)
                {
                    double t = i / 60.0;
                    var s = OnSide(ln.ea, t, 0.0003);
                    // For a reversed link, the B side runs backwards so both stations face each
                    // other.
                    var u = OnSide(ln.eb, ln.flip ? 1 - t : t, 0.0003);
                    var ja = At(sheets[ln.A].S, s.s, s.t);
                    var jb = At(sheets[ln.B].S, u.s, u.t);
                    if (!ja.Ok || !jb.Ok) continue;
                    // the direction across the seam: perpendicular to the averaged normal and to the edge tangent
                    var along = (sheets[ln.A].S.PointAt01(OnSide(ln.ea, Math.Min(1, t + 1e-3), 0.0003).s, OnSide(ln.ea, Math.Min(1, t + 1e-3), 0.0003).t)
                               - sheets[ln.A].S.PointAt01(OnSide(ln.ea, Math.Max(0, t - 1e-3), 0.0003).s, OnSide(ln.ea, Math.Max(0, t - 1e-3), 0.0003).t)).Normalized();
                    // sg flips B's normal when the two sheets are oriented oppositely, so its
                    // curvatures are compared with a matching sign.
                    double sg = (ja.N.Dot(jb.N) < 0) ? -1 : 1; var both = (ja.N + jb.N * sg).Normalized();
                    // off lies perpendicular to the edge tangent and to the averaged normal,
                    // pointing across the seam.
                    var off = both.Cross(along).Normalized();
                    double ka1 = Second(ja, off, off), kb1 = sg * Second(jb, off, off);
                    // The mixed second form of off and along gives each side's twist.
                    double ka2 = Second(ja, off, along), kb2 = sg * Second(jb, off, along);
                    double dk1 = Math.Abs(ka1 - kb1), dk2 = Math.Abs(ka2 - kb2);
                    // The absolute dot product ignores orientation. Clamping keeps Acos defined
                    // when rounding exceeds 1.
                    double ang = Math.Acos(Math.Max(-1, Math.Min(1, Math.Abs(ja.N.Dot(jb.N))))) * 180 / Math.PI;
                    r.StepMax = Math.Max(r.StepMax, dk1); r.TwistStepMax = Math.Max(r.TwistStepMax, dk2); r.AngleMaxDeg = Math.Max(r.AngleMaxDeg, ang);
                    StepRms += dk1 * dk1; StepN++;
                    // t ≤ 0.15 holds for i ≤ 9 and t ≥ 0.85 for i ≥ 51, so nine stations at each
                    // star end feed StarStepMax.
                    if ((hold0 && t <= 0.15) || (hold8 && t >= 0.85))
                        r.StarStepMax = Math.Max(r.StarStepMax, dk1);
                }
            }
            // StepRms pools the stations of every link.
            r.StepRms = StepN > 0 ? Math.Sqrt(StepRms / StepN) : 0; r.StarPoints = StepSt.Count;
        }
        /// <summary>
        /// Each thread sees its own list, and it stays null unless that thread assigns one.
        /// </summary>
        [ThreadStatic]
        public static System.Collections.Generic.List<string> Dump;
    }
}
