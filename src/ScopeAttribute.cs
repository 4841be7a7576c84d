/*
 * Tags an editor property with the scopes (bit flags) it belongs to. Match reports a hit when any
 * flag is shared, while Equals needs the exact same flags. All is the default.
 */
using System;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>Which part of the dialogue a line shows on. Rows without any show everywhere.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ScopeAttribute : Attribute
    {
        public EditorScope Scope { get; }
        public ScopeAttribute(EditorScope scope) { Scope = scope; }
        /// <summary>
        /// For example, a row tagged Pattern matches a request for Pattern | Geo.
        /// </summary>
        public override bool Match(object obj)
        { return obj is ScopeAttribute s && (s.Scope & Scope) != 0; }
        public override bool IsDefaultAttribute() { return Scope == EditorScope.All; }
        public override bool Equals(object obj)
        { return obj is ScopeAttribute s && s.Scope == Scope; }
        public override int GetHashCode() { return (int)Scope; }
        public static readonly ScopeAttribute Default = new ScopeAttribute(EditorScope.All);
    }
}
