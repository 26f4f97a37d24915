using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using C1.LiveLinq.Listeners.Weak;

namespace C1.LiveLinq.Listeners
{
    /// <summary>
    /// Listens to items that are themselves sources of change events, through a weak listener the
    /// derived class creates; any change of such an item is reported as a change of the item (with
    /// no property name).
    /// </summary>
    internal abstract class WeakItemListener<T, TSource> : PropertyChangeListener<T>
    {
        protected WeakListener<TSource> listener;

        public override void StartListening(T item)
        {
            this.listener.StartListening((TSource)(object)item);
        }

        public override void StopListening(T item)
        {
            this.listener.StopListening((TSource)(object)item);
        }

        public override void Clear()
        {
            this.listener.Clear();
        }

        public override IEnumerable<string> GetListeningProperties()
        {
            return Enumerable.Empty<string>();
        }
    }
    /// <summary>
    /// Listens to items that are themselves lists raising <see cref="IBindingList.ListChanged"/>; any
    /// change of the list is reported as a change of the item (with no property name).
    /// </summary>
    internal class BindingListListener<T, TElement> : WeakItemListener<T, IBindingList>
    {
        public BindingListListener()
        {
            this.listener = EventWeakListener.BindingListChanged((s, e) => OnPropertyChanged(s, new PropertyChangedEventArgs(null)));
        }
    }

    /// <summary>
    /// Listens to items that are themselves collections raising
    /// <see cref="INotifyCollectionChanged.CollectionChanged"/>; any change of the collection is
    /// reported as a change of the item (with no property name).
    /// </summary>
    internal class CollectionChangedListener<T, TElement> : WeakItemListener<T, INotifyCollectionChanged>
    {
        public CollectionChangedListener()
        {
            this.listener = EventWeakListener.CollectionChanged((s, e) => OnPropertyChanged(s, new PropertyChangedEventArgs(null)));
        }
    }

    /// <summary>
    /// Listens to items that are themselves observable sources of <typeparamref name="TElement"/>; any
    /// change of the source is reported as a change of the item (with no property name).
    /// </summary>
    internal class ObservableSourceListener<T, TElement> : WeakItemListener<T, IObservableSource<TElement>>
    {
        public ObservableSourceListener()
        {
            this.listener = EventWeakListener.Create<IObservableSource<TElement>, EventHandler<SourceChangeEventArgs<TElement>>, SourceChangeEventArgs<TElement>>(
                (s, h) => s.Changed += h,
                (s, h) => s.Changed -= h,
                (s, e) => OnPropertyChanged(s, new PropertyChangedEventArgs(null)),
                h => h);
        }
    }

    /// <summary>
    /// Listens to XML containers; any change in the tree below an item is reported as a change of
    /// the item (with no property name).
    /// </summary>
    internal class XContainerListener<T> : PropertyChangeListener<T>
    {
        // One handler per item, because XObject.Changed names the changed node as sender, not the
        // container listened to.
        private readonly Dictionary<XContainer, EventHandler<XObjectChangeEventArgs>> handlers = new Dictionary<XContainer, EventHandler<XObjectChangeEventArgs>>();

        public override void StartListening(T item)
        {
            var container = (XContainer)(object)item;

            if (container == null || this.handlers.ContainsKey(container))
            {
                return;
            }

            EventHandler<XObjectChangeEventArgs> handler = (s, e) => OnPropertyChanged(container, new PropertyChangedEventArgs(null));
            this.handlers.Add(container, handler);
            container.Changed += handler;
        }

        public override void StopListening(T item)
        {
            var container = (XContainer)(object)item;
            EventHandler<XObjectChangeEventArgs> handler;

            if (container != null && this.handlers.TryGetValue(container, out handler))
            {
                container.Changed -= handler;
                this.handlers.Remove(container);
            }
        }

        public override void Clear()
        {
            foreach (var pair in this.handlers)
            {
                pair.Key.Changed -= pair.Value;
            }
            this.handlers.Clear();
        }

        public override IEnumerable<string> GetListeningProperties()
        {
            return Enumerable.Empty<string>();
        }
    }
}
