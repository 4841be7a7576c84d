/*
 * Holds the shared, mutable settings that steer skin building, along with the geometry helpers
 * that work on them: box and polygon overlap tests, point-in-polygon, path length, the circle
 * through three points, and measurements in a torus frame. SpikeSurface ties the torus helpers
 * together. It builds an arc of the tube's cross-section from TubePoint ends, reads the arc
 * parameters back, and asks the modeler to revolve the arc about the frame axis. Every curve and
 * surface it creates passes through Hold.
 */
using System;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
	internal static partial class SkinBuilder
	{
		internal static bool AcrossFaces = true;

		internal static double AcrossGapMax = 5E-06;

		internal static bool AcrossKept = true;

		internal static double SharedFitMax = 5E-07;

		internal static bool Enabled = true;

		internal static bool FollowWalls = true;

		internal static double WindSplit = 0.0;

		internal static bool OwnNet = false;

		internal static bool SpinTorus = true;

		internal static bool SpinRevolved = true;

		internal static int DevMaxPads = -1;

		internal static double StepLen = 0.0012;

		internal static int TopSurfaces = 1;

		internal static bool EmbossGuard = true;

		internal static bool PlainBodyEdges = true;

		internal static bool VertexOnCurveEnds = true;

		internal static double DraftSlack = 0.00017453292519943296;

		internal static double NearGap = 0.05;

		private static double Dist(double[] a, double[] b)
		{
			return Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]) + (a[2] - b[2]) * (a[2] - b[2]));
		}

		internal static void DumpShared(string what)
		{
			// Logs only while Dump is set.
			if (Dump)
			{
				Log.Info("Relief", "skin dump: an edge between two picked faces: " + what);
			}
		}

		/// <summary>
		/// Returns true when two boxes laid out as minX, minY, maxX, maxY overlap or just touch,
		/// e.g. u=(0,0,1,1) and v=(1,0,2,1) gives true.
		/// </summary>
		internal static bool ClearOfOwnLoops(double[] u, double[] v)
		{
			return v[0] <= u[2] && u[0] <= v[2] && v[1] <= u[3] && u[1] <= v[3];
		}

		/// <summary>
		/// Returns true when A's first vertex lies in B, or B's first vertex lies in A. An empty
		/// polygon never overlaps.
		/// </summary>
		internal static bool PolysOverlap(Vec2[] A, Vec2[] B)
		{
			if (A.Length == 0 || B.Length == 0)
			{
				return false;
			}
			if (!PolyClip.Inside(A[0], B))
			{
				return PolyClip.Inside(B[0], A);
			}
			return true;
		}

		internal static bool PointInPoly(Vec2[] poly, Vec2 q)
		{
			bool inside = false;
			int i = 0;
			int j = poly.Length - 1;
			while (i < poly.Length)
			{
				// Even-odd ray cast: the edge must straddle the horizontal line through q, and its
				// crossing must lie right of q. The straddle test keeps the two Y values
				// different, so the division cannot be by zero.
				if (poly[i].Y > q.Y != poly[j].Y > q.Y && q.X < (poly[j].X - poly[i].X) * (q.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
				{
					inside = !inside;
				}
				// j trails i, so the first edge tested runs from the last vertex to the first,
				// closing the polygon.
				j = i++;
			}
			return inside;
		}

		/// <summary>
		/// Sums consecutive segment lengths with no closing segment. Fewer than two points gives 0.
		/// </summary>
		internal static double RingLength(Vec3[] pp)
		{
			double s = 0.0;
			for (int i = 0; i + 1 < pp.Length; i++)
			{
				s += (pp[i + 1] - pp[i]).Length;
			}
			return s;
		}

		internal static Vec3 Lift(Vec2 q)
		{
			return new Vec3(q.X, q.Y, 0.0);
		}

		internal static double PathLength(Vec3[] pp)
		{
			double num = 0.0;
			for (int i = 0; i + 1 < pp.Length; i++)
			{
				num += (pp[i + 1] - pp[i]).Length;
			}
			return num;
		}

		/// <summary>
		/// Finds the circumcentre of a, b, c. Collinear or coincident points give false, leaving
		/// centre at a and the raw normal. Example: a=(0,0,0), b=(2,0,0), c=(0,2,0) gives
		/// n=(0,0,4), denom=16, centre (1,1,0), normal (0,0,1).
		/// </summary>
		internal static bool Circle(Vec3 a, Vec3 b, Vec3 c, out Vec3 centre, out Vec3 normal)
		{
			Vec3 ab = b - a;
			Vec3 ac = c - a;
			Vec3 n = ab.Cross(ac);
			double denom = n.Dot(n);
			centre = a;
			normal = n;
			if (denom < 1E-30)
			{
				return false;
			}
			centre = a + (ac.Cross(n) * ab.Dot(ab) + n.Cross(ab) * ac.Dot(ac)) * (1.0 / (2.0 * denom));
			normal = n.Normalized();
			return true;
		}

		/// <summary>
		/// Strips the axial part of the offset from the frame centre. A point on the axis returns
		/// the zero vector.
		/// </summary>
		private static Vec3 RadialDir(Vec3 p, ref ArcState c)
		{
			Vec3 v = p - c.c;
			Vec3 d = v - c.axis * v.Dot(c.axis);
			if (!(d.Length < 1E-12))
			{
				return d.Normalized();
			}
			return new Vec3(0.0, 0.0, 0.0);
		}

		/// <summary>
		/// s is the distance out from the tube's centre circle in the radial direction, and h is
		/// the height along the axis. off is the distance from the tube surface. For big=10 and
		/// small=2, a point at radius 12 with h=0 gives angle 0 and off 0.
		/// </summary>
		private static double TubeAngle(Vec3 p, out double off, ref ArcState c)
		{
			Vec3 v = p - c.c;
			double h = v.Dot(c.axis);
			double s = (v - c.axis * h).Length - c.big;
			off = Math.Abs(Math.Sqrt(s * s + h * h) - c.small);
			return Math.Atan2(h, s);
		}

		/// <summary>
		/// Angle f is measured from mid, in the e/axis plane around centre, at radius small.
		/// </summary>
		private static Vec3 TubePoint(double f, ref ArcState c)
		{
			return c.centre + (c.e * Math.Cos(c.mid + f) + c.axis * Math.Sin(c.mid + f)) * c.small;
		}

		private static Surface SpikeSurface(bool reversed, ref ArcState c)
		{
			Curve spine;
			// When reversed, the arc's ends are swapped and turn is negated, so the arc runs the
			// other way.
			if (!reversed)
			{
				spine = (c.modeler.CreateArc(c.centre.ToArray(), c.turn.ToArray(), c.small, TubePoint(c.lo, ref c).ToArray(), TubePoint(c.hi, ref c).ToArray()) as Curve);
			}
			else
			{
				spine = (c.modeler.CreateArc(c.centre.ToArray(), (c.turn * -1.0).ToArray(), c.small, TubePoint(c.hi, ref c).ToArray(), TubePoint(c.lo, ref c).ToArray()) as Curve);
			}
			if (spine == null)
			{
				Log.Info("Relief", "skin spike: no arc");
				return null;
			}
			Hold(spine);
			spine.GetEndParams(out var i, out var j, out var _, out var _);
			double fa = ArcParam(reversed ? TubePoint(c.hi, ref c) : TubePoint(c.lo, ref c));
			double fb = ArcParam(reversed ? TubePoint(c.lo, ref c) : TubePoint(c.hi, ref c));
			// Keeps the range increasing across the wrap, e.g. fa=5.9 and fb=0.3 become 5.9 …
			// 6.58.
			if (fb < fa)
			{
				fb += Math.PI * 2.0;
			}
			(string, object)[] array = new(string, object)[2]
			{
				($"the face's part {fa:0.######} … {fb:0.######}", new double[2] { fa, fb }),
				("the arc's range", new double[2]
				{
					Math.Min(i, j),
					Math.Max(i, j)
				})
			};
			(string, object)[] array2 = array;
			// Tries the face's range first, then the arc's own range. The first surface made is
			// returned. Exceptions are only logged, and if both attempts fail the result is null.
			for (int k = 0; k < array2.Length; k++)
			{
				var (text, obj) = array2[k];
				Surface surface = null;
				string text2 = null;
				try
				{
					surface = (c.modeler.CreateRevolutionSurface(spine, c.c.ToArray(), c.axis.ToArray(), obj) as Surface);
				}
				catch (Exception ex)
				{
					text2 = ex.Message;
				}
				Log.Info("Relief", $"skin spike: the arc ({i:0.######} … {j:0.######}) revolved with ends = {text}: " + ((surface != null) ? ("made, kind " + ((ISurface)surface).Identity()) : ("nothing" + ((text2 != null) ? (" (" + text2 + ")") : ""))));
				if (surface != null)
				{
					return Hold(surface);
				}
			}
			return null;

			double ArcParam(Vec3 q)
			{
				return spine.ReverseEvaluate(q.X, q.Y, q.Z);
			}
		}
	}
}
