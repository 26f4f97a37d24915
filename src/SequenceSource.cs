using System.Collections.Generic;
using C1;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Indexing.Search;
using C1.LiveLinq.Optimization.LogicalOperators;

///<summary>
/// Represents the operator for enumerables.
///</summary>
///<typeparam name="TSource">The type of the source.</typeparam>
internal class SequenceSource<TSource> : SourceBase<TSource>
{
  private IEnumerable<TSource> sequence;
  private static Beta beta;
  public IEnumerable<TSource> Sequence { get { return this.sequence; } private set { this.sequence = value; } }
  /// <summary>
  /// Gets the <see cref="IndexQuery{TSource}"/> for this instance.
  /// </summary>
  /// <returns>The specified <see cref="IndexQuery{TSource}"/>.</returns>
  public override IndexQuery<TSource> GetIndexQuery()
  {
    // Null unless the wrapped sequence is itself an index query.
    return this.Sequence as IndexQuery<TSource>;
  }
  /// <summary>
  /// Initializes a new instance of the <see cref="SequenceSource{TSource}"/> class.
  /// </summary>
  ///<param name="enumerable">The enumerable container of <typeparamref name="TSource"/></param>
  public SequenceSource(IEnumerable<TSource> enumerable)
    : base(OperatorType.Relation)
  {
    // The argument name passed is "sequence", not the parameter name.
    Argument.NotNull(enumerable, "sequence");

    this.Sequence = enumerable;
    if (SequenceSource<TSource>.beta == null)
      SequenceSource<TSource>.beta = new Beta();
  }
  ///<summary>
  /// Returns an enumerator that iterates through the collection.
  ///</summary>
  ///<returns>An <see cref="IEnumerator{T}"/> to iterate over.</returns>
  public override IEnumerator<TSource> GetEnumerator()
  {
    return this.Sequence.GetEnumerator();
  }
  /// <summary>
  /// Gets the indexes for this instance.
  /// </summary>
  /// <returns>The ScannerCollection</returns>
  public override ScannerCollection<TSource> Indexes
  {
    get
    {

      // A wrapped collection that does not expose indexes gets the empty collection, so callers
      // see no indexes rather than null.
      var attributedsource = this.Sequence as IIndexedSource<TSource>;
      if (attributedsource == null)
        return ScannerCollection<TSource>.Empty;
      else
        return attributedsource.Indexes;
    }
  }
}
