/*
 * A value type holding how two sources are joined: a result selector, a comparison operator and a
 * result ordering. The constructors chain toward one that runs the null check and stores all
 * three, filling gaps with JoinOperator.Equal and Order.Unordered. IsValid later checks the stored
 * values against fixed numeric ranges.
 */
using System;
using System.Linq.Expressions;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing.Search;

/// <summary>
/// Describes how two indexed sources are joined: the result selector,
/// the comparison operator and the ordering of the results.
/// </summary>
internal struct JoinSpecification<T0, T1, TResult>
{
	private Function<T0, T1, TResult> resultSelector;
	private JoinOperator joinOperator;
	private Order ordering;

	internal Function<T0, T1, TResult> ResultSelector
	{
		get { return resultSelector; }
		private set { resultSelector = value; }
	}

	public Expression<Func<T0, T1, TResult>> ResultExpression
	{
		get { return ResultSelector.Expression; }
	}

	public JoinOperator Operator
	{
		get { return joinOperator; }
		private set { joinOperator = value; }
	}

	public Order Ordering
	{
		get { return ordering; }
		private set { ordering = value; }
	}

	/// <summary>
	/// The ": this()" call zero-fills every field first, which lets a struct constructor call the
	/// private property setters below.
	/// </summary>
	internal JoinSpecification(Function<T0, T1, TResult> resultSelector, JoinOperator op, Order order)
		: this()
	{
		C1.Argument.NotNull(resultSelector, "resultSelector");
		ResultSelector = resultSelector;
		Ordering = order;
		Operator = op;
	}

	public JoinSpecification(Function<T0, T1, TResult> resultSelector, JoinOperator op)
		: this(resultSelector, op, Order.Unordered)
	{
	}

	public JoinSpecification(Func<T0, T1, TResult> resultSelector, JoinOperator op)
		: this(Lambda.ToFunc<T0, T1, TResult>(resultSelector), op)
	{
	}

	public JoinSpecification(Function<T0, T1, TResult> resultSelector, Order order)
		: this(resultSelector, JoinOperator.Equal, order)
	{
	}

	/// <summary>
	/// Sets the same defaults as chaining would, Equal and Unordered, but assigns them directly.
	/// </summary>
	public JoinSpecification(Function<T0, T1, TResult> resultSelector)
		: this()
	{
		C1.Argument.NotNull(resultSelector, "resultSelector");
		ResultSelector = resultSelector;
		Ordering = Order.Unordered;
		Operator = JoinOperator.Equal;
	}

	public JoinSpecification(Func<T0, T1, TResult> resultSelector)
		: this(Lambda.ToFunc<T0, T1, TResult>(resultSelector))
	{
	}

	/// <summary>
	/// A default instance has a null ResultSelector and fails; a value outside the ranges, such as
	/// (Order)3, also fails.
	/// </summary>
	internal bool IsValid
	{
		get
		{
			return ResultSelector != null
				&& (int) Ordering >= 0 && (int) Ordering <= 2
				&& (int) Operator >= 0 && (int) Operator <= 4;
		}
	}
}
