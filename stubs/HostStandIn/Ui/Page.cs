/* Stand-in for the host's PropertyManager page, written from the add-in's callers, not the host's
   code: a form with the page's groups and controls that calls the handler's callbacks. What the
   user does on the page, a test or the start program does through Press, Check, SetNumber,
   SetText, Choose, FocusBox, Pick (again: takes the pick out), Ok and Cancel. A selection box lists
   the part's selections that carry its mark. */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;

namespace HostStandIn
{
    /// <summary>
    /// Imitates a PropertyManager page as a Windows form. The add-in builds groups and controls
    /// through AddGroupBox and AddControl2. Each control keeps its own state, which Sync pushes to
    /// its form control while the page's Quiet flag is set, so the form events this causes are not
    /// taken as the user's. User actions, whether clicked on the form or called directly, set the
    /// state first and then call the matching handler callback. Show2 makes this the app's one open
    /// page and cancels any other first. Finish runs OnClose, clears the document's selection, and
    /// then calls AfterClose.
    /// </summary>
    public class PropertyManagerPage : Form, PropertyManagerPage2
    {
        readonly App _app;
        internal readonly ModelDoc2 Doc;
        public readonly IPropertyManagerPage2Handler9 Handler;
        public readonly int Options;
        public List<PageGroup> Groups { get; } = new List<PageGroup>();
        public IEnumerable<PageControl> Items => Groups.SelectMany(g => g.Items);
        public IEnumerable<PageSelection> Boxes => Items.OfType<PageSelection>();
        public string Title => Text;
        public string Message { get; private set; }
        public string TitleBitmap { get; private set; }
        public bool IsOpen { get; private set; }
        /// <summary>The reason the page closed with: 1 OK, 2 Cancel; 0 while it has not closed.</summary>
        public int ClosedWith { get; private set; }
        public PageSelection FocusedBox { get; internal set; }
        internal bool Quiet;   // state pushed to the form: its events are not the user's
        PageSelection _picking;
        bool _closing;
        readonly FlowLayoutPanel _body;
        readonly Label _message;

        internal PropertyManagerPage(App app, string title, int options, IPropertyManagerPage2Handler9 handler)
        {
            _app = app;
            Doc = app.ActiveDoc as ModelDoc2;
            Handler = handler;
            Options = options;
            Text = title;
            Size = new Size(340, 720);
            _body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            var bar = new FlowLayoutPanel { AutoSize = true };
            void Add(int bit, string text, Action click)
            {
                if ((options & bit) == 0) return;
                var b = new System.Windows.Forms.Button { Text = text, AutoSize = true };
                b.Click += (s, e) => click();
                bar.Controls.Add(b);
            }
            Add(1, "OK", Ok);
            Add(2, "Cancel", Cancel);
            Add(256, "Preview", () => Handler.OnPreview());
            Add(2048, "Undo", Handler.OnUndo);
            Add(4096, "Redo", Handler.OnRedo);
            _message = new Label { AutoSize = true, MaximumSize = new Size(300, 0) };
            _body.Controls.Add(bar);
            _body.Controls.Add(_message);
            Controls.Add(_body);
            FormClosing += (s, e) =>
            {
                if (!IsOpen || e.CloseReason != System.Windows.Forms.CloseReason.UserClosing) return;
                e.Cancel = true;
                Cancel();
            };
        }

        // ----- what the add-in calls -----

        public object AddGroupBox(int Id, string Caption, int Options)
        {
            var group = new PageGroup(this, Id, Caption, Options);
            Groups.Add(group);
            _body.Controls.Add(group.View);
            return group;
        }

        public int Show2(int Options)
        {
            if (IsOpen) return 0;
            if (_app.Page != null) _app.Page.Cancel();
            IsOpen = true;
            _app.Page = this;
            foreach (var box in Boxes) box.Sync();
            FocusedBox = FocusedBox ?? Boxes.FirstOrDefault(b => b.Visible);   // the host's picks go to the first box
            if (_app.ShowWindows) Show();
            Handler.AfterActivation();
            return 0;
        }

        public void Close(bool Okay) => Finish(Okay ? 1 : 2);

        public bool SetTitleBitmap2(string Bitmap) { TitleBitmap = Bitmap; return true; }

