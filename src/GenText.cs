using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>Points along writing: every glyph of the text in its font is
    /// flattened to polylines in a local 100-unit em (y-up), scaled so a
    /// capital letter stands Height mm, shifted by the letter spacing and the
    /// alignment of the lines, and optionally wrapped onto an arc.</summary>
    public sealed class GenText : PointGenerator
    {
        const string T = "2 Text";

        [Category(T), DisplayName("Text"), Multiline,
         Description("Several lines: Enter starts a new line.")]
        public string Text { get; set; } = "TEXT";
        [Category(T), DisplayName("Font"), TypeConverter(typeof(FontNameConverter)), Description("An installed font (pick it from the list or type its name).")]
        public string Font { get; set; } = "Arial Black";
        [Category(T), DisplayName("Letter height (mm)"), Description("Height of a capital letter.")]
        public double Height { get; set; } = 20;
        [Category(T), DisplayName("Letter spacing (mm)"), Description("Added between neighbouring letters (negative = tighter).")]
        public double LetterSpacing { get; set; }
        [Browsable(false)]
        public bool Bold { get { return Style == TextStyle.Bold || Style == TextStyle.BoldItalic; } set { if (value && Style == TextStyle.Regular) Style = TextStyle.Bold; } }
        [Category(T), DisplayName("Style"), Description("Regular, Bold, Italic, Bold Italic (a style the font does not have falls back to Regular).")]
        public TextStyle Style { get; set; }
        [Category(T), DisplayName("Arc radius (mm)"),
         Description("0 = straight. Positive: the text follows a circle around a centre below it (like the top of a round label); negative: a centre above it.")]
        public double ArcRadius { get; set; }
        [Category(T), DisplayName("Line spacing"), Description("Distance between the lines' baselines, in letter heights.")]
        public double LineSpacing { get; set; } = 1.6;
        [Category(T), DisplayName("Alignment"), Description("How the lines line up: Left starts them at X, Right ends them there, Centre centres them.")]
        public TextAlign Align { get; set; } = TextAlign.Centre;
        [Category(T), DisplayName("Fill spacing (mm)"),
         Description("Inside: the least distance between the filling points.")]
        public double FillSpacing { get; set; } = 2;
        [Category(T), DisplayName("Points on"),
         Description("Outline: along the letters' outlines. Inside: filling the letters (their holes stay free). Both.")]
        public OutlinePoints On { get; set; }

        public GenText() { Spacing = 1.5; }

        internal override IEnumerable<GenPoint> Points(CreaseFrame f)
        {
            // The page's pattern kernel along the letters, the inside kernel
            // filling them, or both.
            IEnumerable<GenPoint> outline = On == OutlinePoints.Inside
                ? (IEnumerable<GenPoint>)new List<GenPoint>() : base.Points(f);
            IEnumerable<GenPoint> fill = On == OutlinePoints.Outline
                ? (IEnumerable<GenPoint>)new List<GenPoint>()
                : InsideFill.Points(Curves(f).ToList(), FillSpacing, Seed, SizePercent / 100, ShapeAngle, f);
            return outline.Concat(fill).ToList();
        }

        [Browsable(false)]
        public override int HandleCount { get { return 1; } }
        public override Vec2 GetHandle(int i) { return new Vec2(X, Y); }
        public override void SetHandle(int i, Vec2 p)
        {
            X = Math.Round(p.X, 2);
            Y = Math.Round(p.Y, 2);
        }
        public override bool RotateBy(double degrees)
        {
            TextAngle = Normalize(TextAngle + degrees);
            return true;
        }
        /// <summary>
        /// Only the letter height and spacing scale; the anchor X, Y, the arc radius and the fill
        /// spacing keep their values.
        /// </summary>
        public override bool ScaleBy(double k)
        {
            // The letters stand Height mm tall — scaling the mark by k means
            // scaling the height and the letter spacing.
            Height = Math.Round(Height * k, 3);
            LetterSpacing = Math.Round(LetterSpacing * k, 3);
            return true;
        }

        [Category(T), DisplayName("Centre X (mm)")] public double X { get; set; }
        [Category(T), DisplayName("Centre Y (mm)")] public double Y { get; set; }
        [Category(T), DisplayName("Angle (°)")] public double TextAngle { get; set; }

        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f)
        {
            // Empty while the text is blank.
            if (string.IsNullOrEmpty(Text) || Height <= 0) yield break;
            double ta = TextAngle * Math.PI / 180;
            // Turned by the angle and moved to the anchor.
            foreach (var c in Layout(Text, Font, Style, Height, LetterSpacing, LineSpacing, Align, ArcRadius))
            {
                Vec2[] pts = c.pts.Select(p => new Vec2(X, Y) + p.Rotated(ta)).ToArray();
                yield return (pts, c.closed);
            }
        }

        // --- Letter outlines ---------------------------------------------

        /// <summary>The outlines of a text in Regular or Bold: no letter
        /// spacing, the default line spacing, centred, straight.</summary>
        internal static List<(Vec2[] pts, bool closed)> Outline(string text, string font, bool bold, double height)
        {
            return Layout(text, font, bold ? TextStyle.Bold : TextStyle.Regular, height, 0, 1.6, TextAlign.Centre, 0);
        }

        /// <summary>The outline layout with the rest of the page's text
        /// settings: letter spacing, style, line spacing, alignment, and the
        /// arc wrap.</summary>
        internal static List<(Vec2[] pts, bool closed)> Layout(string text, string font, TextStyle textStyle, double height,
            double letterSpacing, double lineSpacing, TextAlign align, double arcRadius)
        {
            var result = new List<(Vec2[], bool)>();
            if (string.IsNullOrEmpty(text) || height <= 0) return result;
            FontFamily ff;
            // A blank name means Arial; a name GDI+ cannot find throws ArgumentException, and the
            // generic sans-serif family is used instead.
            try { ff = new FontFamily(string.IsNullOrWhiteSpace(font) ? "Arial" : font.Trim()); }
            catch (ArgumentException) { ff = new FontFamily(System.Drawing.Text.GenericFontFamilies.SansSerif); }
            // 100-unit em.
            double emSize = 100;
            using (ff)
            {
                FontStyle style = textStyle == TextStyle.BoldItalic ? FontStyle.Bold | FontStyle.Italic
                                  : (textStyle == TextStyle.Italic ? FontStyle.Italic
                                     : (textStyle == TextStyle.Bold ? FontStyle.Bold : FontStyle.Regular));
                // A font may lack a style: fall back inside the family.
                if (!ff.IsStyleAvailable(style)) style = FontStyle.Regular;
                // If Regular is missing as well, Bold is tried, then Italic, so the chosen style
                // is one the family has.
                if (!ff.IsStyleAvailable(style)) style = ff.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Italic;
                // GDI's cell ascent turned into em units, used to move the glyphs' y-down
                // coordinates onto the baseline.
                double ascent = emSize * ff.GetCellAscent(style) / ff.GetEmHeight(style);
                // Cap height from the classic reference glyph.
                var capOutline0 = LetterLoops("H", ff, style, emSize, ascent);
                var h0 = capOutline0.SelectMany(l => l).ToList();
                // The height of the "H" outline is taken as the cap height; 70 em units stand in
                // when the font draws no H.
                double capH = h0.Count > 0 ? h0.Max(p => p.Y) - h0.Min(p => p.Y) : 70;
                // Worked number: with a cap height of 70 units and Height 20 mm, k is about 0.286
                // mm per unit. The floor of 1e-6 avoids dividing by zero.
                double k = height / Math.Max(1e-6, capH);    // model mm per emSize unit
                double space = letterSpacing / k;            // the setting is in mm
                // The line spacing is counted in cap heights and never goes below 0.1, so lines
                // can never lie on top of one another or swap order.
                double lead = Math.Max(0.1, lineSpacing) * capH; // em units per line
                // Lay the lines out left to right with the letter spacing,
                // recording each line's width for the alignment.
                string[] lines = text.Replace("\r", "").Split('\n');
                // A 1×1 bitmap only gives a Graphics to measure text with; nothing is drawn on it.
                using (var bmp = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(bmp))
                using (Font measureFont = new Font(ff, (float)emSize, style, GraphicsUnit.Pixel))
                using (StringFormat sf = (StringFormat)StringFormat.GenericTypographic.Clone())
                {
                    // Measured in the same typographic format as the glyph
                    // outlines; trailing spaces count.
                    double Width(string s) { return s.Length == 0 ? 0d : g.MeasureString(s, measureFont, PointF.Empty, sf).Width; }
                    // The font is sized in pixels at the em size, so measured widths come out in
                    // the same units as the glyph outlines.
                    g.PageUnit = GraphicsUnit.Pixel; // em-size font: device units = em units
                    sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                    // One entry per letter loop: (local outline loop, its line).
                    var letters = new List<(Vec2[] pts, int line)>();
                    var lineWidth = new double[lines.Length];
                    for (int li = 0; li < lines.Length; li++)
                    {
                        string line = lines[li];
                        // A line of n characters gets n − 1 letter gaps; an empty line has width
                        // 0.
                        lineWidth[li] = Width(line) + Math.Max(0, line.Length - 1) * space;
                        for (int i = 0; i < line.Length; i++)
                        {
                            // A space adds no loops; its advance is already part of the widths of
                            // the later prefixes.
                            if (char.IsWhiteSpace(line[i])) continue; // the gap is in the measured width
                            // Each letter is placed at the measured width of the text before it,
                            // so kerning within that prefix is kept, plus one spacing per earlier
                            // character.
                            double x0 = Width(line.Substring(0, i)) + i * space;
                            foreach (var loop in LetterLoops(line[i].ToString(), ff, style, emSize, ascent))
                                letters.Add((loop.Select(p => new Vec2(p.X + x0, p.Y)).ToArray(), li));
                        }
                    }
                    // Text made only of spaces or line breaks gives no outlines.
                    if (letters.Count == 0) return result;
                    double lineShift(int li)
                    {
                        switch (align)
                        {
                            case TextAlign.Left: return 0;
                            case TextAlign.Right: return -lineWidth[li];
                            default: return -lineWidth[li] / 2;
                        }
                    }
                    if (Math.Abs(arcRadius) < 1e-9)
                    {
                        // Straight lines: x shifted per the alignment, lines
                        // stacked downwards in the model mm.
                        double mid = (capH - (lines.Length - 1) * lead) / 2; // vertical centring
                        foreach (var ltr in letters)
                            result.Add((ltr.Item1.Select(p => new Vec2(p.X + lineShift(ltr.line),
                                p.Y - ltr.line * lead - mid) * k).ToArray(), true));
                    }
                    else
                    {
                        // Arc wrap: the distance along a line becomes an angle
                        // on a circle of the wrap radius around a centre below
                        // the text; a negative radius puts the centre up top.
                        double radius = arcRadius / k;
                        // The circle's top touches the middle of the cap height, so angle 0 falls
                        // on the vertical through the anchor. With a negative radius the centre
                        // lies above the text.
                        Vec2 centre = new Vec2(0, -capH / 2 - radius);
                        foreach (var ltr in letters)
                        {
                            // Each later line sits on a circle whose radius is one lead smaller,
                            // so lines nest inward towards the centre.
                            double rl = radius - ltr.line * lead;               // arc descends with the lines
                            if (Math.Abs(rl) < 1e-6) continue;                 // degenerate line
                            result.Add((ltr.Item1.Select(p =>
                            {
                                // The arc length is turned into an angle on that line's circle,
                                // and the glyph's height is added to the radius. The result is
                                // multiplied by k only at the end, because the radius is also in
                                // em units.
                                double a = (p.X + lineShift(ltr.line)) / rl;
                                return (centre + new Vec2(Math.Sin(a), Math.Cos(a)) * (rl + p.Y)) * k;
                            }).ToArray(), true));
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>The glyph's contour loops (flattened, polygons of at least
        /// three corners with the close segment implied) in a y-up local
        /// space: x from the glyph's left edge, y up from the baseline.</summary>
        static List<Vec2[]> LetterLoops(string s, FontFamily ff, FontStyle style, double emSize, double ascent)
        {
            var result = new List<Vec2[]>();
            using (var path = new GraphicsPath())
            using (var mx = new Matrix())
            {
                // GenericTypographic gives outlines with no extra padding, so their x positions
                // match the widths measured in Layout.
                path.AddString(s, ff, (int)style, (float)emSize, new PointF(0, 0), StringFormat.GenericTypographic);
                if (path.PointCount == 0) return result;
                // Curves are flattened into short segments, with a flatness of 0.05 em units.
                path.Flatten(mx, 0.05f);
                PointF[] pts = path.PathPoints;
                byte[] types = path.PathTypes;
                var loop = new List<Vec2>();
                for (int i = 0; i < pts.Length; i++)
                {
                    // A new figure starts a new loop. Loops of fewer than three corners are
                    // dropped here and after a close.
                    if ((types[i] & 0x7) == (byte)PathPointType.Start && loop.Count > 0)
                    { if (loop.Count >= 3) result.Add(loop.ToArray()); loop = new List<Vec2>(); }
                    // GDI's y runs down from the cell's top; the curves are
                    // y-up from the baseline.
                    Vec2 v = new Vec2(pts[i].X, ascent - pts[i].Y);
                    // Points that repeat the one before are skipped, so no loop has a zero-length
                    // edge.
                    if (loop.Count == 0 || (v - loop[loop.Count - 1]).Length > 1e-6) loop.Add(v);
                    if ((types[i] & (byte)PathPointType.CloseSubpath) != 0)
                    { if (loop.Count >= 3) result.Add(loop.ToArray()); loop = new List<Vec2>(); }
                }
                if (loop.Count >= 3) result.Add(loop.ToArray());
            }
            return result;
        }
    }
}
