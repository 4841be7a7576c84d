using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools;

/// <summary>
/// Reads a tile off a SOLIDWORKS model: the faces the user selects (or all of a
/// selected body's), with their boundaries and surface grids, and recognises the
/// lattice cell the tile was modelled in.
/// </summary>
public static class GeoTileReader
{
    /// <summary>Reads the tile from the current selection (faces or a body).</summary>
    public static CustomTile Read(SldWorks app, ModelDoc2 doc, GeoSettings s)
    {
        var sel = (SelectionMgr)doc.SelectionManager;
        return Read(app, doc, s, Enumerable.Range(1, sel.GetSelectedObjectCount2(-1))
            .Select(i => sel.GetSelectedObject6(i, -1)).ToList());
    }

    public static CustomTile Read(SldWorks app, ModelDoc2 doc, GeoSettings s, IList<object> selected)
    {
        // Faces from the selection, or all of a surface body chosen in the tree
        var faces = new List<Face2>();
        string? bodyName = null;
        foreach (var o in selected)
        {
            if (o is Face2 f) faces.Add(f);
            else if (o is Body2 b)
            {
                faces.AddRange(((object[])b.GetFaces()).Cast<Face2>());
                bodyName = b.Name;
            }
        }
        if (faces.Count == 0)
            throw new InvalidOperationException("Select the tile in SOLIDWORKS first: its surface body (Surface Bodies folder) or its faces.");

        // A solid body is taken whole
        if (selected.OfType<Body2>().FirstOrDefault(b => b.GetType() == 0) is { } solid)
            return ReadSolid(solid, s);

        var (tile, surfaces, match, cellNote) = ReadAll(faces, s.CellSize);
        // Lattice values above 3 fall back to lattice 1 here.
        tile.Lattice = (GeoLatticeType)((int)s.Lattice <= 3 ? (int)s.Lattice : 1);
        tile.CellSize = s.CellSize;

        // This test comes before recognition: a tile already inside the cell at the origin is
        // taken as open and gets a floor, so it is never moved.
        if (GeoCustomTile.InsideCell(tile) && GeoCustomTile.AddFloor(tile))
        {
            // An open tile inside the cell drawn at the origin
            var keepOut = Math.Max(0.02, tile.CellSize / 24.0);
            try
            {
                // Faces with no stored surface get height 0.
                GeoCustomTile.SplitHoles(tile, (f, x, y) => surfaces.TryGetValue(f.Grid, out var sns)
                    ? HeightAt(sns, x, y) : 0.0, keepOut);
            }
            catch (InvalidOperationException) { }    // no free point in a hole: leave it
            GeoCustomTile.Prepare(tile);
            var open = GeoCustomTile.SteepShare(tile);
            tile.Name = $"{bodyName ?? "faces"} (open: {tile.Faces.Count} faces with the floor, peak {tile.Peak:0.###} mm, for {tile.Lattice} {tile.CellSize:0.##} mm)";
            tile.Report = $"open tile: the rest of the {tile.Lattice} cell ({tile.CellSize:0.###} mm, drawn at the origin) is the floor at height 0"
                + (open > 0.02 ? $"; ⚠ {open:P0} of it is steeper than ~84° or overhangs: a tile must be a height field (no walls), cells may fail" : "");
            return tile;
        }

        // A closed tile must be recognised as one grid cell: another size means
        // another model. ("RecogniseCell" covers development: plain, un-recognised read.)
        if (!RecogniseCell) { match = null; cellNote = "recognition off (development)"; }
        // A size more than 30% from the set cell size changes the sampling steps, so the faces are
        // read again at the recognised size.
        if (match != null && Math.Abs(match.Size - s.CellSize) > 0.30 * s.CellSize)
        {
            (tile, surfaces, match, cellNote) = ReadAll(faces, match.Size);
        }
        var report = new List<string>();
        var offset = new Vec3(0, 0, 0);
        if (match != null)
        {
            tile.Lattice = match.Lattice;
            tile.CellSize = match.Size;
            offset = match.Offset;
            report.Add($"recognised: {match.Lattice}, cell size {match.Size:0.###} mm");
            var sheared = new Vec2(offset.X, offset.Y);
            if (sheared.Length > 0.001 || Math.Abs(offset.Z) > 0.001)
                report.Add($"modelled at X {offset.X:0.###}, Y {offset.Y:0.###}, Z {offset.Z:0.###} mm (moved onto the cell)");
            // Neighbouring cells must meet at one height, so more than 0.05 mm of spread along the
            // outline is rejected.
            if (match.OutlineSpread > 0.05)
                throw new InvalidOperationException(
                    $"The tile is not at one height along its outline (it varies by {match.OutlineSpread:0.###} mm): " +
                    "its faces must meet the cell outline all round at the same height, so neighbouring cells meet.");
            // Move it onto the cell, so what follows is in cell coordinates
            GeoCustomTile.Move(tile, offset);
        }
        else
        {
            tile.Lattice = (GeoLatticeType)((int)s.Lattice <= 3 ? (int)s.Lattice : 1);
            tile.CellSize = s.CellSize;
            report.Add($"cell not recognised ({cellNote}): used Cell = {tile.Lattice}, {tile.CellSize:0.###} mm at the origin");
        }

        // Holes: the heights are sampled on the original surfaces, at their cell
        // coordinates. A hole with no free point does not stop the splitting.
        var keepOutDist = Math.Max(0.02, tile.CellSize / 24.0);
        try
        {
            // Heights are looked up at the original (unmoved) position and then shifted by the
            // offset back into cell coordinates.
            GeoCustomTile.SplitHoles(tile, (f, x, y) =>
                HeightAt(surfaces[f.Grid], x + offset.X, y + offset.Y) is double hv
                    ? hv - offset.Z : (double?)null, keepOutDist);
        }
        catch (InvalidOperationException) { }
        // Whether or not the cell was recognised, the error names what was assumed, so a failure
        // can be traced.
        try { GeoCustomTile.Prepare(tile); }
        catch (InvalidOperationException ex) when (match == null) { throw new InvalidOperationException(ex.Message + " (Its cell was not recognised: " + cellNote + ".)"); }
        catch (InvalidOperationException ex) { throw new InvalidOperationException($"{ex.Message} (Recognised: {match.Lattice}, {match.Size:0.###} mm, moved by ({offset.X:0.###}, {offset.Y:0.###}, {offset.Z:0.###}).)"); }
        var steep = GeoCustomTile.SteepShare(tile);
        if (steep > 0.02) report.Add($"⚠ {steep:P0} of it is steeper than ~84° or overhangs: a tile must be a height field (no walls), cells may fail");
        var holes = tile.Faces.Sum(f => f.Loops.Count - 1);
        tile.Name = $"{bodyName ?? "faces"} ({tile.Faces.Count} face{(tile.Faces.Count == 1 ? "" : "s")}{(holes > 0 ? $", {holes} hole{(holes == 1 ? "" : "s")}" : "")}, " +
                    $"peak {tile.Peak:0.###} mm, for {tile.Lattice} {tile.CellSize:0.##} mm)";
        tile.Report = string.Join("; ", report);
        return tile;
    }

