/*
 * Aggregate view whose source, accumulated and result types are all T. It uses identity selectors,
 * an AlwaysTrue predicate and default(T) as seed.
 */
using C1.LiveLinq.Expressions;
using C1.LiveLinq.LiveViews;

internal class SimpleAggregateView<T> : SeededAggregateView<T, T, T, T>
{
    internal SimpleAggregateView(ViewArgument<T> argument, Function<T, T, T> accumulate, Function<T, T, T> remove)
        : base(argument, default(T), accumulate, remove, IdentityFunctions<T, T>.AlwaysTrue, IdentitySelector<T>.Identity, IdentitySelector<T>.Identity)
    {
    }

    protected override UnaryView<T, T> Clone(ViewArgument<T> argument)
    {
        // The clone carries only the two functions; NullableAggregateView overrides Clone to keep
        // its own seed.
        return new SimpleAggregateView<T>(argument, this.AccumulateFunction, this.RemoveFunction);
    }
}
