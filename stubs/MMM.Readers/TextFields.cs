// Stand-in for the MMM.Readers document-reader SDK: reads the "Name=Value" text files of a placed
// document into the SDK's data structures. Names are the structure's field names; "A.B" reaches a
// nested field and "A[2].B" an array element. Dates are written YYYY-MM-DD (or YY-MM-DD for a
// two-digit year), enums by name, byte arrays as the name of a file beside the text file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace MMM.Readers
{
    internal static class TextFields
    {
        public static IEnumerable<KeyValuePair<string, string>> ReadPairs(string text)
        {
            foreach (var line in text.Split('\n'))
            {
                var trimmed = line.TrimEnd('\r');
                var equals = trimmed.IndexOf('=');
                if (equals > 0 && !trimmed.StartsWith("#"))
                {
                    yield return new KeyValuePair<string, string>(trimmed.Substring(0, equals).Trim(), trimmed.Substring(equals + 1));
                }
            }
        }

        public static T Load<T>(string text, Func<string, byte[]> readFile, out HashSet<string> given)
        {
            return (T)Apply(Blank(typeof(T)), text, readFile, out given);
        }

        /// <summary>Sets the named fields on a boxed structure; given gets the top-level names that were set.</summary>
        public static object Apply(object target, string text, Func<string, byte[]> readFile, out HashSet<string> given)
        {
            given = new HashSet<string>();
            foreach (var pair in ReadPairs(text))
            {
                var path = pair.Key.Split('.');
                given.Add(path[0].Split('[')[0]);
                target = Set(target, path, 0, pair.Value, readFile);
            }
            return target;
        }

        private static object Set(object target, string[] path, int depth, string value, Func<string, byte[]> readFile)
        {
            var part = path[depth];
            var bracket = part.IndexOf('[');
            var name = bracket < 0 ? part : part.Substring(0, bracket);
            var field = target.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance)
                ?? throw new FormatException("Unknown field " + string.Join(".", path));
            var last = depth == path.Length - 1;
            if (bracket < 0)
            {
                field.SetValue(target, last ? Convert(value, field.FieldType, readFile) : Set(field.GetValue(target) ?? Blank(field.FieldType), path, depth + 1, value, readFile));
                return target;
            }

            var index = int.Parse(part.Substring(bracket + 1).TrimEnd(']'), CultureInfo.InvariantCulture);
            var elementType = field.FieldType.GetElementType();
            var array = (Array)field.GetValue(target);
            if (array == null || array.Length <= index)
            {
                var grown = Array.CreateInstance(elementType, index + 1);
                array?.CopyTo(grown, 0);
                for (var i = array?.Length ?? 0; i <= index; i++) grown.SetValue(Blank(elementType), i);
                array = grown;
            }
            array.SetValue(last ? Convert(value, elementType, readFile) : Set(array.GetValue(index), path, depth + 1, value, readFile), index);
            field.SetValue(target, array);
            return target;
        }

        private static object Convert(string value, Type type, Func<string, byte[]> readFile)
        {
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string)) return value;
            if (type == typeof(char[])) return value.ToCharArray();
            if (type == typeof(byte[])) return readFile(value.Trim());
            if (type == typeof(Date)) return ParseDate(value);
            if (underlying == typeof(char)) return value.Length > 0 ? value[0] : '\0';
            if (underlying.IsEnum) return Enum.Parse(underlying, value.Trim(), true);
            return System.Convert.ChangeType(value.Trim(), underlying, CultureInfo.InvariantCulture);
        }

        /// <summary>YYYY-MM-DD or YY-MM-DD; a missing or non-numeric part is unknown (-1).</summary>
        public static Date ParseDate(string value)
        {
            var parts = value.Trim().Split('-');
            int Part(int i) => i < parts.Length && int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : -1;
            return new Date { Year = Part(0), Month = Part(1), Day = Part(2) };
        }

        /// <summary>A new structure with empty strings and arrays and unknown dates.</summary>
        public static object Blank(Type type)
        {
            if (type == typeof(string)) return "";
            if (type == typeof(Date)) return Date.Unknown;
            var value = Activator.CreateInstance(type);
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var fieldType = field.FieldType;
                if (fieldType == typeof(string) || fieldType == typeof(Date) || (fieldType.IsValueType && !fieldType.IsPrimitive && !fieldType.IsEnum && fieldType.Namespace == typeof(Date).Namespace))
                {
                    field.SetValue(value, Blank(fieldType));
                }
                else if (fieldType.IsArray && fieldType != typeof(byte[]))
                {
                    field.SetValue(value, Array.CreateInstance(fieldType.GetElementType(), 0));
                }
            }
            return value;
        }
    }
}
