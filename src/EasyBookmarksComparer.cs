/*
 * Orders EasyBookmark items for sorting. Null items come first, non-document bookmarks are ordered
 * by their type, and document bookmarks are ordered by annex or title (with digit runs compared as
 * numbers) or by date. The constructor fixes the direction and the sort key. A cache of split
 * strings is created only for annex and title sorts, and NaturalStringCompare reads and fills it.
 * Dispose empties and releases that cache.
 */
using EasyPDF.Resources;
using EasyPDF.Helpers;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EasyPDF
{
    // Sorter
    internal class EasyBookmarksComparer : IComparer<EasyBookmark>
    {
        private bool sortbyannex;
        /// <summary>
        /// Multiplies every result reached at the final return: 1 keeps ascending order and -1
        /// reverses it.
        /// </summary>
        private int _direction = 1;
        private EasyBookmarksSortBy SortBy;
        /// <summary>
        /// Maps each compared string to its split parts, so repeated comparisons of the same string
        /// during one sort do not rerun Regex.Split.
        /// </summary>
        private Dictionary<string, string[]> table;
        public EasyBookmarksComparer(bool asc = true, EasyBookmarksSortBy sortBy = EasyBookmarksSortBy.Date)
        {
            if (asc)
                _direction = 1;
            else
                _direction = -1;

            SortBy = sortBy;

            // Date sorting never reads the cache, so it stays null in that case.
            if (SortBy == EasyBookmarksSortBy.Annex || SortBy == EasyBookmarksSortBy.Title)
                table = new Dictionary<string, string[]>();
        }

        public void Dispose()
        {
            table?.Clear();
            table = null;
        }
         
        public int Compare(EasyBookmark a, EasyBookmark b)
        {
            int result = 0;

            // A null bookmark sorts before any non-null one in ascending order, and the direction
            // still applies to it.
            if (a != null && b == null)
            {
                result = 1;
            }
            else if (a == null && b != null)
            {
                result = -1;
            }
            else if (a != null && b != null)
            {
                // A non-Document bookmark is ordered by its type, with no direction applied: front
                // page, table of content, time schedule, headings, then the documents.
                if (a.BookmarkType != EasyBookmarkType.Document || b.BookmarkType != EasyBookmarkType.Document)
                    return a.BookmarkType.CompareTo(b.BookmarkType);

                if (SortBy == EasyBookmarksSortBy.Annex)
                    result = NaturalStringCompare(a.Annex, b.Annex);
                else if (SortBy == EasyBookmarksSortBy.Title)
                    result = NaturalStringCompare(a.Title, b.Title);
                else
                {

                // Not sets sorts first
                if ((a.Date != null && b.Date == null))
                {
                    result = 1;
                }
                else if ((a.Date == null && b.Date != null))
                {
                    result = -1;
                }
                else if ((a.Date != null && b.Date != null))
                {
                    if (a.Date == b.Date)
                        result = 0;
                    else
                        result = a.Date > b.Date ? 1 : -1;
                }
                }
            }

            // For example, in a descending date sort where a is later, result is 1 and -1 is
            // returned, so later dates come first.
            return _direction * result;
        }

        private int NaturalStringCompare(string xStr, string yStr)
        {
            // Null and empty strings are treated alike, and both sort before any non-empty string.
            if ((string.IsNullOrEmpty(xStr) && string.IsNullOrEmpty(yStr)) || (xStr == yStr))
                return 0;
            else if (!string.IsNullOrEmpty(xStr) && string.IsNullOrEmpty(yStr))
                return 1;
            else if (string.IsNullOrEmpty(xStr) && !string.IsNullOrEmpty(yStr))
                return -1;
            string[] xParts;
            if (!table.TryGetValue(xStr, out xParts))
            {
                // The capture group keeps the digit runs in the result. For example, "Annex 12b"
                // becomes "Annex12b" and splits into "Annex", "12", "b". A leading number gives an
                // empty first part: "12a" splits into "", "12", "a".
                xParts = Regex.Split(xStr.Replace(" ", ""), @"([0-9]+)");
                table.Add(xStr, xParts);
            }

            string[] yParts;
            if (!table.TryGetValue(yStr, out yParts))
            {
                yParts = Regex.Split(yStr.Replace(" ", ""), @"([0-9]+)");
                table.Add(yStr, yParts);
            }

            for (int i = 0; i < xParts.Length && i < yParts.Length; i++)
            {
                // For example, "A2" against "A10" splits into "A","2","" and "A","10","". The "A"
                // parts match, then 2 < 10 returns -1, while a plain string comparison would put
                // "A10" first.
                int partResult = PartCompare(xParts[i], yParts[i]);
                if (partResult != 0)
                    return partResult;
            }

            // When all shared parts match, the string with fewer parts comes first, so "A" sorts
            // before "A1".
            if (xParts.Length < yParts.Length)
                return -1;
            else if (xParts.Length > yParts.Length)
                return 1;

            return 0;
        }

        private static int PartCompare(string left, string right)
        {
            int value;
            // Parts are compared as numbers only when both parse as int. Otherwise, including
            // digit runs beyond int range, CompareTo uses the current culture. Equal numbers such
            // as "02" and "2" return 0, and the caller then goes on to the later parts.
            if (!int.TryParse(left, out value))
                return left.CompareTo(right);

            int value2;
            if (!int.TryParse(right, out value2))
                return left.CompareTo(right);

            return value.CompareTo(value2);
        }
    }
}
