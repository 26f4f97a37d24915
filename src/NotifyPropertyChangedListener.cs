/*
 * Relays INotifyPropertyChanged events from tracked items through one weak listener, passing
 * sender and arguments on unchanged. The reported properties are computed once per T and include
 * only those both readable and writable, though items may raise events for any name.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using C1.LiveLinq.Listeners;
using C1.LiveLinq.Listeners.Weak;

internal class NotifyPropertyChangedListener<T> : PropertyChangeListener<T>
    where T : class, INotifyPropertyChanged
{
    private readonly EventWeakListener<INotifyPropertyChanged> _listener;

    private static readonly string[] _properties;

    static NotifyPropertyChangedListener()
    {
        _properties = typeof(T).GetProperties()
            .Where(p => p.CanWrite && p.CanRead)
            .Select(p => p.Name)
            .ToArray();
    }
    public override IEnumerable<string> GetListeningProperties()
    {
        foreach (var p in _properties)
        {
            yield return p;
        }
    }

    public NotifyPropertyChangedListener()
    {
        // OnPropertyChanged is the handler, so a null or empty PropertyName from the item goes out
        // as is.
        this._listener = EventWeakListener.NotifyPropertyChanged(new EventHandler<PropertyChangedEventArgs>(OnPropertyChanged));
    }

    public override void StartListening(T a)
    {
        this._listener.StartListening(a);
    }

    public override void StopListening(T a)
    {
        this._listener.StopListening(a);
    }

    public override void Clear()
    {
        this._listener.Clear();
    }
}
