using System;
using System.Collections.Generic;

namespace JalteNix
{
    /// <summary>
    /// A comparer that makes comparison based on a selector function.
    /// </summary>
    /// <typeparam name="T">The type of the collection</typeparam>
    public class SelectorComparer<T> : IComparer<T>
    {
        /// <summary>
        /// A function given in the constructor that selects a value or map to
        /// base the comparison.s</summary>
        public Func<T, int> Selector { get; protected set; }

        public SelectorComparer(Func<T, int> selector)
        {
            this.Selector = selector;
        }

        #region IComparer<TFromCollection> Members

        public int Compare(T x, T y)
        {
            return Selector(x).CompareTo(Selector(y));
        }
        #endregion
    }
}
