/*
 * String helpers for whitespace tests, filtering to a small ASCII set, quote replacement, escaping
 * and splitting at the first separator. RemoveSpecialCharacters and ContainsSpecialCharacters
 * share one allowed set (ASCII letters, digits, '.', '-' and '_') and must be changed together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Drasario.Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// Returns true for null and for strings made only of whitespace characters. A string with
        /// no characters also returns true, because the loop never runs.
        /// </summary>
        public static bool IsNullOrWhiteSpace(this string value)
        {
            if (value == null) {
                return true;
            }
 
            for (int i = 0; i < value.Length; i++) {
                if (!char.IsWhiteSpace(value[i])) {
                    return false;
                }
            }
 
            return true;
        }

        /// <summary>
        /// Each character outside the set is replaced on its own, so "a b!" with "_" becomes
        /// "a_b_", and with the default replacement it becomes "ab". Non-ASCII letters count as
        /// outside the set.
        /// </summary>
        public static string RemoveSpecialCharacters(this string str, string replacement = "")
        {
            var sb = new StringBuilder();
            foreach (char c in str)
            {
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '.' || c == '-' || c == '_')
                {
                    sb.Append(c);
                }
                else if (replacement.Length > 0)
                {
                    sb.Append(replacement);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each double quote becomes the replacement, which is a single quote by default, so the
        /// text "x" with its quotes becomes 'x'. An empty replacement removes the quotes.
        /// </summary>
        public static string RemoveQuotes(this string str, string replacement = "'")
        {
            var sb = new StringBuilder();
            foreach (char c in str)
            {
                if (c != '"')
                {
                    sb.Append(c);
                }
                else if (replacement.Length > 0)
                {
                    sb.Append(replacement);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns true as soon as one character falls outside the allowed set; a string with no
        /// characters returns false.
        /// </summary>
        public static bool ContainsSpecialCharacters(this string str)
        {
            foreach (char c in str)
            {
                if ((c < '0' || c > '9') && (c < 'A' || c > 'Z') && (c < 'a' || c > 'z') && c != '.' && c != '-' && c != '_')
                {
                    return true;
                }
            }
            return false;
        }

        public static string Escape(this string str)
        {
            var stringBuilder = new StringBuilder();
            foreach (var c in str)
            {
                switch (c)
                {
                    case '\"':
                        stringBuilder.Append("\\\"");
                        break;
                    case '\\':
                        stringBuilder.Append("\\\\");
                        break;
                    case '\b':
                        stringBuilder.Append("\\b");
                        break;
                    case '\f':
                        stringBuilder.Append("\\f");
                        break;
                    case '\n':
                        stringBuilder.Append("\\n");
                        break;
                    case '\r':
                        stringBuilder.Append("\\r");
                        break;
                    case '\t':
                        stringBuilder.Append("\\t");
                        break;
                    default:
                        int i = Convert.ToInt32(c);
                        if (i >= 32 && i <= 126)
                        {
                            stringBuilder.Append(c);
                        }
                        else
                        {
                            stringBuilder.Append("\\u");
                            stringBuilder.Append(i.ToString("x4"));
                        }
                        break;
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Splits at the first occurrence only, so "a=b=c" with "=" gives ["a", "b=c"]. Without a
        /// match the result has one element holding str. IndexOf(string) here uses the current
        /// culture.
        /// </summary>
        public static string[] SplitInTwo(this string str, string separator)
        {
            var index = str.IndexOf(separator);
            if (index == -1)
            {
                return new[] {str};
            }
            var result = new string[2];
            result[0] = str.Substring(0, index);
            result[1] = str.Remove(0, result[0].Length);
            result[1] = result[1].Remove(0, separator.Length);
            return result;
        }

        /// <summary>
        /// Returns true when value occurs in source under the given comparison; for example,
        /// OrdinalIgnoreCase finds "AB" in "xaby".
        /// </summary>
        public static bool Contains(this string source, string value, StringComparison comparisonType)
        {
            return source.IndexOf(value, comparisonType) >= 0;
        }
    }
}