    /// <summary>A solid tile body, taken whole: each cell gets a solid copy of it.</summary>
    private static CustomTile ReadSolid(Body2 body, GeoSettings s)
    {
        var faces = ((object[])body.GetFaces()).Cast<Face2>().ToList();
        var (tile, surfaces, _, _) = ReadAll(faces, s.CellSize);
        tile.Lattice = (GeoLatticeType)((int)s.Lattice <= 3 ? (int)s.Lattice : 1);
        tile.CellSize = s.CellSize;
        tile.Solid = true;

        // A solid tile is taken as it is: it must sit in its cell already, at the origin.
        if (!GeoCustomTile.InsideCell(tile))
            throw new InvalidOperationException(
                $"A solid tile must be modelled inside the cell drawn at the origin ({tile.Lattice}, {tile.CellSize:0.###} mm: " +
                "Draw cell outline — X / Y in the cell, its base on the Front plane, height along Z).");
        // Same step as the boundary sampling in ReadAll.
        var keepOut = Math.Max(0.02, tile.CellSize / 24.0);
        // Surfaces are in metres and the tile in mm; the two lambdas convert in each direction.
        GeoCustomTile.SplitClosed(tile, f => surfaces.TryGetValue(f.Grid, out var sns) ? sns : null,
            p => p * 0.001, m => m * 1000.0, keepOut);
        // Heights on the faces' surfaces (metres there, mm here)
        GeoCustomTile.SplitHoles(tile, (f, x, y) =>
            surfaces.TryGetValue(f.Grid, out var sns)
                ? WrapBuilder.HeightAt(sns, new Vec3(x, y, 0) * 0.001) is double h ? h * 1000.0 : (double?)null
                : (double?)null, keepOut);
        tile.Peak = GeoCustomTile.PeakOf(tile);
        // The lowest boundary point shows how far the solid reaches below the base at z = 0.
        var lowest = tile.Faces.SelectMany(f => f.Loops).SelectMany(l => l.Edges)
            .SelectMany(e => Enumerable.Range(0, e.Count).Select(k => e[k].Z)).Min();
        tile.Name = $"{body.Name} (solid: {faces.Count} faces, height {tile.Peak:0.###} mm, for {tile.Lattice} {tile.CellSize:0.##} mm)";
        tile.Report = "solid tile: each cell gets a solid copy, bent onto the faces; all of them a separate body beside the part"
            + (lowest < -0.01 ? $"; it reaches {-lowest:0.###} mm below the base (into the part)" : "");
        return tile;
    }

