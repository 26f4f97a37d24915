using System;
using System.Data;
using System.ComponentModel;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Collections;
using C1.LiveLinq.Listeners;
using C1.LiveLinq.Listeners.Weak;
using C1.LiveLinq.Indexing;
using System.Collections;
using System.Collections.Generic;

internal class BindingListAdapter<T> : CollectionAdapterBase<T>, ITypedList
{
	private readonly EventWeakListenerManager _weakEventManager = new EventWeakListenerManager();
	private bool _enableTrace;
	private IBindingList _bindingList;

	/// <summary>
	/// Hides the base flag and holds the bound list itself; inside this class the base flag is only
	/// reached through base.
	/// </summary>
	internal new IBindingList BypassNotifications
	{
		get { return _bindingList; }
		private set { _bindingList = value; }
	}

	internal BindingListAdapter(IBindingList source, PropertyChangeListener<T> itemPropertyChangeListener)
		: base(Init(source), itemPropertyChangeListener)
	{
		// Without change events the adapter could not stay in step, so such lists are rejected.
		if (!source.SupportsChangeNotification)
			throw new ArgumentException(EMIndexing.BindingList_DoesnotSupportChangeNotification);

		BypassNotifications = source;

		EventHandler<ListChangedEventArgs> bindingListChangedHandler;

		// Data row views go through a state machine that filters the events for rows still being
		// added.
		if (typeof(DataRowView).IsAssignableFrom(typeof(T)))
		{
			var handler = new BindingListChangeHandler(this);
			bindingListChangedHandler = new EventHandler<ListChangedEventArgs>(handler.Handle);
		}
		else
			bindingListChangedHandler = new EventHandler<ListChangedEventArgs>(OnListChanged);

		// Subscribed through a weak manager so the source list does not keep this adapter alive.
		_weakEventManager.OnBindingListChanged(BypassNotifications, bindingListChangedHandler);
	}

	private static IList<T> Init(IBindingList bindingList)
	{
		Argument.NotNull(bindingList, "list");

		// May be the IBindingList object also supports IList<T>, IOW it is an ObservableCollection<T> or ObservableList<T>
		// in such a case we use that instance rather than creating a new ListAdapter<T> object to save some heap
		var result = bindingList as IList<T>;
		if (result == null)
			result = new ListAdapter<T>(bindingList);
		return result;
	}

	internal BindingListAdapter(IBindingList source)
		: this(source, PropertyChangeListener<T>.CreateDefault())
	{ }

	internal void OnListChanged(object sender, ListChangedEventArgs e)
	{
		// The flag is raised for the whole switch so local edits do not write back to the source,
		// and the finally clears it even on a throw.
		base.BypassNotifications = true;
		Trace.WriteLineIf(_enableTrace, "List change event: ChangeType = {0}, NewIndex = {1}", e.ListChangedType, e.NewIndex);
		try
		{
			switch (e.ListChangedType)
			{
				case ListChangedType.ItemAdded:
					// Skips an add already reflected locally, so a repeated event does not insert
					// the item twice.
					if (SourceList.Count > Count)
						Insert(e.NewIndex, SourceList[e.NewIndex]);
					return;

				case ListChangedType.ItemChanged:
					var newItem = SourceList[e.NewIndex];
					// An unchanged item is left as is, so no replacement event is raised.
					if (EqualityComparer<T>.Default.Equals(this[e.NewIndex], newItem))
						return;

					this[e.NewIndex] = newItem;
					return;

				case ListChangedType.ItemDeleted:
					RemoveAt(e.NewIndex);
					return;

				case ListChangedType.ItemMoved:
					// A move is replayed locally as a remove at the old index followed by an
					// insert at the new one.
					var item = this[e.OldIndex];
					RemoveAt(e.OldIndex);
					Insert(e.NewIndex, item);
					return;

				case ListChangedType.Reset:
					Reset();
					break;

				default:
					return;
			}
		}
		finally
		{
			base.BypassNotifications = false;
		}
	}

	private class BindingListChangeHandler
	{
		readonly BindingListAdapter<T> _owner;
		ChangeHandlerState _state;

		// Don't add new DataRowView to Data source
		internal BindingListChangeHandler(BindingListAdapter<T> owner)
		{
			_owner = owner;
		}

		internal void Handle(object sender, ListChangedEventArgs e)
		{
			// States run in order Normal, AddPending, Skipping, Recovering, then back to Normal;
			// each step after Normal takes exactly one event and passes nothing on.
			switch (_state)
			{
				case ChangeHandlerState.Normal:
					HandleItemAdded(sender, e);
					break;

				case ChangeHandlerState.AddPending:
					// Ignore the second event and change current state
					_state = ChangeHandlerState.Skipping;
					break;

				case ChangeHandlerState.Skipping:
					// Remove temporary DataRowView item from owner's list not from source list
					// because the item is not included in source list
					var empty = _owner[0];
					_owner.RemoveAt(0);
					_state = ChangeHandlerState.Recovering;
					break;

				case ChangeHandlerState.Recovering:
					_state = ChangeHandlerState.Normal;
					break;

				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		void HandleItemAdded(object sender, ListChangedEventArgs e)
		{
			if (e.ListChangedType == ListChangedType.ItemAdded)
			{
				// A new row is not forwarded to the adapter. The pending sequence starts only when
				// it is the sole row on both sides.
				if ((_owner.SourceList[e.NewIndex] as DataRowView).IsNew)
				{
					if (_owner.Count == 1 && _owner.SourceList.Count == 1)
						_state = ChangeHandlerState.AddPending;
					return;
				}
			}

			if (e.ListChangedType == ListChangedType.ItemDeleted)
			{
				// A delete past the adapter's rows is of the pending new row, which the adapter
				// never took in.
				if (e.NewIndex >= _owner.Count)
					return;
			}

			_owner.OnListChanged(sender, e);
		}

		enum ChangeHandlerState
		{
			Normal = 0,                // Normal state for adapter of general data source.
			AddPending = 1,            // New data row view was appended into the data source.
			Skipping = 2,              // The next event is skipped; the temporary row is then removed from the adapter.
			Recovering = 3,            // The temporary row was removed; the next event is ignored before returning to normal.
		}
	}

	#region ITypedList Members

	string ITypedList.GetListName(PropertyDescriptor[] listAccessors)
	{
		var list = BypassNotifications as ITypedList;
		if (list != null)
			return list.GetListName(listAccessors);
		// With no typed source the name is built from the type, so Order gives OrderList.
		return typeof(T).Name + "List";
	}

	PropertyDescriptorCollection ITypedList.GetItemProperties(PropertyDescriptor[] listAccessors)
	{
		var list = BypassNotifications as ITypedList;
		if (list != null)
			return list.GetItemProperties(listAccessors);
		return TypeInfo.GetProperties<T>();
	}

	#endregion ITypedList Members

	internal override object OriginalList
	{
		get { return BypassNotifications; }
	}
}
