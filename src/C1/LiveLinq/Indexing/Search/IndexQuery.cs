using System;
using System.Collections;
using System.Collections.Generic;
using C1.LiveLinq.Expressions;

namespace C1.LiveLinq.Indexing.Search
{
	/// <summary>
	/// Represents a query against the current index
	/// that enumerates to matching elements.
	/// </summary>
	/// <typeparam name="T">
	/// The source type being searched by the current query.
	/// </typeparam>
	public abstract class IndexQuery<T> : IIndexedSource<T>, IEnumerable<T>, IOrderedSequence<T>
	{
		/// <summary>
		/// Each derived query supplies its own scanner, and Definition2 follows from it.
		/// </summary>
		internal IIndexScanner<T> Scanner { get { return GetScanner(); } }
		internal abstract IIndexScanner<T> GetScanner();

		/// <summary>
		/// Returns an enumerator that iterates through the matching elements.
		/// </summary>
		public abstract IEnumerator<T> GetEnumerator();

		internal IndexQuery()
		{
		}
		
		ScannerCollection<T> indexes;

		/// <summary>
		/// A collection of all index definitions attached directly to the source data.
		/// </summary>
		public ScannerCollection<T> Indexes
		{
			get
			{
				// Created on first access and then reused. It subscribes to definition changes, so
				// creating it eagerly would cost a listener for every query.
				if (this.indexes == null)
				{
					this.indexes = new KeyGroupingQuery(this);
				}
				return this.indexes;
			}
		}

		/// <summary>
		/// Gets the strongly typed derived index on the given key over the current index.
		/// </summary>
		/// <param name="definition">
		/// The sub index definition.
		/// </param>
		/// <returns>
		/// The current sub<i>index</i> scanner.
		/// </returns>
		public virtual IIndexScanner<T, TKey> Subindex<TKey>(Subindex<T, TKey> definition)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Gets the untyped subindex (<see cref="Subindex"/>) on the given key over
		/// the current index.
		/// </summary>
		/// <param name="definition">
		/// The sub<i>index</i> definition.
		/// </param>
		/// <returns>
		/// The current sub index scanner.
		/// </returns>
		public IIndexScanner<T> Subindex(Subindex<T> definition)
		{
			Argument.NotNull(definition, "definition");

			// The definition builds the scanner bound to this query, so the same definition yields
			// different scanners over different queries.
			return definition.CreateQueryScanner(this);
		}

		#region Internal

		internal IndexDefinition<T> Definition2 { get { return Scanner.Definition; } }

		internal IndexQuery<T> Parent { get { return GetParentQuery(); } }
		internal virtual IndexQuery<T> GetParentQuery() { return null; }

		internal virtual bool SupportsClone { get { return false; } }

		internal virtual IndexQuery<T> Clone(IIndexScanner<T> source)
		{
			// Callers should check SupportsClone first. Otherwise this throws.
			throw ExceptionFactory.CreateNotSupportedException(SupportsClone);
		}

		internal virtual bool SupportsKeyGrouping
		{
			get { return false; }
		}

		/// <summary>
		/// Groups the elements of the current query collection according to the grouping key.
		/// </summary>
		/// <returns>
		/// A collection of grouping query objects with a
		/// grouping key of an unspecified type,
		/// where each grouping contains a
		/// collection of matching elements.
		/// </returns>
		public virtual GroupingQuery<T> GroupByUntypedKey()
		{
			// Throws unless a derived query supports key grouping. Check SupportsKeyGrouping
			// first.
			throw ExceptionFactory.CreateNotSupportedException(SupportsKeyGrouping);
		}

		#endregion Internal

		#region Default Interface Implementations
		
		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		OrderSpec<T> IOrderedSequence<T>.Order
		{ get { return this.Order; } }

		internal virtual OrderSpec<T> Order
		{ get { return null; } }

		#endregion Default Interface Implementations
		
		#region ScannerCollections implementations

