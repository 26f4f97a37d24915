using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using C1.LiveLinq.Indexing;

namespace C1.LiveLinq
{
    /// <summary>
    /// The result of OrderBy / OrderByDescending over an indexed source: the items sorted by the
    /// key, through an index on the key where the source has one.
    /// </summary>
    public sealed class Ordering<T> : IIndexedSource<T>
    {
        private Ordering(SourceBase<T> compiled)
        {
            Compiled = compiled;
        }

        /// <summary>
        /// The optimized query that yields the sorted items.
        /// </summary>
        internal SourceBase<T> Compiled { get; private set; }

        internal static Ordering<T> Create<TKey>(SourceBase<T> source, Expression<Func<T, TKey>> keySelector, bool ascending)
        {
            Argument.NotNull(source, "source");
            Argument.NotNull(keySelector, "keySelector");
            return new Ordering<T>(new OrderedSource<T>(source, new OrderKey<T, TKey>(keySelector, ascending)).GetOptimized());
        }

        /// <summary>
        /// The indexes of the sorted result.
        /// </summary>
        public ScannerCollection<T> Indexes
        {
            get { return Compiled.Indexes; }
        }

        /// <summary>
        /// Returns an enumerator over the sorted items.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return Compiled.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
