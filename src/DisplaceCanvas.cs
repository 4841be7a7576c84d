/*
 * Draws an image-displacement preview on a face outline inside a Windows Forms control, and lets
 * the user edit it with the mouse. A view state (`_view` centre and `_zoom` pixels per unit, with
 * y pointing up) maps design space to the screen through `ToScreen` and `ToWorld`, and every
 * drawing step and hit test goes through these two. Painting stacks the face fill, the placed or
 * tiled image, the edge fade rings, the modifier overlays, the outline, the axes, the edge picks,
 * the handles and the status text. Mouse handlers choose a drag mode on press and change the view,
 * the image offset or a handle on move. They raise `Edited` for each live change and
 * `EditCommitted` once an edit is finished, while the wheel rotates, scales or zooms.
 */
namespace AdvancedSurfaceTools
{
  using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
  using System.Diagnostics;

  public class DisplaceCanvas : Control
{
    /// <summary>
    /// Setting `Selected` repaints. Paint casts it to `Modifier` to draw an influence, and hover
    /// tests it against `EdgeDistance`; any other object only reaches the overlay helpers.
    /// </summary>
    private object _selected;
    /// <summary>
    /// Reports a change made elsewhere the same way a drag step does: repaint, then raise `Edited`
    /// but not `EditCommitted`.
    /// </summary>
    internal void LiveEdit()
    {
      Invalidate();
      Edited?.Invoke();
    }
    /// <summary>
    /// Filled by `HitHandle` on a left press and used by `SetHandle` on each move while the drag is
    /// `Handle`; the owner is cleared on mouse up.
    /// </summary>
    private object _dragOwner;
    private int _dragHandle;
    private string _label;
    private Bitmap _image;
    /// <summary>
    /// Record which PNG array and which `Invert` flag `_image` was decoded from. The array is
    /// compared by reference, so assigning a new array reloads even when the bytes are equal.
    /// </summary>
    private byte[] _imageFor;
    private bool _imageInverted;
    private Drag _drag;
    /// <summary>
    /// `_last` is the previous pointer position, so each move applies only the step since the last
    /// event; `_moved` tells `OnMouseUp` whether anything changed.
    /// </summary>
    private Point _last;
    private bool _moved;
    // The world point where an image drag started and the image offset then.
    private Vec2 _grabWorld;
    private double _grabOffX, _grabOffY;
    public event Action<object> SelectionRequested;
    public object Selected { get { return _selected; } set { _selected = value; Invalidate(); } }
    public DisplaceSettings Settings { get; set; }
    public event Action Edited;

    public event Action EditCommitted;
    public FaceOutline Outline { get; private set; }
    public readonly CanvasHint ContextHint = new CanvasHint();

    // View: design-space point shown at the control centre, pixels per unit.
  private double _zoom = 3.0;
    /// <summary>
    /// Fitting is deferred to the next paint. The flag starts true and is set again when the first
    /// outline arrives or on `FitView`.
    /// </summary>
    private bool _needsFit = true;
    private Vec2 _view;

    public DisplaceCanvas()
    {
      DoubleBuffered = true;
      ResizeRedraw = true;
      BackColor = Color.White;
      SetStyle(ControlStyles.UserPaint |
               ControlStyles.Selectable |
               ControlStyles.AllPaintingInWmPaint, true);
      TabStop = true;
    }

    public void SetFace(FaceOutline outline, string label)
    {
      // Only the change from no outline to an outline refits; later outlines keep the user's pan
      // and zoom.
      bool first = Outline == null && outline != null;
      Outline = outline;
      _label = label;
      if (first) _needsFit = true;
      Invalidate();
    }

    public void FitView()
    {
      _needsFit = true;
      Invalidate();
    }

    public Vec2 ViewCenter { get { return _view; } }

    // ---------------------------------------------------- coordinates

