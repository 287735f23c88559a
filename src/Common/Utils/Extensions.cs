using System;
using System.Collections.Generic;

namespace BusinessLayer.Common.Utils
{
    /// <summary>
    /// Small helpers on sequences, strings and values read from management objects.
    /// </summary>
    public static class Extensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// Splits the text at each character for which the function answers true; those
        /// characters are dropped.
        /// </summary>
        public static IEnumerable<string> Split(this string text, Func<char, bool> isSeparator)
        {
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (isSeparator(text[i]))
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }

            yield return text.Substring(start);
        }

        public static string TryParseToString(this object value)
        {
            return value == null ? string.Empty : value.ToString();
        }

        /// <summary>
        /// A boolean text in any spelling becomes "True" or "False"; other text stays as it is.
        /// </summary>
        public static string TryParseBooleanToString(this string value)
        {
            bool result;
            return bool.TryParse(value, out result) ? result.ToString() : value;
        }
    }
}
