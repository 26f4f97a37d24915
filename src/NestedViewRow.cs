/*
 * Row types and change sinks for views whose rows wrap rows of another view. NestedViewRow pairs a
 * downstream item with the inner source row it came from, exposes the inner item as Value, and
 * matches either on itself or on its inner row. RowChangeSinkBase is an observable list that turns
 * list operations into RowChange values and attaches a context object pushed onto a stack for the
 * length of a dispatch. RowChangeSink specializes it for lists whose items are the rows
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using C1.LiveLinq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.Threading;

#region math-based rowmap helpers

internal class NestedViewRow<TSource, TResult> : ViewRow<TResult>
{
  public readonly ViewRow<TSource> innerRow;

  /// <summary>
  /// Yields default(TSource) when there is no inner row.
  /// </summary>
  public new TSource Value { get { return innerRow == null ? default(TSource) : innerRow.Item; } }

  internal override object BoxedValue { get { return Value; } }

  internal override bool MatchesRow(ViewRow row)
  {
    if (base.MatchesRow(row))
    {
      return true;
    }
    var other = row as NestedViewRow<TSource, TResult>;
    // Two nested rows also match when their inner rows match.
    return other != null && innerRow.MatchesRow(other.innerRow);
  }

  internal NestedViewRow(ViewRow<TSource> innerRow, TResult downstreamItem, ViewImpl<TResult> view) : base(downstreamItem, view)
  {
    this.innerRow = innerRow;
  }

  internal override ViewRow GetSourceRow()
  {
    return innerRow;
  }
}

internal class RowChangeSinkBase<TItem, T1> : ObservableListBase<TItem, RowChange<T1>>
{
  private readonly Func<TItem, ViewRow<T1>> f;

  /// <summary>
  /// FirstOrDefault on a Stack returns the most recently pushed context, or null when nothing is
  /// pushed.
  /// </summary>
  private Stack<object> context = new Stack<object>();

  internal void RaiseChange(object item)
  {
    context.Push(item);
  }

  internal void PopContext()
  {
    context.Pop();
  }

  internal override RowChange<T1> CreateChange(TItem item, SourceChangeType changeType, int index)
  {
    return new RowChange<T1>(f(item), ChangeTypeConversions.ToRowChangeType(changeType), index, context.FirstOrDefault());
  }

  public RowChangeSinkBase(Func<TItem, ViewRow<T1>> f, Action<RowChange<T1>> handler, int capacity) : base(handler, capacity)
  {
    this.f = f;
  }

  /// <summary>
  /// Uses a default capacity of 4.
  /// </summary>
  public RowChangeSinkBase(Func<TItem, ViewRow<T1>> f, Action<RowChange<T1>> handler) : this(f, handler, 4)
  {
  }

  /// <summary>
  /// Removes the item with notification while the context is on the stack; finally pops it even if
  /// removal throws, so pushes and pops stay balanced.
  /// </summary>
  internal void DispatchWithContext(int itemNumber, T1 context)
  {
    RaiseChange(context);
    try
    {
      RemoveAtWithNotify(itemNumber, true);
    }
    finally
    {
      PopContext();
    }
  }
}

internal class RowChangeSink<TRow, T1> : RowChangeSinkBase<TRow, T1> where TRow : ViewRow<T1>
{
  /// <summary>
  /// Items are already rows, so the row selector is a plain cast.
  /// </summary>
  public RowChangeSink(Action<RowChange<T1>> f, int capacity) : base(r => (ViewRow<T1>) r, f, capacity)
  {
  }

  public RowChangeSink(Action<RowChange<T1>> f) : base(r => (ViewRow<T1>) r, f)
  {
  }

  internal IEnumerator<ViewRow<T1>> GetRows()
  {
    using (var rows = GetListEnumerator())
    {
      while (rows.MoveNext())
      {
        var current = rows.Current;
        yield return current;
      }
    }
  }
}

#endregion
