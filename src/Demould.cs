/*
 * The demoulding check of the Pattern Mapper: whether a shape or body on the faces can leave the
 * mould along one of the pull directions with the draft. Judge takes the pull its middle looks
 * along (the first within 45°, else the nearest, as ReliefPull labels them) and, where that one
 * fails, the others on the same side; a failed verdict keeps the nearest pull. Summarise turns a
 * run's verdicts into the report. TopRatio, SphereStuck and CustomShort / CustomStuckAt test the
 * bodies' own shapes: a drafted top that closes, a sphere widest on the wrong side of the faces,
 * a custom body's facets short of the draft above the faces. Lengths are in metres.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    internal static class Demould
    {
        public static PullVerdict Judge(PullShape shape, IList<PullDirection> pulls, double draftDeg, PullShadow shadow = null)
        {
            var rule = new ReliefPull(pulls, draftDeg, true, UnfitRelief.BuildAnyway);
            int first = rule.Direction(shape.Middle, shape.MiddleNormal, out _);
            var verdict = Try(shape, rule, first, draftDeg, shadow);
            for (int label = 0; !verdict.Ok && label < 2 * rule.Count; label++)
            {
                if (label == first || rule.Pull(label).Dot(shape.MiddleNormal) <= 0) continue;
                var other = Try(shape, rule, label, draftDeg, shadow);
                if (other.Ok) return other;
            }
            return verdict;
        }

        private static PullVerdict Try(PullShape shape, ReliefPull rule, int label, double draftDeg, PullShadow shadow)
        {
            var d = rule.Pull(label).Normalized();
            var v = new PullVerdict { Direction = label, Pull = d };
            // The angle a face makes with the pull: 90° facing straight along it, 0 for a wall
            // parallel to it, below 0 facing away.
            double Deg(Vec3 n) => Math.Asin(Math.Max(-1.0, Math.Min(1.0, n.Normalized().Dot(d)))) * 180 / Math.PI;
            v.FaceAngleDeg = Deg(shape.MiddleNormal);
            double least = (shape.Normals ?? new Vec3[0]).Select(Deg).DefaultIfEmpty(v.FaceAngleDeg).Min();
            if (v.FaceAngleDeg < 1e-6)
            {
                v.Direction = -1;
                v.Fail = PullFail.FacesAway;
                return v;
            }
            if (least < -1e-6)
            {
                v.Fail = PullFail.AcrossParting;
                v.Detail = string.Format("part of the faces under it turns {0:0.#}° away", -least);
                return v;
            }
            // A relief's top is the faces moved along the pull, so it takes the draft only where
            // they look along the pull by more than the draft.
            if (!shape.IsBody && least <= draftDeg + 1e-9)
            {
                v.Fail = PullFail.TooSteep;
                v.Detail = string.Format("the faces lean to {0:0.#}°", least);
                return v;
            }
            if (shadow != null && new[] { shape.Middle }.Concat(shape.Outline ?? new Vec3[0]).Any(p => shadow.Blocked(p, d)))
            {
                v.Fail = PullFail.Blocked;
                return v;
            }
            // A raised relief narrows towards its top by the draft; its half width is the
            // outline's least distance from the middle, across the pull.
            if (shape.Emboss && !shape.IsBody && draftDeg > 0 && shape.Depth > 0 && shape.Outline != null && shape.Outline.Length >= 3)
            {
                double half = shape.Outline.Min(p => { var r = p - shape.Middle; return (r - d * r.Dot(d)).Length; });
                if (TopRatio(half, shape.Depth, draftDeg) <= 0.02)
                {
                    v.Fail = PullFail.TooSmall;
                    v.FitsDraftDeg = Math.Atan(0.98 * half / shape.Depth) * 180 / Math.PI;
                }
            }
            return v;
        }

        /// <summary>The top's share of the base where a wall of this half width leans by the draft over the height; 0 or less where the top closes.</summary>
        public static double TopRatio(double halfWidth, double height, double draftDeg)
        {
            if (halfWidth <= 0) return 0;
            return 1 - height * Math.Tan(draftDeg * Math.PI / 180) / halfWidth;
        }

        /// <summary>
        /// Where a sphere about <paramref name="centre"/> is stuck, or null. Added, its part above
        /// the faces leaves only where the faces meet it above its widest circle (by the draft);
        /// cut, its pocket only where they meet it below that circle.
        /// </summary>
        public static string SphereStuck(Vec3 centre, double radius, List<Vec3> outline, Vec3 pull, double draftDeg, bool cut)
        {
            var d = pull.Normalized();
            double need = radius * Math.Sin(draftDeg * Math.PI / 180);
            // Heights of the faces around it over the widest circle, along the pull.
            double worst = cut ? outline.Max(p => (p - centre).Dot(d)) : outline.Min(p => (p - centre).Dot(d));
            if (!cut && worst >= need - 1e-6) return null;
            if (cut && worst <= -need + 1e-6) return null;
            return cut
                ? string.Format("the sphere's pocket is wider inside than at its opening ({0:0.##} mm)", (worst + need) * 1000)
                : string.Format("the sphere is widest {0:0.##} mm above where it meets the faces", (need - worst) * 1000);
        }

        /// <summary>
        /// The edges of a body's triangles (nine numbers each, turned outward, in the body's own
        /// frame with its axis along Z) that lean less than the draft to the axis. Above the faces
        /// such a facet holds the body in the mould; below them it is inside the part.
        /// </summary>
        public static List<(Vec3 A, Vec3 B)> CustomShort(double[] tris, double draftDeg)
        {
            double need = Math.Sin(draftDeg * Math.PI / 180) - 1e-9;
            var edges = new List<(Vec3 A, Vec3 B)>();
            for (int k = 0; k + 8 < tris.Length; k += 9)
            {
                var p = new Vec3(tris[k], tris[k + 1], tris[k + 2]);
                var q = new Vec3(tris[k + 3], tris[k + 4], tris[k + 5]);
                var r = new Vec3(tris[k + 6], tris[k + 7], tris[k + 8]);
                var n = (q - p).Cross(r - p);
                if (n.Length < 1e-18 || n.Normalized().Z >= need) continue;
                edges.Add((p, q)); edges.Add((q, r)); edges.Add((r, p));
            }
            return edges;
        }

        /// <summary>
        /// Where a placed custom body is stuck: the highest point over the faces of its short
        /// edges (<see cref="CustomShort"/>), placed by <paramref name="place"/> and measured by
        /// <paramref name="height"/>; null when none lies above the faces.
        /// </summary>
        public static string CustomStuckAt(List<(Vec3 A, Vec3 B)> shortOnes, Func<Vec3, Vec3> place, Func<Vec3, double> height, double draftDeg)
        {
            double worst = shortOnes.SelectMany(e => new[] { e.A, (e.A + e.B) * 0.5, e.B })
                .Max(b => height(place(b)));
            if (worst <= 1e-5) return null;
            return string.Format("a part of the body leaning less than the {0:0.#}° draft stands {1:0.##} mm above the faces", draftDeg, worst * 1000);
        }

        /// <summary>The report of a run: counts, one row per kind of failure, the marks and the outlines left out.</summary>
        public static PullResult Summarise(List<PullShape> shapes, List<PullVerdict> verdicts, IList<PullDirection> pulls,
            double draftDeg, PullShadow shadow, string noun)
        {
            var rule = new ReliefPull(pulls, draftDeg, true, UnfitRelief.BuildAnyway);
            var r = new PullResult { Noun = noun };
            var along = new Dictionary<int, int>();
            var rows = new Dictionary<PullFail, (PullReportRow Row, List<PullVerdict> Of)>();
            for (int i = 0; i < verdicts.Count; i++)
            {
                var v = verdicts[i];
                if (v.Ok)
                {
                    r.Built++;
                    along[v.Direction] = along.TryGetValue(v.Direction, out int n) ? n + 1 : 1;
                    continue;
                }
                if (v.BuiltAnyway) r.BuiltAnyway++;
                else
                {
                    r.LeftOut++;
                    if (shapes[i].Outline != null && shapes[i].Outline.Length >= 3) r.Outlines.Add(shapes[i].Outline);
                }
                if (!rows.TryGetValue(v.Fail, out var row)) rows[v.Fail] = row = (new PullReportRow(), new List<PullVerdict>());
                row.Row.Count++;
                row.Row.At.Add(shapes[i].Middle);
                row.Of.Add(v);
                r.MarksAt.Add(shapes[i].Middle);
            }
            foreach (var kv in along.OrderBy(kv => kv.Key)) r.Along.Add((kv.Value, "along " + rule.Name(kv.Key)));
            foreach (var kv in rows.OrderBy(kv => kv.Key))
            {
                var row = kv.Value.Row;
                var details = kv.Value.Of.Select(v => v.Detail).Distinct().ToList();
                row.Text = Reason(kv.Key, draftDeg) + (details.Count == 1 && details[0] != null ? " — " + details[0] : "");
                row.Suggestion = Help(kv.Key, noun, kv.Value.Of.Min(v => v.FitsDraftDeg));
                r.Rows.Add(row);
            }
            string plural = noun == "body" ? "bodies" : "shape(s)";
            r.Note = string.Format("along {0}: {1} {2} can leave the mould", PullPlanes.Names(pulls), r.Built, plural)
                + (r.LeftOut > 0 ? string.Format(", {0} left out", r.LeftOut) : "")
                + (r.BuiltAnyway > 0 ? string.Format(", {0} built anyway", r.BuiltAnyway) : "")
                + (shadow == null ? " (what of the part stands in the way was not checked)" : "");
            return r;
        }

        private static string Reason(PullFail fail, double draftDeg)
        {
            switch (fail)
            {
                case PullFail.FacesAway: return "on faces that look along no pull direction";
                case PullFail.TooSteep: return string.Format("on faces too steep for the {0:0.#}° draft against the pull", draftDeg);
                case PullFail.AcrossParting: return "across a parting line";
                case PullFail.TooSmall: return string.Format("too small for their height at the {0:0.#}° draft (the top closes)", draftDeg);
                case PullFail.Blocked: return "shut in along the pull by the part itself";
                case PullFail.NotBuilt: return "not built";
                default: return "stuck by the body's own shape";
            }
        }

        private static string Help(PullFail fail, string noun, double fitsDeg)
        {
            switch (fail)
            {
                case PullFail.FacesAway: return "add a pull direction (a plane) that the faces look along";
                case PullFail.TooSteep: return "lower the draft angle, or add a pull direction nearer to the faces' normal";
                case PullFail.AcrossParting: return noun == "body" ? "move them off the parting line, or add a pull direction they look along"
                    : "move them off the parting line, or set Across the parting line = Trim there";
                case PullFail.TooSmall: return string.Format("lower the draft to {0:0.#}° or less, or make them larger or lower", Math.Floor(fitsDeg * 10) / 10);
                case PullFail.Blocked: return "add a pull direction that reaches them (the other mould half, or a slide)";
                case PullFail.NotBuilt: return "a smaller size or another place may fit";
                default: return "raise the draft, or take a body shape without undercuts";
            }
        }

        /// <summary>An outline as one closed curve for the left-out sketch, less repeated points.</summary>
        public static IEnumerable<(Vec3[], bool)> SketchCurves(Vec3[] outline)
        {
            var pts = new List<Vec3>();
            foreach (var p in outline)
                if (pts.Count == 0 || (p - pts[pts.Count - 1]).Length > 1e-6) pts.Add(p);
            while (pts.Count > 1 && (pts[0] - pts[pts.Count - 1]).Length <= 1e-6) pts.RemoveAt(pts.Count - 1);
            if (pts.Count >= 3) yield return (pts.ToArray(), true);
        }
    }
}
