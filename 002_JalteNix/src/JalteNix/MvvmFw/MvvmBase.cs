/*
 * Base for view models that raises PropertyChanged with a property name given as text or read from
 * lambda expressions such as () => Name.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using JalteNix.Expressions;

namespace JalteNix.MvvmFw
{
    public class MvvmBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(String propertyName)
        {
            PropertyChanged.Raise(propertyName, this);
        }

        /// <summary>
        /// Raises one event per expression, in argument order, through the string overload; an
        /// empty argument list raises nothing.
        /// </summary>
        protected void NotifyPropertyChanged(params Expression<Func<object>>[] expressions)
        {
            foreach (var expr in expressions)
            {
                NotifyPropertyChanged(ExpressionUtils.PropertyToString(expr));
            }
        }
    }
}
