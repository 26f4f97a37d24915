/*
 * Provides the shared base for live views, which form a tree of operators whose arguments
 * (ArgView1, ArgView2) are other views. It decides whether a view is maintained on demand or
 * eagerly, from its maintenance mode, an explicit defer count, its listener count and its
 * arguments' state. It also routes adding, deleting, clearing and transactions down the chain of
 * UpdateTarget views. A listener tracker is created lazily and subscribed to the arguments'
 * trackers; changes to its listeners re-evaluate deferred maintenance. Disposal first unsubscribes
 * from the argument trackers and then disposes the arguments.
 */
using System;
using System.Collections.Specialized;
using System.Linq.Expressions;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using C1.LiveLinq.Metadata;
using C1.LiveLinq.Utils;
using C1.LiveLinq.DataStructures;
using System.Linq;
using C1.LiveLinq.Optimization.LogicalOperators;
using System.Collections;
using C1.LiveLinq.Threading;
using System.Xml.Linq;
using C1.LiveLinq.LiveViews.Transformation;

namespace C1.LiveLinq.LiveViews
{
    /// <summary>
    /// Abstract operator node. Subclasses supply the row storage, counting, maintenance and
    /// property collections, while this class keeps the lazily built caches, listener bookkeeping
    /// and the editing pipeline that forwards to UpdateTarget.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public abstract class ViewImpl: IOperator, IOperatorFactory, IUpdaterPropertyInitializer
    {

        #region Fields
        /// <summary>
        /// The view to which this view is attached, or <c>null</c> if it is not attached to another view.
        /// </summary>
        private protected ViewImpl _attachedOwner;
        /// <summary>
        /// Set once in the constructor and never changed afterwards.
        /// </summary>
        internal readonly bool IsUpdateTarget;

        /// <summary>
        /// Static and shared by every view; it is created on the first construction of any view.
        /// </summary>
        private static Beta _beta;

        [CLSCompliant(false)]
        public View _wrapper;
        private ListDictionary _dependentObjectsBag;
        private Dictionary<Object, Object> _userAttachedObjects;
        private protected ViewImpl.ViewState _state;



        /// <summary>
        /// Read once, when the type is initialized, so the setting cannot change for the rest of
        /// the process lifetime.
        /// </summary>
        private static readonly bool Tracing = Trace.IsEnabledFor(typeof(ViewImpl));
		/// <summary>
		/// A bare object compared by reference, so no other key can equal it.
		/// </summary>
		internal static readonly Object _singletonAttachedObjectKey = new Object();

        #endregion Fields

        #region Construction / Destruction

        protected ViewImpl(bool isUpdateTarget)
        {
            this.IsUpdateTarget = isUpdateTarget;

            if (_beta == null)
                _beta = new Beta();
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="ViewImpl"/> class.
        /// </summary>
        ~ViewImpl()
        {
            // Runs with disposing false, so the argument subscription and the arguments themselves
            // are left alone and only the tracker is marked disposed.
            Dispose(false);
        }

        /// <summary>
        /// Releases all resources used by this view.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Releases all resources used by this <see cref="LiveView"/>.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated or re-entrant Dispose calls do nothing once teardown has started.
            if (IsDisposedOrDisposing)
                return;

            // Set before teardown so UpdateDeferredMaintenance and CheckDisposed already treat the
            // view as gone while its arguments are being disposed.
            _state = ViewState.Disposing;

            // Unsubscribes from the argument trackers before disposing the arguments themselves.
            // Not from the finalizer: the arguments are managed objects shared with other threads.
            if (disposing)
            {
                _argListenerDependency.Dispose();
                PerformArgumentAction(a => a.Dispose());
            }

            // Copied to a local so the null check and the call act on the same tracker; it stays
            // null if Listeners was never read.
            var l = _listeners;
            if (l != null)
                l.MarkDisposed();

            if (disposing)
                GC.SuppressFinalize(this);

            // Only reached at the end of teardown; an exception thrown earlier leaves the state at
            // Disposing.
            _state = ViewState.Disposed;
        }

        /// <summary>
        /// Throws a new <see cref="ObjectDisposedException"/> if <see cref="IsDisposedOrDisposing"/> is true.
        /// </summary>
        /// <exception cref="ObjectDisposedException">Thrown when the instance is in the disposed state.</exception>
        protected void CheckDisposed()
        {
            if (IsDisposedOrDisposing)
                throw new ObjectDisposedException(this.ToString());
        }

        #endregion Construction / Destruction

        #region Build

        /// <summary>
        /// The aliases share values with the base states: Uninitialized equals NotInitialized,
        /// ComputingChangesOver equals Initialized, and Idle equals Built.
        /// </summary>
        internal enum ViewState { NotInitialized, Initialized, Built, Disposing, Disposed, Uninitialized = NotInitialized, ComputingChangesOver = Initialized, Idle = Built }

        public View Wrapper
        {
            get
            {
                // Created on first access and cached afterwards, so later reads return the same
                // wrapper.
                if (_wrapper == null)
                    _wrapper = CreateWrapperUntyped();
                return _wrapper;
            }
        }

        internal abstract View CreateWrapperUntyped();



        internal abstract void CheckAnonymousTypesUsage();

        #endregion

        #region Loading

        public bool WasAttemptedToLoad { get; private set; }

        public virtual void MarkLoadAttempt()
        {
            WasAttemptedToLoad = true;
        }

        public void EnsureLoaded()
        {
            // Only the first call reaches Load; after that the flag short-circuits, even if the
            // earlier load failed after marking the attempt.
            if (WasAttemptedToLoad)
                return;
            Load(false);
        }

        /// <summary>
        /// The base version only records the attempt. An override that never reaches
        /// MarkLoadAttempt leaves WasAttemptedToLoad false, so EnsureLoaded would call Load again.
        /// </summary>
        public virtual void Load(bool ignoreCache = false)
        {
            MarkLoadAttempt();
        }

        public virtual void OnExpectedToBeLoaded()
        {
            EnsureLoaded();
        }

        #endregion

        public abstract ViewType Type { get; }
        public abstract Type ItemType { get; }
        internal abstract bool ProducesNewRows { get; }
        internal abstract bool HasRowsOf(ViewImpl view);

        internal virtual bool OpTreeReshapesItems
        {
            // True when any argument's tree reshapes items; a view with no arguments yields false.
            get { return AnyOfArguments(a => a.View.OpTreeReshapesItems); }
        }

        #region Attached objects

        internal ListDictionary DependentObjectsBag
        {
            get
            {
                // Created on first access so views that never attach objects allocate nothing.
                if (_dependentObjectsBag == null)
                    _dependentObjectsBag = new ListDictionary();
                return _dependentObjectsBag;
            }
        }

        internal Dictionary<Object, Object> UserAttachedObjects
        {
            get
            {
                if (_userAttachedObjects == null)
                    _userAttachedObjects = new Dictionary<Object, Object>();
                return _userAttachedObjects;
            }
        }

        /// <summary>
        /// Calls to this method are kept only in builds that define DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        internal void ValidateUserAttachedObjects()
        {
        }

        #endregion

        #region Kinds of view creation

        /// <summary>
        /// Indicates whether this is an another view is maintained only on demand (e.g. via <see cref="Count"/> or <see cref="AsRowSequence()"/>).
        /// </summary>
        public abstract bool DeferredMaintenance { get; }
        private protected bool _deferredMaintenance = true;

        /// <summary>
        /// Gets or sets the time of the last maintenance of this view (in the units of the <see cref="Environment.TickCount"/> property).
        /// </summary>
        public abstract long TimeLastMaintained { get; set; }


        #endregion

        #region Maintenance

        /// <summary>
        /// Maintains the view.
        /// </summary>
        public abstract bool Maintain(bool force = false);


        /// <summary>
        /// Applies to each non-null argument, ArgView1 first.
        /// </summary>
        internal void ResetSourceLogs()
        {
            PerformArgumentAction(arg => arg.ResetChangePointer());
        }

        /// <summary>
        /// See <see cref="View.RebuildRecursive"/>.
        /// </summary>
        public abstract void RebuildRecursive();

        public abstract void Rebuild();

        public abstract bool EnsureInitialized(bool build);
        public abstract void PurgeEmptyGroups();

        /// <summary>
        /// True when either argument's log reports changes; false when there are no arguments.
        /// </summary>
        public virtual bool SourceLogsHasChanges
        {
            get { return AnyOfArguments(arg => arg.LogHasChanges); }
        }

        public abstract bool IsDeletedStateAvailable { get; }

        #endregion

        /// <summary>
        /// Gets the count of rows in this view.
        /// </summary>
        public int Count
        {
            get
            {
                // Building the view first makes GetCount see current rows rather than an unbuilt
                // state.
                EnsureInitialized(true);
                return GetCount();
            }
        }
        protected abstract int GetCount();

        public abstract bool Contains(ViewRow row);

        #region Rows

        /// <summary>
        /// Returns the rows of this view.
        /// </summary>
        public abstract IEnumerable<ViewRow> AsRowSequence();

        public abstract IViewResultInfo ResultInfo { get; }

        #region DefaultPublicProperty
        public virtual PropertyDescriptor DefaultPublicProperty
        {
            get { return null; }
        }
        #endregion

        /// <summary>
        /// Exposes ResultInfo through the argument-preservation interface; it is the same object.
        /// </summary>
        public IArgRefPreservation ArgPreservation
        {
            get { return ResultInfo; }
        }

        #endregion

        #region Shared mechanics and state

        #region IOperator members
        internal ViewImpl.ViewState State { get { return _state; } }

        /// <summary>
        /// Internal use only.
        /// </summary>
        public bool IsDisposedOrDisposing
        {
            get
            {
                // Both states count, so members that check this refuse work from the moment
                // teardown begins.
                return _state == ViewState.Disposed || _state == ViewState.Disposing;
            }
        }


        #region ArgView1 and ArgView2

        /// <summary>
        /// The base has no arguments; unary and binary subclasses override one or both getters.
        /// </summary>
        public virtual IViewArgument ArgView1
        {
            get { return null; }
        }

        public virtual IViewArgument ArgView2
        {
            get { return null; }
        }

        ///<summary>
        /// Determines whether the view was optimized.
        ///</summary>
        bool IOperator.IsOptimized
        {
            get { return isOptimized; }
            set { isOptimized = value; }
        }
        private bool isOptimized;

        bool IOperator.OrderIsRemoved
        {
            get { return orderIsRemoved; }
            set { orderIsRemoved = value; }
        }
        private bool orderIsRemoved;

        /// <summary>
        /// Maps ordinal 0 to ArgView1 and 1 to ArgView2; the result may still be null. Any other
        /// ordinal, including negative ones, throws.
        /// </summary>
        public IViewArgument GetArgView(int ordinal)
        {
            if (ordinal == 0)
                return ArgView1;
            else if (ordinal == 1)
                return ArgView2;
            else
                throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// The virtual getters are read again for each call, so the null check and the action use
        /// separate reads of the same property.
        /// </summary>
        internal void PerformArgumentAction(Action<IViewArgument> action)
        {
            if (ArgView1 != null)
                action(ArgView1);
            if (ArgView2 != null)
                action(ArgView2);
        }

        internal bool AnyOfArguments(Predicate<IViewArgument> predicate)
        {
            return AnyOfArguments(predicate, true);
        }

        /// <summary>
        /// With a pure predicate, evaluation stops at the first true result. With an impure one, a
        /// true result on ArgView1 still runs the predicate on ArgView2 for its side effects, but
        /// that result is ignored. Example: a predicate that records each argument it sees records
        /// both arguments, and the method returns true.
        /// </summary>
        internal bool AnyOfArguments(Predicate<IViewArgument> predicate, bool isPredicatePure)
        {
            if (ArgView1 != null) {
                if (predicate(ArgView1)) {
                    if(!isPredicatePure && ArgView2 != null)
                        predicate(ArgView2); // in case of impure predicate let's not rely on short-circuit evaluation
                    return true;
                }
            }

            return ArgView2 != null && predicate(ArgView2);
        }

        #endregion

        #endregion

        #region Attachment

        internal bool IsAttachedToAnotherView
        {
            get { return _attachedOwner != null; }
        }

        /// <summary>
        /// Overwrites any earlier owner; passing null detaches the view.
        /// </summary>
        internal void AttachTo(ViewImpl attachedOwner)
        {
           this._attachedOwner = attachedOwner;
        }

        internal bool CanMaintain()
        {
            // Passes this view and its current owner, which may be null, to the virtual check.
            return CanMaintainView(this, this._attachedOwner);
        }

        /// <summary>
        /// The base allows maintenance in every case; subclasses override this to consider the
        /// attached owner.
        /// </summary>
        internal virtual bool CanMaintainView(ViewImpl view, ViewImpl attachedOwner)
        {
            return true;
        }

        #endregion

        #endregion

        #region item and row properties

        public PropertyDescriptorCollection ItemProperties
        {
            get
            {
                // Built once by the subclass and cached for the lifetime of the view.
                if (_itemProperties == null)
                    _itemProperties = CreateItemPropertyCollection();
                return _itemProperties;
            }
        }

        private PropertyDescriptorCollection _itemProperties;
        protected abstract PropertyDescriptorCollection CreateItemPropertyCollection();

        public ViewRowPropertyDescriptorCollection Properties
        {
            get
            {
                if (_properties == null)
                    _properties = CreateRowPropertyCollection();
                return _properties;
            }
        }

        private ViewRowPropertyDescriptorCollection _properties;
        protected abstract ViewRowPropertyDescriptorCollection CreateRowPropertyCollection();

        public ViewRowPropertyDescriptorCollection PublicProperties
        {
            get
            {
                // Derived once from the cached Properties by keeping only public descriptors, then
                // cached itself.
                if (_publicProperties == null)
                    _publicProperties = new ViewRowPropertyDescriptorCollection(Properties.PublicOnly().Cast<ViewRowPropertyDescriptor>().ToArray());
                return _publicProperties;
            }
        }

        private ViewRowPropertyDescriptorCollection _publicProperties;

        public abstract bool ItemsAreEnhanced { get; }

        #region Nested collections

        public virtual IEnumerable<PropertyDescriptor> GetPropertiesOfNestedCollections()
        {
            return null;
        }

        /// <summary>
        /// An updatable property is replaced by a path built from its underlying descriptor, so the
        /// core override always sees plain descriptors.
        /// </summary>
        public IEnumerable<PropertyDescriptor> GetPropertiesOfNestedCollections(PropertyPath prop)
        {
            IUpdatableProperty updatableProperty = prop.AsProperty() as IUpdatableProperty;
            if (updatableProperty != null)
                prop = PropertyPath.From(updatableProperty.Descriptor);

            return GetPropertiesOfNestedCollectionCore(prop);
        }

        protected virtual IEnumerable<PropertyDescriptor> GetPropertiesOfNestedCollectionCore(PropertyPath itemProperty)
        {
            return null;
        }

        #endregion

        #region ItemProperties

        public virtual bool SupportsItemOrdinals
        {
            // Only list views support ordinals by default.
            get { return Type == ViewType.List; }
        }

        /// <summary>
        /// The flag only turns on; nothing here turns it off. Views whose SupportsItemOrdinals is
        /// false throw.
        /// </summary>
        public virtual void EnableItemOrdinals()
        {
            if (!SupportsItemOrdinals)
                throw new NotSupportedException();

            _provideItemOrdinals = true;
        }
        internal bool _provideItemOrdinals;

        #endregion

        #endregion

        public virtual ViewOrder Order
        {
            get { return ViewOrder.NotPreserved; }
        }

        public virtual ViewOrder OrderForNewOperators
        {
            // Defaults to the view's own order unless a subclass reports something different for
            // operators built on top of it.
            get { return Order; }
        }

        #region ViewMaintenanceMode

        /// <summary>
        /// Gets or sets a value that specifies whether maintenance of this view should be deferred
        /// until requested via <see cref="Count"/> or <see cref="AsRowSequence"/> property/method.
        /// </summary>
        public virtual ViewMaintenanceMode MaintenanceMode
        {
            get { return _maintenanceMode; }
            // Every assignment goes through SetMaintenanceMode, which validates listeners and can
            // throw.
            set { SetMaintenanceMode(value); }
        }

        private ViewMaintenanceMode _maintenanceMode;
        #endregion

        #region Listeners

        #region Storage and Accessors

        internal ListenerTracker Listeners
        {
            // The synchronized getter locks on the instance, so concurrent first reads create a
            // single tracker and a single argument subscription.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                if (_listeners == null)
                {
                    var t = CreateListenerTracker();
                    this._listeners = t.Item1;
                    this._argListenerDependency = t.Item2;

                    // Every change in listeners re-evaluates whether maintenance is deferred.
                    _listeners.ListenersChanged += (o, e) => UpdateDeferredMaintenance();
                    // Raised when the view gains its first listener; CheckListenerAllowed rejects
                    // that while the mode is Deferred.
                    _listeners.ListenersBecomingTrue += CheckListenerAllowed;
                }
                return _listeners;
            }
        }

        void CheckListenerAllowed(object sender, EventArgs e)
        {
            // Reads the field directly, which is why SetMaintenanceMode stores the new mode before
            // adding its own listener handle.
            if (this._maintenanceMode == ViewMaintenanceMode.Deferred)
                throw new InvalidOperationException(EMLiveViews.View_AddingListenerToDeferredView.InvariantFormat(this));
        }

        internal bool HasListeners
        {
            get
            {
                // Reads the field instead of the property so that checking does not create a
                // tracker and subscribe to the arguments.
                return _listeners != null && _listeners.HasListeners;
            }
        }

        /// <summary>
        /// Creates and returns the listner tracker suitable for this kind of view.
        /// </summary>
        /// <returns>
        /// An instance of the <see cref="ListenerTracker"/> together with the <see cref="IDisposable"/>
        /// that manages the subscription of the created tracker to the arguments' trackers.
        /// </returns>
        /// <remarks>
        /// This method is called on accessing <see cref="Listeners"/> property for the first time.
        /// </remarks>
        protected virtual Tuple<ListenerTracker, IDisposable> CreateListenerTracker()
        {
            // Listeners to this view are essentially all the listeners to the all arguments (if any).

            var viewListeners = new ListenerTracker();
            // Stays empty for a view without arguments, so disposing the dependency is always a
            // valid call.
            IDisposable argListenerDependency = Disposable.Empty;

            if (ArgView1 != null)
            {
                // ArgView2 is only consulted when ArgView1 exists; the two subscriptions are
                // combined so one Dispose removes both.
                argListenerDependency = ArgView1.View.Listeners.Subscribe(viewListeners);
                if (ArgView2 != null)
                    argListenerDependency = Disposable.Concat(argListenerDependency, ArgView2.View.Listeners.Subscribe(viewListeners));
            }

            return Tuple.Create(viewListeners, argListenerDependency);
        }

        private ListenerTracker _listeners;
        /// <summary>
        /// Starts empty so Dispose can release it even when Listeners was never read.
        /// </summary>
        private IDisposable _argListenerDependency = Disposable.Empty;

        #endregion

        /// <summary>
        /// Increases listener count for this view and all its source collections recursively.
        /// Call this if you need the view for yourself, but don't want it to be maintained when it is not needed.
        /// </summary>
        public void IncreaseListenerCount(Delegate handler)
        {
            // Each delegate in the invocation list counts separately; a multicast handler with
            // three targets adds three listeners. Null is ignored.
            if (handler != null)
                Listeners.AddListeners(handler.GetInvocationList());
        }

        /// <summary>
        /// Decreases listener count for this view and all its source collections recursively.
        /// </summary>
        public void DecreaseListenerCount(Delegate handler)
        {
            // Removes each delegate of the invocation list individually; null is ignored.
            if (handler != null)
                Listeners.RemoveListenersWithCheck(handler.GetInvocationList(), false);
        }

        #endregion

        #region Views Options

        #region Maintenance Mode

        /// <summary>
        /// Sets the maintenance mode of this view.
        /// </summary>
        internal void SetMaintenanceMode(ViewMaintenanceMode value)
        {
            // Assigning the current mode is a no-op and triggers no re-evaluation.
            if (_maintenanceMode == value)
                return;

            if (value == ViewMaintenanceMode.Deferred)
            {
                bool hasListeners;
                // When leaving Immediate, the view's own immediate-mode handle is not counted, so
                // only outside listeners block the switch to Deferred.
                if (_maintenanceMode == ViewMaintenanceMode.Immediate)
                    hasListeners = Listeners.HasOtherListeners(ImmediateModeListenerHandle);
                else
                    hasListeners = Listeners.HasListeners;

                if (hasListeners)
                    throw new InvalidOperationException(EMLiveViews.View_HasListeners.InvariantFormat(this));
            }

            var mm = _maintenanceMode;
            // Stored before the listener change, because adding the immediate handle can raise
            // ListenersBecomingTrue and CheckListenerAllowed must already see the new mode.
            _maintenanceMode = value;

            try
            {
                // Entering Immediate adds the handle, which counts as a listener and keeps the
                // view eager. Leaving Immediate removes it, whatever the new mode is.
                if (value == ViewMaintenanceMode.Immediate)
                    Listeners.AddListener(ImmediateModeListenerHandle);
                else if (mm == ViewMaintenanceMode.Immediate)
                    Listeners.RemoveListener(ImmediateModeListenerHandle);
            }
            catch
            {
                // Restores the previous mode so a failed listener change leaves the view as it
                // was.
                _maintenanceMode = mm;
                throw;
            }

            // Example: Immediate to Default on a view without other listeners removes the handle,
            // so this call finds no listeners and switches to deferred.
            UpdateDeferredMaintenance();
        }

        private ListenerHandle _immediateModeListenerHandle;
        private ListenerHandle ImmediateModeListenerHandle
        {
            get
            {
                // Created once per view so the same handle instance is added and later removed.
                if (_immediateModeListenerHandle == null)
                    _immediateModeListenerHandle = new ListenerHandle(EMLiveViews.ListenerHandle_ImmedaiteModeHandle);
                return _immediateModeListenerHandle;
            }
        }

        /// <summary>
        /// Count of open DeferMaintenance scopes; any positive value forces deferred maintenance.
        /// </summary>
        private int _deferMaintenance;

        /// <summary>
        /// Determines if deferred maintenance should be turned on or off based on maintenace mode, listeners and current state.
        /// </summary>
        internal void UpdateDeferredMaintenance()
        {
            var oldDeferredMaintenance = this.DeferredMaintenance;
            bool newDeferredMaintenance;
            // Open defer scopes win over every maintenance mode, Immediate included.
            if (_deferMaintenance > 0)
                newDeferredMaintenance = true;
            else
                switch (_maintenanceMode)
                {
                    // In Default mode the view is eager only while someone listens.
                    case ViewMaintenanceMode.Default: newDeferredMaintenance = !HasListeners; break;
                    case ViewMaintenanceMode.Deferred: newDeferredMaintenance = true; break;
                    case ViewMaintenanceMode.Immediate: newDeferredMaintenance = false; break;
                    // An unrecognized mode leaves the current setting untouched.
                    default: return;
                }
            // A view is never eager while any argument is deferred, so eagerness only applies when
            // the whole tree below it is maintained.
            if (!newDeferredMaintenance)
                if (AnyOfArguments(a => a.View.DeferredMaintenance))
                    newDeferredMaintenance = true;
            if (oldDeferredMaintenance == newDeferredMaintenance)
                return;

            // Changes are skipped once this view or any argument is being torn down, so a dying
            // tree is neither maintained nor reported.
            if (IsDisposedOrDisposing ||
                 AnyOfArguments(a => a.View.IsDisposedOrDisposing))
                return;

            // When going from deferred to eager, pending changes are applied first so the view is
            // current before it is treated as always maintained.
            if (oldDeferredMaintenance)
                this.Maintain();

            // The old value came from the abstract DeferredMaintenance property, while the new one
            // is written to this field before the event is raised. Example: Default mode,
            // listeners going from zero to one, no deferred arguments: old true, new false,
            // Maintain runs, the field becomes false, and handlers are notified.
            _deferredMaintenance = newDeferredMaintenance;
            OnDeferredMaintenanceChanged();
        }

        /// <summary>
        /// Defers maintenance of this view until the returned scope object is disposed.
        /// </summary>
        public virtual IDisposable DeferMaintenance()
        {
            // Scopes nest. With two open scopes, disposing one leaves the count at one and the
            // view stays deferred.
            _deferMaintenance++;
            UpdateDeferredMaintenance();
            return Disposable.Create(() => { _deferMaintenance--; UpdateDeferredMaintenance(); });
        }

        #endregion

        private WeakCollection<EventHandler> _deferredMaintenanceChanged;

        /// <summary>
        /// Occurs after the value of the <see cref="DeferredMaintenance"/> property changes.
        /// </summary>
        public event EventHandler DeferredMaintenanceChanged
        {
            add
            {
                // The collection is created on the first subscription; removing a handler before
                // any was added does nothing.
                if (_deferredMaintenanceChanged == null)
                    _deferredMaintenanceChanged = new WeakCollection<EventHandler>();
                _deferredMaintenanceChanged.Add(value);
            }
            remove
            {
                if (_deferredMaintenanceChanged != null)
                    _deferredMaintenanceChanged.Remove(value);
            }
        }

        protected virtual void OnDeferredMaintenanceChanged()
        {
            // Handlers receive this view as the sender and empty event args, in the order the
            // collection returns them.
            if (_deferredMaintenanceChanged != null)
                foreach (var handler in _deferredMaintenanceChanged)
                    handler(this, EventArgs.Empty);
        }

        #endregion Views Options

        #region Creation

        /// <summary>
        /// Views cannot be used to build filter, ordering or key operators through this interface;
        /// each of these three members throws.
        /// </summary>
        IFilterOperator IOperatorFactory.Where(LambdaExpression predicate, OrderMode order)
        {
            throw new NotSupportedException();
        } 

        IOrderByOperator IOperatorFactory.OrderBy(IList<IKeyComponent> keys)
        {
            throw new NotSupportedException();
        } 

        IKeyComponent IOperatorFactory.CreateOrderingKey(LambdaExpression keySelector, Order order)
        {
            throw new NotSupportedException();
        }


        #endregion

        public abstract OperatorType OpType { get; }

        #region Either properties - Assignment of + building + obtaining

        public void Init(UpdaterProperty[] properties)
        {
            InitUpdaterProperties(properties);
        }

        public virtual void InitUpdaterProperties(UpdaterProperty[] properties)
        {
            // A property stays updatable only when the view stores it and its descriptor is
            // writable; every other property is made non-updatable.
            foreach (UpdaterProperty prop in properties)
                if (!prop.IsViewStored || prop.Descriptor.IsReadOnly)
                    prop.MakeNotUpdatable();
        }

        protected static void MakeNonUpdatable(UpdaterProperty[] properties)
        {
            // Unlike InitUpdaterProperties, this makes every given property non-updatable without
            // conditions.
            foreach (UpdaterProperty prop in properties)
                prop.MakeNotUpdatable();
        }
        #endregion

        #region Column Properties - Assignment (and a little bit of building)

        internal virtual ViewImpl UpdateTarget
        {
            get
            {
                // The base has no target, so its CanAddNew, CanDelete and CanClear are false.
                return null;
            }
        }

        /// <summary>
        /// Lazily yields this view first and then each UpdateTarget in turn until one returns null.
        /// Example: A targets B and B targets C, so the sequence is A, B, C.
        /// </summary>
        internal IEnumerable<ViewImpl> AllUpdateTargets()
        {
            var val = this;
            while (val != null)
            {
                yield return val;
                val = val.UpdateTarget;
            }
        }

        #endregion

        #region Editing

        #region Editing Rows

        internal bool IsAddingNew
        {
            // True only while AddNewOpInternal has its row-collecting handler installed.
            get { return _addNewHandler != null; }
        }

        private protected Action<ViewRow> _addNewHandler;

        public virtual bool CanAddNew
        {
            get { return UpdateTarget != null && UpdateTarget.CanAddNew; }
        }

        public ViewRow AddNew()
        {
            ViewRow row = null;
            ViewRow.PendingRowAdd state = null;

            // Pending posted work runs before the add starts, so the new row is not mixed with
            // earlier queued changes.
            Trampoline.Current.ExecutePostedTasks();
            Trampoline.Current.EnsureRunning(() =>
            {
                // The add body runs inside the trampoline; AddNewTakePrimary reaches
                // AddNewOpInternal, which throws when adding is not possible or already in
                // progress.
                PrepareForAddNew();

                var output = new ItemAddingOutput();

                row = AddNewTakePrimary(output);

                state = new ViewRow.PendingRowAdd(row, output.Commit, output.Cancel);

                // The pending state carries the collected commit and cancel actions, so completing
                // or abandoning the add goes through those.
                row.SetState(state);

                // The pins taken while rows were collected are released only after the row holds
                // its pending state.
                foreach (var pin in output.Pins)
                    pin.Dispose();
            });

            // A final maintenance pass after the trampoline work, before the row is handed back.
            Maintain();

            return row;
        }

        internal virtual void PrepareForAddNew()
        {
            if(UpdateTarget != null)
                UpdateTarget.PrepareForAddNew();
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public class ItemAddingOutput
        {
            /// <summary>
            /// Callbacks gathered along the target chain; each level with a transaction wraps them
            /// again.
            /// </summary>
            public Action Cancel;
            public Action Commit;

            internal void AddTransaction(ITransaction transaction)
            {
                // Both actions are wrapped in the same transaction, so committing or cancelling
                // the new item runs inside it.
                Cancel = TransactionHelper.WrapInScope(Cancel, transaction);
                Commit = TransactionHelper.WrapInScope(Commit, transaction);
            }

            /// <summary>
            /// Pins on the rows collected during the add; the caller disposes them after setting up
            /// the row state.
            /// </summary>
            public readonly List<IDisposable> Pins = new List<IDisposable>();
        }

        internal ViewRow AddNewTakePrimary(ItemAddingOutput output)
        {
            var result = AddNewOpInternal(output);
            // Prefers the single row marked primary; SingleOrDefault throws if more than one is.
            // With none, the first row is taken, and First throws when no row survived.
            return result.SingleOrDefault(r => r.IsPrimary) ?? result.First();
        }

        internal virtual ViewRow[] AddNewOpInternal(ItemAddingOutput output)
        {
            // Rejects views that cannot add, and a second add on the same view while one is still
            // in progress.
            if (! CanAddNew || _addNewHandler != null)
                throw new InvalidOperationException();

            Action maintain = () =>
            {
                // Repeats maintenance until a pass leaves no posted tasks, so changes triggered by
                // maintenance also settle.
                do
                    this.Maintain();
                while (Trampoline.Current.ExecutePostedTasks());
            };

            maintain();

            var result = new List<ViewRow>();
            // Rows passed to this handler during the add are pinned and collected as the result.
            _addNewHandler = row =>
            {
                output.Pins.Add(row.Pin());
                result.Add(row);
            };
            try
            {
                // The add runs inside this view's transaction scope. By default AddNewCore
                // recurses into the target's AddNewOpInternal with the same output, so each level
                // installs its own handler and all share one pin list.
                using (TransactionScope())
                    AddNewCore(output);
                // Maintaining after the add carries the new item up into this view so the handler
                // can see its rows.
                maintain();

                // If no collected row is marked primary, the first one whose direct primary row is
                // primary gets the mark, so AddNewTakePrimary can find it.
                var realPrimary = result.SingleOrDefault(r => r.IsPrimary);
                if (realPrimary == null)
                {
                    realPrimary = result.FirstOrDefault(r => r.DirectPrimary.IsPrimary);
                    if (realPrimary != null)
                        realPrimary.MarkPrimaryUnchecked();
                }

                if (_transaction != null)
                    output.AddTransaction(_transaction);
            }
            finally
            {
                // Cleared in every case, so a failed add does not block later adds.
                _addNewHandler = null;
            }

            // Rows that became detached during maintenance are dropped, while their pins stay in
            // the output.
            result.RemoveAll(r => r.State == ViewRowState.Detached);

            return result.ToArray();
        }

        protected virtual void AddNewCore(ItemAddingOutput output)
        {
            // Forwards to the target; a view without an UpdateTarget must override this.
            UpdateTarget.AddNewOpInternal(output);
        }

        public virtual void UseItemFactory(IItemFactoryProvider provider)
        {
            // Passes the provider to each argument's view, so it reaches the base collections.
            PerformArgumentAction(a => a.View.UseItemFactory(provider));
        }

        #endregion

        #region Editing Columns

        public bool CanEdit
        {
            // Editable as soon as one public property is writable.
            get { return PublicProperties.Any(p => !p.IsReadOnly); }
        }

        #endregion

        #region Editing Rows

        public virtual bool CanDelete
        {
            get { return UpdateTarget != null && UpdateTarget.CanDelete; }
        }

        public virtual void Delete(ViewRow row)
        {
            // A view that creates its own rows translates the row to its direct primary one, which
            // is the row the target knows.
            if (ProducesNewRows)
                row = row.DirectPrimary;

            // The delete runs inside this view's transaction scope, and the target may add its
            // own.
            using (TransactionScope())
                UpdateTarget.Delete(row);
        }

        public virtual bool CanClear
        {
            get { return UpdateTarget != null && UpdateTarget.CanClear; }
        }

        public virtual void Clear()
        {
            // Forwarded without this view's transaction scope, unlike Delete.
            UpdateTarget.Clear();
        }

        internal virtual void OnRowUnpinning(ViewRow row)
        {
        }

        #endregion

        public virtual ITransaction Transaction
        {
            get
            {
                // Views producing new rows own their transaction; the others report the one from
                // their update target.
                if (ProducesNewRows)
                    return _transaction;
                return UpdateTarget.Transaction;
            }
        }

        public virtual void SetTransaction(ITransaction value, bool allowPropertyPaths)
        {
            // Setting the transaction already in effect does nothing, and the property checks are
            // skipped.
            if (this.Transaction == value)
                return;

            if (ProducesNewRows)
            {
                // Only enhanced items can take part in a transaction here.
                if (!ItemsAreEnhanced)
                    throw new InvalidOperationException(EMLiveViews.Transaction_ItemsAreNotEnhanced);

                if (!allowPropertyPaths)
                {
                    // Unless property paths are allowed, every property type other than the
                    // enhancement helper must have no writable property of its own; the first one
                    // that does rejects the transaction.
                    foreach (var p in Properties)
                        if (p.PropertyType != typeof(ViewItemEnhancementHelper))
                            if (p.PropertyType.GetProperties().Any(prop => prop.CanWrite))
                                throw new InvalidOperationException(EMLiveViews.View_TransactionWithComplexProperties.InvariantFormat(p.PropertyType));
                }

                _transaction = value;
            }
            else
                UpdateTarget.SetTransaction(value, allowPropertyPaths);
        }
        internal ITransaction _transaction;

        internal IDisposable TransactionScope()
        {
            // Without a transaction the scope is an empty disposable, so callers can always use it
            // in a using block.
            if (_transaction == null)
                return Disposable.Empty;
            return _transaction.Scope();

        }

        internal ITransaction CreateOpTreeTransaction()
        {
            // Combines the transactions held by this view and every update target below it,
            // skipping views without one.
            return TransactionHelper.Combine(AllUpdateTargets()
                .Where(v => v._transaction != null)
                .Select(v => v._transaction));
        }

        #endregion Editing

        #region Design-time support methods

        internal virtual XElement ToXml()
        {
            return LiveLinqExtensions.ToXmlLinq(this);
        }

        internal virtual void ValidateAnyway(bool suppressItemValidation)
        {
        }

        /// <summary>
        /// Calls are kept only in builds that define DEBUG; ValidateAnyway remains callable in
        /// every build.
        /// </summary>
        [Conditional("DEBUG")]
        internal void Validate()
        {
            // Passing false includes item validation.
            ValidateAnyway(false);
        }

        #endregion
    }
}
