using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using C1.LiveLinq;
using C1.LiveLinq.Indexing;

/// <summary>
/// Implements <see cref="IIndexedSource{T}"/> from an <see cref="IObservableSource{T}"/>.
/// Not intended to be part of the public API.
/// </summary>
/// <typeparam name="T">
/// The item type collected by the wrapped source.
/// </typeparam>
internal class ObservableIndexedSource<T> : IIndexedSource<T>, IEnumerable<T>
{
	// The actual indexes that were registered with this wrapper.
	private IndexCollection<T> scanners;
	
	// The source we're wrapping.
	private readonly IEnumerable<T> indexableSource;
	
	/// <summary>
	/// The actual indexes that the wrapper utilizes while wrapping <see cref="indexableSource"/>.
	/// </summary>
	public IndexCollection<T> Indexes
	{
		get
		{
			return this.scanners;
		}

		// Only the constructor assigns this.
		private set
		{
			this.scanners = value;
		}
	}

	/// <summary>
	/// Same collection as the public Indexes property.
	/// </summary>
	ScannerCollection<T> IIndexedSource<T>.Indexes
	{
		get
		{
			return this.Indexes;
		}
	}
	
	/// <summary>
	/// Wraps the given observable source to create an indexed one.
	/// </summary>
	/// <param name="source">
	/// An observable source to be wrapped.
	/// </param>
	public ObservableIndexedSource(IObservableSource<T> source)
	{
		// Indexes are built on the observable source itself. The wrapper holds no items and
		// enumerates the source directly.
		this.Indexes = new IndexCollection<T>(source);
		this.indexableSource = source;
	}

	public IEnumerator<T> GetEnumerator()
	{
		return this.indexableSource.GetEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return this.indexableSource.GetEnumerator();
	}
}
