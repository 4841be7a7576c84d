using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using static System.Math;

namespace AdvancedSurfaceTools
{
	/// <summary>Rebuilds a messy set of 2D drawing entities as clean, exact geometry.  See
	/// <see cref="Clean"/>.</summary>
	public static class SketchClean
	{
		// ------------------------------------------------------------------
		// Geometry helpers
		// ------------------------------------------------------------------

		static double Cross(Vec2 a, Vec2 b) { return a.X * b.Y - a.Y * b.X; }
		static double Dot(Vec2 a, Vec2 b) { return a.X * b.X + a.Y * b.Y; }

		/// <summary>Centre of the arc spanning a→b with the given bulge.  Exact.</summary>
		public static Vec2 ArcCenter(Vec2 a, Vec2 b, double bulge)
		{
			Vec2 d = b - a;
			double len = d.Length;
			// A zero chord or a zero bulge has no circle.  The chord midpoint is returned so that
			// callers never divide by zero.
			if (len < 1e-300 || Abs(bulge) < 1e-300) return Vec2.Lerp(a, b, 0.5);
			Vec2 m = new Vec2(-d.Y / len, d.X / len);
			// Offset from the chord midpoint along the left normal is the sagitta form: with h =
			// len/2, the distance is h·(1 − bulge²)/(2·bulge).  For bulge 1 (a half circle) it is
			// zero, so the centre sits on the chord.
			return Vec2.Lerp(a, b, 0.5) + m * (len / 2 * (1 - bulge * bulge) / (2 * bulge));
		}

		/// <summary>Radius of the arc spanning a→b with the given bulge.  Exact.</summary>
		public static double ArcRadius(Vec2 a, Vec2 b, double bulge)
		{
			double chord = (b - a).Length, q = Abs(bulge);
			// r = chord·(1 + q²)/(4q).  For example, chord 2 and bulge 1 give r = 2·2/4 = 1.  A
			// zero bulge is a straight line, so the radius is infinite.
			return q < 1e-300 ? double.PositiveInfinity : chord * (1 + q * q) / (4 * q);
		}

		static double DistToSegment(Vec2 p, Vec2 a, Vec2 b)
		{
			Vec2 ab = b - a;
			double l2 = Dot(ab, ab);
			if (l2 < 1e-300) return (p - a).Length;
			// The projection is clamped to [0, 1], so points beyond either end are measured to
			// that end and not to the infinite line.
			double t = Max(0, Min(1, Dot(p - a, ab) / l2));
			return (p - (a + ab * t)).Length;
		}

		/// <summary>Signed turning from a→b→c, in (−π, π].</summary>
		static double Turn(Vec2 a, Vec2 b, Vec2 c)
		{
			Vec2 u = b - a, v = c - b;
			return Atan2(Cross(u, v), Dot(u, v));
		}

		static bool LineFits(Vec2[] p, int i, int j, double tol, out double dev)
		{
			dev = 0;
			Vec2 o = p[i];
			Vec2 d = p[j] - o;
			double len = d.Length;
			if (len < 1e-300) return false;
			d *= 1 / len;
			double lastS = 0;
			// Two rejections, not one: a point may not stray from the chord, and
			// it may not double back along it or run past either end.
			for (int k = i + 1; k < j; k++)
			{
				Vec2 t = p[k] - o;
				double s = Dot(t, d);
				double off = Abs(Cross(d, t));
				// The allowed backward step is tol, so jitter along the chord still passes.  A
				// point more than tol behind the furthest one reached so far means the path
				// reverses.
				if (off > tol || s < lastS - tol || s > len + tol) return false;
				// The running maximum is kept instead of s, so a point that falls back slightly
				// within tol does not lower the bar for the next one.
				lastS = Max(lastS, s);
				if (off > dev) dev = off;
			}
			return true;
		}

		/// <summary>Fits p[i..j] with one arc from the first point to the last.  Every
		/// interior point must turn the same way and lie within tol of the circle; pass
		/// <paramref name="via"/> to derive the bulge from that point alone.
		/// Signed, so a left turn can never pass for a right one.</summary>
		static bool ArcFits(Vec2[] p, int i, int j, double tol, out double bulge, out double dev, int via = -1)
		{
			bulge = 0;
			dev = 0;
			Vec2 a = p[i], b = p[j];
			if (j - i < 2 || (b - a).Length < 1e-12) return false;

			double turn = 0, tw = 0;
			int sign = 0;
			for (int k = i + 1; k < j; k++)
			{
				Vec2 u = a - p[k], v = b - p[k];
				double c = Cross(u, v);
				double wp = u.Length * v.Length;
				if (wp < 1e-300) return false;
				// This sign is inverted on purpose.  Seen from an interior point, the cross of
				// (a−p, b−p) is negative when the path turns left, so sign +1 means a left
				// (counter-clockwise) arc and matches a positive bulge.
				int sg = c < 0 ? 1 : c > 0 ? -1 : 0;
				if (sg == 0 || (sign != 0 && sg != sign)) return false;   // collinear, or wobbles
				sign = sg;
				if (via < 0 || k == via)
				{
					// The inscribed angle at p is Atan2(|c|, dot).  The arc's sweep is 2π minus
					// twice that angle.  For example, a half circle has an inscribed angle of π/2,
					// which gives a sweep of π.
					double unwrapped = 2 * PI - 2 * Atan2(Abs(c), Dot(u, v));   // the sweep this point implies
					// Each point's estimate is weighted by |u|·|v|.  Points near either end, where
					// the angle is ill-conditioned, count for little.
					turn += unwrapped * wp;
					tw += wp;
				}
			}

			// tw is never zero when the loop ends.  Every interior point returns early on wp ≈ 0,
			// and when via is given, via is one of the interior points.
			double theta = turn / tw;
			// A sweep at or near a full turn cannot be drawn as one bulge arc, because tan(θ/4)
			// would approach 1 with both ends coinciding.
			if (theta <= 0 || theta >= 2 * PI - 1e-6) return false;
			// bulge = tan(sweep/4).  For example, a half circle (sweep π) gives bulge 1.
			bulge = Tan(theta / 4) * sign;

			Vec2 center = ArcCenter(a, b, bulge);
			double r = ArcRadius(a, b, bulge);
			for (int k = i + 1; k <= j; k++)
			{
				if (k < j)
				{   // the end point lies on the circle by construction
					double d = Abs((p[k] - center).Length - r);
					if (d > tol) return false;
					if (d > dev) dev = d;
				}
				// strictly forward around the circle, not merely a left turn:
				// a shallow reverse arc is still all left turns
				if (Cross(p[k - 1] - center, p[k] - center) * sign <= 0) return false;
			}
			return true;
		}

		/// <summary>Least-squares circle through the first n points, at least five; fails
		/// unless every point lies within tol of it and the points go round it once.</summary>
		static bool CircleFits(Vec2[] p, int n, double tol, out Vec2 center, out double radius, out double dev)
		{
			center = default(Vec2);
			radius = dev = 0;
			// Fewer than five points leave too few to both fit a circle and test it.
			if (n < 5) return false;
			double cx = 0, cy = 0;
			for (int i = 0; i < n; i++) { cx += p[i].X; cy += p[i].Y; }
			cx /= n; cy /= n;
			double Suu = 0, Suv = 0, Svv = 0, Suuu = 0, Svvv = 0, Suvv = 0, Svuu = 0;
			for (int i = 0; i < n; i++)
			{
				double u = p[i].X - cx, v = p[i].Y - cy;
				Suu += u * u; Suv += u * v; Svv += v * v;
				Suuu += u * u * u; Svvv += v * v * v; Suvv += u * v * v; Svuu += v * u * u;
			}
			// The determinant of the centred second moments is zero when the points are all
			// collinear (or coincident), and then there is no circle to fit.
			double d = Suu * Svv - Suv * Suv;
			if (Abs(d) < 1e-300) return false;
			double A = 0.5 * (Suuu + Suvv), B = 0.5 * (Svvv + Svuu);
			double a = (A * Svv - B * Suv) / d, b = (B * Suu - A * Suv) / d;
			// This is the algebraic (Kåsa) solution in centred coordinates: r² = a² + b² + (Suu +
			// Svv)/n.
			radius = Sqrt(a * a + b * b + (Suu + Svv) / n);
			center = new Vec2(cx + a, cy + b);
			double turn = 0;
			for (int i = 0; i < n; i++)
			{
				double dev2 = Abs((p[i] - center).Length - radius);
				if (dev2 > tol) return false;
				if (dev2 > dev) dev = dev2;
				Vec2 q = p[(i + 1) % n];
				turn += Atan2(Cross(p[i] - center, q - center), Dot(p[i] - center, q - center));
			}
			// The summed turning about the centre must be one full turn.  An arc, or a path that
			// doubles back, sums to less.  A path that winds twice sums to more.
			return Abs(Abs(turn) - 2 * PI) < 0.01;
		}

		// ------------------------------------------------------------------
		// Entry point
		// ------------------------------------------------------------------

		static int Find(int[] uf, int i) { while (uf[i] != i) { uf[i] = uf[uf[i]]; i = uf[i]; } return i; }

		// ------------------------------------------------------------------
		// The mutable picture the pipeline works on
		// ------------------------------------------------------------------

		sealed class Item
		{
			public CleanKind Kind;
			public double Bulge;                  // arcs
			public Vec2 Center;                   // circles
			public double Radius;
			public Vec2[] Inner;                  // spline interior, as given
			public string Layer;
			public bool Dead;
			/// <summary>
			/// The deviation that the arc fit absorbed.  TryJoin adds it to the fit budget, so
			/// neighbouring noisy arcs can still merge.
			/// </summary>
			public double Slack;                  // a fitted arc's absorbed noise
			public Vec2[] Src;                    // the noisy chain it was fitted through
			public bool HasEnds { get { return Ia >= 0; } }
			/// <summary>
			/// Ia and Ib index into Ctx.V once the points are welded (pool indices before that).
			/// -1 means the item is a free closed circle or loop.
			/// </summary>
			public int Ia = -1, Ib = -1;
			/// <summary>
			/// A guess is a fitted shape whose source chain is kept in Src.  MergeUnsure may turn a
			/// run of guesses back into one spline.
			/// </summary>
			public bool Sure = true;              // its shape is certain, not a guess
		}