    /// <summary>All faces of a tile: boundaries and grids of their surfaces (mm),
    /// with the cell recognised from the boundary points.</summary>
    private static (CustomTile tile, Dictionary<double[], NurbsSurface> surfaces, GeoCustomTile.CellMatch match, string note)
        ReadAll(List<Face2> faces, double cell)
    {
        var tile = new CustomTile();
        // Example: a 12 mm cell samples edges every 0.5 mm; never finer than 0.02 mm.
        var sample = Math.Max(0.02, cell / 24.0);          // boundary sampling step
        // Keyed by the grid array itself (reference identity), so a face's surface is found again
        // from its TileFace.Grid.
        var surfaces = new Dictionary<double[], NurbsSurface>();   // each face's surface, by its grid
        foreach (var f in faces)
        {
            var t = ReadFace(f, cell, sample, out var ns);
            tile.Faces.Add(t);
            surfaces[t.Grid] = ns;
        }
        var match = GeoCustomTile.DetectCell(tile.Faces.SelectMany(f => f.Loops).SelectMany(l => l.Edges)
            .SelectMany(e => Enumerable.Range(0, e.Count).Select(k => e[k])).ToList(), out var note);
        return (tile, surfaces, match, note);
    }

    private static double? HeightAt(NurbsSurface ns, double x, double y)
    {
        // The surfaces are in metres, the tile in mm.
        var (tx, ty) = (x / 1000.0, y / 1000.0);
        // Start from the closest surface point to (x,y) at z = 0; the loop below then refines by
        // x,y alone, ignoring z.
        ns.Project(new Vec3(tx, ty, 0), out var su, out var sv);   // near the crossing, by x,y alone
        for (int it = 0; it < 30; it++)
        {
            var sp = ns.Point(su, sv);
            var (rx, ry) = (sp.X - tx, sp.Y - ty);
            // Converge when the x,y miss is under 1e-9 m (about 0.001 mm); the height is then
            // returned in mm.
            if (rx * rx + ry * ry < 1e-18) return sp.Z * 1000.0;
            ns.Derivatives(su, sv, out var du, out var dv);
            // Newton step on the x,y part of the surface only: solve [du dv]·(a,c) = (rx,ry) by
            // Cramer's rule, so the step moves the surface point onto the vertical line through
            // (x,y).
            double det = du.X * dv.Y - du.Y * dv.X;
            // A near-zero determinant means the surface is vertical here (a wall), so x,y fix no
            // point; stop and let the final check decide.
            if (Math.Abs(det) < 1e-20) break;
            double a = (rx * dv.Y - ry * dv.X) / det, c = (du.X * ry - du.Y * rx) / det;
            // Parameters are clamped to the surface's range; a point outside the face then stays
            // at the border and fails the final check.
            su = Math.Max(ns.UMin, Math.Min(ns.UMax, su - a));
            sv = Math.Max(ns.VMin, Math.Min(ns.VMax, sv - c));
        }
        var q = ns.Point(su, sv);
        // Only a point within 1e-6 m of the asked x,y counts as a height; otherwise null, so a
        // caller can tell "not over this face" from a height of 0.
        return Math.Abs(q.X - tx) < 1e-6 && Math.Abs(q.Y - ty) < 1e-6 ? q.Z * 1000.0 : null;
    }

