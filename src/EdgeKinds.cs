/*
 * Finds the edges where a selected face meets a face outside the selection, and sorts each one as
 * Smooth, convex or concave. The sort uses the angle between the two faces' mesh normals at the
 * edge's middle point. Edge points come in millimetres and are scaled to metres for every face
 * query. The local NormalAt reads each face's tessellation once and caches it for the whole call.
 * For Smooth edges a normal is also worked out at every point, from the surface where possible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    // One edge on the boundary of the faces: shared by one of them and a face that is not (a fillet, say).
    // Smooth edges are the ones a rolled strip is meant to continue across.
    internal sealed class BoundaryEdge
    {
        public SolidWorks.Interop.sldworks.Edge Edge;
        /// <summary>
        /// Face is the selected face that owns the edge; Other is the adjacent face outside the
        /// selection.
        /// </summary>
        public SolidWorks.Interop.sldworks.Face2 Face, Other;
        public EdgeKind Kind;

        // Between the normals of the two faces at the middle of the edge, in degrees.
        public double AngleDeg;

        // The edge's points (in millimetres) and, for a smooth edge only, the owner face's normal at each of
        // them. Away points across the edge, off the owner face.
        public System.Collections.Generic.List<Vec3> Points;
        /// <summary>
        /// Null unless Kind is Smooth; otherwise it has one entry per point, in the same order as
        /// Points.
        /// </summary>
        public System.Collections.Generic.List<Vec3> Normals;
        /// <summary>
        /// A unit vector perpendicular to the owner's normal and to the edge's direction at its
        /// middle.
        /// </summary>
        public Vec3 Away;
    }

    internal static class EdgeKinds
    {
        // Faces meeting at this angle or more are not read as smooth.
        public const double ContinueFromDeg = 75;

        public static List<BoundaryEdge> Of(IList<SolidWorks.Interop.sldworks.Face2> faces)
        {
            var meshes = new List<(SolidWorks.Interop.sldworks.Face2 Face, float[] Tris, float[] Norms)>();

            // The mesh normal at the mesh vertex nearest to a point (in metres), read once per face.
            Vec3? NormalAt(SolidWorks.Interop.sldworks.Face2 face, Vec3 at)
            {
                // Faces are matched with IsSame, so each face is tessellated only once per call.
                int k = meshes.FindIndex(m => ((IFace2)m.Face).IsSame(face));
                if (k < 0)
                {
                    meshes.Add((face, ((IFace2)face).GetTessTriangles(true) as float[], ((IFace2)face).GetTessNorms() as float[]));
                    k = meshes.Count - 1;
                }
                var tris = meshes[k].Tris;
                var norms = meshes[k].Norms;
                // Each vertex at offset j in tris is paired with the normal at the same offset, so
                // there must be at least as many normal values as triangle values.
                if (tris == null || norms == null || norms.Length < tris.Length) return null;
                double best = double.MaxValue;
                int nearest = -1;
                // A plain scan over every vertex, three floats at a time; the cost grows with the
                // face's vertex count for every query.
                for (int j = 0; j + 2 < tris.Length; j += 3)
                {
                    double dx = tris[j] - at.X, dy = tris[j + 1] - at.Y, dz = tris[j + 2] - at.Z;
                    double d2 = dx * dx + dy * dy + dz * dz;
                    if (d2 < best) { best = d2; nearest = j; }
                }
                if (nearest < 0) return null;
                var n = new Vec3(norms[nearest], norms[nearest + 1], norms[nearest + 2]);
                // A normal shorter than 0.5 counts as unreadable.
                return n.Length > 0.5 ? n.Normalized() : (Vec3?)null;
            }

            var list = new List<BoundaryEdge>();
            foreach (var f in faces) foreach (var e in (((IFace2)f).GetEdges() as object[] ?? new object[0]).OfType<SolidWorks.Interop.sldworks.Edge>())
            {
                var adj = ((IEdge)e).GetTwoAdjacentFaces2() as object[] ?? new object[0];
                var both = adj.OfType<SolidWorks.Interop.sldworks.Face2>().ToList();
                if (both.Count < 2) continue;                              // an open edge
                // Only one of the two faces lies outside the selection, so every boundary edge is
                // listed once, under its selected face.
                var other = both.FirstOrDefault(x => faces.All(p => !((IFace2)p).IsSame(x)));
                if (other == null) continue;                               // between two of the faces
                List<Vec3> points;
                // Any failure while reading the points skips the edge.
                try { points = WrapBuilder.EdgePoints(e, 0.5, 0.001); } catch { points = null; }
                if (points == null || points.Count < 2) continue;
                // The middle point: for 5 points this is index 2.
                var mid = points[points.Count / 2] * 0.001;               // metres, like the faces
                Vec3? nOwner = NormalAt(f, mid), nOther = NormalAt(other, mid);
                if (nOwner == null || nOther == null) continue;
                // The dot product is clamped so that rounding just above 1 cannot give NaN.
                // Perpendicular normals give 90 degrees.
                double angle = Math.Acos(Math.Max(-1, Math.Min(1, ((Vec3)nOwner).Dot((Vec3)nOther)))) * 180.0 / Math.PI;
                var kind = EdgeKind.Smooth;
                // The chord joins the neighbours of the middle point. With 2 points, Count/2 is 1,
                // so the indices are Min(1, 2) = 1 and Max(0, 0) = 0, which is the whole edge.
                var chord = points[Math.Min(points.Count - 1, points.Count / 2 + 1)]
                          - points[Math.Max(0, points.Count / 2 - 1)];
                var bend = chord.Normalized();
                // The owner's normal crossed with the edge direction lies in the owner's tangent
                // plane and points across the edge.
                var toOwner = ((Vec3)nOwner).Cross(bend);
                var inOwner = toOwner.Normalized();
                // Which way is off the faces? Of the two directions across the edge, the one that ends up
                // farther from the owner face.
                var off = Offside(f, mid + inOwner * 5e-5) >= Offside(f, mid - inOwner * 5e-5) ? inOwner : -inOwner;
                if (angle >= Math.Max(20.0, ContinueFromDeg))
                {
                    var chordN = (points[Math.Min(points.Count - 1, points.Count / 2 + 1)] - points[Math.Max(0, points.Count / 2 - 1)]).Normalized();
                    var turnN = ((Vec3)nOwner).Cross(chordN).Normalized();
                    var turnIn = Offside(f, mid + turnN * 5e-5) >= Offside(f, mid - turnN * 5e-5) ? turnN : -turnN;
                    // When the other face's normal leans towards the side off the owner face, the
                    // edge is convex; otherwise it is concave.
                    kind = ((Vec3)nOther).Dot(turnIn) > 0 ? EdgeKind.Convex : EdgeKind.Concave;
                }
                // For a smooth edge the owner face's normal is read at each point: from its surface where it can
                // be, turned to agree with the mesh normal there.
                List<Vec3> normals = null;
                if (kind == EdgeKind.Smooth)
                {
                    normals = new List<Vec3>(points.Count);
                    SolidWorks.Interop.sldworks.Surface surface = null;
                    try { surface = ((IFace2)f).GetSurface() as SolidWorks.Interop.sldworks.Surface; } catch { }
                    foreach (var pt in points)
                    {
                        var at = pt * 0.001;
                        // If the mesh normal can't be read at a point, the owner's normal at the
                        // middle is used instead.
                        Vec3 n = NormalAt(f, at) ?? (Vec3)nOwner, atEnd = n;
                        try
                        {
                            // The first three values returned are used as the normal. Its sense is
                            // turned to agree with the mesh normal, because the surface normal may
                            // point the other way from the face.
                            if ((surface?.EvaluateAtPoint(at.X, at.Y, at.Z) as double[]) is double[] sf && sf.Length >= 3)
                            {
                                var v = new Vec3(sf[0], sf[1], sf[2]);
                                if (v.Length > 0.5) { v = v.Normalized(); atEnd = v.Dot(n) >= 0 ? v : -v; }
                            }
                        }
                        catch { }
                        normals.Add(atEnd);
                    }
                }
                list.Add(new BoundaryEdge { Edge = e, Face = f, Other = other, Kind = kind, AngleDeg = angle, Points = points, Normals = normals, Away = off });
            }
            return list;
        }

        // How far a point is from the face.
        internal static double Offside(SolidWorks.Interop.sldworks.Face2 f, Vec3 p)
        {
            // The point is in metres, and so is the distance returned.
            var c = ((IFace2)f).GetClosestPointOn(p.X, p.Y, p.Z) as double[];
            return c != null ? ((Vec3)(new Vec3(c[0], c[1], c[2]) - p)).Length : double.MaxValue;
        }
    }
}
