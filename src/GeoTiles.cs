/*
 * Turns one lattice cell into a tile and then into facets. Tile reads the settings and the face
 * modifiers at the cell's possibly warped centre to fix the corners, height, cap size, opening and
 * apex, and ClampInside keeps that apex off the edges. Facets then emits the tile's side walls and
 * cap as quad facets. SampleCounts picks how finely a facet is sampled, Shape maps a position
 * across it to a height, and ScaleOf gives the shrink factor that callers pass to Tile as its
 * scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>Shapes of the unit-surface tiles (the shape of the bulges on top of each cube).</summary>
    public static class GeoTiles
    {
        // The least scale for a tile: keeps every tile at least 3 % of its size.
        public const double MinTileScale = 0.03;

        /// <summary>The least number of rows and columns a Pillow tile is sampled with
        /// (odd, so the middle row is the tile's centre).</summary>
        public static int PillowSamples = 9;

        /// <summary>
        /// Returns (n, nx): a strip's second count is about twice n, capped at 17, so n = 5 gives 9
        /// and n = 10 gives 17, and with EvenCounts both counts take that value. A Pillow facet
        /// with n above 3 raises the second count to PillowSamples, and the first one too when its
        /// P00–P10 side is longer than 1.
        /// </summary>
        public static (int, int) SampleCounts(GeoFacet f, int n)
        {
            int nx = f.Tile.Strip ? Math.Min(17, Math.Max(n, 2 * n - 1)) : n;
            if (f.Tile.Strip && f.Tile.EvenCounts) n = nx;

            if (f.Tile.Profile == GeoProfile.Pillow && n > 3)
            {
                nx = Math.Max(nx, PillowSamples);
                if ((f.P10 - f.P00).Length > 1) n = Math.Max(n, PillowSamples);
            }
            return (n, nx);
        }

        /// <summary>Normalised shape profile: t (0..1 across the tile) to height (0..1).</summary>
        public static double Shape(GeoProfile p, double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            switch (p)
            {
                // Round rises like a quarter circle (t = 0.5 gives 0.866), Hollow is its mirror
                // (0.134), and Smooth is the S-curve 3t² − 2t³ (0.5 gives 0.5).
                case GeoProfile.Round: return Math.Sqrt(Math.Max(0, 1 - (1 - t) * (1 - t)));
                case GeoProfile.Hollow: return 1 - Math.Sqrt(Math.Max(0, 1 - t * t));
                case GeoProfile.Smooth: return t * t * (3 - 2 * t);
                default: return t;   // every other profile: linear
            }
        }

        /// <summary>The cell's scale factor: the unit cells' Scale slider, times the
        /// Scale modifiers at the cell's own centre, clamped to 0–1. 1 when Scale is off.</summary>
        public static double ScaleOf(GeoCell cell, GeoSettings s, FaceOutline outline, Func<Vec2, Vec2> warp = null)
        {
            if (!s.ScalesTiles || cell.Flat) return 1;
            Vec2 at = warp != null ? warp(cell.Center) : cell.Center;
            // Both TileScale and the modifier result are read as percents: TileScale 50 with
            // modifiers returning 100 gives 50 × 100 / 100 = 50, then 50 / 100 = 0.5.
            double m = s.TileScale * ModifierStack.Apply(s.Modifiers, x => x.GeoEffect == GeoTarget.Scale,
                at, outline, 100, true) / 100;
            return Math.Max(0, Math.Min(1, m / 100));
        }

        public static GeoTile Tile(GeoLattice lat, GeoCell cell, GeoSettings s, FaceOutline outline, Func<Vec2, Vec2> warp = null, double scale = 1)
        {
            Vec2 at = warp != null ? warp(cell.Center) : cell.Center;   // modifiers are shapes on the face: evaluate at the tile's warped centre

            double mod(GeoTarget t, double start, bool percent) => ModifierStack.Apply(s.Modifiers, x => x.GeoEffect == t, at, outline, start, percent);

            // The height modifiers start from 100 % and 0 mm, so with none they leave the slider
            // height unchanged; the TopSize and apex modifiers start from the slider values.
            double heightPct = mod(GeoTarget.Height, 100, true) / 100;
            double heightMm = mod(GeoTarget.HeightMm, 0, false);
            double top = mod(GeoTarget.TopSize, s.TopSize, false);
            double apexX = mod(GeoTarget.ApexX, s.ApexX, false);
            double apexY = mod(GeoTarget.ApexY, s.ApexY, false);
            // The share of the cells that stay (100 %, the default, all of them).
            double visibility = Math.Max(0, Math.Min(1, mod(GeoTarget.Visibility, 100, true) / 100));
            bool visible = cell.Rank < visibility;   // stable per cell: the same cells stay out as the slider moves

            Vec2[] verts = cell.Corners.Select(i => lat.Vertices[i]).ToArray();
            if (scale < 1)    // scaled about the cell's centre
                verts = verts.Select(c => cell.Center + (c - cell.Center) * scale).ToArray();

            // A cell that is left out gets height 0. Height is Height × percent + mm, times the
            // scale when Scale height is on: 2 mm at 100 % plus 0.5 mm, scaled by 0.5, gives 1.25
            // mm. Top is the TopSize percent as a fraction capped at 0.95 (40 gives 0.4), and it
            // is always 0 for Pillow.
            var tile = new GeoTile
            {
                Cell = cell,
                Corners = verts,
                Profile = s.Profile,
                Strip = s.Lattice == GeoLatticeType.Strips,
                EvenCounts = s.Lattice == GeoLatticeType.Strips && s.CutApplies,
                Height = visible ? (s.Height * heightPct + heightMm) * (scale < 1 && s.ScaleHeight ? scale : 1) : 0,
                Top = s.Profile == GeoProfile.Pillow ? 0 : Math.Max(0, Math.Min(0.95, top / 100))
            };
            if (s.Profile == GeoProfile.Expression & visible && scale < 1 && s.ScaleHeight)
            {   // With Scale height on, an Expression tile keeps its full height and
                // carries the scale as its lowering factor instead.
                tile.Height = s.Height * heightPct + heightMm;
                tile.Lowered = scale;
            }
            // The opening through the cap: only a closed cap (Top above zero) of a cell that stays.
            tile.Open = visible && s.OpenTop && tile.Top > 0.01;

            // the apex: pulled from the centre by the Apex X/Y percentages, clamped to stay inside the tile
            Vec2 shift = lat.StepX * (apexX / 100) + lat.StepY * (apexY / 100);
            // The shift shrinks with the corners so the apex keeps its place within the scaled
            // tile; the corners were scaled about the same centre, so that centre stays put.
            shift = shift * scale;
            tile.Apex = ClampInside(tile, cell.Center, shift);

            // the closed cap: each corner pulled in towards the apex by the Top size percentage
            tile.TopCorners = verts.Select(c => tile.Apex + (c - tile.Apex) * tile.Top).ToArray();
            return tile;
        }

        /// <summary>Shortens the apex shift so the apex keeps at least 10% of the centre's distance
        /// to its nearest edge away from every edge, so the tile never self-intersects.</summary>
        private static Vec2 ClampInside(GeoTile tile, Vec2 center, Vec2 shift)
        {
            int n = tile.Corners.Length;
            double nearest = Enumerable.Range(0, n).Min(i => tile.EdgeDistance(i, center));
            double maxShift = 0.1 * nearest;
            double factor = 1;
            for (int i = 0; i < n; i++)
            {
                double d0 = tile.EdgeDistance(i, center);
                double d1 = tile.EdgeDistance(i, center + shift);
                // Only edges that the shift brings closer than maxShift limit it. The factor is
                // the share of the shift at which the distance, taken to change linearly, falls to
                // maxShift: d0 = 10, maxShift = 1 and d1 = 0.5 give (10 − 1) / (10 − 0.5) ≈ 0.947.
                if (d1 < maxShift && d0 > d1)
                    factor = Math.Min(factor, Math.Max(0, (d0 - maxShift) / (d0 - d1)));
            }
            return center + shift * factor;
        }

        /// <summary>Builds the quad facets for one tile.</summary>
        public static void Facets(GeoTile tile, List<GeoFacet> into)
        {
            // Cap facets are marked Top; the side walls added below are not.
            void Quad(Vec2 a, Vec2 b, Vec2 c, Vec2 d) => into.Add(new GeoFacet { P00 = a, P10 = b, P11 = c, P01 = d, Tile = tile, Top = true });

            Vec2[] v = tile.Corners;
            if (tile.Strip)
            {
                // Strips: one straight panel.
                // Side order is the lattice bottom-left, bottom-right, top-right, top-left.
                into.Add(new GeoFacet { P00 = v[0], P10 = v[1], P11 = v[2], P01 = v[3], Tile = tile });
                return;
            }
            if (tile.Profile == GeoProfile.FlatPanels && tile.Height == 0)
            {
                // A flat tile: one panel, a polygon panel when it has more than four sides.

                if (v.Length == 3 || v.Length == 4)
                {
                    // For a triangle v[Length − 1] is v[2], so the quad repeats its third corner.
                    into.Add(new GeoFacet { P00 = v[0], P10 = v[1], P11 = v[2], P01 = v[v.Length - 1], Tile = tile, Top = true });
                    return;
                }
                // A flat polygon that is not Planar falls through to the walls and cap below.
                if (tile.Planar && v.Length > 4)
                {
                    into.Add(new GeoFacet { P00 = v[0], P10 = v[1], P11 = v[2], P01 = v[v.Length - 1], Tile = tile, Top = true, Poly2 = v });
                    return;
                }
            }
            Vec2[] w = tile.TopCorners;
            int n = v.Length;
            // Builds one wall per edge, joining base edge i → i+1 to the same edge of the cap
            // ring; the last edge wraps back to corner 0.
            for (int i = 0; i < n; i++)
                into.Add(new GeoFacet { P00 = v[i], P10 = v[(i + 1) % n], P11 = w[(i + 1) % n], P01 = w[i], Tile = tile });
            // There is no cap when Top is near zero, because the cap ring has then shrunk onto the
            // apex, or when the top is open.
            if (tile.Top < 0.01 || tile.Open) return;

            // The closed cap (the ring of points shrunk by TopSize): a planar FlatPanels cap of
            // more than four sides is one polygon panel; three, four and six sides are quads;
            // any other count is fanned from the apex.
            if (tile.Profile == GeoProfile.FlatPanels && tile.Planar && n > 4)
            { into.Add(new GeoFacet { P00 = w[0], P10 = w[1], P11 = w[2], P01 = w[w.Length - 1], Tile = tile, Top = true, Poly2 = w }); return; }
            if (n == 3) Quad(w[0], w[1], w[2], w[2]);
            else if (n == 4) Quad(w[0], w[1], w[2], w[3]);
            else if (n == 6)
            {
                // Six sides split into two quads along the w[0]–w[3] diagonal.
                Quad(w[0], w[1], w[2], w[3]);
                Quad(w[3], w[4], w[5], w[0]);
            }
            else
                for (int i = 0; i < n; i += 2)
                    Quad(tile.Apex, w[i], w[(i + 1) % n], (i + 2) <= n ? w[(i + 2) % n] : w[(i + 1) % n]);
        }
    }
}
