using System;

namespace EasyPDF.Helpers
{
    internal static class StringExtensions
    {
        /// <summary>
        /// Counts the non-overlapping occurrences of pattern in text.
        /// </summary>
        public static int OccurencesCount(this string text, string pattern)
        {
            int count = 0;
            for (int i = text.IndexOf(pattern, StringComparison.Ordinal); i >= 0; i = text.IndexOf(pattern, i + pattern.Length, StringComparison.Ordinal))
                count++;
            return count;
        }
    }
}
