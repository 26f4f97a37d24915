using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Expressions;
using System.Linq.Expressions;
using System.ComponentModel;
using C1.LiveLinq.Collections;
using C1.LiveLinq.Optimization;

namespace C1.LiveLinq
{
    /// <summary>
    /// Extension methods that support LINQ queries over collections that provide indexed lookup of items.
    /// </summary>
    public static class IndexedQueryExtensions
    {
        /// <summary>
        /// Identity method: returns the source.
        /// </summary>
        public static IIndexedSource<T> AsIndexed<T>(this IIndexedSource<T> source)
        {
            Argument.NotNull(source, "source");
            return source;
        }

        /// <summary>
        /// Return an indexed version of the collection.
        /// </summary>
        public static IIndexedSource<T> ToIndexed<T>(this IObservableSource<T> source)
        {
            Argument.NotNull(source, "source");
            return new ObservableIndexedSource<T>(source);
        }

        /// <summary>
        /// Returns an indexed version of the binding list.
        /// </summary>
        public static IndexedCollection<T> ToIndexed<T>(this IBindingList source)
        {
            return new BindingListAdapter<T>(source);
        }

        /// <summary>Converts this instance to indexed.</summary>
        public static IndexedCollection<T> ToIndexed<T>(this BindingList<T> source)
        {
            return new BindingListAdapter<T>((IBindingList)source);
        }

        /// <summary>Returns the indexing algorithm to use for the function.</summary>
        internal static IndexingAlgorithm GetIndexingAlgorithm(this LambdaExpression func, bool isOrdering)
        {
            return IndexingAlgorithm.RedBlackTree;
        }

