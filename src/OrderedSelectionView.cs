/*
 * Filters a source view into an OrdinalRowStore that keeps rows in arrival order, not source
 * order. New matches are appended, while edits and removals find rows by searching the store. When
 * allRows is set, the order counts as partially preserved and the arguments keep their order.
 * Otherwise the order is not preserved and is stripped before the base is built.
 */
#nullable disable
using System;
using System.Collections.Generic;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Selection;

internal sealed class OrderedSelectionView<T> : SelectionView<T>
{
  private readonly bool _allRows;
  private OrdinalRowStore<T> _rows;

  protected override ICollection<ViewRow<T>> Rows => _rows;

  public override ViewOrder Order => _allRows ? ViewOrder.PartiallyPreserved : ViewOrder.NotPreserved;

  public override ViewType Type => ViewType.List;

  public OrderedSelectionView(UnaryViewArguments<T> args, C1.LiveLinq.Expressions.Function<T, bool> predicate, bool allRows) : base(allRows ? args : args.WithDestroyOrder(), predicate)
  {
    _allRows = allRows;
  }

  protected override void Initialize()
  {
    _rows = new OrdinalRowStore<T>(OnChanged, Source.View.Count);
    base.Initialize();
  }

  protected override SelectionView<T> Clone(UnaryViewArguments<T> args, C1.LiveLinq.Expressions.Function<T, bool> predicate) => new OrderedSelectionView<T>(args, predicate, _allRows);

  public override int IndexOf(ViewRow<T> row) => _rows.IndexOf(row);

  protected override void ProcessAddition(ViewRow<T> row, int ordinal)
  {
    // Nowhere to add as there is no orderding anyway
    if (IsAddingNew || DoesItemSatisfy(row.Item)) _rows.Add(row);
  }

  protected override void ProcessEdit(RowChange<T> change)
  {
    var row = change.Row;
    var ordinal = change.Ordinal;

    // -1 means the row is not kept. The three branches below insert it, remove it with its
    // pre-edit item, or forward the edit.
    var rowOrdinal = _rows.IndexOf(row);
    bool isNotInTargetView = rowOrdinal == -1;
    bool targetViewNeedsItem = DoesItemSatisfy(row.Item);

    if (isNotInTargetView && targetViewNeedsItem)
    {
      ProcessAddition(row, ordinal);
    }
    else if (!isNotInTargetView && !targetViewNeedsItem)
    {
      _rows.DispatchWithContext(rowOrdinal, change.ItemBeforeEdit);
    }
    else if (targetViewNeedsItem)
    {
      // The forwarded change carries the row's store position instead of its source ordinal.
      change = change.WithOrdinal(rowOrdinal);

      OnChanged(change);
    }
  }

  protected override void ProcessRemove(ViewRow<T> row, T oldItem, int ordinal)
  {
    // The source ordinal is used directly if the store holds the row at that position. Otherwise
    // the store is searched, and -1 means the row was not kept, so nothing is dispatched.
    if (C1.CollectionExtensions.SameItem(_rows, row, ordinal))
    {
      // Very likely everything is fine
    }
    else
    {
      ordinal = _rows.IndexOf(row);
    }
    if (ordinal >= 0)
      _rows.DispatchWithContext(ordinal, oldItem);
  }

  public override ViewRow<T> this[int ordinal] => _rows[ordinal];
}
