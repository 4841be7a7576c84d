/*
 * Collects what one render export produced (bodies, materials, counts and timings) and turns it
 * into the dialog's one-line report through Summary, which reads RenderExport.LastTessError only
 * when some body fell back to the display mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>The result of a render export: the bodies and materials written plus the numbers the dialog reports.</summary>
    public sealed class RenderData
    {
        public string Key;
        public int Added;
        public int Fallback;
        public bool Capped;
        public double MeshSeconds, UvSeconds, SmoothSeconds;
        public List<RenderBody> Bodies = new List<RenderBody>();
        public List<RenderMaterialDef> Materials = new List<RenderMaterialDef>();
        public string Uv = "no UVs";
        public List<string> Notes = new List<string>();

        public string Summary()
        {
            int tris = Bodies.Sum(b => b.TriangleCount);
            // Two bodies of 1200 and 800 triangles, with 150 added and no cap, one material Steel
            // and the default Uv give "2 bodies, 2,000 triangles (150 added on round shapes), 1
            // material(s): Steel; no UVs".
            return string.Format("{0} bod{1}, {2:N0} triangles", Bodies.Count, Bodies.Count == 1 ? "y" : "ies", tris)
                + (Added > 0 ? string.Format(" ({0:N0} added on round shapes{1})", Added, Capped ? ", stopped at the limit" : "") : "")
                + string.Format(", {0} material(s): ", Materials.Count) + string.Join(", ", Materials.Select(m => m.Name))
                + "; " + Uv
                + (Fallback > 0 ? string.Format("; {0} bod{1} with the display mesh (tessellation failed: {2})", Fallback, Fallback == 1 ? "y" : "ies", RenderExport.LastTessError) : "");
        }
    }
}
