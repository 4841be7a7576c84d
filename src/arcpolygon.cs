/*
 * Writes an ArcPolygon's pieces into the active sketch as lines and arcs, adds a construction
 * polygon and circle when the outline is rounded or bowed, then ties everything together with
 * relations, optional dimensions and an optional coincidence of the centre with a clicked point.
 * Write saves the sketch manager settings and three user preference toggles, changes them while
 * drawing, and restores them in a finally block even when a step throws. Each relation goes
 * through a local helper that selects its items first and records a failure instead of adding the
 * relation when any selection fails. After each stage, Flipped compares every drawn arc's midpoint
 * with the intended one, so arcs that came out the long way round are reported in Stages and Note.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
	/// <summary>
	/// What was written to the sketch for an arc polygon: its sides, its corner roundings,
	/// the construction geometry, the centre point and the dimensions that were added.
	/// </summary>
	sealed class ArcPolygonWritten
	{
		/// <summary>
		/// Filled in piece order, so Sides[i] and Roundings[i] are expected to match the pieces
		/// whose Index is i; Flipped and the relation loops look them up by that index.
		/// </summary>
		public List<SketchSegment> Sides = new List<SketchSegment>();
		public List<SketchSegment> Roundings = new List<SketchSegment>();
		public List<SketchSegment> Construction = new List<SketchSegment>();
		public SketchPoint Center;
		public DisplayDimension SideLength;
		public DisplayDimension SideRadius;
		public DisplayDimension CornerRadius;
		/// <summary>
		/// Counts relations that were sent after a full selection; the result of
		/// SketchAddConstraints itself is not checked.
		/// </summary>
		public int Relations;
		/// <summary>
		/// Stays null unless some selection, dimension or arc direction check failed; otherwise it
		/// holds distinct failure labels joined by "; ".
		/// </summary>
		public string Note;
		/// <summary>
		/// Built up as "entities … · relations … · dimensions … · solved …", each part being a
		/// Flipped result such as "0" or "2 (s0 r1)".
		/// </summary>
		public string Stages;
	}

	static class ArcPolygonSketch
	{
		/// <summary>
		/// Polygon coordinates are multiplied by M going into the sketch and divided by it in
		/// ArcMid; for example 20 becomes 0.02.
		/// </summary>
		const double M = 0.001;
		const int ToggleInference = 10;
		const int ToggleCrossPoints = 9;
		const int ToggleSplitArrows = 249;

		/// <summary>
		/// Draws the arc polygon in the active sketch with its relations and, if asked, its dimensions.
		/// </summary>
		public static ArcPolygonWritten Write(SldWorks app, ModelDoc2 doc, ArcPolygon p, bool horizontal = true, bool dimensions = true, Func<bool> snapTo = null, Action<string> step = null)
		{
			// Build returns null for a shape it cannot make, and the polygon's own Problem text
			// becomes the exception message.
			List<ArcPolygonPiece> pieces = p.Build() ?? throw new InvalidOperationException(p.Problem());
			ArcPolygonWritten w = new ArcPolygonWritten();
			SketchManager sm = doc.SketchManager;
			Sketch sketch = sm.ActiveSketch;

			// Current settings are captured before any change so the finally block can put each
			// one back.
			bool autoSolve = sm.AutoSolve, display = sm.DisplayWhenAdded, add = sm.AddToDB;
			bool fold = app.GetUserPreferenceToggle(ToggleInference);
			bool crosses = app.GetUserPreferenceToggle(ToggleCrossPoints);
			bool splits = app.GetUserPreferenceToggle(ToggleSplitArrows);
			int n = p.Sides;
			Vec2[] corners = p.Corners();
			bool rounded = !(p.CornerRadius <= 0);
			bool bowed = p.Side != ArcSide.Straight;
			// The polygon is drawn as construction geometry unless the shape is the plain polygon itself.
			bool skeleton = bowed || rounded;
			List<SketchSegment> polygon = new List<SketchSegment>();
			SketchSegment circle = null;
			try
			{
				sm.AddToDB = false;
				sm.DisplayWhenAdded = false;
				app.SetUserPreferenceToggle(ToggleCrossPoints, false);
				app.SetUserPreferenceToggle(ToggleSplitArrows, false);
				app.SetUserPreferenceToggle(ToggleInference, false);
				if (step != null) step("entities");

				foreach (ArcPolygonPiece piece in pieces)
				{
					// With CcwOnly an arc is always created counter-clockwise; its start
					// and end are taken the other way round to make that so.
					bool flip = !piece.Line && !piece.Ccw && CcwOnly;
					// For a flipped arc the start and end are swapped and the direction passed
					// below becomes 1, so the same curve is requested counter-clockwise.
					Vec2 s = flip ? piece.End : piece.Start, e = flip ? piece.Start : piece.End;
					SketchSegment seg = piece.Line
						? sm.CreateLine(piece.Start.X * M, piece.Start.Y * M, 0, piece.End.X * M, piece.End.Y * M, 0)
						: sm.CreateArc(piece.Center.X * M, piece.Center.Y * M, 0, s.X * M, s.Y * M, 0,
							e.X * M, e.Y * M, 0, (short)(piece.Ccw || flip ? 1 : -1));
					// Throwing here leaves the segments already created in the sketch, but the
					// finally block still restores the settings.
					if (seg == null) throw new InvalidOperationException("SOLIDWORKS did not create a sketch segment.");
					(piece.Corner ? w.Roundings : w.Sides).Add(seg);
				}
				// The construction polygon gives the relations something to hold on to.
				if (skeleton)
				{
					// With two sides only one construction line is drawn, from corners[0] to
					// corners[1].
					for (int i = 0; i < (n == 2 ? 1 : n); i++)
					{
						Vec2 u = corners[i], v = corners[(i + 1) % n];
						SketchSegment line = sm.CreateLine(u.X * M, u.Y * M, 0, v.X * M, v.Y * M, 0);
						line.ConstructionGeometry = true;
						polygon.Add(line);
					}
				}
				// From three sides on, a construction circle of the circumradius carries the
				// corners; otherwise a lone point marks the centre and centerPoint later finds it
				// by distance.
				if (n >= 3)
				{
					circle = sm.CreateCircleByRadius(p.Center.X * M, p.Center.Y * M, 0, p.Circumradius * M);
					circle.ConstructionGeometry = true;
				}
				else sm.CreatePoint(p.Center.X * M, p.Center.Y * M, 0);
				w.Construction.AddRange(polygon);
				if (circle != null) w.Construction.Add(circle);
				w.Stages = "entities " + Flipped(pieces, w);

				sm.AutoSolve = false;
				sm.AddToDB = true;
				if (step != null) step("relations");
				// Relations are attached to the construction polygon when there is one, and to the
				// drawn straight sides when the shape is the plain polygon.
				SketchSegment[] side = (skeleton ? polygon.ToArray() : w.Sides.ToArray());
				List<string> failed = new List<string>();

				// The polygon side that starts at a corner, the one that ends there, and
				// the end of the starting side that lies on the corner.
				Func<int, SketchSegment> sideAt = k => side[n == 2 ? 0 : k];
				Func<int, SketchSegment> sideBefore = k => side[n == 2 ? 0 : (k + n - 1) % n];
				Func<int, Func<SketchPoint>> atCorner = k => atEndLater(sideAt(k), corners[k]);

				// The centre: the circle's centre where there is one, otherwise the sketch
				// point nearest the polygon's centre.
				Func<SketchPoint> centerPoint = () =>
				{
					// Any other sketch point nearer the polygon centre than the created point
					// would be chosen instead; with no points at all the result is null.
					if (circle != null) return (SketchPoint)((SketchArc)circle).GetCenterPoint2();
					return (sketch.GetSketchPoints2() as object[] ?? new object[0])
						.Cast<SketchPoint>()
						.OrderBy(q => Math.Pow(q.X - p.Center.X * M, 2) + Math.Pow(q.Y - p.Center.Y * M, 2))
						.FirstOrDefault();
				};

				// Items may be segments, points or deferred point lookups; everything is selected
				// cumulatively after one clear, so the relation applies to exactly these items.
				void ad(string relation, string what, params object[] items)
				{
					doc.ClearSelection2(true);
					bool ok = true;
					foreach (object o in items)
					{
						object it = o is Func<SketchPoint> f ? f() : o;
						// The &= does not short-circuit, so every item is still selected even
						// after one fails; anything that is neither a point nor a segment,
						// including null, counts as a failure.
						ok &= it is SketchPoint sp ? sp.Select4(true, null) : it is SketchSegment sg && sg.Select4(true, null);
					}
					if (!ok)
					{
						failed.Add(what + " (selection)");
						return;
					}
					doc.SketchAddConstraints(relation);
					w.Relations++;
				}

				// Walk the outline, corner by corner, along the side before each one.
				for (int i = 0; i < n; i++)
				{
					int prev = (i + n - 1) % n;
					// Joins the end of the side leaving corner i with the end of the side arriving
					// there, closing the construction outline.
					if (n > 2) ad("sgMERGEPOINTS", "polygon corner", atCorner(i), atEndLater(sideBefore(i), corners[i]));
					if (skeleton && !rounded)
					{
						// Bowed sides without roundings meet exactly at the corners, so Sides[i]
						// starts at corner i and Sides[prev] ends there.
						ad("sgMERGEPOINTS", "side start on its corner", atEndLater(w.Sides[i], corners[i]), atCorner(i));
						ad("sgMERGEPOINTS", "side end on its corner", atEndLater(w.Sides[prev], corners[i]), atCorner(i));
					}
				}
				if (circle != null)
					for (int i = 0; i < n; i++)
						ad("sgCOINCIDENT", "corner on the circle", atCorner(i), circle);
				if (n == 2)
					ad("sgATMIDDLE", "centre in the middle", centerPoint, polygon[0]);
				if (side.Length > 1)
					ad("sgSAMELENGTH", "equal sides", side.Cast<object>().ToArray());
				// Horizontal is only applied when the rotation is a whole multiple of the corner
				// angle; for n = 6 a rotation of 120 gives 120 % 60 = 0, while 30 is left free.
				if (horizontal && Math.Abs(p.RotationDeg % (360.0 / n)) < 1e-9)
					ad("sgHORIZONTAL2D", "bottom side horizontal", side[n == 2 ? 0 : n - 1]);
				if (skeleton)
				{
					if (rounded)
					{
						for (int i = 0; i < n; i++)
						{
							int prev = (i + n - 1) % n;
							// First throws if Build produced no corner piece with this index.
							ArcPolygonPiece rounding = pieces.First(x => x.Corner && x.Index == i);
							if (!bowed)
								ad("sgCOLINEAR", "side on its polygon line", w.Sides[i], polygon[i]);
							else
							{
								// A bowed side is fixed by putting both of its corners on its arc.
								ad("sgCOINCIDENT", "side through its corner", atCorner(i), w.Sides[i]);
								ad("sgCOINCIDENT", "side through its corner", atCorner((i + 1) % n), w.Sides[i]);
							}
							// The rounding's end meets the start of side i and its start meets the
							// end of the previous side; the tangencies that follow make the joins
							// smooth.
							ad("sgMERGEPOINTS", "rounding joined", atEndLater(w.Roundings[i], rounding.End), atEndLater(w.Sides[i], rounding.End));
							ad("sgMERGEPOINTS", "rounding joined", atEndLater(w.Roundings[i], rounding.Start), atEndLater(w.Sides[prev], rounding.Start));
							ad("sgTANGENT", "rounding tangent", w.Roundings[i], w.Sides[i]);
							ad("sgTANGENT", "rounding tangent", w.Roundings[i], w.Sides[prev]);
						}
						if (n > 1) ad("sgSAMELENGTH", "equal roundings", w.Roundings.Cast<object>().ToArray());
					}
					if (bowed && n > 1)
						ad("sgSAMELENGTH", "equal side radii", w.Sides.Cast<object>().ToArray());
				}
				w.Stages += " · relations " + Flipped(pieces, w);
				if (step != null) step("dimensions");
				if (dimensions)
				{
					Func<Vec2, Vec3> toModel = Utilities_ToModel(sketch);
					Func<SketchSegment, Vec2, DisplayDimension> dim = (seg, text) =>
					{
						doc.ClearSelection2(true);
						// A dimension is added for this one segment only; a failed selection
						// returns null and is reported by the caller.
						if (!seg.Select4(false, null)) return null;
						Vec3 m = toModel(text);
						return doc.AddDimension2(m.X, m.Y, m.Z) as DisplayDimension;
					};
					// The text offset grows with the side: a side length of 50 gives 10, while
					// anything under 20 stays at 4.
					double off = Math.Max(4, p.SideLength * 0.2);
					Func<Vec2, double, Vec2> outside = (from, by) =>
					{
						Vec2 r = from - p.Center;
						// Points are pushed straight away from the centre; a point on the centre
						// itself is pushed downward instead.
						return r.Length < 1e-9 ? from + new Vec2(0, -by) : from + r.Normalized() * by;
					};
					// The side length text sits beyond the bottom side's midpoint by the offset
					// plus any positive Rise; for two sides an equal extra downward shift is
					// added.
					w.SideLength = dim(side[n == 2 ? 0 : n - 1], outside(
						(corners[n == 2 ? 1 : n - 1] + corners[0]) * 0.5,
						off + Math.Max(0, p.Rise)) + (n == 2 ? new Vec2(0, -off - Math.Max(0, p.Rise)) : new Vec2(0, 0)));
					if (w.SideLength == null) failed.Add("side length dimension");
					if (bowed)
					{
						ArcPolygonPiece sideArc = pieces.First(x => !x.Corner && x.Index == 0);
						w.SideRadius = dim(w.Sides[0], outside(sideArc.At(0.5), off));
						if (w.SideRadius == null) failed.Add("side radius dimension");
					}
					if (rounded)
					{
						ArcPolygonPiece rounding = pieces.First(x => x.Corner && x.Index == 0);
						w.CornerRadius = dim(w.Roundings[0], outside(rounding.At(0.5), off));
						if (w.CornerRadius == null) failed.Add("corner radius dimension");
					}
					// Returns the model to pick mode once the dimensions have been placed.
					doc.SetPickMode();
				}

				// The centre goes on the clicked point.
				if (step != null) step("snap");
				if (snapTo != null)
				{
					doc.ClearSelection2(true);
					SketchPoint center = centerPoint();
					// snapTo runs after the selection is cleared and is only called when a centre
					// exists; it has to leave the clicked point selected and return true so that
					// the centre joins that selection for the coincidence.
					if (center != null && snapTo() && center.Select4(true, null))
					{
						doc.SketchAddConstraints("sgCOINCIDENT");
						w.Relations++;
					}
					else failed.Add("centre on the clicked point");
				}
				w.Center = centerPoint();
				doc.ClearSelection2(true);
				w.Stages += " · dimensions " + Flipped(pieces, w);
				// Distinct merges repeated labels, so several failed "rounding joined" selections
				// appear once.
				if (failed.Count > 0) w.Note = string.Join("; ", failed.Distinct());
			}
			finally
			{
				sm.AutoSolve = autoSolve;
				sm.DisplayWhenAdded = display;
				sm.AddToDB = add;
				app.SetUserPreferenceToggle(ToggleInference, fold);
				app.SetUserPreferenceToggle(ToggleCrossPoints, crosses);
				app.SetUserPreferenceToggle(ToggleSplitArrows, splits);
			}
			try
			{
				// Relations must not fold these arcs back the other way round.
				string folded = Flipped(pieces, w);
				w.Stages += " · solved " + folded;
				if (folded != "0") w.Note = (w.Note != null ? w.Note + "; " : "") + "arcs drawn the long way round (" + w.Stages + ")";
			}
			catch (Exception ex)
			{
				// Errors while reading the solved arcs are kept in Stages instead of being thrown.
				w.Stages += " · solved ? " + ex.Message;
			}
			return w;
		}

		/// <summary>The middle of an arc, for comparison between one made and one meant.</summary>
		internal static Vec2 ArcMid(SketchArc arc)
		{
			SketchPoint s = (SketchPoint)arc.GetStartPoint2(), e = (SketchPoint)arc.GetEndPoint2(), c = (SketchPoint)arc.GetCenterPoint2();
			// Angles are measured around the arc's centre in sketch coordinates.
			double a0 = Math.Atan2(s.Y - c.Y, s.X - c.X), a1 = Math.Atan2(e.Y - c.Y, e.X - c.X);
			double rad = arc.GetRadius();
			int ccw = arc.GetRotationDir() >= 0 ? 1 : -1;
			double sweep = ccw > 0 ? a1 - a0 : a0 - a1;
			while (sweep <= 1e-12) sweep += 2 * Math.PI;
			double am = a0 + ccw * sweep / 2;
			return new Vec2((c.X + rad * Math.Cos(am)) / M, (c.Y + rad * Math.Sin(am)) / M);
		}

		static string Flipped(List<ArcPolygonPiece> pieces, ArcPolygonWritten w)
		{
			List<string> names = new List<string>();
			foreach (ArcPolygonPiece p in pieces)
			{
				if (p.Line) continue;
				List<SketchSegment> set = p.Corner ? w.Roundings : w.Sides;
				if (p.Index >= set.Count || !(set[p.Index] is SketchArc a)) continue;
				// An arc counts as flipped when its real midpoint is more than half its radius
				// from the intended one; side arcs are named "s" and roundings "r", followed by
				// the index.
				if ((ArcMid(a) - p.At(0.5)).Length > p.Radius * 0.5) names.Add((p.Corner ? "r" : "s") + p.Index);
			}
			return names.Count == 0 ? "0" : names.Count + " (" + string.Join(" ", names) + ")";
		}

		/// <summary>
		/// Used to turn a sketch position into the model point where AddDimension2 places the text.
		/// </summary>
		static Func<Vec2, Vec3> Utilities_ToModel(Sketch sketch) => BlendSketch.ToModel(sketch);

		/// <summary>Whether arcs are always created counter-clockwise.</summary>
		internal static bool CcwOnly = true;

		/// <summary>The end of a line or arc nearest a point.</summary>
		internal static SketchPoint atEnd(SketchSegment seg, Vec2 at)
		{
			SketchPoint s, e;
			if (seg.GetType() == (int)swSketchSegments_e.swSketchLINE)
			{
				SketchLine a = (SketchLine)seg;
				s = (SketchPoint)a.GetStartPoint2();
				e = (SketchPoint)a.GetEndPoint2();
			}
			else
			{
				SketchArc a = (SketchArc)seg;
				s = (SketchPoint)a.GetStartPoint2();
				e = (SketchPoint)a.GetEndPoint2();
			}
			double df = Math.Pow(s.X - (at.X * M), 2) + Math.Pow(s.Y - (at.Y * M), 2);
			double dt = Math.Pow(e.X - (at.X * M), 2) + Math.Pow(e.Y - (at.Y * M), 2);
			// On a tie the start point is returned.
			return df <= dt ? s : e;
		}

		/// <summary>The end of a line or arc nearest a point, looked up when it is needed.</summary>
		internal static Func<SketchPoint> atEndLater(SketchSegment seg, Vec2 at)
		{
			// The endpoint is read only when the relation helper selects it, so the point comes
			// from the segment as it stands after any earlier relations.
			return () => atEnd(seg, at);
		}
	}
}
