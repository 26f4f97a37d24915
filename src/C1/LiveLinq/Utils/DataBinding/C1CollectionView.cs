using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using C1.LiveLinq.Comparers;

namespace C1.LiveLinq.Utils.DataBinding
{
  /// <summary>
  /// Creates a live view on top of a data source, with support for currency, filtering, sorting, grouping and editing.
  /// Similar to BindingSource but uses LiveLinq pipeline
  /// </summary>
  /// <typeparam name="T">The type of the data item.</typeparam>
  [DebuggerTypeProxy(typeof(ViewDebugProxy)), EditorBrowsable(EditorBrowsableState.Never)]
  public class C1CollectionView<T> : ICollectionView, System.Collections.IEnumerable, INotifyCollectionChanged, IObservableSource<T>, IEnumerable<T>, IEditableCollectionView, System.Collections.IList, System.Collections.ICollection, IList<T>, ICollection<T>, INotifyPropertyChanged, IBindingListView, IBindingList, ICancelAddNew, IItemProperties, ITypedList
  {
    #region Construction / Initialization

    /// <summary>
    /// Initializes a new instance of the <see cref="C1CollectionView{T}"/> class
    /// sharing the same underlying data as the given <paramref name="source"/>.
    /// </summary>
    /// <param name="source">The source data to create a view on top of.</param>
    /// <param name="eventSource">The object to be reported in the notification events as the sender (<see cref="INotifyCollectionChanged.CollectionChanged"/>, <see cref="ICollectionView.CurrentChanging"/> and <see cref="ICollectionView.CurrentChanged"/>).
    /// If this is <see langword="null" />, then <see langword="this" /> is used in those events.</param>
    /// <exception cref="T:System.ArgumentNullException"><paramref name="source"/> is <see langword="null"/>.</exception>
    public C1CollectionView(IObservableSource<T> source, object eventSource = null)
    {
      // When no eventSource is given, events report this view as the sender.
      Argument.NotNull(source, nameof(source));
      this.source = source;
      this.eventSource = eventSource ?? (object) this;
      // Item ordinals are turned on so that Add events carry positions that ProcessAdded can map
      // into the view.
      if (this.source.SupportsItemOrdinals)
        this.source.EnableItemOrdinals();
    }

    /// <summary>Gets a value indicating whether changes should be processed to update the query's result.</summary>
    protected virtual bool ShouldProcessSourceChanges => !this.IsRefreshDeferred;

    internal virtual void OnSourceChanged(object sender, SourceChangeEventArgs<T> args)
    {
      // While refresh is deferred, source changes are dropped. The refresh that runs when the
      // deferral ends reloads everything from the source.
      if (!this.ShouldProcessSourceChanges)
        return;
      switch (args.ChangeType)
      {
        case SourceChangeType.Add:
          // The pending add item already sits in Items from AddNewCore, so its echo from the
          // source is skipped to avoid inserting it twice.
          if (this.IsAddingNew && (object) this.CurrentAddItem == (object) args.Item)
            break;
          this.ProcessAdded(args.Item, args.Ordinal);
          break;
        case SourceChangeType.Modify:
          this.ProcessModified(args.Item, args);
          break;
        case SourceChangeType.Remove:
          this.ProcessRemoved(args.Item);
          break;
        case SourceChangeType.Reset:
          this.Reload();
          break;
        default:
          throw new ArgumentOutOfRangeException();
      }
    }

    /// <summary>Processes the addition of an item to the query.</summary>
    /// <param name="item">The item.</param>
    /// <param name="ordinal">The ordinal.</param>
    protected virtual void ProcessAdded(T item, int ordinal)
    {
      if (!this.PassesFilter(item))
        return;
      // With a sort active, the position comes from a binary search over Items, and the source
      // ordinal is ignored.
      if (this.SortComparer != null)
        ordinal = this.GetInsertIndex(item);
      else
        // Without a sort, the source ordinal is shifted down by one for each earlier source item
        // the filter hides. Example: source ordinal 5 with two hidden items before it becomes
        // view index 3.
        ordinal -= Enumerable.Count<T>(Enumerable.Take<T>((IEnumerable<T>) this.source, ordinal), (T x) => !this.PassesFilter(x));
      // An ordinal out of range, -1 included, appends the item at the end.
      if (ordinal < 0 || ordinal >= this.Count)
      {
        ordinal = this.Count;
      }
      this.Items.Insert(ordinal, item);
    }

    private void ProcessModified(T changed, SourceChangeEventArgs<T> args)
    {
      int int_0 = this.IndexOf(changed);
      // Changes to the item under edit or pending add are only reported. They are never refiltered
      // or resorted, so the row does not jump or vanish in mid-edit.
      if (object.Equals((object) changed, this.CurrentEditItem) || object.Equals((object) changed, this.CurrentAddItem))
      {
        this.RaiseChanged(this.CreateModificationEventArgs(changed, int_0, args));
      }
      else
      {
        // An item missing from the view may now pass the filter. If so, it is inserted with
        // ordinal -1, which places it by sort order, or at the end when there is no sort.
        if (int_0 == -1)
        {
          if (!this.PassesFilter(changed))
            return;
          this.ProcessAdded(changed, -1);
        }
        else
        {
          // An item that no longer passes the filter leaves the view, even though it is still in
          // the source.
          if (!this.PassesFilter(changed))
          {
            this.ProcessRemoved(changed);
            return;
          }
          // When the sort moves the item, the Move already informs listeners, so no Modify is
          // raised as well.
          if (this.SortComparer != null && this.Reposition(int_0))
            return;
          this.RaiseChanged(this.CreateModificationEventArgs(changed, int_0, args));
        }
      }
    }

    private void ProcessRemoved(T item)
    {
      int index = this.Items.IndexOf(item);
      if (index == -1)
        return;
      this.Items.RemoveAt(index);
    }

