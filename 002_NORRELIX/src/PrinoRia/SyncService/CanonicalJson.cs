/*
 * Writes a value as canonical JSON, the form both sides of the sync hash: no whitespace, object
 * keys in ordinal order, numbers without trailing zeros (3.50 is 3.5 and 3.0 is 3) and strings
 * with only the escapes JSON requires (quote, backslash and control characters; everything else is
 * written as is). Equal payloads therefore give equal text whatever order their keys were added
 * in, and Sha256 turns that text into the lowercase hex hash stored in payload_sha256.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PrinoRia.SyncService
{
    internal static class CanonicalJson
    {
        /// <summary>
        /// Takes dictionaries, arrays and lists (object[], ArrayList, List), strings, bools,
        /// integers, decimals and null; any other type throws.
        /// </summary>
        public static string Serialize(object value)
        {
            var builder = new StringBuilder();
            Write(builder, value);
            return builder.ToString();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text into 64 lowercase hex characters.
        /// </summary>
        public static string Sha256(string text)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty))).Replace("-", "").ToLowerInvariant();
        }

        private static void Write(StringBuilder builder, object value)
        {
            if (value == null || value is DBNull) { builder.Append("null"); return; }
            string text = value as string;
            if (text != null) { WriteString(builder, text); return; }
            if (value is bool) { builder.Append((bool)value ? "true" : "false"); return; }
            if (value is decimal)
            {
                decimal number = (decimal)value;
                builder.Append(number == 0m ? "0" : number.ToString("0.############################", CultureInfo.InvariantCulture));
                return;
            }
            if (value is int || value is long || value is short || value is byte || value is sbyte || value is ushort || value is uint || value is ulong)
            {
                builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                return;
            }
            var dictionary = value as IDictionary;
            if (dictionary != null)
            {
                var keys = new List<string>();
                foreach (object key in dictionary.Keys) keys.Add(Convert.ToString(key, CultureInfo.InvariantCulture));
                keys.Sort(StringComparer.Ordinal);
                builder.Append('{');
                for (int i = 0; i < keys.Count; i++)
                {
                    if (i > 0) builder.Append(',');
                    WriteString(builder, keys[i]);
                    builder.Append(':');
                    Write(builder, dictionary[keys[i]]);
                }
                builder.Append('}');
                return;
            }
            var list = value as IEnumerable;
            if (list != null)
            {
                builder.Append('[');
                bool first = true;
                foreach (object item in list)
                {
                    if (!first) builder.Append(',');
                    Write(builder, item);
                    first = false;
                }
                builder.Append(']');
                return;
            }
            throw new NotSupportedException("Canonical JSON cannot hold a value of type " + value.GetType().Name + ".");
        }

        private static void WriteString(StringBuilder builder, string text)
        {
            builder.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (c < ' ') builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else builder.Append(c);
                        break;
                }
            }
            builder.Append('"');
        }
    }
}
