/*
 * Turns a SOLIDWORKS sketch into a DxfDrawing in millimetres and can also have SOLIDWORKS import a
 * DXF / DWG file into a temporary part and read it the same way. Segments sorts the sketch into
 * drawable segments and counted text and construction. Read converts lines, arcs and ellipses
 * directly and collects the other curves as Bézier pieces through Bezier. It samples those pieces
 * last, with a tolerance set from the size of the whole drawing. Import puts back the command
 * flag, part visibility and active document in its finally block, even when it fails.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    internal static class SketchEntities
    {
        private const int ImportToPartSketch = 4;

        /// <summary>
        /// Sketch coordinates come from the API in metres, so each is scaled by 1000 into
        /// millimetres.
        /// </summary>
        private static Vec2 P(object point)
        {
            var p = (SketchPoint)point;
            return new Vec2(p.X * 1000.0, p.Y * 1000.0);
        }

        /// <summary>
        /// Text is tested before construction, so construction text counts as text. Only segments
        /// that are neither go into the returned list. A sketch with no segments gives an empty
        /// list and zero counts.
        /// </summary>
        public static List<SketchSegment> Segments(Sketch sketch, out int construction, out int text)
        {
            text = construction = 0;
            var segments = new List<SketchSegment>();
            object[] all = sketch.GetSketchSegments() as object[] ?? new object[0];
            for (int i = 0; i < all.Length; i++)
            {
                var segment = (SketchSegment)all[i];
                if (segment.GetType() == (int)swSketchSegments_e.swSketchTEXT)
                    text++;
                else if (segment.ConstructionGeometry)
                    construction++;
                else
                    segments.Add(segment);
            }
            return segments;
        }

        public static DxfDrawing Read(Sketch sketch, out int construction)
        {
            // Every coordinate passes through P, so the drawing is in millimetres and needs no
            // further scale.
            var drawing = new DxfDrawing { UnitToMm = 1.0, Units = "mm", FileUnits = "mm" };
            var segments = Segments(sketch, out construction, out int text);
            if (text > 0) drawing.Skipped["sketch text"] = text;
            if (construction > 0) drawing.Skipped["construction (kept as it is)"] = construction;

            var bezierPieces = new List<double[][]>();

            foreach (var segment in segments)
            {
                // This counts every drawable segment, including ones that are later skipped or
                // fail to read.
                drawing.FileEntities++;
                try
                {
                    var type = (swSketchSegments_e)segment.GetType();
                    if (type == swSketchSegments_e.swSketchLINE)
                    {
                        var ln = (SketchLine)segment;
                        drawing.Entities.Add(CleanEntity.Line(P(ln.GetStartPoint2()), P(ln.GetEndPoint2())));
                    }
                    else if (type == swSketchSegments_e.swSketchARC)
                    {
                        var arc = (SketchArc)segment;
                        Vec2 start = P(arc.GetStartPoint2()), end = P(arc.GetEndPoint2()), center = P(arc.GetCenterPoint2());
                        double radius = arc.GetRadius() * 1000.0;
                        // Matching start and end points mean a full circle. The tolerance grows
                        // with the radius, for example 5e-8 mm for a radius of 50.
                        if ((start - end).Length <= 1e-9 * Math.Max(1.0, radius))
                            drawing.Entities.Add(CleanEntity.Circle(center, radius));
                        else
                        {
                            bool ccw = arc.GetRotationDir() >= 0;
                            // Atan2 gives angles in (-π, π], so the raw difference can be
                            // negative. For example, counterclockwise from 170° to -170° gives
                            // -340°, and the loop below adds a turn to get 20°.
                            double a1 = Math.Atan2(start.Y - center.Y, start.X - center.X), a2 = Math.Atan2(end.Y - center.Y, end.X - center.X);
                            double sweep = ccw ? a2 - a1 : a1 - a2;
                            while (sweep <= 0) sweep += 2 * Math.PI; // an arc is never a circle: between 0 and full turn
                            // The DXF bulge is tan(sweep/4), negative for clockwise arcs. A
                            // quarter arc gives about 0.414 and a half circle gives 1.
                            drawing.Entities.Add(CleanEntity.Arc(start, end, Math.Tan(sweep / 4.0) * (ccw ? 1 : -1)));
                        }
                    }
                    else if (type == swSketchSegments_e.swSketchELLIPSE)
                    {
                        var el = (SketchEllipse)segment;
                        Vec2 c = P(el.GetCenterPoint2()), major = P(el.GetMajorPoint2()) - c, minor = P(el.GetMinorPoint2()) - c;
                        Vec2 start = P(el.GetStartPoint2()), end = P(el.GetEndPoint2());
                        double rx = major.Length, ry = minor.Length;
                        // A degenerate ellipse adds no entity and no skipped count, although
                        // FileEntities already counted it.
                        if (rx < 1e-9 || ry < 1e-9) continue;
                        Vec2 ux = major * (1.0 / rx), uy = minor * (1.0 / ry);
                        // The parameter direction is the sketch's rotation direction, flipped when
                        // the minor axis lies clockwise of the major axis (negative cross
                        // product).
                        double mx = ((el.GetRotationDir() >= 0 ? 1 : -1) * (ux.X * uy.Y - ux.Y * uy.X >= 0 ? 1 : -1));
                        // This projects a point onto the unit axes and divides by each radius,
                        // which gives the ellipse's parametric angle rather than its polar angle.
                        double Angle(Vec2 p) => Math.Atan2(((p.X - c.X) * uy.X + (p.Y - c.Y) * uy.Y) / ry, ((p.X - c.X) * ux.X + (p.Y - c.Y) * ux.Y) / rx);
                        bool closed = (start - end).Length <= 1e-9 * Math.Max(1.0, rx);
                        double a1 = Angle(start), span = closed ? 2 * Math.PI : (Angle(end) - a1) * mx;
                        while (span <= 0) span += 2 * Math.PI;
                        // About 128 samples per full turn and never fewer than 16. For example, a
                        // half ellipse gets 64.
                        int n = Math.Max(16, (int)Math.Ceiling(128 * span / (2 * Math.PI)));
                        var pts = new Vec2[n + 1];
                        for (int i = 0; i <= n; i++)
                        {
                            double a = a1 + mx * span * i / n;
                            pts[i] = c + ux * (rx * Math.Cos(a)) + uy * (ry * Math.Sin(a));
                        }
                        pts[0] = start; pts[n] = closed ? start : end; // exactly where the sketch has them
                        drawing.Entities.Add(CleanEntity.Spline(pts));
                    }
                    else
                    {
                        // Any other segment type, splines included, goes to Bezier. It is only
                        // counted as skipped when Bezier reports that it could not read it.
                        if (!Bezier(segment, bezierPieces))
                            Count(drawing.Skipped, "unreadable curve");
                    }
                }
                catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException || ex is InvalidCastException || ex is NullReferenceException)
                {
                    // Only COM, cast and null-reference failures are caught and counted. Any other
                    // exception leaves Read.
                    Count(drawing.Skipped, "unreadable segment");
                }
            }

            // Stroke the spline pieces.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var pts in bezierPieces)
                foreach (var p in pts) // homogeneous: the curve itself, rational or not
                {
                    double x = p[0] / p[2], y = p[1] / p[2];
                    minX = Math.Min(minX, x); minY = Math.Min(minY, y);
                    maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
                }
            // The sampling tolerance is 2e-6 of the larger of the entities' size and the box
            // around the Bézier control points, but at least 1e-7. For example, a 100 mm drawing
            // gives 2e-4. This is why the pieces are sampled only after every other segment is
            // read.
            double barrier = Math.Max(Math.Max(SketchClean.Size(drawing.Entities), bezierPieces.Count == 0 ? 0.0 : Math.Max(maxX - minX, maxY - minY)) * 2e-6, 1e-7);
            foreach (double[][] knots in bezierPieces)
                drawing.Entities.Add(DxfReader.SamplePiece(knots, barrier, null));
            return drawing;
        }

        /// <summary>
        /// A key that is not present yet starts at zero, so the first call stores 1.
        /// </summary>
        private static void Count(Dictionary<string, int> skipped, string what)
        {
            skipped.TryGetValue(what, out int n);
            skipped[what] = n + 1;
        }

        // A spline comes out as its Bézier pieces, so convert each one rather than the spline.
        private static bool Bezier(SketchSegment s, List<double[][]> pieces)
        {
            // Returns false, with nothing added, whenever the curve or its data is missing, too
            // small or has a near-zero weight.
            var curve = (s.GetCurve() as Curve);
            if (curve == null) return false;
            SplineParamData data = curve.GetBCurveParams5(false, false, true, false);
            if (data == null) return false;
            data.GetControlPoints(out object cp);
            data.GetKnotPoints(out object kp);
            var cpts = cp as double[];
            var kn = kp as double[];
            int dim = data.Dimension, n = data.ControlPointsCount, degree = data.Order - 1;
            if (cpts == null || kn == null || n < 2 || degree < 1 || dim < 2 || cpts.Length < n * dim) return false;
            var ctrl = new List<Vec2>(n);
            var weights = dim >= 4 ? new List<double>(n) : null;
            for (int i = 0; i < n; i++)
            {
                // With four or more values per point the stored coordinates are weighted, so they
                // are divided by the weight before scaling to millimetres.
                double w = dim >= 4 ? cpts[i * dim + 3] : 1.0; // a 2-D spline carries no weights
                if (Math.Abs(w) < 1e-300) return false;
                ctrl.Add(new Vec2(cpts[i * dim] / w * 1000.0, cpts[i * dim + 1] / w * 1000.0));
                weights?.Add(w);
            }
            // For a non-rational curve the weights list stays null and is passed on as null.
            pieces.AddRange(DxfReader.BezierPieces(ctrl, weights, kn, degree));
            return true;
        }

        public static DxfDrawing ReadThroughSolidWorks(SldWorks app, string path, double unitToMm)
        {
            // Import returns null only together with a reason, and that reason becomes the
            // exception message. The part is never hidden on this path.
            return Import(app, path, unitToMm, false, out string why) ?? throw new InvalidOperationException(why);
        }

        // SOLIDWORKS reads the DXF / DWG into a sketch of a new part, this reader
        // reads that sketch, and the part is closed again at once. The length unit
        // is set with the import where it is known.
        private static DxfDrawing Import(SldWorks app, string path, double unitToMm, bool hidden, out string why)
        {
            why = null;
            var active = app.ActiveDoc as ModelDoc2;
            bool wasVisible = app.GetDocumentVisible((int)swDocumentTypes_e.swDocPART);
            bool wasCommand = app.CommandInProgress;
            ModelDoc2 made = null;
            try
            {
                // Keep the new part from flashing up while it is read.
                if (hidden) app.DocumentVisible(false, (int)swDocumentTypes_e.swDocPART);
                // The new part comes from a template preference, and a null result ends the import
                // with a reason.
                made = app.NewDocument(app.GetUserPreferenceStringValue(8), 0, 0, 0) as ModelDoc2; // swDefaultTemplatePart
                if (made == null) { why = "SOLIDWORKS could not make the part it imports the file into."; return null; }

                Feature plane = null;
                // The loop stops at the first reference plane, which is then selected before the
                // file is inserted.
                for (var f = made.FirstFeature() as Feature; f != null && plane == null; f = f.GetNextFeature() as Feature)
                    if (f.GetTypeName2() == "RefPlane") plane = f; // Front Plane
                made.ClearSelection2(true);
                plane?.Select2(false, 0);

                var info = app.GetImportFileData(path) as ImportDxfDwgData;
                if (info == null) { why = "SOLIDWORKS does not read this file as a DXF / DWG."; return null; }
                info.set_ImportMethod("", ImportToPartSketch);
                if (unitToMm > 0)
                    info.set_LengthUnit("", (int)(unitToMm == 10 ? swLengthUnit_e.swCM : unitToMm == 1000 ? swLengthUnit_e.swMETER
                        : unitToMm == 25.4 ? swLengthUnit_e.swINCHES : swLengthUnit_e.swMM));
                // This is read after the unit is set, so it reports the unit that was actually
                // requested.
                int assumed = info.get_LengthUnit(""); // what a file that says nothing is read in
                info.set_AddSketchConstraints("", false); // keep only what the drawing shows
                info.set_ImportDimensions("", false);
                info.set_ImportHatch("", false);

                // If the inserted feature yields no sketch, the sketch that is still active is
                // used.
                Sketch sketch = (made.FeatureManager.InsertDwgOrDxfFile2(path, info) as Feature)?.GetSpecificFeature2() as Sketch
                    ?? made.SketchManager.ActiveSketch;
                if (sketch == null) { why = "SOLIDWORKS' import made no sketch of " + System.IO.Path.GetFileName(path) + "."; return null; }

                // The flag is raised only while the sketch is read, and finally restores its
                // earlier value.
                app.CommandInProgress = true;
                var drawing = Read(sketch, out int construction);
                drawing.Skipped.Remove("construction (kept as it is)"); // an import keeps it, so does this reader
                // The enum name loses its "sw" and is lowercased, so swINCHES becomes "inches". A
                // negative value gets a description instead.
                drawing.Units = assumed >= 0 ? ((swLengthUnit_e)assumed).ToString().Replace("sw", "").ToLowerInvariant()
                    : "as SOLIDWORKS reads the file";
                drawing.FileUnits = drawing.Units;
                drawing.ThroughSolidWorks = true;
                return drawing;
            }
            finally
            {
                // Restoring runs on success and on failure alike. Problems closing the part or
                // reactivating the earlier document are logged, not thrown.
                app.CommandInProgress = wasCommand;
                try { if (made != null) app.CloseDoc(made.GetTitle()); }
                catch (Exception ex) { Log.Warn("Clean DXF Import", "the part of the DWG import could not be closed", ex); }
                if (hidden)
                    app.DocumentVisible(wasVisible, (int)swDocumentTypes_e.swDocPART);
                try { if (active != null && app.ActiveDoc != active) { int errors = 0; app.ActivateDoc3(active.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors); } }
                catch (Exception ex) { Log.Warn("Clean DXF Import", "the document could not be made active again", ex); }
            }
        }
    }
}
