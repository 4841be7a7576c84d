/*
 * Rasterises the same shape and line lists that Fill paints, but into an int buffer of
 * premultiplied ARGB, which is then copied into a reusable bitmap. The buffer, bitmap and face
 * mask persist between calls. They are rebuilt only when the size changes, and the mask also when
 * the face key changes. Each shape is scan-converted at pixel centres and overwrites the pixels it
 * covers. The crease lines are then blended over, and the pixel's face-mask bit picks full or
 * faint values throughout.
 */
namespace AdvancedSurfaceTools {

	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Drawing.Imaging;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Fills the facet shapes and crease lines on the CPU, in pixel order,
	/// into a bitmap, and draws that bitmap unscaled. Pixels outside the
	/// face are kept faint, as the path fill draws them.
	/// </summary>
	internal sealed class GeoFastRaster : IDisposable {

		int _w,_h;
		int[] _pixels;
		bool[] _onFace;
		string _maskKey;
		Bitmap _image;

		public void Dispose() { if(_image!=null) _image.Dispose(); _image = null; }

		/// <summary>
		/// Fills each shape into the pixels, opaque inside the face and faint
		/// outside it, then blends in the crease lines and draws the result.
		/// </summary>
		public void Draw(Graphics g,int width,int height,List<(PointF[] pts,System.Drawing.Color c)> shapes,List<PointF[]> lines,
			GraphicsPath face,string faceKey,bool creases) {
			if(width<1 || height<1) return;
			if(_pixels==null || width!=_w || height!=_h) {
				_w = width;
				_h = height;
				_pixels = new int[_w*_h];
				if(_image!=null) _image.Dispose();
				// The premultiplied format lets the int buffer be copied in without converting. On
				// little-endian, 0xAARRGGBB lands as the B,G,R,A bytes.
				_image = new Bitmap(_w,_h,PixelFormat.Format32bppPArgb);
				// The mask must be rebuilt at the new size.
				_maskKey = null;
			} else Array.Clear(_pixels,0,_pixels.Length);
			string key = face==null ? "none" : faceKey;
			// A null face always uses the key "none", so the mask is cleared once and then reused.
			if(key!=_maskKey) { Mask(face); _maskKey = key; }
			var xs = new double[8];
			foreach(var sh in shapes) {
				PointF[] p = sh.pts;
				int n = p.Length;
				// Only shapes of 3 to 8 points are drawn, because xs holds 8 crossings.
				if(n<3 || n>8) continue;
				float top = float.MaxValue,bottom = float.MinValue;
				for(int i = 0;i<n;i++) { if(p[i].Y<top) top = p[i].Y; if(p[i].Y>bottom) bottom = p[i].Y; }
				// These are the rows whose pixel centres lie within the shape's height. For
				// example, top 2.3 and bottom 5.7 give rows 2 to 5 (centres 2.5 to 5.5).
				int y0 = Math.Max(0,(int)Math.Ceiling(top-0.5));
				int y1 = Math.Min(_h-1,(int)Math.Floor(bottom-0.5));
				if(y0>y1) continue;
				int firstColor = unchecked((int)0xff000000|(sh.c.R<<16)|(sh.c.G<<8)|sh.c.B);
				// A faint pixel has alpha 60 with each channel scaled by 60/255, the same faint
				// alpha that Fill uses.
				int lastColor = unchecked((int)0x3c000000|(sh.c.R*60/255<<16)|(sh.c.G*60/255<<8)|sh.c.B*60/255); // faint, premultiplied
				for(int row = y0;row<=y1;row++) {
					double sy = row+0.5;
					int count = 0;
					for(int i = 0,j = n-1;i<n;j=i++) {
						PointF a1 = p[j],b1 = p[i];
						// The half-open test counts a vertex lying exactly on the scanline only
						// once.
						if((a1.Y<=sy)==(b1.Y<=sy)) continue;
						xs[count++] = a1.X+(sy-a1.Y)*(b1.X-a1.X)/(b1.Y-a1.Y);
					}
					if(count<2) continue;
					if(count==2) { if(xs[0]>xs[1]) { double t = xs[0];xs[0] = xs[1];xs[1] = t; } }
					else Array.Sort(xs,0,count);
					for(int i = 0;i+1<count;i+=2) {
						int x0 = Math.Max(0,(int)Math.Ceiling(xs[i]-0.5));
						// The span covers pixels whose centres lie in [xs0, xs1). For example, 1.2
						// to 4.7 fills pixels 1 to 4.
						int x1 = Math.Min(_w-1,(int)Math.Ceiling(xs[i+1]-0.5)-1);
						int row_w = row*_w;
						if(_onFace==null) {
							for(int x = x0;x<=x1;x++) _pixels[row_w+x] = firstColor;
							continue;
						}
						for(int x = x0;x<=x1;x++) _pixels[row_w+x] = _onFace[row_w+x] ? firstColor : lastColor;
					}
				}
			}
			if(creases && lines!=null) {
				foreach(PointF[] l in lines) {
					// The lines are blended after all shapes are filled, so they stay on top.
					for(int i = 0;i+1<l.Length;i++) Line(l[i],l[i+1]);
				}
			}
			BitmapData d = _image.LockBits(new Rectangle(0,0,_w,_h),ImageLockMode.WriteOnly,PixelFormat.Format32bppPArgb);
			try {
				// When rows carry no padding, the whole buffer is copied at once; otherwise it is
				// copied row by row.
				if(d.Stride==_w*4) Marshal.Copy(_pixels,0,d.Scan0,_pixels.Length);
				else for(int row = 0;row<_h;row++) Marshal.Copy(_pixels,row*_w,d.Scan0+row*d.Stride,_w);
			} finally { _image.UnlockBits(d); }
			var quality = g.CompositingQuality;
			var mode = g.InterpolationMode;
			g.InterpolationMode = InterpolationMode.NearestNeighbor;
			g.DrawImageUnscaled(_image,0,0);
			g.InterpolationMode = mode;
			g.CompositingQuality = quality;
		}