    private static TileFace ReadFace(Face2 face, double cell, double sample, out NurbsSurface ns)
    {
        static int Count(double lengthM, double cell)
        {
            // Points along a span: at most a hole (cell / 12) between two
            var metres = lengthM * 1000.0;
            // Example: a 12 mm cell allows 1 mm between points, so a 10 mm span gets ceil(10 / 1)
            // + 1 = 11 points; the count always stays between 5 and 25.
            return Math.Max(5, Math.Min(25, (int)Math.Ceiling(metres / (cell / 12.0)) + 1));
        }

        var b = (double[])face.GetUVBounds();
        var packed = ((Surface)face.GetSurface()).GetBSurfParams2(false, false, b, 1e-7, out _) as double[]
                   ?? throw new InvalidOperationException("SOLIDWORKS could not describe a tile face as a B-spline surface.");
        ns = NurbsSurface.FromPacked(packed, true);     // in metres
        ns.ArcTable(true, 32, out _, out var us);
        ns.ArcTable(false, 32, out _, out var vs);
        // The last entry of each arc table is taken as the full length along u and along v, in
        // metres.
        int nu = Count(us.Last(), cell), nv = Count(vs.Last(), cell);
        var grid = new double[3 * nu * nv];
        for (int j = 0; j < nv; j++)
            for (int i = 0; i < nu; i++)
            {
                // Samples are spread evenly in parameter, not in length; nu and nv are at least 5,
                // so nu - 1 and nv - 1 are never zero.
                var q = ns.PointAt01((double)i / (nu - 1), (double)j / (nv - 1)) * 1000.0;
                int k = 3 * (j * nu + i);
                grid[k] = q.X; grid[k + 1] = q.Y; grid[k + 2] = q.Z;
            }
        var t = new TileFace { Nu = nu, Nv = nv, Grid = grid };
        // The outer loop is put first, so a face's first loop is its outer boundary; callers count
        // holes as Loops.Count - 1.
        foreach (var lp in ((object[])face.GetLoops()).Cast<Loop2>().OrderBy(l => l.IsOuter() ? 0 : 1))
        {
            var lt = new TileLoop();
            foreach (CoEdge ce in (object[])lp.GetCoEdges())
            {
                var pts = EdgePointsChecked((Edge)ce.GetEdge(), sample);
                // A degenerate edge (no length) is dropped from the loop.
                if (pts == null) continue;
                // Edge points run in the edge's own direction; the co-edge sense turns them into
                // loop order.
                if (!ce.GetSense()) pts.Reverse();
                lt.Edges.Add(new TileEdge { Points = pts.SelectMany(q => new[] { q.X, q.Y, q.Z }).ToArray() });
            }
            GeoCustomTile.Chain(lt);
            // A loop left with no edges is dropped; a face left with no loop at all is rejected
            // below.
            if (lt.Edges.Count > 0) t.Loops.Add(lt);
        }
        if (t.Loops.Count == 0) throw new InvalidOperationException("A tile face has no boundary.");
        return t;
    }

    /// <summary>
    /// The edge's points, start to end, checked: when they do not end at the edge's
    /// recorded start and end points, or do not lie on the edge, the points from
    /// WrapBuilder.EdgePoints are used instead (if it has any).
    /// </summary>
    private static List<Vec3>? EdgePointsChecked(Edge edge, double sample)
    {
        var pts = EdgePoints(edge, sample);
        if (pts == null) return null;
        var r = (CurveParamData)edge.GetCurveParams3();
        if (r?.StartPoint is double[] s && r.EndPoint is double[] e)
        {
            var (w, v) = (new Vec3(s[0], s[1], s[2]) * 1000.0, new Vec3(e[0], e[1], e[2]) * 1000.0);
            // The two ends may match in either order, because the curve can run against the edge.
            bool ends = (pts[0] - w).Length < 0.001 && (pts[pts.Count - 1] - v).Length < 0.001
                     || (pts[0] - v).Length < 0.001 && (pts[pts.Count - 1] - w).Length < 0.001;
            if (!ends) return WrapBuilder.EdgePoints(edge, sample, 0.001) ?? pts;
        }
        // With only two points there is no inner point to check against the edge.
        return pts.Count > 2 && !OnEdge(edge, pts) ? WrapBuilder.EdgePoints(edge, sample, 0.001) ?? pts : pts;
    }

    /// <summary>Asks the part geometry whether sample points lie on the edge; points
    /// the geometry gives no closest point for are skipped.</summary>
    private static bool OnEdge(Edge edge, List<Vec3> pts)
    {
        // Checks up to three inner points at 1/4, 1/2 and 3/4; the end points are left out because
        // the caller has already compared them.
        foreach (int k in new[] { pts.Count / 4, pts.Count / 2, 3 * pts.Count / 4 }.Where(k => k > 0 && k < pts.Count - 1).Distinct())
        {
            var p = pts[k] * 0.001;                          // the part's coordinates: metres
            if (edge.GetClosestPointOn(p.X, p.Y, p.Z) is not double[] d || d.Length < 3) continue;
            if ((new Vec3(d[0], d[1], d[2]) - p).Length > 1e-6) return false;   // ~0.001 mm
        }
        return true;
    }

