using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace C1.LiveLinq.Collections
{
	/// <summary>
	/// Exposes a non-generic <see cref="IList"/> as an <see cref="IList{T}"/>. Every operation goes to
	/// the wrapped list; items are cast to <typeparamref name="T"/> as they are read.
	/// </summary>
	/// <typeparam name="T">The type of the items of the list.</typeparam>
	public class ListAdapter<T> : IList<T>, IList
	{
		private readonly IList list;

		/// <summary>
		/// Initializes a new instance of the <see cref="ListAdapter{T}"/> class over the given list.
		/// </summary>
		/// <param name="list">The list to wrap.</param>
		public ListAdapter(IList list)
		{
			this.list = list;
		}

		/// <summary>
		/// Gets or sets the item at the given position.
		/// </summary>
		public T this[int index]
		{
			get { return (T)this.list[index]; }
			set { this.list[index] = value; }
		}

		/// <summary>
		/// Gets the number of items in the list.
		/// </summary>
		public int Count
		{
			get { return this.list.Count; }
		}

		/// <summary>
		/// Gets a value indicating whether the list is read-only.
		/// </summary>
		public bool IsReadOnly
		{
			get { return this.list.IsReadOnly; }
		}

		/// <summary>
		/// Returns the position of the item, or -1 if the list does not hold it.
		/// </summary>
		public int IndexOf(T item)
		{
			return this.list.IndexOf(item);
		}

		/// <summary>
		/// Inserts the item at the given position.
		/// </summary>
		public void Insert(int index, T item)
		{
			this.list.Insert(index, item);
		}

		/// <summary>
		/// Removes the item at the given position.
		/// </summary>
		public void RemoveAt(int index)
		{
			this.list.RemoveAt(index);
		}

		/// <summary>
		/// Adds the item at the end of the list.
		/// </summary>
		public void Add(T item)
		{
			this.list.Add(item);
		}

		/// <summary>
		/// Removes all items.
		/// </summary>
		public void Clear()
		{
			this.list.Clear();
		}

		/// <summary>
		/// Determines whether the list holds the item.
		/// </summary>
		public bool Contains(T item)
		{
			return this.list.Contains(item);
		}

		/// <summary>
		/// Copies the items to the array, starting at the given position of the array.
		/// </summary>
		public void CopyTo(T[] array, int arrayIndex)
		{
			this.list.CopyTo(array, arrayIndex);
		}

		/// <summary>
		/// Removes the first occurrence of the item; returns false if the list does not hold it.
		/// </summary>
		public bool Remove(T item)
		{
			var index = this.list.IndexOf(item);

			if (index < 0)
			{
				return false;
			}

			this.list.RemoveAt(index);
			return true;
		}

		/// <summary>
		/// Returns an enumerator over the items.
		/// </summary>
		public IEnumerator<T> GetEnumerator()
		{
			return this.list.Cast<T>().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.list.GetEnumerator();
		}

		object IList.this[int index]
		{
			get { return this.list[index]; }
			set { this.list[index] = value; }
		}

		bool IList.IsFixedSize
		{
			get { return this.list.IsFixedSize; }
		}

		int IList.Add(object value)
		{
			return this.list.Add(value);
		}

		bool IList.Contains(object value)
		{
			return this.list.Contains(value);
		}

		int IList.IndexOf(object value)
		{
			return this.list.IndexOf(value);
		}

		void IList.Insert(int index, object value)
		{
			this.list.Insert(index, value);
		}

		void IList.Remove(object value)
		{
			this.list.Remove(value);
		}

		void ICollection.CopyTo(System.Array array, int index)
		{
			this.list.CopyTo(array, index);
		}

		object ICollection.SyncRoot
		{
			get { return this.list.SyncRoot; }
		}

		bool ICollection.IsSynchronized
		{
			get { return this.list.IsSynchronized; }
		}
	}
}
