/*
 * Helpers that evaluate and group the geometry produced by the surface builder. Lambdas holds
 * small per-item projections over SolidWorks bodies, faces and edges: area, box, face count,
 * Check2, copies and a free-edge test. The scope classes carry state shared between build steps.
 * FacetNetScope samples facets into warped 2D grids and turns them into StripNets. BuildScope and
 * AssignScope record bodies, sheets and flat-facet counts into the shared result, and RimScope
 * groups faces with a union-find. ReportScope and AlternateEdgeMiddle test sample points against faces,
 * first with a cheap box check and then with a closest-point query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static AdvancedSurfaceTools.Approx;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        sealed partial class Lambdas
        {
            internal double FaceArea1(SolidWorks.Interop.sldworks.Face2 f)
            {
                return ((IFace2)f).GetArea();
            }

            /// <summary>
            /// Works on a copy, so operations on the returned body leave the input body as it was.
            /// </summary>
            internal SolidWorks.Interop.sldworks.Body2 CopyBody1(SolidWorks.Interop.sldworks.Body2 w)
            {
                return (SolidWorks.Interop.sldworks.Body2)((IBody2)w).Copy2(false);
            }

            internal int FaceCount1(SolidWorks.Interop.sldworks.Body2 x)
            {
                return ((IBody2)x).GetFaceCount();
            }

            internal int FaceCount2(SolidWorks.Interop.sldworks.Body2 x)
            {
                return ((IBody2)x).GetFaceCount();
            }

            internal IEnumerable<SolidWorks.Interop.sldworks.Face2> FacesOf1(SolidWorks.Interop.sldworks.Body2 w)
            {
                return from SolidWorks.Interop.sldworks.Face2 f in (object[])((IBody2)w).GetFaces()
                       select f;
            }

            internal double FaceArea2(SolidWorks.Interop.sldworks.Face2 f)
            {
                return ((IFace2)f).GetArea();
            }

            internal int PointCount(List<Vec2> l)
            {
                return l.Count;
            }

            internal int FaceCount3(SolidWorks.Interop.sldworks.Body2 b)
            {
                return ((IBody2)b).GetFaceCount();
            }

            /// <summary>
            /// Bundles the face with its area and box so that later sorting and filtering read the
            /// tuple instead of querying the API again; the box holds the minimum x, y, z followed
            /// by the maximum x, y, z.
            /// </summary>
            internal ValueTuple<SolidWorks.Interop.sldworks.Face2, double, double[]> FaceAreaBox(SolidWorks.Interop.sldworks.Face2 f)
            {
                return new ValueTuple<SolidWorks.Interop.sldworks.Face2, double, double[]>(f, ((IFace2)f).GetArea(), (double[])((IFace2)f).GetBox());
            }

            internal List<int> GroupToList(IGrouping<int, int> g)
            {
                return g.ToList<int>();
            }

            internal double AreaOf(ValueTuple<SolidWorks.Interop.sldworks.Face2, double, double[]> x)
            {
                return x.Item2;
            }

            internal double Identity(double a)
            {
                return a;
            }

            /// <summary>
            /// Keeps at most two decimals and drops trailing zeros, so 12.345 becomes "12.35" and
            /// 3.0 becomes "3".
            /// </summary>
            internal string FormatArea(double a)
            {
                return a.ToString("0.##");
            }

            internal int CheckBody1(SolidWorks.Interop.sldworks.Body2 b)
            {
                return ((IBody2)b).Check2();
            }

            internal int FaceCount4(SolidWorks.Interop.sldworks.Body2 b)
            {
                return ((IBody2)b).GetFaceCount();
            }

            /// <summary>
            /// An edge counts as free when exactly one of its adjacent-face entries is non-null. An
            /// edge on a sheet's open border (one face) gives true, and an edge shared by two faces
            /// gives false.
            /// </summary>
            internal bool IsFreeEdge1(SolidWorks.Interop.sldworks.Edge e)
            {
                object[] faces = (object[])((IEdge)e).GetTwoAdjacentFaces2();
                return faces.Count(o => o != null) == 1;
            }

            /// <summary>
            /// Item4 is the boolean flag of a run tuple (body, body, points, flag, edge kind).
            /// </summary>
            internal bool RunFlag1(ValueTuple<SolidWorks.Interop.sldworks.Body2, SolidWorks.Interop.sldworks.Body2, List<Vec3>, bool, EdgeKind> rn)
            {
                return rn.Item4;
            }

            internal bool IsFreeEdge2(SolidWorks.Interop.sldworks.Edge e)
            {
                object[] faces = (object[])((IEdge)e).GetTwoAdjacentFaces2();
                return faces.Count(o => o != null) == 1;
            }

            internal bool RunFlag2(ValueTuple<SolidWorks.Interop.sldworks.Body2, SolidWorks.Interop.sldworks.Body2, List<Vec3>, bool, EdgeKind> x)
            {
                return x.Item4;
            }

            internal IEnumerable<SolidWorks.Interop.sldworks.Body2> BodiesOf(List<SolidWorks.Interop.sldworks.Body2> x)
            {
                return x;
            }

            internal SolidWorks.Interop.sldworks.Body2 CopyBody2(SolidWorks.Interop.sldworks.Body2 b)
            {
                return (SolidWorks.Interop.sldworks.Body2)((IBody2)b).Copy2(false);
            }

            internal int CheckBody2(SolidWorks.Interop.sldworks.Body2 b)
            {
                return ((IBody2)b).Check2();
            }

            /// <summary>
            /// Each call returns a new set, so callers can fill the sets independently.
            /// </summary>
            internal HashSet<string> EmptyEdgeKeys1(SolidWorks.Interop.sldworks.Body2 a)
            {
                return new HashSet<string>();
            }

            internal HashSet<string> EmptyEdgeKeys2(ValueTuple<SolidWorks.Interop.sldworks.Body2, SolidWorks.Interop.sldworks.Body2, List<Vec3>, bool, EdgeKind> a)
            {
                return new HashSet<string>();
            }

            /// <summary>
            /// Collects the deo keys of every edge of the run's first body. A null from GetEdges
            /// gives an empty set, OfType drops entries that are not edges, and duplicate keys
            /// collapse into one.
            /// </summary>
            internal HashSet<string> RunEdgeKeys(ValueTuple<SolidWorks.Interop.sldworks.Body2, SolidWorks.Interop.sldworks.Body2, List<Vec3>, bool, EdgeKind> rn)
            {
                return new HashSet<string>(from Edge e in (((IBody2)rn.Item1).GetEdges() as object[] ?? new object[0]).OfType<SolidWorks.Interop.sldworks.Edge>()
                                           select GeoBuilder.EdgeKey(e));
            }

            internal SolidWorks.Interop.sldworks.Body2 CopyBody3(SolidWorks.Interop.sldworks.Body2 b)
            {
                return (SolidWorks.Interop.sldworks.Body2)((IBody2)b).Copy2(false);
            }

            internal HashSet<string> BodyEdgeKeys(SolidWorks.Interop.sldworks.Body2 b)
            {
                return new HashSet<string>(from Edge e in (((IBody2)b).GetEdges() as object[] ?? new object[0]).OfType<SolidWorks.Interop.sldworks.Edge>()
                                           select GeoBuilder.EdgeKey(e));
            }

            internal bool IsFreeEdge3(SolidWorks.Interop.sldworks.Edge e)
            {
                object[] faces = (object[])((IEdge)e).GetTwoAdjacentFaces2();
                return faces.Count(o => o != null) == 1;
            }

            internal IEnumerable<SolidWorks.Interop.sldworks.Face2> FacesOf2(SolidWorks.Interop.sldworks.Body2 k)
            {
                // A null from GetFaces becomes an empty sequence instead of an exception.
                return (((IBody2)k).GetFaces() as object[] ?? new object[0]).Cast<SolidWorks.Interop.sldworks.Face2>();
            }

            internal double[] FaceBox(SolidWorks.Interop.sldworks.Face2 f)
            {
                return (double[])((IFace2)f).GetBox();
            }

            /// <summary>
            /// Used in pairs with PointOf: filter out the flagged points, then project the
            /// remaining ones to their Vec3.
            /// </summary>
            internal bool IsNotFlagged(ValueTuple<Vec3, bool> x)
            {
                return !x.Item2;
            }

            internal Vec3 PointOf(ValueTuple<Vec3, bool> x)
            {
                return x.Item1;
            }

            internal bool IsNotNull(object o)
            {
                return o != null;
            }

            internal int CheckBody3(SolidWorks.Interop.sldworks.Body2 b)
            {
                return ((IBody2)b).Check2();
            }

            internal bool IsConcave(EdgeKind k)
            {
                return k == EdgeKind.Concave;
            }

            internal bool IsSmooth(BoundaryEdge e)
            {
                return e.Kind == EdgeKind.Smooth;
            }

            internal bool IsPocket(GeoBuilder.EdgeTool t)
            {
                return t.Pocket;
            }

            internal int CellsOf(GeoBuilder.EdgeTool t)
            {
                return t.Cells;
            }

            internal EdgeKind KindOf(BoundaryEdge e)
            {
                return e.Kind;
            }

            /// <summary>
            /// Enum values format by name, so a group of three smooth edges reads "3 Smooth".
            /// </summary>
            internal string DescribeKindGroup(IGrouping<EdgeKind, BoundaryEdge> g)
            {
                return string.Format("{0} {1}", g.Count<BoundaryEdge>(), g.Key);
            }

            internal bool IsFreeEdge4(SolidWorks.Interop.sldworks.Edge e)
            {
                object[] faces = (object[])((IEdge)e).GetTwoAdjacentFaces2();
                return faces.Count(o => o != null) == 1;
            }

            /// <summary>
            /// Through the IBody2 cast this calls the API's body-type code, not object.GetType, and
            /// compares it with the solid-body constant.
            /// </summary>
            internal bool IsSolid1(SolidWorks.Interop.sldworks.Body2 x)
            {
                return ((IBody2)x).GetType() == (int)swBodyType_e.swSolidBody;
            }

            internal bool IsSolid2(SolidWorks.Interop.sldworks.Body2 x)
            {
                return ((IBody2)x).GetType() == (int)swBodyType_e.swSolidBody;
            }

            internal int FaceCount5(SolidWorks.Interop.sldworks.Body2 x)
            {
                return ((IBody2)x).GetFaceCount();
            }

            /// <summary>
            /// GetBodyBox gives the minimum then the maximum per axis, so the x range is
            /// box[0]..box[3]. Every coordinate is multiplied by 1000 for display, so 0.0125 prints
            /// as 12.5.
            /// </summary>
            internal string DescribeSheet(SolidWorks.Interop.sldworks.Body2 x)
            {
                double[] box = (double[])((IBody2)x).GetBodyBox();
                List<SolidWorks.Interop.sldworks.Edge> free = ((x.GetEdges() as object[]) ?? new object[0])
                    .Cast<SolidWorks.Interop.sldworks.Edge>()
                    .Where(delegate(SolidWorks.Interop.sldworks.Edge e)
                    {
                        // Unlike IsFreeEdge, a null adjacent-face array here counts as not free
                        // instead of throwing.
                        object[] faces = e.GetTwoAdjacentFaces2() as object[];
                        return faces != null && faces.Count(o => o != null) == 1;
                    }).ToList<SolidWorks.Interop.sldworks.Edge>();
                // Only the first five free edges are spelled out; free.Count still reports the
                // full number.
                string show = string.Join("; ", free.Take(5).Select(delegate(SolidWorks.Interop.sldworks.Edge e)
                {
                    // The null-conditional calls turn a missing start or end vertex into a null
                    // point, and such an edge prints as "closed".
                    double[] p = (double[])((SolidWorks.Interop.sldworks.Vertex)e.GetStartVertex())?.GetPoint();
                    double[] q = (double[])((SolidWorks.Interop.sldworks.Vertex)e.GetEndVertex())?.GetPoint();
                    return p == null || q == null
                        ? "closed"
                        : string.Format("({0:0.##}, {1:0.##}, {2:0.##}) → ({3:0.##}, {4:0.##}, {5:0.##})",
                            p[0] * 1000.0, p[1] * 1000.0, p[2] * 1000.0, q[0] * 1000.0, q[1] * 1000.0, q[2] * 1000.0);
                }));
                // Gives text such as "4 faces x 0..50 y 0..20 z 5..5, 4 free edge(s): ..." with
                // lengths in millimetres.
                return string.Format("{0} faces x {1:0.#}..{2:0.#} y {3:0.#}..{4:0.#} z {5:0.#}..{6:0.#}, {7} free edge(s): {8}",
                    x.GetFaceCount(), box[0] * 1000.0, box[3] * 1000.0, box[1] * 1000.0, box[4] * 1000.0,
                    box[2] * 1000.0, box[5] * 1000.0, free.Count, show);
            }

            internal int CheckBody4(SolidWorks.Interop.sldworks.Body2 b)
            {
                return ((IBody2)b).Check2();
            }

            internal ValueTuple<double, double[]> AreaAndBox(SolidWorks.Interop.sldworks.Face2 f)
            {
                return new ValueTuple<double, double[]>(((IFace2)f).GetArea(), (double[])((IFace2)f).GetBox());
            }

            internal SolidWorks.Interop.sldworks.Body2 CopyBody4(SolidWorks.Interop.sldworks.Body2 b)
            {
                return (SolidWorks.Interop.sldworks.Body2)((IBody2)b).Copy2(false);
            }

            internal double FaceArea3(SolidWorks.Interop.sldworks.Face2 f)
            {
                return ((IFace2)f).GetArea();
            }

            internal int CheckBody5(SolidWorks.Interop.sldworks.Body2 b)
            {
                return ((IBody2)b).Check2();
            }

            internal int FaceCount6(SolidWorks.Interop.sldworks.Body2 b)
            {
                return ((IBody2)b).GetFaceCount();
            }
        }

        sealed class SheetsScope
        {
            public List<SolidWorks.Interop.sldworks.Body2> sheets;

            internal SolidWorks.Interop.sldworks.Body2 SheetAt(int k)
            {
                return this.sheets[k];
            }
        }

        sealed class CenterScope
        {
            public Vec3 c;

            /// <summary>
            /// Pairs a point's index with its distance from c, so the nearest point can be chosen
            /// while its index is kept; for c = (0,0,0), p = (3,4,0) and k = 2 the result is (2,
            /// 5).
            /// </summary>
            internal ValueTuple<int, double> IndexedDistance(Vec3 p, int k)
            {
                return new ValueTuple<int, double>(k, (p - this.c).Length);
            }
        }

        sealed class FacetNetScope
        {
            public int n;
            public GeoLayout layout;
            public List<GeoBuilder.StripNet> nets;
            public GeoSettings s;

            /// <summary>
            /// Turns one facet into a StripNet of nu by nv grid nodes warped into the layout plane.
            /// A lifted net keeps its facet and computes heights per node; an unlifted net has no
            /// facet and a height of zero everywhere.
            /// </summary>
            internal void AddFacetNet(GeoFacet f, bool lifted)
            {
                if (f.Wall)
                    return;
                // Because && binds tighter than ||, an edge tile is skipped when edge sewing is
                // off, or when it is a junction and junctions are handled by booleans.
                if (f.Tile != null && f.Tile.AtEdge && (!GeoBuilder._edgeSewNow
                        || f.Tile.Junction && GeoBuilder.JunctionsByBooleans))
                    return;
                ValueTuple<int, int> ml = GeoBuilder.SampleCounts(f, this.n);
                int nu = ml.Item1, nv = ml.Item2;
                double[] par = BsplineFit.Params(nu);
                // When both directions use the same count, the u parameter array is reused for v
                // instead of being computed again; neither array is changed afterwards.
                double[] parT = nv == nu ? par : BsplineFit.Params(nv);
                Vec2[,] g = new Vec2[nu, nv];
                for (int i = 0; i < nu; i++)
                    for (int j = 0; j < nv; j++)
                        g[i, j] = this.layout.Warp(f.At(par[i], parT[j]));
                this.nets.Add(new GeoBuilder.StripNet
                {
                    Facet = (lifted ? f : null),
                    Grid = g,
                    WallSides = (this.s.FlatAtZero ? 0 : f.CutSides),
                    Height = (lifted
                        ? ((int i, int j) => this.layout.HeightAt(f, par[i], parT[j], f.At(par[i], parT[j]), g[i, j], this.s))
                        : new Func<int, int, double>((i, j) => 0.0))
                });
            }
        }

        sealed class CreaseScope
        {
            public CreaseQuad q;
            public GeoBuilder.FacetNetScope netScope;

            internal double CreaseHeight(int i, int j)
            {
                // Reads the layout and settings through netScope, which must be set before the
                // first call.
                return this.netScope.layout.SketchHeightOnBoundary(this.q.Piece, this.q.Grid[i, j], this.netScope.s);
            }
        }

        /// <summary>
        /// State for one build pass. The Func fields cache delegates that are created on their
        /// first use, as SideInside shows.
        /// </summary>
        sealed class BuildScope
        {
            public GeoBuilder.FrameCache frames;
            public GeoLayout layout;
            public int n;
            public bool named;
            public Dictionary<int, List<Body2>> builtOf;
            public FaceOutline outline;
            public HashSet<GeoTile> refusedCutTiles;
            public List<ValueTuple<int, double[,,], Vec2, bool, GeoTile>> direct;
            public List<Body2> directBodies;
            public int directFacets;
            public GeoResult result;
            public List<ValueTuple<Body2, Vec2>> sheets;
            public List<int> work;
            public List<GeoBuilder.StripNet> stripNets;
            public GeoSettings s;
            public Func<GeoFacet, GeoBuilder.StripNet> edgeNetOf;
            public Func<GeoBuilder.StripNet, bool> notRefused;
            public Func<int, double[,,]> directGrid;
            public Func<int, int> directLabel;
            public Func<Vec2, bool> insideAwayFromEdge;
            public Func<GeoTile, bool> tileLargeEnough;

            internal SurfaceFrame? FrameAt(Vec2 m)
            {
                // Returns null where the frame cache has no frame for the point.
                return this.frames.Get(m);
            }

            internal GeoBuilder.StripNet EdgeNetOf(GeoFacet f)
            {
                return GeoBuilder.EdgeNet(this.layout, f, this.n);
            }

            internal void LabelSheet(Body2 sheet, int label)
            {
                if (this.named)
                    GeoBuilder.Label(sheet, label);
            }

            /// <summary>
            /// Returns 1 or 0, so summing over facet indices counts the uncut facets; the facet's
            /// Tile must not be null.
            /// </summary>
            internal int UncutCount(int i)
            {
                return !this.layout.Facets[i].Tile.Cut ? 1 : 0;
            }

            internal bool IsCutFacet(int i)
            {
                return this.layout.Facets[i].Tile.Cut;
            }

            /// <summary>
            /// Does nothing when builtOf is null. Otherwise the first body of a facet creates its
            /// list and later bodies are appended in order, so one facet can own several bodies.
            /// </summary>
            internal void RecordBuilt(int facet, Body2 body)
            {
                if (this.builtOf == null)
                    return;
                List<Body2> bodies;
                if (!this.builtOf.TryGetValue(facet, out bodies))
                    this.builtOf[facet] = bodies = new List<Body2>();
                bodies.Add(body);
            }

            internal bool NotRefused(GeoBuilder.StripNet x)
            {
                // The exact complement of IsRefused: a net with no facet or no tile counts as not
                // refused.
                return x.Facet?.Tile == null || !this.refusedCutTiles.Contains(x.Facet.Tile);
            }

            internal double[,,] DirectGrid(int i)
            {
                return this.direct[i].Item2;
            }

            internal int DirectLabel(int i)
            {
                // Labels are one-based, so a direct entry with Item1 = 0 gets label 1.
                return 1 + this.direct[i].Item1;
            }

            internal bool IsRefused(GeoBuilder.StripNet x)
            {
                return x.Facet?.Tile != null && this.refusedCutTiles.Contains(x.Facet.Tile);
            }

            internal bool SideInside(ValueTuple<GeoBuilder.StripNet, int> x)
            {
                // A side qualifies when any of its sample points passes InsideAwayFromEdge; the
                // predicate delegate is made on the first call and then reused.
                return x.Item1.Side(x.Item2).Any(this.insideAwayFromEdge ?? (this.insideAwayFromEdge = new Func<Vec2, bool>(this.InsideAwayFromEdge)));
            }

            internal bool InsideAwayFromEdge(Vec2 m)
            {
                // A point inside the outline but within 0.02 of its edge is rejected.
                return this.outline.Contains(m) && this.outline.DistanceToEdge(m, 0.1) > 0.02;
            }

            /// <summary>
            /// Maps each grid cell to 3D through the frame origins and splits it into triangles
            /// a-b-c and a-c-d, each with half the length of the cross product as its area. A unit
            /// square with corners (0,0,0), (1,0,0), (1,1,0), (0,1,0) gives 0.5 + 0.5 = 1.
            /// </summary>
            internal double SurfaceArea(IEnumerable<GeoBuilder.StripNet> nets)
            {
                double area = 0.0;
                foreach (GeoBuilder.StripNet net in nets)
                    for (int i = 0; i + 1 < net.NU; i++)
                        for (int j = 0; j + 1 < net.NV; j++)
                        {
                            SurfaceFrame? a = this.frames.Get(net.Grid[i, j]);
                            SurfaceFrame? b = this.frames.Get(net.Grid[i + 1, j]);
                            SurfaceFrame? c = this.frames.Get(net.Grid[i + 1, j + 1]);
                            SurfaceFrame? d = this.frames.Get(net.Grid[i, j + 1]);
                            // A cell with any corner lacking a frame adds nothing to the total.
                            if (a.HasValue && b.HasValue && c.HasValue && d.HasValue)
                                area += 0.5 * (b.Value.Origin - a.Value.Origin).Cross(c.Value.Origin - a.Value.Origin).Length
                                      + 0.5 * (c.Value.Origin - a.Value.Origin).Cross(d.Value.Origin - a.Value.Origin).Length;
                        }
                return area;
            }

            internal double TileArea(GeoTile t)
            {
                // Facets are matched to the tile by reference. Each net's plane area comes from
                // its four corner nodes only, so interior nodes and curved sides are ignored.
                return this.stripNets
                    .Where(x => (object)x.Facet?.Tile == (object)t)
                    .Sum(x =>
                    {
                        Vec2 a = x.Grid[0, 0];
                        Vec2 b = x.Grid[x.NU - 1, 0];
                        Vec2 c = x.Grid[x.NU - 1, x.NV - 1];
                        Vec2 d = x.Grid[0, x.NV - 1];
                        // Half the cross product of the two diagonals. For corners (0,0), (2,0),
                        // (2,1), (0,1) the diagonals are (2,1) and (-2,1), giving 0.5 × |2·1 −
                        // (−2)·1| = 2.
                        return 0.5 * Math.Abs((c.X - a.X) * (d.Y - b.Y) - (d.X - b.X) * (c.Y - a.Y));
                    });
            }

            internal bool TileLargeEnough(GeoTile t)
            {
                // The threshold is a tenth of a cell's square, so with CellSize 2 a tile needs
                // more than 0.4.
                return this.TileArea(t) > 0.1 * this.s.CellSize * this.s.CellSize;
            }

            internal double RowOf(ValueTuple<Body2, Vec2> x)
            {
                // Buckets sheets into rows of height max(EdgeMinHeight, CellSize). With a row
                // height of 0.5, Y = 1.2 falls in row 2. Math.Round rounds halves to even, so 2.5
                // also gives 2.
                return Math.Round(x.Item2.Y / Math.Max(EdgeMinHeight, this.s.CellSize));
            }
        }

        sealed class FacetScope
        {
            public GeoFacet f;
            public GeoBuilder.BuildScope buildScope;

            internal bool WallFootOnEdgeAt(int i)
            {
                // The index is divided by four, so i = 2 tests parameter 0.5.
                return GeoBuilder.WallFootOnEdge(this.buildScope.layout, this.f, this.buildScope.outline, i / 4.0);
            }

            internal Vec2 WarpAt(double a, double b)
            {
                return this.buildScope.layout.Warp(this.f.At(a, b));
            }
        }

        sealed class AssignScope
        {
            public ValueTuple<int, long>[] assign;
            public Dictionary<GeoTile, int> cellAt;
            public List<int> inTiles;
            public GeoBuilder.FacetScope facetScope;
            public Func<int, bool> isFlatDirect;
            public Func<int, bool> isFlatSheet;

            /// <summary>
            /// Maps a direct entry to its tile (Item5), then to a cell through cellAt, then to its
            /// assignment. With no assignment the defaults are group 0 and key 0, or -1 from
            /// GroupOrNone. A tile missing from cellAt throws KeyNotFoundException.
            /// </summary>
            internal int GroupOf(int i)
            {
                return this.assign == null ? 0 : this.assign[this.cellAt[this.facetScope.buildScope.direct[i].Item5]].Item1;
            }

            internal long KeyOf(int i)
            {
                return this.assign == null ? 0L : this.assign[this.cellAt[this.facetScope.buildScope.direct[i].Item5]].Item2;
            }

            internal int GroupOrNone(int i)
            {
                return this.assign == null ? -1 : this.assign[this.cellAt[this.facetScope.buildScope.direct[i].Item5]].Item1;
            }

            internal int CellOf(int i)
            {
                return this.cellAt[this.facetScope.buildScope.direct[i].Item5];
            }

            internal void AddDirectBody(Body2 body, List<int> facets)
            {
                // Indices in facets point into inTiles, which in turn points into direct; flat
                // facets are those whose direct entry has Item4 set.
                this.facetScope.buildScope.directBodies.Add(body);
                this.facetScope.buildScope.directFacets += facets.Count;
                this.facetScope.buildScope.result.FlatFacets += facets.Count(this.isFlatDirect ?? (this.isFlatDirect = new Func<int, bool>(this.IsFlatDirect)));
            }

            internal bool IsFlatDirect(int i)
            {
                return this.facetScope.buildScope.direct[this.inTiles[i]].Item4;
            }

            internal void AddSheet(Body2 body, List<int> facets)
            {
                // The sheet is stored with the Vec2 of its first facet's direct entry, so facets
                // must not be empty.
                this.facetScope.buildScope.sheets.Add(new ValueTuple<Body2, Vec2>(body, this.facetScope.buildScope.direct[this.inTiles[facets[0]]].Item3));
                this.facetScope.buildScope.result.FlatFacets += facets.Count(this.isFlatSheet ?? (this.isFlatSheet = new Func<int, bool>(this.IsFlatSheet)));
            }

            internal bool IsFlatSheet(int i)
            {
                return this.facetScope.buildScope.direct[this.inTiles[i]].Item4;
            }

            internal void AddWork(int i)
            {
                // Queues the direct entry's Item1, the same number DirectLabel turns into a label.
                this.facetScope.buildScope.work.Add(this.facetScope.buildScope.direct[this.inTiles[i]].Item1);
            }
        }

        sealed class FaultScope
        {
            public FaultEntity pf;

            internal string ErrorCodeText(int i)
            {
                return string.Format("code {0}", ((IFaultEntity)this.pf).get_ErrorCode(i));
            }
        }

        sealed class ReportScope
        {
            public StringBuilder sb;
            public List<Vec3> inner;

            internal void AppendLine(string line)
            {
                this.sb.AppendLine(line);
            }

            /// <summary>
            /// Returns true at the first inner point that lies on the face, and false when inner is
            /// empty. A point more than 1e-05 outside the face box on any axis is rejected without
            /// calling the API.
            /// </summary>
            internal bool TouchesInner(Face2 face)
            {
                double[] box = (double[])((IFace2)face).GetBox();
                foreach (Vec3 q in this.inner)
                {
                    if (q.X < box[0] - 1e-05 || q.X > box[3] + 1e-05 ||
                        q.Y < box[1] - 1e-05 || q.Y > box[4] + 1e-05 ||
                        q.Z < box[2] - 1e-05 || q.Z > box[5] + 1e-05)
                        continue;
                    double[] cp = ((IFace2)face).GetClosestPointOn(q.X, q.Y, q.Z) as double[];
                    // The closest point must be within 2e-06 of the sample for it to count as
                    // lying on the face.
                    if (cp != null && cp.Length >= 3 &&
                        new Vec3(cp[0] - q.X, cp[1] - q.Y, cp[2] - q.Z).Length < 2e-06)
                        return true;
                }
                return false;
            }
        }

        sealed class GoneFaces
        {
            public List<Face2> gone;

            internal bool IsKept(Face2 f)
            {
                return !this.gone.Contains(f);
            }
        }

        sealed class RimScope
        {
            public List<ValueTuple<Vec2, Vec2>> rimSegs;
            public Dictionary<string, List<int>> byBox;
            public List<Face2> all;
            public int[] parent;
            public HashSet<int> gone;
            public Func<int, double> runFaceArea;
            public Func<List<int>, bool> keptCheck;
            public Func<int, Face2> faceAt;

            internal double RimDistance(Vec2 p)
            {
                // Starts at double.MaxValue, so an empty segment list returns that value.
                double best = double.MaxValue;
                foreach (ValueTuple<Vec2, Vec2> seg in this.rimSegs)
                {
                    Vec2 a = seg.Item1, ab = seg.Item2 - a;
                    double ll = ab.X * ab.X + ab.Y * ab.Y;
                    // Projects p onto the segment with t clamped to [0, 1], and a degenerate
                    // segment uses its start point. For segment (0,0)-(2,0) and p = (3,1), t
                    // clamps from 1.5 to 1, giving distance √2 ≈ 1.414.
                    double t = ll < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((p - a).X * ab.X + (p - a).Y * ab.Y) / ll));
                    best = Math.Min(best, (p - (a + ab * t)).Length);
                }
                return best;
            }

            internal int IndexOf(Face2 f)
            {
                List<int> cand;
                // Faces are bucketed by their box key (FaceBoxKey); a null face or an unknown key gives -1.
                if (f == null || !this.byBox.TryGetValue(GeoBuilder.FaceBoxKey(f), out cand)) return -1;
                // A single candidate is returned without the IsSame check; only shared buckets
                // compare faces.
                if (cand.Count == 1) return cand[0];
                foreach (int j in cand)
                    if (((IFace2)this.all[j]).IsSame(f)) return j;
                return -1;
            }

            /// <summary>
            /// Union-find with path halving, which needs parent[i] = i for every root. In the
            /// chained assignment the array slot uses the old i, so each step links a node to its
            /// grandparent. With parent = [0,0,1], Find(2) sets parent[2] = 0 and returns 0.
            /// </summary>
            internal int Find(int i)
            {
                while (this.parent[i] != i) this.parent[i] = i = this.parent[this.parent[i]];
                return i;
            }

            internal bool IsKept(int k)
            {
                return !this.gone.Contains(k);
            }

            internal double FaceArea(int k)
            {
                return ((IFace2)this.all[k]).GetArea();
            }

            /// <summary>
            /// A run stands or falls with its first face; the other indices are not checked against
            /// gone.
            /// </summary>
            internal bool IsRunKept(List<int> r)
            {
                return !this.gone.Contains(r[0]);
            }

            internal double RunArea(List<int> r)
            {
                // Scaled by 1e6, the square of the factor 1000 used for lengths, so 0.0002 becomes
                // 200.
                return r.Sum<int>(this.runFaceArea ?? (this.runFaceArea = new Func<int, double>(this.RunFaceArea))) * 1e+06;
            }

            internal double RunFaceArea(int k)
            {
                return ((IFace2)this.all[k]).GetArea();
            }

            /// <summary>
            /// Like IsRunKept, only the group's first index decides.
            /// </summary>
            internal bool IsGroupKept(List<int> g)
            {
                return !this.gone.Contains(g[0]);
            }

            internal Face2 FaceAt(int k)
            {
                return this.all[k];
            }
        }

        sealed partial class AlternateEdgeMiddle
        {
            public Dictionary<Face2, double[]> boxes;
            public int[] group;
            public List<Face2> sideFaces;
            public IList<Face2> faces;
            public List<double[]> knifeBoxes;
            public List<Face2> knifeFaces;
            public List<HashSet<string>> cellBefore;
            public List<Vec3> innerSamples;
            public List<HashSet<string>> sideBefore;
            public Func<int, Face2> faceAt;
            public Func<Edge, bool> freeEdge;
            public Func<Edge, bool> freeSideEdge;

            /// <summary>
            /// Each face's box is cached in boxes on first use, so repeated points against the same
            /// face cost one GetBox call. The test then follows TouchesInner: a 1e-05 box margin
            /// followed by a closest point within 2e-06.
            /// </summary>
            internal bool LiesOn(Face2 face, Vec3 q)
            {
                double[] box;
                if (!this.boxes.TryGetValue(face, out box))
                    this.boxes[face] = box = (double[])((IFace2)face).GetBox();
                if (q.X < box[0] - 1e-05 || q.X > box[3] + 1e-05 ||
                    q.Y < box[1] - 1e-05 || q.Y > box[4] + 1e-05 ||
                    q.Z < box[2] - 1e-05 || q.Z > box[5] + 1e-05)
                    return false;
                double[] cp = face.GetClosestPointOn(q.X, q.Y, q.Z) as double[];
                return cp != null && cp.Length >= 3 &&
                       new Vec3(cp[0] - q.X, cp[1] - q.Y, cp[2] - q.Z).Length < 2e-06;
            }
        }
    }
}
