/*
 * With returns the getter's result, or default(TValue) when obj is null; Do runs the action only
 * when obj is not null.
 */
using System;

namespace Zenlavo.NullExtensionHelpers
{
	public static class NullExtensionMethods
	{
		public static TValue With<TObj, TValue>(this TObj obj, Func<TObj, TValue> getter) where TObj : class {
			return obj != null ? getter(obj) : default(TValue);
		}

		public static void Do<TObj>(this TObj obj, Action<TObj> action) where TObj : class {
			if (obj != null) {
				action(obj);
			}
		}
	}
}
