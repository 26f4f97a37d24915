#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using C1.LiveLinq.Expressions;

#endregion

namespace C1.LiveLinq.Indexing
{
  /// <summary>
  /// Specifies how an index is created and maintained over time as its source changes.
  /// </summary>
  public abstract class IndexingAlgorithm
  {
    /// <summary>
    /// Derived algorithms build the actual index; the public CreateIndex only compiles the selector
    /// and forwards here.
    /// </summary>
    internal abstract Index<T, TKey> CreateIndexCore<T, TKey>(IObservableSource<T> source, Function<T, TKey> keyFunction, Boolean keyIsUnique, CultureInfo locale);

    /// <summary>
    /// Capability flags default to false, and the Index base methods use them to throw
    /// NotSupported; an algorithm enables a feature by overriding both the flag and the matching
    /// method.
    /// </summary>
    internal virtual Boolean SupportsJoin { get { return false; } }

    internal virtual Boolean SupportsRangeQueries { get { return false; } }

    internal virtual Boolean SupportsKeyIteration { get { return false; } }

    internal virtual Boolean SupportsSorting { get { return false; } }

    internal virtual Boolean SupportsIndexJoin { get { return false; } }

    internal virtual Boolean SupportsSubindexes { get { return false; } }

    internal virtual Boolean SupportsGroupJoin { get { return false; } }

    internal virtual Boolean PrefixSearch { get { return false; } }

    /// <summary>
    /// The constructor is internal, so only algorithms in this assembly can exist.
    /// </summary>
    internal IndexingAlgorithm()
    {
    }

    /// <summary>
    /// Creates a new index as specified by this indexing algorithm.
    /// </summary>
    public Index<T, TKey> CreateIndex<T, TKey>(IObservableSource<T> source, Expression<Func<T, TKey>> keySelector, bool keyIsUnique, CultureInfo locale)
    {
      return CreateIndexCore(source, keySelector.ToFunc(), keyIsUnique, locale);
    }

    internal Index<T, TKey> CreateIndexFromSource<T, TKey>(IEnumerable<T> source, Function<T, TKey> keyFunction, bool keyIsUnique, CultureInfo locale)
    {
      Argument.NotNull(source, "source");
      // A plain sequence is wrapped as an observable source so one index-building path serves both
      // kinds of source.
      return CreateIndexCore(new EnumerableObservableSource<T>(source), keyFunction, keyIsUnique, locale);
    }

    /// <summary>
    /// Creates an incremental indexing algorithm using red-black trees.
    /// </summary>
    public static readonly IndexingAlgorithm RedBlackTree = new RedBlackIndexingAlgorithm();
  }
}
