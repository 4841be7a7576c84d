/*
 * Turns the public fields of any object into tab-separated text, one line per field, and parses
 * that text back into the same fields of an existing object by reflection. Write and Read use the
 * same field filter, so Read accepts only the field names Write would emit. Each line holds the
 * field name, a kind marker (v for one value, n for a null collection, l for a list) and the
 * encoded values. Numbers use invariant culture and round-trip format, and strings are Base64, so
 * values never contain tabs or newlines; Read reports failure instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace AdvancedSurfaceTools
{
    public static class ResultText
    {
        private const char Tab = '\t';
        private const char Line = '\n';

        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// The "R" format gives text that parses back to the same double. Invariant culture keeps
        /// the decimal separator a period, which matters because Vec2 and Vec3 join their
        /// components with commas.
        /// </summary>
        private static string D(double v)
        {
            return v.ToString("R", C);
        }

        /// <summary>
        /// The "=" prefix keeps a present string distinct from the null marker "-", and Base64
        /// leaves no tab or newline that could split the line.
        /// </summary>
        private static string T(string s)
        {
            if (s != null)
                return "=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
            return "-";
        }

        /// <summary>
        /// Any token other than "-" is taken as a prefix plus Base64; the first character is
        /// dropped without being checked.
        /// </summary>
        private static string U(string s)
        {
            if (s != "-")
                return Encoding.UTF8.GetString(Convert.FromBase64String(s.Substring(1)));
            return null;
        }

        /// <summary>
        /// These types are written as a single token; Vec2 and Vec3 become comma-joined components
        /// inside that token.
        /// </summary>
        private static bool Plain(Type t)
        {
            return t == typeof(int) || t == typeof(long) || t == typeof(double) || t == typeof(bool)
                || t == typeof(string) || t.IsEnum || t == typeof(Vec2) || t == typeof(Vec3);
        }

        private static string One(object v, Type t)
        {
            // String is tested before the null check because T writes a null string as "-" itself.
            if (t == typeof(string))
                return T((string)v);
            if (v == null)
                return "-";
            if (t == typeof(int))
                return ((int)v).ToString(C);
            if (t == typeof(long))
                return ((long)v).ToString(C);
            if (t == typeof(double))
                return D((double)v);
            if (t == typeof(bool))
                return (bool)v ? "1" : "0";
            // Enums are stored by numeric value, so a member whose underlying value is 3 is
            // written as "3", and Back rebuilds it with Enum.ToObject.
            if (t.IsEnum)
                return Convert.ToInt64(v, C).ToString(C);
            // A Vec2 with X 1.5 and Y -2 is written as "1.5,-2".
            if (t == typeof(Vec2))
            {
                Vec2 p = (Vec2)v;
                return D(p.X) + "," + D(p.Y);
            }
            Vec3 q = (Vec3)v;
            return D(q.X) + "," + D(q.Y) + "," + D(q.Z);
        }

        private static object Back(string s, Type t)
        {
            if (t == typeof(string))
                return U(s);
            if (t == typeof(int))
                return int.Parse(s, C);
            if (t == typeof(long))
                return long.Parse(s, C);
            if (t == typeof(double))
                return double.Parse(s, C);
            // Any token other than "1" reads back as false.
            if (t == typeof(bool))
                return s == "1";
            if (t.IsEnum)
                return Enum.ToObject(t, long.Parse(s, C));
            // Only Vec2 and Vec3 reach this point; a token with too few components throws, and
            // Read turns that into false.
            double[] values = s.Split(',').Select(x => double.Parse(x, C)).ToArray();
            if (t == typeof(Vec2))
                return new Vec2(values[0], values[1]);
            return new Vec3(values[0], values[1], values[2]);
        }

        /// <summary>
        /// Only one-dimensional arrays and List&lt;T&gt; count as collections; for any other type
        /// it returns null, so Fields drops that field.
        /// </summary>
        private static Type ItemOf(Type t)
        {
            if (t.IsArray && t.GetArrayRank() == 1)
                return t.GetElementType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return t.GetGenericArguments()[0];
            return null;
        }

        /// <summary>
        /// Const fields are excluded, but readonly fields are kept. Collections are kept only when
        /// their element type is plain, so nested collections are skipped.
        /// </summary>
        private static IEnumerable<FieldInfo> Fields(Type t)
        {
            return t.GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f =>
            {
                if (f.IsLiteral)
                    return false;
                if (Plain(f.FieldType))
                    return true;
                Type item = ItemOf(f.FieldType);
                return item != null && Plain(item);
            });
        }

        public static string Write(object result)
        {
            StringBuilder sb = new StringBuilder();
            // Lines follow GetFields order, but Read looks fields up by name and does not depend
            // on this order.
            foreach (FieldInfo field in Fields(result.GetType()))
            {
                object value = field.GetValue(result);
                sb.Append(field.Name).Append(Tab);
                if (Plain(field.FieldType))
                {
                    sb.Append("v").Append(Tab).Append(One(value, field.FieldType));
                }
                else if (value == null)
                {
                    // A null collection becomes "n", while an empty one becomes "l" with no items,
                    // so Read restores an empty collection rather than null.
                    sb.Append("n");
                }
                else
                {
                    Type item = ItemOf(field.FieldType);
                    sb.Append("l");
                    foreach (object element in (IEnumerable)value)
                        sb.Append(Tab).Append(One(element, item));
                }
                sb.Append(Line);
            }
            return sb.ToString();
        }

        public static bool Read(string text, object into)
        {
            try
            {
                Dictionary<string, FieldInfo> fields = Fields(into.GetType()).ToDictionary(f => f.Name);
                int read = 0;
                foreach (string line in text.Split(Line))
                {
                    if (line.Length == 0)
                        continue;
                    string[] parts = line.Split(Tab);
                    FieldInfo field;
                    // An unknown name or a line without a kind marker fails the whole read. Fields
                    // already set by earlier lines keep their new values.
                    if (parts.Length < 2 || !fields.TryGetValue(parts[0], out field))
                        return false;
                    if (parts[1] == "v")
                    {
                        field.SetValue(into, Back(parts[2], field.FieldType));
                    }
                    else if (parts[1] == "n")
                    {
                        // A readonly collection field is left as it is when the text says null.
                        if (!field.IsInitOnly)
                            field.SetValue(into, null);
                    }
                    else
                    {
                        Type item = ItemOf(field.FieldType);
                        List<object> values = parts.Skip(2).Select(x => Back(x, item)).ToList();
                        // Arrays are replaced by a new array of exactly the read length.
                        if (field.FieldType.IsArray)
                        {
                            Array array = Array.CreateInstance(item, values.Count);
                            for (int i = 0; i < values.Count; i++)
                                array.SetValue(values[i], i);
                            field.SetValue(into, array);
                        }
                        else
                        {
                            // An existing list is cleared and refilled in place, so other
                            // references to it see the new contents. A new list is created only
                            // when the field is null.
                            IList list = field.GetValue(into) as IList;
                            if (list == null)
                            {
                                list = (IList)Activator.CreateInstance(field.FieldType);
                                field.SetValue(into, list);
                            }
                            list.Clear();
                            foreach (object v in values)
                                list.Add(v);
                        }
                    }
                    read++;
                }
                // Success requires as many parsed lines as target fields. For example, a type with
                // 5 fields and text with 4 lines returns false, even though those 4 fields were
                // updated.
                return read == fields.Count;
            }
            catch (Exception)
            {
                // A missing token, a bad number or invalid Base64 all end here as false.
                return false;
            }
        }
    }
}
