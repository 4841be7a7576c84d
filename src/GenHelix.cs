/*
 * Places points on a set of helical lines around a periodic face. It keeps Curves for showing the
 * lines, but its own Points lays points straight onto each line rather than going through Along.
 * The spacing along a line is fitted so that a whole number of points makes one turn of the pitch.
 * Stagger slides successive lines along themselves, and the taper runs by height or by line index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace AdvancedSurfaceTools
{
    // Helix: a family of helical lines around a periodic face. 'Lines around' sets how many
    // start around the face; 'Angle' sets how steep they are. Points run along each line,
    // a whole number of them to a turn.
    public sealed class GenHelix : PointGenerator
    {
        [Category("2 Helix"), DisplayName("Lines around"),
            Description("How many helical lines start around the face: a whole number, so they close at the seam.")]
        public int Count { get; set; } = 6;
        [Category("2 Helix"), DisplayName("Angle (°)"),
            Description("The lines' angle against the way around: small = steep turns close to rings, " +
                "large = running along the axis (1 … 89).")]
        public double Angle { get; set; } = 25;
        [Category("2 Helix"), DisplayName("Left-handed"),
            Description("Off: right-handed, as a common thread; on: the other way round.")]
        public bool LeftHanded { get; set; }
        [Category("2 Helix"), DisplayName("Shift"),
            Description("Moves all lines across by this share of their spacing: 0.5 = half way to the next " +
                "line (points between the lines).")]
        public double Shift { get; set; }

        /// <summary>
        /// Each read builds a new CreaseHelix, so Points keeps one in a local.
        /// </summary>
        CreaseHelix Helix => new CreaseHelix { Name = Name, Count = Count, Angle = Angle,
            LeftHanded = LeftHanded, Shift = Shift };

        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f) => Helix.Curves(f);

        internal override IEnumerable<GenPoint> Points(CreaseFrame f)
        {
            // Without a period there is no seam to wrap around, so only a note is left.
            if (f.Period <= 0) { f.Notes.Add(CreaseHelix.Needs(Name)); yield break; }
            if (Spacing < 0.05) { f.Notes.Add(Name + ": spacing below 0.05 mm"); yield break; }
            var helix = Helix;
            var frame = helix.Frame(); Vec2 dir = frame.along, nrm = frame.across;
            int lines = Math.Max(1, Count);
            // Example: Period 100 and Angle 25 give a pitch of about 90.6; Spacing 6 gives 15
            // steps about 6.04 apart, and the note below reports that.
            double pitch = f.Period * Math.Abs(Math.Cos(helix.Radians));   // up the face over one turn
            int step = Math.Max(1, (int)Math.Round(pitch / Spacing));
            double spacing = pitch / step;
            int shiftLines = Stagger ? Math.Max(0, (int)Math.Round(lines / 2.0)) : 0;
            // Example: 6 lines give shiftLines 3 and sigma half a spacing, so each line sits half
            // a spacing along from the one before.
            double sigma = shiftLines * spacing / lines;   // staggering a helix moves along it, not across it
            if (Math.Abs(spacing - Spacing) > 1e-6)
                f.Notes.Add(string.Format("{0}: points {1:0.###} mm apart along the lines ({2} a turn)", Name, spacing, step));
            double ylo = f.PadMin.Y, yhi = f.PadMax.Y;
            int total = 0;
            for (int li = 0; li < lines; li++)
            {
                Vec2 foot = nrm * helix.Offset(li, f.Period);
                // t0 and t1 are the distances along the line where it crosses the pad's bottom and
                // top, swapped below when dir.Y is negative.
                double t0 = (ylo - foot.Y) / dir.Y, t1 = (yhi - foot.Y) / dir.Y;
                if (t0 > t1) { double tx = t0; t0 = t1; t1 = tx; }
                double shift = li * sigma;
                // Points start at the first multiple of the spacing (plus the line's shift) at or
                // past t0, so they stay on a fixed lattice along the line whatever the pad's
                // bounds; total caps the count over all lines.
                for (double t = Math.Ceiling((t0 - shift) / spacing) * spacing + shift; t <= t1 && total < 200000; t += spacing)
                {
                    Vec2 pos = foot + dir * t;
                    if (Jitter > 0)
                    {
                        // The jitter key is the line and the point's lattice index, so a point
                        // keeps its offset when the pad changes.
                        int ti = (int)Math.Round(t / spacing);
                        double ang = 2 * Math.PI * Hash(Seed, li, ti, 1);
                        double rad = Jitter * Math.Sqrt(Hash(Seed, li, ti, 2));
                        pos = pos + new Vec2(Math.Cos(ang), Math.Sin(ang)) * rad;
                    }
                    if (!InFrame(pos, f)) continue;
                    double rot = ShapeAngle + (Rotation == PointRotation.Fixed ? 0.0
                        : Math.Atan2(dir.Y, dir.X) * 180 / Math.PI + (Rotation == PointRotation.AcrossCurve ? 90 : 0));
                    // Taper like the other generators: constant, from Size at the bottom to Size at the
                    // end at the top ('along curve'), or the lines taking over from one another
                    // ('across curves', each line constant along itself).
                    double u = Taper == SizeTaper.AcrossCurves ? (lines > 1 ? (double)li / (lines - 1) : 0.0)
                        : Taper == SizeTaper.AlongCurve ? Math.Max(0.0, Math.Min(1.0, (pos.Y - f.Min.Y) / Math.Max(1e-9, f.Max.Y - f.Min.Y))) : 0.0;
                    yield return new GenPoint { P = pos, Angle = rot,
                        Scale = (SizePercent + (SizeEndPercent - SizePercent) * u) / 100.0 };
                    total++;
                }
            }
        }
    }
}