    internal void Reload(bool allowResortWithSameResults = false)
    {
      // Pending edits and adds are committed first, because rebuilding Items would otherwise lose
      // the item under edit or being added.
      this.CommitEdit();
      this.CommitNew();
      // The current item is restored by identity after Items is rebuilt, and not by position.
      using (BindingHelper.PreserveCurrentItem(this))
      {
        // The old contents are snapshotted so that an unchanged result can skip the Reset event.
        List<T> list = Enumerable.ToList<T>((IEnumerable<T>) this.Items);
        // Clearing with notify false raises no per-item removals. A single Reset is raised further
        // down when needed.
        this.Items.ClearWithNotify(false);
        this.PopulateFromSource();
        // A refilter that yields the same sequence stays silent. Refresh passes true so that a
        // Reset is raised anyway.
        if (Enumerable.SequenceEqual<T>((IEnumerable<T>) this.Items, (IEnumerable<T>) list) && !allowResortWithSameResults)
          return;
        this.RaiseChanged(SourceChangeEventArgs<T>.Reset);
      }
    }

    internal virtual void PopulateFromSource()
    {
      this.RunWithoutNotifications((Action) (() =>
      {
        // Items are read through SourceCollection, which subclasses may override, so the view can
        // read from a collection other than the event source.
        IEnumerable<T> source = Enumerable.Where<T>(Enumerable.Cast<T>((System.Collections.IEnumerable) this.SourceCollection), new Func<T, bool>(this.PassesFilter));
        if (this.SortComparer != null)
          source = Sequence.OrderBy<T>(source, this.SortComparer);
        foreach (T obj in source)
          this.Items.Add(obj);
      }));
    }

    private void RunWithoutNotifications(Action action)
    {
      // The earlier flag is restored and not forced to true, so nested calls keep the outer
      // caller's setting.
      bool flag = this.Items.notifyEnabled;
      this.Items.notifyEnabled = false;
      try
      {
        action();
      }
      finally
      {
        this.Items.notifyEnabled = flag;
      }
    }

    internal virtual SourceChangeEventArgs<T> CreateModificationEventArgs(
      T item,
      int ordinal,
      SourceChangeEventArgs<T> originalArguments)
    {
      return new SourceChangeEventArgs<T>(item, SourceChangeType.Modify, ordinal);
    }

    private void RaiseCollectionChanged(NotifyCollectionChangedEventArgs args)
    {
      this.CollectionChanged((object) this.eventSource, args);
    }

    private void RaiseChanged(SourceChangeEventArgs<T> args)
    {
      // Notifications go through the trampoline, so re-entrant changes raised from inside a
      // handler are queued rather than nested.
      C1.LiveLinq.Threading.Trampoline.Current.EnsureRunning((Action) (() =>
      {
        NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs = ListChangedAdapter.ToNotifyCollectionChangedEventArgs<T>(args);
        // When the change maps to a collection event and a currency manager exists, currency is
        // adjusted inside this scope before any listener runs. Listeners then read a consistent
        // CurrentPosition.
        using (notifyCollectionChangedEventArgs != null && this.currencyManager != null ? this.currencyManager.DeferNotifications() : null)
        {
          if (notifyCollectionChangedEventArgs != null && this.currencyManager != null)
            this.currencyManager.OnSourceChanged(this, notifyCollectionChangedEventArgs);
          this.Changed((object) this.eventSource, args);
          // While suspendDepth is above zero, only the CollectionChanged event is held back.
          if (notifyCollectionChangedEventArgs != null && this.suspendDepth == 0)
            this.RaiseCollectionChanged(notifyCollectionChangedEventArgs);
          // A Modify keeps the item count, so only adds, removes and resets report a Count change.
          if (args.ChangeType != SourceChangeType.Modify)
            this.OnPropertyChanged("Count");
        }
      }));
    }

