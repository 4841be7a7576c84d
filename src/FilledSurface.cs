/*
 * Orders the sides of a fill boundary into a closed loop with the smallest total gap, tests
 * whether the joins of that loop cross in a plane laid through it, and swaps free sides lying
 * between constrained neighbours for free curves. FillSettings holds the whole fill call,
 * round-trips it through XML and turns it into the FillOptions the fill itself takes, with clamped
 * and unit-converted values. MatchSegments re-links saved per-segment settings to the current
 * boundary items. Items are matched by geometry (length and midpoint) or by sketch ids, and
 * unmatched items get the default continuity. FillConstraintRef and FillSegmentSetting are the
 * per-item records stored inside the settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{

    /// <summary>Orders the sides of a fill and shapes its curve-free sides. The distance between
    /// two sides is the gap between where one comes out and where the next one starts; either
    /// end of a side can be its exit.</summary>
    public static class FillRuns
    {
        /// <summary>
        /// Up to this many sides, Order tries every chain. With 7 sides that is 6! orders × 2⁶
        /// direction masks = 46080 chains, each summing up to 7 gaps.
        /// </summary>
        public const int ExhaustiveMax = 7;

        public static bool CurveFree = true;

        /// <summary>The width factor for curve-free sides; the environment variable
        /// SWPM_FILL_FREEK overrides the default of 0.8.</summary>
        public static double FreeCurveK = EnvDouble("SWPM_FILL_FREEK", 0.8);

        /// <summary>
        /// Reads a double from an environment variable with the invariant culture, so "0.8" parses
        /// the same on any locale. An unset or empty variable gives the fallback, and text that is
        /// not a number throws during type initialisation.
        /// </summary>
        private static double EnvDouble(string name, double fallback)
        {
            var v = Environment.GetEnvironmentVariable(name);
            return !string.IsNullOrEmpty(v) ? double.Parse(v, CultureInfo.InvariantCulture) : fallback;
        }

        /// <summary>The best exit and entry order for the runs as a closed loop. For few sides every
        /// order and every combination of directions is tried; for many sides each next side is the
        /// nearest one left, in whichever direction starts closer.</summary>
        public static List<(int idx, bool rev)> Order(IList<(Vec3 A, Vec3 B)> runs)
        {
            // Side 0 is always first and forward: a loop's total gap does not depend on where it
            // starts, so fixing the first side removes rotations of the same loop.
            int n = runs.Count;
            var start0 = new List<(int idx, bool rev)> { (0, false) };
            if (n == 1) return start0;
            // a0 gives the entry point of a side as oriented and b0 its exit; rev swaps A and B.
            Func<(int idx, bool rev), Vec3> a0 = q => q.rev ? runs[q.idx].B : runs[q.idx].A;
            Func<(int idx, bool rev), Vec3> b0 = q => q.rev ? runs[q.idx].A : runs[q.idx].B;
            if (n <= ExhaustiveMax)
            {
                // Orientation flips cost pennies; computing 2ⁿ×n! gaps for hundreds of
                // sides (dome tiles) would cost minutes.
                double best = double.MaxValue;
                List<(int idx, bool rev)> bestChain = null;
                // Each permutation of sides 1…n−1 is combined with each mask, whose bit k reverses
                // the side at perm[k]. For n = 3 that is 2 orders × 4 masks = 8 chains.
                foreach (var perm in Permutations(Enumerable.Range(1, n - 1).ToArray()))
                for (int mask = 0; mask < (1 << (n - 1)); mask++)
                {
                    var chain = new List<(int idx, bool rev)> { (0, false) };
                    for (int k = 0; k < perm.Length; k++) chain.Add((perm[k], (mask >> k & 1) == 1));
                    // A closed loop: the gaps between consecutive sides, all n.
                    double len = 0;
                    // The (i + 1) % n wrap adds the gap from the last side's exit back to side 0's
                    // entry. The sum stops early once it reaches the best so far, because such a
                    // chain can no longer win.
                    for (int i = 0; i < n && len < best; i++) len += (a0(chain[(i + 1) % n]) - b0(chain[i])).Length;
                    // Strict < keeps the first chain found among equal totals; the chain is copied
                    // before it is stored.
                    if (len < best) { best = len; bestChain = chain.Select(x => (x.idx, x.rev)).ToList(); }
                }
                return bestChain;
            }
            // Greedy for larger n: from the current exit, every remaining side is tried in both
            // directions and the nearest entry wins. The closing gap back to side 0 is not weighed
            // here.
            var left = new HashSet<int>(Enumerable.Range(1, n - 1));
            var start = start0[0];
            while (left.Count > 0)
            {
                var end = b0(start);
                // OrderBy is a stable sort, so on equal distances the lower index wins, and the
                // forward direction wins over the reverse one.
                var pick = left.SelectMany(i => new[] { (idx: i, rev: false), (idx: i, rev: true) })
                    .OrderBy(q => (a0(q) - end).Length).First();
                start0.Add(pick);
                left.Remove(pick.idx);
                start = pick;
            }
            return start0;
        }

        /// <summary>Replaces each free side that lies between two constrained neighbours by a free
        /// curve leaving the previous side's end and entering the next side's start along their
        /// inward directions.</summary>
        public static List<FillSpan> CurveFreeSides(IList<FillSpan> spans, double stepM)
        {
            // Work goes into a copy, while neighbours are always read from the input. A side
            // replaced earlier in the loop therefore still counts as Free when its neighbours are
            // checked.
            var result = spans.ToList();
            for (int i = 0; i < spans.Count; i++)
            {
                var s = spans[i];
                // Only free sides with at least two samples are reshaped; the first and last
                // samples become the curve's ends.
                if (s.Applied != FillContinuity.Free) continue;
                if (s.Samples.Count < 2) continue;
                var prev = spans[(i + spans.Count - 1) % spans.Count];
                var next = spans[(i + 1) % spans.Count];
                // Both neighbours must carry a direction (neither Free nor G0), since the curve
                // takes its end tangents from them.
                if (prev.Applied == FillContinuity.Free || next.Applied == FillContinuity.Free
                    || prev.Applied == FillContinuity.G0 || next.Applied == FillContinuity.G0) continue;
                var last = prev.Samples[prev.Samples.Count - 1];
                var first = next.Samples[0];
                // The curve is skipped when either neighbour's inward vector at the shared end is
                // shorter than 0.5.
                if (last.Inward.Length < 0.5 || first.Inward.Length < 0.5) continue;
                // The curve leaves this side's first point along the previous side's last inward
                // vector. It arrives at its last point along the next side's first inward vector,
                // negated so it points in the direction of travel.
                result[i] = FillSpan.FreeCurve(s.Name,
                    s.Samples[0].Point, last.Inward,
                    s.Samples[s.Samples.Count - 1].Point, -first.Inward, FreeCurveK, stepM);
            }
            return result;
        }

        /// <summary>True when two joins of the given order cross each other in the plan
        /// of the boundary loop.</summary>
        public static bool Crossing(IList<(Vec3 A, Vec3 B)> runs, IList<(int idx, bool rev)> order)
        {
            int n = order.Count;
            // A single join cannot cross another.
            if (n < 2) return false;
            // Each join runs from one side's exit to the next side's entry.
            var seg = new List<(Vec3 A, Vec3 B)>();
            // Join i runs from the exit of order[i] to the entry of order[i + 1], wrapping round
            // so the loop is closed.
            for (int i = 0; i < n; i++)
            {
                var o = order[i];
                var nx = order[(i + 1) % n];
                seg.Add((o.rev ? runs[o.idx].A : runs[o.idx].B,
                         nx.rev ? runs[nx.idx].B : runs[nx.idx].A));
            }
            // The loop's normal gives a plane across it, so the plan stays 2D however the loop lies.
            var spine = order.SelectMany(o => o.rev ? new[] { runs[o.idx].B, runs[o.idx].A } : new[] { runs[o.idx].A, runs[o.idx].B }).ToList();
            var nrm = new Vec3(0, 0, 0);
            for (int i = 0; i < spine.Count; i++) nrm = nrm + spine[i].Cross(spine[(i + 1) % spine.Count]);
            // Collinear or zero-area loops give no usable plane and are reported as not crossing.
            if (nrm.Length < 1e-15) return false;
            nrm = nrm.Normalized();
            // The helper axis is X unless the normal lies close to X, in which case Y is used, so
            // the cross product never comes out near zero.
            var e1 = (Math.Abs(nrm.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0)).Cross(nrm).Normalized();
            // e1, e2 and the normal form an orthonormal basis; to2 projects each point onto the
            // plane they span.
            var e2 = nrm.Cross(e1);
            Func<Vec3, (double x, double y)> to2 = p => (p.Dot(e1), p.Dot(e2));
            // Every pair of joins is tested. Adjacent joins share an endpoint, which gives a zero
            // Side value, so they never count.
            for (int i = 0; i < seg.Count; i++)
            for (int j = i + 1; j < seg.Count; j++)
            if (Cross(to2(seg[i].A), to2(seg[i].B), to2(seg[j].A), to2(seg[j].B))) return true;
            return false;
        }

        private static bool Cross((double x, double y) a, (double x, double y) b, (double x, double y) c, (double x, double y) d)
        {
            // Side is twice the signed area of triangle p, q, r: positive when r lies left of p→q,
            // zero when the three points are collinear.
            double Side((double x, double y) p, (double x, double y) q, (double x, double y) r)
                => (q.x - p.x) * (r.y - p.y) - (q.y - p.y) * (r.x - p.x);
            // Example: a(0,0), b(2,2), c(0,2), d(2,0) give d1 = 4, d2 = −4, d3 = −4, d4 = 4. Both
            // products are negative, so the segments cross.
            double d1 = Side(a, b, c), d2 = Side(a, b, d), d3 = Side(c, d, a), d4 = Side(c, d, b);
            // Strictly opposite sides of both lines: a real crossing, not a shared endpoint.
            return d1 * d2 < 0 && d3 * d4 < 0;
        }

        private static IEnumerable<int[]> Permutations(int[] items)
        {
            // An empty or one-item array is yielded as it is. Otherwise each item in turn goes
            // first before every ordering of the rest, giving n! arrays.
            if (items.Length <= 1) { yield return items; yield break; }
            for (int i = 0; i < items.Length; i++)
                foreach (var rest in Permutations(items.Where((_, k) => k != i).ToArray()))
                    yield return new[] { items[i] }.Concat(rest).ToArray();
        }
    }

    /// <summary>The whole fill call. Saved inside the feature, read back when edited.</summary>
    [XmlRoot("FilledSurface")]
    public class FillSettings
    {
        /// <summary>
        /// Applied in MatchSegments to newly added segments, and only when their default continuity
        /// is G2.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public bool NewTorsion { get; set; }

        [System.ComponentModel.Category("2 Shape"), System.ComponentModel.DisplayName("Fullness (%)"),
         DisplayScale(100),
         System.ComponentModel.Description("−100 … 100 %: the surface pushed flatter (−) or fuller (+) along its mean normal. Never changes the edges' continuity.")]
        public double Fullness { get; set; }

        [System.ComponentModel.Category("2 Shape"), System.ComponentModel.DisplayName("Control points"),
         System.ComponentModel.Description("Control points per direction, fixed; 0 = automatic (12, refined where the boundary or a constraint needs it, up to 40 / 64).")]
        public int Resolution { get; set; }

        [System.ComponentModel.Category("2 Shape"), System.ComponentModel.DisplayName("Shape inside"),
         System.ComponentModel.Description("Auto: where every edge continues one and the same face, the fill follows that surface (a hole cut from one smooth surface comes back as it); else the smoothest fill. Smoothest: the fill with the least bending. Surrounding surface: always follow the edges' faces (the nearest where there are several). Even curvature: the curvature spread as evenly as the edges allow — for caps and large openings that otherwise curve at the edges and stay flat in the middle (slower).")]
        public FillShapeFrom ShapeFrom { get; set; }

        [System.ComponentModel.Category("2 Shape"), System.ComponentModel.DisplayName("Untrimmed when four-sided"),
         System.ComponentModel.Description("A boundary with exactly four corners becomes the surface's own edges (no trim): cleaner for fillets, shells and knitting. Other boundaries are trimmed as before.")]
        public bool FourSided { get; set; }

        [System.ComponentModel.Category("2 Shape"), System.ComponentModel.DisplayName("Profile"), System.ComponentModel.Description("How free edges and blends between two ends are shaped. Equal legs: as a style spline with three control lines of equal length (where that would overshoot, as far as fits). Arc: a circle's arc where both ends allow one, else the nearest. Tension (as before): the free edges by the tension below, the inside by the smoothest fill.")]
        public FillBlendProfile Blend { get; set; }

        /// <summary>
        /// Any blend other than Tension is shaped by control-line legs.
        /// </summary>
        [XmlIgnore, System.ComponentModel.Browsable(false)]
        public bool UsesLegs => Blend != FillBlendProfile.Tension;
        /// <summary>
        /// LegPercent is clamped to 10…400: 5 becomes 10 and 500 becomes 400. The result is null
        /// for Tension, which in turn turns off EvenAuto in Options.
        /// </summary>
        [XmlIgnore, System.ComponentModel.Browsable(false)]
        public FillLegs Legs => UsesLegs ? new FillLegs { Profile = Blend == FillBlendProfile.Arc ? LegProfile.Arc : LegProfile.Equal,
            Percent = Math.Max(10, Math.Min(400, LegPercent)) } : null;
        /// <summary>
        /// FreeEdgeTension is clamped to 0.2…2: 3 becomes 2, and the default 0.8 is kept.
        /// </summary>
        [XmlIgnore, System.ComponentModel.Browsable(false)]
        public double Tension => Math.Max(0.2, Math.Min(2, FreeEdgeTension));

        [System.ComponentModel.Category("2 Shape"), System.ComponentModel.DisplayName("Split into patches"),
         System.ComponentModel.Description("Where the boundary has arms (a free side between two edges facing each other — strips, channels, fillets meeting), each arm becomes its own four-sided surface and the middle one held to them, sewn into one body; used when better than one surface. Off: always one surface.")]
        public bool SplitPatches { get; set; } = true;

        [System.ComponentModel.Category("2 Shape"), System.ComponentModel.DisplayName("Fairness (%)"),
         DisplayScale(100),
         System.ComponentModel.Description("0 … 100 %: more = smoother, less = closer to each edge's Influence. Never changes the edges' continuity.")]
        public double Fairness { get; set; } = 0.5;

        [System.ComponentModel.Category("2 Shape"), System.ComponentModel.DisplayName("Leg length (%)"),
         ShowWhen(nameof(UsesLegs), true),
         System.ComponentModel.Description("100 %: the control lines as the profile gives them. Less: tighter, more: fuller. Each edge's Influence scales the lines leaving that edge.")]
        public double LegPercent { get; set; } = 100;

        [System.ComponentModel.Category("2 Shape"), System.ComponentModel.DisplayName("Free edge tension (%)"),
         DisplayScale(100),
         ShowWhen(nameof(UsesLegs), false),
         System.ComponentModel.Description("Free edges (the sides between separate surfaces): how far each runs along the neighbouring surface before it curves across, in % of its length (20 … 200 %). Each edge's Influence scales it at that edge's ends.")]
        public double FreeEdgeTension { get; set; } = 0.8;

        [System.ComponentModel.Category("3 Quality"), System.ComponentModel.DisplayName("Gap target (µm)"),
         DisplayScale(1000),
         System.ComponentModel.Description("The largest allowed distance between the surface and its boundary (1 µm = 0.001 mm).")]
        public double GapTargetMm { get; set; } = 0.001;

        [System.ComponentModel.Category("3 Quality"), System.ComponentModel.DisplayName("Angle target (°)"),
         System.ComponentModel.Description("Tangent / Curvature edges: the largest allowed angle between the surface and the edge's face.")]
        public double AngleTargetDeg { get; set; } = 0.05;

        [System.ComponentModel.Category("3 Quality"), System.ComponentModel.DisplayName("Curvature target (%)"),
         System.ComponentModel.Description("Curvature edges: the largest allowed difference in curvature across the edge.")]
        public double CurvatureTargetPct { get; set; } = 2;

        /// <summary>
        /// New settings start at this version. XML that carries a version attribute overwrites it
        /// on load, and Options uses it to turn on newer behaviour.
        /// </summary>
        public const int CurrentVersion = 6;
        [XmlAttribute("version"), System.ComponentModel.Browsable(false)]
        public int Version { get; set; } = CurrentVersion;

        /// <summary>
        /// Rebuilt by MatchSegments, one entry per current boundary item and in the items' order.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public List<FillSegmentSetting> Segments { get; set; } = new List<FillSegmentSetting>();
        [System.ComponentModel.Browsable(false)]
        public List<FillConstraintRef> Constraints { get; set; } = new List<FillConstraintRef>();
        /// <summary>The continuity of segments not listed in <see cref="Segments"/>.</summary>
        [System.ComponentModel.Browsable(false)]
        public FillContinuity NewSegments { get; set; } = FillContinuity.G1;

        /// <summary>
        /// These strings match the Category names used on the properties above.
        /// </summary>
        public const string ShapeCat = "2 Shape";
        public const string QualityCat = "3 Quality";

        /// <summary>
        /// The millimetre gap target is divided by 1000 into metres (0.001 mm → 1e-6 m), and the
        /// sample step is fixed at 0.5 mm. EvenForCaps needs Version ≥ 5 and ShapeFirst needs
        /// Version ≥ 6, so settings saved at a lower version do not get them.
        /// </summary>
        public FillOptions Options() => new FillOptions { Fairness = Fairness,
            Fullness = Fullness, Resolution = Resolution,
            FourSided = FourSided, SplitPatches = SplitPatches,
            EvenCurvature = ShapeFrom == FillShapeFrom.EvenCurvature,
            Legs = Legs,
            EvenAuto = ShapeFrom == FillShapeFrom.Auto && Legs != null,
            EvenForCaps = ShapeFrom == FillShapeFrom.Auto && Version >= 5,
            ShapeFirst = Version >= 6,
            GapTargetM = GapTargetMm / 1000, AngleTargetDeg = AngleTargetDeg,
            CurvatureTargetPct = CurvatureTargetPct, SampleStepM = 0.0005 };

        /// <summary>
        /// Serialises to a single-line string without an XML declaration; FromXml reads this form
        /// back.
        /// </summary>
        public string ToXml()
        {
            var ser = new XmlSerializer(typeof(FillSettings));
            var sb = new System.Text.StringBuilder();
            using (var w = System.Xml.XmlWriter.Create(sb, new System.Xml.XmlWriterSettings { Indent = false, OmitXmlDeclaration = true }))
                ser.Serialize(w, this);
            return sb.ToString();
        }

        public static FillSettings FromXml(string xml)
        {
            // Blank input gives default settings instead of failing.
            if (string.IsNullOrWhiteSpace(xml)) return new FillSettings();
            // The version check runs before deserialising.
            SettingsVersion.Check(xml, FillSettings.CurrentVersion, "Advanced Surface");
            var ser = new XmlSerializer(typeof(FillSettings));
            using (var r = new System.IO.StringReader(xml))
                return (FillSettings)ser.Deserialize(r);
        }

        /// <summary>
        /// The round trip through XML builds new objects throughout, lists and segment settings
        /// included, so the clone shares no mutable state with this object.
        /// </summary>
        public FillSettings Clone() => FromXml(ToXml());

        /// <summary>Fits the saved per-segment settings to the current boundary: matching items keep
        /// their shape, new ones take the default continuity.</summary>
        public void MatchSegments(IList<PathItemRef> items)
        {
            // Saved settings not matched by any current item are dropped. If two items match the
            // same saved setting, both end up holding that one instance.
            var old = Segments;
            Segments = items.Select(r =>
            {
                var s = old.FirstOrDefault(o => SameItem(o.Item, r));
                // The matched setting keeps its continuity and shape, and its reference is updated
                // to the current item.
                if (s != null) { s.Item = r; return s; }
                return new FillSegmentSetting { Item = r, Continuity = NewSegments,
                    Torsion = NewTorsion && NewSegments == FillContinuity.G2 };
            }).ToList();
        }

        /// <summary>
        /// Items of different kinds never match. Non-segment items match when their length and all
        /// three midpoint coordinates each agree within 1e-3. Segments match when sketch, segment
        /// type and both ids are equal.
        /// </summary>
        internal static bool SameItem(PathItemRef a, PathItemRef b)
            => a.Segment == b.Segment
               ? !a.Segment
                   ? Math.Abs(a.Length - b.Length) < 1e-3 && Math.Abs(a.MidX - b.MidX) < 1e-3 && Math.Abs(a.MidY - b.MidY) < 1e-3 && Math.Abs(a.MidZ - b.MidZ) < 1e-3
                   : a.Sketch == b.Sketch && a.SegType == b.SegType && a.Id0 == b.Id0 && a.Id1 == b.Id1
               : false;
    }

    public class FillConstraintRef
    {
        public string Sketch { get; set; } = "";
        public FillConstraintKind Kind { get; set; }
        public int SegType { get; set; }
        public int Id0 { get; set; }
        public int Id1 { get; set; }
        /// <summary>How much the curve keeps: 1 = fully, 0 = not at all.</summary>
        public double Strength { get; set; } = 1;
        public double Length { get; set; }
        public double MidX { get; set; }
        public double MidY { get; set; }
        public double MidZ { get; set; }

        /// <summary>
        /// Edges and vertices are matched by geometry; other kinds are matched by sketch and ids.
        /// </summary>
        internal bool IsEntity => Kind == FillConstraintKind.Edge || Kind == FillConstraintKind.Vertex;
        /// <summary>Bulge in mm (+ out, − in) and Taper / Reach in 0…1.</summary>
        public double HeightMm { get; set; }
        public double Taper { get; set; }
        public double Reach { get; set; }
        public FillProfile Profile { get; set; }

        /// <summary>
        /// Null never matches. The Kind must be equal, after which the same geometric or id test as
        /// SameItem is applied.
        /// </summary>
        internal bool Same(FillConstraintRef o)
            => o != null && Kind == o.Kind
                && (IsEntity
                    ? Math.Abs(Length - o.Length) < 1e-3 && Math.Abs(MidX - o.MidX) < 1e-3 && Math.Abs(MidY - o.MidY) < 1e-3 && Math.Abs(MidZ - o.MidZ) < 1e-3
                    : Sketch == o.Sketch && SegType == o.SegType && Id0 == o.Id0 && Id1 == o.Id1);
        /// <summary>Takes over the shape and strength, keeps the link.</summary>
        internal void ShapeFrom(FillConstraintRef o)
        { Strength = o.Strength; HeightMm = o.HeightMm; Taper = o.Taper; Reach = o.Reach; Profile = o.Profile; }

        /// <summary>
        /// Crease and seam profiles show only their label. Otherwise each non-default value is
        /// added: Strength 0.5 with HeightMm −1.25 gives " · 50 % · -1.25 mm", and nothing to show
        /// gives an empty string.
        /// </summary>
        internal string ShapeText()
        {
            if (Profile == FillProfile.Crease) return " · crease";
            if (Profile == FillProfile.Seam) return " · seam";
            if (Profile == FillProfile.SeamG2) return " · G2 seam";
            var w = new List<string>();
            if (Strength < 1) w.Add($"{Strength * 100:0} %");
            if (HeightMm != 0) w.Add($"{HeightMm:+0.##;-0.##} mm");
            if (Taper > 0) w.Add($"taper {Taper * 100:0.#} %");
            // Reach is labelled with the profile's enum name.
            if (Reach > 0) w.Add($"{Profile} {Reach * 100:0.#} %");
            return w.Count > 0 ? " · " + string.Join(" · ", w) : "";
        }
    }

    public class FillSegmentSetting
    {
        [System.ComponentModel.Browsable(false)]
        public PathItemRef Item { get; set; } = new PathItemRef();
        [System.ComponentModel.Category("Segment"), System.ComponentModel.DisplayName("Continuity"),
         System.ComponentModel.Description("G0 position, G1 tangent, G2 curvature to the segment's reference face (a curve without one is G0).")]
        public FillContinuity Continuity { get; set; } = FillContinuity.G1;
        [System.ComponentModel.Category("Segment"), System.ComponentModel.DisplayName("Influence"),
         System.ComponentModel.Description("0.1 … 5: how far the tangency carries into the patch. Never changes the continuity.")]
        public double Influence { get; set; } = 1;
        [System.ComponentModel.Category("Segment"), System.ComponentModel.DisplayName("Symmetry plane"),
         System.ComponentModel.Description("A 2D sketch curve on a symmetry plane: the patch meets the sketch's plane at 90° (mirrored, it is G2 across).")]
        public bool Mirror { get; set; }
        /// <summary>
        /// Set for new segments by MatchSegments from NewTorsion when their continuity is G2.
        /// </summary>
        public bool Torsion { get; set; }
        public bool AlternateFace { get; set; }
        /// <summary>
        /// Empty by default.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public string ReferenceFace { get; set; } = "";
    }
}
