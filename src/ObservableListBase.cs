using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using C1.LiveLinq;
using Trace = C1.LiveLinq.Trace;

[DebuggerTypeProxy(typeof(ViewDebugProxy))]
internal abstract class ObservableListBase<Key, Change> : IList<Key>, ISuspendable {
  #region Enumerator
  /// <summary>
  /// Fails fast once the list's version changes. It also skips the slot at listTaint, so handlers
  /// running during SetItem do not see that slot.
  /// </summary>
  public class ListEnumerator : IEnumerator<Key> {
    ObservableListBase<Key, Change> list;
    int index;
    int version;
    Key current;

    internal ListEnumerator(ObservableListBase<Key, Change> list) {
      this.list = list;
      index = 0;
      version = list.version;
      current = default;
    }

    public void Dispose() { }

    public bool MoveNext() {
      // Any Add, Insert, Remove or Set after the enumerator was created or last Reset makes the
      // next MoveNext throw.
      if (version != list.version)
        throw new InvalidOperationException(EMDataStructures.EnumFailedVersion);
      // Steps over the tainted slot. Because index only grows, the slot is skipped at most once
      // per pass.
      if (index == list.listTaint)
        index++;
      if (index < list.count) {
        current = list.items[index];
        index++;
        return true;
      }
      else {
        // Moved past the end, so further MoveNext calls keep returning false.
        index = list.count + 1;
        current = default;
        return false;
      }
    }

    public Key Current {
      get { return current; }
    }

    object IEnumerator.Current {
      get { return Current; }
    }

    public void Reset() {
      index = 0;
      current = default;
      // Reset takes the current version, so an enumerator can be reused after the list changes.
      version = list.version;
    }
  }
  #endregion

  const bool T = false;

  #region Properties

  /// <summary>
  /// Backing array. Only slots [0, count) are live; slots past count are cleared to default so
  /// references are released.
  /// </summary>
  internal Key[] items;

  // Actual number of items in the array. If listTaint is not -1, then the
  // item at listTaint is not part of the collection and we should subtract 1
  // to get the correct number of items.
  internal int count;

  //Failed version counter. This counter is for failing emumerators when an illegal modification
  //is done while an enumerator is in progress.
  internal int version;

  //Index of the item that is being replaced while its removal is reported.
  //Lookups and enumeration skip this item.
  private int listTaint = -1;

  //Index of the last accessed item, used to speed up lookups
  internal int lastAccessedIndex = -1;

  public bool LastIndexOfSkipsCachedIndex;

  public bool notifyEnabled = true;

  Action<Change> action;

  #endregion

  #region Constructors

  /// <summary>
  /// Builds the change object for an item, change type and index; derived classes decide its shape.
  /// </summary>
  internal abstract Change CreateChange(Key u, SourceChangeType changeType, int index);

  bool ISuspendable.NotificationsEnabled {
    get {
      // The getter returns notifyEnabled, and setting it writes notifyEnabled.
      return notifyEnabled;
    }
    set {
      notifyEnabled = value;
    }
  }

  protected void RaiseChange(Change change) {
    // A handler must be set before any notification is raised.
    action(change);
  }

  public void SetChangeHandler(Action<Change> value) {
    action = value;
  }

  protected void NotifyChange(Key u, SourceChangeType changeType, int index) {
    RaiseChange(CreateChange(u, changeType, index));
  }

  /// <summary>
  /// Default starting capacity is 4.
  /// </summary>
  public ObservableListBase(Action<Change> action)
    : this(action, 4) {
  }

  public ObservableListBase(Action<Change> action, int capacity)
    : this(capacity) {
    SetChangeHandler(action);
  }

  private ObservableListBase(int capacity) {
    items = new Key[capacity];
  }

  #endregion

  #region Add method overloads

  /// <summary>
  /// Add an item to the end of the list.
  /// </summary>
  public void Add(Key u) {
    // Reports the add only while notifyEnabled is true; AddItem lets the caller choose.
    AddItem(u, notifyEnabled);
  }

