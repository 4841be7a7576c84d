/*
 * Holds a rational B-spline surface as separate coordinate and weight arrays and evaluates it with
 * a knot-span search and the Cox–de Boor basis. Surfaces come from a packed block whose header
 * doubles carry integer fields, or from control grids with cubic or explicit knots. Every builder
 * allocates the net and fills it through Set before any evaluation. Point is the single evaluator
 * behind tangents, normals, arc tables and every projection. Projection is layered: plain clamped
 * Newton (ProjectFrom), a retry from the opposite edge, a 17 × 17 grid seed (Project), Newton
 * first with a grid fallback (ProjectNear), and a batch walk that reuses the last answer
 * (ProjectRun).
 */
using System;
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A rational B-spline surface, in real coordinates, for evaluating, differentiating and projecting onto.
    ///
    /// The net is stored with *u first*: control point (i, j) sits at `i + NU * j`, with `i` over
    /// the u knots.
    /// </summary>
    public sealed class NurbsSurface
    {
        /// <summary>
        /// An order is degree plus one. NU and NV count control points per direction. Dim is 3 for
        /// plain nets and 4 when each packed point carries a weight.
        /// </summary>
        public int UOrder, VOrder, NU, NV, Dim;
        public bool UPeriodic, VPeriodic;
        public double[] UKnots, VKnots;
        /// <summary>
        /// Parallel arrays in the u-first layout; _w is 1 for every point built without weights.
        /// </summary>
        private double[] _x, _y, _z, _w;
        /// <summary>
        /// Stays 0 until Size first runs, then holds the cached diagonal.
        /// </summary>
        private double _size;

        /// <summary>
        /// The domain runs from knot UOrder − 1 to knot NU. Example: cubic, NU = 5, knots
        /// [0,0,0,0,0.5,1,1,1,1] give UMin = knots[3] = 0 and UMax = knots[5] = 1.
        /// </summary>
        public double UMin { get { return UKnots[UOrder - 1]; } }
        public double UMax { get { return UKnots[NU]; } }
        public double VMin { get { return VKnots[VOrder - 1]; } }
        public double VMax { get { return VKnots[NV]; } }

        /// <summary>
        /// The first four values of a packed block each carry two 32-bit integers in their bytes:
        /// orders, counts, periodic flags and dimension.
        /// </summary>
        public static int[] Header(double[] raw)
        {
            // As FromPacked reads them, slots 0–6 are UOrder, VOrder, NU, NV, the two periodic
            // flags and Dim. BitConverter uses machine byte order both ways, so on a little-endian
            // machine the low half of each double fills the even slot. Input with fewer than four
            // values throws.
            int[] h = new int[8];
            for (int i = 0; i < 4; i++)
            {
                byte[] bytes = BitConverter.GetBytes(raw[i]);
                h[2 * i] = BitConverter.ToInt32(bytes, 0);
                h[2 * i + 1] = BitConverter.ToInt32(bytes, 4);
            }
            return h;
        }

        /// <summary>Builds a surface from a packed block: header, u knots, v knots, then the control net.</summary>
        public static NurbsSurface FromPacked(double[] raw, bool uFastest = true)
        {
            int[] hdr = Header(raw);
            var ns = new NurbsSurface
            {
                UOrder = hdr[0], VOrder = hdr[1], NU = hdr[2], NV = hdr[3],
                UPeriodic = hdr[4] != 0, VPeriodic = hdr[5] != 0, Dim = hdr[6]
            };
            // Each knot vector holds control points plus order values.
            int nU = ns.NU + ns.UOrder, nV = ns.NV + ns.VOrder;
            int pos = 4;
            // Example: a 4 × 4 net of order 4 in both directions with Dim 3 needs 4 + 8 + 8 + 48 =
            // 68 values; any other length throws.
            if (ns.Dim < 3 || ns.Dim > 4 || raw.Length != 4 + nU + nV + ns.Dim * ns.NU * ns.NV)
                throw new ArgumentException(string.Format(
                    "Unexpected B-spline data ({0} values for {1}×{2} points of dimension {3}).",
                    raw.Length, ns.NU, ns.NV, ns.Dim));

            ns.UKnots = new double[nU];
            Array.Copy(raw, pos, ns.UKnots, 0, nU);
            pos += nU;
            ns.VKnots = new double[nV];
            Array.Copy(raw, pos, ns.VKnots, 0, nV);
            pos += nV;

            // Allocation must come before Set, and uses NU and NV from the header.
            ns.Alloc();
            // `uFastest` says whether the u index varies fastest in the packed net.
            for (int f = 0; f < ns.NU * ns.NV; f++)
            {
                // Example: NU = 3, NV = 2, f = 4 maps to (1, 1) when u varies fastest, and to (2,
                // 0) otherwise.
                int i = uFastest ? f % ns.NU : f / ns.NV;
                int j = uFastest ? f / ns.NU : f % ns.NV;
                // A Dim 3 point gets weight 1; raw[pos + 3] belongs to the point only when Dim is
                // 4.
                ns.Set(i, j, raw[pos], raw[pos + 1], raw[pos + 2], ns.Dim == 4 ? raw[pos + 3] : 1.0);
                pos += ns.Dim;
            }
            return ns;
        }

        /// <summary>A cubic surface over a grid of control points indexed `cp[u, v]`.</summary>
        public static NurbsSurface FromGrid(double[,,] cp)
        {
            // All weights are 1, so Point's division reduces to the polynomial sum.
            int nU = cp.GetLength(0), nV = cp.GetLength(1);
            var ns = new NurbsSurface
            {
                UOrder = 4, VOrder = 4, NU = nU, NV = nV, Dim = 3,
                UKnots = BsplineFit.Knots(nU, 3), VKnots = BsplineFit.Knots(nV, 3)
            };
            ns.Alloc();
            for (int i = 0; i < nU; i++)
                for (int j = 0; j < nV; j++)
                    ns.Set(i, j, cp[i, j, 0], cp[i, j, 1], cp[i, j, 2], 1.0);
            return ns;
        }

        /// <summary>A polynomial surface from a control net indexed `cp[u, v]` and explicit knot vectors.</summary>
        public static NurbsSurface FromControlPoints(double[,,] cp, int degree, double[] uKnots, double[] vKnots)
        {
            int nU = cp.GetLength(0), nV = cp.GetLength(1);
            // The knot arrays are kept by reference, so later changes to them change this surface.
            // Clamped and the domain properties expect NU + degree + 1 knots per direction.
            var ns = new NurbsSurface
            {
                UOrder = degree + 1, VOrder = degree + 1, NU = nU, NV = nV, Dim = 3,
                UKnots = uKnots, VKnots = vKnots
            };
            ns.Alloc();
            for (int i = 0; i < nU; i++)
                for (int j = 0; j < nV; j++)
                    ns.Set(i, j, cp[i, j, 0], cp[i, j, 1], cp[i, j, 2], 1.0);
            return ns;
        }

        private void Alloc()
        {
            int n = NU * NV;
            _x = new double[n]; _y = new double[n]; _z = new double[n]; _w = new double[n];
        }

        private void Set(int i, int j, double x, double y, double z, double w)
        {
            // Example: with NU = 5, point (2, 3) sits at 2 + 5·3 = 17.
            int f = i + NU * j;
            _x[f] = x; _y[f] = y; _z[f] = z; _w[f] = w;
        }

        /// <summary>Reusable per-call storage. Every value is written before it is read within one
        /// Point() call, so a new zero-filled array per evaluation is pure waste.</summary>
        [ThreadStatic] private static double[] t_bu, t_bv, t_left, t_right;

        /// <summary>
        /// Homogeneous evaluation on the tensor product: the weighted sum of the net points divided
        /// by the weighted sum of the weights.
        /// </summary>
        public Vec3 Point(double u, double v)
        {
            // Only the UOrder × VOrder points with indices from su − UOrder + 1 to su (and
            // likewise in v) have non-zero basis values at (u, v).
            int su = Span(UKnots, UOrder, NU, u);
            int sv = Span(VKnots, VOrder, NV, v);
            var bu = Buffer(ref t_bu, UOrder);
            var bv = Buffer(ref t_bv, VOrder);
            // Both Basis calls share one left/right scratch pair, sized for the larger order; the
            // v call may overwrite it because bu is already complete.
            var left = Buffer(ref t_left, Math.Max(UOrder, VOrder));
            var right = Buffer(ref t_right, Math.Max(UOrder, VOrder));
            Basis(UKnots, UOrder, su, u, bu, left, right);
            Basis(VKnots, VOrder, sv, v, bv, left, right);

            double px = 0, py = 0, pz = 0, pw = 0;
            for (int i = 0; i < UOrder; i++)
                for (int j = 0; j < VOrder; j++)
                {
                    // Example: cubic with su = 4 uses u indices 1..4, matching bu[0..3].
                    int k = (su - UOrder + 1 + i) + NU * (sv - VOrder + 1 + j);
                    double a = bu[i] * bv[j] * _w[k];
                    px += a * _x[k];
                    py += a * _y[k];
                    pz += a * _z[k];
                    pw += a;
                }
            // pw is the weighted sum of the weights; with all weights 1 it equals 1 inside the
            // domain, because the basis values sum to 1 there.
            return new Vec3(px / pw, py / pw, pz / pw);
        }

        /// <summary>The control points and weights of one row (along u) or column (along v) of the net.</summary>
        public (Vec3, double)[] ControlLine(bool alongU, int index)
        {
            // Along u, index fixes j and i runs over NU; along v, index fixes i and j runs over
            // NV. Example: NU = 4, alongU false, index 2 reads f = 2, 6, 10, …
            int count = alongU ? NU : NV;
            var line = new (Vec3, double)[count];
            for (int i = 0; i < count; i++)
            {
                int f = alongU ? i + NU * index : index + NU * i;
                line[i] = (new Vec3(_x[f], _y[f], _z[f]), _w[f]);
            }
            return line;
        }

        /// <summary>True when the knot vector repeats its end knots to full order at both ends.</summary>
        public bool Clamped(bool alongU)
        {
            double[] knots = alongU ? UKnots : VKnots;
            int order = alongU ? UOrder : VOrder;
            // Example: order 4 with knots [0,0,0,0,0.5,1,1,1,1] passes; [0,0,0,0.2,…] fails at i =
            // 3.
            for (int i = 1; i < order; i++)
                if (knots[i] != knots[0] || knots[knots.Length - 1 - i] != knots[knots.Length - 1])
                    return false;
            return true;
        }

        /// <summary>Point at parameters normalised to [0, 1] on both axes.</summary>
        public Vec3 PointAt01(double s, double t)
            => Point(UMin + (UMax - UMin) * s, VMin + (VMax - VMin) * t);

        /// <summary>Tangents by central differences, kept inside the parameter domain.</summary>
        public void Derivatives(double u, double v, out Vec3 du, out Vec3 dv)
        {
            // The step is 1e-6 of each range. At an edge the stencil is clipped to a one-sided
            // difference: at u = UMin it spans UMin to UMin + hu.
            double hu = (UMax - UMin) * 1e-6, hv = (VMax - VMin) * 1e-6;
            double u0 = Math.Max(UMin, u - hu), u1 = Math.Min(UMax, u + hu);
            double v0 = Math.Max(VMin, v - hv), v1 = Math.Min(VMax, v + hv);
            du = (Point(u1, v) - Point(u0, v)) * (1 / (u1 - u0));
            dv = (Point(u, v1) - Point(u, v0)) * (1 / (v1 - v0));
        }

        /// <summary>
        /// The direction follows du × dv, so reversing either parameter flips the normal.
        /// </summary>
        public Vec3 Normal(double u, double v)
        {
            Derivatives(u, v, out var du, out var dv);
            return du.Cross(dv).Normalized();
        }

        /// <summary>Closest point by a 17 × 17 grid search refined by Newton iteration.</summary>
        public void Project(Vec3 p, out double u, out double v)
        {
            // 289 evaluations that include both edges; on a tie the earlier grid point is kept.
            u = UMin; v = VMin;
            double best = double.MaxValue;
            for (int i = 0; i <= 16; i++)
                for (int j = 0; j <= 16; j++)
                {
                    double gu = UMin + (UMax - UMin) * i / 16.0;
                    double gv = VMin + (VMax - VMin) * j / 16.0;
                    double dist = (Point(gu, gv) - p).Length;
                    if (dist < best) { best = dist; u = gu; v = gv; }
                }
            ProjectFromEitherEnd(p, ref u, ref v);
        }

        /// <summary>
        /// Newton projection that, when it ends on a domain boundary, also tries starting from the
        /// opposite boundary and keeps the closer answer.
        /// </summary>
        public void ProjectFromEitherEnd(Vec3 p, ref double u, ref double v)
        {
            // Boundary tests use 1e-9 of each range.
            ProjectFrom(p, ref u, ref v);
            double tolU = (UMax - UMin) * 1e-9, tolV = (VMax - VMin) * 1e-9;
            bool atU = u <= UMin + tolU || u >= UMax - tolU;
            bool atV = v <= VMin + tolV || v >= VMax - tolV;
            if (!atU && !atV) return;

            double best = (Point(u, v) - p).Length;
            if (atU)
            {
                // Restarts Newton from the opposite u edge with the same v, and keeps that result
                // only if it is strictly closer.
                double otherU = u <= UMin + tolU ? UMax : UMin, otherV = v;
                ProjectFrom(p, ref otherU, ref otherV);
                double dist = (Point(otherU, otherV) - p).Length;
                if (dist < best) { best = dist; u = otherU; v = otherV; }
            }
            // v is tested again because the u retry may already have moved it off the edge.
            if (atV && (v <= VMin + tolV || v >= VMax - tolV))
            {
                double otherU = u, otherV = v <= VMin + tolV ? VMax : VMin;
                ProjectFrom(p, ref otherU, ref otherV);
                if ((Point(otherU, otherV) - p).Length < best) { u = otherU; v = otherV; }
            }
        }

        /// <summary>
        /// Newton projection from the given parameters; falls back to a full search when the
        /// result is neither within `tol` nor a true foot point.
        /// </summary>
        public void ProjectNear(Vec3 p, ref double u, ref double v, double tol = 1e-6)
        {
            ProjectFrom(p, ref u, ref v);
            Vec3 r = p - Point(u, v);
            double dist = r.Length;
            // Within tol, the Newton result stands.
            if (dist <= tol) return;

            Derivatives(u, v, out var du, out var dv);
            double tangential = Math.Max(Math.Abs(r.Dot(du)) / Math.Max(du.Length, 1e-300),
                                         Math.Abs(r.Dot(dv)) / Math.Max(dv.Length, 1e-300));
            // A residual lying almost along the normal marks a true foot even beyond tol. Example:
            // dist 0.5 with tangential 0.0004, which is at most 0.0005, returns here.
            if (tangential <= 1e-3 * dist) return;

            Project(p, out var gu, out var gv);
            // The grid result replaces the Newton one only when strictly closer.
            if ((Point(gu, gv) - p).Length < dist) { u = gu; v = gv; }
        }

        /// <summary>
        /// Projects a sequence of points, seeding each from the previous one unless it jumped more
        /// than a tenth of the surface size.
        /// </summary>
        public List<(double, double)> ProjectRun(IEnumerable<Vec3> pts)
        {
            var result = new List<(double, double)>();
            // u and v carry over between points; the first point always takes the full search.
            double u = 0, v = 0;
            // Example: a net diagonal of 200 gives a jump limit of 20.
            double jump = 0.1 * Size();
            Vec3? last = null;
            foreach (var pt in pts)
            {
                if (!last.HasValue || (pt - last.Value).Length > jump)
                    Project(pt, out u, out v);
                else
                    ProjectNear(pt, ref u, ref v, 1e-6);
                result.Add((u, v));
                last = pt;
            }
            return result;
        }

        /// <summary>Diagonal of the control net's bounding box, computed once.</summary>
        public double Size()
        {
            if (_size > 0) return _size;
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            for (int f = 0; f < _x.Length; f++)
            {
                minX = Math.Min(minX, _x[f]); maxX = Math.Max(maxX, _x[f]);
                minY = Math.Min(minY, _y[f]); maxY = Math.Max(maxY, _y[f]);
                minZ = Math.Min(minZ, _z[f]); maxZ = Math.Max(maxZ, _z[f]);
            }
            double dx = maxX - minX, dy = maxY - minY, dz = maxZ - minZ;
            // The floor keeps _size positive, so every later call returns the cached value and
            // ProjectRun's jump limit is never zero.
            return _size = Math.Max(1e-9, Math.Sqrt(dx * dx + dy * dy + dz * dz));
        }

        /// <summary>Newton projection from the given parameters, clamped into the knot range.</summary>
        public void ProjectFrom(Vec3 p, ref double u, ref double v)
        {
            // Unlike Foot, every step is clamped exactly to the domain, and tangents come from the
            // clipped Derivatives. An off-surface query therefore ends on the edge.
            for (int it = 0; it < 30; it++)
            {
                Derivatives(u, v, out var tu, out var tv);
                Vec3 r = Point(u, v) - p;
                double A = tu.Dot(tu), B = tu.Dot(tv), C = tv.Dot(tv), D = A * C - B * B;
                if (Math.Abs(D) < 1e-30) break;
                double rt = tu.Dot(r), rv = tv.Dot(r);
                double stepU = (C * rt - B * rv) / D, stepV = (A * rv - B * rt) / D;
                double nextU = Math.Max(UMin, Math.Min(UMax, u - stepU));
                double nextV = Math.Max(VMin, Math.Min(VMax, v - stepV));
                // Converged when both steps fall below 1e-10 of their ranges; otherwise it stops
                // after 30 passes or on a singular matrix.
                bool done = Math.Abs(nextU - u) < (UMax - UMin) * 1e-10 && Math.Abs(nextV - v) < (VMax - VMin) * 1e-10;
                u = nextU; v = nextV;
                if (done) break;
            }
        }

        /// <summary>
        /// Cumulative polyline length along the middle iso-line in one direction, at
        /// `samples` + 1 evenly spaced parameters.
        /// </summary>
        public void ArcTable(bool alongU, int samples, out double[] param, out double[] length)
        {
            param = new double[samples + 1];
            length = new double[samples + 1];
            double lo = alongU ? UMin : VMin, hi = alongU ? UMax : VMax;
            // The other parameter is fixed at the middle of its domain.
            double mid = alongU ? (VMin + VMax) / 2 : (UMin + UMax) / 2;
            Vec3 prev = default(Vec3);
            for (int i = 0; i <= samples; i++)
            {
                // Example: samples = 4 on [0, 2] gives t = 0, 0.5, 1, 1.5, 2.
                double t = lo + (hi - lo) * i / samples;
                Vec3 q = alongU ? Point(t, mid) : Point(mid, t);
                param[i] = t;
                // Sums straight chords between samples, so each entry is at most the true arc
                // length up to that parameter.
                length[i] = i == 0 ? 0 : length[i - 1] + (q - prev).Length;
                prev = q;
            }
        }

        /// <summary>Knot span containing t, clamped to the valid range.</summary>
        private static int Span(double[] knots, int k, int n, double t)
        {
            // At or past the last domain knot, t falls in span n − 1, so UMax evaluates in the
            // final non-empty span; the lower end clamps the same way.
            if (t >= knots[n]) return n - 1;
            if (t <= knots[k - 1]) return k - 1;
            // Keeps knots[lo] ≤ t < knots[hi]. Example: knots [0,0,0,0,0.5,1,1,1,1], k = 4, n = 5,
            // t = 0.7 starts at lo = 3, hi = 5; mid 4 has knot 0.5 ≤ 0.7, so it returns 4.
            int lo = k - 1, hi = n;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (t < knots[mid]) hi = mid; else lo = mid;
            }
            return lo;
        }

        private static double[] Buffer(ref double[] buffer, int k)
        {
            // Grows only, with at least 8 slots. Because the fields are ThreadStatic, each thread
            // evaluates with its own scratch.
            if (buffer == null || buffer.Length < k) buffer = new double[Math.Max(8, k)];
            return buffer;
        }

        /// <summary>The k non-zero B-spline basis functions at t in span s.</summary>
        private static void Basis(double[] knots, int k, int s, double t, double[] n, double[] left, double[] right)
        {
            // A triangular recurrence where n[r] ends as the basis value for control point s − k +
            // 1 + r. Example k = 2: n[0] = (knots[s+1] − t)/(knots[s+1] − knots[s]) and n[1] = (t
            // − knots[s])/(same).
            n[0] = 1;
            for (int j = 1; j < k; j++)
            {
                left[j] = t - knots[s + 1 - j];
                right[j] = knots[s + j] - t;
                double saved = 0;
                for (int r = 0; r < j; r++)
                {
                    double denom = right[r + 1] + left[j - r];
                    // Repeated knots make a zero denominator; that term contributes 0 instead of
                    // dividing.
                    double temp = denom == 0 ? 0 : n[r] / denom;
                    n[r] = saved + right[r + 1] * temp;
                    saved = left[j - r] * temp;
                }
                n[j] = saved;
            }
        }
    }
}
