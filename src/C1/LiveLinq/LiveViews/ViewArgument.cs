/*
 * Links a source view to the view that consumes it and tracks how far the consumer has read in the
 * source's change log. StartListening subscribes to the source's change events and
 * deferred-maintenance notifications; each event is queued on the trampoline, where it either
 * maintains the owner at once or, under deferred maintenance, updates the pointer bookkeeping, and
 * then attaches or detaches per-path property listeners on the affected rows. GetChanges returns
 * the log entries after the stored pointer and advances it. RequestChangeNotificationsFor adds
 * listeners that turn nested property changes into modify entries in the source log. Init must run
 * before StartListening, because the handlers call into the owner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using C1.LiveLinq.Listeners;
using C1.LiveLinq.Threading;

namespace C1.LiveLinq.LiveViews
{
  [EditorBrowsable(EditorBrowsableState.Never)]
  public class ViewArgument<T> : IEnumerable<ViewRow<T>>, IViewArgument
  {
    private protected ViewImpl _owner;

    ViewImpl IViewArgument.Owner { get { return _owner; } }
    public ViewImpl<T> View { get; private set; }
    public bool IsUpdateTarget { get { return View.IsUpdateTarget; } }
    ViewImpl IViewArgument.View { get { return View; } }

    public bool LogHasChanges
    {
      // True when nothing has been read yet (null pointer), when entries follow the pointer, or
      // when the source view reports pending changes in its own source logs.
      get { return changePointer == null || changePointer.NextChange != null || View.SourceLogsHasChanges; }
    }

    public ViewArgument<T> DestroyOrder()
    {
      return new ViewArgument<T>(View.DestroyOrder());
    }

    private static readonly bool traceEnabled = Trace.IsEnabledFor(typeof(ViewArgument<>));

    /// <summary>
    /// Stays -1 until the first GetChanges sets it to 0; under deferred maintenance each remove
    /// adds one.
    /// </summary>
    private int changePointerSinceMaintenanceCount = -1;

    public ViewArgument(ViewImpl<T> view)
    {
      this.View = view;
    }

    public void Init(ViewImpl owner)
    {
      this._owner = owner;
    }

    private Dictionary<PropertyPath, IPropertyChangeListener<ViewRow>> propertyChangeListeners = new Dictionary<PropertyPath, IPropertyChangeListener<ViewRow>>();

    private bool isListening
    {
      get { return changeHandlerRef != null; }
    }

    public void StartListening()
    {
      this.changeHandlerRef = View.ChangeEvents.Add(this.changeHandler);
      // A reset change attaches every property listener to all current rows.
      StartListeningSingleChange(RowChange<T>.Reset);
      this.deferredMaintenanceChanged = (_, __) => { this._owner.UpdateDeferredMaintenance(); };
      View.DeferredMaintenanceChanged += deferredMaintenanceChanged;
      // Recomputes the owner's deferred mode at once, not only on later notifications.
      _owner.UpdateDeferredMaintenance();
    }

    protected void CheckDisposed()
    {
      if (IsDisposed)
      {
        throw new ObjectDisposedException("View argument");
      }
    }

    protected virtual bool IsDisposed
    {
      get { return isDisposed; }
    }

    private bool isDisposed;
    private EventHandler deferredMaintenanceChanged;

    public void Dispose()
    {
      // Repeated calls do nothing.
      if (isDisposed)
      {
        return;
      }
      // Nulling the handler reference makes isListening false; events that still arrive are
      // dropped by DoChangeHandler once disposed.
      changeHandlerRef = null;
      foreach (var listener in propertyChangeListeners.Values)
      {
        listener.Clear();
      }
      propertyChangeListeners.Clear();
      View.DeferredMaintenanceChanged -= this.deferredMaintenanceChanged;
      deferredMaintenanceChanged = null;
      isDisposed = true;
    }

    public void RequestChangeNotificationsFor(PropertyPath path)
    {
      // Empty paths, single-step paths to value types or strings, and paths already watched are
      // skipped.
      if (path.Length <= 0) return;
      if (path.Length == 1 && (path.PropertyType.IsValueType || path.PropertyType == typeof(string))) return;
      if (propertyChangeListeners.ContainsKey(path)) return;
      // Listeners watch rows, so the path is prefixed with the row's Value property.
      var pathWithValue = path.AddFirst(TypeInfo.GetProperties<ViewRow<T>>()["Value"]);
      var l = propertyChangeListeners[path] =
        new ForwardingPropertyChangeListener<ViewRow>(new PropertyPathListener(pathWithValue, 2, true));
      l.PropertyChanged += (s, e) =>
      {
        // Queued on the trampoline: maintains the source, drops changes for rows no longer in the
        // view, then logs a modify entry and handles it like a regular change event.
        Trampoline.Current.Post(() =>
        {
          View.Maintain(false);
          var change = MakeRowChange(s);
          if (!View.Contains(change.Row)) { return; }
          View.Log.AddChange(change);
          DoChangeHandler(change);
        });
      };
      // If already listening, the new listener is attached to existing rows now; otherwise
      // StartListening's reset does it.
      if (isListening)
      {
        foreach (var row in View.AsRowSequence())
        {
          l.StartListening(row);
        }
      }
    }

    RowChange<T> MakeRowChange(object row)
    {
      var v = (ViewRow<T>)row;
      int idx = -1;
      // The index stays -1 unless the view provides item ordinals.
      if (View._provideItemOrdinals)
      {
        idx = View.IndexOf(v);
      }
      return RowChange<T>.ModifyRowAt(v, idx);
    }

    void StartListeningSingleChange(RowChange<T> change)
    {
      switch (change.Type)
      {
        case RowChangeType.Add:
          foreach (var listener in propertyChangeListeners.Values)
          {
            listener.StartListening(change.Row);
          }
          break;
        case RowChangeType.Remove:
          foreach (var listener in propertyChangeListeners.Values)
          {
            listener.StopListening(change.Row);
          }
          break;
        case RowChangeType.Reset:
          // The view is maintained first so listeners are reattached to its current rows.
          View.Maintain(false);
          foreach (var listener in propertyChangeListeners.Values)
          {
            listener.Clear();
            foreach (var row in View)
            {
              listener.StartListening(row);
            }
          }
          break;
      }
    }

    private void changeHandler(object sender, RowChange<T> args)
    {
      var change = args;
      // Handling is queued on the trampoline rather than run inside the event.
      Trampoline.Current.Post(() => { DoChangeHandler(change); });
    }

    private void DoChangeHandler(RowChange<T> args)
    {
      if (isDisposed) { return; }
      Trace.WriteLineIf(traceEnabled, "Received event: {0} -- {1}", new object[] { args.Row == null ? null : (object)args.Row.Item, args.Type });
      // Immediate mode maintains the owner now. Deferred mode only keeps bookkeeping: a reset
      // nulls the pointer, which LogHasChanges then reports as pending; once more than 100 removes
      // are counted (count 101), the owner is maintained; otherwise each remove adds one.
      if (!_owner.DeferredMaintenance)
      {
        _owner.Maintain(true);
      }
      else if (changePointer != null)
      {
        if (args.Type == RowChangeType.Reset)
        {
          changePointer = null;
        }
        else if (changePointerSinceMaintenanceCount > MaxChangePointerSinceMaintenanceCount)
        {
          _owner.Maintain(false);
        }
        else if (args.Type == RowChangeType.Remove)
        {
          changePointerSinceMaintenanceCount++;
        }
      }
      // Listener attachment follows every change, whatever the maintenance mode.
      StartListeningSingleChange(args);
    }

    public SourceChanges<T> GetChanges(bool preserveItemOrder)
    {
      return GetChanges(preserveItemOrder, true);

    }

    public SourceChanges<T> GetChanges(bool preserveItemOrder, bool updateState)
    {
      CheckDisposed();
      View.Maintain(false);
      // Null means the pointer sits on the last log entry, so there is nothing new; a null pointer
      // always reads.
      if (changePointer != null && changePointer.NextChange == null) return null;
      ChangeLogEntry<T> newPointer;
      var result = View.Log.GetChangesSince(changePointer, preserveItemOrder, out newPointer);
      // With updateState false the caller can peek at changes without consuming them.
      if (updateState)
      {
        changePointer = newPointer;
        changePointerSinceMaintenanceCount = 0;
      }
      return result;
    }

    public void ResetChangePointer()
    {
      // Moves the pointer to the log's tail, so existing entries are never returned.
      changePointer = View.Log.Tail;
    }

    public IEnumerator<ViewRow<T>> GetEnumerator()
    {
      return View.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public ViewArgument<T> Clone()
    {
      return Clone(View);
    }

    public ViewArgument<T> Clone(ViewImpl<T> view)
    {
      return CloneCore(view);
    }

    protected virtual ViewArgument<T> CloneCore(ViewImpl<T> view)
    {
      // The new argument has no owner, change pointer or listeners; subclasses override this to
      // clone extra state.
      return new ViewArgument<T>(view);
    }

    private const int MaxChangePointerSinceMaintenanceCount = 100;

    private ChangeHandlerRef<RowChange<T>> changeHandlerRef;
    private ChangeLogEntry<T> changePointer;

    public ViewRow<T> AddNewTakePrimary(ViewImpl.ItemAddingOutput output)
    {
      return (ViewRow<T>)View.AddNewTakePrimary(output);
    }

    public ViewRow<T> FakeRow()
    {
      // The row carries default(T) and is pinned to this view.
      return new PinnedDataRow<T>(default(T), View);
    }
  }
}
