using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Indexing.Search;
using C1.LiveLinq.Optimization.LogicalOperators;

///<summary>
/// Provides the methods and properties used to order a source.
///</summary>
/// <typeparam name="TSource">The type of item in the enumerable</typeparam>
internal sealed class OrderedSource<TSource> : SourcedQuery<TSource, TSource>, IOrderByOperator, IUnaryOperator, IOperator, IOperatorFactory
{
  private IEnumerable<TSource> ordered = null;
  private int lastIndexVersion = 0;
  private OrderSpec<TSource> lastOrder;
  private CultureInfo lastCulture;

  /// <summary>
  /// Gets the keys to order by.
  /// </summary>
  public ReadOnlyCollection<OrderKey<TSource>> KeyList
  {
    get;
    private set;
  }

  /// <param name="value">The sequence source to be ordered.</param>
  /// <param name="key">The key.</param>
  /// <summary>
  /// Constructs a new instance of the OrderedSource class.
  /// </summary>
  public OrderedSource(SourceBase<TSource> value, OrderKey<TSource> key)
    : base(OperatorType.Ordering, value)
  {
    Argument.NotNull(key, "key");

    // A single key is wrapped in a one-element array, so KeyList is never empty from this
    // constructor.
    this.KeyList = new ReadOnlyCollection<OrderKey<TSource>>(new OrderKey<TSource>[] { key });
  }

  /// <param name="value">The sequence source to be ordered.</param>
  /// <param name="keys">The keys.</param>
  /// <summary>
  /// Constructs a new instance of the OrderedSource class.
  /// </summary>
  public OrderedSource(SourceBase<TSource> value, IEnumerable<OrderKey<TSource>> keys)
    : base(OperatorType.Ordering, value)
  {
    Argument.NotNull(keys, "keys");

    this.KeyList = new ReadOnlyCollection<OrderKey<TSource>>(keys.ToList());
    // At least one key is required because OrderManually starts from KeyList[0].
    if (this.KeyList.Count == 0)
      throw new ArgumentException(EMCommon.ResultOrder_KeysSeqEmpty);
  }

  public OrderedSource(SourceBase<TSource> value, params OrderKey<TSource>[] keys)
    : this(value, (IEnumerable<OrderKey<TSource>>) keys) { }

  /// <summary>
  /// Returns an enumerator that iterates through the collection.
  /// </summary>
  public override IEnumerator<TSource> GetEnumerator()
  {
    this.EnsureOrder();
    return this.ordered.GetEnumerator();
  }

  private void EnsureOrder()
  {
    // invalidate the result on certain conditions:
    if (this.ordered == null || this.Input.Indexes.ChangeCount != lastIndexVersion || lastOrder != this.Input.Order
      || !object.ReferenceEquals(lastCulture, CultureInfo.CurrentCulture))
    {
      this.ordered = this.OrderEnumerable();
      // The version, order and culture are recorded only after the result is rebuilt, so a failing
      // rebuild leaves the old stamps and retries next time.
      lastIndexVersion = this.Input.Indexes.ChangeCount;
      lastOrder = this.Input.Order;
      lastCulture = CultureInfo.CurrentCulture;
    }
  }

  /// <summary>
  /// Gets a list of order keys.
  /// </summary>
  IList<IKeyComponent> IOrderByOperator.Keys
  {
    get
    {
      // This goes through Order, which wraps this node, so it yields this node's own keys.
      return this.Order.KeyComponents;
    }
  }

  /// <summary>
  /// Gets the index query.
  /// </summary>
  /// <returns>The index query of the ordered result, or null.</returns>
  public override IndexQuery<TSource> GetIndexQuery()
  {
    this.EnsureOrder();
    // Only an index-driven or reused input result is a SourceBase; a LINQ sort result offers no
    // index query.
    var source = this.ordered as SourceBase<TSource>;
    if (source != null)
      return source.GetIndexQuery();
    return null;
  }

  private IEnumerable<TSource> OrderEnumerable()
  {
    if (this.IsCurrentOrder(this.Input.Order)) // If we are ordering by precisely what we already are ordered by, do nothing.
      return this.Input; // return the input.
    return (TryUseIndex() ?? OrderManually());
  }

  private IEnumerable<TSource> TryUseIndex()
  {
    IIndexedSource<TSource> source = this.Input;
    for (int i = 0; i < this.KeyList.Count; i++)
    {
      IIndexScanner<TSource> scanner = this.KeyList[i].FindIndex(source);
      // Every key needs a sorting-capable index; if any is missing the whole index path is dropped
      // and the sort is done manually.
      if (scanner == null || !scanner.Definition.Algorithm.SupportsSorting)
        return null;
      // Each later key searches indexes of the previous scan's result, so for keys A then B, B is
      // looked up on the A-ordered sequence.
      source = scanner.All(this.KeyList[i].Descending);
    }
    // A scanner under a filter's query (a CompositeSearch) orders only within each key of that
    // query; its order then differs from the requested one and the sort is done manually.
    return IsCurrentOrder(((IOrderedSequence<TSource>)source).Order) ? source : null;
  }

  private bool IsCurrentOrder(OrderSpec<TSource> order)
  {
    if (order == null)
      return false;
    // Keys must match in count, order and direction; ordering by A when already ordered by A then
    // B still sorts again.
    return ((IEnumerable<OrderKey<TSource>>)order.Keys).SequenceEqual(this.KeyList);
  }

  private IEnumerable<TSource> OrderManually()
  {
    IOrderedEnumerable<TSource> source = this.KeyList[0].OrderBy(this.Input);
    // Later keys use ThenBy so they only break ties left by earlier keys.
    for (int i = 1; i < this.KeyList.Count; i++)
      source = this.KeyList[i].ThenBy(source);
    return source;
  }

  /// <inheritdoc />
  protected override SourceBase<TSource> Clone(SourceBase<TSource> newSource)
  {
    Argument.NotNull(newSource, "newSource");

    return new OrderedSource<TSource>(newSource, this.KeyList);
  }

  OrderSpec<TSource> orderSourceorder;

  /// <summary>
  /// Gets the order of this source.
  /// </summary>
  /// <returns>the sources order</returns>
  public override OrderSpec<TSource> Order
  {
    get
    {
      // Created lazily and cached; the spec depends only on this node and its fixed keys.
      if (orderSourceorder == null)
        orderSourceorder = new OrderSpec<TSource>(this);
      return orderSourceorder;
    }
  }
}
