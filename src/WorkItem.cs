using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    // The target surface as a function of (x, y) - evaluated on demand on a regular grid and interpolated in between; the normals come from the neighbouring grid points, turned to the outward side.
    public sealed class FrameField
    {
        readonly Func<Vec2, Vec3?> _point;
        /// <summary>
        /// Nodes are cached, including null results, so a failed or outside point is evaluated only
        /// once. The cache grows with every cell touched and is never cleared.
        /// </summary>
        readonly Dictionary<(int, int), Vec3?> _nodes = new Dictionary<(int, int), Vec3?>();
        readonly Dictionary<(int, int), Vec3?> _normals = new Dictionary<(int, int), Vec3?>();
        readonly double _h;
        readonly Vec2 _origin;
        double _sign;

        public int NodeCount => _nodes.Count;

        // point(xy) - where the surface is at that position (null outside the face or on a failed evaluation)
        // outward - the outward direction at a position, used once at the probe to pick the orientation; a null result keeps the grid's own orientation
        public FrameField(Func<Vec2, Vec3?> point, Func<Vec2, Vec3?> outward, double h, Vec2 origin, Vec2 probe)
        {
            _point = point;
            // The grid step is clamped to at least 0.001 mm, so the cell index never divides by
            // zero.
            _h = Math.Max(0.001, h);
            _origin = origin;
            var n = RawNormal(Cell(probe));
            var o = outward(probe);
            // If either normal at the probe is missing, the sign stays +1.
            _sign = n.HasValue && o.HasValue && n.Value.Dot(o.Value) < 0 ? -1 : 1; // the grid normal is turned to agree with the outward direction at the probe
        }

        (int, int) Cell(Vec2 m) => (
            (int)Math.Round((m.X - _origin.X) / _h),
            (int)Math.Round((m.Y - _origin.Y) / _h));

        Vec3? Node(int i, int j)
        {
            if (_nodes.TryGetValue((i, j), out var known)) return known;
            var p = _point(new Vec2(_origin.X + i * _h, _origin.Y + j * _h));
            _nodes[(i, j)] = p;
            return p;
        }

        // the surface normal at a grid point (from the neighbours), unscaled
        Vec3? RawNormal((int i, int j) c)
        {
            // A missing neighbour falls back to the centre node, so the normal becomes a one-sided
            // difference at face edges. If the centre is missing too, the result is null.
            var px = Node(c.i + 1, c.j) ?? Node(c.i, c.j);
            var mx = Node(c.i - 1, c.j) ?? Node(c.i, c.j);
            var py = Node(c.i, c.j + 1) ?? Node(c.i, c.j);
            var my = Node(c.i, c.j - 1) ?? Node(c.i, c.j);
            if (px == null || mx == null || py == null || my == null) return null;
            // The cross product of the X and Y central differences gives the normal of the grid's
            // own orientation. The sign is applied later in NodeNormal.
            var n = (px.Value - mx.Value).Cross(py.Value - my.Value);
            return n.Length > 1e-30 ? n.Normalized() : (Vec3?)null;
        }

        Vec3? NodeNormal(int i, int j)
        {
            if (_normals.TryGetValue((i, j), out var known)) return known;
            var n = RawNormal((i, j));
            // The normal is cached after the sign is applied. The sign is set in the constructor,
            // so it never changes for the life of the field.
            return _normals[(i, j)] = n.HasValue ? n.Value * _sign : (Vec3?)null;
        }

        // Point and unit normal at (x, y), interpolated over the four surrounding grid cells; the normal is normalized after interpolation (Gouraud). Null outside the face or where a node could not be evaluated.
        public (Vec3 point, Vec3 normal)? At(Vec2 m)
        {
            var fi = (m.X - _origin.X) / _h; var fj = (m.Y - _origin.Y) / _h;
            var i = (int)Math.Floor(fi); var j = (int)Math.Floor(fj);
            // u and v lie in [0, 1). At x = origin + 2.25·h, the cell index i is 2 and u is 0.25.
            var u = fi - i; var v = fj - j;
            var p00 = Node(i, j); var p10 = Node(i + 1, j); var p01 = Node(i, j + 1); var p11 = Node(i + 1, j + 1);
            var n00 = NodeNormal(i, j); var n10 = NodeNormal(i + 1, j); var n01 = NodeNormal(i, j + 1); var n11 = NodeNormal(i + 1, j + 1);
            // All four corner nodes and their normals must exist, so a cell is dropped if even one
            // corner lies off the face. Points near a face border can therefore come back null.
            if (p00 == null || p10 == null || p01 == null || p11 == null || n00 == null || n10 == null || n01 == null || n11 == null)
                return null;
            var point = p00.Value * ((1 - u) * (1 - v)) + p10.Value * (u * (1 - v)) + p01.Value * ((1 - u) * v) + p11.Value * (u * v);
            var normal = n00.Value * ((1 - u) * (1 - v)) + n10.Value * (u * (1 - v)) + n01.Value * ((1 - u) * v) + n11.Value * (u * v);
            // The weighted normal is not unit length between nodes and is normalized here.
            // Opposing normals could in principle cancel to near zero.
            return (point, normal.Normalized());
        }
    }
}
