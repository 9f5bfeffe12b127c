using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using JalteNix.Expressions;

namespace JalteNix.MvvmFw
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Makes raising the OnPropertyChanged easier, cleaner and maybe faster.
        /// </summary>
        /// <param name="notify">The property changed event.</param>
        /// <param name="propertyName">The property that has been change</param>
        /// <param name="sender">Sender of the event.</param>
        public static void Raise(this PropertyChangedEventHandler notify, string propertyName, object sender)
        {
            // A null handler means nobody subscribed, and nothing is raised.
            if(notify != null) { notify(sender, new PropertyChangedEventArgs(propertyName)); }
        }

        /// <summary>
        /// Makes raising the OnPropertyChanged easier, cleaner and maybe faster.
        /// </summary>
        /// <param name="handler">The property changed event.</param>
        /// <param name="expression">An expression that points to the changed property</param>
        /// <param name="sender">Sender of the event.</param>
        public static void Raise(this PropertyChangedEventHandler handler, Expression<Func<object>> expression, object sender)
        {
            handler.Raise(ExpressionUtils.PropertyToString(expression), sender);
        }

        /// <summary>
        /// Use this if your ViewModel implements IPublicNotifyPropertyChanged
        /// Usage: viewmodel.NoftifyPropertyChanged(x => x.MyPropertyState, x => x.AnnotherPropertyState);
        /// </summary>
        public static void NotifyPropertyChanged<T>(this T obj, params Expression<Func<T, object>>[] expressions) where T : IPublicNotifyPropertyChanged
        {
            foreach(Expression<Func<T, object>> expression in expressions) {
                // Each expression raises its own notification, in the order given.
                obj.NotifyPropertyChanged(ExpressionUtils.PropertyToString(expression));
            }
        }

        public static void NotifyPropertyChanged<T>(this T obj, params Expression<Func<object>>[] expressions) where T : IPublicNotifyPropertyChanged
        {
            foreach(Expression<Func<object>> expression in expressions) {
                obj.NotifyPropertyChanged(ExpressionUtils.PropertyToString(expression));
            }
        }

        /// <summary>
        /// The handler is never detached. It keeps obj and action alive for as long as obj's event
        /// holds it.
        /// </summary>
        public static void OnPropertyChanged<T>(this T obj, Expression<Func<T, object>> expression, Action<T> action) where T : INotifyPropertyChanged
        {
            var propName = ExpressionUtils.PropertyToString(expression);
            obj.PropertyChanged += (sender, args) =>
            {
                // This is an exact name match. A notification with a null or empty name, which WPF
                // treats as "all properties changed", does not run the action.
                if(args.PropertyName == propName) {
                    // The action receives obj, not the event sender.
                    action(obj);
                }
            };
        }

        /// <summary>
        /// The name is not validated. A misspelled name subscribes successfully and never fires.
        /// </summary>
        public static void OnPropertyChanged<T>(this T obj, string propName, Action action) where T : INotifyPropertyChanged
        {
            obj.PropertyChanged += (sender, args) => {
                if(args.PropertyName == propName) {
                    action();
                }
            };
        }

        public static void OnPropertyChanged<T>(this T obj, Expression<Func<T, object>> expression, Action action) where T : INotifyPropertyChanged
        {
            var propName = ExpressionUtils.PropertyToString(expression);
            obj.OnPropertyChanged(propName, action);
        }

        public static void OnMultiplePropertyChanged<T>(this T obj, Action action, params Expression<Func<T, object>>[] expressions) where T : INotifyPropertyChanged
        {
            // Names are resolved once, at subscription. A bad expression throws here rather than
            // when a change arrives.
            var propNames = expressions.Select(ExpressionUtils.PropertyToString<T>).ToArray();
            obj.PropertyChanged += (sender, args) =>
            {
                if(propNames.Contains(args.PropertyName)) {
                    action();
                }
            };
        }
    }
}
