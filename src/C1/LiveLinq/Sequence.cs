using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.ComponentModel;
using C1.LiveLinq.Comparers;
using C1.LiveLinq.Expressions;

namespace C1.LiveLinq
{
    /// <summary>
    /// Provides extension methods for sequences.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class Sequence
    {
        /// <summary>
        /// Creates an enumerable sequence that caches the elements in the first enumeration, so the next enumeration just returns the cached elements.
        /// </summary>
        /// <typeparam name="T">The type of items in the sequence.</typeparam>
        /// <param name="source">The source sequence.</param>
        /// <returns>A sequence that is able to cache the items.</returns>
        public static ICachingEnumerable<T> WithCaching<T>(this IEnumerable<T> source)
        {
            Argument.NotNull(source, "source");

            return new CachingEnumerable<T>(source);
        }

        /// <summary>
        /// Instead of using the cache method directly, this should be used to guarantee safe cache. 
        /// If the source is a collection then just return it avoiding unnecessary cache.
        /// </summary>
        /// <param name="source"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        internal static IEnumerable<T> CacheIfQuery<T>(this IEnumerable<T> source)
        {
            Argument.NotNull(source, "source");
            // A collection is already materialized, so it is returned as is; any other sequence is
            // wrapped so a lazy query runs at most once per completed enumeration.
            if (source is ICollection<T>) return source;
            return new CachingEnumerable<T>(source);
        }

        internal static IEnumerator<T> Concat<T>(this IEnumerator<T> first, IEnumerator<T> second)
        {
            return new ConcatEnumerator<T>(first, second);
        }

        internal static IEnumerator<T> Concat<T>(this IEnumerable<T> first, IEnumerator<T> second)
        {
            return new ConcatEnumerator<T>(first.GetEnumerator(), second);
        }

        internal static IEnumerator<T> Concat<T>(this IEnumerator<T> first, IEnumerable<T> second)
        {
            return new ConcatEnumerator<T>(first, second.GetEnumerator());
        }

        internal sealed class ConditionalQuery<T> : IEnumerable<T>
        {
            private readonly Func<bool> _condition;
            private readonly IEnumerable<T> _trueQuery;
            private readonly IEnumerable<T> _falseQuery;

            public ConditionalQuery(Func<bool> condition, IEnumerable<T> trueQuery, IEnumerable<T> falseQuery)
            {
                _condition = condition;
                _trueQuery = trueQuery;
                _falseQuery = falseQuery;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            /// <summary>
            /// The condition is evaluated on every enumeration, not once at construction, so the
            /// chosen branch can change between enumerations.
            /// </summary>
            public IEnumerator<T> GetEnumerator()
            {
                if (_condition())
                    return _trueQuery.GetEnumerator();

                return _falseQuery.GetEnumerator();
            }
        }

        public static IEnumerable<T> If<T>(Func<bool> condition, IEnumerable<T> trueQuery, IEnumerable<T> falseQuery)
        {
            return new ConditionalQuery<T>(condition, trueQuery, falseQuery);
        }

        /// <summary>
        /// Walks the source sequence, and produces an inlined sequences of each item in the source sequence based on the expander function.
        /// </summary>
        /// <typeparam name="T">The type of items in the sequence.</typeparam>
        /// <param name="input">The input sequence.</param>
        /// <param name="expander">The expander.</param>
        /// <returns>An inline input sequence.</returns>
        public static IEnumerable<T> Flatten<T>(this IEnumerable<T> input, Func<T, IEnumerable<T>> expander)
        {
            Argument.NotNull(input, "input");
            Argument.NotNull(expander, "expander");

            return new Flattener<T>(input, expander);
        }

        private class Flattener<T> : IEnumerable<T>
        {
            private readonly IEnumerable<T> _input;
            private readonly Func<T, IEnumerable<T>> _expander;

            public Flattener(IEnumerable<T> input, Func<T, IEnumerable<T>> expander)
            {
                _input = input;
                _expander = expander;
            }

            public IEnumerator<T> GetEnumerator()
            {
                return new Enumerator(_input, _expander);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return new Enumerator(_input, _expander);
            }

            private class Enumerator : IEnumerator<T>
            {
                private readonly IEnumerable<T> _input;
                private readonly Func<T, IEnumerable<T>> _expander;
                private T _current;
                private readonly Stack<IEnumerator<T>> _iterators;
                
                public Enumerator(IEnumerable<T> input, Func<T, IEnumerable<T>> expander)
                {
                    _input = input;
                    _expander = expander;
                    _iterators = new Stack<IEnumerator<T>>();
                    Reset();
                }

                public T Current
                {
                    get { return _current; }
                }

                /// <summary>
                /// Disposes every enumerator still on the stack, so stopping early releases all
                /// nesting levels, not only the innermost.
                /// </summary>
                public void Dispose()
                {
                    while (_iterators.Count > 0)
                    {
                        _iterators.Pop().Dispose();
                    }
                }

                object IEnumerator.Current
                {
                    get { return _current; }
                }

                public bool MoveNext()
                {
                    // The stack holds one enumerator per nesting level, with the input's
                    // enumerator at the bottom; an empty stack means the walk is finished.
                    while (_iterators.Count > 0)
                    {
                        var top = _iterators.Peek();

                        if (top.MoveNext())
                        {
                            _current = top.Current;

                            // Each yielded item is expanded right away, so its children are
                            // emitted directly after it (depth first, pre-order). A null expansion
                            // means the item has no children.
                            var expanded = _expander(_current);

                            if (expanded != null)
                                _iterators.Push(expanded.GetEnumerator());

                            return true;
                        }

                        // The exhausted enumerator is the one just peeked, so popping it resumes
                        // the parent level; its disposal happens here because the stack no longer
                        // owns it.
                        _iterators.Pop().Dispose(); //peeked
                    }

                    return false;
                }

                /// <summary>
                /// Reset drops the nested enumerators without disposing them and starts a fresh
                /// enumerator over the input.
                /// </summary>
                public void Reset()
                {
                    _iterators.Clear();
                    _iterators.Push(_input.GetEnumerator());
                }
            }
        }

        /// <summary>
        /// Returns a sequence containing the single, given value.
        /// </summary>
        /// <typeparam name="T">The type of the sequence.</typeparam>
        /// <param name="value">The value to expression in the sequence.</param>
        /// <returns>A sequence containing the given value.</returns>
        public static IEnumerable<T> Once<T>(T value)
        {
            return new OnceEnumerable<T>(value);
        }

        private class OnceEnumerable<T> : IEnumerable<T>
        {
            private readonly T _item;

            public OnceEnumerable(T item)
            {
                _item = item;
            }

            public IEnumerator<T> GetEnumerator()
            {
                return new SingleItemEnumerator<T>(_item);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        #region Comparison

        /// <summary>
        /// Determines whether <paramref name="sequence"/> is ascending by item using default comparer.
        /// </summary>
        /// <typeparam name="T">The sequence item type.</typeparam>
        /// <param name="sequence">The sequence to test.</param>
        /// <returns>Whether the <paramref name="sequence"/> is ascending.</returns>
        internal static bool IsAscending<T>(this IEnumerable<T> sequence)
        {
            return IsAscending(sequence, Comparer<T>.Default);
        }

        /// <summary>
        /// Determines whether <paramref name="sequence"/> is sorted in ascending order by using the <paramref name="keySelector"/> to extract a key.
        /// </summary>
        /// <typeparam name="T">The type of the elements of <paramref name="sequence"/>.</typeparam>
        /// <typeparam name="TKey">The type of the key to sort by.</typeparam>
        /// <param name="sequence">The sequence to test.</param>
        /// <param name="keySelector">A function to transform each item of the input sequence into a sort key.</param>
        /// <returns>Whether <paramref name="sequence"/> is sorted.</returns>
        public static bool IsAscending<T, TKey>(this IEnumerable<T> sequence, Func<T, TKey> keySelector)
        {
            return IsAscending(sequence, keySelector.CreateItemComparer(System.Globalization.CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// Determines whether <paramref name="sequence"/> is ascending by item using a specific comparer.
        /// </summary>
        /// <typeparam name="T">The sequence item type.</typeparam>
        /// <param name="sequence">The sequence to test.</param>
        /// <param name="comparer">The strategy of comparison to use.</param>
        /// <returns>Whether the <paramref name="sequence"/> is ascending.</returns>
        public static bool IsAscending<T>(this IEnumerable<T> sequence, IComparer<T> comparer)
        {
            return sequence.HasOrder(comparer, Order.Ascending);
        }

        /// <summary>
        /// Determines whether <paramref name="sequence"/> is descending by item using default comparer.
        /// </summary>
        /// <typeparam name="T">The sequence item type.</typeparam>
        /// <param name="sequence">The sequence to test.</param>
        /// <returns>Whether the <paramref name="sequence"/> is descending.</returns>
        public static bool IsDescending<T>(this IEnumerable<T> sequence)
        {
            return IsDescending(sequence, Comparer<T>.Default);
        }

        /// <summary>
        /// Determines whether <paramref name="sequence"/> is sorted in descending order by using the <paramref name="keySelector"/> to extract a key.
        /// </summary>
        /// <typeparam name="T">The type of the elements of <paramref name="sequence"/>.</typeparam>
        /// <typeparam name="TKey">The type of the key to sort by.</typeparam>
        /// <param name="sequence">The sequence to test.</param>
        /// <param name="keySelector">A function to transform each item of the input sequence into a sort key.</param>
        /// <returns>Whether <paramref name="sequence"/> is sorted.</returns>
        public static bool IsDescending<T, TKey>(this IEnumerable<T> sequence, Func<T, TKey> keySelector)
        {
            return IsDescending(sequence, Comparer<TKey>.Default.Project(keySelector));
        }

        /// <summary>
        /// Determines whether <paramref name="sequence"/> is descending by item using a specific comparer.
        /// </summary>
        /// <typeparam name="T">The sequence item type.</typeparam>
        /// <param name="sequence">The sequence to test.</param>
        /// <param name="comparer">The strategy of comparison to use.</param>
        /// <returns>Whether the <paramref name="sequence"/> is descending.</returns>
        public static bool IsDescending<T>(this IEnumerable<T> sequence, IComparer<T> comparer)
        {
            return sequence.HasOrder(comparer, Order.Descending);
        }

        /// <summary>
        /// Determines whether <paramref name="sequence"/> is ordered using a specific comparer .
        /// </summary>
        /// <typeparam name="T">The sequence item type.</typeparam>
        /// <param name="sequence">The sequence to test.</param>
        /// <param name="comparer">The strategy of comparison to use.</param>
        /// <param name="order">The order to test.</param>
        /// <returns>
        /// 	<c>true</c> if sequence is ordered using the specified comparer; otherwise, <c>false</c>.
        /// </returns>
        public static bool HasOrder<T>(this IEnumerable<T> sequence, IComparer<T> comparer, Order order)
        {
            // With no order requested, any sequence counts as ordered.
            if (order == Order.Unspecified)
                return true;

            using (var iterator = sequence.GetEnumerator())
            {
                // Empty and single-item sequences are always ordered.
                if (!iterator.MoveNext())
                    return true;

                var last = iterator.Current;

                while (iterator.MoveNext())
                {
                    var current = iterator.Current;

                    var comparisionResult = comparer.Compare(last, current);

                    // Equal neighbours (result 0) are allowed in both directions, so the test is
                    // for non-strict order; for example 1, 1, 2 is ascending.
                    if (order == Order.Ascending ? comparisionResult > 0 : comparisionResult < 0)
                        return false;

                    last = current;
                }

                return true;
            }
        }

        internal static bool HasOrder<T, TKey>(this IEnumerable<T> sequence, Func<T, TKey> keySelector, Order order)
        {
            return sequence.HasOrder(keySelector.CreateItemComparer(System.Globalization.CultureInfo.CurrentCulture), order);
        }

        internal static bool HasOrder<T, TKey1, TKey2>(this IEnumerable<T> sequence,
                                                       Func<T, TKey1> keySelector1, Order order1,
                                                       Func<T, TKey2> keySelector2, Order order2)
        {
            // The ascending or descending direction is built into each key comparer, so the
            // combined comparer is then checked with a plain ascending test. A second key is used
            // only as a tie-breaker when the first key has a direction.
            IComparer<T> comparer;

            // When only the second key has a direction, it alone decides the order.
            if (order1 == Order.Unspecified)
            {
                if (order2 == Order.Unspecified)
                    return true;

                comparer = keySelector2.CreateItemComparer(order2 == Order.Ascending, System.Globalization.CultureInfo.CurrentCulture);
            }
            else
            {
                comparer = keySelector1.CreateItemComparer(order1 == Order.Ascending, System.Globalization.CultureInfo.CurrentCulture);

                if (order2 != Order.Unspecified)
                {
                    comparer = comparer.Add(keySelector2.CreateItemComparer(order2 == Order.Ascending, System.Globalization.CultureInfo.CurrentCulture));
                }
            }

            return IsAscending(sequence, comparer);
        }

        #endregion

        internal static IEnumerable<T> Enumerate<T>(this IEnumerable<T> source)
        {
            Argument.NotNull(source, "source");

            // Binds the source's GetEnumerator method, so each enumeration of the wrapper asks the
            // source for a fresh enumerator.
            return new EnumerableWrapper<T>(source.GetEnumerator);
        }

        internal static IEnumerable<T> MakeEnumerable<T>(this Func<IEnumerable<T>> source)
        {
            Argument.NotNull(source, "source");

            return new EnumerableWrapper<T>(() => source().GetEnumerator());
        }

        internal static IEnumerable<T> MakeEnumerable<T>(this Func<IEnumerator<T>> source)
        {
            Argument.NotNull(source, "source");

            return new EnumerableWrapper<T>(source);
        }

        internal static IEnumerable<T> MakeEnumerable<T>(this IEnumerator<T> source)
        {
            Argument.NotNull(source, "source");

            // Every enumeration hands out the same enumerator instance, so the result can be
            // walked only once meaningfully.
            return new EnumerableWrapper<T>(() => source);
        }

        private const int DefaultStringBuilderCapacity = 100;

        /// <summary>
        /// Concats the string.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source">The source.</param>
        /// <param name="aggregate">The aggregate.</param>
        /// <param name="separator">The separator.</param>
        /// <param name="capacity">The capacity.</param>
        /// <returns></returns>
        public static string ConcatString<T>(this IEnumerable<T> source, Action<StringBuilder, T> aggregate,
            string separator, int capacity)
        {
            Argument.NotNull(source, "source");
            Argument.NotNull(aggregate, "aggregate");

            var sb = new StringBuilder(capacity);

            foreach (var item in source)
            {
                // The separator goes before every item except the first one written. The test is
                // on the builder length, so if earlier items appended nothing, no separator is
                // written for them either.
                if (separator != null && sb.Length > 0)
                    sb.Append(separator);

                aggregate(sb, item);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Concats the string.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source">The source.</param>
        /// <param name="aggregate">The aggregate.</param>
        /// <returns></returns>
        public static string ConcatString<T>(this IEnumerable<T> source, Action<StringBuilder, T> aggregate)
        {
            return ConcatString(source, aggregate, ", ", DefaultStringBuilderCapacity);
        }

        /// <summary>
        /// Concats the string.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source">The source.</param>
        /// <param name="selector">The selector.</param>
        /// <returns></returns>
        public static string ConcatString<T>(this IEnumerable<T> source, Func<T, string> selector)
        {
            Argument.NotNull(selector, "selector");

            return ConcatString(source, (sb, x) => sb.Append(selector(x)));
        }

        /// <summary>
        /// Concats the string.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source">The source.</param>
        /// <param name="selector">The selector.</param>
        /// <param name="separator">The separator.</param>
        /// <returns></returns>
        public static string ConcatString<T>(this IEnumerable<T> source, Func<T, string> selector, string separator)
        {
            Argument.NotNull(selector, "selector");

            return ConcatString(source, (sb, x) => sb.Append(selector(x)), separator, DefaultStringBuilderCapacity);
        }

        /// <summary>
        /// Null items add nothing, but a separator is still written before the next item once the
        /// text is non-empty.
        /// </summary>
        private static void ToStringAggreate<T>(StringBuilder builder, T item)
        {
            if (item != null)
                builder.Append(item.ToString());
        }

        /// <summary>
        /// Concats the string.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source">The source.</param>
        /// <returns></returns>
        public static string ConcatString<T>(this IEnumerable<T> source)
        {
            return ConcatString(source, ToStringAggreate);
        }

        /// <summary>
        /// Concats the string.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source">The source.</param>
        /// <param name="separator">The separator.</param>
        /// <returns></returns>
        public static string ConcatString<T>(this IEnumerable<T> source, string separator)
        {
            return ConcatString(source, ToStringAggreate, separator, DefaultStringBuilderCapacity);
        }

        /// <summary>
        /// Perflorms a set-based equality test on the items in this sequence without regard to order.
        /// </summary>
        public static bool SetEquals(this IEnumerable left, IEnumerable right)
        {
            return SetEquals(left, right, null);
        }

        /// <summary>
        /// Perflorms a set-based equality test on the items in this sequence without regard to order.
        /// </summary>
        public static bool SetEquals(this IEnumerable left, IEnumerable right, IEqualityComparer<object> comparer)
        {
            return SetEquals(left.Cast<object>(), right.Cast<object>(), comparer);
        }

        /// <summary>
        /// Perflorms a set-based equality test on the items in this seqence without regard to the order of the items.
        /// </summary>
        public static bool SetEquals<T>(this IEnumerable<T> left, IEnumerable<T> right)
        {
            return SetEquals(left, right, null);
        }

        /// <summary>
        /// Perflorms a set-based equality test on the items in this seqence using a specified comparer and without regard to the order of the items.
        /// </summary>
        public static bool SetEquals<T>(this IEnumerable<T> left, IEnumerable<T> right, IEqualityComparer<T> comparer)
        {
            Argument.NotNull(left, "left");
            Argument.NotNull(right, "right");

            HashSet<T> leftSet = null;

            // An existing HashSet of the left side is reused only when no comparer is given,
            // because its own comparer would otherwise take the place of the requested one. A null
            // comparer makes the new set use the default equality.
            if (comparer == null)
                leftSet = left as HashSet<T>;

            if (leftSet == null)
                leftSet = new HashSet<T>(left, comparer);

            return leftSet.SetEquals(right);
        }

        internal static IEnumerable<T> Repeat<T>(Func<T> func, int times)
        {
            // Zero or a negative count yields nothing. The function is called again for each item,
            // lazily.
            while (times-- > 0)
            {
                yield return func();
            }
        }

        internal static IEnumerable<TResult> SmartCast<TResult>(this IEnumerable sequence)
        {
            var result = sequence as IEnumerable<TResult>;
            return result ?? sequence.Cast<TResult>();
        }

        /// <summary>
        /// Never ends; callers must limit the result, for example with Take.
        /// </summary>
        internal static IEnumerable<T> Infinit<T>(Func<T> func)
        {
            while (true) yield return func();
        }

        /// <summary>
        /// Walks the whole sequence and returns the last item, or the default value when the
        /// sequence is empty.
        /// </summary>
        internal static T ActualLastOrDefault<T>(this IEnumerable<T> seq)
        {
            T retVal = default(T);
            foreach (var item in seq)
                retVal = item;

            return retVal;
        }

        /// <summary>
        /// Counts the elements in this sequence.
        /// </summary>
        /// <param name="seq">The sequence to determine the number of items for.</param>
        /// <returns>An integer representing the number of elements in this sequence.</returns>
        /// <remarks>
        /// Even a containts a <see cref="ICollection{T}"/> the <see cref="ICollection{T}.Count"/> will NOT be used.
        /// </remarks>
        public static int ActualCount(this IEnumerable seq)
        {
            var retVal = 0;

            // The enumerator is not disposed here.
            var iter = seq.GetEnumerator();

            while (iter.MoveNext()) retVal++;

            return retVal;
        }

        /// <summary>
        /// Gets the element in a specific position in the sequence.
        /// </summary>
        /// <typeparam name="T">The type of item in the <paramref name="seq"/>.</typeparam>
        /// <param name="seq">The sequence to get the item from.</param>
        /// <param name="ordinal">The ordinal in the sequence of the item to return.</param>
        /// <returns>The item in the specified position in the <paramref name="seq"/>.</returns>
        /// <remarks><para>
        /// Even a contains a <see cref="IList{T}"/>, the indexer of this interface is NOT used.
        /// </para></remarks>
        public static T ActualElementAt<T>(this IEnumerable<T> seq, int ordinal)
        {
            using (var iter = seq.GetEnumerator())
            {
                // The loop stops once the item at the given position is current. Negative
                // positions return the first item. When the sequence is shorter, the loop ends
                // with the enumerator past the end, and what Current returns then depends on the
                // source.
                while (iter.MoveNext())
                    if (ordinal-- <= 0)
                        break;

                return iter.Current;
            }
        }

        internal static T ActualFirstOrDefault<T>(this IEnumerable<T> seq)
        {
            using (var iter = seq.GetEnumerator())
                if (iter.MoveNext())
                    return iter.Current;
                else return default(T);
        }

        /// <summary>
        /// Returns the first index in the sequence where the predicate returns true.
        /// </summary>
        /// <typeparam name="T">The type of items in the sequence.</typeparam>
        /// <param name="seq">The sequence to search.</param>
        /// <param name="predicate">A function that returns true for the desired index.</param>
        /// <returns></returns>
        public static int IndexOf<T>(this IEnumerable<T> seq, Func<T, bool> predicate)
        {
            var retVal = 0;
            foreach (var item in seq)
            {
                if (predicate(item)) return retVal;
                retVal++;
            }

            return -1;
        }

        #region OrderByComparer

        /// <summary>
        /// Sorts the elements of a sequence in ascending order by using a specified comparer.
        /// </summary>
        /// <typeparam name="T">
        /// The type of the elements of <paramref name="source"/>.
        /// </typeparam>
        /// <param name="source">
        /// A sequence of values to order.
        /// </param>
        /// <param name="comparer">
        /// An <see cref="IComparer{T}"/> to compare items.
        /// </param>
        /// <returns>
        /// An <see cref="IEnumerable{T}"/> whose elements are sorted in ascending order according to a comparer.
        /// </returns>
        /// <remarks>
        /// Note that sorting process may reorder the elements if the comparer returns 0 (as relative
        ///  order of non-conflicting elements is undefined by the standard).
        /// </remarks>
        /// <seealso cref="Enumerable.OrderBy{T,TKey}(System.Collections.Generic.IEnumerable{T},System.Func{T,TKey})"/>
        public static IEnumerable<T> OrderBy<T>(this IEnumerable<T> source, IComparer<T> comparer)
        {
            Argument.NotNull(source, "source");
            Argument.NotNull(comparer, "comparer");

            return OrderByIterator(source, comparer);
        }

        private static IEnumerable<T> OrderByIterator<T>(IEnumerable<T> source, IComparer<T> comparer)
        {
            // Buffering first makes the sort eager on first enumeration, and later changes to the
            // source are not seen by an enumeration already in progress.
            var buffer = new ItemBuffer<T>(source);
            buffer.Sort(comparer);
            
            // Loops to Count rather than Items.Length, because the buffer array may be longer than
            // the number of items it holds.
            for (int i = 0; i < buffer.Count; i++)
                yield return buffer.Items[i];
        }

        #endregion

        #region OrderBy

        internal static bool IsOrderedSequence<T, TKey>(this IEnumerable<T> input, Expression<Func<T, TKey>> keySelector, bool ascending)
        {
            var seq = input as IOrderedSequence<T>;
            if (seq == null || seq.Order == null) return false;
            // Only the first sort key is compared, and parameters are matched by position, so
            // selectors written with different parameter names still match.
            var firstKey = seq.Order.Keys[0];
            return firstKey.Ascending == ascending && firstKey.KeySelector.DeepEquals(keySelector, ExpressionComparisonOptions.ParametersByIndex);
        }

        #endregion

        internal static int? CountIfCollection<T>(this IEnumerable<T> source)
        {
            if (source is ICollection<T>) {
                return ((ICollection<T>)source).Count;
            }
            if (source is ICollection) {
                return ((ICollection)source).Count;
            }

            return null;
        }

        internal static int CalcListCapactity<T>(this IEnumerable<T> source)
        {
            // When the count is unknown, 4 is used as a starting list capacity.
            return source.CountIfCollection() ?? 4;
        }

        /// <summary>
        /// Returns the index to the first item in the <seealso cref="IEnumerable{T}"/>
        /// that contains a sequence of items a satifies the <seealso cref="predicate"/>.
        /// </summary>
        /// <typeparam name="T">
        /// The type of items in the collection to search.
        /// </typeparam>
        /// <param name="items">
        /// The collection of items to search.
        /// </param>
        /// <param name="predicate">
        /// An expression to test each item against.
        /// </param>
        /// <returns>
        /// the index to the first item in the <seealso cref="IEnumerable{T}"/>
        /// that contains a sequence of items a satifies the <seealso cref="predicate"/>.
        /// </returns>
        public static int LinearSearch<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            var retVal = 0;

            foreach (var item in items)
            {
                if (predicate(item)) return retVal;
                retVal++;
            }

            return -1;
        }

        /// <summary>
        /// Combines the hash codes of the items in the sequence.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <returns>Hash code</returns>
        public static int GetSequenceHashCode<T>(this IEnumerable<T> source)
        {
            // The combination uses XOR, so it does not depend on order: for example 1, 2 and 2, 1
            // give the same hash, and a pair of equal items cancels out to 0. A null item throws.
            return source.Aggregate(0, (h, x) => unchecked(h ^ x.GetHashCode()));
        }

      #region Zip

        public static IEnumerable<TResult> Zip<TFirst, TSecond, TResult>(
            this IEnumerable<TFirst> first, IEnumerable<TSecond> second, Func<TFirst, TSecond, TResult> resultSelector)
        {
            using (var firstIter = first.GetEnumerator())
            using (var secondIter = second.GetEnumerator())
            {
                // Stops at the end of the shorter sequence. The first sequence is advanced before
                // the second, so one extra item of the first sequence may be read.
                while (firstIter.MoveNext() && secondIter.MoveNext())
                {
                    yield return resultSelector(firstIter.Current, secondIter.Current);
                }
            }
        }

        #endregion

        /// <summary>
        /// Determines whether a sequence of values all comply with the predicate supplied, or is empty.
        /// </summary>
        /// <typeparam name="T">The type of the sequence items.</typeparam>
        /// <param name="source">A sequence of values that may be empty.</param>
        /// <returns>
        /// <c>true</c> if <paramref name="source"/> is empty, otherwise; all the items in the
        /// <paramref name="source"/> are true
        /// </returns>
        public static bool AllOrEmpty(this IEnumerable<bool> source)
        {
            // True for an empty sequence; stops at the first false value.
            return !source.Any(x => !x);
        }

        /// <summary>
        /// State machine: New, then Caching while the first enumeration runs, then Cached once an
        /// enumeration reaches the end. An enumeration disposed before the end turns the state back
        /// to New.
        /// </summary>
        private class CachingEnumerable<T> : ICachingEnumerable<T>
        {
            private ICollection<T> _cache;
            private StateType _state;
            private readonly IEnumerable<T> _source;

            public CachingEnumerable(IEnumerable<T> source)
            {
                Argument.NotNull(source, "source");

                _source = source;
            }

            public void InvalidateCache()
            {
                _cache = null;
                _state = StateType.New;
            }

            public IEnumerator<T> GetEnumerator()
            {
                switch (_state)
                {
                    case StateType.New:
                        return DoCache();

                    // While the first pass is still filling the cache, other enumerations read the
                    // source directly and do not add to the cache.
                    case StateType.Caching:
                        return _source.GetEnumerator();

                    case StateType.Cached:
                        return _cache.GetEnumerator();

                    default:
                        throw new ArgumentOutOfRangeException("_state");
                }
            }

            private IEnumerator<T> DoCache()
            {
                var collection = _source as ICollection<T>;

                if (collection != null)
                {
                    CacheCollection(collection);
                    return _cache.GetEnumerator();
                }

                _state = StateType.Caching;

                return new CachingEnumerator(this);
            }
            
            private class CachingEnumerator : IEnumerator<T>
            {
                public CachingEnumerator(CachingEnumerable<T> owner)
                {
                    _owner = owner;
                    // The cache is set on the owner as soon as the enumerator is created, so the
                    // owner's Contains and Count can see a partly filled cache while caching is in
                    // progress.
                    _owner._cache = _cache = new ChunkedList<T>();
                    _source = owner._source.GetEnumerator();
                }

                public T Current
                {
                    get
                    {
                        return _source.Current;
                    }
                }

                public void Dispose()
                {
                    // A pass abandoned before the end throws away its partial cache, so the next
                    // enumeration caches again. After a full pass the state is Cached and the
                    // cache is kept.
                    if (_owner._state == StateType.Caching)
                    {
                        _owner._cache = null;
                        _owner._state = StateType.New;
                    }

                    _source.Dispose();
                }

                object IEnumerator.Current
                {
                    get { return Current; }
                }

                public bool MoveNext()
                {
                    var next = _source.MoveNext();

                    if (next)
                    {
                        _cache.Add(_source.Current);
                        return next;
                    }

                    if (_owner._state == StateType.Caching)
                    {
                        _owner._state = StateType.Cached;
                    }

                    return next;
                }

                public void Reset()
                {
                    // Restarts the source and empties the cache only while this pass is still the
                    // one filling it.
                    if (_owner._state == StateType.Caching)
                    {
                        _source.Reset();
                        _cache.Clear();
                    }
                }

                private readonly IEnumerator<T> _source;
                private readonly CachingEnumerable<T> _owner;
                private readonly ChunkedList<T> _cache;
            }

            private void CacheCollection(ICollection<T> collection)
            {
                // Copies the collection once, so later changes to the source collection are not
                // seen until InvalidateCache is called.
                var cache = new T[collection.Count];

                collection.CopyTo(cache, 0);

                _cache = cache;
                _state = StateType.Cached;
            }

            private enum StateType : short
            {
                New = 0,
                Caching = 1,
                Cached = 2
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            public void Add(T item)
            {
                throw new NotSupportedException();
            }

            public void Clear()
            {
                throw new NotSupportedException();
            }

            public bool Contains(T item)
            {
                 // Searches the cache even when it is only partly filled during caching, so an
                 // item not yet read counts as absent.
                 if (_cache != null)
                    return _cache.Contains(item);

                var equalityComparer = EqualityComparer<T>.Default;

                using (var iter = GetEnumerator())
                {
                    var found = false;
                    while (iter.MoveNext())
                    {
                        if (equalityComparer.Equals(item, iter.Current))
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                        return false;

                    // Reads the rest of the sequence, so the cache is completed and the state
                    // becomes Cached.
                    while (iter.MoveNext()) { }

                    return true;
                }
            }

            public void CopyTo(T[] array, int arrayIndex)
            {
                CopyTo((Array)array, arrayIndex);
            }

            public void CopyTo(Array array, int arrayIndex)
            {
                // Reading Count first makes sure the cache is filled before the copy.
                var count = this.Count;

                CollectionExtensions.CheckCopyToArgs(array, arrayIndex, count);

                if (count == 0)
                    return;

                ((ICollection)_cache).CopyTo(array, arrayIndex);
            }

            public int Count
            {
                get
                {
                    if (_cache != null)
                        return _cache.Count;

                    var collection = _source as ICollection<T>;

                    if (collection != null)
                    {
                        CacheCollection(collection);
                        return _cache.Count;
                    }

                    // Counting enumerates the source once through a caching enumerator, so it also
                    // fills the cache.
                    _state = StateType.Caching;
                    var count = 0;

                    using (var cachingEnumerator = new CachingEnumerator(this))
                    {
                        while (cachingEnumerator.MoveNext())
                            count++;
                    }

                    // Set explicitly because the caching enumerator is disposed here, and a state
                    // still at Caching would make disposal discard the cache.
                    _state = StateType.Cached;
                    return count;
                }
            }

            public bool IsReadOnly
            {
                get { return true; }
            }

            public bool Remove(T item)
            {
                throw new NotSupportedException();
            }
        }

        private class EnumerableWrapper<T> : IEnumerable<T>
        {
            private readonly Func<IEnumerator<T>> _source;

            public EnumerableWrapper(Func<IEnumerator<T>> source)
            {
                _source = source;
            }

            public IEnumerator<T> GetEnumerator()
            {
                return _source();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return _source();
            }
        }

        private class ConcatEnumerator<T> : IEnumerator<T>
        {
            private readonly IEnumerator<T> _first;
            private readonly IEnumerator<T> _second;
            private IEnumerator<T> _current;

            public ConcatEnumerator(IEnumerator<T> first, IEnumerator<T> second)
            {
                _first = first;
                _second = second;
                _current = _first;
            }

            public void Dispose()
            {
                _first.Dispose();
                _second.Dispose();
            }

            public bool MoveNext()
            {
                if (_current.MoveNext())
                    return true;

                // Once the second enumerator is exhausted, further calls return false and do not
                // go back to the first.
                if (_current == _second)
                    return false;

                _current = _second;

                return _current.MoveNext();
            }

            /// <summary>
            /// Resets the first enumerator, and also the second if it has already been reached,
            /// then starts again from the first.
            /// </summary>
            public void Reset()
            {
                if (_current == _first)
                {
                    _first.Reset();
                    return;
                }

                _second.Reset();
                _current = _first;
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public T Current
            {
                get { return _current.Current; }
            }
        }
    }
}
