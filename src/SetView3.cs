/*
 * Keeps a set-type group join with one GroupJoinRow per outer row, stored in a dictionary keyed by
 * that outer row. ApplyChanges takes batched change logs from both sides and applies them in a
 * fixed order: removals, then modifications and replacements, then additions. Within each phase
 * the outer side goes first. Outer changes add, update or drop entries in the dictionary and the
 * index. Inner changes go to the base class's OnInner handlers.
 */
using C1.LiveLinq.Expressions;
using C1.LiveLinq.LiveViews;
using System.Collections.Generic;
using System.Linq.Expressions;

internal sealed class SetView3<T0, T1, T2, T3>: GroupJoinView<T0, T1, T2, T3>
{
    /// <summary>
    /// Maps each outer row to its group row; Rows and enumeration both read its values.
    /// </summary>
    Dictionary<ViewRow<T0>, GroupJoinRow> data;

    protected override ICollection<GroupJoinRow> Rows
    {
        get
        {
            return data.Values;
        }
    }

    public override ViewType Type
    {
        get
        {
            return ViewType.Set;
        }
    }

    public SetView3(JoinSpec<T0, T1, T2> spec,
        GroupJoinTransformation transformation)
        : base(spec, transformation)
    {
    }

    protected override void Initialize()
    {
        // The dictionary is created before base initialization, which may fill it through
        // InitializeRow.
        data = new Dictionary<ViewRow<T0>, GroupJoinRow>();
        base.Initialize();
    }

    protected override BinaryViewImpl<T0, T1, T3> Clone(JoinSpec<T0, T1, T2> spec)
    {
        return new SetView3<T0, T1, T2, T3>(spec, ResultTransformation.GetBindingValues());
    }

    internal override ViewImpl<T4> Clone<T4>(LambdaExpression resultSelector)
    {
        // Keeps the same source bindings but uses the new result selector, so the copy differs
        // only in its output type.
        var transformation = new GroupJoinView<T0, T1, T2, T4>.GroupJoinTransformation(
            new Function<T0, GroupView<T2, T1>, T4>(resultSelector),
            ResultTransformation.firstSource,
            ResultTransformation.secondSource);
        return new SetView3<T0, T1, T2, T4>(Side.Copy(), transformation);
    }

    protected override IEnumerator<ViewRow<T3>> GetEnumeratorCore()
    {
        foreach (var item in data.Values)
            yield return item;
    }

    GroupJoinRow GetRow(ViewRow<T0> row)
    {
        GroupJoinRow result;
        // Asking for an outer row that was never added is an error, not a silent miss.
        if (!data.TryGetValue(row, out result))
            throw ExceptionHelper.CreateItemNotAddedException(row);
        return result;
    }

    void Add(ViewRow<T0> o)
    {
        var row = CreateRow(o);
        // Dictionary.Add throws if the outer row is already present, so each outer row may be
        // added only once.
        data.Add(o, row);
        AddToIndex(row);
        OnChanged(row, RowChangeType.Add);
    }

    void Modify(ViewRow<T0> o, bool replace, int position)
    {
        UpdateOuterRow(GetRow(o), position, replace);
    }

    void Remove(ViewRow<T0> o, RowModification modification)
    {
        GroupJoinRow row = GetRow(o);
        // When the source can report deleted state and a modification is attached, the row is
        // updated once more before it leaves: position -1, and replace is the opposite of
        // isModify.
        if (FirstArgument.View.IsDeletedStateAvailable)
        {
            if (modification != null)
                UpdateOuterRow(row, -1, !modification.isModify);
        }
        data.Remove(o);
        RemoveFromIndex(row);
        OnChanged(row, RowChangeType.Remove);
    }

    protected override void ApplyChanges(RowChangeLog<T0> leftChanges, RowChangeLog<T1> rightChanges)
    {
        // Removals run first on both sides, so a removed outer row is gone from the dictionary
        // before a later Add of the same key.
        if (leftChanges != null)
            foreach (var i in leftChanges)
                if (i.Value.ChangeType == RowChangeType.Remove)
                    Remove(i.Key, i.Value.modification);
        if (rightChanges != null)
            foreach (var pair in rightChanges)
                if (pair.Value.ChangeType == RowChangeType.Remove)
                    OnInnerRemoved(pair.Key, (T1)pair.Value.info);

        if (leftChanges != null)
            foreach (var pair in leftChanges)
                if (pair.Value.ChangeType == RowChangeType.Modify)
                    Modify(pair.Key, false, -1);
                else if (pair.Value.ChangeType == RowChangeType.Replace)
                    Modify(pair.Key, true, -1);

        if (rightChanges != null)
            foreach (var pair in rightChanges)
            {
                var value = pair.Value;
                var row = pair.Key;
                if (value.ChangeType == RowChangeType.Modify)
                    OnInnerUpdated(row, true, false, row.Item);
                else if (value.ChangeType == RowChangeType.Replace)
                    OnInnerUpdated(row, true, true, value.TypedInfo);
            }

        // Additions run last, after every removal and update in both logs.
        if (leftChanges != null)
            foreach (var pair in leftChanges)
                if (pair.Value.ChangeType == RowChangeType.Add)
                    Add(pair.Key);
        if (rightChanges != null)
            foreach (var pair in rightChanges)
                if (pair.Value.ChangeType == RowChangeType.Add)
                    OnInnerAdded(pair.Key, true);
    }

    protected override void InitializeRow(GroupJoinRow row)
    {
        // Keys the row by its Value, the same key that Add uses.
        data.Add(row.Value, row);
    }

    protected override void ClearGroups()
    {
        data.Clear();
    }
}
