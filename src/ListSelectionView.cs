/*
 * Filters a source view while keeping the source order. Matching rows are held in an
 * OrdinalRowStore. A mirror list, _simultaneousList, holds every source row, filtered or not, and
 * is updated on each source add and remove. The mirror lets a source ordinal be turned into a
 * position in the filtered store by walking back to the nearest earlier kept row. Source item
 * ordinals are enabled at initialization because every handler depends on them. ValidateAnyway
 * checks that the mirror matches the source.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Selection;

internal sealed class ListSelectionView<T> : SelectionView<T>
{
  private const bool _shouldTrace = false;
  private OrdinalRowStore<T> _rows;
  private bool _linear;
  private List<ViewRow<T>> _simultaneousList;

  protected override ICollection<ViewRow<T>> Rows => _rows;

  public override ViewOrder Order => ViewOrder.Preserved;

  internal override ViewImpl<T> DestroyOrder() => new SelectionSetView<T>(Arguments.WithDestroyOrder(), _predicate);

  public override ViewType Type => ViewType.List;

  public ListSelectionView(UnaryViewArguments<T> args, C1.LiveLinq.Expressions.Function<T, bool> predicate, bool isLinear) : base(args, predicate)
  {
    // Only the linear mode is supported; any other mode throws NotImplementedException.
    if (!isLinear) throw new NotImplementedException();
    _linear = isLinear;
  }

  protected override void Initialize()
  {
    Source.View.EnableItemOrdinals();
    // The store reports its changes through OnChanged and is sized to the source count.
    _rows = new OrdinalRowStore<T>(OnChanged, Source.View.Count);
    _simultaneousList = new(Source.View);
    base.Initialize();
  }

  protected override SelectionView<T> Clone(UnaryViewArguments<T> args, C1.LiveLinq.Expressions.Function<T, bool> predicate) => new ListSelectionView<T>(args, predicate, _linear);

  public override int IndexOf(ViewRow<T> row) => _rows.IndexOf(row);

  protected override void RebuildCore()
  {
    // The refill makes one pass over the source. The mirror receives every row and the store only
    // the matching ones, in source order. The mirror's capacity is raised to the source count to
    // avoid regrowth.
    _rows.ClearWithNotify(false);

    _simultaneousList.Clear();
    _simultaneousList.Capacity = Math.Max(_simultaneousList.Capacity, Source.View.Count);
    foreach (var r in Source.View)
    {
      if (DoesItemSatisfy(r.Item)) _rows.AddItem(r, false);
      _simultaneousList.Add(r);
    }
  }

  protected override void ProcessAddition(ViewRow<T> row, int ordinal)
  {
    // Source additions update the mirror. Edits call the private overload with false because the
    // row is already in the mirror.
    ProcessAddition(row, ordinal, true);
  }

  private void ProcessAddition(ViewRow<T> row, int ordinal, bool updateSimultaneousList)
  {
    if (updateSimultaneousList)
    {
      Trace.WriteLineIf(_shouldTrace, "Sync _simultaneousList. Adding: {0}", row);

      // The mirror takes the row before the predicate test, so it tracks filtered-out rows too.
      _simultaneousList.Insert(ordinal, row);
    }

    if (!IsAddingNew && !DoesItemSatisfy(row.Item)) return;

    Trace.WriteLineIf(_shouldTrace, "Item = {0}, Ordinal = {1}", row, ordinal);

    // Because && binds tighter, a negative ordinal is rejected only when maintenance is not
    // deferred, while an ordinal past the mirror's count is always rejected.
    if (!DeferredMaintenance && ordinal < 0 || ordinal > _simultaneousList.Count)
      throw new InvalidOperationException(EMLiveViews.View_InvalidOrdinalInOrderedView.InvariantFormat(this, ordinal, row, RowChangeType.Add));

    int realOrdinal;
    // Position 0 or an empty store means the row goes first, and a row at the mirror's last
    // position is appended. Otherwise it goes after the nearest earlier kept row. Example: mirror
    // [A,B,X,C,D], store [A,C], and X arriving at 2: B is not found and A is at 0, so X is
    // inserted at 1.
    if (ordinal == 0 || _rows.count == 0)
    {
      Trace.WriteLineIf(_shouldTrace, "First item");
      realOrdinal = 0;
    }
    else if (ordinal >= _simultaneousList.Count - 1)
    {
      Trace.WriteLineIf(_shouldTrace, "Last item");
      realOrdinal = Count;
    }
    else
    {
      Trace.WriteLineIf(_shouldTrace, "Searching for correct position...");
      realOrdinal = GetPrevFilteredOrdinal(ordinal) + 1;
    }

    _rows.Insert(realOrdinal, row);
  }

  private int GetPrevFilteredOrdinal(int ordinalSource)
  {
    Trace.WriteLineIf(_shouldTrace, "Searching for previous filtered item starting from realOrdinal {0}", ordinalSource);

    // The store is a subset of the source in the same order, so a row at source position i sits at
    // store index i or lower; that caps the start of each search.
    for (int i = ordinalSource - 1; i >= 0; i--)
    {
      var itemOrdinal = _rows.LastIndexOfAt(_simultaneousList[i], Math.Min(i, _rows.Count - 1));
      if (itemOrdinal != -1) return itemOrdinal;
    }
    // -1 means no earlier row is kept, so the caller inserts at 0.
    return -1;
  }

  protected override void ProcessEdit(RowChange<T> change)
  {
    int changeOrdinal = change.Ordinal;
    ViewRow<T> currentRow = change.Row;

    int realOrdinal = GetRealOrdinal(currentRow, changeOrdinal);

    bool isNotInTargetView = realOrdinal == -1;

    bool targetViewNeedsItem = DoesItemSatisfy(currentRow.Item);
    // If the row is absent but now matches, it is inserted; if it is present but no longer
    // matches, it is removed; if it is present and still matches, the edit is forwarded.
    if (isNotInTargetView && targetViewNeedsItem)
    {
      ProcessAddition(currentRow, changeOrdinal, false);
    }

    else if (!isNotInTargetView && !targetViewNeedsItem)
    {
      if (realOrdinal == -1) realOrdinal = GetRealOrdinal(currentRow, changeOrdinal);

      // The row is dispatched with its pre-edit item, the same call ProcessRemove makes for
      // removed rows.
      _rows.DispatchWithContext(realOrdinal, change.ItemBeforeEdit);
    }

    else if (targetViewNeedsItem)
    {
      if (_provideItemOrdinals)
      {
        if (realOrdinal == -1)
        {
          if (!DeferredMaintenance)
          {
            if (changeOrdinal < 0 || changeOrdinal >= Source.View.Count)
              throw new InvalidOperationException(EMLiveViews.View_InvalidOrdinalInOrderedView.InvariantFormat(this, changeOrdinal, change, RowChangeType.Modify));
          }
          // The source ordinal is clamped to the store's last index before the row is searched
          // for; the row cannot be later than that.
          if (changeOrdinal >= _rows.Count)
          {
            changeOrdinal = _rows.Count - 1;
          }
          realOrdinal = _rows.LastIndexOfAt(currentRow, changeOrdinal);
          if (realOrdinal == -1) throw new InvalidOperationException(EMCommon.ObservableSource_ItemWasNotAdded.InvariantFormat(change));
        }

        // Listeners get the row's position in this view, not its source ordinal.
        change = change.WithOrdinal(realOrdinal);
      }

      OnChanged(change);
    }
  }

  private int GetRealOrdinal(ViewRow<T> currentRow, int changeOrdinal)
  {
    // With an empty store no row can be found. Otherwise the source ordinal is clamped to the last
    // store index before the search; for example, source ordinal 7 with three kept rows starts the
    // search at 2.
    if (_rows.count == 0) return -1;

    if (!DeferredMaintenance)
    {
      if (changeOrdinal < 0 || changeOrdinal >= Source.View.Count)
        throw new InvalidOperationException(EMLiveViews.View_InvalidOrdinalInOrderedView.InvariantFormat(this, changeOrdinal, currentRow, RowChangeType.Remove));
    }

    var localOrdinal = changeOrdinal;
    if (localOrdinal >= _rows.Count) localOrdinal = _rows.Count - 1;

    return _rows.LastIndexOfInRange(currentRow, localOrdinal, localOrdinal + 1);
  }

  protected override void ProcessRemove(ViewRow<T> row, T oldItem, int ordinal)
  {
    Trace.WriteLineIf(_shouldTrace, "Removing {0} @ {1} from simultaneousList", row, ordinal);

    // The mirror drops the row by source ordinal first, so the check below compares against the
    // count after removal.
    _simultaneousList.RemoveAt(ordinal);

    Trace.WriteLineIf(_shouldTrace, "Item = {0}, Ordinal = {1}", row, ordinal);

    if (!DeferredMaintenance)
    {
      if (ordinal < 0 || ordinal > _simultaneousList.Count)
        throw new InvalidOperationException(EMLiveViews.View_InvalidOrdinalInOrderedView.InvariantFormat(this, ordinal, row, RowChangeType.Remove));
    }

    // An empty store holds nothing to remove.
    if (_rows.count == 0) return;

    var localOrdinal = ordinal;
    if (ordinal >= _rows.count) localOrdinal = _rows.count - 1;
    // A negative result means the row was filtered out, so no notification is raised.
    var realOrdinal = _rows.LastIndexOfAt(row, localOrdinal);
    if (realOrdinal >= 0)
      _rows.DispatchWithContext(realOrdinal, oldItem);
  }

  internal override void ValidateAnyway(bool deep)
  {
    base.ValidateAnyway(deep);

    // The mirror must equal the source row sequence element by element.
    Ensure.That(_simultaneousList.SequenceEqual(Source.View));
  }

  public override ViewRow<T> this[int ordinal] => _rows[ordinal];
}
