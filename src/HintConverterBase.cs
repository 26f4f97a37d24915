/*
 * Base class for hint converters. Subclasses implement Convert, which strips a hint from an
 * expression and reports its result. They may also override FixVariableSettingCore, which Rewrite
 * calls with any outer Convert removed before wrapping the result in that conversion again.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Optimization;
using Expression=System.Linq.Expressions.Expression;

abstract class HintConverterBase : IExpressionConverter
{
    #region Methods

    public abstract ConverterResult Convert(ref Expression expression);

    public Expression Rewrite(Expression expression)
    {
        UnaryConversionScope node = new UnaryConversionScope(ref expression);
        expression = FixVariableSettingCore(expression);
        return node.ApplyConversion(expression);
    }

    protected virtual Expression FixVariableSettingCore(Expression expression)
    {
        return expression;
    }

    protected static Exception CreateUnexpectedException(Expression expression)
    {
        return new QueryOptimizationException(StringExtensions.InvariantFormat(EMOptimization.HintConverter_UnexpectedExpression, expression));
    }

    /// <summary>
    /// Turns call into a call of indexedMethod with a constant action as its last argument. An
    /// indexedMethod call that already has a constant action is returned unchanged, and one with a
    /// computed action has it evaluated now. Any other call gets Hints.DefaultAction appended, e.g.
    /// Indexed(x) becomes Indexed(x, Optional) under the default setting.
    /// </summary>
    protected static Expression EnsureIndexedCall(MethodCallExpression call, MethodInfo indexedMethod)
    {
        if (call.Method.IsGenericMethod ? call.Method.GetGenericMethodDefinition() == indexedMethod : call.Method == indexedMethod)
        {
            Expression lastArgument = call.Arguments[call.Arguments.Count - 1];
            if (lastArgument.NodeType == ExpressionType.Constant)
                return call;

            Expression[] arguments = call.Arguments.ToArray();
            arguments[arguments.Length - 1] = Expression.Constant(ExpressionExtensions.Eval<IndexingHintAction>(lastArgument));
            return Expression.Call(call.Method, arguments);
        }

        Expression[] extendedArguments = new Expression[call.Arguments.Count + 1];
        call.Arguments.CopyTo(extendedArguments, 0);
        extendedArguments[call.Arguments.Count] = Expression.Constant(Hints.DefaultAction);

        MethodInfo method = indexedMethod;
        if (method.IsGenericMethodDefinition)
            method = method.MakeGenericMethod(call.Method.GetGenericArguments());

        return Expression.Call(method, extendedArguments);
    }

    #endregion
}
