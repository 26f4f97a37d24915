/*
 * Base for the view adapters. It holds a view and, when connect is true, adds one handler to the
 * view's change events. That handler routes each change through OnRowChange to the subclass's
 * RaiseChanged, along with the current Changed subscribers. Without connect, changes arrive only
 * through direct OnRowChange or ResetAll calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using C1.LiveLinq;
using C1.LiveLinq.LiveViews;

internal abstract class ObservableSourceOfTView<T1, TView> : IObservableSource<T1>, IEnumerable<T1>
{
    protected readonly ViewImpl<TView> View;
    private ChangeHandlerRef<RowChange<TView>> _viewChangeHandler;

    protected abstract void RaiseChanged(EventHandler<SourceChangeEventArgs<T1>> changed, RowChange<TView> change);

    public abstract IEnumerator<T1> GetEnumerator();

    protected ObservableSourceOfTView(ViewImpl<TView> view, bool connect)
    {
        View = view;
        if (connect)
            Connect();
    }

    private void Connect()
    {
        // A second call returns early, so one adapter never adds two handlers to the view.
        if (_viewChangeHandler != null)
            return;
        _viewChangeHandler = View.ChangeEvents.Add(new ChangeHandler<RowChange<TView>>((sender, change) =>
        {
            OnRowChange(change);
        }));
    }

    public event EventHandler<SourceChangeEventArgs<T1>> Changed;

    public void OnRowChange(RowChange<TView> change)
    {
        RaiseChanged(Changed, change);
    }

    public void ResetAll()
    {
        // Sends a Reset change down the same path that view changes take.
        OnRowChange(RowChange<TView>.Reset);
    }

    public void EnableItemOrdinals()
    {
        View.EnableItemOrdinals();
    }

    public bool SupportsItemOrdinals
    {
        get { return View.SupportsItemOrdinals; }
    }

    public bool IsDeletedStateAvailable
    {
        get { return View.IsDeletedStateAvailable; }
    }

    public Func<T1> CreateNew
    {
        // This source never supplies a factory for new elements.
        get { return null; }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
