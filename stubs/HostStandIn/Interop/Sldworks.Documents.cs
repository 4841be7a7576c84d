/* Stand-in for the host's interop declarations (documents, features, macro feature data,
   selection, views), written from the add-in's callers: only the members the add-in calls. Host
   objects are interfaces; results the add-in casts stay object. */
namespace SolidWorks.Interop.sldworks
{
    public interface IModelDoc2
    {
        ModelDocExtension Extension { get; }
        object SelectionManager { get; }
        SketchManager SketchManager { get; }
        FeatureManager FeatureManager { get; }
        object ActiveView { get; }
        object MaterialPropertyValues { get; }
        string GetTitle();
        string GetPathName();
        void ClearSelection2(bool All);
        void GraphicsRedraw2();
        object FirstFeature();
        object FeatureByName(string Name);
        void EditSketch();
        void EditDelete();
        bool EditSuppress2();
        bool EditUnsuppress2();
        void SketchAddConstraints(string IdStr);
        bool SketchConvertIsoCurves(double Percentage, bool VORUParam, bool DoConstrain, bool SkipHoles);
        object AddDimension2(double X, double Y, double Z);
        void SetPickMode();
        int GetTessellationQuality();
        void SetTessellationQuality(int Quality);
        void ViewZoomTo2(double X1, double Y1, double Z1, double X2, double Y2, double Z2);
        void ViewZoomtofit2();
    }
    public interface ModelDoc2 : IModelDoc2 { }

    public interface IPartDoc
    {
        object FeatureByName(string Name);
        object GetBodies2(int BodyType, bool BVisibleOnly);
        object GetPartBox(bool NoUnitConversion);
        object GetTessTriangles(bool NoConversion);
        object GetTessNorms();
        object CreateFeatureFromBody3(object Body, bool MakeRefSurface, int Options);
    }
    public delegate int DPartDocEvents_SketchSolveNotifyEventHandler(string featName);

    public interface PartDoc : IPartDoc
    {
        event DPartDocEvents_SketchSolveNotifyEventHandler SketchSolveNotify;
    }

    public interface IModelDocExtension
    {
        object GetPersistReference3(object Dispatch);
        object GetObjectByPersistReference3(object PersistId, out int ErrorCode);
        int MultiSelect2(object Objects, bool AppendFlag, SelectData Data);
        bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark,
            object Callout, int SelectOption);
        bool DeleteSelection2(int Options);
        void StartRecordingUndoObject();
        bool FinishRecordingUndoObject2(string Name, bool Hidden);
        bool SetApiUndoObject(object Handler, string Name);
        object GetRenderMaterials2(int DisplayStateOption, object DisplayStateNames);
        bool ReorderFeature(string FeatureToMove, string MoveLocationFeature, int MoveLocation);
        bool ReorderFeature2(string FeatureToMove, string MoveLocationFeature, int MoveLocation);
    }
    public interface ModelDocExtension : IModelDocExtension { }

    public interface IFeatureManager
    {
        bool EnableFeatureTree { get; set; }
        bool EnableFeatureTreeWindow { get; set; }
        Feature InsertMacroFeature3(string BaseName, string ProgId, object MacroMethods, object ParamNames,
            object ParamTypes, object ParamValues, object DimTypes, object DimValues, object EditBodies,
            object IconFiles, int Options);
        bool EditRollback(int Position, string FeatureName);
        object InsertDwgOrDxfFile2(string FileName, object ImportData);
    }
    public interface FeatureManager : IFeatureManager { }

    public interface IFeature
    {
        string Name { get; set; }
        object GetDefinition();
        bool ModifyDefinition(object Definition, object TopDoc, object Component);
        object GetSpecificFeature2();
        string GetTypeName2();
        bool Select2(bool Append, int Mark);
        object GetNextFeature();
        object GetFirstSubFeature();
        object GetNextSubFeature();
        object GetOwnerFeature();
        object GetParents();
        object GetChildren();
        object GetFaces();
        int GetFaceCount();
        bool IsRolledBack();
        bool IsSuppressed();
        bool MakeSubFeature(object Feature);
    }
    public interface Feature : IFeature { }

    public interface IMacroFeatureData
    {
        Body2 EditBody { get; }
        object EditBodies { get; }
        bool EnableMultiBodyConsume { get; set; }
        object Provider { get; set; }
        string GetProgId();
        void GetParameters(out object ParamNames, out object ParamTypes, out object ParamValues);
        void GetStringByName(string Name, out string Value);
        void SetStringByName(string Name, string Value);
        bool AccessSelections(object TopDoc, object Component);
        void ReleaseSelectionAccess();
        void GetSelections3(out object Objects, out object ObjectTypes, out object SelectionMarks,
            out object DrViews, out object ComponentXForms);
        void SetSelections2(object Objects, object SelectionMarks, object DrViews);
        bool SetFaceUserId(object Face, int UserId1, int UserId2);
        void GetFaceUserId(object Face, ref int UserId1, ref int UserId2);
        bool SetEdgeUserId(object Edge, int UserId1, int UserId2);
        int GetFaceIdType(object Face);
        int GetEdgeIdType(object Edge);
    }
    public interface MacroFeatureData : IMacroFeatureData { }

    public interface ISelectionMgr
    {
        int GetSelectedObjectCount2(int Mark);
        object GetSelectedObject6(int Index, int Mark);
        int GetSelectedObjectType3(int Index, int Mark);
        object GetSelectionPoint2(int Index, int Mark);
        int DeSelect2(object IndexArray, int Mark);
        SelectData CreateSelectData();
    }
    public interface SelectionMgr : ISelectionMgr { }

    public interface SelectData
    {
        int Mark { get; set; }
    }

    public interface IEntity
    {
        bool Select4(bool Append, SelectData Data);
    }
    public interface Entity : IEntity { }

    public delegate int DModelViewEvents_BufferSwapNotifyEventHandler();

    public interface IModelView
    {
        bool EnableGraphicsUpdate { get; set; }
        bool DisplayZebraStripes { get; set; }
    }
    public interface ModelView : IModelView
    {
        event DModelViewEvents_BufferSwapNotifyEventHandler BufferSwapNotify;
    }

    public interface RefPlane
    {
        MathTransform Transform { get; }
    }

    public interface ReferenceCurve
    {
        object GetSegments();
    }

    /// <summary>
    /// Empty in this stub, unlike the host's real DisplayDimension interface, which has members
    /// such as GetDimension2; here a DisplayDimension can only be held and passed on, not queried.
    /// </summary>
    public interface DisplayDimension { }

    public interface RenderMaterial
    {
        string FileName { get; }
        string TextureFilename { get; }
        string BumpTextureFilename { get; }
        int PrimaryColor { get; }
        double Roughness { get; }
        double Specular { get; }
        double Reflectivity { get; }
        double Transparency { get; }
        double IndexOfRefraction { get; }
        double Emission { get; }
        double Width { get; }
        double Height { get; }
        double RotationAngle { get; }
        int MappingType { get; }
        object GetEntities();
    }
}
