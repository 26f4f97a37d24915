using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace C1.LiveLinq.Listeners.Weak
{
    /// <summary>
    /// Keeps the weak listeners of its owner alive: the sources the owner listens to do not keep the
    /// owner alive, while the owner, through this manager, keeps its subscriptions working.
    /// </summary>
    internal class EventWeakListenerManager
    {
        private readonly List<object> listeners = new List<object>();

        /// <summary>
        /// Listens to the event of <paramref name="source"/> that <paramref name="factory"/> makes
        /// listeners for.
        /// </summary>
        public void StartListening<TSource, TArgs>(TSource source, EventWeakListener.Factory<TSource, TArgs> factory, EventHandler<TArgs> handler)
        {
            var listener = factory(handler);
            listener.StartListening(source);
            this.listeners.Add(listener);
        }

        /// <summary>
        /// Listens to the event of <paramref name="source"/> that <paramref name="addHandler"/> and
        /// <paramref name="removeHandler"/> subscribe to.
        /// </summary>
        public void StartListening<TSource, THandler, TArgs>(TSource source,
            Action<TSource, THandler> addHandler,
            Action<TSource, THandler> removeHandler,
            EventHandler<TArgs> handler,
            Func<EventHandler<TArgs>, THandler> convert)
        {
            var listener = EventWeakListener.Create(addHandler, removeHandler, handler, convert);
            listener.StartListening(source);
            this.listeners.Add(listener);
        }

        public void OnBindingListChanged(IBindingList source, EventHandler<ListChangedEventArgs> handler)
        {
            StartListening(source, EventWeakListener.BindingListChanged, handler);
        }

        public void OnCollectionChanged(INotifyCollectionChanged source, EventHandler<NotifyCollectionChangedEventArgs> handler)
        {
            StartListening(source, EventWeakListener.CollectionChanged, handler);
        }

        public void OnObservableSourceChanged<T>(IObservableSource<T> source, EventHandler<SourceChangeEventArgs<T>> handler)
        {
            StartListening<IObservableSource<T>, EventHandler<SourceChangeEventArgs<T>>, SourceChangeEventArgs<T>>(
                source,
                (s, h) => s.Changed += h,
                (s, h) => s.Changed -= h,
                handler,
                h => h);
        }
    }
}
