/*
 * Two set-typed binary views whose arguments drop their order through WithDestroyOrder.
 * UnionViewBase describes its items as the LINQ Union of both arguments, with duplicates removed.
 * SetConcatView keeps no rows of its own: it enumerates the first argument's rows and then the
 * second's, and forwards each argument's past changes in that same order.
 */
using System.Collections.Generic;
using System.Linq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.Optimization.LogicalOperators;
using System;

abstract class UnionViewBase<TSource> : BinaryViewBase<TSource>
{
  protected UnionViewBase(ViewArgumentPair<TSource, TSource> operation) : base(operation.WithDestroyOrder()) { }

  public override OperatorType OpType
  {
    get { return OperatorType.Union; }
  }

  protected override IEnumerable<TSource> CreateQuery()
  {
    return FirstArgument.View.AsItems().Union(SecondArgument.View.AsItems());
  }

  internal override IEnumerable<TSource> ExpectedValues
  {
    get { return FirstArgument.View.AsItems().Union(SecondArgument.View.AsItems()); }
  }
}

class SetConcatView<TSource> : ConcatViewBase<TSource>
{
  public SetConcatView(ViewArgumentPair<TSource, TSource> operation) : base(operation.WithDestroyOrder()) { }

  protected override BinaryViewImpl<TSource, TSource, TSource> Clone(ViewArgumentPair<TSource, TSource> operation)
  {
    return new SetConcatView<TSource>(operation);
  }

  public override ViewType Type
  {
    get { return ViewType.Set; }
  }

  /// <summary>
  /// Rows are read from the arguments on demand, which is why RebuildCore has nothing to do.
  /// </summary>
  internal override bool KeepsOwnRowCollection
  {
    get { return false; }
  }

  protected override void RebuildCore()
  {
  }

  protected override IEnumerator<ViewRow<TSource>> GetEnumeratorCore()
  {
    foreach (var item in FirstArgument.View)
    {
      yield return item;
    }
    foreach (var item in SecondArgument.View)
    {
      yield return item;
    }
  }

  protected override void ApplyChanges(RowChangeLog<TSource> op1Rows, RowChangeLog<TSource> op2Rows)
  {
    if (op1Rows != null)
    {
      foreach (var change in op1Rows.GetPastChanges())
      {
        OnChanged((RowChange<TSource>)change);
      }
    }
    if (op2Rows != null)
    {
      foreach (var change in op2Rows.GetPastChanges())
      {
        OnChanged((RowChange<TSource>)change);
      }
    }
  }
}
