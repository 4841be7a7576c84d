/*
 * Loads each surface's tessellation from a flat array of nine doubles per triangle and files every
 * triangle under every cell of a sparse cubic grid that its bounding box touches. Near then looks
 * only at the 3×3×3 block of cells around the query point. It tests the closest point on each
 * listed triangle against the tolerance. The triangle lists and grids share the surface index, and
 * the grid stores positions into that surface's triangle list.
 */
using System;
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Distance from a point to a surface's own tessellation, with the triangles of each surface
    /// held in a uniform grid of cubic cells.
    /// </summary>
    public sealed class MeshDistance
    {
        private readonly List<(Vec3, Vec3, Vec3)>[] _tris;
        private readonly Dictionary<(int, int, int), List<int>>[] _grid;
        private readonly double _cell;

        public MeshDistance(IList<double[]> meshes, double cell)
        {
            // The floor keeps Key's division away from zero or tiny cells, which would make the
            // cell ranges in the loops below huge.
            _cell = Math.Max(1e-4, cell);
            _tris = new List<(Vec3, Vec3, Vec3)>[meshes.Count];
            _grid = new Dictionary<(int, int, int), List<int>>[meshes.Count];
            for (int f = 0; f < meshes.Count; f++)
            {
                var t = _tris[f] = new List<(Vec3, Vec3, Vec3)>();
                var g = _grid[f] = new Dictionary<(int, int, int), List<int>>();
                double[] m = meshes[f];
                // Trailing values short of a full triangle are ignored; an array of 20 doubles
                // gives two triangles and drops the last two values.
                for (int i = 0; i + 8 < m.Length; i += 9)
                {
                    var a = new Vec3(m[i], m[i + 1], m[i + 2]);
                    var b = new Vec3(m[i + 3], m[i + 4], m[i + 5]);
                    var c = new Vec3(m[i + 6], m[i + 7], m[i + 8]);
                    int id = t.Count; t.Add((a, b, c));
                    // Every cell between the bounding box's low and high cells gets the triangle,
                    // so one triangle spanning x cells -1 to 1 is listed in three x columns.
                    var lo = Key(new Vec3(Math.Min(a.X, Math.Min(b.X, c.X)), Math.Min(a.Y, Math.Min(b.Y, c.Y)), Math.Min(a.Z, Math.Min(b.Z, c.Z))));
                    var hi = Key(new Vec3(Math.Max(a.X, Math.Max(b.X, c.X)), Math.Max(a.Y, Math.Max(b.Y, c.Y)), Math.Max(a.Z, Math.Max(b.Z, c.Z))));
                    for (int x = lo.Item1; x <= hi.Item1; x++)
                        for (int y = lo.Item2; y <= hi.Item2; y++)
                            for (int z = lo.Item3; z <= hi.Item3; z++)
                                (g.TryGetValue((x, y, z), out var list) ? list : g[(x, y, z)] = new List<int>()).Add(id);
                }
            }
        }

        private (int, int, int) Key(Vec3 p)
        {
            // Floor rather than a cast keeps negative coordinates in the right cell: -0.5 with a
            // cell of 1 gives -1, not 0.
            return ((int)Math.Floor(p.X / _cell), (int)Math.Floor(p.Y / _cell), (int)Math.Floor(p.Z / _cell));
        }

        /// <summary>True when <paramref name="p"/> is within <paramref name="tolerance"/> of the
        /// surface's own tessellation.  Only the cell containing it and its neighbouring cells are
        /// searched.</summary>
        public bool Near(Vec3 p, int face, double tolerance)
        {
            // An unknown surface index gives false instead of an index error.
            if (face < 0 || face >= _tris.Length) return false;
            var k = Key(p);
            for (int x = k.Item1 - 1; x <= k.Item1 + 1; x++)
                for (int y = k.Item2 - 1; y <= k.Item2 + 1; y++)
                    for (int z = k.Item3 - 1; z <= k.Item3 + 1; z++)
                    {
                        // Cells with no triangles are never added to the dictionary, so they are
                        // skipped.
                        List<int> list; if (!_grid[face].TryGetValue((x, y, z), out list)) continue;
                        foreach (int i in list)
                        {
                            var t = _tris[face][i];
                            double u, v, w;
                            Vec3 c = FlatMesh.ClosestOnTriangle(p, t.Item1, t.Item2, t.Item3, out u, out v, out w);
                            // Returns at the first triangle within tolerance; a triangle listed in
                            // several searched cells may be tested more than once.
                            if ((c - p).Length <= tolerance) return true;
                        }
                    }
            return false;
        }
    }
}
