/*
 * Adapts a Function<T0, TKey> to IIndexKeyProvider: a key is computed by invoking the function on
 * an item, and a match compares a given key with that computed key using TKey's default comparer.
 * Subindexes and indexes are built from the same function by the collections passed in.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing;

internal class FunctionIndexKey<T0, TKey> : IIndexKeyProvider<T0>
{
  public readonly Function<T0, TKey> Function;

  LambdaExpression IIndexKeyProvider<T0>.KeySelector2 { get { return Function.Expression; } }

  public FunctionIndexKey(Function<T0, TKey> function)
  {
    Function = function;
  }

  public object GetKey(T0 item)
  {
    return Function.Invoke(item);
  }

  public bool MatchesKey(T0 item, object key)
  {
    // The key is cast to TKey first, so a key of another type throws InvalidCastException.
    return EqualityComparer<TKey>.Default.Equals((TKey)key, Function.Invoke(item));
  }

  public Subindex<T0> CreateSubindex(SubindexCollection<T0> subindexes)
  {
    return subindexes.CreateSubindexFromFunction(Function);
  }

  public Index<T0> CreateIndex(IndexCollection<T0> indexes)
  {
    return (Index<T0>)indexes.CreateDefaultScanner(Function);
  }
}
