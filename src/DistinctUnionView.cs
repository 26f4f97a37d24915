/*
 * Keeps a live, duplicate-free union of two arguments by grouping argument rows by item value and
 * showing only the first row of each group. ApplyChanges handles the first argument's changes,
 * then the second's, turning them into notifications about group leaders. OnChanged holds back the
 * Remove of a row that is still attached, parking it in _removedRows, where it is still counted
 * and enumerated. A later change then decides whether that Remove is raised or becomes a Replace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.Optimization.LogicalOperators;

sealed class DistinctUnionView<T0> : UnionViewBase<T0>
{
  /// <summary>
  /// Maps each item value to the group of argument rows that share it.
  /// </summary>
  IDictionary<T0, RowGroup> _keyRows;
  /// <summary>
  /// Rows whose Remove is held back, each with the item to report as old.
  /// </summary>
  Dictionary<ViewRow<T0>, T0> _removedRows;
  /// <summary>
  /// Nesting counter; while it is above zero, OnChanged raises changes as given, without parking or
  /// converting them.
  /// </summary>
  short _suppressLogging;

  public DistinctUnionView(ViewArgumentPair<T0, T0> operation) : base(operation) { }

  protected override void Initialize()
  {
    _keyRows = new NullKeyDictionary<T0, RowGroup>();
    _removedRows = new Dictionary<ViewRow<T0>, T0>();
    base.Initialize();
  }

  protected override BinaryViewImpl<T0, T0, T0> Clone(ViewArgumentPair<T0, T0> operation)
  {
    return new DistinctUnionView<T0>(operation);
  }

  public override ViewType Type
  {
    get { return ViewType.Set; }
  }

  protected override IEnumerator<ViewRow<T0>> GetEnumeratorCore()
  {
    foreach (var lefts in _keyRows.Values)
    {
      yield return lefts.Row;
    }
    foreach (var item in _removedRows.Keys)
    {
      yield return item;
    }
  }

  protected override int GetCount()
  {
    return _keyRows.Count + _removedRows.Count;
  }

  protected override void RebuildCore()
  {
    _keyRows.Clear();
    _removedRows.Clear();
    foreach (var item in FirstArgument.View)
    {
      Add(item, false);
    }
    foreach (var item in SecondArgument.View)
    {
      Add(item, false);
    }
  }

  /// <summary>
  /// Returns true when the row started a new group and was announced; a row that joins an existing
  /// group stays hidden behind that group's first row.
  /// </summary>
  bool Add(ViewRow<T0> row, bool notify)
  {
    RowGroup lefts;
    var added = _keyRows.TryGetValue(row.Item, out lefts);
    if (!added)
    {
      AddNewRow(row, notify);
    }
    else
    {
      lefts.Rows.AddLast(row);
    }
    return !added;
  }

  private void AddNewRow(ViewRow<T0> row, bool notify)
  {
    _keyRows.Add(row.Item, new RowGroup(row));
    if (notify)
    {
      OnChanged(row, RowChangeType.Add);
    }
  }

  /// <summary>
  /// Only a leader's removal is visible: removing r1 from [r1, r2] raises Remove r1 and then Add
  /// r2, while removing r2 raises nothing.
  /// </summary>
  bool Remove(ViewRow<T0> op1Row, T0 op2Item, RowGroup lefts)
  {
    bool removed = ReferenceEquals(lefts.Row, op1Row);
    bool isLast = lefts.RefCount == 1;
    if (isLast)
    {
      _keyRows.Remove(op2Item);
    }
    else
    {
      lefts.Rows.Remove(op1Row);
    }
    if (removed)
    {
      var change = new RowChange<T0>(op1Row, RowChangeType.Remove, -1, op2Item);
      OnChanged(change);
      if (!isLast)
      {
        OnChanged(lefts.Rows.First.Value, RowChangeType.Add);
      }
    }
    return true;
  }

  RowGroup GetRowsOrFail(T0 key)
  {
    var rows = TryGetRows(key);
    if (rows == null)
    {
      throw ExceptionHelper.CreateItemNotAddedException(key);
    }
    return rows.Value;
  }

  RowGroup? TryGetRows(T0 key)
  {
    RowGroup rows;
    return _keyRows.TryGetValue(key, out rows) ? (RowGroup?)rows : null;
  }

  void Replace(ViewRow<T0> row, T0 oldItem)
  {
    var oldRows = GetRowsOrFail(oldItem);
    if (row.ValueEquals(oldItem))
    {
      if (ReferenceEquals(oldRows.Row, row))
      {
        OnChanged(row, RowChangeType.Modify);
      }
    }
    else
    {
      var newItem = row.Item;
      // A row alone in its group that moves to an unused value keeps its group under the new key,
      // giving one Replace instead of a Remove plus an Add.
      if (oldRows.RefCount == 1 && TryGetRows(newItem) == null)
      {
        _keyRows.Remove(oldItem);
        _keyRows.Add(newItem, oldRows);
        OnReplaced(row, oldItem);
      }
      else
      {
        Remove(row, oldItem, oldRows);
        // Joining a group whose item is already shown hides the row, so the Remove held back
        // for it is raised after all.
        if (!Add(row, notify: true) && _removedRows.Remove(row))
        {
          base.OnChanged(new RowChange<T0>(row, RowChangeType.Remove, -1, oldItem));
        }
      }
    }
  }

  void Remove(ViewRow<T0> row, T0 oldItem)
  {
    Remove(row, oldItem, GetRowsOrFail(oldItem));
  }

  protected override void ApplyChanges(RowChangeLog<T0> op1Rows, RowChangeLog<T0> op2Rows)
  {
    if (op1Rows != null)
    {
      foreach (var ch in op1Rows)
      {
        ApplyOpRowChange(ch.Key, ch.Value);
      }
    }
    if (op2Rows != null)
    {
      foreach (var ch in op2Rows)
      {
        ApplyOpRowChange(ch.Key, ch.Value);
      }
    }
  }

  private void ApplyOpRowChange(ViewRow<T0> row, RowChangeLog<T0>.PendingRowState change)
  {
    T0 old;
    if (change.ChangeType == RowChangeType.Replace || change.ChangeType == RowChangeType.Remove)
    {
      old = change.TypedInfo;
    }
    else
    {
      old = default(T0);
    }
    switch (change.ChangeType)
    {
      case RowChangeType.Add:
        Add(row, true);
        break;
      case RowChangeType.Remove:
        Remove(row, old);
        break;
      case RowChangeType.Modify:
        // A Modify is raised only when the row leads its group; GetRowsOrFail throws if the value
        // has no group.
        if (ReferenceEquals(row, GetRowsOrFail(row.Item).Row))
        {
          OnChanged(row, RowChangeType.Modify);
        }
        break;
      case RowChangeType.Replace:
        Replace(row, old);
        break;
      default:
        throw new ArgumentOutOfRangeException("changeType");
    }
    // Outside add-new, settles a parked removal. A detached row or a real Remove sends it straight
    // to the base; a Modify is forwarded; a Replace updates the stored item and is raised.
    if (!IsAddingNew)
    {
      T0 oldItem;
      if (_removedRows.TryGetValue(row, out oldItem))
      {
        if (row.IsDetached || change.ChangeType == RowChangeType.Remove)
        {
          _removedRows.Remove(row);
          base.OnChanged(new RowChange<T0>(row, RowChangeType.Remove, -1, oldItem));
        }
        else if (change.ChangeType == RowChangeType.Modify)
        {
          OnChanged(row, change.ChangeType);
        }
        else if (change.ChangeType == RowChangeType.Replace)
        {
          _removedRows[row] = row.Item;
          OnReplaced(row, oldItem);
        }
      }
    }
  }

  internal override void OnChanged(RowChange<T0> change)
  {
    if (_suppressLogging > 0)
    {
      base.OnChanged(change);
      return;
    }
    switch (change.Type)
    {
      case RowChangeType.Remove:
        // A still-attached row may come back, as when Replace moves it to another value, so its
        // Remove is only parked here.
        if (!change.Row.IsDetached)
        {
          _removedRows.Add(change.Row, change.AlternativeItem);
          return;
        }
        break;
      case RowChangeType.Add:
        T0 oldItem;
        if (_removedRows.TryGetValue(change.Row, out oldItem))
        {
          // transform a spurious removal into a replacement
          _removedRows.Remove(change.Row);
          change = new RowChange<T0>(change.Row, RowChangeType.Replace, -1, oldItem);
        }
        break;
      case RowChangeType.Reset:
        _removedRows.Clear();
        break;
    }
    base.OnChanged(change);
  }

  /// <summary>
  /// New rows from the first argument are parked in _removedRows so they count at once. Their Add
  /// is raised unchanged because logging is suppressed, and maintenance is deferred meanwhile.
  /// </summary>
  protected override void AddNewCore(ViewImpl.ItemAddingOutput output)
  {
    using (DeferMaintenance())
    {
      ++_suppressLogging;
      try
      {
        foreach (ViewRow<T0> row in FirstArgument.View.AddNewOpInternal(output))
        {
          _removedRows.Add(row, row.Item);
          OnChanged(row, RowChangeType.Add);
        }
      }
      finally
      {
        --_suppressLogging;
      }
    }
  }

  /// <summary>
  /// Struct copies share one LinkedList, which is why re-keying in Replace carries the group over
  /// intact; Row is the leader.
  /// </summary>
  [DebuggerDisplay("\\{ Row = {Row}, RefCount= {RefCount} \\}")]
  private struct RowGroup
  {
    internal LinkedList<ViewRow<T0>> Rows;

    internal ViewRow<T0> Row
    {
      get
      {
        if (Rows.Count == 0)
        {
          return null;
        }
        return Rows.First.Value;
      }
    }

    internal int RefCount
    {
      get
      {
        return Rows.Count;
      }
    }

    public RowGroup(ViewRow<T0> row)
    {
      Rows = new LinkedList<ViewRow<T0>>();
      Rows.AddLast(row);
    }
  }
}