        /// <summary>Typecasts this instance.</summary>
        internal static T ConvertTo<T>(this object obj)
        {
            try
            {
                // A value that already is a T (of a derived type, an implementing type or the
                // nullable's underlying type) is cast as is.
                if (obj is T)
                    return (T)obj;
                // Convert.ChangeType only converts between IConvertible types or returns obj when
                // it is exactly of type T; anything else throws InvalidCastException.
                return (T)System.Convert.ChangeType(obj, typeof(T));
            }
            catch (Exception e)
            {
                // Only cast and format failures between two anonymous types are rethrown with a
                // clearer message; every other exception, and every other type pair, propagates
                // unchanged.
                if (e is InvalidCastException || e is FormatException)
                {
                    // Two anonymous types with the same shape are still distinct types, so the
                    // conversion can never succeed between them.
                    if (typeof(T).IsAnonymous() && obj.GetType().IsAnonymous())
                        throw new InvalidOperationException(StringExtensions.InvariantFormat(EMCommon.Cast_InvalidAnonumousType, obj));
                }
                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        /// <summary>Returns keys as IEnumerable&lt;TKey&gt;, converting the items when the sequence is not already of that type.</summary>
        internal static IEnumerable<TKey> AsTypedSequence<TKey>(this IEnumerable keys)
        {
            Argument.NotNull(keys, "keys");

            // A sequence already typed as IEnumerable<TKey> is returned as is, so its items are
            // not copied or converted.
            IEnumerable<TKey> seq = keys as IEnumerable<TKey>;
            if (seq != null)
                return seq;

            // Conversion is deferred: items are converted one by one while enumerating, so a
            // failing item throws only when it is reached.
            return CastSequence<TKey>(keys);
        }

        internal static IEnumerable<TKey> CastSequence<TKey>(IEnumerable keys)
        {
            // A null item makes ConvertTo throw, because it calls obj.GetType() when the
            // conversion fails.
            foreach (object item in keys)
                yield return item.ConvertTo<TKey>();
        }

        #region Supporting codes

        /// <summary>Removes redundant ordering from the operator.</summary>
        internal static IOperator Optimize(this IOperator query)
        {
            return OptimizeWith(query, false);
        }

        internal static IOperator OptimizeWith(this IOperator query, bool disableFolding)
        {
            // With disableFolding set to true, only redundant orderings are removed and adjacent
            // operators are not folded together.
            return RedundantOrderRemover.Instance.Optimize(query, disableFolding);
        }

        internal static SourceBase<T> ToIndexableSequence<T>(this IEnumerable<T> sequence)
        {
            Argument.NotNull(sequence, "sequence");

            // An existing query node is reused so that its operators and indexes stay part of the
            // same tree.
            SourceBase<T> query = sequence as SourceBase<T>;
            if (query != null)
                return query;

            Ordering<T> ordered = sequence as Ordering<T>;
            // An ordering is replaced by its compiled source, so the ordering is kept when further
            // operators are added.
            if (ordered != null)
                return ordered.Compiled;

            // Any other sequence is wrapped without copying its items.
            return new SequenceSource<T>(sequence);
        }
        #endregion

        #region IIndexedSource
        /// <summary>Same as Where&lt;T&gt; but with an expression.</summary>
        public static IIndexedSource<T> Where<T>(this IIndexedSource<T> source, Expression<Func<T, bool>> predicate)
        {
            // By default the original order of the source is not preserved, which leaves the
            // optimizer free to use an index order.
            return source.Where(predicate, false);
        }

        /// <summary>Projects each item of a sequence, importing items and filtering them according to predicate.</summary>
        public static IIndexedSource<T> Where<T>(this IIndexedSource<T> source, Expression<Func<T, bool>> predicate, bool preserveOriginalOrder)
        {
            return new IndexedSelection<T>(ToIndexableSequence(source), predicate, preserveOriginalOrder, null).GetOptimized();
        }

        /// <summary>Projects each item of a sequence, importing items and projecting them through selector.</summary>
        public static IIndexedSource<TResult> Select<TSource, TResult>(this IIndexedSource<TSource> source, Expression<Func<TSource, TResult>> selector)
        {
            return new ProjectionSource<TSource, TResult>(source, selector).GetOptimized();
        }

        /// <summary>Applys a function to a parent query and its result;
        /// this allows you to collect the selected item into a returned transformed query. </summary>
        public static IIndexedSource<TResult> SelectMany<TSource, TCollection, TResult>(this IIndexedSource<TSource> source,
            Expression<Func<TSource, IEnumerable<TCollection>>> collectionSelector,
            Expression<Func<TSource, TCollection, TResult>> resultSelector)
        {
            Argument.NotNull(source, "source");
            Argument.NotNull(collectionSelector, "collectionSelector");
            Argument.NotNull(resultSelector, "resultSelector");

            // A collection selector that uses its parameter has to be evaluated once per source
            // item; otherwise the inner sequence is the same for every item and a cartesian
            // product is enough.
            if (collectionSelector.IsDependentOnParameters())
            {
                return new SelectManyQuery<TSource, TCollection, TResult>(source, collectionSelector, resultSelector).GetOptimized();
            }
            else
            {
                // The body does not use the parameter, so it is evaluated once, here, when the
                // query is built, not again when the source changes.
                IEnumerable<TCollection> innerSequence = collectionSelector.Body.Eval<IEnumerable<TCollection>>();
                if (innerSequence == null)
                    throw new InvalidOperationException(EMOptimization.Linq_InnerIsNull);

                SequenceSource<TCollection> innerSource = new SequenceSource<TCollection>(innerSequence);
                return new CartesianQuery<TSource, TCollection, TResult>(source, innerSource, resultSelector).GetOptimized();
            }
        }

        /// <summary>Combines a query collection and an innerSource to query a lookup of the two.</summary>
        public static IIndexedSource<TResult> SelectMany<TSource, TResult>(this IIndexedSource<TSource> source,
            Expression<Func<TSource, IEnumerable<TResult>>> selector)
        {
            // The result selector returns only the inner item, so the outer item is dropped from
            // the output.
            return source.SelectMany(selector, (x, y) => y);
        }

        public static IIndexedSource<TResult> Join<TOuter, TInner, TKey, TResult>(this IIndexedSource<TOuter> outer,
            IEnumerable<TInner> inner,
            Expression<Func<TOuter, TKey>> outerKeySelector,
            Expression<Func<TInner, TKey>> innerKeySelector,
            Expression<Func<TOuter, TInner, TResult>> resultSelector)
        {
            // The cast selects the GetOptimized overload for SourceBase; the join result starts
            // unordered, and the optimizer may choose an order later.
            return ((SourceBase<TResult>)new JoinQuery<TOuter, TInner, TKey, TResult>(outer, inner, outerKeySelector, innerKeySelector, resultSelector, Order.Unordered)).GetOptimized();
        }

        /// <summary>Correlates elements of two IEnumerable&lt;T&gt; sequences based on matching keys. </summary>
        public static IIndexedSource<TResult> Join<TOuter, TInner, TKey, TResult>(this IEnumerable<TOuter> outer,
            IIndexedSource<TInner> inner,
            Expression<Func<TOuter, TKey>> outerKeySelector,
            Expression<Func<TInner, TKey>> innerKeySelector,
            Expression<Func<TOuter, TInner, TResult>> resultSelector)
        {
            return ((SourceBase<TResult>)new JoinQuery<TOuter, TInner, TKey, TResult>(outer, inner, outerKeySelector, innerKeySelector, resultSelector, Order.Unordered)).GetOptimized();
        }

        public static IIndexedSource<TResult> Join<TOuter, TInner, TKey, TResult>(this IIndexedSource<TOuter> outer,
            IIndexedSource<TInner> inner,
            Expression<Func<TOuter, TKey>> outerKeySelector,
            Expression<Func<TInner, TKey>> innerKeySelector,
            Expression<Func<TOuter, TInner, TResult>> resultSelector)
        {
            return ((SourceBase<TResult>)new JoinQuery<TOuter, TInner, TKey, TResult>(outer, inner, outerKeySelector, innerKeySelector, resultSelector, Order.Unordered)).GetOptimized();
        }

        /// <summary>Sorts the elements of a sequence in ascending order according to a key.</summary>
        public static Ordering<T> OrderBy<T, TKey>(this IIndexedSource<T> source, Expression<Func<T, TKey>> keySelector)
        {
            return Ordering<T>.Create<TKey>(ToIndexableSequence(source), keySelector, true);
        }

        /// <summary>Sorts the elements of a sequence in descending order according to a key.</summary>
        public static Ordering<T> OrderByDescending<T, TKey>(this IIndexedSource<T> source, Expression<Func<T, TKey>> keySelector)
        {
            return Ordering<T>.Create<TKey>(ToIndexableSequence(source), keySelector, false);
        }

        /// <summary>Groups the elements of a sequence. </summary>
        public static IIndexedSource<TResult> GroupBy<TSource, TKey, TElement, TResult>(this IIndexedSource<TSource> source,
            Expression<Func<TSource, TKey>> keySelector,
            Expression<Func<TSource, TElement>> elementSelector,
            Expression<Func<TKey, IEnumerable<TElement>, TResult>> resultSelector)
        {
            Argument.NotNull(source, "source");
            Argument.NotNull(resultSelector, "resultSelector");
            // The groupings are optimized first so that the projection below is built on top of
            // the optimized grouping source.
            SourceBase<IGrouping<TKey, TElement>> groupings = ((SourceBase<IGrouping<TKey, TElement>>)GroupByOperator<TSource, TKey, TElement>.Create(ToIndexableSequence(source),
                Lambda.ToFunc(keySelector), Lambda.ToFunc(elementSelector))).GetOptimized();

            // The two-parameter result selector is rewritten as a one-parameter function of the
            // grouping: the key parameter becomes g.Key and the element parameter becomes g
            // itself.
            ParameterExpression groupParam = Expression.Parameter(typeof(IGrouping<TKey, TElement>), "g");
            MemberExpression groupKey = Expression.Property(groupParam, "Key");
            Function<IGrouping<TKey, TElement>, TResult> boundGroupingFunc
                = new Function<IGrouping<TKey, TElement>, TResult>(
                    resultSelector.Body.Replace(x => resultSelector.Parameters.Contains(x as ParameterExpression), x => x == resultSelector.Parameters[0] ? (Expression)groupKey : groupParam),
                    groupParam); // bind resultSelector outer parameter to the key name

            return new ProjectionSource<IGrouping<TKey, TElement>, TResult>(groupings, boundGroupingFunc).GetOptimized();
        }

        public static IIndexedSource<IGrouping<TKey, TElement>> GroupBy<TSource, TKey, TElement>(this IIndexedSource<TSource> source,
          Expression<Func<TSource, TKey>> keySelector,
          Expression<Func<TSource, TElement>> elementSelector)
        {
            Argument.NotNull(source, "source");

            return ((SourceBase<IGrouping<TKey, TElement>>)GroupByOperator<TSource, TKey, TElement>.Create(
                ToIndexableSequence(source), Lambda.ToFunc(keySelector), Lambda.ToFunc(elementSelector))).GetOptimized();
        }

        /// <summary>Produce an indexed group by query. <seealso cref="T:IGrouping{TKey,TElement} "/><seealso cref="M:System.Linq.Enumerable.GroupBy(IEnumerable{TSource}{TSource}, Func{TSource, TKey})"/></summary>
        public static IIndexedSource<TResult> GroupBy<TSource, TKey, TResult>(this IIndexedSource<TSource> source,
              Expression<Func<TSource, TKey>> keySelector,
              Expression<Func<TKey, IEnumerable<TSource>, TResult>> resultSelector)
        {
            // The identity element selector keeps the source items as the group elements.
            return source.GroupBy(keySelector, x => x, resultSelector);
        }

        public static IIndexedSource<IGrouping<TKey, TSource>> GroupBy<TSource, TKey>(this IIndexedSource<TSource> source,
            Expression<Func<TSource, TKey>> keySelector)
        {
            return source.GroupBy(keySelector, x => x);
        }

        /// <summary>Correlates the elements of two IEnumerable&lt;T&gt; collections based on equality of keys and groups the results. </summary>
        public static IIndexedSource<TResult> GroupJoin<TOuter, TInner, TKey, TResult>(this IIndexedSource<TOuter> outer,
            IEnumerable<TInner> inner,
            Expression<Func<TOuter, TKey>> outerKeySelector,
            Expression<Func<TInner, TKey>> innerKeySelector,
            Expression<Func<TOuter, IEnumerable<TInner>, TResult>> resultSelector)
        {
            Argument.NotNull(outer, "outer");
            Argument.NotNull(inner, "inner");
            Argument.NotNull(outerKeySelector, "outerKeySelector");
            Argument.NotNull(innerKeySelector, "innerKeySelector");
            Argument.NotNull(resultSelector, "resultSelector");

            // The argument checks must run before LiveJoin is built, so a bad argument fails at
            // once instead of when the query is first enumerated.
            return ((SourceBase<TResult>)new LiveJoin<TOuter, TInner, TKey, TResult>(outer, inner, outerKeySelector, innerKeySelector, resultSelector, Order.Unordered)).GetOptimized();
        }
        #endregion
    }
}
