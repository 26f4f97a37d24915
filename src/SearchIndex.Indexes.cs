internal partial class SearchIndex<T>
{
	private abstract partial class IndexBase<TKey> : IndexQueryBase2<TKey, T>, IJoinableScanner<T, TKey>, C1.LiveLinq.Indexing.Search.IIndexScanner<T, TKey>, C1.LiveLinq.Indexing.Search.IIndexScanner<T>, SearchIndex<T>.IIndexMarker, System.Collections.Generic.IEnumerable<T>, System.Collections.IEnumerable, IValidatable
	{
		
		 internal sealed partial class PrefixStackEnumerable : System.Collections.Generic.IEnumerable<C1.LiveLinq.DataStructures.RBNodeBase<string>>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<C1.LiveLinq.DataStructures.RBNodeBase<string>>, System.IDisposable, System.Collections.IEnumerator
		{
			/// <summary>
			/// Returns the same node as the generic Current.
			/// </summary>
			object System.Collections.IEnumerator.Current
			{
				[System.Diagnostics.DebuggerHidden]
				get
				{
					return this.current;
				}
			}
			
			/// <summary>
			/// If state is still -2 and the caller is on the thread that created the object, this
			/// object is reused as the enumerator. Any other call gets a new instance in state 0.
			/// In both cases the tree, search value and key predicate are copied into private
			/// fields, so each enumerator starts from its own copy of the search parameters.
			/// </summary>
			[System.Diagnostics.DebuggerHidden]
			System.Collections.Generic.IEnumerator<C1.LiveLinq.DataStructures.RBNodeBase<string>> System.Collections.Generic.IEnumerable<C1.LiveLinq.DataStructures.RBNodeBase<string>>.GetEnumerator()
			{
				PrefixStackEnumerable enumerator;
				if (this.state == -2 && this.threadId == System.Environment.CurrentManagedThreadId)
				{
					this.state = 0;
					enumerator = this;
				}
				else
				{
					enumerator = new PrefixStackEnumerable(0);
				}
				enumerator.tree = this.SourceTree;
				enumerator.value = this.SearchValue;
				enumerator.keyPredicate = this.KeyPredicate;
				return enumerator;
			}
			
			[System.Diagnostics.DebuggerHidden]
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				// Delegates to the generic GetEnumerator, so both interfaces follow the same reuse
				// rule.
				return ((System.Collections.Generic.IEnumerable<C1.LiveLinq.DataStructures.RBNodeBase<string>>)this).GetEnumerator();
			}
		}

		
 /// <summary>
 /// Yields the tree node for each key in SourceKeys, in key order under owner.Comparer, ascending
 /// or descending by SortOrder. Keys are buffered and sorted on the first MoveNext, not when
 /// GetEnumerator is called. Keys whose lookup returns no node yield nothing. A lookup that returns
 /// the node just yielded is also skipped. Because of the sort, equal keys sit next to each other
 /// and produce one node.
 /// </summary>
 internal sealed class KeyNodeEnumerator : System.Collections.Generic.IEnumerable<C1.LiveLinq.DataStructures.RBNodeBase<TKey>>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<C1.LiveLinq.DataStructures.RBNodeBase<TKey>>, System.IDisposable, System.Collections.IEnumerator
		{
			/// <summary>
			/// Per MoveNext: 0 means not started, 1 means a node was just yielded going descending,
			/// 2 means a node was just yielded going ascending, and -1 means running or finished.
			/// GetEnumerator also tests for -2.
			/// </summary>
			private int state;
			
			private C1.LiveLinq.DataStructures.RBNodeBase<TKey> current;
			
			/// <summary>
			/// Thread that constructed this object; GetEnumerator reuses the object only on that
			/// thread.
			/// </summary>
			private int threadId;
			
			/// <summary>
			/// Key sequence for this enumeration, copied from SourceKeys by GetEnumerator.
			/// </summary>
			private System.Collections.Generic.IEnumerable<TKey> keys;
			
			public System.Collections.Generic.IEnumerable<TKey> SourceKeys;
			
			public SearchIndex<T>.IndexBase<TKey> Owner;
			
			/// <summary>
			/// Direction for this enumeration, copied from SortOrder by GetEnumerator.
			/// </summary>
			private C1.LiveLinq.Order order;
			
			public C1.LiveLinq.Order SortOrder;
			
			/// <summary>
			/// Sorted copy of keys, built once in state 0 and walked by position.
			/// </summary>
			private ItemBuffer<TKey> sortedKeys;
			
			/// <summary>
			/// Index into sortedKeys of the next key to look up. It can go to -1 when walking
			/// descending.
			/// </summary>
			private int position;
			
			[System.Diagnostics.DebuggerHidden]
			public KeyNodeEnumerator(int initialState)
			{
				this.state = initialState;
				this.threadId = System.Environment.CurrentManagedThreadId;
			}
			
			[System.Diagnostics.DebuggerHidden]
			void System.IDisposable.Dispose()
			{
			}
			
			/// <summary>
			/// Resumes the walk from the saved state. State is set to -1 before scanning, so once
			/// the loop runs out without yielding, later calls fall into the default branch and
			/// return false.
			/// </summary>
			bool System.Collections.IEnumerator.MoveNext()
			{
				SearchIndex<T>.IndexBase<TKey> owner = this.Owner;
				switch (this.state)
				{
					// First call: sort the keys and start at the last index for Descending,
					// otherwise at 0. With 3 keys descending, position starts at 2. With no keys
					// descending, position is -1 and the loop does not run.
					case 0:
						this.state = -1;
						this.sortedKeys = new ItemBuffer<TKey>(this.keys);
						this.sortedKeys.Sort(owner.Comparer);
						this.position = this.order == C1.LiveLinq.Order.Descending ? this.sortedKeys.Count - 1 : 0;
						break;
					// Resuming a descending walk: step past the key that produced the node just
					// returned.
					case 1:
						this.state = -1;
						this.position--;
						break;
					// Resuming an ascending walk: step past the key that produced the node just
					// returned.
					case 2:
						this.state = -1;
						this.position++;
						break;
					default:
						return false;
				}
				if (this.order == C1.LiveLinq.Order.Descending)
				{
					for (; this.position >= 0; this.position--)
					{
						// Keys for which q gives null are skipped. Duplicate keys in the input
						// sort next to each other and find the node just returned, which is skipped.
						C1.LiveLinq.DataStructures.RBNodeBase<TKey> node = owner.FindNode(this.sortedKeys.Items[this.position]);
						if (node != null && node != this.current)
						{
							this.current = node;
							this.state = 1;
							return true;
						}
					}
				}
				else
				{
					for (; this.position < this.sortedKeys.Count; this.position++)
					{
						// Example: keys [b, a, b] sort to [a, b, b]. This yields node(a), then
						// node(b). The second b finds the node equal to current and is skipped.
						C1.LiveLinq.DataStructures.RBNodeBase<TKey> node = owner.FindNode(this.sortedKeys.Items[this.position]);
						if (node != null && node != this.current)
						{
							this.current = node;
							this.state = 2;
							return true;
						}
					}
				}
				// Reached only when the keys are exhausted; state stays -1.
				return false;
			}
			
			C1.LiveLinq.DataStructures.RBNodeBase<TKey> System.Collections.Generic.IEnumerator<C1.LiveLinq.DataStructures.RBNodeBase<TKey>>.Current
			{
				[System.Diagnostics.DebuggerHidden]
				get
				{
					return this.current;
				}
			}
			
			[System.Diagnostics.DebuggerHidden]
			void System.Collections.IEnumerator.Reset()
			{
				throw new System.NotSupportedException();
			}
			
			object System.Collections.IEnumerator.Current
			{
				[System.Diagnostics.DebuggerHidden]
				get
				{
					return this.current;
				}
			}
			
			/// <summary>
			/// Same reuse rule as PrefixStackEnumerable. A new instance also takes Owner.
			/// SourceKeys is copied by reference and read only at the first MoveNext, while
			/// SortOrder is fixed here.
			/// </summary>
			[System.Diagnostics.DebuggerHidden]
			System.Collections.Generic.IEnumerator<C1.LiveLinq.DataStructures.RBNodeBase<TKey>> System.Collections.Generic.IEnumerable<C1.LiveLinq.DataStructures.RBNodeBase<TKey>>.GetEnumerator()
			{
				KeyNodeEnumerator enumerator;
				if (this.state == -2 && this.threadId == System.Environment.CurrentManagedThreadId)
				{
					this.state = 0;
					enumerator = this;
				}
				else
				{
					enumerator = new KeyNodeEnumerator(0);
					enumerator.Owner = this.Owner;
				}
				enumerator.keys = this.SourceKeys;
				enumerator.order = this.SortOrder;
				return enumerator;
			}
			
			[System.Diagnostics.DebuggerHidden]
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return ((System.Collections.Generic.IEnumerable<C1.LiveLinq.DataStructures.RBNodeBase<TKey>>)this).GetEnumerator();
			}
		}
	}

	/// <summary>
	/// Index over a source sequence that owns one tree and forwards lookups, range and prefix
	/// queries, joins, group joins, change application and rebuilds to it. The key comparer is
	/// built from the key selector's expression and the index locale. The tree kind is chosen by
	/// the subclass's CreateGroupTree.
	/// </summary>
	private abstract class IndexBase2<TKey> : C1.LiveLinq.Indexing.Index<T, TKey>, SearchIndex<T>.IKeyedIndex<TKey>, SearchIndex<T>.ISubindexHost
	{
		internal IndexBase Container;
		
		/// <summary>
		/// Items the index was built over, kept as given to the constructor.
		/// </summary>
		public readonly System.Collections.Generic.IEnumerable<T> Source;
		
		/// <summary>
		/// Tree created once in the constructor; every query and change on this index goes through
		/// it.
		/// </summary>
		public readonly SearchIndex<T>.IndexBase<TKey> Tree;
		
		private System.Collections.Generic.IComparer<TKey> comparer;
		
		/// <summary>
		/// Chooses the tree type for a key level. It is called from the base constructor, so
		/// overrides run before the subclass constructor body.
		/// </summary>
		public abstract SearchIndex<T>.IndexBase<TSubkey> CreateGroupTree<TSubkey>(SearchIndex<T>.IKeyedIndex<TSubkey> keyIndex, SearchIndex<T>.IIndexContext context);
		
		internal override IOrderedSequence<TResult> Join<T2, TResult>(C1.LiveLinq.Indexing.Search.IIndexScanner<T2, TKey> scanner, JoinSpecification<T, T2, TResult> join)
		{
			return this.Tree.Join<T2, TResult>(scanner, join);
		}
		
		internal override IOrderedSequence<TResult> Join<T2, TResult>(System.Collections.Generic.IEnumerable<T2> outer, C1.LiveLinq.Expressions.Function<T2, TKey> outerKeySelector, JoinSpecification<T, T2, TResult> join)
		{
			return this.Tree.Join<T2, TResult>(outer, outerKeySelector, join);
		}
		
		internal override int EntryCount
		{
			get
			{
				// Counts items in the tree, while KeyCount below counts from Tree.Count.
				return this.Tree.ItemCount;
			}
		}
		
		public override int KeyCount
		{
			get
			{
				return this.Tree.Count;
			}
		}
		
		public System.Collections.Generic.IComparer<TKey> KeyComparer
		{
			get
			{
				return this.comparer;
			}
			private set
			{
				this.comparer = value;
			}
		}
		
		C1.LiveLinq.Expressions.Function<T, TKey> SearchIndex<T>.IKeyedIndex<TKey>.KeyFunctionObject
		{
			get
			{
				return KeyFunction;
			}
		}
		
		public override C1.LiveLinq.Indexing.IndexingAlgorithm Algorithm
		{
			get
			{
				// Always reports the red-black tree algorithm, matching the check in
				// CreateSubindex.
				return C1.LiveLinq.Indexing.IndexingAlgorithm.RedBlackTree;
			}
		}
		
		/// <summary>
		/// The null checks run after the base constructor has already received keySelector.
		/// KeyComparer is assigned before CreateGroupTree, which receives this object as its
		/// IKeyedIndex, so the comparer is in place when the tree is built. The context passed is
		/// null.
		/// </summary>
		protected IndexBase2(C1.LiveLinq.Expressions.Function<T, TKey> keySelector, bool unique, System.Collections.Generic.IEnumerable<T> source, System.Globalization.CultureInfo locale) : base(keySelector, unique, locale)
		{
			C1.Argument.NotNull<C1.LiveLinq.Expressions.Function<T, TKey>>(keySelector, "keySelector");
			C1.Argument.NotNull<System.Collections.Generic.IEnumerable<T>>(source, "source");
			this.Source = source;
			this.KeyComparer = C1.LiveLinq.Comparers.ComparerExtensions.CreateKeyComparer<T, TKey>(keySelector.Expression, base.Locale);
			this.Tree = this.CreateGroupTree<TKey>(this, null);
		}
		
		internal override void Rebuild()
		{
			this.Tree.Rebuild2();
		}
		
		public virtual void ApplyChange(T item, C1.LiveLinq.SourceChangeType change)
		{
			this.Tree.ApplyChange(item, change);
		}
		
		public override bool ContainsKey(TKey key)
		{
			return this.Tree.ContainsKey(key);
		}
		
		public override System.Collections.Generic.IEnumerable<TKey> Keys(C1.LiveLinq.Order order)
		{
			return this.Tree.Keys(order);
		}
		
		public override C1.LiveLinq.Indexing.Search.IndexQuery<T, TKey> Find(TKey key)
		{
			return this.Tree.Find(key);
		}
		
		public override T FindSingle(TKey key)
		{
			return this.Tree.FindItem(key);
		}
		
		public override C1.LiveLinq.Indexing.Search.IndexQuery<T, TKey> FindKeys(System.Collections.Generic.IEnumerable<TKey> keys, C1.LiveLinq.Order order)
		{
			// Only keys is checked here; order goes to the tree unchanged.
			C1.Argument.NotNull<System.Collections.Generic.IEnumerable<TKey>>(keys, "keys");
			return this.Tree.FindKeys(keys, order);
		}
		
		public override C1.LiveLinq.Indexing.Search.IndexQuery<T, TKey> FindBetween(TKey minKey, bool minKeyInclusive, TKey maxKey, bool maxKeyInclusive, System.Func<TKey, bool> resolver, C1.LiveLinq.Order order)
		{
			return this.Tree.FindBetween(minKey, minKeyInclusive, maxKey, maxKeyInclusive, resolver, order);
		}
		
		public override C1.LiveLinq.Indexing.Search.IndexQuery<T, TKey> FindGreater(TKey lowerKey, bool inclusive, System.Func<TKey, bool> resolver, C1.LiveLinq.Order order)
		{
			return this.Tree.FindGreater(lowerKey, inclusive, resolver, order);
		}
		
		public override C1.LiveLinq.Indexing.Search.IndexQuery<T, TKey> FindLess(TKey upperKey, bool inclusive, System.Func<TKey, bool> resolver, C1.LiveLinq.Order order)
		{
			return this.Tree.FindLess(upperKey, inclusive, resolver, order);
		}
		
		/// <summary>
		/// A prefix search maps to the tree's FindStartingWith with the same resolver and order.
		/// </summary>
		internal override C1.LiveLinq.Indexing.Search.IndexQuery<T, string> FindByPrefix(string prefix, System.Func<string, bool> resolver, C1.LiveLinq.Order order)
		{
			return this.Tree.FindStartingWith(prefix, resolver, order);
		}
		
		internal override IOrderedSequence<TResult> GroupJoin<T2, TResult>(C1.LiveLinq.Indexing.Search.IIndexScanner<T2, TKey> scanner, JoinSpecification<T, System.Collections.Generic.IEnumerable<T2>, TResult> join)
		{
			return this.Tree.GroupJoin<T2, TResult>(scanner, join);
		}
		
		internal override IOrderedSequence<TResult> GroupJoin<T2, TResult>(System.Collections.Generic.IEnumerable<T2> outer, C1.LiveLinq.Expressions.Function<T2, TKey> outerKeySelector, JoinSpecification<System.Collections.Generic.IEnumerable<T>, T2, TResult> join)
		{
			return this.Tree.GroupJoin<T2, TResult>(outer, outerKeySelector, join);
		}
		
		internal override IOrderedSequence<TResult> GroupJoin<T2, TResult>(System.Collections.Generic.IEnumerable<T2> outer, C1.LiveLinq.Expressions.Function<T2, TKey> outerKeySelector, JoinSpecification<T, System.Collections.Generic.IEnumerable<T2>, TResult> join)
		{
			return this.Tree.GroupJoin<T2, TResult>(outer, outerKeySelector, join);
		}
		
		bool SearchIndex<T>.IKeyedIndex<TKey>.DefinesSubindexes
		{
			get
			{
				return this.HasSubindexes;
			}
		}
		
		/// <summary>
		/// Fails with ArgumentException when this index is unique, or when algorithm is not the
		/// RedBlackTree instance. That test compares references, not Equals. A null locale falls
		/// back to this index's locale. The new subindex is added to the tree before it is
		/// returned.
		/// </summary>
		internal override C1.LiveLinq.Indexing.Subindex<T, TSubkey> CreateSubindex<TSubkey>(C1.LiveLinq.Indexing.IndexDefinition<T> parent, C1.LiveLinq.Expressions.Function<T, TSubkey> subkeySelector, C1.LiveLinq.Indexing.IndexingAlgorithm algorithm, bool unique, System.Globalization.CultureInfo locale)
		{
			if (this.KeyIsUnique)
			{
				throw new System.ArgumentException(C1.LiveLinq.Indexing.EMIndexing.SubindexInUniqueIndex);
			}
			if ((object)algorithm != (object)C1.LiveLinq.Indexing.IndexingAlgorithm.RedBlackTree)
			{
				throw new System.ArgumentException(C1.StringExtensions.InvariantFormat(C1.LiveLinq.Indexing.EMIndexing.RBIndex_UnsupportedAlgorithmOfSubindex, algorithm), "algorithm");
			}
			SearchIndex<T>.ISubindexHost host = parent as SearchIndex<T>.ISubindexHost;
			SearchIndex<T>.RedBlackSubindex<TSubkey> subindex = new SearchIndex<T>.RedBlackSubindex<TSubkey>(subkeySelector, host, unique, locale ?? base.Locale);
			this.AddSubindex<TSubkey>(subindex);
			return subindex;
		}
		
		private void AddSubindex<TSubkey>(SearchIndex<T>.RedBlackSubindex<TSubkey> subindex)
		{
			this.Tree.CreateSubindex<TSubkey>(subindex);
		}
		
		internal override bool CanRemoveSubindex(C1.LiveLinq.Indexing.Subindex<T> subindex)
		{
			// Only subindexes whose Root is this index are accepted. For those, the removal from
			// the tree happens here, before true is returned.
			if ((object)subindex.Root != (object)this)
			{
				return false;
			}
			this.Tree.RemoveSubindex(subindex);
			return true;
		}
		
		internal override void Validate()
		{
		}
		
		public override C1.LiveLinq.Indexing.Search.IndexQuery<T, TKey> All(C1.LiveLinq.Order order)
		{
			return this.Tree.All(order);
		}
		
		/// <summary>
		/// Same as Rebuild, which calls the tree's Rebuild2.
		/// </summary>
		public void RebuildIndex()
		{
			this.Rebuild();
		}
	}

	/// <summary>
	/// Base for queries over one tree; the tree doubles as the query's parent scanner.
	/// </summary>
	private abstract class IndexQueryBase<TKey> : C1.LiveLinq.Indexing.Search.IndexQuery<T, TKey>
	{
		protected readonly SearchIndex<T>.IndexBase<TKey> Tree;
		
		protected IndexQueryBase(SearchIndex<T>.IndexBase<TKey> tree)
		{
			this.Tree = tree;
		}
		
		internal override C1.LiveLinq.Indexing.Search.IIndexScanner<T, TKey> ParentScanner
		{
			get
			{
				return this.Tree;
			}
		}
	}

	/// <summary>
	/// One subindex level below an index or another subindex. Its comparer comes from the subkey
	/// selector and the locale given to the constructor. Tree creation depends on uniqueness: a
	/// unique subindex builds a UniqueTree, while a non-unique one asks its parent host, so the
	/// choice climbs the parent chain.
	/// </summary>
	private sealed class RedBlackSubindex<TKey> : C1.LiveLinq.Indexing.Subindex<T, TKey>, SearchIndex<T>.ISubindexLink, SearchIndex<T>.IKeyedIndex<TKey>, SearchIndex<T>.ISubindexHost
	{
		private System.Collections.Generic.IComparer<TKey> comparer;
		
		public System.Collections.Generic.IComparer<TKey> KeyComparer
		{
			get
			{
				return this.comparer;
			}
			private set
			{
				this.comparer = value;
			}
		}
		
		C1.LiveLinq.Expressions.Function<T, TKey> SearchIndex<T>.IKeyedIndex<TKey>.KeyFunctionObject
		{
			get
			{
				return this.Selector;
			}
		}
		
		bool SearchIndex<T>.IKeyedIndex<TKey>.DefinesSubindexes
		{
			get
			{
				return this.HasSubindexes;
			}
		}
		
		int SearchIndex<T>.ISubindexLink.Level
		{
			get
			{
				// The level reported to the tree is the subindex's Depth.
				return this.Depth;
			}
		}
		
		public override C1.LiveLinq.Indexing.IndexingAlgorithm Algorithm
		{
			get
			{
				return C1.LiveLinq.Indexing.IndexingAlgorithm.RedBlackTree;
			}
		}
		
		/// <summary>
		/// When created through CreateSubindex, locale has already fallen back to the parent
		/// index's locale if it was null.
		/// </summary>
		public RedBlackSubindex(C1.LiveLinq.Expressions.Function<T, TKey> subkeySelector, SearchIndex<T>.ISubindexHost parent, bool unique, System.Globalization.CultureInfo locale) : base(subkeySelector, (C1.LiveLinq.Indexing.IndexDefinition<T>)parent, unique, locale)
		{
			this.KeyComparer = C1.LiveLinq.Comparers.ComparerExtensions.CreateKeyComparer<T, TKey>(subkeySelector.Expression, locale);
		}
		
		/// <summary>
		/// Builds the tree for this level, with this subindex as its keyed index.
		/// </summary>
		public SearchIndex<T>.IIndexMarker CreateTree(SearchIndex<T>.IIndexContext context)
		{
			return this.CreateGroupTree<TKey>(this, context);
		}
		
		public SearchIndex<T>.IndexBase<TSubkey> CreateGroupTree<TSubkey>(SearchIndex<T>.IKeyedIndex<TSubkey> keyIndex, SearchIndex<T>.IIndexContext context)
		{
			if (this.KeyIsUnique)
			{
				return new SearchIndex<T>.SequenceIndex<TSubkey>.UniqueTree(keyIndex, context);
			}
			// Delegates to the parent host; the parent is expected to implement ISubindexHost.
			return ((this.Parent as SearchIndex<T>.ISubindexHost)).CreateGroupTree<TSubkey>(keyIndex, context);
		}
	}

	/// <summary>
	/// Index that always passes unique = true and builds a UniqueTree for every key type requested,
	/// including subkeys.
	/// </summary>
	private sealed class SequenceIndex<TKey> : SearchIndex<T>.IndexBase2<TKey>
	{
		public SequenceIndex(C1.LiveLinq.Expressions.Function<T, TKey> keySelector, System.Collections.Generic.IEnumerable<T> source, System.Globalization.CultureInfo locale) : base(keySelector, true, source, locale)
		{
		}
		
		/// <summary>
		/// UniqueTree is nested in SequenceIndex&lt;TSubkey&gt;, so the tree built here is keyed by
		/// TSubkey.
		/// </summary>
		public override SearchIndex<T>.IndexBase<TSubkey> CreateGroupTree<TSubkey>(SearchIndex<T>.IKeyedIndex<TSubkey> keyIndex, SearchIndex<T>.IIndexContext context)
		{
			return new SearchIndex<T>.SequenceIndex<TSubkey>.UniqueTree(keyIndex, context);
		}

		/// <summary>
		/// Tree whose nodes hold at most one item each. The node's state tracks whether that item
		/// counts.
		/// </summary>
		internal sealed class UniqueTree : SearchIndex<T>.IndexBase<TKey>
		{
			public UniqueTree(SearchIndex<T>.IKeyedIndex<TKey> keyIndex, SearchIndex<T>.IIndexContext context) : base(keyIndex, context)
			{
			}
			
			/// <summary>
			/// The node stores item but its State keeps the default, Empty. Until AddToBucket marks
			/// it Occupied, its ItemCount is 0 and it yields nothing.
			/// </summary>
			protected override C1.LiveLinq.DataStructures.RBNodeBase<TKey> CreateNode(TKey key, T item)
			{
				return new SearchIndex<T>.SequenceIndex<TKey>.UniqueTree.UniqueNode(this, key, item);
			}
			
			/// <summary>
			/// Empty: store the item and mark the node Occupied. Occupied: throw
			/// InvalidOperationException for a duplicate key. Removed: return without storing the
			/// item, so the node stays Removed.
			/// </summary>
			protected override void AddToBucket(SearchIndex<T>.IndexBase<TKey>.IndexNode node, T item)
			{
				SearchIndex<T>.SequenceIndex<TKey>.UniqueTree.UniqueNode uniqueNode = (node as SearchIndex<T>.SequenceIndex<TKey>.UniqueTree.UniqueNode);
				switch (uniqueNode.State)
				{
					case SearchIndex<T>.SequenceIndex<TKey>.UniqueTree.UniqueNodeState.Empty:
						uniqueNode.Item = item;
						uniqueNode.State = SearchIndex<T>.SequenceIndex<TKey>.UniqueTree.UniqueNodeState.Occupied;
						return;
					case SearchIndex<T>.SequenceIndex<TKey>.UniqueTree.UniqueNodeState.Occupied:
						throw new System.InvalidOperationException(C1.LiveLinq.Indexing.EMIndexing.RBUniqueIndex_DuplicateKeyItem);
					default:
						return;
				}
			}
			
			/// <summary>
			/// Marks the node Removed whatever item and key are passed, and always returns true.
			/// The stored Item field is left in place.
			/// </summary>
			protected override bool RemoveItem(SearchIndex<T>.IndexBase<TKey>.IndexNode node, T item, TKey key)
			{
				(node as SearchIndex<T>.SequenceIndex<TKey>.UniqueTree.UniqueNode).AsGroup();
				return true;
			}

			private sealed class UniqueNode : SearchIndex<T>.IndexBase<TKey>.IndexNode
			{
				public T Item;
				
				public SearchIndex<T>.SequenceIndex<TKey>.UniqueTree.UniqueNodeState State;
				
				/// <summary>
				/// Yields the single item only while Occupied; Empty and Removed nodes yield
				/// nothing.
				/// </summary>
				public override System.Collections.Generic.IEnumerator<T> GetEnumerator()
				{
					if (this.State == SearchIndex<T>.SequenceIndex<TKey>.UniqueTree.UniqueNodeState.Occupied)
					{
						return new SingleItemEnumerator<T>(this.Item);
					}
					return EmptyEnumerator<T>.Instance;
				}
				
				/// <summary>
				/// Moves the node to Removed; this is how RemoveItem takes the item out.
				/// </summary>
				public void AsGroup()
				{
					this.State = SearchIndex<T>.SequenceIndex<TKey>.UniqueTree.UniqueNodeState.Removed;
				}
				
				public UniqueNode(SearchIndex<T>.IndexBase<TKey> tree, TKey key, T item) : base(key, tree)
				{
					this.Item = item;
				}
				
				public override int ItemCount
				{
					get
					{
						if (this.State != SearchIndex<T>.SequenceIndex<TKey>.UniqueTree.UniqueNodeState.Occupied)
						{
							return 0;
						}
						return 1;
					}
				}
				
				/// <summary>
				/// Returns Item whatever State is, so a Removed node still returns its last item.
				/// </summary>
				public override T GetSingleItem()
				{
					return this.Item;
				}
				
				/// <summary>
				/// The base copy runs first, then the item and state. The source node must be a
				/// UniqueNode.
				/// </summary>
				public override void CopyFrom(C1.LiveLinq.DataStructures.RBNodeBase<TKey> node)
				{
					base.CopyFrom(node);
					SearchIndex<T>.SequenceIndex<TKey>.UniqueTree.UniqueNode uniqueNode = (node as SearchIndex<T>.SequenceIndex<TKey>.UniqueTree.UniqueNode);
					this.Item = uniqueNode.Item;
					this.State = uniqueNode.State;
				}
			}
			/// <summary>
			/// Empty is the default value, so new nodes start Empty.
			/// </summary>
			private enum UniqueNodeState
			{
				Empty,
				Occupied,
				Removed
			}
		}
	}

	private interface IIdGetter
	{
		int CountItems(T item);
	}

	/// <summary>
	/// Implemented by index levels that can host subindexes: it picks the tree type for a level and
	/// supplies the fallback locale.
	/// </summary>
	private interface ISubindexHost
	{
		SearchIndex<T>.IndexBase<TKey> CreateGroupTree<TKey>(SearchIndex<T>.IKeyedIndex<TKey> keyIndex, SearchIndex<T>.IIndexContext context);
		
		System.Globalization.CultureInfo Locale
		{
			get;
		}
	}

	/// <summary>
	/// What a tree reads from its index: comparer, key function, and whether subindexes exist.
	/// </summary>
	private interface IKeyedIndex<TKey> : SearchIndex<T>.ISubindexHost
	{
		System.Collections.Generic.IComparer<TKey> KeyComparer
		{
			get;
		}
		
		C1.LiveLinq.Expressions.Function<T, TKey> KeyFunctionObject
		{
			get;
		}
		
		bool DefinesSubindexes
		{
			get;
		}
		
		C1.LiveLinq.Indexing.SubindexCollection<T> Subindexes
		{
			get;
		}
	}

	private interface IIndexContext
	{
		C1.LiveLinq.Indexing.Search.IndexedGroup<T> GetIndexedGroup();
		
		C1.LiveLinq.Indexing.IndexDefinition<T> Definition
		{
			get;
		}
		
		SearchIndex<T>.ISubindexHost OwnerIndex
		{
			get;
		}
		
		C1.LiveLinq.Indexing.Search.IIndexScanner<T> Scanner
		{
			get;
		}
	}

	/// <summary>
	/// Link from a subindex to the tree built for it and to its nesting depth.
	/// </summary>
	private interface ISubindexLink
	{
		SearchIndex<T>.IIndexMarker CreateTree(SearchIndex<T>.IIndexContext context);
		
		int Level
		{
			get;
		}
	}

	/// <summary>
	/// Contract for a per-level tree as seen by its owner: applying source changes, counts, the
	/// single item, and adding or removing subindexes.
	/// </summary>
	private interface IIndexMarker : System.Collections.Generic.IEnumerable<T>, System.Collections.IEnumerable, IValidatable
	{
		void ApplyChange(T item, C1.LiveLinq.SourceChangeType change);
		
		bool IsEmpty
		{
			get;
		}
		
		int ItemCount
		{
			get;
		}
		
		void CreateSubindex<TSubkey>(SearchIndex<T>.RedBlackSubindex<TSubkey> subindex);
		
		void RemoveSubindex(C1.LiveLinq.Indexing.Subindex<T> subindex);
		
		T GetItem();
	}
}
