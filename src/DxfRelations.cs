using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Adds relations between open-sketch entities whose ends coincide:
    /// merges the points of the segments that meet at a vertex, axis-lines
    /// them, and joins tangent lines and arcs.
    /// </summary>
    public static class DxfRelations
    {
        /// <summary>
        /// Millimetres to metres.
        /// </summary>
        private const double M = 0.001;
        /// <summary>Degrees off being parallel that still go in as tangent.</summary>
        public static double TangentDeg = 0.03;
        /// <summary>Same, where one of the pair is a spline.</summary>
        public static double SplineTangentDeg = 0.3;

        /// Kinds: bit 0 merge, 1 axis, 2 tangent, 3 tangent with a spline.
        internal static int Kinds = 1 + 2 + 4 + 8;

        /// <summary>
        /// Adds the relations to segments already written into the open
        /// sketch, one per entity and so index for index: two segments take
        /// "Merge points", a vertical or horizontal line "Horizontal" or
        /// "Vertical", a tangent pair that isn't two lines "Tangent".
        /// </summary>
        public static DxfRelationResult Add(
            SldWorks app, ModelDoc2 doc,
            IList<CleanEntity> entities, IList<SketchSegment> segments,
            Vec2 shift, Action<int, int> report = null)
        {
            var res = new DxfRelationResult();
            var sw = Stopwatch.StartNew();
            var sm = doc.SketchManager;
            bool save_autoSolve = sm.AutoSolve;
            bool save_addToDB = sm.AddToDB;
            bool save_display = sm.DisplayWhenAdded;
            bool save_cip = app.CommandInProgress;
            var view = doc.ActiveView as ModelView;

            // Which meeting ends every chain of entities share.
            var ends = new Dictionary<(double, double),
                List<(int by, bool start)>>();
            for (int i = 0; i < entities.Count; i++)
            {
                var e = entities[i];
                // Circles, closed shapes and entities with no segment have no free ends to join.
                if (segments[i] == null || e.Kind == CleanKind.Circle ||
                    e.Closed) continue;
                foreach (bool start in new[] { true, false })
                {
                    var p = start ? e.A : e.B;
                    // Ends are keyed on their exact coordinates. Only ends whose doubles are
                    // bit-for-bit equal join one group, so near misses are never merged.
                    var key = (p.X, p.Y);
                    List<(int by, bool start)> at;
                    if (!ends.TryGetValue(key, out at))
                        ends[key] = at = new List<(int by, bool start)>();
                    at.Add((i, start));
                }
            }
            // The progress total counts one step per extra end at a point plus one step per entity
            // for the axis pass. For example, three ends at one point give 2 merges. The tangent
            // pass adds no steps, so done never passes total.
            int total = System.Linq.Enumerable.Sum(ends.Values,
                v => Math.Max(0, v.Count - 1)) + entities.Count;
            int done = 0;

            // The segment's own end that meets a chain's point: the one
            // nearer it.
            SketchPoint End(int by, bool start)
            {
                var seg = segments[by];
                var e = entities[by];
                var at = (start ? e.A : e.B) + shift;
                SketchPoint s, t;
                switch ((swSketchSegments_e)((SolidWorks.Interop.sldworks.ISketchSegment)seg).GetType())
                {
                    case swSketchSegments_e.swSketchLINE:
                        var l = (SketchLine)seg;
                        s = (SketchPoint)l.GetStartPoint2();
                        t = (SketchPoint)l.GetEndPoint2();
                        break;
                    case swSketchSegments_e.swSketchARC:
                        var r = (SketchArc)seg;
                        s = (SketchPoint)r.GetStartPoint2();
                        t = (SketchPoint)r.GetEndPoint2();
                        break;
                    default:
                        var pts = ((SolidWorks.Interop.sldworks.ISketchSpline)(SketchSpline)seg).GetPoints2() as object[];
                        if (pts == null || pts.Length < 2) return null;
                        s = (SketchPoint)pts[0];
                        t = (SketchPoint)pts[pts.Length - 1];
                        break;
                }
                // Sketch points come back in metres while the entity ends are in model
                // millimetres, so the target is scaled by M first. Comparing squared distances is
                // enough to pick the nearer end, with no square root.
                double ds = Math.Pow(((SolidWorks.Interop.sldworks.ISketchPoint)s).X - at.X * M, 2) +
                            Math.Pow(((SolidWorks.Interop.sldworks.ISketchPoint)s).Y - at.Y * M, 2);
                double dt = Math.Pow(((SolidWorks.Interop.sldworks.ISketchPoint)t).X - at.X * M, 2) +
                            Math.Pow(((SolidWorks.Interop.sldworks.ISketchPoint)t).Y - at.Y * M, 2);
                return ds <= dt ? s : t;
            }

            // The direction a chained shape leaves the point, pointing off
            // the shape.
            Vec2 Leaving(int by, bool start)
            {
                var e = entities[by];
                Vec2 d;
                if (e.Kind == CleanKind.Line)
                    d = start ? e.B - e.A : e.A - e.B;
                else if (e.Kind == CleanKind.Arc)
                {
                    var o = e.ArcCenter;
                    var f = (start ? e.A : e.B) - o;
                    // An arc's direction at an end is the radius turned 90 degrees. The bulge sign
                    // sets which way the arc runs, and the start or end sign flips it so it points
                    // off the arc.
                    d = new Vec2(-f.Y, f.X) *
                        (double)(e.Bulge > 0 ? 1 : -1) * (double)(start ? 1 : -1);
                }
                else
                {
                    // Only splines with 4 to 400 points are refitted before taking the end
                    // direction. Others use their raw points, which must number at least 2.
                    var p = e.Points.Length > 3 && e.Points.Length <= 400
                        ? BlendFit.Curve(e.Points, false, 12).ToArray()
                        : e.Points;
                    d = start ? p[1] - p[0] : p[p.Length - 2] - p[p.Length - 1];
                }
                double mag = d.Length;
                // A zero-length direction comes back as (0,0). Its dot product is then 0, so that
                // pair is never made tangent.
                return mag < 1e-300
                    ? new Vec2(0, 0) : d * (1 / mag);
            }

            void Did()
            {
                done++;
                report?.Invoke(done, total);
            }

            // Selects the items and adds the relation, counting failures.
            bool Relate(string relation, object[] items)
            {
                // Each relation starts from an empty selection. The items are then added with
                // append selection, and the first one that fails to select stops the relation
                // before anything is added.
                doc.ClearSelection2(true);
                foreach (var item in items)
                {
                    bool ok = item is SketchPoint p
                        ? p.Select4(true, null)
                        : item is SketchSegment s && s.Select4(true, null);
                    if (!ok)
                    {
                        res.Failed++;
                        return false;
                    }
                }
                doc.SketchAddConstraints(relation);
                return true;
            }

            try
            {
                // Solving, display and graphics are held off while relations go in. The finally
                // block puts the saved settings back even when a call throws.
                app.CommandInProgress = true;
                sm.AutoSolve = false;
                sm.AddToDB = true;
                sm.DisplayWhenAdded = false;
                if (view != null) view.EnableGraphicsUpdate = false;

                foreach (var group in ends.Values)
                    if ((Kinds & 1) != 0)
                    for (int k = 1; k < group.Count; k++)
                    {
                        try
                        {
                            // Every other end at the point is merged onto the group's first end,
                            // so k starts at 1.
                            var a = End(group[0].by, group[0].start);
                            var b = End(group[k].by, group[k].start);
                            if (a != null && b != null && Relate("sgMERGEPOINTS", new object[] { a, b }))
                                res.Merged++;
                            else if (a == null || b == null) res.Failed++;
                        }
                        catch (COMException) { res.Failed++; }
                        Did();
                    }

                for (int i = 0; i < entities.Count; i++)
                {
                    var e = entities[i];
                    if ((Kinds & 2) != 0 && segments[i] != null && e.Kind == CleanKind.Line)
                    {
                        double dx = Math.Abs(e.B.X - e.A.X);
                        double dy = Math.Abs(e.B.Y - e.A.Y);
                        double len = e.Length;
                        try
                        {
                            // The tolerance is relative to the length, 1e-9 of it. The dx > 0 and
                            // dy > 0 tests keep a zero-length line from being marked either way.
                            if (dy <= 1e-9 * len && dx > 0) { if (Relate("sgHORIZONTAL2D", new object[] { segments[i] })) res.Horizontal++; }
                            else if (dx <= 1e-9 * len && dy > 0) { if (Relate("sgVERTICAL2D", new object[] { segments[i] })) res.Vertical++; }
                        }
                        catch (COMException) { res.Failed++; }
                    }
                    // Every entity counts one step, whether or not it is a line.
                    Did();
                }

                // Tangent ones after the merges: a point that merged onto a
                // line's end is one point by then.
                foreach (var group in ends.Values)
                    if (group.Count == 2 && group[0].by != group[1].by)
                    {
                        var a = entities[group[0].by];
                        var b = entities[group[1].by];
                        if (a.Kind == CleanKind.Line && b.Kind == CleanKind.Line)
                            continue;  // a corner is a corner
                        bool spl = a.Kind == CleanKind.Spline ||
                                   b.Kind == CleanKind.Spline;
                        if ((Kinds & (spl ? 8 : 4)) == 0) continue;
                        var da = Leaving(group[0].by, group[0].start);
                        var db = Leaving(group[1].by, group[1].start);
                        // Both directions point away from the shared point, so smoothly continuing
                        // pieces point opposite ways. Negating the dot product makes that case
                        // come out near 1.
                        double cos = -(da.X * db.X + da.Y * db.Y);
                        // For example, TangentDeg 0.03 gives a limit of about 0.99999986, and
                        // SplineTangentDeg 0.3 gives about 0.9999863. Only pairs at least that
                        // close to straight-through are made tangent.
                        double limit = Math.Cos((spl ? SplineTangentDeg : TangentDeg) * Math.PI / 180);
                        if (!(cos < limit))
                            try
                            {
                                if (Relate("sgTANGENT", new object[] { segments[group[0].by], segments[group[1].by] })) res.Tangent++;
                            }
                            catch (COMException) { res.Failed++; }
                    }
            }
            finally
            {
                sm.AutoSolve = save_autoSolve;
                sm.AddToDB = save_addToDB;
                sm.DisplayWhenAdded = save_display;
                // Graphics updating is always turned back on, not restored to its earlier state.
                if (view != null) view.EnableGraphicsUpdate = true;
                app.CommandInProgress = save_cip;
                doc.ClearSelection2(true);
            }

            res.Seconds = sw.Elapsed.TotalSeconds;
            return res;
        }
    }

    public sealed class DxfWriteResult
    {
        public int Written, Failed;
        public double Seconds;
        /// <summary>Each entity's sketch segment, index for index.</summary>
        public List<SketchSegment> Segments = new List<SketchSegment>();
    }

    /// <summary>
    /// Adds DXF entities to a 2D sketch of an open part, as sketch geometry,
    /// so the drawing can be dimensioned and tidied before anything is built
    /// from it. Coordinates are model millimetres; the sketch is in metres.
    /// </summary>
    public static class DxfSketch
    {
        const double M = 0.001;
        const int AddToDbToggle = 9;
        const int DisplayWhenAddedToggle = 249;

        /// <summary>
        /// Writes the entities into the open sketch, index for index. An
        /// undoable write keeps the user's add and display preferences off
        /// for the write and puts the splines in last.
        /// </summary>
        public static DxfWriteResult Write(ModelDoc2 doc,
            IList<CleanEntity> entities, Vec2 shift,
            Action<int, int> report = null, SldWorks app = null,
            bool undoable = false)
        {
            // An undoable write needs the application for the preference toggles, so without it
            // the write is not undoable.
            undoable &= app != null;
            // The user's sketch preferences, put back afterwards.
            bool save_add = false, save_disp = false;
            var sm = doc.SketchManager;
            var sk = sm.ActiveSketch;
            if (sk == null)
                throw new InvalidOperationException("No sketch is open.");
            if (sk.Is3D())
                throw new InvalidOperationException(
                    "The open sketch is a 3D sketch; a DXF goes into a 2D sketch.");

            var res = new DxfWriteResult();
            var sw = Stopwatch.StartNew();
            bool save_autoSolve = sm.AutoSolve, save_display = sm.DisplayWhenAdded,
                 save_addToDB = sm.AddToDB;
            var view = doc.ActiveView as ModelView;
            var fm = doc.FeatureManager;
            bool save_cip = false;
            try
            {
                if (app != null)
                {
                    // The views and the tree are held for the whole write.
                    save_cip = app.CommandInProgress;
                    app.CommandInProgress = true;
                }
                if (undoable)
                {
                    // The user's toggles are read before they are changed, so the finally block
                    // can restore them.
                    save_add = app.GetUserPreferenceToggle(AddToDbToggle);
                    save_disp = app.GetUserPreferenceToggle(DisplayWhenAddedToggle);
                    app.SetUserPreferenceToggle(AddToDbToggle, false);
                    app.SetUserPreferenceToggle(DisplayWhenAddedToggle, false);
                    sm.DisplayWhenAdded = false;
                    sm.AddToDB = false;
                }
                else
                {
                    // Only the non-undoable write switches solving off and adds straight to the
                    // database.
                    sm.AutoSolve = false;
                    sm.DisplayWhenAdded = false;
                    sm.AddToDB = true;
                }
                if (view != null) view.EnableGraphicsUpdate = false;
                fm.EnableFeatureTree = false;

                var order = Enumerable.Range(0, entities.Count).ToList();
                SketchSegment dummy = null;
                // An undoable write puts the splines after all other kinds.
                if (undoable && entities.Count > 0)
                {
                    // Splines go in last; where the first one in is a spline,
                    // a placeholder line goes in ahead of it.
                    order = order.OrderBy(
                        i => entities[i].Kind == CleanKind.Spline ? 1 : 0).ToList();
                    // When the first entity to go in is a spline, a 1 mm placeholder line is drawn
                    // at its first point and removed after the write.
                    if (entities[order[0]].Kind == CleanKind.Spline)
                    {
                        var p = entities[order[0]].Points[0] + shift;
                        dummy = sm.CreateLine(p.X * M, p.Y * M, 0,
                            (p.X + 1) * M, p.Y * M, 0);
                    }
                }
                var segs = new SketchSegment[entities.Count];
                for (int j = 0; j < order.Count; j++)
                {
                    var seg = Create(sm, entities[order[j]], shift);
                    if (seg == null) res.Failed++; else res.Written++;
                    // Segments are stored at their original index whatever the write order, so
                    // Segments matches entities index for index. A failed create leaves null at
                    // that index.
                    segs[order[j]] = seg;
                    report?.Invoke(j + 1, entities.Count);
                }
                res.Segments.AddRange(segs);
                if (dummy != null)
                {
                    // The placeholder line is selected and deleted.
                    doc.ClearSelection2(true);
                    // Selecting with append false leaves the placeholder as the only selection, so
                    // the delete removes just that line.
                    if (((SolidWorks.Interop.sldworks.ISketchSegment)dummy).Select4(false, null))
                        doc.EditDelete();
                }
            }
            finally
            {
                sm.AutoSolve = save_autoSolve;
                sm.DisplayWhenAdded = save_display;
                sm.AddToDB = save_addToDB;
                if (undoable)
                {
                    app.SetUserPreferenceToggle(AddToDbToggle, save_add);
                    app.SetUserPreferenceToggle(DisplayWhenAddedToggle, save_disp);
                }
                // The feature tree and graphics are always turned back on. The command-in-progress
                // flag goes back to its saved value.
                fm.EnableFeatureTree = true;
                if (view != null) view.EnableGraphicsUpdate = true;
                if (app != null) app.CommandInProgress = save_cip;
            }
            res.Seconds = sw.Elapsed.TotalSeconds;
            return res;
        }

        static SketchSegment Create(SketchManager sm, CleanEntity e, Vec2 shift)
        {
            // Model millimetres to metres, which is what the sketch is in.
            Func<Vec2, double> x = p => (p.X + shift.X) * M;
            // The shift is added in millimetres before scaling.
            Func<Vec2, double> y = p => (p.Y + shift.Y) * M;
            switch (e.Kind)
            {
                case CleanKind.Line:
                    return sm.CreateLine(x(e.A), y(e.A), 0, x(e.B), y(e.B), 0);
                case CleanKind.Arc:
                    var c = e.ArcCenter;
                    return sm.CreateArc(x(c), y(c), 0, x(e.A), y(e.A), 0,
                        x(e.B), y(e.B), 0, (short)(e.Bulge > 0 ? 1 : -1));
                case CleanKind.Circle:
                    return sm.CreateCircleByRadius(x(e.Center), y(e.Center), 0,
                        e.Radius * M);
                default:
                    // A spline is passed through its points.
                    return sm.CreateSpline2(e.Points
                            .SelectMany(p => new double[] { x(p), y(p), 0 })
                            .ToArray(),
                        false);
            }
        }
    }
}
