using System;
using System.Collections.Generic;

namespace CMUtils
{
    /// <summary>
    /// Compares strings in natural order: runs of digits compare by their value, so "C2" comes
    /// before "C12", and the text between them compares without regard to case. The split of
    /// each string is cached while the comparer lives; Dispose drops the cache.
    /// </summary>
    public class NewNaturalComparer : IComparer<string>, IDisposable
    {
        private Dictionary<string, string[]> Parts = new Dictionary<string, string[]>();

        /// <summary>
        /// Returns a negative number when x comes first, 0 when the two are the same and a
        /// positive number when y comes first. Null comes before any string.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public int Compare(string x, string y)
        {
            if (ReferenceEquals(x, y))
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;
            string[] partsX = Split(x);
            string[] partsY = Split(y);
            for (int i = 0; i < partsX.Length && i < partsY.Length; i++)
            {
                int result;
                if (char.IsDigit(partsX[i][0]) && char.IsDigit(partsY[i][0]))
                    result = CompareNumbers(partsX[i], partsY[i]);
                else
                    result = string.Compare(partsX[i], partsY[i], StringComparison.OrdinalIgnoreCase);
                if (result != 0)
                    return result;
            }
            if (partsX.Length != partsY.Length)
                return partsX.Length.CompareTo(partsY.Length);
            // Strings that differ only in case still get a fixed order.
            return string.CompareOrdinal(x, y);
        }

        /// <summary>
        /// Compares two runs of digits by value, whatever their length: "007" and "7" are the same
        /// value, and then the one with fewer leading zeros comes first.
        /// </summary>
        private static int CompareNumbers(string a, string b)
        {
            string trimmedA = a.TrimStart('0');
            string trimmedB = b.TrimStart('0');
            if (trimmedA.Length != trimmedB.Length)
                return trimmedA.Length.CompareTo(trimmedB.Length);
            int result = string.CompareOrdinal(trimmedA, trimmedB);
            if (result != 0)
                return result;
            return a.Length.CompareTo(b.Length);
        }

        /// <summary>
        /// Splits a string into alternating runs of digits and of other characters, for example
        /// "Fe12a" into "Fe", "12" and "a".
        /// </summary>
        private string[] Split(string s)
        {
            string[] parts;
            if (Parts.TryGetValue(s, out parts))
                return parts;
            List<string> list = new List<string>();
            int start = 0;
            for (int i = 1; i <= s.Length; i++)
            {
                if (i == s.Length || char.IsDigit(s[i]) != char.IsDigit(s[start]))
                {
                    list.Add(s.Substring(start, i - start));
                    start = i;
                }
            }
            parts = list.ToArray();
            Parts[s] = parts;
            return parts;
        }

        /// <summary>
        /// Drops the cached splits.
        /// </summary>
        public void Dispose()
        {
            Parts.Clear();
        }
    }
}
