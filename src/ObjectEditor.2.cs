using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    // Shows the browsable properties of an object as rows of caption and field,
    // grouped under their categories.
    sealed class ObjectEditor : Panel
    {
        private readonly EditorScope _scope;
        private readonly TableLayoutPanel _table;
        private object _target;
        private bool _setting;
        private Font _bold;
        private readonly ToolTip _tips = new ToolTip { AutoPopDelay = 20000 };
        private readonly List<(PropertyDescriptor P, Control C, Label L)> _fields
            = new List<(PropertyDescriptor, Control, Label)>();
        public event Action ValueChanged;

        public System.Func<PropertyDescriptor, object, bool> ValueOffered;

        public System.Func<PropertyDescriptor, IEnumerable<string>> Choices;

        internal static int LostFocusCount;

        public ISet<string> HiddenCategories { get; } = new HashSet<string>();

        public ObjectEditor(EditorScope scope)
        {
            _scope = scope;
            AutoScroll = true;
            BackColor = SystemColors.Window;
            _table = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                Padding = new Padding(2, 2, 2, 4)
            };
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            Controls.Add(_table);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing) { _tips.Dispose(); _bold?.Dispose(); _bold = null; }
        }

        public object Target
        {
            get { return _target; }
            set
            {
                // Setting the same object again only redisplays its values instead of rebuilding
                // every row.
                if (value == _target) { RefreshValues(); return; }
                _target = value;
                Build();
            }
        }

        internal static List<PropertyDescriptor> Properties(object target, EditorScope scope)
        {
            // The page's reading order is the declaration order. Ascending PropertyInfo
            // metadata token is declaration order within a type, and a base type's
            // members come first, so the order is imposed here rather than assumed.
            var order = new Dictionary<string, int>();
            var chain = new List<Type>();
            // Walks from the most derived type up and inserts at the front, so base types come
            // first in the chain.
            for (var t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
                chain.Insert(0, t);
            int next = 0;
            foreach (var t in chain)
                foreach (var m in t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                                   .OrderBy(p => p.MetadataToken))
                    if (!order.ContainsKey(m.Name)) order[m.Name] = next++;

            // Categories sort by name, ordinally; within a category, declaration order.
            return TypeDescriptor.GetProperties(target).Cast<PropertyDescriptor>()
                .Where(p => p.IsBrowsable && Editable(p.PropertyType))
                .Where(p => { var s = p.Attributes[typeof(ScopeAttribute)] as ScopeAttribute;
                              // An unscoped property shows in every scope; a scoped one only where
                              // its flags overlap the editor's scope.
                              return s == null || (s.Scope & scope) != 0; })
                .ToList()
                .OrderBy(p => p.Category, StringComparer.Ordinal)
                .ThenBy(p => { int i; return order.TryGetValue(p.Name, out i) ? i : int.MaxValue; })
                .ToList();
        }

        private static bool Editable(Type t)
        {
            return t == typeof(double) || t == typeof(float) || t == typeof(int) ||
                   t == typeof(bool) || t == typeof(string) || t.IsEnum;
        }

        internal static string Format(object v)
        {
            // Rounds to four decimals before display, so 1.23456 shows as 1.2346 and trailing
            // zeros are dropped.
            if (v is double) return Math.Round((double)v, 4).ToString("0.####", CultureInfo.CurrentCulture);
            if (v is float) return Math.Round((float)v, 4).ToString("0.####", CultureInfo.CurrentCulture);
            if (v == null) return "";
            return Convert.ToString(v, CultureInfo.CurrentCulture);
        }

        // Accepts the current culture and the invariant culture both.
        internal static bool TryParse(Type t, string text, out object value)
        {
            value = null;
            text = (text ?? "").Trim();
            if (t == typeof(string)) { value = text; return true; }

            // NumberStyles.Float is what admits a decimal point at all - the default
            // is Integer, which rejects '2.5' even in the invariant culture.
            var styles = NumberStyles.Float;
            if (t == typeof(int))
            {
                int i;
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out i) ||
                    int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                { value = i; return true; }
                double d;   // 40.0 may be typed where a whole number is wanted
                // Accepts a whole number written with decimals; 40.0 becomes 40, while 40.5 is
                // rejected.
                return TryDouble(text, styles, out d) && Math.Abs(d - Math.Round(d)) < 1e-9
                       && Math.Round(d) >= int.MinValue && Math.Round(d) <= int.MaxValue
                    ? (object)(value = (int)Math.Round(d)) != null
                    : false;
            }
            double v;
            // NaN and infinity parse as numbers but are refused as values.
            if (!TryDouble(text, styles, out v) || double.IsNaN(v) || double.IsInfinity(v)) return false;
            value = t == typeof(float) ? (object)(float)v : v;
            return true;
        }

        private static bool TryDouble(string text, NumberStyles styles, out double d)
        {
            return double.TryParse(text, styles, CultureInfo.CurrentCulture, out d) ||
                   double.TryParse(text, styles, CultureInfo.InvariantCulture, out d);
        }

        private void Build()
        {
            SuspendLayout();
            _table.SuspendLayout();
            // The tooltips for the rows about to go were attached to these controls.
            foreach (Control c in _table.Controls) _tips.SetToolTip(c, null);
            var old = _table.Controls.Cast<Control>().ToList();
            _table.Controls.Clear();
            foreach (var c in old) c.Dispose();
            _table.RowStyles.Clear();
            _table.RowCount = 0;
            _fields.Clear();
            if (_target != null)
            {
                string currentCategory = null;
                foreach (var p in Properties(_target, _scope).Where(x => !HiddenCategories.Contains(x.Category)))
                {
                    if (p.Category != currentCategory)
                    {
                        currentCategory = p.Category;
                        // The bold font is made once from the editor's font and reused for every
                        // header.
                        if (_bold == null) _bold = new Font(Font, FontStyle.Bold);
                        var header = new Label
                        {
                            Text = CategoryText(currentCategory),
                            AutoSize = true,
                            Font = _bold,
                            Margin = new Padding(0, _table.RowCount == 0 ? 2 : 8, 0, 2)
                        };
                        AddRow(header, null);
                    }

                    var label = new Label
                    {
                        Text = CaptionOf(p),
                        AutoSize = true,
                        Anchor = AnchorStyles.Left,
                        Margin = new Padding(8, 5, 4, 3)
                    };
                    var field = MakeField(p);
                    // Tab moves between the fields, committing a text box on the way.
                    field.KeyDown += (_, e) =>
                    {
                        // Suppressing the key keeps the default Tab handling from moving focus a
                        // second time.
                        if (e.KeyCode == Keys.Tab) { e.SuppressKeyPress = e.Handled = true; Next(field, !e.Shift); }
                    };
                    if (!string.IsNullOrEmpty(p.Description))
                    {
                        _tips.SetToolTip(label, p.Description);
                        _tips.SetToolTip(field, p.Description);
                    }
                    AddRow(label, field);
                    _fields.Add((p, field, label));
                }
            }

            RefreshValues();
            _table.ResumeLayout();
            ResumeLayout();
        }

        private static string CategoryText(string c)
        {
            // Categories numbered for ordering ("1 Faces") show only the words.
            int i = c.IndexOf(' ');
            // Only a leading run of digits followed by a space is dropped; "1 Faces" shows
            // "Faces", "Faces 1" is unchanged.
            return i > 0 && c.Substring(0, i).All(char.IsDigit) ? c.Substring(i + 1) : c;
        }

        private void AddRow(Control a, Control b)
        {
            _table.RowCount++;
            _table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            int row = _table.RowCount - 1;
            // A header row has no field and spans both columns.
            if (b == null) { _table.Controls.Add(a, 0, row); _table.SetColumnSpan(a, 2); return; }
            _table.Controls.Add(a, 0, row);
            _table.Controls.Add(b, 1, row);
        }

        private Control MakeField(PropertyDescriptor p)
        {
            var margin = new Padding(0, 2, 2, 2);

            if (p.PropertyType == typeof(bool))
            {
                var cb = new CheckBox { AutoSize = true, Margin = new Padding(0, 4, 2, 2), Enabled = !p.IsReadOnly };
                cb.CheckedChanged += (_, __) => { if (!_setting) Write(p, cb.Checked); };
                return cb;
            }

            if (p.PropertyType.IsEnum)
            {
                var combo = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Dock = DockStyle.Fill,
                    Margin = margin,
                    Enabled = !p.IsReadOnly
                };
                // The page decides which values are offered and what they are called.
                FillValues(p, combo);
                combo.SelectedIndexChanged += (_, __) =>
                {
                    if (!_setting && combo.SelectedItem is EnumItem it) Write(p, it.Value);
                };
                return combo;
            }

            // Strings with standard values, or with choices the page offers, are edited
            // in a combo box the user may pick from or type into.
            bool standardValues = p.PropertyType == typeof(string) && p.Converter != null
                                  && p.Converter.GetStandardValuesSupported();
            IEnumerable<string> offered =
                p.PropertyType == typeof(string) && !standardValues ? Choices?.Invoke(p) : null;
            if (standardValues || offered != null)
            {
                var pick = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDown,
                    Dock = DockStyle.Fill,
                    Margin = margin,
                    Enabled = !p.IsReadOnly,
                    AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                    AutoCompleteSource = AutoCompleteSource.ListItems
                };
                if (standardValues)
                    foreach (object v in p.Converter.GetStandardValues()) pick.Items.Add(v);
                else
                {
                    foreach (var v in offered) pick.Items.Add(v);
                    // The choices are asked for again when the list opens, since they
                    // may have changed since the field was built.
                    pick.DropDown += (_, __) =>
                    {
                        var now = (Choices?.Invoke(p) ?? Enumerable.Empty<string>()).ToList();
                        // Refilling only when the list differs keeps the current selection while
                        // it is unchanged.
                        if (now.SequenceEqual(pick.Items.Cast<object>().Select(x => x.ToString()))) return;
                        string keep = pick.Text;
                        // Clearing the items and restoring the text would otherwise raise change
                        // events that write a value.
                        _setting = true;
                        try
                        {
                            pick.Items.Clear();
                            foreach (var v in now) pick.Items.Add(v);
                            pick.Text = keep;
                        }
                        finally { _setting = false; }
                    };
                }
                pick.SelectedIndexChanged += (_, __) =>
                {
                    if (!_setting && pick.SelectedItem != null) Write(p, pick.SelectedItem.ToString());
                };
                // Typed text is committed on Return and on leaving the box.
                pick.KeyDown += (_, e) =>
                {
                    if (e.KeyCode == Keys.Return && !_setting)
                    { Write(p, pick.Text); e.SuppressKeyPress = e.Handled = true; }
                };
                pick.LostFocus += (_, __) =>
                { if (!_setting && _target != null && pick.Text != Format(p.GetValue(_target))) Write(p, pick.Text); };
                return pick;
            }

            bool multi = p.Attributes[typeof(MultilineAttribute)] != null;
            var box = new TextBox { Dock = DockStyle.Fill, Margin = margin, ReadOnly = p.IsReadOnly };
            if (multi)
            {
                box.Multiline = true;
                box.AcceptsReturn = true;
                box.Height = 3 * Font.Height + 8;
                box.ScrollBars = ScrollBars.Vertical;
            }
            box.KeyDown += (_, e) =>
            {
                // Return inside a multi-line box is a line break, not a commit of the value.
                if (multi && e.KeyCode == Keys.Return) return;
                if (e.KeyCode == Keys.Return) { Commit(p, box); box.SelectAll(); e.SuppressKeyPress = true; e.Handled = true; }
                else if (e.KeyCode == Keys.Escape) { Show(p, box); box.SelectAll(); e.SuppressKeyPress = true; e.Handled = true; }
            };
            // Strings are committed as they are typed, without redisplaying the box.
            if (p.PropertyType == typeof(string))
                box.TextChanged += (_, __) => { if (!_setting) Commit(p, box, true); };
            // Counted so a page can check how often fields lost focus.
            box.LostFocus += (_, __) => { LostFocusCount++; Commit(p, box); };
            return box;
        }

        private void Next(Control from, bool forward)
        {
            int at = _fields.FindIndex(f => ReferenceEquals(f.C, from));
            // A control that is not a field, such as a header, is not in the list and moves
            // nothing.
            if (at < 0 || _fields.Count == 0) return;
            // Leave the value in as committed and parsed, since that is what Return does.
            if (from is TextBox tb) Commit(_fields[at].P, tb);
            int step = forward ? 1 : -1, n = _fields.Count, i = at;
            // At most n steps, so when no other field is visible and enabled the loop ends back on
            // the field it started from.
            for (int t = 0; t < n; t++)
            {
                // Wraps in both directions; adding n before the second modulo keeps the index
                // non-negative when stepping back from 0.
                i = ((i + step) % n + n) % n;
                if (_fields[i].C.Visible && _fields[i].C.Enabled) break;
            }
            var next = _fields[i].C;
            next.Focus();
            if (next is TextBox b) b.SelectAll();
        }

        private void Commit(PropertyDescriptor p, TextBox box, bool keepTyping = false)
        {
            if (_setting || _target == null || p.IsReadOnly) return;
            // Unchanged text writes nothing, so leaving a box without editing does not raise
            // ValueChanged.
            string shown = Format(p.GetValue(_target));
            if (box.Text == (box.Multiline ? NewLines(shown) : shown)) return;
            // Text that does not parse is replaced with the current value rather than kept.
            if (!TryParse(p.PropertyType, box.Text, out object v)) { Show(p, box); return; }
            // A value that parses to what is already set, such as "2.50" for 2.5, is not written.
            if (!Equals(v, p.GetValue(_target))) Write(p, v);
            if (!keepTyping) Show(p, box);   // redisplay rounds to four decimals; not while typing
        }

        private void Write(PropertyDescriptor p, object value)
        {
            if (_target == null) return;
            try
            {
                // The previous value is read before setting so the page can be told what it was.
                var before = p.GetValue(_target);
                p.SetValue(_target, value);
                // The page is told what changed and what it was before.
                if (!Equals(before, value)) (_target as IEditorTexts)?.Edited(p.Name, before, (int)_scope);
            }
            catch (Exception e) { Log.Warn("Editor", "'" + p.DisplayName + "' could not be set", e); }
            RefreshValues();
            var h = ValueChanged;
            // Copied to a local so a handler removed between the check and the call is not invoked
            // on null.
            if (h != null) h();
        }

        private void Show(PropertyDescriptor p, Control c)
        {
            object v = _target == null ? null : p.GetValue(_target);
            _setting = true;
            try
            {
                // A missing or non-bool value shows as unchecked.
                if (c is CheckBox cb) cb.Checked = v is bool && (bool)v;
                else if (c is ComboBox combo)
                {
                    if (combo.DropDownStyle == ComboBoxStyle.DropDown) combo.Text = Format(v);
                    else { FillValues(p, combo); combo.SelectedItem = combo.Items.Cast<EnumItem>().FirstOrDefault(i => Equals(i.Value, v)); }
                }
                else if (c is TextBox tb) tb.Text = tb.Multiline ? NewLines(Format(v)) : Format(v);
            }
            finally { _setting = false; }
        }

        // A multi-line box needs \r\n line breaks; lone \n are turned into them.
        private static string NewLines(string s) =>
            (s ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");

        // For a page's own assertions about its editor.
        // Names go in and out of here on purpose, not indexes.
        internal Control Field(string displayName)
        {
            // An unknown name yields the default tuple, so the result is null.
            return _fields.FirstOrDefault(f => f.P.DisplayName == displayName).C;
        }

        internal string[] OfferedForTest(string displayName)
        {
            if (!(Field(displayName) is ComboBox b)) return null;
            return b.Items.Cast<object>().Select(x => x.ToString()).ToArray();
        }

        // The caption the user reads - a tool's own name for a setting, when its
        // page supplies one.
        internal string CaptionForTest(string displayName)
        {
            return _fields.FirstOrDefault(f => f.P.DisplayName == displayName).L?.Text;
        }

        // Whether a row is shown; null when there is no such row.
        internal bool? ShownForTest(string displayName)
        {
            var f = _fields.FirstOrDefault(x => x.P.DisplayName == displayName);
            return f.C == null ? (bool?)null : Applies(f.P);
        }

        private string CaptionOf(PropertyDescriptor p)
        {
            // A page that declared its own caption supplies it here; otherwise the
            // display name is used.
            return (_target as IEditorTexts)?.Caption(p.Name, (int)_scope) ?? p.DisplayName;
        }

        private void FillValues(PropertyDescriptor p, ComboBox combo)
        {
            object current = _target == null ? null : p.GetValue(_target);
            var texts = _target as IEditorTexts;
            // The page decides which values exist on its menu and what to call them.
            // The declaration order and a generic caption are only the fallback.
            var now = PmpBuilder.ShownValues(p.PropertyType, null, null).Cast<object>()
                      .Where(v => Equals(v, current) || ValueOffered == null || ValueOffered(p, v))
                      .Select(v => new EnumItem { Value = v,
                          Text = texts?.ValueText(p.Name, v, (int)_scope) ?? EnumText.Of(v) })
                      .ToList();

            // Refilling the identical list on every repaint would pull the open
            // drop-down's selection back to its first entry.
            var old = combo.Items.Cast<EnumItem>().ToList();
            if (old.Count == now.Count && old.Zip(now, (a, b) => Equals(a.Value, b.Value) && a.Text == b.Text).All(x => x))
                return;

            // The earlier flag is restored rather than cleared, since this may run inside Show,
            // which set it itself.
            bool was = _setting;
            _setting = true;
            try
            {
                combo.Items.Clear();
                foreach (var i in now) combo.Items.Add(i);
            }
            finally { _setting = was; }
        }

        private bool Applies(PropertyDescriptor p)
        {
            if (_target == null) return true;
            foreach (var a in p.Attributes.OfType<ShowWhenAttribute>())
            {
                var src = _target.GetType().GetProperty(a.Property);
                // A condition naming a property the target lacks is ignored rather than hiding the
                // row.
                if (src == null) continue;
                object v = src.GetValue(_target);
                // With no values listed, the row shows only when the source property is true.
                bool ok = a.Values.Length == 0 ? Equals(v, true) : a.Values.Any(x => Equals(x, v));
                if (!ok) return false;
            }
            return true;
        }

        internal void CommitForTest(string displayName)
        {
            var f = _fields.FirstOrDefault(x => x.P.DisplayName == displayName);
            if (f.C is TextBox box) Commit(f.P, box);
        }

        public void RefreshValues()
        {
            foreach (var field in _fields)
            {
                var p = field.P; var c = field.C;
                bool on = Applies(p);
                // Hidden rows keep their place in the list, so Tab skips them by their visibility.
                c.Visible = on;
                if (field.L != null)
                {
                    field.L.Visible = on;
                    // The caption may depend on other values, so it is refreshed too.
                    string now = CaptionOf(p);
                    if (field.L.Text != now) field.L.Text = now;
                }
                // Do not disturb a box the user is in; reformatting the control they
                // are typing in would drop what they typed.
                if (!(c is TextBox focused && focused.Focused)) Show(p, c);
            }
        }

        // Text and value travel together - the drop-down and the summary below it
        // must never disagree about what they are pointing at.
        private sealed class EnumItem
        {
            public object Value;
            public string Text;
            public override string ToString() { return Text; }
        }
    }
}
