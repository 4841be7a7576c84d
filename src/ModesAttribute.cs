/*
 * Which pattern kinds a setting belongs to. A property without the attribute shows in every kind.
 */
using System;
using System.Linq;

namespace AdvancedSurfaceTools
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ModesAttribute : Attribute
    {
        public PatternKind[] Kinds { get; }
        public ModesAttribute(params PatternKind[] kinds) { Kinds = kinds; }

        public static bool Applies(System.Reflection.PropertyInfo p, PatternKind kind)
        {
            var a = (ModesAttribute)Attribute.GetCustomAttribute(p, typeof(ModesAttribute));
            return a == null || a.Kinds.Contains(kind);
        }
    }
}
