/*
 * Builds a raised or sunk slab from a 2D outline lying on mapped faces. Slab orients and reshapes
 * the loop, lifts each vertex off the faces through the SurfaceMapper, and builds either an exact
 * face surface or a B-spline net fitted to a sampled grid. It then trims a sheet by curves through
 * the lifted points and thickens that sheet toward the requested side. Slab adds the elapsed time
 * of its patch, trim and thicken stages to the first three ReliefSeconds slots, which ReliefTimes
 * reports and Timed fills for other phases. The other helpers map outlines to 3D polylines, copy a
 * target body while finding its faces again by area and box, and check bodies against a stored
 * volume baseline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using SolidWorks.Interop.sldworks;
namespace AdvancedSurfaceTools;

public static partial class Generator
{
	/// <summary>
	/// Returns null with a reason in why on every failure. The form bits read here are 1 (start
	/// mid-edge), 2 (two halves), 4 (split at corners, or halves if too few) and 32 (use the exact
	/// face surface).
	/// </summary>
	private static Body2 Slab(Modeler modeler, SurfaceMapper mapper, Vec2[] loop, double shift, double thickness, bool outward, bool both, out string why, bool smooth = true, int form = 2)
	{
		Aib aib = new Aib();
		aib.loop = loop;
		aib.shift = shift;
		aib.modeler = modeler;
		why = null;
		Stopwatch stopwatch = Stopwatch.StartNew();
		// area accumulates twice the signed shoelace area. A negative sum means a clockwise loop,
		// which is reversed so later steps always see it counterclockwise.
		aib.loop = Smooth(aib.loop, smooth);
		double area = 0.0;
		for (int i = 0; i < aib.loop.Length; i++)
		{
			Vec2 current = aib.loop[i];
			Vec2 next = aib.loop[(i + 1) % aib.loop.Length];
			area += current.X * next.Y - next.X * current.Y;
		}
		if (area < 0.0)
		{
			aib.loop = aib.loop.Reverse().ToArray();
		}
		List<int> corners = new List<int>();
		// A corner is a vertex whose turn between its incoming and outgoing edges exceeds 30
		// degrees. Zero-length edges are skipped so Atan2 never sees a degenerate direction.
		if ((form & 4) != 0)
		{
			int count = aib.loop.Length;
			for (int i = 0; i < count; i++)
			{
				Vec2 before = aib.loop[i] - aib.loop[(i - 1 + count) % count];
				Vec2 after = aib.loop[(i + 1) % count] - aib.loop[i];
				if (before.Length > 1E-09 && after.Length > 1E-09 && Math.Abs(Math.Atan2(before.X * after.Y - before.Y * after.X, before.X * after.X + before.Y * after.Y)) > Math.PI / 6.0)
				{
					corners.Add(i);
				}
			}
			// With at least two corners the loop is rotated to start at the first corner, so every
			// corner index is shifted by the same amount and corners[0] becomes 0. A single corner
			// cannot split the loop, so it is dropped.
			if (corners.Count >= 2)
			{
				int firstCorner = corners[0];
				aib.loop = aib.loop.Skip(firstCorner).Concat(aib.loop.Take(firstCorner)).ToArray();
				corners = corners.Select(c => c - firstCorner).ToList();
			}
			else
			{
				corners.Clear();
			}
		}
		// Starts the loop at the midpoint of the edge that aib.hao ranks highest. The loop then
		// runs from that edge's end vertex round to its start vertex, gaining one point.
		if ((form & 1) != 0 && aib.loop.Length > 3)
		{
			int longest = Enumerable.Range(0, aib.loop.Length).OrderByDescending(new Func<int, double>(aib.hao)).First();
			Vec2 middle = aib.loop[longest] + (aib.loop[(longest + 1) % aib.loop.Length] - aib.loop[longest]) * 0.5;
			aib.loop = new Vec2[1] { middle }.Concat(aib.loop.Skip(longest + 1)).Concat(aib.loop.Take(longest + 1)).ToArray();
		}
		List<double> points = new List<double>();
		Vec3 normalSum = default(Vec3);
		int framed = 0;
		List<(int, Vec2)> gaps = new List<(int, Vec2)>();
		// The first vertex is repeated at the end, so points holds Length + 1 triples and the
		// curves close on themselves.
		foreach (Vec2 vertex in aib.loop.Concat(new Vec2[1] { aib.loop[0] }))
		{
			SurfaceFrame? frame = mapper.Frame(vertex);
			if (!frame.HasValue)
			{
				// Unmappable vertices fail outright unless mapper.OnlyFaces is set. In that case a
				// zero placeholder is reserved, and gaps records its offset so the fitted net can
				// fill it later.
				if (mapper.OnlyFaces == null)
				{
					why = "its outline leaves the faces";
					return null;
				}
				gaps.Add((points.Count, vertex));
				points.Add(0.0);
				points.Add(0.0);
				points.Add(0.0);
			}
			else
			{
				Vec3 lifted = frame.Value.Origin + frame.Value.Normal * aib.shift;
				points.Add(lifted.X);
				points.Add(lifted.Y);
				points.Add(lifted.Z);
				normalSum += frame.Value.Normal;
				framed++;
			}
		}
		if (framed == 0)
		{
			why = "its outline leaves the faces";
			return null;
		}
		// Averages only the normals of the vertices that did map, which is why framed == 0 is
		// rejected first.
		Vec3 meanNormal = normalSum * (1.0 / framed);
		aib.normal = meanNormal.Normalized();
		Func<Surface> getNet = null;
		if ((form & 32) != 0)
		{
			Aid exact = new Aid();
			exact.har = aib;
			if (gaps.Count > 0)
			{
				why = "the exact surface takes an outline on one face only";
				return null;
			}
			// Samples every fourth loop vertex. The outline must lie on exactly one face, and a
			// face id of -1 counts as off the faces.
			HashSet<int> faceIds = new HashSet<int>(exact.har.loop.Where((Vec2 _, int index) => index % 4 == 0).Select(new Func<Vec2, int>(mapper.FaceAt)));
			exact.face = ((faceIds.Count == 1) ? mapper.FaceObject(faceIds.First()) : null);
			if (exact.face == null || faceIds.Contains(-1))
			{
				why = "the exact surface takes an outline on one face only";
				return null;
			}
			exact.f0 = mapper.Frame(exact.har.loop[0]);
			if (!exact.f0.HasValue)
			{
				why = "its outline leaves the faces";
				return null;
			}
			if (outward)
			{
				double[] bounds = ((IFace2)exact.face).GetUVBounds() as double[];
				if (bounds != null && bounds.Length >= 4)
				{
					double uSpan = Math.Abs(bounds[1] - bounds[0]);
					double vSpan = Math.Abs(bounds[3] - bounds[2]);
					double lastU = 0.0;
					double lastV = 0.0;
					bool firstSample = true;
					// Walks about 48 evenly spaced vertices, plus the closing one. If the
					// closest-point UV parameters, at indices 3 and 4 of the result, jump by more
					// than 40% of the face's UV span between samples, the outline is taken to
					// cross the face's seam.
					for (int step = 0; step <= exact.har.loop.Length; step += Math.Max(1, exact.har.loop.Length / 48))
					{
						Vec3? onFace = mapper.Map(exact.har.loop[Math.Min(step, exact.har.loop.Length) % exact.har.loop.Length]);
						if (!onFace.HasValue)
						{
							continue;
						}
						double[] closest = ((IFace2)exact.face).GetClosestPointOn(onFace.Value.X, onFace.Value.Y, onFace.Value.Z) as double[];
						if (closest == null || closest.Length < 5)
						{
							continue;
						}
						if (!firstSample && (Math.Abs(closest[3] - lastU) > 0.4 * uSpan || Math.Abs(closest[4] - lastV) > 0.4 * vSpan))
						{
							why = "the exact surface takes no outline across the face's own seam";
							return null;
						}
						lastU = closest[3];
						lastV = closest[4];
						firstSample = false;
					}
				}
			}
			exact.sign = 0.0;
			getNet = exact.hat;
		}
		double minX = aib.loop.Min(p => p.X);
		double maxX = aib.loop.Max(p => p.X);
		double minY = aib.loop.Min(p => p.Y);
		double maxY = aib.loop.Max(p => p.Y);
		double[,,] net = null;
		if (getNet == null)
		{
			// The margin is at least 0.5, or 5% of the larger extent. Example: x from 0 to 10
			// gives margin 0.5, so the range is -0.5 to 10.5 and nx = ceil(11) + 1 = 12 samples.
			// The count is clamped between 6 and 40.
			double margin = Math.Max(0.5, 0.05 * Math.Max(maxX - minX, maxY - minY));
			minX -= margin;
			maxX += margin;
			minY -= margin;
			maxY += margin;
			int nx = Math.Max(6, Math.Min(40, (int)Math.Ceiling(maxX - minX) + 1));
			int ny = Math.Max(6, Math.Min(40, (int)Math.Ceiling(maxY - minY) + 1));
			Vec3?[,] grid = new Vec3?[nx, ny];
			// Linear extrapolation one step past (x1, y1) away from (x2, y2). It gives null if
			// either cell is out of range or unsampled.
			Vec3? Lin(int x1, int y1, int x2, int y2)
			{
				if (x1 < 0 || y1 < 0 || x1 >= nx || y1 >= ny || x2 < 0 || y2 < 0 || x2 >= nx || y2 >= ny || !grid[x1, y1].HasValue || !grid[x2, y2].HasValue)
				{
					return null;
				}
				return grid[x1, y1].Value * 2.0 - grid[x2, y2].Value;
			}
			for (int ix = 0; ix < nx; ix++)
			{
				for (int iy = 0; iy < ny; iy++)
				{
					SurfaceFrame? sample = mapper.Frame(new Vec2(minX + (maxX - minX) * ix / (nx - 1), minY + (maxY - minY) * iy / (ny - 1)));
					if (sample.HasValue)
					{
						grid[ix, iy] = sample.Value.Origin + sample.Value.Normal * aib.shift;
					}
				}
			}
			// Unsampled cells are filled from the average of up to four directional
			// extrapolations. Results go into a copy, so each pass only spreads values sampled or
			// filled in earlier passes. nx + ny passes bound the spread, and the loop stops as
			// soon as a pass finds nothing missing.
			for (int pass = 0; pass < nx + ny; pass++)
			{
				bool missing = false;
				Vec3?[,] filled = (Vec3?[,])grid.Clone();
				for (int ix = 0; ix < nx; ix++)
				{
					for (int iy = 0; iy < ny; iy++)
					{
						if (!grid[ix, iy].HasValue)
						{
							missing = true;
							List<Vec3?> guesses = new Vec3?[4]
							{
								Lin(ix - 1, iy, ix - 2, iy),
								Lin(ix + 1, iy, ix + 2, iy),
								Lin(ix, iy - 1, ix, iy - 2),
								Lin(ix, iy + 1, ix, iy + 2)
							}.Where(v => v.HasValue).ToList();
							if (guesses.Count > 0)
							{
								filled[ix, iy] = guesses.Aggregate(default(Vec3), (Vec3 acc, Vec3? v) => acc + v.Value) * (1.0 / guesses.Count);
							}
						}
					}
				}
				grid = filled;
				if (!missing)
				{
					break;
				}
			}
			double[,,] samples = new double[nx, ny, 3];
			for (int ix = 0; ix < nx; ix++)
			{
				for (int iy = 0; iy < ny; iy++)
				{
					if (!grid[ix, iy].HasValue)
					{
						why = "the faces around it could not be sampled";
						return null;
					}
					samples[ix, iy, 0] = grid[ix, iy].Value.X;
					samples[ix, iy, 1] = grid[ix, iy].Value.Y;
					samples[ix, iy, 2] = grid[ix, iy].Value.Z;
				}
			}
			net = BsplineFit.Interpolate(samples);
			// Gap points are placed on the fitted net by normalising their 2D position into the
			// widened grid bounds. Example: x = minX + 0.25 * (maxX - minX) maps to u = 0.25.
			if (gaps.Count > 0)
			{
				NurbsSurface nurbsSurface = NurbsSurface.FromGrid(net);
				foreach (var (index, at) in gaps)
				{
					Vec3 onNet = nurbsSurface.PointAt01((at.X - minX) / (maxX - minX), (at.Y - minY) / (maxY - minY));
					points[index] = onNet.X;
					points[index + 1] = onNet.Y;
					points[index + 2] = onNet.Z;
				}
			}
		}
		ReliefSeconds[0] += stopwatch.Elapsed.TotalSeconds;
		stopwatch.Restart();
		Curve[] curves;
		if (corners.Count >= 2)
		{
			List<Curve> pieces = new List<Curve>();
			// Appending loop.Length lets the last piece end on the repeated first point. Each
			// piece takes one extra point so neighbouring pieces share their end points.
			List<int> ends = corners.Concat(new int[1] { aib.loop.Length }).ToList();
			for (int i = 0; i + 1 < ends.Count; i++)
			{
				pieces.Add(GeoBuilder.Curve3(aib.modeler, points.Skip(3 * ends[i]).Take(3 * (ends[i + 1] - ends[i] + 1)).ToArray()));
			}
			curves = pieces.ToArray();
		}
		else if ((form & 2) != 0 || (form & 4) != 0)
		{
			// points.Count / 3 is loop.Length + 1. Both halves include point half, so they meet
			// there.
			int half = points.Count / 3 / 2;
			curves = new Curve[2]
			{
				GeoBuilder.Curve3(aib.modeler, points.Take(3 * (half + 1)).ToArray()),
				GeoBuilder.Curve3(aib.modeler, points.Skip(3 * half).ToArray())
			};
		}
		else
		{
			curves = new Curve[1] { GeoBuilder.Curve3(aib.modeler, points.ToArray()) };
		}
		if (curves.Any(c => c == null))
		{
			why = "its outline could not be made a curve";
			return null;
		}
		Body2 sheet = null;
		// Tries a tight trim tolerance, then a looser one, and rebuilds the surface for each
		// attempt. A null surface ends the attempts at once.
		foreach (double tolerance in new double[2] { 1E-05, 0.0001 })
		{
			Surface surface = ((getNet != null) ? getNet() : DisplaceWriter.Create(aib.modeler, net));
			if (surface == null)
			{
				break;
			}
			if ((sheet = ((ISurface)surface).CreateTrimmedSheet5((object)curves, false, tolerance) as Body2) != null)
			{
				break;
			}
		}
		ReliefSeconds[1] += stopwatch.Elapsed.TotalSeconds;
		stopwatch.Restart();
		if (sheet == null)
		{
			why = "SOLIDWORKS could not trim the patch by its outline";
			return null;
		}
		try
		{
			if (both)
			{
				Body2 thick = aib.modeler.ThickenSheet(sheet, thickness, 2);
				if (thick == null)
				{
					why = "SOLIDWORKS could not thicken it";
				}
				return thick;
			}
			// Each side is thickened from its own copy of the sheet. aib.hap then measures each
			// side, and NaN counts as a failed side.
			Body2 side1 = aib.modeler.ThickenSheet((Body2)((IBody2)sheet).Copy2(false), thickness, 0);
			Body2 side2 = aib.modeler.ThickenSheet((Body2)((IBody2)sheet).Copy2(false), thickness, 1);
			double height1 = aib.hap(side1);
			double height2 = aib.hap(side2);
			if (double.IsNaN(height1) && double.IsNaN(height2))
			{
				// GetArea is scaled by 1e6 to report mm² beside the outline's shoelace area. The
				// outline area uses the sum taken before any reversal, hence Math.Abs.
				double patchArea = ((object[])((IBody2)sheet).GetFaces() ?? new object[0]).Cast<Face2>().Sum(f => ((IFace2)f).GetArea()) * 1000000.0;
				double outlineArea = Math.Abs(area) / 2.0;
				why = string.Format("SOLIDWORKS could not thicken it (side 1 {0}, side 2 {1}; patch {2} face(s), {3:0.##} mm\u00b2 for an outline of {4:0.##} mm\u00b2, {5} points, {6:0.#} \u00d7 {7:0.#} mm)", new object[8]
				{
					(side1 == null) ? "none" : "made",
					(side2 == null) ? "none" : "made",
					((IBody2)sheet).GetFaceCount(),
					patchArea,
					outlineArea,
					aib.loop.Length,
					maxX - minX,
					maxY - minY
				});
				return null;
			}
			if (double.IsNaN(height1) || double.IsNaN(height2))
			{
				Body2 made = (double.IsNaN(height1) ? side2 : side1);
				double madeHeight = (double.IsNaN(height1) ? height2 : height1);
				double sheetHeight = aib.hap(sheet);
				// A one-sided result is kept only if its aib.hap value differs from the sheet's by
				// more than 1e-7. It must also lie above the sheet when outward is set, or below
				// it otherwise.
				if (!double.IsNaN(sheetHeight) && Math.Abs(madeHeight - sheetHeight) > 1E-07 && madeHeight > sheetHeight == outward)
				{
					return made;
				}
				why = "SOLIDWORKS could thicken it to the other side only";
				return null;
			}
			// When both sides exist, outward picks the one with the larger aib.hap value, and
			// otherwise the smaller.
			return ((height1 > height2) == outward) ? side1 : side2;
		}
		finally
		{
			// Runs on every exit from the try, so thicken time is counted even for failed or early
			// returns.
			ReliefSeconds[2] += stopwatch.Elapsed.TotalSeconds;
		}
	}

	/// <summary>
	/// Pairs each ReliefSeconds slot with its phase name, for example "patch 1.2, trim 0.4, ...".
	/// </summary>
	private static string ReliefTimes()
	{
		return string.Join(", ", Enumerable.Select<double, string>((IEnumerable<double>)ReliefSeconds, (Func<double, int, string>)((double s, int i) => $"{ReliefPhases[i]} {s:0.0}")));
	}

	/// <summary>
	/// Adds work's elapsed time to ReliefSeconds[phase] even when work throws.
	/// </summary>
	private static T Timed<T>(int phase, System.Func<T> work)
	{
		Stopwatch stopwatch = Stopwatch.StartNew();
		try
		{
			return work();
		}
		finally
		{
			ReliefSeconds[phase] += stopwatch.Elapsed.TotalSeconds;
		}
	}

	private static readonly HashSet<string> SkinRefused = new HashSet<string>();

	private static readonly Dictionary<string, List<FaceNameEntry>> _faceTables = new Dictionary<string, List<FaceNameEntry>>();

	private static readonly Dictionary<string, List<Vec2>> FaultyShapes = new Dictionary<string, List<Vec2>>();

	internal static int ParallelFaultTest = -1;

	internal static readonly int[] PrismPaths = new int[5];

	internal static readonly int[] PrismOneCurve = new int[3];

	internal static int PrismSides = 1;

	internal static double ParallelEps = 5E-05;

	internal static bool BaseFirst = true;

	internal static bool OwnSplitCurves = true;

	private static readonly Dictionary<Surface, NurbsSurface> _splitNets = new Dictionary<Surface, NurbsSurface>();

	internal static readonly int[] OwnSplitStats = new int[2];

	internal static double ReliefBaseShift = 2E-05;

	/// <summary>
	/// Indexed in step with ReliefPhases; both have seven slots.
	/// </summary>
	internal static readonly double[] ReliefSeconds = new double[7];

	internal static int ReliefCheckpointEvery = 32;

	private static readonly string[] ReliefPhases = new string[7] { "patch", "trim", "thicken", "holes", "booleans", "volumes", "checks" };

	/// <summary>
	/// Form values for Slab. They combine bits 1, 2, 4 and 32, which Slab reads, with bits 8 and
	/// 16, which Slab itself does not test; for example 36 is 32 + 4.
	/// </summary>
	internal static int[] SlabForms = new int[8] { 36, 34, 4, 2, 3, 0, 10, 18 };

	private static void AddMapped(Vec2[] loop, bool closed, ref Aim a)
	{
		// If every point maps, the whole line is added with the given closed flag. Otherwise
		// SplitRuns cuts it into the mapped runs, and each run is added as an open line.
		Vec3?[] array = Enumerable.ToArray<Vec3?>(Enumerable.Select<Vec2, Vec3?>((IEnumerable<Vec2>)loop, (Func<Vec2, Vec3?>)a.mapper.Map));
		if (Enumerable.All<Vec3?>((IEnumerable<Vec3?>)array, (Func<Vec3?, bool>)((Vec3? p) => p.HasValue)))
		{
			a.lines.Add(((IList<Vec3>)Enumerable.ToList<Vec3>(Enumerable.Select<Vec3?, Vec3>((IEnumerable<Vec3?>)array, (Func<Vec3?, Vec3>)((Vec3? p) => p.Value))), closed));
		}
		else
		{
			a.lines.AddRange(Enumerable.Select<Piece3D, (IList<Vec3>, bool)>((IEnumerable<Piece3D>)SplitRuns(array, closed), (Func<Piece3D, (IList<Vec3>, bool)>)((Piece3D r) => ((IList<Vec3>)r.Points, false))));
		}
	}

	private static (Body2, List<(Surface, List<Face2>)>) CopyWithFaces(ref Aio a)
	{
		Body2 val = (Body2)(object)((IBody2)a.target).Copy2(false);
		List<Face2> list = Enumerable.ToList<Face2>(Enumerable.Cast<Face2>((System.Collections.IEnumerable)(object[])(object)((IBody2)val).GetFaces()));
		List<(Surface, List<Face2>)> list2 = new List<(Surface, List<Face2>)>();
		foreach (var item in a.boxes)
		{
			var (val2, num) = item;
			// A face matches an entry in a.boxes when its area is within 1e-9 plus 1e-6 relative
			// of the stored area and every GetBox coordinate is within 1e-7. Entries with no match
			// are skipped.
			Face2 val3 = Enumerable.FirstOrDefault<Face2>((IEnumerable<Face2>)list, (Func<Face2, bool>)((Face2 c) => Math.Abs(((IFace2)c).GetArea() - num) <= 1E-09 + 1E-06 * num && Enumerable.Max(Enumerable.Zip<double, double, double>((IEnumerable<double>)(double[])(object)((IFace2)c).GetBox(), (IEnumerable<double>)val2, (Func<double, double, double>)((double x, double y) => Math.Abs(x - y)))) < 1E-07));
			if (val3 == null)
			{
				continue;
			}
			Surface val4 = (Surface)(object)((IFace2)val3).GetSurface();
			list2.Add((val4, new List<Face2> { val3 }));
			if (OwnSplitCurves)
			{
				// Caches a net only for planar surfaces and stores null for all others. The cache
				// is keyed by the surface of the copied body.
				_splitNets[val4] = (((ISurface)val4).IsPlane() ? SkinBuilder.NetOf(val3) : null);
			}
		}
		if (list2.Count == 0)
		{
			throw new System.InvalidOperationException("its faces were not found on the body.");
		}
		return (val, list2);
	}

	private static bool NearOutline(Vec2 p, ref Aio a)
	{
		if (a.mapper.Outline != null && !a.mapper.Outline.IsEmpty)
		{
			// With no outline, or an empty one, every point counts as near. Otherwise a point is
			// near when DistanceToEdge is at most 0.2.
			return a.mapper.Outline.DistanceToEdge(p, 1.0) <= 0.2;
		}
		return true;
	}

	private static string? VolumeFault(Body2 b, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(false)] bool step, ref Aio a)
	{
		if (!a.solid)
		{
			return null;
		}
		// Volumes appear to be in cubic metres, so the message scales by 1e9 to mm³. A step check
		// compares with the last accepted volume at 0.01% of volume0, and a passing step check
		// moves that baseline forward. A full check compares with volume0 at 0.1%.
		double num = BodyWriter.Volume(b);
		double num2 = (step ? a.volumeBefore : a.volume0);
		if (Math.Abs(num - num2) > (step ? 0.0001 : 0.001) * a.volume0)
		{
			return $"the volume changed from {num2 * 1000000000.0:0.#} to {num * 1000000000.0:0.#} mm\u00b3";
		}
		if (step)
		{
			a.volumeBefore = num;
		}
		return null;
	}

	private static string? BodyFault(Body2 b, ref Aio a)
	{
		// The volume check runs first, and BodyWriter.Damage is consulted only when the volume
		// passes.
		return VolumeFault(b, false, ref a) ?? BodyWriter.Damage(a.target, b, a.faults0);
	}

	internal static bool BoxesOverlap(double[] a, double[] b)
	{
		// Boxes are laid out as three minimums followed by three maximums. Boxes that only touch
		// count as overlapping.
		if (a[0] <= b[3] && b[0] <= a[3] && a[1] <= b[4] && b[1] <= a[4] && a[2] <= b[5])
		{
			return b[2] <= a[5];
		}
		return false;
	}

	private static double[]? ClosestPoint(ref Aja a, ref Ajb b)
	{
		// The closest point is asked for once per b and cached, including a null result, so later
		// calls make no new query.
		if (!b.asked)
		{
			b.asked = true;
			b.point = ((IFace2)a.f).GetClosestPointOn(b.centre.X, b.centre.Y, b.centre.Z) as double[];
		}
		if (b.point == null || b.point.Length < 3)
		{
			return null;
		}
		return b.point;
	}
}
