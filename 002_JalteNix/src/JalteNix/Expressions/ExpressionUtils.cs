using System;
using System.Linq.Expressions;

namespace JalteNix.Expressions
{
    /// <summary>
    /// Expression Utilities
    /// </summary>
    internal static class ExpressionUtils
    {
        /// <summary>
        /// Returns the Name of the referenced property/field/method. Useful for OnPropertyChangedNotifications and such.
        /// </summary>
        /// <param name="expression">The expression to be evaluated</param>
        public static string PropertyToString(this Expression expression)
        {
            Expression x = expression;

            // A value-type member returned as object is wrapped in a Convert node. For example, ()
            // => IsSilverIcon arrives as Convert(IsSilverIcon), so strip unary nodes first.
            while(x is UnaryExpression)
            {
                x = ((UnaryExpression)x).Operand;
            }

            MemberExpression memberExp = x as MemberExpression;
            // Only property and field access gets through. A method call such as x.M() is a
            // MethodCallExpression and throws.
            if(memberExp == null) throw new ArgumentException("'x' should be a member expression");
            // Only the outermost member is named: x.A.B yields "B".
            return memberExp.Member.Name;
        }

        /// <summary>
        /// Returns the Name of the referenced property/field/method. Useful for OnPropertyChangedNotifications and such.
        /// </summary>
        /// <param name="expression">The expression to be evaluated</param>
        public static string PropertyToString(Expression<Func<object>> expression)
        {
            if(expression.NodeType != ExpressionType.Lambda) throw new ArgumentException("Value must be a lamda expression", "expression");
            Expression body = expression.Body;
            return PropertyToString(body);
        }

        /// <summary>
        /// Returns the Name of the referenced property/field/method. Useful for OnPropertyChangedNotifications and such.
        /// </summary>
        /// <param name="expression">The expression to be evaluated</param>
        public static string PropertyToString<T>(Expression<Func<T, object>> expression)
        {
            if(expression.NodeType != ExpressionType.Lambda) throw new ArgumentException("Value must be a lamda expression", "expression");
            Expression body = expression.Body;
            return PropertyToString(body);
        }
    }
}
