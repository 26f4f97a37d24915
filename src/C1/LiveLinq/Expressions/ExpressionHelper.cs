using System;
using System.Linq.Expressions;

namespace C1.LiveLinq.Expressions
{
    /// <summary>
    /// Builds the comparison and range expressions of index plans and brings predicates and key
    /// selectors into the form the index planner matches.
    /// </summary>
    internal static class ExpressionHelper
    {
        private static readonly System.Reflection.ConstructorInfo DateConstructor = typeof(DateTime).GetConstructor(new[] { typeof(int), typeof(int), typeof(int) });

        /// <summary>
        /// The first moment of the year given by an int expression: new DateTime(year, 1, 1).
        /// </summary>
        public static Expression GetLowerLimit(Expression year)
        {
            return Expression.New(DateConstructor, year, Expression.Constant(1), Expression.Constant(1));
        }

        /// <summary>
        /// The first moment after the year given by an int expression: new DateTime(year + 1, 1, 1).
        /// </summary>
        public static Expression GetUpperLimit(Expression year)
        {
            return GetLowerLimit(Expression.Add(year, Expression.Constant(1)));
        }

        public static Expression Greater(Expression left, Expression right, bool inclusive)
        {
            return inclusive ? Expression.GreaterThanOrEqual(left, right) : Expression.GreaterThan(left, right);
        }

        public static Expression Lesser(Expression left, Expression right, bool inclusive)
        {
            return inclusive ? Expression.LessThanOrEqual(left, right) : Expression.LessThan(left, right);
        }

        /// <summary>
        /// Rewrites the expression with the associative rewriter; the same function comes back when
        /// nothing changed.
        /// </summary>
        public static Function<TSource, TKeyType> Normalize<TSource, TKeyType>(Function<TSource, TKeyType> function)
        {
            var expression = PreparePredicateFunction(function.Expression);
            return expression == function.Expression ? function : new Function<TSource, TKeyType>(expression);
        }

        /// <summary>
        /// Regroups chains of associative operators to the left, e.g. a &amp;&amp; (b &amp;&amp; c)
        /// into (a &amp;&amp; b) &amp;&amp; c, and turns Visual Basic string comparisons into
        /// equality, so the planner sees one shape for each condition. Indexing hints are brought
        /// to their form with a constant action (HintStrippingVisitor).
        /// </summary>
        public static Expression<Func<T, TResult>> PreparePredicateFunction<T, TResult>(Expression<Func<T, TResult>> expression)
        {
            return (Expression<Func<T, TResult>>)new HintStrippingVisitor().Rewrite(expression);
        }
    }
}
