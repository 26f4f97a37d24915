using System.Collections;
using System.Collections.Generic;

namespace C1.LiveLinq.Indexing.Search
{
	/// <summary>
	/// Represents a grouping of elements on a typed key
	/// of type <typeparamref name="TKey"/>.
	/// </summary>
	/// <typeparam name="TKey">
	/// The type of the key of this query.
	/// </typeparam>
	/// <typeparam name="T">
	/// The element type grouped using an external key object.
	/// </typeparam>
	public abstract class GroupingQuery<TKey, T> : IOrderedSequence<IndexedGroup<TKey, T>>, IEnumerable<IndexedGroup<TKey, T>>
	{
		/// <summary>
		/// The typed query whose matches are split into these groups.
		/// </summary>
		internal abstract IndexQuery<T, TKey> UnderlyingQuery { get; }

		/// <summary>
		/// Null when no ordering applies to the groups.
		/// </summary>
		internal abstract OrderSpec<IndexedGroup<TKey, T>> Order { get; }

		/// <summary>
		/// Returns an enumerator that iterates through a collection.
		/// </summary>
		/// <returns>
		/// An IEnumerator object that can be used to iterate through the collection.
		/// </returns>
		public abstract IEnumerator<IndexedGroup<TKey, T>> GetEnumerator();

		/// <summary>
		/// Internal so that derived types stay inside this library.
		/// </summary>
		internal GroupingQuery()
		{
		}

		OrderSpec<IndexedGroup<TKey, T>> IOrderedSequence<IndexedGroup<TKey, T>>.Order
		{ get { return Order; } }

		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable<IndexedGroup<TKey, T>>) this).GetEnumerator();
		}
	}
}