    /// <summary>
    /// Called when a property has been changed.
    /// </summary>
    /// <param name="propertyName">The name of the property.</param>
    protected void OnPropertyChanged(string propertyName)
    {
      this.PropertyChanged((object) this.eventSource, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>Gets the source collection (typically the constructor argument).</summary>
    /// <value>Returns <see cref="T:IObservableSource`1" />.</value>
    public virtual System.Collections.IEnumerable SourceCollection => (System.Collections.IEnumerable) this.source;

    void IObservableSource<T>.EnableItemOrdinals()
    {
    }

    /// <summary>
    /// This view always reports ordinals, so views layered on top of it can rely on them.
    /// </summary>
    bool IObservableSource<T>.SupportsItemOrdinals => true;

    bool IObservableSource<T>.IsDeletedStateAvailable => this.source.IsDeletedStateAvailable;

    /// <summary>
    /// Creates a new item for insertion into a collection on <see cref="M:System.ComponentModel.IEditableCollectionView.AddNew" />.
    /// Default implementation uses an empty constructor.
    /// </summary>
    /// <returns>A new item for insertion into a collection.</returns>
    protected virtual T DefaultCreateNew()
    {
      Type type = typeof (T);
      // When the view holds items, the runtime type of the first item is constructed, so a view
      // over a base type creates the derived type. Without a public parameterless constructor,
      // default(T) is returned.
      if (Enumerable.Any<T>((IEnumerable<T>) this))
        type = Enumerable.First<T>((IEnumerable<T>) this).GetType();
      System.Reflection.ConstructorInfo constructor = type.GetConstructor(Type.EmptyTypes);
      if (constructor == (System.Reflection.ConstructorInfo) null)
        return default (T);
      return (T) constructor.Invoke((object[]) null);
    }

    Func<T> IObservableSource<T>.CreateNew => this.CreateNew;

    /// <summary>
    /// Gets or sets the function used to create new items.
    /// When not set, <see cref="DefaultCreateNew"/> is used.
    /// </summary>
    public Func<T> CreateNew
    {
      // The getter creates a fresh delegate on each call when no factory has been set.
      get => this.createNew ?? new Func<T>(this.DefaultCreateNew);
      set => this.createNew = value;
    }
    #endregion

    #region Events

    /// <summary>
    /// The event that will be raised when CollectionChanged.
    /// </summary>
    public event NotifyCollectionChangedEventHandler CollectionChanged = delegate { };
    /// <summary>
    /// Occurs whenever the source is about to change.
    /// This can be because elements are being added, removed, or replaced
    /// or because the source was refreshed and we need to re-issue all
    /// of its elements to our observers.
    /// </summary>
    public event EventHandler<SourceChangeEventArgs<T>> Changed = delegate { };
    /// <summary>
    /// The event that will be raised when PropertyChanged
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate { };

    #endregion

    #region Deferred refresh

    private List<IDisposable> deferrals = new List<IDisposable>();

    /// <summary>
    /// Throws an <see cref="InvalidOperationException"/> when refresh is deferred.
    /// </summary>
    protected void VerifyRefreshNotDeferred()
    {
      if (this.IsRefreshDeferred)
        throw new InvalidOperationException();
    }
    #endregion

    #region Filter (ICollectionView)

    /// <summary>Gets a value indicating whether this view supports filtering via the <see cref="P:System.ComponentModel.ICollectionView.Filter" /> property.</summary>
    public virtual bool CanFilter => true;

    /// <summary>
    /// Gets or sets a callback used to determine if an item is suitable for
    /// inclusion in the view.
    /// </summary>
    public virtual Predicate<object> Filter
    {
      get => this.filter;
      set
      {
        this.filter = value;
        // While deferred, the new filter is only stored. It is applied when the last deferral is
        // disposed.
        if (this.IsRefreshDeferred)
          return;
        this.Reload();
      }
    }

    /// <summary>
    /// A null item always passes the filter, and so does every item when no filter is set.
    /// </summary>
    internal bool PassesFilter(T item) => (object) item == null || this.Filter == null || this.Filter((object) item);
    #endregion

    #region Reordering
    private bool Reposition(int index)
    {
      // A null item is never repositioned. A false result makes the caller raise a plain Modify
      // instead.
      if ((object) this.Items[index] == null)
        return false;
      // The move is done with notifications off, so the change log reports no separate remove and
      // add for it. The move is announced by hand further down.
      this.Items.notifyEnabled = false;
      int newElementIndex;
      try
      {
        newElementIndex = Algorithms.RepositionItem<T>(this.Items, index, this.SortComparer);
      }
      finally
      {
        this.Items.notifyEnabled = true;
      }
      // When the item keeps its place, the caller raises Modify rather than Move.
      if (index == newElementIndex)
        return false;

      T obj1 = this.Items[newElementIndex];
      // Raising suspendDepth holds back the Remove and Add CollectionChanged events, while Changed
      // and the currency update still run. Collection listeners then see a single Move event
      // instead of the pair.
      ++this.suspendDepth;
      try
      {
        this.RaiseChanged(new SourceChangeEventArgs<T>(obj1, SourceChangeType.Remove, index));
        this.RaiseChanged(new SourceChangeEventArgs<T>(obj1, SourceChangeType.Add, newElementIndex));
      }
      finally
      {
        --this.suspendDepth;
      }
      // The Move event carries the new index first and the old index second, matching the
      // constructor's (item, newIndex, oldIndex) order.
      this.RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, (System.Collections.IList) new T[1]
      {
        obj1
      }, newElementIndex, index));
      return true;
    }

    private int GetInsertIndex(T p0)
    {
      return this.SortComparer != null && (object) p0 != null ? Algorithms.BinarySearchForInsert<T>(this.Items, this.SortComparer, p0) : this.Items.Count;
    }

    #endregion

    #region SortDescriptions (ICollectionView)
    internal IComparer<T> SortComparer
    {
      get => this.comparer;
      set => this.comparer = value;
    }

    private void UpdateSortComparer()
    {
      List<IComparer<T>> list = new List<IComparer<T>>();
      // Group keys come before sort keys in the composite comparer, so items of one group stay
      // next to each other and each group is sorted inside. Group names are compared as strings in
      // Culture, with case sensitivity. Without a grouping there are no group descriptions, and
      // the (WPF) grouping is not created just to find that out.
      if (this.groupedView != null && Enumerable.Any<GroupDescription>((IEnumerable<GroupDescription>) this.GroupDescriptions))
      {
        IComparer<string> stringComparer1 = (IComparer<string>) StringComparer.Create(this.Culture, false);
        for (int level = 0; level < this.GroupDescriptions.Count; ++level)
        {
          GroupDescription gd = this.GroupDescriptions[level];
          // Level is copied into a local so each lambda captures its own group level and not the
          // last loop value.
          int groupLevel = level;
          IComparer<T> stringComparer2 = ComparerExtensions.Project<T, string>(stringComparer1, (T t) => Convert.ToString(gd.GroupNameFromItem((object) t, groupLevel, this.Culture)));
          list.Add(stringComparer2);
        }
      }
      foreach (SortDescription sortDescription in (Collection<SortDescription>) this.SortDescriptions)
      {
        IComparer<T> comparer = this.CreateComparer(sortDescription);
        if (comparer != null)
          list.Add(comparer);
      }
      if (list.Any<IComparer<T>>())
        this.SortComparer = (IComparer<T>) new ComparerExtensions.CompositeComparer<T>(list.ToArray());
      else if (this.SortComparer == null)
        return;
      else
        this.SortComparer = (IComparer<T>) null;
      // Once the sort is removed, the current order is kept and no resort or Reset happens. When
      // deferred, the rebuild on release applies the new order.
      if (this.IsRefreshDeferred || this.SortComparer == null)
        return;
      using (BindingHelper.PreserveCurrentItem((ICollectionView) this))
      {
        // The in-place quicksort runs with notifications off, and one Reset then stands in for all
        // the moves.
        this.RunWithoutNotifications((Action) (() => Algorithms.QuickSort<T>((IList<T>) this.Items, this.SortComparer)));
        this.RaiseChanged(SourceChangeEventArgs<T>.Reset);
      }
    }

    /// <summary>
    /// Gets the value of an item's property with the given name.
    /// Nested paths are resolved by <see cref="CreateComparer"/> calling this method once per path segment.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="propertyName">Name of the property.</param>
    /// <returns>The given property value or null if the property could not be found.</returns>
    protected virtual object GetPropertyValue(object item, string propertyName)
    {
      System.Reflection.PropertyInfo propertyInfo = item.GetType().GetProperty(propertyName);
      // A property that is missing or indexed yields null, and does not throw.
      return !(propertyInfo == (System.Reflection.PropertyInfo) null) && propertyInfo.GetIndexParameters().Length == 0 ? propertyInfo.GetValue(item, (object[]) null) : (object) null;
    }

