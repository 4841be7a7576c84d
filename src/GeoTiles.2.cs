using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    // Everything the tiles are made of: the reusable shapes for one cell, built once and stamped at every position.
    public static class GeoTiles
    {
        /// <summary>
        /// Lower bound on how far a cell's tile may shrink; this class only declares it.
        /// </summary>
        public const double MinTileScale = 0.03;

        /// <summary>
        /// Returns (samples along the tile, samples across it). A strip gets up to 2n−1 across,
        /// capped at 17; n = 5 gives 9. A pillow with n &gt; 3 gets at least PillowSamples across,
        /// and along too when its first edge is longer than 1.
        /// </summary>
        public static (int, int) SampleCounts(GeoFacet f, int n)
        {
            int range = f.Tile.Strip ? Math.Min(17, Math.Max(n, 2 * n - 1)) : n;
            if (f.Tile.Profile == GeoProfile.Pillow && n > 3)
            {
                range = Math.Max(range, PillowSamples);
                if ((f.P10 - f.P00).Length > 1) n = Math.Max(n, PillowSamples);
            }
            return (n, range);
        }

        public static double Shape(GeoProfile p, double t)
        {
            // Clamped so callers may pass parameters a little outside 0..1 without the curves
            // leaving 0..1.
            t = Math.Max(0, Math.Min(1, t));
            switch (p)
            {
                // Quarter circle rising fast at t = 0; the Max guards the square root against
                // rounding below zero.
                case GeoProfile.Round:  return Math.Sqrt(Math.Max(0, 1 - (1 - t) * (1 - t)));
                // Mirror of Round: flat at t = 0, steep near t = 1.
                case GeoProfile.Hollow: return 1 - Math.Sqrt(Math.Max(0, 1 - t * t));
                // Smoothstep: 0 at 0, 1 at 1, zero slope at both ends; t = 0.5 gives 0.5.
                case GeoProfile.Smooth: return t * t * (3 - 2 * t);
                default:                return t;
            }
        }

        // How much of the tiling's size a cell keeps.
        public static double ScaleOf(GeoCell cell, GeoSettings s, FaceOutline outline, Func<Vec2, Vec2> warp = null)
        {
            // Flat cells and settings without tile scaling keep the full size.
            if (!s.ScalesTiles || cell.Flat) return 1;
            var at = warp != null ? warp(cell.Center) : cell.Center;                // the same point Tile asks, so cells kept and dropped agree,
            double v = s.TileScale * ModifierStack.Apply(s.Modifiers,                // and the extents the stack computes underneath agree too
                x => x.GeoEffect == GeoTarget.Scale, at, outline, 100, true) / 100;
            // The modifier result is a percent of a percent, so it is divided by 100 twice;
            // TileScale 80 with an untouched stack gives 0.8. The result is clamped to 0..1.
            return Math.Max(0, Math.Min(1, v / 100));
        }

        // One cell's tile.
        public static GeoTile Tile(GeoLattice lat, GeoCell cell, GeoSettings s, FaceOutline outline, Func<Vec2, Vec2> warp = null, double scale = 1)
        {
            var at = warp != null ? warp(cell.Center) : cell.Center;
            var mods = s.Modifiers;
            // Each target folds the modifier stack from its own starting value, sampled at the
            // same warped centre.
            double O(GeoTarget t, double start, bool percent) => ModifierStack.Apply(mods, x => x.GeoEffect == t, at, outline, start, percent);

            double height = O(GeoTarget.Height, 100, true) / 100;
            double heightMm = O(GeoTarget.HeightMm, 0, false);
            double topSize = O(GeoTarget.TopSize, s.TopSize, false);
            double apexX = O(GeoTarget.ApexX, s.ApexX, false);
            double apexY = O(GeoTarget.ApexY, s.ApexY, false);
            double vis = Math.Max(0, Math.Min(1, O(GeoTarget.Visibility, 100, true) / 100));
            // Rank against the visibility fraction hides cells: at 60 % visibility, cells ranked
            // below 0.6 stand and the rest get zero height.
            bool show = cell.Rank < vis;

            var corners = cell.Corners.Select(i => lat.Vertices[i]).ToArray();
            if (scale < 1)                  // pulled in toward its own centre; the span, and so the sample spacing, stays the tile's
                corners = corners.Select(c => cell.Center + (c - cell.Center) * scale).ToArray();
            var tile = new GeoTile
            {
                Cell = cell, Corners = corners, Profile = s.Profile,
                Strip = s.Lattice == GeoLatticeType.Strips,
                Height = show ? (s.Height * height + heightMm) * (scale < 1 && s.ScaleHeight ? scale : 1) : 0,
                Top = s.Profile == GeoProfile.Pillow ? 0 : Math.Max(0, Math.Min(0.95, topSize / 100))
            };
            // Expression profiles keep the full height and carry the scale in Lowered instead of
            // baking it into Height.
            if (s.Profile == GeoProfile.Expression && show && scale < 1 && s.ScaleHeight)
            { tile.Height = s.Height * height + heightMm; tile.Lowered = scale; }
            tile.Open = show && s.OpenTop && tile.Top > 0.01;
            // The apex shift is in percent of the lattice steps and shrinks with the tile.
            // ClampInside keeps it inside the cell.
            tile.Apex = ClampInside(tile, cell.Center, (lat.StepX * (apexX / 100) + lat.StepY * (apexY / 100)) * scale);
            // Top corners lie on lines from each base corner toward the apex; Top = 0 collapses
            // them onto the apex.
            tile.TopCorners = corners.Select(c => tile.Apex + (c - tile.Apex) * tile.Top).ToArray();
            return tile;
        }

        // Shrinks the apex shift only as far as the edge distances need, in PROPORTION to the killed edges' depth — never
        // back to the centre, and never by a flat amount the edges might miss.
        static Vec2 ClampInside(GeoTile tile, Vec2 center, Vec2 shift)
        {
            int n = tile.Corners.Length;
            // The shallowest edge sets the floor: no edge may come closer to the apex than 10 % of
            // it.
            double minDepth = Enumerable.Range(0, n).Min(i => tile.EdgeDistance(i, center));
            double floor = 0.1 * minDepth;
            double scale = 1;
            for (int i = 0; i < n; i++)
            {
                double before = tile.EdgeDistance(i, center), after = tile.EdgeDistance(i, center + shift);
                // Only edges the shift moves closer and past the floor limit the scale. The scale
                // is the fraction of the approach that stops at the floor: before 1, after 0,
                // floor 0.1 gives 0.9.
                if (after < floor && before > after)
                    scale = Math.Min(scale, Math.Max(0, (before - floor) / (before - after)));
            }
            return center + shift * scale;
        }

        // The little planes that make the tile up.
        public static void Facets(GeoTile tile, List<GeoFacet> into)
        {
            // Top facets; side facets leave Top unset.
            void Quad(Vec2 p00, Vec2 p10, Vec2 p11, Vec2 p01) { into.Add(new GeoFacet { P00 = p00, P10 = p10, P11 = p11, P01 = p01, Tile = tile, Top = true }); }

            var b = tile.Corners;
            if (tile.Strip)
            {
                // A strip stands on its WHOLE span: one folded face per cell, corners usually not coplanar
                into.Add(new GeoFacet { P00 = b[0], P10 = b[1], P11 = b[2], P01 = b[3], Tile = tile });
                return;
            }
            // A flat triangle or quad tile is a single facet. For a triangle the last corner
            // repeats b[2], so the quad degenerates.
            if (tile.Profile == GeoProfile.FlatPanels && tile.Height == 0 && (b.Length == 3 || b.Length == 4))
            { Quad(b[0], b[1], b[2], b[b.Length - 1]); return; }
            // A flat tiling of a flat face: the face's own edges closed one cell, nothing above it and nothing below.
            if (tile.Profile == GeoProfile.FlatPanels && tile.Height == 0 && tile.Planar && b.Length > 4)
            { into.Add(new GeoFacet { P00 = b[0], P10 = b[1], P11 = b[2], P01 = b[b.Length - 1], Tile = tile, Top = true, Poly2 = b }); return; }

            var t = tile.TopCorners;
            int k = b.Length;
            for (int i = 0; i < k; i++)     // the sides
                into.Add(new GeoFacet { P00 = b[i], P10 = b[(i + 1) % k], P11 = t[(i + 1) % k], P01 = t[i], Tile = tile });
            // No cap when the top has shrunk to a point or is left open.
            if (tile.Top < 0.01 || tile.Open) return;
            // A flat cap on a planar cell keeps the cell's shape: the polygon's own end, not a fan of triangles
            if (tile.Profile == GeoProfile.FlatPanels && tile.Planar && k > 4)
            { into.Add(new GeoFacet { P00 = t[0], P10 = t[1], P11 = t[2], P01 = t[k - 1], Tile = tile, Top = true, Poly2 = t }); return; }
            // A triangle cap repeats its last corner; a hexagon is split into two quads through
            // t[0] and t[3].
            if (k == 3) Quad(t[0], t[1], t[2], t[2]);
            else if (k == 4) Quad(t[0], t[1], t[2], t[3]);
            else if (k == 6) { Quad(t[0], t[1], t[2], t[3]); Quad(t[3], t[4], t[5], t[0]); }
            else for (int i = 0; i < k; i += 2)  // the top fan from the apex
                Quad(tile.Apex, t[i], t[(i + 1) % k], i + 2 <= k ? t[(i + 2) % k] : t[(i + 1) % k]);
        }

        /// <summary>
        /// A mutable static, shared across every call to SampleCounts.
        /// </summary>
        public static int PillowSamples = 9;
    }
}
