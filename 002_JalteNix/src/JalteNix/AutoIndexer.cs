/*
 * An indexer whose get and set forward to the getter and setter delegates given at construction,
 * so lambdas can back indexed access.
 */
using System;

namespace JalteNix
{
	public class AutoIndexer<TVal, TIndexer>
	{
		public Func<TIndexer, TVal> Getter { get; protected set; }
		public Action<TIndexer, TVal> Setter { get; protected set; }

		public AutoIndexer(Func<TIndexer, TVal> getter, Action<TIndexer, TVal> setter) {
			Getter = getter;
			Setter = setter;
		}

		public TVal this[TIndexer idx] {
			get { return Getter(idx); }
			set { Setter(idx, value); }
		}
	}
}
