/*
 * Extension helpers for arrays, lists, dictionaries and observable collections. Small helpers
 * shift or clear array ranges, look up indexes by trying a cached or hinted position before
 * scanning, do get-or-add dictionary reads, and check CopyTo arguments. The larger ones keep one
 * collection in step with another. SyncOnce makes a target hold the same set as a source.
 * SyncOneWay replays each CollectionChanged event of a source onto a target list. LiveWhere and
 * LivePage return read-only collections that are filled by an initial Reset and then patched on
 * each source change, while SubscribeItems and ListenChanges keep one disposable subscription per
 * item.
 */
using C1.LiveLinq;
using C1.LiveLinq.Listeners;
using C1.LiveLinq.Listeners.Weak;
using C1.LiveLinq.Threading;
using C1.LiveLinq.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections;
using System.Linq;

using System.Windows;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using C1.LiveLinq.DataStructures;

namespace C1
{
  [EditorBrowsable(EditorBrowsableState.Never)]
  public static class CollectionExtensions
  {
    #region Array
    /// <summary>
    /// Copies the range [index, index+count) one slot to the right, walking from the end so no
    /// element is overwritten before it is copied; index+count must be below Length, and slot index
    /// keeps its old value, e.g. [a,b,c,d] with (0,2) becomes [a,a,b,d].
    /// </summary>
    public static void ShiftRight<T>(this T[] array, int index, int count)
    {
      for (int i = index + count - 1; i >= index; i--)
        array[i + 1] = array[i];
    }

    /// <summary>
    /// Mirror of ShiftRight: walks forward so each element moves into the slot just vacated; index
    /// must be at least 1, and the last slot of the range keeps its old value, e.g. [a,b,c,d] with
    /// (1,2) becomes [b,c,c,d].
    /// </summary>
    public static void ShiftLeft<T>(this T[] array, int index, int count)
    {
      for (int i = index; i < index + count; i++)
        array[i - 1] = array[i];
    }

    public static void Clear<T>(this T[] array)
    {
      array.Clear(0, array.Length);
    }

    public static void Clear<T>(this T[] array, int startIndex, int count)
    {
      // Resets each slot in the range to default(T), which is null for references and zero for
      // numbers.
      for (int i = startIndex; i < startIndex + count; i++)
        array[i] = default(T);
    }
    #endregion

    public static void Add<TKey, TValue>(this IList<KeyValuePair<TKey, TValue>> list, TKey key, TValue value)
    {
      list.Add(new KeyValuePair<TKey, TValue>(key, value));
    }

    // Many algorithms require a method for swapping values
    public static void Swap<T>(this T[] array, int index1, int index2)
    {
      T temp = array[index1];
      array[index1] = array[index2];
      array[index2] = temp;
    }

    public static void Swap<T>(this List<T> array, int index1, int index2)
    {
      T temp = array[index1];
      array[index1] = array[index2];
      array[index2] = temp;
    }

    /// <summary>
    /// Returns false at the first key already seen, without reading the rest of the sequence; an
    /// empty sequence counts as distinct.
    /// </summary>
    public static bool IsDistinct<T, TKey>(this IEnumerable<T> sequence, Func<T, TKey> keySelector)
    {
      HashSet<TKey> set = new HashSet<TKey>();
      foreach (T item in sequence)
      {
        TKey key = keySelector(item);
        if (!set.Add(key))
          return false;
      }
      return true;
    }

    public static bool IsDistinct<T>(this IEnumerable<T> sequence)
    {
      return sequence.IsDistinct(x => x);
    }

    public static bool IsOneToOneMap(this IList<int> map)
    {
      // True only when the values form a permutation of 0..Count-1: [2,0,1] passes, [0,0,1] fails
      // on distinctness and [0,3] fails on range; an empty list passes.
      return map.IsDistinct() && map.All(x => x >= 0 && x < map.Count);
    }

    public static void PushLeft<TKey>(this Stack<RBNodeBase<TKey>> stack,
      RBNodeBase<TKey> node)
    {
      // Null children are skipped, so the stack only ever holds real nodes for an iterative tree
      // walk.
      if (node.Left != null)
        stack.Push(node.Left);
    }

    public static void PushRight<TKey>(this Stack<RBNodeBase<TKey>> stack,
      RBNodeBase<TKey> node)
    {
      if (node.Right != null)
        stack.Push(node.Right);
    }

