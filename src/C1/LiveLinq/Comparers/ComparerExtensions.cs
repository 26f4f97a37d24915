using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using C1.LiveLinq.Expressions;

namespace C1.LiveLinq.Comparers
{
    /// <summary>
    /// Builds comparers: the default one for a key type and culture, comparers of items by a key,
    /// reversed and composite comparers.
    /// </summary>
    internal static class ComparerExtensions
    {
        /// <summary>
        /// Strings compare by the rules of the culture, case-sensitively; other types by their
        /// default comparer.
        /// </summary>
        public static IComparer<T> GetDefaultComparer<T>(bool ascending, CultureInfo culture)
        {
            IComparer<T> comparer = typeof(T) == typeof(string)
                ? (IComparer<T>)StringComparer.Create(culture, false)
                : Comparer<T>.Default;
            return ascending ? comparer : comparer.Reverse();
        }

        /// <summary>
        /// The comparer of the keys an index built on <paramref name="keySelector" /> holds.
        /// </summary>
        public static IComparer<TKey> CreateKeyComparer<T, TKey>(Expression<Func<T, TKey>> keySelector, bool ascending, CultureInfo culture)
        {
            return GetDefaultComparer<TKey>(ascending, culture);
        }

        public static IComparer<TKey> CreateKeyComparer<T, TKey>(Expression<Func<T, TKey>> keySelector, CultureInfo culture)
        {
            return CreateKeyComparer(keySelector, true, culture);
        }

        /// <summary>
        /// Compares items by the keys the selector gives, in ascending order.
        /// </summary>
        public static IComparer<T> CreateItemComparer<T, TKey>(this Func<T, TKey> keySelector, CultureInfo culture)
        {
            return keySelector.CreateItemComparer(true, culture);
        }

        public static IComparer<T> CreateItemComparer<T, TKey>(this Func<T, TKey> keySelector, bool ascending, CultureInfo culture)
        {
            return GetDefaultComparer<TKey>(ascending, culture).Project(keySelector);
        }

        public static IComparer<T> CreateItemComparer<T, TKey>(this Function<T, TKey> keySelector, bool ascending, CultureInfo culture)
        {
            return keySelector.AsDelegate().CreateItemComparer(ascending, culture);
        }

        public static IComparer<T> Compare<T>(Comparison<T> comparison)
        {
            return Comparer<T>.Create(comparison);
        }

        /// <summary>
        /// Compares items by comparing their keys.
        /// </summary>
        public static IComparer<T> Project<T, TKey>(this IComparer<TKey> keyComparer, Func<T, TKey> keySelector)
        {
            return Comparer<T>.Create((x, y) => keyComparer.Compare(keySelector(x), keySelector(y)));
        }

        public static IComparer<T> Project<T, TKey>(this IComparer<TKey> keyComparer, Func<T, TKey> keySelector, bool ascending)
        {
            var comparer = keyComparer.Project(keySelector);
            return ascending ? comparer : comparer.Reverse();
        }

        public static IComparer<T> Reverse<T>(this IComparer<T> comparer)
        {
            return Comparer<T>.Create((x, y) => comparer.Compare(y, x));
        }

        /// <summary>
        /// Orders by the first comparer, and where it finds a tie, by the second.
        /// </summary>
        public static IComparer<T> Add<T>(this IComparer<T> comparer, IComparer<T> next)
        {
            return new CompositeComparer<T>(new[] { comparer, next });
        }

        public static bool Equal<T>(IComparer<T> comparer, T x, T y)
        {
            return comparer.Compare(x, y) == 0;
        }

        /// <summary>
        /// Compares by each sub-comparer in turn; the first that finds a difference decides.
        /// </summary>
        internal sealed class CompositeComparer<T> : IComparer<T>
        {
            /// <summary>
            /// Open to the owner, which swaps sub-comparers in place when the culture changes.
            /// </summary>
            internal readonly IComparer<T>[] _subComparers;

            public CompositeComparer(IComparer<T>[] subComparers)
            {
                _subComparers = subComparers;
            }

            public int Compare(T x, T y)
            {
                foreach (var comparer in _subComparers)
                {
                    var result = comparer.Compare(x, y);
                    if (result != 0)
                        return result;
                }
                return 0;
            }
        }
    }
}
