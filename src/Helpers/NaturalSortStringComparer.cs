/*
 * Orders strings by comparing their digit and non-digit runs pair by pair, and falls back to
 * ordinal order; descending negates every result.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EasyPDF.Helpers
{
    /// <summary>
    /// Compares digit runs as numbers, so "file2" comes before "file10".
    /// </summary>
    internal class NaturalSortStringComparer : IComparer<string>
    {
        private readonly int _direction;

        public NaturalSortStringComparer(bool asc = true)
        {
            _direction = asc ? 1 : -1;
        }

        public int Compare(string x, string y)
        {
            if (x == null || y == null)
                return _direction * (x == null ? (y == null ? 0 : -1) : 1);

            // The capture group keeps the digit runs, so "file10" splits into "file", "10" and "".
            string[] xParts = Regex.Split(x, "([0-9]+)");
            string[] yParts = Regex.Split(y, "([0-9]+)");
            for (int i = 0; i < xParts.Length && i < yParts.Length; i++)
            {
                // Runs that both parse as ulong compare as numbers; other runs, including digit
                // runs too long for ulong, compare as text ignoring case.
                int result = ulong.TryParse(xParts[i], out ulong xNumber) && ulong.TryParse(yParts[i], out ulong yNumber)
                    ? xNumber.CompareTo(yNumber)
                    : string.Compare(xParts[i], yParts[i], StringComparison.CurrentCultureIgnoreCase);
                if (result != 0)
                    return _direction * result;
            }
            // When all runs are equal, "a01" still sorts before "a1" by ordinal order.
            return _direction * string.CompareOrdinal(x, y);
        }
    }
}
