using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.ComponentModel;
using System.Collections;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Relation;
using C1.LiveLinq.LiveViews.Transformation;
using C1.LiveLinq.Expressions;
namespace C1.LiveLinq
{
    /// <summary>
    /// Defines LiveLinq-specific extension methods for <see cref="View{G}"/>.
    /// </summary>
    public static class LiveViewExtensions
    {
        /// <summary>
        /// Order used by every AsLive overload that takes no order. With NotPreserved, AsLive
        /// builds a set-based view instead of a list-based one.
        /// </summary>
        internal const ViewOrder DefaultViewOrder = ViewOrder.NotPreserved;

        /// <summary>
        /// Applies the two-argument projection to the items carried by the two rows, not to the
        /// rows themselves. Neither row may be null, because both are dereferenced.
        /// </summary>
        internal static TResult InvokeWithRowItems<TFirst, TSecond, TResult>(this IBinaryRowProjection<TFirst, TSecond, TResult> funcs, ViewRow<TFirst> change, ViewRow<TSecond> changeAlt)
        {
            return funcs.Invoke22(change.Item, changeAlt.Item);
        }

        /// <summary>
        /// Maps a two-way flag onto the projection's capabilities. False asks whether inserts are
        /// allowed, true asks whether deletes are allowed. Callers must pass the same meaning of
        /// the flag that RouteRowChange uses.
        /// </summary>
        internal static bool ResolveFlag<TFirst, TSecond, TResult>(this IBinaryRowProjection<TFirst, TSecond, TResult> funcs, bool changeAlt)
        {
            if (!changeAlt)
                return funcs.CanInsert;
            else
                return funcs.CanDelete;
        }

        /// <summary>
        /// Sends a row change to delete when absOrd is true and to insert otherwise. The flag
        /// meaning matches ResolveFlag: true is delete, false is insert.
        /// </summary>
        internal static bool RouteRowChange<TFirst, TSecond, TResult>(this IBinaryRowProjection<TFirst, TSecond, TResult> funcs, ViewRow<TResult> changed, int index, bool undoSource, bool absOrd)
        {
            if (absOrd)
                return funcs.TryDelete(changed, index, undoSource);
            else
                return funcs.TryInsert(changed, index, undoSource);
        }

        /// <summary>
        /// Returns a wrapper that swaps the first and second arguments, so one code path can handle
        /// either side of a binary projection. Each call builds a new wrapper.
        /// </summary>
        internal static IBinaryRowProjection<TSecond, TFirst, TResult> FlipArguments<TFirst, TSecond, TResult>(this IBinaryRowProjection<TFirst, TSecond, TResult> funcs)
        {
            return new SwappedBinaryView<TSecond, TFirst, TResult>(funcs);
        }

        /// <summary>
        /// Gets the replacement item only for a Modify change whose details are a RowChange of type
        /// Replace. Every other change type, any other kind of details, and null details all return
        /// false.
        /// </summary>
        internal static bool TryGetReplacedItem<T>(this SourceChangeEventArgs<ViewRow<T>> args, out T change)
        {
            // The out value is reset first, so callers see default(T) whenever the method returns
            // false.
            change = default(T);
            if (args.ChangeType != SourceChangeType.Modify)
                return false;

            if (args.Details is RowChange<T>)
            {
                RowChange<T> changeDetails = (RowChange<T>)args.Details;
                if (changeDetails.Type == RowChangeType.Replace)
                {
                    change = changeDetails.AlternativeItem;
                    return true;
                }
            }
            return false;
        }

        internal static SourceChangeEventArgs<T> UnwrapChangeArgs<T>(this SourceChangeEventArgs<ViewRow<T>> args)
        {
            // A change with no row gets default(T) as its item. Change type and ordinal are copied
            // unchanged.
            return new SourceChangeEventArgs<T>(args.Item == null ? default(T) : args.Item.Item, args.ChangeType, args.Ordinal);
        }

        /// <summary>
        /// Convenience form of FindRowIndexed for callers that do not need the position.
        /// </summary>
        internal static ViewRow<T> FindRow<T>(this IEnumerable<ViewRow<T>> set, T item)
        {
            int index;
            return set.FindRowIndexed(item, out index);
        }

        /// <summary>
        /// Linear search that returns the first row matching the item, so with duplicates the
        /// earliest row wins. The index counts every row enumerated before the match. For example,
        /// a match at the third row gives index 2. If nothing matches, index is -1 and the result
        /// is null. Cost is proportional to the size of the set.
        /// </summary>
        internal static ViewRow<T> FindRowIndexed<T>(this IEnumerable<ViewRow<T>> set, T item, out int index)
        {
            // Start at zero so the count reflects how many rows were skipped before the match.
            index = 0;
            foreach (ViewRow<T> row in set)
            {
                if (row.ValueEquals(item))
                {
                    return row;
                }
                index++;
            }
            // -1 marks "not found" because the loop may have left index equal to the row count.
            index = -1;
            return null;
        }

        #region Aggregate Method

        /// <summary>
        /// Applies an accumulator function of two arguments over the view.
        /// </summary>
        /// <param name="funcAdd">An accumulator function to be invoked when rows are added to <paramref name="source"/>. The first arg is accumulated value, the second is added row.</param>
        /// <param name="funcRemove">An accumulator function to be invoked when rows are removed from <paramref name="source"/>. The first arg is accumulated value, the second is removed row.</param>
        /// <param name="funcRemoveDefined">A predicate used to determine whether a specific row from original collection is matched by accumulated value. Used in conjunction with <paramref name="funcRemove"/>.</param>
        public static AggregationView<TSource, TSource> LiveAggregate<TSource>(this View<TSource> source, Expression<Func<TSource, TSource, TSource>> funcAdd, Expression<Func<TSource, TSource, TSource>> funcRemove, Expression<Func<TSource, TSource, bool>> funcRemoveDefined)
        {
            // The cache key holds all three expressions plus the code for this overload, so calls
            // with different lambdas get separate views. The view is passed as a factory, so it is
            // built only if the lookup needs a new one. The three lambdas are compiled with ToFunc
            // only inside that factory.
            return AggregationKey.GetOrAddAggregation<TSource, TSource>(source, new AggregationKey(ViewCode.Code1, new LambdaExpression[] { funcAdd, funcRemove, funcRemoveDefined }), () => new SameTypeAggregateView<TSource>(source.CreateArgument(), funcAdd.ToFunc(), funcRemove.ToFunc(), funcRemoveDefined.ToFunc()));
        }

        /// <summary>
        /// Applies an accumulator function of two arguments over the view. The specified accumulator value <paramref name="seed"/> is used as the initial accumulator value.
        /// </summary>
        public static AggregationView<TSource, TAccumulate> LiveAggregate<TSource, TAccumulate>(this View<TSource> source, TAccumulate seed, Expression<Func<TAccumulate, TSource, TAccumulate>> funcAdd, Expression<Func<TAccumulate, TSource, TAccumulate>> funcRemove, Expression<Func<TAccumulate, TSource, bool>> funcRemoveDefined)
        {
            // Forwards with an identity result selector, so the result type equals the accumulator
            // type. Caching is keyed by the overload it forwards to, not by a separate code.
            return source.LiveAggregate(seed, funcAdd, funcRemove, funcRemoveDefined, a => a);
        }        

        /// <summary>
        /// Applies an accumulator function of two arguments over the view. The specified accumulator value <paramref name="seed"/> is used as the initial accumulator value.
        /// </summary>
        /// <typeparam name="TSource">The type of the source view.</typeparam>
        /// <typeparam name="TAccumulate">The type of accumulated result value of <paramref name="funcAdd"/>, <paramref name="funcRemove"/>, and <paramref name="funcRemoveDefined"/>.</typeparam>
        /// <typeparam name="TResult">The type of result value of this view.</typeparam>
        /// <param name="funcAdd">An accumulator function to be invoked when rows are added to <paramref name="source"/>. The first arg is accumulated value, the second is added row.</param>
        /// <param name="funcRemove">An accumulator function to be invoked when rows are removed from <paramref name="source"/>. The first arg is accumulated value, the second is removed row.</param>
        /// <param name="funcRemoveDefined">A predicate used to determine whether a specific row from original collection is matched by accumulated value. Used in conjunction with <paramref name="funcRemove"/>. Can be null.</param>
        /// <returns>Returns mapped aggregate type <typeparamref name="TResult"/>.</returns>
        public static AggregationView<TSource, TResult> LiveAggregate<TSource, TAccumulate, TResult>(this View<TSource> source, TAccumulate seed, Expression<Func<TAccumulate, TSource, TAccumulate>> funcAdd, Expression<Func<TAccumulate, TSource, TAccumulate>> funcRemove, Expression<Func<TAccumulate, TSource, bool>> funcRemoveDefined, Expression<Func<TAccumulate, TResult>> resultSelector)
        {
            // Code2 separates seeded aggregates from the unseeded Code1 form. The key holds the
            // four expressions and the seed, so a different seed gives a different view.
            return AggregationKey.GetOrAddAggregation<TSource, TResult>(source, new AggregationKey(ViewCode.Code2, new LambdaExpression[] { funcAdd, funcRemove, funcRemoveDefined, resultSelector, Expression.Lambda(Expression.Constant(seed, typeof(TAccumulate))) }), () => new SeededAggregateView<TSource, TSource, TAccumulate, TResult>(source.CreateArgument(), seed, funcAdd.ToFunc(), funcRemove.ToFunc(), funcRemoveDefined.ToFunc(), IdentitySelector<TSource>.Identity, resultSelector.ToFunc()));
        }

