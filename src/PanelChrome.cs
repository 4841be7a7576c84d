/*
 * Provides the task pane's shared drawing: flat tool strips, vector glyphs drawn on a 16-unit grid
 * and rasterised per size, a colour legend for the viewport, embedded brand images, command icons
 * read from disk, owner-drawn icon lists and header controls. Bar picks an icon side from the
 * strip's font and stores it in ImageScalingSize. With and IconOnly read that size back, so every
 * glyph on one strip comes from the same cache size. Glyph, Logo, SuiteIcon and ToolIcon each keep
 * a static cache, so callers asking for the same key get the same Image instance. Failures while
 * loading images or drawing list items are passed to Log.Warn and end in null or a partly drawn
 * row, not in a thrown exception.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Shared look for the task pane: toolbar bar, vector glyphs, and header logo.
    /// </summary>
    internal static class PanelChrome
    {
        /// <summary>
        /// Fixed palette used across the class. BarBack and Line also feed the renderer's colour
        /// table and the Rule divider, while Ink and Accent colour the glyph pens and brushes.
        /// </summary>
        internal static readonly Color BarBack = Color.FromArgb(250, 250, 250);
        internal static readonly Color Line = Color.FromArgb(226, 226, 226);
        internal static readonly Color Muted = Color.FromArgb(110, 110, 110);
        internal static readonly Color Ink = Color.FromArgb(60, 64, 70);
        internal static readonly Color ChipBack = Color.FromArgb(246, 246, 246);
        internal static readonly Color ChipLine = Color.FromArgb(214, 214, 214);
        internal static readonly Color WarnBack = Color.FromArgb(255, 244, 226);
        internal static readonly Color WarnLine = Color.FromArgb(231, 180, 106);
        internal static readonly Color WarnText = Color.FromArgb(138, 75, 0);
        internal static readonly Color ErrorBack = Color.FromArgb(253, 236, 236);
        internal static readonly Color ErrorLine = Color.FromArgb(225, 150, 150);
        internal static readonly Color ErrorText = Color.FromArgb(155, 28, 28);
        internal static readonly Color Accent = Color.FromArgb(38, 104, 178);

        internal static ToolStrip Bar()
        {
            // Flow layout lets items wrap onto more rows when the pane is narrow, and AutoSize
            // lets the strip grow in height to hold them. The hidden grip and the shared renderer
            // give the strip its flat look.
            ToolStrip strip = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top, Renderer = FlatRenderer.Instance,
                BackColor = BarBack, Padding = new Padding(4, 1, 4, 1),
                LayoutStyle = ToolStripLayoutStyle.Flow, AutoSize = true
            };
            // The side is stored in ImageScalingSize here because With and IconOnly read its
            // Height to choose the glyph size to rasterise.
            int size = IconSize(strip.Font);
            strip.ImageScalingSize = new Size(size, size);
            return strip;
        }

        /// <summary>Icon side, scaled with the DPI-adjusted font.</summary>
        internal static int IconSize(Font font)
        {
            // The side follows the font height but never drops below 16 pixels. A 12-pixel font
            // gives 13.2, which rounds to 13 and is then raised to 16; a 20-pixel font gives 22.
            return Math.Max(16, (int)Math.Round(font.Height * 1.10));
        }

        /// <summary>
        /// One renderer instance is shared by every Bar. It keeps the professional renderer's
        /// layout, swaps in its own colours, and replaces how the strip's border and background are
        /// painted.
        /// </summary>
        private sealed class FlatRenderer : ToolStripProfessionalRenderer
        {
            internal static readonly FlatRenderer Instance = new FlatRenderer();

            private sealed class Colours : ProfessionalColorTable
            {
                /// <summary>
                /// With UseSystemColors off, the overrides below are used instead of colours taken
                /// from the Windows theme.
                /// </summary>
                public Colours() { UseSystemColors = false; }
                /// <summary>
                /// All three gradient stops return BarBack, so the strip's gradient paints as a
                /// flat fill.
                /// </summary>
                public override Color ToolStripGradientBegin { get { return BarBack; } }
                public override Color ToolStripGradientMiddle { get { return BarBack; } }
                public override Color ToolStripGradientEnd { get { return BarBack; } }
                public override Color ToolStripBorder { get { return Line; } }
                public override Color SeparatorDark { get { return Color.FromArgb(208, 208, 208); } }
                public override Color SeparatorLight { get { return BarBack; } }
                public override Color ButtonSelectedHighlight { get { return Color.FromArgb(229, 241, 251); } }
                public override Color ButtonSelectedGradientBegin { get { return Color.FromArgb(229, 241, 251); } }
                public override Color ButtonSelectedGradientMiddle { get { return Color.FromArgb(229, 241, 251); } }
                public override Color ButtonSelectedGradientEnd { get { return Color.FromArgb(229, 241, 251); } }
                public override Color ButtonSelectedBorder { get { return Color.FromArgb(160, 196, 232); } }
                public override Color ButtonPressedGradientBegin { get { return Color.FromArgb(204, 228, 247); } }
                public override Color ButtonPressedGradientMiddle { get { return Color.FromArgb(204, 228, 247); } }
                public override Color ButtonPressedGradientEnd { get { return Color.FromArgb(204, 228, 247); } }
                public override Color ButtonPressedBorder { get { return Color.FromArgb(120, 170, 220); } }
                public override Color ButtonCheckedGradientBegin { get { return Color.FromArgb(204, 228, 247); } }
                public override Color ButtonCheckedGradientMiddle { get { return Color.FromArgb(204, 228, 247); } }
                public override Color ButtonCheckedGradientEnd { get { return Color.FromArgb(204, 228, 247); } }
                public override Color MenuItemSelected { get { return Color.FromArgb(229, 241, 251); } }
                public override Color MenuItemBorder { get { return Color.FromArgb(160, 196, 232); } }
                public override Color MenuItemSelectedGradientBegin { get { return Color.FromArgb(229, 241, 251); } }
                public override Color MenuItemSelectedGradientEnd { get { return Color.FromArgb(229, 241, 251); } }
                public override Color MenuItemPressedGradientBegin { get { return Color.FromArgb(240, 240, 240); } }
                public override Color MenuItemPressedGradientEnd { get { return Color.FromArgb(240, 240, 240); } }
            }

            /// <summary>
            /// RoundedEdges is off so the strip keeps square corners, which match the single bottom
            /// line drawn below.
            /// </summary>
            private FlatRenderer() : base(new Colours()) { RoundedEdges = false; }

            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
            {
                // Drop-down menus keep the base border so they still show a frame; only the strip
                // itself gets the flat treatment.
                if (e.ToolStrip is ToolStripDropDown) { base.OnRenderToolStripBorder(e); return; }
                using (Pen pen = new Pen(Line))
                {
                    // Instead of a full border, one line is drawn along the bottom pixel row,
                    // separating the bar from the content docked beneath it.
                    e.Graphics.DrawLine(pen, 0, e.ToolStrip.Height - 1, e.ToolStrip.Width, e.ToolStrip.Height - 1);
                }
            }

            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
            {
                // Drop-downs again use the base painting; the strip itself gets a plain BarBack
                // fill over only the affected bounds.
                if (e.ToolStrip is ToolStripDropDown) { base.OnRenderToolStripBackground(e); return; }
                using (SolidBrush brush = new SolidBrush(BarBack))
                {
                    e.Graphics.FillRectangle(brush, e.AffectedBounds);
                }
            }
        }

        /// <summary>
        /// Fluent extension for building items. The glyph is drawn at the strip's ImageScalingSize
        /// height, so it matches the icon side that Bar chose.
        /// </summary>
        internal static T With<T>(this T item, PanelGlyph glyph, ToolStrip bar) where T : ToolStripItem
        {
            item.Image = Glyph(glyph, bar.ImageScalingSize.Height);
            item.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            // Scaling is off because the bitmap is already exactly the target size; letting the
            // strip rescale it would resample the rasterised strokes.
            item.ImageScaling = ToolStripItemImageScaling.None;
            return item;
        }

        /// <summary>
        /// Shows the image only. AutoToolTip is off so the item's Text is not turned into a tooltip
        /// automatically, which leaves ToolTipText as the only tooltip source.
        /// </summary>
        internal static T IconOnly<T>(this T item, PanelGlyph glyph, ToolStrip bar) where T : ToolStripItem
        {
            With(item, glyph, bar);
            item.DisplayStyle = ToolStripItemDisplayStyle.Image;
            item.AutoToolTip = false;
            return item;
        }

        /// <summary>
        /// Cache keyed by glyph and pixel side. Entries are added on first request and never
        /// removed, so one glyph used at two sizes holds two bitmaps.
        /// </summary>
        private static readonly Dictionary<Tuple<PanelGlyph, int>, Bitmap> _glyphs =
            new Dictionary<Tuple<PanelGlyph, int>, Bitmap>();

        internal static Bitmap Glyph(PanelGlyph glyph, int size)
        {
            Bitmap cached;
            // On a hit, the caller gets the same Bitmap instance that every earlier caller
            // received, so callers share it and do not own a copy.
            if (_glyphs.TryGetValue(Tuple.Create(glyph, size), out cached))
            {
                return cached;
            }
            Bitmap bitmap = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                // Glyphs are designed on a 16-by-16 grid, and this transform maps the grid onto
                // the bitmap. At size 24 the scale is 1.5, so the grid point (8, 8) lands at pixel
                // (12, 12). Pen widths scale too, so strokes get thicker at larger sizes.
                float scale = size / 16f;
                g.ScaleTransform(scale, scale);
                DrawGlyph(g, glyph);
            }
            // The key is a new tuple, but Tuple compares by value, so later lookups with an equal
            // glyph and size find this entry.
            _glyphs[Tuple.Create(glyph, size)] = bitmap;
            return bitmap;
        }

        private static void DrawGlyph(Graphics g, PanelGlyph glyph)
        {
            // The Ink pen draws neutral outlines and accentPen draws the highlighted strokes. dot
            // fills solid accent marks, and soft fills a translucent accent tint. All coordinates
            // below are in 16-unit grid space.
            using (Pen pen = new Pen(Ink, 1.3f)
                   { LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
                     StartCap = System.Drawing.Drawing2D.LineCap.Round,
                     EndCap = System.Drawing.Drawing2D.LineCap.Round })
            using (Pen accentPen = new Pen(Accent, 1.4f)
                   { LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
                     StartCap = System.Drawing.Drawing2D.LineCap.Round,
                     EndCap = System.Drawing.Drawing2D.LineCap.Round })
            using (SolidBrush dot = new SolidBrush(Accent))
            using (SolidBrush soft = new SolidBrush(Color.FromArgb(60, Accent)))
            {
                // A glyph value with no case draws nothing; the fully transparent bitmap is still
                // cached and returned.
                switch (glyph)
                {
                    case PanelGlyph.Presets:
                        PointF[] star = new PointF[10];
                        for (int i = 0; i < 10; i++)
                        {
                            // Ten vertices, 36 degrees apart and starting straight up, alternate
                            // between outer radius 6.5 and inner radius 2.8 to form a five-pointed
                            // star. Its centre sits at y 8.6, slightly below the grid centre.
                            double angle = -Math.PI / 2 + i * Math.PI / 5;
                            double r = i % 2 == 0 ? 6.5 : 2.8;
                            star[i] = new PointF(8f + (float)(r * Math.Cos(angle)), 8.6f + (float)(r * Math.Sin(angle)));
                        }
                        g.FillPolygon(soft, star);
                        g.DrawPolygon(accentPen, star);
                        break;
                    case PanelGlyph.File:
                        g.DrawLines(pen, new[] { new PointF(10, 2), new PointF(4, 2), new PointF(4, 14), new PointF(12.5f, 14), new PointF(12.5f, 4.5f), new PointF(10, 2), new PointF(10, 4.5f), new PointF(12.5f, 4.5f) });
                        g.DrawLine(accentPen, 6, 8, 10.5f, 8);
                        g.DrawLine(accentPen, 6, 10.8f, 10.5f, 10.8f);
                        break;
                    case PanelGlyph.Fit:
                        // Each tuple holds a corner position and the signs of the directions
                        // pointing into the square. Each bracket's two arms therefore run 3.5
                        // units inward from its corner, one along each axis.
                        foreach (var corner in new[] { Tuple.Create(2f, 2f, 1, 1), Tuple.Create(14f, 2f, -1, 1), Tuple.Create(2f, 14f, 1, -1), Tuple.Create(14f, 14f, -1, -1) })
                        {
                            float x = corner.Item1, y = corner.Item2; int dx = corner.Item3, dy = corner.Item4;
                            g.DrawLines(pen, new[] { new PointF(x, y + dy * 3.5f), new PointF(x, y), new PointF(x + dx * 3.5f, y) });
                        }
                        g.DrawRectangle(accentPen, 5.5f, 5.5f, 5f, 5f);
                        g.DrawLine(accentPen, 8, 5.5f, 8, 10.5f);
                        g.DrawLine(accentPen, 5.5f, 8, 10.5f, 8);
                        break;
                    case PanelGlyph.FitView:
                        g.DrawEllipse(pen, 3, 3, 7.5f, 7.5f);
                        g.DrawLine(pen, 9.5f, 9.5f, 13.5f, 13.5f);
                        g.FillEllipse(soft, 4.3f, 4.3f, 5f, 5f);
                        break;
                    case PanelGlyph.Generator:
                        g.DrawBezier(pen, 2, 12, 5, 2, 10, 14, 14, 4);
                        foreach (PointF p in new[] { new PointF(2.6f, 10.6f), new PointF(6.2f, 7.4f), new PointF(9.8f, 9.2f), new PointF(13.2f, 5.6f) })
                        {
                            g.FillEllipse(dot, p.X - 1.6f, p.Y - 1.6f, 3.2f, 3.2f);
                        }
                        break;
                    case PanelGlyph.Modifier:
                        g.DrawEllipse(accentPen, 1.5f, 7, 2.5f, 2.5f);
                        g.DrawEllipse(accentPen, 5.5f, 5.8f, 4.5f, 4.5f);
                        g.DrawEllipse(accentPen, 10.5f, 5.4f, 4.8f, 4.8f);
                        g.DrawLine(pen, 1.5f, 14, 14.5f, 14);
                        break;
                    case PanelGlyph.KeepOut:
                        g.DrawEllipse(pen, 2.5f, 2.5f, 11f, 11f);
                        g.DrawLine(accentPen, 4.5f, 11.5f, 11.5f, 4.5f);
                        g.DrawLine(accentPen, 6.5f, 13, 13, 6.5f);
                        g.DrawLine(accentPen, 3, 9.5f, 9.5f, 3);
                        break;
                    case PanelGlyph.Follow:
                        g.DrawLine(pen, 2, 14, 14, 14);
                        g.DrawBezier(accentPen, 2, 11, 6, 9, 10, 9, 14, 11);
                        g.DrawBezier(accentPen, 2, 7, 6, 4.5f, 10, 4.5f, 14, 7);
                        break;
                    case PanelGlyph.Remove:
                        g.DrawLine(pen, 3, 4.5f, 13, 4.5f);
                        g.DrawLines(pen, new[] { new PointF(6, 4.5f), new PointF(6.5f, 2.5f), new PointF(9.5f, 2.5f), new PointF(10, 4.5f) });
                        g.DrawLines(pen, new[] { new PointF(4.3f, 4.5f), new PointF(5, 14), new PointF(11, 14), new PointF(11.7f, 4.5f) });
                        g.DrawLine(accentPen, 7, 7, 7, 11.5f);
                        g.DrawLine(accentPen, 9, 7, 9, 11.5f);
                        break;
                    case PanelGlyph.Up:
                    case PanelGlyph.Down:
                        // dir sets which way the chevron points. For Up, the ends sit at y 10.5
                        // and the tip at 5.5, so it points up; Down mirrors these points about y
                        // 8.
                        float dir = glyph == PanelGlyph.Up ? 1 : -1;
                        float mid = 8;
                        g.DrawLines(pen, new[] { new PointF(3.5f, mid + dir * 2.5f), new PointF(8, mid - dir * 2.5f), new PointF(12.5f, mid + dir * 2.5f) });
                        break;
                    case PanelGlyph.Image:
                        g.DrawRectangle(pen, 2, 3, 12, 10);
                        g.FillPolygon(soft, new[] { new PointF(2.5f, 12.5f), new PointF(7, 7), new PointF(10, 10), new PointF(11.5f, 8.5f), new PointF(13.5f, 12.5f) });
                        g.DrawLines(accentPen, new[] { new PointF(2.5f, 12.5f), new PointF(7, 7), new PointF(10, 10), new PointF(11.5f, 8.5f), new PointF(13.5f, 12.5f) });
                        g.FillEllipse(dot, 10, 4.5f, 2.4f, 2.4f);
                        break;
                    case PanelGlyph.Creases:
                        g.DrawLines(accentPen, new[] { new PointF(2, 11), new PointF(5, 5), new PointF(8, 11), new PointF(11, 5), new PointF(14, 11) });
                        g.DrawLine(pen, 2, 14, 14, 14);
                        break;
                    case PanelGlyph.Sketch:
                        g.DrawLines(pen, new[] { new PointF(3, 13), new PointF(3.6f, 10), new PointF(11, 2.6f), new PointF(13.4f, 5), new PointF(6, 12.4f), new PointF(3, 13) });
                        g.DrawLine(accentPen, 9.5f, 4.1f, 11.9f, 6.5f);
                        break;
                    case PanelGlyph.Eye:
                        g.DrawBezier(pen, 1.5f, 8, 4.5f, 3.5f, 11.5f, 3.5f, 14.5f, 8);
                        g.DrawBezier(pen, 1.5f, 8, 4.5f, 12.5f, 11.5f, 12.5f, 14.5f, 8);
                        g.FillEllipse(dot, 5.8f, 5.8f, 4.4f, 4.4f);
                        break;
                    case PanelGlyph.EyeOff:
                        // EyeOff uses its own lighter pen instead of Ink, so its closed-eye curve
                        // and lashes look faded next to the other glyphs.
                        using (Pen faint = new Pen(Color.FromArgb(170, 170, 170), 1.3f)
                               { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                        {
                            g.DrawBezier(faint, 1.5f, 7, 4.5f, 11, 11.5f, 11, 14.5f, 7);
                            g.DrawLine(faint, 4, 9.6f, 3, 11.5f);
                            g.DrawLine(faint, 8, 10.2f, 8, 12.5f);
                            g.DrawLine(faint, 12, 9.6f, 13, 11.5f);
                        }
                        break;
                    case PanelGlyph.Duplicate:
                        g.DrawRectangle(pen, 2.5f, 2.5f, 8, 8);
                        // The white fill hides the part of the back square that lies under the
                        // front one, so the two squares read as stacked.
                        g.FillRectangle(Brushes.White, 5.5f, 5.5f, 8, 8);
                        g.DrawRectangle(accentPen, 5.5f, 5.5f, 8, 8);
                        break;
                    case PanelGlyph.SourcePoint:
                        g.FillEllipse(dot, 6, 6, 4, 4);
                        g.DrawEllipse(accentPen, 3.5f, 3.5f, 9, 9);
                        using (Pen ring = new Pen(Color.FromArgb(110, Accent), 1.1f))
                            g.DrawEllipse(ring, 1, 1, 14, 14);
                        break;
                    case PanelGlyph.SourceCircle:
                        g.FillEllipse(soft, 1.5f, 1.5f, 13, 13);
                        g.FillEllipse(dot, 4, 4, 8, 8);
                        break;
                    case PanelGlyph.SourceRect:
                        g.FillRectangle(soft, 2, 3.5f, 12, 9);
                        g.DrawRectangle(accentPen, 2, 3.5f, 12, 9);
                        break;
                    case PanelGlyph.SourcePolygon:
                        PointF[] poly = new[] { new PointF(3, 12.5f), new PointF(2.5f, 5), new PointF(8.5f, 2), new PointF(14, 6.5f), new PointF(11, 13.5f) };
                        g.FillPolygon(soft, poly); g.DrawPolygon(accentPen, poly);
                        foreach (PointF p in poly)
                            g.FillEllipse(dot, p.X - 1.3f, p.Y - 1.3f, 2.6f, 2.6f);
                        break;
                    case PanelGlyph.SourceLine:
                        g.DrawLine(accentPen, 3, 12.5f, 13, 3.5f);
                        g.FillEllipse(dot, 1.5f, 11, 3.2f, 3.2f); g.FillEllipse(dot, 11.5f, 2, 3.2f, 3.2f);
                        break;
                    case PanelGlyph.SourceCurve:
                        g.DrawBezier(accentPen, 2, 12, 5, 1, 11, 15, 14, 4);
                        foreach (PointF p in new[] { new PointF(2, 12), new PointF(8, 8), new PointF(14, 4) })
                            g.FillEllipse(dot, p.X - 1.6f, p.Y - 1.6f, 3.2f, 3.2f);
                        break;
                    case PanelGlyph.SourceGradient:
                        // The gradient runs along x from solid Accent at 2 to fully transparent
                        // Accent at 14, the same horizontal span as the rectangle.
                        using (System.Drawing.Drawing2D.LinearGradientBrush brush = new System.Drawing.Drawing2D.LinearGradientBrush(new PointF(2, 0), new PointF(14, 0), Accent, Color.FromArgb(0, Accent)))
                            g.FillRectangle(brush, 2, 3.5f, 12, 9);
                        g.DrawRectangle(pen, 2, 3.5f, 12, 9);
                        break;
                    case PanelGlyph.SourceEdge:
                        g.DrawRectangle(pen, 1.5f, 1.5f, 13, 13);
                        g.DrawRectangle(accentPen, 4.2f, 4.2f, 7.6f, 7.6f);
                        g.FillRectangle(soft, 1.5f, 1.5f, 13, 2.7f); g.FillRectangle(soft, 1.5f, 11.8f, 13, 2.7f);
                        g.FillRectangle(soft, 1.5f, 4.2f, 2.7f, 7.6f); g.FillRectangle(soft, 11.8f, 4.2f, 2.7f, 7.6f);
                        break;
                    case PanelGlyph.SourceNoise:
                        g.FillEllipse(dot, 2, 2.5f, 5, 5); g.FillEllipse(soft, 9, 1.5f, 5, 4);
                        g.FillEllipse(soft, 2.5f, 9.5f, 4, 4); g.FillEllipse(dot, 8.5f, 8, 6, 6);
                        break;
                    case PanelGlyph.SourceFormula:
                        // The font size is given in pixels, and under the scale transform those
                        // are grid units, so the text grows with the bitmap like the strokes do.
                        using (Font small = new Font(FontFamily.GenericSerif, 9.5f, FontStyle.Italic, GraphicsUnit.Pixel))
                        using (SolidBrush text = new SolidBrush(Accent))
                            g.DrawString("f(x)", small, text, -0.5f, 2.5f);
                        break;
                    case PanelGlyph.SourcePart:
                        g.DrawBezier(pen, 1.5f, 13, 5, 6, 11, 6, 14.5f, 13); g.DrawLine(accentPen, 4, 10.3f, 2.5f, 6.5f);
                        g.DrawLine(accentPen, 8, 8.3f, 8, 3); g.DrawLine(accentPen, 12, 10.3f, 13.5f, 6.5f);
                        break;
                    case PanelGlyph.SourceGenCurves:
                        g.DrawLine(pen, 2, 5, 14, 5); g.DrawLine(pen, 2, 11, 14, 11);
                        g.FillRectangle(soft, 2, 3, 12, 4); g.FillRectangle(soft, 2, 9, 12, 4);
                        break;
                    case PanelGlyph.Recipe:
                        g.DrawLine(pen, 2.5f, 13.5f, 10, 6);
                        g.DrawLine(accentPen, 12, 1.5f, 12, 5.5f);
                        g.DrawLine(accentPen, 10, 3.5f, 14, 3.5f);
                        g.FillEllipse(dot, 4, 2, 2, 2); g.FillEllipse(dot, 13, 8, 2, 2);
                        break;
                    case PanelGlyph.Paint:
                        g.DrawLine(pen, 13.5f, 2.5f, 7.5f, 8.5f);
                        g.FillEllipse(dot, 3, 8.5f, 5.5f, 5.5f);
                        break;
                }
            }
        }

        /// <summary>Colour legend for the overlays, drawn inside the viewport.</summary>
        internal static void DrawLegend(Graphics g, Font font, Size client, IList<LegendEntry> entries, int bottomGap = 0)
        {
            // Nothing is drawn when there are no entries or the client is narrower than 120
            // pixels. The swatch side, row height and spacing all derive from the font height, so
            // the card scales with DPI.
            if (entries == null || entries.Count == 0 || client.Width < 120) return;
            const int pad = 4;
            int sw = Math.Max(9, font.Height - 4);
            const int gap = 8;
            // With a font 15 pixels high, the swatch side is 11 and the row is 15 + 8 - 2 = 21
            // pixels tall.
            int rowH = font.Height + 2 * pad - 2;
            // Fit the entries that fit, left to right.
            List<int> widths = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(entries,
                en => sw + 4 + TextRenderer.MeasureText(g, en.Text, font, Size.Empty, TextFormatFlags.NoPadding).Width));
            // Each width is the swatch, a 4-pixel space and the measured text. total starts at the
            // left padding and grows by each accepted entry plus the gap before it.
            int total = pad;
            int shown = 0;
            for (; shown < entries.Count; shown++)
            {
                int w = widths[shown] + (shown > 0 ? gap : 0);
                // An entry is accepted only while the card, right padding included, fits within
                // the client width minus 16. Example: a 200-pixel client gives a limit of 184,
                // with widths 60, 70 and 60. The first entry reaches 68. The second reaches 64 +
                // 78 + 4 = 146. The third would reach 142 + 68 + 4 = 214, so two entries show.
                // Once one entry fails, all later ones are dropped, even narrower ones.
                if (total + w + pad > client.Width - 16) break;
                total += w;
            }
            // If even the first entry does not fit, the legend is left out entirely instead of
            // being drawn clipped.
            if (shown == 0) return;
            // The card sits 8 pixels from the left edge and 6 above the bottom edge, raised
            // further by bottomGap pixels.
            Rectangle card = new Rectangle(8, client.Height - rowH - 6 - bottomGap, total + pad, rowH);
            // The caller's smoothing mode is saved here and restored at the end, so switching
            // antialiasing off for crisp card edges does not affect later drawing on the same
            // Graphics. The swatch ellipses are also drawn with antialiasing off.
            var mode = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            using (SolidBrush back = new SolidBrush(Color.FromArgb(232, 255, 255, 255)))
            using (Pen border = new Pen(Color.FromArgb(229, 229, 229)))
            {
                g.FillRectangle(back, card);
                g.DrawRectangle(border, card);
            }
            int x = card.X + pad;
            // Swatches are centred vertically in the row, while the text is placed from the top
            // padding.
            int y = card.Y + (rowH - sw) / 2;
            for (int i = 0; i < shown; i++)
            {
                LegendEntry en = entries[i];
                Rectangle swatch = new Rectangle(x, y, sw, sw);
                // Outline entries draw a ring inset by one pixel, dotted when Dotted is set; all
                // other entries fill the whole swatch square.
                if (en.Outline)
                {
                    using (Pen outline = new Pen(en.Colour, 1.5f)
                           { DashStyle = en.Dotted ? System.Drawing.Drawing2D.DashStyle.Dot : System.Drawing.Drawing2D.DashStyle.Solid })
                        g.DrawEllipse(outline, swatch.X + 1, swatch.Y + 1, swatch.Width - 2, swatch.Height - 2);
                }
                else using (SolidBrush fill = new SolidBrush(en.Colour))
                    g.FillRectangle(fill, swatch);
                TextRenderer.DrawText(g, en.Text, font, new Point(x + sw + 4, card.Y + pad - 1), Color.FromArgb(68, 68, 68), TextFormatFlags.NoPadding);
                // x advances by the same width plus gap used in the fitting loop, so the drawn
                // items match the measured card width.
                x += widths[i] + gap;
            }
            g.SmoothingMode = mode;
        }

        /// <summary>
        /// One legend item. The constructor defaults Outline to true, so a filled square swatch has
        /// to be asked for explicitly.
        /// </summary>
        internal struct LegendEntry
        {
            public Color Colour;
            public bool Outline;
            public bool Dotted;
            public string Text;

            public LegendEntry(Color colour, string text, bool outline = true, bool dotted = false)
            {
                Colour = colour; Text = text; Outline = outline; Dotted = dotted;
            }
        }

        // ----- Logos -----

        private static Image _logo;
        private static Image _suiteIcon;

        /// <summary>The header lockup.</summary>
        internal static Image Logo
        {
            // The image loads on first read. A failed load stores null, so the ?? tries again on
            // every later read until a load succeeds; SuiteIcon works the same way.
            get { return _logo ?? (_logo = Resource("logo-suite.png")); }
        }

        /// <summary>The square suite mark.</summary>
        internal static Image SuiteIcon
        {
            get { return _suiteIcon ?? (_suiteIcon = Resource("icon-suite.png")); }
        }

        /// <summary>
        /// Reads the embedded resource named AdvancedSurfaceTools.Brand. followed by the given
        /// name. A missing resource or any exception yields null, so callers must handle null.
        /// </summary>
        private static Image Resource(string name)
        {
            try
            {
                using (System.IO.Stream stream = typeof(PanelChrome).Assembly
                    .GetManifestResourceStream("AdvancedSurfaceTools.Brand." + name))
                {
                    if (stream == null) return null;
                    // Image.FromStream needs its stream for as long as the image lives. A Bitmap
                    // copy is returned here so that both the stream and the first image can be
                    // disposed.
                    using (Image loaded = Image.FromStream(stream)) return new Bitmap(loaded);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Task Pane", "brand image " + name + " not read", ex);
                return null;
            }
        }

        // ----- Tool icons -----

        private static readonly Dictionary<int, Image> _toolIcons = new Dictionary<int, Image>();

        /// <summary>The command icon at <paramref name="px"/> square or larger, else the
        /// last one listed; null where none is installed.</summary>
        internal static Image ToolIcon(int index, int px)
        {
            Image icon;
            // Results are cached per index, null included, so a command with no usable icon is
            // looked up on disk only once. px is not part of the key, so a later call asking for
            // another size gets whatever the first call chose.
            if (_toolIcons.TryGetValue(index, out icon)) return icon;
            try
            {
                string[] files = AddIn.IconFiles(index);
                // Takes the first file, in the listed order, whose size from its name is at least
                // px; otherwise it takes the last file. With Icon_16, Icon_20 and Icon_32 listed
                // in that order, px 18 picks Icon_20 and px 40 falls back to Icon_32. A null list
                // leaves chosen null.
                string chosen = files?.FirstOrDefault(f => SizeOf(f) >= px) ?? files?.LastOrDefault();
                // A listed file that is not on disk is skipped, which leaves icon null.
                if (chosen != null && System.IO.File.Exists(chosen))
                    // Through memory: Image.FromFile keeps the file open all session.
                    using (var ms = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(chosen)))
                    using (Image loaded = Image.FromStream(ms)) icon = new Bitmap(loaded);
            }
            catch (Exception ex) { Log.Warn("Task Pane", "tool icon not read", ex); }
            // This line is also reached after a caught exception, so a failed read is cached as
            // null as well.
            _toolIcons[index] = icon;
            return icon;
        }

        /// <summary>The pixel size an icon carries in its name after the last underscore
        /// (Icon_20.png is the 20px one); 0 where the name offers none.</summary>
        private static int SizeOf(string file)
        {
            // Parses the text after the last underscore of the name without its extension.
            // Tool_32.png gives 32. A name with no underscore, or with a non-numeric tail, gives
            // 0, so for any positive px such a file can only be picked as the last-file fallback.
            string name = System.IO.Path.GetFileNameWithoutExtension(file);
            int cut = name.LastIndexOf('_');
            int px;
            return cut < 0 || !int.TryParse(name.Substring(cut + 1), out px) ? 0 : px;
        }

        // ----- Lists -----

        /// <summary>Draws list entries as an icon plus text.</summary>
        internal static void IconList(ListBox list, Func<object, PanelGlyph?> glyphOf)
        {
            // Fixed owner-draw gives every row the same height. The height must cover both the
            // text line plus 4 and the icon side plus 2; a 20-pixel font gives max(24, 22 + 2) =
            // 24.
            list.DrawMode = DrawMode.OwnerDrawFixed;
            list.ItemHeight = Math.Max(list.Font.Height + 4, IconSize(list.Font) + 2);
            list.BorderStyle = BorderStyle.None;
            // Each call adds another DrawItem handler, so IconList should be called once per list;
            // a second call paints every item twice.
            list.DrawItem += (_, e) =>
            {
                // Exceptions inside the handler, including any from glyphOf, are passed to
                // Log.Warn and not rethrown, so a failure on one item does not stop the rest of
                // the list painting.
                try
                {
                    // DrawItem can arrive with index -1, such as when the list is empty; that case
                    // and any out-of-range index only paint the background.
                    if (e.Index < 0 || e.Index >= list.Items.Count) { e.DrawBackground(); return; }
                    // Selected rows get the same colour as the toolbar's pressed and checked
                    // buttons; other rows use the list's own background colour.
                    using (SolidBrush back = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(204, 228, 247) : list.BackColor))
                        e.Graphics.FillRectangle(back, e.Bounds);
                    object item = list.Items[e.Index];
                    string text = list.GetItemText(item);
                    int x = e.Bounds.X + 6;
                    int side = IconSize(list.Font);
                    // glyphOf may return null for an item, which leaves out the icon and starts
                    // the text at the left inset. A glyph is centred vertically and moves the text
                    // right by its side plus 6.
                    PanelGlyph? glyph = glyphOf(item);
                    if (glyph != null)
                    {
                        e.Graphics.DrawImage(Glyph(glyph.Value, side),
                            x, e.Bounds.Y + (e.Bounds.Height - side) / 2, side, side);
                        x += side + 6;
                    }
                    // Items whose display text contains the marker "— not used" are drawn in the
                    // system grey text colour instead of the list's fore colour.
                    bool muted = text.Contains("— not used");
                    // The text is clipped to the row with a trailing ellipsis and stops 2 pixels
                    // short of the right edge. NoPrefix keeps ampersands as literal characters.
                    TextRenderer.DrawText(e.Graphics, text, list.Font,
                        new Rectangle(x, e.Bounds.Y, e.Bounds.Right - x - 2, e.Bounds.Height),
                        muted ? SystemColors.GrayText : list.ForeColor,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                }
                catch (Exception ex) { Log.Warn("Task Pane", "list item not drawn", ex); }
            };
        }

        /// <summary>The wordmark as a header element, or null when the image did
        /// not load.</summary>
        internal static Control LogoBox(Font font, Padding margin)
        {
            // When no logo has loaded, the method returns null and the caller has to skip adding
            // the control.
            Image logo = Logo;
            if (logo == null) return null;
            // Three text lines high, at least 36 pixels; the width keeps the aspect.
            int height = Math.Max(36, font.Height * 3);
            // For a 15-pixel font the height is 45, so a 400-by-100 logo gets a width of 180.
            // Multiplying before dividing keeps the integer rounding to the last step. Zoom mode
            // absorbs any pixel left over by that rounding.
            int width = logo.Width * height / logo.Height;
            return new PictureBox
            {
                Image = logo, SizeMode = PictureBoxSizeMode.Zoom,
                Size = new System.Drawing.Size(width, height), Margin = margin
            };
        }

        /// <summary>A one-pixel rule in the panel's line colour.</summary>
        internal static Control Rule(DockStyle dock)
        {
            // Height 1 holds only for Top or Bottom docking; with Left, Right or Fill docking the
            // container sets the panel's height.
            return new Panel { Dock = dock, Height = 1, BackColor = Line };
        }
    }
}
