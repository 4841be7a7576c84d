/*
 * Fits clamped cubic B-spline curves and surfaces through sampled 3-D points, respaces point grids
 * by arc length, evaluates the results, and reads and writes a binary cache record with its
 * comparison and naming helpers. BsplineFit builds a basis matrix from knots and the basis
 * function N, factors it once through Factor, then reuses it in Solve for each coordinate and for
 * each grid row or column. Surfaces are solved one direction at a time: first along u, then along
 * v on the intermediate result. BsplineLsq does the same for least-squares fits through a Cholesky
 * solver built per direction. CacheFile is independent of the fitting code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools {
/// Cubic B-splines on clamped knot vectors (multiplicity 4 at both ends, so each curve
/// starts tangent to its first chord and ends tangent to its last).
public static class BsplineFit {
	public const int Degree = 3;

	/// <summary>Clamped knot vector for <paramref name="n"/> control points (averaged uniform parameters).</summary>
	public static double[] Knots(int n, int p = Degree) {
		// Example for n = 6: t is [0, 0.2, 0.4, 0.6, 0.8, 1], so the interior knots are
		// (0.2+0.4+0.6)/3 = 0.4 and 0.6, giving [0,0,0,0,0.4,0.6,1,1,1,1]; the first p+1 entries
		// stay 0 from array initialisation.
		double[] t = Params(n);
		double[] u = new double[n + p + 1];
		for (int i = n; i < u.Length; i++)
			u[i] = 1;
		// Each interior knot averages p consecutive parameters; when n ≤ p there are no interior
		// knots and the vector is only zeros then ones.
		for (int j = 1; j <= n - p - 1; j++) {
			double s = 0;
			for (int i = j; i < j + p; i++)
				s += t[i];
			u[j + p] = s / p;
		}
		return u;
	}

	/// <summary>The parameters at which the control points are interpolated: uniform on [0, 1].</summary>
	public static double[] Params(int n) {
		double[] t = new double[n];
		for (int i = 0; i < n; i++)
			t[i] = n == 1 ? 0 : (double)i / (n - 1);
		return t;
	}

	/// <summary>
	/// Control points of the clamped cubic curve interpolating the 3-D points
	/// <paramref name="pts"/> (x, y, z per point) at uniform parameters.
	/// </summary>
	public static double[] InterpolateCurve(double[] pts) {
		int n = pts.Length / 3;
		// With fewer than four points no cubic can be built, so the points themselves are returned
		// as control points.
		if (n < Degree + 1)
			return (double[])pts.Clone();
		// The basis depends only on n, so it is factored once and the same factors serve x, y and
		// z.
		Lu lu = Factor(Basis(n));
		double[] cp = new double[pts.Length];
		double[] col = new double[n];
		for (int k = 0; k < 3; k++) {
			for (int i = 0; i < n; i++) col[i] = pts[3 * i + k];
			Solve(lu, col);
			for (int i = 0; i < n; i++) cp[3 * i + k] = col[i];
		}
		return cp;
	}

	/// <summary>
	/// Chord-length parameters for the collocation: the abscissae follow the distances between
	/// the points, and the knots are averaged from them.
	/// Returns the control points; <paramref name="knots"/> receives the knot vector.
	/// </summary>
	public static double[] InterpolateCurveChord(double[] pts, out double[] knots) {
		int n = pts.Length / 3;
		if (n < Degree + 1) {
			// Too few points for a cubic: the knot vector is built for a lower degree, but the
			// points are still returned unchanged as control points.
			knots = Knots(n, Math.Max(1, n - 1));
			return (double[])pts.Clone();
		}
		double[] t = new double[n];
		for (int i = 1; i < n; i++) {
			double ex = pts[3 * i] - pts[3 * i - 3];
			double ey = pts[3 * i + 1] - pts[3 * i - 2];
			double ez = pts[3 * i + 2] - pts[3 * i - 1];
			// t[i] is the running polyline length up to point i; for example, points 0, 3 and 4
			// units apart along a line give [0, 3, 4].
			t[i] = t[i - 1] + Math.Sqrt(ex * ex + ey * ey + ez * ez);
		}
		double total = t[n - 1];
		// All points coincide, so chord parameters are undefined; the uniform fit is used instead.
		if (total <= 0) {
			knots = Knots(n);
			return InterpolateCurve(pts);
		}
		// Nudge any coincident abscissae so the collocation matrix stays nonsingular.
		double nudge = 1e-6 * total / (n - 1);
		bool repeated = false;
		for (int i = 1; i < n && !repeated; i++)
			repeated = t[i] - t[i - 1] < nudge;
		if (repeated) {
			double[] step = new double[n];
			for (int i = 1; i < n; i++)
				step[i] = Math.Max(nudge, t[i] - t[i - 1]);
			for (int i = 1; i < n; i++)
				t[i] = t[i - 1] + step[i];
		}
		// Normalises to [0, 1]; the last value is then set exactly to 1 so that rounding cannot
		// leave it just below the end knot.
		for (int i = 1; i < n; i++) t[i] /= t[n - 1];
		t[n - 1] = 1;

		knots = new double[n + Degree + 1];
		for (int i = n; i < knots.Length; i++)
			knots[i] = 1;
		// Averaging of the abscissae.
		for (int j = 1; j <= n - Degree - 1; j++) {
			double s = 0;
			for (int i = j; i < j + Degree; i++)
				s += t[i];
			knots[j + Degree] = s / Degree;
		}

		// The dense collocation matrix is rebuilt for every call because the parameters depend on
		// the point spacing.
		double[,] m = new double[n, n];
		for (int r = 0; r < n; r++)
			for (int c = 0; c < n; c++)
				m[r, c] = N(c, Degree, t[r], knots, n);
		Lu band = Factor(m);

		double[] cp = new double[pts.Length];
		double[] col = new double[n];
		for (int k = 0; k < 3; k++) {
			for (int i = 0; i < n; i++) col[i] = pts[3 * i + k];
			Solve(band, col);
			for (int i = 0; i < n; i++) cp[3 * i + k] = col[i];
		}
		return cp;
	}

	/// <summary>
	/// Control points (nu, nv, 3) of a surface interpolating the grid of 3-D points
	/// <paramref name="q"/> (nu, nv, 3): clamped cubic along each direction, and within each
	/// direction it is the curve interpolation of that direction.
	/// </summary>
	public static double[,,] Interpolate(double[,,] q) {
		int nu = q.GetLength(0), nv = q.GetLength(1);
		// A tensor-product basis separates, so the grid system is solved as 1-D systems: columns
		// along u, then rows of that result along v. The control grid then matches the knots that
		// Evaluate rebuilds with Knots(nu) and Knots(nv).
		Lu bu = Factor(Basis(nu));
		Lu bv = Factor(Basis(nv));
		double[,,] mid = new double[nu, nv, 3];
		double[] col = new double[nu];
		for (int j = 0; j < nv; j++)
			for (int k = 0; k < 3; k++) {
				for (int i = 0; i < nu; i++) col[i] = q[i, j, k];
				Solve(bu, col);
				for (int i = 0; i < nu; i++) mid[i, j, k] = col[i];
			}
		double[,,] cp = new double[nu, nv, 3];
		double[] row = new double[nv];
		for (int i = 0; i < nu; i++)
			for (int k = 0; k < 3; k++) {
				for (int j = 0; j < nv; j++) row[j] = mid[i, j, k];
				Solve(bv, row);
				for (int j = 0; j < nv; j++) cp[i, j, k] = row[j];
			}
		return cp;
	}

	/// <summary>
	/// Control points (nu+2, nv+2, 3) of a clamped surface that meets <paramref name="q"/>
	/// (nu, nv, 3) and the given end derivatives. Along u, each column takes its end
	/// derivatives from <paramref name="du"/>; the two v-derivative rows <paramref name="dv"/>
	/// are fitted the same way with the corner derivatives <paramref name="twist"/>, and
	/// then serve as the end conditions along v.
	/// </summary>
	public static double[,,] InterpolateHermite(
		double[,,] q, double[,,] du, double[,,] dv, double[,,] twist) {
		// Shapes as indexed below: q is (n, m, 3), du is (2, m, 3) for start and end, dv is (n, 2,
		// 3), twist is (2, 2, 3); each direction gains two control points for the two derivative
		// conditions.
		int n = q.GetLength(0), m = q.GetLength(1);
		int N = n + 2, M = m + 2;
		Lu bu = Factor(HermiteBasis(n));
		Lu bv = Factor(HermiteBasis(m));

		// Along u, each column of q meets its derivative column.
		double[,,] mid = new double[N, m, 3];
		double[] col = new double[N];
		for (int j = 0; j < m; j++)
			for (int k = 0; k < 3; k++) {
				col[0] = du[0, j, k];
				for (int i = 0; i < n; i++) col[i + 1] = q[i, j, k];
				col[N - 1] = du[1, j, k];
				Solve(bu, col);
				for (int i = 0; i < N; i++) mid[i, j, k] = col[i];
			}
		// ... and the two v-derivative rows meet the corner derivatives.
		double[,,] band = new double[N, 2, 3];
		for (int side = 0; side < 2; side++)
			for (int k = 0; k < 3; k++) {
				col[0] = twist[0, side, k];
				for (int i = 0; i < n; i++) col[i + 1] = dv[i, side, k];
				col[N - 1] = twist[1, side, k];
				Solve(bu, col);
				for (int i = 0; i < N; i++) band[i, side, k] = col[i];
			}

		double[,,] cp = new double[N, M, 3];
		double[] row = new double[M];
		// Each row of the control grid is a v-system: the start derivative, the m values from the
		// u pass, then the end derivative.
		for (int i = 0; i < N; i++)
			for (int k = 0; k < 3; k++) {
				row[0] = band[i, 0, k];
				for (int j = 0; j < m; j++) row[j + 1] = mid[i, j, k];
				row[M - 1] = band[i, 1, k];
				Solve(bv, row);
				for (int j = 0; j < M; j++) cp[i, j, k] = row[j];
			}
		return cp;
	}

	/// <summary>
	/// Parameters of the samples in an endpoint-tangent fit: 0 and 1 at the ends, and
	/// (i + 1) / (n + 1) for the interior samples.
	/// </summary>
	public static double[] HermiteParams(int n) {
		double[] t = new double[n];
		// Example n = 4: [0, 0.4, 0.6, 1]; t[0] stays 0 from initialisation.
		for (int i = 1; i < n - 1; i++)
			t[i] = (i + 1.0) / (n + 1);
		t[n - 1] = 1;
		return t;
	}

	static double[,] HermiteBasis(int n) {
		int p = n + 2;
		// The knots come from Knots(p) (averaged uniform parameters), the same vector Evaluate
		// rebuilds for a grid of p control points.
		double[] knots = Knots(p);
		double[] t = HermiteParams(n);
		double[,] b = new double[p, p];
		// The first row is the start derivative of a clamped cubic, 3 / (knots[4] - 0) · (P1 -
		// P0), so only the first two columns are non-zero.
		b[0, 0] = -3.0 / knots[4];
		b[0, 1] = 3.0 / knots[4];
		for (int r = 0; r < n; r++)
			for (int c = 0; c < p; c++)
				b[r + 1, c] = N(c, Degree, t[r], knots, p);
		// The last row is the end derivative 3 / (1 - knots[p-1]) · (P[p-1] - P[p-2]), using the
		// last interior knot.
		b[p - 1, p - 2] = -3.0 / (1 - knots[p - 1]);
		b[p - 1, p - 1] = 3.0 / (1 - knots[p - 1]);
		return b;
	}

	/// <summary>When set, the interior rows are respaced too if the edge rows moved markedly.</summary>
	public static bool RowsFollowEnds = true;

	/// <summary>
	/// Spaces the grid points evenly by arc length, in place: first the two edge columns, then
	/// the two edge rows, then (when the edge rows moved markedly) the interior rows, and
	/// finally the interior columns.
	/// </summary>
	public static void EvenSpacing(double[,,] q) {
		int nu = q.GetLength(0), nv = q.GetLength(1);
		// The two lines at j = 0 and j = nv-1 are respaced first, so their end points (the grid
		// corners) are fixed before the lines across them move.
		Even(q, nu, i => (i, 0));
		Even(q, nu, i => (i, nv - 1));
		double[,,] keep = null;
		if (nu >= 3 && nv >= 3 && RowsFollowEnds)
			keep = (double[,,])q.Clone();
		Even(q, nv, j => (0, j));
		Even(q, nv, j => (nu - 1, j));
		if (keep != null) {
			// How far the edge rows moved, against the distance between them.
			bool turns = false;
			for (int j = 1; j < nv - 1 && !turns; j++) {
				double bow0 = 0, bow1 = 0, span = 0;
				for (int k = 0; k < 3; k++) {
					bow0 += Sq(q[0, j, k] - keep[0, j, k]);
					bow1 += Sq(q[nu - 1, j, k] - keep[nu - 1, j, k]);
					span += Sq(keep[nu - 1, j, k] - keep[0, j, k]);
				}
				// The squared move times (nu-1)² is compared with a quarter of the squared span,
				// so the test passes when a point moves more than half the average gap between
				// rows. Example: nu = 5 and span 4 give a gap of 1, so a move above 0.5 triggers
				// it. Collapsed spans below 1e-24 never trigger.
				turns = Math.Max(bow0, bow1) * (nu - 1) * (nu - 1) > 0.25 * span && span > 1e-24;
			}
			if (turns)
				for (int i = 1; i < nu - 1; i++) {
					// The index is copied so that each lambda reads its own value rather than the
					// shared loop variable.
					int ii = i;
					Even(q, nv, j => (ii, j));
				}
		}
		// The remaining lines run last, between end points that earlier passes have already
		// placed.
		for (int j = 1; j < nv - 1; j++) {
			int jj = j;
			Even(q, nu, i => (i, jj));
		}
	}

	// Moves the interior points of one grid line to equal arc-length steps along the polyline
	// they form. The end points stay where they are.
	static void Even(double[,,] q, int n, Func<int, (int i, int j)> at) {
		if (n < 3)
			return;
		double[][] xyz = new double[n][];
		double[] arc = new double[n];
		for (int i = 0; i < n; i++) {
			var (ii, jj) = at(i);
			// The coordinates are copied first, so the writes below never change the polyline
			// still being sampled.
			xyz[i] = new[] { q[ii, jj, 0], q[ii, jj, 1], q[ii, jj, 2] };
			if (i > 0)
				arc[i] = arc[i - 1] + Math.Sqrt(Sq(xyz[i][0] - xyz[i - 1][0]) + Sq(xyz[i][1] - xyz[i - 1][1]) + Sq(xyz[i][2] - xyz[i - 1][2]));
		}
		double len = arc[n - 1];
		if (len < 1e-12)
			return;
		int seg = 0;
		// The targets s increase, so seg only moves forward and the walk is linear. Example: arc
		// [0, 1, 3] gives s = 1.5 for i = 1, seg = 1 and f = 0.25, which places the point a
		// quarter of the way from point 1 to point 2.
		for (int i = 1; i < n - 1; i++) {
			double s = len * i / (n - 1);
			while (seg < n - 2 && arc[seg + 1] < s)
				seg++;
			double f = (s - arc[seg]) / Math.Max(1e-15, arc[seg + 1] - arc[seg]);
			var (ii, jj) = at(i);
			for (int k = 0; k < 3; k++)
				q[ii, jj, k] = xyz[seg][k] + (xyz[seg + 1][k] - xyz[seg][k]) * f;
		}
	}

	static double Sq(double x) => x * x;

	/// <summary>Point of the surface with control points <paramref name="cp"/> at parameter (u, v).</summary>
	public static double[] Evaluate(double[,,] cp, double u, double v) {
		int n = cp.GetLength(0), m = cp.GetLength(1);
		// The knots are rebuilt on every call and must match those used when cp was fitted.
		double[] uk = Knots(n), vk = Knots(m);
		double[] point = new double[3];
		for (int i = 0; i < n; i++) {
			double bu = N(i, Degree, u, uk, n);
			// Only p+1 functions are non-zero at any parameter, so zero terms are skipped along
			// with their inner loop.
			if (bu == 0) continue;
			for (int j = 0; j < m; j++) {
				double b = bu * N(j, Degree, v, vk, m);
				if (b == 0) continue;
				for (int k = 0; k < 3; k++)
					point[k] += b * cp[i, j, k];
			}
		}
		return point;
	}

	// (n x n) basis matrix at the uniform parameters.
	static double[,] Basis(int n) {
		double[] knots = Knots(n);
		double[] t = Params(n);
		double[,] b = new double[n, n];
		for (int r = 0; r < n; r++)
			for (int c = 0; c < n; c++)
				b[r, c] = N(c, Degree, t[r], knots, n);
		return b;
	}

	/// <summary>B-spline basis function i of degree p at parameter t (Cox-de Boor).</summary>
	public static double N(int i, int p, double t, double[] k, int n) {
		if (p == 0)
			return t >= k[i] && t < k[i + 1] || (t >= 1 && i == n - 1 && k[i] < k[i + 1]) ? 1 : 0;
		double d1 = k[i + p] - k[i];
		double d2 = k[i + p + 1] - k[i + 1];
		// With repeated knots a span has zero width, and the 0/0 term is taken as 0.
		double a = d1 > 0 ? (t - k[i]) / d1 * N(i, p - 1, t, k, n) : 0;
		double b = d2 > 0 ? (k[i + p + 1] - t) / d2 * N(i + 1, p - 1, t, k, n) : 0;
		return a + b;
	}

	/// <summary>LU factors, with row interchanges for the dense form.</summary>
	sealed class Lu {
		/// <summary>
		/// L below the diagonal (its unit diagonal implied) and U on and above it share one array.
		/// </summary>
		public double[,] A;
		/// <summary>
		/// Dense form only: factored row i came from original row P[i].
		/// </summary>
		public int[] P;
		/// <summary>Lower bandwidth of <see cref="A"/> when banded; -1 marks the dense form.</summary>
		public int Lower = -1;
		public int Upper = -1;
	}

	/// <summary>
	/// LU factorisation, within the band of non-zeros and without pivoting when that works
	/// (checked by solving a probe vector), otherwise dense with row pivoting.
	/// </summary>
	static Lu Factor(double[,] a) {
		int n = a.GetLength(0);
		// The factoring works on a copy so the original matrix stays available for the probe check
		// below.
		double[,] band = (double[,])a.Clone();
		int lo, up;
		if (FactorBand(band, out lo, out up)) {
			Lu f = new Lu { A = band, Lower = lo, Upper = up };
			double[] probe = new double[n], check = new double[n];
			for (int j = 0; j < n; j++)
				probe[j] = 1 + 0.37 * Math.Sin(j);
			for (int i = 0; i < n; i++)
				for (int j = 0; j < n; j++)
					check[i] += a[i, j] * probe[j];
			Solve(f, check);
			double worst = 0;
			for (int i = 0; i < n; i++)
				worst = Math.Max(worst, Math.Abs(check[i] - probe[i]));
			// Fall back to the dense factorisation when the banded one is not accurate.
			if (worst < 1e-9)
				return f;
		}
		// The dense factorisation overwrites the matrix passed in; the callers here pass freshly
		// built matrices.
		return FactorDense(a);
	}

	static bool FactorBand(double[,] a, out int lo, out int up) {
		int n = a.GetLength(0);
		lo = 0; up = 0;
		for (int i = 0; i < n; i++)
			for (int j = 0; j < n; j++)
				if (a[i, j] != 0) {
					// Bandwidths come from the non-zero pattern before elimination; without row
					// swaps no fill-in falls outside them.
					lo = Math.Max(lo, i - j);
					up = Math.Max(up, j - i);
				}
		double scale = 0;
		for (int i = 0; i < n; i++) scale = Math.Max(scale, Math.Abs(a[i, i]));
		for (int k = 0; k < n; k++) {
			// A pivot that is tiny relative to the largest diagonal entry means elimination
			// without pivoting cannot continue, so the caller switches to the dense form.
			if (Math.Abs(a[k, k]) <= 1e-12 * Math.Max(scale, 1e-300))
				return false;
			for (int i = k + 1; i <= Math.Min(n - 1, k + lo); i++) {
				if (a[i, k] == 0) continue;
				a[i, k] /= a[k, k];
				for (int j = k + 1; j <= Math.Min(n - 1, k + up); j++)
					a[i, j] -= a[i, k] * a[k, j];
			}
		}
		return true;
	}

	static Lu FactorDense(double[,] a) {
		int n = a.GetLength(0);
		int[] perm = new int[n];
		for (int i = 0; i < n; i++)
			perm[i] = i;
		for (int k = 0; k < n; k++) {
			int best = k;
			// Partial pivoting takes the row with the largest magnitude in column k, so every
			// multiplier is at most 1 in size.
			for (int i = k + 1; i < n; i++)
				if (Math.Abs(a[i, k]) > Math.Abs(a[best, k]))
					best = i;
			if (best != k) {
				for (int j = 0; j < n; j++) {
					double s = a[k, j];
					a[k, j] = a[best, j];
					a[best, j] = s;
				}
				int p = perm[k];
				perm[k] = perm[best];
				perm[best] = p;
			}
			for (int i = k + 1; i < n; i++) {
				if (a[i, k] == 0) continue;
				a[i, k] /= a[k, k];
				for (int j = k + 1; j < n; j++)
					a[i, j] -= a[i, k] * a[k, j];
			}
		}
		return new Lu { A = a, P = perm };
	}

	static void Solve(Lu lu, double[] b) {
		int n = b.Length;
		if (lu.Lower >= 0) {
			// Forward then backward substitution within the band: O(n * bandwidth).
			for (int i = 0; i < n; i++)
				for (int j = Math.Max(0, i - lu.Lower); j < i; j++)
					b[i] -= lu.A[i, j] * b[j];
			for (int i = n - 1; i >= 0; i--) {
				for (int j = i + 1; j <= Math.Min(n - 1, i + lu.Upper); j++)
					b[i] -= lu.A[i, j] * b[j];
				b[i] /= lu.A[i, i];
			}
			return;
		}
		double[] x = new double[n];
		// The row permutation recorded during factoring is applied to the right-hand side first.
		for (int i = 0; i < n; i++)
			x[i] = b[lu.P[i]];
		for (int i = 0; i < n; i++)
			for (int j = 0; j < i; j++)
				x[i] -= lu.A[i, j] * x[j];
		for (int i = n - 1; i >= 0; i--) {
			for (int j = i + 1; j < n; j++)
				x[i] -= lu.A[i, j] * x[j];
			x[i] /= lu.A[i, i];
		}
		// The solution overwrites b, as in the banded path.
		Array.Copy(x, b, n);
	}
}

/// <summary>
/// Least-squares curve/surface approximation: when more samples than control
/// points are available, the fit is the least-squares projection onto a clamped
/// uniform B-spline basis.
/// </summary>
public static class BsplineLsq {
	public static double[] UniformKnots(int n, int p) {
		// Example n = 6, p = 3: interior = 2, so the knots are [0,0,0,0,1/3,2/3,1,1,1,1], equally
		// spaced and unlike the averaged knots of BsplineFit.
		if (n < p + 1)
			throw new ArgumentException($"{n} control points are too few for degree {p}.");
		double[] knots = new double[n + p + 1];
		int interior = n - p - 1;
		for (int i = 0; i < knots.Length; i++)
			knots[i] = i <= p ? 0 : (i >= n ? 1 : (double)(i - p) / (interior + 1));
		return knots;
	}

	/// <summary>Knot span, so that knots[span] <= t < knots[span + 1] (the last data point maps to the last span).</summary>
	public static int Span(double[] knots, int n, int p, double t) {
		// t at or past the end knot maps to the last span, n-1, so the final sample has a span
		// with a non-zero basis.
		if (t >= knots[n]) return n - 1;
		if (t <= knots[p]) return p;
		int low = p, high = n, mid = (low + high) / 2;
		// Binary search keeps knots[low] ≤ t < knots[high]. Example with the knots above and t =
		// 0.5: mid = 4, and 1/3 ≤ 0.5 < 2/3, so the span is 4.
		while (t < knots[mid] || t >= knots[mid + 1]) {
			if (t < knots[mid]) high = mid; else low = mid;
			mid = (low + high) / 2;
		}
		return mid;
	}

	/// <summary>The p+1 basis functions that can be non-zero on the given span (Algorithm A2.2).</summary>
	public static double[] Basis(double[] knots, int span, int p, double t) {
		// n[j] is the value of basis function span - p + j; the values add up to 1.
		double[] n = new double[p + 1];
		double[] left = new double[p + 1], right = new double[p + 1];
		n[0] = 1;
		for (int j = 1; j <= p; j++) {
			left[j] = t - knots[span + 1 - j];
			right[j] = knots[span + j] - t;
			double saved = 0;
			for (int r = 0; r < j; r++) {
				// Triangular recurrence: each degree's values are built from the previous degree's
				// using the distances to the knots on either side of t.
				double temp = n[r] / (right[r + 1] + left[j - r]);
				n[r] = saved + right[r + 1] * temp;
				saved = left[j - r] * temp;
			}
			n[j] = saved;
		}
		return n;
	}

	/// <summary>
	/// Basis functions and derivatives up to order <paramref name="nd"/> (ders[k, j] = k-th
	/// derivative of the function span - p + j, Algorithm A2.3).
	/// </summary>
	public static double[,] BasisDerivs(double[] knots, int span, int p, double t, int nd) {
		// The upper triangle of ndu holds the basis values of each degree, and the lower triangle
		// holds knot differences reused as divisors.
		double[,] ndu = new double[p + 1, p + 1];
		double[] left = new double[p + 1], right = new double[p + 1];
		ndu[0, 0] = 1;
		for (int j = 1; j <= p; j++) {
			left[j] = t - knots[span + 1 - j];
			right[j] = knots[span + j] - t;
			double saved = 0;
			for (int r = 0; r < j; r++) {
				ndu[j, r] = right[r + 1] + left[j - r];
				double temp = ndu[r, j - 1] / ndu[j, r];
				ndu[r, j] = saved + right[r + 1] * temp;
				saved = left[j - r] * temp;
			}
			ndu[j, j] = saved;
		}
		double[,] ders = new double[nd + 1, p + 1];
		for (int j = 0; j <= p; j++)
			ders[0, j] = ndu[j, p];
		// Two alternating rows of coefficients; s1 and s2 swap after each derivative order, so
		// only the previous order is kept.
		double[,] a = new double[2, p + 1];
		for (int r = 0; r <= p; r++) {
			int s1 = 0, s2 = 1;
			a[0, 0] = 1;
			for (int k = 1; k <= nd; k++) {
				double d = 0;
				int rk = r - k, pk = p - k;
				if (r >= k) {
					a[s2, 0] = a[s1, 0] / ndu[pk + 1, rk];
					d = a[s2, 0] * ndu[rk, pk];
				}
				int j1 = rk >= -1 ? 1 : -rk;
				int j2 = r - 1 <= pk ? k - 1 : p - r;
				for (int j = j1; j <= j2; j++) {
					a[s2, j] = (a[s1, j] - a[s1, j - 1]) / ndu[pk + 1, rk + j];
					d += a[s2, j] * ndu[rk + j, pk];
				}
				if (r <= pk) {
					a[s2, k] = -a[s1, k - 1] / ndu[pk + 1, r];
					d += a[s2, k] * ndu[r, pk];
				}
				ders[k, r] = d;
				int tmp = s1; s1 = s2; s2 = tmp;
			}
		}
		// The k-th derivative is scaled by p!/(p-k)!; for p = 3 the factors are 3, 6, 6.
		int factor = p;
		for (int k = 1; k <= nd; k++) {
			for (int j = 0; j <= p; j++)
				ders[k, j] *= factor;
			factor *= p - k;
		}
		return ders;
	}

	/// <summary>Collocation (measurement) matrix: row per parameter, only p+1 non-zeros per row.</summary>
	public static double[,] Collocation(double[] t, int n, int p, double[] knots) {
		double[,] a = new double[t.Length, n];
		for (int i = 0; i < t.Length; i++) {
			int span = Span(knots, n, p, t[i]);
			double[] b = Basis(knots, span, p, t[i]);
			// Each row holds only the p+1 values of its span, placed from column span - p; all
			// other entries stay 0.
			for (int j = 0; j <= p; j++)
				a[i, span - p + j] = b[j];
		}
		return a;
	}

	/// <summary>
	/// Approximate grid data (data[i,j,xyz], on a regular rectangular parameter grid)
	/// with a control grid; the least-squares solve is done one direction at a time,
	/// first along u, then along v.
	/// </summary>
	public static double[,,] FitGrid(double[,,] q, int nu, int nv, int p) {
		int ndu = q.GetLength(0), ndv = q.GetLength(1);
		if (ndu < nu || ndv < nv)
			throw new ArgumentException("Fewer samples than control points.");
		double[] knotsU = UniformKnots(nu, p);
		double[] knotsV = UniformKnots(nv, p);
		// The samples are taken at uniform parameters, so the data must come from an evenly spaced
		// grid. Each solver is built once and reused for every column or row and coordinate.
		var solveU = Solver(Collocation(BsplineFit.Params(ndu), nu, p, knotsU));
		var solveV = Solver(Collocation(BsplineFit.Params(ndv), nv, p, knotsV));
		double[,,] mid = new double[nu, ndv, 3];
		double[] col = new double[ndu];
		for (int j = 0; j < ndv; j++)
			for (int k = 0; k < 3; k++) {
				for (int i = 0; i < ndu; i++) col[i] = q[i, j, k];
				double[] w = solveU(col);
				// Only the first nu solution values are kept, so mid has nu rows by ndv columns
				// going into the v pass.
				for (int i = 0; i < nu; i++) mid[i, j, k] = w[i];
			}
		double[,,] cp = new double[nu, nv, 3];
		double[] row = new double[ndv];
		for (int i = 0; i < nu; i++)
			for (int k = 0; k < 3; k++) {
				for (int j = 0; j < ndv; j++) row[j] = mid[i, j, k];
				double[] w = solveV(row);
				for (int j = 0; j < nv; j++) cp[i, j, k] = w[j];
			}
		return cp;
	}

	/// <summary>
	/// Least squares solver for a collocation matrix, via the normal equations
	/// A'A c = A'y with the Cholesky factor stored in the lower triangle of A'A.
	/// </summary>
	static Func<double[], double[]> Solver(double[,] a) {
		int ndata = a.GetLength(0), n = a.GetLength(1);
		// l first holds the lower triangle of A'A, then is turned in place, column by column, into
		// its Cholesky factor.
		double[,] l = new double[n, n];
		for (int i = 0; i < n; i++)
			for (int j = 0; j <= i; j++) {
				double s = 0;
				for (int k = 0; k < ndata; k++)
					s += a[k, i] * a[k, j];
				l[i, j] = s;
			}
		for (int i = 0; i < n; i++) {
			double d = l[i, i];
			for (int k = 0; k < i; k++)
				d -= l[i, k] * l[i, k];
			// A non-positive pivot means A'A is not positive definite, for example when some
			// control point has no sample inside its support.
			if (d <= 0)
				throw new InvalidOperationException("The fit is singular (too few samples per span).");
			l[i, i] = Math.Sqrt(d);
			for (int j = i + 1; j < n; j++) {
				double s = l[j, i];
				for (int k = 0; k < i; k++)
					s -= l[j, k] * l[i, k];
				l[j, i] = s / l[i, i];
			}
		}
		// The closure keeps a and the factor; each call forms A'y, then solves L z = A'y and L' c
		// = z, and returns the nu or nv control values.
		return y => {
			double[] rhs = new double[n];
			for (int i = 0; i < n; i++) {
				double s = 0;
				for (int k = 0; k < ndata; k++)
					s += a[k, i] * y[k];
				rhs[i] = s;
			}
			for (int i = 0; i < n; i++) {
				double s = rhs[i];
				for (int k = 0; k < i; k++)
					s -= l[i, k] * rhs[k];
				rhs[i] = s / l[i, i];
			}
			for (int i = n - 1; i >= 0; i--) {
				double s = rhs[i];
				for (int k = i + 1; k < n; k++)
					s -= l[k, i] * rhs[k];
				rhs[i] = s / l[i, i];
			}
			return rhs;
		};
	}
}

/// <summary>
/// Layout, in order: magic and format numbers, Version, Exact, the count and doubles of Values,
/// ResultKind, ResultText, then the body count and each body as an Int64 length followed by its
/// bytes. Strings use BinaryWriter's length prefix.
/// </summary>
public sealed class CacheFile {
	public const int Format = 1;
	private const int Magic = 0x43505753;

	public string Version = "";
	public string Exact = "";
	public double[] Values = new double[0];
	public string ResultKind = "";
	public string ResultText = "";
	/// <summary>Generated geometry of a rebuild result, one entry per body.</summary>
	public List<byte[]> Bodies = new List<byte[]>();

	public static void Write(Stream stream, CacheFile f) {
		// The writer is not disposed, so the stream stays open; Flush pushes buffered data into
		// it.
		BinaryWriter w = new BinaryWriter(stream, Encoding.UTF8);
		w.Write(Magic);
		w.Write(Format);
		w.Write(f.Version ?? "");
		w.Write(f.Exact ?? "");
		w.Write(f.Values.Length);
		foreach (double v in f.Values)
			w.Write(v);
		w.Write(f.ResultKind ?? "");
		w.Write(f.ResultText ?? "");
		w.Write(f.Bodies.Count);
		foreach (byte[] b in f.Bodies) {
			w.Write((long)b.Length);
			w.Write(b);
		}
		w.Flush();
	}

	/// <summary>
	/// Reads only up to Values and leaves the result text and bodies unread.
	/// </summary>
	public static CacheFile ReadHeader(Stream stream) => Read(stream, false);
	public static CacheFile Read(Stream stream) => Read(stream, true);

	static CacheFile Read(Stream stream, bool whole) {
		try {
			BinaryReader r = new BinaryReader(stream, Encoding.UTF8);
			// Any mismatch in the magic or format number makes the record unusable and returns
			// null, not an exception.
			if (r.ReadInt32() != Magic || r.ReadInt32() != Format)
				return null;
			CacheFile f = new CacheFile { Version = r.ReadString(), Exact = r.ReadString() };
			int n = r.ReadInt32();
			// Counts outside these ranges are rejected before allocation, so a corrupt length
			// cannot request a huge array.
			if (n < 0 || n > 10000000)
				return null;
			f.Values = new double[n];
			for (int i = 0; i < n; i++)
				f.Values[i] = r.ReadDouble();
			if (!whole)
				return f;
			f.ResultKind = r.ReadString();
			f.ResultText = r.ReadString();
			int bodies = r.ReadInt32();
			if (bodies < 0 || bodies > 100000)
				return null;
			for (int i = 0; i < bodies; i++) {
				long len = r.ReadInt64();
				if (len < 0 || len > int.MaxValue)
					return null;
				byte[] data = r.ReadBytes((int)len);
				// A short read means the file was truncated.
				if (data.Length != len)
					return null;
				f.Bodies.Add(data);
			}
			return f;
		} catch (EndOfStreamException) {
			return null;
		} catch (IOException) {
			return null;
		} catch (ArgumentException) {
			// A corrupt file; treated as unusable, not fatal.
			return null;
		}
	}

	/// <summary>
	/// Worst relative per-component difference between two analysis vectors, against
	/// per-component tolerances. A value above 1 means out of tolerance (the scan stops
	/// there). A difference in where a result became undefined (NaN) counts as 2.
	/// </summary>
	public static double Off(double[] a, double[] b, IList<double> tolerances) {
		// Mismatched or missing inputs return infinity, which always counts as out of tolerance.
		if (a == null || b == null || a.Length != b.Length || tolerances == null || tolerances.Count != a.Length)
			return double.PositiveInfinity;
		double worst = 0;
		// The scan stops once worst exceeds 1, so a returned value above 1 need not be the
		// largest. Example: a = [1.0, 2.0], b = [1.1, 2.0] and tolerances [0.2, 1] give 0.5.
		for (int i = 0; i < a.Length && worst <= 1; i++)
			worst = Math.Max(worst, double.IsNaN(a[i]) || double.IsNaN(b[i])
				? (double.IsNaN(a[i]) && double.IsNaN(b[i]) ? 0 : 2)
				: a[i] == b[i] ? 0 : Math.Abs(a[i] - b[i]) / tolerances[i]);
		return worst;
	}

	/// <summary>
	/// File name for a signature: an FNV-1a style hash of the key text plus the write time
	/// in 100 ns ticks.
	/// </summary>
	public static string NameFor(string exact, DateTime utc) {
		ulong h = 1469598103934665603UL;
		string s = exact ?? "";
		// The hash runs over UTF-16 code units, not UTF-8 bytes, so it matches only hashes
		// computed the same way.
		for (int i = 0; i < s.Length; i++) {
			h ^= s[i];
			h *= 1099511628211UL;
		}
		// Both parts are 16 uppercase hex digits, so names for the same key sort by write time.
		return $"{h:X16}-{utc.Ticks:X16}.swpc";
	}

	/// <summary>
	/// The part of a signature that identifies the feature: everything up to and including
	/// the last separator.
	/// </summary>
	public static string FeatureOf(string exact) {
		int i = (exact ?? "").LastIndexOf('|');
		// Example: "a|b|c" gives "a|b|"; text without '|' is returned whole; null gives "".
		return i >= 0 ? exact.Substring(0, i + 1) : (exact ?? "");
	}
}
}
