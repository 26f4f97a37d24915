using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Optimization.LogicalOperators;

///<summary>
/// Provides the methods and properties used to project a source.
///</summary>
/// <typeparam name="TItemOld">The type of item in the source to be projected.</typeparam>
/// <typeparam name="TItemNew">The type of item in the source from the projection.</typeparam>
internal sealed class ProjectionSource<TItemOld, TItemNew> : SourcedQuery<TItemNew, TItemOld>, IProjectionOperator, IUnaryOperator, IOperator, IOperatorFactory
{
  /// <summary>
  /// Gets the selector function.
  /// </summary>
  public Function<TItemOld, TItemNew> Selector2 { get; private set; }

  LambdaExpression IProjectionOperator.Selector
  {
    // The interface exposes the lambda form while Selector2 wraps it for delegate use.
    get { return this.Selector2.Expression; }
  }

  /// <summary>
  /// Instantiates a new ProjectionSource
  /// </summary>
  /// <param name="source">An IEnumerable&lt;TItemOld&gt; source</param>
  /// <param name="selector">An Expression&lt;Func&lt;TItemOld, TItemNew&gt;&gt; selection expression</param>
  public ProjectionSource(IEnumerable<TItemOld> source, Expression<Func<TItemOld, TItemNew>> selector)
    : base(OperatorType.Projection, IndexedQueryExtensions.ToIndexableSequence<TItemOld>(source))
  {
    Argument.NotNull(selector, "selector");

    this.Selector2 = new Function<TItemOld, TItemNew>(selector);
  }

  /// <summary>
  /// Instantiates a new ProjectionSource
  /// </summary>
  /// <param name="source">A source containing items of type TItemOld</param>
  /// <param name="selector">Selection expression of type Function&lt;TItemOld, TItemNew&gt;</param>
  public ProjectionSource(SourceBase<TItemOld> source, Function<TItemOld, TItemNew> selector)
    : base(OperatorType.Projection, source)
  {
    Argument.NotNull(selector, "selector");

    this.Selector2 = selector;
  }

  /// <summary>
  /// Returns an enumerator that iterates through the collection.
  /// </summary>
  public override IEnumerator<TItemNew> GetEnumerator()
  {
    // The delegate is fetched once per enumeration instead of once per item.
    Func<TItemOld, TItemNew> selector = this.Selector2.AsDelegate();
    foreach (var item in this.Input)
      yield return selector(item);
  }

  /// <summary>
  /// Creates a projection over a new source with the same selector.
  /// </summary>
  /// <param name="newSource">A source of type TItemOld</param>
  /// <returns>A projection that evaluates the selector on the new source</returns>
  protected override SourceBase<TItemNew> Clone(SourceBase<TItemOld> newSource)
  {
    Argument.NotNull(newSource, "newSource");

    return new ProjectionSource<TItemOld, TItemNew>(newSource, this.Selector2);
  }

  OrderSpec<TItemNew> order;
  bool orderSet = false;

  /// <summary>
  /// Gets the order of this source.
  /// </summary>
  /// <returns>The order of the projected source</returns>
  public override OrderSpec<TItemNew> Order
  {
    get
    {
      // A separate flag is needed because a null order is a valid cached result and cannot mark
      // the value as not yet computed.
      if (orderSet == false)
      {
        if (Input.Order != null)
          order = Input.Order.Project<TItemNew>(Selector2.Invert());
        orderSet = true;
      }
      return order;
    }
  }
}
