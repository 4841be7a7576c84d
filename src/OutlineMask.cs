using System;
using System.Linq;
using System.Runtime.CompilerServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Clipper = Clipper2Lib;

namespace AdvancedSurfaceTools
{
    // =============================================================
    // Keeping shapes inside the faces
    // =============================================================

    /// <summary>A coarse inside/outside grid over a face outline. Fits test many points per candidate,
    /// so the outline is sampled once here and later tests are plain lookups.</summary>
    public sealed class OutlineMask
    {
        /// <summary>
        /// Row-major, index j * _nx + i; one flag per cell, true when the cell's centre lies inside
        /// the outline.
        /// </summary>
        readonly bool[] _inside;
        readonly int _nx, _ny;
        readonly double _x0, _y0, _step;
        public FaceOutline Outline { get; }

        /// <summary>A grid over the outline's bounding box, <paramref name="maxCells"/> cells on its long
        /// side, each holding whether its centre lies inside the outline.</summary>
        public OutlineMask(FaceOutline outline, int maxCells = 400)
        {
            Outline = outline;
            // Floored at 1e-6 so a degenerate outline, a line or a point, still gives a nonzero
            // step and no division by zero.
            double spanX = Math.Max(1e-6, outline.Max.X - outline.Min.X);
            double spanY = Math.Max(1e-6, outline.Max.Y - outline.Min.Y);
            _step = Math.Max(spanX, spanY) / maxCells;
            // One cell beyond the span, so a point on the far edge of the box still falls inside
            // the grid.
            _nx = (int)Math.Ceiling(spanX / _step) + 1;
            _ny = (int)Math.Ceiling(spanY / _step) + 1;
            _x0 = outline.Min.X; _y0 = outline.Min.Y;
            _inside = new bool[_nx * _ny];
            for (int j = 0; j < _ny; j++)
                for (int i = 0; i < _nx; i++)
                    _inside[j * _nx + i] = outline.Contains(new Vec2(_x0 + (i + 0.5) * _step, _y0 + (j + 0.5) * _step));
        }

        public bool Inside(Vec2 p)
        {
            if (Outline.Period > 0) p = Outline.Wrap(p);    // a shape may sit on either side of a strip's seam
            // Floor rather than a cast, so points just left of or below the origin land on index
            // -1 and are rejected instead of folding into cell 0.
            int i = (int)Math.Floor((p.X - _x0) / _step), j = (int)Math.Floor((p.Y - _y0) / _step);
            return i >= 0 && j >= 0 && i < _nx && j < _ny && _inside[j * _nx + i];
        }

        /// <summary>True when the outline is a single loop that fills more than 98 % of its bounding box.</summary>
        public static bool IsRectangle(FaceOutline o)
        {
            if (o.Loops.Count != 1) return false;
            var p = o.Loops[0];
            double shoelace = 0;
            // Twice the signed loop area. Its sign follows the winding, so only its magnitude is
            // compared.
            for (int i = 0; i < p.Length; i++) shoelace += p[i].X * p[(i + 1) % p.Length].Y - p[(i + 1) % p.Length].X * p[i].Y;
            double bbox = (o.Max.X - o.Min.X) * (o.Max.Y - o.Min.Y);
            return bbox > 0 && Math.Abs(shoelace / 2) / bbox > 0.98;
        }

        /// <summary>The outline's dominant edge direction, in degrees within [0, 90), 4-fold symmetric.
        /// Null on an outline with no dominant direction (a circle, a jagged one).</summary>
        public static double? DominantAngle(FaceOutline o)
        {
            double ax = 0, ay = 0, w = 0;
            for (int l = 0; l < o.Loops.Count; l++)
            {
                var p = o.Loops[l];
                for (int j = 0; j < p.Length; j++)
                {
                    if (!o.Real[l][j]) continue;                 // wrap edges tell you nothing about the face shape
                    Vec2 e = p[(j + 1) % p.Length] - p[j];
                    double len = e.Length;
                    if (len < 1e-9) continue;
                    // Angles are multiplied by 4 so that edges 90° apart add up instead of
                    // cancelling. A rectangle's four sides all map to the same direction.
                    double a = 4 * Math.Atan2(e.Y, e.X);
                    ax += len * Math.Cos(a); ay += len * Math.Sin(a); w += len;
                }
            }
            // A resultant under 0.3 of the total edge length means the directions mostly cancel,
            // so there is no dominant angle. The angle is divided back by 4 and folded into [0,
            // 90).
            return w <= 0 || Math.Sqrt(ax * ax + ay * ay) / w < 0.3 ? (double?)null
                 : ((Math.Atan2(ay, ax) / 4 * 180 / Math.PI) % 90 + 90) % 90;
        }
    }

}
