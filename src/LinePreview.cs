/*
 * Shows temporary preview polylines and point marks in the 3D view and takes them away again. Draw
 * and Mark first try Into, which keeps every run per colour key and re-sends that colour's whole
 * list to the overlay mesh given through Use. When no overlay is usable, they build B-spline
 * curves with Polyline and turn them into displayed wire bodies through Show. The kept runs, the
 * body list and the counters build up across calls until Clear resets them, so a caller draws any
 * number of times and then clears once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>Preview lines in the view. They go into the viewport's own overlay mesh when one
    /// is there; otherwise each line becomes a wire body shown with <see cref="Body2.Display3"/>.
    /// Taken away by hiding the bodies and clearing the overlay's runs.</summary>
    public sealed class LinePreview
    {
        public const int Yellow = 0xFFFF, Red = 0xFF;

        /// <summary>Hard limit on the wire bodies one preview makes; curves past it are
        /// counted as left out.</summary>
        public static int MaxBodies = 1500;

        /// <summary>Whether the overlay mesh may be used at all; off falls back to wire bodies.</summary>
        public static bool OneDraw = true;

        private readonly List<Body2> _bodies = new List<Body2>();
        private Func<OverlayMesh> _overlay;
        private OverlayMesh _drawnInto;
        private static long _nextId;
        /// <summary>
        /// Runs already sent to the overlay, per colour; each Into call appends to the list and
        /// re-sends all of it, because one key holds one uploaded run.
        /// </summary>
        private readonly Dictionary<int, List<(IList<Vec3> Points, bool Closed)>> _runs =
            new Dictionary<int, List<(IList<Vec3> Points, bool Closed)>>();
        /// <summary>
        /// Each instance takes the next counter value shifted into the high 32 bits, and its
        /// overlay keys are formed as _id | colour, so two previews drawing the same colour use
        /// different keys; e.g. the second instance with colour 0xFF uses key (2 &lt;&lt; 32) |
        /// 0xFF.
        /// </summary>
        private readonly long _id = Interlocked.Increment(ref _nextId) << 32;

        /// <summary>Point the lines and marks into the viewport's own overlay mesh rather than
        /// into wire bodies.</summary>
        public LinePreview Use(Func<OverlayMesh> overlay)
        {
            _overlay = overlay;
            return this;
        }

        /// <summary>The overlay, if the preview is switched on and there is one to use — otherwise
        /// the lines become wire bodies shown with <see cref="Body2.Display3"/>.</summary>
        private OverlayMesh Overlay() => OneDraw && _overlay != null && !OverlayMesh.Unusable ? _overlay() : null;

        /// <summary>Lines into the overlay's key <paramref name="colour"/> — one colour, one
        /// uploaded run; drawing into the same key again adds to that run and shows it anew.</summary>
        private bool Into(IEnumerable<(IList<Vec3> Points, bool Closed)> runs, int colour, bool redraw,
                          out int added)
        {
            added = 0;
            var overlay = Overlay();
            if (overlay == null) return false;
            var clock = Stopwatch.StartNew();
            // A different overlay from the one drawn into before holds none of the kept runs, so
            // the per-colour lists start empty instead of being re-sent there.
            if (!ReferenceEquals(overlay, _drawnInto)) { _runs.Clear(); _drawnInto = overlay; }
            if (!_runs.TryGetValue(colour, out var kept)) _runs[colour] = kept = new List<(IList<Vec3>, bool)>();
            foreach (var run in runs)
                if (run.Points != null && run.Points.Count >= 2) { kept.Add(run); added++; }
            // The whole kept list for this colour goes out each time, so a later Draw in the same
            // colour adds to what is shown rather than replacing it.
            overlay.ShowLines(kept, colour, redraw, _id | (uint)colour);
            Seconds += clock.Elapsed.TotalSeconds;
            DragTrace.Add("lines: drawn", clock.Elapsed.TotalMilliseconds);
            return true;
        }

        public int Lines { get; private set; }
        public int Marks { get; private set; }
        /// <summary>Lines the modeler would not make, or that went past <see cref="MaxBodies"/> —
        /// asked for, not shown.</summary>
        public int LeftOut { get; private set; }
        public int Bodies => _bodies.Count + _runs.Values.Sum(l => l.Count); // wire bodies plus runs in the overlay
        public double Seconds { get; private set; }

        /// <summary>Show <paramref name="runs"/> — polylines, flagged when closed — in the
        /// viewport: in the overlay when there is one, as wire bodies otherwise.</summary>
        public void Draw(SldWorks app, ModelDoc2 doc, IEnumerable<(IList<Vec3> Points, bool Closed)> runs,
                         int colour = Yellow, bool redraw = true)
        {
            // When the overlay takes the runs, only runs with at least two points are counted in
            // Lines, and nothing falls back to wire bodies.
            if (Into(runs, colour, redraw, out int direct)) { Lines += direct; return; }
            var modeler = (Modeler)app.GetModeler();
            var curves = new List<Curve>();
            foreach (var (points, closed) in runs)
            {
                // Consecutive points closer than 1e-9 collapse into one; e.g. (0,0,0), (0,0,0),
                // (1,0,0) keeps two points.
                var seen = new List<Vec3>(points.Count + 1);
                foreach (var p in points)                                       // no two coincident vertices in a row
                    if (seen.Count == 0 || (p - seen[seen.Count - 1]).Length > 1e-9) seen.Add(p);
                // A closed run needs three distinct points before it is closed; e.g. four square
                // corners become five points ending at the start, while a list that already ends
                // at its start is left as is.
                if (closed && seen.Count > 2 && (seen[0] - seen[seen.Count - 1]).Length > 1e-9)
                    seen.Add(seen[0]);                                           // the flag says it loops; the curve must too
                // A run that shrinks below two points is skipped without being counted, while one
                // the modeler makes no curve of counts as left out.
                if (seen.Count >= 2 && Polyline(modeler, seen) is Curve curve) curves.Add(curve);
                else if (seen.Count >= 2) LeftOut++;
            }
            // Show returns only the bodies actually made, so curves cut at MaxBodies or refused by
            // the modeler don't count in Lines.
            Lines += Show(modeler, doc, curves, colour);
            if (redraw) doc.GraphicsRedraw2();
        }

        /// <summary>Mark each point with three axis segments, each <paramref name="sizeM"/> long
        /// and centred on the point.</summary>
        public void Mark(SldWorks app, ModelDoc2 doc, IEnumerable<Vec3> at, double sizeM,
                         int colour = Red, bool redraw = true)
        {
            if (Overlay() != null)
            {
                double h = sizeM / 2;
                int n = 0;
                var marks = new List<(IList<Vec3>, bool)>();
                foreach (var p in at)
                {
                    foreach (var d in new[] { new Vec3(h, 0, 0), new Vec3(0, h, 0), new Vec3(0, 0, h) })
                        marks.Add((new[] { p - d, p + d }, false));          // a segment is a run of two
                    n++;
                }
                // Marks counts points, not segments; e.g. five points send fifteen two-point runs
                // and add five to Marks.
                if (Into(marks, colour, redraw, out int _)) { Marks += n; return; }
            }
            var modeler = (Modeler)app.GetModeler();
            var curves = new List<Curve>();
            double half = sizeM / 2;
            int count = 0;
            foreach (var p in at)
            {
                foreach (var d in new[] { new Vec3(half, 0, 0), new Vec3(0, half, 0), new Vec3(0, 0, half) })
                    if (Polyline(modeler, new List<Vec3> { p - d, p + d }) is Curve curve) curves.Add(curve);
                count++;
            }
            // Here points count only if at least one segment was shown, and then all of them
            // count, even if MaxBodies cut some segments off.
            if (Show(modeler, doc, curves, colour) > 0) Marks += count;
            if (redraw) doc.GraphicsRedraw2();
        }

        /// <summary>Each curve becomes a wire body that is displayed, not added to the model.
        /// Many bodies are made with the view's graphics update switched off. A curve no body
        /// could be made of, or one past <see cref="MaxBodies"/>, counts as left out.</summary>
        private int Show(Modeler modeler, ModelDoc2 doc, List<Curve> curves, int colour)
        {
            var clock = Stopwatch.StartNew();
            int shown = 0;
            // Graphics updates are held off only for twenty or more curves.
            Quiet(doc, curves.Count >= 20, () =>
                   {
                       for (int i = 0; i < curves.Count; i++)
                       {
                           // Once the cap is hit, this curve and all after it count as left out;
                           // e.g. with 1495 bodies kept and 10 new curves, 5 are shown and 5 are
                           // left out.
                           if (_bodies.Count >= MaxBodies) { LeftOut += curves.Count - i; return; }
                           if (modeler.CreateWireBody(new[] { curves[i] }, 0) is Body2 wire)
                           { Display(doc, wire, colour); shown++; }
                           else LeftOut++;
            }
        });
            Seconds += clock.Elapsed.TotalSeconds;
            DragTrace.Add("lines: drawn", clock.Elapsed.TotalMilliseconds);
            return shown;
        }

        /// <summary>One redraw of the view when a lot changes — <see cref="IModelView.EnableGraphicsUpdate"/>
        /// is switched off while <paramref name="work"/> runs, if <paramref name="many"/>.</summary>
        private static void Quiet(ModelDoc2 doc, bool many, Action work)
        {
            // The view stays null unless updates were switched off, so the finally block restores
            // only a setting it changed, back to its earlier value, even if work throws.
            ModelView view = null;
            bool was = true;
            if (many)
                try { if ((view = doc.ActiveView as ModelView) != null) { was = view.EnableGraphicsUpdate; view.EnableGraphicsUpdate = false; } }
                catch (COMException) { view = null; }
            try { work(); }
            finally { if (view != null) try { view.EnableGraphicsUpdate = was; } catch (COMException) { } }
        }

        private void Display(ModelDoc2 doc, Body2 wire, int colour)
        {
            wire.Display3(doc, colour, (int)swTempBodySelectOptions_e.swTempBodySelectOptionNone);
            _bodies.Add(wire);
        }

        /// <summary>
        /// Builds an order-2, degree-one B-spline, which is a chain of straight segments through
        /// every point. It needs n + 2 knots, with the first and last repeated; e.g. three points
        /// give knots 0, 0, 1, 2, 2, and the control points go in as flat x, y, z triples.
        /// </summary>
        internal static Curve Polyline(Modeler modeler, List<Vec3> pts)
        {
            int n = pts.Count;
            // dimension, order, number of points, periodic — two ints packed into each double
            int[] po = { 3, 2, n, 0 };
            double[] param = new double[2];
            for (int k = 0; k < 2; k++)
                param[k] = BitConverter.ToDouble(BitConverter.GetBytes(po[2 * k]).Concat(BitConverter.GetBytes(po[2 * k + 1])).ToArray(), 0);
            var knots = new double[n + 2];
            for (int j = 1; j <= n; j++) knots[j] = j - 1;
            knots[n + 1] = n - 1;                                                // repeated last knot
            return modeler.CreateBsplineCurve(param, knots, pts.SelectMany(q => new[] { q.X, q.Y, q.Z }).ToArray()) as Curve;
        }

        /// <summary>Clear the overlay's runs, hide the preview bodies and forget them, then
        /// redraw if asked to.</summary>
        public void Clear(ModelDoc2 doc, bool redraw = true)
        {
            // Taken before the body list changes, so the redraw choices below know whether any
            // wire bodies were shown.
            bool any = _bodies.Count > 0;
            var clock = Stopwatch.StartNew();
            if (_runs.Count > 0)
            {
                // Each colour key is cleared on the overlay last drawn into, and failures are
                // ignored so the bodies are still hidden and the counters reset.
                foreach (var key in _runs.Keys)
                    try { _drawnInto?.ClearLines(false, _id | (uint)key); }          // this colour's run leaves
                    catch (Exception) { }
                _runs.Clear();
                // Redraws here only when there are no bodies, because the redraw at the end covers
                // the other case.
                if (redraw && !any)
                { try { doc.GraphicsRedraw2(); } catch (COMException) { } }
                DragTrace.Add("lines: taken away", clock.Elapsed.TotalMilliseconds);
            }
            Quiet(doc, _bodies.Count >= 20, () =>
                   { foreach (var b in _bodies) try { b.Hide(doc); } catch (COMException) { } });
            if (any) DragTrace.Add("lines: taken away", clock.Elapsed.TotalMilliseconds);
            _bodies.Clear();
            Lines = 0; Marks = 0; LeftOut = 0; Seconds = 0;
            if (any & redraw) doc.GraphicsRedraw2();
        }
    }
}
