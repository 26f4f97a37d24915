/*
 * Concatenates two arguments without removing duplicates: the first argument's items come before
 * the second's, so the count is a plain sum, e.g. 3 and 2 rows give 5.
 */
using System.Collections.Generic;
using System.Linq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.Optimization.LogicalOperators;

abstract class ConcatViewBase<TSource> : BinaryViewBase<TSource>
{
  protected ConcatViewBase(ViewArgumentPair<TSource, TSource> operation) : base(operation) { }

  public override OperatorType OpType
  {
    get { return OperatorType.Concat; }
  }

  protected override IEnumerable<TSource> CreateQuery()
  {
    return FirstArgument.View.AsItems().Concat(SecondArgument.View.AsItems());
  }

  internal override IEnumerable<TSource> ExpectedValues
  {
    get { return FirstArgument.View.AsItems().Concat(SecondArgument.View.AsItems()); }
  }

  protected override int GetCount()
  {
    return FirstArgument.View.Count + SecondArgument.View.Count;
  }
}
