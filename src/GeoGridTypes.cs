/*
 * Tiles of a surface pattern report the height at any point according to their profile: a pillow
 * weight, a user formula fed with fifteen variables, or a shape applied to a facet's rise
 * parameter, all scaled by PullFactor. Facets interpolate four corner points bilinearly, or, when
 * they are fan triangles, pass their coordinates through Sub to a parent facet. Custom cells
 * convert points between a cell's own axes and layout coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools{

public sealed class GeoTile
{
	public GeoCell Cell;
	public Vec2[] Corners, TopCorners;
	public Vec2 Apex;
	public double Height; // the zero value is "off"
	public double Top;
	public bool Open;
	public GeoProfile Profile;
	public GeoExpression Expr;
	public Vec2 AxisX, AxisY;
	public double CellSize, Period;
	public bool Strip, Planar, Cut, EvenCounts, AtEdge, Junction, ToLine;
	public Vec3? Lift;
	private double[] _pillowNorm;

	public GeoTile ClippedTo(Vec2[] corners, bool flat)
	{
		// MemberwiseClone shares Cell, Profile and Expr with the original, and resetting both
		// caches keeps the clone from reusing the variable buffer or normalisers computed for the
		// old corners.
		var t = (GeoTile)MemberwiseClone();
		t._vars = null;
		t._pillowNorm = null;
		t.Corners = corners;
		if (flat)
		{
			t.Height = 0;
			t.Apex = new Vec2(corners.Average(c => c.X), corners.Average(c => c.Y));
		}
		// Each corner moves toward the apex by the factor Top, so with Top 0.5 a corner 10 units
		// from the apex lands 5 units away.
		t.TopCorners = corners.Select(c => t.Apex + (c - t.Apex) * Top).ToArray();
		return t;
	}

	public double HeightAt(GeoFacet f, double t, Vec2 m)
	{
		if (Height == 0 || PullFactor == 0) return 0;
		if (Profile == GeoProfile.Pillow) return PullFactor * Height * Pillow(m);
		if (Profile == GeoProfile.Expression)
		{
			// Side points at or below the base stay at zero, and top facets always evaluate the
			// formula at full rise.
			if (!f.Top && t <= 0) return 0;
			return PullFactor * Lowered * Formula(f.Top ? 1 : t, m);
		}
		return PullFactor * (f.Top ? Height : Height * GeoTiles.Shape(Profile, t));
	}

	double[] _vars;
	private double Formula(double t, Vec2 m)
	{
		if (Expr == null) return 0;
		var v = _vars ?? (_vars = new double[GeoLayout.TileVariables.Length]);
		var d = m - Apex; // this vertex's offset from the apex and from the cell's own centre both feed the variables below
		var c = m - Cell.Center;
		v[0] = t;
		// This is the distance to the nearest side, clamped so that points past an edge count as
		// lying on it.
		v[1] = Math.Max(0, Enumerable.Range(0, Corners.Length).Min(i => EdgeDistance(i, m)));
		v[2] = d.Length;
		v[3] = d.Length < 1e-6 ? 0 : Math.Atan2(d.Y, d.X);
		v[4] = c.X * AxisX.X + c.Y * AxisX.Y;
		v[5] = c.X * AxisY.X + c.Y * AxisY.Y;
		v[6] = m.X;
		v[7] = m.Y;
		v[8] = Height;
		v[9] = Top;
		v[10] = CellSize;
		v[11] = Cell.Rank;
		v[12] = Cell.Center.X;
		v[13] = Cell.Center.Y;
		v[14] = Period;
		return Expr.Eval(v);
	}

	// The pillow's height weight at a vertex: each side's normalised perpendicular-distance ratio
	// multiplied together — 1 at the apex, falling to 0 along every edge — its normalisers cached on first use, one per side.
	private double Pillow(Vec2 m)
	{
		if (_pillowNorm == null) _pillowNorm = Enumerable.Range(0, Corners.Length).Select(i => EdgeDistance(i, Apex)).ToArray();
		double w = 1;
		// At the apex every ratio is 1, and on any side one ratio is 0, which zeroes the whole
		// product.
		for (int i = 0 ; i < Corners.Length ; i++) w *= Math.Max(0, EdgeDistance(i, m) / _pillowNorm[i]);
		return w;
	}

	// Signed perpendicular distance from side i's line to a point.
	internal double EdgeDistance(int i, Vec2 p)
	{
		var a = Corners[i];
		var e = Corners[(i + 1) % Corners.Length] - a;
		var l = e.Length;
		return l < 1e-12 ? 0 : (e.X * (p.Y - a.Y) - e.Y * (p.X - a.X)) / l;
	}

	public double PullFactor = 1, Lowered = 1;
}

public sealed class GeoFacet
{
	public Vec2 P00, P10, P11, P01;
	public GeoTile Tile;
	public bool Top;
	public int RimSides;
	public bool InsideLock;
	public bool FlatCentre, OnEdge, Wall; public GeoFacet Of; public Func<double, double, Vec2> Sub; public int CutSides;
	public Vec3[] Q;
	public Vec2[] Poly2;
	public Vec3[] Poly;

	public Vec2 At(double s, double t)
	{
		if (Of != null)
		{
			var u = Sub(s, t); // a fan triangle's own (s, t) to the cell facet's own coordinates
			return Of.At(u.X, u.Y);
		}
		// With s and t both 0.5, the result is the mean of the four corners.
		return P00 * ((1 - s) * (1 - t)) + P10 * (s * (1 - t)) + P11 * (s * t) + P01 * ((1 - s) * t);
	}

	public double HeightT(double s, double t)
	{
		if (Of != null)
		{
			var u = Sub(s, t);
			// The rise parameter comes from the parent facet's t, not the triangle's own.
			return u.Y;
		}
		return t;
	}

	public double HeightShare(double s, double t) => Wall ? t : 1;

	public Vec3 At3(double s, double t) => Q[0] * ((1 - s) * (1 - t)) + Q[1] * (s * (1 - t)) + Q[2] * (s * t) + Q[3] * ((1 - s) * t);
}

public sealed class GeoCustomCell
{
	public GeoTile Tile;
	public CustomTile Source;
	public Vec2 Center, Ex, Ey;
	public double ZScale;
	public bool Border, Cut;
	public List<TileCutPart>[] Parts;

	/// <summary>
	/// This inverts Map's planar part by Cramer's rule: with Center at the origin, Ex (2,0) and Ey
	/// (0,1), the point (4,3) unmaps to (2,3).
	/// </summary>
	public Vec2 Unmap(Vec2 m) { var r = m - Center; var d = Ex.X * Ey.Y - Ex.Y * Ey.X; return new Vec2((r.X * Ey.Y - r.Y * Ey.X) / d, (Ex.X * r.Y - Ex.Y * r.X) / d); }

	/// <summary>
	/// Only p.X and p.Y are used, and Z is ignored here.
	/// </summary>
	public Vec2 Map(Vec3 p) => Center + Ex * p.X + Ey * p.Y;
}
}