        /// <summary>
        /// Visibility and Expanded are ignored, so the message always shows in the form's label. In
        /// SOLIDWORKS these arguments decide whether the message box appears and whether it is
        /// expanded.
        /// </summary>
        public bool SetMessage3(string Message, int Visibility, int Expanded, string Caption)
        {
            this.Message = Message;
            _message.Text = string.IsNullOrEmpty(Caption) ? Message : Caption + "\n" + Message;
            return true;
        }

        /// <summary>OnClose while the page's picks are still selected, then the picks go, then AfterClose.</summary>
        void Finish(int reason)
        {
            if (!IsOpen || _closing) return;
            _closing = true;
            try { Handler.OnClose(reason); }
            finally { _closing = false; }
            IsOpen = false;
            ClosedWith = reason;
            if (_app.Page == this) _app.Page = null;
            Doc?.ClearSelection2(true);
            if (Visible) Hide();
            Handler.AfterClose();
        }

        // ----- selections, from the part's selection manager through App -----

        internal bool Submit(object entity, int type, ref int mark)
        {
            int m = mark;
            var box = _picking ?? Boxes.FirstOrDefault(b => b.Mark == m);
            if (box == null) return true;
            if (box == _picking)
            {
                if (box.Filters.Length > 0 && !box.Filters.Contains(type)) return false;
                mark = box.Mark;
            }
            if (box.SingleEntityOnly && box.ItemCount > 0) box.Clear();
            string text = box.DefaultText(entity);
            if (!Handler.OnSubmitSelection(box.Id, entity, type, ref text)) return false;
            box.Texts[entity] = text;
            return true;
        }

        internal void SelectionChanged()
        {
            if (!IsOpen) return;
            foreach (var box in Boxes.ToList())
            {
                int n = box.ItemCount;
                if (n == box.Shown) continue;
                box.Sync();
                Handler.OnSelectionboxListChanged(box.Id, n);
            }
        }

        // ----- what the user does -----

        /// <summary>The control (or a checkable group's tick) with this id.</summary>
        public PageControl Item(int id) => Items.FirstOrDefault(c => c.Id == id)
            ?? throw new ArgumentException("the page has no control " + id);

        /// <summary>The control with this caption, before a label of the same caption.</summary>
        public PageControl Find(string caption) => Items.Where(c => c.Caption == caption)
            .OrderBy(c => c is PageLabel ? 1 : 0).FirstOrDefault()
            ?? throw new ArgumentException("the page has no control '" + caption + "'");

        /// <summary>A button, or a checkable bitmap button (which changes its state first).</summary>
        public void Press(int id)
        {
            if (Item(id) is PageCheck toggle && toggle.Type == 12) toggle.Checked = !toggle.Checked;
            Handler.OnButtonPress(id);
        }

        /// <summary>A check box, an option (only on) or a checkable group's tick.</summary>
        public void Check(int id, bool on)
        {
            var group = Groups.FirstOrDefault(g => g.Id == id);
            if (group != null)
            {
                group.Checked = on;
                Handler.OnGroupCheck(id, on);
                return;
            }
            var box = (PageCheck)Item(id);
            if (box.Type == 4)
            {
                foreach (var other in box.Group.Items.OfType<PageCheck>().Where(o => o.Type == 4)) other.Checked = other == box;
                Handler.OnOptionCheck(id);
                return;
            }
            box.Checked = on;
            Handler.OnCheckboxCheck(id, on);
        }

        /// <summary>A number typed into a number box (in the host's units: metres, radians), then the box left.</summary>
        public void SetNumber(int id, double value)
        {
            var box = (PageNumber)Item(id);
            box.Value = Math.Max(box.Min, Math.Min(box.Max, value));
            Handler.OnNumberboxChanged(id, box.Value);
            Handler.OnLostFocus(id);
        }

        public void SetText(int id, string text)
        {
            ((PageText)Item(id)).Text = text;
            Handler.OnTextboxChanged(id, text);
        }

        public void Choose(int id, int item)
        {
            ((PageCombo)Item(id)).CurrentSelection = item;
            Handler.OnComboboxSelectionChanged(id, item);
        }

        public void FocusBox(int id)
        {
            FocusedBox = (PageSelection)Item(id);
            Handler.OnSelectionboxFocusChanged(id);
        }

