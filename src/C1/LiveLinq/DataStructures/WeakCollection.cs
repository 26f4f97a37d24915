using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace C1.LiveLinq.DataStructures
{
	/// <summary>
	/// A list that stores weak references to its items.
	/// </summary>
	/// <typeparam name="T">
	/// The type of objects to store references to.
	/// </typeparam>
	/// <remarks>
	/// This list only keeps weak references to the objects, and the caller needs to explicitly
	/// call the <see cref="Collect"/> method to remove dead references. This list only accepts
	/// reference type items.
	/// </remarks>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[System.Diagnostics.DebuggerTypeProxy(typeof(ViewDebugProxy))]
	public sealed class WeakCollection<T> : IList<T>, ICollection where T : class
	{
		readonly IList<WeakReference> _items;
		readonly bool _trackRessuraction;
		object _syncRoot;

		/// <summary>
		/// Creates a new instance of the <see cref="WeakCollection{T}"/> class.
		/// </summary>
		public WeakCollection()
			: this(false, 4)
		{
		}

		/// <summary>
		/// Creates a new instance of the <see cref="WeakCollection{T}"/> class.
		/// </summary>
		/// <param name="trackRessuraction">
		/// A value specifying whether stored weak references should track resurrection.
		/// </param>
		/// <param name="capacity">
		/// The number of elements that the new list can initially store.
		/// </param>
		public WeakCollection(bool trackRessuraction, int capacity)
			: this(trackRessuraction, new List<WeakReference>(capacity))
		{
		}

		/// <summary>
		/// Creates a new instance of the <see cref="WeakCollection{T}"/> class.
		/// </summary>
		/// <param name="trackRessuraction">
		/// A value specifying whether stored weak references should track resurrection.
		/// </param>
		/// <param name="list">
		/// List that is used internally to store weak references.
		/// </param>
		public WeakCollection(bool trackRessuraction, IList<WeakReference> list)
		{
			_trackRessuraction = trackRessuraction;
			_items = list;
		}

		/// <summary>
		/// Gets or sets a value specifying a function that is used to determine
		/// whether an item can be proactively removed, in addition to a null target.
		/// </summary>
		public Func<T, bool> AlternativeCollectionPredicate { get; set; }

		/// <summary>
		/// Removes any references to dead targets from this list.
		/// </summary>
		public void Collect()
		{
			// Read the predicate once so a concurrent change to the property cannot apply two
			// predicates in one pass.
			var predicate = AlternativeCollectionPredicate;
			// Walk backwards so RemoveAt does not shift the items still to be checked.
			for (var i = _items.Count - 1; i >= 0; i--)
			{
				var item = _items[i];
				// The predicate only sees live targets; a dead reference is removed before the
				// cast is reached.
				if (item.Target == null ||
					predicate != null && predicate((T)item.Target))
					_items.RemoveAt(i);
			}
		}

		#region IList<T>

		public int IndexOf(T item)
		{
			Argument.NotNull(item, "item");

			// Dead entries hold a null target and never match, because item is checked for null
			// first.
			for (var i = 0; i < Count; i++)
			{
				var currItem = _items[i].Target as T;
				if (item == currItem)
					return i;
			}
			return -1;
		}

		public void Insert(int index, T item)
		{
			Argument.NotNull(item, "item");

			// Allow inserting at the end.
			if (index > _items.Count)
				index = _items.Count == 0 ? 0 : _items.Count - 1;

			_items.Insert(index, new WeakReference(item, _trackRessuraction));
			// Collecting after every insert can remove dead entries, so the index just used may
			// not match the item's final position.
			Collect();
		}

		public void RemoveAt(int index)
		{
			_items.RemoveAt(index);
			Collect();
		}

		public T this[int index]
		{
			// Yields null for an entry whose target has been collected.
			get { return _items[index].Target as T; }
			set
			{
				Argument.NotNull(value, "value");
				// Retargets the existing weak reference, keeping its resurrection-tracking
				// setting.
				_items[index].Target = value;
			}
		}

		#endregion

		#region ICollection<T>

		public void Add(T item)
		{
			// Passing Count goes through Insert's clamp, so Add places the item before the current
			// last one unless the list is empty.
			Insert(_items.Count, item);
		}

		public void Clear()
		{
			// Clears without applying the collection predicate.
			_items.Clear();
		}

		public bool Contains(T item)
		{
			foreach (var wr in _items)
			{
				if (wr.Target as T == item)
					return true;
			}
			return false;
		}

		public void CopyTo(T[] array, int arrayIndex)
		{
			CollectionExtensions.CheckCopyToArgs(array, arrayIndex, _items.Count);
			if (_items.Count == 0)
				return;

			// Dead entries are copied as null; nothing is collected here, so the count stays in
			// step with the size check.
			for (var i = 0; i < Count; i++)
				array[arrayIndex++] = _items[i].Target as T;
		}

		bool ICollection.IsSynchronized
		{
			get { return false; }
		}

		object ICollection.SyncRoot
		{
			get
			{
				// CompareExchange lets racing threads agree on one lock object without taking a
				// lock.
				if (_syncRoot == null)
					System.Threading.Interlocked.CompareExchange(ref _syncRoot, new Object(), null);
				return _syncRoot;
			}
		}

		public void CopyTo(Array array, int arrayIndex)
		{
			var typedArray = array as T[];
			if (typedArray != null)
			{
				CopyTo(typedArray, arrayIndex);
				return;
			}

			Argument.NotNull(array, "array");
			Argument.NotLess(arrayIndex, 0, "arrayIndex");
			// Size is checked against the raw entry count, dead ones included.
			if (array.Length - arrayIndex < _items.Count)
				throw new OverflowException(EMCommon.Argument_ArrayIsTooSmall);

			if (_items.Count == 0)
				return;

			if (array.Length > 0)
				Argument.NotGreater(arrayIndex, array.Length - 1, "arrayIndex");

			for (var i = 0; i < Count; i++)
				array.SetValue(_items[i].Target as T, arrayIndex++);
		}

		public int Count
		{
			get { return _items.Count; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public bool Remove(T item)
		{
			for (int i = 0; i < _items.Count;)
			{
				var wr = _items[i];

				// Dead entries met before the match are removed on the way; the index only
				// advances when nothing was removed.
				if (!wr.IsAlive)
					_items.RemoveAt(i);
				else if (wr.Target as T == item)
				{
					_items.RemoveAt(i);
					return true;
				}
				else
					i++;	// not removed
			}

			return false;
		}

		#endregion

		#region IEnumerable<T>

		public IEnumerator<T> GetEnumerator()
		{
			// Enumeration prunes dead entries, so it changes the list; a target collected between
			// the check and the yield comes back as null.
			for (var i = 0; i < _items.Count; )
			{
				if (!_items[i].IsAlive)
					_items.RemoveAt(i);
				else
				{
					yield return _items[i].Target as T;
					i++;
				}
			}
		}

		#endregion

		#region IEnumerable

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion
	}
}
