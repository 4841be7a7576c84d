/*
 * Draws lines and dots into an int array and puts that array on screen in one copy. Each frame
 * must start with Begin, which sizes or clears the buffer. Line and Dot then write clipped pixels,
 * and End copies the buffer into the bitmap and draws it at the top-left corner. Pixels never
 * written stay zero, which is fully transparent in the premultiplied format, so whatever is
 * already drawn shows through.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A small software rasteriser for one-pixel lines and square dots: they are written into a plain int
    /// array and copied to the screen as one bitmap, which is cheaper than many separate GDI calls.
    /// </summary>
    internal sealed class LineRaster : IDisposable
    {
        int _w, _h;
        /// <summary>
        /// One int per pixel, row by row, so pixel (x, y) is at y × _w + x.
        /// </summary>
        int[] _pixels;
        Bitmap _image;

        public void Dispose()
        {
            _image?.Dispose();
            _image = null;
        }

        /// <summary>Start a new picture of the given size (a new bitmap only when the size changed).</summary>
        public void Begin(int width, int height)
        {
            // Sizes below 1 are raised to 1 so the bitmap can be created.
            if (_pixels == null || width != _w || height != _h)
            {
                _w = Math.Max(1, width);
                _h = Math.Max(1, height);
                _pixels = new int[_w * _h];
                _image?.Dispose();
                _image = new Bitmap(_w, _h, PixelFormat.Format32bppPArgb);
            }
            else Array.Clear(_pixels, 0, _pixels.Length);
        }

        /// <summary>
        /// Alpha is always FF and the colour's own alpha is dropped, so every drawn pixel is
        /// opaque; at full alpha the premultiplied format stores the same bytes.
        /// </summary>
        public static int Argb(Color c) => unchecked((int)(0xFF000000u | (uint)(c.R << 16) | (uint)(c.G << 8) | c.B));

        /// <summary>A one-pixel segment (clipped to the picture; <see cref="Begin"/> clears it).</summary>
        public void Line(float ax, float ay, float bx, float by, int argb)
        {
            // Skips a segment whose two ends lie off the same side of the picture; a segment
            // crossing the picture is clipped pixel by pixel below.
            if ((ax < 0 && bx < 0) || (ay < 0 && by < 0) || ax >= _w && bx >= _w || ay >= _h && by >= _h) return;
            double dx = bx - ax, dy = by - ay, t0 = 0, t1 = 1;
            // Trims the segment to the picture plus a one-pixel margin so only the visible part is stepped.
            if (!ClipEdge(-dx, ax + 1.0, ref t0, ref t1) || !ClipEdge(dx, _w + 1.0 - ax, ref t0, ref t1)
                || !ClipEdge(-dy, ay + 1.0, ref t0, ref t1) || !ClipEdge(dy, _h + 1.0 - ay, ref t0, ref t1)) return;
            double cx = ax + t0 * dx, cy = ay + t0 * dy;
            dx *= t1 - t0; dy *= t1 - t0;
            // One step per pixel along the longer axis: from (0,0) to (10,3), n is 10 and each
            // step moves 1 in x and 0.3 in y, writing 11 pixels including both ends.
            int n = (int)Math.Ceiling(Math.Max(Math.Abs(dx), Math.Abs(dy)));
            if (n < 1) n = 1;
            if (n > 4 * (_w + _h)) return; // degenerate coordinates would otherwise take far too many steps
            double sx = dx / n, sy = dy / n, x = cx, y = cy;
            for (int i = 0; i <= n; i++)
            {
                int px = (int)Math.Floor(x), py = (int)Math.Floor(y);
                if (px >= 0 && py >= 0 && px < _w && py < _h) _pixels[py * _w + px] = argb;
                x += sx; y += sy;
            }
        }

        static bool ClipEdge(double p, double q, ref double t0, ref double t1)
        {
            if (p == 0) return q >= 0;
            double r = q / p;
            if (p < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
            else { if (r < t0) return false; if (r < t1) t1 = r; }
            return true;
        }

        /// <summary>Marker for a point: a small square.</summary>
        public void Dot(float x, float y, int size, int argb)
        {
            // The square is centred on the rounded point; an even size sits one pixel toward the
            // top-left, so size 4 at x 10 covers 8 to 11.
            int ox = (int)Math.Round(x) - size / 2, oy = (int)Math.Round(y) - size / 2;
            for (int j = 0; j < size; j++)
                for (int i = 0; i < size; i++)
                {
                    int px = ox + i, py = oy + j;
                    if (px >= 0 && py >= 0 && px < _w && py < _h) _pixels[py * _w + px] = argb;
                }
        }

        public void End(Graphics g)
        {
            var bd = _image.LockBits(new Rectangle(0, 0, _w, _h), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try
            {
                // When rows have no padding, the whole buffer goes over in one copy; otherwise
                // each row is copied to its own stride-spaced start.
                if (bd.Stride == _w * 4) Marshal.Copy(_pixels, 0, bd.Scan0, _pixels.Length);
                else for (int y = 0; y < _h; y++) Marshal.Copy(_pixels, y * _w, bd.Scan0 + y * bd.Stride, _w);
            }
            finally { _image.UnlockBits(bd); }
            var oldMode = g.InterpolationMode;
            // Sets nearest-neighbour interpolation for this draw, then restores the caller's mode.
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.DrawImageUnscaled(_image, 0, 0);
            g.InterpolationMode = oldMode;
        }
    }
}
