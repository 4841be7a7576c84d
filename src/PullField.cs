/*
 * Labels the triangles of the selected faces through a ReliefPull rule and gives a height factor
 * for any point, fading heights towards the boundaries between labels. Build rasterises the slope
 * of a height function, gathers the bend across neighbouring triangles into a max field, labels
 * each triangle and turns the label boundaries into map-space segments. Factor then wraps the
 * query point, looks up slope and bend there, labels it and eases the factor by its distance to
 * those segments. On closed surfaces the bend points and segments are repeated one period to each
 * side, so distances stay true across the seam.
 */
namespace AdvancedSurfaceTools
{
    public sealed class PullField
    {
        public ReliefPull Rule { get; private set; }

        /// <summary>Number of boundary edges found between labels.</summary>
        public int BoundarySegments { get; private set; }
        /// <summary>
        /// Filled by Build with how many triangles each label received.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, int> TrianglesPerLabel { get; } = new System.Collections.Generic.Dictionary<int, int>();
        private SlopeField _slope;
        private MaxField _turn;
        private SegmentSet _bounds;
        private FaceOutline _outline;
        private FalloffCurve _curve;
        /// <summary>
        /// _band is the boundary band in mm, _fade the fade width (at least 0.001 mm), and
        /// _fadeWidth the fade divided by the falloff curve's steepest slope.
        /// </summary>
        private double _band, _fade, _fadeWidth;
        public double BandMm { get { return _band; } }

        public static PullField Build(ReliefPull rule,
            System.Func<Vec2, double> height, Vec2 min, Vec2 max, double spacingMm,
            FaceOutline outline, double fadeMm, FalloffCurve curve,
            System.Collections.Generic.IList<PullTri> tris, System.Func<int, Vec3, Vec2> mapPoint,
            bool across, double sharpDeg)
        {
            // The slope field covers the map box widened by the margin on every side, so lookups
            // near the edge still have data.
            var (cell, halo, margin) = Raster(min, max, spacingMm);
            return Build(rule, new SlopeField(height, min - margin, max + margin, cell, halo),
                min, max, spacingMm, outline, fadeMm, curve, tris, mapPoint, across, sharpDeg);
        }

        /// <summary>Raster cell size, halo and margin around the map area.</summary>
        public static (double cell, double halo, Vec2 margin) Raster(Vec2 min, Vec2 max, double spacingMm)
        {
            // Area is held at 1 mm² or more, and the cell grows so that no more than about 4e6
            // cells fill it: spacing 0.5 over 100×100 mm gives cell 0.5, halo 1, margin 6 mm.
            var area = System.Math.Max(1, (max.X - min.X) * (max.Y - min.Y));
            double cell = System.Math.Max(spacingMm, System.Math.Sqrt(area / 4e6));
            double halo = System.Math.Max(2 * cell, 0.5);
            return (cell, halo, new Vec2(6 * halo, 6 * halo));
        }