    private PointF ToScreen(Vec2 p)
    {
      // Screen y grows downward while design y grows upward, hence the minus on the y term.
      // Example: a 200×100 control, `_view` (10,0) and zoom 2 put design (15,5) at (100+10, 50−10)
      // = (110,40).
      return new PointF(
        (float)(Width / 2.0 + (p.X - _view.X) * _zoom),
        (float)(Height / 2.0 - (p.Y - _view.Y) * _zoom));
    }

    /// <summary>
    /// Inverse of `ToScreen`: pixel (110,40) under the same view gives back (15,5).
    /// </summary>
    private Vec2 ToWorld(Point pt)
    {
      return new Vec2(
        _view.X + (pt.X - Width / 2.0) / _zoom,
        _view.Y - (pt.Y - Height / 2.0) / _zoom);
    }

    private void Fit()
    {
      // With no outline, a 100-unit square around the origin is fitted.
      Vec2 lo = new Vec2(-50, -50);
      Vec2 hi = new Vec2(50, 50);
      if (Outline != null && !Outline.IsEmpty)
      {
        lo = Outline.Min;
        hi = Outline.Max;
      }
      _view = (lo + hi) * 0.5;
      // Sizes are raised to 1 so a degenerate box still gives a finite zoom. The division by 1.15
      // leaves about a 15% margin. Example: a 200×100 box in a 460×230 control gives min(2.3,
      // 2.3)/1.15 = 2.
      double w = Math.Max(1.0, hi.X - lo.X);
      double h = Math.Max(1.0, hi.Y - lo.Y);
      _zoom = Math.Max(0.001, Math.Min(Width / w, Height / h) / 1.15);
      _needsFit = false;
    }

    // ---------------------------------------------------- paint

  protected override void WndProc(ref Message m)
  {
    // Any exception from message handling, painting included, is passed to `Log.Error` and not
    // rethrown.
    try
    {
      base.WndProc(ref m);
    }
    catch (Exception ex)
    {
      Log.Error("Surface Displace", "canvas", ex);
    }
  }

  protected override void OnPaint(PaintEventArgs e)
  {
    // Paint time is reported even when `PaintCore` throws.
    var sw = Stopwatch.StartNew();
    try { PaintCore(e); }
    finally
    {
      OpenTiming.Paint(sw.Elapsed.TotalMilliseconds);
      DragTrace.Add("canvas: paint", sw.Elapsed.TotalMilliseconds);
    }
  }

  private void PaintCore(PaintEventArgs e)
    {
      Graphics g = e.Graphics;
      // Below 2 pixels nothing useful can be drawn, and a fit at that size would keep a near-zero
      // zoom until the next fit.
      if (Width < 2 || Height < 2) return;

      // First view is computed here, not in the constructor: on a form that
      // is still laying out, the size and the geometry seen then are wrong.
      if (_needsFit) Fit();

      g.SmoothingMode = SmoothingMode.AntiAlias;
      GraphicsPath face = null;

      if (Outline != null && !Outline.IsEmpty)
      {
        // Alternate fill turns nested loops into holes, so both the fill and the later clip leave
        // them out.
        face = new GraphicsPath(FillMode.Alternate);
        foreach (Vec2[] loop in Outline.Loops)
          face.AddPolygon(loop.Select(ToScreen).ToArray());
        using (SolidBrush fill = new SolidBrush(Color.FromArgb(235, 243, 255)))
          g.FillPath(fill, face);
      }

      // The call order is the stacking order, so each later layer draws over the earlier ones.
      DrawImage(g, face);
      DrawFadeBand(g, face);
      Modifier influenced = _selected as Modifier;
      if (influenced != null)
        ModifierOverlay.DrawInfluence(g, influenced, Outline, Width, Height, ToWorld);
      DrawOutline(g);
      DrawAxes(g);
      FollowEdgesUi.DrawEdgePicks(g, Outline, _selected, ToScreen, Font);
      ContextHint.Note(this, ModifierOverlay.ContextHint(_selected, Outline));
      ModifierOverlay.DrawHandles(g, Editables(), _selected, ToScreen, _zoom);

      if (Outline == null)
        g.DrawString("No faces yet — pick them into the Faces box on the page.",
          Font, Brushes.Gray, 8, Height - 24);
      if (Settings?.ImagePng == null)
        g.DrawString("No image — click 'Load image…'.", Font, Brushes.Gray, 8, Height - 42);
      // The warning line sits above the two status lines, at 60, 42 and 24 pixels from the bottom.
      string warn = Settings != null ? Displacer.PositionFor(Settings, Outline)?.Note : null;
      if (warn != null)
        g.DrawString("⚠ " + warn, Font, Brushes.Firebrick, 8, Height - 60);

      // `face` also serves as the clip for the image passes, so it is disposed only after all
      // drawing.
      if (face != null) face.Dispose();
    }

