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
	/// the <see cref="C1.LiveLinq.IObservableSource{T}"/> interface.
	/// Not intended to be part of the public API.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)] 
	public class ObservableAdapter<T> : IObservableSource<T>, IOriginalListProvider
	{
		internal readonly INotifyCollectionChanged source;
		private readonly PropertyChangeListener<T> itemListener;

		/// <summary>
		/// Gets the wrapped source collection.
		/// </summary>
		public object OriginalList
		{
			get
			{
				return this.source;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ObservableAdapter{T}"/> class.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <param name="itemListener">The listener for item property changes; the default one is used if null.</param>
		public ObservableAdapter(INotifyCollectionChanged source, PropertyChangeListener<T> itemListener)
		{
			Argument.NotNull(source, "source");
			// Subscribe before watching the existing items so that no change between the two steps
			// is missed.
			source.CollectionChanged += this.OnCollectionChanged;
			this.source = source;
			// A null listener falls back to the default one.
			this.itemListener = itemListener ?? PropertyChangeListener<T>.CreateDefault();
			this.itemListener.PropertyChanged += this.OnPropertyChanged;

			// Existing items are watched so that their edits are reported as Modify.
			foreach (T item in (IEnumerable)source)
			{
				this.itemListener.StartListening(item);
			}
		}

		/// <summary>
		/// Handles the PropertyChanged event of one of the items.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">A <see cref="System.ComponentModel.PropertyChangedEventArgs"/> that contains the event data.</param>
		private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// protect against non-registered type

			if (sender is T)
			{
				var item = (T)sender;
				// The ordinal is -1 here unless a subclass overrides FindOrdinal.
				OnChanged(new SourceChangeEventArgs<T>(item, SourceChangeType.Modify, this.FindOrdinal(item)));
			}
		}

		/// <summary>
		/// Gets the ordinal of an item if known, or -1 if not.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns>The ordinal of the item.</returns>
		protected virtual int FindOrdinal(T item)
		{
			return -1;
		}

		/// <summary>
		/// Handles the CollectionChanged event of the source collection.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">A <see cref="NotifyCollectionChangedEventArgs"/> that contains the event data.</param>
		private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				// Add, Remove, Replace and Move share one path: old items are reported first, then
				// new ones.
				case NotifyCollectionChangedAction.Add:
				case NotifyCollectionChangedAction.Remove:
				case NotifyCollectionChangedAction.Replace:
				case NotifyCollectionChangedAction.Move:
					if (e.OldItems != null)
					{
						foreach (T item in e.OldItems)
						{
							this.itemListener.StopListening(item);
							// Every old item uses OldStartingIndex, because each removal shifts
							// the rest down. For example, removing two items at 3 reports both at
							// 3.
							OnChanged(new SourceChangeEventArgs<T>(item, SourceChangeType.Remove, e.OldStartingIndex));
						}
					}

					if (e.NewItems != null)
					{
						// New items get consecutive positions. For example, two items added at 5
						// are reported at 5 and 6.
						int ordinal = e.NewStartingIndex;

						foreach (T item in e.NewItems)
						{
							this.itemListener.StartListening(item);
							OnChanged(new SourceChangeEventArgs<T>(item, SourceChangeType.Add, ordinal++));
						}
					}

					break;
				case NotifyCollectionChangedAction.Reset:
					// Reset args carry no item lists, so drop all watched items and re-watch
					// whatever the source holds now.
					this.itemListener.Clear();

					foreach (T item in this)
					{
						this.itemListener.StartListening(item);
					}

					OnChanged(SourceChangeEventArgs<T>.Reset);

					break;
			}
		}

	    /// <summary>
		/// Occurs when a collection changes.
		/// </summary>
		public event EventHandler<SourceChangeEventArgs<T>> Changed;

		/// <summary>
		/// Raised synchronously with no batching, one notice per affected item.
		/// </summary>
		private void OnChanged(SourceChangeEventArgs<T> e)
		{
			var handler = this.Changed;

			if (handler != null) 
			{
				handler(this, e);
			}
		}

		/// <summary>
		/// Call to request a collection, if possible, to provide any client with <see cref="SourceChangeType.Modify"/> and 
		/// <see cref="SourceChangeType.Add"/> events with an item ordinal. If so, return <c>True</c> from the
		/// <see cref="SupportsItemOrdinals"/> property.
		/// </summary>
		public virtual void EnableItemOrdinals()
		{
			// do nothing
		}

		/// <summary>
		/// Determines whether this object will honor a call to <see cref="EnableItemOrdinals"/>.
		/// </summary>
		public virtual bool SupportsItemOrdinals
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Determines whether the deleted state of items of this collection can be determined.
		/// </summary>
		/// <returns>
		/// Always <c>true</c>.
		/// </returns>
		public bool IsDeletedStateAvailable
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Specifies the method used for creating new items.
		/// </summary>
		public Func<T> CreateNew { get; set; }

		Func<T> IObservableSource<T>.CreateNew
		{
			get
			{
				return CreateNew;
			}
		}

		/// <summary>
		/// Returns an enumerator that iterates through a collection.
		/// </summary>
		public IEnumerator<T> GetEnumerator()
		{
			// Uses the source's own typed enumerator when it has one. Otherwise Cast throws at the
			// first element that is not a T.
			return ((source as IEnumerable<T>) ?? ((IEnumerable)source).Cast<T>()).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable)source).GetEnumerator();
		}
	}
}
