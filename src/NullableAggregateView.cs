/*
 * Simple aggregate view over nullable values whose seed is the zero value of T instead of null, so
 * for int? it starts from 0.
 */
using C1.LiveLinq.Expressions;
using C1.LiveLinq.LiveViews;

internal class NullableAggregateView<T> : SimpleAggregateView<T?>
    where T : struct
{
    internal NullableAggregateView(ViewArgument<T?> argument, Function<T?, T?, T?> accumulate, Function<T?, T?, T?> remove)
        : base(argument, accumulate, remove)
    {
        // The base constructor stores default(T?), which is null; this overwrites it once the base
        // constructor has run.
        seed = new T?(default(T));
    }

    protected override UnaryView<T?, T?> Clone(ViewArgument<T?> argument)
    {
        return new NullableAggregateView<T>(argument, this.AccumulateFunction, this.RemoveFunction);
    }
}
