/*
 * Implements the generic core of a live view: it lazily initializes and builds the view from its
 * argument views, keeps the built rows current by replaying source change logs, and publishes
 * every row change to listeners. Initialization prepares argument views, item listeners and the
 * change log, and building runs the subclass's RebuildCore. Maintain later replays source logs
 * through MaintainFromLogs under a lock. Each row change goes through OnChanged, which records it
 * in Log, triggers ChangeEvents and updates the item synchronizer. The class also exposes the rows
 * as a mostly read-only IList and can check its content against the view's plain LINQ query.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;

namespace C1.LiveLinq.LiveViews
{
    [System.Diagnostics.DebuggerTypeProxy(typeof(ViewDebugProxy))]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public abstract class ViewImpl<T> : ViewImpl, IValidatable, IOperator, IOperatorFactory, IList<ViewRow<T>>
    {
        /// <summary>
        /// Created on first use of FrontEnd and kept for the view's lifetime.
        /// </summary>
        private ViewFrontEnd<T> _frontEnd;
        /// <summary>
        /// Cached result of CreateQuery, filled by the first AsQuery call.
        /// </summary>
        private IEnumerable<T> _query;
        /// <summary>
        /// Set while EnsureInitialized runs, so that re-entrant EnsureInitialized and Maintain
        /// calls during a build return false at once.
        /// </summary>
        private bool _building;
        /// <summary>
        /// Only created in Initialize when a Transformation exists; it follows this view's result
        /// items and reports their property changes to OnItemChanged.
        /// </summary>
        private ItemSynchronizer<T> _itemListener;
        /// <summary>
        /// Weak event raised by SendChange for every row change that passes through OnChanged.
        /// </summary>
        public WeakChangeEvent<RowChange<T>> ChangeEvents;
        /// <summary>
        /// Re-entrancy guard for ToString, whose XML output could lead back into ToString.
        /// </summary>
        private bool _inToString;

        /// <summary>
        /// Read once for the open generic type, so all closed ViewImpl types share the same tracing
        /// switch.
        /// </summary>
        private static readonly bool Tracing = Trace.IsEnabledFor(typeof(ViewImpl<>));

        /// <summary>
        /// Held for the whole of Maintain, so two threads cannot replay the logs of one view at the
        /// same time.
        /// </summary>
        internal readonly object _maintenanceLock = new object();

        protected abstract IEnumerable<T> CreateQuery();

        internal abstract ViewImpl<T> Clone(bool isUpdateTarget);

        internal abstract bool MaintainFromLogs();

        protected abstract void RebuildCore();

        protected abstract IEnumerator<ViewRow<T>> GetEnumeratorCore();

        protected ViewImpl(bool isUpdateTarget) : base(isUpdateTarget)
        {
            ChangeEvents = new WeakChangeEvent<RowChange<T>>(this);
        }

        public virtual C1.LiveLinq.LiveViews.Transformation.Transformation<T> Transformation
        {
            get { return null; }
        }

        public override bool ItemsAreEnhanced
        {
            // Items count as enhanced only when the transformation reports an extended item type.
            get { return this.Transformation != null && this.Transformation.GetExtendedType() != null; }
        }

        public override C1.LiveLinq.LiveViews.Transformation.IViewResultInfo ResultInfo
        {
            get
            {
                // A view that builds new rows reports its own transformation; otherwise the result
                // shape is inherited from the first argument view, or null when there is none.
                if (ProducesNewRows)
                    return this.Transformation;
                if (ArgView1 != null)
                    return ArgView1.View.ResultInfo;
                return null;
            }
        }

        internal override bool ProducesNewRows
        {
            get { return this.Transformation != null; }
        }

        internal override bool OpTreeReshapesItems
        {
            get { return this.Transformation != null || base.OpTreeReshapesItems; }
        }

        internal sealed override bool HasRowsOf(ViewImpl view)
        {
            // A view whose item type differs from T cannot share rows with this view, so the
            // answer is false without asking the subclass.
            ViewImpl<T> typedView = view as ViewImpl<T>;
            if (typedView == null)
                return false;
            return HasRowsOf(typedView);
        }

        internal bool HasRowsOf(ViewImpl<T> view)
        {
            // A view always holds its own rows; other views are left to HasRowsOfCore, which
            // answers false unless a subclass overrides it.
            if (ReferenceEquals(view, this))
                return true;
            return HasRowsOfCore(view);
        }

        protected virtual bool HasRowsOfCore(ViewImpl<T> view)
        {
            return false;
        }

        internal ViewFrontEnd<T> FrontEnd
        {
            get
            {
                if (_frontEnd == null)
                    _frontEnd = CreateFrontEnd();
                return _frontEnd;
            }
        }

        protected virtual ViewFrontEnd<T> CreateFrontEnd()
        {
            return new ViewFrontEnd<T>(this);
        }

        internal sealed override View CreateWrapperUntyped()
        {
            return CreateWrapper();
        }

        public virtual View<T> CreateWrapper()
        {
            return new View<T>(this);
        }

        public new View<T> Wrapper
        {
            get { return (View<T>)base.Wrapper; }
        }

        public override Type ItemType
        {
            get { return typeof(T); }
        }

        protected override PropertyDescriptorCollection CreateItemPropertyCollection()
        {
            // Without a transformation the items are plain T values and their properties come from
            // the type; a transformation describes its own result item properties.
            if (this.Transformation == null)
                return TypeInfo.GetProperties<T>();
            return this.Transformation.CreateItemProperties();
        }

        protected override ViewRowPropertyDescriptorCollection CreateRowPropertyCollection()
        {
            return CreatePropertyCollection(ItemProperties);
        }

        protected ViewRowPropertyDescriptorCollection CreatePropertyCollection(PropertyDescriptorCollection itemProperties)
        {
            // An empty property list maps to the shared empty collection and skips creating
            // updater properties.
            if (itemProperties.Count == 0)
                return ViewRowPropertyDescriptorCollection.Empty;
            // One UpdaterProperty per item property, each built from a single-step path;
            // InitUpdaterProperties then prepares them before they are paired with the
            // descriptors.
            UpdaterProperty[] updaterProperties = ItemProperties
                .Cast<PropertyDescriptor>()
                .Select(p => new UpdaterProperty(PropertyPath.From(p)))
                .ToArray();
            InitUpdaterProperties(updaterProperties);
            return C1.LiveLinq.Metadata.PropertyDescriptorExtensions.ToViewRowDescriptors(itemProperties, updaterProperties);
        }

        protected override IEnumerable<PropertyDescriptor> GetPropertiesOfNestedCollectionCore(PropertyPath itemProperty)
        {
            if (itemProperty != null)
            {
                // Maps a parameter ordinal to an argument: 0 gives ArgView1, 1 gives ArgView2, any
                // other value gives null.
                Func<int, IViewArgument> getArgument = ordinal =>
                {
                    switch (ordinal)
                    {
                        case 1:
                            return ArgView2;
                        case 0:
                            return ArgView1;
                    }
                    return null;
                };
                // When the result is a property chain over a parameter, the nested path is
                // resolved on that argument by appending the requested property to the chain's
                // path.
                if (this.Transformation.IsPropertyChain)
                {
                    IViewArgument argument = getArgument(this.Transformation.PropertyChainInfo.ParamOrdinal);
                    if (argument != null)
                        return argument.View.GetPropertiesOfNestedCollections(this.Transformation.PropertyChainInfo.Path.AddLast(itemProperty));
                }
                else
                {
                    // Otherwise the binding of the requested property tells which source property
                    // and which parameter the result property comes from.
                    C1.LiveLinq.LiveViews.Transformation.PropertyBinding binding =
                        (C1.LiveLinq.LiveViews.Transformation.PropertyBinding)this.Transformation.GetBindingOf(itemProperty);
                    if (binding != null && binding.DependParamOrdinal != -1)
                    {
                        if (binding.SourceProperty != null || binding.DoesTargetPropertyReturnSourceItem())
                        {
                            PropertyPath sourcePath = binding.SourceProperty ?? PropertyPath.Empty;
                            // A trailing Rows property declared on a View type is dropped, so the
                            // path points at the nested view itself rather than at its row list.
                            if (sourcePath.Length > 0 && typeof(View).IsAssignableFrom(sourcePath.Last.ComponentType) && sourcePath.Last.Name == "Rows")
                                sourcePath = sourcePath.RemoveLast();
                            IViewArgument argument = getArgument(binding.DependParamOrdinal);
                            // Any part of the requested path past the bound target is carried over
                            // to the source; for example, a binding of target Orders to source
                            // Customer.Orders with requested path Orders.Lines gives source path
                            // Customer.Orders.Lines.
                            if (itemProperty.Length > binding.TargetProperty.Length)
                            {
                                PropertyPath rest = itemProperty.RemoveFirst(binding.TargetProperty.Length);
                                sourcePath = sourcePath.AddLast(rest);
                            }
                            // A non-empty source path is resolved on the argument view; an empty
                            // one means the property returns the source item, so the argument's
                            // own nested collections are used.
                            if (sourcePath.Length != 0)
                                return argument.View.GetPropertiesOfNestedCollections(sourcePath);
                            return GetPropertiesOfParameterNestedCollection(binding.DependParamOrdinal);
                        }
                    }
                }
            }
            // Every case not resolved above falls back to the base implementation.
            return base.GetPropertiesOfNestedCollectionCore(itemProperty);
        }

        protected virtual IEnumerable<PropertyDescriptor> GetPropertiesOfParameterNestedCollection(int paramOrdinal)
        {
            // Ordinal -1 means no parameter is involved; 0 picks ArgView1 and any other value
            // picks ArgView2.
            if (paramOrdinal == -1)
                return null;
            return (paramOrdinal == 0 ? ArgView1 : ArgView2).View.GetPropertiesOfNestedCollections();
        }

        /// <summary>
        /// Assigned in Initialize; OnChanged appends every change to it, so changes are only
        /// recorded after initialization.
        /// </summary>
        internal virtual ChangeLog<T> Log { get; private set; }

        public IEnumerable<T> AsQuery()
        {
            // Built once by the subclass and reused on later calls.
            if (_query == null)
                _query = CreateQuery();
            return _query;
        }

        public IEnumerable<T> AsItems()
        {
            return this.Select(r => r.Item);
        }

        internal ViewImpl<T> Clone()
        {
            return Clone(IsUpdateTarget);
        }

        internal virtual ViewImpl<T2> Clone<T2>(LambdaExpression resultSelector)
        {
            throw new NotSupportedException(EMLiveViews.View_NoResultSelector);
        }

        public ViewRow<T>[] ToArray()
        {
            // An empty view returns the shared empty array instead of allocating a new one.
            if (Count == 0)
                return EmptyArray<ViewRow<T>>.Instance;
            return Enumerable.ToArray<ViewRow<T>>(this);
        }

        internal virtual ViewImpl<T> DestroyOrder()
        {
            return this;
        }

        public override long TimeLastMaintained { get; set; }

        public long TimeLastChanged { get; protected set; }

        public override bool DeferredMaintenance
        {
            get { return _deferredMaintenance; }
        }

        /// <summary>
        /// Returns true when the call changed or built the view. It does nothing while a build is
        /// running or the view is being disposed.
        /// </summary>
        public override bool Maintain(bool force = false)
        {
            if (_building || IsDisposedOrDisposing)
                return false;
            lock (_maintenanceLock)
            {
                // Without force, maintenance runs only when the view uses deferred maintenance and
                // its source logs report changes.
                if (!force)
                {
                    if (!DeferredMaintenance || !SourceLogsHasChanges)
                    {
                        Trace.WriteLineIf(Tracing, "Skipping maintenance");
                        return false;
                    }
                }
                // If this call had to initialize the view, that initialization also built it, so
                // there are no logged changes left to replay.
                if (EnsureInitialized(true))
                    return true;
                // Replays the logged source changes through Trampoline.Current.EnsureRunning and
                // stamps the maintenance time after the replay.
                return C1.LiveLinq.Threading.Trampoline.Current.EnsureRunning<bool>(() =>
                {
                    bool changed = MaintainFromLogs();
                    TimeLastMaintained = Clock.Now;
                    return changed;
                });
            }
        }

        protected virtual bool IsBuiltAfterInitialization
        {
            get { return false; }
        }

        public bool EnsureInitialized()
        {
            return EnsureInitialized(false);
        }

        /// <summary>
        /// Moves the view through its states in order: not initialized, then Initialized, then
        /// Built. Returns true only when this call ran Initialize; a view that was already
        /// Initialized and is now built returns false.
        /// </summary>
        public override bool EnsureInitialized(bool build)
        {
            Assert.IsValidEnum<ViewState>(_state);
            // A view that is already built, being disposed, or in the middle of its own build is
            // left as it is.
            if (IsDisposedOrDisposing || _state == ViewState.Built || _building)
                return false;
            _building = true;
            try
            {
                bool wasInitialized = _state == ViewState.Initialized;
                if (!wasInitialized)
                {
                    Initialize();
                    // Subclasses that build during Initialize report it through
                    // IsBuiltAfterInitialization, which skips the separate build below.
                    _state = IsBuiltAfterInitialization ? ViewState.Built : ViewState.Initialized;
                }
                if (build && _state != ViewState.Built)
                {
                    InternalRebuildOperator();
                    if (_itemListener != null)
                        _itemListener.ApplyRowChange(RowChange<T>.Reset);
                    _state = ViewState.Built;
                }
                // The wrapper's reset hook is set up only once the view is built and a wrapper
                // exists.
                if (_state == ViewState.Built && _wrapper != null)
                    _wrapper.HookMoveToFirstOnReset();
                return !wasInitialized;
            }
            finally
            {
                // The flag is cleared in finally so a failed build does not leave the view blocked
                // from future initialization.
                _building = false;
            }
        }

        protected virtual void Initialize()
        {
            // Argument views are initialized and built first, since this view reads their rows and
            // requests notifications from them below.
            PerformArgumentAction(arg => arg.View.EnsureInitialized(true));
            if (this.Transformation != null)
            {
                _itemListener = new ItemSynchronizer<T>(this.Select(x => x.Item), CreateResulItemListener());
                _itemListener.ItemChanged += OnItemChanged;
            }
            // Each property path used by this view's expressions is registered on the argument
            // view at that ordinal, so changes to those properties get reported.
            foreach (KeyValuePair<int, PropertyPath> usedPath in GetUsedPropertyPaths())
                GetArgView(usedPath.Key).RequestChangeNotificationsFor(usedPath.Value);
            // The log is created before the arguments start listening, because any change that
            // reaches OnChanged is written into Log.
            Log = new ChangeLog<T>();
            PerformArgumentAction(arg => arg.StartListening());
        }

        public override void Rebuild()
        {
            // If this call initialized the view, that initialization already built it and no
            // second rebuild is needed.
            if (EnsureInitialized(true))
                return;
            // Views that produce their own rows have their current rows passed to
            // MarkRowsAsDetached before the operator rebuilds them.
            if (MarkRowsAsDetachedBeforeRebuild)
                MarkRowsAsDetached();
            InternalRebuildOperator();
            // A single Reset change is published instead of separate changes for each row.
            OnChanged(null, RowChangeType.Reset);
        }

        public bool MaintainSources()
        {
            // Asks the arguments to run their non-forced maintenance through AnyOfArguments,
            // starting from false.
            return AnyOfArguments(arg => arg.View.Maintain(false), false);
        }

        private void InternalRebuildOperator()
        {
            // Sources are maintained first so RebuildCore reads current argument rows; source logs
            // are reset afterwards, since the rebuild already covers those changes.
            MaintainSources();
            RebuildCore();
            ResetSourceLogs();
            TimeLastMaintained = Clock.Now;
        }

        public override void PurgeEmptyGroups()
        {
        }

        protected virtual C1.LiveLinq.Listeners.IPropertyChangeListener<T> CreateResulItemListener()
        {
            // Items of an extended type, and value-type items, get the null listener; other items
            // get a forwarding wrapper around the default listener.
            if (this.Transformation.GetExtendedType() != null || typeof(T).IsValueType)
                return C1.LiveLinq.Listeners.PropertyChangeListener<T>.NullInstance;
            return new ForwardingPropertyChangeListener<T>(C1.LiveLinq.Listeners.PropertyChangeListener<T>.CreateDefault());
        }

        private void OnItemChanged(T item)
        {
            if (IsDisposedOrDisposing)
                return;
            // Pending source changes are applied first so the row scan below sees current content.
            Maintain(false);
            int ordinal = 0;
            // The ordinal counts every row in sequence, including rows that are not reported, so
            // it matches each row's position.
            foreach (ViewRow<T> row in AsRowSequence())
            {
                // A Modify change is raised for each row whose cfh is 0 and whose value equals the
                // changed item, so duplicates each get their own event.
                if (row.cfh == 0 && row.ValueEquals(item))
                    OnChanged(row, RowChangeType.Modify, ordinal);
                ordinal++;
            }
        }

        protected virtual List<KeyValuePair<int?, LambdaExpression>> GetUsedExpressions()
        {
            List<KeyValuePair<int?, LambdaExpression>> expressions = new List<KeyValuePair<int?, LambdaExpression>>();
            // The transformation's function is added with a null key, meaning its ordinals come
            // from parameter positions.
            if (this.Transformation != null)
                CollectionExtensions.Add<int?, LambdaExpression>(expressions, null, this.Transformation.Function);
            return expressions;
        }

        protected virtual IEnumerable<KeyValuePair<int, PropertyPath>> GetUsedPropertyPaths()
        {
            foreach (KeyValuePair<int?, LambdaExpression> exp in GetUsedExpressions())
            {
                foreach (KeyValuePair<ParameterExpression, PropertyPath> path in PropertyPath.ExtractAll(exp.Value))
                {
                    // An explicit key gives the ordinal for every path of that expression; a null
                    // key uses the position of the path's parameter, so in (a, b) => b.Name the
                    // path Name gets ordinal 1.
                    int ordinal = exp.Key.HasValue ? exp.Key.Value : exp.Value.Parameters.IndexOf(path.Key);
                    yield return new KeyValuePair<int, PropertyPath>(ordinal, path.Value);
                }
            }
        }

        protected bool RaiseRowPropertyChangeEvents
        {
            get { return ProducesNewRows; }
        }

        private bool ShouldRaiseRowPropertyChangeEvent(RowChange<T> change)
        {
            // Property change events on the row itself are raised only for Modify and Replace
            // changes, and only when this view produces its own rows.
            return (change.Type == RowChangeType.Modify || change.Type == RowChangeType.Replace) && RaiseRowPropertyChangeEvents;
        }

        internal virtual void OnChanged(RowChange<T> change)
        {
            if (IsDisposedOrDisposing)
                return;
            // The change is repaired before any other step, so the removed row's item is attached
            // before the row is passed to d().
            RepairChange(ref change);
            if (change.Type == RowChangeType.Remove)
            {
                if (MarkRemovedRowsDetachedAutomatically)
                    change.Row.d();
            }
            else if (change.Type == RowChangeType.Add && _addNewHandler != null)
            {
                _addNewHandler(change.Row);
            }
            // Steps run in this order: log the change, publish it to subscribers, update the item
            // synchronizer, then stamp the change time.
            Log.AddChange(change);
            SendChange(change);
            if (_itemListener != null)
                _itemListener.ApplyRowChange(change);
            TimeLastChanged = Clock.Now;
        }

        protected virtual void SendChange(RowChange<T> change)
        {
            ChangeEvents.Trigger(change);
            if (ShouldRaiseRowPropertyChangeEvent(change))
                change.Row.OnPropertyChanged(change);
        }

        internal virtual bool KeepsOwnRowCollection
        {
            get { return true; }
        }

        private void RepairChange(ref RowChange<T> change)
        {
            // For views that produce new rows, a Remove change carries the row's item as
            // additional info.
            if (ProducesNewRows && change.Type == RowChangeType.Remove)
                change = change.WithAdditionalInfo(change.Row.Item);
        }

        internal void OnChanged(IEnumerable<RowChange<T>> changes)
        {
            foreach (RowChange<T> change in changes)
                OnChanged(change);
        }

        internal void OnChanged(ViewRow<T> row, RowChangeType changeType)
        {
            OnChanged(row, changeType, -1);
        }

        internal void OnChanged(ViewRow<T> row, RowChangeType changeType, int ordinal)
        {
            OnChanged(RowChange<T>.CreatePerformed(row, changeType, ordinal));
        }

        internal void OnReplaced(ViewRow<T> row, T oldItem)
        {
            OnReplaced(row, oldItem, -1);
        }

        internal void OnReplaced(ViewRow<T> row, T oldItem, int ordinal)
        {
            // Trace output shows the old item and the new item of the replaced row.
            Trace.WriteLineIf(Tracing, "{0} -> {1}", new object[] { oldItem, row.Item });
            OnChanged(new RowChange<T>(row, RowChangeType.Replace, ordinal, oldItem));
        }

        internal void OnEdited(ViewRow<T> row, bool itemReplaced, T oldItem, int ordinal = -1)
        {
            // A replaced item is published as a Replace change that carries the old item;
            // otherwise the edit is published as a Modify change.
            if (itemReplaced)
            {
                OnReplaced(row, oldItem, ordinal);
                return;
            }
            OnChanged(row, RowChangeType.Modify, ordinal);
        }

        protected static RowChange<T> CreateChange(ViewRow<T> row, RowChangeType changeType, int ordinal)
        {
            // Builds a change that carries no additional info.
            return new RowChange<T>(row, changeType, ordinal, null);
        }

        internal bool MarkRemovedRowsDetachedAutomatically
        {
            get { return ProducesNewRows; }
        }

        internal virtual bool MarkRowsAsDetachedBeforeRebuild
        {
            get { return ProducesNewRows; }
        }

        internal void MarkRowsAsDetached()
        {
            // Rows are copied to a list first, so the loop runs over a fixed snapshot while d() is
            // called on each row.
            foreach (ViewRow<T> row in this.ToList())
                row.d();
        }

        public virtual Func<T> CreateNewItem
        {
            get
            {
                // Returns null when no default item factory exists for T; otherwise returns that
                // factory's Create method.
                if (ItemFactory<T>.Default == null)
                    return null;
                return ItemFactory<T>.Default.Create;
            }
        }

        internal override void CheckAnonymousTypesUsage()
        {
            // No check is made once View.creationCount is above zero, or when items are already
            // enhanced.
            if (View.creationCount > 0 || ItemsAreEnhanced)
                return;
            C1.LiveLinq.LiveViews.Transformation.Transformation<T> transformation = this.Transformation;
            // Grouping operators are exempt; other transformations whose body AsPropertyInitNew
            // accepts lead to an error.
            if (transformation != null
                && OpType != C1.LiveLinq.Optimization.LogicalOperators.OperatorType.Grouping
                && LiveViewEnhancer.AsPropertyInitNew(transformation.Function.Body) != null)
            {
                // The exception is thrown when the posted delegate runs, not inside this method,
                // so the caller of this check is not interrupted.
                C1.LiveLinq.Threading.Synced.PostToCurrent(() =>
                {
                    throw new InvalidOperationException(StringExtensions.InvariantFormat(EMLiveViews.ViewItemEnhancement_NonDynamicAnonymous, transformation.Function));
                }, false);
            }
        }

        public IEnumerator<ViewRow<T>> GetEnumerator()
        {
            // Enumerating a view that is not yet built triggers initialization and the full build
            // first.
            EnsureInitialized(true);
            return GetEnumeratorCore();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override IEnumerable<ViewRow> AsRowSequence()
        {
            // Gives the typed rows back as a sequence of the non-generic ViewRow type.
            foreach (ViewRow<T> row in this)
                yield return row;
        }

        /// <summary>
        /// Rows come only from the view's operator, so inserting rows through the list interface is
        /// rejected.
        /// </summary>
        void IList<ViewRow<T>>.Insert(int index, ViewRow<T> row)
        {
            throw new NotSupportedException();
        }

        void ICollection<ViewRow<T>>.Add(ViewRow<T> item)
        {
            throw new NotSupportedException();
        }

        ViewRow<T> IList<ViewRow<T>>.this[int index]
        {
            get { return this[index]; }
            set { throw new NotSupportedException(); }
        }

        public virtual ViewRow<T> this[int ordinal]
        {
            // The base view has no positional access; list-type subclasses override this indexer.
            get { throw ExceptionFactory.CreateNotSupportedException(Type == ViewType.List); }
        }

        public override bool Contains(ViewRow row)
        {
            // A row of another item type becomes null after the cast and is reported as absent.
            return Contains(row as ViewRow<T>);
        }

        public bool Contains(ViewRow<T> row)
        {
            if (row == null)
                return false;
            // Membership is by reference identity, not item equality, and costs one full pass over
            // the rows.
            foreach (ViewRow<T> current in this)
            {
                if (ReferenceEquals(current, row))
                    return true;
            }
            return false;
        }

        public bool Contains(T item)
        {
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            foreach (ViewRow<T> row in this)
            {
                // Unlike the row overload, this compares items with the default equality comparer,
                // so a different row holding an equal item also counts.
                if (comparer.Equals(item, row.Item))
                    return true;
            }
            return false;
        }

        public virtual int IndexOf(ViewRow<T> row)
        {
            // Only list-type views have positions; any other view type returns -1 without
            // searching.
            if (Type == ViewType.List)
            {
                for (int i = 0; i < Count; i++)
                {
                    if (ReferenceEquals(row, this[i]))
                        return i;
                }
            }
            return -1;
        }

        public virtual int IndexOf(T item)
        {
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < Count; i++)
            {
                if (comparer.Equals(item, this[i].Item))
                    return i;
            }
            return -1;
        }

        public bool IsReadOnly
        {
            // A view is read-only only when adding, editing and deleting are all disallowed.
            get { return !CanAddNew && !CanEdit && !CanDelete; }
        }

        public void CopyTo(ViewRow<T>[] array, int arrayIndex)
        {
            // Arguments are checked against Count before copying, and the rows are written in
            // enumeration order starting at arrayIndex.
            CollectionExtensions.CheckCopyToArgs(array, arrayIndex, Count);
            if (Count == 0)
                return;
            foreach (ViewRow<T> row in this)
                array[arrayIndex++] = row;
        }

        bool ICollection<ViewRow<T>>.Remove(ViewRow<T> row)
        {
            // Only a row that is in this view by reference gets deleted; for any other row the
            // call returns false with no effect.
            if (!Contains(row))
                return false;
            row.Delete();
            return true;
        }

        void IList<ViewRow<T>>.RemoveAt(int ordinal)
        {
            // Removal by position deletes the row at that position, so it relies on the indexer.
            this[ordinal].Delete();
        }

        void ICollection<ViewRow<T>>.Clear()
        {
            Clear();
        }

        void IValidatable.Validate()
        {
            ValidateAnyway(false);
        }

        protected virtual IEqualityComparer<T> ItemValidationComparer
        {
            // Items are compared in validation with ExpressionEqualityComparer2 unless a subclass
            // overrides this.
            get { return ExpressionEqualityComparer2<T>.Instance; }
        }

        protected virtual bool SkipValidationFor(ViewRow<T> row)
        {
            // Pinned rows are left out of validation by default.
            return row.IsPinned;
        }

        protected virtual bool MatchesSkippedValidationRow(ViewRow<T> row, T item)
        {
            return EqualityComparer<T>.Default.Equals(row.Item, item);
        }

        internal override void ValidateAnyway(bool suppressItemValidation)
        {
            // Content is brought up to date first; a view without deferred maintenance also
            // requires that none of its arguments use deferred maintenance.
            Maintain(false);
            if (!DeferredMaintenance)
                PerformArgumentAction(a => Ensure.Not(a.View.DeferredMaintenance));
            List<T> expected = null;
            try
            {
                // Rows skipped by SkipValidationFor are held aside; the remaining rows' items form
                // the actual list.
                HashSet<ViewRow<T>> skippedActual = new HashSet<ViewRow<T>>(this.Where(SkipValidationFor));
                List<T> actual = this.Where(r => !SkipValidationFor(r)).Select(r => r.Item).ToList();
                // Each expected value that matches a skipped row uses up that row once and is
                // dropped; with one pinned row holding X and two expected X values, one X is
                // dropped and the other stays expected.
                expected = ExpectedValues.Where(x =>
                {
                    ViewRow<T> skippedRow = skippedActual.FirstOrDefault(r => MatchesSkippedValidationRow(r, x));
                    if (skippedRow == null)
                        return true;
                    skippedActual.Remove(skippedRow);
                    return false;
                }).ToList();
                ValidateContent(actual, expected, suppressItemValidation);
            }
            catch (AssertionException ex)
            {
                // On a failed check, the error, the operator type, the sources, the view content
                // and the expected values are traced before the exception is thrown again.
                Trace.WriteLine("!!! Error !!! " + ex);
                Trace.WriteLine("OperatorType = {0}, DeferredMaintenance = {1}", new object[] { GetType().Name, DeferredMaintenance });
                TraceSources();
                Trace.WriteAll("-------View content", this.Select(r => r.Item));
                if (expected != null)
                    Trace.WriteAll("-------- Expected", expected);
                throw;
            }
            // Also checks that Contains finds every enumerated row and, for list views, that
            // IndexOf returns each row's own position.
            foreach (ViewRow<T> row in this)
                Ensure.That(Contains(row), "Error in Contains method");
            if (Type == ViewType.List)
            {
                for (int i = 0; i < Count; i++)
                    Ensure.AreEqual<int>(i, IndexOf(this[i]));
            }
        }

        internal virtual IEnumerable<T> ExpectedValues
        {
            // By default the expected content is the result of running the view's query directly.
            get { return AsQuery(); }
        }

        protected void ValidateContent(IEnumerable<T> actual, List<T> expected, bool suppressItemValidation)
        {
            List<T> actualList = actual.ToList();
            // Counts must match even when item checks are suppressed; item order is checked only
            // for views that preserve order.
            Ensure.AreEqual<int>(expected.Count, actualList.Count);
            if (!suppressItemValidation)
            {
                if (!Sequence.SetEquals<T>(actualList, expected, ItemValidationComparer))
                    Ensure.Fail("Invalid items");
                if (this.Order == ViewOrder.Preserved && !actualList.SequenceEqual(expected, ItemValidationComparer))
                    Ensure.Fail("Invalid item order");
            }
        }

        internal virtual void TraceSources()
        {
        }

        public sealed override string ToString()
        {
            // A nested call made while the XML is being built gets a fixed placeholder instead of
            // recursing.
            if (_inToString)
                return "viewImpl";
            _inToString = true;
            try
            {
                return ToXml().ToString();
            }
            finally
            {
                _inToString = false;
            }
        }

        internal ViewRow<T> FirstOrDefault()
        {
            if (Count == 0)
                return null;
            // List views read position 0 directly; other views use the first element of their
            // sequence.
            if (Type == ViewType.List)
                return this[0];
            return Sequence.ActualFirstOrDefault<ViewRow<T>>(this);
        }

        internal bool SameRow(ViewRow<T> row, int ordinal)
        {
            return SameItem(row.Item, ordinal);
        }

        internal bool SameItem(T item, int ordinal)
        {
            // An ordinal outside 0 to Count - 1 gives false before the indexer is reached; ordinal
            // -1, for example, is always false.
            return IsValidOrdinal(ordinal) && EqualityComparer<T>.Default.Equals(item, this[ordinal].Item);
        }

        internal bool IsValidOrdinal(int ordinal)
        {
            return ordinal >= 0 && ordinal < Count;
        }

        internal ViewArgument<T> ToArg()
        {
            return new ViewArgument<T>(this);
        }

        public UnaryViewArguments<T> MakeUnaryViewArgs()
        {
            // The result wraps this view as its source argument and takes over this view's
            // update-target setting.
            return new UnaryViewArguments<T> { Source = ToArg(), IsUpdateTarget = IsUpdateTarget };
        }
    }
}