        /// <summary>An entity picked in the model while this selection box has the focus; picked again, it goes out of the box.</summary>
        public bool Pick(int id, object entity)
        {
            if (FocusedBox?.Id != id) FocusBox(id);
            int at = FocusedBox.Entities.IndexOf(entity);
            if (at >= 0) return ((SelectionMgr)Doc.SelectionManager).DeSelect2(new[] { at + 1 }, FocusedBox.Mark) > 0;
            var data = ((SelectionMgr)Doc.SelectionManager).CreateSelectData();
            data.Mark = FocusedBox.Mark;
            _picking = FocusedBox;
            try { return Doc.Extension.MultiSelect2(new[] { entity }, true, data) > 0; }
            finally { _picking = null; }
        }

        public void Ok() => Finish(1);
        public void Cancel() => Finish(2);
    }

    public class PageGroup : PropertyManagerPageGroup
    {
        public readonly PropertyManagerPage Page;
        public readonly int Id, Options;
        public readonly string Caption;
        public List<PageControl> Items { get; } = new List<PageControl>();
        internal readonly GroupBox View;
        readonly FlowLayoutPanel _panel;
        readonly CheckBox _tick;

        internal PageGroup(PropertyManagerPage page, int id, string caption, int options)
        {
            Page = page; Id = id; Caption = caption; Options = options;
            // options: 1 with a tick, 2 ticked, 4 visible, 8 expanded
            View = new GroupBox { Text = caption, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(300, 0) };
            Visible = (options & 4) != 0;
            _panel = new FlowLayoutPanel { Location = new Point(6, 18), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
            View.Controls.Add(_panel);
            Expanded = (options & 8) != 0;
            if ((options & 1) == 0) return;
            _tick = new CheckBox { Text = caption, AutoSize = true };
            _tick.CheckedChanged += (s, e) => { if (!Page.Quiet) Page.Check(Id, _tick.Checked); };
            _panel.Controls.Add(_tick);
            Checked = (options & 2) != 0;
        }

        bool _checked;
        public bool Checked
        {
            get => _checked;
            set { _checked = value; if (_tick != null) Quiet(() => _tick.Checked = value); }
        }
        public bool Expanded { get; set; }
        bool _visible;
        public bool Visible { get => _visible; set => View.Visible = _visible = value; }

        void Quiet(Action a) { Page.Quiet = true; try { a(); } finally { Page.Quiet = false; } }

        /// <summary>
        /// LeftAlign is ignored, and control types other than those listed throw. SOLIDWORKS offers
        /// further types, such as list boxes and sliders.
        /// </summary>
        public object AddControl2(int Id, int ControlType, string Caption, int LeftAlign, int Options, string Tip)
        {
            PageControl c;
            switch (ControlType)
            {
                case 1: c = new PageLabel(); break;
                case 2: case 4: case 12: c = new PageCheck(); break;
                case 3: c = new PageButton(); break;
                case 5: c = new PageText(); break;
                case 7: c = new PageCombo(); break;
                case 8: c = new PageNumber(); break;
                case 9: c = new PageSelection(); break;
                default: throw new NotSupportedException("control type " + ControlType);
            }
            c.Init(this, Id, ControlType, Caption, Options, Tip);
            Items.Add(c);
            _panel.Controls.Add(c.View);
            return c;
        }
    }

    /// <summary>A control of a page; the form's control (View) shows its state, and its events are the user's.</summary>
    public abstract class PageControl : PropertyManagerPageControl
    {
        public PageGroup Group { get; private set; }
        public PropertyManagerPage Page => Group.Page;
        public int Id { get; private set; }
        public int Type { get; private set; }
        public string Tip { get; private set; }
        public bool Enabled { get; private set; }
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Picture { get; private set; }
        internal Control View;
        string _caption;
        bool _visible;

        public string Caption { get => _caption; set { _caption = value; if (View != null) Sync(); } }
        public bool Visible { get => _visible; set { _visible = value; View.Visible = value; } }
        public bool SetStandardPictureLabel(int Bitmap) { Picture = Bitmap; return true; }

        internal void Init(PageGroup group, int id, int type, string caption, int options, string tip)
        {
            Group = group; Id = id; Type = type; _caption = caption; Tip = tip;
            // options: 1 visible, 2 enabled
            Enabled = (options & 2) != 0;
            View = Make();
            View.Enabled = Enabled;
            Visible = (options & 1) != 0;
            Sync();
        }

