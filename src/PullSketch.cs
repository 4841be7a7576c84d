using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Records the outline of what a pull direction leaves out as a 3D spline sketch in the part,
    /// named after the feature and replaced on every update.
    /// </summary>
    internal static class PullSketch
    {
        /// <summary>
        /// The sketch is found again by this name on the next update, so the naming has to stay the
        /// same for replacement to work.
        /// </summary>
        public static string NameFor(string feature) { return feature + " left out"; }

        public static string Update(ModelDoc2 doc, string feature, PatternSettings s, PullResult pull)
        {
            var part = doc as PartDoc;
            if (feature == null || part == null) return null;
            string name = NameFor(feature);
            try
            {
                // A failed convert left its 2D sketch open for editing: reusing that one would
                // bolt the outline onto the profile, plane and all
                if (doc.SketchManager.ActiveSketch != null) return null;

                // Remove the previous sketch (if any)
                var old = part.FeatureByName(name) as Feature;
                // Deletion happens only if the named feature is a 3D sketch, so a user feature
                // that shares the name is left alone.
                if (old != null && old.GetTypeName2() == "3DProfileFeature")
                {
                    doc.ClearSelection2(true);
                    if (old.Select2(false, 0)) doc.Extension.DeleteSelection2(0);
                }
                // This check comes after the deletion so that switching the option off, or a pull
                // with no outlines, still clears the old sketch.
                if (pull == null || s == null || !s.LeavesOut || !s.SketchLeftOut || pull.Outlines.Count == 0) return null;

                var pieces = new List<Piece3D>();
                foreach (var o in pull.Outlines)
                    foreach (var sc in Demould.SketchCurves(o))
                        pieces.Add(new Piece3D { Points = sc.Item1, Closed = sc.Item2 });
                if (pieces.Count == 0) return null;

                doc.ClearSelection2(true);
                var sketch = SketchWriter.OpenTarget(doc, true);
                var fullFeature = (Feature)sketch;
                // A clone, so forcing splines leaves the caller's settings as they were.
                var w = s.Clone();
                w.CurveType = CurveType.Spline;
                SketchWriter.Write(doc, sketch, null, pieces, w, null, default(System.Threading.CancellationToken));
                // Closes the 3D sketch before renaming it.
                doc.SketchManager.Insert3DSketch(true);
                fullFeature.Name = name;
                doc.ClearSelection2(true);
                return name;
            }
            catch (Exception ex)
            {
                Log.Warn("Pattern Mapper", "the sketch of what was left out could not be written", ex);
                // Closes a sketch left open by the failure so the document is not stuck in sketch
                // editing; any error while closing is ignored.
                try { if (doc.SketchManager.ActiveSketch != null) doc.SketchManager.Insert3DSketch(true); } catch (Exception) { }
                return null;
            }
        }
    }
}
