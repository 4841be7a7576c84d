/*
 * Attributes that place a property in the object editor: its row rank (with More rows behind the
 * toggle and Hidden rows left out), the range of its slider, and the step of its spin arrows.
 */
using System;

namespace AdvancedSurfaceTools
{
    /// <summary>Where a property's row sits: lower ranks first; More rows after the toggle.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EditorRowAttribute : Attribute
    {
        public int Rank { get; }
        public bool More { get; set; }
        public bool Hidden { get; set; }
        public EditorRowAttribute(int rank) { Rank = rank; }
    }

    /// <summary>A number row drawn with a slider over this range.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SliderAttribute : Attribute
    {
        public double Min { get; }
        public double Max { get; }
        public SliderAttribute(double min, double max) { Min = min; Max = max; }
    }

    /// <summary>How far one click of a number box's arrows moves the value.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SpinStepAttribute : Attribute
    {
        public double Step { get; }
        public SpinStepAttribute(double step) { Step = step; }
    }
}
