/*
 * Nested helper classes of GeoBuilder that do three jobs. Some test edges against geometry: they
 * take an edge's midpoint and measure it against a set of faces or knife faces, and they compare
 * which side of the nearest knife face points fall on. ToolBuilder turns tiles into sewn solid
 * tools, and TilewiseTools calls it once per tile to wrap each body as an EdgeTool. ResultSnapshot
 * copies the fields of a GeoResult by reflection, so later work can roll them back to a saved
 * state or to a pristine one. Several small classes only hold captured values plus one predicate,
 * so they can be passed as delegates to LINQ queries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        private sealed partial class AlternateEdgeMiddle
        {
            /// <summary>
            /// Union-find root lookup with path halving: each step points i at its grandparent
            /// before moving on. For example, with group = [0, 0, 1], Find(2) sets group[2] to 0
            /// and returns 0.
            /// </summary>
            internal int Find(int i)
            {
                while (group[i] != i)
                {
                    group[i] = group[group[i]];
                    i = group[i];
                }
                return i;
            }
            internal Face2 SideFace(int i)
            {
                return sideFaces[i];
            }
            internal bool OnFaces(Edge e)
            {
                // A null midpoint gives false here and in OffFaces too, so the two tests are not
                // exact opposites when an edge has no midpoint.
                double[] mid = EdgeMiddle(e);
                if (mid == null) return false;
                return faces.Any(f =>
                {
                    var q = f.GetClosestPointOn(mid[0], mid[1], mid[2]) as double[];
                    // The midpoint counts as on a face when the closest point is within 2e-6. A
                    // face whose closest-point query gives no array is skipped, as in OffFaces.
                    return q != null && Math.Sqrt(Math.Pow(q[0] - mid[0], 2) + Math.Pow(q[1] - mid[1], 2) + Math.Pow(q[2] - mid[2], 2)) < 2e-6;
                });
            }
            internal bool OffFaces(Edge e)
            {
                double[] mid = EdgeMiddle(e);
                if (mid == null) return false;
                // True only when no face comes within 2e-6 of the midpoint. A face whose
                // closest-point query gives no array counts as not touching.
                return !faces.Any(f =>
                {
                    var q = f.GetClosestPointOn(mid[0], mid[1], mid[2]) as double[];
                    return q != null && Math.Sqrt(Math.Pow(q[0] - mid[0], 2) + Math.Pow(q[1] - mid[1], 2) + Math.Pow(q[2] - mid[2], 2)) < 2e-6;
                });
            }
            internal bool OnKnife(Edge e)
            {
                double[] p = EdgeMiddle(e);
                if (p == null) return false;
                // Each knife face is first rejected cheaply by its box, taken as min x, y, z then
                // max x, y, z and widened by 1e-5. Only then does the slower closest-point query
                // run.
                for (int k = 0; k < knifeFaces.Count; k++)
                {
                    double[] b = knifeBoxes[k];
                    if (p[0] < b[0] - 1e-5 || p[0] > b[3] + 1e-5 ||
                        p[1] < b[1] - 1e-5 || p[1] > b[4] + 1e-5 ||
                        p[2] < b[2] - 1e-5 || p[2] > b[5] + 1e-5) continue;
                    var q = knifeFaces[k].GetClosestPointOn(p[0], p[1], p[2]) as double[];
                    // Knife contact uses the tighter 1e-6 distance, not the 2e-6 used for ordinary
                    // faces.
                    if (q != null && q.Length >= 3 &&
                        Math.Sqrt(Math.Pow(q[0] - p[0], 2) + Math.Pow(q[1] - p[1], 2) + Math.Pow(q[2] - p[2], 2)) < 1e-6)
                        return true;
                }
                return false;
            }

            // The distance and unit normal from a point to the nearest point of any knife face,
            // no further away than reach.
            internal (double signed, Vec3 normal, int who)? NearestKnife(Vec3 p, double reach)
            {
                (double signed, Vec3 normal, int who)? best = null;
                // bestDist starts at reach and shrinks with each better hit, so the box filter
                // grows stricter as the loop goes on. A face exactly reach away is never taken.
                double bestDist = reach;
                for (int k = 0; k < knifeFaces.Count; k++)
                {
                    double[] b = knifeBoxes[k];
                    if (p.X < b[0] - bestDist || p.X > b[3] + bestDist || p.Y < b[1] - bestDist || p.Y > b[4] + bestDist ||
                        p.Z < b[2] - bestDist || p.Z > b[5] + bestDist) continue;
                    var q = knifeFaces[k].GetClosestPointOn(p.X, p.Y, p.Z) as double[];
                    if (q == null || q.Length < 3) continue;
                    Vec3 on = new Vec3(q[0], q[1], q[2]);
                    double d = (p - on).Length;
                    if (d >= bestDist) continue;
                    // The first three entries of EvaluateAtPoint are taken as the surface normal
                    // at the closest point.
                    var uv = ((Surface)knifeFaces[k].GetSurface()).EvaluateAtPoint(q[0], q[1], q[2]) as double[];
                    if (uv == null || uv.Length < 3) continue;
                    Vec3 n = new Vec3(uv[0], uv[1], uv[2]).Normalized();
                    // The normal is flipped when the face runs against its surface, so it points
                    // along the face's own sense.
                    if (!knifeFaces[k].FaceInSurfaceSense()) n = n * -1.0;
                    bestDist = d;
                    // signed is the offset projected on that normal. For p = (0, 0, 0.002), on =
                    // (0, 0, 0) and n = (0, 0, 1), it is +0.002, meaning p lies on the normal's
                    // side.
                    best = ((p - on).Dot(n), n, k);
                }
                return best;
            }

            /// <summary>
            /// True when some face of the region has its inside point on one side of the nearby
            /// knife surface while the closest inner sample lies on the other. The scan stops at
            /// the first such face.
            /// </summary>
            internal bool Reverses(List<Face2> region)
            {
                foreach (var f in region)
                {
                    Vec3? opinion = InsidePoint(f);
                    if (opinion == null) continue;
                    var here = NearestKnife(opinion.Value, 0.003);
                    // Faces with no inside point, no knife within 0.003, or a point lying on the
                    // knife (|signed| < 1e-7) give no verdict and are skipped.
                    if (here == null || Math.Abs(here.Value.signed) < 1e-7) continue;
                    Vec3? sample = null;
                    // Only inner samples closer than 0.010 to the inside point are considered, and
                    // the nearest one wins.
                    double nearest = 0.010;
                    foreach (var pt in innerSamples)
                    {
                        double d = (pt - opinion.Value).Length;
                        if (d < nearest)
                        {
                            nearest = d;
                            sample = pt;
                        }
                    }
                    if (sample == null) continue;
                    // The sample gets a wider 0.020 reach. A sample with no knife in reach, or one
                    // on the knife, does not count as a reversal.
                    var there = NearestKnife(sample.Value, 0.020);
                    if (there != null && Math.Abs(there.Value.signed) >= 1e-7 &&
                        Math.Sign(there.Value.signed) != Math.Sign(here.Value.signed)) return true;
                }
                return false;
            }
        }

        private sealed class OtherFaceOf
        {
            public BoundaryEdge e;
            /// <summary>
            /// Matches a face that IsSame reports as the boundary edge's Other face.
            /// </summary>
            internal bool IsOther(Face2 x) { return x.IsSame(e.Other); }
        }

        private sealed class RegionHit
        {
            public List<Face2> region;
            public GeoBuilder.TileView view;
            internal bool Touches(Vec3 pt)
            {
                // True when hsd holds for pt on any face of the region, checked through the view's
                // owner.
                return region.Any(f => view.owner.LiesOn(f, pt));
            }
        }

        private sealed class WallBareOfFloorFeature
        {
            public int[] parent;
            public List<Face2> all;
            public Func<int, Face2> faceAt;
            /// <summary>
            /// Same path-halving root lookup as AlternateEdgeMiddle.Find, applied to parent.
            /// </summary>
            internal int Find(int i)
            {
                while (parent[i] != i)
                {
                    parent[i] = parent[parent[i]];
                    i = parent[i];
                }
                return i;
            }
            internal int IndexOf(Face2 f)
            {
                // Linear search by IsSame rather than by reference. It gives -1 when the face is
                // not in all.
                for (int k = 0; k < all.Count; k++)
                    if (all[k].IsSame(f)) return k;
                return -1;
            }

            /// <summary>
            /// Maps the face indices of one group to faces. On the first call, faceAt is filled
            /// with FaceAt when unset, and that delegate is reused afterwards.
            /// </summary>
            internal List<Face2> FacesOf(IGrouping<int, int> g2) { return g2.Select(faceAt ?? (faceAt = FaceAt)).ToList(); }
            internal Face2 FaceAt(int k) { return all[k]; }
        }

        private sealed class CellEdgeTest
        {
            public int c;
            public GeoBuilder.AlternateEdgeMiddle owner;
            /// <summary>
            /// An edge passes when its EdgeKey was not among cell c's earlier keys or it lies on a
            /// knife face.
            /// </summary>
            internal bool IsNewOrKnife(Edge e) { return !owner.cellBefore[c].Contains(EdgeKey(e)) || owner.OnKnife(e); }
        }

        private sealed class OuterKindMatch
        {
            public bool outerKind;
            internal bool Matches(System.ValueTuple<Vec3, bool> x) { return x.Item2 == outerKind; }
        }

        private sealed class PointOnFace
        {
            public Vec3 pt;
            public GeoBuilder.AlternateEdgeMiddle owner;
            internal bool Holds(Face2 f) { return owner.LiesOn(f, pt); }
        }

        private sealed class TileView
        {
            public int r;
            public GeoBuilder.AlternateEdgeMiddle owner;
            /// <summary>
            /// A key is new when the side set recorded earlier for r does not contain it.
            /// </summary>
            internal bool IsNew(string k) { return !owner.sideBefore[r].Contains(k); }
        }

        private sealed class WallTheAngle
        {
            public Vec3 mp;
            public GeoBuilder.TileView view;
            internal bool Holds(Face2 sf) { return view.owner.LiesOn(sf, mp); }
        }

        private sealed class LoggedEdges
        {
            public System.Text.StringBuilder sb;
            public System.Collections.Generic.IList<SolidWorks.Interop.sldworks.Face2> faces;
            public System.Func<SolidWorks.Interop.sldworks.Edge, bool> test;
            internal void Append(string line) { sb.AppendLine(line); }
            internal bool OnFaces(Edge e)
            {
                double[] p = EdgeMiddle(e);
                if (p == null) return false;
                // Same midpoint-to-face test as AlternateEdgeMiddle.OnFaces, run against this
                // object's own faces list.
                return faces.Any(f =>
                {
                    double[] q = (double[])f.GetClosestPointOn(p[0], p[1], p[2]);
                    return Math.Sqrt(Math.Pow(q[0] - p[0], 2) + Math.Pow(q[1] - p[1], 2) + Math.Pow(q[2] - p[2], 2)) < 2e-6;
                });
            }
        }

        private sealed class ToolKindMatch
        {
            public EdgeKind kind;
            public Func<GeoBuilder.EdgeTool, bool> matches;
            /// <summary>
            /// Convex accepts every tool, Concave accepts only pocket tools, and any other kind
            /// accepts only non-pocket tools. For example, kind Concave with Pocket false gives
            /// false.
            /// </summary>
            internal bool Matches(EdgeTool t) { return t.Pocket == (kind == EdgeKind.Concave) || kind == EdgeKind.Convex; }
        }

        private sealed class WallRetainingEdge
        {
            public BoundaryEdge e;
            internal bool IsOther(Face2 x) { return x.IsSame(e.Other); }
        }

        private sealed class ToolBuilder
        {
            /// <summary>
            /// tops gives each tile's top sheet bodies, and netsOf gives the strip nets that
            /// outline its base. A tile absent from netsOf adds its tops only.
            /// </summary>
            public Dictionary<GeoTile, List<Body2>> tops;
            public Dictionary<GeoTile, List<GeoBuilder.StripNet>> netsOf;
            public GeoBuilder.FrameCache frames;
            public Modeler modeler;
            public List<object> keep;

            // The sewn solid tool bodies for a set of tiles: their tops, a base offset along
            // the surface normal and a skirt between the two; null with the reason otherwise.
            internal List<Body2> Build(List<GeoTile> tiles, bool pocket, out string why)
            {
                why = null;
                // Pockets go down by EdgeBase; other tools get a base only 5e-05 below the surface
                // along the normal.
                double depth = pocket ? EdgeBase : -5e-05;
                var sheets = new List<Body2>();
                var nets = new List<StripNet>();
                foreach (var tile in tiles)
                {
                    sheets.AddRange(tops[tile]);
                    List<StripNet> own;
                    if (netsOf.TryGetValue(tile, out own)) nets.AddRange(own);
                }
                // When none of the tiles has a strip net, no base can be built.
                if (nets.Count == 0)
                {
                    why = "no footprint";
                    return null;
                }
                foreach (var net in nets)
                {
                    var grid = new double[net.NU, net.NV, 3];
                    for (int u = 0; u < net.NU; u++)
                        for (int v = 0; v < net.NV; v++)
                        {
                            // Every grid point is moved off its surface frame by depth. One point
                            // without a frame aborts the whole tool, not just that net.
                            SurfaceFrame? fr = frames.Get(net.Grid[u, v]);
                            if (!fr.HasValue)
                            {
                                why = "a point of its base could not be placed";
                                return null;
                            }
                            Vec3 p = fr.Value.Origin + fr.Value.Normal * depth;
                            grid[u, v, 0] = p.X;
                            grid[u, v, 1] = p.Y;
                            grid[u, v, 2] = p.Z;
                        }
                    BsplineFit.EvenSpacing(grid);
                    Body2 sheet = Patch(modeler, grid, keep);
                    if (sheet == null)
                    {
                        why = string.Format("a base face ({0}×{1}) was refused", net.NU, net.NV);
                        return null;
                    }
                    sheets.Add(sheet);
                }
                // Each rim side from StripRim gets a four-row skirt that joins the surface level
                // to the base.
                foreach (var (net, side) in StripRim(nets, frames))
                {
                    Vec2[] rim = net.Side(side);
                    var grid = new double[rim.Length, 4, 3];
                    for (int w = 0; w < rim.Length; w++)
                    {
                        SurfaceFrame? fr = frames.Get(rim[w]);
                        if (!fr.HasValue)
                        {
                            why = "a point of its skirt could not be placed";
                            return null;
                        }
                        for (int row = 0; row < 4; row++)
                        {
                            // The rows sit at 0, 1/3, 2/3 and the full depth. With depth -5e-05
                            // that gives 0, about -1.667e-05, about -3.333e-05 and -5e-05.
                            Vec3 p = fr.Value.Origin + fr.Value.Normal * (depth * row / 3.0);
                            grid[w, row, 0] = p.X;
                            grid[w, row, 1] = p.Y;
                            grid[w, row, 2] = p.Z;
                        }
                    }
                    BsplineFit.EvenSpacing(grid);
                    Body2 sheet = Patch(modeler, grid, keep);
                    if (sheet == null)
                    {
                        why = string.Format("a skirt face ({0} points) was refused", rim.Length);
                        return null;
                    }
                    sheets.Add(sheet);
                }
                // Sewing is retried at looser tolerances. A tolerance only moves on when sewing
                // fails, so why ends up describing the last attempt at 1e-4.
                foreach (double tol in new[] { 1e-06, 1e-05, 1e-04 })
                {
                    int error = 0;
                    var made = modeler.CreateBodiesFromSheets2(sheets.ToArray(), 0, tol, ref error) as object[];
                    List<Body2> solids = made?.Cast<Body2>().ToList();
                    // The result is accepted only as between one and tiles.Count bodies, all of
                    // them solid.
                    if (solids != null && solids.Count > 0 && solids.Count <= tiles.Count &&
                        solids.All(b => b.GetType() == (int)swBodyType_e.swSolidBody))
                    {
                        Body2 faulty = solids.FirstOrDefault(b => b.Check2() > 0);
                        // A solid set with faults ends the search at once, without trying looser
                        // tolerances.
                        if (faulty == null) return solids;
                        why = "its tool body has faults";
                        try
                        {
                            FaultEntity fault = faulty.Check3;
                            if (fault != null)
                            {
                                for (int k = 0; k < fault.Count; k++)
                                {
                                    object ent = fault.get_Entity2(k);
                                    var face = ent as Face2;
                                    var edge = ent as Edge;
                                    // Box sizes are scaled by 1000 and centres by 500 (the min/max
                                    // average times 1000). For example, x from 0 to 0.002 reads as
                                    // size 2 at centre 1.
                                    double[] box = face != null ? face.GetBox() as double[] : edge != null ? EdgeBox(edge) : null;
                                    why += string.Format(" [code {0} on {1}", fault.get_ErrorCode(k),
                                               ent is Face2 ? "a face" : ent is Edge ? "an edge" : "a vertex")
                                         + (box != null
                                             ? string.Format(" {0:0.###} × {1:0.###} × {2:0.###} at ({3:0.##}, {4:0.##}, {5:0.##})",
                                                 (box[3] - box[0]) * 1000, (box[4] - box[1]) * 1000, (box[5] - box[2]) * 1000,
                                                 (box[0] + box[3]) * 500, (box[1] + box[4]) * 500, (box[2] + box[5]) * 500)
                                             : "")
                                         + "]";
                                }
                            }
                        }
                        catch
                        {
                        }
                        // Any exception while describing faults is swallowed, so why keeps at
                        // least the plain fault message.
                        return null;
                    }
                    why = string.Format("its {0} faces did not sew into solids (at {1:0e0} m: error {2}, {3} bodies, {4} solid)",
                        sheets.Count, tol, error, solids?.Count ?? 0,
                        solids?.Count(b => b.GetType() == (int)swBodyType_e.swSolidBody) ?? 0);
                }
                return null;
            }
        }

        private sealed class WallRemovingMaterial
        {
            public bool pocket;
            public GeoBuilder.ToolBuilder builder;
            /// <summary>
            /// A tile qualifies when its height is negative exactly for pocket tools and the
            /// height's size reaches EdgeMinHeight.
            /// </summary>
            internal bool Qualifies(GeoTile t) { return t.Height < 0 == pocket && Math.Abs(t.Height) >= EdgeMinHeight; }
        }

        private sealed class TilewiseTools
        {
            public List<GeoTile> tilesNow;
            public bool pocketNow;
            public GeoBuilder.WallRemovingMaterial filter;
            public Func<List<GeoBuilder.EdgeTool>> build;
            /// <summary>
            /// Builds each tile on its own through filter.builder, dropping tiles that fail and
            /// their reasons. Each resulting body becomes a one-cell EdgeTool at the tile's cell
            /// centre, with Lowest set to the tile's absolute height.
            /// </summary>
            internal List<GeoBuilder.EdgeTool> Build() { var got = new List<GeoBuilder.EdgeTool>(); foreach (var t in tilesNow) { List<SolidWorks.Interop.sldworks.Body2> parts; string why; parts = filter.builder.Build(new List<GeoTile> { t }, pocketNow, out why); if (parts == null) continue; foreach (var p in parts) got.Add(new EdgeTool { Body = p, Pocket = pocketNow, Cell = t.Cell.Center, Cells = 1, Lowest = Math.Abs(t.Height) }); } return got; }
        }

        private sealed class ResultSnapshot
        {
            public GeoResult result;
            public FieldInfo[] fields;

            internal object ValueOf(FieldInfo f) { return f.GetValue(result); }
            internal bool IsList(FieldInfo f) { return f.GetValue(result) is IList; }
            /// <summary>
            /// Casts without checking, so it suits only fields that hold an IList.
            /// </summary>
            internal int CountOf(FieldInfo f) { return ((IList)f.GetValue(result)).Count; }

            internal Dictionary<FieldInfo, object> Snapshot()
            {
                // Lists other than arrays are copied item by item into a SnapList, so later adds
                // and removals do not reach the snapshot. Every other value, arrays included, is
                // kept as the same reference.
                return fields.ToDictionary(f => f, f =>
                {
                    object value = f.GetValue(result);
                    var list = value as IList;
                    if (list == null || value is Array) return value;
                    return (object)new SnapList(list.Cast<object>());
                });
            }

            internal void Restore(Dictionary<FieldInfo, object> snap)
            {
                foreach (var f in fields)
                {
                    // snap needs an entry for every field in fields; a missing one throws from the
                    // dictionary indexer.
                    object saved = snap[f];
                    var items = saved as SnapList;
                    if (items != null)
                    {
                        var list = f.GetValue(result) as IList;
                        // Saved items are poured back into the list instance the field holds now,
                        // so anything else holding that list sees the restored items. If the field
                        // now holds no list, or an array, nothing is restored for it.
                        if (list != null && !(list is Array))
                        {
                            list.Clear();
                            foreach (object o in items) list.Add(o);
                        }
                        continue;
                    }
                    // Values that were not copied as SnapLists are written back by reference.
                    f.SetValue(result, saved);
                }
            }

            internal void Reset(Dictionary<FieldInfo, object> pristine, Dictionary<FieldInfo, int> n0s)
            {
                foreach (var f in fields)
                {
                    // The pristine value itself goes back into the field, so its later trimming
                    // also changes the pristine dictionary's object.
                    f.SetValue(result, pristine[f]);
                    int n0;
                    // Fields with a recorded count are cut back to it from the end. For example,
                    // n0 = 2 on a list of five removes items 4, 3 and 2.
                    if (!n0s.TryGetValue(f, out n0)) continue;
                    var list = pristine[f] as IList;
                    if (list == null) continue;
                    while (list.Count > n0) list.RemoveAt(list.Count - 1);
                }
            }
        }

        private sealed partial class EdgeCutter
        {
            public List<BoundaryEdge> edges;
            public Modeler modeler;
            public IList<Face2> faces;
            public double height;
            public double reach;
            public Body2 original;
            public string cutterNote;
            /// <summary>
            /// Has the same Edge-to-bool shape as OnFaces, OffFaces, OnKnife and
            /// LoggedEdges.OnFaces, so any of them can be supplied here.
            /// </summary>
            public Func<Edge, bool> edgeTest;
        }
    }
}
