using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
	/// <summary>The preview panel: header text, the file's layers, then the file
	/// above and the cleaned result below, both drawn to one scale.</summary>
	internal sealed class DxfImportPanel : UserControl
	{
		private readonly Label _header;
		private readonly Canvas _canvas;
		private readonly CheckedListBox _layers;
		/// <summary>
		/// Holds the raw layer names in the same order as the list items, so an item index from
		/// ItemCheck or SetItemChecked maps straight back to its name; the displayed text can't be
		/// used because it carries the count and the "(no layer)" label.
		/// </summary>
		private readonly List<string> _layerNames = new List<string>();
		/// <summary>
		/// True while SetLayers refills the list, so that any ItemCheck raised by adding
		/// pre-checked items is not reported as a user toggle through LayerToggled.
		/// </summary>
		private bool _filling;
		/// <summary>A layer switched on or off in the list (name, visible).</summary>
		public event Action<string, bool> LayerToggled;

		public DxfImportPanel(string tool = "Clean DXF Import", int icon = 14, string docs = "clean-dxf-import")
		{
			Size = new Size(460, 640);
			BackColor = SystemColors.Window;
			var header = new PanelHeader(icon, tool, docs, "Before above, after below, drawn to one scale") { Mode = "before and after" };
			_header = new Label { Dock = DockStyle.Top, Height = 54, Padding = new Padding(6, 6, 6, 2), AutoEllipsis = true };
			_canvas = new Canvas { Dock = DockStyle.Fill };
			_layers = new CheckedListBox { Dock = DockStyle.Top, CheckOnClick = true, IntegralHeight = false,
				BorderStyle = BorderStyle.None, Visible = false };
			// ItemCheck fires before the state changes, so the new state comes from e.NewValue;
			// the index guard skips events whose index has no matching name.
			_layers.ItemCheck += (o, e) => { if (_filling || e.Index < 0 || e.Index >= _layerNames.Count) return;
				LayerToggled?.Invoke(_layerNames[e.Index], e.NewValue == CheckState.Checked); };
			// Docking follows the reverse of the add order, so the control added last docks first:
			// the PanelHeader takes the top edge, the header label sits below it, then the layer
			// list, and the canvas fills whatever is left.
			Controls.Add(_canvas);
			Controls.Add(_layers);
			Controls.Add(_header);
			Controls.Add(header);
		}

		/// <summary>The file's layers with their piece counts and which are on
		/// (click one to switch it off). Hidden for a file without named layers.</summary>
		public void SetLayers(IList<KeyValuePair<string, int>> layers, ICollection<string> off)
		{
			_filling = true;
			try
			{
				_layers.Items.Clear();
				_layerNames.Clear();
				foreach (var kv in layers)
				{
					_layerNames.Add(kv.Key);
					// An empty layer name is shown as "(no layer)", and the count is formatted
					// with group separators, so ("Walls", 1234) shows as "Walls  (1,234)" under an
					// English culture. An item starts checked unless its name is in off.
					_layers.Items.Add((kv.Key == "" ? "(no layer)" : kv.Key) + string.Format("  ({0:N0})", kv.Value),
						!off.Contains(kv.Key));
				}
				// With zero or one layer there is nothing to switch, so the list stays hidden.
				_layers.Visible = layers.Count > 1;
				// Shows at most 7 rows before scrolling, each ItemHeight plus 1 pixel, plus 6 for
				// padding; with an ItemHeight of 15 and 10 layers that is 7 * 16 + 6 = 118 pixels.
				_layers.Height = Math.Min(layers.Count, 7) * (_layers.ItemHeight + 1) + 6;
			}
			finally { _filling = false; }
		}

		/// <summary>Sets a layer's checkbox by name (tests).</summary>
		internal bool ToggleLayer(string name, bool on)
		{
			// Because _filling is false here, SetItemChecked goes through the same ItemCheck
			// handler as a click, so LayerToggled fires as if the user had clicked. An unknown
			// name returns false and changes nothing.
			int i = _layerNames.IndexOf(name);
			if (i < 0) return false;
			_layers.SetItemChecked(i, on);
			return true;
		}

		internal int LayerCount { get { return _layerNames.Count; } }
		internal bool LayersShown { get { return _layers.Visible; } }
		/// <summary>
		/// Both counts are of the shapes actually drawn, which may be a sample of the input; the
		/// titles use the full totals instead.
		/// </summary>
		internal int BeforeCount { get { return _canvas.Before.Count; } }
		internal int AfterCount { get { return _canvas.After.Count; } }

		public void Set(IList<CleanEntity> before, CleanResult after, string header, IList<CleanEntity> ghost = null)
		{
			_header.Text = header;
			_canvas.Set(before, after, ghost);
		}

		/// <summary>
		/// One entity flattened to a polyline in drawing coordinates, ready to be mapped to the
		/// screen at paint time.
		/// </summary>
		private sealed class Shape
		{
			public PointF[] Pts;
			public CleanKind Kind;
			public PointF[] Ends;      // free ends of an open entity
			public PointF[] Rings;     // spline control points
		}

		private sealed class Canvas : Control
		{
			public readonly List<Shape> Before = new List<Shape>();
			public readonly List<Shape> After = new List<Shape>();
			/// <summary>
			/// Extent of every drawn point, shared by both halves; it sets the fitted zoom and
			/// centre.
			/// </summary>
			private RectangleF _box;
			/// <summary>
			/// 0 means fit the whole extent into a half; a positive value means the user has zoomed
			/// or panned, and only then is _centre used.
			/// </summary>
			private double _zoom;
			private PointF _centre;
			private Point _dragFrom;
			private PointF _dragCentre;
			private bool _drag;
			private int _beforeTotal, _afterTotal;
			private PointF[] _open = new PointF[0];
			private PointF[] _details = new PointF[0];
			private readonly List<Shape> _ghost = new List<Shape>();

			public Canvas()
			{
				SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
					ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
				BackColor = Color.White;
			}

			private static PointF P(Vec2 v) { return new PointF((float)v.X, (float)v.Y); }

			/// <summary>
			/// Splines with 4 to 400 control points are smoothed through BlendFit.Curve with 12
			/// passed in, and a closed spline first drops its last control point. Other splines are
			/// drawn through their raw control points.
			/// </summary>
			private static PointF[] Flat(CleanEntity e)
			{
				switch (e.Kind)
				{
					case CleanKind.Line: return new[] { P(e.A), P(e.B) };
					case CleanKind.Spline:
						// smooth to the control points (drawing style only)
						if (e.Points.Length > 3 && e.Points.Length <= 400)
							return BlendFit.Curve(e.Closed ? e.Points.Take(e.Points.Length - 1).ToArray() : e.Points,
								e.Closed, 12).Select(P).ToArray();
						return e.Points.Select(P).ToArray();
					// A circle always gets 72 segments; an arc gets one segment per 5 degrees
					// (π/36) of sweep, with a minimum of 4. A sweep of π/2 gives 18 segments (19
					// points), and a sweep of 0.1 rad gives ceil(1.15) = 2, raised to 4.
					default:
						int n = e.Kind == CleanKind.Circle ? 72
							: Math.Max(4, (int)Math.Ceiling(Math.Abs(e.SweepRad) / (Math.PI / 36)));
						var pts = new PointF[n + 1];
						for (int i = 0; i <= n; i++) pts[i] = P(e.PointAt((double)i / n));
						return pts;
				}
			}

			public void Set(IList<CleanEntity> before, CleanResult after, IList<CleanEntity> ghost)
			{
				Before.Clear(); After.Clear(); _ghost.Clear();
				if (ghost != null)
				{
					// Large ghost sets are thinned by taking every gstep-th entity: 50,000 ghosts
					// gives a step of 2 and 25,000 shapes drawn. The same is done for before with
					// 40,000, while after is never thinned. Splines in ghost and before show their
					// raw control points rather than the smoothed curve.
					int gstep = Math.Max(1, ghost.Count / 20000);
					for (int i = 0; i < ghost.Count; i += gstep)
						_ghost.Add(new Shape
						{
							Kind = ghost[i].Kind,
							Pts = ghost[i].Kind == CleanKind.Spline
								? ghost[i].Points.Select(P).ToArray() : Flat(ghost[i])
						});
				}
				_details = after.DetailsRemoved.Select(P).ToArray();
				// Totals are kept before thinning so the titles report the real counts.
				_beforeTotal = before.Count;
				_afterTotal = after.Entities.Count;
				int step = Math.Max(1, before.Count / 40000);
				for (int i = 0; i < before.Count; i += step)
				{
					var e = before[i];
					Before.Add(new Shape { Kind = e.Kind,
						Pts = e.Kind == CleanKind.Spline ? e.Points.Select(P).ToArray() : Flat(e) });
				}
				foreach (var e in after.Entities)
				{
					var s = new Shape { Kind = e.Kind, Pts = Flat(e) };
					// Circles and closed entities have no free ends; open ones get their end
					// points A and B, which are drawn as small black dots.
					if (e.Kind != CleanKind.Circle && !e.Closed) s.Ends = new[] { P(e.A), P(e.B) };
					if (e.Kind == CleanKind.Spline) s.Rings = e.Points.Select(P).ToArray();
					After.Add(s);
				}
				_open = after.OpenEnds.Select(P).ToArray();
				// one scale for both halves: the extent of all shapes
				float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
				foreach (var s in Before.Concat(After).Concat(_ghost))
					foreach (var p in s.Pts)
					{
						x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y);
						x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
					}
				// When there are no points the minimum stays above the maximum, so a unit box
				// stands in to keep the zoom maths finite.
				var box = x1 < x0 ? new RectangleF(0, 0, 1, 1)
					: RectangleF.FromLTRB(x0, y0, x1, y1);
				// Zoom resets to fit only when the extent changes; a rerun with the same extent
				// keeps the user's zoom and pan.
				if (box != _box) { _box = box; _zoom = 0; }
				Invalidate();
			}

			private Rectangle Half(int k)
			{
				int h = Height / 2;
				// The bottom half takes the odd pixel: a height of 601 gives 300 for the top half
				// and 301 for the bottom.
				return new Rectangle(0, k * h, Width, k == 0 ? h : Height - h);
			}

			private void View(out double zoom, out PointF centre)
			{
				if (_zoom > 0) { zoom = _zoom; centre = _centre; return; }
				var a = Half(0);
				// The 1e-6 floor prevents division by zero for a single point or a perfectly
				// straight horizontal or vertical drawing.
				double w = Math.Max(_box.Width, 1e-6), h = Math.Max(_box.Height, 1e-6);
				// Fits the box into the top half, leaving 24 pixels across and 40 down for margins
				// and the title. A 460x300 half and a 200x100 box give min(436/200, 260/100) =
				// 2.18. Both halves use this one zoom and centre, so the before and after views
				// line up.
				zoom = Math.Min((a.Width - 24) / w, (a.Height - 40) / h);
				// A control smaller than the margins would give a zero or negative zoom, so 1 is
				// used instead.
				if (zoom <= 0) zoom = 1;
				centre = new PointF(_box.X + _box.Width / 2f, _box.Y + _box.Height / 2f);
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				var g = e.Graphics;
				g.Clear(Color.White);
				if (Before.Count == 0 && After.Count == 0 && _ghost.Count == 0) return;
				PointF centre; double zoom; View(out zoom, out centre);
				g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				for (int half = 0; half < 2; half++)
				{
					var r = Half(half);
					var state = g.Save();
					g.SetClip(r);
					// The origin is the middle of the half, moved 8 pixels down to clear the
					// title; the at mapping flips Y because drawing Y points up while screen Y
					// points down.
					float ox = r.Left + r.Width / 2f, oy = r.Top + r.Height / 2f + 8;
					Func<PointF, PointF> at = p => new PointF(ox + (float)((p.X - centre.X) * zoom),
						oy - (float)((p.Y - centre.Y) * zoom));
					Func<PointF[], PointF[]> map = pts =>
					{
						var o = new PointF[pts.Length];
						for (int i = 0; i < pts.Length; i++) o[i] = at(pts[i]);
						return o;
					};
					if (half == 0)
					{
						using (var gray = new Pen(Color.Gainsboro, 1.2f))
							foreach (var s in _ghost)
								if (s.Pts.Length > 1) g.DrawLines(gray, map(s.Pts));
						// Before pieces cycle through the palette by index, so neighbouring pieces
						// in the file are likely to get different colours. These pens are created
						// for each paint and disposed in the finally block.
						var pens = Palette.Select(c => new Pen(c, 1.6f)).ToArray();
						try
						{
							for (int i = 0; i < Before.Count; i++)
								if (Before[i].Pts.Length > 1) g.DrawLines(pens[i % pens.Length], map(Before[i].Pts));
						}
						finally { foreach (var p in pens) p.Dispose(); }
						// what clean-up removed, marked on the file
						using (var mag = new Pen(Color.Magenta, 1.6f))
							foreach (var p0 in _details)
							{
								var p = at(p0);
								g.DrawEllipse(mag, p.X - 6, p.Y - 6, 12, 12);
							}
					}
					else
					{
						// Colour shows the kind after clean-up: lines blue, arcs green, circles
						// orange, and anything else (splines) grey.
						using (var blue = new Pen(Color.RoyalBlue, 1.6f)) using (var green = new Pen(Color.SeaGreen, 1.6f))
						using (var orange = new Pen(Color.DarkOrange, 1.6f)) using (var grey = new Pen(Color.DimGray, 1.6f))
						{
							foreach (var s in After)
							{
								if (s.Pts.Length < 2) continue;
								g.DrawLines(s.Kind == CleanKind.Line ? blue
									: s.Kind == CleanKind.Arc ? green
									: s.Kind == CleanKind.Circle ? orange : grey, map(s.Pts));
							}
							// control points of splines, open ends drawn over the lines
							foreach (var s in After)
							{
								if (s.Rings != null)
									foreach (var p0 in s.Rings)
									{
										var p = at(p0);
										g.DrawEllipse(Pens.DimGray, p.X - 2.5f, p.Y - 2.5f, 5, 5);
									}
								if (s.Ends != null)
									foreach (var p0 in s.Ends)
									{
										var p = at(p0);
										g.FillEllipse(Brushes.Black, p.X - 2, p.Y - 2, 4, 4);
									}
							}
							// Gaps that were left open are drawn last, as larger red dots, so
							// nothing covers them.
							foreach (var p0 in _open)
							{
								var p = at(p0);
								g.FillEllipse(Brushes.Red, p.X - 5, p.Y - 5, 10, 10);
							}
						}
					}
					// Restores the clip before the title is drawn, so the title is painted outside
					// the clipped drawing.
					g.Restore(state);
					string title = half == 0 ? string.Format("As in the file: {0:N0} pieces", _beforeTotal)
						: string.Format("Cleaned: {0:N0} entities", _afterTotal);
					g.DrawString(title, Font, Brushes.Black, r.Left + 6, r.Top + 4);
					// A divider line marks the top of the bottom half.
					if (half == 1) g.DrawLine(Pens.LightGray, 0, r.Top, Width, r.Top);
				}
			}

			protected override void OnMouseWheel(MouseEventArgs e)
			{
				double zoom; PointF centre; View(out zoom, out centre);
				var r = Half(e.Y >= Height / 2 ? 1 : 0);
				float ox = r.Left + r.Width / 2f, oy = r.Top + r.Height / 2f + 8;
				// Finds the drawing point under the cursor, within whichever half the cursor is
				// over, using the current view.
				double mx = centre.X + (e.X - ox) / zoom, my = centre.Y - (e.Y - oy) / zoom;
				double f = e.Delta > 0 ? 1.25 : 0.8;
				_zoom = zoom * f;
				// Solves for the new centre that keeps that same drawing point under the cursor
				// after scaling by 1.25 (wheel up) or 0.8 (wheel down). Setting _zoom above 0
				// switches the view out of fit mode.
				_centre = new PointF((float)(mx - (e.X - ox) / _zoom), (float)(my + (e.Y - oy) / _zoom));
				Invalidate();
			}

			protected override void OnMouseDown(MouseEventArgs e)
			{
				// Takes focus so that mouse wheel messages reach this control.
				Focus();
				if (e.Button != MouseButtons.Left && e.Button != MouseButtons.Middle) return;
				double zoom; PointF centre; View(out zoom, out centre);
				// Freezes the current view, fitted or not, into _zoom and _centre, so the _zoom
				// check in OnMouseMove passes and panning starts from exactly what is on screen.
				_zoom = zoom; _centre = centre;
				_drag = true; _dragFrom = e.Location; _dragCentre = centre;
			}

			protected override void OnMouseMove(MouseEventArgs e)
			{
				if (!_drag || _zoom <= 0) return;
				// X is subtracted and Y added because the screen Y axis runs opposite to the
				// drawing's.
				_centre = new PointF(_dragCentre.X - (float)((e.X - _dragFrom.X) / _zoom),
					_dragCentre.Y + (float)((e.Y - _dragFrom.Y) / _zoom));
				Invalidate();
			}

			protected override void OnMouseUp(MouseEventArgs e) { _drag = false; }
			/// <summary>
			/// A double click returns to the fitted view.
			/// </summary>
			protected override void OnMouseDoubleClick(MouseEventArgs e) { _zoom = 0; _drag = false; Invalidate(); }

			protected override void WndProc(ref Message m)
			{
				// Any exception raised while handling a message, including during painting, is
				// logged under the tool's name and goes no further.
				try { base.WndProc(ref m); }
				catch (Exception ex) { Log.Error("Clean DXF Import", "preview", ex); }
			}

			private static readonly Color[] Palette = { Color.Crimson, Color.RoyalBlue, Color.SeaGreen,
				Color.DarkOrange, Color.Purple, Color.Teal, Color.Sienna, Color.DeepPink };
		}
	}

	/// <summary>The dialog's settings, grouped as file (units), placement
	/// (position, block) and clean-up (tolerances, gaps, details, curves,
	/// relations). Each carries a description.</summary>
	public class DxfImportSettings
	{
		/// <summary>
		/// The leading digits make a property grid, which sorts categories alphabetically, list
		/// them in the order file, placement, clean-up.
		/// </summary>
		public const string FileCat = "1 File";
		public const string PlaceCat = "2 Placement";
		public const string CleanCat = "3 Clean-up";

		[Category(FileCat), DisplayName("Units"),
		 Description("The unit of the file's numbers. From file: what the file says (millimetres if it " +
			"names none - the message then says so).")]
		public DxfUnits Units { get; set; }

		[Category(PlaceCat), DisplayName("Position"),
		 Description("Centred on origin: the drawing's middle on the sketch origin (drawings often lie far " +
			"from it in their file). As in file: the file's coordinates.")]
		public DxfPosition Position { get; set; }

		[Category(PlaceCat), DisplayName("As sketch block"),
		 Description("The imported geometry as one sketch block: it moves, turns and scales as a whole and " +
			"can be inserted again.")]
		public bool AsBlock { get; set; }

		[Category(CleanCat), DisplayName("Automatic tolerances"),
		 Description("The tolerances from the drawing's size: points merge within 0.01 mm per 100 mm (at " +
			"most 0.01 mm), shapes are fitted within 0.1 mm per 100 mm (at most 0.1 mm).")]
		public bool AutoTolerance { get; set; } = true;

		[Category(CleanCat), DisplayName("Merge points within (mm)"), MinValue(0.00001),
		 ShowWhen("AutoTolerance", false),
		 Description("Ends closer together than this become one point; duplicates and overlaps are " +
			"judged with it.")]
		public double ToleranceMm { get; set; } = 0.01;

		[Category(CleanCat), DisplayName("Close gaps up to (mm)"), MinValue(0),
		 Description("Two open ends closer together than this are joined (each nearest to the other). " +
			"0: gaps are only shown, in red in the preview.")]
		public double GapMm { get; set; }

		[Category(CleanCat), DisplayName("Remove details smaller than (mm)"), MinValue(0),
		 Description("Tiny imperfections go: a nick, a small step or a sliver shorter than this between " +
			"longer pieces becomes one point, a loose bit or a closed loop smaller than this is removed " +
			"(magenta rings in the preview). 0: only what is smaller than the fit tolerance.")]
		public double DetailMm { get; set; }

		[Category(CleanCat), DisplayName("Curves as"),
		 Description("Splines: every free curve one spline with as few points as the fit allows. " +
			"Arcs: free curves as arcs and lines end to end (for machines that take no splines).")]
		public DxfCurves Curves { get; set; }

		[Category(CleanCat), DisplayName("Add basic relations"),
		 Description("What the cleaned drawing already is, as sketch relations: ends that share a point are " +
			"merged, exactly horizontal / vertical lines get that relation, entities that run on smoothly " +
			"become tangent. No dimensions. Off: plain geometry, nothing tied together. Only up to 500 " +
			"entities (relations are slow to add).")]
		public bool Relations { get; set; }

		[Category(CleanCat), DisplayName("Fit shapes within (mm)"), MinValue(0.00001),
		 ShowWhen("AutoTolerance", false),
		 Description("How far a curve of the file may lie from the line, arc or spline that replaces it. " +
			"Larger: fewer entities and spline points.")]
		public double FitMm { get; set; } = 0.1;

		/// <summary>
		/// Returns the number of millimetres in one unit of the file; any DxfUnits value not listed
		/// here returns 0.0.
		/// </summary>
		internal double UnitToMm()
		{
			switch (Units)
			{
				case DxfUnits.Millimetres: return 1.0;
				case DxfUnits.Centimetres: return 10.0;
				case DxfUnits.Metres: return 1000.0;
				case DxfUnits.Inches: return 25.4;
				default: return 0.0;
			}
		}

		/// <summary>
		/// Only the clean-up settings are carried over; Units, Position, AsBlock and Relations are
		/// not part of CleanSettings.
		/// </summary>
		internal CleanSettings ToClean()
		{
			return new CleanSettings { Tolerance = AutoTolerance ? 0.0 : ToleranceMm,
				FitTolerance = AutoTolerance ? 0.0 : FitMm, GapTolerance = GapMm,
				MinDetail = DetailMm, CurvesToArcs = Curves == DxfCurves.Arcs };
		}

		/// <summary>
		/// MemberwiseClone makes a shallow copy of the fields, so the bool and double settings in
		/// the copy can change without affecting the original.
		/// </summary>
		internal DxfImportSettings Clone() { return (DxfImportSettings)MemberwiseClone(); }
	}

	/// <summary>The relation pass, counted.</summary>
	public sealed class DxfRelationResult
	{
		/// <summary>
		/// Failed is counted separately and is not part of Total.
		/// </summary>
		public int Merged, Horizontal, Vertical, Tangent, Failed;
		public double Seconds;
		public int Total { get { return Merged + Horizontal + Vertical + Tangent; } }
		/// <summary>
		/// Lists only the non-zero counts: Merged 3 and Tangent 2 gives "3 merged, 2 tangent".
		/// Failed and Seconds are never included in the text.
		/// </summary>
		public string Text()
		{
			var parts = new List<string>();
			if (Merged > 0) parts.Add(Merged + " merged");
			if (Horizontal > 0) parts.Add(Horizontal + " horizontal");
			if (Vertical > 0) parts.Add(Vertical + " vertical");
			if (Tangent > 0) parts.Add(Tangent + " tangent");
			return parts.Count > 0 ? string.Join(", ", parts) : "no relations";
		}
	}
}
