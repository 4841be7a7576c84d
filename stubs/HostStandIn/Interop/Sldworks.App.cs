/* Stand-in for the host's interop declarations (the application, its commands, task panes,
   progress bar, attributes and math utility), written from the add-in's callers: only the members
   the add-in calls. Host objects are interfaces; results the add-in casts stay object. */
namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        object ActiveDoc { get; }
        bool CommandInProgress { get; set; }
        int SendMsgToUser2(string Message, int Icon, int Buttons);
        object GetModeler();
        object GetMathUtility();
        int IsSame(object Object1, object Object2);
        /// <summary>
        /// Unlike the real interop, where this method returns object and callers cast it to
        /// PropertyManagerPage2, this stub gives the typed result, so code built against it
        /// compiles without that cast.
        /// </summary>
        PropertyManagerPage2 CreatePropertyManagerPage(string Title, int Options, object Handler, ref int Errors);
        void SetUserPreferenceToggle(int UserPreferenceValue, bool OnFlag);
        bool GetUserPreferenceToggle(int UserPreferenceValue);
        string GetUserPreferenceStringValue(int UserPreferenceValue);
        string RevisionNumber();
        string GetExecutablePath();
        void DocumentVisible(bool Visible, int Type);
        bool GetDocumentVisible(int Type);
        object NewDocument(string TemplateName, int PaperSize, double Width, double Height);
        object ActivateDoc3(string Name, bool UseUserPreferences, int Option, ref int Errors);
        void CloseDoc(string Name);
        object GetImportFileData(string FileName);
        object DefineAttribute(string Name);
        int AddMenuPopupItem3(int DocType, int Cookie, int SelectType, string Item, string CallbackFcnAndModule,
            string UpdateCallbackFcnAndModule, string HintString, string BitmapFileName);
        bool RemoveMenuPopupItem2(int DocType, int Cookie, int SelectType, string Item, string CallbackFcnAndModule,
            string UpdateCallbackFcnAndModule, string HintString, string BitmapFileName);
        TaskpaneView CreateTaskpaneView3(object Bitmaps, string ToolTip);
        bool GetUserProgressBar(out UserProgressBar ProgressBar);
        CommandManager GetCommandManager(int Cookie);
        bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie);
    }
    public delegate int DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler();

    public interface SldWorks : ISldWorks
    {
        event DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler ActiveModelDocChangeNotify;
    }

    public interface CommandManager
    {
        CommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position,
            bool IgnorePreviousVersion, ref int Errors);
        int RemoveCommandGroup2(int UserID, bool RuntimeOnly);
        CommandTab GetCommandTab(int DocumentType, string Name);
        CommandTab AddCommandTab(int DocumentType, string Name);
        bool RemoveCommandTab(CommandTab Tab);
    }

    public interface CommandGroup
    {
        object IconList { get; set; }
        object MainIconList { get; set; }
        bool HasMenu { get; set; }
        bool HasToolbar { get; set; }
        int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex,
            string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption);
        bool AddSpacer2(int Position, int ItemType);
        int get_CommandID(int Index);
        bool Activate();
    }

    public interface ICommandTab
    {
        CommandTabBox AddCommandTabBox();
        object CommandTabBoxes();
    }
    public interface CommandTab : ICommandTab { }

    public interface CommandTabBox
    {
        bool AddCommands(object CommandIDs, object TextDisplayStyles);
        int GetCommands(out object CommandIDs, out object TextDisplayStyles);
    }

    public interface TaskpaneView
    {
        bool DisplayWindowFromHandlex64(long Handle);
        bool ShowView();
        bool DeleteView();
    }

    public interface UserProgressBar
    {
        bool Start(int Lower, int Upper, string Title);
        int UpdateProgress(int Position);
        bool UpdateTitle(string Title);
        bool End();
    }

    public interface ImportDxfDwgData
    {
        int get_LengthUnit(string SheetName);
        void set_LengthUnit(string SheetName, int Unit);
        void set_ImportMethod(string SheetName, int Method);
        void set_AddSketchConstraints(string SheetName, bool Add);
        void set_ImportDimensions(string SheetName, bool Import);
        void set_ImportHatch(string SheetName, bool Import);
    }

    public interface AttributeDef
    {
        bool AddParameter(string NameIn, int Type, double DefaultValue, int Options);
        bool Register();
        Attribute CreateInstance5(object OwnerDoc, object OwnerObj, string NameIn, int Options, int ConfigurationOption);
    }

    public interface Attribute
    {
        string GetName();
        object GetEntity();
        object GetParameter(string NameIn);
    }

    public interface Parameter
    {
        string GetStringValue();
        bool SetStringValue2(string StringValue, int ConfigurationOption, string ConfigurationName);
    }

    public interface MathUtility
    {
        object CreatePoint(object ArrayDataIn);
        object CreateVector(object ArrayDataIn);
        object CreateTransform(object ArrayDataIn);
        MathTransform ComposeTransform(MathVector XVector, MathVector YVector, MathVector ZVector,
            MathVector TransVector, double Scale);
    }

    public interface IMathTransform
    {
        object ArrayData { get; }
        object Inverse();
    }
    public interface MathTransform : IMathTransform { }

    public interface MathPoint
    {
        object ArrayData { get; }
        object MultiplyTransform(object Transform);
    }

    public interface MathVector { }
}
