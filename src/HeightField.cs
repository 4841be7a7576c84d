/*
 * Turns pictures and procedural patterns into grey heightfields, which are float grids that can be
 * blurred, sampled bilinearly and re-encoded as PNG. Imported files are flattened to grey PNG
 * bytes. FromPng decodes such bytes into a HeightField, applies the optional blur and keeps the
 * result in a byte-bounded LRU cache keyed by content hash, blur and wrap. TextureGen picks a
 * per-pixel function of (u,v) from the settings' TextureKind, evaluates it over a square grid and,
 * for most kinds, stretches the values to [0,1]; its noise lattices wrap so the tile repeats
 * seamlessly. Ensure stores the rendered PNG and a settings key on DisplaceSettings so rendering
 * is redone only when the key changes, and TexturePresets fill those settings in one step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace AdvancedSurfaceTools
{
    // ---- height field ----------------------------------------------------

    public sealed class HeightField
    {
        /// <summary>
        /// Default cap on the longer side of an imported image, in pixels.
        /// </summary>
        public const int MaxImportPixels = 4096;
        /// <summary>
        /// Row-major grey values indexed y * Width + x, one float per pixel; values read from
        /// images lie in [0,1].
        /// </summary>
        private float[] _g;
        public int Width { get; private set; }
        public int Height { get; private set; }

        // Reads any image GDI+ can load, draws it onto black as 24-bit RGB
        // (dropping alpha, converting 16-bit/indexed), downscales oversized images,
        // and re-encodes the grey heightfield as PNG.
        public static byte[] Import(string path, int maxPx = MaxImportPixels)
        {
            using (Image raw = Image.FromFile(path))
            {
                // The scale factor never exceeds 1, so small images keep their size; an 8192 x
                // 4096 file with maxPx 4096 gives f = 0.5 and a 4096 x 2048 result.
                double f = Math.Min(1.0, (double)maxPx / Math.Max(raw.Width, raw.Height));
                // Max(1, ...) keeps an extreme aspect ratio from rounding a side down to zero
                // pixels.
                int w = Math.Max(1, (int)Math.Round(raw.Width * f));
                int h = Math.Max(1, (int)Math.Round(raw.Height * f));
                using (var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        // Clearing to black first means transparent areas of the source end up as
                        // height 0 once alpha is dropped.
                        g.Clear(Color.Black);
                        g.DrawImage(raw, 0, 0, w, h);
                    }
                    // The round trip through FromBitmap and ToBitmap reduces the colour image to
                    // grey, so the PNG holds equal R, G and B in every pixel.
                    using (Bitmap img = FromBitmap(bmp).ToBitmap())
                    using (var ms = new MemoryStream())
                    {
                        img.Save(ms, ImageFormat.Png);
                        return ms.ToArray();
                    }
                }
            }
        }

        // Blur and tiling change the heightfield for the same embedded bytes, so
        // both belong in the cache key.  Rounded so continuous slider scrubbing
        // (several distinct values a second) cannot allocate faster than Cache
        // eviction, which runs once per insert.
        public static HeightField FromPng(byte[] png, double blurPx = 0, bool wrap = false)
        {
            // Null and empty bytes are both reported as no image loaded.
            if (png == null || png.Length == 0) throw new InvalidOperationException("No image loaded.");
            blurPx = Math.Round(Math.Max(0, blurPx), 1);
            wrap &= blurPx >= 0.5; // tiling originates in the blur pass below; wrap without blur is a no-op
            // A hit needs all four parts equal; the same PNG at blur 2.0 and 2.04 shares one entry
            // because both round to 2.0.
            var key = (png.Length, Hash(png), blurPx, wrap);
            lock (CacheLock)
            {
                int i = Cache.FindIndex(e => e.Key.Equals(key));
                if (i >= 0)
                {
                    var hit = Cache[i];
                    Cache.RemoveAt(i); // LRU: move to the back
                    Cache.Add(hit);
                    return hit.Value;
                }
            }
            // Decoding and blurring run outside the lock, so other callers are not held up, and
            // two threads that miss on the same key can both build it.
            HeightField h;
            using (var ms = new MemoryStream(png))
            using (var img = new Bitmap(ms))
                h = FromBitmap(img);
            if (blurPx >= 0.5) h = h.Blurred(blurPx, wrap);
            lock (CacheLock)
            {
                // Drops an entry a concurrent caller may have inserted meanwhile, so each key
                // appears at most once.
                Cache.RemoveAll(e => e.Key.Equals(key));
                Cache.Add((key, h));
                // Evicts from the front, the least recently used entry, until the total fits;
                // Count > 1 keeps the newest entry even when it alone exceeds the budget.
                while (Cache.Count > 1 && Cache.Sum(e => ApproximateBytes(e.Value)) > CacheBytes)
                    Cache.RemoveAt(0);
            }
            return h;
        }

        /// <summary>
        /// 192 &lt;&lt; 20 bytes is 192 MiB, and one 4096 x 4096 field takes 4 * 4096 * 4096 bytes
        /// = 64 MiB.
        /// </summary>
        private const long CacheBytes = 192L << 20; // room for ~3 full-size (4096 x 4096) heightfields

        // Without a bound a long session holds a heightfield per
        // (image, blur) ever evaluated.
        static readonly object CacheLock = new object();
        /// <summary>
        /// Ordered oldest first and searched linearly; every read or write goes through CacheLock.
        /// </summary>
        static readonly List<((int Length, long Hash, double Blur, bool Wrap) Key, HeightField Value)> Cache
            = new List<((int, long, double, bool), HeightField)>();

        // Keyed by array identity, so a stored image is hashed once; weak, so the table never keeps an array alive.
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<byte[], object> Hashes = new System.Runtime.CompilerServices.ConditionalWeakTable<byte[], object>();

        internal static long ApproximateBytes(HeightField h) => 4L * h.Width * h.Height; // float per pixel, excludes the byte copy

        /// <summary>
        /// Repeated calls with the same array return the stored value, but a different array with
        /// equal bytes is hashed again because lookup is by reference.
        /// </summary>
        static long Hash(byte[] b)
        {
            object cached;
            if (Hashes.TryGetValue(b, out cached)) return (long)cached;
            ulong h = 14695981039346656037UL;
            // 64-bit xor-then-multiply over every byte; the ulong multiply wraps on overflow.
            for (int i = 0; i < b.Length; i++) { h ^= b[i]; h *= 1099511628211UL; }
            // Stored boxed in the weak table, which is why the lookup above unboxes with (long).
            long l = (long)h;
            try { Hashes.Add(b, l); }
            catch (ArgumentException) { } // a concurrent caller added it first; same value
            return l;
        }

        public static HeightField FromBitmap(Bitmap img)
        {
            int w = img.Width, h = img.Height;
            var hf = new HeightField { Width = w, Height = h, _g = new float[w * h] };
            // Working on a 24-bit copy gives LockBits a fixed 3-bytes-per-pixel layout whatever
            // the input format, and the caller's bitmap is never locked.
            using (Bitmap x = (img.PixelFormat == PixelFormat.Format24bppRgb) ? (Bitmap)img.Clone() : img.Clone(new Rectangle(0, 0, w, h), PixelFormat.Format24bppRgb))
            {
                var bd = x.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly,
                    PixelFormat.Format24bppRgb);
                try
                {
                    // One stride-sized buffer is reused for every row; rows may be padded past 3 *
                    // w bytes, and only the first 3 * w are read.
                    var row = new byte[bd.Stride];
                    for (int y = 0; y < h; y++)
                    {
                        Marshal.Copy(bd.Scan0 + y * bd.Stride, row, 0, bd.Stride);
                        for (int x0 = 0; x0 < w; x0++)
                        {
                            // 24bpp GDI+ pixels are stored blue, green, red in memory.
                            int b = row[3 * x0], g = row[3 * x0 + 1], r = row[3 * x0 + 2];
                            // BT.601 luma weights sum to 1, so white maps to 1.0 and pure red
                            // (255,0,0) to 0.299.
                            hf._g[y * w + x0] = (0.299f * r + 0.587f * g + 0.114f * b) / 255f;
                        }
                    }
                }
                finally { x.UnlockBits(bd); }
            }
            return hf;
        }

        /// <summary>
        /// Returns a new bitmap the caller must dispose, as Import and ToPng do.
        /// </summary>
        public Bitmap ToBitmap()
        {
            var img = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
            var bd = img.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly,
                PixelFormat.Format24bppRgb);
            try
            {
                var row = new byte[bd.Stride];
                for (int y = 0; y < Height; y++)
                {
                    for (int x = 0; x < Width; x++)
                    {
                        // Clamped to 0..255 because blurred or function-built values may lie
                        // outside [0,1]; Math.Round sends halves to even, so 0.5 * 255 = 127.5
                        // becomes 128.
                        int v = Math.Max(0, Math.Min(255, (int)Math.Round(_g[y * Width + x] * 255)));
                        row[3 * x] = row[3 * x + 1] = row[3 * x + 2] = (byte)v;
                    }
                    // Copying the whole stride also writes the padding bytes, which stay zero from
                    // the buffer's allocation.
                    Marshal.Copy(row, 0, bd.Scan0 + y * bd.Stride, bd.Stride);
                }
            }
            finally { img.UnlockBits(bd); }
            return img;
        }

        // Three box-blur passes ~ gaussian (sigma = blurPx).  Wrap mode makes the
        // result periodic in both axes (blurring before the tile is made is what
        // keeps the join invisible), so tiled sampling continues the same image
        // rather than re-entering it unblurred at offset 0.
        public HeightField Blurred(double blurPx, bool wrap = false)
        {
            // Box radius from sigma: blurPx 3 gives 3 / 1.732 = 1.73, so r = 2 and a 5-pixel box;
            // very small blurs still get r = 1 through the Max.
            int r = Math.Max(1, (int)Math.Round(blurPx / Math.Sqrt(3.0)));
            // The blur works on a copy, so this field is left unchanged.
            float[] a = (float[])_g.Clone(), b = new float[a.Length];
            for (int pass = 0; pass < 3; pass++)
            {
                // The horizontal pass writes a into b and the vertical pass writes b back into a,
                // so after each pair the result is in a again.
                BoxH(a, b, r, wrap);
                BoxV(b, a, r, wrap);
            }
            return new HeightField { Width = Width, Height = Height, _g = a };
        }

        /// <summary>
        /// Running-sum box: the window x-r..x+r is summed once per row, then each step adds the
        /// pixel entering on the right and drops the one leaving on the left, so the cost does not
        /// grow with r.
        /// </summary>
        void BoxH(float[] src, float[] dst, int r, bool wrap)
        {
            for (int y = 0; y < Height; y++)
            {
                int row = y * Width;
                double s = 0;
                // Edge maps out-of-range indices; with Width 10, index -1 reads pixel 0 when
                // clamped or pixel 9 when wrapped.
                for (int i = -r; i <= r; i++) s += src[row + Edge(i, Width, wrap)];
                for (int x = 0; x < Width; x++)
                {
                    dst[row + x] = (float)(s / (2 * r + 1));
                    // The sum is kept in double, so repeated adding and subtracting along a row
                    // loses less precision than float would.
                    s += src[row + Edge(x + r + 1, Width, wrap)] - src[row + Edge(x - r, Width, wrap)];
                }
            }
        }

        /// <summary>
        /// Same running-sum box as BoxH, stepping down each column with stride Width.
        /// </summary>
        void BoxV(float[] src, float[] dst, int r, bool wrap)
        {
            for (int x = 0; x < Width; x++)
            {
                double s = 0;
                for (int i = -r; i <= r; i++) s += src[Edge(i, Height, wrap) * Width + x];
                for (int y = 0; y < Height; y++)
                {
                    dst[y * Width + x] = (float)(s / (2 * r + 1));
                    s += src[Edge(y + r + 1, Height, wrap) * Width + x] - src[Edge(y - r, Height, wrap) * Width + x];
                }
            }
        }

        static int Clamp(int i, int n) => i < 0 ? 0 : (i >= n ? n - 1 : i);

        // Border policy for the blur: clamp or wrap, to match the tile sampling mode.
        static int Edge(int i, int n, bool wrap) => wrap ? ((i % n) + n) % n : Clamp(i, n);

        // Bilinear sample with u,v in [0,1] mapped to the image; in tile mode the
        // coordinates wrap (so a seamless pattern repeats across the whole plane).
        public double Sample(double u, double v, bool tile)
        {
            // The local functions apply the blur's wrap-or-clamp rule, one per axis.
            int IX(int i) => tile ? ((i % Width) + Width) % Width : Clamp(i, Width);
            int IY(int j) => tile ? ((j % Height) + Height) % Height : Clamp(j, Height);
            // In clamp mode a point outside the picture yields NaN instead of an edge height.
            if (!tile && (u < 0 || u > 1 || v < 0 || v > 1)) return double.NaN; // outside the picture
            // Minus 0.5 puts pixel centres at integer coordinates: with Width 4, u = 0.5 gives x =
            // 1.5, blending pixels 1 and 2 half and half; u = 0 gives x = -0.5, which clamps to
            // pixel 0 or, in tile mode, blends the last and first pixels.
            double x = u * Width - 0.5, y = v * Height - 0.5;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = x - x0, fy = y - y0;
            float a = _g[IY(y0) * Width + IX(x0)], b = _g[IY(y0) * Width + IX(x0 + 1)];
            float c = _g[IY(y0 + 1) * Width + IX(x0)], d = _g[IY(y0 + 1) * Width + IX(x0 + 1)];
            // Blends across x in the upper and lower rows, then blends those two results across y.
            return ((1 - fx) * a + fx * b) * (1 - fy) + ((1 - fx) * c + fx * d) * fy;
        }

        // Build a heightfield directly from f(u,v) over a w x h grid.
        public static HeightField FromFunction(int w, int h, Func<double, double, double> f)
        {
            // f is evaluated at pixel centres, (i + 0.5) / w, exactly where Sample reads a pixel
            // back without blending in its neighbours.
            var hf = new HeightField { Width = w, Height = h, _g = new float[w * h] };
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    hf._g[j * w + i] = (float)f((i + 0.5) / w, (j + 0.5) / h);
            return hf;
        }

        /// <summary>
        /// Encodes the grey bitmap as PNG bytes, the same form Import returns and FromPng reads.
        /// </summary>
        public byte[] ToPng()
        {
            using (var img = ToBitmap())
            using (var ms = new MemoryStream())
            {
                img.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }

    /// <summary>Render a <see cref="TextureKind"/> to a <see cref="HeightField"/>.</summary>
    public static class TextureGen
    {
        /// <summary>
        /// The invariant culture and round-trip R format make equal settings give the same string,
        /// and the key holds every settings field Render reads.
        /// </summary>
        public static string Key(DisplaceSettings s) => FormattableString.Invariant(
            $"{s.Texture}|{s.ImageWidth:R}|{s.FeatureSize:R}|{s.Octaves}|{s.Roughness:R}|{s.Stretch:R}|{s.TextureSeed}|{s.TextureFormula}|{s.TexturePixels}");

        /// <summary>
        /// An exact match is tried first; otherwise every comma is compared as a dot, so a stored
        /// key whose numbers used a comma decimal separator still matches.
        /// </summary>
        public static bool SameKey(string stored, string key) =>
            stored == key || (stored != null && key != null && stored.Replace(',', '.') == key.Replace(',', '.'));

        public static byte[] RenderPng(DisplaceSettings s) => Render(s).ToPng();

        /// <summary>
        /// Returns true only when it rendered a new image; other sources and up-to-date keys return
        /// false and leave the settings untouched.
        /// </summary>
        public static bool Ensure(DisplaceSettings s)
        {
            if (s.Source != ImageSource.Generated) return false;
            string key = Key(s);
            if (s.ImagePng != null && SameKey(s.TextureKey, key)) return false;
            s.ImagePng = RenderPng(s);
            s.TextureKey = key;
            s.ImageName = string.Format("generated: {0}, {1:0.###} mm features, tile {2:0.###} mm", s.Texture, s.FeatureSize, s.ImageWidth);
            // Generated textures repeat across the tile edges, so tiling is switched on with them.
            s.Tile = true;
            return true;
        }

        public static GrowthKind? GrowthOf(TextureKind kind)
        {
            switch (kind)
            {
                case TextureKind.Labyrinth: return GrowthKind.Labyrinth;
                case TextureKind.Spots: return GrowthKind.Spots;
                case TextureKind.Coral: return GrowthKind.Coral;
                case TextureKind.Net: return GrowthKind.Net;
                case TextureKind.Worms: return GrowthKind.Worms;
                default: return null;
            }
        }

        public static HeightField Render(DisplaceSettings s)
        {
            // Grid side clamped to 64..2048 pixels; the rendered field is always square.
            int px = Math.Max(64, Math.Min(2048, s.TexturePixels));
            double tile = Math.Max(0.1, s.ImageWidth);
            // Cells per tile: a 20 mm tile with 1 mm features gives 20; FeatureSize is floored at
            // 0.01 so the division cannot blow up.
            int cells = Math.Max(1, (int)Math.Round(tile / Math.Max(0.01, s.FeatureSize))); // feature cells per tile
            // The wood preset (60 mm tile, 3 mm features, stretch 4) gives cells = 20 and cellsX =
            // 5, so features run four times longer along U.
            int cellsX = Math.Max(1, (int)Math.Round(cells / Math.Max(0.05, s.Stretch)));   // stretched along U (grain)
            int oct = Math.Max(1, Math.Min(8, s.Octaves));
            double rough = Math.Max(0, Math.Min(1, s.Roughness));
            uint seed = (uint)s.TextureSeed;

            Func<double, double, double> f;
            // Kinds that set this false already yield values in [0,1] and skip the min/max
            // stretch.
            bool normalise = true;
            switch (s.Texture)
            {
                case TextureKind.Ridged: f = (u, v) => Fbm(u, v, cellsX, cells, oct, rough, seed, n => 1.0 - Math.Abs(n)); break;
                case TextureKind.Cells: f = (u, v) => Worley(u, v, cellsX, cells, seed).F1; break;
                // F2 - F1 is near zero on the border between two cells, so borders come out 0 and
                // cell interiors rise to 1 within 0.25 cell units.
                case TextureKind.CellEdges: f = (u, v) => { var w = Worley(u, v, cellsX, cells, seed); return Smooth(0, 0.25, w.F2 - w.F1); }; break;
                case TextureKind.Leather:
                    f = (u, v) =>
                    {
                        var w = Worley(u, v, cellsX, cells, seed);
                        double ridge = Smooth(0.0, 0.3, w.F2 - w.F1);                       // wrinkle ridges: cell borders
                        // Fine noise at four times the cell count, with a shifted seed, scales the
                        // ridges by 0.8 to 1 for noise values in [0,1].
                        double noise = Fbm(u, v, cellsX * 4, cells * 4, Math.Max(1, oct - 1), rough, seed + 7, null);
                        return ridge * (0.8 + 0.2 * noise);
                    };
                    break;
                // Dots are 1 near each cell's feature point and fade to 0 between 0.25 and 0.4
                // cell units away.
                case TextureKind.Stipple: f = (u, v) => 1.0 - Smooth(0.25, 0.4, Worley(u, v, cellsX, cells, seed).F1); break;
                case TextureKind.Wood:
                    f = (u, v) =>
                    {
                        // Low-frequency noise at a quarter of the cell count, centred on zero,
                        // bends the rings.
                        double warp = Fbm(u, v, Math.Max(1, cellsX / 4), Math.Max(1, cells / 4), oct, rough, seed, null) - 0.5;
                        double r = v * cells + 1.5 * warp;          // ring coordinate, warped by noise
                        double ring = r - Math.Floor(r);
                        // Cubing the sawtooth gives each ring a slow rise and a sharp drop back to
                        // 0.
                        return Math.Pow(ring, 3);                   // dark early-wood, light late-wood
                    };
                    break;
                case TextureKind.Brushed:
                    {
                        // The brushed preset (0.5 mm features, 40 mm tile) has cellsX 80, so along
                        // = 4 against 160 cells across.
                        int along = Math.Max(1, (int)Math.Round(cellsX / 20.0)); // grooves are all but constant along one axis
                        f = (u, v) => Fbm(u, v, along, cells * 2, oct, rough, seed, null);
                    }
                    break;
                // The minimum of two diagonal triangle waves peaks only where both do, which gives
                // diamond-shaped pyramids.
                case TextureKind.Knurl: f = (u, v) => Math.Min(Tri(u * cellsX + v * cells), Tri(u * cellsX - v * cells)); normalise = false; break;
                case TextureKind.CrossHatch: f = (u, v) => Math.Max(Line(u * cellsX + v * cells), Line(u * cellsX - v * cells)); normalise = false; break;
                case TextureKind.Formula:
                    {
                        GeoExpression e;
                        // Formula variables are x and y across the tile, with y counted up from
                        // the lower edge, and W is the tile width.
                        try { e = GeoExpression.Compile(s.TextureFormula ?? "", new[] { "x", "y", "W" }); }
                        catch (FormatException fx) { throw new InvalidOperationException("Texture formula: " + fx.Message); }
                        f = (u, v) => { double z = e.Eval(new[] { u * tile, (1 - v) * tile, tile }); return double.IsNaN(z) ? 0 : Math.Max(0, Math.Min(1, z)); };
                    }
                    normalise = false;
                    break;
                case TextureKind.Labyrinth: case TextureKind.Spots: case TextureKind.Coral:
                case TextureKind.Net: case TextureKind.Worms:
                    // Growth.Field also returns repeat counts rx and ry, which scale u and v
                    // before sampling.
                    var grown = Growth.Field(GrowthOf(s.Texture) ?? GrowthKind.Labyrinth, tile, tile,
                        Math.Max(0.01, s.FeatureSize), Math.Max(0.05, s.Stretch), s.TextureSeed,
                        out int rx, out int ry);
                    f = (u, v) => grown.Sample(u * rx, v * ry);
                    break;
                default: f = (u, v) => Fbm(u, v, cellsX, cells, oct, rough, seed, null); break;
            }
            // Evaluated on a px x px grid at pixel centres.
            var hf = HeightField.FromFunction(px, px, f);
            return normalise ? Normalised(hf, px) : hf;
        }

        /// <summary>
        /// Two passes: find the minimum and maximum over the pixel centres, then rebuild the grid
        /// with lo mapped to 0 and hi to 1.
        /// </summary>
        static HeightField Normalised(HeightField h, int px)
        {
            double lo = double.MaxValue, hi = double.MinValue;
            for (int j = 0; j < px; j++)
                for (int i = 0; i < px; i++)
                {
                    double v = h.Sample((i + 0.5) / px, (j + 0.5) / px, true);
                    lo = Math.Min(lo, v);
                    hi = Math.Max(hi, v);
                }
            // The 1e-9 floor keeps a flat field from dividing by zero; every pixel then maps to 0.
            double span = Math.Max(1e-9, hi - lo);
            return HeightField.FromFunction(px, px, (u, v) => (h.Sample(u, v, true) - lo) / span);
        }

        // ---- noise primitives ----------------------------------------------

        static double Smooth(double a, double b, double x)
        {
            // Smoothstep: 0 below a, 1 above b, with zero slope at both ends.
            double t = Math.Max(0, Math.Min(1, (x - a) / (b - a)));
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Triangle wave, 0 at integers and 1 halfway between: Tri(0.25) = 1 - |0.5 - 1| = 0.5.
        /// </summary>
        static double Tri(double t) { double f = t - Math.Floor(t); return 1.0 - Math.Abs(2 * f - 1); }

        /// <summary>Bright lines at integer coordinates; the two directions are combined with max, so lines stay crisp where they cross.</summary>
        static double Line(double t) { double f = t - Math.Floor(t); return 1.0 - Smooth(0.04, 0.12, Math.Min(f, 1 - f)); }

        /// <summary>
        /// Mixes the cell coordinates and seed into 32 pseudo-random bits; unchecked lets the
        /// multiplications wrap instead of throwing.
        /// </summary>
        static uint Hash(int x, int y, uint seed)
        {
            unchecked
            {
                int h = x * 374761393 + y * 668265263 + (int)(seed * 0x85EBCA77u);
                var u = (uint)h;
                u = (u ^ (u >> 13)) * 1274126177u;
                return u ^ (u >> 16);
            }
        }

        /// <summary>
        /// Gradient noise whose lattice wraps every cx by cy cells, so the value at u = 1 equals
        /// the value at u = 0 and tiles join without a seam.
        /// </summary>
        public static double Perlin(double u, double v, int cx, int cy, uint seed)
        {
            double L(int p, int q, double dx, double dy)
            {
                int X = ((p % cx) + cx) % cx, Y = ((q % cy) + cy) % cy;
                // The low 16 bits of the hash choose a gradient direction anywhere on the circle.
                double grad_angle = (Hash(X, Y, seed) & 0xFFFFu) / 65536.0 * 2.0 * Math.PI;
                return Math.Cos(grad_angle) * dx + Math.Sin(grad_angle) * dy;
            }
            double x = u * cx, y = v * cy;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = x - x0, fy = y - y0;
            // The quintic fade 6t^5 - 15t^4 + 10t^3 has zero first and second derivatives at the
            // lattice points, which hides the grid.
            double sx = fx * fx * fx * (fx * (fx * 6 - 15) + 10), sy = fy * fy * fy * (fy * (fy * 6 - 15) + 10);
            // Each corner contributes the dot product of its gradient with the offset from that
            // corner.
            double n00 = L(x0, y0, fx, fy), n10 = L(x0 + 1, y0, fx - 1, fy), n01 = L(x0, y0 + 1, fx, fy - 1), n11 = L(x0 + 1, y0 + 1, fx - 1, fy - 1);
            double nx0 = n00 + (n10 - n00) * sx, nx1 = n01 + (n11 - n01) * sx;
            return (nx0 + (nx1 - nx0) * sy) * 1.41; // ~[-1,1] (gain the gradient noise a little so extremes are reachable); Normalised() stretches to [0,1] anyway
        }

        /// <summary>
        /// Each octave doubles the lattice counts by shifting, so the counts stay integers and
        /// every octave still wraps with the tile.
        /// </summary>
        public static double Fbm(double u, double v, int cx, int cy, int octaves, double roughness, uint seed, Func<double, double> shape)
        {
            double sum = 0, amp = 1, ampSum = 0;
            for (int o = 0; o < octaves; o++)
            {
                // A per-octave seed offset keeps the octaves from being copies of one pattern at
                // different scales.
                double n = Perlin(u, v, cx << o, cy << o, seed + (uint)(o * 101));
                // Without a shape, n in roughly [-1,1] is mapped to [0,1]; Ridged passes 1 - |n|
                // instead.
                sum += amp * (shape != null ? shape(n) : (0.5 + 0.5 * n));
                ampSum += amp;
                amp *= roughness;
            }
            // Dividing by the weight total keeps the range independent of octave count: three
            // octaves at roughness 0.5 weigh 1, 0.5 and 0.25, total 1.75, and roughness 0 leaves
            // only the first octave.
            return sum / Math.Max(1e-9, ampSum);
        }

        /// <summary>F1 = nearest cell-point distance, F2 = second nearest (both in cell units).</summary>
        public static (double F1, double F2) Worley(double u, double v, int cx, int cy, uint seed)
        {
            double fx = u * cx, fy = v * cy;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            // 9 exceeds any distance from a point in the centre cell to a feature point in the 3 x
            // 3 neighbourhood, so the first cells always replace these.
            double F1 = 9, F2 = 9;
            for (int dj = -1; dj <= 1; dj++)
                for (int di = -1; di <= 1; di++)
                {
                    int cellX = x0 + di, cellY = y0 + dj;
                    // Cell coordinates wrap by cx and cy, so neighbours past the tile edge reuse
                    // the feature points of the opposite edge.
                    uint cell_hash = Hash(((cellX % cx) + cx) % cx, ((cellY % cy) + cy) % cy, seed);
                    // Feature points stay in the inner 80% of each cell, with the x offset taken
                    // from the low 16 hash bits and y from the high 16.
                    double fpx = cellX + 0.1 + 0.8 * ((cell_hash & 0xFFFFu) / 65536.0), fpy = cellY + 0.1 + 0.8 * ((cell_hash >> 16) / 65536.0);
                    double d = Math.Sqrt((fpx - fx) * (fpx - fx) + (fpy - fy) * (fpy - fy));
                    // Keeps the two smallest distances; a new nearest pushes the old nearest into
                    // F2.
                    if (d < F1) { F2 = F1; F1 = d; } else if (d < F2) F2 = d;
                }
            return (F1, F2);
        }
    }

    /// <summary>Named height recipes that take all their knobs in one step, so you try one before you know what the sliders mean.</summary>
    public static class TexturePresets
    {
        /// <summary>
        /// Each Apply overwrites the texture settings in place through Set; the positional
        /// arguments are feature size, tile width, depth, octaves and roughness.
        /// </summary>
        public static readonly (string Name, Action<DisplaceSettings> Apply)[] All =
        {
            ("Sand (fine matte), 0.05 mm",   s => Set(s, TextureKind.Noise,     1,   20, 0.05, 4, 0.6)),
            ("Orange peel, 0.08 mm",         s => Set(s, TextureKind.Noise,     3,   30, 0.08, 2, 0.4)),
            ("Stone (ridged), 0.4 mm",       s => Set(s, TextureKind.Ridged,    6,   60, 0.4,  5, 0.55)),
            ("Hammered metal, 0.25 mm",      s => Set(s, TextureKind.Cells,     5,   40, 0.25, 4, 0.5)),
            ("Crackle, 0.15 mm",             s => Set(s, TextureKind.CellEdges, 4,   40, 0.15, 4, 0.5)),
            ("Leather grain, 0.15 mm",       s => Set(s, TextureKind.Leather,   2.5, 30, 0.15, 3, 0.5)),
            ("Stipple dots, 0.1 mm",         s => Set(s, TextureKind.Stipple,   2,   20, 0.1,  4, 0.5)),
            ("Wood grain, 0.15 mm",          s => Set(s, TextureKind.Wood,      3,   60, 0.15, 3, 0.5, stretch: 4)),
            ("Brushed metal, 0.03 mm",       s => Set(s, TextureKind.Brushed,   0.5, 40, 0.03, 3, 0.6)),
            ("Knurl (diamond), 0.4 mm",      s => Set(s, TextureKind.Knurl,     3,   30, 0.4,  4, 0.5)),
            ("Cross-hatch, 0.2 mm",          s => Set(s, TextureKind.CrossHatch,3,   30, 0.2,  4, 0.5)),
            ("Labyrinth (brain coral), 0.4 mm", s => Set(s, TextureKind.Labyrinth, 3,   40, 0.4,  4, 0.5, fine: 10)),
            ("Spots (studs), 0.3 mm",        s => Set(s, TextureKind.Spots,     3,   40, 0.3,  4, 0.5, fine: 10)),
            ("Coral, 0.4 mm",                s => Set(s, TextureKind.Coral,     3.5, 40, 0.4,  4, 0.5, fine: 10)),
            ("Net (hollows), 0.3 mm",        s => Set(s, TextureKind.Net,       3,   40, 0.3,  4, 0.5, fine: 10)),
            ("Worms, 0.3 mm",                s => Set(s, TextureKind.Worms,     2.5, 35, 0.3,  4, 0.5, fine: 10)),
            ("Zebra stripes, 0.3 mm",        s => Set(s, TextureKind.Labyrinth, 3,   40, 0.3,  4, 0.5, 3, fine: 10)),
        };

        static void Set(DisplaceSettings s, TextureKind kind, double size, double tile, double depth, int octaves = 4, double rough = 0.5, double stretch = 1, double fine = 6)
        {
            s.Source = ImageSource.Generated;
            s.Texture = kind;
            s.FeatureSize = size;
            s.ImageWidth = tile;
            s.Tile = true;
            s.Amplitude = depth;
            s.Octaves = octaves;
            s.Roughness = rough;
            s.Stretch = stretch;
            // Invert, zero level and blur are reset, so the preset starts from the plain texture.
            s.Invert = false;
            s.ZeroLevel = 0;
            s.Blur = 0;
            // Resolution is only ever lowered, to size / fine with a floor of 0.1: size 3 with
            // fine 10 gives 0.3, while a current 0.2 stays 0.2.
            s.Resolution = Math.Min(s.Resolution, Math.Max(0.1, size / fine));
        }
    }

    /// <summary>One closed region of a crease split, in projected plane coordinates.</summary>

    public sealed class CreasePiece
    {
        public Vec2[] Polygon;
        public CreaseEdge[] Kinds;
        public int Region;
        /// <summary>
        /// Axis-aligned bounds of Polygon; Contains tests them as a cheap reject before the polygon
        /// test in CreaseNetwork.Inside, and points on the box border pass this first stage.
        /// </summary>
        public Vec2 Min, Max;
        public double Area;

        public bool Contains(Vec2 p) =>
            p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y
            && CreaseNetwork.Inside(Polygon, p);
    }
}
