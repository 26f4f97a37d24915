/*
 * Keeps an indexed LiveLinq collection in step with an observable list and re-announces its
 * changes to WPF bindings. The constructor hands the source, viewed as IList<T>, to the adapter
 * base and routes the source's CollectionChanged event to OnCollectionChanged. Each source event
 * is replayed on this collection as Insert, RemoveAt, indexer or Reset calls while
 * BypassNotifications is raised. Changes the base reports through OnSourceChanged are converted by
 * ListChangedAdapter and raised as this collection's own CollectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using C1.LiveLinq;
using C1.LiveLinq.Collections;
using C1.LiveLinq.Collections.Adapters;
using C1.LiveLinq.Listeners.Weak;
namespace C1.WPF.LiveLinq
{
  [EditorBrowsable(EditorBrowsableState.Never)]
  public class IndexedObservableCollection<T> : CollectionAdapterBase<T>, INotifyCollectionChanged
  {
    /// <summary>
    /// Holds the subscription to the source's CollectionChanged made in the constructor.
    /// </summary>
    private readonly EventWeakListenerManager _collectionChangedWeakListenerManager;

    protected INotifyCollectionChanged Source { get; private set; }

    /// <summary>
    /// The source must also implement IList&lt;T&gt;; the cast throws InvalidCastException
    /// otherwise.
    /// </summary>
    internal IndexedObservableCollection(INotifyCollectionChanged source, C1.LiveLinq.Listeners.PropertyChangeListener<T> propertyChangeListener)
      : base((IList<T>)Argument.ArgNotNull(source, "source"), propertyChangeListener)
    {
      this.Source = source;

      this._collectionChangedWeakListenerManager = new EventWeakListenerManager();
      this._collectionChangedWeakListenerManager.OnCollectionChanged(source, this.OnCollectionChanged);
    }

    /// <summary>
    /// Public entry point that supplies the default property change listener.
    /// </summary>
    public IndexedObservableCollection(INotifyCollectionChanged source)
      : this(source, C1.LiveLinq.Listeners.PropertyChangeListener<T>.CreateDefault())
    {
    }

    private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // Raised for the whole replay and cleared in the finally block, so an exception mid-replay
      // never leaves it set.
      this.BypassNotifications = true;

      try
      {
        switch (e.Action)
        {
          case NotifyCollectionChangedAction.Add:
            for (int i = 0; i < e.NewItems.Count; i++)
            {
              this.Insert(e.NewStartingIndex + i, (T)e.NewItems[i]);
            }
            break;
          case NotifyCollectionChangedAction.Remove:
            // Every removal happens at the same start index because each RemoveAt shifts the next
            // old item into that slot; two items removed from index 3 mean RemoveAt(3) twice.
            foreach (T _ in e.OldItems)
            {
              this.RemoveAt(e.OldStartingIndex);
            }
            break;
          case NotifyCollectionChangedAction.Replace:
            for (int i = 0; i < e.OldItems.Count; i++)
            {
              this[e.OldStartingIndex + i] = (T)e.NewItems[i];
            }
            break;
          case NotifyCollectionChangedAction.Move:
            // Each moved item is removed from its old slot and inserted at its new one, pairing
            // old and new items by position.
            for (int i = 0; i < e.OldItems.Count; i++)
            {
              this.RemoveAt(e.OldStartingIndex + i);
              this.Insert(e.NewStartingIndex + i, (T)e.NewItems[i]);
            }
            break;
          case NotifyCollectionChangedAction.Reset:
            this.Reset();
            break;
          default:
            throw new ArgumentOutOfRangeException();
        }
      }
      finally
      {
        this.BypassNotifications = false;
      }
    }
    public event NotifyCollectionChangedEventHandler CollectionChanged;
    internal override void OnSourceChanged(C1.LiveLinq.SourceChangeEventArgs<T> e)
    {
      base.OnSourceChanged(e);

      // The handler is copied to a local so the null check and the call see the same delegate.
      NotifyCollectionChangedEventHandler delegateInstance = this.CollectionChanged;
      if (delegateInstance != null)
      {
        delegateInstance(this, ListChangedAdapter.ToCollectionChangedEventArgs<T>(e));
      }
    }
  }
}
