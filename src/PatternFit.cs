using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// "Fit to outline" for a plain pattern. An unrotated-or-right-angled rectangle with a Cartesian or
    /// hexagonal layout is framed directly: one margin and half a shape inside the face, centred on it,
    /// with the pitch snapped to whole steps when filling. Anything else goes through a search over
    /// angle, pitch and framing that scores kept shapes, coverage and spread.
    /// </summary>
    public static class PatternFit
    {
        const double MaxChange = 0.15;   // per-axis step for the searched pitch
        public static int FitThreads;    // from SWPM_FIT_THREADS; 0 = use all cores
        static readonly object scoreGate = new object();
        static int scoreDepth;
        static bool scoreWas;

        static PatternFit()
        {
            FitThreads = int.TryParse(Environment.GetEnvironmentVariable("SWPM_FIT_THREADS"), out int n) && n > 0 ? n : 0;
        }

        public static PatternSettings Fit(PatternSettings current, FaceOutline outline, bool fill, bool rotate,
            Func<PatternSettings, List<ComposedShape>> compose, out string note)
        {
            if (outline == null || outline.IsEmpty) { note = "no faces to fit to"; return current.Clone(); }
            // Every candidate is composed with PatternComposer.ScoreOnly set, restored afterwards.
            var plain = compose;
            // The flag is saved when the first of any overlapping calls starts and restored in finally
            // when the last one ends, so an exception in compose still leaves it as it was. It is a
            // single static value shared by every thread the search runs on.
            compose = ps => {
                lock (scoreGate) { if (scoreDepth++ == 0) { scoreWas = PatternComposer.ScoreOnly; PatternComposer.ScoreOnly = true; } }
                try { return plain(ps); }
                finally { lock (scoreGate) { if (--scoreDepth == 0) PatternComposer.ScoreOnly = scoreWas; } } };
            double mod = ((current.Rotation % 360) + 360) % 360;
            bool clean = Math.Abs(Math.IEEERemainder(mod, 90)) < 1e-6;
            if (OutlineMask.IsRectangle(outline) && outline.Period <= 0
                && (current.Layout == PatternLayout.SquareGrid || current.Layout == PatternLayout.HexGrid) && (clean || rotate))
            {
                double baseAngle = clean ? mod : 0;
                var angles = new List<double> { baseAngle };
                if (rotate) angles.Add((baseAngle + 90) % 360); // the other clean turn, pick by score
                PatternSettings best = null; double bestCost = double.MaxValue; int bestKept = -1;
                foreach (double a in angles)
                {
                    var candidate = FitRectangle(current, outline, a, fill, compose);
                    if (candidate == null) continue;
                    // closest to the drawn pitch first; the kept count breaks ties
                    double cost = Math.Abs(candidate.Pitch / current.Pitch - 1);
                    int kept = Kept(compose(candidate));
                    // Pitch closeness decides first. The kept count only breaks an exact tie,
                    // within 1e-9.
                    if (cost < bestCost - 1e-9 || (Math.Abs(cost - bestCost) < 1e-9 && kept > bestKept)) { bestCost = cost; bestKept = kept; best = candidate; }
                }
                // FitRectangle returns null when the shapes do not fit at that angle. If every
                // angle fails, best is still null here.
                best = best ?? current.Clone();          // every angle rejected its own placement: keep the current settings
                note = Describe(current, best, compose, fill ? "fill to margin, exact" : "centred, exact");
                return best;
            }
            var result = Search(current, outline, fill, rotate, compose);
            note = Describe(current, result, compose, fill ? "fill to margin, best found" : "centred, best found");
            return result;
        }
        /// <summary>Shapes with a piece to show.</summary>
        static int Kept(List<ComposedShape> shapes) => shapes.Count(c => c.Fate == ShapeFate.Kept);

        /// <summary>Half-width and half-height of the first placed shape's pieces around its centre.</summary>
        static (double hw, double hh) HalfExtent(PatternSettings s)
        {
            // The shape is measured from a composition with offset 0,0. It does not use the fit's
            // compose, so ScoreOnly is not set for it.
            var first = PatternComposer.Compose(s, Pattern2D.Generate(s, 0, 0), null).FirstOrDefault();
            var pts = first?.Pieces.SelectMany(pc => pc.Points).ToList();
            if (pts == null || pts.Count == 0) return (0, 0);
            return (pts.Max(p => Math.Abs(p.X - first.Center.X)), pts.Max(p => Math.Abs(p.Y - first.Center.Y)));
        }

        static PatternSettings FitRectangle(PatternSettings current, FaceOutline o, double angle, bool fill,
            Func<PatternSettings, List<ComposedShape>> compose)
        {
            var result = current.Clone();
            result.Rotation = angle;
            // shape centres may lie one margin plus half a shape inside the face
            var (basisHalfWidth, basisHalfHeight) = HalfExtent(result);
            // Negative margins are treated as 0. The extra 1e-6 keeps shapes that sit exactly on
            // the border on the inside.
            double basisDimension = Math.Max(0, result.Margin) + 1e-6;
            double left = o.Min.X + basisDimension + basisHalfWidth, right = o.Max.X - basisDimension - basisHalfWidth;
            double bottom = o.Min.Y + basisDimension + basisHalfHeight, top = o.Max.Y - basisDimension - basisHalfHeight;
            // The pieces are wider or taller than the face at this margin, so this placement keeps
            // nothing.
            if (right < left || top < bottom) return null;              // the pieces are wider/taller than the face at this margin: this placement keeps nothing
            bool vertical = Math.Abs(Math.IEEERemainder(angle, 180)) > 45;
            double a = vertical ? top - bottom : right - left;          // extent along the pattern's x
            double b = vertical ? right - left : top - bottom;
            double scale = result.Scale > 0 ? result.Scale : 1;
            double p0 = current.Pitch * scale;
            bool hex = result.Layout == PatternLayout.HexGrid;
            double px = p0;
            if (fill && a > 1e-9)
            {
                // Example: a free span of 100 with pitch 30 gives 3 steps, so px = 33.33. Checking
                // 2 steps (50) and 4 steps (25), 33.33 stays the closest.
                int n = Math.Max(1, (int)Math.Round(a / p0));
                double def = a / n;
                foreach (int cc in new[] { n - 1, n + 1 }) if (cc >= 1 && Math.Abs(a / cc / p0 - 1) < Math.Abs(def / p0 - 1)) def = a / cc;
                px = def;
            }
            double qy = hex ? px * Math.Sqrt(3) / 2 : px;    // row spacing across the pattern (x for vertical runs)
            // Columns counted as floor(a/px)+1. The 1e-9 keeps an exact fit such as 100/33.333…
            // from dropping a column to rounding.
            int pc = (int)Math.Floor(a / px + 1e-9) + 1, c = (int)Math.Floor(b / qy + 1e-9) + 1;
            double pStart = (vertical ? bottom : left) + (a - (pc - 1) * px) / 2;   // centre the columns in the free span
            double qStart = (vertical ? left : bottom) + (b - (c - 1) * qy) / 2;    // and the rows likewise
            // Pitch is stored unscaled; px already includes Scale.
            result.Pitch = px / scale;
            double pc0 = vertical ? (o.Min.Y + o.Max.Y) / 2 : (o.Min.X + o.Max.X) / 2;
            double qy0 = vertical ? (o.Min.X + o.Max.X) / 2 : (o.Min.Y + o.Max.Y) / 2;
            // Snap the origin node to the lattice node nearest the face's centre: a pitch step along,
            // two row steps across (the rows repeat every second row).
            double pn = Math.Round((pc0 - pStart) / px), on = Math.Round((qy0 - qStart) / (2 * qy));
            double py = pStart + pn * px, oy = qStart + 2 * qy * on;
            if (vertical) { result.OffsetX = oy; result.OffsetY = py; } else { result.OffsetX = py; result.OffsetY = oy; }
            return result;
        }

        /// <summary>
        /// Two passes, higher score wins: angle, pitch (when filling) and a coarse frame shift first, then
        /// a finer frame shift (and pitch, bounded to ±15 % of the drawn one, when filling) around the best.
        /// </summary>
        static PatternSettings Search(PatternSettings current, FaceOutline o, bool fill, bool rotate,
            Func<PatternSettings, List<ComposedShape>> compose)
        {
            var angles = new List<double> { current.Rotation };
            if (rotate && o.Period <= 0)
            {
                double lattice = OutlineMask.DominantAngle(o) ?? 0;
                foreach (double d in new double[] { 0, 90, 30, 60 }) angles.Add(lattice + d);
            }
            angles = angles.Select(ang => Math.Round(((ang % 360) + 360) % 360, 6)).Distinct().ToList();
            var centre = (o.Min + o.Max) * 0.5; double diag = (o.Max - o.Min).Length;
            double area = Math.Max(1e-9, Area(o));
            bool hex = current.Layout == PatternLayout.HexGrid;
            // score = kept shapes less their spread off the face's centre (normalised by the diagonal);
            // when filling, the kept shapes' footprint as a percentage of the face area, less a penalty
            // for leaving the drawn pitch and a smaller one for spread.
            double Score(PatternSettings c)
            {
                var kept = compose(c).Where(x => x.Fate == ShapeFate.Kept).ToList();
                // Candidates that keep nothing score MinValue and lose to any placement that keeps
                // a shape.
                if (kept.Count == 0) return double.MinValue;   // combinations that keep nothing lose outright
                // The spread is the distance from the mean kept centre to the box centre, as a
                // fraction of the box diagonal, so it stays under about 1.
                double spread = (kept.Aggregate(new Vec2(0, 0), (x, b) => x + b.Center) * (1.0 / kept.Count) - centre).Length / Math.Max(1e-9, diag);
                if (!fill) return kept.Count - spread;
                double fp = c.Pitch * c.Scale;
                double footprint = fp * fp * (hex ? Math.Sqrt(3) / 2 : 1);
                // Filling: the percentage of area covered, minus 20 per unit of relative pitch
                // change (3 points at 15 %), minus half the spread.
                return kept.Count * footprint / area * 100 - 20 * Math.Abs(c.Pitch / current.Pitch - 1) - spread * 0.5;
            }
            var best = current.Clone();
            double bestScore = Score(best);
            var cands = new List<PatternSettings>();
            // With zero steps the pitch loops run once at i = 0, so only angle and framing vary.
            int pitchSteps = fill ? 3 : 0;              // a centred fit keeps the drawn pitch
            foreach (double a in angles)
                for (int i = -pitchSteps; i <= pitchSteps; i++)
                    for (int fi = 0; fi < 4; fi++)
                        for (int fj = 0; fj < 4; fj++)
                            cands.Add(Build(current, a, current.Pitch * (1 + MaxChange * i / 3.0), fi / 4.0, fj / 4.0));
            Gate();
            // pass 2: finer framing around the best so far, pitch too when filling
            cands.Clear();
            int finePitchSteps = fill ? 2 : 0;
            for (int mi = -finePitchSteps; mi <= finePitchSteps; mi++)
                for (int fi = -2; fi <= 2; fi++)
                    for (int fj = -2; fj <= 2; fj++)
                        cands.Add(Build(best, best.Rotation, Math.Max(current.Pitch * 0.85, Math.Min(current.Pitch * 1.15, best.Pitch * (1 + MaxChange * mi / 12.0))), fi / 16.0, fj / 16.0));
            Gate();
            return best;
            PatternSettings Build(PatternSettings from, double angle, double pitch, double fi, double fj)
            {
                var cand = from.Clone(); cand.Rotation = angle; cand.Pitch = pitch;
                double pitch0 = pitch * cand.Scale;
                // The vertical repeat of the hex layout is two rows, √3 × pitch. One row would
                // land the frame on the offset rows.
                double qy = hex ? 2 * pitch0 * Math.Sqrt(3) / 2 : pitch0;   // a hex grid repeats every second row
                var basis = new Vec2(pitch0 * fi, qy * fj).Rotated(angle * Math.PI / 180);
                cand.OffsetX = from.OffsetX + basis.X; cand.OffsetY = from.OffsetY + basis.Y;
                return cand;
            }
            void Gate()
            {
                double[] scores = new double[cands.Count];
                // -1 lets the Parallel class pick the thread count. This pass honours
                // SWPM_FIT_THREADS.
                Parallel.For(0, cands.Count, new ParallelOptions { MaxDegreeOfParallelism = FitThreads > 0 ? FitThreads : -1 }, i =>
                    scores[i] = Score(cands[i]));
                // The comparison is strict against the running best. Equal scores keep the earlier
                // candidate, so the current settings survive ties.
                for (int i = 0; i < cands.Count; i++) if (scores[i] > bestScore + 1e-9) { bestScore = scores[i]; best = cands[i]; }
            }
        }

        static double Area(FaceOutline o)
        {
            double sum = 0;
            foreach (var l in o.Loops)
            {
                double a = 0;
                // Signed shoelace areas are summed per loop. Holes wound opposite to the outer
                // loop subtract from it.
                for (int i = 0; i < l.Length; i++) a += l[i].X * l[(i + 1) % l.Length].Y - l[(i + 1) % l.Length].X * l[i].Y;
                sum += a / 2;
            }
            return Math.Abs(sum);
        }

        static string Describe(PatternSettings before, PatternSettings after, Func<PatternSettings, List<ComposedShape>> compose, string how)
        {
            int kOld = Kept(compose(before));
            int kNew = Kept(compose(after));
            return $"Fit ({how}): {kNew} shapes (were {kOld}), pitch {after.Pitch:0.###} mm (was {before.Pitch:0.###})"
                + (Math.Abs(after.Rotation - before.Rotation) > 1e-6 ? $", rotation {after.Rotation:0.#}°" : "");
        }
    }
}
