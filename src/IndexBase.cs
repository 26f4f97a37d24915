/*
 * Maintains a key-ordered index over items of T. Each item's key comes from the definition's key
 * function, and the item sits in a bucket on the tree node for that key. An entries map keeps each
 * item's last key so that modify and remove can find the old node. ApplyChange routes source
 * changes to insert, move, remove or a full rebuild, and each insert or removal is also passed to
 * the subindex nodes of the affected node. NodeCount holds an XOR of key hashes, and IndexJoin
 * compares it between two indexes when it picks a way to pair their nodes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.DataStructures;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Indexing.Search;

internal partial class SearchIndex<T>
{
	private abstract partial class IndexBase<TKey> : IndexQueryBase2<TKey, T>, IJoinableScanner<T, TKey>, IIndexScanner<T, TKey>, IIndexScanner<T>, IIndexMarker, IEnumerable<T>, IValidatable
	{
		private static readonly IndexNode[] EmptyNodes = new IndexNode[0];

		/// <summary>
		/// Runs the definition's key function on the item through
		/// LiveLinqExtensions.CallKeySelector, so every path that places an item uses the same key
		/// evaluation.
		/// </summary>
		private TKey EvaluateKey(T item)
		{
			return LiveLinqExtensions.CallKeySelector(definition2.KeyFunctionObject.AsDelegate(), item);
		}

		/// <summary>
		/// Resets the tree, the entries map and the NodeCount fingerprint to zero before re-adding
		/// every source item, so the rebuilt fingerprint is made only from the keys now present.
		/// </summary>
		public void Rebuild2()
		{
			var index = (IndexBase2<TKey>)definition2;

			Clear();
			entries.Clear();
			NodeCount = 0;

			foreach (T item in index.Source)
				AddItem(item);
		}

		/// <summary>
		/// Change types other than these four fall through the switch and leave the index
		/// untouched.
		/// </summary>
		public void ApplyChange(T item, SourceChangeType change)
		{
			switch (change)
			{
				case SourceChangeType.Add:
					AddItem(item);
					break;

				case SourceChangeType.Modify:
					ModifyItem(item);
					break;

				case SourceChangeType.Remove:
					RemoveEntry(item);
					break;

				case SourceChangeType.Reset:
					Rebuild2();
					break;
			}
		}

		private IndexNode AddItem(T item)
		{
			TKey key = EvaluateKey(item);
			return InsertEntry(item, key);
		}

		/// <summary>
		/// The item goes into the node's bucket before the subindex nodes see the Add, and the
		/// entries map is updated only after both, so a lookup in entries implies the item is
		/// already in the tree.
		/// </summary>
		private IndexNode InsertEntry(T item, TKey key)
		{
			bool hashCodeChanged;
			IndexNode node = (IndexNode)FindOrCreateChildNode(key, out hashCodeChanged);

			AddToBucket(node, item);

			if (node.HasSubindexes)
			{
				foreach (IIndexMarker child in node.SubindexNodes)
					child.ApplyChange(item, SourceChangeType.Add);
			}

			// ModifyItem removes the old entry before it calls here, so the item is not already in
			// entries when this runs.
			entries.Add(item, key);

			// The XOR toggles the key's hash in NodeCount, and the same XOR on removal undoes it.
			// For example, with key hashes 5 and 3, adding both gives 0^5^3 = 6, and removing 5
			// gives 6^5 = 3.
			if (hashCodeChanged)
			{
				NodeCount ^= DefaultKeyComparer.GetHashCode(key);
			}

			return node;
		}

		/// <summary>
		/// Moves an item whose key may have changed by removing it under the stored old key and
		/// reinserting it under the new key. It throws if the item was never indexed.
		/// </summary>
		private IndexNode ModifyItem(T item)
		{
			TKey lastKey;

			if (!entries.TryGetValue(item, out lastKey))
				throw ExceptionHelper.NewInconsistentIndexingDataException(item);

			TKey key = EvaluateKey(item);

			// On an index without subindexes an unchanged key leaves the item where it is and returns
			// null. An index that defines subindexes always removes and reinserts the item.
			if (!definition2.DefinesSubindexes && Comparer.Compare(lastKey, key) == 0)
				return null;

			// Removal must come first: it deletes the item from entries, and that lets InsertEntry
			// add the item again under its new key.
			if (!RemoveFromTree(item, lastKey))
				throw new InvalidOperationException(EMIndexing.RBIndex_ValueWasntRemovedWhileModify);

			return InsertEntry(item, key);
		}

		/// <summary>
		/// Looks up the key the item was stored under, not its current key, because a changed item
		/// would evaluate to a different node. An item that is not indexed throws.
		/// </summary>
		private bool RemoveEntry(T item)
		{
			TKey lastKey;

			if (!entries.TryGetValue(item, out lastKey))
			{
				throw ExceptionHelper.NewInconsistentIndexingDataException(item);
			}

			return RemoveFromTree(item, lastKey);
		}

		/// <summary>
		/// Returns false when the callback never runs or RemoveItem finds nothing. In that case
		/// neither entries nor NodeCount is touched.
		/// </summary>
		private bool RemoveFromTree(T item, TKey key)
		{
			IndexNode node = null;
			bool removed = false;

			// The callback removes the item from the node it is given and tells RemoveNode whether
			// that node is now empty. A non-null result from RemoveNode is taken as the node
			// having gone, which triggers the NodeCount toggle.
			bool resetNodeCount = RemoveNode(key, n =>
			{
				node = (IndexNode)n;

				if (RemoveItem(node, item, key))
				{
					removed = true;

					// Subindex nodes are told of the removal only after the item has actually left
					// this node's bucket.
					if (node.HasSubindexes)
					{
						foreach (IIndexMarker child in node.SubindexNodes)
							child.ApplyChange(item, SourceChangeType.Remove);
					}

					return node.IsEmpty2;
				}
				else
				{
					return false;
				}
			}) != null;

			if (removed)
			{
				entries.Remove(item);

				if (resetNodeCount)
				{
					NodeCount ^= DefaultKeyComparer.GetHashCode(key);
				}
			}

			return removed;
		}

		#region Optimized Search

		#region Subindex Management

		public void CreateSubindex<TElement>(RedBlackSubindex<TElement> subindex)
		{
			// A subindex whose parent is this definition is attached to every node directly. A
			// deeper subindex is passed down to the node's tree of the subindex of this definition
			// that it stands under.
			if (Object.ReferenceEquals(subindex.Parent, definition2))
			{
				foreach (IndexNode node in Nodes())
					node.AttachSubindex(subindex);
			}
			else
			{
				// The node's subindex list is indexed by the Depth of the direct subindex under
				// which the deeper one sits. The request is forwarded to that child index, which
				// repeats the same test one level down.
				int level = LinkLevel(subindex);
				foreach (IndexNode node in Nodes())
					node.SubindexNodes[level].CreateSubindex(subindex);
			}
		}

		public void RemoveSubindex(Subindex<T> subindex)
		{
			if (Object.ReferenceEquals(subindex.Parent, definition2))
			{
				foreach (IndexNode node in Nodes())
					DetachSubindex(node, subindex);
			}
			else
			{
				int level = LinkLevel(subindex);
				foreach (IndexNode node in Nodes())
					node.SubindexNodes[level].RemoveSubindex(subindex);
			}
		}

		// The place in each node's list of the subindex of this definition that a deeper subindex
		// stands under.
		private int LinkLevel(Subindex<T> subindex)
		{
			// Walks up the parent chain from the subindex's parent. For S3 under S2 under S1 under
			// this definition, it checks S2, then S1, and returns S1.Depth. It is only reached
			// when the subindex is not a direct child.
			var link = (Subindex<T>)subindex.Parent;
			while (!Object.ReferenceEquals(link.Parent, definition2))
				link = (Subindex<T>)link.Parent;
			return link.Depth;
		}

		/// <summary>
		/// With several entries, the subindex's Depth is used as its position in the node's list.
		/// With one entry, the list is cleared whatever the Depth.
		/// </summary>
		private static void DetachSubindex(IndexNode node, Subindex<T> subindex)
		{
			if (node.SubindexNodes.Count > 1)
				node.SubindexNodes.RemoveAt(subindex.Depth);
			else
				node.SubindexNodes.Clear();
		}

		#endregion

		/// <summary>
		/// Conditional("DEBUG") drops calls to this method from builds without DEBUG. It builds the
		/// expected key lookup from the definition's scanner, then sums node item counts and XORs
		/// node key hashes the same way NodeCount is kept.
		/// </summary>
		[Conditional("DEBUG")]
		public void Validate()
		{
			int hashCode = 0;
			int itemCount = 0;

			ILookup<TKey, T> expectedIndexContents = null;

			{
				var selfAsIScanner = Definition as IIndexScanner<T>;

				if (selfAsIScanner != null)
				{
					expectedIndexContents = selfAsIScanner.All(Order.Unordered).ToLookup(definition2.KeyFunctionObject.AsDelegate());
				}
			}

			foreach (IndexNode node in Nodes())
			{
				itemCount += node.ItemCount;
				hashCode ^= DefaultKeyComparer.GetHashCode(node.Key);
			}
		}

		/// <summary>
		/// Calls made through IValidatable reach this empty body, not the checks above.
		/// </summary>
		void IValidatable.Validate()
		{
		}

		#endregion

		private sealed partial class IndexJoin<TElement1, TResult> : JoinEnumerableBase<T, TElement1, TResult>
		{
			/// <summary>
			/// The second index being joined. It shares the key type, so a node key from one side
			/// can be looked up directly on the other.
			/// </summary>
			private readonly SearchIndex<TElement1>.IndexBase<TKey> rightIndex;
			/// <summary>
			/// Each cache holds a lazy iterator, not materialized results, so every enumeration
			/// walks the current trees again.
			/// </summary>
			private IEnumerable<TResult> cachedPairs;
			private IEnumerable<TResult> cachedForwardJoin;
			private IEnumerable<TResult> cachedReverseJoin;

			public override Function<TElement1, TKey> InnerKeySelector
			{
				get { return rightIndex.definition2.KeyFunctionObject; }
			}

			public override Function<T, TKey> OuterKeySelector
			{
				get { return owner.definition2.KeyFunctionObject; }
			}

			public IndexJoin(IndexBase<TKey> owner, SearchIndex<TElement1>.IndexBase<TKey> rightIndex, JoinSpecification<T, TElement1, TResult> joinSpec)
				: base(owner, joinSpec)
			{
				this.rightIndex = rightIndex;
			}

			/// <summary>
			/// Picks a strategy by size. Either side empty gives nothing, a single-node side uses a
			/// shortcut enumerator, and equal Count and NodeCount use an intersection walk.
			/// Otherwise the side with fewer nodes drives an inner join. Ascending order is used
			/// unless the spec asks for Descending.
			/// </summary>
			public override IEnumerator<TResult> GetEnumerator()
			{
				if (owner.Count == 0 || rightIndex.Count == 0)
				{
					return EmptyEnumerator<TResult>.Instance;
				}

				if (owner.Count == 1)
				{
					if (rightIndex.Count == 1)
					{
						return EnumerateBothSingle();
					}
					else
					{
						return EnumerateLeftSingle();
					}
				}

				if (rightIndex.Count == 1)
				{
					return EnumerateRightSingle();
				}

				if (owner.Count == rightIndex.Count && owner.NodeCount == rightIndex.NodeCount)
				{
					if (cachedPairs == null)
						cachedPairs = ForwardPairs(joinSpec.Ordering != C1.LiveLinq.Order.Descending);

					return cachedPairs.GetEnumerator();
				}
				else if (owner.Count <= rightIndex.Count)
				{
					if (cachedForwardJoin == null)
						cachedForwardJoin = OrderedJoin(owner, rightIndex, SelectResult, joinSpec.Ordering != C1.LiveLinq.Order.Descending);

					return cachedForwardJoin.GetEnumerator();
				}
				else
				{
					if (cachedReverseJoin == null)
					{
						// The swapped selector lets the right index drive while still receiving
						// (inner, outer) arguments. Exceptions it throws are wrapped in an
						// InvalidOperationException.
						Func<TElement1, T, TResult> baseSelector = joinSpec.ResultSelector.Swap().AsDelegate();
						Func<TElement1, T, TResult> resultSelector = (i, o) =>
						{
							try
							{
								return baseSelector(i, o);
							}
							catch (Exception ex)
							{
								throw new InvalidOperationException(EMCommon.Exception_InResultSelectorWithoutBody, ex);
							}
						};

						cachedReverseJoin = SearchIndex<TElement1>.IndexBase<TKey>.IndexJoin<T, TResult>.OrderedJoin(rightIndex, owner, resultSelector, joinSpec.Ordering != C1.LiveLinq.Order.Descending);
					}

					return cachedReverseJoin.GetEnumerator();
				}
			}

			private IEnumerator<TResult> EnumerateBothSingle()
			{
				var enumerator = new BothSingleEnumerator(0);
				enumerator.owner = this;
				return enumerator;
			}

			private IEnumerator<TResult> EnumerateRightSingle()
			{
				var enumerator = new KeyJoinEnumerator(0);
				enumerator.owner = this;
				return enumerator;
			}

			/// <summary>
			/// With owner.Count of 1, the root is treated as the only left node, and its key is
			/// looked up on the right. A null key or a missing right node yields nothing.
			/// </summary>
			private IEnumerator<TResult> EnumerateLeftSingle()
			{
				IndexNode left = owner.Root2 as IndexNode;

				if (left.Key == null)
					yield break;

				var right = rightIndex.FindNode(left.Key) as SearchIndex<TElement1>.IndexBase<TKey>.IndexNode;

				if (right == null)
					yield break;

				// Single-item sides skip buffering. Otherwise the larger side is cached through
				// Sequence.CacheIfQuery and read by the inner loop. For 2 left and 5 right items,
				// the 5 right items are cached and read twice, giving 10 results ordered by left
				// item.
				if (left.ItemCount == 1)
				{
					if (right.ItemCount == 1)
					{
						yield return SelectResult(left.GetSingleItem(), right.GetSingleItem());
					}
					else
					{
						T leftItem = left.GetSingleItem();

						foreach (TElement1 rightItem in right)
							yield return SelectResult(leftItem, rightItem);
					}
				}
				else if (right.ItemCount == 1)
				{
					TElement1 rightItem = right.GetSingleItem();

					foreach (T leftItem in left)
						yield return SelectResult(leftItem, rightItem);
				}
				else if (left.ItemCount < right.ItemCount)
				{
					IEnumerable<TElement1> rightCache = Sequence.CacheIfQuery<TElement1>(right);

					foreach (T leftItem in left)
					{
						foreach (TElement1 rightItem in rightCache)
							yield return SelectResult(leftItem, rightItem);
					}
				}
				else
				{
					IEnumerable<T> leftCache = Sequence.CacheIfQuery<T>(left);

					foreach (TElement1 rightItem in right)
					{
						foreach (T leftItem in leftCache)
							yield return SelectResult(leftItem, rightItem);
					}
				}
			}

			/// <summary>
			/// Produces the cross product of items for each matched node pair, in pair order. The
			/// same single-item and smaller-outer-loop choices are made per pair as in
			/// EnumerateLeftSingle.
			/// </summary>
			private static IEnumerable<TResult> CreatePairSequence(IEnumerable<RedBlackTree2<TKey>.NodePair> nodePairs, Func<T, TElement1, TResult> resultSelector)
			{
				foreach (RedBlackTree2<TKey>.NodePair pair in nodePairs)
				{
					IndexNode left = pair.Left as IndexNode;
					var right = pair.Right as SearchIndex<TElement1>.IndexBase<TKey>.IndexNode;

					if (left.ItemCount == 1)
					{
						if (right.ItemCount == 1)
						{
							yield return resultSelector(left.GetSingleItem(), right.GetSingleItem());
						}
						else
						{
							T leftItem = left.GetSingleItem();

							foreach (TElement1 rightItem in right)
								yield return resultSelector(leftItem, rightItem);
						}
					}
					else if (right.ItemCount == 1)
					{
						TElement1 rightItem = right.GetSingleItem();

						foreach (T leftItem in left)
							yield return resultSelector(leftItem, rightItem);
					}
					else if (left.ItemCount < right.ItemCount)
					{
						IEnumerable<TElement1> rightCache = Sequence.CacheIfQuery<TElement1>(right);

						foreach (T leftItem in left)
						{
							foreach (TElement1 rightItem in rightCache)
								yield return resultSelector(leftItem, rightItem);
						}
					}
					else
					{
						IEnumerable<T> leftCache = Sequence.CacheIfQuery<T>(left);

						foreach (TElement1 rightItem in right)
						{
							foreach (T leftItem in leftCache)
								yield return resultSelector(leftItem, rightItem);
						}
					}
				}
			}

			/// <summary>
			/// Uses the trees' Intersect to find node pairs with equal keys in the requested
			/// direction.
			/// </summary>
			private IEnumerable<TResult> ForwardPairs(bool ascending)
			{
				return CreatePairSequence(owner.Intersect(rightIndex, ascending), SelectResult);
			}

			/// <summary>
			/// Static so that the reverse join can call the other generic instantiation with the
			/// right index as its left tree.
			/// </summary>
			private static IEnumerable<TResult> OrderedJoin(RedBlackTree2<TKey> left, RedBlackTree2<TKey> right, Func<T, TElement1, TResult> resultSelector, bool ascending)
			{
				return CreatePairSequence(left.InnerJoin(right, ascending), resultSelector);
			}
		}
	}
}
