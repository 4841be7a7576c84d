/* Stand-in for the host's interop declarations (PropertyManager pages and their controls),
   written from the add-in's callers: only the members the add-in calls. */
namespace SolidWorks.Interop.sldworks
{
    public interface IPropertyManagerPage2
    {
        object AddGroupBox(int Id, string Caption, int Options);
        int Show2(int Options);
        void Close(bool Okay);
        bool SetTitleBitmap2(string Bitmap);
        bool SetMessage3(string Message, int Visibility, int Expanded, string Caption);
    }
    public interface PropertyManagerPage2 : IPropertyManagerPage2 { }

    /// <summary>
    /// The host's interop pairs each of these control interfaces with an I-prefixed one, such as
    /// IPropertyManagerPageGroup; this stub declares only the plain names.
    /// </summary>
    public interface PropertyManagerPageGroup
    {
        bool Checked { get; set; }
        bool Expanded { get; set; }
        bool Visible { get; set; }
        object AddControl2(int Id, int ControlType, string Caption, int LeftAlign, int Options, string Tip);
    }

    public interface PropertyManagerPageControl
    {
        int Left { get; set; }
        int Top { get; set; }
        int Width { get; set; }
        bool Visible { get; set; }
        bool SetStandardPictureLabel(int Bitmap);
    }

    public interface PropertyManagerPageLabel
    {
        string Caption { get; set; }
        void set_CharacterColor(int StartChar, int EndChar, int Color);
    }

    public interface PropertyManagerPageTextbox
    {
        string Text { get; set; }
    }

    public interface PropertyManagerPageCheckbox
    {
        bool Checked { get; set; }
    }

    public interface PropertyManagerPageOption
    {
        bool Checked { get; set; }
    }

    public interface PropertyManagerPageBitmapButton
    {
        bool Checked { get; set; }
        bool SetStandardBitmaps(int Bitmap);
    }

    public interface PropertyManagerPageNumberbox
    {
        double Value { get; set; }
        bool SetRange2(int Units, double Minimum, double Maximum, bool Inclusive, double Increment,
            double FastIncrement, double SlowIncrement);
    }

    public interface PropertyManagerPageCombobox
    {
        int CurrentSelection { get; set; }
        void AddItems(object Texts);
    }

    public interface PropertyManagerPageSelectionbox
    {
        int Height { get; set; }
        int Mark { get; set; }
        int Style { get; set; }
        bool SingleEntityOnly { get; set; }
        bool AllowSelectInMultipleBoxes { get; set; }
        int CurrentSelection { get; }
        int ItemCount { get; }
        void SetSelectionFilters(object Filters);
        void SetSelectionFocus();
        int GetSelectedItemsCount();
        object GetSelectedItems();
        string get_ItemText(int Index);
        bool SetSelectedItem(int Item, bool Selected);
    }
}
