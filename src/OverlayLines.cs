/*
 * Preview polylines drawn into the model's viewport: one set of lines in one colour, drawn by an
 * OverlayMesh, which refuses drawing for the session once OpenGL fails (Unusable).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    public sealed class OverlayLines : IDisposable
    {
        readonly OverlayMesh _overlay;

        public OverlayLines(ModelDoc2 doc) { _overlay = new OverlayMesh(doc); }

        public static bool Unusable => OverlayMesh.Unusable;

        /// <summary>The polylines showing.</summary>
        public int Count => _overlay.LineRuns;

        /// <summary>Frames drawn so far.</summary>
        public int Draws => _overlay.Draws;

        /// <summary>Replaces the lines shown with these open polylines, in a 0xBBGGRR colour.</summary>
        public void Show(IEnumerable<IList<Vec3>> lines, int colour)
        {
            _overlay.ShowLines(lines.Select(l => (l, false)), colour);
        }

        public void Clear() { _overlay.ClearLines(); }

        public void Dispose() { _overlay.Dispose(); }
    }
}
