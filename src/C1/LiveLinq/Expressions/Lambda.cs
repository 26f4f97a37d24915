using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace C1.LiveLinq.Expressions
{
    /// <summary>
    /// Builds, takes apart and inverts lambda expressions, and wraps them as
    /// <see cref="Function{T1,T2}" />.
    /// </summary>
    internal static class Lambda
    {
        public static Function<T1, T2> ToFunc<T1, T2>(this Expression<Func<T1, T2>> expression)
        {
            return new Function<T1, T2>(expression);
        }

        public static Function<T1, T2, T3> ToFunc<T1, T2, T3>(this Expression<Func<T1, T2, T3>> expression)
        {
            return new Function<T1, T2, T3>(expression);
        }

        /// <summary>
        /// Wraps a delegate; its expression is an invocation of the delegate, and the delegate is
        /// used as it is instead of being compiled.
        /// </summary>
        public static Function<T1, T2> ToFunc<T1, T2>(this Func<T1, T2> function)
        {
            var parameter = Expression.Parameter(typeof(T1), "x");
            return new Function<T1, T2>(Function<T1, T2>(Expression.Invoke(Expression.Constant(function), parameter), parameter), function);
        }

        public static Function<T1, T2, T3> ToFunc<T1, T2, T3>(this Func<T1, T2, T3> function)
        {
            var parameter1 = Expression.Parameter(typeof(T1), "x");
            var parameter2 = Expression.Parameter(typeof(T2), "y");
            return new Function<T1, T2, T3>(Function<T1, T2, T3>(Expression.Invoke(Expression.Constant(function), parameter1, parameter2), parameter1, parameter2), function);
        }

        public static Expression<Func<T1, T2>> Function<T1, T2>(this Expression body, ParameterExpression parameter)
        {
            return Expression.Lambda<Func<T1, T2>>(body, parameter);
        }

        public static Expression<Func<T1, T2, T3>> Function<T1, T2, T3>(Expression body, ParameterExpression parameter1, ParameterExpression parameter2)
        {
            return Expression.Lambda<Func<T1, T2, T3>>(body, parameter1, parameter2);
        }

        /// <summary>
        /// A lambda over the given parameters, of the Func or Action type its body calls for.
        /// </summary>
        public static LambdaExpression Function(this Expression body, params ParameterExpression[] parameters)
        {
            return Expression.Lambda(body, parameters);
        }

        /// <summary>
        /// The expression of the function; a null function throws for the named argument.
        /// </summary>
        public static LambdaExpression AsLambdaSafe<T, TKey>(this Function<T, TKey> function, string argumentName)
        {
            if (function == null)
                throw new ArgumentNullException(argumentName);
            return function.Expression;
        }

        /// <summary>
        /// The body of the lambda with each parameter replaced by the argument at its position,
        /// as if the lambda were inlined into a call.
        /// </summary>
        public static Expression ExtractBody(this LambdaExpression lambda, params Expression[] arguments)
        {
            return lambda.Body.Replace(x =>
            {
                var index = lambda.Parameters.IndexOf(x as ParameterExpression);
                return index < 0 ? ExpressionExtensions.Nothing : arguments[index];
            });
        }

        public static Expression ExtractBody<T0, T1, T2>(Expression<Func<T0, T1, T2>> lambda, Expression argument1, Expression argument2)
        {
            return ExtractBody((LambdaExpression)lambda, argument1, argument2);
        }

        public static bool DependsOnParameter(LambdaExpression lambda, int index)
        {
            return lambda.Body.Contains(lambda.Parameters[index]);
        }

        /// <summary>
        /// Whether the body reads any of the lambda's parameters; if not, it can be evaluated
        /// once.
        /// </summary>
        public static bool IsDependentOnParameters(this LambdaExpression lambda)
        {
            return lambda.Body.Expand().Any(x => x.NodeType == ExpressionType.Parameter && lambda.Parameters.Contains((ParameterExpression)x));
        }

        public static bool IsIdentityFunction(this LambdaExpression lambda)
        {
            return lambda.Parameters.Count == 1 && lambda.Body == lambda.Parameters[0];
        }

        /// <summary>
        /// The same lambda with its body converted to the given type.
        /// </summary>
        public static LambdaExpression MakeReturnType(this LambdaExpression lambda, Type type)
        {
            return Expression.Lambda(lambda.Body.EnsureType(type), lambda.Parameters);
        }

        /// <summary>
        /// The same lambda taking every parameter as the given type; the body converts each one
        /// back to its former type.
        /// </summary>
        public static LambdaExpression MakeParameterTypes(this LambdaExpression lambda, Type type)
        {
            var parameters = lambda.Parameters.Select(p => Expression.Parameter(type, p.Name)).ToArray();
            var arguments = parameters.Select((p, i) => p.EnsureType(lambda.Parameters[i].Type)).ToArray();
            return Expression.Lambda(lambda.ExtractBody(arguments), parameters);
        }

        /// <summary>
        /// The same lambda without the conversions on top of its body.
        /// </summary>
        public static LambdaExpression RemoveResultConversion(this LambdaExpression lambda)
        {
            var body = lambda.Body.StripConversion();
            return body == lambda.Body ? lambda : Expression.Lambda(body, lambda.Parameters);
        }

        /// <summary>
        /// Recovers the argument at <paramref name="index" /> from the result of the lambda: for
        /// (a, b) =&gt; new { A = a, B = b } and index 1 this is r =&gt; r.B. Null when the result
        /// does not keep that argument.
        /// </summary>
        public static LambdaExpression Invert(this LambdaExpression lambda, int index)
        {
            return InvertTo(lambda, lambda.Parameters[index]);
        }

        /// <summary>
        /// Recovers selector(argument at <paramref name="index" />) from the result of the lambda:
        /// for (a, b) =&gt; new { a.Name, b.Id } and the selector x =&gt; x.Name on argument 0 this
        /// is r =&gt; r.Name. Null when the result does not keep that value.
        /// </summary>
        public static LambdaExpression Invert(this LambdaExpression lambda, int index, LambdaExpression selector)
        {
            return InvertTo(lambda, selector.ExtractBody(lambda.Parameters[index]));
        }

        private static LambdaExpression InvertTo(LambdaExpression lambda, Expression target)
        {
            var result = Expression.Parameter(lambda.Body.Type, "r");
            var path = FindPath(lambda.Body, target, result, new ExpressionEqualityComparer(ExpressionComparisonOptions.ParametersByIndex));
            return path == null ? null : Expression.Lambda(path, result);
        }

        /// <summary>
        /// Looks for the target in the expression and in the members it initializes (nested
        /// anonymous types included); returns the member access that reads it from the result.
        /// </summary>
        private static Expression FindPath(Expression expression, Expression target, Expression access, ExpressionEqualityComparer comparer)
        {
            if (comparer.Equals(expression, target))
                return access;
            var newExpression = expression as NewExpression;
            if (newExpression != null && newExpression.Members != null)
            {
                for (var i = 0; i < newExpression.Members.Count; i++)
                {
                    var path = FindPath(newExpression.Arguments[i], target, Expression.MakeMemberAccess(access, ToFieldOrProperty(newExpression.Members[i])), comparer);
                    if (path != null)
                        return path;
                }
            }
            var memberInit = expression as MemberInitExpression;
            if (memberInit != null)
            {
                foreach (var assignment in memberInit.Bindings.OfType<MemberAssignment>())
                {
                    var path = FindPath(assignment.Expression, target, Expression.MakeMemberAccess(access, assignment.Member), comparer);
                    if (path != null)
                        return path;
                }
            }
            return null;
        }

        /// <summary>
        /// The members of an anonymous type's constructor call may be given as property getters.
        /// </summary>
        private static MemberInfo ToFieldOrProperty(MemberInfo member)
        {
            var getter = member as MethodInfo;
            if (getter == null)
                return member;
            return getter.DeclaringType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).First(p => p.GetGetMethod(true) == getter);
        }

        /// <summary>
        /// Rewrites <paramref name="function" />, a lambda over some type, as a lambda over the
        /// result of <paramref name="selector" /> on that type: each occurrence of the selector's
        /// body becomes the new parameter. For x =&gt; x.Name == "a" and the selector x =&gt; x.Name
        /// this is k =&gt; k == "a". Null when the function reads its parameter in another way.
        /// </summary>
        public static LambdaExpression InvertSubstitution(LambdaExpression function, LambdaExpression selector)
        {
            var parameter = function.Parameters[0];
            var selected = selector.ExtractBody(parameter);
            var key = Expression.Parameter(selected.Type, "k");
            var comparer = new ExpressionEqualityComparer(ExpressionComparisonOptions.ParametersByIndex);
            var body = function.Body.Replace(x => comparer.Equals(x, selected) ? key : ExpressionExtensions.Nothing);
            if (body.Contains(parameter))
                return null;
            return Expression.Lambda(body, key);
        }

        /// <summary>
        /// The lambda as text, with captured variables shown by their names instead of as fields of
        /// compiler-generated closure objects.
        /// </summary>
        public static string ToXmlFriendlyString(this LambdaExpression lambda)
        {
            return lambda.Replace(x =>
            {
                var member = x as MemberExpression;
                if (member != null && member.Expression is ConstantExpression && member.Member.DeclaringType.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false))
                    return Expression.Parameter(member.Type, member.Member.Name);
                return ExpressionExtensions.Nothing;
            }).ToString();
        }
    }
}
