/*
 * Mapped aggregate view whose selector yields TResult? values and whose seed is the zero value of
 * TResult instead of null.
 */
using C1.LiveLinq.Expressions;
using C1.LiveLinq.LiveViews;

internal class NullableMappedAggregateView<TSource, TResult> : MappedAggregateView<TSource, TResult?>
    where TResult : struct
{
    internal NullableMappedAggregateView(ViewArgument<TSource> argument, Function<TResult?, TResult?, TResult?> accumulate, Function<TResult?, TResult?, TResult?> remove, Function<TSource, TResult?> selector)
        : base(argument, accumulate, remove, selector)
    {
        // Replaces the null default(TResult?) passed through MappedAggregateView; for decimal? the
        // seed becomes 0.
        seed = new TResult?(default(TResult));
    }

    protected override UnaryView<TSource, TResult?> Clone(ViewArgument<TSource> argument)
    {
        // Cloning as this type rather than the base keeps the zero seed in the copy.
        return new NullableMappedAggregateView<TSource, TResult>(argument, this.AccumulateFunction, this.RemoveFunction, this.valueSelector);
    }
}