        #endregion

        #region Average Method

        /// <summary>
        /// Computes average value of elements in <paramref name="source"/> view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<int, double> LiveAverage(this View<int> source)
        {
            // Keeps a running sum and a row count. The result is sum divided by count as a double,
            // so the division is never integer division. For example, rows 3 and 4 give sum 7 and
            // count 2, so the result is 3.5.
            return AggregationKey.GetOrAddAggregationByKey<int, double>(source, ViewCode.Code69, () => new SumCountAggregateView<int, int, double>(source.CreateArgument(),
                 new Function<int, int, int>((a, x) => a + x),
                 new Function<int, int, int>((a, x) => a - x),
                 new Function<int, int, double>((a, x) => a/(double)x),
                 IdentitySelector<int>.Identity));
        }

        /// <summary>
        /// Computes average value of elements in <paramref name="source"/> view. The source defines nullable values.
        /// </summary>
        public static AggregationView<int?, double?> LiveAverage(this View<int?> source)
        {
            // Nullable form: the lifted + and - give null when either operand is null. When the
            // count is zero, the result is null instead of a division by zero. For example, sum 9
            // over 3 counted values gives 3.0.
            return AggregationKey.GetOrAddAggregationByKey<int?, double?>(source, ViewCode.Code70, () => new NullableSumCountAggregateView<int?, int, double>(source.CreateArgument(),
                 new Function<int?, int?, int?>((a, x) => a + x),
                 new Function<int?, int?, int?>((a, x) => a - x),
                 new Function<int?, int, double?>((a, x) => x == 0 ? default(double?) : (double?)a / (double)x),
                 IdentitySelector<int?>.Identity));
        }

        /// <summary>
        /// Computes average value of elements in this view. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, double> LiveAverage<TSource>(this View<TSource> source, Expression<Func<TSource, int>> selector)
        {
            // Same as the int average, but each row's value comes from the selector. The key
            // includes the selector, so different selectors give different views.
            return AggregationKey.GetOrAddAggregation<TSource, double>(source, new AggregationKey(ViewCode.Code71, new LambdaExpression[] { selector }), () => new SumCountAggregateView<TSource, int, double>(source.CreateArgument(),
                 new Function<int, int, int>((a, x) => a + x),
                 new Function<int, int, int>((a, x) => a - x),
                 new Function<int, int, double>((a, x) => a / (double)x),
                 selector.ToFunc()));
        }

        /// <summary>
        /// Computes average value of elements in this view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, double?> LiveAverage<TSource>(this View<TSource> source, Expression<Func<TSource, int?>> selector)
        {
            // Selector-based nullable int average. A count of zero gives null. Otherwise the sum
            // is divided as a double.
            return AggregationKey.GetOrAddAggregation<TSource, double?>(source, new AggregationKey(ViewCode.Code72, new LambdaExpression[] { selector }), () => new NullableSumCountAggregateView<TSource, int, double>(source.CreateArgument(),
                 new Function<Nullable<int>, Nullable<int>, Nullable<int>>((a, x) => a + x),
                 new Function<Nullable<int>, Nullable<int>, Nullable<int>>((a, x) => a - x),
                 new Function<Nullable<int>, int, double?>((a, x) => x == 0 ? default(double?) : (double?)a / (double)x),
                 selector.ToFunc()));
        }

        /// <summary>
        /// Computes average value of elements in <paramref name="source"/> view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<long, double> LiveAverage(this View<long> source)
        {
            // The sum accumulates in long while the count stays int. The result is double. For
            // example, 10 and 15 give 25 over 2, so 12.5.
            return AggregationKey.GetOrAddAggregationByKey<long, double>(source, ViewCode.Code77, () => new SumCountAggregateView<long, long, double>(source.CreateArgument(),
                 new Function<long, long, long>((a, x) => a + x),
                 new Function<long, long, long>((a, x) => a - x),
                 new Function<long, int, double>((a, x) => a / (double)x),
                 IdentitySelector<long>.Identity));
        }

        /// <summary>
        /// Computes average value of elements in <paramref name="source"/> view. The source defines nullable values.
        /// </summary>
        public static AggregationView<long?, double?> LiveAverage(this View<long?> source)
        {
            // Nullable long average. A count of zero gives null, and lifted arithmetic gives null
            // when either operand is null.
            return AggregationKey.GetOrAddAggregationByKey<long?, double?>(source, ViewCode.Code78, () => new NullableSumCountAggregateView<long?, long, double>(source.CreateArgument(),
                 new Function<long?, long?, long?>((a, x) => a + x),
                 new Function<long?, long?, long?>((a, x) => a - x),
                 new Function<long?, int, double?>((a, x) => x == 0 ? default(double?) : (double?)a / (double)x),
                 IdentitySelector<long?>.Identity));
        }

        /// <summary>
        /// Computes average value of elements in this view. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, double> LiveAverage<TSource>(this View<TSource> source, Expression<Func<TSource, long>> selector)
        {
            // Selector-based long average, with the selector as part of the cache key.
            return AggregationKey.GetOrAddAggregation<TSource, double>(source, new AggregationKey(ViewCode.Code79, new LambdaExpression[] { selector }), () => new SumCountAggregateView<TSource, long, double>(source.CreateArgument(),
                 new Function<long, long, long>((a, x) => a + x),
                 new Function<long, long, long>((a, x) => a - x),
                 new Function<long, int, double>((a, x) => a / (double)x),
                 selector.ToFunc()));
        }

        /// <summary>
        /// Computes average value of elements in this view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, double?> LiveAverage<TSource>(this View<TSource> source, Expression<Func<TSource, long?>> selector)
        {
            // Selector-based nullable long average, returning null when the count is zero.
            return AggregationKey.GetOrAddAggregation<TSource, double?>(source, new AggregationKey(ViewCode.Code80, new LambdaExpression[] { selector }), () => new NullableSumCountAggregateView<TSource, long, double>(source.CreateArgument(),
                 new Function<long?, long?, long?>((a, x) => a + x),
                 new Function<long?, long?, long?>((a, x) => a - x),
                 new Function<long?, int, double?>((a, x) => x == 0 ? default(double?) : (double?)a / (double)x),
                 selector.ToFunc()));
        }

        /// <summary>
        /// Computes average value of elements in <paramref name="source"/> view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<decimal, decimal> LiveAverage(this View<decimal> source)
        {
            // Decimal average stays in decimal arithmetic, so the result has no binary
            // floating-point rounding. For example, 1.10 and 2.20 give 3.30 over 2, so 1.65.
            return AggregationKey.GetOrAddAggregationByKey<decimal, decimal>(source, ViewCode.Code73, () => new SumCountAggregateView<decimal, decimal, decimal>(source.CreateArgument(),
                 new Function<decimal, decimal, decimal>((a, x) => a + x),
                 new Function<decimal, decimal, decimal>((a, x) => a - x),
                 new Function<decimal, int, decimal>((a, x) => a / x),
                 IdentitySelector<decimal>.Identity));
        }

        /// <summary>
        /// Computes average value of elements in <paramref name="source"/> view. The source defines nullable values.
        /// </summary>
        public static AggregationView<decimal?, decimal?> LiveAverage(this View<decimal?> source)
        {
            // Nullable decimal average. A count of zero gives null, and otherwise the sum is
            // divided by the count converted to decimal.
            return AggregationKey.GetOrAddAggregationByKey<decimal?, decimal?>(source, ViewCode.Code74, () => new NullableSumCountAggregateView<decimal?, decimal, decimal>(source.CreateArgument(),
                 new Function<decimal?, decimal?, decimal?>((a, x) => a + x),
                 new Function<decimal?, decimal?, decimal?>((a, x) => a - x),
                 new Function<decimal?, int, decimal?>((a, x) => x == 0 ? default(decimal?) : (decimal?)a / (decimal)x),
                 IdentitySelector<decimal?>.Identity));
        }

