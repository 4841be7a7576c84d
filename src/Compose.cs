/*
 * Records how each shape fared in a composition pass and tallies those fates into a one-line
 * summary. ComposeStats.Of walks the shapes once, counting each by its Fate, and ToString joins
 * the nonzero counts.
 */
using SolidWorks.Interop.sldworks;
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    public class ComposedShape
    {
        public Vec2 Center;
        public ShapeFate Fate;
        public double Angle, Offset;
        public int Group;
        public BodyType Body;
        public bool Shrunk, Grown, Moved;

        public List<Piece2D> Pieces = new List<Piece2D>();

        public double Scale = 1.0;

        public double Depth = 1.0;
    }

    public class ComposeStats
    {
        public int Kept, OutsideFace, Border, KeepOut, Hidden, Overlap,
            Shrunk, Grown, Moved;

        public static ComposeStats Of(IEnumerable<ComposedShape> shapes)
        {
            var s = new ComposeStats();
            foreach (var c in shapes)
                switch (c.Fate)
                {
                    // Shrunk, Grown and Moved are counted only for kept shapes, so a dropped shape
                    // adds nothing to them, while one kept shape can raise several of the three.
                    case ShapeFate.Kept:
                        s.Kept++;
                        if (c.Shrunk) s.Shrunk++;
                        if (c.Grown)  s.Grown++;
                        if (c.Moved)  s.Moved++;
                        break;
                    case ShapeFate.Overlap:     s.Overlap++; break;
                    case ShapeFate.OutsideFace: s.OutsideFace++; break;
                    case ShapeFate.Border:      s.Border++; break;
                    case ShapeFate.KeepOut:     s.KeepOut++; break;
                    // Every fate not matched above is counted as hidden.
                    default:                    s.Hidden++; break;
                }
            return s;
        }

        public override string ToString()
        {
            // The kept count always leads, and other parts appear only when nonzero, so 3 kept and
            // 2 overlapping give "3 shapes · 2 left out (overlap)".
            var parts = new List<string> { $"{Kept:N0} shapes" };
            if (Border > 0)  parts.Add($"{Border:N0} in the margin");
            if (KeepOut > 0) parts.Add($"{KeepOut:N0} in keep-outs");
            if (Hidden > 0)  parts.Add($"{Hidden:N0} hidden by modifiers");
            if (Overlap > 0) parts.Add($"{Overlap:N0} left out (overlap)");
            if (Shrunk > 0)  parts.Add($"{Shrunk:N0} shrunk");
            if (Grown > 0)   parts.Add($"{Grown:N0} grown");
            if (Moved > 0)   parts.Add($"{Moved:N0} pushed apart");
            return string.Join(" · ", parts);
        }
    }
}
