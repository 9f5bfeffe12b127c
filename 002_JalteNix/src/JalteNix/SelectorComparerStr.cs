using System;
using System.Collections.Generic;

namespace JalteNix
{
    /// <summary>
    /// A comparer that makes comparison based on a selector function.
    /// </summary>
    /// <typeparam name="T">The type of the collection</typeparam>
    public class SelectorComparerStr<T> : IComparer<T>
    {
        /// <summary>
        /// A function given in the constructor that selects a value or map to
        /// base the comparison.s</summary>
        public Func<T, string> Selector { get; protected set; }

        public SelectorComparerStr(Func<T, string> selector)
        {
            this.Selector = selector;
        }

        #region IComparer<TFromCollection> Members

        public int Compare(T x, T y)
        {
            // Ordinal comparison is culture-independent and case-sensitive; a null selector result
            // sorts first.
            return string.CompareOrdinal(Selector(x), Selector(y));
        }
        #endregion
    }
}
