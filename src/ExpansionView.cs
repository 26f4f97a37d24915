/*
 * Maintains a live SelectMany result. For each source row it builds an inner view over the
 * collection that the selector returns for that row, and passes those inner views' changes on as
 * its own. RowEntries maps every source row to its entry (selected source, inner view, outer
 * item); RebuildCore and ProcessAdded fill it via CreateEntryForRow and then StartListening.
 * MaintainFromLogs rebuilds on a reset and otherwise hands the log to ProcessLog, which handles
 * removals first, then modifications through ApplyRowChanges, then additions. Subclasses supply
 * counting, row removal, source replacement and handling of inner change events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Transformation;
using C1.LiveLinq.Optimization.LogicalOperators;
using C1.LiveLinq.Threading;
using C1.LiveLinq.Utils;

/// <summary>
/// A view which expands every element of the input into an arbitrary number of rows.
/// </summary>
internal abstract class ExpansionView<T0, T1, T2> : UnaryView<T0, T2>, IKeyedOperator, IUnaryOperator, IOperator, IOperatorFactory
{
    /// <summary>
    /// As a keyed operator, the view reports the collection selector as its predicate and the
    /// binary transformation's result function as its key selector.
    /// </summary>
    LambdaExpression IKeyedOperator.Predicate { get { return InnerSelector.Expression; } }

    LambdaExpression IKeyedOperator.KeySelector { get { return Transform.Function2.Expression; } }

    /// <summary>
    /// Computed once per closed generic type; it gates every Trace.WriteLineIf call made from this
    /// class.
    /// </summary>
    private static readonly bool Tra = Trace.IsEnabledFor(typeof(ExpansionView<,,>));

    /// <summary>
    /// Combines an outer item and an inner item into a result item; BoundFunction fixes its first
    /// argument to one source row for each inner view.
    /// </summary>
    protected BinaryTransformation<T0, T1, T2> Transform;
    /// <summary>
    /// Holds one entry per source row. It is null until Initialize, which is why MaintenanceMode,
    /// Maintain, SourceLogsHasChanges and ValidateAnyway check it.
    /// </summary>
    protected Dictionary<ViewRow<T0>, InnerEntry> RowEntries;
    /// <summary>
    /// True only while ApplyRowChanges walks RowEntries; Maintain skips its own pass over the inner
    /// views while it is set.
    /// </summary>
    internal bool IsUpdatingRows;
    /// <summary>
    /// Nesting depth of MaintainFromLogs; a value of 0 on entry marks the outermost call.
    /// </summary>
    private int maintenanceDepth;

    /// <summary>
    /// Running count of result rows kept by the subclass; RebuildCore resets it, then adds each
    /// freshly maintained inner view's count.
    /// </summary>
    protected abstract void AccumulateInnerCount(InnerView view);
    protected abstract void ResetInnerCount();

    /// <summary>
    /// Called by ApplyRowChanges when a replaced row, or a modified row whose selector now returns
    /// another instance, needs a new inner view.
    /// </summary>
    protected abstract void ReplaceInnerSource(InnerEntry entry, IObservableSource<T1> inner);

    /// <summary>
    /// Called by ProcessLog for every removed source row, always with -1 as the index.
    /// </summary>
    protected abstract void RemoveRow(ViewRow<T0> row, int index);

    /// <summary>
    /// Receives changes forwarded by InnerView.SendChange and the modify notifications that
    /// RefreshInnerView produces.
    /// </summary>
    protected abstract void HandleInnerChange(object obj, RowChange<T2> args);

    /// <summary>The selector expression.</summary>
    public Function<T0, IObservableSource<T1>> InnerSelector
    {
        get;
        private set;
    }

    /// <summary>
    /// Gets the transformation.
    /// </summary>
    public override Transformation<T2> Transformation
    {
        get { return Transform; }
    }

    public override OperatorType OpType
    {
        get { return OperatorType.Expansion; }
    }

    internal override bool ProducesNewRows
    {
        get { return true; }
    }

    /// <summary>Creates a new instance of the <see cref="ExpansionView{T0,T1,T2}"/> class.</summary>
    /// <param name="args">The source view and maintenanace mode.</param>
    /// <param name="selector">The selector function.</param>
    /// <param name="transformation">the assotiated transformation.</param>
    protected ExpansionView(UnaryViewArguments<T0> args, Function<T0, IObservableSource<T1>> selector, BinaryTransformation<T0, T1, T2> transformation)
        : base(args)
    {
        InnerSelector = selector;
        Transform = transformation;
        Transform.Owner = this;
    }


    /// <summary>Is called when the view is initialized.</summary>
    protected override void Initialize()
    {
        // Capacity matches the source row count, since one entry is kept per source row.
        RowEntries = new Dictionary<ViewRow<T0>, InnerEntry>(Source.View.Count);
        base.Initialize();
    }

    protected override IEnumerable<T2> CreateQuery()
    {
        // The selector body is converted to IEnumerable<T1> so the same lambda can drive
        // Enumerable.SelectMany over the source items, with GetBindingValues supplying the second
        // SelectMany argument.
        var selector = new Function<T0, IEnumerable<T1>>(Expression.Convert(InnerSelector.Body, typeof(IEnumerable<T1>)), InnerSelector.Parameter);
        return Source.View.AsItems().SelectMany(selector.AsDelegate(), Transform.GetBindingValues());
    }

    protected override void RebuildCore()
    {
        // Every existing inner view is unsubscribed and disposed and a fresh one is built per
        // source row; the count is reset first so AccumulateInnerCount starts from zero.
        ResetInnerCount();
        foreach (InnerEntry entry in RowEntries.Values)
        {
            StopListening(entry.View);
        }
        RowEntries.Clear();
        foreach (ViewRow<T0> row in Source.View)
        {
            InnerEntry entry = CreateEntryForRow(row);
            // Maintained before counting so its Count already includes its current rows.
            entry.View.Maintain(false);
            AccumulateInnerCount(entry.View);
            try
            {
                RowEntries.Add(row, entry);
            }
            catch (ArgumentException)
            {
                // A source row that appears twice cannot be mapped twice; the dictionary's
                // ArgumentException becomes an InvalidOperationException naming the row.
                throw new InvalidOperationException(EMLiveViews.LiveViews_DuplicatesNotSupported.InvariantFormat(row));
            }
            StartListening(entry.View);
        }
    }

    /// <summary>
    /// A result row that remembers both the outer source row and the inner row it came from; Value
    /// can be null when the row was created without an inner row.
    /// </summary>
    protected class ExpansionRow : NestedViewRow<T1, T2>, IRowSource
    {
        public ViewRow<T0> OuterRow;

        public ViewRow<T1> Value
        {
            get { return base.innerRow; }
        }

        internal override object BoxedValue
        {
            // Reports the outer row's value, not the inner row's.
            get { return OuterRow == null ? default(T1) : (object)OuterRow.ValueInternal; }
        }
        internal override object RowItem
        {
            get { return Value == null ? default(T1) : (object)Value.Item; }
        }

        /// <summary>
        /// Matching is decided by the outer row only, so every result row expanded from one source
        /// row matches that source row.
        /// </summary>
        internal override bool MatchesRow(ViewRow row)
        {
            return OuterRow.MatchesRow(row);
        }
        ViewRow IRowSource.Source
        {
            get { return base.innerRow; }
        }

        internal ExpansionRow(ViewRow<T0> outerRow, ViewRow<T1> row, T2 item, ExpansionView<T0, T1, T2> oper)
            : base(row, item, oper)
        {
            OuterRow = outerRow;
        }

        /// <summary>
        /// The source row is the outer row, whereas IRowSource.Source gives the inner row.
        /// </summary>
        internal override ViewRow GetSourceRow()
        {
            return OuterRow;
        }

        /// <summary>
        /// Yields one row, or two when an inner row exists: the outer row first, then the inner
        /// one.
        /// </summary>
        internal override IEnumerable<ViewRow> EnumerateRows()
        {
            yield return OuterRow;
            if (Value != null)
                yield return Value;
        }
    }


	#region Inner view class
	/// <summary>
	/// Represents a view created on an expanded row
	/// </summary>
	protected class InnerView : SetView2<T1, T2>
	{
		/// <summary>The source row of the list.</summary>
		public ViewRow<T0> Selector { get; private set; }

		/// <summary>Values stored in the dictionary when inner view was destroyed and removed.</summary>
		internal ViewRow<T2>[] Snapshot;
		/// <summary>
		/// Receives this view's changes through SendChange and is handed to every ExpansionRow this
		/// view creates.
		/// </summary>
		internal readonly ExpansionView<T0, T1, T2> Owner;

        /// <summary>
        /// Starts as an empty disposable, so StopListening can dispose it even if StartListening
        /// never ran.
        /// </summary>
        internal IDisposable Subscription = Disposable.Empty;

		/// <summary>
		/// Initializes a new instance of the <see cref="ExpansionView{T0, T1, T2}.InnerView"/> class.
		/// </summary>
		/// <param name="oper">The owner view.</param>
		/// <param name="row">Source row of the view.</param>
        /// <param name="args">The source view of the inner view.</param>
		/// <param name="tran">The actual transformation.</param>
		public InnerView(ExpansionView<T0, T1, T2> oper, ViewRow<T0> row, UnaryViewArguments<T1> args, UnaryTransformation<T1, T2> tran)
			: base(args, tran)
		{
			Owner = oper;
			Selector = row;
		}

		/// <summary>
		/// Clones the source view with given arguments.
		/// </summary>
		/// <param name="args">Replace the source view of clone. Can be null.</param>
		/// <returns>A clone view.</returns>
		protected override UnaryView<T1, T2> Clone(UnaryViewArguments<T1> args)
		{
			// A clone keeps the same owner and outer row but gets its own copy of the
			// transformation.
			return new InnerView(Owner, Selector, args, transformation.Clone());
		}

		/// <summary>
		/// Is called when the source view is being maintained using maintenance logs and 
		/// a new output item is being created for a given input item.
		/// </summary>
		/// <param name="row">An input row.</param>
		/// <param name="item">An item produced by the selector from the input item.</param>
		/// <returns>A new row.</returns>
		protected override NestedViewRow<T1, T2> CreateResultRow2(ViewRow<T1> row, T2 item)
		{
			// Every result row records the outer row this inner view was built for.
			return new ExpansionRow(Selector, row, item, Owner);
		}

		/// <summary>
		/// Relays the change event to the owner view.
		/// </summary>
		/// <param name="args">Event arguments.</param>
		protected override void SendChange(RowChange<T2> args)
		{
			// Changes raised while the inner view is being disposed are not forwarded, so they
			// never reach the owner's count.
			if (!IsDisposedOrDisposing)
			{
				Owner.HandleInnerChange(this, args);
			}
		}
	}
	#endregion

    /// <summary>
    /// Throws InvalidOperationException when the row has no entry, for example on removal of a row
    /// that was never added.
    /// </summary>
    protected InnerEntry GetEntry(ViewRow<T0> row)
    {
        InnerEntry entry;
        if (!RowEntries.TryGetValue(row, out entry))
            throw new InvalidOperationException(EMCommon.ObservableSource_ItemWasNotAdded.InvariantFormat(row));
        return entry;
    }

    /// <summary>
    /// Fixes the first argument of the binary result function to this source row, giving the
    /// one-argument function the inner view's transformation needs.
    /// </summary>
    protected Function<T1, T2> CreateRowSelector(ViewRow<T0> sourceRow)
    {
        return new BoundFunction(Transform.Function2, sourceRow);
    }

    /// <summary>
    /// Builds a row's entry from a given inner source; OuterItem records the row's item at this
    /// moment.
    /// </summary>
    protected InnerEntry CreateEntry(ViewRow<T0> row, IObservableSource<T1> innerView)
    {
        var tran = new UnaryTransformation<T1, T2>(CreateRowSelector(row), Source.View.ResultInfo, true);
        var entry = new InnerEntry()
        {
            OuterItem = row.Item,
            Source = innerView,
            View = StartInnerView(row, innerView, tran)
        };
        return entry;
    }

    protected InnerEntry CreateEntryForRow(ViewRow<T0> row)
    {
        // Exceptions thrown by the user selector reach the caller as the InvalidOperationException
        // from SelectSource.
        return CreateEntry(row, SelectSource(row.Item));
    }

    /// <summary>
    /// Mutable per-row record; ReplaceInnerSource updates Source, View and OuterItem together.
    /// </summary>
    protected class InnerEntry
    {
        public IObservableSource<T1> Source;
        public InnerView View;
        public T0 OuterItem;

        public InnerEntry()
        {
        }
    }

    /// <summary>
    /// A one-argument function whose expression and compiled delegate both supply a fixed source
    /// row as the first argument of a binary function.
    /// </summary>
    private class BoundFunction : Function<T1, T2>
    {
        private readonly Function<T0, T1, T2> original;
        private readonly ViewRow<T0> sourceRow;

        private static Expression<Func<T1, T2>> Bind(Function<T0, T1, T2> function, ViewRow<T0> row)
        {
            // The binary lambda's first parameter is replaced by a property access (ViewRow<T0>.j)
            // on a constant holding the row, leaving the second parameter as the only one.
            return Lambda.Function<T1, T2>(Lambda.ExtractBody<T0, T1, T2>(function.Expression, System.Linq.Expressions.Expression.Property(System.Linq.Expressions.Expression.Constant(row), ViewRow<T0>.j), function.Parameter2), function.Parameter2);
        }

        public BoundFunction(Function<T0, T1, T2> function, ViewRow<T0> row)
            : base(Bind(function, row))
        {
            original = function;
            sourceRow = row;
        }

        protected override Func<T1, T2> Compile()
        {
            Func<T0, T1, T2> originalCompiled = original.AsDelegate();
            // sourceRow.Item is read on every call, so the delegate follows a change of the row's
            // item without recompiling.
            return x => originalCompiled(sourceRow.Item, x);
        }
    }

    protected InnerView StartInnerView(ViewRow<T0> row, IObservableSource<T1> innerView, UnaryTransformation<T1, T2> transformation)
    {
        // A null from the selector is replaced by a new EnumerableObservableSource, so the inner
        // view always has a source.
        innerView = innerView ?? new EnumerableObservableSource<T1>();
        UnaryViewArguments<T1> args = new UnaryViewArguments<T1>()
        {
            Source = LiveViewExtensions.ToViewImpl<T1>(innerView).ToArg()
        };
        InnerView view = CreateInnerView(row, args, transformation);
        // Initialized here, before the caller maintains it or subscribes to it.
        view.EnsureInitialized();
        return view;
    }

    protected virtual InnerView CreateInnerView(ViewRow<T0> row, UnaryViewArguments<T1> args, UnaryTransformation<T1, T2> transformation)
    {
        return new InnerView(this, row, args, transformation);
    }

    /// <summary>Gets the inner source of an item.</summary>
    /// <param name="item">The item for which to get the list.</param>
    /// <returns>The inner source of <paramref name="item"/>.</returns>
    public IObservableSource<T1> SelectSource(T0 item)
    {
        try
        {
            return InnerSelector.Invoke(item);
        }
        catch (Exception xcp)
        {
            // Any exception from the selector is wrapped, with the original kept as the inner
            // exception.
            throw new InvalidOperationException(EMCommon.Exception_InCollectionSelector, xcp);
        }
    }

    /// <summary>
    /// With null, each inner view is only maintained. Otherwise a Modify or Replace of an entry's
    /// row refreshes that inner view and may swap in a new inner source, and every other entry is
    /// just maintained.
    /// </summary>
    protected virtual void ApplyRowChanges(RowChangeLog<T0> changedRows)
    {
        if (changedRows == null)
        {
            foreach (var entry in RowEntries.Values)
            {
                entry.View.Maintain(false);
            }
            return;
        }

        // Maintain checks this flag and skips its own pass over the inner views while it is set;
        // the finally block clears it even on failure.
        IsUpdatingRows = true;
        try
        {
            foreach (var ent in RowEntries)
            {
                ViewRow<T0> resultRow = ent.Key;
                InnerEntry entry = ent.Value;
                InnerView view = entry.View;

                // If the change affects the row...
                RowChangeLog<T0>.PendingRowState type;
                // When called from ProcessLog, removed rows are already gone from RowEntries and
                // added rows are not yet in it, so only Replace and Modify are tested here.
                if (changedRows.TryGetValue(resultRow, out type) && (type.ChangeType == RowChangeType.Replace || type.ChangeType == RowChangeType.Modify))
                {
                    RefreshInnerView(view);

                    bool newInnerView = false;

                    // The selector is evaluated again only when IsPinned is false.
                    if (!resultRow.IsPinned)
                    {
                        // Evaluate the selector with the new source row and compare the result with the old one
                        IObservableSource<T1> newInner = SelectSource(resultRow.Item);

                        // Example: a Modify whose selector returns the same collection instance
                        // keeps the inner view, while a Replace always swaps it, even for the same
                        // instance.
                        if (type.ChangeType == RowChangeType.Replace || !ReferenceEquals(newInner, entry.Source))
                        {
                            // Yes, now results have another nested collection. Forget the old collection and listen the new one
                            ReplaceInnerSource(entry, newInner);
                            newInnerView = true;
                        }
                    }

                    // If the inner view was kept but its own sources have pending changes, its
                    // rebuild is posted to Trampoline.Current to run later rather than inside this
                    // loop.
                    if (!newInnerView && view.SourceLogsHasChanges)
                    {
                        Trampoline.Current.Post(() =>
                        {
                            if (view.IsDisposedOrDisposing)
                                return;
                            Trace.WriteLineIf(Tra, "View source has new change log entries. Going to Rebuild the view");
                            // The snapshot lets HandleInnerChange turn the Reset raised by Rebuild
                            // into removals of the old rows and additions of the new ones; the
                            // finally block clears it even if Rebuild throws.
                            view.Snapshot = view.ToArray();
                            try
                            {
                                view.Rebuild();
                            }
                            finally { view.Snapshot = null; }
                        });
                    }
                    // A refreshed row skips the plain Maintain below.
                    continue;
                }

                // The row was not changed, just maintain the view.
                Trace.WriteLineIf(Tra, "Item {0} is not modified. Going to maintain the view", new object[] { resultRow });
                view.Maintain(false);
            }
        }
        finally
        {
            IsUpdatingRows = false;
        }
    }


    /// <summary>
    /// When the transformation CanInsert, each current result row is first reported as modified at
    /// its position in the inner view (0, 1, 2, …); the inner view is then refreshed.
    /// </summary>
    private void RefreshInnerView(InnerView view)
    {
		if (Transform.CanInsert)
		{
			int k = 0;
			foreach (var v in view)
				HandleInnerChange(view, RowChange<T2>.ModifyRowAt(v, k++));
        }
        view.Refresh();
    }

    #region Maintenance Mode
    /// <summary>
    /// Sets or gets a value determining the way the view is maintained.
    /// </summary>
    public override ViewMaintenanceMode MaintenanceMode
    {
        get
        {
            return base.MaintenanceMode;
        }
        // The inner views are put into Default mode, the owner's mode is changed, and each inner
        // view then takes the owner's resulting mode. The finally block restores that match, which
        // ValidateAnyway checks, even if the base setter throws.
        set
        {
            if (base.MaintenanceMode == value)
                return;

            if (RowEntries != null)
            {
                foreach (var v in RowEntries.Values)
                    v.View.MaintenanceMode = ViewMaintenanceMode.Default;
            }

            try
            {
                base.MaintenanceMode = value;
            }
            finally
            {
                if (RowEntries != null)
                {
                    foreach (var v in RowEntries.Values)
                        v.View.MaintenanceMode = base.MaintenanceMode;
                }
            }
        }
    }
    #endregion


    /// <summary>
    /// Forwards the inner view's events to this view's listeners and copies this view's mode onto
    /// it, the equalities ValidateAnyway later checks.
    /// </summary>
    protected void StartListening(InnerView view)
    {
        view.Subscription = view.Listeners.Subscribe(Listeners);
        view.MaintenanceMode = MaintenanceMode;
    }

    /// <summary>
    /// Unsubscribes before disposing the inner view.
    /// </summary>
    protected void StopListening(InnerView view)
    {
        view.Subscription.Dispose();
        view.Dispose();
    }

    /// <summary>
    /// The index is read from Count before the new rows are counted, so they are announced at the
    /// end. Example: with 5 result rows and a new source row expanding to 2 items, they are
    /// reported at 5 and 6.
    /// </summary>
    protected virtual void ProcessAdded(ViewRow<T0> row)
    {
        InnerEntry entry = CreateEntryForRow(row);
        int index = Count;
        try
        {
            RowEntries.Add(row, entry);
        }
        catch (ArgumentException)
        {
            throw new InvalidOperationException(EMLiveViews.LiveViews_DuplicatesNotSupported.InvariantFormat(row));
        }
        // Maintained before counting so the count includes the rows it already has.
        entry.View.Maintain(false);
        AccumulateInnerCount(entry.View);

        Trace.WriteLineIf(Tra, "Start listening inner view of row {0}", new object[] { row });
        Trace.WriteLineIf(Tra, "Maintenance mode = {0}", new object[] { entry.View.MaintenanceMode });

        StartListening(entry.View);
        NotifyRowChange(entry, RowChangeType.Add, index);
    }

    /// <summary>
    /// The inner sources are not arguments of this view, so their changes never show in the source
    /// logs. A deferred view therefore maintains its inner views each time it is maintained.
    /// </summary>
    public override bool Maintain(bool force = false)
    {
        bool changed = base.Maintain(force);
        // RowEntries is null before Initialize, and the IsUpdatingRows check keeps this pass from
        // running during ApplyRowChanges' own pass over the inner views.
        if (DeferredMaintenance && RowEntries != null && !IsUpdatingRows && !IsDisposedOrDisposing)
        {
            foreach (var entry in RowEntries.Values)
            {
                entry.View.Maintain(false);
            }
        }
        return changed;
    }

    /// <summary>
    /// Also reports the inner views' pending changes, so that a deferred view over this one
    /// maintains it when only an inner collection changed.
    /// </summary>
    public override bool SourceLogsHasChanges
    {
        // Scans every entry, so the cost grows with the number of source rows.
        get { return base.SourceLogsHasChanges || (RowEntries != null && RowEntries.Values.Any(entry => entry.View.SourceLogsHasChanges)); }
    }

    internal sealed override bool MaintainFromLogs()
    {
        // Only the outermost call is in rebuild mode. With no source changes, a nested call still
        // maintains the inner views through ApplyRowChanges(null), while the outermost call
        // returns false at once.
        bool rebuildMode = maintenanceDepth == 0;
        maintenanceDepth++;
        try
        {
            // Ordered changes are requested only when the view preserves order.
            var changes = Source.GetChanges(Order == ViewOrder.Preserved);
            if (changes == null)
            {
                if (!rebuildMode)
                    ApplyRowChanges(null);
                return false;
            }
            // A reset rebuilds the whole view and is the only case that returns true.
            if (changes.IsReset)
            {
                // Rebuild the view
                Rebuild();
                return true;
            }

            ProcessLog(changes);
            return false;
        }
        finally
        {
            maintenanceDepth--;
        }
    }

    protected override void ProcessLog(SourceChanges<T0> changes)
    {
        Trace.WriteLineIf(Tra, "Processing change log");
        // Reads the per-row states of the unordered change set; they feed both the removal pass
        // and ApplyRowChanges.
        var rows = (changes as SourceChanges<T0>.UnorderedSourceChanges).rowStates;
        Trace.WriteAllIf(Tra, "Change log", changes);

        // Set when any Modify or Replace is present; otherwise ApplyRowChanges receives null and
        // only maintains each inner view.
        bool reallyModified = false;

        foreach (var log in rows)
        {
            RowChangeType type = log.Value.ChangeType;

            // Removals run first, so ApplyRowChanges no longer finds these rows in RowEntries.
            if (type == RowChangeType.Remove)
            {
                ViewRow<T0> row = log.Key;
                Trace.WriteLineIf(Tra, "Item removed: {0}", new object[] { row });
                RemoveRow(row, -1);
            }
            else if (type == RowChangeType.Modify || type == RowChangeType.Replace)
                reallyModified = true;
        }

        // Apply the log
        ApplyRowChanges(reallyModified ? rows : null);

        // Additions run last, after the existing rows were updated, so their result rows are
        // appended at the position ProcessAdded reads from Count.
        foreach (var change in changes)
        {
            if (change.Type == RowChangeType.Add)
            {
                Trace.WriteLineIf(Tra, "Item added: {0}", new object[] { change.Row });
                ProcessAdded(change.Row);
            }
        }
    }

    #region Validate

    /// <summary>
    /// Every inner view must have no null rows and must match the owner in maintenance mode,
    /// listener presence and deferred maintenance.
    /// </summary>
    internal override void ValidateAnyway(bool maintain)
    {
        if (RowEntries != null)
        {
            foreach (var entry in RowEntries.Values)
            {
                InnerView view = entry.View;

                Ensure.DoesNotContainNulls(view);
                Ensure.AreEqual(MaintenanceMode, view.MaintenanceMode);
                Ensure.AreEqual(HasListeners, view.HasListeners);
                Ensure.AreEqual(DeferredMaintenance, view.DeferredMaintenance);
            }
        }
        base.ValidateAnyway(maintain);
    }
    #endregion

    protected void NotifyRowChange(InnerEntry sourceRow, RowChangeType type, int targetIndex)
    {
        NotifyRowsChange(sourceRow.View, type, targetIndex);
    }

    /// <summary>
    /// targetIndex rises by one per row, so a block of rows is reported at consecutive positions.
    /// </summary>
    protected void NotifyRowsChange(IEnumerable<ViewRow<T2>> list, RowChangeType type, int targetIndex)
    {
        foreach (var row in list)
        {
            OnChanged(row, type, targetIndex++);
        }
    }

    #region Clone related APIs

    /// <summary>
    /// Initializes the updater properties from the source view.
    /// </summary>
    /// <param name="properties"></param>
    public override void InitUpdaterProperties(UpdaterProperty[] properties)
    {
        Transform.InitUpdaterProperties2(Source.View, OptionKind.Second, properties);
    }

    /// <summary>
    /// A factory is offered only if the source can create an item and the inner source selected for
    /// that probe item has a factory too; reading this property creates a probe outer item and runs
    /// the selector.
    /// </summary>
    public override Func<T2> CreateNewItem
    {
        get
        {
            Func<T0> innerCreateNew = Source.View.CreateNewItem;
            if (innerCreateNew == null)
                return null;
            T0 inner = innerCreateNew.Invoke();
            var innerView = SelectSource(inner);
            return innerView.CreateNew == null ? null : (Func<T2>)CreateItem;
        }
    }

    /// <summary>
    /// Repeats the probe on each call and throws InvalidOperationException if either factory is
    /// missing, then combines a new outer item and a new inner item through the transformation.
    /// </summary>
    private T2 CreateItem()
    {
        Func<T0> innerCreateNew = Source.View.CreateNewItem;
        if (innerCreateNew == null)
            throw new InvalidOperationException(EMCommon.CreateNew_IsDirty);
        T0 inner = innerCreateNew.Invoke();
        var innerView = SelectSource(inner);
        if (innerView.CreateNew == null)
            throw new InvalidOperationException(EMCommon.CreateNew_IsDirty);
        return Transform.Invoke22(inner, innerView.CreateNew.Invoke());
    }


    /// <summary>
    /// Reports the collection selector under key 0.
    /// </summary>
    protected override List<KeyValuePair<int?, LambdaExpression>> GetUsedExpressions()
    {
        var res = new List<KeyValuePair<int?, LambdaExpression>>();
        res.Add(new int?(0), InnerSelector.Expression);
        return res;
    }

    #endregion
}