  /// <summary>
  /// Add an item to the end of the list.
  /// </summary>
  public void AddItem(Key u, bool change) {
    if (count == items.Length)
      EnsureCapacity(count + 1);

    Trace.WriteLineIf(T, "{0}", u);

    //Set the cached Index to the one that's being added
    lastAccessedIndex = count;

    items[count++] = u;

    version++;
    if (change)
      NotifyChange(u, SourceChangeType.Add, count - 1);
  }

  /// <summary>
  /// Inserts an element into the LiveList at the specified index.
  /// </summary>
  public void Insert(int index, Key item) {
    InsertItem(index, item, notifyEnabled);
  }

  /// <summary>
  /// Inserts an element into the LiveList at the specified index.
  /// </summary>
  public void InsertItem(int index, Key item, bool change) {
    if (count == items.Length)
      EnsureCapacity(count + 1);

    // Copy the stuff to the right stuff
    Array.Copy(items, index, items, index + 1, count - index);
    items[index] = item;

    ++count;
    ++version;

    lastAccessedIndex = index;

    // Only one Add is reported, at the inserted position. Items after it shift with no notice of
    // their own.
    if (change)
      NotifyChange(item, SourceChangeType.Add, index);
  }

  #endregion

  #region AddRange method overloads

  /// <summary>
  /// Add a set of items to the end of the list.
  /// </summary>
  public void AddRange(IEnumerable<Key> items) {
    AddRangeWithNotify(items, notifyEnabled);
  }

  /// <summary>
  /// Add a set of items to the end of the list.
  /// </summary>
  public void AddRangeWithNotify(IEnumerable<Key> items, bool change) {
    InsertRangeWithNotify(count, items, change);
  }

  /// <summary>
  /// Inserts items at the specified position
  /// </summary>
  /// <param name="index"></param>
  /// <param name="enumerable"></param>
  public void InsertRange(int index, IEnumerable<Key> enumerable) {
    InsertRangeWithNotify(index, enumerable, notifyEnabled);
  }

  /// <summary>
  /// Inserts items at the specified position, then sets the cached index to the index after the last inserted item.
  /// </summary>
  /// <param name="index"></param>
  /// <param name="enumerable"></param>
  /// <param name="change"></param>
  public void InsertRangeWithNotify(int index, IEnumerable<Key> enumerable, bool change) {

    // ICollection input takes the bulk path, where the count is known up front; other sequences
    // are inserted one by one.
    if (enumerable is ICollection<Key> specialCollection) {
      InsertCollection(index, specialCollection, change);
      return;
    }

    foreach (var item in enumerable) {
      // index++ keeps the items in source order, e.g. inserting a,b at 2 puts them at 2 and 3.
      InsertItem(index++, item, change);
    }

    // The cache ends up at the slot after the last inserted item, not on an item that was
    // inserted.
    lastAccessedIndex = index;
  }

  public void InsertCollection(int index, ICollection<Key> collection, bool change) {

    //Get the size of the collection to avoid multiple Count() calls
    int collectionCount = collection.Count;
    if (collectionCount <= 0)
      return;

    // Add changes are built before the array is changed, from the collection in its own order,
    // with indices index, index+1, and so on.
    var die = (Change[])null;
    if (change) {
      die = new Change[collectionCount];
      var itemIndex = 0;
      foreach (var item in collection) {
        die[itemIndex] = CreateChange(item, SourceChangeType.Add, index + itemIndex);
        itemIndex++;
      }
    }

    EnsureCapacity(this.count + collectionCount);
    if (index < count) {
      // Copy the stuff to the right
      Array.Copy(items, index, items, index + collectionCount, count - index);
    }

    //Special case. If our collection is the list, we first have to copy all items before the insert
    //position and then copy all items after the collection size.
    if (this == collection) {

      Array.Copy(items, 0, items, index, index);
      Array.Copy(items, index + collectionCount, items, index * 2, count - index);

    }
    else {

      // A separate buffer is used for CopyTo, so collections that only support copying from index
      // 0 still work.
      var newArray = new Key[collectionCount];
      collection.CopyTo(newArray, 0);
      newArray.CopyTo(items, index);

    }

    count += collectionCount;
    ++version;

    //Set the cached index to the first inserted item
    lastAccessedIndex = index;

    // Changes are raised only after count and version are updated, so handlers see the final list.
    if (change) {

      int lastIndex = die.Length;
      for (int i = 0; i < lastIndex; i++) {
        RaiseChange(die[i]);
      }

    }
  }
  #endregion

