/*
 * Fans one item out to several listeners and merges their notifications into one PropertyChanged.
 * The constructor gives each property name to the first listener that reports it. It then forwards
 * each listener's events only for that listener's own names, or for a null name meaning all
 * properties. Start, stop and clear go to every listener in array order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using C1;
using C1.LiveLinq.Listeners;

internal class CompositePropertyChangeListener<T0> : PropertyChangeListener<T0>
{
    private readonly PropertyChangeListener<T0>[] _listeners;

    private readonly HashSet<string>[] _availableProperties;

    public CompositePropertyChangeListener(params PropertyChangeListener<T0>[] listeners)
    {
        Argument.NotNull(listeners, "listeners");

        // The array is copied, so later changes to the caller's array don't change which listeners
        // are driven.
        this._listeners = new PropertyChangeListener<T0>[listeners.Length];

        listeners.CopyTo(_listeners, 0);

        this._availableProperties = new HashSet<string>[this._listeners.Length];

        // Property sets are taken once here; names a listener reports later are never forwarded.
        // Example: A reports {X, Y} and B reports {Y, Z}; A keeps {X, Y} and B keeps {Z}, so a Y
        // change from B is dropped while A's goes through.
        for (int i = 0; i < this._listeners.Length; i++)
        {
            // ensure properties are "theirs"
            this._availableProperties[i] = new HashSet<string>(
                listeners[i].GetListeningProperties()
                .Where(p => !Enumerable.Range(0, i).Any(
                    j => this._availableProperties[j].Contains(p))));
        }

        // subscribe to all events on all properties
        for (int i = 0; i < listeners.Length; i++)
        {
            // A per-iteration copy; the lambda would otherwise capture the shared loop variable
            // and read its final value, which indexes past the array.
            int index = i;
            this._listeners[i].PropertyChanged += (s, e) =>
                {
                    // notify for all we're supposed to be tracking
                    if (e.PropertyName == null || this._availableProperties[index].Contains(e.PropertyName))
                    {
                        OnPropertyChanged(s, e);
                    }
                };
        }
    }

    public override void StartListening(T0 a)
    {
        for (int i = 0; i < _listeners.Length; i++)
        {
            this._listeners[i].StartListening(a);
        }
    }

    public override void StopListening(T0 a)
    {
        for (int i = 0; i < _listeners.Length; i++)
        {
            this._listeners[i].StopListening(a);
        }
    }

    public override void Clear()
    {
        for (int i = 0; i < _listeners.Length; i++)
        {
            this._listeners[i].Clear();
        }
    }

    public override IEnumerable<string> GetListeningProperties()
    {
        // The sets are disjoint by construction, so no name repeats.
        return this._availableProperties.SelectMany(hs => hs);
    }
}
