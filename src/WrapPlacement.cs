/*
 * Maps source coordinates onto the flattened target for one set of Wrap settings. The constructor
 * fixes the scale, the signed height scale, the rotation, the offset and the source origin. It
 * also computes every repeat's shift over the target outline, so Apply, Inverse and Footprint only
 * loop over Shifts. On a closed outline (Period above zero) it may grow or shrink the source so
 * that a whole number of copies fits around the period. Inverse undoes Apply for the same shift.
 */
using System;
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    /// <summary>The placement transform: source coordinate -> scale -> rotate -> offset -> the chosen repeat copy's
    /// own offset. Inverse maps a placed point back into the source's own coordinates.</summary>
    public sealed class WrapPlacement
    {
        readonly double _scale, _zScale;
        readonly double _rot;
        readonly Vec2 _offset;
        readonly Vec3 _origin;
        public string Note;

        /// <summary>Every repeat's offset; one (the zero offset) when no repeat applies. Computed at construction over
        /// the whole target.</summary>
        public readonly List<Vec2> Shifts = new List<Vec2>();

        public WrapPlacement(WrapSettings s, FaceOutline outline)
        {
            // Replacing a scale of zero or below with 1 also keeps the division in Inverse finite.
            _scale = s.Scale > 0 ? s.Scale : 1;
            // Example: Scale 2, Height scale 0.5 and Flip height give −1.
            _zScale = _scale * s.HeightScale * (s.FlipHeight ? -1 : 1);
            _rot = s.Rotation * Math.PI / 180.0;
            _offset = new Vec2(s.OffsetX, s.OffsetY);
            _origin = s.SourceOriginLocal;        // the mapping's origin in the source's own coordinates

            // the source's visible size on the plane (scaled)
            double sx = (s.SourceMaxX - s.SourceMinX) * _scale;   // measured at Scale 1: scale now
            double sy = (s.SourceMaxY - s.SourceMinY) * _scale;
            double px = s.PitchX > 0 ? s.PitchX : sx;             // 0 = the source's own size (flush)
            double py = s.PitchY > 0 ? s.PitchY : sy;

            double Lu = outline?.Period ?? 0;
            if (s.RepeatX && Lu > 0 && px > 0)
            {
                // ON A CLOSED SURFACE X is the parameter that wraps around: the source repeats all the way around, fitted
                // so a whole number of repeats fits exactly (no overlap, no gap at the seam).
                int count = Math.Max(1, (int)Math.Round(Lu / px));
                double pitch = Lu / count;
                if (s.PitchX <= 0 && sx > 0)
                {
                    double fit = pitch / px;   // with no pitch typed the source itself is scaled to fit
                    _scale *= fit; _zScale *= fit; sx *= fit; sy *= fit;
                    // An untyped Y pitch follows the enlarged height, so rows stay touching.
                    if (s.PitchY <= 0) py = sy;
                }
                px = pitch;
                Note = string.Format("{0} repeats around ({1:0.###} mm)", count, px);
            }

            Vec2 lo = outline != null && !outline.IsEmpty ? outline.Min : new Vec2(-1e6, -1e6);
            Vec2 hi = outline != null && !outline.IsEmpty ? outline.Max : new Vec2(1e6, 1e6);
            // The diagonal of the scaled size. It is added as a margin on both sides so that
            // copies reaching into the outline at any rotation are kept.
            double half = Math.Sqrt(sx * sx + sy * sy);    // reach of the source at any rotation

            int i0 = 0, i1 = 0, j0 = 0, j1 = 0;
            if (s.RepeatX && px > 1e-9)
            {
                // A closed surface wraps: its period range, not the bounding box's.
                double start = Lu > 0 ? outline.PeriodStart : lo.X;
                double end = Lu > 0 ? outline.PeriodStart + Lu : hi.X;
                // Example: start 0, half 10, offset 0 and px 25 give floor(−0.4) = −1.
                i0 = (int)Math.Floor((start - half - _offset.X) / px);
                i1 = (int)Math.Ceiling((end + half - _offset.X) / px);
                if (Lu > 0)         // the Note already printed this count: the two must be the same
                {
                    // On a closed outline px is already period divided by count, so this yields
                    // exactly the count printed in Note, as indexes 0 to count−1.
                    i0 = 0;
                    i1 = (int)Math.Round(Lu / px) - 1;
                }
            }
            if (s.RepeatY && py > 1e-9)
            {
                j0 = (int)Math.Floor((lo.Y - half - _offset.Y) / py);
                j1 = (int)Math.Ceiling((hi.Y + half - _offset.Y) / py);
            }
            // Casting to long keeps the product from overflowing an int. More than 2000 copies are
            // refused.
            if ((long)(i1 - i0 + 1) * (j1 - j0 + 1) > 2000)
                throw new InvalidOperationException("Too many repeats: increase the pitch or the scale.");

            // Rows are the outer loop, so the shifts run along X within each Y row.
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                    Shifts.Add(new Vec2(i * px, j * py));
        }

        // A repeat copy at an offset of its own.
        public Vec3 Apply(Vec3 p, Vec2 shift)
        {
            // Subtracting the origin first makes scaling and rotation pivot about the mapping
            // origin.
            p -= _origin;
            Vec2 xy = new Vec2(p.X * _scale, p.Y * _scale).Rotated(_rot) + _offset + shift;
            return new Vec3(xy.X, xy.Y, p.Z * _zScale);
        }

        public Vec3 Inverse(Vec3 m, Vec2 shift)
        {
            // Undoes Apply in reverse order. A zero height scale gives z 0 instead of a division
            // by zero.
            Vec2 xy = (new Vec2(m.X, m.Y) - _offset - shift).Rotated(-_rot) * (1.0 / _scale);
            return new Vec3(xy.X, xy.Y,
                Math.Abs(_zScale) > 1e-12 ? m.Z / _zScale : 0) + _origin;
        }

        /// <summary>Every copy's footprint: the source's outline curves, placed the same way a point is, once per
        /// repeat.</summary>
        public IEnumerable<Vec2[]> Footprint(WrapSettings s)
        {
            foreach (Vec2 shift in Shifts)
                foreach (ShapeCurve c in s.Footprint)
                {
                    // Points holds flat x, y pairs, so an odd trailing value is ignored.
                    int n = c.Points.Length / 2;
                    var pts = new Vec2[n];
                    for (int i = 0; i < n; i++)
                    {
                        // Outline points are placed at height 0, so only their X and Y are kept.
                        Vec3 m = Apply(new Vec3(c.Points[2 * i], c.Points[2 * i + 1], 0), shift);
                        pts[i] = new Vec2(m.X, m.Y);
                    }
                    yield return pts;
                }
        }
    }
}