		/// <summary>
		/// Keeps one scanner per subindex of the query's definition, in the same order, and keeps
		/// that list in step with definition changes.
		/// </summary>
		sealed class KeyGroupingQuery : ScannerCollection<T>
		{
			private readonly IndexQuery<T> query;
			private readonly System.Collections.Generic.List<IIndexScanner<T>> orderCache;
			private readonly C1.LiveLinq.Listeners.Weak.EventWeakListenerManager listenerManager;

			public KeyGroupingQuery(IndexQuery<T> indexQuery)
			{
				this.query = indexQuery;
				// Fills the cache in the definition's order, so a subindex's Depth can be used as
				// a position in this list.
				this.orderCache = new System.Collections.Generic.List<IIndexScanner<T>>(indexQuery.Definition2.Subindexes.Count);

				foreach (var subindex in indexQuery.Definition2.Subindexes)
				{
					this.orderCache.Add(indexQuery.Subindex(subindex));
				}

				// Listens weakly so this collection does not keep the definition's subscribers
				// from being garbage collected.
				this.listenerManager = new C1.LiveLinq.Listeners.Weak.EventWeakListenerManager();
				listenerManager.StartListening<IndexDefinition<T>, EventHandler<IndexChangeEventArgs<T>>, IndexChangeEventArgs<T>>(
					indexQuery.Definition2,
					(source, handler) => source.Changed += handler,
					(source, handler) => source.Changed -= handler,
					OnSubindexChanged,
					handler => (s, e) => handler(s, e)
				);
			}

			void OnSubindexChanged(object sender, IndexChangeEventArgs<T> eventArgs)
			{
				// The count and the event are raised for every change, including ones to other
				// definitions. The cache below is only touched for direct subindexes of this
				// query's definition.
				base.ChangeCount++;

				base.OnChanged(eventArgs);

				var sd = eventArgs.Definition as Subindex<T>;

				if (sd != null && sd.Parent == query.Definition2)
				{
					switch (eventArgs.ChangeType)
					{
						case ChoiceKind.Primary:
							{
								// Primary is treated as an insert at the subindex's Depth and
								// Secondary as a removal there. The cache stays valid only while
								// Depth equals the subindex's position in the parent's list.
								this.orderCache.Insert(sd.Depth, query.Subindex(sd));
								break;
							}
						case ChoiceKind.Secondary:
							{
								this.orderCache.RemoveAt(sd.Depth);
								break;
							}
					}
				}
			}

			internal override bool IsIndexed
			{
				get { return true; }
			}

			internal override IIndexScanner<T, TKey> GetOrAddScanner<TKey>(Function<T, TKey> keySelector, bool isUnique, bool onlyOnce, IndexingAlgorithm algorithm, System.Globalization.CultureInfo locale, out bool insert)
			{
				var subindex = query.Definition2.Subindexes.CreateSubindex(
					keySelector, isUnique, onlyOnce,
					algorithm, locale, out insert);

				return this.orderCache[subindex.Depth] as IIndexScanner<T, TKey>;
			}

			internal override IIndexScanner<T> FindScanner(System.Linq.Expressions.LambdaExpression keySelector)
			{
				Subindex<T> definition = query.Definition2.Subindexes.Find(keySelector);

				if (definition == null)
					return null;

				// Relies on Depth being the subindex's index in this cache.
				return this.orderCache[definition.Depth];
			}

			public override System.Collections.Generic.IEnumerator<IIndexScanner<T>> GetEnumerator()
			{
				return this.orderCache.GetEnumerator();
			}

			internal override bool ContainsScanner(IIndexScanner<T> scanner)
			{
				return this.orderCache.Contains(scanner);
			}

			public override int Count
			{
				get { return this.orderCache.Count; }
			}

			public override bool Remove(System.Linq.Expressions.LambdaExpression keySelector)
			{
				return this.query.Definition2.Subindexes.Remove(keySelector);
			}

			internal override bool RemoveDefinition(IndexDefinition<T> scanner)
			{
				return ((IIndexRemover<T>) this.query.Definition2.Subindexes).Remove(scanner);
			}

			public override void Clear()
			{
				this.query.Definition2.Subindexes.Clear();
			}
		}
		#endregion ScannerCollections implementations
	}
}
