/*
 * Dispatches each item to a listener built for its runtime type and cached per type, so one
 * instance can track items of mixed types. An IListSource whose GetList returns a list is tracked
 * through that list. _listSources maps the list back to its source, so notifications name the
 * IListSource as sender. Per-type listeners come from CreateDefault with allowDynamic false, so
 * none of them is another ListSourceAwareListener.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using C1.LiveLinq.Listeners;

/// <summary>
/// Observes items with listeners created for their runtime types. Items that implement
/// <see cref="IListSource"/> are observed through the list they return.
/// </summary>
internal class ListSourceAwareListener<T0> : PropertyChangeListener<T0>
{
    private Dictionary<object, IListSource> _listSources;

    private PropertyChangeListener<object> GetOrCreateListener(Type type)
    {
        PropertyChangeListener<object> listener;

        if (!_loadedListeners.TryGetValue(type, out listener))
        {
            // The handler is attached only when the listener is first created, so each type's
            // events are forwarded once.
            _loadedListeners[type] = listener = PropertyChangeListener.CreateDefault(type, false);

            listener.PropertyChanged += (s, e) => OnPropertyChanged(ResolveSource(s), e);
        }

        return listener;
    }

    private object ResolveSource(object item)
    {
        object source = item;
        IListSource listSource;

        // Senders that aren't a list registered from an IListSource pass through unchanged.
        if (_listSources != null && _listSources.TryGetValue(source, out listSource))
        {
            source = listSource;
        }

        return source;
    }

    public override void StartListening(T0 a)
    {
        // Null items are skipped, since they have no runtime type to pick a listener by.
        if (a == null)
        {
            return;
        }

        object item = a;
        var listSource = item as IListSource;

        if (listSource != null)
        {
            IList list = listSource.GetList();

            if (list != null)
            {
                if (_listSources == null)
                {
                    _listSources = new Dictionary<object, IListSource>();
                }
                _listSources[list] = listSource;
                item = list;
            }
        }

        GetOrCreateListener(item.GetType()).StartListening(item);
    }

    public override void StopListening(T0 a)
    {
        if (a == null)
        {
            return;
        }

        object item = a;
        var listSource = item as IListSource;

        if (listSource != null && _listSources != null)
        {
            // The map is keyed by list, so the list is found by scanning for this source. If
            // GetList gave null at start, nothing is found and the source itself is stopped.
            object list = _listSources.FirstOrDefault(p => p.Value == listSource).Key;

            if (list != null)
            {
                _listSources.Remove(list);
                item = list;
            }
        }

        // This may create and cache a listener for a type that was never started.
        GetOrCreateListener(item.GetType()).StopListening(item);
    }

    public override void Clear()
    {
        if (_listSources != null)
        {
            _listSources.Clear();
        }

        // Cleared listeners stay in the cache and are reused for later items.
        foreach (var listener in _loadedListeners.Values)
        {
            listener.Clear();
        }
    }

    public override IEnumerable<string> GetListeningProperties()
    {
        // Empty, since the properties depend on the runtime types of items still to come.
        return Enumerable.Empty<string>();
    }

    private Dictionary<Type, PropertyChangeListener<object>> _loadedListeners = new Dictionary<Type, PropertyChangeListener<object>>();

    public ListSourceAwareListener() { }
}