        /// <summary>
        /// Computes average value of elements in this view. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, decimal> LiveAverage<TSource>(this View<TSource> source, Expression<Func<TSource, decimal>> selector)
        {
            // Selector-based decimal average. The count is cast to decimal before dividing.
            return AggregationKey.GetOrAddAggregation<TSource, decimal>(source, new AggregationKey(ViewCode.Code75, new LambdaExpression[] { selector }), () => new SumCountAggregateView<TSource, decimal, decimal>(source.CreateArgument(),
                 new Function<decimal, decimal, decimal>((a, x) => a + x),
                 new Function<decimal, decimal, decimal>((a, x) => a - x),
                 new Function<decimal, int, decimal>((a, x) => a / (decimal)x),
                 selector.ToFunc()));
        }

        /// <summary>
        /// Computes average value of elements in this view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, decimal?> LiveAverage<TSource>(this View<TSource> source, Expression<Func<TSource, decimal?>> selector)
        {
            // Selector-based nullable decimal average, returning null when the count is zero.
            return AggregationKey.GetOrAddAggregation<TSource, decimal?>(source, new AggregationKey(ViewCode.Code76, new LambdaExpression[] { selector }), () => new NullableSumCountAggregateView<TSource, decimal, decimal>(source.CreateArgument(),
                 new Function<decimal?, decimal?, decimal?>((a, x) => a + x),
                 new Function<decimal?, decimal?, decimal?>((a, x) => a - x),
                 new Function<decimal?, int, decimal?>((a, x) => x == 0 ? default(decimal?) : (decimal?)a / (decimal)x),
                 selector.ToFunc()));
        }

        /// <summary>
        /// Computes average value of elements in <paramref name="source"/> view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<double, double> LiveAverage(this View<double> source)
        {
            // Double average. The sum is updated in place by adding and subtracting, so after many
            // changes it can pick up floating-point rounding.
            return AggregationKey.GetOrAddAggregationByKey<double, double>(source, ViewCode.Code81, () => new SumCountAggregateView<double, double, double>(source.CreateArgument(),
                 new Function<double, double, double>((a, x) => a + x),
                 new Function<double, double, double>((a, x) => a - x),
                 new Function<double, int, double>((a, x) => a / x),
                 IdentitySelector<double>.Identity));
        }

        /// <summary>
        /// Computes average value of elements in <paramref name="source"/> view. The source defines nullable values.
        /// </summary>
        public static AggregationView<double?, double?> LiveAverage(this View<double?> source)
        {
            // Nullable double average, returning null when the count is zero.
            return AggregationKey.GetOrAddAggregationByKey<double?, double?>(source, ViewCode.Code82, () => new NullableSumCountAggregateView<double?, double, double>(source.CreateArgument(),
                 new Function<double?, double?, double?>((a, x) => a + x),
                 new Function<double?, double?, double?>((a, x) => a - x),
                 new Function<double?, int, double?>((a, x) => x == 0 ? default(double?) : (double?)a / (double)x),
                 IdentitySelector<double?>.Identity));
        }

        /// <summary>
        /// Computes average value of elements in this view. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, double> LiveAverage<TSource>(this View<TSource> source, Expression<Func<TSource, double>> selector)
        {
            // Selector-based double average, with the selector as part of the cache key.
            return AggregationKey.GetOrAddAggregation<TSource, double>(source, new AggregationKey(ViewCode.Code83, new LambdaExpression[] { selector }), () => new SumCountAggregateView<TSource, double, double>(source.CreateArgument(),
                 new Function<double, double, double>((a, x) => a + x),
                 new Function<double, double, double>((a, x) => a - x),
                 new Function<double, int, double>((a, x) => a / (double)x),
                 selector.ToFunc()));
        }

        /// <summary>
        /// Computes average value of elements in this view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, double?> LiveAverage<TSource>(this View<TSource> source, Expression<Func<TSource, double?>> selector)
        {
            // Selector-based nullable double average, returning null when the count is zero.
            return AggregationKey.GetOrAddAggregation<TSource, double?>(source, new AggregationKey(ViewCode.Code84, new LambdaExpression[] { selector }), () => new NullableSumCountAggregateView<TSource, double, double>(source.CreateArgument(),
                 new Function<double?, double?, double?>((a, x) => a + x),
                 new Function<double?, double?, double?>((a, x) => a - x),
                 new Function<double?, int, double?>((a, x) => x == 0 ? default(double?) : (double?)a / (double)x),
                 selector.ToFunc()));
        }

        /// <summary>
        /// Computes average value of elements in <paramref name="source"/> view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<float, double> LiveAverage(this View<float> source)
        {
            // The sum accumulates in float but is widened to double before dividing. The result is
            // a double even though the running sum has only float precision.
            return AggregationKey.GetOrAddAggregationByKey<float, double>(source, ViewCode.Code85, () => new SumCountAggregateView<float, float, double>(source.CreateArgument(),
                 new Function<float, float, float>((a, x) => a + x),
                 new Function<float, float, float>((a, x) => a - x),
                 new Function<float, int, double>((a, x) => a / (double)x),
                 IdentitySelector<float>.Identity));
        }

        /// <summary>
        /// Computes average value of elements in <paramref name="source"/> view. The source defines nullable values.
        /// </summary>
        public static AggregationView<float?, double?> LiveAverage(this View<float?> source)
        {
            // Nullable float average. The sum is widened to double and the result is null when the
            // count is zero.
            return AggregationKey.GetOrAddAggregationByKey<float?, double?>(source, ViewCode.Code86, () => new NullableSumCountAggregateView<float?, float, double>(source.CreateArgument(),
                 new Function<float?, float?, float?>((a, x) => a + x),
                 new Function<float?, float?, float?>((a, x) => a - x),
                 new Function<float?, int, double?>((a, x) => x == 0 ? default(double?) : (double?)a / (double)x),
                 IdentitySelector<float?>.Identity));
        }

        /// <summary>
        /// Computes average value of elements in this view. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, double> LiveAverage<TSource>(this View<TSource> source, Expression<Func<TSource, float>> selector)
        {
            // Selector-based float average. The sum accumulates in float and is divided as a
            // double.
            return AggregationKey.GetOrAddAggregation<TSource, double>(source, new AggregationKey(ViewCode.Code87, new LambdaExpression[] { selector }), () => new SumCountAggregateView<TSource, float, double>(source.CreateArgument(),
                 new Function<float, float, float>((a, x) => a + x),
                 new Function<float, float, float>((a, x) => a - x),
                 new Function<float, int, double>((a, x) => a / (double)x),
                 selector.ToFunc()));
        }

        /// <summary>
        /// Computes average value of elements in this view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, double?> LiveAverage<TSource>(this View<TSource> source, Expression<Func<TSource, float?>> selector)
        {
            // Selector-based nullable float average, returning null when the count is zero.
            return AggregationKey.GetOrAddAggregation<TSource, double?>(source, new AggregationKey(ViewCode.Code88, new LambdaExpression[] { selector }), () => new NullableSumCountAggregateView<TSource, float, double>(source.CreateArgument(),
                 new Function<float?, float?, float?>((a, x) => a + x),
                 new Function<float?, float?, float?>((a, x) => a - x),
                 new Function<float?, int, double?>((a, x) => x == 0 ? default(double?) : (double?)a / (double)x),
                 selector.ToFunc()));
        }
        #endregion

        #region Count Method

        /// <summary>
        /// Counts elements in view.
        /// </summary>
        public static AggregationView<T, int> LiveCount<T>(this View<T> source)
        {
            // One count view per source, cached by Code3 alone.
            return AggregationKey.GetOrAddAggregationByKey<T, int>(source, ViewCode.Code3, () => new CountAggregateView<T>(source.CreateArgument()));
        }

        /// <summary>
        /// Counts elements in view, which satisfy to condition.
        /// </summary>
        /// <typeparam name="T">The type of elements in view.</typeparam>
        /// <param name="predicate">The predicted condition to be satisfied by element.</param>
        public static AggregationView<T, int> LiveCount<T>(this View<T> source, Expression<Func<T, bool>> predicate)
        {
            // The cache key is Code4 and the predicate.
            return AggregationKey.GetOrAddAggregation<T, int>(source, new AggregationKey(ViewCode.Code4, new LambdaExpression[] { predicate }), () => new CountWhereView<T>(source.CreateArgument(), predicate.ToFunc()));
        }
        #endregion

        #region Min/Max Methods

