using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    // Temporary wire bodies that show lines and marks in a model.
    public sealed class LinePreview
    {
        /// <summary>
        /// A cap on temporary bodies per preview; whatever is past it is counted in LeftOut, not
        /// drawn.
        /// </summary>
        public static int MaxBodies = 1500;
        /// <summary>
        /// Colour values are packed as 0xBBGGRR, so 0xFFFF is red plus green, which is yellow, and
        /// 0x0000FF is red.
        /// </summary>
        public const int Yellow = 0xFFFF;   // what the tools draw in
        public const int Red = 0x0000FF;    // what they mark them with

        private readonly List<Body2> _bodies = new List<Body2>();

        /// <summary>How many separate curves were drawn.</summary>
        public int Lines { get; private set; }
        /// <summary>How many crosses were drawn.</summary>
        public int Marks { get; private set; }
        public int LeftOut { get; private set; }
        public int Bodies => _bodies.Count;
        public double Seconds { get; private set; }

        /// <summary>Each run is drawn as its own wire.</summary>
        /// <param name="closed">A closed run gets a last straight part back to its start.</param>
        public void Draw(SldWorks app, ModelDoc2 doc,
                         IEnumerable<(IList<Vec3> points, bool closed)> runs,
                         int colour = Yellow, bool redraw = true)
        {
            var modeler = (Modeler)app.GetModeler();
            var curves = new List<Curve>();
            foreach (var (pts, closed) in runs)
            {
                // Points that coincide with the one before are dropped.
                var clean = new List<Vec3>(pts.Count + 1);
                foreach (var p in pts)
                    if (clean.Count == 0 || (p - clean[clean.Count - 1]).Length > 1e-9) clean.Add(p);

                // At least three points are needed before closing; two points would only double
                // back over the same segment.
                if (closed && clean.Count > 2 && (clean[0] - clean[clean.Count - 1]).Length > 1e-9)
                    clean.Add(clean[0]);        // close it with its own straight part

                // A run left with fewer than two points is skipped and not counted in LeftOut.
                if (clean.Count < 2) continue;
                var curve = Polyline(modeler, clean);
                if (curve != null) curves.Add(curve); else LeftOut++;
            }

            Lines += Show(modeler, doc, curves, colour);
            if (redraw) doc.GraphicsRedraw2();
        }

        /// <summary>A cross at each given place, as three short wires, in red by default.</summary>
        public void Mark(SldWorks app, ModelDoc2 doc, IEnumerable<Vec3> at, double sizeM,
                         int colour = Red, bool redraw = true)
        {
            var modeler = (Modeler)app.GetModeler();
            var curves = new List<Curve>();
            double h = sizeM / 2;
            int marks = 0;
            foreach (var at1 in at)
            {
                foreach (var arm in new[] { new Vec3(h, 0, 0), new Vec3(0, h, 0), new Vec3(0, 0, h) })
                {
                    var curve = Polyline(modeler, new List<Vec3> { at1 - arm, at1 + arm });
                    if (curve != null) curves.Add(curve);
                }
                marks++;
            }
            // Marks are counted only if at least one arm was shown.
            if (Show(modeler, doc, curves, colour) > 0) Marks += marks;
            if (redraw) doc.GraphicsRedraw2();
        }

        /// <summary>
        /// Hands the curves to the model as wire bodies, one body per curve. Past MaxBodies
        /// the rest is counted as left out.
        /// </summary>
        private int Show(Modeler modeler, ModelDoc2 doc, List<Curve> curves, int colour)
        {
            var start = System.Diagnostics.Stopwatch.StartNew();
            int shown = 0;
            for (int i = 0; i < curves.Count; i++)
            {
                if (_bodies.Count >= MaxBodies)
                {
                    // All remaining curves in this call count as left out, including those that
                    // might have failed on their own.
                    LeftOut += curves.Count - i;
                    break;
                }

                var body = (Body2)modeler.CreateWireBody(new Curve[] { curves[i] }, 0);
                if (body != null) { Display(doc, body, colour); shown++; }
                else LeftOut++;
            }
            Seconds += start.Elapsed.TotalSeconds;
            return shown;
        }

        private void Display(ModelDoc2 doc, Body2 wire, int colour)
        {
            wire.Display3(doc, colour, (int)swTempBodySelectOptions_e.swTempBodySelectOptionNone);
            _bodies.Add(wire);
        }

        /// <summary>A curve of straight parts through the points given.</summary>
        internal static Curve Polyline(Modeler modeler, List<Vec3> pts)
        {
            int n = pts.Count;
            // [dimension, order, control points, periodic], two ints packed into each double.
            var info = new[] { 3, 2, n, 0 };
            var f = new double[2];
            for (int i = 0; i < 2; i++)
                f[i] = BitConverter.ToDouble(
                    BitConverter.GetBytes(info[2 * i]).Concat(BitConverter.GetBytes(info[2 * i + 1])).ToArray(), 0);

            // n+2 knots with the ends repeated clamp the curve to its first and last points. For
            // n=3 the knots are 0,0,1,2,2.
            var knots = new double[n + 2];
            for (int i = 1; i <= n; i++) knots[i] = i - 1;
            knots[n + 1] = n - 1;

            return modeler.CreateBsplineCurve(f, knots, pts.SelectMany(q => new[] { q.X, q.Y, q.Z }).ToArray())
                   as Curve;
        }

        /// <summary>Takes the drawn lines off the model.</summary>
        public void Clear(ModelDoc2 doc, bool redraw = true)
        {
            bool had = _bodies.Count > 0;
            foreach (var body in _bodies)
                try { body.Hide(doc); } catch (COMException) { }   // the document went before the lines did
            _bodies.Clear();
            // Counters go back to zero together with the bodies, so the totals describe only what
            // is on screen.
            Lines = 0; Marks = 0; LeftOut = 0; Seconds = 0;
            if (had && redraw) doc.GraphicsRedraw2();
        }
    }
}
