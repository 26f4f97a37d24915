/*
 * Defines two base data views over an IObservableSource<T>. The set view has no order. The list
 * view keeps a ViewOrder and returns rows by ordinal through a list projection of the base rows.
 * Clone rebuilds the same kind of view over the same source with a new update-target flag.
 * DestroyOrder turns a list view into a set view.
 */
#nullable disable
using C1.LiveLinq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Relation;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace C1.LiveLinq.LiveViews.Relation
{
  [EditorBrowsable(EditorBrowsableState.Never)]
  public sealed class BaseDataSetView<T> : BaseDataView<T>
  {
    /// <summary>
    /// The set view passes a null order to the base.
    /// </summary>
    public BaseDataSetView(IObservableSource<T> source, bool isUpdateTarget) : base(source, default(ViewOrder?), isUpdateTarget) { }

    public override ViewType Type => ViewType.Set;

    internal override ViewImpl<T> Clone(bool isUpdateTarget)
    {
      return new BaseDataSetView<T>(_source, isUpdateTarget);
    }
  }
}

internal class BaseDataListView<T> : BaseDataView<T>
{
  private readonly ViewOrder _order;
  private readonly ListProjection<T, ViewRow<T>> _listData;
  internal BaseDataListView(IObservableSource<T> source, ViewOrder order, bool isUpdateTarget) : base(source, order, isUpdateTarget)
  {
    // If the base rows are not a ListProjection, _listData is null and the ordinal indexer fails.
    _listData = _rows as ListProjection<T, ViewRow<T>>;
    _order = order;
  }

  public override ViewType Type => ViewType.List;

  public override ViewOrder Order => _order;
  internal override ViewImpl<T> DestroyOrder()
  {
    return new BaseDataSetView<T>(_source, IsUpdateTarget);
  }
  internal override ViewImpl<T> Clone(bool isUpdateTarget)
  {
    return new BaseDataListView<T>(this._source, _order, isUpdateTarget);
  }

  public override void EnableItemOrdinals()
  {
    // The view is initialized before the rows are asked for ordinals, so the row store exists when
    // ordinals are enabled; the base call comes last.
    EnsureInitialized();
    _rows.EnableItemOrdinals();
    base.EnableItemOrdinals();
  }

  public override bool SupportsItemOrdinals => true;

  public override ViewRow<T> this[int ordinal] => _listData[ordinal];
}