    /// <summary>The edge's points (mm), in edge order; null for a degenerate edge.</summary>
    internal static List<Vec3>? EdgePoints(Edge edge, double sample, int max = 80)
    {
        var r = (CurveParamData)edge.GetCurveParams3();
        var curve = (Curve)edge.GetCurve();
        double a = r.UMinValue, b = r.UMaxValue;
        // When the parameter range does not land on the recorded start and end points,
        // the curve parameters of those points are used instead.
        if (r.StartPoint is double[] sp && r.EndPoint is double[] ep && (!Near(curve, a, sp) || !Near(curve, b, ep)) &&
            curve.ReverseEvaluate(sp[0], sp[1], sp[2]) is double s0 && curve.ReverseEvaluate(ep[0], ep[1], ep[2]) is double s1 &&
            Near(curve, s0, sp) && Near(curve, s1, ep) && Math.Abs(s1 - s0) > 1e-12)
        { a = s0; b = s1; }
        double len = curve.GetLength3(a, b) * 1000.0;
        if (len < 0.0001) return null;                                  // degenerate edge
        // Example: a 30 mm edge with a 0.5 mm step gives ceil(60) + 1 = 61 points; the count
        // always stays between 4 and max.
        int n = Math.Max(4, Math.Min(max, (int)Math.Ceiling(len / sample) + 1));
        var list = new List<Vec3>(n);
        for (int i = 0; i < n; i++)
        {
            var p = (double[])curve.Evaluate2(a + (b - a) * i / (n - 1), 0);
            list.Add(new Vec3(p[0], p[1], p[2]) * 1000.0);
        }
        return list;
    }

    private static bool Near(Curve curve, double t, double[] p)
        => curve.Evaluate2(t, 0) is double[] q && Math.Abs(q[0] - p[0]) < 1e-6 && Math.Abs(q[1] - p[1]) < 1e-6 && Math.Abs(q[2] - p[2]) < 1e-6;

    /// <summary>
    /// Draws the reference outline of the tile's cell at the origin (mm) in a sketch
    /// on the first reference plane, fixed in place, for modelling the tile against.
    /// Returns the sketch's feature name.
    /// </summary>
    public static string DrawCellOutline(ModelDoc2 doc, GeoSettings s)
    {
        // Takes the first reference plane in the feature tree.
        var feature = Features(doc).FirstOrDefault(f => f.GetTypeName2() == "RefPlane") ?? throw new InvalidOperationException("No Front plane found.");
        doc.ClearSelection2(true);
        feature.Select2(false, 0);

        var sketch = doc.SketchManager;
        // Sketch entities are added directly to the database, so snapping does not move them; the
        // old setting is restored afterwards.
        bool saved = sketch.AddToDB;
        sketch.AddToDB = true;
        try
        {
            sketch.InsertSketch(true);                     // open a sketch on the plane
            var corners = GeoCustomTile.ReferenceCell(s.Lattice, s.CellSize);
            var lines = new List<SketchSegment>();
            for (int i = 0; i < corners.Length; i++)
            {
                // The last corner joins back to the first, closing the outline.
                var a = corners[i] * 0.001; var b = corners[(i + 1) % corners.Length] * 0.001;
                if (sketch.CreateLine(a.X, a.Y, 0, b.X, b.Y, 0) is SketchSegment l) lines.Add(l);
            }
            WrapBuilder.FixInPlace(doc, lines);            // fixed in place
            sketch.InsertSketch(true);                     // close
        }
        finally { sketch.AddToDB = saved; }

        // The sketch just closed is the last profile feature in the tree.
        return ((IFeature)Features(doc).Last(f => f.GetTypeName2() == "ProfileFeature")).Name;
    }

    private static IEnumerable<Feature> Features(ModelDoc2 doc)
    {
        for (var f = (Feature?)doc.FirstFeature(); f != null; f = (Feature?)((IFeature)f).GetNextFeature())
            yield return f;
    }

    /// <summary>Development switch: when off, a closed tile's cell is not recognised.</summary>
    internal static bool RecogniseCell = true;

}
