using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// The pulls of a displacement, resolved for one image: a pull field built
    /// once from the faces' mesh triangles, then asked per sample how much
    /// of the relief is kept and which way it leaves the surface.
    public sealed class DisplacePull
    {
        PullField _field;

        public ReliefPull Rule => _field.Rule;

        // How many mesh triangles fell to each pull, keyed by pull label
        // (0, 1, ...: the order of the mapping).
        public Dictionary<int, int> TrianglesPerLabel => _field.TrianglesPerLabel;

        public int BoundarySegments => _field.BoundarySegments;

        public double BandMm => _field.BandMm;

        // Null when no pulls are in use. Each face's mesh triangles are
        // collected with their surface normal and mapped position.
        public static DisplacePull Build(DisplaceDomain domain, DisplaceSettings s, HeightField field, double spacingMm, PullShadow shadow = null)
        {
            // No ReliefPull or triangle list is built unless pulls are on and at least one is
            // defined.
            if (!s.UsePull || s.Pulls == null || s.Pulls.Count == 0) return null;
            var rule = new ReliefPull(s.Pulls, s.DraftAngle, s.Raise == ReliefRaise.Pull, s.Unfit, shadow);
            var tris = new List<PullTri>();
            var faces = domain.Faces;
            for (int f = 0; f < faces.Count; f++)
            {
                var mesh = faces[f].Mesh; var ns = faces[f].Nurbs;
                var cent = new List<Vec3>();
                var coords = new List<(Vec3 a, Vec3 b, Vec3 c)>();
                // The mesh is flat, 9 values per triangle; a trailing partial triangle is skipped.
                for (int i = 0; i + 8 < mesh.Length; i += 9)
                {
                    var a = new Vec3(mesh[i + 0], mesh[i + 1], mesh[i + 2]);
                    var b = new Vec3(mesh[i + 3], mesh[i + 4], mesh[i + 5]);
                    var c = new Vec3(mesh[i + 6], mesh[i + 7], mesh[i + 8]);
                    coords.Add((a, b, c));
                    cent.Add((a + b + c) * (1.0 / 3));
                }
                if (cent.Count == 0) continue;
                // Each triangle centroid is projected onto the surface, and the normal is read at
                // the projected point.
                var uvs = ns.ProjectRun(cent);
                for (int i = 0; i < cent.Count; i++)
                {
                    var n = ns.Normal(uvs[i].Item1, uvs[i].Item2) * faces[f].Sign;
                    // Normals shorter than 0.5 are treated as degenerate, since a unit normal has
                    // length 1.
                    if (n.Length < 0.5)
                    {
                        // Degenerate surface normal: fall back to the
                        // triangle's geometric normal, oriented to agree with
                        // the surface normal at the middle of the domain.
                        var c = coords[i];
                        var tn = (c.b - c.a).Cross(c.c - c.a).Normalized();
                        var sn = ns.Normal((ns.UMin + ns.UMax) / 2, (ns.VMin + ns.VMax) / 2) * faces[f].Sign;
                        n = tn.Dot(sn) < 0 ? tn * -1.0 : tn;
                    }
                    tris.Add(new PullTri { A = coords[i].a, B = coords[i].b, C = coords[i].c,
                        Face = f, Normal = n, Middle = cent[i],
                        Map = domain.MapPoint(f, cent[i]) });
                }
            }
            return new DisplacePull { _field = PullField.Build(rule, m => Displacer.Height(m, s, field, domain.Outline),
                domain.Min, domain.Max, spacingMm, domain.Outline, s.EdgeFade, s.FadeCurve,
                tris, domain.MapPoint, s.AcrossFaces, s.SharpAngle) };
        }

        // How pulled the relief leaves the surface at this node: the factor
        // applied to its height (1 when free), the direction it leaves along,
        // and - when pulled - the pull's index in the mapping.
        public double Factor(Vec3 p, Vec3 n, Vec2 m, out Vec3 along, out int label) =>
            _field.Factor(p, n, m, out along, out label);

        // Checks the pulled grids against the draft angle: the smallest value
        // reported over all grids (90 when none), how many nodes were flagged,
        // and up to 200 of their positions, at most one per 2 mm cell.
        public static (double fullestLean, int heavyNodes, List<Vec3> samples) Check(IEnumerable<DisplaceGrid> grids, double draftDeg)
        {
            double smallestHeld = 90.0;
            int heavy = 0;
            var pts = new List<Vec3>();
            var seen = new HashSet<(long, long, long)>();
            // Flagged points are spread out by keeping only the first point in each 2 mm cube, in
            // model metres.
            const double cell = 0.002;   // 2 mm cells
            foreach (var grid in grids)
            {
                if (grid?.Pull == null) continue;
                // 0.05 is passed through unchanged to ReliefPull.Check.
                var (full, nodes) = ReliefPull.Check(grid.Points, (i, j) => grid.Pull[i, j], (i, j) => grid.Normal[i, j],
                    draftDeg, 0.05, grid.Side);
                smallestHeld = Math.Min(smallestHeld, full);
                heavy += nodes.Count;
                foreach (var (i, j, _) in nodes)
                {
                    var p = new Vec3(grid.Points[i, j, 0], grid.Points[i, j, 1], grid.Points[i, j, 2]);
                    // Every flagged node is counted in heavy, but once 200 positions are kept the
                    // rest are only counted.
                    if (pts.Count < 200 && seen.Add(
                        ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell), (long)Math.Floor(p.Z / cell))))
                        pts.Add(p);
                }
            }
            return (smallestHeld, heavy, pts);
        }
    }
}