    /// <summary>
    /// Creates a comparer based on the given sort description.
    /// </summary>
    /// <param name="sortDescription">The sort description.</param>
    /// <returns>A comparer or null </returns>
    protected virtual IComparer<T> CreateComparer(SortDescription sortDescription)
    {
      // An empty PropertyName sorts by the item itself. A dotted path such as "A.B" is walked one
      // segment at a time.
      string[] props = string.IsNullOrEmpty(sortDescription.PropertyName) ? new string[0] : sortDescription.PropertyName.Split('.');
      Func<T, object> getPathValue = (T item) =>
      {
        if (props.Length == 0)
          return (object) item;
        object value = this.GetPropertyValue((object) item, Enumerable.First<string>((IEnumerable<string>) props));
        foreach (string name in Enumerable.Skip<string>((IEnumerable<string>) props, 1))
        {
          // A null in the middle of the path ends the walk, and null is the value compared.
          if (value == null)
            break;
          value = this.GetPropertyValue(value, name);
        }
        return value;
      };
      Func<T, object> expression = new Func<T, object>((T x) => getPathValue(x));
      // The static property type is resolved along the path and passed to the comparer factory. If
      // a segment cannot be found on the declared type, the type becomes null.
      Type type = this.ItemType;
      if (props.Length != 0)
      {
        foreach (string name in props)
        {
          System.Reflection.PropertyInfo property = type.GetProperty(name);
          if (property == (System.Reflection.PropertyInfo) null)
          {
            type = (Type) null;
            break;
          }
          type = property.PropertyType;
        }
      }
      return ListViewBase<T>.CreateComparer(expression, type, sortDescription.Direction);
    }

    #endregion

    #region Sort (ICollectionView)

    /// <summary>Gets a value indicating whether this view supports sorting.</summary>
    public bool CanSort => true;

    /// <summary>Gets a collection of <see cref="T:SortDescription" /> objects that describe how the items in the collection are sorted in the view.</summary>
    public SortDescriptionCollection SortDescriptions
    {
      get
      {
        if (this.sortDescriptions == null)
        {
          this.sortDescriptions = new SortDescriptionCollection();
          ((INotifyCollectionChanged) this.sortDescriptions).CollectionChanged += (sender, e) => this.UpdateSortComparer();
        }
        return this.sortDescriptions;
      }
    }

    /// <summary>
    /// Accesses every item through the indexer.
    /// </summary>
    internal void WarmUpIndexer()
    {
      // The first read and the loop together access each index from 0 to Count - 1 exactly once.
      if (this.SortComparer == null || this.Count == 0)
        return;
      _ = this[0];
      for (int index = 1; index < this.Count; ++index)
      {
        _ = this[index];
      }
    }

    #endregion

    #region Grouping (ICollectionView)

    /// <summary>Gets a value indicating whether this object provides grouping functionality.</summary>
    public bool CanGroup => true;

    /// <summary>Gets the collection of <see cref="T:GroupDescription" /> objects that describe how items in the collection are grouped in the view.</summary>
    public ObservableCollection<GroupDescription> GroupDescriptions
    {
      get
      {
        return this.Grouping.GroupDescriptions;
      }
    }

    private GroupedView<T> Grouping
    {
      get
      {
        if (this.groupedView == null)
        {
          this.groupedView = new GroupedView<T>(this, null);
          // Any change to the group descriptions rebuilds the comparer, because group order is
          // part of the sort.
          this.groupedView.GroupDescriptions.CollectionChanged += (sender, e) => this.UpdateSortComparer();
        }
        return this.groupedView;
      }
    }

    /// <summary>
    /// Gets an observable collection of <see cref="P:System.Windows.Data.CollectionViewGroup.Items" /> objects that represent the top-level groups in the aggregated view.
    /// 
    /// Note: CollectionViewGroups and their hierarchies are created as items enumerate on the ICollectionView.
    /// Therefore, it is only valid to access this container after the collection has been enumerated at least once.
    /// </summary>
    public virtual ReadOnlyObservableCollection<object> Groups
    {
      get
      {
        return this.Grouping.RootItems;
      }
    }

    #endregion

    #region Current (ICollectionView)
    private CurrencyManager<T> Currency
    {
      get
      {
        if (this.currencyManager == null)
        {
          this.currencyManager = this.CreateCurrencyManager();
          // Property changes from the currency manager are passed on under this view's sender.
          this.currencyManager.PropertyChanged += (sender, e) => this.OnPropertyChanged(e.PropertyName);
        }
        return this.currencyManager;
      }
    }

    /// <summary>
    /// Creates manager for CurrentItem and other state behavior.
    /// </summary>
    /// <returns>New instance of <see cref="CurrencyManager{T}"/>.</returns>
    protected virtual CurrencyManager<T> CreateCurrencyManager()
    {
      // The currency manager tracks Items directly, so it sees the filtered and sorted order.
      return new CurrencyManager<T>(this.Items);
    }

    /// <summary>Gets the ordinal position of the <see cref="P:System.ComponentModel.ICollectionView.CurrentItem" /> within the view.</summary>
    public int CurrentPosition => this.Currency.CurrentPosition;

    /// <summary>Gets the current item in the view.</summary>
    public virtual object CurrentItem => this.Currency.CurrentItem;

    /// <summary>Occurs when the <see cref="P:System.ComponentModel.ICollectionView.CurrentItem" /> property is changing.</summary>
    public event CurrentChangingEventHandler CurrentChanging
    {
      add => this.Currency.CurrentChanging += value;
      remove => this.Currency.CurrentChanging -= value;
    }

    /// <summary>Occurs after the <see cref="P:System.ComponentModel.ICollectionView.CurrentItem" /> has changed.</summary>
    public event EventHandler CurrentChanged
    {
      add => this.Currency.CurrentChanged += value;
      remove => this.Currency.CurrentChanged -= value;
    }

