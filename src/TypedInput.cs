/*
 * Numbers typed into a page's number boxes. Offer reads the text as it is typed (a number with an
 * optional unit, see TypedNumber), converts it to the box's own unit (metres, radians), refuses it
 * outside the box's range, and hands it to the page. The box later reports the same value as its
 * own change; Committed tells that echo apart from a real edit (see TypedState).
 */
using System;
using System.Globalization;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    public sealed class TypedInput : IDisposable
    {
        /// <summary>What a number box holds: a plain number, a length in metres, an angle in
        /// radians, or a whole number.</summary>
        public enum Unit { Plain, Length, Angle, Integer }

        readonly Func<int, double, bool> _apply;
        readonly TypedState _state = new TypedState();
        bool _disposed;

        /// <param name="apply">Gets the box id and the typed value in the box's unit; returns
        /// whether the page took it.</param>
        public TypedInput(ModelDoc2 doc, Func<int, double, bool> apply)
        {
            _apply = apply;
        }

        /// <summary>How many typed values the page took.</summary>
        public int Applied { get; private set; }

        /// <summary>Text typed into box id. A number without a unit is read in millimetres for a
        /// length and in degrees for an angle.</summary>
        public void Offer(int id, string text, Unit unit, double min, double max)
        {
            if (_disposed) return;
            string group = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
            if (!TypedNumber.Parse(text, out double number, out string suffix, group.Length == 1 ? group[0] : (char)0)) return;
            double value;
            switch (unit)
            {
                case Unit.Length:
                    double metres = suffix.Length == 0 ? 0.001 : TypedNumber.LengthUnit(suffix);
                    if (metres == 0) return;
                    value = number * metres;
                    break;
                case Unit.Angle:
                    double radians = suffix.Length == 0 ? Math.PI / 180 : TypedNumber.AngleUnit(suffix);
                    if (radians == 0) return;
                    value = number * radians;
                    break;
                case Unit.Integer:
                    if (suffix.Length > 0 || number != Math.Round(number)) return;
                    value = number;
                    break;
                default:
                    if (suffix.Length > 0) return;
                    value = number;
                    break;
            }
            if (value < min || value > max) return;
            _state.Took(id, value);
            if (_apply(id, value)) Applied++;
            else _state.Wrote(id, double.NaN);
        }

        /// <summary>Box id reported this value: true when it is the echo of a typed value already
        /// applied, which the page then skips.</summary>
        public bool Committed(int id, double value)
        {
            return !_disposed && _state.Reported(id, value, DateTime.Now);
        }

        /// <summary>The page wrote this value into box id.</summary>
        public void Wrote(int id, double value)
        {
            if (!_disposed) _state.Wrote(id, value);
        }

        public void Dispose() { _disposed = true; }
    }
}
