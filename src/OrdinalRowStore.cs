/*
 * A change sink for ViewRow<T> rows; both constructors pass the callback, and optionally a
 * capacity, to RowChangeSink.
 */
using System;
using C1.LiveLinq.LiveViews;

internal class OrdinalRowStore<T> : RowChangeSink<ViewRow<T>, T>
{
    public OrdinalRowStore(Action<RowChange<T>> onChange, int capacity) : base(onChange, capacity)
    {}

    public OrdinalRowStore(Action<RowChange<T>> onChange) : base(onChange)
    {}
}