		sealed class Ctx
		{
			public CleanSettings S;
			public double Tol;
			public double Fit;
			public double MaxTurn;
			public List<Vec2> V;                  // the welded vertex pool
			public CleanResult R;

			public void Dev(double d) { if (d > R.MaxDeviation) R.MaxDeviation = d; }
		}

		/// <summary>Points bucketed by square cells of one step.</summary>
		sealed class Grid
		{
			readonly double _g;
			readonly Dictionary<(int, int), List<int>> _cells = new Dictionary<(int, int), List<int>>();

			public Grid(double g) { _g = g; }

			public double Step { get { return _g; } }

			public void Add(Vec2 p, int id)
			{
				// The cell size equals the step, so any two points within one step of each other
				// fall in the same or adjacent cells, and Near finds them.
				var key = ((int)Floor(p.X / _g), (int)Floor(p.Y / _g));
				if (!_cells.TryGetValue(key, out List<int> list)) _cells[key] = list = new List<int>();
				// Only a repeat of the id just added is skipped.  Sampling a shape densely would
				// otherwise fill a cell with one id over and over.
				if (list.Count == 0 || list[list.Count - 1] != id) list.Add(id);
			}

			/// <summary>Ids in the point's cell and the eight around it.</summary>
			public IEnumerable<int> Near(Vec2 p)
			{
				int x = (int)Floor(p.X / _g), y = (int)Floor(p.Y / _g);
				for (int i = -1; i <= 1; i++)
					for (int j = -1; j <= 1; j++)
						if (_cells.TryGetValue((x + i, y + j), out List<int> list))
							foreach (int id in list) yield return id;
			}
		}

		/// <summary>One output piece, between two pool vertices.</summary>
		sealed class Seg
		{
			public CleanKind Kind;
			public double Bulge;
			public Vec2 Center;
			public double Radius;
			public Vec2[] Inner;
			public string Layer;
			public double Slack;
			public Vec2[] Src;
			public int From = -1, To = -1;
			public int Facets = 1;
			public bool Sure = true;
		}

		/// <summary>Rebuilds <paramref name="input"/> as exact geometry with every endpoint
		/// welded.  Tolerances are relative to the drawing's size unless given absolutely.</summary>
		public static CleanResult Clean(IEnumerable<CleanEntity> input, CleanSettings settings = null)
		{
			// The stopwatch laps below only fill the Timing text.  They do not affect the result.
			Ctx c = new Ctx { S = settings ?? new CleanSettings(), R = new CleanResult() };

			List<CleanEntity> ents = input.Where(e => e != null).ToList();
			c.R.Size = Size(ents);
			// A tolerance given explicitly wins.  Otherwise it scales with the drawing size and is
			// rounded to a nice value in [1e-4, 0.01].
			c.Tol = c.S.Tolerance > 0 ? c.S.Tolerance : CleanSettings.Nice(c.R.Size * c.S.RelativeTolerance, 1e-4, 0.01);
			// The fit tolerance is never below the weld tolerance, so a join made by welding can
			// always be refitted.
			c.Fit = Max(c.S.FitTolerance > 0 ? c.S.FitTolerance : CleanSettings.Nice(c.R.Size * c.S.RelativeFit, 1e-3, 0.1), c.Tol);
			c.R.Tolerance = c.Tol;
			c.R.FitTolerance = c.Fit;
			c.MaxTurn = c.S.MaxFacetAngleDeg * PI / 180;

			List<Item> items = new List<Item>();
			List<Vec2> pool = new List<Vec2>();
			var watch = Stopwatch.StartNew();
			void Lap(string what) { c.R.Timing += $"{what} {watch.Elapsed.TotalMilliseconds:0} "; watch.Restart(); }

			// 1. Read.  Splines that are really a line, an arc or a circle become one.
			foreach (CleanEntity e in ents)
			{
				c.R.Before++;
				// A spline is tested first as a line, an arc or a circle.  Null means it has too
				// few points, and it is counted as zero length.
				CleanEntity cf = e.Kind == CleanKind.Spline ? Recognize(e, c) : e;
				if (cf == null) { c.R.ZeroLength++; continue; }
				Item it = new Item { Kind = cf.Kind, Layer = cf.Layer, Bulge = cf.Bulge, Center = cf.Center, Radius = cf.Radius, Slack = cf.Slack, Src = cf.Src, Sure = cf.Sure };
				switch (cf.Kind)
				{
					case CleanKind.Line:
					case CleanKind.Arc:
						// The NaN check catches degenerate arcs whose length cannot be computed.
						if (cf.Length < c.Tol || double.IsNaN(cf.Length)) { c.R.ZeroLength++; continue; }
						if (cf.Kind == CleanKind.Arc) { it.Center = cf.ArcCenter; it.Radius = cf.ArcRadius; }
						it.Ia = pool.Count; pool.Add(cf.A);
						it.Ib = pool.Count; pool.Add(cf.B);
						break;

					case CleanKind.Circle:
						if (cf.Radius < c.Tol) { c.R.ZeroLength++; continue; }
						break;

					default:    // a spline that stayed a spline
						if (cf.Points == null || cf.Points.Length < 2 || cf.Length < c.Tol) { c.R.ZeroLength++; continue; }
						// More than three points are required.  A closed spline with fewer would
						// be only two distinct points, so it is taken as open.
						if ((cf.Points[0] - cf.Points[cf.Points.Length - 1]).Length <= c.Tol && cf.Points.Length > 3)
						{   // a closed spline is a loop of its own
							it.Inner = (Vec2[])cf.Points.Clone();
							// The last point is set exactly to the first, so the loop closes
							// without a gap.
							it.Inner[it.Inner.Length - 1] = it.Inner[0];
						}
						else
						{
							// An open spline keeps only its interior.  Its ends go into the pool,
							// so they are welded like any other endpoint.
							it.Inner = cf.Points.Skip(1).Take(cf.Points.Length - 2).ToArray();
							it.Ia = pool.Count; pool.Add(cf.Points[0]);
							it.Ib = pool.Count; pool.Add(cf.Points[cf.Points.Length - 1]);
						}
						break;
				}
				items.Add(it);
			}

			Lap("read");
			// 2. Weld.  Every endpoint collapses to one vertex before anything
			// downstream runs, so nothing downstream can miss a join.
			int merged;
			// Welding must run before Collapse and CloseGaps.  Both compare vertex indices, not
			// positions.
			int[] canon = Weld(pool, c.Tol, out c.V, out merged);
			c.R.PointsMerged = merged;
			foreach (Item it in items)
				if (it.HasEnds) { it.Ia = canon[it.Ia]; it.Ib = canon[it.Ib]; }
			Collapse(items, c);
			// Gap closing welds ends, and that can make an item's two ends one vertex, so Collapse
			// runs again.
			if (c.S.GapTolerance > c.Tol)
			{
				CloseGaps(items, c);
				Collapse(items, c);
			}

			// A negative MinDetail turns detail removal off.  Otherwise it is never finer than the
			// fit tolerance.
			double minDetail = c.S.MinDetail < 0 ? 0 : Max(c.S.MinDetail, c.Fit);
			c.R.MinDetail = minDetail;

			// 3. A loop finer than the fit is the thing being removed, not picture
			//    worth restating -- decided while the loops are still whole.
			if (minDetail > c.Tol)
			{   // Nested levels: the tiniest details first, then larger ones up to
				// the full threshold.
				foreach (double level in new double[] { 1.0 / 64, 1.0 / 16, 1.0 / 4, 1 })
					if (minDetail * level > c.Tol)
					{
						RemoveDetails(items, c, minDetail * level);
						Collapse(items, c);
					}
			}

			Lap("weld+details");
			// 4. Duplicates, and partial overlaps once they are done.
			RemoveOverlaps(items, c);
			// Removing overlaps can leave new short runs or loops, so details are checked once
			// more when anything was merged.
			if (minDetail > c.Tol && c.R.Duplicates + c.R.Overlaps > 0)
			{
				RemoveDetails(items, c, minDetail);
				Collapse(items, c);
			}

			Lap("overlaps");
			// 5. Join what is left into runs, recognise each run, and write it out.
			List<Seg> pieces = Chains(items.Where(i => !i.Dead).ToList(), c);
			Lap("chains");

			// Snapping moves vertices, and RoundRadii reads the moved positions, so SnapAxes runs
			// first.
			if (c.S.SnapAxes) SnapAxes(pieces, c);
			if (c.S.RoundRadii) RoundRadii(pieces, c);

			Lap("exact");
			Finish(pieces, c);
			Lap("finish");
			return c.R;
		}

		/// <summary>Extent of the drawing; zero when there is nothing to measure.</summary>
		public static double Size(IEnumerable<CleanEntity> entities)
		{
			// The extremes start inverted.  With nothing seen, x1 < x0 and the size is zero.
			double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
			void Box(Vec2 p)
			{
				x0 = Min(x0, p.X); y0 = Min(y0, p.Y);
				x1 = Max(x1, p.X); y1 = Max(y1, p.Y);
			}
			foreach (CleanEntity e in entities)
			{
				if (e.Kind == CleanKind.Circle)
				{
					Box(e.Center + new Vec2(e.Radius, e.Radius));
					Box(e.Center - new Vec2(e.Radius, e.Radius));
				}
				else if (e.Kind == CleanKind.Spline)
				{
					if (e.Points != null) foreach (Vec2 p in e.Points) Box(p);
				}
				else
				{
					Box(e.A);
					Box(e.B);
					// An arc can bulge outside its chord.  Its midpoint is added to the box,
					// though a wider arc may still reach beyond the box.
					if (e.Kind == CleanKind.Arc) Box(e.PointAt(0.5));
				}
			}
			return x1 < x0 ? 0 : Max(x1 - x0, y1 - y0);
		}

