/*
 * Produces normal maps for the render preview as PNG files in a cache folder. ToNormalPng builds a
 * cache name from the source file and returns it at once when that file exists. Otherwise it loads
 * the source through Load, converts it with HeightToNormal unless it is already a normal map, and
 * saves the result. Load decodes uncompressed 24- or 32-bit DDS by hand and hands every other
 * format to GDI+; both helpers return new bitmaps that the caller disposes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Preview map loading. GDI+ does not read DDS, so uncompressed DDS is decoded by its channel
    /// masks; height maps are differenced into tangent-space normal maps.
    /// </summary>
    public static class RenderMaps
    {
        /// <summary>
        /// Preview-cache copy of a normal map as a PNG (cached per source, stamped by size and
        /// time): DDS by extension, anything else through Image.FromFile. Height maps are
        /// converted to normals first.
        /// </summary>
        public static string ToNormalPng(string source, bool isNormal, string folder, double strength = 4.0)
        {
            // A missing or empty source gives null, as does any exception below, so callers treat
            // null as no normal map.
            if (string.IsNullOrEmpty(source) || !File.Exists(source)) return null;
            try
            {
                var info = new FileInfo(source);
                Directory.CreateDirectory(folder);
                // Length and last-write ticks go into the name in hex, so an edited source maps to
                // a new file. The strength is not part of the name, so a cached height conversion
                // keeps the strength it was first made with.
                string path = Path.Combine(folder, string.Format("{0}-{1:x}-{2:x}-normal.png",
                    Path.GetFileNameWithoutExtension(source), info.Length,
                    info.LastWriteTimeUtc.Ticks));
                if (File.Exists(path)) return path;
                using (Bitmap raw = Load(source))
                {
                    if (raw == null) return null;
                    if (isNormal)
                        raw.Save(path, ImageFormat.Png);
                    else
                        using (Bitmap n = HeightToNormal(raw, strength))
                            n.Save(path, ImageFormat.Png);
                }
                return path;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static Bitmap Load(string file)
        {
            // Counts the trailing zero bits of a channel mask, which is the right shift that
            // brings the channel down to bit 0; for example 0x00FF0000 gives 16. An empty mask
            // gives 0.
            int shift(uint v)
            {
                int n = 0;
                if (v == 0) return 0;
                while (((v >> n) & 1u) == 0) n++;
                return n;
            }
            // Everything but .dds goes through GDI+; copying into a new Bitmap lets the Image, and
            // with it the file, be released at once.
            if (!string.Equals(Path.GetExtension(file), ".dds",
                StringComparison.OrdinalIgnoreCase))
                using (Image img = Image.FromFile(file))
                    return new Bitmap(img);

            byte[] b = File.ReadAllBytes(file);
            // The 128 bytes are the magic word plus the standard 124-byte DDS header, and pixel
            // data starts right after them.
            if (b.Length < 128 || b[0] != 'D' || b[1] != 'D' || b[2] != 'S' || b[3] != ' ')
                return null;
            int height = BitConverter.ToInt32(b, 12), width = BitConverter.ToInt32(b, 16);
            uint flags = BitConverter.ToUInt32(b, 80);
            int bits = BitConverter.ToInt32(b, 88);
            uint rMask = BitConverter.ToUInt32(b, 92), gMask = BitConverter.ToUInt32(b, 96);
            uint bMask = BitConverter.ToUInt32(b, 100);
            // Offset 80 holds the pixel-format flags; with the FourCC flag set and a nonzero code
            // at 84, the data is block-compressed.
            if ((flags & 4) != 0 && BitConverter.ToInt32(b, 84) != 0)
                return null; // FourCC-compressed formats are not decoded.
            // The size test runs in long, so a large width times height cannot overflow int and
            // slip past it.
            if ((bits != 32 && bits != 24) || width <= 0 || height <= 0
                || (long)128 + (long)width * height * (bits / 8) > b.Length)
                return null;
            int rs = shift(rMask), gs = shift(gMask), bs = shift(bMask);
            var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, width, height),
                ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            byte[] row = new byte[width * 4];
            int bytesPerPixel = bits / 8;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Pixels are read as tightly packed top-down rows with no row padding.
                    int o = 128 + (y * width + x) * bytesPerPixel;
                    uint px = bytesPerPixel == 4
                        ? BitConverter.ToUInt32(b, o)
                        : (uint)(b[o] | (b[o + 1] << 8) | (b[o + 2] << 16));
                    // Each channel is masked and shifted down, then written in the B, G, R, A byte
                    // order of Format32bppArgb memory, with alpha always 255.
                    row[4 * x] = (byte)((px & bMask) >> bs);
                    row[4 * x + 1] = (byte)((px & gMask) >> gs);
                    row[4 * x + 2] = (byte)((px & rMask) >> rs);
                    row[4 * x + 3] = 255;
                }
                System.Runtime.InteropServices.Marshal.Copy(row, 0,
                    data.Scan0 + y * data.Stride, row.Length);
            }
            bmp.UnlockBits(data);
            return bmp;
        }

        /// <summary>
        /// Height map to tangent-space normal map: luminance is the height, Sobel gradients wrap
        /// around the edges so tiles stay seamless, n = normalize(-s*gx, -s*gy, 1).
        /// </summary>
        internal static Bitmap HeightToNormal(Bitmap height, double strength)
        {
            int w = height.Width, h = height.Height;
            var lum = new float[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color c = height.GetPixel(x, y);
                    // Height is Rec. 601 luminance scaled to 0..1.
                    lum[y * w + x] = (0.299f * c.R + 0.587f * c.G + 0.114f * c.B) / 255.0f;
                }
            // The double modulo also wraps negative coordinates: with w = 64, x = -1 reads column
            // 63 and x = 64 reads column 0.
            Func<int, int, float> H = (xx, yy) =>
                lum[(((yy % h) + h) % h) * w + (((xx % w) + w) % w)];
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly,
                PixelFormat.Format32bppArgb);
            byte[] row = new byte[w * 4];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // gx is the right column minus the left, weighted 1-2-1, and gy is the row
                    // above minus the row below. On a flat map both are 0, so the normal is (0, 0,
                    // 1) and the pixel becomes R 128, G 128, B 255.
                    double gx = (H(x + 1, y - 1) + 2 * H(x + 1, y) + H(x + 1, y + 1))
                        - (H(x - 1, y - 1) + 2 * H(x - 1, y) + H(x - 1, y + 1));
                    double gy = (H(x - 1, y - 1) + 2 * H(x, y - 1) + H(x + 1, y - 1))
                        - (H(x - 1, y + 1) + 2 * H(x, y + 1) + H(x + 1, y + 1));
                    // A larger strength tilts normals further, and the z term of 1 keeps len at
                    // least 1.
                    double nx = -gx * strength, ny = -gy * strength, nz = 1.0;
                    double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    // Each component maps from -1..1 to 0..255; red goes to byte 2 and blue to
                    // byte 0.
                    row[4 * x + 2] = (byte)Math.Round((nx / len * 0.5 + 0.5) * 255);
                    row[4 * x + 1] = (byte)Math.Round((ny / len * 0.5 + 0.5) * 255);
                    row[4 * x + 0] = (byte)Math.Round((nz / len * 0.5 + 0.5) * 255);
                    row[4 * x + 3] = 255;
                }
                System.Runtime.InteropServices.Marshal.Copy(row, 0,
                    data.Scan0 + y * data.Stride, row.Length);
            }
            bmp.UnlockBits(data);
            return bmp;
        }
    }
}
