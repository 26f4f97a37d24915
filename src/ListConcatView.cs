/*
 * Keeps a list concatenation in one row sink, with the first _insertPointForOp1 positions holding
 * the first argument's rows and the rest holding the second's. MaintainFromLogs rebuilds on any
 * reset. Otherwise it applies the first argument's changes before the second's, because the
 * second's positions are offset by a boundary that the first's adds and removes shift. When both
 * arguments keep order and support ordinals, change ordinals are checked and mapped; otherwise
 * adds go to the end of their section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using C1;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.Optimization.LogicalOperators;

class ListConcatView<T0> : ConcatViewBase<T0>
{
  /// <summary>
  /// True when both arguments preserve order and support item ordinals; decides whether argument
  /// ordinals are trusted and whether the view reports a preserved order.
  /// </summary>
  private readonly bool _ordinalsPreserved;
  private RowChangeSink<ViewRow<T0>, T0> _rows;
  /// <summary>
  /// Index of the second argument's first row, which equals the first argument's row count.
  /// </summary>
  private int _insertPointForOp1;

  private static bool BothHaveOrder(ViewImpl<T0> op, ViewImpl<T0> ip)
  {
    return op.OrderForNewOperators == ViewOrder.Preserved && ip.OrderForNewOperators == ViewOrder.Preserved && op.SupportsItemOrdinals && ip.SupportsItemOrdinals;
  }

  public ListConcatView(ViewArgumentPair<T0, T0> operation) : this(operation, BothHaveOrder(operation.Arg1.View, operation.Arg2.View)) { }

  public ListConcatView(ViewArgumentPair<T0, T0> operation, bool ordinalsPreserved) : base(operation)
  {
    _ordinalsPreserved = ordinalsPreserved;
    if (ordinalsPreserved)
    {
      EnableOrdinals(operation.Arg1.View);
      EnableOrdinals(operation.Arg2.View);
    }
  }

  private static void EnableOrdinals(ViewImpl<T0> arg)
  {
    arg.EnableItemOrdinals();
  }

  protected override void Initialize()
  {
    _rows = new RowChangeSink<ViewRow<T0>, T0>(OnChanged, FirstArgument.View.Count + SecondArgument.View.Count);
    if (firstView.SupportsItemOrdinals)
    {
      firstView.EnableItemOrdinals();
    }
    if (secondView.SupportsItemOrdinals)
    {
      secondView.EnableItemOrdinals();
    }
    base.Initialize();
  }

  protected override BinaryViewImpl<T0, T0, T0> Clone(ViewArgumentPair<T0, T0> operation)
  {
    // A clone of an ordinal-preserving view re-checks its new arguments instead of copying the
    // flag.
    return !_ordinalsPreserved ? new ListConcatView<T0>(operation, false) : new ListConcatView<T0>(operation);
  }

  public override ViewType Type
  {
    get { return ViewType.List; }
  }

  public override ViewOrder Order
  {
    get { return _ordinalsPreserved ? ViewOrder.Preserved : ViewOrder.NotPreserved; }
  }

  protected override void RebuildCore()
  {
    _rows.ClearWithNotify(false);
    _rows.EnsureCapacity(FirstArgument.View.Count + SecondArgument.View.Count);
    _insertPointForOp1 = FirstArgument.View.Count;
    // The first argument must be enumerated first
    foreach (var item in FirstArgument.View)
    {
      _rows.AddItem(item, false);
    }
    foreach (var item in SecondArgument.View)
    {
      _rows.AddItem(item, false);
    }
  }

  protected override IEnumerator<ViewRow<T0>> GetEnumeratorCore()
  {
    return _rows.GetRows();
  }

  public override ViewRow<T0> this[int ordinal]
  {
    get { return _rows[ordinal]; }
  }

  protected override int GetCount()
  {
    return _rows.Count;
  }

  void ApplyOp1Ordinaled(RowChange<T0> change)
  {
    ViewRow<T0> row = change.Row;
    // For anything but Add, the given ordinal is checked against the sink and replaced by the
    // row's actual index when it does not hold this row.
    if (change.Type != RowChangeType.Add && !_rows.SameItem(row, change.Ordinal))
    {
      change = change.WithOrdinal(_rows.IndexOf(row));
    }
    switch (change.Type)
    {
      case RowChangeType.Add:
        _rows.InsertItem(change.Ordinal, row, true);
        break;
      case RowChangeType.Modify:
      case RowChangeType.Replace:
        OnChanged(change);
        break;
      case RowChangeType.Remove:
        _rows.DispatchWithContext(change.Ordinal, change.AlternativeItem);
        break;
      default:
        throw new ArgumentOutOfRangeException("changeType");
    }
  }

  void ApplyOp1Unordinaled(RowChange<T0> change)
  {
    if (_ordinalsPreserved)
    {
      CheckBounds(change.Ordinal, _insertPointForOp1, change);
    }
    else if (change.Type == RowChangeType.Add)
    {
      // Example: with 3 rows in the first argument and 2 in the second, an Add lands at index 3.
      // The second's rows shift to 4 and 5, and the boundary becomes 4.
      change = change.WithOrdinal(_insertPointForOp1);
    }
    ApplyOp1Ordinaled(change);

    if (change.Type == RowChangeType.Add)
    {
      _insertPointForOp1++;
    }
    else if (change.Type == RowChangeType.Remove)
    {
      _insertPointForOp1--;
    }
  }

  void ApplyOp2Ordinaled(RowChange<T0> change)
  {
    if (_ordinalsPreserved)
    {
      int operandOrdinal = change.Ordinal;
      // Maps the argument ordinal into the combined list, e.g. boundary 3 and ordinal 1 give index
      // 4, and checks it against the second section's size.
      change = change.WithOrdinal(change.Ordinal + _insertPointForOp1);
      int insertPoint = _rows.Count - _insertPointForOp1;
      CheckBounds(operandOrdinal, insertPoint, change);
    }
    else if (change.Type == RowChangeType.Add)
    {
      change = change.WithOrdinal(_rows.Count);
    }
    else {
      change = change.WithOrdinal(-1);
    }
    ApplyOp1Ordinaled(change);
  }

  /// <summary>
  /// Throws unless the ordinal is non-negative. An Add may be at most the section size; any other
  /// change must be below it, with the row found at the change's combined position.
  /// </summary>
  void CheckBounds(int ordinal, int bounds, RowChange<T0> change)
  {
    bool boundsOk = ordinal >= 0;
    if (boundsOk)
    {
      boundsOk = change.Type == RowChangeType.Add ? ordinal <= bounds : ordinal < bounds && ReferenceEquals(_rows[change.Ordinal], change.Row);
    }
    if (!boundsOk)
    {
      throw new InvalidOperationException(EMLiveViews.View_InvalidOrdinalInOrderedView.InvariantFormat(this, ordinal, change, change.Type));
    }

  }

  internal override bool MaintainFromLogs()
  {
    // Both logs are fetched before either is applied, with ordinals requested only when they are
    // preserved.
    var op1Changes = FirstArgument.GetChanges(_ordinalsPreserved);
    var op2Changes = SecondArgument.GetChanges(_ordinalsPreserved);
    if (op1Changes != null && op1Changes.IsReset || op2Changes != null && op2Changes.IsReset)
    {
      Rebuild();
      return true;
    }

    if (op1Changes != null)
    {
      foreach (var change in op1Changes)
      {
        ApplyOp1Unordinaled(change);
      }
    }
    if (op2Changes != null)
    {
      foreach (var change in op2Changes)
      {
        ApplyOp2Ordinaled(change);
      }
    }
    return false;
  }

  /// <summary>
  /// Left empty because argument changes are applied in MaintainFromLogs.
  /// </summary>
  protected override void ApplyChanges(RowChangeLog<T0> op1Rows, RowChangeLog<T0> op2Rows) { }
}
