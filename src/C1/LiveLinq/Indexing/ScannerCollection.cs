namespace C1.LiveLinq.Indexing
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq.Expressions;
    using System.Reflection;
    using C1.LiveLinq.Expressions;
    using C1.LiveLinq.Indexing.Search;

    /// <summary>
    ///     Abstract base for index collections.
    /// </summary>
    /// <typeparam name="T">Item type of the wrapped collection.</typeparam>
    public abstract class ScannerCollection<T> : ICollection<IIndexScanner<T>>, IIndexRemover<T>
    {
        /// <summary>
        /// Shared instance for sources that keep no indexes; every lookup misses, Count is 0 and
        /// removals return false, so callers need no null check.
        /// </summary>
        internal static readonly ScannerCollection<T> Empty = new EmptyScannerCollection();

        /// <summary>
        /// Handle to the private generic AddLateBound, resolved once per closed T; it is closed
        /// over the key type at run time when only an untyped LambdaExpression is available.
        /// </summary>
        private static readonly RuntimeMethodHandle addLateBoundMethod = typeof(ScannerCollection<T>)
                    .GetMethod("AddLateBound", BindingFlags.Instance | BindingFlags.NonPublic).MethodHandle;

        /// <summary>
        /// Bumped on every add, remove or forwarded sub-index change, so a reader can tell whether
        /// the set of indexes moved since it last looked.
        /// </summary>
        private int changeCount;

        internal ScannerCollection()
        {
        }

        internal int ChangeCount
        {
            get { return this.changeCount; }
            set { this.changeCount = value; }
        }

        /// <summary>
        /// Only IndexCollection returns true; the empty collection keeps this false so callers can
        /// skip index-based planning.
        /// </summary>
        internal virtual bool IsIndexed
        {
            get { return false; }
        }

        internal abstract IIndexScanner<T> FindScanner(LambdaExpression keySelector);

        /// <summary>
        ///     Searches the index with the given key selector and returns it, or <b>null</b> if none is found.
        /// </summary>
        /// <returns>Either an index, or <b>null</b>.</returns>
        public IIndexScanner<T> Find(LambdaExpression keySelector)
        {
            return this.FindScanner(keySelector);
        }

        /// <summary>
        ///     The generic version of <see cref="Find(LambdaExpression)"/>.
        /// </summary>
        /// <returns>The existing index or <b>null</b>.</returns>
        public IIndexScanner<T, TKey> Find<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            // Cast assumes any index found for an Expression<Func<T, TKey>> was built with the
            // same TKey, which holds because lookups compare the whole expression tree including
            // its result type.
            return (IIndexScanner<T, TKey>)FindScanner(keySelector);
        }

        /// <summary>
        /// The base refuses to create indexes; only IndexCollection overrides this, so adding to
        /// the empty collection throws NotSupportedException.
        /// </summary>
        internal virtual IIndexScanner<T, TKey> GetOrAddScanner<TKey>(
            Function<T, TKey> keySelector,
            bool keyIsUnique,
            bool onlyOnce,
            IndexingAlgorithm algorithm,
            CultureInfo locale,
            out bool created)
        {
            throw new NotSupportedException();
        }

        internal IIndexScanner<T, TKey> ResolveScanner<TKey>(
            Function<T, TKey> keySelector,
            bool keyIsUnique,
            bool onlyOnce,
            IndexingAlgorithm algorithm,
            CultureInfo locale,
            out bool created)
        {
            // Null checks run here so every typed Add overload fails fast before reaching an
            // override.
            Argument.NotNull(keySelector, "keySelector");
            Argument.NotNull(locale, "locale");

            return this.GetOrAddScanner(keySelector, keyIsUnique, onlyOnce, algorithm, locale, out created);
        }

        /// <summary>
        /// Implicit index: non-unique, not exclusive, current culture, and the algorithm picked
        /// from the expression itself.
        /// </summary>
        internal IIndexScanner<T, TKey> CreateDefaultScanner<TKey>(Function<T, TKey> keySelector)
        {
            bool created;
            return this.ResolveScanner(
                keySelector,
                false,
                false,
                IndexedQueryExtensions.GetIndexingAlgorithm(keySelector.Expression, false),
                CultureInfo.CurrentCulture,
                out created);
        }

        /// <summary>
        /// Returns null on a miss unless makeImplicit is true, in which case a non-unique index is
        /// built on demand.
        /// </summary>
        internal IIndexScanner<T, TKey> FindOrCreateScanner<TKey>(Function<T, TKey> keySelector, bool makeImplicit)
        {
            var result = Find<TKey>(keySelector.Expression);

            // didn't find a match?
            if (result == null && makeImplicit)
            {
                // ...make a non-unique one
                result = CreateDefaultScanner(keySelector);
            }

            return result;
        }

        /// <summary>
        ///     Adds an index based on the given key selector, reusing an existing one if possible, and returns it.
        /// </summary>
        public IIndexScanner<T, TKey> Add<TKey>(
            Expression<Func<T, TKey>> keySelector, bool keyIsUnique, bool onlyOnce, IndexingAlgorithm algorithm, CultureInfo locale)
        {
            bool created;
            return this.ResolveScanner(Lambda.ToFunc(keySelector), keyIsUnique, onlyOnce, algorithm, locale, out created);
        }

        /// <summary>
        ///     Adds an index based on the given key selector, reusing an existing one if possible, and returns it.
        /// </summary>
        public IIndexScanner<T, TKey> Add<TKey>(
            Expression<Func<T, TKey>> keySelector, bool keyIsUnique, bool onlyOnce, CultureInfo locale)
        {
            // With no algorithm given, it is derived from the selector and the uniqueness flag.
            return this.Add(
                keySelector, keyIsUnique, onlyOnce, IndexedQueryExtensions.GetIndexingAlgorithm(keySelector, keyIsUnique), locale);
        }

        /// <summary>
        ///     Adds an index based on the given key selector, reusing an existing one if possible, and returns it.
        /// </summary>
        public IIndexScanner<T, TKey> Add<TKey>(Expression<Func<T, TKey>> keySelector, bool keyIsUnique, bool onlyOnce)
        {
            return this.Add(keySelector, keyIsUnique, onlyOnce, CultureInfo.CurrentCulture);
        }

        /// <summary>
        ///     Adds an index based on the given key selector, reusing an existing one if possible, and returns it.
        /// </summary>
        public IIndexScanner<T, TKey> Add<TKey>(Expression<Func<T, TKey>> keySelector, bool keyIsUnique)
        {
            return this.Add(keySelector, keyIsUnique, false);
        }

        /// <summary>
        ///     Adds an index based on the given key selector, reusing an existing one if possible, and returns it.
        /// </summary>
        public IIndexScanner<T, TKey> Add<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            return this.Add(keySelector, false);
        }

        /// <summary>
        /// Reached only through reflection from AddLateBoundScanner; renaming it or changing its
        /// parameter list breaks the name lookup and the argument array there.
        /// </summary>
        private IIndexScanner<T, TKey> AddLateBound<TKey>(
            Expression<Func<T, TKey>> keySelector,
            bool keyIsUnique,
            bool onlyOnce,
            IndexingAlgorithm algorithm,
            CultureInfo locale,
            out bool created)
        {
            return this.GetOrAddScanner(Lambda.ToFunc(keySelector), keyIsUnique, onlyOnce, algorithm, locale, out created);
        }

        /// <summary>
        ///     Adds an index based on the given key selector, reusing an existing one if possible, and returns it.
        /// </summary>
        public IIndexScanner<T> Add(
            LambdaExpression keySelector, bool keyIsUnique, bool onlyOnce, IndexingAlgorithm algorithm, CultureInfo locale)
        {
            bool created;
            // The created flag is dropped; public callers only get the index, whether new or
            // reused.
            return this.AddLateBoundScanner(keySelector, keyIsUnique, onlyOnce, algorithm, locale, out created);
        }

        public bool Contains(LambdaExpression keySelector)
        {
            return this.Find(keySelector) != null;
        }

        public bool Contains<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            return this.Find(keySelector) != null;
        }

        /// <summary>
        /// Indexes are added and removed by key selector, never by handing in an instance through
        /// ICollection.
        /// </summary>
        bool ICollection<IIndexScanner<T>>.Remove(IIndexScanner<T> item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        ///     Removes an index associated with the given key selector expression.
        /// </summary>
        /// <returns>True if an index was removed, false otherwise.</returns>
        public bool Remove<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            return this.Remove((LambdaExpression)keySelector);
        }

        #region IIndexRemover Members

        bool IIndexRemover<T>.Remove(IndexDefinition<T> definition)
        {
            return RemoveDefinition(definition);
        }

        #endregion

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Raised after the collection has changed, so handlers see the new state.
        /// </summary>
        internal void NotifyChanged(IndexDefinition<T> definition, ChoiceKind changeType)
        {
            OnChanged(new IndexChangeEventArgs<T>(changeType, definition));
        }

        internal event EventHandler<IndexChangeEventArgs<T>> IndexChanged;

        internal virtual void OnChanged(IndexChangeEventArgs<T> e)
        {
            // Copied to a local so a handler unsubscribing between the null test and the call
            // cannot cause a NullReferenceException.
            EventHandler<IndexChangeEventArgs<T>> h = this.IndexChanged;

            if (h != null)
            {
                h(this, e);
            }
        }

        bool ICollection<IIndexScanner<T>>.Contains(IIndexScanner<T> scanner)
        {
            return ContainsScanner(scanner);
        }

        void ICollection<IIndexScanner<T>>.CopyTo(IIndexScanner<T>[] array, int arrayIndex)
        {
            // Validates array, offset and room for Count items before any element is written.
            CollectionExtensions.CheckCopyToArgs(array, arrayIndex, this.Count);

            // nothing to copy?
            if (Count == 0)
            {
                return;
            }

            foreach (var item in this)
            {
                array[arrayIndex++] = item;
            }
        }

        /// <summary>
        /// Read-only through ICollection because Add throws; removal is still allowed by the typed
        /// Remove methods.
        /// </summary>
        bool ICollection<IIndexScanner<T>>.IsReadOnly
        {
            get { return true; }
        }

        void ICollection<IIndexScanner<T>>.Add(IIndexScanner<T> item)
        {
            throw new NotSupportedException();
        }

        #region Dispatchers

        /// <summary>
        ///     Gets an index from this collection based on the specified key selector expression.
        /// </summary>
        internal IIndexScanner<T> AddLateBoundScanner(LambdaExpression keySelector, bool keyIsUnique, bool onlyOnce, IndexingAlgorithm algorithm, CultureInfo locale, out bool created)
        {
            Argument.NotNull(keySelector, "keySelector");
            Argument.NotNull(algorithm, "algorithm");
            Argument.NotNull(locale, "locale");

            // The handle is resolved against the closed ScannerCollection<T> type handle, which a
            // generic type's method needs to get the right instantiation back.
            var method = MethodBase.GetMethodFromHandle(addLateBoundMethod, typeof(ScannerCollection<T>).TypeHandle) as MethodInfo;
            // The key type is taken from the lambda body, so for x => x.Name the call becomes
            // AddLateBound<string>.
            var mi = method.MakeGenericMethod(keySelector.Body.Type);
            // The last slot stands for the out parameter; Invoke writes the created flag back into
            // it, which is read afterwards.
            object[] a = new object[] { keySelector, keyIsUnique, onlyOnce, algorithm, locale, false };
            // Exceptions thrown inside the invoked method arrive wrapped in
            // TargetInvocationException.
            var result = mi.Invoke(this, a) as IIndexScanner<T>;
            created = (bool)a[5];
            return result;
        }

        /// <summary>
        /// The index with the key selector; one is built when there is none.
        /// </summary>
        internal IIndexScanner<T> FindOrCreateDefault(LambdaExpression keySelector)
        {
            return this.Find(keySelector) ?? this.CreateLateBoundScanner(keySelector);
        }

        internal IIndexScanner<T> CreateLateBoundScanner(LambdaExpression keySelector)
        {
            bool created;
            return AddLateBoundScanner(keySelector, false, false, IndexedQueryExtensions.GetIndexingAlgorithm(keySelector, false),
                CultureInfo.CurrentCulture, out created);
        }

        #endregion

        #region ICollection<IIndexScanner<T>> Members

        /// <summary>
        ///     In non-indexed collections this always returns 0.
        /// </summary>
        public abstract int Count
        {
            get;
        }

        #endregion

        #region IEnumerable<IIndexScanner<T>> Members

        /// <remarks>
        ///     In non-indexed collections this always returns an empty enumerator.
        /// </remarks>
        public abstract IEnumerator<IIndexScanner<T>> GetEnumerator();
        #endregion

        /// <summary>
        ///     Removes all indexes in this collection.
        /// </summary>
        public abstract void Clear();

        #region Dispatchers

        internal abstract bool ContainsScanner(IIndexScanner<T> scanner);

        /// <summary>
        ///     Removes an index associated with the given key selector expression.
        /// </summary>
        /// <returns>True if an index was removed, false otherwise.</returns>
        /// <remarks>
        ///     In non-indexed collections this always returns false.
        /// </remarks>
        public abstract bool Remove(LambdaExpression keySelector);

        internal abstract bool RemoveDefinition(IndexDefinition<T> definition);

        #endregion

        /// <summary>
        /// Null object for non-indexed sources; Clear does nothing and all queries report empty.
        /// </summary>
        private class EmptyScannerCollection : ScannerCollection<T>
        {
            internal override IIndexScanner<T> FindScanner(LambdaExpression keySelector)
            {
                return null;
            }

            public override IEnumerator<IIndexScanner<T>> GetEnumerator()
            {
                return EmptyEnumerator<IIndexScanner<T>>.Instance;
            }

            internal override bool ContainsScanner(IIndexScanner<T> scanner)
            {
                return false;
            }

            public override int Count
            {
                get { return 0; }
            }

            public override void Clear()
            {
            }

            public override bool Remove(LambdaExpression keySelector)
            {
                return false;
            }

            internal override bool RemoveDefinition(IndexDefinition<T> definition)
            {
                return false;
            }
        }
    }
}
