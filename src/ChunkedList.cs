using C1;
using C1.LiveLinq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Append-only list kept as a linked chain of fixed-size blocks; removing single items is not
/// supported, only Clear.
/// </summary>
internal class ChunkedList<T> : ICollection<T>, IEnumerable<T>, ICollection
	{
	const int _segmentSize = 8;

	#region objects

	/// <summary>
	/// Number of used slots in the last block, from 0 to the block size; every earlier block is
	/// always full.
	/// </summary>
	int _head;
	Chunk _firstSegment, _lastSegment;

	/// <summary>
	/// Initializes a new instance of the ChunkedList class that is empty.
	/// </summary>
	public ChunkedList()
		{
		_firstSegment = _lastSegment = new Chunk();
		}
	#endregion

	#region data

	public void Add(T item)
		{
		// A full last block gets a fresh block linked after it, so existing items are never moved
		// or copied.
		if (_head < _segmentSize)
			{
			_lastSegment.Items[_head] = item;
			_head++;
			}
		else
			{
			Chunk newSeg = new Chunk();
			newSeg.Items[0] = item;
			_head = 1;
			_lastSegment.Next = newSeg;
			_lastSegment = newSeg;
			}
		_count++;
		_version++;
		}

	public void AddRange(IEnumerable<T> collection)
		{
		foreach (T item in collection)
			Add(item);
		}

	/// <summary>
	/// Gets the number of elements in the ChunkedList.
	/// </summary>
	public int Count
		{
		get
			{
			return _count;
			}
		}

	bool ICollection<T>.Remove(T item)
		{
		throw new NotSupportedException();
		}

	/// <summary>
	/// Removes all objects from the ChunkedList.
	/// </summary>
	public void Clear()
		{
		if (_count == 0)
			return;
		// Keeps only the last block; earlier blocks are unlinked and left to the collector, and
		// its slots are cleared so it holds no old references.
		_firstSegment = _lastSegment;
		_head = 0;
		_count = 0;
		_version++;

		var items = _firstSegment.Items;
		for (int ndx = 0; ndx < items.Length; ndx++)
			items[ndx] = default(T);
		}

	bool ICollection<T>.IsReadOnly
		{
		get
			{
			return false;
			}
		}

	/// <summary>
	/// Determines whether an element is in the ChunkedList.
	/// </summary>
	/// <param name="item">
	/// The object to locate in the ChunkedList.The value can be null for reference types.
	/// </param>
	public bool Contains(T item)
		{
		if (_count == 0)
			return false;
		EqualityComparer<T> comp = EqualityComparer<T>.Default;
		// Every block but the last is full, so whole arrays are searched; the last is searched
		// only up to _head so stale slots never match.
		for (Chunk segment = _firstSegment; segment.Next != null; segment = segment.Next)
			{
			if (Array.IndexOf(segment.Items, item) != -1)
				return true;
			}
		return Array.IndexOf(_lastSegment.Items, item, 0, _head) != -1;
		}

	/// <summary>
	/// Copies the ChunkedList elements to an existing one-dimensional Array, starting at the specified array index.
	/// </summary>
	/// <param name="array">
	/// The one-dimensional Array that is the destination of the elements copied from ChunkedList. 
	/// The Array must have zero-based indexing.
	/// </param>
	/// <param name="arrayIndex">
	/// The zero-based index in array at which copying begins.
	/// </param>
	public void CopyTo(T[] array, int arrayIndex)
		{
		CopyTo(array as Array, arrayIndex);
		}

	/// <summary>
	/// Implements the CopyTo method.
	/// </summary>
	/// <param name="array">
	/// The one-dimensional Array that is the destination of the elements copied from ChunkedList. 
	/// The Array must has zero-based indexing.
	/// </param>
	/// <param name="arrayIndex">
	/// The zero-based index in array at which copying begins.
	/// </param>
	public void CopyTo(Array array, int arrayIndex)
		{
		Argument.NotNull(array, "array");
		Argument.NotLess(arrayIndex, 0, "arrayIndex");
		// Checked before the empty case, so even an empty list rejects an index past the end of
		// the array.
		if (array.Length - arrayIndex < _count)
			throw new OverflowException(EMCommon.Argument_ArrayIsTooSmall);
		if (_count == 0)
			return;
		if (array.Length > 0)
			Argument.NotGreater(arrayIndex, array.Length - 1, "arrayIndex");
		// Full blocks copy all eight slots; with 19 items that is two copies of 8 and then 3 from
		// the last block.
		for (var segment = _firstSegment; segment.Next != null; segment = segment.Next)
			{
			Array.Copy(segment.Items, 0, array, arrayIndex, segment.Items.Length);
			arrayIndex += segment.Items.Length;
			}
		Array.Copy(_lastSegment.Items, 0, array, arrayIndex, _head);
		}

	#region data

	int _count;
	int _version;
	#endregion

	#region ICollection Members

	private object syncRoot;

	/// <summary>
	/// Gets an object that can be used to synchronize access to the ChunkedList.
	/// </summary>
	object ICollection.SyncRoot
		{
		get
			{
			if (syncRoot != null)
				return syncRoot;
			// Only the first of several racing threads installs its object; all of them return
			// that same instance.
			Interlocked.CompareExchange(ref syncRoot, new object(), null);
			return syncRoot;
			}
		}

	/// <summary>
	/// Gets a value indicating whether access to the ChunkedList is synchronized (thread safe).
	/// </summary>
	bool ICollection.IsSynchronized
		{
		get
			{
			return false;
			}
		}

	#endregion

	#endregion

	public ChunkedListEnumerator GetChunkEnumerator()
		{
		return new ChunkedListEnumerator(this);
		}

	IEnumerator<T> IEnumerable<T>.GetEnumerator()
		{
		return GetChunkEnumerator();
		}

	IEnumerator IEnumerable.GetEnumerator()
		{
		return GetChunkEnumerator();
		}

	class Chunk
		{
		public Chunk Next;
		public readonly T[] Items = new T[_segmentSize];
		}

	public struct ChunkedListEnumerator : IEnumerator<T>, IDisposable, IEnumerator
		{
		readonly ChunkedList<T> _queue;
		Chunk _segment;
		int _ndx;
		T _current;
		int _version;

		internal ChunkedListEnumerator(ChunkedList<T> queue)
			{
			_queue = queue;
			_ndx = -1;
			_segment = _queue._firstSegment;
			_version = _queue._version;
			_current = default(T);
			}

		public T Current
			{
			get
				{
				return _current;
				}
			}

		object IEnumerator.Current
			{
			get
				{
				// We don't verify state.
				return _current;
				}
			}

		void IDisposable.Dispose()
			{
			}

		public bool MoveNext()
			{
			// Any Add or nonempty Clear after the enumerator was created or reset makes the next
			// MoveNext throw.
			if (_version != _queue._version)
				throw new InvalidOperationException(EMDataStructures.EnumFailedVersion);
			if (_segment == null)
				return false;

			_ndx++;
			// Inside a full block the index wraps to the next block at the block size; in the last
			// block it stops at _head.
			if (_segment.Next != null)
				{
				if (_ndx >= _segmentSize)
					{
					_segment = _segment.Next;
					_ndx = 0;
					}
				}
			else if (_ndx >= _queue._head)
				{
				// Clearing the segment makes every later MoveNext return false until Reset.
				_segment = null;
				return false;
				}
			_current = _segment.Items[_ndx];
			return true;
			}

		public void Reset()
			{
			_ndx = -1;
			_segment = _queue._firstSegment;
			_version = _queue._version;
			_current = default(T);
			}
		}
	}
