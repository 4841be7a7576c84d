/* Stand-in for the host's interop declarations (bodies, topology, surfaces, curves, the modeler,
   body checks and tessellation), written from the add-in's callers: only the members the add-in
   calls. Host objects are interfaces; results the add-in casts (arrays, entities) stay object. */
namespace SolidWorks.Interop.sldworks
{
    /// <summary>
    /// Unlike the host's interop assembly, whose interfaces carry COM import and GUID attributes so
    /// they can wrap live host objects, these are plain interfaces that only managed code can
    /// implement.
    /// </summary>
    public interface IBody2
    {
        string Name { get; }
        FaultEntity Check3 { get; }
        object MaterialPropertyValues2 { get; set; }
        int GetType();
        object Copy();
        object Copy2(bool CopyAttributes);
        object GetFaces();
        int GetFaceCount();
        object GetEdges();
        int GetEdgeCount();
        int GetVertexCount();
        object GetBodyBox();
        int Check2();
        object Operations2(int OperationType, Body2 ToolBody, out int ErrorCode);
        object MatchedBoolean4(int OperationType, object ToolBodies, int NumMaps, object FaceMapsOut,
            object FaceIdsOut, double Tolerance, ref int Error);
        object GetMassProperties(double Density);
        void ApplyTransform(MathTransform Xform);
        object ExtendSurface(object Edges, bool ExtendRadially, int Type, double Distance, object Faces, object Reserved);
        bool Display3(object Part, int Color, int Option);
        void Hide(object Part);
        void HideBody(bool HideBody);
        bool Select2(bool Append, SelectData Data);
        object GetTessellation(object FaceList);
        void Save(object Stream);
    }
    public interface Body2 : IBody2 { }

    public interface IFace2
    {
        object Normal { get; }
        Body2 GetBody();
        object GetSurface();
        object CreatePlanarOffsetSurface2(double Distance);
        object GetBox();
        double GetArea();
        object GetUVBounds();
        object GetEdges();
        int GetEdgeCount();
        object GetLoops();
        int GetLoopCount();
        bool FaceInSurfaceSense();
        object GetClosestPointOn(double X, double Y, double Z);
        MathPoint GetProjectedPointOn(MathPoint PointIn, MathVector DirectionIn);
        object GetTessTriangles(bool NoConversion);
        object GetTessNorms();
        int GetFaceId();
        void SetFaceId(int Id);
        bool IsSame(object FaceIn);
        bool IsEqual(object FaceIn);
        int Check2();
        bool Select4(bool Append, SelectData Data);
        object ImprintCurve(object Curve, ref object NewEdges, ref object NewFaces);
    }
    public interface Face2 : IFace2 { }

    public interface IEdge
    {
        Body2 GetBody();
        object GetCurve();
        CurveParamData GetCurveParams3();
        object GetStartVertex();
        object GetEndVertex();
        object GetTwoAdjacentFaces2();
        object GetCoEdges();
        object GetClosestPointOn(double X, double Y, double Z);
        object GetParameter(double X, double Y, double Z);
        object Evaluate2(double Parameter, int NumDerivs);
        bool IsTolerant(ref double Tolerance);
        int GetID();
    }
    public interface Edge : IEdge { }

    public interface IVertex
    {
        object GetPoint();
        object GetEdges();
    }
    public interface Vertex : IVertex { }

    public interface ILoop2
    {
        bool IsOuter();
        object GetFace();
        object GetCoEdges();
    }
    public interface Loop2 : ILoop2 { }

    public interface ICoEdge
    {
        object GetEdge();
        object GetLoop();
        bool GetSense();
    }
    public interface CoEdge : ICoEdge { }

    public interface ISurface
    {
        object TorusParams { get; }
        int Identity();
        bool IsPlane();
        object Copy();
        object Evaluate(double UParam, double VParam, int NumUDeriv, int NumVDeriv);
        object EvaluateAtPoint(double X, double Y, double Z);
        object ReverseEvaluate(double X, double Y, double Z);
        object GetClosestPointOn(double X, double Y, double Z);
        object GetBSurfParams2(bool WantCubicRational, bool WantNonRationalCubic, object Range, double Tolerance,
            out bool Sense);
        SurfaceParameterizationData Parameterization2();
        object CreateTrimmedSheet5(object Curves, bool PreserveAnalyticCurves, double CurveTolerance);
        bool IntersectSurface(object OtherSurface, ref object Curves, ref object Bounds);
    }
    public interface Surface : ISurface { }

