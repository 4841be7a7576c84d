using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools;

/// Picked model faces: their tessellation, their NURBS surfaces where
/// they can be read, a projector onto them and their edges to snap to.
internal sealed class ModelFaces
{
    public readonly List<double[]> Soups = new List<double[]>();
    public readonly List<double[]> Norms = new List<double[]>();
    public readonly List<NurbsSurface?> Surfaces = new List<NurbsSurface?>();
    public FaceProjector Projector = null!;
    public GeoBuilder.EdgeSnap Edges = default!;

    /// Reads the faces' triangles, normals and surfaces.
    public static ModelFaces Read(IList<Face2> faces)
    {
        var m = new ModelFaces();
        foreach (var face in faces)
        {
            // A face without tessellation stops the whole read, since the projector needs
            // triangles for every face.
            m.Soups.Add(ToDoubles(((IFace2)face).GetTessTriangles(true))
                ?? throw new InvalidOperationException(
                    "SOLIDWORKS returned no tessellation for a face."
                    + " Make sure the part is shown in the graphics area."));
            // Norms may hold a null entry where the normals come back in neither type.
            m.Norms.Add(ToDoubles(((IFace2)face).GetTessNorms()));
            // A face that will not give its NURBS stays tessellation only.
            NurbsSurface? surface = null;
            try
            {
                var uv = (double[])((IFace2)face).GetUVBounds();
                // The bounds are copied into a new four-element array before being passed.
                var p = ((ISurface)(Surface)((IFace2)face).GetSurface())
                    .GetBSurfParams2(false, false,
                        new double[] { uv[0], uv[1], uv[2], uv[3] }, 1e-7,
                        out bool _) as double[];
                if (p != null) surface = NurbsSurface.FromPacked(p, true);
            }
            catch (Exception) { }
            // One entry per face, null included, keeps Surfaces in step with Soups by index.
            m.Surfaces.Add(surface);
        }
        m.Projector = new FaceProjector(m.Soups, m.Norms, m.Surfaces,
            (k, p) => Closest(faces[k], p));
        m.Edges = GeoBuilder.EdgeSnap.Build(faces, true);
        return m;
    }

    /// The point on the face nearest p, and the face's surface evaluated
    /// there; null when either cannot be read.
    private static (Vec3, Vec3)? Closest(Face2 face, Vec3 p)
    {
        try
        {
            var on = ((IFace2)face).GetClosestPointOn(p.X, p.Y, p.Z)
                as double[];
            if (on == null || on.Length < 3) return null;
            var n = ((ISurface)(Surface)((IFace2)face).GetSurface())
                .EvaluateAtPoint(on[0], on[1], on[2]) as double[];
            if (n == null || n.Length < 3) return null;
            var normal = new Vec3(n[0], n[1], n[2]);
            // A normal shorter than 0.5 is taken as unusable and gives null; a NaN length fails
            // the test the same way.
            return !(normal.Length > 0.5)
                ? ((Vec3, Vec3)?)null
                : (new Vec3(on[0], on[1], on[2]), normal);
        }
        catch (Exception) { return null; }
    }

    /// The point pulled onto the nearest edge when there is one to snap
    /// to, else the point itself.
    public Vec3 OntoEdge(Vec3 p) => Edges.Snap(p) ?? p;

    /// A tessellation comes back as doubles or as floats.
    private static double[]? ToDoubles(object? o) => o switch
    {
        double[] d => d,
        float[] f => Array.ConvertAll(f, x => (double)x),
        _ => null
    };
}
