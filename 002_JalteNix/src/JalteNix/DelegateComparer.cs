using System;
using System.Collections.Generic;

namespace JalteNix
{
    /// <summary>
    /// A generic comparer where the delegate function does the comparison.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class DelegateComparer<T> : IComparer<T>
    {
        /// <summary>
        /// A function given in the constructor that does the comparison.
        /// </summary>
        public Func<T, T, int> CompareFunction { get; protected set; }

        /// <summary>
        /// The comparison function is not checked; a null one fails on the first Compare.
        /// </summary>
        public DelegateComparer(Func<T, T, int> compareFunction)
        {
            this.CompareFunction = compareFunction;
        }

        #region IComparer<TFromCollection> Members

        public int Compare(T x, T y)
        {
            return CompareFunction(x, y);
        }
        #endregion
    }
}
