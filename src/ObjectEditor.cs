/*
 * Builds a two-column property grid over any object, picks a control for each property from
 * TypeDescriptor metadata, and writes edits straight into the object. Setting Target runs
 * Properties to choose and order rows, Build to create caption and control pairs, and
 * RefreshValues to show values, visibility and captions. Single edits go through Commit and Write,
 * which raise ValueChanged at once. Continuous gestures (arrow keys, wheel, caption drag, slider)
 * go through WriteLive, which sets _live and raises ValueChanging per step; Finish later raises
 * one ValueChanged. The _setting flag marks the editor's own control updates so their change
 * events never write back.
 */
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
    // A property panel: a column of names against a column of values, one row per property.
    // Bound to an editable property object through TypeDescriptor. A property's type picks
    // its control: bool a checkbox, enum a combo, double/float/int a number field, string a
    // text field. Edits reach the target as they are made, so there is no Apply.
    internal sealed class ObjectEditor : Panel
    {
        /// <summary>
        /// Every key or wheel step restarts this timer; if 500 ms pass with no further step, its
        /// tick calls Finish and the whole run is reported as one change.
        /// </summary>
        private readonly System.Windows.Forms.Timer _settle = new System.Windows.Forms.Timer { Interval = 500 };

        /// <summary>
        /// One tooltip provider serves every row; AutoPopDelay keeps long descriptions up for 20
        /// seconds.
        /// </summary>
        private readonly ToolTip _tips = new ToolTip { AutoPopDelay = 20000 };

        /// <summary>
        /// One entry per property row, in display order; headings and the toggle are not in it.
        /// Next, RefreshValues and the lookups by display name all walk this list, and Build
        /// refills it.
        /// </summary>
        private readonly List<Row> _fields = new List<Row>();

        /// <summary>
        /// Created only when some row is marked More, just above the first such row; null in every
        /// other layout.
        /// </summary>
        private Label _moreHead;

        // Which editors show their hidden rows — shared by every instance, so closing one
        // dialog and opening another like it opens the same way.
        private static readonly Dictionary<Type, bool> MoreOpen = new Dictionary<Type, bool>();

        /// <summary>
        /// Passed to the ScopeAttribute filter and to every IEditorTexts and IEditorRanges call, so
        /// one target can present different rows, captions and ranges per scope.
        /// </summary>
        private readonly EditorScope _scope;
        private readonly TableLayoutPanel _table;
        private object _target;
        /// <summary>
        /// True while the editor itself writes into controls; every change handler checks it, so
        /// showing a value never writes that value back to the target.
        /// </summary>
        private bool _setting;

        // A gesture under way: its edits already reached the target; Finish reports them once.
        private bool _live;

        private Font _bold;
        /// <summary>
        /// Caption-drag state: the row being dragged, the pointer X and the value at the press, and
        /// whether the drag has moved yet; _stepOf and _step cache a step for the property it was
        /// computed for until Finish clears them.
        /// </summary>
        private Row _scrub;
        private PropertyDescriptor _stepOf;
        private int _scrubX;
        private double _scrubFrom, _step;
        private bool _scrubbed;

        /// <summary>
        /// Incremented by every LostFocus commit from a text or number box; nothing here reads it.
        /// </summary>
        internal static int LostFocusCount;

        // Leaves out a bool "Enabled" row.
        public bool HideEnabled { get; set; }

        // Categories whose rows this editor leaves out.
        public ISet<string> HiddenCategories { get; } = new HashSet<string>();

        // Asked for every candidate value of an enum property before the combo fills;
        // false leaves the candidate out, but the current value is always kept.
        public Func<PropertyDescriptor, object, bool> ValueOffered;

        // A value was written: refresh and re-evaluate dependent rows.
        public event Action ValueChanged;

        // A gesture's step: the object already holds it; ValueChanged follows once the
        // gesture is done.
        public event Action ValueChanging;

        // Candidate values for a string property, supplied at run time - names the target
        // cannot know for itself.
        public Func<PropertyDescriptor, IEnumerable<string>> Choices;


        /// <summary>
        /// Lays out a top-docked, auto-sizing two-column table inside a scrolling panel; names take
        /// 45% of the width and controls 55%. No rows exist until Target is set.
        /// </summary>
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
                Padding = new Padding(2, 2, 2, 4),
            };
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
            Controls.Add(_table);

            // Keyboard and wheel steps keep restarting this timer, so its first tick marks the end
            // of such a run.
            _settle.Tick += delegate
            {
                Finish();
            };
        }

        public object Target
        {
            get { return _target; }
            set {
                // Assigning the same object again only refreshes values and keeps the controls,
                // focus and typed text. A different object first closes any gesture against the
                // old target, then rebuilds every row.
                if (value == _target) RefreshValues();
                else
                {
                    Finish();
                    _target = value;
                    Build();
                }
            }
        }

        /// <summary>
        /// Null when the property has no EditorRowAttribute; callers treat such a property as
        /// unplaced.
        /// </summary>
        private static EditorRowAttribute RowOf(PropertyDescriptor p)
        {
            return p.Attributes[typeof(EditorRowAttribute)] as EditorRowAttribute;
        }

        // What a target offers for a scope, in order. When rows are placed by EditorRowAttribute:
        // hidden ones out, the "More" rows last, then by rank, then in declaration order (base
        // class first). Otherwise by category, then in declaration order.
        internal static List<PropertyDescriptor> Properties(object target, EditorScope scope)
        {
            // Collects the type chain from the topmost base below object down to the target's own
            // type, so base-class properties get the lowest numbers.
            var types = new List<Type>();
            for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                types.Insert(0, t);
            }

            // Numbers each public instance property in MetadataToken order within its type, base
            // types first. A name redeclared in a derived type keeps its base number: Base{A, B}
            // with Derived{C, new A} gives A=0, B=1, C=2.
            var order = new Dictionary<string, int>();
            int next = 0;
            foreach (Type t in types)
            {
                foreach (PropertyInfo info in t.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public)
                    .OrderBy(x => x.MetadataToken))
                {
                    if (!order.ContainsKey(info.Name))
                    {
                        order[info.Name] = next++;
                    }
                }
            }

            // Properties reflection did not number, such as ones a type descriptor provider adds,
            // sort after all declared ones.
            Func<PropertyDescriptor, int> declared = p => order.TryGetValue(p.Name, out int at) ? at : int.MaxValue;

            // Keeps browsable properties of a type Build has a control for. A ScopeAttribute must
            // share at least one flag with the requested scope, so a property scoped to flags 1|2
            // shows for scope 2 but not for scope 4.
            List<PropertyDescriptor> all = TypeDescriptor.GetProperties(target)
                .Cast<PropertyDescriptor>()
                .Where(p => p.IsBrowsable && Editable(p.PropertyType))
                .Where(p =>
                {
                    var s = p.Attributes[typeof(ScopeAttribute)] as ScopeAttribute;
                    return s == null || (s.Scope & scope) != 0;
                })
                .ToList();
            // With no EditorRowAttribute anywhere, rows sort by ordinal category string, so
            // prefixes such as "01 " and "02 " set the category order, and Hidden, More and Rank
            // play no part.
            if (!all.Any(p => RowOf(p) != null)) return all.OrderBy(p => p.Category, StringComparer.Ordinal).ThenBy(declared).ToList();
            // Hidden rows drop out. An unplaced property in a placed target counts as not More and
            // gets rank 30, so it sorts among the ranked rows at that default.
            return all.Where(p => RowOf(p)?.Hidden != true)
                .OrderBy(p => RowOf(p)?.More == true ? 1 : 0)
                .ThenBy(p => RowOf(p)?.Rank ?? 30)
                .ThenBy(declared)
                .ToList();
        }

        /// <summary>
        /// The only property types Build makes a control for; a property of any other type never
        /// gets a row.
        /// </summary>
        private static bool Editable(Type t)
        {
            return t == typeof(double) || t == typeof(float) || t == typeof(int)
                || t == typeof(bool) || t == typeof(string) || t.IsEnum;
        }

        private static bool IsNumber(Type t)
        {
            return t == typeof(double) || t == typeof(float) || t == typeof(int);
        }

        // A value as the editors show it: friendly, locale decimal separator.
        internal static string Format(object v)
        {
            // Rounds to four decimals and drops trailing zeros: 0.123456 shows as 0.1235 and 2.50
            // as 2.5. Commit compares typed text with this string, so it must match what Show puts
            // into the boxes.
            if (v is double d) return Math.Round(d, 4).ToString("0.####", CultureInfo.CurrentCulture);
            if (v is float f) return Math.Round((double)f, 4).ToString("0.####", CultureInfo.CurrentCulture);
            return v == null ? "" : Convert.ToString(v, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Strings always succeed, trimmed. Ints try integer parsing in both cultures, then accept
        /// a whole-valued number such as "3.0" or "3e2"; "3.5" fails. Doubles and floats reject NaN
        /// and infinity, and a float is narrowed from the parsed double.
        /// </summary>
        internal static bool TryParse(Type t, string text, out object value)
        {
            value = null;
            text = (text ?? "").Trim();
            if (t == typeof(string)) { value = text; return true; }

            // Locale decimal AND invariant, so a copied "0.05" parses on a German machine.
            var styles = NumberStyles.Float;
            if (t == typeof(int))
            {
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int n)
                    || int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                {
                    value = n;
                    return true;
                }

                if (TryDouble(text, styles, out double dd) && Math.Abs(dd - Math.Round(dd)) < 1e-9
                    && Math.Round(dd) >= int.MinValue && Math.Round(dd) <= int.MaxValue)
                {
                    value = (int)Math.Round(dd);
                    return true;
                }

                return false;
            }

            if (!TryDouble(text, styles, out double d) || double.IsNaN(d) || double.IsInfinity(d))
            {
                return false;
            }

            value = t == typeof(float) ? (object)(float)d : d;
            return true;
        }

        private static bool TryDouble(string text, NumberStyles styles, out double d)
        {
            // The current culture is tried first, so where both cultures can read a text the local
            // reading wins.
            return double.TryParse(text, styles, CultureInfo.CurrentCulture, out d)
                || double.TryParse(text, styles, CultureInfo.InvariantCulture, out d);
        }

        /// <summary>
        /// Throws away every control and row, then recreates them from the current target:
        /// headings, captions, fields and their key, tooltip and drag handlers. Layout is suspended
        /// so the table is laid out once at the end.
        /// </summary>
        private void Build()
        {
            SuspendLayout();
            _table.SuspendLayout();

            // The tooltips of the controls about to go are dropped with them.
            foreach (Control c in _table.Controls)
            {
                // Clearing each tooltip before disposal stops the shared ToolTip from keeping
                // entries for controls that are going away.
                _tips.SetToolTip(c, null);
                if (c is NumberField nf)
                {
                    _tips.SetToolTip(nf.Box, null);
                }
            }

            // The list is copied before Clear empties the collection, so the removed controls can
            // still be disposed.
            var leaving = _table.Controls.Cast<Control>().ToList();
            _table.Controls.Clear();
            foreach (Control c in leaving)
            {
                c.Dispose();
            }

            _table.RowStyles.Clear();
            _table.RowCount = 0;
            _fields.Clear();
            _moreHead = null;

            if (_target != null)
            {
                // Drops rows in categories the caller hides and, when HideEnabled is set, a bool
                // property named Enabled.
                var props = Properties(_target, _scope)
                    .Where(x => !HiddenCategories.Contains(x.Category)
                              && !(HideEnabled && x.Name == "Enabled" && x.PropertyType == typeof(bool)))
                    .ToList();
                // The layout counts as placed if any property of the target carries
                // EditorRowAttribute, even one the filters above removed. A placed layout uses the
                // More toggle instead of category headings.
                bool placed = props.Any(p => RowOf(p) != null)
                    || TypeDescriptor.GetProperties(_target).Cast<PropertyDescriptor>().Any(p => RowOf(p) != null);
                string category = null;

                foreach (PropertyDescriptor p in props)
                {
                    bool more = placed && RowOf(p)?.More == true;   // a table without placed rows keeps its category headings

                    if (placed)
                    {
                        // Properties sorts every More row last, so one toggle inserted just before
                        // the first of them heads them all.
                        if (more && _moreHead == null)
                        {
                            _moreHead = new Label
                            {
                                AutoSize = true,
                                Cursor = Cursors.Hand,
                                ForeColor = PanelChrome.Accent,
                                Margin = new Padding(0, 8, 0, 2),
                            };
                            // Flips the open state for the whole target type and refreshes, which
                            // shows or hides the More rows without rebuilding them.
                            _moreHead.Click += delegate
                            {
                                MoreOpen[_target.GetType()] = !IsMoreOpen;
                                RefreshValues();
                            };
                            _tips.SetToolTip(_moreHead, "How it fades, combines with the others, its place in numbers, its name");
                            AddRow(_moreHead, null);
                        }
                    }
                    else if (p.Category != category)
                    {
                        // An unplaced layout gets a bold heading whenever the category changes;
                        // rows arrive sorted by category, so each heading appears once.
                        category = p.Category;
                        // Created once and reused by every heading, and disposed with the editor.
                        if (_bold == null)
                        {
                            _bold = new Font(Font, FontStyle.Bold);
                        }

                        // The first row of the table gets a 2-pixel top margin, and later headings
                        // 8 pixels to set them apart.
                        AddRow(new Label
                        {
                            Text = CategoryText(category),
                            AutoSize = true,
                            Font = _bold,
                            Margin = new Padding(0, _table.RowCount == 0 ? 2 : 8, 0, 2),
                        }, null);
                    }

                    var caption = new Label
                    {
                        Text = CaptionOf(p),
                        AutoSize = true,
                        Anchor = AnchorStyles.Left,
                        Margin = new Padding(8, 5, 4, 3),
                    };
                    // The control is attached after MakeField because MakeNumber needs the row
                    // itself for stepping.
                    var row = new Row { P = p, Caption = caption, More = more };
                    Control field = MakeField(row);
                    row.C = field;
                    // For a number field, the Tab handling and the tooltip go on its inner text
                    // box, which takes the focus and the keys.
                    Control input = (field as NumberField)?.Box ?? field;
                    input.KeyDown += (_, e) =>  // Tab moves between the fields
                    {
                        if (e.KeyCode == Keys.Tab)
                        {
                            e.SuppressKeyPress = e.Handled = true;
                            Next(field, /*forward*/ !e.Shift);
                        }
                    };
                    if (!string.IsNullOrEmpty(p.Description))
                    {
                        _tips.SetToolTip(caption, p.Description);
                        _tips.SetToolTip(input, p.Description);
                    }

                    // Only writable numbers get a draggable caption; read-only numbers become
                    // plain text boxes in MakeField.
                    if (field is NumberField)
                    {
                        Scrubbable(row);
                    }

                    AddRow(caption, field);
                    _fields.Add(row);
                }
            }

            // Fills in values, visibility and the More count for the new controls.
            RefreshValues();

            _table.ResumeLayout();
            ResumeLayout();
        }

        private bool IsMoreOpen
        {
            // A type whose toggle was never clicked counts as closed, so its More rows start
            // hidden.
            get { return _target != null && MoreOpen.TryGetValue(_target.GetType(), out bool open) && open; }
        }

        // "01 Drum" shows as "Drum" - the order a category is laid out in, without its number.
        private static string CategoryText(string c)
        {
            // Only a leading all-digit word is cut: "3D View" keeps its text, and a category that
            // starts with a space is left as is.
            int cut = c.IndexOf(' ');
            return cut > 0 && c.Substring(0, cut).All(char.IsDigit) ? c.Substring(cut + 1) : c;
        }

        /// <summary>
        /// Appends an auto-sized row; with no second control the first spans both columns, as
        /// headings and the More toggle do.
        /// </summary>
        private void AddRow(Control a, Control b)
        {
            _table.RowCount++;
            _table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            int r = _table.RowCount - 1;
            if (b == null)
            {
                _table.Controls.Add(a, 0, r);
                _table.SetColumnSpan(a, 2);
            }
            else
            {
                _table.Controls.Add(a, 0, r);
                _table.Controls.Add(b, 1, r);
            }
        }

        // The next (or previous) visible, enabled field, wrapping around; the text of the
        // field left is committed first.
        private void Next(Control from, bool forward)
        {
            // A control not found among the rows changes nothing.
            int at = _fields.FindIndex(f => f.C == from);
            if (at < 0 || _fields.Count == 0)
            {
                return;
            }

            TextBox box = TextOf(from);
            if (box != null)
            {
                Commit(_fields[at].P, box);
            }

            int n = _fields.Count;
            int to = at;
            for (int i = 0; i < n; i++)
            {
                // The second modulo after adding n keeps the index non-negative when stepping back
                // from 0: at=0, n=5, backward gives 4. If no other field is visible and enabled, n
                // steps bring it back to the start.
                to = ((to + (forward ? 1 : -1)) % n + n) % n;
                if (_fields[to].C.Visible && _fields[to].C.Enabled)
                {
                    break;
                }
            }

            // A number field's inner box takes the focus, and its text is selected so typing
            // replaces it.
            Control c = TextOf(_fields[to].C) ?? _fields[to].C;
            c.Focus();
            if (c is TextBox t)
            {
                t.SelectAll();
            }
        }

        // Whether a text box holds typing its editor has not committed yet.
        internal static bool KeepsTextUndo(Control c)
        {
            // Walks up from the box to its owning editor. A box outside any editor, or not one of
            // its rows, counts as holding uncommitted text; otherwise the box is compared with the
            // formatted target value, in CRLF form for a multi-line box.
            if (!(c is TextBox box))
            {
                return false;   // a combo or a checkbox is committed with its click
            }

            ObjectEditor editor = null;
            for (Control p = c.Parent; p != null && editor == null; p = p.Parent)
            {
                editor = p as ObjectEditor;
            }

            if (editor == null || editor._target == null)
            {
                return true;
            }

            Row row = editor._fields.FirstOrDefault(r => TextOf(r.C) == box);
            if (row == null)
            {
                return true;
            }

            string shown = Format(row.P.GetValue(editor._target));
            return box.Text != (box.Multiline ? NewLines(shown) : shown);
        }

        // Ends a gesture still under way in the editor that holds the control.
        internal static void FinishFor(Control c)
        {
            // Starts at the control itself, so an editor passed in directly finishes its own
            // gesture; outside any editor nothing happens.
            for (Control p = c; p != null; p = p.Parent)
            {
                if (p is ObjectEditor editor)
                {
                    editor.Finish();
                    return;
                }
            }
        }

        private static TextBox TextOf(Control c)
        {
            // The box that takes typing for a field, or null for checkboxes and combos.
            return c is NumberField f ? f.Box : c as TextBox;
        }

        private Control MakeField(Row row)
        {
            // Picks the control in this order: bool gives a checkbox, enum a drop-down list, a
            // string with converter standard values or Choices an editable combo, and a writable
            // number a NumberField. Anything else, read-only numbers and plain strings included,
            // gets a text box.
            PropertyDescriptor p = row.P;
            var margin = new Padding(0, 2, 2, 2);

            if (p.PropertyType == typeof(bool))
            {
                var cb = new CheckBox
                {
                    AutoSize = true,
                    Margin = new Padding(0, 4, 2, 2),
                    Enabled = !p.IsReadOnly,
                };
                cb.CheckedChanged += delegate
                {
                    // Show sets Checked with _setting raised, so only user clicks write.
                    if (!_setting)
                    {
                        Write(p, cb.Checked);
                    }
                };
                return cb;
            }

            if (p.PropertyType.IsEnum)
            {
                var combo = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Dock = DockStyle.Fill,
                    Margin = margin,
                    Enabled = !p.IsReadOnly,
                };
                FillValues(p, combo);
                combo.SelectedIndexChanged += delegate
                {
                    // Items are EnumItem wrappers, so Write receives the enum value, not the shown
                    // text.
                    if (!_setting && combo.SelectedItem is EnumItem item)
                    {
                        Write(p, item.Value);
                    }
                };
                return combo;
            }

            // A string whose converter offers standard values lists those; otherwise Choices
            // may supply candidates.
            bool pages = p.PropertyType == typeof(string) && p.Converter != null && p.Converter.GetStandardValuesSupported();
            // Choices is asked only when the converter offers no standard values; a null result
            // leaves the property a plain text box.
            IEnumerable<string> offer = p.PropertyType == typeof(string) && !pages ? Choices?.Invoke(p) : null;
            if (pages || offer != null)
            {
                // An editable box, so it can hold a value the list does not have.
                var pick = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDown,
                    Dock = DockStyle.Fill,
                    Margin = margin,
                    Enabled = !p.IsReadOnly,
                    AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                    AutoCompleteSource = AutoCompleteSource.ListItems,
                };

                if (pages)
                {
                    foreach (object value in p.Converter.GetStandardValues())
                    {
                        pick.Items.Add(value);
                    }
                }
                else
                {
                    foreach (string value in offer)
                    {
                        pick.Items.Add(value);
                    }

                    // The model may change while the dialog is open: refresh the list when the
                    // user looks, never under him (a rebuild there closes the opened list).
                    pick.DropDown += delegate
                    {
                        List<string> now = Choices?.Invoke(p)?.ToList() ?? new List<string>();
                        // An unchanged list is left alone, so the typed text and the selection
                        // stay put.
                        if (now.SequenceEqual(pick.Items.Cast<object>().Select(x => x.ToString())))
                        {
                            return;
                        }

                        // Clearing Items can change Text and the selection; _setting keeps those
                        // changes from writing, and the typed text is put back afterwards.
                        string typed = pick.Text;
                        _setting = true;
                        try
                        {
                            pick.Items.Clear();
                            foreach (string value in now)
                            {
                                pick.Items.Add(value);
                            }

                            pick.Text = typed;
                        }
                        finally
                        {
                            _setting = false;
                        }
                    };
                }

                // Picking from the list writes at once; typed text waits for Return or for the
                // focus to leave.
                pick.SelectedIndexChanged += delegate
                {
                    if (!_setting && pick.SelectedItem != null)
                    {
                        Write(p, pick.SelectedItem.ToString());
                    }
                };

                pick.KeyDown += delegate(object sender, KeyEventArgs e)
                {
                    if (e.KeyCode == Keys.Return && !_setting)
                    {
                        Write(p, pick.Text);
                        e.SuppressKeyPress = e.Handled = true;
                    }
                };
                pick.LostFocus += delegate
                {
                    // On leaving, only text that differs from the shown value is written, so
                    // tabbing through writes nothing.
                    if (!_setting && _target != null && pick.Text != Format(p.GetValue(_target)))
                    {
                        Write(p, pick.Text);
                    }
                };
                return pick;
            }

            // A read-only number falls through to a read-only text box below.
            if (IsNumber(p.PropertyType) && !p.IsReadOnly)
            {
                return MakeNumber(row, margin);
            }

            bool multi = p.Attributes[typeof(MultilineAttribute)] != null;
            var box = new TextBox
            {
                Dock = DockStyle.Fill,
                Margin = margin,
                ReadOnly = p.IsReadOnly,
            };
            if (multi)
            {
                box.Multiline = true;
                box.AcceptsReturn = true;
                // Room for three lines of text plus 8 pixels for the border.
                box.Height = 3 * Font.Height + 8;
                box.ScrollBars = ScrollBars.Vertical;
            }

            box.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (multi && e.KeyCode == Keys.Return)
                {
                    return;   // a new line in a multi-line field
                }

                if (e.KeyCode == Keys.Return)
                {
                    Commit(p, box);
                    box.SelectAll();
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    // Show rewrites the box from the target, discarding what was typed.
                    Show(p, box);
                    box.SelectAll();   // revert
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                }
            };

            // A string reaches the target as it is typed.
            if (p.PropertyType == typeof(string))
            {
                // Each keystroke writes the string; keepTyping leaves the box as typed, so its
                // text is not reset under the caret.
                box.TextChanged += delegate
                {
                    if (!_setting)
                    {
                        Commit(p, box, /*keep typing*/ true);
                    }
                };
            }

            // Leaving the box commits what was typed; for strings this usually changes nothing,
            // because each keystroke already wrote.
            box.LostFocus += delegate
            {
                LostFocusCount++;
                Commit(p, box);
            };
            return box;
        }

        // A number field: Return commits, Esc reverts, Up/Down step it and PageUp/PageDown
        // step it ten times, the wheel steps it while focused, and its slider writes live.
        private NumberField MakeNumber(Row row, Padding margin)
        {
            PropertyDescriptor p = row.P;
            var field = new NumberField { Dock = DockStyle.Fill, Margin = margin };
            TextBox box = field.Box;

            box.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    Commit(p, box);
                    box.SelectAll();
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    Show(p, field);
                    box.SelectAll();
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown)
                {
                    // PageUp and PageDown take ten steps, so a step of 0.5 moves 5.
                    int dir = e.KeyCode == Keys.Up || e.KeyCode == Keys.PageUp ? 1 : -1;
                    // Pending typed text is committed first, so the step starts from it.
                    Commit(p, box);
                    Nudge(row, dir * (e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown ? 10 : 1));
                    // Restarting the timer joins a run of key presses into one gesture, reported
                    // once the keys have stopped for 500 ms.
                    _settle.Stop();
                    _settle.Start();
                    box.SelectAll();
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                }
            };

            box.LostFocus += delegate
            {
                LostFocusCount++;
                Commit(p, box);
            };

            box.MouseWheel += delegate(object sender, MouseEventArgs e)
            {
                if (!box.Focused)
                {
                    return;   // a wheel passing over it changes nothing
                }

                // Marking the event handled keeps the wheel from also being passed on to scroll
                // the panel.
                if (e is HandledMouseEventArgs handled)
                {
                    handled.Handled = true;
                }

                Commit(p, box);
                // One step per wheel event whatever the size of Delta; only its sign counts.
                Nudge(row, Math.Sign(e.Delta));
                _settle.Stop();
                _settle.Start();
            };

            field.Nudged += dir =>
            {
                // Typed text is committed only when no gesture is open, so a run of nudges keeps
                // building one gesture.
                if (!_live)
                {
                    Commit(p, box);
                }

                Nudge(row, dir);
            };
            field.Released += Finish;
            field.Slid += (v, final) =>
            {
                // Slider values are rounded by the span of the range: 50 or more to whole numbers,
                // 5 up to 50 to one decimal, less to two. A 0–10 slider at 3.14159 writes 3.1;
                // with no range the span counts as 1.
                double range = SliderRange(p, out double min, out double max) ? max - min : 1;
                v = range >= 50 ? Math.Round(v) : Math.Round(v, range >= 5 ? 1 : 2);
                WriteLive(row, v);
                if (final)
                {
                    // final marks the end of the slide, which reports the gesture.
                    Finish();
                }
            };
            return field;
        }

        // Dragging a number's caption left or right steps it, one step every four pixels.
        private void Scrubbable(Row row)
        {
            Label cap = row.Caption;
            cap.Cursor = Cursors.SizeWE;

            cap.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left || _target == null)
                {
                    return;
                }

                _scrub = row;
                _scrubX = e.X;
                _scrubbed = false;
                // The start value is read once; every later move computes from it rather than from
                // the last value written, so rounding does not pile up.
                _scrubFrom = Convert.ToDouble(row.P.GetValue(_target), CultureInfo.InvariantCulture);
                // Clearing _stepOf makes StepOf compute a fresh step from the value at the press.
                _stepOf = null;
                // Capture keeps move and up events coming while the pointer is outside the
                // caption.
                cap.Capture = true;
            };

            cap.MouseMove += delegate(object sender, MouseEventArgs e)
            {
                if (_scrub != row || e.Button != MouseButtons.Left)
                {
                    return;
                }

                // Integer division truncates toward zero: -3 pixels is 0 steps and -4 pixels is
                // -1.
                int steps = (e.X - _scrubX) / 4;
                // Nothing is written until the pointer first moves four pixels; after that, moving
                // back to the start writes the start value again.
                if (steps == 0 && !_scrubbed)
                {
                    return;
                }

                _scrubbed = true;
                double step = StepOf(row);
                // Start 2.0, step 0.1 and the pointer 13 pixels to the right: 3 steps, so 2.3 is
                // written.
                WriteLive(row, Snap(_scrubFrom + steps * step, step));
            };

            cap.MouseUp += delegate
            {
                if (_scrub != row)
                {
                    return;
                }

                _scrub = null;
                cap.Capture = false;
                // Releasing the button closes the drag as one reported change.
                Finish();
            };

            _tips.SetToolTip(cap, (string.IsNullOrEmpty(row.P.Description) ? "" : row.P.Description + "\n") + "Drag left / right to change it");
        }

        // The step of a row, kept for the length of a gesture; Shift ×10, Ctrl ×0.1 for
        // non-integers.
        private double StepOf(Row row)
        {
            // The base step is computed once per property until Finish clears _stepOf, so it does
            // not grow as the value grows during a drag; the modifier keys are read on every call.
            if (_stepOf != row.P)
            {
                _stepOf = row.P;
                _step = BaseStep(row);
            }

            Keys keys = ModifierKeys;
            // A base step of 0.5 gives 5 with Shift and 0.05 with Ctrl; int rows ignore Ctrl.
            return _step * ((keys & Keys.Shift) != 0 ? 10 : 1)
                * ((keys & Keys.Control) != 0 && row.P.PropertyType != typeof(int) ? 0.1 : 1);
        }

        /// <summary>
        /// Ints and captions holding % or ° step by 1. Other values step by a 1-2-5 figure at most
        /// a twentieth of their magnitude, never below 0.01: 3.7 gives 0.185, then 0.1. A value of
        /// zero steps by 0.1.
        /// </summary>
        private double BaseStep(Row row)
        {
            if (row.P.PropertyType == typeof(int))
            {
                return 1;
            }

            string caption = row.Caption?.Text ?? "";
            if (caption.Contains("%") || caption.Contains("°"))
            {
                return 1;
            }

            double now = Math.Abs(Convert.ToDouble(row.P.GetValue(_target), CultureInfo.InvariantCulture));
            if (now < 1e-9)
            {
                return 0.1;
            }

            return Math.Max(0.01, Nice(now / 20));
        }

        internal Control Field(string displayName)
        {
            // First row with that display name; a number field yields its inner box, and no match
            // gives null.
            Control c = _fields.FirstOrDefault(f => f.P.DisplayName == displayName)?.C;
            return c is NumberField n ? n.Box : c;
        }

        internal NumberField NumberForTest(string displayName)
        {
            return _fields.FirstOrDefault(f => f.P.DisplayName == displayName)?.C as NumberField;
        }

        internal void OpenMoreForTest(bool open = true)
        {
            // The open state is stored per target type, so this opens or closes the More rows for
            // every editor of that type.
            if (_target == null) return;
            MoreOpen[_target.GetType()] = open;
            RefreshValues();
        }

        internal string[] RowsForTest(bool more)
        {
            // Rows on one side of the More toggle that apply now, whether or not the toggle is
            // open.
            return _fields.Where(f => f.More == more && Applies(f.P)).Select(f => f.P.DisplayName).ToArray();
        }

        internal string[] OfferedForTest(string displayName)
        {
            // The combo's item texts in list order, or null when the row is missing or is not a
            // combo.
            return _fields.FirstOrDefault(f => f.P.DisplayName == displayName)?.C is ComboBox box
                ? box.Items.Cast<object>().Select(i => i.ToString()).ToArray()
                : null;
        }

        // What the form shows as a row's caption today.
        internal string CaptionForTest(string displayName)
        {
            return _fields.FirstOrDefault(f => f.P.DisplayName == displayName)?.Caption?.Text;
        }

        // Whether the form shows a row today; null when there is no such row.
        internal bool? ShownForTest(string displayName)
        {
            Row row = _fields.FirstOrDefault(x => x.P.DisplayName == displayName);
            return row?.C != null ? Applies(row.P) : (bool?)null;
        }

        // The caption the target gives a row, or the property's display name.
        private string CaptionOf(PropertyDescriptor p)
        {
            // IEditorTexts may return null to fall back to the display name.
            return (_target as IEditorTexts)?.Caption(p.Name, (int)_scope) ?? p.DisplayName;
        }

        // Whether a row applies to the target as it stands: the target may rule it out, and
        // each ShowWhen condition must hold.
        private bool Applies(PropertyDescriptor p)
        {
            // With no target, every row counts as applying.
            if (_target == null)
            {
                return true;
            }

            if (_target is IEditorTexts commands && !commands.RowShown(p.Name, (int)_scope))
            {
                return false;
            }

            // A ShowWhen with no values needs the named property to equal true; with values, it
            // needs one of them. A ShowWhen naming Mode with values A and B shows the row only
            // while Mode is A or B.
            foreach (ShowWhenAttribute show in p.Attributes.OfType<ShowWhenAttribute>())
            {
                // The named property is looked up by reflection on the target type; a name not
                // found is skipped, not treated as failing.
                var other = _target.GetType().GetProperty(show.Property);
                if (other == null)
                    continue;
                object value = other.GetValue(_target);
                if (show.Values.Length == 0
                    ? !Equals(value, true)
                    : !show.Values.Any(v => Equals(v, value)))
                {
                    return false;
                }
            }

            return true;
        }

        internal void CommitForTest(string displayName)
        {
            Row row = _fields.FirstOrDefault(x => x.P.DisplayName == displayName);
            // Only text rows have anything to commit; other rows do nothing.
            TextBox box = row != null ? TextOf(row.C) : null;
            if (box != null)
            {
                Commit(row.P, box);
            }
        }

        private bool SliderRange(PropertyDescriptor p, out double min, out double max)
        {
            // Both bounds are zero when false is returned; RefreshValues passes them to the slider
            // anyway.
            min = max = 0;
            if (_target is IEditorRanges r && r.Range(p.Name, (int)_scope, out min, out max))
            {
                return true;    // the target's own range goes first
            }

            if (p.Attributes[typeof(SliderAttribute)] is SliderAttribute s)
            {
                min = s.Min;
                max = s.Max;
                return true;
            }

            return false;
        }

        private void FillValues(PropertyDescriptor p, ComboBox combo)
        {
            // Candidates come from PmpBuilder.ShownValues for the enum type. ValueOffered may drop
            // any of them except the current value, and shown texts come from
            // IEditorTexts.ValueText, falling back to EnumText.Of.
            object current = _target == null ? null : p.GetValue(_target);
            var texts = _target as IEditorTexts;
            List<EnumItem> wanted = PmpBuilder.ShownValues(p.PropertyType, null, null)
                .Cast<object>()
                .Where(v => Equals(v, current)   // the current value stays whatever the rules say
                         || ValueOffered == null || ValueOffered(p, v))
                .Select(v => new EnumItem { Value = v, Text = texts?.ValueText(p.Name, v, (int)_scope) ?? EnumText.Of(v) })
                .ToList();
            var have = combo.Items.Cast<EnumItem>().ToList();

            // Rebuilding on every refresh would drop the list while it is open or from under
            // the pointer; an unchanged candidate set keeps SelectedItem working as is.
            if (have.Count == wanted.Count && have.Zip(wanted, (a, b) => Equals(a.Value, b.Value) && a.Text == b.Text).All(x => x))
            {
                return;
            }

            // The flag is restored, not cleared, because Show calls this while _setting is already
            // raised.
            bool was = _setting;
            _setting = true;
            try
            {
                combo.Items.Clear();
                foreach (EnumItem item in wanted)
                {
                    combo.Items.Add(item);
                }
            }
            finally
            {
                _setting = was;
            }
        }

        public void RefreshValues()
        {
            // For each row: visibility from Applies and the More toggle, the caption, the slider
            // range and the value. A focused text box keeps its typing. It also counts the More
            // rows that apply, for the toggle label.
            bool more = IsMoreOpen;
            int moreLeft = 0;
            foreach (Row row in _fields)
            {
                PropertyDescriptor p = row.P;
                Control c = row.C;
                Label label = row.Caption;
                bool shown = Applies(p);
                if (row.More && shown) moreLeft++;
                bool visible = shown && (!row.More || more);   // the "More" rows ride the toggle above
                c.Visible = visible;
                if (label != null)
                {
                    label.Visible = visible;
                    string caption = CaptionOf(p);
                    // Set only when it differs, so a refresh with unchanged captions changes no
                    // label text.
                    if (label.Text != caption)
                    {
                        label.Text = caption;
                    }
                }

                if (c is NumberField n)
                {
                    bool ranged = SliderRange(p, out double min, out double max);
                    n.SetSlider(ranged, min, max);
                }

                TextBox box = TextOf(c);
                if (box == null || !box.Focused)
                {
                    Show(p, c);
                }
            }
            // "More (N)" counts the rows that apply under it; with none the toggle is hidden.
            if (_moreHead != null)
            {
                _moreHead.Visible = moreLeft > 0;
                // Closed with three applicable rows the toggle reads "▸ More  (3)"; open, it reads
                // "▾ Less  (3)".
                _moreHead.Text = (more ? "▾ Less" : "▸ More") + $"  ({moreLeft})";
            }
        }

        // A gesture ended: report the single step it became.
        private void Finish()
        {
            // Can be called with no gesture open: it always stops the timer and drops the cached
            // step, but raises ValueChanged only after a live write since the last Finish.
            // RefreshValues runs before the event so dependent rows are current.
            _settle.Stop();
            _stepOf = null;

            if (!_live)
            {
                return;
            }

            _live = false;
            RefreshValues();
            ValueChanged?.Invoke();
        }

        // 1, 2 or 5 times a power of ten, at most x.
        internal static double Nice(double x)
        {
            // 0.185 gives 0.1, 3.7 gives 2, 7 gives 5 and 12 gives 10.
            double mag = Math.Pow(10, Math.Floor(Math.Log10(x)));   // x is positive
            double q = x / mag;
            return (q >= 5 ? 5 : q >= 2 ? 2 : 1) * mag;
        }

        private static double Snap(double v, double step)
        {
            // Keeps as many decimals as the step has, from 0 to 6: a step of 0.05 gives ceil(1.30)
            // = 2, and a step of 1 or more gives 0. The epsilon keeps an exact power such as 0.1
            // at 1 decimal when Log10 comes out a hair off.
            int digits = Math.Max(0, Math.Min(6, (int)Math.Ceiling(-Math.Log10(step) - 1e-9)));
            return Math.Round(v, digits);
        }

        private void Nudge(Row row, int steps)
        {
            if (_target == null)
            {
                return;
            }

            double step = StepOf(row);
            // Steps from the value the target holds now, so repeated steps add up: 2.3 with step
            // 0.1 and steps -1 writes 2.2.
            double now = Convert.ToDouble(row.P.GetValue(_target), CultureInfo.InvariantCulture);
            WriteLive(row, Snap(now + steps * step, step));
        }

        // A live write: reaches the target now, raised to a MinValue floor; without a
        // ValueChanging listener it is reported as done at once.
        private void WriteLive(Row row, double v)
        {
            // Unlike Write, it skips IEditorTexts.Edited and writes nothing when the value is
            // unchanged. With a ValueChanging listener, _live stays set until Finish reports the
            // gesture.
            if (_target == null || row.P.IsReadOnly)
            {
                return;
            }

            if (row.P.Attributes[typeof(MinValueAttribute)] is MinValueAttribute floor)
            {
                v = Math.Max(floor.Min, v);
            }

            // Ints are rounded and floats narrowed before the comparison, so an int row at 3 given
            // 3.2 writes nothing.
            object value = row.P.PropertyType == typeof(int) ? (object)(int)Math.Round(v)
                : row.P.PropertyType == typeof(float) ? (object)(float)v
                : v;
            if (Equals(row.P.GetValue(_target), value))
            {
                return;
            }

            try
            {
                row.P.SetValue(_target, value);
            }
            catch (Exception ex)
            {
                Log.Warn("Editor", "'" + row.P.DisplayName + "' could not be set", ex);
                // On failure the target keeps its value and the control keeps its previous text.
                return;
            }

            // Only this control is updated now; other rows wait for the refresh that comes with
            // ValueChanged.
            Show(row.P, row.C);
            if (ValueChanging == null)
            {
                RefreshValues();
                ValueChanged?.Invoke();
            }
            else
            {
                _live = true;
                ValueChanging();
            }
        }

        private void Commit(PropertyDescriptor p, TextBox box)
        {
            Commit(p, box, false);
        }

        // Typed text becomes the value: parsed, raised to a MinValue floor, and written when
        // it differs; text that does not parse reverts to the value held.
        private void Commit(PropertyDescriptor p, TextBox box, bool keepTyping)
        {
            // Returns while controls are being set, with no target, and for read-only rows.
            if (_setting || _target == null || p.IsReadOnly)
            {
                return;
            }

            // Text equal to the formatted value writes nothing, so tabbing through an untouched
            // field changes nothing.
            string held = Format(p.GetValue(_target));
            if (box.Text == (box.Multiline ? NewLines(held) : held))
            {
                return;
            }

            if (!TryParse(p.PropertyType, box.Text, out object value))
            {
                Show(p, box);   // revert: shows the existing value
                return;
            }
            if (IsNumber(p.PropertyType))
            {
                // The floor is applied after parsing. For ints it is rounded up, so a MinValue of
                // 0.5 turns a typed "-2" into 1; doubles and floats take the floor as it is.
                if (p.Attributes[typeof(MinValueAttribute)] is MinValueAttribute m
                    && Convert.ToDouble(value, CultureInfo.InvariantCulture) < m.Min)
                {
                    value = p.PropertyType == typeof(int) ? (object)(int)Math.Ceiling(m.Min)
                        : p.PropertyType == typeof(float) ? (object)(float)m.Min
                        : m.Min;
                }
            }
            Finish();  // a direct commit still closes an open gesture first

            // Writes only on a real change; a parsed value equal to the held one, such as "2.50"
            // for 2.5, is only reformatted below.
            if (!Equals(value, p.GetValue(_target)))
            {
                Write(p, value);
            }

            if (!keepTyping)
            {
                Show(p, box);   // a same-value commit normalizes the typed text
            }
        }

        private void Write(PropertyDescriptor p, object value)
        {
            if (_target == null)
            {
                return;
            }
            // Every single-shot write comes here. It sets the value and tells IEditorTexts.Edited
            // the previous value when it changed. The refresh and ValueChanged below run even when
            // setting failed.
            Finish();   // a single write with a gesture in flight ends it first
            try
            {
                object before = p.GetValue(_target);
                p.SetValue(_target, value);
                if (!Equals(before, value)) (_target as IEditorTexts)?.Edited(p.Name, before, (int)_scope);
            }
            catch (Exception ex)
            {
                Log.Warn("Editor", "'" + p.DisplayName + "' could not be set", ex);
            }

            RefreshValues();   // dependent rows
            ValueChanged?.Invoke();
        }

        private void Show(PropertyDescriptor p, Control c)
        {
            // Shows the target's value with _setting raised, so the controls' change handlers do
            // not write it back.
            object v = _target == null ? null : p.GetValue(_target);
            _setting = true;
            try
            {
                switch (c)
                {
                    case CheckBox cb:
                        cb.Checked = v is bool b && b;
                        break;
                    // An editable combo shows the value as text; its list is left as it is.
                    case ComboBox combo when combo.DropDownStyle == ComboBoxStyle.DropDown:
                        combo.Text = Format(v);
                        break;
                    case ComboBox combo:
                        // The enum list is refilled first so the current value is among the items;
                        // a value missing from them leaves nothing selected.
                        FillValues(p, combo);
                        combo.SelectedItem = combo.Items.Cast<EnumItem>()
                            .FirstOrDefault(i => Equals(i.Value, v));
                        break;
                    case NumberField number:
                        number.Box.Text = Format(v);
                        // A null value puts the slider at 0.
                        number.SliderValue = v == null ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
                        break;
                    case TextBox text:
                        text.Text = text.Multiline ? NewLines(Format(v)) : Format(v);
                        break;
                }
            }
            finally
            {
                _setting = false;
            }
        }

        // A multi-line TextBox shows "\r\n" line breaks: a value is brought to that shape
        // before it is shown or compared.
        private static string NewLines(string s)
        {
            // Turns CRLF into LF first so existing pairs are not doubled: "a\r\nb\nc" becomes
            // "a\r\nb\r\nc".
            return (s ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        protected override void Dispose(bool disposing)
        {
            // The timer, tooltip provider and heading font belong to this editor; child controls
            // are disposed by the base Control.
            if (disposing)
            {
                _settle.Dispose();
                _tips.Dispose();
                _bold?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// A combo item pairing an enum value with its shown text; ToString supplies the text the
        /// combo displays.
        /// </summary>
        private sealed class EnumItem
        {
            public object Value;
            public string Text;
            public override string ToString()
            {
                return Text;
            }
        }

        /// <summary>
        /// Links a property to its caption label and field control; only property rows are Rows,
        /// never headings or the toggle.
        /// </summary>
        private sealed class Row
        {
            public PropertyDescriptor P;
            public Control C;
            public Label Caption;
            public bool More;   // shown only while "More" is open
        }
    }
}
