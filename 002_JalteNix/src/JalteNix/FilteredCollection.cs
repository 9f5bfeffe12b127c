/*
 * A live view over a base collection that exposes only items of type T. Reads filter with OfType
 * on every call, while Add, Remove and Contains go straight to the base collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JalteNix
{
	public class FilteredCollection<TBase, T> : ICollection<T> where T : TBase
	{
		public ICollection<TBase> BaseCollection { get; protected set; }

		public FilteredCollection(ICollection<TBase> baseCollection) {
			BaseCollection = baseCollection;
		}

		public IEnumerator<T> GetEnumerator() {
			return BaseCollection.OfType<T>().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}

		public void Add(T item) {
			BaseCollection.Add(item);
		}

		public void Clear() {
			// Clear removes only T items, leaving other base items; they are copied first, as the
			// view changes with each removal.
			foreach (var item in this.ToArray()) {
				BaseCollection.Remove(item);
			}
		}

		public bool Contains(T item) {
			return BaseCollection.Contains(item);
		}

		public void CopyTo(T[] array, int arrayIndex) {
			var baseArr = BaseCollection.OfType<T>().ToArray();
			Array.Copy(baseArr, 0, array, arrayIndex, baseArr.Length);
		}

		public bool Remove(T item) {
			return BaseCollection.Remove(item);
		}

		/// <summary>
		/// Counts with a full scan on each call; OfType skips nulls, so a null added through Add is
		/// neither counted nor enumerated.
		/// </summary>
		public int Count { get { return BaseCollection.OfType<T>().Count(); } }
		public bool IsReadOnly { get { return BaseCollection.IsReadOnly; } }
	}
}
