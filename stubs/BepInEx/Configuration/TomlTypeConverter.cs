// Stand-in for BepInEx.Configuration.TomlTypeConverter: how setting values are written to and read from a .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        private const string Escapable = "\0\a\b\t\n\v\f\r'\"\\";
        private const string EscapeLetters = "0abtnvfr'\"\\";

        private static readonly HashSet<Type> Numbers = new HashSet<Type>
        {
            typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal)
        };

        /// <summary>
        /// Only strings, booleans, enums and the built-in numeric types convert here, and any other
        /// type throws. BepInEx also converts further types, such as Unity's vectors and colors,
        /// and lets callers register converters of their own.
        /// </summary>
        public static bool CanConvert(Type type) => type == typeof(string) || type == typeof(bool) || type.IsEnum || Numbers.Contains(type);

        public static string ConvertToString(object value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException($"Cannot convert from type {valueType}");
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return value.ToString().ToLowerInvariant();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException($"Cannot convert to type {valueType.Name}");
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length + 2);
            foreach (char c in text)
            {
                int i = Escapable.IndexOf(c);
                if (i >= 0) sb.Append('\\').Append(EscapeLetters[i]);
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                int e = text[i] == '\\' && i + 1 < text.Length ? EscapeLetters.IndexOf(text[i + 1]) : -1;
                if (e < 0) sb.Append(text[i]);
                else
                {
                    sb.Append(Escapable[e]);
                    i++;
                }
            }
            return sb.ToString();
        }
    }
}
