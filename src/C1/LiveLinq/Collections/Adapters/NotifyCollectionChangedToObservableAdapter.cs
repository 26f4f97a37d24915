using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

using C1.LiveLinq;
using C1.LiveLinq.Collections;
using C1.LiveLinq.Listeners;

namespace C1.LiveLinq.Collections.Adapters
{
	/// <summary>
	/// Exposes a live propertychange and collection notification adapter to clients of
	/// the <see cref="C1.LiveLinq.IObservableSource{T}"/> interface with implicit ordinals.
	/// Not intended to be part of the public API.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class NotifyCollectionChangedToObservableAdapter<T> : ObservableAdapter<T>, IList<T>
	{
		/// <summary>
		/// Either the source itself when it is an IList&lt;T&gt;, or a typed wrapper over its
		/// non-generic IList. Every list operation below goes through here, so notices come back
		/// only via the source's CollectionChanged.
		/// </summary>
		private IList<T> items;
        /// <summary>
        /// Off until EnableItemOrdinals is called. After that, each item property change costs a
        /// linear IndexOf to find its position.
        /// </summary>
        private bool supportsOrdinals;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="NotifyCollectionChangedToObservableAdapter{T}"/> decorator
		/// and specifies a strategy for rendering synchronization events.
		/// </summary>
		/// <param name="source">
		/// The <see cref="INotifyCollectionChanged"/> object that is to be wrapped as an 
		/// <see cref="IObservableSource{T}"/>.
		/// </param>
		/// <param name="itemListener">
		/// The strategy for rendering synchronization events.
		/// </param>
		public NotifyCollectionChangedToObservableAdapter(INotifyCollectionChanged source, PropertyChangeListener<T> itemListener)
			: base(source, itemListener)
		{
			this.items = source as IList<T>;
			
			if (this.items == null)
			{
				// Throws if the source implements neither IList<T> nor IList.
				this.items = new ListAdapter<T>((IList)source);
			}
		}

		/// <summary>
		/// Finds an item by scanning.
		/// </summary>
		/// <param name="item">The item to find.</param>
		/// <returns>The ordinal of the item (-1 if not found).</returns>
		protected override int FindOrdinal(T item)
		{
            // Without ordinals enabled, Modify notices carry -1 from the base class.
            if (this.supportsOrdinals)
            {
				return IndexOf(item);
            }

			return base.FindOrdinal(item);
		}

		/// <summary>
		/// Reports whether ordinals for any item are supported by this collection.
		/// </summary>
		public override bool SupportsItemOrdinals
		{
			get
			{
				// Always true because a position can always be found by scanning the wrapped list.
				return true;
			}
		}

		/// <summary>
		/// Enables ordinal for any item.
		/// </summary>
		public override void EnableItemOrdinals()
		{
			this.supportsOrdinals = true;
		}
		
		/// <summary>
		/// Determines the index of a specific item in the <see cref="IList{T}"/>.
		/// </summary>
		/// <param name="item">
		/// The object to locate in the <see cref="IList{T}"/>.
		/// </param>
		/// <returns>
		/// The index of item if found in the list; otherwise, -1.
		/// </returns>
		public int IndexOf(T item)
		{
			// Returns the first match, so with duplicate items a Modify notice reports the first
			// position.
			return this.items.IndexOf(item);
		}

		/// <summary>
		/// Inserts an item to the <see cref="IList{T}"/> at the specified index.
		/// </summary>
		/// <param name="index">
		/// The zero-based index at which item should be inserted.
		/// </param>
		/// <param name="item">
		/// The object to insert into the <see cref="IList{T}"/>.
		/// The value can be null for reference types.
		/// </param>
		public void Insert(int index, T item)
		{
			// No notice is raised here. The source raises CollectionChanged, which the base class
			// turns into an Add.
			this.items.Insert(index, item);
		}

		/// <summary>
		/// Removes the <see cref="IList{T}"/> item at the specified index.
		/// </summary>
		/// <param name="index">
		/// The zero-based index of the item to remove.
		/// </param>
		public void RemoveAt(int index)
		{
			// The Remove notice comes from the source's CollectionChanged, not from this call.
			this.items.RemoveAt(index);
		}

		/// <summary>
		/// Gets or sets the element at the specified index.
		/// </summary>
		/// <returns>
		/// The element at the specified index.
		/// </returns>
		/// <param name="index">
		/// The zero-based index of the element to get or set.
		/// </param>
		public T this[int index]
		{
			get
			{
				return items[index];
			}

			set
			{
				// A set is reported through the source's Replace event, as a Remove followed by an
				// Add.
				items[index] = value;
			}
		}

		/// <summary>
		/// Adds an item to the end of the <see cref="IList{T}"/>.
		/// </summary>
		/// <param name="item">
		/// The object to add to the <see cref="IList{T}"/>.
		/// The value can be null for reference types.
		/// </param>
		public void Add(T item)
		{
			this.items.Add(item);
		}

		/// <summary>
		/// Removes all items from the <see cref="IList{T}"/>.
		/// </summary>
		public void Clear()
		{
			// The source's Reset event re-watches the now empty list and reports a Reset.
			this.items.Clear();
		}

		/// <summary>
		/// Determines whether the <see cref="IList{T}"/> contains a specific value.
		/// </summary>
		/// <param name="item">
		/// The object to locate in the <see cref="IList{T}"/>.
		/// </param>
		/// <returns>
		/// true if item is found in the <see cref="IList{T}"/>;  false otherwise.
		/// </returns>
		public bool Contains(T item)
		{
			return this.items.Contains(item);
		}

		/// <summary>
		/// Copies the elements of the <see cref="IList{T}"/> to an System.Array, starting
		/// at a particular <see cref="Array"/> index.
		/// </summary>
		/// <param name="array">
		/// The one-dimensional <see cref="Array"/> that is the destination of the elements copied
		/// from <see cref="IList{T}"/>.  The <see cref="Array"/> must have zero-based indexing.
		///</param>
		/// <param name="arrayIndex">
		/// The zero-based index in <paramref name="array"/> at which copying begins.
		/// </param>
		public void CopyTo(T[] array, int arrayIndex)
		{
			this.items.CopyTo(array, arrayIndex);
		}

		/// <summary>
		/// Gets the number of elements contained in the <see cref="IList{T}"/>.
		/// </summary>
		/// <value>
		/// The number of elements contained in the <see cref="IList{T}"/>.
		/// </value>
		public int Count
		{
			get
			{
				return this.items.Count;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the <see cref="IList{T}"/> is read-only.
		/// </summary>
		/// <value>true if the <see cref="IList{T}"/> is read-only; otherwise, false.</value>
		public bool IsReadOnly
		{
			get
			{
				return this.items.IsReadOnly;
			}
		}

		/// <summary>
		/// Removes the first occurrence of a specific object from the <see cref="IList{T}"/>.
		/// </summary>
		/// <param name="item">
		/// The object to remove from the <see cref="IList{T}"/>.
		/// </param>
		/// <returns>
		/// true if item was successfully removed from the <see cref="IList{T}"/>;
		/// otherwise, false. This method also returns false if item is not found in the
		/// original <see cref="IList{T}"/>.
		/// </returns>
		public bool Remove(T item)
		{
			return this.items.Remove(item);
		}
	}
}
