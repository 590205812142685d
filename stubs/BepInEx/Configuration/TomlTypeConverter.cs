// Stand-in for BepInEx's configuration API (TomlTypeConverter), written for this plugin.
// Converts setting values to and from the text used in .cfg files (invariant culture).

using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == null)
                throw new ArgumentNullException(nameof(valueType));

            if (valueType == typeof(string))
                return Escape((string)value ?? "");
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            if (valueType == typeof(bool))
                return (bool)value ? "true" : "false";
            if (valueType.IsEnum)
                return value.ToString();
            if (IsNumber(valueType))
                return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);

            throw new InvalidOperationException("Cannot convert values of type " + valueType.FullName + " to a config string");
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == null)
                throw new ArgumentNullException(nameof(valueType));
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (valueType == typeof(string))
                return Unescape(value);
            if (valueType == typeof(bool))
                return bool.Parse(value);
            if (valueType.IsEnum)
                return Enum.Parse(valueType, value.Trim(), true);
            if (IsNumber(valueType))
                return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);

            throw new InvalidOperationException("Cannot convert a config string to values of type " + valueType.FullName);
        }

        public static T ConvertToValue<T>(string value)
        {
            return (T)ConvertToValue(value, typeof(T));
        }

        internal static bool IsSupported(Type valueType)
        {
            // BepInEx also converts Unity types such as Color and Vector3 and any type added with
            // AddConverter; this stub accepts only strings, bools, enums and the built-in numeric
            // types.
            return valueType == typeof(string) || valueType == typeof(bool) || valueType.IsEnum || IsNumber(valueType);
        }

        private static bool IsNumber(Type type)
        {
            return type == typeof(byte) || type == typeof(sbyte)
                || type == typeof(short) || type == typeof(ushort)
                || type == typeof(int) || type == typeof(uint)
                || type == typeof(long) || type == typeof(ulong)
                || type == typeof(float) || type == typeof(double)
                || type == typeof(decimal);
        }

        private static string Escape(string text)
        {
            var builder = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        private static string Unescape(string text)
        {
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[i + 1];
                    switch (next)
                    {
                        case '\\': builder.Append('\\'); i++; continue;
                        case 'n': builder.Append('\n'); i++; continue;
                        case 'r': builder.Append('\r'); i++; continue;
                        case 't': builder.Append('\t'); i++; continue;
                    }
                }
                builder.Append(c);
            }
            return builder.ToString();
        }
    }
}
