/*
 * Models tiles raised above tessellation cells, the stepped facets inside them, and cells placed
 * from custom tiles. GeoTile.HeightAt picks a height by profile: a pillow built from normalized
 * edge distances, an expression evaluated over a per-tile variable array, or a shaped step height.
 * PullFactor scales each non-zero result. ClippedTo copies a tile onto new corners and drops its
 * caches so they are rebuilt for the new polygon. GeoFacet maps unit-square coordinates bilinearly
 * onto its 2D corners or its 3D quad Q.
 */
using System;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A tile lifted above its base. Owns the per-tile profile, expression and
    /// pull factor.
    /// </summary>
    public sealed class GeoTile
    {
        public GeoCell Cell;
        public Vec2[] Corners;
        public Vec2 Apex;
        public Vec2[] TopCorners;
        public double Height, Top;
        public bool Open;
        public double PullFactor = 1;
        public double Lowered = 1;

        public GeoProfile Profile;
        public GeoExpression Expr;
        public Vec2 AxisX, AxisY;
        public double CellSize, Period;
        public bool Strip, Planar;
        public Vec3? Lift;

        double[] _pillowNorm;
        double[] _vars;

        public GeoTile ClippedTo(Vec2[] corners, bool flat)
        {
            GeoTile t = (GeoTile)MemberwiseClone();
            // MemberwiseClone shares the cache arrays, and _pillowNorm depends on Corners, so both
            // caches are cleared for the clone to rebuild its own.
            t._vars = null;
            t._pillowNorm = null;
            t.Corners = corners;
            if (flat) { t.Height = 0; t.Apex = new Vec2(corners.Average(c => c.X), corners.Average(c => c.Y)); }
            // Each top corner moves toward Apex by the factor Top; with Top 0.5, apex (0,0) and
            // corner (2,0), the top corner is (1,0).
            t.TopCorners = corners.Select(c => t.Apex + (c - t.Apex) * Top).ToArray();
            return t;
        }

        public double HeightAt(GeoFacet f, double t, Vec2 m)
        {
            if (Height == 0 || PullFactor == 0) return 0;
            if (Profile == GeoProfile.Pillow) return PullFactor * Height * Pillow(m);
            if (Profile == GeoProfile.Expression)
                return f.Top || !(t <= 0) ? PullFactor * Lowered * Formula(f.Top ? 1 : t, m) : 0;
            return PullFactor * (f.Top ? Height : Height * GeoTiles.Shape(Profile, t));
        }

        double Formula(double t, Vec2 m)
        {
            if (Expr == null) return 0;
            // The buffer is allocated once per tile and reused, with slots in the order of
            // GeoLayout.TileVariables.
            double[] w = _vars ?? (_vars = new double[GeoLayout.TileVariables.Length]);
            Vec2 r = m - Apex, g = m - Cell.Center;
            w[0] = t;
            // Smallest signed distance to any edge, clamped so points outside the polygon read 0.
            w[1] = Math.Max(0, Enumerable.Range(0, Corners.Length).Min(i => EdgeDistance(i, m)));
            w[2] = r.Length;
            w[3] = r.Length < 1e-6 ? 0 : Math.Atan2(r.Y, r.X);
            w[4] = g.X * AxisX.X + g.Y * AxisX.Y;
            w[5] = g.X * AxisY.X + g.Y * AxisY.Y;
            w[6] = m.X; w[7] = m.Y;
            w[8] = Height; w[9] = Top; w[10] = CellSize;
            w[11] = Cell.Rank; w[12] = Cell.Center.X; w[13] = Cell.Center.Y; w[14] = Period;
            return Expr.Eval(w);
        }

        double Pillow(Vec2 m)
        {
            // Each edge's distance from the apex normalizes its factor, so the product is 1 at the
            // apex and 0 on any edge.
            if (_pillowNorm == null)
                _pillowNorm = Enumerable.Range(0, Corners.Length).Select(i => EdgeDistance(i, Apex)).ToArray();
            double v = 1;
            for (int i = 0; i < Corners.Length; i++)
                v *= Math.Max(0, EdgeDistance(i, m) / _pillowNorm[i]);
            return v;
        }

        internal double EdgeDistance(int i, Vec2 p)
        {
            Vec2 a = Corners[i], e = Corners[(i + 1) % Corners.Length] - a;
            double length = e.Length;
            // Cross product over edge length gives a signed distance, positive left of the edge
            // from corner i to i+1; near-zero edges give 0.
            return length < 1e-12 ? 0 : (e.X * (p.Y - a.Y) - e.Y * (p.X - a.X)) / length;
        }
    }

    /// <summary>
    /// One step within a tile: its corners, a bilinear map over the unit square
    /// and its polygon.
    /// </summary>
    public sealed class GeoFacet
    {
        public Vec2 P00, P10, P11, P01;
        public GeoTile Tile;
        public bool Top;
        public int RimSides;
        public bool InsideLock, OnEdge;

        public Vec3[] Q;
        public Vec2[] Poly2;
        public Vec3[] Poly;

        public Vec2 At(double s, double t)
        {
            // Corners map as (0,0) to P00, (1,0) to P10, (1,1) to P11 and (0,1) to P01; (0.5,0.5)
            // averages all four.
            return P00 * ((1 - s) * (1 - t)) + P10 * (s * (1 - t)) + P11 * (s * t) + P01 * ((1 - s) * t);
        }

        public Vec3 At3(double s, double t)
        {
            // Q holds the 3D corners in the same order as P00, P10, P11, P01.
            return Q[0] * ((1 - s) * (1 - t)) + Q[1] * (s * (1 - t)) + Q[2] * (s * t) + Q[3] * ((1 - s) * t);
        }
    }

    /// <summary>A cell built from a custom tile, placed by its center and axes.</summary>
    public sealed class GeoCustomCell
    {
        public GeoTile Tile;
        public CustomTile Source;
        public Vec2 Center, Ex, Ey;
        public double ZScale;
        public bool Border;

        /// <summary>
        /// Only X and Y are placed along Ex and Ey; Z is not used here.
        /// </summary>
        public Vec2 Map(Vec3 p) { return Center + Ex * p.X + Ey * p.Y; }
    }
}