  /// <summary>
  /// Makes sure we have enough capacity in the array
  /// to hold a new set of items.
  /// </summary>
  internal void EnsureCapacity(int len) {
    if (items.Length >= len)
      return;
    // Capacity doubles and starts at 4 when the array is empty, but is never less than len. For
    // example, length 8 and len 20 gives 20.
    int newCapac = items.Length == 0 ? 4 : items.Length * 2;
    if (newCapac < len) newCapac = len;
    SetCapacity(newCapac);
  }

  void SetCapacity(int value) {
    if (value == items.Length) return;

    if (value <= 0) {
      // A non-positive capacity uses the shared empty array.
      items = EmptyArray<Key>.Instance;
      return;
    }

    Key[] newItems = new Key[value];

    if (count > 0) {
      Array.Copy(items, 0, newItems, 0, count);
    }

    items = newItems;

  }

  #region Count and RemoveMatchingIndices method overloads

  /// <summary>
  /// List the number of items in the LiveList.
  /// </summary>
  public int Count {
    get {
      // While SetItem is reporting a removal, the tainted slot is left out, so Count is one less
      // than count.
      return (listTaint == -1) ? count : count - 1;
    }
  }

  /// <summary>
  /// Removes the elements whose indices match the predicate and returns their number.
  /// </summary>
  public int RemoveMatchingIndices(Predicate<int> match) {
    return RemoveMatchingIndicesWithNotify(match, notifyEnabled);
  }

  /// <summary>
  /// Removes the elements whose indices match the predicate and returns their number.
  /// </summary>
  public int RemoveMatchingIndicesWithNotify(Predicate<int> match, bool change) {
    return RemoveMatchingIndicesFrom(match, 0, change);
  }

  /// <summary>
  /// Removes the elements whose indices match the predicate and returns their number.
  /// </summary>
  public int RemoveMatchingIndicesFrom(Predicate<int> match, int start, bool change) {
    return RemoveMatchingIndicesFull(match, start, null, change);
  }

  /// <summary>
  /// Removes the elements whose indices match the predicate and returns their number.
  /// </summary>
  public int RemoveMatchingIndicesFull(Predicate<int> match, int start, Action<int> indexOf, bool change) {
    Trace.WriteLineIf(T, "Start removing"); Trace.IncrementIndent();

    int next = start;
    // Items before the first match stay where they are, so indexOf gets their unchanged index.
    while (next < count && !match(next)) {
      if (indexOf != null)
        indexOf(next);
      ++next;
    }

    if (next >= count) {
      Trace.WriteLineIf(T, "Nothing to remove");
      Trace.DecrementIndent();
      return 0;
    }
    List<Change> die = new List<Change>();

    // A cache that points at a removed slot would be stale, so it is cleared.
    if (next == lastAccessedIndex)
      lastAccessedIndex = -1;

    if (change)
      die.Add(CreateChange(items[next], SourceChangeType.Remove, next));

    int copyTo = next++;

    while (next < count) {
      while (next < count && match(next)) {
        // Remove changes record each item's index before compaction.
        if (change)
          die.Add(CreateChange(items[next], SourceChangeType.Remove, next));

        Trace.WriteLineIf(T, "{0}", items[next]);

        if (lastAccessedIndex == next)
          lastAccessedIndex = -1;

        ++next;
      }
      if (next < count) {
        items[copyTo] = items[next++];

        if (indexOf != null)
          indexOf(copyTo);

        ++copyTo;
      }
    }

    // Clears the slots freed at the end so they hold no references.
    Array.Clear(items, copyTo, count - copyTo);
    var result = count - copyTo;
    count = copyTo;
    ++version;

    Trace.DecrementIndent();

    // Removals are raised last to first. Each index then stays valid against the list as it was
    // before the earlier removals.
    for (int i = die.Count - 1; i >= 0; i--) {

      RaiseChange(die[i]);

    }

    return result;
  }

