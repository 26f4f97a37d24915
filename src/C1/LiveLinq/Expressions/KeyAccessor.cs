using System;
using System.Linq.Expressions;

namespace C1.LiveLinq.Expressions
{
    /// <summary>
    /// The side of a comparison that does not depend on the item, such as a constant or a captured
    /// variable: its value is read anew on every request, so an index lookup follows changes of a
    /// captured variable.
    /// </summary>
    internal class KeyAccessor<T>
    {
        private readonly Expression _expression;
        private Func<T> _evaluator;

        public KeyAccessor(Expression expression)
        {
            _expression = expression;
        }

        public Expression Expression
        {
            get { return _expression; }
        }

        /// <summary>
        /// The expression typed as <typeparamref name="T" />, to stand for the value inside a
        /// predicate over keys.
        /// </summary>
        public Expression ConstantParameter
        {
            get { return _expression.EnsureType(typeof(T)); }
        }

        /// <summary>
        /// A constant is read directly; any other expression is compiled once and evaluated on each
        /// call.
        /// </summary>
        public T GetValue()
        {
            var constant = _expression as ConstantExpression;
            if (constant != null)
                return (T)constant.Value;
            if (_evaluator == null)
                _evaluator = System.Linq.Expressions.Expression.Lambda<Func<T>>(ConstantParameter).Compile();
            return _evaluator();
        }
    }
}
