using System.Linq.Expressions;

namespace C1.LiveLinq.Expressions
{
    /// <summary>
    /// Computes a value of type <typeparamref name="T" /> from an expression by dispatching on the
    /// node kind. Every node kind that has no method of its own goes to <see cref="DefaultVisit" />,
    /// and so do the kinds a derived class does not override. Children are visited only where a
    /// derived class does it.
    /// </summary>
    internal abstract class ExpressionVisitor<T>
    {
        public T Visit(Expression expression)
        {
            var binary = expression as BinaryExpression;
            if (binary != null)
                return VisitBinary(binary);
            var unary = expression as UnaryExpression;
            if (unary != null)
                return VisitUnary(unary);
            var member = expression as MemberExpression;
            if (member != null)
                return VisitMemberAccess(member);
            var call = expression as MethodCallExpression;
            if (call != null)
                return VisitMethodCall(call);
            var newExpression = expression as NewExpression;
            if (newExpression != null)
                return VisitNew(newExpression);
            var memberInit = expression as MemberInitExpression;
            if (memberInit != null)
                return VisitMemberInit(memberInit);
            var parameter = expression as ParameterExpression;
            if (parameter != null)
                return VisitParameter(parameter);
            return DefaultVisit(expression);
        }

        protected virtual T DefaultVisit(Expression expression)
        {
            return default(T);
        }

        protected virtual T VisitBinary(BinaryExpression expression)
        {
            return DefaultVisit(expression);
        }

        protected virtual T VisitUnary(UnaryExpression expression)
        {
            return DefaultVisit(expression);
        }

        protected virtual T VisitMemberAccess(MemberExpression expression)
        {
            return DefaultVisit(expression);
        }

        protected virtual T VisitMethodCall(MethodCallExpression expression)
        {
            return DefaultVisit(expression);
        }

        protected virtual T VisitNew(NewExpression expression)
        {
            return DefaultVisit(expression);
        }

        /// <summary>
        /// An initializer is visited as its constructor call.
        /// </summary>
        protected virtual T VisitMemberInit(MemberInitExpression expression)
        {
            return VisitNew(expression.NewExpression);
        }

        protected virtual T VisitParameter(ParameterExpression expression)
        {
            return DefaultVisit(expression);
        }
    }
}