		static CleanEntity Recognize(CleanEntity e, Ctx c)
		{
			Vec2[] p = e.Points;
			if (p == null || p.Length < 2) return null;
			int n = p.Length;

			// Open polyline that is really one line, or one arc.
			if ((p[0] - p[n - 1]).Length > c.Tol)
			{
				if (LineFits(p, 0, n - 1, c.Fit, out double ld))
				{
					if (n > 2) { c.R.SplinesSimplified++; c.Dev(ld); }
					CleanEntity line = CleanEntity.Line(p[0], p[n - 1], e.Layer);
					// Sure only when the polyline was straight to a relative 1e-5 of its length.
					// Otherwise the line stays a guess that can revert to a spline.
					if (n > 2) { line.Src = p; line.Sure = ld <= 1e-5 * (p[n - 1] - p[0]).Length + 1e-9; }
					return line;
				}
				// The tolerance is unlimited here, and the bulge is taken from the middle point
				// alone.  The deviation is judged afterwards against a bar that depends on size.
				if (n >= 4 && c.S.RecognizeArcs && ArcFits(p, 0, n - 1, double.MaxValue, out double b0, out double ad, n / 2))
				{
					// h is the sagitta: half the chord times the bulge.
					double h = (p[n - 1] - p[0]).Length / 2 * Abs(b0);
					// Deep arcs may deviate by 0.12 % of their sagitta.  The sagitta must exceed
					// the fit tolerance, or a line would have served.
					if (ad <= Max(c.Fit, 0.0012 * h) && h > c.Fit)
					{
						c.R.SplinesSimplified++;
						c.Dev(ad);
						CleanEntity a = CleanEntity.Arc(p[0], p[n - 1], b0, e.Layer);
						// The slack is what the arc absorbed beyond the fit budget, doubled,
						// because the deviation may fall on either side.
						a.Slack = Max(0, 2 * ad - c.Fit);
						a.Src = p;
						// Arcs sweeping under 30° are too shallow to be sure of.
						a.Sure = Abs(a.SweepRad) >= PI / 6;
						return a;
					}
				}
				return e;
			}

			// Closed: only a whole circle is recognised here.
			if (n > 5 && c.S.RecognizeArcs && CircleFits(p, n - 1, c.Fit, out Vec2 cen, out double r, out double dev))
			{
				if (r >= c.Tol)
				{
					c.R.SplinesSimplified++;
					c.Dev(dev);
					return CleanEntity.Circle(cen, r, e.Layer);
				}
			}
			return e;
		}

		// ------------------------------------------------------------------
		// 2. Weld
		// ------------------------------------------------------------------

		/// <summary>Groups coincident points by grid cell; returns (point → group index, in
		/// order of first appearance) and the merged vertex list.</summary>
		static int[] Weld(List<Vec2> pts, double tol, out List<Vec2> verts, out int merged)
		{
			int n = pts.Count;
			int[] uf = new int[n];
			for (int i = 0; i < n; i++) uf[i] = i;

			var g = new Grid(tol);
			for (int i = 0; i < n; i++)
			{
				foreach (int j in g.Near(pts[i]))
					if ((pts[i] - pts[j]).Length <= tol) uf[Find(uf, i)] = Find(uf, j);
				g.Add(pts[i], i);
			}

			// Each group's vertex is the mean of its members, or its first member
			// itself when no member lies off it.
			var parent = new Dictionary<int, int>();
			var sum = new List<double>(); var sum2 = new List<double>();
			var cnt = new List<int>(); var moved = new List<bool>(); var seed = new List<Vec2>();
			int[] mapped = new int[n];
			for (int i = 0; i < n; i++)
			{
				int r = Find(uf, i);
				if (!parent.TryGetValue(r, out int gi)) { parent[r] = gi = cnt.Count; sum.Add(0); sum2.Add(0); cnt.Add(0); moved.Add(false); seed.Add(pts[i]); }
				sum[gi] += pts[i].X; sum2[gi] += pts[i].Y; cnt[gi]++;
				// moved records whether any member differs from the first.  A group of exact
				// copies keeps its bit-exact position and is not counted as merged.
				if ((pts[i] - seed[gi]).Length > 1e-12) moved[gi] = true;
				mapped[i] = gi;
			}
			verts = new List<Vec2>(cnt.Count);
			merged = 0;
			for (int i = 0; i < cnt.Count; i++)
			{
				verts.Add(moved[i] ? new Vec2(sum[i] / cnt[i], sum2[i] / cnt[i]) : seed[i]);
				if (moved[i]) merged++;
			}
			return mapped;
		}

		// ------------------------------------------------------------------
		// 3. Collapse, close, smooth, de-duplicate
		// ------------------------------------------------------------------

		static void Collapse(List<Item> items, Ctx c)
		{
			foreach (Item it in items)
			{
				if (it.Dead || !it.HasEnds || it.Ia != it.Ib) continue;
				switch (it.Kind)
				{
					case CleanKind.Line:
						it.Dead = true; c.R.ZeroLength++;
						break;

					case CleanKind.Arc:
						// An arc whose ends weld together is kept as a circle only when it was a
						// major arc (|bulge| > 1) of real size.
						if (Abs(it.Bulge) > 1 && it.Radius >= c.Tol) { it.Kind = CleanKind.Circle; it.Ia = it.Ib = -1; }
						else { it.Dead = true; c.R.ZeroLength++; }
						break;

					case CleanKind.Spline:
						// A closed spline needs at least three interior points to make a loop.
						if (it.Inner.Length < 3) { it.Dead = true; c.R.ZeroLength++; break; }
						Vec2[] closedPts = new Vec2[it.Inner.Length + 2];
						closedPts[0] = closedPts[closedPts.Length - 1] = c.V[it.Ia];
						Array.Copy(it.Inner, 0, closedPts, 1, it.Inner.Length);
						it.Inner = closedPts;
						it.Ia = it.Ib = -1;
						break;
				}
			}
		}

		static int[] Degrees(List<Item> items, int vertices)
		{
			int[] d = new int[vertices];
			foreach (Item it in items)
				if (!it.Dead && it.HasEnds) { d[it.Ia]++; d[it.Ib]++; }
			return d;
		}

		/// <summary>Joins dangling ends that stop just short -- the <i>Join Gap</i>.</summary>
		static void CloseGaps(List<Item> items, Ctx c)
		{
			int[] deg = Degrees(items, c.V.Count);
			// Only vertices of degree 1, the open ends, are candidates for closing.
			List<int> dangling = Enumerable.Range(0, c.V.Count).Where(v => deg[v] == 1).ToList();
			if (dangling.Count < 2) return;

			Dictionary<int, Item> owner = new Dictionary<int, Item>();
			foreach (Item it in items)
				if (!it.Dead && it.HasEnds)
				{
					if (deg[it.Ia] == 1) owner[it.Ia] = it;
					if (deg[it.Ib] == 1) owner[it.Ib] = it;
				}

			Grid g = new Grid(c.S.GapTolerance);
			foreach (int v in dangling) g.Add(c.V[v], v);

			int Partner(int v)
			{
				int best = -1;
				double bd = c.S.GapTolerance;
				foreach (int u in g.Near(c.V[v]))
				{
					// Ends of the same item are never joined, so a short open item is not closed
					// onto itself.
					if (u == v || owner[u] == owner[v]) continue;
					double dist = (c.V[u] - c.V[v]).Length;
					if (dist <= bd) { bd = dist; best = u; }
				}
				return best;
			}

			var merge = new Dictionary<int, int>();
			foreach (int v in dangling)
			{
				if (merge.ContainsKey(v)) continue;
				int u = Partner(v);
				// Only mutual nearest pairs are joined, and each vertex at most once.
				if (u < 0 || merge.ContainsKey(u) || merge.ContainsValue(u) || Partner(u) != v) continue;
				// The surviving vertex moves to the midpoint.  The other index stays in the pool
				// but is no longer used.
				c.V[v] = Vec2.Lerp(c.V[v], c.V[u], 0.5);
				merge[u] = v;
				merge[v] = v;
				c.R.GapsClosed++;
			}

			foreach (Item it in items)
			{
				if (it.Dead || !it.HasEnds) continue;
				if (merge.TryGetValue(it.Ia, out int na)) it.Ia = na;
				if (merge.TryGetValue(it.Ib, out int nb)) it.Ib = nb;
			}
		}

		/// <summary>Length along an item's path; a circle's own perimeter.</summary>
		static double LengthOf(Item it, Ctx c)
		{
			switch (it.Kind)
			{
				case CleanKind.Circle: return 2 * PI * it.Radius;
				case CleanKind.Line: return (c.V[it.Ib] - c.V[it.Ia]).Length;
				case CleanKind.Arc: return CleanEntity.Arc(c.V[it.Ia], c.V[it.Ib], it.Bulge, null).Length;
				default:
					Vec2[] p = SplinePoints(it, c);
					double sum = 0;
					for (int k = 1; k < p.Length; k++) sum += (p[k] - p[k - 1]).Length;
					return sum;
			}
		}