    /// <summary>Gets a value that indicates whether the currency cursor is past the end of the collection.</summary>
    /// <returns>true if the currency cursor is past the end of the collection; otherwise, false.</returns>
    public bool IsCurrentAfterLast => this.Currency.IsCurrentAfterLast;

    /// <summary>Gets a value that indicates whether the currency cursor is before the beginning of the collection.</summary>
    /// <returns>true if the currency cursor is before the beginning of the collection; otherwise, false.</returns>
    public bool IsCurrentBeforeFirst => this.Currency.IsCurrentBeforeFirst;

    /// <summary>Sets the item at the specified index to be the <see cref="P:System.ComponentModel.ICollectionView.CurrentItem" /> in the view.</summary>
    /// <param name="position">The index to set the <see cref="P:System.ComponentModel.ICollectionView.CurrentItem" /> to.</param>
    /// <returns>true if the resulting <see cref="P:System.ComponentModel.ICollectionView.CurrentItem" /> is an item within the view; otherwise, false.</returns>
    public bool MoveCurrentToPosition(int position)
    {
      return this.Currency.MoveCurrentToPosition(position);
    }

    /// <summary>Sets the specified item to be the <see cref="P:System.ComponentModel.ICollectionView.CurrentItem" /> in the view.</summary>
    /// <param name="item">The <see cref="P:System.ComponentModel.ICollectionView.CurrentItem" /> to set.</param>
    /// <returns>true if the resulting <see cref="P:System.ComponentModel.ICollectionView.CurrentItem" /> is an item within the view; otherwise, false.</returns>
    public virtual bool MoveCurrentTo(object item) => this.Currency.MoveCurrentTo(item);

    /// <summary>Sets the first item in the view as the <see cref="P:System.ComponentModel.ICollectionView.CurrentItem" />.</summary>
    /// <returns>true if the resulting <see cref="P:System.ComponentModel.ICollectionView.CurrentItem" /> is an item within the view; otherwise, false.</returns>
    public bool MoveCurrentToFirst() => this.Currency.MoveCurrentToFirst();

    /// <summary>Sets the last item in the view as the <see cref="P:System.ComponentModel.ICollectionView.CurrentItem" />.</summary>
    /// <returns>true if the resulting <see cref="P:System.ComponentModel.ICollectionView.CurrentItem" /> is an item within the view; otherwise, false.</returns>
    public bool MoveCurrentToLast() => this.Currency.MoveCurrentToLast();

    /// <summary>Sets the item after the <see cref="P:System.ComponentModel.ICollectionView.CurrentItem" /> in the view as the <see cref="P:System.ComponentModel.ICollectionView.CurrentItem" />.</summary>
    /// <returns>true if the resulting <see cref="P:System.ComponentModel.ICollectionView.CurrentItem" /> is an item within the view; otherwise, false.</returns>
    public bool MoveCurrentToNext() => this.Currency.MoveCurrentToNext();

    /// <summary>Sets the item previous to the <see cref="P:System.ComponentModel.ICollectionView.CurrentItem" /> in the view as the <see cref="P:System.ComponentModel.ICollectionView.CurrentItem" />.</summary>
    /// <returns>true if the resulting <see cref="P:System.ComponentModel.ICollectionView.CurrentItem" /> is an item within the view; otherwise, false.</returns>
    public bool MoveCurrentToPrevious() => this.Currency.MoveCurrentToPrevious();
    #endregion

    #region Deferred refresh
    /// <summary>
    /// Gets a value indicating whether refresh is deferred.
    /// When items are added, sorted, grouped and otherwise processed, this value will be <see langword="true"/> until dispose is called on the object returned
    /// from <see cref="M:DeferRefresh" />. This is useful for making changes as a group without allowing the data to render.
    /// </summary>
    /// <value>
    /// 	<see langword="true"/> if this instance is refresh deferred; otherwise, <see langword="false"/>.
    /// </value>
    public bool IsRefreshDeferred => Enumerable.Any<IDisposable>((IEnumerable<IDisposable>) this.deferrals);

    /// <summary>Gets an object that can be used to defer the refresh of the view.</summary>
    /// <returns>
    /// An object that extends <see cref="T:System.IDisposable" /> and can be used to defer making this view live until the <see cref="T:System.IDisposable" /> is disposed.
    /// </returns>
    /// <exception cref="T:System.InvalidOperationException"><see cref="M:DeferRefresh" /> is not supported when <see cref="P:System.ComponentModel.IEditableCollectionView.IsAddingNew" /> or <see cref="P:System.ComponentModel.IEditableCollectionView.IsEditingItem" /> is <see langword="true" />.</exception>
    public IDisposable DeferRefresh()
    {
      // A deferral cannot begin while an edit or add is pending, because the later refresh would
      // commit it without warning.
      if (this.IsEditingItem || this.IsAddingNew)
        throw new InvalidOperationException();
      return (IDisposable) new DeferralToken(this);
    }

    /// <summary>Refreshes the view.</summary>
    public void Refresh() => this.Reload(true);

    private class DeferralToken : IDisposable
    {
      private C1CollectionView<T> view;

      public DeferralToken(C1CollectionView<T> view)
      {
        this.view = view;
        view.deferrals.Add((IDisposable) this);
      }

      public void Dispose()
      {
        // Only the last token released triggers a refresh. Disposing a token twice does nothing,
        // because Remove returns false the second time.
        if (this.view.deferrals.Remove((IDisposable) this) && this.view.deferrals.Count == 0)
          this.view.Refresh();
      }
    }
    #endregion

    #region Data (ICollectionView)

    /// <summary>Determines whether the view contains the supplied <paramref name="item" />.</summary>
    /// <param name="item">The object to find.</param>
    /// <returns>true if <paramref name="item" /> is in the view; otherwise, false.</returns>
    public bool Contains(T item) => this.Items.Contains(item);

