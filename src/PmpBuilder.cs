/*
 * Turns the public properties of model and tool types into SolidWorks PropertyManager page groups
 * and controls by reading their attributes, and then keeps each control and its property in step
 * in both directions. AddGroups, AddFieldsTo and AddUnionGroup pick properties by reflection,
 * create their controls through AddField and lay them out row by row. Each control gets a Field
 * record that ties its id to a property and to a getter for the object being edited. Apply carries
 * a control's new value to the property, converting metres to millimetres, radians to degrees or
 * by a display scale, and Refresh carries property values back, writing only what changed and
 * skipping the field being typed in. The static helpers at the end use reflection over a page
 * handler's fields to dispose its helpers and release the COM proxies it holds, once the page is
 * finished with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.ComponentModel;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    // the parameters page: one builder per page, adding fields by attribute
    internal sealed class PmpBuilder
    {
        /// <summary>
        /// The page every group is added to; controls are added through the groups, not through the
        /// page.
        /// </summary>
        private readonly PropertyManagerPage2 _page;
        /// <summary>
        /// The next id NextId hands out; every group, label and control takes one, so ids count up
        /// from the constructor's firstId.
        /// </summary>
        private int _nextId;
        private const short Left = 1;
        private const short Indent = 2;
        // visible and enabled
        private const int ControlOptions = 3;
        /// <summary>
        /// A group opens expanded with this value; AddGroups clears bit 8 to fold an unticked
        /// group, and uses 4 alone for a collapsed one, so 8 acts as the expanded bit.
        /// </summary>
        public const int GroupOptions = 12;
        // the standard reverse-direction picture of a bitmap button
        private const int ReverseBitmap = 25;
        /// <summary>
        /// The typed input made by FollowTyping; null until then and after DisposeTyping. Apply
        /// offers it text typed into number boxes.
        /// </summary>
        private TypedInput _typed;
        /// <summary>
        /// Reset to false before the typed-input callback runs numberChanged, and set to true by
        /// Apply once it gets as far as converting a value; the callback returns it, so the typed
        /// input learns whether its number was taken.
        /// </summary>
        private bool _typedTook;
        /// <summary>
        /// A second typed input set from outside; the builder only tells it which values the number
        /// boxes were given.
        /// </summary>
        public TypedInput Typing;
        /// <summary>
        /// Which control a property becomes; Classify chooses every kind except GroupCheck, which
        /// only AddGroups makes for a group's header checkbox.
        /// </summary>
        private enum Kind { Check, Length, Angle, Integer, Number, Combo, Text, Info, Toggle, GroupCheck }
        /// <summary>
        /// One record per page control, linking its id to the property it edits, the getter for the
        /// edited object and the COM controls that show it.
        /// </summary>
        private sealed class Field
        {
            /// <summary>
            /// The id events arrive with; a GroupCheck field takes its group's id, so a click on
            /// the group's checkbox finds this field.
            /// </summary>
            public int Id;
            public PropertyInfo Prop;
            /// <summary>
            /// Called on every Apply and Refresh rather than stored once, so the field follows
            /// whatever object the tool is editing at that moment.
            /// </summary>
            public Func<object> Target;
            /// <summary>
            /// The type the property was read from; On compares the edited object against it.
            /// </summary>
            public Type Owner;
            public Kind Kind;
            /// <summary>
            /// From DisplayScale: a Number value is shown multiplied by this and applied divided by
            /// it.
            /// </summary>
            public double Scale = 1;
            public object Control;
            public PropertyManagerPageLabel Label;
            public string Caption;
            /// <summary>
            /// The combo's items in order; an item's position in this array is its selection index,
            /// both when applying and when refreshing.
            /// </summary>
            public Array EnumValues;
            public bool ByName;
            /// <summary>
            /// From MinValue; used only as the lower bound of an Integer box.
            /// </summary>
            public double? Min;
            /// <summary>
            /// Gives the property to use on this object, or null when the field does not apply to
            /// it. Without ByName the object must be an instance of Owner; with ByName the object's
            /// own type must declare a property of the same name and type that is not marked
            /// unbrowsable.
            /// </summary>
            public PropertyInfo On(object target)
            {
                if (!ByName)
                {
                    return Owner.IsInstanceOfType(target) ? Prop : null;
                }
                PropertyInfo alternative = target.GetType().GetProperty(Prop.Name);
                return alternative != null && alternative.PropertyType == Prop.PropertyType
                    && (alternative.GetCustomAttribute<BrowsableAttribute>()?.Browsable ?? true)
                    ? alternative : null;
            }
        }
        // Control and Label are COM proxies released by Release(); Target and Prop belong
        // to the model and the tool and are not.
        private readonly List<Field> _fields = new List<Field>();
        // (group, fields, owner type) for showing a group and what is on it
        private readonly List<(PropertyManagerPageGroup Group, List<Field> Fields, Type Owner)> _groups
            = new List<(PropertyManagerPageGroup, List<Field>, Type)>();
        // the group made for each category
        private readonly Dictionary<string, PropertyManagerPageGroup> _byCategory = new Dictionary<string, PropertyManagerPageGroup>();
        /// <summary>
        /// Strips a trailing unit from a display name to make the caption, e.g. "Offset (mm)"
        /// becomes "Offset"; Classify still reads the full name to choose Length or Angle.
        /// </summary>
        private static readonly Regex UnitSuffix = new Regex(@"\s*\((mm|°)\)\s*$");
        // extra controls (buttons): shown while the predicate over the tool's state says so
        private readonly List<(object Control, Func<bool> Shown)> _extras = new List<(object, Func<bool>)>();
        // controls the page has hidden, so hiding and showing is only done on a change
        private readonly HashSet<object> _hidden = new HashSet<object>();
        // captions of info rows already written, so a caption is only set when it changes
        private readonly Dictionary<int, string> _captions = new Dictionary<int, string>();
        // (target, value) last written per control id, so an unchanged value is not written again
        private readonly Dictionary<int, (object Target, object Value)> _shown
            = new Dictionary<int, (object, object)>();
        // the one field the user is editing: refreshing it would move the caret
        private int _editing = -1;
        // fields are laid out by row: every field is placed where the one above it finished.
        // FirstRow is the first row used in a group.
        internal static short RowBox = 15;
        /// <summary>
        /// Heights by which each kind of control advances its group's row. These are static, so
        /// every builder shares them.
        /// </summary>
        internal static short RowCheck = 12;
        internal static short RowLabel = 11;
        internal static short RowButton = 17;
        // how far a label sits below the top of the box beside it
        internal static short LabelDrop = 2;
        /// <summary>
        /// The row the first control of a group takes while the group has no entry in _rows.
        /// </summary>
        internal static short FirstRow = 2;
        // the width of a label beside its box, in percent of the group's width
        internal static short LabelWidth = 46;
        /// <summary>
        /// The next free row of each group, advanced by Row; AddUnionGroup sets it back so that
        /// several derived types start on one row.
        /// </summary>
        private readonly Dictionary<PropertyManagerPageGroup, short> _rows = new Dictionary<PropertyManagerPageGroup, short>();

        /// <summary>
        /// Ids count up from firstId across everything this builder creates.
        /// </summary>
        public PmpBuilder(PropertyManagerPage2 page, int firstId) { _page = page; _nextId = firstId; }

        /// <summary>
        /// Returns the current id and then moves on: with firstId 100 the calls give 100, 101, 102.
        /// </summary>
        public int NextId() { return _nextId++; }

        // the group made for a category, or null
        public PropertyManagerPageGroup Group(string category)
        {
            // Only the per-category path of AddGroups fills this map, keyed by the raw category
            // text with its number, e.g. "2 Options".
            return _byCategory.TryGetValue(category, out PropertyManagerPageGroup g) ? g : null;
        }

        // the group each distinct category gives: Category("2 Options") names it "Options".
        // only restricts the categories used; singleGroup puts every field into one group.
        // target follows the tool's current object, so one page can show every member of a hierarchy
        public List<PropertyManagerPageGroup> AddGroups(
            Type type, Func<object> target, EditorScope scope, IEnumerable<string> only = null,
            string captionPrefix = "", bool expanded = true, string singleGroup = null,
            Func<PropertyInfo, bool> include = null)
        {
            // browsable, in scope and categorised properties of a kind the page can show
            List<PropertyInfo> props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && (p.GetCustomAttribute<BrowsableAttribute>()?.Browsable ?? true))
                .Where(p => include == null || include(p))
                .Where(p =>
                {
                    // A property with no Scope attribute appears in every scope; one with it needs
                    // at least one bit in common with scope.
                    ScopeAttribute s = p.GetCustomAttribute<ScopeAttribute>();
                    return s == null || (s.Scope & scope) != 0;
                })
                .Where(p => p.GetCustomAttribute<CategoryAttribute>() != null)
                .Where(p => Classify(p) != null).ToList();
            // Copied once into a list so the per-group Contains test does not enumerate the
            // caller's sequence again.
            List<string> keep = only == null ? null : only.ToList();
            // singleGroup puts every field into one group, ordered by category
            List<PropertyManagerPageGroup> created = new List<PropertyManagerPageGroup>();
            // This path makes no header checkbox, adds nothing to _byCategory and does not apply
            // only.
            if (singleGroup != null)
            {
                // Expanded groups use GroupOptions, collapsed ones 4.
                PropertyManagerPageGroup grp = (PropertyManagerPageGroup)_page.AddGroupBox(
                    NextId(), singleGroup, expanded ? GroupOptions : 4);
                // OrderBy is stable, so properties within one category keep their reflection
                // order.
                List<Field> fields = props
                    .OrderBy(p => p.GetCustomAttribute<CategoryAttribute>().Category)
                    .Select(p => AddField(grp, p, target, type)).ToList();
                _groups.Add((grp, fields, type));
                created.Add(grp);
                return created;
            }
            // Categories are ordered as strings, which is why they carry a leading number: "1
            // Shape" comes before "2 Options", though "10 X" would sort ahead of "2 Y".
            foreach (IGrouping<string, PropertyInfo> g in props.GroupBy(p =>
                         p.GetCustomAttribute<CategoryAttribute>().Category).OrderBy(g => g.Key))
            {
                if (keep != null && !keep.Contains(g.Key))
                {
                    continue;
                }
                // Leading digits and spaces are removed: "2 Options" gives "Options", after
                // captionPrefix.
                string caption = captionPrefix + Regex.Replace(g.Key, @"^\d+\s*", "");
                // a writable bool marked GroupToggle becomes the group's own checkbox
                PropertyInfo head = g.FirstOrDefault(p =>
                    p.PropertyType == typeof(bool) && p.CanWrite
                    && p.GetCustomAttribute<GroupToggleAttribute>() != null);
                // the long optional groups open collapsed
                bool folded = Folded(caption);
                int opt = expanded && !folded ? GroupOptions : 4;
                bool ticked = false;
                if (head != null)
                {
                    // Bit 1 gives the group a checkbox in its header.
                    opt |= 1; // with a checkbox
                    try
                    {
                        // The tick is read once here to choose how the group opens; a null holder,
                        // a holder of another type or a failing getter leave it unticked.
                        object holder = target();
                        ticked = holder != null && type.IsInstanceOfType(holder) && (bool)head.GetValue(holder);
                    }
                    catch (Exception)
                    {
                    }
                    if (!ticked)
                    {
                        // Clearing bit 8 folds the group even when expanded was asked for.
                        opt &= ~8; // an unticked group opens collapsed
                    }
                }
                // Taken before the group is made because the header field reuses it as its own id.
                int gid = NextId();
                PropertyManagerPageGroup grp = (PropertyManagerPageGroup)_page.AddGroupBox(gid, caption, opt);
                List<Field> fields = new List<Field>();
                if (head != null)
                {
                    // The field's control is the group itself, which Refresh ticks and CheckShown
                    // reads.
                    Field tick = new Field { Id = gid, Prop = head, Target = target, Owner = type,
                        Kind = Kind.GroupCheck, Control = grp, Caption = caption };
                    _fields.Add(tick);
                    fields.Add(tick);
                }
                // Every other property becomes a row of its own, in reflection order.
                foreach (PropertyInfo p in g)
                {
                    if (p != head)
                    {
                        fields.Add(AddField(grp, p, target, type));
                    }
                }
                _groups.Add((grp, fields, type));
                // A later call with the same category replaces the earlier group here, though both
                // stay in _groups.
                _byCategory[g.Key] = grp;
                created.Add(grp);
            }
            return created;
        }

        // fields for properties given by name rather than by attribute, added to an existing group
        public void AddFieldsTo(PropertyManagerPageGroup group, Type type, Func<object> target,
                                params string[] names)
        {
            // Names are handled in order: an unknown name throws ArgumentException after the names
            // before it have already made their controls, and a property of a kind Classify
            // rejects makes AddField throw.
            List<Field> fields = names.Select(n =>
                AddField(group, type.GetProperty(n, BindingFlags.Public | BindingFlags.Instance)
                    ?? throw new ArgumentException(type.Name + " has no property " + n), target, type)).ToList();
            // Registered with type as owner, so Refresh shows these fields only while the target
            // is of that type; an existing group gets a second entry of its own.
            _groups.Add((group, fields, type));
        }

        // an enum's members in their declared order, less those named in hide and those
        // marked not browsable unless named in also
        public static Array ShownValues(Type enumType, string[] also = null, string[] hide = null)
        {
            // A value named in hide is always removed. Otherwise it stays when named in also, or
            // when its enum field is not marked Browsable(false), since && binds tighter than ||.
            object[] values = Enum.GetValues(enumType).Cast<object>()
                .Where(v => hide == null || !hide.Contains(v.ToString()))
                .Where(v => also != null && also.Contains(v.ToString())
                    || enumType.GetField(v.ToString())?.GetCustomAttribute<BrowsableAttribute>()?.Browsable != false)
                .ToArray();
            // The result is an array of the enum type in the filtered order, not an array of
            // object.
            Array result = Array.CreateInstance(enumType, values.Length);
            for (int i = 0; i < values.Length; i++)
            {
                result.SetValue(values[i], i);
            }
            return result;
        }

        // groups that open collapsed
        private static bool Folded(string caption)
        {
            // An exact match on the full caption.
            return caption == "Quality" || caption == "Paint map";
        }

        // the standard picture a number box shows for the dimension it names
        private static swControlBitmapLabelType_e Picture(PagePicture p)
        {
            // Any picture not listed shows the linear-distance picture.
            switch (p)
            {
                case PagePicture.Thickness: return swControlBitmapLabelType_e.swBitmapLabel_Thickness1;
                case PagePicture.Depth: return swControlBitmapLabelType_e.swBitmapLabel_Depth;
                case PagePicture.Width: return swControlBitmapLabelType_e.swBitmapLabel_Width;
                case PagePicture.Angle: return swControlBitmapLabelType_e.swBitmapLabel_AngularDistance;
                default: return swControlBitmapLabelType_e.swBitmapLabel_LinearDistance;
            }
        }

        // the tool's icon beside the page's title
        public static void TitleIcon(PropertyManagerPage2 page, int icon)
        {
            // A missing icon set leaves the default title; a failure is logged rather than thrown,
            // so the page still opens.
            try
            {
                string[] icons = AddIn.IconFiles(icon);
                if (icons != null && icons.Length > 0)
                {
                    page.SetTitleBitmap2(icons[0]);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("PropertyManager", "the title icon could not be set", ex);
            }
        }

        // a face-selection box shows the select-face picture
        public static void FacePicture(object box)
        {
            // The same as BoxPicture with the select-face picture.
            BoxPicture(box, swControlBitmapLabelType_e.swBitmapLabel_SelectFace);
        }

        // a standard picture beside a selection box
        public static void BoxPicture(object box, swControlBitmapLabelType_e picture)
        {
            // The cast or the call can fail on an object that is not a page control; the failure
            // is only logged.
            try
            {
                ((PropertyManagerPageControl)box).SetStandardPictureLabel((int)picture);
            }
            catch (Exception ex)
            {
                Log.Warn("PropertyManager", "a selection box's icon could not be set", ex);
            }
        }

        /// <summary>
        /// Picks a control kind from the property type, or null to leave the property out. Text
        /// becomes a textbox, or a label when read-only; every other read-only type is dropped. A
        /// double whose display name ends in "(mm)" is a Length, one ending in "(°)" an Angle, any
        /// other a plain Number.
        /// </summary>
        private static Kind? Classify(PropertyInfo p)
        {
            Type t = p.PropertyType;
            // ReadOnly(true) counts as read-only even when the property has a setter.
            bool readOnly = !p.CanWrite || (p.GetCustomAttribute<ReadOnlyAttribute>()?.IsReadOnly ?? false);
            if (t == typeof(string))
            {
                return readOnly ? Kind.Info : Kind.Text;
            }
            if (readOnly) // a read-only value other than text is left out
            {
                return null;
            }
            if (t == typeof(bool))
            {
                return p.GetCustomAttribute<AsReverseButtonAttribute>() != null ? Kind.Toggle : Kind.Check;
            }
            if (t.IsEnum)
            {
                return Kind.Combo;
            }
            if (t == typeof(int))
            {
                return Kind.Integer;
            }
            if (t == typeof(double))
            {
                string name = p.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? p.Name;
                return name.EndsWith("(mm)") ? Kind.Length : name.EndsWith("(°)") ? Kind.Angle : Kind.Number;
            }
            return null; // unhandled: left out of the page
        }

        /// <summary>
        /// Creates a property's controls in the group, lays them out and records the Field. A label
        /// takes its id before the control, so Field.Id is always the control's id.
        /// Classify(...).Value throws InvalidOperationException for an unsupported property, so
        /// callers filter first.
        /// </summary>
        private Field AddField(PropertyManagerPageGroup group, PropertyInfo p, Func<object> target, Type owner)
        {
            string displayName = p.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? p.Name;
            string desc = p.GetCustomAttribute<DescriptionAttribute>()?.Description ?? "";
            Field f = new Field
            {
                Prop = p,
                Target = target,
                Owner = owner,
                Kind = Classify(p).Value,
                Caption = UnitSuffix.Replace(displayName, ""),
                Scale = p.GetCustomAttribute<DisplayScaleAttribute>()?.Factor ?? 1,
                Min = p.GetCustomAttribute<MinValueAttribute>()?.Min
            };
            switch (f.Kind)
            {
                case Kind.Check:
                    // A checkbox carries its own caption, so it needs no label and takes a
                    // checkbox-height row.
                    f.Id = NextId();
                    f.Control = group.AddControl2(f.Id,
                        (short)swPropertyManagerPageControlType_e.swControlType_Checkbox,
                        f.Caption, Left,
                        ControlOptions, desc);
                    Place(group, f.Control, RowCheck);
                    break;
                case Kind.Info:
                    // read-only text: a label whose caption carries the value
                    f.Id = NextId();
                    f.Control = group.AddControl2(f.Id,
                        (short)swPropertyManagerPageControlType_e.swControlType_Label,
                        f.Caption, Left,
                        ControlOptions, desc);
                    Place(group, f.Control, RowLabel);
                    break;
                case Kind.Toggle:
                    // a checkable reverse button with its caption in a label beside it
                    f.Id = NextId();
                    PropertyManagerPageBitmapButton toggle =
                        (PropertyManagerPageBitmapButton)group.AddControl2(f.Id,
                            (short)swPropertyManagerPageControlType_e.swControlType_CheckableBitmapButton,
                            f.Caption, Left,
                            ControlOptions, desc);
                    try
                    {
                        // A failure here leaves the button without its picture; the button still
                        // works.
                        toggle.SetStandardBitmaps(ReverseBitmap);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("PropertyManager", "the reverse button's bitmap could not be set", ex);
                    }
                    f.Control = toggle;
                    f.Label = (PropertyManagerPageLabel)group.AddControl2(NextId(),
                        (short)swPropertyManagerPageControlType_e.swControlType_Label, f.Caption, Left,
                        ControlOptions, desc);
                    // A COMException while placing leaves the controls where the page puts them.
                    try
                    {
                        PropertyManagerPageControl tc = (PropertyManagerPageControl)toggle;
                        short row = Row(group, RowButton);
                        if (row >= 0)
                        {
                            tc.Top = row;
                            ((PropertyManagerPageControl)f.Label).Top = (short)(row + 4);
                        }
                        ((PropertyManagerPageControl)f.Label).Left = 20;
                        ((PropertyManagerPageControl)f.Label).Width = 78;
                    }
                    catch (COMException)
                    {
                    }
                    break;
                case Kind.Combo:
                    // The label is made first so that it takes the earlier id and sits beside the
                    // combo.
                    f.Label = (PropertyManagerPageLabel)group.AddControl2(NextId(),
                        (short)swPropertyManagerPageControlType_e.swControlType_Label, f.Caption, Left,
                        ControlOptions, desc);
                    f.Id = NextId();
                    PropertyManagerPageCombobox combo = (PropertyManagerPageCombobox)group.AddControl2(f.Id,
                        (short)swPropertyManagerPageControlType_e.swControlType_Combobox, f.Caption, Indent,
                        ControlOptions, desc);
                    // the enum's shown values, extended by [AlsoValues] and narrowed by [HideValues]
                    f.EnumValues = ShownValues(p.PropertyType,
                        p.GetCustomAttribute<AlsoValuesAttribute>()?.Names,
                        p.GetCustomAttribute<HideValuesAttribute>()?.Names);
                    // A holder of the owner type that implements IPageChoices narrows the list to
                    // what it offers. This is decided once at build time, and the list is not
                    // rebuilt later.
                    IPageChoices choices = owner.IsInstanceOfType(target()) ? target() as IPageChoices : null;
                    if (choices != null)
                    {
                        // only the values the holder offers, and always the one it holds
                        object has = p.GetValue(target());
                        // The held value stays even when not offered, so Refresh can still find
                        // its index.
                        object[] offered = f.EnumValues.Cast<object>()
                            .Where(v => Equals(v, has) || choices.Offered(p.Name, v)).ToArray();
                        Array kept = Array.CreateInstance(p.PropertyType, offered.Length);
                        for (int i = 0; i < offered.Length; i++)
                        {
                            kept.SetValue(offered[i], i);
                        }
                        f.EnumValues = kept;
                    }
                    // AddItems takes the array of item texts boxed as one object; the text comes
                    // from the holder when it supplies one, else from EnumText.
                    combo.AddItems(
                        ((object)f.EnumValues.Cast<object>().Select(v => choices?.ChoiceText(p.Name, v) ?? EnumText.Of(v)).ToArray()));
                    f.Control = combo;
                    SideBySide(group, f.Label, f.Control);
                    break;
                case Kind.Text:
                    f.Label = (PropertyManagerPageLabel)group.AddControl2(NextId(),
                        (short)swPropertyManagerPageControlType_e.swControlType_Label, f.Caption, Left,
                        ControlOptions, desc);
                    f.Id = NextId();
                    f.Control = group.AddControl2(f.Id,
                        (short)swPropertyManagerPageControlType_e.swControlType_Textbox, f.Caption, Indent,
                        ControlOptions, desc);
                    SideBySide(group, f.Label, f.Control);
                    break;
                default: // Length / Number / Angle / Integer
                    // Number boxes: Length, Angle and Integer set unit-aware ranges, and
                    // everything else is a unitless double.
                    PictureLabelAttribute pic = p.GetCustomAttribute<PictureLabelAttribute>();
                    // with a picture the label sits above the box; without, beside it
                    f.Label = (PropertyManagerPageLabel)group.AddControl2(NextId(),
                        (short)swPropertyManagerPageControlType_e.swControlType_Label, f.Caption, Left,
                        ControlOptions, desc);
                    if (pic != null)
                    {
                        // With a picture the label takes a row of its own above the box.
                        Place(group, f.Label, RowLabel);
                    }
                    f.Id = NextId();
                    PropertyManagerPageNumberbox nb = (PropertyManagerPageNumberbox)group.AddControl2(f.Id,
                        (short)swPropertyManagerPageControlType_e.swControlType_Numberbox, f.Caption, Indent,
                        ControlOptions, pic == null ? desc : f.Caption + (desc.Length > 0 ? ": " + desc : ""));
                    switch (f.Kind)
                    {
                        case Kind.Length:
                            // The box works in metres, and Apply converts to millimetres: the
                            // range is ±100 m, one step 0.0001 m (0.1 mm), a fast step 1 mm, a
                            // slow step 0.01 mm.
                            nb.SetRange2((int)swNumberBoxUnitType_e.swNumberBox_Length,
                                -100, 100, true, 0.0001, 0.001, 0.00001);
                            break;
                        case Kind.Angle:
                            // In radians: ±20π is ±3600°, with a step of 1°, a fast step of 15°
                            // and a slow step of 0.1°.
                            nb.SetRange2((int)swNumberBoxUnitType_e.swNumberBox_Angle,
                                -20 * Math.PI, 20 * Math.PI, true, Math.PI / 180, 15 * Math.PI / 180, Math.PI / 1800);
                            break;
                        case Kind.Integer:
                            // The lower bound is the property's MinValue when it has one, else
                            // -1000000.
                            nb.SetRange2((int)swNumberBoxUnitType_e.swNumberBox_UnitlessInteger,
                                f.Min ?? -1000000, 1000000, true, 1, 10, 1);
                            break;
                        default: // a bare number, its steps following the display scale
                            // Coarse steps for scaled values: with a scale of 100, steps are 1, 10
                            // and 0.1 of the shown number; below 10 they are 0.1, 1 and 0.01.
                            if (f.Scale >= 10)
                            {
                                nb.SetRange2((int)swNumberBoxUnitType_e.swNumberBox_UnitlessDouble,
                                    -1000000, 1000000, true, 1, 10, 0.1);
                            }
                            else
                            {
                                nb.SetRange2((int)swNumberBoxUnitType_e.swNumberBox_UnitlessDouble,
                                    -1000000, 1000000, true, 0.1, 1, 0.01);
                            }
                            break;
                    }
                    f.Control = nb;
                    if (pic == null)
                    {
                        SideBySide(group, f.Label, f.Control);
                    }
                    else
                    {
                        try
                        {
                            ((PropertyManagerPageControl)nb).SetStandardPictureLabel((int)Picture(pic.Picture));
                        }
                        catch (Exception ex)
                        {
                            Log.Warn("PropertyManager", "a picture label could not be set", ex);
                        }
                        Place(group, nb, RowBox);
                    }
                    break;
            }
            // Every kind ends up in _fields, which Apply, NumberField, Pressed, Owns and IdOf
            // search by id.
            _fields.Add(f);
            return f;
        }

        // one group for the properties of a common base and of several derived types; each
        // derived type's fields start on the same row, since only the current type's are shown
        public PropertyManagerPageGroup AddUnionGroup(string caption, Type commonBase, IEnumerable<Type> types,
                                                      Func<object> target, EditorScope scope)
        {
            // With declaredOnly, a derived type contributes only the properties it declares
            // itself, so inherited ones appear once, under the common base.
            IEnumerable<PropertyInfo> Props(Type t, bool declaredOnly)
            {
                BindingFlags flags = BindingFlags.Public | BindingFlags.Instance
                    | (declaredOnly ? BindingFlags.DeclaredOnly : BindingFlags.Default);
                return t.GetProperties(flags)
                    .Where(x => x.CanRead && (x.GetCustomAttribute<BrowsableAttribute>()?.Browsable ?? true))
                    .Where(x =>
                    {
                        ScopeAttribute s = x.GetCustomAttribute<ScopeAttribute>();
                        return s == null || (s.Scope & scope) != 0;
                    })
                    .Where(x => x.GetCustomAttribute<CategoryAttribute>() != null && Classify(x) != null)
                    .OrderBy(x => x.GetCustomAttribute<CategoryAttribute>().Category);
            }

            PropertyManagerPageGroup group = (PropertyManagerPageGroup)_page.AddGroupBox(NextId(), caption, GroupOptions);
            List<Field> fields = new List<Field>();
            // Base properties are added first with commonBase as owner, so they show for any
            // derived object.
            foreach (PropertyInfo p in Props(commonBase, false))
            {
                fields.Add(AddField(group, p, target, commonBase));
            }
            // The row just below the base fields, where each derived type's fields begin.
            short start = _rows.TryGetValue(group, out short r) ? r : FirstRow;
            foreach (Type t in types)
            {
                // Each type restarts at the same row, so their fields overlap on the page;
                // Field.On returns null for an object of another type, and Refresh hides those
                // fields.
                _rows[group] = start;
                foreach (PropertyInfo p in Props(t, true))
                {
                    fields.Add(AddField(group, p, target, t));
                }
            }
            // No owner type: Refresh shows this group whenever the target is not null, and each
            // field decides its own visibility.
            _groups.Add((group, fields, null));
            return group;
        }

        // numbers typed into the model's own input reach numberChanged; a value it applies is
        // reported back through Apply
        public void FollowTyping(ModelDoc2 doc, Action<int, double> numberChanged)
        {
            // A second call replaces the earlier typed input after disposing it.
            _typed?.Dispose();
            // The callback reports to the typed input whether numberChanged, which in turn calls
            // Apply, reached the point of writing a value.
            _typed = new TypedInput(doc, (id, value) =>
            {
                _typedTook = false;
                numberChanged(id, value);
                return _typedTook;
            });
        }

        public int TypedApplied => _typed?.Applied ?? 0;

        // the control id of the field for a property, or -1
        public int IdOf(string property)
        {
            // The first field whose property has that name, or -1 when there is none.
            return _fields.FirstOrDefault(x => x.Prop?.Name == property)?.Id ?? -1;
        }

        internal void DisposeTyping()
        {
            _typed?.Dispose();
            _typed = null;
        }

        private static bool IsNumber(Kind k)
        {
            return k == Kind.Length || k == Kind.Angle || k == Kind.Integer || k == Kind.Number;
        }

        /// <summary>
        /// Doubles are compared through TypedState.Same; everything else is compared with Equals.
        /// </summary>
        private static bool SameValue(object a, object b)
        {
            if (a is double x && b is double y)
            {
                return TypedState.Same(x, y);
            }
            return Equals(a, b);
        }

        // from the page to the model: a control's new value written to its property, in the
        // property's units. Returns false where nothing was applied.
        public bool Apply(int id, object value)
        {
            // An id not made by this builder returns false, which tells the caller nothing was
            // applied.
            Field f = _fields.FirstOrDefault(x => x.Id == id);
            if (f == null)
            {
                return false;
            }
            // A string arriving for a non-text field is text typed into a number box. With no
            // typed input it is treated as handled; otherwise a number box's text goes to the
            // typed input with the box's unit and range, and false is returned because nothing was
            // written yet.
            if (value is string text && f.Kind != Kind.Text)
            {
                // text typed into a number box goes to the typed input
                if (_typed == null)
                {
                    return true;
                }
                if (NumberField(id, out TypedInput.Unit unit, out double min, out double max))
                {
                    _typed.Offer(id, text, unit, min, max);
                }
                return false;
            }
            // A null holder, or a field that does not apply to it, returns true as if handled, so
            // the event goes no further.
            object holder = f.Target();
            PropertyInfo prop = holder == null ? null : f.On(holder);
            if (prop == null)
            {
                return true;
            }
            // Asked before conversion, in the box's own units, whether the typed input has already
            // committed this number.
            bool committed = _typed != null && IsNumber(f.Kind) && _typed.Committed(id, Convert.ToDouble(value));
            // Set before the kind checks, so a later early return, such as an out-of-range combo
            // index, still counts as taken.
            _typedTook = true;
            object converted;
            switch (f.Kind)
            {
                case Kind.Check:
                case Kind.Toggle:
                case Kind.GroupCheck:
                    converted = (bool)value;
                    break;
                case Kind.Length:
                    // Metres to millimetres: 0.0025 becomes 2.5.
                    converted = Convert.ToDouble(value) * 1000d;
                    break;
                case Kind.Angle:
                    // Radians to degrees: π/4 becomes 45.
                    converted = Convert.ToDouble(value) * 180d / Math.PI;
                    break;
                case Kind.Integer:
                    // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
                    converted = (int)Math.Round(Convert.ToDouble(value));
                    break;
                case Kind.Number:
                    // Undoes the display scale: 50 in the box with a scale of 100 stores 0.5.
                    converted = Convert.ToDouble(value) / f.Scale;
                    break;
                case Kind.Combo:
                    int index = Convert.ToInt32(value);
                    // An index outside the item list, such as -1 for no selection, changes
                    // nothing.
                    if (index < 0 || index >= f.EnumValues.Length)
                    {
                        return true;
                    }
                    converted = f.EnumValues.GetValue(index);
                    break;
                case Kind.Text:
                    converted = value as string ?? "";
                    break;
                default:
                    return true;
            }
            // A value the typed input already committed and that the property already holds is not
            // written again, and false reports nothing applied.
            if (committed && SameValue(prop.GetValue(holder), converted))
            {
                return false;
            }
            prop.SetValue(holder, converted);
            // Recording what was written stops the next Refresh from writing the same value back
            // into the control.
            _shown[f.Id] = (holder, converted);
            // Number and text fields are marked as being edited, so Refresh leaves them alone
            // until EndEdit or Invalidate; a click control has no caret to disturb.
            if (f.Kind != Kind.Check && f.Kind != Kind.Combo && f.Kind != Kind.Toggle && f.Kind != Kind.GroupCheck)
            {
                _editing = f.Id;
            }
            return true;
        }

        // whether a control is a number box, with the unit and range of its values
        public bool NumberField(int id, out TypedInput.Unit unit, out double min, out double max)
        {
            // The defaults match the ±1000000 range given to Number boxes.
            unit = TypedInput.Unit.Plain;
            min = -1000000;
            max = 1000000;
            Field f = _fields.FirstOrDefault(x => x.Id == id);
            if (f == null)
            {
                return false;
            }
            switch (f.Kind)
            {
                case Kind.Length:
                    unit = TypedInput.Unit.Length;
                    min = -100;
                    max = 100;
                    return true;
                case Kind.Angle:
                    unit = TypedInput.Unit.Angle;
                    min = -20 * Math.PI;
                    max = 20 * Math.PI;
                    return true;
                case Kind.Integer:
                    unit = TypedInput.Unit.Integer;
                    // Integer keeps the default maximum of 1000000; the minimum follows MinValue,
                    // as in the box's range.
                    min = f.Min ?? -1000000;
                    return true;
                case Kind.Number:
                    return true;
                default:
                    return false;
            }
        }

        // whether a control is a reverse button, and its pressed state
        public bool Pressed(int id, out bool on)
        {
            // Only Toggle fields count; a failing read is logged and reported as not a reverse
            // button.
            on = false;
            Field f = _fields.FirstOrDefault(x => x.Id == id && x.Kind == Kind.Toggle);
            if (f == null)
            {
                return false;
            }
            try
            {
                on = ((PropertyManagerPageBitmapButton)f.Control).Checked;
            }
            catch (Exception ex)
            {
                Log.Warn("PropertyManager", "a reverse button could not be read", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Also true for a group id that carries a header checkbox.
        /// </summary>
        public bool Owns(int id)
        {
            return _fields.Any(f => f.Id == id);
        }

        // places a label and its box side by side on one row
        private void SideBySide(PropertyManagerPageGroup group, object label, object control)
        {
            // Widths are percentages of the group: the label takes 46, the box starts at 48 (46 +
            // 2) and is 50 wide (100 - 46 - 4). The label sits LabelDrop below the box's top on
            // one RowBox row.
            try
            {
                PropertyManagerPageControl l = (PropertyManagerPageControl)label;
                PropertyManagerPageControl b = (PropertyManagerPageControl)control;
                short top = Row(group, RowBox);
                if (top >= 0)
                {
                    l.Top = (short)(top + LabelDrop);
                    b.Top = top;
                }
                l.Width = LabelWidth;
                b.Left = (short)(LabelWidth + 2);
                b.Width = (short)(100 - LabelWidth - 4);
            }
            catch (COMException)
            {
            }
        }

        // advances a group's row by one control's height: each control is
        // placed where the one above it finished
        private short Row(PropertyManagerPageGroup group, short height)
        {
            // Returns the group's current row and moves it down by height: from FirstRow 2, a
            // checkbox gets row 2 and leaves 14, and the next box gets 14 and leaves 29.
            short row = _rows.TryGetValue(group, out short r) ? r : FirstRow;
            _rows[group] = (short)(row + height);
            return row;
        }

        public void Place(PropertyManagerPageGroup group, object control, short height)
        {
            try
            {
                short row = Row(group, height);
                // A sum beyond the range of short turns negative, and a negative row leaves Top
                // unset.
                if (row >= 0)
                {
                    ((PropertyManagerPageControl)control).Top = row;
                }
            }
            catch (COMException)
            {
            }
        }

        // from the model to the page: shows and hides groups and fields, and writes only
        // values that changed. The field the user is editing is left alone.
        public void Refresh()
        {
            // Extra controls are updated first, and then every registered group in order.
            RefreshExtras();
            foreach ((PropertyManagerPageGroup group, List<Field> fields, Type owner) in _groups)
            {
                // a group with an owner type is shown only while the target is of that type
                object holder = fields.Count > 0 ? fields[0].Target() : null;
                // Groups with an owner type show only while the target is an instance of it;
                // groups without one only need a target.
                bool active = holder != null && (owner == null || owner.IsInstanceOfType(holder));
                if (owner != null)
                {
                    // SetVisible acts only on a change; hiding the group hides everything on it.
                    SetVisible(group, active, () => group.Visible = active);
                    // a hidden group hides its contents too
                }
                // The fields of an inactive owned group are neither shown nor written.
                if (!active && owner != null)
                {
                    continue;
                }
                foreach (Field f in fields)
                {
                    PropertyInfo p = holder == null ? null : f.On(holder);
                    // A field shows when it applies to the holder and all its ShowWhen conditions
                    // hold.
                    bool shown = p != null && Visible(p, holder);
                    if (f.Kind == Kind.GroupCheck)
                    {
                        // This field's control is the group, whose visibility is set above, so
                        // only its tick is written.
                        shown = p != null; // the group stays visible for its header tick
                    }
                    else
                    {
                        SetVisible(f.Control, shown, () => ((PropertyManagerPageControl)f.Control).Visible = shown);
                    }
                    if (f.Label != null)
                    {
                        SetVisible(f.Label, shown, () => ((PropertyManagerPageControl)f.Label).Visible = shown);
                    }
                    // A hidden field keeps its last value, and the field being typed in is skipped
                    // so the caret stays put.
                    if (!shown || f.Id == _editing)
                    {
                        continue;
                    }
                    object value = p.GetValue(holder);
                    // Skipped only when the same holder instance, compared by reference, still has
                    // an equal value, so switching to another object rewrites even equal values.
                    if (_shown.TryGetValue(f.Id, out (object Target, object Value) prior)
                        && prior.Target == holder && Equals(prior.Value, value))
                    {
                        continue;
                    }
                    _shown[f.Id] = (holder, value);
                    switch (f.Kind)
                    {
                        case Kind.Check: Try(() => ((PropertyManagerPageCheckbox)f.Control).Checked = (bool)value); break;
                        case Kind.Toggle: Try(() => ((PropertyManagerPageBitmapButton)f.Control).Checked = (bool)value); break;
                        case Kind.GroupCheck: Try(() => ((PropertyManagerPageGroup)f.Control).Checked = (bool)value); break;
                        case Kind.Length:
                            // Millimetres to metres: 2.5 is shown as 0.0025.
                            Try(() => ((PropertyManagerPageNumberbox)f.Control).Value = (double)value / 1000d);
                            Wrote(f.Id, (double)value / 1000d);
                            break;
                        case Kind.Angle:
                            Try(() => ((PropertyManagerPageNumberbox)f.Control).Value = (double)value * Math.PI / 180d);
                            Wrote(f.Id, (double)value * Math.PI / 180d);
                            break;
                        case Kind.Integer:
                            Try(() => ((PropertyManagerPageNumberbox)f.Control).Value = (int)value);
                            Wrote(f.Id, (int)value);
                            break;
                        case Kind.Number:
                            Try(() => ((PropertyManagerPageNumberbox)f.Control).Value = (double)value * f.Scale);
                            Wrote(f.Id, (double)value * f.Scale);
                            break;
                        // The selection is the value's position in EnumValues, which is -1 when
                        // the list does not hold it.
                        case Kind.Combo: Try(() => ((PropertyManagerPageCombobox)f.Control).CurrentSelection = (short)Array.IndexOf(f.EnumValues, value)); break;
                        case Kind.Text: Try(() => ((PropertyManagerPageTextbox)f.Control).Text = (string)value ?? ""); break;
                        case Kind.Info:
                            // an empty value shows a dash, a long one its last 47 characters
                            string s = value as string; if (string.IsNullOrEmpty(s)) { s = "—"; } else if (s.Length > 48) { s = "…" + s.Substring(s.Length - 47); }
                            string caption =
                                f.Caption + ": " + s;
                            // The caption is set only when the text differs from the last one
                            // written for this id.
                            if (!_captions.TryGetValue(f.Id, out string was) || was != caption)
                            {
                                Try(() => ((PropertyManagerPageLabel)f.Control).Caption = caption);
                                _captions[f.Id] = caption;
                            }
                            break;
                    }
                }
            }
        }

        // tells the typed inputs the value a number box was given, in the box's units
        private void Wrote(int id, double value)
        {
            // Both typed inputs get the value in box units, metres or radians for those kinds.
            _typed?.Wrote(id, value);
            Typing?.Wrote(id, value);
        }

        // compares each shown control with its property and reports where they differ
        internal string CheckShown()
        {
            int fields = 0;
            List<string> wrong = new List<string>();
            foreach ((PropertyManagerPageGroup group, List<Field> members, Type owner) in _groups)
            {
                object target = members.Count > 0 ? members[0].Target() : null;
                if (target == null || (owner != null && !owner.IsInstanceOfType(target)))
                {
                    continue;
                }
                // If Expanded cannot be read the group counts as expanded.
                bool expanded = true;
                try
                {
                    expanded = group.Expanded;
                }
                catch (Exception)
                {
                }
                foreach (Field field in members)
                {
                    PropertyInfo info = field.On(target);
                    if (info == null)
                    {
                        continue;
                    }
                    fields++;
                    bool shown = Visible(info, target);
                    if (field.Kind == Kind.GroupCheck)
                    {
                        try
                        {
                            if (((PropertyManagerPageGroup)field.Control).Checked != (bool)info.GetValue(target))
                            {
                                wrong.Add(field.Caption + ": tick differs");
                            }
                        }
                        catch (Exception)
                        {
                        }
                        continue;
                    }
                    bool visible;
                    try
                    {
                        visible = ((PropertyManagerPageControl)field.Control).Visible;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    // Visibility is checked only in an expanded group; a collapsed one still has
                    // its shown values compared.
                    if (expanded && visible != shown)
                    {
                        wrong.Add($"{field.Caption} visible {visible} (should be {shown})");
                    }
                    else if (shown)
                    {
                        object value = info.GetValue(target);
                        string differs = null;
                        try
                        {
                            switch (field.Kind)
                            {
                                case Kind.Check:
                                    if (((PropertyManagerPageCheckbox)field.Control).Checked != (bool)value)
                                    {
                                        differs = "checked";
                                    }
                                    break;
                                case Kind.Toggle:
                                    if (((PropertyManagerPageBitmapButton)field.Control).Checked != (bool)value)
                                    {
                                        differs = "pressed";
                                    }
                                    break;
                                case Kind.Length:
                                    if (Math.Abs(((PropertyManagerPageNumberbox)field.Control).Value - (double)value / 1000d) > 1e-9)
                                    {
                                        differs = "value";
                                    }
                                    break;
                                case Kind.Angle:
                                    if (Math.Abs(((PropertyManagerPageNumberbox)field.Control).Value - (double)value * Math.PI / 180d) > 1e-9)
                                    {
                                        differs = "value";
                                    }
                                    break;
                                case Kind.Integer:
                                    if (Math.Abs(((PropertyManagerPageNumberbox)field.Control).Value - (int)value) > 1e-9)
                                    {
                                        differs = "value";
                                    }
                                    break;
                                case Kind.Number:
                                    if (Math.Abs(((PropertyManagerPageNumberbox)field.Control).Value - (double)value * field.Scale) > 1e-9)
                                    {
                                        differs = "value";
                                    }
                                    break;
                                case Kind.Combo:
                                    if (((PropertyManagerPageCombobox)field.Control).CurrentSelection
                                        != Array.IndexOf(field.EnumValues, value))
                                    {
                                        differs = "selection";
                                    }
                                    break;
                            }
                        }
                        catch (Exception)
                        {
                        }
                        if (differs != null)
                        {
                            wrong.Add(field.Caption + ": " + differs + " differs");
                        }
                    }
                }
            }
            // For example "12 fields, 1 wrong: Depth: value differs", or "12 fields, 0 wrong" when
            // nothing differs.
            return $"{fields} fields, {wrong.Count} wrong" + (wrong.Count > 0 ? ": " + string.Join("; ", wrong) : "");
        }

        // an extra control (a button), shown while the predicate holds
        public void ShowWhile(object control, Func<bool> shown)
        {
            // Extras are not released by Release; they are only shown or hidden on each Refresh.
            _extras.Add((control, shown));
        }

        /// <summary>
        /// A rule that throws is logged and leaves its control as it was.
        /// </summary>
        private void RefreshExtras()
        {
            foreach ((object control, Func<bool> shown) in _extras)
            {
                bool v;
                try
                {
                    v = shown();
                }
                catch (Exception ex)
                {
                    Log.Warn("PropertyManager", "a visibility rule failed", ex);
                    continue;
                }
                SetVisible(control, v, () => ((PropertyManagerPageControl)control).Visible = v);
            }
        }

        // records which controls are hidden, and shows or hides one only on a change
        private void SetVisible(object item, bool visible, Action set)
        {
            // Nothing is recorded as hidden at first, so a request to show a control never hidden
            // does nothing, while a request to hide it always acts.
            if (_hidden.Contains(item) != visible)  // already in that state
            {
                return;
            }
            // Try logs a COM failure, and the new state is recorded even then.
            Try(set);
            if (visible)
            {
                _hidden.Remove(item);
            }
            else
            {
                _hidden.Add(item);
            }
        }

        /// <summary>
        /// Clearing _shown drops every record of what was written, and the editing mark goes too.
        /// </summary>
        public void Invalidate()
        {
            // the next refresh writes every value again
            _shown.Clear();
            _editing = -1;
        }

        /// <summary>
        /// Ending the edit forgets the value last applied, so the next Refresh writes the
        /// property's value into the box again.
        /// </summary>
        public void EndEdit(int id)
        {
            if (_editing == id)
            {
                _editing = -1;
                _shown.Remove(id);
            }
        }

        // runs a control update, logging a COM failure
        private static void Try(Action a)
        {
            // Only COMException is caught and logged; anything else, such as a bad cast inside the
            // action, reaches the caller.
            try
            {
                a();
            }
            catch (COMException ex)
            {
                Log.Warn("PropertyManager", "a control could not be updated", ex);
            }
        }

        // whether every ShowWhen condition on a property holds for the instance
        private static bool Visible(PropertyInfo p, object instance)
        {
            // Every ShowWhen condition must hold. A condition names another property of the same
            // object: with no values it must be true, and otherwise it must equal one of them,
            // e.g. ShowWhen("Mode", A, B) shows the field while Mode is A or B. A name the object
            // lacks is ignored.
            foreach (ShowWhenAttribute h in p.GetCustomAttributes<ShowWhenAttribute>())
            {
                PropertyInfo other = instance.GetType().GetProperty(h.Property);
                if (other == null)
                {
                    continue;
                }
                object value = other.GetValue(instance);
                if (h.Values.Length == 0 ? !Equals(value, true) : !h.Values.Any(v => Equals(v, value)))
                {
                    return false;
                }
            }
            return true;
        }

        // whether an object is a page, a group or a control; a proxy already released counts as one
        internal static bool IsPageObject(object o)
        {
            // A type test on a proxy already released can throw InvalidComObjectException, and
            // that case counts as a page object.
            try
            {
                return o is PropertyManagerPage2 || o is PropertyManagerPageControl || o is PropertyManagerPageGroup;
            }
            catch (InvalidComObjectException)
            {
            }
            return true;
        }

        // releases the page objects a handler holds: its builders, lists of page objects,
        // and single page objects in writable fields
        public static void ReleasePage(object handler)
        {
            // Fields of the handler's runtime type are scanned; public and private instance fields
            // are both included.
            foreach (FieldInfo field in handler.GetType().GetFields(
                         BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // A readonly field is looked at only when it holds a list, since such a field
                // cannot be set to null but a list can be emptied.
                if (field.IsInitOnly && !(field.GetValue(handler) is System.Collections.IList))
                {
                    continue;
                }
                object value = field.GetValue(handler);
                if (value == null)
                {
                    continue;
                }
                if (value is PmpBuilder builder)
                {
                    // A builder releases the controls and groups it made itself.
                    builder.Release();
                }
                else if (value is System.Collections.IList list && !(value is Array))
                {
                    // Arrays are left out. A list is released only when every member is null or a
                    // page object, so a list of other things is not touched, and it is emptied
                    // when it can be resized.
                    List<object> members = list.Cast<object>().ToList();
                    if (members.Count > 0 && members.All(x => x == null || IsPageObject(x)))
                    {
                        foreach (object m in members)
                        {
                            ReleaseCom(m);
                        }
                        if (!list.IsReadOnly && !list.IsFixedSize)
                        {
                            list.Clear();
                        }
                    }
                }
                else if (Marshal.IsComObject(value) && IsPageObject(value)
                         && !field.IsInitOnly)
                {
                    ReleaseCom(value);
                    // A single page object is released and its field set to null, so nothing uses
                    // the dead proxy afterwards.
                    field.SetValue(handler, null);
                }
            }
        }

        // stops and disposes the timers, task pane views, typed inputs and overlays a page's handler holds
        public static void DisposeHelpers(object handler)
        {
            // Each field is handled on its own, and a failing read skips just that field.
            if (handler == null) { return; }
            foreach (FieldInfo field in handler.GetType().GetFields(
                         BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object value;
                try
                {
                    value = field.GetValue(handler);
                }
                catch (Exception)
                {
                    continue;
                }
                if (value is Timer timer)
                {
                    try
                    {
                        // A Windows Forms timer is stopped before it is disposed; failures are
                        // ignored.
                        timer.Stop();
                        timer.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (value is TaskPaneHost tp)
                {
                    try
                    {
                        tp.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Page", "a Task Pane view could not be removed", ex);
                    }
                    // Readonly fields keep their reference after disposal.
                    if (!field.IsInitOnly)
                    {
                        field.SetValue(handler, null);
                    }
                }
                else if (value is TypedInput typed)
                {
                    try
                    {
                        // The typed input is disposed but its field keeps the reference.
                        typed.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (value is PmpBuilder pb)
                {
                    try
                    {
                        // Only the builder's typed input is disposed here; its controls are
                        // released later by ReleasePage.
                        pb.DisposeTyping();
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (value is OverlayMesh om)
                {
                    try
                    {
                        om.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                    if (!field.IsInitOnly)
                    {
                        field.SetValue(handler, null);
                    }
                }
                else if (value is OverlayLines pth)
                {
                    try
                    {
                        pth.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                    if (!field.IsInitOnly)
                    {
                        field.SetValue(handler, null);
                    }
                }
            }
        }

        // cleans up a page closed without OK or Cancel: marks its handler released, clears
        // its preview, disposes its helpers and releases its page objects
        public static void Abandon(object handler, string tool)
        {
            // A null handler does nothing, and everything else runs inside one catch that only
            // logs.
            if (handler == null) { return; }
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            try
            {
                Type type = handler.GetType();
                // A handler without a _released field is left as it is.
                type.GetField("_released", flags)?.SetValue(handler, true);
                foreach (string clear in new[] { "ClearPreview", "ClearDisplay" })
                {
                    try
                    {
                        // Each clearing method is looked up with no parameters and called on its
                        // own, so one failing does not stop the other; Invoke wraps errors, hence
                        // InnerException in the log.
                        type.GetMethod(clear, flags, null, Type.EmptyTypes, null)?.Invoke(handler, null);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(tool, "an abandoned page's preview could not be cleared", ex.InnerException ?? ex);
                    }
                }
                // Helpers are disposed before the page objects are released.
                DisposeHelpers(handler);
                ReleasePage(handler);
            }
            catch (Exception ex)
            {
                Log.Warn(tool, "an abandoned page could not be cleaned up", ex);
            }
        }

        public static void ReleaseCom(object o)
        {
            // Non-COM objects and null are ignored.
            if (o != null && Marshal.IsComObject(o))
            {
                try
                {
                    // FinalReleaseComObject drops every reference this process holds on the proxy,
                    // not just one.
                    Marshal.FinalReleaseComObject(o);
                }
                catch (InvalidComObjectException)
                {
                }
            }
        }

        // releases every control, label and group the builder made and forgets them
        public void Release()
        {
            // A group can come up more than once, as a GroupCheck field's control, in _groups and
            // in _byCategory.
            foreach (Field f in _fields)
            {
                ReleaseCom(f.Control);
                ReleaseCom(f.Label);
                f.Control = null;
                f.Label = null;
            }
            foreach ((PropertyManagerPageGroup group, List<Field> _, Type _) in _groups)
            {
                ReleaseCom(group);
            }
            foreach (PropertyManagerPageGroup g in _byCategory.Values)
            {
                ReleaseCom(g);
            }
            // Once cleared, Apply finds no field for any id and returns false, and Refresh has no
            // groups to walk.
            _fields.Clear();
            _groups.Clear();
            _byCategory.Clear();
        }
    }
}
