/*
 * Turns a layout's tiles into geometry and checks it against a draft direction. PullTiles gathers
 * one pull cell per raised tile, and one for each raised custom cell. Custom cells get deferred
 * sampling callbacks, and the cells go through GeoPull, with an optional smoothness check over the
 * triangles from PullTris. Samples builds a facet's grid of model-space points through FrameCache
 * and the layout's warp, and BsplineFit evens out the grid's spacing. SolidTiles makes each custom
 * cell's faces with WrapBuilder.Piece and sews them into solids, joining neighbours by face
 * contact. It then writes counts, timings and the first failure reason into GeoResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        /// <summary>Pulls the tiles and the custom cells along the pull direction given by the picked reference planes, checks the smoothness where needed, and stores
        /// the outcome in the result.</summary>

        internal static void PullTiles(IList<Face2> faces, SurfaceMapper mapper, GeoLayout layout, FrameCache frames, GeoSettings s, FaceOutline outline,
                                       int n, GeoResult result)
        {
            // Each picked plane's normal gives a pull direction, so an empty list leaves nothing
            // to pull along.
            if (s.Pulls == null || s.Pulls.Count == 0)
                throw new InvalidOperationException("Along a pull direction: pick at least one reference plane in the Pull direction group (its normal is the direction).");
            // The shadow comes from the body of the first face, so faces must hold at least one
            // face.
            var shadow = PullPlanes.Shadow(faces[0].GetBody());
            var relief = new ReliefPull(s.Pulls, s.DraftAngle, s.Raise == ReliefRaise.Pull, s.Unfit, shadow);
            // Enabled modifiers that shape layers, either as a LayerFormula or by targeting
            // GeoTarget.Layer, keep the along-pull layers and force the smoothness check.
            bool alongLaysKept = s.Modifiers.Any(m => m.Enabled && (m is LayerFormula || m.GeoEffect == GeoTarget.Layer));
            bool smooth = alongLaysKept || s.Lattice == GeoLatticeType.Strips || layout.Network != null || s.PullPerPoint;

            // TilesSmooth is set before SmoothChecked runs, so the check sees whether tiles are
            // lowered per point.
            layout.TilesSmooth = s.PullPerPoint;
            // These defaults (nothing kept as 1, least angle 90, no marks) are copied into the
            // pull only when smooth is true.
            double smoothKept = 1;
            double unused = 0;
            (double Deg, int Short, List<Vec3> Marks) smoothLeast = (90, 0, new List<Vec3>());
            (Vec3, Vec3)? FrameAt(Vec2 de) => frames.Get(layout.Warp(de)) is SurfaceFrame fr ? (fr.Origin, fr.Normal) : null;
            // The raised facets' grids, flat and lifted, with the faces' normal at their middle:
            // what the smoothness check measures the draft on.
            List<(double[,,] Base, double[,,] Skin, Vec3 At)> LayerGrids()
            {
                var grids = new List<(double[,,] Base, double[,,] Skin, Vec3 At)>();
                foreach (var f in layout.Facets.Where(x => x.Tile != null && x.Tile.Height != 0 && !x.FlatCentre && !x.Tile.Strip))
                    if (Samples(layout, f, n, frames, s, ref unused, flat: true) is double[,,] flatGrid
                        && Samples(layout, f, n, frames, s, ref unused) is double[,,] lifted && FrameAt(f.At(0.5, 0.5)) is { } mid)
                        grids.Add((flatGrid, lifted, mid.Item2));
                return grids;
            }
            // A custom cell's face on the model: each tile point mapped through the cell, placed on
            // the faces and raised by its height, or left on the faces when flat. Null when a
            // point is off the faces.
            double[,,] TileSamples(GeoCustomCell cc, TileFace tf, bool flat)
            {
                var grid = new double[tf.Nu, tf.Nv, 3];
                for (int i = 0; i < tf.Nu; i++)
                    for (int j = 0; j < tf.Nv; j++)
                    {
                        var m = cc.Map(tf.At(i, j));
                        if (frames.Get(m) is not SurfaceFrame fr) return null;
                        double h = flat ? 0 : layout.Height(cc, tf.At(i, j), m, s, outline);
                        var p = fr.Origin + (cc.Tile?.Lift ?? fr.Normal) * (h / 1000.0);
                        grid[i, j, 0] = p.X; grid[i, j, 1] = p.Y; grid[i, j, 2] = p.Z;
                    }
                return grid;
            }
            if (smooth)
            {
                // The baseline uses the same planes, draft and unfit settings as relief, but with
                // raising turned off.
                var baseline = new ReliefPull(s.Pulls, s.DraftAngle, false, s.Unfit, shadow);
                Vec2 nan = new(double.NaN, double.NaN);
                // Points the mapper cannot place get a NaN position, so they can be told apart
                // from real design points.
                GeoPull.SmoothChecked(layout, s, baseline, PullTris(faces, mapper), (face, p) => mapper.Forward(p) is Vec2 de ? de : nan,
                    FrameAt, outline, mapper.ExtentMin, mapper.ExtentMax, n, LayerGrids,
                    out smoothKept, out smoothLeast);
            }
            // Flat tiles, flat-centred facets and strip tiles are skipped. The other facets
            // collapse to one cell per tile, whose middle is the frame at the tile contour's
            // middle.
            var cells = (from f in layout.Facets
                         where f.Tile != null && f.Tile.Height != 0 && !f.FlatCentre && !f.Tile.Strip
                         group f by f.Tile into g
                         select new GeoPull.PullCell { Tile = g.Key, Middle = FrameAt(g.Key.Apex) }).ToList();
            foreach (var cc in layout.CustomCells.Where(c => c.Tile != null && c.ZScale != 0))   // the not-flat patches go through the same pull
            {
                var cell = new GeoPull.PullCell { Tile = cc.Tile, Middle = FrameAt(cc.Center) };
                // Only the relief faces get samplers, not the floor. These are lambdas, so each grid
                // is computed only when the callback is invoked, once with heights and once flat.
                foreach (var tf in cc.Source.Faces.Where(tf => !tf.Floor))
                {
                    cell.Lifted.Add(() => TileSamples(cc, tf, false));
                    cell.Flat.Add(() => TileSamples(cc, tf, true));
                }
                cells.Add(cell);
            }
            // With PullPerPoint the cell list is replaced by an empty one, so no whole tile is
            // pulled. The last argument is true only when the relief runs along the pull and no
            // layer modifier is kept.
            var pull = GeoPull.ApplyCells(s.PullPerPoint ? new List<GeoPull.PullCell>() : cells, relief, relief.AlongPull && !alongLaysKept);
            if (smooth)
            {
                // The smoothness figures found before the pull are copied into its outcome along
                // with the marked points.
                pull.HasSmooth = true; pull.SmoothKept = smoothKept;
                if (s.PullPerPoint) pull.SmoothWhat = "the tiles lowered per point" + (alongLaysKept ? " (with the layers)" : "");
                pull.SmoothLeastDeg = smoothLeast.Deg; pull.SmoothShort = smoothLeast.Short;
                pull.MarksAt.AddRange(smoothLeast.Marks);
            }

            pull.Note = GeoPull.Describe(pull, s.Pulls, relief);
            result.Pull = pull;
        }

        /// <summary>The tessellated triangles of the given faces, each with its averaged normal, its middle and that middle's mapped position.</summary>

        private static List<PullTri> PullTris(IList<Face2> faces, SurfaceMapper mapper)
        {
            var tris = new List<PullTri>();
            for (int f = 0; f < faces.Count; f++)
            {
                // A face is skipped if it has no tessellation or its normal array does not match
                // its triangle array one for one.
                if (faces[f].GetTessTriangles(true) is not float[] t || faces[f].GetTessNorms() is not float[] no || no.Length != t.Length) continue;
                // Each triangle takes nine floats, the x, y and z of three vertices, and any
                // trailing partial group is ignored.
                for (int i = 0; i + 9 <= t.Length; i += 9)
                {
                    var a = new Vec3(t[i], t[i + 1], t[i + 2]);
                    var b = new Vec3(t[i + 3], t[i + 4], t[i + 5]);
                    var c = new Vec3(t[i + 6], t[i + 7], t[i + 8]);
                    // The three vertex normals are summed and normalized afterwards. A sum near
                    // zero means opposed normals, and such a triangle is dropped.
                    var normal = new Vec3(no[i] + no[i + 3] + no[i + 6], no[i + 1] + no[i + 4] + no[i + 7], no[i + 2] + no[i + 5] + no[i + 8]);
                    if (normal.Length < 1e-12) continue;
                    var mid = (a + b + c) * (1.0 / 3.0);
                    // Triangles whose middle has no mapped position keep a NaN map and are still
                    // listed, with Face set to the index in faces.
                    var map = mapper.Forward(mid);
                    tris.Add(new PullTri { A = a, B = b, C = c, Face = f, Normal = normal.Normalized(), Middle = mid,
                                          Map = map is Vec2 m ? m : new Vec2(double.NaN, double.NaN) });
                }
            }
            return tris;
        }

        /// <summary>How many sample points a tile's shape needs along each direction.</summary>

        internal static (int u, int v) SampleCounts(GeoFacet f, int n) => GeoTiles.SampleCounts(f, n);

        /// <summary>Samples a facet's surface as a grid of points on the model; with flat set, the height offsets are left out.</summary>

        internal static double[,,]? Samples(GeoLayout layout, GeoFacet f, int n, FrameCache frames, GeoSettings s, ref double maxHeight, bool flat = false)
        {
            // Rounds a design point to a 1e-7 grid so it can be matched against lineEnds, for
            // example (0.12345678, 2) gives (1234568, 20000000).
            static (long, long) DKey(Vec2 de) => ((long)Math.Round(de.X * 1e7), (long)Math.Round(de.Y * 1e7));
            var (nu, nv) = SampleCounts(f, n);
            // n is reused as the u count from here on. The v parameters reuse the u array when
            // both counts are equal.
            n = nu; int m = nv;
            var params1 = BsplineFit.Params(n);
            var params0 = m == n ? params1 : BsplineFit.Params(m);
            var grid = new double[n, m, 3];
            // Flat panels are bilinear patches through the four raised corners of the source
            // facet, which is the parent facet when f is a sub-piece of one.
            if (f.Tile.Profile == GeoProfile.FlatPanels && !flat)
            {
                var source = f.Of ?? f;
                Vec3[]? cornerMove = null;
                var corner = new Vec3[4];
                var uv = new[] { (0.0, 0.0), (1.0, 0.0), (1.0, 1.0), (0.0, 1.0) };
                for (int k = 0; k < 4; k++)
                {
                    var st = uv[k];
                    var d = source.At(st.Item1, st.Item2);
                    var w = layout.Warp(d);
                    if (frames.Get(w) is not SurfaceFrame fr) return null;
                    double off = layout.HeightAt(source, st.Item1, st.Item2, d, w, s);
                    maxHeight = Math.Max(maxHeight, Math.Abs(off));
                    // The height is divided by 1000, the same scale at which the shift limit below
                    // treats 0.001 as a millimetre.
                    corner[k] = fr.Origin + (f.Tile.Lift ?? fr.Normal) * (off / 1000.0);
                }
                bool unplaced = false;
                // The field bend applies only with FlatAtZero set and when the facet's centre has
                // a defined cut depth.
                bool field = s.FlatAtZero && !double.IsNaN(layout.CutDepth(layout.Warp(source.At(0.5, 0.5))));
                // Half a cell but at least 1, for example CellSize 6 gives 3 and CellSize 1 gives
                // 1.
                double fieldWidth = Math.Max(1.0, 0.5 * s.CellSize);
                // Corners run (0,0), (1,0), (1,1), (0,1), so at su = tv = 0.5 this is the average
                // of the four corners.
                Vec3 Panel(double su, double tv) => corner[0] * ((1 - su) * (1 - tv)) + corner[1] * (su * (1 - tv)) + corner[2] * (su * tv) + corner[3] * ((1 - su) * tv);
                double fieldTop = GeoCut.Tolerance(s.CutSamples) + EdgeMinHeight;

                // Near the cut, the piece leans from its panel towards the model's surface.
                Vec3 Field(Vec2 design, Vec3 onPanel)
                {
                    if (!field) return new Vec3(0, 0, 0);
                    var p = layout.Warp(design);
                    double d = layout.CutDepth(p);
                    if (double.IsNaN(d) || d >= fieldWidth) return new Vec3(0, 0, 0);
                    // The weight is full up to fieldTop and then eases through Smooth over the
                    // band up to fieldWidth. Depths beyond fieldWidth are already turned back with
                    // zero.
                    double w = d <= fieldTop ? 1.0 : 1.0 - Smooth((d - fieldTop) / (fieldWidth - fieldTop));
                    if (frames.Get(p) is not SurfaceFrame fr) return new Vec3(0, 0, 0);
                    _bentByField = true;
                    // A weight of 1 moves the panel point onto the model's surface point.
                    return (fr.Origin - onPanel) * w;
                }
                var lineEnds = FlatCutAbove && f.Of is not null && !f.Wall ? LineEnds(layout, source) : null;
                // A piece counts as cut when any of its sides is cut or any of its corners lies on
                // a line end.
                bool cutPiece = lineEnds is not null && (f.CutSides != 0 || OnLineEnd(0, 0) || OnLineEnd(1, 0) || OnLineEnd(1, 1) || OnLineEnd(0, 1));
                Vec3 Above(Vec2 st, Vec2 design)
                {
                    var base0 = Panel(st.X, st.Y);
                    if (!FlatCutAbove) return base0;
                    // Points on the panel's border keep their panel position, so neighbouring
                    // panels still meet.
                    if (st.X < 1e-9 || st.X > 1 - 1e-9 || st.Y < 1e-9 || st.Y > 1 - 1e-9) return base0;
                    if (frames.Get(layout.Warp(design)) is not SurfaceFrame fr) return base0;
                    var o = fr.Origin;
                    var nrm = f.Tile.Lift ?? fr.Normal;
                    double su = st.X, tv = st.Y;
                    double t = (base0 - o).Dot(nrm);
                    bool crossed = false;
                    // Newton's method solves Panel(su, tv) = o + nrm·t, that is, it finds where
                    // the surface point's normal line meets the panel. T1 and T2 are the panel's
                    // derivatives in su and tv, and Cramer's rule gives the step.
                    for (int it = 0; it < 20; it++)
                    {
                        var q = Panel(su, tv) - o - nrm * t;
                        if (q.Length < 1e-12) { crossed = true; break; }
                        var T1 = (corner[1] - corner[0]) * (1 - tv) + (corner[2] - corner[3]) * tv;
                        var T2 = (corner[3] - corner[0]) * (1 - su) + (corner[2] - corner[1]) * su;
                        double den = T1.Dot(T2.Cross(nrm * -1));
                        if (Math.Abs(den) < 1e-30) break;
                        var qn = q * -1;
                        double ds = qn.Dot(T2.Cross(nrm * -1)) / den, dv = T1.Dot(qn.Cross(nrm * -1)) / den, dt = T1.Dot(T2.Cross(qn)) / den;
                        su += ds; tv += dv; t += dt;
                        // The search stops if the parameters leave ±4, far outside the panel, and
                        // the point then stays on its panel.
                        if (Math.Abs(su) > 4 || Math.Abs(tv) > 4) break;
                    }
                    if (!crossed) return base0;
                    var lifted = Panel(su, tv) - base0;
                    if (lifted.Length > 0.001) return base0;                                               // a shift of more than a millimetre is not taken
                    return base0 + lifted;
                }
                bool OnLineEnd(double u, double v) { var de = f.At(u, v); return lineEnds is not null && lineEnds.Contains(DKey(de)); }
                // The shift that Above gives at the parent's sub-coordinates, relative to the
                // plain panel point.
                Vec3 Move(double u, double v) { var d = f.Sub(u, v); return Above(d, f.At(u, v)) - Panel(d.X, d.Y); }

                Vec3 SideMove(int side, double a)
                {
                    // Sides are numbered 0 (v = 0), 1 (u = 1), 2 (v = 1) and 3 (u = 0). A cut side
                    // follows the true shift, and an uncut side blends its two corner shifts
                    // linearly.
                    if ((f.CutSides & (1 << side)) != 0) return side switch { 0 => Move(a, 0), 1 => Move(1, a), 2 => Move(a, 1), _ => Move(0, a) };
                    var start = side switch { 1 => cornerMove![1], 2 => cornerMove![3], _ => cornerMove![0] };
                    var end = side switch { 0 => cornerMove![1], 1 => cornerMove![2], 2 => cornerMove![2], _ => cornerMove![3] };
                    return start * (1 - a) + end * a;
                }
                var zero = new Vec3(0, 0, 0);
                // Only corners lying on a line end move. cornerMove is filled only here, and
                // SideMove is reached only for cut pieces.
                if (cutPiece) cornerMove = new[] { OnLineEnd(0, 0) ? Move(0, 0) : zero, OnLineEnd(1, 0) ? Move(1, 0) : zero,
                    OnLineEnd(1, 1) ? Move(1, 1) : zero, OnLineEnd(0, 1) ? Move(0, 1) : zero };

                Vec3 Unbent(double u, double v)
                {
                    // When the field applies it takes precedence for non-wall facets.
                    if (field && !f.Wall) { var p = f.Of is null ? new Vec2(u, v) : f.Sub(u, v); var onPanel = Panel(p.X, p.Y); return onPanel + Field(f.At(u, v), onPanel); }
                    if (f.Of is null) return Panel(u, v);
                    var src = f.Sub(u, v);
                    if (f.Wall)
                    {
                        var above = Above(src, f.At(u, v));
                        if (frames.Get(layout.Warp(f.At(u, v))) is not SurfaceFrame fr) { unplaced = true; return above; }
                        // HeightShare scales a wall point between the surface point and the lifted
                        // panel point. A missing frame marks the grid unplaced, and the whole grid
                        // is then dropped.
                        return fr.Origin + (above - fr.Origin) * f.HeightShare(u, v);
                    }
                    var onPanel2 = Panel(src.X, src.Y);
                    if (!cutPiece) return onPanel2;
                    // A Coons blend, where the four side shifts minus the bilinear corner term
                    // make each side follow its own shift. For example, at (0,0) with both sides
                    // uncut this gives exactly cornerMove[0].
                    return onPanel2 + SideMove(0, u) * (1 - v) + SideMove(2, u) * v + SideMove(3, v) * (1 - u) + SideMove(1, v) * u -
                    (cornerMove![0] * ((1 - u) * (1 - v)) + cornerMove[1] * (u * (1 - v)) + cornerMove[2] * (u * v) + cornerMove[3] * ((1 - u) * v));
                }
                // Gives the gap from the unbent point down to the model's surface, or zero where
                // no frame exists.
                Vec3 Bend(double u, double v) => frames.Get(layout.Warp(f.At(u, v))) is SurfaceFrame fr ? fr.Origin - Unbent(u, v) : new Vec3(0, 0, 0);
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < m; j++)
                    {
                        var u = params1[i];
                        var v = params0[j];
                        var h = Unbent(u, v);
                        // The RimSides bits match the side numbering (1 for v = 0, 2 for u = 1, 4
                        // for v = 1, 8 for u = 0). Each adds its side's bend at full weight on
                        // that side, fading linearly to zero on the opposite side.
                        if (f.RimSides != 0)
                        {
                            if ((f.RimSides & 1) != 0) h += Bend(u, 0) * (1 - v);
                            if ((f.RimSides & 2) != 0) h += Bend(1, v) * u;
                            if ((f.RimSides & 4) != 0) h += Bend(u, 1) * v;
                            if ((f.RimSides & 8) != 0) h += Bend(0, v) * (1 - u);
                        }
                        grid[i, j, 0] = h.X; grid[i, j, 1] = h.Y; grid[i, j, 2] = h.Z;
                    }
                if (unplaced) return null;
                // In the panel branch only sub-pieces are respaced, while the general branch below
                // always respaces.
                if (f.Of is not null) BsplineFit.EvenSpacing(grid);
                return grid;
            }
            // Every grid point is the surface point raised by the height along Lift or the normal.
            // With flat set the height is zero, and any point without a frame gives no grid.
            for (int i = 0; i < n; i++)
                for (int j = 0; j < m; j++)
                {
                    var uv = f.At(params1[i], params0[j]);
                    var d = layout.Warp(uv);
                    if (frames.Get(d) is not SurfaceFrame fr) return null;
                    double off = flat ? 0 : layout.HeightAt(f, params1[i], params0[j], uv, d, s);
                    maxHeight = Math.Max(maxHeight, Math.Abs(off));
                    var p = fr.Origin + (f.Tile.Lift ?? fr.Normal) * (off / 1000.0);
                    grid[i, j, 0] = p.X; grid[i, j, 1] = p.Y; grid[i, j, 2] = p.Z;
                }
            BsplineFit.EvenSpacing(grid);
            return grid;
        }

        /// <summary>Builds each custom cell's tile as a solid body from its faces; where neighbouring tiles share faces they are sewn or united.</summary>

        private static List<Body2> SolidTiles(Modeler modeler, GeoLayout layout, FrameCache frames, GeoSettings s, FaceOutline outline, GeoResult result,
                                              Stopwatch timer, Action<string, int, int>? report, CancellationToken ct)
        {
            // Holds every object Piece creates until the KeepAlive after sewing.
            var created = new List<object>();
            int border = 0;
            int failed = 0;
            string? firstWhy = null;
            // Every refusal is counted, but only the first reason is kept for the summary.
            void Refuse(GeoCustomCell c, string why) { failed++; firstWhy ??= why; }
            // The three timing slots for placing, curves, and surface plus trim are cleared before
            // any piece is built.
            Array.Clear(WrapBuilder.PieceSeconds, 0, 3);
            bool named = result.NamesKept;
            // CellSize/12 clamped to [0.1, 0.5], for example CellSize 3 gives 0.25 and CellSize 12
            // gives 0.5.
            double fitStep = Math.Max(0.1, Math.Min(0.5, s.CellSize / 12.0));
            var field = new FrameField(w => frames.Get(w) is SurfaceFrame fr2 ? fr2.Origin : (Vec3?)null, w => frames.Get(w) is SurfaceFrame fr ? fr.Normal : (Vec3?)null,
                                       fitStep, outline.Min, (outline.Min + outline.Max) * 0.5);
            var sheets = new List<(GeoCustomCell Cell, List<Body2> Pieces)>();
            for (int ci = 0; ci < layout.CustomCells.Count; ci++)
            {
                // Every eighth cell, cancellation is checked and progress is reported.
                if (ci % 8 == 0) { ct.ThrowIfCancellationRequested(); report?.Invoke("Building solid tiles", ci, layout.CustomCells.Count); }
                var cc = layout.CustomCells[ci];
                if (cc.Border) { border++; continue; }
                var pieces = new List<Body2>();
                string? why = null;
                for (int k = 0; k < cc.Source.Faces.Count; k++)
                {
                    var tf = cc.Source.Faces[k];
                    // Labels are unique per cell and face. For example, with 4 faces, cell 2's
                    // face 1 gets CustomLabel + 9.
                    int label = CustomLabel + ci * cc.Source.Faces.Count + k;
                    // If the patch's pieces cannot all be made, the whole cell is refused.
                    Body2? sheet = WrapBuilder.Piece(modeler, tf, p => field.At(cc.Map(p)) is { } at ? at.point + (cc.Tile?.Lift ?? at.normal) * (layout.Height(cc, p, cc.Map(p), s, outline) / 1000) : (Vec3?)null, created, out why);
                    // The reason is prefixed with the 1-based number of the failed face.
                    if (sheet is null) { why = $"face {k + 1} of {cc.Source.Faces.Count} ({DescribeTileFace(tf)}): {why}"; break; }
                    if (named) Label(sheet, label);
                    pieces.Add(sheet);
                }
                if (pieces.Count < cc.Source.Faces.Count) { Refuse(cc, why); continue; }
                sheets.Add((cc, pieces));
            }
            // The first cell's source tile decides the contact level for every cell.
            var customTile = layout.CustomCells.Count > 0 ? layout.CustomCells[0].Source : null;
            bool solidContact = false;
            var wallSides = customTile is not null ? GeoCustomTile.WallSides(customTile, out solidContact) : Array.Empty<int>();
            // Any wall side ≥ 0 means faces are shared, otherwise solidContact means edge contact
            // only.
            var level = wallSides.Any(w => w >= 0) ? GeoCustomTile.SolidContact.Faces : solidContact ? GeoCustomTile.SolidContact.Edges : GeoCustomTile.SolidContact.Apart;
            var stitch = Stopwatch.StartNew();
            List<Body2>? solids = null;
            string unitedNote = "";
            // Shared faces are sewn across cells. If this gives null, the per-cell path below runs
            // instead.
            if (level == GeoCustomTile.SolidContact.Faces && sheets.Count > 1)
            {
                report?.Invoke("Sewing the tiles together", 0, 0);
                solids = SewShared(modeler, sheets, wallSides, outline, out unitedNote);
            }
            if (solids is null)
            {
                solids = new List<Body2>();
                for (int si = 0; si < sheets.Count; si++)
                {
                    if (si % 8 == 0) { ct.ThrowIfCancellationRequested(); report?.Invoke("Sewing solid tiles", si, sheets.Count); }
                    // A cell whose sheets do not close is refused and counted with the earlier
                    // failures.
                    if (SewSolid(modeler, sheets[si].Pieces) is not Body2 joined) { Refuse(sheets[si].Cell, "its faces did not close into a solid"); continue; }
                    solids.Add(joined);
                }
                if (level == GeoCustomTile.SolidContact.Faces)
                {
                    report?.Invoke("Uniting the tiles", 0, 0);
                    // With face contact, the separately sewn solids are united where they touch.
                    solids = UniteTouching(solids);
                    unitedNote += "united";
                }
            }
            stitch.Stop();
            var sec = WrapBuilder.PieceSeconds;
            GC.KeepAlive(created);
            // failed counts both cells refused for their pieces and cells refused when sewing.
            int made = layout.CustomCells.Count - border - failed;
            result.Bodies = solids.Count;
            result.BodyFaces = solids.Sum(b => b.GetFaceCount());
            result.Failed = failed;
            result.SolidTiles = true;
            result.SewInfo = $"{made} solid tile(s) → {solids.Count} bod{(solids.Count == 1 ? "y" : "ies")} beside the part"
                           + (level == GeoCustomTile.SolidContact.Edges ? " (neighbours meet only along edges: not united)" : "") + (border > 0 ? $"; {border} at the faces' edge left out" : "")
                           + (failed > 0 ? $"; ⚠ {failed} could not be made ({firstWhy})" : "")
                           + $" — tile faces {sec[0] + sec[1] + sec[2]:0.#} s (placed {sec[0]:0.#} on {field.NodeCount:N0} grid points, curves {sec[1]:0.#}, "
                           + $"surface + trim {sec[2]:0.#}), joined {stitch.Elapsed.TotalSeconds:0.#} s{(unitedNote != "" ? " (" + unitedNote + ")" : "")}";
            result.Seconds = timer.Elapsed.TotalSeconds;
            // If firstWhy is null, no cell failed, so every cell was a border cell or there were
            // none.
            if (solids.Count == 0) throw new InvalidOperationException("No solid tile could be made" + (firstWhy is null ? " (every cell crosses the faces' edge)." : $" ({firstWhy})."));
            return solids;
        }

        /// <summary>Sews a piece's sheets into one solid body, trying a coarser tolerance when the finer one does not give a single solid.</summary>

        private static Body2? SewSolid(Modeler modeler, List<Body2> pieces)
        {
            // The finer tolerance is tried first. Each attempt passes the pieces through
            // CopyLabelled again, and a result is taken only when exactly one solid body comes
            // back.
            foreach (double tol in new[] { 1e-5, 1e-4 })
            {
                int n = 0;
                if (modeler.CreateBodiesFromSheets2(pieces.Select(CopyLabelled).ToArray(), 0, tol, ref n) is object[] r && r.Cast<Body2>().ToList() is { Count: 1 } one && one[0].GetType() == (int)swBodyType_e.swSolidBody) return one[0];
            }
            return null;
        }
    }
}
