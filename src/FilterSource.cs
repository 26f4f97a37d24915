/*
 * Base for item sources that can be filtered: each one gives a predicate and an enumeration, and
 * subclasses build index plans for a condition through CreatePlan. PlanExpression turns a bare
 * expression into a one-parameter lambda over T. PlanLambda refuses a plan for a string condition
 * whose index locale is not the current culture.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
// ReSharper disable InconsistentNaming
using global::System.Globalization;
// ReSharper restore InconsistentNaming
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Optimization;


abstract class FilterSource<T> : IOrderedSequence<T>, System.Collections.Generic.IEnumerable<T>
{
	public abstract Function<T, bool> Predicate { get; }
	public abstract IEnumerator<T> GetEnumerator();

	/// <summary>
	/// Read anew on every access, so it follows changes to the current culture.
	/// </summary>
	internal CultureInfo Culture { get { return CultureInfo.CurrentCulture; } }

	public virtual OrderSpec<T> Order { get { return null; } }

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return this.GetEnumerator();
	}
	protected abstract IndexCandidate<T> CreatePlan( LambdaExpression condition, bool terminal );



	public IndexCandidate<T> PlanLambda( LambdaExpression condition, bool terminal )
	{
		var result = this.CreatePlan( condition, terminal );

		if( !result.IsEmpty && condition.Body.Type == typeof( string ) && !object.Equals( result.definition.Locale, Culture ) )
			throw new QueryOptimizationException( C1.StringExtensions.InvariantFormat( EMOptimization.FindIndex_InvalidLocale, result.definition ) );

		return result;
	}
	public IndexCandidate<T> PlanExpression( System.Linq.Expressions.Expression condition, bool terminal )
	{
		var lambdaCondition = condition as LambdaExpression;
		if( lambdaCondition == null )
		{
			var parameter = System.Linq.Expressions.Expression.Parameter( typeof( T ), "x" );
			// Parameter nodes are handed to Replace along with the new T parameter, and the result
			// becomes the lambda's body.
			lambdaCondition = System.Linq.Expressions.Expression.Lambda( condition.Replace( expr => expr.NodeType == ExpressionType.Parameter, parameter ), parameter );
		}

		return this.PlanLambda( lambdaCondition, terminal );
	}


	public virtual void Refresh()
	{
	}

	/// <summary>
	/// Chains both enumerations. The Dispatch methods of the keyed plans call it once they have
	/// found that the two sides share no keys.
	/// </summary>
	protected IEnumerator<T> ConcatWith( FilterSource<T> fromNextScanner )
	{
		return Sequence.Concat<T>( this.GetEnumerator(), fromNextScanner.GetEnumerator() );
	}

	public virtual IndexQueryBase<T> TryMerge( FilterSource<T> scanner, ToggleState transformation )
	{
		return null;
	}
}