    /// <summary>
    /// lastUsedItem is a caller-held cache: when it still points at an equal item the scan is
    /// skipped; otherwise a linear IndexOf runs and the cache is updated only on a hit, so a miss
    /// returns -1 and leaves it unchanged.
    /// </summary>
    public static int FastIndexOf<T>(this IList<T> list, T item, ref int lastUsedItem)
    {
      if (lastUsedItem >= 0 && lastUsedItem < list.Count &&
        EqualityComparer<T>.Default.Equals(item, list[lastUsedItem]))
      {
        return lastUsedItem;
      }

      int index = list.IndexOf(item);
      if (index != -1)
        lastUsedItem = index;
      return index;
    }

    public static int FastIndexOf<T>(this IList<T> list, T item, int probableOrdinal,
      ref int lastUsedItem)
    {
      // The caller's guess is checked before the cache, and a hit on the guess also becomes the
      // new cached position.
      if (probableOrdinal >= 0 && probableOrdinal < list.Count &&
        EqualityComparer<T>.Default.Equals(item, list[probableOrdinal]))
      {
        return lastUsedItem = probableOrdinal;
      }

      return list.FastIndexOf(item, ref lastUsedItem);
    }

    public static int FastLastIndexOf<T>(this List<T> list, T item, ref int lastUsedItem)
    {
      return list.FastLastIndexOf(item, list.Count - 1, list.Count, ref lastUsedItem);
    }

    public static int FastLastIndexOf<T>(this List<T> list, T item, int startIndex,
      int count, ref int lastUsedItem)
    {
      // Clamps the search window so it never runs past either end: with Count 5, startIndex 10 and
      // count 20, startIndex becomes 4 and count 5, covering indexes 0..4.
      if (startIndex >= list.Count)
        startIndex = list.Count - 1;
      if (count > startIndex + 1)
        count = startIndex + 1;
      // The cache is used only when it lies inside the window (startIndex-count, startIndex], so a
      // hit outside the requested range is never returned.
      if (lastUsedItem <= startIndex && lastUsedItem > startIndex - count &&
        EqualityComparer<T>.Default.Equals(item, list[lastUsedItem]))
      {
        return lastUsedItem;
      }

      // Asserting shouldn't be necessary, because the checks above
      // should handle them all, but just to be sure.
      if (startIndex >= list.Count)
        startIndex = list.Count - 1;
      if (count > startIndex + 1)
        count = startIndex + 1;

      int index = list.LastIndexOf(item, startIndex, count);
      if (index != -1)
        lastUsedItem = index;
      return index;
    }

    public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> source,
      TKey key, TValue defaultValue)
    {
      return source.GetValue(key, k => defaultValue);
    }

