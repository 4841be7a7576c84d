/*
 * Holds the state and helper methods that GeoBuilder's sheet-building steps share. Each class
 * keeps fields set by its caller and exposes small methods that are handed out as delegates, sort
 * keys or per-item actions. A facet becomes a flat sheet, a kept B-spline grid or a SOLIDWORKS
 * patch body, with a coarser retry and failure logging. Sampling helpers build lifted and flat
 * point grids from cached surface frames, with or without a tile's pull. Sheet lists are sewn at a
 * given tolerance and rejected when a sewn body reports faults, and the solid's other faces are
 * copied and knit once for reuse.
 */
using System;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        sealed partial class SheetSewing
        {
            /// <summary>
            /// Sews every sheet in a.all into bodies at tolerance tol; tol * 1e6 is what the
            /// message prints, so 1e-5 prints as 10 µm. It returns null and appends a reason to
            /// a.whyNot when nothing comes back or when FaultyOnes lists any of the new bodies.
            /// Because whyNot is appended to, repeated calls collect one reason per failed
            /// tolerance.
            /// </summary>
            internal System.Collections.Generic.List<SolidWorks.Interop.sldworks.Body2> TrySew(
        double tol, ref GeoBuilder.yu a)
            {
                // h receives the sewing call's error code, which is only reported; success is
                // judged by the returned list alone.
                int h = 0;
                var bodies = modeler.CreateBodiesFromSheets2(a.all.ToArray(),
                    1, tol, ref h)
                    as object[];
                // When the return value is not an object array, bodies is null and the
                // null-conditional leaves made null, which the next check treats like an empty
                // result.
                var made = bodies?.Cast<SolidWorks.Interop.sldworks.Body2>().ToList();
                if (made == null || made.Count == 0)
                {
                    a.whyNot += string.Format(" at {0:0} µm nothing came back (error {1});", tol * 1e6, h);
                    return null;
                }
                // The sewn bodies pass only when FaultyOnes returns an empty list; otherwise each
                // entry is turned into text by Generator.FaultsAt and joined with " | ".
                var bad = FaultyOnes(made, result);
                if (bad.Count > 0)
                {
                    a.whyNot += string.Format(" at {0:0} µm: ", tol * 1e6)
                        + string.Join(" | ", bad.Select(Generator.FaultsAt)) + ";";
                    return null;
                }
                return made;
            }
        }

        /// <summary>
        /// Accumulates a 64-bit hash of a lattice: Mix XORs a value's bits into h and then
        /// multiplies by a fixed odd constant.
        /// </summary>
        sealed class LatticeHash
        {
            public ulong h;
            public LatticeMesh lattice;
            internal void Mix(long v) { h = (h ^ (ulong)v) * 1099511628211UL; }
            internal bool Matches(System.ValueTuple<ulong, int, int, PlanarCells.Result> x)
            {
                // A cached entry matches only when the hash, the vertex count and the triangle
                // count all agree; the fourth item is not compared.
                return x.Item1 == h && x.Item2 == lattice.V.Length && x.Item3 == lattice.TriangleCount; 
            }
        }

        /// <summary>
        /// Shared state for turning layout facets into sheets. BuildFacet changes sheets, plain,
        /// result, maxHeight and the timing totals in place.
        /// </summary>
        sealed class FacetBuild
        {
            /// <summary>
            /// Frames keyed by coordinates rounded to 1e-10 units; a null value records a point
            /// whose projection failed.
            /// </summary>
            public System.Collections.Generic.Dictionary<(long x, long y, long z), SurfaceFrame?> frames;
            public SurfaceProjector project;
            public GeoLayout layout;
            public int n;
            public System.Func<Vec3, Vec3> ontoEdge;
            public GeoSettings s;
            public bool planes;
            public SolidWorks.Interop.sldworks.Modeler modeler;
            public System.Collections.Generic.List<object> keep;
            public bool named;
            public System.Collections.Generic.List<(Body2 body, Vec3 at)> sheets;
            public GeoResult result;
            public double maxHeight;
            public double tPatch;
            public double tMap;
            public GeoStreams streams;
            public System.Collections.Generic.List<(int facet, double[,,] grid)> plain;
            public double cube;
            /// <summary>
            /// Memoises project. Each coordinate is scaled by 1e10 and rounded, so X =
            /// 0.0123456789012 becomes the key part 123456789, and points that round to the same
            /// key share one entry. Failed projections are stored as null, so such a point is not
            /// projected again.
            /// </summary>
            internal SurfaceFrame? FrameAt(Vec3 x)
            {
                var key = ((long)Math.Round(x.X * 1e10), (long)Math.Round(x.Y * 1e10),
                    (long)Math.Round(x.Z * 1e10));
                SurfaceFrame? v;
                if (frames.TryGetValue(key, out v)) return v;
                Vec3 p; Vec3 nn;
                v = project(x, out p, out nn) ? new SurfaceFrame { Origin = p, Normal = nn } : (SurfaceFrame?)null;
                frames[key] = v;
                return v;
            }
            /// <summary>
            /// Tries the routes in order. First comes a flat sheet, when planes is set and the
            /// facet is not an edge facet with an edge projector. Next come sampled points: with
            /// restore and streams set they are fitted to a grid, and the fit is kept in plain when
            /// it is not folded. Last comes a patch body, retried once with n = 3 when the first
            /// patch fails and n &gt; 3. Failures are counted, located and logged instead of
            /// thrown.
            /// </summary>
            internal void BuildFacet(int k, bool restore)
            {
                var f = layout.Facets[k];
                var clock = System.Diagnostics.Stopwatch.StartNew();
                // Edge facets skip the flat route whenever ontoEdge is set, so their points go
                // through SampleOnModel with the edge projector.
                if (planes && !(f.OnEdge && ontoEdge != null))
                {
                    // When PlaneLoop gives null, or PlaneSheet refuses the loop, control falls
                    // through to sampling.
                    Vec3[] poly = PlaneLoop(f, out Vec3 nn);
                    if (poly != null)
                    {
                        var flat = PlaneSheet(modeler, poly, nn, keep);
                        if (flat != null)
                        {
                            Vec3 c = new Vec3(0, 0, 0);
                            foreach (var p in poly) c += p;
                            if (named) Label(flat, 1 + k);
                            // The flat sheet is located at the vertex average of its loop; a
                            // square with corners (0,0,0), (2,0,0), (2,2,0) and (0,2,0) gives
                            // (1,1,0).
                            sheets.Add((flat, c * (1.0 / poly.Length)));
                            result.PlaneFaces++;
                            // No points were measured on this route, so the configured height's
                            // magnitude stands in for the measured height.
                            maxHeight = Math.Max(maxHeight,
                                Math.Abs(s.Height));
                            tPatch += clock.Elapsed.TotalSeconds;
                            return;
                        }
                    }
                }
                // SampleOnModel may raise maxHeight; a null result is logged below as a point that
                // could not be put onto the faces.
                var samples = layout.SampleOnModel(f, n, FrameAt, ontoEdge, s, ref maxHeight);
                tMap += clock.Elapsed.TotalSeconds;
                clock.Restart();
                // With restore, an unfolded fit is stored in plain under its facet index and no
                // body is made here, while a folded fit falls through to the patch route.
                if (restore && streams != null && samples != null)
                {
                    var lifted = BsplineFit.Interpolate(samples);
                    // PatchTimes[0] sums fitting time over all facets, apart from tPatch.
                    PatchTimes[0] += clock.Elapsed.TotalSeconds; tPatch += clock.Elapsed.TotalSeconds;
                    if (!FacetShape.Folded(lifted))
                    {
                        plain.Add((k, lifted));
                        return;
                    }
                    // Restarting keeps the fitting time, already added to tPatch, from being
                    // counted again below.
                    clock.Restart();
                }
                Body2 body = samples == null ? null
                    : Patch(modeler, samples, keep);
                // A refused patch is retried with 3 samples per side; when n is 3 or less there is
                // no retry.
                if (body == null && samples != null && n > 3)
                {
                    var fewer = layout.SampleOnModel(f, 3, FrameAt, ontoEdge, s, ref maxHeight);
                    if (fewer != null) body = Patch(modeler, fewer, keep);
                }
                // The facet's location is the average of its four corners Q.
                var site = (f.Q[0] + f.Q[1] + f.Q[2] + f.Q[3]) * 0.25;
                if (body == null)
                {
                    result.Failed++;
                    result.GapsAt.Add(site);
                    // The reason is chosen in order: a facet with a Poly, then missing samples,
                    // then a refused patch. Coordinates are multiplied by 1000 for printing, so
                    // 0.0125 prints as 12.5, and result.Failed is passed as the entry's number.
                    FailureLog.Add(string.Format(
                        "on model: facet {0} ({1}{2}) at ({3:0.##}, {4:0.##}, {5:0.##}) mm ",
                        k, f.Top ? "top" : "side", f.OnEdge ? ", on an edge" : "",
                        site.X * 1000, site.Y * 1000, site.Z * 1000)
                        + (f.Poly != null ? "— SOLIDWORKS refused the flat cell's plane"
                            : samples == null ? "— a point could not be put onto the faces"
                            : "— SOLIDWORKS refused the patch"), result.Failed);
                    tPatch += clock.Elapsed.TotalSeconds;
                    return;
                }
                if (named) Label(body, 1 + k);
                sheets.Add((body, site));
                tPatch += clock.Elapsed.TotalSeconds;
            }
            /// <summary>
            /// i indexes plain, not the layout; the facet stored there supplies the corner average.
            /// </summary>
            internal Vec3 PlainCenter(int i)
            {
                var f = layout.Facets[plain[i].facet];
                return (f.Q[0] + f.Q[1] + f.Q[2] + f.Q[3]) * 0.25;
            }
            /// <summary>
            /// Records a body built from several plain grids, located at the centre of the first
            /// one listed. facets holds indices into plain and must not be empty.
            /// </summary>
            internal void AddPlainBody(SolidWorks.Interop.sldworks.Body2 body,
        System.Collections.Generic.List<int> facets)
            {
                sheets.Add((body, PlainCenter(facets[0])));
            }
            /// <summary>
            /// Has the same effect as AddPlainBody.
            /// </summary>
            internal void AddPlainBodyRetry(SolidWorks.Interop.sldworks.Body2 body,
        System.Collections.Generic.List<int> facets)
            {
                sheets.Add((body, PlainCenter(facets[0])));
            }
            /// <summary>
            /// Bins a sheet into slabs cube wide along Y. Floor keeps negative positions in their
            /// own bins: with cube 0.01, Y = -0.004 gives -1 and Y = 0.004 gives 0.
            /// </summary>
            internal double RowOf((Body2 body, Vec3 at) x)
            { return Math.Floor(x.at.Y / cube); }
            /// <summary>
            /// Does the same along Z to give layers.
            /// </summary>
            internal double LayerOf((Body2 body, Vec3 at) x)
            { return Math.Floor(x.at.Z / cube); }
        }
        /// <summary>
        /// Produces pull cells whose lifted and flat samplers run only when invoked. unused
        /// receives the height that sampling reports and is not read afterwards.
        /// </summary>
        sealed class PullSampling
        {
            public double unused;
            public GeoBuilder.FacetBuild build;
            public System.Func<GeoFacet, System.Func<double[,,]>> liftedOf;
            public System.Func<GeoFacet, System.Func<double[,,]>> flatOf;
            internal double[,,] SampleWithoutPull(GeoFacet f)
            {
                // A structural cell's samples are projected with the cell's pull off.
                var whole = f.Tile.PullFactor;
                // The factor is set on the tile itself, and finally puts the saved value back even
                // when sampling throws.
                f.Tile.PullFactor = 0;
                try
                {
                    return build.layout.SampleOnModel(f, build.n, build.FrameAt, build.ontoEdge,
                        build.s, ref unused);
                }
                finally { f.Tile.PullFactor = whole; }
            }
            /// <summary>
            /// Middle is the frame at the first facet's parameter point (.5, 1), or null when that
            /// point cannot be projected. The Lifted and Flat lists hold one sampler per facet in
            /// group order, and each sampler is created once and reused through liftedOf and
            /// flatOf.
            /// </summary>
            internal GeoPull.PullCell PullCellOf(IGrouping<GeoTile, GeoFacet> g)
            {
                var f0 = g.First();
                var middle = build.FrameAt(f0.At3(.5, 1));
                return new GeoPull.PullCell {
                    Tile = g.Key,
                    Middle = middle == null ? (ValueTuple<Vec3, Vec3>?)null
                        : (middle.Value.Origin, middle.Value.Normal),
                    Lifted = g.Select(liftedOf ?? (liftedOf = LiftedSampler)).ToList(),
                    Flat = g.Select(flatOf ?? (flatOf = FlatSampler)).ToList()
                };
            }
            /// <summary>
            /// Each call samples the facet again with the tile's pull as it currently stands; only
            /// the frames themselves are cached.
            /// </summary>
            internal System.Func<double[,,]> LiftedSampler(GeoFacet f)
            {
                return () => build.layout.SampleOnModel(f, build.n, build.FrameAt,
                    build.ontoEdge, build.s, ref unused);
            }
            /// <summary>
            /// Goes through a FlatSample object so the returned delegate samples this facet with
            /// the pull switched off.
            /// </summary>
            internal System.Func<double[,,]> FlatSampler(GeoFacet f)
            {
                var sample = new GeoBuilder.FlatSample { owner = this, f = f };
                return sample.Run;
            }
        }
        /// <summary>
        /// Binds one facet to its owner so that Run can be handed out as a parameterless delegate.
        /// </summary>
        sealed class FlatSample
        {
            public GeoFacet f;
            public GeoBuilder.PullSampling owner;
            internal double[,,] Run()
            {
                return owner.SampleWithoutPull(f);
            }
        }
        /// <summary>
        /// Maps plain grids to their tile's cell number and collects facets that are postponed.
        /// cellAt must contain every tile that a plain facet refers to, or CellOf throws.
        /// </summary>
        sealed class Deferral
        {
            public System.Collections.Generic.Dictionary<GeoTile, int> cellAt;
            public System.Collections.Generic.List<int> later;
            public GeoBuilder.FacetBuild build;
            internal int CellOf((int facet, double[,,] grid) x)
            {
                return cellAt[build.layout.Facets[x.facet].Tile];
            }
            /// <summary>
            /// i indexes plain, and the facet number stored there is what gets queued.
            /// </summary>
            internal void Defer(int i)
            {
                later.Add(build.plain[i].facet);
            }
        }
        /// <summary>
        /// Works with the solid's faces outside the given list and keeps every copy it makes in
        /// keep.
        /// </summary>
        sealed class RestFaces
        {
            public System.Collections.Generic.IList<Face2> faces;
            public Modeler modeler;
            public System.Collections.Generic.List<object> keep;
            public string why;
            internal bool IsOther(Face2 f)
            {
                // Faces are compared with IsSame rather than by reference, and each call scans the
                // whole list.
                return !faces.Any(x => x.IsSame(f)); 
            }
            internal bool IsFaulty(Face2 f)
            {
                // A face counts as faulty when it cannot be copied to a sheet or when the copy's
                // Check2 is above zero.
                var s = modeler.CreateSheetFromFaces(new[] { f });
                return s == null || s.Check2() > 0;
            }
            internal Body2[] Sheets(ref GeoBuilder.zf a)
            {
                // The other faces are copied and knitted once; later calls reuse the copies.
                if (a.restSheets != null)
                    return a.restSheets.Any(x => x == null) ? null : a.restSheets.ToArray();
                a.restSheets = a.rest.Select(f => modeler.CreateSheetFromFaces(new[] { f })).ToList();
                // The copies are added to keep before the null check, so partly successful copies
                // stay referenced.
                keep.AddRange(a.restSheets);
                if (a.restSheets.Any(x => x == null))
                {
                    why = "SOLIDWORKS could not copy the solid's other faces";
                    return null;
                }
                // Knitting is tried only with two or more copies, at tolerance 1e-5.
                if (a.restSheets.Count > 1)
                {
                    int err = 0;
                    var pieces = modeler.CreateBodiesFromSheets2(a.restSheets.ToArray(),
                        1,
                        1e-5, ref err) as object[];
                    var knit = pieces?.Cast<Body2>().ToArray();
                    // A knit result is kept only when it merged something, that is, when there are
                    // fewer bodies than sheets. It goes into a.restSewn only when the Check2
                    // results of its bodies sum to zero. The unknit copies are still what this
                    // method returns.
                    if (knit != null && knit.Length > 0 && knit.Length < a.restSheets.Count)
                    {
                        keep.AddRange(knit);
                        if (knit.Sum(b => b.Check2()) == 0) a.restSewn = knit;
                    }
                }
                return a.restSheets.ToArray();
            }
        }
        /// <summary>
        /// Samples from a cache of frames over 2D map positions rather than by projecting 3D
        /// points.
        /// </summary>
        sealed class CacheSampling
        {
            public GeoBuilder.FrameCache frames;
            public GeoLayout layout;
            public int n;
            public GeoSettings s;
            public FaceOutline outline;
            public double unused;
            public SurfaceMapper mapper;
            public System.Func<TileFace, bool> buildsFace;
            public System.Func<GeoFacet, System.Func<double[,,]>> liftedOf;
            public System.Func<GeoFacet, System.Func<double[,,]>> flatOf;
            public System.Func<TileFace, bool> buildsFaceToo;
            internal System.Nullable<(Vec3 origin, Vec3 normal)> FrameAt(Vec2 m)
            {
                var f = frames.Get(m);
                return f == null ? ((Vec3, Vec3)?)null : (f.Value.Origin, f.Value.Normal);
            }
            /// <summary>
            /// Collects a point-grid pair and a normal for each cell it can build. The first grid
            /// is lifted by the height, the second holds the same points without lift, and the
            /// normal is taken at the cell's middle. It walks layout facets, then quad grids when
            /// present, then the faces of custom cells that pass Builds. A cell is dropped silently
            /// when any frame is missing.
            /// </summary>
            internal System.Collections.Generic.List<(double[,,] grid,
                double[,,] rim, Vec3 at)> Cubes()
            {
                var cubes = new System.Collections.Generic.List<(double[,,], double[,,], Vec3)>();
                foreach (var f in layout.Facets)
                {
                    // For facets, Samples with false gives the lifted grid and with true gives the
                    // flat one, as the two samplers below also use it.
                    var ring = GeoBuilder.Samples(layout, f, n, frames, s, outline,
                        ref unused, false);
                    var rim = GeoBuilder.Samples(layout, f, n, frames, s, outline,
                        ref unused, true);
                    var mid = FrameAt(layout.Warp(f.At(.5, .5)));
                    if (ring != null && rim != null && mid != null)
                        cubes.Add((ring, rim, mid.Value.normal));
                }
                if (layout.Quads != null)
                    foreach (var q in layout.Quads.Quads)
                    {
                        var g = q.Grid;
                        var ring = new double[g.GetLength(0), g.GetLength(1), 3];
                        var flat = new double[g.GetLength(0), g.GetLength(1), 3];
                        bool ok = true;
                        // After the inner break, ok ends the outer loop too, so one missing frame
                        // abandons the whole quad and its partly filled grids.
                        for (int a = 0; a < g.GetLength(0) && ok; a++)
                            for (int b = 0; b < g.GetLength(1); b++)
                            {
                                var f = frames.Get(g[a, b]);
                                if (f == null) { ok = false; break; }
                                // The height is divided by 1000 before being applied along the
                                // normal; a height of 0.5 moves the point 0.0005.
                                var p = f.Value.Origin + f.Value.Normal
                                    * (layout.SketchHeightOnBoundary(q.Piece, g[a, b],
                                       s, outline) / 1000.0);
                                ring[a, b, 0] = p.X; ring[a, b, 1] = p.Y;
                                ring[a, b, 2] = p.Z;
                                flat[a, b, 0] = f.Value.Origin.X;
                                flat[a, b, 1] = f.Value.Origin.Y;
                                flat[a, b, 2] = f.Value.Origin.Z;
                            }
                        // The middle index uses integer division: a 5 × 5 grid gives [2,2], and a
                        // 4 × 4 grid also gives [2,2].
                        var mid = FrameAt(g[g.GetLength(0) / 2, g.GetLength(1) / 2]);
                        if (ok && mid != null) cubes.Add((ring, flat, mid.Value.normal));
                    }
                foreach (var cc in layout.CustomCells)
                    foreach (var f in cc.Source.Faces.Where(buildsFace ?? (buildsFace = Builds)))
                    {
                        var ring = new double[f.Nu, f.Nv, 3];
                        var flat = new double[f.Nu, f.Nv, 3];
                        bool ok = true;
                        for (int a = 0; a < f.Nu && ok; a++)
                            for (int b = 0; b < f.Nv; b++)
                            {
                                var tp = f.At(a, b);
                                var m = cc.Map(tp);
                                var fr = frames.Get(m);
                                if (fr == null) { ok = false; break; }
                                var p = fr.Value.Origin + fr.Value.Normal *
                                    (layout.Height(cc, tp, m, s, outline) / 1000.0);
                                ring[a, b, 0] = p.X; ring[a, b, 1] = p.Y;
                                ring[a, b, 2] = p.Z;
                                flat[a, b, 0] = fr.Value.Origin.X;
                                flat[a, b, 1] = fr.Value.Origin.Y;
                                flat[a, b, 2] = fr.Value.Origin.Z;
                            }
                        var mid = FrameAt(cc.Center);
                        if (ok && mid != null) cubes.Add((ring, flat, mid.Value.normal));
                    }
                return cubes;
            }
            /// <summary>
            /// A floor face is built only when s.BuildsFloor is set; every other face is always
            /// built.
            /// </summary>
            internal bool Builds(TileFace x)
            {
                return !x.Floor || s.BuildsFloor;
            }
            /// <summary>
            /// Middle is the cached frame at the warped apex of the tile. The samplers run only
            /// when invoked, and flat ones pass true to Samples.
            /// </summary>
            internal GeoPull.PullCell PullCellOf(IGrouping<GeoTile, GeoFacet> g)
            {
                return new GeoPull.PullCell {
                    Tile = g.Key,
                    Middle = FrameAt(layout.Warp(g.Key.Apex)),
                    Lifted = g.Select(liftedOf ?? (liftedOf = LiftedSampler)).ToList(),
                    Flat = g.Select(flatOf ?? (flatOf = FlatSampler)).ToList() };
            }
            internal System.Func<double[,,]> LiftedSampler(GeoFacet f)
            {
                return () => GeoBuilder.Samples(layout, f, n, frames, s, outline, ref unused, false);
            }
            internal System.Func<double[,,]> FlatSampler(GeoFacet f)
            {
                return () => GeoBuilder.Samples(layout, f, n, frames, s, outline, ref unused, true);
            }
            /// <summary>
            /// Applies the same rule as Builds.
            /// </summary>
            internal bool BuildsToo(TileFace x)
            {
                return !x.Floor || s.BuildsFloor;
            }
        }
        sealed class MapScope
        {
            public Vec2 nan;
            public GeoBuilder.CacheSampling owner;
            /// <summary>
            /// The facet argument is ignored, and the nan field is returned when the mapper gives
            /// no position.
            /// </summary>
            internal Vec2 Map(int f, Vec3 p)
            {
                return owner.mapper.Forward(p).GetValueOrDefault(nan);
            }
        }
        sealed class CellScope
        {
            public GeoCustomCell cc;
            public GeoBuilder.CacheSampling owner;
        }
        sealed class FaceSampling
        {
            public TileFace tf;
            public GeoBuilder.CellScope cell;
            /// <summary>
            /// Fills an Nu × Nv grid through the cell map and the cached frames, and returns null
            /// as soon as a frame is missing. With flat the depth is zero, so points sit on the
            /// frame origins. Otherwise they move by Height / 1000 along the tile's Lift when it is
            /// set, else along the frame normal.
            /// </summary>
            internal double[,,] Sample(bool flat)
            {
                var g = new double[tf.Nu, tf.Nv, 3];
                for (int a = 0; a < tf.Nu; a++)
                    for (int b = 0; b < tf.Nv; b++)
                    {
                        var tp = tf.At(a, b);
                        var m = cell.cc.Map(tp);
                        var fr = cell.owner.frames.Get(m);
                        if (fr == null) return null;
                        var dep = flat ? 0 : cell.owner.layout.Height(cell.cc, tp, m,
                            cell.owner.s, cell.owner.outline);
                        var p = fr.Value.Origin + (cell.cc.Tile.Lift ?? fr.Value.Normal)
                            * (dep / 1000.0);
                        g[a, b, 0] = p.X; g[a, b, 1] = p.Y; g[a, b, 2] = p.Z;
                    }
                return g;
            }
            internal double[,,] Lifted()
            {
                return Sample(false);
            }
            internal double[,,] Flat()
            {
                return Sample(true);
            }
        }
        /// <summary>
        /// Counts solid-tile failures and keeps the first reason given.
        /// </summary>
        sealed class SolidTiles
        {
            public GeoBuilder.FrameCache frames;
            public int failed;
            public string firstWhy;
            public FrameField @field;
            public GeoLayout layout;
            public GeoSettings s;
            public FaceOutline outline;
            internal Vec3? OriginAt(Vec2 m)
            {
                var f = frames.Get(m);
                return f == null ? (Vec3?)null : f.Value.Origin;
            }
            internal Vec3? NormalAt(Vec2 m)
            {
                var f = frames.Get(m);
                return f == null ? (Vec3?)null : f.Value.Normal;
            }
            /// <summary>
            /// firstWhy keeps only the first reason, and each log entry is numbered with the
            /// running count. cc.Center is printed as stored.
            /// </summary>
            internal void Fail(GeoCustomCell cc, string why)
            {
                failed++;
                firstWhy = firstWhy ?? why;
                FailureLog.Add(string.Format(
                    "solid tile in the cell at ({0:0.##}, {1:0.##}) mm: {2}",
                    cc.Center.X, cc.Center.Y, why), failed);
            }
        }
        sealed class SolidCell
        {
            public GeoCustomCell cc;
            public GeoBuilder.SolidTiles owner;
            /// <summary>
            /// Reads frames from field directly rather than from the cache, and returns null when
            /// there is none at the mapped point. The first item is offset along the second by
            /// Height / 1000.
            /// </summary>
            internal Vec3? Lift(Vec3 tp)
            {
                var m = cc.Map(tp);
                var fr = owner.@field.At(m);
                return fr == null ? (Vec3?)null
                    : fr.Value.Item1 + fr.Value.Item2
                    * (owner.layout.Height(cc, tp, m, owner.s, owner.outline) / 1000.0);
            }
        }
        /// <summary>
        /// Bookkeeping for facets whose grids are turned into bodies directly.
        /// </summary>
        sealed class DirectBuild
        {
            public bool named;
            public System.Collections.Generic.List<(int facet, double[,,] grid, Vec2 at, bool locked, GeoTile tile)> direct;
            public System.Collections.Generic.List<Body2> directBodies;
            public int directFacets;
            public GeoResult result;
            public System.Collections.Generic.List<(Body2 body, Vec2 at)> sheets;
            public System.Collections.Generic.List<int> work;
            public GeoSettings s;
            public System.Func<int, double[,,]> gridSelector;
            public System.Func<int, int> labelSelector;
            internal void LabelSheet(SolidWorks.Interop.sldworks.Body2 sheet, int label)
            {
                if (named) Label(sheet, label);
            }
            internal double[,,] GridOf(int i)
            {
                return direct[i].grid;
            }
            internal int LabelOf(int i)
            {
                // Labels are facet numbers plus one, as in BuildFacet.
                return 1 + direct[i].facet;
            }
            internal double RowOf((Body2 body, Vec2 at) x)
            {
                // Cell sizes below 0.05 are treated as 0.05, so a zero size never divides. For
                // CellSize 0.02 and Y = 0.12 the result is 0.12 / 0.05 = 2.4, which rounds to 2.
                // Math.Round rounds halves to even, so 2.5 gives 2.
                return Math.Round(x.at.Y / Math.Max(0.05, s.CellSize)); 
            }
        }
        /// <summary>
        /// BinOf, OrderOf, BinOrNone and CellOf take indices into direct, while IsLocked,
        /// IsLockedToo, AddSheet and Requeue take indices into inTiles.
        /// </summary>
        sealed class DirectTiles
        {
            public (int bin, long order)[] assign;
            public System.Collections.Generic.Dictionary<GeoTile, int> cellAt;
            public System.Collections.Generic.List<int> inTiles;
            public GeoBuilder.DirectBuild owner;
            public System.Func<int, bool> lockedInBodies;
            public System.Func<int, bool> lockedInSheets;
            internal int BinOf(int i)
            {
                // assign is indexed by cell number; with no assignment every facet falls in bin 0
                // with order 0.
                return assign == null ? 0 : assign[cellAt[owner.direct[i].tile]].bin;
            }
            internal long OrderOf(int i)
            {
                return assign == null ? 0 : assign[cellAt[owner.direct[i].tile]].order;
            }
            internal int BinOrNone(int i)
            {
                // Gives -1 instead of 0 when there is no assignment, so callers can tell that no
                // bins were assigned.
                return assign == null ? -1 : assign[cellAt[owner.direct[i].tile]].bin;
            }
            internal int CellOf(int i)
            {
                return cellAt[owner.direct[i].tile];
            }
            internal void AddBody(SolidWorks.Interop.sldworks.Body2 body, System.Collections.Generic.List<int> facets)
            {
                owner.directBodies.Add(body);
                owner.directFacets += facets.Count;
                // Adds the facet count to directFacets and the count of locked facets to LockFlat.
                // The filter is created once and cached.
                owner.result.LockFlat += facets.Count(lockedInBodies ?? (lockedInBodies = IsLocked));
            }
            internal bool IsLocked(int i)
            {
                return owner.direct[inTiles[i]].locked;
            }
            internal void AddSheet(SolidWorks.Interop.sldworks.Body2 body, System.Collections.Generic.List<int> facets)
            {
                // The sheet is located at the map position of the first facet in the list.
                owner.sheets.Add((body, owner.direct[inTiles[facets[0]]].at));
                owner.result.LockFlat += facets.Count(lockedInSheets ?? (lockedInSheets = IsLockedToo));
            }
            internal bool IsLockedToo(int i)
            {
                return owner.direct[inTiles[i]].locked;
            }
            internal void Requeue(int i)
            {
                // Puts the facet's layout number back on the work list.
                owner.work.Add(owner.direct[inTiles[i]].facet);
            }
        }
        sealed class FaultCodes
        {
            public SolidWorks.Interop.sldworks.FaultEntity pf;
            /// <summary>
            /// Formats the i-th error code of the fault entity for messages.
            /// </summary>
            internal string CodeAt(int i)
            {
                return string.Format("code {0}", pf.get_ErrorCode(i));
            }
        }
    }
}
