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
        // Joins the facets tile by tile. A tile whose body has faults is built facet by facet as before. The
        // facets no tile took rejoin by cell, and what still does not join goes in as single facets.
        private static void Restored(GeoStreams streams, IList<double[,,]> nets, IList<int> tileOf, IList<int> cellOf, IList<int> labels,
            GeoResult result, CancellationToken ct, Action<Body2, List<int>> big, Action<Body2, List<int>> small, Action<int> asBefore)
        {
            // First pass by tile; the facets no tile took come back as indices into nets.
            var joined = streams.Joined(nets, tileOf, labels, false);
            var pending = joined.Item1; var rest = joined.Item2;
            foreach (var g in pending)
            {
                var body = g.Item1; var members = g.Item2;
                ct.ThrowIfCancellationRequested();
                if (FaultyOnes(new[] { body }, result).Count > 0)
                {
                    Log.Info("Geo", $"facets restored: a tile of {members.Count} has faults ({Generator.FaultsAt(body)}): built one by one");
                    foreach (var i in members) asBefore(i);
                    streams.Faulty += members.Count;
                    continue;
                }
                big(body, members);
            }
            // Second pass by cell over only the remaining facets; its member and lost indices are
            // positions in rest, so they are mapped back through rest.
            var pend2 = streams.Joined(rest.Select(i => nets[i]).ToList(), rest.Select(i => cellOf[i]).ToList(), rest.Select(i => labels[i]).ToList(), true);
            var pend3 = pend2.Item1; var lost = pend2.Item2;
            foreach (var g in pend3) { var body = g.Item1; var members = g.Item2; small(body, members.Select(i => rest[i]).ToList()); }
            for (var k = 0; k < lost.Count; k++)
            {
                // Cancellation is checked every 256 facets to keep its cost low over many single
                // facets.
                if (k % 256 == 0) ct.ThrowIfCancellationRequested();
                var idx = rest[lost[k]];
                var b = streams.Facet(nets[idx], labels[idx]);
                // A facet that cannot be made into a body on its own falls back to the one-by-one
                // build.
                if (b == null) { asBefore(idx); continue; }
                streams.Singles++;
                small(b, new List<int> { idx });
            }
        }

        /// <summary>
        /// Sews the sheets in blocks, joins the blocks, adds the strip pieces and, into the part, closes the result
        /// into the solid. Fills in the result's counts, notes and times.
        /// </summary>
        private static List<Body2> SewAndClose(Modeler modeler, IList<Face2> faces, GeoSettings s, GeoResult result, GeoLayout layout,
            List<Body2> ordered, Action<string, int, int> report, CancellationToken ct, Action<List<Body2>> relief, List<object> keep, Stopwatch timer,
            List<Body2> direct = null, int directFacets = 0, bool restoredSmall = false, List<Body2> strip = null)
        {
            direct = direct ?? new List<Body2>();
            Stop(Build.Sew);
            report?.Invoke("Sewing", 0, 0);
            var sw = Stopwatch.StartNew();
            // custom cells sew at 10 µm, the rest at 1 µm
            double tol = layout.CustomCells.Count > 0 ? 1e-5 : 1e-6;
            if (CrashTrail.On) TrailSheets(ordered);
            // The sheets are sewn in blocks of <see cref="SewBlock"/>; the checked sewing is used past one block,
            // into the part, with direct bodies or with restored small ones.
            bool clean = ordered.Count + directFacets > SewBlock || s.IntoPart || direct.Count > 0 || restoredSmall;
            bool grading = s.IntoPart;
            var faulty = new HashSet<Body2>();
            var leftOut = new HashSet<Body2>();
            var blocks = new List<Body2>();
            int done = 0, b = 0;
            while (done < ordered.Count)
            {
                ct.ThrowIfCancellationRequested();
                report?.Invoke("Sewing", done, ordered.Count);
                var chunk = new List<Body2>();
                // A block ends after SewBlock sheets or SewBlock facets, whichever comes first;
                // the loop always takes at least one sheet, so it always advances.
                for (int w = 0; done < ordered.Count && w < SewBlock && chunk.Count < SewBlock; done++)
                {
                    chunk.Add(ordered[done]);
                    // direct whole bodies count by the facets they stand for: one body cannot tell that by itself
                    w += direct.Count > 0 || restoredSmall ? ordered[done].GetFaceCount() : 1;
                }
                if (CrashTrail.On) CrashTrail.Mark($"sew block {b} ({chunk.Count} sheets, tolerance {tol * 1000} mm)");
                blocks.AddRange(clean ? SewClean(modeler, chunk, tol, result, faulty, leftOut) : Sew(modeler, chunk.ToArray(), tol));
                b++;
            }
            blocks.AddRange(direct);
            Stop(Build.Sewn);
            if (CrashTrail.On) CrashTrail.Mark($"sew the {blocks.Count} block bodies; their faults: {TrailFaults(blocks)}");
            if (CrashTrail.On) TrailFaultDetails(blocks, ordered);
            // the blocks without faults
            var built = blocks.Where(x => !faulty.Contains(x)).ToList();
            // straight into the solid's sewing when nothing is faulty and there is no network
            bool intoSolid = s.IntoPart && faulty.Count == 0 && layout.Network == null;
            // the good blocks sewn together once more, the faulty ones added as they are
            var builds = built.Count > 1 && clean && !intoSolid ? SewChecked(modeler, built, tol, grading, result) : null;
            builds = builds ?? built;
            // Faulty blocks are never sewn again, only appended after the good ones.
            var all = builds.Concat(blocks.Where(faulty.Contains)).ToList();
            if (CrashTrail.On) CrashTrail.Mark($"sewn into {all.Count} bodies; their faults: {TrailFaults(all)}");
            Stop(Build.SewOut);
            // with a network: the sheets not left out are sewn again at 0.1 mm, kept when that gives fewer bodies
            if (layout.Network != null && all.Count > 1 && faulty.Count == 0)
            {
                if (CrashTrail.On) CrashTrail.Mark($"re-sew {ordered.Count - leftOut.Count} sheets at 0.1 mm ({all.Count} bodies)");
                // Left-out sheets stay out of this second sewing; a null result counts as faulty
                // and the first result is kept.
                var again = SewChecked(modeler, ordered.Where(x => !leftOut.Contains(x)).Concat(direct).ToList(), 1e-4, grading, result);
                if (CrashTrail.On) CrashTrail.Mark($"re-sewn into {again?.Count.ToString() ?? "faulty bodies (dropped)"}");
                if (again != null && again.Count < all.Count) { all = again; result.SewInfo = "re-sewn at 0.1 mm · "; }
            }
            // the strip pieces: added as they are into the part or with faults, joined at 10 µm or 0.1 mm otherwise
            if (strip != null && strip.Count > 0)
            {
                if (s.IntoPart || faulty.Count > 0) all = all.Concat(strip).ToList();
                else
                {
                    var whole = new List<Body2>(all.Concat(strip));
                    string why = "";
                    List<Body2> mid2 = TryPatch(whole, modeler, 1e-5, ref why);
                    List<Body2> far = TryPatch(whole, modeler, 1e-4, ref why);
                    // The 10 µm join is kept unless the 0.1 mm one failed less: fewer bodies, or
                    // as many with fewer edges. Both use the same list, so neither changes the
                    // bodies given to the other.
                    var kept = mid2 != null && (far == null || far.Count > mid2.Count || (far.Count == mid2.Count && Edges(far) >= Edges(mid2))) ? mid2 : far;
                    if (kept != null && kept == far && mid2 != null) result.SewInfo += "the faces' own surface joined at 0.1 mm · ";
                    all = kept ?? whole;
                    if (kept == null) result.SewInfo += $"⚠ the faces' own surface at the border did not join the cells ({why.Trim()}) · ";
                }
            }
            result.SewInfo += (direct.Count > 0 ? $"{directFacets:N0} facets restored as {direct.Count} joined bod{(direct.Count == 1 ? "y" : "ies")} + " : "")
                + $"{ordered.Count:N0} sheets → {blocks.Count} block bod{(blocks.Count == 1 ? "y" : "ies")} (blocks of {SewBlock})"
                + (intoSolid && built.Count > 1 ? ", joined in the solid's sewing" : $" → {all.Count}");
            if (layout.Quads != null)
            {
                var q = layout.Quads;
                result.SewInfo += $" · {q.Quads.Count} patches ({q.Triangles} triangles, {q.Cuts} cuts, {q.AddedNodes} added corners"
                    + (q.Smoothed > 0 ? $", {q.Smoothed} smoothed" : "") + ")";
                if (q.Failed.Count > 0)
                {
                    result.SewInfo += $" · {q.Failed.Count} piece(s) trimmed instead ({string.Join("; ", q.Failed.Values.Take(3))}): {SketchTrimStats[0]}"
                        + $" at 10 µm, {SketchTrimStats[1]} at 0.1 mm, {SketchTrimStats[2]} on the patch (boundary up to {SketchWorstMicron:0.#} µm off)";
                }
            }
            result.BlockSewSeconds = sw.Elapsed.TotalSeconds;
            var swClose = Stopwatch.StartNew();
            Stop(Build.Joined);
            if (CrashTrail.On) CrashTrail.Mark($"sewn: {all.Count} bodies{(s.IntoPart ? ", into the solid" : "")}");
            SolidFaults?.Add($"sewing: {ordered.Count} sheets (faces {string.Join(", ", ordered.Select(b => b.GetFaceCount()).OrderByDescending(x => x).Take(8))} …) + {direct.Count} joined bodies → "
                + $"{blocks.Count} blocks (faces {string.Join(", ", blocks.Select(b => b.GetFaceCount()).OrderByDescending(x => x).Take(8))}), {faulty.Count} faulty, {leftOut.Count} left out → "
                + $"{all.Count} bodies into the solid (faces {string.Join(", ", all.Select(b => b.GetFaceCount()).OrderByDescending(x => x).Take(8))}), straight in {intoSolid}");

            // Faulty bodies are never closed into the solid.
            if (s.IntoPart && faulty.Count == 0)
            {
                relief?.Invoke(all);
                all = IntoSolid(modeler, faces, all, result, keep);
            }
            else if (s.IntoPart)
            {
                result.SolidNote = "not closed into the solid (the surface has faults: facets crossing each other)";
            }

            result.SolidSeconds = swClose.Elapsed.TotalSeconds;
            result.SewSeconds = sw.Elapsed.TotalSeconds;
            result.Bodies = all.Count;
            result.BodyFaces = all.Sum(b => b.GetFaceCount());
            int Edges(List<Body2> bs) => bs.Sum(b => b.GetEdgeCount());
            result.Seconds = timer.Elapsed.TotalSeconds;
            // Keeps the API objects alive until all sewing and closing are done.
            GC.KeepAlive(keep);
            return all;
        }

        /// <summary>The cell lattice behind the model build: a kept copy when nothing changed (the settings and the
        /// model faces), a new one otherwise.</summary>
        internal static LatticeMesh ModelLattice(ModelFaces mf, GeoSettings s, int faceCount, out bool kept, out string notKept)
        {
            kept = false; notKept = null;
            var project = new SurfaceProjector(mf.Projector.Project);
            if (!string.IsNullOrEmpty(s.ModelLattice))
            {
                var key = GeoModelLattice.Key(s, faceCount);
                // A stored lattice is decoded only when its key matches the current settings and
                // face count; otherwise it is ignored and notKept stays null.
                var stored = s.ModelLatticeKey == key ? GeoModelLattice.Decode(s.ModelLattice) : null;
                if (s.ModelLatticeKey == key) { if (stored == null) notKept = "not readable"; else
                {
                    // Even with a matching key the stored lattice is checked against the faces,
                    // since the faces can move without changing the settings.
                    if (!GeoModelLattice.Holds(stored, project, mf.OntoEdge, out var why)) notKept = "the faces changed: " + why;
                    else { stored.OntoEdge = mf.OntoEdge; kept = true; return stored; }
                }}
            }
            if (s.IsGeodesic)
            {
                // Rejected before building: a frequency-f geodesic lattice has 10·f²+2 points,
                // e.g. f = 20 gives 4,002; the check uses doubles so a large frequency cannot
                // overflow int.
                if (s.UsesFrequency && 10d * s.Frequency * s.Frequency + 2 > MaxModelPoints)
                    throw new InvalidOperationException($"Frequency {s.Frequency} gives {10d * s.Frequency * s.Frequency + 2:N0} cells — at most {MaxModelPoints:N0}.");
                var l = GeodesicLattice.Build(mf.Soups, project,
                    new() { CellSizeMm = Math.Max(0.05, s.CellSize), Frequency = s.UsesFrequency ? Math.Max(1, s.Frequency) : 0, Up = s.ModelUp, TurnDeg = s.Rotation });
                if (l.V.Length > MaxModelPoints) throw new InvalidOperationException($"The cell size gives {l.V.Length:N0} cells — increase it (at most {MaxModelPoints:N0}).");
                return l;
            }
            double area = 0;
            // Each soup holds triangles as nine doubles, three corners of x, y, z; a trailing part
            // shorter than nine is skipped.
            foreach (var soup in mf.Soups) for (var k = 0; k + 8 < soup.Length; k += 9)
                area += (Vec3.FromArray(soup, k + 3) - Vec3.FromArray(soup, k)).Cross(Vec3.FromArray(soup, k + 6) - Vec3.FromArray(soup, k)).Length / 2;
            // The estimate divides the faces' area by one hexagonal cell of √3/2·h²; with h = 1 mm
            // (0.001 m) one cell covers about 8.7e-7 m², so 0.01 m² of faces gives about 11,500
            // cells. The size is clamped to 0.05 mm so a zero or negative size cannot divide by
            // zero.
            var h = Math.Max(0.05, s.CellSize) / 1000; var estimate = area / (Math.Sqrt(3) / 2 * h * h);   // hex cell ~ √3/2·h²
            if (estimate > MaxModelPoints)
                throw new InvalidOperationException($"Cell size {s.CellSize:0.##} mm gives about {estimate:N0} cells on these faces — increase it (at most {MaxModelPoints:N0}).");
            return SurfaceLattice.Even(mf.Soups, project, new() { CellSizeMm = Math.Max(0.05, s.CellSize), OntoEdge = mf.OntoEdge });
        }

        /// <summary>The model cells: triangles, hexagons, or flat cells when <see cref="GeoSettings.FlatCells"/> is on
        /// and the flat attempt (FlatCellsOf) succeeds - hexagons otherwise.</summary>
        internal static List<LatticeCell> ModelCells(LatticeMesh lattice, GeoSettings s, SurfaceProjector project, out string note)
        {
            note = null;
            if (s.ModelCell == OnModelCell.Triangles) return SurfaceLattice.Triangles(lattice, project);
            if (!s.FlatCells) return SurfaceLattice.Hexagons(lattice, project);
            var flat = FlatCellsOf(lattice, s.FlatOnConvex ? project : null);
            if (!flat.Ok)
            {
                note = "cells of more than four sides stay fans of triangles: " + flat.Why;
                return SurfaceLattice.Hexagons(lattice, project);
            }
            var cells = PlanarCells.Cells(lattice, project, flat, out var flattened, out var fans);
            var sphere = PlanarCells.IsSphere(lattice, out _, out var radius);
            note = $"{flattened:N0} flat cells (their corners moved up to {flat.MaxMove * 1000:0.##} mm, {(sphere ? "on the sphere" : "on the faces")})"
                + (fans > 0 ? $", {fans} with a very short side kept as fans" : "");
            return cells;
        }

        /// <summary>The flat cells of a lattice (<see cref="PlanarCells.For"/>), cached by a hash of its points and
        /// triangles; the last four are kept.</summary>
        private static PlanarCells.Result FlatCellsOf(LatticeMesh lattice, SurfaceProjector project)
        {
            // FNV-1a 64-bit over the exact bits of every point and triangle index, so any change
            // in the lattice, however small, misses the cache.
            ulong h = 1469598103934665603uL;
            void fold(long v) { unchecked { h ^= (ulong)v; h *= 1099511628211uL; } }
            // Whether the faces' projector is used is part of the key, since the flat result
            // differs with and without it.
            fold(project != null ? 1 : 0);
            foreach (var v in lattice.V) { fold(BitConverter.DoubleToInt64Bits(v.X)); fold(BitConverter.DoubleToInt64Bits(v.Y)); fold(BitConverter.DoubleToInt64Bits(v.Z)); }
            foreach (var i in lattice.T) fold(i);
            lock (FlatCells)
            {
                // The point and triangle counts are compared as well as the hash, so a hash
                // collision between lattices of different size cannot return the wrong result.
                var at = FlatCells.FindIndex(x => x.Item1 == h && x.Item2 == lattice.V.Length && x.Item3 == lattice.TriangleCount);
                if (at >= 0) return FlatCells[at].Item4;
            }
            // Computed outside the lock, so two threads may both compute the same lattice and add
            // it twice; the cache stays correct, only larger for a moment.
            var result = PlanarCells.For(lattice, project);
            // The cells are dropped before caching so the kept entries stay small; callers rebuild
            // the cells from the lattice.
            result.Cells = null;
            // Oldest first out: at most four results are kept.
            lock (FlatCells) { FlatCells.Add((h, lattice.V.Length, lattice.TriangleCount, result)); if (FlatCells.Count > 4) FlatCells.RemoveAt(0); }
            return result;
        }

        /// <summary>Whether the point grid q[nx+1, nz+1, 3] is a bilinear patch of its own four corners.</summary>
        private static bool Straight(double[,,] q)
        {
            int nx = q.GetLength(0) - 1, nz = q.GetLength(1) - 1;
            for (var i = 0; i <= nx; i++) for (var j = 0; j <= nz; j++)
            {
                double u = i / (double)nx, v = j / (double)nz;
                for (var k = 0; k < 3; k++)
                {
                    // The bilinear blend of the four corners at (u, v); every grid point of every
                    // coordinate must lie within 1e-8 of it. A grid of one row or column gives nx
                    // or nz of zero and u or v of NaN, so it never counts as straight.
                    double b = q[0, 0, k] * (1 - u) * (1 - v) + q[nx, 0, k] * u * (1 - v) + q[nx, nz, k] * u * v + q[0, nz, k] * (1 - u) * v;
                    if (Math.Abs(q[i, j, k] - b) > 1e-8) return false;
                }
            }
            return true;
        }

        /// <summary>The corner loop and normal of a panel net through <see cref="PlaneLoop"/> — null when the corners
        /// are not coplanar.</summary>
        internal static Vec3[] CornerLoop(double[,,] q, out Vec3 normal)
        {
            int nx = q.GetLength(0) - 1, nz = q.GetLength(1) - 1;
            Vec3 p(int i, int j) => new(q[i, j, 0], q[i, j, 1], q[i, j, 2]);
            return PlaneLoop(new() { Q = new[] { p(0, 0), p(nx, 0), p(nx, nz), p(0, nz) } }, out normal);
        }

        /// <summary>The loop and the plane normal of a facet — its own polygon when it has one, its corners otherwise,
        /// repeated points dropped; null when the loop is degenerate or not planar (1e-8 m).</summary>
        internal static Vec3[] PlaneLoop(GeoFacet f, out Vec3 normal)
        {
            normal = default;
            var pts = f.Poly ?? f.Q; if (pts == null) return null;
            var p = new List<Vec3>(pts.Length);
            // Points closer than 1 nm to the previous one are dropped, and below the closing
            // point, so a repeated first corner does not make a zero side.
            foreach (var v in pts) if (p.Count == 0 || (v - p[p.Count - 1]).Length > 1e-9) p.Add(v);
            if (p.Count > 1 && (p[0] - p[p.Count - 1]).Length <= 1e-9) p.RemoveAt(p.Count - 1);
            if (p.Count < 3) return null;
            var c = new Vec3(0, 0, 0); foreach (var v in p) c += v; c *= 1.0 / p.Count;
            var n = new Vec3(0, 0, 0);
            // Summing the cross products about the centroid gives a normal whose length is twice
            // the loop's area; below 1e-14 the loop is taken as degenerate.
            for (var k = 0; k < p.Count; k++) n += (p[k] - c).Cross(p[(k + 1) % p.Count] - c);
            if (n.Length < 1e-14) return null;
            n = n.Normalized();
            // Any point more than 1e-8 m off the plane makes the loop non-planar and returns null.
            foreach (var v in p) if (Math.Abs(n.Dot(v - c)) > 1e-8) return null;
            normal = n; return p.ToArray();
        }

        /// <summary>A planar sheet on the loop's plane, its boundary the straight lines between the corners
        /// (CreatePlanarSurface2 + CreateTrimmedSheet5). Null when the sheet cannot be made.</summary>
        internal static Body2 PlaneSheet(Modeler modeler, Vec3[] loop, Vec3 normal, List<object> keep)
        {
            int m = loop.Length;
            var bCurves = new Curve[m];
            for (var k = 0; k < m; k++)
            {
                var v0 = loop[k]; var v1 = loop[(k + 1) % m];
                var line = modeler.CreateLine(v0.ToArray(), (v1 - v0).Normalized().ToArray()) as Curve;
                // Every API object made here goes into keep so it outlives the sheet creation; the
                // caller owns that list.
                keep.Add(line);
                bCurves[k] = line?.CreateTrimmedCurve2(v0.X, v0.Y, v0.Z, v1.X, v1.Y, v1.Z);
                keep.Add(bCurves[k]);
                if (bCurves[k] == null) return null;
            }
            var centroid = new Vec3(0, 0, 0); foreach (var v in loop) centroid += v; centroid *= 1.0 / m;
            // The x direction is the first corner projected into the plane, so it stays
            // perpendicular to the normal even if the normal is a little off.
            var xDir = (loop[0] - centroid); xDir = (xDir - normal * normal.Dot(xDir)).Normalized();
            // A fresh surface is made for each tolerance, so a failed 1 µm attempt leaves nothing
            // behind for the 10 µm one.
            foreach (var thick in new[] { 1e-6, 1e-5 })   // 1 µm first, then 10 µm
            {
                var surf = modeler.CreatePlanarSurface2(centroid.ToArray(), normal.ToArray(), xDir.ToArray()) as Surface;
                keep.Add(surf);
                if (surf?.CreateTrimmedSheet5(bCurves, false, thick) is Body2 b) return b;
            }
            return null;
        }

        internal static GeoResult AnalyseOnModel(IList<Face2> faces, GeoSettings s)
        {
            var sw = Stopwatch.StartNew();
            var mf = ModelFaces.Read(faces);
            var lattice = ModelLattice(mf, s, faces.Count, out var latticeKept, out var latticeNotKept);
            var cells = ModelCells(lattice, s, new SurfaceProjector(mf.Projector.Project), out var cellNote);
            var result = new GeoResult
            {
                Mode = MappingMode.OnModel, Faces = faces.Count, Cells = cells.Count, ModelLattice = lattice,
                ModelLatticeKey = GeoModelLattice.Key(s, faces.Count), ModelLatticeKept = latticeKept, ModelCells = cells, ModelFaces = mf,
            };
            // edge overlay for the preview: runs of cell edges, lifted a tiny bit off the faces so they read crisply
            var o = Math.Max(0.02, 0.01 * lattice.CellSizeMm) / 1000d;
            result.ModelLines = new();
            foreach (var p in SurfaceLattice.Runs(cells))
            {
                var seg = new List<Vec3>();
                for (var i = 0; i + 1 < p.Length; i++) for (var j = i != 0 ? 1 : 0; j <= 4; j++)
                {
                    var pt = p[i] + (p[i + 1] - p[i]) * (j / 4.0);
                    seg.Add(mf.Projector.Project(pt, out var q, out var n) ? q + n * o : pt);
                }
                if (seg.Count >= 2) result.ModelLines.Add(seg.ToArray());
            }
            result.Info = OnModelInfo(lattice, cells, latticeKept) + (cellNote != null ? " · " + cellNote : "") + (latticeNotKept != null ? " · the kept lattice not used (" + latticeNotKept + "): built anew" : "") + $" ({sw.Elapsed.TotalSeconds:0.0} s)";
            return result;
        }
    }
}