        /// <summary>
        /// Computes minimal value of elements in view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<int, int> LiveMin(this View<int> source)
        {
            // Plain int minimum folded with Math.Min. Code25 here and Code29 for the max keep the
            // two apart in the cache.
            return AggregationKey.GetOrAddAggregationByKey<int, int>(source, ViewCode.Code25, () => new LatestValueView<int>(source.CreateArgument(), new Function<int, int, int>((a, x) => Math.Min(a, x))));
        }

        /// <summary>
        /// Computes minimal value of elements in view. The source defines nullable values.
        /// </summary>
        public static AggregationView<int?, int?> LiveMin(this View<int?> source)
        {
            // Nullable int minimum. The fold works on the underlying int values, and the nullable
            // view decides how nulls and the empty view appear.
            return AggregationKey.GetOrAddAggregationByKey<int?, int?>(source, ViewCode.Code27, () => new NullableReduceView<int>(source.CreateArgument(), new Function<int, int, int>((a, x) => Math.Min(a, x))));
        }

        /// <summary>
        /// Computes minimal value of row property determined by <paramref name="selector"/>. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, int> LiveMin<TSource>(this View<TSource> source, Expression<Func<TSource, int>> selector)
        {
            // Selector-based int minimum. The key is the code and the selector.
            return AggregationKey.GetOrAddAggregation<TSource, int>(source, new AggregationKey(ViewCode.Code26, new LambdaExpression[] { selector }), () => new ReduceView<TSource, int>(source.CreateArgument(), new Function<int, int, int>((a, x) => Math.Min(a, x)), selector.ToFunc()));
        }

        /// <summary>
        /// Computes minimal value of elements in view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, int?> LiveMin<TSource>(this View<TSource> source, Expression<Func<TSource, int?>> selector)
        {
            // Selector-based nullable int minimum over the non-null int values the view hands to
            // the fold.
            return AggregationKey.GetOrAddAggregation<TSource, int?>(source, new AggregationKey(ViewCode.Code28, new LambdaExpression[] { selector }), () => new NullableSelectReduceView<TSource, int>(source.CreateArgument(), new Function<int, int, int>((a, x) => Math.Min(a, x)), selector.ToFunc()));
        }

        /// <summary>
        /// Computes maximum value of elements in view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<int, int> LiveMax(this View<int> source)
        {
            // Plain int maximum folded with Math.Max.
            return AggregationKey.GetOrAddAggregationByKey<int, int>(source, ViewCode.Code29, () => new LatestValueView<int>(source.CreateArgument(), new Function<int, int, int>((a, x) => Math.Max(a, x))));
        }

        /// <summary>
        /// Computes maximum value of elements in view. The source defines nullable values.
        /// </summary>
        public static AggregationView<int?, int?> LiveMax(this View<int?> source)
        {
            // Nullable int maximum. The fold sees underlying int values.
            return AggregationKey.GetOrAddAggregationByKey<int?, int?>(source, ViewCode.Code31, () => new NullableReduceView<int>(source.CreateArgument(), new Function<int, int, int>((a, x) => Math.Max(a, x))));
        }

        /// <summary>
        /// Computes maximum value of row property determined by <paramref name="selector"/>. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, int> LiveMax<TSource>(this View<TSource> source, Expression<Func<TSource, int>> selector)
        {
            // Selector-based int maximum, keyed by Code30 and the selector.
            return AggregationKey.GetOrAddAggregation<TSource, int>(source, new AggregationKey(ViewCode.Code30, new LambdaExpression[] { selector }), () => new ReduceView<TSource, int>(source.CreateArgument(), new Function<int, int, int>((a, x) => Math.Max(a, x)), selector.ToFunc()));
        }

        /// <summary>
        /// Computes maximum value of elements in view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, int?> LiveMax<TSource>(this View<TSource> source, Expression<Func<TSource, int?>> selector)
        {
            // Selector-based nullable int maximum.
            return AggregationKey.GetOrAddAggregation<TSource, int?>(source, new AggregationKey(ViewCode.Code32, new LambdaExpression[] { selector }), () => new NullableSelectReduceView<TSource, int>(source.CreateArgument(), new Function<int, int, int>((a, x) => Math.Max(a, x)), selector.ToFunc()));
        }

        /// <summary>
        /// Computes minimal value of elements in view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<decimal, decimal> LiveMin(this View<decimal> source)
        {
            // Decimal minimum, with its own code so it is never confused with the int or long
            // views on the same source.
            return AggregationKey.GetOrAddAggregationByKey<decimal, decimal>(source, ViewCode.Code33, () => new LatestValueView<decimal>(source.CreateArgument(), new Function<decimal, decimal, decimal>((a, x) => Math.Min(a, x))));
        }

        /// <summary>
        /// Computes minimal value of elements in view. The source defines nullable values.
        /// </summary>
        public static AggregationView<decimal?, decimal?> LiveMin(this View<decimal?> source)
        {
            // Nullable decimal minimum.
            return AggregationKey.GetOrAddAggregationByKey<decimal?, decimal?>(source, ViewCode.Code35, () => new NullableReduceView<decimal>(source.CreateArgument(), new Function<decimal, decimal, decimal>((a, x) => Math.Min(a, x))));
        }

        /// <summary>
        /// Computes minimal value of row property determined by <paramref name="selector"/>. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, decimal> LiveMin<TSource>(this View<TSource> source, Expression<Func<TSource, decimal>> selector)
        {
            // Selector-based decimal minimum, keyed by code and selector.
            return AggregationKey.GetOrAddAggregation<TSource, decimal>(source, new AggregationKey(ViewCode.Code34, new LambdaExpression[] { selector }), () => new ReduceView<TSource, decimal>(source.CreateArgument(), new Function<decimal, decimal, decimal>((a, x) => Math.Min(a, x)), selector.ToFunc()));
        }

        /// <summary>
        /// Computes minimal value of elements in view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, decimal?> LiveMin<TSource>(this View<TSource> source, Expression<Func<TSource, decimal?>> selector)
        {
            // Selector-based nullable decimal minimum.
            return AggregationKey.GetOrAddAggregation<TSource, decimal?>(source, new AggregationKey(ViewCode.Code36, new LambdaExpression[] { selector }), () => new NullableSelectReduceView<TSource, decimal>(source.CreateArgument(), new Function<decimal, decimal, decimal>((a, x) => Math.Min(a, x)), selector.ToFunc()));
        }

        /// <summary>
        /// Computes maximum value of elements in view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<decimal, decimal> LiveMax(this View<decimal> source)
        {
            // Decimal maximum.
            return AggregationKey.GetOrAddAggregationByKey<decimal, decimal>(source, ViewCode.Code37, () => new LatestValueView<decimal>(source.CreateArgument(), new Function<decimal, decimal, decimal>((a, x) => Math.Max(a, x))));
        }

        /// <summary>
        /// Computes maximum value of elements in view. The source defines nullable values.
        /// </summary>
        public static AggregationView<decimal?, decimal?> LiveMax(this View<decimal?> source)
        {
            // Nullable decimal maximum.
            return AggregationKey.GetOrAddAggregationByKey<decimal?, decimal?>(source, ViewCode.Code39, () => new NullableReduceView<decimal>(source.CreateArgument(), new Function<decimal, decimal, decimal>((a, x) => Math.Max(a, x))));
        }

        /// <summary>
        /// Computes maximum value of row property determined by <paramref name="selector"/>. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, decimal> LiveMax<TSource>(this View<TSource> source, Expression<Func<TSource, decimal>> selector)
        {
            // Selector-based decimal maximum.
            return AggregationKey.GetOrAddAggregation<TSource, decimal>(source, new AggregationKey(ViewCode.Code38, new LambdaExpression[] { selector }), () => new ReduceView<TSource, decimal>(source.CreateArgument(), new Function<decimal, decimal, decimal>((a, x) => Math.Max(a, x)), selector.ToFunc()));
        }

        /// <summary>
        /// Computes maximum value of elements in view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, decimal?> LiveMax<TSource>(this View<TSource> source, Expression<Func<TSource, decimal?>> selector)
        {
            // Selector-based nullable decimal maximum.
            return AggregationKey.GetOrAddAggregation<TSource, decimal?>(source, new AggregationKey(ViewCode.Code40, new LambdaExpression[] { selector }), () => new NullableSelectReduceView<TSource, decimal>(source.CreateArgument(), new Function<decimal, decimal, decimal>((a, x) => Math.Max(a, x)), selector.ToFunc()));
        }

        /// <summary>
        /// Computes minimal value of elements in view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<long, long> LiveMin(this View<long> source)
        {
            // Long minimum.
            return AggregationKey.GetOrAddAggregationByKey<long, long>(source, ViewCode.Code41, () => new LatestValueView<long>(source.CreateArgument(), new Function<long, long, long>((a, x) => Math.Min(a, x))));
        }

