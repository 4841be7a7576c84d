#define USE_SOLIDWORKS_INTEROP

using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;
using Clipper2Lib;

#if USE_SOLIDWORKS_INTEROP
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
#endif

namespace AdvancedSurfaceTools
{
    public sealed class GeoCell
    {
        public int[] Corners;
        public Vec2 Center;
        public double Rank;
        public bool Flipped;
        public bool Flat;
    }
}