  #endregion

  #region Remove method overloads

  /// <summary>
  /// Removes the first item that meets the criteria given in the function match.
  /// Returns true if ONE item is found.
  /// </summary>
  public bool RemoveFirstMatch(Predicate<Key> match) {
    return RemoveFirstMatchWithNotify(match, notifyEnabled);
  }

  /// <summary>
  /// Removes the first item that meets the criteria given in the function match.
  /// Returns true if ONE item is found.
  /// </summary>
  public bool RemoveFirstMatchWithNotify(Predicate<Key> match, bool change) {
    for (int i = 0; i < count; i++) {
      if (match(items[i])) {
        // The flag is passed through. RemoveAt still reports only if notifyEnabled is true.
        if (change)
          RemoveAt(i);
        else
          RemoveAtWithNotify(i, false);

        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Removes an item from the LiveList. Return true if successful.
  /// </summary>
  public bool Remove(Key u) {
    return RemoveItem(u, notifyEnabled);
  }

  /// <summary>
  /// Removes an item from the LiveList. Return true if successful.
  /// </summary>
  public bool RemoveItem(Key u, bool change) {
    // Finds the first equal item, using the default comparer.
    int index = IndexOf(u);
    if (index == (-1))
      return false;

    if (change) RemoveAt(index); else RemoveAtWithNotify(index, false);
    return true;
  }
  #endregion

  #region RemoveAt method overloads

  /// <summary>
  /// Removes the item at the given index from the LiveList.
  /// </summary>
  public void RemoveAt(int index) {
    RemoveAtWithNotify(index, notifyEnabled);
  }

  /// <summary>
  /// Removes the item at the given index from the LiveList and optionally reports the change.
  /// </summary>
  public void RemoveAtWithNotify(int index, bool change) {
    Key toRemove = items[index];

    // Shifts the tail left by one and clears the freed last slot.
    Array.Copy(items, index + 1, items, index, count - index - 1);
    items[--count] = default;
    if (index == lastAccessedIndex)
      lastAccessedIndex = -1;
    ++version;

    if (change)
      NotifyChange(toRemove, SourceChangeType.Remove, index);
  }

  #endregion

  public void RemoveRange(int index, int count) {
    RemoveRangeWithNotify(index, count, notifyEnabled);
  }

  /// <summary>
  /// The count parameter hides the field, so this.count is the list's length. Changes are built
  /// before the removal and raised after it, in ascending order.
  /// </summary>
  public void RemoveRangeWithNotify(int index, int count, bool change) {
    if (count == 0)
      return;

    Change[] die = null;
    if (change) {
      die = new Change[count];
      for (int i = 0; i < count; i++) {
        var item = items[index + i];
        die[i] = CreateChange(item, SourceChangeType.Remove, index + i);
      }
    }
    // Remove from the LiveList now
    Array.Copy(items, index + count, items, index, this.count - count - index);
    Array.Clear(items, this.count - count, count);
    this.count -= count;
    ++version;

    // The cache is cleared only when it fell inside the removed range.
    if (lastAccessedIndex >= index && lastAccessedIndex < index + count)
      lastAccessedIndex = -1;

    if (change)
      for (int i = 0; i < die.Length; i++) {
        RaiseChange(die[i]);
      }
  }

  /// <summary>
  /// Removes all the elements from the list.
  /// </summary>
  public void Clear() {
    ClearWithNotify(notifyEnabled);
  }

  /// <summary>
  /// Removes all the elements from the list.
  /// </summary>
  public void ClearWithNotify(bool change) {
    // An empty list does nothing and raises no Reset.
    if (count == 0)
      return;

    Array.Clear(items, 0, count);
    count = 0;
    lastAccessedIndex = -1;

    if (change)
      NotifyChange(default, SourceChangeType.Reset, -1);
  }

  /// <summary>
  /// Returns the enumerator of the LiveList.
  /// </summary>
  /// <returns></returns>
  public ListEnumerator GetListEnumerator() {
    return new ListEnumerator(this);
  }

  IEnumerator System.Collections.IEnumerable.GetEnumerator() {
    return GetListEnumerator();
  }

  IEnumerator<Key> IEnumerable<Key>.GetEnumerator() {
    return GetListEnumerator();
  }

  #region IList<Key> methods

  /// <summary>
  /// Returns the value associated to index.
  /// </summary>
  public Key this[int index] {
    get {
      // While a change is being reported, public indices skip the tainted slot, so an index at or
      // after listTaint maps one slot higher.
      if (listTaint != -1 && index >= listTaint)
        index++;
      if (index < 0 || index >= count)
        throw new IndexOutOfRangeException();
      lastAccessedIndex = index;
      return items[index];
    }
    set {
      this.SetItem(index, value, notifyEnabled);
    }
  }

  /// <summary>
  /// Changes the value of the element at the specified index and optionally reports
  /// the removal of the old value and the addition of the new one.
  /// </summary>
  public void SetItem(int index, Key value, bool change) {
    // The index is raw and is not adjusted for listTaint.
    if (index < 0 || index >= count)
      throw new IndexOutOfRangeException();
    lastAccessedIndex = index;
    Key oldItem = items[index];
    items[index] = value;
    ++version;

    if (change) {
      // While the Remove is raised, the slot already holds the new value. Marking it tainted hides
      // that value from Count, the indexer, enumeration, CopyTo and IndexOf. The finally block
      // clears the mark even if the handler throws, and then the Add is raised.
      listTaint = index;
      try {
        NotifyChange(oldItem, SourceChangeType.Remove, index);
      }
      finally {
        listTaint = -1;
      }
      NotifyChange(value, SourceChangeType.Add, index);
    }
  }

  /// <summary>
  /// Checks if the collection contains the passed in item
  /// </summary>
  public bool Contains(Key item) {
    return IndexOf(item) != -1;
  }

  /// <summary>
  /// Tells if the list is read-only. Returns always false.
  /// </summary>
  public bool IsReadOnly {
    get { return false; }
  }

  /// <summary>
  /// Copies the list to the given array.
  /// </summary>
  public void CopyTo(Key[] array, int offset) {
    if (listTaint == -1)
      Array.Copy(items, 0, array, offset, count);
    else {
      Array.Copy(items, 0, array, offset, listTaint);
      // Copies the items after the tainted slot, closing the gap in the destination.
      if (listTaint < count - 1)
        Array.Copy(items, listTaint + 1, array, offset + listTaint, count - listTaint - 1);
    }
  }

  /// <summary>
  /// Returns the index of the given element.
  /// </summary>
  public int IndexOf(Key item) {
    return IndexOfWithComparer(item, null);
  }

  /// <summary>
  /// Returns the index of the given element.
  /// </summary>
  public int IndexOfWithComparer(Key item, IEqualityComparer<Key> comparer) {
    return IndexOfInRangeWithComparer(item, 0, count, comparer);
  }

  /// <summary>
  /// Returns the index of the given element.
  /// </summary>
  public int IndexOfInRange(Key item, int offset, int length) {
    return IndexOfInRangeWithComparer(item, offset, length, null);
  }

  public int IndexOfInRangeWithComparer(Key item, int start, int length, IEqualityComparer<Key> comparer) {
    if (comparer == null)
      comparer = EqualityComparer<Key>.Default;

    if (length == 0)
      return -1;

    // max is the inclusive last index, e.g. start 2 and length 3 gives max 4.
    int max = start + length - 1;

    //Use the cached index if it is in the range and is a valid index
    if (lastAccessedIndex >= start && lastAccessedIndex <= max && lastAccessedIndex != listTaint && comparer.Equals(item, items[lastAccessedIndex]))
      return lastAccessedIndex;

    //Bounds of list
    if (listTaint < start || listTaint > max) {
      // the normal case (a straight linear search)
      for (int pos = start; pos <= max; pos++) {
        if (comparer.Equals(item, items[pos])) {
          //Set the cached index to the index found
          return lastAccessedIndex = pos;
        }
      }
    }
    else {
      // skip item at listTaint
      for (int pos = start; pos < listTaint; pos++)
        if (comparer.Equals(items[pos], item)) {
          return lastAccessedIndex = pos;
        }

      // skip over listTaint index
      for (int pos = listTaint + 1; pos <= max; pos++)
        if (comparer.Equals(items[pos], item)) {
          return lastAccessedIndex = pos;
        }
    }

    return -1;
  }

  public int FindIndex(Func<Key, bool> match) {
    return FindIndexFrom(match, 0);
  }

  public int FindIndexFrom(Func<Key, bool> match, int start) {
    int pos;
    for (pos = start; pos < count; pos++)
      if (match(items[pos])) {
        return lastAccessedIndex = pos;
      }
    return -1;
  }

  /// <summary>
  /// Same as IndexOf but searching backwards
  /// </summary>
  public int LastIndexOf(Key t) {
    // The search runs backward from index for count items, covering index-count+1 through index.
    return LastIndexOfInRangeWithComparer(t, count - 1, count, null);
  }

  public int LastIndexOfAt(Key t, int index) {
    return LastIndexOfInRangeWithComparer(t, index, index + 1, null);
  }


  public int LastIndexOfInRange(Key t, int index, int count) {
    return LastIndexOfInRangeWithComparer(t, index, count, null);
  }

  /// <summary>
  /// Same as IndexOf but searching backwards
  /// </summary>
  public int LastIndexOfInRangeWithComparer(Key t, int index, int count, IEqualityComparer<Key> comparer) {
    if (this.count == 0)
      return -1;

    if (count == 0)
      return -1;

    if (comparer == null)
      comparer = EqualityComparer<Key>.Default;

    //Use the cached index first if it is within the range of the search
    if (!LastIndexOfSkipsCachedIndex
        && (lastAccessedIndex > index - count) && (lastAccessedIndex <= index) && comparer.Equals(t, items[lastAccessedIndex]))
      return lastAccessedIndex;

    // Scans from index down to index-count+1. index must be at least count-1, or the reads go
    // below zero.
    for (int i = 0; i < count; i++)
      if (comparer.Equals(t, items[index - i]))
        return lastAccessedIndex = index - i;

    return -1;
  }

  #endregion IList<Key> methods

  #region Bulk actions

  /// <summary>
  /// Creates a Modify change for every item that satisfies the predicate.
  /// </summary>
  public Change[] CollectChanges(Func<Key, bool> f, SourceChangeType changeType) {
    // Every change created here is Modify; the changeType argument is not used.
    var modify = new List<Change>();
    for (int i = 0; i < count; i++) {
      if (f(items[i])) {
        modify.Add(CreateChange(items[i], SourceChangeType.Modify, i));
      }
    }

    return modify.ToArray();
  }

  /// <summary>
  /// Reports a change of the given type for every item that satisfies the predicate.
  /// </summary>
  public void NotifyMatching(Func<Key, bool> f, SourceChangeType changeType) {
    for (int i = 0; i < count; i++) {
      // A change is created for every item, but only those matching f are raised, in ascending
      // index order.
      var orig = CreateChange(items[i], changeType, i);
      if (f(items[i])) {
        RaiseChange(orig);
      }
    }
  }
  #endregion
}