        protected abstract Control Make();
        internal virtual void Sync() { }
        protected void Quiet(Action a) { Page.Quiet = true; try { a(); } finally { Page.Quiet = false; } }
        protected void User(Action a) { if (!Page.Quiet) a(); }
    }

    public class PageLabel : PageControl, PropertyManagerPageLabel
    {
        public int Color { get; private set; }
        protected override Control Make() => new Label { AutoSize = true, MaximumSize = new Size(280, 0) };
        internal override void Sync() => View.Text = Caption;
        /// <summary>
        /// StartChar and EndChar are ignored: only the last colour is kept, and the form label is
        /// not recoloured. SOLIDWORKS colours just the given range of characters.
        /// </summary>
        public void set_CharacterColor(int StartChar, int EndChar, int Color) => this.Color = Color;
    }

    /// <summary>A check box (type 2), an option (4) or a checkable bitmap button (12).</summary>
    public class PageCheck : PageControl, PropertyManagerPageCheckbox, PropertyManagerPageOption, PropertyManagerPageBitmapButton
    {
        bool _checked;
        public int Bitmap { get; private set; }
        public bool Checked { get => _checked; set { _checked = value; Sync(); } }
        public bool SetStandardBitmaps(int Bitmap) { this.Bitmap = Bitmap; return true; }

        protected override Control Make()
        {
            ButtonBase view = Type == 4 ? new RadioButton { AutoCheck = false }
                : (ButtonBase)new CheckBox { AutoCheck = false, Appearance = Type == 12 ? Appearance.Button : Appearance.Normal };
            view.AutoSize = true;
            view.Click += (s, e) => User(() =>
            {
                if (Type == 12) Page.Press(Id);
                else Page.Check(Id, Type == 4 || !Checked);
            });
            return view;
        }

        internal override void Sync() => Quiet(() =>
        {
            View.Text = Caption;
            if (View is RadioButton r) r.Checked = _checked;
            else ((CheckBox)View).Checked = _checked;
        });
    }

    public class PageButton : PageControl
    {
        protected override Control Make()
        {
            var view = new Button { AutoSize = true };
            view.Click += (s, e) => User(() => Page.Press(Id));
            return view;
        }
        internal override void Sync() => View.Text = Caption;
    }

    public class PageText : PageControl, PropertyManagerPageTextbox
    {
        string _text = "";
        public string Text { get => _text; set { _text = value ?? ""; Sync(); } }
        protected override Control Make()
        {
            var view = new TextBox { Width = 260 };
            view.TextChanged += (s, e) => User(() => Page.SetText(Id, view.Text));
            return view;
        }
        internal override void Sync() => Quiet(() => { if (View.Text != _text) View.Text = _text; });
    }

    /// <summary>A number box; the form shows lengths in millimetres and angles in degrees, as the host's user sees them.</summary>
    public class PageNumber : PageControl, PropertyManagerPageNumberbox
    {
        double _value;
        public double Value { get => _value; set { _value = value; Sync(); } }
        public int Units { get; private set; } = -1;
        public double Min { get; private set; } = double.MinValue;
        public double Max { get; private set; } = double.MaxValue;
        public double Increment { get; private set; }

        /// <summary>
        /// Inclusive, FastIncrement and SlowIncrement are ignored, so SetNumber always clamps into
        /// Min..Max with the limits allowed. In SOLIDWORKS, Inclusive decides whether the limits
        /// themselves are accepted.
        /// </summary>
        public bool SetRange2(int Units, double Minimum, double Maximum, bool Inclusive, double Increment,
            double FastIncrement, double SlowIncrement)
        {
            this.Units = Units; Min = Minimum; Max = Maximum; this.Increment = Increment;
            return true;
        }

        // swNumberBox_Length 3, swNumberBox_Angle 4
        double Shown => Units == 3 ? 1000 : Units == 4 ? 180 / Math.PI : 1;

        protected override Control Make()
        {
            var view = new TextBox { Width = 120 };
            void Typed()
            {
                if (double.TryParse(view.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    User(() => Page.SetNumber(Id, v / Shown));
            }
            view.Leave += (s, e) => Typed();
            view.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) Typed(); };
            return view;
        }
        /// <summary>
        /// Lengths always show in millimetres and angles in degrees, so a stored 0.025 metres shows
        /// as 25. SOLIDWORKS shows number boxes in the document's unit settings.
        /// </summary>
        internal override void Sync() => Quiet(() => View.Text = (_value * Shown).ToString("G6", CultureInfo.InvariantCulture));
    }

