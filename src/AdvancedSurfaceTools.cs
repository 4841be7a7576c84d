/*
 * Draws one spline in a SOLIDWORKS sketch between the ends of two sketch curves and ties it to
 * them with coincident, tangent, curvature and torsion relations, then lets the drawn segments be
 * undone. PickAt turns a segment end, often one found by EndingAt, into a pick. WriteHeld passes
 * two picks to WriteOnce, which fits the spline, adds relations, relaxes it once if unsolved and
 * checks it with Meets. Meets compares the spline's ends with ReadEnd's reading of each curve and
 * uses OffBy to name the first miss. When torsion does not solve, WriteHeld deletes the spline and
 * redraws it at lower orders; Register later finds the drawn segments again by sketch name, type
 * and id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Clipper2Lib;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace AdvancedSurfaceTools
{
    // ══════════════════════════════════════════════════════════════════════════════
    //  Undo for a blending: deletes the segments it drew from the sketch it drew
    //  them in, found again by their type and id.
    // ══════════════════════════════════════════════════════════════════════════════
    [ComVisible(true)]
    public sealed class BlendCurveUndo : ISwUndoAPIHandler
    {
        private readonly ModelDoc2 _doc;
        private readonly string _sketch;
        /// <summary>
        /// Type and id are copied when the handler is made, so undo can find the segments again
        /// without holding their COM objects.
        /// </summary>
        private readonly List<(int type, int[] id)> _made; // the segments this run drew, by type and id
        /// <summary>
        /// Text of the last undo outcome, either counts or "failed: " with the message, kept so
        /// callers can show it after SOLIDWORKS runs the undo.
        /// </summary>
        internal static string LastUndo { get; private set; }
        /// <summary>
        /// Every registered handler stays here until its undo runs or is reset, so each remains
        /// referenced from managed code while SOLIDWORKS may still call it.
        /// </summary>
        private static readonly List<BlendCurveUndo> Alive = new List<BlendCurveUndo>();

        BlendCurveUndo(ModelDoc2 doc, string sketch, List<(int, int[])> made)
        {
            _doc = doc; _sketch = sketch; _made = made;
        }
        /// <summary>
        /// Returns false when SOLIDWORKS does not accept the undo object; the handler is then not
        /// kept in Alive.
        /// </summary>
        internal static bool Register(ModelDoc2 doc, string sketch,
            IEnumerable<SketchSegment> made, string title)
        {
            var u = new BlendCurveUndo(doc, sketch,
                made.Select(s => (((ISketchSegment)s).GetType(), (int[])((ISketchSegment)s).GetID())).ToList());
            var ok = ((IModelDocExtension)doc.Extension).SetApiUndoObject(u, title);
            if (ok) Alive.Add(u);
            return ok;
        }

        public void DoUndo()
        {
            try
            {
                // The active sketch is used only if its feature name matches; otherwise the
                // feature tree is walked for the first feature with that name.
                var sk = _doc.SketchManager.ActiveSketch;
                var active = sk as Feature;
                if (active == null || active.Name != _sketch)
                {
                    sk = null;
                    for (var f = (Feature)_doc.FirstFeature(); f != null; f = (Feature)f.GetNextFeature())
                        if (f.Name == _sketch) { sk = f.GetSpecificFeature2() as Sketch; break; }
                }

                // Only segments whose type and full id both match a recorded one are deleted, so
                // other geometry in the sketch is untouched; a missing sketch gives an empty list.
                var left = ((sk == null ? null : ((ISketch)sk).GetSketchSegments()) as object[] ?? new object[0])
                    .Cast<SketchSegment>()
                    .Where(s => _made.Any(m => m.type == ((ISketchSegment)s).GetType() &&
                                               m.id.SequenceEqual((int[])((ISketchSegment)s).GetID())))
                    .ToList();
                _doc.ClearSelection2(true);
                // Each match is appended to the selection, and sel counts those SOLIDWORKS
                // accepted.
                int sel = left.Count(s => ((ISketchSegment)s).Select4(true, null));
                // DeleteSelection2 is skipped when nothing was selected, so gone is false and
                // nothing else is deleted.
                bool gone = sel > 0 && ((IModelDocExtension)_doc.Extension).DeleteSelection2(2);
                _doc.ClearSelection2(true);
                LastUndo = $"{left.Count} blend(s) found, {sel} selected, deleted {gone}";
                Log.Info("Blend Curves", "undo: " + LastUndo);
            }
            catch (Exception ex) { LastUndo = "failed: " + ex.Message; Log.Warn("Blend Curves", "undoing the blends failed", ex); }
            finally { Alive.Remove(this); }
        }
        public void UndoReSet() { Alive.Remove(this); }
    }

    internal static partial class BlendCurveSketch2D
    {
        private const swConstraintType_e CurvatureRelation = (swConstraintType_e)61;
        private const swConstraintType_e TorsionRelation = (swConstraintType_e)83;

        /// <summary>
        /// Copies a sketch point's coordinates into a Vec3.
        /// </summary>
        internal static Vec3 Pos(SketchPoint p) => new Vec3(p.X, p.Y, p.Z);

        // What the segment is at its end nearest 'at': point and tangent, for arcs
        // and splines curvature too. Reversed when it is not the start.
        public static BlendEnd? ReadEnd(SketchSegment s, Vec3 at, bool start)
        {
            // EndPoints gives the segment's first and second end; if it gives nothing, no end can
            // be read.
            var ep = EndPoints(s);
            if (ep == null) return null;
            Vec3 z = Pos(ep.Value.Item1), o = Pos(ep.Value.Item2);
            // On a tie the first end is used.
            bool first = (z - at).Length <= (o - at).Length;       // the end the point snapped to
            Vec3 end = first ? z : o, other = first ? o : z;
            BlendEnd? r = null;
            try
            {
                switch ((swSketchSegments_e)((ISketchSegment)s).GetType())
                {
                    case swSketchSegments_e.swSketchLINE:
                        // The line's tangent runs from its other end out through the chosen end,
                        // so it points away from the segment.
                        r = new BlendEnd { Point = end, Tangent = (end - other).Normalized() };
                        break;
                    case swSketchSegments_e.swSketchARC:
                        var arc = (SketchArc)s;
                        Vec3 centre = Pos((SketchPoint)arc.GetCenterPoint2());
                        Vec3 radial = end - centre;
                        double len = radial.Length;
                        if (len < 1e-12) return null;
                        // The radius is turned a quarter turn about z, so the arc is assumed to
                        // lie in the sketch's xy plane.
                        var perp = new Vec3(0, 0, 1).Cross(radial).Normalized();  // 90° ccw from the radius
                        var tAtStart = ((ISketchArc)arc).GetRotationDir() == 1 ? perp : -perp;
                        // At the first end the direction of travel is flipped, so as with lines
                        // the tangent points out of the arc at either end.
                        var tang = first ? -tAtStart : tAtStart;
                        r = new BlendEnd { Point = end, Tangent = tang,
                                           Curvature = (centre - end) * (1.0 / (len * len)),
                                           Third = tang * (-1.0 / (len * len)) };
                        break;
                    default:                                              // SPLINE
                        var sp = BlendCurveSketch.ReadSpline(s, end, false);
                        // A spline read whose point lies more than 1e-7 from the chosen end is
                        // treated as unreadable.
                        if (sp == null || (sp.Value.Point - end).Length > 1e-7) return null;
                        r = sp;
                        break;
                }
            }
            catch (System.Runtime.InteropServices.COMException) { return null; }
            if (r == null) return null;
            var o_ = r.Value; o_.Point = end;                          // the snap, not the numeric round off it
            // A start end is returned as read; an end end goes through Reversed.
            return start ? o_ : o_.Reversed();
        }

        // Keys that identify a segment and one of its ends.
        public static string SegKey(SketchSegment s) =>
            $"seg:{((ISketchSegment)s).GetType()}:{string.Join(",", (int[])((ISketchSegment)s).GetID())}";
        public static string EndKey(SketchSegment s, bool atStart) => SegKey(s) + (atStart ? "/start" : "/end");

        /// <summary>
        /// Finds each non-construction segment with an end within 1e-9 of p; if both ends are
        /// there, as on a closed segment, only the start is recorded.
        /// </summary>
        public static List<(SketchSegment Segment, bool AtStart)> EndingAt(Sketch sketch, SketchPoint p)
        {
            var at = Pos(p);
            var found = new List<(SketchSegment, bool)>();
            foreach (SketchSegment seg in ((ISketch)sketch).GetSketchSegments() as object[] ?? new object[0])
            {
                if (((ISketchSegment)seg).ConstructionGeometry) continue;
                var ep = EndPoints(seg);
                if (ep == null) continue;
                if ((Pos(ep.Value.Item1) - at).Length < 1e-9) found.Add((seg, true));
                else if ((Pos(ep.Value.Item2) - at).Length < 1e-9) found.Add((seg, false));
            }
            return found;
        }

        /// <summary>
        /// Builds a pick from one end of a segment, with that end's sketch point for relations, its
        /// position and its end key; it is null when the ends cannot be read.
        /// </summary>
        public static BlendCurvePick PickAt(SketchSegment s, bool atStart)
        {
            var ep = EndPoints(s);
            if (ep == null) return null;
            SketchPoint point = atStart ? ep.Value.Item1 : ep.Value.Item2;
            return new BlendCurvePick { Segment = s, SketchEnd = point, Point = Pos(point), Picked = EndKey(s, atStart) };
        }

        // One spline between the two picks, held to each end's order. When torsion
        // was asked for and the sketch does not solve, it is written again held only
        // in curvature at the end, then at the start, then at both.
        public static BlendCurveWritten WriteHeld(ModelDoc2 doc, Sketch sketch,
            BlendCurvePick a, BlendCurvePick b, int orderA, int orderB, List<Vec3[]> plan)
        {
            var wrote = WriteOnce(doc, sketch, a, b, orderA, orderB, plan, out var solved);
            // Redrawing is tried only for an unsolved spline that was drawn with torsion asked at
            // some end.
            if (solved || wrote.Spline == null || Math.Max(orderA, orderB) < 3) return wrote;

            var drop = new List<(int a, int b, string name)>();
            // Redraw orders: with both ends at 3 the tries are (3,2), (2,3) and (2,2); with only
            // the start at 3 there is one try, (2, orderB).
            if (orderB >= 3) drop.Add((orderA, 2, "the end"));
            if (orderA >= 3) drop.Add((2, orderB, "the start"));
            if (orderA >= 3 && orderB >= 3) drop.Add((2, 2, "both ends"));
            foreach (var (ra, rb, name) in drop)
            {
                // Each try first deletes the previous spline; if it cannot be deleted, that spline
                // is returned as it stands.
                if (!Delete(doc, wrote.Spline)) break;
                wrote = WriteOnce(doc, sketch, a, b, ra, rb, plan, out solved);
                if (wrote.Spline == null) return wrote;
                if (solved)
                {
                    // Notes from earlier tries are lost because wrote is replaced; the note of the
                    // try that solved gets the fallback remark.
                    wrote.Note = (wrote.Note != null ? wrote.Note + "; " : "")
                        + "torsion (G3) has no solution at " + name + ": held in curvature there (Exact curve gives G3)";
                    return wrote;
                }
            }
            // When no try solves, the last try's spline stays in the sketch and is returned
            // unsolved.
            return wrote;
        }

        // Whether the written spline meets both ends to the orders asked for;
        // 'off' names what it misses.
        internal static bool Meets(SketchSegment spline, BlendCurvePick a, BlendCurvePick b,
            int orderA, int orderB, out string off)
        {
            off = null;
            var e0 = ReadEnd(a.Segment, a.Point, true);
            var e1 = ReadEnd(b.Segment, b.Point, false);
            var got0 = BlendCurveSketch.ReadSpline(spline, a.Point, true);
            var got1 = BlendCurveSketch.ReadSpline(spline, b.Point, false);
            // If any end cannot be read, the check passes, so an unreadable end never fails a
            // spline.
            if (e0 == null || e1 == null || got0 == null || got1 == null) return true;
            // Measures are scaled by the inverse chord length, e.g. 20 for ends 0.05 apart, with
            // the chord floored at 1e-6.
            var scale = 1.0 / Math.Max(1e-6, (b.Point - a.Point).Length);
            var m0 = BlendCurve.Against(got0.Value, e0.Value, scale);
            var m1 = BlendCurve.Against(got1.Value, e1.Value, scale);
            var out_ = new[] { OffBy(m0, orderA, "the start"), OffBy(m1, orderB, "the end") }
                .Where(x => x != null).ToList();
            // Misses from both ends are joined, e.g. "the start 0.002 mm off, the end 1.5° off".
            off = out_.Count > 0 ? string.Join(", ", out_) : null;
            return out_.Count == 0;
        }
        internal static bool Delete(ModelDoc2 doc, SketchSegment s)
        {
            try
            {
                doc.ClearSelection2(true);
                // Select4 with append false replaces any selection, and the selection is cleared
                // before and after.
                bool ok = ((ISketchSegment)s).Select4(false, null) &&  // alone: nothing else is deleted with it
                          ((IModelDocExtension)doc.Extension).DeleteSelection2(2);
                doc.ClearSelection2(true);
                return ok;
            }
            catch (System.Runtime.InteropServices.COMException) { return false; }
        }

        // ── One pass, at orders the caller has already asked for ───────────────────
        private static BlendCurveWritten WriteOnce(ModelDoc2 doc, Sketch sketch,
            BlendCurvePick a, BlendCurvePick b, int orderA, int orderB,
            List<Vec3[]> plan, out bool solved)
        {
            solved = false;
            var wrote = new BlendCurveWritten();
            var notes = new List<string>();
            SketchManager sm = doc.SketchManager;
            // Fitted through points of the plan as well as through its ends: one
            // between them, or two where torsion is asked for.
            var points = new List<Vec3> { a.Point };
            // Inner fit points are taken only when some end asks for at least tangency and a plan
            // is given; otherwise the spline runs straight through the two picks.
            if ((orderA > 0 || orderB > 0) && plan != null && plan.Count > 0)
            {
                var plot = BlendCurve.Sample(plan, 60);
                // Samples 20 and 40 give two inner points for torsion, sample 30 gives one
                // otherwise.
                if (Math.Max(orderA, orderB) >= 3) { points.Add(plot[20]); points.Add(plot[40]); }
                else points.Add(plot[30]);
            }
            points.Add(b.Point);
            wrote.Spline = (SketchSegment)sm.CreateSpline2(
                points.SelectMany(q => new double[] { q.X, q.Y, q.Z }).ToArray(), false);
            bool Bad(int st) => st == (int)swConstrainedStatus_e.swInvalidSolution
                             || st == (int)swConstrainedStatus_e.swNoSolution
                             || st == (int)swConstrainedStatus_e.swOverConstrained;
            if (wrote.Spline == null) { wrote.Note = "SOLIDWORKS made no spline between the two ends"; return wrote; }

            var pts = ((ISketchSpline)(SketchSpline)wrote.Spline).GetPoints2() as object[];
            if (pts == null || pts.Length < 2) { wrote.Note = "the spline's end points were not found"; return wrote; }
            var p0 = (SketchPoint)pts[0];
            var p1 = (SketchPoint)pts[pts.Length - 1];
            // The spline's point ends are swapped when needed so p0 is the one nearer pick a.
            if ((Pos(p0) - a.Point).Length > (Pos(p1) - a.Point).Length) { var t = p0; p0 = p1; p1 = t; }

            var rm = ((ISketch)sketch).RelationManager;
            var torsion = new List<(SketchRelation R, string What)>();
            // The coincident relations' results are not checked; a refusal shows only as a note.
            Pair(swConstraintType_e.swConstraintType_COINCIDENT, "the start on its curve's end", p0, a.SketchEnd);
            Pair(swConstraintType_e.swConstraintType_COINCIDENT, "the end on its curve's end", p1, b.SketchEnd);
            foreach (var (pick, ord, nm) in new[] { (a, orderA, "the start"), (b, orderB, "the end") })
            {
                if (ord < 1) continue;
                // Higher orders at an end are added only after the lower one is accepted, so a
                // refused tangent also skips curvature and torsion there.
                if (!Pair(swConstraintType_e.swConstraintType_TANGENT, nm + " tangent", wrote.Spline, pick.Segment)) continue;
                if (ord >= 2 && !Pair(CurvatureRelation, nm + " in curvature", wrote.Spline, pick.Segment)) continue;
                if (ord >= 3) Pair(TorsionRelation, nm + " in torsion (G3)", wrote.Spline, pick.Segment);
            }
            int status = ((ISketch)sketch).GetConstrainedStatus();
            // Only invalid and no-solution statuses get a relax; an over-constrained sketch is
            // judged without it.
            if (status == (int)swConstrainedStatus_e.swInvalidSolution
             || status == (int)swConstrainedStatus_e.swNoSolution)
            {
                try { ((ISketchSpline)(SketchSpline)wrote.Spline).RelaxSpline(); } catch (System.Runtime.InteropServices.COMException rex) { notes.Add("relax: " + rex.Message.Trim()); }
                status = ((ISketch)sketch).GetConstrainedStatus();
            }
            solved = !Bad(status);
            if (!solved)
                notes.Add("the sketch is " + ((swConstrainedStatus_e)status).ToString().Substring(2) + " with these relations");
            else
            {
                // Solved is not yet met: the written spline is checked against both ends.
                string off;
                // A sketch that solves still counts as unsolved if the spline's ends miss the
                // asked orders.
                if (!Meets(wrote.Spline, a, b, orderA, orderB, out off))
                { solved = false; notes.Add("not met as asked: " + off); }
            }
            wrote.Note = notes.Count > 0 ? string.Join("; ", notes) : null;
            return wrote;

            // A relation SOLIDWORKS refuses ends as a note.
            bool Pair(swConstraintType_e type, string what, params object[] ents)
            {
                SketchRelation r = null;
                try
                {
                    r = (SketchRelation)rm.AddRelation(
                        ents.Select(x => new DispatchWrapper(x)).ToArray(), (int)type);
                }
                catch (System.Runtime.InteropServices.COMException cex) { notes.Add(what + ": " + cex.Message.Trim()); return false; }
                if (r == null)
                {
                    notes.Add(what + ": refused");
                    return false;
                }
                // Torsion relations are also kept with their description in the torsion list.
                if (type == TorsionRelation) torsion.Add((r, what));
                wrote.Relations++;
                return true;
            }
        }

        /// <summary>
        /// Reports only the first miss, checking position, then direction, curvature and torsion,
        /// each only up to order o; position is checked at any order.
        /// </summary>
        internal static string OffBy(
            (double Position, double Direction, double Curvature, double Torsion) m, int o, string name)
        {
            // Position is scaled by 1000 to mm, e.g. 2e-6 shows as "0.002 mm off".
            if (m.Position > 1e-7) return string.Format("{0} {1:0.###} mm off", name, m.Position * 1e3);
            if (o >= 1 && m.Direction > 0.01) return string.Format("{0} {1:0.##}° off", name, m.Direction);
            // Curvature misses are shown as percent, e.g. 0.025 gives "2.5 % off"; anything up to
            // 0.001 passes.
            if (o >= 2 && m.Curvature > 0.001) return string.Format("{0} curvature {1:0.#} % off", name, m.Curvature * 100);
            if (o >= 3 && m.Torsion > 0.01) return string.Format("{0} torsion {1:0.#} % off", name, m.Torsion * 100);
            return null;
        }
    }
}
