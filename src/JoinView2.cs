/*
 * Joins two live views on matching keys and exposes each match as a JoinRow holding the outer row,
 * the inner row, the outer row's key and the projected T3 item. Initialize builds the row-level
 * join that feeds JoinedRows, while CreateQuery builds an equivalent join over plain items. Both
 * use the two arguments' key selectors and the binary transformation. New joined items can be made
 * only when both source views can create new items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using C1.LiveLinq.LiveViews;
using C1.LiveLinq.LiveViews.Transformation;
using C1.LiveLinq.Optimization.LogicalOperators;

internal abstract class JoinView2<T0, T1, T2, T3> : JoinView3<T0, T1, T2, T3>
{
    /// <summary>
    /// Projects an outer item and an inner item into the result item; the constructor makes this
    /// view its owner.
    /// </summary>
    protected readonly BinaryTransformation<T0, T1, T3> Transform;

    /// <summary>
    /// Joined rows built in Initialize from the two argument views; every element is made through
    /// BuildJoinRow.
    /// </summary>
    protected IEnumerable<JoinRow> JoinedRows;

    public override Transformation<T3> Transformation
    {
        get { return Transform; }
    }

    public override OperatorType OpType
    {
        get { return OperatorType.Join; }
    }

    protected JoinView2(JoinSpec<T0, T1, T2> spec, BinaryTransformation<T0, T1, T3> transformation)
        : base(spec)
    {
        this.Transform = transformation;
        // Links the transformation back to this view so it is tied to the view that uses it.
        this.Transform.Owner = this;
    }

    protected override void Initialize()
    {
        // The views are cast to sequences of ViewRow so the join pairs rows, not bare items, and
        // each pair can become a JoinRow.
        JoinedRows = ((IEnumerable<ViewRow<T0>>)FirstArgument.View).Join((IEnumerable<ViewRow<T1>>)SecondArgument.View,
            FirstArgument.KeySelectorCache.AsDelegate(),
            SecondArgument.KeySelectorCache.AsDelegate(),
            (o, i) => {
                return this.BuildJoinRow(o, i); 
            });

        // Runs after JoinedRows is assigned, so the base initialization sees it already set.
        base.Initialize();
    }

    protected JoinRow BuildJoinRow(ViewRow<T0> o, ViewRow<T1> i)
    {
        // The key stored on the row comes from applying the first argument's selector to the outer
        // item; the result item comes from Transform applied to both items.
        return CreateJoinRow2(o, i, FirstArgument.Select(o.Item), Transform.Invoke22(o.Item, i.Item));
    }

    protected virtual JoinRow CreateJoinRow2(ViewRow<T0> o, ViewRow<T1> i, T2 left, T3 selection)
    {
        return new JoinRow(o, i, left, selection, this);
    }

    protected override IEnumerable<T3> CreateQuery()
    {
        return FirstArgument.View.AsItems().Join(SecondArgument.View.AsItems(),
            FirstArgument.GetDelegate(),
            SecondArgument.GetDelegate(),
            Transform.GetBindingValues());
    }

    public override Func<T3> CreateNewItem
    {
        get
        {
            // Falls back to the base factory unless both sides can create items, since a joined
            // item needs one new item from each side.
            if (FirstArgument.View.CreateNewItem == null || SecondArgument.View.CreateNewItem == null)
                return base.CreateNewItem;
            return new Func<T3>(CreateNewJoinedItem);
        }
    }

    private T3 CreateNewJoinedItem()
    {
        // Checked again because the returned delegate may be called after a source view's
        // CreateNewItem has become null.
        if (FirstArgument.View.CreateNewItem == null || SecondArgument.View.CreateNewItem == null)
            throw new InvalidOperationException(C1.EMCommon.CreateNew_IsDirty);
        return Transform.Invoke22(FirstArgument.View.CreateNewItem(), SecondArgument.View.CreateNewItem());
    }

    /// <summary>
    /// Row of three elements: outer element, inner element and projected element
    /// </summary>
    public class JoinRow: JoinedViewRow<T0, T1, T3>
    {
        internal T3 JoinedItem;

        /// <summary>
        /// Current value of the join key.
        /// </summary>
        public readonly T2 Key;

        internal JoinRow(ViewRow<T0> parent, ViewRow<T1> parent2, T2 left, T3 selection, JoinView2<T0, T1, T2, T3> owner)
            : base(parent, parent2, selection, owner)
        {
            Key = left;
        }

        internal override void NotifyRemoved()
        {
            base.NotifyRemoved();
            var viewImpl = OwnerView as JoinView<T0, T1, T2, T3>;

            // Raises a Remove change only if the owner is a JoinView and TryRemoveMatch reports
            // that it removed this row.
            if (viewImpl != null && viewImpl.TryRemoveMatch(this))
                viewImpl.OnChanged(this, RowChangeType.Remove);
        }
    }
}
