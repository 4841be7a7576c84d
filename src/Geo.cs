/*
 * Checks how much raised relief can be released from a mould along labelled pull directions, and
 * scales or flags it where it cannot. ApplyCells handles one cell at a time. It picks a pull label
 * from the cell's middle point and normal, then writes trial fractions into the tile's PullFactor.
 * Next it calls the deferred samplers, fits NURBS patches, and compares raised-surface normals on
 * a refined grid against the sine of the draft. Smooth samples heights and slopes over facets,
 * crease quads and custom cells into one pull field and installs a cached lookup as
 * layout.SmoothFactor; SmoothChecked re-checks that field with CheckSmooth. Describe turns the
 * counts into one summary line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace AdvancedSurfaceTools {
    /// <summary>
    /// Totals from a pull run, read by Describe; the Smooth fields describe the smooth pass and the
    /// rest come from ApplyCells.
    /// </summary>
    public sealed class GeoPullResult {
        public int Cells;
        public int Lowered;
        public int Flat;
        /// <summary>
        /// Cells that stay short of the draft under BuildAnyway; each one also adds a point to
        /// MarksAt.
        /// </summary>
        public int Short;
        public string Note;
        public bool HasSmooth;
        public int SmoothShort;
        /// <summary>
        /// Stays 90 when no kept cell yields a measured angle.
        /// </summary>
        public double LeastDeg = 90;
        /// <summary>
        /// Height-weighted share of the height kept; 1 when there was no height to weigh.
        /// </summary>
        public double Kept = 1;
        public List<Vec3> MarksAt = new List<Vec3>();
        /// <summary>
        /// Counts cells per pull label; Describe pairs the labels 2k and 2k+1 as the two senses of
        /// pull k.
        /// </summary>
        public Dictionary<int, int> CellsPerLabel = new Dictionary<int, int>();
        public double SmoothKept = 1;
        public double SmoothLeastDeg = 90;
        public string SmoothWhat = "layers / strips / creases";
    }

    // Pull check for the relief: each cell keeps as much of its height as
    // still releases along its pull direction.
    public static class GeoPull {
        public sealed class PullCell {                                          // One cell with its sampled facets.
            public GeoTile Tile;                                            // Source cell: Height is read and PullFactor is written.
            /// <summary>
            /// ApplyCells pairs Lifted[k] with Flat[k] by index, so both lists must hold the same
            /// facets in the same order.
            /// </summary>
            public List<Func<double[,,]>> Lifted = new List<Func<double[,,]>>();    // One deferred sample per facet.
            public List<Func<double[,,]>> Flat = new List<Func<double[,,]>>();      // Matching flat base.
            public (Vec3 P, Vec3 N)? Middle;                                // Point and normal at the cell's middle, null where there is none.
        }

        // Groups the facets into cells and hands them to <see cref="ApplyCells"/>.
        public static GeoPullResult Apply(IList<GeoFacet> facets, ReliefPull rule,
            Func<GeoFacet, double[,,]> sample, Func<GeoFacet, double[,,]> flat,
            Func<GeoTile, (Vec3 P, Vec3 N)?> middle, bool liftAlongPull) =>
            ApplyCells(facets.Where(f => f.Tile != null && f.Tile.Height != 0 && f.InsideLock == false && !f.Tile.Strip)
                .GroupBy(f => f.Tile)
                .Select(g => new PullCell {
                    Tile = g.Key, Middle = middle(g.Key),
                    Lifted = g.Select(f => (Func<double[,,]>)(() => sample(f))).ToList(),
                    Flat = g.Select(f => (Func<double[,,]>)(() => flat(f))).ToList()
                }), rule, liftAlongPull);

        // Each cell keeps the largest fraction of its height for which no
        // facet steepens past the draft along its pull. Cells that can't
        // follow are lowered, faded out, or flagged and built anyway. When
        // <paramref name="liftAlongPull"/> is set the cell's Lift is set to
        // its pull direction. Writes PullFactor and Lift.
        public static GeoPullResult ApplyCells(IEnumerable<PullCell> cells, ReliefPull rule, bool liftAlongPull) {
            GeoPullResult r = new GeoPullResult();
            double sinDraft = Math.Sin(rule.DraftDeg * Math.PI / 180.0);                                                                                                                                                     // Sine of the draft limit.
            // Both sums are weighted by absolute height, so one tall cell counts more toward Kept
            // than many shallow ones.
            double heightSum = 0, keptSum = 0;
            foreach (var cell in cells) {
                (Vec3 P, Vec3 N)? at = cell.Middle;
                GeoTile tile = cell.Tile;
                // Cells skipped here count nowhere: not in Cells, not in Kept.
                if (at == null || tile == null || cell.Lifted.Count == 0) continue;
                r.Cells++;
                int label = rule.Direction(at.Value.P, at.Value.N, out _);                                                                                                                                               // Which way the whole cell pulls.
                if (label < 0) {                                                                                                                                                                                // No pull at its middle.
                    // BuildAnyway leaves the tile's existing PullFactor untouched, and that value
                    // is what enters keptSum below.
                    if (rule.Unfit == UnfitRelief.BuildAnyway) { r.Short++; r.MarksAt.Add(at.Value.P); }
                    else { tile.PullFactor = 0; r.Flat++; }
                    heightSum += Math.Abs(tile.Height);
                    keptSum += Math.Abs(tile.Height * tile.PullFactor);
                    continue;
                }
                // TryGetValue leaves cellsHere at 0 on a miss anyway; the else-branch just makes
                // the first count explicit.
                if (!r.CellsPerLabel.TryGetValue(label, out int cellsHere)) cellsHere = 0;
                r.CellsPerLabel[label] = cellsHere + 1;
                Vec3 d = rule.Pull(label);                                                                                                                                                                       // The labelled pull direction.
                if (liftAlongPull) tile.Lift = d;
                // The flat bases don't depend on the probed fraction, so they are fitted once and
                // reused by every PullCheck call.
                List<Fitted> bases = cell.Flat.Select(fn => Fit(fn())).ToList();                                                                                                                                // Flat bases, fitted once.
                (double worst, double leastAngle) PullCheck(double fraction) {                                                                                                                                          // Undercut of one applied height fraction, and the least pull the cell gives.
                    tile.PullFactor = fraction;
                    double w = double.MaxValue, least = 90;
                    for (int k = 0; k < cell.Lifted.Count; k++) {
                        Fitted patched = Fit(cell.Lifted[k]()), corrected = bases[k];
                        if (patched == null || corrected == null) continue;
                        // Refines the fitted patch 4× between samples; a 5-sample grid gives 17
                        // points per side.
                        int nn = 4 * (patched.Samples - 1) + 1;
                        for (int i = 0; i < nn; i++) {
                            for (int j = 0; j < nn; j++) {
                                // The same normalised index i/(nn−1) is mapped into each patch's
                                // own parameter range, so the raised and flat points correspond by
                                // parameter fraction, not by position.
                                double u = patched.Patch.UMin + (patched.Patch.UMax - patched.Patch.UMin) * i / (nn - 1), v = patched.Patch.VMin + (patched.Patch.VMax - patched.Patch.VMin) * j / (nn - 1);
                                double cu = corrected.Patch.UMin + (corrected.Patch.UMax - corrected.Patch.UMin) * i / (nn - 1), cv = corrected.Patch.VMin + (corrected.Patch.VMax - corrected.Patch.VMin) * j / (nn - 1);
                                if ((patched.Patch.Point(u, v) - corrected.Patch.Point(cu, cv)).Length < 1e-6) continue;                                                                                       // Not raised here.
                                Vec3? nc = NormalOrNull(corrected.Patch, cu, cv), np = NormalOrNull(patched.Patch, u, v);
                                if (nc == null || np == null) continue;
                                // Orientation comes from the flat base: if its normal faces away
                                // from the cell's middle normal, both normals are flipped
                                // together.
                                bool outward = nc.Value.Dot(at.Value.N) < 0;
                                Vec3 baseN = outward ? nc.Value * -1 : nc.Value, pullN = outward ? np.Value * -1 : np.Value;        // Solid side up.
                                double drive = pullN.Dot(d);
                                // drive is the sine of the surface's angle to the pull, so drive −
                                // sinDraft < 0 means an undercut. With a 1° draft (sin ≈ 0.01745),
                                // drive 0.01 gives about −0.0075.
                                w = Math.Min(w, drive - sinDraft);
                                least = Math.Min(least, Math.Asin(Math.Max(-1, Math.Min(1, drive))) * 180 / Math.PI);
                            }
                        }
                    }
                    // No raised point sampled: worst reads 0, which passes the −1e-4 test, and
                    // least stays 90.
                    return (w == double.MaxValue ? 0 : w, least);
                }
                (double worst, double leastAngle) probe = PullCheck(1);
                double a = 1;                                                                                                                                                                                 // Applied fraction of the height.
                // A small tolerance keeps surfaces that sit exactly on the draft from being
                // treated as short.
                if (probe.worst < -1e-4) {
                    if (rule.Unfit == UnfitRelief.BuildAnyway) { r.Short++; r.MarksAt.Add(at.Value.P); }
                    else if (rule.Unfit == UnfitRelief.FadeOut) { a = 0; probe = (0, 90); }
                    else {
                        // Bisection over [0, 1] for ten rounds settles to within 1/1024. lo only
                        // moves up on a pass, so it stays 0 if no tried fraction releases.
                        double lo = 0, hi = 1;
                        for (int iter = 0; iter < 10; iter++) { double mid = (lo + hi) / 2; if (PullCheck(mid).worst >= -1e-4) lo = mid; else hi = mid; }
                        a = lo;                                                                                                                                                                                  // Largest fraction that still releases.
                        // Re-probing at a gives that fraction's least angle, because the last
                        // bisection step may have tested a failing mid.
                        probe = a > 0 ? PullCheck(a) : (0, 90);
                    }
                }
                // Relief thinner than 0.005 after scaling is dropped entirely. Height 0.2 at a =
                // 0.02 gives 0.004, so the cell goes flat.
                if (a > 0 && a * Math.Abs(tile.Height) < 0.005) { a = 0; probe = (0, 90); }
                // Needed after the probes, since PullCheck left the tile at the last fraction it
                // tried.
                tile.PullFactor = a;
                if (a <= 0) r.Flat++;
                else if (a < 1) r.Lowered++;
                if (a > 0) r.LeastDeg = Math.Min(r.LeastDeg, probe.leastAngle);
                heightSum += Math.Abs(tile.Height);
                // With liftAlongPull the credited height is scaled by the cosine between pull and
                // cell normal, clamped at 0. A pull 60° off the normal credits half.
                keptSum += Math.Abs(tile.Height) * a * (liftAlongPull ? Math.Max(0, d.Dot(at.Value.N)) : 1);
            }
            // With no height at all, Kept reports 1 rather than dividing by zero.
            r.Kept = heightSum > 0 ? keptSum / heightSum : 1;
            return r;
        }

        // Samples the height and slope over every facet, crease quad and
        // custom cell, builds one pull field from them and installs it as the
        // layout's SmoothFactor. Returns the field; <paramref name="kept"/>
        // is the share of the height that stays.
        public static PullField Smooth(GeoLayout layout, GeoSettings s, ReliefPull rule, IList<PullTri> tris, Func<int, Vec3, Vec2> mapPoint,
            Func<Vec2, (Vec3 P, Vec3 N)?> frame, FaceOutline outline, Vec2 min, Vec2 max, int n, out double kept) {
            List<(Vec2 Uv, double Slope, double Height)> samples = new List<(Vec2, double, double)>();
            // Each point's slope is the steepest |Δh|/distance to its four grid neighbours in
            // mapped 2D. A neighbour 0.5 away that differs by 0.1 gives 0.2. Neighbours that
            // coincide (≤ 1e-9) are skipped.
            void Visit(Vec2[,] m, double[,] h) {
                int iu = m.GetLength(0), iv = m.GetLength(1);
                for (int i = 0; i < iu; i++)
                    for (int j = 0; j < iv; j++) {
                        double sl = 0;
                        foreach ((int di, int dj) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) }) {
                            int a = i + di, b = j + dj;
                            if (a < 0 || b < 0 || a >= iu || b >= iv) continue;
                            double d = (m[a, b] - m[i, j]).Length;
                            if (d > 1e-9) sl = Math.Max(sl, Math.Abs(h[a, b] - h[i, j]) / d);
                        }
                        samples.Add((m[i, j], sl, h[i, j]));
                    }
            }
            // The previous field is removed and SmoothOnly is raised for all sampling; the finally
            // clears SmoothOnly even when sampling throws.
            layout.SmoothFactor = null;
            layout.SmoothOnly = true;
            try {
                // One shared parameter set gives each facet an n×n grid.
                double[] prm = BsplineFit.Params(n);
                foreach (GeoFacet f in layout.Facets) {
                    Vec2[,] m = new Vec2[n, n];
                    double[,] h = new double[n, n];
                    for (int i = 0; i < n; i++)
                        for (int j = 0; j < n; j++) {
                            Vec2 q = f.At(prm[i], prm[j]);
                            m[i, j] = layout.Warp(q);
                            h[i, j] = layout.HeightAt(f, prm[i], prm[j], q, m[i, j], s);
                        }
                    Visit(m, h);
                }
                if (layout.Quads != null)
                    foreach (CreaseQuad q in layout.Quads.Quads) {
                        Vec2[,] m = q.Grid;
                        double[,] h = new double[m.GetLength(0), m.GetLength(1)];
                        for (int i = 0; i < m.GetLength(0); i++)
                            for (int j = 0; j < m.GetLength(1); j++) h[i, j] = layout.SketchHeightOnBoundary(q.Piece, m[i, j], s);
                        Visit(m, h);
                    }
                foreach (GeoCustomCell cc in layout.CustomCells)                                                                                                                                                       // Custom cells too, their sources' own grids.
                    foreach (TileFace f in cc.Source.Faces) {
                        // Floor faces are sampled only when the settings build a floor.
                        if (f.Floor && !s.BuildsFloor) continue;
                        Vec2[,] m = new Vec2[f.Nu, f.Nv];
                        double[,] h = new double[f.Nu, f.Nv];
                        for (int i = 0; i < f.Nu; i++)
                            for (int j = 0; j < f.Nv; j++) {
                                Vec3 x = f.At(i, j);
                                m[i, j] = cc.Map(x);
                                h[i, j] = layout.Height(cc, x, m[i, j], s, outline);
                            }
                        Visit(m, h);
                    }
            } finally {
                layout.SmoothOnly = false;
            }
            // The spacing is clamped to at least 0.05 so the raster can't become unbounded in
            // size.
            double spacing = Math.Max(0.05, s.SampleSpacing);                                                                                                                                                          // Field grid spacing.
            var (minU, stepU, origin) = PullField.Raster(min, max, spacing);
            // The field's bounds are widened by origin on both sides of the requested box.
            SlopeField field = new SlopeField(samples, min - origin, max + origin, minU, stepU);
            // The fade zone is the largest of EdgeFadeUsed, 1 and two grid steps; spacing 0.8 with
            // a smaller EdgeFadeUsed gives 1.6.
            double zone = Math.Max(s.EdgeFadeUsed, Math.Max(1.0, 2 * spacing));
            PullField smooth = PullField.Build(rule, field, min, max, spacing, outline, zone, s.FadeCurve, tris, mapPoint, across: false, sharpDeg: Generator.SharpEdgeDeg);
            Dictionary<(long, long), double> cache = new Dictionary<(long, long), double>();                                                                                                                                // Keys quantised to 1e-6.
            double Factor(Vec2 p) {
                (long, long) key = ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6));
                if (cache.TryGetValue(key, out double v)) return v;
                (Vec3 P, Vec3 N)? fr = frame(p);
                // Where no frame exists the height is kept in full.
                v = fr == null ? 1 : smooth.Factor(fr.Value.P, fr.Value.N, p, out _, out _);
                cache[key] = v;
                return v;
            }
            layout.SmoothFactor = Factor;
            double heightSum = 0, keptSum = 0;
            // kept is the height-weighted mean of the new factor over all samples. Heights 1 and 3
            // with factors 1 and 0.5 give (1 + 1.5)/4 = 0.625.
            foreach (var samp in samples) {
                double height = Math.Abs(samp.Height);
                heightSum += height;
                keptSum += height * layout.SmoothFactor(samp.Uv);
            }
            kept = heightSum > 0 ? keptSum / heightSum : 1;
            return smooth;
        }

        // The smooth pull with the draft checked afterwards on the grids from
        // <paramref name="grids"/>. Where patches fall short, the field is
        // rebuilt aiming at a steeper draft, at most twice, and checked again
        // against the original rule.
        public static PullField SmoothChecked(GeoLayout layout, GeoSettings s, ReliefPull rule, IList<PullTri> tris,
            Func<int, Vec3, Vec2> mapPoint, Func<Vec2, (Vec3 P, Vec3 N)?> frame, FaceOutline outline,
            Vec2 min, Vec2 max, int n, Func<List<(double[,,] Base, double[,,] Skin, Vec3 At)>> grids,
            out double kept, out (double Least, int Short, List<Vec3> At) checkedAs) {
            // The grids callback runs with SmoothOnly raised, mirroring the sampling in Smooth,
            // and is always reset afterwards.
            List<(double[,,] Base, double[,,] Skin, Vec3 At)> Grids() {
                layout.SmoothOnly = true;
                try { return grids(); }
                finally { layout.SmoothOnly = false; }
            }
            PullField first = Smooth(layout, s, rule, tris, mapPoint, frame, outline, min, max, n, out kept);
            // The check always uses the caller's rule, even after a field is rebuilt for a steeper
            // draft.
            checkedAs = CheckSmooth(Grids(), rule);
            double draft = rule.DraftDeg;
            // Retries happen only under UnfitRelief.LowerToFit and while patches are still short; other
            // modes take the first field as it is.
            for (int attempt = 0; attempt < 2 && checkedAs.Item2 > 0 && rule.Unfit == UnfitRelief.LowerToFit; attempt++) {
                // Each round adds the measured shortfall plus 0.25°, at least 0.25°. Draft 2° with
                // least 0.5° aims at 3.75°; if the next check still reads 1.5°, the aim becomes
                // 4.5°.
                draft += Math.Max(0.25, rule.DraftDeg - checkedAs.Item1 + 0.25);                                                                                                                                 // Measured worst + margin, ratcheting up on each round.
                first = Smooth(layout, s, rule.WithDraft(draft), tris, mapPoint, frame, outline, min, max, n, out kept);
                // Setting this environment variable to "2" prints each retry to the console.
                if (Environment.GetEnvironmentVariable("SWPM_RELIEFPULL") == "2")
                    Console.WriteLine($"    (retry: was {checkedAs.Item1:0.00}°, {checkedAs.Item2} short → aiming at {draft:0.00}°)");
                checkedAs = CheckSmooth(Grids(), rule);
            }
            // Returns the last field built, even if patches are still short; kept and checkedAs
            // describe that same field.
            return first;
        }

        // Draft check of skin grids against their bases: least angle along
        // the pull over all patches, the number of patches short of the
        // draft, and one mark per short patch (at most 200).
        public static (double Least, int Short, List<Vec3> At) CheckSmooth(IEnumerable<(double[,,] Base, double[,,] Skin, Vec3 At)> grids, ReliefPull rule) {
            // Starts at 90 so any measured point lowers it; grids with nothing raised leave 90.
            double worst = 90;
            int shortPatches = 0;
            List<Vec3> marks = new List<Vec3>();
            double sinDraft = Math.Sin(rule.DraftDeg * Math.PI / 180.0);
            foreach (var g in grids) {
                double[,,] bq = g.Base, lq = g.Skin;
                Vec3 at = g.At;
                Fitted baseFit = Fit(bq), patchFit = Fit(lq);
                if (baseFit == null || patchFit == null) continue;
                // The refinement follows the base grid's size, as in ApplyCells.
                int nn = 4 * (baseFit.Samples - 1) + 1;
                bool short1 = false;
                Vec3 mark = default;
                for (int i = 0; i < nn; i++)
                    for (int j = 0; j < nn; j++) {
                        double u = baseFit.Patch.UMin + (baseFit.Patch.UMax - baseFit.Patch.UMin) * i / (nn - 1), v = baseFit.Patch.VMin + (baseFit.Patch.VMax - baseFit.Patch.VMin) * j / (nn - 1);
                        double pu = patchFit.Patch.UMin + (patchFit.Patch.UMax - patchFit.Patch.UMin) * i / (nn - 1), pv = patchFit.Patch.VMin + (patchFit.Patch.VMax - patchFit.Patch.VMin) * j / (nn - 1);
                        Vec3 b = baseFit.Patch.Point(u, v), p = patchFit.Patch.Point(pu, pv);
                        if ((p - b).Length < 1e-6) continue;                                                                                                                                                             // Skin on the base: nothing raised here.
                        Vec3? nb = NormalOrNull(patchFit.Patch, pu, pv), nl = NormalOrNull(baseFit.Patch, u, v);
                        if (nb == null || nl == null) continue;
                        // Here nb is the skin's normal and nl the base's. The skin normal is
                        // oriented against At, picks the pull label and gives the drive.
                        bool outward = nb.Value.Dot(at) < 0;
                        Vec3 nbO = outward ? nb.Value * -1 : nb.Value, nlO = outward ? nl.Value * -1 : nl.Value;
                        // Unlike ApplyCells, which fixes one label per cell, the label is chosen
                        // per point here.
                        int label = rule.Direction(p, nbO, out _);
                        // Points with no pull label are neither measured nor counted as short.
                        if (label < 0) continue;
                        double drive = nbO.Dot(rule.Pull(label));
                        worst = Math.Min(worst, Math.Asin(Math.Max(-1, Math.Min(1, drive))) * 180 / Math.PI);
                        // Only the first short point in a patch is marked, at its base position,
                        // with a 1e-3 tolerance on the sine.
                        if (drive < sinDraft - 1e-3 && !short1) { short1 = true; mark = b; }
                    }
                // Marks stop at 200, but shortPatches keeps counting.
                if (short1) { shortPatches++; if (marks.Count < 200) marks.Add(mark); }
            }
            return (worst, shortPatches, marks);
        }

        /// <summary>
        /// A null grid gives null; the sample count is the grid's larger dimension.
        /// </summary>
        static (NurbsSurface, int)? FitOrNull(double[,,] q) => q == null ? null : (NurbsSurface.FromGrid(BsplineFit.Interpolate(q)), Math.Max(q.GetLength(0), q.GetLength(1)));

        /// <summary>
        /// Returns a unit normal, or null where the surface is degenerate.
        /// </summary>
        static Vec3? NormalOrNull(NurbsSurface s, double u, double v) {
            s.Derivatives(u, v, out Vec3 du, out Vec3 dv);
            double dul = du.Length, dvl = dv.Length, cross = du.Cross(dv).Length, ur = Math.Max(dul, dvl);                                                                                                              // Degenerate only where the face genuinely pinches/folds — not tiny values on small faces (normals scale-invariant).
            // Null when the cross product is NaN, both derivatives are zero, either is under 1e-6
            // of the longer one, or they are nearly parallel. All tests are relative, so small
            // faces pass.
            return double.IsNaN(cross) || ur <= 0 || dul < 1e-6 * ur || dvl < 1e-6 * ur || cross < 1e-6 * dul * dvl ? (Vec3?)null : du.Cross(dv) * (1 / cross);
        }

        /// <summary>
        /// Wraps FitOrNull into a Fitted, keeping null as null.
        /// </summary>
        static Fitted Fit(double[,,] q) {
            (NurbsSurface, int)? fitted = FitOrNull(q);
            return fitted == null ? null : new Fitted { Patch = fitted.Value.Item1, Samples = fitted.Value.Item2 };
        }

        sealed class Fitted {
            public NurbsSurface Patch;
            public int Samples;
        }

        /// <summary>
        /// Builds one line: a short/demouldable verdict, then cell counts and kept share, then the
        /// smooth share, then the pull names used.
        /// </summary>
        public static string Describe(GeoPullResult r, IList<PullDirection> pulls, ReliefPull rule) {
            List<string> ways = r.CellsPerLabel.GroupBy(kv => kv.Key / 2).OrderBy(g => g.Key)                                                                                                                                        // Labels pair up per pull direction: one entry per pair.
                .Select(g => g.Count() == 2 ? pulls[g.Key].Name + " (both ways)" : rule.Name(g.First().Key)).ToList();
            // A zero draft reads as "no undercut".
            string draft = rule.DraftDeg > 0 ? $"{rule.DraftDeg:0.##}° draft" : "no undercut";
            int short1 = r.Short + r.SmoothShort;
            double least = Math.Min(r.LeastDeg, r.SmoothLeastDeg);
            // "on every cell" is used only when there are cells and no smooth pass.
            string bothKinds = r.Cells > 0 && !r.HasSmooth ? "on every cell" : "everywhere";
            // Two short cells, three short patches and a 1° draft give "2 cell(s) and 3 patch(es)
            // short of 1° draft (red marks)". The full-height count is Cells − Lowered − Flat.
            return (short1 > 0
                    ? (r.Short > 0 ? $"{r.Short} cell(s)" : "") + (r.Short > 0 && r.SmoothShort > 0 ? " and " : "") + (r.SmoothShort > 0 ? $"{r.SmoothShort} patch(es)" : "") + $" short of {draft} (red marks)"
                    : $"demouldable: {draft} {bothKinds}" + (least < 90 ? $" (least {least:0.0}°)" : ""))
                + (r.Cells > 0 ? $"; {r.Cells - r.Lowered - r.Flat} of {r.Cells} cells at full height, {r.Lowered} lowered, {r.Flat} flat, {r.Kept * 100:0} % of the height kept" : "")
                + (r.HasSmooth ? $"; {r.SmoothWhat}: {r.SmoothKept * 100:0} % of their height kept" : "") + (ways.Count > 0 ? " · along " + string.Join(", ", ways) : "");
        }
    }
}
