/*
 * Builds the shared look of the task panes: a flat tool strip with its own renderer, glyph bitmaps
 * drawn from vector strokes, brand images read from embedded resources, per-function icons read
 * from disk, an owner-drawn list, and a legend painted over a pane. Glyph bitmaps, tool icons and
 * successfully read brand images are created on first request and kept in static fields for the
 * life of the process, so callers share the same instances and must not dispose them. Bar sizes
 * the strip's images from its font, and With and IconOnly read that size back so their glyphs
 * match the strip. IconList draws its rows through the same glyph cache, keyed by glyph and pixel
 * size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Chrome for the task panes: a thin tab-style button strip, the suite logo,
    /// and tool glyphs drawn as vector strokes.
    /// </summary>
    internal static class PanelChrome
    {
        /// <summary>
        /// Shared palette. Line also colours the strip's bottom border and the Rule divider, and
        /// BarBack is the strip's fill in both the renderer and its colour table.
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
        /// <summary>
        /// Glyph bitmaps keyed by glyph and edge size, so one glyph requested at 16 and at 18 px
        /// gives two entries. Entries are never removed or disposed.
        /// </summary>
        private static readonly Dictionary<(PanelGlyph, int), Bitmap> _glyphs = new Dictionary<(PanelGlyph, int), Bitmap>();

        // Per-panel cache of the tool icons, keyed by function index.
        private static readonly Dictionary<int, Image> _toolIcons = new Dictionary<int, Image>();

        private static Image _logo;
        private static Image _suiteIcon;

        /// <summary>A thin button strip in the panel's own style: no grip, flush corners,
        /// icons and text side by side, and a border line on its lower edge only.
        /// Icons render at the size of the panel's text.</summary>
        internal static ToolStrip Bar()
        {
            // Flow layout wraps items onto further rows when the pane is narrow, and AutoSize lets
            // the strip's height grow to fit them.
            ToolStrip strip = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                Dock = DockStyle.Top,
                Renderer = FlatRenderer.Instance,
                BackColor = BarBack,
                Padding = new Padding(4, 1, 4, 1),
                LayoutStyle = ToolStripLayoutStyle.Flow,
                AutoSize = true
            };
            // The strip's own default font sets the icon edge, and With and IconOnly later read
            // ImageScalingSize to pick their glyph size.
            int size = IconSize(strip.Font);
            strip.ImageScalingSize = new Size(size, size);
            return strip;
        }

        /// <summary>Icon edge in pixels for a control's font: the text height times 1.1,
        /// never below the 16px the glyphs are drawn at.</summary>
        internal static int IconSize(System.Drawing.Font font)
        {
            // Math.Round rounds halves to even: a font Height of 15 gives 16.5, which rounds to
            // 16; a Height of 20 gives 22.
            return Math.Max(16, (int)Math.Round(font.Height * 1.1));
        }

        /// <summary>
        /// Gives the item a glyph at the bar's icon height, shown beside its text. ImageScaling
        /// None keeps the bitmap, already drawn at that size, from being rescaled. Returns the item
        /// so calls can be chained.
        /// </summary>
        internal static T With<T>(this T item, PanelGlyph glyph, ToolStrip bar) where T : ToolStripItem
        {
            item.Image = Glyph(glyph, bar.ImageScalingSize.Height);
            item.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            item.ImageScaling = ToolStripItemImageScaling.None;
            return item;
        }

        /// <summary>
        /// Runs With first, then switches the item to image only. AutoToolTip off stops the item's
        /// Text from being shown as its tooltip.
        /// </summary>
        internal static T IconOnly<T>(this T item, PanelGlyph glyph, ToolStrip bar) where T : ToolStripItem
        {
            item.With(glyph, bar);
            item.DisplayStyle = ToolStripItemDisplayStyle.Image;
            item.AutoToolTip = false;
            return item;
        }

        /// <summary>
        /// Returns a cached, shared bitmap when one exists for this glyph and size. Otherwise the
        /// 16-unit strokes are scaled up: size 24 gives a scale of 1.5, so the point (8, 8) lands
        /// at (12, 12).
        /// </summary>
        internal static Bitmap Glyph(PanelGlyph glyph, int size)
        {
            if (_glyphs.TryGetValue((glyph, size), out Bitmap cached))
            {
                return cached;
            }
            Bitmap bitmap = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Clearing to transparent leaves every unstroked pixel at alpha 0, so the glyph
                // sits on any background.
                g.Clear(Color.Transparent);
                float scale = size / 16f; // glyph strokes are authored on a 16px grid
                g.ScaleTransform(scale, scale);
                DrawGlyph(g, glyph);
            }
            _glyphs[(glyph, size)] = bitmap;
            return bitmap;
        }

        /// <summary>
        /// Coordinates are in 16-unit space. pen is the ink outline, accent the coloured stroke,
        /// brush a solid accent fill, and soft the accent at alpha 60 for tinted areas. A glyph
        /// value with no case here leaves the bitmap fully transparent.
        /// </summary>
        private static void DrawGlyph(Graphics g, PanelGlyph glyph)
        {
            using (Pen pen = new Pen(Ink, 1.3f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (Pen accent = new Pen(Accent, 1.4f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (SolidBrush brush = new SolidBrush(Accent))
            using (SolidBrush soft = new SolidBrush(Color.FromArgb(60, Accent)))
            {
                switch (glyph)
                {
                    case PanelGlyph.Presets:
                        // Ten star points alternate between outer radius 6.5 and inner radius 2.8,
                        // 36 degrees apart, starting straight up. For example, i = 0 gives (8,
                        // 2.1), and i = 1 at -54 degrees gives about (9.65, 6.33). The centre at y
                        // 8.6 sits slightly below mid-cell.
                        PointF[] star = new PointF[10];
                        for (int i = 0; i < 10; i++)
                        {
                            double a = -Math.PI / 2 + i * Math.PI / 5;
                            double r = i % 2 == 0 ? 6.5 : 2.8;
                            star[i] = new PointF(8f + (float)(r * Math.Cos(a)), 8.6f + (float)(r * Math.Sin(a)));
                        }
                        g.FillPolygon(soft, star);
                        g.DrawPolygon(accent, star);
                        break;
                    case PanelGlyph.File:
                        g.DrawLines(pen, new[] { new PointF(10f, 2f), new PointF(4f, 2f), new PointF(4f, 14f), new PointF(12.5f, 14f), new PointF(12.5f, 4.5f), new PointF(10f, 2f), new PointF(10f, 4.5f), new PointF(12.5f, 4.5f) });
                        g.DrawLine(accent, 6f, 8f, 10.5f, 8f);
                        g.DrawLine(accent, 6f, 10.8f, 10.5f, 10.8f);
                        break;
                    case PanelGlyph.Fit:
                        // Each tuple is a corner and the inward directions of its two arms. (14,
                        // 2, -1, 1) draws from (14, 5.5) to the corner (14, 2) and on to (10.5,
                        // 2).
                        foreach (var (x, y, dx, dy) in new[] { (2f, 2f, 1, 1), (14f, 2f, -1, 1), (2f, 14f, 1, -1), (14f, 14f, -1, -1) })
                        {
                            g.DrawLines(pen, new[] { new PointF(x, y + dy * 3.5f), new PointF(x, y), new PointF(x + dx * 3.5f, y) });
                        }
                        g.DrawRectangle(accent, 5.5f, 5.5f, 5f, 5f);
                        g.DrawLine(accent, 8f, 5.5f, 8f, 10.5f);
                        g.DrawLine(accent, 5.5f, 8f, 10.5f, 8f);
                        break;
                    case PanelGlyph.FitView:
                        g.DrawEllipse(pen, 3f, 3f, 7.5f, 7.5f);
                        g.DrawLine(pen, 9.5f, 9.5f, 13.5f, 13.5f);
                        g.FillEllipse(soft, 4.3f, 4.3f, 5f, 5f);
                        break;
                    case PanelGlyph.Generator:
                        g.DrawBezier(pen, 2f, 12f, 5f, 2f, 10f, 14f, 14f, 4f);
                        foreach (PointF p in new[] { new PointF(2.6f, 10.6f), new PointF(6.2f, 7.4f), new PointF(9.8f, 9.2f), new PointF(13.2f, 5.6f) })
                        {
                            g.FillEllipse(brush, p.X - 1.6f, p.Y - 1.6f, 3.2f, 3.2f);
                        }
                        break;
                    case PanelGlyph.Modifier:
                        g.DrawEllipse(accent, 1.5f, 7f, 2.5f, 2.5f);
                        g.DrawEllipse(accent, 5.5f, 5.8f, 4.5f, 4.5f);
                        g.DrawEllipse(accent, 10.5f, 5.4f, 4.8f, 4.8f);
                        g.DrawLine(pen, 1.5f, 14f, 14.5f, 14f);
                        break;
                    case PanelGlyph.KeepOut:
                        g.DrawEllipse(pen, 2.5f, 2.5f, 11f, 11f);
                        g.DrawLine(accent, 4.5f, 11.5f, 11.5f, 4.5f);
                        g.DrawLine(accent, 6.5f, 13f, 13f, 6.5f);
                        g.DrawLine(accent, 3f, 9.5f, 9.5f, 3f);
                        break;
                    case PanelGlyph.Follow:
                        g.DrawLine(pen, 2, 14, 14, 14);
                        g.DrawBezier(accent, 2f, 11f, 6f, 9f, 10f, 9f, 14f, 11f);
                        g.DrawBezier(accent, 2f, 7f, 6f, 4.5f, 10f, 4.5f, 14f, 7f);
                        break;
                    case PanelGlyph.Remove:
                        g.DrawLine(pen, 3f, 4.5f, 13f, 4.5f);
                        g.DrawLines(pen, new[] { new PointF(6f, 4.5f), new PointF(6.5f, 2.5f), new PointF(9.5f, 2.5f), new PointF(10f, 4.5f) });
                        g.DrawLines(pen, new[] { new PointF(4.3f, 4.5f), new PointF(5f, 14f), new PointF(11f, 14f), new PointF(11.7f, 4.5f) });
                        g.DrawLine(accent, 7f, 7f, 7f, 11.5f);
                        g.DrawLine(accent, 9f, 7f, 9f, 11.5f);
                        break;
                    case PanelGlyph.Up:
                    case PanelGlyph.Down:
                        // k mirrors the chevron vertically. Up gives (3.5, 10.5), (8, 5.5), (12.5,
                        // 10.5), with the tip at the top; Down flips the same points about y 8.
                        float k = glyph == PanelGlyph.Up ? 1f : -1f;
                        float cy = 8f;
                        g.DrawLines(pen, new[] { new PointF(3.5f, cy + k * 2.5f), new PointF(8f, cy - k * 2.5f), new PointF(12.5f, cy + k * 2.5f) });
                        break;
                    case PanelGlyph.Image:
                        g.DrawRectangle(pen, 2, 3, 12, 10);
                        g.FillPolygon(soft, new[] { new PointF(2.5f, 12.5f), new PointF(7f, 7f), new PointF(10f, 10f), new PointF(11.5f, 8.5f), new PointF(13.5f, 12.5f) });
                        g.DrawLines(accent, new[] { new PointF(2.5f, 12.5f), new PointF(7f, 7f), new PointF(10f, 10f), new PointF(11.5f, 8.5f), new PointF(13.5f, 12.5f) });
                        g.FillEllipse(brush, 10f, 4.5f, 2.4f, 2.4f);
                        break;
                    case PanelGlyph.Creases:
                        g.DrawLines(accent, new[] { new PointF(2f, 11f), new PointF(5f, 5f), new PointF(8f, 11f), new PointF(11f, 5f), new PointF(14f, 11f) });
                        g.DrawLine(pen, 2, 14, 14, 14);
                        break;
                    case PanelGlyph.Sketch:
                        g.DrawLines(pen, new[] { new PointF(3f, 13f), new PointF(3.6f, 10f), new PointF(11f, 2.6f), new PointF(13.4f, 5f), new PointF(6f, 12.4f), new PointF(3f, 13f) });
                        g.DrawLine(accent, 9.5f, 4.1f, 11.9f, 6.5f);
                        break;
                    case PanelGlyph.Paint:
                        g.DrawLine(pen, 13.5f, 2.5f, 7.5f, 8.5f);
                        g.FillEllipse(brush, 3f, 8.5f, 5.5f, 5.5f);
                        break;
                }
            }
        }

        /// <summary>
        /// A null result, from a missing resource or a failed read, is not stored. The next access
        /// therefore reads the resource again, until one read succeeds.
        /// </summary>
        internal static System.Drawing.Image Logo => _logo ?? (_logo = Resource("logo-suite.png"));
        internal static System.Drawing.Image SuiteIcon => _suiteIcon ?? (_suiteIcon = Resource("icon-suite.png"));

        private static System.Drawing.Image Resource(string name)
        {
            try
            {
                // The manifest name is the fixed namespace prefix plus the file name. A resource
                // that is absent yields a null stream and a null image, without any log entry.
                using (Stream stream = typeof(PanelChrome).Assembly.GetManifestResourceStream("AdvancedSurfaceTools.Brand." + name))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    using (System.Drawing.Image source = System.Drawing.Image.FromStream(stream))
                    {
                        // Image.FromStream needs its stream for the whole life of the image. The
                        // image is copied into a new Bitmap so the result survives the stream
                        // being disposed here.
                        return new Bitmap(source); // detach: the source image owns the stream
                    }
                }
            }
            catch (Exception ex)
            {
                // A read failure is logged and turned into null, so callers only need to handle a
                // missing image.
                Log.Warn("Task Pane", "brand image " + name + " not read", ex);
                return null;
            }
        }

        /// <summary>The icon bitmap for a registered function, picked as the first file
        /// at least `px` in size, else the last one listed.</summary>
        internal static Image ToolIcon(int index, int px)
        {
            // The cache is keyed by index alone, so the px of the first call decides which file is
            // used for that index afterwards.
            if (_toolIcons.TryGetValue(index, out Image cached))
            {
                return cached;
            }
            Image result = null;
            try
            {
                // The candidate paths come back in listed order. A null array is handled by the
                // null-conditional calls below.
                string[] files = AddIn.IconFiles(index);
                // First size that fits, else the last file listed.
                string file = files?.FirstOrDefault(f => SizeOf(f) >= px) ?? files?.LastOrDefault();
                if (file != null && File.Exists(file))
                {
                    // Reading the bytes first closes the file at once. The image still depends on
                    // the MemoryStream, hence the Bitmap copy.
                    byte[] bytes = File.ReadAllBytes(file);
                    using (MemoryStream stream = new MemoryStream(bytes))
                    using (Image source = Image.FromStream(stream))
                    {
                        result = new Bitmap(source); // detach: the source image owns the stream
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Task Pane", "tool icon not read", ex);
            }
            // A missing file, an empty list or a read failure stores null for this index.
            _toolIcons[index] = result; // negative results cached too: no retry on every paint
            return result;
        }

        /// <summary>The pixel size encoded in a `_stem_16.png` icon file name, 0 if absent.</summary>
        private static int SizeOf(string file)
        {
            // "tool_24.png" becomes "tool_24", the last underscore is at 4, and "24" parses to 24.
            // "tool" has no underscore and "tool_x" fails to parse; both give 0.
            string nameOnly = Path.GetFileNameWithoutExtension(file);
            int at = nameOnly.LastIndexOf('_');
            return at >= 0 && int.TryParse(nameOnly.Substring(at + 1), out int n) ? n : 0;
        }

        /// <summary>Owner-draws a ListBox whose items may carry a stroke glyph beside their text.
        /// glyphOf may return no glyph for a given item.</summary>
        internal static void IconList(ListBox list, Func<object, PanelGlyph?> glyphOf)
        {
            // OwnerDrawFixed gives every row the same ItemHeight. A font Height of 15 gives
            // max(19, 16 + 2) = 19.
            list.DrawMode = DrawMode.OwnerDrawFixed;
            list.ItemHeight = Math.Max(list.Font.Height + 4, IconSize(list.Font) + 2);
            list.BorderStyle = BorderStyle.None;
            // The handler keeps list and glyphOf and calls glyphOf for each row on every repaint.
            list.DrawItem += delegate (object _, DrawItemEventArgs e)
            {
                try
                {
                    // An index of -1 arrives when the list is empty. Only the background is drawn
                    // then.
                    if (e.Index < 0 || e.Index >= list.Items.Count)
                    {
                        e.DrawBackground(); // an empty list still asks for its (keyboard-focus) frame
                        return;
                    }
                    // The selected-row colour is the same blue the strip uses for pressed and
                    // checked buttons.
                    using (SolidBrush back = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(204, 228, 247) : list.BackColor))
                    {
                        e.Graphics.FillRectangle(back, e.Bounds);
                    }
                    object item = list.Items[e.Index];
                    string text = list.GetItemText(item);
                    int x = e.Bounds.X + 6;
                    int icon = IconSize(list.Font);
                    // A null glyph leaves the text at the 6px indent. Otherwise the icon is
                    // centred vertically, and the text moves past it plus another 6px.
                    PanelGlyph? glyph = glyphOf(item);
                    if (glyph != null)
                    {
                        e.Graphics.DrawImage(Glyph(glyph.Value, icon),
                            x, e.Bounds.Y + (e.Bounds.Height - icon) / 2, icon, icon);
                        x += icon + 6;
                    }
                    // The marker is matched literally, em dash included, anywhere in the item's
                    // display text.
                    bool muted = text.Contains("— not used"); // an unused entry is drawn greyed
                    // The text box stops 2px short of the row's right edge. EndEllipsis truncates
                    // long text, and NoPrefix shows '&' literally.
                    TextRenderer.DrawText(e.Graphics, text, list.Font, new Rectangle(x, e.Bounds.Y, e.Bounds.Right - x - 2, e.Bounds.Height),
                        muted ? SystemColors.GrayText : list.ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                }
                catch (Exception ex)
                {
                    // A failure in one row is logged and not rethrown, so the row may stay partly
                    // drawn while the rest of the list paints.
                    Log.Warn("Task Pane", "list item not drawn", ex);
                }
            };
        }

        /// <summary>The suite logotype at its rendered aspect, scaled to the panel's type size.</summary>
        internal static Control LogoBox(System.Drawing.Font font, Padding margin)
        {
            // No logo means no control; callers receive null and must handle it.
            Image logo = PanelChrome.Logo;
            if (logo == null)
            {
                return null;
            }
            // The height is three text lines, but at least 36px. The width keeps the aspect with
            // integer division: a 400×120 logo with font Height 15 gives 45 high by 150 wide.
            int height = Math.Max(36, font.Height * 3);
            int width = logo.Width * height / logo.Height;
            return new PictureBox
            {
                Image = logo,
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(width, height),
                Margin = margin
            };
        }

        /// <summary>A one-pixel divider in the split line's colour.</summary>
        internal static Control Rule(DockStyle dock)
        {
            // The one-pixel thickness comes from Height, which sets the divider's size when it is
            // docked to the top or bottom.
            return new Panel { Dock = dock, Height = 1, BackColor = Line };
        }

        /// <summary>A legend entry: a colour chip, filled or outlined, with its text.</summary>
        internal struct LegendEntry
        {
            /// <summary>
            /// Outline true, the constructor default, draws a ring chip; false draws a filled
            /// square. Dotted affects only ring chips.
            /// </summary>
            public Color Colour;
            public bool Outline;
            public bool Dotted;
            public string Text;
            public LegendEntry(Color colour, string text, bool outline = true, bool dotted = false)
            { Colour = colour; Text = text; Outline = outline; Dotted = dotted; }
        }

        /// <summary>A legend painted over the bottom-left of the pane, pixel-aligned.</summary>
        /// <param name="bottomGap">Pixels of the pane's bottom that hold another overlay
        /// the legend must not cover.</param>
        internal static void DrawLegend(Graphics g, System.Drawing.Font font, Size client,
            IList<LegendEntry> entries, int bottomGap = 0)
        {
            // Nothing is drawn for an empty list or a pane under 120px wide.
            if (entries == null || entries.Count == 0 || client.Width < 120)
            {
                return;
            }
            const int pad = 4, gap = 8;
            // sw is the chip edge. With font Height 15, sw is 11 and rowHeight is 15 + 8 - 2 = 21.
            int sw = Math.Max(9, font.Height - 4);
            int rowHeight = font.Height + 2 * pad - 2;
            // Each entry's width is its chip, a 4px gap and its measured text. The same widths
            // drive both the fit test and the drawing.
            List<int> widths = entries.Select(en => sw + 4
                + TextRenderer.MeasureText(g, en.Text, font, System.Drawing.Size.Empty,
                    TextFormatFlags.NoPadding).Width).ToList();
            // As many entries as fit one bar, in order
            int chipsWidth = pad;
            int shown = 0;
            // Entries are taken in order until the first one that does not fit, so shorter entries
            // after it are not tried. With a 300px pane the limit is 284: widths 60, 80 and 90
            // accumulate to 64, 152 and 250, so all three fit and the bar is 254 wide.
            for (int i = 0; i < entries.Count; i++)
            {
                int step = widths[i] + (i > 0 ? gap : 0);
                // Keeping 16px free matches the bar's 8px left inset, leaving a matching margin on
                // the right.
                if (chipsWidth + step + pad > client.Width - 16)
                {
                    break;
                }
                chipsWidth += step;
                shown++;
            }
            if (shown == 0)
            {
                return;
            }
            // The frame hugs its chips
            Rectangle bar = new Rectangle(8, client.Height - rowHeight - 6 - bottomGap, chipsWidth + pad, rowHeight);
            // Antialiasing is off so the frame and chips land on whole pixels. The caller's mode
            // is put back at the end, but only if drawing completes without an exception.
            SmoothingMode smooth = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.None;
            // White at alpha 232 lets the pane show faintly through the legend.
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(232, 255, 255, 255)))
            using (System.Drawing.Pen line = new System.Drawing.Pen(Color.FromArgb(229, 229, 229)))
            {
                g.FillRectangle(fill, bar);
                g.DrawRectangle(line, bar);
            }
            int x = bar.X + pad;
            // y centres the chip in the row; the text is placed separately, one pixel above the
            // inner padding.
            int y = bar.Y + (rowHeight - sw) / 2;
            for (int i = 0; i < shown; i++)
            {
                LegendEntry en = entries[i];
                Rectangle sw_rect = new Rectangle(x, y, sw, sw);
                if (en.Outline)
                {
                    using (System.Drawing.Pen pen = new System.Drawing.Pen(en.Colour, 1.5f) { DashStyle = en.Dotted ? System.Drawing.Drawing2D.DashStyle.Dot : System.Drawing.Drawing2D.DashStyle.Solid })
                    {
                        // Insetting the ellipse by 1px keeps the 1.5px pen inside the chip's
                        // square.
                        g.DrawEllipse(pen, sw_rect.X + 1, sw_rect.Y + 1, sw_rect.Width - 2, sw_rect.Height - 2);
                    }
                }
                else
                {
                    using (SolidBrush brush = new SolidBrush(en.Colour))
                    {
                        g.FillRectangle(brush, sw_rect);
                    }
                }
                TextRenderer.DrawText(g, en.Text, font,
                    new Point(x + sw + 4, bar.Y + pad - 1), Color.FromArgb(68, 68, 68),
                    TextFormatFlags.NoPadding);
                // Advancing by the measured width plus gap keeps the drawn positions identical to
                // the fit loop's arithmetic.
                x += widths[i] + gap;
            }
            g.SmoothingMode = smooth;
        }

        /// <summary>The strip's renderer: flat, with a border line on the lower edge only
        /// and hover/press colours of its own.</summary>
        private sealed class FlatRenderer : ToolStripProfessionalRenderer
        {
            /// <summary>
            /// One shared renderer serves every strip, and the private constructor stops more from
            /// being made. RoundedEdges is off for flush corners.
            /// </summary>
            internal static readonly FlatRenderer Instance = new FlatRenderer();
            private FlatRenderer() : base(new Colours()) { RoundedEdges = false; }

            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
            {
                // Drop-downs opened from the strip keep the base renderer's full border. The strip
                // itself gets only a line along its bottom row of pixels.
                if (e.ToolStrip is ToolStripDropDown)
                {
                    base.OnRenderToolStripBorder(e);
                    return;
                }
                using (System.Drawing.Pen pen = new System.Drawing.Pen(Line))
                {
                    e.Graphics.DrawLine(pen, 0, e.ToolStrip.Height - 1, e.ToolStrip.Width, e.ToolStrip.Height - 1);
                }
            }

            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
            {
                // Drop-downs keep the base background; the strip itself is filled flat with
                // BarBack over the affected area.
                if (e.ToolStrip is ToolStripDropDown)
                {
                    base.OnRenderToolStripBackground(e);
                    return;
                }
                using (SolidBrush brush = new SolidBrush(BarBack))
                {
                    e.Graphics.FillRectangle(brush, e.AffectedBounds);
                }
            }

            private sealed class Colours : ProfessionalColorTable
            {
                /// <summary>
                /// UseSystemColors off makes the table use these overrides rather than colours
                /// derived from the system theme. Begin, middle and end share one value, so no
                /// gradient shows: light blue for hover, a deeper blue for pressed and checked.
                /// </summary>
                public Colours() { UseSystemColors = false; }
                public override Color ToolStripGradientBegin => BarBack;
                public override Color ToolStripGradientMiddle => BarBack;
                public override Color ToolStripGradientEnd => BarBack;
                public override Color ToolStripBorder => Line;
                public override Color SeparatorDark => Color.FromArgb(208, 208, 208);
                public override Color SeparatorLight => BarBack;

                public override Color ButtonSelectedHighlight => Color.FromArgb(229, 241, 251);
                public override Color ButtonSelectedGradientBegin => Color.FromArgb(229, 241, 251);
                public override Color ButtonSelectedGradientMiddle => Color.FromArgb(229, 241, 251);
                public override Color ButtonSelectedGradientEnd => Color.FromArgb(229, 241, 251);
                public override Color ButtonSelectedBorder => Color.FromArgb(160, 196, 232);

                public override Color ButtonPressedGradientBegin => Color.FromArgb(204, 228, 247);
                public override Color ButtonPressedGradientMiddle => Color.FromArgb(204, 228, 247);
                public override Color ButtonPressedGradientEnd => Color.FromArgb(204, 228, 247);
                public override Color ButtonPressedBorder => Color.FromArgb(120, 170, 220);

                public override Color ButtonCheckedGradientBegin => Color.FromArgb(204, 228, 247);
                public override Color ButtonCheckedGradientMiddle => Color.FromArgb(204, 228, 247);
                public override Color ButtonCheckedGradientEnd => Color.FromArgb(204, 228, 247);

                public override Color MenuItemSelected => Color.FromArgb(229, 241, 251);
                public override Color MenuItemBorder => Color.FromArgb(160, 196, 232);
                public override Color MenuItemSelectedGradientBegin => Color.FromArgb(229, 241, 251);
                public override Color MenuItemSelectedGradientEnd => Color.FromArgb(229, 241, 251);
                public override Color MenuItemPressedGradientBegin => Color.FromArgb(240, 240, 240);
                public override Color MenuItemPressedGradientEnd => Color.FromArgb(240, 240, 240);
            }
        }
    }
}
