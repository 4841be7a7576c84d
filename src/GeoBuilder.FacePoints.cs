/*
 * Picks an interior point of a face from its tessellation, and samples a fitted surface grid to
 * collect points lying far enough from a face outline. InsidePoint takes the centroid of the
 * largest tessellation triangle and snaps it onto the face. EdgePointsOf tests each sampled grid
 * point against the outline through the layout-warped facet position, and appends accepted points
 * to a per-tile list that persists across calls.
 */
using SWConst = SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Clipper2Lib;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        /// <summary>Interior point of a face: the centroid of its largest tessellation
        /// triangle, projected onto the face where possible.</summary>
        private static Vec3? InsidePoint(Face2 face)
        {
            if (!(face.GetTessTriangles(true) is float[] t) || t.Length < 9)
                return null;
            int best = 0;
            double bestArea = -1;
            // The condition i + 8 < t.Length skips any trailing values that do not make up a whole
            // triangle.
            for (int i = 0; i + 8 < t.Length; i += 9)
            {
                var a = new Vec3(t[i], t[i + 1], t[i + 2]);
                var b = new Vec3(t[i + 3], t[i + 4], t[i + 5]);
                var cc = new Vec3(t[i + 6], t[i + 7], t[i + 8]);
                // The cross product's length is twice the triangle area, which is enough for
                // comparing triangles, e.g. corners (0,0,0), (2,0,0), (0,2,0) give 4.
                double area = (b - a).Cross(cc - a).Length;
                if (area > bestArea) { bestArea = area; best = i; }
            }
            var c = new Vec3((t[best] + t[best + 3] + t[best + 6]) / 3.0,
                             (t[best + 1] + t[best + 4] + t[best + 7]) / 3.0,
                             (t[best + 2] + t[best + 5] + t[best + 8]) / 3.0);
            // Falls back to the raw centroid when the projection yields no usable coordinates.
            if (face.GetClosestPointOn(c.X, c.Y, c.Z) is double[] r && r.Length >= 3)
                return new Vec3(r[0], r[1], r[2]);
            return c;
        }

        private static void EdgePointsOf(GeoLayout layout, GeoFacet f, double[,,] q,
            FaceOutline outline, Dictionary<GeoTile, List<(Vec3, bool)>> into)
        {
            // Tiles share one list, so repeated calls for facets of the same tile keep appending
            // to it.
            if (!into.TryGetValue(f.Tile, out var list))
                into[f.Tile] = list = new List<(Vec3, bool)>();
            int nu = q.GetLength(0), nv = q.GetLength(1);
            var pu = BsplineFit.Params(nu); var pv = BsplineFit.Params(nv);
            // The stride Math.Max(1, n / 6) gives about seven samples per direction, e.g. nu = 20
            // gives stride 3 and i = 0..18, while nu below 6 samples every row.
            for (int i = 0; i < nu; i += Math.Max(1, nu / 6))
                for (int j = 0; j < nv; j += Math.Max(1, nv / 6))
                {
                    var v = new Vec3(q[i, j, 0], q[i, j, 1], q[i, j, 2]);
                    var p = layout.Warp(f.At(pu[i], pv[j]));
                    double eps = f.Wall ? EdgeMinHeight : 0.1;
                    // The flag records which side passed, false inside and true outside, and each
                    // side needs at least eps of clearance from the edge.
                    if (outline.Contains(p))
                    {
                        if (outline.DistanceToEdge(p, 0.2) >= eps)
                            list.Add((v, false));
                    }
                    else
                    {
                        outline.ClosestBoundaryPoint(p, out double dist);
                        if (dist >= eps)
                            list.Add((v, true));
                    }
                }
        }
    }
}
