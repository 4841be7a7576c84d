using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace AdvancedSurfaceTools
{
    // Turns ALL selected faces into one displaced triangle mesh. Every sample becomes a vertex,
    // and where a displaced cell leaves a face's outline the whole cell is dropped, so the two
    // neighbour samples each draw down to the same last vertex on that boundary and abut exactly.
    public static class DisplaceMesh
    {
        public sealed class Result
        {
            public PreviewMesh Mesh;
            public double MaxHeightMm, SpacingMm, Seconds;
            public bool Thinned;
            public string Note;       // why something was not applied
        }

        public const int DefaultBudget = 160000;

        public static Result Build(IList<DisplaceFace> data, DisplaceDomain domain, DisplaceSettings s,
            Func<double, HeightField> field, int budget = DefaultBudget,
            CancellationToken ct = default(CancellationToken), PullShadow shadow = null)
        {
            var sw = Stopwatch.StartNew();
            int c = Displacer.MaxOf(s);
            // Replace faces caps a grid at c samples per axis, and any other output at
            // 4*(c-1)+1; e.g. c=65 allows 257.
            int reach = s.Output == DisplaceOutput.ReplaceFaces ? c : 4 * (c - 1) + 1;

            // One grid per face, from that face's own extent, capped at `reach`.
            var want = data.Select(d =>
            {
                var g = Displacer.GridWant(d.Nurbs, s);
                return (nu: Math.Max(4, Math.Min(reach, g.nu)), nv: Math.Max(4, Math.Min(reach, g.nv)));
            }).ToList();
            double total = want.Sum(z => (double)z.nu * z.nv);
            // Scale both axes by the square root so the product of samples lands near the budget;
            // e.g. 320000 wanted against 160000 gives a scale of about 0.707 per axis.
            double scale = total > budget ? Math.Sqrt(budget / total) : 1;
            bool thinned = scale < 1;
            if (thinned)
                want = want.Select(z => (nu: Math.Max(4, (int)(z.nu * scale)),
                                         nv: Math.Max(4, (int)(z.nv * scale)))).ToList();

            // One height field at the coarsest of the faces' own arc-length spacings.
            double sp = 0;
            for (int k = 0; k < data.Count; k++)
                sp = Math.Max(sp, Spacing(data[k].Nurbs, want[k].nu, want[k].nv));
            // The field is built once for all faces, so every face samples the same texture at the
            // same scale.
            HeightField f = field(sp);

            // Pull limits are built here for the same spacing, so value and selected faces are one finish.
            DisplacePull pull = null; string note = null;
            if (s.UsePull)
            {
                // Without pull directions or a shadow, the mesh is still built, unlimited, and
                // Note says why.
                if (s.Pulls == null || s.Pulls.Count == 0 || shadow == null)
                    note = "pull directions not applied (pick a plane; Full preview applies them)";
                else
                    pull = DisplacePull.Build(domain, s, f, sp, shadow);
            }

            var mesh = new PreviewMesh();
            double maxH = 0;
            for (int fi = 0; fi < data.Count; fi++)
            {
                ct.ThrowIfCancellationRequested();
                int nu = want[fi].nu, nv = want[fi].nv;
                var inside = new bool[nu, nv];
                DisplaceGrid g = Displacer.Grid(fi, data[fi], domain, s, f, nu, nv,
                    0, 1, 0, 1, pull, inside);
                maxH = Math.Max(maxH, g.MaxHeightMm);

                // Each face's vertex ids start after all earlier faces' vertices, so its triangles
                // never index another face.
                int baseId = mesh.VertexCount;
                for (int a = 0; a < nu; a++)
                    for (int b = 0; b < nv; b++)
                        mesh.Add(new Vec3(g.Points[a, b, 0], g.Points[a, b, 1], g.Points[a, b, 2]));

                // Two triangles per cell; a triangle is dropped the moment any of its corners
                // leaves the outline.
                for (int a = 0; a + 1 < nu; a++)
                    for (int b = 0; b + 1 < nv; b++)
                    {
                        // Vertices were added with b varying fastest, so (a, b) sits at baseId +
                        // a*nv + b, one step in a is nv ids and one step in b is one id.
                        int v00 = baseId + a * nv + b, v10 = v00 + nv, v11 = v10 + 1, v01 = v00 + 1;
                        if (inside[a, b] && inside[a + 1, b] && inside[a + 1, b + 1])
                            mesh.Triangle(v00, v10, v11);
                        if (inside[a, b] && inside[a + 1, b + 1] && inside[a, b + 1])
                            mesh.Triangle(v00, v11, v01);
                    }
            }
            return new Result { Mesh = mesh.Finish(), MaxHeightMm = maxH, SpacingMm = sp,
                                Thinned = thinned, Seconds = sw.Elapsed.TotalSeconds, Note = note };
        }

        // Arc length over the surface rather than over the chord.
        static double Spacing(NurbsSurface ns, int nu, int nv)
        { ns.ArcTable(true, 64, out _, out var iu); ns.ArcTable(false, 64, out _, out var iv);
          // Arc lengths are in metres, so times 1000 gives mm, and dividing by nu-1 or nv-1 gives
          // the gap between samples; the larger axis wins.
          return Math.Max(iu[iu.Length - 1] * 1000 / (nu - 1), iv[iv.Length - 1] * 1000 / (nv - 1)); }
    }
}
