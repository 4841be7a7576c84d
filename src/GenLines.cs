/*
 * Lays parallel lines, straight or waving, over the surface by handing its line settings to a
 * CreaseLines. The inherited Points then spaces points along each line it returns.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace AdvancedSurfaceTools
{
    // Lines: parallel lines across the surface, straight or waving.
    public sealed class GenLines : PointGenerator
    {
        /// <summary>
        /// This sets the distance between lines, while the inherited Spacing sets the distance
        /// between points along each line.
        /// </summary>
        [Category("2 Lines"), DisplayName("Line spacing (mm)"), Description("Distance between neighbouring lines (fitted so a whole number goes around a closed surface).")]
        public double LineSpacing { get; set; } = 6;
        [Category("2 Lines"), DisplayName("Direction (°)"), Description("0 = left–right (rings around a vase), 90 = up–down.")]
        public double Direction { get; set; }
        [Category("2 Lines"), DisplayName("Shift (mm)"), Description("Moves all lines across their direction.")]
        public double Shift { get; set; }
        [Category("2 Lines"), DisplayName("Wave amplitude (mm)"), Description("0 = straight lines; otherwise each line waves across by up to this much.")]
        public double Amplitude { get; set; }
        [Category("2 Lines"), DisplayName("Wavelength (mm)")]
        public double Wavelength { get; set; } = 20;
        [Category("2 Lines"), DisplayName("Phase (°)")]
        public double Phase { get; set; }
        [Category("2 Lines"), DisplayName("Phase step (°)"), Description("Phase added from one line to the next (180 = alternating).")]
        public double PhaseStep { get; set; }

        /// <summary>
        /// Each call builds a fresh CreaseLines from the current settings and takes its curves.
        /// </summary>
        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f) =>
            new CreaseLines { Name = Name, Spacing = LineSpacing, Angle = Direction, Shift = Shift,
                Amplitude = Amplitude, Wavelength = Wavelength, Phase = Phase, PhaseStep = PhaseStep }.Curves(f);
    }
}
