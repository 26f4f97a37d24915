/*
 * An operator source with a lambda, a constant flag and a Simplify step.
 */
using System.Linq.Expressions;

internal interface IExpressionSource : IBinaryOperator, IOperator, IOperatorFactory
{
	LambdaExpression Lambda { get; }
	bool IsConstant { get; }
	IExpressionSource Simplify();
}
