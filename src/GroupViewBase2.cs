/*
 * Maintains a live grouping of a source view, in which each source row is sent by the key selector
 * to a group row. CreateQuery builds the first groups with LINQ GroupBy, and ProcessLog later
 * applies Add, Modify, Replace and Remove changes, moving rows between groups and dropping groups
 * left empty. RowGroupMap records which group holds each source row; AddRow and RemoveRowFromGroup
 * keep it in step with the group implementations, and FindGroupRow reads it. Derived classes
 * supply how groups are looked up, created and removed, and how group ordinals are resolved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Transformation;
using C1.LiveLinq.Optimization.LogicalOperators;
using C1.LiveLinq.Listeners;
using C1.LiveLinq.Metadata;

internal abstract class GroupViewBase2<TSource, TKey, TElement> : UnaryView<TSource, C1.LiveLinq.LiveViews.GroupView<TKey, TElement>>, IUnaryViewCore<TSource, TKey, TElement>, IKeyedOrderOperator, IUnaryOperator, IOperator, IOperatorFactory
{
	/// <summary>
	/// Computed once per closed generic type; it gates the trace output in RemoveRowFromGroup.
	/// </summary>
	protected static readonly bool TraceEnabled = Trace.IsEnabledFor(typeof(GroupViewBase2<,,>));

	protected readonly Function<TSource, TKey> KeySelector;
	UnaryTransformation<TSource, TElement> _resultTransformation;
	private ViewRowPropertyDescriptor _keyProperty;

	/// <summary>
	/// Source row to its current group. AddRow adds an entry, RemoveRowFromGroup removes one, and
	/// ValidateAnyway checks that there is one entry per source row.
	/// </summary>
	protected Dictionary<ViewRow<TSource>, GroupRow<TSource, TKey, TElement>> RowGroupMap;
	private IViewResultInfo _newResultInfo;
	private ViewRowPropertyDescriptorCollection _updaterPropertyCollection;
	private PropertyDescriptorCollection _itemCollection;

	/// <summary>
	/// While nonzero, OptimizeGroupAndAddWithModifyNotification leaves empty groups in place.
	/// </summary>
	internal int SuspendCount;

	protected GroupViewBase2(UnaryViewArguments<TSource> args, Function<TSource, TKey> keySelector, UnaryTransformation<TSource, TElement> resultTransformation)
		: base(args.WithDestroyOrder())
	{
		KeySelector = keySelector;
		Transform = resultTransformation;
	}
	/// <summary>
	/// ProcessLog and AddWitRebuildOfGroup pass create as true and use the returned row directly,
	/// so with create set a row must come back.
	/// </summary>
	protected abstract GroupRow<TSource, TKey, TElement> GetRow(TKey key, bool create, bool raiseEvents, out int ordinal);
	/// <summary>
	/// Its result tells callers whether the group really left the view; ProcessLog then refetches
	/// the ordinal of the group it is working on.
	/// </summary>
	protected abstract bool RemoveRow(GroupRow<TSource, TKey, TElement> row, int ordinal);
	protected abstract GroupViewBase2<TSource, TKey, TElement> Clone(UnaryViewArguments<TSource> args, Function<TSource, TKey> keySelector);

	public UnaryTransformation<TSource, TElement> Transform
	{
		get { return _resultTransformation; }
		private set { _resultTransformation = value; }
	}
	protected override void Initialize()
	{
		RowGroupMap = new Dictionary<ViewRow<TSource>, GroupRow<TSource, TKey, TElement>>();

		// When the key selector is a plain property path, the source property of that name becomes
		// CurrentPropertyDescriptor; otherwise the descriptor is left unchanged.
		var propPath = PropertyPath.From(KeySelector.Expression);
		if (propPath != null)
			CurrentPropertyDescriptor = Source.View.Properties[propPath.Name];

		base.Initialize();

		Source.View.Log.Clear();
	}

	public override IViewResultInfo ResultInfo
	{
		// Created on first access and cached. The group's Key preserves the argument reference
		// only if the key selector preserves it for the source.
		get { return _newResultInfo = _newResultInfo ?? new GroupResultInfo(KeySelector, Source.View.ResultInfo, Descriptors); }
	}

	public ViewRowPropertyDescriptor CurrentPropertyDescriptor
	{
		get { return _keyProperty; }
		set { _keyProperty = value; }
	}

	protected override PropertyDescriptorCollection CreateItemPropertyCollection()
	{
		// Each group item exposes exactly two properties, the group view's key and content
		// descriptors.
		return new PropertyDescriptorCollection(new PropertyDescriptor[] { C1.LiveLinq.LiveViews.GroupView<TKey, TElement>.KeyPD, C1.LiveLinq.LiveViews.GroupView<TKey, TElement>.ContentPD });
	}

	public override PropertyDescriptor DefaultPublicProperty
	{
		get { return PublicProperties["Content"]; }
	}

	public override IEnumerable<PropertyDescriptor> GetPropertiesOfNestedCollections()
	{
        // Properties of nested collections come from the source view's public properties, whatever
        // the result transformation is.
        return Source.View.PublicProperties.Cast<PropertyDescriptor>();
	}

    protected override IEnumerable<PropertyDescriptor> GetPropertiesOfNestedCollectionCore(PropertyPath path)
    {
        return null;
    }

	public ViewRowPropertyDescriptorCollection RowProperties
	{
		get
		{
			// Built once on first access from Descriptors. One updater property per element
			// descriptor is set up by the result transformation and then paired with the
			// descriptors.
			if (_updaterPropertyCollection == null)
			{
				var updaterProps = Descriptors.Cast<PropertyDescriptor>()
					.Select(p => new UpdaterProperty(PropertyPath.From(p)))
					.ToArray();

				_resultTransformation.CreateSourceProperties(updaterProps);
				_updaterPropertyCollection = PropertyDescriptorExtensions.ToViewRowDescriptors(Descriptors, updaterProps);
			}
			return _updaterPropertyCollection;
		}
	}

	public PropertyDescriptorCollection Descriptors
	{
		get
		{
			// The element item properties come from the result transformation and are cached after
			// the first call.
			if (_itemCollection == null)
				_itemCollection = _resultTransformation.CreateItemProperties();
			return _itemCollection;
		}
	}

	internal override bool MarkRowsAsDetachedBeforeRebuild
	{
		get { return false; }
	}

	internal override bool ProducesNewRows
	{
		get { return true; }
	}

	public override OperatorType OpType
	{
		get { return OperatorType.Grouping; }
	}

	public override bool IsDeletedStateAvailable
	{
		get { return true; }
	}

	#region Materialization

	protected override IEnumerable<C1.LiveLinq.LiveViews.GroupView<TKey, TElement>> CreateQuery()
	{
		// First materialization. GroupBy yields the groups in the order of each key's first source
		// row, and each group receives all of its rows at once. The query is deferred, so the key
		// selector runs only when the result is enumerated.
		var result = Source.View
			.AsRowSequence()
			.Cast<ViewRow<TSource>>()
			.GroupBy(srcRow => CreateRow22(srcRow.Item))
			.Select(g => CreateGroup(g.Key, g));
		return result;
	}

	public TKey CreateRow22(TSource item)
	{
		// An exception thrown by the key selector is rethrown as InvalidOperationException naming
		// the item, with the original as the inner exception.
		try
		{
			return KeySelector.Invoke(item);
		}
		catch (Exception e)
		{
			throw new InvalidOperationException(EMCommon.ExceptionInKeySelector.InvariantFormat(item), e);
		}
	}


	public TKey GetRowKey(ViewRow<TSource> row)
	{
		return CreateRow22(row.Item);
	}

	#endregion

	#region Change Processing

	internal void MoveRow(ViewRow<TSource> elem, GroupRow<TSource, TKey, TElement> elemNewGroup, int newIndex)
	{
		// elemNewGroup is the group that holds elem now. Nothing happens if either row is detached
		// or if the recomputed key still matches that group.
		if (elem.IsDetached || elemNewGroup.IsDetached)
			return;
		var elemGroupKey = GetRowKey(elem);
		if (elemNewGroup.MatchesKey(elemGroupKey))
			return;

		// The element is removed first. The old group is dropped if that left it empty, unless a
		// row is detaching. The element is then added to the group for its new key, which GetRow
		// creates if needed.
		RemoveRowFromGroup(elemNewGroup, newIndex, elem, elem.Item);

		if (!elem.IsDetaching && !elemNewGroup.IsDetaching)
			OptimizeGroupAndAddWithModifyNotification(elemNewGroup, newIndex);

		AddWitRebuildOfGroup(elemGroupKey, elem);
	}

	private bool OptimizeGroupAndAddWithModifyNotification(GroupRow<TSource, TKey, TElement> group, int groupIndex)
	{
		// The && short-circuits, so RemoveRow runs only with no suspension active and an empty
		// group; for example, a SuspendCount of 1 keeps an empty group. The result is true only if
		// the group was removed.
		return SuspendCount == 0 && group.Impl.Count == 0 && RemoveRow(group, groupIndex);
	}

	/// <summary>
	/// Applies one batch of source changes. Because changes are grouped by key first, each change
	/// is handled by the group for the row's current key, and groupOrdinal must be refetched
	/// whenever removing another group could shift positions.
	/// </summary>
	protected override void ProcessLog(SourceChanges<TSource> readChanges)
	{
		// 1. group changes by group key; a removed row is not read, it keeps the key of its group
		var relevantGroups = from c in readChanges let k = c.Row.IsDetached && RowGroupMap.ContainsKey(c.Row) ? RowGroupMap[c.Row].Key : GetRowKey(c.Row) group c by k;

		// LINQ group by yields each key once, so a group is fetched once and all of its changes
		// are applied in log order.
		foreach (var changesByKey in relevantGroups)
		{
			// 2. get a row of a view that corresponds to current group key
			int groupOrdinal;
			// A group created here for a key that ends with no items is removed again by the check
			// after the loop.
			var elemGroup = GetRow(changesByKey.Key, true, true, out groupOrdinal);

			// 3. for each change of the current group...
			foreach (var change in changesByKey)
			{
				// 4. switch by the type of change
				switch (change.Type)
				{
					case RowChangeType.Add:
						// 5. process Add change
						AddRow(elemGroup, groupOrdinal, change.Row);
						break;
					case RowChangeType.Modify:
					case RowChangeType.Replace:
						// A row whose removal is pending is not read when the source cannot show a
						// deleted row; its Remove follows.
						if (change.Row.IsDetached && !Source.View.IsDeletedStateAvailable) break;
						int elemOrdinal;
						// FindGroupRow gives the group the row was in before this change, while
						// elemGroup belongs to its new key; when the two differ, the key changed.
						var elemNewGroup = FindGroupRow(change.Row, out elemOrdinal);

						// Only a Replace carries an alternative item; a Modify passes the default.
						var alternativeItem = change.Type == RowChangeType.Replace ? change.AlternativeItem : default(TSource);
						elemNewGroup.Impl.ApplyModify(change.Row, change.Type == RowChangeType.Replace, alternativeItem);

						// Same group, or either row detached: the row stays where it is and only
						// its group is reported as modified.
						if (ReferenceEquals(elemGroup, elemNewGroup) || change.Row.IsDetached || elemNewGroup.IsDetached)
						{
							OnChanged(elemNewGroup, RowChangeType.Modify, elemOrdinal);
						}
						else
						{
							// Key changed. The row leaves its old group, using the current item
							// for Modify and the previous item for Replace. The old group is
							// dropped if empty, unless membership is pinned or a row is detaching,
							// and the row then joins the new group.
							RemoveRowFromGroup(elemNewGroup, elemOrdinal, change.Row, change.Type == RowChangeType.Modify ? change.Row.Item : change.AlternativeItem);
							if (!elemNewGroup.IsDetaching && !change.Row.IsDetaching && !change.Pinning.KeepMembership && OptimizeGroupAndAddWithModifyNotification(elemNewGroup, elemOrdinal))
								groupOrdinal = IndexOf(elemGroup);

							AddRow(elemGroup, groupOrdinal, change.Row);
						}
						break;
					case RowChangeType.Remove:
						// The row may leave a group other than elemGroup when its key changed too.
						var elemOldGroup = FindGroupRow(change.Row, out elemOrdinal);
						// RemoveItem finds the row's group through RowGroupMap itself. A group
						// other than elemGroup is only dropped here, because elemGroup is checked
						// after the loop.
						if (RemoveItem(change.Row, change.AlternativeItem) && !ReferenceEquals(elemOldGroup, elemGroup) && OptimizeGroupAndAddWithModifyNotification(elemOldGroup, elemOrdinal))
							groupOrdinal = IndexOf(elemGroup);
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
			// Once all of the key's changes are applied, its group is removed if it ended up
			// empty, for example when the batch held only Removes.
			OptimizeGroupAndAddWithModifyNotification(elemGroup, groupOrdinal);
		}
	}

	/// <summary>
	/// Hook for derived classes to set a group's ordinal before it is used or reported. The base
	/// leaves the ordinal as it is, so FindGroupRow yields -1 unless this is overridden.
	/// </summary>
	protected virtual void ResolveOrdinal(GroupRow<TSource, TKey, TElement> row, ref int ordinal)
	{
	}

	protected IGroupRowView<TSource, TKey, TElement> CreateGroupImpl(TKey key)
	{
		IGroupRowView<TSource, TKey, TElement> result;
		// With an identity transformation the group exposes the source row objects themselves;
		// otherwise a GroupRowsView is used.
		if (_resultTransformation.IsIdentityTransformation)
            result = new IdentityGroupView<TSource, TKey, TElement>(this, key);
		else
            result = new GroupRowsView<TSource, TKey, TElement>(this, key);

		result.EnsureInitialized(false);
		return result;
	}

	protected C1.LiveLinq.LiveViews.GroupView<TKey, TElement> CreateGroup(TKey key)
	{
		IGroupRowView<TSource, TKey, TElement> groupElement;
		return CreateGroup(key, out groupElement);
	}

	protected C1.LiveLinq.LiveViews.GroupView<TKey, TElement> CreateGroup(TKey key, out IGroupRowView<TSource, TKey, TElement> groupView)
	{
		groupView = CreateGroupImpl(key);
		return groupView.Wrapper;
	}

	protected C1.LiveLinq.LiveViews.GroupView<TKey, TElement> CreateGroup(TKey key, IEnumerable<ViewRow<TSource>> sources)
	{
		IGroupRowView<TSource, TKey, TElement> groupView;
		var wrapper = CreateGroup(key, out groupView);
		foreach (ViewRow<TSource> elem in sources)
			groupView.ApplyAdd(elem, true);
		return wrapper;

	}

	protected GroupRow<TSource, TKey, TElement> FindGroupRow(ViewRow<TSource> row, out int ordinal)
	{
		// The ordinal stays -1 unless ResolveOrdinal sets it, and elem is null when the row has no
		// map entry.
		ordinal = -1;
		GroupRow<TSource, TKey, TElement> elem;
		if (RowGroupMap.TryGetValue(row, out elem))
		{
			ResolveOrdinal(elem, ref ordinal);
		}

		return elem;
	}

	protected void RemoveGroupRow(IGroupRowView<TSource, TKey, TElement> elem, int ordinal)
	{
		var group = (elem.GroupRow as GroupRow<TSource, TKey, TElement>);
		RemoveRow(group, ordinal);
	}

	protected bool IsInPosition(GroupRow<TSource, TKey, TElement> row, int ordinal)
	{
		// In a set-typed view position does not matter, so any ordinal counts; otherwise the
		// ordinal must be in range and point at this same row.
		if (Type == ViewType.Set)
			return true;
		return ordinal >= 0 && ordinal < Count && ReferenceEquals(this[ordinal], row);
	}

	protected GroupRow<TSource, TKey, TElement> CreateGroupRow(TKey key)
	{
		return new GroupRow<TSource, TKey, TElement>(CreateGroupImpl(key), this);
	}

	protected void AddRow(GroupRow<TSource, TKey, TElement> row, int ordinal, ViewRow<TSource> element)
	{
		ResolveOrdinal(row, ref ordinal);
		try
		{
			// Dictionary.Add throws ArgumentException for a key already present, so a source row
			// that is already in a group is reported as a duplicate rather than placed twice.
			RowGroupMap.Add(element, row);
		}
		catch (ArgumentException)
		{
			throw new InvalidOperationException(EMLiveViews.LiveViews_DuplicatesNotSupported.InvariantFormat(element));
		}
		// The row is added to the group and the change reported only after the map entry
		// succeeded.
		row.Impl.ApplyAdd(element, true);

		OnChanged(row, RowChangeType.Modify, ordinal);
	}

	private void AddWitRebuildOfGroup(TKey key, ViewRow<TSource> element)
	{
		int groupOrdinal;
		var group = GetRow(key, true, true, out groupOrdinal);
		AddRow(group, groupOrdinal, element);
	}

	protected bool RemoveItem(ViewRow<TSource> row, TSource validationSource)
	{
		int groupOrdinal;
		var group = FindGroupRow(row, out groupOrdinal);
		// A row with no group entry is ignored and false is returned.
		if (group == null)
			return false;
		return RemoveRowFromGroup(group, groupOrdinal, row, validationSource);
	}

	protected bool RemoveRowFromGroup(GroupRow<TSource, TKey, TElement> group, int groupOrdinal, ViewRow<TSource> row, TSource validationSource)
	{
        Trace.WriteLineIf(TraceEnabled, "Item: {0}", new object[] { row });
		IGroupRowView<TSource, TKey, TElement> groupElem = group.Impl;
		ResolveOrdinal(group, ref groupOrdinal);

		bool result = groupElem.ApplyRemove(row, validationSource);
		// When ApplyRemove reports false, the map is left unchanged and no change is raised.
		if (result)
		{
			RowGroupMap.Remove(row);
			OnChanged(group, RowChangeType.Modify, groupOrdinal);
		}

		return result;
	}

	#endregion

	#region Validation
	internal override void ValidateAnyway(bool comparePublicState)
	{
		base.ValidateAnyway(comparePublicState);

		// Invariant: exactly one map entry per source row, and the group mapped to each row must
		// contain that row.
		if (Source.View.Count != RowGroupMap.Count)
			Ensure.Fail("Invalid itemGroup map size");
		foreach (ViewRow<TSource> row in Source.View)
		{
			if (!RowGroupMap[row].Impl.ContainsRow(row))
				Ensure.Fail("Error in ContainsInternal");
		}
	}

	protected override bool SkipValidationFor(ViewRow<C1.LiveLinq.LiveViews.GroupView<TKey, TElement>> elem)
	{
		if (base.SkipValidationFor(elem))
			return true;

		// The group is skipped when none of its elements is still attached, which includes a group
		// with no elements, since Any is false on an empty sequence.
		var allElemsUpdated = elem.Item.GetImpl<TSource>().AsRowSequence().Cast<ViewRow<TElement>>().Any(x => !x.IsDetached);
		return !allElemsUpdated;
	}

    protected override bool MatchesSkippedValidationRow(ViewRow<C1.LiveLinq.LiveViews.GroupView<TKey, TElement>> viewRow, C1.LiveLinq.LiveViews.GroupView<TKey, TElement> wrapper)
	{
		return Equals(viewRow.Item.Key, wrapper.Key);
	}

	void IUnaryViewCore<TSource, TKey, TElement>.RefreshState()
	{
        ResetSourceLogs();
	}

	#endregion

	public override void PurgeEmptyGroups()
	{
		// ToList takes a snapshot first, so the view can be changed while the empty groups are
		// removed (counting a group's items may already maintain this view).
		foreach (GroupRow<TSource, TKey, TElement> group in this.ToList().Where(g => g.Item.Count() == 0))
			RemoveRow(group, -1);
	}

	internal override ViewImpl UpdateTarget
	{
		get { return null; }
	}

	public override void InitUpdaterProperties(UpdaterProperty[] properties)
	{
		// A grouping is never an update target: UpdateTarget is null, Clone rejects update-target
		// arguments, and every updater property is made non-updatable.
		MakeNonUpdatable(properties);
	}

	protected GroupRow<TSource, TKey, TElement> GetRow(TKey key, bool create, bool raiseEvents)
	{
		int ordinal;
		return GetRow(key, create, raiseEvents, out ordinal);
	}

	#region IView members (partial implementation)
	public override Func<C1.LiveLinq.LiveViews.GroupView<TKey, TElement>> CreateNewItem
	{
		get
		{
			// The factory only builds an empty group with the default key, for example null for a
			// reference-type key.
			return () => CreateGroup(default(TKey));
		}
	}
	#endregion
	#region IKeyedOrderOperator Members

	LambdaExpression IKeyedOrderOperator.SecondKeySelector
	{
		get { return Transform.Function.Expression; }
	}

	LambdaExpression IKeyedOrderOperator.FirstKeySelector
	{
		get { return KeySelector.Expression; }
	}

	IList<IKeyComponent> IKeyedOrderOperator.Keys
	{
		get
		{
			// The grouping has one unordered key component, built from the key selector.
			IKeyComponent keyComponent = new GroupByOperator<TSource, TKey, TElement>.TypedKeyComponent<TKey>(KeySelector, C1.LiveLinq.Order.Unordered);
			return new IKeyComponent[] { keyComponent };
		}
	}

	/// <summary>
	/// The single key component is the key selector, so the grouping is rebuilt over the new
	/// source with the key builder as its key selector.
	/// </summary>
	IKeyedOrderOperator IKeyedOrderOperator.Clone(IOperator source, IEnumerable<IKeyComponent> keys, LambdaExpression keyBuilder)
	{
		return Clone(Arguments.CopyForView((ViewImpl<TSource>)source), new Function<TSource, TKey>(keyBuilder));
	}

	#endregion

	#region UnaryView<TSource,GroupView<TKey,TElement>> Members
	sealed protected override UnaryView<TSource, C1.LiveLinq.LiveViews.GroupView<TKey, TElement>> Clone(UnaryViewArguments<TSource> args)
	{
		// A clone for an update target is refused; any other clone keeps the same key selector.
		if (args.IsUpdateTarget)
			throw new InvalidOperationException(EMLiveViews.Grouping_CantBeUpdateTarget);

		return Clone(args, KeySelector);
	}

	#endregion
	#region IUnaryViewCore<TSource,TKey,TElement> Members


	ListenerTracker IUnaryViewCore<TSource, TKey, TElement>.Tracker
	{
		get { return Listeners; }
	}

	#endregion

	protected override IPropertyChangeListener<C1.LiveLinq.LiveViews.GroupView<TKey, TElement>> CreateResulItemListener()
	{
		// Group items are not watched for property changes.
		return PropertyChangeListener<C1.LiveLinq.LiveViews.GroupView<TKey, TElement>>.NullInstance;
	}

	protected override List<KeyValuePair<int?, LambdaExpression>> GetUsedExpressions()
	{
		var result = base.GetUsedExpressions();
		result.Add((int?)0, KeySelector.Expression);
		result.Add((int?)0, Transform.Function.Expression);
		return result;
	}

	private sealed class GroupResultInfo : IViewResultInfo, IArgRefPreservation
	{
		private readonly bool _isResultPreservedRef;
		private readonly PropertyDescriptorCollection _propertyCollection;
		internal GroupResultInfo(Function<TSource, TKey> keySelector, IViewResultInfo sourceResultInfo, PropertyDescriptorCollection properties)
		{
			// Decided once, from the key selector and the source's result info.
			_isResultPreservedRef = LiveViewExtensions.IsResultPreservingFunction(keySelector, sourceResultInfo);
			_propertyCollection = properties;
		}
		bool IArgRefPreservation.DoesResultPreserveArgRef(PropertyPath subPath)
		{
			// Only a group's Key member can carry the source argument reference.
			return _isResultPreservedRef && subPath.Name == "Key";
		}
		public bool DoesResultPreserveArgRef(int original)
		{
			return IsResultPreservesArgRef;
		}
		public bool IsResultPreservesArgRef { get { return _isResultPreservedRef; } }
		public ExpressionBinding GetBindingOf(PropertyPath path)
		{
			return null;
		}
		public PropertyDescriptorCollection CreateItemPropertiesOf(PropertyPath path)
		{
			// An empty path means the group's elements and returns the element descriptors; longer
			// paths are resolved on the element type.
			return path.Length == 0 ? _propertyCollection : Transformation<TElement>.GetPropertyDescriptors(path);
		}
	}

	protected struct RowOrdinalPair
	{
		public GroupRow<TSource, TKey, TElement> Row;
		public int Ordinal;
	}
}
