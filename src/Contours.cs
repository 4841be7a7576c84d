/*
 * Traces level contours of a scalar field over a 2D frame: it samples the field on a grid, runs
 * marching squares in Level to join crossed cell edges into polylines, and then SharpCorners
 * restores corners that the grid cut off. CreaseGenerator gathers the curves of enabled crease
 * sources. When the frame is periodic in x, Wrap clips each curve into one-period slabs and shifts
 * the pieces back into the base period. GeoResult is a plain record of one build's counts, timings
 * and notes, and its ToString turns them into a report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Permissions;
using System.Windows.Forms;
using Clipper2Lib;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace AdvancedSurfaceTools
{
	public static class Contours
	{
		public static List<(Vec2[] Points, bool Closed)> Trace(Func<Vec2, double> field, IList<double> levels, CreaseFrame f, double h)
		{
			// With a positive Period the sampled x span is exactly one period from PeriodStart;
			// otherwise it is the padded box.
			double x0 = ((f.Period > 0.0) ? f.PeriodStart : f.PadMin.X);
			double x = ((f.Period > 0.0) ? (f.PeriodStart + f.Period) : f.PadMax.X);
			double y0 = f.PadMin.Y;
			double y = f.PadMax.Y;
			// The cell count is ceil(span / h) clamped to 2..1500, so a span of 10 with h 0.1
			// gives 100 cells, and a very small h gives 1500.
			int nx = Math.Max(2, Math.Min(1500, (int)Math.Ceiling((x - x0) / h)));
			int ny = Math.Max(2, Math.Min(1500, (int)Math.Ceiling((y - y0) / h)));
			double hx = (x - x0) / (double)nx;
			double hy = (y - y0) / (double)ny;
			double[,] g = new double[nx + 1, ny + 1];
			for (int i = 0; i <= nx; i++)
			{
				for (int j = 0; j <= ny; j++)
				{
					// In a periodic frame the last column copies the first, so both sides of the
					// seam hold identical values and contours meet there.
					g[i, j] = ((f.Period > 0.0 && i == nx) ? g[0, j] : field(new Vec2(x0 + (double)i * hx, y0 + (double)j * hy)));
				}
			}
			List<(Vec2[], bool)> list = new List<(Vec2[], bool)>();
			foreach (double level in levels)
			{
				foreach (var item in Level(g, nx, ny, level, (double i, double j) => new Vec2(x0 + i * hx, y0 + j * hy)))
				{
					(Vec2[] pts, bool closed) = item;
					// Corner snapping only touches segments shorter than 2.5 times the larger cell
					// step, which is about the size of the chamfers that marching squares
					// produces.
					list.Add((SharpCorners(pts, closed, 2.5 * Math.Max(hx, hy)), closed));
				}
			}
			return list;
		}

		/// <summary>
		/// Replaces a short segment A-B with the intersection of lines P0-A and B-P2 when it turns
		/// at least 20° (π/9) at both ends in the same direction. It runs up to three passes and
		/// stops early when a pass changes nothing.
		/// </summary>
		public static Vec2[] SharpCorners(Vec2[] pts, bool closed, double maxLen)
		{
			List<Vec2> list = pts.ToList<Vec2>();
			double theta = Math.PI / 9.0;
			for (int pass = 0; pass < 3; pass++)
			{
				bool changed = false;
				int i = 0;
				int n = list.Count;
				// For open curves the first and last points are never moved, so i only works on 1
				// to n-3.
				while (i < (closed ? n : (n - 2)))
				{
					// Stops once too few points remain to form a P0, A, B, P2 window without
					// collapsing the curve.
					if (list.Count < (closed ? 5 : 4))
					{
						break;
					}
					// n is read again because earlier removals in this pass shrink the list.
					n = list.Count;
					int im = (i - 1 + n) % n;
					int j = i % n;
					int k = (i + 1) % n;
					int l = (i + 2) % n;
					if (!closed && (i < 1 || i + 2 >= n))
					{
						i++;
						continue;
					}
					Vec2 P0 = list[im];
					Vec2 A = list[j];
					Vec2 B = list[k];
					Vec2 P2 = list[l];
					if ((B - A).Length > maxLen)
					{
						i++;
						continue;
					}
					double t1 = Turn(P0, A, B);
					double t2 = Turn(A, B, P2);
					if (Math.Abs(t1) < theta || Math.Abs(t2) < theta || Math.Sign(t1) != Math.Sign(t2))
					{
						i++;
						continue;
					}
					Vec2 u = A - P0;
					Vec2 v = P2 - B;
					// den is the cross product of the two directions, and a value near zero means
					// the lines are parallel and have no usable intersection.
					double den = u.X * v.Y - u.Y * v.X;
					if (Math.Abs(den) < 1E-12)
					{
						i++;
						continue;
					}
					// s solves P0 + u·s = B + v·t by crossing both sides with v: (u×v)·s =
					// (B−P0)×v.
					double s = ((B.X - P0.X) * v.Y - (B.Y - P0.Y) * v.X) / den;
					Vec2 I = P0 + u * s;
					// Nearly parallel lines meet far away, so a corner more than 2·maxLen from A
					// or B is rejected.
					if ((I - A).Length > 2.0 * maxLen || (I - B).Length > 2.0 * maxLen)
					{
						i++;
						continue;
					}
					// A becomes the corner and B is dropped, so index k now holds P2.
					list[j] = I;
					list.RemoveAt(k);
					changed = true;
					i++;
				}
				if (!changed)
				{
					break;
				}
			}
			return list.ToArray();
		}

		/// <summary>
		/// Signed turn angle from direction a→b to b→c, from atan2(cross, dot), in (−π, π]. It is
		/// positive for a counterclockwise turn.
		/// </summary>
		private static double Turn(Vec2 a, Vec2 b, Vec2 c)
		{
			Vec2 v1 = b - a;
			Vec2 v2 = c - b;
			return Math.Atan2(v1.X * v2.Y - v1.Y * v2.X, v1.X * v2.X + v1.Y * v2.Y);
		}

		/// <summary>
		/// Same contour walk on a grid the caller has already built, without corner sharpening.
		/// </summary>
		public static List<(Vec2[] Points, bool Closed)> TraceGrid(double[,] g, int nx, int ny, double level, Func<double, double, Vec2> at)
		{
			return Level(g, nx, ny, level, at).ToList();
		}

		/// <summary>
		/// Marching squares. Each crossed grid edge is a node keyed (i, j, dir): dir 0 is the edge
		/// from (i,j) to (i+1,j) and dir 1 is the edge to (i,j+1). Each cell links its crossed
		/// edges in pairs, and the resulting graph is walked into chains.
		/// </summary>
		private static IEnumerable<(Vec2[] Points, bool Closed)> Level(double[,] g, int nx, int ny, double level, Func<double, double, Vec2> at)
		{
			Dictionary<(int, int, int), List<(int, int, int)>> adj = new Dictionary<(int, int, int), List<(int, int, int)>>();
			// The test is strict, so a sample equal to level counts as outside.
			Func<int, int, bool> inside = (int i, int j) => g[i, j] > level;
			Func<(int, int, int), Vec2> point = delegate((int Item1, int Item2, int Item3) e)
			{
				int ii = ((e.Item3 == 0) ? (e.Item1 + 1) : e.Item1);
				int jj = ((e.Item3 == 0) ? e.Item2 : (e.Item2 + 1));
				double a2 = g[e.Item1, e.Item2];
				double b = g[ii, jj];
				// Linear interpolation along the edge, clamped to 0..1. With ends 1 and 3 and
				// level 2, t = 0.5. Equal ends fall back to the midpoint.
				double t = ((Math.Abs(b - a2) < 1E-300) ? 0.5 : Math.Max(0.0, Math.Min(1.0, (level - a2) / (b - a2))));
				return (e.Item3 != 0) ? at(e.Item1, (double)e.Item2 + t) : at((double)e.Item1 + t, e.Item2);
			};
			Action<(int, int, int), (int, int, int)> link = delegate((int Item1, int Item2, int Item3) a, (int Item1, int Item2, int Item3) b)
			{
				if (!adj.TryGetValue(a, out var value))
				{
					adj[a] = value = new List<(int, int, int)>();
				}
				if (!adj.TryGetValue(b, out var value2))
				{
					adj[b] = value2 = new List<(int, int, int)>();
				}
				value.Add(b);
				value2.Add(a);
			};
			for (int i = 0; i < nx; i++)
			{
				for (int j = 0; j < ny; j++)
				{
					// A cell with any NaN corner adds no links, so contours break there.
					if (double.IsNaN(g[i, j]) || double.IsNaN(g[i + 1, j]) || double.IsNaN(g[i, j + 1]) || double.IsNaN(g[i + 1, j + 1]))
					{
						continue;
					}
					bool bl = inside(i, j);
					bool bR = inside(i + 1, j);
					bool tR = inside(i + 1, j + 1);
					bool tL = inside(i, j + 1);
					(int, int, int)[] e = new(int, int, int)[4]
					{
						(i, j, 0),
						(i + 1, j, 1),
						(i, j + 1, 0),
						(i, j, 1)
					};
					// Both e and cross run bottom, right, top, left, so index x in one matches
					// index x in the other.
					bool[] cross = new bool[4]
					{
						bl != bR,
						bR != tR,
						tR != tL,
						tL != bl
					};
					int count = cross.Count((bool x) => x);
					// Sign changes around a cell are always 0, 2 or 4, and two crossings give a
					// single segment.
					if (count == 2)
					{
						int[] k = (from x in Enumerable.Range(0, 4)
							where cross[x]
							select x).ToArray();
						link(e[k[0]], e[k[1]]);
					}
					else if (count == 4)
					{
						// Saddle: the corner average decides. If the centre is on bl's side, bl
						// and tR connect through the middle, so the lines cut off the bR and tL
						// corners. Otherwise they cut off bl and tR.
						if ((g[i, j] + g[i + 1, j] + g[i + 1, j + 1] + g[i, j + 1]) / 4.0 > level == bl)
						{
							link(e[0], e[1]);
							link(e[2], e[3]);
						}
						else
						{
							link(e[3], e[0]);
							link(e[1], e[2]);
						}
					}
				}
			}
			HashSet<(int, int, int)> seen = new HashSet<(int, int, int)>();
			// Degree-1 nodes, which are chain ends, come first so open curves are walked from an
			// end. The full key list follows to pick up loops.
			foreach ((int, int, int) start in (from k in adj.Keys
				where adj[k].Count == 1
				select k).Concat(adj.Keys).ToList())
			{
				if (seen.Contains(start))
				{
					continue;
				}
				List<(int, int, int)> path = new List<(int, int, int)> { start };
				seen.Add(start);
				(int, int, int) cur = start;
				bool closed = false;
				while (true)
				{
					(int, int, int) nb = adj[cur].FirstOrDefault((x) => !seen.Contains(x));
					if (adj[cur].All((x) => seen.Contains(x)))
					{
						// The chain is closed only if the last node links back to the start and it
						// has more than two nodes.
						closed = path.Count > 2 && adj[cur].Contains(start);
						break;
					}
					seen.Add(nb);
					path.Add(nb);
					cur = nb;
				}
				if (path.Count < 2)
				{
					continue;
				}
				List<Vec2> raw = path.Select(point).ToList();
				List<Vec2> pts = new List<Vec2>();
				foreach (Vec2 p in raw)
				{
					// Consecutive points within 1e-9 are merged. These arise when the contour
					// passes through a grid node and two edges clamp to the same spot.
					if (pts.Count <= 0 || !((p - pts[pts.Count - 1]).Length <= 1E-09))
					{
						pts.Add(p);
					}
				}
				// Drops a closing point that repeats the first.
				if (closed && pts.Count > 1 && (pts[0] - pts[pts.Count - 1]).Length < 1E-09)
				{
					pts.RemoveAt(pts.Count - 1);
				}
				// Closed curves need three points and open ones need two.
				if (pts.Count >= 3 || (!closed && pts.Count >= 2))
				{
					yield return (pts.ToArray(), closed);
				}
			}
		}
	}

	public static class CreaseGenerator
	{
		/// <summary>
		/// Only enabled sources contribute. In a periodic frame every curve is routed through Wrap
		/// and may come back as several pieces.
		/// </summary>
		public static List<(Vec2[] Points, bool Closed)> Curves(IEnumerable<CreaseSource> sources, CreaseFrame frame)
		{
			List<(Vec2[], bool)> list = new List<(Vec2[], bool)>();
			foreach (CreaseSource s in sources.Where((CreaseSource x) => x.Enabled))
			{
				foreach (var item in s.Curves(frame))
				{
					if (frame.Period > 0.0)
					{
						list.AddRange(Wrap(item.Points, item.Closed, frame.PeriodStart, frame.Period));
					}
					else
					{
						list.Add(item);
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Maps a polyline into the base period [start, start+period). With start 0 and period 10,
		/// points at x 12..18 lie in one cell (lo = hi = 1) and are shifted whole to 2..8, keeping
		/// the closed flag. A curve spanning cells is clipped per slab into open pieces.
		/// </summary>
		public static List<(Vec2[] Points, bool Closed)> Wrap(Vec2[] pts, bool closed, double start, double period)
		{
			List<(Vec2[], bool)> list = new List<(Vec2[], bool)>();
			if (pts.Length < 2)
			{
				return list;
			}
			bool withinPeriod(int k)
			{
				// True when every point lies in cell k or exactly on its right boundary, which
				// counts as still inside.
				return pts.All((Vec2 q) => (int)Math.Floor((q.X - start) / period) == k || ((int)Math.Floor((q.X - start) / period) == k + 1 && Math.Abs(q.X - (start + (double)(k + 1) * period)) < 1E-09));
			}
			int lo = pts.Min((Vec2 p) => (int)Math.Floor((p.X - start) / period));
			int hi = pts.Max((Vec2 p) => (int)Math.Floor((p.X - start) / period));
			if (lo == hi || (hi == lo + 1 && withinPeriod(lo)))
			{
				list.Add((pts.Select<Vec2, Vec2>((Vec2 p) => new Vec2(p.X - (double)lo * period, p.Y)).ToArray<Vec2>(), closed));
				return list;
			}
			// A closed curve gets its first point appended so the closing segment is clipped too.
			// The pieces are always open.
			Vec2[] seq = (closed ? pts.Concat(new Vec2[1] { pts[0] }).ToArray<Vec2>() : pts);
			for (int m = lo; m <= hi; m++)
			{
				double lo2 = start + (double)m * period;
				double hi2 = lo2 + period;
				List<Vec2> cur = null;
				for (int i = 0; i + 1 < seq.Length; i++)
				{
					Vec2 A = seq[i];
					Vec2 B = seq[i + 1];
					double tIn = 0.0;
					double tOut = 1.0;
					double dx = B.X - A.X;
					if (Math.Abs(dx) < 1E-15)
					{
						// A vertical segment is kept only if its x lies inside the slab.
						if (A.X < lo2 || A.X > hi2)
						{
							tOut = -1.0;
						}
					}
					else
					{
						double t1 = (lo2 - A.X) / dx;
						double t2 = (hi2 - A.X) / dx;
						// Parametric slab clipping: tIn and tOut bound the part of A→B inside
						// [lo2, hi2].
						tIn = Math.Max(0.0, Math.Min(t1, t2));
						tOut = Math.Min(1.0, Math.Max(t1, t2));
					}
					// If the segment misses the slab or only touches it, the current piece ends.
					if (tOut < tIn || tOut - tIn < 1E-12)
					{
						if (cur != null && cur.Count >= 2)
						{
							list.Add((cur.ToArray(), false));
						}
						cur = null;
						continue;
					}
					Vec2 a = A + (B - A) * tIn;
					Vec2 b = A + (B - A) * tOut;
					if (tIn > 0.0)
					{
						// Points where the segment enters or leaves are snapped to the exact slab
						// boundary so pieces from neighbouring slabs meet on the seam.
						a = new Vec2((Math.Abs(a.X - lo2) < Math.Abs(a.X - hi2)) ? lo2 : hi2, a.Y);
					}
					if (tOut < 1.0)
					{
						b = new Vec2((Math.Abs(b.X - lo2) < Math.Abs(b.X - hi2)) ? lo2 : hi2, b.Y);
					}
					// Entering from outside the slab always starts a new piece.
					if (cur == null || tIn > 0.0)
					{
						if (cur != null && cur.Count >= 2)
						{
							list.Add((cur.ToArray(), false));
						}
						cur = new List<Vec2> { a };
					}
					cur.Add(b);
					// Leaving the slab ends the current piece.
					if (tOut < 1.0)
					{
						if (cur.Count >= 2)
						{
							list.Add((cur.ToArray(), false));
						}
						cur = null;
					}
				}
				if (cur != null && cur.Count >= 2)
				{
					list.Add((cur.ToArray(), false));
				}
			}
			for (int i2 = 0; i2 < list.Count; i2++)
			{
				var (P, Closed) = list[i2];
				// Each piece shifts by the period index of its x midpoint. A piece at x 10..14 has
				// midpoint 12, so off = 1 and it moves to 0..4.
				int off = (int)Math.Floor(((P.Min((Vec2 x) => x.X) + P.Max((Vec2 x) => x.X)) / 2.0 - start) / period);
				list[i2] = (P.Select<Vec2, Vec2>((Vec2 x) => new Vec2(x.X - (double)off * period, x.Y)).ToArray<Vec2>(), Closed);
			}
			return list;
		}
	}

	/// <summary>
	/// Counts, timings and notes from one build, combined into a report by ToString.
	/// </summary>
	public class GeoResult
	{
		public string Feature;

		public FaceOutline Outline;

		public Vec2 Min;

		public Vec2 Max;

		public MappingMode Mode;

		public string Label;

		public string Info;

		public int Faces;

		public int Cells;

		public int Facets;

		public int BorderFacets;

		public int Failed;

		public int Bodies;

		public int BodyFaces;

		internal SurfaceMapper Mapper;

		internal ModelFaces ModelFaces;

		public bool NamesKept;

		public int PlaneFaces;

		public int Crossing;

		public int FaultyApart;

		public readonly List<Vec3> GapsAt = new List<Vec3>();

		public double Seconds;

		public double MapSeconds;

		public double PatchSeconds;

		public double SewSeconds;

		public double StripSeconds;

		public double BlockSewSeconds;

		public double SolidSeconds;

		public double CheckSeconds;

		public string MapStats;

		public string SewInfo;

		public bool SolidClosed;

		public string SolidNote;

		public int LockFlat;

		public int KeepOutCells;

		public List<ShapeCurve> SketchCurves;

		public string SketchName;

		public string SketchNote;

		public double FeatureSeconds;

		public double RegenerateSeconds;

		public double NameSeconds;

		public int Regenerations;

		public bool Cancelled;

		public bool FromCache;

		public bool FromPreview;

		public bool ReliefFromCache;

		public bool SolidTiles;

		public LatticeMesh ModelLattice;

		public string ModelLatticeKey;

		public bool ModelLatticeKept;

		public List<LatticeCell> ModelCells;

		public List<Vec3[]> ModelLines;

		public GeoPullResult Pull;

		public string EdgeNote;

		public int EdgeCellsLost;

		public int CutCellsLeftOut;

		public int FlatFacets;

		public readonly List<Vec2> FailedCutAt = new List<Vec2>();

		public string TightBend;

		public int WallsSplit;

		public bool NamedBeforeJoin;

		public int LowWalls;

		public string CallText()
		{
			// Gives an empty string unless FeatureSeconds is positive. NaN also gives empty,
			// because the test is negated.
			if (!(FeatureSeconds > 0.0))
			{
				return "";
			}
			return $" · SOLIDWORKS {FeatureSeconds:0.0} s ({Regenerations}× rebuild {RegenerateSeconds:0.0} s, naming {NameSeconds:0.0} s)";
		}

		public GeoResult Clone()
		{
			// MemberwiseClone is shallow, so the copy shares GapsAt, FailedCutAt and every other
			// reference field with the original.
			return (GeoResult)MemberwiseClone();
		}

		public override string ToString()
		{
			// The first line holds the counts and the second the timings. Each note after that is
			// appended only when its field is set or positive, and "body" or "bodies" follows the
			// count.
			string text = $"{Cells:N0} cells, {Facets:N0} facets{((BorderFacets > 0) ? $" ({BorderFacets:N0} at the border)" : "")} → " + $"{Bodies} {(SolidTiles ? "solid" : "surface")} bod{((Bodies == 1) ? "y" : "ies")} with {BodyFaces:N0} faces" + $"\n{Seconds:0.0} s: mapping {MapSeconds:0.0} s, facets {PatchSeconds:0.0} s, border strip {StripSeconds:0.0} s, " + $"sewing {SewSeconds:0.0} s (facets {BlockSewSeconds:0.0} s, into the solid {SolidSeconds:0.0} s, body checks {CheckSeconds:0.0} s)" + ((MapStats != null) ? (" · mapping: " + MapStats) : "") + ((SewInfo != null) ? (" · sewing: " + SewInfo) : "") + ((LockFlat > 0) ? $" · locks: {LockFlat} facets flat inside" : "") + ((KeepOutCells > 0) ? $" · keep-outs: {KeepOutCells} cell(s) left out whole" : "") + CallText() + ((Info != null) ? (" · " + Info) : "") + ((SketchName != null) ? (" · crease sketch " + SketchName) : "") + ((SketchNote != null) ? (" · ⚠ " + SketchNote) : "") + ((Crossing > 0) ? $" · ⚠ {Crossing} facet(s) crossing their neighbours left out (gaps: the lattice folds over itself there)" : "") + ((FaultyApart > 0) ? $" · ⚠ {FaultyApart} bod{((FaultyApart == 1) ? "y" : "ies")} with faults (facets crossing each other: the lattice folds over itself) kept apart, not sewn further" : "") + (SolidClosed ? " · sewn into the solid" : "") + ((SolidNote != null) ? (" · ⚠ " + SolidNote) : "") + ((EdgeNote != null) ? (" · " + EdgeNote) : "") + ((Pull?.Note != null) ? (((Pull.Short > 0) ? " · ⚠ " : " · ") + "Pull: " + Pull.Note) : "");
			if (Failed > 0)
			{
				text = $"⚠ {Failed} facet(s) could not be built and are left out (gaps) — details in %LocalAppData%\\AdvancedSurfaceTools\\geo-errors.log\n" + text;
			}
			// Only one source note is added, checked in the order cache, preview, relief cache.
			if (FromCache)
			{
				text = "From the cache (nothing it depends on changed since it was built) · " + text;
			}
			else if (FromPreview)
			{
				text = "The preview's build (not built again) · " + text;
			}
			else if (ReliefFromCache)
			{
				text = "The relief from the cache (its faces and settings had not changed), sewn into the solid again · " + text;
			}
			// A cancel notice goes above everything else.
			if (Cancelled)
			{
				return "Cancelled — the feature shows no pattern until the next update.\n" + text;
			}
			return text;
		}
	}
}