		/// <summary>Deletes loops, and runs of short spans, whose length is below the threshold.</summary>
		static void RemoveDetails(List<Item> items, Ctx c, double size)
		{
			// The spans meeting at each vertex; free loops are judged on their own.
			var into = new List<int>[c.V.Count];
			double[] ln = new double[items.Count];
			for (int i = 0; i < items.Count; i++)
			{
				Item it = items[i];
				if (it.Dead) continue;
				ln[i] = LengthOf(it, c);
				// A free loop is removed when its length is below π·size, that is, when its
				// diameter is under size.
				if (!it.HasEnds) { if (ln[i] < PI * size) { it.Dead = true; c.R.DetailsRemoved.Add(it.Kind == CleanKind.Circle ? it.Center : it.Inner[0]); } continue; }
				(into[it.Ia] ?? (into[it.Ia] = new List<int>())).Add(i);
				(into[it.Ib] ?? (into[it.Ib] = new List<int>())).Add(i);
			}

			var done = new bool[items.Count];
			// Vertices merged into another by an earlier removal in this pass.
			var moved = new Dictionary<int, int>();
			// Follows chains of merges made earlier in this pass to the current vertex.
			int Now(int ci) { while (moved.TryGetValue(ci, out int m)) ci = m; return ci; }

			for (int i = 0; i < items.Count; i++)
			{
				Item it = items[i];
				if (it.Dead || !it.HasEnds || done[i] || ln[i] >= size) continue;
				// Grow a run of short spans through vertices where exactly two meet.
				List<int> run = new List<int> { i };
				done[i] = true;
				double total = ln[i];
				bool loop = false;
				var edge = new int[2];
				for (int e = 0; e < 2 && !loop; e++)
				{
					int v = e == 0 ? it.Ia : it.Ib;
					int prev = i;
					// The walk goes on only through plain junctions of two.  It stops at ends, at
					// branches and at long spans.
					while (into[v].Count == 2)
					{
						int j = into[v][0] == prev ? into[v][1] : into[v][0];
						if (j == i) { loop = true; break; }
						// done is checked as well, so the other end's walk does not take back the
						// spans already collected.
						if (ln[j] >= size || done[j]) break;
						done[j] = true;
						run.Add(j);
						total += ln[j];
						v = items[j].Ia == v ? items[j].Ib : items[j].Ia;
						prev = j;
					}
					edge[e] = v;
				}

				// A closed run of short spans is removed as a whole when its perimeter is under
				// π·size.
				if (loop) { if (total < PI * size) { foreach (int j in run) items[j].Dead = true; c.R.DetailsRemoved.Add(c.V[it.Ia]); } continue; }
				// A run as long as size or longer is kept, even though each span in it is short.
				if (total >= size) continue;
				// A run with a loose end, or whose two ends are already one vertex, just goes.
				int fa = edge[0], fb = edge[1];
				int oa = into[fa].Count, ob = into[fb].Count;
				Vec2 mid = Vec2.Lerp(c.V[fa], c.V[fb], 0.5);
				// Ends already merged by this pass, or a run hanging off a loose end, cannot pull
				// anything together.  The run simply goes.
				if ((fa != fb && Now(fa) == Now(fb)) || fa == fb || oa == 1 || ob == 1) { foreach (int j in run) items[j].Dead = true; c.R.DetailsRemoved.Add(mid); continue; }

				// Otherwise its two ends become one vertex: at a branch, at the midpoint,
				// or where the two neighbouring lines cross when that is close by.
				Vec2 tip;
				// A branch vertex holds still, because other spans depend on it.  Only when both
				// ends are branches do they meet halfway.
				if (oa > 2 && ob > 2) tip = mid;
				else if (oa > 2) tip = c.V[fa];
				else if (ob > 2) tip = c.V[fb];
				else
				{
					tip = mid;
					Item ga = items[into[fa].First(k => !run.Contains(k))], gb = items[into[fb].First(k => !run.Contains(k))];
					if (ga.Kind == CleanKind.Line && gb.Kind == CleanKind.Line && !ReferenceEquals(ga, gb))
					{
						Vec2 p0 = c.V[ga.Ia == fa ? ga.Ib : ga.Ia];
						Vec2 d1 = c.V[fa] - p0;
						Vec2 q0 = c.V[gb.Ia == fb ? gb.Ib : gb.Ia];
						Vec2 d2 = c.V[fb] - q0;
						double den = Cross(d1, d2);
						if (Abs(den) > 1e-9 * d1.Length * d2.Length)
						{
							double t = Cross(q0 - p0, d2) / den;
							Vec2 cand = p0 + d1 * t;
							// The crossing point is used only when it lies ahead along the first
							// line (t > 0.5) and near the gap.  Otherwise the lines would meet at
							// a distant spike.
							if ((cand - mid).Length <= size && t > 0.5) tip = cand;
						}
					}
				}
				foreach (int j in run) items[j].Dead = true;
				int keep = Now(fa);
				c.V[keep] = tip;
				// fb is not deleted.  It is recorded as moved, and every item is retargeted after
				// the loop.
				moved[Now(fb)] = keep;
				c.R.DetailsRemoved.Add(tip);
			}
			if (moved.Count == 0) return;
			foreach (Item it in items)
				if (!it.Dead && it.HasEnds) { it.Ia = Now(it.Ia); it.Ib = Now(it.Ib); }
		}

		// ------------------------------------------------------------------
		// 4. Overlaps
		// ------------------------------------------------------------------

		static Vec2 ArcMid(Item it, Ctx c) { return CleanEntity.Arc(c.V[it.Ia], c.V[it.Ib], it.Bulge, null).PointAt(0.5); }

		static IEnumerable<Vec2> Flat(Item it, Ctx c, double step)
		{
			switch (it.Kind)
			{
				case CleanKind.Line:
					Vec2 a = c.V[it.Ia], b = c.V[it.Ib];
					int n = Max(1, (int)Ceiling((b - a).Length / step));
					for (int i = 0; i <= n; i++) yield return Vec2.Lerp(a, b, (double)i / n);
					break;
				case CleanKind.Arc:
					CleanEntity ca = CleanEntity.Arc(c.V[it.Ia], c.V[it.Ib], it.Bulge, null);
					n = Max(2, (int)Ceiling(ca.Length / step));
					for (int i = 0; i <= n; i++) yield return ca.PointAt((double)i / n);
					break;
				case CleanKind.Circle:
					n = Max(8, (int)Ceiling(2 * PI * it.Radius / step));
					for (int i = 0; i < n; i++) yield return it.Center + new Vec2(Cos(2 * PI * i / n), Sin(2 * PI * i / n)) * it.Radius;
					break;
			}
		}

		static Vec2[] SplinePoints(Item it, Ctx c)
		{
			if (!it.HasEnds) return it.Inner;
			Vec2[] p = new Vec2[it.Inner.Length + 2];
			p[0] = c.V[it.Ia];
			p[p.Length - 1] = c.V[it.Ib];
			Array.Copy(it.Inner, 0, p, 1, it.Inner.Length);
			return p;
		}

		static bool SameSpline(Vec2[] a, Vec2[] b, double tol)
		{
			foreach (Vec2 p in a)
			{
				double d = double.MaxValue;
				for (int i = 1; i < b.Length && d > tol; i++) d = Min(d, DistToSegment(p, b[i - 1], b[i]));
				if (d > tol) return false;
			}
			return true;
		}

		static void RemoveOverlaps(List<Item> items, Ctx c)
		{
			double tol = c.Tol;

			// Exact duplicates: the same kind between the same two vertices, along the
			// same path.
			var groups = new Dictionary<(CleanKind, int, int), List<Item>>();
			foreach (Item it in items)
			{
				if (it.Dead || !it.HasEnds) continue;
				// The key ignores direction, so a→b and b→a are found as the same pair.
				var key = (it.Kind, Min(it.Ia, it.Ib), Max(it.Ia, it.Ib));
				if (!groups.TryGetValue(key, out List<Item> list)) { groups[key] = new List<Item> { it }; continue; }
				bool dup = false;
				foreach (Item o in list)
				{
					if (it.Kind == CleanKind.Line) dup = true;
					else if (it.Kind == CleanKind.Arc) dup = (ArcMid(it, c) - ArcMid(o, c)).Length <= tol;
					else
					{
						Vec2[] a = SplinePoints(it, c), b = SplinePoints(o, c);
						// The check goes both ways.  A short spline lying along a longer one is
						// not its duplicate.
						dup = SameSpline(a, b, tol) && SameSpline(b, a, tol);
					}
					if (dup) break;
				}
				if (dup) { it.Dead = true; c.R.Duplicates++; }
				else list.Add(it);
			}

			// Closed free splines that trace the same path, measured the same way.
			List<Item> blobs = items.Where(i => !i.Dead && i.Kind == CleanKind.Spline && !i.HasEnds).ToList();
			for (int i = 1; i < blobs.Count; i++)
			{
				for (int j = 0; j < i; j++)
				{
					if (blobs[j].Dead) continue;
					if (SameSpline(blobs[i].Inner, blobs[j].Inner, tol) && SameSpline(blobs[j].Inner, blobs[i].Inner, tol))
					{ blobs[i].Dead = true; c.R.Duplicates++; break; }
				}
			}

			if (c.V.Count == 0 && !items.Any(i => i.Kind == CleanKind.Circle)) return;
			double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
			void Box(Vec2 p) { x0 = Min(x0, p.X); y0 = Min(y0, p.Y); x1 = Max(x1, p.X); y1 = Max(y1, p.Y); }
			foreach (Vec2 p in c.V) Box(p);
			foreach (Item it in items)
				if (!it.Dead && it.Kind == CleanKind.Circle) { Box(it.Center + new Vec2(it.Radius, it.Radius)); Box(it.Center - new Vec2(it.Radius, it.Radius)); }
			// The sampling step is at least eight tolerances.  A probe's cell and its eight
			// neighbours then cover any entity within tol.
			double step = Max(8 * tol, Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0)) / 512);

