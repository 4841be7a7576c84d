/*
 * Turns selected faces into displaced B-spline surfaces and writes them back into the model as
 * replaced faces, a sewn solid or sewn sheets. Read samples each face as a spline plus its display
 * mesh. Build splits every face into tiles, sizes one shared height field from the coarsest tile
 * spacing, and fits and creates one surface per tile. It then either swaps the faces' surfaces on
 * a copy of the target, or trims each tile against a slab around its face and sews the pieces. A
 * DisplaceResult passed in is filled along the way with counts, heights, timings and notes, and
 * FromPieces repeats only the sewing for pieces trimmed earlier.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    // Builds displaced surfaces on the selected faces: either replacing each face's
    // surface or trimming the displaced surfaces and sewing them into bodies.
    public static class DisplaceWriter
    {
        /// <summary>
        /// Largest allowed movement of a face edge, in mm, when surfaces are replaced in place;
        /// anything above it aborts the build.
        /// </summary>
        const double EdgeTolMm = 1e-2;

        /// <summary>
        /// Each face becomes a DisplaceFace holding its spline over the face's UV bounds, its
        /// triangle mesh and the sign that turns the spline normal outward. Faces come back in
        /// input order, so index f in the result matches faces[f]. A face that cannot be given as a
        /// B-spline, or that has no tessellation, aborts the whole read.
        /// </summary>
        public static List<DisplaceFace> Read(IList<Face2> faces)
        {
            var data = new List<DisplaceFace>();
            foreach (Face2 f in faces)
            {
                Surface s = (Surface)f.GetSurface();
                NurbsSurface ns = NurbsSurface.FromPacked(
                    s.GetBSurfParams2(false, false, (double[])f.GetUVBounds(), 1e-7, out _) as double[]
                    ?? throw new InvalidOperationException("SOLIDWORKS could not describe a face as a B-spline surface."), true);
                double[] mesh = Doubles(f.GetTessTriangles(true))
                    ?? throw new InvalidOperationException("A face has no display tessellation. Show the part in the graphics area.");
                // May be null; OutwardSign then falls back to +1.
                double[] norms = Doubles(f.GetTessNorms());
                data.Add(Displacer.PoleFree(new DisplaceFace { Nurbs = ns, Mesh = mesh, Sign = OutwardSign(ns, mesh, norms) }));
            }
            return data;
        }

        // The triangles point outward, the spline normals anywhere. Their dot product in a
        // few places tells whether this face's normals point out of the body or into it.
        static double OutwardSign(NurbsSurface ns, double[] mesh, double[] norms)
        {
            // Without a normal for every mesh vertex, the spline normals are taken as outward.
            if (norms == null || norms.Length != mesh.Length) return 1;
            double dot = 0;
            for (int k = 0; k < 5; k++)
            {
                // Five samples along the parameter diagonal at 30 %, 40 %, …, 70 % of each range
                // keep away from the face's borders.
                double u = ns.UMin + (ns.UMax - ns.UMin) * (0.3 + 0.1 * k);
                double v = ns.VMin + (ns.VMax - ns.VMin) * (0.3 + 0.1 * k);
                Vec3 p = ns.Point(u, v);
                int best = 0; double bd = double.MaxValue;
                // Brute-force nearest mesh vertex; the vertex index also indexes norms, since both
                // arrays have the same length.
                for (int j = 0; j + 2 < mesh.Length; j += 3)
                {
                    double dd = Sq(mesh[j] - p.X) + Sq(mesh[j + 1] - p.Y) + Sq(mesh[j + 2] - p.Z);
                    if (dd < bd) { bd = dd; best = j; }
                }
                dot += ns.Normal(u, v).Dot(new Vec3(norms[best], norms[best + 1], norms[best + 2]));
            }
            // The summed vote decides, and a tie counts as outward.
            return dot >= 0 ? 1 : -1;
        }

        /// <summary>
        /// One tile of one face: the face index, its grid size and its parameter sub-range, plus
        /// whether Tiles had to cap the grid.
        /// </summary>
        sealed class Part
        {
            public int Face, NU, NV;
            public double U0, U1, V0, V1;
            public bool Capped;
        }

        /// <summary>
        /// Order matters here: faces are read, the domain and tiles are built, the spacing fixes
        /// the height field, the optional pull uses that field, and only then is each tile fitted.
        /// The output mode picks the final branch, and a sheet target always ends in the sheet
        /// branch. Cancellation is checked before every tile and once after the last one.
        /// </summary>
        public static List<Body2> Build(SldWorks app, Body2 target, IList<Face2> faces,
            DisplaceSettings s, DisplaceResult result, Action<string, int, int> report = null, CancellationToken ct = default,
            Action<List<Body2>> pieces = null)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Modeler modeler = (Modeler)app.GetModeler();

            report?.Invoke("Reading faces", 0, 0);
            List<DisplaceFace> data = Read(faces);
            DisplaceDomain dom = DisplaceDomain.Build(data, s);
            // Replacing a face keeps its topology, which a face closing on itself does not allow.
            if (s.Output == DisplaceOutput.ReplaceFaces && data.Any(f => DisplaceDomain.Closes(f.Nurbs)))
                throw new InvalidOperationException("A selected face closes on itself (e.g. a full cylinder): set Output to Surface body (Replace faces cannot change a closed face).");

            result.Outline = dom.Outline; result.Min = dom.Min; result.Max = dom.Max; result.Mode = dom.Mode; result.Info = dom.Info;
            result.Faces = faces.Count;
            Displacer.ImageWidth(s, dom.Outline, out string demand);
            if (demand != null) result.Info = (result.Info != null ? result.Info + " · " : "") + demand;

            // Every tile of every face, each with its own grid size.
            var parts = new List<Part>();
            for (int f = 0; f < data.Count; f++)
            {
                var want = Displacer.GridWant(data[f].Nurbs, s);
                // A face closing in U is split in two along U; V is split only when U is not
                // closed, so no face is split both ways.
                bool cu = DisplaceDomain.ClosesU(data[f].Nurbs), cv = !cu && DisplaceDomain.ClosesV(data[f].Nurbs);
                // Passed as the last grid argument to Tiles: 1 when replacing faces, 4 for the
                // trimmed outputs.
                int wu = s.Output == DisplaceOutput.ReplaceFaces ? 1 : 4;
                foreach (Displacer.GridTile t in Displacer.Tiles(want.Item1, want.Item2, Displacer.MaxOf(s), cu ? 2 : 1, cv ? 2 : 1, wu, out bool capped))
                    parts.Add(new Part { Face = f, NU = t.NU, NV = t.NV, U0 = t.U0, U1 = t.U1, V0 = t.V0, V1 = t.V1, Capped = capped });
            }
            result.Tiles = parts.Count;
            // The coarsest tile spacing sets the height field's detail, so no tile samples more
            // finely than the field resolves.
            double spacing = parts.Select(p => Spacing(data[p.Face].Nurbs, p)).Max();
            HeightField hf = Displacer.Field(s, spacing);

            DisplacePull pull = null;
            if (s.UsePull)
            {
                if (s.Pulls == null || s.Pulls.Count == 0) throw new InvalidOperationException("Along a pull direction: pick at least one reference plane in the Pull direction group (its normal is the direction).");
                report?.Invoke("Pull directions", 0, 0);
                pull = DisplacePull.Build(dom, s, hf, spacing, PullPlanes.Shadow(target));
            }
            result.Capped = parts.Any(p => p.Capped);
            result.Limited = s.MaxSamples > 350;
            result.SpacingMm = spacing;

            Surface[] surfaces = new Surface[parts.Count];
            DisplaceGrid[] grids = new DisplaceGrid[parts.Count];
            for (int i = 0; i < parts.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                report?.Invoke("Displacing faces", i, parts.Count);
                Part p = parts[i]; int f = p.Face;
                var tile = new Displacer.GridTile { U0 = p.U0, U1 = p.U1, V0 = p.V0, V1 = p.V1, NU = p.NU, NV = p.NV };
                double[,,] cp = Displacer.FitTile(f, data[f], dom, s, hf, tile, out double[] ktu, out double[] ktv, out grids[i], pull);
                if (s.Output == DisplaceOutput.ReplaceFaces)
                {
                    // Only faces replaced in place need their borders to stay put, because
                    // neighbouring faces keep their old edges.
                    double dev = Displacer.EdgeDeviationMm(data[f], cp);
                    result.EdgeDeviationMm = Math.Max(result.EdgeDeviationMm, dev);
                    if (dev > EdgeTolMm) throw new InvalidOperationException($"A face edge would move by {dev:0.###} mm. Increase 'Edge fade' or the resolution.");
                }
                surfaces[i] = Create(modeler, cp, ktu, ktv) ?? throw new InvalidOperationException("SOLIDWORKS could not create a displaced surface.");
                // Samples and peak height add up over all tiles for the report.
                result.Samples += grids[i].NU * grids[i].NV;
                result.MaxHeightMm = Math.Max(result.MaxHeightMm, grids[i].MaxHeightMm);
            }
            ct.ThrowIfCancellationRequested();
            // The draft check needs every tile's grid, so it runs after the loop.
            if (pull != null) Checked(pull, grids, s, result);

            bool isSheet = target.GetType() == (int)swBodyType_e.swSheetBody;
            List<Body2> bodies;
            if (s.Output == DisplaceOutput.ReplaceFaces && !isSheet)
            {
                report?.Invoke("Replacing surfaces", 0, 0);
                // The target stays untouched; the new surfaces go on a copy.
                Body2 copy = (Body2)target.Copy2(false);
                var all = ((object[])target.GetFaces()).Cast<Face2>().ToList();
                var copyFaces = ((object[])copy.GetFaces()).Cast<Face2>().ToList();
                // Relies on the copy listing its faces in the same order as the target, so a
                // selected face's index in the target finds its twin in the copy.
                var on = faces.Select(f => copyFaces[all.FindIndex(x => x.IsSame(f))]).ToArray();
                if (!modeler.ReplaceSurfaces(on.Length, on, surfaces, Enumerable.Repeat(1, on.Length).ToArray(), 1e-5))
                    throw new InvalidOperationException("SOLIDWORKS could not replace the faces' surfaces.");
                // A non-null damage text means the replacement changed the body in a way that is
                // reported as the relief cutting into it.
                string damage = BodyWriter.Damage(target, copy);
                if (damage != null)
                    throw new InvalidOperationException($"The displaced faces cut into the body ({damage}): lower the amplitude " +
                        $"(the relief reaches {result.MaxHeightMm:0.##} mm) or use Output = Surface body.");
                bodies = new List<Body2> { copy };
            }
            else if (s.Output == DisplaceOutput.Solid && !isSheet)
                bodies = SurfaceBody(modeler, target, faces, parts, surfaces, grids, result, report, true, pieces);
            else
                bodies = SurfaceBody(modeler, isSheet ? target : null, faces, parts, surfaces, grids, result, report);
            result.Seconds = sw.Elapsed.TotalSeconds;
            // Keeps the target's COM wrapper reachable until the modeler calls above have
            // finished.
            GC.KeepAlive(target);
            return bodies;
        }

        /// <summary>
        /// Fills the pull fields of the result from the draft check of all grids and writes a
        /// one-line summary. The kept share is the kept depth over the full depth summed over all
        /// tiles, and it is 1 when there was no depth at all.
        /// </summary>
        static void Checked(DisplacePull pull, DisplaceGrid[] grids, DisplaceSettings s, DisplaceResult result)
        {
            var (least, under, where) = DisplacePull.Check(grids, s.DraftAngle);
            double kept = grids.Sum(g => g.KeptSum), full = grids.Sum(g => g.FullSum);
            result.Pulled = true;
            result.PullLeastDeg = least;
            result.PullUnder = under;
            result.PullMarks = where;
            result.PullKept = full > 0 ? kept / full : 1;

            // The pull directions that received triangles, a plane used both ways named once.
            var names = pull.TrianglesPerLabel.Where(kv => kv.Key >= 0)
                .GroupBy(kv => kv.Key / 2)
                .OrderBy(g => g.Key)
                .Select(g => g.Count() == 2 ? s.Pulls[g.Key].Name + " (both ways)" : pull.Rule.Name(g.First().Key))
                .ToList();
            // Label -1 counts triangles for which no pull direction was kept; any such count adds
            // a note that depends on the Unfit setting.
            int cr = pull.TrianglesPerLabel.TryGetValue(-1, out var x) ? x : 0;

            string d = s.DraftAngle > 0 ? $"{s.DraftAngle:0.##}° draft" : "no undercut";
            result.PullNote = (under == 0
                ? $"demouldable: {d} everywhere (least {least:0.0}°)"
                : $"{under:N0} sample(s) short of {d} (least {least:0.0}°, red marks)")
                + $", {result.PullKept * 100:0} % of the depth kept"
                + (names.Count > 0 ? " · along " + string.Join(", ", names) : "")
                + (cr == 0 ? "" : s.Unfit == UnfitRelief.FadeOut ? " · faded out where it would not fit" : s.Unfit == UnfitRelief.BuildAnyway ? " · other geometry stands in the way in places (built anyway)" : " · left flat where other geometry stands in the way");
        }

        /// <summary>
        /// Trims every tile against a slab around its own face and then sews. With toSolid, the
        /// pieces are first sewn into the replaced body, and when that fails they are sewn as
        /// sheets without the body's other faces. Otherwise a non-null replaced body adds its
        /// unselected faces to the sheet sewing. COM objects made on the way stay in keep until
        /// sewing is done.
        /// </summary>
        static List<Body2> SurfaceBody(Modeler modeler, Body2 replaced,
            IList<Face2> faces, List<Part> parts, Surface[] surfaces, DisplaceGrid[] grids,
            DisplaceResult result, Action<string, int, int> report, bool toSolid = false, Action<List<Body2>> made = null)
        {
            var pieces = new List<Body2>();
            var keep = new List<object>(); // COM objects kept alive until the call ends
            var thick = new Dictionary<int, Body2>(); // one slab per face serves all its patches
            for (int i = 0; i < parts.Count; i++)
            {
                report?.Invoke("Trimming surfaces", i, parts.Count);
                // The surface is built on a unit knot range, so 0..1 in both directions spans the
                // whole tile.
                Body2 sheet = modeler.CreateSheetFromSurface(surfaces[i], new double[] { 0, 1, 0, 1 }) as Body2
                    ?? throw new InvalidOperationException("SOLIDWORKS could not make a sheet from a displaced surface.");
                keep.Add(sheet);
                if (!thick.TryGetValue(parts[i].Face, out Body2 slab))
                {
                    Body2 copied = modeler.CreateSheetFromFaces(new Face2[] { faces[parts[i].Face] })
                        ?? throw new InvalidOperationException("SOLIDWORKS could not copy a face.");
                    // Half thickness per face: the highest relief among that face's tiles plus 20
                    // % and 0.2 mm, converted to metres. For a 2 mm peak: (2·1.2 + 0.2) / 1000 =
                    // 0.0026 m.
                    double half = (Enumerable.Range(0, parts.Count).Where(k => parts[k].Face == parts[i].Face).Max(k => grids[k].MaxHeightMm) * 1.2 + 0.2) / 1000;
                    slab = modeler.ThickenSheet(copied, half, 2)
                        ?? throw new InvalidOperationException("SOLIDWORKS could not thicken a face to trim its displaced surface.");
                    thick[parts[i].Face] = slab;
                    keep.Add(copied); keep.Add(slab);
                }
                // The cached slab is never used in an operation itself, so later tiles of the same
                // face can copy it again.
                slab = slab.Copy2(false) as Body2 // each patch is trimmed against its own copy of the slab
                    ?? throw new InvalidOperationException("SOLIDWORKS could not copy the trim slab.");
                keep.Add(slab);
                var outs = sheet.Operations2((int)swBodyOperationType_e.SWBODYINTERSECT, slab, out int err) as object[];
                if (outs == null || outs.Length == 0) throw new InvalidOperationException($"Trimming a displaced surface failed ({(swBodyOperationError_e)err}).");
                // Pieces carry label i+1 so each one can be traced back to its tile.
                foreach (object o in outs) GeoBuilder.Label((Body2)o, 1 + i);
                pieces.AddRange(outs.Cast<Body2>());
            }
            result.Pieces = pieces.Count;

            // Sewing into the target solid first; when that fails, the pieces are sewn as sheets.
            if (toSolid)
            {
                // Hands the trimmed pieces to the caller before sewing, so a later FromPieces call
                // can sew them again.
                made?.Invoke(pieces);
                var solid = SewIntoSolid(modeler, replaced, faces, pieces, result, keep, report);
                if (solid != null) { GC.KeepAlive(keep); return solid; }
                // After a failed solid sewing, the fallback sews only the pieces and not the
                // body's other faces.
                replaced = null;
            }

            // The faces of the replaced body that were not selected are sewn along with the pieces.
            if (replaced != null)
            {
                Face2[] kept = ((object[])replaced.GetFaces()).Cast<Face2>().Where(f => !faces.Any(x => x.IsSame(f))).ToArray();
                if (kept.Length > 0) pieces.Add(modeler.CreateSheetFromFaces(kept) ?? throw new InvalidOperationException("SOLIDWORKS could not copy the faces that stay."));
            }
            var sewn = SewSheets(modeler, pieces, result, report);
            GC.KeepAlive(keep);
            return sewn;
        }

        // Sews the trimmed pieces together with the solid's other faces into one body:
        // first with the prepared pieces of the other faces, then with a sheet per face,
        // each at two tolerances.
        static List<Body2> SewIntoSolid(Modeler modeler, Body2 replaced, IList<Face2> faces,
            List<Body2> pieces, DisplaceResult result, List<object> keep, Action<string, int, int> report)
        {
            report?.Invoke("Sewing into the solid", 0, 0);
            Body2[] rest = SolidSewing.OtherFacesAsPieces(modeler, replaced, faces);
            if (rest != null) keep.AddRange(rest);
            // The body's faces that were not selected; in the per-face mode each becomes its own
            // sheet.
            Face2[] these = ((object[])replaced.GetFaces()).Cast<Face2>().Where(f => !faces.Any(x => x.IsSame(f))).ToArray();
            string note = null;
            int faults = 0;
            int? original = null;
            var best = new System.Collections.Generic.List<(double tol, bool sheets)>();
            // Attempts run in order: prepared pieces at 1e-5 and then 1e-4, when they exist, and
            // after that per-face sheets at the same two tolerances. The first result that
            // NoNewFaults accepts wins.
            if (rest != null) best.AddRange(new[] { (1e-5, true), (1e-4, true) });
            best.AddRange(new[] { (1e-5, false), (1e-4, false) });
            List<Body2> srcSheets = null;
            foreach (var (tol, sheets) in best)
            {
                if (!sheets && srcSheets == null)
                {
                    // Per-face sheets are made once, on the first attempt that needs them, and
                    // reused by the later one.
                    srcSheets = these.Select(f => modeler.CreateSheetFromFaces(new Face2[] { f })).ToList();
                    keep.AddRange(srcSheets);
                    if (srcSheets.Any(x => x == null)) { note = "SOLIDWORKS could not copy the solid's other faces"; break; }
                }
                int status = 0;
                // The prepared-pieces mode sews fresh copies, which leaves pieces and rest intact
                // for the attempts that follow.
                IEnumerable<Body2> src = sheets
                    ? pieces.Select(GeoBuilder.CopyLabelled).Concat(rest.Select(b => (Body2)b.Copy2(false)))
                    : pieces.Concat(srcSheets);
                var outs = modeler.CreateBodiesFromSheets2(src.ToArray(), 0, tol, ref status) as object[];
                var formed = outs?.Cast<Body2>().ToList();
                // original is carried across attempts by reference and is handed to OriginalNote
                // at the end.
                if (SolidSewing.NoNewFaults(formed, replaced, ref original, out faults))
                {
                    result.SolidClosed = true; result.Bodies = 1;
                    return formed;
                }
                // Only the last failed attempt's reason survives into the note.
                note = formed == null || formed.Count == 0 ? $"the faces did not sew into a solid (error {status})" : $"sewing gave {formed.Count} bod{(formed.Count == 1 ? "y" : "ies")}{(formed.Count == 1 && faults > 0 ? $" with {faults} fault(s)" : "")}";
            }
            note += SolidSewing.OriginalNote(replaced, original);
            result.SolidNote = "not closed into the solid (" + note + "). Raise 'Edge fade' or the resolution, or check the edges with sharp angles.";
            return null;
        }

        static List<Body2> SewSheets(Modeler modeler, List<Body2> pieces, DisplaceResult result, Action<string, int, int> report)
        {
            report?.Invoke("Sewing", 0, 0);
            int status = 0;
            // Sews at 1e-5; the second argument is 1 here, against 0 in the solid sewing.
            var sewn = modeler.CreateBodiesFromSheets2(pieces.ToArray(), 1, 1e-5, ref status) as object[];
            var bodies = sewn?.Cast<Body2>().ToList();
            // If nothing sews, the unsewn pieces are returned and counted as the bodies.
            if (bodies == null || bodies.Count == 0) bodies = pieces; // the pieces stay as they are if they will not sew
            result.Bodies = bodies.Count;
            return bodies;
        }

        // Sews already trimmed pieces into the solid, or else into sheets
        public static List<Body2> FromPieces(SldWorks app, Body2 solid, IList<Face2> faces, List<Body2> pieces, DisplaceResult result, Action<string, int, int> report = null)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Modeler modeler = (Modeler)app.GetModeler();
            var keep = new List<object>();
            // Clears solid fields that a reused result may still hold from an earlier run, so a
            // failed sewing is not reported as closed.
            result.SolidClosed = false; result.SolidNote = null;
            // Sheet sewing runs only when SewIntoSolid returns null.
            var bodies = SewIntoSolid(modeler, solid, faces, pieces, result, keep, report) ?? SewSheets(modeler, pieces, result, report);
            result.Seconds = sw.Elapsed.TotalSeconds;
            GC.KeepAlive(keep);
            return bodies;
        }

        // Cubic, with the fit's default knot vectors
        internal static Surface Create(Modeler modeler, double[,,] cp)
            => Create(modeler, cp, BsplineFit.Knots(cp.GetLength(0), 3), BsplineFit.Knots(cp.GetLength(1), 3));

        // With the tile's own knot vectors
        internal static Surface Create(Modeler modeler, double[,,] cp, double[] knotsU, double[] knotsV)
        {
            // cp is indexed [u, v, xyz], so its first dimension is the U control-point count.
            int nu = cp.GetLength(0), nv = cp.GetLength(1);
            int[] par = { 4, 4, nv, nu, 0, 0, 3, 0 };
            double[] packed = new double[4];
            // Each pair of integers in par is packed into one double, the first integer's bytes
            // before the second's, giving four doubles for the eight values.
            for (int i = 0; i < 4; i++) packed[i] = BitConverter.ToDouble(BitConverter.GetBytes(par[2 * i]).Concat(BitConverter.GetBytes(par[2 * i + 1])).ToArray(), 0);
            double[] coords = new double[nu * nv * 3];
            int k = 0;
            // Control points are written with U running fastest inside each V row.
            for (int j = 0; j < nv; j++) for (int i = 0; i < nu; i++) for (int c = 0; c < 3; c++) coords[k++] = cp[i, j, c];
            return modeler.CreateBsplineSurface(packed, knotsU, knotsV, coords) as Surface;
        }

        /// <summary>
        /// Estimates the tile's sample spacing in mm in each direction and returns the larger one.
        /// It scales the final arc-table entry by the tile's share of the parameter range, times
        /// 1000, over the number of grid intervals. A final entry of 0.05 with U1 − U0 = 0.5 and NU
        /// = 26 gives 0.05·0.5·1000/25 = 1.
        /// </summary>
        static double Spacing(NurbsSurface ns, Part p)
        {
            ns.ArcTable(true, 64, out _, out double[] du);
            ns.ArcTable(false, 64, out _, out double[] dv);
            return Math.Max(du[du.Length - 1] * (p.U1 - p.U0) * 1000 / (p.NU - 1),
                            dv[dv.Length - 1] * (p.V1 - p.V0) * 1000 / (p.NV - 1));
        }

        static double Sq(double x) => x * x;

        /// <summary>
        /// Tessellation data arrives as double[] or float[], and floats are widened; any other
        /// object gives null, which callers check.
        /// </summary>
        static double[] Doubles(object o) => o is double[] d ? d : (o as float[])?.Select(x => (double)x).ToArray();
    }
}
