using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using C1.LiveLinq.Expressions;

namespace C1.LiveLinq.Indexing.Search
{
	/// <summary>
	/// Represents a query against the current index
	/// that enumerates to matching elements.
	/// </summary>
	/// <typeparam name="TKey">
	/// The key type used to search in the current index.
	/// </typeparam>
	/// <typeparam name="T">
	/// The source type being searched by the current query.
	/// </typeparam>
	public abstract class IndexQuery<T, TKey> : IndexQuery<T>
	{
		internal abstract IIndexScanner<T, TKey> ParentScanner { get; }

		internal IndexQuery()
		{
		}
		
		/// <summary>
		/// Key grouping is available only when the index algorithm supports index joins.
		/// </summary>
		internal sealed override bool SupportsKeyGrouping
		{
			get { return Definition2.Algorithm.SupportsIndexJoin; }
		}

		/// <summary>
		/// Groups the elements of the current query collection according to the grouping key.
		/// </summary>
		/// <returns>
		/// A typed collection of grouping query objects
		/// where each grouping contains a
		/// collection of matching elements.
		/// </returns>
		public virtual GroupingQuery<TKey, T> GroupByKey()
		{
			throw ExceptionFactory.CreateNotSupportedException(Definition2.Algorithm.SupportsIndexJoin);
		}

		internal sealed override IIndexScanner<T> GetScanner()
		{
			return ParentScanner;
		}

		/// <summary>
		/// Adapts a typed grouping to the untyped GroupingQuery. It yields each typed group as an
		/// IndexedGroup of T and rewrites the ordering to match.
		/// </summary>
		sealed class KeyGroupingQuery : GroupingQuery<T>, IEnumerable
		{
			private readonly GroupingQuery<TKey, T> source;

			public KeyGroupingQuery(GroupingQuery<TKey, T> source)
			{
				this.source = source;
			}

			internal override IndexQuery<T> UnderlyingQuery
			{
				get { return source.UnderlyingQuery; }
			}
			
			OrderSpec<IndexedGroup<T>> orderCache;
			internal override OrderSpec<IndexedGroup<T>> Order
			{
				get
				{
					// Built once and then cached. If the source has no order, the result stays
					// null and is recomputed on each access.
					if (orderCache == null && source.Order != null)
					{
						var orderFuncs = new OrderKey<IndexedGroup<T>>[source.Order.Keys.Count];
						var param = Expression.Parameter(typeof(IndexedGroup<T>), "g");
						// Each typed order key is rewritten to take an untyped group and cast it
						// to the typed group. This lets the same key expressions sort the untyped
						// sequence.
						var cast = Expression.Convert(param, typeof(IndexedGroup<TKey, T>));

						for (int i = 0; i < orderFuncs.Length; i++)
						{
							var orderKeyExpr = source.Order.Keys[i].KeySelector;
							// Replaces the selector's parameter with the cast, giving a lambda
							// over the untyped group with the same body.
							var expr = orderKeyExpr.Body.Replace(orderKeyExpr.Parameters[0], cast);
							orderFuncs[i] = source.Order.Keys[i].Create<IndexedGroup<T>>
								(Lambda.Function(expr, param));
						}
						this.orderCache = new OrderSpec<IndexedGroup<T>>(orderFuncs);
					}

					return orderCache;
				}
			}

			public override IEnumerator<IndexedGroup<T>> GetEnumerator()
			{
				// The foreach cast is a no-op, because every group from the typed source already
				// is an IndexedGroup of TKey and T.
				foreach (IndexedGroup<TKey, T> group in source)
					yield return group;
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return this.GetEnumerator();
			}
		}
		
		/// <summary>
		/// Groups the elements of the current query collection according to the grouping key.
		/// </summary>
		/// <returns>
		/// A collection of grouping query objects
		/// where each grouping contains a
		/// collection of matching elements.
		/// </returns>
		public sealed override GroupingQuery<T> GroupByUntypedKey()
		{
			// Builds on GroupByKey, so a query that does not override it throws here as well.
			return new KeyGroupingQuery(this.GroupByKey());
		}
	}
}
