/*
 * Provides sorting, binary-search and merge helpers for sorted lists and arrays. QuickSort sorts
 * an IList in place. The binary searches return either the index of an item that compares equal or
 * the bitwise complement of the insertion point. The insert-position, lookup and reposition
 * helpers build on that convention to keep a list sorted as its items change. MergeJoin sorts two
 * sources by key and walks them together to pair items with equal keys. The grouping methods
 * bucket items by key in a GroupDictionary and read the buckets back in order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using C1.LiveLinq.Comparers;

namespace C1.LiveLinq
{
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public static class Algorithms
    {
        public static void QuickSort<T>(this IList<T> list)
        {
            // Uses Comparer<T>.Default, so the items must have a default ordering for the
            // comparisons to succeed.
            list.QuickSort(Comparer<T>.Default);
        }
        public static void QuickSort<T>(this IList<T> list, IComparer<T> comparer)
        {
            Argument.NotNull(list, "list");
            Argument.NotNull(comparer, "comparer");

			// Lists of zero or one item are already sorted; returning here also keeps
			// QuickSortRange from being called with right = -1.
			if (list.Count < 2)
                return;

            QuickSortRange(list, comparer, 0, list.Count - 1);
        }

        /// <summary>
        /// Sorts the inclusive range [left, right] in place. The pivot value is read once before
        /// partitioning, so swaps that move the pivot's slot do not change what is compared
        /// against. The sort is not stable: items that compare equal can trade places.
        /// </summary>
        internal static void QuickSortRange<T>(this IList<T> list, IComparer<T> comparer, int left, int right)
        {
            // based on Hoare partition scheme

            if (left == right)
                return;

            int i = left, j = right;
            // Finds the middle index without forming left + right, which could overflow; e.g. left
            // 4 and right 9 give 4 + (5 >> 1) = 6.
            int pivotIndex = i + ((j - i) >> 1);
            T pivot = list[pivotIndex];

            while (i < j)
            {
                // Both scans also stop on items equal to the pivot, so a run of equal keys is
                // split between the two sides instead of all landing on one side.
                while (comparer.Compare(list[i], pivot) < 0)
                    i++;
                while (comparer.Compare(list[j], pivot) > 0)
                    j--;
                // Swapping the out-of-place pair and stepping past both keeps every item before i
                // no greater than the pivot and every item after j no smaller.
                if (i <= j)
                {
                    var temp = list[i];
                    list[i] = list[j];
                    list[j] = temp;

                    i++; j--;
                }
            }

            // A side is recursed into only while it still spans at least two positions.
            if (left < j)
                QuickSortRange(list, comparer, left, j);
            if (i < right)
                QuickSortRange(list, comparer, i, right);
        }

        /// <summary>
        /// Buffers and sorts the whole source in one pass of enumeration. Callers use count, not
        /// array.Length, as the number of items.
        /// </summary>
        private static void Sort<T>(this IEnumerable<T> source, IComparer<T> comparer, out T[] array, out int count)
        {
            var buffer = new ItemBuffer<T>(source);
            buffer.Sort(comparer);
            array = buffer.Items;
            count = buffer.Count;
        }

        /// <summary>
        /// Turns a search result into a position. An exact match gives its own index, so an equal
        /// item would go before it, and a miss gives back the complemented insertion point. E.g.
        /// searching 4 in [1, 3, 5] yields ~2, so the position is 2.
        /// </summary>
        internal static int FindInsertPosition<T>(this T[] array, int index, int count, IComparer<T> comparer, T item)
        {
            var pos = BinarySearchIndex(array, index, count, comparer, item);
            if (pos < 0)
                pos = ~pos;
            return pos;
        }

        /// <summary>
        /// Searches the sorted slice array[index .. index + count - 1]. With duplicates, the index
        /// of any equal item may be returned, not necessarily the first.
        /// </summary>
        internal static int BinarySearchIndex<T>(this T[] array, int index, int count, IComparer<T> comparer, T item)
        {
            Debug.Assert(array.Length > 0);

            // In an empty range the only insertion point is index itself.
            if (count < 1) return ~index;

            var low = index;
            var high = index + count - 1;
            // Checking the last element first lets an item past the end, such as one appended in
            // order, return without entering the loop. E.g. 7 against [1, 3, 5] is greater than 5,
            // so ~3 is returned.
            var comparison = comparer.Compare(item, array[high]);
            if (comparison > 0)
            {
                return ~(high + 1);
            }

            do
            {
                var middle = low + ((high - low) >> 1);
                comparison = comparer.Compare(item, array[middle]);
                if (comparison == 0)
                {
                    return middle;
                }
                if (comparison > 0)
                    low = middle + 1;
                else
                    high = middle - 1;
            } while (low <= high);
            // low is now the first position whose item is greater than the search item. Trace for
            // 4 in [1, 3, 5]: middle 1 (4 > 3, so low becomes 2), then middle 2 (4 < 5, so high
            // becomes 1), the loop ends, and the result is ~2 = -3.
            return ~low;
        }

        internal static int FindInsertIndex<T>(this IList<T> list, T item)
        {
            return BinarySearchForInsert(list, Comparer<T>.Default, item);
        }

        /// <summary>
        /// Returns a position in [0, Count] at which item keeps the list in order. The list must
        /// already be sorted by the same comparer.
        /// </summary>
        public static int BinarySearchForInsert<T>(this IList<T> list, IComparer<T> comparer, T item)
        {
            return FindInsertIndexWithComparer(list, 0, list.Count, comparer, item);
        }

        internal static int FindInsertIndexWithComparer<T>(this IList<T> list, int index, int count, IComparer<T> comparer, T item)
        {
            var pos = list.BinarySearchRangeWithComparer(index, count, comparer, item);
            if (pos < 0)
                pos = ~pos;
            return pos;
        }

        /// <summary>
        /// Searches a list sorted ascending by keySelector under Comparer&lt;TKey&gt;.Default. The
        /// result follows the same index-or-complement convention as the other searches.
        /// </summary>
        public static int BinarySearch<T, TKey>(this IList<T> list, TKey key, Func<T, TKey> keySelector)
        {
            var comparer = Comparer<TKey>.Default;

            // The key is passed first, so a positive comparison means the key lies after the
            // element and the search moves right.
            return BinarySearchByComparison(list, 0, list.Count, x => comparer.Compare(key, keySelector(x)));
        }

        internal static int BinarySearchItem<T>(this IList<T> list, IComparer<T> comparer, T item)
        {
            return BinarySearchRangeWithComparer(list, 0, list.Count, comparer, item);
        }

        internal static int BinarySearchRangeWithComparer<T>(this IList<T> list, int index, int count, IComparer<T> comparer, T item)
        {
            return BinarySearchByComparison(list, index, count, x => comparer.Compare(item, x));
        }

        /// <summary>
        /// Same algorithm as BinarySearchIndex, but over an IList, with a one-argument comparison
        /// that gives the sign of the sought key relative to the element passed in.
        /// </summary>
        internal static int BinarySearchByComparison<T>(this IList<T> list, int index, int count, Func<T, int> comparer)
        {
            if (count < 1) return ~index;
            var low = index;
            var high = index + count - 1;
            var comparison = comparer(list[high]);
            if (comparison > 0)
            {
                return ~(high + 1);
            }

            do
            {
                var middle = low + ((high - low) >> 1);
                comparison = comparer(list[middle]);
                if (comparison == 0)
                {
                    return middle;
                }
                if (comparison > 0)
                    low = middle + 1;
                else
                    high = middle - 1;
            } while (low <= high);
            return ~low;
        }

        internal static int IndexOfItem<T>(this IList<T> list, IComparer<T> comparer, T item)
        {
            return list.IndexOfItemInRange(0, list.Count, comparer, item);
        }

        internal static int IndexOfItemInRange<T>(this IList<T> list, int index, int count, IComparer<T> comparer, T item)
        {
            return list.IndexOfItemWithEquality(index, count, comparer, item, EqualityComparer<T>.Default);
        }

        /// <summary>
        /// The comparer may treat distinct items as equal, so the binary search only lands
        /// somewhere in the run of items that compare equal. The run is scanned upward from that
        /// hit, then downward from just below it, returning the first position where
        /// equalityComparer matches; -1 means no match. E.g. A, B and C compare equal at positions
        /// 3..5 and the search for A hits 4: positions 4 and 5 fail, then 3 matches.
        /// </summary>
        internal static int IndexOfItemWithEquality<T>(this IList<T> list, int index, int count, IComparer<T> comparer, T item, IEqualityComparer<T> equalityComparer)
        {
            var pos = list.BinarySearchRangeWithComparer(index, count, comparer, item);
            if (pos < 0) return -1;
            var end = index + count;
            var up = pos;
            do
            {
                if (equalityComparer.Equals(list[up], item))
                    return up;
                ++up;
            } while (up < end && comparer.Compare(list[up], item) == 0);
            var down = pos - 1;
            while (down >= index && comparer.Compare(list[down], item) == 0)
            {
                if (equalityComparer.Equals(list[down], item))
                    return down;
                --down;
            }

            return -1;
        }

        /// <summary>
        /// Restores sorted order after the item at currentIndex changed, assuming every other item
        /// is still in order. Returns the item's index after the move.
        /// </summary>
        internal static int RepositionItem<T>(this IList<T> list, int currentIndex, IComparer<T> comparer)
        {
            var item = list[currentIndex];
            // If the item is still no less than its left neighbour and no greater than its right
            // one, it stays where it is.
            if ((currentIndex == 0 || comparer.Compare(item, list[currentIndex - 1]) >= 0) &&
                (currentIndex == list.Count - 1 || comparer.Compare(item, list[currentIndex + 1]) <= 0))
            {
                return currentIndex;
            }

            // Removing the item first means the search runs only over the other items, which are
            // in order, so the insertion point is correct when it goes back in.
            list.RemoveAt(currentIndex);
            var newIndex = BinarySearchForInsert(list, comparer, item);
            list.Insert(newIndex, item);
            return newIndex;
        }

        /// <summary>
        /// Inner join on keys that compare equal under keyComparer, giving one result per matching
        /// pair in ascending or descending key order. Each source is sorted again every time the
        /// result is enumerated.
        /// </summary>
        public static IEnumerable<TResult> MergeJoin<T1, T2, TKey, TResult>(
            this IEnumerable<T1> source1,
            IEnumerable<T2> source2,
            Func<T1, TKey> keySelector1,
            Func<T2, TKey> keySelector2,
            IComparer<TKey> keyComparer,
            bool ascending,
            Func<T1, T2, TResult> resultSelector)
        {
            // Note: keyComparer does not necessarily impose total ordering of sources.
            // In this case, the order of intervening items is implementation-defined.

            var itemComparer1 = keyComparer.Project(keySelector1);
            // The item comparers are built when the method is called, but the sources are not read
            // until the result is enumerated.
            var itemComparer2 = keyComparer.Project(keySelector2);

            return ascending ? MergeJoinAscending() : MergeJoinDescending();

            IEnumerable<TResult> MergeJoinAscending()
            {
                Sort(source1, itemComparer1, out var array1, out var array1Length);
                Sort(source2, itemComparer2, out var array2, out var array2Length);

                // With either side empty, no pair can match.
                if (array1Length == 0 || array2Length == 0)
                    yield break;

                var i = 0;
                var j = 0;

                while (true)
                {
                    var key1 = keySelector1(array1[i]);
                    var key2 = keySelector2(array2[j]);

                    var comparison = keyComparer.Compare(key1, key2);

                    // Steps whichever side holds the smaller key until the two keys compare equal.
                    // Running off the end of either array ends the join, since no later item can
                    // match.
                    while (comparison != 0)
                    {
                        if (comparison < 0)
                        {
                            if (++i >= array1Length)
                                yield break;
                            key1 = keySelector1(array1[i]);
                        }
                        else
                        {
                            if (++j >= array2Length)
                                yield break;
                            key2 = keySelector2(array2[j]);
                        }

                        comparison = keyComparer.Compare(key1, key2);
                    }

                    // move forward until keys no longer compare the same

                    var matchIndex2 = j;
                    // Pairs the current array1 item with every array2 item in the run of equal
                    // keys starting at j. j stays at the start of the run, so a following array1
                    // item with the same key pairs with the same run again. E.g. keys [1, 2, 2]
                    // and [2, 2, 3] give four results: each left 2 with both right 2s.
                    do
                    {
                        yield return resultSelector(array1[i], array2[matchIndex2]);
                    } while (++matchIndex2 < array2Length && keyComparer.Compare(key1, keySelector2(array2[matchIndex2])) == 0);

                    key1 = default(TKey);
                    // Only i advances; the next pass compares the new key1 with array2[j] and
                    // steps past the run if the key has moved on.
                    if (++i >= array1Length) yield break;
                }
            }

            // Mirror image of the ascending walk: it starts at the last items and moves toward
            // index 0. Results therefore come out in descending key order, and each run of array2
            // matches is paired from its last item backward.
            IEnumerable<TResult> MergeJoinDescending()
            {
                Sort(source1, itemComparer1, out var array1, out var array1Length);
                Sort(source2, itemComparer2, out var array2, out var array2Length);

                if (array1Length == 0 || array2Length == 0)
                    yield break;

                var i = array1Length - 1;
                var j = array2Length - 1;

                while (true)
                {
                    var key1 = keySelector1(array1[i]);
                    var key2 = keySelector2(array2[j]);

                    var comparison = keyComparer.Compare(key1, key2);

                    // In descending order the larger key is the one to step past.
                    while (comparison != 0)
                    {
                        if (comparison > 0)
                        {
                            if (--i < 0)
                                yield break;
                            key1 = keySelector1(array1[i]);
                        }
                        else
                        {
                            if (--j < 0)
                                yield break;
                            key2 = keySelector2(array2[j]);
                        }

                        comparison = keyComparer.Compare(key1, key2);
                    }

                    // move backward until keys no longer compare the same

                    var matchIndex2 = j;
                    do
                    {
                        yield return resultSelector(array1[i], array2[matchIndex2]);
                    } while (--matchIndex2 >= 0 && keyComparer.Compare(key1, keySelector2(array2[matchIndex2])) == 0);

                    key1 = default(TKey);
                    if (--i < 0) yield break;
                }
            }
        }

        /// <summary>
        /// Groups source items by key and yields one result per group, with each group's elements
        /// in source order. The argument checks run when the method is called because the iterator
        /// is a separate local function. Grouping waits for the first enumeration and buffers the
        /// whole source.
        /// </summary>
        public static IEnumerable<TResult> RBGroupBy<TKey, TElement, TSource, TResult>(
            this IEnumerable<TSource> source,
            Func<TSource, TKey> keySelector,
            Func<TSource, TElement> elementSelector,
            Order order,
            IComparer<TKey> keyComparer,
            Func<TKey, IEnumerable<TElement>, TResult> resultSelector)
        {
            Argument.NotNull(source, "source");
            Argument.NotNull(keySelector, "keySelector");
            Argument.NotNull(elementSelector, "elementSelector");

            return Implementation();

            IEnumerable<TResult> Implementation()
            {
                var list = new GroupDictionary<TKey, List<TElement>>(keyComparer);
                foreach (var item in source)
                {
                    // The entry's list is created the first time its Value is found null, and each
                    // element is then appended in source order.
                    var elem = list.GetOrAdd(keySelector(item)) as GroupEntry<TKey, List<TElement>>;
                    if (elem.Value == null)
                        elem.Value = new List<TElement>();
                    elem.Value.Add(elementSelector(item));
                }

                // Results are produced only after the whole source has been grouped.
                foreach (GroupEntry<TKey, List<TElement>> item in list.NodesInOrder(order))
                    yield return resultSelector(item.Key, item.Value);
            }
        }

        /// <summary>
        /// Gives each source1 item together with the source2 items sharing its key as one sequence.
        /// Both sources are bucketed by key on first enumeration, and the buckets are then walked
        /// together through Union in the chosen direction.
        /// </summary>
        public static IEnumerable<TResult> RBGroupMergeJoin<T1, T2, TKey, TResult>(
            this IEnumerable<T1> source1,
            IEnumerable<T2> source2,
            Func<T1, TKey> keySelector1,
            Func<T2, TKey> keySelector2,
            IComparer<TKey> keyComparer,
            bool ascending,
            Func<T1, IEnumerable<T2>, TResult> resultSelector)
        {
            var buckets1 = Buckets(keyComparer, source1, keySelector1);
            var buckets2 = Buckets(keyComparer, source2, keySelector2);
            var onlyKey2 = Enumerable.Empty<T2>();

            foreach (var groupingsPair in buckets1.Union(buckets2, ascending))
            {
                var items1 = (groupingsPair.Left as GroupEntry<TKey, List<T1>>).Value;
                // With no source2 bucket, the items get one shared empty sequence. Otherwise every
                // source1 item in the bucket receives the same List of source2 items.
                var items2 = groupingsPair.Right == null ? onlyKey2 : (groupingsPair.Right as GroupEntry<TKey, List<T2>>).Value;
                for (var i = 0; i < items1.Count; ++i)
                    yield return resultSelector(items1[i], items2);
            }
        }

        /// <summary>
        /// Buckets whole items under their keys, keeping source order within a bucket; used for
        /// both sides of RBGroupMergeJoin.
        /// </summary>
        private static GroupDictionary<TKey, List<TSource>> Buckets<TKey, TSource>(IComparer<TKey> comparer, IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var dic = new GroupDictionary<TKey, List<TSource>>(comparer);
            foreach (var item in source)
            {
                var grouping = dic.GetOrAdd(keySelector(item)) as GroupEntry<TKey, List<TSource>>;
                if (grouping.Value == null)
                    grouping.Value = new List<TSource>();
                grouping.Value.Add(item);
            }

            return dic;
        }
    }
}
