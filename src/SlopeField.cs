/*
 * Builds padded regular grids of local surface data over a 2-D region and reads them back by
 * bilinear interpolation, and also saves and reloads retract outline inputs as text. SlopeField
 * takes either a height function, which it samples in parallel and turns into a per-cell slope, or
 * scattered (h, s) samples. Each of its three fields goes through a box maximum over rc cells and
 * then a box mean over rr cells, and the third field is the gradient magnitude of the smoothed
 * first. MaxField applies the same filtering to one value per sample, reusing Box.
 * RetractDump.Write emits tagged lines that Read parses back in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    // Local landscape data, sampled on a grid: the slope, the absolute height and how fast the
    // slope changes, each box-maxed and then box-averaged over the radius, read bilinearly.
    public sealed class SlopeField
    {
        /// <summary>
        /// All grids are row-major, with cell (i, j) at j * _nx + i and world position (_x0 + i *
        /// _step, _y0 + j * _step).
        /// </summary>
        private readonly double[] _v, _h, _dv;
        private readonly int _nx, _ny;
        private readonly double _x0, _y0, _step;
        /// <summary>
        /// The largest per-cell value before any filtering: the raw slope in the height
        /// constructor, the raw h in the sample constructor.
        /// </summary>
        public double Max { get; }
        public SlopeField(Func<Vec2, double> height, Vec2 min, Vec2 max, double step, double radius)
        {
            _step = step;
            // The grid origin sits three radii plus one step outside the bounds, so the max and mean
            // windows read real samples at the edges of the region.
            _x0 = min.X - 3.0 * radius - step;
            _y0 = min.Y - 3.0 * radius - step;
            // Six radii plus two steps cover the padding on both sides, and the +1 counts the
            // fencepost, so the last sample reaches or passes max.
            _nx = (int)Math.Ceiling((max.X - min.X + 6 * radius + 2 * step) / step) + 1;
            _ny = (int)Math.Ceiling((max.Y - min.Y + 6 * radius + 2 * step) / step) + 1;
            var hs = new double[_nx * _ny];
            // Each row writes only its own slice of hs, so no locking is needed, but height is
            // called from several threads at once.
            System.Threading.Tasks.Parallel.For(0, _ny, j =>
            {
                for (int i = 0; i < _nx; i++) hs[j * _nx + i] = height(new Vec2(_x0 + i * step, _y0 + j * step));
            });
            var u = new double[_nx * _ny];
            for (int j = 0; j < _ny; j++)
                for (int i = 0; i < _nx; i++)
                {
                    // Neighbours are clamped at the border, so the central difference becomes
                    // one-sided there and (b - a) shrinks from 2 to 1.
                    int a = Math.Max(0, i - 1), b = Math.Min(_nx - 1, i + 1), c = Math.Max(0, j - 1), d = Math.Min(_ny - 1, j + 1);
                    double gx = (hs[j * _nx + b] - hs[j * _nx + a]) / ((b - a) * step);
                    double gy = (hs[d * _nx + i] - hs[c * _nx + i]) / ((d - c) * step);
                    double m = Math.Sqrt(gx * gx + gy * gy);
                    // The one-sided differences keep a single-cell spike: for heights 0, 1, 0
                    // along x the central gx is 0, but these give 1 / step.
                    if (b > i) m = Math.Max(m, Math.Abs(hs[j * _nx + b] - hs[j * _nx + i]) / step);
                    if (a < i) m = Math.Max(m, Math.Abs(hs[j * _nx + a] - hs[j * _nx + i]) / step);
                    if (d > j) m = Math.Max(m, Math.Abs(hs[d * _nx + i] - hs[j * _nx + i]) / step);
                    if (c < j) m = Math.Max(m, Math.Abs(hs[c * _nx + i] - hs[j * _nx + i]) / step);
                    u[j * _nx + i] = m;
                }
            // The maximum reaches twice as far as the mean, and both are at least one cell.
            // Example: radius 1, step 0.4 gives rc = 5 and rr = 3.
            int rc = Math.Max(1, (int)Math.Ceiling(2 * radius / step)), rr = Math.Max(1, (int)Math.Ceiling(radius / step));
            _v = Box(Box(u, _nx, _ny, rc, true), _nx, _ny, rr, false);
            // Heights enter as absolute values, so a deep dip weighs like a tall bump.
            _h = Box(Box(hs.Select(Math.Abs).ToArray(), _nx, _ny, rc, true), _nx, _ny, rr, false);
            // |∇v|: how fast the smoothed slope changes.
            var gm = new double[_nx * _ny];
            for (int j = 0; j < _ny; j++)
                for (int i = 0; i < _nx; i++)
                {
                    int a = Math.Max(0, i - 1), b = Math.Min(_nx - 1, i + 1), c = Math.Max(0, j - 1), d = Math.Min(_ny - 1, j + 1);
                    double gx = (_v[j * _nx + b] - _v[j * _nx + a]) / ((b - a) * step);
                    double gy = (_v[d * _nx + i] - _v[c * _nx + i]) / ((d - c) * step);
                    gm[j * _nx + i] = Math.Sqrt(gx * gx + gy * gy);
                }
            // Filtered exactly like the other two fields, so all three share one footprint.
            _dv = Box(Box(gm, _nx, _ny, rc, true), _nx, _ny, rr, false);
            // Taken from u before filtering, so it can exceed every value At returns.
            Max = u.Max();
        }

        // The same fields, built from evaluated samples instead of a height function: the second
        // item feeds the slope field, the magnitude of the third the height field, each as the
        // maximum per cell; samples outside the grid or with NaN are skipped.
        public SlopeField(IEnumerable<(Vec2 at, double h, double s)> samples, Vec2 min, Vec2 max, double step, double radius)
        {
            _step = step;
            _x0 = min.X - 3.0 * radius - step;
            _y0 = min.Y - 3.0 * radius - step;
            _nx = (int)Math.Ceiling((max.X - min.X + 6 * radius + 2 * step) / step) + 1;
            _ny = (int)Math.Ceiling((max.Y - min.Y + 6 * radius + 2 * step) / step) + 1;
            // Cells without a sample stay 0, and since the maximum starts there, negative h never
            // lowers a cell.
            var vh = new double[_nx * _ny];
            var sm = new double[_nx * _ny];
            foreach (var (at, h, s) in samples)
            {
                // Each sample snaps to its nearest node by rounding, and several samples in one
                // cell keep the largest.
                int i = (int)Math.Round((at.X - _x0) / step), j = (int)Math.Round((at.Y - _y0) / step);
                if (i < 0 || j < 0 || i >= _nx || j >= _ny || double.IsNaN(h) || double.IsNaN(s)) continue;
                vh[j * _nx + i] = Math.Max(vh[j * _nx + i], h);
                sm[j * _nx + i] = Math.Max(sm[j * _nx + i], Math.Abs(s));
            }
            int rc = Math.Max(1, (int)Math.Ceiling(2 * radius / step)), rr = Math.Max(1, (int)Math.Ceiling(radius / step));
            // vh (from h) becomes the slope field and sm (from |s|) the height field, matching the
            // constructor's contract.
            _v = Box(Box(vh, _nx, _ny, rc, true), _nx, _ny, rr, false);
            _h = Box(Box(sm, _nx, _ny, rc, true), _nx, _ny, rr, false);
            // |∇v|, as in the height path.
            var gm = new double[_nx * _ny];
            for (int j = 0; j < _ny; j++)
                for (int i = 0; i < _nx; i++)
                {
                    int a = Math.Max(0, i - 1), b = Math.Min(_nx - 1, i + 1), c = Math.Max(0, j - 1), d = Math.Min(_ny - 1, j + 1);
                    double gx = (_v[j * _nx + b] - _v[j * _nx + a]) / ((b - a) * step);
                    double gy = (_v[d * _nx + i] - _v[c * _nx + i]) / ((d - c) * step);
                    gm[j * _nx + i] = Math.Sqrt(gx * gx + gy * gy);
                }
            _dv = Box(Box(gm, _nx, _ny, rc, true), _nx, _ny, rr, false);
            Max = vh.Length == 0 ? 0.0 : vh.Max();
        }

        // Separable box filter over ±r cells, rows first, then columns: a running maximum
        // (starting from 0) or a mean over the cells that exist at the edges.
        internal static double[] Box(double[] a, int _nx, int _ny, int r, bool max)
        {
            // In max mode the accumulator starts at 0, so negative inputs are clipped to 0. In
            // mean mode it divides by the cells actually present, so at i = 0 with r = 1 it
            // averages cells 0 and 1 only.
            var tmp = new double[a.Length];
            var res = new double[a.Length];
            for (int j = 0; j < _ny; j++)
                for (int i = 0; i < _nx; i++)
                {
                    double acc = 0; int n = 0;
                    for (int ii = Math.Max(0, i - r); ii <= Math.Min(_nx - 1, i + r); ii++) { double v = a[j * _nx + ii]; acc = max ? Math.Max(acc, v) : acc + v; n++; }
                    tmp[j * _nx + i] = max ? acc : acc / n;
                }
            // The column pass reads the row results in tmp, which makes the filter a full square
            // of side 2r + 1.
            for (int i = 0; i < _nx; i++)
                for (int j = 0; j < _ny; j++)
                {
                    double acc = 0; int n = 0;
                    for (int jj = Math.Max(0, j - r); jj <= Math.Min(_ny - 1, j + r); jj++) { double v = tmp[jj * _nx + i]; acc = max ? Math.Max(acc, v) : acc + v; n++; }
                    res[j * _nx + i] = max ? acc : acc / n;
                }
            return res;
        }
        public ReliefSample At(Vec2 m)
        {
            // Clamping just below _nx - 1 keeps i + 1 inside the grid, and points beyond the
            // padded region read the border values.
            double fx = Math.Max(0.0, Math.Min(_nx - 1.000001, (m.X - _x0) / _step));
            double fy = Math.Max(0.0, Math.Min(_ny - 1.000001, (m.Y - _y0) / _step));
            // a and b are the fractional offsets inside the cell that weight its four corners.
            int i = (int)fx, j = (int)fy; double a = fx - i, b = fy - j;
            double L(double[] v) { return v[j * _nx + i] * (1 - a) * (1 - b) + v[j * _nx + i + 1] * a * (1 - b) + v[(j + 1) * _nx + i] * (1 - a) * b + v[(j + 1) * _nx + i + 1] * a * b; }
            return new ReliefSample { Slope = L(_v), Height = L(_h), SlopeChange = L(_dv) };
        }
    }

    // A slope field over caller-supplied samples (the maximum per cell, NaN skipped), box-filtered
    // like SlopeField and read bilinearly.
    public sealed class MaxField
    {
        private readonly double[] _v;
        private readonly int _nx, _ny;
        private readonly double _x0, _y0, _step;
        public MaxField(IEnumerable<(Vec2 at, double slope)> samples, Vec2 min, Vec2 max,
                        double step, double radius)
        {
            _step = step;
            _x0 = min.X - 3.0 * radius - step;
            _y0 = min.Y - 3.0 * radius - step;
            _nx = (int)Math.Ceiling((max.X - min.X + 6 * radius + 2 * step) / step) + 1;
            _ny = (int)Math.Ceiling((max.Y - min.Y + 6 * radius + 2 * step) / step) + 1;
            // Starts at 0 and keeps the maximum per cell, so negative slopes have no effect.
            var u = new double[_nx * _ny];
            foreach (var (at, slope) in samples)
            {
                int i = (int)Math.Round((at.X - _x0) / step), j = (int)Math.Round((at.Y - _y0) / step);
                if (i < 0 || j < 0 || i >= _nx || j >= _ny || double.IsNaN(slope)) continue;
                u[j * _nx + i] = Math.Max(u[j * _nx + i], slope);
            }
            int rc = Math.Max(1, (int)Math.Ceiling(2 * radius / step));
            int rr = Math.Max(1, (int)Math.Ceiling(radius / step));
            // Same max-then-mean filter and radii as SlopeField, so the two fields line up.
            _v = SlopeField.Box(SlopeField.Box(u, _nx, _ny, rc, true), _nx, _ny, rr, false);
        }
        public double At(Vec2 m)
        {
            // Same clamped bilinear read as SlopeField.At.
            double fx = Math.Max(0.0, Math.Min(_nx - 1.000001, (m.X - _x0) / _step));
            double fy = Math.Max(0.0, Math.Min(_ny - 1.000001, (m.Y - _y0) / _step));
            int i = (int)fx, j = (int)fy; double a = fx - i, b = fy - j;
            return _v[j * _nx + i] * (1 - a) * (1 - b) + _v[j * _nx + i + 1] * a * (1 - b)
                + _v[(j + 1) * _nx + i] * (1 - a) * b + _v[(j + 1) * _nx + i + 1] * a * b;
        }
    }

    // Writes and reads the retract outline inputs as plain text, so a case can be replayed.
    public static class RetractDump
    {
        /// <summary>
        /// The invariant culture with the "R" format writes doubles so that double.Parse under C
        /// returns the same value on any locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;
        private static string F(double v) { return v.ToString("R", C); }
        public static void Write(string path, IList<double[]> raws, IList<RetractOutline.FaceInput> faces,
            IList<RetractOutline.Boundary> outline, Func<int, double> distance, bool round, double step)
        {
            using (var w = new System.IO.StreamWriter(path))
            {
                // Written first. If the line is missing, Read falls back to round = false and step
                // 0.0005.
                w.WriteLine($"OPTIONS {(round ? 1 : 0)} {F(step)}");
                for (int f = 0; f < faces.Count; f++)
                {
                    // raws is read index for index with faces, and each FACE line carries the
                    // packed surface numbers that Read hands to NurbsSurface.FromPacked.
                    w.WriteLine("FACE " + string.Join(" ", raws[f].Select(F)));
                    if (faces[f].Inside is Vec3 ins) w.WriteLine($"INSIDE {F(ins.X)} {F(ins.Y)} {F(ins.Z)}");
                    foreach (var lp in faces[f].Loops) WriteLoop(w, "LOOP", lp);
                }
                // The set deduplicates edge ids, so distance is called once per distinct outline
                // edge and the DIST lines come out in ascending id order.
                var dist = new HashSet<int>();
                foreach (var lp in outline)
                {
                    WriteLoop(w, "OUTLINE", lp);
                    foreach (int e in lp.Edge) dist.Add(e);
                }
                foreach (int e in dist.OrderBy(x => x)) w.WriteLine($"DIST {e} {F(distance(e))}");
            }
        }
        private static void WriteLoop(System.IO.StreamWriter w, string tag, RetractOutline.Boundary b)
        {
            // A header with the point count is followed by one "x y z edge" line per point,
            // because Points and Edge are parallel lists.
            w.WriteLine($"{tag} {b.Points.Count}");
            for (int i = 0; i < b.Points.Count; i++) w.WriteLine($"{F(b.Points[i].X)} {F(b.Points[i].Y)} {F(b.Points[i].Z)} {b.Edge[i]}");
        }
        public static (List<RetractOutline.FaceInput> faces, List<RetractOutline.Boundary> outline, Dictionary<int, double> dist, bool round, double step)
            Read(string path)
        {
            double D(string s) { return double.Parse(s, C); }
            var faces = new List<RetractOutline.FaceInput>(); var outline = new List<RetractOutline.Boundary>();
            var dist = new Dictionary<int, double>();
            bool round = false; double step = 0.0005;
            var lines = System.IO.File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                // Fields are split on single spaces, and lines with an unknown first token fall
                // through the switch and are ignored.
                var t = lines[i].Split(' ');
                switch (t[0])
                {
                    case "OPTIONS": round = t[1] == "1"; step = D(t[2]); break;
                    case "FACE":
                        faces.Add(new RetractOutline.FaceInput { Surface = NurbsSurface.FromPacked(t.Skip(1).Select(D).ToArray(), true), Loops = new List<RetractOutline.Boundary>() });
                        break;
                    case "INSIDE":
                        // INSIDE and LOOP attach to the most recent FACE, so reading fails if one
                        // appears before any FACE line.
                        faces[faces.Count - 1].Inside = new Vec3(D(t[1]), D(t[2]), D(t[3]));
                        break;
                    case "LOOP":
                    case "OUTLINE":
                        int n = int.Parse(t[1], C); var b = new RetractOutline.Boundary();
                        // Advancing i here consumes the point lines, so the outer loop resumes
                        // after the block.
                        for (int k = 0; k < n; k++) { var l = lines[++i].Split(' '); b.Points.Add(new Vec3(D(l[0]), D(l[1]), D(l[2]))); b.Edge.Add(int.Parse(l[3], C)); }
                        if (t[0] == "LOOP") faces[faces.Count - 1].Loops.Add(b); else outline.Add(b);
                        break;
                    case "DIST":
                        // A repeated DIST for the same edge overwrites the earlier value.
                        dist[int.Parse(t[1], C)] = D(t[2]);
                        break;
                }
            }
            return (faces, outline, dist, round, step);
        }
    }
}
