using System;
using System.Linq.Expressions;

namespace C1.LiveLinq.Expressions
{
    /// <summary>
    /// A two-argument function kept both as an expression tree and as a delegate compiled on
    /// demand.
    /// </summary>
    internal class Function<T1, T2, T3> : Lambda<Func<T1, T2, T3>>
    {
        public Function(Expression<Func<T1, T2, T3>> expression)
            : base(expression)
        {
        }

        /// <summary>
        /// A lambda of another delegate type is rebuilt over the same parameters, its body converted
        /// to <typeparamref name="T3" />.
        /// </summary>
        public Function(LambdaExpression expression)
            : base(expression as Expression<Func<T1, T2, T3>> ?? System.Linq.Expressions.Expression.Lambda<Func<T1, T2, T3>>(expression.Body.EnsureType(typeof(T3)), expression.Parameters))
        {
        }

        internal Function(Expression<Func<T1, T2, T3>> expression, Func<T1, T2, T3> compiled)
            : base(expression, compiled)
        {
        }

        public ParameterExpression Parameter1
        {
            get { return Expression.Parameters[0]; }
        }

        public ParameterExpression Parameter2
        {
            get { return Expression.Parameters[1]; }
        }

        /// <summary>
        /// Gets the body of the expression.
        /// </summary>
        public Expression Body
        {
            get { return Expression.Body; }
        }

        public T3 Invoke(T1 argument1, T2 argument2)
        {
            return AsDelegate()(argument1, argument2);
        }

        /// <summary>
        /// The same function taking its arguments in the other order; it calls this function's
        /// delegate.
        /// </summary>
        public Function<T2, T1, T3> Swap()
        {
            var swapped = System.Linq.Expressions.Expression.Lambda<Func<T2, T1, T3>>(Body, Parameter2, Parameter1);
            return new Function<T2, T1, T3>(swapped, (y, x) => AsDelegate()(x, y));
        }

        /// <summary>
        /// The first argument recovered from the result, e.g. r =&gt; r.A for (a, b) =&gt; new { A
        /// = a, B = b }; null when the result does not keep it.
        /// </summary>
        public Function<T3, T1> InvertFirst()
        {
            var inverse = Expression.Invert(0);
            return inverse == null ? null : new Function<T3, T1>(inverse);
        }

        /// <summary>
        /// The second argument recovered from the result; null when the result does not keep it.
        /// </summary>
        public Function<T3, T2> InvertSecond()
        {
            var inverse = Expression.Invert(1);
            return inverse == null ? null : new Function<T3, T2>(inverse);
        }

        /// <summary>
        /// Whether the result is the first argument itself; with <paramref name="allowConversion" />
        /// also when it is that argument converted.
        /// </summary>
        public bool ReturnsParameter1(bool allowConversion)
        {
            return Returns(Parameter1, allowConversion);
        }

        public bool ReturnsParameter2(bool allowConversion)
        {
            return Returns(Parameter2, allowConversion);
        }

        private bool Returns(ParameterExpression parameter, bool allowConversion)
        {
            return (allowConversion ? Body.StripConversion() : Body) == parameter;
        }
    }
}