    /// <summary>
    /// Get-or-add: on a miss the factory is called once with the key, and its result is stored in
    /// the dictionary before being returned, so later reads find it.
    /// </summary>
    public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> source,
      TKey key, Func<TKey, TValue> defaultValueSource)
    {
      Argument.NotNull(source, "source");
      Argument.NotNull(defaultValueSource, "defaultValueSource");
      TValue result;
      if (source.TryGetValue(key, out result))
      {
        return result;
      }
      else
      {
        TValue defaultValue;
        source[key] = defaultValue = defaultValueSource(key);
        return defaultValue;
      }
    }

    public static bool SameItem<T>(this IList<T> list, T item, int index)
    {
      // An out-of-range index yields false instead of throwing.
      if (index < 0 || index >= list.Count)
        return false;
      return EqualityComparer<T>.Default.Equals(item, list[index]);
    }

    // Returns a copy of the list as an array.
    public static Attribute[] ToArray(this AttributeCollection attibutes)
    {
      // An empty collection returns the shared empty-array instance rather than allocating a new
      // one.
      if (attibutes.Count == 0)
        return EmptyArray<Attribute>.Instance;

      Attribute[] array = new Attribute[attibutes.Count];
      for (int i = 0; i < attibutes.Count; i++)
      {
        array[i] = attibutes[i];
      }
      return array;
    }

    public static void CheckCopyToArgs(Array array, int arrayIndex, int actualCount)
    {
      Argument.NotNull(array, "array");
      Argument.NotLess(arrayIndex, 0, "arrayIndex");

      // Rejects a destination with too little room after arrayIndex: Length 5, arrayIndex 3 and
      // actualCount 3 leaves 2 slots, so it throws.
      if (array.Length - arrayIndex < actualCount)
        throw new OverflowException(EMCommon.Argument_ArrayIsTooSmall);

      // When nothing is copied, arrayIndex may equal Length; otherwise it must point at an
      // existing slot.
      if (actualCount != 0 && array.Length > 0)
        Argument.NotGreater(arrayIndex, array.Length - 1, "arrayIndex");
    }

    internal static void CopyToArray<T>(ICollection<T> collection,
      Array array, int arrayIndex)
    {
      CollectionExtensions.CheckCopyToArgs(array, arrayIndex, collection.Count);
      // Array.SetValue lets this write into an untyped Array of any element type.
      foreach (T item in collection)
        array.SetValue(item, arrayIndex++);
    }

    internal static bool Remove<TKey, TValue>(this IDictionary<TKey, TValue> map,
      TKey key, out TValue value)
    {
      // On a miss, value is left at default and false is returned without touching the dictionary.
      if (!map.TryGetValue(key, out value))
        return false;

      return map.Remove(key);
    }

    internal static int RemoveAll<T>(this IList<T> list, Predicate<T> match)
    {
      // List<T> uses its own RemoveAll; other lists are scanned backwards so each RemoveAt shifts
      // only indexes already visited.
      List<T> simpleList = list as List<T>;
      if (simpleList != null)
        return simpleList.RemoveAll(match);

      int numberOfRemovedItems = 0;
      for (int i = list.Count - 1; i >= 0; i--)
      {
        if (match(list[i]))
        {
          list.RemoveAt(i);
          numberOfRemovedItems++;
        }
      }
      return numberOfRemovedItems;
    }

    /// <summary>
    /// Makes dest hold exactly the distinct items of src, ignoring order; items already in dest
    /// stay where they are. src is copied into a HashSet unless it already is an ISet, so a lazy
    /// sequence is read once, before the work is handed to the trampoline.
    /// </summary>
    public static void SyncOnce<T>(ICollection<T> dest, IEnumerable<T> src)
    {
      ISet<T> srcSet = src as ISet<T> ?? new HashSet<T>(src);
      Trampoline.Current.EnsureRunning(() =>
      {
        if (srcSet.Count == 0)
        {
          dest.Clear();
        }
        else if (dest.Count == 0)
        {
          foreach (T item in srcSet)
            dest.Add(item);
        }
        else
        {
          // Worked case: dest [a,b,c] and src {b,d} first drop c and a, leaving [b], and then
          // append d, giving [b,d].
          IList<T> destList = dest as IList<T>;
          if (destList != null)
          {
            for (int i = destList.Count - 1; i >= 0; i--)
            {
              if (!srcSet.Contains(destList[i]))
                destList.RemoveAt(i);
            }
          }
          else
          {
            // ToList snapshots the items to drop first, because removing from dest while
            // enumerating it would break the enumeration.
            foreach (T item in dest.Where(x => !srcSet.Contains(x)).ToList())
            {
              dest.Remove(item);
            }
          }

          foreach (T item in srcSet)
          {
            if (!dest.Contains(item))
              dest.Add(item);
          }
        }
      });
    }

    /// <summary>
    /// Keeps target in step with source until the returned object is disposed. Without a scheduler,
    /// each change is applied at once on the raising thread. With syncAsSet the target is treated
    /// as a set with no duplicates; otherwise it mirrors the source order position by position.
    /// </summary>
    public static IDisposable SyncOneWay<T>(INotifyCollectionChanged source,
      IList<T> target, Action<Action> scheduler = null, bool syncAsSet = true)
    {
      if (scheduler == null)
        scheduler = f => { f(); };

      Action reset = () =>
      {
        IEnumerable<T> items = ((IEnumerable)source).Cast<T>();
        if (syncAsSet)
        {
          SyncOnce<T>(target, items);
        }
        else
        {
          // The order-preserving rebuild runs only when the sequences differ, so an equal target
          // raises no change events.
          if (!target.SequenceEqual(items))
          {
            target.Clear();
            foreach (T item in items)
              target.Add(item);
          }
        }
      };

      // The target is brought in line once before subscribing, so it is already in step when the
      // first event arrives.
      reset();
      NotifyCollectionChangedEventHandler sync =
        (s, e) => scheduler(delegate
        {
          switch (e.Action)
          {
            // Move, Reset and any other action fall back to a full reset rather than an
            // incremental patch.
            default:
              reset();
              break;
            case NotifyCollectionChangedAction.Replace:
            case NotifyCollectionChangedAction.Add:
            case NotifyCollectionChangedAction.Remove:
              if (e.OldItems != null)
              {
                if (syncAsSet)
                {
                  // In set mode old items are removed by value, wherever they are, since set-mode
                  // positions need not match the source.
                  target.RemoveAll(x => e.OldItems.Contains(x));
                }
                else
                {
                  // In list mode the old items are one contiguous run, so removing at
                  // OldStartingIndex OldItems.Count times drops the whole run.
                  for (int i = 0; i < e.OldItems.Count; i++)
                    target.RemoveAt(e.OldStartingIndex);
                }
              }
              if (e.NewItems != null)
              {
                // A negative starting index means append; otherwise it is capped at the end, e.g.
                // NewStartingIndex 7 with 4 target items inserts at 4.
                int index = e.NewStartingIndex < 0 ? target.Count : Math.Min(e.NewStartingIndex, target.Count);
                foreach (T item in e.NewItems)
                {
                  // The reason for the check is that we don't want to throw
                  // an exception if the following happens:
                  // 1) Collection much be synchronized at an offset.
                  // 2) Add(i, item)
                  // 3) Remove(i)
                  // 4) Remove(i)
                  // Although this scenario may raise erroneous situations,
                  // eat the exception and continue with the sync
                  if (!syncAsSet || !target.Contains(item))
                    target.Insert(index++, item);
                }
              }
              break;
          }
        });

      source.CollectionChanged += sync;
      return Disposable.Create(() => source.CollectionChanged -= sync);
    }

    /// <summary>
    /// Read-only view over an inner ObservableCollection that only the Live* handlers modify,
    /// through Writable.
    /// </summary>
    class LiveCollection<T> : ReadOnlyObservableCollection<T>
    {
      internal EventWeakListenerManager Listeners = new EventWeakListenerManager();

      public LiveCollection()
        : base(new ObservableCollection<T>())
      {
      }

      public void Listen(INotifyCollectionChanged source,
        EventHandler<NotifyCollectionChangedEventArgs> handler,
        bool raiseReset = true)
      {
        // After registering, the handler is invoked once with a Reset so the view is filled from
        // the current source contents.
        Listeners.OnCollectionChanged(source, handler);
        handler(source, new NotifyCollectionChangedEventArgs(
          NotifyCollectionChangedAction.Reset));
      }

      public ObservableCollection<T> Writable
      {
        // Items is the ObservableCollection passed to the base constructor, so this cast always
        // succeeds.
        get { return (ObservableCollection<T>)this.Items; }
      }
    }

    /// <summary>
    /// Filtered view that keeps source order. source must also implement IList, since positions are
    /// read from it by index.
    /// </summary>
    public static ReadOnlyObservableCollection<T> LiveWhere<T>(
      this INotifyCollectionChanged source, Func<T, bool> predicate)
    {
      LiveCollection<T> result = new LiveCollection<T>();
      IList sourceList = (IList)source;
      result.Listen(source, (s, e) =>
      {
        ObservableCollection<T> items = result.Writable;
        switch (e.Action)
        {
          case NotifyCollectionChangedAction.Remove:
          case NotifyCollectionChangedAction.Move:
          case NotifyCollectionChangedAction.Add:
          case NotifyCollectionChangedAction.Replace:
            if (e.OldItems != null)
            {
              foreach (T item in e.OldItems)
                items.Remove(item);
            }
            if (e.NewItems != null)
            {
              // New items go just before the first later source item already in the view, or at
              // the end if there is none. Example: source [a,x,b,c,d] after x was added at 1, view
              // [a,d]; the scan from index 2 finds b and c missing and d at 1, so x is inserted at
              // 1.
              int startIndex = e.NewStartingIndex + e.NewItems.Count;
              int index = Enumerable.Range(startIndex, sourceList.Count - startIndex)
                .Select(i => items.IndexOf((T)sourceList[i])).Where(i => i >= 0)
                .DefaultIfEmpty(items.Count).First();
              foreach (T item in e.NewItems)
              {
                if (predicate(item))
                  items.Insert(index++, item);
              }
            }
            break;
          default:
            items.Clear();
            foreach (T item in sourceList)
            {
              if (predicate(item))
                items.Add(item);
            }
            break;
        }
      });
      return result;
    }

    /// <summary>
    /// Shows source positions [pageSize*pageIndex, that plus pageSize); with size 10 and index 2
    /// that is 20..29. Each incremental change is expected to carry a single item.
    /// </summary>
    public static ReadOnlyObservableCollection<T> LivePage<T>(
      this INotifyCollectionChanged source, int pageSize, int pageIndex)
    {
      LiveCollection<T> result = new LiveCollection<T>();
      int pageStart = pageSize * pageIndex;
      int pageEnd = pageStart + pageSize;
      IList sourceList = (IList)source;
      result.Listen(source, (s, e) =>
      {
        ObservableCollection<T> items = result.Writable;
        switch (e.Action)
        {
          case NotifyCollectionChangedAction.Remove:
          case NotifyCollectionChangedAction.Move:
          case NotifyCollectionChangedAction.Add:
          case NotifyCollectionChangedAction.Replace:
            if (e.OldItems != null && e.OldStartingIndex < pageEnd && items.Count > 0)
            {
              Ensure.That(e.OldItems.Count == 1);
              // A removal before the page shifts every later item left, so the page loses its
              // first entry; the offset is clamped to 0 for that case.
              int startIndex = e.OldStartingIndex - pageStart;
              if (startIndex < 0)
                startIndex = 0;
              items.RemoveAt(startIndex);
            }
            if (e.NewItems != null && e.NewStartingIndex < pageEnd)
            {
              Ensure.That(e.NewItems.Count == 1);
              if (e.NewStartingIndex >= pageStart)
              {
                items.Insert(e.NewStartingIndex - pageStart, (T)e.NewItems[0]);
              }
              else if (pageStart < sourceList.Count)
              {
                items.Insert(0, (T)sourceList[pageStart]);
              }
            }
            // Trimming and refilling from the source repair the page after any shift. Example: a
            // full page 20..29 and a removal at source 5 drops the first entry and then appends
            // sourceList[29], the item that was at 30.
            while (items.Count > pageSize)
              items.RemoveAt(items.Count - 1);
            while (items.Count < pageSize && (pageStart + items.Count) < sourceList.Count)
              items.Add((T)sourceList[pageStart + items.Count]);
            break;
          default:
            items.Clear();
            for (int i = pageStart; i < pageEnd && i < sourceList.Count; i++)
              items.Add((T)sourceList[i]);
            break;
        }
      });
      return result;
    }

    /// <summary>
    /// Keeps one disposable per item, keyed by the item itself. Every current item is subscribed at
    /// once. A Reset disposes all and resubscribes to the current contents, and Add, Remove and
    /// Replace subscribe new items before disposing old ones. The optional callback runs after that
    /// bookkeeping for every event, Move included.
    /// </summary>
    internal static void SubscribeItems<T>(
      INotifyCollectionChanged collection,
      Func<T, IDisposable> subscribe,
      Action<NotifyCollectionChangedEventArgs> collectionChanged = null)
    {
      Dictionary<T, IDisposable> subscriptions = new Dictionary<T, IDisposable>();
      Action<IEnumerable> subscribeMany = items =>
      {
        foreach (T item in items)
          subscriptions[item] = subscribe(item);
      };
      subscribeMany((IEnumerable)collection);
      collection.CollectionChanged += (s, e) =>
      {
        switch (e.Action)
        {
          case NotifyCollectionChangedAction.Reset:
            foreach (IDisposable disposable in subscriptions.Values)
              disposable.Dispose();
            subscribeMany((IEnumerable)collection);
            break;
          case NotifyCollectionChangedAction.Add:
          case NotifyCollectionChangedAction.Remove:
          case NotifyCollectionChangedAction.Replace:
            if (e.NewItems != null)
              subscribeMany(e.NewItems);
            if (e.OldItems != null)
            {
              foreach (T item in e.OldItems)
              {
                IDisposable subscription;
                if (subscriptions.TryGetValue(item, out subscription))
                  subscription.Dispose();
              }
            }
            break;
        }
        if (collectionChanged != null)
          collectionChanged(e);
      };
    }

    public static void ListenChanges(
      INotifyCollectionChanged collection,
      Action changeHandler,
      params string[] dependencyProperties)
    {
      // Each item is cast to DependencyObject and gets one combined subscription per named
      // property, so changeHandler fires on any watched property change and on every collection
      // change.
      CollectionExtensions.SubscribeItems<DependencyObject>(
        collection,
        x => dependencyProperties.Select<string, IDisposable>(p => BindingObserver.Subscribe(x, p, changeHandler)).Aggregate(Disposable.Concat),
        _ => changeHandler());
    }
  }
}
