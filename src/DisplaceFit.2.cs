using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>Sets the image width (and offset) from what's actually selected:
    /// whole repeats along the faces, or fit the selection's bounding box (cover
    /// crops, contain leaves a margin).</summary>
    public static class DisplaceFit
    {
        public enum Kind
        {
            /// <summary>The image width divides the faces' extent along the image
            /// into a whole number of tiled repeats.</summary>
            WholeRepeats,
            /// <summary>Fills the bounding box (edges may cut off).</summary>
            Cover,
            /// <summary>Fits inside the bounding box (may leave a margin).</summary>
            Contain,
        }

        /// <summary>Sizes the image to the faces at a few candidate rotations — the
        /// current one, and when rotating is allowed the outline's direction and its
        /// quarter turn — and keeps the settings that change the image width least.
        /// A wrapping outline keeps a half-turn rotation, else uses 0.</summary>
        public static DisplaceSettings Fit(DisplaceSettings current, FaceOutline outline, double aspect, Kind kind, bool rotate, out string note)
        {
            DisplaceSettings result = current.Clone();
            if (outline == null || outline.IsEmpty || aspect <= 0)
            {
                note = "no faces (or no image) to fit to";
                return result;
            }
            // The rotation is normalised into 0..360 so -90 and 270 compare as the same angle.
            double keep = ((current.Rotation % 360.0) + 360.0) % 360.0;
            List<double> angles = new List<double>();
            // A right angle (or no rotating at all) keeps the current rotation.
            if (Math.Abs(Math.IEEERemainder(keep, 90.0)) < 1e-6 || !rotate)
                angles.Add(keep);
            if (rotate && outline.Period <= 0)
            {
                // Linear: the box follows the outline's direction.
                double direction = OutlineMask.IsRectangle(outline) ? 0.0
                                                                    : OutlineMask.DominantAngle(outline).GetValueOrDefault();
                angles.Add(direction);
                angles.Add((direction + 90.0) % 360.0);
            }
            if (outline.Period > 0)
            {
                // A wrapping outline: a half turn is kept, anything else resets to 0.
                angles = new List<double> { Math.Abs(Math.IEEERemainder(keep, 180.0)) < 1e-6 ? keep : 0.0 };
            }
            angles = angles.Distinct().ToList();
            DisplaceSettings best = null;
            double bestScore = double.MaxValue;
            foreach (double angle in angles)
            {
                DisplaceSettings trial = FitAt(current, outline, aspect, kind, angle);
                // The score is the relative change in width; a change of angle adds 0.001, so
                // between near-equal widths the current rotation wins.
                double score = Math.Abs(trial.ImageWidth / current.ImageWidth - 1.0)
                             + (Math.Abs(angle - keep) > 1e-6 ? 1e-3 : 0.0);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = trial;
                }
            }
            // best is never null here, since angles always holds at least one entry and every
            // score is below MaxValue unless the current width is zero.
            note = kind == Kind.WholeRepeats
                ? string.Format("Fit (whole repeats): image {0:0.###} mm wide (was {1:0.###})",
                                best.ImageWidth, current.ImageWidth)
                : string.Format("Fit ({0}): image {1:0.###} × {2:0.###} mm, centred",
                                kind == Kind.Cover ? "cover" : "contain",
                                best.ImageWidth, best.ImageWidth * aspect);
            if (Math.Abs(best.Rotation - current.Rotation) > 1e-6)
                note += string.Format(", rotation {0:0.#}°", best.Rotation);
            return best;
        }

        /// <summary>Image width and centre so the outline fits at <paramref name="angle"/>.</summary>
        private static DisplaceSettings FitAt(DisplaceSettings current, FaceOutline o, double aspect, Kind kind, double angle)
        {
            DisplaceSettings s = current.Clone();
            s.Rotation = angle;
            // Outline points are turned by minus the angle so the image's axes line up with X and
            // Y.
            double rad = -angle * Math.PI / 180.0; // undoes the rotation
            List<Vec2> us = o.Loops.SelectMany(l => l).Select(p => p.Rotated(rad)).ToList();
            double umin = us.Min(p => p.X), umax = us.Max(p => p.X);
            double vmin = us.Min(p => p.Y), vmax = us.Max(p => p.Y);
            double spanU = umax - umin, spanV = vmax - vmin;
            Vec2 want;
            if (kind == Kind.WholeRepeats)
            {
                double width = current.ImageWidth;
                if (o.Period > 0)
                {
                    // A wrapping strip keeps its width.
                    s.ImageWidth = width;
                }
                else
                {
                    // If spanU is 100 and the width is 30, rounding gives 3 repeats, a strip of
                    // 33.3; a count of 2 or 4 replaces it only when it lands closer to 30.
                    int repeats = Math.Max(1, (int)Math.Round(spanU / width));
                    // A neighbouring repeat count may land closer to the current width.
                    double strip = spanU / repeats;
                    foreach (int other in new[] { repeats - 1, repeats + 1 })
                        if (other >= 1 && Math.Abs(spanU / other / width - 1.0) < Math.Abs(strip / width - 1.0))
                            strip = spanU / other;
                    s.ImageWidth = strip;
                }
                double width2 = s.ImageWidth;
                double u = o.Period > 0 ? new Vec2(current.OffsetX, current.OffsetY).Rotated(rad).X
                                        : umin + width2 / 2.0 + Math.Round((spanU / 2.0 - width2 / 2.0) / width2) * width2;
                want = new Vec2(u, (vmin + vmax) / 2.0);
                s.Tile = true;
            }
            else
            {
                // Height is the width times the aspect, so spanV divided by aspect is the width at
                // which the height exactly fills spanV.
                s.ImageWidth = kind == Kind.Cover ? Math.Max(spanU, spanV / aspect)
                                                  : Math.Min(spanU, spanV / aspect);
                want = new Vec2((umin + umax) / 2.0, (vmin + vmax) / 2.0);
            }
            // The centre is rotated back into outline coordinates before it is stored as the
            // offset.
            Vec2 offset = want.Rotated(-rad);
            s.OffsetX = offset.X;
            s.OffsetY = offset.Y;
            return s;
        }

        /// <summary>Height/width from a PNG's IHDR, or 0 if it isn't a readable PNG.</summary>
        public static double PngAspect(byte[] png)
        {
            // Only the first two signature bytes are checked, and 24 bytes are needed to reach the
            // height field.
            if (png == null || png.Length < 24 || png[0] != 0x89 || png[1] != 0x50)
                return 0;
            // IHDR width at offset 16, height at 20 (big-endian).
            int Big(int at) => (png[at] << 24) | (png[at + 1] << 16) | (png[at + 2] << 8) | png[at + 3];
            int w = Big(16), h = Big(20);
            // A zero or negative width, which a read past 2^31 gives, returns 0 as unreadable.
            return w > 0 ? (double)h / w : 0;
        }
    }
}
