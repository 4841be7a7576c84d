using System;
using System.Globalization;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// One typed value into one dimension box: a number with an optional unit,
    /// and the factor that unit stands for.
    /// </summary>
    public static class TypedNumber
    {
        /// <summary>
        /// Read a number plus an optional unit, returning the number in the
        /// unit it was written in. A comma or a dot is the decimal separator.
        ///
        /// groupSeparator is the character the current culture uses to group
        /// thousands. A single separator of that kind that looks like grouping
        /// ("1,250" where the comma groups) is refused rather than guessed at.
        /// </summary>
        public static bool Parse(string text, out double value, out string unit, char groupSeparator = (char)0)
        {
            value = 0;
            unit = "";
            if (text == null) return false;
            string s = text.Trim();

            int i = 0;
            if (i < s.Length && (s[i] == '-' || s[i] == '+')) i++;
            int digits = 0, afterPoint = 0; bool point = false; char pointKind = (char)0;
            for (; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= '0' && c <= '9') { digits++; if (point) afterPoint++; continue; }
                if ((c == ',' || c == '.') && !point)
                {
                    // One separator, not two: a comma and a dot is either a
                    // typo or "1,234,567.89", and guessing decides a diameter.
                    point = true; pointKind = c; continue;
                }
                break;
            }
            if (digits == 0) return false;
            // "1." is a field caught mid-keystroke, so it is not accepted; it
            // waits until a digit is typed.
            if (point && afterPoint == 0) return false;

            // The number ends at the first character that is not one a number
            // is written with. A trailing run of letters, °, " or ' is the
            // unit; anything else is refused rather than guessed at.
            int wholeDigits = digits - afterPoint;
            // The index of the first digit, so the leading-zero check below skips a sign.
            int sign = s.Length > 0 && (s[0] == '-' || s[0] == '+') ? 1 : 0;
            // One to three leading digits (not starting with zero), the
            // culture's group separator and exactly three digits could be a
            // thousands grouping, so it is refused.
            if (point && pointKind == groupSeparator && afterPoint == 3 &&
                wholeDigits >= 1 && wholeDigits <= 3 &&
                s[sign] != '0')
                return false;
            // Only one separator was accepted, so turning a comma into a dot leaves one invariant
            // decimal point, e.g. "2,5mm" reads as 2.5 with unit "mm".
            string number = s.Substring(0, i).Replace(',', '.');
            unit = s.Substring(i).Trim();
            // Every recognised unit fits in four characters; a longer tail is treated as text, not
            // a unit.
            if (unit.Length > 4) return false;
            foreach (char c in unit)
                if (char.IsLetter(c) || c == '°' || c == '"' || c == '\'') continue;
                else return false;

            return double.TryParse(number, NumberStyles.Float,
                CultureInfo.InvariantCulture, out value);
        }

        /// <summary>How many metres one of a length unit is. Unknown → 0.</summary>
        public static double LengthUnit(string unit)
        {
            // Matching is case-insensitive, so "MM" and "In" are accepted; an empty unit gives 0,
            // and the caller decides the default.
            switch ((unit ?? "").ToLowerInvariant())
            {
                case "mm":           return 0.001;
                case "cm":           return 0.01;
                case "m":            return 1.0;
                case "µm": case "um": return 1e-6;
                case "in": case "\"": return 0.0254;
                case "ft": case "'": return 0.3048;
                default:             return 0;
            }
        }

        /// <summary>Radians in one of an angle unit. Unknown → 0.</summary>
        public static double AngleUnit(string unit)
        {
            switch ((unit ?? "").ToLowerInvariant())
            {
                // π/180, the radians in one degree.
                case "deg": case "°": return 0.017453292519943295;
                case "rad":       return 1.0;
                default:          return 0;
            }
        }
    }

    /// <summary>
    /// Remembers the last value applied to a box and the last value a box
    /// reported, so the echo of a write can be told apart from a real edit.
    /// </summary>
    public sealed class TypedState
    {
        double _applied;
        double _reported;
        int _appliedId = -1;
        int _reportedId = -1;
        DateTime _reportedAt;

        /// <summary>Does the view need to set this box? Not when the box
        /// reported this very value less than three seconds ago.</summary>
        public bool Wants(int id, double value, DateTime now)
        {
            // A value the box itself reported within the last three seconds is already showing, so
            // writing it back would only start another echo.
            if (_reportedId == id && Same(value, _reported) &&
                (now - _reportedAt).TotalSeconds < 3.0)
                return false;
            return true;
        }

        /// <summary>
        /// Record what a box reported. True when the report is the echo of the
        /// value just applied to that box.
        /// </summary>
        public bool Reported(int id, double value, DateTime now)
        {
            // An applied value is matched by one report only; clearing it afterwards means a later
            // equal edit counts as a real one.
            bool fromApply = _appliedId == id && Same(value, _applied);
            if (_appliedId == id) _appliedId = -1;
            _reportedId = id;
            _reported = value;
            _reportedAt = now;
            return fromApply;
        }

        /// <summary>
        /// Call before writing a value into box id, so the report it triggers can be told apart as
        /// an echo.
        /// </summary>
        public void Took(int id, double value) { _appliedId = id; _applied = value; }

        public void Wrote(int id, double value)
        {
            // A write of some other value drops the remembered one, so it is no longer mistaken
            // for an echo or skipped.
            if (_appliedId == id && !Same(value, _applied)) _appliedId = -1;
            if (_reportedId == id && !Same(value, _reported)) _reportedId = -1;
        }

        public static bool Same(double a, double b)
        {
            // Relative tolerance of 1e-9, but absolute below magnitude 1: 1000 and 1000.0000005
            // are the same, 0 and 1e-10 are too.
            return Math.Abs(a - b) <= 1e-9 * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));
        }
    }
}
