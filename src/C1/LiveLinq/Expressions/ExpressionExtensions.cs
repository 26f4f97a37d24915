using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace C1.LiveLinq.Expressions
{
    /// <summary>
    /// Evaluating, walking, rewriting and comparing expression trees.
    /// </summary>
    internal static class ExpressionExtensions
    {
        /// <summary>
        /// Returned by a replacer of <see cref="Replace(Expression, Func{Expression, Expression})" />
        /// to keep a node and go on into its children.
        /// </summary>
        public static readonly Expression Nothing = Expression.Empty();

        /// <summary>
        /// The value of the expression: a constant is read, anything else is compiled and run.
        /// </summary>
        public static T Eval<T>(this Expression expression)
        {
            var constant = expression as ConstantExpression;
            if (constant != null)
                return (T)constant.Value;
            return Expression.Lambda<Func<T>>(expression.EnsureType(typeof(T))).Compile()();
        }

        /// <summary>
        /// The expression and all its sub-expressions, level by level.
        /// </summary>
        public static IEnumerable<Expression> Expand(this Expression expression)
        {
            return expression.Expand(x => true);
        }

        /// <summary>
        /// The expression and its sub-expressions, level by level; the children of a node are
        /// visited only where <paramref name="expandChildren" /> holds for it.
        /// </summary>
        public static IEnumerable<Expression> Expand(this Expression expression, Func<Expression, bool> expandChildren)
        {
            var worklist = new ExpressionWorklist();
            worklist.Enqueue(expression);
            while (worklist.Count > 0)
            {
                var current = worklist.Dequeue();
                yield return current;
                if (expandChildren(current))
                    worklist.EnqueueChildren(current);
            }
        }

        public static bool Contains(this Expression expression, ExpressionType nodeType)
        {
            return expression.Expand().Any(x => x.NodeType == nodeType);
        }

        /// <summary>
        /// Whether the node occurs in the tree.
        /// </summary>
        public static bool Contains(this Expression expression, Expression node)
        {
            return expression.Expand().Contains(node);
        }

        /// <summary>
        /// Rewrites the tree from the top: where the replacer returns a node, that node takes the
        /// place of the subtree as it is; where it returns <see cref="Nothing" />, the node is kept
        /// and its children are replaced in turn.
        /// </summary>
        public static Expression Replace(this Expression expression, Func<Expression, Expression> replacer)
        {
            return new Replacer(replacer).Visit(expression);
        }

        public static Expression Replace(this Expression expression, Func<Expression, bool> predicate, Func<Expression, Expression> replacement)
        {
            return expression.Replace(x => predicate(x) ? replacement(x) : Nothing);
        }

        public static Expression Replace(this Expression expression, Func<Expression, bool> predicate, Expression replacement)
        {
            return expression.Replace(x => predicate(x) ? replacement : Nothing);
        }

        /// <summary>
        /// Puts <paramref name="replacement" /> wherever the node <paramref name="target" />
        /// occurs.
        /// </summary>
        public static Expression Replace(this Expression expression, Expression target, Expression replacement)
        {
            return expression.Replace(x => x == target ? replacement : Nothing);
        }

        public static bool DeepEquals(this Expression expression, Expression other, ExpressionComparisonOptions options)
        {
            return new ExpressionEqualityComparer(options).Equals(expression, other);
        }

        public static int DeepGetHashCode(this Expression expression, ExpressionComparisonOptions options)
        {
            return new ExpressionEqualityComparer(options).GetHashCode(expression);
        }

        /// <summary>
        /// The expression without the conversions on top of it.
        /// </summary>
        public static Expression StripConversion(this Expression expression)
        {
            while (expression.NodeType == ExpressionType.Convert || expression.NodeType == ExpressionType.ConvertChecked)
                expression = ((UnaryExpression)expression).Operand;
            return expression;
        }

        /// <summary>
        /// The expression converted to the type, unless it has that type already.
        /// </summary>
        public static Expression EnsureType(this Expression expression, Type type)
        {
            return expression.Type == type ? expression : Expression.Convert(expression, type);
        }

        public static KeyAccessor<T> ToConst<T>(this Expression expression)
        {
            return new KeyAccessor<T>(expression);
        }

        /// <summary>
        /// Operators whose operands may be regrouped without changing the result. Floating-point
        /// sums and products are left out, since regrouping them changes rounding, and so are
        /// user-defined operators.
        /// </summary>
        public static bool IsAssociative(this Expression expression)
        {
            var binary = expression as BinaryExpression;
            if (binary == null || binary.Method != null)
                return false;
            switch (binary.NodeType)
            {
                case ExpressionType.AndAlso:
                case ExpressionType.OrElse:
                case ExpressionType.And:
                case ExpressionType.Or:
                case ExpressionType.ExclusiveOr:
                    return true;
                case ExpressionType.Add:
                case ExpressionType.Multiply:
                    var type = Nullable.GetUnderlyingType(binary.Type) ?? binary.Type;
                    return type != typeof(float) && type != typeof(double);
                default:
                    return false;
            }
        }

        /// <summary>
        /// A conditional and, or a non-conditional and of booleans.
        /// </summary>
        public static bool IsLogicalAnd(this Expression expression)
        {
            return expression.NodeType == ExpressionType.AndAlso || (expression.NodeType == ExpressionType.And && expression.Type == typeof(bool));
        }

        /// <summary>
        /// Both conditions joined by a conditional and; a null side is left out.
        /// </summary>
        public static Expression SafeAndAlso(this Expression left, Expression right)
        {
            if (left == null)
                return right;
            if (right == null)
                return left;
            return Expression.AndAlso(left, right);
        }

        public static LambdaExpression SafeAndAlso(LambdaExpression left, LambdaExpression right)
        {
            if (left == null)
                return right;
            if (right == null)
                return left;
            return AndAlso(left, right);
        }

        /// <summary>
        /// A predicate true where both are: the second one's body is taken over the first one's
        /// parameters.
        /// </summary>
        public static LambdaExpression AndAlso(LambdaExpression left, LambdaExpression right)
        {
            return Expression.Lambda(Expression.AndAlso(left.Body, right.ExtractBody(left.Parameters.ToArray())), left.Parameters);
        }

        /// <summary>
        /// The function joined with one more condition; a null function stands for no condition.
        /// </summary>
        public static Function<T, bool> AndAlso<T>(this Function<T, bool> function, Expression<Func<T, bool>> condition)
        {
            if (function == null)
                return new Function<T, bool>(condition);
            return new Function<T, bool>(AndAlso(function.Expression, condition));
        }

        /// <summary>
        /// Guards member accesses and instance calls on references: where the object is null the
        /// access gives the default value of its type instead of throwing.
        /// </summary>
        public static Expression EliminateNulls(this Expression expression)
        {
            return new NullEliminator().Visit(expression);
        }

        private sealed class Replacer : ExpressionVisitor
        {
            private readonly Func<Expression, Expression> _replacer;

            public Replacer(Func<Expression, Expression> replacer)
            {
                _replacer = replacer;
            }

            public override Expression Visit(Expression node)
            {
                if (node == null)
                    return null;
                var replacement = _replacer(node);
                return replacement == Nothing ? base.Visit(node) : replacement;
            }
        }

        private sealed class NullEliminator : ExpressionVisitor
        {
            protected override Expression VisitMember(MemberExpression node)
            {
                var visited = (MemberExpression)base.VisitMember(node);
                if (NeedsNoTest(visited.Expression))
                    return visited;
                var instance = Instance(visited.Expression);
                return Guard(visited.Expression, instance, visited.Update(instance));
            }

            protected override Expression VisitMethodCall(MethodCallExpression node)
            {
                var visited = (MethodCallExpression)base.VisitMethodCall(node);
                if (NeedsNoTest(visited.Object))
                    return visited;
                var instance = Instance(visited.Object);
                return Guard(visited.Object, instance, visited.Update(instance, visited.Arguments));
            }

            /// <summary>
            /// Static members, value types and non-null constants need no test.
            /// </summary>
            private static bool NeedsNoTest(Expression instance)
            {
                return instance == null || instance.Type.IsValueType || instance.NodeType == ExpressionType.Constant && ((ConstantExpression)instance).Value != null;
            }

            /// <summary>
            /// A parameter is tested as it is; any other object is computed once into a variable,
            /// so a call that yields it does not run twice.
            /// </summary>
            private static ParameterExpression Instance(Expression instance)
            {
                return instance as ParameterExpression ?? Expression.Variable(instance.Type, "instance");
            }

            private static Expression Guard(Expression instance, ParameterExpression variable, Expression access)
            {
                Expression guarded = Expression.Condition(Expression.ReferenceEqual(variable, Expression.Constant(null, variable.Type)), Expression.Default(access.Type), access);
                if (variable == instance)
                    return guarded;
                return Expression.Block(access.Type, new[] { variable }, Expression.Assign(variable, instance), guarded);
            }
        }
    }
}