    /// <summary>
    /// The host's interop also has an ISurfaceParameterizationData interface beneath this one; this
    /// stub declares only the plain name, so code written against the I-prefixed name does not
    /// compile here.
    /// </summary>
    public interface SurfaceParameterizationData
    {
        double UMin { get; }
        double UMax { get; }
        double VMin { get; }
        double VMax { get; }
    }

    public interface ICurve
    {
        object CircleParams { get; }
        int Identity();
        bool IsLine();
        bool IsCircle();
        bool GetEndParams(out double Start, out double End, out bool IsClosed, out bool IsPeriodic);
        object Evaluate2(double Parameter, int NumDerivs);
        double ReverseEvaluate(double X, double Y, double Z);
        object GetClosestPointOn(double X, double Y, double Z);
        double GetLength3(double StartParam, double EndParam);
        object GetTessPts(double ChordTolerance, double LengthTolerance, object StartPoint, object EndPoint);
        Curve CreateTrimmedCurve2(double X1, double Y1, double Z1, double X2, double Y2, double Z2);
        SplineParamData GetBCurveParams5(bool WantCubic, bool WantNRational, bool ForceNonPeriodic, bool IsClosed);
    }
    public interface Curve : ICurve { }

    /// <summary>
    /// As with the surface data above, the host's ICurveParamData has no counterpart in this stub;
    /// only CurveParamData resolves.
    /// </summary>
    public interface CurveParamData
    {
        double UMinValue { get; }
        double UMaxValue { get; }
        object StartPoint { get; }
        object EndPoint { get; }
        bool Sense { get; }
        int CurveType { get; }
    }

    public interface IModeler
    {
        object CreateBsplineCurve(object Props, object Knots, object CtrlPtCoords);
        object CreateLine(object RootPoint, object Direction);
        object CreateArc(object Center, object Axis, double Radius, object StartPoint, object EndPoint);
        object CreatePlanarSurface2(object RootPoint, object Normal, object RefDirection);
        object CreateSphericalSurface2(object Center, object Axis, object RefDirection, double Radius);
        object CreateBsplineSurface(object Props, object UKnots, object VKnots, object CtrlPtCoords);
        object CreateRevolutionSurface(object ProfileCurve, object AxisPoint, object AxisDirection, object ProfileEndPtParams);
        object CreateOffsetSurface(object Surface, double Distance);
        object CreateSheetFromSurface(object Surface, object UvRange);
        Body2 CreateSheetFromFaces(object Faces);
        Body2 CreateWireBody(object Curves, int Options);
        Body2 CreateBodyFromBox3(object BoxDimArray);
        object CreateBodyFromCyl(object CylDimArray);
        object CreateBodyFromCone(object ConeDimArray);
        Body2 CreateExtrudedBody(Body2 Profile, MathVector Direction, double Depth);
        object CreateBrepBody3(int Type, int NumTopology, object Topology, object EdgeTolerances,
            object VertexTolerances, object Points, object Curves, object PCurves, object PCurveSurfaces,
            object PCurveRanges, object Surfaces, int NumRelations, object Parents, object Children,
            object Senses, int Options);
        Body2 ThickenSheet(object Sheet, double Thickness, int Direction);
        object CreateBodiesFromSheets2(object SheetBodies, int Options, double Tolerance, ref int Error);
        bool ImprintingFaces(object TargetFaces, object ToolFaces, int Options, ref object TargetEdges,
            ref object ToolEdges, ref object TargetVertices, ref object ToolVertices);
        bool DeleteFacesFromSheetBody(object Faces);
        bool ReplaceSurfaces(int NumFaces, object Faces, object Surfaces, object Senses, double Tolerance);
        object Restore(object Stream);
    }
    public interface Modeler : IModeler { }

    public interface IFaultEntity
    {
        int Count { get; }
        object get_Entity(int Index);
        object get_Entity2(int Index);
        int get_ErrorCode(int Index);
    }
    public interface FaultEntity : IFaultEntity { }

    /// <summary>
    /// The host also declares ITessellation; this stub has only Tessellation, so only this name
    /// resolves.
    /// </summary>
    public interface Tessellation
    {
        bool NeedFaceFacetMap { get; set; }
        bool NeedVertexNormal { get; set; }
        bool ImprovedQuality { get; set; }
        double CurveChordTolerance { get; set; }
        double CurveChordAngleTolerance { get; set; }
        double SurfacePlaneTolerance { get; set; }
        double SurfacePlaneAngleTolerance { get; set; }
        int MatchType { get; set; }
        bool Tessellate();
        int GetVertexCount();
        object GetVertexPoint(int Index);
        object GetVertexNormal(int Index);
        object GetFaceFacets(object Face);
        object GetFacetFins(int Index);
        object GetFinVertices(int Index);
    }
}
