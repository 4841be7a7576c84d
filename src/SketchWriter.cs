/*
 * Writes 3D pieces into a SOLIDWORKS 3D sketch and keeps track of what it wrote. OpenTarget finds
 * the sketch to write to: the active one, a selected one, or a new one. Write then deletes what
 * the caller's previous SketchOutput recorded for that same document and sketch. It draws each
 * piece as a point, a spline or a chain of lines, and records the new ids in a fresh SketchOutput
 * that the caller hands back on the next write. Redraw, tree, solve and add settings are switched
 * off for the write and restored in a finally block, even on failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Segments and points are COM objects, so they are matched by
    /// `(type, id pair)` rather than by reference; only the segments and
    /// points a write created are deleted by the next one.
    /// </summary>
    public static class SketchWriter
    {
        /// <summary>
        /// Feature type name that separates a 3D sketch from a 2D one among the selected sketches.
        /// </summary>
        private const string Sketch3DTypeName = "3DProfileFeature";

        /// <summary>
        /// Resolves a 3D sketch to write to: the active sketch if it's a 3D
        /// one, else the 3D sketch selected in the tree, else — only with
        /// `createIfMissing` — a new one.
        /// </summary>
        public static Sketch OpenTarget(ModelDoc2 model, bool createIfMissing)
        {
            var manager = model.SketchManager;
            if (manager.ActiveSketch is Sketch active)
            {
                // An active 2D sketch is refused outright rather than exited.
                if (!active.Is3D())
                    throw new InvalidOperationException(
                        "The open sketch is a 2D sketch. Exit it, or open a 3D sketch for the pattern.");
                return active;
            }

            var selection = (SelectionMgr)model.SelectionManager;
            // Selection indices are 1-based, and -1 counts selections of any mark; the first
            // selected 3D sketch found wins.
            for (int i = 1; i <= selection.GetSelectedObjectCount2(-1); i++)
            {
                if (selection.GetSelectedObjectType3(i, -1) != (int)swSelectType_e.swSelSKETCHES)
                    continue;
                if (!(selection.GetSelectedObject6(i, -1) is Feature feature)) continue;
                if (feature.GetTypeName2() != Sketch3DTypeName) continue;
                // Select only this sketch and open it for editing.
                model.ClearSelection2(true);
                feature.Select2(false, -1);
                model.EditSketch();
                return manager.ActiveSketch
                    ?? throw new InvalidOperationException($"Could not open '{feature.Name}' for editing.");
            }

            // Nothing active or selected: without createIfMissing the caller gets the dedicated
            // exception it can tell apart.
            if (!createIfMissing) throw new NoOpenSketchException();

            model.ClearSelection2(true);
            // The new sketch becomes the active one, which is what the next line reads back.
            manager.Insert3DSketch(true);
            return manager.ActiveSketch ?? throw new InvalidOperationException("Could not create a 3D sketch.");
        }

        /// <summary>
        /// The sketch COM object also implements Feature, so this cast gives its name in the tree.
        /// </summary>
        public static string NameOf(Sketch sketch) => ((Feature)sketch).Name;

        public static SketchOutput Write(
            ModelDoc2 model,
            Sketch sketch,
            SketchOutput previous,
            IList<Piece3D> pieces,
            PatternSettings s,
            Action<string, int, int> report = null,
            System.Threading.CancellationToken ct = default)
        {
            // Title and name identify the target, so a later write can tell whether these ids
            // belong to its sketch.
            var output = new SketchOutput { DocTitle = model.GetTitle(), SketchName = NameOf(sketch) };
            var manager = model.SketchManager;
            var features = model.FeatureManager;
            var view = model.ActiveView as ModelView;

            // Saved so the user's AutoSolve setting is put back in the finally block.
            bool autoSolve = manager.AutoSolve;
            try
            {
                // No redraws or tree updates while writing; one redraw at the end.
                if (view != null) view.EnableGraphicsUpdate = false;
                features.EnableFeatureTree = false;
                features.EnableFeatureTreeWindow = false;
                // No solving while writing.
                manager.AutoSolve = false;

                // Ids mean something only inside the sketch that made them, so they are used only
                // when both title and name match; otherwise nothing is removed.
                if (previous != null && previous.DocTitle == output.DocTitle && previous.SketchName == output.SketchName)
                {
                    report?.Invoke("Removing previous pattern", 0, 0);
                    RemovePrevious(model, sketch, previous);
                }

                // Entities go straight into the sketch database without showing as they are added;
                // both settings are reset in the finally block.
                manager.AddToDB = true;
                manager.DisplayWhenAdded = false;

                // Cancellation stops between pieces, and output then lists only what was drawn, so
                // the next write still removes exactly that.
                for (int k = 0; k < pieces.Count && !ct.IsCancellationRequested; k++)
                {
                    report?.Invoke("Writing sketch", k, pieces.Count);
                    Draw(manager, pieces[k], s.CurveType, output);
                }
            }
            finally
            {
                manager.AutoSolve = autoSolve;
                manager.AddToDB = false;
                manager.DisplayWhenAdded = true;
                features.EnableFeatureTreeWindow = true;
                features.EnableFeatureTree = true;
                if (view != null) view.EnableGraphicsUpdate = true;
                model.ClearSelection2(true);
            }

            model.GraphicsRedraw2();
            return output;
        }

        private static void Draw(SketchManager sm, Piece3D piece, CurveType type, SketchOutput output)
        {
            var pts = piece.Points;
            // One point becomes a sketch point; an empty piece draws nothing.
            if (pts.Length == 1)
            {
                var created = sm.CreatePoint(pts[0].X, pts[0].Y, pts[0].Z);
                if (created != null) output.PointIds.Add(Id(created));
                return;
            }
            if (pts.Length < 2) return;

            // A closed spline needs three points, an open one two; anything shorter falls through
            // to lines. For a closed piece of 3 points, count is 4 and the last triple repeats
            // pts[0].
            if (type == CurveType.Spline && pts.Length >= (piece.Closed ? 3 : 2))
            {
                // A closed spline repeats its first point at the end.
                int count = pts.Length + (piece.Closed ? 1 : 0);
                var coords = new double[count * 3];
                for (int k = 0; k < count; k++)
                {
                    var p = pts[k % pts.Length];
                    coords[k * 3] = p.X;
                    coords[k * 3 + 1] = p.Y;
                    coords[k * 3 + 2] = p.Z;
                }
                var spline = sm.CreateSpline2(coords, false);
                if (spline != null) output.SegmentIds.Add(Id(spline));
                return;
            }

            // A closed piece of 4 points gives 4 lines, the last from pts[3] back to pts[0]; an
            // open one gives 3.
            int n = piece.Closed ? pts.Length : pts.Length - 1;
            for (int k = 0; k < n; k++)
            {
                var a = pts[k];
                var b = pts[(k + 1) % pts.Length];
                var line = sm.CreateLine(a.X, a.Y, a.Z, b.X, b.Y, b.Z);
                if (line != null) output.SegmentIds.Add(Id(line));
            }
        }

        /// <summary>
        /// The segment type is part of the key, so segments of different types that share an id
        /// pair stay apart.
        /// </summary>
        internal static (int type, int p1, int p2) Id(SketchSegment s)
        {
            var (a, b) = Pair(s.GetID());
            return ((int)s.GetType(), a, b);
        }

        internal static (int p1, int p2) Id(SketchPoint p) => Pair(p.GetID());

        // COM hands the two ids back as an array.
        private static (int, int) Pair(object id)
        {
            // An id that is not an array of two gives (-1, -1), so all such entities share one
            // key.
            if (!(id is Array a) || a.Length < 2) return (-1, -1);
            return (Convert.ToInt32(a.GetValue(0)), Convert.ToInt32(a.GetValue(1)));
        }

        private static void RemovePrevious(ModelDoc2 model, Sketch sketch, SketchOutput previous)
        {
            var targets = new List<object>();

            // Only entities still in the sketch with a recorded id are collected; ones already
            // gone are simply not found.
            if (previous.SegmentIds.Count > 0 && sketch.GetSketchSegments() is object[] segments)
                targets.AddRange(segments.Where(o => previous.SegmentIds.Contains(Id((SketchSegment)o))));

            if (previous.PointIds.Count > 0 && sketch.GetSketchPoints2() is object[] points)
                targets.AddRange(points.Where(o => previous.PointIds.Contains(Id((SketchPoint)o))));

            // Nothing matched: the selection is left as it is and nothing is deleted.
            if (targets.Count == 0) return;

            model.ClearSelection2(true);
            var wrapped = targets.Select(o => new DispatchWrapper(o)).ToArray();
            // MultiSelect2 returns how many it selected, which the check below compares with the
            // number found.
            int selected = model.Extension.MultiSelect2(wrapped, false, null);

            // When the multi-select took fewer than were found, select them
            // one by one as well.
            if (selected < targets.Count)
            {
                // Select4 with append true adds each item to the selection without clearing it.
                var selectData = ((SelectionMgr)model.SelectionManager).CreateSelectData();
                foreach (var item in targets)
                {
                    if (item is SketchSegment segment) segment.Select4(true, selectData);
                    else ((SketchPoint)item).Select4(true, selectData);
                }
            }

            // Deletes whatever is now selected, which is the collected targets.
            model.EditDelete();
        }
    }
}
