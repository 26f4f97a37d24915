/*
 * Filters a source view into an unordered HashSet of matching rows, with no positions. Each source
 * add, edit or remove changes the set and raises a change only when membership changes or a kept
 * row is edited. The constructor strips ordering from its arguments before the base sees them.
 */
#nullable disable
namespace C1.LiveLinq.LiveViews.Selection {
    using System;
    using System.Collections.Generic;
    using System.Collections;
    using System.ComponentModel;
    using System.Linq;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class SelectionSetView<T> : SelectionView<T>
  {
    private HashSet<ViewRow<T>> _rows;

    protected override ICollection<ViewRow<T>> Rows => _rows;

    public SelectionSetView(UnaryViewArguments<T> args, Expressions.Function<T, bool> predicate) : base(args.WithDestroyOrder(), predicate) { }
    
    protected override void Initialize()
    {
      _rows = new HashSet<ViewRow<T>>();
      base.Initialize();
    }

    protected override SelectionView<T> Clone(UnaryViewArguments<T> args, Expressions.Function<T, bool> predicate) => new SelectionSetView<T>(args, predicate);

    public override ViewType Type => ViewType.Set;
    
    protected override void ProcessAddition(ViewRow<T> row, int ordinal)
    {
      // A row being added through this view is kept even if it fails the predicate.
      if (IsAddingNew || DoesItemSatisfy(row.Item))
      {
        _rows.Add(row);
        OnChanged(row, RowChangeType.Add);
      }
    }

    protected override void ProcessEdit(RowChange<T> change)
    {
      var row = change.Row;

      bool rowAlreadyThere = _rows.Contains(row);
      // There are four cases: a kept row that still matches forwards the edit; a kept row that no
      // longer matches is removed; an absent row that now matches is added; otherwise nothing
      // happens.
      bool targetViewNeedsItem = DoesItemSatisfy(row.Item);

      if (rowAlreadyThere)
      {
        if (targetViewNeedsItem)
        {
          OnChanged(change);
        }
        else
        {
          // The remove change is built from the item as it was before the edit.
          var removeChange = change.WithType(RowChangeType.Remove, change.ItemBeforeEdit);

          if (_rows.Remove(row))
            OnChanged(removeChange);
        }
      }
      else
      {
        if (targetViewNeedsItem)
        {
          _rows.Add(row);
          OnChanged(row, RowChangeType.Add);
        }
      }
    }

    protected override void ProcessRemove(ViewRow<T> row, T oldItem, int realOrdinal)
    {
      if (_rows.Remove(row))
      {
        // The ordinal is -1 because the set has no positions; oldItem carries the item as it was
        // before removal.
        var change = new RowChange<T>(row, RowChangeType.Remove, -1, oldItem);
        OnChanged(change);
      }
    }
  }
}
