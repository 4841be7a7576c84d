/* Stand-in for the host application, written from the add-in's callers, not the host's code: it
   holds the open part documents, the user preferences, the messages shown to the user (a test or
   the start program answers them), progress bars, the command manager, the popup items, task pane
   views and PropertyManager pages. Geometry, documents and the modeler are the model half's. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SolidWorks.Interop.sldworks;

namespace HostStandIn
{
    public class App : SldWorks
    {
        public List<PartDocument> Documents { get; } = new List<PartDocument>();
        object _active;
        public object ActiveDoc => _active;
        public event DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler ActiveModelDocChangeNotify;

        /// <summary>Opens a stand-in part file and makes it the active document.</summary>
        public PartDocument Open(string partFile)
        {
            var doc = PartDocument.Load(this, partFile);
            Documents.Add(doc);
            Activate(doc);
            return doc;
        }

        void Activate(object doc)
        {
            if (ReferenceEquals(doc, _active)) return;
            _active = doc;
            ActiveModelDocChangeNotify?.Invoke();
        }

        int _made;
        public object NewDocument(string TemplateName, int PaperSize, double Width, double Height)
        {
            var doc = new PartDocument(this, "Part" + ++_made);
            Documents.Add(doc);
            Activate(doc);
            return doc;
        }

        PartDocument Named(string name) => Documents.FirstOrDefault(d => d.GetTitle() == name);

        public object ActivateDoc3(string Name, bool UseUserPreferences, int Option, ref int Errors)
        {
            var doc = Named(Name);
            Errors = doc == null ? 1 : 0;
            if (doc != null) Activate(doc);
            return doc;
        }

        public void CloseDoc(string Name)
        {
            var doc = Named(Name);
            if (doc == null) return;
            Documents.Remove(doc);
            if (ReferenceEquals(doc, _active)) Activate(Documents.LastOrDefault());
        }

        readonly Dictionary<int, bool> _visible = new Dictionary<int, bool>();
        public void DocumentVisible(bool Visible, int Type) => _visible[Type] = Visible;
        public bool GetDocumentVisible(int Type) => !_visible.TryGetValue(Type, out var v) || v;

        /// <summary>The user preferences; unset toggles read false and unset strings empty.</summary>
        public Dictionary<int, bool> Toggles { get; } = new Dictionary<int, bool>();
        public Dictionary<int, string> Strings { get; } = new Dictionary<int, string>();
        public void SetUserPreferenceToggle(int UserPreferenceValue, bool OnFlag) => Toggles[UserPreferenceValue] = OnFlag;
        public bool GetUserPreferenceToggle(int UserPreferenceValue) => Toggles.TryGetValue(UserPreferenceValue, out var v) && v;
        public string GetUserPreferenceStringValue(int UserPreferenceValue) =>
            Strings.TryGetValue(UserPreferenceValue, out var v) ? v : "";

        public bool CommandInProgress { get; set; }

        /// <summary>Every message shown to the user, in order.</summary>
        public List<string> Messages { get; } = new List<string>();
        /// <summary>Answers a message (text, icon, buttons); unset, OK and Yes are pressed.</summary>
        public Func<string, int, int, int> Answer;
        public int SendMsgToUser2(string Message, int Icon, int Buttons)
        {
            Messages.Add(Message);
            if (Answer != null) return Answer(Message, Icon, Buttons);
            // the host's answer codes: 4 OK, 6 Yes (swMbYesNo is 5)
            return Buttons == 5 ? 6 : 4;
        }

        Modeler _modeler;
        MathUtility _math;
        public object GetModeler() => _modeler ??= new Modeler();
        public object GetMathUtility() => _math ??= new MathUtility();
        public int IsSame(object Object1, object Object2) => Equals(Object1, Object2) ? 1 : 0;

        /// <summary>The revision the stand-in answers as (ReorderFeature2 is there from 33.2).</summary>
        public string Revision = "33.2.0";
        public string RevisionNumber() => Revision;
        public string GetExecutablePath() => Path.GetDirectoryName(typeof(App).Assembly.Location);

        public object DefineAttribute(string Name) => new AttributeDefinition(this, Name);

        public object GetImportFileData(string FileName)
        {
            var ext = Path.GetExtension(FileName ?? "").ToLowerInvariant();
            return File.Exists(FileName) && (ext == ".dxf" || ext == ".dwg") ? new DxfImportData(FileName) : null;
        }

        /// <summary>The progress bars handed out, the last one the newest.</summary>
        public List<UserProgress> ProgressBars { get; } = new List<UserProgress>();
        public bool GetUserProgressBar(out UserProgressBar ProgressBar)
        {
            var bar = new UserProgress();
            ProgressBars.Add(bar);
            ProgressBar = bar;
            return true;
        }

        // ----- the add-in's commands -----

        /// <summary>The object whose public methods the command and popup callbacks name.</summary>
        public object AddinCallbacks { get; private set; }
        public int Cookie { get; private set; }
        public bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie)
        {
            this.AddinCallbacks = AddinCallbacks;
            this.Cookie = Cookie;
            return true;
        }

        /// <summary>Calls a callback by name on the add-in, as the host does: the result, or null for a void one.</summary>
        public object Call(string callback)
        {
            var name = callback.Split('@')[0];
            var m = AddinCallbacks?.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null)
                ?? throw new MissingMethodException(AddinCallbacks?.GetType().Name, name);
            try { return m.Invoke(AddinCallbacks, null); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public Commands Commands { get; } = new Commands();
        public CommandManager GetCommandManager(int Cookie) => Commands;

        public List<PopupItem> PopupItems { get; } = new List<PopupItem>();
        int _popups;
        public int AddMenuPopupItem3(int DocType, int Cookie, int SelectType, string Item, string CallbackFcnAndModule,
            string UpdateCallbackFcnAndModule, string HintString, string BitmapFileName)
        {
            PopupItems.Add(new PopupItem(++_popups, DocType, SelectType, Item, CallbackFcnAndModule, UpdateCallbackFcnAndModule, HintString));
            return _popups;
        }

        public bool RemoveMenuPopupItem2(int DocType, int Cookie, int SelectType, string Item, string CallbackFcnAndModule,
            string UpdateCallbackFcnAndModule, string HintString, string BitmapFileName) =>
            PopupItems.RemoveAll(p => p.DocType == DocType && p.SelectType == SelectType && p.Item == Item
                && p.Callback == CallbackFcnAndModule) > 0;

        // ----- windows: task panes and PropertyManager pages -----

        /// <summary>Whether pages and task panes show their forms (the start program); tests leave it off.</summary>
        public bool ShowWindows;

        public List<TaskPane> TaskPanes { get; } = new List<TaskPane>();
        public TaskpaneView CreateTaskpaneView3(object Bitmaps, string ToolTip)
        {
            var pane = new TaskPane(this, ToolTip);
            TaskPanes.Add(pane);
            return pane;
        }

        /// <summary>The page shown now, or null.</summary>
        public PropertyManagerPage Page { get; internal set; }
        public PropertyManagerPage2 CreatePropertyManagerPage(string Title, int Options, object Handler, ref int Errors)
        {
            Errors = 0;
            return new PropertyManagerPage(this, Title, Options, (SolidWorks.Interop.swpublished.IPropertyManagerPage2Handler9)Handler);
        }

        /// <summary>
        /// For the part document's selection manager, before it adds a selection: the open page's
        /// selection box with that mark (or the box a user's pick goes into, whose mark is then
        /// given) hears of it through OnSubmitSelection and may refuse it.
        /// </summary>
        public bool Submit(object entity, int type, ref int mark) => Page == null || Page.Submit(entity, type, ref mark);

        /// <summary>For the part document's selection manager, after its selections changed.</summary>
        public void SelectionChanged() => Page?.SelectionChanged();
    }

    public class PopupItem
    {
        public readonly int Id, DocType, SelectType;
        public readonly string Item, Callback, Update, Hint;
        public PopupItem(int id, int docType, int selectType, string item, string callback, string update, string hint)
        {
            Id = id; DocType = docType; SelectType = selectType; Item = item; Callback = callback; Update = update; Hint = hint;
        }
    }

    /// <summary>A progress bar: what it shows, and a cancel a test or the user can press.</summary>
    public class UserProgress : UserProgressBar
    {
        public int Lower, Upper, Position;
        public string Title;
        public bool Running, Cancelled;
        public List<string> Titles { get; } = new List<string>();
        public bool Start(int Lower, int Upper, string Title)
        {
            this.Lower = Lower; this.Upper = Upper; Position = Lower; Running = true;
            return UpdateTitle(Title);
        }
        // the host's answers: 1 go on, 2 the user cancelled
        public int UpdateProgress(int Position) { this.Position = Position; return Cancelled ? 2 : 1; }
        public bool UpdateTitle(string Title) { this.Title = Title; Titles.Add(Title); return true; }
        public bool End() { Running = false; return true; }
    }

    /// <summary>The settings of a DXF / DWG import; the length unit a file names ($INSUNITS) until one is set.</summary>
    public class DxfImportData : ImportDxfDwgData
    {
        public readonly string File;
        public int LengthUnit, ImportMethod;
        public bool AddSketchConstraints = true, ImportDimensions = true, ImportHatch = true;

        public DxfImportData(string file)
        {
            File = file;
            LengthUnit = -1;
            if (!file.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase)) return;
            var lines = System.IO.File.ReadAllLines(file);
            int at = Array.FindIndex(lines, l => l.Trim() == "$INSUNITS");
            // $INSUNITS 1 inches, 4 mm, 5 cm, 6 m; swLengthUnit_e mm 0, cm 1, m 2, inches 3
            if (at >= 0 && at + 2 < lines.Length && int.TryParse(lines[at + 2].Trim(), out int u))
                LengthUnit = u == 1 ? 3 : u == 4 ? 0 : u == 5 ? 1 : u == 6 ? 2 : -1;
        }

        public int get_LengthUnit(string SheetName) => LengthUnit;
        public void set_LengthUnit(string SheetName, int Unit) => LengthUnit = Unit;
        public void set_ImportMethod(string SheetName, int Method) => ImportMethod = Method;
        public void set_AddSketchConstraints(string SheetName, bool Add) => AddSketchConstraints = Add;
        public void set_ImportDimensions(string SheetName, bool Import) => ImportDimensions = Import;
        public void set_ImportHatch(string SheetName, bool Import) => ImportHatch = Import;
    }
}