    // The image, transformed the way displacement transforms it: it follows
    // the offset and rotation, it is shown as it is seen on the face, and the
    // selected face stays on top of the greyed surroundings.
    private void DrawImage(Graphics g, GraphicsPath face)
    {
      DisplaceSettings s = Settings;
      if (s?.ImagePng == null) return;

      // `new Bitmap(loaded)` copies the pixels, which lets the stream close while `_image` stays
      // valid.
      if (_imageFor != s.ImagePng || _imageInverted != s.Invert)
      {
        if (_image != null) _image.Dispose();
        using (MemoryStream ms = new MemoryStream(s.ImagePng))
        using (Bitmap loaded = new Bitmap(ms))
          _image = s.Invert ? Inverted(loaded) : new Bitmap(loaded);
        _imageFor = s.ImagePng;
        _imageInverted = s.Invert;
      }

      int iw = _image.Width, ih = _image.Height;
      string note;
      double w = Displacer.ImageWidth(s, Outline, out note);
      // Height keeps the image aspect: a 400×200 image at width 50 is 25 units tall.
      double h = w * ih / iw;
      if (w <= 0) return;

      // Maps image pixels to the screen, with each step appended in turn. It scales pixels to
      // design units with y flipped, centres the image on the origin, rotates, moves to the offset
      // relative to the view centre, zooms with the screen's y flip, then shifts to the control
      // centre. The two y flips cancel, so the image appears upright.
      Matrix m = new Matrix();
      m.Scale((float)(w / iw), (float)(-h / ih));
      m.Translate((float)(-w / 2.0), (float)(h / 2.0), MatrixOrder.Append);
      m.Rotate((float)s.Rotation, MatrixOrder.Append);
      m.Translate((float)(s.OffsetX - _view.X), (float)(s.OffsetY - _view.Y), MatrixOrder.Append);
      m.Scale((float)_zoom, (float)-_zoom, MatrixOrder.Append);
      m.Translate(Width / 2f, Height / 2f, MatrixOrder.Append);

      // Without tiling all bounds stay 0, so the loops below draw the single tile at (0,0).
      int x0 = 0, x1 = 0, y0 = 0, y1 = 0;
      if (s.Tile)
      {
        // The inverse maps the four screen corners back into image pixels. Dividing by the image
        // size gives the tile indices that cover the view, capped at ±20 so a far zoom-out draws
        // at most 41×41 tiles.
        using (Matrix inv = m.Clone())
        {
          inv.Invert();
          PointF[] corners =
          {
            new PointF(0, 0), new PointF(Width, 0),
            new PointF(Width, Height), new PointF(0, Height)
          };
          inv.TransformPoints(corners);
          x0 = Math.Max(-20, (int)Math.Floor(corners.Min(c => c.X) / iw));
          x1 = Math.Min(20, (int)Math.Floor(corners.Max(c => c.X) / iw));
          y0 = Math.Max(-20, (int)Math.Floor(corners.Min(c => c.Y) / ih));
          y1 = Math.Min(20, (int)Math.Floor(corners.Max(c => c.Y) / ih));
        }
      }

      GraphicsState state = g.Save();
      PositionField position = Displacer.PositionFor(s, Outline);
      // The per-pixel sampler handles tiling and any position field that bends design space.
      // Otherwise the matrix path below draws the image directly.
      if ((s.Tile || position != null) && OwnSampling)
      {
        // While `Draft` is set, sampling runs at a half or quarter resolution and is stretched
        // back nearest-neighbour. Example: a 400×300 control with a position field samples 100×75
        // pixels.
        int div = EdgeFlow.Draft ? (position != null ? 4 : 2) : 1;
        Sample(s, position, w, h, div);
        using (ImageAttributes faint = new ImageAttributes())
        {
          // `Matrix33` scales alpha to a quarter. The sample is drawn faint over the whole view,
          // then again at full strength clipped to the face.
          faint.SetColorMatrix(new ColorMatrix { Matrix33 = 0.25f });
          g.InterpolationMode = EdgeFlow.Draft ? InterpolationMode.NearestNeighbor : InterpolationMode.Bilinear;
          g.PixelOffsetMode = PixelOffsetMode.Half;
          Rectangle dest = new Rectangle(0, 0, _shifted.Width * div, _shifted.Height * div);
          g.DrawImage(_shifted, dest, 0, 0, _shifted.Width, _shifted.Height, GraphicsUnit.Pixel, faint);
          if (face != null)
          {
            g.SetClip(face, CombineMode.Replace);
            g.DrawImage(_shifted, dest, 0, 0, _shifted.Width, _shifted.Height, GraphicsUnit.Pixel);
          }
        }
        g.Restore(state);
        m.Dispose();
        return;
      }

      g.Transform = m;
      g.InterpolationMode = InterpolationMode.Bilinear;
      g.PixelOffsetMode = PixelOffsetMode.Half;
      using (ImageAttributes faint = new ImageAttributes())
      {
        faint.SetColorMatrix(new ColorMatrix { Matrix33 = 0.25f });
        // Pass 0 draws every tile faint. Pass 1 restores the saved state to drop the old clip,
        // clips to the face, resets the transform and draws the tiles opaque. Pass 1 is skipped
        // when there is no face.
        for (int pass = 0; pass < 2; pass++)
        {
          if (pass == 1)
          {
            if (face == null) break;
            g.Restore(state);
            state = g.Save();
            g.SetClip(face, CombineMode.Replace);
            g.Transform = m;
          }
          for (int tx = x0; tx <= x1; tx++)
            for (int ty = y0; ty <= y1; ty++)
              g.DrawImage(_image, new Rectangle(tx * iw, ty * ih, iw, ih), 0, 0, iw, ih,
                GraphicsUnit.Pixel, pass == 0 ? faint : null);
        }
      }
      g.Restore(state);
      m.Dispose();
    }

