/*
 * Extension methods that wrap WPF observable collections either as an indexed collection or as a
 * live view. ObservableCollection<T> and ReadOnlyObservableCollection<T> overloads cast to
 * INotifyCollectionChanged and funnel into the same two core methods. When no order is given,
 * views use ViewOrder.NotPreserved.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using C1.LiveLinq;
using C1.LiveLinq.Collections;
using C1.LiveLinq.Collections.Adapters;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.Listeners;
using C1.LiveLinq.Listeners.Weak;

namespace C1.WPF.LiveLinq
{
  public static class WpfExtensions
  {
    private const ViewOrder DefaultViewOrder = ViewOrder.NotPreserved;

    public static IndexedCollection<T> ToIndexed<T>(this INotifyCollectionChanged source)
    {
      return new IndexedObservableCollection<T>(source);
    }
    public static IndexedCollection<T> ToIndexed<T>(this ObservableCollection<T> source)
    {
      // Casting selects the INotifyCollectionChanged overload; without it the call would bind back
      // to this same method and recurse without end. The ObservableCollection and
      // ReadOnlyObservableCollection AsLive overloads below cast for the same reason.
      return ((INotifyCollectionChanged)source).ToIndexed<T>();
    }

    public static View<T> AsLive<T>(this INotifyCollectionChanged source)
    {
      return AsLive<T>(source, ViewOrder.NotPreserved);
    }
    public static View<T> AsLive<T>(this INotifyCollectionChanged source, ViewOrder order)
    {
      // Sources that also implement IList or IList<T> go through
      // NotifyCollectionChangedToObservableAdapter; any other source gets the plain
      // ObservableAdapter. Either adapter is then passed to the general LiveLinq AsLive.
      var adapter = source is IList || source is IList<T>
        ? (IObservableSource<T>)new NotifyCollectionChangedToObservableAdapter<T>(source, null)
        : new ObservableAdapter<T>(source, null);

      return LiveViewExtensions.AsLive<T>(adapter, order);
    }

    public static View<T> AsLive<T>(this ObservableCollection<T> source)
    {
      return AsLive(source, DefaultViewOrder);
    }
    public static View<T> AsLive<T>(this ObservableCollection<T> source, ViewOrder order)
    {
      return ((INotifyCollectionChanged)source).AsLive<T>(order);
    }

    public static View<T> AsLive<T>(this ReadOnlyObservableCollection<T> source)
    {
      return ((INotifyCollectionChanged)source).AsLive<T>();
    }
    public static View<T> AsLive<T>(this ReadOnlyObservableCollection<T> source, ViewOrder order)
    {
      return ((INotifyCollectionChanged)source).AsLive<T>(order);
    }
  }
}
