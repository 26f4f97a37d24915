/*
 * Keeps one property-change listener attached to the items of a collection and re-raises its
 * PropertyChanged events as ItemChanged, passing the changed item. The constructor subscribes to
 * the listener and then attaches it to every item the collection currently yields. After that,
 * ApplyRowChange must be given each row change so the set of listened items stays in step. Adding
 * or removing an ItemChanged handler updates the shared Changed field without locks.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.Listeners;

class ItemSynchronizer<T>
	{
	  readonly
	IPropertyChangeListener<T> listener;
		readonly
	IEnumerable<T>             items;
    /// <summary>
    /// Starts as a no-op delegate, so it can be invoked without a null check. Outside code cannot
    /// remove that first delegate.
    /// </summary>
    private Action<T> Changed = delegate { };
  public ItemSynchronizer(IEnumerable<T> items, IPropertyChangeListener<T> listener)
		                                                                                           
		{
		this.items = items;
		this.listener = listener;

		this.listener.PropertyChanged += delegate(object s, PropertyChangedEventArgs e)
		  {
				// The listener's sender is cast to T and passed on as the changed item.
				Changed((T)s);
		  };

		this.Relisten();
		}
	void
	StartListening(T item)
		{
		listener.StartListening(item);
		}

	void
	StopListening(T item)
		{
		listener.StopListening(item);
		}

	void
	ClearListeners()
		{
		listener.Clear();
		}

	// PRIVATES
	void
	Relisten()
		{
		// Clearing first detaches items that have left the collection, so no item ends up listened
		// to twice.
		this.ClearListeners();

		foreach (var item in items)
			{
			this.StartListening(item);
			}
		}

    #region ** Events

    /// <summary>
    /// This event is raised whenever a property of a watched item changes.
    /// </summary>
    public event Action<T> ItemChanged
        {
        add
          {
          var d = this.Changed;
          Action<T> e;

          // Compare-and-swap loop: CompareExchange returns the old field value, which equals e
          // only if no other thread changed Changed in the meantime. Otherwise the loop retries
          // with the newer value.
          do
            {
            e = d;
            var c = (Action<T>)Delegate.Combine(e, value);
            d = Interlocked.CompareExchange(ref this.Changed, c, e);
            }
          while (d != e);
          }
        remove
        {
          var d = this.Changed;
          Action<T> e;

          do
            {
            e = d;
            var c = (Action<T>)Delegate.Remove(e, value);
            d = Interlocked.CompareExchange(ref this.Changed, c, e);
            }
          while (d != e);
        }
        }

    #endregion

    #region ** methods
    
    /// <summary>
    /// Helper method for handling a single item change.
    /// </summary>
    public void ApplyRowChange(RowChange<T> change)
        {
        // A missing row gives default(T). For reference types that is null, which the checks below
        // skip.
        var item = change.Row == null ? default(T) : (T)change.Row.ValueInternal;

        switch (change.Type)
            {
            case RowChangeType.Add:
                if (item != null)
                    this.StartListening(item);
                break;
            case RowChangeType.Remove:
                if (item != null)
                    this.StopListening(item);
                break;
            case RowChangeType.Replace:
                // Replace detaches from AlternativeItem before attaching to the new row's value.
                if (change.AlternativeItem != null)
                    this.StopListening(change.AlternativeItem);

                if (item != null)
                    this.StartListening(item);
                break;
            case RowChangeType.Reset:
                // Reset rebuilds every listener from a fresh pass over the items.
                this.Relisten();
                break;
            }
        }
    #endregion
    }
