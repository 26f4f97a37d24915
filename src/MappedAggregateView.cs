/*
 * Aggregate view that maps each source item through a selector to TResult, then accumulates and
 * removes values with TResult functions. It passes default(TResult) as seed, an AlwaysTrue
 * predicate and an identity result selector.
 */
using C1.LiveLinq.Expressions;
using C1.LiveLinq.LiveViews;

internal class MappedAggregateView<TSource, TResult> : SeededAggregateView<TSource, TResult, TResult, TResult>
{
    internal MappedAggregateView(ViewArgument<TSource> argument, Function<TResult, TResult, TResult> accumulate, Function<TResult, TResult, TResult> remove, Function<TSource, TResult> selector)
        : base(argument, default(TResult), accumulate, remove, IdentityFunctions<TResult, TResult>.AlwaysTrue, selector, IdentitySelector<TResult>.Identity)
    {
    }

    protected override UnaryView<TSource, TResult> Clone(ViewArgument<TSource> argument)
    {
        // Rebuilds with the new argument but the same functions and selector.
        return new MappedAggregateView<TSource, TResult>(argument, this.AccumulateFunction, this.RemoveFunction, this.valueSelector);
    }
}
