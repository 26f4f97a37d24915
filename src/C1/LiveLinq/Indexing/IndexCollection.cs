namespace C1.LiveLinq.Indexing
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Linq.Expressions;
    using C1.LiveLinq.Expressions;
    using C1.LiveLinq.Indexing.Search;

    /// <summary>
    ///     A concrete <b>ScannerCollection</b> implementation, indexed (hence the name).
    /// </summary>
    /// <typeparam name="T">Item type of the wrapped collection.</typeparam>
    public class IndexCollection<T> : ScannerCollection<T>, IDictionary<LambdaExpression, Index<T>>, ICollection<IIndexScanner<T>>, IValidatable
    {
        /// <summary>
        /// Keys are compared by tree structure with parameters matched by position, so x =&gt; x.Id
        /// and y =&gt; y.Id map to the same index.
        /// </summary>
        private readonly Dictionary<LambdaExpression, Index<T>> Index = new Dictionary<LambdaExpression, Index<T>>(
            new ExpressionEqualityComparer(ExpressionComparisonOptions.ParametersByIndex));
        /// <summary>
        /// The source handed to every index this collection creates; it must not be null.
        /// </summary>
        private readonly IObservableSource<T> parent;

        public IndexCollection(IObservableSource<T> source)
        {
            Argument.NotNull(source, "source");
            this.parent = source;
        }
        
        /// <inheritdoc/>
        internal override bool IsIndexed
        {
            get { return true; }
        }

        #region Add

        internal override IIndexScanner<T, TKey> GetOrAddScanner<TKey>(
            Function<T, TKey> keySelector,
            bool keyIsUnique,
            bool onlyOnce,
            IndexingAlgorithm algorithm,
            CultureInfo locale,
            out bool created)
        {
            Argument.NotNull(keySelector, "keySelector");
            Argument.NotNull(algorithm, "algorithm");
            Argument.NotNull(locale, "locale");

            // Stays false on the reuse path and on failure, and is set true only after a new index
            // is built.
            created = false;

            Index<T> result;

            // found one?
            if (Index.TryGetValue(keySelector.Expression, out result))
            {
                // user wants a new one?
                if (onlyOnce)
                {
                    // oops, already exists - bye bye
                    throw ExceptionHelper.CreateDuplicateKeyException(keySelector.Expression);
                }

                // we can safely cast this
                return (Index<T, TKey>)result;
            }

            // nope, create one
            var scanner = algorithm.CreateIndexCore<T, TKey>(this.parent, keySelector, keyIsUnique, locale);
            // Set before attaching; if attaching throws, the out value is never seen by the
            // caller.
            created = true;

            this.AttachIndex(scanner);

            return scanner;
        }

        internal void AttachIndex<TKey>(Index<T, TKey> index)
        {
            try
            {
                // Dictionary.Add throws ArgumentException on a duplicate key, translated here into
                // the library's own index-exists error.
                this.Index.Add(index.KeyFunction.Expression, index);
            }
            catch (ArgumentException)
            {
                throw ExceptionHelper.CreateDuplicateKeyException(index.KeyFunction.Expression);
            }

            // Subscribed only after a successful insert, so a rejected duplicate leaves no handler
            // behind.
            this.Subscribe(index);

            ChangeCount++;

            // Primary marks an added index; removals report Secondary.
            NotifyChanged(index, ChoiceKind.Primary);
        }

        #region Explicitly Adds and Returns an Index

        /// <summary>
        ///     Adds (possibly implicitly) an index based on the given key selector, reusing an existing one,
        ///     if possible and returns it.
        /// </summary>
        /// <param name="keySelector">Key selector.</param>
        /// <returns>
        ///     If another index with the same key selector existed, that index is returned - otherwise
        ///     a new one is created, added, and returned.
        /// </returns>
        public new Index<T, TKey> Add<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            // The base returns an index taken from this dictionary or just created by an algorithm
            // here, so the cast to Index<T, TKey> holds.
            return (Index<T, TKey>)base.Add(keySelector);
        }

        /// <overloads>Explicitly adds and returns an index.</overloads>
        /// <summary>
        ///     Explicitly adds and returns an index.
        /// </summary>
        /// <param name="keySelector">Parameter specifying index's key.</param>
        /// <param name="keyIsUnque">Parameter specifying whether index can contain duplicats.</param>
        /// <returns>Newly created index.</returns>
        public new Index<T, TKey> Add<TKey>(
            Expression<Func<T, TKey>> keySelector, bool keyIsUnque)
        {
            return (Index<T, TKey>)base.Add(keySelector, keyIsUnque);
        }

        #endregion // Explicitly

        #endregion // Add

        #region Change dispatchers

        private void Subscribe(IndexDefinition<T> definition)
        {
            definition.Changed += this.OnSubcollection_Changed;
        }

        private void Unsubscribe(IndexDefinition<T> definition)
        {
            definition.Changed -= this.OnSubcollection_Changed;
        }

        /// <summary>
        /// Changes inside an index are counted and re-raised as this collection's own, so listeners
        /// only subscribe here.
        /// </summary>
        private void OnSubcollection_Changed(object sender, IndexChangeEventArgs<T> args)
        {
            ChangeCount++;
            this.NotifyChanged(args.Definition, args.ChangeType);
        }

        /// <summary>
        /// Callers must take the entry out of the dictionary first; this only detaches the handler
        /// and announces the removal.
        /// </summary>
        private void InternalRemove(Index<T> index)
        {
            this.Unsubscribe(index);

            ChangeCount++;
            this.NotifyChanged(index, ChoiceKind.Secondary);
        }

        #endregion

        /// <inheritdoc/>
        public override bool Remove(LambdaExpression keySelector)
        {
            Index<T> index;
            if (!this.Index.TryGetValue(keySelector, out index))
            {
                return false;
            }

            // success, remove this index
            this.Index.Remove(keySelector);
            
            this.InternalRemove(index);

            return true;
        }

        #region ICollection and IDictionary members

        /// <summary>
        ///     Removes the given index if it belongs to this collection.
        /// </summary>
        public bool Remove(Index<T> index)
        {
            // Null is treated as not present, which lets RemoveDefinition pass a failed cast
            // straight through.
            if (index == null)
            {
                return false;
            }

            var key = index.KeySelector;

            var removeIndex = this.Find(key);

            // no such index?
            if (removeIndex == null)
            {
                return false;
            }

            // ReSharper disable PossibleUnintendedReferenceComparison
            if (index != removeIndex)
            {
                return false;
            }

            // ReSharper restore PossibleUnintendedReferenceComparison

            this.Index.Remove(index.KeySelector);
            this.InternalRemove(index);

            return true;
        }

        /// <inheritdoc/>
        bool ICollection<IIndexScanner<T>>.Remove(IIndexScanner<T> scanner)
        {
            Argument.NotNull(scanner, "scanner");

            var index = scanner as Index<T>;

            return index != null && this.Remove(index);
        }

        internal override bool RemoveDefinition(IndexDefinition<T> definition)
        {
            // A definition that is not an Index<T> becomes null from the cast and is reported as
            // not removed.
            return Remove(definition as Index<T>);
        }

        internal override IIndexScanner<T> FindScanner(LambdaExpression keySelector)
        {
            Argument.NotNull(keySelector, "keySelector");

            Index<T> result;
            // A miss leaves result null, the documented return for Find.
            Index.TryGetValue(keySelector, out result);
            return result;
        }

        /// <summary>
        ///     Searches the collection and returns the matching index or <b>null</b>.
        /// </summary>
        public new Index<T> Find(LambdaExpression keySelector)
        {
            return (Index<T>)FindScanner(keySelector);
        }

        /// <overloads>
        ///     Searches the collection and returns the matching index or <b>null</b>.
        /// </overloads>
        /// <summary>
        ///     Returns the first index with the given known expression tree structure,
        ///     or <b>null</b> if none is found.
        /// </summary>
        public new Index<T, TKey> Find<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            return (Index<T, TKey>)FindScanner(keySelector);
        }

        /// <summary>
        ///     Removes all indexes.
        /// </summary>
        public override void Clear()
        {
            // nothing to do?
            if (this.Index.Count == 0)
            {
                return;
            }

            // note: Remove modifies the underlying collection, thus we can't iterate
            // note: on the fly; the keys are copied first
            foreach (var key in this.Index.Keys.ToArray())
            {
                this.Remove(key);
            }
        }

        void ICollection<IIndexScanner<T>>.Clear()
        {
            Clear();
        }

        /// <summary>
        ///     Gets the number of Indexes in the collection.
        /// </summary>
        public override int Count
        {
            get { return Index.Count; }
        }

        /// <summary>
        ///     Performs a validation pass over the indexes in debug builds.
        /// </summary>
        [Conditional("DEBUG")]
        internal void Validate()
        {
            foreach (var t in Index.Values)
            {
            }
        }

        void IValidatable.Validate()
        {
        }

        /// <summary>
        ///     Returns an enumerator that can be used to traverse all indexes in the collection and
        ///     access their attributes (for query optimizer design and diagnosis purposes).
        /// </summary>
        /// <returns>An enumerator.</returns>
        public override IEnumerator<IIndexScanner<T>> GetEnumerator()
        {
            foreach (var t in this.Index.Values)
            {
                yield return t;
            }
        }

        IEnumerator<KeyValuePair<LambdaExpression, Index<T>>> IEnumerable<KeyValuePair<LambdaExpression, Index<T>>>.
            GetEnumerator()
        {
            return this.Index.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal override bool ContainsScanner(IIndexScanner<T> scanner)
        {
            Argument.NotNull(scanner, "scanner");

            var index = scanner as Index<T>;

            return index != null && this.Index.ContainsValue(index);
        }

        /// <summary>
        /// Routes to the explicit IDictionary Add, which always throws, so pairs cannot be inserted
        /// this way.
        /// </summary>
        void ICollection<KeyValuePair<LambdaExpression, Index<T>>>.Add(KeyValuePair<LambdaExpression, Index<T>> pair)
        {
            ((IDictionary<LambdaExpression, Index<T>>)this).Add(pair.Key, pair.Value);
        }

        bool ICollection<KeyValuePair<LambdaExpression, Index<T>>>.Contains(KeyValuePair<LambdaExpression, Index<T>> pair)
        {
            return ((ICollection<KeyValuePair<LambdaExpression, Index<T>>>)this.Index).Contains(pair);
        }

        void ICollection<KeyValuePair<LambdaExpression, Index<T>>>.CopyTo(KeyValuePair<LambdaExpression, Index<T>>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<LambdaExpression, Index<T>>>)this.Index).CopyTo(array, arrayIndex);
        }

        bool ICollection<KeyValuePair<LambdaExpression, Index<T>>>.IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Removes only when both key and index match; the entry goes before the notification, as
        /// in the other Remove paths.
        /// </summary>
        bool ICollection<KeyValuePair<LambdaExpression, Index<T>>>.Remove(KeyValuePair<LambdaExpression, Index<T>> pair)
        {
            if (((ICollection<KeyValuePair<LambdaExpression, Index<T>>>)this.Index).Remove(pair))
            {
                InternalRemove(pair.Value);
                return true;
            }
            return false;
        }

        void IDictionary<LambdaExpression, Index<T>>.Add(LambdaExpression key, Index<T> value)
        {
            throw new NotSupportedException();
        }

        bool IDictionary<LambdaExpression,Index<T>>.ContainsKey(LambdaExpression keySelector)
        {
            return this.Index.ContainsKey(keySelector);
        }

        ICollection<LambdaExpression> IDictionary<LambdaExpression,Index<T>>.Keys
        {
            get
            {
                return this.Index.Keys;
            }
        }

        /// <summary>
        /// Goes through Find, so a null key throws instead of returning false.
        /// </summary>
        bool IDictionary<LambdaExpression,Index<T>>.TryGetValue(LambdaExpression keySelector, out Index<T> index)
        {
            index = this.Find(keySelector);
            return index != null;
        }

        ICollection<Index<T>> IDictionary<LambdaExpression,Index<T>>.Values
        {
            get
            {
                return this.Index.Values;
            }
        }

        /// <inheritdoc/>
        public Index<T> this[LambdaExpression key]
        {
            // Throws KeyNotFoundException for an unknown selector, unlike Find, which returns
            // null.
            get { return this.Index[key]; }
        }

        Index<T> IDictionary<LambdaExpression, Index<T>>.this[LambdaExpression key]
        {
            get { return this[key]; }
            set { throw new NotSupportedException(); }
        }

        #endregion
    }
}
