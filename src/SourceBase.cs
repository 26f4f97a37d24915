using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Indexing.Search;
using C1.LiveLinq.Optimization.LogicalOperators;

///<summary>
/// Denotes the approach to be taken when translating a query by which a given source type is attributed.
///</summary>
internal abstract class SourceBase<TSource> : IIndexedSource<TSource>, IEnumerable<TSource>, IEnumerable, IOrderedSequence<TSource>, IOperator, IOperatorFactory
{
  ///<inheritdoc/>
  public abstract IEnumerator<TSource> GetEnumerator();

  ///<summary>
  /// Gets the specified type of operator denoted by this object.
  ///</summary>
  public OperatorType OpType { get; private set; }

  Type IOperator.ItemType
  {
    get{ return typeof(TSource); }
  }

  /// <summary>
  /// Gets the <see cref="IndexQuery{TSource}" />, if any, for this instance.
  /// </summary>
  /// <returns>The index query, or null.</returns>
  public virtual IndexQuery<TSource> GetIndexQuery()
  {
    return null;
  }

  /// <summary>
  /// Gets the indexes associated with this object.
  /// </summary>
  public virtual ScannerCollection<TSource> Indexes
  {
    get
    {
      IIndexedSource<TSource> query = GetIndexQuery();
      // With no index query there are no indexes, so the empty collection is returned rather than
      // null and callers can read ChangeCount without a check.
      return query == null ? ScannerCollection<TSource>.Empty : query.Indexes;
    }
  }

  ///<summary>
  /// Constructs a new instance of the SourceBase class.
  ///</summary>
  ///<param name="opType">The operator type ascribed to the object.</param>
  protected SourceBase(OperatorType opType)
  {
    this.OpType = opType;
  }

  IEnumerator IEnumerable.GetEnumerator()
  {
    return GetEnumerator();
  }

  /// <summary>
  /// Gets or sets the is optimized flag.
  /// </summary>
  public bool IsOptimized { get; set; }
  public bool OrderIsRemoved { get; set; }
  /// <summary>
  /// Gets the optimized form of this instance.
  /// </summary>
  /// <returns>The optimized source.</returns>
  public SourceBase<TSource> GetOptimized()
  {
    // Only redundant orderings are removed here; the cast yields null if the optimizer returns a
    // node that is not a SourceBase of the same item type.
    return RedundantOrderRemover.Instance.Optimize(this, false) as SourceBase<TSource>;
  }
  #region ToString implementation.

  /// <summary>
  /// Returns a string that represents the current <see cref="IIndexedSource{TSource}"/>.
  /// </summary>
  /// <returns>A string that represents the current <see cref="IIndexedSource{TSource}"/>.</returns>
  public override string ToString()
  {
    // The text is built from the node as set up for order evaluation, so it reflects the ordering
    // the query will actually run with.
    return LiveLinqExtensions.SetupToEvaluateOrder(this).ToString();
  }
  #endregion

  /// <summary>
  /// Gets the order of this source, if known.
  /// </summary>
  public virtual OrderSpec<TSource> Order
  {
    get
    {
      // A null order means no known order, so downstream ordering cannot be skipped and must be
      // done by index or by sorting.
      return null;
    }
  }

  /// <summary>
  /// Creates a filter over this source.
  /// </summary>
  /// <param name="definition">The predicate.</param>
  /// <param name="order">The order mode.</param>
  /// <returns>The filter operator.</returns>
  IFilterOperator IOperatorFactory.Where(LambdaExpression definition, OrderMode order)
  {
    var keyOrder = order as KeyComponentOrder;
    // Only a KeyComponentOrder carries concrete keys; Preserved, PartiallyPreserved and null give
    // no value order to the filter.
    OrderSpec<TSource> valueOrder = keyOrder != null ? new OrderSpec<TSource>(keyOrder.KeyComponents.Cast<OrderKey<TSource>>()) : null;
    // The reference comparison asks whether the mode is the Preserved singleton itself, so
    // PartiallyPreserved or a key order count as not preserved.
    return new IndexedSelection<TSource>(this, new Function<TSource, bool>(definition), (object)order == (object)OrderMode.Preserved, valueOrder);
  }

  /// <summary>
  /// Creates an ordering of this source.
  /// </summary>
  /// <param name="selector">The keys to order by.</param>
  /// <returns>The ordering operator.</returns>
  IOrderByOperator IOperatorFactory.OrderBy(IList<IKeyComponent> selector)
  {
    // Every selector component must be an OrderKey of TSource, otherwise the cast fails when the
    // keys are enumerated in the constructor.
    return new OrderedSource<TSource>(this, selector.Cast<OrderKey<TSource>>());
  }


  /// <summary>
  /// Creates the ordering key.
  /// </summary>
  /// <param name="definition">The definition.</param>
  /// <param name="order">The order.</param>
  /// <returns>an instance of a key</returns>
  IKeyComponent IOperatorFactory.CreateOrderingKey(LambdaExpression definition, Order order)
  {
    // The key type comes from the lambda body, so a key returning int builds OrderKey<TSource,
    // int>; any order other than Ascending is taken as descending.
    return ReflectionExtensions.CreateInstance<IKeyComponent>(typeof(OrderKey<,>).MakeGenericType(typeof(TSource), definition.Body.Type), definition, order == C1.LiveLinq.Order.Ascending);
  }
}
