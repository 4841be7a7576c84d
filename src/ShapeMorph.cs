using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Two hole shapes and what comes between them, by the mix. Each shape's
    /// single closed outline is turned counter-clockwise and started where it
    /// crosses the positive x axis furthest out; both are sampled at the
    /// union of their arc-length parameters (plus 96 even steps), and the
    /// blend interpolates the pairs. Shapes that aren't one closed outline
    /// each are picked per cell instead of morphed.
    /// </summary>
    public sealed class ShapeMorph
    {
        private readonly List<Piece2D> _first, _second;
        private readonly Vec2[] _a, _b;
        public ShapeMix Mode { get; }
        public string Note { get; }

        private ShapeMorph(List<Piece2D> first, List<Piece2D> second, ShapeMix mode)
        {
            _first = first; _second = second; Mode = mode;
            // Both loops are worked out first, so the note and Pick fallback come before anything
            // is matched.
            var a = Loop(first);
            var b = Loop(second);
            // Not one closed outline on each side: pick one of the two shapes instead.
            if (a == null || b == null)
            {
                Note = "Morph needs two shapes of one closed outline each: the shapes are picked instead";
                Mode = ShapeMix.Pick;
                return;
            }
            // _a and _b stay null when picking; At checks this as well as Mode.
            Match(a, b, out _a, out _b);
        }

        public static ShapeMorph For(PatternSettings s)
        {
            // Null when only one shape is used; callers have to handle no morph.
            if (!s.TwoShapes) return null;
            var second = new PatternSettings
            {
                Kind = PatternKind.Pattern,
                Shape = s.SecondShape == SecondShapeType.Polygon
                    ? ShapeType.Polygon : s.SecondShape == SecondShapeType.Slot ? ShapeType.Slot : ShapeType.Circle,
                Size = Math.Max(1e-3, s.SecondSize),
                PolygonSides = s.SecondSides, SlotWidth = s.SecondSlotWidth,
                ShapeRotation = s.SecondRotation, Segments = s.Segments
            };
            return new ShapeMorph(Pattern2D.ShapeTemplate(s), Pattern2D.ShapeTemplate(second), s.ShapeMixing);
        }

        /// <summary>The shape for one cell: mix 0 is the first shape, 1 the
        /// second. When picking, the second is taken where the dither is
        /// below the mix; otherwise the outlines are blended, and split at
        /// their corners when not closed.</summary>
        public List<Piece2D> At(double mix, double dither, bool closed)
        {
            mix = Math.Max(0, Math.Min(1, mix));
            if (Mode == ShapeMix.Pick || _a == null)
                return dither < mix ? _second : _first;
            // Close to the ends the original shapes are returned, which keeps any pieces the blend
            // would lose.
            if (mix < 1e-3) return _first;
            if (mix > 1 - 1e-3) return _second;
            var points = new Vec2[_a.Length];
            for (int i = 0; i < points.Length; i++) points[i] = _a[i] * (1 - mix) + _b[i] * mix;
            // Open shapes are cut at corners sharper than 35°.
            if (!closed) return PointGenerators.SplitAtCorners(points, true, 35.0);
            return new List<Piece2D> { new Piece2D { Closed = true, Points = points } };
        }

        // The single closed outline, counter-clockwise, starting where it
        // crosses the positive x axis furthest out; null when the shape is
        // not one closed outline.
        private static Vec2[] Loop(List<Piece2D> pieces)
        {
            var open = new List<Vec2[]>();
            var groups = Relief2D.Loops(pieces, out _, open);
            // Anything but one closed loop of at least three points, with no open pieces, returns
            // null.
            if (groups.Count != 1 || open.Count > 0 || groups[0].Length < 3)
                return null;
            var loop = groups[0];
            // Counter-clockwise, so both loops run the same way.
            if (Relief2D.SignedArea(loop) < 0) loop = loop.Reverse().ToArray();
            int n = loop.Length;
            int bridge = -1;
            double cut = double.MinValue, cutT = 0;
            for (int i = 0; i < n; i++)
            {
                var a = loop[i]; var b = loop[(i + 1) % n];
                // An edge crosses when its ends lie on opposite sides of y = 0, or when it leaves
                // the axis from a vertex lying on it.
                if (a.Y > 0 != b.Y > 0 || (a.Y == 0 && b.Y != 0))
                {
                    double t = Math.Abs(b.Y - a.Y) < 1e-15 ? 0 : -a.Y / (b.Y - a.Y);
                    if (t < 0 || t > 1) continue;
                    double x = a.X + (b.X - a.X) * t;
                    if (x > cut) { cut = x; bridge = i; cutT = t; }
                }
            }
            // With no crossing, the loop starts where it already is.
            if (bridge < 0) return loop;
            // Start at the crossing: the crossing point itself when it lies
            // inside an edge, then the loop's vertices from there on.
            var output = new List<Vec2>();
            if (cutT > 1e-9 && cutT < 1 - 1e-9)
                output.Add(loop[bridge] + (loop[(bridge + 1) % n] - loop[bridge]) * cutT);
            // A crossing at the edge's start begins on that vertex; otherwise on the edge's end,
            // after the crossing point.
            int from = cutT < 1e-9 ? bridge : bridge + 1;
            for (int i = 0; i < n; i++)
                output.Add(loop[(from + i) % n]);
            return output.ToArray();
        }

        private static void Match(Vec2[] a, Vec2[] b, out Vec2[] ma, out Vec2[] mb)
        {
            var ta = Params(a); var tb = Params(b);
            var times = new List<double>(ta.Concat(tb));
            // The 96 even steps keep long edges sampled even where neither shape has a vertex.
            for (int i = 0; i < 96; i++) times.Add(i / 96.0);
            times.Sort();
            var picked = new List<double>();
            foreach (double t in times)
                if (t < 1 - 1e-9 && (picked.Count == 0 || t - picked[picked.Count - 1] > 1e-6))
                    picked.Add(t);
            ma = picked.Select(t => Point(a, ta, t)).ToArray();
            mb = picked.Select(t => Point(b, tb, t)).ToArray();
        }

        private static double[] Params(Vec2[] loop)
        {
            var output = new double[loop.Length];
            double acc = 0;
            for (int i = 0; i < loop.Length; i++)
            {
                output[i] = acc;
                acc += (loop[(i + 1) % loop.Length] - loop[i]).Length;
            }
            // Normalised to 0..1 along the perimeter; the floor keeps a zero-length loop from
            // dividing by zero.
            for (int i = 0; i < output.Length; i++) output[i] /= Math.Max(acc, 1e-12);
            return output;
        }

        private static Vec2 Point(Vec2[] loop, double[] ts, double t)
        {
            int n = loop.Length;
            int low = 0, high = n - 1;
            while (high - low > 1)
            {
                int mid = (low + high) / 2;
                if (ts[mid] <= t) low = mid; else high = mid;
            }
            // The search leaves low just below t; this moves to the last vertex when t is past it.
            if (ts[high] <= t) low = high;
            // The last segment runs from the last vertex back to the first, which ends at 1.
            double a = ts[low], b = low + 1 < n ? ts[low + 1] : 1.0;
            double f = b - a > 1e-12 ? (t - a) / (b - a) : 0;
            return loop[low] + (loop[(low + 1) % n] - loop[low]) * f;
        }
    }
}
