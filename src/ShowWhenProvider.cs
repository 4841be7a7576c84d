using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Linq;
using System.Text.RegularExpressions;

namespace AdvancedSurfaceTools
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ShowWhenAttribute : Attribute
    {
        public string Property { get; }
        public object[] Values { get; }
        public ShowWhenAttribute(string property, params object[] values) { Property = property; Values = values; }
        /// <summary>
        /// Returning the instance itself keeps each ShowWhen on a property as a separate attribute;
        /// otherwise duplicates of one type would be merged into one.
        /// </summary>
        public override object TypeId { get { return this; } }
    }

    /// <summary>Lists further values under one of a choice entry's names, accepted but not offered.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AlsoValuesAttribute : Attribute
    {
        public string[] Names { get; }
        public AlsoValuesAttribute(params string[] names) { Names = names; }
    }

    /// <summary>Hides the listed values, by name, of a choice entry that keeps the enum as its value.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class HideValuesAttribute : Attribute
    {
        public string[] Names { get; }
        public HideValuesAttribute(params string[] names) { Names = names; }
    }

    /// <summary>Labels an entry in the panel with a picture.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PictureLabelAttribute : Attribute
    {
        public PagePicture Picture { get; }
        public PictureLabelAttribute(PagePicture picture) { Picture = picture; }
    }

    /// <summary>Presents a choice entry as a reverse-direction button.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AsReverseButtonAttribute : Attribute { }

    /// <summary>Marks a bool entry as part of a toggle group.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class GroupToggleAttribute : Attribute { }

    /// <summary>A gallery caption that is not the option's name spelled with words.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ShownAsAttribute : Attribute
    {
        public string Text { get; }
        public ShownAsAttribute(string text) { Text = text; }
    }

    public static class EnumText
    {
        /// <summary>The value's <see cref="ShownAsAttribute"/> caption, else its name spelled with words
        /// — so a gallery needs no shown list of its own.</summary>
        public static string Of(object value)
        {
            if (value == null) return "";
            // Combined flag values or values with no named member give no field, so they fall back
            // to words made from ToString.
            var field = value.GetType().GetField(value.ToString());
            var shown = field == null ? null : (ShownAsAttribute)Attribute.GetCustomAttribute(field, typeof(ShownAsAttribute));
            return shown != null ? shown.Text : Words(value.ToString());
        }

        /// <summary>"CircularSketch" -> "Circular sketch"; the first word and single letters keep their case.</summary>
        public static string Words(string s)
        {
            // Spaces go between a lower-case letter and an upper-case one, and between a letter
            // and a digit, e.g. "Offset2D" -> "Offset 2 d", since "D" is lowered only when longer
            // than one letter; here "D" is kept as a single letter.
            var parts = Regex.Replace(s ?? "", "(?<=[a-z])(?=[A-Z])|(?<=[A-Za-z])(?=[0-9])", " ").Split(' ');
            return string.Join(" ", parts.Select((x, i) => i == 0 || x.Length == 1 ? x : x.ToLowerInvariant()));
        }
    }

    /// <summary>Hides panel controls without changing the values that remain accepted; a property
    /// is visible when every attribute it carries is satisfied.</summary>
    public sealed class ShowWhenProvider : TypeDescriptionProvider
    {
        /// <summary>
        /// Registration is recorded per type so a provider is added only once, even when Register
        /// is called again or from several threads.
        /// </summary>
        private static readonly HashSet<Type> Registered = new HashSet<Type>();

        /// <summary>
        /// Chaining to the provider for object keeps the default reflection-based description
        /// underneath the filter.
        /// </summary>
        public ShowWhenProvider() : base(TypeDescriptor.GetProvider(typeof(object))) { }

        public static void Register(params Type[] types)
        {
            lock (Registered)
                foreach (var type in types)
                    if (Registered.Add(type))
                        TypeDescriptor.AddProvider(new ShowWhenProvider(), type);
        }

        public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
            => new Descriptor(TypeDescriptor.GetProvider(typeof(object)).GetTypeDescriptor(objectType, instance), instance);

        private sealed class Descriptor : CustomTypeDescriptor
        {
            private readonly object _instance;
            public Descriptor(ICustomTypeDescriptor inner, object instance) : base(inner) { _instance = instance; }
            public override PropertyDescriptorCollection GetProperties() => Filter(base.GetProperties());
            public override PropertyDescriptorCollection GetProperties(Attribute[] attributes) => Filter(base.GetProperties(attributes));
            private PropertyDescriptorCollection Filter(PropertyDescriptorCollection all)
            {
                // Descriptions asked for a type rather than an instance are not filtered, since
                // there are no values to test.
                if (_instance == null) return all;
                return new PropertyDescriptorCollection(all.Cast<PropertyDescriptor>().Where(Visible).ToArray(), true);
            }
            private bool Visible(PropertyDescriptor p)
            {
                // Hidden unless the named property has one of the listed values (true when none are
                // listed); a property that does not exist is ignored.
                foreach (ShowWhenAttribute a in p.Attributes.OfType<ShowWhenAttribute>())
                {
                    var driver = _instance.GetType().GetProperty(a.Property);
                    if (driver == null) continue;
                    var value = driver.GetValue(_instance);
                    // With no values listed the driver must equal boxed true; Equals compares
                    // boxed values, so an enum value matches only the same enum type, not its
                    // integer.
                    bool match = a.Values.Length == 0 ? Equals(value, true) : a.Values.Any(v => Equals(v, value));
                    if (!match) return false;
                }
                return true;
            }
        }
    }

    /// <summary>Scales a stored value for display in the panel.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DisplayScaleAttribute : Attribute
    {
        public double Factor { get; }
        public DisplayScaleAttribute(double factor) { Factor = factor; }
    }

    /// <summary>Clamps a value entered in the panel.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class MinValueAttribute : Attribute
    {
        public double Min { get; }
        public MinValueAttribute(double min) { Min = min; }
    }

    /// <summary>Shows the text wrapped to the panel instead of a clipped single line.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class MultilineAttribute : Attribute { }

    /// <summary>The installed font families, sorted by name, offered as suggestions. Still free text:
    /// a typed name is used as-is.</summary>
    public sealed class FontNameConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) { return true; }
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) { return false; }
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // The font collection is disposed once the names have been copied into the array.
            using (var installed = new System.Drawing.Text.InstalledFontCollection())
                return new StandardValuesCollection(installed.Families.Select(f => f.Name).OrderBy(n => n).ToArray());
        }
    }
}