			// Partial overlaps: lines on one line, arcs on one circle.
			for (int pass = 0; pass < 20; pass++)
			{
				Grid g = new Grid(step);
				for (int i = 0; i < items.Count; i++)
				{
					if (items[i].Dead || items[i].Kind == CleanKind.Spline) continue;
					foreach (Vec2 p in Flat(items[i], c, step)) g.Add(p, i);
				}

				bool progressed = false;
				for (int i = 0; i < items.Count; i++)
				{
					Item x = items[i];
					if (x.Dead || x.Kind == CleanKind.Spline) continue;
					// An arc or line is probed at its ends only.  Entities that overlap share an
					// end zone, where one of them extends past the other.
					var probes = x.Kind == CleanKind.Circle ? new[] { x.Center + new Vec2(x.Radius, 0) } : new[] { c.V[x.Ia], c.V[x.Ib] };
					foreach (Vec2 pr in probes)
					{
						foreach (int j in g.Near(pr))
						{
							Item y = items[j];
							if (j == i || y.Dead || x.Dead) continue;
							if (x.Kind == CleanKind.Line && y.Kind == CleanKind.Line)
							{
								if (JoinLines(x, y, c)) progressed = true;
							}
							else if (x.Kind != CleanKind.Line && y.Kind != CleanKind.Line)
							{
								if (JoinArcs(x, y, c)) progressed = true;
							}
						}
						if (x.Dead) break;
					}
				}
				if (!progressed) break;
			}
		}

		/// <summary>Lines on one infinite line that overlap become one: the longer one grows
		/// to cover both and the shorter one goes.</summary>
		static bool JoinLines(Item x, Item y, Ctx c)
		{
			Vec2 o = c.V[y.Ia], d = c.V[y.Ib] - o;
			double len = d.Length;
			Vec2 px = c.V[x.Ia], qx = c.V[x.Ib];
			// x is the shorter span, y the longer.
			if ((qx - px).Length > len)
			{
				Item t = x; x = y; y = t;
				o = c.V[y.Ia]; d = c.V[y.Ib] - o; len = d.Length;
				px = c.V[x.Ia]; qx = c.V[x.Ib];
			}
			d *= 1 / len;
			if (Abs(Cross(d, px - o)) > c.Tol || Abs(Cross(d, qx - o)) > c.Tol) return false;
			double s0 = Dot(px - o, d), s1 = Dot(qx - o, d);
			int ea = x.Ia, eb = x.Ib;
			if (s0 > s1) { (s0, s1) = (s1, s0); (ea, eb) = (eb, ea); }
			// The shared stretch along y must be longer than tol, so lines that merely touch at an
			// end are not merged.
			if (Min(s1, len) - Max(s0, 0) <= c.Tol) return false;

			// x lying wholly within y counts as a duplicate.  Sticking out counts as an overlap,
			// and y grows over that part.
			bool reopen = s0 >= -c.Tol && s1 <= len + c.Tol;   // x lies within y
			if (s0 < -c.Tol) { y.Ia = ea; y.Src = null; y.Sure = true; }
			if (s1 > len + c.Tol) { y.Ib = eb; y.Src = null; y.Sure = true; }
			x.Dead = true;
			if (reopen) c.R.Duplicates++; else c.R.Overlaps++;
			return true;
		}

		/// <summary>Arcs, circles, and an arc lying on a circle: same circle, same
		/// turning direction, and the one that reaches further absorbs the other.</summary>
		static bool JoinArcs(Item x, Item y, Ctx c)
		{
			double tol = c.Tol;
			Vec2 ya, yc;
			double eps, ySweep;

			// Unwrapped angle from `from` to w, measured about ctr, in [0, 2π).
			double Ang(Vec2 w, Vec2 from, Vec2 ctr)
			{
				double a = Atan2(w.Y - ctr.Y, w.X - ctr.X) - Atan2(from.Y - ctr.Y, from.X - ctr.X);
				while (a < 0) a += 2 * PI;
				return a;
			}

			bool OnCircle(Vec2 q, Vec2 ctr, double rad) { return Abs((q - ctr).Length - rad) <= tol; }

			// Strictly inside y's sweep; on it, ends included.
			bool In(Vec2 q) { double a = Ang(q, ya, yc); return a > eps && a < ySweep - eps; }
			bool On(Vec2 q) { double a = Ang(q, ya, yc); return a <= ySweep + eps || a >= 2 * PI - eps; }

			if (x.Kind == CleanKind.Circle && y.Kind == CleanKind.Circle)
			{
				if ((x.Center - y.Center).Length > tol || Abs(x.Radius - y.Radius) > tol) return false;
				x.Dead = true; c.R.Duplicates++;
				return true;
			}
			if (x.Kind == CleanKind.Circle) { Item t = x; x = y; y = t; }   // x is the arc, y whatever it lies on

			Vec2 xa = c.V[x.Ia], xb = c.V[x.Ib], xm = ArcMid(x, c);
			// Ends are reordered so both arcs run counter-clockwise from xa to xb.  The angle
			// tests below assume this.
			if (x.Bulge < 0) (xa, xb) = (xb, xa);
			Vec2 xc = ArcCenter(c.V[x.Ia], c.V[x.Ib], x.Bulge);
			double xr = ArcRadius(c.V[x.Ia], c.V[x.Ib], x.Bulge);

			if (y.Kind == CleanKind.Circle)
			{
				// Entirely on the other circle: exactly a duplicate.
				if (!OnCircle(xa, y.Center, y.Radius) || !OnCircle(xb, y.Center, y.Radius) || !OnCircle(xm, y.Center, y.Radius)) return false;
				x.Dead = true; c.R.Duplicates++;
				return true;
			}

			ya = c.V[y.Ia];
			Vec2 yb = c.V[y.Ib], ym = ArcMid(y, c);
			int ey0 = y.Ia, ey1 = y.Ib, ex0 = x.Ia, ex1 = x.Ib;
			if (y.Bulge < 0) { (ya, yb) = (yb, ya); ey0 = y.Ib; ey1 = y.Ia; }
			if (x.Bulge < 0) { ex0 = x.Ib; ex1 = x.Ia; }
			yc = ArcCenter(c.V[y.Ia], c.V[y.Ib], y.Bulge);
			double yr = ArcRadius(c.V[y.Ia], c.V[y.Ib], y.Bulge);

			if (!OnCircle(xa, yc, yr) || !OnCircle(xb, yc, yr) || !OnCircle(xm, yc, yr)) return false;
			// The test runs both ways: each arc's ends and midpoint must lie on the other's
			// circle.
			if (!OnCircle(ya, xc, xr) || !OnCircle(yb, xc, xr) || !OnCircle(ym, xc, xr)) return false;

			// Both now run counter-clockwise from their first point to their second.
			ySweep = Abs(4 * Atan(y.Bulge));
			double xSweep = Abs(4 * Atan(x.Bulge));
			// The angular tolerance is tol over the radius, so it is the same tol measured along
			// the arc.
			eps = tol / yr;
			bool aIn = In(xa), bIn = In(xb), mOn = On(xm);

			// x lies wholly on y: a duplicate.
			if (On(xa) && On(xb) && mOn && xSweep <= ySweep + 2 * eps)
			{ x.Dead = true; c.R.Duplicates++; return true; }

			// Neither end of x inside y: y may still lie wholly on x.
			if (!aIn && !bIn)
			{
				double r = tol / xr;
				double pa = Ang(ya, xa, xc), pb = Ang(yb, xa, xc), pm = Ang(ym, xa, xc);
				if (pa <= xSweep + r && pb <= xSweep + r && pm <= xSweep + r && ySweep <= xSweep + 2 * r) { y.Dead = true; c.R.Duplicates++; return true; }
				return false;
			}

			double sweep;
			int newA, newB;
			// Both ends of x fall inside y, yet its midpoint lies outside.  Together the two arcs
			// close the circle.
			if (aIn && bIn && !mOn)
			{   // together they go all the way round
				sweep = 2 * PI;
				newA = newB = -1;
			}
			else
			{
				// Both ends inside with the midpoint on y would mean x wraps further round than y
				// is drawn, which this merge does not handle.
				if (aIn && bIn) return false;
				if (aIn) { newA = ey0; newB = ex1; sweep = Ang(xb, ya, yc); }
				else { newA = ex0; newB = ey1; sweep = Ang(yb, xa, yc); }
			}

			x.Dead = true; c.R.Overlaps++;
			// A merged sweep within 1e-9 of 2π becomes a circle, since tan(π/2) cannot serve as a
			// bulge.
			if (newA < 0 || sweep > 2 * PI - 1e-9)
			{
				y.Kind = CleanKind.Circle;
				y.Center = yc; y.Radius = yr;
				y.Ia = y.Ib = -1;
			}
			else
			{
				y.Ia = newA; y.Ib = newB;
				y.Bulge = Tan(sweep / 4);
			}
			y.Src = null; y.Sure = true;
			return true;
		}

		// ------------------------------------------------------------------
		// 5. Recognition and output
		// ------------------------------------------------------------------

		/// <summary>What one item contributes with its free joins unmade.</summary>
		static Seg SegOf(Item it, bool reversed)
		{
			Seg s = new Seg { Kind = it.Kind, From = reversed ? it.Ib : it.Ia, To = reversed ? it.Ia : it.Ib, Bulge = reversed ? -it.Bulge : it.Bulge, Layer = it.Layer, Center = it.Center, Radius = it.Radius, Slack = it.Slack, Sure = it.Sure };
			// Sources and interiors are copied before reversing, so the Item's own arrays stay
			// unchanged.
			if (it.Src != null) { s.Src = (Vec2[])it.Src.Clone(); if (reversed) Array.Reverse(s.Src); }
			if (it.Kind == CleanKind.Spline) { s.Inner = (Vec2[])it.Inner.Clone(); if (reversed) Array.Reverse(s.Inner); }
			return s;
		}

		static List<Seg> Chains(List<Item> items, Ctx c)
		{
			List<Seg> pieces = new List<Seg>();
			var at = new List<int>[c.V.Count];
			for (int i = 0; i < items.Count; i++)
			{
				Item it = items[i];
				if (!it.HasEnds)
				{
					if (it.Kind == CleanKind.Spline && c.S.CurvesToArcs)
						// a free closed spline is refitted as arcs and lines
						pieces.AddRange(JoinAll(SplineToArcs(it.Inner, -1, -1, it.Layer, c), true, c));
					else
						pieces.Add(new Seg { Kind = it.Kind, Center = it.Center, Radius = it.Radius, Inner = it.Inner, Layer = it.Layer });
					continue;
				}
				(at[it.Ia] ?? (at[it.Ia] = new List<int>())).Add(i);
				(at[it.Ib] ?? (at[it.Ib] = new List<int>())).Add(i);
			}

			var seen = new bool[items.Count];

			// Order a run from whichever end it starts at, crossing junctions of
			// exactly two.
			List<Seg> Walk(int v, int i)
			{
				List<Seg> run = new List<Seg>();
				while (true)
				{
					seen[i] = true;
					Item it = items[i];
					bool rev = it.Ia != v;
					run.Add(SegOf(it, rev));
					v = rev ? it.Ia : it.Ib;
					// Walking stops at ends and branches.  seen stops it once it has gone all the
					// way round a closed loop.
					if (at[v].Count != 2) break;
					int next = at[v][0] == i ? at[v][1] : at[v][0];
					if (seen[next]) break;
					i = next;
				}
				return run;
			}

			// Open runs first, from their real ends; what is left is closed loops.
			for (int v = 0; v < at.Length; v++)
			{
				// Runs start only at vertices of degree other than two, so every walk from there
				// is open.  Whatever remains afterwards is a pure loop.
				if (at[v] == null || at[v].Count == 2) continue;
				foreach (int first in at[v])
					if (!seen[first]) pieces.AddRange(ProcessChain(Walk(v, first), false, c));
			}
			for (int i = 0; i < items.Count; i++)
				if (items[i].HasEnds && !seen[i]) pieces.AddRange(ProcessChain(Walk(items[i].Ia, i), true, c));
			return pieces;
		}

		/// <summary>A piece's source path, with its two ends set to the welded vertices.</summary>
		static Vec2[] Along(Seg s, Ctx c)
		{
			if (s.Kind == CleanKind.Spline) return SegPoints(s, c);
			Vec2[] p = (Vec2[])s.Src.Clone();
			p[0] = c.V[s.From];
			p[p.Length - 1] = c.V[s.To];
			return p;
		}

		/// <summary>Joins consecutive unsure pieces that meet smoothly into one spline
		/// through their source points.</summary>
		static List<Seg> MergeUnsure(List<Seg> chain, bool closed, Ctx c)
		{
			bool Weak(Seg s)
			{
				if (s.Kind == CleanKind.Spline) return s.From != s.To;
				return s.Src != null && !s.Sure;
			}
			bool Runs(Seg a, Seg b)
			{
				if (!Weak(a) || !Weak(b) || a.To != b.From) return false;
				Vec2[] pa = Along(a, c), pb = Along(b, c);
				// Pieces are joined only where the turn between them is within 5°.  A sharper turn
				// is a real corner.
				return Abs(Turn(pa[pa.Length - 2], pa[pa.Length - 1], pb[1])) <= 5 * PI / 180;
			}
			int n = chain.Count;
			if (n < 2 || !chain.Any(Weak)) return chain;

			// A closed chain may begin inside a run: start it after a join that breaks.
			if (closed)
			{
				int start = -1;
				for (int i = 0; i < n && start < 0; i++) if (!Runs(chain[(i + n - 1) % n], chain[i])) start = i;
				// The chain is rotated so a run never wraps across index 0.
				if (start >= 0 && start > 0) chain = chain.Skip(start).Concat(chain.Take(start)).ToList();
			}

			List<Seg> result = new List<Seg>();
			int i0 = 0;
			while (i0 < n)
			{
				int j = i0 + 1;
				while (j < n && Runs(chain[j - 1], chain[j])) j++;
				if (j - i0 < 2) { result.Add(chain[i0]); i0 = j; continue; }

				List<Vec2> p = new List<Vec2>();
				for (int k = i0; k < j; k++)
				{
					Vec2[] q = Along(chain[k], c);
					p.AddRange(k == i0 ? q : q.Skip(1));
				}
				result.Add(new Seg
				{
					Kind = CleanKind.Spline, From = chain[i0].From, To = chain[j - 1].To,
					Inner = p.Skip(1).Take(p.Count - 2).ToArray(), Layer = chain[i0].Layer,
					Facets = j - i0
				});
				c.R.SplinesJoined += j - i0 - 1;
				i0 = j;
			}
			return result;
		}

		static void RecognizeWhole(List<Seg> pieces, Ctx c)
		{
			foreach (Seg s in pieces)
			{
				if (s.Kind != CleanKind.Spline || s.From < 0 || s.From == s.To) continue;
				Vec2[] p = SegPoints(s, c);
				int n = p.Length;
				if (LineFits(p, 0, n - 1, c.Fit, out double dline))
				{
					s.Kind = CleanKind.Line; s.Inner = null; c.Dev(dline); c.R.SplinesSimplified++;
				}
				else if (n >= 4 && c.S.RecognizeArcs && ArcFits(p, 0, n - 1, c.Fit, out double b, out double dev) && (p[n - 1] - p[0]).Length / 2 * Abs(b) > c.Fit)
				{
					s.Kind = CleanKind.Arc; s.Bulge = b; s.Inner = null; c.Dev(dev); c.R.SplinesSimplified++;
				}
			}
		}

		static List<Seg> ProcessChain(List<Seg> chain, bool closed, Ctx c)
		{
			chain = MergeUnsure(chain, closed, c);
			if (closed && chain.Count > 1)
			{   // never restate its seam as a line while rotating it
				// A closed chain is rotated to start at a non-line piece, so FitRun never treats a
				// line run as cut by the seam.
				int cut = chain.FindIndex(s => s.Kind != CleanKind.Line);
				if (cut > 0) chain = chain.Skip(cut).Concat(chain.Take(cut)).ToList();
			}

			// Runs of lines are refitted as lines and arcs; other pieces pass through.
			List<Seg> raw = new List<Seg>();
			for (int i = 0; i < chain.Count;)
			{
				if (chain[i].Kind != CleanKind.Line) { raw.Add(chain[i++]); continue; }
				int j = i;
				List<int> verts = new List<int> { chain[i].From };
				while (j < chain.Count && chain[j].Kind == CleanKind.Line) verts.Add(chain[j++].To);
				// A run may be fitted as a loop only when the whole closed chain is lines.
				FitRun(verts, closed && i == 0 && j == chain.Count, chain[i].Layer, raw, c);
				i = j;
			}
			// Joining, recognising, then joining again lets a spline that becomes an arc merge
			// with arcs next to it.
			JoinAll(raw, closed, c);
			RecognizeWhole(raw, c);   // what still rolls over exactly is one arc
			JoinAll(raw, closed, c);

			// What remains a spline is refitted as arcs and lines when asked.
			if (c.S.CurvesToArcs)
				if (raw.Any(s => s.Kind == CleanKind.Spline))
				{
					List<Seg> res = new List<Seg>();
					foreach (Seg r in raw)
						// the known end vertices keep the result joined to its neighbours
						if (r.Kind == CleanKind.Spline) res.AddRange(SplineToArcs(SegPoints(r, c), r.From, r.To, r.Layer, c));
						else res.Add(r);
					raw = JoinAll(res, closed, c);
				}
			return raw;
		}

		/// <summary>
		/// Rebuilds a curve's points as arcs and lines through FitRun.  Its interior
		/// points become new pool vertices; a curve without ends, or whose two ends are
		/// one vertex, is fitted as a loop.
		/// </summary>
		static List<Seg> SplineToArcs(Vec2[] pts, int from, int to, string layer, Ctx c)
		{
			bool closed = from < 0 || from == to;
			var vid = new List<int>(pts.Length);
			for (int k = 0; k < pts.Length; k++)
			{
				// A free loop has no known start vertex, so its first point is added to the pool
				// as well.
				if (k == 0 && from >= 0) vid.Add(from);
				else if (k == pts.Length - 1) vid.Add(closed ? vid[0] : to);
				else { vid.Add(c.V.Count); c.V.Add(pts[k]); }
			}
			var res = new List<Seg>();
			FitRun(vid, closed, layer, res, c);
			c.R.CurvesAsArcs++;
			return res;
		}

		static List<Seg> JoinAll(List<Seg> pieces, bool closed, Ctx c)
		{
			bool changed = true;
			while (changed && pieces.Count > 1)
			{
				changed = false;
				for (int i = 0; i < pieces.Count; i++)
				{
					if (pieces.Count <= 1) break;
					int j = (i + 1) % pieces.Count;
					// Only a closed chain joins its last piece back onto its first.
					if (j == 0 && !closed) break;
					if (TryJoin(pieces[i], pieces[j], c)) { pieces.RemoveAt(j); changed = true; break; }
				}
			}
			return pieces;
		}

		/// <summary>A run's two lists, as one path: from, the interior, to.</summary>
		static Vec2[] SegPoints(Seg s, Ctx c)
		{
			Vec2[] p = new Vec2[s.Inner.Length + 2];
			p[0] = c.V[s.From];
			p[p.Length - 1] = c.V[s.To];
			Array.Copy(s.Inner, 0, p, 1, s.Inner.Length);
			return p;
		}

		static bool TryJoin(Seg a, Seg b, Ctx c)
		{
			if (a.To != b.From || a.Kind != b.Kind) return false;

			if (a.Kind == CleanKind.Arc)
			{
				// Bulges of opposite sign mean the arcs turn opposite ways, and that is an S-bend.
				if (a.Bulge * b.Bulge <= 0) return false;
				Vec2 a0 = c.V[a.From], a1 = c.V[a.To], a2 = c.V[b.To];
				Vec2 ca = ArcCenter(a0, a1, a.Bulge), cb = ArcCenter(a1, a2, b.Bulge);
				double ra = ArcRadius(a0, a1, a.Bulge), rb = ArcRadius(a1, a2, b.Bulge);
				// Each arc's far end and midpoint must lie on the other's circle.
				Vec2 ma = CleanEntity.Arc(a0, a1, a.Bulge, null).PointAt(0.5);
				Vec2 mb = CleanEntity.Arc(a1, a2, b.Bulge, null).PointAt(0.5);
				double slack = c.Fit + a.Slack + b.Slack;   // the fit budget plus what both absorbed
				bool On(Vec2 q, Vec2 ctr, double r) { return Abs((q - ctr).Length - r) <= slack; }
				if (!On(a2, ca, ra) || !On(mb, ca, ra) || !On(a0, cb, rb) || !On(ma, cb, rb)) return false;

				double sweep = 4 * Atan(a.Bulge) + 4 * Atan(b.Bulge);
				// Together the two arcs must not sweep past one full turn.
				if (Abs(sweep) > 2 * PI + 1e-6) return false;
				c.R.ArcsJoined++;
				a.Facets += b.Facets;
				a.Slack = Max(a.Slack, b.Slack);
				// Arcs that end where they began, or that sweep a full turn, become a circle.  The
				// circle of the deeper arc is kept, because it is better conditioned.
				if (a.From == b.To || Abs(sweep) > 2 * PI - 1e-6)
				{
					bool big = Abs(a.Bulge) >= Abs(b.Bulge);
					a.Kind = CleanKind.Circle; a.Center = big ? ca : cb; a.Radius = big ? ra : rb;
					a.From = a.To = -1;
				}
				else
				{
					a.To = b.To;
					// The sweeps add, so the bulges combine as tan((θa + θb)/4).
					a.Bulge = Tan(sweep / 4);
				}
				return true;
			}

			if (a.Kind == CleanKind.Spline)
			{
				Vec2[] pa = SegPoints(a, c), pb = SegPoints(b, c);
				// Turning at the shared vertex: a small turn is not a corner.
				if (Abs(Turn(pa[pa.Length - 2], pa[pa.Length - 1], pb[1])) > 5 * PI / 180) return false;
				a.Inner = a.Inner.Concat(new[] { c.V[a.To] }).Concat(b.Inner).ToArray();
				a.To = b.To;
				a.Facets += b.Facets;
				c.R.SplinesJoined++;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Simplifies one smooth run: greedy straight-or-arc segmentation inside
		/// maximal corner-free stretches, with corners kept as chain endpoints.
		/// </summary>
		static void FitRun(List<int> vid, bool closedRun, string layer, List<Seg> pieces, Ctx c)
		{
			int n = vid.Count - 1;
			Vec2[] p = vid.Select(v => c.V[v]).ToArray();

			if (closedRun && n >= 3)
			{
				// A loop without a corner may be a whole circle.
				int corner = -1;
				for (int k = 0; k < n && corner < 0; k++)
					if (Abs(Turn(p[(k + n - 1) % n], p[k], p[(k + 1) % n])) > c.MaxTurn) corner = k;
				if (corner < 0 && c.S.RecognizeArcs && CircleFits(p, n, c.Fit, out Vec2 cen, out double r, out double dev))
				{
					pieces.Add(new Seg { Kind = CleanKind.Circle, Center = cen, Radius = r, Layer = layer, Facets = n });
					c.R.CirclesRecognized++;
					c.Dev(dev);
					return;
				}
				if (corner > 0)
				{   // start at a corner, so closure can never hide one
					// The loop is rotated so it starts and ends at the corner.  The closing vertex
					// appears at both ends.
					vid = vid.Skip(corner).Take(n - corner).Concat(vid.Take(corner + 1)).ToList();
					p = vid.Select(v => c.V[v]).ToArray();
				}
			}

			int segStart = 0;
			for (int k = 1; k <= n; k++)
				if (k == n || Abs(Turn(p[k - 1], p[k], p[k + 1])) > c.MaxTurn)
				{
					SmoothRun(vid, p, segStart, k, layer, pieces, c);
					segStart = k;
				}
		}

		static void SmoothRun(List<int> vid, Vec2[] p, int i0, int i1, string layer, List<Seg> pieces, Ctx c)
		{
			// The median facet length of this run.
			var lens = new List<double>();
			for (int k = i0; k < i1; k++) lens.Add((p[k + 1] - p[k]).Length);
			lens.Sort();
			// The upper median is used, the middle of a sorted list, so one long facet cannot set
			// the scale.
			double median = lens[lens.Count / 2];

			// Fit at the tight tolerance first.
			List<Seg> exact = Greedy(i0, i1, c.Tol);

			// A line is long when it covers two or more facets, or when its single
			// facet is over three times the run's median.
			bool Long(Seg s)
			{
				if (s.Kind != CleanKind.Line) return false;
				return s.Facets >= 2 ? true : (p[s.To] - p[s.From]).Length > 3 * median;
			}

			// Greedy segmentation: the longest line from each point, or a longer
			// arc when one fits.  An arc needs at least three facets.
			List<Seg> Greedy(int a0, int a1, double tol)
			{
				List<Seg> res = new List<Seg>();
				int k = a0;
				while (k < a1)
				{
					int end = k + 1;
					double sl = 0;
					while (end < a1 && LineFits(p, k, end + 1, tol, out double d)) { end++; sl = d; }

					int arcEnd = k;
					double arcBulge = 0, arcDev = 0;
					if (c.S.RecognizeArcs)
						for (int m = k + 3; m <= a1; m++)
						{
							if (!ArcFits(p, k, m, tol, out double b, out double d, -1)) break;
							arcEnd = m; arcBulge = b; arcDev = d;
						}
					// A longer arc beats the longest line, but only when its sagitta exceeds tol.
					// Otherwise it is indistinguishable from a line.
					if (arcEnd > end && (p[arcEnd] - p[k]).Length / 2 * Abs(arcBulge) > tol)
					{
						res.Add(new Seg { Kind = CleanKind.Arc, From = k, To = arcEnd, Bulge = arcBulge, Facets = arcEnd - k, Slack = arcDev });
						k = arcEnd;
						continue;
					}
					res.Add(new Seg { Kind = CleanKind.Line, From = k, To = end, Facets = end - k, Slack = sl });
					k = end;
				}
				return res;
			}

			// A line is sure when it is long; an arc of at least four facets when
			// each neighbour is a long line or the end of the run.
			bool Sure(int i)
			{
				Seg s = exact[i];
				if (s.Kind == CleanKind.Line) return Long(s);
				return s.Facets >= 4 && (i == 0 || Long(exact[i - 1])) && (i == exact.Count - 1 || Long(exact[i + 1]));
			}

			void Emit(Seg s)
			{
				if (s.Kind == CleanKind.Arc) c.R.ArcsRecognized++; else c.R.LinesJoined += s.Facets - 1;
				pieces.Add(new Seg { Kind = s.Kind, From = vid[s.From], To = vid[s.To], Bulge = s.Bulge, Layer = layer, Facets = s.Facets });
			}

			int start = 0;
			while (start < exact.Count)
			{
				if (Sure(start)) { c.Dev(exact[start].Slack); Emit(exact[start]); start++; continue; }
				// Everything up to the next span we are sure of is one real curve.
				int next = start;
				while (next < exact.Count && !Sure(next)) next++;

				int vs = exact[start].From, ve = exact[next - 1].To;
				// Uncertain stretches are refitted at the looser fit tolerance.  With no looser
				// tolerance and only one span, that span is kept as it is.
				List<Seg> loose = c.Fit <= c.Tol && next - start <= 1 ? new List<Seg> { exact[start] } : Greedy(vs, ve, c.Fit);

				// Few spans, or a request for arcs, are emitted as fitted.  A long uncertain
				// stretch stays a spline through its own points.
				if (loose.Count == 1 || c.S.CurvesToArcs || ve - vs < 4)
				{
					foreach (Seg s in loose) { c.Dev(s.Slack); Emit(s); }
				}
				else
				{
					Vec2[] inner = new Vec2[ve - vs - 1];
					for (int m = 0; m < inner.Length; m++) inner[m] = p[vs + 1 + m];
					pieces.Add(new Seg { Kind = CleanKind.Spline, From = vid[vs], To = vid[ve], Inner = inner, Layer = layer, Facets = ve - vs });
					c.R.SplinesMade++;
				}
				start = next;
			}
		}

		/// <summary>
		/// Lines that run along an axis -- one coordinate within Tol at both ends, the
		/// other spanning more than 4·Tol -- and are joined end to end get that
		/// coordinate set to their mean, when the group spreads no more than 2·Tol.
		/// </summary>
		static void SnapAxes(List<Seg> pieces, Ctx c)
		{
			for (int axis = 0; axis < 2; axis++)
			{   // axis 0: lines along x, holding y; axis 1: lines along y, holding x
				double Pick(Vec2 q) { return axis != 0 ? q.X : q.Y; }
				double Other(Vec2 q) { return axis != 0 ? q.Y : q.X; }
				double At(int vi) { return Pick(c.V[vi]); }

				int[] uf = new int[c.V.Count];
				for (int i = 0; i < uf.Length; i++) uf[i] = i;
				List<Seg> lines = pieces.Where(s => s.Kind == CleanKind.Line && Abs(Pick(c.V[s.From]) - Pick(c.V[s.To])) <= c.Tol && Abs(Other(c.V[s.From]) - Other(c.V[s.To])) > 4 * c.Tol).ToList();
				foreach (Seg l in lines) uf[Find(uf, l.From)] = Find(uf, l.To);

				var group = new Dictionary<int, List<int>>();
				foreach (Seg l in lines)
					foreach (int v in new[] { l.From, l.To })
					{
						int r = Find(uf, v);
						if (!group.TryGetValue(r, out List<int> m)) group[r] = m = new List<int>();
						if (!m.Contains(v)) m.Add(v);
					}

				var done = new HashSet<int>();
				foreach (List<int> g in group.Values)
				{
					double lo = g.Min(At), hi = g.Max(At);
					// A group spread over more than 2·Tol is not one axis line.  A spread of zero
					// is already exact.
					if (hi - lo > 2 * c.Tol || hi == lo) continue;
					// a mean within 1e-7 of six decimals is taken as that
					double value = g.Average(At), nice = Round(value, 6);
					if (Abs(nice - value) < 1e-7) value = nice;
					foreach (int v in g)
					{
						c.V[v] = axis == 0 ? new Vec2(c.V[v].X, value) : new Vec2(value, c.V[v].Y);
						done.Add(Find(uf, v));
					}
				}
				c.R.AxesSnapped += lines.Count(l => done.Contains(Find(uf, l.From)));
			}
		}

		static readonly double[] RoundSteps = { 1.0, 0.5, 0.25, 0.1, 0.05, 0.01 };

		/// <summary>The standard value a radius is within <paramref name="limit"/> of,
		/// or the radius itself when none is.</summary>
		static bool Rounded(double r, double limit, out double nice)
		{
			foreach (double step in RoundSteps)
			{
				// Coarse steps are tried first, so the roundest value within the limit wins.  For
				// example, r = 4.98 with a limit of 0.05 rounds to 5.
				nice = Round(r / step) * step;
				if (nice > 0 && Abs(nice - r) <= limit) return true;
			}
			nice = r;
			return false;
		}

		static void RoundRadii(List<Seg> pieces, Ctx c)
		{
			foreach (Seg s in pieces)
			{
				if (s.Kind == CleanKind.Circle)
				{
					if (!Rounded(s.Radius, c.Fit / 2, out double nice)) continue;
					if (Abs(nice - s.Radius) > 1e-9) c.R.RadiiRounded++;
					s.Radius = nice;
				}
				else if (s.Kind == CleanKind.Arc)
				{
					Vec2 a = c.V[s.From], b = c.V[s.To];
					double chord = (b - a).Length, r = ArcRadius(a, b, s.Bulge);
					// A radius below half the chord cannot span the chord, so it is skipped.
					if (!Rounded(r, c.Fit / 2, out double nice) || nice < chord / 2) continue;
					// The same chord and radius give a minor and a major arc: keep
					// whichever this one was.
					double phi = 2 * Asin(Min(1, chord / (2 * nice)));
					if (Abs(s.Bulge) > 1) phi = 2 * PI - phi;
					s.Bulge = Tan(phi / 4) * Sign(s.Bulge);
					if (Abs(nice - r) > 1e-9) c.R.RadiiRounded++;
				}
			}
		}

		static Vec2[] Thin(Vec2[] p, Ctx c)
		{
			// A spline is thinned by BlendFit when that gives fewer points.
			c.R.SplinePointsBefore += p.Length;
			bool closed = (p[0] - p[p.Length - 1]).Length < 1e-9;
			Vec2[] output = p;
			if (p.Length > 4)
			{
				// At least eight points are allowed.  The thinned result is used only when it has
				// fewer points than the input.
				Vec2[] fitted = BlendFit.Fit(p, closed, c.Fit, Max(8, c.S.MaxSplinePoints));
				if (fitted != null && fitted.Length >= 2 && fitted.Length < p.Length)
				{
					// A closed result is closed again; an open one keeps its exact ends.
					if (closed)
					{
						if ((fitted[0] - fitted[fitted.Length - 1]).Length > 1e-9)
							fitted = fitted.Concat(new[] { fitted[0] }).ToArray();
					}
					else { fitted[0] = p[0]; fitted[fitted.Length - 1] = p[p.Length - 1]; }
					output = fitted;
				}
			}
			c.R.SplinePointsAfter += output.Length;
			return output;
		}

		/// <summary>
		/// The loose ends that lie on another output entity, away from that entity's
		/// own ends.
		/// </summary>
		static HashSet<int> Touching(List<int> loose, Ctx c)
		{
			var res = new HashSet<int>();
			if (loose.Count == 0) return res;

			// Every output entity is sampled into a grid.
			double tb = Max(c.Fit, 1e-9), step = Max(Max(c.R.Size / 400, 8 * tb), 1e-6);
			Grid g = new Grid(step);
			List<CleanEntity> hay = c.R.Entities;
			Vec2[][] ticks = new Vec2[hay.Count][];
			for (int j = 0; j < hay.Count; j++)
			{
				CleanEntity e = hay[j];
				// Splines of up to 400 points are measured along their smooth curve,
				// larger ones along their points.
				if (e.Kind == CleanKind.Spline)
					ticks[j] = e.Points.Length > 3 && e.Points.Length <= 400 ? BlendFit.Curve(e.Closed ? e.Points.Take(e.Points.Length - 1).ToArray() : e.Points, e.Closed, 12).ToArray() : e.Points;
				double l = e.Kind == CleanKind.Spline ? 0 : e.Length;
				if (e.Kind == CleanKind.Spline)
				{
					Vec2[] pts = ticks[j];
					for (int k = 0; k < pts.Length; k++)
					{
						g.Add(pts[k], j);
						// extra ticks between points further apart than a grid step
						if (k > 0) { int ticks_k = (int)((pts[k] - pts[k - 1]).Length / step); for (int d = 1; d <= ticks_k; d++) g.Add(Vec2.Lerp(pts[k - 1], pts[k], (double)d / (ticks_k + 1)), j); }
					}
				}
				else
				{
					for (int i = Max(1, (int)Ceiling(l / step)), k = 0; k <= i; k++) g.Add(e.PointAt((double)k / i), j);
				}
			}

			foreach (int i in loose)
			{
				Vec2 p = c.V[i];
				foreach (int j in g.Near(p))
				{
					CleanEntity e = hay[j];
					bool hit;
					if (e.Kind == CleanKind.Circle)
						hit = Abs((p - e.Center).Length - e.Radius) <= tb;
					else if ((p - e.A).Length <= 2 * tb || (p - e.B).Length <= 2 * tb)
						// meeting another entity only at its end is not touching it
						hit = false;
					else if (e.Kind == CleanKind.Line)
						hit = DistToSegment(p, e.A, e.B) <= tb;
					else if (e.Kind == CleanKind.Arc)
					{   // on the circle, and within the arc's sweep from A
						Vec2 cen = e.ArcCenter;
						double rad = e.ArcRadius;
						hit = Abs((p - cen).Length - rad) <= tb;
						if (hit)
						{
							// The angle is measured from A in the arc's own direction and
							// unwrapped into [0, 2π).
							double phi = Atan2(Cross(e.A - cen, p - cen), Dot(e.A - cen, p - cen)) * Sign(e.Bulge);
							if (phi < 0) phi += 2 * PI;
							hit = phi <= Abs(e.SweepRad);
						}
					}
					else
					{   // a spline: near one of its sampled segments
						Vec2[] pts = ticks[j];
						hit = false;
						// A relative slack of 1e-3 of each sampled segment allows for sagging
						// between the samples.
						for (int k = 1; k < pts.Length && !hit; k++) hit = DistToSegment(p, pts[k - 1], pts[k]) <= tb + 1e-3 * (pts[k] - pts[k - 1]).Length;
					}
					if (hit) { res.Add(i); break; }
				}
			}
			return res;
		}

		// ------------------------------------------------------------------
		// Output: entities, welded vertices, structure diagnostics
		// ------------------------------------------------------------------

		static void Finish(List<Seg> pieces, Ctx c)
		{
			int[] use = new int[c.V.Count];
			int[] uf = new int[c.V.Count];
			for (int i = 0; i < uf.Length; i++) uf[i] = i;

			foreach (Seg s in pieces)
			{
				switch (s.Kind)
				{
					case CleanKind.Circle:
						c.R.Entities.Add(CleanEntity.Circle(s.Center, s.Radius, s.Layer));
						c.R.ClosedLoops++;
						continue;
					case CleanKind.Line: c.R.Entities.Add(CleanEntity.Line(c.V[s.From], c.V[s.To], s.Layer)); break;
					case CleanKind.Arc: c.R.Entities.Add(CleanEntity.Arc(c.V[s.From], c.V[s.To], s.Bulge, s.Layer)); break;
					default:
						// A spline with no From is a free closed loop.  It counts as one loop and
						// uses no vertices.
						if (s.From < 0) { c.R.Entities.Add(CleanEntity.Spline(Thin(s.Inner, c), s.Layer)); c.R.ClosedLoops++; continue; }
						c.R.Entities.Add(CleanEntity.Spline(Thin(SegPoints(s, c), c), s.Layer));
						break;
				}
				use[s.From]++; use[s.To]++;
				uf[Find(uf, s.From)] = Find(uf, s.To);
			}

			HashSet<int> open = new HashSet<int>();
			HashSet<int> comps = new HashSet<int>();
			var loose = new List<int>();
			for (int v = 0; v < use.Length; v++)
				if (use[v] == 1) loose.Add(v);
			HashSet<int> touching = Touching(loose, c);
			for (int v = 0; v < use.Length; v++)
			{
				if (use[v] == 0) continue;
				comps.Add(Find(uf, v));
				if (use[v] == 1)
				{
					if (touching.Contains(v)) c.R.Touching.Add(c.V[v]); else c.R.OpenEnds.Add(c.V[v]);
				}
				if (use[v] >= 3) c.R.Branches.Add(c.V[v]);
				// A component containing any vertex of degree other than two is open.  Components
				// where every vertex has degree two count as closed loops.
				if (use[v] != 2) open.Add(Find(uf, v));
			}
			c.R.ClosedLoops += comps.Count(r => !open.Contains(r));
		}
	}
}