        public static PullField Build(ReliefPull rule, SlopeField slope, Vec2 min, Vec2 max, double spacingMm,
            FaceOutline outline, double fadeMm, FalloffCurve curve,
            System.Collections.Generic.IList<PullTri> tris, System.Func<int, Vec3, Vec2> mapPoint,
            bool across, double sharpDeg)
        {
            var field = new PullField { Rule = rule, _fade = System.Math.Max(0.001, fadeMm), _curve = curve, _outline = outline };
            // smooth curves rise steeply at the inner foot; width them by their max slope
            double scale = 1;
            // Samples the curve at 201 points; the largest step times 200 is its steepest slope,
            // never less than 1, so a linear curve keeps the fade and one twice as steep halves
            // it.
            for (int i = 0; i < 200; i++)
                scale = System.Math.Max(scale, (Falloff.Apply(curve, (i + 1) / 200.0) - Falloff.Apply(curve, i / 200.0)) * 200);
            field._fadeWidth = field._fade / scale;

            // turn: the bend across edges inside one face, or between faces meeting smoothly
            // (across mode only); edges between faces meeting at a sharp crease stay out
            double period = outline?.Period ?? 0;
            double spacingValue; double haloValue; Vec2 marginValue;
            (spacingValue, haloValue, marginValue) = Raster(min, max, spacingMm);
            field._slope = slope;
            // Triangles without a map position are dropped, so every later index, including
            // labels, refers to this filtered list.
            tris = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(tris, t => !double.IsNaN(t.Map.X) && !double.IsNaN(t.Map.Y)));
            var trisMap = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(tris, t => field.Wrap(t.Map)));
            double crease = System.Math.Cos(sharpDeg * System.Math.PI / 180);
            // An edge is keyed by its ordered endpoint pair, so the two triangles sharing it meet
            // on the same key: the first is stored and the second pairs with it.
            var edges = new System.Collections.Generic.Dictionary<(PointKey, PointKey), int>();
            var boundaryPoints = new System.Collections.Generic.List<(Vec2 at, double dihedral)>();
            var spans = new System.Collections.Generic.List<double>(); // mm between neighbouring triangle centres
            for (int i = 0; i < tris.Count; i++)
            {
                var v = new[] { tris[i].A, tris[i].B, tris[i].C };
                for (int e = 0; e < 3; e++)
                {
                    var ka = new PointKey(v[e]);
                    var kb = new PointKey(v[(e + 1) % 3]);
                    var key = ka < kb ? (ka, kb) : (kb, ka);
                    if (!edges.TryGetValue(key, out int other)) { edges[key] = i; continue; }
                    bool joins;
                    if (tris[other].Face != tris[i].Face)
                    {
                        // Triangles of different faces join only in across mode and when their
                        // normals lie within sharpDeg: 30° gives a threshold of 0.866.
                        joins = across && tris[other].Normal.Dot(tris[i].Normal) >= crease;
                    }
                    else joins = true;
                    if (!joins) continue;
                    // Centre distance scaled by 1000 to mm; pairs with near-coincident centres are
                    // skipped so the division below stays finite.
                    double span = (tris[other].Middle - tris[i].Middle).Length * 1000;
                    if (span < 1e-6) continue;
                    // The dot product is clamped so rounding cannot push Acos to NaN; the bend
                    // angle per mm of span is given to both triangles.
                    double dihedral = System.Math.Acos(System.Math.Max(-1.0, System.Math.Min(1.0, tris[other].Normal.Dot(tris[i].Normal)))) / span;
                    boundaryPoints.Add((trisMap[i], dihedral));
                    boundaryPoints.Add((trisMap[other], dihedral));
                    spans.Add(span);
                }
            }
            // Upper median of the sorted spans, or 1 when no pair joined; it bounds the max
            // field's halo from below so gaps between triangle centres are covered.
            double medianSpan = spans.Count == 0 ? 1 : System.Linq.Enumerable.ElementAt(System.Linq.Enumerable.OrderBy(spans, x => x), spans.Count / 2);
            if (period > 0) // the copies across the seam join the chain
                boundaryPoints = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Concat(System.Linq.Enumerable.Concat(boundaryPoints,
                    System.Linq.Enumerable.Select(boundaryPoints, q => (at: new Vec2(q.at.X + period, q.at.Y), q.dihedral))),
                    System.Linq.Enumerable.Select(boundaryPoints, q => (at: new Vec2(q.at.X - period, q.at.Y), q.dihedral))));
            field._turn = new MaxField(boundaryPoints, min - marginValue, max + marginValue, System.Math.Max(spacingValue, 0.25), System.Math.Max(System.Math.Max(haloValue, 1), medianSpan));

            // labels per triangle, then the boundaries between them
            var labels = new int[tris.Count];
            for (int i = 0; i < tris.Count; i++)
            {
                // Labels each triangle with the same fade width Factor uses; the share output is
                // not needed here.
                labels[i] = rule.Label(tris[i].Middle, tris[i].Normal, field._slope.At(trisMap[i]), field._turn.At(trisMap[i]), field._fadeWidth, out _);
                field.TrianglesPerLabel[labels[i]] = field.TrianglesPerLabel.TryGetValue(labels[i], out int c) ? c + 1 : 1;
            }
            var boundaryEdges = ReliefPull.Boundaries(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(tris, t => (t.A, t.B, t.C))), labels, out double band);
            field._band = band * 1000;
            // boundary segments in map space: heights fade towards them
            var fadeSegments = new System.Collections.Generic.List<(Vec2 a, Vec2 b)>();
            foreach (var (tri, ea, eb) in boundaryEdges)
            {
                var a = mapPoint(tris[tri].Face, ea);
                var b = mapPoint(tris[tri].Face, eb);
                if (double.IsNaN(a.X) || double.IsNaN(b.X)) continue; // unmapped (cylinder caps)
                a = field.Wrap(a); b = field.Wrap(b);
                // After wrapping, an edge crossing the seam has far-apart ends; moving the lower
                // end up one period rejoins it: Period 100 with a.X 99 and b.X 1 gives b.X 101.
                if (period > 0 && System.Math.Abs(a.X - b.X) > period / 2) // the copy across the wrap seam
                { if (a.X > b.X) b = new Vec2(b.X + period, b.Y); else a = new Vec2(a.X + period, a.Y); }
                fadeSegments.Add((a, b));
                if (period > 0)  // and its alias copies at +/- period: true distance at the seam
                {
                    fadeSegments.Add((a + new Vec2(period, 0), b + new Vec2(period, 0)));
                    fadeSegments.Add((a - new Vec2(period, 0), b - new Vec2(period, 0)));
                }
            }
            field._bounds = new SegmentSet(fadeSegments);
            // Counts every boundary edge from Boundaries, including those skipped above for
            // lacking a map position.
            field.BoundarySegments = boundaryEdges.Count;
            return field;
        }

        /// <summary>Map space -> field's wrapped frame.</summary>
        private Vec2 Wrap(Vec2 m)
        {
            return _outline != null && _outline.Period > 0 ? _outline.Wrap(m) : m;
        }

        /// <summary>Height factor at 3D point p with map position m; along-pull direction too.</summary>
        public double Factor(Vec3 p, Vec3 n, Vec2 m, out Vec3 along, out int label)
        {
            // Wraps the query the same way the triangles were wrapped in Build, so both fields are
            // read in the same frame.
            var mm = Wrap(m);
            var slope = _slope.At(mm);
            double turn = _turn.At(mm);
            label = Rule.Label(p, n, slope, turn, _fadeWidth, out double share);
            double near = 1;
            if (Rule.FadesBetweenLabels && _bounds.Count > 0)
            {
                // The search is capped just beyond band plus fade, where the factor is already 1.
                double dist = _bounds.Distance(mm, _band + _fade + 1e-9);
                // 1 at/beyond band+fade out into a stone's territory, curved 1 -> 0 across the fade band
                near = Falloff.Apply(_curve, System.Math.Max(0, System.Math.Min(1, (dist - _band) / _fade)));
            }
            double factor = Rule.HeightFactor(label, share, slope, turn, _fadeWidth, near);
            // The rule's pull direction applies only when it pulls along and the label is
            // non-negative; otherwise the surface normal is returned.
            along = Rule.AlongPull && label >= 0 ? Rule.Pull(label) : n;
            return factor;
        }
    }
}
