using System;
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    // Pull directions for the feature: relief moulding judges every face against the nearest
    // declared direction; when `alongPull` is on, the allowance is the angle between the face and
    // the *actual* ejection (slant), so the pocket draws out at least the full draft.
    //
    // Labels encode direction and side as one int; the LABEL, corner field and boundary rebuild all
    // share this scheme.
    public sealed class ReliefPull
    {
        private readonly IList<PullDirection> _dirs;
        private readonly PullShadow _shadow;

        public double DraftDeg { get; }
        public bool AlongPull { get; }    // the tool is the ejection force: fade and label along it
        public UnfitRelief Unfit { get; }

        public ReliefPull(IList<PullDirection> directions, double draftDeg,
                          bool alongPull, UnfitRelief unfit, PullShadow shadow = null)
        {
            if (directions == null || directions.Count == 0)
                throw new ArgumentException("No pull direction given.");
            _dirs = directions; DraftDeg = Math.Max(0.0, draftDeg);
            AlongPull = alongPull; Unfit = unfit; _shadow = shadow;
        }

        public int Count { get { return _dirs.Count; } }

        // The same directions and settings with another draft.
        public ReliefPull WithDraft(double draftDeg)
        {
            return new ReliefPull(_dirs, draftDeg, AlongPull, Unfit, _shadow);
        }

        // LABEL ↔ direction: -1 none, else 2·dir along the direction's normal, 2·dir+1 against it.
        public Vec3 Pull(int label)
        {
            // Even labels pull along the direction's normal and odd labels against it, so label 5
            // is direction 2 pulled against its normal. A negative label gives the zero vector,
            // which callers must not normalize.
            return label < 0 ? new Vec3(0, 0, 0) : _dirs[label / 2].Normal * (label % 2 == 0 ? 1 : -1);
        }

        public string Name(int label)
        {
            return label < 0 ? "none" : _dirs[label / 2].Name + (label % 2 == 0 ? "" : ", other side");
        }

        // Nearest direction by |cos(face normal, direction)|; the label records direction and side.
        public int Direction(Vec3 p, Vec3 n, out double sinBeta)
        {
            // Sin(π/4) equals cos 45°, about 0.7071. The tiny subtraction lets a face sitting
            // exactly at 45° still count as a direct hit despite rounding.
            double tol = Math.Sin(Math.PI / 4) - 1e-9;   // cos 45° — above this is a direct hit
            int best = -1; double bestSb = double.NegativeInfinity;
            for (int d = 0; d < _dirs.Count; d++)
            {
                double c = n.Dot(_dirs[d].Normal);
                int label = 2 * d + (c >= 0 ? 0 : 1);
                c = Math.Abs(c);
                // The first direction that clears the tolerance wins outright, so declaration
                // order decides ties between two directions that both reach 45°.
                if (c >= tol) { best = label; bestSb = c; break; }
                // Below the tolerance, the best |cos| wins, and a later direction must beat it by
                // more than 1e-12, so near-ties stay with the earlier direction.
                if (c > bestSb + 1e-12) { best = label; bestSb = c; }
            }
            sinBeta = bestSb;
            // A straight pull that never reaches the face: that face doesn't take this pull —
            // `Label` carries it to the fallback like any other unmouldable face.
            if (_shadow != null && best >= 0 && sinBeta > 1e-9 && _shadow.Blocked(p, Pull(best))) return -1;
            return best;
        }

        // The largest slope the face can take against the pull axis, given the draft.
        // With `alongPull` the cone is about the ejection axis.
        public double MaxSlope(double sinBeta)
        {
            double face = Math.Asin(Math.Max(0.0, Math.Min(1.0, sinBeta)));     // face normal → pull axis
            double draft = DraftDeg * Math.PI / 180.0;
            // A face no steeper than the draft gets a cap of 0. Factor then gives 1 only for a
            // flat, zero-height spot and 0 everywhere else.
            if (face <= draft + 1e-12) return 0.0;    // never steeper than the draft — no relief at all
            if (!AlongPull)
            {
                // Once face minus draft reaches 90°, the tangent would overflow, so the cap is
                // infinite. For example, a face at 60° with a 10° draft gives tan 50°, about 1.19.
                return face - draft >= Math.PI / 2 - 1e-9 ? double.PositiveInfinity : Math.Tan(face - draft);
            }
            // A zero draft gives an infinite cap along the pull, and it also keeps the division by
            // Sin(draft) on the next line away from zero.
            if (draft <= 0.0) return double.PositiveInfinity;
            // This ratio can exceed 1 when sinBeta is larger than Sin(draft), so the square root
            // below is clamped at zero rather than allowed to go NaN.
            double psi = sinBeta / Math.Sin(draft);   // sine of the ejection-to-pull angle
            double cf = Math.Cos(face);               // signed cosine of the ejection-to-normal angle
            return Math.Sqrt(Math.Max(0.0, psi * psi - sinBeta * sinBeta)) - cf;
        }

        // The blend factor for one spot: 1 when the face can take the pull, 0 where the allowance
        // gives way to the draft, and in between the cap over the slope, reduced by the height
        // times the cap's change with curvature, the slope's change and the fade ramp.
        public double Factor(
            double sinBeta, double slope, double height = 0.0, double curvature = 0.0,
            double slopeChange = 0.0, double fadeMm = double.PositiveInfinity)
        {
            double cap = MaxSlope(sinBeta);
            // An infinite cap means any slope is fine, so the factor is 1 before any division by
            // the cap happens.
            if (double.IsPositiveInfinity(cap)) return 1.0;
            if (cap <= 0.0) return slope <= 1e-12 && height <= 1e-12 ? 1.0 : 0.0;
            // The slope is floored so that the divisions by g, g·cap and g² stay finite on flat
            // ground.
            double g = Math.Max(slope, 1e-9);
            // The ramp only counts where the height fades across label borders.
            double rampPerSlope = FadesBetweenLabels && fadeMm > 0 && !double.IsPositiveInfinity(fadeMm)
                ? 1.0 / (fadeMm * g) : 0.0;
            double extra = height * (Math.Abs(MaxSlopeChange(sinBeta)) * curvature / (g * cap)
                                     + slopeChange / (g * g) + rampPerSlope);
            // The cap over the slope is divided by one plus the penalty terms and clamped to the
            // range 0–1. For example, cap 0.5, slope 1 and no extras give 0.5.
            return Math.Max(0.0, Math.Min(1.0, cap / g / (1.0 + extra)));
        }

        // Numerical dA/dβ; 0 where either side of the cap is infinite.
        private double MaxSlopeChange(double sinBeta)
        {
            const double eps = 1e-5;
            double a = Math.Asin(Math.Max(0.0, Math.Min(1.0, sinBeta)));
            // The finite-difference step is clipped to the range 0–π/2, so the divisor hi − lo can
            // be smaller than 2·eps near the ends.
            double lo = Math.Max(0.0, a - eps), hi = Math.Min(Math.PI / 2, a + eps);
            double fLo = MaxSlope(Math.Sin(lo)), fHi = MaxSlope(Math.Sin(hi));
            // An infinite cap on either side makes the difference meaningless, so the change term
            // is dropped and Factor loses its curvature penalty.
            if (double.IsInfinity(fLo) || double.IsInfinity(fHi)) return 0.0;
            return (fHi - fLo) / (hi - lo);
        }

        // Which pull each triangle is relieved by (-1: none). At 45° one face can agree with two
        // directions — `Direction` takes the FIRST that clears the tolerance, in declaration
        // order, so the output is a pure function of the declaration order.
        public int Label(Vec3 p, Vec3 n, ReliefSample r, double curvature, double fadeMm, out double sinBeta)
        {
            int label = Direction(p, n, out sinBeta);
            // Faded modes relieve nothing below full support: no promise for the RAMP check.
            if (label >= 0 && Unfit == UnfitRelief.FadeOut &&
                Factor(sinBeta, r.Slope, r.Height, curvature, r.SlopeChange, fadeMm) < 1.0 - 1e-9) return -1;
            return label;
        }

        // Whether the height fades across label borders: in every mode but building anyway, and
        // always along the pull.
        public bool FadesBetweenLabels { get { return Unfit != UnfitRelief.BuildAnyway || AlongPull; } }

        // The weight of a corner band: the midway fade where heights fade across label borders,
        // times the blend factor in the fade-out mode.
        public double HeightFactor(
            int label, double sinBeta, ReliefSample r, double curvature, double fadeMm, double fade)
        {
            // Regions where no labelling produced a height (an angled external corner can have no
            // common pull) carry no weight here either — they are the post-check's to police.
            if (label < 0) return Unfit != UnfitRelief.BuildAnyway || AlongPull ? 0.0 : 1.0;
            double w = FadesBetweenLabels ? Math.Max(0.0, Math.Min(1.0, fade)) : 1.0;
            if (Unfit == UnfitRelief.FadeOut)
                w *= Factor(sinBeta, r.Slope, r.Height, curvature, r.SlopeChange, fadeMm);
            return w;
        }

        // Edges shared by two triangles with different labels, each with the first triangle's
        // index; `band` is the tallest triangle beside such an edge, measured from that edge.
        public static List<(int tri, Vec3 a, Vec3 b)> Boundaries(
            IList<(Vec3, Vec3, Vec3)> tris, IList<int> labels, out double band)
        {
            band = 0.0;
            var edges = new Dictionary<(PointKey, PointKey), (int first, int second, Vec3 a, Vec3 b)>();
            for (int t = 0; t < tris.Count; t++)
            {
                Vec3[] v = { tris[t].Item1, tris[t].Item2, tris[t].Item3 };
                for (int k = 0; k < 3; k++)
                {
                    Vec3 a = v[k], b = v[(k + 1) % 3];
                    var ka = new PointKey(a); var kb = new PointKey(b);
                    // The endpoint keys are ordered so that both windings of a shared edge map to
                    // the same dictionary entry.
                    var key = ka < kb ? (ka, kb) : (kb, ka);
                    if (edges.TryGetValue(key, out var seen))
                        edges[key] = (seen.first, seen.second == -1 ? t : -2, seen.a, seen.b);
                    else edges[key] = (t, -1, a, b);
                }
            }
            var result = new List<(int tri, Vec3 a, Vec3 b)>();
            foreach (var e in edges.Values)
            {
                // Open edges (-1) and non-manifold edges (-2) both have second < 0 and are never
                // reported as borders.
                if (e.second < 0 || labels[e.first] == labels[e.second]) continue;
                result.Add((e.first, e.a, e.b));
                double len = (e.b - e.a).Length;
                foreach (int t in new[] { e.first, e.second })
                {
                    double h = len < 1e-15 ? 0.0
                        : (tris[t].Item2 - tris[t].Item1).Cross(tris[t].Item3 - tris[t].Item1).Length / len;
                    band = Math.Max(band, h);
                }
            }
            return result;
        }

        // [side] 0: the face is oriented to agree with `baseNormal`; +1/-1 forces a side: a BLOCK
        // face reads as solid from both sides and the caller knows which solid is the mould.
        // Worst angle seen between face and pull on the solvable faces (90 if none).
        // [fixable] holds the faces still shallower than the draft minus the slack.
        public static (double seen, List<(int i, int j, double deg)> fixable) Check(
            double[,,] q, Func<int, int, Vec3?> pull, Func<int, int, Vec3> baseNormal, double draftDeg,
            double slackDeg = 0.05, int side = 0)
        {
            Vec3 P(int i, int j) { return new Vec3(q[i, j, 0], q[i, j, 1], q[i, j, 2]); }
            int m = q.GetLength(0), nn = q.GetLength(1);
            double seen = 90.0; var fixable = new List<(int, int, double)>();
            for (int i = 0; i < m; i++)
                for (int j = 0; j < nn; j++)
                {
                    Vec3? p = pull(i, j);
                    if (p == null) continue;
                    int i0 = Math.Max(0, i - 1), i1 = Math.Min(m - 1, i + 1);
                    int j0 = Math.Max(0, j - 1), j1 = Math.Min(nn - 1, j + 1);
                    Vec3 nrm = (P(i1, j) - P(i0, j)).Cross(P(i, j1) - P(i, j0));
                    // Degenerate or zero-spacing grid spots have no normal and are skipped, so
                    // they can neither lower `seen` nor be reported.
                    if (nrm.Length < 1e-18) continue;
                    nrm = nrm.Normalized();
                    // A forced side ignores baseNormal entirely. -1 flips the normal and +1 keeps
                    // the grid's own orientation.
                    if (side != 0) { if (side < 0) nrm = nrm * -1; }
                    // A flat wall pulled sideways scores 0.
                    else if (nrm.Dot(baseNormal(i, j)) < 0) nrm = nrm * -1;
                    // The dot product is the sine of the face-to-pull angle, so a spot facing
                    // straight along the pull scores 90° and a wall parallel to it scores 0.
                    double deg = Math.Asin(Math.Max(-1.0, Math.Min(1.0, nrm.Dot(p.Value.Normalized())))) * 180.0 / Math.PI;
                    seen = Math.Min(seen, deg);
                    // The slack keeps spots that fall short of the draft only by rounding out of
                    // the list. With a 1° draft and 0.05 slack, 0.96° passes and 0.94° is listed.
                    if (deg < draftDeg - slackDeg) fixable.Add((i, j, deg));
                }
            return (seen, fixable);
        }
    }
}