    /// <summary>
    /// Determines the index of the supplied <paramref name="item" /> in the view.
    /// </summary>
    /// <param name="item">The object to locate.</param>
    /// <returns>The ordinal position of <paramref name="item" /> in the view, or -1 if the item is not found.</returns>
    public int IndexOf(T item) => this.Items.IndexOf(item);

    /// <summary>Gets the number of items in the view.</summary>
    public int Count => this.Items.Count;

    /// <summary>Gets the object with at the given index.</summary>
    /// <param name="index">The index.</param>
    /// <returns>The item at the specified index.</returns>
    public T this[int index] => this.Items[index];

    #endregion

    #region CopyTo (ICollectionView)
    /// <summary>Copies the items current in the view into an array, starting at the given index in the array.</summary>
    /// <param name="array">An array to receive the items.</param>
    /// <param name="arrayIndex">The starting index in <paramref name="array" /> where the copying should start.</param>
    public void CopyTo(T[] array, int arrayIndex) => this.Items.CopyTo(array, arrayIndex);

    /// <summary>
    /// Gets or sets the element at the specified index.
    /// </summary>
    /// <param name="index">The zero-based index of the element to get or set.</param>
    /// <exception cref="NotSupportedException">
    /// Setting is not supported for this collection.
    /// </exception>
    T IList<T>.this[int index]
    {
      get => this[index];
      set => throw new NotSupportedException();
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <param name="index">The index.</param>
    /// <param name="item">The item.</param>
    /// <exception cref="NotSupportedException">
    /// This method is not supported for this collection.
    /// </exception>
    void IList<T>.Insert(int index, T item) => throw new NotSupportedException();

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <exception cref="NotSupportedException">
    /// This method is not supported for this collection.
    /// </exception>
    void ICollection<T>.Add(T item) => throw new NotSupportedException();

    /// <summary>
    /// Gets a value indicating whether the <see cref="T:System.Collections.Generic.ICollection`1" /> is read-only.
    /// </summary>
    /// <returns>
    /// true if the <see cref="T:System.Collections.Generic.ICollection`1" /> is read-only; otherwise, false.
    /// </returns>
    public bool IsReadOnly => true;

    object System.Collections.ICollection.SyncRoot => (object) this;

    bool System.Collections.ICollection.IsSynchronized => false;

    int System.Collections.IList.Add(object ob)
    {
      throw new NotSupportedException();
    }

    void System.Collections.IList.Remove(object ob)
    {
      if (!(ob is T obj))
        return;
      this.Remove(obj);
    }

    bool System.Collections.IList.Contains(object ob) => ob is T obj && this.Contains(obj);

    /// <summary>
    /// Objects that are not T, null included when T is a value type, report -1 instead of throwing.
    /// </summary>
    int System.Collections.IList.IndexOf(object ob) => !(ob is T obj) ? checked (-1) : this.IndexOf(obj);

    void System.Collections.IList.Insert(int index, object item)
    {
      throw new NotSupportedException();
    }

    object System.Collections.IList.this[int index]
    {
      get => (object) this[index];
      set => throw new NotSupportedException();
    }

    bool System.Collections.IList.IsFixedSize => false;

    void System.Collections.ICollection.CopyTo(Array array, int arrayIndex)
    {
      CollectionExtensions.CopyToArray<T>(this, array, arrayIndex);
    }
    #endregion

    #region Enumerable (ICollectionView)
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return (System.Collections.IEnumerator) this.GetEnumerator();
    }

    /// <summary>
    /// Returns an enumerator that iterates through the collection.
    /// </summary>
    /// <returns>
    /// A <see cref="T:System.Collections.Generic.IEnumerator`1" /> that can be used to iterate through the collection.
    /// </returns>
    public IEnumerator<T> GetEnumerator() => this.Items.GetListEnumerator();

    /// <summary>
    /// Casting a value that is not T throws InvalidCastException here, unlike IList.Contains, which
    /// returns false.
    /// </summary>
    bool ICollectionView.Contains(object value) => this.Items.Contains((T) value);
    #endregion

    #region Culture (ICollectionView)
    /// <summary>Gets or sets the culture information to use when performing comparisons.</summary>
    public System.Globalization.CultureInfo Culture
    {
      get
      {
        return this.culture ?? System.Globalization.CultureInfo.CurrentCulture;
      }
      set
      {
        if ((object) this.culture == (object) value)
          return;
        this.culture = value;
        this.UpdateSortComparer();
      }
    }
    #endregion

    #region IsEmpty (ICollectionView)
    /// <summary>
    /// Gets a value that indicates whether the resulting (filtered) view is empty.
    /// </summary>
    public bool IsEmpty => this.Items.Count == 0;

    #endregion

    #region Adding new items (IEditableCollectionView)
    /// <summary>Gets a value indicating whether a new item can be added to the collection.</summary>
    /// <returns>true if a new item can be added to the collection; otherwise, false.</returns>
    public virtual bool CanAddNew => true;

    /// <summary>Gets the item that is being added during the current add transaction.</summary>
    public object CurrentAddItem
    {
      get
      {
        return (object) this.currentAddItem;
      }
      protected set
      {
        // The compare is by reference, as both sides are object. Setting the same item again
        // raises no notifications.
        if (value == this.CurrentAddItem)
          return;
        this.currentAddItem = (T) value;
        this.OnPropertyChanged("CurrentAddItem");
        this.OnPropertyChanged("IsAddingNew");
      }
    }

    /// <summary>Gets a value that indicates whether an add transaction is in progress.</summary>
    /// <returns>true if an add transaction is in progress; otherwise, false.</returns>
    public bool IsAddingNew => this.CurrentAddItem != null;

    /// <summary>
    /// Gets or sets a value that indicates whether a new item should be added to the collection
    /// when the collection is bound to a visual control.
    /// </summary>
    public NewItemPlaceholderPosition NewItemPlaceholderPosition
    {
      get
      {
        return NewItemPlaceholderPosition.None;
      }
      set
      {
      }
    }

