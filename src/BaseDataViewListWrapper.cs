/*
 * PinnedDataRow lets a row that belongs to a BaseDataView<T> report itself to that view's Updater:
 * it asks to be pinned after the base bx runs and unpinned after the base by runs. ViewRowList
 * holds rows in insertion order in a linked list and tells the view it maintains about each add
 * and each effective remove. It subscribes to each added row's b event and removes the row when
 * that event fires.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Relation;

internal sealed class PinnedDataRow<T> : ViewRow<T>
{
  internal PinnedDataRow(T data, ViewImpl<T> view) : base(data, view) { }
  internal override ViewRow bd() => this;

  /// <summary>
  /// The owner view must be a BaseDataView&lt;T&gt;, otherwise this cast throws
  /// InvalidCastException.
  /// </summary>
  private BaseDataView<T>.SourceUpdater changeNotifier => ((BaseDataView<T>)this.OwnerView).Updater;
  internal override void bx()
  {
    base.bx();
    changeNotifier.TryPin(this);
  }
  internal override void by()
  {
    base.by();
    changeNotifier.TryUnpin(this);
  }
}

internal class ViewRowList<T> : IEnumerable<ViewRow<T>>
{
    protected LinkedList<ViewRow<T>> rows;

    private ViewImpl<T> _viewToBeMaintained;

    public ViewRowList(ViewImpl<T> viewToBeMaintained)
    {
        _viewToBeMaintained = viewToBeMaintained;
        rows = new LinkedList<ViewRow<T>>();
    }

    public int Count => rows.Count;

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public IEnumerator<ViewRow<T>> GetEnumerator()
    {
        return rows.GetEnumerator();
    }

    public void Add(ViewRow<T> row)
    {
        rows.AddLast(row);
        row.a();
        _viewToBeMaintained.OnChanged(row, RowChangeType.Add);
        // The handler is attached after the Add notification, so an event raised by the row later
        // takes it out through Remove.
        row.b += ItemWasDetached;
    }

    public void Remove(ViewRow<T> row)
    {
        // LinkedList.Remove returns false when the row is absent, so removing it again raises no
        // notification.
        var removed = rows.Remove(row);

        if (removed)
        {
            _viewToBeMaintained.OnChanged(row, RowChangeType.Remove);
        }
    }

    public void RemoveDetached()
    {
        // The list is copied first because Remove changes the linked list, and changing it during
        // foreach would throw.
        var rowsToRemove = this.ToList();

        foreach (var item in rowsToRemove)
        {
            if (item.bd().State == ViewRowState.Detached)
            {
                this.Remove(item);
            }
        }
    }

    public void EnumerateRows()
    {
        foreach (var row in this)
        {
        }
    }

    private void ItemWasDetached(object s, EventArgs e)
    {
        Remove((ViewRow<T>)s);
    }
}
