/*
 * Presents an observable source as a typed list. List operations go through the base adapter over
 * the source cast to IList, while change events, ordinal support, deleted-state checks and item
 * creation are forwarded to the source itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using C1.LiveLinq;
using C1.LiveLinq.Collections;

/// <summary>
/// Exposes an <see cref="IObservableSource{T}"/> that is also an <see cref="IList"/> as a typed list.
/// </summary>
internal class ObservableList<T> : ListAdapter<T>, IObservableSource<T>
{
	private readonly IObservableSource<T> source;

	internal ObservableList(IObservableSource<T> source)
		: base(source as IList)
	{
		this.source = source;
	}

	/// <summary>
	/// Handlers are added to and removed from the source's own event, so this object keeps no
	/// subscriber list of its own.
	/// </summary>
	public event EventHandler<SourceChangeEventArgs<T>> Changed
	{
		add
		{
			this.source.Changed += value;
		}

		remove
		{
			this.source.Changed -= value;
		}
	}

	public void EnableItemOrdinals()
	{
		this.source.EnableItemOrdinals();
	}

	public bool SupportsItemOrdinals
	{
		get
		{
			return this.source.SupportsItemOrdinals;
		}
	}

	public bool IsDeletedStateAvailable
	{
		get
		{
			return DeletedStateHelper<T>.IsDeletedStateAvailableFor(this.source);
		}
	}

	public Func<T> CreateNew
	{
		get
		{
			return this.source.CreateNew;
		}
	}
}