    /// <summary>Adds a new item to the collection.</summary>
    /// <returns>The item that was added to the collection.</returns>
    /// <exception cref="T:System.InvalidOperationException">Refresh deferral is active (see <see href="!:C1CollectionView.DeferRefresh" />).</exception>
    public virtual object AddNew()
    {
      this.VerifyRefreshNotDeferred();
      if (this.IsEditingItem)
        this.CommitEdit();
      this.CommitNew();
      // The pending add is cleared before AddNewCore runs, so the new item counts as a fresh
      // transaction.
      this.CurrentAddItem = (object) null;
      this.AddNewCore();
      this.WithEditableObject(this.CurrentAddItem, (Action<IEditableObject>) (o => o.BeginEdit()));
      // The new item becomes current, so bound controls move to the row being added.
      this.MoveCurrentTo(this.CurrentAddItem);
      return this.CurrentAddItem;
    }

    /// <summary>
    /// Creates a new object that is added to the collection.
    /// </summary>
    protected virtual void AddNewCore()
    {
      T obj = this.CreateNew();
      this.Items.Add(obj);
      this.CurrentAddItem = (object) obj;
    }

    /// <summary>Ends the add transaction and saves the pending new item.</summary>
    public virtual void CommitNew()
    {
      if ((object) this.currentAddItem == null)
        return;
      this.WithEditableObject(this.CurrentAddItem, (Action<IEditableObject>) (o => o.EndEdit()));
      // The pending item is put in its sorted place before it is pushed to the source. The source
      // echo is then skipped because CurrentAddItem still holds the item.
      int ordinal = this.IndexOf(this.currentAddItem);
      if (this.SortComparer != null)
        this.Reposition(ordinal);
      // When the source is not writable, the item remains only in this view.
      if (this.WritableSource != null)
        this.WritableSource.Add(this.currentAddItem);
      this.CurrentAddItem = (object) null;
    }

    /// <summary>Ends the add transaction and discards the pending new item.</summary>
    public virtual void CancelNew()
    {
      if (this.CurrentAddItem == null)
        return;
      this.WithEditableObject(this.CurrentAddItem, (Action<IEditableObject>) (o => o.CancelEdit()));
      // A cancelled add is removed only from Items, because it never reached the source.
      this.Items.Remove(this.currentAddItem);
      this.CurrentAddItem = (object) null;
    }
    #endregion

    #region Editing Items (IEditableCollectionView)

    /// <summary>
    /// This property determines whether the object supports the ICanCancel.CancelEdit method.
    /// </summary>
    public bool CanCancelEdit => typeof (IEditableObject).IsAssignableFrom(typeof (T));

    /// <summary>Gets a value that indicates whether an edit transaction is in progress.</summary>
    /// <returns>true if an edit transaction is in progress; otherwise, false.</returns>
    public bool IsEditingItem => this.CurrentEditItem != null;

    /// <summary>
    /// Gets the data item which is being edited
    /// </summary>
    public object CurrentEditItem
    {
      get
      {
        return (object) this.currentEditItem;
      }
      private set
      {
        this.currentEditItem = (T) value;
        this.OnPropertyChanged("CurrentEditItem");
        this.OnPropertyChanged("IsEditingItem");
      }
    }

    /// <summary>
    /// Begins an edit transaction of the specified item.
    /// </summary>
    /// <param name="item">The item to edit.</param>
    public void EditItem(object item)
    {
      this.VerifyRefreshNotDeferred();
      this.CurrentEditItem = item;
      this.WithEditableObject(item, (Action<IEditableObject>) (o => o.BeginEdit()));
    }

    /// <summary>
    /// Completes the current edit transaction and pushes changes to the underlying item if such exists.
    /// Evaluation of this action happens immediately but raising of the <see cref="E:System.Collections.Specialized.INotifyCollectionChanged.CollectionChanged" /> event may be delayed until observers are notified.
    /// This ensure proper data binding state and CurrentItem service. Changes may be ignored without notification (i.e. ignoring same values assignment)
    /// </summary>
    public void CommitEdit()
    {
      if (this.CurrentEditItem == null)
        return;
      this.WithEditableObject(this.CurrentEditItem, (Action<IEditableObject>) (o => o.EndEdit()));
      T editedItem = this.currentEditItem;
      // The edit item is cleared first, so that ProcessModified refilters and resorts the item
      // instead of only reporting it.
      this.CurrentEditItem = (object) null;
      // An item that left the view while being edited is not reprocessed.
      if (!this.Contains(editedItem))
        return;
      this.ProcessModified(editedItem, (SourceChangeEventArgs<T>) null);
    }

    /// <summary>
    /// Cancels the current edit transaction.
    /// Previous item values (saved on edit start) are restored on the underlying item.
    /// </summary>
    public void CancelEdit()
    {
      if (this.CurrentEditItem == null)
        return;
      // Cancelling needs T to implement IEditableObject. Otherwise there is no saved state to
      // restore, and an exception is thrown.
      if (!this.CanCancelEdit)
        throw new NotSupportedException();
      this.WithEditableObject(this.CurrentEditItem, (Action<IEditableObject>) (o => o.CancelEdit()));
      this.CurrentEditItem = (object) null;
    }

    #endregion

    #region Removing Items (IEditableCollectionView)

    /// <summary>
    /// This property determines whether the object supports the Remove method.
    /// </summary>
    public virtual bool CanRemove => true;

    void IEditableCollectionView.Remove(object item) => this.Remove((T) item);

    /// <summary>
    /// Removes the specified item from the list.
    /// </summary>
    /// <param name="item">The item to remove.</param>
    /// <returns>true if item was successfully removed from the list; otherwise, false. This method also returns false if item is not found in the original list.</returns>
    public bool Remove(T item)
    {
      int index = this.IndexOf(item);
      if (index == -1)
        return false;
      this.RemoveAt(index);
      return true;
    }

    /// <summary>Removes the item at the specified index.</summary>
    /// <param name="index">The zero-based index of the item to remove.</param>
    public virtual void RemoveAt(int index)
    {
      this.VerifyRefreshNotDeferred();
      if (this.IsEditingItem || this.IsAddingNew)
        throw new InvalidOperationException();
      T t = this.Items[index];
      bool flag = false;
      // Removal goes through a writable source first. The view then drops the item once the source
      // raises its Remove. The item is taken out of Items directly only when the source is missing
      // or refuses the removal.
      if (this.WritableSource != null)
        flag = this.WritableSource.Remove(t);
      if (flag)
        return;
      this.Items.RemoveAt(index);
    }

