using System;
using System.Linq.Expressions;

namespace C1.LiveLinq.Expressions
{
    /// <summary>
    /// A one-argument function kept both as an expression tree and as a delegate compiled on
    /// demand.
    /// </summary>
    /// <typeparam name="T1">The type of the argument.</typeparam>
    /// <typeparam name="T2">The type of the result.</typeparam>
    public class Function<T1, T2> : Lambda<Func<T1, T2>>
    {
        /// <summary>
        /// Wraps the expression; the delegate is compiled on first use.
        /// </summary>
        public Function(Expression<Func<T1, T2>> expression)
            : base(expression)
        {
        }

        /// <summary>
        /// A lambda of another delegate type is rebuilt over the same parameter, its body converted
        /// to <typeparamref name="T2" />.
        /// </summary>
        public Function(LambdaExpression expression)
            : base(expression as Expression<Func<T1, T2>> ?? System.Linq.Expressions.Expression.Lambda<Func<T1, T2>>(expression.Body.EnsureType(typeof(T2)), expression.Parameters))
        {
        }

        /// <summary>
        /// A function with the body over the parameter.
        /// </summary>
        public Function(Expression body, ParameterExpression parameter)
            : base(System.Linq.Expressions.Expression.Lambda<Func<T1, T2>>(body, parameter))
        {
        }

        internal Function(Expression<Func<T1, T2>> expression, Func<T1, T2> compiled)
            : base(expression, compiled)
        {
        }

        /// <summary>
        /// Gets the parameter of the expression.
        /// </summary>
        public ParameterExpression Parameter
        {
            get { return Expression.Parameters[0]; }
        }

        /// <summary>
        /// Gets the body of the expression.
        /// </summary>
        public Expression Body
        {
            get { return Expression.Body; }
        }

        /// <summary>
        /// Calls the function on the argument.
        /// </summary>
        public T2 Invoke(T1 argument)
        {
            return AsDelegate()(argument);
        }

        /// <summary>
        /// True when the body is the parameter itself. With <paramref name="checkSelect" /> a body
        /// that only converts the parameter counts as well, since a selection through it yields the
        /// same objects.
        /// </summary>
        public virtual bool IsIdentityFunction(bool checkSelect = false)
        {
            var body = checkSelect ? Expression.Body.StripConversion() : Expression.Body;
            return body == Parameter;
        }

        /// <summary>
        /// The argument recovered from the result, e.g. r =&gt; r.A for x =&gt; new { A = x };
        /// null when the result does not keep the argument.
        /// </summary>
        public Function<T2, T1> Invert()
        {
            var inverse = Expression.Invert(0);
            return inverse == null ? null : new Function<T2, T1>(inverse);
        }

        /// <summary>
        /// This function applied to the result of <paramref name="inner" />: x =&gt;
        /// this(inner(x)), with the body of <paramref name="inner" /> put in place of the parameter.
        /// </summary>
        public Function<TNew, T2> Substitute<TNew, TArgument>(Function<TNew, TArgument> inner)
        {
            return new Function<TNew, T2>(Expression.ExtractBody(inner.Body.EnsureType(typeof(T1))), inner.Parameter);
        }
    }
}
