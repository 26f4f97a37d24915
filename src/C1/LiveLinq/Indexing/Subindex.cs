namespace C1.LiveLinq.Indexing
{
    using System;
    using System.Globalization;
    using System.Linq.Expressions;
    using C1.LiveLinq.Expressions;
    using C1.LiveLinq.Indexing.Search;

    /// <summary>
    ///     Abstract base for indexes.
    /// </summary>
    /// <typeparam name="T">Item type of the wrapped collection.</typeparam>
    public abstract class Subindex<T> : IndexDefinition<T>
    {
        /// <summary>
        ///     The definition this subindex searches in.
        /// </summary>
        public IndexDefinition<T> Parent { get; protected internal set; }

        /// <summary>
        /// True only if Parent was later cleared through the protected setter; the constructor
        /// never accepts null.
        /// </summary>
        internal bool HasNoParent
        {
            get { return this.Parent == null; }
        }

        /// <summary>
        /// True when this subindex is dead: it no longer stands in its parent's subindexes.
        /// </summary>
        internal bool IsDead
        {
            get { return this.HasNoParent || !this.Parent.Subindexes.subindexes.Contains(this); }
        }

        private int depth;

        internal int Depth
        {
            get { return this.depth; }
            set { this.depth = value; }
        }

        /// <summary>
        /// A parent is required; sub-index requests are passed up through it.
        /// </summary>
        internal Subindex(LambdaExpression keySelector, IndexDefinition<T> parent, bool keyIsUnique, CultureInfo locale) :
            base(keySelector, keyIsUnique, locale)
        {
            Argument.NotNull(parent, "parent");

            this.Parent = parent;
        }

        internal override Subindex<T, TAttribute> AddSubindex<TAttribute>(
            IndexDefinition<T> parent,
            Function<T, TAttribute> keySelector,
            bool keyIsUnique,
            IndexingAlgorithm algorithm,
            bool onlyOnce,
            CultureInfo locale,
            out bool created)
        {
            // The original requester is passed up unchanged, so the owner that finally handles the
            // request can still hang the new sub-index off it.
            return this.Parent.AddSubindex(parent, keySelector, keyIsUnique, algorithm, onlyOnce, locale, out created);
        }

        internal override bool RemoveSubindex(Subindex<T> subindex)
        {
            Argument.NotNull(subindex, "definition");
            
            // Removal is decided by the owner at the top of the chain, not by this sub-index.
            return this.Parent.RemoveSubindex(subindex);
        }

        /// <summary>
        /// Double dispatch: each concrete sub-index lets the query pick the scanner that fits its
        /// key type.
        /// </summary>
        internal abstract IIndexScanner<T> CreateQueryScanner(IndexQuery<T> query);
    }

    /// <summary>
    ///     Generic version of <see cref="Subindex{T}"/>.
    /// </summary>
    /// <typeparam name="T">Item type of the wrapped collection.</typeparam>
    /// <typeparam name="TKey">Key type of this index.</typeparam>
    public abstract class Subindex<T, TKey> : Subindex<T>
    {
        /// <summary>
        /// Typed key function kept next to the untyped lambda handed to the base constructor;
        /// KeySelector and KeyFunctionObject both read it.
        /// </summary>
        internal readonly Function<T, TKey> Selector;
        
        /// <summary>
        ///     Gets the key selector expression tree.
        /// </summary>
        public new Expression<Func<T, TKey>> KeySelector
        {
            get { return Selector.Expression; }
        }

        internal override object KeyFunctionObject
        {
            get { return Selector; }
        }

        internal Subindex(
            Function<T, TKey> keySelector, IndexDefinition<T> parent, bool keyIsUnique, CultureInfo locale) :
            base(Lambda.AsLambdaSafe(keySelector, "keySelector"), parent, keyIsUnique, locale)
        {
            this.Selector = keySelector;
        }

        internal override IIndexScanner<T> CreateQueryScanner(IndexQuery<T> query)
        {
            return query.Subindex(this);
        }
    }
}
