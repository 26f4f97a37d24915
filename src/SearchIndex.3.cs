partial class SearchIndex<T0> {
	abstract partial class IndexBase<T1> : IndexQueryBase2<T1, T0>, IJoinableScanner<T0, T1>, IIndexMarker {
		sealed partial class GroupJoinQuery<h, T3> : JoinEnumerableBase<T0, System.Collections.Generic.IEnumerable<h>, T3> {
			sealed partial class FirstMatchEnumerator : System.Collections.Generic.IEnumerator<T3> {
				bool System.Collections.IEnumerator.MoveNext() {
					bool result = false;
					try {
						var outer = owner;

						switch (state) {
						case 0:
							state = -1;

							var left = outer.owner.Root2 as IndexNode;
							var right = outer.rightSource.Root2 as SearchIndex<h>.IndexBase<T1>.IndexNode;
							innerSource = null;

							// Only a root pair with equal, non-null keys is matched; a null key
							// never joins, so every left item then gets a null inner sequence.
							if (outer.owner.Comparer.Compare(left.Key, right.Key) == 0 && left.Key != null) {
								innerSource = right;

								// A multi-item inner node is cached so each left item in the group
								// re-reads the same items instead of enumerating the node again.
								if (right.ItemCount > 1)
									innerSource = C1.LiveLinq.Sequence.CacheIfQuery<h>(innerSource);
							}

							// A single-item node is returned directly and the enumerator goes to
							// state 1, so the next call ends without building a node enumerator.
							if (left.ItemCount == 1) {
								current = outer.SelectResult(left.GetSingleItem(), innerSource);
								state = 1;
								result = true;
								return true;
							}

							leftEnumerator = left.GetEnumerator();
							// State -3 marks an open left enumerator, which lets Dispose release
							// it if enumeration stops early.
							state = -3;
							break;
						case 1:
							state = -1;
							result = true;
							return false;
						case 2:
							state = -3;
							break;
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

						DisposeOuter();
						leftEnumerator = null;
						result = true;
						return false;
					} finally {
						// Any exit that did not set result, including an exception from the result
						// selector, disposes the enumerator so the left enumerator is not left
						// open.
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
		abstract class JoinEnumerableBase<T2, T3, f> : IOrderedSequence<f> {
			protected readonly JoinSpecification<T2, T3, f> joinSpec;
			protected readonly SearchIndex<T0>.IndexBase<T1> owner;
			System.Func<T2, T3, f> resultSelector2;
			OrderSpec<f> orderCache;
			bool orderBuilt; public abstract System.Collections.Generic.IEnumerator<f> GetEnumerator();
			public abstract C1.LiveLinq.Expressions.Function<T3, T1> InnerKeySelector { get; }
			public abstract C1.LiveLinq.Expressions.Function<T2, T1> OuterKeySelector { get; }


			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			public OrderSpec<f> Order {
				get {
					// The order spec is built on the first read and cached; the flag, not a null
					// check, marks it as built.
					if (!orderBuilt) {
						var inner = joinSpec;
						orderCache = OrderSpec<f>.m<T3, T2, f, T1>(inner.Ordering, OuterKeySelector, InnerKeySelector, joinSpec.ResultSelector);
						orderBuilt = true;
					}

					return orderCache;
				}
			}

			protected int CompareKeys(T1 a, T1 b) {
				return owner.Comparer.Compare(a, b);
			}

			protected JoinEnumerableBase(SearchIndex<T0>.IndexBase<T1> a, JoinSpecification<T2, T3, f> b) {
				owner = a;
				joinSpec = b;
				resultSelector2 = joinSpec.ResultSelector.AsDelegate();
			}

			protected virtual f SelectResult(T2 a, T3 b) {
				try {
					return resultSelector2(a, b);
				} catch (System.Exception ex) {
					// A selector failure is wrapped in InvalidOperationException with the original
					// as the inner exception.
					throw new System.InvalidOperationException(C1.EMCommon.Exception_InResultSelectorWithoutBody, ex);
				}
			}
		}
		sealed class GroupJoinSequence<h, f> : JoinEnumerableBase<T0, System.Collections.Generic.IEnumerable<h>, f> {
			readonly System.Collections.Generic.IEnumerable<h> source3;
			readonly C1.LiveLinq.Expressions.Function<h, T1> keySelector;
			readonly System.Collections.Generic.IEnumerable<f> groups;
			public override C1.LiveLinq.Expressions.Function<System.Collections.Generic.IEnumerable<h>, T1> InnerKeySelector { get { return null; } }
			public override C1.LiveLinq.Expressions.Function<T0, T1> OuterKeySelector { get { return owner.definition2.KeyFunctionObject; } }

			public GroupJoinSequence(System.Collections.Generic.IEnumerable<h> a, C1.LiveLinq.Expressions.Function<h, T1> b, SearchIndex<T0>.IndexBase<T1> c, JoinSpecification<T0, System.Collections.Generic.IEnumerable<h>, f> d) : base(c, d) {
				source3 = a;
				keySelector = b;

				// Ascending order takes the lookup path over index nodes; any other order merges
				// through the grouped dictionary.
				if (joinSpec.Ordering == C1.LiveLinq.Order.Ascending)
					groups = BuildLookup();
				else groups = BuildGrouped();
			}


			public override System.Collections.Generic.IEnumerator<f> GetEnumerator() {
				// An empty index yields nothing, even when the other sequence has items.
				if (owner.Count == 0) return EmptyEnumerator<f>.Instance;
				return groups.GetEnumerator();
			}

			System.Collections.Generic.IEnumerable<f> BuildGrouped() {
				var keys = new GroupDictionary<T1, System.Collections.Generic.List<h>>();
				var selector = keySelector.AsDelegate();

				foreach (var item in source3) {
					// The dictionary hands back one entry per key; its list is created on the
					// first item with that key, so keys with no items get no list.
					var val = (GroupEntry<T1, System.Collections.Generic.List<h>>)keys.e(selector(item));

					if (val.a == null)
						val.a = new System.Collections.Generic.List<h>();

					val.a.Add(item);
				}
				// The index is paired with the grouped keys; an index node with no matching key
				// comes back with a null Right and gets an empty group.
				foreach (var item in owner.Union(keys, joinSpec.Ordering == C1.LiveLinq.Order.Ascending)) {

					var key = (SearchIndex<T0>.IndexBase<T1>.IndexNode)item.Left;
					System.Collections.Generic.List<h> val = null;

					if (item.Right != null) {
						var v = (GroupEntry<T1, System.Collections.Generic.List<h>>)item.Right;
						val = v.a;
					}

					if (key.ItemCount == 1) {
						yield return SelectResult(key.GetSingleItem(), val);
						continue;
					}

					foreach (var x in key)
						yield return SelectResult(x, val);
				}
			}
			public System.Collections.Generic.IEnumerable<f> BuildLookup() {
				var data = System.Linq.Enumerable.ToLookup(source3, keySelector.AsDelegate());
				foreach (var item in owner.Nodes()) {
					var key = (IndexNode)item;
					// A null index key is never looked up, so those items always get an empty
					// group rather than items whose key is null.
					var val = key.Key != null ? data[key.Key] : null;
					if (key.ItemCount == 1) {
						yield return SelectResult(key.GetSingleItem(), val);
						continue;
					}

					foreach (var x in key)
						yield return SelectResult(x, val);
				}
			}


			protected override f SelectResult(T0 a, System.Collections.Generic.IEnumerable<h> b)
			{
				// A missing group is replaced with an empty sequence, so the result selector never
				// gets null.
				return base.SelectResult(a, b ?? System.Linq.Enumerable.Empty<h>());
			}
		}

		class RangeJoinSource<h, f> : IOrderedSequence<f> {
			private readonly System.Collections.Generic.IEnumerable<h> outer;
			private readonly SearchIndex<T0>.IndexBase<T1> owner;
			private readonly System.Func<h, T1> keySelector;
			private readonly JoinSpecification<T0, h, f> join;
			public OrderSpec<f> Order { get { return null; } }

			public RangeJoinSource(SearchIndex<T0>.IndexBase<T1> a, System.Collections.Generic.IEnumerable<h> b, System.Func<h, T1> c, JoinSpecification<T0, h, f> d) {
				// Range joins support only ascending order; any other ordering is rejected when
				// the object is built.
				if (d.Ordering != C1.LiveLinq.Order.Ascending)
					throw new System.NotSupportedException(C1.LiveLinq.Indexing.EMIndexing.RangeJoin_OrderingNotSupported);

				owner = a;
				keySelector = c;
				join = d;
				outer = b;
			}

			public System.Collections.Generic.IEnumerator<f> GetEnumerator() {
				var nodes = owner.GetBuckets();
				switch (join.Operator) {
					case C1.LiveLinq.Indexing.Search.JoinOperator.Less: return EnumerateBelow(nodes, false);
					case C1.LiveLinq.Indexing.Search.JoinOperator.LessOrEqual: return EnumerateBelow(nodes, true);
					case C1.LiveLinq.Indexing.Search.JoinOperator.Greater: return EnumerateAbove(nodes, false);
					case C1.LiveLinq.Indexing.Search.JoinOperator.GreaterOrEqual: return EnumerateAbove(nodes, true);
					// Only the four comparison operators are handled; any other value throws.
					default: throw ExceptionFactory.a<C1.LiveLinq.Indexing.Search.JoinOperator>(join.Operator);
				}
			}
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			System.Collections.Generic.IEnumerator<f> EnumerateAbove(SearchIndex<T0>.IndexBase<T1>.IndexNode[] a, bool b) {
				// For GreaterOrEqual the threshold is -1, so the scan stops only when a bucket key
				// is strictly below the outer key; for Greater it is 0, so an equal key also stops
				// the scan.
				var greaterEqual = b ? -1 : 0;
				var selector = join.ResultSelector.AsDelegate();

				foreach (var item in outer) {
					var max = keySelector(item);

					// Buckets are walked from the highest key downward, so every bucket joined
					// lies above the outer key and the loop can break at the first one that does
					// not.
					for (var i = a.Length - 1; i >= 0; i--) {
						if (owner.Comparer.Compare(a[i].Key, max) <= greaterEqual) break;

						foreach (var n in a[i])
							yield return selector(n, item);
					}
				}
			}

			System.Collections.Generic.IEnumerator<f> EnumerateBelow(SearchIndex<T0>.IndexBase<T1>.IndexNode[] a, bool b) {
				// For LessOrEqual the threshold is 1, so an equal bucket key is still joined and
				// the scan stops at the first greater key; for Less an equal key already stops it.
				var lesserEqual = b ? 1 : 0;
				var selector = join.ResultSelector.AsDelegate();

				foreach (var item in outer) {
					var min = keySelector(item);

					// Buckets are walked from the lowest key upward and the loop breaks at the
					// first key that fails the bound, so no later bucket is visited for this outer
					// item.
					for (var i = 0; i < a.Length; i++) {
						if (owner.Comparer.Compare(a[i].Key, min) >= lesserEqual) break;

						foreach (var n in a[i])
							yield return selector(n, item);
					}
				}
			}
		}

		sealed partial class GroupSelector<h, T3> : JoinEnumerableBase<T0, h, T3> {
			readonly System.Collections.Generic.IEnumerable<h> source4;
			readonly C1.LiveLinq.Expressions.Function<h, T1> keySelector;
			readonly System.Collections.Generic.IEnumerable<T3> results;
			public override C1.LiveLinq.Expressions.Function<T0, T1> OuterKeySelector { get { return owner.definition2.KeyFunctionObject; } }
			public override C1.LiveLinq.Expressions.Function<h, T1> InnerKeySelector { get { return keySelector; } }

			public GroupSelector(System.Collections.Generic.IEnumerable<h> a, C1.LiveLinq.Expressions.Function<h, T1> b, SearchIndex<T0>.IndexBase<T1> c, JoinSpecification<T0, h, T3> d) : base(c, d) {
				source4 = a;
				keySelector = b;

				if (joinSpec.Ordering == C1.LiveLinq.Order.Ascending)
					results = EnumerateUnordered();
				else results = this.BuildOrdered();
			}

			public override System.Collections.Generic.IEnumerator<T3> GetEnumerator() {
				if (owner.Count == 0) return EmptyEnumerator<T3>.Instance;
				return results.GetEnumerator();
			}

			System.Collections.Generic.IEnumerable<T3> BuildOrdered() {
				return EnumerateOrdered(owner.InnerProjectedJoin(source4, keySelector, joinSpec.Ordering == C1.LiveLinq.Order.Ascending));
			}

			System.Collections.Generic.IEnumerable<T3> EnumerateOrdered(System.Collections.Generic.IEnumerable<RedBlackTree2<T1>.KeyedNode<h>> a) {
				// State -2 marks an enumerable that has not handed out an enumerator yet; the
				// thread id is recorded alongside it.
				var enumerable = new GroupSelectEnumerator(-2);
				enumerable.owner = this;
				enumerable.Groups = a;
				return enumerable;
			}

			public System.Collections.Generic.IEnumerable<T3> EnumerateUnordered() {
				var enumerable = new KeySelectEnumerator(-2);
				enumerable.owner = this;
				return enumerable;
			}

			sealed partial class GroupSelectEnumerator : System.Collections.Generic.IEnumerable<T3>, System.Collections.Generic.IEnumerator<T3> {
				private int state;
				private T3 current;
				private int threadId;
				public GroupSelector<h, T3> owner;
				private System.Collections.Generic.IEnumerable<RedBlackTree2<T1>.KeyedNode<h>> source;
				public System.Collections.Generic.IEnumerable<RedBlackTree2<T1>.KeyedNode<h>> Groups;
				private System.Func<T0, h, T3> resultSelector5;
				private System.Collections.Generic.IEnumerator<RedBlackTree2<T1>.KeyedNode<h>> groupEnumerator;
				private RedBlackTree2<T1>.KeyedNode<h> currentGroup;
				private System.Collections.Generic.IEnumerator<T0> innerEnumerator;

				[System.Diagnostics.DebuggerHidden]
				public GroupSelectEnumerator(int state) {
					this.state = state;
					threadId = System.Environment.CurrentManagedThreadId;
				}

				[System.Diagnostics.DebuggerHidden]
				void System.IDisposable.Dispose() {
					int value = state;
					// Only states with open resources release anything; -4 and 2 also hold an
					// inner item enumerator, which is disposed before the group enumerator.
					if (value == -4 || value == -3 || value == 1 || value == 2) {
						try {
							if (value == -4 || value == 2)
								DisposeItems();
						} finally {
							DisposeGroups();
						}
					}
				}
			}
		}
	}

}
