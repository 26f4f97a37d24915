using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace C1.LiveLinq.Listeners.Weak
{
    /// <summary>
    /// Makes weak listeners to events.
    /// </summary>
    internal static class EventWeakListener
    {
        /// <summary>
        /// Makes a weak listener that passes the event of its sources to the given handler.
        /// </summary>
        internal delegate EventWeakListener<TSource> Factory<TSource, TArgs>(EventHandler<TArgs> handler);

        /// <summary>
        /// Listens to <see cref="IBindingList.ListChanged"/>.
        /// </summary>
        internal static readonly Factory<IBindingList, ListChangedEventArgs> BindingListChanged =
            handler => new Listener<IBindingList, ListChangedEventHandler, ListChangedEventArgs>(
                (s, h) => s.ListChanged += h,
                (s, h) => s.ListChanged -= h,
                handler,
                h => new ListChangedEventHandler(h));

        /// <summary>
        /// Listens to <see cref="INotifyCollectionChanged.CollectionChanged"/>.
        /// </summary>
        internal static readonly Factory<INotifyCollectionChanged, NotifyCollectionChangedEventArgs> CollectionChanged =
            handler => new Listener<INotifyCollectionChanged, NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                (s, h) => s.CollectionChanged += h,
                (s, h) => s.CollectionChanged -= h,
                handler,
                h => new NotifyCollectionChangedEventHandler(h));

        /// <summary>
        /// Makes a weak listener to <see cref="INotifyPropertyChanged.PropertyChanged"/>.
        /// </summary>
        internal static EventWeakListener<INotifyPropertyChanged> NotifyPropertyChanged(EventHandler<PropertyChangedEventArgs> handler)
        {
            return new Listener<INotifyPropertyChanged, PropertyChangedEventHandler, PropertyChangedEventArgs>(
                (s, h) => s.PropertyChanged += h,
                (s, h) => s.PropertyChanged -= h,
                handler,
                h => new PropertyChangedEventHandler(h));
        }

        /// <summary>
        /// Makes a weak listener to the event that <paramref name="addHandler"/> and
        /// <paramref name="removeHandler"/> subscribe to; <paramref name="convert"/> turns the handler
        /// into the event's own delegate type.
        /// </summary>
        internal static WeakListener<TSource> Create<TSource, THandler, TArgs>(
            Action<TSource, THandler> addHandler,
            Action<TSource, THandler> removeHandler,
            EventHandler<TArgs> handler,
            Func<EventHandler<TArgs>, THandler> convert)
        {
            return new Listener<TSource, THandler, TArgs>(addHandler, removeHandler, handler, convert);
        }

        /// <summary>
        /// Prepares a factory of weak listeners to the public event of <typeparamref name="TSource"/> with
        /// the given name.
        /// </summary>
        internal static Factory<TSource, TArgs> Prepare<TSource, TArgs>(string eventName)
        {
            return Prepare<TSource, TArgs>(typeof(TSource).GetEvent(eventName));
        }

        /// <summary>
        /// Prepares a factory of weak listeners to the given event, whose handler type takes an
        /// object and a <typeparamref name="TArgs"/>.
        /// </summary>
        internal static Factory<TSource, TArgs> Prepare<TSource, TArgs>(EventInfo eventInfo)
        {
            Argument.NotNull(eventInfo, "eventInfo");
            var invoke = typeof(EventHandler<TArgs>).GetMethod("Invoke");

            return handler => new Listener<TSource, Delegate, TArgs>(
                (s, h) => eventInfo.AddEventHandler(s, h),
                (s, h) => eventInfo.RemoveEventHandler(s, h),
                handler,
                h => Delegate.CreateDelegate(eventInfo.EventHandlerType, h, invoke));
        }

        /// <summary>
        /// Holds the handler; the sources hold only a forwarder that reaches this listener through a
        /// weak reference, and that unsubscribes itself once the listener is gone.
        /// </summary>
        private sealed class Listener<TSource, THandler, TArgs> : EventWeakListener<TSource>
        {
            private readonly Action<TSource, THandler> addHandler;
            private readonly Action<TSource, THandler> removeHandler;
            private readonly EventHandler<TArgs> handler;
            private readonly THandler forwarder;

            internal Listener(Action<TSource, THandler> addHandler, Action<TSource, THandler> removeHandler,
                EventHandler<TArgs> handler, Func<EventHandler<TArgs>, THandler> convert)
            {
                this.addHandler = addHandler;
                this.removeHandler = removeHandler;
                this.handler = handler;
                var self = new StrongBox<THandler>();
                this.forwarder = self.Value = convert(Forward(new WeakReference(this), removeHandler, self));
            }

            /// <summary>
            /// Static, so that the forwarder captures no strong reference to the listener.
            /// </summary>
            private static EventHandler<TArgs> Forward(WeakReference weakListener, Action<TSource, THandler> removeHandler, StrongBox<THandler> self)
            {
                return (sender, e) =>
                {
                    var listener = (Listener<TSource, THandler, TArgs>)weakListener.Target;

                    if (listener != null)
                    {
                        listener.handler(sender, e);
                    }
                    else if (sender is TSource)
                    {
                        removeHandler((TSource)sender, self.Value);
                    }
                };
            }

            protected override void Attach(TSource source)
            {
                this.addHandler(source, this.forwarder);
            }

            protected override void Detach(TSource source)
            {
                this.removeHandler(source, this.forwarder);
            }
        }
    }

    /// <summary>
    /// A weak listener to one event of its sources, made by <see cref="EventWeakListener"/>.
    /// </summary>
    internal abstract class EventWeakListener<T> : WeakListener<T>
    {
    }
}