        /// <summary>
        /// Computes minimal value of elements in view. The source defines nullable values.
        /// </summary>
        public static AggregationView<long?, long?> LiveMin(this View<long?> source)
        {
            // Nullable long minimum.
            return AggregationKey.GetOrAddAggregationByKey<long?, long?>(source, ViewCode.Code43, () => new NullableReduceView<long>(source.CreateArgument(), new Function<long, long, long>((a, x) => Math.Min(a, x))));
        }

        /// <summary>
        /// Computes minimal value of row property determined by <paramref name="selector"/>. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, long> LiveMin<TSource>(this View<TSource> source, Expression<Func<TSource, long>> selector)
        {
            // Selector-based long minimum.
            return AggregationKey.GetOrAddAggregation<TSource, long>(source, new AggregationKey(ViewCode.Code42, new LambdaExpression[] { selector }), () => new ReduceView<TSource, long>(source.CreateArgument(), new Function<long, long, long>((a, x) => Math.Min(a, x)), selector.ToFunc()));
        }

        /// <summary>
        /// Computes minimal value of elements in view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, long?> LiveMin<TSource>(this View<TSource> source, Expression<Func<TSource, long?>> selector)
        {
            // Selector-based nullable long minimum.
            return AggregationKey.GetOrAddAggregation<TSource, long?>(source, new AggregationKey(ViewCode.Code44, new LambdaExpression[] { selector }), () => new NullableSelectReduceView<TSource, long>(source.CreateArgument(), new Function<long, long, long>((a, x) => Math.Min(a, x)), selector.ToFunc()));
        }

        /// <summary>
        /// Computes maximum value of elements in view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<long, long> LiveMax(this View<long> source)
        {
            // Long maximum.
            return AggregationKey.GetOrAddAggregationByKey<long, long>(source, ViewCode.Code45, () => new LatestValueView<long>(source.CreateArgument(), new Function<long, long, long>((a, x) => Math.Max(a, x))));
        }

        /// <summary>
        /// Computes maximum value of elements in view. The source defines nullable values.
        /// </summary>
        public static AggregationView<long?, long?> LiveMax(this View<long?> source)
        {
            // Nullable long maximum.
            return AggregationKey.GetOrAddAggregationByKey<long?, long?>(source, ViewCode.Code47, () => new NullableReduceView<long>(source.CreateArgument(), new Function<long, long, long>((a, x) => Math.Max(a, x))));
        }

        /// <summary>
        /// Computes maximum value of row property determined by <paramref name="selector"/>. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, long> LiveMax<TSource>(this View<TSource> source, Expression<Func<TSource, long>> selector)
        {
            // Selector-based long maximum.
            return AggregationKey.GetOrAddAggregation<TSource, long>(source, new AggregationKey(ViewCode.Code46, new LambdaExpression[] { selector }), () => new ReduceView<TSource, long>(source.CreateArgument(), new Function<long, long, long>((a, x) => Math.Max(a, x)), selector.ToFunc()));
        }

        /// <summary>
        /// Computes maximum value of elements in view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, long?> LiveMax<TSource>(this View<TSource> source, Expression<Func<TSource, long?>> selector)
        {
            // Selector-based nullable long maximum.
            return AggregationKey.GetOrAddAggregation<TSource, long?>(source, new AggregationKey(ViewCode.Code48, new LambdaExpression[] { selector }), () => new NullableSelectReduceView<TSource, long>(source.CreateArgument(), new Function<long, long, long>((a, x) => Math.Max(a, x)), selector.ToFunc()));
        }

        /// <summary>
        /// Computes minimal value of elements in view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<double, double> LiveMin(this View<double> source)
        {
            // Double minimum. Math.Min returns NaN when either argument is NaN, so one NaN row
            // turns the folded result into NaN.
            return AggregationKey.GetOrAddAggregationByKey<double, double>(source, ViewCode.Code49, () => new LatestValueView<double>(source.CreateArgument(), new Function<double, double, double>((a, x) => Math.Min(a, x))));
        }

        /// <summary>
        /// Computes minimal value of elements in view. The source defines nullable values.
        /// </summary>
        public static AggregationView<double?, double?> LiveMin(this View<double?> source)
        {
            // Nullable double minimum.
            return AggregationKey.GetOrAddAggregationByKey<double?, double?>(source, ViewCode.Code51, () => new NullableReduceView<double>(source.CreateArgument(), new Function<double, double, double>((a, x) => Math.Min(a, x))));
        }

        /// <summary>
        /// Computes minimal value of row property determined by <paramref name="selector"/>. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, double> LiveMin<TSource>(this View<TSource> source, Expression<Func<TSource, double>> selector)
        {
            // Selector-based double minimum.
            return AggregationKey.GetOrAddAggregation<TSource, double>(source, new AggregationKey(ViewCode.Code50, new LambdaExpression[] { selector }), () => new ReduceView<TSource, double>(source.CreateArgument(), new Function<double, double, double>((a, x) => Math.Min(a, x)), selector.ToFunc()));
        }

        /// <summary>
        /// Computes minimal value of elements in view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, double?> LiveMin<TSource>(this View<TSource> source, Expression<Func<TSource, double?>> selector)
        {
            // Selector-based nullable double minimum.
            return AggregationKey.GetOrAddAggregation<TSource, double?>(source, new AggregationKey(ViewCode.Code52, new LambdaExpression[] { selector }), () => new NullableSelectReduceView<TSource, double>(source.CreateArgument(), new Function<double, double, double>((a, x) => Math.Min(a, x)), selector.ToFunc()));
        }

        /// <summary>
        /// Computes maximum value of elements in view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<double, double> LiveMax(this View<double> source)
        {
            // Double maximum. Math.Max also passes NaN through.
            return AggregationKey.GetOrAddAggregationByKey<double, double>(source, ViewCode.Code53, () => new LatestValueView<double>(source.CreateArgument(), new Function<double, double, double>((a, x) => Math.Max(a, x))));
        }

        /// <summary>
        /// Computes maximum value of elements in view. The source defines nullable values.
        /// </summary>
        public static AggregationView<double?, double?> LiveMax(this View<double?> source)
        {
            // Nullable double maximum.
            return AggregationKey.GetOrAddAggregationByKey<double?, double?>(source, ViewCode.Code55, () => new NullableReduceView<double>(source.CreateArgument(), new Function<double, double, double>((a, x) => Math.Max(a, x))));
        }

        /// <summary>
        /// Computes maximum value of row property determined by <paramref name="selector"/>. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, double> LiveMax<TSource>(this View<TSource> source, Expression<Func<TSource, double>> selector)
        {
            // Selector-based double maximum.
            return AggregationKey.GetOrAddAggregation<TSource, double>(source, new AggregationKey(ViewCode.Code54, new LambdaExpression[] { selector }), () => new ReduceView<TSource, double>(source.CreateArgument(), new Function<double, double, double>((a, x) => Math.Max(a, x)), selector.ToFunc()));
        }

        /// <summary>
        /// Computes maximum value of elements in view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, double?> LiveMax<TSource>(this View<TSource> source, Expression<Func<TSource, double?>> selector)
        {
            // Selector-based nullable double maximum.
            return AggregationKey.GetOrAddAggregation<TSource, double?>(source, new AggregationKey(ViewCode.Code56, new LambdaExpression[] { selector }), () => new NullableSelectReduceView<TSource, double>(source.CreateArgument(), new Function<double, double, double>((a, x) => Math.Max(a, x)), selector.ToFunc()));
        }

        /// <summary>
        /// Computes minimal value of elements in view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<float, float> LiveMin(this View<float> source)
        {
            // Float minimum. Math.Min with float arguments also passes NaN through.
            return AggregationKey.GetOrAddAggregationByKey<float, float>(source, ViewCode.Code57, () => new LatestValueView<float>(source.CreateArgument(), new Function<float, float, float>((a, x) => Math.Min(a, x))));
        }

        /// <summary>
        /// Computes minimal value of elements in view. The source defines nullable values.
        /// </summary>
        public static AggregationView<float?, float?> LiveMin(this View<float?> source)
        {
            // Nullable float minimum.
            return AggregationKey.GetOrAddAggregationByKey<float?, float?>(source, ViewCode.Code59, () => new NullableReduceView<float>(source.CreateArgument(), new Function<float, float, float>((a, x) => Math.Min(a, x))));
        }

        /// <summary>
        /// Computes minimal value of row property determined by <paramref name="selector"/>. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, float> LiveMin<TSource>(this View<TSource> source, Expression<Func<TSource, float>> selector)
        {
            // Selector-based float minimum.
            return AggregationKey.GetOrAddAggregation<TSource, float>(source, new AggregationKey(ViewCode.Code58, new LambdaExpression[] { selector }), () => new ReduceView<TSource, float>(source.CreateArgument(), new Function<float, float, float>((a, x) => Math.Min(a, x)), selector.ToFunc()));
        }

