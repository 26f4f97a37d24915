partial class SearchIndex<T> {
	abstract partial class IndexBase<TKey> : IndexQueryBase2<TKey, T>, IJoinableScanner<T, TKey>, IIndexMarker {
		sealed partial class GroupJoinQuery<h, T3> : JoinEnumerableBase<T, System.Collections.Generic.IEnumerable<h>, T3> {
			sealed partial class FirstMatchEnumerator : System.Collections.Generic.IEnumerator<T3> {
				bool System.Collections.IEnumerator.MoveNext() {
					bool result = false;
					try {
						var outer = owner;

						switch (state) {
						case 0:
							state = -1;

							// Both roots are cast to index nodes, and only their keys are
							// compared, so at most one right node can serve as the shared inner
							// group for every left item.
							var left = outer.owner.Root2 as IndexNode;
							var right = outer.rightSource.Root2 as SearchIndex<h>.IndexBase<TKey>.IndexNode;
							innerSource = null;

							// The right node becomes the inner group only when the root keys
							// compare equal and the left key is non-null; otherwise innerSource
							// stays null.
							if (outer.owner.Comparer.Compare(left.Key, right.Key) == 0 && left.Key != null) {
								innerSource = right;

								// A right node holding several items goes through
								// Sequence.CacheIfQuery before the same object is handed to every
								// left item.
								if (right.ItemCount > 1)
									innerSource = C1.LiveLinq.Sequence.CacheIfQuery<h>(innerSource);
							}

							// A single-item left node yields one result without creating an
							// enumerator, and state 1 makes the next call report the end.
							if (left.ItemCount == 1) {
								current = outer.SelectResult(left.GetSingleItem(), innerSource);
								state = 1;
								result = true;
								return true;
							}

							// A multi-item left node is walked item by item: state -3 breaks out
							// of the switch into the MoveNext call below, and state 2 resumes
							// there on later calls.
							leftEnumerator = left.GetEnumerator();
							state = -3;
							break;
						case 1:
							state = -1;
							result = true;
							return false;
						case 2:
							state = -3;
							break;
						// Covers state -1, reached after the sequence has ended or been disposed,
						// so further calls keep returning false.
						default:
							result = true;
							return false;
						}

						if (leftEnumerator.MoveNext()) {
							current = outer.SelectResult(leftEnumerator.Current, innerSource);
							state = 2;
							result = true;
							return true;
						}

						// At the end, DisposeOuter sets state -1 and disposes the left enumerator,
						// which is then cleared so it is not disposed a second time.
						DisposeOuter();
						leftEnumerator = null;
						result = true;
						return false;
					} finally {
						// Every return path sets result to true first, so Dispose runs here only
						// when an exception escapes from the selector or the enumerator.
						if (!result) ((System.IDisposable)this).Dispose();
					}
				}

				private void DisposeOuter() {
					state = -1;
					if (leftEnumerator != null)
					{
						leftEnumerator.Dispose();
					}
				}
				T3 System.Collections.Generic.IEnumerator<T3>.Current {
					[System.Diagnostics.DebuggerHidden]
					get { return current; }
				}

				/// <summary>
				/// Rewinding is not supported; a fresh enumerator is needed to iterate again.
				/// </summary>
				[System.Diagnostics.DebuggerHidden]
				void System.Collections.IEnumerator.Reset() {
					throw new System.NotSupportedException();
				}

				object System.Collections.IEnumerator.Current {
					[System.Diagnostics.DebuggerHidden]
					get { return current; }
				}

			}
		}
		/// <summary>
		/// Shared base for join sequences over the owning index; it holds the join specification
		/// and a result selector compiled once, and builds the Order description on first request.
		/// </summary>
		abstract class JoinEnumerableBase<T2, T3, f> : IOrderedSequence<f> {
			protected readonly JoinSpecification<T2, T3, f> joinSpec;
			protected readonly SearchIndex<T>.IndexBase<TKey> owner;
			System.Func<T2, T3, f> resultSelector2;
			OrderSpec<f> orderCache;
			/// <summary>
			/// A separate flag marks the order as computed, so a null result from Combine is also
			/// cached and not rebuilt.
			/// </summary>
			bool orderBuilt; public abstract System.Collections.Generic.IEnumerator<f> GetEnumerator();
			/// <summary>
			/// Subclasses supply both key selectors; Order passes them to OrderSpec.Combine
			/// together with the join ordering and the result selector.
			/// </summary>
			public abstract C1.LiveLinq.Expressions.Function<T3, TKey> InnerKeySelector { get; }
			public abstract C1.LiveLinq.Expressions.Function<T2, TKey> OuterKeySelector { get; }


			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			public OrderSpec<f> Order {
				get {
					if (!orderBuilt) {
						var inner = joinSpec;
						orderCache = OrderSpec<f>.Combine<T3, T2, f, TKey>(inner.Ordering, OuterKeySelector, InnerKeySelector, joinSpec.ResultSelector);
						orderBuilt = true;
					}

					return orderCache;
				}
			}

			protected int CompareKeys(TKey a, TKey b) {
				return owner.Comparer.Compare(a, b);
			}

			/// <summary>
			/// The result selector expression is compiled to a delegate once here, not once per
			/// result.
			/// </summary>
			protected JoinEnumerableBase(SearchIndex<T>.IndexBase<TKey> a, JoinSpecification<T2, T3, f> b) {
				owner = a;
				joinSpec = b;
				resultSelector2 = joinSpec.ResultSelector.AsDelegate();
			}

			/// <summary>
			/// Any exception from the user selector is rethrown as InvalidOperationException, with
			/// the original kept as the inner exception; subclasses override this to adjust
			/// arguments before calling it.
			/// </summary>
			protected virtual f SelectResult(T2 a, T3 b) {
				try {
					return resultSelector2(a, b);
				} catch (System.Exception ex) {
					throw new System.InvalidOperationException(C1.EMCommon.Exception_InResultSelectorWithoutBody, ex);
				}
			}
		}
		sealed class GroupJoinSequence<h, f> : JoinEnumerableBase<T, System.Collections.Generic.IEnumerable<h>, f> {
			readonly System.Collections.Generic.IEnumerable<h> source3;
			readonly C1.LiveLinq.Expressions.Function<h, TKey> keySelector;
			readonly System.Collections.Generic.IEnumerable<f> groups;
			/// <summary>
			/// The inner side of a group join is a whole group rather than a single keyed item, so
			/// there is no inner key selector.
			/// </summary>
			public override C1.LiveLinq.Expressions.Function<System.Collections.Generic.IEnumerable<h>, TKey> InnerKeySelector { get { return null; } }
			public override C1.LiveLinq.Expressions.Function<T, TKey> OuterKeySelector { get { return owner.definition2.KeyFunctionObject; } }

			public GroupJoinSequence(System.Collections.Generic.IEnumerable<h> a, C1.LiveLinq.Expressions.Function<h, TKey> b, SearchIndex<T>.IndexBase<TKey> c, JoinSpecification<T, System.Collections.Generic.IEnumerable<h>, f> d) : base(c, d) {
				source3 = a;
				keySelector = b;

				// An unordered join takes the lookup path over index nodes; an ordered one merges
				// through the grouped dictionary.
				if (joinSpec.Ordering == C1.LiveLinq.Order.Unordered)
					groups = BuildLookup();
				else groups = BuildGrouped();
			}


			/// <summary>
			/// BuildGrouped and BuildLookup are iterators, so the inner source is read only when
			/// enumeration starts, on every GetEnumerator call; an empty index returns at once
			/// without reading it.
			/// </summary>
			public override System.Collections.Generic.IEnumerator<f> GetEnumerator() {
				if (owner.Count == 0) return EmptyEnumerator<f>.Instance;
				return groups.GetEnumerator();
			}

			/// <summary>
			/// Two passes: the inner items are first grouped into lists by key, then owner.Union
			/// pairs each index node (Left) with its group entry (Right), passing a flag that is
			/// true only for ascending order.
			/// </summary>
			System.Collections.Generic.IEnumerable<f> BuildGrouped() {
				var keys = new GroupDictionary<TKey, System.Collections.Generic.List<h>>();
				var selector = keySelector.AsDelegate();

				foreach (var item in source3) {
					// A newly added entry has a null Value, so its list is created when the first
					// item with that key arrives.
					var val = (GroupEntry<TKey, System.Collections.Generic.List<h>>)keys.GetOrAdd(selector(item));

					if (val.Value == null)
						val.Value = new System.Collections.Generic.List<h>();

					val.Value.Add(item);
				}
				foreach (var item in owner.Union(keys, joinSpec.Ordering == C1.LiveLinq.Order.Ascending)) {

					var key = (SearchIndex<T>.IndexBase<TKey>.IndexNode)item.Left;
					System.Collections.Generic.List<h> val = null;

					// A null Right means no inner item has this node's key; val stays null and the
					// SelectResult override turns it into an empty sequence.
					if (item.Right != null) {
						var v = (GroupEntry<TKey, System.Collections.Generic.List<h>>)item.Right;
						val = v.Value;
					}

					if (key.ItemCount == 1) {
						yield return SelectResult(key.GetSingleItem(), val);
						continue;
					}

					// Every item in the node receives the same list; a node with 3 items and 2
					// matching inner items yields 3 results, each given those 2 items.
					foreach (var x in key)
						yield return SelectResult(x, val);
				}
			}
			public System.Collections.Generic.IEnumerable<f> BuildLookup() {
				// ToLookup without a comparer matches keys by the default equality of TKey, not by
				// owner.Comparer.
				var data = System.Linq.Enumerable.ToLookup(source3, keySelector.AsDelegate());
				foreach (var item in owner.Nodes()) {
					var key = (IndexNode)item;
					// Nodes with a null key get no group; the lookup indexer returns an empty
					// sequence for any other key that has no inner items.
					var val = key.Key != null ? data[key.Key] : null;
					if (key.ItemCount == 1) {
						yield return SelectResult(key.GetSingleItem(), val);
						continue;
					}

					foreach (var x in key)
						yield return SelectResult(x, val);
				}
			}


			/// <summary>
			/// A missing group is replaced with an empty sequence, so the result selector is never
			/// passed null.
			/// </summary>
			protected override f SelectResult(T a, System.Collections.Generic.IEnumerable<h> b)
			{
				return base.SelectResult(a, b ?? System.Linq.Enumerable.Empty<h>());
			}
		}

		/// <summary>
		/// Pairs each outer item with index items whose keys compare less, less-or-equal, greater
		/// or greater-or-equal to the outer key, scanning the bucket array for each outer item.
		/// </summary>
		class RangeJoinSource<h, f> : IOrderedSequence<f> {
			private readonly System.Collections.Generic.IEnumerable<h> outer;
			private readonly SearchIndex<T>.IndexBase<TKey> owner;
			private readonly System.Func<h, TKey> keySelector;
			private readonly JoinSpecification<T, h, f> join;
			public OrderSpec<f> Order { get { return null; } }

			public RangeJoinSource(SearchIndex<T>.IndexBase<TKey> a, System.Collections.Generic.IEnumerable<h> b, System.Func<h, TKey> c, JoinSpecification<T, h, f> d) {
				// Range joins yield their pairs in the outer sequence's order and cannot order them;
				// a request for any order is rejected when the object is built.
				if (d.Ordering != C1.LiveLinq.Order.Unordered)
					throw new System.NotSupportedException(C1.LiveLinq.Indexing.EMIndexing.RangeJoin_OrderingNotSupported);

				owner = a;
				keySelector = c;
				join = d;
				outer = b;
			}

			/// <summary>
			/// The buckets are fetched again on every enumeration, and the join operator picks the
			/// scan direction; any other operator value throws.
			/// </summary>
			public System.Collections.Generic.IEnumerator<f> GetEnumerator() {
				var nodes = owner.GetBuckets();
				switch (join.Operator) {
					case C1.LiveLinq.Indexing.Search.JoinOperator.Less: return EnumerateBelow(nodes, false);
					case C1.LiveLinq.Indexing.Search.JoinOperator.LessOrEqual: return EnumerateBelow(nodes, true);
					case C1.LiveLinq.Indexing.Search.JoinOperator.Greater: return EnumerateAbove(nodes, false);
					case C1.LiveLinq.Indexing.Search.JoinOperator.GreaterOrEqual: return EnumerateAbove(nodes, true);
					default: throw ExceptionFactory.CreateUnexpectedEnumException<C1.LiveLinq.Indexing.Search.JoinOperator>(join.Operator);
				}
			}
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			System.Collections.Generic.IEnumerator<f> EnumerateAbove(SearchIndex<T>.IndexBase<TKey>.IndexNode[] a, bool b) {
				// With b, the scan stops only when a bucket key is below the outer key, so equal
				// keys are included. For buckets 3, 5, 7 and outer key 5, Greater yields 7, while
				// GreaterOrEqual yields 7 and then 5.
				var greaterEqual = b ? -1 : 0;
				var selector = join.ResultSelector.AsDelegate();

				// Results come grouped by outer item, in the order of the outer sequence, which is
				// why no Order is reported.
				foreach (var item in outer) {
					var max = keySelector(item);

					// The scan runs from the end of the array and stops at the first bucket that
					// fails the test.
					for (var i = a.Length - 1; i >= 0; i--) {
						if (owner.Comparer.Compare(a[i].Key, max) <= greaterEqual) break;

						// The index item is the first selector argument and the outer item the
						// second.
						foreach (var n in a[i])
							yield return selector(n, item);
					}
				}
			}

			System.Collections.Generic.IEnumerator<f> EnumerateBelow(SearchIndex<T>.IndexBase<TKey>.IndexNode[] a, bool b) {
				// With b, only a bucket key above the outer key ends the scan. For buckets 3, 5, 7
				// and outer key 5, Less yields 3, while LessOrEqual yields 3 and then 5.
				var lesserEqual = b ? 1 : 0;
				var selector = join.ResultSelector.AsDelegate();

				foreach (var item in outer) {
					var min = keySelector(item);

					for (var i = 0; i < a.Length; i++) {
						if (owner.Comparer.Compare(a[i].Key, min) >= lesserEqual) break;

						foreach (var n in a[i])
							yield return selector(n, item);
					}
				}
			}
		}

		sealed partial class GroupSelector<TInner, TResult> : JoinEnumerableBase<T, TInner, TResult> {
			readonly System.Collections.Generic.IEnumerable<TInner> source4;
			readonly C1.LiveLinq.Expressions.Function<TInner, TKey> keySelector;
			readonly System.Collections.Generic.IEnumerable<TResult> results;
			public override C1.LiveLinq.Expressions.Function<T, TKey> OuterKeySelector { get { return owner.definition2.KeyFunctionObject; } }
			/// <summary>
			/// Unlike the group join, each inner item is keyed individually by the supplied
			/// selector.
			/// </summary>
			public override C1.LiveLinq.Expressions.Function<TInner, TKey> InnerKeySelector { get { return keySelector; } }

			public GroupSelector(System.Collections.Generic.IEnumerable<TInner> a, C1.LiveLinq.Expressions.Function<TInner, TKey> b, SearchIndex<T>.IndexBase<TKey> c, JoinSpecification<T, TInner, TResult> d) : base(c, d) {
				source4 = a;
				keySelector = b;

				if (joinSpec.Ordering == C1.LiveLinq.Order.Unordered)
					results = EnumerateUnordered();
				else results = this.BuildOrdered();
			}

			/// <summary>
			/// An empty index short-circuits before the prepared result sequence is touched.
			/// </summary>
			public override System.Collections.Generic.IEnumerator<TResult> GetEnumerator() {
				if (owner.Count == 0) return EmptyEnumerator<TResult>.Instance;
				return results.GetEnumerator();
			}

			System.Collections.Generic.IEnumerable<TResult> BuildOrdered() {
				// The ascending flag is true only for Order.Ascending; the index's inner projected
				// join output is handed to EnumerateOrdered.
				return EnumerateOrdered(owner.InnerProjectedJoin(source4, keySelector, joinSpec.Ordering == C1.LiveLinq.Order.Ascending));
			}

		}
	}

}