    public class PageCombo : PageControl, PropertyManagerPageCombobox
    {
        int _current = -1;
        public List<string> Texts { get; } = new List<string>();
        public int CurrentSelection { get => _current; set { _current = value; Sync(); } }
        public void AddItems(object Texts) { this.Texts.AddRange((string[])Texts); Sync(); }
        protected override Control Make()
        {
            var view = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
            view.SelectedIndexChanged += (s, e) => User(() => Page.Choose(Id, view.SelectedIndex));
            return view;
        }
        internal override void Sync() => Quiet(() =>
        {
            var view = (ComboBox)View;
            if (view.Items.Count != Texts.Count) { view.Items.Clear(); view.Items.AddRange(Texts.ToArray()); }
            view.SelectedIndex = _current >= 0 && _current < Texts.Count ? _current : -1;
        });
    }

    /// <summary>A selection box: its rows are the part's selections with its mark, each with the text the page gave it.</summary>
    public class PageSelection : PageControl, PropertyManagerPageSelectionbox
    {
        public int Height { get; set; }
        public int Mark { get; set; } = -1;
        public int Style { get; set; }
        public bool SingleEntityOnly { get; set; }
        public bool AllowSelectInMultipleBoxes { get; set; }
        public int[] Filters { get; private set; } = new int[0];
        internal readonly Dictionary<object, string> Texts = new Dictionary<object, string>();
        readonly SortedSet<int> _lit = new SortedSet<int>();
        internal int Shown;

        SelectionMgr Selection => Page.Doc?.SelectionManager as SelectionMgr;

        /// <summary>The entities in the box, in the order they were selected.</summary>
        public List<object> Entities
        {
            get
            {
                var sel = Selection;
                int n = sel?.GetSelectedObjectCount2(Mark) ?? 0;
                return Enumerable.Range(1, n).Select(i => sel.GetSelectedObject6(i, Mark)).ToList();
            }
        }

        public int ItemCount => Selection?.GetSelectedObjectCount2(Mark) ?? 0;
        public int CurrentSelection => _lit.Count > 0 ? _lit.Max : -1;
        public void SetSelectionFilters(object Filters) => this.Filters = (int[])Filters;
        public void SetSelectionFocus() => Page.FocusedBox = this;
        public int GetSelectedItemsCount() => _lit.Count;
        public object GetSelectedItems() => _lit.ToArray();

        public string get_ItemText(int Index)
        {
            var items = Entities;
            return Index >= 0 && Index < items.Count ? Text(items[Index], Index) : null;
        }

        public bool SetSelectedItem(int Item, bool Selected)
        {
            if (Item < 0 || Item >= ItemCount) return false;
            if (Selected) _lit.Add(Item); else _lit.Remove(Item);
            Sync();
            return true;
        }

        internal string DefaultText(object entity) => entity.GetType().Name + "<" + (ItemCount + 1) + ">";
        string Text(object entity, int index) => Texts.TryGetValue(entity, out var t) ? t : entity.GetType().Name + "<" + (index + 1) + ">";

        /// <summary>Takes the box's entities out of the selection (a single-entity box before its next pick).</summary>
        internal void Clear() => Selection.DeSelect2(Enumerable.Range(1, ItemCount).ToArray(), Mark);

        protected override Control Make()
        {
            var view = new ListBox { SelectionMode = SelectionMode.MultiExtended, Width = 260, Height = 60 };
            view.Enter += (s, e) => User(() => Page.FocusBox(Id));
            view.SelectedIndexChanged += (s, e) => User(() =>
            {
                _lit.Clear();
                foreach (int i in view.SelectedIndices) _lit.Add(i);
            });
            return view;
        }

        internal override void Sync()
        {
            var items = Entities;
            Shown = items.Count;
            foreach (var gone in Texts.Keys.Where(k => !items.Contains(k)).ToList()) Texts.Remove(gone);
            _lit.RemoveWhere(i => i >= items.Count);
            Quiet(() =>
            {
                var view = (ListBox)View;
                view.Items.Clear();
                view.Items.AddRange(items.Select((o, i) => (object)Text(o, i)).ToArray());
                foreach (int i in _lit) view.SetSelected(i, true);
            });
        }
    }
}
