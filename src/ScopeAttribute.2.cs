/*
 * Tags a property with the editor scopes it belongs to; the shared default instance spans all
 * scopes.
 */
using System;

namespace AdvancedSurfaceTools
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ScopeAttribute : Attribute
    {
        /// <summary>Unspecified props are wanted everywhere.</summary>
        public static readonly ScopeAttribute Default = new ScopeAttribute(EditorScope.All);

        public EditorScope Scope { get; }

        public ScopeAttribute(EditorScope scope)
        {
            Scope = scope;
        }

        public override bool Match(object obj)
        {
            ScopeAttribute other = obj as ScopeAttribute;
            // Matching is an overlap of scope bits, not equality: a property marked with two
            // scopes matches a filter naming either one, while Equals still demands identical
            // scopes.
            return other != null && (other.Scope & Scope) != 0;
        }

        public override bool IsDefaultAttribute() => Scope == EditorScope.All;

        public override bool Equals(object obj)
        {
            ScopeAttribute other = obj as ScopeAttribute;
            return other != null && other.Scope == Scope;
        }

        public override int GetHashCode() => (int)Scope;
    }
}