		void Line(PointF a,PointF b) {
			double dx = b.X-a.X,dy = b.Y-a.Y;
			// The DDA takes one step per pixel along the longer axis, so a 10×3 segment gets 10
			// steps and 11 samples.
			int steps = (int)Math.Ceiling(Math.Max(Math.Abs(dx),Math.Abs(dy)));
			if(steps<1) steps = 1;
			if(steps>4*(_w+_h)) return; // degenerate hairline through the viewport
			double sx = dx/steps,sy = dy/steps;
			double x = a.X,y = a.Y;
			// Each step blends the line colour over the pixel, faint outside
			// the face.
			for(int n = 0;n<=steps;n++,x += sx,y += sy) {
				int cx = (int)Math.Floor(x),cy = (int)Math.Floor(y);
				if(cx<0 || cy<0 || cx>=_w || cy>=_h) continue;
				int i = cy*_w+cx;
				int alpha = _onFace==null || _onFace[i] ? 170 : 40;
				int bg = _pixels[i];
				int ba = (bg>>24)&0xff,br = (bg>>16)&0xff,bgg = (bg>>8)&0xff,bb = bg&0xff;
				int inv = 255-alpha;
				// This is premultiplied source-over with the colour (40,50,70). For example, alpha
				// 170 over a cleared pixel gives alpha 170 and red 26.
				int fa = alpha+ba*inv/255;
				int fr = 40*alpha/255+br*inv/255;
				int fg = 50*alpha/255+bgg*inv/255;
				int fb = 70*alpha/255+bb*inv/255;
				_pixels[i] = (fa<<24)|(fr<<16)|(fg<<8)|fb;
			}
		}

		void Mask(GraphicsPath face) {
			if(face==null) { _onFace = null; return; }
			using(var mask = new Bitmap(_w,_h,PixelFormat.Format32bppArgb)) {
				using(Graphics g = Graphics.FromImage(mask)) {
					g.Clear(Color.Black);
					// Antialiasing is off, so every mask pixel is fully in or out. The low byte
					// (blue) above 127 marks a pixel as on the face.
					g.SmoothingMode = SmoothingMode.None;
					g.FillPath(Brushes.White,face);
				}
				BitmapData mb = mask.LockBits(new Rectangle(0,0,_w,_h),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);
				int[] buffer = new int[_w*_h];
				try {
					if(mb.Stride==_w*4) Marshal.Copy(mb.Scan0,buffer,0,buffer.Length);
					else for(int row = 0;row<_h;row++) Marshal.Copy(mb.Scan0+row*mb.Stride,buffer,row*_w,_w);
				} finally { mask.UnlockBits(mb); }
				_onFace = new bool[buffer.Length];
				for(int i = 0;i<buffer.Length;i++) _onFace[i] = (buffer[i]&0xff)>127;
			}
		}
	}
}
