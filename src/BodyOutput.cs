/*
 * Pairs a document title with a feature name in one plain record without behavior.
 */
using Clipper2Lib;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Dynamic;
using System.Security.Principal;
using System.Windows.Forms;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;

namespace AdvancedSurfaceTools
{
    public class BodyOutput
    {
        /// <summary>
        /// Both fields start as null until a caller sets them.
        /// </summary>
        public string DocTitle;
        public string FeatureName;
    }
}
