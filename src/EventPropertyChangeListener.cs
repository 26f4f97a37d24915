/*
 * Finds, once per T, public events named <Property>Changed that match a public property and have
 * type EventHandler or EventHandler<EventArgs>. When one fires, it raises PropertyChanged with
 * that property name. Each instance builds one weak listener per matching event from the cached
 * factories and starts, stops and clears them together. When T declares no events at all, the
 * cache stays null and every member does nothing, including subscription to PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using C1.LiveLinq.Listeners;
using C1.LiveLinq.Listeners.Weak;

internal class EventPropertyChangeListener<T> : PropertyChangeListener<T>
{
    #region candidate event memory

    private static readonly Dictionary<PropertyInfo, EventBinding> _eventCandidates;
    private class EventBinding
    {
        public EventWeakListener.Factory<T, EventArgs> listenerFactory;

        public PropertyChangedEventArgs changedArgs;
    }
    private const string Changed = "Changed";
    
    static EventPropertyChangeListener()
    {
        var events = typeof(T).GetEvents();

        // Leaving _eventCandidates null differs from events existing but none matching, which
        // gives an empty dictionary and an empty _listeners array.
        if (events.Length == 0)
            return;

        // Properties are grouped by name, so an overloaded name such as an indexer maps to the one
        // with the fewest index parameters.
        var pd = typeof(T).GetProperties().GroupBy(p => p.Name)
            .ToDictionary(g => g.Key, g => g.OrderBy(p => p.GetIndexParameters().Length).First());
        _eventCandidates = new Dictionary<PropertyInfo, EventBinding>();

        foreach (var ei in events)
        {
            if (ei.EventHandlerType == typeof(EventHandler) ||
                ei.EventHandlerType == typeof(EventHandler<EventArgs>))
            {
                if (ei.Name.EndsWith(Changed))
                {
                    // Example: an event TextChanged gives the name Text, which is kept only if T
                    // has a property Text.
                    var propName = ei.Name.Substring(0, ei.Name.Length - Changed.Length);

                    PropertyInfo pInfo;
                    if (pd.TryGetValue(propName, out pInfo))
                    {
                        // The args instance is created once per property and reused for every
                        // raise.
                        _eventCandidates[pInfo] = new EventBinding()
                        {
                            listenerFactory = EventWeakListener.Prepare<T, EventArgs>(ei),
                            changedArgs = new PropertyChangedEventArgs(pInfo.Name),
                        };
                    }
                }
            }
        }
    }

    #endregion

    private readonly EventWeakListener<T>[] _listeners;

    public override IEnumerable<string> GetListeningProperties()
    {
        if (_eventCandidates != null)
        {
            foreach (var info in _eventCandidates.Keys)
            {
                yield return info.Name;
            }
        }
    }

    public EventPropertyChangeListener()
    {
        if (_eventCandidates == null)
        {
            return;
        }

        this._listeners = new EventWeakListener<T>[_eventCandidates.Count];

        int i = 0;
        foreach (var p in _eventCandidates)
        {
            // Captured per candidate, so each handler reports its own property name.
            var pinfo = p;

            EventHandler<EventArgs> onEvent = (s, ea) => OnPropertyChanged(s, pinfo.Value.changedArgs);
            this._listeners[i++] = p.Value.listenerFactory(onEvent);
        }
    }

    public override void StartListening(T a)
    {
        if (_eventCandidates == null)
        {
            return;
        }

        for (int i = 0; i < _listeners.Length; i++)
        {
            this._listeners[i].StartListening(a);
        }
    }

    public override void StopListening(T a)
    {
        if (_eventCandidates == null)
        {
            return;
        }

        for (int i = 0; i < _listeners.Length; i++)
        {
            this._listeners[i].StopListening(a);
        }
    }

    public override void Clear()
    {
        if (_eventCandidates == null)
        {
            return;
        }

        for (int i = 0; i < _listeners.Length; i++)
        {
            this._listeners[i].Clear();
        }
    }
    public override event PropertyChangedEventHandler PropertyChanged
    {
        add
        {
            if (_eventCandidates == null)
            {
                return;
            }
            // With no events the handler is dropped, so nothing is kept for a listener that can
            // never raise.
            base.PropertyChanged += value;
        }
        remove
        {
            if (_eventCandidates == null)
            {
                return;
            }
            base.PropertyChanged -= value;
        }
    }
}
