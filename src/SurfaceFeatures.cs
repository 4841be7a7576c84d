/*
 * Exposes five COM-visible classes that add no members to the feature classes they derive from,
 * each registered under a fixed GUID and ProgId so those identifiers resolve to the current
 * feature code.
 */
using System;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// COM looks classes up by these exact strings, so changing either one breaks that lookup.
    /// </summary>
    [ComVisible(true)]
    [Guid("74A3C685-EE26-4A17-B816-324D3D79A41F")]
    [ProgId("SwPatternMapper.PatternBodies")]
    public class LegacyPatternBodiesFeature : PatternBodiesFeature { }

    [ComVisible(true)]
    [Guid("961D42AB-EA10-417D-B0FD-A72ABCEB2A7B")]
    [ProgId("SwPatternMapper.SurfaceDisplace")]
    public class LegacyDisplaceFeature : DisplaceFeature { }

    [ComVisible(true)]
    [Guid("AAC4E86E-3EFA-4DEB-9BD9-95C8BAE40165")]
    [ProgId("SwPatternMapper.GeometricSurface")]
    public class LegacyGeoFeature : GeoFeature { }

    [ComVisible(true)]
    [Guid("A0009886-8AA8-4AC1-8DE9-7112EAF90662")]
    [ProgId("SwPatternMapper.Unwrap")]
    public class LegacyUnwrapFeature : UnwrapFeature { }

    [ComVisible(true)]
    [Guid("F88B5204-55F9-4535-B321-C5A6900A9C8D")]
    [ProgId("SwPatternMapper.SurfaceWrap")]
    public class LegacyWrapFeature : WrapFeature { }
}
