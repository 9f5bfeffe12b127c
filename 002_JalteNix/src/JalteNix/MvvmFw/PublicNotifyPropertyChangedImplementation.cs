/*
 * Raises change notifications for several properties in one call, turning each lambda into a
 * property name with ExpressionUtils.PropertyToString and raising them in the given order.
 */
using System;
using System.Linq.Expressions;
using JalteNix.Expressions;

namespace JalteNix.MvvmFw
{
    public static class PublicNotifyPropertyChangedImplementation
    {
        public static void NotifyPropertyChanged(this IPublicNotifyPropertyChanged obj,
            params Expression<Func<object>>[] expressions)
        {
            foreach (var expression in expressions)
            {
                obj.NotifyPropertyChanged(ExpressionUtils.PropertyToString(expression));
            }
        }
    }
}
