/*
 * String utilities used as extension methods and plain helpers. They parse nullable values, repeat
 * a pattern, join sequences with optional empty and null handling, Base64-encode UTF-8 text and
 * rewrite the value of a quoted key in one JSON-like line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Common.Helpers
{
    public static class StringHelper
    {
        public static T? ToNullable<T>(this string s) where T : struct
        {
            T? result = new T?();
            try
            {
                // Null, empty and whitespace-only input return null without trying conversion.
                if (!string.IsNullOrEmpty(s) && s.Trim().Length > 0)
                {
                    TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
                    // The untrimmed string is converted, and any conversion error is swallowed, so
                    // "abc".ToNullable<int>() returns null while "42" returns 42.
                    result = (T)converter.ConvertFrom(s);
                }
            }
            catch { }
            return result;
        }

        public static string FromPattern(string pattern, int count)
        {
            StringBuilder result = new StringBuilder();
            // A count of zero or less yields an empty string, and ("ab", 3) yields "ababab".
            for (int i = 0; i < count; i++)
            {
                result.Append(pattern);
            }

            return result.ToString();
        }

        public static string IEnumerableToString<T>(this IEnumerable<T> objs, string separator = ", ")
        {
            // A null element throws on ToString(), unlike IEnumerableToStringForLog.
            return string.Join(separator, objs.Select((o) => o.ToString()).ToArray());
        }

        public static string IEnumerableToStringWithEmpty<T>(this IEnumerable<T> objs, string emptyResult, string separator = ", ")
        {
            // The sequence is enumerated twice, once by Any and once by Select.
            if(!objs.Any())
                return emptyResult;
            return string.Join(separator, objs.Select((o) => o.ToString()).ToArray());
        }

        public static string IEnumerableToStringForLog<T>(this IEnumerable<T> objs, string separator = ", ", string nullValue = "null")
        {
            return string.Join(separator, objs.Select((o) => o == null ? nullValue : o.ToString()).ToArray());
        }

        public static string StringToBase64String(string str)
        {
            // Example: "hi" becomes "aGk=".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(str));
        }

        public static string ReplaceValuesBetweenCharacters(string character, string line, KeyValuePair<string, string> keyWithNewValue)
        {
            try
            {
                // The delimiter is inserted into the pattern unescaped, and the lazy match pairs
                // delimiters left to right.
                var reg = new Regex(character + ".*?" + character);
                var matches =
                    reg.Matches(line);
                // At least two delimited runs are needed, and the first must equal the key once
                // quotes are trimmed. Example: line `  "name": "old",` with delimiter `"` and key
                // name matches `"name"` and `"old"`.
                if (matches.Count > 1 && matches[0].ToString().Trim('"') == keyWithNewValue.Key)
                {
                    var firstOfCharacter = line.IndexOf("\"", StringComparison.Ordinal);
                    // Everything before the first double quote, such as the indentation, is kept
                    // as the prefix.
                    var fixedStart = line.Clone().ToString().Remove(firstOfCharacter, line.Length - firstOfCharacter);
                    var comma = string.Empty;
                    // A trailing comma is kept so the rewritten line still fits inside a JSON
                    // object, giving `  "name": "new",` in the example.
                    if (line.EndsWith(","))
                    {
                        comma = ",";
                    }
                    return
                        fixedStart +
                        "\"" + keyWithNewValue.Key + "\": \"" + keyWithNewValue.Value + "\"" + comma;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            // The line is returned unchanged when the key does not match or an exception was
            // printed.
            return line;
        }

    }
}
