/*
 * Three adapters expose a view as an observable source, each with a different element type: typed
 * rows, untyped rows, and the row items themselves. Each adapter turns the view's row change into
 * event arguments of its element type. Each also enumerates the view's row sequence lazily, so
 * rows are read as the enumerator advances rather than when it is created.
 */
using System;
using System.Collections.Generic;
using C1.LiveLinq;
using C1.LiveLinq.LiveViews;

internal sealed class ViewAdapter<T> : ObservableSourceOfTView<ViewRow<T>, T>
{
    public ViewAdapter(ViewImpl<T> view, bool connect) : base(view, connect)
    {}

    protected override void RaiseChanged(EventHandler<SourceChangeEventArgs<ViewRow<T>>> changed, RowChange<T> change)
    {
        // The change is converted only when there is at least one subscriber.
        if (changed != null)
            changed(this, change.ToEventArgs());
    }

    public override IEnumerator<ViewRow<T>> GetEnumerator()
    {
        // The typed foreach casts each element of the row sequence to ViewRow<T>.
        foreach (ViewRow<T> row in View.AsRowSequence())
            yield return row;
    }
}

/// <summary>
/// Same as ViewAdapter, but with untyped ViewRow elements.
/// </summary>
internal sealed class UntypedViewAdapter<T> : ObservableSourceOfTView<ViewRow, T>
{
    public UntypedViewAdapter(ViewImpl<T> view, bool connect) : base(view, connect)
    {}

    protected override void RaiseChanged(EventHandler<SourceChangeEventArgs<ViewRow>> changed, RowChange<T> change)
    {
        if (changed != null)
            changed(this, change.ToUntypedRowEventArgs());
    }

    public override IEnumerator<ViewRow> GetEnumerator()
    {
        foreach (ViewRow row in View.AsRowSequence())
            yield return row;
    }
}

internal sealed class ViewItemSourceAdapter<T> : ObservableSourceOfTView<T, T>
{
    public ViewItemSourceAdapter(ViewImpl<T> view, bool connect) : base(view, connect)
    {}

    protected override void RaiseChanged(EventHandler<SourceChangeEventArgs<T>> changed, RowChange<T> change)
    {
        // Both conversion and raising are left to RaiseItemChanged, which receives the handler
        // even when it is null.
        change.RaiseItemChanged(this, changed);
    }

    public override IEnumerator<T> GetEnumerator()
    {
        // Yields each row's Item, so consumers see items rather than rows.
        foreach (ViewRow<T> row in View.AsRowSequence())
            yield return row.Item;
    }
}
