/*
 * Base for joins whose two sides are view arguments carrying key selector functions. The join spec
 * is turned into an expression for the binary view base, and cloning converts an argument pair
 * back into a spec, so subclasses only clone from a spec. As an orderable operator it reports
 * itself unsorted and unordered, exposes the outer and inner key selectors and the projection, and
 * throws on WithOrder.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.LiveViews;

/// <summary>
/// Base implementation for joins on key selector functions
/// </summary>
internal abstract class JoinView3<TOuter, TInner, TKey, TResult> : BinaryViewImpl<TOuter, TInner, TResult>, IOrderableOperator, IBinaryOperator, IOperator, IOperatorFactory
{
	protected abstract BinaryViewImpl<TOuter, TInner, TResult> Clone(JoinSpec<TOuter, TInner, TKey> spec);

	public new FunctionArgument<TOuter, TKey> FirstArgument
	{
		// The cast yields null when the base argument is not a FunctionArgument with these type
		// parameters.
		get { return base.FirstArgument as FunctionArgument<TOuter, TKey>; }
	}

	public new FunctionArgument<TInner, TKey> SecondArgument
	{
		get { return base.SecondArgument as FunctionArgument<TInner, TKey>; }
	}

	internal new JoinSpec<TOuter, TInner, TKey> Side
	{
		get
		{
			// Built anew on each read from the current arguments; replaceability follows
			// IsUpdateTarget.
			return new JoinSpec<TOuter, TInner, TKey>() { outerSide = FirstArgument, innerSide = SecondArgument, isReplaceable = IsUpdateTarget };
		}
	}

	protected JoinView3(JoinSpec<TOuter, TInner, TKey> spec)
		: base(spec.ToExpression())
	{
	}

	protected override BinaryViewImpl<TOuter, TInner, TResult> Clone(ViewArgumentPair<TOuter, TInner> args)
	{
		return this.Clone(JoinSpec<TOuter, TInner, TKey>.FromExpression(args));
	}

	IOrderableOperator IOrderableOperator.WithOrder(Order order)
	{
		throw new NotSupportedException();
	}

	LambdaExpression IOrderableOperator.SecondKeySelector
	{
		get { return SecondArgument.Function.Expression; }
	}

	Order IOrderableOperator.SortOrder
	{
		get { return C1.LiveLinq.Order.Unordered; }
	}

	LambdaExpression IOrderableOperator.KeySelector
	{
		get { return FirstArgument.Function.Expression; }
	}

	LambdaExpression IOrderableOperator.ProjectionSelector
	{
		get { return Transformation.Function; }
	}

	bool IOrderableOperator.IsSorted
	{
		get { return false; }
	}

	protected override List<KeyValuePair<int?, LambdaExpression>> GetUsedExpressions()
	{
		// After the base's expressions, the outer key selector is registered under index 0 and the
		// inner one under index 1.
		List<KeyValuePair<int?, LambdaExpression>> expressions = base.GetUsedExpressions();
		expressions.Add((int?)0, FirstArgument.Function.Expression);
		expressions.Add((int?)1, SecondArgument.Function.Expression);
		return expressions;
	}
}