        /// <summary>
        /// Computes minimal value of elements in view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, float?> LiveMin<TSource>(this View<TSource> source, Expression<Func<TSource, float?>> selector)
        {
            // Selector-based nullable float minimum.
            return AggregationKey.GetOrAddAggregation<TSource, float?>(source, new AggregationKey(ViewCode.Code60, new LambdaExpression[] { selector }), () => new NullableSelectReduceView<TSource, float>(source.CreateArgument(), new Function<float, float, float>((a, x) => Math.Min(a, x)), selector.ToFunc()));
        }

        /// <summary>
        /// Computes maximum value of elements in view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<float, float> LiveMax(this View<float> source)
        {
            // Float maximum.
            return AggregationKey.GetOrAddAggregationByKey<float, float>(source, ViewCode.Code61, () => new LatestValueView<float>(source.CreateArgument(), new Function<float, float, float>((a, x) => Math.Max(a, x))));
        }

        /// <summary>
        /// Computes maximum value of elements in view. The source defines nullable values.
        /// </summary>
        public static AggregationView<float?, float?> LiveMax(this View<float?> source)
        {
            // Nullable float maximum.
            return AggregationKey.GetOrAddAggregationByKey<float?, float?>(source, ViewCode.Code63, () => new NullableReduceView<float>(source.CreateArgument(), new Function<float, float, float>((a, x) => Math.Max(a, x))));
        }

        /// <summary>
        /// Computes maximum value of row property determined by <paramref name="selector"/>. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, float> LiveMax<TSource>(this View<TSource> source, Expression<Func<TSource, float>> selector)
        {
            // Selector-based float maximum.
            return AggregationKey.GetOrAddAggregation<TSource, float>(source, new AggregationKey(ViewCode.Code62, new LambdaExpression[] { selector }), () => new ReduceView<TSource, float>(source.CreateArgument(), new Function<float, float, float>((a, x) => Math.Max(a, x)), selector.ToFunc()));
        }

        /// <summary>
        /// Computes maximum value of elements in view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, float?> LiveMax<TSource>(this View<TSource> source, Expression<Func<TSource, float?>> selector)
        {
            // Selector-based nullable float maximum.
            return AggregationKey.GetOrAddAggregation<TSource, float?>(source, new AggregationKey(ViewCode.Code64, new LambdaExpression[] { selector }), () => new NullableSelectReduceView<TSource, float>(source.CreateArgument(), new Function<float, float, float>((a, x) => Math.Max(a, x)), selector.ToFunc()));
        }
        
        /// <summary>
        /// Computes minimal value which result of <paramref name="selector"/> application to source rows.
        /// </summary>
        /// <typeparam name="TSource">The type of rows in this view.</typeparam>
        /// <typeparam name="TResult">The type of result of <paramref name="selector"/> application to source rows.</typeparam>
        /// <param name="selector">The transformation function.</param>
        /// <returns>Returns aggregation view of viewed value.</returns>
        public static AggregationView<TSource, TResult> LiveMin<TSource, TResult>(this View<TSource> source, Expression<Func<TSource, TResult>> selector)
        {
            // Generic minimum for any result type, used when no typed overload matches. The last
            // argument true selects the minimum and false selects the maximum. It is keyed by
            // Code66 and the selector.
            return AggregationKey.GetOrAddAggregation<TSource, TResult>(source, new AggregationKey(ViewCode.Code66, new LambdaExpression[] { selector }), () => new ExtremumView<TSource, TResult>(source.CreateArgument(), selector.ToFunc(), true));
        }

        /// <summary>
        /// Computes minimal value of source rows.
        /// </summary>
        /// <typeparam name="TSource">The type of rows in this view.</typeparam>
        /// <returns>Returns aggregation view of row value.</returns>
        public static AggregationView<TSource, TSource> LiveMin<TSource>(this View<TSource> source)
        {
            // Minimum over whole rows, using the identity selector. It runs through the same
            // extremum view with true for minimum.
            return AggregationKey.GetOrAddAggregationByKey<TSource, TSource>(source, ViewCode.Code65, () => new ExtremumView<TSource, TSource>(source.CreateArgument(), IdentitySelector<TSource>.Identity, true));
        }

        /// <summary>
        /// Computes maximum value which result of <paramref name="selector"/> application to source rows.
        /// </summary>
        /// <typeparam name="TSource">The type of rows in this view.</typeparam>
        /// <typeparam name="TResult">The type of result of <paramref name="selector"/> application to source rows.</typeparam>
        /// <param name="selector">The transformation function.</param>
        /// <returns>Returns aggregation view of viewed value.</returns>
        public static AggregationView<TSource, TResult> LiveMax<TSource, TResult>(this View<TSource> source, Expression<Func<TSource, TResult>> selector)
        {
            // Generic maximum, with false selecting the maximum.
            return AggregationKey.GetOrAddAggregation<TSource, TResult>(source, new AggregationKey(ViewCode.Code68, new LambdaExpression[] { selector }), () => new ExtremumView<TSource, TResult>(source.CreateArgument(), selector.ToFunc(), false));
        }

        /// <summary>
        /// Computes maximum value of source rows.
        /// </summary>
        /// <typeparam name="TSource">The type of rows in this view.</typeparam>
        /// <returns>Returns aggregation view of row value.</returns>
        public static AggregationView<TSource, TSource> LiveMax<TSource>(this View<TSource> source)
        {
            // Maximum over whole rows, using the identity selector.
            return AggregationKey.GetOrAddAggregationByKey<TSource, TSource>(source, ViewCode.Code67, () => new ExtremumView<TSource, TSource>(source.CreateArgument(), IdentitySelector<TSource>.Identity, false));            
        }
        #endregion

        #region Sum methods
        
        /// <summary>
        /// Computes sum of values of elements in <paramref name="source"/> view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<int, int> LiveSum(this View<int> source)
        {
            // Running int sum: adding a row adds its value, and removing a row subtracts it. The
            // operators are unchecked, so an int total can wrap on overflow. For example, rows 2
            // and 5 give 7; removing 5 gives 2.
            return AggregationKey.GetOrAddAggregationByKey<int, int>(source, ViewCode.Code5, () => new SimpleAggregateView<int>(source.CreateArgument(),
                 new Function<int, int, int>((a, x) => a + x),
                 new Function<int, int, int>((a, x) => a - x)));
        }

        /// <summary>
        /// Computes sum of values of elements in <paramref name="source"/> view. The source defines nullable values.
        /// </summary>
        public static AggregationView<int?, int?> LiveSum(this View<int?> source)
        {
            // Nullable int sum with lifted operators. Any null operand makes that step null, so
            // how nulls reach these functions depends on the nullable view.
            return AggregationKey.GetOrAddAggregationByKey<int?, int?>(source, ViewCode.Code6, () => new NullableAggregateView<int>(source.CreateArgument(),
                 new Function<int?, int?, int?>((a, x) => a + x),
                 new Function<int?, int?, int?>((a, x) => a - x)));
        }

        /// <summary>
        /// Computes sum of values of elements in view. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, int> LiveSum<TSource>(this View<TSource> source, Expression<Func<TSource, int>> selector)
        {
            // Selector-based int sum. The key is Code7 and the selector.
            return AggregationKey.GetOrAddAggregation<TSource, int>(source, new AggregationKey(ViewCode.Code7, new LambdaExpression[] { selector }), () => new MappedAggregateView<TSource, int>(source.CreateArgument(),
                 new Function<int, int, int>((a, x) => a + x),
                 new Function<int, int, int>((a, x) => a - x),
                 selector.ToFunc()));
        }

        /// <summary>
        /// Computes sum of values of elements in view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, int?> LiveSum<TSource>(this View<TSource> source, Expression<Func<TSource, int?>> selector)
        {
            // Selector-based nullable int sum.
            return AggregationKey.GetOrAddAggregation<TSource, int?>(source, new AggregationKey(ViewCode.Code8, new LambdaExpression[] { selector }), () => new NullableMappedAggregateView<TSource, int>(source.CreateArgument(),
                 new Function<int?, int?, int?>((a, x) => a + x),
                 new Function<int?, int?, int?>((a, x) => a - x),
                 selector.ToFunc()));
        }

