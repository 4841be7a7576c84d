/*
 * The Advanced Surface engine: from the boundary's spans, the options and the constraints to one
 * AfsBuild, the answer every preview and rebuild builds. OptionsOf turns the feature's settings
 * into the solver's options. Solve splits the fill along its creases (each region an answer of its
 * own), or takes the route the options ask for: several faces (the pieces net) for flow or a
 * remembered net size, else one face, with several faces instead where one face misses its
 * targets and one face is not asked for. At the judge's level the usual way is solved beside, so
 * the builder can fall back on it; the notes of the judge's way are marked. Recall reads a
 * feature's remembered net size back. AutoContinuity sets every held edge Tangent (Curvature kept
 * where set), lowers to Contact the edges the fill cannot follow, and keeps the edges as they were
 * set when that comes no nearer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace AdvancedSurfaceTools
{
    internal static class AfsEngine
    {
        /// <summary>How the judge's notes begin, so the builder can take them out when it falls back.</summary>
        private const string JudgeMark = "The judge's way: ";

        /// <summary>Whether a note came from the judge's way.</summary>
        public static bool IsJudgeNote(string note) => note != null && note.StartsWith(JudgeMark, StringComparison.Ordinal);

        /// <summary>The solver's options for the settings: targets in metres, the shape asked for, the legs.</summary>
        public static AfsOptions OptionsOf(AfsSettings s) => new AfsOptions
        {
            OneFace = s.OneFace,
            Judge = s.Judge,
            Fullness = s.FullnessPct / 100.0,
            Legs = s.Legs,
            EvenCurvature = s.ShapeFrom == AfsShapeFrom.Round,
            Flow = s.ShapeFrom == AfsShapeFrom.Flow,
            GapTargetM = s.GapTargetMm / 1000.0,
            AngleTargetDeg = s.AngleTargetDeg,
            CurvatureTargetPct = s.CurvatureTargetPct,
            SampleStepM = 0.0005,
        };

        /// <summary>
        /// Reads a remembered net size, "pieces:N:B" or "pieces:N:B:way"; anything else leaves no
        /// size (0), the plain boost (1) and no way.
        /// </summary>
        public static void Recall(string remembered, out int onlyN, out double boost, out string way)
        {
            onlyN = 0; boost = 1; way = null;
            var f = (remembered ?? "").Split(':');
            if (f.Length >= 3 && f[0] == "pieces" && int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 0
                && double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double b) && b > 0)
            {
                onlyN = n; boost = b;
                if (f.Length >= 4 && f[3] != "") way = f[3];
            }
        }

        /// <summary>
        /// The answer for the spans. Never null: a failure comes back with Error set.
        /// </summary>
        public static AfsBuild Solve(IList<AfsSpan> spans, AfsOptions o, IList<AfsConstraint> constraints, AfsShapeFrom shape,
            Func<int, string> label, int onlyN = 0, double boost = 1, string way = null)
        {
            var clock = Stopwatch.StartNew();
            var build = new AfsBuild { Constraints = (constraints ?? new AfsConstraint[0]).ToList(), RouteAllowsPieces = !o.OneFace };
            try
            {
                // The dips of the boundary become creases where a curve ends at them.
                var looked = AfsLook.AutoCreases(spans, build.Constraints, label ?? (i => spans[i].Name), out var looks);
                foreach (var n in looks) if (!build.Notes.Contains(n)) build.Notes.Add(n);
                build.Constraints = looked.ToList();
                var creases = build.Constraints.Where(c => c.Profile.Splits()).ToList();
                if (creases.Count > 0) Regions(build, spans, o, creases, shape, label);
                else if (o.Flow || onlyN > 0) Pieces(build, spans, o, shape, onlyN, boost, way, o.Flow ? "flow makes several faces" : "the net size this feature was built with");
                else OneFace(build, spans, o, shape);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { build.Error = e.Message; }
            build.Seconds = clock.Elapsed.TotalSeconds;
            return build;
        }

        // Each region between the creases its own answer; the other constraints go to the region that holds them.
        private static void Regions(AfsBuild build, IList<AfsSpan> spans, AfsOptions o, List<AfsConstraint> creases, AfsShapeFrom shape, Func<int, string> label)
        {
            var regions = AfsRegions.Split(spans, creases.Select(c => c.Points).ToList(), out string error);
            if (regions == null) { build.Error = error; return; }
            var others = build.Constraints.Where(c => !c.Profile.Splits()).ToList();
            build.Regions = new List<(AfsRegions.Region Region, AfsBuild Build)>();
            build.RouteWhy = "creases";
            bool passed = true;
            foreach (var region in regions)
            {
                var inside = others.Where(c => AfsRegions.RegionOf(regions, c.Points) == regions.IndexOf(region)).ToList();
                var sub = new AfsBuild { Constraints = inside, RouteAllowsPieces = build.RouteAllowsPieces };
                if (o.Flow) Pieces(sub, region.Spans, o, shape, 0, 1, null, "flow makes several faces");
                else OneFace(sub, region.Spans, o, shape);
                if (sub.Error != null) { build.Error = sub.Error; return; }
                foreach (var n in sub.Notes) if (!build.Notes.Contains(n)) build.Notes.Add(n);
                passed &= sub.Passed;
                build.Regions.Add((region, sub));
            }
            build.Passed = passed;
        }

        // Several faces: the pieces net.
        private static void Pieces(AfsBuild build, IList<AfsSpan> spans, AfsOptions o, AfsShapeFrom shape, int onlyN, double boost, string way, string why)
        {
            var net = Net(spans, o, build.Constraints, shape, onlyN, boost);
            net.Way = way ?? net.Way;
            if (net.Refused != null) { build.Error = "Several faces: " + net.Refused + " — not filled."; return; }
            build.Route = AfsRoute.Pieces;
            build.RouteWhy = why;
            build.Pieces = net; build.Taken = net; build.Passed = net.Passed;
            foreach (var n in net.Notes) if (!build.Notes.Contains(n)) build.Notes.Add(n);
            if (o.Judge >= AfsSettings.JudgeNow)
            {
                var usual = Usual(o);
                build.UsualPieces = Net(spans, usual, build.Constraints, shape, onlyN, boost);
                build.Notes.Add(JudgeMark + $"solved at level {o.Judge}.");
            }
        }

        // One face, and several where it misses its targets and one face is not asked for.
        private static void OneFace(AfsBuild build, IList<AfsSpan> spans, AfsOptions o, AfsShapeFrom shape)
        {
            var timer = Stopwatch.StartNew();
            var one = AfsSolver.Solve(spans, o, build.Constraints.Count > 0 ? build.Constraints : null);
            build.Times["one face"] = timer.Elapsed.TotalSeconds;
            build.Route = AfsRoute.OneFace;
            build.RouteWhy = o.OneFace ? "one face asked" : "one face";
            build.One = one; build.Taken = one; build.Passed = one.Passed;
            if (o.Judge >= AfsSettings.JudgeNow)
            {
                build.Usual = AfsSolver.Solve(spans, Usual(o), build.Constraints.Count > 0 ? build.Constraints : null);
                build.Notes.Add(JudgeMark + $"solved at level {o.Judge}.");
            }
            if (one.Passed || o.OneFace) return;
            // One face missed: several faces are tried, and taken when they pass or come nearer.
            timer.Restart();
            var net = Net(spans, o, build.Constraints, shape, 0, 1);
            build.Times["pieces"] = timer.Elapsed.TotalSeconds;
            if (net.Refused != null || net.FoldedPieces > 0) { build.Trace.Add("several faces: " + (net.Refused ?? "folded")); return; }
            if (net.Passed || Miss(net.Quality, o) < Miss(one.Quality, o))
            {
                build.Route = AfsRoute.Pieces;
                build.RouteWhy = "one face missed its targets: several faces";
                build.Pieces = net; build.Taken = net; build.Passed = net.Passed;
                foreach (var n in net.Notes) if (!build.Notes.Contains(n)) build.Notes.Add(n);
                if (o.Judge >= AfsSettings.JudgeNow) build.UsualPieces = Net(spans, Usual(o), build.Constraints, shape, 0, 1);
            }
            else build.Trace.Add("several faces came no nearer than one face");
        }

        private static AfsNetResult Net(IList<AfsSpan> spans, AfsOptions o, IList<AfsConstraint> constraints, AfsShapeFrom shape, int onlyN, double boost) =>
            AfsNet.Solve(spans, o, constraints.Count > 0 ? constraints : null, shape != AfsShapeFrom.Round, onlyN, boost);

        // The same options below the judge's level.
        private static AfsOptions Usual(AfsOptions o) { var u = o.Copy(); u.Judge = 0; return u; }

        /// <summary>How far the sides are from their targets: the largest ratio of a figure to its target.</summary>
        private static double Miss(IList<AfsSpanQuality> quality, AfsOptions o)
        {
            double worst = 0;
            foreach (var q in quality)
            {
                if (q.FoldedBack > 0) return double.MaxValue;
                worst = Math.Max(worst, q.GapMaxM / Math.Max(1e-12, q.Guide ? o.GuideGapTargetM : o.GapTargetM));
                if (q.Continuity != AfsContinuity.G0 && q.Continuity != AfsContinuity.Free)
                    worst = Math.Max(worst, q.AngleMaxDeg / Math.Max(1e-12, q.Mirror ? o.MirrorTargetDeg : q.Guide ? o.GuideTargetDeg : o.AngleTargetDeg));
                if (q.Continuity == AfsContinuity.G2) worst = Math.Max(worst, q.CurvatureMaxPct / Math.Max(1e-12, o.CurvatureTargetPct));
            }
            return double.IsNaN(worst) ? double.MaxValue : worst;
        }

        /// <summary>What Auto continuity decided: the continuity for each span, the answer built with it,
        /// whether the edges as they were set were kept, the edges lowered with why, and the time taken.</summary>
        public sealed class AutoResult
        {
            public AfsBuild Build;
            public AfsContinuity[] Choice;
            public bool KeptYours;
            public List<(int Index, string Reason)> Lowered = new List<(int, string)>();
            public double Seconds;
        }

        /// <summary>
        /// Every held edge Tangent (Curvature kept where set), then Contact for each edge the fill
        /// folds back over or cannot meet at its angle, round by round; the edges as they were set
        /// are kept when that comes no nearer.
        /// </summary>
        public static AutoResult AutoContinuity(IList<AfsSpan> spans, AfsOptions o, IList<AfsConstraint> constraints, AfsShapeFrom shape, Func<int, string> label)
        {
            var clock = Stopwatch.StartNew();
            var given = spans.Select(s => s.Continuity).ToArray();
            var choice = spans.Select(s => s.Continuity == AfsContinuity.Free || s.Continuity == AfsContinuity.G2 || !s.HasReference || s.Reference == AfsReference.Mirror
                ? s.Continuity : AfsContinuity.G1).ToArray();
            var result = new AutoResult();
            AfsBuild Try(AfsContinuity[] c) => Solve(spans.Select((s, i) => s.With(c[i])).ToList(), o, constraints, shape, label);
            List<AfsSpanQuality> Quality(AfsBuild b) => b.TookPieces ? b.Pieces.Quality : b.One?.Quality;
            var build = Try(choice);
            for (int round = 0; round < spans.Count && build.Error == null && build.Regions == null; round++)
            {
                var quality = Quality(build);
                if (quality == null) break;
                bool any = false;
                for (int i = 0; i < spans.Count && i < quality.Count; i++)
                {
                    var q = quality[i];
                    if (choice[i] != AfsContinuity.G1 && choice[i] != AfsContinuity.G2) continue;
                    string why = q.FoldedBack > 0 ? "the fill folds back over its face"
                        : q.AngleMaxDeg > (q.Mirror ? o.MirrorTargetDeg : q.Guide ? o.GuideTargetDeg : o.AngleTargetDeg)
                            ? string.Format(CultureInfo.InvariantCulture, "the fill meets its face at {0:0.###}°", q.AngleMaxDeg) : null;
                    if (why == null) continue;
                    choice[i] = AfsContinuity.G0;
                    result.Lowered.Add((i, why));
                    any = true;
                }
                if (!any) break;
                build = Try(choice);
            }
            // The edges as they were set, when they differ: kept when the choice comes no nearer.
            if (!choice.SequenceEqual(given))
            {
                var yours = Try(given);
                var qa = Quality(build); var qy = Quality(yours);
                bool keep = build.Error != null && yours.Error == null
                    || yours.Error == null && !build.Passed && (yours.Passed || qa != null && qy != null && Miss(qy, o) <= Miss(qa, o));
                if (keep) { result.KeptYours = true; choice = given; build = yours; result.Lowered.Clear(); }
            }
            result.Build = build;
            result.Choice = choice;
            result.Seconds = clock.Elapsed.TotalSeconds;
            return result;
        }
    }
}
