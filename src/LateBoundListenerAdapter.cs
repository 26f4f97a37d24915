/*
 * Exposes a listener for T0 as one for T1 by casting each item through object before forwarding
 * it. Everything else, including PropertyChanged subscriptions, goes straight to the wrapped
 * listener.
 */
using System.Collections.Generic;
using System.ComponentModel;
using C1.LiveLinq.Listeners;

internal class LateBoundListenerAdapter<T0, T1> : PropertyChangeListener<T1>
{
    private readonly PropertyChangeListener<T0> _listenerImpl;

    public LateBoundListenerAdapter(PropertyChangeListener<T0> listenerImpl)
    {
        this._listenerImpl = listenerImpl;
    }

    public override void Clear()
    {
        this._listenerImpl.Clear();
    }

    /// <summary>
    /// Unwraps another adapter first, so two adapters over the same inner listener compare equal,
    /// consistent with GetHashCode.
    /// </summary>
    public override bool Equals(object obj)
    {
        var other = obj as LateBoundListenerAdapter<T0, T1>;
        if (other != null) obj = other._listenerImpl;
        return _listenerImpl.Equals(obj);
    }

    public override int GetHashCode()
    {
        return _listenerImpl.GetHashCode();
    }

    public override IEnumerable<string> GetListeningProperties()
    {
        return _listenerImpl.GetListeningProperties();
    }
    public override event PropertyChangedEventHandler PropertyChanged
    {
        add { _listenerImpl.PropertyChanged += value; }
        remove { _listenerImpl.PropertyChanged -= value; }
    }

    public override void StartListening(T1 a)
    {
        // Going through object lets the cast box or unbox as needed; an item whose runtime type is
        // not T0 throws InvalidCastException.
        _listenerImpl.StartListening((T0)(object)a);
    }

    public override void StopListening(T1 a)
    {
        _listenerImpl.StopListening((T0)(object)a);
    }

    public override string ToString()
    {
        return this._listenerImpl.ToString();
    }
}
