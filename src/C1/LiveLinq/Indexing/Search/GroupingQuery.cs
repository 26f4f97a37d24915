using System.Collections;
using System.Collections.Generic;

namespace C1.LiveLinq.Indexing.Search
{
	/// <summary>
	/// Represents a grouping of elements by key.
	/// </summary>
	/// <typeparam name="T">
	/// The element type grouped using an external key object.
	/// </typeparam>
	public abstract class GroupingQuery<T> : IOrderedSequence<IndexedGroup<T>>, IEnumerable<IndexedGroup<T>>
	{
		internal abstract IndexQuery<T> UnderlyingQuery { get; }

		/// <summary>
		/// Null means the groups come in no particular order.
		/// </summary>
		internal abstract OrderSpec<IndexedGroup<T>> Order { get; }

		/// <summary>
		/// Returns an enumerator that iterates through the collection.
		/// </summary>
		/// <returns>
		/// A collection with <see cref="IndexedGroup{T}.Key"/>
		/// of type Object and elements of type <typeparamref name="T"/>.
		/// </returns>
		public abstract IEnumerator<IndexedGroup<T>> GetEnumerator();

		OrderSpec<IndexedGroup<T>> IOrderedSequence<IndexedGroup<T>>.Order
		{ get { return Order; } }

		/// <summary>
		/// Internal constructor, so only types in this library can derive from it.
		/// </summary>
		internal GroupingQuery()
		{
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			// Goes through the generic interface so the abstract override in the derived class is
			// used.
			return ((IEnumerable<IndexedGroup<T>>) this).GetEnumerator();
		}
	}
}
