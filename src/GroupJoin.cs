using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using C1;
using C1.LiveLinq;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Transformation;
using C1.LiveLinq.Optimization.LogicalOperators;

/// <summary>
/// GroupJoin is a special case of a LeftJoin where, instead of flattening the resultset
/// of the join the users provides a selector function that fuses each outer with 
/// the inners that are grouped together using the innerKeySelector.
/// </summary>
/// <typeparam name="TOuter"></typeparam>
/// <typeparam name="TInner"></typeparam>
/// <typeparam name="TKey"></typeparam>
/// <typeparam name="TResult"></typeparam>
internal abstract class GroupJoinView<TOuter, TInner, TKey, TResult> :
    JoinView3<TOuter, TInner, TKey, TResult>,
    IUnaryViewCore<TInner, TKey, TInner>
{
    protected static readonly bool traceEnabled = Trace.IsEnabledFor(typeof(GroupJoinView<,,,>));

    private static readonly MethodInfo CreateGroupMethod =
        typeof(GroupJoinView<TOuter, TInner, TKey, TResult>).GetMethod(
            "CreateGroup",
            BindingFlags.NonPublic | BindingFlags.Instance,
            null,
            new[] { typeof(TKey), typeof(IEnumerable<TInner>) },
            null);
    internal readonly GroupJoinTransformation ResultTransformation;
    private GroupJoinResultInfo _resultInfo;
    private ViewRowPropertyDescriptor _groupProperty;

    private readonly IDictionary<TKey, List<GroupJoinRow>> _groupedRows =
        new NullKeyDictionary<TKey, List<GroupJoinRow>>();

    protected Dictionary<ViewRow<TInner>, TKey> innerKeys;

    private IEnumerable<GroupJoinPair> _joinResult;


    protected class GroupJoinRow : NestedViewRow<TOuter, TResult>
    {
        public IdentityGroupView<TInner, TKey, TInner> group;

        public ViewRow<TOuter> Value
        {
            get { return innerRow; }
        }

        internal override object SourceItem
        {
            get { return group.Wrapper; }
        }

        public TKey Key
        {
            get { return group.Key; }
        }

        public bool HasKey(TKey key)
        {
            return EqualityComparer<TKey>.Default.Equals(Key, key);
        }

        internal GroupJoinRow(ViewRow<TOuter> outer,
            IdentityGroupView<TInner, TKey, TInner> inners, 
            TResult item, 
            GroupJoinView<TOuter, TInner, TKey, TResult> view)
            : base(outer, item, view)
        {
            group = inners;
        }

        public override string ToString()
        {
            return String.Format("{0} Outer = {1}, Inners = {2} {3}", '{', Value, group, '}');
        }
    }

    public class GroupJoinTransformation : BinaryTransformation<TOuter, GroupView<TKey, TInner>, TResult>
    {
        public GroupJoinTransformation(
            Function<TOuter, GroupView<TKey, TInner>, TResult> resultSelector,
            IViewResultInfo _leftInfo,
            IViewResultInfo _rightInfo)
            : base(resultSelector, _leftInfo, _rightInfo)
        {
        }

        public new GroupJoinTransformation GetBindingValues()
        {
            return (GroupJoinTransformation) CloneDetached();
        }
    }

    protected GroupJoinView(
        JoinSpec<TOuter, TInner, TKey> arguments,
        GroupJoinTransformation resultTransformation)
        : base(arguments)
    {
        // A group join cannot update through its inner side, so that configuration is rejected
        // when the view is built.
        if (((BinaryViewImpl<TOuter, TInner, TResult>)this).Side == OptionKind.Third)
            throw new InvalidOperationException(EMLiveViews.GroupJoin_UpdateInnerSide);
        ResultTransformation = resultTransformation;
        ResultTransformation.Owner = this;

        // see whether the transformation is still dependant on the right view
        if (SecondArgument.HasCompatibleResult() &&
            Lambda.DependsOnParameter(ResultTransformation.Function2.Expression, 1))
        {
                ResultTransformation.CanInsert = true;
        }
    }

    UnaryTransformation<TInner, TInner> IUnaryViewCore<TInner, TKey, TInner>.Transform
    {
        get { return IdentityTransformations<TInner>.Instance; }
    }

    public override C1.LiveLinq.LiveViews.Transformation.Transformation<TResult> Transformation
    {
        get { return ResultTransformation; }
    }

    public override IViewResultInfo ResultInfo
    {
        get
        {
            if (_resultInfo == null)
                _resultInfo = new GroupJoinResultInfo(FirstArgument.Function, FirstArgument.View.ResultInfo, ResultTransformation);
            return _resultInfo;
        }
    }

    protected override void Initialize()
    {
        // The key map stores each inner row's key as it was when last seen. After a change the old
        // key is still there to find the groups that held the row.
        innerKeys = new Dictionary<ViewRow<TInner>, TKey>();
        foreach (var row in SecondArgument.View)
            innerKeys.Add(row, SecondArgument.SelectRow(row));

        // The join is stored as a lazy query and is enumerated again on every rebuild.
        _joinResult =
            FirstArgument.View.GroupJoin(
                SecondArgument.View,
                FirstArgument.KeySelectorCache.AsDelegate(),
                SecondArgument.KeySelectorCache.AsDelegate(),
                (o, i) => new GroupJoinPair { Outer = o, Inners = i });

        var grouping = PropertyPath.From(SecondArgument.Function.Expression);

        if (grouping != null)
            CurrentPropertyDescriptor = SecondArgument.View.Properties[grouping.Name];

        base.Initialize();
    }

    public override OperatorType OpType
    {
        get { return OperatorType.GroupJoin; }
    }

    protected override IEnumerable<TResult> CreateQuery()
    {
        Function<TOuter, GroupView<TKey, TInner>, TResult> resultSelector = ResultTransformation.Function2;
        ParameterExpression oParam = resultSelector.Parameter1;
        ParameterExpression iParam = Expression.Parameter(typeof(IEnumerable<TInner>), "ii");

        // The selector's group parameter is replaced by a call to CreateGroup(outer key,
        // inners).Wrapper. The compiled query therefore gives the selector the same wrapper type
        // that live rows use.
        MemberExpression resultCreator = Expression.Property(
            Expression.Call(
                Expression.Constant(this),
                CreateGroupMethod,
                Lambda.ExtractBody(FirstArgument.Function.Expression, oParam), iParam
            ),
            "Wrapper");

        Expression<Func<TOuter, IEnumerable<TInner>, TResult>> resultSelectorQuery
            = Lambda.Function<TOuter, IEnumerable<TInner>, TResult>(
                resultSelector.Body.Replace(
                    resultSelector.Parameter2, resultCreator),
                oParam, iParam);

        // Null checks are added to the selector so that null members inside it do not throw when
        // the query runs.
        resultSelectorQuery = (Expression<Func<TOuter, IEnumerable<TInner>, TResult>>)resultSelectorQuery.EliminateNulls();

        return
            FirstArgument.View.AsItems().GroupJoin(
                SecondArgument.View.AsItems(),
                FirstArgument.GetDelegate(),
                SecondArgument.GetDelegate(),
                resultSelectorQuery.Compile());
    }

    private struct GroupJoinPair
    {
        public ViewRow<TOuter> Outer;
        public IEnumerable<ViewRow<TInner>> Inners;
    };

    internal IEnumerable<ViewRow<TInner>> GetInners(TKey key)
    {
        // Null keys never join, so a null outer key gets an empty group even when inner rows have
        // null keys.
        if (key == null)
            yield break;
        // This is a linear scan over every inner row, so building one group costs time in
        // proportion to the size of the inner view.
        foreach (var pair in innerKeys)
        {
            if (EqualityComparer<TKey>.Default.Equals(key, pair.Value))
                yield return pair.Key;
        }
    }

    ViewArgument<TInner> IUnaryViewCore<TInner, TKey, TInner>.Source
    {
        get { return SecondArgument; }
    }

    protected override int GetCount()
    {
        return Rows.Count;
    }

    TKey IUnaryViewCore<TInner, TKey, TInner>.CreateRow22(TInner a)
    {
        return SecondArgument.Select(a);
    }

    void IUnaryViewCore<TInner, TKey, TInner>.RefreshState()
    {
        ResetSourceLogs();
    }

    public ViewRowPropertyDescriptorCollection RowProperties
    {
        get { return SecondArgument.View.Properties; }
    }

    public PropertyDescriptorCollection Descriptors
    {
        get { return SecondArgument.View.ItemProperties; }
    }

    ListenerTracker IUnaryViewCore<TInner, TKey, TInner>.Tracker
    {
        get { return Listeners; }
    }

    public ViewRowPropertyDescriptor CurrentPropertyDescriptor
    {
        get { return _groupProperty; }
        set { _groupProperty = value; }
    }

    internal override void ValidateAnyway(bool deep)
    {
        base.ValidateAnyway(deep);

        // Rows with a null key must always have an empty group.
        foreach (var row in (from r in Rows where r.Key == null select r))
            Ensure.IsEmpty<ViewRow<TInner>>(row.group);
        // Each inner row must appear in the key map exactly once, with the key it has now.
        Ensure.AreEqual(SecondArgument.View.Count, innerKeys.Count);
        foreach (var i in SecondArgument.View)
            Ensure.AreEqual(SecondArgument.SelectRow(i), innerKeys[i]);
        Trace.WriteLineIf(traceEnabled, "Inner key map is correct");

        // Every row must be in the index list for its key, and the lists together must hold
        // exactly as many rows as Rows does, so no row is stale or indexed twice.
        foreach (var row in Rows)
            Ensure.That(_groupedRows[row.Key].Contains(row));

        Ensure.AreEqual(Rows.Count, _groupedRows.Values.Sum(rows => rows.Count));
        Trace.WriteLineIf(traceEnabled, "Row index is correct");
    }

    /// <summary>
    /// Invokes a delegate with each group row that is identified by key.
    /// </summary>
    protected void ForEachRowWithKey(TKey key, Action<GroupJoinRow, int> body)
    {
        // A null key matches no group, so nothing is visited.
        if (key == null) return;

        // In an ordered view with item ordinals the position of each row is needed, so all rows
        // are scanned in order and the counter advances for every row, matching or not. Otherwise
        // the key index is used and -1 is passed as the index.
        if (_provideItemOrdinals && Type == ViewType.Ordered)
        {
            int index = 0;
            foreach (var row in Rows)
            {
                if (row.HasKey(key))
                    body(row, index);
                index++;
            }
        }
        else
        {
            foreach (var row in GetRowsForKey(key))
                body(row, -1);
        }
    }

    /// <summary>
    /// Adds the specified row to the row index.
    /// </summary>
    /// <param name="row"></param>
    protected void AddToIndex(GroupJoinRow row)
    {
        List<GroupJoinRow> list;
        var key = row.Key;
        if (!_groupedRows.TryGetValue(key, out list))
            _groupedRows[key] = list = new List<GroupJoinRow>();
        list.Add(row);
    }

    /// <summary>
    /// Removes the specified row from the row index.
    /// </summary>
    /// <param name="row"></param>
    /// <returns>true if and only iff the row existed in the index and could be removed</returns>
    protected bool RemoveFromIndex(GroupJoinRow row)
    {
        List<GroupJoinRow> list;
        var key = row.Key;
        if (!_groupedRows.TryGetValue(key, out list))
            return false;
        if (!list.Remove(row))
            return false;
        // Without this step, a key whose list has emptied would stay in the index with an empty
        // list.
        if (list.Count == 0)
        {
            Trace.WriteLineIf(traceEnabled, "Removing key from index: {0}", key);
            _groupedRows.Remove(key);
        }
        return true;
    }

    protected IList<GroupJoinRow> GetRowsForKey(TKey a)
    {
        List<GroupJoinRow> result;
        if (_groupedRows.TryGetValue(a, out result))
            return result;
        else
            return EmptyArray<GroupJoinRow>.Instance;
    }

    protected abstract ICollection<GroupJoinRow> Rows { get; }
    protected abstract void InitializeRow(GroupJoinRow row);
    protected abstract void ClearGroups();

    protected void AddInnerRow(ViewRow<TInner> rightRow, TKey key)
    {
        // The key map allows one entry per inner row. A second add of the same row throws
        // ArgumentException, which is rethrown as InvalidOperationException because duplicate rows
        // are not supported.
        try
        {
            innerKeys.Add(rightRow, key);
        }
        catch (ArgumentException)
        {
            throw new InvalidOperationException(
                EMLiveViews.LiveViews_DuplicatesNotSupported.InvariantFormat(rightRow));
        }
    }

    /// <summary>
    /// Creates a new group containing the inner rows with the given key.
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    protected IdentityGroupView<TInner, TKey, TInner> CreateGroup(TKey key)
    {
        return CreateGroup(key, GetInners(key));
    }

    /// <summary>
    /// Creates a new group containing the given inner items.
    /// </summary>
    /// <param name="key"></param>
    /// <param name="inners"></param>
    /// <returns></returns>
    private IdentityGroupView<TInner, TKey, TInner> CreateGroup(
        TKey key, IEnumerable<TInner> inners)
    {
        return CreateGroup(key,
            from ii in inners
            select new PinnedDataRow<TInner>(ii, SecondArgument.View));
    }

    protected IdentityGroupView<TInner, TKey, TInner>
        CreateGroup(TKey key, IEnumerable<ViewRow<TInner>> inners)
    {

        IdentityGroupView<TInner, TKey, TInner> result =
            new IdentityGroupView<TInner, TKey, TInner>(this, key);
        result.EnsureInitialized(false);
        foreach (var i in inners)
            result.ApplyAdd(i, false);
        return result;
    }

    /// <summary>
    /// Given a left ViewRow, this creates a JoinRow for it.
    /// </summary>
    /// <param name="cell"></param>
    protected GroupJoinRow CreateRow(ViewRow<TOuter> cell)
    {
        TKey key = FirstArgument.SelectRow(cell);
        return CreateRowWithKey(cell, key);
    }

    /// <summary>
    /// Given a left ViewRow, this creates a JoinRow for it.
    /// Rows with a null key get an empty group.
    /// </summary>
    /// <param name="cell"></param>
    protected GroupJoinRow CreateRowWithKey(ViewRow<TOuter> cell, TKey key)
    {
        IEnumerable<ViewRow<TInner>> inners = key == null ? Enumerable.Empty<ViewRow<TInner>>() : GetInners(key);

        return CreateRowFromInners(cell, key, inners);
    }

    /// <summary>
    /// Given a left ViewRow and inner items, this creates a JoinRow for it.
    /// </summary>
    /// <param name="cell"></param>
    /// <param name="innerItems"></param>
    protected GroupJoinRow CreateRowFromInners(ViewRow<TOuter> cell, TKey key, IEnumerable<ViewRow<TInner>> innerItems)
    {
        IdentityGroupView<TInner, TKey, TInner> group = CreateGroup(key, innerItems);
        return new GroupJoinRow(cell, group, 
            ResultTransformation.Invoke22(cell.Item, group.Wrapper), 
            this);
    }

    /// <summary>
    /// Processes the event that an inner row has been added. Does an index update
    /// and refreshes the rows whose group received the new row.
    /// </summary>
    /// <param name="newRow">The inner row that has been added.</param>
    protected void OnInnerAdded(ViewRow<TInner> newRow, bool notify)
    {
        Trace.WriteLineIf(traceEnabled, "Inner added: {0}", newRow);
        var key = SecondArgument.SelectRow(newRow);
        AddInnerRow(newRow, key);
        Trace.IncrementIndent();
        ForEachRowWithKey(key, (row, index) =>
        {
            Trace.WriteLineIf(traceEnabled, "Added to group {0}", row.Value); 
            // ApplyAdd adds the new inner row to this group, the same call that builds groups in
            // CreateGroup.
            row.group.ApplyAdd(newRow, true);
            NotifyRowChanged(row, index);
            Trace.WriteLineIf(traceEnabled, "Inner count: " + row.group.Count);
            Trace.WriteLineIf(traceEnabled, "row result: {0}", row.Item);
        });
        Trace.DecrementIndent();
    }

    /// <summary>
    /// Processes an inner row's ItemChanged/ItemReplaced event.
    /// </summary>
    /// <param name="changedRow">The row whose values have changed.</param>
    /// <param name="itemReplaced">indicates whether it was a regular property changed event or a replacement</param>
    /// <param name="oldItem"></param>
    protected void OnInnerUpdated(ViewRow<TInner> changedRow, bool notify, bool itemReplaced, TInner oldItem)
    {
        TKey oldKey;
        if (!innerKeys.TryGetValue(changedRow, out oldKey))
            throw ExceptionHelper.CreateItemNotAddedException(changedRow);

        Trace.WriteLineIf(traceEnabled, "Old key of {0} is {1}", changedRow.Item, oldKey);

        ApplyInnerUpdate(changedRow, notify, itemReplaced, oldItem, oldKey,
            body => ForEachRowWithKey(oldKey, body));
    }

    /// <summary>
    /// Refreshes the groups of the old key and, if the key has changed, moves the row
    /// to the groups of the new key.
    /// </summary>
    protected void ApplyInnerUpdate(ViewRow<TInner> changedRow, bool notify, bool itemReplaced, TInner oldItem,
        TKey oldKey, Action<Action<GroupJoinRow, int>> visitOldRows)
    {
        TKey newKey = SecondArgument.SelectRow(changedRow);
        bool keyIsChanged = !EqualityComparer<TKey>.Default.Equals(oldKey, newKey);

        // A null key never has groups, because ForEachRowWithKey and GetInners both skip null
        // keys, so there is nothing to refresh or remove for it.
        if (oldKey != null)
        {
            visitOldRows((row, index) =>
            {
                // ApplyModify refreshes the changed row inside the group of the old key. When the
                // key changed, ApplyRemove then takes the row out of that group.
                row.group.ApplyModify(changedRow, itemReplaced, oldItem);
                if (keyIsChanged)
                    row.group.ApplyRemove(changedRow, oldItem);
                NotifyRowChanged(row, index);
            });
        }

        if (!keyIsChanged)
        {
            Trace.WriteLineIf(traceEnabled, "Key wasn't changed");
            return;
        }

        Trace.WriteLineIf(traceEnabled, "Inner key is updated: {0} is the key of {1}", newKey, changedRow.Item);
        // The key map must hold the new key before the new-key groups are visited, so that
        // GetInners and later updates see the row under the new key and no longer under the old
        // one.
        innerKeys[changedRow] = newKey;

        // ItemChanged doesn't imply that the grouper has changed, so we have to
        // update the other rows, too.
        ForEachRowWithKey(newKey, (row, index) =>
        {
            row.group.ApplyAdd(changedRow, true);
            NotifyRowChanged(row, index);
        });
    }

    /// <summary>
    /// Reconstitutes the given JoinRow. This should be called after items have been updated
    /// in a group.
    /// </summary>
    /// <param name="row"></param>
    protected void NotifyRowChanged(GroupJoinRow row, int index)
    {
        Trace.WriteLineIf(traceEnabled, "Key = {0}", row.Key);
        ResultTransformation.TryDelete(row, index, true);
    }

    /// <summary>
    /// Processes an inner row's RemovedFromBase event. Removes the row from the key map
    /// and from the groups it belonged to.
    /// </summary>
    /// <param name="outOfUniverse"></param>
    /// <param name="innerItem"></param>
    protected void OnInnerRemoved(ViewRow<TInner> outOfUniverse, TInner innerItem)
    {
        TKey key;
        // An inner row that is missing from the key map is treated as an error and is not ignored.
        if (!innerKeys.Remove(outOfUniverse, out key))
        {
            throw ExceptionHelper.CreateItemNotAddedException(outOfUniverse);
        }

        ForEachRowWithKey(key, (row, index) =>
        {
            // Every group for the key must hold the removed row; if it does not, the view is out
            // of sync and the operation fails.
            if (!row.group.ApplyRemove(outOfUniverse, innerItem))
                throw ExceptionHelper.CreateItemNotAddedException(outOfUniverse);
            NotifyRowChanged(row, index);
        });
    }

    /// <summary>
    /// Updates the row after its outer item has changed. If the key has changed, the row gets
    /// a new group and item and an ItemReplaced event is fired when the value has changed.
    /// </summary>
    /// <param name="outRow"></param>
    /// <param name="outerItemChanged">indicates whether item was changed or whether just values have changed</param>
    protected void UpdateOuterRow(GroupJoinRow outRow, int index, bool outerItemChanged)
    {
        // The transformation is refreshed for the changed outer values before the key check, so a
        // row whose key did not change still gets an updated result.
        ResultTransformation.TryInsert(outRow, index, !outerItemChanged);

        // Rows flagged to ignore source changes keep their current group and result.
        if (outRow.PinningState.KeepMembership)
            return;

        TKey newKey = FirstArgument.SelectRow(outRow.Value);

        if (outRow.HasKey(newKey))
        {
            Trace.WriteLineIf(traceEnabled, "Key was not changed: " + newKey);
            return;
        }

        Trace.WriteLineIf(traceEnabled, "key was changed");
        Trace.WriteLineIf(traceEnabled, "transformation is linked to outer arg = {0}",
            ResultTransformation.CanInsert);
        Trace.WriteLineIf(traceEnabled, "source item is replaced = {0}", outerItemChanged);

        var newInners = CreateGroup(newKey);

        var newItem = ResultTransformation.Invoke22(outRow.Value.Item, newInners.Wrapper);

        Trace.WriteLineIf(traceEnabled, "Replacing item: {0} -> {1}", outRow.Item, newItem);

        // value changed if result is not equal to new result or the transformation depends on 
        // the outer parameter.
        bool valueChanged = !outRow.ValueEquals(newItem) ||
                            ResultTransformation.CanInsert;

        var oldItem = outRow.Item;

        // The row index is keyed by the group key. The row must leave the index under its old key
        // before its group is swapped, then go back in under the new key, or the index keeps a
        // stale entry and ValidateAnyway fails.
        RemoveFromIndex(outRow);
        outRow.group = newInners;
        outRow.Item = newItem;
        AddToIndex(outRow);

        if (valueChanged)
        {
            OnReplaced(outRow, oldItem, index);
        }
    }

    protected override void RebuildCore()
    {
        // Rebuild starts from empty groups, an empty row index and an empty key map, and then
        // refills all three from the lazily evaluated join, so the join sees the current state of
        // both sources.
        ClearGroups();

        Trace.WriteLineIf(traceEnabled, "Rebuilding...");

        _groupedRows.Clear();
        innerKeys.Clear();

        foreach (var pair in _joinResult)
        {
            TKey key = FirstArgument.SelectRow(pair.Outer);

            GroupJoinRow row = CreateRowFromInners(pair.Outer, key, pair.Inners);
            InitializeRow(row);
            AddToIndex(row);
        }

        // The key map is refilled after the rows are built. CreateRowFromInners uses the inners
        // from the join result, so the rows do not depend on the map.
        foreach (var item in SecondArgument.View)
        {
            AddInnerRow(item, SecondArgument.SelectRow(item));
        }
        Trace.WriteLineIf(traceEnabled, "Group Join Rebuilt.");
    }

    public override void InitUpdaterProperties(UpdaterProperty[] properties)
    {
        ResultTransformation.InitUpdaterProperties2(FirstArgument.View,
            ((BinaryViewImpl<TOuter, TInner, TResult>)this).Side, properties);
    }

    protected override IEnumerable<KeyValuePair<int, PropertyPath>> GetUsedPropertyPaths()
    {
        // Only property paths of argument 0, the outer side, are reported; paths of the inner side
        // are left out.
        return from p in base.GetUsedPropertyPaths()
               where p.Key == 0
               select p;
    }

    protected override IEnumerable<PropertyDescriptor> GetPropertiesOfParameterNestedCollection(int parameter)
    {
        // Parameter 1 is the group, so its nested item properties are the public properties of the
        // inner view.
        if (parameter == 1)
            return SecondArgument.View.PublicProperties.Cast<PropertyDescriptor>();

        return base.GetPropertiesOfParameterNestedCollection(parameter);
    }


    private class GroupJoinResultInfo : IViewResultInfo, IArgRefPreservation
    {
        private GroupJoinTransformation _inner;
        private readonly bool _keepOuter;

        public GroupJoinResultInfo(
            Function<TOuter, TKey> keySelector, 
            IViewResultInfo argInfo, GroupJoinTransformation inner)
        {
            _inner = inner;
            // When the outer key selector preserves its argument, every argument reference is
            // treated as preserved and the transformation is not asked.
            _keepOuter = LiveViewExtensions.IsResultPreservingFunction(keySelector, argInfo);
        }

        public bool DoesResultPreserveArgRef(PropertyPath argument)
        {
            return _keepOuter || _inner.DoesResultPreserveArgRef(argument);
        }

        public bool DoesResultPreserveArgRef(int argPosition)
        {
            // Position 1 is reported as preserved whenever the outer key is.
            if (argPosition == 1 && _keepOuter)
                return true;
            return _inner.DoesResultPreserveArgRef(argPosition);
        }

        public bool IsResultPreservesArgRef
        {
            get
            {
                if (_keepOuter) return true;
                return _inner.IsResultPreservesArgRef;
            }
        }

        public ExpressionBinding GetBindingOf(PropertyPath property)
        {
            return _inner.GetBindingOf(property);
        }

        public PropertyDescriptorCollection CreateItemPropertiesOf(PropertyPath property)
        {
            return _inner.CreateItemPropertiesOf(property);
        }
    }
}

internal struct JoinSpec<A, B, K>
{
    internal FunctionArgument<A, K> outerSide;
    internal FunctionArgument<B, K> innerSide;
    internal bool isReplaceable;

    internal JoinSpec<A, B, K> Copy()
    {
        return new JoinSpec<A,B,K>
                   {
                       outerSide = outerSide.Copy(),
                       innerSide = innerSide.Copy(),
                       isReplaceable = isReplaceable,
                   };
    }

    internal static JoinSpec<A, B, K> FromExpression(ViewArgumentPair<A, B> args)
    {
        return 
            new JoinSpec<A, B, K>
            {
                outerSide = (FunctionArgument<A, K>)args.Arg1,
                innerSide = (FunctionArgument<B, K>)args.Arg2,
                isReplaceable = args.UpdateTarget,
            };
    }

    internal ViewArgumentPair<A, B> ToExpression()
    {
        return
            new ViewArgumentPair<A, B>
            {
                Arg1 = outerSide,
                Arg2 = innerSide,
                UpdateTarget = isReplaceable,
            };
    }
}