    /// <summary>
    /// Static, so it switches every canvas at once. When false, only the matrix path runs and any
    /// position field is not applied.
    /// </summary>
    internal static bool OwnSampling = true;
    private Bitmap _shifted;
    /// <summary>
    /// Describes the view and settings that produced `_shifted`; a paint with the same key reuses
    /// the bitmap.
    /// </summary>
    private string _shiftedKey;
    /// <summary>
    /// Unpacked ARGB copy of `_image`, rebuilt only when `_image` is a different bitmap object.
    /// </summary>
    private int[] _pixels;
    private Bitmap _pixelsOf;
    private void Sample(DisplaceSettings s, PositionField position, double w, double h, int div)
    {
      // Ceiling division: a 401-pixel width at div 2 gives 201 samples, so the stretched result
      // covers the last column.
      int W = Math.Max(1, (Width + div - 1) / div);
      int H = Math.Max(1, (Height + div - 1) / div);
      // Identity hashes of the position field and the image, plus round-trip text of each number,
      // mean any change of view, offset, rotation or size forces a resample.
      string key = (position != null ? RuntimeHelpers.GetHashCode(position) : 0) + "|" + div + "|" +
        RuntimeHelpers.GetHashCode(_image) + "|" +
        string.Join("|", new[] { _view.X, _view.Y, _zoom, W, H, s.OffsetX, s.OffsetY,
          s.Rotation, w, h }.Select(v => v.ToString("R"))) + "|" + s.Tile;
      if (key == _shiftedKey && _shifted != null) return;

      if (!ReferenceEquals(_pixelsOf, _image))
      {
        // A raw 1:1 copy of the file, so Scan0 is a plain row-major array of
        // the number the canvas read from it.
        using (Bitmap copy = new Bitmap(_image.Width, _image.Height,
          PixelFormat.Format32bppArgb))
        {
          using (Graphics cg = Graphics.FromImage(copy))
            cg.DrawImage(_image, 0, 0, _image.Width, _image.Height);
          BitmapData src = copy.LockBits(new Rectangle(0, 0, copy.Width, copy.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
          _pixels = new int[copy.Width * copy.Height];
          System.Runtime.InteropServices.Marshal.Copy(src.Scan0, _pixels, 0, _pixels.Length);
          copy.UnlockBits(src);
        }
        _pixelsOf = _image;
      }
      int iw = _image.Width, ih = _image.Height;

      int[] px = _pixels;
      int[] outPx = new int[W * H];
      // The rotation uses the opposite sign to the drawing rotation, taking design points back
      // into the image's own frame.
      double rot = -s.Rotation * Math.PI / 180.0;
      double zoom = _zoom, vx = _view.X, vy = _view.Y;
      double cw = Width / 2.0, ch = Height / 2.0;
      bool tile = s.Tile;
      // Rows run in parallel, and each iteration writes only its own row of `outPx`.
      System.Threading.Tasks.Parallel.For(0, H, y =>
      {
        for (int x = 0; x < W; x++)
        {
          // Samples the centre of each div×div block, converted to design space as `ToWorld` does.
          Vec2 sp = new Vec2(
            vx + ((x + 0.5) * div - cw) / zoom,
            vy - ((y + 0.5) * div - ch) / zoom);
          Vec2 design = position != null ? position.ToDesign(sp) : sp;
          Vec2 u = new Vec2(design.X - s.OffsetX, design.Y - s.OffsetY).Rotated(rot);
          // `ix` and `iy` run from 0 to 1 across the image, with y flipped. The offset point
          // itself gives (0.5, 0.5), and u = (w/2, h/2) gives the top-right corner (1, 0).
          double ix = u.X / w + 0.5;
          double iy = 0.5 - u.Y / h;
          // Tiling keeps only the fraction, so −0.25 wraps to 0.75. Without tiling, points off the
          // image stay 0, which is fully transparent.
          if (tile) { ix -= Math.Floor(ix); iy -= Math.Floor(iy); }
          else if (ix < 0 || ix >= 1 || iy < 0 || iy >= 1) continue;
          // Clamping keeps an index that lands on the image size inside the last column or row.
          int sx = Math.Min(iw - 1, (int)(ix * iw));
          int sy = Math.Min(ih - 1, (int)(iy * ih));
          outPx[y * W + x] = px[sy * iw + sx];
        }
      });

      // The old sample is disposed only after the new pixels are ready.
      if (_shifted != null) _shifted.Dispose();
      _shifted = new Bitmap(W, H, PixelFormat.Format32bppArgb);
      BitmapData dst = _shifted.LockBits(new Rectangle(0, 0, W, H),
        ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
      System.Runtime.InteropServices.Marshal.Copy(outPx, 0, dst.Scan0, outPx.Length);
      _shifted.UnlockBits(dst);
      _shiftedKey = key;
    }

    private static Bitmap Inverted(Bitmap src)
    {
      Bitmap b = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
      using (Graphics g = Graphics.FromImage(b))
      using (ImageAttributes a = new ImageAttributes())
      {
        // The −1 diagonal plus the last row's offset of 1 turns each colour channel into 1 − c,
        // while alpha is kept.
        a.SetColorMatrix(new ColorMatrix(new[] {
          new[] { -1f, 0, 0, 0, 0 }, new[] { 0f, -1f, 0, 0, 0 }, new[] { 0f, 0, -1f, 0, 0 },
          new[] { 0f, 0, 0, 1f, 0 }, new[] { 1f, 1f, 1f, 0, 1f } }));
        g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height), 0, 0,
          src.Width, src.Height, GraphicsUnit.Pixel, a);
      }
      return b;
    }


    // What actually changes near the edge: the displacement depth times the
    // distance factor, at the centre of each ring.
    private void DrawFadeBand(Graphics g, GraphicsPath face)
    {
      DisplaceSettings s = Settings;
      double Faded(double x) { return 1.0 - Falloff.Apply(s.FadeCurve, x); }
      // A surface-body output shows no fade unless `FadeOuter` is set.
      if (face == null || s == null || s.EdgeFade <= 0) return;
      if (s.Output == DisplaceOutput.SurfaceBody && !s.FadeOuter) return;

      Region saved = g.Clip;
      g.SetClip(face, CombineMode.Intersect);
      const int rings = 8;
      // Rings are drawn widest first. Ring i strokes the real edges with width 2·EdgeFade·(i+1)/8,
      // so inside the face clip it reaches (i+1)/8 of the fade distance. Its alpha is the drop in
      // `Faded` to the next ring's centre, so the overlaps build up toward the edge. Example:
      // `Faded` values of 0.3 and 0.2 at 6.5/8 and 7.5/8 give ring 6 an alpha of round(0.1·110) =
      // 11.
      for (int i = rings - 1; i >= 0; i--)
      {
        double value = i == rings - 1
          ? Faded((i + 0.5) / rings)
          : Faded((i + 0.5) / rings) - Faded((i + 1.5) / rings);
        int alpha = (int)System.Math.Round(System.Math.Max(0.0, value) * 110.0);
        if (alpha == 0) continue;
        using (Pen pen = new Pen(Color.FromArgb(alpha, 230, 110, 110),
          (float)(2.0 * s.EdgeFade * (i + 1) / rings * _zoom))
        {
          LineJoin = LineJoin.Round,
          StartCap = LineCap.Round,
          EndCap = LineCap.Round
        })
          Segments(g, pen, true);
      }
      // Puts back the clip that was in place before the face intersection.
      g.Clip = saved;
      saved.Dispose();
    }

    private void DrawOutline(Graphics g)
    {
      if (Outline == null || Outline.IsEmpty) return;
      // Edges flagged in `Outline.Real` are drawn solid and the rest dashed. The label sits just
      // above the bounding box's top-left corner.
      using (Pen exact = new Pen(Color.SteelBlue, 1.5f))
        Segments(g, exact, true);
      using (Pen approx = new Pen(Color.SteelBlue, 1f) { DashStyle = DashStyle.Dash })
        Segments(g, approx, false);
      PointF at = ToScreen(new Vec2(Outline.Min.X, Outline.Max.Y));
      if (_label != null) g.DrawString(_label, Font, Brushes.SteelBlue, at.X + 2, at.Y - 18);
    }

    private void Segments(Graphics g, Pen pen, bool real)
    {
      for (int loop = 0; loop < Outline.Loops.Count; loop++)
      {
        Vec2[] pts = Outline.Loops[loop];
        // Each point starts the edge to the next, wrapping to the first, and `Real[loop][i]` flags
        // that edge.
        for (int i = 0; i < pts.Length; i++)
        {
          if (Outline.Real[loop][i] != real) continue;
          g.DrawLine(pen, ToScreen(pts[i]), ToScreen(pts[(i + 1) % pts.Length]));
        }
      }
    }

    private void DrawAxes(Graphics g)
    {
      // Axes are a fixed 30 pixels at the design origin whatever the zoom, with y pointing up on
      // screen.
      PointF o = ToScreen(new Vec2(0, 0));
      using (Pen red = new Pen(Color.IndianRed, 1.5f) { EndCap = LineCap.ArrowAnchor })
      using (Pen green = new Pen(Color.SeaGreen, 1.5f) { EndCap = LineCap.ArrowAnchor })
      {
        g.DrawLine(red, o.X, o.Y, o.X + 30, o.Y);
        g.DrawLine(green, o.X, o.Y, o.X, o.Y - 30);
      }
    }


    private IEnumerable<object> Editables()
    {
      // Empty when there are no settings or no modifiers, so hit tests and handle drawing find
      // nothing.
      return Settings?.Modifiers?.Cast<object>() ?? Enumerable.Empty<object>();
    }

    private bool _ctrlForTest;
    /// <summary>
    /// Left press and release at a design point. `OnMouseDown` reads the flag as if Control were
    /// held, and the flag is cleared even if a handler throws.
    /// </summary>
    internal void CtrlClickForTest(Vec2 at)
    {
      Point pt = Point.Round(ToScreen(at));
      _ctrlForTest = true;
      try
        {
          OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, pt.X, pt.Y, 0));
          OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, pt.X, pt.Y, 0));
        }
        finally { _ctrlForTest = false; }
    }
    /// <summary>
    /// `what` selects the event: 0 is press, 1 is move, and any other value is release.
    /// </summary>
    internal void MouseForTest(int what, Vec2 at)
    {
      Point pt = Point.Round(ToScreen(at));
      if (what == 0) OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, pt.X, pt.Y, 0));
      else if (what == 1) OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, pt.X, pt.Y, 0));
      else OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, pt.X, pt.Y, 0));
    }
    /// <summary>
    /// Moves through the midpoint, so the move handler sees an intermediate step before the end
    /// point.
    /// </summary>
    internal void DragForTest(Vec2 from, Vec2 to)
    {
      Point a = Point.Round(ToScreen(from));
      Point b = Point.Round(ToScreen(to));
      OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, a.X, a.Y, 0));
      OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, (a.X + b.X) / 2, (a.Y + b.Y) / 2, 0));
      OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, b.X, b.Y, 0));
      OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, b.X, b.Y, 0));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      // `Draft` lowers sampling resolution while the left button is down; `OnMouseUp` clears it
      // and repaints at full quality.
      EdgeFlow.Draft = e.Button == MouseButtons.Left;
      Focus();
      _last = e.Location;
      _moved = false;
      _grabWorld = ToWorld(e.Location);
      if (Settings != null) { _grabOffX = Settings.OffsetX; _grabOffY = Settings.OffsetY; }
      // A curve click taken by the overlay is a complete edit, so both events fire and no drag or
      // capture starts.
      if (Settings != null && ModifierOverlay.CurveClick(_selected,
          e.Button == MouseButtons.Left,
            ((ModifierKeys & Keys.Control) != 0) || _ctrlForTest,
          e.Location, ToScreen, ToWorld(e.Location), _zoom))
        {
          _drag = Drag.None;
          Invalidate();
          Edited?.Invoke();
          EditCommitted?.Invoke();
          return;
        }
      if (e.Button == MouseButtons.Left && Settings != null)
      {
        if (ModifierOverlay.HitHandle(Editables(), _selected, e.Location, ToScreen,
          out _dragOwner, out _dragHandle))
        {
          _drag = Drag.Handle;
          EdgeFlow.Draft = true;
          // A handle of an unselected modifier asks the page to select it, while its drag starts
          // at once.
          if (!ReferenceEquals(_dragOwner, _selected)) SelectionRequested?.Invoke(_dragOwner);
        }
        else
        {
        // An edge pick is also a complete edit. Only a left press that hits neither a handle nor
        // an edge drags the image.
        if (FollowEdgesUi.PickEdge(_selected, Outline, ToWorld(e.Location), _zoom))
        {
          _drag = Drag.None;
          Invalidate();
          Edited?.Invoke();
          EditCommitted?.Invoke();
          return;
        }
        else
          _drag = Drag.Image;
        }
      }
      else _drag = e.Button != MouseButtons.None ? Drag.Pan : Drag.None;
      // Other buttons pan. Capture keeps move events coming when the pointer leaves the control.
      Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      // With no drag, a move only sets the hover cursor.
      if (_drag == Drag.None)
      {
        object at; int handle;
        Cursor = ModifierOverlay.HitHandle(Editables(), _selected, e.Location, ToScreen, out at, out handle)
          || (_selected is EdgeDistance && FollowEdgesUi.SideAt(Outline, ToWorld(e.Location), _zoom) != null)
          ? Cursors.Hand : Cursors.Default;
        return;
      }
      // `delta` is in design units, so panning by it keeps the same design point under the
      // pointer.
      Vec2 delta = ToWorld(e.Location) - ToWorld(_last);
      _last = e.Location;
      if (_drag == Drag.Pan)
      {
        _view = _view - delta;
        Invalidate();
        return;
      }
      if (_drag == Drag.Handle)
      {
        ModifierOverlay.SetHandle(_dragOwner, _dragHandle, ToWorld(e.Location));
        _moved = true;
        Invalidate();
        Edited?.Invoke();
        return;
      }
      // The offset is its start value plus the world distance from the grab point, rounded to
      // two decimals, so small moves add up instead of rounding away.
      Vec2 total = ToWorld(e.Location) - _grabWorld;
      Settings.OffsetX = Math.Round(_grabOffX + total.X, 2);
      Settings.OffsetY = Math.Round(_grabOffY + total.Y, 2);
      _moved = true;
      Invalidate();
      Edited?.Invoke();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      if (EdgeFlow.Draft) { EdgeFlow.Draft = false; Invalidate(); }
      // Only an image or handle drag that actually moved commits; a still click or a pan commits
      // nothing.
      if (_drag == Drag.Image || _drag == Drag.Handle)
        if (_moved) EditCommitted?.Invoke();
      _drag = Drag.None;
      _dragOwner = null;
      Capture = false;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
      FitView();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
      // Only the sign of the wheel delta is used, so each event counts as one notch.
      int dir = Math.Sign(e.Delta);
      if (Settings != null && (ModifierKeys & Keys.Control) != 0)
      {
        // Ctrl turns the image by 5° per notch; Shift scales its width by 1.1 per notch, never
        // below 0.1.
        Settings.Rotation = Math.Round(Settings.Rotation + 5 * dir, 2);
        Invalidate();
        Edited?.Invoke();
        EditCommitted?.Invoke();
        return;
      }
      if (Settings != null && (ModifierKeys & Keys.Shift) != 0)
      {
        Settings.ImageWidth = Math.Round(Math.Max(0.1, Settings.ImageWidth * (dir > 0 ? 1.1 : 1 / 1.1)), 2);
        Invalidate();
        Edited?.Invoke();
        EditCommitted?.Invoke();
        return;
      }
      // Zooms about the pointer by moving the design point that was under it back under it, within
      // 0.001 to 10000. Example: zoom 2 to 2.4 with the pointer 60 px right of centre shifts the
      // view 30 − 25 = 5 units right.
      Vec2 before = ToWorld(e.Location);
      _zoom = Math.Max(0.001, Math.Min(10000.0, _zoom * (dir > 0 ? 1.2 : 1.0 / 1.2)));
      Vec2 after = ToWorld(e.Location);
      _view = _view + (before - after);
      Invalidate();
    }

    /// <summary>
    /// `None` only sets the hover cursor, `Image` moves the offset, `Handle` moves a modifier
    /// handle and `Pan` moves the view.
    /// </summary>
    private enum Drag
    {
      None,
      Image,
      Handle,
      Pan
    }
}
}
