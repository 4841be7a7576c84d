/*
 * Computes a new size, offset and turn for the displacement picture so that it fits the outline of
 * the chosen faces. Fit collects the candidate turns and asks FitAt to place the picture at each
 * one. It keeps the candidate whose width moved least from the current settings and writes a
 * status note. FitAt measures the outline's bounding box in the picture's own frame, sizes the
 * picture by Kind, then turns the chosen centre back into the unturned frame to get the offset.
 * PngAspect supplies the height-to-width ratio that Fit needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>"Fit to face" for the Displacement view's Picture slot: whole repeats across the outline by
    /// default (never a cut half tile), or cover/contain with the whole image visible.</summary>
    public static class DisplaceFit
    {
        public enum Kind { WholeRepeats, Cover, Contain }

        /// <summary>Size, placement and turn the picture should get so it fits <paramref name="outline"/>; offsets in
        /// the pre-turn frame (they mean the same thing at any turn).</summary>
        public static DisplaceSettings Fit(DisplaceSettings current, FaceOutline outline, double aspect, Kind kind,
            bool rotate, out string note)
        {
            // Works on a copy, so the caller's settings are never changed; the early return hands
            // back that unchanged copy.
            var r = current.Clone();
            if (outline == null || outline.IsEmpty || aspect <= 0)
            {
                note = "no faces (or no image) to fit to";
                return r;
            }
            // Normalises the turn into [0, 360): for example -90 gives (-90 % 360 + 360) % 360 =
            // 270, so all angle comparisons below happen in one range.
            double current0 = (current.Rotation % 360 + 360) % 360;

            // The turns to try: the current one when it is square-on (or when turning is off), and the
            // outline's own axes when turning is allowed.
            var angles = new List<double>();
            // IEEERemainder gives the distance to the nearest multiple of 90, so 180 or 270 counts
            // as square-on and 45 does not; with turning off, the current turn is the only
            // candidate.
            if (Math.Abs(Math.IEEERemainder(current0, 90)) < 1e-6 || !rotate) angles.Add(current0);
            if (rotate && outline.Period <= 0)
            {
                // A square carries no notion of a longer axis: print it square-on by default.
                double dom = OutlineMask.IsRectangle(outline) ? 0
                    : (OutlineMask.DominantAngle(outline) ?? 0);
                angles.Add(dom);
                // The perpendicular axis is tried too, so the picture's width can run along either
                // side of the outline; the modulo turns 270 + 90 into 0.
                angles.Add((dom + 90) % 360);
            }
            // A periodic outline only keeps the current turn when it is a whole half turn, else none.
            if (outline.Period > 0)
                angles = new List<double> { Math.Abs(Math.IEEERemainder(current0, 180)) < 1e-6 ? current0 : 0 };
            // Drops repeats, such as the current turn equalling the outline's axis, so the same
            // placement is not scored twice.
            angles = angles.Distinct().ToList();

            DisplaceSettings best = null;
            double bestScore = double.MaxValue;
            foreach (double angle in angles)
            {
                var candidate = FitAt(current, outline, aspect, kind, angle);
                // Prefer the placement that barely moved the size, and among equal ones the current turn.
                double score = Math.Abs(candidate.ImageWidth / current.ImageWidth - 1)
                             + (Math.Abs(angle - current0) > 1e-6 ? 0.001 : 0);
                // Only a strictly smaller score wins, so on an exact tie the turn tried first (the
                // current one, added first) is kept; the 0.001 penalty makes a turn change lose
                // unless it keeps the width at least 0.1 % closer.
                if (score < bestScore) { bestScore = score; best = candidate; }
            }

            string label = kind == Kind.WholeRepeats ? "whole repeats"
                         : kind == Kind.Cover ? "cover" : "contain";
            // Cover and contain report the height as width × aspect, since aspect is height over
            // width.
            note = kind == Kind.WholeRepeats
                ? string.Format("Fit (whole repeats): image {0:0.###} mm wide (was {1:0.###})", best.ImageWidth, current.ImageWidth)
                : string.Format("Fit ({0}): image {1:0.###} × {2:0.###} mm, centred", label, best.ImageWidth, best.ImageWidth * aspect);
            // The turn is mentioned only when the chosen placement changed it.
            if (Math.Abs(best.Rotation - current.Rotation) > 1e-6)
                note += string.Format(", rotation {0:0.#}°", best.Rotation);
            return best;
        }

        static DisplaceSettings FitAt(DisplaceSettings current, FaceOutline o, double aspect, Kind kind, double angle)
        {
            var r = current.Clone();
            r.Rotation = angle;
            // Rotating the outline by minus the angle brings it into the picture's frame, so the
            // box below measures the outline's extent along the picture's width and height.
            double rad = -angle * Math.PI / 180.0;
            var turned = o.Loops.SelectMany(l => l).Select(p => p.Rotated(rad)).ToList();
            double minX = turned.Min(p => p.X), maxX = turned.Max(p => p.X);
            double minY = turned.Min(p => p.Y), maxY = turned.Max(p => p.Y);
            double w = maxX - minX, h = maxY - minY;
            Vec2 imageCenter;
            if (kind == Kind.WholeRepeats)
            {
                // Whole repeats across the outline, not a fraction of a tile: the repeat count nearest to the
                // current size, or one more or fewer when that keeps the size closer.
                double start = current.ImageWidth;
                if (o.Period > 0)
                {
                    // A periodic outline keeps the current width; only its centre is set below.
                    r.ImageWidth = start;
                }
                else
                {
                    // Example: w = 100 and a current width of 30 give count round(3.33) = 3, so
                    // the width is 33.33; 2 repeats (50) and 4 repeats (25) are further from 30,
                    // so 33.33 stays. At least one repeat is always kept.
                    int count = Math.Max(1, (int)Math.Round(w / start));
                    double chosen = w / count;
                    foreach (int n in new[] { count - 1, count + 1 })
                        if (n >= 1 && Math.Abs((w / n) / start - 1) < Math.Abs(chosen / start - 1)) chosen = w / n;
                    r.ImageWidth = chosen;
                }
                double s = r.ImageWidth;
                // Non-periodic: starts at the half tile on the box's left edge and steps a whole
                // number of tiles toward the middle. For minX 0, w 100 and s 33.33 this gives
                // 16.67 + round(1) × 33.33 = 50, one column centred.
                double col = o.Period > 0
                    ? new Vec2(current.OffsetX, current.OffsetY).Rotated(rad).X  // centre column untouched
                    : minX + s / 2 + Math.Round(((w / 2) - (s / 2)) / s) * s;    // a column on the centre line
                imageCenter = new Vec2(col, (minY + maxY) / 2);
                // Tiling is switched on, because the width was chosen so that whole tiles span the
                // box.
                r.Tile = true;
            }
            else
            {
                // Cover takes the larger of the widths that span the box's width and its height (h
                // / aspect), so the picture covers both; contain takes the smaller, so the whole
                // picture stays inside. With w 100, h 50 and aspect 1, cover is 100 and contain is
                // 50.
                r.ImageWidth = kind == Kind.Cover ? Math.Max(w, h / aspect) : Math.Min(w, h / aspect);
                imageCenter = new Vec2((minX + maxX) / 2, (minY + maxY) / 2);
            }
            // The centre found in the turned frame is turned back by the angle, so the stored
            // offset is in the pre-turn frame.
            var offsetPre = imageCenter.Rotated(-rad);
            r.OffsetX = offsetPre.X;
            r.OffsetY = offsetPre.Y;
            return r;
        }

        /// <summary>Height/width of a PNG from its header; 0 when it is not one.</summary>
        public static double PngAspect(byte[] png)
        {
            // Big reads a big-endian 32-bit value; it is called only after the length check below.
            int Big(int at) => (png[at] << 24) | (png[at + 1] << 16) | (png[at + 2] << 8) | png[at + 3];
            // Checks the first two signature bytes and requires 24 bytes, because the PNG header
            // keeps width and height at offsets 16 and 20.
            if (png == null || png.Length < 24 || png[0] != 0x89 || png[1] != 0x50) return 0;
            int w = Big(16), h = Big(20);
            // A zero width gives 0, which Fit treats as having no image.
            return w > 0 ? (double)h / w : 0;
        }
    }
}
