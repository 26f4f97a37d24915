using System;
using System.Collections.Generic;
using System.ComponentModel;
using C1.LiveLinq.Listeners;

namespace C1.LiveLinq.Collections
{
	/// <summary>
	/// Base class for an indexed collection that adapts another list. It maintains
	/// an internal list of all items in the original list, so any change to the original list will be reflected
	/// in the internal list by calling the virtual methods triggered by the change in the original list.
	/// </summary>
	/// <typeparam name="T">The type of elements in the collection.</typeparam>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public abstract class CollectionAdapterBase<T> : IndexedCollection<T>, IOriginalListProvider
	{
		private IList<T> _source;
		private List<T> _origList;
		private bool _enableSourceListChanging;

		internal IList<T> SourceList { get { return _source; } private set { _source = value; } }
		internal List<T> ItemList { get { return _origList; } private set { _origList = value; } }

		object IOriginalListProvider.OriginalList
		{
			get { return OriginalList; }
		}

		internal virtual object OriginalList
		{
			get { return SourceList; }
		}

		internal CollectionAdapterBase(IList<T> source, PropertyChangeListener<T> itemPropertyChangeListener)
			: base(new List<T>(), itemPropertyChangeListener)
		{
			Argument.NotNull(source, "source");
			Argument.NotNull(itemPropertyChangeListener, "itemPropertyChangeListener");

			SourceList = source;

			//Initializing 'ItemList' from the item list of the base class.
			var originalList = this.ItemList = (List<T>)Items;
			// Five spare slots let a few additions go in without an immediate resize.
			originalList.Capacity = SourceList.Count + 5;
			originalList.AddRange(SourceList);

			// Each item gets a sequential index; an item that already has one is rejected as a
			// duplicate.
			if (isIndexable)
			{
				foreach (var item in originalList)
				{
					// When isIndexable is true, every item must be an IndexableObject, otherwise
					// this cast gives null and the next line throws.
					var indexable = item as IndexableObject;

					if (indexable.isAttached)
						throw new InvalidOperationException(EMCommon.Collection_DuplicateItem.InvariantFormat(item));

					indexable.ordinal = nextOrdinal++;
					indexable.isAttached = true;
				}
			}

			//Listening all items.
			foreach (var item in originalList)
				itemPropertyChangeListener.StartListening(item);
		}

		internal override void RaiseChanged(SourceChangeEventArgs<T> e)
		{
			OnSourceChanged(e);
		}

		/// <summary>
		/// Raises the change notices of this collection; derived adapters add their own events.
		/// </summary>
		internal virtual void OnSourceChanged(SourceChangeEventArgs<T> e)
		{
			base.RaiseChanged(e);
		}

		// Very private. Used by classes inherited from CollectionAdapterBase<T>. Such as BindingListAdapter<T>
		internal bool BypassNotifications
		{
			get { return _enableSourceListChanging; }
			set { _enableSourceListChanging = value; }
		}

		#region Override base methods

		protected override void InsertItem(int ordinal, T item)
		{
			// When true, the change already happened in the source and only the local copy is
			// updated. Otherwise the edit goes to the source, whose change event brings it back
			// here.
			if (BypassNotifications)
				base.InsertItem(ordinal, item);
			else
				SourceList.Insert(ordinal, item);
		}

		protected override void ClearItems()
		{
			if (BypassNotifications)
				base.ClearItems();
			else
				SourceList.Clear();
		}

		protected override void SetItem(int ordinal, T newItem)
		{
			if (BypassNotifications)
				base.SetItem(ordinal, newItem);
			else
				SourceList[ordinal] = newItem;
		}

		protected override void RemoveItem(int ordinal)
		{
			if (BypassNotifications)
				base.RemoveItem(ordinal);
			else
				SourceList.RemoveAt(ordinal);
		}

		#endregion Override base methods

		#region Helpers

		internal void Reset()
		{
			// Clears the local list directly instead of through ClearItems, so the source is left
			// alone.
			base.ClearItems();

			//Updating ItemList.
			foreach (var item in SourceList)
			{
				ItemList.Add(item);
				ItemPropertyListener.StartListening(item);
			}

			//Updating subscribers.
			OnChanged(SourceChangeEventArgs<T>.Reset);
		}

		#endregion Helpers
	}
}
