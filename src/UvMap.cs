/*
 * Produces and reads the image set used to paint a flat surface layout in an image editor: a
 * grayscale paint PNG sized by a UvFrame, a transparent guide overlay, a distortion map when the
 * layout has distortion samples, and a text sidecar. Frame picks the pixel size first. Export or
 * ExportPaint then render the images from the layout and settings, and embed the serialized frame
 * as a PNG tEXt chunk through PngText. FindFrame later recovers the frame from that chunk, or from
 * the sidecar if the chunk is missing. PngText walks the PNG chunks by hand and computes chunk
 * CRCs from a table it builds on first use. Latin1 maps chars to single bytes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// Maps the flat layout onto the image: UV (0,0) top-left, (1,1) bottom-right. The texture is used unchanged.
    public static class UvMap
    {
        // The frame is written into the PNG itself, so the photo can be renamed freely.
        // The old .uvmap sidecar still works for files written by earlier versions.
        public const string MetaKey = "AdvancedSurfaceTools.UvFrame";
        /// <summary>
        /// Checked by FindFrame only when MetaKey is absent; nothing here writes it.
        /// </summary>
        private const string OldMetaKey = "SwPatternMapper.UvFrame";
        /// <summary>
        /// Upper bound on the longer side of every image, enforced by raising MmPerPx in Frame.
        /// </summary>
        public const int MaxPixels = 4096;

        // Mm per pixel and margin; the longer side stays within MaxPixels.
        public static UvFrame Frame(UvLayout layout, double mmPerPx, double marginMm)
        {
            // The outline's bounding box grows by the margin on every side: an outline of 0..100
            // by 0..50 mm with a 5 mm margin gives -5..105 by -5..55, so w = 110 and h = 60.
            var min = layout.Outline.Min - new Vec2(marginMm, marginMm);
            var max = layout.Outline.Max + new Vec2(marginMm, marginMm);
            double w = max.X - min.X, h = max.Y - min.Y;
            // The requested resolution is coarsened when it would exceed MaxPixels: w = 8192 mm at
            // 1 mm/px becomes 2 mm/px, which gives 4096 px.
            mmPerPx = Math.Max(mmPerPx, Math.Max(w, h) / MaxPixels);
            // Only MinX and MaxY are kept as the corner that UV (0,0) maps to. Each pixel size is
            // at least 1, even for an outline of zero size.
            return new UvFrame
            {
                MinX = min.X,
                MaxY = max.Y,
                MmPerPx = mmPerPx,
                WidthPx = Math.Max(1, (int)Math.Ceiling(w / mmPerPx)),
                HeightPx = Math.Max(1, (int)Math.Ceiling(h / mmPerPx)),
                Mode = layout.Mode.ToString(),
                Faces = layout.Faces,
            };
        }

        /// <summary>
        /// Writes the files next to paintPath, named after its stem, and returns their paths in
        /// write order: paint, guide, optional distortion map, sidecar.
        /// </summary>
        public static List<string> Export(string paintPath, UvLayout layout, DisplaceSettings s, UvFrame frame)
        {
            string dir = Path.GetDirectoryName(paintPath), stem = Path.GetFileNameWithoutExtension(paintPath);
            var files = new List<string>();

            // The paint layer, with the UV frame serialized into its metadata.
            File.WriteAllBytes(paintPath, PngText.Add(PaintPng(s, frame), MetaKey, frame.Serialize()));
            files.Add(paintPath);

            // legacy is declared here but assigned only after the images are written.
            string guide = Path.Combine(dir, stem + "_guide.png"), legacy;
            using (var bmp = Guide(layout, s, frame))
                bmp.Save(guide, ImageFormat.Png);
            files.Add(guide);

            // DistortionMap calls Min and Max on the samples, which would throw on an empty list,
            // so the map is skipped then.
            if (layout.Distortion.Count > 0)
            {
                string warp = Path.Combine(dir, stem + "_distortion.png");
                using (var bmp = DistortionMap(layout, frame))
                    bmp.Save(warp, ImageFormat.Png);
                files.Add(warp);
            }

            // The same frame text goes into the sidecar, so FindFrame still works if an editor
            // drops the PNG's text chunk.
            legacy = Path.Combine(dir, stem + ".uvmap");
            File.WriteAllText(legacy, frame.Serialize());
            files.Add(legacy);
            return files;
        }

        /// <summary>
        /// Like Export, but the canvas is a flat gray and the guide shows the overlay polylines. It
        /// draws no fade bands and writes no distortion map.
        /// </summary>
        public static List<string> ExportPaint(string paintPath, UvLayout layout, UvFrame frame,
            IEnumerable<Vec2[]> overlay, double baseGray = 0)
        {
            string dir = Path.GetDirectoryName(paintPath), stem = Path.GetFileNameWithoutExtension(paintPath);
            var files = new List<string>();
            // Every pixel gets baseGray, which is black by default.
            byte[] png = HeightField.FromFunction(frame.WidthPx, frame.HeightPx, (u, v) => baseGray).ToPng();
            File.WriteAllBytes(paintPath, PngText.Add(png, MetaKey, frame.Serialize()));
            files.Add(paintPath);
            string guide = Path.Combine(dir, stem + "_guide.png");
            string legacy;
            // Null settings are safe here because Guide tests s != null before drawing the fade
            // bands, the only code that reads s.
            using (var bmp = Guide(layout, null, frame, overlay))
                bmp.Save(guide, ImageFormat.Png);
            files.Add(guide);
            legacy = Path.Combine(dir, stem + ".uvmap");
            File.WriteAllText(legacy, frame.Serialize());
            files.Add(legacy);
            return files;
        }

        /// <summary>
        /// ZeroLevel is a percentage: 30 gives 0.3, or 0.7 when Invert is set.
        /// </summary>
        public static double ZeroGray(DisplaceSettings s)
        {
            if (!s.Invert)
                return s.ZeroLevel / 100.0;
            return 1.0 - s.ZeroLevel / 100.0;
        }

        public static byte[] PaintPng(DisplaceSettings s, UvFrame frame)
        {
            // With no photo bytes there is no image, and PaintPng fills the canvas with the zero
            // level.
            var image = s.ImagePng != null ? HeightField.FromPng(s.ImagePng) : null;
            double zero = ZeroGray(s);  // the photo's background or where the photo does not reach
            // The photo's height in mm keeps its aspect ratio: 200 mm wide on an 800×400 px photo
            // gives 100 mm.
            double fh = image == null ? 1 : s.ImageWidth * image.Height / image.Width;
            // Converts degrees to radians with the sign flipped, because the sample point is
            // rotated instead of the photo.
            double theta = -s.Rotation * Math.PI / 180;
            return HeightField.FromFunction(frame.WidthPx, frame.HeightPx, (u, v) =>
            {
                // A width of zero or less would divide by zero below, so it counts the same as
                // having no photo.
                if (image == null || s.ImageWidth <= 0)
                    return zero;
                // The photo does not change when it is pulled over the surface; it slides underneath.
                Vec2 uv = frame.ToMapping(u * frame.WidthPx - 0.5, v * frame.HeightPx - 0.5);
                // Shifting by the offset before rotating makes OffsetX/OffsetY the point the photo
                // is centred and turned about.
                Vec2 q = new Vec2(uv.X - s.OffsetX, uv.Y - s.OffsetY).Rotated(theta);
                // Turns mm into photo coordinates with (0.5, 0.5) at the centre and Y flipped: q =
                // (50, 25) with a width of 200 and fh of 100 gives (0.75, 0.25). A NaN result from
                // Sample falls back to the zero level.
                double hit = image.Sample(q.X / s.ImageWidth + 0.5, 0.5 - q.Y / fh, s.Tile);
                return double.IsNaN(hit) ? zero : hit;
            }).ToPng();
        }

        // Which part of the surface is real, in the same colour everywhere: blue outline, orange dashes, cyan internal edges.
        public static Bitmap Guide(UvLayout layout, DisplaceSettings s, UvFrame frame, IEnumerable<Vec2[]> overlay = null)
        {
            // Same size as the paint image and transparent, so it can sit as a layer above it.
            Bitmap bmp = new Bitmap(frame.WidthPx, frame.HeightPx, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float pxPerMm = (float)(1 / frame.MmPerPx);
                // Stroke width grows with the image and never falls below 1.5 px: 3000 px wide
                // gives 5 px.
                float line = Math.Max(1.5f, frame.WidthPx / 600f);
                FaceOutline outline = layout.Outline;
                PointF Px(Vec2 p) => frame.ToPixel(p);        // ToPixel returns a PointF
                // The darkening starts at the edge.
                double Faded(double beyond) => 1 - Falloff.Apply(s.FadeCurve, beyond);
                // Alternate (even-odd) filling makes nested loops into holes, so the clip excludes
                // them.
                using (var inside = new GraphicsPath(FillMode.Alternate))
                {
                    foreach (var loop in outline.Loops)
                        inside.AddPolygon(loop.Select(Px).ToArray());
                    // Red bands just inside the surface edge show where the fade applies.
                    if (s != null && s.EdgeFade > 0 && (s.Output != DisplaceOutput.SurfaceBody || s.FadeOuter))
                    {
                        // Clipping to the inside hides the outer half of each stroke. A band of
                        // width 2·EdgeFade·(i+1)/steps mm therefore reaches (i+1)/steps of
                        // EdgeFade into the surface.
                        g.SetClip(inside);
                        const int steps = 8;
                        for (int i = steps - 1; i >= 0; i--)   // widest band first, so that towards the edge
                        {                                       // the coarser red does not cover up the finer
                            // The alphas telescope: at a depth within slice j, the bands i ≥ j add
                            // up to Faded((j+0.5)/steps), so the stacked red roughly follows the
                            // fade curve.
                            double band = i == steps - 1 ? Faded((i + 0.5) / steps) : Faded((i + 0.5) / steps) - Faded((i + 1.5) / steps);
                            // Negative differences are clamped to zero and the strongest band gets
                            // alpha 140.
                            int alpha = (int)Math.Round(Math.Max(0, band) * 140);
                            if (alpha == 0) continue;
                            using (var pen = new Pen(Color.FromArgb(alpha, 230, 60, 60), (float)(2 * s.EdgeFade * (i + 1) / steps) * pxPerMm))
                                { pen.LineJoin = LineJoin.Round; pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round; Segments(g, pen, outline, frame, true); }
                        }
                        // Later strokes must not be clipped to the interior.
                        g.ResetClip();
                    }
                }
                // The photo as it will land on the surface, so that what is being painted can be seen.
                if (overlay != null)
                    using (var pen = new Pen(Color.FromArgb(150, 90, 90, 90), Math.Max(1f, line * 0.6f)))
                        foreach (var poly in overlay)
                            if (poly != null && poly.Length >= 2) g.DrawLines(pen, poly.Select(Px).ToArray());
                // Segments flagged real in outline.Real are drawn solid blue, and the others
                // dashed orange on the next call.
                using (var pen = new Pen(Color.FromArgb(230, 30, 110, 220), line))
                    Segments(g, pen, outline, frame, true);          // real
                using (var pen = new Pen(Color.FromArgb(230, 245, 140, 0), line) { DashStyle = DashStyle.Dash })
                    Segments(g, pen, outline, frame, false);          // invented
                using (var pen = new Pen(Color.FromArgb(200, 0, 170, 170), line * 0.7f) { DashStyle = DashStyle.Dot })
                    foreach (var e in layout.InternalEdges)
                        g.DrawLine(pen, Px(e.A), Px(e.B));

                // Scale bar of about a fifth of the width, in mm.
                double barMm = NiceLength(frame.WidthMm / 5);
                // The bar sits 10 px from the left and 14 px above the bottom edge.
                float barX = 10, barY = frame.HeightPx - 14, barW = (float)(barMm * pxPerMm);
                using (var pen = new Pen(Color.FromArgb(230, 0, 0, 0), line * 1.5f))
                {
                    g.DrawLine(pen, barX, barY, barX + barW, barY);
                    g.DrawLine(pen, barX, barY - 5, barX, barY + 5);
                    g.DrawLine(pen, barX + barW, barY - 5, barX + barW, barY + 5);
                }
                // The font scales with the image width and is held between 9 and 28 px.
                float fontPx = Math.Max(9f, Math.Min(28f, frame.WidthPx / 70f));
                using (var font = new Font("Segoe UI", fontPx, GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(Color.FromArgb(230, 0, 0, 0)))
                {
                    g.DrawString($"{barMm:0.###} mm", font, brush, barX + barW + 6, barY - fontPx * 0.7f);
                    g.DrawString($"UV map guide · {frame.MmPerPx:0.###} mm/px · {frame.WidthPx}×{frame.HeightPx} px · " +
                        "hide this layer before saving; keep the aspect ratio", font, brush, 6, 4);
                }
            }
            return bmp;
        }

        // Image scale per part of the surface: 100% green, stretched red, compressed blue.
        public static Bitmap DistortionMap(UvLayout layout, UvFrame frame)
        {
            Bitmap bmp = new Bitmap(frame.WidthPx, frame.HeightPx, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                // One cell per sample spacing plus one pixel, so neighbouring squares overlap
                // without seams: a spacing of 2 mm at 0.5 mm/px gives 5 px.
                float cell = (float)(layout.DistortionSpacing / frame.MmPerPx) + 1;
                foreach (var d in layout.Distortion)
                {
                    PointF px = frame.ToPixel(d.Pos);
                    using (var brush = new SolidBrush(ScaleColor(d.Scale)))
                        g.FillRectangle(brush, px.X - cell / 2, px.Y - cell / 2, cell, cell);
                }
                float fontPx = Math.Max(9f, Math.Min(28f, frame.WidthPx / 70f));
                using (var font = new Font("Segoe UI", fontPx, GraphicsUnit.Pixel))
                {
                    // Throws on an empty sample list, which Export avoids by testing the count
                    // first.
                    double worst = layout.Distortion.Min(d => d.Scale), best = layout.Distortion.Max(d => d.Scale);
                    // White backing box whose size comes from the font height, so the caption
                    // stays readable over the cells.
                    using (var back = new SolidBrush(Color.FromArgb(200, 255, 255, 255)))
                        g.FillRectangle(back, 4, 2, fontPx * 34, fontPx * 1.5f);
                    g.DrawString($"Image scale on the part: {worst * 100:0}% … {best * 100:0}%  (green 100%, red stretched, blue compressed)",
                        font, Brushes.Black, 6, 4);
                }
            }
            return bmp;
        }

        /// <summary>
        /// a is the base-1.2 logarithm of scale, clamped to ±1. Scale 1 gives (80, 240, 80), green.
        /// Scale 1.2 or more gives (255, 40, 0), red. Scale 1/1.2 or less gives (0, 40, 255), blue.
        /// </summary>
        private static Color ScaleColor(double scale)
        {
            double a = Math.Max(-1, Math.Min(1, Math.Log(scale) / Math.Log(1.2)));  // ±20% gets full colour
            int r = a > 0 ? (int)(80 + 175 * a) : (int)(80 * (1 + a));
            int b = a < 0 ? (int)(80 - 175 * a) : (int)(80 * (1 - a));
            int green = (int)(200 * (1 - Math.Abs(a)) + 40);
            return Color.FromArgb(200, r, green, b);
        }

        /// <summary>
        /// Draws from each vertex to the next, wrapping to vertex 0, for the segments whose Real
        /// flag equals real. Real[l] runs parallel to Loops[l].
        /// </summary>
        private static void Segments(Graphics g, Pen pen, FaceOutline outline, UvFrame frame, bool real)
        {
            for (int l = 0; l < outline.Loops.Count; l++)
            {
                var loop = outline.Loops[l];
                for (int i = 0; i < loop.Length; i++)
                    if (outline.Real[l][i] == real)
                        g.DrawLine(pen, frame.ToPixel(loop[i]), frame.ToPixel(loop[(i + 1) % loop.Length]));
            }
        }

        /// <summary>
        /// Rounds up to 1, 2 or 5 times a power of ten: 37 gives step 10 and returns 50. The 1e-6
        /// floor keeps Log10 away from zero and negative input.
        /// </summary>
        private static double NiceLength(double approx)
        {
            double step = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(approx, 1e-6))));
            foreach (int m in new[] { 1, 2, 5, 10 })
                if (m * step >= approx) return m * step;
            return 10 * step;
        }

        // The PNG's own metadata is preferred: it survives renaming, copying and converting the file.
        public static UvFrame FindFrame(string imagePath)
        {
            // Any failure to read the file or parse the embedded text is swallowed, and the
            // sidecar is tried next.
            try
            {
                byte[] bytes = File.ReadAllBytes(imagePath);
                string inline = PngText.Read(bytes, MetaKey) ?? PngText.Read(bytes, OldMetaKey);
                if (inline != null) return UvFrame.Parse(inline);
            }
            catch { }
            // Otherwise the .uvmap sidecar beside the image.
            foreach (string sibling in new[] { Path.ChangeExtension(imagePath, ".uvmap"), imagePath + ".uvmap" })
                if (File.Exists(sibling))
                    return UvFrame.Parse(File.ReadAllText(sibling));
            // Reached only when no key is embedded and neither photo.uvmap nor photo.png.uvmap
            // exists. Sidecar parse errors are outside the try and propagate.
            return null;
        }
    }

    /// Metadata chunks inside a PNG file.
    public static class PngText
    {
        /// <summary>
        /// The fixed 8-byte PNG signature that every PNG file starts with.
        /// </summary>
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>
        /// CRC-32 lookup table, built on the first Crc call and shared by later calls.
        /// </summary>
        private static uint[] _table;

        // A tEXt chunk in front of IEND, with its CRC computed by hand.
        public static byte[] Add(byte[] png, string key, string value)
        {
            // The offset of IEND's length field; inserting there keeps IEND the last chunk.
            int end = FindChunk(png, "IEND");
            if (end < 0) throw new ArgumentException("Not a PNG.");
            // tEXt data is the keyword, a NUL byte, then the text.
            byte[] data = Latin1.Bytes(key + "\0" + value);
            byte[] chunk = Chunk("tEXt", data);
            byte[] result = new byte[png.Length + chunk.Length];
            Buffer.BlockCopy(png, 0, result, 0, end);
            Buffer.BlockCopy(chunk, 0, result, end, chunk.Length);
            Buffer.BlockCopy(png, end, result, end + chunk.Length, png.Length - end);
            return result;
        }

        /// <summary>
        /// Returns the text of the first tEXt chunk whose keyword matches exactly. It returns null
        /// on a bad signature, a truncated chunk, or reaching IEND without a match. CRCs are not
        /// checked.
        /// </summary>
        public static string Read(byte[] png, string key)
        {
            if (png.Length < 8 || !Signature.SequenceEqual(png.Take(8))) return null;
            int pos = 8;
            while (pos + 8 <= png.Length)
            {
                // Big-endian length. Values of 2^31 or more turn negative and are rejected on the
                // next check.
                int length = (png[pos] << 24) | (png[pos + 1] << 16) | (png[pos + 2] << 8) | png[pos + 3];
                string type = System.Text.Encoding.ASCII.GetString(png, pos + 4, 4);
                // Each chunk takes 12 + length bytes: length, type, data and CRC.
                if (length < 0 || pos + 12 + length > png.Length) return null;
                if (type == "tEXt")
                {
                    string text = Latin1.Text(png, pos + 8, length);
                    int nul = text.IndexOf('\0');
                    // nul > 0 rules out chunks with an empty keyword.
                    if (nul > 0 && text.Substring(0, nul) == key) return text.Substring(nul + 1);
                }
                if (type == "IEND") break;
                pos += 12 + length;
            }
            return null;
        }

        /// <summary>
        /// Skips the signature without checking it and returns the offset of the first chunk of the
        /// given type, or -1.
        /// </summary>
        private static int FindChunk(byte[] png, string type)
        {
            int pos = 8;
            while (pos + 8 <= png.Length)
            {
                int length = (png[pos] << 24) | (png[pos + 1] << 16) | (png[pos + 2] << 8) | png[pos + 3];
                if (System.Text.Encoding.ASCII.GetString(png, pos + 4, 4) == type) return pos;
                pos += 12 + length;
            }
            return -1;
        }

        /// <summary>
        /// Builds length (big-endian), type, data and CRC. The CRC covers the type and data only,
        /// which is 4 + data.Length bytes starting at offset 4.
        /// </summary>
        private static byte[] Chunk(string type, byte[] data)
        {
            var chunk = new byte[12 + data.Length];
            chunk[0] = (byte)(data.Length >> 24); chunk[1] = (byte)(data.Length >> 16);
            chunk[2] = (byte)(data.Length >> 8); chunk[3] = (byte)data.Length;
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, chunk, 4);
            Buffer.BlockCopy(data, 0, chunk, 8, data.Length);
            uint crc = Crc(chunk, 4, 4 + data.Length);
            chunk[8 + data.Length] = (byte)(crc >> 24); chunk[9 + data.Length] = (byte)(crc >> 16);
            chunk[10 + data.Length] = (byte)(crc >> 8);  chunk[11 + data.Length] = (byte)crc;
            return chunk;
        }

        /// <summary>
        /// Table-driven CRC-32 with the reflected polynomial 0xEDB88320, all-ones start value and
        /// final inversion, as PNG chunks require.
        /// </summary>
        private static uint Crc(byte[] b, int start, int count)
        {
            if (_table == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                _table = t;
            }
            uint c2 = 0xFFFFFFFF;
            for (int i = start; i < start + count; i++) c2 = _table[(c2 ^ b[i]) & 0xFF] ^ (c2 >> 8);
            return c2 ^ 0xFFFFFFFF;
        }
    }

    internal static class Latin1    // 1:1 between chars and bytes 0–255
    {
        /// <summary>
        /// Chars above 255 are clamped to byte 255 instead of being encoded, so such text does not
        /// round-trip through Text.
        /// </summary>
        public static byte[] Bytes(string s) => s.Select(ch => (byte)Math.Min(255, (int)ch)).ToArray();
        public static string Text(byte[] b, int start, int count) =>
            new string(b.Skip(start).Take(count).Select(x => (char)x).ToArray());
    }

    public sealed class FillLegs
    {
        public LegProfile Profile;
        public double Percent = 100;
    }
}
