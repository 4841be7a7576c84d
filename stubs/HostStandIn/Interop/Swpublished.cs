/* Stand-in for the host's interop declarations (the interfaces an add-in implements and the host
   calls), written from the add-in's classes that implement them: AddIn, the PropertyManager pages,
   the macro features and the undo handler. */
namespace SolidWorks.Interop.swpublished
{
    /// <summary>
    /// The host's published interfaces carry COM import and GUID attributes, through which the host
    /// finds and calls an add-in's implementations; these plain interfaces have none.
    /// </summary>
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }

    public interface ISwComFeature
    {
        object Edit(object app, object modelDoc, object feature);
        object Regenerate(object app, object modelDoc, object feature);
        object Security(object app, object modelDoc, object feature);
    }

    public interface ISwUndoAPIHandler
    {
        void DoUndo();
        void UndoReSet();
    }

    public interface IPropertyManagerPage2Handler9
    {
        void AfterActivation();
        void OnClose(int Reason);
        void AfterClose();
        bool OnHelp();
        bool OnPreviousPage();
        bool OnNextPage();
        bool OnPreview();
        void OnWhatsNew();
        void OnUndo();
        void OnRedo();
        bool OnTabClicked(int Id);
        void OnGroupExpand(int Id, bool Expanded);
        void OnGroupCheck(int Id, bool Checked);
        void OnCheckboxCheck(int Id, bool Checked);
        void OnOptionCheck(int Id);
        void OnButtonPress(int Id);
        void OnTextboxChanged(int Id, string Text);
        void OnNumberboxChanged(int Id, double Value);
        void OnComboboxEditChanged(int Id, string Text);
        void OnComboboxSelectionChanged(int Id, int Item);
        void OnListboxSelectionChanged(int Id, int Item);
        void OnSelectionboxFocusChanged(int Id);
        void OnSelectionboxListChanged(int Id, int Count);
        void OnSelectionboxCalloutCreated(int Id);
        void OnSelectionboxCalloutDestroyed(int Id);
        bool OnSubmitSelection(int Id, object Selection, int SelType, ref string ItemText);
        int OnActiveXControlCreated(int Id, bool Status);
        void OnSliderPositionChanged(int Id, double Value);
        void OnSliderTrackingCompleted(int Id, double Value);
        bool OnKeystroke(int Wparam, int Message, int Lparam, int Id);
        void OnPopupMenuItem(int Id);
        void OnPopupMenuItemUpdate(int Id, ref int retval);
        void OnGainedFocus(int Id);
        void OnLostFocus(int Id);
        int OnWindowFromHandleControlCreated(int Id, bool Status);
        void OnListboxRMBUp(int Id, int PosX, int PosY);
        void OnNumberBoxTrackingCompleted(int Id, double Value);
    }
}