    /// <summary>
    /// Removes all items from the collection.
    /// </summary>
    public virtual void Clear()
    {
      this.VerifyRefreshNotDeferred();
      if (this.IsAddingNew || this.IsEditingItem)
        throw new InvalidOperationException();
      // With a writable source, the items leave the view through the source's own change events.
      if (this.WritableSource != null)
      {
        this.WritableSource.Clear();
      }
      else
      {
        this.Items.Clear();
      }
    }
    #endregion

    #region ITypedList
    /// <summary>
    /// For <see cref="T:ITypedList">ITypedList</see>.    
    /// </summary>
    /// <param name="listAccessors">An array of PropertyDescriptor objects, for which the method returns descriptions.</param>
    /// <returns>The properties of the items in the view.</returns>
    public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors)
    {
      return C1.LiveLinq.Metadata.PropertyDescriptorExtensions.GetItemProperties(typeof (T), listAccessors);
    }

    string System.ComponentModel.ITypedList.GetListName(PropertyDescriptor[] ob)
    {
      return !(this.SourceCollection is ITypedList sourceCollection) ? this.GetType().FullName : sourceCollection.GetListName(ob);
    }

    /// <summary>
    /// Gets information about the properties of the items in the view.
    /// </summary>
    public ReadOnlyCollection<ItemPropertyInfo> ItemProperties => BindingHelper.ToItemPropertyInfos(this.GetItemProperties(null));

    #endregion

    #region Binding helpers

    /// <summary>
    /// The Windows Forms binding-list adapter is created on first use and reports the same event
    /// sender as this view.
    /// </summary>
    private CollectionViewBindingList BindingList => this.bindingList ?? (this.bindingList = new CollectionViewBindingList(this, (Func<object, string, object>) null, this.eventSource));
    #endregion

    #region IBindingList

    bool IBindingList.SupportsSearching => this.BindingList.SupportsSearching;

    void IBindingList.AddIndex(PropertyDescriptor ob) => this.BindingList.AddIndex(ob);

    void IBindingList.RemoveIndex(PropertyDescriptor ob) => this.BindingList.RemoveIndex(ob);

    int IBindingList.Find(PropertyDescriptor ob, object key) => this.BindingList.Find(ob, key);

    bool IBindingList.AllowNew => this.BindingList.AllowNew;

    object IBindingList.AddNew() => this.BindingList.AddNew();

    void ICancelAddNew.EndNew(int itemIndex) => this.BindingList.EndNew(itemIndex);

    void ICancelAddNew.CancelNew(int itemIndex) => this.BindingList.CancelNew(itemIndex);

    bool IBindingList.AllowEdit => this.BindingList.AllowEdit;

    bool IBindingList.AllowRemove => this.BindingList.AllowRemove;

    bool IBindingList.SupportsSorting => this.BindingList.SupportsSorting;

    bool IBindingListView.SupportsAdvancedSorting => this.BindingList.SupportsAdvancedSorting;

    void IBindingList.ApplySort(PropertyDescriptor ob, ListSortDirection direction)
    {
      this.BindingList.ApplySort(ob, direction);
    }

    void IBindingListView.ApplySort(ListSortDescriptionCollection sorts) => this.BindingList.ApplySort(sorts);

    bool IBindingList.IsSorted => this.BindingList.IsSorted;

    void IBindingList.RemoveSort() => this.BindingList.RemoveSort();

    ListSortDirection IBindingList.SortDirection => this.BindingList.SortDirection;

    PropertyDescriptor IBindingList.SortProperty => this.BindingList.SortProperty;

    ListSortDescriptionCollection IBindingListView.SortDescriptions => this.BindingList.SortDescriptions;

    bool IBindingListView.SupportsFiltering => this.BindingList.SupportsFiltering;

    void IBindingListView.RemoveFilter() => this.BindingList.RemoveFilter();

    string IBindingListView.Filter
    {
      get => this.BindingList.Filter;
      set => this.BindingList.Filter = value;
    }

    bool IBindingList.SupportsChangeNotification => this.BindingList.SupportsChangeNotification;

    event ListChangedEventHandler IBindingList.ListChanged
    {
      add => this.BindingList.ListChanged += value;
      remove => this.BindingList.ListChanged -= value;
    }

    #endregion

    private void WithEditableObject(object editingObject, Action<IEditableObject> action)
    {
      IEditableObject editableObject = editingObject as IEditableObject;
      if (editableObject == null)
        return;
      action(editableObject);
    }
    #region Fields

    private IdentityChangeLog<T> items;
    private IObservableSource<T> source;
    private object eventSource;
    internal int suspendDepth;
    private Predicate<object> filter;
    private IComparer<T> comparer;
    private SortDescriptionCollection sortDescriptions;
    private GroupedView<T> groupedView;
    private CurrencyManager<T> currencyManager;
    private System.Globalization.CultureInfo culture;
    private Func<T> createNew;
    private T currentAddItem;
    private T currentEditItem;
    private CollectionViewBindingList bindingList;

    internal IdentityChangeLog<T> Items
    {
      get
      {
        if (this.items == null)
        {
          // Items is built lazily. The change log forwards each insert and remove to RaiseChanged,
          // so changes to Items turn into view notifications.
          this.items = new IdentityChangeLog<T>(new Action<SourceChangeEventArgs<T>>(this.RaiseChanged));
          // Items is filled before the view subscribes to the source, so no source change reaches
          // a view that is only half populated.
          this.PopulateFromSource();
          // The view subscribes exactly once, on the first access to Items. Every member that
          // touches Items, including Count, triggers this subscription.
          this.source.Changed += new EventHandler<SourceChangeEventArgs<T>>(this.OnSourceChanged);
        }
        return this.items;
      }
    }

    private ICollection<T> WritableSource => this.source as ICollection<T>;

    internal virtual Type ItemType => typeof (T);
    #endregion
  }
}
