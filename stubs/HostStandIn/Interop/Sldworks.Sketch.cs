/* Stand-in for the host's interop declarations (sketches, sketch entities and relations),
   written from the add-in's callers: only the members the add-in calls. Host objects are
   interfaces; results the add-in casts stay object. */
namespace SolidWorks.Interop.sldworks
{
    /// <summary>
    /// The host's interop has an ISketchManager interface, and this stub has none. The same holds
    /// for the other plain-named interfaces below that lack an I-prefixed base, such as SketchLine,
    /// SketchEllipse, SplineHandle and SplineParamData.
    /// </summary>
    public interface SketchManager
    {
        Sketch ActiveSketch { get; }
        bool AddToDB { get; set; }
        bool AutoSolve { get; set; }
        bool DisplayWhenAdded { get; set; }
        void InsertSketch(bool UpdateEditRebuild);
        void Insert3DSketch(bool UpdateEditRebuild);
        SketchSegment CreateLine(double X1, double Y1, double Z1, double X2, double Y2, double Z2);
        SketchSegment CreateArc(double XC, double YC, double ZC, double XP1, double YP1, double ZP1,
            double XP2, double YP2, double ZP2, short Direction);
        SketchSegment CreateCircleByRadius(double XC, double YC, double Zc, double Radius);
        SketchSegment CreateSpline2(object PointData, bool SimulateNaturalEnds);
        SketchPoint CreatePoint(double X, double Y, double Z);
        SplineParamData CreateSplineParamData();
        object CreateSplinesByEqnParams2(object ParamsData);
        bool SketchUseEdge3(bool Chain, bool InnerLoops);
        SketchBlockDefinition MakeSketchBlockFromSelected(object InsertionPoint);
    }

    public interface ISketch
    {
        MathTransform ModelToSketchTransform { get; }
        SketchRelationManager RelationManager { get; }
        bool Is3D();
        object GetSketchSegments();
        object GetSketchPoints2();
        object GetSketchTextSegments();
        int GetConstrainedStatus();
    }
    public interface Sketch : ISketch { }

    public interface ISketchSegment
    {
        bool ConstructionGeometry { get; set; }
        int GetType();
        object GetID();
        Sketch GetSketch();
        object GetCurve();
        double GetLength();
        bool Select4(bool Append, SelectData Data);
    }
    public interface SketchSegment : ISketchSegment { }

    public interface SketchLine
    {
        object GetStartPoint2();
        object GetEndPoint2();
    }

    public interface ISketchArc
    {
        object GetStartPoint2();
        object GetEndPoint2();
        object GetCenterPoint2();
        double GetRadius();
        int IsCircle();
        int GetRotationDir();
        object GetNormalVector();
    }
    public interface SketchArc : ISketchArc { }

    public interface SketchEllipse
    {
        object GetStartPoint2();
        object GetEndPoint2();
        object GetCenterPoint2();
        object GetMajorPoint2();
        object GetMinorPoint2();
        int GetRotationDir();
    }

    public interface ISketchSpline
    {
        object GetPoints2();
        object GetSplineHandles();
        bool RelaxSpline();
    }
    public interface SketchSpline : ISketchSpline { }

    public interface ISketchPoint
    {
        double X { get; }
        double Y { get; }
        double Z { get; }
        object GetID();
        Sketch GetSketch();
        bool SetCoords(double X, double Y, double Z);
        bool Select4(bool Append, SelectData Data);
    }
    public interface SketchPoint : ISketchPoint { }

    public interface SplineHandle
    {
        bool TangentDriving { get; set; }
        double TangentRadialDirection { get; set; }
        double TangentPolarDirection { get; set; }
        void set_TangentMagnitude(int Side, double Value);
    }

    public interface SketchText
    {
        object GetEdges();
    }

    public interface SplineParamData
    {
        int Dimension { get; set; }
        int Order { get; set; }
        int Periodic { get; set; }
        int ControlPointsCount { get; set; }
        bool GetControlPoints(out object ControlPoints);
        bool SetControlPoints(object ControlPoints);
        bool GetKnotPoints(out object KnotPoints);
        bool SetKnotPoints(object KnotPoints);
    }

    public interface SketchRelationManager
    {
        SketchRelation AddRelation(object Entities, int RelationType);
    }

    public interface SketchRelation { }

    public interface SketchBlockDefinition { }
}
