/*
 * The blend between two ends by the leg rule, for fills with legs (Equal legs / Arc): where the
 * boundary is two held runs facing each other across free sides, WithTarget lays a leg section
 * (LegRule) from every place on one run to the matching place on the other, and the fill follows
 * the sections as its target. OrderOf gives the order a side asks of a leg at its end. GuidesOf
 * and CornerCreases turn the plain curves that run from one corner of the edges to another into
 * folds. AutoInside gives a cap-like opening even curvature when the options leave it to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public static class FillBlend
    {
        /// <summary>Whether legs carry the curvature shape.</summary>
        public const bool CurvatureLegs = true;

        /// <summary>The speed level of even curvature chosen for the inside.</summary>
        public static double AutoEvenSpeed = 1.0;

        /// <summary>Sections across the blend, and points along each section.</summary>
        public static int Sections = 24, SectionPoints = 24;

        /// <summary>The order a side asks of a leg at its end: 2 where it holds curvature (G2), otherwise 1.</summary>
        public static int OrderOf(FillSpan s) => s.Applied == FillContinuity.G2 ? 2 : 1;

        /// <summary>The plain curves among the constraints (two points or more), or null when there are none.</summary>
        public static List<List<Vec3>> GuidesOf(IList<FillConstraint> constraints)
        {
            var guides = (constraints ?? new FillConstraint[0])
                .Where(c => c.Profile == FillProfile.Smooth && !c.Shaped && c.Points != null && c.Points.Count >= 2)
                .Select(c => c.Points.ToList()).ToList();
            return guides.Count > 0 ? guides : null;
        }

        /// <summary>The guides that run from one corner of the edges to another: folds of the blend.</summary>
        public static List<List<Vec3>> CornerCreases(IList<FillSpan> spans, FillLegs legs, List<List<Vec3>> guides)
        {
            if (legs == null || guides == null) return null;
            var look = FillLook.Look(spans);
            var corners = look.Joins.Where(j => j.Kind == FillJoinKind.Corner || j.Kind == FillJoinKind.Tip).Select(j => j.Point).ToList();
            bool AtCorner(Vec3 p) => corners.Any(c => (c - p).Length <= FillLook.EndTolM);
            return guides.Where(g => AtCorner(g[0]) && AtCorner(g[g.Count - 1])).ToList();
        }

        /// <summary>
        /// The options with the blend by the leg rule as the fill's target, and the blend named in
        /// why; the options unchanged and why null where there are no legs or the boundary is not
        /// two held runs facing each other across free sides.
        /// </summary>
        public static FillOptions WithTarget(IList<FillSpan> spans, FillOptions o, out string why, IList<FillConstraint> constraints)
        {
            why = null;
            if (o.Legs == null || o.SeedAt != null || spans.Any(s => s.Loop != 0)) return o;
            bool Held(FillSpan s) => (s.Applied == FillContinuity.G1 || s.Applied == FillContinuity.G2) && s.HasReference && s.Reference == FillReference.Face;
            // The held runs round the loop: each a list of spans, maximal, with free sides between them.
            int n = spans.Count;
            int start = Enumerable.Range(0, n).FirstOrDefault(i => Held(spans[i]) && !Held(spans[(i + n - 1) % n]));
            if (!Held(spans[start]) || spans.All(Held)) return o;
            var runs = new List<List<FillSpan>>();
            for (int k = 0, i = start; k < n; k++, i = (i + 1) % n)
            {
                if (!Held(spans[i])) continue;
                if (k == 0 || !Held(spans[(i + n - 1) % n])) runs.Add(new List<FillSpan>());
                runs[runs.Count - 1].Add(spans[i]);
            }
            if (runs.Count != 2 || spans.Any(s => !Held(s) && s.Applied != FillContinuity.Free && s.Reference != FillReference.Guide)) return o;
            var a = runs[0].SelectMany(s => s.Samples).ToList();
            var b = runs[1].SelectMany(s => s.Samples).Reverse().ToList();
            if (a.Count < 2 || b.Count < 2) return o;
            // A place on a run by its share of the run's length.
            FillSample At(List<FillSample> run, double f)
            {
                var len = new double[run.Count];
                for (int i = 1; i < run.Count; i++) len[i] = len[i - 1] + (run[i].Point - run[i - 1].Point).Length;
                double s = f * len[run.Count - 1];
                int k = 1;
                while (k < run.Count - 1 && len[k] < s) k++;
                return (s - len[k - 1]) <= (len[k] - s) ? run[k - 1] : run[k];
            }
            double scaleA = runs[0].Average(s => s.Influence), scaleB = runs[1].Average(s => s.Influence);
            var target = new List<Vec3>();
            string rule = null;
            for (int i = 0; i <= Sections; i++)
            {
                double f = (double)i / Sections;
                var p = At(a, f); var q = At(b, f);
                var section = LegRule.Section(p.Point, p.Inward.Normalized(), q.Point, -q.Inward.Normalized(), o.Legs.Profile, o.Legs.Percent, out rule, scaleA, scaleB);
                for (int j = 0; j <= SectionPoints; j++) target.Add(LegRule.Point(section, (double)j / SectionPoints));
            }
            var aimed = o.Copy();
            // The fill's point is carried to the nearest point of the sections.
            aimed.SeedAt = p => target.Aggregate((x, y) => (x - p).Length <= (y - p).Length ? x : y);
            aimed.SeedName = "the blend by the leg rule";
            why = string.Format("a blend between two ends by the leg rule ({0}, {1})", o.Legs.Profile == LegProfile.Arc ? "Arc" : "Equal legs", rule);
            return aimed;
        }

        /// <summary>
        /// Where the options leave the inside to be chosen (EvenAuto) and the opening is a cap,
        /// the inside takes even curvature at AutoEvenSpeed; otherwise the options unchanged.
        /// </summary>
        public static FillOptions AutoInside(IList<FillSpan> spans, FillOptions o)
        {
            if (!o.EvenAuto || o.EvenCurvature || o.SeedAt != null || !FillSolver.CapLike(spans)) return o;
            var even = o.Copy();
            even.EvenCurvature = true;
            even.EvenSpeedFixed = AutoEvenSpeed;
            return even;
        }
    }
}
