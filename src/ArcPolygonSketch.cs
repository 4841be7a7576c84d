/*
 * Draws an ArcPolygon into the active sketch and ties it together with relations and dimensions.
 * Write works in fixed phases: it draws all geometry with inference and automatic relations off,
 * adds construction lines, circle or centre point, then relations through Link, then optional
 * dimensions and an optional centre snap. It reports each phase through step and restores every
 * sketch-manager and user-preference setting it changed in finally. Relations pick segment ends
 * through LiveEndNear, so each end is looked up at the moment it is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>What was written into a sketch.</summary>
    internal sealed class ArcPolygonWritten
    {
        /// <summary>
        /// Boundary pieces in the order Build returned them; arc or line sides depending on the
        /// polygon's side kind.
        /// </summary>
        public List<SketchSegment> Sides = new List<SketchSegment>();
        /// <summary>
        /// Corner rounding arcs, empty when the corner radius is zero or less.
        /// </summary>
        public List<SketchSegment> Roundings = new List<SketchSegment>();
        /// <summary>
        /// Construction lines first, then the circumcircle when one was drawn.
        /// </summary>
        public List<SketchSegment> Construction = new List<SketchSegment>();
        /// <summary>
        /// The circumcircle's centre point, or the sketch point nearest the polygon centre when
        /// there is no circle; may be null.
        /// </summary>
        public SketchPoint Center;
        public DisplayDimension SideLength, SideRadius, CornerRadius;
        /// <summary>
        /// Counts only relations that were actually applied; picks that failed are listed in Note
        /// instead.
        /// </summary>
        public int Relations;
        /// <summary>
        /// Distinct failure descriptions joined by "; ", or null when nothing failed.
        /// </summary>
        public string Note;
    }

    /// <summary>
    /// Writes an <see cref="ArcPolygon"/> into the open sketch as full curve geometry: boundary arcs
    /// or lines, optional corner roundings, construction helper lines (and a circle when there are
    /// more than two sides), then relations and driving dimensions.
    /// </summary>
    internal static class ArcPolygonSketch
    {
        private const double M = 0.001; // millimetres to metres

        /// <summary>
        /// <paramref name="step"/> names the phase before it runs, so a failure says which one it was.
        /// </summary>
        public static ArcPolygonWritten Write(SldWorks app, ModelDoc2 doc, ArcPolygon p,
            bool horizontal = true, bool dimensions = true, Func<bool> snapTo = null,
            Action<string> step = null)
        {
            // Build returns null for a polygon it cannot make, and Problem supplies the reason
            // used as the exception message.
            List<ArcPolygonPiece> pieces = p.Build()
                ?? throw new InvalidOperationException(p.Problem());

            ArcPolygonWritten w = new ArcPolygonWritten();
            SketchManager sm = doc.SketchManager;
            Sketch sketch = sm.ActiveSketch;
            // Every setting read here is changed below and written back in finally, even when a
            // phase throws.
            bool saveAutoSolve = sm.AutoSolve;
            bool saveDisplayWhenAdded = sm.DisplayWhenAdded;
            bool saveAddToDb = sm.AddToDB;
            bool savedInputDim = app.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swInputDimValOnCreate);
            bool savedAutoRel = app.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSketchAutomaticRelations);
            bool savedInfer = app.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSketchInference);

            Vec2[] corners = null;
            int n = 0;
            List<SketchSegment> lines = new List<SketchSegment>();
            SketchSegment circle = null;
            try
            {
                // Geometry is first created outside the sketch database and undisplayed; AddToDB
                // is switched back on before relations are added.
                sm.AddToDB = false;
                sm.DisplayWhenAdded = false;
                app.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSketchAutomaticRelations, false);
                app.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSketchInference, false);
                app.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swInputDimValOnCreate, false);

                step?.Invoke("entities");

                n = p.Sides;
                corners = p.Corners();
                bool straightCorners = p.CornerRadius <= 0;
                bool straightSides = p.Side == ArcSide.Straight;
                // Construction lines are needed whenever the boundary differs from a plain
                // polygon, i.e. arc sides or rounded corners.
                bool useLines = !(straightSides && straightCorners);

                // With a circle the centre is its centre point; otherwise the nearest sketch point
                // to p.Center is taken, comparing squared distances in metres, which is where the
                // centre point is created for two sides.
                SketchPoint Center() => circle != null ? (SketchPoint)((SketchArc)circle).GetCenterPoint2() :
                    (sketch.GetSketchPoints2() as object[] ?? new object[0])
                        .Cast<SketchPoint>().OrderBy(q => Math.Pow(q.X - p.Center.X * M, 2) + Math.Pow(q.Y - p.Center.Y * M, 2)).FirstOrDefault();

                // Draw everything first with inference off, so what is drawn is what is asked for,
                // then add the relations.
                foreach (ArcPolygonPiece q in pieces)
                {
                    // Coordinates arrive in millimetres and are scaled by M; the arc direction is
                    // 1 for counter-clockwise and -1 otherwise.
                    SketchSegment seg = q.Line
                        ? sm.CreateLine(q.Start.X * M, q.Start.Y * M, 0, q.End.X * M, q.End.Y * M, 0)
                        : sm.CreateArc(q.Center.X * M, q.Center.Y * M, 0,
                            q.Start.X * M, q.Start.Y * M, 0, q.End.X * M, q.End.Y * M, 0,
                            (short)(q.Ccw ? 1 : -1));
                    if (seg == null) throw new InvalidOperationException("SOLIDWORKS did not create a sketch segment.");
                    (q.Corner ? w.Roundings : w.Sides).Add(seg);
                }

                if (useLines)
                {
                    // Two sides share one chord, so only a single construction line is drawn; for
                    // n sides the loop closes back on corner 0 through the modulo.
                    for (int k = 0; k < (n == 2 ? 1 : n); k++)
                    {
                        Vec2 v = corners[k], q = corners[(k + 1) % n];
                        SketchSegment l = sm.CreateLine(v.X * M, v.Y * M, 0, q.X * M, q.Y * M, 0);
                        l.ConstructionGeometry = true;
                        lines.Add(l);
                    }
                }
                if (n >= 3)
                {
                    // The circumcircle passes through every corner and is used below to keep them
                    // on one circle.
                    circle = sm.CreateCircleByRadius(p.Center.X * M, p.Center.Y * M, 0, p.Circumradius * M);
                    circle.ConstructionGeometry = true;
                }
                else
                {
                    sm.CreatePoint(p.Center.X * M, p.Center.Y * M, 0);
                }

                w.Construction.AddRange(lines);
                if (circle != null) w.Construction.Add(circle);

                // AutoSolve is off while relations are added one by one, so the sketch is not
                // re-solved between them.
                sm.AutoSolve = false;
                sm.AddToDB = true;
                step?.Invoke("relations");

                // The construction polygon is the lines when there are any, otherwise the sides.
                List<SketchSegment> polygon = useLines ? lines : w.Sides;

                // Everything is selected then constrained as one, so a failed pick cannot
                // leave a relation covering only some of it.
                var failed = new List<string>();
                // Clears the selection, then selects all items with append on; a Func is resolved
                // only now, so merged or moved ends are read after earlier relations. If any pick
                // fails the relation is skipped and recorded, never applied to a partial
                // selection.
                void Link(string relation, string what, params object[] items)
                {
                    doc.ClearSelection2(true);
                    bool selected = true;
                    foreach (object item in items)
                        selected &= (item is Func<SketchPoint> f ? (object)f() : item) is SketchPoint q ? q.Select4(true, null)
                            : (item as SketchSegment)?.Select4(true, null) == true;
                    if (!selected) { failed.Add(what + " (selection)"); return; }
                    doc.SketchAddConstraints(relation);
                    w.Relations++;
                }
                // For two sides every index maps to the single shared segment.
                SketchSegment Side(int k) => polygon[n == 2 ? 0 : k];
                // The side ending at corner k is the previous one, wrapping: for n = 5 and k = 0
                // it is index 4.
                SketchSegment SideEnd(int k) => polygon[n == 2 ? 0 : (k + n - 1) % n];
                Func<SketchPoint> End(int k) => LiveEndNear(Side(k), corners[k]);

                for (int k = 0; k < n; k++)
                {
                    // Index of the side before k, wrapping to n - 1 for k = 0.
                    int prev = (k + n - 1) % n;
                    // Adjacent polygon sides meet at each corner; with two sides there is only one
                    // segment, so nothing to merge.
                    if (n > 2)
                        Link("sgMERGEPOINTS", "polygon corner", End(k), LiveEndNear(SideEnd(k), corners[k]));

                    // Arc sides with sharp corners end on the corners, so both arc ends at corner
                    // k are tied to the construction corner.
                    if (useLines && straightCorners)
                    {
                        Link("sgMERGEPOINTS", "side start on its corner", LiveEndNear(w.Sides[k], corners[k]), End(k));
                        Link("sgMERGEPOINTS", "side end on its corner", LiveEndNear(w.Sides[prev], corners[k]), End(k));
                    }
                }

                if (circle != null)
                    for (int k = 0; k < n; k++) Link("sgCOINCIDENT", "corner on the circle", End(k), circle);

                if (n == 2)
                    Link("sgATMIDDLE", "centre in the middle", (Func<SketchPoint>)Center, lines[0]);

                if (polygon.Count > 1) Link("sgSAMELENGTH", "equal sides", polygon.Cast<object>().ToArray());

                // The bottom side is made horizontal only when the rotation is a whole multiple of
                // the corner angle; for n = 6 and 120 degrees, 120 % 60 is 0, so the relation is
                // added, while 30 degrees is not.
                if (horizontal && Math.Abs(p.RotationDeg % (360.0 / n)) < 1e-9)
                    Link("sgHORIZONTAL2D", "bottom side horizontal", polygon[n == 2 ? 0 : n - 1]);

                if (useLines)
                {
                    if (!straightCorners)
                    {
                        for (int k = 0; k < n; k++)
                        {
                            int prev = (k + n - 1) % n;
                            // The rounding piece for corner k supplies where it joins the two
                            // neighbouring sides.
                            var corner = pieces.First(q => q.Corner && q.Index == k);
                            if (straightSides)
                            {
                                // Straight sides that are trimmed by roundings no longer reach the
                                // corners, so they are held on their construction line instead.
                                Link("sgCOLINEAR", "side on its polygon line", w.Sides[k], lines[k]);
                            }
                            else
                            {
                                // Arc sides are also trimmed, so they are kept passing through
                                // both polygon corners rather than ending on them.
                                Link("sgCOINCIDENT", "side through its corner", End(k), w.Sides[k]);
                                Link("sgCOINCIDENT", "side through its corner", End((k + 1) % n), w.Sides[k]);
                            }
                            // The rounding's end joins side k and its start joins the previous
                            // side, matching the piece's own start and end points.
                            Link("sgMERGEPOINTS", "rounding joined", LiveEndNear(w.Roundings[k], corner.End), LiveEndNear(w.Sides[k], corner.End));
                            Link("sgMERGEPOINTS", "rounding joined", LiveEndNear(w.Roundings[k], corner.Start), LiveEndNear(w.Sides[prev], corner.Start));
                            Link("sgTANGENT", "rounding tangent", w.Roundings[k], w.Sides[k]);
                            Link("sgTANGENT", "rounding tangent", w.Roundings[k], w.Sides[prev]);
                        }
                        if (n > 1) Link("sgSAMELENGTH", "equal roundings", w.Roundings.Cast<object>().ToArray());
                    }

                    if (!straightSides && n > 1) Link("sgSAMELENGTH", "equal side radii", w.Sides.Cast<object>().ToArray());
                }

                step?.Invoke("dimensions");

                if (dimensions)
                {
                    Func<Vec2, Vec3> toModel = Utilities_ToModel(sketch);
                    // Offset for dimension text in millimetres, at least 4: a 50 side gives 10, a
                    // 10 side gives 4.
                    double off = Math.Max(4, p.SideLength * 0.2);
                    SketchSegment first = polygon[n == 2 ? 0 : n - 1];
                    // Midpoint of the bottom side's two corners, the same side that may have been
                    // made horizontal.
                    Func<Vec2> mid = () => (corners[n == 2 ? 1 : n - 1] + corners[0]) * 0.5;
                    // Selects only the given segment and places a dimension at the text point;
                    // returns null when the pick fails or no display dimension comes back.
                    DisplayDimension Dim(SketchSegment seg, Vec2 text)
                    {
                        doc.ClearSelection2(true);
                        if (!seg.Select4(false, null)) return null;
                        Vec3 m = toModel(text);
                        return doc.AddDimension2(m.X, m.Y, m.Z) as DisplayDimension;
                    }
                    // Moves a point outward from the polygon centre by the given distance, or
                    // straight down when the point is on the centre.
                    Vec2 Out(Vec2 from, double by)
                    {
                        Vec2 v = from - p.Center;
                        return from + (!(v.Length < 1e-9) ? v.Normalized() * by : new Vec2(0, -by));
                    }
                    // Text is pushed out past any positive rise; for two sides it is moved down
                    // again by the same amount.
                    w.SideLength = Dim(first, Out(mid(), off + Math.Max(0, p.Rise)) + (n == 2 ? new Vec2(0, -off - Math.Max(0, p.Rise)) : new Vec2(0, 0)));
                    if (w.SideLength == null) failed.Add("side length dimension");
                    if (!straightSides)
                    {
                        // Dimensions go on the first side and the first rounding; the equal-length
                        // relations carry them to the others.
                        ArcPolygonPiece onSide = pieces.First(q => !q.Corner && q.Index == 0);
                        w.SideRadius = Dim(w.Sides[0], Out(onSide.At(0.5), off));
                        if (w.SideRadius == null) failed.Add("side radius dimension");
                    }
                    if (!straightCorners)
                    {
                        ArcPolygonPiece onRound = pieces.First(q => q.Corner && q.Index == 0);
                        w.CornerRadius = Dim(w.Roundings[0], Out(onRound.At(0.5), off));
                        if (w.CornerRadius == null) failed.Add("corner radius dimension");
                    }
                    // Leaves the sketch in selection mode after AddDimension2.
                    doc.SetPickMode();
                }

                step?.Invoke("snap");

                if (snapTo != null)
                {
                    doc.ClearSelection2(true);
                    SketchPoint c = Center();
                    // snapTo runs before the centre is added to the selection with append on, so
                    // both end up selected for the coincident relation; a null centre, a false
                    // return or a failed pick is recorded as a failure.
                    if (c != null && snapTo() && c.Select4(true, null))
                    {
                        doc.SketchAddConstraints("sgCOINCIDENT");
                        w.Relations++;
                    }
                    else failed.Add("centre on the clicked point");
                }

                w.Center = Center();
                doc.ClearSelection2(true);
                if (failed.Count > 0) w.Note = string.Join("; ", failed.Distinct());
            }
            finally
            {
                sm.AutoSolve = saveAutoSolve;
                sm.DisplayWhenAdded = saveDisplayWhenAdded;
                sm.AddToDB = saveAddToDb;
                app.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swInputDimValOnCreate, savedInputDim);
                app.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSketchAutomaticRelations, savedAutoRel);
                app.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSketchInference, savedInfer);
            }
            return w;
        }

        private static Func<Vec2, Vec3> Utilities_ToModel(Sketch sketch) => BlendSketch.ToModel(sketch);

        /// <summary>The end of a segment nearest a point.</summary>
        internal static SketchPoint EndNear(SketchSegment seg, Vec2 at)
        {
            SketchPoint p1, p2;
            if (seg.GetType() == (int)swSketchSegments_e.swSketchLINE)
            {
                SketchLine l = (SketchLine)seg;
                p1 = (SketchPoint)l.GetStartPoint2(); p2 = (SketchPoint)l.GetEndPoint2();
            }
            else
            {
                SketchArc h = (SketchArc)seg;
                p1 = (SketchPoint)h.GetStartPoint2(); p2 = (SketchPoint)h.GetEndPoint2();
            }
            double d1 = Math.Pow(p1.X - at.X * M, 2) + Math.Pow(p1.Y - at.Y * M, 2);
            double d2 = Math.Pow(p2.X - at.X * M, 2) + Math.Pow(p2.Y - at.Y * M, 2);
            return d1 <= d2 ? p1 : p2;
        }

        /// <summary>The end of a segment nearest a point, read when called so a later relation sees it.</summary>
        internal static Func<SketchPoint> LiveEndNear(SketchSegment seg, Vec2 at) => () => EndNear(seg, at);
    }
}