        /// <summary>
        /// Computes sum of values of elements in <paramref name="source"/> view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<decimal, decimal> LiveSum(this View<decimal> source)
        {
            // Decimal sum. Decimal addition throws OverflowException instead of wrapping.
            return AggregationKey.GetOrAddAggregationByKey<decimal, decimal>(source, ViewCode.Code9, () => new SimpleAggregateView<decimal>(source.CreateArgument(),
                 new Function<decimal, decimal, decimal>((a, x) => a + x),
                 new Function<decimal, decimal, decimal>((a, x) => a - x)));
        }

        /// <summary>
        /// Computes sum of values of elements in <paramref name="source"/> view. The source defines nullable values.
        /// </summary>
        public static AggregationView<decimal?, decimal?> LiveSum(this View<decimal?> source)
        {
            // Nullable decimal sum.
            return AggregationKey.GetOrAddAggregationByKey<decimal?, decimal?>(source, ViewCode.Code10, () => new NullableAggregateView<decimal>(source.CreateArgument(),
                 new Function<decimal?, decimal?, decimal?>((a, x) => a + x),
                 new Function<decimal?, decimal?, decimal?>((a, x) => a - x)));
        }

        /// <summary>
        /// Computes sum of values of elements in view. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, decimal> LiveSum<TSource>(this View<TSource> source, Expression<Func<TSource, decimal>> selector)
        {
            // Selector-based decimal sum.
            return AggregationKey.GetOrAddAggregation<TSource, decimal>(source, new AggregationKey(ViewCode.Code11, new LambdaExpression[] { selector }), () => new MappedAggregateView<TSource, decimal>(source.CreateArgument(),
                 new Function<decimal, decimal, decimal>((a, x) => a + x),
                 new Function<decimal, decimal, decimal>((a, x) => a - x),
                 selector.ToFunc()));
        }

        /// <summary>
        /// Computes sum of values of elements in view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, decimal?> LiveSum<TSource>(this View<TSource> source, Expression<Func<TSource, decimal?>> selector)
        {
            // Selector-based nullable decimal sum.
            return AggregationKey.GetOrAddAggregation<TSource, decimal?>(source, new AggregationKey(ViewCode.Code12, new LambdaExpression[] { selector }), () => new NullableMappedAggregateView<TSource, decimal>(source.CreateArgument(),
                 new Function<decimal?, decimal?, decimal?>((a, x) => a + x),
                 new Function<decimal?, decimal?, decimal?>((a, x) => a - x),
                 selector.ToFunc()));
        }

        /// <summary>
        /// Computes sum of values of elements in <paramref name="source"/> view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<long, long> LiveSum(this View<long> source)
        {
            // Long sum. It wraps on overflow the same way as the int sum.
            return AggregationKey.GetOrAddAggregationByKey<long, long>(source, ViewCode.Code13, () => new SimpleAggregateView<long>(source.CreateArgument(),
                 new Function<long, long, long>((a, x) => a + x),
                 new Function<long, long, long>((a, x) => a - x)));
        }

        /// <summary>
        /// Computes sum of values of elements in <paramref name="source"/> view. The source defines nullable values.
        /// </summary>
        public static AggregationView<long?, long?> LiveSum(this View<long?> source)
        {
            // Nullable long sum.
            return AggregationKey.GetOrAddAggregationByKey<long?, long?>(source, ViewCode.Code14, () => new NullableAggregateView<long>(source.CreateArgument(),
                 new Function<long?, long?, long?>((a, x) => a + x),
                 new Function<long?, long?, long?>((a, x) => a - x)));
        }

        /// <summary>
        /// Computes sum of values of elements in view. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, long> LiveSum<TSource>(this View<TSource> source, Expression<Func<TSource, long>> selector)
        {
            // Selector-based long sum.
            return AggregationKey.GetOrAddAggregation<TSource, long>(source, new AggregationKey(ViewCode.Code15, new LambdaExpression[] { selector }), () => new MappedAggregateView<TSource, long>(source.CreateArgument(),
                 new Function<long, long, long>((a, x) => a + x),
                 new Function<long, long, long>((a, x) => a - x),
                 selector.ToFunc()));
        }

        /// <summary>
        /// Computes sum of values of elements in view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, long?> LiveSum<TSource>(this View<TSource> source, Expression<Func<TSource, long?>> selector)
        {
            // Selector-based nullable long sum.
            return AggregationKey.GetOrAddAggregation<TSource, long?>(source, new AggregationKey(ViewCode.Code16, new LambdaExpression[] { selector }), () => new NullableMappedAggregateView<TSource, long>(source.CreateArgument(),
                 new Function<long?, long?, long?>((a, x) => a + x),
                 new Function<long?, long?, long?>((a, x) => a - x),
                 selector.ToFunc()));
        }

        /// <summary>
        /// Computes sum of values of elements in <paramref name="source"/> view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<double, double> LiveSum(this View<double> source)
        {
            // Double sum. Subtracting removed values may not return exactly to the earlier total
            // because of floating-point rounding.
            return AggregationKey.GetOrAddAggregationByKey<double, double>(source, ViewCode.Code17, () => new SimpleAggregateView<double>(source.CreateArgument(),
                 new Function<double, double, double>((a, x) => a + x),
                 new Function<double, double, double>((a, x) => a - x)));
        }

        /// <summary>
        /// Computes sum of values of elements in <paramref name="source"/> view. The source defines nullable values.
        /// </summary>
        public static AggregationView<double?, double?> LiveSum(this View<double?> source)
        {
            // Nullable double sum.
            return AggregationKey.GetOrAddAggregationByKey<double?, double?>(source, ViewCode.Code18, () => new NullableAggregateView<double>(source.CreateArgument(),
                 new Function<double?, double?, double?>((a, x) => a + x),
                 new Function<double?, double?, double?>((a, x) => a - x)));
        }

        /// <summary>
        /// Computes sum of values of elements in view. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, double> LiveSum<TSource>(this View<TSource> source, Expression<Func<TSource, double>> selector)
        {
            // Selector-based double sum.
            return AggregationKey.GetOrAddAggregation<TSource, double>(source, new AggregationKey(ViewCode.Code19, new LambdaExpression[] { selector }), () => new MappedAggregateView<TSource, double>(source.CreateArgument(),
                 new Function<double, double, double>((a, x) => a + x),
                 new Function<double, double, double>((a, x) => a - x),
                 selector.ToFunc()));
        }

        /// <summary>
        /// Computes sum of values of elements in view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, double?> LiveSum<TSource>(this View<TSource> source, Expression<Func<TSource, double?>> selector)
        {
            // Selector-based nullable double sum.
            return AggregationKey.GetOrAddAggregation<TSource, double?>(source, new AggregationKey(ViewCode.Code20, new LambdaExpression[] { selector }), () => new NullableMappedAggregateView<TSource, double>(source.CreateArgument(),
                 new Function<double?, double?, double?>((a, x) => a + x),
                 new Function<double?, double?, double?>((a, x) => a - x),
                 selector.ToFunc()));
        }

        /// <summary>
        /// Computes sum of values of elements in <paramref name="source"/> view. The source defines non-nullable values.
        /// </summary>
        public static AggregationView<float, float> LiveSum(this View<float> source)
        {
            // Float sum. Float precision limits how exactly removals undo additions.
            return AggregationKey.GetOrAddAggregationByKey<float, float>(source, ViewCode.Code21, () => new SimpleAggregateView<float>(source.CreateArgument(),
                 new Function<float, float, float>((a, x) => a + x),
                 new Function<float, float, float>((a, x) => a - x)));
        }

        /// <summary>
        /// Computes sum of values of elements in <paramref name="source"/> view. The source defines nullable values.
        /// </summary>
        public static AggregationView<float?, float?> LiveSum(this View<float?> source)
        {
            // Nullable float sum.
            return AggregationKey.GetOrAddAggregationByKey<float?, float?>(source, ViewCode.Code22, () => new NullableAggregateView<float>(source.CreateArgument(),
                 new Function<float?, float?, float?>((a, x) => a + x),
                 new Function<float?, float?, float?>((a, x) => a - x)));
        }

        /// <summary>
        /// Computes sum of values of elements in view. The <paramref name="selector"/> defines non-nullable values.
        /// </summary>
        public static AggregationView<TSource, float> LiveSum<TSource>(this View<TSource> source, Expression<Func<TSource, float>> selector)
        {
            // Selector-based float sum.
            return AggregationKey.GetOrAddAggregation<TSource, float>(source, new AggregationKey(ViewCode.Code23, new LambdaExpression[] { selector }), () => new MappedAggregateView<TSource, float>(source.CreateArgument(),
                 new Function<float, float, float>((a, x) => a + x),
                 new Function<float, float, float>((a, x) => a - x),
                 selector.ToFunc()));
        }

        /// <summary>
        /// Computes sum of values of elements in view. The <paramref name="selector"/> defines nullable values.
        /// </summary>
        public static AggregationView<TSource, float?> LiveSum<TSource>(this View<TSource> source, Expression<Func<TSource, float?>> selector)
        {
            // Selector-based nullable float sum.
            return AggregationKey.GetOrAddAggregation<TSource, float?>(source, new AggregationKey(ViewCode.Code24, new LambdaExpression[] { selector }), () => new NullableMappedAggregateView<TSource, float>(source.CreateArgument(),
                 new Function<float?, float?, float?>((a, x) => a + x),
                 new Function<float?, float?, float?>((a, x) => a - x),
                 selector.ToFunc()));
        }
        #endregion

        #region Extensions for IObservableSource
        /// <summary>
        /// Returns the underlying operation without rewrapping when one already exists. A View
        /// gives its root op, and a ViewImpl is returned as it is. Any other source gets a new
        /// set-based view. The View check comes first so a View is never treated as a raw source.
        /// </summary>
        internal static ViewImpl<T> ToViewImpl<T>(this IObservableSource<T> source)
        {
            View<T> view = source as View<T>;
            if (view != null)
            {
                return view.RootOp;
            }
            ViewImpl<T> op = source as ViewImpl<T>;
            if (op != null)
            {
                return op;
            }
            // Plain sources always get a set-based, non-preserving view here, whatever order a
            // caller might want elsewhere.
            return new BaseDataSetView<T>(source, false);
        }

        /// <summary>
        /// Transforms source as live query/table/collection.
        /// If the source is <see cref="View&lt;T&gt;"/>, returns the same <paramref name="source"/>.
        /// </summary>
        /// <typeparam name="T">A type of source elements.</typeparam>
        /// <param name="source">An observable source to transform.</param>
        /// <returns>Returns <see cref="View&lt;T&gt;"/> based on <paramref name="source"/>.</returns>
        /// <example>
        /// <code>
        /// List&lt;Order&gt; orders=new List&lt;Order&gt;();
        /// View&lt;Order&gt; view = orders.AsLive();
        /// </code>
        /// </example>
        public static View<T> AsLive<T>(this IObservableSource<T> source)
        {
            // Uses DefaultViewOrder, which means a set-based view.
            return source.AsLive(DefaultViewOrder);
        }

        /// <summary>
        /// Transforms source as live query/table/collection.
        /// If the source is <see cref="View&lt;T&gt;"/>, returns the same <paramref name="source"/>.
        /// </summary>
        /// <typeparam name="T">A type of source elements.</typeparam>
        /// <param name="source">An observable source to transform.</param>
        /// <param name="order">A <see cref="ViewOrder"/> mode to be used in returned live <see cref="View&lt;T&gt;"/>.</param>
        /// <returns>Returns <see cref="View&lt;T&gt;"/> based on <paramref name="source"/>.</returns>
        /// <exception cref="ArgumentNullException">Is thrown when a <paramref name="source"/> is null.</exception> 
        /// <example>
        /// <code>
        /// List&lt;Order&gt; orders=new List&lt;Order&gt;();
        /// View&lt;Order&gt; view = orders.AsLive(ViewOrder.NotPreserved);
        /// </code>
        /// </example>
        public static View<T> AsLive<T>(this IObservableSource<T> source, ViewOrder order)
        {
            // A null source throws ArgumentNullException before any view is built.
            Argument.NotNull(source, "source");

            // An existing View is returned as the same instance, and the order argument is ignored
            // for it.
            if (source is View<T>)
                return (View<T>)source;
            else
            {
                // NotPreserved builds a set-based view. Every other order builds a list-based view
                // that receives the order. Either way the caller gets the public wrapper, not the
                // implementation.
                if (order == ViewOrder.NotPreserved)
                {
                    return new BaseDataSetView<T>(source, false).Wrapper;
                }
                return new BaseDataListView<T>(source, order, false).Wrapper;
            }
        }

        /// <summary>
        /// Transforms source as live query/table/collection.
        /// </summary>
        /// <typeparam name="T">A type of source elements.</typeparam>
        /// <returns>Returns <see cref="View&lt;T&gt;"/> based on <paramref name="source"/>.</returns>
        public static View<T> AsLive<T>(this IBindingList source)
        {
            // Non-generic binding lists need T given explicitly, because their items are untyped.
            return source.AsLive<T>(DefaultViewOrder);
        }

        /// <summary>
        /// Transforms source as live query/table/collection.
        /// </summary>
        /// <typeparam name="T">A type of source elements.</typeparam>
        /// <param name="source">An observable view to transform.</param>
        /// <param name="order">A <see cref="ViewOrder"/> mode to be used in returned live <see cref="View&lt;T&gt;"/>.</param>
        /// <returns>Returns <see cref="View&lt;T&gt;"/> based on <paramref name="source"/> as its live table/collection presentation.</returns>
        public static View<T> AsLive<T>(this IBindingList source, ViewOrder order)
        {
            // Turns the list into a typed indexed source first, then reuses the observable-source
            // overload, so null handling and order selection happen in one place.
            return AsLive((IObservableSource<T>)source.ToIndexed<T>(), order);
        }


        /// <summary>
        /// Transforms source as live query/table/collection.
        /// </summary>
        /// <typeparam name="T">A type of source elements.</typeparam>
        /// <returns>Returns <see cref="View&lt;T&gt;"/> based on <paramref name="source"/> as its live table/collection presentation.</returns>
        public static View<T> AsLive<T>(this BindingList<T> source)
        {
            // Uses DefaultViewOrder.
            return source.AsLive(DefaultViewOrder);
        }

        /// <summary>
        /// Transforms source as live query/table/collection.
        /// </summary>
        /// <typeparam name="T">A type of elements.</typeparam>
        /// <param name="source">A source binding list.</param>
        /// <param name="order">A <see cref="T:ViewOrder"/> mode to be used in returned live <see cref="View&lt;T&gt;"/>.</param>
        /// <returns>Returns <see cref="View&lt;T&gt;"/> based on <paramref name="source"/> as its live table/collection presentation.</returns>
        public static View<T> AsLive<T>(this BindingList<T> source, ViewOrder order)
        {
            // The cast to IBindingList selects the non-generic overload. Without it, this call
            // would pick this same method again and recurse.
            return ((IBindingList)source).AsLive<T>(order);
        }
        #endregion

        #region Creation new updatable/non-updatable version of existing view

        /// <summary>
        /// Returns <paramref name="view"/> as an updatable instance.
        /// If <paramref name="view"/> is updatable AsUpdatable returns itself.
        /// Otherwise an updatable clone of the view is returned.
        /// </summary>
        /// <typeparam name="T">A type of view elements.</typeparam>
        /// <param name="view">A view to return its updatable version.</param>
        /// <returns>Returns updatable instance of <see cref="View&lt;T&gt;"/>.</returns>
        public static View<T> AsUpdatable<T>(this View<T> view)
        {
            // A null view throws ArgumentNullException.
            Argument.NotNull(view, "view");
            // An already updatable view is returned as it is, so no clone is made.
            if(view.IsUpdateTarget)
            {
                return view;
            }
            // Views whose root implements IViewCounter cannot become update targets, so they throw
            // instead of cloning.
            if (view.RootOp is IViewCounter)
            {
                throw new InvalidOperationException(LiveViews.EMLiveViews.Group_CantBeUpdateTarget);
            }
            // Otherwise it returns the wrapper of an updatable clone, which is a different
            // instance from the input.
            return view.RootOp.Clone(true).Wrapper;
        }

        /// <summary>
        /// Returns <paramref name="view"/> as an non-updatable instance.
        /// If view is non-updatable the functions returns itself.
        /// </summary>
        /// <typeparam name="T">A type of view elements.</typeparam>
        /// <param name="view">A view to return its non-updatable version.</param>
        /// <returns>Returns non-updatable instance of <see cref="View&lt;T&gt;"/>.</returns>
        public static View<T> AsNonUpdatable<T>(this View<T> view)
        {
            // A null view throws ArgumentNullException.
            Argument.NotNull(view, "view");
            // Only updatable views are cloned, as non-updatable. A view that is already
            // non-updatable comes back as the same instance.
            if(view.IsUpdateTarget)
            {
                view = view.RootOp.Clone(false).Wrapper;
            }
            return view;
        }

        #endregion

        #region Misc

        /// <summary>
        /// Builds a throwaway unary transformation only to read whether the function's result keeps
        /// the argument reference for the given view.
        /// </summary>
        internal static bool IsResultPreservingFunction<TArg, TResult>(this Function<TArg, TResult> function, IViewResultInfo view)
        {
            return new UnaryTransformation<TArg, TResult>(function, view, false).IsResultPreservesArgRef;
        }

        #endregion
    }
}
